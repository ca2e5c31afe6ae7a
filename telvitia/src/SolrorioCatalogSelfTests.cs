using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    /// <summary>
    /// SQL-free contract for the Solrorio catalog window: data shape, filters, paging,
    /// both languages and both permission gates.
    /// </summary>
    internal static class SolrorioCatalogSelfTests
    {
        internal static void Run()
        {
            // The session must exist before any form is built; the finally block clears it even
            // when a check throws.
            SessionContext.Start("SolrorioCatalogVerifier", "Manager", "SOLRORIO-CATALOG-VERIFY");
            try
            {
                var service = new FakeService();
                long revision;
                using (var form = new SolrorioCatalogForm(service, DatabaseCatalogKind.SolrorioLite, true, false))
                {
                    Wait(form.LoadForVerificationAsync());
                    // The fake stores the branch id passed to the group and unit lookups, so this
                    // shows branch 2, the second entry in FakeService.Branches, was chosen by
                    // default.
                    Check(service.Branch == 2, "Default branch was not selected");
                    var branch = Find<ComboBox>(form, "solrorioCatalogBranch");
                    var group = Find<ComboBox>(form, "solrorioCatalogGroup");
                    var unit = Find<ComboBox>(form, "solrorioCatalogUnit");
                    Check(branch.Items.Count == 2 && branch.SelectedIndex == 1, "Branch options or default changed");
                    // Three entries each: one "all" entry plus the fake's two groups and two
                    // units, which is why index 0 means no filter below.
                    Check(group.Items.Count == 3 && unit.Items.Count == 3, "Group or unit filters are incomplete");
                    Check(group.SelectedIndex == 0 && unit.SelectedIndex == 0, "Filters must start at all groups/units");
                    var grid = Find<DataGridView>(form, "solrorioCatalogGrid");
                    Check(grid.Columns.Count == 10 && grid.Rows.Count == 1, "Grid shape changed");
                    Check(Convert.ToString(grid.Rows[0].Cells[0].Value) == "صنف"
                        && Convert.ToString(grid.Rows[0].Cells[2].Value) == "BC-1"
                        && Convert.ToString(grid.Rows[0].Cells[3].Value) == "Group A"
                        && Convert.ToString(grid.Rows[0].Cells[4].Value) == "Box",
                        "Grid values or filter names changed");
                    // These values come from the fake's single item: 25.5 is its last constructor
                    // argument, 1.25 and 2.75 its fractional values, and 0 a zero value that must
                    // still be shown rather than blanked.
                    Check(Convert.ToString(grid.Rows[0].Cells[5].Value) == "25.5"
                        && Convert.ToString(grid.Rows[0].Cells[6].Value) == "1.25"
                        && Convert.ToString(grid.Rows[0].Cells[7].Value) == "2.75"
                        && Convert.ToString(grid.Rows[0].Cells[9].Value) == "0",
                        "Stock, fractional or zero values changed");
                    var status = Find<System.Windows.Forms.Label>(form, "solrorioCatalogStatus");
                    Check(status.Text.Contains("عرض 1–1 من 1"), "Loaded result range is missing");
                    Check(Find<AntdUI.Button>(form, "solrorioCatalogSearchButton").Height >= 44, "Search action is below the 44px target");

                    // Paging: forward, backward, and the shrunken-result-set clamp, so a refresh
                    // after a filter narrowed the set can never keep a stale offset.
                    service.TotalCount = 120;
                    // Items still holds one row while the count says 120, so paging is driven only
                    // by CountAsync and the grid content stays fixed.
                    Wait(form.SearchForVerificationAsync());
                    var next = Find<AntdUI.Button>(form, "solrorioCatalogNextPage");
                    var previous = Find<AntdUI.Button>(form, "solrorioCatalogPreviousPage");
                    Check(next.Enabled && !previous.Enabled, "Paging controls do not reflect the first page");
                    Check(next.Height >= 44 && previous.Height >= 44
                        && next.AccessibleName == "التالي",
                        "Paging actions are below the 44px target or lost their accessible name");
                    // With 120 results and a page step of 50, the second page starts at Skip 50;
                    // the previous button must then become enabled.
                    Wait(form.NextPageForVerificationAsync());
                    Check(service.Request.Skip == 50, "Next page did not request the second page offset");
                    Check(previous.Enabled, "Previous page stayed disabled on the second page");
                    Wait(form.PreviousPageForVerificationAsync());
                    Check(service.Request.Skip == 0, "Previous page did not return to the first page");
                    // The count drops to 20 while the form still remembers the first page; asking
                    // for the next page would give Skip 50, beyond the data, so the form must
                    // clamp back to the last valid page, which starts at 0 here.
                    service.TotalCount = 20;
                    Wait(form.NextPageForVerificationAsync());
                    Check(service.Request.Skip == 0, "A shrunken result set did not pull the window back to the last page");
                    // The range still reads 1–1 because the fake returns one row whatever the
                    // count says.
                    Check(status.Text.Contains("عرض 1–1 من 20"), "Clamped page range is wrong");
                    // Restores a one-item count so later searches show a consistent range again.
                    service.TotalCount = 1;

                    Find<Input>(form, "solrorioCatalogSearch").Text = "BC-1";
                    Wait(form.SearchForVerificationAsync());
                    Check(service.Request != null && service.Request.SearchText == "BC-1"
                        && service.Request.Branch == 2,
                        "Search request did not carry the text or branch");
                    // Changing the group fires the form's own search from an event, which gives no
                    // Task to wait on, so the loop pumps messages until the request carries group
                    // id 1112 or 50 rounds pass.
                    group.SelectedIndex = 1;
                    for (int wait = 0; wait < 50 && (service.Request == null || service.Request.GroupId != 1112L); wait++)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(1);
                    }
                    // Index 1 is the first real group, 1112, since index 0 is the "all groups"
                    // entry.
                    Check(service.Request.GroupId == 1112L, "Group filter was not forwarded");
                    // An empty list with a zero count drives the form into its empty-result state.
                    service.Items = new List<ItemCatalogItem>();
                    service.TotalCount = 0;
                    Wait(form.SearchForVerificationAsync());
                    Check(status.Text.Contains("لا توجد أصناف"), "Empty result state is missing");
                }

                // The fourth constructor argument is true here, and the same fake is reused, so
                // only presentation should differ: caption, left-to-right layout and English
                // column headers.
                using (var form = new SolrorioCatalogForm(service, DatabaseCatalogKind.SolrorioLite, true, true))
                {
                    Wait(form.LoadForVerificationAsync());
                    var grid = Find<DataGridView>(form, "solrorioCatalogGrid");
                    Check(form.Text == "Solrorio catalog"
                        && form.RightToLeft == RightToLeft.No, "English presentation changed");
                    Check(grid.Columns[0].HeaderText == "Item name"
                        && grid.Columns[5].HeaderText == "Inventory"
                        && grid.Columns[6].HeaderText == "Purchase price",
                        "English column captions are incomplete");
                    Check(Find<FlowLayoutPanel>(form, "solrorioCatalogFilters").FlowDirection
                        == FlowDirection.LeftToRight, "English filter direction changed");
                }
                // A Pharmacy catalog kind must not load the Solrorio data; the status names
                // SolrorioLite and the branch filter stays disabled.
                using (var form = new SolrorioCatalogForm(service, DatabaseCatalogKind.Pharmacy, true, false))
                {
                    Wait(form.LoadForVerificationAsync());
                    Check(Find<System.Windows.Forms.Label>(form, "solrorioCatalogStatus").Text.Contains("SolrorioLite"),
                        "Unavailable catalog message is missing");
                    Check(!Find<ComboBox>(form, "solrorioCatalogBranch").Enabled,
                        "Unavailable catalog left its filters enabled");
                }
                // From here every fake method throws UnauthorizedAccessException through Ensure,
                // and the form must turn that into a status message instead of failing.
                service.Deny = true;
                using (var form = new SolrorioCatalogForm(service, DatabaseCatalogKind.SolrorioLite, true, false))
                {
                    Wait(form.LoadForVerificationAsync());
                    Check(Find<System.Windows.Forms.Label>(form, "solrorioCatalogStatus").Text.Contains("صلاحية"),
                        "Authorization denial was not shown");
                }
                // A null service must be reported in the status text at load time rather than
                // thrown.
                using (var form = new SolrorioCatalogForm(null, DatabaseCatalogKind.SolrorioLite, true, false))
                {
                    Wait(form.LoadForVerificationAsync());
                    Check(Find<System.Windows.Forms.Label>(form, "solrorioCatalogStatus").Text.Contains("تعذر تهيئة"),
                        "Missing service was not reported");
                }
                // Each authenticated start is given the current session revision read just before
                // it, so the revision is re-read for the second session too.
                revision = SessionContext.CurrentSessionRevision;
                SessionContext.StartAuthenticated("perm", "SolrorioUser", "1", Database.ConnectionString, revision, true, false, true, null, 41L, 0);
                // The delegate refuses every user id, so catalog access must be denied even though
                // the session is authenticated; the financial and invoice gates are checked for
                // the same actor.
                Check(!ApplicationServices.CanReadItemCatalog(new OperationActor { UserName = "perm", UserRole = "SolrorioUser" }, userId => false),
                    "Solrorio catalog permission was granted without an item search permission.");
                Check(!ApplicationServices.CanReadInventoryValue(new OperationActor { UserName = "perm", UserRole = "SolrorioUser" })
                    && !ApplicationServices.CanReadInvoiceHistory(new OperationActor { UserName = "perm", UserRole = "SolrorioUser" }),
                    "Solrorio catalog search incorrectly granted financial valuation or invoice history.");
                revision = SessionContext.CurrentSessionRevision;
                // This session differs from the previous one only in its seventh argument, and the
                // delegate now accepts user id 41, the id passed when the session starts.
                SessionContext.StartAuthenticated("perm", "SolrorioUser", "1", Database.ConnectionString, revision, true, true, true, null, 41L, 0);
                Check(ApplicationServices.CanReadItemCatalog(new OperationActor { UserName = "perm", UserRole = "SolrorioUser" }, userId => userId == 41L),
                    "Solrorio catalog permission was denied despite an item search permission.");
                SessionContext.Clear();
                // Reached only if every check passed; any failure has already thrown out of Run.
                Console.WriteLine("PASS Solrorio catalog screen: default branch, filters, grid values, fractional/zero prices, search and group forwarding, paging, empty/unavailable/denied states, English captions, 44px actions and Solrorio permission gate; no SQL.");
            }
            finally
            {
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Blocking on the task directly could deadlock when its continuations are posted back to
        /// this UI thread, so messages are pumped until it completes. GetResult then rethrows the
        /// task's own exception rather than an AggregateException.
        /// </summary>
        private static void Wait(Task task)
        {
            while (!task.IsCompleted)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Searches the whole control tree by name; only the first match counts, and both a missing
        /// control and one of the wrong type throw with the same message.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            var found = root.Controls.Find(name, true);
            if (found.Length == 0 || !(found[0] is T)) throw new InvalidOperationException("Missing control: " + name);
            return (T)found[0];
        }

        private static void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        private sealed class FakeService : IItemCatalogReadService
        {
            /// <summary>
            /// Last branch id passed to ListGroupsAsync or ListUnitsAsync.
            /// </summary>
            public int Branch;
            /// <summary>
            /// Last search request, kept for the checks on text, branch, group and Skip.
            /// </summary>
            public ItemCatalogSearchRequest Request;
            public bool Deny;
            public IReadOnlyList<ItemCatalogItem> Items;
            /// <summary>
            /// Starts at 1 so the first load matches the single item built in the constructor.
            /// </summary>
            public int TotalCount = 1;
            public IReadOnlyList<ItemCatalogBranch> Branches = new List<ItemCatalogBranch> {
                new ItemCatalogBranch(1, "Main", "R-1", 1, false, true),
                new ItemCatalogBranch(2, "Second", "R-2", 2, true, true)
            };
            public IReadOnlyList<ItemCatalogGroup> Groups = new List<ItemCatalogGroup> {
                new ItemCatalogGroup(1112, "Group A", "Group A", null),
                new ItemCatalogGroup(1113, "Group B", "Group B", null)
            };
            public IReadOnlyList<ItemCatalogUnit> Units = new List<ItemCatalogUnit> {
                new ItemCatalogUnit(11112, "Box", true, true),
                new ItemCatalogUnit(101111, "Strip", false, true)
            };
            public FakeService()
            {
                Items = new List<ItemCatalogItem> {
                    new ItemCatalogItem(new ItemCatalogKey(500, 42, 2, "R-2"), "صنف", null,
                        "BC-1", 1112L, 11112L, false, 1.25,
                        2.75, .15, 0, 25.5)
                };
            }
            /// <summary>
            /// Shared by every service method, so setting Deny makes the whole service refuse at
            /// once.
            /// </summary>
            private void Ensure() { if (Deny) throw new UnauthorizedAccessException("denied"); }
            public Task<IReadOnlyList<ItemCatalogBranch>> ListBranchesAsync(OperationActor actor, System.Threading.CancellationToken token)
            {
                Ensure(); return Task.FromResult<IReadOnlyList<ItemCatalogBranch>>(Branches);
            }
            public Task<IReadOnlyList<ItemCatalogGroup>> ListGroupsAsync(int branch, OperationActor actor, System.Threading.CancellationToken token)
            {
                Ensure(); Branch = branch; return Task.FromResult(Groups);
            }
            public Task<IReadOnlyList<ItemCatalogUnit>> ListUnitsAsync(int branch, OperationActor actor, System.Threading.CancellationToken token)
            {
                Ensure(); Branch = branch; return Task.FromResult(Units);
            }
            public Task<ItemCatalogItem> FindByKeyAsync(ItemCatalogKey key, OperationActor actor, System.Threading.CancellationToken token)
            {
                // Returns the first item whatever the key, or null once Items has been emptied.
                Ensure(); return Task.FromResult(Items.Count == 0 ? null : Items[0]);
            }
            public Task<ItemCatalogItem> FindByBarcodeAsync(int branch, string barcode, OperationActor actor, System.Threading.CancellationToken token)
            {
                Ensure(); return Task.FromResult(Items.Count == 0 ? null : Items[0]);
            }
            public Task<IReadOnlyList<ItemCatalogItem>> SearchAsync(ItemCatalogSearchRequest request, OperationActor actor, System.Threading.CancellationToken token)
            {
                Ensure(); Request = request; return Task.FromResult(Items);
            }
            public Task<int> CountAsync(ItemCatalogSearchRequest request, OperationActor actor, System.Threading.CancellationToken token)
            {
                Ensure();
                return Task.FromResult(TotalCount);
            }
        }
    }
}
