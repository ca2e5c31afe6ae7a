/*
 * Shows a pharmacy dashboard form with three figure cards, a sales chart, a customer summary grid
 * and a cashier filter. When the form is built from a session that carries a financial service,
 * the cards, chart and grid switch to per-currency net sales analysis. Each load runs through
 * LoadDashboardCoreAsync: it cancels the previous load, captures a generation number, and applies
 * each awaited reply only if DashboardReplyCurrent still accepts it. Services without an async
 * interface fall back to blocking reads that report their errors in dialogs. A session callback is
 * checked on load, activation, session notifications and user actions; once it reports a stale
 * session, the form clears its values and stays locked. SetupDashboardLayout recomputes a wide or
 * a stacked scrolling arrangement on load, resize and language change, and the financial controls
 * are then laid over that result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Antd = AntdUI;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// The form keeps two separate cancellation schemes. The figure reads use a source per load
    /// plus a generation counter. The currency reads share one source for the whole lifetime of the
    /// form.
    /// </summary>
    public class Dashboard : Form
    {
        /// <summary>
        /// This is invoked on every check rather than cached, so a session that ends between two
        /// checks is noticed at the next one.
        /// </summary>
        private readonly Func<bool> dashboardContextIsCurrent;
        /// <summary>
        /// This is null when the service does not implement the async interface, and that null
        /// selects the blocking path everywhere it is tested.
        /// </summary>
        private readonly IAsyncDashboardReadService dashboardAsyncRead;
        /// <summary>
        /// This belongs to the newest async load and is null when none is running. Only that load's
        /// finally block clears it, and CancelDashboardRead swaps it out before cancelling.
        /// </summary>
        private CancellationTokenSource dashboardReadCancellation;
        /// <summary>
        /// This goes up by one on every CancelDashboardRead. A load keeps the value it saw at start
        /// and drops any reply once the two differ.
        /// </summary>
        private int dashboardReadGeneration;
        /// <summary>
        /// Only RejectDashboardContext sets this, and nothing in this class resets it, which makes
        /// the rejection permanent for the window.
        /// </summary>
        private bool dashboardContextRejected;
        /// <summary>
        /// This is used as a flag through Interlocked and Volatile: 0 while the currency source is
        /// usable, 1 once ReleaseDashboardReadResources has disposed it.
        /// </summary>
        private int dashboardResourcesReleased;
        /// <summary>
        /// The last status text in both languages and its failure state are kept here. The layout
        /// pass writes a subtitle into label2, and ApplyDashboardReadStatus then puts the status
        /// back in the current language.
        /// </summary>
        private string dashboardStatusArabic;
        private string dashboardStatusEnglish;
        private bool dashboardStatusFailure;
        private readonly IDashboardReadService dashboardReadService;
        private readonly ICurrencyReadService currencyReadService;
        /// <summary>
        /// While this is null, RefreshSalesAmountDisplay leaves the card's text alone. A stored
        /// number is redisplayed whenever the currency suffix changes.
        /// </summary>
        private decimal? displayedSalesTotal;
        /// <summary>
        /// This lets the chart tell a failed read apart from an empty series when chartData has no
        /// points.
        /// </summary>
        private bool chartLoadFailed;
        /// <summary>
        /// This is raised while the cashier list is rebuilt, so that SelectedIndexChanged events
        /// caused by the rebuild do not start a reload.
        /// </summary>
        private bool isLoadingCashierFilter;
        /// <summary>
        /// This panel hosts the designer controls and the financial controls. Its bounds are kept
        /// to the client area above the status strip.
        /// </summary>
        private Panel dashboardViewport;
        /// <summary>
        /// True selects English text and left-to-right placement. Present, FinancialText, the
        /// layout and both charts all branch on it.
        /// </summary>
        private bool presentationLeftToRight;
        /// <summary>
        /// This is set after the chart and grid handlers are attached the first time, so later
        /// layout passes do not attach them again.
        /// </summary>
        private bool isLayoutInitialized;
        /// <summary>
        /// This is true for the whole of one layout pass.
        /// </summary>
        private bool isApplyingDashboardLayout;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Once rejected, the form stays rejected even if the callback later reports current again.
        /// Only reopening the window clears this.
        /// </summary>
        private bool DashboardContextCurrent => !this.dashboardContextRejected && this.dashboardContextIsCurrent?.Invoke() == true;
        /// <summary>
        /// The task is stored, but callers still await the returned task. Overlapping reloads are
        /// settled by the generation counter, not by waiting on this field.
        /// </summary>
        internal Task ReloadDashboardAsync(bool refreshCashiers) => this.dashboardLoadTask = this.LoadDashboardCoreAsync(refreshCashiers);
        /// <summary>
        /// This is called when a new load starts, on rejection, on close and on release. With no
        /// load running, the source is already null and only the generation changes.
        /// </summary>
        private void CancelDashboardRead()
        {
            // Bumping the generation first makes every reply still in flight fail the check in
            // DashboardReplyCurrent, even one whose token was never observed. The field is cleared
            // before Cancel so that the finally block of the cancelled load sees it no longer owns
            // the source.
            this.dashboardReadGeneration++;
            var previous = this.dashboardReadCancellation;
            this.dashboardReadCancellation = null;
            previous?.Cancel();
        }
        /// <summary>
        /// A reply is applied only if the form is alive, its token was not cancelled, and no newer
        /// load has started since it began. A stale session rejects the whole window instead of
        /// only dropping the reply.
        /// </summary>
        private bool DashboardReplyCurrent(int generation, CancellationToken token)
        {
            // Disposal, cancellation and generation are checked before the session. A reply from a
            // superseded load is therefore dropped quietly and never triggers a rejection by
            // itself.
            if (this.IsDisposed || this.Disposing || token.IsCancellationRequested || generation != this.dashboardReadGeneration) return false;
            if (!this.DashboardContextCurrent) { RejectDashboardContext(); return false; }
            return true;
        }
        /// <summary>
        /// The message is stored before it is applied, so it survives later layout passes and
        /// language changes.
        /// </summary>
        private void SetDashboardReadStatus(string arabic, string english, bool failure = false)
        {
            this.dashboardStatusArabic = arabic;
            this.dashboardStatusEnglish = english;
            this.dashboardStatusFailure = failure;
            ApplyDashboardReadStatus();
        }
        private void ApplyDashboardReadStatus()
        {
            // Until the first status is set, label2 keeps whatever text the layout gave it.
            if (this.label2 == null || this.dashboardStatusArabic == null) return;
            this.label2.Text = this.presentationLeftToRight ? this.dashboardStatusEnglish : this.dashboardStatusArabic;
            // The accessible description follows the visible text, so assistive tools read the
            // same message.
            this.label2.AccessibleDescription = this.label2.Text;
            // Failures use the danger colour; every other message uses the muted colour.
            this.label2.ForeColor = this.dashboardStatusFailure ? UiTheme.Danger : UiTheme.MutedText;
        }
        /// <summary>
        /// With clearCashiers false, the cashier list and its selection survive, which lets a
        /// filter change reload the figures for the same cashier.
        /// </summary>
        private void ClearDashboardValues(bool clearCashiers)
        {
            // This also resets the financial grid and facts. When clearCashiers is true, it
            // empties the financial people and currency lists too.
            ClearFinancialRead(clearCashiers);
            this.displayedSalesTotal = null;
            // The suffix is emptied so that sales and axis labels show bare numbers until the
            // currency read answers again.
            this.dashboardCurrencyDisplay = string.Empty;
            // NumberOfEmp shows the company count and EmployeeNumber the employee count. All three
            // cards show a dash until new values arrive.
            this.NumberOfEmp.Text = this.EmployeeNumber.Text = this.SellsNumber.Text = "—";
            // The grid and the summary fields are emptied, so no row from the previous filter
            // stays on screen.
            this.CustomerGV.DataSource = null;
            ClearInputFields();
            this.chartData.Clear();
            // The failure flag is reset so that the empty chart shows the no-data text rather than
            // an old error.
            this.chartLoadFailed = false;
            this.chartPanel.Invalidate();
            if (!clearCashiers) return;
            // Clearing the items may change the selection. The flag is held across both lists so
            // they stay aligned and no reload starts.
            this.isLoadingCashierFilter = true;
            try { this.cmbCashierFilter.Items.Clear(); this.cashierNames.Clear(); }
            finally { this.isLoadingCashierFilter = false; }
        }
        /// <summary>
        /// Locks the dashboard after the session or access changes. Pending reads are cancelled,
        /// every value and list is cleared, and the controls that start reads are disabled.
        /// </summary>
        private void RejectDashboardContext()
        {
            // Rejection runs once. Later calls must not clear the view again or overwrite the
            // status message.
            if (this.IsDisposed || this.Disposing || this.dashboardContextRejected) return;
            // The flag is set before anything else, so DashboardContextCurrent is already false
            // for the calls below. ClearFinancialRead therefore disables the financial filters as
            // well.
            this.dashboardContextRejected = true;
            CancelDashboardRead();
            CancelDashboardCurrencyRead();
            // Passing true also empties the cashier list and the financial people and currency
            // lists.
            ClearDashboardValues(true);
            // The controls are disabled as well as emptied, so no handler can start a new read
            // against the old session.
            this.cmbCashierFilter.Enabled = false;
            this.CustomerGV.Enabled = false;
            this.btnPrint.Enabled = false;
            // The message asks the user to reopen the window, because nothing in the form clears
            // the rejection flag.
            SetDashboardReadStatus("تغيرت الجلسة أو صلاحية اللوحة؛ أغلق الشاشة وأعد فتحها.",
                "Your session or dashboard access changed. Close and reopen this window.", true);
        }
        /// <summary>
        /// cashierNames is kept parallel to the combo items. Index 0 holds an empty string for the
        /// all-cashiers entry, and each later index holds the exact name shown at that position.
        /// </summary>
        private void BindDashboardCashiers(IReadOnlyList<string> names)
        {
            this.isLoadingCashierFilter = true;
            try
            {
                this.cmbCashierFilter.Items.Clear();
                this.cashierNames.Clear();
                this.cmbCashierFilter.Items.Add(Present("جميع الكاشيرين"));
                this.cashierNames.Add(string.Empty);
                // A null list leaves only the all entry. Blank names are skipped in both lists at
                // once, so the indexes stay aligned.
                foreach (var name in names ?? Array.Empty<string>())
                    if (!string.IsNullOrWhiteSpace(name)) { this.cmbCashierFilter.Items.Add(name); this.cashierNames.Add(name); }
                // Selecting the first entry under the loading flag resets the filter to all
                // cashiers without starting a reload.
                this.cmbCashierFilter.SelectedIndex = 0;
            }
            finally { this.isLoadingCashierFilter = false; }
        }
        /// <summary>
        /// Builds a fresh table on each call and binds it. A null list yields an empty grid whose
        /// columns are still in place.
        /// </summary>
        private void BindDashboardCustomers(IReadOnlyList<DashboardCustomerSummary> rows)
        {
            var table = CreateCustomerSummaryTable();
            foreach (var row in rows ?? Array.Empty<DashboardCustomerSummary>())
            {
                // A star already in the id is removed before one is added again, so reloading
                // never doubles it. Totals of 15000 or more get the marker.
                var displayed = (row.CustomerId ?? string.Empty).Replace("★", string.Empty).Trim();
                // For example, an id "A12 ★" with a total of 20000 is stripped to "A12" and then
                // becomes "A12 ★" again. With a total of 9000 it stays "A12".
                if (row.TotalSpent >= 15000m) displayed += " ★";
                // Values follow the column order of CreateCustomerSummaryTable. A missing invoice
                // date is stored as DBNull, because the column is typed DateTime.
                table.Rows.Add(displayed, row.CustomerName, row.CustomerAddress, row.PhoneNumber,
                    row.TotalSpent, row.InvoiceDate.HasValue ? (object)row.InvoiceDate.Value : DBNull.Value, row.EmployeeName);
            }
            this.CustomerGV.DataSource = table;
            // Widths are set after binding, since the grid's columns come from the bound table.
            SetCustomerColumnWidths();
        }
        /// <summary>
        /// Runs one dashboard load. It checks the session, then takes either the blocking fallback
        /// or the async path. The async path reads the cashier list if asked, then the company
        /// count, employee count, sales total, customer rows, trend points and currency, in that
        /// order.
        /// </summary>
        private async Task LoadDashboardCoreAsync(bool refreshCashiers)
        {
            // A disposed form starts no further reads.
            if (this.IsDisposed || this.Disposing) return;
            // A stale session is rejected before any read starts.
            if (!this.DashboardContextCurrent) { RejectDashboardContext(); return; }
            // The branch below is taken when the service has no async interface. It uses the
            // blocking reads, each of which reports its own error in a dialog, and it takes part
            // in neither the generation nor the cancellation tracking.
            if (this.dashboardAsyncRead == null)
            {
                // The blocking reads run one after another on the UI thread. Each one catches its
                // own exception, so one failed read does not stop the others.
                InitializeCashierFilter();
                UpdateCompanyCountLabel(); UpdateEmployeeCountLabel(); UpdateSalesTotalLabel(); LoadCustomerBillData(); FetchChartData();
                await LoadDashboardCurrencyAsync();
                return;
            }
            // The previous load's source is cancelled and the generation advanced before this load
            // takes its own source.
            CancelDashboardRead();
            // The generation is captured after CancelDashboardRead has incremented it. Each await
            // below is compared against this value, so a load started later always wins.
            var generation = this.dashboardReadGeneration;
            // Each load owns a fresh source, and its token goes to every service call of this
            // pass.
            var cancellation = new CancellationTokenSource(); this.dashboardReadCancellation = cancellation;
            var token = cancellation.Token;
            // Values are cleared up front. A load that stops early then leaves dashes rather than
            // a mix of old and new figures.
            ClearDashboardValues(false);
            // While the cashier list is being reloaded the filter stays disabled. A selection made
            // during the load would start a second reload against an index list that is about to
            // change.
            this.cmbCashierFilter.Enabled = !refreshCashiers && this.cashierNames.Count > 0;
            // The loading status shows at once and is replaced on success, cancellation or
            // failure.
            SetDashboardReadStatus("جارٍ تحميل لوحة المؤشرات…", "Loading dashboard…");
            try
            {
                // When a financial service is present it replaces the cashier-based reads. Only
                // the two counts are shared with the path below.
                if (this.financialReadService != null) { await LoadFinancialReadAsync(refreshCashiers, generation, token); return; }
                // With refreshCashiers false, the existing list and selection are reused.
                if (refreshCashiers)
                {
                    var names = await this.dashboardAsyncRead.GetCashierNamesAsync(token);
                    if (!DashboardReplyCurrent(generation, token)) return;
                    // The filter is enabled again only after the new list is bound and its first
                    // entry selected under the loading flag.
                    BindDashboardCashiers(names); this.cmbCashierFilter.Enabled = true;
                }
                // The cashier is read once, so every query in this pass uses the same filter even
                // if the selection changes while a query is awaited.
                string cashier = SelectedCashierName();
                // Each reply is applied right after its check. A superseded load returns before
                // touching the card, so the newer load's values are not overwritten.
                int companies = await this.dashboardAsyncRead.GetCompanyCountAsync(token); if (!DashboardReplyCurrent(generation, token)) return;
                // This value goes to the companies card.
                this.NumberOfEmp.Text = companies.ToString();
                int employees = await this.dashboardAsyncRead.GetEmployeeCountAsync(token); if (!DashboardReplyCurrent(generation, token)) return;
                this.EmployeeNumber.Text = employees.ToString();
                decimal total = await this.dashboardAsyncRead.GetSalesTotalAsync(cashier, token); if (!DashboardReplyCurrent(generation, token)) return;
                // The total is stored so that a later currency reply can redraw it with its
                // suffix.
                this.displayedSalesTotal = total; RefreshSalesAmountDisplay();
                var customers = await this.dashboardAsyncRead.GetCustomerSummariesAsync(cashier, token); if (!DashboardReplyCurrent(generation, token)) return;
                // The rows belong to the cashier read once above; the all-cashiers entry passes an
                // empty name.
                BindDashboardCustomers(customers);
                var trend = await this.dashboardAsyncRead.GetRecentSalesTrendAsync(cashier, token); if (!DashboardReplyCurrent(generation, token)) return;
                // Each point is labelled month/day. Decimal totals are narrowed to float for
                // drawing, which can lose precision on large amounts.
                foreach (var point in trend ?? Array.Empty<DashboardSalesTrendPoint>()) this.chartData.Add(new KeyValuePair<string, float>(point.SaleDay.ToString("MM/dd"), Convert.ToSingle(point.DailyTotal)));
                // chartData was emptied by ClearDashboardValues, so the new points replace the old
                // series instead of extending it.
                this.chartPanel.Invalidate();
                // The currency read uses its own token, so the generation is checked again before
                // the success message is shown.
                await LoadDashboardCurrencyAsync(); if (!DashboardReplyCurrent(generation, token)) return;
                SetDashboardReadStatus("تم تحديث لوحة المؤشرات.", "Dashboard updated.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported only when this load is still the newest. A cancel
                // caused by a newer load, or by closing the form, stays silent.
                if (!this.IsDisposed && !this.Disposing && generation == this.dashboardReadGeneration)
                    SetDashboardReadStatus("ألغي التحميل؛ انقر الرسم لإعادة المحاولة.", "Loading cancelled. Click the chart to retry.");
            }
            catch (UnauthorizedAccessException)
            {
                // A permission failure from the read service is treated like a changed session:
                // the dashboard is cleared and locked until the window is reopened.
                if (!this.IsDisposed && !this.Disposing && generation == this.dashboardReadGeneration) RejectDashboardContext();
            }
            catch (Exception ex)
            {
                // Errors that arrive after the form was superseded or closed are dropped.
                // Otherwise an old failure could wipe values that a newer load has already shown.
                if (!DashboardReplyCurrent(generation, token)) return;
                ClearDashboardValues(false);
                // The exception is logged under the "DashboardRead" category, and the returned
                // code is shown to the user as the support code.
                var supportCode = AppDiagnostics.Log("DashboardRead", ex);
                SetDashboardReadStatus("تعذر التحميل؛ انقر الرسم للمحاولة. رمز الدعم: " + supportCode,
                    "Load failed. Click chart to retry. Support code: " + supportCode, true);
            }
            finally
            {
                // Only the load that still owns the current source clears the field and re-enables
                // the cashier filter. A superseded load must not touch state that belongs to the
                // newer load, but it still disposes its own source.
                if (ReferenceEquals(this.dashboardReadCancellation, cancellation))
                {
                    this.dashboardReadCancellation = null;
                    if (!this.IsDisposed && !this.Disposing) this.cmbCashierFilter.Enabled = this.DashboardContextCurrent && this.cashierNames.Count > 0;
                }
                // Every load disposes its own source, whether or not it still owned the field.
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// The session is checked after the base handler has run. A stale session rejects the
        /// window before the user can use it.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Regaining focus re-checks the session, so a window left open across a logout is
            // locked when it is next used.
            if (!this.IsDisposed && !this.Disposing && !this.DashboardContextCurrent) RejectDashboardContext();
        }
        private void CancelDashboardCurrencyRead()
        {
            // The shared currency source is disposed on release, so Cancel is skipped once the
            // flag is set.
            if (Volatile.Read(ref this.dashboardResourcesReleased) == 0)
                this.currencyLoadCancellation.Cancel();
        }
        /// <summary>
        /// This runs from the Disposed handler attached in the constructor.
        /// </summary>
        private void ReleaseDashboardReadResources()
        {
            // Interlocked.Exchange makes release run once even if Disposed fires more than once.
            // It sets the flag that CancelDashboardCurrencyRead checks before touching the
            // disposed source.
            if (Interlocked.Exchange(ref this.dashboardResourcesReleased, 1) != 0) return;
            // The figure reads are cancelled first, then the currency source is cancelled and
            // disposed. After the flag above is set, CancelDashboardCurrencyRead no longer touches
            // that source.
            CancelDashboardRead(); this.currencyLoadCancellation.Cancel(); this.currencyLoadCancellation.Dispose();
        }
        /// <summary>
        /// Opens maximized or not according to the saved preference, and passes a newly created
        /// read session from the application services.
        /// </summary>
        public Dashboard()
            : this(ScreenModeSettings.LoadOpeningPreference(), ApplicationServices.CreateDashboardReadSession())
        {
        }
        internal Dashboard(bool openFullScreen)
            : this(openFullScreen, ApplicationServices.CreateDashboardReadSession())
        {
        }
        /// <summary>
        /// A bare service gets the shared currency reader and, through a later overload, a callback
        /// that always returns true. Only an UnauthorizedAccessException from a read can then
        /// reject this window.
        /// </summary>
        internal Dashboard(bool openFullScreen, IDashboardReadService dashboardReadService)
            : this(openFullScreen, dashboardReadService, ApplicationServices.CurrencyRead)
        {
        }
        /// <summary>
        /// The lambda reads session.IsCurrent on every call, so the form follows the session as it
        /// changes rather than a value taken at construction.
        /// </summary>
        internal Dashboard(bool openFullScreen, DashboardReadSession session)
            : this(openFullScreen, session.Service, session.Currency, () => session.IsCurrent)
        {
            // Financial controls are created after the chained constructor has built the viewport,
            // because they are added into it.
            InitializeFinancialRead(session.Financial);
        }

        internal Dashboard(bool openFullScreen, IDashboardReadService dashboardReadService, ICurrencyReadService currencyReadService)
            : this(openFullScreen, dashboardReadService, currencyReadService, () => true)
        {
        }

        /// <summary>
        /// This starts as a completed task so the field is never null before the first reload.
        /// </summary>
        private Task dashboardLoadTask = Task.CompletedTask;
        /// <summary>
        /// A single source is shared by every currency read for the form's lifetime. Once it is
        /// cancelled, each later currency read observes a cancelled token.
        /// </summary>
        private readonly CancellationTokenSource currencyLoadCancellation = new CancellationTokenSource();
        /// <summary>
        /// This is the currency suffix added to the sales card and to the axis labels of the
        /// blocking chart. An empty value means no suffix.
        /// </summary>
        private string dashboardCurrencyDisplay = string.Empty;
        /// <summary>
        /// This holds the selected row's invoice id with the star marker removed. ClearInputFields
        /// resets it to empty.
        /// </summary>
        private string selectedCustomerId = "";

        /// <summary>
        /// Each entry pairs a month/day label with an amount. Both charts paint from this list,
        /// which FetchChartData, the async load or RenderFinancialFacts fills.
        /// </summary>
        private readonly List<KeyValuePair<string, float>> chartData = new List<KeyValuePair<string, float>>();
        private readonly List<string> cashierNames = new List<string>();
        /// <summary>
        /// These are the facts from the last financial read. RenderFinancialFacts summarises them
        /// again on every filter change without another read.
        /// </summary>
        private IReadOnlyList<DashboardFinancialFact> financialFacts = Array.Empty<DashboardFinancialFact>();
        /// <summary>
        /// This list is parallel to the financialPerson combo, with an empty string at index 0 for
        /// the all-people entry.
        /// </summary>
        private readonly List<string> financialPeople = new List<string>();

        /// <summary>
        /// All public constructors end here. A null service, currency service or context callback
        /// throws. Without the async interface the form falls back to the blocking reads.
        /// </summary>
        internal Dashboard(bool openFullScreen, IDashboardReadService dashboardReadService, ICurrencyReadService currencyReadService, Func<bool> current)
        {
            this.dashboardReadService = dashboardReadService ?? throw new ArgumentNullException("dashboardReadService");
            // The context callback is required. The overload without a session passes a callback
            // that always returns true.
            this.dashboardContextIsCurrent = current ?? throw new ArgumentNullException(nameof(current));
            // The same object is kept twice: as the blocking reader for the fallback paths and,
            // when it supports the interface, as the async reader.
            this.dashboardAsyncRead = dashboardReadService as IAsyncDashboardReadService;
            this.currencyReadService = currencyReadService ?? throw new ArgumentNullException(nameof(currencyReadService));
            // The starting direction is taken from UiDirection before the designer controls are
            // created.
            this.presentationLeftToRight = UiDirection.IsLeftToRight;
            InitializeComponent();
            // Scaling is switched to DPI after InitializeComponent, so the designer's font-based
            // sizes are scaled once and the layout code then works in 96-dpi pixels.
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.MinimumSize = new Size(960, 640);
            UiTheme.Apply(this);
            // The viewport must exist before SetupDashboardLayout, InitializeFinancialRead or any
            // bounds calculation runs, because they all read its size or add controls to it.
            InitializeDashboardViewport();
            cmbCashierFilter.AccessibleName = Present("الكاشير");
            cmbCashierFilter.AccessibleRole = AccessibleRole.ComboBox;
            // The combo gets its accessible name and role before the theme adapter styles it.
            AntdThemeAdapter.Apply(cmbCashierFilter);
            // Session notifications reject the dashboard as soon as the context is no longer
            // current, without waiting for the user to focus the window.
            UiSessionSubscription.Attach(this, () => { if (!DashboardContextCurrent) RejectDashboardContext(); });
            // Resources are released on Disposed rather than in Dispose(bool), which is left as
            // designer code.
            Disposed += (sender, args) => ReleaseDashboardReadResources();
            if (openFullScreen)
                WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// In right-to-left mode the Arabic text is returned unchanged; otherwise UiLanguageCatalog
        /// translates it.
        /// </summary>
        private string Present(string arabicText)
        {
            return presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }


        /// <summary>
        /// Switches the form's language and direction. The all-cashiers text is refreshed, the
        /// layout and grid are rebuilt, the status strip follows, and both the chart and, in
        /// financial mode, the analysis table are redrawn.
        /// </summary>
        internal void ApplyPresentation(bool leftToRight)
        {
            presentationLeftToRight = leftToRight;
            RefreshCashierAllOption();
            SetupDashboardLayout(leftToRight);
            FormatDashboardGrid();
            UiTheme.ApplyStatusStripPresentation(this, leftToRight);
            chartPanel?.Invalidate();
            // The analysis table's column names are in the display language, so the table is
            // rebuilt rather than only relabelled.
            if (financialReadService != null) RenderFinancialFacts();
        }

        /// <summary>
        /// Keeps the first combo item, the all-cashiers entry, in the current language without
        /// changing which cashier is selected.
        /// </summary>
        private void RefreshCashierAllOption()
        {
            // This returns early when the first item already carries the current-language text and
            // the shown text agrees with it, so nothing is rewritten without need.
            if (cmbCashierFilter == null || cmbCashierFilter.Items.Count == 0) return;
            string allCashiers = Present("جميع الكاشيرين");
            // The current index is saved so the selection can be restored after the item is
            // replaced.
            int selected = cmbCashierFilter.SelectedIndex;
            if (String.Equals(Convert.ToString(cmbCashierFilter.Items[0]), allCashiers, StringComparison.Ordinal) &&
                (selected != 0 || String.Equals(cmbCashierFilter.Text, allCashiers, StringComparison.Ordinal)))
                return;

            // The previous loading flag is restored rather than cleared, because this is also
            // called from inside BindDashboardCashiers-style loads.
            bool loading = isLoadingCashierFilter;
            isLoadingCashierFilter = true;
            try
            {
                // The selection is cleared before the item is replaced, because the select control
                // may not refresh the shown text of a selected item. The old index is restored
                // afterwards.
                cmbCashierFilter.SelectedIndex = -1;
                // Only item 0 is replaced. Cashier names stay exactly as read and are never
                // translated.
                cmbCashierFilter.Items[0] = allCashiers;
                // A selection of -1 stays cleared.
                if (selected >= 0 && selected < cmbCashierFilter.Items.Count)
                    cmbCashierFilter.SelectedIndex = selected;
            }
            finally { isLoadingCashierFilter = loading; }
        }

        /// <summary>
        /// Moves the designer controls into a panel of their own, so that compact mode can scroll
        /// the content without moving the status strip.
        /// </summary>
        private void InitializeDashboardViewport()
        {
            AutoScroll = false;
            dashboardViewport = new Panel
            {
                Name = "dashboardViewport", Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = UiTheme.Background, AutoScroll = false
            };
            // Every designer control except the status strip moves into the viewport, so that only
            // the content scrolls and the status strip stays pinned at the bottom.
            foreach (var control in this.Controls.Cast<Control>().Where(control => control.Name != "__UiStatusStrip").ToArray())
                dashboardViewport.Controls.Add(control);
            // The viewport is added to the form only after it has taken the other controls, so
            // those controls leave the form's own collection first.
            this.Controls.Add(dashboardViewport);
            dashboardViewport.BringToFront();
            // The strip is brought to the front after the viewport is added so that it draws above
            // it.
            this.Controls["__UiStatusStrip"]?.BringToFront();
            // The first bounds are set now, so layout code can read the viewport's client size
            // before any resize.
            UpdateDashboardViewportBounds();
        }

        /// <summary>
        /// Sizes the viewport to the full client width and to the height left above the status
        /// strip. For example, a 1400×900 client area with a 24 px strip gives 1400×876.
        /// </summary>
        private void UpdateDashboardViewportBounds()
        {
            if (dashboardViewport == null) return;
            // The status strip is found by name and may be absent, in which case no height is
            // reserved.
            var status = this.Controls["__UiStatusStrip"];
            int statusHeight = status == null ? 0 : status.Height;
            // The height never drops below 1, so SetBounds is not given a negative or zero size
            // when the window is very short.
            dashboardViewport.SetBounds(0, 0, ClientSize.Width, Math.Max(1, ClientSize.Height - statusHeight));
        }

        /// <summary>
        /// This handler is wired to the header's close marker, which the layout pass hides.
        /// </summary>
        private void label8_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The back button closes the form.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The first layout runs before the first load so the grid and chart have their sizes when
        /// data arrives. The first load also asks for the cashier list.
        /// </summary>
        private async void Dashboard_Load(object sender, EventArgs e)
        {
            SetupDashboardLayout();
            CustomizeCustomerGridView();
            FormatDashboardGrid();
            await ReloadDashboardAsync(true);
        }


        /// <summary>
        /// Grid theming is applied once on load; FormatDashboardGrid reapplies behaviour and
        /// headers on every layout pass.
        /// </summary>
        private void CustomizeCustomerGridView()
        {
            UiTheme.ApplyTo(CustomerGV);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // This guard blocks re-entry: SetupDashboardLayout changes form properties that can
            // raise OnResize again while the layout is in progress.
            if (IsHandleCreated && !isApplyingDashboardLayout && WindowState != FormWindowState.Minimized)
            {
                // The viewport bounds are updated before the layout, so the layout pass measures
                // the new size.
                UpdateDashboardViewportBounds();
                SetupDashboardLayout();
            }
        }

        /// <summary>
        /// The base handler runs first, so the form is already shown when the scroll position is
        /// reset.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The scroll position is reset after the first show, because layout done before the
            // handle existed may have left the viewport scrolled.
            if (dashboardViewport != null && dashboardViewport.AutoScroll)
                dashboardViewport.AutoScrollPosition = Point.Empty;
        }

        /// <summary>
        /// Runs the layout again in the current direction.
        /// </summary>
        private void SetupDashboardLayout()
        {
            SetupDashboardLayout(presentationLeftToRight);
        }

        /// <summary>
        /// Positions every control for the current size and direction in one suspended layout pass.
        /// The finally block reapplies direction, status text, the financial overlay and scroll
        /// size, whichever branch returned.
        /// </summary>
        private void SetupDashboardLayout(bool leftToRight)
        {
            presentationLeftToRight = leftToRight;
            RefreshCashierAllOption();
            // The call above still runs during re-entrant calls so that the "all cashiers" text
            // follows the language. The full layout pass runs only once at a time.
            if (isApplyingDashboardLayout) return;
            isApplyingDashboardLayout = true;
            bool compactVerticalOverflow = false;
            // Suspending the viewport's layout batches the many bounds changes below into one
            // layout.
            dashboardViewport.SuspendLayout();
            try
            {
                UpdateDashboardViewportBounds();
                // Form-level direction is set together with RightToLeftLayout, so the whole window
                // is mirrored in Arabic.
                RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
                RightToLeftLayout = !leftToRight;
                Text = Present("لوحة التحكم");
                AccessibleName = Text;
                cmbCashierFilter.AccessibleName = Present("الكاشير");
                BackColor = UiTheme.Background;

                // These settings replace the designer's centred, borderless window on every pass.
                StartPosition = FormStartPosition.Manual;
                FormBorderStyle = FormBorderStyle.Sizable;
                MaximizeBox = true;
                MinimizeBox = true;

                // Sizes below 320 px wide or 480 px high are treated as those minimums, so the
                // computed bounds never go negative.
                int formWidth = Math.Max(dashboardViewport.ClientSize.Width, 320);
                int formHeight = Math.Max(dashboardViewport.ClientSize.Height, 480);
                // Below 1220×660 the dashboard stacks vertically and scrolls. The width is reduced
                // by the scrollbar so the cards do not sit under it.
                compactVerticalOverflow = formWidth < 1220 || formHeight < 660;
                // For example, an 1100×700 viewport is under 1220 px wide, so it is compact. With
                // a 17 px scrollbar, the layout width becomes 1083.
                if (compactVerticalOverflow) formWidth = Math.Max(320, formWidth - SystemInformation.VerticalScrollBarWidth);
                // Scrolling is turned off and reset before the controls are placed, so the bounds
                // are computed from an unscrolled origin. It is turned back on in the finally
                // block.
                dashboardViewport.AutoScrollPosition = Point.Empty;
                dashboardViewport.AutoScroll = false;
                dashboardViewport.AutoScrollMinSize = Size.Empty;

                int pageMargin = 40;
                int gap = 24;

                // The header band spans the full width at 80 px.
                panel1.Bounds = new Rectangle(0, 0, formWidth, 80);
                label1.Text = Present("لوحة التحكم");
                // label2 gets a subtitle here. Once a status exists, ApplyDashboardReadStatus in
                // the finally block replaces it.
                label2.Text = leftToRight ? "Pharmacy indicators" : "مؤشرات الصيدلية";
                ScreenChrome.Apply(this, panel1, label1, label2, 0, false, AppIcon.Dashboard);
                // The header's close marker is hidden; the back button is the visible way to
                // close.
                label8.Visible = false;
                if (compactVerticalOverflow)
                {
                    // The compact layout returns from inside try, so the finally block still
                    // applies direction, status text, the financial layout and the scroll size.
                    SetupCompactDashboardLayout(formWidth, leftToRight);
                    ActiveControl = null;
                    return;
                }

                // Cards start at 126 px, below the 80 px header.
                int cardTop = 126;
                int cardHeight = 146;
                // Three equal cards across. At 1400 px wide: (1400 - 80 - 48) / 3 = 424 px each,
                // with a 448 px step between their left edges.
                int cardWidth = (formWidth - pageMargin * 2 - gap * 2) / 3;
                // In right-to-left mode the sales card sits at the right and the others step
                // leftwards.
                int sellsX = leftToRight ? pageMargin : formWidth - pageMargin - cardWidth;
                int columnStep = cardWidth + gap;
                SellsNumberPanel.Bounds = new Rectangle(sellsX, cardTop, cardWidth, cardHeight);
                CompanyNumberPanel.Bounds = new Rectangle(sellsX + (leftToRight ? columnStep : -columnStep), cardTop, cardWidth, cardHeight);
                EmployeeNumberPanel.Bounds = new Rectangle(sellsX + (leftToRight ? columnStep * 2 : -columnStep * 2), cardTop, cardWidth, cardHeight);
                // Each card is configured after its bounds are set, because ConfigureDashboardCard
                // sizes its icon and text from the card's width and height.
                ConfigureDashboardCard(SellsNumberPanel, SellsPanel, label6, SellsNumber, "إجمالي المبيعات", "قيمة الفواتير المسجلة", OutlinedIcons.RenderBitmap(AppIcon.Sale, 58, UiTheme.Primary, true));
                ConfigureDashboardCard(CompanyNumberPanel, CompanyPanel, label5, NumberOfEmp, "الشركات", "عدد الشركات المصنعة", OutlinedIcons.RenderBitmap(AppIcon.Language, 58, UiTheme.Primary, true));
                ConfigureDashboardCard(EmployeeNumberPanel, EmployeePanel, label4, EmployeeNumber, "الموظفون", "عدد مستخدمي النظام", OutlinedIcons.RenderBitmap(AppIcon.User, 58, UiTheme.Primary, true));

                // The designer's section band is hidden in both layouts.
                panel3.Visible = false;
                // label3 is moved out of panel3 once. panel3 is hidden, so a title left inside it
                // would never show.
                if (label3.Parent == panel3)
                {
                    panel3.Controls.Remove(label3);
                    dashboardViewport.Controls.Add(label3);
                }

                // For example, 126 + 146 + 66 = 338, which leaves room for the section title and
                // filter above the content.
                int contentTop = cardTop + cardHeight + 66;
                const int actionHeight = 124;
                // For example, a 900 px high layout gives actionTop 748 and a content height of
                // 748 − 338 = 410 px.
                int actionTop = formHeight - actionHeight - 28;
                int contentHeight = Math.Max(280, actionTop - contentTop);
                // The chart takes about 36% of the content width, but at least 360 px. At 1400 px:
                // (1400 - 80 - 24) × 0.36 = 466 px for the chart and 806 px for the grid.
                int chartWidth = Math.Max(360, (int)((formWidth - pageMargin * 2 - gap) * 0.36));
                int tableWidth = formWidth - pageMargin * 2 - gap - chartWidth;
                // In LTR the chart is on the left and the grid to its right, so tableX here is the
                // chart's position and chartX is the grid's. The bounds below follow this swap.
                int tableX = leftToRight ? pageMargin + tableWidth + gap : pageMargin;
                int chartX = leftToRight ? pageMargin : tableX + chartWidth + gap;

                label3.AutoSize = false;
                label3.Text = Present("سجل الفواتير وتحليل المبيعات");
                label3.Font = AppFonts.Create(13F, FontStyle.Bold);
                label3.ForeColor = UiTheme.Text;
                label3.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                // This is a first position for the title over the grid. It is narrowed below when
                // the cashier filter is present.
                label3.Bounds = new Rectangle(chartX, contentTop - 40, tableWidth, 28);
                label3.BringToFront();
                // The grid goes at chartX, which after the swap above is the grid's position.
                CustomerGV.Bounds = new Rectangle(chartX, contentTop, tableWidth, contentHeight);
                CustomerGV.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
                CustomerGV.BackgroundColor = UiTheme.Surface;
                CustomerGV.BorderStyle = BorderStyle.None; CustomerGV.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                CustomerGV.ColumnHeadersHeight = 38; CustomerGV.RowTemplate.Height = 32; CustomerGV.EnableHeadersVisualStyles = false;
                // The chart takes tableX, the other half of the swap, at the same top and height
                // as the grid.
                chartPanel.Bounds = new Rectangle(tableX, contentTop, chartWidth, contentHeight);
                chartPanel.BackColor = UiTheme.Surface;
                chartPanel.Cursor = Cursors.Hand;

                if (lblCashierFilter != null && cmbCashierFilter != null)
                {
                    lblCashierFilter.AutoSize = false;
                    lblCashierFilter.Text = Present("الكاشير");
                    lblCashierFilter.Font = AppFonts.Create(9.5F, FontStyle.Bold);
                    lblCashierFilter.ForeColor = UiTheme.Text;
                    lblCashierFilter.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                    // 364 px is reserved at the title's end for the cashier label, gap and combo
                    // (90 + 24 + 250). The title is narrowed to fit beside them below.
                    int titleRight = chartX + tableWidth; int filterRight = leftToRight ? titleRight - 364 : chartX; int labelWidth = 90; int labelGap = 24; int comboWidth = 250;
                    // In LTR, the label and a 250 px combo fill the last 364 px of the title row.
                    // In RTL, the combo starts at the grid's left edge and the label sits 260 px
                    // to its right.
                    lblCashierFilter.Bounds = new Rectangle(leftToRight ? filterRight : filterRight + 260, contentTop - 47, labelWidth, 36);
                    cmbCashierFilter.Font = AppFonts.Create(10F);
                    cmbCashierFilter.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes; cmbCashierFilter.TextAlign = leftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                    cmbCashierFilter.Bounds = new Rectangle(leftToRight ? filterRight + labelWidth + labelGap : filterRight, contentTop - 50, comboWidth, 44);
                    // For example, an 830 px grid leaves a 450 px title. The title never drops
                    // below 180 px.
                    int titleWidth = Math.Max(180, tableWidth - 364 - 16);
                    // In RTL the title starts after the filter block, 380 px from the grid's left
                    // edge.
                    label3.Bounds = new Rectangle(leftToRight ? chartX : chartX + 364 + 16, contentTop - 40, titleWidth, 28);
                }

                // Inputs sit 98 px above the bottom, with their labels 24 px higher, level with
                // the action buttons.
                int inputY = formHeight - 98;
                int labelY = inputY - 24;
                int fieldWidth = 170;
                int fieldGap = 14;
                int contentRight = formWidth - pageMargin;
                // Fields run from the left in LTR and from the right in RTL. Each is 170 px wide
                // with 14 px gaps, except the total field, which is 140 px.
                PositionDashboardField(lblCustomerName, txtCustomerName, "اسم العميل", leftToRight ? pageMargin : contentRight - fieldWidth, labelY, inputY, fieldWidth);
                PositionDashboardField(lblPhoneNumber, txtPhoneNumber, "رقم الهاتف", leftToRight ? pageMargin + fieldWidth + fieldGap : contentRight - fieldWidth * 2 - fieldGap, labelY, inputY, fieldWidth);
                PositionDashboardField(lblCustomerAddress, txtCustomerAddress, "العنوان", leftToRight ? pageMargin + (fieldWidth + fieldGap) * 2 : contentRight - fieldWidth * 3 - fieldGap * 2, labelY, inputY, fieldWidth);
                PositionDashboardField(lblTotalSpent, txtTotalSpent, "الإجمالي", leftToRight ? pageMargin + (fieldWidth + fieldGap) * 3 : contentRight - fieldWidth * 4 - fieldGap * 3, labelY, inputY, 140);
                const int buttonW = 126; const int buttonH = 44; const int buttonGap = 12;
                // Room is measured for two buttons, back and print, at the right end of the row in
                // LTR and the left end in RTL. Delete and edit take later slots but are hidden.
                int buttonsLeft = leftToRight ? formWidth - pageMargin - (buttonW * 2 + buttonGap) : pageMargin;
                // Styling runs on every pass, so button text follows the language.
                StyleDashboardActionButton(button2, "رجوع", UiTheme.Primary);
                StyleDashboardActionButton(btnPrint, "إرشاد الطباعة", Color.FromArgb(47, 143, 118));
                StyleDashboardActionButton(btnDelete, "حذف", UiTheme.Danger);
                StyleDashboardActionButton(btnEdit, "تعديل", UiTheme.Primary);
                // The summary fields are display only. Edit and delete are hidden in both layouts,
                // and their handlers only explain that.
                txtCustomerName.ReadOnly = true; txtCustomerAddress.ReadOnly = true; txtPhoneNumber.ReadOnly = true; txtTotalSpent.ReadOnly = true; btnEdit.Visible = false; btnDelete.Visible = false;
                button2.Bounds = new Rectangle(buttonsLeft, inputY - 2, buttonW, buttonH);
                btnPrint.Bounds = new Rectangle(buttonsLeft + buttonW + buttonGap, inputY - 2, buttonW, buttonH);
                btnDelete.Bounds = new Rectangle(buttonsLeft + (buttonW + buttonGap) * 2, inputY - 2, buttonW, buttonH);
                btnEdit.Bounds = new Rectangle(buttonsLeft + (buttonW + buttonGap) * 3, inputY - 2, buttonW, buttonH);

                // The footer panel is positioned but hidden. Compact mode uses its bottom to size
                // the scroll area.
                panel2.Bounds = new Rectangle(0, formHeight - 24, formWidth, 24);
                panel2.Visible = false;

                // Handlers are attached here on the first pass; later passes only reformat the
                // grid and repaint the chart.
                EnsureDashboardInteractions();
            }
            finally
            {
                // These steps run even when the compact branch returned early or a step above
                // threw.
                UiDirection.Apply(this, leftToRight);
                UiTheme.ApplyStatusStripPresentation(this, leftToRight);
                // The status text goes back into label2 after the layout wrote a subtitle there.
                ApplyDashboardReadStatus();
                // The financial overlay moves the controls just placed, so it must run after them.
                LayoutFinancialRead();
                if (compactVerticalOverflow)
                {
                    // The scroll height covers whichever sits lower, the footer panel or the back
                    // button, so the last control can always be scrolled into view.
                    dashboardViewport.AutoScrollMinSize = new Size(0, Math.Max(panel2.Bottom + 18, button2.Bottom + 40));
                    dashboardViewport.AutoScroll = true;
                    dashboardViewport.AutoScrollPosition = Point.Empty;
                }
                // isApplyingDashboardLayout is cleared after ResumeLayout, so a resize raised by
                // the resumed layout does not start a nested pass.
                dashboardViewport.ResumeLayout(true);
                isApplyingDashboardLayout = false;
            }
        }

        /// <summary>
        /// Lets outside code force a layout pass, followed by a normal WinForms layout.
        /// </summary>
        internal void RefreshResponsiveLayout()
        {
            SetupDashboardLayout();
            PerformLayout();
        }

        /// <summary>
        /// Stacks the three cards, the chart, the title and cashier filter, the grid, the summary
        /// fields and the two visible buttons in one column inside the scrolling viewport.
        /// </summary>
        private void SetupCompactDashboardLayout(int formWidth, bool leftToRight)
        {
            int margin = 20;
            // Cards take the full width with a 280 px minimum. At 900 px wide, after a 17 px
            // scrollbar: 883 - 40 = 843 px.
            int cardWidth = Math.Max(280, formWidth - margin * 2);
            // cardWidth is never less than formWidth − 40, so this always evaluates to 20.
            int cardX = Math.Max(margin, (formWidth - cardWidth) / 2);
            const int cardHeight = 112;
            const int cardGap = 14;
            int cardTop = 106;
            SellsNumberPanel.Bounds = new Rectangle(cardX, cardTop, cardWidth, cardHeight);
            CompanyNumberPanel.Bounds = new Rectangle(cardX, cardTop + cardHeight + cardGap, cardWidth, cardHeight);
            // The employee card ends at 106 + 112 × 3 + 14 × 2 = 470.
            EmployeeNumberPanel.Bounds = new Rectangle(cardX, cardTop + (cardHeight + cardGap) * 2, cardWidth, cardHeight);
            ConfigureDashboardCard(SellsNumberPanel, SellsPanel, label6, SellsNumber, "إجمالي المبيعات", "قيمة الفواتير المسجلة", OutlinedIcons.RenderBitmap(AppIcon.Sale, 48, UiTheme.Primary, true));
            ConfigureDashboardCard(CompanyNumberPanel, CompanyPanel, label5, NumberOfEmp, "الشركات", "عدد الشركات المصنعة", OutlinedIcons.RenderBitmap(AppIcon.Language, 48, UiTheme.Primary, true));
            ConfigureDashboardCard(EmployeeNumberPanel, EmployeePanel, label4, EmployeeNumber, "الموظفون", "عدد مستخدمي النظام", OutlinedIcons.RenderBitmap(AppIcon.User, 48, UiTheme.Primary, true));

            panel3.Visible = false;
            if (label3.Parent == panel3)
            {
                panel3.Controls.Remove(label3);
                dashboardViewport.Controls.Add(label3);
            }

            // The chart starts under three stacked cards: 106 + (112 + 14) × 3 + 22 = 506.
            int chartTop = cardTop + (cardHeight + cardGap) * 3 + 22;
            int chartWidth = Math.Max(280, formWidth - margin * 2);
            const int chartHeight = 210;
            chartPanel.Bounds = new Rectangle(margin, chartTop, chartWidth, chartHeight);
            chartPanel.BackColor = UiTheme.Surface;
            chartPanel.Cursor = Cursors.Hand;

            // For example, 506 + 210 + 22 = 738 for the title row.
            int gridTop = chartPanel.Bottom + 22;
            label3.AutoSize = false;
            label3.Text = Present("سجل الفواتير وتحليل المبيعات");
            label3.Font = AppFonts.Create(12F, FontStyle.Bold);
            label3.ForeColor = UiTheme.Text;
            label3.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            label3.Bounds = new Rectangle(margin, gridTop, chartWidth, 26);
            label3.BringToFront();
            if (lblCashierFilter != null && cmbCashierFilter != null)
            {
                lblCashierFilter.AutoSize = false;
                lblCashierFilter.Text = Present("الكاشير");
                lblCashierFilter.Font = AppFonts.Create(9.5F, FontStyle.Bold);
                lblCashierFilter.ForeColor = UiTheme.Text;
                lblCashierFilter.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                // The label is 82 px wide at the start edge; the combo takes the rest of the row,
                // at least 190 px.
                lblCashierFilter.Bounds = new Rectangle(leftToRight ? margin : margin + chartWidth - 82, gridTop + 36, 82, 28);
                cmbCashierFilter.Font = AppFonts.Create(10F);
                cmbCashierFilter.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes; cmbCashierFilter.TextAlign = leftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                cmbCashierFilter.Bounds = new Rectangle(leftToRight ? margin + 98 : margin, gridTop + 28, Math.Max(190, chartWidth - 98), 44);
            }
            // The grid starts 84 px below the title row, under the filter.
            int gridContentTop = gridTop + 84;
            const int gridHeight = 290;
            CustomerGV.Bounds = new Rectangle(margin, gridContentTop, chartWidth, gridHeight);
            CustomerGV.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            CustomerGV.BackgroundColor = UiTheme.Surface;
            CustomerGV.BorderStyle = BorderStyle.None; CustomerGV.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            CustomerGV.ColumnHeadersHeight = 38; CustomerGV.RowTemplate.Height = 32; CustomerGV.EnableHeadersVisualStyles = false;

            // Each field takes a 62 px step, with its label at fieldY and its box 22 px lower.
            int fieldY = CustomerGV.Bottom + 24;
            PositionDashboardField(lblCustomerName, txtCustomerName, "اسم العميل", margin, fieldY, fieldY + 22, chartWidth);
            fieldY += 62;
            PositionDashboardField(lblPhoneNumber, txtPhoneNumber, "رقم الهاتف", margin, fieldY, fieldY + 22, chartWidth);
            fieldY += 62;
            PositionDashboardField(lblCustomerAddress, txtCustomerAddress, "العنوان", margin, fieldY, fieldY + 22, chartWidth);
            fieldY += 62;
            PositionDashboardField(lblTotalSpent, txtTotalSpent, "الإجمالي", margin, fieldY, fieldY + 22, chartWidth);
            txtCustomerName.ReadOnly = true; txtCustomerAddress.ReadOnly = true; txtPhoneNumber.ReadOnly = true; txtTotalSpent.ReadOnly = true; btnEdit.Visible = false; btnDelete.Visible = false;
            StyleDashboardActionButton(button2, "رجوع", UiTheme.Primary);
            StyleDashboardActionButton(btnPrint, "إرشاد الطباعة", Color.FromArgb(47, 143, 118));
            // The buttons go 66 px below the last field's label row.
            int actionTop = fieldY + 66;
            // Two buttons share the width with a 14 px gap. For example, an 843 px row gives (843
            // − 14) / 2 = 414 px each.
            int buttonWidth = Math.Max(124, (chartWidth - 14) / 2);
            // In RTL the back button moves to the right-hand slot and print to the left.
            button2.Bounds = new Rectangle(leftToRight ? margin : margin + buttonWidth + 14, actionTop, buttonWidth, 44);
            btnPrint.Bounds = new Rectangle(leftToRight ? margin + buttonWidth + 14 : margin, actionTop, buttonWidth, 44);
            // The hidden footer sits 62 px below the buttons. Its bottom feeds the scroll height
            // in the finally block of the layout pass.
            panel2.Bounds = new Rectangle(0, actionTop + 62, formWidth, 24);
            panel2.Visible = false;
            EnsureDashboardInteractions();
        }

        private void EnsureDashboardInteractions()
        {
            // Handlers are attached only once, because the layout runs on every resize and
            // language change.
            if (!isLayoutInitialized)
            {
                chartPanel.Paint += new PaintEventHandler(this.ChartPanel_Paint);
                // The lambda is async. A reload it starts goes through the same generation check
                // as any other.
                chartPanel.Click += new EventHandler(async (s, e) =>
                {
                    // A click on the chart reloads. The cashier list is fetched again only if it
                    // was never loaded.
                    if (dashboardAsyncRead != null) await ReloadDashboardAsync(cashierNames.Count == 0);
                    else { FetchChartData(); chartPanel.Invalidate(); }
                });
                // Selection changes, including keyboard moves, fill the summary fields through
                // this handler.
                CustomerGV.SelectionChanged += new EventHandler(this.CustomerGV_SelectionChanged);

                // The blocking path fills the chart once here, before the first paint.
                if (dashboardAsyncRead == null) FetchChartData();
                isLayoutInitialized = true; 
            }
            
            // The grid is reformatted on every pass so its headers and direction follow the
            // language.
            FormatDashboardGrid();
            chartPanel.Invalidate();
        }
        /// <summary>
        /// Styles one figure card: themed background, coloured footer with the title, centred
        /// number, and a subtitle and icon that are created once and then reused by name.
        /// </summary>
        private void ConfigureDashboardCard(Panel card, Panel footer, Label title, Label number, string titleText, string subtitleText, Image icon)
        {
            if (card == null) return;
            card.BackColor = UiTheme.SurfaceVariant; card.BorderStyle = BorderStyle.None; card.Padding = new Padding(0);
            WinFormsShapeAdapter.ApplyCard(card); footer.Visible = true; footer.BackColor = UiTheme.Primary; WinFormsShapeAdapter.ApplyCard(footer);
            // Cards under 130 px tall use the smaller compact metrics, so icon and text size
            // follow the actual card height rather than the layout mode.
            bool compact = card.Height < 130; int footerHeight = compact ? 34 : 42;
            // Cards under 330 px wide use a 16 px inset instead of 34 px.
            int horizontalInset = card.Width < 330 ? 16 : 34;
            int iconSize = compact ? 44 : card.Width < 330 ? 48 : 58;
            // For example, a 424×146 LTR card gets icon x 34, text x 126 and text width 264. In
            // RTL the icon moves to x 332 and the text to x 34, still 264 px wide.
            int iconX = presentationLeftToRight ? horizontalInset : card.Width - iconSize - horizontalInset;
            int textX = presentationLeftToRight ? iconX + iconSize + horizontalInset : horizontalInset;
            int textWidth = presentationLeftToRight ? Math.Max(120, card.Width - textX - horizontalInset) : Math.Max(120, iconX - textX - horizontalInset);
            footer.Bounds = new Rectangle(0, card.Height - footerHeight, card.Width, footerHeight);
            footer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            title.AutoSize = false;
            title.Text = Present(titleText);
            title.Font = AppFonts.Create(10.75F, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.TextAlign = ContentAlignment.MiddleCenter;
            // The title fills the footer band and is centred in it.
            title.Dock = DockStyle.Fill;
            number.AutoSize = false;
            number.Font = AppFonts.Create(22F, FontStyle.Bold);
            number.ForeColor = UiTheme.Primary;
            number.BackColor = Color.Transparent;
            number.TextAlign = ContentAlignment.MiddleCenter;
            // Compact cards place the number at y 10, full cards at y 28.
            number.Bounds = new Rectangle(textX, compact ? 10 : 28, textWidth, compact ? 32 : 40);
            number.BringToFront();

            // The subtitle and icon are looked up by name so that repeated layouts reuse them
            // instead of adding duplicates.
            Label subtitle = card.Controls.Find(card.Name + "Subtitle", false).FirstOrDefault() as Label;
            if (subtitle == null)
            {
                subtitle = new Label { Name = card.Name + "Subtitle" };
                card.Controls.Add(subtitle);
            }
            subtitle.AutoSize = false;
            subtitle.Text = Present(subtitleText);
            subtitle.Font = AppFonts.Create(9F, FontStyle.Regular);
            subtitle.ForeColor = UiTheme.MutedText;
            subtitle.BackColor = Color.Transparent;
            subtitle.TextAlign = ContentAlignment.MiddleCenter;
            subtitle.Bounds = new Rectangle(textX, compact ? 43 : 72, textWidth, compact ? 22 : 24);

            PictureBox iconBox = card.Controls.Find(card.Name + "Icon", false).FirstOrDefault() as PictureBox;
            if (iconBox == null)
            {
                iconBox = new PictureBox { Name = card.Name + "Icon" };
                card.Controls.Add(iconBox);
            }
            var previousIcon = iconBox.Image;
            iconBox.Image = icon;
            // Each layout renders a new bitmap, so the replaced one is disposed here. Skipping
            // this would leak one GDI image per card on every resize.
            if (previousIcon != null && !ReferenceEquals(previousIcon, icon)) previousIcon.Dispose();
            iconBox.SizeMode = PictureBoxSizeMode.Zoom;
            iconBox.BackColor = Color.Transparent;
            iconBox.Bounds = new Rectangle(iconX, compact ? 17 : 28, iconSize, iconSize);
            iconBox.BringToFront();
            // The footer is raised last, so it draws above the icon and the text.
            footer.BringToFront();
        }

        /// <summary>
        /// Places a caption and its read-only box in one column. The box sits at inputY with a
        /// fixed height of 30 px.
        /// </summary>
        private void PositionDashboardField(Label label, TextBox input, string text, int x, int labelY, int inputY, int width)
        {
            label.AutoSize = false;
            label.Text = Present(text);
            label.Font = AppFonts.Create(9F, FontStyle.Bold);
            label.ForeColor = UiTheme.Text;
            label.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            label.Bounds = new Rectangle(x, labelY, width, 22);
            input.Font = AppFonts.Create(10F, FontStyle.Regular);
            input.TextAlign = HorizontalAlignment.Center;
            input.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            input.Bounds = new Rectangle(x, inputY, width, 30);
        }

        /// <summary>
        /// Sets the text, font, theme and icon of one action button for the current language.
        /// </summary>
        private void StyleDashboardActionButton(Antd.Button button, string text, Color color)
        {
            button.Text = Present(text); button.Font = AppFonts.Create(9.5F, FontStyle.Bold); button.TextAlign = ContentAlignment.MiddleCenter; button.MinimumSize = new Size(104, 0);
            button.Cursor = Cursors.Hand; AntdThemeAdapter.Apply(button);
            // The outlined style uses its danger variant only when the colour passed equals
            // UiTheme.Danger.
            DesktopComponents.StyleOutlinedFooterAction(button, color == UiTheme.Danger);
            // The icon is resolved from the untranslated text, so the lookup does not depend on
            // the display language.
            var actionIcon = UiTheme.ResolveButtonIcon(text);
            button.IconSvg = actionIcon.HasValue ? OutlinedIcons.Svg(actionIcon.Value, !presentationLeftToRight) : null;
            button.IconSize = actionIcon.HasValue ? new Size(16, 16) : Size.Empty;
            // The icon goes after the text in LTR and before it in RTL.
            button.IconPosition = presentationLeftToRight ? Antd.TAlignMini.Right : Antd.TAlignMini.Left;
            button.AccessibleName = button.Text;
        }

        /// <summary>
        /// Applies grid behaviour and styles. It runs on load, on every layout pass and on language
        /// change.
        /// </summary>
        private void FormatDashboardGrid()
        {
            if (CustomerGV == null) return;
            CustomerGV.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            CustomerGV.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            CustomerGV.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            CustomerGV.MultiSelect = false;
            CustomerGV.ReadOnly = true;
            CustomerGV.AllowUserToAddRows = false;
            CustomerGV.AllowUserToDeleteRows = false;
            CustomerGV.AllowUserToResizeRows = false;
            CustomerGV.RowHeadersVisible = false;
            CustomerGV.EnableHeadersVisualStyles = false;
            CustomerGV.TabStop = true;
            CustomerGV.AccessibleName = Present("سجل الفواتير");
            CustomerGV.AccessibleDescription = Present("استخدم الأسهم لاختيار فاتورة وعرض ملخص العميل أدناه. السجل للقراءة فقط.");

            CustomerGV.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            CustomerGV.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.PrimaryDark;
            CustomerGV.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            CustomerGV.ColumnHeadersDefaultCellStyle.Font = AppFonts.Create(9.5F, FontStyle.Bold);

            CustomerGV.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            CustomerGV.DefaultCellStyle.Font = AppFonts.Create(9.25F, FontStyle.Regular);
            CustomerGV.DefaultCellStyle.SelectionBackColor = UiTheme.Selection;
            CustomerGV.DefaultCellStyle.SelectionForeColor = UiTheme.Text;
            CustomerGV.AlternatingRowsDefaultCellStyle.BackColor = UiTheme.AlternateRow;

            // Headers are renamed only for columns that exist, so before the first bind these
            // calls do nothing.
            SetColumnHeader("CustomerId", "رقم الفاتورة");
            SetColumnHeader("CustomerName", "اسم العميل");
            SetColumnHeader("CustomerAddress", "العنوان");
            SetColumnHeader("PhoneNumber", "رقم الهاتف");
            SetColumnHeader("TotalSpent", "الإجمالي");
            SetColumnHeader("InvoiceDate", "التاريخ");
            SetColumnHeader("EmployeeName", "الكاشير");
        }

        private void SetColumnHeader(string columnName, string headerText)
        {
            if (CustomerGV.Columns.Contains(columnName))
                CustomerGV.Columns[columnName].HeaderText = Present(headerText);
        }

        /// <summary>
        /// This is the chart read for the blocking path, used when there is no async service.
        /// </summary>
        private void FetchChartData()
        {
            chartData.Clear();
            chartLoadFailed = false;
            // On failure the chart shows its error text instead of a partial series.
            try
            {
                // The trend uses the cashier selected at this moment; the all entry passes an
                // empty name.
                foreach (var point in dashboardReadService.GetRecentSalesTrend(SelectedCashierName()))
                    chartData.Add(new KeyValuePair<string, float>(point.SaleDay.ToString("MM/dd"), Convert.ToSingle(point.DailyTotal)));
            }
            catch (Exception)
            {
                chartData.Clear();
                chartLoadFailed = true;
            }
        }

        /// <summary>
        /// Draws the trend chart for the blocking and async paths. In financial mode, painting is
        /// handed to PaintFinancialChart.
        /// </summary>
        private void ChartPanel_Paint(object sender, PaintEventArgs e)
        {
            if (financialReadService != null) { PaintFinancialChart(sender, e); return; }
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // The border is drawn one pixel inside the panel, so its right and bottom edges stay
            // visible.
            var panel = sender as Panel; if (panel == null) return; using (var border = new Pen(UiTheme.Border,1f)) g.DrawRectangle(border,0,0,panel.Width-1,panel.Height-1);
            // A 45 px header band holds the title.
            Color primaryColor = UiTheme.Primary; using (var headerBrush = new SolidBrush(UiTheme.SurfaceVariant)) g.FillRectangle(headerBrush, 1, 1, panel.Width - 2, 45);
            using (var titleFont = AppFonts.Create(10F, FontStyle.Bold)) using (var titleBrush = new SolidBrush(UiTheme.Text))
            {
                string title = Present("مؤشر المبيعات حسب آخر الفواتير");
                // In RTL the title is right-aligned but kept at least 15 px from the left edge.
                SizeF titleSize = g.MeasureString(title, titleFont); float titleX = presentationLeftToRight ? 15f : Math.Max(15f, panel.Width - titleSize.Width - 15f);
                g.DrawString(title, titleFont, titleBrush, titleX, 12f);
            }

            // With no points, the message tells "load failed" apart from "no sales" by using
            // chartLoadFailed.
            if (chartData.Count == 0)
            {
                using (var noDataFont = AppFonts.Create(10F, FontStyle.Regular)) using (var noDataBrush = new SolidBrush(UiTheme.MutedText))
                {
                    string text = chartLoadFailed ? Present("تعذر تحميل بيانات المبيعات") : Present("لا توجد بيانات مبيعات متاحة");
                    SizeF size = g.MeasureString(text, noDataFont);
                    g.DrawString(text, noDataFont, noDataBrush, Math.Max(12f, (panel.Width - size.Width) / 2), Math.Max(58f, (panel.Height - size.Height) / 2));
                }
                return;
            }

            // For example, a 466×310 panel gives a plot 366 px wide and 195 px high, starting 50
            // px from the left.
            float chartX = 50f; 
            float chartY = 70f; 
            float chartWidth = panel.Width - chartX * 2; 
            float chartHeight = panel.Height - chartY - 45; 
            
            float maxSales = 0f; 
            foreach (var point in chartData) { if (point.Value > maxSales) maxSales = point.Value; }
            // An all-zero series would make every point divide by zero, so a fixed scale is used
            // instead.
            if (maxSales == 0f) maxSales = 10000f; 
            
            // 25% headroom keeps the top point and its amount label inside the plot. A peak of
            // 8000 gives a 10000 scale.
            maxSales *= 1.25f; 

            PointF[] points = new PointF[chartData.Count]; 
            // A single point is centred, because the step would otherwise divide by zero.
            float pointStep = chartData.Count > 1 ? chartWidth / (chartData.Count - 1) : 0f; 

            for (int i = 0; i < chartData.Count; i++) 
            { 
                // For example, five points over 366 px are 91.5 px apart, running from x 50 to x
                // 416.
                float x = chartData.Count > 1 ? chartX + i * pointStep : chartX + chartWidth / 2f; 
                // The baseline sits 38 px above the panel bottom, leaving room for the date labels
                // drawn at Height - 25.
                float y = panel.Height - 38 - (chartData[i].Value / maxSales) * chartHeight; 
                // For example, with a 10000 scale and a 195 px plot height, a value of 5000 lands
                // 97.5 px above the baseline.
                points[i] = new PointF(x, y); 
            }

            // Five lines are drawn at 0, 25, 50, 75 and 100 percent of the scale. With a 10000
            // scale they stand for 0, 2500, 5000, 7500 and 10000 before shortening.
            int gridLines = 4; 
            using (Pen gridPen = new Pen(UiTheme.Border, 1f)) using (Font axisFont = AppFonts.Create(7.5F)) using (SolidBrush axisBrush = new SolidBrush(UiTheme.MutedText)) 
            { 
                for (int i = 0; i <= gridLines; i++) 
                { 
                    float gridY = panel.Height - 38 - (i / (float)gridLines) * chartHeight; 
                    g.DrawLine(gridPen, chartX, gridY, chartX + chartWidth, gridY); 
                    string amountText = FormatChartAxisAmount((i / (float)gridLines) * maxSales, dashboardCurrencyDisplay);
                    // The labels sit at x 5, left of the 50 px plot margin.
                    g.DrawString(amountText, axisFont, axisBrush, 5, gridY - 6); 
                } 
            }

            // A single point gets only its marker and labels, because a curve needs two points.
            if (points.Length > 1) 
            { 
                using (GraphicsPath gp = new GraphicsPath()) 
                { 
                    // The fill path drops from the first point to the baseline and back from the
                    // last, so closing it shades the area under the curve.
                    gp.AddLine(points[0].X, panel.Height - 38, points[0].X, points[0].Y);
                    gp.AddCurve(points, 0.4f);
                    gp.AddLine(points[points.Length - 1].X, points[points.Length - 1].Y, points[points.Length - 1].X, panel.Height - 38);
                    gp.CloseAllFigures(); 
                    
                    Color gradStart = Color.FromArgb(90, primaryColor); 
                    Color gradEnd = Color.FromArgb(5, UiTheme.Surface); 
                    
                    // The gradient runs vertically, from the plot top to the baseline.
                    using (LinearGradientBrush fillBrush = new LinearGradientBrush(new PointF(0, chartY), new PointF(0, panel.Height - 38), gradStart, gradEnd)) 
                    { 
                        g.FillPath(fillBrush, gp); 
                    } 
                } 
                
                using (Pen curvePen = new Pen(UiTheme.Primary, 3f)) 
                { 
                    curvePen.LineJoin = LineJoin.Round; 
                    g.DrawCurve(curvePen, points, 0.4f); 
                } 
            } 

            using (SolidBrush pointBrush = new SolidBrush(UiTheme.Primary)) using (SolidBrush surfaceBrush = new SolidBrush(UiTheme.Surface)) using (Pen ringPen = new Pen(UiTheme.Primary, 2f)) using (Font labelFont = AppFonts.Create(8F, FontStyle.Bold)) using (SolidBrush labelBrush = new SolidBrush(UiTheme.Text)) 
            { 
                for (int i = 0; i < points.Length; i++) 
                { 
                    // Each marker is a ring filled with the surface colour, with a small filled
                    // centre.
                    g.FillEllipse(surfaceBrush, points[i].X - 5, points[i].Y - 5, 10, 10); 
                    g.DrawEllipse(ringPen, points[i].X - 5, points[i].Y - 5, 10, 10); 
                    g.FillEllipse(pointBrush, points[i].X - 2.5f, points[i].Y - 2.5f, 5, 5);
                    string label = chartData[i].Key; 
                    float labelWidth = g.MeasureString(label, labelFont).Width; 
                    g.DrawString(label, labelFont, labelBrush, points[i].X - labelWidth / 2f, panel.Height - 25); 
                    // Amounts of 1000 or more are shortened. 12500 shows as "13k" because N0
                    // rounds.
                    string salesAmount = chartData[i].Value >= 1000f
                        ? string.Format("{0:N0}k", chartData[i].Value / 1000f)
                        : string.Format("{0:N0}", chartData[i].Value);
                    float amountWidth = g.MeasureString(salesAmount, labelFont).Width;
                    // The amount is drawn 20 px above its marker, in the primary colour.
                    g.DrawString(salesAmount, labelFont, pointBrush, points[i].X - amountWidth / 2f, points[i].Y - 20);
                }
            }
        }

        /// <summary>
        /// Reads the company count on the blocking path. A failure shows a dialog and leaves the
        /// card's previous text.
        /// </summary>
        private void UpdateCompanyCountLabel()
        {
            try { NumberOfEmp.Text = dashboardReadService.GetCompanyCount().ToString(); }
            catch (Exception ex) { ShowDashboardError("تعذر تحميل عدد الشركات.", ex); }
        }

        /// <summary>
        /// Reads the employee count on the blocking path, with the same dialog on failure.
        /// </summary>
        private void UpdateEmployeeCountLabel()
        {
            try { EmployeeNumber.Text = dashboardReadService.GetEmployeeCount().ToString(); }
            catch (Exception ex) { ShowDashboardError("تعذر تحميل عدد الموظفين.", ex); }
        }

        internal static string FormatChartAxisAmount(float amount, string currencyDisplay)
        {
            // The invariant culture keeps the thousands separator fixed whatever the UI culture.
            // 2500 becomes "3k" and 750 stays "750".
            string number = amount >= 1000f ? (amount / 1000f).ToString("N0", CultureInfo.InvariantCulture) + "k" : amount.ToString("N0", CultureInfo.InvariantCulture);
            // For example, 750 with the display "EUR" becomes "750 EUR".
            return AppendDashboardCurrency(number, currencyDisplay);
        }

        private static string AppendDashboardCurrency(string number, string currencyDisplay)
        {
            var display = (currencyDisplay ?? string.Empty).Trim();
            // A blank or whitespace currency adds nothing, not even a trailing space.
            return display.Length == 0 ? number : number + " " + display;
        }

        /// <summary>
        /// For example, 1234.5 with the display "EUR" shows as "1,234.50 EUR", with the invariant
        /// group separator.
        /// </summary>
        private void RefreshSalesAmountDisplay()
        {
            // With no loaded total the card keeps its current text, for example the dash set when
            // values were cleared.
            if (displayedSalesTotal.HasValue)
                SellsNumber.Text = AppendDashboardCurrency(displayedSalesTotal.Value.ToString("N2", CultureInfo.InvariantCulture), dashboardCurrencyDisplay);
        }

        /// <summary>
        /// Reads the currency display text for the current user and role. If the session and form
        /// are still the same when it answers, the text is stored and the sales card and chart are
        /// repainted. A failure clears the suffix; a cancellation changes nothing.
        /// </summary>
        private async Task LoadDashboardCurrencyAsync()
        {
            // The session revision and the context are captured before the await and checked again
            // after it. A currency answer for a previous login is therefore never shown.
            long currencySessionRevision = SessionContext.CurrentSessionRevision;
            // The actor is built from the session before the await, so the request carries the
            // user who started it.
            var actor = new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };
            try
            {
                // The form-wide token is passed, so closing or rejecting the form cancels this
                // read.
                var snapshot = await currencyReadService.GetSystemCurrencySnapshotAsync(
                    actor,
                    currencyLoadCancellation.Token);
                if (this.IsDisposed
                    || this.Disposing
                    || currencyLoadCancellation.IsCancellationRequested
                    || currencySessionRevision != SessionContext.CurrentSessionRevision
                    || !DashboardContextCurrent)
                    return;
                // The currency suffix is stored and the sales card is redrawn. Invalidate(true)
                // also repaints the chart, whose axis labels include the suffix.
                dashboardCurrencyDisplay = snapshot.DisplayText;
                RefreshSalesAmountDisplay();
                Invalidate(true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // The same checks as on success guard the failure path, so an error from an old
                // session does not clear the suffix of the current one. A cancellation, caught
                // above, is ignored with no change.
                if (this.IsDisposed
                    || this.Disposing
                    || currencyLoadCancellation.IsCancellationRequested
                    || currencySessionRevision != SessionContext.CurrentSessionRevision
                    || !DashboardContextCurrent)
                    return;
                // When the currency read fails, the figures are shown without a suffix instead of
                // being hidden.
                dashboardCurrencyDisplay = string.Empty;
                RefreshSalesAmountDisplay();
                Invalidate(true);
            }
        }

        /// <summary>
        /// Both cancellations run before the base handler.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Pending reads are cancelled on close, so late replies are dropped before the form is
            // disposed.
            CancelDashboardRead();
            CancelDashboardCurrencyRead();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Reads the total for the selected cashier on the blocking path. On success the total is
        /// stored and redisplayed with the current suffix.
        /// </summary>
        private void UpdateSalesTotalLabel()
        {
            try
            {
                decimal totalSales = dashboardReadService.GetSalesTotal(SelectedCashierName());
                displayedSalesTotal = totalSales;
                RefreshSalesAmountDisplay();
            }
            catch (Exception ex) { ShowDashboardError("تعذر تحميل إجمالي المبيعات.", ex); }
        }

        /// <summary>
        /// Loads customers on the blocking path into the same table shape as
        /// BindDashboardCustomers. A failure leaves the previous grid and shows a dialog.
        /// </summary>
        private void LoadCustomerBillData()
        {
            try
            {
                DataTable dt = CreateCustomerSummaryTable();
                foreach (DashboardCustomerSummary source in dashboardReadService.GetCustomerSummaries(SelectedCashierName()))
                {
                    var displayedCustomerId = (source.CustomerId ?? string.Empty).Replace("★", string.Empty).Trim();
                    if (source.TotalSpent >= 15000)
                        displayedCustomerId += " ★";

                    dt.Rows.Add(
                        displayedCustomerId,
                        source.CustomerName,
                        source.CustomerAddress,
                        source.PhoneNumber,
                        source.TotalSpent,
                        source.InvoiceDate.HasValue ? (object)source.InvoiceDate.Value : DBNull.Value,
                        source.EmployeeName);
                }
                CustomerGV.DataSource = dt;
                SetCustomerColumnWidths();
            }
            catch (Exception ex)
            {
                ShowDashboardError("تعذر تحميل سجل العملاء.", ex);
            }
        }

        /// <summary>
        /// The column names here are the keys used by SetColumnHeader, SetCustomerColumnWidths and
        /// PopulateCustomerFields, so renaming one means changing all of them.
        /// </summary>
        private static DataTable CreateCustomerSummaryTable()
        {
            var dt = new DataTable();
            dt.Columns.Add("CustomerId", typeof(string));
            dt.Columns.Add("CustomerName", typeof(string));
            dt.Columns.Add("CustomerAddress", typeof(string));
            dt.Columns.Add("PhoneNumber", typeof(string));
            dt.Columns.Add("TotalSpent", typeof(decimal));
            dt.Columns.Add("InvoiceDate", typeof(DateTime));
            dt.Columns.Add("EmployeeName", typeof(string));
            return dt;
        }

        /// <summary>
        /// Each width is set only when its column exists; with no columns the method returns at
        /// once.
        /// </summary>
        private void SetCustomerColumnWidths()
        {
            if (CustomerGV.Columns.Count == 0) return;

            if (CustomerGV.Columns["CustomerId"] != null) CustomerGV.Columns["CustomerId"].Width = 100;
            if (CustomerGV.Columns["CustomerName"] != null) CustomerGV.Columns["CustomerName"].Width = 150;
            if (CustomerGV.Columns["CustomerAddress"] != null) CustomerGV.Columns["CustomerAddress"].Width = 150;
            if (CustomerGV.Columns["PhoneNumber"] != null) CustomerGV.Columns["PhoneNumber"].Width = 110;
            if (CustomerGV.Columns["TotalSpent"] != null) CustomerGV.Columns["TotalSpent"].Width = 100;
            if (CustomerGV.Columns["InvoiceDate"] != null) CustomerGV.Columns["InvoiceDate"].Width = 130;
            if (CustomerGV.Columns["EmployeeName"] != null) CustomerGV.Columns["EmployeeName"].Width = 150;
        }

        /// <summary>
        /// Both overloads forward the clicked row. The designer wires CellMouseClick to the
        /// overload that takes mouse-event arguments.
        /// </summary>
        private void CustomerGV_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            PopulateCustomerFields(e.RowIndex);
        }

        private void CustomerGV_CellContentClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            PopulateCustomerFields(e.RowIndex);
        }

        /// <summary>
        /// Without a current row there is nothing to show, and the summary boxes keep their text.
        /// </summary>
        private void CustomerGV_SelectionChanged(object sender, EventArgs e)
        {
            if (CustomerGV.CurrentRow != null)
            {
                PopulateCustomerFields(CustomerGV.CurrentRow.Index);
            }
        }

        /// <summary>
        /// Fills the read-only summary boxes from a grid row after checking the session.
        /// </summary>
        private void PopulateCustomerFields(int rowIndex)
        {
            if (!this.DashboardContextCurrent) { RejectDashboardContext(); return; }
            try
            {
                // Header clicks give row index −1 and are ignored here.
                if (rowIndex >= 0 && rowIndex < CustomerGV.Rows.Count)
                {
                    DataGridViewRow row = CustomerGV.Rows[rowIndex];

                    // Rows without an invoice id leave the previous summary in place. The star
                    // marker is removed so that the stored id matches the source value.
                    if (row.Cells["CustomerId"].Value != null)
                    {
                        selectedCustomerId = row.Cells["CustomerId"].Value.ToString().Replace("★", "").Trim();
                        txtCustomerName.Text = row.Cells["CustomerName"].Value?.ToString() ?? "";
                        txtCustomerAddress.Text = row.Cells["CustomerAddress"].Value?.ToString() ?? "";
                        txtPhoneNumber.Text = row.Cells["PhoneNumber"].Value?.ToString() ?? "";
                        // The total is shown through the cell value's own ToString, which formats
                        // the decimal in the current culture.
                        txtTotalSpent.Text = row.Cells["TotalSpent"].Value?.ToString() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                ShowDashboardError("تعذر عرض ملخص العميل المحدد.", ex);
            }
        }

        /// <summary>
        /// Empties the summary boxes and the stored id, so no customer from a previous load stays
        /// shown.
        /// </summary>
        private void ClearInputFields()
        {
            selectedCustomerId = "";
            txtCustomerName.Clear();
            txtCustomerAddress.Clear();
            txtPhoneNumber.Clear();
            txtTotalSpent.Clear();
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            ExplainReadOnlyCustomerSummary();
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            ExplainReadOnlyCustomerSummary();
        }

        /// <summary>
        /// Both hidden buttons lead here. After the session check, it only shows an information
        /// message.
        /// </summary>
        private void ExplainReadOnlyCustomerSummary()
        {
            if (!this.DashboardContextCurrent) { RejectDashboardContext(); return; }
            AppNotifications.Show(
                "ملخص العميل وسجل المبيعات للعرض فقط؛ لا يمكن تعديل الإجماليات أو حذفها من لوحة التحكم.\n\n"
                + "تتم التصحيحات المالية عبر مرتجع أو إشعار دائن معتمد، وليس بتعديل التاريخ.",
                "سجل مبيعات محمي",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Logs the exception under the "Dashboard" category and shows a warning that includes the
        /// returned support code. The message and its template both pass through Present before
        /// formatting.
        /// </summary>
        private void ShowDashboardError(string userMessage, Exception exception)
        {
            var supportCode = AppDiagnostics.Log("Dashboard", exception);
            AppNotifications.Show(
                UiLanguageCatalog.Format(presentationLeftToRight,
                    Present("{0}\n\nرمز الدعم: {1}"), Present(userMessage), supportCode),
                Present("لوحة التحكم"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        private void SellsNumberPanel_Paint(object sender, PaintEventArgs e)
        {

        }

        private void SellsNumber_Click(object sender, EventArgs e)
        {

        }

        private void btnPrint_Click(object sender, EventArgs e)
        {
            // In analysis view the button opens the preview. In the customer view it only explains
            // that reprinting is not done from here.
            if (financialReadService != null && !showFinancialCustomers) { PreviewFinancialRead(); return; }
            // Outside analysis view, the session is checked before the message is shown.
            if (!this.DashboardContextCurrent) { RejectDashboardContext(); return; }
            AppNotifications.Show(
                "سجل العملاء يعرض إجماليات تاريخية، وليس فاتورة محددة قابلة لإعادة الطباعة.\n\n"
                + "يمكن إعادة طباعة الفاتورة التجارية فقط من سجل فواتير يعتمد رقم الفاتورة ولقطتها المعتمدة.",
                "إعادة طباعة آمنة",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Raises the filter label and combo above the other controls, then fills the list.
        /// </summary>
        private void InitializeCashierFilter()
        {
            lblCashierFilter.BringToFront();
            cmbCashierFilter.BringToFront();
            LoadCashiersIntoSelector();
        }

        /// <summary>
        /// This is the blocking counterpart of BindDashboardCashiers and builds the same parallel
        /// lists.
        /// </summary>
        private void LoadCashiersIntoSelector()
        {
            isLoadingCashierFilter = true;
            try
            {
                IReadOnlyList<string> cashierUsernames = dashboardReadService.GetCashierNames();
                if (cashierUsernames == null) cashierUsernames = Array.Empty<string>();
                // The list is cleared only after the read returns, so a failed read leaves the
                // previous items in place.
                cmbCashierFilter.Items.Clear();
                cmbCashierFilter.Items.Add(Present("جميع الكاشيرين"));
                cashierNames.Clear();
                cashierNames.Add(string.Empty);
                foreach (var cashierUsername in cashierUsernames)
                {
                    if (!string.IsNullOrWhiteSpace(cashierUsername))
                    {
                        cmbCashierFilter.Items.Add(cashierUsername);
                        cashierNames.Add(cashierUsername);
                    }
                }
                cmbCashierFilter.SelectedIndex = 0;
            }
            catch (Exception ex) { ShowDashboardError("تعذر تحميل قائمة الكاشيرين.", ex); }
            finally { isLoadingCashierFilter = false; }
        }

        /// <summary>
        /// Maps the combo selection to a cashier name through the parallel cashierNames list.
        /// </summary>
        private string SelectedCashierName()
        {
            int selectedIndex = cmbCashierFilter == null ? -1 : cmbCashierFilter.SelectedIndex;
            // Index 0 is the "all cashiers" entry and maps to an empty name. So do an out-of-range
            // index and no selection.
            return selectedIndex <= 0 || selectedIndex >= cashierNames.Count
                ? string.Empty
                : cashierNames[selectedIndex];
        }

        /// <summary>
        /// The designer wires this handler through a lambda that passes EventArgs.Empty.
        /// </summary>
        private async void CmbCashierFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Changes made while the list is being filled, or before the window exists, are
            // ignored so that a bind does not start reloads.
            if (isLoadingCashierFilter || !IsHandleCreated) return;
            // The async path reloads everything for the new cashier and keeps the existing cashier
            // list.
            if (dashboardAsyncRead != null) { await ReloadDashboardAsync(false); return; }
            UpdateSalesTotalLabel();
            LoadCustomerBillData();
            FetchChartData();
            chartPanel.Invalidate();
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the designer controls. SetupDashboardLayout later replaces most of the sizes,
        /// fonts and positions set here.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            this.chartPanel = new System.Windows.Forms.Panel();
            this.lblCashierFilter = new System.Windows.Forms.Label();
            this.cmbCashierFilter = new AntdUI.Select();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label8 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.button2 = new AntdUI.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.label9 = new System.Windows.Forms.Label();
            this.panel3 = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.EmployeePanel = new System.Windows.Forms.Panel();
            this.label4 = new System.Windows.Forms.Label();
            this.EmployeeNumberPanel = new System.Windows.Forms.Panel();
            this.EmployeeNumber = new System.Windows.Forms.Label();
            this.NumberOfEmp = new System.Windows.Forms.Label();
            this.CompanyNumberPanel = new System.Windows.Forms.Panel();
            this.CompanyPanel = new System.Windows.Forms.Panel();
            this.label5 = new System.Windows.Forms.Label();
            this.SellsNumberPanel = new System.Windows.Forms.Panel();
            this.SellsNumber = new System.Windows.Forms.Label();
            this.SellsPanel = new System.Windows.Forms.Panel();
            this.label6 = new System.Windows.Forms.Label();
            this.CustomerGV = new System.Windows.Forms.DataGridView();
            this.lblCustomerName = new System.Windows.Forms.Label();
            this.txtCustomerName = new System.Windows.Forms.TextBox();
            this.lblPhoneNumber = new System.Windows.Forms.Label();
            this.txtPhoneNumber = new System.Windows.Forms.TextBox();
            this.lblCustomerAddress = new System.Windows.Forms.Label();
            this.txtCustomerAddress = new System.Windows.Forms.TextBox();
            this.lblTotalSpent = new System.Windows.Forms.Label();
            this.txtTotalSpent = new System.Windows.Forms.TextBox();
            this.btnEdit = new AntdUI.Button();
            this.btnDelete = new AntdUI.Button();
            this.btnPrint = new AntdUI.Button();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.EmployeePanel.SuspendLayout();
            this.EmployeeNumberPanel.SuspendLayout();
            this.CompanyNumberPanel.SuspendLayout();
            this.CompanyPanel.SuspendLayout();
            this.SellsNumberPanel.SuspendLayout();
            this.SellsPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.CustomerGV)).BeginInit();
            this.SuspendLayout();
            // 
            // chartPanel
            // 
            this.chartPanel.Location = new System.Drawing.Point(0, 0);
            this.chartPanel.Name = "chartPanel";
            this.chartPanel.Size = new System.Drawing.Size(200, 100);
            this.chartPanel.TabIndex = 62;
            // 
            // lblCashierFilter
            // 
            this.lblCashierFilter.AutoSize = true;
            this.lblCashierFilter.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            this.lblCashierFilter.ForeColor = System.Drawing.Color.FromArgb(100, 110, 120);
            this.lblCashierFilter.Location = new System.Drawing.Point(1491, 238);
            this.lblCashierFilter.Name = "lblCashierFilter";
            this.lblCashierFilter.Size = new System.Drawing.Size(56, 21);
            this.lblCashierFilter.TabIndex = 60;
            this.lblCashierFilter.Text = "الكاشير";
            // 
            // cmbCashierFilter
            // 
            this.cmbCashierFilter.Font = AppFonts.Create(10F);
            this.cmbCashierFilter.List = true;
            this.cmbCashierFilter.Location = new System.Drawing.Point(1332, 274);
            this.cmbCashierFilter.Name = "cmbCashierFilter";
            this.cmbCashierFilter.Size = new System.Drawing.Size(220, 44);
            this.cmbCashierFilter.TabIndex = 61;
            this.cmbCashierFilter.SelectedIndexChanged += (System.Object sender, AntdUI.IntEventArgs e) => { this.CmbCashierFilter_SelectedIndexChanged(sender, System.EventArgs.Empty); };
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb(33, 105, 92);
            this.panel1.Controls.Add(this.label8);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1942, 100);
            this.panel1.TabIndex = 1;
            // 
            // label8
            // 
            this.label8.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label8.AutoSize = true;
            this.label8.Font = new System.Drawing.Font("Microsoft Tai Le", 19.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label8.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label8.Location = new System.Drawing.Point(1888, 9);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(42, 43);
            this.label8.TabIndex = 4;
            this.label8.Text = "×";
            this.label8.Click += new System.EventHandler(this.label8_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label2.Location = new System.Drawing.Point(672, 54);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(98, 25);
            this.label2.TabIndex = 3;
            this.label2.Text = "لوحة التحكم";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label1.Location = new System.Drawing.Point(564, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(214, 36);
            this.label1.TabIndex = 2;
            this.label1.Text = "نظام إدارة الصيدلية";
            // 
            // button2
            // 
            this.button2.BackColor = System.Drawing.Color.FromArgb(33, 105, 92);
            this.button2.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button2.ForeColor = System.Drawing.Color.White;
            this.button2.Location = new System.Drawing.Point(667, 780);
            this.button2.MinimumSize = new System.Drawing.Size(104, 0);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(129, 53);
            this.button2.TabIndex = 18;
            this.button2.Text = "رجوع";
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.FromArgb(33, 105, 92);
            this.panel2.Controls.Add(this.label9);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 863);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(1942, 32);
            this.panel2.TabIndex = 27;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("Segoe UI Symbol", 10.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label9.Location = new System.Drawing.Point(636, 4);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(0, 25);
            this.label9.TabIndex = 5;
            // 
            // panel3
            // 
            this.panel3.BackColor = System.Drawing.Color.FromArgb(56, 142, 125);
            this.panel3.Controls.Add(this.label3);
            this.panel3.Font = new System.Drawing.Font("Microsoft Sans Serif", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.panel3.Location = new System.Drawing.Point(48, 311);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(1882, 68);
            this.panel3.TabIndex = 28;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft New Tai Lue", 22.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label3.Location = new System.Drawing.Point(552, 12);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(213, 48);
            this.label3.TabIndex = 5;
            this.label3.Text = "ملخص المبيعات";
            // 
            // EmployeePanel
            // 
            this.EmployeePanel.BackColor = System.Drawing.Color.FromArgb(46, 124, 110);
            this.EmployeePanel.Controls.Add(this.label4);
            this.EmployeePanel.Location = new System.Drawing.Point(0, 134);
            this.EmployeePanel.Name = "EmployeePanel";
            this.EmployeePanel.Size = new System.Drawing.Size(286, 50);
            this.EmployeePanel.TabIndex = 35;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.BackColor = System.Drawing.Color.FromArgb(46, 124, 110);
            this.label4.Font = new System.Drawing.Font("Segoe UI Semibold", 13.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label4.Location = new System.Drawing.Point(80, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(111, 31);
            this.label4.TabIndex = 6;
            this.label4.Text = "الموظفون";
            // 
            // EmployeeNumberPanel
            // 
            this.EmployeeNumberPanel.BackColor = System.Drawing.Color.FromArgb(232, 243, 238);
            this.EmployeeNumberPanel.Controls.Add(this.EmployeeNumber);
            this.EmployeeNumberPanel.Controls.Add(this.EmployeePanel);
            this.EmployeeNumberPanel.Location = new System.Drawing.Point(151, 118);
            this.EmployeeNumberPanel.Name = "EmployeeNumberPanel";
            this.EmployeeNumberPanel.Size = new System.Drawing.Size(286, 184);
            this.EmployeeNumberPanel.TabIndex = 36;
            // 
            // EmployeeNumber
            // 
            this.EmployeeNumber.BackColor = System.Drawing.Color.FromArgb(232, 243, 238);
            this.EmployeeNumber.Font = new System.Drawing.Font("Segoe UI", 22.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.EmployeeNumber.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            this.EmployeeNumber.Location = new System.Drawing.Point(20, 33);
            this.EmployeeNumber.Name = "EmployeeNumber";
            this.EmployeeNumber.Size = new System.Drawing.Size(237, 54);
            this.EmployeeNumber.TabIndex = 36;
            this.EmployeeNumber.Text = "11";
            this.EmployeeNumber.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // NumberOfEmp
            // 
            this.NumberOfEmp.BackColor = System.Drawing.Color.FromArgb(232, 243, 238);
            this.NumberOfEmp.Font = new System.Drawing.Font("Segoe UI", 22.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NumberOfEmp.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            this.NumberOfEmp.Location = new System.Drawing.Point(22, 33);
            this.NumberOfEmp.Name = "NumberOfEmp";
            this.NumberOfEmp.Size = new System.Drawing.Size(237, 54);
            this.NumberOfEmp.TabIndex = 7;
            this.NumberOfEmp.Text = "11";
            this.NumberOfEmp.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // CompanyNumberPanel
            // 
            this.CompanyNumberPanel.BackColor = System.Drawing.Color.FromArgb(232, 243, 238);
            this.CompanyNumberPanel.Controls.Add(this.NumberOfEmp);
            this.CompanyNumberPanel.Controls.Add(this.CompanyPanel);
            this.CompanyNumberPanel.Location = new System.Drawing.Point(588, 118);
            this.CompanyNumberPanel.Name = "CompanyNumberPanel";
            this.CompanyNumberPanel.Size = new System.Drawing.Size(286, 184);
            this.CompanyNumberPanel.TabIndex = 37;
            // 
            // CompanyPanel
            // 
            this.CompanyPanel.BackColor = System.Drawing.Color.FromArgb(56, 142, 125);
            this.CompanyPanel.Controls.Add(this.label5);
            this.CompanyPanel.Location = new System.Drawing.Point(0, 134);
            this.CompanyPanel.Name = "CompanyPanel";
            this.CompanyPanel.Size = new System.Drawing.Size(286, 50);
            this.CompanyPanel.TabIndex = 35;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.BackColor = System.Drawing.Color.FromArgb(56, 142, 125);
            this.label5.Font = new System.Drawing.Font("Segoe UI Semibold", 13.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label5.Location = new System.Drawing.Point(78, 9);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(92, 31);
            this.label5.TabIndex = 7;
            this.label5.Text = "الشركات";
            // 
            // SellsNumberPanel
            // 
            this.SellsNumberPanel.BackColor = System.Drawing.Color.FromArgb(220, 237, 230);
            this.SellsNumberPanel.Controls.Add(this.SellsNumber);
            this.SellsNumberPanel.Controls.Add(this.SellsPanel);
            this.SellsNumberPanel.Location = new System.Drawing.Point(1025, 118);
            this.SellsNumberPanel.Name = "SellsNumberPanel";
            this.SellsNumberPanel.Size = new System.Drawing.Size(286, 184);
            this.SellsNumberPanel.TabIndex = 38;
            this.SellsNumberPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.SellsNumberPanel_Paint);
            // 
            // SellsNumber
            // 
            this.SellsNumber.BackColor = System.Drawing.Color.FromArgb(220, 237, 230);
            this.SellsNumber.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SellsNumber.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            this.SellsNumber.Location = new System.Drawing.Point(15, 33);
            this.SellsNumber.Name = "SellsNumber";
            this.SellsNumber.Size = new System.Drawing.Size(255, 54);
            this.SellsNumber.TabIndex = 37;
            this.SellsNumber.Text = "11";
            this.SellsNumber.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // SellsPanel
            // 
            this.SellsPanel.BackColor = System.Drawing.Color.FromArgb(33, 105, 92);
            this.SellsPanel.Controls.Add(this.label6);
            this.SellsPanel.Location = new System.Drawing.Point(0, 134);
            this.SellsPanel.Name = "SellsPanel";
            this.SellsPanel.Size = new System.Drawing.Size(286, 50);
            this.SellsPanel.TabIndex = 35;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.BackColor = System.Drawing.Color.FromArgb(33, 105, 92);
            this.label6.Font = new System.Drawing.Font("Segoe UI Semibold", 13.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label6.Location = new System.Drawing.Point(116, 9);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(97, 31);
            this.label6.TabIndex = 8;
            this.label6.Text = "المبيعات";
            // 
            // CustomerGV
            // 
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.White;
            this.CustomerGV.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.Color.FromArgb(33, 105, 92);
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.Color.White;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.Color.FromArgb(56, 142, 125);
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.CustomerGV.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.CustomerGV.ColumnHeadersHeight = 30;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.Color.White;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.Color.Black;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.Color.FromArgb(212, 235, 224);
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.CustomerGV.DefaultCellStyle = dataGridViewCellStyle3;
            this.CustomerGV.GridColor = System.Drawing.Color.FromArgb(197, 217, 208);
            this.CustomerGV.Location = new System.Drawing.Point(48, 395);
            this.CustomerGV.Name = "CustomerGV";
            this.CustomerGV.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.CustomerGV.RowHeadersVisible = false;
            this.CustomerGV.RowHeadersWidth = 51;
            this.CustomerGV.RowTemplate.Height = 24;
            this.CustomerGV.Size = new System.Drawing.Size(1100, 280);
            this.CustomerGV.TabIndex = 48;
            this.CustomerGV.CellMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.CustomerGV_CellContentClick);
            // 
            // lblCustomerName
            // 
            this.lblCustomerName.AutoSize = true;
            this.lblCustomerName.Location = new System.Drawing.Point(48, 690);
            this.lblCustomerName.Name = "lblCustomerName";
            this.lblCustomerName.Size = new System.Drawing.Size(56, 16);
            this.lblCustomerName.TabIndex = 49;
            this.lblCustomerName.Text = "اسم العميل";
            // 
            // txtCustomerName
            // 
            this.txtCustomerName.Location = new System.Drawing.Point(48, 715);
            this.txtCustomerName.Name = "txtCustomerName";
            this.txtCustomerName.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.txtCustomerName.Size = new System.Drawing.Size(200, 22);
            this.txtCustomerName.TabIndex = 50;
            this.txtCustomerName.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lblPhoneNumber
            // 
            this.lblPhoneNumber.AutoSize = true;
            this.lblPhoneNumber.Location = new System.Drawing.Point(270, 690);
            this.lblPhoneNumber.Name = "lblPhoneNumber";
            this.lblPhoneNumber.Size = new System.Drawing.Size(58, 16);
            this.lblPhoneNumber.TabIndex = 51;
            this.lblPhoneNumber.Text = "رقم الهاتف";
            // 
            // txtPhoneNumber
            // 
            this.txtPhoneNumber.Location = new System.Drawing.Point(270, 715);
            this.txtPhoneNumber.Name = "txtPhoneNumber";
            this.txtPhoneNumber.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.txtPhoneNumber.Size = new System.Drawing.Size(200, 22);
            this.txtPhoneNumber.TabIndex = 52;
            this.txtPhoneNumber.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lblCustomerAddress
            // 
            this.lblCustomerAddress.AutoSize = true;
            this.lblCustomerAddress.Location = new System.Drawing.Point(490, 690);
            this.lblCustomerAddress.Name = "lblCustomerAddress";
            this.lblCustomerAddress.Size = new System.Drawing.Size(39, 16);
            this.lblCustomerAddress.TabIndex = 53;
            this.lblCustomerAddress.Text = "العنوان";
            // 
            // txtCustomerAddress
            // 
            this.txtCustomerAddress.Location = new System.Drawing.Point(490, 715);
            this.txtCustomerAddress.Name = "txtCustomerAddress";
            this.txtCustomerAddress.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.txtCustomerAddress.Size = new System.Drawing.Size(200, 22);
            this.txtCustomerAddress.TabIndex = 54;
            this.txtCustomerAddress.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lblTotalSpent
            // 
            this.lblTotalSpent.AutoSize = true;
            this.lblTotalSpent.Location = new System.Drawing.Point(710, 690);
            this.lblTotalSpent.Name = "lblTotalSpent";
            this.lblTotalSpent.Size = new System.Drawing.Size(49, 16);
            this.lblTotalSpent.TabIndex = 55;
            this.lblTotalSpent.Text = "الإجمالي";
            // 
            // txtTotalSpent
            // 
            this.txtTotalSpent.Location = new System.Drawing.Point(710, 715);
            this.txtTotalSpent.Name = "txtTotalSpent";
            this.txtTotalSpent.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.txtTotalSpent.Size = new System.Drawing.Size(150, 22);
            this.txtTotalSpent.TabIndex = 56;
            this.txtTotalSpent.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // btnEdit
            // 
            this.btnEdit.Location = new System.Drawing.Point(890, 705);
            this.btnEdit.MinimumSize = new System.Drawing.Size(104, 0);
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new System.Drawing.Size(118, 36);
            this.btnEdit.TabIndex = 57;
            this.btnEdit.Text = "تعديل";
            this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.Location = new System.Drawing.Point(1030, 705);
            this.btnDelete.MinimumSize = new System.Drawing.Size(104, 0);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(118, 36);
            this.btnDelete.TabIndex = 58;
            this.btnDelete.Text = "حذف";
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // btnPrint
            // 
            this.btnPrint.Location = new System.Drawing.Point(1170, 705);
            this.btnPrint.MinimumSize = new System.Drawing.Size(104, 0);
            this.btnPrint.Name = "btnPrint";
            this.btnPrint.Size = new System.Drawing.Size(118, 36);
            this.btnPrint.TabIndex = 59;
            this.btnPrint.Text = "إرشاد الطباعة";
            this.btnPrint.Click += new System.EventHandler(this.btnPrint_Click);
            // 
            // Dashboard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1942, 895);
            this.Controls.Add(this.lblCashierFilter);
            this.Controls.Add(this.cmbCashierFilter);
            this.Controls.Add(this.btnPrint);
            this.Controls.Add(this.btnDelete);
            this.Controls.Add(this.btnEdit);
            this.Controls.Add(this.txtTotalSpent);
            this.Controls.Add(this.lblTotalSpent);
            this.Controls.Add(this.txtCustomerAddress);
            this.Controls.Add(this.lblCustomerAddress);
            this.Controls.Add(this.txtPhoneNumber);
            this.Controls.Add(this.lblPhoneNumber);
            this.Controls.Add(this.txtCustomerName);
            this.Controls.Add(this.lblCustomerName);
            this.Controls.Add(this.CustomerGV);
            this.Controls.Add(this.SellsNumberPanel);
            this.Controls.Add(this.CompanyNumberPanel);
            this.Controls.Add(this.EmployeeNumberPanel);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.chartPanel);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MinimumSize = new System.Drawing.Size(960, 640);
            this.Name = "Dashboard";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "لوحة التحكم";
            this.Load += new System.EventHandler(this.Dashboard_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.EmployeePanel.ResumeLayout(false);
            this.EmployeePanel.PerformLayout();
            this.EmployeeNumberPanel.ResumeLayout(false);
            this.CompanyNumberPanel.ResumeLayout(false);
            this.CompanyPanel.ResumeLayout(false);
            this.CompanyPanel.PerformLayout();
            this.SellsNumberPanel.ResumeLayout(false);
            this.SellsPanel.ResumeLayout(false);
            this.SellsPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.CustomerGV)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private Panel panel1;
        private Label label8;
        private Label label2;
        private Label label1;
        private Antd.Button button2;
        private Panel panel2;
        private Label label9;
        private Panel panel3;
        private Label label3;
        private Panel EmployeePanel;
        private Label label4;
        private Panel EmployeeNumberPanel;
        /// <summary>
        /// This label sits inside CompanyNumberPanel and shows the company count.
        /// </summary>
        private Label NumberOfEmp;
        private Panel CompanyNumberPanel;
        private Panel CompanyPanel;
        private Label label5;
        private Panel SellsNumberPanel;
        private Panel SellsPanel;
        private Label label6;
        private Label EmployeeNumber;
        private Label SellsNumber;
        private DataGridView CustomerGV;
        private Label lblCustomerName;
        private TextBox txtCustomerName;
        private Label lblPhoneNumber;
        private TextBox txtPhoneNumber;
        private Label lblCustomerAddress;
        private TextBox txtCustomerAddress;
        private Label lblTotalSpent;
        private TextBox txtTotalSpent;
        private Antd.Button btnEdit;
        private Antd.Button btnDelete;
        private Antd.Button btnPrint;
        private Panel chartPanel;
        private Label lblCashierFilter;
        private Antd.Select cmbCashierFilter;
        /// <summary>
        /// Only InitializeFinancialRead sets this. Every financial branch tests it to choose
        /// between the financial and the cashier-based views.
        /// </summary>
        private PharmacyManagement.Application.IDashboardFinancialReadService financialReadService;
        /// <summary>
        /// This control and the others down to financialGrid are created by
        /// InitializeFinancialRead.
        /// </summary>
        private System.Windows.Forms.Panel financialFilters;
        private System.Windows.Forms.ComboBox financialMode;
        private System.Windows.Forms.ComboBox financialPerson;
        private System.Windows.Forms.ComboBox financialCurrency;
        private System.Windows.Forms.Label financialModeLabel;
        private System.Windows.Forms.Label financialPersonLabel;
        private System.Windows.Forms.Label financialCurrencyLabel;
        private System.Windows.Forms.Button financialCustomers;
        private System.Windows.Forms.DataGridView financialGrid;
        /// <summary>
        /// This is raised while the financial combos are filled, so their change handlers do not
        /// re-render.
        /// </summary>
        private bool bindingFinancialFilters;
        /// <summary>
        /// The financial customers button toggles this between the analysis grid and the customer
        /// list.
        /// </summary>
        private bool showFinancialCustomers;
        /// <summary>
        /// This stays false until a financial read has bound its facts and filters.
        /// RenderFinancialFacts does nothing while it is false.
        /// </summary>
        private bool financialReadReady;

        /// <summary>
        /// Unlike Present, this picks between two literal texts and does no catalogue lookup.
        /// </summary>
        private string FinancialText(string ar, string en) => presentationLeftToRight ? en : ar;
        /// <summary>
        /// Any selection other than index 1, including none, counts as seller attribution.
        /// </summary>
        private DashboardAttributionMode FinancialMode => financialMode.SelectedIndex == 1 ? DashboardAttributionMode.MovementOperator : DashboardAttributionMode.SellerPerformance;
        /// <summary>
        /// Index 0, no selection and an index past the list all map to an empty name, which means
        /// everyone.
        /// </summary>
        private string FinancialPerson => financialPerson.SelectedIndex <= 0 || financialPerson.SelectedIndex >= financialPeople.Count ? string.Empty : financialPeople[financialPerson.SelectedIndex];
        /// <summary>
        /// This is null when no currency is selected. The chart and card then show nothing.
        /// </summary>
        private string FinancialCurrency => financialCurrency.SelectedItem as string;

        /// <summary>
        /// Builds the filter bar and the analysis grid, wires their handlers, fills the mode list,
        /// and runs a layout pass so LayoutFinancialRead places the new controls.
        /// </summary>
        private void InitializeFinancialRead(IDashboardFinancialReadService service)
        {
            financialReadService = service ?? throw new ArgumentNullException(nameof(service));
            financialFilters = new Panel { BackColor = UiTheme.Surface };
            financialMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            financialPerson = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            financialCurrency = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            financialModeLabel = new Label(); financialPersonLabel = new Label(); financialCurrencyLabel = new Label();
            financialCustomers = new Button { FlatStyle = FlatStyle.Flat };
            // Columns come from the bound table each time, so the display-language column names
            // appear without extra code.
            financialGrid = new DataGridView { ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoGenerateColumns = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, BorderStyle = BorderStyle.None, BackgroundColor = UiTheme.Surface, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, ScrollBars = ScrollBars.Both };
            UiTheme.ApplyTo(financialGrid); UiTheme.ApplyComboBoxQuality(financialMode); UiTheme.ApplyComboBoxQuality(financialPerson);
            UiTheme.ApplyComboBoxQuality(financialCurrency);
            financialFilters.Controls.AddRange(new Control[] { financialModeLabel, financialMode, financialPersonLabel, financialPerson, financialCurrencyLabel, financialCurrency, financialCustomers });
            // Both are added to the viewport so they scroll with the rest of the content.
            dashboardViewport.Controls.Add(financialFilters); dashboardViewport.Controls.Add(financialGrid);
            // The people list depends on the mode, so a mode change rebinds it before rendering.
            financialMode.SelectedIndexChanged += (sender, args) => { if (bindingFinancialFilters) return; BindFinancialPeople(); RenderFinancialFacts(); };
            financialPerson.SelectedIndexChanged += (sender, args) => { if (!bindingFinancialFilters) RenderFinancialFacts(); };
            financialCurrency.SelectedIndexChanged += (sender, args) => { if (!bindingFinancialFilters) RenderFinancialFacts(); };
            // The button switches between the analysis grid and the customer list, so the layout
            // is redone and the data reloaded for the new view.
            financialCustomers.Click += async (sender, args) => { showFinancialCustomers = !showFinancialCustomers; SetupDashboardLayout(); await ReloadDashboardAsync(false); };
            bindingFinancialFilters = true;
            // The two mode items are added under the binding flag, so selecting the first one
            // renders nothing yet.
            try { financialMode.Items.AddRange(new object[]{"أداء البائع", "حركات المنفّذ"}); financialMode.SelectedIndex = 0; }
            finally { bindingFinancialFilters = false; }
            // The layout pass runs LayoutFinancialRead in its finally block, which places the
            // controls just created.
            SetupDashboardLayout();
        }

        /// <summary>
        /// Lays the financial controls over the layout just computed. It is called only from the
        /// finally block of SetupDashboardLayout, after positions have been reset, so each shift
        /// below applies once per pass.
        /// </summary>
        private void LayoutFinancialRead()
        {
            if (financialReadService == null || financialFilters == null) return;
            bool ltr = presentationLeftToRight;
            // Filters sit 22 px above the higher of grid and chart. Both are then pushed down 70
            // px to make room for the 80 px filter bar.
            int top = Math.Min(CustomerGV.Top, chartPanel.Top) - 22;
            const int minimumWidth = 280;
            int width = Math.Max(minimumWidth, dashboardViewport.ClientSize.Width - 40);
            // The bar is 80 px tall with a 20 px margin on each side.
            financialFilters.Bounds = new Rectangle(20, top, width, 80);
            financialFilters.BringToFront();
            financialFilters.RightToLeft = ltr ? RightToLeft.No : RightToLeft.Yes;
            // Replacing items in a ComboBox can raise SelectedIndexChanged, so binding is flagged
            // to stop a re-render, and the selection is restored by index.
            bool oldBind=bindingFinancialFilters; bindingFinancialFilters=true;
            try { int selected=financialMode.SelectedIndex; financialMode.Items[0]=FinancialText("أداء البائع","Seller performance"); financialMode.Items[1]=FinancialText("حركات المنفّذ","Operator movements"); financialMode.SelectedIndex=selected; if(financialPerson.Items.Count>0) financialPerson.Items[0]=FinancialText("الجميع","All people"); }
            finally { bindingFinancialFilters=oldBind; }
            // The person caption follows the mode: original seller in seller mode, movement
            // operator otherwise.
            financialModeLabel.Text=FinancialText("طريقة النسبة","Attribution"); financialPersonLabel.Text=FinancialMode==DashboardAttributionMode.SellerPerformance?FinancialText("البائع الأصلي","Original seller"):FinancialText("منفّذ الحركة","Movement operator");
            financialCurrencyLabel.Text=FinancialText("عملة الرسم والبطاقة","Chart and card currency"); financialCustomers.Text=showFinancialCustomers?FinancialText("عودة للتحليل","Sales analysis"):FinancialText("سجل العملاء","Customers");
            // For example, a 1320 px bar gives comboWidth 220, currency width 190 and person width
            // 1320 − 220 − 190 − 126 − 36 = 748.
            const int gap=12, actionWidth=126; int comboWidth=Math.Max(170,Math.Min(220,(width-3*gap-actionWidth)/3)); int currencyWidth=190; int personWidth=Math.Max(140,width-comboWidth-currencyWidth-actionWidth-3*gap);
            // In LTR the mode, person and currency filters run left to right; in RTL they run from
            // the right edge leftwards.
            int x=ltr?0:width-comboWidth; PlaceFinancialFilter(financialModeLabel,financialMode,x,comboWidth);
            x=ltr?comboWidth+gap:x-gap-personWidth; PlaceFinancialFilter(financialPersonLabel,financialPerson,x,personWidth);
            x=ltr?x+personWidth+gap:x-gap-currencyWidth; PlaceFinancialFilter(financialCurrencyLabel,financialCurrency,x,currencyWidth);
            // The toggle button sits at the far end, right in LTR and left in RTL, level with the
            // inputs.
            financialCustomers.Bounds=new Rectangle(ltr?width-actionWidth:0,28,actionWidth,34);
            // AccessibleName is taken from each control's Text here. The three combos get their
            // caption text on the next line instead.
            foreach(Control filterControl in financialFilters.Controls){filterControl.RightToLeft=ltr?RightToLeft.No:RightToLeft.Yes;filterControl.Font=AppFonts.Create(9.5F);filterControl.ForeColor=UiTheme.Text;filterControl.BackColor=UiTheme.Surface;filterControl.AccessibleName=filterControl.Text;}
            financialMode.AccessibleName=financialModeLabel.Text;financialPerson.AccessibleName=financialPersonLabel.Text;financialCurrency.AccessibleName=financialCurrencyLabel.Text;
            // The filters are disabled in the customer view and after rejection.
            financialMode.Enabled=financialPerson.Enabled=financialCurrency.Enabled=!showFinancialCustomers&&DashboardContextCurrent;
            // The cashier filter and the section title do not apply to the analysis, so they are
            // hidden.
            lblCashierFilter.Visible=cmbCashierFilter.Visible=label3.Visible=false;
            // wasTight is true when the chart ends above the grid, as in the stacked compact
            // layout. Then lower controls are moved down. Otherwise the grid and chart are
            // shortened by the same 70 px, down to 160 and 180 px.
            int move=70;bool wasTight=chartPanel.Bottom<CustomerGV.Top;chartPanel.Top+=move;CustomerGV.Top+=move;if(!wasTight){chartPanel.Height=Math.Max(160,chartPanel.Height-move);CustomerGV.Height=Math.Max(180,CustomerGV.Height-move);}
            // The analysis grid takes exactly the shifted grid bounds. The two grids overlap, and
            // only one of them is shown.
            financialGrid.Bounds=CustomerGV.Bounds;financialGrid.Visible=!showFinancialCustomers;financialGrid.RightToLeft=ltr?RightToLeft.No:RightToLeft.Yes;financialGrid.DefaultCellStyle.BackColor=UiTheme.Surface;financialGrid.DefaultCellStyle.ForeColor=UiTheme.Text;financialGrid.ColumnHeadersDefaultCellStyle.BackColor=UiTheme.Surface;financialGrid.ColumnHeadersDefaultCellStyle.ForeColor=UiTheme.Text;financialGrid.EnableHeadersVisualStyles=false;financialGrid.ColumnHeadersHeight=52;financialGrid.RowTemplate.Height=32;
            CustomerGV.Visible=showFinancialCustomers;
            // The summary fields show only with the customer list. In the stacked layout they also
            // move down by the shift.
            foreach(Control control in new Control[]{lblCustomerName,txtCustomerName,lblPhoneNumber,txtPhoneNumber,lblCustomerAddress,txtCustomerAddress}){control.Visible=showFinancialCustomers;if(wasTight)control.Top+=move;}
            btnPrint.Visible=true;
            // In analysis view, print stays disabled until a read has finished and produced rows.
            btnPrint.Enabled=DashboardContextCurrent&&(showFinancialCustomers||(financialReadReady&&financialGrid.Rows.Count>0));
            btnPrint.Text=showFinancialCustomers?FinancialText("إرشاد الطباعة","Print guidance"):FinancialText("معاينة التحليل","Preview analysis");
            // The total field is hidden in both views.
            lblTotalSpent.Visible=txtTotalSpent.Visible=false;
            // In the stacked layout, the analysis view puts the buttons right under the financial
            // grid, because the summary fields above them are hidden.
            if(wasTight){button2.Top=showFinancialCustomers?button2.Top+move:financialGrid.Bottom+16;if(showFinancialCustomers)btnPrint.Top+=move;else{button2.Width=126;btnPrint.Bounds=new Rectangle(button2.Right+12,button2.Top,126,44);}}
            // The analysis grid is raised only when it is the visible one.
            if(!showFinancialCustomers)financialGrid.BringToFront();
            financialFilters.BringToFront();
            // The sales card's title and subtitle describe net sales in the chosen currency.
            label6.Text=FinancialText("صافي المبيعات دون الضريبة","Net sales excluding tax");
            Label subtitle=SellsNumberPanel.Controls.Find(SellsNumberPanel.Name+"Subtitle",false).FirstOrDefault() as Label;if(subtitle!=null)subtitle.Text=FinancialText("جميع الحركات حتى اليوم، بالعملة المختارة","All movements through today, selected currency");
        }

        /// <summary>
        /// Places a caption at y 0 and its input 28 px lower, both the same width.
        /// </summary>
        private void PlaceFinancialFilter(Label label, Control input, int x, int width)
        {
            label.AutoSize=false;label.Bounds=new Rectangle(x,0,width,25);label.TextAlign=presentationLeftToRight?ContentAlignment.MiddleLeft:ContentAlignment.MiddleRight;
            input.Bounds=new Rectangle(x,28,width,34);
        }

        /// <summary>
        /// Resets the analysis state: not ready, print disabled, no facts and no grid data. With
        /// clearFilters it also empties the people and currency lists.
        /// </summary>
        private void ClearFinancialRead(bool clearFilters = false)
        {
            financialReadReady = false;
            if (financialReadService != null) btnPrint.Enabled = false;
            financialFacts = Array.Empty<DashboardFinancialFact>();
            if (financialGrid != null) financialGrid.DataSource = null;
            if (clearFilters && financialMode != null)
            {
                bool old=bindingFinancialFilters;bindingFinancialFilters=true;
                // Open drop-downs are closed before their items are cleared, so no list stays open
                // over an empty or changing item set.
                try { if(financialPerson.IsHandleCreated)financialPerson.DroppedDown=false; if(financialCurrency.IsHandleCreated)financialCurrency.DroppedDown=false; financialPeople.Clear();financialPerson.Items.Clear();financialCurrency.Items.Clear(); }
                finally { bindingFinancialFilters=old; }
            }
            // The filters and the toggle button are enabled again only while the session is
            // current.
            if(financialMode!=null)financialMode.Enabled=financialPerson.Enabled=financialCurrency.Enabled=financialCustomers.Enabled=DashboardContextCurrent;
        }

        /// <summary>
        /// Rebuilds the people list from the current facts and mode. The previous choice is kept
        /// when it is still present, compared without regard to case.
        /// </summary>
        private void BindFinancialPeople()
        {
            string selected = FinancialPerson; bool old=bindingFinancialFilters;bindingFinancialFilters=true;
            try {
                // In seller mode, facts with an attribution issue are left out of the people list.
                // Names are de-duplicated without regard to case and sorted.
                string[] people = financialFacts.Select(f => FinancialMode == DashboardAttributionMode.SellerPerformance ? (string.IsNullOrEmpty(f.AttributionIssue) ? f.OriginalSeller : null) : f.MovementActor).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToArray();
                // Index 0 of financialPeople is the empty "everyone" entry, matching the combo's
                // first item. A selection that is no longer present falls back to it.
                financialPeople.Clear();financialPeople.Add(string.Empty);financialPeople.AddRange(people);financialPerson.Items.Clear();financialPerson.Items.Add(FinancialText("الجميع","All people"));financialPerson.Items.AddRange(people);int index=financialPeople.FindIndex(n=>string.Equals(n,selected,StringComparison.OrdinalIgnoreCase));financialPerson.SelectedIndex=Math.Max(0,index);
            }
            finally { bindingFinancialFilters=old; }
            // Only the person caption is updated, not the whole filter layout.
            LayoutFinancialLabelsOnly();
        }

        /// <summary>
        /// This applies the same caption rule as LayoutFinancialRead, without moving any control.
        /// </summary>
        private void LayoutFinancialLabelsOnly()=>financialPersonLabel.Text=FinancialMode==DashboardAttributionMode.SellerPerformance?FinancialText("البائع الأصلي","Original seller"):FinancialText("منفّذ الحركة","Movement operator");

        /// <summary>
        /// Runs the financial part of a load: counts first, then all facts through today, then the
        /// people and currency filters, then the customer list when that view is shown, and finally
        /// the rendered analysis. Each awaited reply passes DashboardReplyCurrent before it is
        /// used.
        /// </summary>
        private async Task LoadFinancialReadAsync(bool refresh, int generation, CancellationToken token)
        {
            // Filters are disabled while the read runs, so a change cannot render against facts
            // that are about to be replaced.
            financialMode.Enabled=financialPerson.Enabled=financialCurrency.Enabled=false;
            int companies=await dashboardAsyncRead.GetCompanyCountAsync(token);if(!DashboardReplyCurrent(generation,token))return;NumberOfEmp.Text=companies.ToString();
            int employees=await dashboardAsyncRead.GetEmployeeCountAsync(token);if(!DashboardReplyCurrent(generation,token))return;EmployeeNumber.Text=employees.ToString();
            // The range starts in 1900 and ends at tomorrow's midnight, so it includes every
            // movement through today.
            IReadOnlyList<DashboardFinancialFact> facts=await financialReadService.ReadAsync(new DateTime(1900,1,1),DateTime.Today.AddDays(1),token);if(!DashboardReplyCurrent(generation,token))return;
            // A null reply is treated as no facts; the people list is rebuilt from them at once.
            financialFacts=facts ?? Array.Empty<DashboardFinancialFact>(); BindFinancialPeople();
            // The current currency is read before the list is rebuilt, so the choice can be
            // restored.
            string selectedCurrency=FinancialCurrency; bindingFinancialFilters=true;
            try {
                // Currency codes are trimmed and upper-cased before de-duplication. Codes with a
                // currency issue are left out. The previous choice is kept when present, otherwise
                // the first code is picked.
                financialCurrency.Items.Clear(); string[] currencies=financialFacts.Where(f=>string.IsNullOrEmpty(f.CurrencyIssue)&&!string.IsNullOrWhiteSpace(f.CurrencyCode)).Select(f=>f.CurrencyCode.Trim().ToUpperInvariant()).Distinct().OrderBy(c=>c).ToArray(); financialCurrency.Items.AddRange(currencies); int currencyIndex=financialCurrency.Items.IndexOf(selectedCurrency??string.Empty); financialCurrency.SelectedIndex=currencyIndex>=0?currencyIndex:financialCurrency.Items.Count>0?0:-1;
            }
            finally { bindingFinancialFilters=false; }
            // The customer list is read only when that view is showing.
            if(showFinancialCustomers){
                // The customer list is read with an empty cashier name, as the all-cashiers entry
                // passes.
                IReadOnlyList<DashboardCustomerSummary> customers=await dashboardAsyncRead.GetCustomerSummariesAsync(string.Empty,token);if(!DashboardReplyCurrent(generation,token))return;
                // In the customer view TotalSpent is replaced by zero and its column is hidden, so
                // no cross-currency total is shown. With zero, no star marker is added either.
                BindDashboardCustomers((customers ?? Array.Empty<DashboardCustomerSummary>()).Select(c=>new DashboardCustomerSummary{CustomerId=c.CustomerId,CustomerName=c.CustomerName,PhoneNumber=c.PhoneNumber,CustomerAddress=c.CustomerAddress,InvoiceDate=c.InvoiceDate,EmployeeName=c.EmployeeName,TotalSpent=0m}).ToArray());
                // Hiding the column relies on BindDashboardCustomers having just generated it from
                // the table.
                if(CustomerGV.Columns["TotalSpent"]!=null)CustomerGV.Columns["TotalSpent"].Visible=false;
                if(CustomerGV.Columns["EmployeeName"]!=null)CustomerGV.Columns["EmployeeName"].HeaderText=FinancialText("آخر موظف مسجل","Last recorded employee");
                if(CustomerGV.Columns["InvoiceDate"]!=null)CustomerGV.Columns["InvoiceDate"].HeaderText=FinancialText("آخر تاريخ مسجل","Last recorded date");
            }
            // Rendering is allowed only after facts and filters are bound. Earlier change events
            // are ignored through financialReadReady.
            financialReadReady=true;RenderFinancialFacts();financialMode.Enabled=financialPerson.Enabled=financialCurrency.Enabled=!showFinancialCustomers;
        }

        /// <summary>
        /// Summarises the facts for the current mode and person and rebuilds the analysis table. It
        /// then updates the sales card and chart for the selected currency and reports the counts
        /// of unassigned movements and currency problems in the status.
        /// </summary>
        private void RenderFinancialFacts()
        {
            // Nothing renders while filters are being bound, after disposal, without a financial
            // service, or before the first read is ready.
            if(financialReadService==null||bindingFinancialFilters||IsDisposed||Disposing||!financialReadReady)return;
            if(!DashboardContextCurrent){RejectDashboardContext();return;}
            var totals=DashboardFinancialProjection.Summarize(financialFacts,FinancialMode,FinancialPerson);
            // The table is rebuilt on every render with column names in the display language. The
            // column types drive the decimal and date formats set below.
            var table=new DataTable();string[] names={"اليوم","العملة","المبيعات دون الضريبة","المعكوس دون الضريبة","صافي المبيعات","الحركات","دون موظف موثوق","خلل العملة"};string[] english={"Day","Currency","Sales excl. tax","Reversed excl. tax","Net sales","Movements","Unassigned","Currency issues"};Type[] types={typeof(DateTime),typeof(string),typeof(decimal),typeof(decimal),typeof(decimal),typeof(int),typeof(int),typeof(int)};for(int i=0;i<names.Length;i++)table.Columns.Add(FinancialText(names[i],english[i]),types[i]);
            // The amount cells are typed as decimal, so null amounts are stored as DBNull and
            // shown as the dash NullValue.
            foreach(var row in totals)table.Rows.Add(row.BusinessDay,row.CurrencyCode??FinancialText("غير موثوقة","Unresolved"),(object)row.SalesRevenue??DBNull.Value,(object)row.ReversedRevenue??DBNull.Value,(object)row.NetRevenue??DBNull.Value,row.MovementCount,row.UnattributedCount,row.CurrencyProblemCount);
            // Column widths go by position: 110 px for the day, 95 px for the currency and 135 px
            // for the rest.
            financialGrid.DataSource=table;btnPrint.Enabled=DashboardContextCurrent&&(showFinancialCustomers||table.Rows.Count>0);foreach(DataGridViewColumn column in financialGrid.Columns){column.Width=column.Index==0?110:column.Index==1?95:135;column.DefaultCellStyle.NullValue="—";if(column.ValueType==typeof(decimal))column.DefaultCellStyle.Format="N2";if(column.ValueType==typeof(DateTime))column.DefaultCellStyle.Format="yyyy/MM/dd";}
            // Only totals whose code equals the selected currency feed the card and the chart;
            // with no selection the set is empty. For example, days of 100.50 and 40.00 in that
            // code put 140.50 on the card.
            string currency=FinancialCurrency;var display=totals.Where(t=>currency!=null&&t.CurrencyCode==currency).ToArray();
            // The card sums the net revenue only for the chosen currency. Mixed currencies are
            // never added together, and a missing net amount counts as zero.
            displayedSalesTotal=currency==null?(decimal?)null:display.Sum(t=>t.NetRevenue??0m);dashboardCurrencyDisplay=currency??string.Empty;RefreshSalesAmountDisplay();
            // The chart takes the five latest business days in that currency and draws them oldest
            // first.
            chartData.Clear();foreach(var point in display.OrderByDescending(t=>t.BusinessDay).Take(5).OrderBy(t=>t.BusinessDay))chartData.Add(new KeyValuePair<string,float>(point.BusinessDay.ToString("MM/dd"),Convert.ToSingle(point.NetRevenue??0m)));chartPanel.Invalidate();
            // These counts cover every currency, not only the one selected.
            int unassigned=totals.Sum(t=>t.UnattributedCount),currencyIssues=totals.Sum(t=>t.CurrencyProblemCount);
            // The status turns into a failure colour when any movement is unassigned or has a
            // currency problem.
            SetDashboardReadStatus(FinancialText("صافي المبيعات المسجلة دون الضريبة. ","Saved net sales excluding tax. ")+FinancialText("حركات دون موظف: ","Unassigned movements: ")+unassigned.ToString()+FinancialText("؛ خلل عملة: ","; currency issues: ")+currencyIssues.ToString(),"Saved net sales excluding tax. Unassigned movements: "+unassigned.ToString()+"; currency issues: "+currencyIssues.ToString(),unassigned>0||currencyIssues>0);
        }

        /// <summary>
        /// Draws the analysis chart with a zero line, straight segments, and markers coloured by
        /// the sign of each value.
        /// </summary>
        private void PaintFinancialChart(object sender,PaintEventArgs e){
            // Panels under 120 px in either direction get no drawing at all.
            var panel=sender as Panel;if(panel==null||panel.Width<120||panel.Height<120)return;var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
            using(Pen border=new Pen(UiTheme.Border))g.DrawRectangle(border,0,0,panel.Width-1,panel.Height-1);using(var head=new SolidBrush(UiTheme.SurfaceVariant))g.FillRectangle(head,1,1,panel.Width-2,56);
            // The title names the selected currency, or shows a dash when none is chosen. With no
            // points, a centred message replaces the plot.
            using(var f=AppFonts.Create(9.5F,FontStyle.Bold))using(var br=new SolidBrush(UiTheme.Text))using(var sf=new StringFormat{Alignment=presentationLeftToRight?StringAlignment.Near:StringAlignment.Far,Trimming=StringTrimming.EllipsisWord}){g.DrawString(FinancialText("صافي آخر 5 أيام حركة — ","Net sales: last 5 active days — ")+(FinancialCurrency??"—"),f,br,new RectangleF(12,9,panel.Width-24,45),sf);} if(chartData.Count==0){using(var f=AppFonts.Create(9.5F))using(var br=new SolidBrush(UiTheme.MutedText))using(var sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})g.DrawString(FinancialText("لا توجد حركات بالعملة المختارة","No movements in selected currency"),f,br,new RectangleF(12,62,panel.Width-24,panel.Height-70),sf);return;}
            // The range always includes zero and is padded by 15% on each side, so negative days
            // stay visible. A flat series gets ±1 to avoid dividing by zero. With values 0 to 1000
            // the axis runs from −150 to 1150.
            float left=68,right=panel.Width-32,top=80,bottom=panel.Height-40;if(bottom<=top)return;float min=Math.Min(0,chartData.Min(p=>p.Value)),max=Math.Max(0,chartData.Max(p=>p.Value));float pad=max==min?1:(max-min)*.15f;min-=pad;max+=pad;Func<float,float> Y=v=>bottom-(v-min)/(max-min)*(bottom-top);
            // Five grid lines are spread evenly from min to max and labelled without a currency
            // suffix. With −150 to 1150 they sit at −150, 175, 500, 825 and 1150.
            using(var f=AppFonts.Create(8F))using(var br=new SolidBrush(UiTheme.MutedText))using(var gl=new Pen(UiTheme.Border))for(int i=0;i<=4;i++){float v=min+(max-min)*i/4,y=Y(v);g.DrawLine(gl,left,y,right,y);g.DrawString(v.ToString("N0"),f,br,3,y-7);}
            // For example, in a plot from y 80 to y 270 with a range of −150 to 1150, zero falls
            // near y 248.
            using(var zero=new Pen(UiTheme.MutedText,1.5F))g.DrawLine(zero,left,Y(0),right,Y(0));
            // In right-to-left mode the x axis is mirrored, so the oldest day is drawn at the
            // right.
            PointF[] pts=new PointF[chartData.Count];for(int i=0;i<pts.Length;i++){float ratio=pts.Length==1?.5F:i/(float)(pts.Length-1);float x=presentationLeftToRight?left+ratio*(right-left):right-ratio*(right-left);pts[i]=new PointF(x,Y(chartData[i].Value));}
            // The points are joined by straight segments, not a curve.
            if(pts.Length>1)using(var line=new Pen(UiTheme.Primary,2F))g.DrawLines(line,pts);
            // Negative days use the danger colour. Value labels are kept at y 60 or lower, below
            // the header band, and day labels go 10 px under the plot.
            using(var f=AppFonts.Create(8F,FontStyle.Bold))using(var sf=new StringFormat{Alignment=StringAlignment.Center}){for(int i=0;i<pts.Length;i++){bool neg=chartData[i].Value<0;using(var fill=new SolidBrush(neg?UiTheme.Danger:UiTheme.Primary)){g.FillEllipse(fill,pts[i].X-3,pts[i].Y-3,6,6);g.DrawString(chartData[i].Value.ToString("N0"),f,fill,pts[i].X,Math.Max(60,pts[i].Y-18),sf);g.DrawString(chartData[i].Key,f,fill,pts[i].X,bottom+10,sf);}}}
        }

        /// <summary>
        /// Copies the analysis table into a table of text cells for printing.
        /// </summary>
        internal DataTable BuildFinancialPrintSnapshot(){
            // The context is checked before and after building the copy, so a session that ended
            // during the copy yields no printable table.
            if(!DashboardContextCurrent)throw new UnauthorizedAccessException();
            // With no analysis table bound, an empty table is returned, which the preview caller
            // treats as nothing to show.
            var source=financialGrid?.DataSource as DataTable;if(source==null)return new DataTable();
            // Column names are copied, and every column is typed as string.
            var export=new DataTable();foreach(DataColumn column in source.Columns)export.Columns.Add(column.ColumnName,typeof(string));
            // Every cell is turned into text in the grid's own formats, so the preview does not
            // depend on how it would format typed values.
            foreach(DataRow row in source.Rows){object[] values=new object[source.Columns.Count];for(int i=0;i<values.Length;i++)values[i]=row.IsNull(i)?"—":row[i] is DateTime?((DateTime)row[i]).ToString("yyyy/MM/dd"):row[i] is decimal?((decimal)row[i]).ToString("N2"):Convert.ToString(row[i]);export.Rows.Add(values);}
            if(!DashboardContextCurrent)throw new UnauthorizedAccessException();
            return export;
        }

        /// <summary>
        /// Opens a landscape print preview of the analysis, titled by mode and scoped to the
        /// selected person.
        /// </summary>
        private void PreviewFinancialRead(){
            // A session failure during the copy rejects the window; an empty copy only sets a
            // status message.
            if(!DashboardContextCurrent){RejectDashboardContext();return;}DataTable export;try{export=BuildFinancialPrintSnapshot();}catch(UnauthorizedAccessException){RejectDashboardContext();return;}if(export.Rows.Count==0){SetDashboardReadStatus("لا توجد بيانات جاهزة للمعاينة.","No data ready for preview.");return;}
            string title=FinancialMode==DashboardAttributionMode.SellerPerformance?FinancialText("أداء البائع","Seller performance"):FinancialText("حركات المنفّذ","Operator movements");
            // The scope line says all currencies because the table holds the rows of every
            // currency, not only the one chosen for the card.
            string scope=FinancialText("صافي المبيعات دون الضريبة؛ كل العملات؛ الحركات حتى اليوم. الموظف: ","Net sales excluding tax; all currencies; movements through today. Person: ")+(FinancialPerson.Length==0?FinancialText("الجميع","All people"):FinancialPerson);
            // The preview gets the context check as a callback, so it can stop using the data once
            // the session changes.
            DataTablePrintPreview.Show(this,title,scope,export,new ReportPrintOptions{Orientation=ReportPageOrientation.Landscape},presentationLeftToRight,null,() => DashboardContextCurrent);
        }
    }
}
