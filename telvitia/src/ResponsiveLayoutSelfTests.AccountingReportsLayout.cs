/*
 * Self-tests for the accounting reports form that throw InvalidOperationException with diagnostic
 * detail on the first broken rule. VerifyAccountingReportsLayout runs the narrower accounting
 * checks first. It then shows a trial balance form off screen and resizes it through several
 * client sizes, checking control counts, vertical stacking, overlaps and button styling. Finally
 * it loads a small table to check the summary cards. VerifyAccountingOutputColumns feeds a
 * hand-built table and column layout into the form through reflection and compares the export,
 * print and CSV output with the grid. Both methods reach private members by their string names,
 * such as currentTable, activeVisibleColumns, activeColumnOrder and reportLoadGeneration, so
 * renaming those members breaks these tests only at run time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Data;
using System.Threading;
using AntdUI;
using Button = AntdUI.Button;
using Control = System.Windows.Forms.Control;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Calls the six focused accounting checks before building its own form, so any failure
        /// there stops the run before the layout checks start.
        /// </summary>
        private static void VerifyAccountingReportsLayout()
        {
            VerifyAccountingOutputColumns();
            VerifyAccountingReportLanguage();
            VerifyAccountingReportDirection();
            VerifyAccountingReportSnapshot();
            VerifyAccountingTemplateDetails();
            VerifyAccountingEffectiveFilters();
            // The using block disposes the form even when a check throws part way through a size.
            using (var form = new AccountingReportsForm("TrialBalance", true))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // The form is really shown, but far off screen. Child Visible properties return
                // false while the parent form is hidden, and the checks below filter sections and
                // filter panels by Visible.
                form.Location = new Point(-20000, -20000);
                form.Show();
                // 760 and 960 fall below the 980 width breakpoint tested further down, and 1366
                // falls above it.
                foreach (var requested in new[] { new Size(760, 640), new Size(960, 640), new Size(1366, 768) })
                {
                    Prepare(form, requested);
                    // DoEvents lets pending layout and resize messages run before any bounds are
                    // read.
                    Application.DoEvents();
                    // If a minimum size or the screen clamped the client area, every later bounds
                    // check would test the wrong width, so the mismatch is reported instead.
                    if (form.ClientSize != requested)
                        throw new InvalidOperationException("Accounting report requested size was clamped: " +
                            requested + " actual=" + form.ClientSize);
                    // Controls are found by their Name, so renaming any of these in the form fails
                    // the test here.
                    var tabs = Require<FlowLayoutPanel>(form, "accountingReportTabs");
                    var actions = Require<FlowLayoutPanel>(form, "accountingReportActions");
                    var templates = Require<TableLayoutPanel>(form, "accountingReportTemplates");
                    var templateSelect = Require<ComboBox>(form, "savedReportTemplates");
                    var templateFrame = Require<AntdUI.Panel>(form, "savedReportTemplatesFrame");
                    var grid = Require<DataGridView>(form, "accountingReportGrid");
                    var top = Require<Panel>(form, "accountingReportsTop");
                    var actionsHost = Require<Panel>(form, "accountingReportActionsHost");
                    var filters = Require<TableLayoutPanel>(form, "accountingReportFilters");
                    // Expects six tabs with exactly one marked Primary, four footer actions and
                    // four template buttons. The template selector must have items with the first
                    // one selected, and the grid must use the theme surface colour and be at least
                    // 80 pixels high.
                    if (tabs.Controls.OfType<Button>().Count() != 6 ||
                        tabs.Controls.OfType<Button>().Count(tab => tab.Type == TTypeMini.Primary) != 1 ||
                        actions.Controls.OfType<Button>().Count() != 4 ||
                        templates.Controls.OfType<Button>().Count() != 4 ||
                        templateSelect.Items.Count == 0 || templateSelect.SelectedIndex != 0 ||
                        grid.BackgroundColor != UiTheme.Surface || grid.Height < 80)
                        throw new InvalidOperationException(
                            "Accounting report surface lost required responsive controls.");
                    // The actions host must sit flush with the bottom of the client area, and the
                    // grid must end exactly where that host begins, so the grid fills the space
                    // between the top panel and the footer.
                    if (actionsHost.Bottom != form.ClientSize.Height ||
                        top.Bottom <= 0 || grid.Bottom != actionsHost.Top)
                        throw new InvalidOperationException(
                            "Accounting report actions must remain fixed below the grid at " +
                            requested + ".");
                    // Each visible filter panel must hold one Label and one other control. Single
                    // throws when a panel has more or fewer, and that also fails the test.
                    foreach (var panel in filters.Controls.OfType<Panel>().Where(panel => panel.Visible))
                    {
                        var caption = panel.Controls.OfType<Label>().Single();
                        var editor = panel.Controls.Cast<Control>()
                            .Single(control => !ReferenceEquals(control, caption));
                        // The caption must end at or above the editor's top, and the editor must
                        // fit inside the panel's client height.
                        if (caption.Bottom > editor.Top ||
                            editor.Bottom > panel.ClientSize.Height)
                            throw new InvalidOperationException(
                                "Accounting report filter caption overlaps its editor at " +
                                requested + ": " + caption.Text + " caption=" + caption.Bounds +
                                " editor=" + editor.Bounds + " parent=" + panel.ClientSize + ".");
                    }
                    // For example, at 760 or 960 the template table must use two rows, with the
                    // selector frame spanning all four columns. At 1366 it must use one row.
                    int expectedTemplateRows = requested.Width < 980 ? 2 : 1;
                    if (templates.RowCount != expectedTemplateRows ||
                        expectedTemplateRows == 2 && templates.GetColumnSpan(templateFrame) != 4)
                        throw new InvalidOperationException(
                            "Accounting report template actions lost their readable responsive layout at " +
                            requested + ".");
                    // Sorting the visible top sections by Top and comparing each one with the next
                    // finds vertical overlaps. A gap between sections is allowed, and only a
                    // Bottom greater than the next Top fails.
                    var topSections = top.Controls.Cast<Control>()
                        .Where(control => control.Visible)
                        .OrderBy(control => control.Top)
                        .ToArray();
                    for (int index = 1; index < topSections.Length; index++)
                        if (topSections[index - 1].Bottom > topSections[index].Top)
                            throw new InvalidOperationException(
                                "Accounting report sections overlap at " + requested + ": " +
                                topSections[index - 1].Name + " / " + topSections[index].Name);
                    // Every footer action needs an SVG icon, a 1-pixel border in the primary
                    // colour and an accessible name, and it must fit inside the flow panel's
                    // client area.
                    foreach (var action in actions.Controls.OfType<Button>())
                    {
                        if (string.IsNullOrWhiteSpace(action.IconSvg) || action.BorderWidth != 1f ||
                            action.DefaultBorderColor != UiTheme.Primary ||
                            string.IsNullOrWhiteSpace(action.AccessibleName))
                            throw new InvalidOperationException(
                                "Accounting report footer lost its AntdUI green outline at " +
                                requested + ".");
                        if (action.Right > actions.ClientSize.Width ||
                            action.Bottom > actions.ClientSize.Height)
                            throw new InvalidOperationException(
                                "Accounting report footer action exceeds its host at " +
                                requested + ".");
                    }
                    // Template buttons get the same styling checks, but their bounds are measured
                    // against each button's immediate parent rather than the template table.
                    foreach (var action in templates.Controls.OfType<Button>())
                    {
                        if (string.IsNullOrWhiteSpace(action.IconSvg) || action.BorderWidth != 1f ||
                            action.DefaultBorderColor != UiTheme.Primary ||
                            string.IsNullOrWhiteSpace(action.AccessibleName))
                            throw new InvalidOperationException(
                                "Accounting report action lost its accessible outlined appearance.");
                        if (action.Right > action.Parent.ClientSize.Width ||
                            action.Bottom > action.Parent.ClientSize.Height)
                            throw new InvalidOperationException(
                                "Accounting report action exceeds its host at " + requested + ".");
                    }
                }
                // Selecting an item that mixes right-to-left and left-to-right text must give back
                // exactly that text under an ordinal comparison.
                var templateCombo = Require<ComboBox>(form, "savedReportTemplates");
                templateCombo.Items.Add("قالب Pharma 500 mg — ميزان المراجعة");
                templateCombo.SelectedIndex = templateCombo.Items.Count - 1;
                if (!string.Equals(templateCombo.Text,
                        "قالب Pharma 500 mg — ميزان المراجعة",
                        StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "The AntdUI report template selector changed mixed Arabic/English text.");

                // A one-row table with three decimal columns is written straight into the private
                // currentTable field. The private RenderSummary is then invoked, so summary cards
                // appear without a report load.
                var table = new DataTable();
                table.Columns.Add("مدين", typeof(decimal));
                table.Columns.Add("دائن", typeof(decimal));
                table.Columns.Add("الرصيد", typeof(decimal));
                table.Rows.Add(1250m, 1250m, 0m);
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                typeof(AccountingReportsForm).GetField("currentTable", flags)
                    .SetValue(form, table);
                typeof(AccountingReportsForm).GetMethod("RenderSummary", flags).Invoke(form, null);

                // After data is loaded, the summary must be visible with four cards that all fit
                // its height. The top panel's AutoScrollMinSize must reach the summary's bottom so
                // it scrolls rather than clips, and the grid must keep at least 160 pixels.
                foreach (var requested in new[] { new Size(760, 640), new Size(1366, 768) })
                {
                    Prepare(form, requested);
                    Application.DoEvents();
                    var summary = Require<FlowLayoutPanel>(form, "accountingReportSummary");
                    var top = Require<Panel>(form, "accountingReportsTop");
                    var actionsHost = Require<Panel>(form, "accountingReportActionsHost");
                    var grid = Require<DataGridView>(form, "accountingReportGrid");
                    if (!summary.Visible || summary.Controls.Count != 4 ||
                        summary.Controls.Cast<Control>().Any(card => card.Bottom > summary.ClientSize.Height) ||
                        actionsHost.Bottom != form.ClientSize.Height ||
                        top.AutoScrollMinSize.Height < summary.Bottom || grid.Height < 160)
                        throw new InvalidOperationException(
                            "Accounting report summary clips after data load at " + requested + ".");
                }
            // A minimum width above 760 would have clamped the smallest size tested above.
            if (form.FormBorderStyle != FormBorderStyle.Sizable ||
                !form.MaximizeBox || !form.MinimizeBox || form.MinimumSize.Width > 760)
                throw new InvalidOperationException(
                    "Accounting reports must support standard resize, maximize, and minimize.");
            }
        }

        /// <summary>
        /// Checks that export and print output follow the grid's visible columns and their order,
        /// keep source types and values, and never change or reload the bound source.
        /// </summary>
        private static void VerifyAccountingOutputColumns()
        {
            using (var form = new AccountingReportsForm("CostCenters", true))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var type = typeof(AccountingReportsForm);
                // The rows mix a negative decimal, a DBNull, text starting with spaces and '=',
                // and text holding a comma, double quotes and a newline, so CSV quoting, formula
                // protection and null handling are all exercised.
                using (var source = new DataTable())
                {
                    source.Columns.Add("اسم الحساب", typeof(string));
                    source.Columns.Add("مدين", typeof(decimal));
                    source.Columns.Add("دائن", typeof(decimal));
                    source.Columns.Add("التاريخ", typeof(DateTime));
                    source.Columns.Add("البيان", typeof(string));
                    source.Rows.Add("صيدلية Pharmacy 500 mg", -12.50m,
                        2375m / 1000m, new DateTime(2026, 9, 30, 13, 45, 59), "  =1+1");
                    source.Rows.Add("مُستَلزمات طِبّية", DBNull.Value, 125m / 1000m,
                        new DateTime(2026, 9, 29), "نص، \"مقتبس\"\nمتعدد");

                    type.GetField("currentTable", flags).SetValue(form, source);
                    var grid = Require<DataGridView>(form, "accountingReportGrid");
                    grid.DataSource = source;
                    // Captured so the later checks can confirm that building the output did not
                    // start a new report load.
                    int generation = (int)type.GetField("reportLoadGeneration", flags).GetValue(form);
                    // The visible list leaves out the third source column, and the order list sets
                    // a new sequence. ApplyColumnLayout applies both to the grid, so the expected
                    // output is the order list without the hidden column.
                    type.GetField("activeVisibleColumns", flags).SetValue(form,
                        new List<string> { "مدين", "اسم الحساب", "التاريخ", "البيان" });
                    type.GetField("activeColumnOrder", flags).SetValue(form,
                        new List<string> { "البيان", "مدين", "التاريخ", "اسم الحساب" });
                    type.GetMethod("ApplyColumnLayout", flags).Invoke(form, null);

                    // Switching Arabic, English, then Arabic again must never change the projected
                    // columns, which keep their source names; only print captions are translated.
                    foreach (bool english in new[] { false, true, false })
                    {
                        form.ApplyPresentation(english);
                        using (var exported = (DataTable)type.GetMethod("GetVisibleTable", flags).Invoke(form, null))
                        using (var printed = (DataTable)type.GetMethod("GetPrintTable", flags).Invoke(form, null))
                        {
                            var expected = new[] { "البيان", "مدين", "التاريخ", "اسم الحساب" };
                            if (!exported.Columns.Cast<DataColumn>().Select(column => column.ColumnName)
                                    .SequenceEqual(expected)
                                || !printed.Columns.Cast<DataColumn>().Select(column => column.ColumnName)
                                    .SequenceEqual(expected)
                                || exported.Columns.Contains("دائن") || printed.Columns.Contains("دائن")
                                || exported.Rows.Count != 2 || printed.Rows.Count != 2)
                                throw new InvalidOperationException(
                                    "Accounting output columns/order differ from the visible report layout. export=" +
                                    string.Join("|", exported.Columns.Cast<DataColumn>().Select(column => column.ColumnName)) +
                                    "; print=" + string.Join("|", printed.Columns.Cast<DataColumn>().Select(column => column.ColumnName)) +
                                    "; rows=" + exported.Rows.Count + "/" + printed.Rows.Count +
                                    "; language=" + english);
                            foreach (DataColumn column in exported.Columns)
                            {
                                // For each projected column, the type must match the source
                                // column. The print caption must equal Translate(name) in English
                                // and the plain name otherwise.
                                if (column.DataType != source.Columns[column.ColumnName].DataType ||
                                    printed.Columns[column.ColumnName].Caption !=
                                    (english ? UiLanguageCatalog.Translate(column.ColumnName) : column.ColumnName))
                                    throw new InvalidOperationException(
                                        "Accounting projection lost column types or print captions.");
                                // Rows are compared by index, so both a reordering of rows and a
                                // changed value or null fails.
                                for (int row = 0; row < source.Rows.Count; row++)
                                    if (!object.Equals(exported.Rows[row][column], source.Rows[row][column.ColumnName])
                                        || !object.Equals(printed.Rows[row][column.ColumnName], source.Rows[row][column.ColumnName]))
                                        throw new InvalidOperationException(
                                            "Accounting output changed a value/null or reordered source rows.");
                            }

                            // fr-FR uses a comma as its decimal separator, so finding "-12.50"
                            // shows the serializer does not format by the current culture. The
                            // finally block restores the caller's culture.
                            var culture = Thread.CurrentThread.CurrentCulture;
                            try
                            {
                                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR");
                                var csv = ReportCsvWriter.Serialize(exported);
                                // Every field must be double-quoted, with the header in projection
                                // order. A negative number gets no apostrophe, but text starting
                                // with spaces and '=' does. A midnight value is written as date
                                // only, and embedded quotes are doubled while the newline stays
                                // inside the field.
                                if (!csv.StartsWith("\"البيان\",\"مدين\",\"التاريخ\",\"اسم الحساب\"")
                                    || !csv.Contains("\"-12.50\"")
                                    || csv.Contains("'-12.50")
                                    || !csv.Contains("\"'  =1+1\"")
                                    || !csv.Contains("\"2026-09-30 13:45:59\"")
                                    || !csv.Contains("\"2026-09-29\"")
                                    || !csv.Contains("نص، \"\"مقتبس\"\"\nمتعدد"))
                                    throw new InvalidOperationException(
                                        "Accounting CSV lost typed numbers, ISO dates, Arabic, quoting or formula protection.");
                            }
                            finally { Thread.CurrentThread.CurrentCulture = culture; }
                        }
                        // After each pass the load generation is unchanged, the grid is still
                        // bound to the same source object, and the hidden column and its value are
                        // still in the source.
                        if (generation != (int)type.GetField("reportLoadGeneration", flags).GetValue(form) ||
                            !ReferenceEquals(source, grid.DataSource) || source.Columns.Count != 5 ||
                            (decimal)source.Rows[0]["دائن"] != 2375m / 1000m)
                            throw new InvalidOperationException(
                                "Accounting output projection changed its accepted source or triggered reading.");
                    }

                    // Moving one column to display position 0 simulates a user drag. liveOrder is
                    // the visible columns sorted by DisplayIndex.
                    grid.Columns["مدين"].DisplayIndex = 0;
                    var liveOrder = grid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible)
                        .OrderBy(column => column.DisplayIndex).Select(column => column.Name).ToArray();
                    // A language switch must keep this live order instead of reapplying the stored
                    // activeColumnOrder.
                    foreach (bool english in new[] { true, false })
                    {
                        form.ApplyPresentation(english);
                        using (var exported = (DataTable)type.GetMethod("GetVisibleTable", flags).Invoke(form, null))
                            if (!exported.Columns.Cast<DataColumn>().Select(column => column.ColumnName)
                                    .SequenceEqual(liveOrder) || exported.Columns[0].ColumnName != "مدين")
                                throw new InvalidOperationException(
                                    "Accounting presentation reset the user's live drag order to the template order.");
                    }

                    // A stale template names only an absent column as visible and repeats a column
                    // in its order. Applying it must not leave every column of the current report
                    // hidden.
                    type.GetField("activeVisibleColumns", flags).SetValue(form,
                        new List<string> { "RemovedOldColumn" });
                    type.GetField("activeColumnOrder", flags).SetValue(form,
                        new List<string> { "مدين", "مدين", "RemovedOldColumn", "اسم الحساب" });
                    type.GetMethod("ApplyColumnLayout", flags).Invoke(form, null);
                    if (grid.Columns.Cast<DataGridViewColumn>().Any(column => !column.Visible))
                        throw new InvalidOperationException(
                            "An outdated accounting template hides the whole current report.");

                    // Hiding every column by hand must give projections with no columns, and the
                    // export must have no rows either.
                    foreach (DataGridViewColumn column in grid.Columns)
                        column.Visible = false;
                    using (var exported = (DataTable)type.GetMethod("GetVisibleTable", flags).Invoke(form, null))
                    using (var printed = (DataTable)type.GetMethod("GetPrintTable", flags).Invoke(form, null))
                        if (exported.Columns.Count != 0 || printed.Columns.Count != 0 || exported.Rows.Count != 0)
                            throw new InvalidOperationException("Accounting output exposed explicitly hidden columns.");

                    // A table with a different schema is bound through the private
                    // BindReportTable. The grid must end with exactly its two columns, drop the
                    // old ones, and leave AutoGenerateColumns off.
                    using (var replacement = new DataTable())
                    {
                        replacement.Columns.Add("الحساب", typeof(string));
                        replacement.Columns.Add("صافي الضريبة", typeof(decimal));
                        replacement.Rows.Add("حساب ضريبة", 2375m / 1000m);
                        type.GetField("currentTable", flags).SetValue(form, replacement);
                        type.GetMethod("BindReportTable", flags).Invoke(form, new object[] { replacement });
                        if (grid.Columns.Count != 2 || grid.Columns.Contains("اسم الحساب") ||
                            !grid.Columns.Contains("صافي الضريبة") || grid.AutoGenerateColumns)
                            throw new InvalidOperationException(
                                "Accounting result schema did not regenerate when accepting a different report.");
                        // On the new result, the print projection must keep both columns and the
                        // unchanged decimal value whichever language is applied.
                        foreach (bool english in new[] { true, false })
                        {
                            form.ApplyPresentation(english);
                            using (var exported = (DataTable)type.GetMethod("GetPrintTable", flags).Invoke(form, null))
                                if (exported.Columns.Count != 2 || !exported.Columns.Contains("صافي الضريبة") ||
                                    (decimal)exported.Rows[0]["صافي الضريبة"] != 2375m / 1000m)
                                    throw new InvalidOperationException(
                                        "Accounting schema/data drifted after language changes on the new result.");
                        }
                    }
                }
            }
        }
    }
}
