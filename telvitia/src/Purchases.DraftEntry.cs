/*
 * Drives draft entry on the purchase screen: loading suppliers, employees, currency and inventory
 * mode at startup; resolving a medicine by barcode or by combo selection; checking typed
 * quantities against stock; reserving an invoice number; and summing grid totals. Every
 * asynchronous read follows one pattern: cancel the previous read of its kind, bump that kind's
 * version counter, store a fresh CancellationTokenSource, snapshot the relevant inputs, await the
 * session services, then drop the result if the token was cancelled, the form is closing, the
 * version moved, the session is no longer current, or any snapshotted input changed. The barcode
 * read and number reservation share one cancellation slot and version. While results are written
 * back into controls, applyingBarcodeResult makes the selection and quantity handlers return
 * early.
 */
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace telvitia
{
    public partial class Purchases : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// Returns true and shows a status message when some load or read is still in flight, so
        /// the caller should abort its action. It returns false only when startup has finished,
        /// lookups are ready and no barcode, quantity, selection, names or startup read is pending.
        /// The checks run in a fixed order: full startup, then number reservation, then lookup
        /// readiness, then pending reads.
        /// </summary>
        private bool RejectPendingBarcodeAction()
        {
            if (fullStartupPending)
            {
                UiTheme.SetStatus(lblStockInfo,
                    Present("جاري تحميل بيانات المشتريات. انتظر اكتمال التحميل."),
                    visuallyDominant: false);
                return true;
            }
            if (reservingPurchaseNumber)
            {
                UiTheme.SetStatus(lblStockInfo,
                    Present("جاري حجز رقم فاتورة المشتريات. انتظر اكتمال الحجز."),
                    visuallyDominant: false);
                return true;
            }
            // A null startup source with lookups not ready means the last load ended without
            // success, so the message asks the user to reopen the screen; a live source means
            // loading is still under way.
            if (!startupLookupsReady)
            {
                UiTheme.SetStatus(lblStockInfo,
                    Present(startupLookupCancellation == null
                        ? "لم يكتمل تحميل بيانات المشتريات. أغلق الشاشة وأعد فتحها."
                        : "جاري تحميل الموردين والموظفين. انتظر اكتمال التحميل."),
                    visuallyDominant: false);
                return true;
            }
            // Nothing is pending, so the caller may go ahead.
            if (barcodeReadCancellation == null && !quantityReadPending
                && !selectionReadPending && !namesReadPending
                && startupLookupCancellation == null) return false;
            // Item-read wording is chosen for price, quantity, selection, names or startup reads;
            // otherwise a plain barcode search is running.
            UiTheme.SetStatus(lblStockInfo,
                Present(readingMedicinePrice || quantityReadPending
                    || selectionReadPending || namesReadPending
                    || startupLookupCancellation != null
                    ? "جاري قراءة الصنف. انتظر اكتمال القراءة أو غيّر الإدخال لإلغائها."
                    : "جاري البحث بالباركود. انتظر اكتمال القراءة أو غيّر الإدخال لإلغائها."),
                visuallyDominant: false);
            return true;
        }

        /// <summary>
        /// Stops any barcode read or number reservation. Bumping the version makes an awaiting
        /// continuation see a mismatch and discard its result. The field is detached before Cancel
        /// so the old read's finally block, finding a different reference, leaves any newer source
        /// alone. reservingPurchaseNumber is cleared here because reservation uses the same slot.
        /// </summary>
        private void CancelBarcodeRead()
        {
            readingMedicinePrice = false;
            reservingPurchaseNumber = false;
            barcodeReadVersion++;
            var previous = barcodeReadCancellation;
            barcodeReadCancellation = null;
            if (previous != null) { previous.Cancel(); previous.Dispose(); }
        }

        /// <summary>
        /// Only Enter triggers a lookup; SuppressKeyPress also stops the following KeyPress, so the
        /// key adds no character to the text box.
        /// </summary>
        private async void txtBarcode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            e.Handled = e.SuppressKeyPress = true;
            await TrySelectMedicineByBarcodeAsync();
        }

        /// <summary>
        /// Returns true only when the barcode resolved and its medicine, supplier, name list, units
        /// and stock were applied to the screen. unifiedBarcodeNotFound is reset first so a caller
        /// can tell "no such barcode" apart from other failures.
        /// </summary>
        internal async Task<bool> TrySelectMedicineByBarcodeAsync()
        {
            unifiedBarcodeNotFound = false;
            if (previewMode || IsDisposed || Disposing || isPurchaseSaved
                || isSavingPurchase || purchaseRecoveryUnresolved)
                return false;
            // Barcode lookups need the supplier and employee lists, so they are refused until
            // startup lookups have completed.
            if (fullStartupPending || !startupLookupsReady
                || startupLookupCancellation != null) return false;
            // All other reads are cancelled so their late results cannot overwrite what this
            // lookup applies.
            CancelNamesRead();
            CancelSelectionRead();
            CancelQuantityRead();
            CancelBarcodeRead();
            var request = new CancellationTokenSource();
            barcodeReadCancellation = request;
            long version = barcodeReadVersion;
            // Inputs are snapshotted so each staleness check can compare them with the live
            // controls after every await.
            string barcode = txtBarcode.Text;
            string purchase = currentPurchaseId;
            string supplier = cmbSupplier.Text;
            string medicine = MediComboCb.Text;
            bool saved = isPurchaseSaved;
            // The session is taken once; its IsCurrent flag is rechecked after the awaits to drop
            // results from a replaced session.
            var session = BarcodeSessionFactory();
            try
            {
                MedicineMatch? match =
                    await session.Barcode.FindByBarcodeAsync(
                        barcode, session.Actor, request.Token);
                // Any change during the first await (new read, edited barcode, switched purchase
                // or supplier, saved state) makes this result stale.
                if (request.IsCancellationRequested || IsDisposed || Disposing
                    || version != barcodeReadVersion
                    || !session.IsCurrent
                    || barcode != txtBarcode.Text
                    || purchase != currentPurchaseId
                    || saved != isPurchaseSaved
                    || supplier != cmbSupplier.Text
                    || medicine != MediComboCb.Text)
                    return false;
                // Setting the flag lets a unified search caller fall back to a name search without
                // raising an error.
                if (match == null)
                {
                    unifiedBarcodeNotFound = true;
                    UiTheme.SetStatus(lblStockInfo,
                        Present("لم يتم العثور على باركود لهذا الصنف."),
                        visuallyDominant: false);
                    return false;
                }
                // Names are read by the matched company, then detail by medicine name, then units
                // on a worker thread. The token passed to Task.Run only prevents the delegate from
                // starting if cancellation has already happened.
                IReadOnlyList<string> names =
                    await session.Medicines.GetNamesAsync(
                        match.CompanyName, session.Actor, request.Token);
                PurchaseMedicineSnapshot? detail =
                    await session.Medicines.FindAsync(
                        match.MedicineName, session.Actor, request.Token);
                IReadOnlyList<MedicineUnitSelection>? units = null;
                if (UnitCatalogEnabled)
                    units = await Task.Run(
                        () => MedicineUnitInvoiceBridge.ReadUnits(
                            match.MedicineName, false),
                        request.Token);
                // Repeated after the last await, because the inputs may have changed while names,
                // detail or units were loading.
                if (request.IsCancellationRequested || IsDisposed || Disposing
                    || version != barcodeReadVersion
                    || !session.IsCurrent
                    || barcode != txtBarcode.Text
                    || purchase != currentPurchaseId
                    || saved != isPurchaseSaved
                    || supplier != cmbSupplier.Text
                    || medicine != MediComboCb.Text)
                    return false;
                // The detail must agree with the barcode match on both medicine and supplier, and
                // the name list must contain the medicine. Otherwise the catalog changed between
                // reads, and the throw routes to the catch, which reports it.
                if (detail == null
                    || !string.Equals(detail.MedicineName,
                        match.MedicineName, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(detail.SupplierName,
                        match.CompanyName, StringComparison.OrdinalIgnoreCase)
                    || !names.Any(name => string.Equals(name,
                        match.MedicineName, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(Present(
                        "تغير الصنف أثناء القراءة. أعد البحث بالباركود."));
                // Both flags are raised while controls are rewritten, so repopulating the combo
                // and setting the quantity do not start selection or quantity reads. The finally
                // block lowers them even if applying throws.
                try
                {
                    applyingBarcodeResult = true;
                    isSyncingSupplierSelection = true;
                    SelectSupplierByName(match.CompanyName);
                    MediComboCb.Items.Clear();
                    foreach (string name in names) MediComboCb.Items.Add(name);
                    SelectMedicineByName(match.MedicineName);
                    // With the unit catalog enabled, the quantity defaults to 1 in the picker's
                    // unit. Without it, the quantity is cleared unless a unified search owns the
                    // input.
                    if (UnitCatalogEnabled)
                    {
                        medicineUnitPicker.SetUnits(match.MedicineName, units);
                        txtQuantity.Text = "1";
                        CommerceWorkspaceTheme.RefreshLayout(this);
                    }
                    else if (!unifiedSearchPending) txtQuantity.Clear();
                    UiTheme.SetStatus(lblStockInfo,
                        Present("المخزون الحالي") + ": "
                        + detail.StockQuantity.ToString("N0"),
                        visuallyDominant: true);
                    // The barcode box is cleared only after success, so a failed lookup leaves the
                    // scanned text for a retry.
                    txtBarcode.Clear();
                }
                finally
                {
                    applyingBarcodeResult = false;
                    isSyncingSupplierSelection = false;
                }
                // Focus moves to the quantity for direct typing, except during a unified search,
                // which manages focus itself.
                if (!unifiedSearchPending)
                {
                    txtQuantity.Focus();
                    txtQuantity.SelectAll();
                }
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch(Exception ex)
            {
                // Errors from a superseded read are dropped. In a unified search the error is
                // logged and shown on the status label, with a distinct message for an ambiguous
                // barcode; otherwise a dialog is shown. Either way, focus returns to the medicine
                // combo for a name search.
                if (IsDisposed || Disposing || version != barcodeReadVersion
                    || !session.IsCurrent || barcode != txtBarcode.Text) return false;
                if (unifiedSearchPending)
                {
                    AppDiagnostics.Log("Purchases:UnifiedSearch", ex);
                    UiTheme.SetStatus(lblStockInfo,
                        Present(ex is MedicineBarcodeAmbiguityException
                            ? "الباركود مكرر. اختر الصنف بالاسم أو صححه في إدارة الأدوية."
                            : "تعذر البحث عن الصنف. أعد المحاولة."),
                        visuallyDominant: false);
                }
                else UiTheme.ShowOperationIssue(this,
                    "البحث بالباركود", ex);
                MediComboCb.Focus();
                MediComboCb.SelectAll();
                return false;
            }
            finally
            {
                // The field is cleared only if it still holds this read's source, so a newer read
                // stays registered; this read always disposes its own source.
                if (ReferenceEquals(barcodeReadCancellation, request))
                    barcodeReadCancellation = null;
                request.Dispose();
            }
        }

        /// <summary>
        /// Same cancel-and-detach pattern as the barcode read, for the startup lookup slot.
        /// </summary>
        private void CancelStartupLookups()
        {
            startupLookupVersion++;
            var previous = startupLookupCancellation;
            startupLookupCancellation = null;
            if (previous != null) { previous.Cancel(); previous.Dispose(); }
        }

        /// <summary>
        /// Reads inventory mode, system currency, suppliers and employees in sequence, applies them
        /// only if still current, and sets startupLookupsReady only on success. The flag is lowered
        /// first so RejectPendingBarcodeAction blocks barcode actions during the load.
        /// </summary>
        private async Task<bool> LoadPurchaseLookupsAsync()
        {
            if (previewMode || IsDisposed || Disposing
                || isPurchaseSaved || isSavingPurchase) return false;
            CancelStartupLookups();
            startupLookupsReady = false;
            var request = new CancellationTokenSource();
            startupLookupCancellation = request;
            long version = startupLookupVersion;
            string document = currentPurchaseId;
            try
            {
                var session = BarcodeSessionFactory();
                // A missing service throws into the general catch, which reports a failure and
                // leaves lookups not ready.
                if (session.Lookups == null)
                    throw new InvalidOperationException(Present(
                        "مصدر بيانات بداية المشتريات غير متاح."));
                UiTheme.SetStatus(lblStockInfo,
                    Present("جارٍ قراءة الصنف. انتظر اكتمال القراءة أو غيّر الإدخال لإلغائها."),
                    visuallyDominant: false);
                if (session.InventoryMode == null)
                    throw new InvalidOperationException(Present(
                        "مصدر بيانات بداية المشتريات غير متاح."));
                bool commercialMode = await session.InventoryMode
                    .IsCommercialInventoryEnabledAsync(
                        session.Actor, request.Token);
                if (session.Currency == null)
                    throw new InvalidOperationException(
                        "مصدر قراءة عملة المشتريات غير متاح.");
                var currency = await session.Currency
                    .GetSystemCurrencySnapshotAsync(
                        session.Actor, request.Token);
                IReadOnlyList<string> suppliers =
                    await session.Lookups.GetSuppliersAsync(
                        session.Actor, request.Token);
                IReadOnlyList<PurchaseEmployeeChoice> employees =
                    await session.Lookups.GetEmployeesAsync(
                        session.Actor, request.Token);
                if (request.IsCancellationRequested || IsDisposed || Disposing
                    || version != startupLookupVersion
                    || !session.IsCurrent || currentPurchaseId != document
                    || isPurchaseSaved || isSavingPurchase) return false;
                try
                {
                    applyingBarcodeResult = true;
                    isSyncingSupplierSelection = true;
                    // The currency code is taken only once per form; later reloads keep the first
                    // value. Trimming and invariant upper-casing turn " usd " into "USD".
                    if (purchaseSystemCurrencyCode == null)
                        purchaseSystemCurrencyCode =
                            currency.CurrencyCode.Trim().ToUpperInvariant();
                    _commercialInventoryEnabled = commercialMode;
                    // The grid is set up only after the inventory mode flag is stored, so any use
                    // of the flag during setup sees the value just read.
                    InitializePurchaseGrid();
                    // Both lists are cleared before refilling, so a reload does not duplicate
                    // entries.
                    cmbSupplier.Items.Clear();
                    SelectEmployee.Items.Clear();
                    foreach (string supplier in suppliers)
                        cmbSupplier.Items.Add(supplier);
                    foreach (var employee in employees)
                        SelectEmployee.Items.Add(new ComboBoxItem(
                            employee.EmployeeName, employee.EmployeeId));
                }
                finally
                {
                    isSyncingSupplierSelection = false;
                    applyingBarcodeResult = false;
                }
                // Set after the finally block, so an exception while applying leaves lookups
                // marked not ready.
                startupLookupsReady = true;
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (UnauthorizedAccessException)
            {
                // An authorisation failure is read as a changed session and gets a short status
                // instead of the general failure report.
                if (!IsDisposed && !Disposing && version == startupLookupVersion)
                    UiTheme.SetStatus(lblStockInfo,
                        Present("تغيرت جلسة المشتريات. أعد البحث."),
                        visuallyDominant: false);
                return false;
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing && version == startupLookupVersion)
                    SetPurchaseStatusFailure("تحميل شاشة المشتريات", ex);
                return false;
            }
            finally
            {
                // Unlike the barcode read, disposal happens only when this source is still
                // registered; when CancelStartupLookups replaced it, that method already cancelled
                // and disposed it.
                if (ReferenceEquals(startupLookupCancellation, request))
                {
                    startupLookupCancellation = null;
                    request.Dispose();
                }
            }
        }

        /// <summary>
        /// Selects the employee entry whose text matches the session user, ignoring case. If none
        /// matches, the user name is written as plain text. The combo is then disabled, so the
        /// purchase is always recorded under the signed-in user.
        /// </summary>
        private void ApplyCurrentCashier()
        {
            string cashierName = SessionContext.CurrentUser;
            ComboBoxItem selectedEmployee = null;
            foreach (var item in SelectEmployee.Items)
            {
                if (item is ComboBoxItem option &&
                    string.Equals(option.Text, cashierName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    selectedEmployee = option;
                    break;
                }
            }
            if (selectedEmployee != null)
            {
                SelectEmployee.SelectedValue = selectedEmployee;
                lblPurchaseEmployee.Text = Present("الموظف") + ": " + selectedEmployee.Text;
            }
            else
            {
                SelectEmployee.Text = cashierName;
                lblPurchaseEmployee.Text = Present("الموظف") + ": " + cashierName;
            }

            SelectEmployee.Enabled = false;
        }

        /// <summary>
        /// Prefers the selected employee item, then the session user, then a fixed placeholder when
        /// the session user is blank.
        /// </summary>
        private string GetCurrentCashierName()
        {
            if (SelectEmployee.SelectedValue is ComboBoxItem employee)
            {
                return employee.Text;
            }

            return string.IsNullOrWhiteSpace(SessionContext.CurrentUser)
                ? "غير محدد"
                : SessionContext.CurrentUser;
        }

        /// <summary>
        /// Null combo text is treated as empty and surrounding spaces are trimmed, so a blank
        /// supplier yields an empty string.
        /// </summary>
        private string GetSupplierName()
        {
            var supplier = (cmbSupplier.Text ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(supplier)
                ? string.Empty
                : supplier;
        }

        /// <summary>
        /// Bumps the version and clears the pending flag, then detaches, cancels and disposes any
        /// live source so the old read's finally block leaves the fields alone.
        /// </summary>
        private void CancelSelectionRead()
        {
            selectionReadVersion++;
            selectionReadPending = false;
            var previous = selectionReadCancellation;
            selectionReadCancellation = null;
            if (previous != null)
            {
                previous.Cancel();
                previous.Dispose();
            }
        }

        /// <summary>
        /// Does nothing in the window after Task.Yield but before the source exists; in that window
        /// only a full CancelSelectionRead, through the version bump, stops the read.
        /// </summary>
        private void CancelActiveSelectionRead()
        {
            if (selectionReadCancellation != null) CancelSelectionRead();
        }

        /// <summary>
        /// Reloads stock, price, units and supplier for a newly chosen medicine. It returns early
        /// for programmatic changes. The previous read is cancelled and the unit picker reset
        /// before the saved check, so a saved purchase still clears stale unit state.
        /// </summary>
        private async void MediComboCb_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing || MediComboCb.IsDisposed
                || MediComboCb.Disposing || previewMode
                || applyingBarcodeResult || changingContentDirection) return;
            CancelSelectionRead();
            medicineUnitPicker?.ResetSelection();
            if (isPurchaseSaved || isSavingPurchase) return;
            if (MediComboCb.SelectedItem == null)
            {
                UiTheme.SetStatus(lblStockInfo, Present("المخزون الحالي — اختر صنفاً أولاً"));
                txtQuantity.Clear();
                return;
            }

            string selectedMedicine = Convert.ToString(MediComboCb.SelectedItem);
            string selectionText = MediComboCb.Text;
            string document = currentPurchaseId;
            string supplier = cmbSupplier.Text;
            long version = selectionReadVersion;
            selectionReadPending = true;
            CancellationTokenSource request = null;
            try
            {
                // Yielding lets the current selection change finish before anything is read; the
                // snapshot is then rechecked so rapid changes start only one read.
                await Task.Yield();
                if (IsDisposed || Disposing || version != selectionReadVersion
                    || isPurchaseSaved || isSavingPurchase
                    || Convert.ToString(MediComboCb.SelectedItem) != selectedMedicine
                    || MediComboCb.Text != selectionText
                    || currentPurchaseId != document
                    || cmbSupplier.Text != supplier) return;
                // The source is created only after the yield, so a read dropped during the yield
                // never allocates one.
                request = new CancellationTokenSource();
                selectionReadCancellation = request;
                var session = BarcodeSessionFactory();
                UiTheme.SetStatus(lblStockInfo,
                    Present("جارٍ قراءة الصنف. انتظر اكتمال القراءة أو غيّر الإدخال لإلغائها."),
                    visuallyDominant: false);
                PurchaseMedicineSnapshot? medicine =
                    await session.Medicines.FindAsync(selectedMedicine,
                        session.Actor, request.Token);
                IReadOnlyList<MedicineUnitSelection>? units = null;
                if (UnitCatalogEnabled)
                    units = await Task.Run(() =>
                            MedicineUnitInvoiceBridge.ReadUnits(selectedMedicine, false),
                        request.Token);
                if (request.IsCancellationRequested || IsDisposed || Disposing
                    || version != selectionReadVersion
                    || !session.IsCurrent || isPurchaseSaved || isSavingPurchase
                    || Convert.ToString(MediComboCb.SelectedItem) != selectedMedicine
                    || MediComboCb.Text != selectionText
                    || currentPurchaseId != document
                    || cmbSupplier.Text != supplier) return;
                // A missing medicine, or one found under a different name, means the list is
                // outdated, so an error is reported instead of stale stock.
                if (medicine == null || !string.Equals(
                        medicine.MedicineName, selectedMedicine,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(Present(
                        "لم يعد الصنف المحدد موجودًا. حدّث القائمة ثم أعد المحاولة."));
                if (UnitCatalogEnabled)
                {
                    medicineUnitPicker.SetUnits(
                        selectedMedicine,
                        units);
                    txtQuantity.Text = "1";
                    CommerceWorkspaceTheme.RefreshLayout(this);
                }
                // The price shown is the selected unit's price when the picker has one, otherwise
                // the medicine's buying price.
                UiTheme.SetStatus(
                    lblStockInfo,
                    string.Format(
                        Present("المخزون الحالي: {0} وحدة | سعر الشراء: {1}"),
                        medicine.StockQuantity,
                        FormatMoney(
                            medicineUnitPicker?.SelectedUnit?.UnitPrice
                            ?? medicine.BuyingPrice)));

                // The supplier combo follows the medicine's supplier. The same flags as the
                // barcode path are raised so the change is treated as programmatic.
                if (!string.IsNullOrEmpty(medicine.SupplierName))
                {
                    try
                    {
                        isSyncingSupplierSelection = true;
                        applyingBarcodeResult = true;
                        SelectSupplierByName(medicine.SupplierName);
                    }
                    finally
                    {
                        isSyncingSupplierSelection = false;
                        applyingBarcodeResult = false;
                    }
                }

                // Calling the handler directly re-checks an existing quantity against the new
                // medicine's stock.
                if (!string.IsNullOrEmpty(txtQuantity.Text))
                {
                    txtQuantity_TextChanged(txtQuantity, EventArgs.Empty);
                }
            }
            catch (OperationCanceledException) { }
            catch (UnauthorizedAccessException)
            {
                if (!IsDisposed && !Disposing && version == selectionReadVersion)
                    UiTheme.SetStatus(lblStockInfo,
                        Present("تغيرت جلسة المشتريات. أعد البحث."),
                        visuallyDominant: false);
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing && version == selectionReadVersion)
                    SetPurchaseStatusFailure("التحقق من المخزون", ex);
            }
            finally
            {
                // Only the read whose version is still current resets the shared fields. A
                // superseded read leaves them to the newer one, whose cancel call already disposed
                // this source.
                if (version == selectionReadVersion)
                {
                    selectionReadPending = false;
                    selectionReadCancellation = null;
                    if (request != null) request.Dispose();
                }
            }
        }

        /// <summary>
        /// Same cancel-and-detach pattern, for the quantity slot.
        /// </summary>
        private void CancelQuantityRead()
        {
            quantityReadVersion++;
            quantityReadPending = false;
            var previous = quantityReadCancellation;
            quantityReadCancellation = null;
            if (previous != null)
            {
                previous.Cancel();
                previous.Dispose();
            }
        }

        /// <summary>
        /// Checks a typed quantity against stock. Parsing uses MedicineUnitPicker.TryQuantity; a
        /// quantity that does not parse, or no selected medicine, ends the handler silently.
        /// </summary>
        private async void txtQuantity_TextChanged(object sender, EventArgs e)
        {
            if (previewMode || applyingBarcodeResult) return;
            CancelQuantityRead();
            string value = txtQuantity.Text;
            string medicineName = Convert.ToString(MediComboCb.SelectedItem);
            string supplier = cmbSupplier.Text;
            string document = currentPurchaseId;
            decimal quantity;
            if (isPurchaseSaved || isSavingPurchase || string.IsNullOrEmpty(medicineName) ||
                !MedicineUnitPicker.TryQuantity(value, out quantity))
            {
                return;
            }
            try
            {
                // With a unit selected, the typed amount is converted to base units before
                // comparison. Conversion errors are shown as the status text instead of starting a
                // read.
                MedicineUnitSelection converted =
                    medicineUnitPicker?.SelectedUnit?.WithQuantity(quantity);
                if (converted != null) quantity = converted.BaseQuantity;
            }
            catch (Exception ex) when (ex is ArgumentException
                || ex is InvalidOperationException || ex is OverflowException)
            {
                UiTheme.SetStatus(lblStockInfo, ex.Message, visuallyDominant: false);
                return;
            }

            long version = quantityReadVersion;
            quantityReadPending = true;
            CancellationTokenSource request = null;
            try
            {
                await Task.Yield();
                // A running barcode read also aborts this check, because that read will replace
                // the medicine and quantity.
                if (IsDisposed || Disposing || version != quantityReadVersion
                    || barcodeReadCancellation != null
                    || txtQuantity.Text != value
                    || Convert.ToString(MediComboCb.SelectedItem) != medicineName
                    || cmbSupplier.Text != supplier
                    || currentPurchaseId != document
                    || isPurchaseSaved || isSavingPurchase) return;
                var session = BarcodeSessionFactory();
                request = new CancellationTokenSource();
                quantityReadCancellation = request;
                PurchaseMedicineSnapshot? medicine =
                    await session.Medicines.FindAsync(
                        medicineName, session.Actor, request.Token);
                if (request.IsCancellationRequested || IsDisposed || Disposing
                    || version != quantityReadVersion || !session.IsCurrent
                    || txtQuantity.Text != value
                    || Convert.ToString(MediComboCb.SelectedItem) != medicineName
                    || cmbSupplier.Text != supplier
                    || currentPurchaseId != document
                    || isPurchaseSaved || isSavingPurchase) return;
                // Stock counts as 0 when the medicine is missing, and a stock of 0 never warns.
                // The long cast keeps stock * 10 from overflowing int. With stock 5, a base
                // quantity of 51 warns and 50 does not.
                int stock = medicine == null ? 0 : medicine.StockQuantity;
                if (stock > 0 && quantity > (long)stock * 10)
                {
                    UiTheme.SetStatus(lblStockInfo,
                        Present("تنبيه: الكمية المطلوبة كبيرة جداً!"),
                        visuallyDominant: false);
                }
                else if (medicine != null)
                {
                    UiTheme.SetStatus(
                        lblStockInfo,
                        string.Format(
                            Present("المخزون الحالي: {0} وحدة | سعر الشراء: {1}"),
                            stock,
                            FormatMoney(
                                medicineUnitPicker?.SelectedUnit?.UnitPrice
                                ?? medicine.BuyingPrice)));
                }
                else
                {
                    // No medicine was found, so only the stock of 0 is shown.
                    UiTheme.SetStatus(
                        lblStockInfo,
                        string.Format(Present("المخزون الحالي: {0}"), stock),
                        visuallyDominant: true);
                }
            }
            catch (OperationCanceledException) { }
            catch (UnauthorizedAccessException)
            {
                if (!IsDisposed && !Disposing && version == quantityReadVersion)
                    UiTheme.SetStatus(lblStockInfo,
                        Present("تغيرت جلسة المشتريات. أعد البحث."),
                        visuallyDominant: false);
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing && version == quantityReadVersion)
                    SetPurchaseStatusFailure("قراءة المخزون", ex);
            }
            finally
            {
                if (version == quantityReadVersion)
                {
                    quantityReadPending = false;
                    quantityReadCancellation = null;
                    if (request != null) request.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds a fingerprint of the draft: supplier, cashier, notes, inventory mode, medicine,
        /// quantity, dates, and every grid column and cell. Each value is written as its length, a
        /// colon and its text, so "ab","c" gives "2:ab1:c" and "a","bc" gives "1:a2:bc", which
        /// keeps neighbouring values from blurring together. Null becomes "0:", and invariant
        /// culture keeps numbers and booleans formatted the same on every call.
        /// </summary>
        private string CapturePurchaseDraftState()
        {
            var state = new StringBuilder();
            Action<object> add = value =>
            {
                string text = Convert.ToString(
                        value, System.Globalization.CultureInfo.InvariantCulture)
                    ?? string.Empty;
                state.Append(text.Length).Append(':').Append(text);
            };
            add(GetSupplierName());
            add(GetCurrentCashierName());
            add(txtPurchaseNotesInput.Text);
            add(_commercialInventoryEnabled);
            add(MediComboCb.Text);
            add(txtQuantity.Text);
            // Null dates contribute an empty value; set dates contribute their tick counts.
            add(dtpProdDate.Value?.Ticks);
            add(dtpExpDate.Value?.Ticks);
            add(PurchasesGV.Columns.Count);
            add(PurchasesGV.Rows.Count);
            foreach (DataGridViewColumn column in PurchasesGV.Columns) add(column.Name);
            foreach (DataGridViewRow row in PurchasesGV.Rows)
            {
                add(row.IsNewRow);
                foreach (DataGridViewCell cell in row.Cells) add(cell.Value);
            }
            return state.ToString();
        }

        /// <summary>
        /// Returns true at once when the draft already has a number. Otherwise it reserves one, but
        /// only when nothing else is pending and the user may post purchase invoices. It uses the
        /// barcode cancellation slot and version, so a new barcode lookup cancels the reservation
        /// and RejectPendingBarcodeAction reports it.
        /// </summary>
        private async Task<bool> EnsurePurchaseNumberAsync()
        {
            if (!string.IsNullOrEmpty(currentPurchaseId)) return true;
            if (previewMode || IsDisposed || Disposing
                || isPurchaseSaved || isSavingPurchase
                || RejectPendingBarcodeAction()) return false;
            if (!PermissionService.CanExecute(AppOperation.PostPurchaseInvoice)) return false;
            // At this point the id is null or empty, so the later comparison catches any other
            // path that assigned a number during the await.
            string document = currentPurchaseId;
            // The draft fingerprint is taken before awaiting; if any field or grid cell differs
            // afterwards, the reserved number is not applied.
            string state = CapturePurchaseDraftState();
            CancelBarcodeRead();
            var request = new CancellationTokenSource();
            barcodeReadCancellation = request;
            reservingPurchaseNumber = true;
            long version = barcodeReadVersion;
            try
            {
                var session = BarcodeSessionFactory();
                if (session.Numbers == null)
                    throw new InvalidOperationException(Present(
                        "مصدر بيانات بداية المشتريات غير متاح."));
                UiTheme.SetStatus(lblStockInfo,
                    Present("جاري حجز رقم فاتورة المشتريات. انتظر اكتمال الحجز."),
                    visuallyDominant: false);
                long number = await session.Numbers.ReserveAsync(
                        PurchaseDraftNumberKind.Purchase, session.Actor, request.Token);
                // Permission is checked again because it may have been revoked during the await.
                if (request.IsCancellationRequested || IsDisposed || Disposing
                    || version != barcodeReadVersion || !session.IsCurrent
                    || isPurchaseSaved || isSavingPurchase
                    || currentPurchaseId != document
                    || !PermissionService.CanExecute(AppOperation.PostPurchaseInvoice)
                    || CapturePurchaseDraftState() != state) return false;
                // Invariant formatting keeps the id free of group separators regardless of the
                // user's culture.
                currentPurchaseId = number.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (UnauthorizedAccessException)
            {
                if (!IsDisposed && !Disposing && version == barcodeReadVersion)
                    UiTheme.SetStatus(lblStockInfo,
                        Present("تغيرت جلسة المشتريات. أعد البحث."),
                        visuallyDominant: false);
                return false;
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing && version == barcodeReadVersion)
                    SetPurchaseStatusFailure("حجز رقم فاتورة المشتريات", ex);
                return false;
            }
            finally
            {
                // The flag and source are reset only by the reservation that still owns the slot;
                // CancelBarcodeRead already cleared them for a superseded one.
                if (ReferenceEquals(barcodeReadCancellation, request))
                {
                    barcodeReadCancellation = null;
                    reservingPurchaseNumber = false;
                    request.Dispose();
                }
            }
        }

        /// <summary>
        /// Any failure of the sequence service is rethrown as InvalidOperationException with the
        /// original as the inner exception.
        /// </summary>
        private string GenerateUniquePurchaseId()
        {
            try
            {
                long id = PurchaseDraftSequenceService.GetNextPurchaseId();
                return id.ToString();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("تعذر حجز رقم فاتورة المشتريات.", ex);
            }
        }

        /// <summary>
        /// Draws the next detail id and keeps drawing while that id already appears in a grid row's
        /// DetailId cell. If rows hold 41 and 42 and the sequence yields 41, 42, 43, the result is
        /// "43". Non-numeric or empty cells are ignored, and any failure, including a missing
        /// DetailId column, is wrapped.
        /// </summary>
        private string GenerateUniqueDetailId()
        {
            try
            {
                long id = PurchaseDraftSequenceService.GetNextPurchaseDetailId();
                var used = new HashSet<long>();
                foreach (DataGridViewRow row in PurchasesGV.Rows)
                {
                    if (row.IsNewRow
                        || row.Cells["DetailId"].Value == null)
                        continue;
                    if (long.TryParse(
                        row.Cells["DetailId"].Value.ToString(),
                        out long cachedId))
                        used.Add(cachedId);
                }
                while (used.Contains(id))
                    id = PurchaseDraftSequenceService.GetNextPurchaseDetailId();
                return id.ToString();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("تعذر حجز رقم بند المشتريات.", ex);
            }
        }

        /// <summary>
        /// Production date becomes today and expiry one year later; AddYears keeps the month and
        /// day, moving 29 February to 28 February.
        /// </summary>
        private void ResetPurchaseDates()
        {
            dtpProdDate.Value = DateTime.Today;
            dtpExpDate.Value = DateTime.Today.AddYears(1);
        }

        /// <summary>
        /// Adding is asynchronous, so the click only starts AddMedicineToCartAsync.
        /// </summary>
        private async void btnAddToPurchase_Click(object sender, EventArgs e)
        {
            await AddMedicineToCartAsync();
        }

        /// <summary>
        /// Reads the price synchronously. It returns 0 both when the medicine is missing and after
        /// a failed lookup, which first shows a dialog, so callers cannot tell a zero price from a
        /// failure.
        /// </summary>
        private int GetBuyingPrice(string medName)
        {
            try
            {
                return ApplicationServices.PurchaseWorkspace.FindMedicine(medName)?.BuyingPrice ?? 0;
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationIssue(this, "جلب سعر الشراء", ex);
            }
            return 0;
        }

        /// <summary>
        /// Sums the TotalAmount cells of all rows except the new-row placeholder, skipping null
        /// cells; a non-numeric cell value makes Convert.ToDecimal throw.
        /// </summary>
        private void UpdateTotalAmount()
        {
            decimal totalAmount = 0m;

            foreach (DataGridViewRow row in PurchasesGV.Rows)
            {
                if (!row.IsNewRow && row.Cells["TotalAmount"].Value != null)
                {
                    totalAmount += Convert.ToDecimal(row.Cells["TotalAmount"].Value);
                }
            }

            // Gross and net show the same sum, since no discount is subtracted here.
            PriceBDLabel.Text = Present("الإجمالي") + ": " + FormatMoney(totalAmount);

            PriceADLabel.Text = Present("الصافي") + ": " + FormatMoney(totalAmount);

            CommerceWorkspaceTheme.RefreshTotals(this);
        }
        
    }
}
