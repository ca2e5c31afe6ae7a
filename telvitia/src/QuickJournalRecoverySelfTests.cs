/*
 * Runs the quick journal form through its recovery lifecycle in both themes and both reading
 * directions. Reflection plants a JournalOperationRecovery in the form and calls its private
 * restore, lock and new-draft methods. Each case builds one balanced pending request and wires
 * each recovery to post and status delegates whose counters show how often the form dispatches or
 * queries. The case then walks through passive restore, a lost reply, reopen, a mismatched
 * acceptance, and a rejection followed by correction, checking footer, grid and scrolling layout
 * at four window sizes. Any failed Check throws, so the run either finishes every case and prints
 * a pass line or stops at the first failure.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static class QuickJournalRecoverySelfTests
    {
        /// <summary>
        /// Only private instance members match these flags, so Field and Invoke cannot reach static
        /// members.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Reads a private field by name. A misspelled name makes GetField return null, and the
        /// GetValue call on it then throws instead of yielding a default.
        /// </summary>
        private static T Field<T>(JournalEntriesQuickForm form, string name)
            => (T)typeof(JournalEntriesQuickForm).GetField(name, Private).GetValue(form);

        /// <summary>
        /// Calls a private parameterless method by name. Anything it throws comes back wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static void Invoke(JournalEntriesQuickForm form, string name)
            => typeof(JournalEntriesQuickForm).GetMethod(name, Private).Invoke(form, null);

        /// <summary>
        /// Searches the whole control tree. Single throws when the name is missing or appears
        /// twice, so every lookup also asserts that the name is unique.
        /// </summary>
        private static T Control<T>(Form form, string name) where T : System.Windows.Forms.Control
            => (T)form.Controls.Find(name, true).Single();

        private static void Check(bool value, string message)
        {
            // A false condition ends the whole run with this message.
            if (!value) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Defines the frozen state. The editor panel stays enabled so it can still scroll, while
        /// both account pickers are disabled and the amount and description are read-only.
        /// </summary>
        private static bool Frozen(JournalEntriesQuickForm form)
            => Control<System.Windows.Forms.Panel>(form, "accountingDataEditor").Enabled
                && !Control<ComboBox>(form, "quickJournalDebitAccount").Enabled
                && !Control<ComboBox>(form, "quickJournalCreditAccount").Enabled
                && Control<Input>(form, "quickJournalAmount").ReadOnly
                && Control<TextBox>(form, "quickJournalDescription").ReadOnly;

        /// <summary>
        /// Waits for a UI task while pumping messages. Any continuation the form posts back to the
        /// UI thread can only run while DoEvents processes the queue.
        /// </summary>
        private static void Pump(Task task)
        {
            var stopwatch = Stopwatch.StartNew();
            // Polls every 5 ms, for at most 8 seconds.
            while (!task.IsCompleted && stopwatch.Elapsed < TimeSpan.FromSeconds(8))
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }

            // An unfinished task fails the case here instead of hanging the run.
            if (!task.IsCompleted) throw new TimeoutException("Owned quick recovery fixture timed out.");
            // GetResult rethrows the task's own exception unwrapped, so a fault inside the form
            // keeps its original type.
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Empty history result passed to every write. Its raw column names are the ones the grid
        /// check looks up; the two amount columns are typed decimal and the rest default to string.
        /// </summary>
        private static DataTable History()
            => new DataTable()
            {
                Columns =
                {
                    "رقم القيد", "التاريخ", "المصدر",
                    { "مدين", typeof(decimal) }, { "دائن", typeof(decimal) }, "البيان"
                }
            };

        /// <summary>
        /// Shows a real window off screen and outside the taskbar, so handles and layout exist
        /// before checks. The DoEvents lets queued layout messages run after the presentation is
        /// applied.
        /// </summary>
        private static JournalEntriesQuickForm Open(bool english)
        {
            var form = new JournalEntriesQuickForm(true, null, null)
            {
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-20000, -20000)
            };
            form.Show();
            form.ApplyQuickPresentation(english);
            System.Windows.Forms.Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Stores the recovery in the private quickRecovery field. Prepare runs only when the
        /// recovery holds no pending request, so a request it already holds is kept. Restore runs
        /// before the lock, so the lock applies to the fields as they are being restored.
        /// </summary>
        private static void Attach(JournalEntriesQuickForm form, JournalOperationRecovery recovery, JournalPendingRequest pending)
        {
            typeof(JournalEntriesQuickForm).GetField("quickRecovery", Private).SetValue(form, recovery);
            if (recovery.Pending is null) recovery.Prepare(pending);
            Invoke(form, "RestoreQuickPending");
            Invoke(form, "ApplyQuickRecoveryLock");
        }

        internal static void Verify()
        {
            // Kept so the outer finally can put back the theme that each case overwrites.
            var originalTheme = Properties.Setings.Default.ThemeMode;
            // The evidence folder sits three levels above the assembly directory. The timestamp
            // plus eight GUID hex characters keeps runs apart.
            var evidence = Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(typeof(JournalEntriesQuickForm).Assembly.Location),
                "..", "..", "..", "artifacts",
                "quick-journal-recovery-ui-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            Directory.CreateDirectory(evidence);
            // Counts cases that reach the end; the pass line prints it.
            var validation = 0;
            try
            {
                // Two themes times two directions make four cases.
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        // Each case gets its own store root, so no pending request carries over
                        // between cases; the inner finally deletes it.
                        var root = Path.Combine(Path.GetTempPath(), "PharmacyQuickJournal-" + Guid.NewGuid().ToString("N"));
                        // Every store in a case is built from this same root, password and source.
                        var password = new string('e', 64);
                        const decimal amount = 1250.50m;
                        // Balanced pair: account 1000 is debited and account 2000 credited the
                        // same amount. The mixed-script description lets the checks test exact
                        // text restore.
                        var pending = JournalPendingRequest.Create(
                            new DateTime(2026, 10, 5, 13, 45, 6), "Manual", "قيد مُشكّل Cash 500 mg A&B",
                            new[]
                            {
                                new JournalLineValues("1000", amount, 0, "قيد مُشكّل Cash 500 mg A&B", null),
                                new JournalLineValues("2000", 0, amount, "قيد مُشكّل Cash 500 mg A&B", null)
                            });
                        var reads = 0;
                        var posts = 0;
                        // Stays 0 until the first post runs, so status reads report (0, null)
                        // before that point and (92, true) after it.
                        var committed = 0;
                        try
                        {
                            using (var first = Open(english))
                            {
                                // The post delegate counts the call and checks that the payload is
                                // unchanged. It records 92 as committed and then fails with an
                                // IOException, so the write lands but its reply is lost.
                                var recovery = new JournalOperationRecovery(
                                    new JournalPendingStore(root, password, "Manual"),
                                    () => true,
                                    request =>
                                    {
                                        posts++;
                                        Check(pending.HasSameContent(request), "Frozen quick payload changed.");
                                        committed = 92;
                                        return Task.FromException<int>(new IOException("Owned lost reply"));
                                    },
                                    (request, token) =>
                                    {
                                        reads++;
                                        return Task.FromResult(new JournalSubmissionStatus(committed, committed > 0 ? true : (bool?)null));
                                    });
                                Attach(first, recovery, pending);
                                // Restoring alone must neither post nor read status. It must show
                                // the exact description and the amount formatted in the current
                                // culture.
                                Check(reads == 0 && posts == 0
                                    && Control<TextBox>(first, "quickJournalDescription").Text == pending.Request.Description
                                    && Control<Input>(first, "quickJournalAmount").Text
                                        == amount.ToString(System.Globalization.CultureInfo.CurrentCulture),
                                    "Passive quick restore changed values or dispatched.");
                                // While the outcome is unknown, the New button must also be
                                // disabled.
                                Check(Frozen(first) && !Control<AntdUI.Button>(first, "quickJournalNew").Enabled,
                                    "Uncertain quick fields or New remained editable.");
                                // Calling NewQuickDraft directly bypasses the disabled button. The
                                // pending request must still survive.
                                Invoke(first, "NewQuickDraft");
                                Check(recovery.Pending.HasSameContent(pending.Request), "New replaced uncertain quick request.");
                                // 760 by 600 is the smallest size checked and the only one
                                // photographed.
                                foreach (var size in new[]
                                {
                                    new Size(760, 600), new Size(960, 640), new Size(1366, 768), new Size(1920, 1080)
                                })
                                {
                                    OwnedTestWindowViewport.ResizeOuter(first, size);
                                    // Layout is applied explicitly after each resize so the checks
                                    // measure the new size.
                                    first.ApplyQuickJournalLayout();
                                    var footer = Control<AntdUI.Panel>(first, "quickJournalActions");
                                    var buttons = footer.Controls.OfType<AntdUI.Button>().ToArray();
                                    // Expects exactly four footer buttons. Each must sit inside
                                    // the footer client area, be at least 44 px tall and carry an
                                    // accessible name.
                                    Check(buttons.Length == 4
                                        && buttons.All(button => footer.ClientRectangle.Contains(button.Bounds)
                                            && button.Height >= 44 && !string.IsNullOrWhiteSpace(button.AccessibleName)),
                                        "Quick footer action clipped or lacked accessibility.");
                                    // Compares every pair of buttons, in both orders, for
                                    // overlapping bounds.
                                    Check(buttons.All(button => buttons.Where(other => !ReferenceEquals(button, other))
                                        .All(other => !button.Bounds.IntersectsWith(other.Bounds))),
                                        "Quick footer actions overlapped.");
                                    var save = Control<AntdUI.Button>(first, "quickJournalSave");
                                    var fresh = Control<AntdUI.Button>(first, "quickJournalNew");
                                    // In English Save sits left of New; in the right-to-left
                                    // layout the order is mirrored.
                                    Check(english ? save.Left < fresh.Left : save.Left > fresh.Left,
                                        "New did not follow reading direction.");
                                    var table = Control<DataGridView>(first, "accountingDataGrid");
                                    // Grid direction follows the language. The header text may
                                    // change, but the bound DataTable keeps its raw column name,
                                    // so lookups by that name still work.
                                    Check(table.RightToLeft == (english ? RightToLeft.No : RightToLeft.Yes)
                                        && table.Columns["رقم القيد"].HeaderText == (english ? "Entry no." : "رقم القيد")
                                        && ((DataTable)table.DataSource).Columns.Contains("رقم القيد"),
                                        "Quick history display direction/header changed its raw column contract.");
                                    var entryColumn = table.Columns["رقم القيد"];
                                    // Measures the header wrapped to the column width minus 12 px,
                                    // with 1 px as the minimum. The result must fit in the header
                                    // height minus 8 px.
                                    var rightHeaderBaseline = TextRenderer.MeasureText(
                                        entryColumn.HeaderText, table.ColumnHeadersDefaultCellStyle.Font,
                                        new Size(Math.Max(1, entryColumn.Width - 12), int.MaxValue),
                                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                                    Check(rightHeaderBaseline <= table.ColumnHeadersHeight - 8,
                                        "Quick entry-number heading clipped at the supported viewport.");
                                    var panel = Control<System.Windows.Forms.Panel>(first, "accountingDataEditor");
                                    var description = Control<TextBox>(first, "quickJournalDescription");
                                    // Only possible because Frozen keeps the panel enabled while
                                    // the fields are locked.
                                    panel.ScrollControlIntoView(description);
                                    System.Windows.Forms.Application.DoEvents();
                                    // Maps the description's top-left corner into panel client
                                    // coordinates. The whole box must fall within the visible
                                    // height.
                                    var local = panel.PointToClient(description.PointToScreen(Point.Empty));
                                    Check(local.Y >= 0 && local.Y + description.Height <= panel.ClientSize.Height
                                        && Frozen(first), "Frozen quick draft cannot scroll to the readable description.");
                                    // english.ToString() gives True or False, so each case writes
                                    // one distinct file.
                                    if (size.Width == 760)
                                    {
                                        using (var image = new Bitmap(first.Width, first.Height))
                                        {
                                            first.DrawToBitmap(image, new Rectangle(Point.Empty, first.Size));
                                            image.Save(Path.Combine(evidence, theme + "-" + english + ".png"), ImageFormat.Png);
                                        }
                                    }
                                }
                                // Runs the recovery through the form's write path, with the empty
                                // table as the history refresh.
                                var lost = first.RunQuickJournalWriteAsync(
                                    () => recovery.ExecuteAsync(default),
                                    _ => Task.FromResult(History()));
                                Pump(lost);
                                // This run must make exactly one post and one status read, return
                                // 0, keep the pending request and stay frozen.
                                Check(lost.Result == 0 && posts == 1 && reads == 1 && recovery.Pending is object
                                    && Frozen(first), "Lost quick reply cleared or unlocked draft.");
                                first.Dispose();
                            }

                            // The second window stands for a reopen. A new recovery uses the same
                            // store root, its post throws if called, and status reports (92,
                            // true).
                            using (var reopened = Open(english))
                            {
                                var recovery = new JournalOperationRecovery(
                                    new JournalPendingStore(root, password, "Manual"),
                                    () => true,
                                    request => { posts++; throw new InvalidOperationException("Accepted quick request must not post."); },
                                    (request, token) => { reads++; return Task.FromResult(new JournalSubmissionStatus(92, true)); });
                                Attach(reopened, recovery, pending);
                                // Attaching must not add any post or read to the first window's
                                // counts.
                                Check(posts == 1 && reads == 1, "Reopen queried or posted quick request.");
                                var cleanup = reopened.RunQuickJournalWriteAsync(
                                    () => recovery.ExecuteAsync(default),
                                    _ => Task.FromResult(History()));
                                Pump(cleanup);
                                // Executing reads status once more and resolves to 92 without
                                // posting. The pending request clears, the description empties and
                                // the editor unlocks.
                                Check(cleanup.Result == 92 && posts == 1 && reads == 2
                                    && recovery.Pending is null
                                    && Control<TextBox>(reopened, "quickJournalDescription").Text.Length == 0
                                    && Control<System.Windows.Forms.Panel>(reopened, "accountingDataEditor").Enabled,
                                    "Quick reopen duplicated commit or failed accepted cleanup.");
                                recovery.Dispose();

                                // Status reports 92 with false. The form must return 92 but enter
                                // accepted review, keeping the text and staying frozen.
                                var conflict = new JournalOperationRecovery(
                                    new JournalPendingStore(root, password, "Manual"),
                                    () => true,
                                    request => throw new InvalidOperationException("Different accepted quick payload must not post."),
                                    (request, token) => Task.FromResult(new JournalSubmissionStatus(92, false)));
                                Attach(reopened, conflict, pending);
                                var mismatch = reopened.RunQuickJournalWriteAsync(
                                    () => conflict.ExecuteAsync(default), _ => Task.FromResult(History()));
                                Pump(mismatch);
                                Check(mismatch.Result == 92
                                    && Field<bool>(reopened, "quickAcceptedReview")
                                    && Control<TextBox>(reopened, "quickJournalDescription").Text == pending.Request.Description
                                    && Frozen(reopened),
                                    "Different acceptance cleared or falsely accepted quick edits.");
                                // Only an explicit New clears the review flag and unlocks the
                                // editor.
                                Invoke(reopened, "NewQuickDraft");
                                Check(!Field<bool>(reopened, "quickAcceptedReview")
                                    && Control<System.Windows.Forms.Panel>(reopened, "accountingDataEditor").Enabled,
                                    "Explicit New did not release accepted review.");
                                conflict.Dispose();

                                var attempts = 0;
                                // The first post fails with JournalPostRejectedException and the
                                // second returns 93. Status always reports (0, null).
                                var rejected = new JournalOperationRecovery(
                                    new JournalPendingStore(root, password, "Manual"),
                                    () => true,
                                    request =>
                                    {
                                        attempts++;
                                        if (attempts == 1)
                                            return Task.FromException<int>(new JournalPostRejectedException(
                                                request.SourceType, request.SourceId, new InvalidOperationException("Owned rollback")));
                                        return Task.FromResult(93);
                                    },
                                    (request, token) => Task.FromResult(new JournalSubmissionStatus(0, null)));
                                Attach(reopened, rejected, pending);
                                var rollback = reopened.RunQuickJournalWriteAsync(
                                    () => rejected.ExecuteAsync(default), _ => Task.FromResult(History()));
                                Pump(rollback);
                                // A rejection returns 0, leaves the request correctable and
                                // unlocks the editor for editing.
                                Check(rollback.Result == 0 && rejected.CanCorrectRejected
                                    && Control<System.Windows.Forms.Panel>(reopened, "accountingDataEditor").Enabled,
                                    "Confirmed quick rejection failed to retain editable request.");
                                // New after a rejection must keep the same SourceId.
                                Invoke(reopened, "NewQuickDraft");
                                Check(rejected.Pending.Request.SourceId == pending.Request.SourceId
                                    && rejected.CanCorrectRejected, "Rejected New discarded quick identity.");
                                // The corrected request keeps the date, source, SourceId, accounts
                                // and amounts, and replaces the description on the header and
                                // every line.
                                var corrected = JournalPendingRequest.Restore(new JournalPostRequest(
                                    pending.Request.Date, "Manual", pending.Request.SourceId,
                                    "بيان مُصحح 500 mg",
                                    pending.Request.Lines
                                        .Select(line => new JournalLineValues(line.AccountCode, line.Debit, line.Credit, "بيان مُصحح 500 mg", null))
                                        .ToArray()));
                                rejected.CorrectRejected(corrected);
                                // Restore and lock run again so the form shows the corrected
                                // request before the retry.
                                Invoke(reopened, "RestoreQuickPending");
                                Invoke(reopened, "ApplyQuickRecoveryLock");
                                var retry = reopened.RunQuickJournalWriteAsync(
                                    () => rejected.ExecuteAsync(default), _ => Task.FromResult(History()));
                                Pump(retry);
                                // The retry is the second post attempt. It returns 93 and clears
                                // the pending request.
                                Check(retry.Result == 93 && attempts == 2 && rejected.Pending is null,
                                    "Corrected quick retry did not resolve.");
                            }

                            // Reached only when every Check in the case passed.
                            validation++;
                        }
                        finally
                        {
                            // Before the recursive delete, the path must sit under the temp folder
                            // and keep the case prefix.
                            var full = Path.GetFullPath(root);
                            if (!full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)
                                || !Path.GetFileName(full).StartsWith("PharmacyQuickJournal-"))
                                throw new InvalidOperationException("Cleanup escaped owned temp root.");
                            if (Directory.Exists(full)) Directory.Delete(full, true);
                        }
                    }
                }

                // The count printed here is the number of cases that passed, four on a full run.
                Console.WriteLine("PASS: " + validation + " quick recovery theme/direction cases: passive exact restore, frozen New/editing, lost response, close/reopen without duplicate, mismatch review, confirmed rejection/correction; four measured native frames and four accessible non-overlapping footer actions. Fake SQL collaborators; physical keys/DPI/SQL remain separate.");
                Console.WriteLine("Evidence: " + evidence);
            }
            finally
            {
                // Runs even when a case throws, so the user's theme setting is always put back.
                Properties.Setings.Default.ThemeMode = originalTheme;
            }
        }
    }
}
