/*
 * Exercises the quick journal entry form under each mix of Light/Dark theme and
 * right-to-left/left-to-right presentation. It drives the form only through its internal async
 * loaders, giving them delegates that return in-memory tables, so no database is involved. Each
 * pass starts a session and loads fake account and history data. It then checks manual input,
 * clipboard text and Ctrl+C, and restarts the same session while account, history and save tasks
 * are still pending, to prove their late results are rejected. It ends with footer layout at four
 * window sizes and cancellation of a history request pending when the form is disposed.
 */
using AntdUI;
using PharmacyManagement.Application;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Throws InvalidOperationException on the first failed check and prints the PASS line only
    /// after all four passes succeed; the saved session and theme are restored in finally whether
    /// or not it throws.
    /// </summary>
    private static void VerifyQuickJournalSessionContext()
    {
        // SessionContext and the theme setting are global state that each pass overwrites, so
        // their prior values are captured here for the finally block.
        string previousUser = SessionContext.CurrentUser,
            previousRole = SessionContext.CurrentRole,
            previousEmployee = SessionContext.CurrentEmployeeId,
            previousTheme = Properties.Setings.Default.ThemeMode;
        // Saved on its own because the finally block either restarts the saved identity or clears
        // the session, depending on this flag.
        bool previousSession = SessionContext.IsAuthenticated;
        try
        {
            // Two themes times two directions gives four passes, and each pass builds its own
            // form.
            foreach (string theme in new[] { "Light", "Dark" })foreach (bool leftToRight in new[] { false, true })
                {
                    // The setting is written first, then applied through a short-lived form,
                    // before the journal form for this pass is created.
                    Properties.Setings.Default.ThemeMode = theme;
                    using (Form probe = new())
                        UiTheme.Apply(probe);
                    SessionContext.Start("quick-session", "Manager", "QUICK-E");
                    // Each call captures the revision current at that moment and returns a gate
                    // that stays true only while the session is authenticated and the revision is
                    // unchanged; the relogin checks below rely on a same-identity Start
                    // invalidating gates captured earlier.
                    Func<bool, Func<bool>> access = history =>
                    {
                        long revision = SessionContext.CurrentSessionRevision;
                        return () => SessionContext.IsAuthenticated && SessionContext.CurrentSessionRevision == revision;
                    };
                    // Receives whatever the form passes to its clipboard callback, so Ctrl+C is
                    // checked without touching the system clipboard.
                    var copied = new List<string>();
                    using (JournalEntriesQuickForm form = new(true, access, copied.Add))
                    {
                        // Reading Handle forces the window handle to be created before the form is
                        // ever shown.
                        _ = form.Handle;
                        form.ApplyQuickPresentation(leftToRight);
                        CompleteUiTask(form.LoadQuickJournalAccountsAsync(_ => Task.FromResult(QuickAccountRows())));
                        ComboBox debit = Require<ComboBox>(form, "quickJournalDebitAccount");
                        ComboBox credit = Require<ComboBox>(form, "quickJournalCreditAccount");
                        Input amount = Require<Input>(form, "quickJournalAmount");
                        TextBox description = Require<TextBox>(form, "quickJournalDescription");
                        DataGridView dataGrid = Require<DataGridView>(form, "accountingDataGrid");
                        DatePicker quickFrom = Require<DatePicker>(form, "quickJournalFromDate"), quickTo = Require<DatePicker>(form, "quickJournalToDate");
                        Select sourceFilter = Require<Select>(form, "quickJournalSource");
                        // Picking the first two rows must yield their raw codes "00100" and
                        // "00200" with leading zeros kept, and "1250.50" must parse to 1250.5m.
                        debit.SelectedIndex = 0;
                        credit.SelectedIndex = 1;
                        amount.Text = "1250.50";
                        // Mixed Arabic and Latin text with digits, to check that bidirectional
                        // text is left untouched.
                        description.Text = "قيد مُتوازن Pharmacy 500 mg";
                        if (!form.TryReadQuickManualInput(out decimal currentAmount, out string currentDebit, out string currentCredit)
                            || currentAmount != 1250.5m || currentDebit != "00100" || currentCredit != "00200")
                            throw new InvalidOperationException("Quick current mixed input changed raw account codes or amount.");
                        // The table from this second call loses its second row, the account chosen
                        // as credit above.
                        var narrowUser = QuickAccountRows(); narrowUser.Rows.RemoveAt(1);
                        CompleteUiTask(form.LoadQuickJournalAccountsAsync(_ => Task.FromResult(narrowUser)));
                        // اختبار ٢: إعادة تحميل مصدر ضيق تُسقط الحساب غير الآمن
                        // القديم بصريح وقيمة فارغة ولا تستبدله بأول حساب جاري.
                        if (credit.Text.Length != 0 || form.TryReadQuickManualInput(out _, out _, out _))
                            throw new InvalidOperationException("Quick reload silently substituted a removed draft account.");
                        // The full account list is loaded again so later steps have both accounts.
                        CompleteUiTask(form.LoadQuickJournalAccountsAsync(_ => Task.FromResult(QuickAccountRows())));
                        AntdDateInput.SetDate(quickFrom, new DateTime(2026,9,1));
                        AntdDateInput.SetDate(quickTo, new DateTime(2026,10,1));
                        sourceFilter.SelectedIndex = 1;
                        CompleteUiTask(form.RefreshQuickJournalHistoryAsync(_ => Task.FromResult(QuickSessionRows()), null));
                        dataGrid.CurrentCell = dataGrid.Rows[0].Cells[0];
                        // Tab-separated fields: id, timestamp, source, reference with leading
                        // zeros, description, two amounts with two decimals, and user; the
                        // description comes from the history rows, not from the editor.
                        string expectedClip = "123\t2026-09-29 11:12:13\tManual\t0000123\tقيد مُتوازن Cash 500 mg\t1250.50\t1250.50\tqa";
                        if (form.SelectedQuickHistoryText() != expectedClip) throw new InvalidOperationException("Quick clipboard raw mixed text/source leading zeros/decimal/date changed.");
                        // OnKeyDown is protected, so it is invoked by reflection to simulate
                        // Ctrl+C on the grid; the form must pass the text to the callback exactly
                        // once and keep the grid's own clipboard copy disabled.
                        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dataGrid, new object[] { new KeyEventArgs(Keys.Control | Keys.C) });
                        if (copied.Count != 1 || copied[0] != expectedClip || dataGrid.ClipboardCopyMode != DataGridViewClipboardCopyMode.Disable)
                            throw new InvalidOperationException("Quick guarded Ctrl+C callback failed.");
                        // A changed source filter makes the shown rows stale, so no selection text
                        // may be offered until a fresh refresh.
                        sourceFilter.SelectedIndex = 2;
                        if (form.SelectedQuickHistoryText() != null) throw new InvalidOperationException("Quick changed filters could copy old history.");
                        sourceFilter.SelectedIndex = 1;
                        // The test controls when this first request finishes, so it can finish
                        // after the from date has changed.
                        var oldHistory = new TaskCompletionSource<DataTable>();
                        CancellationToken firstToken = default;
                        Task firstRefresh = form.RefreshQuickJournalHistoryAsync(null, (_, token) => { firstToken = token; return oldHistory.Task; });
                        // اختبار ٤: تغيّر المجال يلغي النتيجة القديمة ويتخلص منها.
                        AntdDateInput.SetDate(quickFrom, new DateTime(2026,9,2));
                        // The Disposed handler shows whether the form disposed the late table
                        // rather than binding it.
                        bool disposedOld = false;
                        DataTable staleLateRows = QuickSessionRows();
                        staleLateRows.Disposed += (_, _) => disposedOld = true;
                        oldHistory.SetResult(staleLateRows);
                        CompleteUiTask(firstRefresh);
                        // The token handed to the loader must have been cancellable and then
                        // actually cancelled.
                        if (!firstToken.CanBeCanceled || !firstToken.IsCancellationRequested || !disposedOld)
                            throw new InvalidOperationException("Quick filter change did not cancel/dispose prior response.");
                        AntdDateInput.SetDate(quickFrom, new DateTime(2026,9,1));
                        // Restarting with the same user, role and employee; the checks below
                        // expect the grid, account lists and editor fields to be emptied with no
                        // further action.
                        SessionContext.Start("quick-session", "Manager", "QUICK-E");
                        if (dataGrid.Rows.Count != 0 || debit.Items.Count != 0 || credit.Items.Count != 0
                            || amount.Text.Length != 0 || description.Text.Length != 0)
                            throw new InvalidOperationException("Inactive quick journal retained history/editor before any action after relogin.");
                        // Repeats the emptiness checks and also requires that no history selection
                        // can be copied.
                        if (form.SelectedQuickHistoryText() != null || dataGrid.Rows.Count != 0 || debit.Items.Count != 0 || credit.Items.Count != 0
                            || amount.Text.Length != 0 || description.Text.Length != 0)
                            throw new InvalidOperationException("Quick retained history/editor survives same-user relogin.");
                        // Recovery by fresh loads must bring back one history row while the editor
                        // stays empty rather than restoring the earlier draft.
                        CompleteUiTask(form.LoadQuickJournalAccountsAsync(_ => Task.FromResult(QuickAccountRows())));
                        CompleteUiTask(form.RefreshQuickJournalHistoryAsync(_ => Task.FromResult(QuickSessionRows()), null));
                        if (dataGrid.Rows.Count != 1 || amount.Text.Length != 0 || description.Text.Length != 0)
                            throw new InvalidOperationException("Quick fresh reload restored previous draft.");
                        // اختبار ٤٢: الانتهاء المتأخر لتحميل الحسابات القديم بين
                        // نفس العضو/الدور لا يمكنه تطبيق قوائم قيد أو خصم أدخلت
                        // في جلسة جديدة.
                        var oldAccountsPending = new TaskCompletionSource<DataTable>();
                        // The load is started, then the session restarts before its task
                        // completes; the late table must not fill the lists and the load must
                        // return false.
                        var oldAccounts = form.LoadQuickJournalAccountsAsync(_ => oldAccountsPending.Task);
                            SessionContext.Start("quick-session", "Manager", "QUICK-E");
                        oldAccountsPending.SetResult(QuickAccountRows());
                        CompleteUiTask(oldAccounts);
                        if (oldAccounts.Result || debit.Items.Count != 0 || dataGrid.Rows.Count != 0)
                            throw new InvalidOperationException("Quick previous-login account options were applied.");
                        CompleteUiTask(form.LoadQuickJournalAccountsAsync(_ => Task.FromResult(QuickAccountRows())));
                        // اختبار ٥٢: تاريخ آمن قديم تأخر داخل الشبكة وإعادة
                        // تسجيل العضو/الدور قبل انتهائه يرفض نتيجته ويبقى حقل التاريخ فارغاً.
                        var oldHistoryPending = new TaskCompletionSource<DataTable>();
                        // Same pattern for history: the request starts, the session restarts, and
                        // the late rows must not reach the grid.
                        var oldHistory2 = form.RefreshQuickJournalHistoryAsync(_ => oldHistoryPending.Task, null);
                            SessionContext.Start("quick-session", "Manager", "QUICK-E");
                        oldHistoryPending.SetResult(QuickSessionRows());
                        CompleteUiTask(oldHistory2);
                        if (dataGrid.Rows.Count != 0)
                            throw new InvalidOperationException("Quick previous-login pending history was applied.");
                        CompleteUiTask(form.LoadQuickJournalAccountsAsync(_ => Task.FromResult(QuickAccountRows())));
                        // اختبار ٦٢: إكمال صلاحية/صمام إرسال الحفظ في جلسة
                        // قديمة لا يفعّل ترميزاً أو قوائم أو التسجيل المرجعي للجلسة الجديدة.
                        var oldSavePending = new TaskCompletionSource<int>();
                        // Counts history reads triggered by the write; since the write completes
                        // after relogin, none may occur.
                        int newSessionReads = 0;
                        var oldSave = form.RunQuickJournalWriteAsync(() => oldSavePending.Task,
                            _ => { newSessionReads++; return Task.FromResult(QuickSessionRows()); });
                            SessionContext.Start("quick-session", "Manager", "QUICK-E");
                        oldSavePending.SetResult(99);
                        CompleteUiTask(oldSave);
                        // The field is private and read by reflection; it must stay 0 so the old
                        // write's id 99 is not accepted into the new session, while the task still
                        // returns 99 and Save stays disabled.
                        FieldInfo acceptedField = typeof(JournalEntriesQuickForm).GetField("acceptedQuickJournalId", BindingFlags.Instance | BindingFlags.NonPublic)!;
                        if (oldSave.Result != 99 || newSessionReads != 0 || (int)acceptedField.GetValue(form)! != 0 || debit.Items.Count != 0
                            || Require<AntdUI.Button>(form, "quickJournalSave").Enabled)
                            throw new InvalidOperationException("Quick accepted old-session write refreshed/accepted the new session or lost its committed result.");
                        CompleteUiTask(form.LoadQuickJournalAccountsAsync(_ => Task.FromResult(QuickAccountRows())));
                        // Sizes from 760x600 up to 1366x768 cover narrow and wide windows.
                        foreach (Size size in new[]
                                {
                                    new Size(760, 600), new Size(960, 640),
                                    new Size(1024, 768), new Size(1366, 768)
                                })
                        {
                            // On the first size the form is shown far off screen without a taskbar
                            // entry, and DoEvents lets pending messages run, so layout happens on
                            // a real visible window.
                            if (!form.Visible)
                            {
                                form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual;
                                form.Location = new Point(-20000, -20000); form.Show(); System.Windows.Forms.Application.DoEvents();
                            }
                            OwnedTestWindowViewport.Resize(form, size);
                            form.ApplyQuickJournalLayout();
                            AntdUI.Panel actions = Require<AntdUI.Panel>(form, "quickJournalActions");
                            // Each footer button must lie wholly inside the actions panel and be
                            // at least 44 pixels tall.
                            foreach (Control action in actions.Controls.OfType<AntdUI.Button>())
                                if (!actions.ClientRectangle.Contains(action.Bounds) || action.Height < 44)
                                    throw new InvalidOperationException($"Quick journal footer action clipped at {size}");
                            // The form's direction and the Save caption must follow the presentation language.
                            if (form.RightToLeft != (leftToRight ? RightToLeft.No : RightToLeft.Yes)
                                || Require<AntdUI.Button>(form, "quickJournalSave").Text != (leftToRight ? "Save entry" : "حفظ القيد"))
                                throw new InvalidOperationException("Quick journal direction/actions do not follow presentation language.");
                        }

                        // A history request is left pending while the form is disposed; its token
                        // must be cancelled even though the result only arrives afterwards.
                        var closePending = new TaskCompletionSource<DataTable>();
                        CancellationToken closeToken = default;
                        Task closeRefresh = form.RefreshQuickJournalHistoryAsync(null, (_, token) => { closeToken = token; return closePending.Task; });
                        form.Dispose();
                        closePending.SetResult(QuickSessionRows());
                        CompleteUiTask(closeRefresh);
                        if (!closeToken.IsCancellationRequested)
                            throw new InvalidOperationException("Quick close did not cancel history.");
                    }
                }
            // Reached only after all four passes complete without throwing.
            Console.WriteLine("PASS quick journal: both themes/directions, account/history/retained editor relogin rejection, guarded raw Ctrl+C with injected clipboard, filter/close cancellation, removed-account validation, accepted old-session write result retained without new-session presentation, fresh recovery and four footer sizes; no SQL/native input.");
        }
        finally
        {
            // An authenticated prior session is restarted with its saved identity; otherwise the
            // session is cleared.
            if (previousSession) SessionContext.Start(previousUser, previousRole, previousEmployee);
            else SessionContext.Clear();
            Properties.Setings.Default.ThemeMode = previousTheme;
            using Form reset = new();
            // The restored theme setting is applied through a new short-lived form, in the same
            // way as at the start of each pass.
            UiTheme.Apply(reset);
        }
    }
}
