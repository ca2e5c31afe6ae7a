/*
 * Reports whether a voucher submission identified by its request id was already posted, and
 * whether the stored voucher and its journal entry match what the caller expected to post. Inside
 * one serializable transaction it reads the voucher row, then the linked journal header, then the
 * journal lines. Every stored row must belong to the requesting user. Both the voucher fields and
 * the rebuilt journal are compared with the prepared request. The transaction only reads, and it
 * is committed once all checks pass.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlVoucherSubmissionStatusRepository : IVoucherSubmissionStatusRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        public SqlVoucherSubmissionStatusRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }
        /// <summary>
        /// Normalises optional text: null, empty or whitespace becomes null, and anything else is
        /// trimmed. This makes such values compare equal whether they are stored as NULL or as
        /// blanks.
        /// </summary>
        static string Text(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        /// <summary>
        /// Reads a nullable string column, returning null for SQL NULL.
        /// </summary>
        static string ReadText(SqlDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetString(index);
        public async Task<VoucherSubmissionStatus> FindAsync(VoucherSubmissionStatusRequest request, OperationActor actor, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The request and the voucher it expects are normalised by the application services
            // before any database access, so comparisons use the prepared values.
            request = VoucherSubmissionStatusService.PrepareRequest(request);
            // A missing actor or a blank user name throws UnauthorizedAccessException before a
            // connection is opened.
            if (actor == null || string.IsNullOrWhiteSpace(actor.UserName)) throw new UnauthorizedAccessException("مستخدم قراءة حالة السند مطلوب.");
            var expected = request.ExpectedRequest;
            var voucher = VoucherPostService.PrepareRequest(expected);
            using (var connection = connectionFactory())
            {
                await connection.OpenAsync(token).ConfigureAwait(false);
                // If any step throws, the catch attempts a rollback and ignores errors from it.
                // When the token has been cancelled it throws OperationCanceledException instead
                // of the original exception.
                using (var transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable))
                    try
                    {
                        int id = 0; int journalId = 0; bool matches = false;
                        // Looks up the voucher by RequestId through the named index, holding locks
                        // until commit. When no row is found, id stays 0.
                        using (var command = new SqlCommand("SELECT VoucherId,VoucherDate,VoucherType,PartyName,AccountCode,Amount,Notes,JournalEntryId,CreatedBy,RequestCurrencyCode\nFROM dbo.AccountingVouchersTb WITH(HOLDLOCK,INDEX(UX_AccountingVouchersTb_RequestId))\nWHERE RequestId=@RequestId AND RequestId IS NOT NULL", connection, transaction))
                        {
                            command.Parameters.Add("@RequestId", System.Data.SqlDbType.UniqueIdentifier).Value = expected.RequestId.Value;
                            using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false)) if (await reader.ReadAsync(token).ConfigureAwait(false))
                                {
                                    // The stored creator must equal the trimmed user name,
                                    // ignoring case; otherwise UnauthorizedAccessException is
                                    // thrown.
                                    if (!string.Equals(ReadText(reader, 8), actor.UserName.Trim(), StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("السند المعتمد لا يخص مستخدم طلب الاستعادة.");
                                    id = reader.GetInt32(0); journalId = reader.GetInt32(7); if (id <= 0 || journalId <= 0) throw new InvalidOperationException("معرفات السند المعتمد غير صالحة.");
                                    // The expected date is first converted to SqlDateTime so it
                                    // takes the same rounding as the stored datetime column. Party
                                    // name and notes are compared after normalising with Text.
                                    matches = new System.Data.SqlTypes.SqlDateTime(expected.Date).Value == reader.GetDateTime(1) && voucher.Type == reader.GetString(2) && Text(voucher.PartyName) == Text(ReadText(reader, 3)) && voucher.AccountCode == reader.GetString(4) && voucher.Amount == reader.GetDecimal(5) && Text(voucher.Notes) == Text(ReadText(reader, 6)) && voucher.ExpectedSystemCurrencyCode == ReadText(reader, 9);
                                    // A second row for the same RequestId throws rather than
                                    // choosing one of the rows.
                                    if (await reader.ReadAsync(token).ConfigureAwait(false)) throw new InvalidOperationException("هوية السند ليست فريدة.");
                                }
                        }
                        // The journal is checked only when a voucher was found.
                        if (id > 0)
                        {
                            DateTime date; string description;
                            // The journal header must exist, have the same creator, and name this
                            // voucher as its source, with SourceType Voucher and SourceId equal to
                            // the voucher id as an invariant-culture string.
                            using (var command = new SqlCommand("SELECT EntryDate,Description,CreatedBy,SourceType,SourceId FROM dbo.JournalEntriesTb WITH(HOLDLOCK) WHERE JournalEntryId=@Id", connection, transaction))
                            { command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = journalId; using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false)) { if (!await reader.ReadAsync(token).ConfigureAwait(false)) throw new InvalidOperationException("قيد السند المعتمد غير موجود."); if (!string.Equals(ReadText(reader, 2), actor.UserName.Trim(), StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("قيد السند لا يخص مستخدم طلب الاستعادة."); if (ReadText(reader, 3) != "Voucher" || ReadText(reader, 4) != id.ToString(System.Globalization.CultureInfo.InvariantCulture)) throw new InvalidOperationException("ربط السند بالقيد غير صالح."); date = reader.GetDateTime(0); description = ReadText(reader, 1); } }
                            var lines = new System.Collections.Generic.List<PharmacyManagement.Domain.JournalLineValues>();
                            // Lines are read in JournalEntryLineId order, so the comparison sees
                            // them in insertion order.
                            using (var command = new SqlCommand("SELECT AccountCode,Debit,Credit,LineDescription,CostCenterId FROM dbo.JournalEntryLinesTb WITH(HOLDLOCK) WHERE JournalEntryId=@Id ORDER BY JournalEntryLineId", connection, transaction))
                            { command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = journalId; using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false)) while (await reader.ReadAsync(token).ConfigureAwait(false)) lines.Add(new PharmacyManagement.Domain.JournalLineValues(reader.GetString(0), reader.GetDecimal(1), reader.GetDecimal(2), ReadText(reader, 3), reader.IsDBNull(4) ? (int?)null : reader.GetInt32(4))); }
                            // Rebuilds the journal request that posting this voucher would
                            // produce, using the voucher id as the source id.
                            var journal = new JournalPostRequest(expected.Date, "Voucher", id.ToString(System.Globalization.CultureInfo.InvariantCulture), voucher.Description, voucher.Lines);
                            // Matches is called before the && operator, so the journal is always
                            // compared, even when the voucher fields already differ.
                            matches = SqlJournalRequestComparison.Matches(journal, date, description, lines) && matches;
                        }
                        // Cancellation is checked once more before the commit. When no voucher is
                        // found, both ids are 0 and the match flag is null.
                        token.ThrowIfCancellationRequested(); transaction.Commit(); return new VoucherSubmissionStatus(id, journalId, id > 0 ? matches : (bool?)null);
                    }
                    catch { try { transaction.Rollback(); } catch { } if (token.IsCancellationRequested) throw new OperationCanceledException(token); throw; }
            }
        }
    }
}
