/*
 * Performs customer create, update or cancel requests against SQL Server, keyed by a caller-chosen
 * RequestId, and reads back a checked receipt. FinalizeAsync validates the request table's schema,
 * runs the submit batch inside a client transaction under a per-request application lock, and
 * commits through an optional gate. It then re-reads the request, audit and customer rows, which
 * Map cross-checks. A repeated RequestId from the same owner writes nothing and returns the first
 * stored result instead of writing twice, and ResolveAsync reads that stored result without
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PharmacyManagement.Application;
using System.Text.RegularExpressions;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlCustomerMasterWriteRepository : ICustomerMasterWriteRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>
        /// When true, the post-commit verification query waits three seconds before reading.
        /// ValidateSchemaAsync then refuses to run unless the database name and an extended
        /// property match the patterns it checks.
        /// </summary>
        private readonly bool ownedPostCommitDelay;
        /// <summary>
        /// Seconds allowed for the submit batch, which the constructor limits to 1 through 30. The
        /// verification, resolve and schema queries use a fixed 10 instead.
        /// </summary>
        private readonly int commandTimeout;
        /// <summary>
        /// Optional callback invoked with the actor right before commit. A null return blocks the
        /// commit, and the returned object is disposed after Commit returns.
        /// </summary>
        private readonly Func<OperationActor, System.IDisposable> commitGate;
        /// <summary>
        /// Single-row read joining the request row to its audit entry and to the resulting
        /// customer. Map reads it by fixed position: 0-13 are request columns, 14-18 audit columns
        /// and 19-22 customer columns.
        /// </summary>
        private const string Projection = @"
SELECT r.RequestId,r.RequestKind,r.TargetCustomerId,r.CustomerName,r.PhoneNumber,r.CustomerAddress,r.OwnerUser,r.OwnerRole,
       r.Outcome,r.CustomerId,r.AuditId,r.ExecutedUser,r.ExecutedRole,r.FinalizedAtUtc,
       a.UserName,a.UserRole,a.ActionName,a.EntityName,a.Details,
       c.CustomerId,c.CustomerName,c.PhoneNumber,c.CustomerAddress
FROM dbo.CustomerMasterRequestsTb r
LEFT JOIN dbo.AuditLogTb a ON a.AuditId=r.AuditId
LEFT JOIN dbo.CustomersBillsTb c ON c.CustomerId=r.CustomerId
WHERE r.RequestId=@RequestId;";

        /// <summary>
        /// Serializes all work on one RequestId, since the resource name embeds the GUID. The lock
        /// is owned by the surrounding transaction, so it is released at commit or rollback. Any
        /// negative result, such as a wait longer than 10 seconds, raises 51068, which
        /// FinalizeAsync turns into a rejection.
        /// </summary>
        private const string LockSql = @"
DECLARE @LockResult int,@Resource nvarchar(255)=N'PharmacyManagement.CustomerWrite.'+CONVERT(nvarchar(36),@RequestId);
EXEC @LockResult=sys.sp_getapplock @Resource=@Resource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;
IF @LockResult<0 THROW 51068,N'تعذر قفل محاولة العميل؛ لم تنفذ كتابة من هذا الطلب.',1;";

        /// <summary>
        /// The public entry uses the maximum 30-second timeout and no verification delay.
        /// </summary>
        public SqlCustomerMasterWriteRepository(Func<SqlConnection> connectionFactory, Func<OperationActor, System.IDisposable> commitGate = null) : this(connectionFactory, false, 30, commitGate) { }
        internal SqlCustomerMasterWriteRepository(Func<SqlConnection> connectionFactory, bool ownedPostCommitDelay, int commandTimeout, Func<OperationActor, System.IDisposable> commitGate = null)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            if (commandTimeout <= 0 || commandTimeout > 30) throw new ArgumentOutOfRangeException(nameof(commandTimeout));
            this.ownedPostCommitDelay = ownedPostCommitDelay; this.commandTimeout = commandTimeout; this.commitGate = commitGate;
        }
        /// <summary>
        /// The batch opens no transaction of its own; it relies on the one FinalizeAsync opens,
        /// which also owns the lock. If a request row already exists, only its owner is compared
        /// and nothing is written. That comparison uses binary collation plus DATALENGTH, because
        /// trailing spaces are otherwise ignored. Otherwise, cancel stores outcome 2 with a null
        /// customer. Create or update first rejects a phone held by another customer (an update
        /// excludes its own target) and stores outcome 1. Every new request writes an audit row
        /// whose SCOPE_IDENTITY becomes AuditId. Customer id '0' is excluded from lookups and
        /// refused from the sequence.
        /// </summary>
        private static string SubmitSql() => @"
SET NOCOUNT ON;SET XACT_ABORT ON;
BEGIN TRY
" + LockSql + @"
  DECLARE @Present bit=0,@CustomerId nvarchar(50),@AuditId int,@Outcome tinyint,
          @StoredUser nvarchar(200),@StoredRole nvarchar(50),@AuditAction nvarchar(100),@AuditDetails nvarchar(1000);
  SELECT @Present=1,@StoredUser=OwnerUser,@StoredRole=OwnerRole
  FROM dbo.CustomerMasterRequestsTb WITH(UPDLOCK,HOLDLOCK) WHERE RequestId=@RequestId;
  IF @Present=1
  BEGIN
    IF @StoredUser COLLATE Latin1_General_100_BIN2<>@OwnerUser COLLATE Latin1_General_100_BIN2
       OR DATALENGTH(@StoredUser)<>DATALENGTH(@OwnerUser)
       OR @StoredRole COLLATE Latin1_General_100_BIN2<>@OwnerRole COLLATE Latin1_General_100_BIN2
       OR DATALENGTH(@StoredRole)<>DATALENGTH(@OwnerRole)
       THROW 51062,N'محاولة العميل لا تخص هذا المالك.',1;
  END
  ELSE
  BEGIN
    IF @Cancel=1
    BEGIN
      SET @Outcome=2;SET @CustomerId=NULL;
      SET @AuditAction=N'CustomerWriteCanceled';SET @AuditDetails=@CanceledAuditDetails;
    END
    ELSE
    BEGIN
      IF EXISTS(SELECT 1 FROM dbo.CustomersBillsTb WITH(UPDLOCK,HOLDLOCK)
        WHERE PhoneNumber=@Phone AND CustomerId<>N'0' AND (@Kind=1 OR CustomerId<>@TargetId))
        THROW 51063,N'رقم الهاتف مسجل لعميل آخر. ابحث عنه أو استخدم رقمًا مختلفًا.',1;
      IF @Kind=1
      BEGIN
        SELECT @CustomerId=CONVERT(nvarchar(50),NEXT VALUE FOR dbo.Seq_CustomerId);
        IF @CustomerId IS NULL OR LEN(@CustomerId)=0 OR @CustomerId=N'0'
          THROW 51064,N'تسلسل معرف العميل غير صالح.',1;
        INSERT dbo.CustomersBillsTb(CustomerId,CustomerName,PhoneNumber,CustomerAddress,TotalSpent,InvoiceDate,EmployeeName,InvoiceNotes)
        VALUES(@CustomerId,@Name,@Phone,@Address,0,SYSUTCDATETIME(),N'إدارة العملاء',NULL);
        SET @AuditAction=N'CustomerCreated';
      END
      ELSE
      BEGIN
        SELECT @CustomerId=CustomerId FROM dbo.CustomersBillsTb WITH(UPDLOCK,HOLDLOCK) WHERE CustomerId=@TargetId AND CustomerId<>N'0';
        IF @CustomerId IS NULL THROW 51061,N'لم يعد سجل العميل موجودًا. حدّث القائمة ثم حاول مجددًا.',1;
        UPDATE dbo.CustomersBillsTb SET CustomerName=@Name,PhoneNumber=@Phone,CustomerAddress=@Address WHERE CustomerId=@CustomerId AND CustomerId<>N'0';
        SET @AuditAction=N'CustomerUpdated';
      END;
      SET @Outcome=1;
      SET @AuditDetails=N'معرّف العميل: '+@CustomerId+N'، الاسم: '+@Name;
    END;
    INSERT dbo.AuditLogTb(UserName,UserRole,ActionName,EntityName,Details)
      VALUES(@ExecutedUser,@ExecutedRole,@AuditAction,N'Customer',@AuditDetails);
    SET @AuditId=CONVERT(int,SCOPE_IDENTITY());
    INSERT dbo.CustomerMasterRequestsTb
      (RequestId,RequestKind,TargetCustomerId,CustomerName,PhoneNumber,CustomerAddress,OwnerUser,OwnerRole,
       Outcome,CustomerId,AuditId,ExecutedUser,ExecutedRole,FinalizedAtUtc)
      VALUES(@RequestId,@Kind,@TargetId,@Name,@Phone,@Address,@OwnerUser,@OwnerRole,
       @Outcome,@CustomerId,@AuditId,@ExecutedUser,@ExecutedRole,SYSUTCDATETIME());
  END;
END TRY
BEGIN CATCH
  THROW;
END CATCH";
        /// <summary>
        /// When delay is true, prefixes a three-second WAITFOR so the read starts well after the
        /// commit.
        /// </summary>
        private static string ProjectionCommandText(bool delay) => (delay ? "WAITFOR DELAY '00:00:03';" : "") + Projection;
        /// <summary>
        /// Takes the same per-request lock inside its own short transaction, so the read waits for
        /// any submit in progress on this RequestId to commit or roll back. It never writes.
        /// </summary>
        private static string ResolveSql => @"
SET NOCOUNT ON;SET XACT_ABORT ON;
BEGIN TRY
  BEGIN TRANSACTION;
" + LockSql + @"
SELECT r.RequestId,r.RequestKind,r.TargetCustomerId,r.CustomerName,r.PhoneNumber,r.CustomerAddress,r.OwnerUser,r.OwnerRole,
       r.Outcome,r.CustomerId,r.AuditId,r.ExecutedUser,r.ExecutedRole,r.FinalizedAtUtc,
       a.UserName,a.UserRole,a.ActionName,a.EntityName,a.Details,
       c.CustomerId,c.CustomerName,c.PhoneNumber,c.CustomerAddress
FROM dbo.CustomerMasterRequestsTb r
LEFT JOIN dbo.AuditLogTb a ON a.AuditId=r.AuditId
LEFT JOIN dbo.CustomersBillsTb c ON c.CustomerId=r.CustomerId
WHERE r.RequestId=@RequestId;
  COMMIT TRANSACTION;
END TRY
BEGIN CATCH
  IF XACT_STATE()<>0 ROLLBACK TRANSACTION;
  THROW;
END CATCH;";
        private static void Bind(SqlCommand command, CustomerMasterWriteRequest request, OperationActor actor, bool cancel)
        {
            command.Parameters.Add("@RequestId", SqlDbType.UniqueIdentifier).Value = request.RequestId;
            command.Parameters.Add("@Kind", SqlDbType.TinyInt).Value = (byte)request.Kind;
            command.Parameters.Add("@TargetId", SqlDbType.NVarChar, 50).Value = request.TargetCustomerId;
            command.Parameters.Add("@Name", SqlDbType.NVarChar, 200).Value = request.CustomerName;
            command.Parameters.Add("@Phone", SqlDbType.NVarChar, 50).Value = request.PhoneNumber;
            command.Parameters.Add("@Address", SqlDbType.NVarChar, 300).Value = request.Address;
            command.Parameters.Add("@OwnerUser", SqlDbType.NVarChar, 200).Value = request.OwnerUser;
            command.Parameters.Add("@OwnerRole", SqlDbType.NVarChar, 50).Value = request.OwnerRole;
            command.Parameters.Add("@ExecutedUser", SqlDbType.NVarChar, 200).Value = actor.UserName;
            command.Parameters.Add("@ExecutedRole", SqlDbType.NVarChar, 50).Value = actor.UserRole;
            command.Parameters.Add("@Cancel", SqlDbType.Bit).Value = cancel;
            // The cancel audit text is built from the RequestId, so Map can rebuild the identical
            // string and compare it exactly.
            command.Parameters.Add("@CanceledAuditDetails", SqlDbType.NVarChar, 1000).Value = CancelDetails(request.RequestId);
        }
        private static string CancelDetails(Guid id) => "محاولة حفظ العميل أغلقت دون كتابة: " + id.ToString("D");
        /// <summary>
        /// Maps database NULL to null, so the != comparisons in Map treat a missing joined row as a
        /// mismatch.
        /// </summary>
        private static string Text(SqlDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetString(index);
        /// <summary>
        /// Turns one projection row into a receipt after checking that it belongs to this request.
        /// It requires the same RequestId and the same owner, compared ordinally. It also requires
        /// an audit row whose user, role, action and details equal what the submit batch would have
        /// written for the stored kind and outcome.
        /// </summary>
        private static CustomerMasterWriteReceipt Map(SqlDataReader reader, CustomerMasterWriteRequest request)
        {
            if (reader.GetGuid(0) != request.RequestId) throw new InvalidOperationException("معرف استجابة المحاولة مختلف.");
            string storedUser = reader.GetString(6), storedRole = reader.GetString(7);
            // C# string != is ordinal and length-aware, matching the binary plus DATALENGTH
            // comparison in the batch.
            if (storedUser != request.OwnerUser || storedRole != request.OwnerRole) throw new UnauthorizedAccessException("المحاولة لا تخص مالك الطلب.");
            var kind = (CustomerMasterWriteKind)reader.GetByte(1); var outcome = (CustomerMasterWriteOutcome)reader.GetByte(8);
            var actionId = Text(reader, 9); var customerName = reader.GetString(3); var phone = reader.GetString(4); var address = reader.GetString(5);
            // Rebuilds the audit action the batch chose: a canceled outcome takes precedence over
            // kind, Create gives created, and any other kind gives updated.
            var action = outcome == CustomerMasterWriteOutcome.Canceled ? "CustomerWriteCanceled" : kind == CustomerMasterWriteKind.Create ? "CustomerCreated" : "CustomerUpdated";
            // For a committed write with customer id 42, details are the fixed prefix, then 42,
            // then the separator and the stored name, which is the same concatenation the batch
            // performs.
            var details = outcome == CustomerMasterWriteOutcome.Canceled ? CancelDetails(request.RequestId)
                : "معرّف العميل: " + actionId + "، الاسم: " + customerName;
            // Also rejects byte values outside the enums, since the casts above accept any byte.
            // Columns 11 and 12 hold the executor stored on the request row and must equal the
            // audit row's user and role.
            if (!Enum.IsDefined(typeof(CustomerMasterWriteKind), kind) || !Enum.IsDefined(typeof(CustomerMasterWriteOutcome), outcome)
                || Text(reader, 14) != reader.GetString(11) || Text(reader, 15) != reader.GetString(12)
                || Text(reader, 16) != action || Text(reader, 17) != "Customer" || Text(reader, 18) != details)
                throw new InvalidOperationException("سجل محاولة العميل لا يملك تدقيقًا مطابقًا.");
            // Reports whether the stored request has the same kind, target, name, phone and
            // address as this call's request. A reused RequestId with different data yields false
            // rather than an error.
            bool intendSame = kind == request.Kind && reader.GetString(2) == request.TargetCustomerId
                && customerName == request.CustomerName && phone == request.PhoneNumber && address == request.Address;
            // Requires a committed outcome and a customer row that still holds the stored id,
            // name, phone and address, with a NULL customer address read as empty. A canceled
            // request, or a customer changed afterwards, yields false.
            bool actualSame = outcome == CustomerMasterWriteOutcome.Committed && actionId == Text(reader, 19)
                && customerName == Text(reader, 20) && phone == Text(reader, 21) && address == (Text(reader, 22) ?? string.Empty);
            // Column 10 is AuditId and column 13 is FinalizedAtUtc.
            return new CustomerMasterWriteReceipt(request.RequestId, actionId, reader.GetInt32(10), reader.GetDateTime(13),
                intendSame, actualSame, outcome);
        }
        /// <summary>
        /// Refuses to proceed unless dbo.CustomerMasterRequestsTb has every expected column with
        /// the expected shape. It also needs a single-column primary key on RequestId and the named
        /// check constraint, enabled and trusted.
        /// </summary>
        private async System.Threading.Tasks.Task ValidateSchemaAsync(SqlConnection connection, System.Threading.CancellationToken token)
        {
            // Each shape is type:max_length:nullable, where max_length is in bytes, so
            // nvarchar(50) appears as 100. Only CustomerId may be NULL.
            var expected = new Dictionary<string, string>(StringComparer.Ordinal) { { "RequestId", "uniqueidentifier:16:0" }, { "RequestKind", "tinyint:1:0" },
                { "TargetCustomerId", "nvarchar:100:0" }, { "CustomerName", "nvarchar:400:0" }, { "PhoneNumber", "nvarchar:100:0" }, { "CustomerAddress", "nvarchar:600:0" },
                { "OwnerUser", "nvarchar:400:0" }, { "OwnerRole", "nvarchar:100:0" }, { "Outcome", "tinyint:1:0" }, { "CustomerId", "nvarchar:100:1" },
                { "AuditId", "int:4:0" }, { "ExecutedUser", "nvarchar:400:0" }, { "ExecutedRole", "nvarchar:100:0" }, { "FinalizedAtUtc", "datetime2:8:0" } };
            using (var command = new SqlCommand(@"SELECT c.name,t.name,c.max_length,c.is_nullable,c.is_computed,c.is_identity,c.scale
FROM sys.columns c JOIN sys.types t ON t.user_type_id=c.user_type_id WHERE c.object_id=OBJECT_ID(N'dbo.CustomerMasterRequestsTb');", connection))
            {
                command.CommandTimeout = 10;
                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                    {
                        string name = reader.GetString(0);
                        // Unlisted columns are ignored. Each listed column is removed once
                        // checked, so leftover entries afterwards mean missing columns.
                        if (expected.TryGetValue(name, out string shape))
                        {
                            var actual = reader.GetString(1) + ":" + reader.GetInt16(2).ToString() + ":" + (reader.GetBoolean(3) ? "1" : "0");
                            // Computed or identity columns fail, and FinalizedAtUtc must be
                            // datetime2 with scale 7.
                            if (actual != shape || reader.GetBoolean(4) || reader.GetBoolean(5) || (name == "FinalizedAtUtc" && reader.GetByte(6) != 7))
                                throw new CustomerMasterWriteRejectedException("مخطط محاولة العميل غير متوافق؛ راجع ترحيل قاعدة البيانات.", null);
                            expected.Remove(name);
                        }
                    }
            }
            if (expected.Count != 0) throw new CustomerMasterWriteRejectedException("يلزم تثبيت ترحيل محاولة العميل قبل الحفظ أو التحقق.", null);
            using (var command = new SqlCommand(@"SELECT CASE WHEN
EXISTS(SELECT 1 FROM sys.indexes i JOIN sys.index_columns k ON k.object_id=i.object_id AND k.index_id=i.index_id
JOIN sys.columns c ON c.object_id=k.object_id AND c.column_id=k.column_id
WHERE i.object_id=OBJECT_ID(N'dbo.CustomerMasterRequestsTb') AND i.is_primary_key=1 AND i.is_unique=1 AND i.is_disabled=0
AND k.key_ordinal=1 AND c.name=N'RequestId'
AND (SELECT COUNT(*) FROM sys.index_columns x WHERE x.object_id=i.object_id AND x.index_id=i.index_id AND x.key_ordinal>0)=1)
AND EXISTS(SELECT 1 FROM sys.check_constraints WHERE parent_object_id=OBJECT_ID(N'dbo.CustomerMasterRequestsTb')
 AND name=N'CK_CustomerMasterRequestsTb_Request' AND is_disabled=0 AND is_not_trusted=0)
THEN 1 ELSE 0 END;", connection))
            {
                command.CommandTimeout = 10;
                // The CASE yields 1 only when both the key and the constraint conditions hold;
                // anything else, including a missing table, rejects.
                if (Convert.ToInt32(await command.ExecuteScalarAsync(token).ConfigureAwait(false)) != 1)
                    throw new CustomerMasterWriteRejectedException("مفتاح أو قيد محاولة العميل غير صالح.", null);
            }
            // The delay is accepted only on a database whose name matches the sandbox pattern and
            // that carries the named property holding 32 lowercase hex characters.
            if (ownedPostCommitDelay)
            {
                using (var command = new SqlCommand("SELECT DB_NAME(),CONVERT(nvarchar(64),value) FROM sys.extended_properties WHERE class=0 AND name=N'QaTest.Owner';", connection))
                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                    if (!(await reader.ReadAsync(token).ConfigureAwait(false)) || !Regex.IsMatch(reader.GetString(0), @"\APharmacyConcurrency_[0-9]{14}_[0-9a-f]{8}_sandbox\z")
                        || !Regex.IsMatch(reader.GetString(1), @"\A[0-9a-f]{32}\z"))
                        throw new CustomerMasterWriteRejectedException("حقن تأخير الالتزام مسموح في نسخة مملوكة مولدة فقط.", null);
            }
        }
        /// <summary>
        /// Submit and Cancel share FinalizeAsync. Cancel records a canceled outcome instead of
        /// writing a customer, unless the RequestId already has a row.
        /// </summary>
        public System.Threading.Tasks.Task<CustomerMasterWriteReceipt> SubmitAsync(CustomerMasterWriteRequest request, OperationActor actor,
            Action authorizeBeforeSend, System.Threading.CancellationToken token) => FinalizeAsync(request, actor, authorizeBeforeSend, token, false);
        public System.Threading.Tasks.Task<CustomerMasterWriteReceipt> CancelAsync(CustomerMasterWriteRequest request, OperationActor actor,
            Action authorizeBeforeSend, System.Threading.CancellationToken token) => FinalizeAsync(request, actor, authorizeBeforeSend, token, true);
        private async System.Threading.Tasks.Task<CustomerMasterWriteReceipt> FinalizeAsync(CustomerMasterWriteRequest request, OperationActor actor,
            Action authorizeBeforeSend, System.Threading.CancellationToken token, bool cancel)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // sent means the batch may have reached the server, and commitAttempted means Commit
            // was called. Before sending, failures become rejections, except that
            // UnauthorizedAccessException is rethrown as is. After sending, failures become
            // outcome-unknown carrying the RequestId. SQL errors 51061-51064 and 51068 always
            // become rejections, because they stop the batch before its writes commit.
            bool sent = false, commitAttempted = false;
            try
            {
                using (var connection = connectionFactory())
                {
                    await connection.OpenAsync(token).ConfigureAwait(false);
                    // The schema is checked on every call, before any authorization.
                    await ValidateSchemaAsync(connection, token).ConfigureAwait(false);
                    // Authorization runs between two cancellation checks, so cancellation or a
                    // failed authorization stops the call before anything is sent.
                    token.ThrowIfCancellationRequested(); authorizeBeforeSend(); token.ThrowIfCancellationRequested();
                    // Any exception inside rolls the transaction back. A failing rollback is
                    // ignored so that the original exception propagates.
                    using (var transaction = connection.BeginTransaction())
                        try
                        {
                            using (var command = new SqlCommand(SubmitSql(), connection, transaction))
                            {
                                command.CommandTimeout = commandTimeout;
                                Bind(command, request, actor, cancel);
                                // Set before execution, because once execution starts the server
                                // may have applied the batch.
                                sent = true;
                                // CancellationToken.None keeps the token from aborting the batch
                                // midway; cancellation is checked again only after the batch
                                // returns.
                                await command.ExecuteNonQueryAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
                            }
                            // Authorization is repeated after the writes but before commit, so a
                            // failure here rolls everything back.
                            token.ThrowIfCancellationRequested(); authorizeBeforeSend(); token.ThrowIfCancellationRequested();
                            using (var lease = commitGate?.Invoke(actor))
                            {
                                // A configured gate that returns no lease blocks the commit. This
                                // UnauthorizedAccessException is rethrown unwrapped because
                                // commitAttempted is still false.
                                if (commitGate != null && lease == null) throw new UnauthorizedAccessException("تغيرت الجلسة أو الصلاحية قبل اعتماد حفظ العميل.");
                                commitAttempted = true; transaction.Commit();
                            }
                        }
                        catch { try { transaction.Rollback(); } catch { } throw; }
                    // Runs on the same connection after commit, outside any transaction. It reads
                    // either what the batch wrote or the row that already existed.
                    using (var verification = new SqlCommand(ProjectionCommandText(ownedPostCommitDelay), connection))
                    {
                        verification.CommandTimeout = 10;
                        Bind(verification, request, actor, cancel);
                        // CancellationToken.None makes sure a committed write is still verified
                        // after cancellation.
                        using (var reader = await verification.ExecuteReaderAsync(System.Threading.CancellationToken.None).ConfigureAwait(false))
                        {
                            if (!(await reader.ReadAsync(System.Threading.CancellationToken.None).ConfigureAwait(false))) throw new InvalidOperationException("لم يرجع مصدر الحفظ إثباتًا.");
                            var receipt = Map(reader, request);
                            // A second row or a second result set is rejected, since RequestId is
                            // the primary key and exactly one row is expected.
                            bool more = await reader.ReadAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
                            if (!more) more = await reader.NextResultAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
                            if (more) throw new InvalidOperationException("إثبات المحاولة ليس فريدًا.");
                            return receipt;
                        }
                    }
                }
            }
            catch (CustomerMasterWriteRejectedException) { throw; }
            catch (SqlException e) when ((e.Number >= 51061 && e.Number <= 51064) || e.Number == 51068)
            { throw new CustomerMasterWriteRejectedException(e.Message, e); }
            catch (UnauthorizedAccessException) when (!commitAttempted) { throw; }
            catch (Exception e)
            {
                // Reaching here once sent is set, including a Map failure after commit, reports
                // the outcome as unknown so the caller can resolve it by RequestId.
                if (sent) throw new CustomerMasterWriteOutcomeUnknownException(request.RequestId, e);
                throw new CustomerMasterWriteRejectedException("لم ترسل كتابة العميل إلى SQL؛ أصلح السبب ثم حاول بنفس المحاولة.", e);
            }
        }
        /// <summary>
        /// Reports the stored result for a RequestId without writing. The status holds a receipt
        /// from Map when a request row exists, or null when none does. Because ResolveSql takes the
        /// per-request lock, the read happens only after any submit in progress on the same
        /// RequestId ends.
        /// </summary>
        public async System.Threading.Tasks.Task<CustomerMasterWriteStatus> ResolveAsync(CustomerMasterWriteRequest request, OperationActor actor, System.Threading.CancellationToken token)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            using (var connection = connectionFactory())
            {
                await connection.OpenAsync(token).ConfigureAwait(false);
                // Nothing is wrapped here: schema, lock and Map errors propagate as thrown,
                // including SqlException 51068 when the lock wait times out.
                await ValidateSchemaAsync(connection, token).ConfigureAwait(false);
                using (var command = new SqlCommand(ResolveSql, connection))
                {
                    command.CommandTimeout = 10;
                    Bind(command, request, actor, false);
                    using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                    {
                        CustomerMasterWriteReceipt receipt = null;
                        if (await reader.ReadAsync(token).ConfigureAwait(false))
                        {
                            receipt = Map(reader, request);
                            if (await reader.ReadAsync(token).ConfigureAwait(false)) throw new InvalidOperationException("حالة المحاولة ليست فريدة.");
                        }
                        // The single SELECT must be the only result set.
                        if (await reader.NextResultAsync(token).ConfigureAwait(false)) throw new InvalidOperationException("حالة المحاولة متعددة النتائج.");
                        token.ThrowIfCancellationRequested();
                        return new CustomerMasterWriteStatus(receipt);
                    }
                }
            }
        }
    }
}
