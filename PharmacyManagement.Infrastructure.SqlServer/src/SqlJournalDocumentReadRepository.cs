/*
 * Loads one saved journal entry with its lines from SQL Server, synchronously or asynchronously,
 * using one shared query. The query left-joins lines, accounts and cost centers to the entry, so
 * every row repeats the header fields and carries at most one line. Load and LoadAsync both read
 * the header from the first row, then collect lines from that row onward. Each returns null when
 * no entry has the requested id, and Text maps database nulls to null strings.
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
    public sealed class SqlJournalDocumentReadRepository : IJournalDocumentReadRepository
    {
        /// <summary>
        /// Both readers address columns by ordinal: header fields are 0–5 and 14, line fields are
        /// 6–13. Any reordering of this SELECT list has to be mirrored in Load and LoadAsync. An
        /// entry with no lines still yields one row, with all line columns null.
        /// </summary>
        private const string DocumentSql =
            "SELECT e.JournalEntryId,e.EntryDate,e.SourceType,e.SourceId,e.Description,e.CreatedBy,\r\n" +
            "l.JournalEntryLineId,l.AccountCode,a.AccountName,l.Debit,l.Credit,l.LineDescription,l.CostCenterId,c.CostCenterName,e.SystemCurrencyCode\r\n" +
            "FROM dbo.JournalEntriesTb e\r\n" +
            "LEFT JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId\r\n" +
            "LEFT JOIN dbo.AccountsTb a ON a.AccountCode=l.AccountCode\r\n" +
            "LEFT JOIN dbo.CostCentersTb c ON c.CostCenterId=l.CostCenterId\r\n" +
            "WHERE e.JournalEntryId=@Id ORDER BY l.JournalEntryLineId;";
        /// <summary>
        /// Called once per load; the returned connection is disposed when that load finishes.
        /// </summary>
        private readonly Func<SqlConnection> factory;

        public SqlJournalDocumentReadRepository(Func<SqlConnection> factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public JournalDocumentSnapshot Load(JournalDocumentReadRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            using (var connection = factory())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = DocumentSql;
                command.Parameters.Add("@Id", SqlDbType.Int).Value = request.Id;
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    // No row means no journal entry has that id.
                    if (!reader.Read()) return null;
                    int id = reader.GetInt32(0);
                    DateTime date = reader.GetDateTime(1);
                    string type = Text(reader, 2), source = Text(reader, 3), description = Text(reader, 4), user = Text(reader, 5), systemCurrencyCode = Text(reader, 14);
                    var lines = new List<JournalDocumentLine>();
                    // A do-while is used because the first row is already read and also carries
                    // the first line.
                    do
                    {
                        // Skips the null line part of the single row an entry without lines
                        // produces, so such an entry gets an empty line list. The cost center id
                        // may be null, while debit and credit are read as non-null decimals.
                        if (!reader.IsDBNull(6)) lines.Add(new JournalDocumentLine(
                            reader.GetInt32(6), Text(reader, 7), Text(reader, 8), reader.GetDecimal(9), reader.GetDecimal(10), Text(reader, 11),
                            reader.IsDBNull(12) ? (int?)null : reader.GetInt32(12), Text(reader, 13)));
                    } while (reader.Read());
                    return new JournalDocumentSnapshot(id, date, type, source, description, user, lines, systemCurrencyCode);
                }
            }
        }

        public async Task<JournalDocumentSnapshot> LoadAsync(JournalDocumentReadRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using (var connection = factory())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = DocumentSql;
                    // The async path sets a 15-second timeout, whereas the sync path keeps the
                    // command's default.
                    command.CommandTimeout = 15;
                    command.Parameters.Add("@Id", SqlDbType.Int).Value = request.Id;
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
                        int id = reader.GetInt32(0);
                        DateTime date = reader.GetDateTime(1);
                        string type = Text(reader, 2), source = Text(reader, 3), description = Text(reader, 4), user = Text(reader, 5), systemCurrencyCode = Text(reader, 14);
                        var lines = new List<JournalDocumentLine>();
                        do
                        {
                            if (!reader.IsDBNull(6)) lines.Add(new JournalDocumentLine(
                                reader.GetInt32(6), Text(reader, 7), Text(reader, 8), reader.GetDecimal(9), reader.GetDecimal(10), Text(reader, 11),
                                reader.IsDBNull(12) ? (int?)null : reader.GetInt32(12), Text(reader, 13)));
                        } while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false));
                        // If cancellation arrives after the last read, the snapshot already loaded
                        // is discarded rather than returned.
                        cancellationToken.ThrowIfCancellationRequested();
                        return new JournalDocumentSnapshot(id, date, type, source, description, user, lines, systemCurrencyCode);
                    }
                }
            }
            catch (SqlException error) when (cancellationToken.IsCancellationRequested)
            {
                // A SqlException raised while the token is cancelled is rethrown as
                // OperationCanceledException, with the SQL error kept as the inner exception.
                // Other SQL errors propagate unchanged.
                throw new OperationCanceledException("Saved journal read was canceled.", error, cancellationToken);
            }
        }

        /// <summary>
        /// Returns null for a database NULL. Otherwise the column must already be a string, because
        /// GetString does not convert other types.
        /// </summary>
        private static string Text(SqlDataReader reader, int ordinal)
            => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
