/*
 * Archives issued sales invoices in two SQL Server tables and reads that mapping back: one header
 * row per invoice reference, plus numbered line rows that link it to bill identifiers.
 * RecordIssuedInvoice validates its input and cleans the bill ids. It then creates the tables on
 * first use under a transaction-scoped application lock, and inserts the header before the lines
 * so the foreign key holds. GetMappedInvoice first checks that both tables exist, then reads the
 * stored total and bill ids under update locks, and refuses to return anything incomplete. All
 * commands run on the caller's connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace telvitia
{
    internal static class LegacySalesInvoiceRepository
    {
        /// <summary>
        /// Reports whether both archive tables exist as user tables. The query returns 1 only when
        /// both OBJECT_ID lookups are non-null, so a half-created schema counts as absent; nothing
        /// is created, and a null transaction is accepted.
        /// </summary>
        public static bool HasSchema(SqlConnection connection, SqlTransaction transaction)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            using (SqlCommand command = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.LegacySalesInvoiceHeadersTb', N'U') IS NOT NULL
                  AND OBJECT_ID(N'dbo.LegacySalesInvoiceLinesTb', N'U') IS NOT NULL
            THEN 1 ELSE 0 END;", connection, transaction))
            {
                return Convert.ToInt32(command.ExecuteScalar()) == 1;
            }
        }

        /// <summary>
        /// Writes one header row and one line row per distinct bill id, all inside the caller's
        /// transaction, which is mandatory because the schema lock is owned by it. A reference that
        /// is already archived breaks the header primary key, and a bill id already linked to any
        /// invoice breaks the unique BillId constraint, so the inserts throw in both cases.
        /// </summary>
        public static void RecordIssuedInvoice(SqlConnection connection, SqlTransaction transaction, string invoiceReference, IEnumerable<string> billLineIds,
            string customerId, string customerName, string phoneNumber, decimal totalAmount, string employeeName, DateTime invoiceDate, string invoiceNotes)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (string.IsNullOrWhiteSpace(invoiceReference)) throw new InvalidOperationException("مرجع الفاتورة مطلوب لأرشفة البيع.");
            // Zero or negative totals are rejected here because the header table's check
            // constraint would refuse them anyway.
            if (totalAmount <= 0m) throw new InvalidOperationException("إجمالي الفاتورة غير صالح للأرشفة.");

            // Ids are cleaned before the emptiness check, so input made only of blanks or nulls
            // counts as having no lines.
            List<string> bills = NormalizeBillIds(billLineIds);
            if (bills.Count == 0) throw new InvalidOperationException("لا توجد بنود صالحة لأرشفة الفاتورة.");

            // Runs before any insert so the tables exist on first use; it changes nothing when
            // they already exist.
            EnsureSchema(connection, transaction);

            using (SqlCommand header = new SqlCommand(@"
INSERT INTO dbo.LegacySalesInvoiceHeadersTb
    (InvoiceReference, CustomerId, CustomerNameSnapshot, CustomerPhoneSnapshot, TotalAmount, InvoiceDate, EmployeeName, InvoiceNotes)
VALUES
    (@InvoiceReference, @CustomerId, @CustomerName, @CustomerPhone, @TotalAmount, @InvoiceDate, @EmployeeName, @InvoiceNotes);", connection, transaction))
            {
                // The reference is trimmed the same way in every statement, so header and line
                // rows share an identical key.
                header.Parameters.Add("@InvoiceReference", SqlDbType.NVarChar, 50).Value = invoiceReference.Trim();
                header.Parameters.Add("@CustomerId", SqlDbType.NVarChar, 50).Value = DbValue(customerId);
                header.Parameters.Add("@CustomerName", SqlDbType.NVarChar, 200).Value = DbValue(customerName);
                header.Parameters.Add("@CustomerPhone", SqlDbType.NVarChar, 50).Value = DbValue(phoneNumber);
                AddMoney(header, "@TotalAmount", totalAmount);
                header.Parameters.Add("@InvoiceDate", SqlDbType.DateTime).Value = invoiceDate;
                header.Parameters.Add("@EmployeeName", SqlDbType.NVarChar, 200).Value = DbValue(employeeName);
                header.Parameters.Add("@InvoiceNotes", SqlDbType.NVarChar, 1000).Value = DbValue(invoiceNotes);
                header.ExecuteNonQuery();
            }

            // The header is inserted first because each line row has a foreign key to it.
            for (int index = 0; index < bills.Count; index++)
            {
                using (SqlCommand line = new SqlCommand(@"
INSERT INTO dbo.LegacySalesInvoiceLinesTb (InvoiceReference, LineNumber, BillId)
VALUES (@InvoiceReference, @LineNumber, @BillId);", connection, transaction))
                {
                    line.Parameters.Add("@InvoiceReference", SqlDbType.NVarChar, 50).Value = invoiceReference.Trim();
                    // Line numbers are 1-based to satisfy the LineNumber > 0 check. For bills [A1,
                    // B2] the rows get 1 and 2, which is also the order GetMappedInvoice returns
                    // them in.
                    line.Parameters.Add("@LineNumber", SqlDbType.Int).Value = index + 1;
                    line.Parameters.Add("@BillId", SqlDbType.NVarChar, 50).Value = bills[index];
                    line.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Loads an archived invoice's total and its bill ids in line order. It throws instead of
        /// returning partial data when the tables, the header row, a positive total or every line
        /// row is missing.
        /// </summary>
        public static LegacyMappedSalesInvoice GetMappedInvoice(SqlConnection connection, SqlTransaction transaction, string invoiceReference)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (string.IsNullOrWhiteSpace(invoiceReference)) throw new InvalidOperationException("مرجع الفاتورة غير صالح.");

            if (!HasSchema(connection, transaction))
                throw new InvalidOperationException("هذه الفاتورة من السجل القديم غير المربوط؛ لا يمكن إلغاؤها آلياً دون خطر تجميع بنود غير صحيحة.");

            decimal total;
            // UPDLOCK with HOLDLOCK keeps the header row, or the key range where it would be,
            // locked until the transaction ends. Concurrent callers taking the same locks
            // therefore wait instead of acting on the same invoice together.
            using (SqlCommand header = new SqlCommand(@"
SELECT TotalAmount
FROM dbo.LegacySalesInvoiceHeadersTb WITH (UPDLOCK, HOLDLOCK)
WHERE InvoiceReference = @InvoiceReference;", connection, transaction))
            {
                header.Parameters.Add("@InvoiceReference", SqlDbType.NVarChar, 50).Value = invoiceReference.Trim();
                object scalar = header.ExecuteScalar();
                // ExecuteScalar returns null when no row matches, and a NULL column comes back as
                // DBNull, so both cases mean there is no usable header.
                if (scalar == null || scalar == DBNull.Value)
                    throw new InvalidOperationException("لا يوجد رأس موثوق لهذه الفاتورة؛ أُوقف الإلغاء حفاظاً على سلامة البيانات.");
                total = Convert.ToDecimal(scalar);
            }

            if (total <= 0m) throw new InvalidOperationException("إجمالي الفاتورة المؤرشف غير صالح للإلغاء.");

            List<string> bills = new List<string>();
            // Lines are read under the same locks and ordered by LineNumber, so the list matches
            // the order in which they were inserted.
            using (SqlCommand lines = new SqlCommand(@"
SELECT BillId
FROM dbo.LegacySalesInvoiceLinesTb WITH (UPDLOCK, HOLDLOCK)
WHERE InvoiceReference = @InvoiceReference
ORDER BY LineNumber;", connection, transaction))
            {
                lines.Parameters.Add("@InvoiceReference", SqlDbType.NVarChar, 50).Value = invoiceReference.Trim();
                using (SqlDataReader reader = lines.ExecuteReader())
                {
                    while (reader.Read()) bills.Add(Convert.ToString(reader["BillId"]));
                }
            }

            if (bills.Count == 0)
                throw new InvalidOperationException("لا يوجد ربط موثوق لبنود هذه الفاتورة؛ أُوقف الإلغاء حفاظاً على المخزون والحسابات.");

            return new LegacyMappedSalesInvoice(invoiceReference.Trim(), total, bills);
        }

        /// <summary>
        /// Creates the two tables and the date index only where they are missing. An exclusive
        /// application lock owned by the transaction serializes this, so two first-time callers
        /// cannot both try to create them. If the lock is not granted within 10 seconds,
        /// sp_getapplock returns a negative code and RAISERROR at severity 16 makes ExecuteNonQuery
        /// throw a SqlException before anything is created.
        /// </summary>
        private static void EnsureSchema(SqlConnection connection, SqlTransaction transaction)
        {
            string sql = @"
DECLARE @LockResult INT;
EXEC @LockResult = sp_getapplock
    @Resource = N'PharmacyLegacySalesInvoiceSchema-v1',
    @LockMode = N'Exclusive',
    @LockOwner = N'Transaction',
    @LockTimeout = 10000;
IF @LockResult < 0
BEGIN
    RAISERROR(N'تعذر تأمين ترحيل أرشفة فواتير البيع. أعد المحاولة.', 16, 1);
    RETURN;
END;

IF OBJECT_ID(N'dbo.LegacySalesInvoiceHeadersTb', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.LegacySalesInvoiceHeadersTb (
        InvoiceReference NVARCHAR(50) NOT NULL CONSTRAINT PK_LegacySalesInvoiceHeadersTb PRIMARY KEY,
        CustomerId NVARCHAR(50) NULL,
        CustomerNameSnapshot NVARCHAR(200) NULL,
        CustomerPhoneSnapshot NVARCHAR(50) NULL,
        TotalAmount DECIMAL(18,2) NOT NULL CONSTRAINT CK_LegacySalesInvoiceHeadersTb_Total CHECK (TotalAmount > 0),
        InvoiceDate DATETIME NOT NULL,
        EmployeeName NVARCHAR(200) NULL,
        InvoiceNotes NVARCHAR(1000) NULL,
        CreatedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_LegacySalesInvoiceHeadersTb_Created DEFAULT SYSUTCDATETIME()
    );
END;

IF OBJECT_ID(N'dbo.LegacySalesInvoiceLinesTb', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.LegacySalesInvoiceLinesTb (
        InvoiceReference NVARCHAR(50) NOT NULL,
        LineNumber INT NOT NULL,
        BillId NVARCHAR(50) NOT NULL,
        CONSTRAINT PK_LegacySalesInvoiceLinesTb PRIMARY KEY (InvoiceReference, LineNumber),
        CONSTRAINT UX_LegacySalesInvoiceLinesTb_BillId UNIQUE (BillId),
        CONSTRAINT FK_LegacySalesInvoiceLinesTb_Header FOREIGN KEY (InvoiceReference)
            REFERENCES dbo.LegacySalesInvoiceHeadersTb (InvoiceReference),
        CONSTRAINT CK_LegacySalesInvoiceLinesTb_LineNumber CHECK (LineNumber > 0)
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_LegacySalesInvoiceHeadersTb_InvoiceDate' AND object_id = OBJECT_ID(N'dbo.LegacySalesInvoiceHeadersTb'))
    CREATE INDEX IX_LegacySalesInvoiceHeadersTb_InvoiceDate ON dbo.LegacySalesInvoiceHeadersTb(InvoiceDate DESC);";

            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                // Thirty seconds leaves room above the 10-second lock wait inside the batch.
                command.CommandTimeout = 30;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Trims each id, drops null or blank ones, and keeps the first occurrence of each
        /// case-insensitive duplicate in input order. For [" A1", "a1", null, "B2"] the result is
        /// [A1, B2]; a null sequence yields an empty list.
        /// </summary>
        private static List<string> NormalizeBillIds(IEnumerable<string> billLineIds)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> values = new List<string>();
            foreach (string raw in billLineIds ?? new string[0])
            {
                string value = raw == null ? string.Empty : raw.Trim();
                if (value.Length == 0) continue;
                if (!seen.Add(value)) continue;
                values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// Blank or whitespace-only text is stored as NULL in the nullable columns, and anything
        /// else is stored trimmed.
        /// </summary>
        private static object DbValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Precision 18 and scale 2 match the DECIMAL(18,2) TotalAmount column.
        /// </summary>
        private static void AddMoney(SqlCommand command, string name, decimal value)
        {
            SqlParameter parameter = command.Parameters.Add(name, SqlDbType.Decimal);
            parameter.Precision = 18;
            parameter.Scale = 2;
            parameter.Value = value;
        }
    }
}
