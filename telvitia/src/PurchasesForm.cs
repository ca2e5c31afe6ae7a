/*
 * Part of the Purchases form that prints purchase invoices and keeps the form's pending lookups
 * and cart state in step with user input. Each print job, A4 or thermal, takes a snapshot of the
 * purchase grid in its begin-print handler and disposes it in its end-print handler, so pages
 * render from frozen data. Input-change handlers cancel pending barcode, quantity, selection and
 * name reads, except while a barcode result is being applied. Closing the form cancels in-flight
 * writes and recovery. The cart-unit map, keyed by grid row, is pruned when its rows leave the
 * purchase grid.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Linq;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using Panel = System.Windows.Forms.Panel;
using TabControl = AntdUI.Tabs;

namespace telvitia
{
    public partial class Purchases : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// Pairs display text with a value; ToString returns Text so list controls show the text
        /// rather than the type name.
        /// </summary>
        public class ComboBoxItem
        {
            public string Text { get; set; }
            public string Value { get; set; }

            public ComboBoxItem(string text, string value)
            {
                Text = text;
                Value = value;
            }

            public override string ToString()
            {
                return Text;
            }
        }

        void OpenQuickSearch(object sender, EventArgs e) => OpenMedicineQuickSearch();

        // Prints from the immutable snapshot taken at the first page. Live stock/profit refreshes and
        // printer/language changes after spooling starts cannot alter remaining pages.
        private void BeginPurchaseA4Print(object sender, System.Drawing.Printing.PrintEventArgs args)
        {
            // When the print selection's Guard rejects this run, no new snapshot is captured.
            if (this.invoicePrintSelection is not null && !this.invoicePrintSelection.Guard(args))
                return;
            // Disposes any snapshot left from an earlier job before the field is replaced, so an
            // old job cannot leak or be reused.
            this.EndPurchaseA4Print(sender, args);
            this.purchaseA4PrintJob = this.CapturePurchaseA4PrintJob();
        }

        private void EndPurchaseA4Print(object sender, System.Drawing.Printing.PrintEventArgs args)
        { this.purchaseA4PrintJob?.Dispose(); this.purchaseA4PrintJob = null; }

        private PurchaseA4PrintLayout CapturePurchaseA4PrintJob()
        {
            this.GuardFrozenUnitPresentation();
            // A private clone of the culture keeps number and date formatting fixed for every
            // page, even if the thread culture changes mid-job.
            var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            var rows = new List<PurchaseA4PrintRow>();
            decimal total = 0;
            foreach (DataGridViewRow row in PurchasesGV.Rows)
            {
                if (row.IsNewRow) continue;
                // A null unit means price and quantity are copied from the cells as they are.
                // Otherwise the unit's price is formatted "N2" and its entered quantity "0.###",
                // so 2.5 prints as "2.5" and 3 as "3".
                var cartUnit = this.PrintUnit(row);
                rows.Add(new PurchaseA4PrintRow(
                    Convert.ToString(row.Cells["DetailId"].Value, culture),
                    Convert.ToString(row.Cells["MedName"].Value, culture),
                    cartUnit is null ? Convert.ToString(row.Cells["BuyingPrice"].Value, culture) : cartUnit.UnitPrice.ToString("N2", culture),
                    cartUnit is null ? Convert.ToString(row.Cells["Quantity"].Value, culture) : cartUnit.EnteredQuantity.ToString("0.###", culture),
                    Convert.ToString(row.Cells["ProdDate"].Value, culture),
                    Convert.ToString(row.Cells["ExpDate"].Value, culture),
                    Convert.ToString(row.Cells["TotalAmount"].Value, culture),
                    cartUnit?.Name));
                // The total is summed from the TotalAmount cells, with a null cell counted as 0.
                // String values are parsed with the cloned culture.
                total += Convert.ToDecimal(row.Cells["TotalAmount"].Value ?? 0, culture);
            }
            var header = this.CaptureInvoicePrintHeader();
            // The header is captured after the rows, and the layout receives the cloned culture,
            // the print identity and the text direction.
            return new PurchaseA4PrintLayout(rows, header, this.currentPurchaseId, this.CurrencyText,
                this.txtPurchaseNotesInput.Text, total, culture, invoicePrintSelection?.Identity, presentationLeftToRight);
        }

        private void BeginPurchaseThermalPrint(object sender, System.Drawing.Printing.PrintEventArgs args)
        {
            if (this.invoicePrintSelection is not null && !this.invoicePrintSelection.Guard(args))
                return;
            this.EndPurchaseThermalPrint(sender, args);
            this.purchaseThermalPrintJob = this.CapturePurchaseThermalPrintJob();
        }

        private void EndPurchaseThermalPrint(object sender, System.Drawing.Printing.PrintEventArgs args)
        { this.purchaseThermalPrintJob?.Dispose(); this.purchaseThermalPrintJob = null; }

        private ThermalInvoicePrintLayout CapturePurchaseThermalPrintJob()
        {
            this.GuardFrozenUnitPresentation();
            var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            var rows = new List<ThermalInvoicePrintRow>();
            decimal total = 0;
            foreach (DataGridViewRow row in PurchasesGV.Rows)
            {
                if (row.IsNewRow) continue;
                // Same per-row rules as the A4 snapshot, but thermal rows leave out the detail id
                // and production date.
                var cartUnit = this.PrintUnit(row);
                rows.Add(new ThermalInvoicePrintRow(
                    Convert.ToString(row.Cells["MedName"].Value, culture),
                    cartUnit is null ? Convert.ToString(row.Cells["Quantity"].Value, culture) : cartUnit.EnteredQuantity.ToString("0.###", culture),
                    cartUnit is null ? Convert.ToString(row.Cells["BuyingPrice"].Value, culture) : cartUnit.UnitPrice.ToString("N2", culture),
                    Convert.ToString(row.Cells["TotalAmount"].Value, culture),
                    Convert.ToString(row.Cells["ExpDate"].Value, culture), cartUnit?.Name));
                total += Convert.ToDecimal(row.Cells["TotalAmount"].Value ?? 0, culture);
            }
            // The thermal layout also receives the saved flag, so it reflects whether the purchase
            // was saved when the job began.
            return new ThermalInvoicePrintLayout(rows, this.CaptureInvoicePrintHeader(), this.currentPurchaseId,
                this.CurrencyText, this.txtPurchaseNotesInput.Text, total, 0, 0, total, true, false, false,
                isPurchaseSaved, culture, invoicePrintSelection?.Identity);
        }
        /// <summary>
        /// Grid sizing is reapplied on resize, first show, and every row add or remove.
        /// </summary>
        void OnPurchaseGridResized(object sender, EventArgs e) => ApplyPurchaseGridSizing();

        void OnPurchaseGridShown(object sender, EventArgs e) => ApplyPurchaseGridSizing();

        void OnPurchaseRowsAdded(object sender, DataGridViewRowsAddedEventArgs e) { ApplyPurchaseGridSizing(); }

        /// <summary>
        /// Unsubscribes from the static Changed event so it no longer holds a reference to the
        /// disposed form.
        /// </summary>
        void OnShortcutHintsDisposed(object sender, EventArgs e) { SalesShortcutProfileStore.Changed -= OnShortcutProfileChanged; }
        void OnPurchaseRowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e) { ApplyPurchaseGridSizing(); }

        /// <summary>
        /// Typing in the barcode box drops a pending barcode lookup, unless the change was written
        /// by applying a barcode result.
        /// </summary>
        void OnBarcodeInputChanged(object sender, EventArgs e) { if (!applyingBarcodeResult) CancelBarcodeRead(); }
        void OnPurchaseInputReset(object sender, EventArgs e)
        {
            // A full input reset cancels all four kinds of pending read.
            if (applyingBarcodeResult) return;
            CancelBarcodeRead();
            CancelQuantityRead();
            CancelSelectionRead();
            CancelNamesRead();
        }

        void OnSelectionInputChanged(object sender, EventArgs e)
        {
            if (applyingBarcodeResult) return;
            CancelBarcodeRead();
            CancelQuantityRead();
            // While the content direction is being switched, the active selection read is kept.
            if (!changingContentDirection)
                CancelActiveSelectionRead();
        }

        void OnNamesInputChanged(object sender, EventArgs e)
        {
            if (applyingBarcodeResult) return;
            CancelBarcodeRead();
            CancelQuantityRead();
            CancelSelectionRead();
            CancelActiveNamesRead();
        }

        void OnPurchaseFormClosing(object sender, EventArgs e)
        {
            // Pending writes and recovery are cancelled before recovery is disposed; lookups and
            // reads are cancelled after.
            this.purchaseWriteCancellation?.Cancel();
            this.purchaseRecoveryCancellation?.Cancel();
            this.purchaseRecovery?.Dispose();
            CancelStartupLookups();
            CancelBarcodeRead();
            CancelQuantityRead();
            CancelSelectionRead();
            CancelNamesRead();
        }

        void PruneRemovedCartUnits(object sender, DataGridViewRowsRemovedEventArgs e)
        {
            // Compare references, not indexes: RowsRemoved can arrive after CurrentRow has changed or
            // the purchase table has been cleared, and a reused index must not keep disposed-row units.
            foreach (var stale in cartUnits.Keys.Where(r => !ReferenceEquals(r.DataGridView, PurchasesGV)).ToArray())
                cartUnits.Remove(stale);
        }

        void ClearCartUnits(object sender, EventArgs e) => cartUnits.Clear();

        /// <summary>
        /// The quantity resets to "1" only while the purchase is neither saved nor being saved, so
        /// a saved invoice keeps its values.
        /// </summary>
        void ResetQuantityInput(object sender, EventArgs e) { if (!isPurchaseSaved && !isSavingPurchase) txtQuantity.Text = "1"; }
        /// <summary>
        /// History actions are enabled only when the history grid has at least one row.
        /// </summary>
        void RefreshPurchaseHistoryActions(object sender, EventArgs e) => UpdatePurchaseHistoryActions(PurchaseHistoryGV.Rows.Count > 0);
        bool IsMissingPurchaseColumn(string name) => !PurchasesGV.Columns.Contains(name);
        /// <summary>
        /// A column counts as detached when either it or its header cell belongs to a grid other
        /// than PurchasesGV, or to none.
        /// </summary>
        bool IsDetachedPurchaseColumn(DataGridViewColumn column) => column.DataGridView != PurchasesGV || column.HeaderCell.DataGridView != PurchasesGV;
    }
}
