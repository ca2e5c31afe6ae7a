/*
 * Exports approved operational data sets to single-sheet .xlsx files, and reads the first sheet of
 * an .xlsx back into a string-typed DataTable. An export first validates the request and
 * normalizes the search text into a filter. It then loads a DataTable from the report catalog or
 * from the cash box repository, and hands it to the workbook writer under a sheet name chosen by
 * source key. The guarded path captures the session once in ExportContext and re-checks it through
 * the commit gate before loading, before writing and through the lease factory given to the
 * writer; the QA path skips session capture and instead requires a database whose name ends in
 * _qa. SessionPublicationGuard keeps the same kind of snapshot with caller-supplied predicates,
 * and the reader parses the zip package under size, row, column and cell checks.
 */
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;

namespace telvitia
{
    internal static class ExcelDataExportService
    {
        /// <summary>
        /// Ordinal whitelist of the source keys the export accepts; GetSources and ValidateRequest
        /// both filter through it, so a key must be listed here before GetSheetName's mapping can
        /// be reached.
        /// </summary>
        private static readonly string[] ApprovedSourceKeys = new[]
        {
            "Medicines",
            "SalesLines",
            "LegacySalesLines",
            "PurchaseLines",
            "InventoryMovements",
            "JournalLines",
            "CashLedger",
            "CashBoxes"
        };

/// <summary>
/// Immutable user and role context captured for a multi-call export. Each load
/// and write step re-checks it through a commit gate lease.
/// </summary>
internal sealed class ExportContext
{
    /// <summary>
    /// Session values captured once in the constructor; IsCurrent compares each with the live
    /// session, so a change of user, role, employee, connection string or revision makes the
    /// context stale.
    /// </summary>
    private readonly string connection, user, role, employee;
    private readonly long revision;

    internal ExportContext()
    {
        // The snapshot is read inside a gate commit conditioned on the Settings permission, the
        // same gate the later checks go through.
        using (SessionCommitGate.Commit(() => PermissionService.CanOpen(AppPermission.Settings)))
        {
            connection = Database.ConnectionString;
            user = SessionContext.CurrentUser;
            role = SessionContext.CurrentRole;
            employee = SessionContext.CurrentEmployeeId;
            revision = SessionContext.CurrentSessionRevision;
        }
    }

    /// <summary>
    /// True only while the user is still authenticated, every captured value still matches and the
    /// Settings permission still holds; a re-login that bumps the session revision makes it false
    /// even for the same user name.
    /// </summary>
    internal bool IsCurrent()
    {
        return SessionContext.IsAuthenticated
            && revision == SessionContext.CurrentSessionRevision
            && connection == Database.ConnectionString
            && user == SessionContext.CurrentUser
            && role == SessionContext.CurrentRole
            && employee == SessionContext.CurrentEmployeeId
            && PermissionService.CanOpen(AppPermission.Settings);
    }

    /// <summary>
    /// Returns a gate commit conditioned on IsCurrent; the export uses it both as a one-off check
    /// and as the lease factory handed to the workbook writer.
    /// </summary>
    internal IDisposable Lease()
    {
        return SessionCommitGate.Commit(IsCurrent);
    }

    /// <summary>
    /// The database connection string captured for the whole export.
    /// </summary>
    internal string Connection { get { return connection; } }

    /// <summary>
    /// The authenticated user and role captured with the same context.
    /// </summary>
    internal PharmacyManagement.Application.OperationActor Actor
    {
        // Builds a new actor on each read from the captured user and role; the employee id is not
        // part of it.
        get { return new PharmacyManagement.Application.OperationActor { UserName = user, UserRole = role }; }
    }
}

