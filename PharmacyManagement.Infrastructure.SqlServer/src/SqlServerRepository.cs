/*
 * Writes accounting vouchers and their journal entries to SQL Server, and reports whether a
 * journal for a given source already exists, so a repeated request can be answered from stored
 * rows instead of being posted again. SqlVoucherPostRepository opens a connection and transaction
 * and looks up an earlier voucher with the same request id under update locks. It then checks the
 * system currency, creates the journal through SqlJournalWriter, inserts the voucher, points the
 * journal's SourceId at the new voucher id and writes an audit row before committing.
 * SqlJournalRequestComparison holds the field-by-field comparison that both repositories use to
 * decide whether stored rows equal a resubmitted request. SqlJournalSubmissionStatusRepository
 * finds a journal by source type and id for its creator and, when an expected request is supplied,
 * reports whether the stored entry matches it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlJournalSubmissionStatusRepository : IJournalSubmissionStatusRepository
    {
        /// <summary>
        /// Called once per lookup; the returned connection is opened here and disposed when the
        /// call ends, so the factory must hand out a connection that is not yet open.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;

        public SqlJournalSubmissionStatusRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException("connectionFactory");
        }

        /// <summary>
        /// Returns id 0 with a null match flag when no journal has this source, and a positive id
        /// with a null flag when the request carries no ExpectedRequest. The flag is set only when
        /// both an entry and an expected request exist.
        /// </summary>
        public async Task<JournalSubmissionStatus> FindAsync(JournalSubmissionStatusRequest request, OperationActor actor, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The prepared request replaces the argument, so every later read of SourceType,
            // SourceId and ExpectedRequest sees the prepared values.
            request = JournalSubmissionStatusService.PrepareRequest(request);
            if (actor == null || string.IsNullOrWhiteSpace(actor.UserName))
                throw new UnauthorizedAccessException("مستخدم قراءة حالة القيد مطلوب.");
            using (var connection = connectionFactory()) {
                await connection.OpenAsync(token).ConfigureAwait(false);
                // Serializable isolation together with the UPDLOCK, HOLDLOCK hints keeps the
                // source key range locked until commit. A concurrent insert for the same source
                // therefore cannot appear between the header read and the line read.
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable)) {
                    try {
                        var id = 0;
                        var date = default(DateTime);
                        string description = null;
                        string storedSystemCurrencyCode = null;
                        bool? matches = null;
                        // TOP (1) means only the first matching row is examined if several
                        // journals share a source.
                        using (var command = new SqlCommand("SELECT TOP (1) JournalEntryId, CreatedBy,EntryDate,Description,SystemCurrencyCode\n" +
                            "FROM dbo.JournalEntriesTb WITH (UPDLOCK, HOLDLOCK)\n" +
                            "WHERE SourceType = @SourceType AND SourceId = @SourceId", connection, transaction)) {
                            command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = request.SourceType;
                            command.Parameters.Add("@SourceId", SqlDbType.NVarChar, 50).Value = request.SourceId;
                            using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false)) {
                                if (await reader.ReadAsync(token).ConfigureAwait(false)) {
                                    // The creator is checked before any value is copied. The actor
                                    // name is trimmed and compared without regard to case, while
                                    // the stored name is compared as read.
                                    if (!string.Equals(Convert.ToString(reader[1]), actor.UserName.Trim(), StringComparison.OrdinalIgnoreCase))
                                        throw new UnauthorizedAccessException("القيد المحفوظ لا يخص مستخدم طلب الاستعادة.");
                                    id = Convert.ToInt32(reader[0]);
                                    // Zero is the not-found marker used below, so a stored id of
                                    // zero or less would be indistinguishable from no entry and is
                                    // rejected.
                                    if (id <= 0) throw new InvalidOperationException("معرّف القيد المحفوظ غير صالح.");
                                    date = reader.GetDateTime(2);
                                    description = reader.IsDBNull(3) ? null : reader.GetString(3);
                                    storedSystemCurrencyCode = reader.IsDBNull(4) ? null : reader.GetString(4);
                                }
                            }
                        }
                        // Lines are read only when a journal was found and the caller supplied an
                        // expected request to compare against.
                        if (id > 0 && request.ExpectedRequest != null) {
                            var lines = new List<JournalLineValues>();
                            // Ordering by JournalEntryLineId returns lines in insertion order,
                            // which Matches relies on because it pairs lines by position.
                            using (var command = new SqlCommand("SELECT AccountCode,Debit,Credit,LineDescription,CostCenterId FROM dbo.JournalEntryLinesTb WHERE JournalEntryId=@Id ORDER BY JournalEntryLineId", connection, transaction)) {
                                command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                                        lines.Add(new JournalLineValues(reader.GetString(0), reader.GetDecimal(1), reader.GetDecimal(2),
                                            reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : (int?)reader.GetInt32(4)));
                            }
                            // The overload that also checks the currency is used, so a stored
                            // entry in another system currency counts as a mismatch.
                            matches = SqlJournalRequestComparison.Matches(request.ExpectedRequest, date, description, lines, storedSystemCurrencyCode);
                        }
                        // A cancellation that arrives after the reads still aborts before commit,
                        // so a cancelled call never returns a status.
                        token.ThrowIfCancellationRequested();
                        transaction.Commit();
                        return new JournalSubmissionStatus(id, matches);
                    }
                    catch {
                        // A failing rollback is swallowed so that the original exception, not the
                        // rollback error, reaches the caller.
                        try { transaction.Rollback(); } catch {}
                        // Once the token is cancelled, any failure is surfaced as
                        // OperationCanceledException, including SqlExceptions that the
                        // cancellation itself caused.
                        if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                        throw;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Compares a journal post request with values read back from the database, and loads those
    /// values for an existing journal id.
    /// </summary>
    public static class SqlJournalRequestComparison
    {
        /// <summary>
        /// Blank text becomes null and other text is trimmed, so null, an empty string and spaces
        /// compare equal, and " Rent " equals "Rent".
        /// </summary>
        private static string Text(string value) { return string.IsNullOrWhiteSpace(value) ? null : value.Trim(); }

        /// <summary>
        /// True only for SourceType "Manual" or "OpeningEntry" whose SourceId parses as a Guid in
        /// the 32-digit "N" form without hyphens and is not Guid.Empty. A hyphenated Guid string
        /// fails the exact parse.
        /// </summary>
        public static bool IsManualIdentity(JournalPostRequest request)
        {
            return request != null &&
                (request.SourceType == "Manual" || request.SourceType == "OpeningEntry") &&
                Guid.TryParseExact(request.SourceId, "N", out Guid identity) &&
                identity != Guid.Empty;
        }

        /// <summary>
        /// The request is prepared first, and the header is compared before the lines, which are
        /// matched pairwise by index. Decimal equality ignores trailing zeros, so an expected debit
        /// of 1.50 equals a stored 1.5.
        /// </summary>
        public static bool Matches(JournalPostRequest expected, DateTime date, string description, IReadOnlyList<JournalLineValues> lines)
        {
            expected = JournalPostService.PrepareRequest(expected);
            if (lines == null) throw new ArgumentNullException("lines");
            // The expected date is passed through SqlDateTime, which rounds it to SQL datetime
            // precision of about 1/300 second, so it can equal the value the column returned. A
            // date outside SqlDateTime's range throws here rather than yielding false.
            if (new System.Data.SqlTypes.SqlDateTime(expected.Date).Value != date || Text(expected.Description) != Text(description) ||
                expected.Lines.Count != lines.Count) return false;
            for (var index = 0; index < lines.Count; index++) {
                var left = expected.Lines[index]; var right = lines[index];
                // A null stored line is a mismatch. Account codes are compared exactly, and
                // descriptions are compared after blank-to-null trimming.
                if (right == null || left.AccountCode != right.AccountCode || left.Debit != right.Debit || left.Credit != right.Credit ||
                    Text(left.Description) != Text(right.Description) || left.CostCenterId != right.CostCenterId) return false;
            }
            return true;
        }

        /// <summary>
        /// A null ExpectedSystemCurrencyCode skips the currency test. Otherwise the stored code is
        /// trimmed and compared ignoring case, so an expected "usd" matches a stored "USD ", and a
        /// stored null fails.
        /// </summary>
        public static bool Matches(JournalPostRequest expected, DateTime date, string description, IReadOnlyList<JournalLineValues> lines,
            string storedSystemCurrencyCode)
        {
            expected = JournalPostService.PrepareRequest(expected);
            return (expected.ExpectedSystemCurrencyCode == null ||
                string.Equals(expected.ExpectedSystemCurrencyCode, Text(storedSystemCurrencyCode), StringComparison.OrdinalIgnoreCase)) &&
                Matches(expected, date, description, lines);
        }

        /// <summary>
        /// Turns a false comparison into JournalAcceptedRequestConflictException carrying the
        /// journal id and the request's source type and id. A missing journal or a wrong creator
        /// still throws from ExistingMatchesAsync itself.
        /// </summary>
        public static void EnsureExistingMatches(SqlConnection connection, SqlTransaction transaction, JournalPostRequest expected, OperationActor actor, int id)
        {
            if (!ExistingMatches(connection, transaction, expected, actor, id))
                throw new JournalAcceptedRequestConflictException(id, expected.SourceType, expected.SourceId);
        }

        /// <summary>
        /// Blocking wrapper for callers without async support; it runs the async comparison with no
        /// cancellation.
        /// </summary>
        public static bool ExistingMatches(SqlConnection connection, SqlTransaction transaction, JournalPostRequest expected, OperationActor actor, int id)
        {
            return ExistingMatchesAsync(connection, transaction, expected, actor, id, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Reads the stored header and lines on the caller's connection and transaction without
        /// lock hints, so how stable the rows stay depends on the caller's transaction. It then
        /// applies the currency-aware Matches.
        /// </summary>
        public static async Task<bool> ExistingMatchesAsync(SqlConnection connection, SqlTransaction transaction, JournalPostRequest expected, OperationActor actor, int id, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            DateTime date; string description; string storedSystemCurrencyCode;
            using (var command = new SqlCommand("SELECT EntryDate,Description,CreatedBy,SystemCurrencyCode FROM dbo.JournalEntriesTb WHERE JournalEntryId=@Id", connection, transaction)) {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false)) {
                    // An id with no header row is an error, not a mismatch, because the caller is
                    // expected to pass an id it already holds.
                    if (!await reader.ReadAsync(token).ConfigureAwait(false)) throw new InvalidOperationException("القيد المعتمد غير موجود.");
                    // A null actor, a blank user name or a different creator all raise
                    // UnauthorizedAccessException before any comparison is made.
                    if (actor == null || string.IsNullOrWhiteSpace(actor.UserName) || !string.Equals(Convert.ToString(reader[2]), actor.UserName.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException("القيد المعتمد لا يخص مستخدم الطلب.");
                    date = reader.GetDateTime(0); description = reader.IsDBNull(1) ? null : reader.GetString(1);
                    storedSystemCurrencyCode = reader.IsDBNull(3) ? null : reader.GetString(3);
                }
            }
            var lines = new List<JournalLineValues>();
            using (var command = new SqlCommand("SELECT AccountCode,Debit,Credit,LineDescription,CostCenterId FROM dbo.JournalEntryLinesTb WHERE JournalEntryId=@Id ORDER BY JournalEntryLineId", connection, transaction)) {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                        lines.Add(new JournalLineValues(reader.GetString(0), reader.GetDecimal(1), reader.GetDecimal(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : (int?)reader.GetInt32(4)));
            }
            return Matches(expected, date, description, lines, storedSystemCurrencyCode);
        }
    }

    /// <summary>
    /// Posts vouchers either once per call or idempotently under a caller-supplied request id,
    /// committing the voucher, its journal and an audit row together.
    /// </summary>
    public sealed class SqlVoucherPostRepository : IAsyncIdempotentVoucherPostRepository, IIdempotentVoucherPostRepository, IVoucherPostRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>
        /// Checked before the connection opens and, when no commit gate is given, again just before
        /// commit. A false result raises UnauthorizedAccessException and so rolls the work back.
        /// </summary>
        private readonly Func<bool> contextCurrent;
        /// <summary>
        /// Optional. When set, the disposable it returns is held for the duration of the commit and
        /// replaces the second contextCurrent check.
        /// </summary>
        private readonly Func<IDisposable> enterCommit;

        /// <summary>
        /// With no context predicate, every post is treated as current.
        /// </summary>
        public SqlVoucherPostRepository(Func<SqlConnection> connectionFactory) : this(connectionFactory, () => true) { }
        public SqlVoucherPostRepository(Func<SqlConnection> connectionFactory, Func<bool> contextCurrent) : this(connectionFactory, contextCurrent, null) { }
        public SqlVoucherPostRepository(Func<SqlConnection> connectionFactory, Func<bool> contextCurrent, Func<IDisposable> enterCommit)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException("connectionFactory");
            this.contextCurrent = contextCurrent ?? throw new ArgumentNullException("contextCurrent");
            this.enterCommit = enterCommit;
        }

        private void EnsureCurrent()
        {
            if (!contextCurrent())
                throw new UnauthorizedAccessException("تغيرت جلسة السند أو مصدره أو صلاحيته قبل الاعتماد.");
        }

        /// <summary>
        /// Posts without a request id, so there is no replay lookup and the request columns stay
        /// empty. The currency check is also skipped when the voucher has no expected currency
        /// code.
        /// </summary>
        public VoucherPostResult Post(DateTime date, PreparedVoucher voucher, OperationActor actor)
        {
            return PostCore(date, voucher, actor, null);
        }

        /// <summary>
        /// Blocking form of PostAsync; it cannot be cancelled.
        /// </summary>
        public VoucherPostResult Post(Guid requestId, DateTime date, PreparedVoucher voucher, OperationActor actor)
        {
            return PostAsync(requestId, date, voucher, actor, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// An idempotent post needs both a non-empty request id and the currency snapshot, because
        /// a replay is matched against the currency stored with the first post.
        /// </summary>
        public async Task<VoucherPostResult> PostAsync(Guid requestId, DateTime date, PreparedVoucher voucher, OperationActor actor, CancellationToken token)
        {
            if (requestId == Guid.Empty) throw new ArgumentException("Empty voucher request identity.", "requestId");
            if (voucher == null || voucher.ExpectedSystemCurrencyCode == null)
                throw new InvalidOperationException("يتطلب طلب السند الثابت لقطة عملة المسودة.");
            return await PostCoreAsync(date, voucher, actor, requestId, token).ConfigureAwait(false);
        }

        private VoucherPostResult PostCore(DateTime date, PreparedVoucher voucher, OperationActor actor, Guid? requestId)
        {
            return PostCoreAsync(date, voucher, actor, requestId, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs the in-transaction work, then commits under the optional gate. In its failure path
        /// it converts the exception according to whether commit had begun, whether rollback
        /// succeeded and whether an earlier request was found.
        /// </summary>
        private async Task<VoucherPostResult> PostCoreAsync(DateTime date, PreparedVoucher voucher, OperationActor actor, Guid? requestId, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (var connection = connectionFactory()) {
                // Checking before opening lets a stale context fail without a database round trip.
                EnsureCurrent();
                await connection.OpenAsync(token).ConfigureAwait(false);
                // The transaction uses the connection's default isolation; stronger locking comes
                // from the hints in the request and currency reads.
                using (var transaction = connection.BeginTransaction()) {
                    var commitStarted = false;
                    // Shared with the inner method so the catch block can learn whether the
                    // request-id lookup found no earlier voucher.
                    var attempt = new AttemptState();
                    try {
                        var result = await PostInTransactionCoreAsync(connection, transaction, date, voucher, actor, requestId, attempt, token).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        // A using statement accepts a null resource, so without enterCommit the
                        // block simply runs with nothing to dispose.
                        using (enterCommit == null ? null : enterCommit()) {
                            token.ThrowIfCancellationRequested();
                            if (enterCommit == null) EnsureCurrent();
                            // The flag is raised before Commit, so an exception thrown by Commit
                            // itself is treated as having an unknown outcome.
                            commitStarted = true;
                            transaction.Commit();
                        }
                        return result;
                    }
                    catch (Exception error)
                    {
                        // Records whether Rollback finished without throwing; only then is it
                        // certain that nothing from this attempt was stored.
                        var rollbackConfirmed = false;
                        try { transaction.Rollback(); rollbackConfirmed = true; }
                        catch {}
                        // Cancellation before commit is reported as OperationCanceledException
                        // when the failure is a SqlException or a cancellation, which is how an
                        // aborted command surfaces.
                        if (!commitStarted && token.IsCancellationRequested && (error is SqlException || error is OperationCanceledException))
                            throw new OperationCanceledException("Voucher write cancelled before commit.", error, token);
                        // VoucherPostRejectedException means that the lookup found no earlier
                        // voucher for this id, that commit never started and that rollback
                        // succeeded. It is not raised for cancellation, authorization or conflict
                        // errors, which are rethrown unchanged.
                        if (requestId.HasValue && attempt.RequestWasAbsent && !commitStarted && rollbackConfirmed && !token.IsCancellationRequested &&
                            !(error is OperationCanceledException) && !(error is UnauthorizedAccessException) &&
                            !(error is VoucherAcceptedRequestConflictException))
                            throw new VoucherPostRejectedException(requestId.Value, error);
                        // Once commit has started for a request id, the server may have committed;
                        // a later call with the same id reaches ReadExistingRequestAsync and
                        // returns the stored voucher if it exists.
                        if (commitStarted && requestId.HasValue) throw new WriteOutcomeUnknownException(requestId.Value, error);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// For callers that own the connection and transaction. Nothing here commits, rolls back or
        /// checks the context predicate.
        /// </summary>
        public static VoucherPostResult PostInTransaction(SqlConnection connection, SqlTransaction transaction, DateTime date, PreparedVoucher voucher, OperationActor actor)
        {
            return PostInTransaction(connection, transaction, date, voucher, actor, null);
        }

        public static VoucherPostResult PostInTransaction(SqlConnection connection, SqlTransaction transaction, DateTime date,
            PreparedVoucher voucher, OperationActor actor, Guid? requestId)
        {
            // A fresh AttemptState is created and then discarded, because only PostCoreAsync reads
            // it.
            return PostInTransactionCoreAsync(connection, transaction, date, voucher, actor, requestId, new AttemptState(), CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>
        /// Performs the replay lookup, currency check, journal creation, voucher insert, journal
        /// relink and audit insert in that order, all inside the given transaction.
        /// </summary>
        private static async Task<VoucherPostResult> PostInTransactionCoreAsync(SqlConnection connection, SqlTransaction transaction, DateTime date,
            PreparedVoucher voucher, OperationActor actor, Guid? requestId, AttemptState attempt, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (voucher == null) throw new ArgumentNullException("voucher");
            if (actor == null) throw new ArgumentNullException("actor");
            if (requestId.HasValue)
            {
                // Repeats PostAsync's checks because the public PostInTransaction overload reaches
                // this method directly.
                if (requestId.Value == Guid.Empty || voucher.ExpectedSystemCurrencyCode == null)
                    throw new InvalidOperationException("هوية السند أو لقطة عملته غير صالحة.");
                // A stored voucher for this id is returned without writing anything; a stored
                // voucher that differs throws inside the lookup.
                var existing = await ReadExistingRequestAsync(connection, transaction, requestId.Value, date, voucher, actor, token).ConfigureAwait(false);
                if (existing != null) return existing;
                // Set only after the locked lookup found no row, so the catch block in
                // PostCoreAsync knows nothing earlier held this id.
                attempt.RequestWasAbsent = true;
            }
            // With a null expected code the check returns at once; otherwise the system currency
            // stays locked until the transaction ends.
            await EnsureExpectedSystemCurrencyAsync(connection, transaction, voucher.ExpectedSystemCurrencyCode, token).ConfigureAwait(false);
            // The journal is created with a null SourceId because the voucher id does not exist
            // yet; the UPDATE below fills it in.
            var journal = await SqlJournalWriter.CreateWithCurrencyAsync(connection, transaction, date, "Voucher", null, voucher.Description,
                actor.UserName, voucher.Lines, voucher.ExpectedSystemCurrencyCode, token, true).ConfigureAwait(false);
            int id;
            // The new VoucherId is captured through OUTPUT INTO a table variable and read back by
            // the final SELECT, which ExecuteScalar returns. The RequestId and RequestCurrencyCode
            // columns are included only for idempotent posts.
            using (var command = new SqlCommand("DECLARE @CreatedVoucher TABLE (VoucherId int);\r\n" +
                "INSERT INTO dbo.AccountingVouchersTb (VoucherType, VoucherDate, PartyName, AccountCode, Amount, Notes, JournalEntryId, CreatedBy" + (requestId.HasValue ? ", RequestId, RequestCurrencyCode" : "") + ")\r\n" +
                "OUTPUT INSERTED.VoucherId INTO @CreatedVoucher\r\n" +
                "VALUES (@VoucherType, @VoucherDate, @PartyName, @AccountCode, @Amount, @Notes, @JournalEntryId, @CreatedBy" + (requestId.HasValue ? ", @RequestId, @RequestCurrencyCode" : "") + ");\r\n" +
                "SELECT VoucherId FROM @CreatedVoucher;", connection, transaction)) {
                if (requestId.HasValue) {
                    command.Parameters.Add("@RequestId", SqlDbType.UniqueIdentifier).Value = requestId.Value;
                    command.Parameters.Add("@RequestCurrencyCode", SqlDbType.NVarChar, 10).Value = voucher.ExpectedSystemCurrencyCode;
                }
                command.Parameters.Add("@VoucherType", SqlDbType.NVarChar, 50).Value = voucher.Type;
                command.Parameters.Add("@VoucherDate", SqlDbType.DateTime).Value = date;
                command.Parameters.Add("@PartyName", SqlDbType.NVarChar, 200).Value = DbText(voucher.PartyName);
                command.Parameters.Add("@AccountCode", SqlDbType.NVarChar, 20).Value = voucher.AccountCode;
                // The parameter is declared as decimal(18,2) with explicit precision and scale.
                var amount = command.Parameters.Add("@Amount", SqlDbType.Decimal);
                amount.Precision = 18;
                amount.Scale = 2;
                amount.Value = voucher.Amount;
                command.Parameters.Add("@Notes", SqlDbType.NVarChar, 500).Value = DbText(voucher.Notes);
                command.Parameters.Add("@JournalEntryId", SqlDbType.Int).Value = journal.Id;
                // The creator is stored trimmed, matching the trimmed name that
                // ReadExistingRequestAsync and ExistingMatchesAsync compare against.
                command.Parameters.Add("@CreatedBy", SqlDbType.NVarChar, 200).Value = DbText(actor.UserName);
                id = Convert.ToInt32(await command.ExecuteScalarAsync(token).ConfigureAwait(false));
            }
            // Links the journal back to the voucher by writing the voucher id as invariant text,
            // so voucher 42 gives SourceId "42", the value ReadExistingRequestAsync later checks.
            // Any row count other than one throws and rolls everything back.
            using (var command = new SqlCommand("UPDATE dbo.JournalEntriesTb\r\nSET SourceId = @VoucherId\r\nWHERE JournalEntryId = @JournalEntryId;", connection, transaction))
            {
                command.Parameters.Add("@VoucherId", SqlDbType.NVarChar, 50).Value = id.ToString(CultureInfo.InvariantCulture);
                command.Parameters.Add("@JournalEntryId", SqlDbType.Int).Value = journal.Id;
                if (await command.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1) throw new InvalidOperationException("تعذر ربط السند بالقيد المحاسبي.");
            }
            // The audit detail formats the amount with "0.##" in the current culture, so 12.50 is
            // written as 12.5 and 12.00 as 12.
            using (var command = new SqlCommand("INSERT INTO dbo.AuditLogTb (UserName, UserRole, ActionName, EntityName, Details)\r\n" +
                "VALUES (@UserName, @UserRole, N'AccountingVoucherCreated', N'AccountingVouchers', @Details)", connection, transaction)) {
                command.Parameters.Add("@UserName", SqlDbType.NVarChar, 200).Value = actor.UserName;
                command.Parameters.Add("@UserRole", SqlDbType.NVarChar, 50).Value = actor.UserRole;
                command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value = "تم إنشاء سند محاسبي. الرقم: " + id + "؛ النوع: " + voucher.Type +
                    "؛ القيمة: " + voucher.Amount.ToString("0.##") + "؛ الحساب المقابل: " + voucher.AccountCode + ".";
                await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            }
            return new VoucherPostResult(id, journal.Id);
        }

        /// <summary>
        /// Returns null when no voucher has this request id. Otherwise it checks the creator, the
        /// voucher fields, the linked journal and the journal's back-link, and returns the stored
        /// ids only if all of them agree.
        /// </summary>
        private static async Task<VoucherPostResult> ReadExistingRequestAsync(SqlConnection connection, SqlTransaction transaction,
            Guid requestId, DateTime date, PreparedVoucher voucher, OperationActor actor, CancellationToken token)
        {
            int id;
            int journalId;
            bool matches;
            // UPDLOCK and HOLDLOCK on the request-id index hold the key range until commit, so a
            // concurrent post with the same id waits here instead of inserting its own row.
            using (var command = new SqlCommand("SELECT VoucherId,VoucherDate,VoucherType,PartyName,AccountCode,Amount,Notes,JournalEntryId,CreatedBy,RequestCurrencyCode\r\n" +
                "FROM dbo.AccountingVouchersTb WITH(UPDLOCK,HOLDLOCK,INDEX(UX_AccountingVouchersTb_RequestId))\r\n" +
                "WHERE RequestId=@RequestId AND RequestId IS NOT NULL", connection, transaction))
            {
                command.Parameters.Add("@RequestId", SqlDbType.UniqueIdentifier).Value = requestId;
                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                {
                    if (!await reader.ReadAsync(token).ConfigureAwait(false)) return null;
                    id = reader.GetInt32(0);
                    journalId = reader.GetInt32(7);
                    // A voucher created by another user, or a blank actor name, raises
                    // UnauthorizedAccessException rather than a conflict.
                    if (string.IsNullOrWhiteSpace(actor.UserName) ||
                        !string.Equals(reader.IsDBNull(8) ? null : reader.GetString(8), actor.UserName.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException("السند المعتمد لا يخص مستخدم الطلب.");
                    // The date is rounded through SqlDateTime before comparing. Party name and
                    // notes are compared after blank-to-null trimming, while type, account code
                    // and currency code are compared exactly and with case.
                    matches = new System.Data.SqlTypes.SqlDateTime(date).Value == reader.GetDateTime(1) &&
                        voucher.Type == reader.GetString(2) && NormalizeText(voucher.PartyName) == NormalizeText(reader.IsDBNull(3) ? null : reader.GetString(3)) &&
                        voucher.AccountCode == reader.GetString(4) && voucher.Amount == reader.GetDecimal(5) &&
                        NormalizeText(voucher.Notes) == NormalizeText(reader.IsDBNull(6) ? null : reader.GetString(6)) &&
                        voucher.ExpectedSystemCurrencyCode == (reader.IsDBNull(9) ? null : reader.GetString(9));
                    // A second row for the same request id is treated as a broken uniqueness rule
                    // rather than being ignored.
                    if (await reader.ReadAsync(token).ConfigureAwait(false)) throw new InvalidOperationException("هوية السند ليست فريدة.");
                }
            }
            // Any differing voucher field makes this a conflicting reuse of the request id.
            if (!matches) throw new VoucherAcceptedRequestConflictException(requestId, id, journalId);
            // Rebuilds the journal request this post would have written, with the voucher id as
            // SourceId, so the stored journal can be compared with it.
            var journalRequest = new JournalPostRequest(date, "Voucher", id.ToString(CultureInfo.InvariantCulture), voucher.Description, voucher.Lines);
            if (!await SqlJournalRequestComparison.ExistingMatchesAsync(connection, transaction, journalRequest, actor, journalId, token).ConfigureAwait(false))
                throw new VoucherAcceptedRequestConflictException(requestId, id, journalId);
            // The journal must still point back to this voucher with SourceType "Voucher" and
            // SourceId equal to the voucher id text; a missing row or any other link throws.
            using (var command = new SqlCommand("SELECT SourceType,SourceId FROM dbo.JournalEntriesTb WHERE JournalEntryId=@Id", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = journalId;
                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                    if (!await reader.ReadAsync(token).ConfigureAwait(false) || reader.IsDBNull(0) || reader.GetString(0) != "Voucher" || reader.IsDBNull(1) || reader.GetString(1) != journalRequest.SourceId)
                        throw new InvalidOperationException("ربط السند المعتمد بالقيد غير صالح.");
            }
            return new VoucherPostResult(id, journalId, true);
        }

        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Passes only when exactly one row is flagged as system currency and its trimmed code
        /// equals the expected code, ignoring case. No row, a null code, another code or a second
        /// flagged row all throw. TABLOCK with HOLDLOCK keeps the table locked until the
        /// transaction ends.
        /// </summary>
        private static async Task EnsureExpectedSystemCurrencyAsync(SqlConnection connection, SqlTransaction transaction, string expectedCode, CancellationToken token)
        {
            if (expectedCode == null) return;
            using (var command = new SqlCommand("SELECT CurrencyCode FROM dbo.CurrencySettingsTb WITH(TABLOCK,HOLDLOCK) WHERE IsSystemCurrency=1", connection, transaction))
            using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
            {
                if (!await reader.ReadAsync(token).ConfigureAwait(false) || reader.IsDBNull(0) || !string.Equals(reader.GetString(0).Trim(), expectedCode, StringComparison.OrdinalIgnoreCase) ||
                    await reader.ReadAsync(token).ConfigureAwait(false))
                    throw new InvalidOperationException("تغيرت عملة النظام أو إعدادها غير صالح؛ أعد تحميل السند ومراجعة المبلغ قبل الحفظ.");
            }
        }

        /// <summary>
        /// Blank text is stored as SQL NULL and other text is trimmed, which is the same form that
        /// NormalizeText compares on replay.
        /// </summary>
        private static object DbText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// A reference object is used because async methods cannot take ref or out parameters, yet
        /// the caller must see the flag after the awaited call throws.
        /// </summary>
        private sealed class AttemptState
        {
            internal bool RequestWasAbsent;
        }
    }
}
