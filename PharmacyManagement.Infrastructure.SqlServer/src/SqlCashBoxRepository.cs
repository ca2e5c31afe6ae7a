/*
 * Reads cash boxes together with their assigned cashier, and saves a batch of box definitions and
 * assignments in one serializable transaction. GetAll left-joins boxes to assignments and
 * employees, so a box with no assignment still appears, with empty employee fields. SaveBatch
 * takes an application lock, upserts every box, deletes every listed box's assignment rows, then
 * inserts the new assignments and one audit row per box. It commits under the optional commit
 * gate, and any failure rolls back the whole batch.
 */
namespace PharmacyManagement.Infrastructure.SqlServer;
using System; using System.Collections.Generic; using System.Data;
using System.Data.SqlClient; using PharmacyManagement.Application;

/// <summary>Scoped cash-box definitions and cashier assignment rows.</summary>
public sealed class SqlCashBoxRepository : ICashBoxRepository
{
    /// <summary>
    /// Called once per public method call; the connection it returns is disposed by that method's
    /// using block.
    /// </summary>
    private readonly Func<SqlConnection> connectionFactory;
    /// <summary>
    /// Optional hook whose returned disposable is held around Commit and disposed right after it;
    /// when the hook is null, using(null) does nothing and the commit runs ungated.
    /// </summary>
    private readonly Func<OperationActor,IDisposable> commitGate;
    public SqlCashBoxRepository(Func<SqlConnection> connectionFactory,Func<OperationActor,IDisposable> commitGate=null)
    { this.connectionFactory=connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));this.commitGate=commitGate; }
    /// <summary>
    /// Yields one record per joined row, ordered by box code. The IsDBNull checks turn a missing
    /// assignment into empty EmployeeId and EmployeeName. A missing employee row for an existing
    /// assignment leaves only EmployeeName empty.
    /// </summary>
    public IReadOnlyList<CashBoxRecord> GetAll()
    { var items=new List<CashBoxRecord>();
      using(var connection=connectionFactory()) using(var command=connection.CreateCommand())
      {  command.CommandText=@"SELECT b.CashBoxId,b.BoxCode,b.BoxName,b.IsActive,
       a.EmpId,e.EmpName
FROM dbo.CashBoxesTb b
LEFT JOIN dbo.CashBoxAssignmentsTb a ON a.CashBoxId=b.CashBoxId
LEFT JOIN dbo.EmployeeTb1 e ON e.EmpId=a.EmpId
ORDER BY b.BoxCode;";connection.Open();using(var r=command.ExecuteReader())while(r.Read())
items.Add(new CashBoxRecord{CashBoxId=r.GetGuid(0),Code=r.GetString(1),Name=r.GetString(2),IsActive=r.GetBoolean(3),
EmployeeId=r.IsDBNull(4)?string.Empty:r.GetString(4),EmployeeName=r.IsDBNull(5)?string.Empty:r.GetString(5)});}return items;}

    /// <summary>
    /// An empty list still opens the transaction, takes the lock, writes nothing and commits.
    /// </summary>
    public void SaveBatch(IReadOnlyList<CashBoxRecord> boxes,OperationActor actor)
    {
        if(boxes==null)throw new ArgumentNullException(nameof(boxes));if(actor is null)throw new ArgumentNullException(nameof(actor));
        using(var connection=connectionFactory())
        {
            connection.Open(); using(var transaction=connection.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    // sp_getapplock returns a negative code when the lock is not granted, for
                    // example after the 30000 ms timeout. Because the lock is owned by the
                    // transaction, it is released on commit or rollback, so concurrent SaveBatch
                    // calls run one at a time.
                    using(var lockCommand=new SqlCommand("DECLARE @Result int; EXEC @Result=sys.sp_getapplock @Resource=N'PharmacyManagement.CashBoxDefinitions', @LockMode=N'Exclusive', @LockOwner=N'Transaction', @LockTimeout=30000; SELECT @Result;",connection,transaction))
                        if(Convert.ToInt32(lockCommand.ExecuteScalar())<0) throw new InvalidOperationException("تعذر قفل تعريف صناديق النقد.");

                    // All boxes are upserted before any assignment is inserted, so a box new in
                    // this batch already exists when InsertAssignment refers to its id.
                    foreach(var box in boxes)SaveOneBox(connection,transaction,box);
/* Clear every affected assignment before adding the replacements. This keeps
 * the one-box-per-cashier rule valid even when two boxes in the batch swap cashiers. */
                    foreach(var box in boxes)
                        using(var clear=new SqlCommand("DELETE dbo.CashBoxAssignmentsTb WHERE CashBoxId=@BoxId;",connection,transaction))
                        { clear.Parameters.Add("@BoxId",SqlDbType.UniqueIdentifier).Value=box.CashBoxId;clear.ExecuteNonQuery(); }

                    // A box with an empty EmployeeId stays unassigned because its rows were
                    // deleted above. Every box in the batch gets an audit row whether or not it
                    // has a cashier.
                    foreach(var box in boxes)
                    {
                        if(!string.IsNullOrEmpty(box.EmployeeId))InsertAssignment(connection,transaction,box,actor);
                        InsertAudit(connection,transaction,box,actor);
                    }
                    // The gate's disposable wraps only Commit, so the gate is entered after all
                    // writes have succeeded.
                    using(commitGate?.Invoke(actor))
                    transaction.Commit();
                }
                catch
                { try{transaction.Rollback();}catch(InvalidOperationException){/* Preserve the original save failure. */} throw; }
            }
        }
    }
    /// <summary>
    /// Upsert keyed by CashBoxId. UPDLOCK,HOLDLOCK keeps the row or key range locked between the
    /// EXISTS check and the write, so two transactions cannot both take the INSERT branch for one
    /// id. Only the UPDATE branch stamps UpdatedAt, using UTC time.
    /// </summary>
    private static void SaveOneBox(SqlConnection connection,SqlTransaction transaction,CashBoxRecord box)
    { using(var command=new SqlCommand(@"IF EXISTS
    (SELECT 1 FROM dbo.CashBoxesTb WITH(UPDLOCK,HOLDLOCK) WHERE CashBoxId=@Id)
    UPDATE dbo.CashBoxesTb SET BoxCode=@Code,BoxName=@Name,IsActive=@Active,
        UpdatedAt=SYSUTCDATETIME() WHERE CashBoxId=@Id;
ELSE
    INSERT dbo.CashBoxesTb(CashBoxId,BoxCode,BoxName,IsActive)
    VALUES(@Id,@Code,@Name,@Active);",connection,transaction))
      { command.Parameters.Add("@Id",SqlDbType.UniqueIdentifier).Value=box.CashBoxId;
        command.Parameters.Add("@Code",SqlDbType.NVarChar,30).Value=box.Code;
        command.Parameters.Add("@Name",SqlDbType.NVarChar,100).Value=box.Name;
        command.Parameters.Add("@Active",SqlDbType.Bit).Value=box.IsActive;
        command.ExecuteNonQuery(); } }

    /// <summary>
    /// THROW raises a SqlException numbered 51001 when the employee already has any assignment row,
    /// or 51002 when the id is not in EmployeeTb1. Either one aborts the batch through SaveBatch's
    /// catch. If the same cashier appears on two boxes in one batch, the second insert fails with
    /// 51001, and the range lock on EmpId blocks a concurrent insert for that cashier.
    /// </summary>
    private static void InsertAssignment(SqlConnection connection,SqlTransaction transaction,
        CashBoxRecord box,OperationActor actor)
    {
        /* This explicit check gives a readable Arabic error when the cashier
         * already holds another box or does not exist. */
        using(var command=new SqlCommand(@"IF EXISTS
    (SELECT 1 FROM dbo.CashBoxAssignmentsTb WITH(UPDLOCK,HOLDLOCK) WHERE EmpId=@EmployeeId)
    THROW 51001,N'الكاشير مسند بالفعل إلى صندوق آخر. أزل الإسناد القديم أولاً.',1;
IF NOT EXISTS (SELECT 1 FROM dbo.EmployeeTb1 WHERE EmpId=@EmployeeId)
    THROW 51002,N'رقم الكاشير غير موجود.',1;
INSERT dbo.CashBoxAssignmentsTb(EmpId,CashBoxId,AssignedBy)
VALUES(@EmployeeId,@BoxId,@Actor);",connection,transaction))
        { command.Parameters.Add("@EmployeeId",SqlDbType.NVarChar,50).Value=box.EmployeeId;
          command.Parameters.Add("@BoxId",SqlDbType.UniqueIdentifier).Value=box.CashBoxId;
          command.Parameters.Add("@Actor",SqlDbType.NVarChar,200).Value=actor.UserName;
          command.ExecuteNonQuery(); } }
    /// <summary>
    /// Details combines box code, box id, the employee id (or a fixed placeholder when it is empty)
    /// and IsActive, which bool formats as True or False.
    /// </summary>
    private static void InsertAudit(SqlConnection connection,SqlTransaction transaction,
        CashBoxRecord box,OperationActor actor)
    { using(var command=new SqlCommand(@"INSERT dbo.AuditLogTb
(UserName,UserRole,ActionName,EntityName,Details)
VALUES(@User,@Role,N'CashBoxSaved',N'CashBox',@Details);",connection,transaction))
      { command.Parameters.Add("@User",SqlDbType.NVarChar,200).Value=actor.UserName;
        command.Parameters.Add("@Role",SqlDbType.NVarChar,50).Value=actor.UserRole;
        command.Parameters.Add("@Details",SqlDbType.NVarChar,1000).Value="الصندوق "+box.Code+" ("+box.CashBoxId+")، الكاشير: "+(string.IsNullOrEmpty(box.EmployeeId)?"غير مسند":box.EmployeeId)+"، نشط: "+box.IsActive+".";
        command.ExecuteNonQuery(); } }
}
