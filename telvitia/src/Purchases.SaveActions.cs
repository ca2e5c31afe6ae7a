/*
 * Runs the purchase invoice screen's cart editing, clearing, saving, printing and PDF export.
 * Several flags gate every action: isSavingPurchase, purchaseRecoveryUnresolved, isPurchaseSaved,
 * recoveredPurchaseCancelled and invoicePrintSelectionPending. Each save or output handler follows
 * the same order: check for a pending barcode action, check permission, then require a non-empty
 * cart and a supplier. It then reserves a purchase number if there is none, saves through
 * SavePurchaseToDatabaseAsync and refreshes the labels and history. Output handlers then pick an
 * invoice identity, build a PrintDocument and either preview it or export it, always releasing the
 * print selection in a finally block. Cart edits are validated for a positive quantity and price
 * and against a 9999999999999999.99 invoice cap before totals are recomputed.
 */
using telvitia.Properties;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Linq;
using AntdUI;
using System.Globalization;
using System.Threading.Tasks;
namespace telvitia
{
    public partial class Purchases : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// Deletes a cart row, but only for clicks on the RemoveCartItem column of a data row. It
        /// does nothing while a save is running or a recovery is unresolved, and only informs the
        /// user when the invoice is already posted. Deletion needs a Yes answer to the
        /// confirmation.
        /// </summary>
        private void PurchasesGV_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (isSavingPurchase || purchaseRecoveryUnresolved) return;

            if (e.RowIndex < 0 || e.ColumnIndex < 0 || PurchasesGV.Columns[e.ColumnIndex].Name != "RemoveCartItem")
                return;

