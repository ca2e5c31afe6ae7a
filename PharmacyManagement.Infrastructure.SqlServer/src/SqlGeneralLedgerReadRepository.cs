/*
 * Reads general-ledger figures for one account from the journal tables.
 * SqlAccountBalanceReadRepository returns a single signed balance, debits minus credits, up to an
 * optional exclusive cut-off. SqlGeneralLedgerReadRepository runs one two-statement batch that
 * yields an opening balance and then the period's lines with a running balance, and returns them
 * as a DataTable with period totals or as a list of rows. Both classes open a fresh connection
 * from the injected factory for each call. When cancellation interrupts a SqlException, both
 * rethrow it as OperationCanceledException.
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
    /// <summary>
    /// Returns debits minus credits for one account code, counting only entries dated before
    /// ExclusiveEnd when it is set.
    /// </summary>
    public sealed class SqlAccountBalanceReadRepository : IAccountBalanceReadRepository
    {
        /// <summary>
        /// ISNULL turns the SUM of an account with no lines into 0, so the scalar is never NULL; a
        /// positive result means debits outweigh credits.
        /// </summary>
        private const string BalanceSql = @"SELECT ISNULL(SUM(l.Debit - l.Credit), 0)
FROM dbo.JournalEntryLinesTb l
INNER JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId
WHERE l.AccountCode = @AccountCode
  AND (@ExclusiveEnd IS NULL OR e.EntryDate < @ExclusiveEnd);";
        private readonly Func<SqlConnection> connectionFactory;

        public SqlAccountBalanceReadRepository(Func<SqlConnection> connectionFactory)
        { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        public async Task<decimal> LoadAsync(AccountBalanceReadRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The token is checked here before a connection is created and again after the scalar
            // returns, so a cancellation that arrives while the query runs still ends in an
            // exception.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using (var connection = connectionFactory())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = BalanceSql; command.CommandTimeout = 15;
                    command.Parameters.Add("@AccountCode", SqlDbType.NVarChar, 20).Value = request.AccountCode;
                    // A null ExclusiveEnd is sent as DBNull, which makes the date condition true
                    // for every row and so sums the whole history of the account.
                    command.Parameters.Add("@ExclusiveEnd", SqlDbType.DateTime2).Value = (object)request.ExclusiveEnd ?? DBNull.Value;
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    object value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The scalar is a decimal that is never null, thanks to ISNULL in the SQL, so
                    // Convert.ToDecimal only unboxes it.
                    return Convert.ToDecimal(value);
                }
            }
            catch (SqlException error) when (cancellationToken.IsCancellationRequested)
            {
                // The filter applies only when the token was canceled, so other SQL errors pass
                // through unchanged, and callers see one exception type for cancellation.
                throw new OperationCanceledException("Account balance read was canceled.", error, cancellationToken);
            }
        }

        /// <summary>
        /// Blocking version of LoadAsync that sends the same SQL and parameters but sets no command
        /// timeout of its own.
        /// </summary>
        public decimal Load(AccountBalanceReadRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = BalanceSql;
                command.Parameters.Add("@AccountCode", SqlDbType.NVarChar, 20).Value = request.AccountCode;
                command.Parameters.Add("@ExclusiveEnd", SqlDbType.DateTime2).Value = (object)request.ExclusiveEnd ?? DBNull.Value;
                connection.Open();
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }
    }

    /// <summary>
    /// Builds an account statement for a date range: an opening balance, then each journal line in
    /// order with a running balance that continues from that opening figure.
    /// </summary>
    public sealed class SqlGeneralLedgerReadRepository : IGeneralLedgerReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        /// <summary>
        /// The first statement stores the balance before FromDate in a variable. The second reads
        /// it back as a one-row result set. The third lists the lines and adds the variable to a
        /// windowed SUM. The source-type, opening-entry and cost-center filters appear word for
        /// word in both queries, so the opening balance and the listed lines cover the same set of
        /// entries; change them together. Example: opening 100, a line with debit 50, then a line
        /// with credit 30, gives running balances of 150 and 120.
        /// </summary>
        private const string LedgerSql = @"DECLARE @OpeningBalance DECIMAL(18, 2);
SELECT @OpeningBalance = CASE WHEN @IncludePreviousBalance = 1 THEN ISNULL(SUM(l.Debit - l.Credit), 0) ELSE 0 END
FROM dbo.JournalEntryLinesTb l
INNER JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId
WHERE l.AccountCode = @AccountCode
  AND e.EntryDate < @FromDate
  AND (@SourceType IS NULL OR ISNULL(e.SourceType, N'Manual') = @SourceType)
  AND (@IncludeOpeningEntries = 1 OR ISNULL(e.SourceType, N'Manual') <> N'OpeningEntry')
  AND (@CostCenterId IS NULL OR (@CostCenterId = 0 AND l.CostCenterId IS NULL) OR l.CostCenterId = @CostCenterId);

SELECT @OpeningBalance AS PreviousBalance;

SELECT e.EntryDate AS [التاريخ],
       e.JournalEntryId AS [رقم المستند],
       ISNULL(e.SourceType, N'Manual') AS [نوع المستند],
       ISNULL(e.SourceId, N'') AS [رقم المرجع],
       ISNULL(c.CostCenterName, N'') AS [مركز التكلفة],
       e.Description AS [البيان],
       l.Debit AS [مدين],
       l.Credit AS [دائن],
       @OpeningBalance + SUM(l.Debit - l.Credit) OVER (ORDER BY e.EntryDate, e.JournalEntryId, l.JournalEntryLineId ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW) AS [الرصيد]
FROM dbo.JournalEntryLinesTb l
INNER JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId
LEFT JOIN dbo.CostCentersTb c ON c.CostCenterId = l.CostCenterId
WHERE l.AccountCode = @AccountCode
  AND e.EntryDate >= @FromDate AND e.EntryDate < DATEADD(DAY, 1, @ToDate)
  AND (@SourceType IS NULL OR ISNULL(e.SourceType, N'Manual') = @SourceType)
  AND (@IncludeOpeningEntries = 1 OR ISNULL(e.SourceType, N'Manual') <> N'OpeningEntry')
  AND (@CostCenterId IS NULL OR (@CostCenterId = 0 AND l.CostCenterId IS NULL) OR l.CostCenterId = @CostCenterId)
ORDER BY e.EntryDate, e.JournalEntryId, l.JournalEntryLineId;";

        public SqlGeneralLedgerReadRepository(Func<SqlConnection> connectionFactory)
        { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        /// <summary>
        /// Reads the batch into a nine-column DataTable and adds up the period's debits and credits
        /// as it goes. It returns the opening balance, the two totals and the closing balance.
        /// </summary>
        public async Task<GeneralLedgerTableRead> LoadTableAsync(GeneralLedgerReadRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using (var connection = connectionFactory())
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Serializable isolation keeps the range locks of the first SELECT until
                    // commit, so no entry can be added between the opening-balance statement and
                    // the line listing, and the two stay consistent.
                    using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                    using (var command = CreateCommand(connection, transaction, request))
                    {
                        // previous has no initial value because the first result set must assign
                        // it or the method throws. The totals and the closing balance start at
                        // zero.
                        decimal periodDebit = default(decimal), periodCredit = default(decimal), previous, ending = default(decimal);
                        int rows = 0;
                        var table = CreateLedgerTable();
                        using (SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // The first result set always holds exactly one row, since a variable
                            // assignment over an aggregate yields one row. A missing row means the
                            // batch did not run as expected.
                            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                                throw new InvalidOperationException("Opening balance result was missing.");
                            previous = reader.GetDecimal(0);
                            if (!await reader.NextResultAsync(cancellationToken).ConfigureAwait(false))
                                throw new InvalidOperationException("Ledger rows result was missing.");
                            // The table rows below are filled by position, so any change to the
                            // number of SELECT columns must be mirrored here and in
                            // CreateLedgerTable.
                            if (reader.FieldCount != 9) throw new InvalidOperationException("Ledger row was incomplete.");
                            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                            {
                                // A NULL debit or credit counts as zero in the totals but is kept
                                // as DBNull in the table, so the displayed cell stays empty.
                                decimal debit = reader.IsDBNull(6) ? decimal.Zero : reader.GetDecimal(6);
                                decimal credit = reader.IsDBNull(7) ? decimal.Zero : reader.GetDecimal(7);
                                // Rows arrive in running-balance order, so after the loop ending
                                // holds the last line's running balance, which is the closing
                                // balance.
                                ending = reader.GetDecimal(8);
                                periodDebit += debit; periodCredit += credit; rows++;
                                table.Rows.Add(new object[]
                                {
                                    reader.GetDateTime(0), reader.GetInt32(1), reader.IsDBNull(2) ? (object)DBNull.Value : reader.GetString(2),
                                    reader.IsDBNull(3) ? (object)DBNull.Value : reader.GetString(3), reader.IsDBNull(4) ? (object)DBNull.Value : reader.GetString(4),
                                    reader.IsDBNull(5) ? (object)DBNull.Value : reader.GetString(5),
                                    reader.IsDBNull(6) ? (object)DBNull.Value : reader.GetDecimal(6),
                                    reader.IsDBNull(7) ? (object)DBNull.Value : reader.GetDecimal(7), ending
                                });
                            }
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        // The commit only ends the read transaction and releases its range locks;
                        // the batch writes nothing to any table.
                        transaction.Commit();
                        cancellationToken.ThrowIfCancellationRequested();
                        // With no lines in the period the closing balance equals the opening
                        // balance. Example: opening 100 and no rows returns 100, not the default
                        // of 0 still held in ending.
                        return new GeneralLedgerTableRead(table, previous, periodDebit, periodCredit, rows == 0 ? previous : ending);
                    }
                }
            }
            catch (SqlException error) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException("General ledger read was canceled.", error, cancellationToken);
            }
        }

        /// <summary>
        /// Both load methods share this command, so the SQL and its parameter types are defined in
        /// one place. The caller owns and disposes the returned command.
        /// </summary>
        private SqlCommand CreateCommand(SqlConnection connection, SqlTransaction transaction, GeneralLedgerReadRequest request)
        {
            SqlCommand command = connection.CreateCommand(); command.Transaction = transaction; command.CommandTimeout = 15; command.CommandText = LedgerSql;
            command.Parameters.Add("@AccountCode", SqlDbType.NVarChar, 20).Value = request.AccountCode;
            // ToDate is sent as it is, and the SQL adds one day to it. A ToDate at midnight
            // therefore includes that whole day. A ToDate that carries a time of day moves the end
            // to the same time on the next day.
            command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = request.FromDate;
            command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = request.ToDate;
            command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = (object)request.SourceType ?? DBNull.Value;
            command.Parameters.Add("@IncludePreviousBalance", SqlDbType.Bit).Value = request.IncludePreviousBalance;
            command.Parameters.Add("@IncludeOpeningEntries", SqlDbType.Bit).Value = request.IncludeOpeningEntries;
            // A null CostCenterId selects every line, 0 selects only lines without a cost center,
            // and any other value selects that exact cost center.
            command.Parameters.Add("@CostCenterId", SqlDbType.Int).Value = (object)request.CostCenterId ?? DBNull.Value;
            return command;
        }

        /// <summary>
        /// The column names and types follow the SELECT aliases and value types in order, so the
        /// positional object arrays added in LoadTableAsync fit this layout.
        /// </summary>
        private static DataTable CreateLedgerTable()
        {
            var table = new DataTable();
            string[] columns = { "التاريخ", "رقم المستند", "نوع المستند", "رقم المرجع", "مركز التكلفة", "البيان", "مدين", "دائن", "الرصيد" };
            Type[] types = { typeof(DateTime), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(decimal) };
            for (int i = 0; i < columns.Length; i++) table.Columns.Add(columns[i], types[i]);
            return table;
        }

        /// <summary>
        /// Same batch, transaction and checks as LoadTableAsync, but it returns typed rows and the
        /// opening balance without adding up totals. NULL text and amounts become null instead of
        /// DBNull.
        /// </summary>
        public async Task<GeneralLedgerReadResult> LoadAsync(GeneralLedgerReadRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using (var connection = connectionFactory())
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                    using (var command = CreateCommand(connection, transaction, request))
                    {
                        List<GeneralLedgerReadRow> rows = new List<GeneralLedgerReadRow>();
                        decimal previous;
                        using (SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                        {
                            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                                throw new InvalidOperationException("Opening balance result was missing.");
                            previous = reader.GetDecimal(0);
                            if (!await reader.NextResultAsync(cancellationToken).ConfigureAwait(false))
                                throw new InvalidOperationException("Ledger rows result was missing.");
                            if (reader.FieldCount != 9)
                                throw new InvalidOperationException("Ledger row was incomplete.");
                            // The ninth column is read without a null check, since the running
                            // balance is the opening balance plus a windowed SUM.
                            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                                rows.Add(new GeneralLedgerReadRow(reader.GetDateTime(0), reader.GetInt32(1),
                                    reader.IsDBNull(2) ? null : reader.GetString(2),
                                    reader.IsDBNull(3) ? null : reader.GetString(3),
                                    reader.IsDBNull(4) ? null : reader.GetString(4),
                                    reader.IsDBNull(5) ? null : reader.GetString(5),
                                    reader.IsDBNull(6) ? (decimal?)null : reader.GetDecimal(6),
                                    reader.IsDBNull(7) ? (decimal?)null : reader.GetDecimal(7), reader.GetDecimal(8)));
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        transaction.Commit();
                        cancellationToken.ThrowIfCancellationRequested();
                        return new GeneralLedgerReadResult(rows, previous);
                    }
                }
            }
            catch (SqlException error) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException("General ledger read was canceled.", error, cancellationToken);
            }
        }
    }
}
