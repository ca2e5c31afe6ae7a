/*
 * Reads one day of documents of a given kind, and the line detail of a single document, from the
 * pharmacy's SQL Server database. Both methods choose fixed SQL by an exact, case-sensitive kind
 * string (Purchase, Sale, CommercialSale or Voucher) and throw ArgumentException for anything else
 * before connecting. Each call opens its own connection, and checks cancellation and the caller's
 * demandAccess callback before opening, after opening and after reading. LoadAsync maps each row
 * to a DailyOperationRecord, while ReadLinesAsync returns the raw column schema and value rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlDailyOperationsReadRepository : IDailyOperationsReadRepository
    {
        private readonly string connection;
        /// <summary>
        /// Status comes from the journal: Cancelled when a PurchaseInvoiceCancellation entry points
        /// at this PurchaseId, else Saved. Rows come newest first, with the id breaking ties.
        /// </summary>
        private const string PurchaseSql = "SELECT TOP (1001) p.PurchaseId,p.PurchaseDate,p.SupplierName,p.TotalAmount,p.EmployeeName,\n"
            + "CASE WHEN EXISTS(SELECT 1 FROM dbo.JournalEntriesTb j WHERE j.SourceType=N'PurchaseInvoiceCancellation' AND j.SourceId=p.PurchaseId) THEN N'Cancelled' ELSE N'Saved' END\n"
            + "FROM dbo.PurchasesTb p WHERE p.PurchaseDate>=@From AND p.PurchaseDate<@End ORDER BY p.PurchaseDate DESC,p.PurchaseId DESC;";

        /// <summary>
        /// Selects only if the legacy header table exists; otherwise no result set comes back and
        /// LoadAsync returns an empty list.
        /// </summary>
        private const string SaleSql = "IF OBJECT_ID(N'dbo.LegacySalesInvoiceHeadersTb',N'U') IS NOT NULL\n"
            + "SELECT TOP (1001) h.InvoiceReference,h.InvoiceDate,h.CustomerNameSnapshot,h.TotalAmount,h.EmployeeName,\n"
            + "CASE WHEN EXISTS(SELECT 1 FROM dbo.JournalEntriesTb j WHERE j.SourceType=N'SalesInvoiceCancellation' AND j.SourceId=h.InvoiceReference) THEN N'Cancelled' ELSE N'Saved' END\n"
            + "FROM dbo.LegacySalesInvoiceHeadersTb h WHERE h.InvoiceDate>=@From AND h.InvoiceDate<@End ORDER BY h.InvoiceDate DESC,h.InvoiceReference DESC;";

        /// <summary>
        /// Column 6, InvoiceNumber, appears only here and feeds the C- display reference; Status is
        /// stored rather than derived from the journal, and times are UTC.
        /// </summary>
        private const string CommercialSql = "IF OBJECT_ID(N'dbo.SalesInvoicesTb',N'U') IS NOT NULL\n"
            + "SELECT TOP (1001) CONVERT(nvarchar(36),InvoiceId),IssuedAtUtc,CustomerNameSnapshot,NetTotal,IssuedBy,Status,InvoiceNumber\n"
            + "FROM dbo.SalesInvoicesTb WHERE InvoiceType=N'Sale' AND IssuedAtUtc>=@From AND IssuedAtUtc<@End ORDER BY IssuedAtUtc DESC,InvoiceNumber DESC;";

        /// <summary>
        /// VoucherType occupies the status slot, so column positions line up with the other list
        /// queries.
        /// </summary>
        private const string VoucherSql = "SELECT TOP (1001) CONVERT(nvarchar(50),VoucherId),VoucherDate,PartyName,Amount,CreatedBy,VoucherType\n"
            + "FROM dbo.AccountingVouchersTb WHERE VoucherDate>=@From AND VoucherDate<@End ORDER BY VoucherDate DESC,VoucherId DESC;";

        public SqlDailyOperationsReadRepository(string connection)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            this.connection = connection;
        }

        public async Task<IReadOnlyList<DailyOperationRecord>> LoadAsync(string kind, DateTime day,
            Action demandAccess, CancellationToken token)
        {
            string sql;
            if (kind == "Purchase") sql = PurchaseSql;
            else if (kind == "Sale") sql = SaleSql;
            else if (kind == "CommercialSale") sql = CommercialSql;
            else if (kind == "Voucher") sql = VoucherSql;
            else throw new ArgumentException("Invalid document kind.", "kind");
            List<DailyOperationRecord> items = new List<DailyOperationRecord>();
            using (SqlConnection db = new SqlConnection(connection))
            using (SqlCommand command = new SqlCommand(sql, db))
            {
                command.CommandTimeout = 30;
                // Only commercial invoices store UTC times. ToUniversalTime treats day.Date as
                // local unless its Kind is Utc, so at UTC+3 the range runs from 21:00 UTC the
                // previous day to 21:00 UTC on the day. The other kinds bind local midnight to
                // next midnight directly.
                bool utc = kind == "CommercialSale";
                command.Parameters.Add("@From", SqlDbType.DateTime).Value = utc ? day.Date.ToUniversalTime() : day.Date;
                command.Parameters.Add("@End", SqlDbType.DateTime).Value = utc ? day.Date.AddDays(1).ToUniversalTime() : day.Date.AddDays(1);
                token.ThrowIfCancellationRequested();
                demandAccess();
                await db.OpenAsync(token).ConfigureAwait(false);
                demandAccess();
                // Record arguments by position: kind, column 0 as key, display reference (C- plus
                // InvoiceNumber for commercial rows, else column 0 again), date, party, amount,
                // user and status. Commercial times are marked Utc, then shown in local time. A
                // NULL party, user or status becomes an empty string, while a NULL date or amount
                // makes the conversion throw.
                using (SqlDataReader reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                        items.Add(new DailyOperationRecord(kind, Convert.ToString(reader[0]), utc ? "C-" + Convert.ToString(reader[6]) : Convert.ToString(reader[0]),
                            utc ? DateTime.SpecifyKind(Convert.ToDateTime(reader[1]), DateTimeKind.Utc).ToLocalTime() : Convert.ToDateTime(reader[1]),
                            Convert.ToString(reader[2]), Convert.ToDecimal(reader[3]), Convert.ToString(reader[4]), Convert.ToString(reader[5])));
                token.ThrowIfCancellationRequested();
                demandAccess();
            }
            return items.AsReadOnly();
        }

        public async Task<DailyOperationDocument> ReadLinesAsync(string kind, string reference,
            Action demandAccess, CancellationToken token)
        {
            string sql;
            // Purchase, Sale and CommercialSale return line rows in stored order; Voucher returns
            // its own single header row, so columns differ per kind.
            if (kind == "Purchase") sql = "SELECT MedName,BuyingPrice,Quantity,TotalAmount,ProdDate,ExpDate FROM dbo.PurchaseDetailsTb WHERE PurchaseId=@Id ORDER BY DetailId;";
            else if (kind == "Sale") sql = "SELECT b.MedName,b.Sprice,b.Quantity,b.TotalAmount FROM dbo.LegacySalesInvoiceLinesTb l JOIN dbo.BillsTb1 b ON b.BillId=l.BillId WHERE l.InvoiceReference=@Id ORDER BY l.LineNumber;";
            else if (kind == "CommercialSale") sql = "SELECT MedName,UnitPrice,Quantity,LineTotal FROM dbo.SalesInvoiceLinesTb WHERE InvoiceId=@Id ORDER BY LineNumber;";
            else if (kind == "Voucher") sql = "SELECT VoucherType,AccountCode,Amount,Notes,JournalEntryId FROM dbo.AccountingVouchersTb WHERE VoucherId=@Id;";
            else throw new ArgumentException("Invalid document kind.", "kind");
            List<DailyOperationColumn> columns = new List<DailyOperationColumn>();
            List<object[]> rows = new List<object[]>();
            using (SqlConnection db = new SqlConnection(connection))
            using (SqlCommand command = new SqlCommand(sql, db))
            {
                command.CommandTimeout = 30;
                // The reference is parsed to each table's key type, so a malformed GUID or integer
                // throws FormatException before any connection opens; other kinds pass it as
                // nvarchar(50).
                if (kind == "CommercialSale") command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = Guid.Parse(reference);
                else if (kind == "Voucher") command.Parameters.Add("@Id", SqlDbType.Int).Value = int.Parse(reference);
                else command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = reference;
                token.ThrowIfCancellationRequested();
                demandAccess();
                await db.OpenAsync(token).ConfigureAwait(false);
                demandAccess();
                using (SqlDataReader reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                {
                    // Schema is read before rows, so an empty document still reports its columns.
                    for (int i = 0; i < reader.FieldCount; i++)
                        columns.Add(new DailyOperationColumn(reader.GetName(i), reader.GetFieldType(i)));
                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                    {
                        // A fresh array per row, because the list keeps every array; NULLs stay as
                        // DBNull.Value.
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                }
            }
            token.ThrowIfCancellationRequested();
            demandAccess();
            return new DailyOperationDocument(columns, rows);
        }
    }
}
