/*
 * Presses Delete on the accounting history grid of hidden forms and checks that the bound rows
 * stay unchanged, once for the quick journal form and once for each of six voucher kinds, under
 * both themes and both languages. Run builds each case, TryVerify turns a failed check into a FAIL
 * line and a count, and Verify binds the grid, sends the key and compares the rows with a
 * snapshot. The shared theme setting is changed for each case and put back in the finally block.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia
{
    internal static class AccountingHistoryReadOnlySelfTests
    {
        internal static void Run()
        {
            // Kept so the finally block can restore the user's theme after the loops overwrite the
            // shared setting.
            string originalTheme = Properties.Setings.Default.ThemeMode;
            int checks = 0;
            int failures = 0;
            try
            {
                // With every form constructed, 2 themes × 2 languages × (1 quick form + 6 voucher
                // kinds) gives 28 checks.
                foreach (string theme in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                {
                    // Set before any form in this iteration is created, so every form in it is
                    // built while the same theme is active.
                    Properties.Setings.Default.ThemeMode = theme;
                    using (var quick = new JournalEntriesQuickForm(true))
                    {
                        quick.ApplyQuickPresentation(english);
                        if (!TryVerify(quick, theme, english, "QuickJournal")) failures++;
                        checks++;
                    }
                    foreach (string kind in new[] { "ReceiptInternal", "ReceiptExternal", "ReceiptMulti", "PaymentInternal", "PaymentExternal", "PaymentMulti" })
                        using (var voucher = new VoucherForm(kind, true, english))
                        {
                            if (!TryVerify(voucher, theme, english, kind)) failures++;
                            checks++;
                        }
                }
                // Failures are counted rather than thrown at once, so every case prints its result
                // before the run fails.
                if (failures != 0) throw new InvalidOperationException($"Accounting history row protection failed in {failures} of {checks} cases.");
                Console.WriteLine($"PASS accounting history row protection: {checks} preview cases; Delete preserves every displayed source value; hidden forms, no SQL or desktop input.");
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalTheme;
                // Reapplies the restored theme through a temporary form that is disposed straight
                // away.
                using (var reset = new Form()) UiTheme.Apply(reset);
            }
        }

        private static bool TryVerify(Form form, string theme, bool english, string kind)
        {
            // Only InvalidOperationException counts as a case failure; any other exception ends
            // the whole run.
            try { Verify(form, theme, english, kind); return true; }
            catch (InvalidOperationException ex) { Console.WriteLine($"FAIL {kind}: {ex.Message}"); return false; }
        }

        private static void Verify(Form form, string theme, bool english, string kind)
        {
            // Single throws unless exactly one DataGridView named accountingDataGrid exists
            // anywhere in the form's control tree.
            var grid = form.Controls.Find("accountingDataGrid", true).OfType<DataGridView>().Single();
            var table = grid.DataSource as DataTable;
            // When the form has bound no DataTable, two fixture rows are seeded so that Delete has
            // something to remove, and the table is disposed together with the form.
            if (table == null)
            {
                table = new DataTable();
                table.Columns.Add("رقم السند", typeof(int));
                table.Columns.Add("التاريخ", typeof(DateTime));
                table.Columns.Add("نوع السند");
                table.Columns.Add("الطرف");
                table.Columns.Add("الحساب");
                table.Columns.Add("المبلغ", typeof(decimal));
                table.Columns.Add("ملاحظات");
                table.Columns.Add("رقم القيد", typeof(int));
                table.Columns.Add("المستخدم");
                table.Rows.Add(71, new DateTime(2026, 10, 18), kind, "طرف عربي", "2000", 25.02m, "QA first", 81, "QA");
                table.Rows.Add(72, new DateTime(2026, 10, 18), kind, "QA party", "2000", 10.01m, "QA second", 82, "QA");
                grid.DataSource = table;
                form.Disposed += (_, __) => table.Dispose();
            }
            // Requires at least one row; with an empty table, an unchanged row count would prove
            // nothing about Delete.
            if (table == null || table.Rows.Count == 0) throw new InvalidOperationException("Accounting preview history is empty; Delete regression would be inconclusive.");
            // ItemArray returns a new array for each row, so this snapshot is unaffected if Delete
            // later changes the row values.
            object[][] before = table.Rows.Cast<DataRow>().Select(row => row.ItemArray).ToArray();
            // A fresh BindingContext plus forcing the handle lets the hidden grid create its rows
            // without showing the form; the next check demands one grid row per source row.
            form.BindingContext = new BindingContext();
            grid.BindingContext = form.BindingContext;
            _ = grid.Handle;
            if (form.Visible || grid.Rows.Count != before.Length) throw new InvalidOperationException("Hidden accounting history fixture did not bind.");

            grid.ClearSelection();
            grid.CurrentCell = grid.Rows[0].Cells[0];
            grid.Rows[0].Selected = true;
            // Calls DataGridView's non-public key handler through reflection, so Delete is
            // processed as if it were pressed, with no desktop input; the handled result is only
            // logged.
            var method = typeof(DataGridView).GetMethod("ProcessDataGridViewKey", BindingFlags.Instance | BindingFlags.NonPublic);
            bool handled = (bool)method.Invoke(grid, new object[] { new KeyEventArgs(Keys.Delete) });
            Console.WriteLine($"Accounting history Delete: {kind}; theme={theme}; english={english}; before={before.Length}; gridRows={grid.Rows.Count}; sourceRows={table.Rows.Count}; allowDelete={grid.AllowUserToDeleteRows}; handled={handled}");

            // Fails if either the source or the grid lost a row, or if any row was only marked
            // Deleted while still being counted.
            if (table.Rows.Count != before.Length || grid.Rows.Count != before.Length || table.Rows.Cast<DataRow>().Any(row => row.RowState == DataRowState.Deleted))
                throw new InvalidOperationException("Read-only accounting history allowed Delete to remove a source row.");
            // SequenceEqual compares the boxed values with Equals, so each cell is compared by
            // value, not by reference.
            for (int i = 0; i < before.Length; i++)
                if (!table.Rows[i].ItemArray.SequenceEqual(before[i]))
                    throw new InvalidOperationException("Delete changed an accounting history value.");
            // Also requires the grid to stay read-only, with adding and deleting rows both
            // disabled, and the form to stay hidden.
            if (!grid.ReadOnly || grid.AllowUserToAddRows || grid.AllowUserToDeleteRows || form.Visible)
                throw new InvalidOperationException("Accounting history lost its read-only component contract.");
        }
    }
}
