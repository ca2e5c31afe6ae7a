/*
 * Reads company or medicine rows from a CSV file or a spreadsheet, validates them into a preview,
 * and inserts them into a test database. Preview and PreviewExcel both reduce their input to a
 * list of string arrays whose first entry is the header. PreviewRecords then maps the headers to
 * fixed keys, copies each row into a DataTable and collects one issue per bad row instead of
 * stopping. Import accepts only a valid preview, checks permission and that the target is a test
 * database named with _qa, then inserts the rows in one serializable transaction. It counts the
 * rows skipped because they already exist. Issues keep their Arabic template and arguments so they
 * can be rendered later in either language.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace telvitia
{
    /// <summary>
    /// Deferred message: holds a template and its arguments until Display picks the language.
    /// </summary>
    internal sealed class QaCsvImportIssue
    {
        private readonly string template;
        private readonly object[] values;

        internal QaCsvImportIssue(string template, params object[] values)
        {
            this.template = template;
            this.values = values;
        }

        internal string Display(bool english)
        {
            // Arguments that are themselves issues are rendered first in the same language, which
            // lets a row message wrap a field message.
            object[] resolved = values.Select(value => value is QaCsvImportIssue ? ((QaCsvImportIssue)value).Display(english) : value).ToArray();
            return UiLanguageCatalog.Format(english, template, resolved);
        }
    }

    internal sealed class QaCsvImportPreview
    {
        private readonly List<QaCsvImportIssue> issues;

        internal QaCsvImportPreview(DataTable rows, List<QaCsvImportIssue> issues)
        {
            Rows = rows;
            this.issues = issues;
            // Errors is rendered once, with english set to false, when the preview is built;
            // DisplayErrors renders again on each call for the chosen language.
            Errors = issues.Select(issue => issue.Display(false)).ToList();
        }

        internal DataTable Rows { get; private set; }
        internal List<string> Errors { get; private set; }
        internal string[] DisplayErrors(bool english) { return issues.Select(issue => issue.Display(english)).ToArray(); }
        /// <summary>
        /// Requires at least one row as well as no errors, because PreviewRecords stops early with
        /// an empty table when the file or header is bad.
        /// </summary>
        internal bool IsValid { get { return Errors.Count == 0 && Rows.Rows.Count > 0; } }
    }

    internal sealed class QaCsvImportResult
    {
        internal QaCsvImportResult(int imported, int skipped) { Imported=imported; Skipped=skipped; }
        internal int Imported { get; private set; }
        internal int Skipped { get; private set; }
    }

    internal static class QaCsvImportService
    {
        internal static QaCsvImportPreview Preview(QaCsvImportKind kind, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("ملف CSV غير موجود.", path);
            return PreviewRecords(kind, ReadCsv(path));
        }

        internal static QaCsvImportPreview PreviewExcel(QaCsvImportKind kind, string path)
        {
            DataTable workbook = ExcelWorkbookReader.Read(path);
            // Column names become record 0, acting as the header. Each cell goes through
            // Convert.ToString, so DBNull cells become empty strings.
            var records = new List<string[]> { workbook.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToArray() };
            records.AddRange(workbook.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(Convert.ToString).ToArray()));
            return PreviewRecords(kind, records);
        }

        internal static QaCsvImportPreview PreviewRecords(QaCsvImportKind kind, List<string[]> records)
        {
            var issues = new List<QaCsvImportIssue>();
            var table = CreateTable(kind);
            if (records.Count == 0) issues.Add(new QaCsvImportIssue("الملف فارغ."));
            // 2001 allows one header record plus 2,000 data records. Blank records count toward
            // this limit even though they are skipped later.
            if (records.Count > 2001) issues.Add(new QaCsvImportIssue("ملف الاستيراد يتجاوز 2,000 صف بيانات؛ قسمه إلى دفعات أصغر."));
            if (issues.Count > 0) return new QaCsvImportPreview(table, issues);
            // Header names are normalised to keys, and every missing required key is reported
            // before any data row is read.
            var map = BuildIndexes(records[0]);
            foreach (var required in kind == QaCsvImportKind.Companies
                ? new[] { "id", "name", "phone", "address" }
                : new[] { "name", "barcode", "buyprice", "sellprice", "quantity", "productiondate", "expirydate", "company" })
                if (!map.ContainsKey(required)) issues.Add(new QaCsvImportIssue("العمود المطلوب مفقود: {0}", new QaCsvImportIssue(DisplayName(required))));
            if (issues.Count > 0) return new QaCsvImportPreview(table, issues);
            // Identifiers are compared with the current culture ignoring case, while barcodes use
            // ordinal ignore-case.
            var uniqueIdentifiers = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            var uniqueBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int row = 1; row < records.Count; row++)
            {
                string[] values = records[row];
                // Records that are entirely blank are skipped without an issue and never reach the
                // table.
                if (values.All(value => string.IsNullOrWhiteSpace(value))) continue;
                var item = table.NewRow();
                foreach (DataColumn column in table.Columns) item[column.ColumnName] = Read(values, map, column.ColumnName);
                string identifier = kind == QaCsvImportKind.Companies ? Convert.ToString(item["id"]).Trim() : Convert.ToString(item["name"]).Trim();
                var issue = ValidateRow(kind, item, identifier, uniqueIdentifiers);
                // The barcode duplicate check runs only when ValidateRow found nothing, so each
                // row reports at most one issue.
                if (issue == null && kind == QaCsvImportKind.Medicines && !uniqueBarcodes.Add(Convert.ToString(item["barcode"]).Trim())) issue = new QaCsvImportIssue("يوجد باركود مكرر داخل الملف: {0}", Convert.ToString(item["barcode"]).Trim());
                // row + 1 numbers records with the header as 1, so records[1] is reported as 2. A
                // quoted field spanning several physical lines still counts as one record.
                if (issue != null) issues.Add(new QaCsvImportIssue("السطر {0}: {1}", (row + 1).ToString(CultureInfo.InvariantCulture), issue));
                // Rows with issues are still added, so the preview shows every non-blank record;
                // IsValid fails them through Errors instead.
                table.Rows.Add(item);
            }
            if (table.Rows.Count == 0) issues.Add(new QaCsvImportIssue("لا توجد صفوف بيانات بعد العنوان."));
            return new QaCsvImportPreview(table, issues);
        }

        /// <summary>
        /// Same test database check that Import enforces, so a caller can disable importing before
        /// anything is attempted.
        /// </summary>
        internal static bool CanImportIntoCurrentDatabase()
        {
            DatabaseConnectionProfile profile = Database.GetConnectionProfile();
            return profile.IsTestEnvironment &&
                profile.DatabaseName.EndsWith("_qa", StringComparison.OrdinalIgnoreCase);
        }

        internal static QaCsvImportResult Import(QaCsvImportKind kind, QaCsvImportPreview preview)
        {
            if (preview == null || !preview.IsValid) throw new InvalidOperationException("اعرض ملفاً صحيحاً قبل الاستيراد.");
            // Checks run in order: preview validity, permission, then the target database. All of
            // them happen before a connection is opened, so a refusal changes nothing.
            if (!PermissionService.CanOpen(AppPermission.Settings)) throw new UnauthorizedAccessException("اعتماد الاستيراد متاح للمدير فقط.");
            DatabaseConnectionProfile profile = Database.GetConnectionProfile();
            if (!profile.IsTestEnvironment || !profile.DatabaseName.EndsWith("_qa", StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("الاستيراد مسموح فقط إلى قاعدة اختبار اسمها ينتهي بـ _qa. لم تُعدّل أي بيانات.");
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                // Serializable isolation, together with the UPDLOCK, HOLDLOCK hints in the insert
                // statements, keeps each existence check and its insert together until commit.
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // Runs before any row is written, so an exception from the policy rolls
                        // back with nothing inserted.
                        if (kind == QaCsvImportKind.Medicines)
                            CommercialInventoryOperationPolicy.EnsureLegacyAggregateOperationAllowed(
                                CommercialSchemaInstaller.IsFullCommercialModeRequested(connection, transaction));
                        int imported = 0, skipped = 0;
                        foreach (DataRow row in preview.Rows.Rows)
                        {
                            // A true result means the row was inserted and false means an existing
                            // key was skipped. An exception on any row rolls back every earlier
                            // insert.
                            if (kind == QaCsvImportKind.Companies ? InsertCompany(connection, transaction, row) : InsertMedicine(connection, transaction, row)) imported++;
                            else skipped++;
                        }
                        transaction.Commit();
                        Database.WriteAudit("QaCsvImport", kind.ToString(), "QA CSV import. Imported=" + imported + "; SkippedDuplicates=" + skipped + ".");
                        return new QaCsvImportResult(imported, skipped);
                    }
                    catch { transaction.Rollback(); throw; }
                }
            }
        }

        /// <summary>
        /// Returns false without writing when CompId already exists. The parameter sizes match the
        /// length limits ValidateRow enforces.
        /// </summary>
        private static bool InsertCompany(SqlConnection connection, SqlTransaction transaction, DataRow row)
        {
            const string sql = "\r\nIF EXISTS (SELECT 1 FROM dbo.CompanyTb1 WITH (UPDLOCK, HOLDLOCK) WHERE CompId = @Id) SELECT CAST(0 AS bit);\r\nELSE BEGIN INSERT INTO dbo.CompanyTb1 (CompId, CompName, CompPhone, CompAddress) VALUES (@Id, @Name, @Phone, @Address); SELECT CAST(1 AS bit); END";
            using (var command = new SqlCommand(sql, connection, transaction)) { command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = Convert.ToString(row["id"]).Trim(); command.Parameters.Add("@Name", SqlDbType.NVarChar, 200).Value = Convert.ToString(row["name"]).Trim(); command.Parameters.Add("@Phone", SqlDbType.NVarChar, 50).Value = Convert.ToString(row["phone"]).Trim(); command.Parameters.Add("@Address", SqlDbType.NVarChar, 300).Value = Convert.ToString(row["address"]).Trim(); return Convert.ToBoolean(command.ExecuteScalar()); }
        }

        /// <summary>
        /// The named company must already exist, otherwise the whole import throws and rolls back.
        /// A medicine is skipped as a duplicate when its name matches, or when its non-empty
        /// barcode matches.
        /// </summary>
        private static bool InsertMedicine(SqlConnection connection, SqlTransaction transaction, DataRow row)
        {
            using (var exists = new SqlCommand("SELECT COUNT(1) FROM dbo.CompanyTb1 WHERE CompName = @Company", connection, transaction)) { exists.Parameters.Add("@Company", SqlDbType.NVarChar, 200).Value = Convert.ToString(row["company"]).Trim(); if (Convert.ToInt32(exists.ExecuteScalar()) == 0) throw new InvalidOperationException("الشركة غير موجودة للأدوية المستوردة: " + Convert.ToString(row["company"]).Trim()); }
            const string sql = "\r\nIF EXISTS (SELECT 1 FROM dbo.MedicineTb1 WITH (UPDLOCK, HOLDLOCK) WHERE MedName = @Name OR (@Barcode <> N'' AND Barcode = @Barcode)) SELECT CAST(0 AS bit);\r\nELSE BEGIN INSERT INTO dbo.MedicineTb1 (MedName, Barcode, Bprice, Sprice, MedQty, ProdDate, ExpDate, CompName) VALUES (@Name, @Barcode, @BuyPrice, @SellPrice, @Quantity, @ProductionDate, @ExpiryDate, @Company); SELECT CAST(1 AS bit); END";
            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@Name", SqlDbType.NVarChar, 200).Value = Convert.ToString(row["name"]).Trim();
                command.Parameters.Add("@Barcode", SqlDbType.NVarChar, 100).Value = Convert.ToString(row["barcode"]).Trim();
                // Prices and quantity are parsed again from text; ValidateRow already checked them
                // with the same invariant culture for a valid preview.
                command.Parameters.Add("@BuyPrice", SqlDbType.Int).Value = int.Parse(Convert.ToString(row["buyprice"]), CultureInfo.InvariantCulture);
                command.Parameters.Add("@SellPrice", SqlDbType.Int).Value = int.Parse(Convert.ToString(row["sellprice"]), CultureInfo.InvariantCulture);
                command.Parameters.Add("@Quantity", SqlDbType.Int).Value = int.Parse(Convert.ToString(row["quantity"]), CultureInfo.InvariantCulture);
                DateTime production, expiry;
                if (!TryParseImportDate(Convert.ToString(row["productiondate"]), out production) || !TryParseImportDate(Convert.ToString(row["expirydate"]), out expiry)) throw new FormatException("تواريخ ملف CSV يجب أن تكون بصيغة yyyy-MM-dd أو yyyy/MM/dd.");
                command.Parameters.Add("@ProductionDate", SqlDbType.DateTime).Value = production;
                command.Parameters.Add("@ExpiryDate", SqlDbType.DateTime).Value = expiry;
                command.Parameters.Add("@Company", SqlDbType.NVarChar, 200).Value = Convert.ToString(row["company"]).Trim();
                return Convert.ToBoolean(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns the first failing check, or null. The identifier is added to the set before the
        /// field checks, so a later row with the same identifier is reported as a duplicate even if
        /// this row failed.
        /// </summary>
        private static QaCsvImportIssue ValidateRow(QaCsvImportKind kind, DataRow row, string identifier, HashSet<string> unique)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return new QaCsvImportIssue("معرّف الصف مطلوب.");
            if (!unique.Add(identifier)) return new QaCsvImportIssue("يوجد تكرار داخل الملف: {0}", identifier);
            if (kind == QaCsvImportKind.Companies)
            {
                if (Convert.ToString(row["name"]).Trim().Length == 0 || Convert.ToString(row["phone"]).Trim().Length == 0 || Convert.ToString(row["address"]).Trim().Length == 0) return new QaCsvImportIssue("كل حقول الشركة مطلوبة.");
                if (identifier.Length > 50 || Convert.ToString(row["name"]).Trim().Length > 200 || Convert.ToString(row["phone"]).Trim().Length > 50 || Convert.ToString(row["address"]).Trim().Length > 300) return new QaCsvImportIssue("أحد حقول الشركة يتجاوز الطول المسموح.");
                return null;
            }
            int amount;
            if (Convert.ToString(row["barcode"]).Trim().Length == 0 || Convert.ToString(row["company"]).Trim().Length == 0) return new QaCsvImportIssue("الباركود والشركة مطلوبان.");
            if (identifier.Length > 200 || Convert.ToString(row["barcode"]).Trim().Length > 100 || Convert.ToString(row["company"]).Trim().Length > 200) return new QaCsvImportIssue("أحد حقول الدواء يتجاوز الطول المسموح.");
            // Prices must be above zero and quantity zero or more, so "0" is rejected as a price
            // but accepted as a quantity. NumberStyles.Integer rejects thousands separators, so
            // "1,000" fails.
            if (!int.TryParse(Convert.ToString(row["buyprice"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) || amount <= 0) return new QaCsvImportIssue("سعر الشراء يجب أن يكون موجباً.");
            if (!int.TryParse(Convert.ToString(row["sellprice"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) || amount <= 0) return new QaCsvImportIssue("سعر البيع يجب أن يكون موجباً.");
            if (!int.TryParse(Convert.ToString(row["quantity"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) || amount < 0) return new QaCsvImportIssue("الكمية يجب أن تكون صفراً أو أكثر.");
            DateTime productionDate, expiryDate;
            // Only the date parts are compared, so production and expiry on the same day pass.
            if (!TryParseImportDate(Convert.ToString(row["productiondate"]), out productionDate) || !TryParseImportDate(Convert.ToString(row["expirydate"]), out expiryDate) || productionDate.Date > expiryDate.Date) return new QaCsvImportIssue("تواريخ الإنتاج والانتهاء غير صالحة. استخدم yyyy-MM-dd أو yyyy/MM/dd.");
            return null;
        }

        /// <summary>
        /// Accepts only a four-digit year followed by month and day, separated by hyphens or
        /// slashes. Day-first or month-first text fails.
        /// </summary>
        private static bool TryParseImportDate(string value, out DateTime date)
        {
            return DateTime.TryParseExact((value ?? string.Empty).Trim(),
                new[] { "yyyy-MM-dd", "yyyy/MM/dd" }, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out date);
        }

        /// <summary>
        /// The column names are the fixed keys used by Read, ValidateRow and the insert methods.
        /// </summary>
        private static DataTable CreateTable(QaCsvImportKind kind)
        {
            var table = new DataTable();
            foreach (string name in kind == QaCsvImportKind.Companies ? new[] { "id", "name", "phone", "address" } : new[] { "name", "barcode", "buyprice", "sellprice", "quantity", "productiondate", "expirydate", "company" }) table.Columns.Add(name);
            return table;
        }

        private static Dictionary<string, int> BuildIndexes(string[] header)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The first header that normalises to a key wins, and later duplicates are ignored.
            // Unknown headers normalise to an empty string and are dropped.
            for (int i = 0; i < header.Length; i++) { var key = NormalizeHeader(header[i]); if (!string.IsNullOrWhiteSpace(key) && !result.ContainsKey(key)) result.Add(key, i); }
            return result;
        }

        private static string NormalizeHeader(string value)
        {
            // Spaces are removed and the text lower-cased, so "Buy Price" becomes "buyprice" and
            // "Prod Date" becomes "proddate".
            string v = (value ?? string.Empty).Trim().Replace(" ", string.Empty).ToLowerInvariant();
            if (v == "id" || v == "companyid" || v == "رقمالشركة") return "id";
            // Company and medicine names share the name key; which one it means depends on the
            // import kind.
            if (v == "name" || v == "companyname" || v == "medicine" || v == "medicinename" || v == "اسمالشركة" || v == "اسمالدواء") return "name";
            if (v == "phone" || v == "الهاتف") return "phone";
            if (v == "address" || v == "العنوان") return "address";
            if (v == "barcode" || v == "الباركود") return "barcode";
            if (v == "buyprice" || v == "purchaseprice" || v == "سعرالشراء") return "buyprice";
            if (v == "sellprice" || v == "saleprice" || v == "سعرالبيع") return "sellprice";
            if (v == "quantity" || v == "الكمية") return "quantity";
            if (v == "productiondate" || v == "prodDate".ToLowerInvariant() || v == "تاريخالإنتاج") return "productiondate";
            if (v == "expirydate" || v == "expdate" || v == "تاريخالانتهاء") return "expirydate";
            if (v == "company" || v == "الشركة") return "company";
            return string.Empty;
        }

        private static string DisplayName(string key)
        {
            // Any key not listed, including "company", falls to the default label.
            switch (key) { case "id": return "رقم الشركة"; case "name": return "الاسم"; case "phone": return "الهاتف"; case "address": return "العنوان"; case "barcode": return "الباركود"; case "buyprice": return "سعر الشراء"; case "sellprice": return "سعر البيع"; case "quantity": return "الكمية"; case "productiondate": return "تاريخ الإنتاج"; case "expirydate": return "تاريخ الانتهاء"; default: return "الشركة"; }
        }

        private static string Read(string[] values, Dictionary<string, int> indexes, string key)
        {
            // A missing key or a record shorter than the header yields an empty string instead of
            // an index error; values are trimmed.
            int index; if (!indexes.TryGetValue(key, out index) || index >= values.Length) return string.Empty; return (values[index] ?? string.Empty).Trim();
        }

        private static List<string[]> ReadCsv(string path)
        {
            var records = new List<string[]>();
            // The true argument lets the reader detect the encoding from a byte order mark when
            // one is present.
            using (var stream = new StreamReader(path, true))
            {
                string line; var buffer = new StringBuilder();
                while ((line = stream.ReadLine()) != null)
                {
                    // RFC4180-style records may span physical lines inside a quoted
                    // field. Keep one carriage boundary so data never shifts columns.
                    if (buffer.Length > 0) buffer.AppendLine();
                    buffer.Append(line);
                    // Physical lines are joined until every quote is closed, so a quoted newline
                    // stays inside one field.
                    if (!IsCompleteCsvRecord(buffer.ToString())) continue;
                    records.Add(ParseCsvLine(buffer.ToString()));
                    buffer.Clear();
                }
                // Text left in the buffer at end of file means a quote was opened and never
                // closed.
                if (buffer.Length > 0) throw new FormatException("يوجد حقل محاط بعلامات اقتباس غير مكتمل في ملف CSV.");
            }
            return records;
        }

        /// <summary>
        /// Tracks quote state across the text; inside a quoted field a doubled quote is an escaped
        /// character and does not close it. For "a""b" the first quote opens, the pair is skipped
        /// and the last quote closes, so the record is complete.
        /// </summary>
        private static bool IsCompleteCsvRecord(string record)
        {
            bool quoted = false;
            for (int i = 0; i < (record ?? string.Empty).Length; i++)
            {
                if (record[i] != '"') continue;
                if (quoted && i + 1 < record.Length && record[i + 1] == '"') { i++; continue; }
                quoted = !quoted;
            }
            return !quoted;
        }

        /// <summary>
        /// Splits on commas outside quotes and drops the enclosing quotes. A doubled quote inside a
        /// quoted field becomes one quote. Spaces are kept here and trimmed later by Read.
        /// </summary>
        private static string[] ParseCsvLine(string line)
        {
            var values = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < (line ?? string.Empty).Length; i++)
            {
                char c = line[i];
                if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted) { values.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            // The final field is always added, so "a,b," gives three values with the last empty,
            // and an empty line gives one empty value that PreviewRecords later skips as blank.
            values.Add(current.ToString()); return values.ToArray();
        }
    }
}
