/*
 * Handles the purchase invoice form's unified name-or-barcode search, adding items from the
 * keyboard, date warnings, a price comparison column and the frozen unit snapshot used to print a
 * saved invoice. The async entry points return early while a conflicting pending flag is set.
 * ResolveUnifiedSearchAsync also captures revision counters and input snapshots before awaiting
 * and drops results if they changed. Printing a saved invoice needs acceptedUnitOrigin to match
 * the current purchase id and a row identity built from every grid cell. Any mismatch clears
 * savedUnitPresentation and blocks printing. Present and PresentFormat pick translated text when
 * the layout runs left to right.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AntdUI;
using PharmacyManagement.Domain;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
#nullable enable
namespace telvitia
{
    public partial class Purchases : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// The preview is shown only while this is non-null and reports CanUse.
        /// </summary>
        private InvoicePrintSelection? invoicePrintSelection;
        /// <summary>
        /// Stays set while the selection dialog runs and, after a selection is returned, until that
        /// selection is disposed, so only one selection exists at a time.
        /// </summary>
        private bool invoicePrintSelectionPending;
        private bool unifiedSearchPending;
        /// <summary>
        /// Bumped on each edit of the combo box text, except while a barcode result is being
        /// applied, so a search that awaited can tell the input moved on.
        /// </summary>
        private long unifiedInputRevision;
        private bool keyboardAddPending;
        private Action? refreshInvoiceState;
        private ErrorProvider? purchaseDateWarnings;
        private readonly HashSet<string> _sessionPurchaseDetailIds = new HashSet<string>();
        private string? currentPurchaseId = null;
        private MedicineUnitPicker? medicineUnitPicker;
        /// <summary>
        /// Keyed by the grid row object; rows without an entry read as null through CartUnit.
        /// </summary>
        private readonly Dictionary<DataGridViewRow, MedicineUnitSelection?> cartUnits = new Dictionary<DataGridViewRow, MedicineUnitSelection?>();
        /// <summary>
        /// Keyed by the DetailId cell. It is set only by FreezeSavedUnitPresentation after every
        /// row checks out, and is cleared whenever the origin stops matching.
        /// </summary>
        private Dictionary<string, MedicineUnitSelection?>? savedUnitPresentation;
        /// <summary>
        /// Captured lazily on the first RequireSavedUnitOrigin call from the purchase id and the
        /// row identity at that moment.
        /// </summary>
        private MedicineUnitPresentationContext? acceptedUnitOrigin;
        private bool isPurchaseSaved = false; // حالة الفاتورة المحفوظة
        private bool isSavingPurchase;
        private PurchaseWriteRecoveryCoordinator? purchaseRecovery;
        private bool recoveredPurchaseCancelled;
        private bool purchaseRecoveryUnresolved;
        private CancellationTokenSource? purchaseRecoveryCancellation;
        private CancellationTokenSource? purchaseWriteCancellation;
        private DateTime? purchaseBusinessDate;
        private string? purchaseSystemCurrencyCode;
        internal string? PurchaseRecoveryDirectory;
        private bool isSyncingSupplierSelection = false; // لمنع التكرار عند التحديث
        /// <summary>
        /// While this is non-null, unified search and keyboard adding refuse to start.
        /// </summary>
        private CancellationTokenSource? barcodeReadCancellation;
        private long barcodeReadVersion;
        private bool applyingBarcodeResult;
        private bool changingContentDirection;
        /// <summary>
        /// UnitCatalogEnabled compares this against the default factory. Assigning any other
        /// delegate turns the unit catalog off.
        /// </summary>
        internal Func<PurchaseBarcodeReadSession> BarcodeSessionFactory = ApplicationServices.CreatePurchaseBarcodeReadSession;
        private readonly bool previewMode;
        private readonly bool presentationLeftToRight;
        private bool purchasesPresentationReady;
        private bool _commercialInventoryEnabled;
        private SalesShortcutProfile shortcutProfile = SalesShortcutProfile.Defaults;
        /// <summary>
        /// Target of the Ctrl+C cart copy; it writes to the clipboard unless replaced.
        /// </summary>
        private Action<string> cartCopyWriter = System.Windows.Forms.Clipboard.SetText;
        private bool purchaseHistoryRequiresReload;
        private readonly Func<IReadOnlyList<PharmacyManagement.Application.PurchaseHistoryRecord>>? purchaseHistoryLoader;
        private readonly IPurchaseInvoiceCancellationOperation purchaseCancellationOperation;
        private bool applyingPurchaseGridSizing;
        private bool rebuildingPurchaseGrid;
        private CancellationTokenSource? namesReadCancellation;
        private long namesReadVersion;
        private bool namesReadPending;
        private bool readingMedicinePrice;
        private bool unifiedBarcodeNotFound;
        private CancellationTokenSource? startupLookupCancellation;
        private long startupLookupVersion;
        private bool startupLookupsReady;
        private bool fullStartupPending;
        private CancellationTokenSource? selectionReadCancellation;
        private long selectionReadVersion;
        private bool selectionReadPending;
        private CancellationTokenSource? quantityReadCancellation;
        private long quantityReadVersion;
        private bool quantityReadPending;
        private bool reservingPurchaseNumber;
        private IContainer? components;
        private System.Windows.Forms.Panel pnlPurchasesHeader;
        private System.Windows.Forms.Label lblTabHistory;
        private System.Windows.Forms.Label lblTabCart;
        private System.Windows.Forms.Label btnClosePurchases;
        private System.Windows.Forms.Label lblPurchasesSubtitle;
        private System.Windows.Forms.Label lblPurchasesTitle;
        private System.Windows.Forms.Panel pnlPurchasesMain;
        private System.Windows.Forms.Panel pnlPurchaseHistory;
        private AntdUI.Button btnBackToPurchase;
        private System.Windows.Forms.Label lblHistoryTitle;
        private DataGridView PurchaseHistoryGV;
        private System.Windows.Forms.Label lblHistorySubtitle;
        private System.Windows.Forms.Panel pnlPurchasesSidebar;
        private System.Windows.Forms.Panel pnlPurchaseCartHost;
        private System.Windows.Forms.Panel pnlPurchaseTotals;
        private System.Windows.Forms.Label lblCartTitle;
        private System.Windows.Forms.Label lblSidebarTitle;
        private System.Windows.Forms.Label lblProductSection;
        private System.Windows.Forms.Panel pnlPurchasesActions;
        private FlowLayoutPanel flowFooterButtons;
        private AntdUI.Input txtQuantity;
        private System.Windows.Forms.Label lblQuantity;
        private AntdUI.Button btnAddToPurchase;
        private AntdUI.Button btnBack;
        private AntdUI.Button btnPreviewPrint;
        private AntdUI.Button btnPrintA4;
        private System.Windows.Forms.Panel pnlPurchasesFooter;
        private MedicineSearchComboBox MediComboCb;
        private AntdUI.Input txtBarcode;
        private System.Windows.Forms.Label lblBarcode;
        private System.Windows.Forms.Label lblStockInfo;
        private System.Windows.Forms.Label lblPurchasesFooterText;
        private DataGridView PurchasesGV;
        private System.Windows.Forms.Label PriceBDLabel;
        private AntdUI.Select SelectEmployee;
        private System.Windows.Forms.Label lblCashier;
        private System.Windows.Forms.Label lblSupplier;
        private System.Windows.Forms.Label lblNotes;
        private AntdUI.Select cmbSupplier;
        private System.Windows.Forms.Label lblPurchaseEmployee;
        private System.Windows.Forms.Label lblPurchaseSupplier;
        private System.Windows.Forms.Label lblPurchaseTiming;
        private AntdUI.Button btnConfirmPurchase;
        private System.Windows.Forms.Label PriceADLabel;
        private AntdUI.Button btnClearPurchase;
        private AntdUI.Button btnSaveOnly;
        private System.Windows.Forms.TextBox txtPurchaseNotesInput;
        private AntdUI.DatePicker dtpProdDate;
        private AntdUI.DatePicker dtpExpDate;
        private System.Windows.Forms.Label lblProdDate;
        private System.Windows.Forms.Label lblExpDate;
        private PurchaseA4PrintLayout? purchaseA4PrintJob;
        private ThermalInvoicePrintLayout? purchaseThermalPrintJob;

        /// <summary>
        /// Returns null at once if a selection is already pending. The captured reference lets the
        /// usability check fail once the form moves to another purchase id. On success the pending
        /// flag is handed to the selection's Disposed event; otherwise finally clears it.
        /// </summary>
        private async Task<InvoicePrintSelection?> ChooseInvoiceIdentityAsync()
        {
            if (invoicePrintSelectionPending) return null;
            invoicePrintSelectionPending = true;
            bool transferred = false;
            string? reference = currentPurchaseId;
            try
            {
                // Re-evaluated later by the selection. It stays usable only while the snapshot is
                // current, the invoice is saved, the id is unchanged and no recovery is
                // unresolved.
                var selection = await InvoicePrintSelection.ChooseAsync(this, true, () => SavedUnitPresentationCurrent() && isPurchaseSaved && currentPurchaseId == reference && !purchaseRecoveryUnresolved);
                if (selection == null) return null;
                selection.Disposed += delegate { invoicePrintSelectionPending = false; };
                transferred = true;
                return selection;
            }
            finally { if (!transferred) invoicePrintSelectionPending = false; }
        }

        /// <summary>
        /// The guard is disposed when the method ends, whether or not the dialog was shown.
        /// </summary>
        private void ShowInvoicePreview(PrintPreviewDialog preview)
        {
            using var guard = new ReportPreviewLifetime(preview, () => invoicePrintSelection != null && invoicePrintSelection.CanUse);
            if (guard.CanUse) preview.ShowDialog(this);
        }

        /// <summary>
        /// Calls both end-print handlers directly with a null sender and fresh event args so the A4
        /// and thermal jobs end the same way they do after printing.
        /// </summary>
        private void ReleaseInvoicePrintJobs()
        {
            EndPurchaseA4Print(null, new System.Drawing.Printing.PrintEventArgs());
            EndPurchaseThermalPrint(null, new System.Drawing.Printing.PrintEventArgs());
        }


        /// <summary>
        /// Copies the query into the barcode box and tries a barcode lookup. If that finds nothing,
        /// it can fall back to the combo's suggestion, then adds the item. If the session, input
        /// revision or quantity text changed during the await, the result is discarded silently.
        /// For example, typing more characters during the lookup bumps the revision and no item is
        /// added.
        /// </summary>
        private async Task ResolveUnifiedSearchAsync(MedicineSearchRequestEventArgs request)
        {
            if (IsDisposed || Disposing || unifiedSearchPending || keyboardAddPending || previewMode || isPurchaseSaved
                || isSavingPurchase || purchaseRecoveryUnresolved || namesReadPending || fullStartupPending
                || barcodeReadCancellation != null)
                return;
            unifiedSearchPending = true;
            long revision = unifiedInputRevision;
            long session = SessionContext.CurrentSessionRevision;
            string quantitySnapshot = txtQuantity.Text;
            try
            {
                txtBarcode.Text = request.Query;
                bool found = await TrySelectMedicineByBarcodeAsync();
                if (IsDisposed || Disposing || session != SessionContext.CurrentSessionRevision
                    || revision != unifiedInputRevision || quantitySnapshot != txtQuantity.Text) return;
                if (!found)
                {
                    // A false result with unifiedBarcodeNotFound unset ends here without a status
                    // message or fallback.
                    if (!unifiedBarcodeNotFound) return;
                    // The suggestion must still be among the combo items, because the list may
                    // have been reloaded during the lookup.
                    if (request.Suggestion == null || !MediComboCb.Items.Contains(request.Suggestion))
                    {
                        UiTheme.SetStatus(lblStockInfo, Present("لا توجد أصناف مطابقة للاسم أو الباركود."), false);
                        return;
                    }
                    MediComboCb.SelectedItem = request.Suggestion;
                }
                await AddSelectedMedicineFromKeyboardAsync();
                if (!IsDisposed && !Disposing)
                {
                    MediComboCb.Focus();
                    MediComboCb.SelectAll();
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing) UiTheme.ShowOperationIssue(this, "البحث وإضافة الصنف", ex);
            }
            finally
            {
                unifiedSearchPending = false;
            }
        }

        /// <summary>
        /// Every call attaches the handlers again, so a second call would make each event run its
        /// handler twice.
        /// </summary>
        private void ConfigureUnifiedMedicineSearch()
        {
            MediComboCb.ConfigureSearch(presentationLeftToRight);
            MediComboCb.SearchRequested += async (s, e) => await ResolveUnifiedSearchAsync(e);
            MediComboCb.TextChanged += (s, e) =>
            {
                if (applyingBarcodeResult) return;
                unifiedInputRevision++;
                if (unifiedSearchPending)
                {
                    // Cancels reads started for the earlier text so they cannot apply results over
                    // the new input.
                    CancelBarcodeRead();
                    CancelSelectionRead();
                    CancelQuantityRead();
                }
            };
            MediComboCb.AccessibleName = Present("اسم الصنف أو الباركود");
            MediComboCb.AccessibleDescription = Present("اكتب الاسم أو امسح الباركود. Enter للإضافة، والأسهم لاختيار اسم.");
            // Sets tab order in this sequence, with indexes 0 through 8.
            Control[] flow = { cmbSupplier, MediComboCb, txtQuantity, btnAddToPurchase, dtpProdDate, dtpExpDate, SelectEmployee, txtPurchaseNotesInput, btnConfirmPurchase };
            for (int order = 0; order < flow.Length; order++) { flow[order].TabIndex = order; flow[order].TabStop = true; }
            // The notes box sits inside a container, so the container gets the same index to keep
            // tabbing in sequence.
            txtPurchaseNotesInput.Parent!.TabIndex = txtPurchaseNotesInput.TabIndex;
            // The barcode box is filled by the search itself, so it is left out of tabbing.
            txtBarcode.TabStop = false;
            MediComboCb.CommitRequested += async (s, e) =>
            {
                // Skipped while a unified search runs, because that search adds the item itself.
                if (!unifiedSearchPending) await AddSelectedMedicineFromKeyboardAsync();
            };
            txtQuantity.KeyDown += async (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                // Suppressing the key stops Enter from reaching the input as a keystroke.
                e.Handled = e.SuppressKeyPress = true;
                if (!unifiedSearchPending) await AddSelectedMedicineFromKeyboardAsync();
            };
            refreshInvoiceState = CommerceInvoiceState.Attach(this, lblPurchasesSubtitle,
                () => CommerceInvoiceState.Describe(presentationLeftToRight, previewMode, isSavingPurchase, recoveredPurchaseCancelled, purchaseRecoveryUnresolved, isPurchaseSaved, Convert.ToString(currentPurchaseId, CultureInfo.InvariantCulture)));
            purchaseDateWarnings = new ErrorProvider { ContainerControl = this, BlinkStyle = ErrorBlinkStyle.NeverBlink };
            dtpProdDate.ValueChanged += (s, e) => RefreshPurchaseDateWarnings();
            dtpExpDate.ValueChanged += (s, e) => RefreshPurchaseDateWarnings();
            // The ErrorProvider is disposed with the form.
            Disposed += (s, e) => purchaseDateWarnings.Dispose();
            RefreshPurchaseDateWarnings();
        }

        /// <summary>
        /// A blank quantity defaults to "1". Pending selection and quantity reads are cancelled
        /// first so they cannot overwrite the form while the cart add runs.
        /// </summary>
        private async Task AddSelectedMedicineFromKeyboardAsync()
        {
            if (keyboardAddPending || previewMode || isPurchaseSaved || isSavingPurchase || purchaseRecoveryUnresolved
                || namesReadPending || fullStartupPending || barcodeReadCancellation != null) return;
            keyboardAddPending = true;
            try
            {
                if (string.IsNullOrWhiteSpace(txtQuantity.Text)) txtQuantity.Text = "1";
                CancelSelectionRead();
                CancelQuantityRead();
                await AddMedicineToCartAsync();
            }
            finally { keyboardAddPending = false; }
        }

        /// <summary>
        /// An empty message clears that picker's error icon, and the same text becomes its
        /// accessible description.
        /// </summary>
        private void RefreshPurchaseDateWarnings()
        {
            if (purchaseDateWarnings == null) return;
            var production = dtpProdDate.Value;
            var expiry = dtpExpDate.Value;
            string production_message = !production.HasValue ? Present("تاريخ الإنتاج مطلوب.") : production.Value.Date > DateTime.Today ? Present("تاريخ الإنتاج لا يمكن أن يكون في المستقبل.") : string.Empty;
            // Checks run in order: missing date, then not after the production date, then expiry
            // today or earlier. For example, production and expiry both set to today gives the
            // "after production" message, not the expired warning.
            string expiry_message = !expiry.HasValue ? Present("تاريخ الانتهاء مطلوب.") : production.HasValue && expiry.Value.Date <= production.Value.Date ? Present("الانتهاء يجب أن يكون بعد الإنتاج.") : expiry.Value.Date <= DateTime.Today ? Present("تنبيه: الصنف منتهي الصلاحية.") : string.Empty;
            purchaseDateWarnings.SetError(dtpProdDate, production_message);
            purchaseDateWarnings.SetError(dtpExpDate, expiry_message);
            dtpProdDate.AccessibleDescription = production_message;
            dtpExpDate.AccessibleDescription = expiry_message;
        }

        private void AddPurchasePriceComparisonColumn()
        {
            PurchasesGV.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "PreviousBuyingPrice",
                ReadOnly = true,
                HeaderText = Present("السابق / التغير"),
                ToolTipText = Present("سعر هذه الوحدة المسجل عند إضافتها / التغير في سعرها.")
            });
            // Removing before adding keeps one subscription if the column is added again.
            PurchasesGV.CellFormatting -= FormatPurchasePriceComparison;
            PurchasesGV.CellFormatting += FormatPurchasePriceComparison;
        }

        /// <summary>
        /// The previous price comes from the unit's CatalogPrice, or from row.Tag when the row has
        /// no unit. For example, a previous price of 10.00 and a buying price of 12.50 shows
        /// "10.00", then "↑ 2.50" in the warning colour. A drop shows "↓" in the primary colour.
        /// </summary>
        private void FormatPurchasePriceComparison(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || PurchasesGV.Columns[e.ColumnIndex].Name != "PreviousBuyingPrice") return;
            var row = PurchasesGV.Rows[e.RowIndex];
            // Tells the grid to use e.Value as given, without its own formatting.
            e.FormattingApplied = true;
            e.CellStyle.ForeColor = UiTheme.Text;
            MedicineUnitSelection? unit = CartUnit(row);
            if (!decimal.TryParse(Convert.ToString(unit == null ? row.Tag : unit.CatalogPrice, CultureInfo.CurrentCulture), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal previousPrice)
                || previousPrice < 0
                || !decimal.TryParse(Convert.ToString(row.Cells["BuyingPrice"].Value, CultureInfo.CurrentCulture), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal buyingPrice)
                || buyingPrice < 0)
            {
                // Unparsable or negative prices show a dash instead of a comparison.
                e.Value = "—";
                return;
            }

            decimal delta = buyingPrice - previousPrice;
            e.Value = previousPrice.ToString("N2", CultureInfo.CurrentCulture) + Environment.NewLine
                + (delta > 0 ? "↑ " : delta < 0 ? "↓ " : "= ") + Math.Abs(delta).ToString("N2", CultureInfo.CurrentCulture);
            e.CellStyle.ForeColor = delta > 0 ? UiTheme.Warning : delta < 0 ? UiTheme.Primary : UiTheme.Text;
        }

        /// <summary>
        /// Delegate equality compares target and method, so a fresh delegate to the same static
        /// method still counts as the default.
        /// </summary>
        private bool UnitCatalogEnabled => !previewMode && BarcodeSessionFactory == new Func<PurchaseBarcodeReadSession>(ApplicationServices.CreatePurchaseBarcodeReadSession);
        /// <summary>
        /// Each value is prefixed with its length, so cells "12" and "3" give "2:12|1:3" and cannot
        /// collide with other splits. Any edited cell or currency change alters the string.
        /// </summary>
        private string SavedUnitRowIdentity() => CurrencyText + "|" + string.Join("|", PurchasesGV.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).SelectMany(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value, CultureInfo.InvariantCulture) ?? string.Empty))
            .Select(v => v.Length.ToString() + ":" + v));
        /// <summary>
        /// Throws and drops the snapshot if the purchase id or any cell differs from the origin
        /// captured earlier.
        /// </summary>
        private MedicineUnitPresentationContext RequireSavedUnitOrigin()
        {
            acceptedUnitOrigin ??= new MedicineUnitPresentationContext(currentPurchaseId, SavedUnitRowIdentity());
            if (!acceptedUnitOrigin.Matches(currentPurchaseId, SavedUnitRowIdentity())) { savedUnitPresentation = null; throw new InvalidOperationException("تغير سياق الفاتورة المحفوظة؛ أعد فتحها من السجل قبل الطباعة."); }
            return acceptedUnitOrigin;
        }
        /// <summary>
        /// Unsaved or preview invoices need no snapshot, so they count as current. Otherwise a
        /// stale check also clears the snapshot.
        /// </summary>
        private bool SavedUnitPresentationCurrent()
        {
            if (previewMode || !isPurchaseSaved) return true;
            bool current = !IsDisposed && !Disposing && acceptedUnitOrigin != null && acceptedUnitOrigin.Matches(currentPurchaseId, SavedUnitRowIdentity()) && savedUnitPresentation != null;
            if (!current) savedUnitPresentation = null;
            return current;
        }

        private void GuardFrozenUnitPresentation()
        {
            if (!SavedUnitPresentationCurrent()) throw new InvalidOperationException("لقطة الفاتورة غير مكتملة أو تغيرت الجلسة؛ أعد فتحها من السجل قبل الطباعة.");
        }

        /// <summary>
        /// Unsaved or preview rows use the live cart unit. Saved rows must have an entry under
        /// their DetailId in the validated snapshot, or printing stops.
        /// </summary>
        private MedicineUnitSelection? PrintUnit(DataGridViewRow row)
        {
            if (!isPurchaseSaved || previewMode) return CartUnit(row);
            GuardFrozenUnitPresentation();
            if (savedUnitPresentation == null || !savedUnitPresentation.TryGetValue(Convert.ToString(row.Cells["DetailId"].Value)!, out MedicineUnitSelection? unit))
                throw new InvalidOperationException("لم تكتمل لقطة وحدات الفاتورة المحفوظة؛ أعد تحميلها قبل الطباعة.");
            return unit;
        }

        /// <summary>
        /// The snapshot is cleared first, so any failed check leaves it null. Each row needs a
        /// non-blank DetailId present in the frozen map. A frozen null is refused when the cart had
        /// a unit. Price, quantity and total must equal the cells exactly. A duplicate DetailId
        /// makes copy.Add throw, and the count check rejects extra entries in the frozen map.
        /// </summary>
        internal void FreezeSavedUnitPresentation(IReadOnlyDictionary<string, MedicineUnitSelection?> frozen)
        {
            savedUnitPresentation = null;
            RequireSavedUnitOrigin();
            if (frozen == null) throw new ArgumentNullException(nameof(frozen));
            var copy = new Dictionary<string, MedicineUnitSelection?>(StringComparer.Ordinal);
            foreach (DataGridViewRow row in PurchasesGV.Rows)
            {
                if (row.IsNewRow) continue;
                string key = Convert.ToString(row.Cells["DetailId"].Value)!;
                if (string.IsNullOrWhiteSpace(key) || !frozen.TryGetValue(key, out MedicineUnitSelection? unit) || (CartUnit(row) != null && unit == null))
                    throw new InvalidOperationException("لقطة وحدات الفاتورة غير مكتملة؛ الطباعة محظورة.");
                if (unit != null && (unit.UnitPrice != Convert.ToDecimal(row.Cells["BuyingPrice"].Value) || unit.EnteredQuantity != Convert.ToDecimal(row.Cells["Quantity"].Value) || unit.GrossTotal != Convert.ToDecimal(row.Cells["TotalAmount"].Value)))
                    throw new InvalidOperationException("لقطة وحدة الفاتورة لا تطابق السطر المعروض؛ الطباعة محظورة.");
                copy.Add(key, unit);
            }
            if (copy.Count != frozen.Count) throw new InvalidOperationException("لقطة وحدات الفاتورة لا تطابق عدد السطور المعروضة.");
            savedUnitPresentation = copy;
        }
        /// <summary>
        /// Keys come in grid order and skip the new-row placeholder.
        /// </summary>
        private string[] SavedUnitLineKeys() => PurchasesGV.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells["DetailId"].Value)!).ToArray();
        private void LoadSavedUnitPresentation()
        {
            savedUnitPresentation = null;
            MedicineUnitPresentationContext origin = RequireSavedUnitOrigin();
            FreezeSavedUnitPresentation(MedicineUnitInvoiceBridge.ReadSavedPresentation("Purchase", SavedUnitLineKeys(), origin));
        }
        /// <summary>
        /// The origin and keys are captured on the UI thread before the read runs on the thread
        /// pool. Afterwards the token, the form's state and the origin match are checked again, and
        /// any failure surfaces as cancellation.
        /// </summary>
        private async Task LoadSavedUnitPresentationAsync(CancellationToken token)
        {
            savedUnitPresentation = null;
            MedicineUnitPresentationContext origin = RequireSavedUnitOrigin();
            string[] keys = SavedUnitLineKeys();
            var loaded = await Task.Run(() => MedicineUnitInvoiceBridge.ReadSavedPresentation("Purchase", keys, origin), token);
            token.ThrowIfCancellationRequested();
            if (this.IsDisposed || this.Disposing || !origin.Matches(currentPurchaseId, SavedUnitRowIdentity())) throw new OperationCanceledException(token);
            FreezeSavedUnitPresentation(loaded);
        }

        internal MedicineUnitSelection? CartUnit(DataGridViewRow row) => cartUnits.TryGetValue(row, out var unit) ? unit : null;



        /// <summary>
        /// Empty until a currency code is known, so amounts then print without one.
        /// </summary>
        private string CurrencyText => purchaseSystemCurrencyCode ?? string.Empty;

        private string FormatMoney(decimal amount)
        {
            // For example, 1234.5 becomes "1,234.50" in a culture grouping with commas, then a
            // space and the currency code.
            return string.Format("{0:N2} {1}", amount, CurrencyText);
        }

        internal bool PresentationLeftToRight => presentationLeftToRight;

        internal void RestorePurchasesPresentation()
        {
            // Does nothing until the presentation has been set up once, or after disposal.
            if (!purchasesPresentationReady || IsDisposed || Disposing) return;
            ApplyPresentation();
            CommerceWorkspaceTheme.RefreshLayout(this);
        }

        SalesShortcutProfile ICommerceShortcutHints.ShortcutHints => shortcutProfile;

        internal void ApplyShortcutProfile(SalesShortcutProfile profile)
        {
            // A null profile throws before the sidebar is laid out again.
            shortcutProfile = profile ?? throw new ArgumentNullException(nameof(profile));
            CommerceWorkspaceTheme.LayoutPurchaseSidebar(this);
        }

        private void OnShortcutProfileChanged(string userName)
        {
            if (IsDisposed || Disposing || previewMode) return;
            // Only changes for the signed-in user are applied, comparing names case-insensitively.
            // A failed load is logged and the current profile kept.
            if (!string.Equals(userName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)) return;
            try { ApplyShortcutProfile(new SalesShortcutProfileStore(SalesShortcutProfileStore.DefaultDirectory).Load(SessionContext.CurrentUser)); }
            catch (Exception ex) { AppDiagnostics.Log("PurchasesShortcutSettingsReload", ex); }
        }


        private void CartGridKeyDown(object? sender, KeyEventArgs args)
        {
            if (args.Control && args.KeyCode == Keys.C)
            {
                string? text = SelectedCartRowText();
                if (text != null) cartCopyWriter(text);
                // The key is consumed even when no row is copied, so the grid's own copy never
                // runs.
                args.Handled = args.SuppressKeyPress = true;
            }
        }

        private string? SelectedCartRowText()
        {
            DataGridViewRow? row = PurchasesGV.CurrentRow;
            if (row == null || row.IsNewRow) return null;
            // Name, quantity and total joined by tabs. Null for no current row or the new-row
            // placeholder.
            return string.Join("\t", Convert.ToString(row.Cells["MedName"].Value), Convert.ToString(row.Cells["Quantity"].Value), Convert.ToString(row.Cells["TotalAmount"].Value));
        }
        

        
        public Purchases()
            : this(false, UiLanguageCatalog.IsEnglishActive, null, null)
        {
        }

        internal Purchases(bool previewMode)
            : this(previewMode, UiLanguageCatalog.IsEnglishActive, null, null)
        {
        }

        private void ApplyPurchaseValueCaptions()
        {
            // Returns early until the caption labels exist.
            if (lblPurchaseTiming == null) return;
            lblPurchaseTiming.Text = Present("التوقيت");
            lblPurchaseSupplier.Text = Present("المورد:");
            lblPurchaseEmployee.Text = Present("الموظف:");
        }

        /// <summary>
        /// Arabic text is the source string; it is translated only for the left-to-right
        /// presentation.
        /// </summary>
        private string Present(string arabicText) => presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        private string PresentFormat(string template, params object[] values) => UiLanguageCatalog.Format(presentationLeftToRight, template, values);
    }
}
#nullable restore
