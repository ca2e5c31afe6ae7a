// Journal integrity check: entries in a period that have no lines or whose debits and credits
// differ. Read only.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Both the sync and async entry points use Prepare to build the same parameterised command,
    /// and SqlReportResultReader turns its rows into the report result.
    /// </summary>
    public sealed class SqlAccountingIntegrityReadRepository : IAccountingIntegrityReadRepository, IAsyncAccountingIntegrityReadRepository
    {
        // The 0.004 tolerance matches the period-close readiness check, so both screens agree on
        // which entries are unbalanced.
        private const string Query = @"
SELECT e.JournalEntryId AS [رقم القيد], e.EntryDate AS [التاريخ], ISNULL(e.SourceType, N'') AS [المصدر],
       ISNULL(e.SourceId, N'') AS [رقم المرجع], ISNULL(e.Description, N'') AS [البيان],
       COUNT(l.JournalEntryLineId) AS [عدد الأسطر],
       ISNULL(SUM(l.Debit), 0) AS [إجمالي المدين], ISNULL(SUM(l.Credit), 0) AS [إجمالي الدائن],
       ISNULL(SUM(l.Debit), 0) - ISNULL(SUM(l.Credit), 0) AS [الفرق],
       CASE WHEN COUNT(l.JournalEntryLineId) = 0 THEN N'قيد بلا أسطر' ELSE N'القيد غير متوازن' END AS [الحالة]
FROM dbo.JournalEntriesTb e
LEFT JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId = e.JournalEntryId
WHERE e.EntryDate >= @FromDate AND e.EntryDate < DATEADD(DAY, 1, @ToDate)
GROUP BY e.JournalEntryId, e.EntryDate, e.SourceType, e.SourceId, e.Description
HAVING COUNT(l.JournalEntryLineId) = 0 OR ABS(ISNULL(SUM(l.Debit), 0) - ISNULL(SUM(l.Credit), 0)) > 0.004
ORDER BY e.EntryDate, e.JournalEntryId;";
        private readonly Func<SqlConnection> connectionFactory;
        public SqlAccountingIntegrityReadRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        /// <summary>
        /// Takes a fresh connection from the factory and disposes it once the static overload has
        /// read the result.
        /// </summary>
        public OperationalReportResult Load(AccountingIntegrityRequest request)
        {
            using (var connection = connectionFactory()) return Load(connection, request);
        }

        /// <summary>Runs on the caller's connection, opening it when it is still closed.</summary>
        public static OperationalReportResult Load(SqlConnection connection, AccountingIntegrityRequest request)
        {
            // The request is not checked here; Prepare rejects a null request before any command
            // is created.
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            using (var command = Prepare(connection, request))
            {
                // The command is prepared before the connection opens, so a null request fails
                // without any round trip to the server.
                if (connection.State != ConnectionState.Open) connection.Open();
                return SqlReportResultReader.Read(command);
            }
        }

        public async Task<OperationalReportResult> LoadAsync(AccountingIntegrityRequest request, CancellationToken cancellation)
        {
            // A token that is already cancelled stops the call before the factory creates a
            // connection.
            cancellation.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = Prepare(connection, request))
            {
                // Unlike the static Load, this opens the connection without checking its state.
                // The factory must therefore return a closed connection, because opening an open
                // SqlConnection throws.
                await connection.OpenAsync(cancellation).ConfigureAwait(false);
                return await SqlReportResultReader.ReadAsync(command, cancellation).ConfigureAwait(false);
            }
        }

        private static SqlCommand Prepare(SqlConnection connection, AccountingIntegrityRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var command = connection.CreateCommand();
            // The LEFT JOIN keeps entries that have no lines, where the line count is 0 and both
            // totals fall back to 0. Entries with lines are reported only when the absolute
            // difference is over 0.004. For example, debit 100.000 against credit 99.995
            // (difference 0.005) is listed, while 100.000 against 99.996 is not.
            command.CommandTimeout = 30; command.CommandText = Query;
            // FromDate is inclusive. ToDate covers its whole day, because the query compares
            // against ToDate plus one day with a strict less-than.
            command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = request.FromDate;
            command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = request.ToDate;
            return command;
        }
    }
}
