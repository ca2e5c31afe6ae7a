// The desktop program's jobs that run without SQL Server, through its own classes as Program joins them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using PharmacyManagement.Application;
using telvitia;
using Xunit;

namespace Program.Tests
{
    public class SignInTests
    {
        [Fact]
        public void BlankSignInIsRefusedBeforeTheDatabase()
        {
            // The program's own composition: ApplicationServices.Authentication, as the login form calls it.
            var result = ApplicationServices.Authentication.Authenticate(new AuthenticationRequest { UserName = " ", Password = "" });
            // A blank user name and empty password come back as invalid credentials with an empty
            // employee id, not as an exception.
            Assert.Equal(AuthenticationStatus.InvalidCredentials, result.Status);
            Assert.Equal(string.Empty, result.EmployeeId);
        }
    }

    public class ConnectionSettingsTests
    {
        [Fact]
        public void SettingsConnectionsAreEncryptedAndTrustOnlyLocalServers()
        {
            // The local server "." gets an encrypted connection that trusts the server
            // certificate, with a 15-second connect timeout.
            var local = new SqlConnectionStringBuilder(Database.BuildSettingsConnectionString(".", "PharmacyManagementDb", true));
            Assert.True(local.Encrypt);
            Assert.True(local.TrustServerCertificate);
            Assert.Equal(15, local.ConnectTimeout);
            var remote = new SqlConnectionStringBuilder(Database.BuildSettingsConnectionString("sql.example.test", "PharmacyManagementDb", true));
            // A named remote host keeps encryption but must present a certificate that is not
            // taken on trust.
            Assert.False(remote.TrustServerCertificate);
            // The padded " Master " database name is refused, whatever exception type the builder
            // uses.
            Assert.ThrowsAny<Exception>(() => Database.BuildSettingsConnectionString(".", " Master ", true));
        }
    }

    public class PermissionTests
    {
        [Fact]
        public void RolesOpenTheirOwnScreensAndOverridesDecideTheRest()
        {
            // With no override (null) the role decides: a cashier opens sales but not accounting,
            // and the Arabic role name two checks on opens accounting.
            Assert.True(PermissionService.ResolveScreenAccess("Cashier", AppPermission.Sales, null));
            Assert.False(PermissionService.ResolveScreenAccess("Cashier", AppPermission.Accounting, null));
            Assert.True(PermissionService.ResolveScreenAccess("محاسب", AppPermission.Accounting, null));
            // An explicit true or false override beats the role's default on ordinary screens.
            Assert.True(PermissionService.ResolveScreenAccess("Cashier", AppPermission.Accounting, true));
            Assert.False(PermissionService.ResolveScreenAccess("Cashier", AppPermission.Sales, false));
            // Employees and settings stay with managers whatever an override says.
            Assert.False(PermissionService.ResolveScreenAccess("Accountant", AppPermission.Settings, true));
            // Settings go by role alone: this Arabic role keeps them despite a false override,
            // just as the accountant is kept out despite a true one.
            Assert.True(PermissionService.ResolveScreenAccess("مدير", AppPermission.Settings, false));
            // An unknown role gets no dashboard even when the override grants it.
            Assert.False(PermissionService.ResolveScreenAccess("Visitor", AppPermission.ViewDashboard, true));
        }
    }

    public class ReportTests
    {
        [Fact]
        public void SellingRankingsKeepTheirFixedWindow()
        {
            // The 2020 dates passed in are ignored; the window starts 29 days before today, thirty
            // days counting today.
            var request = OperationalReportCatalog.CreateRequest("FastSelling30Days", new DateTime(2020, 1, 1), new DateTime(2020, 1, 2), "");
            Assert.Equal(OperationalReportKind.FastSelling30Days, request.Kind);
            Assert.Equal(DateTime.Today.AddDays(-29), request.FromDate);
            // "Employees" is not a key the catalog builds a report for, so the request fails.
            Assert.Throws<InvalidOperationException>(() => OperationalReportCatalog.CreateRequest("Employees", DateTime.Today, DateTime.Today, ""));
        }

