// Invoice import drafts: Excel invoices saved for review before approval. Drafts live in
// dbo.InvoiceImportDraftsTb / dbo.InvoiceImportDraftLinesTb, created here on first save; approval
// marks them through ImportedInvoiceApprovalGuard.MarkDraftApproved in the posting transaction.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Saves batches of validated import candidates as drafts and reads them back. Each call opens
    /// its own connection, and SaveBatch is the only method that writes or creates the tables.
    /// </summary>
    public sealed class SqlInvoiceImportDraftRepository : IInvoiceImportDraftRepository
    {
        // Quantities, prices and percentages are kept as invariant decimal text: SQL decimal has
        // one fixed scale per column and cannot hold every System.Decimal value unchanged, and a
        // draft must come back exactly as it was imported. The unique source key makes a second
        // save of the same source invoice fail inside the batch transaction.
        private const string SchemaSql = @"
DECLARE @LockResult int;
EXEC @LockResult = sys.sp_getapplock @Resource = N'Pharmacy.InvoiceImportDraftSchema', @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 10000;
IF @LockResult < 0 BEGIN RAISERROR(N'تعذر تأمين إنشاء جداول مسودات الفواتير. أعد المحاولة.', 16, 1); RETURN; END;
IF OBJECT_ID(N'dbo.InvoiceImportDraftsTb', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.InvoiceImportDraftsTb (
        DraftId UNIQUEIDENTIFIER NOT NULL CONSTRAINT PK_InvoiceImportDraftsTb PRIMARY KEY,
        SourceSystem NVARCHAR(100) NOT NULL,
        InvoiceKind NVARCHAR(8) NOT NULL CONSTRAINT CK_InvoiceImportDraftsTb_Kind CHECK (InvoiceKind IN (N'Sale', N'Purchase')),
        SourceInvoiceId NVARCHAR(100) NOT NULL,
        InvoiceDate DATETIME2 NOT NULL,
        PartyName NVARCHAR(200) NOT NULL,
        CurrencyCode NVARCHAR(3) NOT NULL,
        PartyReference NVARCHAR(50) NULL,
        PartyPhone NVARCHAR(50) NULL,
        InvoiceDiscountPercent NVARCHAR(60) NULL,
        TaxRatePercent NVARCHAR(60) NULL,
        PriceTaxMode NVARCHAR(12) NULL,
        Notes NVARCHAR(1000) NULL,
        PaymentMethod NVARCHAR(20) NULL,
        Status NVARCHAR(20) NOT NULL CONSTRAINT DF_InvoiceImportDraftsTb_Status DEFAULT N'Draft'
            CONSTRAINT CK_InvoiceImportDraftsTb_Status CHECK (Status IN (N'Draft', N'Approved')),
        ApprovedReference NVARCHAR(100) NULL,
        ApprovedAtUtc DATETIME2 NULL,
        CreatedBy NVARCHAR(200) NOT NULL,
        CreatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_InvoiceImportDraftsTb_Created DEFAULT SYSUTCDATETIME(),
        CONSTRAINT UX_InvoiceImportDraftsTb_Source UNIQUE (SourceSystem, InvoiceKind, SourceInvoiceId)
    );
    CREATE INDEX IX_InvoiceImportDraftsTb_Created ON dbo.InvoiceImportDraftsTb (CreatedAtUtc DESC);
END;
IF OBJECT_ID(N'dbo.InvoiceImportDraftLinesTb', N'U') IS NULL
    CREATE TABLE dbo.InvoiceImportDraftLinesTb (
        DraftId UNIQUEIDENTIFIER NOT NULL,
        LineNumber INT NOT NULL CONSTRAINT CK_InvoiceImportDraftLinesTb_Line CHECK (LineNumber > 0),
        MedicineName NVARCHAR(200) NOT NULL,
        Barcode NVARCHAR(100) NULL,
        Quantity NVARCHAR(60) NOT NULL,
        UnitPrice NVARCHAR(60) NOT NULL,
        ProductionDate DATETIME2 NULL,
        ExpiryDate DATETIME2 NULL,
        BatchNumber NVARCHAR(100) NULL,
        Gtin NVARCHAR(20) NULL,
        SerialNumber NVARCHAR(100) NULL,
        CONSTRAINT PK_InvoiceImportDraftLinesTb PRIMARY KEY (DraftId, LineNumber),
        CONSTRAINT FK_InvoiceImportDraftLinesTb_Draft FOREIGN KEY (DraftId) REFERENCES dbo.InvoiceImportDraftsTb (DraftId)
    );";
        /// <summary>
        /// Get reads these columns by position: 0 DraftId, 1 SourceSystem, 2 InvoiceKind, 3
        /// SourceInvoiceId, 4 InvoiceDate, 5 to 13 the remaining header fields, 14 Status, 15
        /// ApprovedReference, 16 CreatedBy, 17 CreatedAtUtc. Inserting or moving a column shifts
        /// every index after it, and ApprovedAtUtc is not read.
        /// </summary>
        private const string HeaderColumns = "DraftId, SourceSystem, InvoiceKind, SourceInvoiceId, InvoiceDate, PartyName, CurrencyCode, PartyReference, PartyPhone, InvoiceDiscountPercent, TaxRatePercent, PriceTaxMode, Notes, PaymentMethod, Status, ApprovedReference, CreatedBy, CreatedAtUtc";
        private readonly Func<SqlConnection> connectionFactory;
        public SqlInvoiceImportDraftRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        /// <summary>All drafts of the batch are saved in one transaction, or none are.</summary>
        public IReadOnlyList<Guid> SaveBatch(IReadOnlyList<InvoiceImportCandidate> candidates, string createdBy)
        {
            // A null batch throws. An empty batch still opens a transaction, runs the schema
            // script and commits, then returns an empty list.
            if (candidates == null) throw new ArgumentNullException(nameof(candidates));
            var ids = new List<Guid>(candidates.Count);
            using (var connection = connectionFactory())
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // The schema script runs inside the batch transaction. Its application
                        // lock, owned by the transaction, lines up concurrent first saves until
                        // commit or rollback, and tables created by a batch that then fails are
                        // rolled back with it. A lock wait longer than 10 seconds raises the
                        // script's error, and the whole command gets 30 seconds.
                        using (var schema = new SqlCommand(SchemaSql, connection, transaction) { CommandTimeout = 30 }) schema.ExecuteNonQuery();
                        foreach (var candidate in candidates)
                        {
                            // Ids are generated here rather than by the database, so they are
                            // known before the insert and returned without reading anything back.
                            var id = Guid.NewGuid();
                            InsertDraft(connection, transaction, id, candidate, createdBy);
                            ids.Add(id);
                        }
                        // Nothing is visible to other connections until this commit, and the ids
                        // are returned only after it succeeds.
                        transaction.Commit();
                    }
                    catch (SqlException exception) when (exception.Number == 2601 || exception.Number == 2627)
                    {
                        // Errors 2601 and 2627 are SQL Server's duplicate-key errors for a unique
                        // index and for a unique or primary key constraint. Rollback errors are
                        // swallowed so the caller sees the duplicate-key cause, not a failure of
                        // the rollback itself.
                        try { transaction.Rollback(); } catch { }
                        throw new InvalidOperationException("إحدى فواتير المصدر لها مسودة محفوظة سابقًا؛ لم تُحفظ أي مسودة من هذه الدفعة.", exception);
                    }
                    catch { try { transaction.Rollback(); } catch { } throw; }
                }
            }
            // There is one id per candidate, in the same order as the candidates.
            return ids.AsReadOnly();
        }

        /// <summary>Null when the draft does not exist (or no draft was ever saved).</summary>
        public InvoiceImportDraftRecord Get(Guid draftId)
        {
            using (var connection = connectionFactory())
            {
                connection.Open();
                // Reading never creates the tables. On a database where no draft was ever saved,
                // this check returns null instead of letting the SELECT fail on a missing object.
                if (!TablesExist(connection)) return null;
                // The header reader is disposed before the lines query runs, so the two readers
                // are never open together on this connection.
                InvoiceImportDraftRecord record; InvoiceImportRow header; string system;
                using (var command = new SqlCommand("SELECT " + HeaderColumns + " FROM dbo.InvoiceImportDraftsTb WHERE DraftId = @Id;", connection))
                {
                    command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = draftId;
                    using (var reader = command.ExecuteReader())
                    {
                        // An unknown id returns null before any line is read.
                        if (!reader.Read()) return null;
                        // The source system is kept apart from the row and handed to the
                        // validation at the end.
                        system = reader.GetString(1);
                        // Kind throws on any stored value other than "Sale" or "Purchase".
                        // Percentages are parsed back from their stored text, and a NULL column
                        // gives a null percentage.
                        header = new InvoiceImportRow
                        {
                            Kind = Kind(reader.GetString(2)), SourceInvoiceId = reader.GetString(3), InvoiceDate = reader.GetDateTime(4),
                            PartyName = reader.GetString(5), CurrencyCode = reader.GetString(6), PartyReference = Text(reader, 7), PartyPhone = Text(reader, 8),
                            InvoiceDiscountPercent = Number(Text(reader, 9)), TaxRatePercent = Number(Text(reader, 10)), PriceTaxMode = Text(reader, 11),
                            Notes = Text(reader, 12), PaymentMethod = Text(reader, 13)
                        };
                        // Status comes back as stored text, which the table's check constraint
                        // limits to "Draft" or "Approved".
                        record = new InvoiceImportDraftRecord { DraftId = reader.GetGuid(0), Status = reader.GetString(14), ApprovedReference = reader.IsDBNull(15) ? null : reader.GetString(15), CreatedBy = reader.GetString(16), CreatedAtUtc = reader.GetDateTime(17) };
                    }
                }
                var rows = new List<InvoiceImportRow>();
                // Lines come back in LineNumber order, so the rows handed to validation keep the
                // draft's order.
                using (var command = new SqlCommand("SELECT LineNumber, MedicineName, Barcode, Quantity, UnitPrice, ProductionDate, ExpiryDate, BatchNumber, Gtin, SerialNumber FROM dbo.InvoiceImportDraftLinesTb WHERE DraftId = @Id ORDER BY LineNumber;", connection))
                {
                    command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = draftId;
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            // Header values repeat on every line, as in the imported sheet.
                            var row = new InvoiceImportRow
                            {
                                Kind = header.Kind, SourceInvoiceId = header.SourceInvoiceId, InvoiceDate = header.InvoiceDate, PartyName = header.PartyName,
                                CurrencyCode = header.CurrencyCode, PartyReference = header.PartyReference, PartyPhone = header.PartyPhone,
                                InvoiceDiscountPercent = header.InvoiceDiscountPercent, TaxRatePercent = header.TaxRatePercent, PriceTaxMode = header.PriceTaxMode,
                                Notes = header.Notes, PaymentMethod = header.PaymentMethod
                            };
                            // A NULL barcode becomes an empty string, unlike the other optional
                            // texts, which stay null.
                            row.LineNumber = reader.GetInt32(0); row.MedicineName = reader.GetString(1); row.Barcode = Text(reader, 2) ?? string.Empty;
                            // Quantity and UnitPrice are NOT NULL columns, so Number always
                            // receives text here and .Value always has a value.
                            row.Quantity = Number(reader.GetString(3)).Value; row.UnitPrice = Number(reader.GetString(4)).Value;
                            row.ProductionDate = reader.IsDBNull(5) ? (DateTime?)null : reader.GetDateTime(5); row.ExpiryDate = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6);
                            row.BatchNumber = Text(reader, 7); row.Gtin = Text(reader, 8); row.SerialNumber = Text(reader, 9);
                            rows.Add(row);
                        }
                }
                // A header with no lines is refused rather than returned, so the validation never
                // receives an empty row list.
                if (rows.Count == 0) throw new InvalidOperationException("مسودة الفاتورة لا تحتوي أسطرًا؛ لا يمكن مراجعتها.");
                // The stored invoice goes back through the import validation, which rebuilds the
                // candidate exactly as SaveBatch received it.
                record.Candidate = InvoiceImportValidation.Validate(InvoiceImportMode.Draft, system, rows).Single();
                return record;
            }
        }

        /// <summary>
        /// Lists at most the 500 newest drafts. Ties on creation time fall back to source system
        /// and then source invoice id, so the order stays stable between calls.
        /// </summary>
        public IReadOnlyList<InvoiceImportDraftSummary> ListRecent()
        {
            var items = new List<InvoiceImportDraftSummary>();
            using (var connection = connectionFactory())
            {
                connection.Open();
                // Missing tables give an empty list, not an error.
                if (!TablesExist(connection)) return items.AsReadOnly();
                using (var command = new SqlCommand("SELECT TOP (500) DraftId, SourceSystem, SourceInvoiceId, InvoiceKind, InvoiceDate, PartyName, Status, CreatedAtUtc FROM dbo.InvoiceImportDraftsTb ORDER BY CreatedAtUtc DESC, SourceSystem, SourceInvoiceId;", connection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        items.Add(new InvoiceImportDraftSummary
                        {
                            DraftId = reader.GetGuid(0), SourceSystem = reader.GetString(1), SourceInvoiceId = reader.GetString(2), Kind = Kind(reader.GetString(3)),
                            InvoiceDate = reader.GetDateTime(4), PartyName = reader.GetString(5), Status = reader.GetString(6), CreatedAtUtc = reader.GetDateTime(7)
                        });
            }
            return items.AsReadOnly();
        }

        /// <summary>
        /// Writes one header row and then one row per line, all on the caller's transaction. Any
        /// failure propagates to SaveBatch, which rolls the whole batch back.
        /// </summary>
        private static void InsertDraft(SqlConnection connection, SqlTransaction transaction, Guid id, InvoiceImportCandidate candidate, string createdBy)
        {
            using (var command = new SqlCommand(@"INSERT dbo.InvoiceImportDraftsTb (DraftId, SourceSystem, InvoiceKind, SourceInvoiceId, InvoiceDate, PartyName, CurrencyCode, PartyReference, PartyPhone, InvoiceDiscountPercent, TaxRatePercent, PriceTaxMode, Notes, PaymentMethod, CreatedBy)
VALUES (@Id, @System, @Kind, @SourceId, @Date, @Party, @Currency, @Reference, @Phone, @Discount, @Tax, @TaxMode, @Notes, @Payment, @CreatedBy);", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = id;
                // Any kind other than Sale is stored as "Purchase", which fits the table's check
                // on those two values.
                Add(command, "@System", 100, candidate.SourceSystem); Add(command, "@Kind", 8, candidate.Kind == ImportedInvoiceKind.Sale ? "Sale" : "Purchase");
                Add(command, "@SourceId", 100, candidate.SourceInvoiceId);
                command.Parameters.Add("@Date", SqlDbType.DateTime2).Value = candidate.InvoiceDate;
                Add(command, "@Party", 200, candidate.PartyName); Add(command, "@Currency", 3, candidate.CurrencyCode);
                Add(command, "@Reference", 50, candidate.PartyReference); Add(command, "@Phone", 50, candidate.PartyPhone);
                // Percentages are stored as invariant text (see NumberText), and a null percentage
                // becomes NULL.
                Add(command, "@Discount", 60, NumberText(candidate.InvoiceDiscountPercent)); Add(command, "@Tax", 60, NumberText(candidate.TaxRatePercent));
                Add(command, "@TaxMode", 12, candidate.PriceTaxMode); Add(command, "@Notes", 1000, candidate.Notes);
                Add(command, "@Payment", 20, candidate.PaymentMethod); Add(command, "@CreatedBy", 200, createdBy);
                command.ExecuteNonQuery();
            }
            // Each line gets its own command. The table's check and primary key require each line
            // number to be positive and unique within the draft.
            foreach (var line in candidate.Lines)
                using (var command = new SqlCommand(@"INSERT dbo.InvoiceImportDraftLinesTb (DraftId, LineNumber, MedicineName, Barcode, Quantity, UnitPrice, ProductionDate, ExpiryDate, BatchNumber, Gtin, SerialNumber)
VALUES (@Id, @Line, @Medicine, @Barcode, @Quantity, @Price, @Production, @Expiry, @Batch, @Gtin, @Serial);", connection, transaction))
                {
                    command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = id;
                    command.Parameters.Add("@Line", SqlDbType.Int).Value = line.LineNumber;
                    // Barcode, batch, GTIN and serial go through Add, so a null becomes NULL; Get
                    // later turns a NULL barcode back into an empty string.
                    Add(command, "@Medicine", 200, line.MedicineName); Add(command, "@Barcode", 100, line.Barcode);
                    Add(command, "@Quantity", 60, NumberText(line.Quantity)); Add(command, "@Price", 60, NumberText(line.UnitPrice));
                    command.Parameters.Add("@Production", SqlDbType.DateTime2).Value = line.ProductionDate.HasValue ? (object)line.ProductionDate.Value : DBNull.Value;
                    command.Parameters.Add("@Expiry", SqlDbType.DateTime2).Value = line.ExpiryDate.HasValue ? (object)line.ExpiryDate.Value : DBNull.Value;
                    Add(command, "@Batch", 100, line.BatchNumber); Add(command, "@Gtin", 20, line.Gtin); Add(command, "@Serial", 100, line.SerialNumber);
                    command.ExecuteNonQuery();
                }
        }

        /// <summary>
        /// Both tables must exist; one without the other counts as missing.
        /// </summary>
        private static bool TablesExist(SqlConnection connection)
        {
            using (var command = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.InvoiceImportDraftsTb', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.InvoiceImportDraftLinesTb', N'U') IS NOT NULL THEN 1 ELSE 0 END;", connection))
                return Convert.ToInt32(command.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// A parameter whose Value is a plain null is not sent, and SQL Server then reports it as
        /// missing, so null is turned into DBNull here.
        /// </summary>
        private static void Add(SqlCommand command, string name, int size, string value) { command.Parameters.Add(name, SqlDbType.NVarChar, size).Value = value == null ? (object)DBNull.Value : value; }
        /// <summary>
        /// Invariant text keeps the decimal's scale whatever the current culture's separator:
        /// 12.50m is stored as "12.50" and 0.075m as "0.075".
        /// </summary>
        private static string NumberText(decimal? value) { return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null; }
        /// <summary>
        /// Parses with invariant rules, so "12.50" returns 12.50m with both decimals, matching what
        /// was saved. Text that is not a number throws FormatException.
        /// </summary>
        private static decimal? Number(string text) { return text == null ? (decimal?)null : decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture); }
        private static string Text(SqlDataReader reader, int index) { return reader.IsDBNull(index) ? null : reader.GetString(index); }
        /// <summary>
        /// Only the exact strings InsertDraft writes map to a kind; anything else, including a
        /// different case, throws.
        /// </summary>
        private static ImportedInvoiceKind Kind(string text)
        {
            if (text == "Sale") return ImportedInvoiceKind.Sale;
            if (text == "Purchase") return ImportedInvoiceKind.Purchase;
            throw new InvalidOperationException("نوع مسودة الفاتورة المحفوظة غير معروف.");
        }
    }
}
