/*
 * Checks that ScreenChrome builds the same shared page header everywhere, and throws
 * InvalidOperationException on the first check that fails. Run validates catalog coverage, then
 * tests a hand-built header, then tests the header of every listed production form. Both test
 * phases change the saved ThemeMode setting and re-run UiTheme.Apply on a throwaway form. They
 * restore the original setting in finally blocks. All header checks go through AssertHeader, whose
 * context string names the case, theme, direction and width that failed.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using telvitia.Properties;

namespace telvitia
{
    internal static class ScreenChromeSelfTests
    {
        /// <summary>
        /// The steps run in sequence and nothing catches their exceptions, so the PASS line is
        /// written only when every check has passed.
        /// </summary>
        internal static void Run()
        {
            ScreenChromeCatalog.ValidateCatalogCoverage();
            VerifySyntheticContract();
            VerifyProductionCatalog();
            Console.WriteLine("PASS page-header contract: " + ScreenChromeCatalog.CatalogFormCount + " catalog mappings, production coverage, 80px geometry, icons, subtitles, themes and RTL/LTR.");
        }

        /// <summary>
        /// Covers 12 combinations (2 themes × 2 directions × 3 widths), each with a freshly built
        /// form, panel and two labels. Every combination also checks that AssertHeader rejects a
        /// broken header, and that Relayout repairs that header.
        /// </summary>
        private static void VerifySyntheticContract()
        {
            // Saved so that the finally block can put the user's theme back even when an assertion
            // throws partway through the loops.
            string originalTheme = Setings.Default.ThemeMode;
            try
            {
                // The 320px width is narrow enough that the long texts must wrap. That is why the
                // synthetic checks pass requireSingleLine: false.
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool english in new[] { false, true })
                        foreach (int width in new[] { 320, 960, 1440 })
                        {
                            Setings.Default.ThemeMode = theme;
                            // Applies the theme to a disposable form right after the mode changes,
                            // and before any header is built and compared against UiTheme colors.
                            using (var primer = new Form()) UiTheme.Apply(primer);
                            // When english is false the form is right-to-left and the labels carry
                            // Arabic text, so the RTL branch of AssertHeader is exercised.
                            using (var form = new Form
                            {
                                RightToLeft = english ? RightToLeft.No : RightToLeft.Yes
                            })
                            using (var header = new Panel { Name = "contractHeader", Dock = DockStyle.Top })
                            using (var title = new Label { Name = "contractTitle", Text = english ? "A deliberately long page title" : "عنوان صفحة طويل لاختبار الحدود" })
                            using (var subtitle = new Label { Name = "contractSubtitle", Text = english ? "A deliberately long description for the shared page header" : "وصف طويل لاختبار ثبات رأس الصفحة والمسافات" })
                            {
                                form.Controls.Add(header);
                                header.Controls.Add(title);
                                header.Controls.Add(subtitle);
                                // The client size is set and the handle is created before
                                // ScreenChrome.Apply runs, so the header is laid out at the width
                                // under test.
                                form.ClientSize = new Size(width, 480);
                                form.CreateControl();
                                ScreenChrome.Apply(form, header, title, subtitle, 0, dockTop: true, icon: AppIcon.Settings);
                                // The context string, for example "synthetic-Dark-RTL-320",
                                // identifies which combination broke.
                                AssertHeader(form, header, "synthetic-" + theme + "-" + (english ? "LTR" : "RTL") + "-" + width, requireSingleLine: false);

                                // Deliberately breaks the header. A 12F regular title violates the
                                // 16F bold rule, so the next AssertHeader call must throw.
                                title.Font = AppFonts.Create(12F, FontStyle.Regular);
                                bool redControlDetected = false;
                                try { AssertHeader(form, header, "red-control", requireSingleLine: false); }
                                catch (InvalidOperationException) { redControlDetected = true; }
                                // If the broken header passed, the validator itself would be too
                                // lenient and every other PASS would be meaningless, so that case
                                // fails the run.
                                if (!redControlDetected) throw new InvalidOperationException("Page-header contract accepted a drifted 12F title.");
                                // The following assertion passes only if Relayout puts the 16F
                                // bold title font back and restores the shared geometry.
                                ScreenChrome.Relayout(header);
                                AssertHeader(form, header, "red-control-restored", requireSingleLine: false);
                            }
                        }
            }
            finally { Setings.Default.ThemeMode = originalTheme; using (var restore = new Form()) UiTheme.Apply(restore); }
        }

        /// <summary>
        /// Builds each of the 32 forms below for every theme and language and checks its header at
        /// two client sizes. That gives 256 header assertions in total.
        /// </summary>
        private static void VerifyProductionCatalog()
        {
            // Each factory receives the english flag. Factories written with "_" ignore it and
            // build the same form for both directions. Some forms take the language in their
            // constructor, and others get it through ApplyPresentation after construction.
            var cases = new[]
            {
                new Case("Home", _ => new Home()),
                new Case("Settings", english => new SettingsForm(true, true, english)),
                new Case("Tax", english => new TaxSettingsForm(true, english)),
                new Case("Accessibility", english => new AccessibilitySettingsForm(true, english)),
                new Case("DatabaseSettings", english => new DatabaseSettingsForm(true, english)),
                new Case("CashBoxes", english => { var form = new CashBoxManagementForm(true); form.ApplyPresentation(english); return form; }),
                new Case("PeriodReadiness", english => { var form = new PeriodCloseReadinessForm(true); form.ApplyPresentation(english); return form; }),
                new Case("AccountingIntegrity", english => { var form = new AccountingIntegrityForm(true); form.ApplyPresentation(english); return form; }),
                new Case("InventoryIntegrity", english => { var form = new InventoryIntegrityForm(true); form.ApplyPresentation(english); return form; }),
                new Case("AccountingPeriods", english => { var form = new AccountingPeriodManagementForm(true); form.ApplyPresentation(english); return form; }),
                new Case("ReturnHistory", english => new CommercialSalesReturnHistoryForm(Guid.NewGuid(), true, english)),
                new Case("Quarantine", english => new QuarantineResolutionForm(true, english)),
                new Case("CommercialReturn", english => new CommercialSalesReturnForm(Guid.NewGuid(), true, english)),
                new Case("MedicineCatalogImport", english => { var form = new MedicineCatalogImportForm(true); form.ApplyPresentation(english); return form; }),
                new Case("ExcelTransfer", english => { var form = new ExcelDataTransferForm(true); form.ApplyPresentation(english); return form; }),
                new Case("OperationalReport", english => { var form = new OperationalReportBuilderForm(true); form.ApplyPresentation(english); return form; }),
                new Case("Billing", english => new Billing(true, english)),
                new Case("Purchases", english => new Purchases(true, english)),
                new Case("InventoryHome", _ => new InventoryHomeForm()),
                new Case("AccountingHome", _ => new AccountingHomeForm()),
                new Case("Medicine", english => new Medicine(true, english)),
                new Case("Employees", english => new Agent(true, english)),
                new Case("Manufacturers", english => new Manufacturer(true, english)),
                new Case("Customers", english => new CustomerSupplierManagementForm(selectionMode: false, previewMode: true, presentationLeftToRight: english)),
                new Case("ChartOfAccounts", english => new ChartOfAccountsForm(true, english)),
                new Case("Journal", _ => new JournalEntriesForm("Page header contract", "Manual", true)),
                new Case("ReceiptVoucher", _ => new ReceiptVoucherForm("ReceiptExternal", true)),
                new Case("GeneralLedger", _ => new GeneralLedgerForm()),
                new Case("AccountingReports", _ => new AccountingReportsForm("TrialBalance", true)),
                new Case("SolrorioCatalog", english => new SolrorioCatalogForm(null, DatabaseCatalogKind.Pharmacy, true, english)),
                new Case("SolrorioInsights", english => new SolrorioInsightsForm(null, null, null, DatabaseCatalogKind.Pharmacy, true, english)),
                new Case("DailyDetails", english => new DailyOperationDetailsForm("Daily document", "Party | 2026-11-28 | Document details", DetailsTable(), english))
            };
            // Same save and restore of the theme setting as in the synthetic test, so a failing
            // form cannot leave the user's theme changed.
            string originalTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool english in new[] { false, true })
                    {
                        Setings.Default.ThemeMode = theme;
                        using (var primer = new Form()) UiTheme.Apply(primer);
                        // A new form is created for each theme and language combination, and the
                        // using block disposes it after both sizes are checked.
                        foreach (var item in cases)
                            using (Form form = item.Create(english))
                            {
                                // Manual positioning at a fixed off-screen point replaces the
                                // default start position chosen by Windows.
                                form.StartPosition = FormStartPosition.Manual;
                                form.Location = new Point(-20000, -20000);
                                // The same form instance is resized, so the second size also
                                // checks that the header adapts after a resize.
                                foreach (Size size in new[] { new Size(760, 640), new Size(1100, 720) })
                                {
                                    form.ClientSize = size;
                                    // The handle must exist and layout must run before header
                                    // bounds are read. Otherwise docked sizes may not be computed
                                    // yet.
                                    form.CreateControl();
                                    form.PerformLayout();
                                    // Exactly one header is required. Zero means the form does not
                                    // use the shared header, and two means it is duplicated.
                                    Panel[] headers = ScreenChrome.PageHeaders(form).ToArray();
                                    if (headers.Length != 1)
                                        throw new InvalidOperationException(item.Name + " must have exactly one shared page header; found " + headers.Length + ".");
                                    // requireSingleLine keeps its default of true here, so
                                    // production titles and subtitles must fit on one line at both
                                    // 760 and 1100 pixels.
                                    AssertHeader(form, headers[0], item.Name + "-" + theme + "-" + (english ? "LTR" : "RTL") + "-" + size.Width);
                                }
                            }
                    }
            }
            finally { Setings.Default.ThemeMode = originalTheme; using (var restore = new Form()) UiTheme.Apply(restore); }
        }

        /// <summary>
        /// Gives DailyOperationDetailsForm a minimal one-row table with a string column and a
        /// decimal column, so that it can be constructed.
        /// </summary>
        private static DataTable DetailsTable()
        {
            var table = new DataTable();
            table.Columns.Add("Item", typeof(string));
            table.Columns.Add("Quantity", typeof(decimal));
            table.Rows.Add("Header contract item", 1M);
            return table;
        }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure. The order is: band,
        /// presence, text, ownership, typography, colors, accessibility, geometry, icon, optional
        /// single-line fit, icon uniqueness, and leading edge. In RTL the icon must lie to the
        /// right of the title and both labels must be MiddleRight aligned. LTR mirrors this with
        /// MiddleLeft.
        /// </summary>
        private static void AssertHeader(Form form, Panel header, string context, bool requireSingleLine = true)
        {
            Label title = ScreenChrome.TitleOf(header);
            Label subtitle = ScreenChrome.SubtitleOf(header);
            PictureBox icon = ScreenChrome.IconOf(header);
            // The band must be exactly 80px high, have no padding and use the theme background.
            // Any drift in height or color fails here.
            if (!ScreenChrome.Owns(header) || header.Height != 80 || header.Padding != Padding.Empty || header.BackColor != UiTheme.Background)
                throw new InvalidOperationException(context + ": header band differs from the 80px shared contract.");
            if (title == null || subtitle == null || icon == null)
                throw new InvalidOperationException(context + ": title, subtitle or unit icon is missing.");
            if (string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(subtitle.Text))
                throw new InvalidOperationException(context + ": title and subtitle must both describe the page.");
            if (!ScreenChrome.OwnsTitle(title) || !ScreenChrome.OwnsSubtitle(subtitle))
                throw new InvalidOperationException(context + ": header labels are not owned by ScreenChrome.");
            // The font sizes are compared exactly as floats. The 12F title used in the synthetic
            // test is caught by this line.
            if (title.Font.Size != 16F || title.Font.Style != FontStyle.Bold || subtitle.Font.Size != 9.5F || subtitle.Font.Style != FontStyle.Regular)
                throw new InvalidOperationException(context + ": header typography differs from 16F bold / 9.5F regular.");
            if (title.ForeColor != UiTheme.Text || subtitle.ForeColor != UiTheme.MutedText)
                throw new InvalidOperationException(context + ": header text colors do not follow the active theme.");
            // The accessible names must equal the visible text, so that a screen reader announces
            // the page in the same language that is displayed.
            if (title.AccessibleName != title.Text || subtitle.AccessibleName != subtitle.Text)
                throw new InvalidOperationException(context + ": header accessible names do not match the visible language.");
            // Worked example: the title occupies 4 to 44 and the subtitle 44 to 68, which leaves
            // 12px of the 80px band below the subtitle. title.Bottom equal to subtitle.Top is
            // allowed, but any overlap is rejected.
            if (title.Height != 40 || title.Top != 4 ||
                subtitle.Height != 24 || subtitle.Top != 44 ||
                subtitle.Bottom > header.ClientSize.Height || title.Bottom > subtitle.Top)
                throw new InvalidOperationException(context + ": header text geometry differs from the shared vertical rhythm.");
            // The whole 32×32 icon must lie inside the header's client area. A partly clipped icon
            // fails just like a wrongly sized one.
            if (icon.Size != new Size(32, 32) || !header.ClientRectangle.Contains(icon.Bounds))
                throw new InvalidOperationException(context + ": unit icon is missing its 32px leading placement.");
            if (!header.ClientRectangle.Contains(title.Bounds) || !header.ClientRectangle.Contains(subtitle.Bounds))
                throw new InvalidOperationException(context + ": header text lies outside the visible band.");
            if (requireSingleLine)
            {
                // The label is the rendered text service. A height above its row
                // means the second line is painted over body content, even when the
                // control bounds remain geometrically overlap-free.
                const TextFormatFlags measurement = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
                // The width is fixed to the label's width and the height is left unbounded, so
                // each wrapped line adds to the measured height. That height is then compared
                // against the label's fixed row.
                int titleHeight = TextRenderer.MeasureText(title.Text, title.Font,
                    new Size(title.Width, int.MaxValue), measurement).Height;
                int subtitleHeight = TextRenderer.MeasureText(subtitle.Text, subtitle.Font,
                    new Size(subtitle.Width, int.MaxValue), measurement).Height;
                if (titleHeight > title.Height || subtitleHeight > subtitle.Height)
                    throw new InvalidOperationException(context + ": production header description is not a readable single line.");
            }
            // IconOf may find one icon, but this count of PictureBoxes tagged "ScreenChromeIcon"
            // (ignoring case) also rejects headers that received a second icon.
            if (header.Controls.OfType<PictureBox>().Count(picture =>
                string.Equals(picture.Tag as string, "ScreenChromeIcon", StringComparison.OrdinalIgnoreCase)) != 1)
                throw new InvalidOperationException(context + ": header must contain exactly one unit icon.");

            // The icon is in the leading reserved zone and the leading text edge
            // is its inner edge.
            if (form.RightToLeft == RightToLeft.No)
            {
                // In LTR the icon's right edge must not pass the title's left edge, and both
                // labels must be MiddleLeft aligned. The message prints every bound involved so a
                // failure can be diagnosed.
                if (icon.Right > title.Left || title.TextAlign != ContentAlignment.MiddleLeft || subtitle.TextAlign != ContentAlignment.MiddleLeft)
                    throw new InvalidOperationException(context + ": LTR leading edge is not consistent; icon=" + icon.Bounds + ", title=" + title.Bounds + "/" + title.TextAlign + ", subtitle=" + subtitle.Bounds + "/" + subtitle.TextAlign + ", header=" + header.ClientSize + ", direction=" + form.RightToLeft + ".");
            }
            else if (icon.Left < title.Right || title.TextAlign != ContentAlignment.MiddleRight || subtitle.TextAlign != ContentAlignment.MiddleRight)
                throw new InvalidOperationException(context + ": RTL leading edge is not consistent; icon=" + icon.Bounds + ", title=" + title.Bounds + "/" + title.TextAlign + ", subtitle=" + subtitle.Bounds + "/" + subtitle.TextAlign + ", header=" + header.ClientSize + ", direction=" + form.RightToLeft + ".");
        }

        /// <summary>
        /// Pairs the case name used in failure messages with a factory that builds the form for a
        /// given direction.
        /// </summary>
        private sealed class Case
        {
            internal string Name;
            /// <summary>
            /// Called once per theme and language combination. The caller owns the returned form
            /// and disposes it.
            /// </summary>
            internal Func<bool, Form> Create;
            internal Case(string name, Func<bool, Form> create) { Name = name; Create = create; }
        }
    }
}