        [Fact]
        public void CsvCellsAreQuotedAndFormulasDisarmed()
        {
            // Every cell is wrapped in double quotes, and text starting with "=" also gets a
            // leading apostrophe so a spreadsheet shows it instead of evaluating it.
            Assert.Equal("\"'=SUM(A1:A2)\"", ReportCsvWriter.Cell("=SUM(A1:A2)"));
            // A negative number is quoted but not prefixed, unlike the formula text.
            Assert.Equal("\"-5\"", ReportCsvWriter.Cell(-5));
            // Embedded quotes are doubled inside the quoted cell.
            Assert.Equal("\"a \"\"b\"\"\"", ReportCsvWriter.Cell("a \"b\""));
            // Dates are written as year-month-day with no time part.
            Assert.Equal("\"2026-01-02\"", ReportCsvWriter.Cell(new DateTime(2026, 1, 2)));
        }

        [Fact]
        public void SavingATemplateKeepsTheOtherTemplatesUpdateTimes()
        {
            // A fresh folder per run keeps this file apart from any other run, and the finally
            // block removes it.
            string folder = Path.Combine(Path.GetTempPath(), "telvitia-templates-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(Directory.CreateDirectory(folder).FullName, "templates.xml");
            OperationalReportTemplate Template(string name) => new OperationalReportTemplate { Name = name, SourceKey = "FastSelling30Days", FromDate = DateTime.Today, ToDate = DateTime.Today };
            try
            {
                Assert.True(OperationalReportTemplateStore.SaveAtPath(path, Template("First")));
                DateTime firstSaved = OperationalReportTemplateStore.ReadForTest(path).Single().UpdatedAtUtc;
                // The pause makes the second save's clock time differ from the first, so an
                // unchanged first timestamp shows the first entry was not re-stamped.
                Thread.Sleep(50);
                // The second save reads and rewrites the whole list; the first entry keeps its own time.
                Assert.True(OperationalReportTemplateStore.SaveAtPath(path, Template("Second")));
                Assert.Equal(firstSaved, OperationalReportTemplateStore.ReadForTest(path).Single(t => t.Name == "First").UpdatedAtUtc);
            }
            finally { Directory.Delete(folder, true); }
        }
    }

    public class InvoiceHistoryFilterTests
    {
        [Fact]
        public void StarsInSearchTextAndCustomerNameMatchLiterally()
        {
            // The two columns carry the history grid's customer name and invoice reference
            // headers; one row has a star in both, the other in neither.
            var rows = new DataTable();
            rows.Columns.Add("اسم العميل");
            rows.Columns.Add("مرجع الفاتورة");
            rows.Rows.Add("a*b", "x*y");
            rows.Rows.Add("ab", "xy");
            // Inside a LIKE pattern a bare '*' is not a wildcard but an error when the filter is applied.
            rows.DefaultView.RowFilter = Billing.BuildHistoryRowFilter(rows, "x*y", null, null, false, DateTime.Today, DateTime.Today);
            // Only the row whose reference holds a literal star matches, so the star is not read
            // as a wildcard.
            Assert.Equal("x*y", rows.DefaultView.Cast<DataRowView>().Single()["مرجع الفاتورة"]);
            // The customer is an exact '=' match, where a bracketed "[*]" would be compared as text.
            rows.DefaultView.RowFilter = Billing.BuildHistoryRowFilter(rows, null, "a*b", null, false, DateTime.Today, DateTime.Today);
            // The customer filter likewise matches only "a*b".
            Assert.Equal("a*b", rows.DefaultView.Cast<DataRowView>().Single()["اسم العميل"]);
        }
    }

