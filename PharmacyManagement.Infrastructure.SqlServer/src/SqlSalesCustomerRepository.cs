/*
 * Reads and writes customer rows in dbo.CustomersBillsTb, and each call opens its own connection
 * from the injected factory. The directory and distinct-value reads leave out the row whose
 * CustomerId is N'0', while the single-row lookups do not. Create and Update each run in one
 * serializable transaction: a locked phone-uniqueness check, the write, an audit row, then a
 * commit taken while the optional commit gate is held. Any failure rolls back and rethrows the
 * original exception.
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
    public sealed class SqlSalesCustomerRepository : ISalesCustomerRepository
    {
        /// <summary>
        /// GetAll and GetAllAsync share this query, so both return the same rows in the same order:
        /// by name, ties broken by id, without the N'0' row.
        /// </summary>
        private const string DirectorySql = @"SELECT CustomerId, CustomerName, PhoneNumber, CustomerAddress, TotalSpent
FROM dbo.CustomersBillsTb
WHERE CustomerId <> N'0'
ORDER BY CustomerName, CustomerId;";
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>
        /// Optional. When set, it is called with the actor just before each commit, and its result
        /// is disposed right after Commit returns. When it is null, the using statement gets null
        /// and skips disposal.
        /// </summary>
        private readonly Func<OperationActor, IDisposable> commitGate;

        public SqlSalesCustomerRepository(Func<SqlConnection> connectionFactory, Func<OperationActor, IDisposable> commitGate = null)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException("connectionFactory");
            this.commitGate = commitGate;
        }

        public IReadOnlyList<SalesCustomer> GetAll()
        {
            var rows = new List<SalesCustomer>();
            using (SqlConnection c = connectionFactory())
            using (SqlCommand command = new SqlCommand(DirectorySql, c)) { command.CommandTimeout = 10; c.Open(); using (SqlDataReader r = command.ExecuteReader()) while (r.Read()) rows.Add(Map(r)); }
            return rows.AsReadOnly();
        }

        public async Task<IReadOnlyList<SalesCustomer>> GetAllAsync(CancellationToken cancellationToken)
        {
            // Cancellation is checked before any connection is made. After that the token flows
            // into open, execute and every row read, so a cancel can stop mid-read with nothing
            // returned.
            cancellationToken.ThrowIfCancellationRequested();
            var rows = new List<SalesCustomer>();
            using (SqlConnection connection = connectionFactory())
            using (SqlCommand command = new SqlCommand(DirectorySql, connection))
            {
                command.CommandTimeout = 10;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        rows.Add(Map(reader));
            }
            return rows.AsReadOnly();
        }

        public IReadOnlyList<string> GetCustomerNames() => ReadDistinctValues("CustomerName");
        public IReadOnlyList<string> GetPhoneNumbers() => ReadDistinctValues("PhoneNumber");
        /// <summary>
        /// The third argument is the NVARCHAR parameter length, matching the widths Bind uses for
        /// the same columns (50 for id and phone, 200 for name).
        /// </summary>
        public SalesCustomer FindById(string customerId) { return Find("CustomerId", customerId, 50); }
        public SalesCustomer FindByName(string customerName) { return Find("CustomerName", customerName, 200); }
        public SalesCustomer FindByPhone(string phoneNumber) { return Find("PhoneNumber", phoneNumber, 50); }

        /// <summary>
        /// Returns the id drawn from dbo.Seq_CustomerId. It throws InvalidOperationException when
        /// the trimmed phone already belongs to another customer whose id is not N'0'.
        /// </summary>
        public string Create(SalesCustomer customer, OperationActor actor)
        {
            using (SqlConnection c = connectionFactory()) { c.Open();
                using (SqlTransaction t = c.BeginTransaction(IsolationLevel.Serializable))
                {
                    // Any exception from the check, insert, audit or commit goes to the catch. The
                    // catch attempts a rollback, ignores a failed rollback so the cause is not
                    // masked, and rethrows the original.
                    try
                    {
                        // A null excluded id makes the check match every existing customer.
                        // Because the check runs first, a duplicate phone aborts before a sequence
                        // value is drawn.
                        EnsurePhoneAvailable(c, t, customer.PhoneNumber, null); string id;
                        using (SqlCommand x = new SqlCommand("SELECT CONVERT(NVARCHAR(50), NEXT VALUE FOR dbo.Seq_CustomerId);", c, t)) id = Convert.ToString(x.ExecuteScalar());
                        // New customers start with TotalSpent 0, the server's UTC time as
                        // InvoiceDate, a fixed EmployeeName literal and no notes.
                        using (SqlCommand i = new SqlCommand(@"INSERT INTO dbo.CustomersBillsTb
(CustomerId, CustomerName, PhoneNumber, CustomerAddress, TotalSpent, InvoiceDate, EmployeeName, InvoiceNotes)
VALUES (@CustomerId, @CustomerName, @PhoneNumber, @Address, 0, SYSUTCDATETIME(), N'إدارة العملاء', NULL);", c, t)) { Bind(i, customer, id); i.ExecuteNonQuery(); }
                        InsertAudit(c, t, actor, "CustomerCreated", id, customer.CustomerName);
                        // The commit comes only after the audit insert, so the customer row and
                        // its audit entry commit together.
                        using (commitGate?.Invoke(actor)) t.Commit(); return id;
                    }
                    catch { try { t.Rollback(); } catch { } throw; }
                }
            }
        }

        /// <summary>
        /// Returns false when no row matched, which includes id N'0' because the WHERE clause
        /// excludes it. In that case no audit row is written, but the transaction still commits.
        /// The phone check excludes the customer's own id, so keeping the same number passes.
        /// </summary>
        public bool Update(SalesCustomer customer, OperationActor actor)
        {
            using (SqlConnection c = connectionFactory()) { c.Open();
                // Serializable isolation plus the UPDLOCK/HOLDLOCK hints keep the matching phone
                // range locked until commit. Two concurrent writers using one number therefore
                // cannot both pass the check.
                using (SqlTransaction t = c.BeginTransaction(IsolationLevel.Serializable))
                    try { EnsurePhoneAvailable(c, t, customer.PhoneNumber, customer.CustomerId); int rows; using (SqlCommand cmd = new SqlCommand(@"UPDATE dbo.CustomersBillsTb
SET CustomerName=@CustomerName, PhoneNumber=@PhoneNumber, CustomerAddress=@Address
WHERE CustomerId=@CustomerId AND CustomerId<>N'0';", c, t)) { Bind(cmd, customer, customer.CustomerId); rows = cmd.ExecuteNonQuery(); } if (rows > 0) InsertAudit(c, t, actor, "CustomerUpdated", customer.CustomerId, customer.CustomerName); using (commitGate?.Invoke(actor)) t.Commit(); return rows > 0; }
                    catch { try { t.Rollback(); } catch { } throw; }
            }
        }

        /// <summary>
        /// Must run on the caller's connection and transaction so its locks belong to that
        /// transaction. ExecuteScalar returns null only when TOP (1) finds no row, and that is the
        /// only outcome that lets the write continue.
        /// </summary>
        private static void EnsurePhoneAvailable(SqlConnection connection, SqlTransaction transaction, string phoneNumber, string exceptCustomerId)
        {
            using (SqlCommand c = new SqlCommand(@"SELECT TOP (1) CustomerId
FROM dbo.CustomersBillsTb WITH (UPDLOCK, HOLDLOCK)
WHERE PhoneNumber=@PhoneNumber AND CustomerId<>N'0'
  AND (@ExceptCustomerId IS NULL OR CustomerId<>@ExceptCustomerId);", connection, transaction)) {
                c.Parameters.Add("@PhoneNumber", SqlDbType.NVarChar, 50).Value = phoneNumber.Trim();
                // A blank id becomes DBNull, which makes the second condition always true.
                // Otherwise the trimmed id is excluded from the match.
                c.Parameters.Add("@ExceptCustomerId", SqlDbType.NVarChar, 50).Value = string.IsNullOrWhiteSpace(exceptCustomerId) ? (object)DBNull.Value : exceptCustomerId.Trim();
                if (c.ExecuteScalar() != null) throw new InvalidOperationException("رقم الهاتف مسجل لعميل آخر. ابحث عنه أو استخدم رقمًا مختلفًا.");
            }
        }

        /// <summary>
        /// Null and blank values are filtered out in SQL, then trimmed again on the client; the
        /// Length test guards after trimming.
        /// </summary>
        private IReadOnlyList<string> ReadDistinctValues(string columnName)
        {
            string sql = "SELECT DISTINCT " + columnName + " FROM dbo.CustomersBillsTb WHERE CustomerId <> N'0' AND NULLIF(LTRIM(RTRIM(" + columnName + ")), N'') IS NOT NULL ORDER BY " + columnName + ";";
            var values = new List<string>();
            using (SqlConnection c = connectionFactory()) using (SqlCommand command = new SqlCommand(sql, c)) { command.CommandTimeout = 10; c.Open(); using (SqlDataReader r = command.ExecuteReader()) while (r.Read()) { string value = Convert.ToString(r[0]).Trim(); if (value.Length > 0) values.Add(value); } }
            return values.AsReadOnly();
        }

        /// <summary>
        /// When several rows match, the one with the latest InvoiceDate wins, with ties going to
        /// the lowest CustomerId. Returns null when nothing matches.
        /// </summary>
        private SalesCustomer Find(string columnName, string value, int parameterLength)
        {
            string sql = "SELECT TOP (1) CustomerId, CustomerName, PhoneNumber, CustomerAddress, TotalSpent FROM dbo.CustomersBillsTb WHERE " + columnName + " = @Value ORDER BY InvoiceDate DESC, CustomerId;";
            using (SqlConnection c = connectionFactory()) using (SqlCommand cmd = new SqlCommand(sql, c)) { cmd.CommandTimeout = 10; cmd.Parameters.Add("@Value", SqlDbType.NVarChar, parameterLength).Value = value; c.Open(); using (SqlDataReader r = cmd.ExecuteReader(CommandBehavior.SingleRow)) return r.Read() ? Map(r) : null; }
        }

        /// <summary>
        /// The id is passed in separately: Create supplies the new sequence value and Update the
        /// customer's own id. A null address is stored as empty text.
        /// </summary>
        private static void Bind(SqlCommand command, SalesCustomer value, string customerId)
        {
            command.Parameters.Add("@CustomerId", SqlDbType.NVarChar, 50).Value = customerId;
            command.Parameters.Add("@CustomerName", SqlDbType.NVarChar, 200).Value = value.CustomerName;
            command.Parameters.Add("@PhoneNumber", SqlDbType.NVarChar, 50).Value = value.PhoneNumber;
            command.Parameters.Add("@Address", SqlDbType.NVarChar, 300).Value = value.Address ?? string.Empty;
        }

        /// <summary>
        /// Writes through the caller's transaction, so the audit row commits or rolls back with the
        /// customer change.
        /// </summary>
        private static void InsertAudit(SqlConnection connection, SqlTransaction transaction, OperationActor actor, string action, string customerId, string customerName)
        {
            using (SqlCommand command = new SqlCommand(@"INSERT INTO dbo.AuditLogTb
(UserName, UserRole, ActionName, EntityName, Details)
VALUES (@UserName, @UserRole, @ActionName, N'Customer', @Details);", connection, transaction))
            {
                command.Parameters.Add("@UserName", SqlDbType.NVarChar, 200).Value = actor.UserName;
                command.Parameters.Add("@UserRole", SqlDbType.NVarChar, 50).Value = actor.UserRole;
                command.Parameters.Add("@ActionName", SqlDbType.NVarChar, 100).Value = action;
                command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value = "معرّف العميل: " + customerId + "، الاسم: " + customerName;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Columns are read by name, so any query that returns these five columns works. A null
        /// address maps to empty text and a null TotalSpent to 0.
        /// </summary>
        private static SalesCustomer Map(SqlDataReader reader)
        {
            return new SalesCustomer
            {
                CustomerId = Convert.ToString(reader["CustomerId"]),
                CustomerName = Convert.ToString(reader["CustomerName"]),
                PhoneNumber = Convert.ToString(reader["PhoneNumber"]),
                Address = reader.IsDBNull(reader.GetOrdinal("CustomerAddress")) ? string.Empty : Convert.ToString(reader["CustomerAddress"]),
                TotalSpent = reader.IsDBNull(reader.GetOrdinal("TotalSpent")) ? 0m : Convert.ToDecimal(reader["TotalSpent"])
            };
        }
    }
}
