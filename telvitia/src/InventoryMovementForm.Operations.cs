/*
 * Loads the medicine list and one medicine's stock movements for a date range, and keeps at most
 * one read current. Every read first calls CancelMovementRead, which bumps movementGeneration and
 * cancels the previous token source. After each await, the read compares its captured generation,
 * the form's disposal state and the filters on screen, and drops a stale reply. LoadMovementAsync
 * captures the posting session once, binds the medicine list and then runs RefreshMovementAsync;
 * later refreshes reuse that session. Filter edits go through InvalidateMovementResults, which
 * clears the grid and disables print and export until a fresh read succeeds.
 */
using PharmacyManagement.Application;

namespace telvitia
{
    internal sealed partial class InventoryMovementForm
    {
        /// <summary>
        /// Set by the first list load and reused by every refresh; RefreshMovementAsync treats a
        /// null session with loadData false as a preview that reads nothing.
        /// </summary>
        private InventoryPostingSession? movementSession;
        private System.Threading.CancellationTokenSource? movementCancellation;
        /// <summary>
        /// Bumped on every cancel; a read that finds a different value after its await discards its
        /// result.
        /// </summary>
        private int movementGeneration;
        /// <summary>
        /// Set while the medicine list is rebound, so the SelectedIndexChanged that binding fires
        /// does not invalidate the results.
        /// </summary>
        private bool bindingMovementMedicine;
        /// <summary>
        /// False until the list has been bound; while it is false, the refresh button loads the
        /// list first.
        /// </summary>
        private bool movementLookupReady;
        /// <summary>
        /// Mirrors the enabled state of the print and export buttons; their click handlers check it
        /// as well.
        /// </summary>
        private bool movementResultReady;
        private readonly bool loadData;
        private AntdUI.Panel? medicineFrame;

        private void CancelMovementRead()
        {
            // Bumping before cancelling makes a read that is awaiting right now stale, even if it
            // never observes the token.
            movementGeneration++;
            // The field is cleared before Cancel and Dispose, so the next read never reuses a
            // disposed source.
            var cancellation = movementCancellation;
            movementCancellation = null;
            if (cancellation != null)
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }
        }

        private void SetMovementOutputReady(bool ready)
        {
            movementResultReady = ready;
            foreach (var button in new[] { "inventoryMovementPrint", "inventoryMovementExport" })
                foreach (System.Windows.Forms.Control control in Controls.Find(button, true))
                    control.Enabled = ready;
        }

        private void ClearMovementResults()
        {
            SetMovementOutputReady(false);
            // An empty table with no context check leaves nothing from the previous read on
            // screen.
            BindGrid(new System.Data.DataTable(), null);
            SetSummary(Metric("عدد الحركات", "-"), Metric("إجمالي الوارد", "-"), Metric("إجمالي الصادر", "-"), Metric("صافي الحركة", "-"));
        }

        private void InvalidateMovementResults()
        {
            // Edits caused by binding, disposal or teardown must not cancel reads or touch the
            // status label.
            if (bindingMovementMedicine || IsDisposed || Disposing) return;
            CancelMovementRead();
            ClearMovementResults();
            UiTheme.SetStatus(StatusLabel, Present("اختر الصنف والفترة، ثم اضغط تحديث لعرض حركات المخزون."));
        }

        private void EnableMovementFilters(bool enabled)
        {
            medicine.Enabled = fromDate.Enabled = toDate.Enabled = enabled;
            foreach (System.Windows.Forms.Control button in Controls.Find("inventoryMovementRefresh", true))
                button.Enabled = enabled;
        }