    public class EInvoiceTests
    {
        [Fact]
        public void SandboxXmlKeepsLineDiscountApartFromTheAllocatedInvoiceDiscount()
        {
            // Line A is 100 less 1 of line discount and line B is 2 × 25, so 99 + 50 = 149 sits
            // under the 10% header discount.
            var lines = new[]
            {
                new CommercialInvoiceLine { MedicineName = "A", Quantity = 1m, UnitPrice = 100m, LineDiscount = 1m, TaxRatePercent = 15m },
                new CommercialInvoiceLine { MedicineName = "B", Quantity = 2m, UnitPrice = 25m, TaxRatePercent = 15m }
            };
            var request = new EInvoiceRequest { InvoiceNumber = 1, Kind = EInvoiceDocumentKind.SimplifiedB2C, SellerName = "Pharmacy", SellerVatNumber = "310000000000003",
                CurrencyCode = "SAR", IssueDateUtc = new DateTime(2026, 9, 12, 0, 0, 0, DateTimeKind.Utc), InvoiceDiscountPercent = 10m, Totals = InvoiceTotalsCalculator.Calculate(lines, 10m), Lines = lines };
            // The sandbox provider builds the XML in process, so no outside service is reached.
            var xml = XDocument.Parse(new LocalZatcaSandboxProvider().Create(request, 0, string.Empty, 1, string.Empty).Xml);
            // Each line reports only its own line discount: 1.00 for A and 0.00 for B.
            Assert.Equal(new[] { "1.00", "0.00" }, xml.Descendants("LineDiscount").Select(x => x.Value));
            // The 10% header discount (14.90 here) is what the lines' allocations add up to.
            decimal header = decimal.Parse(xml.Descendants("InvoiceDiscountAmount").Single().Value, CultureInfo.InvariantCulture);
            // 10% of 149 is 14.90.
            Assert.Equal(14.90m, header);
            Assert.Equal(header, xml.Descendants("AllocatedInvoiceDiscount").Sum(x => decimal.Parse(x.Value, CultureInfo.InvariantCulture)));
        }
    }

    public class EmployeePasswordTests
    {
        [Fact]
        public void StoredPasswordsVerifyAndOldFormsAskForAnUpgrade()
        {
            // A fresh hash verifies and needs no upgrade, while changing one letter's case fails.
            string stored = PasswordSecurity.HashPassword("Secret-123");
            Assert.True(PasswordSecurity.VerifyPassword("Secret-123", stored, out bool upgrade));
            Assert.False(upgrade);
            Assert.False(PasswordSecurity.VerifyPassword("secret-123", stored, out _));
            // A stored value equal to the plain password still verifies but asks for an upgrade.
            Assert.True(PasswordSecurity.VerifyPassword("old", "old", out upgrade));
            Assert.True(upgrade);
            // The five-character "short" is refused before any hash is made.
            Assert.Throws<ArgumentException>(() => PasswordSecurity.HashPassword("short"));
        }
    }

    public class HomeModulesTests
    {
        [Fact]
        public void BasicModeShowsTheDailyModulesInOrder()
        {
            // Basic mode lists five of the nine modules, in this order.
            Assert.Equal(new[] { "Sales", "Purchases", "Dashboard", "Inventory", "Medicines" }, HomeWorkspaceModuleCatalog.BasicIds());
            Assert.Equal(9, HomeWorkspaceModuleCatalog.AllIds().Length);
        }
    }

    public class InventoryPostTests
    {
        [Fact]
        public void MovementsNeedAPositiveQuantityWhileLevelsMayBeZero()
        {
            // An adjustment to a level of 0 is accepted.
            Assert.NotNull(InventoryPostService.PrepareRequest(new InventoryPostRequest(InventoryPostKind.Adjustment, "ADJ-1", "Panadol", 0, null, "count")));
            // A receipt of zero units and an opening stock of minus one are both refused.
            Assert.Throws<InvalidOperationException>(() => InventoryPostService.PrepareRequest(new InventoryPostRequest(InventoryPostKind.Receipt, "REC-1", "Panadol", 0, 1m, "")));
            Assert.Throws<InvalidOperationException>(() => InventoryPostService.PrepareRequest(new InventoryPostRequest(InventoryPostKind.OpeningStock, "OPN-1", "Panadol", -1, null, "")));
        }
    }