            if (isPurchaseSaved)
            {
                AppNotifications.Show(Present("تم اعتماد فاتورة المشتريات. افتح فاتورة جديدة قبل تعديل البنود."),
                    Present("المشتريات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && PurchasesGV.Columns[e.ColumnIndex].Name == "RemoveCartItem")
            {
                if (AppNotifications.Show(Present("هل تريد حذف هذا الصنف من القائمة؟"), Present("تأكيد الحذف"),
                        MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    PurchasesGV.Rows.RemoveAt(e.RowIndex);
                    // Recomputes the totals after the row is gone, so the gross and net labels
                    // match the remaining rows.
                    UpdateTotalAmount();
                }
            }
        }
        /// <summary>
        /// Touches only in-memory session state: the tracked detail ids, the current purchase id
        /// and the saved flag. It runs no database work here, and it leaves the grid rows in place
        /// for Clear to reset.
        /// </summary>
        private void RollbackPurchaseTransaction()
        {
            _sessionPurchaseDetailIds.Clear();
            currentPurchaseId = string.Empty;
            isPurchaseSaved = false;
        }
        /// <summary>
        /// Resets the screen to a blank invoice. It throws InvalidOperationException while
        /// purchaseRecovery still reports a Pending attempt, so callers must settle or abandon that
        /// attempt first. Totals, rows, unit presentation, supplier, notes, id, saved flag and the
        /// grid's read-only state are all reset.
        /// </summary>
        private void Clear()
        {
            if (purchaseRecovery != null && purchaseRecovery.Pending() != null)
                throw new InvalidOperationException(Present("توجد محاولة حفظ غير محسومة؛ تحقق من نتيجتها قبل مسح الفاتورة."));
            recoveredPurchaseCancelled = false;
            purchaseBusinessDate = null;
            purchaseRecoveryUnresolved = false;
            PriceBDLabel.Text = Present("الإجمالي") + ": " + FormatMoney(0m);
            PriceADLabel.Text = Present("الصافي") + ": " + FormatMoney(0m);
            PurchasesGV.Rows.Clear();
            savedUnitPresentation = null;
            acceptedUnitOrigin = null;
            cmbSupplier.SelectedIndex = -1;
            cmbSupplier.Text = "";
            txtPurchaseNotesInput.Clear();
            currentPurchaseId = string.Empty;
            isPurchaseSaved = false;
            PurchasesGV.ReadOnly = false;

            lblPurchaseSupplier.Text = Present("المورد") + ":";
            ApplyCurrentCashier();
            lblPurchaseTiming.Text = Present("التوقيت") + ":";
            // Outside preview mode, clears the currency code and starts a lookup reload. The call
            // is not awaited, so Clear returns before the currency and cashier are reapplied.
            if (!previewMode)
            {
                purchaseSystemCurrencyCode = null;
                ReloadNewPurchaseCurrencyAsync();
            }
        }
        /// <summary>
        /// Reapplies the cashier and recomputes totals only when LoadPurchaseLookupsAsync reports
        /// success. A failed load leaves the labels as Clear set them.
        /// </summary>
        private async Task ReloadNewPurchaseCurrencyAsync()
        {
            if (await LoadPurchaseLookupsAsync())
            {
                ApplyCurrentCashier();
                UpdateTotalAmount();
            }
        }
        /// <summary>
        /// Checks run in priority order. An unresolved save result only shows a status and keeps
        /// the attempt. An empty cart is cleared without a prompt. A posted invoice is cleared and
        /// announced as a new invoice. Only an unsaved cart with rows asks for confirmation before
        /// rolling back session state and clearing.
        /// </summary>
        private void btnClearPurchase_Click(object sender, EventArgs e)
        {
            if (purchaseRecoveryUnresolved)
            {
                UiTheme.SetStatus(lblStockInfo,
                    Present("نتيجة الحفظ غير محسومة؛ أعد فتح الشاشة للتحقق. احتُفظ بالمحاولة."), false);
                return;
            }
            if (PurchasesGV.Rows.Count == 0)
            {
                Clear();
                return;
            }

            if (isPurchaseSaved)
            {
                Clear();
                UiTheme.SetStatus(lblStockInfo, Present("فاتورة جديدة جاهزة."), true);
                return;
            }

            if (PurchasesGV.Rows.Count > 0)
            {
                if (AppNotifications.Show(Present("هل تريد مسح جميع البنود؟"), Present("تأكيد المسح"), MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    RollbackPurchaseTransaction();
                    Clear();
                }
            }
        }

        /// <summary>
        /// Posts the invoice after the shared validation. A purchase number is requested only when
        /// none exists and no recovery is unresolved. An already-posted invoice stops with a
        /// status, unless a recovery is unresolved, in which case the save runs again. The timing
        /// label uses purchaseBusinessDate when the save set it, else the current time.
        /// Cancellation ends silently, and other errors are shown unless the form is closing.
        /// </summary>
        private async void btnConfirmPurchase_Click(object sender, EventArgs e)
        {
            if (RejectPendingBarcodeAction()) return;
            if (!PermissionService.EnsureAllowed(AppOperation.PostPurchaseInvoice, this))
                return;
            if (PurchasesGV.Rows.Count == 0)
            {
                AppNotifications.Show(Present("لا توجد بنود في القائمة."));
                return;
            }

            if (string.IsNullOrWhiteSpace(GetSupplierName()))
            {
                AppNotifications.Show(Present("يرجى اختيار مورد."));
                return;
            }

            try
            {
                var supplierName = GetSupplierName();
                var employeeName = GetCurrentCashierName();
                // An unresolved attempt keeps its existing currentPurchaseId instead of reserving
                // a new number, so a retried save targets the same invoice.
                if (string.IsNullOrEmpty(currentPurchaseId) && !purchaseRecoveryUnresolved)
                {
                    if (!await EnsurePurchaseNumberAsync()) return;
                }
                // When isPurchaseSaved and purchaseRecoveryUnresolved are both true, this check is
                // skipped and SavePurchaseToDatabaseAsync runs again to resolve the attempt.
                if (isPurchaseSaved && !purchaseRecoveryUnresolved)
                {
                    UiTheme.SetStatus(lblStockInfo, Present("الفاتورة معتمدة بالفعل. افتح فاتورة جديدة قبل الحفظ مرة أخرى."), true);
                    return;
                }

                if (!await SavePurchaseToDatabaseAsync()) return;

                lblPurchaseSupplier.Text = Present("المورد") + ": " + supplierName;
                lblPurchaseEmployee.Text = Present("الموظف") + ": " + employeeName;
                lblPurchaseTiming.Text = FormatPurchaseTiming(purchaseBusinessDate ?? DateTime.Now);
                RefreshPurchaseHistoryIfVisible();

                AppNotifications.Show(string.Format(Present("تم اعتماد فاتورة المشتريات.\nرقم الفاتورة: {0}"), currentPurchaseId), Present("نجاح"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                if (IsDisposed || Disposing) return;
                ShowPurchaseSaveFailure("اعتماد فاتورة المشتريات", ex);
            }
        }
        /// <summary>
        /// Differs from the confirm handler in that the posted check comes before numbering. A
        /// posted invoice with an unresolved recovery goes through SettleSavedPurchaseAsync first.
        /// If settling succeeds, the "already posted" status is still shown and nothing is saved
        /// again.
        /// </summary>
        private async void btnSaveOnly_Click(object sender, EventArgs e)
        {
            if (RejectPendingBarcodeAction()) return;
            if (!PermissionService.EnsureAllowed(AppOperation.PostPurchaseInvoice, this))
                return;
            if (PurchasesGV.Rows.Count == 0)
            {
                AppNotifications.Show(Present("لا توجد بنود في القائمة."));
                return;
            }

            if (string.IsNullOrWhiteSpace(GetSupplierName()))
            {
                AppNotifications.Show(Present("يرجى اختيار مورد."));
                return;
            }

            try
            {
                if (isPurchaseSaved)
                {
                    if (purchaseRecoveryUnresolved && !await SettleSavedPurchaseAsync()) return;
                    UiTheme.SetStatus(lblStockInfo, Present("الفاتورة معتمدة بالفعل. افتح فاتورة جديدة قبل الحفظ مرة أخرى."), true);
                    return;
                }

                if (string.IsNullOrEmpty(currentPurchaseId) && !purchaseRecoveryUnresolved)
                {
                    if (!await EnsurePurchaseNumberAsync()) return;
                }
                if (!await SavePurchaseToDatabaseAsync()) return;

                // UpdatePurchaseLabels catches its own errors, so a label failure after a
                // successful save does not reach the failure dialog below.
                UpdatePurchaseLabels();
                RefreshPurchaseHistoryIfVisible();
                AppNotifications.Show(string.Format(Present("تم اعتماد فاتورة المشتريات.\nرقم الفاتورة: {0}"), currentPurchaseId),
                    Present("نجاح"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                if (IsDisposed || Disposing) return;
                ShowPurchaseSaveFailure("اعتماد فاتورة المشتريات", ex);
            }
        }
        /// <summary>
        /// Prints the receipt or A4 invoice chosen by the device settings, saving first when
        /// needed. The invoicePrintSelectionPending guard stops a second output from starting while
        /// an identity choice is open. A posted invoice with no unresolved recovery is reprinted
        /// without saving again.
        /// </summary>
        private async void btnSaveAndPrint_Click(object sender, EventArgs e)
        {
            if (invoicePrintSelectionPending) return;
            if (RejectPendingBarcodeAction()) return;
            if (!PermissionService.EnsureAllowed(AppOperation.PostPurchaseInvoice, this))
                return;
            if (PurchasesGV.Rows.Count == 0)
            {
                AppNotifications.Show(Present("لا توجد بيانات للطباعة."));
                return;
            }

            if (string.IsNullOrWhiteSpace(GetSupplierName()))
            {
                AppNotifications.Show(Present("يرجى اختيار مورد."));
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(currentPurchaseId) && !purchaseRecoveryUnresolved)
                {
                    if (!await EnsurePurchaseNumberAsync()) return;
                }
                if (!isPurchaseSaved || purchaseRecoveryUnresolved)
                {
                    if (!await SavePurchaseToDatabaseAsync()) return;
                }

                UpdatePurchaseLabels();
                RefreshPurchaseHistoryIfVisible();
                // A null selection means the user cancelled the identity choice. The using block
                // disposes the selection after the print work, and the finally block clears the
                // shared invoicePrintSelection field even if preview fails.
                using (var selection = await ChooseInvoiceIdentityAsync())
                {
                    if (selection == null) return;
                    // The print page handlers read invoicePrintSelection, so it must be set before
                    // the document is previewed.
                    invoicePrintSelection = selection;
                    try
                    {
                        using (var printDoc = new PrintDocument())
                    {
                        DeviceSettings.ApplyPreferredPrinter(printDoc);
                        // Receipt format gets 5-unit margins and the small receipt handlers. Any
                        // other format gets 40-unit margins and the A4 page handlers;
                        // PrintDocument margins are in hundredths of an inch.
                        bool thermal = DeviceSettings.IsReceiptInvoiceFormat();
                        printDoc.DefaultPageSettings.PaperSize = DeviceSettings.CreateInvoicePaperSize();
                        printDoc.DefaultPageSettings.Margins = thermal
                            ? new Margins(5, 5, 5, 5)
                            : new Margins(40, 40, 40, 40);
                        if (thermal)
                        {
                            printDoc.BeginPrint += BeginPurchaseThermalPrint;
                            printDoc.EndPrint += EndPurchaseThermalPrint;
                            printDoc.PrintPage += PrintSmallPurchaseReceipt;
                        }
                        else
                        {
                            printDoc.BeginPrint += BeginPurchaseA4Print;
                            printDoc.EndPrint += EndPurchaseA4Print;
                            printDoc.PrintPage += PrintPurchasePage;
                        }

                        using (var previewDialog = new PrintPreviewDialog { Document = printDoc })
                        {
                            previewDialog.Text = thermal ? Present("معاينة طباعة إيصال المشتريات")
                                : Present("معاينة طباعة فاتورة المشتريات A4");
                            // The suggested file name has the form
                            // Purchase-Invoice-{id}-yyyyMMdd-HHmm.pdf. The CanUse delegate lets
                            // the preview output check that the chosen identity is still valid
                            // when the user exports.
                            InvoicePreviewOutput.Configure(previewDialog, printDoc,
                                $"Purchase-Invoice-{currentPurchaseId}-{DateTime.Now:yyyyMMdd-HHmm}.pdf", this,
                                presentationLeftToRight, () => selection.CanUse);
                            ShowInvoicePreview(previewDialog);
                        }
                        // Only the PrintPage handler is detached after the preview closes. The
                        // Begin and End handlers stay until the document is disposed.
                        if (thermal) printDoc.PrintPage -= PrintSmallPurchaseReceipt;
                        else printDoc.PrintPage -= PrintPurchasePage;
                    }
                    }
                    finally { invoicePrintSelection = null; ReleaseInvoicePrintJobs(); }
                }
            }
            catch (Exception ex)
            {
                // Every exception lands here, including cancellation. ShowPurchaseOutputFailure
                // decides the wording by whether the invoice got posted before the failure.
                ShowPurchaseOutputFailure("الطباعة", ex);
            }
        }
        /// <summary>
        /// Same save-then-preview flow as the receipt handler, but the paper size, margins and page
        /// handlers are always A4, regardless of the receipt-format setting.
        /// </summary>
        private async void btnSaveAndPrintA4_Click(object sender, EventArgs e)
        {
            if (invoicePrintSelectionPending) return;
            if (RejectPendingBarcodeAction()) return;
            if (!PermissionService.EnsureAllowed(AppOperation.PostPurchaseInvoice, this))
                return;
            if (PurchasesGV.Rows.Count == 0)
            {
                AppNotifications.Show(Present("لا توجد بيانات للطباعة."));
                return;
            }

            if (string.IsNullOrWhiteSpace(GetSupplierName()))
            {
                AppNotifications.Show(Present("يرجى اختيار مورد."));
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(currentPurchaseId) && !purchaseRecoveryUnresolved)
                {
                    if (!await EnsurePurchaseNumberAsync()) return;
                }
                if (!isPurchaseSaved || purchaseRecoveryUnresolved)
                {
                    if (!await SavePurchaseToDatabaseAsync()) return;
                }

                UpdatePurchaseLabels();
                RefreshPurchaseHistoryIfVisible();
                using (var selection = await ChooseInvoiceIdentityAsync())
                {
                    if (selection == null) return;
                    invoicePrintSelection = selection;
                    try
                    {
                        using (var printDoc = new PrintDocument())
                        {
                            DeviceSettings.ApplyPreferredPrinter(printDoc);
                            printDoc.DefaultPageSettings.PaperSize = DeviceSettings.CreateA4PaperSize();
                            printDoc.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);

                            printDoc.BeginPrint += BeginPurchaseA4Print;
                            printDoc.EndPrint += EndPurchaseA4Print;
                            printDoc.PrintPage += PrintPurchasePage;

                            using (var previewDialog = new PrintPreviewDialog())
                            {
                                previewDialog.Document = printDoc;
                                previewDialog.Text = "معاينة طباعة فاتورة المشتريات A4";
                                InvoicePreviewOutput.Configure(previewDialog, printDoc,
                                    $"Purchase-Invoice-{currentPurchaseId}-{DateTime.Now:yyyyMMdd-HHmm}.pdf", this,
                                    presentationLeftToRight, () => selection.CanUse);
                                ShowInvoicePreview(previewDialog);
                            }
                            printDoc.PrintPage -= PrintPurchasePage;
                        }
                    }
                    finally { invoicePrintSelection = null; ReleaseInvoicePrintJobs(); }
                }
            }
            catch (Exception ex)
            {
                ShowPurchaseOutputFailure("طباعة A4", ex);
            }
        }
        /// <summary>
        /// Checks whether a new or replacing line total fits the invoice. Any open cell edit is
        /// committed first. It then adds the TotalAmount of every other data row, skipping the
        /// new-row placeholder and replacedRow, so the line being replaced is not counted twice.
        /// For example, a lineTotal of 100 with other rows of 50 and 25 gives 175, which is
        /// accepted. An unparsable or negative existing total rejects the add with a status
        /// message.
        /// </summary>
        private bool AcceptPurchaseLineTotal(decimal lineTotal, DataGridViewRow replacedRow)
        {
            if (!CommitPurchaseCartEdit()) return false;
            decimal total = lineTotal;
            foreach (DataGridViewRow row in PurchasesGV.Rows)
            {
                if (row.IsNewRow || row == replacedRow) continue;
                decimal existing;
                if (!decimal.TryParse(Convert.ToString(row.Cells["TotalAmount"].Value), out existing) || existing < 0m)
                {
                    UiTheme.SetStatus(lblStockInfo, presentationLeftToRight ? "Review the cart totals before adding an item." :
                        "راجع إجماليات السلة قبل إضافة الصنف.", false);
                    return false;
                }
                total += existing;
                // Stops summing as soon as the cap is passed; the check below reports the
                // overflow.
                if (total > 9999999999999999.99m) break;
            }
            if (lineTotal < 0m || total > 9999999999999999.99m)
            {
                UiTheme.SetStatus(lblStockInfo, presentationLeftToRight ? "The invoice total exceeds the allowed limit. Reduce the quantity or use another invoice." :
                    "إجمالي الفاتورة أكبر من الحد المسموح. خفّض الكمية أو استخدم فاتورة أخرى.", false);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns true when no cell is being edited. Otherwise it validates the edited text, and
        /// thanks to the short-circuit it calls EndEdit only when validation passes, so an invalid
        /// value stays in edit mode.
        /// </summary>
        private bool CommitPurchaseCartEdit()
        {
            if (!PurchasesGV.IsCurrentCellInEditMode || PurchasesGV.CurrentCell == null) return true;
            var cell = PurchasesGV.CurrentCell;
            return ValidatePurchaseCartCell(cell.RowIndex, cell.ColumnIndex, cell.EditedFormattedValue)
                && PurchasesGV.EndEdit();
        }

        /// <summary>
        /// Blocks every cell edit while the invoice is posted, saving, awaiting recovery, cancelled
        /// by recovery or waiting for an identity choice.
        /// </summary>
        private void PurchasesGV_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            if (isPurchaseSaved || isSavingPurchase || purchaseRecoveryUnresolved
                || recoveredPurchaseCancelled || invoicePrintSelectionPending)
                e.Cancel = true;
        }

        private void PurchasesGV_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Cancelling keeps the focus in the invalid cell until the value is corrected or the
            // edit is escaped.
            e.Cancel = !ValidatePurchaseCartCell(e.RowIndex, e.ColumnIndex, e.FormattedValue);
        }

        /// <summary>
        /// Validates only BuyingPrice and Quantity cells on data rows. The typed value replaces one
        /// operand, and the other comes from the row's committed cell. Rows without a cart unit
        /// must stay within ExceedsBaseQuantity and use whole numbers: price 12 with quantity 3
        /// gives 36 and passes, while quantity 2.5 is rejected. Rows with a unit take their line
        /// total from the unit selection's GrossTotal. Any failure sets the cell's ErrorText and
        /// the status label.
        /// </summary>
        private bool ValidatePurchaseCartCell(int rowIndex, int columnIndex, object formattedValue)
        {
            if (rowIndex < 0) return true;
            string col = PurchasesGV.Columns[columnIndex].Name;
            if (col != "BuyingPrice" && col != "Quantity") return true;
            DataGridViewRow row = PurchasesGV.Rows[rowIndex];
            string error = null;
            try
            {
                decimal typed;
                if (!MedicineUnitPicker.TryQuantity(Convert.ToString(formattedValue), out typed))
                    throw new InvalidOperationException(Present("أدخل سعرًا أو كمية موجبة صالحة."));
                decimal quantity = col == "Quantity" ? typed : Convert.ToDecimal(row.Cells["Quantity"].Value);
                decimal price = col == "BuyingPrice" ? typed : Convert.ToDecimal(row.Cells["BuyingPrice"].Value);
                if (CartUnit(row) == null && (
                    NumericInputNormalizer.ExceedsBaseQuantity(quantity) ||
                    NumericInputNormalizer.ExceedsBaseQuantity(price)))
                    throw new InvalidOperationException(Present("الكمية أو السعر يتجاوز الحد المسموح؛ أدخل قيمة أصغر."));
                MedicineUnitSelection selection = CartUnit(row)?.WithQuantity(quantity).WithPrice(price);
                if (selection == null && (quantity != decimal.Truncate(quantity) || price != decimal.Truncate(price)))
                    throw new InvalidOperationException(Present("الصنف بلا وحدات محفوظة؛ أدخل سعرًا وكمية صحيحين."));
                decimal lineTotal = selection == null ? quantity * price : selection.GrossTotal;
                // A null TotalAmount counts as zero, so a fresh row does not break the invoice-cap
                // sum.
                decimal otherTotal = PurchasesGV.Rows.Cast<DataGridViewRow>()
                    .Where(r => !r.IsNewRow && !ReferenceEquals(r, row))
                    .Sum(r => Convert.ToDecimal(r.Cells["TotalAmount"].Value ?? 0m));
                if (lineTotal + otherTotal > 9999999999999999.99m) throw new InvalidOperationException(Present("إجمالي الفاتورة أكبر من الحد المسموح."));
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException ||
                                       ex is OverflowException)
            {
                // Overflow is logged and replaced with the generic limit message. Other caught
                // exceptions show their own message.
                if (ex is OverflowException)
                {
                    AppDiagnostics.Log("PurchaseCartCellValidation", ex);
                    error = Present("الكمية أو السعر يتجاوز الحد المسموح؛ أدخل قيمة أصغر.");
                }
                else error = ex.Message;
            }
            // A valid value clears any earlier error text on the cell.
            row.Cells[col].ErrorText = error ?? string.Empty;
            if (error != null) UiTheme.SetStatus(lblStockInfo, error, false);
            return error == null;
        }

        /// <summary>
        /// After an accepted edit, normalizes the cell text and re-parses both price and quantity.
        /// If either fails to parse, the cell is marked and the row total is left unchanged. A row
        /// with a unit has its cartUnits entry replaced by the updated selection, so later totals
        /// use the new quantity and price.
        /// </summary>
        private void PurchasesGV_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            string col = PurchasesGV.Columns[e.ColumnIndex].Name;
            if (col != "BuyingPrice" && col != "Quantity") return;
            DataGridViewRow row = PurchasesGV.Rows[e.RowIndex];
            row.Cells[col].Value = NumericInputNormalizer.Normalize(
                Convert.ToString(row.Cells[col].Value));
            row.Cells[col].ErrorText = string.Empty;
            decimal price, quantity;
            if (!NumericInputNormalizer.TryDecimal(
                    Convert.ToString(row.Cells["BuyingPrice"].Value), out price) ||
                !NumericInputNormalizer.TryDecimal(
                    Convert.ToString(row.Cells["Quantity"].Value), out quantity))
            {
                row.Cells[col].ErrorText = Present("أدخل سعرًا أو كمية موجبة صالحة.");
                return;
            }
            MedicineUnitSelection replacement = CartUnit(row)?.WithQuantity(quantity).WithPrice(price);
            if (replacement != null) cartUnits[row] = replacement;
            // Unit rows store GrossTotal. Rows without a unit store price times quantity.
            row.Cells["TotalAmount"].Value = replacement?.GrossTotal ?? (price * quantity);
            UpdateTotalAmount();
            UiTheme.SetStatus(lblStockInfo, presentationLeftToRight ? "Cart totals updated." : "تم تحديث إجماليات السلة.", true);
        }
        /// <summary>
        /// Adds the PDF button once, found by its control name. It is placed at index min(3,
        /// count-1). For example, five existing buttons give a count of six after adding, so it
        /// lands at index 3; with two existing buttons it stays last at index 2.
        /// </summary>
        private void AddSavePdfButton()
        {
            if (flowFooterButtons.Controls.ContainsKey("btnSavePdf")) return;
            var pdfButton = DesktopComponents.Action("btnSavePdf", "حفظ PDF", AppIcon.Save, false);
            pdfButton.Size = new Size(155, 42);
            pdfButton.Margin = new Padding(8, 0, 8, 0);
            pdfButton.Click += btnSavePdf_Click;
            flowFooterButtons.Controls.Add(pdfButton);
            flowFooterButtons.Controls.SetChildIndex(pdfButton, Math.Min(3, flowFooterButtons.Controls.Count - 1));
            CommerceWorkspaceTheme.ApplySecondaryAction(pdfButton);
        }
        /// <summary>
        /// Adds the abandon-attempt button once and hidden. SetPurchaseAttemptCloseVisible is the
        /// only place that shows it.
        /// </summary>
        private void AddClosePurchaseAttemptButton()
        {
            if (flowFooterButtons.Controls.ContainsKey("btnClosePurchaseAttempt")) return;
            var closeButton = DesktopComponents.Action("btnClosePurchaseAttempt", "إغلاق المحاولة غير المعتمدة", AppIcon.Close, false);
            closeButton.Size = new Size(215, 42);
            closeButton.Margin = new Padding(8, 0, 8, 0);
            closeButton.Visible = false;
            closeButton.Click += CloseUnpostedPurchaseAttemptAsync;
            flowFooterButtons.Controls.Add(closeButton);
            CommerceWorkspaceTheme.ApplySecondaryAction(closeButton);
        }
        private void SetPurchaseAttemptCloseVisible(bool visible)
        {
            // Creates the button first if needed, so the visibility change always has a target.
            AddClosePurchaseAttemptButton();
            if (flowFooterButtons.Controls["btnClosePurchaseAttempt"] is AntdUI.Button close) close.Visible = visible;
        }
        /// <summary>
        /// Runs synchronously. It continues only when ConfirmAbandon returns an observation marked
        /// IsAbandoned; otherwise the screen is left as is. On success the id is nulled and the
        /// screen cleared, so a new invoice can start.
        /// </summary>
        private void CloseUnpostedPurchaseAttemptAsync(object sender, EventArgs e)
        {
            if (purchaseRecovery == null) return;
            try
            {
                var observation = purchaseRecovery.ConfirmAbandon();
                if (observation == null || !observation.IsAbandoned) return;
                recoveredPurchaseCancelled = false;
                currentPurchaseId = null;
                Clear();
                SetPurchaseAttemptCloseVisible(false);
                UiTheme.SetStatus(lblStockInfo, Present("أُغلقت المحاولة غير المعتمدة دون فاتورة؛ يمكنك بدء فاتورة جديدة."), true);
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception ex)
            {
                AppDiagnostics.Log("PurchaseAttemptClose", ex);
                UiTheme.SetStatus(lblStockInfo, Present("تعذر إغلاق المحاولة غير المعتمدة؛ تحقق من الاتصال ثم أعد المحاولة."), false);
            }
        }
        /// <summary>
        /// Exports the A4 invoice straight to a PDF without a preview, saving first when needed.
        /// The paper size of 827 by 1169 hundredths of an inch is A4. The export is awaited before
        /// the page handler is detached and the selection is released.
        /// </summary>
        private async void btnSavePdf_Click(object sender, EventArgs e)
        {
            if (invoicePrintSelectionPending) return;
            if (RejectPendingBarcodeAction()) return;
            if (!PermissionService.EnsureAllowed(AppOperation.PostPurchaseInvoice, this))
                return;
            if (PurchasesGV.Rows.Count == 0)
            {
                AppNotifications.Show(Present("لا توجد بيانات لحفظ PDF."));
                return;
            }

            if (string.IsNullOrWhiteSpace(GetSupplierName()))
            {
                AppNotifications.Show(Present("يرجى اختيار مورد."));
                return;
            }

            try
            {
                if (string.IsNullOrEmpty(currentPurchaseId) && !purchaseRecoveryUnresolved)
                {
                    if (!await EnsurePurchaseNumberAsync()) return;
                }
                if (!isPurchaseSaved || purchaseRecoveryUnresolved)
                {
                    if (!await SavePurchaseToDatabaseAsync()) return;
                }

                UpdatePurchaseLabels();
                RefreshPurchaseHistoryIfVisible();
                using (var selection = await ChooseInvoiceIdentityAsync())
                {
                    if (selection == null) return;
                    invoicePrintSelection = selection;
                    try
                    {
                        using (var printDoc = new PrintDocument())
                        {
                            DeviceSettings.ApplyPreferredPrinter(printDoc);
                            printDoc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
                            printDoc.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);
                            printDoc.BeginPrint += BeginPurchaseA4Print;
                            printDoc.EndPrint += EndPurchaseA4Print;
                            printDoc.PrintPage += PrintPurchasePage;
                            await PdfExportHelper.SaveAsPdfAsync(printDoc, $"Purchase-Invoice-{currentPurchaseId}-{DateTime.Now:yyyyMMdd-HHmm}.pdf",
                                this, presentationLeftToRight, () => selection.CanUse);
                            printDoc.PrintPage -= PrintPurchasePage;
                        }
                    }
                    finally { invoicePrintSelection = null; ReleaseInvoicePrintJobs(); }
                }
            }
            catch (Exception ex)
            {
                ShowPurchaseOutputFailure("حفظ PDF", ex);
            }
        }
        /// <summary>
        /// Logs under a "Purchases:" prefixed category. The reference that AppDiagnostics.Log
        /// returns is shown as a support code in the status label.
        /// </summary>
        private void SetPurchaseStatusFailure(string operation, Exception exception)
        {
            string reference = AppDiagnostics.Log("Purchases:" + operation, exception);
            UiTheme.SetStatus(lblStockInfo,
                PresentFormat("تعذر {0}. رمز الدعم: {1}", Present(operation), reference), false);
        }
        /// <summary>
        /// Before posting, a failure is shown as a general operation failure. After posting, the
        /// invoice exists, so the failure is only logged and the form status names the posted
        /// invoice and points the user to the history to retry the output.
        /// </summary>
        private void ShowPurchaseOutputFailure(string outputName, Exception exception)
        {
            if (!isPurchaseSaved)
            {
                UiTheme.ShowOperationFailure(this, outputName, exception, true, null);
                return;
            }
            AppDiagnostics.Log("PurchasesOutput", exception);
            UiTheme.SetFormStatus(this, string.Format(
                Present("تم اعتماد فاتورة المشتريات {0}. تعذر {1} الآن. افتح السجل لإعادة المحاولة."),
                currentPurchaseId, Present(outputName)), false);
        }
        private string FormatPurchaseTiming(DateTime value)
        {
            // Left-to-right presentation formats with en-US, otherwise ar-EG. The pattern gives
            // the weekday name, day, month name, year and 12-hour time with an AM/PM marker.
            var culture = CultureInfo.GetCultureInfo(presentationLeftToRight ? "en-US" : "ar-EG");
            return Present("التاريخ") + ": " + value.ToString("dddd, dd MMMM yyyy hh:mm tt", culture);
        }
        /// <summary>
        /// Refreshes the supplier, employee and timing labels after a save. A blank supplier shows
        /// a fixed placeholder. Errors are logged and reported as a status, not thrown, because the
        /// save has already succeeded by then.
        /// </summary>
        private void UpdatePurchaseLabels()
        {
            try
            {
                var supplierName = GetSupplierName();
                if (string.IsNullOrWhiteSpace(supplierName)) supplierName = "غير محدد";

                var employeeName = GetCurrentCashierName();
                lblPurchaseSupplier.Text = Present("المورد") + ": " + supplierName;
                lblPurchaseEmployee.Text = Present("الموظف") + ": " + employeeName;
                lblPurchaseTiming.Text = FormatPurchaseTiming(purchaseBusinessDate ?? DateTime.Now);
            }
            catch (Exception ex)
            {
                AppDiagnostics.Log("PurchasesLabels", ex);
                UiTheme.SetStatus(lblStockInfo,
                    Present("تم اعتماد الفاتورة، لكن تعذر تحديث بعض عناصر العرض."), false);
            }
        }
        private void RefreshPurchaseHistoryIfVisible()
        {
            // Reloads the history list only when its panel is shown, leaving a hidden panel to
            // load later.
            if (pnlPurchaseHistory.Visible) LoadPurchaseHistory();
        }
        private void ShowPurchaseSaveFailure(string operation, Exception exception)
        {
            // Skips the dialog when the form is closed or closing, since an awaited save can
            // finish after the window is gone.
            if (IsDisposed || Disposing) return;
            UiTheme.ShowOperationFailure(this, operation, exception, true, lblStockInfo);
        }
    }
}
