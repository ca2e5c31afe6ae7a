/*
 * Runs UI self-checks on the operational report builder form and the report print options dialog,
 * under both the Light and Dark theme settings. Each check creates the real form, shows it far
 * off-screen and passes it a series of sizes through Prepare. It then fetches controls by name
 * through Require and throws InvalidOperationException at the first layout, colour, direction,
 * translation or preview-only mismatch. Both methods change the global Setings.Default.ThemeMode,
 * so each saves the old value first and restores it in a finally block. Within a pass the order
 * matters: layout is checked first, then preview actions, then a switch to English and back to
 * Arabic, then a theme refresh.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using telvitia.Properties;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Checks the report builder in each theme: layout at three sizes, preview-only export,
    /// survival of the source and search state across an English round trip, grid direction and
    /// column order, and that a theme refresh adds no status strip. It returns normally only when
    /// every check passes.
    /// </summary>
    private static void VerifyOperationalReportBuilderLayout()
    {
        // The theme setting is shared by the whole program, so its value is captured here for the
        // finally block to restore, even when a check throws.
        string previousTheme = Setings.Default.ThemeMode;
        try
        {
            foreach (string theme in new[] { "Light", "Dark" })
            {
                // The setting changes before the report form is built, and UiTheme.Apply runs on a
                // throwaway form first, so the form created below sees this pass's theme.
                Setings.Default.ThemeMode = theme;
                using (Form host = new())
                    UiTheme.Apply(host);
                using OperationalReportBuilderForm form = new(true, null, null);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // With a manual start position this places the window far outside the normal
                // desktop area, while Show still creates handles and runs layout.
                form.Location = new Point(-20000, -20000);
                // Showing is required because the checks read live bounds and scrollbar
                // visibility, not designer values.
                form.Show();
                foreach (Size size in new[] { new Size(760, 560), new Size(1024, 700), new Size(1366, 768) })
                {
                    // Every size is passed to Prepare before any bounds are read, so the checks
                    // see the layout for that size.
                    Prepare(form, size);
                    Panel header = Require<Panel>(form, "operationalReportHeader");
                    TableLayoutPanel filters = Require<TableLayoutPanel>(form, "operationalReportFilters");
                    FlowLayoutPanel templateActions = Require<FlowLayoutPanel>(form, "operationalReportTemplateActions");
                    FlowLayoutPanel actions = Require<FlowLayoutPanel>(form, "operationalReportActions");
                    DataGridView grid = Require<DataGridView>(form, "operationalReportGrid");
                    Label status = Require<Label>(form, "operationalReportStatus");
                    AntdUI.Button close = Require<AntdUI.Button>(form, "closeOperationalReport");
                    AntdUI.Button preview = Require<AntdUI.Button>(form, "showOperationalReport");
                    AntdUI.Select source = Require<AntdUI.Select>(form, "operationalReportSource");
                    ComboBox templates = Require<ComboBox>(form, "operationalReportTemplates");
                    var searchFrame = Require<AntdUI.Panel>(form, "operationalReportSearchFrame");
                    var searchBox = Require<TextBox>(form, "operationalReportSearch");
                    // The search field must be a borderless native TextBox inside an AntdUI panel
                    // tagged with DesktopComponents.NativeTextFrameMarker, with no shadow and
                    // fully inside the frame. It must also be vertically centred within 2 px.
                    // Example: frame height 36 and box height 24 need Top 6 (6*2+24=36); Top 5 or
                    // 7 differs by 2 and passes, Top 4 fails.
                    if (!ReferenceEquals(searchFrame.Tag, DesktopComponents.NativeTextFrameMarker)
                        || searchFrame.Shadow != 0
                        || searchBox.BorderStyle != BorderStyle.None
                        || !searchFrame.ClientRectangle.Contains(searchBox.Bounds)
                        || Math.Abs(searchBox.Top * 2 + searchBox.Height - searchFrame.ClientSize.Height) > 2)
                    {
                        throw new InvalidOperationException("Operational report search must use the shared centered native text frame.");
                    }
                    // The header counts only if it sits at the top edge and uses the theme
                    // background colour.
                    bool headerOnBackground = header.Top == 0 && header.BackColor == UiTheme.Background;
                    // Every condition must hold for the size to pass, and continue moves on to the
                    // next size. The conditions: no control named "__UiStatusStrip"; no horizontal
                    // scrollbar on the three panels; the action bar flush with the client bottom;
                    // the grid ending above the status label; all flow-panel children inside their
                    // panel; at least 7 sources; exactly one template; a one-pixel search border;
                    // a read-only grid with exactly one row; and primary-coloured buttons.
                    if (headerOnBackground
                        && ReferenceEquals(form.Controls["__UiStatusStrip"], null)
                        && !filters.HorizontalScroll.Visible && !templateActions.HorizontalScroll.Visible && !actions.HorizontalScroll.Visible
                        && actions.Bottom == form.ClientSize.Height && grid.Bottom <= status.Top
                        && actions.ClientRectangle.Contains(close.Bounds)
                        && actions.ClientRectangle.Contains(preview.Bounds)
                        && !templateActions.Controls.Cast<Control>().Any(control => !templateActions.ClientRectangle.Contains(control.Bounds))
                        && !actions.Controls.Cast<Control>().Any(control => !actions.ClientRectangle.Contains(control.Bounds))
                        && source.Items.Count >= 7 && templates.Items.Count == 1
                        && searchFrame.BorderWidth == 1
                        && grid.ReadOnly && !grid.AllowUserToDeleteRows && close.DefaultBorderColor == UiTheme.Primary
                        && preview.DefaultBorderColor == UiTheme.Primary && grid.Rows.Count == 1)
                        continue;
                    // Reached only when a condition above fails, and the message names the failing
                    // size and theme.
                    throw new InvalidOperationException($"Operational report builder layout is invalid at {size} in {theme}.");
                }

                // After layout, the CSV export must be enabled, yet clicking it must only leave
                // the Arabic preview text in the status label.
                if (!Require<AntdUI.Button>(form, "exportOperationalCsv").Enabled)
                    throw new InvalidOperationException("Preview data did not enable the owned preview-only export action.");
                Require<AntdUI.Button>(form, "exportOperationalCsv").PerformClick();
                if (!Require<Label>(form, "operationalReportStatus").Text.Contains("معاينة"))
                    throw new InvalidOperationException("Report preview attempted file export.");

                AntdUI.Select sourceControl = Require<AntdUI.Select>(form, "operationalReportSource");
                // Cast throws if any item is not an OperationalReportSource. FindIndex returns -1
                // when no item has the key, which the next check turns into an explicit failure.
                int largeSourceIndex = sourceControl.Items.Cast<OperationalReportSource>().ToList()
                    .FindIndex(item => item.Key == "PurchaseLines");
                if (largeSourceIndex < 0)
                    throw new InvalidOperationException("Purchase-line report source is missing.");
                // Picks the purchase-lines source and enters a mixed Arabic and Latin query. The
                // from-date picker must stay enabled and the status must still read as preview.
                sourceControl.SelectedIndex = largeSourceIndex;
                Require<TextBox>(form, "operationalReportSearch").Text = "باراسيتامول 500 mg";
                if (!Require<AntdUI.DatePicker>(form, "operationalReportFrom").Enabled
                    || !Require<Label>(form, "operationalReportStatus").Text.Contains("معاينة"))
                    throw new InvalidOperationException("Changing report source did not preserve the preview boundary.");

                // Switch to English while the report form is open. Arabic data/query text keeps an RTL reading
                // direction, while the form chrome, labels, accessibility text, direction, and grid origin change together.
                form.ApplyPresentation(true);
                // Layout is prepared again at the smallest size so that checks after the
                // presentation change read freshly arranged bounds.
                Prepare(form, new Size(760, 560));
                TextBox search = Require<TextBox>(form, "operationalReportSearch");
                // The Arabic query must keep RightToLeft.Yes with Left alignment and keep its
                // exact text after the form switches to English.
                if (search.RightToLeft != RightToLeft.Yes
                    || search.TextAlign != HorizontalAlignment.Left
                    || search.Text != "باراسيتامول 500 mg")
                    throw new InvalidOperationException("Arabic report search lost its natural content direction in English presentation.");
                // A Latin value must switch the box to RightToLeft.No without changing the text,
                // so direction follows the content rather than the form.
                search.Text = "Sales 2026";
                if (search.RightToLeft != RightToLeft.No || search.Text != "Sales 2026")
                    throw new InvalidOperationException("Latin report search did not restore LTR without altering the value.");
                // The Arabic query is put back because the state checks further down expect it.
                search.Text = "باراسيتامول 500 mg";
                DataGridView englishGrid = Require<DataGridView>(form, "operationalReportGrid");
                // Pending messages are processed before the column rectangles are read. In LTR,
                // column 0's left edge must lie strictly left of column 1's.
                Application.DoEvents();
                if (englishGrid.RightToLeft != RightToLeft.No
                    || englishGrid.GetColumnDisplayRectangle(0, true).Left
                    >= englishGrid.GetColumnDisplayRectangle(1, true).Left)
                    throw new InvalidOperationException("English report grid must retain LTR after binding and place its first column on the left.");
                // A report grid must not disable the user's column reordering; the display direction remains
                // fixed while a reordered column keeps its position after styling is applied again.
                englishGrid.Columns[2].DisplayIndex = 0;
                // Restyling runs after column 2 is moved to display position 0; the move must
                // survive, and column reordering must stay enabled.
                UiTheme.ApplyDataGridQuality(englishGrid, "No matching results");
                Application.DoEvents();
                if (!englishGrid.AllowUserToOrderColumns
                    || englishGrid.Columns[2].DisplayIndex != 0
                    || englishGrid.RightToLeft != RightToLeft.No)
                    throw new InvalidOperationException("Report styling must preserve the user's column order and reading direction.");
                // Column 2 returns to display position 2 so that later checks start from the
                // original order.
                englishGrid.Columns[2].DisplayIndex = 2;
                sourceControl = Require<AntdUI.Select>(form, "operationalReportSource");
                // A missing selection, or an item that is not an OperationalReportSource, yields
                // null, which fails the check below.
                OperationalReportSource? selected = sourceControl.SelectedIndex >= 0
                    ? sourceControl.Items[sourceControl.SelectedIndex] as OperationalReportSource : null;
                // In English the form must be LTR without mirrored layout and use the English
                // title, source name, grid header and accessible name. It must also keep
                // PurchaseLines selected and the Arabic query intact.
                if (form.RightToLeft != RightToLeft.No || form.RightToLeftLayout
                    || form.Text != "Operational report builder"
                    || Require<Label>(form, "operationalReportTitle").TextAlign != ContentAlignment.MiddleLeft
                    || Require<FlowLayoutPanel>(form, "operationalReportTemplateActions").FlowDirection != FlowDirection.LeftToRight
                    || Require<FlowLayoutPanel>(form, "operationalReportActions").FlowDirection != FlowDirection.LeftToRight
                    || Convert.ToString(sourceControl.Items[0]) != "Medicines and current stock"
                    || selected is null || selected.Key != "PurchaseLines"
                    || Require<TextBox>(form, "operationalReportSearch").Text != "باراسيتامول 500 mg"
                    || Require<DataGridView>(form, "operationalReportGrid").Columns[0].HeaderText != "Medicine"
                    || Require<AntdUI.Button>(form, "showOperationalReport").AccessibleName != "View report results"
                    || !ReferenceEquals(form.Controls["__UiStatusStrip"], null))
                    throw new InvalidOperationException("English report presentation did not translate or preserve the selected report state.");
                // Export must still be enabled after the language switch. Its click must only
                // produce an English status that starts with "Preview only" under ordinal
                // comparison.
                if (!Require<AntdUI.Button>(form, "exportOperationalCsv").Enabled)
                    throw new InvalidOperationException("Preview data did not enable the owned preview-only export action.");
                Require<AntdUI.Button>(form, "exportOperationalCsv").PerformClick();
                if (!Require<Label>(form, "operationalReportStatus").Text.StartsWith("Preview only", StringComparison.Ordinal))
                    throw new InvalidOperationException("English report preview status was not translated.");

                // Restore Arabic before closing.
                form.ApplyPresentation(false);
                // Switches back to Arabic and prepares layout again before the restored state is
                // compared.
                Prepare(form, new Size(760, 560));
                sourceControl = Require<AntdUI.Select>(form, "operationalReportSource");
                OperationalReportSource? restoredSource = sourceControl.SelectedIndex >= 0
                    ? sourceControl.Items[sourceControl.SelectedIndex] as OperationalReportSource : null;
                // Arabic must restore RTL with mirrored layout, the selected source, the query and
                // the Arabic grid header. The action panel keeps LeftToRight flow in both
                // presentations, unlike the print dialog footer.
                if (form.RightToLeft != RightToLeft.Yes || !form.RightToLeftLayout
                    || Require<FlowLayoutPanel>(form, "operationalReportActions").FlowDirection != FlowDirection.LeftToRight
                    || restoredSource is null || restoredSource.Key != "PurchaseLines"
                    || Require<TextBox>(form, "operationalReportSearch").Text != "باراسيتامول 500 mg"
                    || Require<DataGridView>(form, "operationalReportGrid").Columns[0].HeaderText != "الصنف")
                    throw new InvalidOperationException("Arabic report presentation did not restore direction or selected report state.");
                // The form must keep a sizable border with both maximize and minimize boxes.
                if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox)
                    throw new InvalidOperationException("Operational report builder must keep standard resize, maximize, and minimize chrome.");
                DataGridView restoredGrid = Require<DataGridView>(form, "operationalReportGrid");
                Application.DoEvents();
                // In RTL, column 0's left edge must lie strictly right of column 1's, the mirror
                // of the English check.
                if (restoredGrid.RightToLeft != RightToLeft.Yes
                    || restoredGrid.GetColumnDisplayRectangle(0, true).Left
                        <= restoredGrid.GetColumnDisplayRectangle(1, true).Left)
                    throw new InvalidOperationException("Arabic report grid must retain RTL after binding and place its first column on the right.");
                // Reapplying the theme and then the presentation must not bring back a
                // "__UiStatusStrip" control, and the status label must stay a direct child of the
                // form.
                UiTheme.Apply(form);
                form.ApplyPresentation(false);
                if (!ReferenceEquals(form.Controls["__UiStatusStrip"], null)
                    || !ReferenceEquals(Require<Label>(form, "operationalReportStatus").Parent, form))
                    throw new InvalidOperationException("Report theme refresh restored a duplicate status strip.");
            }
        }
        finally
        {
            // Restores the saved theme and applies it through a throwaway form, so code that runs
            // after these checks sees the original theme.
            Setings.Default.ThemeMode = previousTheme;
            using (Form host = new()) UiTheme.Apply(host);
        }
    }

    /// <summary>
    /// Checks the print options dialog in each theme. The checks cover layout at three sizes,
    /// selection survival across an English round trip, focus scrolling, preview versus real option
    /// output, identity cell bounds and accessibility with full and empty profiles, and restoring
    /// saved choices.
    /// </summary>
    private static void VerifyReportPrintOptionsLayout()
    {
        string previousTheme = Setings.Default.ThemeMode;
        try
        {
            foreach (string theme in new[] { "Light", "Dark" })
            {
                Setings.Default.ThemeMode = theme;
                using (Form host = new())
                    UiTheme.Apply(host);
                // One fully filled profile is reused by every dialog in this theme pass; the
                // mapping check below compares against its tax number and Arabic name.
                var completeProfile = new PharmacyProfile
                {
                    NameAr = "دار الشفاء",
                    Mobile = "700000000",
                    TaxNo = "123456789",
                    CommercialRegNo = "QA-100",
                    Address = "عدن",
                    Website = "pharmacy.example",
                    LogoPath = string.Empty
                };
                // The dialog is built with true as its second argument; in that mode a preview
                // click below must leave SelectedOptions null.
                using (ReportPrintOptionsDialog form = new(completeProfile, true, null, null, false))
                {
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-20000, -20000);
                    form.Show();
                    foreach (Size size in new[] { new Size(580, 500), new Size(680, 550), new Size(900, 650) })
                    {
                        Prepare(form, size);
                        Panel header = Require<Panel>(form, "reportPrintHeader");
                        AntdUI.Panel body = Require<AntdUI.Panel>(form, "reportPrintBody");
                        TableLayoutPanel identity = Require<TableLayoutPanel>(form, "reportPrintIdentity");
                        FlowLayoutPanel footer = Require<FlowLayoutPanel>(form, "reportPrintFooter");
                        AntdUI.Button preview = Require<AntdUI.Button>(form, "reportPrintPreview");
                        AntdUI.Button cancel = Require<AntdUI.Button>(form, "reportPrintCancel");
                        // At every size the body must scroll, the identity table must be at least
                        // 184 px tall and the footer must fit both buttons. Only at height 500
                        // must the table also extend past the body's client height, which proves
                        // the body actually scrolls there. The other sizes skip that condition.
                        if (header.Top == 0 && header.BackColor == UiTheme.Background
                            && body.BackColor == UiTheme.Background
                            && ReferenceEquals(form.Controls["__UiStatusStrip"], null)
                            && footer.Bottom == form.ClientSize.Height && body.AutoScroll
                            && identity.Height >= 184
                            && (size.Height != 500 || identity.Bottom > body.ClientSize.Height)
                            && !footer.HorizontalScroll.Visible
                            && footer.ClientRectangle.Contains(preview.Bounds)
                            && footer.ClientRectangle.Contains(cancel.Bounds)
                            && preview.DefaultBorderColor == UiTheme.Primary
                            && cancel.DefaultBorderColor == UiTheme.Primary
                            && Require<AntdUI.Select>(form, "reportPrintOrientation").Items.Count == 3
                            && Require<AntdUI.Select>(form, "reportPrintDensity").Items.Count == 2
                            && Require<Label>(form, "reportPrintLogoUnavailable").Text.Contains("غير متوفر")
                            && Require<CheckBox>(form, "reportPrintCompanyName").Checked
                            && Require<CheckBox>(form, "reportPrintCompanyName").Height >= 40)
                            continue;
                        // Reached only when a condition above fails, and the message names the
                        // size and theme.
                        throw new InvalidOperationException($"Report print options are clipped or inconsistent at {size} in {theme}.");
                    }

                    // Landscape (index 2), compact density (index 1) and the tax number are chosen
                    // before switching to English, so the checks can tell whether the selection
                    // survives.
                    Require<AntdUI.Select>(form, "reportPrintOrientation").SelectedIndex = 2;
                    Require<AntdUI.Select>(form, "reportPrintDensity").SelectedIndex = 1;
                    Require<CheckBox>(form, "reportPrintTaxNumber").Checked = true;
                    form.ApplyPresentation(true);
                    Prepare(form, new Size(580, 500));
                    // In English, item texts and the displayed text must be translated while the
                    // selected indexes and the checked state stay unchanged.
                    if (form.RightToLeft != RightToLeft.No || form.RightToLeftLayout
                        || form.Text != "Report print options"
                        || Convert.ToString(Require<AntdUI.Select>(form, "reportPrintOrientation").Items[2]) != "Landscape"
                        || Convert.ToString(Require<AntdUI.Select>(form, "reportPrintDensity").Items[1]) != "Compact density"
                        || Require<AntdUI.Select>(form, "reportPrintOrientation").Text != "Landscape"
                        || Require<AntdUI.Select>(form, "reportPrintDensity").Text != "Compact density"
                        || Require<AntdUI.Select>(form, "reportPrintOrientation").SelectedIndex != 2
                        || Require<AntdUI.Select>(form, "reportPrintDensity").SelectedIndex != 1
                        || !Require<CheckBox>(form, "reportPrintTaxNumber").Checked
                        || Require<CheckBox>(form, "reportPrintCompanyName").Text != "Company name"
                        || Require<AntdUI.Button>(form, "reportPrintPreview").AccessibleName != "Print preview"
                        || Require<AntdUI.Button>(form, "reportPrintCancel").AccessibleName != "Cancel"
                        || !Require<Label>(form, "reportPrintLogoUnavailable").Text.Contains("unavailable")
                        || Require<FlowLayoutPanel>(form, "reportPrintFooter").FlowDirection != FlowDirection.LeftToRight
                        || !ReferenceEquals(form.Controls["__UiStatusStrip"], null))
                        throw new InvalidOperationException("Report print options English presentation changed the selected print contract.");
                    // Back in Arabic, the footer must flow RightToLeft, and the selections must
                    // show their Arabic texts at the same indexes.
                    form.ApplyPresentation(false);
                    Prepare(form, new Size(580, 500));
                    if (form.RightToLeft != RightToLeft.Yes || !form.RightToLeftLayout
                        || form.Text != "خيارات طباعة التقرير"
                        || Require<AntdUI.Select>(form, "reportPrintOrientation").SelectedIndex != 2
                        || Require<AntdUI.Select>(form, "reportPrintDensity").SelectedIndex != 1
                        || Require<AntdUI.Select>(form, "reportPrintOrientation").Text != "عرضي"
                        || Require<AntdUI.Select>(form, "reportPrintDensity").Text != "كثافة مدمجة"
                        || !Require<CheckBox>(form, "reportPrintTaxNumber").Checked
                        || Require<AntdUI.Button>(form, "reportPrintPreview").AccessibleName != "معاينة الطباعة"
                        || Require<AntdUI.Button>(form, "reportPrintCancel").AccessibleName != "إلغاء"
                        || !Require<Label>(form, "reportPrintLogoUnavailable").Text.Contains("غير متوفر")
                        || Require<FlowLayoutPanel>(form, "reportPrintFooter").FlowDirection != FlowDirection.RightToLeft
                        || !ReferenceEquals(form.Controls["__UiStatusStrip"], null))
                        throw new InvalidOperationException("Report print options Arabic presentation did not restore selection or direction.");
                    // Reapplying the theme and then the presentation must keep a single status
                    // label parented to the form, with no "__UiStatusStrip" control.
                    UiTheme.Apply(form);
                    form.ApplyPresentation(false);
                    if (!ReferenceEquals(form.Controls["__UiStatusStrip"], null)
                        || !ReferenceEquals(Require<Label>(form, "reportPrintStatus").Parent, form))
                        throw new InvalidOperationException("Print options theme refresh restored a duplicate status strip.");
                    // Focusing the website choice must bring it into the body's scroll viewport.
                    CheckBox websiteChoice = Require<CheckBox>(form, "reportPrintWebsite");
                    // Focus returns false when the control cannot take focus. DoEvents lets the
                    // body scroll before the positions are compared.
                    if (!websiteChoice.Focus())
                        throw new InvalidOperationException("Report print website choice cannot receive keyboard focus.");
                    Application.DoEvents();
                    // Both rectangles are converted to screen coordinates because the checkbox and
                    // the body viewport have different parents.
                    Rectangle bodyScreen = Require<AntdUI.Panel>(form, "reportPrintBody").RectangleToScreen(
                        Require<AntdUI.Panel>(form, "reportPrintBody").ClientRectangle);
                    Rectangle focusedScreen = websiteChoice.RectangleToScreen(websiteChoice.ClientRectangle);
                    if (!bodyScreen.Contains(focusedScreen))
                        throw new InvalidOperationException("Report print website choice remains outside the scroll viewport after focus.");
                    // The AntdUI print action must accept keyboard focus itself.
                    AntdUI.Button previewButton = Require<AntdUI.Button>(form, "reportPrintPreview");
                    // Both the Focus result and Focused must be true, so a call that reports
                    // success without moving focus still fails.
                    if (!previewButton.Focus() || !previewButton.Focused)
                        throw new InvalidOperationException("AntdUI print action cannot receive keyboard focus.");
                    // In this dialog mode a preview click must only set a preview status and leave
                    // SelectedOptions null.
                    Require<AntdUI.Button>(form, "reportPrintPreview").PerformClick();
                    if (!Require<Label>(form, "reportPrintStatus").Text.Contains("معاينة")
                        || form.SelectedOptions != null)
                        throw new InvalidOperationException("Report print options preview reached a printer or saved settings.");
                }

                // The same dialog is built with false as its second argument, where a preview
                // click must produce SelectedOptions.
                using (ReportPrintOptionsDialog form = new(completeProfile, false, null, null, false))
                {
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-20000, -20000);
                    form.Show();
                    Require<AntdUI.Select>(form, "reportPrintOrientation").SelectedIndex = 2;
                    Require<AntdUI.Select>(form, "reportPrintDensity").SelectedIndex = 1;
                    Require<CheckBox>(form, "reportPrintTaxNumber").Checked = true;
                    Require<AntdUI.Button>(form, "reportPrintPreview").PerformClick();
                    // The options must carry landscape, compact density, the profile's tax number
                    // and company name, and no logo; the failure message shows the orientation,
                    // density and tax flag, or "none".
                    ReportPrintOptions? options = form.SelectedOptions;
                    if (options == null
                        || options.Orientation != ReportPageOrientation.Landscape
                        || options.Density != ReportDensity.Compact
                        || !options.ShowTaxNumber || options.TaxNumber != "123456789"
                        || options.ShowLogo || !options.ShowCompanyName || options.CompanyName != "دار الشفاء")
                        throw new InvalidOperationException("Report print options were not mapped from selected identity fields: "
                            + (options == null ? "none" : $"{options.Orientation}/{options.Density}/tax={options.ShowTaxNumber}"));
                }

                // Identity choices must stay within their cells in both presentations, with or without profile data.
                foreach (bool englishDigits in new[] { false, true })
                {
                    // Covers all four combinations of presentation and profile, full or empty, at
                    // the smallest and largest size.
                    foreach (bool missingProfile in new[] { false, true })
                    {
                        using ReportPrintOptionsDialog form = new(missingProfile ? new PharmacyProfile() : completeProfile, true, null, null, false);
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        // The presentation is applied before sizing, so the cell checks measure
                        // the translated layout.
                        form.ApplyPresentation(englishDigits);
                        foreach (Size size in new[] { new Size(580, 500), new Size(900, 650) })
                        {
                            Prepare(form, size);
                            TableLayoutPanel identity = Require<TableLayoutPanel>(form, "reportPrintIdentity");
                            // The measured column widths give each cell's left edge as the left
                            // padding plus column 0's width for any non-zero column. Example:
                            // padding 8 and widths [260, 240] mean a column 1 control must lie
                            // between 268 and 508.
                            int[] columns = identity.GetColumnWidths();
                            foreach (Control control in identity.Controls)
                            {
                                TableLayoutPanelCellPosition cell = identity.GetCellPosition(control);
                                int left = identity.Padding.Left + (cell.Column == 0 ? 0 : columns[0]);
                                // Each control must also be at least 40 px tall and have an
                                // accessible name equal to its text.
                                if (control.Left < left || control.Right > left + columns[cell.Column] || control.Height < 40
                                    || control.AccessibleName != control.Text)
                                    throw new InvalidOperationException($"Report identity choice exceeds its cell or loses its full accessible name: {control.Name}");
                                if (control is CheckBox choice)
                                {
                                    // Toggling twice through the accessibility default action must
                                    // flip the checkbox and then restore it, so the loop leaves
                                    // the dialog's selection unchanged.
                                    bool previous = choice.Checked;
                                    if (choice.AccessibilityObject.Role != AccessibleRole.CheckButton)
                                        throw new InvalidOperationException($"Report choice must expose checkbox accessibility: {control.Name}");
                                    choice.AccessibilityObject.DoDefaultAction();
                                    if (choice.Checked == previous)
                                        throw new InvalidOperationException($"Report choice cannot toggle through accessibility: {control.Name}");
                                    choice.AccessibilityObject.DoDefaultAction();
                                    if (choice.Checked != previous)
                                        throw new InvalidOperationException($"Report choice did not restore selection: {control.Name}");
                                }
                                else if (control is not Label { AutoEllipsis: true })
                                {
                                    // Any control that is not a checkbox must be a label with
                                    // AutoEllipsis, so unavailable data is shown as a clipped
                                    // caption.
                                    throw new InvalidOperationException($"Unavailable report data needs a contained caption: {control.Name}");
                                }
                            }
                        }
                        // An empty profile must produce an identity table without any checkbox.
                        if (missingProfile && Require<TableLayoutPanel>(form, "reportPrintIdentity").Controls.OfType<CheckBox>().Any())
                            throw new InvalidOperationException("Missing company data must not offer selectable identity fields.");
                    }
                }

                // Saved report print choices are restored when the dialog opens.
                using (ReportPrintOptionsDialog form = new(completeProfile, true, new ReportPrintOptions
                {
                    Orientation = ReportPageOrientation.Portrait,
                    Density = ReportDensity.Compact,
                    ShowCompanyName = false,
                    ShowTaxNumber = true
                }, null, false))
                {
                    // The saved choices are read at construction, before Show. Portrait maps to
                    // orientation index 1 and compact to density index 1, with company name
                    // unchecked and tax number checked.
                    if (Require<AntdUI.Select>(form, "reportPrintOrientation").SelectedIndex != 1
                        || Require<AntdUI.Select>(form, "reportPrintDensity").SelectedIndex != 1
                        || Require<CheckBox>(form, "reportPrintCompanyName").Checked
                        || !Require<CheckBox>(form, "reportPrintTaxNumber").Checked)
                        throw new InvalidOperationException("Saved report print choices were not restored.");
                }
            }
        }
        finally
        {
            // Restores the saved theme and applies it through a throwaway form for the code that
            // runs next.
            Setings.Default.ThemeMode = previousTheme;
            using (Form host = new()) UiTheme.Apply(host);
        }
    }
}
