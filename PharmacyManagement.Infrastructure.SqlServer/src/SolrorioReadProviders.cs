// Solrorio read providers for the application layer: stock insights (over
// SolrorioInventoryInsightRepository) and invoice history (dbo.Inv / dbo.Inv_Sub with item names
// from dbo.Currencies). Read only; every call is limited to a branch the session may read.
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
    /// Checks the session's branch access for every call and only then hands the request to the
    /// shared inventory insight repository. The two list methods return their results in a new
    /// read-only list.
    /// </summary>
    public sealed class SolrorioInventoryInsightReadProvider : IInventoryInsightReadProvider
    {
        /// <summary>
        /// Built once in the constructor from the caller's connection factory, and shared by all
        /// three methods.
        /// </summary>
        private readonly SolrorioInventoryInsightRepository insights;
        /// <summary>Null means every branch is allowed, as in SolrorioItemCatalogReadProvider.</summary>
        private readonly Func<int, bool> branchAllowed;
        public SolrorioInventoryInsightReadProvider(Func<SqlConnection> connectionFactory, Func<int, bool> branchAllowed = null)
        {
            // A null factory is rejected before any repository is built, so an instance never
            // exists without a way to connect.
            if (connectionFactory == null) throw new ArgumentNullException("connectionFactory");
            insights = new SolrorioInventoryInsightRepository(connectionFactory);
            this.branchAllowed = branchAllowed;
        }

        public async Task<IReadOnlyList<LowStockItem>> ListLowStockAsync(LowStockRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            // The guard runs before the repository is touched, so a refused branch never reaches
            // the database.
            SolrorioBranchGuard.Ensure(branchAllowed, request.Branch);
            // The repository's rows are copied into a new list and wrapped read-only. Callers get
            // a list they cannot change, and later changes to the repository's collection do not
            // reach it.
            return new List<LowStockItem>(await insights.ListLowStockAsync(request, cancellationToken).ConfigureAwait(false)).AsReadOnly();
        }

        public async Task<IReadOnlyList<NearExpiryItem>> ListNearExpiryAsync(NearExpiryRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            SolrorioBranchGuard.Ensure(branchAllowed, request.Branch);
            return new List<NearExpiryItem>(await insights.ListNearExpiryAsync(request, cancellationToken).ConfigureAwait(false)).AsReadOnly();
        }

        /// <summary>
        /// This method is not async, so a refused branch throws from the call itself rather than
        /// coming back as a faulted task.
        /// </summary>
        public Task<InventoryValueSummary> ReadValueAsync(int branch, CancellationToken cancellationToken)
        {
            SolrorioBranchGuard.Ensure(branchAllowed, branch);
            return insights.ReadValueAsync(branch, cancellationToken);
        }
    }

    /// <summary>
    /// Reads invoice headers and the lines of one invoice with fixed SQL. Both public methods check
    /// the branch, set their parameters, and map each row through ReadAsync into a list they then
    /// return read-only.
    /// </summary>
    public sealed class SolrorioInvoiceHistoryReadProvider : IInvoiceHistoryReadProvider
    {
        // Newest first. Deleted invoices and lines are left out, and the line count covers the
        // lines that are shown.
        private const string SearchSql = @"SELECT TOP (@take) i.[srl], i.[proc_id], i.[branch], i.[date], ISNULL(i.[IS_Buy], 0), ISNULL(i.[netAmount], 0), ISNULL(i.[paid], 0), ISNULL(i.[Remain], 0),
       i.[cust_id], i.[customer_name], i.[ProcType_InvProc],
       (SELECT COUNT(*) FROM [dbo].[Inv_Sub] s WHERE s.[proc_id] = i.[proc_id] AND s.[sub_branch] = i.[branch] AND ISNULL(s.[IS_Deleted_Sub], 0) = 0) AS LineCount
FROM [dbo].[Inv] i
WHERE i.[branch] = @branch AND i.[proc_id] > 0 AND ISNULL(i.[IS_Deleted], 0) = 0
  AND (@from IS NULL OR i.[date] >= @from) AND (@to IS NULL OR i.[date] < DATEADD(DAY, 1, @to))
  AND (@isPurchase IS NULL OR ISNULL(i.[IS_Buy], 0) = @isPurchase)
ORDER BY i.[date] DESC, i.[proc_id] DESC;";
        /// <summary>
        /// The LEFT JOIN keeps a line even when dbo.Currencies has no matching item for that
        /// branch. Its symbol, name and barcode then come back null through Text. Rows whose id is
        /// not positive are left out.
        /// </summary>
        private const string LinesSql = @"SELECT s.[id], c.[symbol], c.[nameEN], c.[barcode], ISNULL(s.[val1], 0), s.[sale_price], s.[purch_price], s.[expire_date], s.[batch_no]
FROM [dbo].[Inv_Sub] s
LEFT JOIN [dbo].[Currencies] c ON c.[id] = s.[id] AND c.[branch] = s.[sub_branch]
WHERE s.[proc_id] = @procId AND s.[sub_branch] = @branch AND s.[id] > 0 AND ISNULL(s.[IS_Deleted_Sub], 0) = 0
ORDER BY s.[srl];";
        private readonly Func<SqlConnection> connectionFactory;
        private readonly Func<int, bool> branchAllowed;
        public SolrorioInvoiceHistoryReadProvider(Func<SqlConnection> connectionFactory, Func<int, bool> branchAllowed = null)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException("connectionFactory");
            this.branchAllowed = branchAllowed;
        }

        public async Task<IReadOnlyList<InvoiceHistoryEntry>> SearchAsync(InvoiceHistoryQuery query, CancellationToken cancellationToken)
        {
            if (query == null) throw new ArgumentNullException("query");
            SolrorioBranchGuard.Ensure(branchAllowed, query.Branch);
            var rows = new List<InvoiceHistoryEntry>();
            // The mapper passes the line count (column 11) to the constructor before the
            // transaction type text (column 10), so the columns are read out of order on purpose.
            // A NULL customer id becomes a null long.
            await ReadAsync(SearchSql, command =>
            {
                // Take limits the rows through TOP (@take). Because the rows are sorted newest
                // first, it keeps the most recent invoices.
                command.Parameters.Add("@take", SqlDbType.Int).Value = query.Take;
                command.Parameters.Add("@branch", SqlDbType.Int).Value = query.Branch;
                command.Parameters.Add("@from", SqlDbType.DateTime).Value = query.From.HasValue ? (object)query.From.Value : DBNull.Value;
                // A null From or To leaves that side of the range open. The SQL compares against
                // @to plus one day with a strict less-than, so a To at midnight of day D admits
                // every time on day D and nothing on day D+1.
                command.Parameters.Add("@to", SqlDbType.DateTime).Value = query.To.HasValue ? (object)query.To.Value : DBNull.Value;
                // A null IsPurchase returns both purchases and sales. Otherwise the bit is
                // compared with IS_Buy, and a NULL IS_Buy counts as 0.
                command.Parameters.Add("@isPurchase", SqlDbType.Bit).Value = query.IsPurchase.HasValue ? (object)query.IsPurchase.Value : DBNull.Value;
            }, r => rows.Add(new InvoiceHistoryEntry(Convert.ToInt64(r[0]), Convert.ToInt64(r[1]), Convert.ToInt32(r[2]), r.GetDateTime(3),
                Convert.ToBoolean(r[4]), Convert.ToDouble(r[5]), Convert.ToDouble(r[6]), Convert.ToDouble(r[7]),
                r.IsDBNull(8) ? (long?)null : Convert.ToInt64(r[8]), Text(r, 9), Convert.ToInt32(r[11]), Text(r, 10))), cancellationToken).ConfigureAwait(false);
            return rows.AsReadOnly();
        }

        /// <summary>
        /// An invoice is identified by procId and branch together. An unknown or fully deleted
        /// invoice gives an empty list, not an error.
        /// </summary>
        public async Task<IReadOnlyList<InvoiceHistoryLine>> ListLinesAsync(long procId, int branch, CancellationToken cancellationToken)
        {
            SolrorioBranchGuard.Ensure(branchAllowed, branch);
            var rows = new List<InvoiceHistoryLine>();
            await ReadAsync(LinesSql, command =>
            {
                command.Parameters.Add("@procId", SqlDbType.BigInt).Value = procId;
                command.Parameters.Add("@branch", SqlDbType.Int).Value = branch;
            }, r => rows.Add(new InvoiceHistoryLine(Convert.ToInt64(r[0]), Text(r, 1), Text(r, 2), Text(r, 3), Convert.ToDouble(r[4]),
                r.IsDBNull(5) ? (double?)null : Convert.ToDouble(r[5]), r.IsDBNull(6) ? (double?)null : Convert.ToDouble(r[6]),
                r.IsDBNull(7) ? (DateTime?)null : r.GetDateTime(7), Text(r, 8))), cancellationToken).ConfigureAwait(false);
            return rows.AsReadOnly();
        }

        /// <summary>
        /// Runs one query on its own connection. The configure callback adds parameters before the
        /// connection opens, the row callback runs once per record, and the connection is disposed
        /// when the method ends.
        /// </summary>
        private async Task ReadAsync(string sql, Action<SqlCommand> configure, Action<SqlDataReader> row, CancellationToken cancellationToken)
        {
            // Checking before the factory call means a call that is already cancelled never
            // creates a connection.
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                // Gives a clear error when the factory returns null, before CreateCommand would
                // fail with a null reference.
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql; command.CommandTimeout = 30; configure(command);
                    // The factory may hand back a connection that is already open. Opening it
                    // again would throw, so it is only opened when it is not open.
                    if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    // Each row callback reads its columns while the reader is positioned on that
                    // record, so the reader must not be kept past the callback.
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) row(reader);
                }
            }
            // A token cancelled while rows were being read makes the call throw, so the partly or
            // fully filled list is never returned.
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// A DBNull column becomes null. Any other value, numeric or text, is turned into a string
        /// by Convert.ToString.
        /// </summary>
        private static string Text(SqlDataReader reader, int index) { return reader.IsDBNull(index) ? null : Convert.ToString(reader[index]); }
    }

    internal static class SolrorioBranchGuard
    {
        /// <summary>
        /// Shared by both providers. A null delegate allows every branch; otherwise a false result
        /// stops the call with UnauthorizedAccessException.
        /// </summary>
        internal static void Ensure(Func<int, bool> branchAllowed, int branch)
        {
            // Checked before any database call, with the same user message as the item catalog.
            if (branchAllowed != null && !branchAllowed(branch))
                throw new UnauthorizedAccessException("ليس لديك صلاحية قراءة هذا الفرع.");
        }
    }
}
