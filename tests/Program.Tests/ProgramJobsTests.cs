// The desktop program's jobs that run without SQL Server, through its own classes as Program joins them.
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
            Assert.Equal(AuthenticationStatus.InvalidCredentials, result.Status);
            Assert.Equal(string.Empty, result.EmployeeId);
        }
    }

    public class ConnectionSettingsTests
    {
        [Fact]
        public void SettingsConnectionsAreEncryptedAndTrustOnlyLocalServers()
        {
            var local = new SqlConnectionStringBuilder(Database.BuildSettingsConnectionString(".", "PharmacyManagementDb", true));
            Assert.True(local.Encrypt);
            Assert.True(local.TrustServerCertificate);
            Assert.Equal(15, local.ConnectTimeout);
            var remote = new SqlConnectionStringBuilder(Database.BuildSettingsConnectionString("sql.example.test", "PharmacyManagementDb", true));
            Assert.False(remote.TrustServerCertificate);
            Assert.ThrowsAny<Exception>(() => Database.BuildSettingsConnectionString(".", " Master ", true));
        }
    }

    public class PermissionTests
    {
        [Fact]
        public void RolesOpenTheirOwnScreensAndOverridesDecideTheRest()
        {
            Assert.True(PermissionService.ResolveScreenAccess("Cashier", AppPermission.Sales, null));
            Assert.False(PermissionService.ResolveScreenAccess("Cashier", AppPermission.Accounting, null));
            Assert.True(PermissionService.ResolveScreenAccess("محاسب", AppPermission.Accounting, null));
            Assert.True(PermissionService.ResolveScreenAccess("Cashier", AppPermission.Accounting, true));
            Assert.False(PermissionService.ResolveScreenAccess("Cashier", AppPermission.Sales, false));
            // Employees and settings stay with managers whatever an override says.
            Assert.False(PermissionService.ResolveScreenAccess("Accountant", AppPermission.Settings, true));
            Assert.True(PermissionService.ResolveScreenAccess("مدير", AppPermission.Settings, false));
            Assert.False(PermissionService.ResolveScreenAccess("Visitor", AppPermission.ViewDashboard, true));
        }
    }

    public class ReportTests
    {
        [Fact]
        public void SellingRankingsKeepTheirFixedWindow()
        {
            var request = OperationalReportCatalog.CreateRequest("FastSelling30Days", new DateTime(2020, 1, 1), new DateTime(2020, 1, 2), "");
            Assert.Equal(OperationalReportKind.FastSelling30Days, request.Kind);
            Assert.Equal(DateTime.Today.AddDays(-29), request.FromDate);
            Assert.Throws<InvalidOperationException>(() => OperationalReportCatalog.CreateRequest("Employees", DateTime.Today, DateTime.Today, ""));
        }

        [Fact]
        public void CsvCellsAreQuotedAndFormulasDisarmed()
        {
            Assert.Equal("\"'=SUM(A1:A2)\"", ReportCsvWriter.Cell("=SUM(A1:A2)"));
            Assert.Equal("\"-5\"", ReportCsvWriter.Cell(-5));
            Assert.Equal("\"a \"\"b\"\"\"", ReportCsvWriter.Cell("a \"b\""));
            Assert.Equal("\"2026-01-02\"", ReportCsvWriter.Cell(new DateTime(2026, 1, 2)));
        }
    }

    public class EmployeePasswordTests
    {
        [Fact]
        public void StoredPasswordsVerifyAndOldFormsAskForAnUpgrade()
        {
            string stored = PasswordSecurity.HashPassword("Secret-123");
            Assert.True(PasswordSecurity.VerifyPassword("Secret-123", stored, out bool upgrade));
            Assert.False(upgrade);
            Assert.False(PasswordSecurity.VerifyPassword("secret-123", stored, out _));
            Assert.True(PasswordSecurity.VerifyPassword("old", "old", out upgrade));
            Assert.True(upgrade);
            Assert.Throws<ArgumentException>(() => PasswordSecurity.HashPassword("short"));
        }
    }

    public class HomeModulesTests
    {
        [Fact]
        public void BasicModeShowsTheDailyModulesInOrder()
        {
            Assert.Equal(new[] { "Sales", "Purchases", "Dashboard", "Inventory", "Medicines" }, HomeWorkspaceModuleCatalog.BasicIds());
            Assert.Equal(9, HomeWorkspaceModuleCatalog.AllIds().Length);
        }
    }

    public class InventoryPostTests
    {
        [Fact]
        public void MovementsNeedAPositiveQuantityWhileLevelsMayBeZero()
        {
            Assert.NotNull(InventoryPostService.PrepareRequest(new InventoryPostRequest(InventoryPostKind.Adjustment, "ADJ-1", "Panadol", 0, null, "count")));
            Assert.Throws<InvalidOperationException>(() => InventoryPostService.PrepareRequest(new InventoryPostRequest(InventoryPostKind.Receipt, "REC-1", "Panadol", 0, 1m, "")));
            Assert.Throws<InvalidOperationException>(() => InventoryPostService.PrepareRequest(new InventoryPostRequest(InventoryPostKind.OpeningStock, "OPN-1", "Panadol", -1, null, "")));
        }
    }

    public class ProgramStartTests
    {
        internal static string Run(string arguments, out int exitCode)
        {
            string directory = AppContext.BaseDirectory;
            while (directory != null && !File.Exists(Path.Combine(directory, "Program.sln"))) directory = Path.GetDirectoryName(directory);
            string configuration = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
            string exe = Path.Combine(directory, "005_telvitia", "bin", configuration, "net48", "telvitia.exe");
            bool mono = Environment.OSVersion.Platform == PlatformID.Unix;
            var info = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // A check that hangs is stopped rather than left running after the test.
                if (!process.WaitForExit(120000)) { process.Kill(); process.WaitForExit(); }
                exitCode = process.HasExited ? process.ExitCode : -1;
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
                string output = Run(writer + " \"" + folder + "\"", out int exitCode);
                Assert.True(exitCode == 0, output);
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
            string output = Run("--verify-no-such-check", out int exitCode);
            Assert.Equal(1, exitCode);
            Assert.Contains("Unsupported automation command or invalid arguments.", output);
            output = Run("--report-runtime-connection", out exitCode);
            Assert.Equal(0, exitCode);
            Assert.Contains("Database=PharmacyManagementDb", output);
        }

        [Fact]
        public void QaChecksRefuseADatabaseThatIsNotQa()
        {
            string output = Run("--verify-qa-core-schema-readonly . PharmacyManagementDb", out int exitCode);
            Assert.Equal(1, exitCode);
            Assert.Contains("Command failed safely", output);
        }
    }
}
