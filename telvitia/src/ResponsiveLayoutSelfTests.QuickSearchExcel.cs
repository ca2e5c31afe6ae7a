/*
 * Self-checks for two forms: a medicine quick-search dialog and an Excel transfer center. Each
 * form is shown off-screen and driven through the Light and Dark themes, several client sizes and
 * both languages. The first failed check on geometry, reading direction, text, colour or enabled
 * state throws InvalidOperationException, with the observed values in the message. Both methods
 * save ThemeMode from Properties.Setings.Default and restore it in a finally block. After each
 * change to that setting they call UiTheme.Apply on a throwaway Form before building any form
 * under test. Controls are fetched by name through Require after Prepare has applied each size.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs one pass per theme, language and size, which is 2 × 2 × 4 = 16 passes. Each pass
        /// checks the dialog's stacking order, column budget, themed buttons, reading edges and the
        /// frame around the search editor.
        /// </summary>
        private static void VerifyMedicineQuickSearchLayout()
        {
            // The value is kept outside the try so that the finally block can put the user's theme
            // back even when a check throws partway through the loop.
            string previousTheme = Properties.Setings.Default.ThemeMode;

            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    // The setting is changed first and UiTheme.Apply runs afterwards. The Form
                    // passed to Apply is disposed at once, so only the side effects of Apply
                    // matter here.
                    Properties.Setings.Default.ThemeMode = theme;
                    using (Form themeOwner = new Form())
                        UiTheme.Apply(themeOwner);

                    // A new dialog is built for each language, starting from a query that begins
                    // with Arabic and ends with Latin text. The language checks below expect this
                    // exact text in the search box.
                    foreach (bool english in new[] { false, true })
                    using (MedicineQuickSearchForm form = new MedicineQuickSearchForm("باراسيتامول 500 mg", true, english, null))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        // The far negative location keeps the window off any visible desktop,
                        // while Show still creates the handles so that layout actually runs.
                        form.Location = new System.Drawing.Point(-20000, -20000);
                        form.Show();
                        // MinimumSize is an outer window size, so the border and caption deltas
                        // are subtracted to get a client size. For example, a 400×300 minimum with
                        // a 16 px width delta and a 39 px height delta gives 384×261.
                        var minimumSize = new System.Drawing.Size(
                            form.MinimumSize.Width - (form.Width - form.ClientSize.Width),
                            form.MinimumSize.Height - (form.Height - form.ClientSize.Height));
                        // The visible-column rule expects 4 columns below a width of 520 and 6
                        // columns at or above it. So 380 tests the narrow band, 760 and 1024 test
                        // the wide band, and the client minimum lands on whichever side its width
                        // falls.
                        foreach (var size in new[] { minimumSize, new System.Drawing.Size(380, 400), new System.Drawing.Size(760, 480), new System.Drawing.Size(1024, 680) })
                        {
                            Prepare(form, size);
                            Control layout = Require<Control>(form, "quickSearchLayout");
                            Label title = Require<Label>(form, "quickSearchTitle");
                            TextBox query = Require<TextBox>(form, "quickSearchText");
                            AntdUI.Panel queryFrame = Require<AntdUI.Panel>(form, "quickSearchTextFrame");
                            Control header = Require<Control>(form, "quickSearchSuggestionsHeader");
                            DataGridView results = Require<DataGridView>(form, "quickSearchResults");
                            Label status = Require<Label>(form, "quickSearchStatus");
                            Control footer = Require<Control>(form, "quickSearchFooter");
                            var actions = Require<FlowLayoutPanel>(form, "quickSearchActions");
                            var selectAction = Require<AntdUI.Button>(form, "quickSearchSelect");
                            var closeAction = Require<AntdUI.Button>(form, "quickSearchClose");
                            // The count and the total width cover only visible columns, so the
                            // hidden ChoiceCount column does not count against the grid's client
                            // width.
                            int visibleColumns = results.Columns.Cast<DataGridViewColumn>().Count(column => column.Visible);
                            int columnWidth = results.Columns.Cast<DataGridViewColumn>()
                                .Where(column => column.Visible).Sum(column => column.Width);
                            // This is the width a sample date needs in the cell font: measured
                            // text width plus the cell's horizontal padding plus 12 px of slack.
                            // When DefaultCellStyle has no font of its own, the grid font is
                            // measured instead.
                            int dateNeed = TextRenderer.MeasureText("2099-12-31",
                                results.DefaultCellStyle.Font ?? results.Font).Width
                                + results.DefaultCellStyle.Padding.Horizontal + 12;
                            // The checks require these sections from top to bottom: title, search
                            // frame, suggestions header, grid, status, footer. The grid must be at
                            // least 80 px tall, keep exactly 8 defined columns with ChoiceCount
                            // hidden and hold one preview row. Its visible columns must fit inside
                            // its client width. The footer must stay inside the layout, and the
                            // select button must be disabled. Both buttons must be at least 44 px
                            // tall, carry the themed border and surface colours, and sit wholly
                            // inside the actions panel.
                            if (!(title.Top < queryFrame.Top
                                && queryFrame.Bottom <= header.Top
                                && header.Bottom <= results.Top
                                && results.Bottom <= status.Top && status.Bottom <= footer.Top
                                && results.Height >= 80
                                && !results.AutoGenerateColumns && results.Columns.Count == 8
                                && !results.Columns["ChoiceCount"].Visible
                                && results.Rows.Count == 1
                                && visibleColumns == (size.Width < 520 ? 4 : 6)
                                && columnWidth <= results.ClientSize.Width
                                && (results.ColumnHeadersDefaultCellStyle.BackColor == UiTheme.Surface
                                    || results.ColumnHeadersDefaultCellStyle.BackColor == UiTheme.PrimaryDark)
                                && footer.Bottom <= layout.Bottom && !actions.HorizontalScroll.Visible
                                && !selectAction.Enabled && selectAction.Height >= 44 && closeAction.Height >= 44
                                && selectAction.DefaultBorderColor == UiTheme.Primary
                                && closeAction.DefaultBorderColor == UiTheme.Primary
                                && selectAction.DefaultBack == UiTheme.Surface
                                && closeAction.DefaultBack == UiTheme.Surface
                                && actions.ClientRectangle.Contains(selectAction.Bounds)
                                && actions.ClientRectangle.Contains(closeAction.Bounds)))
                            {
                                // The message lists each visible column as
                                // Name:Width/MinimumWidth/AutoSizeMode, so it shows which column
                                // pushed the total past the client width.
                                throw new InvalidOperationException("Quick search layout failed: english="
                                    + english + ", size=" + size + ", visible=" + visibleColumns
                                    + ", total=" + columnWidth + ", client=" + results.ClientSize.Width
                                    + ", gridMode=" + results.AutoSizeColumnsMode
                                    + ", columns=" + string.Join(",", results.Columns.Cast<DataGridViewColumn>()
                                    .Where(column => column.Visible).Select(column => column.Name + ":"
                                        + column.Width + "/" + column.MinimumWidth + "/"
                                        + column.AutoSizeMode)) + ".");
                            }
                            // Title and MedName header text must match the language, and MedName
                            // must be first in display order. The header must be at least 58 px
                            // tall. While it holds the Arabic-led preview text, the search box
                            // must be RightToLeft.Yes in both languages.
                            if (title.Text != (english ? "Quick medicine search" : "البحث السريع عن الأصناف")
                                || query.RightToLeft != RightToLeft.Yes
                                || results.Columns["MedName"].HeaderText != (english ? "Medicine" : "الصنف")
                                || results.Columns["MedName"].DisplayIndex != 0
                                || results.ColumnHeadersHeight < 58
                                || query.Text != "باراسيتامول 500 mg"
                                || !status.Text.Contains(english ? "Search preview" : "معاينة البحث"))
                            {
                                throw new InvalidOperationException("Quick search language or preview guard failed: english="
                                    + english + ", title=" + title.Text + ", searchRtl=" + query.RightToLeft
                                    + ", header=" + results.Columns["MedName"].HeaderText
                                    + ", display=" + results.Columns["MedName"].DisplayIndex
                                    + ", headerHeight=" + results.ColumnHeadersHeight
                                    + ", status=" + status.Text + ".");
                            }
                            // The grid styling is applied again with an empty-data caption before
                            // the next checks. So those checks also prove that a second styling
                            // pass keeps the columns, header height and direction intact.
                            UiTheme.ApplyDataGridQuality(results, "لا توجد بيانات حالياً");
                            // Row index -1 returns header cell rectangles. Comparing the Left of
                            // the MedName and MedQty header cells shows which reading edge the
                            // grid starts from.
                            var nameCell = results.GetCellDisplayRectangle(results.Columns["MedName"].Index, -1, false);
                            var quantityCell = results.GetCellDisplayRectangle(results.Columns["MedQty"].Index, -1, false);
                            // In English the name column must lie left of quantity, and in Arabic
                            // right of it, matching the grid's RightToLeft. ExpDate must be at
                            // least dateNeed wide. The grid must fit its header, its first row and
                            // 2 px more. The search frame must be at least 44 px tall, have no
                            // shadow, and use the radius that ActionRadius gives for its height.
                            // The borderless TextBox must be a direct child inside the frame and
                            // centred within 2 px. For example, a 44 px frame holding a 23 px
                            // editor at top 11 has centre 22, a difference of 0.
                            if ((english ? nameCell.Left >= quantityCell.Left : nameCell.Left <= quantityCell.Left)
                                || results.AutoGenerateColumns || results.ColumnHeadersHeight < 58
                                || results.Columns.Count != 8 || results.Columns["ChoiceCount"].Visible
                                || results.Columns["ExpDate"].Width < dateNeed
                                || results.Height < results.ColumnHeadersHeight + results.Rows[0].Height + 2
                                || results.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes)
                                || results.Columns["MedName"].HeaderText != (english ? "Medicine" : "الصنف")
                                || queryFrame.Height < 44 || queryFrame.Shadow != 0
                                || queryFrame.Radius != DesktopDesignTokens.ActionRadius(queryFrame.Height)
                                || !ReferenceEquals(query.Parent, queryFrame) || query.BorderStyle != BorderStyle.None
                                || !queryFrame.ClientRectangle.Contains(query.Bounds)
                                || Math.Abs(query.Top + query.Height / 2 - queryFrame.ClientSize.Height / 2) > 2
                                || query.TextAlign != HorizontalAlignment.Left)
                            {
                                throw new InvalidOperationException(
                                    "Quick search reading edge or shared native frame is inconsistent: english="
                                    + english + "; name=" + nameCell + "; qty=" + quantityCell
                                    + "; gridRtl=" + results.RightToLeft + "; frame="
                                    + queryFrame.Bounds + "; editor=" + query.Bounds
                                    + "; radius=" + queryFrame.Radius + "; align=" + query.TextAlign);
                            }
                            // English only: Latin text must switch the search box to
                            // left-to-right. The Arabic preview is then put back, because the next
                            // size's check expects that exact text.
                            if (english)
                            {
                                query.Text = "Paracetamol 500 mg";
                                if (query.RightToLeft != RightToLeft.No || query.TextAlign != HorizontalAlignment.Left)
                                    throw new InvalidOperationException("English quick search text did not restore LTR content direction.");
                                query.Text = "باراسيتامول 500 mg";
                            }
                            // The button order follows the reading edge: in English select is left
                            // of close, and in Arabic select is right of close.
                            if (english
                                ? selectAction.Left >= closeAction.Left
                                : selectAction.Left <= closeAction.Left)
                            {
                                throw new InvalidOperationException(
                                    "Quick search actions are on the wrong reading edge: english="
                                    + english + ".");
                            }
                        }
                    }
                }
            }
            finally
            {
                // Restoring the setting without calling Apply again would leave the theme from the
                // last loop pass in effect for whatever runs next.
                Properties.Setings.Default.ThemeMode = previousTheme;
                using (Form themeOwner = new Form())
                    UiTheme.Apply(themeOwner);
            }
        }

        /// <summary>
        /// First, for each theme, checks an Excel form built with true at three sizes, then its
        /// preview export, both language presentations and its minimum window. After that come an
        /// accessible-name check on a single button, the table of import routes, and a form built
        /// with false that has every data source selected in turn.
        /// </summary>
        private static void VerifyExcelTransferLayout()
        {
            string previousTheme = Properties.Setings.Default.ThemeMode;

            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    using (Form themeOwner = new Form())
                        UiTheme.Apply(themeOwner);

                    // With this constructor argument, the checks below expect Export and Import
                    // disabled and the status text to carry the preview wording.
                    using (ExcelDataTransferForm form = new ExcelDataTransferForm(true))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new System.Drawing.Point(-20000, -20000);
                        form.Show();
                        // The smallest size, 520×470, is used again below for the language checks.
                        foreach (var size in new[] { new System.Drawing.Size(520, 470), new System.Drawing.Size(800, 580), new System.Drawing.Size(1024, 680) })
                        {
                            Prepare(form, size);
                            Panel header = Require<Panel>(form, "excelTransferHeader");
                            AntdUI.Panel body = Require<AntdUI.Panel>(form, "excelTransferBody");
                            AntdUI.Panel card = Require<AntdUI.Panel>(form, "excelTransferCard");
                            Panel footer = Require<Panel>(form, "excelTransferFooter");
                            Label status = Require<Label>(form, "excelTransferStatus");
                            AntdUI.Select source = Require<AntdUI.Select>(form, "excelTransferSource");
                            TextBox search = Require<TextBox>(form, "excelTransferSearch");
                            AntdUI.Panel searchFrame = Require<AntdUI.Panel>(form, "excelTransferSearchFrame");
                            // This check runs before the other lookups so that the error message
                            // names the size at which the search frame's radius or shadow
                            // diverged.
                            if (searchFrame.Radius != DesktopDesignTokens.ActionRadius(searchFrame.Height) || searchFrame.Shadow != 0)
                                throw new InvalidOperationException("Excel search frame is inconsistent with the shared AntdUI field radius at " + size);
                            AntdUI.DatePicker from = Require<AntdUI.DatePicker>(form, "excelTransferFrom");
                            AntdUI.DatePicker to = Require<AntdUI.DatePicker>(form, "excelTransferTo");
                            TableLayoutPanel fields = Require<TableLayoutPanel>(form, "excelTransferFields");
                            AntdUI.Button export = Require<AntdUI.Button>(form, "excelTransferExport");
                            AntdUI.Button import = Require<AntdUI.Button>(form, "excelTransferImport");
                            AntdUI.Button close = Require<AntdUI.Button>(form, "excelTransferClose");
                            FlowLayoutPanel actions = Require<FlowLayoutPanel>(form, "excelTransferActions");
                            // The lower bound for the search frame is 270 px, or the whole of
                            // field column 1 minus the frame's margin when that is smaller. With a
                            // 250 px column and a 6 px margin, both bounds equal 244, so the width
                            // must be exactly 244. With a 400 px column, it may range from 270 to
                            // 394.
                            int searchNeed = Math.Min(270, fields.GetColumnWidths()[1] - searchFrame.Margin.Horizontal);
                            // Header at the top with the background colour. Card inside the body
                            // with radius 12 and no shadow. Exactly 8 sources. Source width
                            // between 220 and 320 and within column 1. All four inputs at least 44
                            // px tall and inside the fields table. The PurchaseLines entry is
                            // found by the position of its key in GetSources, so the Select items
                            // must keep GetSources order. Status must end exactly where the footer
                            // starts, mirror its Text in AccessibleName, and no __UiStatusStrip
                            // may sit among the form's direct children.
                            if (header.Top != 0 || header.BackColor != UiTheme.Background
                                || card.Left < 0 || card.Right > body.ClientSize.Width
                                || card.Bottom > body.ClientSize.Height || card.Shadow != 0
                                || card.Radius != 12 || source.Items.Count != 8
                                || source.Width < 220 || source.Width > 320
                                || source.Width > fields.GetColumnWidths()[1] - source.Margin.Horizontal
                                || searchFrame.Width > fields.GetColumnWidths()[1] - searchFrame.Margin.Horizontal
                                || searchFrame.Width < searchNeed || source.Height < 44
                                || searchFrame.Height < 44 || search.Height < search.PreferredHeight || search.BorderStyle != BorderStyle.None
                                || from.Height < 44 || to.Height < 44
                                || !fields.ClientRectangle.Contains(source.Bounds)
                                || !fields.ClientRectangle.Contains(searchFrame.Bounds)
                                || !fields.ClientRectangle.Contains(from.Bounds)
                                || !fields.ClientRectangle.Contains(to.Bounds)
                                || !System.Convert.ToString(source.Items[ExcelDataExportService.GetSources().ToList().FindIndex(item => item.Key == "PurchaseLines")]).Contains("سطور")
                                || source.Items.Cast<object>().Any(item => System.Convert.ToString(item).Contains("الأداء اليومي"))
                                || status.Bottom != footer.Top || form.Controls["__UiStatusStrip"] != null
                                || !status.Text.Contains("معاينة") || export.Enabled || import.Enabled
                                || status.AccessibleName != status.Text
                                || export.Height < 44 || import.Height < 44 || close.Height < 44
                                || export.DefaultBorderColor != UiTheme.Primary
                                || import.DefaultBorderColor != UiTheme.Primary
                                || close.DefaultBorderColor != UiTheme.Primary
                                || actions.HorizontalScroll.Visible || !actions.ClientRectangle.Contains(export.Bounds)
                                || !actions.ClientRectangle.Contains(import.Bounds)
                                || !actions.ClientRectangle.Contains(close.Bounds))
                            {
                                throw new InvalidOperationException("Excel transfer layout or approved-source restriction failed at " + size + " in " + theme + ": card=" + card.Bounds + ", body=" + body.Bounds + ", footer=" + footer.Bounds + ".");
                            }
                        }

                        // Export is private, so it is reached through reflection. If the method is
                        // renamed, GetMethod returns null and the Invoke call fails before any
                        // check runs.
                        typeof(ExcelDataTransferForm).GetMethod("Export", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null);
                        // After the export call, the status must still carry the preview wording.
                        if (!Require<Label>(form, "excelTransferStatus").Text.Contains("معاينة"))
                            throw new InvalidOperationException("Excel export preview reached a file or database operation.");

                        // The same instance is switched to English without being rebuilt. Arabic
                        // text is placed in the search box before Prepare, so the checks cover
                        // editor direction in an English form.
                        form.ApplyPresentation(true);
                        Require<TextBox>(form, "excelTransferSearch").Text = "باراسيتامول 500 mg";
                        Prepare(form, new System.Drawing.Size(520, 470));
                        // The form must be left-to-right without mirrored layout. Captions and
                        // accessible names must be in English, and the import button's default
                        // action must read Activate. The search box must keep RightToLeft.Yes with
                        // Left alignment for its Arabic content.
                        if (form.RightToLeft != RightToLeft.No || form.RightToLeftLayout
                            || form.Text != "Excel center"
                            || Require<Label>(form, "excelTransferLabel0").Text != "Data type"
                            || Require<Label>(form, "excelTransferLabel0").TextAlign != System.Drawing.ContentAlignment.MiddleLeft
                            || System.Convert.ToString(Require<AntdUI.Select>(form, "excelTransferSource").Items[0]) != "Medicines and current stock"
                            || Require<FlowLayoutPanel>(form, "excelTransferActions").FlowDirection != FlowDirection.LeftToRight
                            || Require<AntdUI.Button>(form, "excelTransferImport").Text != "Open import"
                            || Require<AntdUI.Button>(form, "excelTransferExport").AccessibleName != "Export to Excel"
                            || Require<AntdUI.Button>(form, "excelTransferImport").AccessibleName != "Open import"
                            || Require<AntdUI.Button>(form, "excelTransferClose").AccessibleName != "Close"
                            || Require<AntdUI.Button>(form, "excelTransferImport").AccessibilityObject.DefaultAction != "Activate"
                            || !Require<Label>(form, "excelTransferStatus").Text.Contains("preview")
                            || Require<Label>(form, "excelTransferStatus").AccessibleName != Require<Label>(form, "excelTransferStatus").Text
                            || Require<TextBox>(form, "excelTransferSearch").Text != "باراسيتامول 500 mg"
                            || Require<TextBox>(form, "excelTransferSearch").RightToLeft != RightToLeft.Yes
                            || Require<TextBox>(form, "excelTransferSearch").TextAlign != HorizontalAlignment.Left
                            || form.Controls["__UiStatusStrip"] != null)
                        {
                            throw new InvalidOperationException("Excel export English text or LTR direction is inconsistent: direction="
                                + form.RightToLeft + ", layout=" + form.RightToLeftLayout
                                + ", title=" + form.Text + ", label="
                                + Require<Label>(form, "excelTransferLabel0").Text
                                + ", align=" + Require<Label>(form, "excelTransferLabel0").TextAlign
                                + ", source=" + System.Convert.ToString(Require<AntdUI.Select>(form, "excelTransferSource").Items[0])
                                + ", flow=" + Require<FlowLayoutPanel>(form, "excelTransferActions").FlowDirection
                                + ", status=" + Require<Label>(form, "excelTransferStatus").Text);
                        }

                        // Switching back to Arabic must bring back mirrored layout, right-to-left
                        // button flow and Arabic accessible text. The search text set for the
                        // English pass must remain unchanged.
                        form.ApplyPresentation(false);
                        Prepare(form, new System.Drawing.Size(520, 470));
                        if (form.RightToLeft != RightToLeft.Yes || !form.RightToLeftLayout
                            || Require<Label>(form, "excelTransferLabel0").Text != "نوع البيانات"
                            || Require<FlowLayoutPanel>(form, "excelTransferActions").FlowDirection != FlowDirection.RightToLeft
                            || Require<AntdUI.Button>(form, "excelTransferExport").AccessibleName != "تصدير إكسل"
                            || Require<AntdUI.Button>(form, "excelTransferClose").AccessibleName != "إغلاق"
                            || Require<AntdUI.Button>(form, "excelTransferImport").AccessibilityObject.DefaultAction != "تنفيذ"
                            || Require<TextBox>(form, "excelTransferSearch").Text != "باراسيتامول 500 mg"
                            || Require<TextBox>(form, "excelTransferSearch").RightToLeft != RightToLeft.Yes
                            || Require<TextBox>(form, "excelTransferSearch").TextAlign != HorizontalAlignment.Left
                            || Require<Label>(form, "excelTransferStatus").AccessibleName != Require<Label>(form, "excelTransferStatus").Text)
                        {
                            throw new InvalidOperationException("Excel export did not restore Arabic RTL presentation.");
                        }
                        // The minimum-window check runs on the same form after both language
                        // switches, once per theme.
                        VerifyExcelMinimumWindow(form);
                    }
                }

                // The cast requires DesktopComponents.Action to return an AccessibleAntdButton. An
                // explicit AccessibleName set before a Text change must not be overwritten by the
                // new caption.
                using (AccessibleAntdButton explicitAccessibleAction = (AccessibleAntdButton)DesktopComponents.Action("explicitAccessibleAction", "فتح", AppIcon.Report, false))
                {
                    explicitAccessibleAction.AccessibleName = "فتح تقرير الصيدلية";
                    explicitAccessibleAction.Text = "عرض";
                    if (explicitAccessibleAction.AccessibleName != "فتح تقرير الصيدلية")
                        throw new InvalidOperationException("A custom AntdUI action name must survive a caption change.");
                }

                // Only Medicines, the invoice line types and CashBoxes can be imported. SalesLines,
                // PurchaseLines and LegacySalesLines share the Invoices destination. Journal,
                // inventory movement and cash ledger data are export-only.
                if (ExcelDataTransferForm.ImportDestinationForSource("Medicines") != ExcelDataTransferForm.ImportDestination.Medicines
                    || ExcelDataTransferForm.ImportDestinationForSource("SalesLines") != ExcelDataTransferForm.ImportDestination.Invoices
                    || ExcelDataTransferForm.ImportDestinationForSource("PurchaseLines") != ExcelDataTransferForm.ImportDestination.Invoices
                    || ExcelDataTransferForm.ImportDestinationForSource("CashBoxes") != ExcelDataTransferForm.ImportDestination.CashBoxes
                    || ExcelDataTransferForm.ImportDestinationForSource("JournalLines") != ExcelDataTransferForm.ImportDestination.None
                    || ExcelDataTransferForm.ImportDestinationForSource("InventoryMovements") != ExcelDataTransferForm.ImportDestination.None
                    || ExcelDataTransferForm.ImportDestinationForSource("CashLedger") != ExcelDataTransferForm.ImportDestination.None
                    || ExcelDataTransferForm.ImportDestinationForSource("LegacySalesLines") != ExcelDataTransferForm.ImportDestination.Invoices)
                    throw new InvalidOperationException("Excel import routes do not match the supported data categories.");

                // Built with false, the form enables Import for each source whose key has a
                // destination other than None. Both date pickers are enabled exactly when the
                // source uses a date range. SelectedIndex maps to the sources by position.
                using (ExcelDataTransferForm form = new ExcelDataTransferForm(false))
                {
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new System.Drawing.Point(-20000, -20000);
                    form.Show();
                    AntdUI.Select source = Require<AntdUI.Select>(form, "excelTransferSource");
                    AntdUI.Button import = Require<AntdUI.Button>(form, "excelTransferImport");
                    var sources = ExcelDataExportService.GetSources();
                    for (int index = 0; index < sources.Count; index++)
                    {
                        source.SelectedIndex = index;
                        bool supported = ExcelDataTransferForm.ImportDestinationForSource(sources[index].Key)
                            != ExcelDataTransferForm.ImportDestination.None;
                        if (import.Enabled != supported)
                            throw new InvalidOperationException("Excel import action availability is wrong for " + sources[index].Key);
                        if (Require<AntdUI.DatePicker>(form, "excelTransferFrom").Enabled != sources[index].UsesDateRange
                            || Require<AntdUI.DatePicker>(form, "excelTransferTo").Enabled != sources[index].UsesDateRange)
                        {
                            throw new InvalidOperationException("Excel date filter availability is wrong for " + sources[index].Key);
                        }
                    }
                    // The English status must call an export-only source export-only. It must also
                    // describe invoice import as shared between sales and purchases.
                    form.ApplyPresentation(true);
                    source.SelectedIndex = sources.ToList().FindIndex(item => item.Key == "InventoryMovements");
                    if (!Require<Label>(form, "excelTransferStatus").Text.Contains("export-only"))
                        throw new InvalidOperationException("English Excel center does not explain unavailable import.");
                    source.SelectedIndex = sources.ToList().FindIndex(item => item.Key == "SalesLines");
                    if (!Require<Label>(form, "excelTransferStatus").Text.Contains("sales and purchases"))
                        throw new InvalidOperationException("Invoice import must explain the shared sales/purchase workflow.");
                }
            }
            finally
            {
                // The theme is restored here as well, so a failure in any of the later checks
                // still leaves the user's theme applied.
                Properties.Setings.Default.ThemeMode = previousTheme;
                using (Form themeOwner = new Form())
                    UiTheme.Apply(themeOwner);
            }
        }
    }
}