    // Helpers for screens built off-screen. Their tests share the "Screens" collection: they create
    // controls and some start or end the static SessionContext, so they must not run alongside each other.
    internal static class OffScreen
    {
        /// <summary>
        /// The field must be declared on the object's own runtime type, because this lookup does
        /// not find private fields of a base class; a missing name ends in a null dereference.
        /// </summary>
        internal static object Private(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Invokes a non-public instance method that takes no arguments.
        /// </summary>
        internal static void Call(object owner, string name)
        {
            owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, null);
        }

        /// <summary>
        /// The form is placed far outside any screen and kept off the taskbar, and one round of
        /// DoEvents lets its load and shown handlers run.
        /// </summary>
        internal static void Show(Form form)
        {
            form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new System.Drawing.Point(-20000, -20000);
            form.Show(); Application.DoEvents();
        }

        // Runs the form's message loop until done holds or the time is up.
        internal static void PumpUntil(Func<bool> done, int seconds)
        {
            // Sleeps 1 ms between rounds and returns quietly when time runs out, so callers must
            // assert the condition afterwards.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < until; Thread.Sleep(1)) Application.DoEvents();
        }
    }

    [Collection("Screens")]
    public class InventoryAlertTests
    {
        [Fact]
        public void ThresholdTypedBeforeTheStoredLimitsLoadIsTheOneSaved()
        {
            string folder = Path.Combine(Path.GetTempPath(), "telvitia-alerts-" + Guid.NewGuid().ToString("N"));
            // Store and session share the temporary folder, so the form saves where the test later
            // reads.
            var store = new InventoryAlertPreferenceStore(folder);
            try
            {
                // Stored limits of 7 and 14 go under the key "u", "s", "db".
                store.Save("u", "s", "db", new InventoryAlertPreferences(7, 14), () => true);
                // A new form has not loaded the stored limits yet, as after a session change resets them.
                using (var form = new InventoryAlertsForm { AlertPreferenceSessionProvider = () => new InventoryAlertPreferenceSession("u", "s", "db", folder, () => true) })
                {
                    // The low-stock box gets 5 while the stored 7 is not yet loaded into the form.
                    form.Controls.Find("inventoryAlertsLowStock", true).Single().Text = "5";
                    var previous = SynchronizationContext.Current;
                    // The WinForms context makes the save's awaits resume on this thread, which
                    // PumpUntil drives; the old context is put back right after.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    var save = form.SaveAlertPreferencesAsync();
                    OffScreen.PumpUntil(() => save.IsCompleted, 20);
                    SynchronizationContext.SetSynchronizationContext(previous);
                    Assert.True(save.IsCompleted);
                    Assert.Null(save.Exception);
                }
                // Reading back gives the typed 5, not the stored 7.
                Assert.Equal(5, store.Load("u", "s", "db", () => true).LowStock);
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }
    }