        internal static IReadOnlyList<OperationalReportSource> GetSources()
        {
            // Keeps catalog sources whose keys are whitelisted, in catalog order, and appends a
            // cash box entry built here, because cash boxes are loaded through the cash box
            // service rather than the catalog.
            return OperationalReportCatalog.GetSources()
                .Where(item => ApprovedSourceKeys.Contains(item.Key, StringComparer.Ordinal))
                .Concat(new[] { new OperationalReportSource("CashBoxes", "تعريفات صناديق النقد", false) })
                .ToArray();
        }

        internal static string GetSheetName(string sourceKey)
        {
            // Unknown keys throw, so a write cannot proceed for a source with no sheet name.
            switch (sourceKey)
            {
                case "Medicines": return "الأدوية والأرصدة الحالية";
                case "SalesLines": return "سطور فواتير البيع";
                case "LegacySalesLines": return "سطور البيع القديمة (دون تاريخ محفوظ)";
                case "PurchaseLines": return "سطور فواتير المشتريات";
                case "InventoryMovements": return "حركات المخزون";
                case "JournalLines": return "سطور القيود المحاسبية";
                case "CashLedger": return "حركات النقد المشترك";
                case "CashBoxes": return "تعريفات صناديق النقد";
                default: throw new InvalidOperationException("نوع بيانات التصدير غير معتمد.");
            }
        }

        internal static int Export(ExportContext context, string sourceKey, DateTime fromDate, DateTime toDate,
            string searchText, string target)
        {
            // The null check must come first because the lease below is taken from the context.
            if (context == null) throw new ArgumentNullException("context");
            // Takes a lease and releases it at once, so the gate's IsCurrent check runs before
            // validation and before any database work.
            using (context.Lease()) { }
            ValidateRequest(sourceKey, fromDate, toDate, target, searchText);
            string filter = ReportSearchCriteria.Normalize(searchText);
            // Cash boxes go through CashBoxService with a repository on the captured connection
            // string and an authorization predicate that ignores the actor and defers to
            // context.IsCurrent; other keys load from the catalog with the date range and filter.
            return WriteGuardedSource(context, sourceKey, target,
                () => sourceKey == "CashBoxes"
                    ? CreateCashBoxTable(new CashBoxService(new SqlCashBoxRepository(
                        () => new SqlConnection(context.Connection)), actor => context.IsCurrent()).GetAll(context.Actor), filter)
                    : OperationalReportCatalog.Load(sourceKey, fromDate, toDate, filter));
        }

        // The context is checked before loading and again before writing; the
        // writer takes a fresh lease from the same context when it saves.
        internal static int WriteGuardedSource(ExportContext context, string sourceKey,
            string target, Func<DataTable> load)
        {
            // First lease, released at once, is the pre-load check; the load runs only after it.
            IDisposable lease = context.Lease();
            try { } finally { if (lease != null) lease.Dispose(); }
            using (DataTable table = load())
            {
                // Checked again after the load so a session change during loading is seen before
                // the file is written.
                lease = context.Lease();
                try { } finally { if (lease != null) lease.Dispose(); }
                // context.Lease is passed as a method group so the writer can take a fresh lease
                // when it saves; the table is disposed after the writer returns.
                return ExcelWorkbookWriter.WriteCompleteFile(
                    table, GetSheetName(sourceKey), target, context.Lease);
            }
        }

