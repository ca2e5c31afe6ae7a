/*
 * Adds the selected medicine to the billing grid and reloads the medicine name list, both
 * asynchronously and without stale results reaching the screen. AddMedicineToCartAsync validates
 * the input and disables the editing controls. It looks the medicine up through medicineService
 * and, after each await, re-checks a snapshot of the form and read context before checking price
 * and stock and then adding or replacing a grid row. LoadMedicineNamesAsync cancels the barcode,
 * selection and cart operations, takes a new version number and fills the combo only if it is
 * still the latest load. The two methods coordinate through shared cancellation sources, loading
 * flags and version counters: a cart add is refused while names are loading, and a name load
 * cancels any cart add in flight.
 */
using AntdUI;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    public partial class Billing : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// Returns true only when a row was added or an existing matching row was replaced; every
        /// rejection, cancellation or failure returns false.
        /// </summary>
        internal async Task<bool> AddMedicineToCartAsync()
        {
            if (SalesRecoveryLocked)
                return false;
            // Refuses to start while another cart add, a name load, a selection lookup or a
            // barcode read is running, so only one operation drives the shared combo and grid.
            if (medicineCartPending || medicineNamesLoading || medicineSelectionLoading
                || medicineBarcodeLoading || IsDisposed || Disposing)
                return false;
            // A display-currency override lets the add proceed without a snapshot; otherwise a
            // missing or stale currency snapshot stops the add before any control is disabled.
            if (currencyDisplayOverride == null
                && (currencySnapshot == null || !IsCurrencyContextCurrent))
            {
                UiTheme.SetStatus(lblStockStatus,
                    Present("عملة الفاتورة غير متاحة. اضغط تحديث وانتظر التحقق قبل الحفظ."),
                    false);
                return false;
            }
            var readActor = MedicineReadActor();
            string readEmployee = SessionContext.CurrentEmployeeId;
            // The returned check is called again after each await and in the catch and finally
            // blocks, to detect a session or read context that changed while the lookup ran.
            var readContextIsCurrent = CaptureMedicineReadContext(readActor, readEmployee);
            if (!readContextIsCurrent())
                return false;
            // Stored in the shared field so LoadMedicineNamesAsync can cancel this add; finally
            // clears the field only if it still holds this same source.
            var cancellation = new CancellationTokenSource();
            medicineCartCancellation = cancellation;
            // Records each control's prior Enabled state so finally restores exactly what was
            // enabled before, instead of enabling everything.
            var changedControls = new Dictionary<Control, bool>();
            foreach (Control control in new Control[]
            {
                MediComboCb, txtQuantity, txtBarcode, btnAddToCart, btnSaveOnly,
                btnPreviewPrint, btnPrintA4, btnClearInvoice, btnBack, btnRefreshMedicineNames, BillingGV, medicineUnitPicker
            })
            {
                changedControls[control] = control.Enabled;
                control.Enabled = false;
            }
            // Set only after every early return above, so none of them can leave the flag stuck;
            // from here on finally always clears it.
            medicineCartPending = true;
            try
            {
                if (_isInvoiceSaved)
                {
                    AppNotifications.Show(Present("تم اعتماد الفاتورة بالفعل. افتح فاتورة جديدة قبل إضافة أصناف أخرى."), Present("الفواتير"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                if (MediComboCb.SelectedItem == null)
                {
                    AppNotifications.Show(Present("يرجى اختيار صنف."), Present("الفواتير"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                decimal quantity;
                if (!MedicineUnitPicker.TryQuantity(txtQuantity.Text, out quantity))
                {
                    AppNotifications.Show(Present("يرجى إدخال كمية صحيحة."));
                    return false;
                }
                if (NumericInputNormalizer.ExceedsBaseQuantity(quantity))
                {
                    AppNotifications.Show(
                        PresentFormat("الكمية تتجاوز الحد المسموح ({0}). أدخل قيمة أصغر.", NumericInputNormalizer.MaxBaseQuantityText),
                        Present("الفواتير"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }

                string selectedMedicine = MediComboCb.SelectedItem.ToString();
                string quantityText = txtQuantity.Text;
                // With the unit catalog on, the picker turns the entered quantity into a selection
                // carrying base quantity, unit price and gross total; with it off, the quantity is
                // a count of base units.
                MedicineUnitSelection unit = unitCatalogEnabled
                    ? medicineUnitPicker.CaptureSelection(selectedMedicine, quantity)
                    : null;
                // Without a unit, a fractional quantity such as 1.5 cannot map to whole base
                // units; the throw lands in the general catch, which reports it as a status
                // failure.
                if (unit == null && quantity != Decimal.Truncate(quantity))
                    throw new InvalidOperationException("الصنف بلا وحدات محفوظة؛ أدخل كمية صحيحة.");
                // For example, quantity 3 with no unit requests 3 base units; with a unit, the
                // picker's BaseQuantity is used instead of the typed number.
                int requestedBase = unit == null ? Convert.ToInt32(quantity) : unit.BaseQuantity;
                // After each await the add continues only if it was not cancelled, the read
                // context still holds, and the invoice is not saved, cancelled or being saved. The
                // medicine, quantity text and unit must also still match what was captured;
                // otherwise the method returns false silently so a stale lookup never edits the
                // grid.
                var isFormUnchanged = new Func<bool>(() =>
                    !cancellation.IsCancellationRequested
                    && readContextIsCurrent()
                    && !IsDisposed && !Disposing && !_isInvoiceSaved
                    && !_isInvoiceCancelled && !_isSavingInvoice
                    && string.Equals(MediComboCb.SelectedItem?.ToString(), selectedMedicine, StringComparison.Ordinal)
                    && string.Equals(txtQuantity.Text, quantityText, StringComparison.Ordinal)
                    && (!unitCatalogEnabled || MedicineUnitPicker.Same(unit, medicineUnitPicker.SelectedUnit)));

                UiTheme.SetStatus(lblStockStatus, Present("جارٍ التحقق من الصنف…"), null);
                var exactResult = await medicineService.FindByNameAsync(selectedMedicine, readActor, cancellation.Token);
                if (!isFormUnchanged())
                    return false;
                if (exactResult == null)
                {
                    UiTheme.SetStatus(lblStockStatus, Present("تعذر العثور على الصنف المحدد. حدّث قائمة الأدوية."), false);
                    return false;
                }

                if (!CanSellMedicineByExpiry(exactResult))
                    return false;
                if (!isFormUnchanged())
                    return false;
                // The unit price comes from the unit selection when there is one, otherwise from
                // the medicine's selling price converted to decimal.
                var medicinePrice = unit == null ? (decimal)exactResult.SellingPrice : unit.UnitPrice;
                if (medicinePrice <= 0m)
                {
                    AppNotifications.Show(Present("تعذر جلب سعر البيع للصنف المحدد."), Present("الفواتير"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                var availableQuantity = exactResult.Quantity;
                // Both sides are in base units, so a unit holding 10 base units with quantity 2
                // needs at least 20 in stock.
                if (requestedBase > availableQuantity)
                {
                    AppNotifications.Show(
                        PresentFormat("المتاح فقط {0} وحدة من {1}.", availableQuantity, selectedMedicine),
                        Present("المخزون"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Caps the line total at 16 integer digits and two decimals; for example a price
                // of 10 times a quantity of 1e15 gives 1e16 and is rejected.
                if (medicinePrice * quantity > 9999999999999999.99m)
                {
                    AppNotifications.Show(Present("إجمالي بند البيع أكبر من الحد المسموح."), Present("الفواتير"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // When a unit is selected, its GrossTotal is used as the line total rather than
                // price times quantity.
                decimal total = unit?.GrossTotal ?? medicinePrice * quantity;
                bool duplicateFound = false;
                string duplicateBillId = string.Empty;
                DataGridViewRow duplicateRow = null;
                // A row counts as a duplicate only when name, unit and unit price all match, so
                // the same medicine at another price or unit stays a separate line.
                foreach (DataGridViewRow r in BillingGV.Rows)
                {
                    if (!r.IsNewRow && r.Cells["MedName"].Value != null
                        && r.Cells["MedName"].Value.ToString() == selectedMedicine
                        && MedicineUnitPicker.Same(CartUnit(r), unit)
                        && Convert.ToDecimal(r.Cells["Sprice"].Value) == medicinePrice)
                    {
                        duplicateFound = true;
                        duplicateBillId = r.Cells["BillId"].Value.ToString();

                        // Confirming replaces the row's quantity rather than adding to it;
                        // declining ends the add with nothing changed.
                        if (AppNotifications.Show(
                                PresentFormat("هذا الصنف موجود في السلة بكمية {0}. هل تريد استبدالها بكمية {1} بسعر الوحدة الحالي {2}؟",
                                    Convert.ToString(r.Cells["Quantity"].Value), quantity, FormatMoney(medicinePrice)),
                                Present("تعديل الصنف المكرر"), MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question) != DialogResult.Yes)
                            return false;
                        // The modal dialog lets the form change while it is open, so the snapshot
                        // is checked again before the row is touched.
                        if (!isFormUnchanged())
                            return false;

                        duplicateRow = r;
                        break;
                    }
                }
                // Stock is checked across the whole cart. Base units of this medicine in other
                // rows, excluding the row being replaced, plus this request must fit; for example
                // 4 elsewhere plus 3 requested against 6 available throws.
                if (OtherCartBaseQuantity(
                        selectedMedicine,
                        duplicateRow) + requestedBase > availableQuantity)
                    throw new InvalidOperationException("مجموع وحدات الصنف في السلة يتجاوز المخزون المتاح.");

                // Only new rows get a fresh draft bill id; a replaced row keeps its existing one.
                if (!duplicateFound)
                    duplicateBillId = GenerateDraftBillId();

                if (duplicateFound && duplicateRow != null)
                {
                    // The cartUnits entry is removed when there is no unit, so CartUnit no longer
                    // reports the previous unit for this row.
                    if (unit != null)
                        cartUnits[duplicateRow] = unit;
                    else
                        cartUnits.Remove(duplicateRow);
                    duplicateRow.Cells["Unit"].Value = unit?.Name ?? "—";
                    // The row's Tag holds the available stock seen by this lookup.
                    duplicateRow.Tag = availableQuantity;
                    duplicateRow.Cells["Sprice"].Value = medicinePrice;
                    duplicateRow.Cells["Quantity"].Value = quantity;
                    duplicateRow.Cells["TotalAmount"].Value = total;
                }
                else
                {
                    // Rows.Add returns the new index, which is then used to set the Tag, the unit
                    // mapping and the Unit cell.
                    int newRow = BillingGV.Rows.Add(duplicateBillId, selectedMedicine, medicinePrice, quantity, total);
                    BillingGV.Rows[newRow].Tag = availableQuantity;
                    if (unit != null)
                        cartUnits[BillingGV.Rows[newRow]] = unit;
                    BillingGV.Rows[newRow].Cells["Unit"].Value = unit?.Name ?? "—";
                }
                // Records the requested base units against the medicine name.
                TrackTemporaryTransaction(selectedMedicine, requestedBase);

                UpdateTotalAmount();


                // Clears the selection so the next add needs a fresh choice; the snapshot
                // comparison would fail anyway if the combo changed.
                MediComboCb.SelectedIndex = -1;
                MediComboCb.Text = string.Empty;
                // Reset the quantity after the item has been priced and added.
                ResetQuantityToDefault();
                MediComboCb.Focus();
                try
                {
                    // Recording a frequent medicine is best effort: a failure is only logged and
                    // the add still returns true.
                    frequentMedicineRecorder?.TryRecordSuccessfulAddition(selectedMedicine);
                }
                catch (Exception ex)
                {
                    AppDiagnostics.Log("BillingFrequentPreferencesEnqueue", ex);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                // A cancellation, for example from LoadMedicineNamesAsync, ends the add without
                // any message.
                return false;
            }
            catch (Exception ex)
            {
                // An error is reported only while the read context holds; otherwise finally shows
                // the session-changed message instead.
                if (readContextIsCurrent())
                    SetBillingStatusFailure("إضافة الصنف إلى الفاتورة", ex);
                return false;
            }
            finally
            {
                medicineCartPending = false;
                if (ReferenceEquals(medicineCartCancellation, cancellation))
                    medicineCartCancellation = null;
                cancellation.Dispose();
                // If the invoice was saved, cancelled or is saving, the controls are left as they
                // are for that flow to manage.
                if (!IsDisposed && !Disposing && !_isInvoiceSaved && !_isInvoiceCancelled && !_isSavingInvoice)
                {
                    // With the context intact, prior states are restored and
                    // ApplyMedicineReadActions then recalculates the read-dependent controls.
                    if (readContextIsCurrent())
                    {
                        foreach (KeyValuePair<Control, bool> entry in changedControls)
                        {
                            if (!entry.Key.IsDisposed)
                                entry.Key.Enabled = entry.Value;
                        }
                        ApplyMedicineReadActions();
                    }
                    else
                    {
                        // With the context changed, the stale preview is dropped and the controls
                        // are restored except save, print and add, which are forced off. Back is
                        // always enabled, and refresh only while the user is signed in with sales
                        // permission.
                        selectedStockPreview = null;
                        if (SessionContext.IsAuthenticated && PermissionService.CanOpen(AppPermission.Sales))
                        {
                            foreach (KeyValuePair<Control, bool> entry in changedControls)
                            {
                                if (!entry.Key.IsDisposed && entry.Key != btnSaveOnly
                                    && entry.Key != btnPreviewPrint && entry.Key != btnPrintA4
                                    && entry.Key != btnAddToCart)
                                    entry.Key.Enabled = entry.Value;
                            }
                        }
                        btnBack.Enabled = true;
                        btnSaveOnly.Enabled = btnPreviewPrint.Enabled
                            = btnPrintA4.Enabled = btnAddToCart.Enabled = false;
                        btnRefreshMedicineNames.Enabled = SessionContext.IsAuthenticated
                            && PermissionService.CanOpen(AppPermission.Sales);
                        UiTheme.SetStatus(lblStockStatus,
                            presentationLeftToRight
                                ? "Your session or database changed. Refresh or reopen this screen; the invoice draft was preserved."
                                : "تغيرت الجلسة أو قاعدة البيانات. حدّث البيانات أو أعد فتح الشاشة؛ مسودة الفاتورة محفوظة في الشاشة.",
                            false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when this call is still the latest load and it filled the combo; older
        /// or failed loads return false.
        /// </summary>
        internal async Task<bool> LoadMedicineNamesAsync()
        {
            if (IsDisposed || Disposing)
                return false;
            CancelMedicineBarcodeRead();
            // A new current-name generation supersedes every row-scoped lookup and
            // invalidates any stock result already in progress. Cancel the other scopes.
            medicineNamesCancellation?.Cancel();
            // The field is cleared before cancelling, so the selection flow no longer holds the
            // source this method has cancelled.
            var selectionCancellation = medicineSelectionCancellation;
            medicineSelectionCancellation = null;
            selectionCancellation?.Cancel();
            medicineCartCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            medicineNamesCancellation = cancellation;
            // A new names version is taken and the selection version bumped, so older name loads
            // and selection lookups see a mismatch and discard their results.
            long version = ++medicineNamesVersion;
            ++medicineSelectionVersion;
            var readActor = MedicineReadActor();
            string readEmployee = SessionContext.CurrentEmployeeId;
            var readContextIsCurrent = CaptureMedicineReadContext(readActor, readEmployee);
            // The loading flag is set and the combo cleared before the await, so cart adds are
            // refused and nothing stale can be chosen meanwhile.
            medicineNamesLoading = true;
            selectedStockPreview = null;
            MediComboCb.Items.Clear();
            MediComboCb.Text = string.Empty;
            ApplyMedicineReadActions();
            UiTheme.SetStatus(lblStockStatus, Present("جارٍ تحميل أسماء الأدوية…"), null);

            try
            {
                // When the context is already invalid this throw reaches the catch, whose context
                // check then skips the message; finally clears the combo.
                if (!readContextIsCurrent())
                    throw new UnauthorizedAccessException("لا تملك صلاحية الوصول إلى بيانات الأدوية.");
                var names = await medicineService.GetNamesAsync(readActor, cancellation.Token);
                // A cancelled or superseded load returns without touching the combo, which the
                // newer load owns.
                if (cancellation.IsCancellationRequested || version != medicineNamesVersion || !readContextIsCurrent())
                    return false;

                foreach (string name in names)
                    MediComboCb.Items.Add(name);
                UiTheme.SetStatus(lblStockStatus, Present("المخزون المتاح — اختر صنفاً أولاً"), null);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Only the latest load with a valid context reports the failure and empties the
                // combo.
                if (version == medicineNamesVersion && readContextIsCurrent())
                {
                    MediComboCb.Items.Clear();
                    SetBillingStatusFailure("تحميل أسماء الأدوية", ex);
                }

                return false;
            }
            finally
            {
                // Only the latest load clears the flags; an older load leaves them for the newer
                // one still running. The selection flag is cleared too because its lookup was
                // cancelled above.
                if (version == medicineNamesVersion && !IsDisposed && !Disposing)
                {
                    medicineNamesLoading = false;
                    medicineSelectionLoading = false;
                    if (ReferenceEquals(medicineNamesCancellation, cancellation))
                        medicineNamesCancellation = null;
                    if (!readContextIsCurrent())
                    {
                        MediComboCb.Items.Clear();
                        selectedStockPreview = null;
                    }
                    ApplyMedicineReadActions();
                }

                // The source is disposed whatever the version, since each call owns its own
                // source.
                cancellation.Dispose();
            }
        }
    }
}