    [Collection("Screens")]
    public class CurrencySettingsTests
    {
        [Fact]
        public void RefreshWithoutEditsLeavesTheSelectedSecondRowClean()
        {
            // The reader hands back a new table on every call, with the system currency first and
            // a second currency after it.
            Func<DataTable> read = () =>
            {
                var table = new DataTable();
                table.Columns.Add("الرقم", typeof(int)); table.Columns.Add("الدولة"); table.Columns.Add("العملة");
                table.Columns.Add("الرمز"); table.Columns.Add("الاختصار"); table.Columns.Add("عملة النظام", typeof(bool));
                table.Rows.Add(1, "اليمن", "الريال اليمني", "YER", "ر.ي", true);
                table.Rows.Add(2, "السعودية", "الريال السعودي", "SAR", "ر.س", false);
                return table;
            };
            // SessionContext is static, so the session opened here is cleared in finally even when
            // an assertion fails.
            SessionContext.Start("currency-refresh-test", "Manager", null);
            try
            {
                using (var form = new CurrencySettingsForm(false, true, read, () => new CurrencyInfo { CurrencyId = 1, CurrencyCode = "YER", IsSystemCurrency = true }, _ => { }, _ => { }, _ => { }, () => true))
                {
                    OffScreen.Show(form);
                    var grid = (DataGridView)OffScreen.Private(form, "gridCurrencies");
                    // Selecting the second row fills the edit fields from it.
                    grid.CurrentCell = grid.Rows[1].Cells["الدولة"];
                    // Freshly filled fields count as no draft.
                    Assert.False(form.HasUnsavedCurrencyDraft());
                    // The reload passes through the first row before the second row's fields are restored.
                    OffScreen.Call(form, "RefreshCurrencies");
                    // After the reload the fields show the second row again and still count as
                    // unchanged.
                    Assert.Equal("السعودية", ((Control)OffScreen.Private(form, "txtCountry")).Text);
                    Assert.False(form.HasUnsavedCurrencyDraft());
                }
            }
            finally { SessionContext.Clear(); }
        }
    }

    [Collection("Screens")]
    public class JournalEntryTests
    {
        [Fact]
        public void DeletingAfterSortingRemovesTheSelectedLine()
        {
            // The preview editor holds two lines, accounts 1000 then 2000, and needs no database.
            using (var form = new JournalEntriesForm("t", "Manual", true))
            {
                OffScreen.Show(form);
                var grid = (DataGridView)OffScreen.Private(form, "linesGrid");
                // Sorted descending, the grid's first row is the table's second line.
                grid.Sort(grid.Columns["رقم الحساب"], ListSortDirection.Descending);
                grid.CurrentCell = grid.Rows[0].Cells["رقم الحساب"];
                OffScreen.Call(form, "RemoveSelectedLine");
                var lines = (DataTable)OffScreen.Private(form, "lines");
                // The remaining line is 1000, so the removal followed the sorted row to its table
                // line rather than taking table row 0.
                Assert.Equal("1000", lines.Rows.Cast<DataRow>().Single()["رقم الحساب"]);
            }
        }
    }

    [Collection("Screens")]
    public class InvoiceImportScreenTests
    {
        [Fact]
        public void OpeningAfterSortingShowsTheSelectedInvoice()
        {
            // The preview form reads no file or database; two invoices replace its one sample.
            using (var form = new InvoiceImportDraftForm(true))
            {
                // Each row is a one-line sale for the given id.
                Func<string, InvoiceImportRow> row = id => new InvoiceImportRow { SourceInvoiceId = id, LineNumber = 1, Kind = ImportedInvoiceKind.Sale, InvoiceDate = new DateTime(2026, 9, 29), PartyName = "P", CurrencyCode = "YER", MedicineName = "M", Quantity = 1m };
                // The private candidates field is set to two validated invoices before the form is
                // shown.
                typeof(InvoiceImportDraftForm).GetField("candidates", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(form, InvoiceImportValidation.Validate(InvoiceImportMode.ImportAndApprove, "Legacy", new[] { row("INV-001"), row("INV-002") }));
                OffScreen.Show(form);
                OffScreen.Call(form, "ShowNew");
                var grid = (DataGridView)OffScreen.Private(form, "grid");
                // Sorted descending, the grid's first row is the second candidate.
                grid.Sort(grid.Columns["SourceId"], ListSortDirection.Descending);
                // Selecting the first sorted row picks INV-002.
                grid.Rows[0].Selected = true;
                OffScreen.Call(form, "OpenCandidate");
                // The metadata panel names the opened invoice.
                Assert.Contains("INV-002", ((Control)OffScreen.Private(form, "metadata")).Text);
            }
        }
    }

