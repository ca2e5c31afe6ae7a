/*
 * Stores and loads, in SQL Server, the set of sale units defined for one medicine: a catalog row
 * holding a base unit and a revision, its unit rows, and one receipt per save request. Each public
 * call opens its own connection, runs the schema guard, and works inside one transaction that is
 * committed or rolled back before the connection is disposed. Reads run under RepeatableRead.
 * Saves run under Serializable and take an application lock keyed by the request id. A repeated
 * request gets its stored receipt back; otherwise revision, stock, currency and unit ownership are
 * checked before units, the receipt and an audit row are written together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlMedicineUnitCatalogRepository : IMedicineUnitCatalogRepository
    {
        /// <summary>
        /// Called once per public call, and the connection it returns is opened and disposed by
        /// that call, so it has to hand back a new, unopened connection each time.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;

        public SqlMedicineUnitCatalogRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        /// <summary>
        /// Every statement gets a 30-second timeout and is enlisted in the given transaction;
        /// SqlClient requires commands on a connection with a pending transaction to carry that
        /// transaction.
        /// </summary>
        private static SqlCommand Command(SqlConnection connection, SqlTransaction transaction, string text) =>
            new SqlCommand(text, connection, transaction) { CommandTimeout = 30 };

        /// <summary>
        /// An explicit NVarChar size gives the parameter a fixed type rather than one inferred from
        /// each value's length.
        /// </summary>
        private static void Text(SqlCommand command, string name, int size, string value) =>
            command.Parameters.Add(name, SqlDbType.NVarChar, size).Value = value;

        private static void GuidParameter(SqlCommand command, string name, Guid value) =>
            command.Parameters.Add(name, SqlDbType.UniqueIdentifier).Value = value;

        /// <summary>
        /// Prices go to the database as decimal(18,2) rather than with a precision and scale
        /// inferred from each value.
        /// </summary>
        private static void Money(SqlCommand command, string name, decimal value)
        {
            SqlParameter parameter = command.Parameters.Add(name, SqlDbType.Decimal);
            parameter.Precision = 18;
            parameter.Scale = 2;
            parameter.Value = value;
        }

        /// <summary>
        /// A missing resource throws here, and since this runs from a static initializer, the first
        /// use of the class then fails with TypeInitializationException.
        /// </summary>
        private static string LoadSchemaContract()
        {
            using (var stream = typeof(SqlMedicineUnitCatalogRepository).Assembly.GetManifestResourceStream(SchemaContractName))
            {
                if (stream == null) throw new InvalidOperationException("تعذر تحميل عقد مخطط الوحدات.");
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Loaded once when the type is initialised; the resource name it reads is a const, so the
        /// order of these fields does not matter.
        /// </summary>
        private static readonly string SchemaContract = LoadSchemaContract();

        private const string SchemaContractName = "PharmacyManagement.MedicineUnitCatalog.v1.sql";

        /// <summary>
        /// The guard and the embedded script run as one batch with no transaction, before the
        /// caller begins one. If the version-1 extended property or any of the three tables is
        /// missing, THROW 51101 ends the batch, so the script runs only on a database already
        /// marked as version 1 with all three tables present.
        /// </summary>
        private static async Task EnsureSchemaAsync(SqlConnection connection, CancellationToken token)
        {
            string guard = "IF NOT EXISTS(SELECT 1 FROM sys.extended_properties WHERE class=0 AND name=N'PharmacyManagement.MedicineUnitCatalogVersion' AND CONVERT(nvarchar(20),value)=N'1')\n"
                + " OR OBJECT_ID(N'dbo.MedicineUnitCatalogTb',N'U') IS NULL OR OBJECT_ID(N'dbo.MedicineUnitsTb',N'U') IS NULL OR OBJECT_ID(N'dbo.MedicineUnitWriteReceiptsTb',N'U') IS NULL\n"
                + " THROW 51101,N'مخطط وحدات الأصناف غير مثبت؛ لم تتغير البيانات.',1;\n" + SchemaContract;
            using (var command = Command(connection, null, guard)) await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the medicine's stock quantity, looking only at the first row returned. With
        /// write set, UPDLOCK and HOLDLOCK keep that row locked against other writers until the
        /// caller's transaction ends.
        /// </summary>
        private static async Task<int> ReadMedicineAsync(SqlConnection connection, SqlTransaction transaction, string name, bool write, CancellationToken token)
        {
            using (var command = Command(connection, transaction, "SELECT MedName,MedQty FROM dbo.MedicineTb1 " + (write ? "WITH(UPDLOCK,HOLDLOCK) " : "") + "WHERE MedName=@Name;"))
            {
                Text(command, "@Name", 200, name);
                using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                {
                    // The database match follows its collation and ignores trailing spaces, so the
                    // found row is still rejected unless its name equals name with only letter
                    // case allowed to differ.
                    if (!await reader.ReadAsync(token).ConfigureAwait(false) || !string.Equals(reader.GetString(0), name, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("الصنف غير موجود؛ حدّث قائمة الأصناف.");
                    return reader.GetInt32(1);
                }
            }
        }
        /// <summary>
        /// Returns null when the medicine exists but has no catalog row yet, and throws when the
        /// medicine itself is missing.
        /// </summary>
        public async Task<MedicineUnitCatalogSnapshot> GetAsync(string medicineName, CancellationToken cancellationToken)
        {
            // The 200 limit matches the NVarChar size of the name parameter.
            if (string.IsNullOrWhiteSpace(medicineName) || medicineName.Length > 200) throw new InvalidOperationException("اسم الصنف غير صالح.");
            using (var connection = connectionFactory())
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false); await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
                // RepeatableRead keeps the rows already read here from changing until commit, so
                // stock, catalog and units come from one state.
                using (SqlTransaction transaction = await SqlTransactionBoundaryDispatcher.BeginAsync(connection, IsolationLevel.RepeatableRead).ConfigureAwait(false))
                    try
                    {
                        int stock = await ReadMedicineAsync(connection, transaction, medicineName, false, cancellationToken).ConfigureAwait(false);
                        // Empty values mean no catalog row was found and the snapshot stays null.
                        Guid catalog = Guid.Empty, unitBase = Guid.Empty; long revision = 0; int confirmed = 0; string currency = null;
                        using (var command = Command(connection, transaction, "SELECT CatalogId,BaseUnitId,Revision,ConfirmedBaseStockQuantity,CurrencyCode FROM dbo.MedicineUnitCatalogTb WHERE MedName=@Name;"))
                        {
                            Text(command, "@Name", 200, medicineName);
                            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) { catalog = reader.GetGuid(0); unitBase = reader.GetGuid(1); revision = reader.GetInt64(2); confirmed = reader.GetInt32(3); currency = reader.GetString(4); }
                        }
                        MedicineUnitCatalogSnapshot snapshot = null;
                        if (catalog != Guid.Empty)
                        {
                            var units = new List<MedicineUnitDefinition>();
                            using (var command = Command(connection, transaction, "SELECT UnitId,UnitName,BaseUnitsPerUnit,SellingPrice,BuyingPrice FROM dbo.MedicineUnitsTb WHERE CatalogId=@Id AND IsActive=1 ORDER BY DisplayOrder;"))
                            {
                                GuidParameter(command, "@Id", catalog);
                                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) units.Add(new MedicineUnitDefinition(reader.GetGuid(0), revision, reader.GetString(1), reader.GetInt32(2), reader.GetDecimal(3), reader.GetDecimal(4), currency));
                            }
                            snapshot = new MedicineUnitCatalogSnapshot(catalog, medicineName, unitBase, revision, stock, confirmed, currency, units);
                        }
                        // Checked before commit, so a cancelled read goes through the rollback
                        // path instead of returning.
                        cancellationToken.ThrowIfCancellationRequested();
                        await SqlTransactionBoundaryDispatcher.CommitAsync(transaction).ConfigureAwait(false);
                        return snapshot;
                    }
                    catch { try { await SqlTransactionBoundaryDispatcher.RollbackAsync(transaction).ConfigureAwait(false); } catch { } throw; }
            }
        }

        /// <summary>
        /// authorizeCommit is called before connecting, again after a stored receipt is found, and
        /// again just before commit; an exception from it aborts the save, rolling back when a
        /// transaction is open.
        /// </summary>
        public async Task<MedicineUnitCatalogSaveResult> SaveAsync(MedicineUnitCatalogWrite request, OperationActor actor, Action authorizeCommit, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request)); if (authorizeCommit == null) throw new ArgumentNullException(nameof(authorizeCommit));
            // The 200 and 50 limits match the parameter sizes used when these values are compared
            // with and written into the receipt and audit rows.
            if (actor == null || string.IsNullOrWhiteSpace(actor.UserName) || actor.UserName.Length > 200 || string.IsNullOrWhiteSpace(actor.UserRole) || actor.UserRole.Length > 50) throw new UnauthorizedAccessException("هوية حفظ الوحدات غير صالحة.");
            string user = actor.UserName, role = actor.UserRole; authorizeCommit(); cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false); await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
                // Serializable holds key-range locks, so rows looked up and found missing cannot
                // be inserted by others before this commits.
                using (SqlTransaction transaction = await SqlTransactionBoundaryDispatcher.BeginAsync(connection, IsolationLevel.Serializable).ConfigureAwait(false))
                    try
                    {
                        // The application lock is keyed by RequestId and owned by the transaction,
                        // so two attempts of one request run one after the other and the later one
                        // sees the receipt the earlier one committed; commit or rollback releases
                        // it. sp_getapplock returns 0 or 1 when granted, and a negative code on a
                        // 15-second timeout, deadlock or error.
                        using (var command = Command(connection, transaction, "DECLARE @Result int;EXEC @Result=sys.sp_getapplock @Resource=@Resource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=15000;SELECT @Result;"))
                        {
                            Text(command, "@Resource", 255, "Pharmacy.MedicineUnits." + request.RequestId.ToString("D"));
                            int status = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
                            if (status < 0) throw new InvalidOperationException("تعذر تأكيد حفظ الوحدات؛ أعد محاولة الطلب نفسه.");
                        }
                        using (var command = Command(connection, transaction, "SELECT RequestFingerprint,OwnerUser,OwnerRole,ResultRevision,MedicineName FROM dbo.MedicineUnitWriteReceiptsTb WHERE RequestId=@Request;"))
                        {
                            GuidParameter(command, "@Request", request.RequestId);
                            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                                {
                                    // A stored receipt counts as this request only when
                                    // fingerprint, user, role and medicine name all match; the
                                    // same RequestId with any other content raises a conflict.
                                    bool same = ((byte[])reader[0]).SequenceEqual(request.Fingerprint) && reader.GetString(1) == user && reader.GetString(2) == role;
                                    if (!same || reader.GetString(4) != request.MedicineName) throw new MedicineUnitRequestConflictException();
                                    // The reader is closed before more commands run on the
                                    // connection; nothing was written, and the rollback only
                                    // releases the application lock.
                                    long saved = reader.GetInt64(3); reader.Close(); authorizeCommit(); cancellationToken.ThrowIfCancellationRequested();
                                    await SqlTransactionBoundaryDispatcher.RollbackAsync(transaction).ConfigureAwait(false);
                                    return new MedicineUnitCatalogSaveResult(request.RequestId, saved, alreadySaved: true);
                                }
                        }
                        int stock = await ReadMedicineAsync(connection, transaction, request.MedicineName, true, cancellationToken).ConfigureAwait(false);
                        Guid catalog = Guid.Empty, oldBase = Guid.Empty; long current = 0;
                        // Locks the catalog row, or the key range where it would be, so a
                        // concurrent save cannot create or change it before this one commits.
                        using (var command = Command(connection, transaction, "SELECT CatalogId,BaseUnitId,Revision FROM dbo.MedicineUnitCatalogTb WITH(UPDLOCK,HOLDLOCK) WHERE MedName=@Name;"))
                        {
                            Text(command, "@Name", 200, request.MedicineName);
                            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) { catalog = reader.GetGuid(0); oldBase = reader.GetGuid(1); current = reader.GetInt64(2); }
                        }
                        // A missing catalog leaves current at 0, so a create needs
                        // ExpectedRevision 0; a stored revision 3 with ExpectedRevision 2 fails
                        // here.
                        if (current != request.ExpectedRevision) throw new MedicineUnitCatalogConflictException();
                        bool create = catalog == Guid.Empty;
                        // A new catalog takes RequestId as its id and records the locked stock as
                        // its confirmed base quantity, but only if the caller saw that same stock;
                        // an existing catalog must keep its base unit.
                        if (create) { if (request.ExpectedInitialStockQuantity != stock) throw new MedicineUnitCatalogConflictException("تغير رصيد الصنف منذ مراجعة الوحدة الأساسية؛ حدّث الرصيد وأعد التأكيد."); catalog = request.RequestId; }
                        else if (oldBase != request.BaseUnitId) throw new MedicineUnitCatalogConflictException("لا يمكن تبديل الوحدة الأساسية بعد التهيئة؛ يلزم تحويل مخزون موثق مستقل.");
                        // Requires exactly one system currency row, whose trimmed code equals
                        // CurrencyCode ignoring case; the second ReadAsync rejects a second such
                        // row.
                        using (var command = Command(connection, transaction, "SELECT CurrencyCode FROM dbo.CurrencySettingsTb WITH(UPDLOCK,HOLDLOCK) WHERE IsSystemCurrency=1;"))
                        using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) || !string.Equals(reader.GetString(0).Trim(), request.CurrencyCode, StringComparison.OrdinalIgnoreCase) || await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) throw new MedicineUnitCatalogConflictException("عملة أسعار الوحدات تختلف عن عملة النظام الحالية؛ راجع الأسعار قبل الحفظ.");
                        // Locks each requested unit id in ascending Guid order, so concurrent
                        // saves take these locks in the same order. An id owned by another catalog
                        // is rejected, while an unknown id returns null and is allowed.
                        foreach (MedicineUnitDefinition unit in request.Units.OrderBy(u => u.Id))
                            using (var command = Command(connection, transaction, "SELECT CatalogId FROM dbo.MedicineUnitsTb WITH(UPDLOCK,HOLDLOCK) WHERE UnitId=@Unit;"))
                            { GuidParameter(command, "@Unit", unit.Id); var owner = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false); if (owner != null && (Guid)owner != catalog) throw new InvalidOperationException("هوية الوحدة مرتبطة بصنف آخر."); }
                        // Inserts a new catalog, or updates only where Revision still equals
                        // @Expected, and either must affect exactly one row. With ExpectedRevision
                        // 4, revision 5 is written only if the row still holds 4.
                        using (var command = Command(connection, transaction, create ? "INSERT dbo.MedicineUnitCatalogTb(CatalogId,MedName,BaseUnitId,Revision,CurrencyCode,ConfirmedBaseStockQuantity) VALUES(@Id,@Name,@Base,@Revision,@Currency,@Stock);" : "UPDATE dbo.MedicineUnitCatalogTb SET Revision=@Revision,CurrencyCode=@Currency,UpdatedAtUtc=SYSUTCDATETIME() WHERE CatalogId=@Id AND Revision=@Expected;"))
                        {
                            GuidParameter(command, "@Id", catalog); Text(command, "@Name", 200, request.MedicineName); GuidParameter(command, "@Base", request.BaseUnitId);
                            command.Parameters.Add("@Revision", SqlDbType.BigInt).Value = request.ExpectedRevision + 1; command.Parameters.Add("@Expected", SqlDbType.BigInt).Value = request.ExpectedRevision; Text(command, "@Currency", 10, request.CurrencyCode); command.Parameters.Add("@Stock", SqlDbType.Int).Value = stock;
                            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1) throw new MedicineUnitCatalogConflictException();
                        }
                        // All existing units are deactivated first and only units in the request
                        // are reactivated below, so a unit left out of the request stays inactive
                        // and no longer appears in GetAsync.
                        using (var command = Command(connection, transaction, "UPDATE dbo.MedicineUnitsTb SET IsActive=0 WHERE CatalogId=@Id;")) { GuidParameter(command, "@Id", catalog); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
                        // DisplayOrder is the unit's index in the request list, so the third unit
                        // gets 2.
                        for (int i = 0; i < request.Units.Count; i++)
                        {
                            MedicineUnitDefinition u = request.Units[i];
                            // An existing unit is updated only where it belongs to this catalog,
                            // which the ownership check above ensured; one affected row is
                            // required either way.
                            using (var command = Command(connection, transaction, "IF EXISTS(SELECT 1 FROM dbo.MedicineUnitsTb WHERE UnitId=@Unit)\n UPDATE dbo.MedicineUnitsTb SET UnitName=@Name,BaseUnitsPerUnit=@Factor,SellingPrice=@Selling,BuyingPrice=@Buying,IsActive=1,DisplayOrder=@Order WHERE UnitId=@Unit AND CatalogId=@Id;\nELSE INSERT dbo.MedicineUnitsTb(UnitId,CatalogId,UnitName,BaseUnitsPerUnit,SellingPrice,BuyingPrice,IsActive,DisplayOrder) VALUES(@Unit,@Id,@Name,@Factor,@Selling,@Buying,1,@Order);"))
                            { GuidParameter(command, "@Unit", u.Id); GuidParameter(command, "@Id", catalog); Text(command, "@Name", 50, u.Name); command.Parameters.Add("@Factor", SqlDbType.Int).Value = u.BaseUnitsPerUnit; Money(command, "@Selling", u.SellingPrice); Money(command, "@Buying", u.BuyingPrice); command.Parameters.Add("@Order", SqlDbType.Int).Value = i; if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1) throw new InvalidOperationException("تعذر حفظ تعريف الوحدة."); }
                        }
                        // Receipt and audit row share the save's transaction, so every committed
                        // save leaves the receipt that a repeated request replays, with
                        // ExpectedRevision + 1 as its result revision.
                        using (var command = Command(connection, transaction, "INSERT dbo.MedicineUnitWriteReceiptsTb(RequestId,CatalogId,MedicineName,ExpectedRevision,ResultRevision,RequestFingerprint,Payload,OwnerUser,OwnerRole)\nVALUES(@Request,@Catalog,@Name,@Expected,@Revision,@Fingerprint,@Payload,@User,@Role);\nINSERT dbo.AuditLogTb(UserName,UserRole,ActionName,EntityName,Details) VALUES(@User,@Role,N'MedicineUnitsSaved',N'Medicine',@Details);"))
                        { GuidParameter(command, "@Request", request.RequestId); GuidParameter(command, "@Catalog", catalog); Text(command, "@Name", 200, request.MedicineName); command.Parameters.Add("@Expected", SqlDbType.BigInt).Value = request.ExpectedRevision; command.Parameters.Add("@Revision", SqlDbType.BigInt).Value = request.ExpectedRevision + 1; command.Parameters.Add("@Fingerprint", SqlDbType.Binary, 32).Value = request.Fingerprint; command.Parameters.Add("@Payload", SqlDbType.VarBinary, -1).Value = request.Payload; Text(command, "@User", 200, user); Text(command, "@Role", 50, role); Text(command, "@Details", 1000, "حفظ وحدات الصنف: " + request.MedicineName + "؛ الإصدار " + (request.ExpectedRevision + 1) + "؛ عدد الوحدات " + request.Units.Count); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
                        // The last authorization and cancellation checks come just before commit,
                        // so either one can still undo every write above.
                        authorizeCommit(); cancellationToken.ThrowIfCancellationRequested(); await SqlTransactionBoundaryDispatcher.CommitAsync(transaction).ConfigureAwait(false);
                        return new MedicineUnitCatalogSaveResult(request.RequestId, request.ExpectedRevision + 1, alreadySaved: false);
                    }
                    catch (Exception operationFailure)
                    {
                        // When rollback also fails, both exceptions are kept together, because the
                        // transaction's outcome is then unconfirmed.
                        try { await SqlTransactionBoundaryDispatcher.RollbackAsync(transaction).ConfigureAwait(false); }
                        catch (Exception rollbackFailure) { throw new AggregateException("تعذر تأكيد تراجع حفظ الوحدات؛ احتفظ برقم المحاولة وافحص نتيجتها.", operationFailure, rollbackFailure); }
                        // SQL Server errors 2601 and 2627 are duplicate-key violations on a unique
                        // index or constraint; they surface as one InvalidOperationException with
                        // the SqlException kept as its inner exception.
                        if (operationFailure is SqlException sql && (sql.Number == 2601 || sql.Number == 2627)) throw new InvalidOperationException("اسم أو ترتيب الوحدة مكرر وفق قواعد قاعدة البيانات.", sql);
                        throw;
                    }
            }
        }
    }
}
