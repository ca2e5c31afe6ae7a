/*
 * Routes every launch of the program. With no recognised switch it opens the Login form. Otherwise
 * RunApplication tests the arguments against a long chain of exact-match branches and runs only
 * the first match, then returns. A match may be a preview window, a layout or behaviour self-test,
 * a read-only QA database check, a QA write round trip guarded by a confirmation token, or a
 * schema installer. Main first asks IsAutomationCommand whether the switch counts as automation.
 * That answer decides whether the console is rebuilt as UTF-8, whether a preview language scope
 * wraps the run, and whether failures end in a one-line stderr report or an Arabic dialog. Many
 * preview branches swap Setings.Default.ThemeMode and restore it in a finally block, and
 * VerifyExcelRoundtripValues and RequireQaGuard hold the comparison and guard logic the branches
 * reuse.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using PharmacyManagement.Domain;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using telvitia.Properties;

namespace telvitia
{
    /// <summary>
    /// All members are static; the state the branches share lives in Setings.Default,
    /// SessionContext and Environment.ExitCode, which individual branches set and sometimes reset.
    /// </summary>
    static class Program
    {

        /// <summary>
        /// Windows Forms needs its UI thread in a single-threaded apartment for dialogs, clipboard
        /// and other COM-based controls, so Main must carry this attribute.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Computed before the try block so the catch handler can still read it when startup
            // itself throws; it depends only on the first argument, so it cannot fail.
            bool automationCommand = IsAutomationCommand(args);
            try
            {
                // Runs first inside the try, so every later startup step, including the font and
                // calendar setup, already runs with the global handling in place.
                AppDiagnostics.ConfigureGlobalExceptionHandling();
                // Called before any form or preview is constructed in this process, so every date
                // input created later in the run is built after this process-wide switch.
                AntdDateInput.UseGregorianCalendarForProcess();
                // Only switches recognised by IsAutomationCommand get the rebuilt console; a
                // normal launch or an unlisted preview switch keeps the default console writers.
                if (automationCommand)
                {
                    ConfigureAutomationConsole();
                }

                // The scope opens only for an automation command with exactly one argument
                // starting with "--preview-". For example, "--preview-billing-ui-english" calls
                // BeginPreviewLanguage(true) and "--preview-billing-ui" calls
                // BeginPreviewLanguage(false). "--preview-home-ui-english" is not an automation
                // command, so the expression yields null; C# skips Dispose for a null using
                // resource, so that case runs with no scope.
                using (automationCommand && args != null && args.Length == 1 &&
                    args[0].StartsWith("--preview-", StringComparison.OrdinalIgnoreCase)
                    ? AntdControlLocalization.BeginPreviewLanguage(
                        args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0)
                    : null)
                {
                    // Any exception from the chosen branch leaves the using block first, so the
                    // preview language scope is disposed before the catch below logs the failure.
                    RunApplication(args);
                }
            }
            catch (Exception ex)
            {
                // Main returns void, so the failure status reaches the calling script only through
                // Environment.ExitCode; the value 1 is also what the individual verifiers set when
                // they report a failure themselves.
                Environment.ExitCode = 1;
                // The log call returns the support code that both failure paths show. For
                // automation runs the context label carries the first argument, for example
                // "CommandLine:--verify-core-schema". Reading args[0] is safe here because
                // automationCommand is true only when args holds a non-blank first element.
                string supportCode = AppDiagnostics.Log(
                    automationCommand ? "CommandLine:" + args[0] : "Startup",
                    ex);

                if (automationCommand)
                {
                    // The report is written inside its own try with an empty catch, because an
                    // exception thrown while writing to stderr would otherwise escape Main and
                    // replace the logged failure.
                    try
                    {
                        // Returns text only for a filtered InvalidOperationException message; any
                        // other exception type leaves the Reason part out of the report line.
                        string safeVerificationReason = SafeVerificationFailureReason(ex);
                        // Produces one line such as "Command failed safely. SupportCode=…;
                        // ExceptionType=System.InvalidOperationException; HResult=0x80131509;
                        // Reason=…". The {2:X8} format prints the HResult as eight upper-case hex
                        // digits, so a negative HRESULT appears in its familiar 0x8… form.
                        Console.Error.WriteLine(
                            "Command failed safely. SupportCode={0}; ExceptionType={1}; HResult=0x{2:X8}{3}",
                            supportCode,
                            ex.GetType().FullName,
                            ex.HResult,
                            string.IsNullOrEmpty(safeVerificationReason)
                                ? string.Empty
                                : "; Reason=" + safeVerificationReason);
                    }
                    catch { }
                    // Automation runs end here without a message box, so an unattended script
                    // never blocks on a modal dialog; the exit code and the stderr line are the
                    // whole result.
                    return;
                }

                // Interactive launches, including preview switches missing from
                // IsAutomationCommand, reach this Arabic error dialog, which tells the user that
                // nothing was saved and shows the support code to send.
                AppNotifications.Show(
                    "تعذر بدء النظام بشكل آمن. لم تُنفذ أي عملية حفظ.\n\nأغلق التطبيق ثم أعد تشغيله. إذا تكرر الخطأ، أرسل رمز الدعم: " + supportCode,
                    "تعذر بدء النظام",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rebuilds both standard console streams so that automation output, which includes Arabic
        /// messages, is written as UTF-8 regardless of the console's code page.
        /// </summary>
        private static void ConfigureAutomationConsole()
        {
            // Passing false to UTF8Encoding suppresses the byte-order mark, so the first bytes a
            // calling script reads from stdout or stderr are text, not the EF BB BF preamble.
            Encoding utf8NoBom = new UTF8Encoding(false);
            // AutoFlush writes each line out as soon as it is written; without it, lines could sit
            // in the writer's buffer when the process ends and be lost to the caller.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8NoBom) { AutoFlush = true });
            // Stderr is rebuilt the same way, because Main's failure report and many verifier
            // messages go to Console.Error.
            Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8NoBom) { AutoFlush = true });
        }

        /// <summary>
        /// Produces the optional Reason text for Main's failure line: a one-line, length-capped
        /// copy of an InvalidOperationException message, or null whenever the message is missing or
        /// looks like it carries connection details.
        /// </summary>
        private static string SafeVerificationFailureReason(Exception exception)
        {
            // Only InvalidOperationException qualifies, which is the type most verifiers in this
            // file throw for a failed check; an ArgumentException, UnauthorizedAccessException or
            // SqlException gives no Reason at all.
            if (!(exception is InvalidOperationException)) { return null; }
            string message = exception.Message;
            // A null, empty or whitespace-only message yields null, so Main prints no empty
            // "Reason=" suffix.
            if (string.IsNullOrWhiteSpace(message)) { return null; }

            // The list holds connection-string keys and SQL error wording; a message containing
            // any of them is withheld whole rather than edited.
            string[] forbiddenFragments = {
                "Server=", "Data Source=", "Initial Catalog=", "Password=", "User ID=",
                "SqlException", "connection string"
            };
            // The loop returns at the first fragment found, so one match anywhere in the message
            // suppresses the whole Reason.
            foreach (string fragment in forbiddenFragments)
            {
                // The comparison ignores case, so "server=" or "CONNECTION STRING" are rejected
                // just like the listed spellings.
                if (message.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) { return null; }
            }
            // Carriage returns and line feeds each become a space before trimming, so "Row
            // 3\r\nfailed" becomes "Row 3  failed" and the report stays on the one line a caller
            // parses.
            message = message.Replace("\r", " ").Replace("\n", " ").Trim();
            // Messages of up to 500 characters pass unchanged; a 620-character message keeps only
            // its first 500 characters.
            return message.Length <= 500 ? message : message.Substring(0, 500);
        }

        /// <summary>
        /// Opens one live inventory report form against the configured database under a fixed
        /// read-only QA session. It refuses to run unless the connection profile is forced at build
        /// time and the database name ends with "_qa".
        /// </summary>
        private static void RunQaLiveInventoryReportUi(string reportKey)
        {
            // First guard: the profile must be the one pinned at build time, not the shared
            // runtime settings, so this live screen cannot follow an edited settings file onto
            // another database.
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced)
            {
                // UnauthorizedAccessException is not the type SafeVerificationFailureReason
                // accepts, so a refusal reaches stderr with its type and support code but without
                // the Arabic text.
                throw new UnauthorizedAccessException("تشغيل تقرير حي للاختبار يتطلب ملف اتصال QA ثابتًا، ولا يستخدم إعداد التشغيل المشترك.");
            }
            // Read only after the build-profile check, so the name test below always inspects the
            // pinned profile.
            DatabaseConnectionProfile profile = Database.GetConnectionProfile();
            // A missing profile, a blank name or any name not ending in "_qa" (case-insensitive)
            // is refused. For example, "pharmacy_QA" passes, while "pharmacy_test" and
            // "pharmacy_qa_old" fail.
            if (profile == null || string.IsNullOrWhiteSpace(profile.DatabaseName) || !profile.DatabaseName.EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("معاينة التقرير الحية مسموحة فقط على قاعدة ينتهي اسمها بـ _qa.");
            }
            // Visual styles and GDI+ text rendering must be configured before the first control is
            // created in the process, which is why every UI branch in this file repeats this pair
            // ahead of any form construction.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Fonts are initialised before the form exists, so controls built in the constructor
            // pick up the application fonts.
            AppFonts.Initialize();
            // The session is started before the switch constructs the form, so any session lookup
            // made in a form constructor already sees this QA identity.
            SessionContext.Start("QALiveReadVerifier", "Administrator", "QA-READ-ONLY");
            // Declared outside the try so the finally block can dispose whatever form was built,
            // even if Application.Run throws.
            Form form = null;
            try
            {
                // The key is trimmed and lower-cased invariantly, and null becomes empty; so "
                // Inventory-Lots " selects the lots report, while null or an unknown key reaches
                // the default case.
                switch ((reportKey ?? string.Empty).Trim().ToLowerInvariant())
                {
                    // The stock and lots reports share one form type, and the boolean selects the
                    // view; the preview branches further down make the same choice from "-lots-"
                    // in the switch name.
                    case "inventory-stock": form = new InventoryStockReportForm(false); break;
                    case "inventory-lots": form = new InventoryStockReportForm(true); break;
                    case "inventory-summary": form = new InventoryMovementSummaryForm(true); break;
                    case "inventory-turnover": form = new InventoryTurnoverForm(true); break;
                    case "inventory-alerts": form = new InventoryAlertsForm(true); break;
                    case "inventory-movement": form = new InventoryMovementForm(true); break;
                    case "inventory-integrity": form = new InventoryIntegrityForm(false); break;
                    // Thrown inside the try, so the finally block still clears the session that
                    // was started just above.
                    default: throw new ArgumentException("نوع تقرير QA الحي غير مدعوم.", "reportKey");
                }
                // Blocks on the form's message loop until the report window is closed; the finally
                // block runs only after that.
                Application.Run(form);
            }
            finally
            {
                // A null check is needed because the default case throws before any form is
                // assigned.
                if (form != null) { form.Dispose(); }
                // The session is cleared on every exit path, including a failed constructor, so no
                // QA identity outlives this run.
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Runs in order through one if-block per supported switch; the first block whose argument
        /// count and name match does its work and returns. Argument counts are part of every match,
        /// so "--verify-customer-previews" with no folder matches nothing here. If nothing matches,
        /// an automation command is rejected at the end and any other input falls through to the
        /// normal login start. Blocks that compare with == are case-sensitive, while the
        /// string.Equals blocks ignore case.
        /// </summary>
        private static void RunApplication(string[] args)
        {
            // Needs exactly two arguments; the second is the report key that
            // RunQaLiveInventoryReportUi trims and lower-cases itself.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--qa-live-inventory-report-ui", StringComparison.OrdinalIgnoreCase))
            {
                RunQaLiveInventoryReportUi(args[1]);
                return;
            }
            // The second argument is passed straight to PrintLayoutSimulationChecks.Run; this
            // block sets up visual styles but leaves fonts at their defaults.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-print-layout-simulation", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                PrintLayoutSimulationChecks.Run(args[1]);
                return;
            }
            // Uses == rather than an ignore-case comparison, so "--Verify-AntdUI-Components" is
            // still an automation command (it starts with "--verify-") but matches no block and is
            // rejected at the end of the chain.
            if (args != null && args.Length == 2 &&
                args[0] == "--verify-antdui-components")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AntdComponentChecks.Run(args[1]);
                return;
            }
            // The four login variants combine two flags read from the switch name: a "-dark"
            // suffix selects the Dark theme and an "-english" fragment selects English.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-login-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-login-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-login-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-login-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // The current in-memory theme is saved so the finally block can put it back after
                // the preview closes, even if the form throws.
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    // EndsWith means only a trailing "-dark" counts;
                    // "--preview-login-ui-english-dark" is Dark, and every other accepted name is
                    // Light.
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase)
                        ? "Dark" : "Light";
                    // The English flag is passed into the Login constructor instead of being
                    // applied after construction, as the screens further down do with
                    // ApplyPresentation.
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The form is disposed as soon as its message loop ends, before the finally
                    // block restores the theme.
                    using (Login login = new Login(false, true, english, null, true))
                        Application.Run(login);
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                // Returns so the normal Login start at the end of the method never runs after a
                // preview.
                return;
            }
            // Five names are accepted here; "-light" selects the same Light theme as the plain
            // name and exists only as an explicit spelling.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-purchases-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-purchases-ui-light", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-purchases-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-purchases-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-purchases-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // Same save-and-restore of the theme as the login preview, so the Dark setting
                // made for this window does not remain in memory afterwards.
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    // The preview form receives the English flag in its constructor, worked out
                    // from "-english" anywhere in the name.
                    using (PurchasesUiAutomationPreview form = new PurchasesUiAutomationPreview(
                        args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0))
                        Application.Run(form);
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The dashboard preview changes no theme, so it renders with whatever ThemeMode is
            // already loaded.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-dashboard-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-dashboard-ui-english", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // The dashboard is built by the self-test factory rather than constructed directly
                // here.
                using (Dashboard form = ResponsiveLayoutSelfTests.CreateDashboardUiPreview())
                {
                    form.StartPosition = FormStartPosition.CenterScreen;
                    // Fixed at 1366×768 and centred, so screenshots of this preview always have
                    // the same bounds.
                    form.Size = new Size(1366, 768);
                    // ApplyPresentation(true) is called only for the English variant; the Arabic
                    // variant keeps the form's own initial presentation.
                    if (string.Equals(args[0], "--preview-dashboard-ui-english", StringComparison.OrdinalIgnoreCase))
                        form.ApplyPresentation(true);
                    Application.Run(form);
                }
                return;
            }
            // Like the dashboard, the home preview has no theme handling; both names are matched
            // ignoring case.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-home-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-home-ui-english", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                using (Home form = ResponsiveLayoutSelfTests.CreateHomeUiPreview())
                {
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.Size = new Size(1366, 768);
                    // Unlike the dashboard, ApplyPresentation is always called, with false for the
                    // Arabic variant, so the home form explicitly receives its language either
                    // way.
                    form.ApplyPresentation(string.Equals(args[0], "--preview-home-ui-english", StringComparison.OrdinalIgnoreCase));
                    Application.Run(form);
                }
                // The session context is cleared once the home preview closes; this is the only
                // preview branch that clears it after its window.
                SessionContext.Clear();
                return;
            }
            // The workspace preview takes the English choice as a factory argument and returns a
            // plain Form.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-home-workspace-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-home-workspace-ui-english", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                using (Form form = ResponsiveLayoutSelfTests.CreateHomeWorkspaceUiPreview(
                    string.Equals(args[0], "--preview-home-workspace-ui-english", StringComparison.OrdinalIgnoreCase)))
                {
                    form.StartPosition = FormStartPosition.CenterScreen;
                    // A smaller 680×610 window than the 1366×768 home preview.
                    form.Size = new Size(680, 610);
                    Application.Run(form);
                }
                return;
            }
            // The operational report builder follows the four-variant pattern: theme from a
            // "-dark" suffix and language from "-english".
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-operational-report-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-operational-report-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-operational-report-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-operational-report-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The form is built while the preview theme is already set, so the constructor
                    // sees the chosen ThemeMode.
                    using (OperationalReportBuilderForm form = new OperationalReportBuilderForm(true))
                    {
                        // The language is applied after construction and before the message loop
                        // starts.
                        form.ApplyPresentation(english);
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // Neither system monitor name is listed in IsAutomationCommand, so this preview runs
            // without the UTF-8 console and a failure shows the Arabic startup dialog.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-system-monitor-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-system-monitor-ui-english", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // Constructed with true and shown with the current theme, because no ThemeMode
                // swap happens in this branch.
                using (SystemMonitorForm form = new SystemMonitorForm(true))
                {
                    if (string.Equals(args[0], "--preview-system-monitor-ui-english", StringComparison.OrdinalIgnoreCase))
                        form.ApplyPresentation(true);
                    Application.Run(form);
                }
                return;
            }
            // The inventory alerts form is built with false here, while RunQaLiveInventoryReportUi
            // builds the same type with true.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-inventory-alerts-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-inventory-alerts-ui-english", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // Disposed as soon as the preview window closes.
                using (InventoryAlertsForm form = new InventoryAlertsForm(false))
                {
                    if (string.Equals(args[0], "--preview-inventory-alerts-ui-english", StringComparison.OrdinalIgnoreCase))
                        form.ApplyPresentation(true);
                    Application.Run(form);
                }
                return;
            }
            // The print options dialog follows the four-variant theme and language pattern.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-report-print-options-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-report-print-options-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-report-print-options-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-report-print-options-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // Saved before the theme changes, so the finally block always has the original
                // value to restore.
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The dialog is given a fixed sample profile with Arabic and English names,
                    // registration values and a mixed Arabic/Latin address, so both writing
                    // directions appear in the preview.
                    using (ReportPrintOptionsDialog form = new ReportPrintOptionsDialog(new PharmacyProfile
                               { NameAr = "مركز الشفاء التجريبي", NameEn = "Sample Care Store", TaxNo = "123456789",
                                 CommercialRegNo = "QA-100", Mobile = "700000000", Address = "عدن — Aden", Website = "pharmacy.example" },
                               true))
                    {
                        form.ApplyPresentation(english);
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The column layout dialog follows the four-variant pattern.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-report-columns-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-report-columns-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-report-columns-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-report-columns-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Four in-memory grid columns are passed in, with headers chosen by the
                    // English flag, and the last one hidden, so the dialog opens with both visible
                    // and hidden entries to show.
                    using (ReportColumnLayoutDialog form = new ReportColumnLayoutDialog(new DataGridViewColumn[]
                    {
                        new DataGridViewTextBoxColumn { Name="MedicineName", HeaderText=english ? "Medicine" : "الصنف", Visible=true },
                        new DataGridViewTextBoxColumn { Name="Quantity", HeaderText=english ? "Quantity" : "الكمية", Visible=true },
                        new DataGridViewTextBoxColumn { Name="Total", HeaderText=english ? "Total" : "الإجمالي", Visible=true },
                        new DataGridViewTextBoxColumn { Name="Notes", HeaderText=english ? "Notes" : "الملاحظات", Visible=false }
                    }))
                    { form.ApplyPresentation(english); Application.Run(form); }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The template name dialog follows the four-variant pattern.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-report-template-name-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-report-template-name-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-report-template-name-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-report-template-name-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The starting template name is chosen in the same language as the
                    // presentation applied just after construction.
                    using (ReportTemplateNameDialog form = new ReportTemplateNameDialog(
                        english ? "Daily sales" : "المبيعات اليومية"))
                    { form.ApplyPresentation(english); Application.Run(form); }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // Only the "-errors-" name is listed in IsAutomationCommand;
            // "--preview-excel-import-ui" runs as an ordinary launch.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-excel-import-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-excel-import-errors-ui-english", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // True only when "-errors-" appears, which among the two accepted names means
                // "--preview-excel-import-errors-ui-english".
                bool showErrors = args[0].IndexOf("-errors-", StringComparison.OrdinalIgnoreCase) >= 0;
                // The second constructor argument is true for the errors variant and null
                // otherwise, so the plain preview passes no value for that option.
                using (QaCsvImportForm form = new QaCsvImportForm(
                    true, showErrors ? (bool?)true : null))
                {
                    // The validation preview is switched on before the message loop starts, so the
                    // window's first paint already shows it.
                    if (showErrors) form.ShowValidationPreview();
                    Application.Run(form);
                }
                return;
            }
            // The Excel export form follows the four-variant pattern.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-excel-export-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-excel-export-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-excel-export-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-excel-export-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The form is built after the theme change and before ApplyPresentation, the
                    // same order as the other dialog previews.
                    using (ExcelDataTransferForm form = new ExcelDataTransferForm(true))
                    {
                        form.ApplyPresentation(english);
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // Matched by prefix rather than by exact name, so any suffix after
            // "--preview-cashboxes-ui" is accepted and its parts are read independently.
            if (args != null && args.Length == 1 &&
                args[0].StartsWith("--preview-cashboxes-ui", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    // IndexOf finds "-dark" anywhere after the prefix, so
                    // "--preview-cashboxes-ui-dark-english" is Dark even though it does not end in
                    // "-dark".
                    Setings.Default.ThemeMode = args[0].IndexOf("-dark", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The cash box form receives true and then its language, before the loop
                    // starts.
                    using (CashBoxManagementForm form = new CashBoxManagementForm(true))
                    {
                        form.ApplyPresentation(english);
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // Also matched by prefix, so several independent flags can be combined in one name,
            // for example "--preview-invoice-drafts-ui-english-dark-direct-source"; this switch is
            // not listed in IsAutomationCommand.
            if (args != null && args.Length == 1 &&
                args[0].StartsWith("--preview-invoice-drafts-ui", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    // Dark whenever "-dark" appears anywhere in the name, as in the cash box
                    // branch.
                    Setings.Default.ThemeMode = args[0].IndexOf("-dark", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    using (InvoiceImportDraftForm form = new InvoiceImportDraftForm(true))
                    {
                        // "-direct" selects direct mode and every other name selects draft mode,
                        // so exactly one of the two setters runs.
                        if (args[0].IndexOf("-direct", StringComparison.OrdinalIgnoreCase) >= 0)
                            form.SetPreviewDirectMode();
                        else form.SetPreviewDraftMode();
                        // Presentation is applied after the mode is chosen and before the source
                        // entry is set.
                        form.ApplyPresentation(english);
                        // "-source" is checked last, after mode and language, and puts the form
                        // into its source-entry state.
                        if (args[0].IndexOf("-source", StringComparison.OrdinalIgnoreCase) >= 0)
                            form.SetPreviewSourceEntry();
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // Only one exact name is accepted and no theme or language is handled, so the form
            // shows with the stored theme.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--preview-active-ingredients-ui", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                using (ActiveIngredientManagementForm form = new ActiveIngredientManagementForm(true))
                    Application.Run(form);
                return;
            }
            // The customer management form follows the four-variant pattern, but the language goes
            // into the constructor.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-customer-management-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-customer-management-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-customer-management-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-customer-management-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase)
                        ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // English is passed as the third constructor argument rather than through
                    // ApplyPresentation.
                    using (CustomerSupplierManagementForm form = new CustomerSupplierManagementForm(
                        false, true, english))
                        Application.Run(form);
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // Builds an issues window from a parsed, in-memory sample workbook instead of reading
            // a file.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-medicine-catalog-errors-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-medicine-catalog-errors-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-medicine-catalog-errors-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-medicine-catalog-errors-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase)
                        ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The table comes from the workbook's own template, so the rows added below
                    // line up with its columns by position.
                    DataTable table = MedicineCatalogWorkbook.CreateTemplate();
                    // Rows are added by column position; the first row carries a name and fills
                    // every cell.
                    table.Rows.Add("باراسيتامول 500 mg", "6281234567890", "0", "15", "2026-01-01", "2027-01-01", "شركة الدواء");
                    // The second row leaves the first cell empty, giving Parse a row without a
                    // value there.
                    table.Rows.Add("", "6281234567891", "10", "15", "2026-01-01", "2027-01-01", "شركة الدواء");
                    // The third row gives its two date cells in the reverse order from the first
                    // two rows.
                    table.Rows.Add("صنف ثالث", "6281234567892", "10", "15", "2027-01-01", "2026-01-01", "شركة الدواء");
                    // Only the Issues list of the result is used below; the parsed rows themselves
                    // are discarded.
                    var result =
                        MedicineCatalogWorkbook.Parse(table);
                    // The issues window gets the language in its constructor and never touches a
                    // database.
                    using (MedicineCatalogIssuesForm form = new MedicineCatalogIssuesForm(
                        result.Issues, english))
                    {
                        // The window is shown in the taskbar and centred, so the automation run
                        // can find it.
                        form.ShowInTaskbar = true;
                        form.StartPosition = FormStartPosition.CenterScreen;
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The catalog import form follows the four-variant pattern.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-medicine-catalog-import-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-medicine-catalog-import-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-medicine-catalog-import-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-medicine-catalog-import-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase)
                        ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Built with true, with ApplyPresentation setting the language before the loop
                    // starts.
                    using (MedicineCatalogImportForm form = new MedicineCatalogImportForm(true))
                    {
                        form.ApplyPresentation(english);
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // Builds the receipt form and binds an in-memory medicine list to its selector instead
            // of loading medicines from the database.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-inventory-operation-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-inventory-operation-ui-english", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // Receipt is the fixed operation mode for this preview.
                using (InventoryOperationForm form = new InventoryOperationForm(InventoryOperationMode.Receipt, false))
                {
                    // The two columns match what InventoryMedicineSelection.Bind is given here: a
                    // display text and the medicine name.
                    DataTable medicines = new DataTable();
                    medicines.Columns.Add("DisplayName", typeof(string));
                    medicines.Columns.Add("MedName", typeof(string));
                    medicines.Rows.Add("باراسيتامول 500 mg — شركة أ", "باراسيتامول 500 mg");
                    medicines.Rows.Add("أموكسيسيلين 250 mg — شركة ب", "أموكسيسيلين 250 mg");
                    // Controls.Find searches nested containers when its second argument is true,
                    // so the combo box is found by its control name wherever the layout puts it.
                    ComboBox medicine = form.Controls.Find("inventoryOperationMedicine", true)
                        .FirstOrDefault() as ComboBox;
                    // If the control name changes, this throws InvalidOperationException; the
                    // switch is an automation command, so the English text reaches stderr as the
                    // Reason.
                    if (medicine == null) throw new InvalidOperationException("Inventory operation preview selector is missing.");
                    // Binding happens before ApplyPresentation and before the loop, so the first
                    // paint already lists the sample medicines.
                    InventoryMedicineSelection.Bind(medicine, medicines);
                    // Language is chosen by a trailing "-english"; the Arabic variant keeps the
                    // form's initial presentation.
                    if (args[0].EndsWith("-english", StringComparison.OrdinalIgnoreCase)) form.ApplyPresentation(true);
                    Application.Run(form);
                }
                return;
            }
            // Same in-memory medicine binding as the operation preview, against the movement
            // form's own selector name.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-inventory-movement-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-inventory-movement-ui-english", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                using (InventoryMovementForm form = new InventoryMovementForm(false))
                {
                    DataTable medicines = new DataTable();
                    medicines.Columns.Add("DisplayName", typeof(string));
                    medicines.Columns.Add("MedName", typeof(string));
                    medicines.Rows.Add("باراسيتامول 500 mg — شركة أ", "باراسيتامول 500 mg");
                    medicines.Rows.Add("أموكسيسيلين 250 mg — شركة ب", "أموكسيسيلين 250 mg");
                    // Searched by the control name "inventoryMovementMedicine" through all nested
                    // containers.
                    ComboBox medicine = form.Controls.Find("inventoryMovementMedicine", true)
                        .FirstOrDefault() as ComboBox;
                    // A renamed control surfaces as this InvalidOperationException, which Main
                    // reports with the message as the Reason.
                    if (medicine == null) throw new InvalidOperationException("Inventory preview medicine selector is missing.");
                    InventoryMedicineSelection.Bind(medicine, medicines);
                    if (args[0].EndsWith("-english", StringComparison.OrdinalIgnoreCase))
                        form.ApplyPresentation(true);
                    Application.Run(form);
                }
                return;
            }
            // Compared with ==, so these names are case-sensitive here, while IsAutomationCommand
            // accepts any casing. An upper-case spelling therefore counts as automation, matches
            // no block, and is rejected at the end of the chain.
            if (args != null && args.Length == 1 &&
                (args[0] == "--preview-inventory-stock-ui" ||
                 args[0] == "--preview-inventory-stock-ui-english" ||
                 args[0] == "--preview-inventory-stock-ui-dark" ||
                 args[0] == "--preview-inventory-stock-ui-english-dark" ||
                 args[0] == "--preview-inventory-lots-ui" ||
                 args[0] == "--preview-inventory-lots-ui-english" ||
                 args[0] == "--preview-inventory-lots-ui-dark" ||
                 args[0] == "--preview-inventory-lots-ui-english-dark"))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    // Dark only for a trailing "-dark", so both "-english-dark" names are Dark.
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase)
                        ? "Dark" : "Light";
                    // Contains("-lots-") picks the lots view: "--preview-inventory-lots-ui-dark"
                    // contains "-lots-", while every stock name does not.
                    using (InventoryStockReportForm form = new InventoryStockReportForm(args[0].Contains("-lots-")))
                    {
                        // Contains here is case-sensitive, which is consistent because the names
                        // were already matched exactly.
                        form.ApplyPresentation(args[0].Contains("-english"));
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The summary preview changes no theme; only the English suffix changes its
            // presentation.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-inventory-summary-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-inventory-summary-ui-english", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // Built with false, while the live QA report path builds the same form with true.
                using (InventoryMovementSummaryForm form = new InventoryMovementSummaryForm(false))
                {
                    if (args[0].EndsWith("-english", StringComparison.OrdinalIgnoreCase))
                        form.ApplyPresentation(true);
                    Application.Run(form);
                }
                return;
            }
            // The turnover preview follows the same two-name pattern as the summary.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-inventory-turnover-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-inventory-turnover-ui-english", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // Built with false, in contrast to the true used by RunQaLiveInventoryReportUi.
                using (InventoryTurnoverForm form = new InventoryTurnoverForm(false))
                {
                    if (args[0].EndsWith("-english", StringComparison.OrdinalIgnoreCase))
                        form.ApplyPresentation(true);
                    Application.Run(form);
                }
                return;
            }
            // The quick search preview follows the four-variant pattern with an extra theme
            // warm-up step.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-quick-search-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-quick-search-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-quick-search-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-quick-search-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    // Both flags are computed before ThemeMode is written, so the new value is set
                    // just once.
                    bool dark = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase);
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    Setings.Default.ThemeMode = dark ? "Dark" : "Light";
                    // A throwaway Form is themed and disposed right after ThemeMode is set, so
                    // UiTheme.Apply has already run once against the new mode before the real
                    // search form is constructed.
                    using (Form themeWarmup = new Form()) UiTheme.Apply(themeWarmup);
                    // The form gets a fixed Arabic search term, so it opens with that query
                    // already filled in.
                    using (MedicineQuickSearchForm form = new MedicineQuickSearchForm("باراسيتامول 500 mg", true, english))
                    {
                        form.ShowInTaskbar = true;
                        form.StartPosition = FormStartPosition.CenterScreen;
                        // Taskbar entry, centring and a fixed 760×480 size give the search window
                        // stable bounds for the run.
                        form.Size = new Size(760, 480);
                        Application.Run(form);
                    }
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The medicine preview repeats the quick search sequence: flags, ThemeMode, warm-up,
            // then the form.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-medicine-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-medicine-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-medicine-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-medicine-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    bool dark = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase);
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    Setings.Default.ThemeMode = dark ? "Dark" : "Light";
                    // The same throwaway-form theme warm-up as the quick search preview, done
                    // before the preview form exists.
                    using (Form themeWarmup = new Form()) UiTheme.Apply(themeWarmup);
                    using (MedicineUiAutomationPreview form = new MedicineUiAutomationPreview(english))
                    {
                        // Fixed at 960×640, the size several other automation previews also use.
                        form.Size = new Size(960, 640);
                        Application.Run(form);
                    }
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The agent preview uses the same flag, theme and warm-up sequence as the medicine
            // preview.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-agent-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-agent-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-agent-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-agent-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    bool dark = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase);
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    Setings.Default.ThemeMode = dark ? "Dark" : "Light";
                    // The warm-up form is disposed before the agent preview is constructed.
                    using (Form themeWarmup = new Form()) UiTheme.Apply(themeWarmup);
                    using (AgentUiAutomationPreview form = new AgentUiAutomationPreview(english))
                    {
                        form.Size = new Size(960, 640);
                        Application.Run(form);
                    }
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The billing preview follows the four-variant theme pattern without a warm-up form.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-billing-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-billing-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-billing-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-billing-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    // The language flag is worked out inline and handed to the constructor.
                    using (BillingUiAutomationPreview form = new BillingUiAutomationPreview(
                        args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        // Centred and fixed at 960×640 before the loop starts.
                        form.StartPosition = FormStartPosition.CenterScreen;
                        form.Size = new Size(960, 640);
                        Application.Run(form);
                    }
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // None of the Saudi settings names are in IsAutomationCommand, so failures here show
            // the Arabic startup dialog.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-saudi-settings-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-saudi-settings-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-saudi-settings-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-saudi-settings-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The form takes true plus the English flag in its constructor.
                    using (SaudiCommercialSettingsForm form = new SaudiCommercialSettingsForm(true, english))
                        Application.Run(form);
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The pharmacy profile preview is an ordinary launch as far as Main's failure handling
            // is concerned.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-pharmacy-profile-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-pharmacy-profile-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-pharmacy-profile-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-pharmacy-profile-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Language goes in through the constructor, after the theme has been set.
                    using (PharmacyCompanyForm form = new PharmacyCompanyForm(true, english))
                        Application.Run(form);
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The bootstrap manager preview follows the same constructor-language pattern.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-bootstrap-manager-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-bootstrap-manager-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-bootstrap-manager-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-bootstrap-manager-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The form is disposed when the preview closes, before the theme is restored.
                    using (BootstrapManagerForm form = new BootstrapManagerForm(true, english))
                        Application.Run(form);
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The commercial return preview passes an empty Guid as its first argument.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-commercial-return-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-commercial-return-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-commercial-return-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-commercial-return-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Guid.Empty is handed to the constructor as the first argument in place of an
                    // actual identifier.
                    using (CommercialSalesReturnForm form = new CommercialSalesReturnForm(Guid.Empty, true, english))
                        Application.Run(form);
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The return history preview also passes Guid.Empty.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-return-history-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-return-history-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-return-history-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-return-history-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Same argument shape as the return form: Guid.Empty, true, then the English
                    // flag.
                    using (CommercialSalesReturnHistoryForm form = new CommercialSalesReturnHistoryForm(Guid.Empty, true, english))
                        Application.Run(form);
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The quarantine resolution preview follows the constructor-language pattern.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-quarantine-resolution-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-quarantine-resolution-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-quarantine-resolution-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-quarantine-resolution-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Built after the theme change, so the constructor sees the preview's
                    // ThemeMode.
                    using (QuarantineResolutionForm form = new QuarantineResolutionForm(true, english))
                        Application.Run(form);
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // A single name with no theme or language handling; the form gets an identifier, an
            // Arabic display name and true.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--preview-permissions-ui", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                using (EmployeeOperationPermissionsForm form = new EmployeeOperationPermissionsForm(
                    "preview", "موظف تجريبي", true))
                    Application.Run(form);
                return;
            }
            // The manufacturer preview follows the four-variant theme pattern.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-manufacturer-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-manufacturer-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-manufacturer-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-manufacturer-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    // The English flag is computed inline for the constructor.
                    using (ManufacturerUiAutomationPreview form = new ManufacturerUiAutomationPreview(
                        args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        form.Size = new Size(960, 640);
                        Application.Run(form);
                    }
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The quick journal preview has one name and keeps the stored theme.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--preview-quick-journal-ui", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                using (JournalEntriesQuickForm form = new JournalEntriesQuickForm(true))
                {
                    // A fixed 760×640 window.
                    form.Size = new Size(760, 640);
                    Application.Run(form);
                }
                return;
            }
            // The accounting period preview follows the four-variant pattern and sets its size
            // after ApplyPresentation.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-accounting-period-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-accounting-period-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-accounting-period-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-accounting-period-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    using (AccountingPeriodManagementForm form = new AccountingPeriodManagementForm(true))
                    {
                        // Presentation first, then the fixed 760×560 size.
                        form.ApplyPresentation(english);
                        form.Size = new Size(760, 560);
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The readiness preview uses the same order and size as the accounting period preview.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-period-readiness-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-period-readiness-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-period-readiness-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-period-readiness-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Built with true before presentation and size are applied.
                    using (PeriodCloseReadinessForm form = new PeriodCloseReadinessForm(true))
                    {
                        form.ApplyPresentation(english);
                        form.Size = new Size(760, 560);
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The accounting integrity preview uses a larger 940×620 window.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-accounting-integrity-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-accounting-integrity-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-accounting-integrity-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-accounting-integrity-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Built with true, then presentation, then size.
                    using (AccountingIntegrityForm form = new AccountingIntegrityForm(true))
                    {
                        form.ApplyPresentation(english);
                        form.Size = new Size(940, 620);
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The inventory integrity preview mirrors the accounting integrity branch.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-inventory-integrity-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-inventory-integrity-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-inventory-integrity-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-inventory-integrity-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Built with true here, while RunQaLiveInventoryReportUi builds the same form
                    // with false for its live run.
                    using (InventoryIntegrityForm form = new InventoryIntegrityForm(true))
                    {
                        form.ApplyPresentation(english);
                        form.Size = new Size(940, 620);
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // Only two names exist and there is no English variant.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-journal-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-journal-ui-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    // Only the dark name writes ThemeMode; the plain name leaves the stored theme
                    // alone instead of forcing Light as the other branches do.
                    if (string.Equals(args[0], "--preview-journal-ui-dark", StringComparison.OrdinalIgnoreCase))
                        Setings.Default.ThemeMode = "Dark";
                    // The journal form receives an Arabic title, the "Manual" kind and true.
                    using (JournalEntriesForm form = new JournalEntriesForm("القيود اليومية", "Manual", true))
                    {
                        form.Size = new Size(960, 640);
                        Application.Run(form);
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The voucher preview starts a session before building its form.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-voucher-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-voucher-ui-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    // The plain name forces Light explicitly, unlike the journal preview.
                    Setings.Default.ThemeMode = string.Equals(args[0], "--preview-voucher-ui-dark", StringComparison.OrdinalIgnoreCase)
                        ? "Dark" : "Light";
                    // The session is started before the form is constructed, so the form can read
                    // a session with the Manager role; this branch does not clear it afterwards.
                    SessionContext.Start("Preview", "Manager", null);
                    // The receipt voucher form opens as the "ReceiptExternal" kind at 960×640.
                    using (ReceiptVoucherForm form = new ReceiptVoucherForm("ReceiptExternal", true))
                    { form.Size = new Size(960, 640); Application.Run(form); }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The database settings preview follows the four-variant pattern.
            if (args != null && args.Length == 1 &&
                (string.Equals(args[0], "--preview-database-settings-ui", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-database-settings-ui-dark", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-database-settings-ui-english", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[0], "--preview-database-settings-ui-english-dark", StringComparison.OrdinalIgnoreCase)))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase)
                        ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // This preview passes (true, english), while the real settings window at the
                    // end of RunApplication uses the parameterless constructor.
                    using (DatabaseSettingsForm form = new DatabaseSettingsForm(true, english)) Application.Run(form);
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // The currency names are compared with ==, so they are case-sensitive here even though
            // IsAutomationCommand ignores case.
            if (args != null && args.Length == 1 &&
                (args[0] == "--preview-currency-settings" ||
                 args[0] == "--preview-currency-settings-dark" ||
                 args[0] == "--preview-currency-settings-english" ||
                 args[0] == "--preview-currency-settings-english-dark"))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The currency form takes true plus the language in its constructor.
                    using (CurrencySettingsForm form = new CurrencySettingsForm(true, english))
                        Application.Run(form);
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The device settings names are also compared case-sensitively and are not in
            // IsAutomationCommand.
            if (args != null && args.Length == 1 &&
                (args[0] == "--preview-device-settings" ||
                 args[0] == "--preview-device-settings-dark" ||
                 args[0] == "--preview-device-settings-english" ||
                 args[0] == "--preview-device-settings-english-dark"))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The third constructor argument is null in the preview.
                    using (DeviceSettingsForm form = new DeviceSettingsForm(true, english, null))
                        Application.Run(form);
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The language settings preview follows the same case-sensitive four-name pattern.
            if (args != null && args.Length == 1 &&
                (args[0] == "--preview-language-settings" ||
                 args[0] == "--preview-language-settings-dark" ||
                 args[0] == "--preview-language-settings-english" ||
                 args[0] == "--preview-language-settings-english-dark"))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase)
                        ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Language goes in through the constructor with true.
                    using (LanguageSettingsForm form = new LanguageSettingsForm(true, english))
                        Application.Run(form);
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // The tax settings preview follows the same pattern.
            if (args != null && args.Length == 1 &&
                (args[0] == "--preview-tax-settings" ||
                 args[0] == "--preview-tax-settings-dark" ||
                 args[0] == "--preview-tax-settings-english" ||
                 args[0] == "--preview-tax-settings-english-dark"))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
                    bool english = args[0].IndexOf("-english", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Built after the theme change.
                    using (TaxSettingsForm form = new TaxSettingsForm(true, english))
                        Application.Run(form);
                }
                finally
                {
                    Setings.Default.ThemeMode = savedPreviewTheme;
                }
                return;
            }
            // Three exact, case-sensitive names choose between two settings variants and a
            // components gallery.
            if (args != null && args.Length == 1 &&
                (args[0] == "--preview-antdui-components" ||
                 args[0] == "--preview-antdui-settings" ||
                 args[0] == "--preview-antdui-settings-english"))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // "-settings" gives SettingsForm in Arabic, "-settings-english" gives SettingsForm
                // in English, and "--preview-antdui-components" gives the components gallery.
                using (Form form = args[0] == "--preview-antdui-settings"
                    ? new SettingsForm(true, true, false)
                    : args[0] == "--preview-antdui-settings-english"
                        ? (Form)new SettingsForm(true, true, true)
                        : new AntdComponentsForm())
                    Application.Run(form);
                return;
            }
            // Writes a setting rather than opening a window, so no visual styles are set up.
            if (args != null && args.Length == 2 &&
                String.Equals(args[0], "--set-ui-font", StringComparison.OrdinalIgnoreCase))
            {
                // The font family in the second argument is saved first.
                UiTheme.SaveFontFamily(args[1]);
                // Reload rereads the stored settings, so the line below reports the value as read
                // back rather than the argument.
                Setings.Default.Reload();
                // Prints the reloaded family, so a caller can compare it with what it passed.
                Console.WriteLine("Saved UI font: " + UiTheme.LoadFontFamily());
                return;
            }
            // Screenshot commands in this group take an output argument as their second element
            // and pass it to the self-test unchanged.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-inventory-report-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveInventoryReportPreviews(args[1]);
                return;
            }
            // Listed by exact name in IsAutomationCommand because it does not start with
            // "--verify-".
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--measure-screen-open", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.MeasureScreenOpen(args[1]);
                return;
            }
            // Passes the second argument to SaveLayoutPreviews.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-layout-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveLayoutPreviews(args[1]);
                return;
            }
            // Passes the second argument to the active ingredient preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-active-ingredient-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveActiveIngredientPreviews(args[1]);
                return;
            }
            // Passes the second argument to the manufacturer preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-manufacturer-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveManufacturerPreviews(args[1]);
                return;
            }
            // Passes the second argument to the medicine preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-medicine-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveMedicinePreviews(args[1]);
                return;
            }
            // The read and barcode commands share one method; the boolean is false here.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-billing-read-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveBillingReadPreviews(args[1], false);
                return;
            }
            // The same method with true, which is the only difference between the two commands.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-billing-barcode-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveBillingReadPreviews(args[1], true);
                return;
            }
            // Three arguments go straight to the permission self-test with no UI setup, because no
            // window is involved.
            if (args != null && args.Length == 3 &&
                String.Equals(args[0], "--verify-qa-currency-guard-readonly", StringComparison.OrdinalIgnoreCase))
            {
                PermissionSelfTests.VerifyCurrencyGuardQaReadOnly(args[1], args[2]);
                return;
            }
            // Visual styles are set because the check builds UI, but fonts are left at their
            // defaults.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-quick-search-authorization", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyQuickSearchAuthorization();
                return;
            }
            // No UI setup; the filter self-test runs directly.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-invoice-history-filter", StringComparison.OrdinalIgnoreCase))
            {
                InvoiceHistoryFilterSelfTests.Run();
                return;
            }
            // No UI setup before the connection data file check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-data-file-connection", StringComparison.OrdinalIgnoreCase))
            {
                ConnectionDataFileSelfTests.Verify();
                return;
            }
            // This catalog check also initialises the application fonts before running.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-solrorio-catalog", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                SolrorioCatalogSelfTests.Run();
                return;
            }
            // Same UI and font setup as the catalog check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-solrorio-insights", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                SolrorioInsightsSelfTests.Run();
                return;
            }
            // Fonts are initialised before the print action checks.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-print-actions", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                PrintActionsSelfTests.Run();
                return;
            }
            // Styles only, with no font initialisation.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-billing-currency-snapshot", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyBillingCurrencySnapshot();
                return;
            }
            // Compared with ==, so only the exact lower-case spelling matches.
            if (args != null && args.Length == 1 &&
                args[0] == "--verify-invoice-alert-status")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                InvoiceInventoryAlertStatusSelfTests.Run();
                return;
            }
            // Styles only before the purchase barcode async test.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-purchase-barcode-async", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                PurchaseBarcodeAsyncSelfTests.Run();
                return;
            }
            // Styles only before the billing barcode async check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-billing-barcode-async", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyBillingBarcodeAsync();
                return;
            }
            // Styles only before the billing medicine read check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-billing-medicine-reads", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyBillingMedicineReads();
                return;
            }
            // Runs only the medicine async part of the layout self-tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-medicine-async", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyMedicineAsyncOnly();
                return;
            }
            // Runs only the manufacturer async part.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-manufacturer-async", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyManufacturerAsyncOnly();
                return;
            }
            // Runs only the inventory integrity notification part.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-inventory-integrity-notification", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyInventoryIntegrityNotificationOnly();
                return;
            }
            // Runs only the inventory alert notification part.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-inventory-alert-notification", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyInventoryAlertNotificationOnly();
                return;
            }
            // Runs only the inventory report notification part.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-inventory-report-notification", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyInventoryReportNotificationOnly();
                return;
            }
            // Runs only the inventory movement notification part.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-inventory-movement-notification", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyInventoryMovementNotificationOnly();
                return;
            }
            // Styles only before the accounting report async tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-accounting-reports-async", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AccountingReportsAsyncSelfTests.Run();
                return;
            }
            // No UI setup before the accounting report session tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-accounting-reports-session", StringComparison.OrdinalIgnoreCase))
            {
                AccountingReportsSessionSelfTests.Run();
                return;
            }
            // Styles only before the general ledger read tests.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-general-ledger-async", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                GeneralLedgerReadSelfTests.Run();
                return;
            }
            // Runs only the inventory operation frame checks.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-inventory-operation-frames", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyInventoryOperationFramesOnly();
                return;
            }
            // Runs only the inventory operation notification checks.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-inventory-operation-notification", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyInventoryOperationNotificationOnly();
                return;
            }
            // Fonts are initialised before the stock read self-tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-inventory-stock-async", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                InventoryStockReadSelfTests.Run();
                return;
            }
            // Three arguments with no UI setup; the two extra arguments go to the QA variant
            // unchanged.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-operational-report-async", StringComparison.OrdinalIgnoreCase))
            {
                OperationalReportAsyncSelfTests.RunQa(args[1], args[2]);
                return;
            }
            // Runs three customer write checks in order and stops at the first failure.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-customer-write-recovery", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // The root name joins the application base directory with a fresh Guid in "N"
                // format, 32 hex digits without hyphens, so each run gets paths that no earlier
                // run used.
                string ownedRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "owned-customer-write-" + Guid.NewGuid().ToString("N"));
                // A nonzero return counts as failure and becomes InvalidOperationException, which
                // Main reports with this English text as the Reason.
                if (CustomerMasterWriteSessionSelfTests.Run() != 0)
                    throw new InvalidOperationException("Customer write session tests failed.");
                // The pending store test uses the root plus "-store", kept apart from the UI
                // probe's "-ui" path.
                if (CustomerMasterPendingStoreSelfTests.Run(ownedRoot + "-store") != 0)
                    throw new InvalidOperationException("Customer pending store tests failed.");
                // The probe's returned text is printed to stdout for the caller to read.
                Console.WriteLine(CustomerMasterWriteUiProbe.Run(ownedRoot + "-ui"));
                return;
            }
            // Fonts are initialised before the billing customer read tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-billing-customer-reads", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                BillingCustomerReadSelfTests.Run();
                return;
            }
            // Fonts are initialised before the commercial return read tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-commercial-return-reads", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                CommercialReturnReadSelfTests.Run();
                return;
            }
            // The QA variant takes the two extra arguments and does no UI setup.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-commercial-return-reads", StringComparison.OrdinalIgnoreCase))
            {
                CommercialReturnReadSelfTests.RunQa(args[1], args[2]);
                return;
            }
            // Fonts are initialised before the operational report async tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-operational-report-async", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                OperationalReportAsyncSelfTests.Run();
                return;
            }
            // Styles only before the stock session notification test.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-stock-session-notification", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                InventoryStockReadSelfTests.RunNotification();
                return;
            }
            // Runs only the customer recovery part of the layout self-tests.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-customer-recovery", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyCustomerRecoveryOnly();
                return;
            }
            // Passes the second argument to the customer preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-customer-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveCustomerPreviews(args[1]);
                return;
            }
            // Passes the second argument to the integrity preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-integrity-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveIntegrityPreviews(args[1]);
                return;
            }
            // Passes the second argument to the system monitor preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-monitor-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveSystemMonitorPreviews(args[1]);
                return;
            }
            // Passes the second argument to the inventory alerts preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-inventory-alerts-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveInventoryAlertsPreviews(args[1]);
                return;
            }
            // Passes the second argument to the database settings preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-database-settings-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveDatabaseSettingsPreviews(args[1]);
                return;
            }
            // Passes the second argument to the accounting period preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-period-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveAccountingPeriodPreviews(args[1]);
                return;
            }
            // Passes the second argument to the quarantine preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-quarantine-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveQuarantinePreviews(args[1]);
                return;
            }
            // Passes the second argument to the return history preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-return-history-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveReturnHistoryPreviews(args[1]);
                return;
            }
            // Passes the second argument to the commercial return preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-commercial-return-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveCommercialReturnPreviews(args[1]);
                return;
            }
            // Passes the second argument to the quick search preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-quick-search-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveQuickSearchPreviews(args[1]);
                return;
            }
            // Passes the second argument to the Excel transfer preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-excel-transfer-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveExcelTransferPreviews(args[1]);
                return;
            }
            // Passes the second argument to the Excel import preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-excel-import-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveExcelImportPreviews(args[1]);
                return;
            }
            // Passes the second argument to the catalog import preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-medicine-catalog-import-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveMedicineCatalogImportPreviews(args[1]);
                return;
            }
            // Passes the second argument to the operational report preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-operational-report-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveOperationalReportPreviews(args[1]);
                return;
            }
            // Passes the second argument to the print options preview saver.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-report-print-options-previews", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.SaveReportPrintOptionsPreviews(args[1]);
                return;
            }
            // Domain checks only, with no UI setup.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-commercial-domain", StringComparison.OrdinalIgnoreCase))
            {
                CommercialSelfTests.RunAll();
                return;
            }
            // Styles only before the period readiness guard check.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-period-readiness-guard", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyPeriodReadinessGuard();
                return;
            }
            // Workbook checks with no UI setup.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-excel-workbook", StringComparison.OrdinalIgnoreCase))
            {
                ExcelWorkbookSelfTests.Run();
                return;
            }
            // Writes a workbook fixture using the second argument and returns.
            if (args != null && args.Length == 2 &&
                String.Equals(args[0], "--verify-excel-workbook-preview", StringComparison.OrdinalIgnoreCase))
            {
                ExcelWorkbookSelfTests.WriteFixture(args[1]);
                return;
            }
            // This branch catches every exception itself, prints the full exception text and sets
            // exit code 1 without rethrowing, so Main's handler does not log it and no support
            // code is produced.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-inventory-report-output-states", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Any exception type is caught here, not only InvalidOperationException.
                try { ResponsiveLayoutSelfTests.VerifyInventoryReportOutputStates(); }
                catch (Exception ex)
                {
                    // ToString includes the stack trace, unlike Main's one-line report.
                    Console.Error.WriteLine(ex.ToString());
                    Environment.ExitCode = 1;
                }
                return;
            }
            // On success this branch sets exit code 0 explicitly; on failure it logs through
            // AppDiagnostics and prints the returned support code.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-chart-session", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    ResponsiveLayoutSelfTests.VerifyChartSessionOnly();
                    Console.WriteLine("PASS chart retained session/context and cancellation contracts; no SQL writes or native input.");
                    // Set explicitly, so a success here always reports 0.
                    Environment.ExitCode = 0;
                }
                catch (Exception ex)
                {
                    // Log returns the support code, so the FAIL line carries that code rather than
                    // the exception text.
                    Console.Error.WriteLine("FAIL chart session: " + AppDiagnostics.Log("ChartSessionSelfTest", ex));
                    Environment.ExitCode = 1;
                }
                return;
            }
            // Same PASS/FAIL shape as the chart session check, under its own log label.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-quick-journal-session", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    ResponsiveLayoutSelfTests.VerifyQuickJournalSessionOnly();
                    Console.WriteLine("PASS quick journal session/cancellation contracts; no native input.");
                    Environment.ExitCode = 0;
                }
                catch (Exception ex)
                {
                    // The failure is logged under "QuickJournalSessionSelfTest" and only the
                    // support code is printed.
                    Console.Error.WriteLine("FAIL quick journal session: " + AppDiagnostics.Log("QuickJournalSessionSelfTest", ex));
                    Environment.ExitCode = 1;
                }
                return;
            }
            // The PASS line is printed only if the verifier returns; any exception is caught,
            // printed in full and turned into exit code 1.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-opening-preference", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    ResponsiveLayoutSelfTests.VerifyOpeningPreferenceOnly();
                    // Printed only after VerifyOpeningPreferenceOnly returns without throwing.
                    Console.WriteLine("PASS opening preference: Save/Close actions and accessible feedback in both themes; centered/maximized choice survives reload and process restart; original setting restored.");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Opening preference verification failed: " + ex);
                    Environment.ExitCode = 1;
                }
                return;
            }
            // The second argument goes to the file lock check unchanged.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-language-settings-save-failure", StringComparison.OrdinalIgnoreCase))
            {
                LanguageSettingsStorageSelfTests.VerifyFileLock(args[1]);
                return;
            }
            // The device settings lock check takes the same argument shape.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-device-settings-save-failure", StringComparison.OrdinalIgnoreCase))
            {
                DeviceSettingsStorageSelfTests.VerifyFileLock(args[1]);
                return;
            }
            // Styles are set before the keyboard check, which receives the second argument.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-accessibility-keyboard", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AccessibilitySettingsStorageSelfTests.VerifyKeyboard(args[1]);
                return;
            }
            // Catches its own failures and sets exit code 1, so Main never logs this command's
            // errors.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-accessibility-save-failure", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    AccessibilitySettingsStorageSelfTests.VerifySaveFileLock(args[1]);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Accessibility settings storage verification failed: " + ex);
                    Environment.ExitCode = 1;
                }
                return;
            }
            // Read-only companion to the opening preference checks: it compares the stored value
            // with the expected one after a process restart.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-opening-preference-state", StringComparison.OrdinalIgnoreCase))
            {
                bool expected;
                // bool.TryParse accepts "true" or "false" in any casing, so "True" is valid and
                // "yes" is not.
                if (!bool.TryParse(args[1], out expected))
                {
                    Console.Error.WriteLine("Opening preference restart verifier requires true or false.");
                    // Exit code 2 separates bad arguments from a real mismatch, which uses 1.
                    Environment.ExitCode = 2;
                    return;
                }
                // Reads the saved preference as a fresh process sees it.
                bool actual = ScreenModeSettings.LoadOpeningPreference();
                // For example, an expected value of true with a stored value of false prints
                // "Expected=True; Actual=False." and exits with 1.
                if (actual != expected)
                {
                    Console.Error.WriteLine("Opening preference restart mismatch. Expected={0}; Actual={1}.", expected, actual);
                    Environment.ExitCode = 1;
                    return;
                }
                // Success leaves the exit code at its default of 0.
                Console.WriteLine("PASS opening preference survived process restart. Value={0}.", actual);
                return;
            }
            // Prints the PASS line only if the escape check returns; failures are printed in full
            // with exit code 1.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-ledger-date-escape", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    ResponsiveLayoutSelfTests.VerifyLedgerDateEscapeOnly();
                    Console.WriteLine("PASS ledger date Escape: closes the open picker before the report screen.");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Ledger date Escape verification failed: " + ex);
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-pdf-output-presentation", StringComparison.OrdinalIgnoreCase))
            {
                // Synchronous check with no UI setup.
                PdfCompletionSelfTests.VerifyPresentation();
                return;
            }
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-pdf-printer-completion", StringComparison.OrdinalIgnoreCase))
            {
                // GetAwaiter().GetResult() blocks until the task finishes and rethrows its
                // original exception rather than an AggregateException, so Main's report names the
                // real exception type.
                PdfCompletionSelfTests.RunPrinterAsync().GetAwaiter().GetResult();
                return;
            }
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-pdf-completion", StringComparison.OrdinalIgnoreCase))
            {
                // Same blocking wait on the general PDF completion test.
                PdfCompletionSelfTests.RunAsync().GetAwaiter().GetResult();
                return;
            }
            // Styles only before the accounting history read-only checks.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-accounting-history-readonly", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AccountingHistoryReadOnlySelfTests.Run();
                return;
            }
            // Styles only before the daily details checks.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-daily-details-readonly", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                DailyOperationDetailsSelfTests.Run();
                return;
            }
            // Runs only the database opening part of the layout self-tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-database-opening", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyDatabaseOpeningOnly();
                return;
            }
            // Runs only the dashboard history read-only part.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-dashboard-history-readonly", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyDashboardHistoryReadOnlyOnly();
                return;
            }
            // Runs only the dashboard opening part.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-dashboard-opening", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ResponsiveLayoutSelfTests.VerifyDashboardOpeningOnly();
                return;
            }
            // PASS only if the shown-integration check returns; failures are caught, printed and
            // given exit code 1.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-opening-preference-shown", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    ResponsiveLayoutSelfTests.VerifyOpeningPreferenceShownOnly();
                    Console.WriteLine("PASS opening preference shown integration: centered/maximized modes, normal restore bounds, repeated pre-show/Shown application and main workspace flow; settings not persisted.");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Opening preference shown integration verification failed: " + ex);
                    Environment.ExitCode = 1;
                }
                return;
            }
            // Exact, case-sensitive names; both are listed in IsAutomationCommand, so this preview
            // writes UTF-8 progress markers that a driver can follow.
            if (args != null && args.Length == 1 &&
                (args[0] == "--preview-validation-notification-english" ||
                 args[0] == "--preview-validation-notification-english-dark"))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Saved so the finally block can restore it after the dialog closes.
                string savedPreviewTheme = Setings.Default.ThemeMode;
                try
                {
                    // Ordinal comparison is enough because the names were already matched exactly.
                    Setings.Default.ThemeMode = args[0].EndsWith("-dark", StringComparison.Ordinal) ? "Dark" : "Light";
                    // BEGIN, SHOW and END bracket the steps, so a caller reading stdout can tell
                    // how far the preview got if it stops.
                    Console.WriteLine("BEGIN validation notification preview");
                    // The exception is built with format placeholders still in its Arabic and
                    // mixed texts, so the dialog shows how unfilled placeholders look.
                    var exception = new UiValidationException(
                        "لا يكفي المخزون الحالي لإلغاء كمية {0}.",
                        "QA-{0}-شركة Save");
                    // The dialog's message joins the exception's DisplayMessage(true) with a fixed
                    // sample support-code line, and its caption goes through the language catalog;
                    // OK/Cancel with the second button as default.
                    using (AppNotificationForm form = new AppNotificationForm(
                        exception.DisplayMessage(true) + "\n\nSupport code: 20261018-123456-a1b2c3d4",
                        UiLanguageCatalog.Translate("إلغاء فاتورة المشتريات"),
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2, true) { ShowInTaskbar = true, StartPosition = FormStartPosition.CenterScreen })
                    {
                        // Printed after the form is built and just before its message loop starts.
                        Console.WriteLine("SHOW validation notification preview");
                        Application.Run(form);
                        // Reached only after the notification window has been closed.
                        Console.WriteLine("END validation notification preview");
                    }
                }
                finally { Setings.Default.ThemeMode = savedPreviewTheme; }
                return;
            }
            // Fonts are initialised, and any failure is printed and then rethrown.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-pharmacy-profile-followup", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // Printing and then rethrowing puts the full exception on stderr and also lets
                // Main log it and set exit code 1.
                try { PharmacyProfileFollowUpSelfTests.Run(); }
                catch (Exception ex) { Console.Error.WriteLine(ex); throw; }
                return;
            }
            // Same print-and-rethrow handling for the settings navigation tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-settings-navigation", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                try { SettingsNavigationSelfTests.Run(); }
                catch (Exception ex) { Console.Error.WriteLine(ex); throw; }
                return;
            }
            // The PASS line prints only after VerifyTaxSharedShell returns, because a failure
            // rethrows before it.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-tax-layout", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                try { ResponsiveLayoutSelfTests.VerifyTaxSharedShell(); }
                catch (Exception ex) { Console.Error.WriteLine(ex); throw; }
                Console.WriteLine("PASS tax preview layout: minimum/compact/wide, both themes/directions, accessible names, policy text, editing and dialog contracts; no SQL.");
                return;
            }
            // No try here; any exception goes straight to Main's handler.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-currency-layout", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                ResponsiveLayoutSelfTests.VerifyCurrencySettingsLayout();
                Console.WriteLine("PASS currency preview layout: minimum/compact/wide, both directions, fields/footer/refresh; no SQL.");
                return;
            }
            // Styles only before the workspace tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-workspace-followup", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                WorkspaceWriteFollowUpSelfTests.Run();
                return;
            }
            // Styles only before the cancellation tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-cancellation-followup", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                CancellationFollowUpSelfTests.Run();
                return;
            }
            // Styles only before the notification self-tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-app-notifications", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppNotificationSelfTests.Run();
                return;
            }
            // Failures are caught, printed and given exit code 1.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-permission-search", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    ResponsiveLayoutSelfTests.VerifyPermissionSearchOnly();
                    Console.WriteLine("PASS permission search layout, filtering, language and retained edits.");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Permission search verification failed: " + ex);
                    Environment.ExitCode = 1;
                }
                return;
            }
            // Fonts are initialised before the page header checks.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-page-headers", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                ScreenChromeSelfTests.Run();
                return;
            }
            // Screens are forced to open unmaximised, then the full layout suite runs.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-responsive-layout", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Set before RunAll, so every screen the suite opens starts unmaximised; this
                    // is an in-memory setting change.
                    Setings.Default.OpenScreensMaximized = false;
                    ResponsiveLayoutSelfTests.RunAll();
                }
                catch (InvalidOperationException ex)
                {
                    Console.Error.WriteLine("Responsive layout verification: " + ex.Message);
                    throw;
                }
                return;
            }
            // Styles only before the ledger CSV delivery check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-ledger-csv-delivery", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                GeneralLedgerPresentationSelfTests.VerifyCsvDelivery();
                return;
            }
            // Styles only before the ledger presentation tests.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-ledger-presentation", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                GeneralLedgerPresentationSelfTests.Run();
                return;
            }
            // No UI setup before the settings card checks; an InvalidOperationException is printed
            // and rethrown.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-permissions-layout", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    ResponsiveLayoutSelfTests.VerifySettingsCardsOnly();
                }
                catch (InvalidOperationException ex)
                {
                    Console.Error.WriteLine("Permission settings layout verification: " + ex.Message);
                    throw;
                }
                return;
            }
            // Same print-and-rethrow handling for the billing layout check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-billing-layout", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    ResponsiveLayoutSelfTests.VerifyBillingLayoutOnly();
                }
                catch (InvalidOperationException ex)
                {
                    Console.Error.WriteLine("Billing responsive layout verification: " + ex.Message);
                    throw;
                }
                return;
            }
            // No UI setup and no local catch; failures go to Main.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-manufacturer-layout", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyManufacturerLayoutOnly();
                return;
            }
            // Worked out here but used only at the end of the method, once the automation check
            // has been passed; "--database-settings" is not an automation command.
            bool openSettingsOnly = args != null && args.Length == 1 &&
                string.Equals(args[0], "--database-settings", StringComparison.OrdinalIgnoreCase);
            // The journal print lifetime check runs without UI setup.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-journal-print-lifetime", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyJournalPrintLifetimeOnly();
                return;
            }
            // The print date check lives on the desktop service type.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-journal-print-date", StringComparison.OrdinalIgnoreCase))
            {
                JournalDocumentDesktopService.VerifyPrintDate();
                return;
            }
            // The print presentation check also lives on the desktop service.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-journal-print-presentation", StringComparison.OrdinalIgnoreCase))
            {
                JournalDocumentDesktopService.VerifyPrintPresentation();
                return;
            }
            // The PDF check takes the second argument and blocks until its task ends.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-journal-print-pdf", StringComparison.OrdinalIgnoreCase))
            {
                JournalDocumentDesktopService.VerifyPrintPdfAsync(args[1]).GetAwaiter().GetResult();
                return;
            }
            // Renders receipt caption previews for the second argument; the name does not start
            // with "--verify-" and is not listed, so it is not an automation command.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--render-receipt-caption-previews", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.RenderReceiptCaptionPreviews(args[1]);
                return;
            }
            // Runs only the receipt currency caption check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-receipt-currency-caption", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyReceiptCurrencyCaptionOnly();
                return;
            }
            // Runs only the short voucher currency check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-short-voucher-currency", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyShortVoucherCurrencyOnly();
                return;
            }
            // Runs only the receipt editor context check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-receipt-editor-context", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyReceiptEditorContextOnly();
                return;
            }
            // Runs only the receipt sidebar check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-receipt-sidebar-native", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyReceiptSidebarNativeOnly();
                return;
            }
            // Runs only the receipt history session check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-receipt-history-session", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyReceiptHistorySessionOnly();
                return;
            }
            // Runs only the voucher document async check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-voucher-document-async", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyVoucherDocumentAsyncOnly();
                return;
            }
            // Runs only the receipt balance async check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-voucher-balance-async", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyReceiptBalanceAsyncOnly();
                return;
            }
            // Runs only the receipt initial async check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-receipt-initial-async", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyReceiptInitialAsyncOnly();
                return;
            }
            // Write-capable QA commands require a literal confirmation token as their last
            // argument, compared with == here; without it no block matches and the command is
            // rejected at the end of the chain.
            if (args != null && args.Length == 4 &&
                args[0] == "--owned-voucher-editors-qa" &&
                args[3] == "--confirm-owned-voucher-editor-writes")
            {
                VoucherEditorsOwnedQaSelfTests.Verify(args[1], args[2]);
                return;
            }
            // The six-argument reader passes all four middle arguments through.
            if (args != null && args.Length == 6 &&
                args[0] == "--owned-voucher-editors-reader" &&
                args[5] == "--confirm-owned-voucher-editor-writes")
            {
                VoucherEditorsOwnedQaSelfTests.VerifyReader(
                    args[1],
                    args[2],
                    args[3],
                    args[4]);
                return;
            }
            // The five-argument reader supplies "PaymentMulti" as its fourth value, so leaving
            // that argument out is the same as passing "PaymentMulti".
            if (args != null && args.Length == 5 &&
                args[0] == "--owned-voucher-editors-reader" &&
                args[4] == "--confirm-owned-voucher-editor-writes")
            {
                VoucherEditorsOwnedQaSelfTests.VerifyReader(
                    args[1],
                    args[2],
                    args[3],
                    "PaymentMulti");
                return;
            }
            // Recovery checks for the voucher editors, with no arguments.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-voucher-editors-recovery", StringComparison.OrdinalIgnoreCase))
            {
                VoucherEditorsRecoverySelfTests.Verify();
                return;
            }
            // Session checks for voucher submission status.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-voucher-status-session", StringComparison.OrdinalIgnoreCase))
            {
                VoucherSubmissionStatusSessionSelfTests.Verify();
                return;
            }
            // Runs only the legacy voucher acceptance part.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-legacy-voucher-session", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyLegacyVoucherAcceptanceOnly();
                return;
            }
            // Runs only the full journal session part.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-full-journal-session", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyFullJournalSessionOnly();
                return;
            }
            // Runs the whole permission policy suite with no UI setup.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-permission-policy", StringComparison.OrdinalIgnoreCase))
            {
                PermissionSelfTests.RunAll();
                return;
            }
            // Runs the appearance persistence check.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-appearance-persistence", StringComparison.OrdinalIgnoreCase))
            {
                ResponsiveLayoutSelfTests.VerifyAppearancePersistence();
                return;
            }
            // Runs the device settings suite.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-device-settings", StringComparison.OrdinalIgnoreCase))
            {
                DeviceSettingsSelfTests.RunAll();
                return;
            }
            // Local login directory check; the QA variant below takes two extra arguments.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-login-directory", StringComparison.OrdinalIgnoreCase))
            {
                LoginDirectorySelfTests.Run();
                return;
            }
            // The QA login directory check takes two more arguments.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-login-directory", StringComparison.OrdinalIgnoreCase))
            {
                LoginDirectorySelfTests.RunQa(args[1], args[2]);
                return;
            }
            // Fonts are initialised before the invoice header defaults tests.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-invoice-header-defaults", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                InvoiceHeaderDefaultsSelfTests.Run();
                return;
            }
            // Fonts are initialised before the report preview lifetime tests.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-report-preview-lifetime", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                ReportPreviewLifetimeSelfTests.Run();
                return;
            }
            // Fonts are initialised before the home module card tests.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-home-module-cards", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                HomeModuleAntdSelfTests.Run();
                return;
            }
            // Runs the catalog suite, then the direction suite; a failure in the first stops the
            // second from running.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-ui-language-catalog", StringComparison.OrdinalIgnoreCase))
            {
                UiLanguageCatalogSelfTests.RunAll();
                UiDirectionSelfTests.RunAll();
                return;
            }
            // Runs the guard probes defined at the end of this class.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-qa-readonly-guards", StringComparison.OrdinalIgnoreCase))
            {
                VerifyQaReadOnlyGuards();
                return;
            }
            // Template file checks, with no UI setup.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-template-file-safety", StringComparison.OrdinalIgnoreCase))
            {
                ReportTemplateStorageSelfTests.Run();
                return;
            }
            // Template store suite.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-report-templates", StringComparison.OrdinalIgnoreCase))
            {
                ReportTemplateStoreSelfTests.RunAll();
                return;
            }
            // Operational report suite.
            if (args != null && args.Length == 1 &&
                String.Equals(args[0], "--verify-operational-reports", StringComparison.OrdinalIgnoreCase))
            {
                OperationalReportSelfTests.RunAll();
                return;
            }
            // The rollback variant needs the literal token "--confirm-qa-catalog-rollback" as its
            // third argument.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-medicine-catalog-import", StringComparison.OrdinalIgnoreCase) &&
                args[2] == "--confirm-qa-catalog-rollback")
            {
                QaCsvImportSelfTests.RunMedicineCatalogRollback(args[1]);
                return;
            }
            // The commit variant needs four arguments, ending with its own confirmation token.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-medicine-catalog-commit", StringComparison.OrdinalIgnoreCase) &&
                args[3] == "--confirm-owned-qa-catalog-commit")
            {
                QaCsvImportSelfTests.RunMedicineCatalogCommittedOnOwnedRestore(args[1], args[2]);
                return;
            }
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-commercial-return-contract", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                ResponsiveLayoutSelfTests.VerifyCommercialReturnContract();
                return;
            }
            // Sales idempotency checks with no database arguments.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-sales-idempotency", StringComparison.OrdinalIgnoreCase))
            {
                SalesIdempotencySelfTests.RunAll();
                return;
            }
            // Shortcut checks.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-commerce-shortcuts", StringComparison.OrdinalIgnoreCase))
            {
                CommerceShortcutSelfTests.Verify();
                return;
            }
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-review-fixes-ux", StringComparison.OrdinalIgnoreCase))
            {
                // Numeric input suite run under its own command name.
                NumericInputSelfTests.RunAll();
                return;
            }
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-review-fixes-security", StringComparison.OrdinalIgnoreCase))
            {
                // Session security suite.
                SessionSecuritySelfTests.RunAll();
                return;
            }
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-review-fixes-dbperf", StringComparison.OrdinalIgnoreCase))
            {
                // Dashboard financial query suite.
                DashboardFinancialQuerySelfTests.RunAll();
                return;
            }
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-review-fixes-money-sales", StringComparison.OrdinalIgnoreCase))
            {
                // Sales money suite without database arguments; its live QA variant follows below.
                SalesMoneySelfTests.RunAll();
                return;
            }
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-review-fixes-money-ledger", StringComparison.OrdinalIgnoreCase))
            {
                // Inventory ledger suite without database arguments.
                InventoryLedgerSelfTests.RunAll();
                return;
            }
            // The live ledger variant takes two database arguments and the token
            // "--confirm-qa-money-ledger".
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-review-fixes-qa-live", StringComparison.OrdinalIgnoreCase) &&
                args[3] == "--confirm-qa-money-ledger")
            {
                InventoryLedgerSelfTests.RunOwnedQaLive(args[1], args[2]);
                return;
            }
            // The live sales variant has its own token, so one token cannot switch on the other
            // suite.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-review-fixes-qa-live-money-sales", StringComparison.OrdinalIgnoreCase) &&
                args[3] == "--confirm-qa-money-sales")
            {
                SalesMoneySelfTests.RunOwnedQaLive(args[1], args[2]);
                return;
            }
            // Medicine writes need four arguments ending with their token; styles are set because
            // the test builds UI.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-medicine-writes", StringComparison.OrdinalIgnoreCase) &&
                args[3] == "--confirm-owned-qa-medicine-writes")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                QaMedicineWritesSelfTests.Run(args[1], args[2]);
                return;
            }
            // Manufacturer CRUD follows the same four-argument, confirmed shape.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-manufacturer-crud", StringComparison.OrdinalIgnoreCase) &&
                args[3] == "--confirm-owned-qa-manufacturer-crud")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                QaManufacturerCrudSelfTests.Run(args[1], args[2]);
                return;
            }
            // Name and token are both compared with ==, so this restart child needs exact case for
            // both.
            if (args != null && args.Length == 5 &&
                args[0] == "--verify-qa-quick-journal-editor-restart" &&
                args[4] == "--confirm-owned-qa-quick-journal-editor-restart")
            {
                QuickJournalRecoveryQaSelfTests.VerifyRestartChild(
                    args[1],
                    args[2],
                    args[3]);
                return;
            }
            // The crash child takes four middle arguments between the name and the token.
            if (args != null && args.Length == 6 &&
                args[0] == "--verify-qa-journal-editor-crash" &&
                args[5] == "--confirm-owned-qa-journal-editor-crash")
            {
                JournalEntriesRecoveryQaSelfTests.RunCrashChild(
                    args[1],
                    args[2],
                    args[3],
                    args[4]);
                return;
            }
            // The journal editor restart child takes three middle arguments.
            if (args != null && args.Length == 5 &&
                args[0] == "--verify-qa-journal-editor-restart" &&
                args[4] == "--confirm-owned-qa-journal-editor-restart")
            {
                JournalEntriesRecoveryQaSelfTests.VerifyRestartChild(
                    args[1],
                    args[2],
                    args[3]);
                return;
            }
            // Journal posting requires its token as the fourth argument.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-journal-posting", StringComparison.OrdinalIgnoreCase) &&
                args[3] == "--confirm-owned-qa-journal-posting")
            {
                PermissionSelfTests.RunOwnedQaJournalPosting(args[1], args[2]);
                return;
            }
            // Employee permissions require their own token.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-employee-permissions", StringComparison.OrdinalIgnoreCase) &&
                args[3] == "--confirm-owned-qa-employee-permissions")
            {
                PermissionSelfTests.RunOwnedQaEmployeePermissions(args[1], args[2]);
                return;
            }
            // The cash box import runs against the given database once its token is present.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-cashbox-import", StringComparison.OrdinalIgnoreCase) &&
                args[3] == "--confirm-owned-qa-cashbox-import")
            {
                QaCashBoxSaleSelfTests.RunImportOnOwnedRestore(args[1], args[2]);
                return;
            }
            // The CSV import suite takes no database arguments.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-qa-csv-import", StringComparison.OrdinalIgnoreCase))
            {
                QaCsvImportSelfTests.RunAll();
                return;
            }
            // Loads every catalog source for the last 30 days up to today and fails on the first
            // source whose table has no columns; the usage text below names the arguments as
            // server then database.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-operational-report-sources-readonly", StringComparison.OrdinalIgnoreCase))
            {
                int sources = 0;
                // Sources are checked in the order the catalog returns them, and the loop stops at
                // the first failure.
                foreach (OperationalReportSource source in OperationalReportCatalog.GetSources())
                {
                    // The window runs from 30 days before today to today, with an empty final
                    // argument.
                    if (OperationalReportCatalog.LoadQaReadOnly(
                            args[1],
                            args[2],
                            source.Key,
                            DateTime.Today.AddDays(-30),
                            DateTime.Today,
                            string.Empty).Columns.Count == 0)
                    {
                        // Names the failing source key, so the Reason on stderr says which source
                        // returned nothing.
                        throw new InvalidOperationException("مصدر التقرير التشغيلي لم يُرجع أعمدة: " + source.Key);
                    }
                    // Counted only after a source passes, so the printed total equals the catalog
                    // size on success.
                    sources++;
                }
                // The second element of the two arguments is printed as the database name.
                Console.WriteLine("Operational report sources complete. Database={0}; Sources={1}.",
                    args[2], sources);
                return;
            }
            // With only the command name the checks cannot run, so this throws a usage
            // ArgumentException; Main prints it without a Reason.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-operational-report-sources-readonly", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("--verify-operational-report-sources-readonly requires <server> <database>; use a database whose name ends with _qa.");
            }
            // Unlike the QA variants, this check uses the configured connection rather than
            // explicit arguments.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-accounting-integrity-readonly", StringComparison.OrdinalIgnoreCase))
            {
                // The window covers 20 years back from today.
                DataTable issues = AccountingService.GetJournalIntegrityIssues(DateTime.Today.AddYears(-20), DateTime.Today);
                // Passes if the two expected Arabic column names exist, even when the table has no
                // rows.
                if (!issues.Columns.Contains("رقم القيد") || !issues.Columns.Contains("الحالة"))
                {
                    throw new InvalidOperationException("نتيجة فحص سلامة القيود لا تحتوي الأعمدة المتوقعة.");
                }
                return;
            }
            // Readiness runs over the last year on the configured connection.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-period-close-readiness-readonly", StringComparison.OrdinalIgnoreCase))
            {
                DataTable readiness = AccountingService.GetPeriodCloseReadiness(
                    DateTime.Today.AddYears(-1),
                    DateTime.Today);
                // Both columns must exist and at least four check rows must come back; three rows
                // fails.
                if (!readiness.Columns.Contains("الفحص") ||
                    !readiness.Columns.Contains("الحالة") ||
                    readiness.Rows.Count < 4)
                {
                    throw new InvalidOperationException("نتيجة جاهزية الإقفال لا تحتوي الفحوص المتوقعة.");
                }
                return;
            }
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-inventory-integrity-readonly", StringComparison.OrdinalIgnoreCase))
            {
                // Fully qualified, so the call binds to the telvitia type.
                DataTable issues = telvitia.InventoryService.GetMovementIntegrityIssues();
                // Only the column names are checked; zero issue rows still passes.
                if (!issues.Columns.Contains("الصنف") || !issues.Columns.Contains("الحالة"))
                {
                    throw new InvalidOperationException("نتيجة فحص مطابقة المخزون لا تحتوي الأعمدة المتوقعة.");
                }
                return;
            }
            // Prints the environment, database name and settings file path of the configured
            // profile without opening any form.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--report-runtime-connection", StringComparison.OrdinalIgnoreCase))
            {
                DatabaseConnectionProfile profile = Database.GetConnectionProfile();
                Console.WriteLine("Environment={0}; Database={1}; SettingsFile={2}",
                    profile.EnvironmentNameAr, profile.DatabaseName, RuntimeSettingsStore.SettingsPath);
                return;
            }
            // The second argument must be the literal "--confirm-qa-transaction".
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--verify-qa-import-registry-rollback", StringComparison.OrdinalIgnoreCase) && args[1] == "--confirm-qa-transaction")
            {
                ImportedInvoiceRegistryQaSelfTests.Run();
                return;
            }
            // The draft write takes one database argument and its token.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-invoice-drafts", StringComparison.OrdinalIgnoreCase) &&
                args[2] == "--confirm-qa-draft-write")
            {
                QaInvoiceImportDraftSelfTests.Run(args[1]);
                return;
            }
            // Imported sale round trip: two arguments and the token.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-imported-sale-roundtrip", StringComparison.OrdinalIgnoreCase) && args[3] == "--confirm-qa-imported-sale")
            {
                QaImportedSaleSelfTests.Run(args[1], args[2]);
                return;
            }
            // Cash box sale round trip: two arguments and its token.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-cashbox-sale-roundtrip", StringComparison.OrdinalIgnoreCase) && args[3] == "--confirm-qa-cashbox-sale")
            {
                QaCashBoxSaleSelfTests.Run(args[1], args[2]);
                return;
            }
            // Screens are set to open unmaximised before the scroll navigation check runs; an
            // InvalidOperationException is printed and rethrown.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-settings-scroll-navigation", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Set before the check, like the full layout suite, so it runs with unmaximised
                // windows.
                Setings.Default.OpenScreensMaximized = false;
                try
                {
                    ResponsiveLayoutSelfTests.VerifySettingsScrollNavigationOnly();
                    Console.WriteLine(
                        "PASS settings scroll navigation isolated; owned fixture, no SQL.");
                }
                catch (InvalidOperationException ex)
                {
                    Console.Error.WriteLine("Settings scroll navigation: " + ex.Message);
                    throw;
                }
                return;
            }
            // Runs one slice of the layout suite, so that several processes can split the work
            // between them.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-responsive-layout-group", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Setings.Default.OpenScreensMaximized = false;
                int groupIndex, groupCount;
                // Both numbers must parse as integers, otherwise an ArgumentException with the
                // usage text is thrown before anything runs.
                if (!int.TryParse(args[1], out groupIndex) ||
                    !int.TryParse(args[2], out groupCount))
                {
                    throw new ArgumentException("--verify-responsive-layout-group requires <groupIndex> <groupCount>.");
                }
                try
                {
                    // The slice is chosen by RunGroup; for example, "0 4" hands it group 0 of 4.
                    ResponsiveLayoutSelfTests.RunGroup(groupIndex, groupCount);
                }
                catch (InvalidOperationException ex)
                {
                    Console.Error.WriteLine("Responsive layout verification: " + ex.Message);
                    throw;
                }
                return;
            }
            // Fonts are initialised before the window stability suite.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-window-stability", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                WindowStabilitySelfTests.RunAll();
                return;
            }
            // Fonts are initialised before the live accessibility suite.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-live-accessibility", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                LiveAccessibilitySelfTests.RunAll();
                return;
            }
            // The screen index is parsed with the invariant culture; a non-numeric value throws
            // FormatException, which Main reports without a Reason.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-live-accessibility-screen", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                LiveAccessibilitySelfTests.RunSingle(
                    int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture), args[2], args[3]);
                return;
            }
            // Each of these concurrency and idempotency commands reports failures through the
            // sales test type's ReportFailure, even the purchase ones, and then rethrows so Main
            // also logs them.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-purchase-abandon", StringComparison.OrdinalIgnoreCase) &&
                args[2] == "--confirm-qa-purchase-abandon")
            {
                // Abandon check on the given database.
                try { QaPurchaseIdempotencySqlSelfTests.RunAbandon(args[1]); }
                catch (Exception ex) { QaSalesIdempotencySqlSelfTests.ReportFailure(ex); throw; }
                return;
            }
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-purchase-concurrency", StringComparison.OrdinalIgnoreCase) &&
                args[2] == "--confirm-qa-purchase-concurrency")
            {
                // Purchase concurrency with its own token.
                try { QaPurchaseIdempotencySqlSelfTests.RunConcurrency(args[1]); }
                catch (Exception ex) { QaSalesIdempotencySqlSelfTests.ReportFailure(ex); throw; }
                return;
            }
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-purchase-idempotency", StringComparison.OrdinalIgnoreCase) &&
                args[2] == "--confirm-qa-purchase-idempotency")
            {
                // Purchase idempotency with its own token.
                try { QaPurchaseIdempotencySqlSelfTests.Run(args[1]); }
                catch (Exception ex) { QaSalesIdempotencySqlSelfTests.ReportFailure(ex); throw; }
                return;
            }
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-sales-concurrency", StringComparison.OrdinalIgnoreCase) &&
                args[2] == "--confirm-qa-sales-concurrency")
            {
                // Sales concurrency with its own token.
                try { QaSalesIdempotencySqlSelfTests.RunConcurrency(args[1]); }
                catch (Exception ex) { QaSalesIdempotencySqlSelfTests.ReportFailure(ex); throw; }
                return;
            }
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-sales-idempotency", StringComparison.OrdinalIgnoreCase) &&
                args[2] == "--confirm-qa-sales-idempotency")
            {
                // Sales idempotency with its own token.
                try { QaSalesIdempotencySqlSelfTests.Run(args[1]); }
                catch (Exception ex) { QaSalesIdempotencySqlSelfTests.ReportFailure(ex); throw; }
                return;
            }
            // The invoice round trip needs two arguments and "--confirm-qa-invoice-writes".
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-sales-roundtrip", StringComparison.OrdinalIgnoreCase) &&
                args[3] == "--confirm-qa-invoice-writes")
            {
                QaSalesInvoiceSelfTests.Run(args[1], args[2]);
                return;
            }
            // The tax recovery needs one argument and its token.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-tax-recovery", StringComparison.OrdinalIgnoreCase) &&
                args[2] == "--confirm-qa-tax-writes")
            {
                QaTaxPolicySelfTests.Run(args[1]);
                return;
            }
            // The batch rollback needs one argument and its token.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-saudi-batch-rollback", StringComparison.OrdinalIgnoreCase) &&
                args[2] == "--confirm-qa-transaction-writes")
            {
                QaSaudiBatchRollbackVerification.Run(args[1]);
                return;
            }
            // Confirms that the build pins a test-environment profile; it fails if the profile is
            // not forced or the environment is not a test one.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-qa-package-profile", StringComparison.OrdinalIgnoreCase))
            {
                DatabaseConnectionProfile profile = Database.GetConnectionProfile();
                // Both conditions must hold; a forced profile for a non-test database still fails.
                if (!RuntimeSettingsStore.IsBuildConnectionProfileForced ||
                    !profile.IsTestEnvironment)
                {
                    throw new InvalidOperationException(
                        "حزمة QA يجب أن تفرض اتصالاً باسم قاعدة ينتهي بـ _qa أو _test أو _sandbox، دون استخدام إعداد التشغيل المحفوظ.");
                }
                // Prints the source text of the profile together with the environment and database
                // name.
                Console.WriteLine("QA package profile is pinned. Environment={0}; Database={1}; Source={2}.",
                    profile.EnvironmentNameAr, profile.DatabaseName, RuntimeSettingsStore.ProfileSourceText);
                return;
            }
            // Creates or completes the core schema on the two given arguments and prints the
            // result.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--initialize-core-schema", StringComparison.OrdinalIgnoreCase))
            {
                // The result carries the database name, table count and schema version number that
                // are printed below.
                DatabaseSchemaValidationResult schema = Database.InitializeCoreSchema(args[1], args[2]);
                Console.WriteLine("Core database schema is ready. Database={0}; Tables={1}; Version={2}.",
                    schema.DatabaseName, schema.TableCount, schema.VersionNo);
                return;
            }
            // Validates the schema on the configured connection rather than on explicit arguments.
            if (args != null && args.Length == 1 &&
                string.Equals(args[0], "--verify-core-schema", StringComparison.OrdinalIgnoreCase))
            {
                DatabaseSchemaValidationResult schema = Database.ValidateConfiguredCoreSchema();
                Console.WriteLine("Core database schema is healthy. Database={0}; Tables={1}; Version={2}.",
                    schema.DatabaseName, schema.TableCount, schema.VersionNo);
                return;
            }
            // The read-only QA schema check on explicit arguments.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-core-schema-readonly", StringComparison.OrdinalIgnoreCase))
            {
                DatabaseSchemaValidationResult schema = Database.ValidateQaCoreSchemaReadOnly(args[1], args[2]);
                Console.WriteLine("QA core database schema is healthy. Database={0}; Tables={1}; Version={2}.",
                    schema.DatabaseName, schema.TableCount, schema.VersionNo);
                return;
            }
            // Runs the journal and inventory integrity reads against the same explicit QA target.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-integrity-readonly", StringComparison.OrdinalIgnoreCase))
            {
                // The journal read covers 20 years back from today.
                DataTable journalIssues = AccountingService.GetQaJournalIntegrityIssuesReadOnly(
                    args[1], args[2], DateTime.Today.AddYears(-20), DateTime.Today);
                // The inventory read has no date range.
                DataTable inventoryIssues = InventoryService.GetQaMovementIntegrityIssuesReadOnly(
                    args[1], args[2]);
                // Only one key column per table is checked before the issue counts are printed.
                if (!journalIssues.Columns.Contains("رقم القيد") ||
                    !inventoryIssues.Columns.Contains("الصنف"))
                {
                    throw new InvalidOperationException("نتيجة فحص QA لا تحتوي الأعمدة المتوقعة.");
                }
                // Row counts are the issue counts; zero is a valid result.
                Console.WriteLine("QA integrity check complete. Database={0}; JournalIssues={1}; InventoryIssues={2}.",
                    args[2], journalIssues.Rows.Count, inventoryIssues.Rows.Count);
                return;
            }
            // The QA readiness check adds an observation total to the output.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-period-close-readiness-readonly", StringComparison.OrdinalIgnoreCase))
            {
                DataTable readiness = AccountingService.GetQaPeriodCloseReadinessReadOnly(
                    args[1], args[2], DateTime.Today.AddYears(-1), DateTime.Today);
                if (!readiness.Columns.Contains("الفحص") ||
                    !readiness.Columns.Contains("الحالة") ||
                    readiness.Rows.Count < 4)
                {
                    throw new InvalidOperationException("نتيجة جاهزية إقفال QA لا تحتوي الفحوص المتوقعة.");
                }
                // Sums the observations column of every row; rows with 0, 2, 1 and 0 give
                // Observations=3.
                int observations = readiness.AsEnumerable().Sum(row => Convert.ToInt32(row["عدد الملاحظات"]));
                Console.WriteLine("QA period-close readiness complete. Database={0}; Checks={1}; Observations={2}.",
                    args[2], readiness.Rows.Count, observations);
                return;
            }
            // The same source loop as the unprefixed three-argument command, with a QA-labelled
            // output line.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-operational-report-sources-readonly", StringComparison.OrdinalIgnoreCase))
            {
                int sources = 0;
                foreach (OperationalReportSource source in OperationalReportCatalog.GetSources())
                {
                    if (OperationalReportCatalog.LoadQaReadOnly(args[1], args[2], source.Key,
                            DateTime.Today.AddDays(-30), DateTime.Today, string.Empty).Columns.Count == 0)
                    {
                        throw new InvalidOperationException("مصدر التقرير التشغيلي لم يُرجع أعمدة: " + source.Key);
                    }
                    sources++;
                }
                Console.WriteLine("QA operational report sources complete. Database={0}; Sources={1}.",
                    args[2], sources);
                return;
            }
            // The stock read check is delegated entirely to its verification class.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-stock-readonly", StringComparison.OrdinalIgnoreCase))
            {
                InventoryStockReadQaVerification.RunReadOnly(args[1], args[2]);
                return;
            }
            // Reads the lot snapshot twice, with the boolean set to true and then to false, and
            // cross-checks the two results.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-lot-stock-readonly", StringComparison.OrdinalIgnoreCase))
            {
                // The true read is the set every later row check is applied to.
                DataTable allLots = InventoryService.GetLotStockSnapshotQaReadOnly(
                    args[1], args[2], string.Empty, true);
                // The false read is expected to be a subset holding only lots with a positive
                // balance.
                DataTable stockedLots = InventoryService.GetLotStockSnapshotQaReadOnly(
                    args[1], args[2], string.Empty, false);
                // All six Arabic columns must be present in the full read; the first missing one
                // is named in the exception.
                foreach (string column in new[] { "رقم التشغيلة", "الكمية الحالية", "الكمية القابلة للصرف", "قيمة التكلفة", "حالة التشغيلة", "معرف التشغيلة" })
                {
                    if (!allLots.Columns.Contains(column))
                    {
                        throw new InvalidOperationException("عمود جرد التشغيلات مفقود: " + column);
                    }
                }
                // In every row the dispensable quantity must lie between 0 and the current
                // quantity; a lot with current 10 and dispensable 12 fails.
                if (allLots.Rows.Cast<DataRow>().Any(row =>
                    Convert.ToDecimal(row["الكمية القابلة للصرف"]) < 0 ||
                    Convert.ToDecimal(row["الكمية القابلة للصرف"]) > Convert.ToDecimal(row["الكمية الحالية"])))
                {
                    throw new InvalidOperationException("الكمية القابلة للصرف تتجاوز رصيد التشغيلة.");
                }
                // The filtered read may not have more rows than the full read, and none of its
                // rows may show a current quantity of zero or less.
                if (stockedLots.Rows.Count > allLots.Rows.Count ||
                    stockedLots.Rows.Cast<DataRow>().Any(row =>
                        Convert.ToDecimal(row["الكمية الحالية"]) <= 0m))
                {
                    throw new InvalidOperationException("فلتر التشغيلات ذات الرصيد الموجب غير صحيح.");
                }
                // The output states PersistentWrites=0 because only reads ran.
                Console.WriteLine(
                    "QA lot stock read complete. Database={0}; Lots={1}; Stocked={2}; PersistentWrites=0.",
                    args[2], allLots.Rows.Count, stockedLots.Rows.Count);
                return;
            }
            // Reads inventory alerts twice with the same first number, using 0 and 30 as the last
            // argument, and checks that the results are consistent.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-inventory-alerts-readonly",
                    StringComparison.OrdinalIgnoreCase))
            {
                // The 0 read is the narrow one; its near-expiry rows are checked against today's
                // date.
                DataTable todayOnly = InventoryService.GetInventoryAlertsQaReadOnly(
                    args[1], args[2], 10, 0);
                // The 30 read must contain at least as many rows as the 0 read.
                DataTable withinThirtyDays = InventoryService.GetInventoryAlertsQaReadOnly(
                    args[1], args[2], 10, 30);
                // The six required columns are checked on both tables.
                string[] requiredColumns = new[] {
                    "نوع التنبيه", "الصنف", "الكمية", "تاريخ الانتهاء", "الشركة", "التفاصيل"
                };
                if (requiredColumns.Any(column => !todayOnly.Columns.Contains(column)) ||
                    requiredColumns.Any(column => !withinThirtyDays.Columns.Contains(column)))
                {
                    throw new InvalidOperationException("نتيجة تنبيهات المخزون لا تحتوي الأعمدة المطلوبة.");
                }
                // Only rows whose type equals the Arabic near-expiry label and whose expiry is not
                // DBNull are examined.
                foreach (DataRow row in todayOnly.Rows)
                {
                    if (string.Equals(Convert.ToString(row["نوع التنبيه"]), "قريب الانتهاء",
                            StringComparison.Ordinal) && row["تاريخ الانتهاء"] != DBNull.Value)
                    {
                        DateTime expiry = Convert.ToDateTime(row["تاريخ الانتهاء"]);
                        // Any such row with an expiry date later than today fails the zero-day
                        // window.
                        if (expiry.Date > DateTime.Today)
                        {
                            throw new InvalidOperationException(
                                "فترة صفر يوم أعادت صنفًا ينتهي بعد اليوم.");
                        }
                    }
                }
                // A narrow result larger than the wide result fails.
                if (todayOnly.Rows.Count > withinThirtyDays.Rows.Count)
                {
                    throw new InvalidOperationException(
                        "نتيجة فترة صفر يوم تجاوزت نتيجة فترة الثلاثين يومًا.");
                }
                Console.WriteLine(
                    "QA inventory alerts read-only passed. Database={0}; TodayRows={1}; ThirtyDayRows={2}; PersistentWrites=0.",
                    args[2], todayOnly.Rows.Count, withinThirtyDays.Rows.Count);
                return;
            }
            // Unlike most token checks, this one ignores case when it compares the token.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-lot-stock-rollback", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(args[3], "--confirm-qa-lot-stock-writes", StringComparison.OrdinalIgnoreCase))
            {
                InventoryService.VerifyQaLotStockRollback(args[1], args[2]);
                Console.WriteLine("QA lot stock transaction and rollback passed. Database={0}; PersistentWrites=0.", args[2]);
                return;
            }
            // Round-trips eight data sources through the Excel writer and reader in memory, then
            // one source through a disk file, then every source through the export service. It
            // compares the data cell by cell each time.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-excel-export-readonly", StringComparison.OrdinalIgnoreCase))
            {
                // Only a database argument ending in "_qa" is accepted; "_test" is refused with
                // UnauthorizedAccessException.
                if (string.IsNullOrWhiteSpace(args[2]) ||
                    !args[2].EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException("Excel source roundtrip is QA-only.");
                }
                // The eight keys are tested in this order; "CashBoxes" is the only one read
                // through a repository.
                string[] sourceKeys = new[] {
                    "Medicines", "SalesLines", "LegacySalesLines", "PurchaseLines",
                    "InventoryMovements", "JournalLines", "CashLedger", "CashBoxes"
                };
                // The same 30-day window ending today is used for every source.
                DateTime to = DateTime.Today;
                DateTime from = to.AddDays(-30);
                foreach (string key in sourceKeys)
                {
                    DataTable table;
                    if (key == "CashBoxes")
                    {
                        // The repository gets a factory that opens a fresh SqlConnection from a
                        // settings connection string built from the two arguments with true as the
                        // third value.
                        SqlCashBoxRepository repository = new SqlCashBoxRepository(() =>
                            new SqlConnection(Database.BuildSettingsConnectionString(args[1], args[2], true)), null);
                        table = CashBoxWorkbook.CreateExport(repository.GetAll());
                    }
                    else
                    {
                        table = OperationalReportCatalog.LoadQaReadOnly(
                            args[1], args[2], key, from, to, string.Empty);
                    }
                    // A table of 2000 rows or more fails, so a source at or above that size stops
                    // the run.
                    if (table.Rows.Count >= 2000)
                    {
                        throw new InvalidOperationException("مصدر QA بلغ حد رفض التصدير: " + key);
                    }
                    // The first round trip runs in memory, with no file created.
                    using (MemoryStream stream = new MemoryStream())
                    {
                        ExcelWorkbookWriter.Write(table, key, stream);
                        // The stream is rewound after writing, otherwise the reader would start at
                        // the end and find nothing.
                        stream.Position = 0;
                        // The restored table must match in row and column count before its cells
                        // are compared.
                        DataTable restored = ExcelWorkbookReader.Read(stream);
                        if (restored.Rows.Count != table.Rows.Count ||
                            restored.Columns.Count != table.Columns.Count)
                        {
                            throw new InvalidOperationException("Excel لم يحافظ على عدد صفوف وأعمدة مصدر QA: " + key);
                        }
                        // Column titles are compared in order, then every cell in that column.
                        for (int column = 0; column < table.Columns.Count; column++)
                        {
                            if (restored.Columns[column].ColumnName != table.Columns[column].ColumnName)
                            {
                                throw new InvalidOperationException(
                                    "Excel غيّر عنوان عمود في مصدر QA: " + key);
                            }
                            // Rows are walked inside each column, so the first mismatch reported
                            // is the left-most changed column.
                            for (int sourceRow = 0; sourceRow < table.Rows.Count; sourceRow++)
                            {
                                object sourceValue = table.Rows[sourceRow][column];
                                // DBNull becomes an empty string and a DateTime becomes
                                // "yyyy-MM-dd HH:mm:ss" in the invariant culture, so 5 March at
                                // 14:07:09 gives "…-03-05 14:07:09" and milliseconds are dropped;
                                // other values use invariant conversion, so 12.50m gives "12.50".
                                string expected = sourceValue == DBNull.Value ? string.Empty :
                                    sourceValue is DateTime dateTime
                                        ? dateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                                        : Convert.ToString(sourceValue, System.Globalization.CultureInfo.InvariantCulture);
                                // The restored value is converted the same invariant way and
                                // compared ordinally.
                                string actual = Convert.ToString(restored.Rows[sourceRow][column], System.Globalization.CultureInfo.InvariantCulture);
                                if (!string.Equals(actual, expected, StringComparison.Ordinal))
                                {
                                    // The message gives one-based row and column numbers.
                                    throw new InvalidOperationException(
                                        "Excel غيّر قيمة في مصدر QA: " + key +
                                        "، صف " + (sourceRow + 1) +
                                        "، عمود " + (column + 1));
                                }
                            }
                        }
                    }
                }
                // A temporary .xlsx name with a fresh Guid, so it cannot clash with an earlier
                // run.
                string roundtripPath = Path.Combine(Path.GetTempPath(), "pharmacy-qa-excel-export-" + Guid.NewGuid().ToString("N") + ".xlsx");
                try
                {
                    // Only "Medicines" is tested on disk, and only its size is compared.
                    DataTable diskTable = OperationalReportCatalog.LoadQaReadOnly(
                        args[1], args[2], "Medicines", from, to, string.Empty);
                    // CreateNew fails if the file already exists, and FileShare.None locks it
                    // while it is written.
                    using (FileStream stream = new FileStream(roundtripPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        ExcelWorkbookWriter.Write(diskTable, "الأدوية والأرصدة الحالية", stream);
                    }
                    // Read back through the path overload of the reader after the write stream has
                    // closed.
                    DataTable diskRestored = ExcelWorkbookReader.Read(roundtripPath);
                    if (diskRestored.Rows.Count != diskTable.Rows.Count ||
                        diskRestored.Columns.Count != diskTable.Columns.Count)
                    {
                        throw new InvalidOperationException("ملف Excel المكتوب على القرص لم يحافظ على حجم مصدر QA.");
                    }
                }
                finally
                {
                    // The temporary file is deleted whether or not the check passed.
                    if (File.Exists(roundtripPath)) { File.Delete(roundtripPath); }
                }
                // The export service runs under a Manager session; the finally block below clears
                // it after all sources.
                SessionContext.Start("QA Excel Export", "Manager", null);
                try
                {
                    foreach (string key in sourceKeys)
                    {
                        // Each source gets its own temporary file, deleted in its own finally
                        // block.
                        string serviceFile = Path.Combine(Path.GetTempPath(),
                            "pharmacy-qa-export-service-" + Guid.NewGuid().ToString("N") + ".xlsx");
                        try
                        {
                            DataTable expectedTable;
                            // The expected table is loaded separately from the service's own read,
                            // so the comparison assumes the data does not change between the two
                            // reads.
                            if (key == "CashBoxes")
                            {
                                SqlCashBoxRepository repository = new SqlCashBoxRepository(() =>
                                    new SqlConnection(Database.BuildSettingsConnectionString(args[1], args[2], true)), null);
                                expectedTable = CashBoxWorkbook.CreateExport(repository.GetAll());
                            }
                            else
                            {
                                expectedTable = OperationalReportCatalog.LoadQaReadOnly(
                                    args[1], args[2], key, from, to, string.Empty);
                            }
                            // The expected table is disposed when this source is done.
                            using (expectedTable)
                            {
                                // The service writes the file itself and returns its row count.
                                int rows = ExcelDataExportService.ExportQaReadOnly(
                                    args[1], args[2], key, from, to, string.Empty, serviceFile);
                                // A count of 2000 or more, or a missing file, fails before the
                                // file is read.
                                if (rows >= 2000 || !File.Exists(serviceFile))
                                {
                                    throw new InvalidOperationException(
                                        "خدمة تصدير QA لم تنشئ ملفًا كاملًا: " + key);
                                }
                                // The file the service wrote is read back and disposed after the
                                // comparison.
                                using (DataTable serviceRestored = ExcelWorkbookReader.Read(serviceFile))
                                {
                                    // The file's row count must equal the count the service
                                    // returned.
                                    if (serviceRestored.Rows.Count != rows)
                                    {
                                        throw new InvalidOperationException(
                                            "ملف خدمة تصدير QA فقد صفوفًا: " + key);
                                    }
                                    // The shared comparison helper checks size, titles and every
                                    // cell against the separately loaded table.
                                    VerifyExcelRoundtripValues(expectedTable, serviceRestored, key);
                                    // EmptySample is true when the source returned zero rows, so
                                    // the log shows which sources were checked only empty.
                                    Console.WriteLine(
                                        "QA Excel service source={0}; Rows={1}; Columns={2}; FileRoundtrip=passed; CellValues=passed; EmptySample={3}.",
                                        key, rows, serviceRestored.Columns.Count, rows == 0);
                                }
                            }
                        }
                        finally
                        {
                            // Each service file is removed even when its comparison throws.
                            if (File.Exists(serviceFile)) { File.Delete(serviceFile); }
                        }
                    }
                }
                finally { SessionContext.Clear(); }
                // The final summary line is printed only after every source has passed.
                Console.WriteLine("QA Excel export roundtrip complete. Database={0}; Sources={1}; LocalFileRoundtrip=passed; ServiceFileRoundtrip=passed; PersistentWrites=0.",
                    args[2], sourceKeys.Length);
                return;
            }
            // Delegates the concurrency check and prints a completion line once it returns.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-customer-lookup-concurrency", StringComparison.OrdinalIgnoreCase))
            {
                CustomerLookupService.VerifyQaMissingPhoneLookupSerializes(args[1], args[2]);
                Console.WriteLine("QA customer lookup concurrency complete. Database={0}; PersistentWrites=0.", args[2]);
                return;
            }
            // Fails unless the QA database has the minimum data for manual testing.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-manual-acceptance-readiness", StringComparison.OrdinalIgnoreCase))
            {
                QaManualAcceptanceReadinessResult readiness = QaManualAcceptanceReadiness.Inspect(
                    args[1], args[2]);
                // HasRequiredData decides pass or fail; the counts are only printed.
                if (!readiness.HasRequiredData)
                {
                    throw new InvalidOperationException(
                        "قاعدة QA لا تحتوي الحد الأدنى للاختبار اليدوي: مستخدم واحد ومورد واحد ودواء واحد بمخزون موجب.");
                }
                // Prints each count from the readiness result in one line.
                Console.WriteLine(
                    "QA manual acceptance readiness complete. Database={0}; Employees={1}; Suppliers={2}; StockedMedicines={3}; BarcodeMedicines={4}; LowStockMedicines={5}; InventoryMovements={6}; AuditEvents={7}; PersistentWrites=0.",
                    args[2], readiness.EmployeeCount, readiness.SupplierCount, readiness.StockedMedicineCount,
                    readiness.BarcodeMedicineCount, readiness.LowStockMedicineCount,
                    readiness.InventoryMovementCount, readiness.AuditEventCount);
                return;
            }
            // The schema checks are delegated and followed by a completion line.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-product-identity-return-schema-readonly",
                    StringComparison.OrdinalIgnoreCase))
            {
                ProductIdentityAndReturnsSchemaVerification.VerifyQaReadOnly(args[1], args[2]);
                Console.WriteLine(
                    "QA product identity and partial-return schema is healthy. Database={0}; PersistentWrites=0.",
                    args[2]);
                return;
            }
            // Partial-return schema check on explicit arguments.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-commercial-return-schema-readonly",
                    StringComparison.OrdinalIgnoreCase))
            {
                CommercialReturnSchemaVerification.VerifyQaReadOnly(args[1], args[2]);
                Console.WriteLine(
                    "QA commercial partial-return schema is healthy. Database={0}; PersistentWrites=0.",
                    args[2]);
                return;
            }
            // The round trip takes three arguments after the command name.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-commercial-return-roundtrip",
                    StringComparison.OrdinalIgnoreCase))
            {
                QaCommercialReturnSelfTests.Run(args[1], args[2], args[3]);
                Console.WriteLine(
                    "QA commercial sale/return round trip passed. Database={0}; PersistentWrites=0.",
                    args[2]);
                return;
            }
            // The three durable variants share one method; two booleans are taken from the suffix
            // of the name.
            if (args != null && args.Length == 5 &&
                (args[0] == "--verify-qa-commercial-return-durable-write" ||
                 args[0] == "--verify-qa-commercial-return-durable-replay" ||
                 args[0] == "--verify-qa-commercial-return-durable-await-stop"))
            {
                // "-write" passes false, false; "-replay" passes true, false; "-await-stop" passes
                // false, true.
                QaCommercialReturnSelfTests.RunDurableRecovery(args[1], args[2], args[3], args[4],
                    args[0].EndsWith("-replay", StringComparison.Ordinal),
                    args[0].EndsWith("-await-stop", StringComparison.Ordinal));
                return;
            }
            // Styles are set before the pending check; any failure is printed and rethrown.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-commercial-return-pending",
                    StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    CommercialReturnPendingSelfTests.Run(args[1], args[2]);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    throw;
                }
                return;
            }
            // The last argument must parse as an int; the first three are passed through.
            if (args != null && args.Length == 5 &&
                args[0] == "--verify-owned-return-print-pdf")
            {
                int id;
                // A non-numeric fifth argument throws an ArgumentException before any UI setup.
                if (!int.TryParse(args[4], out id)) { throw new ArgumentException("Owned database id is required."); }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // The async PDF check is awaited synchronously, as with the other PDF commands.
                QaCommercialReturnSelfTests.VerifyOwnedPrintPdfAsync(args[1], args[2], args[3], id)
                    .GetAwaiter().GetResult();
                return;
            }
            // The fixture variant parses the same id from the fifth argument and adds a sixth.
            if (args != null && args.Length == 6 &&
                args[0] == "--verify-owned-return-print-fixture")
            {
                int id;
                if (!int.TryParse(args[4], out id)) { throw new ArgumentException("Owned database id is required."); }
                // Prepares the print fixture without any UI setup.
                QaCommercialReturnSelfTests.PrepareOwnedPrintFixture(args[1], args[2], args[3], id, args[5]);
                return;
            }
            // Committed replay with three arguments.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-commercial-return-replay",
                    StringComparison.OrdinalIgnoreCase))
            {
                QaCommercialReturnSelfTests.RunCommittedReplay(args[1], args[2], args[3]);
                return;
            }
            // The concurrency run prints a completion line after it returns.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-commercial-return-concurrency",
                    StringComparison.OrdinalIgnoreCase))
            {
                QaCommercialReturnSelfTests.RunCommittedConcurrency(args[1], args[2], args[3]);
                Console.WriteLine(
                    "Temporary sandbox commercial-return concurrency passed. Database={0}.",
                    args[2]);
                return;
            }
            // Prints the completion line only after the round trip returns.
            if (args != null && args.Length == 3 &&
                string.Equals(args[0], "--verify-qa-active-ingredient-search-rollback",
                    StringComparison.OrdinalIgnoreCase))
            {
                ActiveIngredientQaRollbackVerification.VerifySearchRoundTrip(args[1], args[2]);
                Console.WriteLine(
                    "QA active-ingredient search round trip passed. Database={0}; PersistentWrites=0.",
                    args[2]);
                return;
            }
            // The token is compared ordinally, so its case must match exactly.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-purchase-invoice-rollback",
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(args[3], "--confirm-qa-purchase-rollback",
                    StringComparison.Ordinal))
            {
                QaPurchaseInvoiceRollbackVerification.Run(args[1], args[2]);
                Console.WriteLine(
                    "QA purchase invoice rollback passed. Database={0}; PersistentWrites=0.",
                    args[2]);
                return;
            }
            // Prepares a purchase for a live cancellation UI run and prints its identifier.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--prepare-qa-purchase-cancellation-ui",
                    StringComparison.OrdinalIgnoreCase))
            {
                string ownedPurchaseId = QaPurchaseCancellationSelfTests.PrepareLiveUiFixture(
                    args[1], args[2], args[3]);
                // The printed database comes from the connection profile, not from the arguments.
                Console.WriteLine(
                    "QA live purchase cancellation fixture prepared. PurchaseId={0}; Database={1}.",
                    ownedPurchaseId, Database.GetConnectionProfile().DatabaseName);
                return;
            }
            // The cancellation round trip also reports the profile's database name.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-purchase-cancellation-roundtrip",
                    StringComparison.OrdinalIgnoreCase))
            {
                QaPurchaseCancellationSelfTests.Run(args[1], args[2], args[3]);
                Console.WriteLine(
                    "QA purchase invoice cancellation round trip passed. Database={0}.",
                    Database.GetConnectionProfile().DatabaseName);
                return;
            }
            // The inventory rollback requires an exact-case token.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--verify-qa-inventory-rollback",
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(args[3], "--confirm-qa-inventory-rollback",
                    StringComparison.Ordinal))
            {
                QaInventoryRollbackVerification.Run(args[1], args[2]);
                Console.WriteLine(
                    "QA inventory, movement and audit rollback passed. Database={0}; PersistentWrites=0.",
                    args[2]);
                return;
            }
            // Installs the commercial schema on the configured database; the second argument names
            // a verified backup.
            if (args != null && args.Length == 2 &&
                string.Equals(args[0], "--install-commercial-schema", StringComparison.OrdinalIgnoreCase))
            {
                // The process must run as a local Windows administrator before any connection is
                // opened.
                if (!LocalAdministratorAccess.IsCurrentUserAdministrator())
                {
                    throw new UnauthorizedAccessException(
                        "تثبيت مخطط الدفعات مسموح فقط لحساب Windows محلي مسؤول على قاعدة اختبار مستعادة.");
                }
                // A probe connection is used for the checks, so the target name and backup are
                // verified before Database.EnsureReady runs.
                using (SqlConnection probeConnection = Database.CreateConnection())
                {
                    // The target must be named clearly as a test database.
                    CommercialSchemaInstaller.EnsureTargetIsClearlyNamedTestDatabase(probeConnection);
                    // The backup path must check out against the target server.
                    CommercialSchemaInstaller.VerifyBackupForTargetServer(probeConnection, args[1]);
                }
                // Runs only after both probe checks have passed.
                Database.EnsureReady();
                // The installation uses a new connection, separate from the probe.
                using (SqlConnection connection = Database.CreateConnection())
                {
                    // The request repeats the verified backup path and sets both acknowledgements
                    // to true.
                    CommercialSchemaInstaller.Install(connection, new CommercialMigrationRequest
                    {
                        VerifiedBackupPath = args[1],
                        IsTestDatabase = true,
                        AcknowledgeNoHistoricalLotBackfill = true
                    });
                }
                return;
            }
            // The QA installer targets an explicit database and validates its core schema
            // read-only before connecting.
            if (args != null && args.Length == 4 &&
                string.Equals(args[0], "--install-commercial-schema-qa", StringComparison.OrdinalIgnoreCase))
            {
                // If this check throws, no installer step runs.
                Database.ValidateQaCoreSchemaReadOnly(args[1], args[2]);
                // The connection is built from the two arguments with true as the third value.
                using (SqlConnection connection = new SqlConnection(Database.BuildSettingsConnectionString(args[1], args[2], true)))
                {
                    CommercialSchemaInstaller.EnsureTargetIsClearlyNamedTestDatabase(connection);
                    // Install permission is checked after the name check and before the backup
                    // check.
                    CommercialSchemaInstaller.EnsureSchemaInstallPermission(connection);
                    CommercialSchemaInstaller.VerifyBackupForTargetServer(connection, args[3]);
                    CommercialSchemaInstaller.Install(connection, new CommercialMigrationRequest
                    {
                        VerifiedBackupPath = args[3],
                        IsTestDatabase = true,
                        AcknowledgeNoHistoricalLotBackfill = true
                    });
                }
                // Prints the database argument after a successful install.
                Console.WriteLine("Commercial schema installed on explicit QA database. Database={0}.", args[2]);
                return;
            }
            // Reached only when no block above matched; an automation name with a wrong argument
            // count or token ends up here.
            if (IsAutomationCommand(args))
            {
                Console.Error.WriteLine("Unsupported automation command or invalid arguments.");
                // ArgumentException is not the type SafeVerificationFailureReason accepts, so Main
                // prints the support code without a Reason.
                throw new ArgumentException("Unsupported automation command or invalid arguments.", "args");
            }
            // Normal interactive start: theme and fonts are loaded before any form exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The stored family is read first so AppFonts can start from it.
            string storedFontFamily = UiTheme.LoadFontFamily();
            // Loads the saved theme mode before fonts and forms are set up.
            UiTheme.LoadMode();
            AppFonts.Initialize(storedFontFamily);
            // "--database-settings" opens only the settings window, never the login.
            if (openSettingsOnly)
            {
                // Without Windows administrator rights a warning is shown and the method returns
                // without opening the form.
                if (!LocalAdministratorAccess.IsCurrentUserAdministrator())
                {
                    AppNotifications.Show("يجب تشغيل إعدادات قاعدة البيانات بصلاحية مسؤول Windows.",
                        "إعدادات قاعدة البيانات", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The parameterless constructor is used here, in contrast to the preview
                // constructor.
                using (DatabaseSettingsForm form = new DatabaseSettingsForm()) Application.Run(form);
                return;
            }
            // The login form runs as the main window; this message loop lasts for the normal
            // application session.
            Application.Run(new Login());
        }

        /// <summary>
        /// Shared cell-by-cell comparison for the Excel export check. It fails on the first
        /// difference in size, column title or converted cell text.
        /// </summary>
        internal static void VerifyExcelRoundtripValues(DataTable source, DataTable restored, string sourceKey)
        {
            // Either table null gives an ArgumentNullException whose parameter name is "table".
            if (source == null || restored == null) { throw new ArgumentNullException("table"); }
            // Size is checked first, so the loops below never index past the end of either table.
            if (restored.Rows.Count != source.Rows.Count ||
                restored.Columns.Count != source.Columns.Count)
            {
                throw new InvalidOperationException("Excel table size changed: " + sourceKey);
            }
            // Columns are compared by name in order, then every row within each column.
            for (int column = 0; column < source.Columns.Count; column++)
            {
                if (restored.Columns[column].ColumnName != source.Columns[column].ColumnName)
                {
                    throw new InvalidOperationException(
                        "Excel column title changed: " + sourceKey + ", column " + (column + 1));
                }
                for (int row = 0; row < source.Rows.Count; row++)
                {
                    object sourceValue = source.Rows[row][column];
                    // Uses the same conversion as the inline check: DBNull becomes "", a DateTime
                    // becomes "yyyy-MM-dd HH:mm:ss" in the invariant culture, and anything else is
                    // converted invariantly. A restored cell must therefore hold that exact text.
                    string expected = sourceValue == DBNull.Value
                        ? string.Empty
                        : sourceValue is DateTime
                            ? ((DateTime)sourceValue).ToString("yyyy-MM-dd HH:mm:ss",
                                System.Globalization.CultureInfo.InvariantCulture)
                            : Convert.ToString(sourceValue, System.Globalization.CultureInfo.InvariantCulture);
                    string actual = Convert.ToString(
                        restored.Rows[row][column], System.Globalization.CultureInfo.InvariantCulture);
                    // An ordinal comparison, so case and whitespace differences count as changes.
                    if (!string.Equals(actual, expected, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            "Excel cell value changed: " + sourceKey + ", row " + (row + 1) +
                            ", column " + (column + 1));
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether Main treats the first argument as an automation command, which changes
        /// console setup, preview language scope and failure reporting.
        /// </summary>
        private static bool IsAutomationCommand(string[] args)
        {
            // Null args, no arguments or a blank first argument is an ordinary launch.
            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0])) { return false; }
            string command = args[0];
            // Any "--verify-" name counts, plus the exact names listed, all compared ignoring
            // case. Preview names left off the list, such as the home and system monitor previews,
            // run as ordinary launches.
            return command.StartsWith("--verify-", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--measure-screen-open", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-excel-import-errors-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-validation-notification-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-validation-notification-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--owned-voucher-editors-qa", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--owned-voucher-editors-reader", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--qa-live-inventory-report-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--set-ui-font", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-purchases-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-purchases-ui-light", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-purchases-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-purchases-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-purchases-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-login-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-login-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-login-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-login-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-dashboard-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-dashboard-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-operation-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-operation-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-movement-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-movement-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-stock-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-stock-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-stock-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-stock-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-lots-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-lots-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-lots-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-lots-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-summary-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-summary-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-turnover-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-turnover-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-quick-search-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-quick-search-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-quick-search-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-quick-search-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-agent-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-agent-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-agent-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-agent-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-manufacturer-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-manufacturer-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-manufacturer-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-manufacturer-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-customer-management-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-customer-management-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-customer-management-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-customer-management-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-commercial-return-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-commercial-return-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-commercial-return-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-commercial-return-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-return-history-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-return-history-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-return-history-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-return-history-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-quarantine-resolution-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-quarantine-resolution-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-quarantine-resolution-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-quarantine-resolution-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-accounting-period-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-accounting-period-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-billing-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-billing-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-billing-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-billing-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-voucher-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-voucher-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-database-settings-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-database-settings-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-database-settings-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-database-settings-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-currency-settings", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-currency-settings-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-currency-settings-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-currency-settings-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-accounting-period-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-accounting-period-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-period-readiness-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-period-readiness-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-period-readiness-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-period-readiness-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-accounting-integrity-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-accounting-integrity-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-accounting-integrity-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-accounting-integrity-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-integrity-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-integrity-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-integrity-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-inventory-integrity-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-excel-export-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-excel-export-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-excel-export-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-excel-export-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-cashboxes-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-cashboxes-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-cashboxes-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-cashboxes-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-catalog-import-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-catalog-import-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-catalog-import-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-catalog-import-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-catalog-errors-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-catalog-errors-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-catalog-errors-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-medicine-catalog-errors-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-print-options-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-print-options-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-print-options-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-print-options-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-columns-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-columns-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-columns-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-columns-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-template-name-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-template-name-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-template-name-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-report-template-name-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-operational-report-ui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-operational-report-ui-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-operational-report-ui-english", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--preview-operational-report-ui-english-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--report-runtime-connection", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--initialize-core-schema", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--install-commercial-schema", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "--install-commercial-schema-qa", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Probes each QA read-only entry point with the local default instance "." and a database
        /// name that does not end in "_qa"; each call must be refused with
        /// UnauthorizedAccessException.
        /// </summary>
        private static void VerifyQaReadOnlyGuards()
        {
            // The probes run in order, and the first one that is not refused stops the rest.
            RequireQaGuard(() => Database.ValidateQaCoreSchemaReadOnly(".", "PharmacyManagementDb"));
            RequireQaGuard(() => AccountingService.GetQaJournalIntegrityIssuesReadOnly(
                ".", "PharmacyManagementDb", DateTime.Today.AddDays(-1), DateTime.Today));
            RequireQaGuard(() => InventoryService.GetQaMovementIntegrityIssuesReadOnly(
                ".", "PharmacyManagementDb"));
            RequireQaGuard(() => AccountingService.GetQaPeriodCloseReadinessReadOnly(
                ".", "PharmacyManagementDb", DateTime.Today.AddDays(-1), DateTime.Today));
            RequireQaGuard(() => OperationalReportCatalog.LoadQaReadOnly(
                ".", "PharmacyManagementDb", "Medicines", DateTime.Today.AddDays(-1), DateTime.Today, string.Empty));
            RequireQaGuard(() => InventoryService.GetLotStockSnapshotQaReadOnly(
                ".", "PharmacyManagementDb", string.Empty, true));
            // The rollback probe is included, so the write-capable QA path must refuse this name
            // as well.
            RequireQaGuard(() => InventoryService.VerifyQaLotStockRollback(
                ".", "PharmacyManagementDb"));
        }

        /// <summary>
        /// Passes only when the action throws UnauthorizedAccessException; normal completion
        /// becomes InvalidOperationException, and any other exception type propagates unchanged.
        /// </summary>
        private static void RequireQaGuard(Action action)
        {
            try
            {
                // The probe is expected to refuse the name before any connection is made.
                action();
            }
            catch (UnauthorizedAccessException)
            {
                // Refusal is the passing outcome, so the exception is swallowed.
                return;
            }
            // Reached only if the action completed without throwing; InvalidOperationException
            // lets Main report the Arabic message as the Reason.
            throw new InvalidOperationException("فحص QA المباشر قبل اسم قاعدة إنتاجي؛ يجب رفضه قبل إنشاء اتصال.");
        }
    }
}