    [Collection("Screens")]
    public class ScreenChromeTests
    {
        [Fact]
        public void ApplyingTheThemeAgainKeepsOneCatalogSubtitle()
        {
            // AccountingHomeForm's catalog entry names no subtitle label, so the catalog makes its own.
            SessionContext.Start("chrome", "Manager", null);
            try
            {
                using (var form = new AccountingHomeForm())
                {
                    // The constructor applies the theme once; a theme switch applies it again.
                    UiTheme.Apply(form);
                    UiTheme.Apply(form);
                    // After the constructor's pass and two more there is exactly one subtitle
                    // control, so a repeated pass reuses it instead of adding another.
                    Assert.Single(form.Controls.Find("screenChromeSubtitle", true));
                }
            }
            finally { SessionContext.Clear(); }
        }
    }

    [Collection("Screens")]
    public class SolrorioInsightsTests
    {
        private sealed class Catalog : IItemCatalogReadService
        {
            /// <summary>
            /// One branch is the only catalog answer; every other member throws, so an unexpected
            /// call surfaces as a failed load.
            /// </summary>
            public Task<IReadOnlyList<ItemCatalogBranch>> ListBranchesAsync(OperationActor a, CancellationToken t) => Task.FromResult<IReadOnlyList<ItemCatalogBranch>>(new[] { new ItemCatalogBranch(1, "Main", "R1", 2, true, true) });
            public Task<IReadOnlyList<ItemCatalogGroup>> ListGroupsAsync(int b, OperationActor a, CancellationToken t) => throw new NotSupportedException();
            public Task<IReadOnlyList<ItemCatalogUnit>> ListUnitsAsync(int b, OperationActor a, CancellationToken t) => throw new NotSupportedException();
            public Task<ItemCatalogItem> FindByKeyAsync(ItemCatalogKey k, OperationActor a, CancellationToken t) => throw new NotSupportedException();
            public Task<ItemCatalogItem> FindByBarcodeAsync(int b, string c, OperationActor a, CancellationToken t) => throw new NotSupportedException();
            public Task<IReadOnlyList<ItemCatalogItem>> SearchAsync(ItemCatalogSearchRequest r, OperationActor a, CancellationToken t) => throw new NotSupportedException();
            public Task<int> CountAsync(ItemCatalogSearchRequest r, OperationActor a, CancellationToken t) => throw new NotSupportedException();
        }

        private sealed class Insights : IInventoryInsightReadService
        {
            /// <summary>
            /// An empty low-stock list lets the first load finish at once.
            /// </summary>
            public Task<IReadOnlyList<LowStockItem>> ListLowStockAsync(LowStockRequest r, OperationActor a, CancellationToken t) => Task.FromResult<IReadOnlyList<LowStockItem>>(new LowStockItem[0]);
            public Task<IReadOnlyList<NearExpiryItem>> ListNearExpiryAsync(NearExpiryRequest r, OperationActor a, CancellationToken t) => throw new NotSupportedException();
            public Task<InventoryValueSummary> ReadValueAsync(int b, OperationActor a, CancellationToken t) => throw new NotSupportedException();
        }

