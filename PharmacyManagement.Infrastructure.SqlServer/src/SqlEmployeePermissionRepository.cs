/*
 * Reads an employee's identity, role and per-operation permission overrides into an
 * EmployeePermissionSnapshot, either synchronously or asynchronously, and replaces those overrides
 * while writing an audit record. Each call opens its own connection from the factory, and nothing
 * is cached between calls. Reads tolerate a database without the overrides table by returning a
 * snapshot marked unavailable with no overrides, while Replace refuses to run there. Replace does
 * all its work in one serializable transaction, commits only inside the optional commit gate, and
 * rolls back on any exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlEmployeePermissionRepository : IEmployeePermissionRepository, IAsyncEmployeePermissionRepository
    {
        /// <summary>
        /// Called once per operation. Every connection it returns is opened and disposed by the
        /// method that requested it.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>
        /// Optional. When set, Replace calls it with the acting user just before Commit and
        /// disposes the result afterwards, so the commit happens while that object is held. When
        /// null, using(null) does nothing and the commit runs directly.
        /// </summary>
        private readonly Func<OperationActor,IDisposable> commitGate;
        public SqlEmployeePermissionRepository(Func<SqlConnection> connectionFactory,
            Func<OperationActor,IDisposable> commitGate=null)
        { this.connectionFactory=connectionFactory??throw new ArgumentNullException("connectionFactory"); this.commitGate=commitGate; }
        public EmployeePermissionSnapshot GetByEmployeeId(string employeeId) => Get("EmpId",employeeId);
        public EmployeePermissionSnapshot GetByUserName(string userName) => Get("EmpName",userName);

        /// <summary>
        /// Overwrites the employee's whole override set, so keys missing from overrides are
        /// deleted, not kept. An empty dictionary clears every override, and the audit row still
        /// records each removal.
        /// </summary>
        public void Replace(string employeeId,IReadOnlyDictionary<string,bool> overrides,OperationActor actor)
        {
            using(SqlConnection connection=connectionFactory())
            {
                connection.Open();
                // Serializable isolation plus UPDLOCK on the employee row keeps the role and
                // override rows stable across the checks, the delete and the inserts. As a result,
                // two concurrent Replace calls for the same employee run one after the other.
                using(SqlTransaction transaction=connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        if(!TableExists(connection,transaction)) throw new InvalidOperationException("الصلاحيات التفصيلية غير مهيأة بعد. شغّل ترقية مخطط قاعدة البيانات أولًا.");
                        using(SqlCommand role=new SqlCommand("SELECT EmpRole FROM dbo.EmployeeTb1 WITH(UPDLOCK,HOLDLOCK)\nWHERE EmpId=@Id;",connection,transaction))
                        {
                            role.Parameters.Add("@Id",SqlDbType.NVarChar,50).Value=employeeId;
                            object value=role.ExecuteScalar();
                            // A null result means no employee row, and DBNull means the row exists
                            // with a null role; both are rejected the same way.
                            if(value==null||value==DBNull.Value) throw new InvalidOperationException("الموظف المحدد لم يعد موجودًا.");
                            // Managers are rejected before any override row is touched.
                            if(IsManagerRole(Convert.ToString(value))) throw new InvalidOperationException("حساب المدير يحتفظ بصلاحيات كاملة ولا يقبل تجاوزات تفصيلية.");
                        }
                        // Captures the current overrides before the delete; they are used only to
                        // build the audit diff.
                        var before=new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
                        using(SqlCommand load=new SqlCommand("SELECT OperationName,IsAllowed\nFROM dbo.EmployeeOperationPermissionsTb WHERE EmpId=@Id;",connection,transaction))
                        {
                            load.Parameters.Add("@Id",SqlDbType.NVarChar,50).Value=employeeId;
                            using(SqlDataReader reader=load.ExecuteReader())while(reader.Read()) before[Convert.ToString(reader[0])]=Convert.ToBoolean(reader[1]);
                        }
                        using(SqlCommand delete=new SqlCommand("DELETE dbo.EmployeeOperationPermissionsTb WHERE EmpId=@Id;",connection,transaction))
                        {
                            delete.Parameters.Add("@Id",SqlDbType.NVarChar,50).Value=employeeId;
                            delete.ExecuteNonQuery();
                        }
                        // Each override is a separate insert with actor.UserName as UpdatedBy, so
                        // n overrides cost n round trips.
                        foreach(KeyValuePair<string,bool> permission in overrides)
                        {
                            using(SqlCommand insert=new SqlCommand(@"INSERT dbo.EmployeeOperationPermissionsTb
(EmpId,OperationName,IsAllowed,UpdatedBy) VALUES(@Id,@Operation,@Allowed,@By);",connection,transaction))
                            {
                                insert.Parameters.Add("@Id",SqlDbType.NVarChar,50).Value=employeeId;
                                insert.Parameters.Add("@Operation",SqlDbType.NVarChar,100).Value=permission.Key;
                                insert.Parameters.Add("@Allowed",SqlDbType.Bit).Value=permission.Value;
                                insert.Parameters.Add("@By",SqlDbType.NVarChar,200).Value=actor.UserName;
                                insert.ExecuteNonQuery();
                            }
                        }
                        // The diff walks the union of old and new operation names in
                        // case-insensitive sorted order. For example, before {Refund: denied,
                        // Sell: allowed} with overrides {Sell: denied, Void: allowed} gives three
                        // entries in this order: Refund removed, Sell changed from allowed to
                        // denied, and Void added. Names whose value is unchanged produce no entry.
                        var names=new SortedSet<string>(before.Keys,StringComparer.OrdinalIgnoreCase);
                        foreach(string key in overrides.Keys) names.Add(key);
                        var changes=new List<string>();
                        foreach(string operation in names)
                        {
                            bool beforeValue; bool afterValue;
                            if(before.TryGetValue(operation,out beforeValue) && overrides.TryGetValue(operation,out afterValue))
                            {
                                if(beforeValue!=afterValue)changes.Add(operation+": "+(beforeValue?"سماح":"منع")+" ← "+(afterValue?"سماح":"منع"));
                            }
                            else if(before.TryGetValue(operation,out beforeValue)) changes.Add(operation+": أزيل ("+(beforeValue?"سماح":"منع")+")");
                            else if(overrides.TryGetValue(operation,out afterValue)) changes.Add(operation+": أضيف ("+(afterValue?"سماح":"منع")+")");
                        }
                        // The change list is cut at 700 characters and an ellipsis is appended.
                        // This leaves room in the 1000-character Details parameter for the fixed
                        // prefix, the employee id and the override count.
                        string changeText=changes.Count==0?"لا تغييرات":string.Join("؛ ",changes.ToArray());
                        if(changeText.Length>700)changeText=changeText.Substring(0,700)+"…";
                        using(SqlCommand audit=new SqlCommand(@"INSERT dbo.AuditLogTb
(UserName,UserRole,ActionName,EntityName,Details)
VALUES(@User,@Role,N'EmployeeOperationPermissionsUpdated',N'Permissions',@Details);",connection,transaction))
                        {
                            audit.Parameters.Add("@User",SqlDbType.NVarChar,200).Value=actor.UserName;
                            audit.Parameters.Add("@Role",SqlDbType.NVarChar,50).Value=actor.UserRole;
                            audit.Parameters.Add("@Details",SqlDbType.NVarChar,1000).Value="تم تحديث صلاحيات العمليات للموظف رقم "+employeeId+"، عدد التجاوزات: "+overrides.Count+"؛ "+changeText;
                            audit.ExecuteNonQuery();
                        }

                        // The audit row and the override changes commit together. If the gate or
                        // Commit throws, the catch below rolls everything back, including the
                        // audit row.
                        using(commitGate!=null?commitGate(actor):null)
                        {
                            transaction.Commit();
                        }
                    }
                    catch { transaction.Rollback(); throw; }
                }
            }
        }

        /// <summary>
        /// A synchronous read without an explicit transaction. Unlike GetAsync, it does not check
        /// value for blankness or length before querying.
        /// </summary>
        private EmployeePermissionSnapshot Get(string column,string value)
        {
            var permissions=new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
            using(SqlConnection connection=connectionFactory())
            {
                connection.Open();
                bool enforcementAvailable;
                // Checked on every read, so a snapshot's IsAvailable reflects whether the
                // overrides table exists at that moment.
                using(SqlCommand schema=new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.EmployeeOperationPermissionsTb',N'U') IS NULL THEN 0 ELSE 1 END;",connection))
                    enforcementAvailable=Convert.ToInt32(schema.ExecuteScalar())==1;
                // الموظف يُحدَّد بهويته الثابتة دائمًا: اسم الدخول قد يتكرر بين عدة
                // موظفين، بينما يبقى رقم الموظف مفتاحًا لا غموض فيه. عند تطابق أكثر
                // من صف على الاسم لا نختار صلاحيات آخر موظف بمحض الصدفة، بل نختار
                // أقدم رقم موظف ونُثبّته في البيانات المرتبطة بالصلاحيات وبصمة التوكن.
                string whereColumn=string.Equals(column,"EmpId",StringComparison.Ordinal) ? "e.EmpId" : "e.EmpName";
                // NULLIF and ISNULL fold a null or empty role into an empty string so the role
                // check below rejects both. A null password becomes an empty string before it
                // feeds the stamp.
                using(SqlCommand employee=new SqlCommand(@"SELECT TOP(1) e.EmpName,e.EmpId,ISNULL(NULLIF(e.EmpRole,N''),N''),ISNULL(e.EmpPassword,N'')
FROM dbo.EmployeeTb1 e WHERE "+whereColumn+"=@Value ORDER BY e.EmpId;",connection))
                {
                    employee.Parameters.Add("@Value",SqlDbType.NVarChar,200).Value=value;
                    string userName; string employeeId; string role; string passwordHash;
                    using(SqlDataReader reader=employee.ExecuteReader())
                    {
                        if(!reader.Read()) throw new InvalidOperationException("الموظف المحدد لم يعد موجودًا.");
                        userName=Convert.ToString(reader[0]); employeeId=Convert.ToString(reader[1]);
                        role=Convert.ToString(reader[2]); passwordHash=Convert.ToString(reader[3]);
                    }
                    if(string.IsNullOrWhiteSpace(role)) throw new InvalidOperationException("دور الموظف غير مدعوم؛ تواصل مع مسؤول النظام.");
                    if(enforcementAvailable)
                    {
                        // Overrides are looked up by the resolved employeeId, not by the original
                        // lookup value. A user name shared by several employees therefore yields
                        // only the chosen employee's overrides.
                        using(SqlCommand overrides=new SqlCommand(@"SELECT p.OperationName,p.IsAllowed
FROM dbo.EmployeeOperationPermissionsTb p INNER JOIN dbo.EmployeeTb1 e ON e.EmpId=p.EmpId
WHERE e.EmpId=@Value;",connection))
                        {
                            overrides.Parameters.Add("@Value",SqlDbType.NVarChar,200).Value=employeeId;
                            using(SqlDataReader reader=overrides.ExecuteReader())while(reader.Read())permissions[Convert.ToString(reader[0])]=Convert.ToBoolean(reader[1]);
                        }
                    }
                    // SecurityStamp is computed only from the id, user name, password value and
                    // role read above; the overrides are not among its inputs.
                    return new EmployeePermissionSnapshot { IsAvailable=enforcementAvailable, Role=role,
                        UserName=userName, EmployeeId=employeeId,
                        SecurityStamp=EmployeeSecurityStamp.Compute(employeeId,userName,passwordHash,role),
                        Overrides=permissions };
                }
            }
        }

        public Task<EmployeePermissionSnapshot> GetByEmployeeIdAsync(string employeeId,CancellationToken cancellation) => GetAsync("EmpId",employeeId,cancellation);
        public Task<EmployeePermissionSnapshot> GetByUserNameAsync(string userName,CancellationToken cancellation) => GetAsync("EmpName",userName,cancellation);

        private async Task<EmployeePermissionSnapshot> GetAsync(string column,string value,CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if(string.IsNullOrWhiteSpace(value)||value.Length>200)throw new ArgumentException("Invalid employee lookup.","value");
            try
            {
                var permissions=new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
                using(SqlConnection connection=connectionFactory())
                {
                    await connection.OpenAsync(cancellation).ConfigureAwait(false);
                    bool enforcementAvailable;
                    using(SqlCommand schema=new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.EmployeeOperationPermissionsTb',N'U') IS NULL THEN 0 ELSE 1 END;",connection)) enforcementAvailable=Convert.ToInt32(await schema.ExecuteScalarAsync(cancellation).ConfigureAwait(false))==1;
                    // Plain == on strings is an ordinal comparison, so this picks the column the
                    // same way Get does.
                    string whereColumn=column=="EmpId" ? "e.EmpId" : "e.EmpName";
                    string userName,employeeId,role,passwordHash;
                    using(SqlCommand employee=new SqlCommand(@"SELECT TOP(1) e.EmpName,e.EmpId,ISNULL(NULLIF(e.EmpRole,N''),N''),ISNULL(e.EmpPassword,N'')
FROM dbo.EmployeeTb1 e WHERE "+whereColumn+"=@Value ORDER BY e.EmpId;",connection))
                    {
                        employee.Parameters.Add("@Value",SqlDbType.NVarChar,200).Value=value;
                        using(SqlDataReader reader=await employee.ExecuteReaderAsync(cancellation).ConfigureAwait(false))
                        {
                            if(!await reader.ReadAsync(cancellation).ConfigureAwait(false))throw new InvalidOperationException("Employee no longer exists.");
                            userName=Convert.ToString(reader[0]);employeeId=Convert.ToString(reader[1]);role=Convert.ToString(reader[2]);passwordHash=Convert.ToString(reader[3]);
                        }
                        if(string.IsNullOrWhiteSpace(role))throw new InvalidOperationException("Employee role is not supported.");
                    }
                    if(enforcementAvailable)
                    {
                        using(SqlCommand commandText=new SqlCommand(@"SELECT p.OperationName,p.IsAllowed FROM dbo.EmployeeOperationPermissionsTb p INNER JOIN dbo.EmployeeTb1 e ON e.EmpId=p.EmpId WHERE e.EmpId=@Value;",connection))
                        {
                            commandText.Parameters.Add("@Value",SqlDbType.NVarChar,200).Value=employeeId;
                            using(SqlDataReader reader=await commandText.ExecuteReaderAsync(cancellation).ConfigureAwait(false))while(await reader.ReadAsync(cancellation).ConfigureAwait(false))permissions[Convert.ToString(reader[0])]=Convert.ToBoolean(reader[1]);
                        }
                    }
                    // A final cancellation check, so a request cancelled during the reads gets
                    // OperationCanceledException instead of a snapshot.
                    cancellation.ThrowIfCancellationRequested();
                    return new EmployeePermissionSnapshot { IsAvailable=enforcementAvailable,Role=role,UserName=userName,EmployeeId=employeeId,SecurityStamp=EmployeeSecurityStamp.Compute(employeeId,userName,passwordHash,role),Overrides=permissions };
                }
            }
            catch(SqlException exception) when(cancellation.IsCancellationRequested) { throw new OperationCanceledException("Employee permission read cancelled.",exception,cancellation); }
        }

        /// <summary>
        /// Runs inside Replace's transaction, so the existence check shares its connection and
        /// isolation level.
        /// </summary>
        private static bool TableExists(SqlConnection connection, SqlTransaction transaction)
        {
            using(SqlCommand command=new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.EmployeeOperationPermissionsTb',N'U') IS NULL THEN 0 ELSE 1 END;",connection,transaction))
                return Convert.ToInt32(command.ExecuteScalar())==1;
        }
    
        /// <summary>
        /// EmployeeRoles.IsManager decides which role values count as manager roles.
        /// </summary>
        private static bool IsManagerRole(string role)
        {
            return EmployeeRoles.IsManager(role);
        }}
}
