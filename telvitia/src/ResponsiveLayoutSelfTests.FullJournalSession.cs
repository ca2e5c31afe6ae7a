/*
 * Drives JournalEntriesForm through session-change, write-acceptance, print, close and layout
 * scenarios for every theme and entry-mode pair, throwing InvalidOperationException at the first
 * broken expectation. The form is shown far offscreen, and its private fields and methods are
 * reached by reflection. TaskCompletionSource values keep lookups, writes and document reads
 * pending, so SessionContext.Start can be called before they finish. VerifyFullJournalSessionOnly
 * runs the session checks, clears the session, then calls VerifyJournalAcceptedWriteAndPrint and
 * other verifiers. Both verifiers restore the saved ThemeMode setting in finally.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs the session checks for each of the four theme and mode pairs, then the follow-up
        /// verifiers, and prints one PASS line only if nothing threw.
        /// </summary>
        public static void VerifyFullJournalSessionOnly()
        {
            // Saved so the finally block puts back the user's theme even when a check throws
            // midway.
            var original = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                foreach (var mode in new[] { "Manual", "OpeningEntry" }) {
                    Properties.Setings.Default.ThemeMode = theme;
                    // Starts a known session before the form is built; every later call uses
                    // identical arguments, so it acts as a same-user relogin the form must react
                    // to.
                    SessionContext.Start("journal-session-fixture", "Manager", "QA-JOURNAL");
                    using (var form = new JournalEntriesForm("القيود", mode, previewMode: true)) {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        // The far offscreen location keeps the window out of sight while it still
                        // creates handles and performs layout.
                        form.Location = new Point(-20000, -20000);
                        form.Show(); System.Windows.Forms.Application.DoEvents();
                        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                        // Reads a private instance field by name; GetField returns null for an
                        // unknown name, so a renamed field fails here with NullReferenceException.
                        Func<string, object> fieldValue = name => typeof(JournalEntriesForm).GetField(name, flags).GetValue(form);
                        var lines = (DataTable)fieldValue("lines");
                        var account = (ComboBox)fieldValue("account");
                        var currency = (Select)fieldValue("currency");
                        var header = (System.Windows.Forms.TextBox)fieldValue("headerDescription");
                        var grid = (DataGridView)fieldValue("linesGrid");
                        // Copies the first draft row's values before the relogin empties the
                        // table, so a line can be re-added after recovery; Rows[0] throws if the
                        // form starts with no line.
                        var originalRow = lines.Rows[0].ItemArray;
                        // Lookup fixture with two accounts, two currencies, YER as default and one
                        // cost center whose leading 7 is later expected as the selected id.
                        var options = new JournalEntryLookupSnapshot(new[] { "00100 - الصندوق 500 mg", "00200 - الموردون" }, new[] { "YER", "USD" }, "YER", new[] { "7 - المركز الرئيسي" });
                        header.Text = "مسودة سابقة 500 mg";
                        // A same-user relogin must still wipe the header text, lines and account
                        // items and disable the grid.
                        SessionContext.Start("journal-session-fixture", "Manager", "QA-JOURNAL");
                        if (lines.Rows.Count != 0 || account.Items.Count != 0 || header.Text.Length != 0 || grid.Enabled)
                            throw new InvalidOperationException("Inactive full/opening journal retained its draft after session notification.");
                        var invocations = 0;
                        // With the draft wiped, a write must return 0 without calling the
                        // delegate, so the 71 never counts.
                        var guarded = form.RunJournalWriteAsync(() => { invocations++; return Task.FromResult(71); }, false);
                        CompleteUiTask(guarded);
                        if (invocations != 0 || guarded.Result != 0 || lines.Rows.Count != 0 || account.Items.Count != 0 || header.Text.Length != 0 || form.SelectedJournalDraftText() != null)
                            throw new InvalidOperationException("Full/opening journal retained draft reached write after same-user relogin.");
                        // This lookup stays pending across the next relogin, so its result belongs
                        // to the old session.
                        var oldOptions = new TaskCompletionSource<JournalEntryLookupSnapshot>();
                        var staleOptions = form.LoadInitialLookupsAsync(_ => oldOptions.Task);
                        SessionContext.Start("journal-session-fixture", "Manager", "QA-JOURNAL");
                        // Completing after the relogin must make the load report false and bind no
                        // accounts or currencies.
                        oldOptions.SetResult(options);
                        CompleteUiTask(staleOptions);
                        if (staleOptions.Result || account.Items.Count != 0 || currency.Items.Count != 0)
                            throw new InvalidOperationException("Old journal options accepted after relogin.");
                        // A fresh load must return true, keep header and lines empty, bind
                        // accounts in fixture order and show the default currency.
                        var freshOptions = form.LoadInitialLookupsAsync(_ => Task.FromResult(options));
                        CompleteUiTask(freshOptions);
                        if (!freshOptions.Result || header.Text.Length != 0 || lines.Rows.Count != 0 || !account.Items.Cast<string>().SequenceEqual(options.Accounts) || ((System.Windows.Forms.Control)currency).Text != "YER")
                            throw new InvalidOperationException("Full journal recovery did not bind full options with empty draft.");
                        var active = (ComboBox)fieldValue("costCenter");
                        // The check expects index 1 to show the fixture's single cost center and
                        // SelectedCostCenterId to return 7 for it.
                        active.SelectedIndex = 1;
                        if (active.Text != "7 - المركز الرئيسي" || ((int?)typeof(JournalEntriesForm).GetMethod("SelectedCostCenterId", flags).Invoke(form, null)) != 7)
                            throw new InvalidOperationException("Journal active cost center is missing or changes its id.");
                        // Re-adds the saved row so a current cell exists for the draft copy check.
                        lines.Rows.Add(originalRow);
                        grid.CurrentCell = grid.Rows[0].Cells[0];
                        // Built-in grid clipboard copy must stay disabled while
                        // SelectedJournalDraftText still returns the current draft.
                        if (grid.ClipboardCopyMode != DataGridViewClipboardCopyMode.Disable || form.SelectedJournalDraftText() == null)
                            throw new InvalidOperationException("Journal draft raw copy is unguarded or unavailable in current context.");
                        var savedWrite = new TaskCompletionSource<int>();
                        var readCalls = 0; var printed = 0;
                        // The save stays pending across the next relogin; read and print only
                        // count their calls.
                        var acceptedWrite = form.RunJournalWriteAsync(() => savedWrite.Task, true,
                            id => { readCalls++; return Task.FromResult<JournalDocumentSnapshot>(null); }, null, _ => printed++);
                        SessionContext.Start("journal-session-fixture", "Manager", "QA-JOURNAL");
                        savedWrite.SetResult(81);
                        CompleteUiTask(acceptedWrite);
                        // The result 81 is still returned, but acceptedJournalId stays 0, no read
                        // or print runs and the form stays cleared and disabled.
                        if (acceptedWrite.Result != 81 || (int)fieldValue("acceptedJournalId") != 0 || readCalls != 0 || printed != 0 || lines.Rows.Count != 0 || grid.Enabled)
                            throw new InvalidOperationException("Known old-session acceptance lost or presented/read/printed in new session.");
                        CompleteUiTask(form.LoadInitialLookupsAsync(_ => Task.FromResult(options)));
                        // Here the clear callback itself performs the relogin, so the print read
                        // that follows clearing must be skipped.
                        var clearAccepted = form.RunJournalWriteAsync(
                            () => Task.FromResult(83), true,
                            id => { readCalls++; return Task.FromResult<JournalDocumentSnapshot>(null); },
                            () => { SessionContext.Start("journal-session-fixture", "Manager", "QA-JOURNAL"); },
                            _ => printed++);
                        CompleteUiTask(clearAccepted);
                        if (clearAccepted.Result != 83 || readCalls != 0 || printed != 0 || (int)fieldValue("acceptedJournalId") != 0)
                            throw new InvalidOperationException("Journal starts print read after clear callback changed session.");
                        CompleteUiTask(form.LoadInitialLookupsAsync(_ => Task.FromResult(options)));
                        var pendingDocument = new TaskCompletionSource<JournalDocumentSnapshot>();
                        // The save completes at once, but the document read is held open until
                        // after a relogin.
                        var delayed = form.RunJournalWriteAsync(() => Task.FromResult(82), true,
                            id => pendingDocument.Task, null, _ => printed++);
                        SessionContext.Start("journal-session-fixture", "Manager", "QA-JOURNAL");
                        // The document id matches the write (82), so only the session change can
                        // make the form refuse to print it.
                        pendingDocument.SetResult(new JournalDocumentSnapshot(82, DateTime.Today, mode, null, "قيد محفوظ", "qa", new JournalDocumentLine[] { }));
                        CompleteUiTask(delayed);
                        if (delayed.Result != 82 || printed != 0 || (int)fieldValue("acceptedJournalId") != 0 || account.Items.Count != 0)
                            throw new InvalidOperationException("Delayed journal print document leaked to new session.");
                        CompleteUiTask(form.LoadInitialLookupsAsync(_ => Task.FromResult(options)));
                        // Sizes run from 760x600 to 1366x768; at each one the recovered grid must
                        // keep at least 64 pixels of height.
                        foreach (var viewport in new[] { new Size(760,600), new Size(960,640), new Size(1024,768), new Size(1366,768) }) {
                            OwnedTestWindowViewport.Resize(form, viewport);
                            form.ApplyResponsiveLayout(); System.Windows.Forms.Application.DoEvents();
                            if (grid.Height < 64) throw new InvalidOperationException("Journal recovery hides line grid at " + viewport);
                        }
                        // A snapshot with no currencies and an empty default must fail the load
                        // rather than leave an editable currency.
                        var unavailable = form.LoadInitialLookupsAsync(_ => Task.FromResult(
                            new JournalEntryLookupSnapshot(options.Accounts, new string[] { }, string.Empty, null)));
                        CompleteUiTask(unavailable);
                        if (unavailable.Result || currency.Items.Count != 0 || lines.Rows.Count != 0)
                            throw new InvalidOperationException("Unavailable system currency invented an editable journal currency.");
                        CompleteUiTask(form.LoadInitialLookupsAsync(_ => Task.FromResult(options)));
                        // Captures the token the form passes into the lookup delegate so
                        // cancellation can be checked after closing.
                        CancellationToken cancelled = default(CancellationToken); var closeProbe = new TaskCompletionSource<JournalEntryLookupSnapshot>();
                        var closeOptions = form.LoadInitialLookupsAsync(ct => { cancelled = ct; return closeProbe.Task; });
                        // Closing with a lookup pending must cancel its token, and a result
                        // arriving afterwards must be refused.
                        form.Close(); System.Windows.Forms.Application.DoEvents();
                        if (!cancelled.IsCancellationRequested) throw new InvalidOperationException("Journal lookup lifetime not cancelled on close.");
                        closeProbe.SetResult(options);
                        CompleteUiTask(closeOptions);
                        if (closeOptions.Result) throw new InvalidOperationException("Closed journal accepted lookup.");
                    }
                }
                // Clears the fixture session so the following verifiers run without it.
                SessionContext.Clear();
                VerifyJournalAcceptedWriteAndPrint(); VerifyJournalEntriesLayout(); VerifyOpeningEntriesLayout(); VerifyJournalCurrencyCalculation();
                Console.WriteLine("PASS full/opening journal both themes: retained draft and old lookup rejected, empty recovery, guarded copy, old accepted write id retained without new-session UI/read/print, delayed print rejected, close cancellation/four sizes, and prior acceptance/print/layout/calculation checks. No native input/SQL.");
            } finally { SessionContext.Clear(); Properties.Setings.Default.ThemeMode = original; }
        }

        /// <summary>
        /// Checks the write pipeline without session changes. A pending save must block duplicate
        /// saves, editing and closing. Acceptance must survive a later posting failure, and print
        /// must use the document read back for the same id. A clear failure must still block a
        /// resave, and the accepted warning must never be clipped.
        /// </summary>
        static void VerifyJournalAcceptedWriteAndPrint() {
            var original = Properties.Setings.Default.ThemeMode;
            try {
                foreach (var theme in new[] { "Light", "Dark" })
                foreach (var mode in new[] { "Manual", "OpeningEntry" }) {
                    Properties.Setings.Default.ThemeMode = theme;
                    using (var form = new JournalEntriesForm("معاينة قيد", mode, previewMode: true)) {
                        form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000);
                        form.Show(); System.Windows.Forms.Application.DoEvents();
                        var status = Require<System.Windows.Forms.Label>(form, "journalStatus"); var grid = Require<DataGridView>(form, "journalLinesGrid");
                        var acceptedId = typeof(JournalEntriesForm).GetField("acceptedJournalId", BindingFlags.Instance | BindingFlags.NonPublic);
                        var pending = new TaskCompletionSource<int>(); var calls = 0;
                        var first = form.RunJournalWriteAsync(() => { calls++; return pending.Task; }, printAfterSave: false);
                        // The queued BeginInvoke callback proves the UI thread keeps pumping
                        // messages while the first save is pending.
                        var dispatched = false; form.BeginInvoke((Action)(() => dispatched = true)); System.Windows.Forms.Application.DoEvents();
                        var duplicate = form.RunJournalWriteAsync(() => { calls++; return Task.FromResult(7); }, printAfterSave: false);
                        // The duplicate must return 0 without calling its delegate, leaving calls
                        // at 1, and the grid must be disabled.
                        if (!dispatched || first.IsCompleted || duplicate.Result != 0 || calls != 1 || grid.Enabled) throw new InvalidOperationException("Journal pending write blocks dispatch or permits duplicate/editing.");
                        form.Close(); System.Windows.Forms.Application.DoEvents();
                        // A close request during a pending save must be refused: the form stays
                        // visible and undisposed, and the status shows a waiting message.
                        if (form.IsDisposed || !form.Visible || !status.Text.Contains("انتظر")) throw new InvalidOperationException("Pending journal can close.");
                        pending.SetResult(42); CompleteUiTask(first);
                        // After completion, id 42 is recorded as accepted, the grid is re-enabled
                        // and the status names 42.
                        if (first.Result != 42 || (int)acceptedId.GetValue(form) != 42 || !grid.Enabled || !status.Text.Contains("42")) throw new InvalidOperationException("Journal acceptance was lost by NewEntry.");
                        // A failing save returns 0 and must leave 42 as the known acceptance.
                        var postingFailure = form.RunJournalWriteAsync(() => Task.FromException<int>(new InvalidOperationException("Controlled posting failure")), false);
                        CompleteUiTask(postingFailure);
                        if (postingFailure.Result != 0 || (int)acceptedId.GetValue(form) != 42 || !grid.Enabled || !status.Text.Contains("تعذر حفظ")) throw new InvalidOperationException("Failed journal changed known acceptance.");
                        // Saved document whose two lines balance 10 debit against 10 credit; the
                        // print projection must come from these values, not the draft.
                        var saved = new JournalDocumentSnapshot(43, new DateTime(2024,2,29), mode, null, "Saved header", "qa", new[] {
                            new JournalDocumentLine(1,"1000","Saved cash",10m,0m,"Saved debit", null, null),
                            new JournalDocumentLine(2,"2000","Saved partner",0m,10m,"Saved credit", null, null)
                        });
                        int requested = 0, printed = 0;
                        var write = form.RunJournalWriteAsync(() => Task.FromResult(43), printAfterSave: true,
                            read: id => { requested = id; return Task.FromResult(saved); },
                            print: document => {
                                using(var printed0 = JournalDocumentDesktopService.PrintLines(document)) {
                                    // The first projected row must carry the saved line's local
                                    // debit of 10 and its saved description.
                                    if(printed0.Rows.Count != 2 || (decimal)printed0.Rows[0]["مدين محلي"]!=10m || (string)printed0.Rows[0]["البيان"]!="Saved debit") throw new InvalidOperationException("Journal print used draft values.");
                                }
                                printed++;
                            });
                        CompleteUiTask(write); if (write.Result != 43 || requested != 43 || printed != 1) throw new InvalidOperationException("Journal print identity/projection is invalid.");
                        // The read returns document 43 for write 44; that id mismatch must block
                        // printing, and the status must still report 44 with a do-not-resave
                        // warning.
                        var wrongRead = form.RunJournalWriteAsync(() => Task.FromResult(44), printAfterSave: true, read: id => Task.FromResult(saved), print: doc => printed++);
                        CompleteUiTask(wrongRead); if (wrongRead.Result != 44 || printed != 1 || !status.Text.Contains("44") || !status.Text.Contains("لا تعِد الحفظ")) throw new InvalidOperationException("Wrong print identity hides acceptance or prints a different document.");
                        // The clear callback first checks that 45 was already recorded, then
                        // throws to simulate an editor failure after acceptance.
                        var idFail = form.RunJournalWriteAsync(() => Task.FromResult(45), false, clearEditor: () => {
                            if ((int)acceptedId.GetValue(form) != 45) throw new Exception("Acceptance not captured");
                            throw new InvalidOperationException("Controlled clear failure");
                        });
                        CompleteUiTask(idFail);
                        int retries = 0;
                        // After that failure, a new save must be refused without calling its
                        // delegate, so retries stays 0.
                        var noResave = form.RunJournalWriteAsync(() => { retries++; return Task.FromResult(99); }, false);
                        if (idFail.Result != 45 || noResave.Result != 0 || retries != 0 || !status.Text.Contains("45") || !status.Text.Contains("لا تعِد الحفظ")) throw new InvalidOperationException("Accepted draft can be reposted after editor failure.");
                        foreach (var viewport in new[] { new Size(760,600), new Size(960,640), new Size(1366,768) }) {
                            Prepare(form, viewport); form.ApplyResponsiveLayout(); System.Windows.Forms.Application.DoEvents();
                            // Measures the wrapped text height at the label's inner width;
                            // Math.Max keeps the width at least 1 when padding exceeds the label
                            // width.
                            var needed = TextRenderer.MeasureText(status.Text, status.Font, new Size(Math.Max(1,status.Width-status.Padding.Horizontal), int.MaxValue), TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak).Height;
                            if (needed > status.Height) throw new InvalidOperationException("Journal accepted warning is clipped: " + viewport + "; needed=" + needed + "; label=" + status.Bounds + "; parent=" + status.Parent.Bounds);
                        }
                    }
                }
            } finally { Properties.Setings.Default.ThemeMode = original; }
        }
        /// <summary>
        /// History fixture with one balanced row: debit and credit are both 1250.50.
        /// </summary>
        static DataTable QuickSessionRows() { return JournalHistoryTableProjection.Create(new[] { new JournalHistoryRow(123, new DateTime(2026, 9, 29, 11, 12, 13), "Manual", "0000123", "قيد مُتوازن Cash 500 mg", 1250.50m, 1250.50m, "qa") }); }
        /// <summary>
        /// Account fixture table with code and name columns and two rows.
        /// </summary>
        static DataTable QuickAccountRows() { var t=new DataTable(); t.Columns.Add("AccountCode"); t.Columns.Add("AccountName"); t.Rows.Add("00100","الصندوق Cash 500 mg"); t.Rows.Add("00200","الموردون"); return t; }
    }
}
