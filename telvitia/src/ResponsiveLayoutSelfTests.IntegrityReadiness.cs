/*
 * Self-checks for the accounting report, the accounting and inventory integrity screens, the
 * period-close readiness screen and the database settings layout. Each form is built in preview
 * mode, shown far off-screen, resized through a set of client sizes and inspected, either by
 * reflection on private members or through named control lookups. Every failed expectation throws
 * InvalidOperationException, often with bounds and colours in the message. Presentation checks
 * switch a form to English left-to-right and back to Arabic right-to-left, and confirm that cell
 * values keep their Arabic text while the formatted display changes. The database settings check
 * changes the saved ThemeMode and restores it in a finally block.
 */
using AntdUI;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ContextMenuStrip = AntdUI.ContextMenuStrip;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;
using Screen = System.Windows.Forms.Screen;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks that the heading, the grid's accessible description and the print metadata
        /// describe the request that was loaded, not filters edited later. It also checks that a
        /// rejected request leaves the loaded snapshot untouched. Every member is reached by name
        /// through reflection, so renaming any of them fails only at run time, usually as a
        /// NullReferenceException from a null FieldInfo or MethodInfo.
        /// </summary>
        private static void VerifyAccountingReportSnapshot()
        {
            // The form is opened for the CostCenters report, and the title check below expects the
            // cost-center heading text that follows from it.
            using (var form = new AccountingReportsForm("CostCenters", true))
            {
                // Instance plus NonPublic finds the private instance fields and methods used
                // below; public or static members would not be found with these flags.
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var type = typeof(AccountingReportsForm);
                var from = (DatePicker)type.GetField("fromDate", flags).GetValue(form);
                var to = (DatePicker)type.GetField("toDate", flags).GetValue(form);
                // The first range is set before capture, so the captured request carries these
                // bounds.
                from.Value = new DateTime(2026, 9, 1);
                to.Value = new DateTime(2026, 9, 30);
                var captureRequest = type.GetMethod("CaptureReportRequest", flags);
                // CaptureReportRequest takes no arguments. Storing its result in loadedRequest
                // marks this range as the submitted one without running a query.
                var loadedRequest = captureRequest.Invoke(form, null);
                type.GetField("loadedRequest", flags).SetValue(form, loadedRequest);
                // Builds a one-row decimal result with three columns, where the net equals the
                // first minus the second (12 − 9 = 3), and installs it as currentTable.
                var loadedTable = new DataTable();
                loadedTable.Columns.Add("مدين", typeof(decimal));
                loadedTable.Columns.Add("دائن", typeof(decimal));
                loadedTable.Columns.Add("الصافي", typeof(decimal));
                loadedTable.Rows.Add(12m, 9m, 3m);
                type.GetField("currentTable", flags).SetValue(form, loadedTable);
                // These later filter values and the Tax report key are edits that were never
                // submitted, and the loaded metadata must ignore them.
                from.Value = new DateTime(2026, 10, 1);
                to.Value = new DateTime(2026, 10, 31);
                type.GetField("activeReport", flags).SetValue(form, "Tax");
                // Both strings come from the loaded state, and they become the expected values for
                // the displayed heading and description.
                var loadedTitle = (string)type.GetMethod("GetLoadedReportTitle", flags).Invoke(form, null);
                var loadedPeriod = (string)type.GetMethod("GetLoadedReportPeriod", flags).Invoke(form, null);
                // Pushes the loaded title and period onto reportTitle and the grid's
                // AccessibleDescription, which are read back just below.
                type.GetMethod("PresentLoadedReportMetadata", flags).Invoke(form, null);
                var title = (Label)type.GetField("reportTitle", flags).GetValue(form);
                var grid = (DataGridView)type.GetField("grid", flags).GetValue(form);
                // The heading must match the loaded title exactly, while the description only
                // needs to contain the period text.
                if (title.Text != loadedTitle || !grid.AccessibleDescription.Contains(loadedPeriod))
                {
                    throw new InvalidOperationException("Accounting result heading/accessibility must describe the loaded snapshot.");
                }
                // The title must still name the cost-center report although activeReport now says
                // Tax, and the period must show the first range's start and end in yyyy/MM/dd
                // form.
                if (!loadedTitle.Contains("مراكز التكلفة") || !loadedPeriod.Contains("2026/09/01") || !loadedPeriod.Contains("2026/09/30"))
                {
                    throw new InvalidOperationException("Accounting print metadata drifted to unsubmitted filters.");
                }
                // After RenderSummary, the accountingReportSummary panel must hold exactly five
                // children for this loaded report. A change to that summary's layout must update
                // this count.
                type.GetMethod("RenderSummary", flags).Invoke(form, null);
                if (Require<FlowLayoutPanel>(form, "accountingReportSummary").Controls.Count != 5)
                {
                    throw new InvalidOperationException("Accounting summary must describe the loaded report type.");
                }

                // Moving the end date before the unchanged start date makes the range reversed.
                to.Value = new DateTime(2026, 8, 1);
                // MethodInfo.Invoke wraps the method's exception in a TargetInvocationException,
                // and the filter accepts only an inner ArgumentException. If capture succeeds, the
                // throw on the next line is an InvalidOperationException, which is not caught here
                // and escapes the test.
                try
                {
                    captureRequest.Invoke(form, null);
                    throw new InvalidOperationException("Reversed accounting dates were accepted.");
                }
                catch (TargetInvocationException error) when (error.InnerException is ArgumentException)
                {
                }
                // ReferenceEquals requires the very same table and request objects, so swapping in
                // an equal copy would also fail.
                if (!ReferenceEquals(loadedTable, type.GetField("currentTable", flags).GetValue(form))
                    || !ReferenceEquals(loadedRequest, type.GetField("loadedRequest", flags).GetValue(form)))
                {
                    throw new InvalidOperationException("Accounting validation must preserve the previous result snapshot.");
                }
            }
        }

        /// <summary>
        /// Runs the structural layout check on the three read-only screens, then the presentation
        /// checks. Each check gets its own form instance, so clicks and resizes from the layout
        /// pass do not carry over into the presentation pass.
        /// </summary>
        private static void VerifyIntegrityReadOnlyLayouts()
        {
            using (var form = new AccountingIntegrityForm(previewMode: true))
            {
                // The prefix is the start of each control name looked up by the check, for example
                // accountingIntegrity plus "Grid" or "Actions".
                VerifyIntegrityReadOnlyLayout(form, "accountingIntegrity", "refreshAccountingIntegrity", "closeAccountingIntegrity");
            }
            using (var form = new InventoryIntegrityForm(previewMode: true))
            {
                VerifyIntegrityReadOnlyLayout(form, "inventoryIntegrity", "refreshInventoryIntegrity", "closeInventoryIntegrity");
            }
            using (var form = new PeriodCloseReadinessForm(previewMode: true))
            {
                VerifyIntegrityReadOnlyLayout(form, "periodReadiness", "refreshPeriodReadiness", "closePeriodReadiness");
            }
            // The readiness screen has its own presentation check because it shows four rows and
            // different columns from the two integrity screens.
            VerifyPeriodReadinessPresentation();
            using (var form = new AccountingIntegrityForm(previewMode: true))
            {
                // The arguments are the identifier column's Arabic name, which is also its Arabic
                // header, the expected English header, and the first row's raw Arabic issue text
                // and expected English display.
                VerifyIntegrityPresentation(
                    form,
                    form.ApplyPresentation,
                    "accountingIntegrity",
                    "رقم القيد",
                    "Entry number",
                    "قيد بلا أسطر",
                    "Entry without lines");
            }
            using (var form = new InventoryIntegrityForm(previewMode: true))
            {
                VerifyIntegrityPresentation(
                    form,
                    form.ApplyPresentation,
                    "inventoryIntegrity",
                    "رقم الحركة",
                    "Movement number",
                    "تسلسل الحركات غير متصل",
                    "Movement sequence has a gap");
            }
        }

        /// <summary>
        /// Shows the form off-screen and requires the two preview rows. For the accounting prefix
        /// it also checks the date inputs. It then switches to English and checks every size, and
        /// finally switches back to Arabic and checks one size. The argument passed to
        /// applyPresentation decides the language: true must give left-to-right, false
        /// right-to-left.
        /// </summary>
        private static void VerifyIntegrityPresentation(
            Form form,
            Action<bool> applyPresentation,
            string prefix,
            string identifierColumn,
            string englishIdentifier,
            string arabicIssue,
            string englishIssue)
        {
            // Manual start position makes the far negative Location take effect, so the form is
            // really shown, and gets laid out, without appearing on screen or in the taskbar.
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-20000, -20000);
            form.Show();
            // A preview must not host the live __UiStatusStrip control.
            if (form.Controls["__UiStatusStrip"] != null)
            {
                throw new InvalidOperationException("Integrity preview exposes the live application status strip: " + prefix);
            }
            var grid = Require<DataGridView>(form, prefix + "Grid");
            // Exactly two rows are expected, one per representative issue, which means the preview
            // filled the grid without any query.
            if (grid.Rows.Count != 2)
            {
                throw new InvalidOperationException("Integrity preview fixture must expose both representative issues without SQL: " + prefix);
            }
            if (prefix == "accountingIntegrity")
            {
                var from = Require<DatePicker>(form, "integrityFromDate");
                var to = Require<DatePicker>(form, "integrityToDate");
                // Both dates must parse before any language switch, so their values can be
                // compared and restored later.
                if (!AntdDateInput.TryRead(from, out var originalFrom) || !AntdDateInput.TryRead(to, out var originalTo))
                {
                    throw new InvalidOperationException("Accounting integrity date inputs are not readable before language changes.");
                }
                // Each date picker must be at least 44 pixels tall, and the start date may not be
                // after the end date; equal dates pass.
                if (from.Height < 44 || to.Height < 44 || originalFrom > originalTo)
                {
                    throw new InvalidOperationException("Accounting integrity date targets are too small or reversed.");
                }
                // Only Text is set, not Value, so this proves TryRead parses the typed text before
                // the picker commits it.
                from.Text = "2026/09/23";
                if (!AntdDateInput.TryRead(from, out var edited) || edited != new DateTime(2026, 9, 23))
                {
                    throw new InvalidOperationException("Accounting integrity did not read the visible date before the picker commits it.");
                }
                // Restores the original start date so the layout checks and the language switch
                // begin from the form's own value.
                from.Value = originalFrom;
            }
            applyPresentation(true);
            // Shrinking to MinimumSize first means the first entry in the size list below,
            // form.ClientSize, is read after the shrink and is the smallest client area the form
            // allows.
            OwnedTestWindowViewport.ResizeOuter(form, form.MinimumSize);
            foreach (var size in new[] { form.ClientSize, new Size(760, 520), new Size(940, 620), new Size(1280, 760) })
            {
                Prepare(form, size);
                VerifyIntegritySharedComponents(form, prefix);
                var footer = Require<Panel>(form, prefix + "Actions");
                // Any prefix other than accountingIntegrity resolves to the inventory button
                // names.
                var refresh = Require<AntdUI.Button>(form, prefix == "accountingIntegrity" ? "refreshAccountingIntegrity" : "refreshInventoryIntegrity");
                var close = Require<AntdUI.Button>(form, prefix == "accountingIntegrity" ? "closeAccountingIntegrity" : "closeInventoryIntegrity");
                // In English the form and grid must not be mirrored, and the status column must
                // keep display index 1 and a width of at least 285 for inventory or 185 otherwise.
                // The formatted cell must show the English issue while the raw Value keeps the
                // Arabic text. Refresh must sit left of close, close must end within the footer,
                // and the status label must mention the read-only preview.
                if (form.RightToLeft != RightToLeft.No
                    || form.RightToLeftLayout
                    || grid.RightToLeft != RightToLeft.No
                    || grid.Columns[identifierColumn].HeaderText != englishIdentifier
                    || grid.Columns["الحالة"].DisplayIndex != 1
                    || grid.Columns["الحالة"].Width < (prefix == "inventoryIntegrity" ? 285 : 185)
                    || Convert.ToString(grid.Rows[0].Cells["الحالة"].FormattedValue) != englishIssue
                    || Convert.ToString(grid.Rows[0].Cells["الحالة"].Value) != arabicIssue
                    || grid.ColumnHeadersDefaultCellStyle.SelectionForeColor != Color.White
                    || refresh.Left >= close.Left
                    || close.Right > footer.ClientSize.Width
                    || !Require<Label>(form, prefix + "Status").Text.Contains("Read-only preview"))
                {
                    throw new InvalidOperationException("Integrity English display changed data or clipped controls at "
                        + size + ": " + prefix);
                }
                // The 44-pixel date targets are rechecked at every size, because the resize can
                // change them after the initial check.
                if (prefix == "accountingIntegrity")
                {
                    var accountingFrom = Require<DatePicker>(form, "integrityFromDate");
                    var accountingTo = Require<DatePicker>(form, "integrityToDate");
                    if (accountingFrom.Height < 44 || accountingTo.Height < 44)
                    {
                        throw new InvalidOperationException("Accounting integrity dates lost their 44-pixel targets at " + size + ".");
                    }
                }
            }
            // Switching back to Arabic is checked at one mid-sized client area only.
            applyPresentation(false);
            Prepare(form, new Size(760, 520));
            VerifyIntegritySharedComponents(form, prefix);
            var arabicRefresh = Require<AntdUI.Button>(form, prefix == "accountingIntegrity" ? "refreshAccountingIntegrity" : "refreshInventoryIntegrity");
            var arabicClose = Require<AntdUI.Button>(form, prefix == "accountingIntegrity" ? "closeAccountingIntegrity" : "closeInventoryIntegrity");
            // Arabic must restore mirroring on the form and grid and use the Arabic column name as
            // the header. The status column keeps the same index and minimum width, and refresh
            // must now sit to the right of close.
            if (form.RightToLeft != RightToLeft.Yes
                || !form.RightToLeftLayout
                || grid.RightToLeft != RightToLeft.Yes
                || grid.Columns[identifierColumn].HeaderText != identifierColumn
                || grid.Columns["الحالة"].DisplayIndex != 1
                || grid.Columns["الحالة"].Width < (prefix == "inventoryIntegrity" ? 285 : 185)
                || Convert.ToString(grid.Rows[0].Cells["الحالة"].FormattedValue) != arabicIssue
                || arabicRefresh.Left <= arabicClose.Left)
            {
                // The message lists every value tested above, so a single failure shows which of
                // them broke.
                throw new InvalidOperationException("Integrity Arabic display did not restore the reading edge: "
                    + prefix + "; formRtl=" + form.RightToLeft + "/" + form.RightToLeftLayout
                    + "; gridRtl=" + grid.RightToLeft + "; idHeader=" + grid.Columns[identifierColumn].HeaderText
                    + "; statusDisplay=" + grid.Columns["الحالة"].DisplayIndex
                    + "; statusWidth=" + grid.Columns["الحالة"].Width
                    + "; formatted=" + Convert.ToString(grid.Rows[0].Cells["الحالة"].FormattedValue)
                    + "; raw=" + Convert.ToString(grid.Rows[0].Cells["الحالة"].Value)
                    + "; actions=" + arabicRefresh.Left + "/" + arabicClose.Left + ".");
            }
        }

        /// <summary>
        /// Checks the parts shared by both integrity screens: unclipped, accessible headings, the
        /// grid card's styling, and enough grid height to show a first row.
        /// </summary>
        private static void VerifyIntegritySharedComponents(Form form, string prefix)
        {
            var grid = Require<AntdUI.Panel>(form, prefix + "GridCard");
            var table = Require<DataGridView>(form, prefix + "Grid");
            foreach (var headingName in new[] { "Title", "Subtitle" })
            {
                var heading = Require<Label>(form, prefix + headingName);
                // Measures the wrapped text height at the label width minus its horizontal
                // padding, with a floor of 1. For example, a 300-pixel label with 10 pixels of
                // padding on each side is measured at 280 pixels. NoPrefix keeps an ampersand as a
                // literal character.
                var required = TextRenderer.MeasureText(
                    heading.Text,
                    heading.Font,
                    new Size(Math.Max(1, heading.Width - heading.Padding.Horizontal), int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                // Each heading must be at least as tall as its wrapped text, and its
                // AccessibleName must equal its visible text.
                if (heading.Height < required || heading.AccessibleName != heading.Text)
                {
                    throw new InvalidOperationException("Integrity heading clipped or inaccessible: " + heading.Name);
                }
            }
            // The card needs radius 12 and no shadow, and the grid must be theme-owned, read-only,
            // with column headers at least 60 tall. Its height must fit the header, one template
            // row and a horizontal scroll bar; for example 60 + 40 + 17 gives a 117-pixel minimum.
            if (grid.Radius != 12
                || grid.Shadow != 0
                || !UiTheme.OwnsCustomGridColumns(table)
                || !UiTheme.OwnsLocalizedGridPresentation(table)
                || !table.ReadOnly
                || table.ColumnHeadersHeight < 60
                || table.Height < table.ColumnHeadersHeight + table.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight)
            {
                throw new InvalidOperationException("Integrity shared components failed: " + prefix + " at " + form.ClientSize);
            }
            // The inventory screen's "الصنف" column must stay at least 200 pixels wide.
            if (prefix == "inventoryIntegrity" && table.Columns["الصنف"].Width < 200)
            {
                throw new InvalidOperationException("Inventory integrity medicine identity column is too narrow.");
            }
        }

        /// <summary>
        /// Like the integrity presentation check, but for the readiness screen. It also checks that
        /// every detail cell's row is tall enough to show its wrapped text in full, and that
        /// switching language keeps the selected start date.
        /// </summary>
        internal static void VerifyPeriodReadinessPresentation()
        {
            using (var form = new PeriodCloseReadinessForm(previewMode: true))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                // With the maximize box turned off, the sized passes below are not affected by a
                // maximized state.
                form.MaximizeBox = false;
                form.Show();
                if (form.Controls["__UiStatusStrip"] != null)
                {
                    throw new InvalidOperationException("Period readiness preview exposes the live application status strip.");
                }
                var table = Require<DataGridView>(form, "periodReadinessGrid");
                // The preview must show exactly four checks, again without any query.
                if (table.Rows.Count != 4)
                {
                    throw new InvalidOperationException("Period readiness preview fixture must expose all four read-only checks without SQL.");
                }
                var from = Require<DatePicker>(form, "periodReadinessFromDate");
                var to = Require<DatePicker>(form, "periodReadinessToDate");
                // Only the start date is read and edited here; the end date is checked just for
                // its height later.
                if (!AntdDateInput.TryRead(from, out var originalFrom))
                {
                    throw new InvalidOperationException("Period readiness start date is not readable.");
                }
                // Setting Text alone confirms TryRead takes the typed value before the picker
                // commits it.
                from.Text = "2026/09/23";
                if (!AntdDateInput.TryRead(from, out var editedFrom) || editedFrom != new DateTime(2026, 9, 23))
                {
                    throw new InvalidOperationException("Period readiness did not read the visible date before it was committed.");
                }
                from.Value = originalFrom;
                form.ApplyPresentation(true);
                OwnedTestWindowViewport.ResizeOuter(form, form.MinimumSize);
                // The first size is the minimum client area measured after the shrink; the others
                // use a 500-pixel height at the narrow width, not 520.
                foreach (var size in new[] { form.ClientSize, new Size(760, 500), new Size(940, 620), new Size(1280, 760) })
                {
                    Prepare(form, size);
                    VerifyReadinessSharedHeader(form);
                    foreach (DataGridViewRow row in table.Rows)
                    {
                        var detail = row.Cells["التفصيل"];
                        // The measuring width is the cell width minus its horizontal padding and a
                        // further 6 pixels, with a floor of 1. For example, a 300-pixel cell with
                        // 4 pixels of padding on each side is measured at 286.
                        int width = Math.Max(1, detail.Size.Width - detail.InheritedStyle.Padding.Horizontal - 6);
                        // The cell's inherited font is used when present and the grid font
                        // otherwise. NoPadding leaves the renderer's own padding out of the
                        // measured height.
                        int required = TextRenderer.MeasureText(
                            Convert.ToString(detail.FormattedValue),
                            detail.InheritedStyle.Font ?? table.Font,
                            new Size(width, int.MaxValue),
                            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                        // The row must fit the wrapped height plus the cell's vertical padding;
                        // otherwise the detail would be cut off.
                        if (row.Height < required + detail.InheritedStyle.Padding.Vertical)
                        {
                            throw new InvalidOperationException("Readiness detail must be fully readable without ellipsis at " + size);
                        }
                    }
                    var footer = Require<Panel>(form, "periodReadinessActions");
                    var refresh = Require<AntdUI.Button>(form, "refreshPeriodReadiness");
                    var close = Require<AntdUI.Button>(form, "closePeriodReadiness");
                    // English must unmirror the form, filters and grid, and show English headers
                    // and first-row display text while the raw status stays Arabic. Refresh must
                    // stay left of close inside the footer, and both dates must keep 44-pixel
                    // targets.
                    if (form.RightToLeft != RightToLeft.No
                        || form.RightToLeftLayout
                        || refresh.Left >= close.Left
                        || close.Right > footer.ClientSize.Width
                        || Require<TableLayoutPanel>(form, "periodReadinessFilters").RightToLeft != RightToLeft.No
                        || table.RightToLeft != RightToLeft.No
                        || table.Columns["الفحص"].HeaderText != "Check"
                        || table.Columns["التفصيل"].HeaderText != "Details"
                        || Convert.ToString(table.Rows[0].Cells["الحالة"].FormattedValue) != "Needs review"
                        || Convert.ToString(table.Rows[0].Cells["الفحص"].FormattedValue) != "Journal integrity"
                        || Convert.ToString(table.Rows[0].Cells["الحالة"].Value) != "يحتاج مراجعة"
                        || table.ColumnHeadersDefaultCellStyle.SelectionForeColor != Color.White
                        || !Require<Label>(form, "periodReadinessStatus").Text.Contains("Read-only preview")
                        || from.Height < 44
                        || to.Height < 44)
                    {
                        throw new InvalidOperationException("Period readiness English presentation changed the result or clipped actions at " + size + ".");
                    }
                }

                // Arabic is checked at one size, and the start date must still equal the value
                // read before the switches.
                form.ApplyPresentation(false);
                Prepare(form, new Size(760, 500));
                VerifyReadinessSharedHeader(form);
                if (form.RightToLeft != RightToLeft.Yes
                    || !form.RightToLeftLayout
                    || table.RightToLeft != RightToLeft.Yes
                    || table.Columns["الفحص"].HeaderText != "الفحص"
                    || Convert.ToString(table.Rows[0].Cells["الحالة"].FormattedValue) != "يحتاج مراجعة"
                    || Require<AntdUI.Button>(form, "refreshPeriodReadiness").Left <= Require<AntdUI.Button>(form, "closePeriodReadiness").Left
                    || from.Value != originalFrom)
                {
                    throw new InvalidOperationException("Period readiness did not restore Arabic or changed the selected date.");
                }
            }
        }

        /// <summary>
        /// Checks the readiness headings, card and column sizing, and runs at every size of the
        /// readiness presentation pass.
        /// </summary>
        private static void VerifyReadinessSharedHeader(Form form)
        {
            var card = Require<AntdUI.Panel>(form, "periodReadinessGridCard");
            var title = Require<Label>(form, "periodReadinessTitle");
            var subtitle = Require<Label>(form, "periodReadinessSubtitle");
            var table = Require<DataGridView>(form, "periodReadinessGrid");
            foreach (var heading in new[] { title, subtitle })
            {
                // Same measure as the integrity headings: the label width minus padding, a floor
                // of 1, and word wrap.
                int required = TextRenderer.MeasureText(
                    heading.Text,
                    heading.Font,
                    new Size(Math.Max(1, heading.Width - heading.Padding.Horizontal), int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                if (heading.Height < required || heading.AccessibleName != heading.Text)
                {
                    throw new InvalidOperationException("Readiness heading is clipped or inaccessible: " + heading.Name);
                }
            }
            // The card and the minimum grid height follow the same rules as the integrity screens,
            // so at least one result row stays visible.
            if (card.Radius != 12
                || card.Shadow != 0
                || !table.ReadOnly
                || table.Height < table.ColumnHeadersHeight + table.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight)
            {
                throw new InvalidOperationException("Readiness shared card or first result row is not available at " + form.ClientSize);
            }
            // The detail column must be at least 280 wide, the count column narrower than the
            // check column, and both scroll bars enabled, so wide content scrolls instead of
            // squeezing those columns.
            if (!UiTheme.OwnsCustomGridColumns(table)
                || !UiTheme.OwnsLocalizedGridPresentation(table)
                || table.Columns["التفصيل"].Width < 280
                || table.Columns["عدد الملاحظات"].Width >= table.Columns["الفحص"].Width
                || table.ScrollBars != ScrollBars.Both)
            {
                throw new InvalidOperationException("Readiness result columns do not prioritize the check and details.");
            }
        }

        /// <summary>
        /// Checks structure and theme on one read-only screen at three client sizes. At the
        /// narrowest size it also clicks refresh to confirm the preview keeps its rows. The minimum
        /// size is not part of this pass.
        /// </summary>
        private static void VerifyIntegrityReadOnlyLayout(
            Form form,
            string prefix,
            string refreshName,
            string closeName)
        {
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-20000, -20000);
            form.Show();
            foreach (var size in new[] { new Size(760, 520), new Size(940, 620), new Size(1280, 760) })
            {
                Prepare(form, size);
                var header = Require<Panel>(form, prefix + "Header");
                var actions = Require<Panel>(form, prefix + "Actions");
                var title = Require<Label>(form, prefix + "Title");
                var subtitle = Require<Label>(form, prefix + "Subtitle");
                var status = Require<Label>(form, prefix + "Status");
                var table = Require<DataGridView>(form, prefix + "Grid");
                // When a button is missing, the message lists every footer child as name/type.
                if (actions.Controls[refreshName] == null || actions.Controls[closeName] == null)
                {
                    throw new InvalidOperationException("Integrity footer children missing at " + size
                        + ": " + prefix + ", found=" + string.Join(",", actions.Controls.Cast<Control>()
                            .Select(control => control.Name + "/" + control.GetType().Name)) + ".");
                }
                // Refresh is type-checked before the casts below, so an unexpected type gets a
                // readable message.
                if (!(actions.Controls[refreshName] is AntdUI.Button))
                {
                    throw new InvalidOperationException("Integrity refresh has unexpected type at "
                        + size + ": " + actions.Controls[refreshName].GetType().FullName + ".");
                }
                var refresh = (AntdUI.Button)actions.Controls[refreshName];
                var close = (AntdUI.Button)actions.Controls[closeName];
                var statusStrip = form.Controls["__UiStatusStrip"];
                // The footer must end where the status strip begins, or at the client bottom when
                // there is none. For example, a 520-pixel client with a 24-pixel strip requires a
                // footer bottom of 496.
                int chromeBottom = form.ClientSize.Height - (statusStrip == null ? 0 : statusStrip.Height);
                // The header must span the full width at the top, with the theme's background,
                // text and muted colours. The grid must be read-only and at least 180 tall, and
                // both buttons need a 1-pixel primary border and a 44-pixel height.
                if (header.Top != 0
                    || header.Width != form.ClientSize.Width
                    || header.BackColor != UiTheme.Background
                    || title.ForeColor != UiTheme.Text
                    || subtitle.ForeColor != UiTheme.MutedText
                    || status.BackColor != UiTheme.Background
                    || actions.BackColor != UiTheme.Background
                    || actions.Bottom != chromeBottom
                    || table.Height < 180
                    || !table.ReadOnly
                    || refresh.BorderWidth != 1F
                    || close.BorderWidth != 1F
                    || refresh.DefaultBorderColor != UiTheme.Primary
                    || close.DefaultBorderColor != UiTheme.Primary
                    || refresh.Height < 44
                    || close.Height < 44)
                {
                    throw new InvalidOperationException("Integrity screen theme or structure failed at " + size
                        + ": " + prefix + "; header=" + header.Bounds + "/" + header.BackColor
                        + "; title=" + title.ForeColor + "; subtitle=" + subtitle.ForeColor
                        + "; footer=" + actions.Bounds + "/" + actions.BackColor
                        + "; bottom=" + chromeBottom + "; grid=" + table.Bounds + "/readOnly=" + table.ReadOnly
                        + "; refresh=" + refresh.Bounds + "/border=" + refresh.BorderWidth
                        + "/color=" + refresh.DefaultBorderColor + "; close=" + close.Bounds
                        + "/border=" + close.BorderWidth + "/color=" + close.DefaultBorderColor + ".");
                }
                // Both buttons must lie fully inside the footer's client rectangle on all four
                // sides.
                if (refresh.Left < 0
                    || refresh.Right > actions.ClientSize.Width
                    || close.Left < 0
                    || close.Right > actions.ClientSize.Width
                    || refresh.Top < 0
                    || refresh.Bottom > actions.ClientSize.Height
                    || close.Top < 0
                    || close.Bottom > actions.ClientSize.Height)
                {
                    throw new InvalidOperationException("Integrity footer clips at " + size
                        + ": " + prefix + ", footer=" + actions.Bounds + ", refresh=" + refresh.Bounds
                        + ", close=" + close.Bounds + ".");
                }
                // Screen X coordinates give the buttons' visible order regardless of any mirroring
                // of the footer's coordinates, so the test matches the current reading direction.
                var refreshScreen = refresh.PointToScreen(Point.Empty).X;
                var closeScreen = close.PointToScreen(Point.Empty).X;
                if (UiDirection.IsLeftToRight ? refreshScreen >= closeScreen : refreshScreen <= closeScreen)
                {
                    throw new InvalidOperationException("Integrity actions are on the wrong reading edge at "
                        + size + ": " + prefix);
                }
                // The click happens once, at the 760-pixel width. After it, the status must
                // contain "المعاينة" and the row count must be unchanged: 4 for readiness and 2
                // for the integrity screens.
                if (size.Width == 760)
                {
                    refresh.PerformClick();
                    var minimumRows = prefix == "periodReadiness" ? 4 : 2;
                    if (!status.Text.Contains("المعاينة") || table.Rows.Count != minimumRows)
                    {
                        throw new InvalidOperationException("Integrity preview attempted a database read: " + prefix);
                    }
                }
                // Only these two screens have a filters panel, and it must use the neutral
                // background.
                if (prefix == "accountingIntegrity" || prefix == "periodReadiness")
                {
                    var filters = Require<TableLayoutPanel>(form, prefix + "Filters");
                    if (filters.BackColor != UiTheme.Background)
                    {
                        throw new InvalidOperationException("Integrity filters bypass the neutral surface at " + size + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Runs the database settings layout cases once under Light and once under Dark. The
        /// finally block restores the saved mode and applies it again even when a case throws, so
        /// later checks run under the original theme.
        /// </summary>
        private static void VerifyDatabaseSettingsLayout()
        {
            var original = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var mode in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = mode;
                    // Apply is called on a short-lived form, disposed right away, after each mode
                    // change and before that mode's cases run.
                    using (var themeHost = new Form())
                    {
                        UiTheme.Apply(themeHost);
                    }
                    VerifyDatabaseSettingsLayoutCases();
                }
            }
            finally
            {
                // The restore runs whether the loop finished or failed part way, so neither test
                // mode stays set.
                Properties.Setings.Default.ThemeMode = original;
                using (var restoredThemeHost = new Form())
                {
                    UiTheme.Apply(restoredThemeHost);
                }
            }
        }
    }
}
