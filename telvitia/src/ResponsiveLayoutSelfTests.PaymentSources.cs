/*
 * Runs self-checks against the legacy voucher preview and the receipt voucher balance UI, throwing
 * InvalidOperationException at the first broken expectation. Each check shows a real form far
 * off-screen, often once per theme, and reaches private fields through reflection. It holds async
 * work open with TaskCompletionSource objects so that ordering races can be staged on purpose.
 * CompleteUiTask pumps the message loop until a task finishes, so awaited continuations run on
 * this UI thread. The theme setting and the session are put back in finally blocks, so a failed
 * check does not leak its state into later tests.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using telvitia.Properties;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// For each of the two themes and each of the four voucher modes, builds a fresh preview
        /// and checks several paths. These are a save whose editor refresh fails, stale history
        /// reads racing a newer save, a null history read, footer layout at two sizes, locking
        /// while a write is pending, a failed write, and closing during a history read.
        /// </summary>
        private static void VerifyLegacyVoucherCommittedPresentation()
        {
            // Saved so the finally block can restore the user's theme even when a check throws
            // halfway through the loops.
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                foreach (string mode in new[] { "ReceiptExternal", "PaymentExternal", "ReceiptMulti", "PaymentMulti" })
                {
                    Setings.Default.ThemeMode = theme;
                    using (LegacyVoucherPreview target = new LegacyVoucherPreview(mode))
                    {
                        // The form is shown so that handles and layout are real, but it is kept
                        // out of the taskbar and placed far outside any visible screen area.
                        target.ShowInTaskbar = false;
                        target.StartPosition = FormStartPosition.Manual;
                        target.Location = new Point(-20000, -20000);
                        target.Show();
                        // Lets the newly shown form handle its pending layout messages before its
                        // controls are looked up and measured.
                        Application.DoEvents();
                        Label status = Require<Label>(target, "legacyVoucherStatus");
                        DataGridView grid = Require<DataGridView>(target, "accountingDataGrid");
                        AntdUI.Button save = Require<AntdUI.Button>(target, "legacyVoucherSave");
                        Panel editor = Require<Panel>(target, "accountingDataEditor");
                        // Walks only two levels: the editor's direct children and their children.
                        // A field caption passes only with RightToLeft.No and text aligned to the
                        // reading-start side. Mirroring it again would put the text on the wrong
                        // edge.
                        foreach (Control panel in editor.Controls)
                        foreach (Control fieldControl in panel.Controls)
                        {
                            Label caption = fieldControl as Label;
                            if (caption != null && fieldControl.Name.StartsWith("accountingFieldLabel_"))
                            {
                                if (caption.RightToLeft == RightToLeft.No &&
                                    caption.TextAlign == (UiDirection.IsLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight))
                                    continue;
                                throw new InvalidOperationException("Accounting field caption inherits a second RTL mirror.");
                            }
                        }
                        // The preview's private state is read through VoucherForm's non-public
                        // instance fields, so these field names must match the ones declared
                        // there.
                        FieldInfo idField = typeof(VoucherForm).GetField("acceptedVoucherId", BindingFlags.Instance | BindingFlags.NonPublic);
                        var amount = (AntdUI.Input)typeof(VoucherForm).GetField("amount", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
                        TextBox notes = (TextBox)typeof(VoucherForm).GetField("notes", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
                        amount.Text = "1250";
                        notes.Text = "بيان السند";
                        DataTable selected = new DataTable();
                        selected.Columns.Add("رقم", typeof(int));
                        selected.Rows.Add(7);
                        grid.DataSource = selected;
                        int reads = 0;
                        // Fires when the save path clears the amount field. It first requires that
                        // identity 42 is already stored, which proves acceptance is recorded
                        // before the UI is cleared. Then it throws, to simulate a failing editor
                        // refresh.
                        EventHandler failure = delegate { if ((int)idField.GetValue(target) != 42) throw new InvalidOperationException("Accepted identity was not captured before UI clearing."); throw new InvalidOperationException("Controlled editor refresh failure"); };
                        amount.TextChanged += failure;
                        // The history reader counts its calls. The finally removes the throwing
                        // handler, so later amount edits in this test do not fail.
                        try { CompleteUiTask(target.CompleteSavedVoucherPresentationAsync(42, null, delegate { ++reads; return System.Threading.Tasks.Task.FromResult(new DataTable()); })); }
                        finally { amount.TextChanged -= failure; }
                        // After the editor failure, the accepted id must still be 42 and history
                        // must not have been read. The status must name 42 and carry the expected
                        // Arabic warning, the grid must keep the selected table, and save must
                        // stay disabled.
                        if ((int)idField.GetValue(target) != 42 || reads != 0 || !status.Text.Contains("42") || !status.Text.Contains("لا تعد حفظ") || grid.DataSource != selected || save.Enabled)
                            throw new InvalidOperationException("Accepted legacy voucher was misreported after editor failure.");
                        // Stages a race. An older history refresh starts first, then save 43
                        // starts its own read. The older read is later failed on purpose.
                        var olderHistory = new System.Threading.Tasks.TaskCompletionSource<DataTable>();
                        var newerHistory = new System.Threading.Tasks.TaskCompletionSource<DataTable>();
                        var staleHistory = target.RefreshVoucherHistoryAsync(() => olderHistory.Task);
                        amount.Text = "2500";
                        var nextNumber = target.CompleteSavedVoucherPresentationAsync(43, null, () => newerHistory.Task);
                        // newerHistory is not completed yet, so this proves the next-entry fields
                        // are cleared before the history read is awaited, not after it.
                        if (amount.Text.Length != 0 || notes.Text.Length != 0)
                            throw new InvalidOperationException("Accepted legacy voucher did not clear the next-entry fields before reading history.");
                        DataTable latest = new DataTable();
                        latest.Columns.Add("رقم", typeof(int));
                        latest.Rows.Add(43);
                        newerHistory.SetResult(latest);
                        CompleteUiTask(nextNumber);
                        // Taken before the stale read fails, so the next check can prove that
                        // failure changed nothing.
                        string confirmed = status.Text;
                        olderHistory.SetException(new InvalidOperationException("Controlled stale failure"));
                        CompleteUiTask(staleHistory);
                        if ((int)idField.GetValue(target) != 43 || grid.DataSource != latest || status.Text != confirmed || confirmed.Contains("لا تعد حفظ"))
                            throw new InvalidOperationException("Stale history failure replaced the accepted legacy voucher result.");
                        // A history reader that yields null counts as a failed read. The grid
                        // keeps the latest rows and the status still names 43, while the warning
                        // is expected in AccessibleDescription rather than the visible text.
                        CompleteUiTask(target.RefreshVoucherHistoryAsync(() => System.Threading.Tasks.Task.FromResult<DataTable>(null)));
                        if (grid.DataSource != latest || !status.Text.Contains("43") || !status.AccessibleDescription.Contains("لا تعد حفظ"))
                            throw new InvalidOperationException("Failed legacy history read discarded the previous rows or save confirmation.");
                        // Checks the footer at a compact size and a larger size, 860×560 and
                        // 1120×700.
                        foreach (Size size in new[] { new Size(860, 560), new Size(1120, 700) })
                        {
                            OwnedTestWindowViewport.ResizeOuter(target, size);
                            target.PerformLayout();
                            Application.DoEvents();
                            AntdUI.Panel footer = Require<AntdUI.Panel>(target, "legacyVoucherFooter");
                            // Measures the status text with word wrap at the label's current
                            // width. If that height exceeds the label's height, the message is
                            // clipped.
                            int measured = TextRenderer.MeasureText(status.Text, status.Font, new Size(status.Width, int.MaxValue), TextFormatFlags.WordBreak).Height;
                            // Requires a flat footer, a grid that ends above the footer, and a
                            // save button whose screen top is not above the footer's top.
                            if (footer.Shadow != 0 || measured > status.Height || grid.Bottom > footer.Top ||
                                save.PointToScreen(Point.Empty).Y < footer.PointToScreen(Point.Empty).Y)
                                throw new InvalidOperationException(
                                    "Legacy voucher footer clips status or overlaps history at " + size + ": measured=" + measured
                                    + ", label=" + status.Bounds + ", grid=" + grid.Bounds
                                    + ", footer=" + footer.Bounds + ", save=" + save.Bounds + ".");
                        }
                        // The write's posting task waits on this gate, so the write stays pending
                        // until the test completes it.
                        var gate = new System.Threading.Tasks.TaskCompletionSource<int>();
                        int postCalls = 0;
                        var pending = target.RunVoucherWriteAsync(() => { ++postCalls; return gate.Task; }, () => System.Threading.Tasks.Task.FromResult(new DataTable()));
                        bool heartbeat = false;
                        // The posted callback can only run if the UI thread is free. A true
                        // heartbeat after DoEvents shows that the pending write does not block
                        // dispatch.
                        target.BeginInvoke(new Action(() => heartbeat = true));
                        Application.DoEvents();
                        // A second write started while the first is pending must complete at once
                        // with false and never call its poster, so postCalls stays at 1.
                        var ignored = target.RunVoucherWriteAsync(() => { ++postCalls; return System.Threading.Tasks.Task.FromResult(55); });
                        // While the write is pending, the editor, grid and save button must all be
                        // disabled, so nothing can be edited or saved twice.
                        if (!heartbeat || pending.IsCompleted || !ignored.IsCompleted || ignored.Result || postCalls != 1 || editor.Enabled || grid.Enabled || save.Enabled)
                            throw new InvalidOperationException("Pending voucher blocks dispatch or allows duplicate/editing.");
                        // Closing during a pending write must be refused. The form stays visible
                        // and undisposed, and the status shows the expected Arabic wait message.
                        target.Close();
                        Application.DoEvents();
                        if (target.IsDisposed || !target.Visible || !status.Text.Contains("انتظر"))
                            throw new InvalidOperationException("Pending voucher can close before its result.");
                        // Completing the gate with 44 finishes the write. The id becomes 44, the
                        // editor and grid are re-enabled, and save stays disabled as before.
                        gate.SetResult(44);
                        CompleteUiTask(pending);
                        if (!pending.Result || (int)idField.GetValue(target) != 44 || !editor.Enabled || !grid.Enabled || save.Enabled)
                            throw new InvalidOperationException("Accepted pending voucher did not restore its prior preview state.");
                        // Failure path: the poster's task faults, so the write returns false. The
                        // id stays 44, the controls are re-enabled, and the status shows the
                        // expected Arabic failure text.
                        var failedPost = new System.Threading.Tasks.TaskCompletionSource<int>();
                        var failed = target.RunVoucherWriteAsync(() => failedPost.Task);
                        var postFailure = new InvalidOperationException("Controlled posting failure");
                        failedPost.SetException(postFailure);
                        CompleteUiTask(failed);
                        if (failed.Result || !editor.Enabled || !grid.Enabled || save.Enabled || (int)idField.GetValue(target) != 44 || !status.Text.Contains("تعذر حفظ"))
                            throw new InvalidOperationException("Failed pending voucher changed acceptance or left controls disabled.");
                        // No write is pending here, so Close goes ahead while a history read is
                        // still open. The read's late result must leave the closed form's status
                        // unchanged.
                        var closing = new System.Threading.Tasks.TaskCompletionSource<DataTable>();
                        var closingJob = target.RefreshVoucherHistoryAsync(() => closing.Task);
                        target.Close();
                        string closedTextBeforeReadCompletion = status.Text;
                        closing.SetResult(new DataTable());
                        CompleteUiTask(closingJob);
                        if (status.Text != closedTextBeforeReadCompletion)
                            throw new InvalidOperationException("Closed legacy voucher form was updated.");
                    }
                }
            }
            finally { Setings.Default.ThemeMode = original; }
        }

        /// <summary>
        /// Checks the field editors in each theme. Mixed Arabic and Latin text must survive, and
        /// Arabic-Indic digits must be kept. Dates must parse strictly, frames must hold their
        /// editors at both sizes, and the last field must be reachable by scrolling.
        /// </summary>
        private static void VerifyLegacyVoucherFields()
        {
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = theme;
                    using (LegacyVoucherPreview target = new LegacyVoucherPreview("ReceiptExternal"))
                    {
                        target.ShowInTaskbar = false;
                        target.StartPosition = FormStartPosition.Manual;
                        target.Location = new Point(-20000, -20000);
                        target.Show();
                        Application.DoEvents();
                        AntdUI.DatePicker date = Require<AntdUI.DatePicker>(target, "legacyVoucherDate");
                        TextBox party = Require<TextBox>(target, "legacyVoucherParty");
                        TextBox notes = Require<TextBox>(target, "legacyVoucherNotes");
                        AntdUI.Input amount = Require<AntdUI.Input>(target, "legacyVoucherAmount");
                        ComboBox account = Require<ComboBox>(target, "legacyVoucherAccount");
                        party.Text = "صيدلية المُهندس Pharmacy 500 mg";
                        notes.Text = "الإجمالي 1,250.50 ر.ي";
                        amount.Text = "1250.50";
                        // The amount editor must keep Arabic-Indic digits exactly as typed. It is
                        // then reset to ASCII digits, because the later layout checks compare
                        // against "1250.50".
                        amount.Text = "١٢٥٠٫٥٠";
                        if (amount.Text != "١٢٥٠٫٥٠") throw new InvalidOperationException("Arabic numeric glyphs were rewritten by the amount editor.");
                        amount.Text = "1250.50";
                        account.Items.Add("1100 - الصندوق Cash"); account.SelectedIndex = 0; account.Enabled = true;
                        // A valid leap-day date must be read back with the same calendar day.
                        AntdDateInput.SetDate(date, new DateTime(2024, 2, 29));
                        DateTime voucherDate;
                        if (!target.TryReadVoucherDate(out voucherDate) || voucherDate.Date != new DateTime(2024, 2, 29))
                            throw new InvalidOperationException("Legacy voucher Antd date is not readable.");
                        // The time part of the read date is kept so a later date change can be
                        // checked for keeping the same time of day.
                        TimeSpan timeOfDay = voucherDate.TimeOfDay;
                        // Each entry must be rejected: an empty string, an impossible day,
                        // non-date text, and two far-out years. Each is written straight into the
                        // picker's text.
                        foreach (string bad in new[] { "", "2024/02/30", "not-a-date", "1752/12/31", "9999/12/31" })
                        {
                            date.Text = bad;
                            if (target.TryReadVoucherDate(out voucherDate)) throw new InvalidOperationException("Invalid voucher date was silently accepted: " + bad);
                        }
                        // A different valid date must still read back with the captured time of
                        // day unchanged.
                        AntdDateInput.SetDate(date, new DateTime(2026, 10, 1));
                        if (!target.TryReadVoucherDate(out voucherDate) || voucherDate.TimeOfDay != timeOfDay)
                            throw new InvalidOperationException("Voucher calendar migration changed the captured time.");
                        foreach (Size size in new[] { new Size(860, 560), new Size(1120, 700) })
                        {
                            OwnedTestWindowViewport.ResizeOuter(target, size);
                            target.PerformLayout();
                            Application.DoEvents();
                            // Each of these editors sits inside an AntdUI panel named with the
                            // editor name plus "Frame". The frame must be 44 high, rounded and
                            // unshadowed, and the editor must lie fully inside its client area.
                            foreach (string name in new[] { "legacyVoucherParty", "legacyVoucherNotes", "legacyVoucherAccount" })
                            {
                                AntdUI.Panel frame = Require<AntdUI.Panel>(target, name + "Frame");
                                // Searches all levels of the frame for the named editor. Indexing
                                // [0] throws if no such control exists.
                                Control child = frame.Controls.Find(name, true)[0];
                                if (frame.Height != 44 || frame.Radius <= 0 || frame.Shadow != 0 || child.Width <= 0
                                    || child.Left < 0 || child.Right > frame.ClientSize.Width || child.Top < 0 || child.Bottom > frame.ClientSize.Height)
                                    throw new InvalidOperationException("Legacy voucher field frame clips its editor: " + name + ", size=" + size + ".");
                            }
                            // Resizing must not change field heights, the left-to-right direction
                            // of the date and amount, or any entered text.
                            if (date.Height != 44 || amount.Height != 44 || date.RightToLeft != RightToLeft.No
                                || party.Text != "صيدلية المُهندس Pharmacy 500 mg" || notes.Text != "الإجمالي 1,250.50 ر.ي"
                                || amount.Text != "1250.50" || account.Text != "1100 - الصندوق Cash" || amount.RightToLeft != RightToLeft.No)
                                throw new InvalidOperationException("Legacy voucher migration changed mixed text or numeric direction: dateHeight=" + date.Height
                                    + ", dateRTL=" + date.RightToLeft + ", party=" + party.Text + ", notes=" + notes.Text + ", amount=" + amount.Text
                                    + ", amountRTL=" + amount.RightToLeft + ", account=" + account.Text + ".");
                            Panel editor = Require<Panel>(target, "accountingDataEditor");
                            AntdUI.Panel notesFrame = Require<AntdUI.Panel>(target, "legacyVoucherNotesFrame");
                            // Scrolls the notes frame's parent into view. After that, the notes
                            // frame's bottom edge must lie within the editor's visible client
                            // area, and AutoScroll must be on.
                            editor.ScrollControlIntoView(notesFrame.Parent);
                            Application.DoEvents();
                            int bottom = notesFrame.PointToScreen(Point.Empty).Y + notesFrame.Height;
                            int viewportBottom = editor.PointToScreen(Point.Empty).Y + editor.ClientSize.Height;
                            if (bottom > viewportBottom || !editor.AutoScroll)
                                throw new InvalidOperationException("Last voucher field cannot be reached in the scrolling editor.");
                        }
                    }
                }
            }
            finally { Setings.Default.ThemeMode = original; }
        }

        /// <summary>
        /// Checks layout under whatever theme is current, at two sizes. Each iteration either
        /// passes with continue or throws with the measured bounds.
        /// </summary>
        private static void VerifyLegacyVoucherLayout()
        {
            using (LegacyVoucherPreview target = new LegacyVoucherPreview("ReceiptExternal"))
            {
                target.ShowInTaskbar = false;
                target.StartPosition = FormStartPosition.Manual;
                target.Location = new Point(-20000, -20000);
                target.Show();
                foreach (Size size in new[] { new Size(860, 560), new Size(1120, 700) })
                {
                    Prepare(target, size);
                    Panel editor = Require<Panel>(target, "accountingDataEditor");
                    DataGridView grid = Require<DataGridView>(target, "accountingDataGrid");
                    ComboBox account = Require<ComboBox>(target, "legacyVoucherAccount");
                    RequireHorizontallyInside(target, editor, "legacy voucher editor " + size);
                    RequireHorizontallyInside(target, grid, "legacy voucher grid " + size);
                    // Passes only when the editor is at least 280 wide, the grid is read-only, and
                    // the account box is right-to-left. The editor must also come before the grid
                    // in reading order. In left-to-right mode the editor's screen X must be less
                    // than the grid's; in right-to-left mode it must be greater.
                    if (editor.Width >= 280 && grid.ReadOnly && account.RightToLeft == RightToLeft.Yes
                        && !(UiDirection.IsLeftToRight ? editor.PointToScreen(Point.Empty).X >= grid.PointToScreen(Point.Empty).X : editor.PointToScreen(Point.Empty).X <= grid.PointToScreen(Point.Empty).X))
                        continue;
                    throw new InvalidOperationException("Legacy voucher layout or RTL input policy is invalid at "
                        + size + ": editor=" + editor.Bounds + ", grid=" + grid.Bounds
                        + ", accountRTL=" + account.RightToLeft + ".");
                }
            }
        }

        /// <summary>
        /// Pumps messages with a 1 ms sleep until the task completes or 10 seconds pass. GetResult
        /// rethrows the task's own exception without wrapping it. The last DoEvents runs any
        /// continuations posted when the task completed. The timeout message names the balance
        /// presentation but is used for every task here.
        /// </summary>
        private static void CompleteUiTask(System.Threading.Tasks.Task task)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!task.IsCompleted && DateTime.UtcNow < deadline)
            {
                Application.DoEvents(); System.Threading.Thread.Sleep(1);
            }
            if (!task.IsCompleted) throw new InvalidOperationException("Balance presentation did not complete.");
            task.GetAwaiter().GetResult(); Application.DoEvents();
        }

        /// <summary>
        /// Runs the balance state check first and then the session and lifetime check.
        /// </summary>
        public static void VerifyReceiptBalanceAsyncOnly()
        {
            VerifyReceiptVoucherBalanceState();
            VerifyReceiptBalanceSessionOnly();
        }

        /// <summary>
        /// In each theme, checks that balance reads cancel older requests and drop stale results. A
        /// relogin must clear what is shown, and fresh options must bring it back. Closing must
        /// cancel an outstanding read.
        /// </summary>
        public static void VerifyReceiptBalanceSessionOnly()
        {
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    // Starts a session before the form is built, so its balance reads belong to
                    // this login.
                    SessionContext.Start("balance-session-fixture", "Manager", "fixture");
                    ControlledBalanceRead reads;
                    using (ReceiptVoucherForm target = CreateBalancePreview(theme, out reads))
                    {
                        target.ShowInTaskbar = false; target.StartPosition = FormStartPosition.Manual; target.Location = new Point(-20000, -20000);
                        target.Show(); Application.DoEvents();
                        Label balance = Require<Label>(target, "receiptVoucherBalance");
                        ComboBox account = Require<ComboBox>(target, "receiptVoucherPartyAccount");
                        // In controlled mode each read appears as a pending completion source in
                        // reads.Pending, with its token in reads.Tokens, until the test resolves
                        // it.
                        reads.Controlled = true;
                        // A second refresh must cancel the first read's token.
                        var initial = target.RefreshBalanceAsync(); var old = reads.Pending.Last(); var oldToken = reads.Tokens.Last();
                        var current = target.RefreshBalanceAsync(); var newRead = reads.Pending.Last();
                        if (!oldToken.IsCancellationRequested) throw new InvalidOperationException("Voucher account balance predecessor is not cancelled.");
                        // The newer read finishes first with -125.75 and the older one later with
                        // 900. The label must still show -125.75 in N2 format, so the late older
                        // result was dropped.
                        newRead.SetResult(-125.75m); CompleteUiTask(current);
                        old.SetResult(900m); CompleteUiTask(initial);
                        if (balance.Text != (-125.75m).ToString("N2")) throw new InvalidOperationException("Voucher cancelled balance replaced current result.");
                        // A read starts, then the same user logs in again. The value 999 that
                        // arrives afterwards must be discarded, leaving the dash and a disabled
                        // account box.
                        var sameUser = target.RefreshBalanceAsync(); var deliveredAfterRelogin = reads.Pending.Last();
                        SessionContext.Start("balance-session-fixture", "Manager", "fixture");
                        deliveredAfterRelogin.SetResult(999m); CompleteUiTask(sameUser);
                        if (balance.Text != "—" || account.Enabled) throw new InvalidOperationException("Voucher balance delivered previous login result.");
                        reads.Controlled = false;
                        // Uncontrolled reads plus a fresh snapshot of accounts and currency must
                        // re-enable the account box and show 2500 in N2 format.
                        CompleteUiTask(target.LoadReceiptInitialAsync(delegate {
                            return System.Threading.Tasks.Task.FromResult(new ReceiptVoucherInitialDataSnapshot(
                                new System.Collections.Generic.List<string> { "1100 - نقد", "1200 - العملاء" },
                                new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string> { "YER" }, "YER", new DataTable()));
                        }));
                        if (!account.Enabled || balance.Text != 2500m.ToString("N2")) throw new InvalidOperationException("Voucher balance recovery cannot use current options.");
                        SessionContext.Start("balance-session-fixture", "Manager", "fixture");
                        // Another relogin, then the protected OnActivated is invoked through
                        // reflection. The balance still on screen must be replaced by the dash,
                        // and the account box disabled.
                        typeof(Form).GetMethod("OnActivated", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { EventArgs.Empty });
                        if (balance.Text != "—" || account.Enabled) throw new InvalidOperationException("Retained displayed balance survives activation after relogin.");
                        reads.Controlled = false;
                        CompleteUiTask(target.LoadReceiptInitialAsync(delegate {
                            return System.Threading.Tasks.Task.FromResult(new ReceiptVoucherInitialDataSnapshot(
                                new System.Collections.Generic.List<string> { "1100 - نقد" }, new System.Collections.Generic.List<string>(),
                                new System.Collections.Generic.List<string> { "YER" }, "YER", new DataTable()));
                        }));
                        // Loads options again and opens one controlled read. Close must cancel its
                        // token and dispose the form before the late value 88 arrives.
                        reads.Controlled = true;
                        var pending = target.RefreshBalanceAsync(); var lateRead = reads.Pending.Last(); var lateToken = reads.Tokens.Last();
                        target.Close(); lateRead.SetResult(88m); CompleteUiTask(pending);
                        if (!lateToken.IsCancellationRequested || !target.IsDisposed) throw new InvalidOperationException("Voucher close does not cancel balance read.");
                        // Completes any read still pending with zero, so no task is left waiting
                        // when the next theme starts.
                        foreach (var read in reads.Pending) if (!read.Task.IsCompleted) read.SetResult(0m);
                    }
                }
                Console.WriteLine("PASS voucher balance UI lifetime: old request cancellation, stale result, same-user login, fresh options recovery, retained displayed balance activation and close cancellation; both themes; no SQL/native input.");
            }
            finally { Setings.Default.ThemeMode = original; SessionContext.Clear(); }
        }
    }
}
