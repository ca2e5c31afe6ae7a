/*
 * Creates, updates and deletes employee rows, each in its own serializable transaction that also
 * writes an audit row and commits under the optional commit gate. Create and Update first reject
 * an employee id or user name that another row already uses. Update and Delete first lock the
 * target row and return null after rollback when it does not exist. They also refuse to demote or
 * delete a manager when no other employee has a manager role. GetAll returns a password status
 * label computed in SQL instead of the stored password.
 */
namespace PharmacyManagement.Infrastructure.SqlServer;
using System; using System.Collections.Generic; using System.Data;
using System.Data.SqlClient; using PharmacyManagement.Application; using PharmacyManagement.Domain;

/// <summary>Persists employee rows with audit entries and keeps at least one manager account.</summary>
public sealed class SqlEmployeeRepository : IEmployeeRepository
{
    private readonly Func<SqlConnection> connectionFactory;
    /// <summary>
    /// Optional; when set, its disposable is held around Commit. A null hook makes the using block
    /// a no-op.
    /// </summary>
    private readonly Func<OperationActor,IDisposable> commitGate;
    public SqlEmployeeRepository(Func<SqlConnection> connectionFactory, Func<OperationActor,IDisposable> commitGate = null)
    { this.connectionFactory=connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); this.commitGate=commitGate; }
    /// <summary>
    /// PasswordStatus is one of two fixed labels, picked by whether EmpPassword starts with PBKDF2$
    /// or PBKDF2-SHA256$, so the hash never leaves the database. Convert.ToString maps a DBNull
    /// name or phone to an empty string.
    /// </summary>
    public IReadOnlyList<EmployeeRecord> GetAll()
    { var items=new List<EmployeeRecord>(); using(var connection=connectionFactory())
      using(var command=connection.CreateCommand())
      { command.CommandText=@"SELECT EmpId,EmpName,EmpSal,EmpAge,EmpPhone,
ISNULL(NULLIF(EmpRole,N''),N'') AS EmpRole,
CASE WHEN EmpPassword LIKE N'PBKDF2$%' OR EmpPassword LIKE N'PBKDF2-SHA256$%'
 THEN N'محمية' ELSE N'تحتاج إعادة تعيين' END AS PasswordStatus
FROM dbo.EmployeeTb1 ORDER BY EmpName,EmpId;";
      connection.Open(); using(var reader=command.ExecuteReader()) while(reader.Read())items.Add(new EmployeeRecord
      { EmployeeId=Convert.ToString(reader["EmpId"]),UserName=Convert.ToString(reader["EmpName"]),
        Salary=Convert.ToInt32(reader["EmpSal"]),Age=Convert.ToInt32(reader["EmpAge"]),
        Phone=Convert.ToString(reader["EmpPhone"]),Role=Convert.ToString(reader["EmpRole"]),
        PasswordStatus=Convert.ToString(reader["PasswordStatus"]) });} return items; }

    /// <summary>
    /// No existence lock is needed here; the duplicate check below takes the locks that guard the
    /// insert.
    /// </summary>
    public void Create(EmployeeMutation employee,OperationActor actor)
    { using(var connection=connectionFactory())
      { connection.Open(); using(var transaction=connection.BeginTransaction(IsolationLevel.Serializable))
        {
            try
            {
                // A null excludedId makes every existing row count toward the duplicate check.
                EnsureIdentityAvailable(connection,transaction,employee,null);
                using(var command=new SqlCommand(@"INSERT dbo.EmployeeTb1
(EmpId,EmpName,EmpSal,EmpAge,EmpPhone,EmpPassword,EmpRole)
VALUES(@Id,@Name,@Salary,@Age,@Phone,@Password,@Role);",connection,transaction))
                {
                    AddParameters(command,employee);command.ExecuteNonQuery();
                }
                InsertAudit(connection,transaction,actor,"EmployeeCreated","تمت إضافة موظف: "+
                    employee.UserName+"، الرقم: "+employee.EmployeeId+".");
                // Commit is the last step, so a failure in the insert or the audit leaves nothing
                // behind.
                using(commitGate?.Invoke(actor))
                transaction.Commit();
            }
            catch { transaction.Rollback();throw; }
        }}}
    /// <summary>
    /// Returns the employee's name as stored before the update, or null when the id is not found.
    /// </summary>
    public string Update(EmployeeMutation employee,OperationActor actor)
    { using(var connection=connectionFactory())
      { connection.Open(); using(var transaction=connection.BeginTransaction(IsolationLevel.Serializable))
        {
            try
            {
                // Locks the target row before any checks, so the role and name read here cannot
                // change before commit.
                if(!TryLockEmployee(connection,transaction,employee.EmployeeId,out var before,out var previousRole)){transaction.Rollback();return null;}
                // Passing the employee's own id excludes its row, so keeping the same name or id
                // does not count as a duplicate.
                EnsureIdentityAvailable(connection,transaction,employee,employee.EmployeeId);
                // Example: previous role Manager, new role Cashier, and HasAnotherManager finds no
                // other manager row, so the update throws and the catch rolls back.
                if(IsManagerRole(previousRole) && !IsManagerRole(employee.Role) &&
                   !HasAnotherManager(connection,transaction,employee.EmployeeId))
                    throw new InvalidOperationException("لا يمكن خفض صلاحية المدير الوحيد. أنشئ مديرًا آخر أولًا.");
                // EmpId is only the WHERE key and is never changed. When UpdatePassword is false,
                // the CASE keeps the stored password.
                using(var command=new SqlCommand(@"UPDATE dbo.EmployeeTb1 SET
EmpName=@Name,EmpSal=@Salary,EmpAge=@Age,EmpPhone=@Phone,
EmpPassword=CASE WHEN @UpdatePassword=1 THEN @Password ELSE EmpPassword END,EmpRole=@Role
WHERE EmpId=@Id;",connection,transaction))
                { AddParameters(command,employee);command.ExecuteNonQuery(); }
                // Permissions are deleted only when the normalized roles differ, compared
                // case-insensitively. The OBJECT_ID guard skips the delete when that table does
                // not exist.
                if(!string.Equals(EmployeeRoles.Normalize(previousRole),EmployeeRoles.Normalize(employee.Role),StringComparison.OrdinalIgnoreCase))
                    using(var delete=new SqlCommand(@"IF OBJECT_ID(N'dbo.EmployeeOperationPermissionsTb',N'U') IS NOT NULL
DELETE dbo.EmployeeOperationPermissionsTb WHERE EmpId=@Id;",connection,transaction))
                    { delete.Parameters.Add("@Id",SqlDbType.NVarChar,50).Value=employee.EmployeeId;delete.ExecuteNonQuery(); }
                // The audit records the old and new role, plus a password-reset note when
                // UpdatePassword is set.
                InsertAudit(connection,transaction,actor,"EmployeeUpdated","تم تعديل بيانات موظف: "+
                    employee.UserName+"، الرقم: "+employee.EmployeeId+
                    "، الدور: "+previousRole+" ← "+employee.Role+
                    (employee.UpdatePassword?"، وإعادة تعيين كلمة المرور.":"."));
                using(commitGate?.Invoke(actor))
                transaction.Commit();return before;
            }
            catch { transaction.Rollback();throw; }
        }}}
    /// <summary>
    /// Returns the deleted employee's name, or null when no row has that id.
    /// </summary>
    public string Delete(string employeeId,OperationActor actor)
    { using(var connection=connectionFactory())
      { connection.Open(); using(var transaction=connection.BeginTransaction(IsolationLevel.Serializable))
        {
            try
            {
                if(!TryLockEmployee(connection,transaction,employeeId,out var name,out var role)){transaction.Rollback();return null;}
                // The only-manager guard runs before the DELETE, under the lock taken by
                // TryLockEmployee.
                if(IsManagerRole(role) && !HasAnotherManager(connection,transaction,employeeId))
                    throw new InvalidOperationException("لا يمكن حذف المدير الوحيد. أنشئ مديرًا آخر أولًا.");
                using(var command=new SqlCommand("DELETE dbo.EmployeeTb1 WHERE EmpId=@Id;",connection,transaction))
                {
                    command.Parameters.Add("@Id",SqlDbType.NVarChar,50).Value=employeeId;command.ExecuteNonQuery();
                }
                InsertAudit(connection,transaction,actor,"EmployeeDeleted","تم حذف موظف. الرقم: "+employeeId+".");
                using(commitGate?.Invoke(actor))
                transaction.Commit();return name;
            }
            catch { transaction.Rollback();throw; }
        }}}
    private static void AddParameters(SqlCommand command,EmployeeMutation employee)
    {
        command.Parameters.Add("@Id",SqlDbType.NVarChar,50).Value=employee.EmployeeId;
        command.Parameters.Add("@Name",SqlDbType.NVarChar,200).Value=employee.UserName;
        command.Parameters.Add("@Salary",SqlDbType.Int).Value=employee.Salary;
        command.Parameters.Add("@Age",SqlDbType.Int).Value=employee.Age;
        command.Parameters.Add("@Phone",SqlDbType.NVarChar,50).Value=employee.Phone;
        command.Parameters.Add("@Role",SqlDbType.NVarChar,50).Value=employee.Role;
        command.Parameters.Add("@UpdatePassword",SqlDbType.Bit).Value=employee.UpdatePassword;
        command.Parameters.Add("@Password",SqlDbType.NVarChar,200)
            .Value=employee.UpdatePassword?(object)employee.ProtectedPassword:DBNull.Value;
    }
    private static void EnsureIdentityAvailable(SqlConnection connection,SqlTransaction transaction,EmployeeMutation employee,string excludedId)
    {
        using(var command=new SqlCommand(@"SELECT COUNT(1) FROM dbo.EmployeeTb1 WITH(UPDLOCK,HOLDLOCK)
WHERE (EmpId=@Id OR LOWER(LTRIM(RTRIM(EmpName)))=LOWER(@Name))
AND (@ExcludedId IS NULL OR EmpId<>@ExcludedId);",connection,transaction))
        { command.Parameters.Add("@Id",SqlDbType.NVarChar,50).Value=employee.EmployeeId;
          command.Parameters.Add("@Name",SqlDbType.NVarChar,200).Value=employee.UserName;
          command.Parameters.Add("@ExcludedId",SqlDbType.NVarChar,50).Value=string.IsNullOrEmpty(excludedId)?DBNull.Value:(object)excludedId;
          if(Convert.ToInt32(command.ExecuteScalar())>0)throw new InvalidOperationException("رقم الموظف أو اسم المستخدم مستخدم بالفعل."); }
    }
    /// <summary>
    /// Returns false with null outputs when no row matches. Otherwise the row stays update-locked
    /// until the transaction ends.
    /// </summary>
    private static bool TryLockEmployee(SqlConnection connection,SqlTransaction transaction,string id,out string name,out string role)
    {
        using(var command=new SqlCommand("SELECT EmpName,EmpRole FROM dbo.EmployeeTb1 WITH(UPDLOCK,HOLDLOCK)\nWHERE EmpId=@Id;",
            connection,transaction)){command.Parameters.Add("@Id",SqlDbType.NVarChar,50).Value=id;
            using(var reader=command.ExecuteReader())
            {
                if(!reader.Read()){name=null;role=null;return false;}
                name=Convert.ToString(reader[0]);role=Convert.ToString(reader[1]);return true;
            }
        }
    }
    /// <summary>
    /// Counts other rows whose trimmed role is in a fixed list of six names; comparisons follow the
    /// column's collation. Run with UPDLOCK,HOLDLOCK so no concurrent transaction can demote or
    /// delete the remaining manager before this one commits.
    /// </summary>
    private static bool HasAnotherManager(SqlConnection connection,SqlTransaction transaction,string employeeId)
    {
        using(var command=new SqlCommand(@"SELECT COUNT(1) FROM dbo.EmployeeTb1 WITH(UPDLOCK,HOLDLOCK)
WHERE EmpId<>@Id AND LTRIM(RTRIM(EmpRole)) IN(N'Manager',N'Admin',N'Administrator',N'مدير',N'مسؤول',N'ادمن');",connection,transaction))
        { command.Parameters.Add("@Id",SqlDbType.NVarChar,50).Value=employeeId;
          return Convert.ToInt32(command.ExecuteScalar())>0; }
    }
    private static bool IsManagerRole(string role)
    {
        return EmployeeRoles.IsManager(role);
    }
    /// <summary>
    /// Writes the audit row inside the caller's transaction, so it commits or rolls back with the
    /// employee change.
    /// </summary>
    private static void InsertAudit(SqlConnection connection,SqlTransaction transaction,OperationActor actor,
        string action,string details)
    { using(var command=new SqlCommand(@"INSERT dbo.AuditLogTb
(UserName,UserRole,ActionName,EntityName,Details)
VALUES(@User,@Role,@Action,N'Employee',@Details);",connection,transaction))
      { command.Parameters.Add("@User",SqlDbType.NVarChar,200).Value=actor.UserName;
        command.Parameters.Add("@Role",SqlDbType.NVarChar,50).Value=actor.UserRole;
        command.Parameters.Add("@Action",SqlDbType.NVarChar,100).Value=action;
        command.Parameters.Add("@Details",SqlDbType.NVarChar,1000).Value=details;
        command.ExecuteNonQuery(); } }
}
