// Operational report sources (SqlOperationalReportQueries) run against SQL Server, and the shared
// reader that turns one result set into an OperationalReportResult.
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
    /// Runs one report query per call on a fresh connection and hands the executing command to the
    /// shared result reader.
    /// </summary>
    public sealed class SqlOperationalReportRepository : IOperationalReportAsyncRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        public SqlOperationalReportRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        /// <summary>
        /// The command is prepared before the connection opens, because it needs an open connection
        /// only when it executes.
        /// </summary>
        public OperationalReportResult Load(OperationalReportRequest request)
        {
            using (var connection = connectionFactory())
            using (var command = Prepare(connection, request))
            {
                connection.Open();
                return SqlReportResultReader.Read(command);
            }
        }

        public async Task<OperationalReportResult> LoadAsync(OperationalReportRequest request, CancellationToken cancellationToken)
        {
            // A pre-cancelled request never asks the factory for a connection.
            cancellationToken.ThrowIfCancellationRequested();
            // Checked here as well as in Prepare, so a null request fails before a connection is
            // created.
            if (request == null) throw new ArgumentNullException(nameof(request));
            using (var connection = connectionFactory())
            using (var command = Prepare(connection, request))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                return await SqlReportResultReader.ReadAsync(command, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The sync and async loads share this one command, so their SQL and parameters cannot
        /// drift apart. @Take is the request's row cap; @ToDate is already the exclusive end.
        /// </summary>
        private static SqlCommand Prepare(SqlConnection connection, OperationalReportRequest request)
        {
            // Guards the synchronous Load, which has no null check of its own.
            if (request == null) throw new ArgumentNullException(nameof(request));
            var command = connection.CreateCommand();
            // The limit is 30 seconds per report on both the synchronous and the asynchronous
            // path.
            command.CommandTimeout = 30;
            command.CommandText = SqlOperationalReportQueries.Get(request.Kind, request.ViewMode);
            // The cap comes from the MaximumRows constant and is the same for every request.
            command.Parameters.Add("@Take", SqlDbType.Int).Value = OperationalReportRequest.MaximumRows;
            // A null search becomes an empty string, which the report queries read as no filter,
            // as in "@Search = N''" in the net-sales query.
            command.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = request.SearchText ?? string.Empty;
            // Both dates are sent as SQL datetime. The queries treat the range as half-open, so a
            // single day runs from that day's midnight up to, but not including, the next
            // midnight.
            command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = request.FromDate;
            command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = request.ToDateExclusive;
            return command;
        }
    }

    /// <summary>
    /// Reads the first result set: column names and types in order, DBNull turned into null.
    /// </summary>
    internal static class SqlReportResultReader
    {
        /// <summary>
        /// Reads every row of the first result set into memory; any further result sets are not
        /// read.
        /// </summary>
        internal static OperationalReportResult Read(SqlCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                var rows = new List<object[]>();
                while (reader.Read()) rows.Add(Values(reader));
                // Column names and types are taken from the still-open reader after the rows, so
                // an empty result still reports its columns.
                return new OperationalReportResult(Columns(reader), rows);
            }
        }

        internal static async Task<OperationalReportResult> ReadAsync(SqlCommand command, CancellationToken cancellation)
        {
            // When the token fires mid-query, SqlClient can raise a SqlException rather than an
            // OperationCanceledException. The catch below turns that case into an
            // OperationCanceledException so callers see one cancellation type, and other SQL
            // errors pass through unchanged.
            try
            {
                using (var reader = await command.ExecuteReaderAsync(cancellation).ConfigureAwait(false))
                {
                    var rows = new List<object[]>();
                    while (await reader.ReadAsync(cancellation).ConfigureAwait(false)) rows.Add(Values(reader));
                    return new OperationalReportResult(Columns(reader), rows);
                }
            }
            catch (SqlException exception) when (cancellation.IsCancellationRequested)
            { throw new OperationCanceledException("Report read was canceled.", exception, cancellation); }
        }

        /// <summary>
        /// Adds one entry per field in result order, using the names the query gives, such as the
        /// Arabic aliases in the fast-movement query, and the .NET type of each column.
        /// </summary>
        private static List<OperationalReportColumn> Columns(SqlDataReader reader)
        {
            var columns = new List<OperationalReportColumn>();
            for (int index = 0; index < reader.FieldCount; index++) columns.Add(new OperationalReportColumn(reader.GetName(index), reader.GetFieldType(index)));
            return columns;
        }

        /// <summary>
        /// GetValues fills the array in column order, and each DBNull becomes null so report
        /// consumers need to check only for null.
        /// </summary>
        private static object[] Values(SqlDataReader reader)
        {
            var values = new object[reader.FieldCount]; reader.GetValues(values);
            for (int index = 0; index < values.Length; index++) if (values[index] == DBNull.Value) values[index] = null;
            return values;
        }
    }
}
