/*
 * Two self-test routines drive the operational report builder form through its private members by
 * reflection, and each throws InvalidOperationException at the first mismatch. The first seeds a
 * five-column table, sets the private visibility and order lists, and binds the table. It then
 * checks, in both themes, at three sizes and through repeated language switches, that the
 * projected output, its captions, its CSV text and the loaded state stay unchanged. After that it
 * checks user drag order, stale layouts, a replacement schema and clearing. The second checks
 * translations of the daily query's column aliases, then checks that status text, status colour
 * and print metadata survive language and size changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Every private member is reached by name through reflection, so renaming one in the form
        /// makes GetMethod or GetField return null and the test fails with a NullReferenceException
        /// rather than a descriptive message.
        /// </summary>
        private static void VerifyOperationalOutputColumns()
        {
            // Saved so the finally block can put the user's theme setting back even when a check
            // throws.
            string originalTheme = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                // The setting is written before each form is built, so the form under test starts
                // in that theme.
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    telvitia.Properties.Setings.Default.ThemeMode = theme;
                    using (var form = new OperationalReportBuilderForm(true))
                    using (var table = new DataTable())
                    {
                        // No taskbar button and a far off-screen position keep the form out of
                        // sight, while Show still creates handles and runs layout; DoEvents lets
                        // the pending messages finish.
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        Application.DoEvents();
                        var type = typeof(OperationalReportBuilderForm);
                        // Clearing first removes whatever the constructor loaded, so only the
                        // state seeded below is in effect.
                        type.GetMethod("ClearLoadedReport", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null);

                        // The third column is later left out of visibleColumns, so its absence
                        // from the output shows that hiding works.
                        table.Columns.Add("الصنف", typeof(string));
                        table.Columns.Add("مدين", typeof(decimal));
                        table.Columns.Add("دائن", typeof(decimal));
                        table.Columns.Add("التاريخ", typeof(DateTime));
                        table.Columns.Add("البيان", typeof(string));
                        // A negative decimal with a trailing zero tests number formatting, a time
                        // with seconds tests date formatting, and the text starting with spaces
                        // and "=" tests the CSV apostrophe prefix.
                        table.Rows.Add("صيدلية Pharmacy 500 mg", -12.50m, 23.750m, new DateTime(2026, 9, 30, 13, 45, 59), "  =1+1");
                        // A DBNull decimal, diacritics, a comma, embedded quotes and a newline
                        // test null round-tripping and CSV quoting.
                        table.Rows.Add("مُستَلزمات طِبّية", DBNull.Value, 0.125m, new DateTime(2026, 9, 29), "نص، \"مقتبس\"\nمتعدد");
                        // The loaded-state fields are written directly, so no query runs; the
                        // source key, dates and date flag stand in for a finished load, and the
                        // later period check relies on them.
                        type.GetField("currentTable", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, table);
                        type.GetField("loadedSourceKey", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, "CashLedger");
                        type.GetField("loadedFromDate", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, new DateTime(2026, 9, 1));
                        type.GetField("loadedToDate", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, new DateTime(2026, 9, 30));
                        type.GetField("loadedUsesDates", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, true);
                        // The third table column is left out of the visible list, and the order
                        // list puts the fifth table column first; the output must follow this
                        // order, not the table's.
                        type.GetField("visibleColumns", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, new List<string> { "الصنف", "مدين", "التاريخ", "البيان" });
                        type.GetField("columnOrder", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, new List<string> { "البيان", "مدين", "التاريخ", "الصنف" });

                        // Binding happens after every field is set, so the grid is built from this
                        // seeded state.
                        type.GetMethod("BindReportTable", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, new object[] { table });
                        var grid = Require<DataGridView>(form, "operationalReportGrid");
                        // Captured once; the check at the end of each pass requires the same
                        // value, showing that presentation changes did not start a new load.
                        int originalGeneration = (int)type.GetField(
                            "reportLoadGeneration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                        // Each of three sizes is combined with Arabic, English, Arabic; the return
                        // to Arabic checks that captions revert instead of staying translated.
                        foreach (var viewport in new[]
                        {
                            new Size(760, 560), new Size(1024, 700), new Size(1366, 768)
                        })
                        {
                            foreach (var personEnglish in new[] { false, true, false })
                            {
                                Prepare(form, viewport);
                                form.ApplyPresentation(personEnglish);
                                Application.DoEvents();
                                // GetVisibleTable yields the projected table used for output; each
                                // result is disposed once it has been checked.
                                using (var output = (DataTable)type.GetMethod(
                                    "GetVisibleTable", BindingFlags.Instance | BindingFlags.NonPublic)
                                    .Invoke(form, null))
                                {
                                    if (!output.Columns.Cast<DataColumn>().Select(column => column.ColumnName)
                                            .SequenceEqual(new[] { "البيان", "مدين", "التاريخ", "الصنف" }) ||
                                        output.Columns.Contains("دائن") || output.Rows.Count != 2 ||
                                        grid.AutoGenerateColumns)
                                    {
                                        throw new InvalidOperationException(
                                            "Operational report hidden columns/order changed during presentation: " + theme + "/" + personEnglish +
                                            "; columns=" + string.Join("|", output.Columns.Cast<DataColumn>().Select(column => column.ColumnName)) +
                                            "; rows=" + output.Rows.Count.ToString() + "; auto=" + grid.AutoGenerateColumns.ToString());
                                    }
                                    foreach (DataColumn column in output.Columns)
                                    {
                                        // ColumnName stays the source name in both languages; only
                                        // Caption changes, to the translated name in English mode
                                        // and the raw name otherwise. The data type must match the
                                        // source column.
                                        if (column.DataType != table.Columns[column.ColumnName].DataType ||
                                            column.Caption != (personEnglish ? UiLanguageCatalog.Translate(column.ColumnName) : column.ColumnName))
                                        {
                                            throw new InvalidOperationException(
                                                "Operational print captions or output column types are stale.");
                                        }
                                        // Rows are compared by index with object.Equals, so the
                                        // DBNull in the second row must stay DBNull and the row
                                        // order must be kept.
                                        for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
                                        {
                                            if (!object.Equals(output.Rows[rowIndex][column],
                                                    table.Rows[rowIndex][column.ColumnName]))
                                            {
                                                throw new InvalidOperationException(
                                                    "Operational projection changed a value/null or reordered rows.");
                                            }
                                        }
                                    }
                                    // fr-FR uses a comma as its decimal separator, so a
                                    // culture-dependent writer would print "-12,50"; the check
                                    // requires "-12.50". The previous culture is restored in
                                    // finally.
                                    var previousCulture = Thread.CurrentThread.CurrentCulture;
                                    try
                                    {
                                        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR");
                                        string csv = ReportCsvWriter.Serialize(output);
                                        // Required: a header of quoted names in output order, the
                                        // number quoted without an apostrophe, the date as
                                        // year-month-day with 24-hour time, the "=" text prefixed
                                        // by an apostrophe inside quotes, and embedded quotes
                                        // doubled with the newline kept inside the field.
                                        if (!csv.StartsWith("\"البيان\",\"مدين\",\"التاريخ\",\"الصنف\"") ||
                                            !csv.Contains("\"-12.50\"") || csv.Contains("'-12.50") ||
                                            !csv.Contains("\"'  =1+1\"") ||
                                            !csv.Contains("\"2026-09-30 13:45:59\"") ||
                                            !csv.Contains("نص، \"\"مقتبس\"\"\nمتعدد"))
                                        {
                                            throw new InvalidOperationException(
                                                "Operational CSV lost typed numeric/date values, quoting or formula protection.");
                                        }
                                    }
                                    finally { Thread.CurrentThread.CurrentCulture = previousCulture; }
                                }
                                // After each pass the grid must be bound to the same table
                                // instance, currentTable must be unchanged, the generation must be
                                // unchanged, and the period text must hold the end date with
                                // slashes. The source table's own caption must also stay
                                // untranslated.
                                if (!object.ReferenceEquals(table, grid.DataSource) ||
                                    !object.ReferenceEquals(table, type.GetField(
                                        "currentTable", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)) ||
                                    originalGeneration != (int)type.GetField(
                                        "reportLoadGeneration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) ||
                                    !Convert.ToString(type.GetField("loadedReportPeriod", BindingFlags.Instance | BindingFlags.NonPublic)
                                        .GetValue(form)).Contains("2026/09/30") || table.Columns["الصنف"].Caption != "الصنف")
                                {
                                    throw new InvalidOperationException(
                                        "Operational output presentation changed the accepted result or triggered loading.");
                                }
                            }
                        }

                        // Moving the second visible column to display position 0 stands in for a
                        // user drag; expectedOrder records the visible names in display order
                        // right after the move.
                        grid.Columns["مدين"].DisplayIndex = 0;
                        var expectedOrder = grid.Columns.Cast<DataGridViewColumn>()
                            .Where(column => column.Visible).OrderBy(column => column.DisplayIndex)
                            .Select(column => column.Name).ToArray();
                        // This unbound column is added after the snapshot and has no source
                        // column, so the projection must leave it out and keep the dragged order.
                        grid.Columns.Add(new DataGridViewTextBoxColumn
                        {
                            Name = "unboundAction", HeaderText = "إجراء"
                        });
                        // The dragged order must survive an English pass and then an Arabic pass.
                        foreach (bool personEnglish in new[] { true, false })
                        {
                            form.ApplyPresentation(personEnglish);
                            using (var output = (DataTable)type.GetMethod(
                                "GetVisibleTable", BindingFlags.Instance | BindingFlags.NonPublic)
                                .Invoke(form, null))
                            {
                                if (!output.Columns.Cast<DataColumn>().Select(column => column.ColumnName)
                                    .SequenceEqual(expectedOrder))
                                {
                                    throw new InvalidOperationException(
                                        "Operational projection reset the user's drag order or exported an unbound UI column.");
                                }
                            }
                        }

                        // Stands in for an old saved layout: the visible list names only a column
                        // the table lacks, and the order list repeats a name and includes the
                        // missing one.
                        type.GetField("visibleColumns", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, new List<string> { "RemovedColumn" });
                        type.GetField("columnOrder", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, new List<string> { "مدين", "مدين", "RemovedColumn" });
                        // After the layout is applied, every grid column must be visible, so a
                        // visible list that matches no current column must not hide everything.
                        type.GetMethod("ApplyColumnLayout", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null);
                        if (grid.Columns.Cast<DataGridViewColumn>().Any(column => !column.Visible))
                        {
                            throw new InvalidOperationException(
                                "An old operational template hides all current columns.");
                        }
                        // If an impossible caller override happens, the
                        // data-table projection must still be empty.
                        foreach (DataGridViewColumn column in grid.Columns) { column.Visible = false; }
                        // With every column hidden by hand, the projection must contain no columns
                        // and no rows, instead of falling back to all columns.
                        using (var output = (DataTable)type.GetMethod(
                            "GetVisibleTable", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null))
                        {
                            if (output.Columns.Count != 0 || output.Rows.Count != 0)
                            {
                                throw new InvalidOperationException(
                                    "Operational output exposes hidden columns in an empty projection.");
                            }
                        }

                        // A single-column table replaces the first one, to check that binding
                        // rebuilds the grid schema from the new table.
                        using (var differentSchema = new DataTable())
                        {
                            differentSchema.Columns.Add("صافي المبيعات", typeof(decimal));
                            differentSchema.Rows.Add(23.750m);
                            type.GetField("currentTable", BindingFlags.Instance | BindingFlags.NonPublic)
                                .SetValue(form, differentSchema);
                            type.GetMethod("BindReportTable", BindingFlags.Instance | BindingFlags.NonPublic)
                                .Invoke(form, new object[] { differentSchema });
                            foreach (bool personEnglish in new[] { true, false })
                            {
                                form.ApplyPresentation(personEnglish);
                                using (var output = (DataTable)type.GetMethod(
                                    "GetVisibleTable", BindingFlags.Instance | BindingFlags.NonPublic)
                                    .Invoke(form, null))
                                {
                                    // Exactly one column, the new one, is allowed; its caption
                                    // must be "Net sales" in English and its raw name otherwise,
                                    // and the value 23.750 must come through unchanged.
                                    if (output.Columns.Count != 1 || !output.Columns.Contains("صافي المبيعات") ||
                                        output.Columns[0].Caption != (personEnglish ? "Net sales" : "صافي المبيعات") ||
                                        (decimal)output.Rows[0][0] != 23.750m)
                                    {
                                        throw new InvalidOperationException(
                                            "Operational result schema did not regenerate or leaked previous result columns.");
                                    }
                                }
                            }
                        }
                        // After clearing, the grid must have no data source, currentTable must be
                        // null and the generated column must be gone.
                        type.GetMethod("ClearLoadedReport", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null);
                        if (grid.DataSource != null ||
                            type.GetField("currentTable", BindingFlags.Instance | BindingFlags.NonPublic)
                                .GetValue(form) != null ||
                            grid.Columns.Contains("صافي المبيعات"))
                        {
                            throw new InvalidOperationException(
                                "Operational clear leaves the previous bound schema/data visible.");
                        }
                    }
                }
            }
            finally
            {
                // Runs even after a failed check; applying the theme to a throwaway form brings
                // the shared theme state back in line with the restored setting.
                telvitia.Properties.Setings.Default.ThemeMode = originalTheme;
                using (var restore = new Form()) { UiTheme.Apply(restore); }
            }
        }

        /// <summary>
        /// Checks alias translations first, then, in each theme, checks status and metadata
        /// persistence on a form loaded with preview data.
        /// </summary>
        private static void VerifyOperationalReportPresentationState()
        {
            // Collects every alias written as AS [name] in the daily performance query; the group
            // captures the text between the brackets, and the match ignores case.
            foreach (Match match in Regex.Matches(PharmacyManagement.Infrastructure.SqlServer.SqlOperationalReportQueries.Get(
                PharmacyManagement.Application.OperationalReportKind.DailyPerformance), "AS \\[([^\\]]+)\\]", RegexOptions.IgnoreCase))
            {
                // A translation equal to its input counts as missing, so every alias needs a
                // catalog entry that differs from the alias itself.
                if (UiLanguageCatalog.Translate(match.Groups[1].Value) ==
                    match.Groups[1].Value)
                {
                    throw new InvalidOperationException(
                        "Daily report column lacks an English translation: " +
                        match.Groups[1].Value);
                }
            }

            string originalTheme = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    telvitia.Properties.Setings.Default.ThemeMode = theme;
                    // The theme is applied to a disposable form before the report form is created.
                    using (var prepared = new Form()) { UiTheme.Apply(prepared); }
                    using (var form = new OperationalReportBuilderForm(true))
                    {
                        var type = typeof(OperationalReportBuilderForm);
                        // Preview data fills currentTable; the later checks expect specific text
                        // in the first cell and the first header.
                        type.GetMethod("ShowPreviewData", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null);
                        var table = (DataTable)type.GetField("currentTable",
                            BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                        var grid = Require<DataGridView>(form, "operationalReportGrid");
                        var status = Require<Label>(form, "operationalReportStatus");

                        // With preview data loaded, the export is expected to leave the
                        // preview-only status instead of writing a file; the loop checks that this
                        // status survives language changes.
                        type.GetMethod("ExportCsv", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null);
                        // In English, Arabic and English again, both Text and AccessibleName must
                        // match the current language, and the first header must read "Medicine" in
                        // English. The table instance and its first cell must stay unchanged.
                        foreach (var personEnglish in new[] { true, false, true })
                        {
                            form.ApplyPresentation(personEnglish);
                            Prepare(form, new Size(760, 560));
                            string expected = personEnglish
                                ? UiLanguageCatalog.Translate("معاينة فقط؛ لم يُنشأ ملف.")
                                : "معاينة فقط؛ لم يُنشأ ملف.";
                            if (status.Text != expected || status.AccessibleName != expected ||
                                !object.ReferenceEquals(table, type.GetField(
                                    "currentTable", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)) ||
                                grid.Columns[0].HeaderText != (personEnglish ? "Medicine" : "الصنف") ||
                                Convert.ToString(table.Rows[0][0]) != "باراسيتامول 500 mg")
                            {
                                throw new InvalidOperationException(
                                    "Report language change lost the operation status or data snapshot.");
                            }
                        }

                        // The false argument marks a failure status; after switching to Arabic and
                        // back to English, the text must be the translated failure message and the
                        // colour must still be UiTheme.Danger.
                        type.GetMethod("SetReportStatus", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, new object[] { "تعذر تحميل التقرير.", false });
                        form.ApplyPresentation(false);
                        form.ApplyPresentation(true);
                        if (status.Text != UiLanguageCatalog.Translate("تعذر تحميل التقرير."))
                        {
                            throw new InvalidOperationException(
                                "Report failure status was not preserved and translated.");
                        }
                        if (status.ForeColor != UiTheme.Danger)
                        {
                            throw new InvalidOperationException(
                                "Report failure color was lost after changing presentation.");
                        }

                        // Two decimal columns are added to the preview table and the table is
                        // rebound, so the grid gains headers for columns that were not there at
                        // first binding.
                        table.Columns.Add("صافي المبيعات", typeof(decimal));
                        table.Columns.Add("الربح الإجمالي المسجل", typeof(decimal));
                        table.Rows[0][3] = 1250.50m;
                        table.Rows[0][4] = 250.50m;
                        type.GetMethod("BindReportTable", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, new object[] { table });
                        type.GetField("loadedSourceKey", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, "DailyPerformance");
                        type.GetField("loadedFromDate", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, new DateTime(2026, 9, 1));
                        type.GetField("loadedToDate", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, new DateTime(2026, 9, 30));
                        type.GetField("loadedUsesDates", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, true);
                        // These flags mark the state as a successful loaded result, so
                        // presentation rebuilds the result status text, which must contain the
                        // digit 1.
                        type.GetField("showingResultStatus", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, true);
                        type.GetField("statusSuccess", BindingFlags.Instance | BindingFlags.NonPublic)
                            .SetValue(form, true);
                        foreach (bool personEnglish in new[] { false, true, false })
                        {
                            form.ApplyPresentation(personEnglish);
                            foreach (Size viewport in new[] { new Size(760, 560), new Size(1024, 700) })
                            {
                                // Every language is checked at two sizes, because a status message
                                // that fits on one line at one width can wrap at another.
                                Prepare(form, viewport);
                                // Measure wrapping and the grid height itself.
                                // A single-line status test can miss a wrapped
                                // Arabic message hidden by the prior docked
                                // grid height after a language/mode change.
                                int requiredStatusHeight = TextRenderer.MeasureText(
                                    status.Text, status.Font,
                                    new Size(Math.Max(1, status.ClientSize.Width - status.Padding.Horizontal),
                                             int.MaxValue),
                                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                                // Fails if the label's inner height is below the measured wrapped
                                // text height, the grid is under 80 pixels, either new header has
                                // the wrong language, AccessibleDescription differs from Text, the
                                // period lacks the start date, or currentTable was replaced.
                                if (status.ClientSize.Height - status.Padding.Vertical < requiredStatusHeight ||
                                    grid.Height < 80 ||
                                    grid.Columns["صافي المبيعات"].HeaderText !=
                                        (personEnglish ? "Net sales" : "صافي المبيعات") ||
                                    grid.Columns["الربح الإجمالي المسجل"].HeaderText !=
                                        (personEnglish ? "Recorded gross profit" : "الربح الإجمالي المسجل") ||
                                    status.AccessibleDescription != status.Text || !status.Text.Contains("1") ||
                                    !Convert.ToString(type.GetField("loadedReportPeriod",
                                        BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form))
                                        .Contains("2026/09/01") ||
                                    !object.ReferenceEquals(table, type.GetField(
                                        "currentTable", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)))
                                {
                                    throw new InvalidOperationException(
                                        "Report result status or print metadata is clipped or stale after presentation changes.");
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Restores the saved theme and reapplies it to a throwaway form, even when a check
                // has thrown.
                telvitia.Properties.Setings.Default.ThemeMode = originalTheme;
                using (var restore = new Form()) { UiTheme.Apply(restore); }
            }
        }
    }
}