        private sealed class Invoices : IInvoiceHistoryReadService
        {
            /// <summary>
            /// Records each id passed to ListLinesAsync, in call order.
            /// </summary>
            public readonly List<long> LinesRead = new List<long>();
            /// <summary>
            /// Two history entries, the first carrying 900 as its second value.
            /// </summary>
            public Task<IReadOnlyList<InvoiceHistoryEntry>> SearchAsync(InvoiceHistoryQuery q, OperationActor a, CancellationToken t) => Task.FromResult<IReadOnlyList<InvoiceHistoryEntry>>(new[]
            {
                new InvoiceHistoryEntry(5, 900, 2, new DateTime(2026, 11, 1), false, 120.50, 100, 20.5, 7, "C", 2, "02"),
                new InvoiceHistoryEntry(6, 901, 2, new DateTime(2026, 10, 31), true, 300, 300, 0, null, null, 1, "01")
            });
            public Task<IReadOnlyList<InvoiceHistoryLine>> ListLinesAsync(long procId, int b, OperationActor a, CancellationToken t)
            {
                LinesRead.Add(procId);
                // Every request answers with a single line.
                return Task.FromResult<IReadOnlyList<InvoiceHistoryLine>>(new[] { new InvoiceHistoryLine(11, "S", "Item", "BC-1", 2, 12.50, 9, null, null) });
            }
        }

        [Fact]
        public void InvoiceModeReadsTheCurrentInvoiceLinesWhenTheLoadEnds()
        {
            var invoices = new Invoices();
            var previous = SynchronizationContext.Current;
            // As in the alerts test, awaits resume on this thread while PumpUntil drives it, and
            // the old context comes back in finally.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var form = new SolrorioInsightsForm(new Catalog(), new Insights(), invoices, PharmacyManagement.Infrastructure.SqlServer.DatabaseCatalogKind.SolrorioLite, false, false))
                {
                    // Shown starts the first load (low stock); the mode switch then reloads as invoices.
                    OffScreen.Show(form);
                    // Waits for the first load to finish before the mode changes.
                    OffScreen.PumpUntil(() => !form.IsBusy, 20);
                    ((ComboBox)OffScreen.Private(form, "modeCombo")).SelectedIndex = 3;
                    // The rows' selection changes come while the load is busy and are ignored, so only
                    // the load's end can read the lines of the current (first) invoice.
                    OffScreen.PumpUntil(() => invoices.LinesRead.Count > 0, 5);
                    // Lines were read once, for 900, the second value of the first entry.
                    Assert.Equal(new long[] { 900 }, invoices.LinesRead);
                    // That single line fills the line grid.
                    Assert.Equal(1, ((DataGridView)OffScreen.Private(form, "lineGrid")).Rows.Count);
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }
    }

    /// <summary>
    /// Each test starts the built program as a separate process and judges it only by exit code and
    /// console text.
    /// </summary>
    public class ProgramStartTests
    {
        internal static string Run(string arguments, out int exitCode)
        {
            // Climbs from the test's output folder to the folder that holds Program.sln.
            string directory = AppContext.BaseDirectory;
            while (directory != null && !File.Exists(Path.Combine(directory, "Program.sln"))) directory = Path.GetDirectoryName(directory);
            // The test's own build configuration decides which program build runs.
            string configuration = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
            string exe = Path.Combine(directory, "telvitia", "bin", configuration, "net48", "telvitia.exe");
            // On Unix the program runs under mono, with its path as mono's first argument.
            bool mono = Environment.OSVersion.Platform == PlatformID.Unix;
            var info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (var process = Process.Start(info))
            {
                // Both streams are read asynchronously before waiting, so a full output pipe
                // cannot stall the child while the test waits for it to exit.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // A check that hangs is stopped rather than left running after the test.
                if (!process.WaitForExit(120000)) { process.Kill(); process.WaitForExit(); }
                // -1 marks a process that still has not exited.
                exitCode = process.HasExited ? process.ExitCode : -1;
                // Output and error text come back joined, to serve as the assertion message.
                return output.Result + error.Result;
            }
        }

