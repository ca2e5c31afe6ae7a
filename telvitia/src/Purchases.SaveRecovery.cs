/*
 * Saves a purchase invoice through a recovery coordinator that keeps each write attempt in
 * PurchaseRecoveryDirectory. An interrupted save can then be checked or retried when the screen
 * reopens. The synchronous and async save paths build a request from the grid and submit it. They
 * write the returned detail ids back into the rows, lock the grid, and then tell the coordinator
 * the result was displayed. The restore paths rebuild the grid from the pending snapshot and then
 * observe the attempt's outcome. All of these share the flags isSavingPurchase, isPurchaseSaved,
 * purchaseRecoveryUnresolved and recoveredPurchaseCancelled, which the closing prompt also reads.
 */
using AntdUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using System.Threading;
using System.Threading.Tasks;
using AppButton = AntdUI.Button;
using AppCard = AntdUI.Panel;
using AppDrag = AntdUI.Drawer.Drag;
using AppForm = AntdUI.Window;

namespace telvitia
{
    public partial class Purchases : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// Synchronous save. Returns false when a barcode action is pending, the cart edit cannot
        /// be committed or permission is refused. Returns true when the invoice is already saved or
        /// the save succeeds. Every failure inside the try comes back as an
        /// InvalidOperationException carrying the save-failed prefix.
        /// </summary>
        private bool SavePurchaseToDatabase()
        {
            // A recovered attempt found to be cancelled blocks any further save on this display;
            // only the observe paths below set this flag.
            if (recoveredPurchaseCancelled)
                throw new InvalidOperationException(Present("فاتورة هذه المحاولة ملغاة؛ ابدأ فاتورة جديدة بعد مسح العرض."));
            // The pending barcode action and the open cart edit are settled before anything else,
            // so the request built later reads committed cell values.
            if (RejectPendingBarcodeAction() || !CommitPurchaseCartEdit() || !PermissionService.EnsureAllowed(AppOperation.PostPurchaseInvoice, this)) return false;
            // A second call after success does not write again; it only reloads the unit
            // presentation if it is missing.
            if (isPurchaseSaved)
            {
                if (savedUnitPresentation is null) LoadSavedUnitPresentation();
                return true;
            }
            // This re-entry guard throws before the try, so the finally below cannot clear the
            // flag owned by the save already running.
            if (isSavingPurchase)
                throw new InvalidOperationException("جاري حفظ المشتريات حالياً. الرجاء الانتظار.");
            isSavingPurchase = true;
            refreshInvoiceState?.Invoke();
            try
            {
                var request = BuildPurchaseInvoiceRequest();
                // The coordinator is created lazily and reused by later saves and restores on this
                // form.
                if (purchaseRecovery is null) purchaseRecovery = new PurchaseWriteRecoveryCoordinator(PurchaseRecoveryDirectory);
                // Set before Submit so that a throw leaves the outcome treated as uncertain; the
                // finally then recomputes it from Pending().
                purchaseRecoveryUnresolved = true;
                var result = purchaseRecovery.Submit(request);
                // The business date is read back from the pending snapshot when one exists, and
                // becomes null when nothing is pending.
                purchaseBusinessDate = purchaseRecovery.Pending()?.Snapshot().PurchaseDate;
                currentPurchaseId = result.PurchaseId;
                foreach (var line in result.Lines)
                {
                    var rowIndex = line.LineNumber - 1;
                    if (rowIndex >= 0 && rowIndex < PurchasesGV.Rows.Count)
                        PurchasesGV.Rows[rowIndex].Cells["DetailId"].Value = line.DetailId;
                }
                isPurchaseSaved = true;
                LoadSavedUnitPresentation();
                string alertPurchaseId = currentPurchaseId;
                // The id is copied into a local so the callback's check compares against this
                // save. If another invoice replaces it or the saved flag drops, the callback
                // returns false.
                InvoiceInventoryAlertPresenter.Refresh(lblStockInfo, PurchasesGV, alertPurchaseId, () => isPurchaseSaved && currentPurchaseId == alertPurchaseId);
                PurchasesGV.ReadOnly = true;
                // Called only after the grid shows the ids and is locked. The returned observation
                // may be null, which counts as not cancelled.
                var observed = purchaseRecovery.CompleteDisplayed(result);
                purchaseRecoveryUnresolved = false;
                // A cancelled outcome clears the saved flag and throws; the catch below rewraps
                // that exception with the save-failed prefix as well.
                if (observed != null && observed.IsCancelled)
                {
                    recoveredPurchaseCancelled = true;
                    isPurchaseSaved = false;
                    throw new InvalidOperationException(Present("فاتورة هذه المحاولة ملغاة؛ ابدأ فاتورة جديدة بعد مسح العرض."));
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("تعذر حفظ المشتريات: " + ex.Message, ex);
            }
            finally
            {
                // The saving flag is always cleared. The unresolved flag follows whether an
                // attempt is still pending, and counts as unresolved if Pending() itself throws.
                isSavingPurchase = false;
                if (purchaseRecovery != null)
                {
                    try { purchaseRecoveryUnresolved = purchaseRecovery.Pending() != null; }
                    catch { purchaseRecoveryUnresolved = true; }
                }
            }
        }

        /// <summary>
        /// Settles an invoice that already shows as saved but whose recovery record was never
        /// closed. It re-observes the attempt and proves the result matches the grid before
        /// completing it. Exceptions propagate without the save-failed wrapping.
        /// </summary>
        private async Task<bool> SettleSavedPurchaseAsync()
        {
            if (!isPurchaseSaved || purchaseRecovery is null)
                throw new InvalidOperationException(Present("لم تثبت نتيجة المحاولة المعروضة؛ احتُفظ بملف الاستعادة."));
            if (isSavingPurchase)
                throw new InvalidOperationException(Present("جاري حفظ المشتريات حالياً. الرجاء الانتظار."));
            // A snapshot of the draft is taken so that edits made during the awaits can be
            // detected afterwards.
            string draft = CapturePurchaseDraftState();
            var cancellation = new CancellationTokenSource();
            // The source is published so other code can cancel this run; the finally clears the
            // field only while it still holds this same instance.
            purchaseWriteCancellation = cancellation;
            isSavingPurchase = true;
            refreshInvoiceState?.Invoke();
            try
            {
                var observed = await purchaseRecovery.ObserveAsync(cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // After the await, a disposed form or a changed draft aborts the run and leaves
                // the attempt pending for later checking.
                if (IsDisposed || Disposing || draft != CapturePurchaseDraftState())
                    throw new InvalidOperationException(Present("تغيرت مسودة المشتريات أثناء الحفظ؛ احتُفظ بالمحاولة للتحقق."));
                // The observed result must exist, carry the displayed purchase id, and have
                // exactly as many lines as the grid has rows.
                if (observed is null || observed.Result.PurchaseId != currentPurchaseId || observed.Result.Lines.Count != PurchasesGV.Rows.Count)
                    throw new InvalidOperationException(Present("لم تثبت نتيجة المحاولة المعروضة؛ احتُفظ بملف الاستعادة."));
                // The total is rebuilt from the TotalAmount cells of the matched rows. For
                // example, rows of 150 and 250 must equal a result total of exactly 400.
                decimal observedTotal = 0;
                foreach (var line in observed.Result.Lines)
                {
                    var rowIndex = line.LineNumber - 1;
                    // Each line's row must still hold the same DetailId string that was written
                    // there when the save finished.
                    if (rowIndex < 0 || rowIndex >= PurchasesGV.Rows.Count || Convert.ToString(PurchasesGV.Rows[rowIndex].Cells["DetailId"].Value) != line.DetailId)
                        throw new InvalidOperationException(Present("لم تثبت نتيجة المحاولة المعروضة؛ احتُفظ بملف الاستعادة."));
                    observedTotal += Convert.ToDecimal(PurchasesGV.Rows[rowIndex].Cells["TotalAmount"].Value);
                }
                if (observedTotal != observed.Result.TotalAmount)
                    throw new InvalidOperationException(Present("لم تثبت نتيجة المحاولة المعروضة؛ احتُفظ بملف الاستعادة."));
                await LoadSavedUnitPresentationAsync(cancellation.Token);
                // When completion returns no observation, the earlier one is kept so the cancelled
                // check below still has data.
                observed = await purchaseRecovery.CompleteDisplayedAsync(observed.Result, cancellation.Token) ?? observed;
                cancellation.Token.ThrowIfCancellationRequested();
                if (IsDisposed || Disposing)
                    throw new OperationCanceledException(cancellation.Token);
                // The flags change only after every check has passed, so any earlier throw leaves
                // the form's saved state as it was.
                purchaseRecoveryUnresolved = false;
                recoveredPurchaseCancelled = observed.IsCancelled;
                isPurchaseSaved = !observed.IsCancelled;
                if (observed.IsCancelled)
                    throw new InvalidOperationException(Present("فاتورة هذه المحاولة ملغاة؛ ابدأ فاتورة جديدة بعد مسح العرض."));
                return true;
            }
            finally
            {
                isSavingPurchase = false;
                if (ReferenceEquals(purchaseWriteCancellation, cancellation)) purchaseWriteCancellation = null;
                cancellation.Dispose();
                // purchaseRecovery is known to be non-null here because the first check would have
                // thrown otherwise.
                try { purchaseRecoveryUnresolved = purchaseRecovery.Pending() != null; }
                catch { purchaseRecoveryUnresolved = true; }
            }
        }

        /// <summary>
        /// Async save. If already saved with an unresolved recovery, it delegates to
        /// SettleSavedPurchaseAsync. It locks the grid for the whole write and restores it on
        /// failure, and it checks for cancellation and disposal after each await. Cancellation
        /// reaches the caller unwrapped.
        /// </summary>
        private async Task<bool> SavePurchaseToDatabaseAsync()
        {
            if (recoveredPurchaseCancelled)
                throw new InvalidOperationException(Present("فاتورة هذه المحاولة ملغاة؛ ابدأ فاتورة جديدة بعد مسح العرض."));
            if (RejectPendingBarcodeAction() || !CommitPurchaseCartEdit() || !PermissionService.EnsureAllowed(AppOperation.PostPurchaseInvoice, this)) return false;
            if (isPurchaseSaved)
            {
                if (purchaseRecoveryUnresolved)
                    return await SettleSavedPurchaseAsync();
                if (savedUnitPresentation is null) await LoadSavedUnitPresentationAsync(CancellationToken.None);
                return true;
            }
            if (isSavingPurchase)
                throw new InvalidOperationException("جاري حفظ المشتريات حالياً. الرجاء الانتظار.");
            string draft = CapturePurchaseDraftState();
            // The grid's prior editability is remembered so a failed or cancelled save hands it
            // back unchanged.
            bool readOnlyBefore = PurchasesGV.ReadOnly;
            var cancellation = new CancellationTokenSource();
            purchaseWriteCancellation = cancellation;
            isSavingPurchase = true;
            refreshInvoiceState?.Invoke();
            // The grid is locked before the first await so the user cannot edit rows while the
            // request is in flight.
            PurchasesGV.ReadOnly = true;
            try
            {
                var request = BuildPurchaseInvoiceRequest();
                if (purchaseRecovery is null) purchaseRecovery = new PurchaseWriteRecoveryCoordinator(PurchaseRecoveryDirectory);
                purchaseRecoveryUnresolved = true;
                // This context is created before the submit and later bound to the saved purchase
                // id and row identity.
                var operationOrigin = new MedicineUnitPresentationContext(string.Empty, string.Empty);
                var result = await purchaseRecovery.SubmitAsync(request, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // A changed draft or a closed form aborts before any detail id is written. The
                // attempt stays pending, so the finally leaves it marked unresolved.
                if (IsDisposed || Disposing || draft != CapturePurchaseDraftState())
                    throw new InvalidOperationException(Present("تغيرت مسودة المشتريات أثناء الحفظ؛ احتُفظ بالمحاولة للتحقق."));
                purchaseBusinessDate = purchaseRecovery.Pending()?.Snapshot().PurchaseDate;
                currentPurchaseId = result.PurchaseId;
                foreach (var line in result.Lines)
                {
                    var rowIndex = line.LineNumber - 1;
                    if (rowIndex >= 0 && rowIndex < PurchasesGV.Rows.Count) PurchasesGV.Rows[rowIndex].Cells["DetailId"].Value = line.DetailId;
                }
                isPurchaseSaved = true;
                // This is set only after the saved ids are written into the rows and
                // isPurchaseSaved is true.
                acceptedUnitOrigin = operationOrigin.WithDocument(currentPurchaseId, SavedUnitRowIdentity());
                await LoadSavedUnitPresentationAsync(cancellation.Token);
                string alertPurchaseId = currentPurchaseId;
                InvoiceInventoryAlertPresenter.Refresh(lblStockInfo, PurchasesGV, alertPurchaseId, () => isPurchaseSaved && currentPurchaseId == alertPurchaseId);
                PurchasesGV.ReadOnly = true;
                var observed = await purchaseRecovery.CompleteDisplayedAsync(result, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (IsDisposed || Disposing) throw new OperationCanceledException(cancellation.Token);
                purchaseRecoveryUnresolved = false;
                if (observed != null && observed.IsCancelled)
                {
                    recoveredPurchaseCancelled = true;
                    isPurchaseSaved = false;
                    throw new InvalidOperationException(Present("فاتورة هذه المحاولة ملغاة؛ ابدأ فاتورة جديدة بعد مسح العرض."));
                }
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { throw new InvalidOperationException("تعذر حفظ المشتريات: " + ex.Message, ex); }
            finally
            {
                isSavingPurchase = false;
                // A saved invoice stays read-only; only an unsaved one on a live form gets its
                // earlier editability back.
                if (!IsDisposed && !Disposing && !isPurchaseSaved) PurchasesGV.ReadOnly = readOnlyBefore;
                if (ReferenceEquals(purchaseWriteCancellation, cancellation)) purchaseWriteCancellation = null;
                cancellation.Dispose();
                if (purchaseRecovery != null)
                {
                    try { purchaseRecoveryUnresolved = purchaseRecovery.Pending() != null; }
                    catch { purchaseRecoveryUnresolved = true; }
                }
            }
        }

        /// <summary>
        /// Sets the saved and cancelled flags from an observation; the status call's last argument
        /// is true only when the invoice was not cancelled.
        /// </summary>
        private void ApplyPurchaseReceiptFate(PurchaseReceiptObservation observed)
        {
            recoveredPurchaseCancelled = observed.IsCancelled;
            isPurchaseSaved = !observed.IsCancelled;
            UiTheme.SetStatus(lblStockInfo, observed.IsCancelled ? Present("تم تنفيذ المحاولة ثم إلغاء الفاتورة.") : Present("تم التحقق من حفظ الفاتورة واستعادة نتيجتها."), !observed.IsCancelled);
        }

        /// <summary>
        /// Runs at reopen. When a pending attempt exists, it rebuilds supplier, notes and rows from
        /// its snapshot, then observes the outcome and either shows a close-or-retry status or
        /// applies the saved or cancelled fate.
        /// </summary>
        private void RestorePendingPurchase()
        {
            if (purchaseRecovery is null) purchaseRecovery = new PurchaseWriteRecoveryCoordinator(PurchaseRecoveryDirectory);
            var pending = purchaseRecovery.Pending();
            if (pending is null) return;
            purchaseRecoveryUnresolved = true;
            var request = pending.Snapshot();
            purchaseBusinessDate = request.PurchaseDate;
            // The snapshot's currency code is restored so a retry builds a request that expects
            // the same currency.
            purchaseSystemCurrencyCode = request.ExpectedSystemCurrencyCode;
            // A changed inventory mode throws before the grid is touched, with the attempt still
            // pending and marked unresolved.
            if (request.CommercialInventoryExpected != _commercialInventoryEnabled)
                throw new InvalidOperationException(Present("تغير وضع مخزون الدفعات عن محاولة الحفظ المحفوظة؛ احتُفظ بها للتحقق."));
            // While this flag is set, Purchases_FormClosing returns without prompting.
            applyingBarcodeResult = true;
            try
            {
                currentPurchaseId = request.DesiredPurchaseId;
                cmbSupplier.Text = request.SupplierName;
                txtPurchaseNotesInput.Text = request.Notes;
                PurchasesGV.Rows.Clear();
                savedUnitPresentation = null;
                acceptedUnitOrigin = null;
                foreach (var line in request.Lines)
                {
                    var rowIndex = PurchasesGV.Rows.Add();
                    var row = PurchasesGV.Rows[rowIndex];
                    row.Cells["DetailId"].Value = line.DesiredDetailId;
                    row.Cells["MedName"].Value = line.MedicineName;
                    // A line with a unit shows the entered unit price and quantity; otherwise it
                    // shows the base BuyingPrice and Quantity. With price 12 and quantity 5 and no
                    // unit, TotalAmount becomes 60.
                    row.Cells["BuyingPrice"].Value = line.Unit?.UnitPrice ?? line.BuyingPrice;
                    row.Cells["Quantity"].Value = line.Unit?.EnteredQuantity ?? line.Quantity;
                    // Units are kept per row in cartUnits, keyed by the row object itself.
                    if (line.Unit != null) cartUnits[row] = line.Unit;
                    row.Cells["Unit"].Value = line.Unit?.Name ?? "—";
                    // Dates are written as yyyy-MM-dd strings, which BuildPurchaseInvoiceRequest
                    // parses back with DateTime.Parse.
                    row.Cells["ProdDate"].Value = line.ProductionDate.ToString("yyyy-MM-dd");
                    row.Cells["ExpDate"].Value = line.ExpiryDate.ToString("yyyy-MM-dd");
                    row.Cells["TotalAmount"].Value = line.Unit?.GrossTotal ?? (decimal)line.BuyingPrice * line.Quantity;
                    if (_commercialInventoryEnabled)
                    {
                        row.Cells["Gtin"].Value = line.Gtin;
                        row.Cells["BatchNumber"].Value = line.BatchNumber;
                        row.Cells["SerialNumber"].Value = line.SerialNumber;
                    }
                }
                UpdateTotalAmount();
                PurchasesGV.ReadOnly = true;
            }
            finally { applyingBarcodeResult = false; }
            // A null observation means the outcome is unproven. The close button and a
            // close-or-retry status appear, and the unresolved flag stays true.
            var observed = purchaseRecovery.Observe();
            if (observed == null)
            {
                SetPurchaseAttemptCloseVisible(true);
                UiTheme.SetStatus(lblStockInfo, Present("لم تثبت نتيجة الحفظ. يمكنك إغلاق المحاولة غير المعتمدة أو إعادة المحاولة نفسها."), false);
                return;
            }
            currentPurchaseId = observed.Result.PurchaseId;
            foreach (var line in observed.Result.Lines)
            {
                // Rows are overwritten with the detail ids from the actual result, replacing the
                // desired ids copied from the snapshot.
                PurchasesGV.Rows[line.LineNumber - 1].Cells["DetailId"].Value = line.DetailId;
            }
            recoveredPurchaseCancelled = observed.IsCancelled;
            isPurchaseSaved = !observed.IsCancelled;
            if (isPurchaseSaved) LoadSavedUnitPresentation();
            UpdatePurchaseLabels();
            UiTheme.SetStatus(lblStockInfo, observed.IsCancelled ? Present("تم تنفيذ المحاولة ثم إلغاء الفاتورة.") : Present("تم التحقق من حفظ الفاتورة واستعادة نتيجتها."), !observed.IsCancelled);
            // Completion may return a newer observation. ApplyPurchaseReceiptFate then reapplies
            // the flags and status from whichever observation is kept.
            observed = purchaseRecovery.CompleteDisplayed(observed.Result) ?? observed;
            purchaseRecoveryUnresolved = false;
            ApplyPurchaseReceiptFate(observed);
        }

        /// <summary>
        /// Async form of RestorePendingPurchase. It also binds acceptedUnitOrigin before loading
        /// unit presentation, and it turns disposal after an await into OperationCanceledException.
        /// </summary>
        private async Task RestorePendingPurchaseAsync(CancellationToken cancellationToken)
        {
            if (purchaseRecovery is null) purchaseRecovery = new PurchaseWriteRecoveryCoordinator(PurchaseRecoveryDirectory);
            var pending = purchaseRecovery.Pending();
            if (pending is null) return;
            purchaseRecoveryUnresolved = true;
            var request = pending.Snapshot();
            purchaseBusinessDate = request.PurchaseDate;
            purchaseSystemCurrencyCode = request.ExpectedSystemCurrencyCode;
            if (request.CommercialInventoryExpected != _commercialInventoryEnabled)
                throw new InvalidOperationException(Present("تغير وضع مخزون الدفعات عن محاولة الحفظ المحفوظة؛ احتُفظ بها للتحقق."));
            applyingBarcodeResult = true;
            try
            {
                currentPurchaseId = request.DesiredPurchaseId;
                cmbSupplier.Text = request.SupplierName;
                txtPurchaseNotesInput.Text = request.Notes;
                PurchasesGV.Rows.Clear();
                savedUnitPresentation = null;
                acceptedUnitOrigin = null;
                foreach (var line in request.Lines)
                {
                    var rowIndex = PurchasesGV.Rows.Add();
                    var row = PurchasesGV.Rows[rowIndex];
                    row.Cells["DetailId"].Value = line.DesiredDetailId;
                    row.Cells["MedName"].Value = line.MedicineName;
                    row.Cells["BuyingPrice"].Value = line.Unit?.UnitPrice ?? line.BuyingPrice;
                    row.Cells["Quantity"].Value = line.Unit?.EnteredQuantity ?? line.Quantity;
                    if (line.Unit != null) cartUnits[row] = line.Unit;
                    row.Cells["Unit"].Value = line.Unit?.Name ?? "—";
                    row.Cells["ProdDate"].Value = line.ProductionDate.ToString("yyyy-MM-dd");
                    row.Cells["ExpDate"].Value = line.ExpiryDate.ToString("yyyy-MM-dd");
                    row.Cells["TotalAmount"].Value = line.Unit?.GrossTotal ?? (decimal)line.BuyingPrice * line.Quantity;
                    if (_commercialInventoryEnabled)
                    {
                        row.Cells["Gtin"].Value = line.Gtin;
                        row.Cells["BatchNumber"].Value = line.BatchNumber;
                        row.Cells["SerialNumber"].Value = line.SerialNumber;
                    }
                }
                UpdateTotalAmount();
                PurchasesGV.ReadOnly = true;
            }
            finally { applyingBarcodeResult = false; }
            var operationOrigin = new MedicineUnitPresentationContext(string.Empty, string.Empty);
            var observed = await purchaseRecovery.ObserveAsync(cancellationToken);
            // Both checks run after each await, so a form closed mid-observe never has its
            // controls touched.
            cancellationToken.ThrowIfCancellationRequested();
            if (IsDisposed || Disposing) throw new OperationCanceledException(cancellationToken);
            if (observed == null)
            {
                SetPurchaseAttemptCloseVisible(true);
                UiTheme.SetStatus(lblStockInfo, Present("لم تثبت نتيجة الحفظ. يمكنك إغلاق المحاولة غير المعتمدة أو إعادة المحاولة نفسها."), false);
                return;
            }
            currentPurchaseId = observed.Result.PurchaseId;
            foreach (var line in observed.Result.Lines)
                PurchasesGV.Rows[line.LineNumber - 1].Cells["DetailId"].Value = line.DetailId;
            recoveredPurchaseCancelled = observed.IsCancelled;
            isPurchaseSaved = !observed.IsCancelled;
            if (isPurchaseSaved) acceptedUnitOrigin = operationOrigin.WithDocument(currentPurchaseId, SavedUnitRowIdentity());
            if (isPurchaseSaved) await LoadSavedUnitPresentationAsync(cancellationToken);
            UpdatePurchaseLabels();
            UiTheme.SetStatus(lblStockInfo, observed.IsCancelled ? Present("تم تنفيذ المحاولة ثم إلغاء الفاتورة.") : Present("تم التحقق من حفظ الفاتورة واستعادة نتيجتها."), !observed.IsCancelled);
            observed = await purchaseRecovery.CompleteDisplayedAsync(observed.Result, cancellationToken) ?? observed;
            cancellationToken.ThrowIfCancellationRequested();
            if (IsDisposed || Disposing) throw new OperationCanceledException(cancellationToken);
            purchaseRecoveryUnresolved = false;
            ApplyPurchaseReceiptFate(observed);
        }

        /// <summary>
        /// Builds the request from the grid in row order, skipping the placeholder new row.
        /// Numbering starts at 1, so LineNumber minus 1 matches the row index used when results
        /// come back.
        /// </summary>
        private PurchaseInvoiceRequest BuildPurchaseInvoiceRequest()
        {
            var lines = new List<PurchaseInvoiceLineRequest>();
            int lineNumber = 0;
            foreach (DataGridViewRow row in PurchasesGV.Rows)
            {
                if (row.IsNewRow) continue;
                lineNumber++;
                // A row with a cart unit sends BuyingPrice 0 and the unit's BaseQuantity, with the
                // price carried by Unit. A row without one sends the cell price and quantity
                // converted to int, with null read as 0. GTIN, batch and serial are filled only in
                // commercial inventory mode; otherwise they are empty.
                lines.Add(new PurchaseInvoiceLineRequest
                {
                    LineNumber = lineNumber,
                    DesiredDetailId = Convert.ToString(row.Cells["DetailId"].Value),
                    MedicineName = Convert.ToString(row.Cells["MedName"].Value),
                    BuyingPrice = CartUnit(row) == null ? Convert.ToInt32(row.Cells["BuyingPrice"].Value ?? 0) : 0,
                    Quantity = CartUnit(row)?.BaseQuantity ?? Convert.ToInt32(row.Cells["Quantity"].Value ?? 0),
                    Unit = CartUnit(row),
                    ProductionDate = DateTime.Parse(Convert.ToString(row.Cells["ProdDate"].Value)),
                    ExpiryDate = DateTime.Parse(Convert.ToString(row.Cells["ExpDate"].Value)),
                    Gtin = _commercialInventoryEnabled ? Convert.ToString(row.Cells["Gtin"].Value) : string.Empty,
                    BatchNumber = _commercialInventoryEnabled ? Convert.ToString(row.Cells["BatchNumber"].Value) : string.Empty,
                    SerialNumber = _commercialInventoryEnabled ? Convert.ToString(row.Cells["SerialNumber"].Value) : string.Empty
                });
            }
            // DesiredPurchaseId reuses currentPurchaseId, which the restore paths set from the
            // snapshot, so a retry asks for the same id. PurchaseDate is stamped at each build.
            return new PurchaseInvoiceRequest
            {
                ExpectedSystemCurrencyCode = purchaseSystemCurrencyCode,
                DesiredPurchaseId = currentPurchaseId,
                SupplierName = GetSupplierName(),
                EmployeeName = GetCurrentCashierName(),
                ActorRole = SessionContext.CurrentRole,
                Notes = txtPurchaseNotesInput.Text,
                PurchaseDate = DateTime.Now,
                CommercialInventoryExpected = _commercialInventoryEnabled,
                Lines = lines.AsReadOnly()
            };
        }

        /// <summary>
        /// The header is taken from the label texts as they currently read.
        /// </summary>
        internal InvoicePrintHeader CaptureInvoicePrintHeader()
        {
            return InvoicePrintHeader.Purchase(lblPurchaseSupplier.Text, lblPurchaseEmployee.Text, lblPurchaseTiming.Text);
        }

        /// <summary>
        /// Guard is consulted before and after each page, and a false result skips the page. The A4
        /// job is captured on the first page or after the previous job completed, then reused for
        /// the following pages.
        /// </summary>
        private void PrintPurchasePage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            if (invoicePrintSelection != null && !invoicePrintSelection.Guard(e)) return;
            if (purchaseA4PrintJob == null || purchaseA4PrintJob.Completed) purchaseA4PrintJob = CapturePurchaseA4PrintJob();
            purchaseA4PrintJob.PrintPage(sender, e);
            if (invoicePrintSelection != null) invoicePrintSelection.Guard(e);
        }

        private void PrintSmallPurchaseReceipt(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            if (invoicePrintSelection != null && !invoicePrintSelection.Guard(e)) return;
            // The thermal job is captured only when none exists yet and is reused after that.
            if (purchaseThermalPrintJob == null) purchaseThermalPrintJob = CapturePurchaseThermalPrintJob();
            purchaseThermalPrintJob.PrintPage(sender, e);
            if (invoicePrintSelection != null) invoicePrintSelection.Guard(e);
        }

        /// <summary>
        /// No prompt is shown in preview mode, during a grid rebuild, or while the content
        /// direction changes. Otherwise an unsaved grid with rows asks for confirmation.
        /// </summary>
        private void Purchases_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (previewMode || applyingBarcodeResult || changingContentDirection)
                return;
            if (PurchasesGV.Rows.Count > 0 && !isPurchaseSaved)
            {
                // When recovery is unresolved, the prompt says the attempt will be kept for
                // checking on reopen rather than discarded.
                bool recovery = purchaseRecoveryUnresolved;
                if (AppNotifications.Show(
                    recovery ? Present("نتيجة الحفظ غير محسومة. ستبقى المحاولة محفوظة للتحقق عند إعادة فتح الشاشة. هل تريد الخروج؟") : Present("هل أنت متأكد أنك تريد الخروج؟ سيتم إلغاء المشتريات الحالية."),
                    Present("تأكيد الخروج"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Yes rolls the transaction back and lets the form close; No sets e.Cancel and
                    // keeps the form open.
                    RollbackPurchaseTransaction();
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private void SelectEmployee_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Adapts the AntdUI index event to the shared supplier handler.
        /// </summary>
        private void SupplierSelectionChanged(object sender, AntdUI.IntEventArgs e)
        {
            cmbSupplier_SelectedIndexChanged(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Reloads the medicine list for the chosen supplier. It is skipped while the selection is
        /// being synchronised, and preview mode shows a local notice without reading the database.
        /// </summary>
        private async void cmbSupplier_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isSyncingSupplierSelection)
                return;

            if (previewMode)
            {
                lblStockInfo.Text = Present("معاينة محلية — لم تُقرأ قاعدة البيانات");
                UiTheme.SetStatus(lblStockInfo, lblStockInfo.Text);
                return;
            }

            string supplierName = cmbSupplier.SelectedValue?.ToString();
            // If loading fails, the handler stops here, leaving the medicine picker and quantity
            // untouched.
            if (!await LoadMedicineNamesAsync(supplierName))
                return;
            // After a successful load, the medicine choice is cleared and the quantity emptied so
            // nothing from the previous supplier carries over.
            MediComboCb.SelectedIndex = -1;
            MediComboCb.Text = Present("اختر الصنف");
            txtQuantity.Clear();

            lblStockInfo.Text = string.IsNullOrWhiteSpace(supplierName)
                ? Present("المخزون الحالي — اختر مورداً أو أدخل باركود")
                : PresentFormat("تم عرض أصناف المورد: {0}", supplierName);
            UiTheme.SetStatus(lblStockInfo, lblStockInfo.Text);
        }

        /// <summary>
        /// Releases the designer components when disposing, then defers to the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
