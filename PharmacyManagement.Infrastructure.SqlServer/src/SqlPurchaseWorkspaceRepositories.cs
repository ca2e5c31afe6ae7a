// Purchase screen reads: invoice history and lines (PurchasesTb, PurchaseDetailsTb with saved unit
// snapshots), supplier, employee and medicine lookups, the commercial-inventory flag, and purchase
// number reservation from the dbo.Seq_PurchaseId / dbo.Seq_PurchaseDetailId sequences.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Synchronous reads for the purchase screen. Each call opens its own connection from the
    /// factory and disposes it before returning, so no connection is shared between calls.
    /// </summary>
    public sealed class SqlPurchaseWorkspaceRepository : IPurchaseWorkspaceRepository
    {
        // A purchase counts as cancelled once its cancellation journal entry exists, as the
        // cancellation operation checks. The currency is the one stamped on the purchase entry.
        private const string History = @"SELECT p.PurchaseId, p.SupplierName, p.PurchaseDate, p.TotalAmount, p.EmployeeName, p.Notes,
CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.JournalEntriesTb c WHERE c.SourceType = N'PurchaseInvoiceCancellation' AND c.SourceId = p.PurchaseId) THEN 1 ELSE 0 END AS bit) AS IsCancelled,
{Currency} AS SystemCurrencyCode
FROM dbo.PurchasesTb p ORDER BY p.PurchaseDate DESC, p.PurchaseId DESC;";
        /// <summary>
        /// Takes the currency from the purchase's first journal entry, by lowest JournalEntryId. A
        /// blank or whitespace-only code becomes NULL, so the record gets a null SystemCurrencyCode
        /// rather than an empty string.
        /// </summary>
        private const string Currency = "(SELECT TOP (1) NULLIF(LTRIM(RTRIM(e.SystemCurrencyCode)), N'') FROM dbo.JournalEntriesTb e WHERE e.SourceType = N'PurchaseInvoice' AND e.SourceId = p.PurchaseId ORDER BY e.JournalEntryId)";
        private readonly Func<SqlConnection> connectionFactory;
        private readonly SqlPurchaseMedicineReadRepository medicines;
        private readonly SqlPurchaseLookupReadRepository lookups;
        public SqlPurchaseWorkspaceRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            // Medicine and supplier/employee lists use the same queries as the purchase read
            // session; the async readers complete on pool threads (ConfigureAwait(false)), so
            // waiting on them here cannot deadlock the UI thread.
            medicines = new SqlPurchaseMedicineReadRepository(connectionFactory);
            lookups = new SqlPurchaseLookupReadRepository(connectionFactory);
        }

        public IReadOnlyList<PurchaseHistoryRecord> GetHistory()
        {
            var rows = new List<PurchaseHistoryRecord>();
            using (var connection = connectionFactory())
            {
                connection.Open();
                bool stamped;
                // COL_LENGTH returns NULL when the column does not exist. In that case the
                // subquery is swapped for a typed NULL, so the history query still compiles and
                // every record gets a null currency.
                using (var probe = new SqlCommand("SELECT CASE WHEN COL_LENGTH(N'dbo.JournalEntriesTb', N'SystemCurrencyCode') IS NULL THEN 0 ELSE 1 END;", connection))
                    stamped = Convert.ToInt32(probe.ExecuteScalar()) == 1;
                // The placeholder is filled only with one of two fixed SQL fragments, never with
                // caller data.
                using (var command = new SqlCommand(History.Replace("{Currency}", stamped ? Currency : "CAST(NULL AS nvarchar(10))"), connection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) rows.Add(new PurchaseHistoryRecord
                    {
                        PurchaseId = reader.GetString(0), SupplierName = reader.GetString(1), PurchaseDate = reader.GetDateTime(2),
                        TotalAmount = reader.GetDecimal(3), EmployeeName = reader.GetString(4), Notes = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                        IsCancelled = reader.GetBoolean(6), SystemCurrencyCode = reader.IsDBNull(7) ? null : Convert.ToString(reader[7])
                    });
            }
            return rows.AsReadOnly();
        }

        public IReadOnlyList<PurchaseHistoryLine> GetHistoryLines(string purchaseId)
        {
            // These three lists run in step: keys[i] and required[i] belong to lines[i], which is
            // what the snapshot loop below relies on.
            var lines = new List<PurchaseHistoryLine>(); var keys = new List<string>(); var required = new List<bool>();
            using (var connection = connectionFactory())
            {
                connection.Open();
                // Where the table has no UnitSnapshotRequired column, every line counts as not
                // requiring a snapshot.
                string flag = SavedHistoryUnitReader.HasRequiredFlag(connection, "PurchaseDetailsTb") ? "UnitSnapshotRequired" : "CAST(0 AS bit)";
                using (var command = new SqlCommand("SELECT DetailId, MedName, BuyingPrice, Quantity, TotalAmount, ProdDate, ExpDate, " + flag + " FROM dbo.PurchaseDetailsTb WHERE PurchaseId = @PurchaseId ORDER BY DetailId;", connection))
                {
                    command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            keys.Add(reader.GetString(0)); required.Add(reader.GetBoolean(7));
                            // Quantity and BaseQuantity start equal because the row holds base
                            // units. A matching snapshot later replaces Quantity but never
                            // BaseQuantity.
                            int quantity = reader.GetInt32(3);
                            lines.Add(new PurchaseHistoryLine
                            {
                                MedicineName = reader.GetString(1), BuyingPrice = reader.GetInt32(2), Quantity = quantity, BaseQuantity = quantity,
                                Unit = string.Empty, TotalAmount = reader.GetInt32(4),
                                ProductionDate = reader.IsDBNull(5) ? (DateTime?)null : reader.GetDateTime(5), ExpiryDate = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6)
                            });
                        }
                }
                // Detail rows hold base units; a saved snapshot restores the unit the line was
                // entered in, and must agree with the row it belongs to.
                var units = SavedHistoryUnitReader.Load(connection, "Purchase", keys);
                for (int i = 0; i < lines.Count; i++)
                {
                    // A line without a snapshot stays in base units with an empty Unit. This is
                    // allowed only when its row is not flagged as requiring one; a flagged row
                    // fails the whole read instead.
                    if (!units.TryGetValue(keys[i], out var unit))
                    {
                        if (required[i]) throw new InvalidOperationException("لقطة وحدة سطر المشتريات مفقودة؛ لم يعرض السطر كوحدة أساسية.");
                        continue;
                    }
                    // The medicine name is compared ordinally, ignoring case. The base quantity
                    // must be equal exactly, so a snapshot of 2 units standing for 24 base units
                    // matches only a row of 24.
                    if (!string.Equals(unit.MedicineName, lines[i].MedicineName, StringComparison.OrdinalIgnoreCase) || unit.BaseQuantity != lines[i].BaseQuantity)
                        throw new InvalidOperationException("لقطة الوحدة لا تطابق سطر المشتريات المحفوظ.");
                    // TotalAmount keeps the value from the detail row. For example, a 24-piece row
                    // shown as 2 of the snapshot unit takes the snapshot's per-unit price, but its
                    // total is unchanged.
                    lines[i].Unit = unit.Name; lines[i].Quantity = unit.Quantity; lines[i].BuyingPrice = unit.Price;
                }
            }
            return lines.AsReadOnly();
        }

        /// <summary>
        /// These block the caller until the query ends and cannot be cancelled.
        /// GetAwaiter().GetResult() rethrows the query's own exception rather than an
        /// AggregateException.
        /// </summary>
        public IReadOnlyList<string> GetSupplierNames() => lookups.GetSuppliersAsync(CancellationToken.None).GetAwaiter().GetResult();
        public IReadOnlyList<string> GetMedicineNames(string supplierName) => medicines.GetNamesAsync(supplierName, CancellationToken.None).GetAwaiter().GetResult();
        public IReadOnlyList<PurchaseEmployeeChoice> GetEmployees() => lookups.GetEmployeesAsync(CancellationToken.None).GetAwaiter().GetResult();
        public PurchaseMedicineSnapshot FindMedicine(string medicineName) => medicines.FindAsync(medicineName, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each read opens its own connection and gives every command 15 seconds.
    /// </summary>
    public sealed class SqlPurchaseLookupReadRepository : IPurchaseLookupReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        public SqlPurchaseLookupReadRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        /// <summary>Suppliers are the companies that medicines are filed under (MedicineTb1.CompName).</summary>
        public async Task<IReadOnlyList<string>> GetSuppliersAsync(CancellationToken token)
        {
            var rows = new List<string>();
            // Names that are NULL, empty or only spaces are left out.
            await Read("SELECT CompName FROM dbo.CompanyTb1 WHERE NULLIF(LTRIM(RTRIM(CompName)), N'') IS NOT NULL ORDER BY CompName;", reader => rows.Add(reader.GetString(0)), token).ConfigureAwait(false);
            return rows.AsReadOnly();
        }

        public async Task<IReadOnlyList<PurchaseEmployeeChoice>> GetEmployeesAsync(CancellationToken token)
        {
            var rows = new List<PurchaseEmployeeChoice>();
            // Employees with the same name are ordered by id, so the list order stays stable
            // between calls.
            await Read("SELECT EmpId, EmpName FROM dbo.EmployeeTb1 ORDER BY EmpName, EmpId;", reader => rows.Add(new PurchaseEmployeeChoice { EmployeeId = reader.GetString(0), EmployeeName = reader.GetString(1) }), token).ConfigureAwait(false);
            return rows.AsReadOnly();
        }

        /// <summary>
        /// The token is checked before any connection is opened. The row callback runs once per row
        /// while the reader is open, so it must copy values out rather than keep the reader.
        /// </summary>
        private async Task Read(string sql, Action<SqlDataReader> row, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = new SqlCommand(sql, connection) { CommandTimeout = 15 })
            {
                await connection.OpenAsync(token).ConfigureAwait(false);
                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                    while (await reader.ReadAsync(token).ConfigureAwait(false)) row(reader);
            }
        }
    }

    public sealed class SqlPurchaseInventoryModeReadRepository : IPurchaseInventoryModeReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        public SqlPurchaseInventoryModeReadRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        /// <summary>Same full-commercial gates as the sales history and the commercial schema installer.</summary>
        public async Task<bool> IsCommercialInventoryEnabledAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                await connection.OpenAsync(token).ConfigureAwait(false);
                // The token is checked again after opening because IsFullCommercialMode takes no
                // token. Once that check starts, it runs to the end.
                token.ThrowIfCancellationRequested();
                return SqlSalesHistoryRepository.IsFullCommercialMode(connection);
            }
        }
    }

    public sealed class SqlPurchaseDraftNumberRepository : IPurchaseDraftNumberRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        public SqlPurchaseDraftNumberRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        /// <summary>
        /// The sequence name comes from this fixed switch only. A number taken from a sequence is
        /// consumed even if the draft is never saved.
        /// </summary>
        public async Task<long> ReserveAsync(PurchaseDraftNumberKind kind, CancellationToken token)
        {
            string sql;
            switch (kind)
            {
                case PurchaseDraftNumberKind.Purchase: sql = "SELECT NEXT VALUE FOR dbo.Seq_PurchaseId;"; break;
                case PurchaseDraftNumberKind.Detail: sql = "SELECT NEXT VALUE FOR dbo.Seq_PurchaseDetailId;"; break;
                // An unknown kind throws before any connection is opened, so no number is
                // consumed.
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
            token.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = new SqlCommand(sql, connection) { CommandTimeout = 15 })
            {
                await connection.OpenAsync(token).ConfigureAwait(false);
                // Convert.ToInt64 accepts whatever integer type the sequence is declared with.
                return Convert.ToInt64(await command.ExecuteScalarAsync(token).ConfigureAwait(false));
            }
        }
    }
}
