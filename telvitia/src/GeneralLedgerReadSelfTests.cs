/*
 * Self-tests that drive the general ledger window through its asynchronous read cycle without a
 * database, using in-memory repository and lookup doubles whose reads stay pending until the test
 * completes them. Run repeats the main scenario for each theme and language pair, then calls
 * helpers that check layout, localization, checkbox filters and language changes while a read is
 * pending. Each read is recorded in order in Probe, so a test can complete, fail or inspect read n
 * by index. Session state and the saved theme are shared globals, so Run restores both in its
 * finally block. Any failed check throws with a message naming the broken behaviour.
 */
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using telvitia.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    /// <summary>
    /// Entry point and helpers for the ledger self-test; every check throws on the first failure
    /// instead of collecting results.
    /// </summary>
    internal static class GeneralLedgerReadSelfTests
    {
        /// <summary>
        /// Runs four passes (Light/Dark × Arabic/English) of the full ledger scenario, then one
        /// check of the presentation sort on a plain snapshot.
        /// </summary>
        internal static void Run()
        {
            // The theme is a saved global setting, so it is captured here and written back in the
            // finally block even if a check throws.
            var originalTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                foreach (var english in new[] { false, true })
                {
                    Setings.Default.ThemeMode = theme;
                    // Each pass begins a fresh session so revision-based staleness from the
                    // previous pass cannot leak in.
                    SessionContext.Start("ledger", "Manager", "fixture");
                    var repository = new Probe();
                    var lookup = new Lookup();
                    // Counts how many read sessions the form asks the factory for; the recovery
                    // and invalid-date checks compare against it to prove when a new session was
                    // or was not created.
                    var captures = 0;
                    // Each session captures the revision current at creation; both the permission
                    // lambda and the validity lambda turn false once CurrentSessionRevision moves,
                    // which is how the test makes an old session stale.
                    Func<GeneralLedgerReadSession> factory = () =>
                    {
                        captures++;
                        long revision = SessionContext.CurrentSessionRevision;
                        return new GeneralLedgerReadSession(new GeneralLedgerReadService(repository,
                            actor => actor.UserName == "ledger" && actor.UserRole == "Manager"
                                && revision == SessionContext.CurrentSessionRevision),
                            lookup, new OperationActor { UserName = "ledger", UserRole = "Manager" },
                            () => revision == SessionContext.CurrentSessionRevision,
                            (request, token) => repository.LoadTableAsync(request, token));
                    };
                    // All reads go to the same Probe, so Requests, Tokens and PendingTables
                    // indexes 0..7 below count every dispatched read of this form in order.
                    using (var form = new GeneralLedgerForm(factory))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        // Places the window far off-screen so it can be shown and pumped without
                        // appearing on the desktop.
                        form.Location = new Point(-20000, -20000);
                        form.ApplyPresentation(english);
                        OwnedTestWindowViewport.ObserveForDiagnostics(form);
                        // Showing the form starts the initial read; DoEvents lets that dispatch
                        // happen before the first check.
                        form.Show();
                        Application.DoEvents();
                        var grid = Require<DataGridView>(form, "generalLedgerGrid");
                        var print = Require<AntdUI.Button>(form, "generalLedgerPrint");
                        var export = Require<AntdUI.Button>(form, "generalLedgerExport");
                        // Exactly one read must be pending after load, and print/export stay off
                        // until a result arrives.
                        Check(repository.PendingTables.Count == 1 && !print.Enabled && !export.Enabled, "Initial ledger read/output");
                        var delivered = false;
                        // Posting a callback and pumping once proves the UI thread keeps handling
                        // messages while the read is still pending.
                        form.BeginInvoke((Action)(() => delivered = true));
                        Application.DoEvents();
                        Check(delivered, "Ledger UI blocked");
                        repository.PendingTables[0].SetResult(TableFixture("current"));
                        Until(() => grid.Rows.Count == 2);
                        // The debit of 10.125 (10125 with scale 3) must reach the grid with its
                        // three decimals, and the second row's missing debit must stay DBNull
                        // rather than becoming zero.
                        Check(print.Enabled && export.Enabled && (decimal)grid.Rows[0].Cells["مدين"].Value == new decimal(10125, 0, 0, false, 3)
                            && grid.Rows[1].Cells["مدين"].Value == DBNull.Value, "Ledger projection/NULL precision");
                        VerifySummaryDirection(form, english);
                        VerifyPresentationRetention(form, english, repository);
                        // Holding the summary card instances lets the next check prove a filter
                        // change reuses them instead of rebuilding them.
                        var cardsBefore = Require<FlowLayoutPanel>(form, "generalLedgerSummary").Controls.Cast<Control>().ToArray();
                        var account = Require<ComboBox>(form, "generalLedgerAccount");
                        // Index 1 is the second lookup account, code "2000"; changing it must
                        // clear the grid and disable output without starting a read.
                        account.SelectedIndex = 1;
                        Check(cardsBefore.SequenceEqual(Require<FlowLayoutPanel>(form, "generalLedgerSummary").Controls.Cast<Control>()), "Ledger filter recreated summary cards");
                        Check(grid.DataSource == null && !print.Enabled && !export.Enabled, "Ledger filter retained old output");
                        // Read 1 is left pending; unchecking the opening-entries box must cancel
                        // its token before read 2 is issued.
                        var first = form.LoadDataAsync();
                        Check(repository.Requests[1].AccountCode == "2000", "Ledger account mapping");
                        Require<AntdUI.Checkbox>(form, "generalLedgerIncludeOpening").Checked = false;
                        Check(repository.Tokens[1].IsCancellationRequested, "Ledger filter did not cancel pending read");
                        var second = form.LoadDataAsync();
                        Check(!repository.Requests[2].IncludeOpeningEntries, "Ledger opening filter mapping");
                        // Read 2 completes first and read 1 completes afterwards, so the grid must
                        // keep "latest" and ignore the older generation.
                        repository.PendingTables[2].SetResult(TableFixture("latest"));
                        Finish(second);
                        repository.PendingTables[1].SetResult(TableFixture("obsolete"));
                        Finish(first);
                        Check(Convert.ToString(grid.Rows[0].Cells["البيان"].Value) == "latest", "Ledger accepted old generation");
                        // Read 3 is pending when a new session starts; the form must cancel it,
                        // drop account options, disable the selectors and hide output.
                        var staleSession = form.LoadDataAsync();
                        SessionContext.Start("ledger", "Manager", "fixture");
                        Check(repository.Tokens[3].IsCancellationRequested && grid.DataSource == null
                            && account.Items.Count == 0 && !account.Enabled && !print.Enabled,
                            "Ledger session retained output/options");
                        Check(!Require<AntdUI.Button>(form, "generalLedgerAccountFrameDropdown").Enabled && !Require<AntdUI.Button>(form, "generalLedgerCostCenterFrameDropdown").Enabled,
                            "Ledger session left selector arrow enabled");
                        // Completing the cancelled read after the session change must not bring
                        // its rows back.
                        repository.PendingTables[3].SetResult(TableFixture("old session"));
                        Finish(staleSession);
                        // The next load must ask the factory for a new session, taking captures
                        // from 1 to 2, and succeed with read 4.
                        var recovery = form.LoadDataAsync();
                        repository.PendingTables[4].SetResult(TableFixture("fresh"));
                        Finish(recovery);
                        Check(captures == 2 && grid.Rows.Count == 2 && print.Enabled, "Ledger fresh-session recovery");
                        var failure = form.LoadDataAsync();
                        // A faulted read must clear output and leave a non-empty support code in
                        // the status label's AccessibleDescription; Finish rethrows, so
                        // LoadDataAsync itself must not surface the exception.
                        repository.PendingTables[5].SetException(new InvalidOperationException("Simulated ledger failure"));
                        Finish(failure);
                        Check(grid.DataSource == null && !print.Enabled && Require<Label>(form, "generalLedgerStatus").AccessibleDescription.Length > 0,
                            "Ledger error retained output or lost support code");
                        var empty = form.LoadDataAsync();
                        // Empty result with a previous balance of -12.50 (1250, negative, scale
                        // 2): no rows, and print and export must stay disabled.
                        repository.PendingTables[6].SetResult(EmptyTableFixture(new decimal(1250, 0, 0, true, 2)));
                        Finish(empty);
                        Check(grid.Rows.Count == 0 && !print.Enabled && !export.Enabled, "Ledger empty output enabled");
                        VerifyEmptyGuidance(form, english, repository);
                        var beforePrintCancel = SummaryText(form);
                        // PrintReport is private and reached by reflection, so renaming it makes
                        // GetMethod return null and Invoke throw a NullReferenceException.
                        typeof(GeneralLedgerForm).GetMethod("PrintReport", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null);
                        Check(SummaryText(form) == beforePrintCancel, "Empty ledger print erased valid previous balance summary");
                        // Read 7 is pending when the form is disposed; its token must be
                        // cancelled, and completing it afterwards must not throw into Finish.
                        var disposing = form.LoadDataAsync();
                        var token = repository.Tokens[7];
                        form.Dispose();
                        Check(token.IsCancellationRequested, "Ledger disposal did not cancel");
                        repository.PendingTables[7].SetResult(TableFixture("closed"));
                        Finish(disposing);
                    }

                    // Snapshot of the factory count so the invalid-date form can prove it never
                    // created a session.
                    var expectedCaptures = captures;
                    using (var invalidDate = new GeneralLedgerForm(factory))
                    {
                        // With no start date the load must return without asking for a session;
                        // this form is never shown.
                        Require<AntdUI.DatePicker>(invalidDate, "generalLedgerFromDate").Value = null;
                        Finish(invalidDate.LoadDataAsync());
                        Check(captures == expectedCaptures, "Invalid ledger dates dispatched option loading");
                    }
                    // From here the cost-center lookup throws, so the initial load must leave the
                    // account list empty as well rather than show partial options.
                    lookup.FailCenter = true;
                    using (var opening = new GeneralLedgerForm(factory))
                    {
                        Finish(opening.LoadInitialDataAsync());
                        Check(Require<ComboBox>(opening, "generalLedgerAccount").Items.Count == 0
                            && !Require<ComboBox>(opening, "generalLedgerCostCenter").Enabled
                            && !Require<AntdUI.Button>(opening, "generalLedgerPrint").Enabled,
                            "Ledger accepted partial options");
                    }
                    VerifyCheckboxFilterReads(english);
                    VerifyPresentationDuringRead(english);
                }

                // The rendered table's first row must be document 1 while the snapshot still
                // starts with document 2 and ends at 99.625, so presentation sorting works on a
                // copy and leaves accounting order and balance untouched.
                var snapshot = Fixture("snapshot");
                using (var rendered = GeneralLedgerPresentation.ToTable(snapshot, true))
                    Check((int)rendered.Rows[0]["رقم المستند"] == 1 && snapshot.EndingBalance == new decimal(99625, 0, 0, false, 3)
                        && snapshot.Rows[0].DocumentId == 2,
                        "Ledger presentation sorting changed accounting balance/order");
            }
            finally
            {
                // Clears the session left by the scenarios and restores the saved theme whether or
                // not a check failed.
                SessionContext.Clear();
                Setings.Default.ThemeMode = originalTheme;
            }
            Console.WriteLine("PASS ledger async UI: message loop, filters, NULL/raw precision, cancellation, late/session rejection, fresh recovery, support error, empty output, partial options failure, sorting and disposal; both themes/directions; no SQL/native input.");
        }

        /// <summary>
        /// Checks that language and theme changes while reads are pending, after an error, and
        /// after a session change neither dispatch nor cancel reads and keep the selected filters.
        /// </summary>
        private static void VerifyPresentationDuringRead(bool english)
        {
            SessionContext.Start("ledger", "Manager", "fixture");
            // The revision captured here goes stale when SessionContext.Start runs again near the
            // end, which drives the session-changed check.
            var revision = SessionContext.CurrentSessionRevision;
            var repository = new Probe();
            Func<GeneralLedgerReadSession> factory = () => new GeneralLedgerReadSession(new GeneralLedgerReadService(repository,
                actor => actor.UserName == "ledger" && revision == SessionContext.CurrentSessionRevision),
                new Lookup(), new OperationActor { UserName = "ledger", UserRole = "Manager" },
                () => revision == SessionContext.CurrentSessionRevision,
                (request, token) => repository.LoadTableAsync(request, token));
            using (var form = new GeneralLedgerForm(factory))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.ApplyPresentation(english);
                OwnedTestWindowViewport.ObserveForDiagnostics(form);
                form.Show();
                Application.DoEvents();

                // The language is switched after the initial read started, so the expected loading
                // text is the one for !english and the pending read must not be cancelled or
                // repeated.
                form.ApplyPresentation(!english);
                UiTheme.Apply(form);
                var initialStatus = Require<Label>(form, "generalLedgerStatus").Text;
                Check(repository.PendingTables.Count == 1 && repository.Tokens[0].IsCancellationRequested == false
                    && initialStatus == (!english ? "Loading account transactions..." : "جار تحميل حركات الحساب..."),
                    "Ledger language changed an initial pending read or loading status");
                repository.PendingTables[0].SetResult(TableFixture("initial-presentation"));
                Until(() => Require<DataGridView>(form, "generalLedgerGrid").Rows.Count == 2);

                var documentType = Require<AntdUI.Select>(form, "generalLedgerDocumentType");
                // Document type index 4 must map to source "PurchaseInvoice"; cost center index 2
                // is the first lookup center (id 10) because the combo holds two entries before
                // the real centers.
                documentType.SelectedIndex = 4;
                var sortBy = Require<AntdUI.Select>(form, "generalLedgerSortBy");
                sortBy.SelectedIndex = 1;
                var center = Require<ComboBox>(form, "generalLedgerCostCenter");
                center.SelectedIndex = 2;
                var pending = form.LoadDataAsync();
                var selectedRequest = repository.Requests[1];
                Check(selectedRequest.SourceType == "PurchaseInvoice" && selectedRequest.CostCenterId == 10,
                    "Ledger selected source/center request mismatch");
                // Switching language twice and reapplying the theme must keep the same request
                // object pending and the same selected indexes.
                form.ApplyPresentation(english);
                UiTheme.Apply(form);
                form.ApplyPresentation(!english);
                Check(repository.PendingTables.Count == 2 && repository.Tokens[1].IsCancellationRequested == false
                    && ReferenceEquals(repository.Requests[1], selectedRequest)
                    && documentType.SelectedIndex == 4 && sortBy.SelectedIndex == 1 && center.SelectedIndex == 2,
                    "Ledger presentation changed a nondefault pending request or selected filters");
                repository.PendingTables[1].SetResult(TableFixture("pending-presentation"));
                Finish(pending);

                // Read 2 fails; the support code taken from the status must survive both language
                // switches and appear inside the English error text.
                var failure = form.LoadDataAsync();
                repository.PendingTables[2].SetException(new InvalidOperationException("presentation failure"));
                Finish(failure);
                var status = Require<Label>(form, "generalLedgerStatus");
                var support = status.AccessibleDescription;
                form.ApplyPresentation(true);
                UiTheme.Apply(form);
                Check(support.Length > 0 && status.AccessibleDescription == support
                    && status.Text.StartsWith("Unable to load the account statement.") && status.Text.Contains(support),
                    "Ledger English error lost its support identity");
                form.ApplyPresentation(false);
                UiTheme.Apply(form);
                // Read count stays 3 after the Arabic switch, proving presentation changes never
                // start a load.
                Check(status.AccessibleDescription == support && status.Text.StartsWith("تعذر تحميل كشف الحساب")
                    && repository.PendingTables.Count == 3,
                    "Ledger Arabic error presentation changed support or dispatched a read");

                // A new session moves the revision, so reapplying the presentation must show the
                // session-changed message, clear the support code and account options, and disable
                // print.
                SessionContext.Start("ledger", "Manager", "fixture");
                form.ApplyPresentation(true);
                Check(Require<Label>(form, "generalLedgerStatus").Text == "Your session changed. Reload the account statement."
                    && Require<Label>(form, "generalLedgerStatus").AccessibleDescription.Length == 0
                    && Require<ComboBox>(form, "generalLedgerAccount").Items.Count == 0
                    && !Require<AntdUI.Button>(form, "generalLedgerPrint").Enabled,
                    "Ledger session presentation retained old support/options/output");
            }
        }

        /// <summary>
        /// Called after a successful two-row load; captures the grid, options, dates and summary
        /// cards, then checks that language and live theme changes alter only visible text.
        /// </summary>
        private static void VerifyPresentationRetention(GeneralLedgerForm form, bool originalLanguage, Probe repository)
        {
            var grid = Require<DataGridView>(form, "generalLedgerGrid");
            var dataSource = (DataTable)grid.DataSource;
            var columns = dataSource.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToArray();
            var account = Require<ComboBox>(form, "generalLedgerAccount");
            var center = Require<ComboBox>(form, "generalLedgerCostCenter");
            var accountItems = account.Items.Cast<object>().ToArray();
            // The first two cost-center items are skipped because only the real centers from the
            // lookup are compared.
            var centerRealItems = center.Items.Cast<object>().Skip(2).ToArray();
            var summaryCards = Require<FlowLayoutPanel>(form, "generalLedgerSummary").Controls.Cast<Control>().ToArray();
            var pendingBeforePresentation = repository.PendingTables.Count;
            var from = Require<AntdUI.DatePicker>(form, "generalLedgerFromDate").Value;
            var to = Require<AntdUI.DatePicker>(form, "generalLedgerToDate").Value;
            var originalTheme = Setings.Default.ThemeMode;
            try
            {
                // Three passes flip the theme three times, each from the value the previous pass
                // set, and end on the original language; the finally block still restores both.
                foreach (var english in new[] { true, false, originalLanguage })
                {
                    form.ApplyPresentation(english);
                    Setings.Default.ThemeMode = Setings.Default.ThemeMode == "Light" ? "Dark" : "Light";
                    UiTheme.Apply(form);

                    Check(form.Text == (english ? "Account activity" : "حركة حساب خلال فترة")
                        && form.RightToLeft == (english ? RightToLeft.No : RightToLeft.Yes), "Ledger language is lost after live theme");
                    // The grid must keep the same DataTable, no read may be dispatched or
                    // cancelled, and print must stay enabled.
                    Check(ReferenceEquals(grid.DataSource, dataSource) && repository.PendingTables.Count == pendingBeforePresentation
                        && !repository.Tokens[0].IsCancellationRequested && Require<AntdUI.Button>(form, "generalLedgerPrint").Enabled,
                        "Ledger language/theme changed a valid report or dispatched/cancelled a read");
                    // Raw column names stay as loaded; only display headers and formatted values
                    // change, as the header and formatted-value check below shows.
                    Check(columns.SequenceEqual(dataSource.Columns.Cast<DataColumn>().Select(column => column.ColumnName))
                        && (decimal)dataSource.Rows[0]["مدين"] == new decimal(10125, 0, 0, false, 3)
                        && dataSource.Rows[1]["مدين"] == DBNull.Value
                        && Convert.ToString(dataSource.Rows[0]["نوع المستند"]) == "Manual",
                        "Ledger presentation changed raw names, precision, NULL or source code");
                    Check(accountItems.SequenceEqual(account.Items.Cast<object>())
                        && centerRealItems.SequenceEqual(center.Items.Cast<object>().Skip(2))
                        && Require<AntdUI.DatePicker>(form, "generalLedgerFromDate").Value == from
                        && Require<AntdUI.DatePicker>(form, "generalLedgerToDate").Value == to
                        && Require<AntdUI.Select>(form, "generalLedgerSortBy").SelectedIndex == 0
                        && Require<AntdUI.Select>(form, "generalLedgerDocumentType").SelectedIndex == 0
                        && Require<AntdUI.Checkbox>(form, "generalLedgerIncludeOpening").Checked
                        && Require<AntdUI.Checkbox>(form, "generalLedgerIncludePrevious").Checked,
                        "Ledger presentation changed business names, dates or selected filters");
                    Check(summaryCards.SequenceEqual(Require<FlowLayoutPanel>(form, "generalLedgerSummary").Controls.Cast<Control>()),
                        "Ledger presentation recreated summary resources");
                    // Display localization happens through header text and cell formatting:
                    // "Manual" shows as "Manual entry" in English while the underlying value stays
                    // "Manual".
                    Check(grid.Columns["مدين"].HeaderText == (english ? "Debit" : "مدين")
                        && Convert.ToString(grid.Rows[0].Cells["نوع المستند"].FormattedValue) == (english ? "Manual entry" : "قيد يدوي"),
                        "Ledger headings or display source were not localized");
                    // The loaded-count status must be re-rendered with its saved count of 2 in the
                    // current language.
                    Check(Require<Label>(form, "generalLedgerStatus").Text == (english ? "Loaded 2 transactions." : "تم تحميل 2 حركة."),
                        "Ledger loaded-count status lost language or saved argument");
                }
            }
            finally
            {
                Setings.Default.ThemeMode = originalTheme;
                form.ApplyPresentation(originalLanguage);
            }
        }

        /// <summary>
        /// Toggles both filter checkboxes through their accessibility default action and checks
        /// that each toggle clears output and cancels a pending read without starting a new one.
        /// </summary>
        private static void VerifyCheckboxFilterReads(bool english)
        {
            SessionContext.Start("ledger", "Manager", "fixture");
            var revision = SessionContext.CurrentSessionRevision;
            var repository = new Probe();
            using (var form = new GeneralLedgerForm(() => new GeneralLedgerReadSession(new GeneralLedgerReadService(repository,
                actor => actor.UserName == "ledger" && revision == SessionContext.CurrentSessionRevision),
                new Lookup(), new OperationActor { UserName = "ledger", UserRole = "Manager" },
                () => revision == SessionContext.CurrentSessionRevision,
                (request, token) => repository.LoadTableAsync(request, token))))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.ApplyPresentation(english);
                OwnedTestWindowViewport.ObserveForDiagnostics(form);
                form.Show();
                Application.DoEvents();
                var grid = Require<DataGridView>(form, "generalLedgerGrid");
                var print = Require<AntdUI.Button>(form, "generalLedgerPrint");
                var export = Require<AntdUI.Button>(form, "generalLedgerExport");
                var includeOpening = Require<AccessibleAntdCheckbox>(form, "generalLedgerIncludeOpening");
                var includePrevious = Require<AccessibleAntdCheckbox>(form, "generalLedgerIncludePrevious");
                // The first request must carry both options enabled, matching the checkboxes'
                // initial state.
                Check(repository.PendingTables.Count == 1 && repository.Requests[0].IncludeOpeningEntries
                    && repository.Requests[0].IncludePreviousBalance, "Ledger initial checkbox request defaults changed");
                repository.PendingTables[0].SetResult(TableFixture("before-checkbox"));
                Until(() => grid.Rows.Count == 2);

                ((Control)includeOpening).AccessibilityObject.DoDefaultAction();
                Application.DoEvents();
                // After the accessibility toggle the grid is cleared and outputs disabled, yet the
                // pending count is still 1, so the toggle alone never triggers a load.
                Check(!includeOpening.Checked && includePrevious.Checked && grid.DataSource == null && !print.Enabled && !export.Enabled
                    && repository.PendingTables.Count == 1, "Ledger opening access action retained outputs or triggered automatic reads");
                var opening = form.LoadDataAsync();
                Check(!repository.Requests[1].IncludeOpeningEntries && repository.Requests[1].IncludePreviousBalance,
                    "Ledger opening access action does not map to the typed request");
                ((Control)includePrevious).AccessibilityObject.DoDefaultAction();
                // Toggling the previous-balance box while read 1 is pending must cancel its token
                // and keep output cleared.
                Application.DoEvents();
                Check(!includePrevious.Checked && repository.Tokens[1].IsCancellationRequested
                    && grid.DataSource == null && !print.Enabled && !export.Enabled,
                    "Ledger previous access action did not cancel pending read");
                // Completing the cancelled read must not fill the grid or re-enable outputs.
                repository.PendingTables[1].SetResult(TableFixture("obsolete-checkbox"));
                Finish(opening);
                Check(grid.DataSource == null && !print.Enabled && !export.Enabled, "Ledger accepted an obsolete checkbox read");
                // Read 2 must carry both options off and, once completed, restore rows and output.
                var fresh = form.LoadDataAsync();
                Check(!repository.Requests[2].IncludeOpeningEntries && !repository.Requests[2].IncludePreviousBalance,
                    "Ledger both checkbox values do not map to the fresh typed request");
                repository.PendingTables[2].SetResult(TableFixture("fresh-checkbox"));
                Finish(fresh);
                Check(grid.Rows.Count == 2 && print.Enabled && export.Enabled
                    && Convert.ToString(grid.Rows[0].Cells["البيان"].Value) == "fresh-checkbox",
                    "Ledger did not recover after checkbox cancellation");
                var pendingBeforeTheme = repository.PendingTables.Count;
                var originalTheme = Setings.Default.ThemeMode;
                try
                {
                    // Switching the theme after a valid load must keep both checkboxes off,
                    // dispatch nothing and keep the output enabled.
                    Setings.Default.ThemeMode = originalTheme == "Light" ? "Dark" : "Light";
                    UiTheme.Apply(form);
                    Check(!includeOpening.Checked && !includePrevious.Checked && repository.PendingTables.Count == pendingBeforeTheme
                        && grid.Rows.Count == 2 && print.Enabled && export.Enabled,
                        "Ledger theme switch changed filters or invalidated valid output");
                }
                finally
                {
                    Setings.Default.ThemeMode = originalTheme;
                }
            }
        }

        /// <summary>
        /// Resizes the window to three sizes and checks that each selector combo and its dropdown
        /// arrow sit inside a shared frame without overlap, and that the summary keeps three cards
        /// laid out for the language.
        /// </summary>
        private static void VerifySummaryDirection(Form form, bool english)
        {
            foreach (var size in new[] { new Size(960, 640), new Size(1024, 768), new Size(1366, 768) })
            {
                OwnedTestWindowViewport.Resize(form, size);
                Application.DoEvents();
                foreach (var name in new[] { "generalLedgerAccount", "generalLedgerCostCenter" })
                {
                    var combo = Require<ComboBox>(form, name);
                    var frame = Require<AntdUI.Panel>(form, name + "Frame");
                    var viewport = Require<Panel>(frame, name + "FrameViewport");
                    var arrow = Require<AntdUI.Button>(frame, name + "FrameDropdown");
                    // Expected nesting is combo inside a viewport panel inside the frame, with the
                    // arrow a direct child of the frame.
                    Check(combo.Parent == viewport && viewport.Parent == frame && arrow.Parent == frame,
                        "Ledger selector does not share its frame");
                    // The arrow's enabled state must follow the combo, so a disabled selector
                    // cannot be opened through its arrow.
                    Check(frame.Shadow == 0 && frame.Height >= 44 && arrow.Enabled == combo.Enabled && !string.IsNullOrWhiteSpace(arrow.IconSvg),
                        "Ledger selector identity/enabled state");
                    Check(viewport.Left >= 0 && viewport.Right <= frame.ClientSize.Width && viewport.Top >= 0
                        && viewport.Bottom <= frame.ClientSize.Height && arrow.Left >= 0 && arrow.Right <= frame.ClientSize.Width,
                        "Ledger clipped selector outside frame after resize");
                    Check(!viewport.Bounds.IntersectsWith(arrow.Bounds), "Ledger selector text overlaps arrow after resize");
                }
                var summary = Require<FlowLayoutPanel>(form, "generalLedgerSummary");
                Check(summary.Controls.Count == 3, "Ledger summary cards missing after resize");
                foreach (Control card in summary.Controls)
                {
                    Check(card is AntdUI.Panel && ((AntdUI.Panel)card).Shadow == 0, "Ledger summary surface lost AntdUI/no-shadow identity");
                    foreach (var label in card.Controls.OfType<Label>())
                        Check(label.RightToLeft == RightToLeft.No
                            && label.TextAlign == (english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight),
                            "Ledger summary direction changed after resize");
                }
            }
        }

        /// <summary>
        /// Called right after the empty load; checks that the empty-result guidance is localized,
        /// muted and unclipped, and that presentation changes leave the report, filters and earlier
        /// balance summary untouched.
        /// </summary>
        private static void VerifyEmptyGuidance(GeneralLedgerForm form, bool originalLanguage, Probe repository)
        {
            var status = Require<Label>(form, "generalLedgerStatus");
            var grid = Require<DataGridView>(form, "generalLedgerGrid");
            var dataSource = grid.DataSource;
            // The summary text is captured before switching, because the empty load must keep the
            // previous balance cards.
            var balanceCards = SummaryText(form);
            var account = Require<ComboBox>(form, "generalLedgerAccount").Text;
            var from = Require<AntdUI.DatePicker>(form, "generalLedgerFromDate").Value;
            var to = Require<AntdUI.DatePicker>(form, "generalLedgerToDate").Value;
            var dispatchedReads = repository.PendingTables.Count;
            // The language sequence returns to the original, so the form ends in the language it
            // started with.
            foreach (var english in new[] { originalLanguage, !originalLanguage, originalLanguage })
            {
                form.ApplyPresentation(english);
                UiTheme.Apply(form);
                var guidance = english
                    ? "No matching transactions. Check the account, dates and filters."
                    : "لا توجد حركات مطابقة. راجع الحساب والفترة والمرشحات.";
                // The guidance is also the accessible name, and an empty AccessibleDescription
                // proves the support code from the earlier failure was cleared.
                Check(status.Text == guidance && status.AccessibleName == guidance && status.AccessibleDescription.Length == 0,
                    "Empty ledger has no actionable localized guidance or retained an old support code.");
                // Muted colour distinguishes an empty result from both success and error states.
                Check(status.ForeColor == UiTheme.MutedText, "Empty ledger is presented as a success or an error.");
                foreach (var size in new[] { new Size(760, 600), new Size(1024, 768), new Size(1920, 1080) })
                {
                    OwnedTestWindowViewport.Resize(form, size);
                    // Needed width is the measured text width plus horizontal padding; it must fit
                    // inside the label at each of the three sizes.
                    var requiredWidth = TextRenderer.MeasureText(status.Text, status.Font).Width + status.Padding.Horizontal;
                    Check(requiredWidth <= status.ClientSize.Width, "Empty ledger guidance is clipped at " + size + ".");
                }
            }
            Check(grid.DataSource == dataSource && grid.Rows.Count == 0
                && repository.PendingTables.Count == dispatchedReads && account == Require<ComboBox>(form, "generalLedgerAccount").Text
                && from == Require<AntdUI.DatePicker>(form, "generalLedgerFromDate").Value
                && to == Require<AntdUI.DatePicker>(form, "generalLedgerToDate").Value,
                "Empty ledger guidance changed the report, filters or dispatched another read.");
            Check(SummaryText(form) == balanceCards && !Require<AntdUI.Button>(form, "generalLedgerPrint").Enabled
                && !Require<AntdUI.Button>(form, "generalLedgerExport").Enabled,
                "Empty ledger guidance lost the previous balance or enabled output.");
        }

        /// <summary>
        /// Joins every summary label's text with "|" in card order, giving a string that changes if
        /// any balance text or card order changes.
        /// </summary>
        private static string SummaryText(Control form)
        {
            return string.Join("|", Require<FlowLayoutPanel>(form, "generalLedgerSummary").Controls.Cast<Control>()
                .SelectMany(card => card.Controls.OfType<Label>()).Select(label => label.Text));
        }

        /// <summary>
        /// Builds a two-row table read: opening 100 plus debit 10.125 gives 110.125, then credit
        /// 10.500 gives 99.625, so the rows and totals agree; row 1 has document 2 and row 2 has
        /// document 1 for the sorting check.
        /// </summary>
        private static PharmacyManagement.Infrastructure.SqlServer.GeneralLedgerTableRead TableFixture(string text)
        {
            var rows = new[]
            {
                new GeneralLedgerReadRow(DateTime.Today, 2, "Manual", "A", "", text, new decimal(10125, 0, 0, false, 3), null, new decimal(110125, 0, 0, false, 3)),
                new GeneralLedgerReadRow(DateTime.Today, 1, "Voucher", "B", "", null, null, new decimal(10500, 0, 0, false, 3), new decimal(99625, 0, 0, false, 3))
            };
            var table = new DataTable();
            var names = new[] { "التاريخ", "رقم المستند", "نوع المستند", "رقم المرجع", "مركز التكلفة", "البيان", "مدين", "دائن", "الرصيد" };
            var types = new[] { typeof(DateTime), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(decimal) };
            for (var index = 0; index < names.Length; index++)
                table.Columns.Add(names[index], types[index]);
            // Null description, debit and credit are written as DBNull, matching how the grid
            // checks expect missing values.
            foreach (var row in rows)
                table.Rows.Add(row.Date, row.DocumentId, row.SourceType, row.SourceId, row.CostCenterName,
                    (object)row.Description ?? DBNull.Value, (object)row.Debit ?? DBNull.Value,
                    (object)row.Credit ?? DBNull.Value, row.Balance);
            return new PharmacyManagement.Infrastructure.SqlServer.GeneralLedgerTableRead(table, 100,
                new decimal(10125, 0, 0, false, 3), new decimal(10500, 0, 0, false, 3), new decimal(99625, 0, 0, false, 3));
        }

        /// <summary>
        /// Builds a table with the same nine columns and no rows; the given balance is passed both
        /// in the second position and as the last value, with zeros in between.
        /// </summary>
        private static PharmacyManagement.Infrastructure.SqlServer.GeneralLedgerTableRead EmptyTableFixture(decimal previous)
        {
            var table = new DataTable();
            var names = new[] { "التاريخ", "رقم المستند", "نوع المستند", "رقم المرجع", "مركز التكلفة", "البيان", "مدين", "دائن", "الرصيد" };
            var types = new[] { typeof(DateTime), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(decimal) };
            for (var index = 0; index < names.Length; index++)
                table.Columns.Add(names[index], types[index]);
            return new PharmacyManagement.Infrastructure.SqlServer.GeneralLedgerTableRead(table, previous, 0, 0, previous);
        }

        /// <summary>
        /// Same two rows as TableFixture but as a domain result with opening balance 100, used to
        /// check that presentation sorting leaves it unchanged.
        /// </summary>
        private static GeneralLedgerReadResult Fixture(string text)
        {
            return new GeneralLedgerReadResult(new[]
            {
                new GeneralLedgerReadRow(DateTime.Today, 2, "Manual", "A", "", text, new decimal(10125, 0, 0, false, 3), null, new decimal(110125, 0, 0, false, 3)),
                new GeneralLedgerReadRow(DateTime.Today, 1, "Voucher", "B", "", null, null, new decimal(10500, 0, 0, false, 3), new decimal(99625, 0, 0, false, 3))
            }, 100);
        }

        /// <summary>
        /// Finds the first control with the given name anywhere under root; a match of the wrong
        /// type fails with an InvalidCastException at the cast.
        /// </summary>
        private static T Require<T>(Control root, string name) where T : Control
        {
            var controls = root.Controls.Find(name, true);
            if (controls.Length == 0)
            {
                // When the name is missing, the exception includes the owning form's lifetime
                // description, or notes that no form was found.
                var container = root as Form ?? root.FindForm();
                throw new InvalidOperationException("Missing owned ledger control: " + name + "; "
                    + (container == null ? "form=missing" : OwnedTestWindowViewport.DescribeLifetime(container)));
            }
            return (T)controls[0];
        }

        private static void Check(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
        }

        /// <summary>
        /// Polls the condition for up to 10 seconds, pumping the message queue between polls so
        /// work queued to the UI thread, such as BeginInvoke callbacks, can run on this thread.
        /// </summary>
        private static void Until(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new Exception("Ledger fixture stalled");
                Application.DoEvents();
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Waits until the task completes, rethrows its exception unwrapped through GetResult, then
        /// pumps once more so the form's follow-up UI updates are applied before the next check.
        /// </summary>
        private static void Finish(Task task)
        {
            Until(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
            Application.DoEvents();
        }

        /// <summary>
        /// Repository double that completes nothing on its own: each call records its request and
        /// token and returns a task the test completes or faults later.
        /// </summary>
        private sealed class Probe : IGeneralLedgerReadRepository
        {
            internal readonly List<GeneralLedgerReadRequest> Requests = new List<GeneralLedgerReadRequest>();
            internal readonly List<CancellationToken> Tokens = new List<CancellationToken>();
            internal readonly List<TaskCompletionSource<GeneralLedgerReadResult>> Pending = new List<TaskCompletionSource<GeneralLedgerReadResult>>();
            /// <summary>
            /// The tests treat Requests[n], Tokens[n] and PendingTables[n] as the same read; a
            /// LoadAsync call in between would shift Requests and Tokens relative to PendingTables.
            /// </summary>
            internal readonly List<TaskCompletionSource<PharmacyManagement.Infrastructure.SqlServer.GeneralLedgerTableRead>> PendingTables = new List<TaskCompletionSource<PharmacyManagement.Infrastructure.SqlServer.GeneralLedgerTableRead>>();
            public Task<GeneralLedgerReadResult> LoadAsync(GeneralLedgerReadRequest request, CancellationToken cancellation)
            {
                Requests.Add(request); Tokens.Add(cancellation);
                var completion = new TaskCompletionSource<GeneralLedgerReadResult>(); Pending.Add(completion); return completion.Task;
            }
            public Task<PharmacyManagement.Infrastructure.SqlServer.GeneralLedgerTableRead> LoadTableAsync(GeneralLedgerReadRequest request, CancellationToken cancellation)
            {
                Requests.Add(request); Tokens.Add(cancellation);
                var completion = new TaskCompletionSource<PharmacyManagement.Infrastructure.SqlServer.GeneralLedgerTableRead>(); PendingTables.Add(completion); return completion.Task;
            }
        }

        /// <summary>
        /// Lookup double returning two accounts ("1100", "2000") and one cost center with id 10;
        /// the synchronous and token-less members throw NotSupportedException.
        /// </summary>
        private sealed class Lookup : IAccountingLookupReadService
        {
            internal bool FailCenter;
            public Task<System.Collections.Generic.IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(bool active, OperationActor actor, CancellationToken token)
            {
                // A cancelled token fails the account load before any rows are returned.
                token.ThrowIfCancellationRequested();
                return Task.FromResult<System.Collections.Generic.IReadOnlyList<AccountLookupRow>>(new[] { new AccountLookupRow("1100","صندوق Cash","Asset",null,true), new AccountLookupRow("2000","حساب","Liability",null,true) });
            }
            public Task<System.Collections.Generic.IReadOnlyList<CostCenterLookupRow>> LoadCostCentersAsync(OperationActor actor, CancellationToken token)
            {
                // The failure throws at call time instead of returning a faulted task, so the
                // caller sees it before any await.
                if (FailCenter) throw new InvalidOperationException("Simulated center failure");
                return Task.FromResult<System.Collections.Generic.IReadOnlyList<CostCenterLookupRow>>(new[] { new CostCenterLookupRow(10, "فرع") });
            }
            public System.Collections.Generic.IReadOnlyList<AccountLookupRow> LoadAccounts(bool active, OperationActor actor) { throw new NotSupportedException(); }
            public Task<System.Collections.Generic.IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(bool active, OperationActor actor) { throw new NotSupportedException(); }
            public System.Collections.Generic.IReadOnlyList<CostCenterLookupRow> LoadCostCenters(OperationActor actor) { throw new NotSupportedException(); }
        }
    }
}
