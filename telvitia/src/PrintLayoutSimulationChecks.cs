/*
 * Runs a chain of offscreen print-rendering and form checks. Each check throws
 * InvalidOperationException at the first mismatch, so a single exception ends the run. Run creates
 * the output directory and then exercises several pieces in turn: identity-header rendering, the
 * report options dialog, invoice header capture from the sales and purchase forms, the orientation
 * choice, and multi-page table rendering to PNG files. Every page is drawn by passing a
 * PrintPageEventArgs built over a Bitmap's Graphics to TablePrintLayout.PrintPage, repeating while
 * HasMorePages is set. Call order matters: identity-rtl-wide-logo.png from VerifyIdentityMatrix is
 * read by later identity and dialog checks, and qa-report-logo.png must exist before the branded
 * credit notes and report variants render.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Static holder for the simulation. It keeps no state between calls; everything it shares
    /// passes through files in the output directory.
    /// </summary>
    internal static class PrintLayoutSimulationChecks
    {
        /// <summary>
        /// Entry point. It needs a non-blank directory, which is created if absent. It writes PNG
        /// pages and progress lines to the console, and any failed check propagates as an
        /// exception.
        /// </summary>
        internal static void Run(string outputDirectory)
        {
            // Null, empty and whitespace-only paths all throw ArgumentException before anything is
            // written.
            if (string.IsNullOrWhiteSpace(outputDirectory)) throw new ArgumentException("مسار مخرجات محاكاة الطباعة مطلوب.", nameof(outputDirectory));
            Directory.CreateDirectory(outputDirectory);
            // Called once before any layout is constructed, measured or drawn.
            AppFonts.Initialize();
            VerifyIdentityMatrix(outputDirectory);
            VerifyIdentityDialog(outputDirectory);
            VerifyCommerceRawSummaryValues();
            VerifyInvoiceHeaderValues();
            // Pins the orientation rule. An explicit Portrait stays portrait even with 14 columns,
            // and an explicit Landscape wins even with 2. With null options the column count
            // decides: 6 columns go landscape and 5 stay portrait.
            if (DataTablePrintPreview.ShouldUseLandscape(new ReportPrintOptions { Orientation = ReportPageOrientation.Portrait }, 14)
                || !DataTablePrintPreview.ShouldUseLandscape(new ReportPrintOptions { Orientation = ReportPageOrientation.Landscape }, 2)
                || !DataTablePrintPreview.ShouldUseLandscape(null, 6)
                || DataTablePrintPreview.ShouldUseLandscape(null, 5))
                throw new InvalidOperationException("خيار اتجاه التقرير لا يتحكم في صفحة الطباعة كما هو متوقع.");
            // A 1240x1754 page with 60-pixel margins on every side leaves a 1120x1634 content
            // rectangle. The two calls differ only in text direction.
            Render(outputDirectory, "rtl-a4", new Size(1240, 1754), new Margins(60, 60, 60, 60), true);
            Render(outputDirectory, "ltr-a4", new Size(1240, 1754), new Margins(60, 60, 60, 60), false);
            // Compact credit notes in RTL and then LTR (english false means RTL), followed by the
            // long-reason variants in the same order.
            RenderReturnCreditNote(outputDirectory, false);
            RenderReturnCreditNote(outputDirectory, true);
            RenderReturnCreditNote(outputDirectory, false, true);
            RenderReturnCreditNote(outputDirectory, true, true);
            // Narrow thermal-style pages. Subtracting both margins leaves 590 and 424 pixels of
            // content width, which tests how the same 18-row table pages on small widths.
            Render(outputDirectory, "rtl-thermal-80", new Size(630, 1400), new Margins(20, 20, 20, 20), true);
            Render(outputDirectory, "rtl-thermal-58", new Size(456, 1400), new Margins(16, 16, 16, 16), true);
            // This logo must be saved before the calls below, because RenderReturnCreditNote and
            // RenderReportVariant both load it from this path.
            string logoPath = Path.Combine(outputDirectory, "qa-report-logo.png");
            using (Bitmap logo = new Bitmap(64, 64))
            using (Graphics graphic = Graphics.FromImage(logo))
            {
                graphic.Clear(Color.FromArgb(25, 112, 85));
                // The font is disposed right after drawing the text. The logo is saved while the
                // Graphics is still open, inside the same using block.
                using (Font font = new Font(FontFamily.GenericSansSerif, 20f, FontStyle.Bold)) graphic.DrawString("QA", font, Brushes.White, new PointF(4f, 14f));
                logo.Save(logoPath, ImageFormat.Png);
            }
            // Branded many-line credit notes pass both longReason and brandedManyLines. The file
            // name then takes the -branded-many-lines suffix, because that flag is checked first.
            RenderReturnCreditNote(outputDirectory, false, true, true);
            RenderReturnCreditNote(outputDirectory, true, true, true);
            // The landscape variant swaps width and height to 1754x1240. The long-address variant
            // uses a smaller 840x1188 page so that the wrapped identity header takes a large share
            // of it.
            RenderReportVariant(outputDirectory, "report-branded-portrait-compact", new Size(1240, 1754), ReportPageOrientation.Portrait, ReportDensity.Compact, logoPath, false);
            RenderReportVariant(outputDirectory, "report-branded-landscape-detailed", new Size(1754, 1240), ReportPageOrientation.Landscape, ReportDensity.Standard, logoPath, false);
            RenderReportVariant(outputDirectory, "report-branded-long-address", new Size(840, 1188), ReportPageOrientation.Portrait, ReportDensity.Standard, logoPath, true);
        }

        /// <summary>
        /// For each of the four direction × logo-shape combinations, this renders a full identity
        /// header, checks the logo's aspect ratio, and proves that hiding any one of the seven
        /// fields leaves no trace. It then checks a fully hidden identity and the oversized-header
        /// rejection.
        /// </summary>
        private static void VerifyIdentityMatrix(string outputDirectory)
        {
            // Counting: each of the four combinations adds 1 render case plus 7 hidden-field
            // cases, giving 32. The two fully hidden renders bring it to 34, and the oversized
            // rejection to 35.
            int cases = 0;
            foreach (bool rightToLeft in new[] { true, false })
                foreach (bool wide in new[] { true, false })
                {
                    string label = "identity-" + (rightToLeft ? "rtl" : "ltr") + (wide ? "-wide" : "-tall");
                    string logoPath = Path.Combine(outputDirectory, label + "-logo.png");
                    // Wide logos are 280x40 and tall ones 40x280, a 7:1 ratio. The solid magenta
                    // fill lets the logo's pixels be found below by exact colour match.
                    using (Bitmap logo = new Bitmap(wide ? 280 : 40, wide ? 40 : 280))
                    using (Graphics graphic = Graphics.FromImage(logo))
                    {
                        graphic.Clear(Color.Magenta);
                        logo.Save(logoPath, ImageFormat.Png);
                    }
                    // Repeating the company name six times gives a long name. Every identity value
                    // is filled in and every Show flag is on.
                    ReportPrintOptions options = new ReportPrintOptions
                    {
                        CompanyName = string.Join(" ", Enumerable.Repeat(rightToLeft ? "صيدلية الرعاية الصحية المركزية" : "Central Healthcare Pharmacy", 6)),
                        Address = "Aden / عدن", Mobile = "700000000", TaxNumber = "000123456789", CommercialRegistration = "CR-001", Website = "pharmacy.example", LogoPath = logoPath,
                        ShowCompanyName = true, ShowAddress = true, ShowMobile = true, ShowTaxNumber = true, ShowCommercialRegistration = true, ShowWebsite = true, ShowLogo = true
                    };
                    // The page is 840x1188 and the content rectangle starts at 70,70 with size
                    // 700x1048. RenderIdentityForComparison uses the same geometry so that its
                    // bitmaps can be compared with each other.
                    using (DataTable data = CreateSampleTable())
                    using (DataTablePrintPreview.TablePrintLayout layout = new DataTablePrintPreview.TablePrintLayout("Identity QA", "", data, rightToLeft, options))
                    using (Bitmap bitmap = new Bitmap(840, 1188))
                    using (Graphics graphic = Graphics.FromImage(bitmap))
                    {
                        graphic.Clear(Color.White);
                        PrintPageEventArgs page = new PrintPageEventArgs(graphic, new Rectangle(70, 70, 700, 1048), new Rectangle(0, 0, 840, 1188), new PageSettings());
                        layout.PrintPage(null, page);
                        // The header must be taller than 100 pixels. All 18 sample rows must fit
                        // on this one page, with no further page requested.
                        if (layout.LastIdentityHeaderHeight <= 100 || layout.RenderedRowCount != data.Rows.Count || page.HasMorePages) throw new InvalidOperationException("Identity matrix lost text or rows: " + label);
                        // The bounds start inverted. If no magenta pixel is found, maxX stays at
                        // -1 and the width becomes -1 - 840 + 1 = -840, which the check below
                        // rejects.
                        int minX = 840, maxX = -1, minY = 1188, maxY = -1;
                        // Only the top 70 rows of the content area are scanned, across its full
                        // 700-pixel width. A logo drawn lower down is not found, or is measured
                        // only partly.
                        for (int y = 70; y < 140; y++)
                            for (int x = 70; x < 770; x++)
                                if (bitmap.GetPixel(x, y).ToArgb() == Color.Magenta.ToArgb())
                                {
                                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                                }
                        int width = maxX - minX + 1, height = maxY - minY + 1;
                        // A wide logo needs width ≥ 6 × height, and a tall logo needs the reverse.
                        // Scaling that keeps 280x40 proportional gives 7:1 and passes, while
                        // stretching it to 120x40 gives 3:1 and fails.
                        if (width <= 0 || height <= 0 || (wide ? width < height * 6 : height < width * 6)) throw new InvalidOperationException("Logo aspect ratio or placement failed: " + label);
                        bitmap.Save(Path.Combine(outputDirectory, label + ".png"), ImageFormat.Png);
                        cases++;
                    }
                    // Each field is checked two ways. One copy only turns its Show flag off; a
                    // second copy also clears the value to an empty string. The two renders must
                    // match pixel for pixel, so a hidden field may contribute no text and no
                    // reserved space.
                    foreach (string field in new[] { "CompanyName", "Address", "Mobile", "TaxNumber", "CommercialRegistration", "Website", "LogoPath" })
                    {
                        ReportPrintOptions singleHidden = options.Copy();
                        // LogoPath's flag is ShowLogo. Every other field's flag is "Show" plus the
                        // field name, for example ShowTaxNumber.
                        string visibilityProperty = field == "LogoPath" ? "ShowLogo" : "Show" + field;
                        // The flag is set by reflection, so the property can be non-public. A
                        // missing property makes GetProperty return null, and SetValue then
                        // throws.
                        typeof(ReportPrintOptions).GetProperty(visibilityProperty, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(singleHidden, false, null);
                        // The second copy is taken after the flag is cleared, so the two renders
                        // differ only in the field's value.
                        ReportPrintOptions clearedValue = singleHidden.Copy();
                        typeof(ReportPrintOptions).GetProperty(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(clearedValue, "", null);
                        using (Bitmap withHidden = RenderIdentityForComparison(singleHidden, rightToLeft))
                        using (Bitmap withoutAvailable = RenderIdentityForComparison(clearedValue, rightToLeft))
                        {
                            // A full-page comparison over all 840x1188 pixels. Any difference,
                            // even outside the header, counts as a leak.
                            for (int y = 0; y < withHidden.Height; y++)
                                for (int x = 0; x < withHidden.Width; x++)
                                    if (withHidden.GetPixel(x, y) != withoutAvailable.GetPixel(x, y)) throw new InvalidOperationException("Hidden identity field leaked: " + field);
                        }
                        cases++;
                    }
                }
            // Every identity value is set here but all Show flags keep their defaults. The render
            // must be identical to one made from empty options, so default flags hide everything,
            // including the space a header would take.
            foreach (bool rightToLeft in new[] { true, false })
            {
                // This reuses the wide RTL logo written by the first loop, so that loop must run
                // first.
                using (Bitmap bitmap = RenderIdentityForComparison(new ReportPrintOptions { CompanyName = "Hidden pharmacy", Address = "Hidden address", Mobile = "777", TaxNumber = "123", CommercialRegistration = "CR", Website = "hidden.example", LogoPath = Path.Combine(outputDirectory, "identity-rtl-wide-logo.png") }, rightToLeft))
                using (Bitmap emptyIdentity = RenderIdentityForComparison(new ReportPrintOptions(), rightToLeft))
                {
                    for (int y = 0; y < bitmap.Height; y++)
                        for (int x = 0; x < bitmap.Width; x++)
                            if (bitmap.GetPixel(x, y) != emptyIdentity.GetPixel(x, y)) throw new InvalidOperationException("Hidden identity retained text, logo or space.");
                    bitmap.Save(Path.Combine(outputDirectory, rightToLeft ? "identity-hidden-rtl.png" : "identity-hidden-ltr.png"), ImageFormat.Png);
                }
                cases++;
            }
            // Repeating the name 500 times on a 300x300 page with a 260x260 content area gives a
            // header that cannot fit. PrintPage must throw rather than draw a clipped header.
            using (DataTable data = CreateSampleTable())
            using (DataTablePrintPreview.TablePrintLayout layout = new DataTablePrintPreview.TablePrintLayout("QA", "", data, true, new ReportPrintOptions { CompanyName = string.Join(" ", Enumerable.Repeat("اسم المنشأة الطويل", 500)), ShowCompanyName = true }))
            using (Bitmap bitmap = new Bitmap(300, 300))
            using (Graphics graphic = Graphics.FromImage(bitmap))
            {
                bool rejected = false;
                // Only an InvalidOperationException is caught here, and only a message containing
                // the expected phrase counts as a rejection. Any other exception propagates out of
                // Run.
                try { layout.PrintPage(null, new PrintPageEventArgs(graphic, new Rectangle(20, 20, 260, 260), new Rectangle(0, 0, 300, 300), new PageSettings())); }
                catch (InvalidOperationException exception) { rejected = exception.Message.Contains("ترويسة التقرير أطول"); }
                // RenderedRowCount must still be zero, so the rejection has to happen before any
                // table row is drawn.
                if (!rejected || layout.RenderedRowCount != 0) throw new InvalidOperationException("Oversized identity must reject before rows.");
                cases++;
            }
            Console.WriteLine("Identity matrix passed. Cases={0}; RTL/LTR; long name; wide/tall logo; seven hidden fields; entirely hidden identity; oversized rejection; PersistentWrites=0.", cases);
        }

        /// <summary>
        /// Renders the first page of the sample table with the given identity options into a new
        /// 840x1188 bitmap. On success the caller owns the bitmap and must dispose it.
        /// </summary>
        private static Bitmap RenderIdentityForComparison(ReportPrintOptions options, bool rightToLeft)
        {
            Bitmap bitmap = new Bitmap(840, 1188);
            // The bitmap is disposed and the exception rethrown if layout construction or printing
            // fails, so a failed render leaks no GDI object.
            try
            {
                using (DataTable data = CreateSampleTable())
                using (DataTablePrintPreview.TablePrintLayout layout = new DataTablePrintPreview.TablePrintLayout("Identity QA", "", data, rightToLeft, options))
                using (Graphics graphic = Graphics.FromImage(bitmap))
                {
                    graphic.Clear(Color.White);
                    // Only one page is drawn and HasMorePages is ignored. The comparisons only
                    // need the header and the first rows.
                    layout.PrintPage(null, new PrintPageEventArgs(graphic, new Rectangle(70, 70, 700, 1048), new Rectangle(0, 0, 840, 1188), new PageSettings()));
                }
                return bitmap;
            }
            catch
            {
                bitmap.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Drives the real options dialog offscreen through its named controls. It covers checkbox
        /// mapping, unavailable fields, cancel, and a logo file that turns corrupt while the dialog
        /// is open.
        /// </summary>
        private static void VerifyIdentityDialog(string outputDirectory)
        {
            // Counting: the first block adds 2 directions × 2 choices = 4. The second adds 3 per
            // direction (two missing-profile variants plus cancel), giving 6. The third adds 2 per
            // direction, giving 4. The total is 14.
            int cases = 0;
            foreach (bool leftToRight in new[] { false, true })
            {
                foreach (bool show in new[] { false, true })
                {
                    // Every profile field is filled in, with mixed Arabic, Latin and digits. The
                    // logo is the wide PNG written by VerifyIdentityMatrix.
                    var profile = new PharmacyProfile { NameAr = "صيدلية الرعاية — 500 mg", NameEn = "Care Pharmacy — 500 mg", TaxNo = "000123", CommercialRegNo = "CR-001", Mobile = "777000000", Address = "عدن / Aden", Website = "pharmacy.example", LogoPath = Path.Combine(outputDirectory, "identity-rtl-wide-logo.png") };
                    using (var dialog = new ReportPrintOptionsDialog(profile, false, null, leftToRight))
                    {
                        // The dialog is placed at -32000,-32000 with no taskbar entry. Show still
                        // creates the window and its controls, so clicks and the Visible checks
                        // behave as they would on screen.
                        dialog.ShowInTaskbar = false; dialog.StartPosition = System.Windows.Forms.FormStartPosition.Manual; dialog.Location = new Point(-32000, -32000); dialog.Show();
                        // Single throws if the name matches no control or more than one, so every
                        // control name looked up must be unique across the dialog's tree.
                        AntdUI.Button previewButton = (AntdUI.Button)dialog.Controls.Find("reportPrintPreview", true).Single();
                        // These are the checkbox name suffixes, which differ from the option
                        // property names. "Registration" maps to CommercialRegistration, and
                        // "Logo" maps to ShowLogo/LogoPath.
                        foreach (string field in new[] { "CompanyName", "Logo", "TaxNumber", "Registration", "Mobile", "Address", "Website" })
                        {
                            var checkbox = (System.Windows.Forms.CheckBox)dialog.Controls.Find("reportPrint" + field, true).Single();
                            if (!checkbox.Enabled) throw new InvalidOperationException("Available identity field disabled: " + field);
                            checkbox.Checked = show;
                        }
                        ((AntdUI.Select)dialog.Controls.Find("reportPrintOrientation", true).Single()).SelectedIndex = 2;
                        ((AntdUI.Select)dialog.Controls.Find("reportPrintDensity", true).Single()).SelectedIndex = 1;
                        // Preview is expected to close the choice with DialogResult.OK and fill
                        // SelectedOptions. No physical print is involved.
                        previewButton.PerformClick();
                        ReportPrintOptions options = dialog.SelectedOptions;
                        // The company name must be NameEn in LTR and NameAr in RTL. Every other
                        // value must be copied from the profile unchanged, whichever way the
                        // checkboxes are set.
                        if (dialog.DialogResult != System.Windows.Forms.DialogResult.OK || options == null || options.CompanyName != (leftToRight ? profile.NameEn : profile.NameAr) || options.TaxNumber != profile.TaxNo || options.CommercialRegistration != profile.CommercialRegNo || options.Mobile != profile.Mobile || options.Address != profile.Address || options.Website != profile.Website || options.LogoPath != profile.LogoPath || options.Orientation != ReportPageOrientation.Landscape || options.Density != ReportDensity.Compact) throw new InvalidOperationException("Dialog identity values changed.");
                        if (new[] { options.ShowCompanyName, options.ShowLogo, options.ShowTaxNumber, options.ShowCommercialRegistration, options.ShowMobile, options.ShowAddress, options.ShowWebsite }.Any(value => value != show)) throw new InvalidOperationException("Dialog choices did not map.");
                        // The dialog's leftToRight flag is inverted to give the layout's
                        // rightToLeft argument.
                        using (Bitmap bitmap = RenderIdentityForComparison(options, !leftToRight))
                            bitmap.Save(Path.Combine(outputDirectory, "identity-dialog-" + (leftToRight ? "ltr" : "rtl") + (show ? "-shown" : "-hidden") + ".png"), ImageFormat.Png);
                        cases++;
                    }
                }
            }

            // Runs once with no profile and once with an empty profile, each starting from options
            // with every Show flag on. Each field must appear only as an "...Unavailable" control.
            // Preview must still accept, but with every flag false and HasVisibleIdentity false.
            foreach (bool leftToRight in new[] { false, true })
            {
                foreach (bool missing in new[] { false, true })
                    using (var dialog = new ReportPrintOptionsDialog(missing ? null : new PharmacyProfile(), false, new ReportPrintOptions { ShowCompanyName = true, ShowLogo = true, ShowTaxNumber = true, ShowCommercialRegistration = true, ShowMobile = true, ShowAddress = true, ShowWebsite = true }, leftToRight))
                    {
                        dialog.ShowInTaskbar = false; dialog.StartPosition = System.Windows.Forms.FormStartPosition.Manual; dialog.Location = new Point(-32000, -32000); dialog.Show();
                        foreach (string field in new[] { "CompanyName", "Logo", "TaxNumber", "Registration", "Mobile", "Address", "Website" })
                        {
                            if (dialog.Controls.Find("reportPrint" + field + "Unavailable", true).Length != 1 || dialog.Controls.Find("reportPrint" + field, true).Length != 0) throw new InvalidOperationException("Unavailable field exposed a selectable control: " + field);
                        }
                        ((AntdUI.Button)dialog.Controls.Find("reportPrintPreview", true).Single()).PerformClick();
                        if (dialog.DialogResult != System.Windows.Forms.DialogResult.OK || dialog.SelectedOptions == null || dialog.SelectedOptions.HasVisibleIdentity || new[] { dialog.SelectedOptions.ShowCompanyName, dialog.SelectedOptions.ShowLogo, dialog.SelectedOptions.ShowTaxNumber, dialog.SelectedOptions.ShowCommercialRegistration, dialog.SelectedOptions.ShowMobile, dialog.SelectedOptions.ShowAddress, dialog.SelectedOptions.ShowWebsite }.Any(value => value)) throw new InvalidOperationException("Missing identity prevented unbranded report or retained defaults.");
                        cases++;
                    }

                // A profile with only names, used to check that Cancel returns no options, gives a
                // result other than OK, and hides the dialog.
                PharmacyProfile empty = new PharmacyProfile { NameAr = "صيدلية", NameEn = "Pharmacy" };
                using (var dialog = new ReportPrintOptionsDialog(empty, false, null, leftToRight))
                {
                    dialog.ShowInTaskbar = false; dialog.StartPosition = System.Windows.Forms.FormStartPosition.Manual; dialog.Location = new Point(-32000, -32000); dialog.Show();
                    ((AntdUI.Button)dialog.Controls.Find("reportPrintCancel", true).Single()).PerformClick();
                    if (dialog.SelectedOptions != null || dialog.DialogResult == System.Windows.Forms.DialogResult.OK || dialog.Visible) throw new InvalidOperationException("Cancel accepted report options or left dialog visible.");
                    cases++;
                }
            }

            // The logo starts as a copy of a valid PNG, so the dialog enables and checks its box.
            // The file is then overwritten with text while the dialog is open. Preview must refuse
            // and keep the dialog visible, and unchecking the logo must then allow acceptance.
            foreach (bool leftToRight in new[] { false, true })
            {
                string invalidLogoPath = Path.Combine(outputDirectory, leftToRight ? "invalid-ltr.png" : "invalid-rtl.png");
                // The overwrite flag lets repeated runs replace an earlier, already-corrupted
                // copy.
                File.Copy(Path.Combine(outputDirectory, "identity-rtl-wide-logo.png"), invalidLogoPath, true);
                var profile = new PharmacyProfile { NameAr = "صيدلية", NameEn = "Pharmacy", LogoPath = invalidLogoPath };
                using (var dialog = new ReportPrintOptionsDialog(profile, false, null, leftToRight))
                {
                    dialog.ShowInTaskbar = false; dialog.StartPosition = System.Windows.Forms.FormStartPosition.Manual; dialog.Location = new Point(-32000, -32000); dialog.Show();
                    System.Windows.Forms.CheckBox logo = (System.Windows.Forms.CheckBox)dialog.Controls.Find("reportPrintLogo", true).Single();
                    if (!logo.Enabled || !logo.Checked) throw new InvalidOperationException("Valid logo disabled.");
                    // The corruption happens after the dialog has shown the logo as available.
                    // Preview therefore has to validate the file again, rather than rely on the
                    // state it saw when the dialog opened.
                    File.WriteAllText(invalidLogoPath, "Not an image");
                    AntdUI.Button preview = (AntdUI.Button)dialog.Controls.Find("reportPrintPreview", true).Single();
                    preview.PerformClick();
                    if (dialog.SelectedOptions != null || !dialog.Visible) throw new InvalidOperationException("Corrupt logo accepted.");
                    logo.Checked = false;
                    preview.PerformClick();
                    if (dialog.SelectedOptions == null || dialog.SelectedOptions.ShowLogo || dialog.DialogResult != System.Windows.Forms.DialogResult.OK) throw new InvalidOperationException("Invalid logo recovery failed.");
                    cases++;
                }

                // The logo is now corrupt and no other identity field is set. The constructor
                // alone, without Show, must offer the logo only as an unavailable label.
                PharmacyProfile onlyInvalidIdentity = new PharmacyProfile { LogoPath = invalidLogoPath };
                using (var dialog = new ReportPrintOptionsDialog(onlyInvalidIdentity, false, null, leftToRight))
                {
                    if (dialog.Controls.Find("reportPrintLogoUnavailable", true).Length != 1) throw new InvalidOperationException("Invalid logo selectable.");
                    cases++;
                }
            }
            Console.WriteLine("Identity dialog passed. Cases={0}; actual controls and preview button; exact profile values and seven choices; RTL/LTR; PersistentWrites=0.", cases);
        }

        /// <summary>
        /// Checks that reapplying language, translation and theme leaves the data-bearing summary
        /// labels on both commerce forms untouched. The labels must keep identical text, raise no
        /// TextChanged events and show literal ampersands.
        /// </summary>
        private static void VerifyCommerceRawSummaryValues()
        {
            // The saved theme setting is restored in the finally block, even when a check throws
            // partway through.
            string oldTheme = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool leftToRight in new[] { false, true })
                        using (Billing salesForm = new Billing(true, leftToRight))
                        using (Purchases purchaseForm = new Purchases(true, leftToRight))
                        {
                            // Here the theme is set after the forms are built, so it reaches them
                            // only through UiTheme.Apply in the loop below.
                            telvitia.Properties.Setings.Default.ThemeMode = theme;
                            string[] salesNames = { "CustomerNameLabel", "CustomerPhoneLabel", "CustomerAddressLabel", "CustomerIdLabel", "EmployeeLabel", "EmployeeIdLabel", "TimingLabel" };
                            string[] purchaseNames = { "lblPurchaseSupplier", "lblPurchaseEmployee", "lblPurchaseTiming" };
                            foreach (var pair in new[] { new { Form = (Form)salesForm, Names = salesNames }, new { Form = (Form)purchaseForm, Names = purchaseNames } })
                            {
                                // The labels are private fields read by reflection. The cast
                                // throws InvalidCastException if a field holds a control that is
                                // not a Label.
                                Label[] labels = pair.Names.Select(name => (Label)GetHeaderLabel(pair.Form, name)).ToArray();
                                foreach (Label label in labels) label.Text = "Remember Me Labs A&B عربي 500 mg: Save";
                                int changes = 0;
                                // The handler is attached after the initial text assignment, so
                                // only changes made by the apply calls are counted.
                                foreach (Label label in labels) label.TextChanged += (_, __) => changes++;
                                // Two cycles: the first application and a repeat must both leave
                                // the text unchanged.
                                for (int cycle = 0; cycle < 2; cycle++)
                                {
                                    ArabicUi.Apply(pair.Form); UiLanguageCatalog.Apply(pair.Form); UiTheme.Apply(pair.Form);
                                    if (labels.Any(label => label.Text != "Remember Me Labs A&B عربي 500 mg: Save") || changes != 0) throw new InvalidOperationException("Commerce raw summary changed during language/theme reapplication.");
                                    // UseMnemonic must be false so that "A&B" shows the ampersand
                                    // rather than underlining the next character.
                                    if (labels.Any(label => label.UseMnemonic)) throw new InvalidOperationException("Commerce raw summary interprets literal ampersands as mnemonics.");
                                }
                            }
                        }
            }
            finally { telvitia.Properties.Setings.Default.ThemeMode = oldTheme; }
            // The seven sales labels plus the three purchase labels make up the ten labels named
            // here.
            Console.WriteLine("PASS commerce raw summary: ten business labels, two themes/directions, exact mixed data and literal ampersands, zero translation change events; no SQL/native input.");
        }

        /// <summary>
        /// Loops over 2 themes × 2 directions × 3 party names, 12 iterations in all, building fresh
        /// forms each time. Capture must strip exactly one leading caption, keep the source labels
        /// as they are, and prefer a saved commercial snapshot over the live labels.
        /// </summary>
        private static void VerifyInvoiceHeaderValues()
        {
            string oldTheme = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool leftToRight in new[] { false, true })
                        foreach (string partyName in new[] { "شركة A:B", "Customer Name: Labs", "اسم العميل: مؤسسة 500 mg" })
                        {
                            // Unlike the previous check, the theme is set before the forms are
                            // constructed.
                            telvitia.Properties.Setings.Default.ThemeMode = theme;
                            using (Billing salesForm = new Billing(true, leftToRight))
                            using (Purchases purchaseForm = new Purchases(true, leftToRight))
                            {
                                // Values contain colons and words that look like captions. Capture
                                // must remove only the leading caption: "Cashier: Cashier: أحمد
                                // A:B" must yield "Cashier: أحمد A:B", not a shorter tail.
                                SetHeaderLabel(salesForm, "CustomerIdLabel", (leftToRight ? "Customer Id: " : "رقم العميل: ") + "C:123");
                                SetHeaderLabel(salesForm, "CustomerNameLabel", (leftToRight ? "Customer Name: " : "اسم العميل: ") + partyName);
                                SetHeaderLabel(salesForm, "CustomerPhoneLabel", (leftToRight ? "Customer Phone: " : "هاتف العميل: ") + "+967:777777777");
                                SetHeaderLabel(salesForm, "CustomerAddressLabel", (leftToRight ? "Customer Address: " : "عنوان العميل: ") + "شارع A:B - Customer Address: 500 mg");
                                SetHeaderLabel(salesForm, "EmployeeIdLabel", (leftToRight ? "Employee Id: " : "رقم الكاشير: ") + "E:12");
                                SetHeaderLabel(salesForm, "EmployeeLabel", (leftToRight ? "Cashier: " : "الكاشير: ") + "Cashier: أحمد A:B");
                                // In LTR the caption is the catalog's translation of the Arabic
                                // word, so capture must recognise the translated caption as well
                                // as the Arabic one.
                                SetHeaderLabel(salesForm, "TimingLabel", (leftToRight ? UiLanguageCatalog.Translate("التوقيت") : "التوقيت") + ": 2026-10-05 13:45:06");
                                InvoicePrintHeader sales = salesForm.CaptureInvoicePrintHeader();
                                RequireHeaderText(sales.PartyId, "C:123", "sales id");
                                RequireHeaderText(sales.PartyName, partyName, "sales name");
                                RequireHeaderText(sales.PartyPhone, "+967:777777777", "sales phone");
                                RequireHeaderText(sales.PartyAddress, "شارع A:B - Customer Address: 500 mg", "sales address");
                                RequireHeaderText(sales.EmployeeName, "Cashier: أحمد A:B", "sales cashier");
                                RequireHeaderText(sales.EmployeeId, "E:12", "sales cashier id");
                                RequireHeaderText(sales.Timing, "2026-10-05 13:45:06", "sales timing");

                                // The value itself begins with the Arabic caption and "Supplier:".
                                // After the direction's own prefix is removed, both must survive
                                // unchanged.
                                SetHeaderLabel(purchaseForm, "lblPurchaseSupplier", (leftToRight ? "Supplier: " : "المورد: ") + "المورد: Supplier: شركة A:B");
                                SetHeaderLabel(purchaseForm, "lblPurchaseEmployee", (leftToRight ? "Employee: " : "الموظف: ") + "Cashier: أحمد A:B");
                                SetHeaderLabel(purchaseForm, "lblPurchaseTiming", (leftToRight ? "Date: " : "التاريخ: ") + "2026-10-05 13:45:06");
                                InvoicePrintHeader purchase = purchaseForm.CaptureInvoicePrintHeader();
                                RequireHeaderText(purchase.PartyName, "المورد: Supplier: شركة A:B", "purchase supplier");
                                RequireHeaderText(purchase.EmployeeName, "Cashier: أحمد A:B", "purchase employee");
                                RequireHeaderText(purchase.Timing, "2026-10-05 13:45:06", "purchase timing");
                                // Capture must never mutate the source user interface labels.
                                RequireHeaderText(GetHeaderLabel(salesForm, "CustomerNameLabel").Text, (leftToRight ? "Customer Name: " : "اسم العميل: ") + partyName, "source label unchanged");
                                // Text without a recognised caption prefix must come back whole,
                                // colon included.
                                SetHeaderLabel(salesForm, "CustomerNameLabel", "Customer Name Labs A:B");
                                RequireHeaderText(salesForm.CaptureInvoicePrintHeader().PartyName, "Customer Name Labs A:B", "unrecognized caption retained");

                                // Five captions are tried: the translated one plus English and
                                // Arabic forms. Each must be stripped to the bare time on both
                                // forms, while the label text stays raw.
                                foreach (string timeCaption in new[] { UiLanguageCatalog.Translate("التوقيت"), "Timing", "Date", "التاريخ", "التوقيت" })
                                {
                                    string rawTiming = timeCaption + ": 2026-10-05 13:45:06";
                                    SetHeaderLabel(salesForm, "TimingLabel", rawTiming);
                                    SetHeaderLabel(purchaseForm, "lblPurchaseTiming", rawTiming);
                                    RequireHeaderText(salesForm.CaptureInvoicePrintHeader().Timing, "2026-10-05 13:45:06", "sales actual/legacy time caption");
                                    RequireHeaderText(purchaseForm.CaptureInvoicePrintHeader().Timing, "2026-10-05 13:45:06", "purchase actual/legacy time caption");
                                    RequireHeaderText(GetHeaderLabel(salesForm, "TimingLabel").Text, rawTiming, "sales timing label unchanged");
                                    RequireHeaderText(GetHeaderLabel(purchaseForm, "lblPurchaseTiming").Text, rawTiming, "purchase timing label unchanged");
                                }

                                // The snapshot is written into a private Billing field by
                                // reflection. The empty string after the cashier name is expected
                                // to surface as an empty EmployeeId on the saved header.
                                DateTime issued = new DateTime(2026, 10, 5, 10, 45, 0, DateTimeKind.Utc);
                                CommercialInvoicePrintSnapshot snapshot = new CommercialInvoicePrintSnapshot(Guid.NewGuid(), 123, issued, "YER", 1m, "C:123", partyName, "+967:777777777", "شارع A:B - Customer Address: 500 mg", "Cashier: أحمد A:B", "", new InvoiceTotals(), new CommercialInvoicePrintLine[0]);
                                typeof(Billing).GetField("_currentCommercialInvoiceSnapshot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(salesForm, snapshot);
                                InvoicePrintHeader saved = salesForm.CaptureInvoicePrintHeader();
                                RequireHeaderText(saved.PartyId, "C:123", "saved id");
                                RequireHeaderText(saved.PartyName, partyName, "saved name");
                                RequireHeaderText(saved.PartyPhone, "+967:777777777", "saved phone");
                                RequireHeaderText(saved.PartyAddress, "شارع A:B - Customer Address: 500 mg", "saved address");
                                RequireHeaderText(saved.EmployeeName, "Cashier: أحمد A:B", "saved cashier");
                                RequireHeaderText(saved.EmployeeId, string.Empty, "saved cashier has no recorded ID");
                                // Changing the live employee labels after the snapshot is set must
                                // not alter the captured employee name or ID.
                                SetHeaderLabel(salesForm, "EmployeeIdLabel", "Employee Id: OTHER-USER");
                                SetHeaderLabel(salesForm, "EmployeeLabel", "Employee Name: Different user");
                                InvoicePrintHeader current = salesForm.CaptureInvoicePrintHeader();
                                RequireHeaderText(current.EmployeeId, string.Empty, "current user ID must not enter saved invoice");
                                RequireHeaderText(current.EmployeeName, "Cashier: أحمد A:B", "original cashier after current user changed");
                                // The expected time is the UTC issue instant converted to the
                                // machine's local zone and formatted as yyyy-MM-dd HH:mm, without
                                // seconds, using invariant culture. The expected value therefore
                                // follows the zone in the same way capture does.
                                RequireHeaderText(saved.Timing, issued.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), "saved issue time");
                            }
                        }
            }
            finally { telvitia.Properties.Setings.Default.ThemeMode = oldTheme; }
            Console.WriteLine("PASS invoice header values: sales/purchase production capture, repeated captions, mixed Arabic, colons, IDs, timestamps, immutable saved commercial source, source labels retained; both themes/directions; no SQL or physical printer.");
        }
        /// <summary>
        /// Reads a private instance field by exact name. If the name is absent, GetField returns
        /// null and the GetValue call throws.
        /// </summary>
        private static Control GetHeaderLabel(Form form, string fieldName)
            => (Control)form.GetType().GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
        private static void SetHeaderLabel(Form form, string fieldName, string value)
            => GetHeaderLabel(form, fieldName).Text = value;
        /// <summary>
        /// Ordinal comparison, so any difference in character or case fails. The brackets in the
        /// message make stray leading or trailing spaces visible.
        /// </summary>
        private static void RequireHeaderText(string actual, string expected, string field)
        { if (!string.Equals(actual, expected, StringComparison.Ordinal)) throw new InvalidOperationException("Invoice print header changed " + field + ": [" + actual + "] expected [" + expected + "]."); }

        /// <summary>
        /// Renders a branded RTL report page by page until the layout stops asking for more. Each
        /// page must have visible content, and in the long-identity case the wrapped header must be
        /// taller than 120 pixels.
        /// </summary>
        private static void RenderReportVariant(string outputDirectory, string name, Size pageSize, ReportPageOrientation orientation, ReportDensity density, string logoPath, bool longIdentity = false)
        {
            using (DataTable data = CreateSampleTable())
            using (DataTablePrintPreview.TablePrintLayout layout = new DataTablePrintPreview.TablePrintLayout("تقرير الأصناف", "فترة تجريبية — بيانات وهمية", data, true, new ReportPrintOptions { Orientation = orientation, Density = density, CompanyName = "صيدلية المهندس", TaxNumber = "123456789", CommercialRegistration = "QA-100", Mobile = "700000000", Address = longIdentity ? "عدن، شارع الصيدليات، بجوار المستشفى المركزي، مبنى الرعاية الصحية، الطابق الأول، مدخل العيادات الخارجية، قسم صرف الوصفات. عدن، شارع الصيدليات، بجوار المستشفى المركزي، مبنى الرعاية الصحية، الطابق الأول، مدخل العيادات الخارجية، قسم صرف الوصفات. عدن، شارع الصيدليات، بجوار المستشفى المركزي، مبنى الرعاية الصحية، الطابق الأول، مدخل العيادات الخارجية، قسم صرف الوصفات. " : "عدن", Website = longIdentity ? "pharmacy.example/branches/aden/central-hospital/outpatient-prescriptions/customer-service" : "pharmacy.example", LogoPath = logoPath, ShowCompanyName = true, ShowTaxNumber = true, ShowCommercialRegistration = true, ShowMobile = true, ShowAddress = true, ShowWebsite = true, ShowLogo = true }))
            {
                bool hasMore;
                int page = 0;
                do
                {
                    // Pre-increment means the 25th pass throws, so a layout that never clears
                    // HasMorePages stops after 24 saved pages.
                    if (++page > 24) throw new InvalidOperationException("تجاوز التقرير المطبوع الحد الآمن للصفحات.");
                    using (Bitmap bitmap = new Bitmap(pageSize.Width, pageSize.Height))
                    using (Graphics graphic = Graphics.FromImage(bitmap))
                    {
                        graphic.Clear(Color.White);
                        // Content is inset 70 pixels on every side. A 1240x1754 page gives a
                        // 1100x1614 area, and an 840x1188 page gives 700x1048.
                        Rectangle bounds = new Rectangle(70, 70, pageSize.Width - 140, pageSize.Height - 140);
                        PrintPageEventArgs e = new PrintPageEventArgs(graphic, bounds, new Rectangle(0, 0, pageSize.Width, pageSize.Height), new PageSettings());
                        layout.PrintPage(null, e);
                        if (longIdentity) Console.WriteLine("Long identity header height={0}.", layout.LastIdentityHeaderHeight);
                        if (longIdentity && layout.LastIdentityHeaderHeight <= 120) throw new InvalidOperationException("ترويسة التقرير الطويلة لم تتكيف مع التفاف النص. Height=" + layout.LastIdentityHeaderHeight);
                        if (!HasVisibleOutput(bitmap)) throw new InvalidOperationException("تقرير الهوية فارغ: " + name);
                        bitmap.Save(Path.Combine(outputDirectory, name + "-page-" + page + ".png"), ImageFormat.Png);
                        // HasMorePages is read only after PrintPage returns, because PrintPage
                        // sets it for the page just drawn.
                        hasMore = e.HasMorePages;
                    }
                } while (hasMore);
                Console.WriteLine("Report print variant passed. Profile={0}; Pages={1}; Direction=RTL; PersistentWrites=0.", name, page);
            }
        }

        /// <summary>
        /// Builds a return credit note from a fixed header and item lines, renders every page, and
        /// checks detail height, identity on each page, page count, row count, and that Reset
        /// clears the counters. Options are null unless the many-lines variant is requested.
        /// </summary>
        private static void RenderReturnCreditNote(string outputDirectory, bool english, bool longReason = false, bool brandedManyLines = false)
        {
            CommercialReturnPrintHeader header = new CommercialReturnPrintHeader { ReturnInvoiceNumber = 4102, OriginalInvoiceNumber = 4019, IssuedAtUtc = new DateTime(2026, 10, 1, 12, 30, 0, DateTimeKind.Utc), RefundMethod = "OriginalMethod", ReturnReason = "عبوة سليمة — Batch 500 mg", IssuedBy = "كاشير", CurrencyCode = "YER" };
            // Repeating the reason 18 times makes the document details wrap, which the height
            // check below requires to reach at least 80.
            if (longReason) header.ReturnReason = string.Join(" ", Enumerable.Repeat("عبوة سليمة — Batch 500 mg", 18));
            CommercialReturnPrintLine[] lines = { new CommercialReturnPrintLine { MedicineName = "باراسيتامول 500 mg", Quantity = 3, GrossTotal = 1500, DiscountTotal = 249.50m, TaxRate = 0, TaxTotal = 0, NetTotal = 1250.50m } };
            // 150 identical-value lines, distinguished by their index in the name, so the table
            // must run past one page.
            if (brandedManyLines) lines = Enumerable.Range(1, 150).Select(index => new CommercialReturnPrintLine { MedicineName = "صنف " + index.ToString() + " — 500 mg", Quantity = 1, GrossTotal = 1500, DiscountTotal = 249.50m, TaxRate = 0, TaxTotal = 0, NetTotal = 1250.50m }).ToArray();
            string logoPath = Path.Combine(outputDirectory, "qa-report-logo.png");
            var options = brandedManyLines ? new ReportPrintOptions { CompanyName = english ? "Engineer Pharmacy" : "صيدلية المهندس", TaxNumber = "000123", CommercialRegistration = "CR-001", Mobile = "777000000", Address = "عدن", Website = "pharmacy.example", LogoPath = logoPath, ShowCompanyName = true, ShowTaxNumber = true, ShowCommercialRegistration = true, ShowMobile = true, ShowAddress = true, ShowWebsite = true, ShowLogo = true } : null;
            // brandedManyLines is tested first. A call with both flags set is therefore named
            // -branded-many-lines, and -long-reason applies only without it.
            string profile = (english ? "return-credit-note-ltr" : "return-credit-note-rtl") + (brandedManyLines ? "-branded-many-lines" : longReason ? "-long-reason" : "-compact");
            // The table, subtitle and document details all come from CommercialReturnPrintData.
            // The layout's rightToLeft is the inverse of english.
            using (DataTable data = CommercialReturnPrintData.BuildItemTable(header, lines, english))
            using (DataTablePrintPreview.TablePrintLayout layout = new DataTablePrintPreview.TablePrintLayout(english ? "Credit note" : "إشعار دائن", CommercialReturnPrintData.BuildSubtitle(header, english), data, !english, options, CommercialReturnPrintData.BuildDocumentDetails(header, english)))
            {
                int page = 0; bool hasMore;
                do
                {
                    // At most 12 pages are drawn; the 13th pass throws.
                    if (++page > 12) throw new InvalidOperationException("Credit note simulation exceeded page limit.");
                    using (Bitmap bitmap = new Bitmap(1240, 1754)) using (Graphics graphic = Graphics.FromImage(bitmap))
                    {
                        graphic.Clear(Color.White);
                        PrintPageEventArgs e = new PrintPageEventArgs(graphic, new Rectangle(60, 60, 1120, 1634), new Rectangle(0, 0, 1240, 1754), new PageSettings());
                        layout.PrintPage(null, e);
                        // Every page must reserve at least 40 pixels for document details, and at
                        // least 80 when the reason is long.
                        if (layout.LastDocumentDetailsHeight < 40 || (longReason && layout.LastDocumentDetailsHeight < 80)) throw new InvalidOperationException("Credit note metadata did not reserve its wrapped height.");
                        // Checked on every page, so continuation pages must redraw the company
                        // header too.
                        if (brandedManyLines && layout.LastIdentityHeaderHeight <= 0) throw new InvalidOperationException("Credit note continuation page lost company identity.");
                        if (!HasVisibleOutput(bitmap)) throw new InvalidOperationException("Empty credit note simulation.");
                        bitmap.Save(Path.Combine(outputDirectory, profile + "-page-" + page + ".png"), ImageFormat.Png);
                        hasMore = e.HasMorePages;
                    }
                } while (hasMore);
                // Single-line notes must fit on exactly one page; the 150-line note must take at
                // least two.
                if (brandedManyLines ? page < 2 : page != 1) throw new InvalidOperationException("Credit note pagination did not match the input size.");
                // The rendered row total must equal the input, 1 or 150, so no row was skipped or
                // drawn twice across page breaks.
                if (layout.RenderedRowCount != lines.Length) throw new InvalidOperationException("Credit note pagination skipped or repeated item rows.");
                // Reset must zero the row count and both measured heights, so that a retried print
                // starts again from the first row.
                layout.Reset();
                if (layout.RenderedRowCount != 0 || layout.LastIdentityHeaderHeight != 0 || layout.LastDocumentDetailsHeight != 0) throw new InvalidOperationException("Credit note print retry did not reset page counters.");
                Console.WriteLine("Credit note simulation passed. Profile={0}; Pages={1}; Direction={2}; PersistentWrites=0.", profile, page, english ? "LTR" : "RTL");
            }
        }

        /// <summary>
        /// Renders the sample table with no identity options, turning the margins into the content
        /// rectangle. Pages continue until HasMorePages is false, to a cap of 24.
        /// </summary>
        private static void Render(string outputDirectory, string profile, Size pageSize, Margins margins, bool rightToLeft)
        {
            using (DataTable data = CreateSampleTable())
            using (DataTablePrintPreview.TablePrintLayout layout = new DataTablePrintPreview.TablePrintLayout(rightToLeft ? "محاكاة فاتورة صيدلية" : "Pharmacy invoice simulation", rightToLeft ? "صيدلية المهندس | الإجمالي 1,250.50 ر.ي | بيانات وهمية" : "Pharmacy | Total 1,250.50 YER | Synthetic data", data, rightToLeft))
            {
                // Resetting before the first page makes the run independent of any earlier state
                // in the layout.
                layout.Reset();
                bool hasMore = true;
                int page = 0;
                while (hasMore)
                {
                    page++;
                    if (page > 24) throw new InvalidOperationException("تجاوزت محاكاة الطباعة الحد الآمن للصفحات.");
                    string path = Path.Combine(outputDirectory, string.Format("print-layout-{0}-page-{1}.png", profile, page));
                    using (Bitmap bitmap = new Bitmap(pageSize.Width, pageSize.Height))
                    using (Graphics graphic = Graphics.FromImage(bitmap))
                    {
                        graphic.Clear(Color.White);
                        Rectangle bounds = new Rectangle(0, 0, pageSize.Width, pageSize.Height);
                        // The content rectangle is the page minus the margins. For rtl-thermal-58
                        // that is 456 - 16 - 16 = 424 wide and 1400 - 32 = 1368 tall.
                        Rectangle margin = new Rectangle(margins.Left, margins.Top, pageSize.Width - margins.Left - margins.Right, pageSize.Height - margins.Top - margins.Bottom);
                        // The same margins are passed in PageSettings, so any code reading them
                        // there sees values that agree with MarginBounds.
                        PageSettings pageSettings = new PageSettings { Margins = margins };
                        PrintPageEventArgs e = new PrintPageEventArgs(graphic, margin, bounds, pageSettings);
                        layout.PrintPage(null, e);
                        if (!HasVisibleOutput(bitmap)) throw new InvalidOperationException("لم تنتج محاكاة الطباعة محتوى مرئياً: " + profile);
                        bitmap.Save(path, ImageFormat.Png);
                        hasMore = e.HasMorePages;
                    }
                }
                Console.WriteLine("Print layout simulation passed. Profile={0}; Pages={1}; Direction={2}; PersistentWrites=0.", profile, page, rightToLeft ? "RTL" : "LTR");
            }
        }

        /// <summary>
        /// Builds an 18-row table with seven text columns of formatted strings. The item names
        /// cycle through six entries, and every third row carries a mixed Arabic/English note.
        /// </summary>
        private static DataTable CreateSampleTable()
        {
            DataTable table = new DataTable("PrintLayoutSimulation");
            table.Columns.Add("الصنف");
            table.Columns.Add("الباركود");
            table.Columns.Add("الكمية");
            table.Columns.Add("سعر الوحدة");
            table.Columns.Add("الإجمالي");
            table.Columns.Add("ملاحظات");
            table.Columns.Add("CostCenterId");
            string[] names = { "باراسيتامول 500 mg", "أموكسيسيلين 250 mg", "فيتامين C 1000 mg", "شراب سعال للأطفال", "ضماد طبي معقم", "محلول ملحي 0.9%" };
            for (int i = 0; i < 18; i++)
            {
                // Quantity cycles through 1 to 4 and the unit price rises by 3.75 per row. For i =
                // 5 the quantity is 2 and the unit price 44.25, so the total is 88.50.
                decimal quantity = 1 + (i % 4);
                decimal unit = 25.50m + (i * 3.75m);
                DataRow row = table.NewRow();
                row["الصنف"] = names[i % names.Length];
                // Barcodes append the zero-padded six-digit index, so row 7 gets 6281000000007.
                row["الباركود"] = "6281000" + i.ToString("000000");
                row["الكمية"] = quantity.ToString("0.###");
                // N2 and "0.###" format with the current culture's separators, so the printed text
                // varies with the machine's locale.
                row["سعر الوحدة"] = unit.ToString("N2");
                row["الإجمالي"] = (quantity * unit).ToString("N2");
                row["ملاحظات"] = i % 3 == 0 ? "نص عربي وEnglish mixed" : "—";
                row["CostCenterId"] = "internal-" + i;
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// Samples every 8th pixel in both directions; a 1240x1754 page gives 155 × 220 = 34100
        /// samples. It returns true once 12 samples have any channel below 242, so faint
        /// anti-aliasing alone rarely passes.
        /// </summary>
        private static bool HasVisibleOutput(Bitmap image)
        {
            int nonWhite = 0;
            for (int y = 0; y < image.Height; y += 8)
                for (int x = 0; x < image.Width; x += 8)
                {
                    Color pixel = image.GetPixel(x, y);
                    if (pixel.R < 242 || pixel.G < 242 || pixel.B < 242)
                    {
                        nonWhite++;
                        if (nonWhite >= 12) return true;
                    }
                }
            return false;
        }
    }
}
