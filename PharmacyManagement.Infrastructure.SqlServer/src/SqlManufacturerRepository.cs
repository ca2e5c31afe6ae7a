/*
 * Stores and lists manufacturer rows in dbo.CompanyTb1, taking a new connection from the injected
 * factory on every call. GetAll and GetAllAsync share one ordered query and turn each row into a
 * record through Map. Create, Update and Delete all go through ExecuteMutation. It runs the data
 * statement and, when that changed at least one row, an audit insert into dbo.AuditLogTb in the
 * same transaction, so the change and its audit row commit or roll back together. The optional
 * commit gate wraps only the commit call.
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
    public sealed class SqlManufacturerRepository : IManufacturerRepository
    {
        /// <summary>
        /// Sorting by CompId after CompName keeps the order stable when two manufacturers share a
        /// name.
        /// </summary>
        private const string DirectorySql = @"SELECT CompId, CompName, CompPhone, CompAddress
FROM dbo.CompanyTb1
ORDER BY CompName, CompId;";
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>
        /// Optional. When it is null, the using block around the commit receives null, which C#
        /// permits, so the commit runs with no gate.
        /// </summary>
        private readonly Func<OperationActor, IDisposable> commitGate;
        public SqlManufacturerRepository(Func<SqlConnection> connectionFactory, Func<OperationActor, IDisposable> commitGate = null) { this.connectionFactory=connectionFactory??throw new ArgumentNullException(nameof(connectionFactory)); this.commitGate=commitGate; }
        /// <summary>
        /// Every row is read into the list before the reader and connection are disposed, so
        /// callers never hold an open reader.
        /// </summary>
        public IReadOnlyList<ManufacturerRecord> GetAll() { var rows=new List<ManufacturerRecord>(); using(var connection=connectionFactory()) using(var command=connection.CreateCommand()) { command.CommandText=DirectorySql; connection.Open(); using(var reader=command.ExecuteReader()) while(reader.Read()) rows.Add(Map(reader)); } return rows; }
        /// <summary>
        /// Checks for cancellation before touching the database; the token is also passed to open,
        /// execute and each read.
        /// </summary>
        public async Task<IReadOnlyList<ManufacturerRecord>> GetAllAsync(CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); var rows=new List<ManufacturerRecord>(); using(var connection=connectionFactory()) using(var command=connection.CreateCommand()) { command.CommandText=DirectorySql; await connection.OpenAsync(cancellationToken).ConfigureAwait(false); using(var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)) while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add(Map(reader)); } return rows.AsReadOnly(); }
        /// <summary>
        /// Passes returnAffected false, so the result of ExecuteMutation is always true here and is
        /// discarded; a failure shows up only as an exception.
        /// </summary>
        public void Create(ManufacturerRecord manufacturer, OperationActor actor) => ExecuteMutation(manufacturer, actor, "ManufacturerCreated", "تمت إضافة شركة مصنعة: " + manufacturer.CompName + "، الرقم: " + manufacturer.CompId + ".", @"INSERT INTO dbo.CompanyTb1 (CompId, CompName, CompPhone, CompAddress)
VALUES (@CompId, @CompName, @CompPhone, @CompAddress);", false, true);
        /// <summary>
        /// Returns false when no row has the given CompId. In that case no audit row is written,
        /// but the empty transaction still commits.
        /// </summary>
        public bool Update(ManufacturerRecord manufacturer, OperationActor actor) => ExecuteMutation(manufacturer, actor, "ManufacturerUpdated", "تم تعديل شركة مصنعة: " + manufacturer.CompName + "، الرقم: " + manufacturer.CompId + ".", @"UPDATE dbo.CompanyTb1
SET CompName=@CompName, CompPhone=@CompPhone, CompAddress=@CompAddress
WHERE CompId=@CompId;", true);
        /// <summary>
        /// Only CompId is bound (bindAll false), so the empty placeholder fields never reach SQL;
        /// they exist only because ExecuteMutation takes a whole record.
        /// </summary>
        public bool Delete(string companyId, OperationActor actor) { var target=new ManufacturerRecord { CompId=companyId, CompName=string.Empty, CompPhone=string.Empty, CompAddress=string.Empty }; return ExecuteMutation(target, actor, "ManufacturerDeleted", "تم حذف شركة مصنعة. الرقم: " + companyId + ".", "DELETE FROM dbo.CompanyTb1 WHERE CompId=@CompId;", true, false); }
        /// <summary>
        /// The steps run in order: data statement, then audit row, then commit under the gate. An
        /// exception from any of them, including the gate factory or the commit, triggers a
        /// rollback and is rethrown. Update and Delete get true only if at least one row changed.
        /// </summary>
        private bool ExecuteMutation(ManufacturerRecord manufacturer, OperationActor actor, string action, string details, string sql, bool returnAffected, bool bindAll = true) { using(var connection=connectionFactory()) { connection.Open(); using(var transaction=connection.BeginTransaction()) try { int affected; using(var command=new SqlCommand(sql, connection, transaction)) { Bind(command,manufacturer,bindAll); affected = command.ExecuteNonQuery(); } if(affected>0) InsertAudit(connection,transaction,actor,action,details); using(commitGate?.Invoke(actor)) { transaction.Commit(); } return !returnAffected || affected>0; } catch { transaction.Rollback(); throw; } } }
        private static void Bind(SqlCommand command, ManufacturerRecord value, bool bindAll) { command.Parameters.Add("@CompId",SqlDbType.NVarChar,50).Value=value.CompId; if(!bindAll) return; command.Parameters.Add("@CompName",SqlDbType.NVarChar,200).Value=value.CompName; command.Parameters.Add("@CompPhone",SqlDbType.NVarChar,50).Value=value.CompPhone; command.Parameters.Add("@CompAddress",SqlDbType.NVarChar,300).Value=value.CompAddress; }
        /// <summary>
        /// Runs on the caller's connection and transaction, so it shares the outcome of the data
        /// change; the SQL fixes EntityName to Manufacturer.
        /// </summary>
        private static void InsertAudit(SqlConnection connection, SqlTransaction transaction, OperationActor actor, string action, string details) { using(var command=new SqlCommand(@"INSERT INTO dbo.AuditLogTb
(UserName, UserRole, ActionName, EntityName, Details)
VALUES (@UserName, @UserRole, @ActionName, N'Manufacturer', @Details);",connection,transaction)) { command.Parameters.Add("@UserName",SqlDbType.NVarChar,200).Value=actor.UserName; command.Parameters.Add("@UserRole",SqlDbType.NVarChar,50).Value=actor.UserRole; command.Parameters.Add("@ActionName",SqlDbType.NVarChar,100).Value=action; command.Parameters.Add("@Details",SqlDbType.NVarChar,1000).Value=details; command.ExecuteNonQuery(); } }
        /// <summary>
        /// Convert.ToString turns a DBNull column into an empty string, so NULL columns map to
        /// empty fields, not null.
        /// </summary>
        private static ManufacturerRecord Map(SqlDataReader reader) => new ManufacturerRecord { CompId=Convert.ToString(reader["CompId"]), CompName=Convert.ToString(reader["CompName"]), CompPhone=Convert.ToString(reader["CompPhone"]), CompAddress=Convert.ToString(reader["CompAddress"]) };
    }
}
