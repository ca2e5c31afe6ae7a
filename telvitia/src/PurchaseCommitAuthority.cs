/*
 * Holds four internal helpers for the pharmacy application. The first re-checks, inside the
 * caller's SQL transaction, that the employee who owns a purchase attempt is unchanged and still
 * allowed to use purchases (and to post, when asked), holding locks so the checked rows cannot
 * change before commit. The second appends slow timings to a temp log, and the third finds the
 * posted reference of an already-imported invoice by its normalized source identity. The fourth is
 * a self-test harness: a parent run launches this executable once per preview screen, and each
 * child shows its form off-screen, applies the English presentation pass, captures a screenshot
 * and scans the control tree for Arabic text in visible interactive chrome.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Domain;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
namespace telvitia
{
    /// <summary>
    /// Authorizes a purchase commit against the database state seen by the caller's own
    /// transaction, not against the cached session alone.
    /// </summary>
    internal static class PurchaseCommitAuthority
    {
        /// <summary>
        /// Returns normally when authorized and throws otherwise, so a caller must call it before
        /// writing and let a throw roll the transaction back. With posting false only screen access
        /// is required; with posting true the PostPurchaseInvoice permission is required as well.
        /// </summary>
        internal static void Acquire(SqlConnection connection, SqlTransaction transaction, PurchaseWriteIntent intent, bool posting)
        {
            // Any of the three being null throws an ArgumentNullException with no parameter name.
            if (connection == null || transaction == null || intent == null) throw new ArgumentNullException();
            var actor = intent.Owner;
            // HOLDLOCK keeps shared range locks on this employee row until the caller's
            // transaction ends, so a concurrent rename, role change or password change waits
            // rather than slipping in between this check and the commit.
            using (var lockCmd = new SqlCommand(
                "SELECT EmpName,EmpRole,EmpPassword FROM dbo.EmployeeTb1 WITH(HOLDLOCK) WHERE EmpId=@Id;",
                connection, transaction))
            {
                lockCmd.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = intent.OwnerEmployeeId;
                using (var r = lockCmd.ExecuteReader())
                {
                    // No row means the owner's account no longer exists under this id; this is
                    // treated like any other identity change.
                    if (!r.Read()) throw new UnauthorizedAccessException("تغير حساب صاحب محاولة الشراء أو دوره؛ أعد تسجيل الدخول قبل المتابعة.");
                    var name = Convert.ToString(r[0]);
                    var role = Convert.ToString(r[1]);
                    var stored = Convert.ToString(r[2]);
                    // A second row for the same id is read before the reader closes and counts as
                    // a mismatch, so an ambiguous account never authorizes.
                    bool duplicate = r.Read();
                    // Names match after trimming and ignoring case, e.g. " clerk1 " and "CLERK1"
                    // are equal; roles match when EmployeeRoles.GetKind maps both strings to the
                    // same kind, not by exact text.
                    if (!string.Equals(name.Trim(), actor.UserName.Trim(), StringComparison.OrdinalIgnoreCase)
                        || EmployeeRoles.GetKind(role) != EmployeeRoles.GetKind(actor.UserRole) || duplicate)
                        throw new UnauthorizedAccessException("تغير حساب صاحب محاولة الشراء أو دوره؛ أعد تسجيل الدخول قبل المتابعة.");
                    // Only a verified session has a stamp to compare. The stamp is recomputed from
                    // the locked row's id, name, stored password value and role, so a change to
                    // any of them since login makes it differ and the commit is refused.
                    if (SessionContext.IsVerifiedSession)
                    {
                        var stamp = EmployeeSecurityStamp.Compute(intent.OwnerEmployeeId, name, stored, role);
                        if (!EmployeeSecurityStamp.Matches(SessionContext.CurrentSecurityStamp, stamp))
                            throw new UnauthorizedAccessException("تغيرت بيانات أمان حساب الشراء؛ أعد تسجيل الدخول قبل المتابعة.");
                    }
                }
            }
            // Manager roles skip the per-operation lookup below; the identity and stamp checks
            // above still apply to them.
            if (PermissionService.IsManagerRole(actor.UserRole)) return;
            // Keys are compared case-insensitively, so "Screen.Purchases" and "screen.purchases"
            // are the same operation.
            var permissions = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // If the permissions table is missing, THROW raises error 51121 as a SqlException, so
            // an absent schema is never read as "no overrides". The rows are also range-locked
            // until the transaction ends.
            using (var cmd = new SqlCommand(
                "IF OBJECT_ID(N'dbo.EmployeeOperationPermissionsTb',N'U') IS NULL\nTHROW 51121,N'مخطط الصلاحيات غير متاح للتحقق من اعتماد الشراء.',1;\nSELECT OperationName,IsAllowed FROM dbo.EmployeeOperationPermissionsTb WITH(HOLDLOCK) WHERE EmpId=@Id;",
                connection, transaction))
            {
                cmd.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = intent.OwnerEmployeeId;
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var key = r.GetString(0);
                        // Two rows for one operation, including rows that differ only by case,
                        // abort the commit instead of letting one value win.
                        if (permissions.ContainsKey(key)) throw new InvalidOperationException("سجل الصلاحيات غير متسق؛ لم تُعتمد فاتورة الشراء.");
                        permissions.Add(key, r.GetBoolean(1));
                    }
            }

            var actorRole = actor.UserRole;
            // A stored screen row is passed as a bool?; with no row null is passed and
            // ResolveScreenAccess decides from the role.
            bool screenAvailable = PermissionService.ResolveScreenAccess(actorRole, AppPermission.Purchases, permissions.TryGetValue("Screen.Purchases", out bool s) ? (bool?)s : null);
            // An explicit PostPurchaseInvoice row overrides the role; only when it is absent does
            // the role default apply.
            bool posted = permissions.TryGetValue(AppOperation.PostPurchaseInvoice.ToString(), out bool p) ? p : PermissionService.GetRoleDefault(actor.UserRole, AppOperation.PostPurchaseInvoice);
            // && binds tighter than ||, so this reads as !screen || (posting && !posted). Example:
            // screen allowed, posting false, posted false → passes; screen allowed, posting true,
            // posted false → throws.
            if (!screenAvailable || posting && !posted)
                throw new UnauthorizedAccessException("تغيرت صلاحية الشراء؛ لم تُعتمد فاتورة جديدة. تحقق من المحاولة المحفوظة بالصلاحية المناسبة.");
        }
    }

    /// <summary>
    /// Appends slow-operation timings to a tab-separated file in the temp folder.
    /// </summary>
    internal static class PerfTrace
    {
        /// <summary>
        /// Serializes appends from concurrent threads in this process so lines do not interleave.
        /// </summary>
        private static readonly object Gate = new object();
        internal static string FilePath { get { return Path.Combine(Path.GetTempPath(), "pharmacy-perf.log"); } }
        /// <summary>
        /// Logging is on unless the variable is exactly "0"; an unset variable or values such as
        /// "false" leave it enabled.
        /// </summary>
        internal static bool Enabled { get { return !string.Equals(Environment.GetEnvironmentVariable("PHARMACY_PERF"), "0", StringComparison.Ordinal); } }
        internal static void Log(string area, string detail, double milliseconds)
        {
            // Timings under 15 ms are dropped: 14.9 is not written, 15.0 is.
            if (!Enabled || milliseconds < 15) return;
            // Writes local time with milliseconds, area, detail and the duration to one decimal
            // with invariant culture, e.g. 23.46 → "23.5 ms", ending in "\n". Every exception is
            // swallowed, so logging can never fail the operation being timed.
            try { lock (Gate) File.AppendAllText(FilePath, string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3:F1} ms\n", DateTime.Now, area, detail, milliseconds)); }
            catch { }
        }
    }

    /// <summary>
    /// Answers whether an invoice from an external source was already imported and under which
    /// posted reference.
    /// </summary>
    internal sealed class SqlImportedInvoiceLookup : IImportedInvoiceLookup
    {
        public ImportedInvoiceLookupResult Find(string kind, string sourceSystem, string sourceInvoiceId)
        {
            string normalizedSystem, normalizedId;
            // An identity that does not normalize, or a kind other than exactly "Sale" or
            // "Purchase" (case-sensitive), returns null without touching the database.
            if (!InvoiceImportSourceIdentity.TryNormalize(sourceSystem, sourceInvoiceId, out normalizedSystem, out normalizedId)
                || kind != "Sale" && kind != "Purchase") return null;
            // Opens its own connection per call, so the lookup is not part of any caller's
            // transaction.
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(
                "SELECT TOP(1) PostedReference FROM dbo.ImportedInvoiceSourceTb\nWHERE SourceSystem=@System AND InvoiceKind=@Kind AND SourceInvoiceId=@SourceId;", connection))
            {
                command.Parameters.Add("@System", SqlDbType.NVarChar, 100).Value = normalizedSystem;
                // The length of 8 exactly fits "Purchase".
                command.Parameters.Add("@Kind", SqlDbType.NVarChar, 8).Value = kind;
                command.Parameters.Add("@SourceId", SqlDbType.NVarChar, 100).Value = normalizedId;
                connection.Open();
                var value = command.ExecuteScalar();
                // ExecuteScalar yields null when no row matches and DBNull when the stored
                // reference is NULL; both mean not found.
                if (value == null || value == DBNull.Value) return null;
                var postedReference = Convert.ToString(value);
                // A reference that is empty or only whitespace also counts as not found.
                return string.IsNullOrWhiteSpace(postedReference) ? null : new ImportedInvoiceLookupResult { PostedReference = postedReference };
            }
        }
    }

    /// <summary>
    /// The parent side runs RunAll, which starts this executable once per index with
    /// "--verify-live-accessibility-screen"; the child side runs RunSingle for that index.
    /// </summary>
    internal static class LiveAccessibilitySelfTests
    {
        /// <summary>
        /// Indices 0 to 11 must each have a case in ScreenName and CreateScreen; an index without
        /// one gets the name "Unknown" and a child that throws ArgumentOutOfRangeException.
        /// </summary>
        private const int ScreenCount = 12;

        /// <summary>
        /// Constructs every preview screen in the live process, pumps the message loop,
        /// applies the English presentation pass and walks the resulting control tree,
        /// asserting that no Arabic text survives in the visible interactive chrome.
        /// </summary>
        /// <remarks>
        /// Each screen runs in its own child process, so a crash in one screen is reported
        /// for that screen without stopping the rest of the enumeration.
        /// </remarks>
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        // Mono's user32 has no PrintWindow; there the form draws itself into the bitmap instead.
        private static readonly bool NativePrint = NativeEntryPoint.Exists(typeof(LiveAccessibilitySelfTests), nameof(PrintWindow));

        /// <summary>
        /// Creates a timestamped run folder, runs each screen's child in turn, writes summary.tsv,
        /// then throws one exception listing every failed screen, or prints a pass line when none
        /// failed.
        /// </summary>
        internal static void RunAll()
        {
            // Setting the output encoding can throw when no console is attached; the run continues
            // with the default encoding.
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            // The folder name carries the UTC time to the second, so two runs in the same second
            // share a folder.
            var runDirectory = Path.Combine(FindRepositoryRoot(), "artifacts",
                "live-accessibility-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(runDirectory);
            var rows = new StringBuilder();
            // Pass rows put the child's whole stdout line in the controls column and leave chrome
            // empty; fail and timeout rows leave the counts empty.
            rows.AppendLine("screen\tresult\tcontrols\tchrome\tarabicChrome\tscreenshot");
            var failures = new List<string>();
            var passed = 0;
            var screenshots = 0;
            var executable = Application.ExecutablePath;
            for (var i = 0; i < ScreenCount; i++)
            {
                var name = ScreenName(i);
                // Index 0 gives "01-Billing"; the child uses this prefix for the .png and
                // .tree.txt file names.
                var prefix = (i + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "-" + name;
                var start = new ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = new UTF8Encoding(false),
                    StandardErrorEncoding = new UTF8Encoding(false),
                    CreateNoWindow = true
                };
                // The child receives the index, the run folder and the prefix, with the folder and
                // prefix in double quotes so paths containing spaces stay one argument.
                start.Arguments = "--verify-live-accessibility-screen " + i.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " \"" + runDirectory + "\" \"" + prefix + "\"";
                string output;
                string error;
                int exitCode;
                using (var process = Process.Start(start))
                {
                    // Each child gets 180000 ms. On timeout it is killed, a Kill failure is
                    // ignored because the process may already have exited, and the loop moves on
                    // to the next screen.
                    if (!process.WaitForExit(180000))
                    {
                        try { process.Kill(); } catch { }
                        failures.Add(name + ": screen did not finish within 180s");
                        rows.AppendLine(string.Join("\t", new[] { name, "timeout", "", "", "", "" }));
                        Console.Error.WriteLine("LIVE_A11Y_ASSERT: " + name + ": timed out");
                        continue;
                    }
                    // Output is read only after the child has exited.
                    output = process.StandardOutput.ReadToEnd();
                    error = process.StandardError.ReadToEnd();
                    exitCode = process.ExitCode;
                }
                // The screenshot is counted whatever the exit code; the child saves a .png only
                // when the capture held real content.
                var screenshotState = File.Exists(Path.Combine(runDirectory, prefix + ".png")) ? "ok" : "missing";
                if (screenshotState == "ok")
                {
                    screenshots++;
                }
                // Exit code 0 means the child's assertions all passed; its stdout then holds its
                // own PASS line.
                if (exitCode == 0)
                {
                    passed++;
                    rows.AppendLine(string.Join("\t", new[] { name, "pass", output.Trim(), "", "0", screenshotState }));
                    Console.WriteLine(output.Trim());
                    continue;
                }
                // Two Windows crash codes get readable labels; any other code is shown in decimal,
                // e.g. "exit 1".
                var reason = exitCode == unchecked((int)0xc00000fd)
                    ? "stack overflow (CRASH_STACK_OVERFLOW)"
                    : exitCode == unchecked((int)0xc0000005)
                        ? "access violation (CRASH_ACCESS_VIOLATION)"
                        : "exit " + exitCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Stderr comes before stdout, newlines become spaces so the message stays on one
                // line, and the text is capped at 600 characters.
                var detail = (error + " " + output).Trim().Replace(Environment.NewLine, " ");
                if (detail.Length > 600)
                {
                    detail = detail.Substring(0, 600);
                }
                failures.Add(name + ": " + reason + (detail.Length > 0 ? " :: " + detail : string.Empty));
                rows.AppendLine(string.Join("\t", new[] { name, "fail:" + exitCode.ToString(System.Globalization.CultureInfo.InvariantCulture), "", "", "", screenshotState }));
                Console.Error.WriteLine("LIVE_A11Y_ASSERT: " + name + ": " + reason + " " + detail);
            }
            // The summary is written with a byte-order mark, and it is written before the failure
            // exception, so it exists for failed runs too.
            var summaryPath = Path.Combine(runDirectory, "summary.tsv");
            File.WriteAllText(summaryPath, rows.ToString(), new UTF8Encoding(true));
            if (failures.Count > 0)
            {
                // All failures go into one message joined by " || ", e.g. "live accessibility
                // failed for 2 of 12 screen(s): …".
                throw new InvalidOperationException(
                    "live accessibility failed for " + failures.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " of " + ScreenCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " screen(s): " + string.Join(" || ", failures));
            }
            Console.WriteLine("PASS live accessibility: " + passed.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "/" + ScreenCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " English preview screens; "
                + "arabic chrome=0; screenshots=" + screenshots.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "; dir=" + runDirectory + "; per-screen child process, no SQL, no printing.");
        }

        /// <summary>
        /// Runs in the child process. The order matters: the form is shown and pumped, switched to
        /// English, captured, then scanned, and the tree dump is written before any assertion, so
        /// it is available when one fails. Any failed assertion throws.
        /// </summary>
        internal static void RunSingle(int index, string directory, string prefix)
        {
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            if (index < 0 || index >= ScreenCount)
                throw new ArgumentOutOfRangeException("index");
            var name = ScreenName(index);
            Directory.CreateDirectory(directory);
            using (var form = CreateScreen(index))
            {
                Prepare(form);
                ApplyEnglish(form);
                var screenshotPath = Path.Combine(directory, prefix + ".png");
                var captured = Capture(form, screenshotPath);
                var scan = Scan(form);
                File.WriteAllText(Path.Combine(directory, prefix + ".tree.txt"), scan.Dump.ToString(), new UTF8Encoding(true));

                // These three checks stop a screen passing with nothing examined, e.g. a form that
                // builds no controls or hides all its chrome would otherwise show zero Arabic
                // chrome.
                if (scan.Controls == 0)
                    throw new InvalidOperationException("no controls were created");
                if (scan.Chrome == 0)
                    throw new InvalidOperationException("no interactive chrome controls were found");
                if (scan.VisibleChrome == 0)
                    throw new InvalidOperationException("no visible chrome was exposed; the check would be vacuous");
                if (scan.ArabicChrome.Count > 0)
                    throw new InvalidOperationException("arabic chrome survived the English pass: " + string.Join(" | ", scan.ArabicChrome));

                Console.WriteLine("PASS live accessibility " + name + ": controls=" + scan.Controls.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "; chrome=" + scan.Chrome.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "; named=" + scan.Named.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "; visible=" + scan.VisibleControls.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "; visibleChrome=" + scan.VisibleChrome.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "; arabicChrome=0; screenshot=" + (captured ? "ok" : "unavailable"));
            }
        }

        /// <summary>
        /// Gives each index a stable name used in prefixes, summary rows and messages; indices
        /// outside 0 to 11 return "Unknown".
        /// </summary>
        private static string ScreenName(int index)
        {
            switch (index)
            {
                case 0: return "Billing";
                case 1: return "Purchases";
                case 2: return "Medicine";
                case 3: return "Manufacturer";
                case 4: return "ChartOfAccounts";
                case 5: return "Voucher";
                case 6: return "ReceiptVoucher";
                case 7: return "AccountingPeriods";
                case 8: return "Customers";
                case 9: return "Login";
                case 10: return "ColumnLayoutDialog";
                case 11: return "TemplateNameDialog";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Builds the preview form for one index; any index outside 0 to 11 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "DisposableObjectsShouldBeDisposedRule", Justification = "Ownership is immediately transferred to the caller, whose using block owns the form through Dispose.")]
        private static Form CreateScreen(int index)
        {
            switch (index)
            {
                case 0: return new Billing(true, true, null, null, null, null);
                case 1: return new Purchases(true, true, null, null);
                case 2: return new Medicine(true, true, null, null, null, null);
                case 3: return new Manufacturer(true, true, null, true, null, null);
                case 4: return new ChartOfAccountsForm(true, true, null);
                case 5: return new VoucherForm("نقد", true, true);
                case 6: return new ReceiptVoucherForm("نقد", true);
                case 7: return new AccountingPeriodManagementForm(true);
                case 8: return new CustomerSupplierManagementForm(false, true, true, null);
                case 9: return new Login(false, true, true, null, true);
                case 10:
                    return new ReportColumnLayoutDialog(new DataGridViewColumn[0], true);
                case 11:
                    return new ReportTemplateNameDialog("تقرير تجريبي", true);
                default:
                    throw new ArgumentOutOfRangeException("index");
            }
        }

        /// <summary>
        /// The form is shown at -20000,-20000 so its window handle and layout are created without
        /// appearing on the desktop, and 250 ms of pumping lets load and show handlers run before
        /// the English pass.
        /// </summary>
        private static void Prepare(Form form)
        {
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-20000, -20000);
            form.Show();
            form.Visible = true;
            Pump(250);
        }

        /// <summary>
        /// Looks up an instance method named ApplyPresentation taking one bool, public or not, and
        /// calls it with true; forms without it skip that step. The catalog pass follows, then a
        /// layout refresh whose exceptions are ignored, then 150 ms of pumping so the changed texts
        /// are laid out before capture.
        /// </summary>
        private static void ApplyEnglish(Form form)
        {
            var hook = form.GetType().GetMethod("ApplyPresentation", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
            if (hook != null)
            {
                hook.Invoke(form, new object[] { true });
            }
            UiLanguageCatalog.Apply(form);
            try
            {
                CommerceWorkspaceTheme.RefreshLayout(form);
            }
            catch
            {
            }
            Pump(150);
        }

        /// <summary>
        /// Only screens 0 and 1 are handled. It loads two packing units into the form's private
        /// unit picker through reflection, then checks that the caption named for that screen is
        /// visible, reads "Package unit", shares the picker's parent and sits above it.
        /// </summary>
        private static void ApplyUnitFixture(Form form, int index)
        {
            if (index != 0 && index != 1)
                return;

            var fieldName = index == 0 ? "medicineUnitPicker" : "medicineUnitPicker";
            // Reflection reads a private instance field; a missing field or a value that is not a
            // Control throws.
            var pickerField = form.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            var picker = pickerField == null ? null : pickerField.GetValue(form) as Control;
            if (picker == null)
                throw new InvalidOperationException("The preview screen has no package-unit picker.");

            // Two packing lines, so the caption must be on screen rather than hidden.
            var method = picker.GetType().GetMethod("SetUnits", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
                throw new InvalidOperationException("The package-unit picker has no SetUnits.");
            // The list of two entries, "Box" and "Strip", is passed to SetUnits together with the
            // label "QA multi-unit".
            var units = (System.Collections.IList)Activator.CreateInstance(
                typeof(List<MedicineUnitSelection>));
            units.Add((MedicineUnitSelection)Activator.CreateInstance(
                typeof(MedicineUnitSelection), Guid.NewGuid(), 1L, "Box", 10,
                Decimal.One, 100M, 100M, "YER"));
            units.Add((MedicineUnitSelection)Activator.CreateInstance(
                typeof(MedicineUnitSelection), Guid.NewGuid(), 1L, "Strip", 1,
                Decimal.One, 12M, 12M, "YER"));
            method.Invoke(picker, new object[] { "QA multi-unit", units });
            Pump(300);

            // The caption is found by its name rather than by reading its text.
            var captionName = index == 0 ? "lblMedicineUnit" : "lblPurchaseMedicineUnit";
            Label caption = null;
            foreach (Control candidate in AllControls(form))
            {
                var asLabel = candidate as Label;
                if (asLabel != null && asLabel.Name == captionName &&
                    asLabel.Parent == picker.Parent)
                {
                    caption = asLabel;
                    break;
                }
            }
            if (caption == null)
                throw new InvalidOperationException("The package-unit caption was not created.");
            if (!picker.Visible || !caption.Visible)
                throw new InvalidOperationException("The package-unit picker or caption stayed hidden with units loaded.");
            if (caption.Text != "Package unit")
                throw new InvalidOperationException("The package-unit caption is not English: " + caption.Text);
            if (caption.Parent != picker.Parent)
                throw new InvalidOperationException("The package-unit caption and picker do not share a container.");
            // A caption whose bottom equals the picker's top touches it and is accepted; only a
            // larger bottom counts as overlap.
            if (caption.Bottom > picker.Top)
                throw new InvalidOperationException("The package-unit caption overlaps the picker.");
        }

        /// <summary>
        /// Depth-first pre-order walk: each child is yielded before its own descendants, recursing
        /// through every nesting level.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var nested in AllControls(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Keeps the UI thread processing messages for about the given time, e.g. 250 ms is roughly
        /// 25 rounds of DoEvents and a 10 ms sleep, plus one final DoEvents for messages posted
        /// near the deadline.
        /// </summary>
        private static void Pump(int milliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Counters collected by one scan. Chrome counts chrome controls, every grid column and
        /// every tool strip item, but VisibleChrome counts only visible chrome controls.
        /// </summary>
        internal sealed class A11yScan
        {
            internal int Controls;
            internal int Chrome;
            internal int VisibleControls;
            internal int VisibleChrome;
            internal int Named;
            internal readonly List<string> ArabicChrome = new List<string>();
            internal readonly StringBuilder Dump = new StringBuilder();
        }

        /// <summary>
        /// The form's own caption is checked first, then each top-level child tree.
        /// </summary>
        private static A11yScan Scan(Form form)
        {
            var scan = new A11yScan();
            Check(form.Text, "Form.Text", scan);
            foreach (Control root in form.Controls)
                Visit(root, scan, 0);
            return scan;
        }

        private static void Visit(Control control, A11yScan scan, int depth)
        {
            // Walks stop below depth 40 or after 6000 controls, and skipped subtrees are not
            // examined, so the counts are lower bounds for very large forms.
            if (depth > 40 || scan.Controls >= 6000)
                return;
            scan.Controls++;
            var type = control.GetType().Name;
            var accessibleName = control.AccessibleName;
            var fromAccessibility = !string.IsNullOrWhiteSpace(accessibleName);
            // AccessibleName wins when it has non-whitespace text, so a button whose accessible
            // name is English is checked by that name even if its Text differs.
            var name = fromAccessibility ? accessibleName : control.Text ?? string.Empty;
            if (name.Length > 0)
                scan.Named++;
            if (control.Visible)
                scan.VisibleControls++;
            // Indentation grows two spaces per level up to 24 levels (48 spaces).
            scan.Dump.Append(' ', Math.Min(depth, 24) * 2).Append(type)
                .Append(" id=\"").Append(control.Name).Append("\" name=\"").Append(name).Append('"')
                .Append(fromAccessibility ? " source=accessibility" : " source=text")
                .Append(control.Visible ? string.Empty : " hidden")
                .AppendLine();

            if (IsChrome(control))
            {
                scan.Chrome++;
                // A hidden control is not reachable; only visible chrome must be English.
                if (control.Visible)
                {
                    scan.VisibleChrome++;
                    Check(name, type, scan);
                }
            }

            // Every column counts as chrome, but only headers of visible columns are checked,
            // whether or not the grid itself is visible.
            var grid = control as DataGridView;
            if (grid != null)
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    scan.Chrome++;
                    if (column.Visible)
                        Check(column.HeaderText, "ColumnHeader", scan);
                }

            // Tool strip items are checked regardless of their own visibility.
            var toolStrip = control as ToolStrip;
            if (toolStrip != null)
                VisitItems(toolStrip.Items, scan);

            foreach (Control child in control.Controls)
                Visit(child, scan, depth + 1);
        }

        /// <summary>
        /// Recurses into drop-down items up to 6 nested levels; deeper menus are not examined.
        /// </summary>
        private static void VisitItems(ToolStripItemCollection items, A11yScan scan, int depth = 0)
        {
            if (depth > 6)
                return;
            foreach (ToolStripItem item in items)
            {
                // An item's AccessibleName is preferred when it has non-whitespace text, otherwise
                // its Text is used.
                var nameOfItem = !string.IsNullOrWhiteSpace(item.AccessibleName) ? item.AccessibleName : item.Text;
                if (string.IsNullOrEmpty(nameOfItem)) { nameOfItem = item.Text; }
                if (!string.IsNullOrEmpty(nameOfItem))
                    scan.Named++;
                scan.Dump.Append("  ToolStripItem ").Append(item.GetType().Name).Append(" name=\"").Append(nameOfItem ?? string.Empty).AppendLine("\"");
                scan.Chrome++;
                Check(nameOfItem, "ToolStripItem", scan);
                var dropDown = item as ToolStripDropDownItem;
                if (dropDown != null)
                    VisitItems(dropDown.DropDownItems, scan, depth + 1);
            }
        }

        /// <summary>
        /// Treats as interactive chrome the framework button, check, radio, link, tab page and
        /// group box types, plus any type whose name contains "Button", "CheckBox" or "Radio" in
        /// any case.
        /// </summary>
        private static bool IsChrome(Control control)
        {
            if (control is ButtonBase || control is CheckBox || control is RadioButton || control is LinkLabel || control is TabPage || control is GroupBox)
                return true;
            var type = control.GetType().Name;
            // Third-party chrome does not derive from the framework types above, so match by type name as well.
            return type.IndexOf("Button", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("CheckBox", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Radio", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches any single character in the Unicode Arabic, Arabic Supplement, Arabic Extended-A
        /// and Arabic Presentation Forms-A and -B blocks; one such character anywhere in the text
        /// is enough.
        /// </summary>
        private static readonly Regex Arabic = new Regex("[\u0600-\u06FF\u0750-\u077F\u08A0-\u08FF\uFB50-\uFDFF\uFE70-\uFEFF]", RegexOptions.Compiled);

        /// <summary>
        /// Null or empty text is skipped; each match is recorded as origin="text" so the failure
        /// message names where it came from.
        /// </summary>
        private static void Check(string text, string origin, A11yScan scan)
        {
            if (string.IsNullOrEmpty(text))
                return;
            if (Arabic.IsMatch(text))
                scan.ArabicChrome.Add(origin + "=\"" + text + "\"");
        }

        /// <summary>
        /// Renders the form into a bitmap of its own size, at least 1×1, and saves it as PNG only
        /// when capture reported success and the image is not mostly blank; the return value says
        /// whether a file was written.
        /// </summary>
        private static bool Capture(Form form, string path)
        {
            var bounds = form.Bounds;
            using (var bitmap = new Bitmap(Math.Max(1, bounds.Width), Math.Max(1, bounds.Height), PixelFormat.Format32bppArgb))
            {
                var captured = false;
                // Without a native PrintWindow the form draws itself and the result is taken as
                // captured; the blank check below still applies.
                if (!NativePrint)
                {
                    form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bounds.Size));
                    captured = true;
                }
                else using (var graphics = Graphics.FromImage(bitmap))
                {
                    // PrintWindow draws into a device context, so the bitmap's HDC is borrowed and
                    // released in finally before the bitmap is checked or saved.
                    var context = graphics.GetHdc();
                    try
                    {
                        // PW_RENDERFULLCONTENT first, plain PrintWindow as the fallback.
                        captured = PrintWindow(form.Handle, context, 2) || PrintWindow(form.Handle, context, 0);
                    }
                    finally
                    {
                        graphics.ReleaseHdc(context);
                    }
                }
                if (!captured || IsMostlyBlank(bitmap))
                    return false;
                bitmap.Save(path, ImageFormat.Png);
                return true;
            }
        }

        /// <summary>
        /// Samples a grid of about 90 by 70 points and compares each one with the pixel at (1,1). A
        /// point is distinct when its R, G and B differences add up to more than 24. Example:
        /// 900×700 gives steps of 10, so 6300 samples, and fewer than 63 distinct samples means
        /// blank.
        /// </summary>
        private static bool IsMostlyBlank(Bitmap bitmap)
        {
            var stepX = Math.Max(1, bitmap.Width / 90);
            var stepY = Math.Max(1, bitmap.Height / 70);
            var total = 0;
            var distinct = 0;
            var reference = bitmap.GetPixel(1, 1);
            for (var y = 0; y < bitmap.Height; y += stepY)
                for (var x = 0; x < bitmap.Width; x += stepX)
                {
                    total++;
                    var pixel = bitmap.GetPixel(x, y);
                    if (Math.Abs(pixel.R - reference.R) + Math.Abs(pixel.G - reference.G) + Math.Abs(pixel.B - reference.B) > 24)
                        distinct++;
                }
            return total == 0 || distinct * 100 < total; // under 1% distinct => no real content
        }

        /// <summary>
        /// The returned folder is where RunAll creates the artifacts folder.
        /// </summary>
        private static string FindRepositoryRoot()
        {
            // Walks up from the binary folder to the folder holding telvitia.sln; if none is found,
            // artifacts go under the binary folder.
            for (var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory != null; directory = directory.Parent)
            {
                if (File.Exists(Path.Combine(directory.FullName, "telvitia.sln")))
                    return directory.FullName;
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
