/*
 * Shows an account's ledger movements over a date range with filters, four summary balances and
 * print and Excel export. Loading goes in two steps: LoadInitialDataAsync fills the account and
 * cost-center lists from a read session, then LoadDataAsync builds a read request from the filters
 * and binds the returned table and balances. Each read captures a generation number that
 * CancelLedgerRead increments, so any result that arrives after a newer read, a filter change or a
 * session change is dropped. Every filter change clears the shown result, and print and export
 * first re-check that the loaded request, session and table are still the current ones. Arabic
 * text is the key for every caption, and ApplyPresentation switches the whole form between Arabic
 * right-to-left and translated left-to-right.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    public class GeneralLedgerForm : Form
    {
        readonly ComboBox account = new ComboBox();
        /// <summary>
        /// The sealed LedgerDatePicker subclass below is used so typed dates are parsed and
        /// normalised by TryReadLedgerDate; the default range starts on the first day of the
        /// current year.
        /// </summary>
        readonly AntdUI.DatePicker fromDate = DesktopComponents.DatePicker<LedgerDatePicker>("generalLedgerFromDate", "من تاريخ", new DateTime(DateTime.Today.Year, 1, 1), "u");
        readonly AntdUI.DatePicker toDate = DesktopComponents.DatePicker<LedgerDatePicker>("generalLedgerToDate", "إلى تاريخ", DateTime.Today, "u");
        readonly ComboBox costCenter = new ComboBox();
        readonly AntdUI.Select sortBy = DesktopComponents.Select("generalLedgerSortBy", "ترتيب حسب",
            UiDirection.IsLeftToRight ? "By date" : "حسب التاريخ",
            UiDirection.IsLeftToRight ? "By date and document number" : "حسب التاريخ ثم رقم المستند");
        /// <summary>
        /// The order of these items must match the first six entries of LedgerSourceTypeCodes,
        /// because SelectedLedgerSourceType maps the selected index straight into that array.
        /// </summary>
        readonly AntdUI.Select documentType = DesktopComponents.Select("generalLedgerDocumentType", "نوع المستند",
            UiDirection.IsLeftToRight ? "All" : "الكل",
            UiDirection.IsLeftToRight ? "Manual entry" : "قيد يدوي",
            UiDirection.IsLeftToRight ? "Voucher" : "سند",
            UiDirection.IsLeftToRight ? "Sales invoice" : "فاتورة بيع",
            UiDirection.IsLeftToRight ? "Purchase invoice" : "فاتورة شراء",
            UiDirection.IsLeftToRight ? "Opening entry" : "قيد افتتاحي");
        readonly AntdUI.Checkbox includeOpening = DesktopComponents.Checkbox("generalLedgerIncludeOpening", "الرصيد الافتتاحي", true);
        readonly AntdUI.Checkbox includePrevious = DesktopComponents.Checkbox("generalLedgerIncludePrevious", "الرصيد السابق", true);
        readonly FlowLayoutPanel summaryCards = new FlowLayoutPanel();
        readonly DataGridView grid = new DataGridView();
        readonly Label statusLabel = new Label();
        /// <summary>
        /// Table currently bound to the grid; it is owned by the form and disposed by
        /// ClearLedgerResult once the grid no longer uses it.
        /// </summary>
        DataTable currentTable;
        /// <summary>
        /// Incremented by CancelLedgerRead; each load copies it before awaiting and discards its
        /// result if the copy no longer matches.
        /// </summary>
        int ledgerLoadGeneration;
        readonly Func<GeneralLedgerReadSession> ledgerSessionFactory;
        GeneralLedgerReadSession ledgerReadSession;
        System.Threading.CancellationTokenSource ledgerCancellation;
        /// <summary>
        /// While true, list and selection changes made by code do not count as user filter changes,
        /// so InvalidateLedgerFilters ignores them.
        /// </summary>
        bool bindingLedgerFilters;
        /// <summary>
        /// Becomes true only after the account and cost-center lists are bound from a successful
        /// options load.
        /// </summary>
        bool ledgerOptionsReady;
        /// <summary>
        /// Request and account text of the result now on screen; print uses them for its title and
        /// period, and the output checks compare against them by reference.
        /// </summary>
        PharmacyManagement.Application.GeneralLedgerReadRequest loadedLedgerRequest;
        string loadedLedgerAccount;
        bool ledgerLeftToRight = UiDirection.IsLeftToRight;
        bool ledgerPresentationReady;
        bool layingOutLedgerActions;
        /// <summary>
        /// Untranslated Arabic key and arguments of the last status, kept so RestoreLedgerStatus
        /// can re-render the message in the other language.
        /// </summary>
        string ledgerStatusKey = "جار تحميل خيارات كشف الحساب...";
        object[] ledgerStatusArguments = new object[0];
        /// <summary>
        /// Last balances passed to RenderSummary, kept so a language switch can redraw the cards
        /// without a new read.
        /// </summary>
        decimal summaryPrevious;
        decimal summaryDebit;
        decimal summaryCredit;
        decimal summaryEnding;
        bool? ledgerStatusSuccess;

        /// <summary>
        /// Returns the Arabic name for a source code by its position in the two parallel arrays.
        /// Null or empty input returns null, and so does an unknown code (IndexOf gives -1) or the
        /// "All" entry at index 0, which is why the check is index &lt;= 0.
        /// </summary>
        internal static string GetLedgerSourceArabicName(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            int index = Array.IndexOf(LedgerSourceTypeCodes, code);
            if (index <= 0 || index >= LedgerSourceArabicNames.Length) return null;
            return LedgerSourceArabicNames[index];
        }

        public GeneralLedgerForm()
            : this(null)
        {
        }

        /// <summary>
        /// A null factory falls back to the application's default session factory; the parameter
        /// lets a caller supply its own.
        /// </summary>
        internal GeneralLedgerForm(Func<GeneralLedgerReadSession> sessionFactory)
        {
            ledgerSessionFactory = sessionFactory ?? new Func<GeneralLedgerReadSession>(ApplicationServices.CreateGeneralLedgerReadSession);
            Text = "حركة حساب خلال فترة";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1200, 760);
            RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !UiDirection.IsLeftToRight;
            KeyPreview = true;
            account.Name = "generalLedgerAccount";
            costCenter.Name = "generalLedgerCostCenter";
            // The controls are built before theming, button styling and the Controls.Find lookups
            // below, which all expect them to exist.
            InitializeComponent();
            account.Enabled = false;
            costCenter.Enabled = false;
            UiTheme.Apply(this);
            summaryCards.BackColor = UiTheme.SurfaceVariant;
            // First throws if the actions panel is missing; InitializeComponent always creates it
            // under that name.
            foreach (AntdUI.Button summaryAction in Controls.Find("generalLedgerActions", true)
                .OfType<FlowLayoutPanel>().First().Controls.OfType<AntdUI.Button>())
                DesktopComponents.StyleOutlinedFooterAction(summaryAction, false);
            FitToWorkingArea();
            UiTheme.ApplyDataGridQuality(grid, "لا توجد حركات لهذا الحساب");
            InitializeStaticDefaults();
            // Cards are re-measured on every resize because their width and stacking depend on the
            // panel's width.
            summaryCards.Resize += delegate { LayoutSummaryCards(); };
            // Creates the three summary cards with zero values so later renders only update their
            // text.
            RenderSummary(0, 0, 0, 0);

            SetLedgerStatus("جار تحميل خيارات كشف الحساب...", null);
            // The size is fitted again on Load because the screen working area is known for sure
            // only once the form is shown; the options load starts here rather than in the
            // constructor.
            Load += async delegate
            {
                FitToWorkingArea();
                await LoadInitialDataAsync();
            };
            // Disposal bumps the generation and cancels any running read, so a pending await sees
            // the form as stale.
            Disposed += delegate { CancelLedgerRead(); };
            SetLedgerOutputReady(false);
            // Any user change to a filter drops the loaded result, so output never shows rows that
            // no longer match the filters on screen.
            account.SelectedIndexChanged += delegate { InvalidateLedgerFilters(); };
            costCenter.SelectedIndexChanged += delegate { InvalidateLedgerFilters(); };
            fromDate.TextChanged += delegate { InvalidateLedgerFilters(); };
            toDate.TextChanged += delegate { InvalidateLedgerFilters(); };
            sortBy.SelectedValueChanged += delegate { InvalidateLedgerFilters(); };
            documentType.SelectedValueChanged += delegate { InvalidateLedgerFilters(); };
            includeOpening.CheckedChanged += delegate { InvalidateLedgerFilters(); };
            includePrevious.CheckedChanged += delegate { InvalidateLedgerFilters(); };
            // When the user session changes, everything loaded from the old session is discarded
            // and the lists are emptied; nothing happens if no session or options were loaded yet.
            UiSessionSubscription.Attach(this, () =>
            {
                if (ledgerReadSession == null && !ledgerOptionsReady)
                    return;
                CancelLedgerRead();
                ledgerReadSession = null;
                ledgerOptionsReady = false;
                // Clearing items changes the selection, so the binding flag keeps
                // InvalidateLedgerFilters from running for these code-made changes.
                bindingLedgerFilters = true;
                try { account.Items.Clear(); costCenter.Items.Clear(); }
                finally { bindingLedgerFilters = false; }
                account.Enabled = false;
                costCenter.Enabled = false;
                ClearLedgerResult();
                SetLedgerStatus("تغيرت جلسة المستخدم؛ أعد تحميل كشف الحساب.", false);
            });
            // Escape first closes an open date popup and consumes the key; only when neither popup
            // is open does it close the form.
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Escape)
                    return;
                if (CloseLedgerDatePickerPopup(fromDate) || CloseLedgerDatePickerPopup(toDate))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                Close();
            };

            grid.CellFormatting += FormatLedgerSourceCell;
            // Resizing the footer or changing the status text can change whether the buttons and
            // status fit on one row.
            var ledgerActionsHost = Controls.Find("generalLedgerActionsHost", true).First();
            ledgerActionsHost.Resize += delegate { LayoutLedgerActions(); };
            statusLabel.TextChanged += delegate { if (ledgerPresentationReady) LayoutLedgerActions(); };
            // Set only at the end so that ApplyPresentation and the status-text handler do no
            // layout work while the constructor is still building and wiring controls.
            ledgerPresentationReady = true;
            ApplyPresentation(UiDirection.IsLeftToRight);
        }

        /// <summary>
        /// Keeps the form inside the working area of its screen. For example, with a 1366x728 area
        /// and the initial 1200x760 size, the minimum becomes 760x600 and the size becomes
        /// 1200x728.
        /// </summary>
        void FitToWorkingArea()
        {
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            MaximumSize = workingArea.Size;
            MinimumSize = new Size(
                Math.Min(760, workingArea.Width),
                Math.Min(600, workingArea.Height));
            Size = new Size(
                Math.Min(Math.Max(Width, MinimumSize.Width), workingArea.Width),
                Math.Min(Math.Max(Height, MinimumSize.Height), workingArea.Height));
        }

        void InitializeStaticDefaults()
        {
            fromDate.Value = new DateTime(DateTime.Today.Year, 1, 1);
            toDate.Value = DateTime.Today;
            sortBy.SelectedIndex = 0;
            documentType.SelectedIndex = 0;
        }

        /// <summary>
        /// The generation is bumped before cancelling so that even a read that ignores the token is
        /// discarded. The source is taken out of the field first, so a re-entrant call finds null
        /// and does not cancel or dispose it twice.
        /// </summary>
        void CancelLedgerRead()
        {
            ledgerLoadGeneration++;
            System.Threading.CancellationTokenSource cancellation = ledgerCancellation;
            ledgerCancellation = null;
            if (cancellation != null)
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// The print and export buttons are looked up by name each time, so this works whatever
        /// container holds them.
        /// </summary>
        void SetLedgerOutputReady(bool enabled)
        {
            foreach (string name in new[] { "generalLedgerPrint", "generalLedgerExport" })
                foreach (Control control in Controls.Find(name, true))
                    control.Enabled = enabled;
        }

        /// <summary>
        /// The grid is detached before the old table is disposed so the grid never binds to a
        /// disposed table; the summary returns to zeros.
        /// </summary>
        void ClearLedgerResult()
        {
            SetLedgerOutputReady(false);
            loadedLedgerRequest = null;
            loadedLedgerAccount = null;
            DataTable oldTable = currentTable;
            currentTable = null;
            grid.DataSource = null;
            oldTable?.Dispose();
            RenderSummary(0, 0, 0, 0);
        }

        /// <summary>
        /// Clears the result on every real filter change; the prompt to reload is shown only after
        /// the options are loaded, so the initial loading message is not overwritten.
        /// </summary>
        void InvalidateLedgerFilters()
        {
            if (bindingLedgerFilters)
                return;
            CancelLedgerRead();
            ClearLedgerResult();
            if (ledgerOptionsReady)
                SetLedgerStatus("تغيرت المرشحات؛ اضغط عرض النتيجة لتحديث كشف الحساب.", null);
        }

        /// <summary>
        /// Logs the error and shows the returned support reference. The reference is stored in
        /// AccessibleDescription after SetLedgerStatus, because SetLedgerStatus clears that
        /// property.
        /// </summary>
        void LedgerReadIssue(Exception error, string operation)
        {
            string reference = AppDiagnostics.Log("GeneralLedger:" + operation, error);
            SetLedgerStatus("تعذر تحميل كشف الحساب؛ أعد المحاولة. رمز الدعم: {0}", false, reference);
            statusLabel.AccessibleDescription = reference;
        }

        /// <summary>
        /// Loads accounts and cost centers from a new read session, binds the two lists and then
        /// runs the first ledger read. After every await the form and generation are checked again,
        /// so a cancelled, disposed or replaced load stops without touching the controls.
        /// </summary>
        internal async Task LoadInitialDataAsync()
        {
            CancelLedgerRead();
            ClearLedgerResult();
            ledgerOptionsReady = false;
            int generation = ledgerLoadGeneration;
            var cancellation = new System.Threading.CancellationTokenSource();
            // The source is kept in the field so CancelLedgerRead can cancel this load; the local
            // copy keeps the token used by the awaits below.
            ledgerCancellation = cancellation;
            account.Enabled = false;
            costCenter.Enabled = false;
            try
            {
                // The session is stored before the reads so that LoadDataAsync and the output
                // checks use the same instance that supplied the lists.
                var session = ledgerSessionFactory();
                ledgerReadSession = session;
                IReadOnlyList<PharmacyManagement.Application.AccountLookupRow> accounts = await session.LoadAccountsAsync(cancellation.Token).ConfigureAwait(true);
                if (IsDisposed || Disposing || generation != ledgerLoadGeneration) return;
                IReadOnlyList<PharmacyManagement.Application.CostCenterLookupRow> centers = await session.LoadCostCentersAsync(cancellation.Token).ConfigureAwait(true);
                if (IsDisposed || Disposing || generation != ledgerLoadGeneration) return;
                session.EnsureContext();
                bindingLedgerFilters = true;
                try
                {
                    account.Items.Clear();
                    foreach (var row in accounts)
                        if (!string.IsNullOrWhiteSpace(row.Code))
                            account.Items.Add(row.Code + " - " + row.Name);
                    if (account.Items.Count > 0) account.SelectedIndex = 0;
                    costCenter.Items.Clear();
                    // The two fixed entries come first because SelectedLedgerCostCenterId treats
                    // index 0 as no filter and index 1 as entries without a cost center; the real
                    // centers follow as "id - name".
                    costCenter.Items.Add(LedgerText("الكل"));
                    costCenter.Items.Add(LedgerText("بدون مركز تكلفة"));
                    foreach (var row in centers)
                        costCenter.Items.Add(row.Id.ToString() + " - " + row.Name);
                    costCenter.SelectedIndex = 0;
                }
                finally { bindingLedgerFilters = false; }
                ledgerOptionsReady = true;
                account.Enabled = true;
                costCenter.Enabled = true;
                // The first account, if any, is read straight away, so the form opens with a
                // result and not an empty grid.
                await LoadDataAsync().ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                // A failure is reported only if this load is still current; the lists are emptied
                // so no stale options remain selectable.
                if (IsDisposed || Disposing || generation != ledgerLoadGeneration) return;
                bindingLedgerFilters = true;
                try { account.Items.Clear(); costCenter.Items.Clear(); }
                finally { bindingLedgerFilters = false; }
                ledgerOptionsReady = false;
                LedgerReadIssue(error, "options");
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper so the show-result button can start the asynchronous read from a
        /// plain Action.
        /// </summary>
        async void LoadData() => await LoadDataAsync();

        /// <summary>
        /// Reads the ledger rows and balances for the current filters. An invalid date range clears
        /// the result. If options were never loaded, it runs the full options load instead, which
        /// ends by calling this method again.
        /// </summary>
        internal async Task LoadDataAsync()
        {
            if (!TryGetDateRange(out DateTime start, out DateTime end))
            {
                CancelLedgerRead();
                ClearLedgerResult();
                return;
            }
            if (!ledgerOptionsReady)
            {
                await LoadInitialDataAsync().ConfigureAwait(true);
                return;
            }
            // Any earlier read is cancelled and its result cleared before a new generation and
            // token are taken for this read.
            CancelLedgerRead();
            ClearLedgerResult();
            int generation = ledgerLoadGeneration;
            var cancellation = new System.Threading.CancellationTokenSource();
            ledgerCancellation = cancellation;
            // These early returns leave the new cancellation source in the field; the next
            // CancelLedgerRead disposes it.
            if (account.Items.Count == 0)
            {
                SetLedgerStatus("لا توجد حسابات متاحة لعرض كشف الحساب.", null);
                return;
            }
            if (account.SelectedIndex < 0 || costCenter.SelectedIndex < 0)
            {
                SetLedgerStatus("اختر حسابًا ومركز تكلفة صالحين قبل عرض كشف الحساب.", false);
                return;
            }
            if (!TryGetDateRange(out start, out end))
                return;
            try
            {
                // Throws when no session exists; the general catch below turns this into the
                // logged status message.
                GeneralLedgerReadSession session = ledgerReadSession ?? throw new InvalidOperationException("سياق كشف الحساب غير جاهز.");
                session.EnsureContext();
                // The request takes the account code, the date range, the source code (null for
                // all types), the two balance flags and the cost-center id (null for all, 0 for
                // entries without a cost center).
                var request = new PharmacyManagement.Application.GeneralLedgerReadRequest(
                    SelectedAccount(), start, end, SelectedLedgerSourceType(),
                    includePrevious.Checked, includeOpening.Checked, SelectedLedgerCostCenterId());
                // The account text is captured before the await, so the print title names the
                // account this request was made for.
                string accountDisplay = account.Text;
                SetLedgerStatus("جار تحميل حركات الحساب...", null);
                var read = await session.LoadTableAsync(request, cancellation.Token).ConfigureAwait(true);
                if (IsDisposed || Disposing || generation != ledgerLoadGeneration) return;
                session.EnsureContext();
                // The table, request and account are stored together; CaptureLedgerOutputContext
                // and the output checks later compare these same references.
                currentTable = read.Table;
                loadedLedgerRequest = request;
                loadedLedgerAccount = accountDisplay;
                grid.DataSource = currentTable;
                ApplyLedgerGridPresentation();
                RenderSummary(read.PreviousBalance, read.PeriodDebit, read.PeriodCredit, read.EndingBalance);
                // Print and export are enabled only when at least one row came back.
                SetLedgerOutputReady(currentTable.Rows.Count > 0);
                if (currentTable.Rows.Count == 0)
                    SetLedgerStatus("لا توجد حركات مطابقة. راجع الحساب والفترة والمرشحات.", null);
                else
                    SetLedgerStatus("تم تحميل {0} حركة.", true, currentTable.Rows.Count);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error)
            {
                if (!IsDisposed && !Disposing && generation == ledgerLoadGeneration)
                    LedgerReadIssue(error, "rows");
            }
        }

        /// <summary>
        /// Captures the session, request and table that are current now and returns a check that
        /// stays true only while those same instances are still current, the session still reports
        /// IsCurrent and the table still has rows. A reload, filter change or session change in
        /// between makes it false.
        /// </summary>
        internal Func<bool> CaptureLedgerOutputContext()
        {
            var outputSession = ledgerReadSession;
            var outputRequest = loadedLedgerRequest;
            var outputTable = currentTable;
            return () => !IsDisposed && !Disposing && outputSession != null && outputRequest != null
                && outputTable != null && ReferenceEquals(outputSession, ledgerReadSession)
                && outputSession.IsCurrent && ReferenceEquals(outputRequest, loadedLedgerRequest)
                && ReferenceEquals(outputTable, currentTable) && outputTable.Rows.Count > 0;
        }

        /// <summary>
        /// Used after a modal step such as a dialog or preview: passes only if the captured context
        /// still matches and EnsureLedgerOutputCurrent agrees; otherwise a status asks the user to
        /// retry.
        /// </summary>
        internal bool EnsureLedgerOutputContext(Func<bool> current)
        {
            if (IsDisposed || Disposing) return false;
            if (current != null && ReportPreviewLifetime.ContextCurrent(current) && EnsureLedgerOutputCurrent())
                return true;
            SetLedgerStatus("تغير سياق العملية؛ أعد المحاولة.", false);
            return false;
        }

        /// <summary>
        /// The result is cleared only when the request or session is gone or outdated. A current
        /// but empty result is kept and only a different message is shown.
        /// </summary>
        bool EnsureLedgerOutputCurrent()
        {
            if (loadedLedgerRequest != null && ledgerReadSession != null
                && ledgerReadSession.IsCurrent && currentTable != null && currentTable.Rows.Count > 0)
                return true;
            if (loadedLedgerRequest == null || ledgerReadSession == null || !ledgerReadSession.IsCurrent)
                ClearLedgerResult();
            SetLedgerStatus(loadedLedgerRequest == null
                ? "لا توجد حركات جاهزة للطباعة أو التصدير؛ أعد تحميل كشف الحساب."
                : "لا توجد حركات في الفترة المحددة للطباعة أو التصدير.", false);
            return false;
        }

        /// <summary>
        /// Updates the three cards in display order: the ending balance of the selected period, the
        /// period's debit and credit totals, and the previous balance. A balance is split by its
        /// sign, so an ending balance of -250 shows debit 0.00 and credit 250.00, and +250 shows
        /// debit 250.00 and credit 0.00.
        /// </summary>
        void RenderSummary(decimal previousBalance, decimal periodDebit, decimal periodCredit, decimal endingBalance)
        {
            summaryPrevious = previousBalance;
            summaryDebit = periodDebit;
            summaryCredit = periodCredit;
            summaryEnding = endingBalance;
            // The cards are rebuilt only when the panel does not hold exactly three, which happens
            // on the first call from the constructor.
            if (summaryCards.Controls.Count != 3)
            {
                foreach (Control control in summaryCards.Controls
                    .Cast<Control>().ToArray())
                {
                    summaryCards.Controls.Remove(control);
                    control.Dispose();
                }
                summaryCards.Controls.Add(CreateSummaryCard("رصيد الفترة المحددة", 0m, 0m));
                summaryCards.Controls.Add(CreateSummaryCard("إجمالي الفترة المحددة", 0m, 0m));
                summaryCards.Controls.Add(CreateSummaryCard("الرصيد السابق", 0m, 0m));
            }
            decimal[,] values =
            {
                { Math.Max(endingBalance, 0m), Math.Max(-endingBalance, 0m) },
                { periodDebit, periodCredit },
                { Math.Max(previousBalance, 0m), Math.Max(-previousBalance, 0m) }
            };
            for (int index = 0; index < 3; index++)
            {
                // Each card's value label is found by its name, as set in CreateSummaryCard.
                var summaryValue = (Label)summaryCards.Controls[index]
                    .Controls["generalLedgerSummaryValues"];
                summaryValue.Text = LedgerText("مدين") + ": "
                    + values[index, 0].ToString("N2") + Environment.NewLine
                    + LedgerText("دائن") + ": " + values[index, 1].ToString("N2");
            }
            LayoutSummaryCards();
        }

        /// <summary>
        /// Sizes the cards to the panel width. Below 1150 pixels they share the width; with a
        /// client width of 900, horizontal padding of 16 and three cards, each is (900 - 16 - 30 -
        /// 2) / 3 = 284 pixels, and never less than 180. Wider panels use a fixed 360.
        /// </summary>
        void LayoutSummaryCards()
        {
            if (summaryCards.ClientSize.Width <= 0 || summaryCards.Controls.Count == 0)
                return;
            // The variable is true when the form runs left to right; with a single-line card the
            // title then docks on the left.
            var visualRightToLeft = RightToLeft == RightToLeft.No;
            bool stack = summaryCards.ClientSize.Width < 1150;
            int width = stack
                ? Math.Max(180, (summaryCards.ClientSize.Width - summaryCards.Padding.Horizontal -
                    summaryCards.Controls.Count * 10 - 2) / summaryCards.Controls.Count)
                : 360;
            summaryCards.SuspendLayout();
            try
            {
                foreach (AntdUI.Panel card in summaryCards.Controls.OfType<AntdUI.Panel>())
                {
                    card.Width = width;
                    card.Padding = stack ? new Padding(8) : new Padding(16);
                    var title = card.Controls["generalLedgerSummaryTitle"] as Label;
                    if (title != null)
                    {
                        card.RightToLeft = RightToLeft.No;
                        var values = card.Controls["generalLedgerSummaryValues"] as Label;
                        // A card shows its title beside the values only when both measured widths
                        // plus a gap fit inside the card; otherwise the title docks on top with a
                        // height measured from its text, at least 24 pixels.
                        int titleWidth = TextRenderer.MeasureText(title.Text, title.Font).Width + 12;
                        int valueWidth = values == null ? 0 : values.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None)
                            .Max(line => TextRenderer.MeasureText(line, values.Font).Width) + 8;
                        bool singleLineFits = !stack &&
                            width - card.Padding.Horizontal >= titleWidth + valueWidth + 12;
                        bool fitStackedLabel = stack || !singleLineFits;
                        title.Dock = fitStackedLabel ? DockStyle.Top : visualRightToLeft ? DockStyle.Left : DockStyle.Right;
                        title.Height = fitStackedLabel
                            ? Math.Max(24, TextRenderer.MeasureText(title.Text, title.Font).Height + 4)
                            : card.Height;
                        title.Width = fitStackedLabel ? width - card.Padding.Horizontal : titleWidth;
                        title.RightToLeft = RightToLeft.No;
                        title.TextAlign = visualRightToLeft ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                        if (card.Controls["generalLedgerSummaryValues"] is Label valueLabel)
                        {
                            valueLabel.RightToLeft = RightToLeft.No;
                            valueLabel.TextAlign = title.TextAlign;
                        }
                    }
                }
            }
            finally { summaryCards.ResumeLayout(true); }
        }

        /// <summary>
        /// The title label keeps its untranslated Arabic text in Tag so RestoreLedgerCaptions can
        /// translate it again; the value is added before the title so the title docks first and the
        /// value fills the rest.
        /// </summary>
        AntdUI.Panel CreateSummaryCard(string title, decimal debit, decimal credit)
        {
            var card = new AntdUI.Panel
            {
                Width = 360, Height = 88, Margin = new Padding(4), Padding = new Padding(16),
                Back = UiTheme.Surface, BackColor = Color.Transparent, Radius = 12, Shadow = 0
            };
            var label = new Label
            {
                Name = "generalLedgerSummaryTitle",
                Text = LedgerText(title),
                Tag = title,
                Dock = DockStyle.Right, Width = 140, TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(10F, FontStyle.Bold), BackColor = Color.Transparent,
                ForeColor = UiTheme.Text
            };
            var value = new Label
            {
                Name = "generalLedgerSummaryValues",
                Text = LedgerText("مدين: ") + debit.ToString("N2") + Environment.NewLine + LedgerText("دائن: ") + credit.ToString("N2"),
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(9.5F), BackColor = Color.Transparent,
                ForeColor = UiTheme.Text
            };
            card.Controls.Add(value);
            card.Controls.Add(label);
            return card;
        }

        /// <summary>
        /// Columns are styled by position, so this relies on the order of columns in the table
        /// returned by the session. Floating-point columns get two decimals first, then the index
        /// switch overrides widths for the first nine columns; column 0 is formatted as a date with
        /// the invariant culture.
        /// </summary>
        void FormatGrid()
        {
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 44;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column.MinimumWidth = 86;
                column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                if (column.ValueType == typeof(decimal) || column.ValueType == typeof(double) || column.ValueType == typeof(float))
                {
                    column.DefaultCellStyle.Format = "N2";
                    column.MinimumWidth = 104;
                    column.FillWeight = 90F;
                }
                switch (column.Index)
                {
                    case 0:
                        column.MinimumWidth = 112;
                        column.FillWeight = 90F;
                        column.DefaultCellStyle.Format = "yyyy-MM-dd";
                        column.DefaultCellStyle.FormatProvider = System.Globalization.CultureInfo.InvariantCulture;
                        break;
                    case 1:
                    case 3:
                        column.MinimumWidth = 108;
                        column.FillWeight = 86F;
                        break;
                    case 2:
                        column.MinimumWidth = 116;
                        column.FillWeight = 95F;
                        break;
                    case 4:
                        column.MinimumWidth = 142;
                        column.FillWeight = 125F;
                        break;
                    case 5:
                        column.MinimumWidth = 220;
                        column.FillWeight = 210F;
                        column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        break;
                    case 6:
                    case 7:
                    case 8:
                        column.MinimumWidth = 104;
                        column.FillWeight = 90F;
                        column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the code before the first " - ", or the whole trimmed text when there is no
        /// separator or it is at position 0. A null selection becomes an empty string through
        /// Convert.ToString.
        /// </summary>
        string SelectedAccount()
        {
            string text = Convert.ToString(account.SelectedItem);
            int separator = text.IndexOf(" - ", StringComparison.Ordinal);
            return separator > 0 ? text.Substring(0, separator).Trim() : text.Trim();
        }

        /// <summary>
        /// Index 0 maps to the null code, which means no source filter; a missing selection also
        /// returns null.
        /// </summary>
        string SelectedLedgerSourceType()
        {
            int index = documentType.SelectedIndex;
            if (index < 0 || index >= LedgerSourceTypeCodes.Length) return null;
            return LedgerSourceTypeCodes[index];
        }

        /// <summary>
        /// No selection or "All" gives null, the second fixed entry gives 0, and a center entry
        /// such as "12 - Branch" gives 12. An entry whose text before " - " is not a number gives
        /// null.
        /// </summary>
        int? SelectedLedgerCostCenterId()
        {
            if (costCenter.SelectedIndex <= 0) return null;
            if (costCenter.SelectedIndex == 1) return 0;
            string text = Convert.ToString(costCenter.SelectedItem);
            int separator = text.IndexOf(" - ", StringComparison.Ordinal);
            int value;
            return separator > 0 && int.TryParse(text.Substring(0, separator), out value)
                ? value : (int?)null;
        }

        /// <summary>
        /// The output context is captured before the save dialog opens and checked again after it
        /// closes, because the user can change filters or the session can change while the dialog
        /// is open.
        /// </summary>
        void ExportExcel()
        {
            if (!EnsureLedgerOutputCurrent()) return;
            if (currentTable == null || currentTable.Rows.Count == 0)
            {
                AppNotifications.Show(this, LedgerText("لا توجد بيانات للتصدير."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DataTable exportTable = currentTable;
            var current = CaptureLedgerOutputContext();
            using (var dialog = new SaveFileDialog())
            {
                ConfigureLedgerExcelDialog(dialog);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!EnsureLedgerOutputContext(current)) return;
                try
                {
                    // The writer gets a lease obtained from the captured context check; the status
                    // reports success only after the write returns without an exception.
                    WriteLedgerExcelFile(exportTable, dialog.FileName, new SessionPublicationGuard(null, current).PublicationLease);
                    SetLedgerStatus("تم تصدير كشف الحساب إلى Excel.", true);
                }
                catch (Exception error)
                {
                    AppNotifications.ShowFileOutputIssue(this, "تصدير كشف الحساب إلى Excel", error, ledgerLeftToRight);
                }
            }
        }

        internal static void ConfigureLedgerExcelDialog(SaveFileDialog dialog)
        {
            if (dialog == null) throw new ArgumentNullException("dialog");
            dialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
            dialog.DefaultExt = "xlsx";
            dialog.AddExtension = true;
            dialog.FileName = "GeneralLedger.xlsx";
        }

        /// <summary>
        /// The snapshot with translated captions and source names is written, then disposed; the
        /// loaded table itself is not changed.
        /// </summary>
        internal void WriteLedgerExcelFile(DataTable table, string path, Func<IDisposable> publicationLease = null)
        {
            using (var snapshot = CreateLedgerOutputSnapshot(table))
                ExcelWorkbookWriter.WriteReportCompleteFile(snapshot, Text, path, ledgerLeftToRight, publicationLease);
        }

        /// <summary>
        /// Copies the table so captions and source names can be changed without touching the bound
        /// grid data. Captions are translated from column names, the date, document number and
        /// document type columns are marked to repeat on print, and source codes in the document
        /// type column are replaced by display names. ReadOnly is lifted only for that rewrite and
        /// then restored.
        /// </summary>
        internal DataTable CreateLedgerOutputSnapshot(DataTable source)
        {
            if (source == null) throw new ArgumentNullException("source");
            DataTable snapshot = source.Copy();
            foreach (DataColumn column in snapshot.Columns)
                column.Caption = LedgerText(column.ColumnName);
            foreach (string repeatedColumn in new[] { "التاريخ", "رقم المستند", "نوع المستند" })
                if (snapshot.Columns.Contains(repeatedColumn))
                    snapshot.Columns[repeatedColumn].ExtendedProperties["RepeatOnPrint"] = true;
            if (snapshot.Columns.Contains("نوع المستند")
                && snapshot.Columns["نوع المستند"].DataType == typeof(string))
            {
                System.Data.DataColumn sourcePresentation = snapshot.Columns["نوع المستند"];
                bool wasReadOnly = sourcePresentation.ReadOnly;
                sourcePresentation.ReadOnly = false;
                foreach (DataRow row in snapshot.Rows)
                    if (!row.IsNull("نوع المستند"))
                        row["نوع المستند"] = LedgerSourceDisplay((string)row["نوع المستند"]);
                sourcePresentation.ReadOnly = wasReadOnly;
            }
            return snapshot;
        }

        /// <summary>
        /// The header row uses the translated captions, and every value passes through
        /// ReportCsvWriter.Cell before the values are joined with commas.
        /// </summary>
        internal string BuildLedgerCsvContent(DataTable table)
        {
            using (var snapshot = CreateLedgerOutputSnapshot(table))
            {
                var content = new StringBuilder();
                content.AppendLine(string.Join(",", snapshot.Columns.Cast<DataColumn>().Select(c => ReportCsvWriter.Cell(c.Caption)).ToArray()));
                foreach (DataRow row in snapshot.Rows)
                    content.AppendLine(string.Join(",", snapshot.Columns.Cast<DataColumn>().Select(c => ReportCsvWriter.Cell(row[c])).ToArray()));
                return content.ToString();
            }
        }

        /// <summary>
        /// The title and period come from the loaded request and account, not from the current
        /// filters. The snapshot is disposed in the finally block once the preview call returns,
        /// whether it succeeded or threw.
        /// </summary>
        void PrintReport()
        {
            if (!EnsureLedgerOutputCurrent()) return;
            if (currentTable == null || currentTable.Rows.Count == 0)
            { SetLedgerStatus("لا توجد حركات جاهزة للطباعة.", false); return; }
            DateTime periodStart = loadedLedgerRequest.FromDate;
            DateTime periodEnd = loadedLedgerRequest.ToDate;
            string accountDisplay = loadedLedgerAccount;
            string period = LedgerPeriodText(periodStart, periodEnd);
            DataTable printTable = currentTable;
            var printCurrent = CaptureLedgerOutputContext();
            DataTable printSnapshot = CreateLedgerOutputSnapshot(printTable);
            try
            {
                DataTablePrintPreview.ShowWithOptions(this, string.Format(LedgerText("كشف حساب: {0}"), accountDisplay),
                    period, printSnapshot, null, out ReportPrintOptions _, ledgerLeftToRight, null, printCurrent);
            }
            finally { printSnapshot?.Dispose(); }
        }

        /// <summary>
        /// Both pickers must hold a valid, in-range date and the start must not be after the end;
        /// each failure sets a status message and returns false.
        /// </summary>
        bool TryGetDateRange(out DateTime periodStart, out DateTime periodEnd)
        {
            periodStart = default(DateTime);
            periodEnd = default(DateTime);
            if (!TryReadLedgerDate(fromDate, out periodStart) || !TryReadLedgerDate(toDate, out periodEnd))
            { SetLedgerStatus("اختر تاريخ بداية ونهاية صحيحين قبل عرض كشف الحساب.", false); return false; }
            if (periodStart > periodEnd)
            { SetLedgerStatus("تاريخ البداية يجب ألا يتجاوز تاريخ النهاية.", false); return false; }
            return true;
        }

        /// <summary>
        /// Tag keeps the untranslated caption so RestoreLedgerCaptions can re-translate the button
        /// later.
        /// </summary>
        AntdUI.Button CreateActionButton(string text, AppIcon icon, Action action)
        {
            var button = new AccessibleAntdButton
            {
                Text = text, Tag = text, Width = 126, Height = 48, Margin = new Padding(4),
                Font = AppFonts.Create(10F, FontStyle.Bold), Cursor = Cursors.Hand,
                AccessibleName = text, AccessibleDescription = "إجراء دفتر الأستاذ العام",
                AccessibleRole = AccessibleRole.PushButton, RightToLeft = UiDirection.IsLeftToRight
                    ? RightToLeft.No : RightToLeft.Yes,
                IconSvg = OutlinedIcons.Svg(icon, !UiDirection.IsLeftToRight),
                IconSize = new Size(20, 20),
                IconPosition = UiDirection.IsLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right
            };
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// Places a captioned cell in the filter grid. A ComboBox is wrapped in a frame named after
        /// the combo plus "Frame", which ApplyPresentation later finds by that name; date pickers
        /// are always left to right with left-aligned text so typed dates read in one order.
        /// </summary>
        void AddFilter(TableLayoutPanel table, string label, Control control, int col, int row)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill, Padding = new Padding(8, 2, 8, 2),
                RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes
            };
            var l = new Label
            {
                Text = label, Tag = label, Dock = DockStyle.Top, Height = 24,
                TextAlign = UiDirection.IsLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight,
                Font = AppFonts.Create(9.5F, FontStyle.Bold), ForeColor = UiTheme.Text
            };
            control.Dock = DockStyle.Bottom;
            control.Height = 44;
            control.RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            control.Font = AppFonts.Create(10F);
            UiTheme.ApplyTo(control);
            if (control is ComboBox combo)
            {
                UiTheme.ApplyComboBoxQuality(combo);
                control = DesktopComponents.NativeSelectFrame(combo, combo.Name + "Frame", label, true, false);
                control.Dock = DockStyle.Bottom;
                control.Height = 44;
                AntdThemeAdapter.Apply(control);
            }
            if (control is AntdUI.Select adaptedSelect)
                AntdThemeAdapter.Apply(adaptedSelect);
            if (control is AntdUI.DatePicker picker)
            {
                picker.RightToLeft = RightToLeft.No;
                picker.TextAlign = HorizontalAlignment.Left;
                AntdThemeAdapter.Apply(picker);
            }
            panel.Controls.Add(control);
            panel.Controls.Add(l);
            table.Controls.Add(panel, col, row);
        }

        /// <summary>
        /// Builds the layout: a top panel with title, filter grid, divider and summary cards, the
        /// grid filling the middle, and a footer with the status and action buttons. Docked
        /// controls are laid out from the last added to the first, so the grid, added first, takes
        /// only the space left after the top and footer, and in the top panel the title added last
        /// sits highest. Labels and buttons keep their untranslated Arabic text in Tag; containers
        /// are tagged "UiSurface", which RestoreLedgerCaptions skips.
        /// </summary>
        void InitializeComponent()
        {
            var top = new Panel { Name = "generalLedgerTop", Dock = DockStyle.Top, Height = 288, Tag = "UiSurface", BackColor = UiTheme.Surface };
            var title = new Label
            {
                Name = "generalLedgerTitle", Text = "حركة حساب خلال فترة", Tag = "حركة حساب خلال فترة",
                Dock = DockStyle.Top, Height = 44, TextAlign = ContentAlignment.MiddleCenter,
                Font = AppFonts.Create(17F, FontStyle.Bold), ForeColor = UiTheme.PrimaryDark
            };
            var filters = new TableLayoutPanel { Dock = DockStyle.Top, Height = 176, ColumnCount = 4, RowCount = 2, Padding = new Padding(18, 8, 18, 8), Name = "generalLedgerFilters", Tag = "UiSurface", BackColor = UiTheme.Surface };
            for (int i = 0; i < 4; i++) filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 80F));
            filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 80F));
            AddFilter(filters, "رقم الحساب", account, 0, 0);
            AddFilter(filters, "مركز التكلفة", costCenter, 1, 0);
            AddFilter(filters, "من تاريخ", fromDate, 2, 0);
            AddFilter(filters, "إلى تاريخ", toDate, 3, 0);
            AddFilter(filters, "ترتيب حسب", sortBy, 0, 1);
            AddFilter(filters, "نوع المستند", documentType, 1, 1);
            filters.Controls.Add(includeOpening, 2, 1);
            filters.Controls.Add(includePrevious, 3, 1);
            AntdUI.Checkbox firstFlag = includeOpening, secondFlag = includePrevious;
            firstFlag.Dock = secondFlag.Dock = DockStyle.Bottom;
            includeOpening.Height = includePrevious.Height = 44;
            firstFlag.Margin = secondFlag.Margin = new Padding(11, 2, 11, 4);
            includeOpening.Padding = includePrevious.Padding = Padding.Empty;
            firstFlag.TextAlign = secondFlag.TextAlign = UiDirection.IsLeftToRight
                ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            includeOpening.Font = includePrevious.Font = AppFonts.Create(9.5F);
            includeOpening.ForeColor = includePrevious.ForeColor = UiTheme.Text;
            var actionArea = new Panel
            {
                Name = "generalLedgerActionsHost", Dock = DockStyle.Bottom, Height = 68,
                Padding = new Padding(18, 4, 18, 4), Tag = "UiSurface", BackColor = UiTheme.Surface
            };
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, Width = 568,
                FlowDirection = UiDirection.IsLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                Padding = new Padding(6, 2, 6, 0), Name = "generalLedgerActions",
                Tag = "UiSurface", BackColor = Color.Transparent
            };
            actions.Controls.Add(CreateActionButton("عرض النتيجة", AppIcon.Search, LoadData));
            var printButton = CreateActionButton("طباعة", AppIcon.Print, PrintReport);
            printButton.Name = "generalLedgerPrint";
            actions.Controls.Add(printButton);
            var exportButton = CreateActionButton("تصدير Excel", AppIcon.Report, ExportExcel);
            exportButton.Name = "generalLedgerExport";
            actions.Controls.Add(exportButton);
            actions.Controls.Add(CreateActionButton("خروج", AppIcon.Close, () => Close()));
            statusLabel.Name = "generalLedgerStatus";
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.AutoEllipsis = true;
            statusLabel.TextAlign = UiDirection.IsLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            statusLabel.Padding = new Padding(12, 0, 12, 0);
            statusLabel.Font = AppFonts.Create(9.5F);
            statusLabel.ForeColor = UiTheme.MutedText;
            actionArea.Controls.Add(statusLabel);
            actionArea.Controls.Add(actions);
            summaryCards.Dock = DockStyle.Top;
            summaryCards.Height = 108;
            summaryCards.FlowDirection = UiDirection.IsLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            summaryCards.WrapContents = false;
            summaryCards.AutoScroll = false;
            summaryCards.Padding = new Padding(8, 6, 8, 4);
            summaryCards.Name = "generalLedgerSummary";
            summaryCards.Tag = "UiSurface";
            summaryCards.BackColor = UiTheme.SurfaceVariant;
            var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Border };
            top.Controls.Add(summaryCards);
            top.Controls.Add(divider);
            top.Controls.Add(filters);
            top.Controls.Add(title);
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Name = "generalLedgerGrid";
            grid.BackgroundColor = UiTheme.Surface;
            grid.BorderStyle = BorderStyle.None;
            grid.RowHeadersVisible = false;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.PrimaryDark;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.Font = AppFonts.Create(9.5F, FontStyle.Bold);
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.DefaultCellStyle.Font = AppFonts.Create(9.5F);
            grid.RowTemplate.Height = 36;
            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
            Controls.Add(grid);
            Controls.Add(top);
            Controls.Add(actionArea);
        }

        /// <summary>
        /// Date picker whose text is kept in the ledger's own date form and whose typed text
        /// updates the value only when TryReadLedgerDate accepts it.
        /// </summary>
        private sealed class LedgerDatePicker : AntdUI.DatePicker
        {
            public override string Text
            {
                get { return base.Text; }
                set
                {
                    // When the text being set is the value formatted with the picker's Format, it
                    // is replaced by ReportCsvWriter.DateText of the date, so the shown text
                    // matches the format used in reports and parsing.
                    if (Value.HasValue
                        && value == Value.Value.ToString(Format, System.Globalization.CultureInfo.InvariantCulture))
                        value = ReportCsvWriter.DateText(Value.Value.Date);
                    base.Text = value;
                }
            }

            /// <summary>
            /// Typed text changes the value only when text-to-value syncing is enabled, the text is
            /// not empty and it parses as an in-range date; any other text leaves the value
            /// unchanged.
            /// </summary>
            protected override void OnSetText(string text, bool isempty)
            {
                DateTime parsed;
                if (EnabledValueTextChange && !isempty && TryReadLedgerDate(this, out parsed))
                    Value = parsed;
            }

            /// <summary>
            /// On losing focus a valid typed date is written back in the normalised form.
            /// </summary>
            protected override void OnLostFocus(EventArgs e)
            {
                NormalizeValidInput();
                base.OnLostFocus(e);
            }

            void NormalizeValidInput()
            {
                DateTime parsed;
                if (TryReadLedgerDate(this, out parsed))
                {
                    Value = parsed;
                    Text = ReportCsvWriter.DateText(parsed);
                }
            }

            /// <summary>
            /// Enter normalises the typed date, closes the popup and is consumed; all other keys go
            /// to the base picker.
            /// </summary>
            protected override bool ProcessCmdKey(ref Message message, Keys keyData)
            {
                if (keyData != Keys.Return)
                    return base.ProcessCmdKey(ref message, keyData);
                NormalizeValidInput();
                ExpandDrop = false;
                return true;
            }
        }

        /// <summary>
        /// Returns true only when a popup was open and has now been closed, which lets the Escape
        /// handler tell the two cases apart.
        /// </summary>
        internal static bool CloseLedgerDatePickerPopup(AntdUI.DatePicker picker)
        {
            if (picker == null || !picker.ExpandDrop)
                return false;
            picker.ExpandDrop = false;
            return true;
        }

        /// <summary>
        /// Accepts year-month-day text with dashes or slashes and one- or two-digit month and day,
        /// in the invariant culture. A date outside the picker's MinDate and MaxDate is rejected,
        /// and the time part is dropped.
        /// </summary>
        static bool TryReadLedgerDate(AntdUI.DatePicker picker, out DateTime date)
        {
            date = default(DateTime);
            DateTime parsed;
            string text = (((Control)picker).Text ?? string.Empty).Trim();
            bool valid = DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyy-M-d", "yyyy/MM/dd", "yyyy/M/d" },
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed);
            if (valid && ((picker.MinDate.HasValue && parsed.Date < picker.MinDate.Value.Date)
                || (picker.MaxDate.HasValue && parsed.Date > picker.MaxDate.Value.Date)))
                valid = false;
            if (!valid)
                return false;
            date = parsed.Date;
            return true;
        }

        /// <summary>
        /// In right-to-left mode each date is wrapped in Unicode left-to-right marks so its digits
        /// and separators keep their order inside Arabic text.
        /// </summary>
        internal string LedgerPeriodText(DateTime start, DateTime end)
        {
            string startText = ReportCsvWriter.DateText(start.Date);
            string endText = ReportCsvWriter.DateText(end.Date);
            if (!ledgerLeftToRight)
            {
                startText = "\u200E" + startText + "\u200E";
                endText = "\u200E" + endText + "\u200E";
            }
            return string.Format(LedgerText("الفترة: {0} - {1}"), startText, endText);
        }

        /// <summary>
        /// Arabic is the lookup key: it is returned unchanged in Arabic mode and translated through
        /// the catalog in left-to-right mode.
        /// </summary>
        string LedgerText(string arabic) => ledgerLeftToRight
            ? UiLanguageCatalog.Translate(arabic) : arabic;

        /// <summary>
        /// The key and a copy of the arguments are stored so a later language switch can render the
        /// same message again; the copy keeps the stored arguments from changing if the caller's
        /// array changes.
        /// </summary>
        void SetLedgerStatus(string arabic, bool? success, params object[] arguments)
        {
            statusLabel.AccessibleDescription = string.Empty;
            ledgerStatusKey = arabic;
            ledgerStatusArguments = arguments == null ? new object[0] : (object[])arguments.Clone();
            ledgerStatusSuccess = success;
            RestoreLedgerStatus();
        }

        void RestoreLedgerStatus()
        {
            UiTheme.SetStatus(statusLabel, string.Format(LedgerText(ledgerStatusKey), ledgerStatusArguments), ledgerStatusSuccess);
            statusLabel.AccessibleName = statusLabel.Text;
        }

        /// <summary>
        /// Re-applies the current language and direction, only once the constructor has finished.
        /// </summary>
        internal void RestoreLedgerPresentation()
        {
            if (ledgerPresentationReady)
                ApplyPresentation(ledgerLeftToRight);
        }

        /// <summary>
        /// The chosen direction is stored before the early return, so a later
        /// RestoreLedgerPresentation uses it. The binding flag is held while items and selections
        /// are rebuilt so those changes do not clear the loaded result, and its earlier value is
        /// restored in the finally block.
        /// </summary>
        internal void ApplyPresentation(bool english)
        {
            ledgerLeftToRight = english;
            if (!ledgerPresentationReady || IsDisposed || Disposing) return;
            bool wasBinding = bindingLedgerFilters; bindingLedgerFilters = true; SuspendLayout();
            try
            {
                UiDirection.Apply(this, english);
                Text = LedgerText("حركة حساب خلال فترة");
                RestoreLedgerCaptions(this);
                RestoreLedgerSelect(sortBy, "حسب التاريخ", "حسب التاريخ ثم رقم المستند");
                RestoreLedgerSelect(documentType, "الكل", "قيد يدوي", "سند", "فاتورة بيع", "فاتورة شراء", "قيد افتتاحي");
                includeOpening.Text = LedgerText("الرصيد الافتتاحي"); includePrevious.Text = LedgerText("الرصيد السابق");
                RestoreCostCenterCaptions();
                foreach (var item in new[] { Tuple.Create<Control,string>(account, "رقم الحساب"),
                    Tuple.Create<Control,string>(costCenter, "مركز التكلفة"), Tuple.Create<Control,string>(fromDate, "من تاريخ"),
                    Tuple.Create<Control,string>(toDate, "إلى تاريخ"), Tuple.Create<Control,string>(sortBy, "ترتيب حسب"),
                    Tuple.Create<Control,string>(documentType, "نوع المستند") })
                {
                    item.Item1.AccessibleName = LedgerText(item.Item2);
                    // Each ComboBox is found through its frame, named in AddFilter, so the frame,
                    // combo direction and the frame's arrow button get names in the new language.
                    if (item.Item1 is ComboBox combo
                        && Controls.Find(combo.Name + "Frame", true).OfType<AntdUI.Panel>() is var frames
                        && frames.FirstOrDefault() is var frame
                        && frame != null)
                    {
                        DesktopComponents.StyleNativeSelectFrame(frame, combo, english);
                        UiDirection.Apply(combo, english);
                        frame.AccessibleName = item.Item1.AccessibleName;
                        if (frame.Controls.OfType<AntdUI.Button>().FirstOrDefault() is var arrow && arrow != null)
                            arrow.AccessibleName = (english ? "Open list: " : "فتح قائمة: ") + item.Item1.AccessibleName;
                    }
                }
                summaryCards.BackColor = UiTheme.SurfaceVariant; summaryCards.RightToLeft = RightToLeft.No;
                // The cards are redrawn from the stored balances, so the split into debit and
                // credit stays the same in both languages.
                RenderSummary(summaryPrevious, summaryDebit, summaryCredit, summaryEnding);
                ApplyLedgerGridPresentation(); RestoreLedgerStatus(); LayoutLedgerActions();
            }
            finally { bindingLedgerFilters = wasBinding; ResumeLayout(true); }
        }

        /// <summary>
        /// Walks the control tree recursively and re-translates every label and button from the
        /// Arabic text stored in Tag; panels tagged "UiSurface" and controls without a string Tag
        /// keep their text.
        /// </summary>
        void RestoreLedgerCaptions(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                var original = child.Tag as string;
                if (child is Label && original != null && original != "UiSurface") child.Text = LedgerText(original);
                if (child is AntdUI.Button button && original != null)
                {
                    button.Text = LedgerText(original); button.AccessibleName = button.Text;
                    button.AccessibleDescription = LedgerText("إجراء دفتر الأستاذ العام");
                    button.IconPosition = ledgerLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
                    DesktopComponents.StyleOutlinedFooterAction(button, false);
                }
                RestoreLedgerCaptions(child);
            }
        }

        /// <summary>
        /// If the items already match the translated list, only the shown text is updated;
        /// otherwise the items are rebuilt and the earlier selected index is restored, which keeps
        /// the mapping to LedgerSourceTypeCodes.
        /// </summary>
        void RestoreLedgerSelect(AntdUI.Select selector, params string[] arabic)
        {
            string[] translated = arabic.Select(LedgerText).ToArray();
            if (selector.Items.Cast<object>().Select(Convert.ToString).SequenceEqual(translated))
            {
                if (selector.SelectedIndex >= 0 && selector.SelectedIndex < translated.Length)
                    selector.Text = translated[selector.SelectedIndex];
                return;
            }
            int selected = selector.SelectedIndex; selector.Items.Clear();
            foreach (string item in translated) selector.Items.Add(item);
            selector.SelectedIndex = selected;
            if (selected >= 0 && selected < translated.Length)
                selector.Text = translated[selected];
        }

        /// <summary>
        /// Only the two fixed entries are replaced, and only when they still hold the Arabic or
        /// translated text; the center entries keep their "id - name" form, so
        /// SelectedLedgerCostCenterId still parses them.
        /// </summary>
        void RestoreCostCenterCaptions()
        {
            string[] raw = new[] { "الكل", "بدون مركز تكلفة" };
            int selected = costCenter.SelectedIndex;
            for (int index = 0; index < raw.Length && index < costCenter.Items.Count; index++)
            {
                string value = Convert.ToString(costCenter.Items[index]);
                if (value == raw[index] || value == UiLanguageCatalog.Translate(raw[index]))
                    costCenter.Items[index] = LedgerText(raw[index]);
            }
            costCenter.SelectedIndex = selected;
        }

        /// <summary>
        /// Headers are translated from column names, which stay in Arabic, so lookups by name such
        /// as the date and document type columns work in both languages. Wrapping in the document
        /// type column also turns on automatic row heights for the shown rows.
        /// </summary>
        void ApplyLedgerGridPresentation()
        {
            grid.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
            FormatGrid();
            foreach (var label in grid.Controls.OfType<Label>().Where(label => label.Name == "__GridEmptyState"))
            {
                label.Text = LedgerText("لا توجد حركات لهذا الحساب");
                label.AccessibleName = label.Text;
            }
            foreach (DataGridViewColumn column in grid.Columns) column.HeaderText = LedgerText(column.Name);
            if (grid.Columns.Contains("التاريخ"))
                grid.Columns["التاريخ"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            if (grid.Columns.Contains("نوع المستند"))
            {
                grid.Columns["نوع المستند"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
            }
            if (grid.Columns.Contains("البيان"))
                grid.Columns["البيان"].DefaultCellStyle.Alignment = ledgerLeftToRight
                    ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Unknown codes are returned unchanged so data with a source code missing from the table
        /// still shows something.
        /// </summary>
        string LedgerSourceDisplay(string code)
        {
            string arabic = GetLedgerSourceArabicName(code);
            return arabic == null ? code : LedgerText(arabic);
        }

        /// <summary>
        /// Dates in the date column are shown with ReportCsvWriter.DateText. Source codes in the
        /// document type column are replaced by their display names; when the display equals the
        /// raw value, formatting is left to the grid.
        /// </summary>
        void FormatLedgerSourceCell(object sender, DataGridViewCellFormattingEventArgs args)
        {
            if (args.ColumnIndex >= 0 && grid.Columns[args.ColumnIndex].Name == "التاريخ"
                && args.Value is DateTime)
            {
                args.Value = ReportCsvWriter.DateText((DateTime)args.Value);
                args.FormattingApplied = true;
                return;
            }
            if (args.ColumnIndex < 0 || grid.Columns[args.ColumnIndex].Name != "نوع المستند") return;
            string source = Convert.ToString(args.Value);
            string display = LedgerSourceDisplay(source);
            if (string.Equals(source, display, StringComparison.Ordinal)) return;
            args.Value = display;
            args.FormattingApplied = true;
        }

        /// <summary>
        /// Sizes each button to its caption, at least 104 pixels, and puts the buttons beside the
        /// status when both fit. For example, four buttons 108 wide with 8 of margin plus 12 of
        /// padding need 476 pixels; with a status clamped to 300 the row fits in a footer whose
        /// client width minus padding is 776 or more, otherwise the footer grows to 104 and the
        /// buttons dock below the status. The flag stops re-entry, since changing the footer height
        /// raises its Resize event, which calls this again.
        /// </summary>
        void LayoutLedgerActions()
        {
            if (layingOutLedgerActions || IsDisposed || Disposing) return;
            var actions = Controls.Find("generalLedgerActions", true).OfType<FlowLayoutPanel>().FirstOrDefault();
            if (actions == null || actions.Parent == null) return;
            layingOutLedgerActions = true;
            try
            {
                int actionButtonsWidth = actions.Padding.Horizontal;
                foreach (AntdUI.Button button in actions.Controls.OfType<AntdUI.Button>())
                {
                    button.Width = Math.Max(104, TextRenderer.MeasureText(button.Text, button.Font).Width + 48);
                    actionButtonsWidth += button.Width + button.Margin.Horizontal;
                }
                int statusWidth = Math.Max(160, Math.Min(480, TextRenderer.MeasureText(
                    statusLabel.Text, statusLabel.Font).Width + statusLabel.Padding.Horizontal));
                bool stacked = actions.Parent.ClientSize.Width - actions.Parent.Padding.Horizontal
                    < actionButtonsWidth + statusWidth;
                actions.Parent.Height = stacked ? 104 : 68;
                actions.RightToLeft = RightToLeft.No;
                actions.FlowDirection = ledgerLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
                actions.Dock = stacked ? DockStyle.Bottom : ledgerLeftToRight ? DockStyle.Left : DockStyle.Right;
                actions.Height = 60;
                if (!stacked)
                    actions.Width = actionButtonsWidth;
            }
            finally { layingOutLedgerActions = false; }
        }

        /// <summary>
        /// Parallel to LedgerSourceArabicNames, index for index. The first six entries follow the
        /// document type list, so a selected index maps straight to a code, with null at index 0
        /// meaning all types; the remaining codes can only appear in loaded rows, where they get
        /// display names.
        /// </summary>
        static readonly string[] LedgerSourceTypeCodes =
        {
            null, "Manual", "Voucher", "SalesInvoice", "PurchaseInvoice", "OpeningEntry",
            "SalesInvoiceCancellation", "CommercialSalesReturn", "PurchaseInvoiceCancellation", "QuarantineDisposition"
        };

        /// <summary>
        /// Display names for the codes above at the same index; GetLedgerSourceArabicName never
        /// returns the first entry, which serves only as the "All" caption.
        /// </summary>
        static readonly string[] LedgerSourceArabicNames =
        {
            "الكل", "قيد يدوي", "سند", "فاتورة بيع", "فاتورة شراء", "قيد افتتاحي",
            "إلغاء فاتورة بيع", "إشعار مرتجع تجاري", "إلغاء فاتورة شراء", "إتلاف من الحجر"
        };
    }
}
