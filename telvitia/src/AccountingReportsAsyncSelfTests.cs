/*
 * Drives AccountingReportsForm through its asynchronous load cycle against in-memory repositories,
 * checking every report mode in light and dark themes and in both directions. Run builds a session
 * factory bound to the current SessionContext revision, and a Probe repository that parks each
 * load until the test resolves it. Each case walks a fixed call order: initial load, filter
 * cancellation, a late stale result, a session change, recovery, failure, empty output, printing
 * and disposal. It then checks that invalid dates and a failed cost-center lookup stop early.
 * VerifySummaryCards checks the summary card layout, and Until and Finish pump the message loop so
 * the form's continuations can run on this thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;

namespace telvitia
{
    static class AccountingReportsAsyncSelfTests
    {
        internal static void Run()
        {
            // The theme setting is global, so the old value is saved here and put back in the
            // finally block even when a check throws.
            string originalMode = Properties.Setings.Default.ThemeMode;
            int cases = 0;
            try {
                // Six modes times two themes times two directions gives 24 cases, each counted
                // once at the end of the innermost loop.
                foreach (string mode in new[] {
                    "Tax", "CostCenters", "GeneralJournal", "TrialBalance", "ProfitLoss", "BalanceSheet" }) {
                    foreach (string theme in new[] { "Light", "Dark" }) {
                        foreach (bool english in new[] { false, true }) {
                            Properties.Setings.Default.ThemeMode = theme;
                            SessionContext.Start("report-ui", "Manager", "fixture");
                            // A new Probe and Lookup for each case keeps the Pending, Tokens and
                            // Calls indices starting at zero, and clears the Fail flag set by the
                            // previous case.
                            Probe repository = new Probe();
                            Lookup lookup = new Lookup();
                            int captures = 0;
                            // The factory counts its calls so the test can tell when the form
                            // builds a new read session rather than reusing one.
                            Func<AccountingReportsReadSession> capture = () => {
                                captures++;
                                long revision = SessionContext.CurrentSessionRevision;
                                // The lambda holds the revision seen when the factory ran, so
                                // current() turns false once CurrentSessionRevision moves past it;
                                // the stale-session step relies on a later Start moving it.
                                Func<bool> current = () => revision == SessionContext.CurrentSessionRevision;
                                return new AccountingReportsReadSession(
                                    new AccountingReportsReadService(
                                        repository, actor => current()),
                                    new AccountingLookupReadService(
                                        lookup, actor => current()),
                                    new OperationActor {
                                        UserName = "report-ui", UserRole = "Manager"
                                    }, current);
                            };
                            using (AccountingReportsForm form = new AccountingReportsForm(
                                mode, false, capture)) {
                                // The constructor must not call the factory or the lookup; loading
                                // may begin only once the form is shown.
                                Check(captures == 0 && lookup.Calls == 0,
                                    "Reports constructor dispatched SQL boundary");
                                form.ShowInTaskbar = false;
                                form.StartPosition = FormStartPosition.Manual;
                                // The far negative location keeps the real window off screen while
                                // it still gets a handle and runs layout.
                                form.Location = new Point(-20000, -20000);
                                form.ClientSize = new Size(960, 640);
                                UiDirection.Apply(form, english);
                                form.Show();
                                // Showing the form starts the first load, which lands in
                                // Pending[0]; the test waits for it before reading any controls.
                                Until(() => repository.Pending.Count == 1);
                                DataGridView grid = Require<DataGridView>(
                                    form, "accountingReportGrid");
                                AntdUI.Button print = Require<AntdUI.Button>(form, "accountingReportPrint");
                                AntdUI.Button export = Require<AntdUI.Button>(form, "accountingReportExport");
                                // Print and export must stay disabled while a load is pending, and
                                // the request must carry the mode passed to the constructor.
                                Check(!print.Enabled && !export.Enabled &&
                                    repository.Requests[0].ReportKey == mode,
                                    "Reports initial output/request");
                                repository.Pending[0].SetResult(Fixture("first"));
                                Until(() => grid.Rows.Count == 2);
                                // The grid must keep the raw decimal 10.125 without rounding, and
                                // the null debit in the fixture's second row must show as
                                // DBNull.Value.
                                Check(print.Enabled && export.Enabled &&
                                    (decimal)grid.Rows[0].Cells["مدين"].Value == 10.125m &&
                                    grid.Rows[1].Cells["مدين"].Value == DBNull.Value,
                                    "Reports raw precision/null projection");
                                VerifySummaryCards(form, english, mode);

                                // This load becomes request 1; clearing the checkbox must cancel
                                // its token and empty the grid at once, before any result arrives.
                                Task filtered = form.LoadDataAsync();
                                Require<CheckBox>(form, "includePreviousBalance").Checked = false;
                                Check(repository.Tokens[1].IsCancellationRequested &&
                                    grid.DataSource == null && !print.Enabled,
                                    "Reports filter did not clear/cancel");
                                // The next load is expected at index 2, so changing the checkbox
                                // is assumed to add no request of its own.
                                Task current = form.LoadDataAsync();
                                repository.Pending[2].SetResult(Fixture("current"));
                                Finish(current);
                                // Request 1 is resolved after request 2 has finished; the grid
                                // must still show "current", so a late result is discarded.
                                repository.Pending[1].SetResult(Fixture("old"));
                                Finish(filtered);
                                Check(Convert.ToString(
                                    grid.Rows[0].Cells["الحساب"].Value) == "current",
                                    "Reports late result replaced current");

                                Task stale = form.LoadDataAsync();
                                // Starting a new session while request 3 is pending must cancel
                                // it, clear the output and empty the cost-center options.
                                SessionContext.Start("report-ui", "Manager", "fixture");
                                Check(repository.Tokens[3].IsCancellationRequested &&
                                    grid.DataSource == null && !print.Enabled &&
                                    Require<ComboBox>(
                                        form, "costCenterFilter").Items.Count == 0,
                                    "Reports session retained output/options");
                                repository.Pending[3].SetResult(Fixture("old session"));
                                Finish(stale);
                                Task fresh = form.LoadDataAsync();
                                repository.Pending[4].SetResult(Fixture("fresh"));
                                Finish(fresh);
                                // Exactly two factory calls means loads 1 and 2 reused the first
                                // read session, and only the new session forced a second capture.
                                Check(captures == 2 && print.Enabled &&
                                    grid.Rows.Count == 2, "Reports fresh session did not recover");

                                Task failed = form.LoadDataAsync();
                                repository.Pending[5].SetException(
                                    new InvalidOperationException("fixture"));
                                // Finish rethrows a faulted task, so this step passes only if
                                // LoadDataAsync absorbs the repository failure and clears the
                                // output itself.
                                Finish(failed);
                                Check(grid.DataSource == null && !export.Enabled,
                                    "Reports failure retained output");
                                Task empty = form.LoadDataAsync();
                                // A null fixture produces zero rows, and neither button may be
                                // enabled for an empty result.
                                repository.Pending[6].SetResult(Fixture(null));
                                Finish(empty);
                                Check(grid.Rows.Count == 0 && !print.Enabled && !export.Enabled,
                                    "Reports empty output enabled");

                                // The private PrintReport method is called by reflection with
                                // empty output; any exception it throws comes back wrapped and
                                // fails the run.
                                form.GetType().GetMethod("PrintReport",
                                    BindingFlags.Instance | BindingFlags.NonPublic)
                                    .Invoke(form, null);
                                Task closed = form.LoadDataAsync();
                                // The token is read before Dispose so the check can still reach it
                                // after the form is gone.
                                CancellationToken disposed = repository.Tokens[7];
                                form.Dispose();
                                Check(disposed.IsCancellationRequested,
                                    "Reports disposal did not cancel");
                                // Resolving after disposal must still let the load task finish
                                // without throwing.
                                repository.Pending[7].SetResult(Fixture("closed"));
                                Finish(closed);
                            }
                            // The factory count is saved so the next form can prove that it called
                            // the factory zero times.
                            int captureCase = captures;
                            using (AccountingReportsForm invalid = new AccountingReportsForm(
                                mode, false, capture)) {
                                // A null to-date makes the filter invalid; LoadDataAsync must
                                // return without calling the factory, even though this form is
                                // never shown.
                                Require<DatePicker>(invalid, "toDateFilter").Value = null;
                                Finish(invalid.LoadDataAsync());
                                Check(captures == captureCase,
                                    "Invalid report dates dispatched factory");
                            }
                            lookup.Fail = true;
                            using (AccountingReportsForm lookupFailure = new AccountingReportsForm(
                                mode, false, capture)) {
                                // The lookup fails through a faulted task; the options load must
                                // report false rather than throw, and must leave the cost-center
                                // filter disabled and empty.
                                Check(!lookupFailure.LoadReportOptionsAsync()
                                    .GetAwaiter().GetResult(),
                                    "Reports accepted failed center lookup");
                                Check(!Require<ComboBox>(
                                    lookupFailure, "costCenterFilter").Enabled &&
                                    Require<ComboBox>(
                                        lookupFailure, "costCenterFilter").Items.Count == 0,
                                    "Reports accepted partial options");
                            }
                            cases++;
                        }
                    }
                }
            } finally {
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = originalMode;
            }
            // The message reports how many cases passed; any failed check would have thrown before
            // this line.
            Console.WriteLine("PASS reports async UI: " + cases.ToString() +
                " mode/theme/direction cases; no constructor read, raw values, cancellation, stale/session " +
                "rejection, recovery, error, empty output, lookup failure, invalid date and disposal; " +
                "no SQL/native input.");
        }
        /// <summary>
        /// Builds a four-column report. A null value gives zero rows; otherwise it gives two rows,
        /// the first holding value with debit 10.125 and net -10.125, the second a null debit.
        /// </summary>
        static OperationalReportResult Fixture(string value)
        {
            return new OperationalReportResult(
                new[] {
                    new OperationalReportColumn("الحساب", typeof(string)),
                    new OperationalReportColumn("مدين", typeof(decimal)),
                    new OperationalReportColumn("دائن", typeof(decimal)),
                    new OperationalReportColumn("صافي الضريبة", typeof(decimal))
                },
                value == null
                    ? new object[0][]
                    : new[] {
                        new object[] { value, 10.125m, 0m, -10.125m },
                        new object[] { "second", null, 2m, 2m }
                    });
        }
        static void VerifySummaryCards(
            AccountingReportsForm form, bool english, string mode)
        {
            form.ApplyPresentation(english);
            // GeneralJournal expects three cards, Tax and TrialBalance four, and every other mode
            // five.
            int expectedCards = mode == "GeneralJournal" ? 3
                : mode == "Tax" || mode == "TrialBalance" ? 4 : 5;
            Size[] viewports = {
                new Size(760, 640), new Size(960, 640),
                new Size(1366, 768), new Size(1920, 1080)
            };
            foreach (Size viewport in viewports) {
                // Each viewport, from 760 to 1920 pixels wide, resizes the form and then runs
                // layout and pending messages before anything is measured.
                OwnedTestWindowViewport.Resize(form, viewport);
                form.PerformLayout();
                Application.DoEvents();
                FlowLayoutPanel host = Require<FlowLayoutPanel>(
                    form, "accountingReportSummary");
                AntdUI.Panel[] cards = host.Controls.OfType<AntdUI.Panel>().ToArray();
                // Every child of the host must be an AntdUI panel, so the total control count must
                // equal the card count.
                Check(cards.Length == expectedCards && host.Controls.Count == expectedCards,
                    "Report summary lost AntdUI cards");
                Check(host.FlowDirection == (english
                    ? FlowDirection.LeftToRight : FlowDirection.RightToLeft),
                    "Report summary flow direction");
                foreach (AntdUI.Panel card in cards) {
                    Check(card.RightToLeft == RightToLeft.No && card.Shadow == 0 &&
                        card.BorderWidth == 1f &&
                        card.BorderColor == UiTheme.Border &&
                        host.BackColor == UiTheme.Surface &&
                        card.Radius == 12,
                        "Report card identity/shadow");
                    // Cards must sit inside the host's padded client area on the left, right and
                    // bottom edges; the top edge is not checked.
                    Check(card.Left >= host.Padding.Left &&
                        card.Right <= host.ClientSize.Width - host.Padding.Right &&
                        card.Bottom <= host.ClientSize.Height - host.Padding.Bottom,
                        "Report card exceeds summary host: " + viewport + " " +
                        card.Bounds + " " + host.ClientSize + " Padding=" +
                        host.Padding + " Display=" + host.DisplayRectangle + " RTL=" +
                        host.RightToLeft + " Flow=" + host.FlowDirection +
                        " Margin=" + card.Margin);
                    System.Windows.Forms.Label title = Require<System.Windows.Forms.Label>(
                        card, "accountingReportSummaryTitle");
                    System.Windows.Forms.Label value = Require<System.Windows.Forms.Label>(
                        card, "accountingReportSummaryValue");
                    Check(title.TextAlign == (english
                        ? ContentAlignment.MiddleLeft
                        : ContentAlignment.MiddleRight) &&
                        title.RightToLeft == RightToLeft.No,
                        "Report card heading changed alignment");
                    Check(value.TextAlign == ContentAlignment.MiddleCenter &&
                        value.RightToLeft == RightToLeft.No,
                        "Report card value changed alignment");
                    // The title must end above the value label's top edge, and the value label
                    // must have a nonzero size.
                    Check(title.Bottom <= value.Top && value.Width > 0 &&
                        value.Height > 0, "Report card labels overlap");
                    Check(!string.IsNullOrEmpty(card.AccessibleName) &&
                        !string.IsNullOrEmpty(value.AccessibleName),
                        "Report card inaccessible");
                }
                // Only cards on the first card's row are compared: in left-to-right layout the
                // first card must be the leftmost, in right-to-left the rightmost.
                AntdUI.Panel[] row = cards.Where(card => card.Top == cards[0].Top).ToArray();
                Check(cards[0].Left == (english
                    ? row.Min(card => card.Left) : row.Max(card => card.Left)),
                    "Report first card is on the wrong leading edge");
                // Every ordered pair is compared, so each overlap is tested twice; any
                // intersection fails the run.
                foreach (AntdUI.Panel card in cards) {
                    foreach (AntdUI.Panel other in cards) {
                        if (!ReferenceEquals(card, other))
                            Check(!card.Bounds.IntersectsWith(other.Bounds),
                                "Report cards overlap");
                    }
                }

                System.Windows.Forms.Panel top = Require<System.Windows.Forms.Panel>(form, "accountingReportsTop");
                // After scrolling the top panel to the last card, both rectangles are compared in
                // screen coordinates, so the card must lie fully inside the visible area.
                top.ScrollControlIntoView(cards.Last());
                Application.DoEvents();
                Rectangle lastCard = cards.Last().RectangleToScreen(
                    cards.Last().ClientRectangle);
                Rectangle visibleTop = top.RectangleToScreen(top.ClientRectangle);
                Check(lastCard.Top >= visibleTop.Top &&
                    lastCard.Bottom <= visibleTop.Bottom,
                    "Report last card unreachable by scroll");
                // The scroll position is reset so the next viewport starts measuring from the top.
                top.AutoScrollPosition = Point.Empty;
            }
        }
        /// <summary>
        /// Searches all nested controls for the name; First throws if none matches, and the cast
        /// throws if the match has another type.
        /// </summary>
        static T Require<T>(Control form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).First();
        }

        /// <summary>
        /// Writes the message to standard error before throwing, so it is printed even if a caller
        /// catches the exception.
        /// </summary>
        static void Check(bool condition, string message)
        {
            if (!condition) {
                Console.Error.WriteLine(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Pumps the message loop with 1 ms sleeps so that awaited form code can resume on this
        /// thread, and gives up after 10 seconds.
        /// </summary>
        static void Until(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition()) {
                if (DateTime.UtcNow > deadline)
                    throw new Exception("Report fixture stalled");
                Application.DoEvents();
                Thread.Sleep(1);
            }
        }

        static void Finish(Task task)
        {
            Until(() => task.IsCompleted);
            // GetResult rethrows the task's own exception rather than an AggregateException, and
            // the DoEvents that follows flushes UI work posted at completion.
            task.GetAwaiter().GetResult();
            Application.DoEvents();
        }

        /// <summary>
        /// Each LoadAsync call records its request and token and returns an unfinished task, so
        /// index n in all three lists refers to the nth load.
        /// </summary>
        sealed class Probe : IAccountingReportsReadRepository
        {
            internal readonly List<TaskCompletionSource<OperationalReportResult>> Pending =
                new List<TaskCompletionSource<OperationalReportResult>>();
            internal readonly List<AccountingReportReadRequest> Requests =
                new List<AccountingReportReadRequest>();
            internal readonly List<CancellationToken> Tokens =
                new List<CancellationToken>();
            public Task<OperationalReportResult> LoadAsync(
                AccountingReportReadRequest request, CancellationToken token)
            {
                Requests.Add(request);
                Tokens.Add(token);
                TaskCompletionSource<OperationalReportResult> source =
                    new TaskCompletionSource<OperationalReportResult>();
                Pending.Add(source);
                return source.Task;
            }
        }
        /// <summary>
        /// Only the async cost-center load is implemented; the other members throw, so any call to
        /// them ends the run.
        /// </summary>
        sealed class Lookup : IAccountingLookupReadRepository
        {
            internal bool Fail;
            internal int Calls;
            public IReadOnlyList<AccountLookupRow> LoadAccounts(bool activeOnly)
            { throw new NotSupportedException(); }
            public IReadOnlyList<CostCenterLookupRow> LoadCostCenters()
            { throw new NotSupportedException(); }
            public Task<IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(
                bool activeOnly, CancellationToken token)
            { throw new NotSupportedException(); }
            public Task<IReadOnlyList<CostCenterLookupRow>> LoadCostCentersAsync(
                CancellationToken token)
            {
                Calls++;
                // With Fail set, the lookup returns a faulted task instead of throwing; otherwise
                // it returns one cost-center row with id 10.
                return Fail ? Task.FromException<IReadOnlyList<CostCenterLookupRow>>(
                        new InvalidOperationException("lookup fixture"))
                    : Task.FromResult<IReadOnlyList<CostCenterLookupRow>>(
                        new[] { new CostCenterLookupRow(10, "الفرع الرئيسي") });
            }
        }
    }
}
