/*
 * Adds the selected medicine to the purchase cart grid after an asynchronous read of its record.
 * The method validates the inputs, snapshots the form, registers its own token as the current
 * enquiry, and after every await compares the form with that snapshot, quietly giving up if
 * anything moved. Outside commercial inventory mode, a row with the same name, dates, unit and
 * price has its quantity replaced once the user confirms; otherwise a new detail id is reserved
 * and a row appended. The cartUnits map, barcodeReadCancellation, readingMedicinePrice and
 * barcodeReadVersion are shared with other members of the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    public partial class Purchases : Form, ICommerceShortcutHints
    {
        private async Task AddMedicineToCartAsync()
        {
            // Missing dates only refresh the warnings; nothing is added.
            if (dtpProdDate.Value is null || dtpExpDate.Value is null) { RefreshPurchaseDateWarnings(); return; }
            if (RejectPendingBarcodeAction() || isPurchaseSaved || isSavingPurchase || IsDisposed || Disposing) return;
            CancellationTokenSource readCancellation = null;
            try
            {
                if (MediComboCb.SelectedItem == null) { AppNotifications.Show(Present("يرجى اختيار دواء.")); return; }
                if (!MedicineUnitPicker.TryQuantity(this.txtQuantity.Text, out decimal quantity)) { AppNotifications.Show(Present("يرجى إدخال كمية صحيحة.")); return; }
                if (NumericInputNormalizer.ExceedsBaseQuantity(quantity)) { AppNotifications.Show(PresentFormat("الكمية تتجاوز الحد المسموح ({0}). أدخل قيمة أصغر.", NumericInputNormalizer.MaxBaseQuantityText), Present("المشتريات"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                string medicineName = Convert.ToString(MediComboCb.SelectedItem);
                MedicineUnitSelection unit = UnitCatalogEnabled ? medicineUnitPicker.CaptureSelection(medicineName, quantity) : null;
                // Without a saved unit the quantity must be whole: 3 passes, 2.5 throws and is
                // shown by the general catch below.
                if (unit == null && quantity != decimal.Truncate(quantity)) throw new InvalidOperationException("أدخل كمية صحيحة للصنف بلا وحدات محفوظة.");
                _ = unit?.BaseQuantity ?? (int)quantity;
                var session = BarcodeSessionFactory();
                // These values are the snapshot that every later check compares against the live
                // form.
                string expectedQuantity = this.txtQuantity.Text; string expectedSupplier = this.cmbSupplier.Text; string expectedPurchase = currentPurchaseId;
                int expectedRows = PurchasesGV.Rows.Count; DateTime? expectedProduction = dtpProdDate.Value; DateTime? expectedExpiry = dtpExpDate.Value;
                // Cancels any earlier enquiry, then makes this token the current one; capturing
                // barcodeReadVersion lets any bump during the read invalidate the result.
                CancelBarcodeRead();
                readCancellation = new CancellationTokenSource();
                barcodeReadCancellation = readCancellation; readingMedicinePrice = true; long barcodeVersion = barcodeReadVersion;
                UiTheme.SetStatus(lblStockInfo, Present("جارٍ قراءة الصنف. انتظر اكتمال القراءة أو غيّر الإدخال لإلغائها."), false);
                PurchaseMedicineSnapshot snapshot = await session.Medicines.FindAsync(medicineName, session.Actor, readCancellation.Token);
                // Any change in token, form, session, save state, grid row count, dates or unit
                // means the result belongs to stale input, so the method returns without touching
                // the cart.
                if (readCancellation.IsCancellationRequested || IsDisposed || Disposing || barcodeVersion != barcodeReadVersion || !session.IsCurrent || isPurchaseSaved || isSavingPurchase
                    || currentPurchaseId != expectedPurchase || Convert.ToString(MediComboCb.SelectedItem) != medicineName || this.txtQuantity.Text != expectedQuantity || this.cmbSupplier.Text != expectedSupplier
                    || PurchasesGV.Rows.Count != expectedRows || dtpProdDate.Value != expectedProduction || dtpExpDate.Value != expectedExpiry
                    || (UnitCatalogEnabled && !MedicineUnitPicker.Same(unit, medicineUnitPicker.SelectedUnit))) return;
                // A missing snapshot or one with another name throws, which the general catch
                // reports.
                if (snapshot == null || !string.Equals(snapshot.MedicineName, medicineName, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(Present("لم يعد الصنف المحدد موجودًا. حدّث القائمة ثم أعد المحاولة."));
                // A selected unit's price takes precedence over the record's buying price.
                decimal buyingPrice = unit?.UnitPrice ?? (decimal)snapshot.BuyingPrice;
                if (buyingPrice <= 0m) { UiTheme.SetStatus(lblStockInfo, Present("تعذر جلب سعر الشراء للصنف المحدد."), false); return; }
                // The product is checked before it is used as the line total; for instance 12.5 ×
                // 4 = 50 passes.
                if (buyingPrice * quantity > 9999999999999999.99m) { UiTheme.SetStatus(lblStockInfo, Present("إجمالي بند الشراء أكبر من الحد المسموح."), false); return; }
                // With a unit the total comes from its GrossTotal; otherwise it is price times
                // quantity, for instance 12.5 × 4 = 50.
                decimal lineTotal = unit?.GrossTotal ?? buyingPrice * quantity;
                DateTime prodDate = (dtpProdDate.Value ?? DateTime.Today).Date;
                DateTime expDate = (dtpExpDate.Value ?? DateTime.Today.AddYears(1)).Date;
                if (prodDate > DateTime.Today) { UiTheme.SetStatus(lblStockInfo, Present("تاريخ الإنتاج لا يمكن أن يكون في المستقبل."), false); return; }
                // Equal dates are rejected too: production and expiry both on 10 January fail
                // here.
                if (expDate <= prodDate) { UiTheme.SetStatus(lblStockInfo, Present("تاريخ الانتهاء يجب أن يكون بعد تاريخ الإنتاج."), false); return; }

                bool fungible = false;
                foreach (DataGridViewRow row in PurchasesGV.Rows)
                {
                    if (row.IsNewRow) continue;
                    bool sameIdentity = row.Cells["MedName"].Value is not null && row.Cells["MedName"].Value.ToString() == medicineName;
                    bool sameDates = DateTime.TryParse(Convert.ToString(row.Cells["ProdDate"].Value), out DateTime cartProduction)
                        && DateTime.TryParse(Convert.ToString(row.Cells["ExpDate"].Value), out DateTime cartExpiry)
                        && cartProduction.Date == prodDate && cartExpiry.Date == expDate;
                    // A row merges only in non-commercial mode and only when name (ordinal), both
                    // parsed dates, unit and buying price all equal the new line.
                    if (!_commercialInventoryEnabled && sameIdentity && sameDates
                        && MedicineUnitPicker.Same(CartUnit(row), unit)
                        && Convert.ToDecimal(row.Cells["BuyingPrice"].Value) == buyingPrice)
                    {
                        fungible = true;
                        decimal oldQty = Convert.ToDecimal(row.Cells["Quantity"].Value);
                        // Yes replaces the old quantity rather than adding to it; any other answer
                        // reaches the return below and leaves the row unchanged.
                        if (AppNotifications.Show(PresentFormat("الصنف {0} موجود بكمية {1}. هل تريد استبدالها بالكمية {2}؟", medicineName, oldQty, quantity), Present("تعديل الكمية"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            // The snapshot and session are checked again before writing, and the
                            // row must still belong to this grid, so a change in the meantime
                            // leaves the row untouched.
                            if (readCancellation.IsCancellationRequested || !session.IsCurrent || isPurchaseSaved || isSavingPurchase || currentPurchaseId != expectedPurchase
                                || this.txtQuantity.Text != expectedQuantity || Convert.ToString(MediComboCb.SelectedItem) != medicineName || this.cmbSupplier.Text != expectedSupplier
                                || dtpProdDate.Value != expectedProduction || dtpExpDate.Value != expectedExpiry
                                || (UnitCatalogEnabled && !MedicineUnitPicker.Same(unit, medicineUnitPicker.SelectedUnit))
                                || !ReferenceEquals(row.DataGridView, PurchasesGV) || !AcceptPurchaseLineTotal(lineTotal, row)) return;
                            row.Cells["Quantity"].Value = quantity; row.Cells["TotalAmount"].Value = lineTotal;
                            // cartUnits is keyed by row; removing the entry when there is no unit
                            // keeps an old unit from staying attached.
                            if (unit is not null) cartUnits[row] = unit; else cartUnits.Remove(row);
                            row.Cells["Unit"].Value = unit?.Name ?? "—";
                            row.Tag = buyingPrice; row.Cells["BuyingPrice"].Value = buyingPrice;
                            row.Cells["ProdDate"].Value = prodDate.ToString("yyyy-MM-dd"); row.Cells["ExpDate"].Value = expDate.ToString("yyyy-MM-dd");
                            // break leaves fungible true, so the append is skipped and the cart
                            // total and inputs are reset below.
                            break;
                        }
                        return;
                    }
                }

                if (!fungible)
                {
                    // The total is accepted before a detail id is reserved and again after the
                    // reservation's await.
                    if (!AcceptPurchaseLineTotal(lineTotal, null)) return;
                    if (session.Numbers == null) throw new InvalidOperationException(Present("مصدر بيانات بداية المشتريات غير متاح."));
                    // Detail identity is explicit so saving and repository integrity checks never rely on visual grid position.
                    var occupied = new HashSet<long>();
                    // Collects detail ids already in the grid; cells that do not parse as long are
                    // skipped.
                    foreach (DataGridViewRow existing in PurchasesGV.Rows) if (!existing.IsNewRow && long.TryParse(Convert.ToString(existing.Cells["DetailId"].Value), out long used)) occupied.Add(used);
                    long detailId; string generatedDetailId;
                    // Keeps reserving until the id is not already in the grid; each reservation
                    // awaits and honours the read token.
                    do detailId = await session.Numbers.ReserveAsync(PurchaseDraftNumberKind.Detail, session.Actor, readCancellation.Token);
                    while (occupied.Contains(detailId));
                    generatedDetailId = detailId.ToString();
                    // The row count is part of this check, so a row added or removed during
                    // reservation abandons the add and the reserved id is not used.
                    if (readCancellation.IsCancellationRequested || !session.IsCurrent || isPurchaseSaved || isSavingPurchase || currentPurchaseId != expectedPurchase
                        || this.txtQuantity.Text != expectedQuantity || Convert.ToString(MediComboCb.SelectedItem) != medicineName || this.cmbSupplier.Text != expectedSupplier
                        || dtpProdDate.Value != expectedProduction || dtpExpDate.Value != expectedExpiry
                        || (UnitCatalogEnabled && !MedicineUnitPicker.Same(unit, medicineUnitPicker.SelectedUnit)) || PurchasesGV.Rows.Count != expectedRows) return;
                    if (!AcceptPurchaseLineTotal(lineTotal, null)) return;
                    // Rows.Add returns the index of the new row, which addresses every cell set
                    // below.
                    int addedRow = PurchasesGV.Rows.Add();
                    PurchasesGV.Rows[addedRow].Cells["DetailId"].Value = generatedDetailId;
                    PurchasesGV.Rows[addedRow].Cells["MedName"].Value = medicineName;
                    PurchasesGV.Rows[addedRow].Tag = buyingPrice;
                    if (unit is not null) cartUnits[PurchasesGV.Rows[addedRow]] = unit;
                    PurchasesGV.Rows[addedRow].Cells["Unit"].Value = unit?.Name ?? "—";
                    PurchasesGV.Rows[addedRow].Cells["BuyingPrice"].Value = buyingPrice;   // unit price shown
                    PurchasesGV.Rows[addedRow].Cells["Quantity"].Value = quantity;
                    PurchasesGV.Rows[addedRow].Cells["ProdDate"].Value = prodDate.ToString("yyyy-MM-dd");
                    PurchasesGV.Rows[addedRow].Cells["ExpDate"].Value = expDate.ToString("yyyy-MM-dd");
                    PurchasesGV.Rows[addedRow].Cells["TotalAmount"].Value = lineTotal;
                    if (_commercialInventoryEnabled)
                    {
                        // Commercial inventory keeps each lot separate. Commercial identifiers
                        // are deliberately entered after the row exists so they never drive the
                        // fungible quantity merge above.
                        PurchasesGV.Rows[addedRow].Cells["Gtin"].Value = string.Empty;
                        PurchasesGV.Rows[addedRow].Cells["BatchNumber"].Value = string.Empty;
                        PurchasesGV.Rows[addedRow].Cells["SerialNumber"].Value = string.Empty;
                    }
                    occupied = null;
                }

                // Reached by both the replace and append paths; the medicine, quantity and dates
                // are cleared for the next entry.
                UpdateTotalAmount();
                MediComboCb.SelectedIndex = -1; MediComboCb.Text = Present("اختر الصنف");
                this.txtQuantity.Clear();
                ResetPurchaseDates();
            }
            catch (OperationCanceledException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // Raised when the session changed; the user is told to search again instead of
                // seeing an error dialog.
                if (!IsDisposed && !Disposing) UiTheme.SetStatus(lblStockInfo, Present("تغيرت جلسة المشتريات. أعد البحث."), false);
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing) UiTheme.ShowOperationIssue(this, "إضافة الصنف إلى المشتريات", ex, presentationLeftToRight, lblStockInfo);
            }
            finally
            {
                // Only the enquiry that owns this token may release its busy marker.
                // A stale task wakes later and leaves the current enquiry untouched.
                if (readCancellation != null && barcodeReadCancellation == readCancellation)
                {
                    barcodeReadCancellation = null;
                    readingMedicinePrice = false;
                    readCancellation.Dispose();
                }
            }
        }

    }
}
