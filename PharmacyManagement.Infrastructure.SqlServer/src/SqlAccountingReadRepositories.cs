/*
 * Read-only SQL Server queries that feed accounting screens: account and cost-center lookup lists,
 * and a journal history summarised per entry. Each method has a synchronous and an asynchronous
 * form that share one SQL text and the same column mapping. Every call creates its own connection
 * from the injected factory, sets up the command and its parameters, and only then opens the
 * connection. It reads all rows into a list and disposes the connection before returning. No state
 * is shared between calls apart from the factory.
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
    public sealed class SqlAccountingLookupReadRepository : IAccountingLookupReadRepository
    {
        private const string AccountsSql = @"SELECT AccountCode, AccountName, AccountType, ParentAccountCode, IsActive
FROM dbo.AccountsTb WHERE (@ActiveOnly = 0 OR IsActive = 1) ORDER BY AccountCode";
        /// <summary>
        /// Only active cost centers are returned, sorted by name; there is no filter parameter.
        /// </summary>
        private const string CostCentersSql = @"SELECT CostCenterId, CostCenterName
FROM dbo.CostCentersTb WHERE IsActive = 1 ORDER BY CostCenterName";
        /// <summary>
        /// Invoked once per load call; the connection it returns is disposed when the call ends.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;

        public SqlAccountingLookupReadRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        /// <summary>
        /// Maps columns by position: code, name, type, parent code (null when NULL) and active
        /// flag. Name and type are read with GetString, which throws on a NULL value.
        /// </summary>
        public IReadOnlyList<AccountLookupRow> LoadAccounts(bool activeOnly)
        {
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = AccountsSql;
                command.Parameters.Add("@ActiveOnly", SqlDbType.Bit).Value = activeOnly;
                // The connection is opened only after the text and parameter are set, and it is
                // closed by disposal once the rows are buffered.
                connection.Open();
                var rows = new List<AccountLookupRow>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) rows.Add(new AccountLookupRow(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetBoolean(4)));
                // The list is returned behind a read-only wrapper; an empty result gives an empty
                // list, not null.
                return rows.AsReadOnly();
            }
        }

        public async Task<IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(bool activeOnly, CancellationToken cancellationToken)
        {
            // A token that is already cancelled throws before any connection is created. Later
            // cancellation is passed to OpenAsync, ExecuteReaderAsync and each ReadAsync.
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = AccountsSql;
                command.Parameters.Add("@ActiveOnly", SqlDbType.Bit).Value = activeOnly;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                var rows = new List<AccountLookupRow>();
                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add(new AccountLookupRow(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.GetBoolean(4)));
                return rows.AsReadOnly();
            }
        }

        /// <summary>
        /// Each row becomes an integer id and a name.
        /// </summary>
        public IReadOnlyList<CostCenterLookupRow> LoadCostCenters()
        {
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = CostCentersSql;
                connection.Open();
                var rows = new List<CostCenterLookupRow>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) rows.Add(new CostCenterLookupRow(reader.GetInt32(0), reader.GetString(1)));
                return rows.AsReadOnly();
            }
        }

        public async Task<IReadOnlyList<CostCenterLookupRow>> LoadCostCentersAsync(CancellationToken cancellationToken)
        {
            // Same cancellation points as LoadAccountsAsync.
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = CostCentersSql;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                var rows = new List<CostCenterLookupRow>();
                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add(new CostCenterLookupRow(reader.GetInt32(0), reader.GetString(1)));
                return rows.AsReadOnly();
            }
        }
    }

    /// <summary>
    /// Lists journal entries in a date window, one row per entry, with debit and credit totals
    /// summed from its lines.
    /// </summary>
    public sealed class SqlJournalHistoryReadRepository : IJournalHistoryReadRepository
    {
        private const string HistorySql = @"
SELECT e.JournalEntryId, e.EntryDate, ISNULL(e.SourceType, N'Manual'), ISNULL(e.SourceId, N''),
       e.Description, SUM(l.Debit), SUM(l.Credit), e.CreatedBy
FROM dbo.JournalEntriesTb e
INNER JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId = e.JournalEntryId
WHERE e.EntryDate >= @FromDate AND (@ExclusiveEnd IS NULL OR e.EntryDate < @ExclusiveEnd)
  AND (@SourceType = N'' OR e.SourceType = @SourceType)
GROUP BY e.JournalEntryId, e.EntryDate, e.SourceType, e.SourceId, e.Description, e.CreatedBy
ORDER BY e.EntryDate DESC, e.JournalEntryId DESC";
        /// <summary>
        /// Invoked once per load call, as in the lookup repository.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;

        public SqlJournalHistoryReadRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        /// <summary>
        /// A null request throws ArgumentNullException before any connection is made.
        /// </summary>
        public IReadOnlyList<JournalHistoryRow> Load(JournalHistoryReadRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = HistorySql;
                command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = request.From;
                // A null ExclusiveEnd is sent as SQL NULL, which makes the upper bound of the date
                // filter always true, so the window has no end.
                command.Parameters.Add("@ExclusiveEnd", SqlDbType.DateTime).Value = (object)request.ExclusiveEnd ?? DBNull.Value;
                // An empty string disables the source-type filter; any other value must equal the
                // stored SourceType exactly.
                command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = request.SourceType;
                connection.Open();
                var rows = new List<JournalHistoryRow>();
                // Columns 2 and 3 are read without null checks because ISNULL in the query already
                // replaces NULL. Description, the two sums and CreatedBy map NULL to null.
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) rows.Add(new JournalHistoryRow(reader.GetInt32(0), reader.GetDateTime(1), reader.GetString(2), reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? (decimal?)null : reader.GetDecimal(5), reader.IsDBNull(6) ? (decimal?)null : reader.GetDecimal(6), reader.IsDBNull(7) ? null : reader.GetString(7)));
                return rows.AsReadOnly();
            }
        }

        public async Task<IReadOnlyList<JournalHistoryRow>> LoadAsync(JournalHistoryReadRequest request, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the null check, so a cancelled token throws
            // OperationCanceledException even when the request is null.
            cancellationToken.ThrowIfCancellationRequested();
            if (request == null) throw new ArgumentNullException(nameof(request));
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = HistorySql;
                command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = request.From;
                command.Parameters.Add("@ExclusiveEnd", SqlDbType.DateTime).Value = (object)request.ExclusiveEnd ?? DBNull.Value;
                command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = request.SourceType;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                var rows = new List<JournalHistoryRow>();
                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add(new JournalHistoryRow(reader.GetInt32(0), reader.GetDateTime(1), reader.GetString(2), reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? (decimal?)null : reader.GetDecimal(5), reader.IsDBNull(6) ? (decimal?)null : reader.GetDecimal(6), reader.IsDBNull(7) ? null : reader.GetString(7)));
                return rows.AsReadOnly();
            }
        }
    }
}
