/*
 * Turns a spreadsheet table of medicines into validated MedicineRecord objects for a catalog
 * import, and builds the blank template such a sheet starts from. Parse first maps header text to
 * fixed keys through HeaderKey. It stops early with file-level issues if the row count fails, a
 * header is duplicated or a required column is missing. Otherwise it checks each non-blank row in
 * a fixed order and either collects a zero-quantity record or adds one
 * MedicineCatalogValidationIssue. Result wraps both lists in a preview whose Errors are the issues
 * formatted in Arabic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    /// <summary>
    /// Holds one validation finding. RowNumber stays 0 for file-level findings, and Detail carries
    /// the raw header text or column key that the message needs.
    /// </summary>
    internal sealed class MedicineCatalogValidationIssue
    {
        internal MedicineCatalogValidationCode Code { get; set; }
        internal int RowNumber { get; set; }
        internal string Detail { get; set; }

        /// <summary>
        /// Prefixes the message with the row number only when RowNumber is positive. A
        /// RequiredFields issue on row 5 reads "Row 5: ..." in English, while file-level issues
        /// come out bare.
        /// </summary>
        internal string Format(bool english)
        {
            string message = FormatMessage(english);
            return RowNumber <= 0 ? message : (english ? "Row " : "السطر ") +
                RowNumber.ToString(CultureInfo.InvariantCulture) + ": " + message;
        }

        /// <summary>
        /// Picks the English or Arabic text for Code. Only DuplicateColumn and MissingColumn use
        /// Detail, and any code not listed here throws instead of returning a message.
        /// </summary>
        internal string FormatMessage(bool english)
        {
            switch (Code)
            {
                case MedicineCatalogValidationCode.RowCount:
                    return english ? "The file must contain 1 to 2,000 medicine rows." : "يجب أن يحتوي الملف من 1 إلى 2,000 صف صنف.";
                case MedicineCatalogValidationCode.DuplicateColumn:
                    return (english ? "Duplicate column: " : "يوجد عمود مكرر: ") + Detail;
                case MedicineCatalogValidationCode.MissingColumn:
                    // Detail holds the internal key here, such as "buy", which ColumnName turns
                    // back into a readable column title.
                    return (english ? "Missing required column: " : "العمود المطلوب مفقود: ") + ColumnName(Detail, english);
                case MedicineCatalogValidationCode.RequiredFields:
                    return english ? "Medicine name, barcode and company are required within the allowed lengths." :
                        "اسم الصنف والباركود والشركة مطلوبة ضمن حدود الطول المسموحة.";
                case MedicineCatalogValidationCode.PositivePrices:
                    return english ? "Purchase and sale prices must be positive whole numbers." :
                        "سعر الشراء والبيع يجب أن يكونا رقمين صحيحين موجبين.";
                case MedicineCatalogValidationCode.InvalidDates:
                    return english ? "Enter valid production and expiry dates in yyyy-MM-dd format." :
                        "استخدم تاريخ إنتاج وانتهاء صحيحًا بصيغة yyyy-MM-dd.";
                case MedicineCatalogValidationCode.ProductionDateBefore1900:
                    return english ? "Production date must be in 1900 or later." : "تاريخ الإنتاج يجب أن يكون من سنة 1900 أو بعدها.";
                case MedicineCatalogValidationCode.NonzeroQuantity:
                    return english ? "Stock is not imported; enter quantity through a documented purchase or opening balance." :
                        "لا يُستورد رصيد؛ أدخل الكمية عبر شراء أو رصيد افتتاحي موثق.";
                case MedicineCatalogValidationCode.DuplicateMedicine:
                    return english ? "Medicine name or barcode is duplicated in the file." : "اسم الصنف أو الباركود مكرر داخل الملف.";
                case MedicineCatalogValidationCode.NoRows:
                    return english ? "No medicine rows can be imported." : "لا توجد صفوف أصناف قابلة للاستيراد.";
                default:
                    throw new InvalidOperationException("Unknown medicine catalog validation code.");
            }
        }

        /// <summary>
        /// Accepts only the seven required keys that Parse can report as missing. An optional key
        /// such as "quantity" would throw here.
        /// </summary>
        private static string ColumnName(string key, bool english)
        {
            switch (key)
            {
                case "name": return english ? "Medicine name" : "اسم الدواء";
                case "barcode": return english ? "Barcode" : "الباركود";
                case "buy": return english ? "Purchase price" : "سعر الشراء";
                case "sell": return english ? "Sale price" : "سعر البيع";
                case "production": return english ? "Production date" : "تاريخ الإنتاج";
                case "expiry": return english ? "Expiry date" : "تاريخ الانتهاء";
                case "company": return english ? "Manufacturer" : "الشركة المصنعة";
                default: throw new InvalidOperationException("Unknown medicine catalog column key.");
            }
        }
    }

    /// <summary>
    /// Bundles the untouched source table with the accepted records and the issues. IsValid reads
    /// both Errors and Medicines, and Result sets both every time it builds a preview.
    /// </summary>
    internal sealed class MedicineCatalogWorkbookPreview
    {
        internal DataTable Table { get; set; }
        internal IReadOnlyList<MedicineRecord> Medicines { get; set; }
        internal IReadOnlyList<string> Errors { get; set; }
        internal IReadOnlyList<MedicineCatalogValidationIssue> Issues { get; set; }
        internal bool IsValid { get { return Errors.Count == 0 && Medicines.Count > 0; } }
    }

    internal static class MedicineCatalogWorkbook
    {
        /// <summary>
        /// Builds an empty table whose Arabic headers each normalize in HeaderKey to one required
        /// key, so a filled-in template passes the column checks in Parse.
        /// </summary>
        internal static DataTable CreateTemplate()
        {
            var table = new DataTable("الأصناف");
            foreach (string name in new[] { "اسم الدواء", "الباركود", "سعر الشراء", "سعر البيع",
                "تاريخ الإنتاج", "تاريخ الانتهاء", "الشركة المصنعة" }) table.Columns.Add(name);
            // Lists column indexes 0, 1, 4, 5 and 6 (name, barcode, both dates and company) under
            // ExcelTextColumns, leaving the two price columns out.
            table.ExtendedProperties["ExcelTextColumns"] = new[] { 0, 1, 4, 5, 6 };
            return table;
        }

        internal static MedicineCatalogWorkbookPreview Read(string path)
        {
            // Reading is handed to ExcelWorkbookReader; all validation happens in Parse.
            return Parse(ExcelWorkbookReader.Read(path));
        }

        internal static MedicineCatalogWorkbookPreview Parse(DataTable table)
        {
            if (table == null) throw new ArgumentNullException("table");
            var issues = new List<MedicineCatalogValidationIssue>();
            var medicines = new List<MedicineRecord>();
            // Counts every DataRow, blank ones included, so a sheet with 2,001 rows still fails
            // even if some of them are empty. An empty table fails here too.
            if (table.Rows.Count == 0 || table.Rows.Count > 2000)
                issues.Add(new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.RowCount });
            // Maps each normalized key to the first column index that produced it. Headers that
            // HeaderKey does not know give an empty key and are ignored.
            var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < table.Columns.Count; index++)
            {
                string key = HeaderKey(table.Columns[index].ColumnName);
                if (key.Length == 0) continue;
                // A later header that normalizes to an existing key, such as "Bar code" after
                // "Barcode", is reported with its own original text and is not indexed.
                if (columns.ContainsKey(key)) issues.Add(new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.DuplicateColumn, Detail = table.Columns[index].ColumnName });
                else columns.Add(key, index);
            }
            foreach (string key in new[] { "name", "barcode", "buy", "sell", "production", "expiry", "company" })
                if (!columns.ContainsKey(key))
                    issues.Add(new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.MissingColumn, Detail = key });
            // Any file-level issue returns here with no records, so row checks never run against a
            // missing or ambiguous column.
            if (issues.Count > 0) return Result(table, medicines, issues);

            // Case-insensitive sets of names and barcodes already accepted, used to reject repeats
            // within this file.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var barcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < table.Rows.Count; index++)
            {
                DataRow row = table.Rows[index];
                // Rows whose every cell is blank are skipped without an issue.
                if (row.ItemArray.All(value => string.IsNullOrWhiteSpace(Convert.ToString(value)))) continue;
                // The reported number is the index plus two: the first DataRow (index 0) is
                // reported as row 2.
                int number = index + 2;
                string name = Cell(row, columns, "name"), barcode = Cell(row, columns, "barcode"), company = Cell(row, columns, "company");
                // Checks run in a fixed order, and each failure adds one issue and moves to the
                // next row. A row therefore reports only the first rule it breaks.
                if (name.Length == 0 || name.Length > 200 || barcode.Length == 0 || barcode.Length > 100 ||
                    company.Length == 0 || company.Length > 200)
                { issues.Add(new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.RequiredFields, RowNumber = number }); continue; }
                int buy, sell;
                // Only whole numbers parse. "12.5" fails TryParse, and "-5" parses but fails the
                // positivity test; both give PositivePrices.
                if (!int.TryParse(Cell(row, columns, "buy"), NumberStyles.Integer, CultureInfo.InvariantCulture, out buy) ||
                    !int.TryParse(Cell(row, columns, "sell"), NumberStyles.Integer, CultureInfo.InvariantCulture, out sell) ||
                    buy <= 0 || sell <= 0) { issues.Add(new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.PositivePrices, RowNumber = number }); continue; }
                DateTime production, expiry;
                // Expiry must be strictly after production, so equal dates count as invalid. The
                // year floor is tested afterwards, so a row with bad dates never reports
                // ProductionDateBefore1900.
                if (!TryDate(Cell(row, columns, "production"), out production) || !TryDate(Cell(row, columns, "expiry"), out expiry) ||
                    expiry <= production) { issues.Add(new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.InvalidDates, RowNumber = number }); continue; }
                if (production.Year < 1900) { issues.Add(new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.ProductionDateBefore1900, RowNumber = number }); continue; }
                // Quantity is an optional column. A blank cell or the exact text "0" passes, while
                // "00" or "0.0" is rejected because the comparison is on text.
                if (columns.ContainsKey("quantity") && Cell(row, columns, "quantity") != string.Empty &&
                    Cell(row, columns, "quantity") != "0")
                { issues.Add(new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.NonzeroQuantity, RowNumber = number }); continue; }
                // Short-circuiting stops a repeated name before its barcode is recorded. A new
                // name is still recorded when its barcode then proves a repeat, so a later row
                // reusing that name is also rejected.
                if (!names.Add(name) || !barcodes.Add(barcode))
                { issues.Add(new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.DuplicateMedicine, RowNumber = number }); continue; }
                // Accepted records always carry zero quantity; stock is never taken from the file.
                medicines.Add(new MedicineRecord
                {
                    MedName = name, Barcode = barcode, BuyingPrice = buy, SellingPrice = sell,
                    Quantity = 0, ProductionDate = production, ExpiryDate = expiry, CompanyName = company
                });
            }
            // NoRows is added only when nothing was accepted and nothing was reported. By this
            // point the table has rows, so that means every row was blank.
            if (medicines.Count == 0 && issues.Count == 0)
                issues.Add(new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.NoRows });
            return Result(table, medicines, issues);
        }

        private static MedicineCatalogWorkbookPreview Result(DataTable table, IReadOnlyList<MedicineRecord> medicines,
            IReadOnlyList<MedicineCatalogValidationIssue> issues)
        {
            // Errors are always formatted with english set to false; Issues keeps the codes so
            // they can be formatted in English as well.
            return new MedicineCatalogWorkbookPreview { Table = table, Medicines = medicines, Issues = issues,
                Errors = issues.Select(issue => issue.Format(false)).ToArray() };
        }

        private static string Cell(DataRow row, IDictionary<string, int> columns, string key)
        {
            // A key without a mapped column gives an empty string. Values are trimmed, so a cell
            // of spaces counts as empty.
            return !columns.ContainsKey(key) ? string.Empty : (Convert.ToString(row[columns[key]]) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Tries text dates in three exact invariant-culture formats first. Failing that, it reads
        /// a plain number as an OLE Automation date serial and keeps only the date part.
        /// </summary>
        private static bool TryDate(string value, out DateTime date)
        {
            if (DateTime.TryParseExact(value, new[] { "yyyy-MM-dd", "yyyy/MM/dd", "yyyy-MM-dd HH:mm:ss" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return true;
            double serial;
            // Numbers outside 30000 to 2958465 are rejected instead of converted.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) &&
                serial >= 30000 && serial <= 2958465) { date = DateTime.FromOADate(serial).Date; return true; }
            date = default(DateTime); return false;
        }

        private static string HeaderKey(string value)
        {
            // Header text is trimmed, stripped of spaces and lower-cased before matching. For
            // example, "Medicine Name" becomes "medicinename" and "اسم الدواء" becomes
            // "اسمالدواء".
            switch ((value ?? string.Empty).Trim().Replace(" ", string.Empty).ToLowerInvariant())
            {
                case "اسمالدواء": case "الصنف": case "medicinename": case "medname": return "name";
                case "barcode": case "الباركود": return "barcode";
                case "سعرالشراء": case "buyprice": return "buy";
                case "sellprice": case "سعرالبيع": return "sell";
                case "تاريخالإنتاج": case "proddate": case "productiondate": return "production";
                case "expdate": case "تاريخالانتهاء": case "expirydate": return "expiry";
                case "company": case "الشركةالمصنعة": case "الشركة": case "companyname": return "company";
                // Quantity is recognized so Parse can reject non-zero stock, but it is not in the
                // required list.
                case "الرصيدالحالي": case "quantity": case "الكمية": return "quantity";
                default: return string.Empty;
            }
        }
    }
}
