/*
 * Guards the billing form against an unresolved sales save attempt, turns typed or scanned
 * medicine input into cart additions, and supports invoice printing and a stock preview column.
 * InitializeSalesRecoveryAsync opens a recovery coordinator over a local folder and loads any
 * pending write intent, which DisplaySalesPending then loads back into the cart and customer
 * fields. ApplySalesRecoveryLock disables input controls while the lock holds and records each
 * control's earlier Enabled value so that unlocking restores it. Recovery is tied to the session
 * revision and connection string captured at initialization. When the session changes,
 * InvalidateSalesRecovery marks the state stale and releases the coordinator, unless a check is
 * running. Unified search and keyboard adds share pending flags and an input revision counter, so
 * an overlapping or outdated request gives up instead of adding a line.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using SdColor = System.Drawing.Color;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    public partial class Billing : Form, ICommerceShortcutHints
    {
        private InvoicePrintSelection invoicePrintSelection;
        /// <summary>
        /// Set while a print choice is open or its selection is still alive;
        /// ChooseInvoiceIdentityAsync clears it either in its finally block or when the handed-out
        /// selection is disposed.
        /// </summary>
        private bool invoicePrintSelectionPending;
        /// <summary>
        /// Reentry guard for ResolveUnifiedSearchAsync; while it is set, edits to the medicine box
        /// cancel the in-flight barcode, selection and cart reads.
        /// </summary>
        private bool unifiedSearchPending;
        /// <summary>
        /// Incremented on each medicine box text change that is not caused by applying a barcode
        /// selection; a search compares it before and after its awaits and drops results for
        /// outdated input.
        /// </summary>
        private long unifiedInputRevision;
        /// <summary>
        /// Reentry guard for AddSelectedMedicineFromKeyboardAsync; it also makes
        /// ResolveUnifiedSearchAsync return early.
        /// </summary>
        private bool keyboardAddPending;
        private Action refreshInvoiceState;
        private SalesWriteRecoveryCoordinator salesRecovery;
        /// <summary>
        /// Unresolved write intent from the recovery coordinator; while it is non-null the form
        /// stays locked, and the check and close buttons can be enabled.
        /// </summary>
        private SalesWriteIntent salesPending;
        /// <summary>
        /// Set once opening recovery has been attempted, whether it succeeded or failed; until then
        /// SalesRecoveryLocked is true.
        /// </summary>
        private bool salesRecoveryInitialized;
        /// <summary>
        /// True while a recovery check runs; while set, closing the form is cancelled and disposing
        /// of the coordinator is deferred.
        /// </summary>
        private bool salesRecoveryBusy;
        /// <summary>
        /// Set when the coordinator could not be opened; while set, the lock stays on.
        /// </summary>
        private bool salesRecoveryFault;
        /// <summary>
        /// Set by InvalidateSalesRecovery after a session change; it makes SalesRecoveryCurrent
        /// false and disables the recovery buttons.
        /// </summary>
        private bool salesRecoveryStale;
        /// <summary>
        /// Connection string and session revision captured at initialization; SalesRecoveryCurrent
        /// compares the live values against these two.
        /// </summary>
        private string salesRecoverySource;
        private long salesRecoveryRevision;
        private Panel salesRecoveryBar;
        private Label salesRecoveryMessage;
        private Button salesRecoverButton;
        private Button salesCloseAttemptButton;
        /// <summary>
        /// Enabled state each control had before the lock disabled it. An entry is added only once
        /// per locked period and is removed when restored, so a repeated lock pass cannot overwrite
        /// the original value with false.
        /// </summary>
        private readonly Dictionary<Control, bool> salesRecoveryEnabled = new();
        private AntdUI.Button btnBillingCustomerType;
        private readonly AntdUI.Button btnRefreshMedicineNames;
        private int? selectedStockPreview;
        private MedicineUnitPicker medicineUnitPicker;
        private readonly bool unitCatalogEnabled;
        private Dictionary<string, MedicineUnitSelection> savedUnitPresentation;
        private MedicineUnitPresentationContext acceptedUnitOrigin;
        private readonly IMedicineService medicineService;
        private readonly IMedicineSearchService medicineSearchService;
        private CancellationTokenSource medicineBarcodeCancellation;
        private long medicineBarcodeVersion;
        private long medicineBarcodeSelectionVersion;
        private bool medicineBarcodeLoading;
        /// <summary>
        /// Set while a barcode result is applied to the medicine box, so its TextChanged handler
        /// does not count the change as new input.
        /// </summary>
        private bool medicineBarcodeApplyingSelection;
        private readonly string currencyDisplayOverride;
        private readonly ICurrencyReadService currencyReadService;
        private CurrencyDisplaySnapshot currencySnapshot;
        private OperationActor currencyActor;
        private string currencyEmployee;
        private string savedLegacyCurrencyText;
        private Func<bool> currencyConnectionIsCurrent;
        private CancellationTokenSource currencyCancellation;
        private long currencyReadVersion;
        private bool currencyLoading;
        private CancellationTokenSource medicineNamesCancellation;
        private CancellationTokenSource medicineSelectionCancellation;
        private CancellationTokenSource medicineCartCancellation;
        private long medicineNamesVersion;
        private long medicineSelectionVersion;
        private bool medicineNamesLoading;
        private bool medicineSelectionLoading;
        private bool medicineCartPending;
        private bool isCommercialInvoiceHistory;
        private bool isLegacyMappedInvoiceHistory;
        private bool invoiceHistoryRequiresReload;
        private Panel invoiceHistoryDetailsPanel;
        private TextBox invoiceHistoryDetailsText;
        private DataTable invoiceHistoryAllRows;
        private int invoiceHistoryPageSize;
        private Button invoiceHistoryShowMore;
        private Button invoiceHistoryExport;
        private FlowLayoutPanel invoiceHistoryBar;
        private readonly Func<bool, SalesHistoryPage> salesHistoryLoader;
        private readonly ISalesInvoiceCancellationOperation salesCancellationOperation;
        private readonly bool previewMode;
        private readonly FrequentMedicineCartRecorder frequentMedicineRecorder;
        private SalesShortcutProfile salesShortcutProfile;
        private readonly bool presentationLeftToRight;
        private bool billingPresentationReady;
        private TextBox stableInvoiceNotesEditor;
        private Label approvedInvoiceSummary;
        private Action<string> cartCopyWriter;
        private long invoiceHistoryLoadVersion;
        private CancellationTokenSource invoiceHistoryLoadCancellation;
        private FlowLayoutPanel historyFilterBar;
        private TextBox historySearch;
        private ComboBox historyCustomer;
        private TextBox historyInvoiceNumber;
        private DateTimePicker historyFrom;
        private DateTimePicker historyTo;
        private CheckBox historyDateRange;
        private Button historyAdvanced;
        private const string V = "اختر الدواء";
        private bool unifiedBarcodeNotFound;
        /// <summary>
        /// Line ids of the current legacy saved invoice; DisplaySalesPending refills it only for
        /// non-commercial results.
        /// </summary>
        private readonly HashSet<string> _sessionBillLineIds;
        private string _currentCustomerId;
        private string _creditCustomerId;
        private decimal _displayedCustomerCreditBalance;
        private Label lblCustomerCreditBalance;
        private Label lblCustomerCreditAvailability;
        private AntdUI.Checkbox chkUseCustomerCredit;
        private bool _isInvoiceSaved;
        private bool _isInvoiceCancelled;
        private bool _isSavingInvoice;
        private int _draftBillLineSequence;
        private decimal _appliedDiscountPercent;
        private long? _currentCommercialInvoiceNumber;
        private CommercialInvoicePrintSnapshot _currentCommercialInvoiceSnapshot;
        private System.ComponentModel.IContainer components;
        private Panel pnlBillingHeader;
        private Label btnCloseBilling;
        private Label lblBillingSubtitle;
        private Label lblBillingTitle;
        private Panel pnlBillingMain;
        private Panel pnlBillingSidebar;
        private Panel pnlCartHost;
        private Panel pnlTotals;
        private Label lblCartTitle;
        private Label lblProductSection;
        private Panel pnlBillingActions;
        private FlowLayoutPanel flowFooterButtons;
        private AntdUI.Input txtQuantity;
        private Label lblQuantity;
        private AntdUI.Button btnAddToCart;
        private AntdUI.Button btnBack;
        private AntdUI.Button btnPreviewPrint;
        private AntdUI.Button btnPrintA4;
        private Panel pnlBillingFooter;
        private MedicineSearchComboBox MediComboCb;
        private AntdUI.Input txtBarcode;
        private Label lblBarcode;
        private Label lblStockStatus;
        private Label lblBillingFooterText;
        private DataGridView BillingGV;
        private Label PriceBDLabel;
        private AntdUI.Select SelectEmployee;
        private Label lblCashier;
        private Label lblCustomerName;
        private Label lblCustomerPhone;
        private Label lblCustomerAddress;
        private TextBox txtCustomerAddress;
        private ComboBox cmbCustomerName;
        private Label CustomerNameLabel;
        private Label CustomerPhoneLabel;
        private Label CustomerAddressLabel;
        private Label EmployeeLabel;
        private Label TimingLabel;
        private AntdUI.Button btnConfirmCustomer;
        private Label EmployeeIdLabel;
        private Label PriceADLabel;
        private Label lblDiscountPercent;
        private AntdUI.Input txtDiscountPercent;
        private AntdUI.Button btnApplyDiscount;
        private AntdUI.Button btnClearInvoice;
        private AntdUI.Button btnSaveOnly;
        private Label CustomerIdLabel;
        private ComboBox cmbCustomerPhone;
        private AntdUI.Input txtInvoiceNotes;
        private Label lblTabCart;
        private Label lblTabHistory;
        private Panel pnlInvoiceHistory;
        private Label lblHistoryTitle;
        private Label lblHistorySubtitle;
        private AntdUI.Button btnBackToCart;
        private DataGridView InvoiceHistoryGV;
        private SalesCustomerReferenceReadSession customerReadSession;
        private CancellationTokenSource customerOptionsCancellation;
        private CancellationTokenSource customerSelectionCancellation;
        private CancellationTokenSource customerCreditCancellation;
        private long customerOptionsVersion;
        private long customerSelectionVersion;
        private long customerCreditVersion;
        /// <summary>
        /// A counter rather than a flag, so nested programmatic updates stay marked until the
        /// outermost one finishes; DisplaySalesPending raises it while it writes fields.
        /// </summary>
        private int customerApplying;
        private bool customerOptionsLoading;
        private bool customerSelectionLoading;
        private bool customerCreditLoading;
        private bool customerSelectionReady;
        private A4InvoicePrintJob a4PrintJob;
        private ThermalInvoicePrintLayout thermalPrintJob;
        /// <summary>
        /// When set, InitializeSalesRecoveryAsync uses this folder instead of the one under local
        /// application data; the port below likewise replaces the coordinator's default port.
        /// </summary>
        internal string SalesRecoveryDirectoryForVerification { get; set; }
        internal ISalesWriteRecoveryPort SalesRecoveryPortForVerification { get; set; }
        /// <summary>
        /// Recovery is active only with the unit catalog enabled and no currency display override;
        /// otherwise the recovery entry points return at once and SalesRecoveryLocked is false.
        /// </summary>
        private bool SalesRecoveryEnabled => unitCatalogEnabled && currencyDisplayOverride == null;
        /// <summary>
        /// An already saved invoice or a pending intent lets saving proceed even when customer
        /// selection is not usable.
        /// </summary>
        private bool CanProceedWithSalesSave() => _isInvoiceSaved || salesPending != null || CanUseCustomerSelection();
        /// <summary>
        /// Locked when recovery is on and any of these holds: not yet initialized, an intent
        /// pending, a check running, opening failed, the session marked stale, or the captured
        /// session no longer current. Example: a new form is locked before
        /// InitializeSalesRecoveryAsync runs, because salesRecoveryInitialized is still false.
        /// </summary>
        internal bool SalesRecoveryLocked => SalesRecoveryEnabled && (!salesRecoveryInitialized || salesPending != null || salesRecoveryBusy || salesRecoveryFault || salesRecoveryStale || (salesRecoveryInitialized && !SalesRecoveryCurrent));
        internal bool SalesRecoveryHasPending => salesPending != null;
        /// <summary>
        /// A recovery result may be applied only while all of these hold: the form is alive and not
        /// stale, the user is signed in under the captured session revision and connection string,
        /// and the user still has sales permission.
        /// </summary>
        private bool SalesRecoveryCurrent => !IsDisposed
                                             && !Disposing
                                             && !salesRecoveryStale
                                             && SessionContext.IsAuthenticated
                                             && SessionContext.CurrentSessionRevision == salesRecoveryRevision
                                             && Database.ConnectionString == salesRecoverySource
                                             && PermissionService.CanOpen(AppPermission.Sales);
        /// <summary>
        /// Builds the recovery banner with its two buttons and hooks session changes, closing and
        /// disposal; does nothing when recovery is disabled.
        /// </summary>
        private void InitializeSalesRecoveryControls()
        {
            if (!SalesRecoveryEnabled) return;
            // Hidden at first; SetSalesRecoveryStatus shows it and ApplySalesRecoveryLock hides it
            // once the form unlocks.
            salesRecoveryBar = new Panel
            {
                Name = "salesRecoveryBar",
                Dock = DockStyle.Top,
                Height = 92,
                Padding = new Padding(12),
                BackColor = SdColor.FromArgb(255, 245, 215),
                Visible = false
            };
            salesRecoveryMessage = new Label
            {
                Name = "salesRecoveryStatus",
                Dock = DockStyle.Top,
                Height = 32,
                AutoEllipsis = true,
                ForeColor = SdColor.FromArgb(90, 55, 10),
                RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes,
                TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
            };
            // The dark theme swaps the banner colours so the message stays readable against a dark
            // background.
            if (string.Equals(Properties.Setings.Default.ThemeMode, "Dark", StringComparison.OrdinalIgnoreCase))
            {
                salesRecoveryBar.BackColor = SdColor.FromArgb(66, 53, 28);
                salesRecoveryMessage.ForeColor = SdColor.FromArgb(255, 235, 180);
            }
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 34,
                FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft
            };
            salesRecoverButton = new Button
            {
                Name = "salesRecoverResult",
                Text = presentationLeftToRight ? "Check result" : "تحقق من النتيجة",
                AutoSize = true,
                Height = 30
            };
            salesCloseAttemptButton = new Button
            {
                Name = "salesCloseUnposted",
                Text = presentationLeftToRight ? "Close unposted attempt" : "إغلاق المحاولة غير المعتمدة",
                AutoSize = true,
                Height = 30
            };
            actions.Controls.Add(salesRecoverButton);
            actions.Controls.Add(salesCloseAttemptButton);
            salesRecoveryBar.Controls.Add(salesRecoveryMessage);
            // Inside the 92-pixel banner the message docks at the top and the button row at the
            // bottom.
            salesRecoveryBar.Controls.Add(actions);
            Controls.Add(salesRecoveryBar);
            // Brought to front so the banner is drawn above the form's other controls.
            salesRecoveryBar.BringToFront();
            // The flag passed tells RecoverSalesAttemptAsync which button was pressed: false for
            // checking the result, true for closing the unposted attempt.
            salesRecoverButton.Click += async (_, _) => await RecoverSalesAttemptAsync(false);
            salesCloseAttemptButton.Click += async (_, _) => await RecoverSalesAttemptAsync(true);
            // Session changes run InvalidateSalesRecovery.
            UiSessionSubscription.Attach(this, InvalidateSalesRecovery);
            FormClosing += (_, e) =>
            {
                // Closing is cancelled while a check is running, and the banner asks the user to
                // wait.
                if (salesRecoveryBusy)
                {
                    e.Cancel = true;
                    SetSalesRecoveryStatus(
                        "جاري التحقق من الحفظ؛ انتظر اكتمال النتيجة قبل إغلاق الشاشة.",
                        "Checking the save result; wait before closing this screen.");
                }
            };
            Disposed += (_, _) =>
            {
                // The coordinator is disposed with the form only when no check is running;
                // otherwise it is left in place.
                if (!salesRecoveryBusy)
                {
                    salesRecovery?.Dispose();
                    salesRecovery = null;
                }
            };
        }

        /// <summary>
        /// Runs on a session change. It marks recovery stale, discards the unit presentation and
        /// print jobs of the old session, shows the banner and relocks. It releases the coordinator
        /// unless a check is in progress.
        /// </summary>
        private void InvalidateSalesRecovery()
        {
            if (!SalesRecoveryEnabled) return;
            salesRecoveryStale = true;
            savedUnitPresentation = null;
            acceptedUnitOrigin = null;
            ReleaseInvoicePrintJobs();
            SetSalesRecoveryStatus(
                "تغيرت جلسة البيع. أعد فتح الشاشة بحساب صاحب المحاولة للتحقق من نتيجتها.",
                "Sales session changed. Reopen this screen as the attempt owner to check its result.");
            // Staleness makes SalesRecoveryLocked true, so this disables the input controls.
            ApplySalesRecoveryLock();
            if (!salesRecoveryBusy)
            {
                salesRecovery?.Dispose();
                salesRecovery = null;
            }
        }

        /// <summary>
        /// Picks the Arabic or English text by presentation direction; ignored before the banner
        /// exists or once the form is being disposed.
        /// </summary>
        private void SetSalesRecoveryStatus(string ar, string en)
        {
            if (IsDisposed || Disposing || salesRecoveryBar == null) return;
            salesRecoveryMessage.Text = presentationLeftToRight ? en : ar;
            salesRecoveryBar.Visible = true;
            salesRecoveryBar.BringToFront();
        }

        /// <summary>
        /// Depth-first walk that yields each control before its descendants, covering the whole
        /// tree under root.
        /// </summary>
        private IEnumerable<Control> SalesControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var descendant in SalesControls(child)) yield return descendant;
            }
        }

        /// <summary>
        /// Disables or restores input controls to match SalesRecoveryLocked, then sets the recovery
        /// buttons, the back button and the banner's visibility.
        /// </summary>
        private void ApplySalesRecoveryLock()
        {
            if (!SalesRecoveryEnabled || IsDisposed || Disposing) return;
            var locked = SalesRecoveryLocked;
            // ToArray takes a snapshot of the tree before any Enabled value is changed.
            foreach (var control in SalesControls(this).ToArray())
            {
                // Skipped: the back button, the banner and everything inside it, and any control
                // that is not a text, combo, grid, button, AntdUI button, input or select control,
                // unless it is the unit picker. Labels and plain panels are left as they are.
                if (ReferenceEquals(control, btnBack)
                    || ReferenceEquals(control, salesRecoverButton)
                    || ReferenceEquals(control, salesCloseAttemptButton)
                    || ReferenceEquals(control, salesRecoveryBar)
                    || ReferenceEquals(control, salesRecoveryMessage)
                    || salesRecoveryBar?.Contains(control) == true
                    || (control is not TextBoxBase and not ComboBox and not DataGridView and not ButtonBase and not AntdUI.Button and not AntdUI.Input and not AntdUI.Select
                        && !ReferenceEquals(control, medicineUnitPicker)))
                    continue;
                if (locked)
                {
                    // The pre-lock state is recorded only the first time, so a second pass while
                    // locked does not store the already disabled false.
                    if (!salesRecoveryEnabled.ContainsKey(control)) salesRecoveryEnabled.Add(control, control.Enabled);
                    control.Enabled = false;
                }
                else if (salesRecoveryEnabled.TryGetValue(control, out var enabled))
                {
                    // Only controls this lock disabled are restored; controls never recorded keep
                    // whatever state other code gave them.
                    control.Enabled = enabled;
                    salesRecoveryEnabled.Remove(control);
                }
            }
            // Recovery buttons need a live coordinator and a pending intent, with no check running
            // and no stale session.
            if (salesRecoverButton != null) salesRecoverButton.Enabled = !salesRecoveryBusy && !salesRecoveryStale && salesRecovery != null && salesPending != null;
            if (salesCloseAttemptButton != null) salesCloseAttemptButton.Enabled = salesRecoverButton.Enabled;
            // Back stays usable while locked, but not while a check is running.
            btnBack.Enabled = !salesRecoveryBusy;
            // The banner is hidden only on unlock; while locked it keeps its last message.
            if (!locked && salesRecoveryBar != null) salesRecoveryBar.Visible = false;
        }

        /// <summary>
        /// Opens the coordinator once per form and shows any pending intent. An opening failure
        /// marks the form as faulted and locked instead of throwing. All work is synchronous, and
        /// the returned task is already complete.
        /// </summary>
        internal Task InitializeSalesRecoveryAsync()
        {
            if (!SalesRecoveryEnabled || salesRecoveryInitialized)
                return Task.CompletedTask;
            // Captured before opening, so the SalesRecoveryCurrent check inside
            // DisplaySalesPending compares against this session.
            salesRecoverySource = Database.ConnectionString;
            salesRecoveryRevision = SessionContext.CurrentSessionRevision;
            try
            {
                // Pending attempts are stored under local application data in
                // PharmacyManagement\pending-sales, unless a verification folder is set.
                var folder = SalesRecoveryDirectoryForVerification
                             ?? Path.Combine(
                                 Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "PharmacyManagement",
                                 "pending-sales");
                salesRecovery = SalesRecoveryPortForVerification == null
                    ? new SalesWriteRecoveryCoordinator(folder)
                    : new SalesWriteRecoveryCoordinator(folder, SalesRecoveryPortForVerification);
                // A non-null intent must be checked or closed before another invoice can start, as
                // the banner text tells the user.
                salesPending = salesRecovery.Pending();
                salesRecoveryInitialized = true;
                if (salesPending != null)
                {
                    // Passed without a result, so rows get DRAFT-RECOVERY ids and the grid stays
                    // editable.
                    DisplaySalesPending(salesPending, null);
                    SetSalesRecoveryStatus("توجد محاولة بيع محفوظة. تحقق من النتيجة قبل بدء فاتورة أخرى.",
                                           "A saved sales attempt exists. Check its result before starting another invoice.");
                }
            }
            catch (Exception ex)
            {
                salesRecoveryFault = true;
                // Initialized is set even on failure so this method does not run again; the fault
                // flag alone keeps the form locked.
                salesRecoveryInitialized = true;
                // The exception is logged and not rethrown; the banner shows the failure.
                AppDiagnostics.Log("SalesRecoveryOpen", ex);
                SetSalesRecoveryStatus("تعذر فتح استرجاع البيع. احتُفظ بالملف؛ أغلق نافذة البيع الأخرى أو أعد فتح الشاشة بحساب صاحب المحاولة.",
                                       "Cannot open sales recovery. The file is retained; close the other sales window or reopen as the attempt owner.");
            }
            // Runs on both paths, so whichever state resulted is applied to the controls.
            ApplySalesRecoveryLock();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds the cart, customer fields and totals from an intent's snapshot. With a result,
        /// the invoice is shown as saved and the grid is read-only; without one, it is an editable
        /// draft. Throws if the captured session is no longer current.
        /// </summary>
        private void DisplaySalesPending(SalesWriteIntent intent, SalesInvoiceIssueResult result)
        {
            if (!SalesRecoveryCurrent)
                throw new System.UnauthorizedAccessException("تغيرت جلسة استرجاع البيع.");
            var snapshot = intent.Snapshot();
            using var gate = SessionCommitGate.Commit(() => SalesRecoveryCurrent);
            CancelMedicineReads();
            // Raised before the field writes and lowered in finally, even if a write throws.
            customerApplying++;
            try
            {
                // All cart state is cleared together, so grid rows, the unit map, line ids and
                // temporary transactions stay aligned with the snapshot lines.
                BillingGV.Rows.Clear();
                cartUnits.Clear();
                _sessionBillLineIds.Clear();
                tempTransaction.Clear();
                _appliedDiscountPercent = snapshot.DiscountPercent;
                for (var index = 0; index < snapshot.Lines.Count; index++)
                {
                    var line = snapshot.Lines[index];
                    // Row id: with a commercial result every row carries the invoice number, e.g.
                    // C-1042. With a legacy result, the row takes the BillLineIds entry at the
                    // same index. Without a result, rows are DRAFT-RECOVERY-0, DRAFT-RECOVERY-1,
                    // and so on.
                    var id = result != null
                        ? (result.IsCommercial ? "C-" + result.CommercialInvoiceNumber : result.BillLineIds[index])
                        : "DRAFT-RECOVERY-" + index;
                    // A line with a unit takes its price, entered quantity and gross total from
                    // the unit. Other lines use the displayed selling price and compute the total;
                    // e.g. 12.50 times 3 gives 37.50.
                    decimal price = line.Unit?.UnitPrice ?? line.DisplayedSellingPrice;
                    decimal quantity = line.Unit?.EnteredQuantity ?? line.Quantity;
                    decimal total = line.Unit?.GrossTotal ?? price * quantity;
                    var row = BillingGV.Rows.Add(id, line.MedicineName, price, quantity, total);
                    if (line.Unit != null)
                    {
                        // The unit is stored keyed by grid row.
                        cartUnits[BillingGV.Rows[row]] = line.Unit;
                        // The Unit column may not exist, so the cell is written only when it does.
                        if (BillingGV.Columns.Contains("Unit")) BillingGV.Rows[row].Cells["Unit"].Value = line.Unit.Name;
                    }
                    // Only legacy saved lines join the session id set; commercial and draft ids
                    // are not added.
                    if (result != null && !result.IsCommercial) _sessionBillLineIds.Add(id);
                }
                // The result's customer id, when present, takes precedence over the snapshot's.
                _currentCustomerId = result?.CustomerId ?? snapshot.CustomerId;
                cmbCustomerName.Text = snapshot.CustomerName;
                cmbCustomerPhone.Text = snapshot.PhoneNumber;
                txtCustomerAddress.Text = snapshot.CustomerAddress;
                txtInvoiceNotes.Text = snapshot.Notes;
                txtDiscountPercent.Text = snapshot.DiscountPercent.ToString();
                CustomerIdLabel.Text = PresentFormat("رقم العميل: {0}", _currentCustomerId);
                CustomerNameLabel.Text = PresentFormat("اسم العميل: {0}", snapshot.CustomerName);
                CustomerPhoneLabel.Text = PresentFormat("هاتف العميل: {0}", snapshot.PhoneNumber);
                CustomerAddressLabel.Text = PresentFormat("عنوان العميل: {0}", snapshot.CustomerAddress);
                EmployeeLabel.Text = PresentFormat("اسم الكاشير: {0}", snapshot.EmployeeName);
                EmployeeIdLabel.Text = PresentFormat("رقم الكاشير: {0}", snapshot.CashierEmployeeId);
                TimingLabel.Text = FormatSalesTiming(snapshot.InvoiceDate);
                savedLegacyCurrencyText = snapshot.ExpectedCurrencyCode;
                // A commercial number is set only for a commercial result; the print snapshot and
                // unit presentation are reset for this invoice.
                _currentCommercialInvoiceNumber = result?.IsCommercial == true ? result.CommercialInvoiceNumber : null;
                _currentCommercialInvoiceSnapshot = null;
                savedUnitPresentation = null;
                acceptedUnitOrigin = null;
                _isInvoiceSaved = result != null;
                _isInvoiceCancelled = false;
                // Totals come from the result when there is one, otherwise from the snapshot's
                // displayed values. They are formatted to two decimals with the expected currency
                // code, so 37.5 shows as 37.50 followed by the code.
                PriceBDLabel.Text = Present("الإجمالي") + ": " + (result?.GrossTotal ?? snapshot.DisplayedGrossTotal).ToString("N2") + " " + snapshot.ExpectedCurrencyCode;
                PriceADLabel.Text = Present("الصافي") + ": " + (result?.NetTotal ?? snapshot.DisplayedNetTotal).ToString("N2") + " " + snapshot.ExpectedCurrencyCode;
                // A saved result cannot be edited in the grid; a recovered draft can.
                BillingGV.ReadOnly = result != null;
            }
            finally { customerApplying--; }
        }

        /// <summary>
        /// Opens one print choice at a time. The returned selection becomes unusable once the
        /// invoice is no longer saved, is cancelled, or its reference or commercial snapshot
        /// changes. Returns null when a choice is already open or the user makes none.
        /// </summary>
        private async Task<InvoicePrintSelection> ChooseInvoiceIdentityAsync()
        {
            if (invoicePrintSelectionPending) return null;
            invoicePrintSelectionPending = true;
            bool transferred = false;
            // Captured before the await, so the usability check can detect a different invoice
            // loaded in the meantime.
            var preparedReference = GetSavedSalesReference();
            var preparedSnapshot = _currentCommercialInvoiceSnapshot;
            try
            {
                var selection = await InvoicePrintSelection.ChooseAsync(
                    this,
                    false,
                    () => SavedUnitPresentationCurrent()
                          && _isInvoiceSaved && !_isInvoiceCancelled
                          && GetSavedSalesReference() == preparedReference
                          && ReferenceEquals(preparedSnapshot, _currentCommercialInvoiceSnapshot));
                if (selection == null) return null;
                // Ownership of the pending flag passes to the selection: the flag clears when the
                // selection is disposed, not when this method returns.
                selection.Disposed += delegate
                {
                    invoicePrintSelectionPending = false;
                };
                transferred = true;
                return selection;
            }
            finally
            {
                // Cleared here only when no selection was handed out, which covers a null choice
                // and any exception.
                if (!transferred) invoicePrintSelectionPending = false;
            }
        }

        /// <summary>
        /// Shows the preview only while the current print selection is still usable; the lifetime
        /// object is disposed after the dialog returns.
        /// </summary>
        private void ShowInvoicePreview(PrintPreviewDialog preview)
        {
            using var lifetime = new ReportPreviewLifetime(
                preview, () => invoicePrintSelection != null && invoicePrintSelection.CanUse);
            if (lifetime.CanUse) preview.ShowDialog(this);
        }

        /// <summary>
        /// Ends both print jobs by calling their end handlers directly, with no sender and empty
        /// event args.
        /// </summary>
        private void ReleaseInvoicePrintJobs()
        {
            EndA4Print(null, new PrintEventArgs());
            EndThermalPrint(null, new PrintEventArgs());
        }

        /// <summary>
        /// Handles a search request from the medicine box. The query is tried first as a barcode;
        /// if the barcode is not found, the suggested name is used instead, and the match is then
        /// added to the cart. Returns silently when another operation is active or the invoice is
        /// saved, cancelled or in preview.
        /// </summary>
        private async Task ResolveUnifiedSearchAsync(MedicineSearchRequestEventArgs request)
        {
            if (IsDisposed || Disposing || unifiedSearchPending || keyboardAddPending || previewMode || _isInvoiceSaved || _isInvoiceCancelled
                || _isSavingInvoice || medicineCartPending || medicineNamesLoading || medicineBarcodeLoading) return;
            unifiedSearchPending = true;
            // Input revision, session revision and quantity text are captured, so a change to any
            // of them during the lookup abandons the add.
            var inputRevision = unifiedInputRevision;
            var session = SessionContext.CurrentSessionRevision;
            var searchedQuantity = txtQuantity.Text;
            try
            {
                txtBarcode.Text = request.Query;
                var found = await TrySelectMedicineByBarcodeAsync();
                // Example: typing one more character during the lookup increments
                // unifiedInputRevision, so this returns without adding anything.
                if (IsDisposed || Disposing || session != SessionContext.CurrentSessionRevision
                    || inputRevision != unifiedInputRevision || searchedQuantity != txtQuantity.Text)
                    return;
                if (!found)
                {
                    // A failed lookup that did not report not-found stops here with no message.
                    if (!unifiedBarcodeNotFound) return;
                    // The suggestion is used only if it is among the box's current items;
                    // otherwise a no-match status is shown.
                    if (request.Suggestion == null || !MediComboCb.Items.Contains(request.Suggestion))
                    {
                        UiTheme.SetStatus(lblStockStatus, Present("لا توجد أصناف مطابقة للاسم أو الباركود."), false);
                        return;
                    }
                    MediComboCb.SelectedItem = request.Suggestion;
                }
                // Reached both after a barcode hit and after a suggestion is accepted.
                await AddSelectedMedicineFromKeyboardAsync();
                if (!IsDisposed && !Disposing)
                {
                    // Focus returns to the box with its text selected, so the next scan or typed
                    // name replaces it.
                    MediComboCb.Focus();
                    MediComboCb.SelectAll();
                }
            }
            catch (Exception ex)
            {
                // Errors are reported only while the form is still alive.
                if (!IsDisposed && !Disposing) UiTheme.ShowOperationIssue(this, "البحث وإضافة الصنف", ex);
            }
            finally { unifiedSearchPending = false; }
        }
        /// <summary>
        /// Wires the medicine box. Search requests go to ResolveUnifiedSearchAsync, and text
        /// changes advance the input revision and cancel reads during a search. A commit adds the
        /// selected item unless a search is running. It also attaches the invoice state subtitle.
        /// </summary>
        private void ConfigureUnifiedMedicineSearch()
        {
            MediComboCb.ConfigureSearch(presentationLeftToRight);
            MediComboCb.SearchRequested += async (_, request) => await ResolveUnifiedSearchAsync(request);
            MediComboCb.TextChanged += (_, _) =>
            {
                if (medicineBarcodeApplyingSelection) return;
                unifiedInputRevision++;
                // Editing while a search awaits cancels its barcode, selection and cart reads; the
                // revision increment then makes that search discard its result.
                if (unifiedSearchPending) { CancelMedicineBarcodeRead(); medicineSelectionCancellation?.Cancel(); medicineCartCancellation?.Cancel(); }
            };
            MediComboCb.AccessibleName = Present("اسم الصنف أو الباركود");
            MediComboCb.AccessibleDescription = Present("اكتب الاسم أو امسح الباركود. Enter للإضافة، والأسهم لاختيار اسم.");
            MediComboCb.TabIndex = 0;
            // The barcode box is left out of Tab order, since the medicine box accepts both names
            // and barcodes.
            txtBarcode.TabStop = false;
            MediComboCb.CommitRequested += async (_, _) => { if (!unifiedSearchPending) await AddSelectedMedicineFromKeyboardAsync(); };
            // The subtitle describes the preview, saving, cancelled and saved states along with
            // the saved reference, and credit availability is refreshed each time it is described.
            refreshInvoiceState = CommerceInvoiceState.Attach(this, lblBillingSubtitle, () =>
            {
                UpdateCustomerCreditAvailabilityPresentation();
                return CommerceInvoiceState.Describe(
                    presentationLeftToRight, previewMode, _isSavingInvoice, _isInvoiceCancelled, false,
                    _isInvoiceSaved, GetSavedSalesReference());
            });
        }
        /// <summary>
        /// Adds the item selected in the medicine box. It refreshes the item first and gives up if
        /// the refresh fails, the selection changed meanwhile, or the form closed. A blank quantity
        /// is reset to the default before adding.
        /// </summary>
        private async Task AddSelectedMedicineFromKeyboardAsync()
        {
            if (keyboardAddPending || previewMode || _isInvoiceSaved || _isInvoiceCancelled || _isSavingInvoice
                || medicineCartPending || medicineNamesLoading || medicineBarcodeLoading) return;
            keyboardAddPending = true;
            try
            {
                var selected = System.Convert.ToString(MediComboCb.SelectedItem);
                if (string.IsNullOrWhiteSpace(selected)) return;
                CancelMedicineBarcodeRead();
                // Comparing the selected text after the await catches a selection that changed
                // while the refresh ran.
                if (!await RefreshSelectedMedicineAsync() || selected != System.Convert.ToString(MediComboCb.SelectedItem) || IsDisposed || Disposing) return;
                if (string.IsNullOrWhiteSpace(txtQuantity.Text)) ResetQuantityToDefault();
                await AddMedicineToCartAsync();
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing) UiTheme.ShowOperationIssue(this, "إضافة الصنف", ex);
            }
            finally { keyboardAddPending = false; }
        }
        /// <summary>
        /// Adds a read-only column that shows the stock last read for each row; the formatting
        /// handler is detached before being attached, so it runs only once per cell.
        /// </summary>
        private void AddStockPreviewColumn()
        {
            var column = new DataGridViewTextBoxColumn
            {
                Name = "AvailableStock",
                HeaderText = Present("آخر رصيد"),
                ReadOnly = true,
                ToolTipText = Present("آخر رصيد تمت قراءته؛ يُتحقق من المخزون الحالي عند الحفظ.")
            };
            BillingGV.Columns.Add(column);
            BillingGV.CellFormatting -= FormatStockPreview;
            BillingGV.CellFormatting += FormatStockPreview;
        }

        /// <summary>
        /// Reads the stock from the row's Tag. An int is shown with group separators and no
        /// decimals, e.g. 1250 as 1,250 under an en-US culture; any other Tag, including null, is
        /// shown as a dash.
        /// </summary>
        private void FormatStockPreview(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || BillingGV.Columns[e.ColumnIndex].Name != "AvailableStock") return;
            e.Value = BillingGV.Rows[e.RowIndex].Tag is int stock ? stock.ToString("N0") : "—";
            e.FormattingApplied = true;
        }
    }
}