        private async System.Threading.Tasks.Task LoadMovementAsync()
        {
            CancelMovementRead();
            // Captured after the cancel, so this read owns the new generation.
            var generation = movementGeneration;
            var cancellation = new System.Threading.CancellationTokenSource();
            movementCancellation = cancellation;
            ClearMovementResults();
            EnableMovementFilters(false);
            UiTheme.SetStatus(StatusLabel, Present("جارٍ تحميل بيانات المخزون..."));
            try
            {
                movementSession ??= InventoryPostingDesktopService.CaptureSession();
                var medicines = await movementSession.LoadMedicinesAsync(cancellation.Token);
                // A newer read or a closing form makes this list stale, so it is dropped without
                // binding.
                if (IsDisposed || Disposing || generation != movementGeneration) return;
                movementSession.EnsureContext();
                var choices = new System.Data.DataTable();
                choices.Columns.Add("MedName");
                choices.Columns.Add("DisplayName");
                choices.Columns.Add("MedQty", typeof(int));
                foreach (var item in medicines) choices.Rows.Add(item.Name, item.DisplayName, item.Quantity);
                bindingMovementMedicine = true;
                try { InventoryMedicineSelection.Bind(medicine, choices); }
                finally { bindingMovementMedicine = false; }
                movementLookupReady = true;
                EnableMovementFilters(true);
                // The refresh cancels this load's token source and takes a new generation, so from
                // here on the refresh owns the read.
                await RefreshMovementAsync();
            }
            catch (System.OperationCanceledException) { }
            catch (System.Exception exception)
            {
                // Cancellation from a newer read or from closing the form is swallowed above; only
                // the current read reports other errors.
                if (!IsDisposed && !Disposing && generation == movementGeneration)
                    UiTheme.ShowOperationIssue(this, Present("تحميل حركة الصنف"), exception, leftToRight, StatusLabel);
            }
            finally
            {
                // Re-enables the filters on every exit, including cancellation and errors, unless
                // the form is gone.
                if (!IsDisposed && !Disposing) EnableMovementFilters(true);
            }
        }

        private async System.Threading.Tasks.Task RefreshMovementOrLookupAsync()
        {
            // Example: after a session change movementLookupReady is false, so a refresh reloads
            // the list, which then reads the movements.
            if (loadData && !movementLookupReady) await LoadMovementAsync();
            else await RefreshMovementAsync();
        }

        internal async System.Threading.Tasks.Task RefreshMovementAsync()
        {
            // Cancels any read and blanks the grid before validating, so an invalid filter never
            // leaves old rows showing.
            CancelMovementRead();
            var generation = movementGeneration;
            ClearMovementResults();
            var selected = SelectedMedicine();
            if (string.IsNullOrWhiteSpace(selected))
            {
                UiTheme.SetStatus(StatusLabel, Present("اختر صنفًا لعرض حركته."));
                return;
            }
            if (!AntdDateInput.TryRead(fromDate, out var from)
                || !AntdDateInput.TryRead(toDate, out var to))
            {
                UiTheme.SetStatus(StatusLabel, Present("اختر تاريخ البداية والنهاية قبل عرض الحركة."), false);
                return;
            }
            // TryValidateDateRange reports its own message, so no status is set here.
            if (!TryValidateDateRange(from, to)) return;
            // Preview form: the filters are checked, but nothing is read.
            if (!loadData && movementSession == null)
            {
                UiTheme.SetStatus(StatusLabel, Present("معاينة حركة الصنف؛ لم تُقرأ قاعدة البيانات."));
                return;
            }

            var cancellation = new System.Threading.CancellationTokenSource();
            movementCancellation = cancellation;
            UiTheme.SetStatus(StatusLabel, Present("جارٍ تحميل بيانات المخزون..."));
            try
            {
                // With loadData true, the session is null only before the list loads or after a
                // session change; the catch below reports the exception.
                var session = movementSession ?? throw new System.InvalidOperationException("سياق قراءة المخزون غير جاهز.");
                var snapshot = await session.LoadSnapshotAsync(
                    new InventoryOperationReadRequest(selected, from, to), cancellation.Token);
                // Besides the generation, the selection and both dates are read again, so a result
                // is shown only for the filters still on screen.
                if (IsDisposed || Disposing || generation != movementGeneration || selected != SelectedMedicine()) return;
                if (!AntdDateInput.TryRead(fromDate, out var currentFrom)
                    || !AntdDateInput.TryRead(toDate, out var currentTo)
                    || currentFrom != from || currentTo != to) return;
                session.EnsureContext();
                // The session's context check is handed to PresentMovementTable, which passes it
                // to BindGrid.
                PresentMovementTable(InventoryMovementPresentation.ToTable(snapshot), session.EnsureContext);
            }
            catch (System.OperationCanceledException) { }
            catch (System.Exception exception)
            {
                if (!IsDisposed && !Disposing && generation == movementGeneration)
                    UiTheme.ShowOperationIssue(this, Present("تحميل حركة الصنف"), exception, leftToRight, StatusLabel);
            }
        }
    }
}
