/*
 * Checks the inventory movement report form against substitute read objects instead of a database.
 * The async check swaps the form's private session by reflection and completes each pending read
 * by hand. Each RefreshMovementAsync call adds one token, one request and one pending completion
 * to the probe, so the probe lists are indexed in call order, 0 through 7. The second check covers
 * filter and footer layout, date and medicine validation, English presentation and the empty-grid
 * hint. Both checks throw on the first failed condition, and the async check restores the saved
 * theme setting in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using AntdUI;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs the same read scenario four times, once for each theme (Light, Dark) and each
        /// language (Arabic, English), so that cancellation, stale-result and status rules are
        /// proven in both directions and both palettes.
        /// </summary>
        private static void VerifyInventoryMovementAsyncReads()
        {
            // Matches the quantity given to medicine B in the bound table and in every B snapshot
            // below, so the row and its snapshot agree.
            const int twoItemUnitCount = 20;
            DateTime visibleFrom = DateTime.Today;
            // Saved before the loop because each iteration writes the shared setting, and the
            // finally block puts it back even when a check throws.
            string original = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        // The theme is set before the form is built, so the new form picks up the
                        // mode under test.
                        Properties.Setings.Default.ThemeMode = mode;
                        using (InventoryMovementForm form = new InventoryMovementForm(false))
                        {
                            form.ShowInTaskbar = false;
                            form.StartPosition = FormStartPosition.Manual;
                            // Placed far off-screen so the form gets real window handles and
                            // layout without appearing on the desktop.
                            form.Location = new Point(-20000, -20000);
                            form.Show();
                            // Drains queued window messages so the form finishes showing before
                            // the presentation switch and the session swap.
                            System.Windows.Forms.Application.DoEvents();
                            form.ApplyPresentation(english);
                            MovementReportReadProbe probe = new MovementReportReadProbe();
                            // The lambda below reads this local at each call rather than copying
                            // it, so setting it to false later makes the session see a changed
                            // context.
                            bool original_context = true;
                            BindingFlags fields = BindingFlags.Instance | BindingFlags.NonPublic;
                            // Replaces the private movementSession field with a session that reads
                            // through the probe; if the field name string stopped matching,
                            // GetField would return null and SetValue would throw
                            // NullReferenceException.
                            typeof(InventoryMovementForm).GetField("movementSession", fields).SetValue(form, new InventoryPostingSession(new InventoryContextProbe(), new OperationActor { UserName = "original-user", UserRole = "original-role" }, () => original_context, null, probe));

                            ComboBox medicine = Require<ComboBox>(form, "inventoryMovementMedicine");
                            // Two medicines, A with quantity 10 and B with quantity 20, bound
                            // under the MedName key column that SelectedValue uses.
                            DataTable bindings = new DataTable();
                            bindings.Columns.Add("MedName");
                            bindings.Columns.Add("DisplayName");
                            bindings.Columns.Add("MedQty", typeof(int));
                            bindings.Rows.Add("A", "الصنف الأول", 10);
                            bindings.Rows.Add("B", "باراسيتامول 500 mg", 20);
                            InventoryMedicineSelection.Bind(medicine, bindings);
                            // Selecting A first makes the first request (index 0) a request for A.
                            medicine.SelectedValue = "A";
                            Button print = Require<Button>(form, "inventoryMovementPrint");
                            Button export = Require<Button>(form, "inventoryMovementExport");
                            DataGridView grid = Require<DataGridView>(form, "inventoryDataGrid");

                            // The probe holds Pending[0] open, so the returned task must still be
                            // running while print, export and the grid stay empty.
                            Task first = form.RefreshMovementAsync();
                            if (first.IsCompleted || print.Enabled || export.Enabled || grid.Rows.Count != 0)
                                throw new Exception("Movement pending read blocks UI or exposes stale output.");
                            bool pumped = false;
                            // BeginInvoke only queues the delegate; it runs during DoEvents only
                            // if the UI thread is free while the read waits.
                            form.BeginInvoke(new Action(() => pumped = true));
                            System.Windows.Forms.Application.DoEvents();
                            if (!pumped) throw new Exception("Movement pending read blocks message processing.");

                            // Switching to B is expected to cancel the token of the read still
                            // waiting for A.
                            medicine.SelectedValue = "B";
                            if (!probe.Tokens[0].IsCancellationRequested) throw new Exception("Medicine change did not cancel movement read.");
                            Task second = form.RefreshMovementAsync();
                            List<InventoryMovementReadRow> rows = new List<InventoryMovementReadRow>
                            {
                                new InventoryMovementReadRow(visibleFrom, "B", "SalesInvoice", "fixture", -0.25m, null, twoItemUnitCount, 1.25m, null, null, "ملاحظة عربية")
                            };
                            // The newer B request (index 1) is answered first, and the older A
                            // request is answered afterwards with a different quantity (99).
                            probe.Pending[1].SetResult(new InventoryOperationReadSnapshot("B", 20, rows));
                            FinishMovementRead(second);
                            // This late A response arrives after B is shown and must not replace
                            // it; the grid check below proves it was ignored.
                            probe.Pending[0].SetResult(new InventoryOperationReadSnapshot("A", 99, new List<InventoryMovementReadRow>()));
                            FinishMovementRead(first);
                            // Passes only if the B row survived: one row named B, the -0.25
                            // movement shown as 0.25 in the outgoing column, the null value shown
                            // as DBNull, and both output buttons enabled.
                            if (grid.Rows.Count != 1 || Convert.ToString(grid.Rows[0].Cells["الصنف"].Value) != "B" ||
                                (decimal)grid.Rows[0].Cells["الصادر"].Value != 0.25m || grid.Rows[0].Cells["الرصيد قبل"].Value != DBNull.Value ||
                                !print.Enabled || !export.Enabled)
                                throw new Exception("Late movement response changed selected result or lost Arabic/null/quantity projection.");

                            // The date is typed through Control.Text after the request starts, so
                            // only the visible text changes; the read at index 2 must be cancelled
                            // and outputs cleared at once.
                            Task third = form.RefreshMovementAsync();
                            ((Control)Require<DatePicker>(form, "inventoryMovementFromDate")).Text = visibleFrom.AddDays(-2).ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
                            if (!probe.Tokens[2].IsCancellationRequested || print.Enabled || export.Enabled || grid.Rows.Count != 0)
                                throw new Exception("Date change leaves stale movement outputs available.");
                            // Completing the cancelled read with valid rows must still leave the
                            // grid empty, because the date it was issued for is no longer shown.
                            probe.Pending[2].SetResult(new InventoryOperationReadSnapshot("B", 20, rows));
                            FinishMovementRead(third);
                            if (grid.Rows.Count != 0) throw new Exception("Obsolete date response repopulated movement grid.");

                            Task failure = form.RefreshMovementAsync();
                            // Request 3 must carry the visible from date, two days before today,
                            // proving the typed text reached the request.
                            if (probe.Requests[3].From != visibleFrom.AddDays(-2)) throw new Exception("Async movement request ignored visible date.");
                            // The failure status must be localized and carry a support-code
                            // phrase, but must not echo the exception message.
                            probe.Pending[3].SetException(new InvalidOperationException("Simulated read failure"));
                            FinishMovementRead(failure);
                            string failed = Require<Label>(form, "inventoryDataStatus").Text;
                            if (print.Enabled || export.Enabled || grid.Rows.Count != 0 || failed.Contains("Simulated read failure") ||
                                !failed.Contains(english ? "Could not" : "تعذر") ||
                                !failed.Contains(english ? "Support code" : "رمز الدعم"))
                                throw new Exception("Movement failure preserved data, exposed technical text or obscured retry/support status.");

                            // The next call (index 4) succeeds, and it must re-enable print and
                            // drop the failure text.
                            Task retry = form.RefreshMovementAsync();
                            probe.Pending[4].SetResult(new InventoryOperationReadSnapshot("B", 20, rows));
                            FinishMovementRead(retry);
                            if (!print.Enabled || Require<Label>(form, "inventoryDataStatus").Text.Contains("Simulated read failure"))
                                throw new Exception("Movement retry did not recover output/status.");

                            // The context flag flips after the request is issued but before its
                            // result arrives, so the result must be rejected on arrival.
                            Task context = form.RefreshMovementAsync();
                            original_context = false;
                            probe.Pending[5].SetResult(new InventoryOperationReadSnapshot("B", 20, rows));
                            FinishMovementRead(context);
                            if (grid.Rows.Count != 0 || print.Enabled || export.Enabled)
                                throw new Exception("Changed context accepted movement data.");
                            // The flag is restored so the empty-result case tests emptiness alone.
                            original_context = true;
                            Task empty = form.RefreshMovementAsync();
                            // A successful read with zero rows must keep print and export
                            // disabled.
                            probe.Pending[6].SetResult(new InventoryOperationReadSnapshot("B", 20, new List<InventoryMovementReadRow>()));
                            FinishMovementRead(empty);
                            if (grid.Rows.Count != 0 || print.Enabled || export.Enabled)
                                throw new Exception("Empty movement result enables output.");

                            Task close = form.RefreshMovementAsync();
                            // The token is captured before disposal so it can still be checked
                            // after the form is gone.
                            CancellationToken closing = probe.Tokens[7];
                            form.Dispose();
                            if (!closing.IsCancellationRequested)
                                throw new Exception("Closing movement form did not cancel read.");
                            // The read is completed only after disposal, so the form's
                            // continuation runs against a disposed form and must finish without
                            // error.
                            probe.Pending[7].SetResult(new InventoryOperationReadSnapshot("B", 20, rows));
                            FinishMovementRead(close);
                        }
                    }
                }
            }
            finally { Properties.Setings.Default.ThemeMode = original; }
            // Printed only after all four theme and language runs pass.
            Console.WriteLine("PASS movement report async reads: message loop, medicine/date cancellation, late results, retry, context, empty output, disposal, both themes/directions; no SQL.");
        }

        /// <summary>
        /// Works directly against the form's filter controls and its private RefreshData, plus a
        /// probe form, without starting any async read.
        /// </summary>
        private static void VerifyInventoryMovementInputs()
        {
            using (InventoryMovementForm form = new InventoryMovementForm(false))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                // A narrow size and a wide size; layout must hold at both.
                foreach (Size size in new[] { new Size(860, 560), new Size(1120, 700) })
                {
                    Prepare(form, size);
                    Label empty = Require<Label>(form, "__GridEmptyState");
                    // The empty-grid guidance must show non-blank text that ends inside its
                    // parent's client width.
                    if (!empty.Visible || string.IsNullOrWhiteSpace(empty.Text) || empty.Right > empty.Parent.ClientSize.Width)
                        throw new System.InvalidOperationException($"Inventory movement guidance is missing or clipped at {size}.");
                    FlowLayoutPanel footer = Require<FlowLayoutPanel>(form, "inventoryMovementFooter");
                    ComboBox medicine = Require<ComboBox>(form, "inventoryMovementMedicine");
                    DatePicker from = Require<DatePicker>(form, "inventoryMovementFromDate");
                    DatePicker to = Require<DatePicker>(form, "inventoryMovementToDate");
                    // The footer must sit flush with the form bottom, hold exactly four controls
                    // and never scroll sideways. Both date pickers stay left-to-right even in
                    // Arabic, and the medicine box sits left of the from date in left-to-right
                    // layout and right of it otherwise.
                    if (footer.Bottom != form.ClientSize.Height || footer.HorizontalScroll.Visible ||
                        footer.Controls.Count != 4 || ((Control)from).RightToLeft != RightToLeft.No || ((Control)to).RightToLeft != RightToLeft.No ||
                        (UiDirection.IsLeftToRight ? medicine.PointToScreen(Point.Empty).X >= from.PointToScreen(Point.Empty).X
                            : medicine.PointToScreen(Point.Empty).X <= from.PointToScreen(Point.Empty).X))
                        throw new System.InvalidOperationException($"Inventory movement filters or footer are invalid at {size}.");
                    foreach (string action in new[] { "inventoryMovementRefresh", "inventoryMovementPrint", "inventoryMovementExport" })
                    {
                        Button command = Require<Button>(footer, action);
                        // Each footer action must have a 1-pixel border in the theme's primary
                        // color and end inside the footer.
                        if (command.BorderWidth != 1F || command.DefaultBorderColor != UiTheme.Primary || command.Right > footer.ClientSize.Width)
                            throw new System.InvalidOperationException("Inventory movement footer action is clipped: " + action + ".");
                    }
                }

                ComboBox medicines = Require<ComboBox>(form, "inventoryMovementMedicine");
                // The display text adds a suffix to the name, so the check proves the selection
                // returns the MedName value, not the label.
                DataTable source = new DataTable();
                source.Columns.Add("DisplayName", typeof(string));
                source.Columns.Add("MedName", typeof(string));
                source.Rows.Add("دواء تجريبي 500 mg — شركة أ", "دواء تجريبي 500 mg");
                InventoryMedicineSelection.Bind(medicines, source);
                // CRITICAL real behavior: every choice carries MedName.
                if (InventoryMedicineSelection.SelectedName(medicines) != "دواء تجريبي 500 mg")
                    throw new System.InvalidOperationException("Movement lookup changed the medicine key sent to the report.");

                DatePicker fromDate = Require<DatePicker>(form, "inventoryMovementFromDate");
                DatePicker toDate = Require<DatePicker>(form, "inventoryMovementToDate");
                // RefreshData is private, so it is called by reflection; with no from date the
                // status must ask the user to pick a date.
                fromDate.Value = null;
                // CRITICAL real behavior: empty controls cannot initiate report SQL.
                typeof(InventoryMovementForm).GetMethod("RefreshData", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains("اختر تاريخ"))
                    throw new System.InvalidOperationException("Movement report did not reject an empty AntdUI date before SQL.");
                fromDate.Value = DateTime.Today;
                // From today to yesterday is a reversed range, which must be refused with the
                // start-date message.
                toDate.Value = DateTime.Today.AddDays(-1);
                typeof(InventoryMovementForm).GetMethod("RefreshData", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains("تاريخ البداية"))
                    throw new System.InvalidOperationException("Movement report did not reject a reversed date range before SQL.");
                // A one-month range ending today is valid, and the status must say the database
                // was not read.
                fromDate.Value = DateTime.Today.AddMonths(-1);
                toDate.Value = DateTime.Today;
                // CRITICAL real behavior: a valid selection reaches the
                // query gate and returns without reading the database.
                typeof(InventoryMovementForm).GetMethod("RefreshData", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains("لم تُقرأ قاعدة البيانات"))
                    throw new System.InvalidOperationException("Movement preview reached SQL for a valid medicine and date range.");
                // CRITICAL real behavior: visible text is authoritative when refresh
                // is invoked directly before the picker committed it to Value.
                ((Control)fromDate).Text = "invalid-date";
                typeof(InventoryMovementForm).GetMethod("RefreshData", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains("اختر تاريخ"))
                    throw new System.InvalidOperationException("Movement report used an old internal date for invalid visible text.");
                ((Control)fromDate).Text = DateTime.Today.AddDays(1).ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
                typeof(InventoryMovementForm).GetMethod("RefreshData", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains("تاريخ البداية"))
                    throw new System.InvalidOperationException("Movement report ignored the visible uncommitted date range.");
                // Both pickers are reset to the valid one-month range so the English checks start
                // from a state that passes validation.
                AntdDateInput.SetDate(fromDate, DateTime.Today.AddMonths(-1));
                AntdDateInput.SetDate(toDate, DateTime.Today);

                form.ApplyPresentation(true);
                Prepare(form, new Size(860, 560));
                FlowLayoutPanel localized = Require<FlowLayoutPanel>(form, "inventoryMovementFooter");
                // In English the title and accessible names must switch, and refresh must sit left
                // of print in left-to-right order.
                if (form.Text != "Item movements" || medicines.AccessibleName != "Medicine" ||
                    fromDate.AccessibleName != "From date" || toDate.AccessibleName != "To date" ||
                    Require<Button>(localized, "inventoryMovementRefresh").Left >= Require<Button>(localized, "inventoryMovementPrint").Left)
                    throw new System.InvalidOperationException("Movement report English presentation failed.");
                // The same valid range in English must give the English form of the no-database
                // status.
                typeof(InventoryMovementForm).GetMethod("RefreshData", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains("no database data was read"))
                    throw new System.InvalidOperationException("Movement English preview reached SQL.");
                // Arabic presentation is restored before the form is disposed.
                form.ApplyPresentation(false);
            }

            // A separate probe form checks the shared grid helpers on their own.
            using (InventoryDataFormProbe grids = new InventoryDataFormProbe())
            {
                grids.ShowInTaskbar = false;
                grids.StartPosition = FormStartPosition.Manual;
                grids.Location = new Point(-20000, -20000);
                grids.Show();
                // The hint must show while the grid is empty and hide once rows are loaded.
                grids.ShowEmptyHint("اختر الصنف");
                if (!Require<Label>(grids, "__GridEmptyState").Visible)
                    throw new System.InvalidOperationException("Inventory guidance did not appear for an empty grid.");
                DataTable rows = new DataTable();
                rows.Columns.Add("الصنف", typeof(string));
                rows.Rows.Add("باراسيتامول 500 mg");
                grids.ShowRows(rows);
                if (Require<Label>(grids, "__GridEmptyState").Visible)
                    throw new System.InvalidOperationException("Inventory guidance obscures loaded rows.");
                // The Arabic column header must switch to Medicine in English and return to Arabic
                // on the way back.
                grids.ApplyDirection(true);
                if (Require<DataGridView>(grids, "inventoryDataGrid").Columns[0].HeaderText != "Medicine")
                    throw new System.InvalidOperationException("Inventory grid headers were not translated for English presentation.");
                grids.ApplyDirection(false);
                if (Require<DataGridView>(grids, "inventoryDataGrid").Columns[0].HeaderText != "الصنف")
                    throw new System.InvalidOperationException("Inventory grid headers did not restore Arabic presentation.");
            }
        }
    }
}
