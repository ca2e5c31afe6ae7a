/*
 * Creates, updates and deletes chart-of-accounts rows, writing an audit record in the same
 * transaction as each change. The public Save and Delete methods open their own connection and a
 * serializable transaction through Execute. The static InTransaction methods do the actual work on
 * a connection and transaction the caller supplies, so they can also run inside a larger
 * transaction. Locking hints on every read keep the rows that were checked stable until the
 * commit. A failure at any step rolls back the account change and its audit row together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Infrastructure.SqlServer

{
    public sealed class SqlAccountWriteRepository : IAccountWriteRepository
    {
        /// <summary>
        /// Called once per Execute call; the connection it returns is owned and disposed by
        /// Execute.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>
        /// Optional hook, keyed by the actor, whose returned disposable is held only while Commit
        /// runs; when it is null, the using statement receives null and Commit runs without a gate.
        /// </summary>
        private readonly Func<OperationActor, IDisposable> commitGate;
        public SqlAccountWriteRepository(Func<SqlConnection> connectionFactory, Func<OperationActor, IDisposable> commitGate = null)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            this.commitGate = commitGate;
        }

        /// <summary>
        /// Runs the operation, then commits and returns its result. On any exception it attempts a
        /// rollback, ignores any error from the rollback itself, and rethrows the original
        /// exception.
        /// </summary>
        private AccountWriteResult Execute(OperationActor actor, Func<SqlConnection, SqlTransaction, AccountWriteResult> operation)
        {
            using (var connection = connectionFactory())
            {
                connection.Open();
                // Serializable isolation plus the UPDLOCK/XLOCK/HOLDLOCK hints in the operations
                // keep the rows and ranges read from changing before Commit. The commit gate is
                // acquired after the operation finishes, so only Commit runs inside it.
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                    try { var result = operation(connection, transaction); using (commitGate?.Invoke(actor)) transaction.Commit(); return result; }
                    catch { try { transaction.Rollback(); } catch { } throw; }
            }
        }

        public AccountWriteResult Save(AccountSaveRequest request, OperationActor actor)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (actor == null) throw new ArgumentNullException(nameof(actor));
            return Execute(actor, (connection, transaction) => SaveInTransaction(connection, transaction, request, actor));
        }

        /// <summary>
        /// Only the actor is checked here; the code goes straight to the parameter of each query.
        /// </summary>
        public AccountWriteResult Delete(string code, OperationActor actor)
        {
            if (actor == null) throw new ArgumentNullException(nameof(actor));
            return Execute(actor, (connection, transaction) => DeleteInTransaction(connection, transaction, code, actor));
        }

        /// <summary>
        /// Static and public so that another writer can save an account inside its own transaction.
        /// Nothing is committed here; that is the caller's job.
        /// </summary>
        public static AccountWriteResult SaveInTransaction(SqlConnection connection, SqlTransaction transaction, AccountSaveRequest request, OperationActor actor)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (actor == null) throw new ArgumentNullException(nameof(actor));
            // Maps every account code to its parent code, or to null for top-level accounts. Keys
            // compare case-insensitively.
            var parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Reads the whole table under update locks held to the end of the transaction, so the
            // hierarchy being validated cannot change until commit.
            using (var command = new SqlCommand("SELECT AccountCode,ParentAccountCode FROM dbo.AccountsTb WITH (UPDLOCK,HOLDLOCK)", connection, transaction))
                using (var reader = command.ExecuteReader()) while (reader.Read()) parents.Add(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1));
            // Runs before any write, so an exception here leaves the table and the audit log
            // untouched.
            AccountHierarchy.ValidateParent(request.Code, request.ParentCode, parents);

            // Upsert in a single batch: an existing code has its name, type, parent and active
            // flag overwritten; otherwise a new row is inserted with the same values.
            using (var command = new SqlCommand(
                "IF EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode=@Code)\nUPDATE dbo.AccountsTb SET AccountName=@Name,AccountType=@Type,ParentAccountCode=@Parent,IsActive=@Active WHERE AccountCode=@Code;\nELSE INSERT INTO dbo.AccountsTb(AccountCode,AccountName,AccountType,ParentAccountCode,IsActive) VALUES(@Code,@Name,@Type,@Parent,@Active);",
                connection, transaction))
            {
                command.Parameters.Add("@Code", SqlDbType.NVarChar, 20).Value = request.Code;
                command.Parameters.Add("@Name", SqlDbType.NVarChar, 200).Value = request.Name;
                command.Parameters.Add("@Type", SqlDbType.NVarChar, 50).Value = request.Type;
                // A null parent is stored as SQL NULL, which the parent map above reads back as a
                // null parent.
                command.Parameters.Add("@Parent", SqlDbType.NVarChar, 20).Value = (object)request.ParentCode ?? DBNull.Value;
                command.Parameters.Add("@Active", SqlDbType.Bit).Value = request.IsActive;
                command.ExecuteNonQuery();
            }
            // The audit row carries the code and the active flag, and is written only after the
            // upsert has succeeded.
            Audit(connection, transaction, actor, "ChartOfAccountSaved", "تم حفظ الحساب: " + request.Code + "؛ نشط: " + request.IsActive.ToString() + ".");
            return new AccountWriteResult(request.Code, true);
        }

        /// <summary>
        /// The steps run in a fixed order: existence check, reference checks, delete, then audit. A
        /// failure at any step throws before later steps run.
        /// </summary>
        public static AccountWriteResult DeleteInTransaction(SqlConnection connection, SqlTransaction transaction, string code, OperationActor actor)
        {
            if (actor == null) throw new ArgumentNullException(nameof(actor));
            // XLOCK with HOLDLOCK takes an exclusive lock on the row, or on the key range if it is
            // absent, for the rest of the transaction.
            using (var command = new SqlCommand("SELECT AccountCode FROM dbo.AccountsTb WITH (XLOCK,HOLDLOCK) WHERE AccountCode=@Code", connection, transaction))
            {
                command.Parameters.Add("@Code", SqlDbType.NVarChar, 20).Value = code;
                // A missing code is not an error: the method returns false and writes neither a
                // delete nor an audit row.
                if (command.ExecuteScalar() == null) return new AccountWriteResult(code, false);
            }
            // Two guards that throw InvalidOperationException if any journal line posts to the
            // account or any account names it as parent. The locks stop new references from
            // appearing before commit.
            foreach (var check in new[] { new { Sql = "SELECT COUNT(1) FROM dbo.JournalEntryLinesTb WITH (UPDLOCK,HOLDLOCK) WHERE AccountCode=@Code", Message = "لا يمكن حذف الحساب لأنه يحتوي على حركات. يمكن تعطيله بدلا من الحذف." }, new { Sql = "SELECT COUNT(1) FROM dbo.AccountsTb WITH (UPDLOCK,HOLDLOCK) WHERE ParentAccountCode=@Code", Message = "لا يمكن حذف الحساب لأنه يحتوي على حسابات فرعية." } })
                using (var command = new SqlCommand(check.Sql, connection, transaction)) { command.Parameters.Add("@Code", SqlDbType.NVarChar, 20).Value = code; if (Convert.ToInt32(command.ExecuteScalar()) > 0) throw new InvalidOperationException(check.Message); }
            using (var command = new SqlCommand("DELETE FROM dbo.AccountsTb WHERE AccountCode=@Code", connection, transaction))
            { command.Parameters.Add("@Code", SqlDbType.NVarChar, 20).Value = code; if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("تعذر حذف الحساب المحدد."); }
            Audit(connection, transaction, actor, "ChartOfAccountDeleted", "تم حذف الحساب: " + code + ".");
            return new AccountWriteResult(code, true);
        }

        /// <summary>
        /// Adds one audit row through the caller's connection and transaction, so it is committed
        /// or rolled back together with the change it describes.
        /// </summary>
        private static void Audit(SqlConnection connection, SqlTransaction transaction, OperationActor actor, string action, string details)
        {
            // The entity name is fixed to Accounts; the action and details come from the caller.
            using (var command = new SqlCommand("INSERT INTO dbo.AuditLogTb(UserName,UserRole,ActionName,EntityName,Details) VALUES(@User,@Role,@Action,N'Accounts',@Details)", connection, transaction))
            {
                command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = actor.UserName;
                command.Parameters.Add("@Role", SqlDbType.NVarChar, 50).Value = actor.UserRole;
                command.Parameters.Add("@Action", SqlDbType.NVarChar, 200).Value = action;
                command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value = details;
                command.ExecuteNonQuery();
            }
        }
    }
}
