/*
 * Looks up the barcode typed in txtBarcode through the medicine search service. On a match, it
 * selects that medicine in MediComboCb and awaits the selected-medicine refresh, returning true
 * only if that refresh succeeds and nothing changed meanwhile. Each call cancels the previous
 * barcode read and increments medicineBarcodeVersion, so an older read that finishes late sees a
 * different version and does not show status or reset shared state. Any pending name selection is
 * cancelled as well, and medicineBarcodeApplyingSelection is raised around each programmatic
 * SelectedIndex change.
 */
using PharmacyManagement.Application;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    public partial class Billing : Form, ICommerceShortcutHints
    {
        private async Task<bool> ProcessStagedMedicineBarcodeCoreAsync()
        {
            // Returns false without changing any state while in preview, while the form is being
            // disposed, while names or the cart are loading, or once the invoice is saving, saved
            // or cancelled.
            if (previewMode || IsDisposed || Disposing || medicineNamesLoading || medicineCartPending
                || _isSavingInvoice || _isInvoiceSaved || _isInvoiceCancelled)
                return false;

            unifiedBarcodeNotFound = false;
            CancelMedicineBarcodeRead();
            var cancellation = new CancellationTokenSource();
            medicineBarcodeCancellation = cancellation;
            // This captured version is compared after each await and in each catch. If this call
            // holds 5 and a later scan raises the field to 6, this call's results are dropped.
            long version = ++medicineBarcodeVersion;
            var actor = MedicineReadActor();
            string employeeId = SessionContext.CurrentEmployeeId;
            // verifyContext is built from the actor and employee id as they are now, and calling
            // it later tells whether this read still applies.
            Func<bool> verifyContext = CaptureMedicineReadContext(actor, employeeId);
            string barcode = txtBarcode.Text;

            // Detaching the selection token before cancelling it, and incrementing
            // medicineSelectionVersion, makes any in-flight name selection stale.
            var selectionCancellation = medicineSelectionCancellation;
            medicineSelectionCancellation = null;
            selectionCancellation?.Cancel();
            medicineSelectionVersion++;
            medicineSelectionLoading = false;
            selectedStockPreview = null;
            medicineBarcodeApplyingSelection = true;
            string searchText = MediComboCb.Text;
            try
            {
                MediComboCb.SelectedIndex = -1;
                // While a unified search is pending, the typed text is put back after the index is
                // cleared.
                if (unifiedSearchPending)
                    MediComboCb.Text = searchText;
            }
            finally { medicineBarcodeApplyingSelection = false; }

            medicineBarcodeLoading = true;
            ApplyMedicineReadActions();
            lblStockStatus.AccessibleDescription = null;
            UiTheme.SetStatus(lblStockStatus, Present("جارٍ البحث بالباركود…"));
            try
            {
                if (!verifyContext())
                    return false;
                var match = await medicineSearchService.FindByBarcodeAsync(
                    barcode, actor, cancellation.Token);
                // Every condition is checked again after the await: a newer scan, a changed
                // context, edited barcode text or a change in invoice state discards the match.
                if (cancellation.IsCancellationRequested || version != medicineBarcodeVersion
                    || !verifyContext() || barcode != txtBarcode.Text
                    || _isSavingInvoice || _isInvoiceSaved || _isInvoiceCancelled)
                    return false;
                if (match == null)
                {
                    unifiedBarcodeNotFound = true;
                    UiTheme.SetStatus(lblStockStatus, Present("الباركود غير موجود."), false);
                    return false;
                }
                // Matching compares each item's display text with MedicineName, ignoring case, and
                // the first match wins.
                int matchIndex = -1;
                for (int i = 0; i < MediComboCb.Items.Count; i++)
                {
                    if (string.Equals(MediComboCb.Items[i].ToString(), match.MedicineName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        matchIndex = i;
                        break;
                    }
                }
                // A medicine the service knows but the current list lacks is reported, not added
                // to the list.
                if (matchIndex < 0)
                {
                    UiTheme.SetStatus(lblStockStatus,
                        Present("الصنف غير موجود في القائمة الحالية. حدّث الأصناف ثم أعد المسح."), false);
                    return false;
                }
                medicineBarcodeApplyingSelection = true;
                try { MediComboCb.SelectedIndex = matchIndex; }
                finally { medicineBarcodeApplyingSelection = false; }
                // The refresh is started before medicineBarcodeSelectionVersion is recorded, so
                // the recorded value reflects whatever the refresh's synchronous part set. The
                // result then rechecks the same conditions as above.
                Task<bool> refreshTask = RefreshSelectedMedicineAsync();
                medicineBarcodeSelectionVersion = medicineSelectionVersion;
                bool selected = await refreshTask;
                return selected && !cancellation.IsCancellationRequested && version == medicineBarcodeVersion
                    && verifyContext() && barcode == txtBarcode.Text && !_isSavingInvoice && !_isInvoiceSaved
                    && !_isInvoiceCancelled;
            }
            catch (OperationCanceledException) { return false; }
            catch (MedicineBarcodeLengthException)
            {
                // Errors are reported only while this call is still the newest and its context
                // still holds.
                if (version == medicineBarcodeVersion && verifyContext())
                    UiTheme.SetStatus(lblStockStatus,
                        Present("الباركود يتجاوز 100 حرف. راجع القيمة ثم أعد المسح."), false);
                return false;
            }
            catch (MedicineBarcodeAmbiguityException ex)
            {
                if (version == medicineBarcodeVersion && verifyContext())
                {
                    AppDiagnostics.Log("Billing:BarcodeAmbiguity", ex);
                    UiTheme.SetStatus(lblStockStatus,
                        Present("الباركود مكرر. اختر الصنف بالاسم أو صححه في إدارة الأدوية."), false);
                    lblStockStatus.AccessibleDescription = Present(
                        "هذا الباركود مرتبط بأكثر من صنف. صحح الباركود من إدارة الأدوية أو اختر الصنف بالاسم؛ لم يتم اختيار أي صنف تلقائياً.");
                }
                return false;
            }
            catch (Exception ex)
            {
                if (version == medicineBarcodeVersion && verifyContext())
                    SetBillingStatusFailure("البحث بالباركود", ex);
                return false;
            }
            finally
            {
                // Only the newest call resets the shared flags, while an older call just disposes
                // its own token source. medicineBarcodeCancellation is cleared only if it still
                // refers to this call's source.
                if (version == medicineBarcodeVersion && !IsDisposed && !Disposing)
                {
                    medicineBarcodeLoading = false;
                    medicineBarcodeSelectionVersion = -1L;
                    if (ReferenceEquals(medicineBarcodeCancellation, cancellation))
                        medicineBarcodeCancellation = null;
                    // If the context changed, the selection made under the old context is cleared.
                    if (!verifyContext())
                    {
                        selectedStockPreview = null;
                        medicineBarcodeApplyingSelection = true;
                        try { MediComboCb.SelectedIndex = -1; }
                        finally { medicineBarcodeApplyingSelection = false; }
                    }
                    ApplyMedicineReadActions();
                }
                cancellation.Dispose();
            }
        }
    }
}