        internal static int ExportQaReadOnly(string serverName, string databaseName, string sourceKey,
            DateTime fromDate, DateTime toDate, string searchText, string target)
        {
            // The trimmed name must end in _qa, ignoring case: "Pharmacy_QA " passes, while
            // "Pharmacy" or a blank name throws before any other check.
            if (string.IsNullOrWhiteSpace(databaseName) || !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("تصدير QA المباشر مسموح فقط لقاعدة ينتهي اسمها بـ _qa.");
            // ValidateRequest still demands the Settings permission, so this path also needs it.
            ValidateRequest(sourceKey, fromDate, toDate, target, searchText);
            // The database name reported by schema validation must equal the trimmed request,
            // ignoring case, or the export stops before loading.
            var schema = Database.ValidateQaCoreSchemaReadOnly(serverName, databaseName);
            if (!string.Equals(schema.DatabaseName, databaseName.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("اتصال تصدير QA وصل إلى قاعدة مختلفة عن المطلوبة.");

            string filter = ReportSearchCriteria.Normalize(searchText);
            // No ExportContext is used here, so the write takes no session lease; cash boxes are
            // read straight from the repository on a connection string built for this server and
            // database.
            return WriteSource(sourceKey, target,
                () => sourceKey == "CashBoxes"
                    ? CreateCashBoxTable(new SqlCashBoxRepository(
                        () => new SqlConnection(Database.BuildSettingsConnectionString(serverName, databaseName, true))).GetAll(), filter)
                    : OperationalReportCatalog.LoadQaReadOnly(serverName, databaseName, sourceKey, fromDate, toDate, filter));
        }

        /// <summary>
        /// Loads, writes with no lease factory and disposes the table; used only by the QA path.
        /// </summary>
        private static int WriteSource(string sourceKey, string target, Func<DataTable> load)
        {
            using (DataTable table = load())
            {
                return ExcelWorkbookWriter.WriteCompleteFile(table, GetSheetName(sourceKey), target);
            }
        }

        /// <summary>
        /// Filter must be non-null; an empty filter keeps every box, otherwise a box is kept when
        /// its code, name or employee id contains the filter ignoring case, with null fields
        /// treated as empty.
        /// </summary>
        private static DataTable CreateCashBoxTable(IReadOnlyList<CashBoxRecord> boxes, string filter)
        {
            return CashBoxWorkbook.CreateExport(boxes.Where(box => filter.Length == 0
                || (box.Code ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || (box.Name ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || (box.EmployeeId ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToArray());
        }

        /// <summary>
        /// Checks run in this order: Settings permission, whitelisted key, catalog date range, then
        /// an .xlsx target by extension only, so a user without permission gets the permission
        /// error whatever else is wrong.
        /// </summary>
        internal static void ValidateRequest(string sourceKey, DateTime fromDate, DateTime toDate, string target, string searchText = null)
        {
            if (!PermissionService.CanOpen(AppPermission.Settings))
                throw new UnauthorizedAccessException("تصدير الإعدادات متاح للمدير فقط.");
            if (!ApprovedSourceKeys.Contains(sourceKey, StringComparer.Ordinal))
                throw new InvalidOperationException("نوع البيانات خارج نطاق التصدير المعتمد.");
            if (!OperationalReportCatalog.IsValidDateRange(fromDate, toDate))
                throw new InvalidOperationException("فترة التصدير غير صحيحة.");
            if (string.IsNullOrWhiteSpace(target) || !string.Equals(Path.GetExtension(target), ".xlsx", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("اختر مسار ملف Excel بامتداد xlsx.");
            // Result is discarded here; both export paths normalize the same text again to build
            // their filter.
            ReportSearchCriteria.Normalize(searchText);
        }
    }

    /// <summary>
    /// Same snapshot-and-compare scheme as ExportContext, but the permission test is a
    /// caller-supplied predicate that defaults to plain authentication, plus an optional extra
    /// predicate.
    /// </summary>
    internal sealed class SessionPublicationGuard
    {
        private readonly string connection, user, role, employee;
        private readonly long revision;
        private readonly Func<bool> access, context;

        internal SessionPublicationGuard(Func<bool> access = null, Func<bool> context = null)
        {
            this.access = access ?? (() => SessionContext.IsAuthenticated);
            this.context = context;
            // Captured under a commit conditioned on the access predicate alone, since there is no
            // snapshot yet for IsCurrent to compare.
            using (SessionCommitGate.Commit(this.access))
            {
                connection = Database.ConnectionString;
                user = SessionContext.CurrentUser;
                role = SessionContext.CurrentRole;
                employee = SessionContext.CurrentEmployeeId;
                revision = SessionContext.CurrentSessionRevision;
            }
        }

        /// <summary>
        /// A null context predicate counts as satisfied; both predicates are re-evaluated on every
        /// call.
        /// </summary>
        internal bool IsCurrent()
        {
            return SessionContext.IsAuthenticated
                && revision == SessionContext.CurrentSessionRevision
                && connection == Database.ConnectionString
                && user == SessionContext.CurrentUser
                && role == SessionContext.CurrentRole
                && employee == SessionContext.CurrentEmployeeId
                && access() && (context == null || context());
        }

        internal IDisposable Lease()
        {
            return SessionCommitGate.Commit(IsCurrent);
        }

        /// <summary>
        /// Exposes Lease as a Func&lt;IDisposable&gt;, the lease-factory shape that
        /// WriteCompleteFile takes in the export path.
        /// </summary>
        internal Func<IDisposable> PublicationLease
        {
            get { return Lease; }
        }
    }

    internal static class ExcelWorkbookReader
    {
        private const string Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// MaximumRows counts data rows; the header row is extra, so a sheet may hold 5,001 rows.
        /// </summary>
        private const int MaximumRows = 5000;
        private const int MaximumColumns = 64;
        /// <summary>
        /// Per-part limit on the uncompressed entry length, also used as the XML character cap in
        /// LoadPart.
        /// </summary>
        private const long MaximumPartBytes = 20L * 1024L * 1024L;

        internal static DataTable Read(string path)
        {
            // The file is capped at 10 MB on disk before opening; the stream overload applies only
            // the per-part limits.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("ملف Excel غير موجود.", path);
            FileInfo file = new FileInfo(path);
            if (file.Length > 10L * 1024L * 1024L)
                throw new InvalidOperationException("ملف Excel أكبر من الحد المسموح 10 MB.");
            using (FileStream stream = File.OpenRead(path))
            {
                return Read(stream);
            }
        }

        internal static DataTable Read(Stream input)
        {
            if (input == null || !input.CanRead) throw new ArgumentException("ملف Excel غير قابل للقراءة.", "input");
            // leaveOpen is true, so the caller owns the stream; the path overload closes it with
            // its using block.
            using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read, true))
            {
                XmlDocument workbook = LoadPart(archive, "xl/workbook.xml");
                XmlDocument relationships = LoadPart(archive, "xl/_rels/workbook.xml.rels");
                XmlNamespaceManager namespaces = new XmlNamespaceManager(workbook.NameTable);
                namespaces.AddNamespace("s", Spreadsheet);
                namespaces.AddNamespace("r", Relationships);
                // Only the first sheet listed in the workbook is read; its r:id is resolved
                // through the relationships part to find the worksheet file.
                XmlNode sheet = workbook.SelectSingleNode("/s:workbook/s:sheets/s:sheet[1]", namespaces);
                if (sheet == null) throw new InvalidOperationException("لا توجد ورقة بيانات في ملف Excel.");
                XmlAttribute relationId = sheet.Attributes["id", Relationships] as XmlAttribute;
                if (relationId == null) throw new InvalidOperationException("ارتباط ورقة Excel غير موجود.");
                string target = relationships.SelectNodes("//*[local-name()='Relationship']").Cast<XmlNode>()
                    .FirstOrDefault(node => node.Attributes["Id"]?.Value == relationId.Value)?.Attributes["Target"]?.Value;
                // Targets containing "..", a colon or a backslash are rejected, so the sheet path
                // cannot leave the package folders or name a scheme.
                if (string.IsNullOrWhiteSpace(target) || target.Contains("..") || target.Contains(":") || target.Contains("\\"))
                    throw new InvalidOperationException("مسار ورقة Excel غير صالح.");
                // Relative targets resolve under xl/, so worksheets/sheet1.xml becomes
                // xl/worksheets/sheet1.xml, while /xl/worksheets/sheet1.xml only loses its leading
                // slash.
                string sheetPath = target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : "xl/" + target;
                List<string> shared = ReadSharedStrings(archive);
                XmlDocument worksheet = LoadPart(archive, sheetPath);
                XmlNamespaceManager sheetNamespaces = new XmlNamespaceManager(worksheet.NameTable);
                sheetNamespaces.AddNamespace("s", Spreadsheet);
                XmlNodeList rows = worksheet.SelectNodes("/s:worksheet/s:sheetData/s:row", sheetNamespaces);
                if (rows == null || rows.Count == 0) throw new InvalidOperationException("ورقة Excel فارغة.");
                if (rows.Count > MaximumRows + 1) throw new InvalidOperationException("ورقة Excel تتجاوز 5,000 صف بيانات.");

                DataTable table = new DataTable();
                // The first row gives the column names; a gap before a later header cell yields an
                // empty name and fails the check below.
                string[] headers = ReadRow(rows[0], sheetNamespaces, shared);
                if (headers.Length == 0 || headers.Length > MaximumColumns)
                    throw new InvalidOperationException("عدد أعمدة Excel غير مدعوم.");
                for (int i = 0; i < headers.Length; i++)
                {
                    string name = headers[i].Trim();
                    if (name.Length == 0 || table.Columns.Contains(name))
                        throw new InvalidOperationException("عناوين أعمدة Excel يجب أن تكون فريدة وغير فارغة.");
                    table.Columns.Add(name, typeof(string));
                }

                // Data rows may be shorter than the header and leave their remaining columns
                // unset; wider rows throw and rows of only blank values are skipped.
                for (int rowIndex = 1; rowIndex < rows.Count; rowIndex++)
                {
                    string[] values = ReadRow(rows[rowIndex], sheetNamespaces, shared);
                    if (values.Length > headers.Length)
                        throw new InvalidOperationException("يوجد صف يتجاوز أعمدة العنوان في Excel.");
                    if (values.All(string.IsNullOrWhiteSpace)) continue;
                    DataRow row = table.NewRow();
                    for (int i = 0; i < values.Length; i++) row[i] = values[i];
                    table.Rows.Add(row);
                }
                return table;
            }
        }

        /// <summary>
        /// Builds a dense array indexed by column, padding skipped columns with empty strings, so
        /// its length is one past the right-most cell present.
        /// </summary>
        private static string[] ReadRow(XmlNode row, XmlNamespaceManager names, IList<string> shared)
        {
            List<string> values = new List<string>();
            HashSet<int> usedColumns = new HashSet<int>();
            foreach (XmlNode cell in row.SelectNodes("s:c", names))
            {
                if (cell.SelectSingleNode("s:f", names) != null)
                    throw new InvalidOperationException("ملفات الاستيراد التي تحتوي معادلات غير مدعومة. حوّل النتائج إلى قيم ثابتة.");
                // A cell without an r attribute gets an empty reference, which ColumnIndex
                // rejects.
                string reference = cell.Attributes["r"]?.Value ?? string.Empty;
                int index = ColumnIndex(reference);
                if (index < 0 || index >= MaximumColumns)
                    throw new InvalidOperationException("عنوان خلية Excel غير صالح أو يتجاوز 64 عمودًا.");
                if (!usedColumns.Add(index))
                    throw new InvalidOperationException("يتكرر عنوان خلية داخل صف Excel. صحح الملف قبل الاستيراد: " + reference);
                while (values.Count <= index) values.Add(string.Empty);
                string type = cell.Attributes["t"]?.Value;
                string raw = cell.SelectSingleNode("s:v", names)?.InnerText ?? string.Empty;
                if (type == "e")
                    throw new InvalidOperationException("تحتوي خلية Excel على خطأ. صحح الخلية قبل الاستيراد: " + reference);
                if (type == "b" && raw != "0" && raw != "1")
                    throw new InvalidOperationException("قيمة منطقية غير صالحة في خلية Excel: " + reference);
                if (type == "s")
                {
                    int sharedIndex;
                    // NumberStyles.None rejects signs, spaces and decimals, and the index must
                    // fall inside the loaded shared string list.
                    if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out sharedIndex) || sharedIndex < 0 || sharedIndex >= shared.Count)
                        throw new InvalidOperationException("مرجع النص المشترك في Excel غير صالح.");
                    raw = shared[sharedIndex];
                }
                else if (type == "inlineStr")
                {
                    // Inline strings join every t node under is, including rich-text runs.
                    raw = string.Concat(cell.SelectNodes("s:is//s:t", names).Cast<XmlNode>().Select(node => node.InnerText));
                }
                else if (type == "b") raw = raw == "1" ? "TRUE" : "FALSE";
                // Numbers and other types keep the raw v text; a cell with no v becomes an empty
                // string.
                values[index] = raw;
            }
            return values.ToArray();
        }

        /// <summary>
        /// Turns an A1 reference into a zero-based column index, or -1: for AB12, A gives 1 and B
        /// gives 1*26+2 = 28, row 12 is valid, so 27 is returned.
        /// </summary>
        private static int ColumnIndex(string reference)
        {
            int column = 0;
            int i = 0;
            for (; i < reference.Length; i++)
            {
                char ch = Char.ToUpperInvariant(reference[i]);
                if (ch < 'A' || ch > 'Z') break;
                column = column * 26 + (ch - 'A' + 1);
                // Stops as soon as the letters pass 64, e.g. BM = 2*26+13 = 65, which also keeps
                // long letter runs from overflowing.
                if (column > MaximumColumns) return -1;
            }
            // Rejects a reference with no letters, no row digits, or a row starting with 0, such
            // as A or A05.
            if (i == 0 || i == reference.Length || reference[i] == '0') return -1;
            int row = 0;
            for (; i < reference.Length; i++)
            {
                char ch = reference[i];
                if (ch < '0' || ch > '9') return -1;
                row = row * 10 + (ch - '0');
                // 1,048,576 is the largest row number an .xlsx sheet allows; a larger row, or row
                // zero, returns -1.
                if (row > 1048576) return -1;
            }
            return row > 0 ? column - 1 : -1;
        }

        private static List<string> ReadSharedStrings(ZipArchive archive)
        {
            ZipArchiveEntry entry = archive.GetEntry("xl/sharedStrings.xml");
            // Without a shared strings part the list is empty, so any s-type cell then fails the
            // index check.
            if (entry == null) return new List<string>();
            XmlDocument document = LoadPart(archive, entry.FullName);
            XmlNamespaceManager names = new XmlNamespaceManager(document.NameTable);
            names.AddNamespace("s", Spreadsheet);
            // Each si entry becomes one string joining all its descendant t nodes, keeping list
            // positions aligned with the indexes cells use.
            return document.SelectNodes("/s:sst/s:si", names).Cast<XmlNode>()
                .Select(node => string.Concat(node.SelectNodes(".//s:t", names).Cast<XmlNode>().Select(text => text.InnerText))).ToList();
        }

        private static XmlDocument LoadPart(ZipArchive archive, string path)
        {
            ZipArchiveEntry entry = archive.GetEntry(path);
            // A missing part and an oversized one fail with the same error.
            if (entry == null || entry.Length > MaximumPartBytes)
                throw new InvalidOperationException("جزء مطلوب من ملف Excel مفقود أو كبير جدًا.");
            // DTDs are prohibited, external resolution is off and the character cap bounds what
            // one part can expand to; CloseInput false leaves the entry stream to its own using
            // block.
            using (Stream stream = entry.Open())
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumPartBytes,
                CloseInput = false
            }))
            {
                XmlDocument document = new XmlDocument { XmlResolver = null };
                document.Load(reader);
                return document;
            }
        }
    }
}
