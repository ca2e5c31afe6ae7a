/*
 * Renders a fixed list of application forms at chosen window sizes and theme modes and hands each
 * one to SavePreview along with the target directory and a fixed label, then prints where the
 * previews went. Every form is built fresh for each size inside its own using block, so no resize
 * or theme state carries from one capture to the next. Forms for the signed-in areas are created
 * between SessionContext.Start and SessionContext.Clear, while login, settings, configuration,
 * billing and purchase previews run outside a session. Theme variants are produced by writing
 * ThemeMode in the settings, calling UiTheme.Apply on a throwaway form, and restoring the saved
 * mode in a finally block. A few captures first put the form into another state by reflection,
 * either clicking a tab button or injecting a report table and rendering it.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// directory may be relative, since the final message resolves it with Path.GetFullPath
        /// against the current working directory. Captures happen strictly in source order, and
        /// theme and session are process-wide settings that change along the way. Moving a capture
        /// into another block therefore changes which theme and session it is drawn under.
        /// </summary>
        public static void SaveLayoutPreviews(string directory)
        {
            // CreateDirectory makes any missing parent folders and does nothing when the folder
            // already exists, so repeated runs reuse the same folder.
            Directory.CreateDirectory(directory);

            // Login is captured before any session starts, so it is drawn signed out; a new
            // instance per size keeps the 360x400 layout from influencing the 820x600 one.
            using (LoginPreview form = new LoginPreview())
            {
                SavePreview(form, new Size(360, 400), directory, "login-compact");
            }

            using (LoginPreview form = new LoginPreview())
            {
                SavePreview(form, new Size(820, 600), directory, "login-desktop");
            }

            // Starts a preview session with "Preview", "Manager" and null; everything up to the
            // matching finally is rendered while this session is active.
            SessionContext.Start("Preview", "Manager", null);
            // The try spans all session-dependent captures so SessionContext.Clear runs even when
            // a form constructor, a reflection call or SavePreview throws partway through.
            try
            {
                // Home is captured at widths 960, 760, 360 and 1366, the last at 768 high and the
                // rest at 640, so the set steps from the desktop size down to the minimum width.
                using (HomePreview form = new HomePreview())
                {
                    SavePreview(form, new Size(960, 640), directory, "home-compact");
                }

                using (HomePreview form = new HomePreview())
                {
                    SavePreview(form, new Size(760, 640), directory, "home-narrow");
                }

                using (HomePreview form = new HomePreview())
                {
                    SavePreview(form, new Size(360, 640), directory, "home-minimum");
                }

                using (HomePreview form = new HomePreview())
                {
                    SavePreview(form, new Size(1366, 768), directory, "home-desktop");
                }

                using (DashboardPreview form = new DashboardPreview())
                {
                    SavePreview(form, new Size(960, 640), directory, "dashboard-compact");
                }

                using (DashboardPreview form = new DashboardPreview())
                {
                    SavePreview(form, new Size(1366, 768), directory, "dashboard-desktop");
                }

                using (MedicinePreview form = new MedicinePreview())
                {
                    SavePreview(form, new Size(760, 720), directory, "medicine-compact");
                }

                using (MedicinePreview form = new MedicinePreview())
                {
                    SavePreview(form, new Size(1366, 768), directory, "medicine-desktop");
                }

                using (AgentPreview form = new AgentPreview())
                {
                    SavePreview(form, new Size(760, 640), directory, "employees-compact");
                }

                using (AgentPreview form = new AgentPreview())
                {
                    SavePreview(form, new Size(1024, 768), directory, "employees-desktop");
                }

                using (ManufacturerPreview form = new ManufacturerPreview())
                {
                    SavePreview(form, new Size(760, 640), directory, "manufacturers-compact");
                }

                using (ManufacturerPreview form = new ManufacturerPreview())
                {
                    SavePreview(form, new Size(1024, 768), directory, "manufacturers-desktop");
                }

                // The permissions form is built with the identifier "preview", an Arabic display
                // name and true as the third argument; this compact shot uses the form's default
                // presentation.
                using (EmployeeOperationPermissionsForm form = new EmployeeOperationPermissionsForm("preview", "موظف تجريبي", true))
                {
                    SavePreview(form, new Size(620, 500), directory, "permissions-compact");
                }

                using (EmployeeOperationPermissionsForm form = new EmployeeOperationPermissionsForm("preview", "Preview employee", true))
                {
                    // ApplyPresentation(true) is called after construction and before SavePreview,
                    // so the captured image reflects the switched presentation; the English
                    // display name passed to the constructor pairs with it in the "-english" file.
                    form.ApplyPresentation(true);
                    SavePreview(form, new Size(620, 500), directory, "permissions-compact-english");
                }

                using (SaudiCommercialSettingsForm form = new SaudiCommercialSettingsForm(true))
                {
                    SavePreview(form, new Size(620, 470), directory, "saudi-settings-compact");
                }

                using (PharmacyCompanyPreview form = new PharmacyCompanyPreview())
                {
                    SavePreview(form, new Size(760, 600), directory, "pharmacy-profile-compact");
                }

                using (PharmacyCompanyPreview form = new PharmacyCompanyPreview())
                {
                    SavePreview(form, new Size(1366, 768), directory, "pharmacy-profile-desktop");
                }

                using (InventoryHomeForm form = new InventoryHomeForm())
                {
                    SavePreview(form, new Size(760, 640), directory, "inventory-home-compact");
                }

                using (InventoryHomeForm form = new InventoryHomeForm())
                {
                    SavePreview(form, new Size(1366, 768), directory, "inventory-home-desktop");
                }

                // Inventory forms are captured in pairs, 860x560 labelled compact and 1120x700
                // labelled desktop, each constructed with the same flag so the pair differs only
                // in size.
                using (InventoryMovementForm form = new InventoryMovementForm(false))
                {
                    SavePreview(form, new Size(860, 560), directory, "inventory-movement-compact");
                }

                using (InventoryMovementForm form = new InventoryMovementForm(false))
                {
                    SavePreview(form, new Size(1120, 700), directory, "inventory-movement-desktop");
                }

                using (InventoryStockReportForm form = new InventoryStockReportForm(false))
                {
                    SavePreview(form, new Size(860, 560), directory, "inventory-stock-compact");
                }

                using (InventoryStockReportForm form = new InventoryStockReportForm(false))
                {
                    SavePreview(form, new Size(1120, 700), directory, "inventory-stock-desktop");
                }

                // The stock report form is constructed with true here instead of false, and these
                // shots are filed as "inventory-lots", so the flag is what separates this pair
                // from the stock pair captured just above.
                using (InventoryStockReportForm form = new InventoryStockReportForm(true))
                {
                    SavePreview(form, new Size(860, 560), directory, "inventory-lots-compact");
                }

                using (InventoryStockReportForm form = new InventoryStockReportForm(true))
                {
                    SavePreview(form, new Size(1120, 700), directory, "inventory-lots-desktop");
                }

                using (InventoryMovementSummaryForm form = new InventoryMovementSummaryForm(false))
                {
                    SavePreview(form, new Size(860, 560), directory, "inventory-summary-compact");
                }

                using (InventoryMovementSummaryForm form = new InventoryMovementSummaryForm(false))
                {
                    SavePreview(form, new Size(1120, 700), directory, "inventory-summary-desktop");
                }

                using (InventoryTurnoverForm form = new InventoryTurnoverForm(false))
                {
                    SavePreview(form, new Size(860, 560), directory, "inventory-turnover-compact");
                }

                using (InventoryTurnoverForm form = new InventoryTurnoverForm(false))
                {
                    SavePreview(form, new Size(1120, 700), directory, "inventory-turnover-desktop");
                }

                // The alerts pair breaks the same-flag pattern: the compact shot uses true and the
                // desktop shot below uses false, so the two images differ in constructor mode as
                // well as size.
                using (InventoryAlertsForm form = new InventoryAlertsForm(true))
                {
                    SavePreview(form, new Size(860, 560), directory, "inventory-alerts-compact");
                }

                using (InventoryAlertsForm form = new InventoryAlertsForm(false))
                {
                    SavePreview(form, new Size(1120, 700), directory, "inventory-alerts-desktop");
                }

                // InventoryOperationMode.Receipt selects the operation form's mode; receipt is the
                // only mode captured, at the same two sizes as the other inventory forms.
                using (InventoryOperationForm form = new InventoryOperationForm(InventoryOperationMode.Receipt, false))
                {
                    SavePreview(form, new Size(860, 560), directory, "inventory-receipt-compact");
                }

                using (InventoryOperationForm form = new InventoryOperationForm(InventoryOperationMode.Receipt, false))
                {
                    SavePreview(form, new Size(1120, 700), directory, "inventory-receipt-desktop");
                }

                using (AccountingHomeForm form = new AccountingHomeForm())
                {
                    SavePreview(form, new Size(760, 640), directory, "accounting-home-compact");
                }

                using (AccountingHomeForm form = new AccountingHomeForm())
                {
                    SavePreview(form, new Size(1366, 768), directory, "accounting-home-desktop");
                }

                // The general ledger gets three widths, 760, 960 and 1280, to show how its layout
                // steps between minimum, compact and desktop.
                using (GeneralLedgerPreview form = new GeneralLedgerPreview())
                {
                    SavePreview(form, new Size(760, 600), directory, "general-ledger-minimum");
                }

                using (GeneralLedgerPreview form = new GeneralLedgerPreview())
                {
                    SavePreview(form, new Size(960, 600), directory, "general-ledger-compact");
                }

                using (GeneralLedgerPreview form = new GeneralLedgerPreview())
                {
                    SavePreview(form, new Size(1280, 760), directory, "general-ledger-desktop");
                }

                // This block reproduces a user selecting the reports tab on the accounting home
                // form, so the capture shows that tab's content instead of the default page.
                using (AccountingHomeForm form = new AccountingHomeForm())
                {
                    // Require fetches the button from the form by the control name
                    // "accountingPageTab3"; the generic argument states the expected AntdUI.Button
                    // type.
                    AntdUI.Button reportsTab = Require<AntdUI.Button>(form, "accountingPageTab3");

                    // Control.OnClick is protected, so it is reached through reflection with the
                    // Instance and NonPublic flags. MethodInfo.Invoke dispatches virtually, so an
                    // OnClick override in the button type runs, and the click happens without the
                    // form ever being shown. If GetMethod returned null, the chained Invoke would
                    // throw NullReferenceException; the enclosing finally blocks would still run.
                    typeof(Control)
                        .GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(reportsTab, new object[] { EventArgs.Empty });
                    // The click is made before SavePreview so the sizing and capture both see the
                    // reports tab as selected.
                    SavePreview(form, new Size(760, 640), directory, "accounting-home-reports-tab-compact");
                }

                using (ChartOfAccountsForm form = new ChartOfAccountsForm(true))
                {
                    SavePreview(form, new Size(760, 640), directory, "chart-of-accounts-compact");
                }

                using (ChartOfAccountsForm form = new ChartOfAccountsForm(true))
                {
                    SavePreview(form, new Size(1366, 768), directory, "chart-of-accounts-desktop");
                }

                // The journal entries form receives an Arabic title, "Manual" and true; the same
                // three arguments are reused for every journal-entries shot, so only size and
                // theme vary.
                using (JournalEntriesForm form = new JournalEntriesForm("معاينة القيد اليومي", "Manual", true))
                {
                    SavePreview(form, new Size(760, 600), directory, "journal-entries-compact");
                }

                using (JournalEntriesForm form = new JournalEntriesForm("معاينة القيد اليومي", "Manual", true))
                {
                    SavePreview(form, new Size(1366, 768), directory, "journal-entries-desktop");
                }

                using (JournalEntriesQuickForm form = new JournalEntriesQuickForm(true))
                {
                    SavePreview(form, new Size(760, 600), directory, "quick-journal-compact");
                }

                using (JournalEntriesQuickForm form = new JournalEntriesQuickForm(true))
                {
                    SavePreview(form, new Size(1366, 768), directory, "quick-journal-desktop");
                }

                // The voucher form's first argument differs between shots: "ReceiptExternal" is
                // used for the receipt files and "PaymentInternal" for the payment files, each
                // captured at one size only.
                using (ReceiptVoucherForm form = new ReceiptVoucherForm("ReceiptExternal", true))
                {
                    SavePreview(form, new Size(960, 600), directory, "receipt-voucher-compact");
                }

                using (ReceiptVoucherForm form = new ReceiptVoucherForm("PaymentInternal", true))
                {
                    SavePreview(form, new Size(1366, 768), directory, "payment-voucher-desktop");
                }

                // The current ThemeMode is saved before any change so the finally block can put
                // back the setting, whatever it was, once the light and dark sweeps end or fail.
                string originalTheme = Properties.Setings.Default.ThemeMode;
                try
                {
                    // The mode is written, and UiTheme.Apply is called on a temporary form, before
                    // any light preview is constructed; each preview form is created after the
                    // switch rather than re-themed after creation.
                    Properties.Setings.Default.ThemeMode = "Light";
                    // The form is only a carrier for UiTheme.Apply and is disposed right away, so
                    // only effects of Apply beyond this form reach the previews that follow.
                    using (Form form = new Form())
                    {
                        UiTheme.Apply(form);
                    }

                    using (ReceiptVoucherForm form = new ReceiptVoucherForm("ReceiptExternal", true))
                    {
                        SavePreview(form, new Size(960, 600), directory, "receipt-voucher-light");
                    }

                    using (ManufacturerPreview form = new ManufacturerPreview())
                    {
                        SavePreview(form, new Size(1024, 768), directory, "manufacturers-light");
                    }

                    using (EmployeeOperationPermissionsForm form = new EmployeeOperationPermissionsForm("preview", "موظف تجريبي", true))
                    {
                        SavePreview(form, new Size(960, 640), directory, "permissions-light");
                    }

                    using (SaudiCommercialSettingsForm form = new SaudiCommercialSettingsForm(true))
                    {
                        SavePreview(form, new Size(960, 640), directory, "saudi-settings-light");
                    }

                    using (InventoryHomeForm form = new InventoryHomeForm())
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-home-light");
                    }

                    using (AccountingHomeForm form = new AccountingHomeForm())
                    {
                        SavePreview(form, new Size(1120, 700), directory, "accounting-home-light");
                    }
                    using (GeneralLedgerPreview form = new GeneralLedgerPreview())
                    {
                        SavePreview(form, new Size(960, 600), directory, "general-ledger-light");
                    }

                    using (JournalEntriesForm form = new JournalEntriesForm("معاينة القيد اليومي", "Manual", true))
                    {
                        SavePreview(form, new Size(960, 600), directory, "journal-entries-light");
                    }

                    using (AccountingReportsPreview form = new AccountingReportsPreview())
                    {
                        SavePreview(form, new Size(960, 640), directory, "accounting-reports-light");
                    }

                    using (AccountingIntegrityForm form = new AccountingIntegrityForm(true))
                    {
                        SavePreview(form, new Size(760, 520), directory, "accounting-integrity-light");
                    }

                    using (InventoryIntegrityForm form = new InventoryIntegrityForm(true))
                    {
                        SavePreview(form, new Size(760, 520), directory, "inventory-integrity-light");
                    }

                    // The reports-tab click is repeated under the light theme with the same
                    // reflection steps on a fresh form, because the earlier clicked form was
                    // disposed with its using block.
                    using (AccountingHomeForm form = new AccountingHomeForm())
                    {
                        AntdUI.Button reportsTab = Require<AntdUI.Button>(form, "accountingPageTab3");
                        typeof(Control)
                            .GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(reportsTab, new object[] { EventArgs.Empty });

                        SavePreview(form, new Size(760, 640), directory, "accounting-home-reports-tab-light");
                    }

                    using (PharmacyCompanyPreview form = new PharmacyCompanyPreview())
                    {
                        SavePreview(form, new Size(1366, 768), directory, "pharmacy-profile-light");
                    }

                    using (InventoryOperationForm form = new InventoryOperationForm(InventoryOperationMode.Receipt, false))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-receipt-light");
                    }

                    using (InventoryMovementForm form = new InventoryMovementForm(false))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-movement-light");
                    }

                    using (InventoryStockReportForm form = new InventoryStockReportForm(true))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-lots-light");
                    }

                    using (InventoryMovementSummaryForm form = new InventoryMovementSummaryForm(false))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-summary-light");
                    }

                    using (InventoryTurnoverForm form = new InventoryTurnoverForm(false))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-turnover-light");
                    }

                    using (InventoryAlertsForm form = new InventoryAlertsForm(false))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-alerts-light");
                    }

                    // The dark sweep runs inside the same try and is restored by the same saved
                    // value; it mirrors the light sweep except that the payment voucher replaces
                    // the receipt voucher and the reports-tab shot is not repeated.
                    Properties.Setings.Default.ThemeMode = "Dark";
                    using (Form form = new Form())
                    {
                        UiTheme.Apply(form);
                    }

                    using (ReceiptVoucherForm form = new ReceiptVoucherForm("PaymentInternal", true))
                    {
                        SavePreview(form, new Size(1366, 768), directory, "payment-voucher-dark");
                    }

                    using (ManufacturerPreview form = new ManufacturerPreview())
                    {
                        SavePreview(form, new Size(1024, 768), directory, "manufacturers-dark");
                    }

                    using (EmployeeOperationPermissionsForm form = new EmployeeOperationPermissionsForm("preview", "موظف تجريبي", true))
                    {
                        SavePreview(form, new Size(960, 640), directory, "permissions-dark");
                    }

                    using (SaudiCommercialSettingsForm form = new SaudiCommercialSettingsForm(true))
                    {
                        SavePreview(form, new Size(960, 640), directory, "saudi-settings-dark");
                    }

                    using (InventoryHomeForm form = new InventoryHomeForm())
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-home-dark");
                    }

                    using (AccountingHomeForm form = new AccountingHomeForm())
                    {
                        SavePreview(form, new Size(1120, 700), directory, "accounting-home-dark");
                    }
                    using (GeneralLedgerPreview form = new GeneralLedgerPreview())
                    {
                        SavePreview(form, new Size(960, 600), directory, "general-ledger-dark");
                    }

                    using (JournalEntriesForm form = new JournalEntriesForm("معاينة القيد اليومي", "Manual", true))
                    {
                        SavePreview(form, new Size(960, 600), directory, "journal-entries-dark");
                    }

                    using (AccountingReportsPreview form = new AccountingReportsPreview())
                    {
                        SavePreview(form, new Size(960, 640), directory, "accounting-reports-dark");
                    }

                    using (AccountingIntegrityForm form = new AccountingIntegrityForm(true))
                    {
                        SavePreview(form, new Size(760, 520), directory, "accounting-integrity-dark");
                    }

                    using (InventoryIntegrityForm form = new InventoryIntegrityForm(true))
                    {
                        SavePreview(form, new Size(760, 520), directory, "inventory-integrity-dark");
                    }

                    using (PharmacyCompanyPreview form = new PharmacyCompanyPreview())
                    {
                        SavePreview(form, new Size(1366, 768), directory, "pharmacy-profile-dark");
                    }

                    using (InventoryOperationForm form = new InventoryOperationForm(InventoryOperationMode.Receipt, false))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-receipt-dark");
                    }

                    using (InventoryMovementForm form = new InventoryMovementForm(false))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-movement-dark");
                    }

                    using (InventoryStockReportForm form = new InventoryStockReportForm(true))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-lots-dark");
                    }

                    using (InventoryMovementSummaryForm form = new InventoryMovementSummaryForm(false))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-summary-dark");
                    }

                    using (InventoryTurnoverForm form = new InventoryTurnoverForm(false))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-turnover-dark");
                    }

                    using (InventoryAlertsForm form = new InventoryAlertsForm(false))
                    {
                        SavePreview(form, new Size(1120, 700), directory, "inventory-alerts-dark");
                    }
                }
                finally
                {
                    // Restores the saved mode even when a capture threw, then applies it on
                    // another throwaway form so later captures run under the original theme again.
                    Properties.Setings.Default.ThemeMode = originalTheme;
                    using (Form restoreForm = new Form())
                    {
                        UiTheme.Apply(restoreForm);
                    }
                }

                // These report shots run after the theme restore but still inside the session, so
                // they use the original theme; the 760, 960 and 1366 widths are filed as compact,
                // minimum and desktop.
                using (AccountingReportsPreview form = new AccountingReportsPreview())
                {
                    SavePreview(form, new Size(760, 640), directory, "accounting-reports-compact");
                }

                using (AccountingReportsPreview form = new AccountingReportsPreview())
                {
                    SavePreview(form, new Size(960, 640), directory, "accounting-reports-minimum");
                }

                using (AccountingReportsPreview form = new AccountingReportsPreview())
                {
                    SavePreview(form, new Size(1366, 768), directory, "accounting-reports-desktop");
                }

                // The reports form is put into a summary state by hand instead of by running a
                // report: a table is injected into a private field and the private render method
                // is called on it.
                using (AccountingReportsPreview form = new AccountingReportsPreview())
                {
                    // Three decimal columns with Arabic headings for debit, credit and balance
                    // make up the injected summary table.
                    DataTable summary = new DataTable();
                    summary.Columns.Add("مدين", typeof(decimal));
                    summary.Columns.Add("دائن", typeof(decimal));
                    summary.Columns.Add("الرصيد", typeof(decimal));
                    // A single balanced row: debit 1250 and credit 1250 give balance 1250 - 1250 =
                    // 0, written as decimal literals so the values match the column type.
                    summary.Rows.Add(1250m, 1250m, 0m);

                    BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                    // The field is resolved on AccountingReportsForm but set on the preview
                    // instance; FieldInfo.SetValue accepts this only because the preview is an
                    // AccountingReportsForm, and otherwise throws ArgumentException. It must be
                    // set before RenderSummary runs, since that call passes no arguments.
                    typeof(AccountingReportsForm).GetField("currentTable", flags).SetValue(form, summary);
                    // RenderSummary takes no parameters, so null is passed as the argument array;
                    // it runs on the already-populated field before sizing and capture.
                    typeof(AccountingReportsForm).GetMethod("RenderSummary", flags).Invoke(form, null);
                    SavePreview(form, new Size(760, 640), directory, "accounting-reports-summary-compact");
                }
            }
            finally
            {
                // Clearing in finally ends the preview session whether or not the captures
                // succeeded, so the settings and billing previews that follow are drawn without a
                // session.
                SessionContext.Clear();
            }

            // Settings are captured at 360x570 and 960x720 under the restored original theme,
            // before the light and dark sweeps below repeat the same sizes.
            using (SettingsPreview form = new SettingsPreview())
            {
                SavePreview(form, new Size(360, 570), directory, "settings-compact");
            }

            using (SettingsPreview form = new SettingsPreview())
            {
                SavePreview(form, new Size(960, 720), directory, "settings-desktop");
            }

            // Each theme sweep saves the mode again under its own variable rather than reusing an
            // earlier one, so it restores whatever mode was current when that sweep began.
            string originalLanguageSettingsTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                Properties.Setings.Default.ThemeMode = "Light";
                using (Form form = new Form())
                {
                    UiTheme.Apply(form);
                }

                // LanguageSettingsForm gets true first in every shot; the file labels pair a
                // second argument of false with "rtl" and true with "ltr".
                using (LanguageSettingsForm form = new LanguageSettingsForm(true, false))
                {
                    SavePreview(form, new Size(560, 350), directory, "language-settings-rtl");
                }

                using (LanguageSettingsForm form = new LanguageSettingsForm(true, true))
                {
                    SavePreview(form, new Size(560, 350), directory, "language-settings-ltr");
                }

                using (LanguageSettingsForm form = new LanguageSettingsForm(true, false))
                {
                    SavePreview(form, new Size(420, 310), directory, "language-settings-rtl-compact");
                }

                // The dark language sweep adds an ltr compact shot at 420x310 that the light sweep
                // lacks, giving four dark images against three light ones.
                Properties.Setings.Default.ThemeMode = "Dark";
                using (Form form = new Form())
                {
                    UiTheme.Apply(form);
                }

                using (LanguageSettingsForm form = new LanguageSettingsForm(true, false))
                {
                    SavePreview(form, new Size(560, 350), directory, "language-settings-rtl-dark");
                }

                using (LanguageSettingsForm form = new LanguageSettingsForm(true, true))
                {
                    SavePreview(form, new Size(560, 350), directory, "language-settings-ltr-dark");
                }

                using (LanguageSettingsForm form = new LanguageSettingsForm(true, false))
                {
                    SavePreview(form, new Size(420, 310), directory, "language-settings-rtl-compact-dark");
                }

                using (LanguageSettingsForm form = new LanguageSettingsForm(true, true))
                {
                    SavePreview(form, new Size(420, 310), directory, "language-settings-ltr-compact-dark");
                }
            }
            finally
            {
                // Same restore pattern as the earlier sweep: write back the saved mode, then apply
                // it through a disposable form.
                Properties.Setings.Default.ThemeMode = originalLanguageSettingsTheme;
                using (Form restoreForm = new Form())
                {
                    UiTheme.Apply(restoreForm);
                }
            }

            // The configuration sweep covers settings, device, currency and tax forms in light
            // then dark, using the same sizes in both modes so the images line up pair by pair.
            string originalConfigurationTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                Properties.Setings.Default.ThemeMode = "Light";
                using (Form form = new Form())
                {
                    UiTheme.Apply(form);
                }

                using (SettingsPreview form = new SettingsPreview())
                {
                    SavePreview(form, new Size(360, 570), directory, "settings-compact-light");
                }

                using (SettingsPreview form = new SettingsPreview())
                {
                    SavePreview(form, new Size(960, 720), directory, "settings-desktop-light");
                }

                using (DeviceSettingsForm form = new DeviceSettingsForm(true))
                {
                    SavePreview(form, new Size(640, 520), directory, "device-settings-light");
                }

                using (DeviceSettingsForm form = new DeviceSettingsForm(true))
                {
                    SavePreview(form, new Size(480, 440), directory, "device-settings-compact-light");
                }

                // The currency form is captured at 900, 760 and 1024 wide, filed as compact,
                // narrow and desktop, always with the constructor arguments true and false.
                using (CurrencySettingsForm form = new CurrencySettingsForm(true, false))
                {
                    SavePreview(form, new Size(900, 650), directory, "currency-settings-compact-light");
                }

                using (CurrencySettingsForm form = new CurrencySettingsForm(true, false))
                {
                    SavePreview(form, new Size(760, 680), directory, "currency-settings-narrow-light");
                }

                using (CurrencySettingsForm form = new CurrencySettingsForm(true, false))
                {
                    SavePreview(form, new Size(1024, 680), directory, "currency-settings-desktop-light");
                }

                // Tax settings span 420x390 up to 1024x680, with the widest size labelled "wide"
                // rather than desktop.
                using (TaxSettingsForm form = new TaxSettingsForm(true))
                {
                    SavePreview(form, new Size(420, 390), directory, "tax-settings-compact-light");
                }

                using (TaxSettingsForm form = new TaxSettingsForm(true))
                {
                    SavePreview(form, new Size(600, 460), directory, "tax-settings-desktop-light");
                }

                using (TaxSettingsForm form = new TaxSettingsForm(true))
                {
                    SavePreview(form, new Size(1024, 680), directory, "tax-settings-wide-light");
                }

                Properties.Setings.Default.ThemeMode = "Dark";
                using (Form form = new Form())
                {
                    UiTheme.Apply(form);
                }

                using (SettingsPreview form = new SettingsPreview())
                {
                    SavePreview(form, new Size(360, 570), directory, "settings-compact-dark");
                }

                using (SettingsPreview form = new SettingsPreview())
                {
                    SavePreview(form, new Size(960, 720), directory, "settings-desktop-dark");
                }

                using (DeviceSettingsForm form = new DeviceSettingsForm(true))
                {
                    SavePreview(form, new Size(640, 520), directory, "device-settings-dark");
                }

                using (DeviceSettingsForm form = new DeviceSettingsForm(true))
                {
                    SavePreview(form, new Size(480, 440), directory, "device-settings-compact-dark");
                }

                using (CurrencySettingsForm form = new CurrencySettingsForm(true, false))
                {
                    SavePreview(form, new Size(900, 650), directory, "currency-settings-compact-dark");
                }

                using (CurrencySettingsForm form = new CurrencySettingsForm(true, false))
                {
                    SavePreview(form, new Size(760, 680), directory, "currency-settings-narrow-dark");
                }

                using (CurrencySettingsForm form = new CurrencySettingsForm(true, false))
                {
                    SavePreview(form, new Size(1024, 680), directory, "currency-settings-desktop-dark");
                }

                using (TaxSettingsForm form = new TaxSettingsForm(true))
                {
                    SavePreview(form, new Size(420, 390), directory, "tax-settings-compact-dark");
                }

                using (TaxSettingsForm form = new TaxSettingsForm(true))
                {
                    SavePreview(form, new Size(600, 460), directory, "tax-settings-desktop-dark");
                }

                using (TaxSettingsForm form = new TaxSettingsForm(true))
                {
                    SavePreview(form, new Size(1024, 680), directory, "tax-settings-wide-dark");
                }
            }
            finally
            {
                // Restores and re-applies the mode saved at the start of the configuration sweep.
                Properties.Setings.Default.ThemeMode = originalConfigurationTheme;
                using (Form configurationThemeRestore = new Form())
                {
                    UiTheme.Apply(configurationThemeRestore);
                }
            }

            // Billing and purchases are rendered outside any session and under the restored
            // original theme; billing is the only preview taken at 1440x900.
            using (BillingPreview form = new BillingPreview())
            {
                SavePreview(form, new Size(960, 640), directory, "billing-compact");
            }

            using (BillingPreview form = new BillingPreview())
            {
                SavePreview(form, new Size(1440, 900), directory, "billing-desktop");
            }

            using (PurchasesPreview form = new PurchasesPreview())
            {
                SavePreview(form, new Size(960, 640), directory, "purchases-compact");
            }

            // The final sweep needs a theme for every shot and a session for home and dashboard,
            // so each session start and clear is nested inside the theme try, keeping the theme
            // restore outermost.
            string originalDesktopTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                Properties.Setings.Default.ThemeMode = "Light";
                using (Form form = new Form())
                {
                    UiTheme.Apply(form);
                }

                // A new session is started for the light home and dashboard shots because the
                // earlier session was cleared; it is cleared again before the mode switches to
                // dark.
                SessionContext.Start("Preview", "Manager", null);
                try
                {
                    using (HomePreview form = new HomePreview())
                    {
                        SavePreview(form, new Size(1366, 768), directory, "home-desktop-light");
                    }

                    using (DashboardPreview form = new DashboardPreview())
                    {
                        SavePreview(form, new Size(1366, 768), directory, "dashboard-desktop-light");
                    }
                }
                finally
                {
                    SessionContext.Clear();
                }

                Properties.Setings.Default.ThemeMode = "Dark";
                using (Form form = new Form())
                {
                    UiTheme.Apply(form);
                }

                // The dark login shot is taken between the two sessions, so like the first login
                // captures it is rendered signed out.
                using (LoginPreview form = new LoginPreview())
                {
                    SavePreview(form, new Size(820, 600), directory, "login-desktop-dark");
                }

                SessionContext.Start("Preview", "Manager", null);
                try
                {
                    using (HomePreview form = new HomePreview())
                    {
                        SavePreview(form, new Size(1366, 768), directory, "home-desktop-dark");
                    }

                    using (DashboardPreview form = new DashboardPreview())
                    {
                        SavePreview(form, new Size(1366, 768), directory, "dashboard-desktop-dark");
                    }
                }
                finally
                {
                    SessionContext.Clear();
                }
            }
            finally
            {
                // Last restore: the original mode is written back and applied, so the theme is
                // left as it was when this sweep began.
                Properties.Setings.Default.ThemeMode = originalDesktopTheme;
                using (Form restoreForm = new Form())
                {
                    UiTheme.Apply(restoreForm);
                }
            }

            // Printed only after every capture and restore has completed; any exception above
            // skips this line, so the message appears only when the whole run finishes.
            Console.WriteLine("Layout fixture previews saved to " + Path.GetFullPath(directory));
        }
    }
}
