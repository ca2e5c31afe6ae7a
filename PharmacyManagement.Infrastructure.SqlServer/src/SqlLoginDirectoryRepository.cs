/*
 * Loads the user names and roles offered at login on a fresh connection per call, and rejects the
 * whole list when any row is malformed. SQL drops rows whose trimmed name or role is blank. It
 * sorts Manager first, then Cashier, then all other roles, each group by name then id.
 */
namespace PharmacyManagement.Infrastructure.SqlServer;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

/// <summary>
/// Reads login user names and roles. The method projects exactly two
/// columns and never selects password fields.
/// </summary>
public sealed class SqlLoginDirectoryRepository : ILoginDirectoryRepository
{
    private readonly string connectionString;

    public SqlLoginDirectoryRepository(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("Login directory connection is required.", nameof(connectionString));
        // Stored after the blank check; LoadAsync opens a new SqlConnection from it on every call.
        this.connectionString=connectionString;
    }

    public async Task<IReadOnlyList<LoginUserOption>> LoadAsync(CancellationToken cancellationToken)
    {
        var users=new List<LoginUserOption>();
        using(var connection=new SqlConnection(connectionString))
        using(var command=new SqlCommand(@"
SELECT EmpName, EmpRole
FROM dbo.EmployeeTb1
WHERE NULLIF(LTRIM(RTRIM(EmpName)), N'') IS NOT NULL
  AND NULLIF(LTRIM(RTRIM(EmpRole)), N'') IS NOT NULL
ORDER BY CASE WHEN EmpRole = N'Manager' THEN 0 WHEN EmpRole = N'Cashier' THEN 1 ELSE 2 END,
         EmpName, EmpId;",connection))
        {
            // 10-second command timeout; the cancellation token also applies to open, execute and
            // each read.
            command.CommandTimeout=10;
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The count is checked before adding, so 200 rows load, while a 201st row throws
                // and no list is returned.
                if(users.Count>=200) throw new InvalidOperationException("Login directory exceeds the safe display limit.");
                // String.Trim removes all whitespace, while LTRIM/RTRIM remove only spaces, so a
                // name made only of tabs passes the SQL filter but fails the length check below.
                string userName=Convert.ToString(reader.GetValue(0)).Trim();
                string role=Convert.ToString(reader.GetValue(1)).Trim();
                // Allowed lengths after trimming are 1 to 200 for names and 1 to 50 for roles. Any
                // row outside these bounds fails the whole load.
                if(userName.Length==0 || userName.Length>200 ||
                   role.Length==0 || role.Length>50)
                    throw new InvalidOperationException("Login directory contains an invalid account row.");
                users.Add(new LoginUserOption(userName,role));
            }
        }
        return users;
    }
}