        // The program's own in-memory self-checks (no SQL Server), one or two per job, run from its start.
        [Theory]
        [InlineData("--verify-sales-idempotency")]
        [InlineData("--verify-billing-currency-snapshot")]
        [InlineData("--verify-purchase-barcode-async")]
        [InlineData("--verify-customer-write-recovery")]
        [InlineData("--verify-inventory-report-output-states")]
        [InlineData("--verify-accounting-reports-session")]
        [InlineData("--verify-ledger-presentation")]
        [InlineData("--verify-voucher-status-session")]
        [InlineData("--verify-voucher-editors-recovery")]
        [InlineData("--verify-operational-reports")]
        [InlineData("--verify-excel-workbook")]
        [InlineData("--verify-review-fixes-security")]
        [InlineData("--verify-login-directory")]
        [InlineData("--verify-data-file-connection")]
        [InlineData("--verify-device-settings")]
        [InlineData("--verify-solrorio-catalog")]
        [InlineData("--verify-invoice-history-filter")]
        [InlineData("--verify-pharmacy-profile-followup")]
        [InlineData("--verify-inventory-stock-async")]
        [InlineData("--verify-stock-session-notification")]
        // Screens laid out and typed into on a sized window (the managed fallbacks where Mono lacks user32/gdi32).
        [InlineData("--verify-billing-layout")]
        [InlineData("--verify-tax-layout")]
        [InlineData("--verify-home-module-cards")]
        [InlineData("--verify-inventory-operation-frames")]
        [InlineData("--verify-voucher-balance-async")]
        [InlineData("--verify-general-ledger-async")]
        [InlineData("--verify-pdf-output-presentation")]
        public void SelfCheckPasses(string check)
        {
            string output = Run(check, out int exitCode);
            // The program's text becomes the failure message, so a failing check shows its own
            // report.
            Assert.True(exitCode == 0, output);
        }

        // The program's layout checks, one of 155 groups at a time: the Excel transfer body, Home's alert
        // details, the voucher date bounds, the language status name, the inventory notes box, a restored
        // inventory post's attempt identity, the owner-drawn template select, the employee grid.
        [Theory]
        [InlineData(17)]
        [InlineData(30)]
        [InlineData(82)]
        [InlineData(93)]
        [InlineData(107)]
        [InlineData(108)]
        [InlineData(138)]
        [InlineData(154)]
        public void LayoutCheckGroupPasses(int group)
        {
            // The arguments name one group and the total count of 155 groups.
            string output = Run("--verify-responsive-layout-group " + group + " 155", out int exitCode);
            Assert.True(exitCode == 0, output);
        }

        // The preview writers lay out each screen and save it as a picture into the folder they are given.
        [Theory]
        [InlineData("--verify-period-previews")]
        [InlineData("--render-receipt-caption-previews")]
        public void PreviewWriterSavesItsScreens(string writer)
        {
            string folder = Path.Combine(Path.GetTempPath(), "telvitia-previews-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The folder is quoted in case the temp path holds spaces, and the writer takes it
                // as its target.
                string output = Run(writer + " \"" + folder + "\"", out int exitCode);
                Assert.True(exitCode == 0, output);
                // At least one PNG must appear anywhere under the folder.
                Assert.NotEmpty(Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories));
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AutomationSwitchesAnswerOnTheConsole()
        {
            // An unknown switch ends with exit code 1 and the usage message on the console.
            string output = Run("--verify-no-such-check", out int exitCode);
            Assert.Equal(1, exitCode);
            Assert.Contains("Unsupported automation command or invalid arguments.", output);
            // Reporting the runtime connection succeeds and names the default database.
            output = Run("--report-runtime-connection", out exitCode);
            Assert.Equal(0, exitCode);
            Assert.Contains("Database=PharmacyManagementDb", output);
        }

        [Fact]
        public void QaChecksRefuseADatabaseThatIsNotQa()
        {
            // The default database on "." is not a QA database, so the check stops with exit code
            // 1 and a safe-failure message.
            string output = Run("--verify-qa-core-schema-readonly . PharmacyManagementDb", out int exitCode);
            Assert.Equal(1, exitCode);
            Assert.Contains("Command failed safely", output);
        }
    }
}
