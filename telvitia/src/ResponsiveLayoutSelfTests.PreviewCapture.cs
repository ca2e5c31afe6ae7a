/*
 * Builds many application screens off screen to time how long each takes to open, and shows them
 * at fixed client sizes to check their layout and save PNG previews. MeasureScreenOpen opens every
 * screen in a list through ShowForMeasure, takes timed samples, trims the outliers and writes the
 * statistics to a CSV file and the console. SavePreview shows a form, runs layout checks that
 * apply only to certain form types or preview names, and throws InvalidOperationException when one
 * fails, so no image is saved for a broken layout. VerifyMedicineManagementLayout checks the
 * medicine screen for both themes, both languages and three window sizes.
 */
using System;
using System.Linq;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Writes screen-open.csv into the directory, which is created first if it does not exist.
        /// Each screen gets one untimed warm-up open and then nine timed opens, and the work runs
        /// under a temporary "Perf" session that is cleared even when a screen throws.
        /// </summary>
        internal static void MeasureScreenOpen(string directory)
        {
            System.IO.Directory.CreateDirectory(directory);
            // Each case holds a display name, a factory that builds a new form for every sample,
            // and the client size that ShowForMeasure applies before layout.
            var cases = new[]
            {
                new BenchCase("Home", () => new HomePreview(), new System.Drawing.Size(1366, 768)),
                new BenchCase("Dashboard", () => new DashboardPreview(), new System.Drawing.Size(1366, 768)),
                new BenchCase("Medicine", () => new MedicinePreview(), new System.Drawing.Size(1366, 768)),
                new BenchCase("Agent", () => new AgentPreview(), new System.Drawing.Size(1024, 768)),
                new BenchCase("Manufacturer", () => new ManufacturerPreview(), new System.Drawing.Size(1024, 768)),
                new BenchCase("PharmacyCompany", () => new PharmacyCompanyPreview(), new System.Drawing.Size(1366, 768)),
                new BenchCase("InventoryHome", () => new InventoryHomeForm(), new System.Drawing.Size(1366, 768)),
                new BenchCase("InventoryMovement", () => new InventoryMovementForm(false), new System.Drawing.Size(1120, 700)),
                new BenchCase("InventoryStock", () => new InventoryStockReportForm(false, false, null), new System.Drawing.Size(1120, 700)),
                new BenchCase("InventoryAlerts", () => new InventoryAlertsForm(false), new System.Drawing.Size(1120, 700)),
                new BenchCase("InventorySummary", () => new InventoryMovementSummaryForm(false), new System.Drawing.Size(1120, 700)),
                new BenchCase("AccountingHome", () => new AccountingHomeForm(), new System.Drawing.Size(1366, 768)),
                new BenchCase("GeneralLedger", () => new GeneralLedgerPreview(), new System.Drawing.Size(1280, 760)),
                new BenchCase("ChartOfAccounts", () => new ChartOfAccountsForm(true), new System.Drawing.Size(1366, 768)),
                new BenchCase("JournalEntries", () => new JournalEntriesForm("القيود اليومية", "Manual", true), new System.Drawing.Size(1366, 768)),
                new BenchCase("QuickJournal", () => new JournalEntriesQuickForm(true, null, null), new System.Drawing.Size(1366, 768)),
                new BenchCase("ReceiptVoucher", () => new ReceiptVoucherForm("ReceiptExternal", true), new System.Drawing.Size(1366, 768)),
                new BenchCase("Permissions", () => new EmployeeOperationPermissionsForm("preview", "\u0645\u0648\u0638\u0641", true), new System.Drawing.Size(960, 640))
            };
            // The session is started before any form is constructed, so constructors that read the
            // session find one. The finally block clears it.
            SessionContext.Start("Perf", "Manager", null);
            var csv = new System.Text.StringBuilder();
            // The column order here has to match the format string below, which fills the columns
            // in this order: name, WidthxHeight, sample count, p50, p95, min, max, noise.
            csv.AppendLine("screen,client_size,samples,p50_ms,p95_ms,min_ms,max_ms,noise_pct");
            try
            {
                foreach (var bench in cases)
                {
                    // The first open is not timed, which keeps one-time costs such as type loading
                    // and first-use caches out of the samples. The using block disposes the
                    // warm-up form straight away.
                    using (var warm = bench.Create())
                        ShowForMeasure(warm, bench.Size);
                    // The trimming below takes two samples off each end, so this count has to stay
                    // at 5 or more for GetRange to get a non-negative length. With 9 samples, 5
                    // remain.
                    const int measured = 9;
                    var samples = new System.Collections.Generic.List<double>(measured);
                    for (int i = 0; i < measured; i++)
                    {
                        // The timer covers the constructor, Show, layout and the DoEvents pump
                        // inside ShowForMeasure. Dispose runs after the timer stops and is not
                        // counted.
                        var timer = System.Diagnostics.Stopwatch.StartNew();
                        var form = bench.Create();
                        ShowForMeasure(form, bench.Size);
                        timer.Stop();
                        samples.Add(timer.Elapsed.TotalMilliseconds);
                        form.Dispose();
                    }
                    // The list has to be sorted before trimming, so that GetRange removes the two
                    // fastest and the two slowest samples, not two arbitrary ones.
                    samples.Sort();
                    var trimmed = samples.GetRange(2, samples.Count - 4);
                    // With 5 trimmed samples, Count / 2 is 2, which is the middle value. For any
                    // odd count this index is the true median.
                    double median = trimmed[trimmed.Count / 2];
                    // For 5 samples, Ceiling(4.75) - 1 gives index 4, the slowest trimmed sample.
                    // Math.Min keeps the index in range for any count.
                    double p95 = trimmed[Math.Min(trimmed.Count - 1, (int)Math.Ceiling(trimmed.Count * 0.95) - 1)];
                    // Noise is the spread of the trimmed samples as a percentage of the median.
                    // For example, min 10 ms, max 16 ms and median 12 ms give 6 / 12 * 100 = 50. A
                    // median of zero or less gives 0 and avoids dividing by zero.
                    double noise = median <= 0 ? 0 : (trimmed[trimmed.Count - 1] - trimmed[0]) / median * 100;
                    // InvariantCulture keeps the decimal separator a dot, so the comma-separated
                    // columns stay unambiguous on machines whose culture uses a decimal comma.
                    csv.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0},{1}x{2},{3},{4:F1},{5:F1},{6:F1},{7:F1},{8:F0}",
                        bench.Name, bench.Size.Width, bench.Size.Height, trimmed.Count,
                        median, p95, trimmed[0], trimmed[trimmed.Count - 1], noise));
                    // Screens whose noise is above 50 percent get a warning suffix. Their row is
                    // still written to the CSV.
                    Console.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "OPEN {0,-18} {1}x{2}  p50={3:F1} ms  p95={4:F1} ms  noise={5:F0}%{6}",
                        bench.Name, bench.Size.Width, bench.Size.Height, median, p95, noise,
                        noise > 50 ? "  (unstable here, do not claim)" : string.Empty));
                }
            }
            finally { SessionContext.Clear(); }
            // The file is written only after every screen has been measured. An exception from any
            // screen skips this write.
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "screen-open.csv"), csv.ToString());
            Console.WriteLine("PASS screen open benchmark: " + cases.Length + " screens x 9 samples (trimmed to 5); p50/p95/noise in screen-open.csv; construction plus first paint, no SQL.");
        }
        /// <summary>
        /// Shows the form far outside the visible desktop and without a taskbar entry, then drives
        /// one complete layout and message pump so that the timed sample includes the first paint.
        /// </summary>
        private static void ShowForMeasure(System.Windows.Forms.Form form, System.Drawing.Size size)
        {
            form.ShowInTaskbar = false;
            // Without Manual, Windows would pick the start position and the Location set on the
            // next line would not take effect.
            form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            form.Location = new System.Drawing.Point(-20000, -20000);
            form.Show();
            // The form is forced back to Normal before ClientSize is set, so the requested size
            // applies to a normal window and not to a maximized one.
            form.WindowState = System.Windows.Forms.FormWindowState.Normal;
            form.ClientSize = size;
            form.PerformLayout();
            // DoEvents processes the paint and layout messages that Show has queued. Without it,
            // the first paint might not be counted in the timing.
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Shows the form off screen at the given size, runs the checks that match its type or
        /// preview name, and then saves the whole window, including its border, as name.png in the
        /// directory. The checks run in a fixed order because several of them scroll or pump
        /// messages before the capture.
        /// </summary>
        private static void SavePreview(System.Windows.Forms.Form form, System.Drawing.Size size, string directory, string name)
        {
            form.ShowInTaskbar = false;
            form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            form.Location = new System.Drawing.Point(-20000, -20000);
            form.Show();
            form.WindowState = System.Windows.Forms.FormWindowState.Normal;
            // Prepare receives the target size. All of the bounds checks below read positions
            // after this call.
            Prepare(form, size);
            if (name == "tax-settings-compact-light" || name == "tax-settings-compact-dark")
            {
                var countryLabel = Require<System.Windows.Forms.Label>(form, "taxCountryLabel");
                var rateLabel = Require<System.Windows.Forms.Label>(form, "taxRateLabel");
                var country = Require<System.Windows.Forms.ComboBox>(form, "cmbTaxCountry");
                // In both compact tax-settings previews, the two labels and the country combo must
                // use the theme text color, and a country must be selected.
                if (countryLabel.ForeColor != UiTheme.Text || rateLabel.ForeColor != UiTheme.Text
                    || country.ForeColor != UiTheme.Text || country.SelectedIndex < 0)
                    throw new System.InvalidOperationException(
                        "Tax settings field contrast or country selection is invalid: " + name);
                var bodyPanel = Require<System.Windows.Forms.Panel>(form, "taxSettingsBody");
                var settingsCard = Require<AntdUI.Panel>(form, "taxSettingsCard");
                var saveFooter = Require<System.Windows.Forms.Panel>(form, "taxSettingsFooter");
                // When the vertical scrollbar is visible, the card's right edge must stop before
                // the scrollbar. For example, a body 600 wide with a 17-pixel scrollbar allows a
                // card right edge up to 583.
                int usableCardRight = bodyPanel.ClientSize.Width
                    - (bodyPanel.VerticalScroll.Visible ? System.Windows.Forms.SystemInformation.VerticalScrollBarWidth : 0);
                // The body may never scroll horizontally. The card must fit horizontally inside
                // the body. If the body does not scroll vertically, the card must fit vertically;
                // if it does, the scrollable height must exceed the visible height. The footer
                // must sit directly below the body and end at the bottom of the client area.
                if (bodyPanel.HorizontalScroll.Visible
                    || settingsCard.Left < bodyPanel.Padding.Left
                    || settingsCard.Right > usableCardRight
                    || !bodyPanel.VerticalScroll.Visible && settingsCard.Bottom > bodyPanel.ClientSize.Height
                    || bodyPanel.VerticalScroll.Visible && bodyPanel.AutoScrollMinSize.Height <= bodyPanel.ClientSize.Height
                    || bodyPanel.Bottom != saveFooter.Top
                    || saveFooter.Bottom != form.ClientSize.Height)
                    throw new System.InvalidOperationException(
                        "Shown tax settings preview clips its compact card or footer: " + name);
            }
            if (form is Billing || form is Purchases)
                CommerceWorkspaceTheme.RefreshLayout(form);
            // The dashboard is laid out again and its scroll position is reset before any check,
            // so the checks and the capture see the top of the page.
            if (form is Dashboard)
            {
                var dashboard = (Dashboard)form;
                var dashboardViewport = Require<System.Windows.Forms.Panel>(dashboard, "dashboardViewport");
                dashboard.RefreshResponsiveLayout();
                // Focus is cleared before the scroll is reset, so that no focused control is
                // scrolled back into view afterwards.
                dashboard.ActiveControl = null;
                dashboardViewport.AutoScrollPosition = System.Drawing.Point.Empty;
                System.Windows.Forms.Application.DoEvents();
                // Below 1220 pixels wide, the dashboard counts as compact and may scroll only
                // vertically.
                if (size.Width < 1220 && dashboardViewport.HorizontalScroll.Visible)
                    throw new System.InvalidOperationException("Compact dashboard must scroll vertically without a horizontal scrollbar at " + size.ToString() + ".");
                if (size.Width < 1220)
                {
                    var firstCard = Require<System.Windows.Forms.Panel>(dashboard, "SellsNumberPanel");
                    // At scroll position zero, the first metric card must start between 88 and 150
                    // pixels from the top of its parent.
                    if (firstCard.Top < 88 || firstCard.Top > 150)
                        throw new System.InvalidOperationException("Compact dashboard opens away from its first metric card: scroll=" + dashboardViewport.AutoScrollPosition + ", card=" + firstCard.Bounds + ".");
                    var status = Require<System.Windows.Forms.StatusStrip>(dashboard, "__UiStatusStrip");
                    // The status strip must be a direct child of the form and not of the scrolling
                    // viewport. It must be visible, end at the bottom of the client area, and sit
                    // directly below the viewport.
                    if (status.Parent != dashboard || !status.Visible
                        || status.Bottom != dashboard.ClientSize.Height || dashboardViewport.Bottom != status.Top)
                        throw new System.InvalidOperationException("Dashboard status strip must stay fixed below its scrollable viewport: strip=" + status.Bounds + ", viewport=" + dashboardViewport.Bounds + ".");
                    int fixedStripTop = status.Top;
                    // Scrolling the viewport down by 200 pixels must leave the strip exactly where
                    // it was, which shows that the strip does not scroll with the content.
                    dashboardViewport.AutoScrollPosition = new System.Drawing.Point(0, 200);
                    System.Windows.Forms.Application.DoEvents();
                    if (status.Top != fixedStripTop || status.Bottom != dashboard.ClientSize.Height)
                        throw new System.InvalidOperationException("Dashboard status strip moved while scrolling the compact metrics.");
                    // The scroll is reset to the top so that the saved image shows the dashboard
                    // from its top.
                    dashboardViewport.AutoScrollPosition = System.Drawing.Point.Empty;
                }
            }
            // This layout pass runs before the overlap checks below, which compare bounds.
            form.PerformLayout();
            // Below 1000 pixels wide, the supplier grid and the editor card must not intersect.
            // The bounds are written to the console before the exception is thrown, to help
            // diagnose a failure.
            if (form is Manufacturer && size.Width < 1000)
            {
                var grid = ((Manufacturer)form).ActiveCompanyGrid;
                var editor = Require<AntdUI.Panel>(form, "manufacturerEditorCard");
                if (grid.Bounds.IntersectsWith(editor.Bounds))
                {
                    global::System.Console.WriteLine("Supplier preview overlap: grid=" + grid.Bounds + "; editor=" + editor.Bounds + "; size=" + size);
                    throw new System.InvalidOperationException("Supplier preview table overlaps the editor before rendering.");
                }
            }
            // These form types get an extra message pump before the capture.
            if (form is Agent || form is Billing)
                System.Windows.Forms.Application.DoEvents();
            if (form is CustomerSupplierManagementForm)
            {
                // The customer table is repainted and its messages are pumped, so that its
                // contents are drawn before DrawToBitmap runs.
                Require<AntdUI.Table>(form, "customerMasterTable").Refresh();
                System.Windows.Forms.Application.DoEvents();
            }
            if (name == "journal-entries-dark")
            {
                var lines = Require<System.Windows.Forms.DataGridView>(form, "journalLinesGrid");
                // In the dark journal preview, both the grid background and the default cell
                // background must equal the theme surface color.
                if (lines.BackgroundColor != UiTheme.Surface || lines.DefaultCellStyle.BackColor != UiTheme.Surface)
                    throw new System.InvalidOperationException("Journal grid does not use the dark theme surface: background=" + lines.BackgroundColor + ", cells=" + lines.DefaultCellStyle.BackColor + ", surface=" + UiTheme.Surface + ".");
            }
            if (name == "accounting-reports-summary-compact")
            {
                var accountingViewport = Require<System.Windows.Forms.Panel>(form, "accountingReportsTop");
                var accountingSummary = Require<System.Windows.Forms.FlowLayoutPanel>(form, "accountingReportSummary");
                // Scrolls just far enough for the bottom of the summary to reach the bottom of the
                // viewport. For example, a summary bottom of 900 in a 600-high viewport gives a
                // scroll of 300. When the summary already fits, Math.Max keeps the scroll at 0.
                accountingViewport.AutoScrollPosition = new System.Drawing.Point(0, System.Math.Max(0, accountingSummary.Bottom - accountingViewport.ClientSize.Height));
                System.Windows.Forms.Application.DoEvents();
            }
            if (form is Dashboard)
            {
                var dashboard = (Dashboard)form;
                var customerGrid = Require<System.Windows.Forms.Control>(dashboard, "CustomerGV");
                var customerName = Require<System.Windows.Forms.Control>(dashboard, "txtCustomerName");
                var formActions = Require<System.Windows.Forms.Control>(dashboard, "panel2");
                // This check applies only at 1220x660 or larger. The customer grid must end above
                // the customer name box, and the name box must not reach below the top of the
                // action panel.
                if (size.Width >= 1220 && size.Height >= 660 && (customerGrid.Bottom >= customerName.Top
                    || customerName.Bottom > formActions.Top))
                    throw new System.InvalidOperationException("Dashboard content overlaps its footer actions at " + size);
            }
            // Billing previews only write the bounds and visibility of five named controls to the
            // console. This step never throws.
            if (form is Billing)
            {
                foreach (string preview in new[] { "pnlBillingMain", "pnlBillingSidebar", "pnlTotals", "pnlCartHost", "BillingGV" })
                {
                    System.Windows.Forms.Control control = Require<System.Windows.Forms.Control>(form, preview);
                    global::System.Console.WriteLine(name + "/" + preview + " " + control.Bounds + " visible=" + control.Visible);
                }
            }
            // The bitmap uses Width and Height and not ClientSize, so the window border and title
            // bar are part of the image. The using block disposes the bitmap after it is saved.
            using (var bitmap = new System.Drawing.Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(bitmap, new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), bitmap.Size));
                bitmap.Save(System.IO.Path.Combine(directory, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        /// <summary>
        /// Starts a "Preview" session and returns a home preview set to Full mode with every module
        /// id from the catalog. The session is still open when this method returns.
        /// </summary>
        internal static Home CreateHomeUiPreview()
        {
            SessionContext.Start("Preview", "Manager", null);
            var form = new HomePreview();
            form.ApplyWorkspacePreferencesForPreview(new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds()));
            return form;
        }
        /// <summary>
        /// Builds the workspace settings form in Custom mode with four module ids, in the language
        /// that the flag selects.
        /// </summary>
        internal static System.Windows.Forms.Form CreateHomeWorkspaceUiPreview(bool english){return new HomeWorkspaceSettingsForm(new HomeWorkspacePreferences(HomeWorkspaceMode.Custom, new[] { "Sales", "Dashboard", "Inventory", "Medicines" }), english);}
        internal static Dashboard CreateDashboardUiPreview(){return new DashboardPreview();}
        /// <summary>
        /// The flag is passed unchanged to the DashboardPreview constructor.
        /// </summary>
        internal static Dashboard CreateDashboardOpeningPreview(bool fullScreen){return new DashboardPreview(fullScreen);}

        /// <summary>
        /// Checks the medicine screen in light and dark themes, in both languages and at three
        /// client sizes. The first check that fails throws an exception that names the case, and
        /// the session is cleared in every case.
        /// </summary>
        private static void VerifyMedicineManagementLayout()
        {
            SessionContext.Start("Preview", "Manager", null);
            try
            {
                foreach (bool dark in new[] { false, true })
                {
                    // The theme is switched through the saved ThemeMode setting before any preview
                    // is built, so each pass of the loop builds its forms under that theme.
                    Properties.Setings.Default.ThemeMode = dark ? "Dark" : "Light";
                    // UiTheme.Apply runs once on a throwaway form before the previews are built.
                    // The form is disposed straight away.
                    using (var uiProbe = new System.Windows.Forms.Form())
                        UiTheme.Apply(uiProbe);
                    // A new preview form is built for each language and disposed after all three
                    // sizes have been checked.
                    foreach (bool english in new[] { false, true })
                    using (var form = new MedicinePreview(english))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                        form.Location = new System.Drawing.Point(-20000, -20000);
                        form.Show();
                        // The window must be sizable and have maximize and minimize boxes, and the
                        // control named label8 must be hidden.
                        if (form.FormBorderStyle != System.Windows.Forms.FormBorderStyle.Sizable
                            || !form.MaximizeBox || !form.MinimizeBox || Require<System.Windows.Forms.Control>(form, "label8").Visible)
                            throw new System.InvalidOperationException("Medicine window chrome is incomplete.");
                        // The same form instance is resized through the three sizes, so each size
                        // is laid out from the previous one and not from a new form.
                        foreach (var size in new[] { new System.Drawing.Size(760, 640), new System.Drawing.Size(1024, 768), new System.Drawing.Size(1366, 768) })
                        {
                            Prepare(form, size);
                            form.RefreshResponsiveLayout();
                            var panel = Require<System.Windows.Forms.Panel>(form, "panel1");
                            var pageViewport = Require<AntdUI.Panel>(form, "medicineContentHost");
                            var actionBar = Require<System.Windows.Forms.Panel>(form, "medicineActionBar");
                            var title = Require<System.Windows.Forms.Label>(form, "label2");
                            var activeSummary = Require<AntdUI.Button>(form, "activeIngredientsButton");
                            var grid = Require<System.Windows.Forms.DataGridView>(form, "MedicineGV");
                            var nameBox = Require<System.Windows.Forms.TextBox>(form, "MedicineTb");
                            var company = Require<System.Windows.Forms.ComboBox>(form, "SelectCompany");
                            var companyDropdown = Require<AntdUI.Button>(pageViewport, "medicineCompanyDropdown");
                            var production = Require<AntdUI.DatePicker>(form, "ProdDate");
                            var expiry = Require<AntdUI.DatePicker>(form, "ExpDate");
                            string titleText = english ? "Medicines" : "\u0627\u0644\u0623\u062f\u0648\u064a\u0629";
                            // In English, the summary button is pinned 194 pixels in from the
                            // panel's right edge, but never less than 24 from the left. A panel
                            // 1000 wide gives 806; a panel 200 wide gives 24. In the other
                            // language, the button always sits at 24.
                            int expectedSummaryLeft = english ? System.Math.Max(24, panel.Width - 194) : 24;
                            // The title text and alignment must follow the language. The summary
                            // button must sit at the expected left edge and be disabled. The
                            // content host must end where the action bar starts, and the action
                            // bar must end at the bottom of the client area.
                            if (title.Text != titleText
                                || title.TextAlign != (english ? System.Drawing.ContentAlignment.MiddleLeft : System.Drawing.ContentAlignment.MiddleRight)
                                || activeSummary.Left != expectedSummaryLeft || activeSummary.Enabled
                                || pageViewport.Bottom != actionBar.Top || actionBar.Bottom != form.ClientSize.Height)
                                throw new System.InvalidOperationException("Medicine header/presentation failed: english=" + english + ", dark=" + dark + ", size=" + size + ".");
                            // The name and company inputs switch direction with the language,
                            // while both date pickers stay left-to-right in every case.
                            if (nameBox.RightToLeft != (english ? System.Windows.Forms.RightToLeft.No : System.Windows.Forms.RightToLeft.Yes)
                                || company.RightToLeft != (english ? System.Windows.Forms.RightToLeft.No : System.Windows.Forms.RightToLeft.Yes)
                                || production.RightToLeft != System.Windows.Forms.RightToLeft.No
                                || expiry.RightToLeft != System.Windows.Forms.RightToLeft.No)
                                throw new System.InvalidOperationException("Medicine input direction failed at " + size + ".");
                            // The grid must hold exactly one row, and its header text and
                            // alignment must match the language. The header selection colors are
                            // compared through ToArgb, so only the color values count and not how
                            // each Color was created.
                            if (grid.Rows.Count != 1
                                || grid.Columns["MedName"].HeaderText != (english ? "Medicine name" : "\u0627\u0633\u0645 \u0627\u0644\u062f\u0648\u0627\u0621")
                                || grid.ColumnHeadersDefaultCellStyle.Alignment != (english ? System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft : System.Windows.Forms.DataGridViewContentAlignment.MiddleRight)
                                || grid.DefaultCellStyle.Alignment != (english ? System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft : System.Windows.Forms.DataGridViewContentAlignment.MiddleRight)
                                || grid.ColumnHeadersDefaultCellStyle.SelectionBackColor.ToArgb() != UiTheme.Primary.ToArgb()
                                || grid.ColumnHeadersDefaultCellStyle.SelectionForeColor.ToArgb() != System.Drawing.Color.White.ToArgb())
                                throw new System.InvalidOperationException("Medicine preview grid failed: english=" + english + ", dark=" + dark + ", size=" + size
                                    + ": rows=" + grid.Rows.Count + ", rtl=" + grid.RightToLeft + ", header=" + grid.Columns["MedName"].HeaderText
                                    + ", headerOk=" + (grid.Columns["MedName"].HeaderText == (english ? "Medicine name" : "\u0627\u0633\u0645 \u0627\u0644\u062f\u0648\u0627\u0621"))
                                    + ", headerAlign=" + grid.ColumnHeadersDefaultCellStyle.Alignment
                                    + ", selectedBack=" + grid.ColumnHeadersDefaultCellStyle.SelectionBackColor
                                    + ", backOk=" + (grid.ColumnHeadersDefaultCellStyle.SelectionBackColor.ToArgb() == UiTheme.Primary.ToArgb())
                                    + ", selectedFore=" + grid.ColumnHeadersDefaultCellStyle.SelectionForeColor + ".");
                            var editorCard = Require<AntdUI.Panel>(form, "medicineEditorCard");
                            var nameFrame = Require<AntdUI.Panel>(form, "medicineNameFrame");
                            // The card, the name frame, the borderless name box, the minimum
                            // window size and the grid direction must be the same in every theme,
                            // language and size.
                            if (editorCard.Radius != 12 || editorCard.Shadow != 0 || nameFrame.Height != 44
                                || nameBox.Region != null || nameBox.BorderStyle != System.Windows.Forms.BorderStyle.None
                                || form.MinimumSize != new System.Drawing.Size(760, 600)
                                || grid.RightToLeft != (english ? System.Windows.Forms.RightToLeft.No : System.Windows.Forms.RightToLeft.Yes))
                                throw new System.InvalidOperationException("Medicine shared surfaces/direction failed at " + size);
                            // Every listed field, including the two date pickers, must be exactly
                            // 44 pixels high.
                            foreach (string fieldName in new[] { "BpriceTb", "SpriceTb", "QtTb", "BarcodeTb", "ProdDate", "ExpDate" })
                            {
                                if (Require<System.Windows.Forms.Control>(form, fieldName).Height != 44)
                                    throw new System.InvalidOperationException("Medicine field height failed: " + fieldName);
                            }
                            // The column with the lowest DisplayIndex must be MedName in both
                            // languages, because a right-to-left grid mirrors the display order
                            // rather than reordering the columns.
                            string leftColumn = grid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>().OrderBy(c => c.DisplayIndex).First().Name;
                            if (leftColumn != "MedName")
                                throw new System.InvalidOperationException("Medicine physical column order failed at " + size + ": " + leftColumn + ".");
                            // The widths of the visible columns must add up to no more than the
                            // grid's client width. If they do not, the message lists each column's
                            // width and autosize mode.
                            int columnWidth = grid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>().Where(c => c.Visible).Sum(c => c.Width);
                            if (columnWidth > grid.ClientSize.Width)
                                throw new System.InvalidOperationException("Medicine columns overflow at " + size + ": total=" + columnWidth + ", client=" + grid.ClientSize.Width + ", modes=" + string.Join(",", grid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>().Select(c => c.Name + ":" + c.Width + "/" + c.AutoSizeMode)) + ".");
                            RequireHorizontallyInside(pageViewport, grid, "Medicine grid " + size);
                            RequireHorizontallyInside(nameBox.Parent, nameBox, "Medicine name " + size);
                            RequireHorizontallyInside(company.Parent, company, "Medicine company " + size);
                            // The dropdown button must match the combo's top and height. Its edge
                            // lines up with the combo's right edge in English and with its left
                            // edge otherwise.
                            if (companyDropdown.Top != company.Top || companyDropdown.Height != company.Height
                                || (english ? companyDropdown.Right != company.Right : companyDropdown.Left != company.Left))
                                throw new System.InvalidOperationException("Medicine dropdown edge failed at " + size + ".");
                            // Each of the five action buttons must fit inside the action bar, be
                            // at least 44 pixels high, have a 1-pixel border and have an SVG icon.
                            foreach (string actionName in new[] { "button4", "button3", "button1", "button5", "button2" })
                            {
                                var action = Require<AntdUI.Button>(actionBar, actionName);
                                RequireInside(actionBar, action, "Medicine action " + actionName + " " + size);
                                if (action.Height < 44 || action.BorderWidth != 1 || string.IsNullOrWhiteSpace(action.IconSvg))
                                    throw new System.InvalidOperationException("Medicine action styling failed at " + size + ".");
                            }
                        }
                        // This runs once per language, after all the size checks. It assigns a
                        // string that ends in " 500 mg" after escaped characters, and fails if the
                        // text box returns anything other than the exact same string.
                        System.Windows.Forms.TextBox mixedInput = Require<System.Windows.Forms.TextBox>(form, "MedicineTb");
                        mixedInput.Text = "\u0628\u0627\u0631\u0627\u0633\u064a\u062a\u0627\u0645\u0648\u0644 500 mg";
                        if (mixedInput.Text != "\u0628\u0627\u0631\u0627\u0633\u064a\u062a\u0627\u0645\u0648\u0644 500 mg")
                            throw new System.InvalidOperationException("Medicine mixed text changed in preview.");
                    }
                }
            }
            finally { SessionContext.Clear(); }
        }
    }
}
