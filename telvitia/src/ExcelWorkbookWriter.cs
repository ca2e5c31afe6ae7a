/*
 * Builds a minimal single-sheet .xlsx package from a DataTable by writing each XML part straight
 * into a ZipArchive, and can publish the result to a file through a temporary file that is then
 * swapped into place. Write is the core: it reads switches from the table's ExtendedProperties
 * (text columns, report presentation, sheet direction), emits the package parts in turn, and
 * streams a header row followed by one row per DataRow. The file entry points all funnel into
 * WriteCompleteFileCore, which calls Write on a temporary file and then replaces or moves it over
 * the target. Style indexes written on columns and cells are positional references into the
 * cellXfs list emitted by WriteTextStyles or WriteReportStyles, so those lists and the "1", "2"
 * and "3" strings must change together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace telvitia
{
    internal static class ExcelWorkbookWriter
    {
        /// <summary>
        /// Row ceiling checked only by WriteCompleteFile: at or above it, that overload writes
        /// nothing and returns the row count. Write and the report path do not consult it.
        /// </summary>
        internal const int MaximumCompleteExportRows = 2000;
        /// <summary>
        /// Key in DataTable.ExtendedProperties whose value must be an int[] of zero-based column
        /// indexes to be stored and formatted as text; see GetTextColumns.
        /// </summary>
        internal const string TextColumnsProperty = "ExcelTextColumns";
        /// <summary>
        /// A boxed true under this key switches Write to report layout: captions as headers, a
        /// frozen header row, fitted widths and the report stylesheet.
        /// </summary>
        private const string ReportPresentationProperty = "ExcelReportPresentation";
        /// <summary>
        /// Only a boxed false turns right-to-left off; a missing key or any other value leaves the
        /// sheet right-to-left.
        /// </summary>
        private const string RightToLeftProperty = "ExcelRightToLeft";
        /// <summary>
        /// Thousands separators with at least two decimals and up to many more. It is used both as
        /// custom number format 164 and to measure decimal widths, so a column fits what its cells
        /// show.
        /// </summary>
        private const string ReportNumberFormat = "#,##0.00##########################";
        private const string Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
        private const string PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Streams the whole workbook into output and leaves the stream open; the caller positions
        /// and disposes it.
        /// </summary>
        internal static void Write(DataTable table, string sheetName, Stream output)
        {
            if (table == null) throw new ArgumentNullException("table");
            if (output == null || !output.CanWrite) throw new ArgumentException("مخرج Excel غير قابل للكتابة.", "output");
            // 16384 columns and 1048576 rows are the sheet limits, and the header takes one row,
            // hence at most 1048575 data rows. A table with no columns is refused as well.
            if (table.Columns.Count == 0 || table.Columns.Count > 16384 || table.Rows.Count > 1048575)
                throw new InvalidOperationException("عدد الصفوف أو الأعمدة يتجاوز حدود ورقة Excel.");
            var name = NormalizeSheetName(sheetName);
            var textColumns = GetTextColumns(table);
            bool reportPresentation = Equals(table.ExtendedProperties[ReportPresentationProperty], true);
            bool rightToLeft = !Equals(table.ExtendedProperties[RightToLeftProperty], false);
            bool hasTextColumns = textColumns.Count != 0;
            // The styles part is emitted only when a cell or column refers to a style index. The
            // content-type override and the rId2 relationship below follow the same flag, so the
            // package never lists a part it lacks.
            bool includeStyles = hasTextColumns || reportPresentation;
            // leaveOpen is true, so disposing the archive, which writes the zip directory, does
            // not close the caller's stream. Entries are written one after another because a
            // ZipArchive in Create mode allows only one open entry stream at a time.
            using (var package = new ZipArchive(output, ZipArchiveMode.Create, true, Encoding.UTF8))
            {
                // Declares content types for every part: defaults by extension for .rels and .xml,
                // and overrides for the workbook, the sheet and the optional styles part.
                WriteXml(package, "[Content_Types].xml", writer =>
                {
                    writer.WriteStartElement("Types", ContentTypes);
                    writer.WriteStartElement("Default", ContentTypes); writer.WriteAttributeString("Extension", "rels"); writer.WriteAttributeString("ContentType", "application/vnd.openxmlformats-package.relationships+xml"); writer.WriteEndElement();
                    writer.WriteStartElement("Default", ContentTypes); writer.WriteAttributeString("Extension", "xml"); writer.WriteAttributeString("ContentType", "application/xml"); writer.WriteEndElement();
                    Override(writer, "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
                    Override(writer, "/xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
                    if (includeStyles) Override(writer, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
                    writer.WriteEndElement();
                });
                // Package-level relationship pointing at the workbook part.
                WriteXml(package, "_rels/.rels", writer => WriteRelationship(writer, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml"));
                // Workbook relationships: rId1 is the sheet, matching the r:id written in
                // workbook.xml, and rId2 is the stylesheet when includeStyles is set.
                WriteXml(package, "xl/_rels/workbook.xml.rels", writer => WriteRelationship(
                    writer,
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet",
                    "worksheets/sheet1.xml",
                    includeStyles));
                // Report presentation takes precedence. Its stylesheet also holds the text style
                // at index 1, so text columns still resolve in report mode.
                if (reportPresentation) WriteReportStyles(package);
                else if (hasTextColumns) WriteTextStyles(package);
                WriteXml(package, "xl/workbook.xml", writer =>
                {
                    writer.WriteStartElement("workbook", Spreadsheet); writer.WriteAttributeString("xmlns", "r", null, Relationships);
                    writer.WriteStartElement("sheets", Spreadsheet); writer.WriteStartElement("sheet", Spreadsheet);
                    writer.WriteAttributeString("name", name); writer.WriteAttributeString("sheetId", "1");
                    // This r:id must equal the Id that WriteRelationship gives the worksheet,
                    // which is rId1.
                    writer.WriteAttributeString("r", "id", Relationships, "rId1");
                    writer.WriteEndElement(); writer.WriteEndElement(); writer.WriteEndElement();
                });
                // In report mode this part is written with preserveLineEndings, so line breaks
                // inside cell text are entitized rather than normalized.
                WriteXml(package, "xl/worksheets/sheet1.xml", writer =>
                {
                    writer.WriteStartElement("worksheet", Spreadsheet);
                    writer.WriteStartElement("sheetViews", Spreadsheet); writer.WriteStartElement("sheetView", Spreadsheet);
                    writer.WriteAttributeString("workbookViewId", "0");
                    writer.WriteAttributeString("rightToLeft", rightToLeft ? "1" : "0");
                    // Freezes the first row so the header stays visible while scrolling; the
                    // bottom pane starts at A2.
                    if (reportPresentation)
                    {
                        writer.WriteStartElement("pane", Spreadsheet);
                        writer.WriteAttributeString("ySplit", "1");
                        writer.WriteAttributeString("topLeftCell", "A2");
                        writer.WriteAttributeString("activePane", "bottomLeft");
                        writer.WriteAttributeString("state", "frozen");
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement(); writer.WriteEndElement();
                    writer.WriteStartElement("cols", Spreadsheet);
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        writer.WriteStartElement("col", Spreadsheet); writer.WriteAttributeString("min", (i + 1).ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("max", (i + 1).ToString(CultureInfo.InvariantCulture));
                        // Report widths are fitted to the content. Otherwise the header name
                        // length plus 5 is clamped to 14..36: a 17-character name gives 22, and a
                        // 4-character name gives 14.
                        double width = reportPresentation
                            ? GetReportColumnWidth(table, table.Columns[i])
                            : Math.Min(36, Math.Max(14, table.Columns[i].ColumnName.Length + 5));
                        writer.WriteAttributeString("width", width.ToString(CultureInfo.InvariantCulture));
                        // Applies the text style to the whole column, including cells beyond the
                        // data.
                        if (textColumns.Contains(i)) writer.WriteAttributeString("style", "1");
                        writer.WriteAttributeString("customWidth", "1"); writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteStartElement("sheetData", Spreadsheet);
                    // The header is row 1 and gets no text-column styling; report mode shows
                    // captions, otherwise column names.
                    WriteRow(writer, 1, table.Columns.Cast<DataColumn>().Select(column => reportPresentation ? column.Caption : column.ColumnName).ToArray(), null, reportPresentation);
                    // Data rows start at 2, so DataRow i becomes sheet row i + 2.
                    for (int i = 0; i < table.Rows.Count; i++) WriteRow(writer, i + 2, table.Rows[i].ItemArray, textColumns, reportPresentation);
                    writer.WriteEndElement();
                    writer.WriteStartElement("autoFilter", Spreadsheet);
                    // The filter range spans the header and every data row; for example, 3 columns
                    // and 10 rows give A1:C11.
                    writer.WriteAttributeString("ref", "A1:" + ColumnName(table.Columns.Count) + (table.Rows.Count + 1).ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }, reportPresentation);
            }
        }

        /// <summary>
        /// Same as the four-argument overload, with no lease held around publication.
        /// </summary>
        internal static int WriteCompleteFile(DataTable table, string sheetName, string target)
        {
            return WriteCompleteFile(table, sheetName, target, publicationLease: null);
        }

        /// <summary>
        /// Returns the table's row count either way. With MaximumCompleteExportRows or more rows,
        /// no file is written or replaced, so a result at or above that limit means the target was
        /// left untouched.
        /// </summary>
        internal static int WriteCompleteFile(
            DataTable table, string sheetName, string target, Func<IDisposable> publicationLease)
        {
            if (table == null) throw new ArgumentNullException("table");
            if (table.Rows.Count >= MaximumCompleteExportRows) return table.Rows.Count;
            return WriteCompleteFileCore(table, sheetName, target, publicationLease);
        }

        /// <summary>
        /// Writes the report layout to an .xlsx target, with no row ceiling.
        /// </summary>
        internal static int WriteReportCompleteFile(DataTable table, string sheetName, string target, bool leftToRight, Func<IDisposable> publicationLease = null)
        {
            if (table == null) throw new ArgumentNullException("table");
            // The extension is compared case-insensitively, so .XLSX passes.
            if (!string.Equals(Path.GetExtension(target), ".xlsx", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("اختر ملف Excel بامتداد xlsx.", "target");
            // Works on a copy so the report flags set below never reach the caller's
            // ExtendedProperties; the copy is disposed after publication.
            using (var presentation = table.Copy())
            {
                presentation.ExtendedProperties[ReportPresentationProperty] = true;
                // The flag is stored inverted because Write reads it as right-to-left, and only a
                // stored false switches that off.
                presentation.ExtendedProperties[RightToLeftProperty] = !leftToRight;
                return WriteCompleteFileCore(presentation, sheetName, target, publicationLease);
            }
        }

        /// <summary>
        /// Writes to a uniquely named sibling temporary file first, so a failure mid-write leaves
        /// any existing target untouched, then swaps the finished file in.
        /// </summary>
        private static int WriteCompleteFileCore(
            DataTable table,
            string sheetName,
            string target,
            Func<IDisposable> publicationLease = null)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentException("مسار Excel غير صالح.", "target");
            // The temporary file sits in the target's directory, so the move or replace stays on
            // one volume. The GUID suffix, together with CreateNew below, keeps concurrent exports
            // from sharing a temporary file.
            string temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
            // After a successful swap the temporary path no longer exists. On any failure the
            // finally block deletes it and ignores deletion errors, so the original exception is
            // the one that propagates.
            try
            {
                // The using ends before the swap, so the finished file is flushed and no longer
                // locked when it is moved.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    Write(table, sheetName, stream);
                // The lease, when given, is taken only after the file is complete and covers just
                // the swap. A null from the ternary makes using skip disposal.
                using (publicationLease == null ? null : publicationLease())
                {
                    // An existing target is replaced without keeping a backup; otherwise the
                    // temporary file is renamed to the target.
                    if (File.Exists(target)) File.Replace(temporary, target, null);
                    else File.Move(temporary, target);
                }
                return table.Rows.Count;
            }
            finally { if (File.Exists(temporary)) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }

        /// <summary>
        /// A missing value means no text columns. Anything other than an int[] whose indexes all
        /// fall within the column range throws, and duplicate indexes collapse in the set.
        /// </summary>
        private static HashSet<int> GetTextColumns(DataTable table)
        {
            var value = table.ExtendedProperties[TextColumnsProperty];
            if (value == null) return new HashSet<int>();
            var indexes = value as int[];
            if (indexes == null || indexes.Any(index => index < 0 || index >= table.Columns.Count))
                throw new InvalidOperationException("أعمدة نص Excel المحددة غير صالحة.");
            return new HashSet<int>(indexes);
        }

        /// <summary>
        /// Emits one row; number is the 1-based sheet row. reportDates marks report mode, in which
        /// row 1 is treated as the header.
        /// </summary>
        private static void WriteRow(XmlWriter writer, int number, object[] cells, ISet<int> textColumns = null, bool reportDates = false)
        {
            writer.WriteStartElement("row", Spreadsheet); writer.WriteAttributeString("r", number.ToString(CultureInfo.InvariantCulture));
            // In report mode the header row gets a taller fixed height so wrapped captions fit.
            if (reportDates && number == 1)
            {
                writer.WriteAttributeString("ht", "30");
                writer.WriteAttributeString("customHeight", "1");
            }
            for (int i = 0; i < cells.Length; i++)
            {
                // Builds a cell reference such as C5 from the 1-based column number and the row.
                var value = cells[i]; var reference = ColumnName(i + 1) + number.ToString(CultureInfo.InvariantCulture);
                writer.WriteStartElement("c", Spreadsheet); writer.WriteAttributeString("r", reference);
                // Style precedence is report header (2), then text column (1), then report decimal
                // (3). Other cells get no s attribute and fall back to style 0. These indexes
                // point into cellXfs in the written stylesheet.
                if (reportDates && number == 1) writer.WriteAttributeString("s", "2");
                else if (textColumns != null && textColumns.Contains(i)) writer.WriteAttributeString("s", "1");
                else if (reportDates && value is decimal) writer.WriteAttributeString("s", "3");
                // Numeric CLR types are written as plain numbers in invariant form, so 1234.5
                // becomes "1234.5" whatever the current culture. A number in a text column still
                // lands here and only displays through the text format.
                if (value is byte || value is short || value is int || value is long || value is decimal || value is float || value is double)
                {
                    writer.WriteStartElement("v", Spreadsheet); writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture)); writer.WriteEndElement();
                }
                else
                {
                    // Everything else becomes an inline string. Null and DBNull give empty text;
                    // DateTime is written as text, through ReportCsvWriter.DateText in report mode
                    // and otherwise as invariant yyyy-MM-dd HH:mm:ss. Other values use the current
                    // culture.
                    string text = value == null || value == DBNull.Value ? string.Empty
                        : value is DateTime dated ? reportDates
                            ? ReportCsvWriter.DateText(dated)
                            : dated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                    // 32767 characters is the cell text limit.
                    if (text.Length > 32767) throw new InvalidOperationException("قيمة نصية تتجاوز حد خلية Excel.");
                    writer.WriteAttributeString("t", "inlineStr"); writer.WriteStartElement("is", Spreadsheet); writer.WriteStartElement("t", Spreadsheet);
                    // xml:space=preserve keeps leading and trailing spaces in the cell text.
                    writer.WriteAttributeString("xml", "space", "http://www.w3.org/XML/1998/namespace", "preserve");
                    writer.WriteString(text); writer.WriteEndElement(); writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26; decrementing before
        /// each digit makes 26 map to Z. Trace for 28: 27 gives B and leaves 1, then 0 gives A, so
        /// the result is AB. Zero or less yields an empty string.
        /// </summary>
        private static string ColumnName(int number)
        {
            var name = string.Empty;
            while (number > 0) { number--; name = (char)('A' + number % 26) + name; number /= 26; }
            return name;
        }

        /// <summary>
        /// Sheet names may hold at most 31 characters and must exclude []:*?/\. Forbidden
        /// characters become '-', and a blank result falls back to a fixed default name.
        /// </summary>
        private static string NormalizeSheetName(string value)
        {
            var name = (value ?? string.Empty).Trim();
            foreach (var invalid in new[] { '[', ']', ':', '*', '?', '/', '\\' }) name = name.Replace(invalid, '-');
            if (name.Length > 31) name = name.Substring(0, 31);
            return name.Length == 0 ? "بيانات" : name;
        }

        private static void Override(XmlWriter writer, string part, string type)
        { writer.WriteStartElement("Override", ContentTypes); writer.WriteAttributeString("PartName", part); writer.WriteAttributeString("ContentType", type); writer.WriteEndElement(); }

        /// <summary>
        /// Writes a relationships part whose first entry is always rId1. includeStyles adds rId2
        /// for styles.xml, a target relative to the workbook's folder.
        /// </summary>
        private static void WriteRelationship(XmlWriter writer, string type, string target, bool includeStyles = false)
        {
            writer.WriteStartElement("Relationships", PackageRelationships);
            writer.WriteStartElement("Relationship", PackageRelationships); writer.WriteAttributeString("Id", "rId1");
            writer.WriteAttributeString("Type", type); writer.WriteAttributeString("Target", target); writer.WriteEndElement();
            if (includeStyles)
            {
                writer.WriteStartElement("Relationship", PackageRelationships); writer.WriteAttributeString("Id", "rId2");
                writer.WriteAttributeString("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles");
                writer.WriteAttributeString("Target", "styles.xml"); writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Width starts at caption length plus 3 (minimum 14), grows to the longest formatted value
        /// plus 3, and is capped at 36 for string columns and 48 for others. Example: caption
        /// Amount (6) gives 14; a decimal 1234567.5 formats as 1,234,567.50 (12 characters), so the
        /// width becomes 15.
        /// </summary>
        private static double GetReportColumnWidth(DataTable table, DataColumn column)
        {
            int width = Math.Max(14, column.Caption.Length + 3);
            foreach (DataRow row in table.Rows)
            {
                var value = row[column];
                if (value == DBNull.Value) continue;
                // Values are measured in the same form the sheet shows them: report dates through
                // DateText and decimals through ReportNumberFormat.
                string formatted = value is DateTime dated ? ReportCsvWriter.DateText(dated)
                    : value is decimal number ? number.ToString(ReportNumberFormat, CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                width = Math.Max(width, formatted.Length + 3);
            }
            return Math.Min(column.DataType == typeof(string) ? 36 : 48, width);
        }

        /// <summary>
        /// Collections are written in index order because cells refer to them by position. Fonts: 0
        /// regular, 1 bold. Fills: 0 none, 1 gray125, 2 solid. cellXfs: 0 default, 1 text (built-in
        /// format 49), 2 header, 3 decimal with custom format 164.
        /// </summary>
        private static void WriteReportStyles(ZipArchive archive)
        {
            WriteXml(archive, "xl/styles.xml", writer =>
            {
                writer.WriteStartElement("styleSheet", Spreadsheet);
                writer.WriteStartElement("numFmts", Spreadsheet); writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("numFmt", Spreadsheet);
                // Custom format ids begin at 164; ids below that are built-in formats.
                writer.WriteAttributeString("numFmtId", "164");
                writer.WriteAttributeString("formatCode", ReportNumberFormat);
                writer.WriteEndElement(); writer.WriteEndElement();
                writer.WriteStartElement("fonts", Spreadsheet); writer.WriteAttributeString("count", "2");
                foreach (bool bold in new[] { false, true })
                {
                    writer.WriteStartElement("font", Spreadsheet);
                    if (bold) { writer.WriteStartElement("b", Spreadsheet); writer.WriteEndElement(); }
                    writer.WriteStartElement("sz", Spreadsheet); writer.WriteAttributeString("val", "11"); writer.WriteEndElement();
                    writer.WriteStartElement("color", Spreadsheet); writer.WriteAttributeString("rgb", bold ? "FFFFFFFF" : "FF1F2F2B"); writer.WriteEndElement();
                    writer.WriteStartElement("name", Spreadsheet); writer.WriteAttributeString("val", "Arial"); writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteStartElement("fills", Spreadsheet); writer.WriteAttributeString("count", "3");
                // The first two fills are the reserved none and gray125 patterns, so the solid
                // header fill lands at index 2.
                foreach (var type in new[] { "none", "gray125", "solid" })
                {
                    writer.WriteStartElement("fill", Spreadsheet); writer.WriteStartElement("patternFill", Spreadsheet);
                    writer.WriteAttributeString("patternType", type);
                    if (type == "solid")
                    {
                        writer.WriteStartElement("fgColor", Spreadsheet); writer.WriteAttributeString("rgb", "FF1B5B4E"); writer.WriteEndElement();
                    }
                    writer.WriteEndElement(); writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteStartElement("borders", Spreadsheet); writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("border", Spreadsheet); writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("cellStyleXfs", Spreadsheet); writer.WriteAttributeString("count", "1");
                WriteReportCellStyle(writer, "0", false, false); writer.WriteEndElement();
                // This order fixes the s values used by WriteRow and the column style: 1 text, 2
                // header, 3 decimal. The count must match the number of xf elements written.
                writer.WriteStartElement("cellXfs", Spreadsheet); writer.WriteAttributeString("count", "4");
                WriteReportCellStyle(writer, "0", false, false);
                WriteReportCellStyle(writer, "49", false, false);
                WriteReportCellStyle(writer, "0", true, false);
                WriteReportCellStyle(writer, "164", false, true);
                writer.WriteEndElement();
                writer.WriteStartElement("cellStyles", Spreadsheet); writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("cellStyle", Spreadsheet);
                writer.WriteAttributeString("name", "Normal"); writer.WriteAttributeString("xfId", "0"); writer.WriteAttributeString("builtinId", "0");
                writer.WriteEndElement(); writer.WriteEndElement();
                writer.WriteEndElement();
            });
        }

        /// <summary>
        /// Writes one cellXfs entry. A header entry uses the bold font and solid fill and is
        /// centered and wrapped; a number entry is right-aligned. Any non-zero format sets
        /// applyNumberFormat so the format takes effect.
        /// </summary>
        private static void WriteReportCellStyle(XmlWriter writer, string format, bool header, bool number)
        {
            writer.WriteStartElement("xf", Spreadsheet);
            writer.WriteAttributeString("numFmtId", format);
            writer.WriteAttributeString("fontId", header ? "1" : "0");
            writer.WriteAttributeString("fillId", header ? "2" : "0");
            writer.WriteAttributeString("borderId", "0");
            writer.WriteAttributeString("xfId", "0");
            if (format != "0") writer.WriteAttributeString("applyNumberFormat", "1");
            if (header) { writer.WriteAttributeString("applyFont", "1"); writer.WriteAttributeString("applyFill", "1"); }
            if (header || number)
            {
                writer.WriteAttributeString("applyAlignment", "1");
                writer.WriteStartElement("alignment", Spreadsheet);
                writer.WriteAttributeString("horizontal", header ? "center" : "right");
                writer.WriteAttributeString("vertical", "center");
                if (header) writer.WriteAttributeString("wrapText", "1");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Minimal stylesheet for text columns alone: default style 0 and, at index 1, built-in
        /// format 49 (text), matching the s="1" written on text cells and columns.
        /// </summary>
        private static void WriteTextStyles(ZipArchive archive)
        {
            WriteXml(archive, "xl/styles.xml", writer =>
            {
                writer.WriteStartElement("styleSheet", Spreadsheet);
                writer.WriteStartElement("fonts", Spreadsheet); writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("font", Spreadsheet); writer.WriteEndElement(); writer.WriteEndElement();
                writer.WriteStartElement("fills", Spreadsheet); writer.WriteAttributeString("count", "2");
                foreach (var type in new[] { "none", "gray125" })
                {
                    writer.WriteStartElement("fill", Spreadsheet); writer.WriteStartElement("patternFill", Spreadsheet);
                    writer.WriteAttributeString("patternType", type); writer.WriteEndElement(); writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteStartElement("borders", Spreadsheet); writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("border", Spreadsheet); writer.WriteEndElement(); writer.WriteEndElement();
                writer.WriteStartElement("cellStyleXfs", Spreadsheet); writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("xf", Spreadsheet);
                writer.WriteAttributeString("numFmtId", "0"); writer.WriteAttributeString("fontId", "0");
                writer.WriteAttributeString("fillId", "0"); writer.WriteAttributeString("borderId", "0");
                writer.WriteEndElement(); writer.WriteEndElement();
                writer.WriteStartElement("cellXfs", Spreadsheet); writer.WriteAttributeString("count", "2");
                foreach (var format in new[] { "0", "49" })
                {
                    writer.WriteStartElement("xf", Spreadsheet); writer.WriteAttributeString("numFmtId", format);
                    writer.WriteAttributeString("fontId", "0"); writer.WriteAttributeString("fillId", "0");
                    writer.WriteAttributeString("borderId", "0"); writer.WriteAttributeString("xfId", "0");
                    if (format == "49") writer.WriteAttributeString("applyNumberFormat", "1");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteStartElement("cellStyles", Spreadsheet); writer.WriteAttributeString("count", "1");
                writer.WriteStartElement("cellStyle", Spreadsheet);
                writer.WriteAttributeString("name", "Normal"); writer.WriteAttributeString("xfId", "0"); writer.WriteAttributeString("builtinId", "0");
                writer.WriteEndElement(); writer.WriteEndElement();
                writer.WriteEndElement();
            });
        }
        /// <summary>
        /// Adds one zip entry and writes a complete XML document into it, as UTF-8 without a byte
        /// order mark. CloseOutput is false because the entry stream is disposed by its own using.
        /// Entitize keeps line-break characters in text as character references instead of
        /// rewriting them to the writer's newline string.
        /// </summary>
        private static void WriteXml(ZipArchive archive, string path, Action<XmlWriter> write, bool preserveLineEndings = false)
        {
            using (var stream = archive.CreateEntry(path, CompressionLevel.Optimal).Open())
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                CloseOutput = false,
                NewLineHandling = preserveLineEndings ? NewLineHandling.Entitize : NewLineHandling.Replace
            }))
            {
                writer.WriteStartDocument(); write(writer); writer.WriteEndDocument();
            }
        }
    }
}
