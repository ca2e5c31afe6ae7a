/*
 * Renders themed preview images of many application forms and checks that the configured UI font
 * survives GDI rendering and theme application. Each Save…Previews method shares one flow: it
 * creates the target directory, remembers Setings.Default.ThemeMode, then for "Light" and "Dark"
 * in turn sets that mode, builds fresh form instances and hands each to SavePreview with a size
 * and a file-name base. Variants pair ApplyPresentation(true) or an extra constructor argument
 * with "-english-" names. Every method restores the remembered mode in a finally block, so a
 * throwing form still leaves the setting as it was. VerifyFontUnits uses BitmapFace when
 * NativeFace is off.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PharmacyManagement.Domain;
using telvitia.Properties;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        // The gdi32 imports (CreateCompatibleDC, SelectObject, GetTextFace, DeleteObject, DeleteDC)
        // are declared once, in ResponsiveLayoutSelfTests.cs.
        /// <summary>
        /// The face that a bitmap's Graphics realises for font, where no screen DC can be made (Mono).
        /// </summary>
        private static string BitmapFace(Font font)
        {
            // A 1×1 bitmap is enough: only its Graphics is needed as the device context against
            // which ToLogFont resolves the font, and nothing is drawn on it.
            using (var bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // ToLogFont fills the LogFont object passed in rather than returning one, so the
                // instance must exist before the call.
                var logFont = new LogFont();
                font.ToLogFont(logFont, graphics);
                // FaceName holds the face Graphics resolved for the font, which VerifyFontUnits
                // compares with the font's family name.
                return logFont.FaceName;
            }
        }

        /// <summary>
        /// Runs two checks and throws InvalidOperationException on the first failure. First, the
        /// face GDI actually resolves for AppFonts.Create(10F) must equal the managed family name.
        /// Second, UiTheme.ApplyTo must keep a pixel-sized font's point size, both on first and
        /// repeated application.
        /// </summary>
        private static void VerifyFontUnits()
        {
            using (Font font = AppFonts.Create(10F))
            {
                // When NativeFace is false the DC, font handle and previous selection all stay
                // IntPtr.Zero and no native call is made; the face then comes from BitmapFace and
                // the finally block skips the release.
                IntPtr dc = NativeFace ? CreateCompatibleDC(IntPtr.Zero) : IntPtr.Zero;
                IntPtr handle = NativeFace ? font.ToHfont() : IntPtr.Zero;
                // SelectObject returns the font that was selected into the new DC before; it is
                // kept so it can be selected back before the handle from ToHfont is deleted.
                IntPtr previous = NativeFace ? SelectObject(dc, handle) : IntPtr.Zero;
                try
                {
                    // The builder's Capacity is passed to GetTextFace as the buffer length, so the
                    // native call writes at most 128 characters into it.
                    var face = new System.Text.StringBuilder(128);
                    if (NativeFace) GetTextFace(dc, face.Capacity, face);
                    else face.Append(BitmapFace(font));
                    // The configured family from UiTheme.LoadFontFamily, the family the managed
                    // Font settled on and the GDI face are printed side by side, so a mismatch can
                    // be located from the console output.
                    Console.WriteLine("Configured font: " + UiTheme.LoadFontFamily()
                        + "; resolved: " + font.FontFamily.Name
                        + "; GDI: " + face);
                    // Ordinal, case-insensitive comparison: if the family is "Tahoma" and GDI
                    // reports "tahoma" the check passes, while any other face name means GDI
                    // substituted a different font and the method throws.
                    if (!string.Equals(face.ToString(), font.FontFamily.Name,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("GDI text rendering substitutes the configured font: "
                            + face);
                    }
                }
                finally
                {
                    // The release order matters for GDI: the previous font is selected back first,
                    // so the HFONT is no longer selected into the DC when DeleteObject runs, and
                    // only then is the DC itself deleted.
                    if (NativeFace)
                    {
                        SelectObject(dc, previous);
                        DeleteObject(handle);
                        DeleteDC(dc);
                    }
                }
            }

            // The second check uses a 16-pixel Arial font, whose SizeInPoints depends on the DPI;
            // at 96 DPI it is 12 pt. If ApplyTo read the size 16 as points, the label would end up
            // at 16 pt, 4 pt above the source, and the 0.1 pt tolerance would fail.
            using (Label label = new Label())
            using (Font font = new Font("Arial", 16F, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                // The font is put on the label before the point size is read, so the comparison
                // uses exactly what ApplyTo receives.
                label.Font = font;
                float source = font.SizeInPoints;
                UiTheme.ApplyTo(label);
                if (Math.Abs(label.Font.SizeInPoints - source) > 0.1F)
                    throw new InvalidOperationException(
                        "Applying theme converts pixel font size into larger point size.");

                // Applying the theme a second time to the same label must give the same point
                // size; a drift on each call would show up here even if the first call passed.
                UiTheme.ApplyTo(label);
                if (Math.Abs(label.Font.SizeInPoints - source) > 0.1F)
                    throw new InvalidOperationException("Reapplying theme changes font size.");
            }
        }

        /// <summary>
        /// Saves previews of the accounting integrity, inventory integrity and period-close
        /// readiness forms, each at 760×520 in a default and an English variant, for both theme
        /// modes: twelve SavePreview calls in all.
        /// </summary>
        public static void SaveIntegrityPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            // The current mode is kept so the finally block can put it back after the loop has
            // overwritten it.
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    // UiTheme.Apply runs once on an empty form right after the mode changes and
                    // before any preview form is built; the form is disposed at once and never
                    // saved.
                    using (Form themeOnly = new Form())
                    {
                        UiTheme.Apply(themeOnly);
                    }
                    // The lower-cased mode becomes the last part of every file name, for example
                    // "accounting-integrity-dark".
                    string suffix = mode.ToLowerInvariant();
                    // Each variant gets its own form instance, so ApplyPresentation(true) on one
                    // instance cannot carry over into the next capture.
                    using (AccountingIntegrityForm accounting = new AccountingIntegrityForm(true))
                    {
                        SavePreview(accounting, new Size(760, 520), directory,
                            "accounting-integrity-" + suffix);
                    }
                    using (AccountingIntegrityForm accounting = new AccountingIntegrityForm(true))
                    {
                        // ApplyPresentation(true) is called before SavePreview, so the capture
                        // shows the form after that call; its file name carries "-english-".
                        accounting.ApplyPresentation(true);
                        SavePreview(accounting, new Size(760, 520), directory,
                            "accounting-integrity-english-" + suffix);
                    }
                    using (InventoryIntegrityForm inventory = new InventoryIntegrityForm(true))
                    {
                        SavePreview(inventory, new Size(760, 520), directory,
                            "inventory-integrity-" + suffix);
                    }
                    using (InventoryIntegrityForm inventory = new InventoryIntegrityForm(true))
                    {
                        inventory.ApplyPresentation(true);
                        SavePreview(inventory, new Size(760, 520), directory,
                            "inventory-integrity-english-" + suffix);
                    }
                    using (PeriodCloseReadinessForm readiness = new PeriodCloseReadinessForm(true))
                    {
                        SavePreview(readiness, new Size(760, 520), directory,
                            "period-readiness-" + suffix);
                    }
                    using (PeriodCloseReadinessForm readiness = new PeriodCloseReadinessForm(true))
                    {
                        readiness.ApplyPresentation(true);
                        SavePreview(readiness, new Size(760, 520), directory,
                            "period-readiness-english-" + suffix);
                    }
                }
            }
            finally
            {
                // The restore runs even when a form constructor or SavePreview throws. The theme
                // is reapplied on a throwaway form, just as after each mode change in the loop.
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures SystemMonitorForm three times per mode: once at 980×620, and twice at the
        /// smaller 760×540 size, the second of these after ApplyPresentation(true).
        /// </summary>
        public static void SaveSystemMonitorPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form())
                    {
                        UiTheme.Apply(themeOnly);
                    }

                    string suffix = mode.ToLowerInvariant();
                    using (SystemMonitorForm monitor = new SystemMonitorForm(true))
                    {
                        // The larger 980×620 size is saved under the plain "system-monitor-" name,
                        // and the 760×540 ones under "-compact-".
                        SavePreview(monitor, new Size(980, 620), directory,
                            "system-monitor-" + suffix);
                    }
                    using (SystemMonitorForm monitor = new SystemMonitorForm(true))
                    {
                        SavePreview(monitor, new Size(760, 540), directory,
                            "system-monitor-compact-" + suffix);
                    }
                    using (SystemMonitorForm monitor = new SystemMonitorForm(true))
                    {
                        monitor.ApplyPresentation(true);
                        SavePreview(monitor, new Size(760, 540), directory,
                            "system-monitor-compact-english-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures InventoryAlertsForm at 860×560 per mode, once as built and once after
        /// ApplyPresentation(true). Unlike most forms here it is constructed with false.
        /// </summary>
        public static void SaveInventoryAlertsPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form())
                    {
                        UiTheme.Apply(themeOnly);
                    }

                    string suffix = mode.ToLowerInvariant();
                    // Without the ApplyPresentation call the capture is saved under an "-arabic-"
                    // name.
                    using (InventoryAlertsForm alerts = new InventoryAlertsForm(false))
                    {
                        SavePreview(alerts, new Size(860, 560), directory,
                            "inventory-alerts-arabic-" + suffix);
                    }
                    using (InventoryAlertsForm alerts = new InventoryAlertsForm(false))
                    {
                        alerts.ApplyPresentation(true);
                        SavePreview(alerts, new Size(860, 560), directory,
                            "inventory-alerts-english-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Saves DatabaseSettingsForm at a 360-wide compact and a 760-wide desktop size, both 490
        /// high, and then the confirmation form it creates for a new database, in both languages,
        /// for each mode.
        /// </summary>
        public static void SaveDatabaseSettingsPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form()) { UiTheme.Apply(themeOnly); }
                    string suffix = mode.ToLowerInvariant();
                    using (DatabaseSettingsForm settings = new DatabaseSettingsForm(true))
                    {
                        SavePreview(settings, new Size(360, 490), directory,
                            "database-settings-compact-" + suffix);
                    }
                    using (DatabaseSettingsForm settings = new DatabaseSettingsForm(true))
                    {
                        SavePreview(settings, new Size(760, 490), directory,
                            "database-settings-desktop-" + suffix);
                    }
                    // The loop runs false then true; the flag goes to the constructor's second
                    // argument and picks the "arabic-" or "english-" part of the file name.
                    foreach (bool english in new[] { false, true })
                    {
                        // The confirmation form comes from CreateNewDatabaseConfirmation on a
                        // settings form, with fixed server and database names. Both objects are in
                        // using blocks, so the prompt is disposed first and then the settings
                        // form.
                        using (DatabaseSettingsForm settings = new DatabaseSettingsForm(true,
                            english))
                        using (Form prompt = settings.CreateNewDatabaseConfirmation(
                            "preview-server\\INSTANCE", "PreviewDb"))
                        {
                            // Only the prompt is captured here, at 360×340; the settings form that
                            // created it is never saved in this loop.
                            SavePreview(prompt, new Size(360, 340), directory,
                                "database-creation-compact-" + (english ? "english-" : "arabic-")
                                + suffix);
                        }
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures AccountingPeriodManagementForm per mode at a compact size derived from its own
        /// minimum height and at a fixed 1024×650, each in a default and an English variant.
        /// </summary>
        public static void SaveAccountingPeriodPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form()) { UiTheme.Apply(themeOnly); }
                    string suffix = mode.ToLowerInvariant();
                    // The compact height is computed from this same instance before SavePreview is
                    // called, so it reflects the form's own MinimumSize and frame.
                    using (AccountingPeriodManagementForm compact =
                        new AccountingPeriodManagementForm(true))
                    {
                        // Height minus ClientSize.Height is the non-client frame; taking it from
                        // MinimumSize.Height gives the client height at the form's minimum outer
                        // height. For example, with MinimumSize.Height 560, Height 600 and
                        // ClientSize.Height 561, the frame is 39 and the preview height 521.
                        SavePreview(compact, new Size(760,
                                compact.MinimumSize.Height - (compact.Height
                                    - compact.ClientSize.Height)),
                            directory, "accounting-period-compact-" + suffix);
                    }
                    using (AccountingPeriodManagementForm wide =
                        new AccountingPeriodManagementForm(true))
                    {
                        SavePreview(wide, new Size(1024, 650), directory,
                            "accounting-period-wide-" + suffix);
                    }
                    using (AccountingPeriodManagementForm compact =
                        new AccountingPeriodManagementForm(true))
                    {
                        // The same minimum-height sum is worked out again for the English
                        // instance, after ApplyPresentation(true) has run.
                        compact.ApplyPresentation(true);
                        SavePreview(compact, new Size(760,
                                compact.MinimumSize.Height - (compact.Height
                                    - compact.ClientSize.Height)),
                            directory, "accounting-period-compact-english-" + suffix);
                    }
                    using (AccountingPeriodManagementForm wide =
                        new AccountingPeriodManagementForm(true))
                    {
                        wide.ApplyPresentation(true);
                        SavePreview(wide, new Size(1024, 650), directory,
                            "accounting-period-wide-english-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures QuarantineResolutionForm at 760×560 and 1100×680 per mode, with no English
        /// variant.
        /// </summary>
        public static void SaveQuarantinePreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form()) { UiTheme.Apply(themeOnly); }
                    string suffix = mode.ToLowerInvariant();
                    // A fresh instance per size keeps one capture from starting with the other's
                    // state.
                    using (QuarantineResolutionForm compact = new QuarantineResolutionForm(true))
                    {
                        SavePreview(compact, new Size(760, 560), directory,
                            "quarantine-compact-" + suffix);
                    }
                    using (QuarantineResolutionForm wide = new QuarantineResolutionForm(true))
                    {
                        SavePreview(wide, new Size(1100, 680), directory, "quarantine-wide-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures ReportPrintOptionsDialog at 580×500 and 800×600 per mode, plus the 580×500 size
        /// again after ApplyPresentation(true).
        /// </summary>
        public static void SaveReportPrintOptionsPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form()) { UiTheme.Apply(themeOnly); }
                    // A fixed sample profile is built once per mode and shared by all three
                    // dialogs in that pass, so every capture in a pass shows the same pharmacy
                    // details.
                    var profile = new PharmacyProfile
                    {
                        NameAr = "صيدلية المهندس",
                        TaxNo = "123456789",
                        CommercialRegNo = "QA-100",
                        Mobile = "700000000",
                        Address = "عدن",
                        Website = "pharmacy.example"
                    };
                    string suffix = mode.ToLowerInvariant();
                    // The dialog gets the sample profile, true and null as its three arguments;
                    // the English variant below is built the same way.
                    using (ReportPrintOptionsDialog compact = new ReportPrintOptionsDialog(
                        profile, true, null))
                    {
                        SavePreview(compact, new Size(580, 500), directory,
                            "report-print-options-compact-" + suffix);
                    }
                    using (ReportPrintOptionsDialog wide = new ReportPrintOptionsDialog(
                        profile, true, null))
                    {
                        SavePreview(wide, new Size(800, 600), directory,
                            "report-print-options-wide-" + suffix);
                    }
                    using (ReportPrintOptionsDialog compact = new ReportPrintOptionsDialog(
                        profile, true, null))
                    {
                        compact.ApplyPresentation(true);
                        SavePreview(compact, new Size(580, 500), directory,
                            "report-print-options-compact-english-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures OperationalReportBuilderForm at 760×560 and 1120×720 per mode. Each instance
        /// gets true and two null arguments, and there is no English variant.
        /// </summary>
        public static void SaveOperationalReportPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form()) { UiTheme.Apply(themeOnly); }

                    string suffix = mode.ToLowerInvariant();
                    using (OperationalReportBuilderForm builder =
                        new OperationalReportBuilderForm(true, null, null))
                    {
                        SavePreview(builder, new Size(760, 560), directory,
                            "operational-report-compact-" + suffix);
                    }
                    using (OperationalReportBuilderForm builder =
                        new OperationalReportBuilderForm(true, null, null))
                    {
                        SavePreview(builder, new Size(1120, 720), directory,
                            "operational-report-wide-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures ExcelDataTransferForm at 520×470 and 900×600 per mode, plus an English variant
        /// at the 520×470 size.
        /// </summary>
        public static void SaveExcelTransferPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form()) { UiTheme.Apply(themeOnly); }

                    string suffix = mode.ToLowerInvariant();
                    using (ExcelDataTransferForm transfer = new ExcelDataTransferForm(true))
                    {
                        SavePreview(transfer, new Size(520, 470), directory,
                            "excel-transfer-compact-" + suffix);
                    }
                    using (ExcelDataTransferForm transfer = new ExcelDataTransferForm(true))
                    {
                        SavePreview(transfer, new Size(900, 600), directory,
                            "excel-transfer-wide-" + suffix);
                    }
                    // The English variant reuses the compact 520×470 size, so it can be set
                    // against the default compact capture of the same mode.
                    using (ExcelDataTransferForm transfer = new ExcelDataTransferForm(true))
                    {
                        transfer.ApplyPresentation(true);
                        SavePreview(transfer, new Size(520, 470), directory,
                            "excel-transfer-compact-english-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures QaCsvImportForm at 720×520 and 1024×720 per mode under "excel-import-" names.
        /// </summary>
        public static void SaveExcelImportPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form()) { UiTheme.Apply(themeOnly); }

                    string suffix = mode.ToLowerInvariant();
                    using (QaCsvImportForm import = new QaCsvImportForm(true))
                    {
                        SavePreview(import, new Size(720, 520), directory,
                            "excel-import-compact-" + suffix);
                    }
                    using (QaCsvImportForm import = new QaCsvImportForm(true))
                    {
                        SavePreview(import, new Size(1024, 720), directory,
                            "excel-import-wide-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures MedicineCatalogImportForm at the same two sizes as the Excel import previews,
        /// 720×520 and 1024×720, under "catalog-import-" names.
        /// </summary>
        public static void SaveMedicineCatalogImportPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form()) { UiTheme.Apply(themeOnly); }

                    string suffix = mode.ToLowerInvariant();
                    using (MedicineCatalogImportForm catalog =
                        new MedicineCatalogImportForm(true))
                    {
                        SavePreview(catalog, new Size(720, 520), directory,
                            "catalog-import-compact-" + suffix);
                    }
                    using (MedicineCatalogImportForm catalog =
                        new MedicineCatalogImportForm(true))
                    {
                        SavePreview(catalog, new Size(1024, 720), directory,
                            "catalog-import-wide-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures MedicineQuickSearchForm at 380×340 and 760×480 per mode, each with the same
        /// fixed search text, in a default and an English variant.
        /// </summary>
        public static void SaveQuickSearchPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form()) { UiTheme.Apply(themeOnly); }

                    string suffix = mode.ToLowerInvariant();
                    using (MedicineQuickSearchForm compact =
                        new MedicineQuickSearchForm("باراسيتامول 500 mg", true))
                    {
                        SavePreview(compact, new Size(380, 340), directory,
                            "quick-search-compact-" + suffix);
                    }
                    using (MedicineQuickSearchForm wide =
                        new MedicineQuickSearchForm("باراسيتامول 500 mg", true))
                    {
                        SavePreview(wide, new Size(760, 480), directory,
                            "quick-search-wide-" + suffix);
                    }
                    // Here the English variant comes from a third constructor argument of true
                    // rather than from ApplyPresentation; the file name carries "-english-" as
                    // elsewhere.
                    using (MedicineQuickSearchForm compact =
                        new MedicineQuickSearchForm("باراسيتامول 500 mg", true, true))
                    {
                        SavePreview(compact, new Size(380, 340), directory,
                            "quick-search-compact-english-" + suffix);
                    }
                    using (MedicineQuickSearchForm wide =
                        new MedicineQuickSearchForm("باراسيتامول 500 mg", true, true))
                    {
                        SavePreview(wide, new Size(760, 480), directory,
                            "quick-search-wide-english-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures CommercialSalesReturnForm at 760×560 and 1080×680 per mode. Every instance gets
        /// Guid.Empty as its first argument, and the English pair adds a third argument of true.
        /// </summary>
        public static void SaveCommercialReturnPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form())
                    {
                        UiTheme.Apply(themeOnly);
                    }

                    string suffix = mode.ToLowerInvariant();
                    // Guid.Empty is passed as the identifier in all four constructions, so every
                    // capture in this method uses the same value.
                    using (CommercialSalesReturnForm returns =
                        new CommercialSalesReturnForm(Guid.Empty, true))
                    {
                        SavePreview(returns, new Size(760, 560), directory,
                            "commercial-return-compact-" + suffix);
                    }
                    using (CommercialSalesReturnForm returns =
                        new CommercialSalesReturnForm(Guid.Empty, true))
                    {
                        SavePreview(returns, new Size(1080, 680), directory,
                            "commercial-return-wide-" + suffix);
                    }
                    using (CommercialSalesReturnForm returns =
                        new CommercialSalesReturnForm(Guid.Empty, true, true))
                    {
                        SavePreview(returns, new Size(760, 560), directory,
                            "commercial-return-compact-english-" + suffix);
                    }
                    using (CommercialSalesReturnForm returns =
                        new CommercialSalesReturnForm(Guid.Empty, true, true))
                    {
                        SavePreview(returns, new Size(1080, 680), directory,
                            "commercial-return-wide-english-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures CommercialSalesReturnHistoryForm with Guid.Empty at 700×500 and 1080×650 per
        /// mode, with no English variant.
        /// </summary>
        public static void SaveReturnHistoryPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    using (Form themeOnly = new Form())
                    {
                        UiTheme.Apply(themeOnly);
                    }

                    string suffix = mode.ToLowerInvariant();
                    using (CommercialSalesReturnHistoryForm history =
                        new CommercialSalesReturnHistoryForm(Guid.Empty, true))
                    {
                        SavePreview(history, new Size(700, 500), directory,
                            "return-history-compact-" + suffix);
                    }
                    using (CommercialSalesReturnHistoryForm history =
                        new CommercialSalesReturnHistoryForm(Guid.Empty, true))
                    {
                        SavePreview(history, new Size(1080, 650), directory,
                            "return-history-wide-" + suffix);
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = original;
                using (Form restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Captures five inventory report forms at 860×560 per mode under "-after-" names. Unlike
        /// the other methods here, it sets ThemeMode without running UiTheme.Apply on a throwaway
        /// form, either per mode or in the finally block.
        /// </summary>
        public static void SaveInventoryReportPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    string suffix = mode.ToLowerInvariant();
                    // The first constructor argument is false here and true for the next instance;
                    // the two captures are saved as "inventory-stock-after-" and
                    // "inventory-lots-after-".
                    using (InventoryStockReportForm stock =
                        new InventoryStockReportForm(false, false))
                    {
                        SavePreview(stock, new Size(860, 560), directory,
                            "inventory-stock-after-" + suffix);
                    }
                    using (InventoryStockReportForm lots =
                        new InventoryStockReportForm(true, false))
                    {
                        SavePreview(lots, new Size(860, 560), directory,
                            "inventory-lots-after-" + suffix);
                    }
                    // The movement summary, turnover and alerts forms are each constructed with
                    // false and captured at the same 860×560 size as the stock forms.
                    using (InventoryMovementSummaryForm summary =
                        new InventoryMovementSummaryForm(false))
                    {
                        SavePreview(summary, new Size(860, 560), directory,
                            "inventory-summary-after-" + suffix);
                    }
                    using (InventoryTurnoverForm turnover =
                        new InventoryTurnoverForm(false))
                    {
                        SavePreview(turnover, new Size(860, 560), directory,
                            "inventory-turnover-after-" + suffix);
                    }
                    using (InventoryAlertsForm alerts = new InventoryAlertsForm(false))
                    {
                        SavePreview(alerts, new Size(860, 560), directory,
                            "inventory-alerts-after-" + suffix);
                    }
                }
            }
            finally
            {
                // Only the setting is put back here; no form is themed again after the restore.
                Setings.Default.ThemeMode = original;
            }
        }
    }
}
