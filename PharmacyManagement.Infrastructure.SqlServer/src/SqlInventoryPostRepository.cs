/*
 * Posts pharmacy stock movements to SQL Server inside one transaction and reads stock back for
 * display. Post locks the request's source id, replays a matching stored movement if one exists,
 * and otherwise calls ExecuteStockOperation. That method updates the medicine quantity, writes a
 * movement row, an optional journal entry and an audit row. InventoryMovementJournalMapping turns
 * a quantity change into a two-line journal, in a prepare step that validates cost before any
 * write and a commit step that writes it. SqlInventoryOperationReadRepository loads the medicine
 * list, and one medicine's quantity with its movements, under a serializable transaction.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Post owns its connection and transaction. The static entry points work inside a transaction
    /// the caller already holds, and leave commit or rollback to that caller.
    /// </summary>
    public sealed class SqlInventoryPostRepository : IInventoryPostRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>
        /// Optional hook called with the actor around Commit. The IDisposable it returns is
        /// disposed right after Commit; when the hook is null, Commit runs without it.
        /// </summary>
        private readonly Func<OperationActor,IDisposable> commitGate;
        public SqlInventoryPostRepository(Func<SqlConnection> connectionFactory,Func<OperationActor,IDisposable> commitGate=null)
        {
            this.connectionFactory=connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            this.commitGate=commitGate;
        }
        public InventoryPostResult Post(InventoryPostRequest request,OperationActor actor)
        {
            using(SqlConnection connection=connectionFactory())
            {
                connection.Open();
                using(SqlTransaction transaction=connection.BeginTransaction())
                {
                    // newSource is set only through the callback when no stored movement matched.
                    // committed is set before Commit runs, so a failure inside the gate or Commit
                    // rethrows the original exception.
                    bool newSource=false,committed=false;
                    try
                    {
                        var result=PostInTransactionCore(connection,transaction,request,actor,()=>newSource=true);
                        committed=true;
                        // A null hook leaves the using with a null resource, which C# allows; it
                        // just skips disposal.
                        using(commitGate?.Invoke(actor)) transaction.Commit();
                        return result;
                    }
                    catch(Exception ex)
                    {
                        bool rolledBack=false;
                        // A rollback failure is swallowed so the original exception is the one
                        // that surfaces.
                        try{transaction.Rollback();rolledBack=true;}catch{}
                        // The wrapper exception is thrown only when this call would have created a
                        // new movement and the rollback is known to have succeeded. A replayed
                        // request, or an uncertain rollback, rethrows the original exception
                        // unchanged.
                        if(newSource && !committed && rolledBack) throw new InventoryPostNotCommittedException(request.SourceId,ex.Message,ex);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the settings table does not exist. UPDLOCK with HOLDLOCK keeps the
        /// checked rows or range locked until the transaction ends, so the mode cannot change while
        /// the post is running.
        /// </summary>
        public static bool IsFullCommercialModeRequested(SqlConnection connection,SqlTransaction transaction)
        {
            if(connection==null)throw new ArgumentNullException(nameof(connection));
            using(var command=new SqlCommand(@"IF OBJECT_ID('dbo.CommercialOperationalSettingsTb', 'U') IS NULL SELECT CAST(0 AS BIT)
ELSE SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.CommercialOperationalSettingsTb WITH (UPDLOCK, HOLDLOCK) WHERE SettingKey = N'Mode' AND SettingValue = N'FullCommercial') THEN 1 ELSE 0 END AS BIT);",connection,transaction))
                return Convert.ToBoolean(command.ExecuteScalar());
        }

        public static InventoryPostResult PostInTransaction(SqlConnection connection,SqlTransaction transaction,InventoryPostRequest request,OperationActor actor)=>PostInTransactionCore(connection,transaction,request,actor,null);

        /// <summary>
        /// The steps run in a fixed order: lock the source id, look for a committed copy, then
        /// write. The lookup is only reliable once the lock is held, because another transaction
        /// with the same id waits at LockRequest.
        /// </summary>
        private static InventoryPostResult PostInTransactionCore(
            SqlConnection connection,
            SqlTransaction transaction,
            InventoryPostRequest request,
            OperationActor actor,
            Action onNewSource)
        {
            if(request==null)throw new ArgumentNullException(nameof(request));
            if(actor==null)throw new ArgumentNullException(nameof(actor));
            LockRequest(connection,transaction,request.SourceId);
            InventoryPostResult committed=FindCommittedRequest(connection,transaction,request,actor);
            if(committed!=null)return committed;
            onNewSource?.Invoke();
            // OpeningStock and Adjustment pass the request quantity as the final on-hand amount.
            // The other kinds pass a delta, negated for Issue. For example, Issue 5 gives a delta
            // of -5, Receipt 5 gives +5, and Adjustment 40 sets the quantity to 40. The unit
            // amount is passed as cost for Receipt, as price for Issue, and otherwise as null.
            bool allocation=request.Kind==InventoryPostKind.OpeningStock || request.Kind==InventoryPostKind.Adjustment;
            return ExecuteStockOperation(connection,transaction,request.SourceType,request.SourceId,
                request.MedicineName,allocation?request.Quantity:(int?)null,
                allocation?(int?)null:(request.Kind==InventoryPostKind.Issue?-request.Quantity:request.Quantity),
                request.Kind==InventoryPostKind.Receipt?request.UnitAmount:(decimal?)null,
                request.Kind==InventoryPostKind.Issue?request.UnitAmount:(decimal?)null,
                request.Notes,request.Caption,request.AuditAction,actor.UserName,actor.UserRole);
        }

        private static void LockRequest(SqlConnection connection,SqlTransaction transaction,string sourceId)
        {
            // The source id must be 1 to 50 letters, digits, underscores or hyphens. A null id
            // fails here too, through the empty-string substitute.
            if(!Regex.IsMatch(sourceId ?? string.Empty,"^[A-Za-z0-9_-]{1,50}$"))throw new InvalidOperationException("مرجع حركة المخزون غير صالح.");
            using(var command=new SqlCommand(@"DECLARE @Result int;
EXEC @Result=sys.sp_getapplock @Resource=@Resource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=15000;
SELECT @Result;",connection,transaction))
            {
                // The id is upper-cased in the lock name, so ids that differ only in case share
                // one lock. The lock owner is the transaction, so it is released at commit or
                // rollback.
                command.Parameters.Add("@Resource",SqlDbType.NVarChar,255).Value="Pharmacy.InventoryPost."+sourceId.ToUpperInvariant();
                // sp_getapplock returns a negative code when it cannot grant the lock, including
                // after the 15-second timeout.
                if(Convert.ToInt32(command.ExecuteScalar())<0)throw new InvalidOperationException("تعذر تأكيد حركة المخزون الآن؛ أعد محاولة الطلب نفسه.");
            }
        }

        private static InventoryPostResult FindCommittedRequest(
            SqlConnection connection,SqlTransaction transaction,
            InventoryPostRequest request,OperationActor actor)
        {
            InventoryPostResult result=null;
            // The requested unit amount is selected back as a column so it arrives as the same
            // decimal(18,2) value SQL Server would store. This lets object.Equals compare it
            // directly with the stored UnitCost or UnitPrice.
            using(var command=new SqlCommand(@"SELECT SourceId,SourceType,MedName,QuantityBefore,QuantityAfter,QuantityDelta,UnitCost,UnitPrice,Notes,CreatedBy,@UnitAmount AS RequestedUnitAmount
FROM dbo.InventoryMovementsTb WHERE SourceId=@SourceId AND SourceType IN (N'OpeningStock',N'StockAdjustment',N'StockReceipt',N'StockIssue');",connection,transaction))
            {
                command.Parameters.Add("@SourceId",SqlDbType.NVarChar,50).Value=request.SourceId;
                var amount=command.Parameters.Add("@UnitAmount",SqlDbType.Decimal);
                amount.Precision=18;amount.Scale=2;
                amount.Value=request.UnitAmount.HasValue ? (object)request.UnitAmount.Value : DBNull.Value;
                using(SqlDataReader reader=command.ExecuteReader())
                {
                    // No stored movement means a fresh request. The audit check below is then
                    // skipped, because the method returns here.
                    if(!reader.Read())return null;
                    int before=reader.GetInt32(3),after=reader.GetInt32(4),delta=reader.GetInt32(5);
                    bool allocation=request.Kind==InventoryPostKind.OpeningStock || request.Kind==InventoryPostKind.Adjustment;
                    object cost=reader.GetValue(6),price=reader.GetValue(7),requestedUnitAmount=reader.GetValue(10);
                    // A replay is accepted only when every stored field matches the request, with
                    // ordinal text comparison. For allocation kinds the stored after-quantity is
                    // compared, and for the others the stored delta. The cost column must hold the
                    // amount for Receipt and be null otherwise; the price column must hold it for
                    // Issue and be null otherwise.
                    bool sameRequest=string.Equals(reader.GetString(0),request.SourceId,StringComparison.Ordinal)
                        && string.Equals(reader.GetString(1),request.SourceType,StringComparison.Ordinal)
                        && string.Equals(reader.GetString(2),request.MedicineName,StringComparison.Ordinal)
                        && string.Equals(reader.IsDBNull(8)?null:reader.GetString(8),request.Notes,StringComparison.Ordinal)
                        && string.Equals(reader.GetString(9),actor.UserName,StringComparison.Ordinal)
                        && (allocation ? after==request.Quantity : delta==(request.Kind==InventoryPostKind.Issue?-request.Quantity:request.Quantity))
                        && object.Equals(cost,request.Kind==InventoryPostKind.Receipt?requestedUnitAmount:DBNull.Value)
                        && object.Equals(price,request.Kind==InventoryPostKind.Issue?requestedUnitAmount:DBNull.Value);
                    // A second row for the same id is treated as inconsistent, just like a field
                    // mismatch.
                    if(!sameRequest || reader.Read())throw new InvalidOperationException("مرجع الحركة مستخدم لبيانات مختلفة أو سجل غير متسق؛ راجع الحركة المحفوظة.");
                    // Recomputes the change from the stored before and after quantities. The
                    // stored delta must agree with it before the replay is trusted.
                    var change=InventoryQuantityCalculator.Calculate(before,after,null);
                    if(change.Delta != delta)throw new InvalidOperationException("سجل حركة المخزون غير متسق؛ لا يمكن تأكيد إعادة الطلب.");
                    // Built with an extra true argument, unlike the result a fresh post returns.
                    result=new InventoryPostResult(request.SourceId,before,after,delta,true);
                }
            }
            // Exactly one audit row must carry this id's reference marker. That marker is the text
            // ExecuteStockOperation writes into Details, ending in the Arabic comma, so "AB" does
            // not match "ABC".
            using(var command=new SqlCommand(@"SELECT COUNT(*) FROM dbo.AuditLogTb WHERE EntityName=N'Inventory' AND ActionName=@Action AND UserName=@Actor
AND CHARINDEX(N'مرجع الحركة: '+@SourceId+N'،',Details)>0;",connection,transaction))
            {
                command.Parameters.Add("@Action",SqlDbType.NVarChar,100).Value=request.AuditAction;
                command.Parameters.Add("@Actor",SqlDbType.NVarChar,200).Value=actor.UserName;
                command.Parameters.Add("@SourceId",SqlDbType.NVarChar,50).Value=request.SourceId;
                if(Convert.ToInt32(command.ExecuteScalar())!=1)
                    throw new InvalidOperationException("سجل اعتماد حركة المخزون غير متسق؛ لا يمكن تأكيد إعادة الطلب.");
            }
            return result;
        }

        public static InventoryPostResult ExecuteStockOperation(
            SqlConnection connection, SqlTransaction transaction, string sourceType,
            string sourceId, string medicineName, int? finalQuantity, int? quantityDelta,
            decimal? unitCost, decimal? unitPrice, string notes, string defaultNotes,
            string auditAction, string actorName, string actorRole)
        {
            // The commercial-mode flag goes to the policy check before any read or write of stock.
            // Reading it also takes the settings lock described on IsFullCommercialModeRequested.
            telvitia.CommercialInventoryOperationPolicy.EnsureLegacyAggregateOperationAllowed(IsFullCommercialModeRequested(connection,transaction));
            DateTime entryDate;
            // The database clock, not the client clock, provides the single date used for the
            // period check, the movement row and the journal entry.
            using (var dateCommand = new SqlCommand("SELECT GETDATE();", connection, transaction))
                entryDate=Convert.ToDateTime(dateCommand.ExecuteScalar());
            SqlBusinessPeriodPolicy.EnsureBusinessDateOpen(connection,transaction,entryDate);

            // Exactly one of finalQuantity and quantityDelta is normally set; the calculator
            // derives the new quantity and the signed delta from the current quantity. For
            // example, current 30 with final 40 gives a delta of +10.
            int current=SqlInventoryMovementWriter.GetCurrentQuantity(connection,transaction,medicineName);
            InventoryQuantityChange change=InventoryQuantityCalculator.Calculate(current,finalQuantity,quantityDelta);
            int newQuantity=change.After;
            int delta=change.Delta;
            // The journal is prepared before the UPDATE. Missing medicine cost, a negative cost or
            // a zero amount therefore throws before stock changes. A zero delta yields null, and
            // then no journal is written.
            var journalPreparation=InventoryMovementJournalMapping.PrepareMovementJournal(
                connection, transaction, sourceType, sourceId, medicineName,
                delta, unitCost, defaultNotes, notes);
            using (var update = new SqlCommand("\nUPDATE dbo.MedicineTb1 SET MedQty = @Quantity WHERE MedName = @MedName;", connection, transaction))
            {
                update.Parameters.Add("@Quantity", SqlDbType.Int).Value = newQuantity;
                update.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                // Any row count other than one aborts, so an unknown medicine name cannot pass
                // silently.
                if (update.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("تعذر تحديث رصيد الصنف.");
            }
            // The movement row stores trimmed notes, or the default caption when notes are blank.
            // The audit text below uses the raw notes.
            SqlInventoryMovementWriter.RecordAtDatabaseTime(connection, transaction, medicineName,
                delta, current, newQuantity, sourceType, sourceId, unitCost, unitPrice,
                string.IsNullOrWhiteSpace(notes) ? defaultNotes : notes.Trim(), actorName, entryDate);
            if (journalPreparation != null)
                InventoryMovementJournalMapping.CommitMovementJournal(connection, transaction, journalPreparation, entryDate, actorName);

            using (var audit = new SqlCommand("\nINSERT INTO dbo.AuditLogTb (UserName, UserRole, ActionName, EntityName, Details)\nVALUES (@UserName, @UserRole, @ActionName, N'Inventory', @Details);", connection, transaction))
            {
                audit.Parameters.Add("@UserName", SqlDbType.NVarChar, 200).Value = actorName;
                audit.Parameters.Add("@UserRole", SqlDbType.NVarChar, 50).Value = actorRole;
                audit.Parameters.Add("@ActionName", SqlDbType.NVarChar, 100).Value = auditAction;
                // The reference marker in this text is what FindCommittedRequest searches for on a
                // retry, so its wording and punctuation must stay in step with that query.
                audit.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value
                    = defaultNotes + ". مرجع الحركة: " + sourceId + "، الصنف: " + medicineName + "، قبل: "
                    + current + "، بعد: " + newQuantity + "، الفرق: " + delta + ". السبب: " + notes + ".";
                audit.ExecuteNonQuery();
            }

            return new InventoryPostResult(sourceId,current,newQuantity,delta);
        }
    }

    public static class InventoryMovementJournalMapping
    {
        public const string InventoryAccount = "1200";
        public const string CapitalAccount = "3000";
        public const string InventoryGainAccount = "4200";
        public const string InventoryLossAccount = "5200";
        public const string OpeningStockSourceType = "OpeningStock";

        /// <summary>
        /// The amount is |delta| times cost, rounded to 2 places away from zero. For example, delta
        /// -3 at 1.255 gives 3.765, which rounds to 3.77. Delta 2 at 0.001 rounds to 0.00 and is
        /// rejected.
        /// </summary>
        public static decimal ComputeMovementAmount(int delta, decimal unitCost)
        {
            if (unitCost < 0) throw new InvalidOperationException("تكلفة حركة المخزون لا يمكن أن تكون سالبة.");
            decimal amount = decimal.Round(Math.Abs((decimal)delta) * unitCost, 2, MidpointRounding.AwayFromZero);
            if (amount <= 0) throw new InvalidOperationException("لا يمكن اعتماد حركة مخزون بقيمة صفر؛ حدّث سعر الشراء للصنف ثم أعد المحاولة.");
            return amount;
        }

        /// <summary>
        /// A zero delta returns no lines. Otherwise two lines of the same amount are returned, with
        /// the amount in the second argument slot on the first line and the third slot on the
        /// second, so the pair balances.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<JournalLineValues> BuildMovementJournalLines(
            string sourceType, int delta, decimal unitCost, string description)
        {
            if (delta == 0) return Array.Empty<JournalLineValues>();
            decimal amount=ComputeMovementAmount(delta,unitCost);
            bool capital=string.Equals(sourceType,OpeningStockSourceType,StringComparison.Ordinal);
            string lineDescription=description ?? string.Empty;
            // A positive delta puts account 1200 first and 3000 or 4200 second. A negative delta
            // puts 3000 or 5200 first and 1200 second. 3000 is chosen only for an opening-stock
            // source type, matched by ordinal comparison.
            return delta > 0
                ? new[]{new JournalLineValues(InventoryAccount,amount,0m,lineDescription,null),
                    new JournalLineValues(capital?CapitalAccount:InventoryGainAccount,0m,amount,lineDescription,null)}
                : new[]{new JournalLineValues(capital?CapitalAccount:InventoryLossAccount,amount,0m,lineDescription,null),
                    new JournalLineValues(InventoryAccount,0m,amount,lineDescription,null)};
        }

        /// <summary>
        /// An explicit cost wins, even zero. Otherwise the medicine's Bprice is used, and a missing
        /// row or a null price throws.
        /// </summary>
        public static decimal ResolveMovementUnitCost(SqlConnection connection, SqlTransaction transaction, string medicineName, decimal? unitCost)
        {
            if (unitCost.HasValue) return unitCost.Value;
            using (var cmd = new SqlCommand("SELECT Bprice FROM dbo.MedicineTb1 WHERE MedName = @MedName", connection, transaction))
            {
                cmd.Parameters.Add("@MedName", System.Data.SqlDbType.NVarChar, 200).Value = medicineName;
                object value = cmd.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                    throw new InvalidOperationException("لم يتم العثور على الدواء أثناء احتساب قيمة حركة المخزون: " + medicineName);
                return Convert.ToDecimal(value);
            }
        }

        /// <summary>
        /// Creates accounts 4200 and 5200 when they are missing, under parents 4 and 5. It does not
        /// create 1200 or 3000. It runs on every journal commit inside the caller's transaction.
        /// </summary>
        private static void EnsureMovementLedgerAccounts(SqlConnection connection, SqlTransaction transaction)
        {
            using (var cmd = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'4200')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'4200', N'فروق وإيرادات المخزون', N'Revenue', N'4');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'5200')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'5200', N'خسائر وإتلافات المخزون', N'Expense', N'5');", connection, transaction))
            { cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Prepares and commits in one call. A zero delta prepares null, and CommitMovementJournal
        /// then does nothing.
        /// </summary>
        internal static void PostMovementJournal(
            SqlConnection connection, SqlTransaction transaction,
            string sourceType, string sourceId, string medicineName,
            int delta, decimal? unitCost, string caption, string reason, DateTime entryDate, string createdBy)
        {
            var preparation = PrepareMovementJournal(
                connection, transaction, sourceType, sourceId, medicineName, delta, unitCost, caption, reason);
            CommitMovementJournal(connection, transaction, preparation, entryDate, createdBy);
        }

        internal static InventoryMovementJournalPreparation PrepareMovementJournal(
            SqlConnection connection, SqlTransaction transaction,
            string sourceType, string sourceId, string medicineName,
            int delta, decimal? unitCost, string caption, string reason)
        {
            // A zero delta returns before the source checks, so a no-op movement needs no source
            // reference.
            if (delta == 0) return null;
            if (string.IsNullOrWhiteSpace(sourceType) || string.IsNullOrWhiteSpace(sourceId))
                throw new InvalidOperationException("مرجع حركة المخزون مطلوب لكتابة القيد المحاسبي.");

            // The header and the lines receive the same text, each trimmed to 500 characters.
            decimal cost = ResolveMovementUnitCost(connection, transaction, medicineName, unitCost);
            string description = BuildLineDescription(caption, medicineName, reason);
            return new InventoryMovementJournalPreparation(
                sourceType, sourceId, TrimToField(BuildDescription(caption, medicineName, reason), 500),
                BuildMovementJournalLines(sourceType, delta, cost, description));
        }

        internal static void CommitMovementJournal(
            SqlConnection connection,
            SqlTransaction transaction,
            InventoryMovementJournalPreparation preparation,
            DateTime entryDate,
            string createdBy)
        {
            // A null preparation is the zero-delta case and writes nothing, not even the ledger
            // accounts.
            if (preparation == null) return;
            EnsureMovementLedgerAccounts(connection, transaction);
            SqlJournalWriter.Create(connection, transaction, entryDate, preparation.SourceType, preparation.SourceId,
                preparation.Description, createdBy, preparation.Lines);
        }

        private static string BuildDescription(string caption, string medicineName, string reason)
        {
            // A blank caption falls back to the default text. A null medicine name contributes an
            // empty string, and the reason is appended only when it is not blank.
            string description = (string.IsNullOrWhiteSpace(caption) ? "حركة مخزون يدوية" : caption.Trim())
                + " - " + (medicineName ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(reason) ? description : description + "؛ " + reason.Trim();
        }

        private static string BuildLineDescription(string caption, string medicineName, string reason)
        {
            return TrimToField(BuildDescription(caption, medicineName, reason), 500);
        }

        private static string TrimToField(string value, int maximum)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Cuts by UTF-16 character count. A null or empty value becomes an empty string.
            return value.Length <= maximum ? value : value.Substring(0, maximum);
        }
    }

    /// <summary>
    /// Carries a validated journal from PrepareMovementJournal to CommitMovementJournal, so stock
    /// writes can happen between the two steps. The constructor is internal, so only this assembly
    /// builds one.
    /// </summary>
    public sealed class InventoryMovementJournalPreparation
    {
        internal InventoryMovementJournalPreparation(
            string sourceType,
            string sourceId,
            string description,
            System.Collections.Generic.IReadOnlyList<JournalLineValues> lines)
        {
            SourceType=sourceType;SourceId=sourceId;Description=description;Lines=lines;
        }
        public string SourceType { get; }
        public string SourceId { get; }
        public string Description { get; }
        public System.Collections.Generic.IReadOnlyList<JournalLineValues> Lines { get; }
    }

    public sealed class SqlInventoryOperationReadRepository:IInventoryOperationReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        public SqlInventoryOperationReadRepository(Func<SqlConnection>connectionFactory)
        {this.connectionFactory=connectionFactory??throw new ArgumentNullException(nameof(connectionFactory));}
        public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<InventoryMedicineLookupRow>> LoadMedicinesAsync(System.Threading.CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            // Runs without a transaction. A null CompName makes DisplayName null in SQL under
            // default concatenation settings, and Text returns null for it.
            using(SqlConnection connection=connectionFactory())using(SqlCommand command=connection.CreateCommand()){
                command.CommandText="SELECT MedName, MedName + N' - ' + CompName AS DisplayName, MedQty FROM dbo.MedicineTb1 ORDER BY MedName;";
                await connection.OpenAsync(cancellation).ConfigureAwait(false);
                var rows=new System.Collections.Generic.List<InventoryMedicineLookupRow>();
                using(SqlDataReader reader=await command.ExecuteReaderAsync(cancellation).ConfigureAwait(false)) {
                    while(await reader.ReadAsync(cancellation).ConfigureAwait(false))
                        rows.Add(new InventoryMedicineLookupRow(Text(reader,0),Text(reader,1),
                            Convert.ToInt32(reader.GetValue(2),System.Globalization.CultureInfo.InvariantCulture)));
                }
                return rows.AsReadOnly();}
        }
        public async System.Threading.Tasks.Task<InventoryOperationReadSnapshot> LoadSnapshotAsync(InventoryOperationReadRequest request, System.Threading.CancellationToken cancellation)
        {
            if(request==null)throw new ArgumentNullException(nameof(request));
            cancellation.ThrowIfCancellationRequested();
            try{
                using(SqlConnection connection=connectionFactory()){
                    await connection.OpenAsync(cancellation).ConfigureAwait(false);
                    cancellation.ThrowIfCancellationRequested();
                    // Serializable isolation keeps the quantity and the movement rows from one
                    // consistent moment until Commit releases the locks.
                    using(SqlTransaction transaction=connection.BeginTransaction(System.Data.IsolationLevel.Serializable)) {
                    int current;
                    using(SqlCommand command=connection.CreateCommand()) {
                        command.Transaction=transaction;command.CommandTimeout=15;
                        command.CommandText="SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName = @MedName";
                        command.Parameters.Add("@MedName",System.Data.SqlDbType.NVarChar,200).Value=request.MedicineName;
                        object value=await command.ExecuteScalarAsync(cancellation).ConfigureAwait(false);
                        // An unknown medicine fails here, before the movement query runs.
                        if(value==null||value==DBNull.Value)throw new InvalidOperationException("الصنف غير موجود في قاعدة البيانات.");
                        current=Convert.ToInt32(value,System.Globalization.CultureInfo.InvariantCulture);
                    }
                    var rows=new System.Collections.Generic.List<InventoryMovementReadRow>();
                    using(SqlCommand command=connection.CreateCommand()) {
                        command.Transaction=transaction;command.CommandTimeout=15;
                        command.CommandText=@"SELECT CreatedAt, MedName, SourceType, SourceId, QuantityDelta,
QuantityBefore, QuantityAfter, UnitCost, UnitPrice, CreatedBy, Notes
FROM dbo.InventoryMovementsTb
WHERE MedName = @MedName AND CreatedAt >= @FromDate AND CreatedAt < DATEADD(DAY,1,@ToDate)
ORDER BY CreatedAt DESC, MovementId DESC;";
                        command.Parameters.Add("@MedName",System.Data.SqlDbType.NVarChar,200).Value=request.MedicineName;
                        command.Parameters.Add("@FromDate",System.Data.SqlDbType.DateTime).Value=request.From;
                        command.Parameters.Add("@ToDate",System.Data.SqlDbType.DateTime).Value=request.To;
                        using(SqlDataReader reader=await command.ExecuteReaderAsync(cancellation).ConfigureAwait(false))
                            while(await reader.ReadAsync(cancellation).ConfigureAwait(false))
                                rows.Add(new InventoryMovementReadRow(reader.GetDateTime(0),Text(reader,1),Text(reader,2),Text(reader,3),
                                    Convert.ToDecimal(reader.GetValue(4),System.Globalization.CultureInfo.InvariantCulture),
                                    Number(reader,5),Number(reader,6),Number(reader,7),Number(reader,8),Text(reader,9),Text(reader,10)));
                    }
                    cancellation.ThrowIfCancellationRequested();
                    transaction.Commit();
                    // A cancellation after a successful commit still throws, and the snapshot is
                    // discarded.
                    cancellation.ThrowIfCancellationRequested();
                    return new InventoryOperationReadSnapshot(request.MedicineName,current,rows.AsReadOnly());
                }
                }
            }catch(SqlException exception)when(cancellation.IsCancellationRequested){throw new OperationCanceledException(
                    "Inventory read was canceled.",exception,cancellation);}
        }
        /// <summary>
        /// Returns null for a database null; otherwise GetString requires a string column.
        /// </summary>
        private static string Text(SqlDataReader reader,int ordinal)=>reader.IsDBNull(ordinal)?null:reader.GetString(ordinal);
        /// <summary>
        /// Returns null for a database null, and converts any other numeric column to decimal using
        /// the invariant culture.
        /// </summary>
        private static decimal? Number(SqlDataReader reader,int ordinal)=>reader.IsDBNull(ordinal)?(decimal?)null:Convert.ToDecimal(reader.GetValue(ordinal),System.Globalization.CultureInfo.InvariantCulture);
    }
}
