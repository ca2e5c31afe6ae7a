/*
 * Drives SolrorioInsightsForm through its four insight modes with in-memory fakes in place of the
 * catalog, insight and invoice read services, so no database is touched. Each fake counts its
 * calls. The checks use these counters both to wait for reads the form starts on its own and to
 * prove that a read did or did not happen. After each load or mode switch, the form's grid, status
 * label and print button are found by control name and checked against values taken from the fake
 * data. Separate forms cover English captions, a catalog kind other than SolrorioLite, and missing
 * services.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static class SolrorioInsightsSelfTests
    {
        internal static void Run()
        {
            // Counts every assertion, including those that pass, so the final "checks=" line shows
            // how many checks ran. The first failing check throws its message.
            int checks = 0;
            Action<bool, string> assert = delegate(bool condition, string message)
            {
                checks++;
                if (!condition) { throw new InvalidOperationException(message); }
            };
            // The three fakes are shared by all four forms below, so their counters keep rising
            // across forms. The exact-count checks are therefore only made on the first, Arabic
            // form.
            var catalog = new FakeCatalog();
            var insights = new FakeInsights();
            var invoices = new FakeInvoices();
            using (var arabic = new SolrorioInsightsForm(catalog, insights, invoices,
                DatabaseCatalogKind.SolrorioLite, previewOnly: true, leftToRight: false))
            {
                Wait(arabic.LoadForVerificationAsync());
                assert(catalog.BranchCalls == 1, "Branches were not read exactly once");
                assert(insights.LowStockCalls == 1, "Low stock was not read on load");
                // The four modes are reached by combo indexes 0 to 3: low stock, near expiry,
                // stock value and invoices.
                assert(arabic.ModeCount == 4, "Insight modes are incomplete");
                DataGridView grid = Find<DataGridView>(arabic, "solrorioInsightsGrid");
                // Two rows match the two items returned by FakeInsights.NewLowStock. Seven is the
                // number of columns the low-stock grid is expected to have.
                assert(grid.Columns.Count == 7 && grid.Rows.Count == 2, "Low stock shape changed");
                // The cell values expected here (the name, 2.5 and 7.5) match the first fixture
                // row in NewLowStock, read from columns 0, 3 and 5.
                assert(Convert.ToString(grid.Rows[0].Cells[0].Value) == "صنف",
                    "Low stock symbol is missing");
                assert(Convert.ToString(grid.Rows[0].Cells[3].Value) == "2.5",
                    "Low stock quantity changed");
                assert(Convert.ToString(grid.Rows[0].Cells[5].Value) == "7.5",
                    "Low stock shortage changed");
                // The status label is expected to show the low-stock count, 2 here, after its
                // Arabic label.
                assert(Find<System.Windows.Forms.Label>(arabic, "solrorioInsightsStatus").Text.Contains("النواقص: 2"),
                    "Low stock status is wrong");
                // Enabled is read through AntdUI's IControl interface, while Height below is read
                // through Control.
                assert(((IControl)Find<AntdUI.Button>(arabic, "solrorioInsightsPrint")).Enabled,
                    "Print action is disabled while rows exist");
                assert(((Control)Find<AntdUI.Button>(arabic, "solrorioInsightsPrint")).Height >= 44,
                    "Print action is below the 44px target");
                ComboBox mode = Find<ComboBox>(arabic, "solrorioInsightsMode");
                // Changing SelectedIndex starts the reload for the new mode without awaiting it.
                // WaitUntil pumps messages until the matching fake counter moves, and the grid's
                // shape is checked only after that.
                mode.SelectedIndex = 1;
                WaitUntil(() => insights.NearExpiryCalls > 0);
                assert(insights.NearExpiryCalls == 1, "Near expiry was not read");
                assert(grid.Columns.Count == 6 && grid.Rows.Count == 1,
                    "Near expiry shape changed");
                // The fixture date 2026-06-30 is expected as that ISO string in column 3, and the
                // fixture's 14 is expected in column 4.
                assert(Convert.ToString(grid.Rows[0].Cells[3].Value) == "2026-06-30",
                    "Near expiry date changed");
                assert(Convert.ToString(grid.Rows[0].Cells[4].Value) == "14",
                    "Near expiry remaining days changed");
                mode.SelectedIndex = 2;
                WaitUntil(() => insights.ValueCalls > 0);
                assert(grid.Columns.Count == 8 && grid.Rows.Count == 1, "Value shape changed");
                // 3511464.63 is the seventh value passed to InventoryValueSummary in
                // FakeInsights.ReadValueAsync.
                assert(Convert.ToString(grid.Rows[0].Cells[6].Value) == "3511464.63",
                    "Cost value changed");
                mode.SelectedIndex = 3;
                WaitUntil(() => invoices.SearchCalls > 0);
                assert(grid.Columns.Count == 7 && grid.Rows.Count == 2, "Invoice header shape changed");
                assert(Convert.ToString(grid.Rows[0].Cells[1].Value) == "بيع", "Invoice kind is missing");
                // The invoice lines grid already has its six columns before any invoice is
                // selected.
                DataGridView lines = Find<DataGridView>(arabic, "solrorioInsightsLines");
                assert(lines.Columns.Count == 6, "Invoice line columns are incomplete");
                // Selecting header row 0 must cause exactly one ListLinesAsync call. It must fill
                // the lines grid with both fixture lines, and the first line's sale price (12.50)
                // must show as 12.5.
                Wait(arabic.SelectInvoiceForVerificationAsync(0));
                assert(invoices.LineCalls == 1 && lines.Rows.Count == 2,
                    "Invoice lines were not read for the selected row");
                assert(Convert.ToString(lines.Rows[0].Cells[3].Value) == "12.5",
                    "Invoice line sale price changed");
                // This saved count lets the reversed-window check prove that no search was sent.
                int searchesBefore = invoices.SearchCalls;
                DateTimePicker from = Find<DateTimePicker>(arabic, "solrorioInsightsFrom");
                DateTimePicker to = Find<DateTimePicker>(arabic, "solrorioInsightsTo");
                DateTime from0 = from.Value, to0 = to.Value;
                // Setting "from" to today and "to" to five days earlier makes the start date later
                // than the end date. The form must report this in the status label and not search.
                from.Value = DateTime.Today; to.Value = DateTime.Today.AddDays(-5);
                Wait(arabic.ReloadForVerificationAsync());
                assert(Find<System.Windows.Forms.Label>(arabic, "solrorioInsightsStatus").Text.Contains("تاريخ البداية"),
                    "A reversed invoice window was not reported");
                assert(invoices.SearchCalls == searchesBefore, "A reversed invoice window reached storage");
                // The original dates are restored and the form reloaded, so the later low-stock
                // pass does not start from the invalid window.
                from.Value = from0; to.Value = to0;
                Wait(arabic.ReloadForVerificationAsync());
                // The fake now returns an empty list, which drives the empty state. LowStockCalls
                // must rise above the 1 from the first load before the empty grid is checked.
                insights.LowStock = new List<LowStockItem>();
                mode.SelectedIndex = 0;
                WaitUntil(() => insights.LowStockCalls > 1);
                assert(grid.Rows.Count == 0, "Empty low stock still shows rows");
                // With no rows, printing must be turned off and the status must show the
                // empty-list message.
                assert(!((IControl)Find<AntdUI.Button>(arabic, "solrorioInsightsPrint")).Enabled,
                    "Print action stayed enabled without rows");
                assert(Find<System.Windows.Forms.Label>(arabic, "solrorioInsightsStatus").Text.Contains("لا توجد نواقص"),
                    "Empty low stock message is missing");
            }
            // This form differs only in leftToRight: true. It must show English title and captions
            // and turn right-to-left layout off.
            using (var english = new SolrorioInsightsForm(catalog, insights, invoices,
                DatabaseCatalogKind.SolrorioLite, previewOnly: true, leftToRight: true))
            {
                Wait(english.LoadForVerificationAsync());
                assert(english.Text == "Inventory insights" && english.RightToLeft == RightToLeft.No,
                    "English presentation changed");
                DataGridView grid = Find<DataGridView>(english, "solrorioInsightsGrid");
                assert(grid.Columns[0].HeaderText == "Item name"
                    && grid.Columns[3].HeaderText == "Quantity", "English insight captions are incomplete");
                assert(((Control)Find<AntdUI.Button>(english, "solrorioInsightsPrint")).Text == "Print / PDF",
                    "English print caption changed");
            }
            // A catalog other than SolrorioLite (here the pharmacy's own) is expected to report
            // insights as unavailable and to leave printing disabled.
            using (var lite = new SolrorioInsightsForm(catalog, insights, invoices,
                DatabaseCatalogKind.Pharmacy, previewOnly: true, leftToRight: false))
            {
                Wait(lite.LoadForVerificationAsync());
                assert(Find<System.Windows.Forms.Label>(lite, "solrorioInsightsStatus").Text.Contains("SolrorioLite"),
                    "Unavailable insight message is missing");
                assert(!((IControl)Find<AntdUI.Button>(lite, "solrorioInsightsPrint")).Enabled,
                    "Unavailable insights kept printing enabled");
            }
            // The null insight and invoice services must make the form show its
            // initialization-failure status instead of throwing.
            using (var missing = new SolrorioInsightsForm(catalog, null, null,
                DatabaseCatalogKind.SolrorioLite, previewOnly: true, leftToRight: false))
            {
                Wait(missing.LoadForVerificationAsync());
                assert(Find<System.Windows.Forms.Label>(missing, "solrorioInsightsStatus").Text.Contains("تعذر تهيئة"),
                    "Missing insight service message is missing");
            }
            Console.WriteLine("PASS Solrorio inventory insights: four modes, low stock/near expiry/value/invoice shapes, invoice line drill-down, empty/unavailable/uninitialized states, English captions, 44px print action and no SQL.");
            // The count is printed after PASS, so a change in the number of checks shows up in the
            // output.
            Console.WriteLine("checks=" + checks);
        }

        /// <summary>
        /// Pumps the message loop while the task runs, so continuations posted back to the UI
        /// thread can finish. It gives up after 2000 rounds of a 1 ms sleep, which is at least
        /// about two seconds. A faulted task is reported by rethrowing its innermost exception
        /// instead of the AggregateException.
        /// </summary>
        private static void Wait(System.Threading.Tasks.Task task)
        {
            for (int index = 0; index < 2000 && !task.IsCompleted; index++)
            {
                System.Windows.Forms.Application.DoEvents(); Thread.Sleep(1);
            }
            if (!task.IsCompleted) { throw new InvalidOperationException("An insight read did not complete."); }
            if (task.IsFaulted) { throw task.Exception.GetBaseException(); }
        }

        /// <summary>
        /// Same bounded pumping as Wait, but it stops as soon as the condition holds. The condition
        /// is checked once more after the loop, so it must be cheap and free of side effects.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            for (int index = 0; index < 2000 && !condition(); index++)
            {
                System.Windows.Forms.Application.DoEvents(); Thread.Sleep(1);
            }
            if (!condition()) { throw new InvalidOperationException("An insight mode did not finish loading."); }
        }

        /// <summary>
        /// Searches all nested child controls by name. It throws if there is no match, if more than
        /// one control has the name, or if the match is not of type T.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            Control[] found = root.Controls.Find(name, true);
            if (found.Length != 1 || !(found[0] is T)) { throw new InvalidOperationException("Missing control: " + name); }
            return (T)found[0];
        }

        /// <summary>
        /// Only ListBranchesAsync is implemented. It counts its calls and returns a single branch.
        /// </summary>
        private sealed class FakeCatalog : IItemCatalogReadService
        {
            public int BranchCalls;
            public System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogBranch>> ListBranchesAsync(OperationActor actor, CancellationToken token)
            {
                BranchCalls++;
                return System.Threading.Tasks.Task.FromResult<IReadOnlyList<ItemCatalogBranch>>(new List<ItemCatalogBranch>
                {
                    new ItemCatalogBranch(1, "Main", "R1", 2, true, true)
                });
            }
            /// <summary>
            /// The other members throw NotSupportedException, so any use of them by the form makes
            /// the test fail.
            /// </summary>
            public System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogGroup>> ListGroupsAsync(int branch, OperationActor actor, CancellationToken token) { throw new NotSupportedException(); }
            public System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogUnit>> ListUnitsAsync(int branch, OperationActor actor, CancellationToken token) { throw new NotSupportedException(); }
            public System.Threading.Tasks.Task<ItemCatalogItem> FindByKeyAsync(ItemCatalogKey key, OperationActor actor, CancellationToken token) { throw new NotSupportedException(); }
            public System.Threading.Tasks.Task<ItemCatalogItem> FindByBarcodeAsync(int branch, string barcode, OperationActor actor, CancellationToken token) { throw new NotSupportedException(); }
            public System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogItem>> SearchAsync(ItemCatalogSearchRequest request, OperationActor actor, CancellationToken token) { throw new NotSupportedException(); }
            public System.Threading.Tasks.Task<int> CountAsync(ItemCatalogSearchRequest request, OperationActor actor, CancellationToken token) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Each read method increments its own counter, which the mode-switch waits above watch.
        /// LowStock can be swapped out between reads to change what the next low-stock load
        /// returns.
        /// </summary>
        private sealed class FakeInsights : IInventoryInsightReadService
        {
            public int LowStockCalls;
            public int NearExpiryCalls;
            public int ValueCalls;
            public IReadOnlyList<LowStockItem> LowStock = NewLowStock();

            public System.Threading.Tasks.Task<IReadOnlyList<LowStockItem>> ListLowStockAsync(LowStockRequest request, OperationActor actor, CancellationToken token)
            {
                LowStockCalls++;
                return System.Threading.Tasks.Task.FromResult(LowStock);
            }
            public System.Threading.Tasks.Task<IReadOnlyList<NearExpiryItem>> ListNearExpiryAsync(NearExpiryRequest request, OperationActor actor, CancellationToken token)
            {
                NearExpiryCalls++;
                IReadOnlyList<NearExpiryItem> rows = new List<NearExpiryItem>
                {
                    new NearExpiryItem(11, 2, "صنف", "Item", "BC-1", 4,
                        new DateTime(2026, 6, 30), 14, 2.5)
                };
                return System.Threading.Tasks.Task.FromResult(rows);
            }
            public System.Threading.Tasks.Task<InventoryValueSummary> ReadValueAsync(int branch, OperationActor actor, CancellationToken token)
            {
                ValueCalls++;
                return System.Threading.Tasks.Task.FromResult(new InventoryValueSummary(branch, 1800, 1661,
                    139, 3, 204188, 3511464.63, 4200000.5));
            }
            /// <summary>
            /// Builds a fresh two-item list for the field's starting value. The second item has a
            /// zero in the slot where the first has 2.5, and a null where the first has another
            /// 2.5.
            /// </summary>
            public static IReadOnlyList<LowStockItem> NewLowStock()
            {
                var rows = new List<LowStockItem> {
                    new LowStockItem(11, 2, "صنف", "Item", "BC-1", 1112, 3, 2.5,
                        10, 7.5, 2.5, 4.00) };
                rows.Add(new LowStockItem(12, 2, "صنف آخر", "Other", "BC-2",
                    1112, 3, 0, 5, 5, null, 4.00));
                return rows;
            }
        }

        /// <summary>
        /// Search returns the same two headers every time, which gives the invoice grid its two
        /// rows. ListLinesAsync returns the same two lines whatever procId or branch it is given.
        /// </summary>
        private sealed class FakeInvoices : IInvoiceHistoryReadService
        {
            public int SearchCalls;
            public int LineCalls;
            public System.Threading.Tasks.Task<IReadOnlyList<InvoiceHistoryEntry>> SearchAsync(InvoiceHistoryQuery query, OperationActor actor, CancellationToken token)
            {
                SearchCalls++;
                // The second header has a true flag and null values where the first has a number
                // and text, so the form's handling of empty fields is exercised.
                var rows = new List<InvoiceHistoryEntry>
                {
                    new InvoiceHistoryEntry(5, 900, 2, new DateTime(2026, 11, 1), false,
                        120.50, 100, 20.5, 7, "عميل", 2, "02"),
                    new InvoiceHistoryEntry(6, 901, 2, new DateTime(2026, 10, 31), true,
                        300, 300, 0, null, null, 1, "01")
                };
                return System.Threading.Tasks.Task.FromResult<IReadOnlyList<InvoiceHistoryEntry>>(rows);
            }
            public System.Threading.Tasks.Task<IReadOnlyList<InvoiceHistoryLine>> ListLinesAsync(long procId, int branch, OperationActor actor, CancellationToken token)
            {
                LineCalls++;
                var rows = new List<InvoiceHistoryLine>
                {
                    new InvoiceHistoryLine(11, "صنف", "Item", "BC-1", 2, 12.50, 9,
                        new DateTime(2026, 6, 30), "B1"),
                    new InvoiceHistoryLine(12, "صنف آخر", "Other", "BC-2", 1, 5.00, 4, null, null)
                };
                return System.Threading.Tasks.Task.FromResult<IReadOnlyList<InvoiceHistoryLine>>(rows);
            }
        }
    }
}
