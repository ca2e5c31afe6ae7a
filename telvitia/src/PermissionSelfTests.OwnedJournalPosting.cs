/*
 * Runs an acceptance self-test of journal posting against an owned temporary QA SQL Server
 * database. It checks the exact persisted rows, the audit row counts and the before/after
 * snapshots. RunOwnedQaJournalPosting first confirms the connected database and backup, then
 * creates a Manager employee and authenticates as that user. It then drives these steps in order:
 * a rollback on a missing account, sync and async posting, same-source retries, closed-period and
 * audit-trigger failures, the editor and submission-recovery fixtures, and stale or signed-out
 * denial. Before and after each step it compares PermissionOwnedSnapshot results, where true is
 * financial/catalog and false is audit/admin. The small SQL helpers open a fresh connection on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static partial class PermissionSelfTests
    {
        /// <summary>
        /// Requires ownerToken to have at least 12 characters, because both Substring(0, 12) calls
        /// and the later Substring(0, 8) throw ArgumentOutOfRangeException on shorter tokens. The
        /// body is one ordered script: later steps rely on ids, snapshots and the session that
        /// earlier steps produce.
        /// </summary>
        internal static void RunOwnedQaJournalPosting(string backupPath, string ownerToken)
        {
            // The returned database name is compared with the connection's actual database, so the
            // script stops before any fixture write if the connection points anywhere else.
            var ownedDatabase = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                AssertAllowed("Journal actual owned database", connection.Database == ownedDatabase);
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
            }

            // The first 12 token characters keep the employee id and user name distinct between
            // runs; for example, a token starting "abcdef123456" gives "QAJ-abcdef123456".
            var employeeId = "QAJ-" + ownerToken.Substring(0, 12);
            var user = "QA Journal Manager " + ownerToken.Substring(0, 12);
            // The "N" format gives 32 hex digits with no hyphens, so each run uses a fresh
            // password that is reused for every later reauthentication.
            var password = Guid.NewGuid().ToString("N");
            // This baseline is taken before the employee is created, yet it is later compared for
            // equality, so employee creation and logins must not change the financial/catalog
            // snapshot.
            var financialCatalogBefore = PermissionOwnedSnapshot(true);
            try
            {
                // The bootstrap session supplies the actor for the Create call below, as a Manager
                // role with no employee id.
                SessionContext.Start("QA journal bootstrap", "Manager", null);
                ApplicationServices.Employees.Create(new EmployeeInput
                {
                    EmployeeId = employeeId,
                    UserName = user,
                    Age = 30,
                    Salary = 0,
                    Phone = "000",
                    Role = "Manager",
                    NewPassword = password
                }, new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole });
                // Every journal posted after this point is expected to record this user as
                // CreatedBy, which VerifyJournalQaPersisted checks.
                AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                // The first two active account codes serve as the debit and credit accounts, and
                // the assertion below fails if fewer than two exist.
                var accounts = AccountingLookupDesktopService.LoadAccounts(true).Rows.Cast<DataRow>().Select(row => Convert.ToString(row["AccountCode"])).ToArray();
                AssertAllowed("Journal fixture two active accounts", accounts.Length >= 2);
                var debit = accounts[0];
                var credit = accounts[1];
                var date = DateTime.Today;
                // The factory fixes the date, source type, description and debit line, while its
                // arguments choose the source id and the second line's account. Both lines carry
                // 1250.50, so every request it builds is balanced.
                Func<string, string, JournalPostRequest> request = (id, account) => new JournalPostRequest(date,
                    "QAJournalAcceptance", id, "قيد مُتوازن 500 mg", new[]
                    {
                        new JournalLineValues(debit, 1250.50m, 0m, "مدين", null),
                        new JournalLineValues(account, 0m, 1250.50m, "دائن", null)
                    });

                var adminBeforeMissingFairness = PermissionOwnedSnapshot(false);
                // The second line names a nonexistent account, "QA-MISSING-" plus 8 token
                // characters. The rejection therefore happens after the header and first line are
                // attempted, which the two snapshot checks below prove were rolled back.
                var missingRequest = request(ownerToken + "-FAIL", "QA-MISSING-" + ownerToken.Substring(0, 8));
                var missingSqlRejected = false;
                // Only an InvalidOperationException whose message contains the missing code counts
                // as a pass; any other exception type escapes and fails the whole run.
                try { JournalPostingDesktopService.PostAsync(missingRequest).GetAwaiter().GetResult(); }
                catch (InvalidOperationException ex) { missingSqlRejected = ex.Message.Contains(missingRequest.Lines[1].AccountCode); }
                AssertAllowed("Missing second account rejects after header and first line", missingSqlRejected);
                AssertAllowed("Failed SQL transaction leaves no financial/catalog rows", financialCatalogBefore == PermissionOwnedSnapshot(true));
                AssertAllowed("Failed SQL transaction leaves no audit/admin effects", adminBeforeMissingFairness == PermissionOwnedSnapshot(false));

                // This baseline lets each successful post be checked for exactly one added audit
                // row.
                var audit0 = JournalQaScalar("SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;");
                // The bare ownerToken becomes the accepted source id. The retries below and in
                // VerifyOwnedJournalPeriodAndAudit reuse it to prove idempotency.
                var syncId = JournalPostingDesktopService.Post(date, "QAJournalAcceptance", ownerToken,
                    "قيد مُتوازن 500 mg", new[]
                    {
                        new JournalLineInput { AccountCode = debit, Debit = 1250.50m, Description = "مدين" },
                        new JournalLineInput { AccountCode = credit, Credit = 1250.50m, Description = "دائن" }
                    });
                VerifyJournalQaPersisted(syncId, date, ownerToken, user, debit, credit);
                AssertAllowed("Sync posting exactly one audit", JournalQaScalar("SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;") == audit0 + 1);

                var financialBeforeRetry = PermissionOwnedSnapshot(true);
                var adminBeforeRetry = PermissionOwnedSnapshot(false);
                // This repeats the accepted source through the async path, so the service must
                // return syncId without inserting a journal or an audit row.
                var retryId = JournalPostingDesktopService.PostAsync(request(ownerToken, credit)).GetAwaiter().GetResult();
                AssertAllowed("Repeated source returns original accepted id", retryId == syncId);
                AssertAllowed("Repeated source has no journal or audit duplication", financialBeforeRetry == PermissionOwnedSnapshot(true)
                    && adminBeforeRetry == PermissionOwnedSnapshot(false));

                // The "-A" suffix makes a new source id, so a second entry and a second audit row
                // are expected.
                var asyncId = JournalPostingDesktopService.PostAsync(request(ownerToken + "-A", credit)).GetAwaiter().GetResult();
                AssertAllowed("Distinct async posting has distinct id", asyncId > 0 && asyncId != syncId);
                VerifyJournalQaPersisted(asyncId, date, ownerToken + "-A", user, debit, credit);
                AssertAllowed("Two positive postings exactly two audit entries", JournalQaScalar("SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;") == audit0 + 2);
                // The id array lets the comparison ignore the two new entries, so it must list
                // every journal created since the baseline.
                AssertAllowed("All preexisting financial/catalog rows unchanged",
                    financialCatalogBefore == PermissionOwnedSnapshot(true, new[] { syncId, asyncId }));
                // Passes syncId so that the closed-period retry can be matched against the id
                // already accepted.
                VerifyOwnedJournalPeriodAndAudit(ownerToken, user, date, request, credit, syncId);

                var editorAudit0 = JournalQaScalar("SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;");
                int[] editorIds;
                try
                {
                    // The returned ids are the journals created by the editor and restart fixture,
                    // and they feed the aggregate checks below.
                    editorIds = JournalEntriesRecoveryQaSelfTests.Verify(backupPath, ownerToken, user, password, employeeId, debit, credit);
                }
                catch (Exception exception)
                {
                    // The full exception is written to stderr, and the bare throw keeps the
                    // original stack trace for the caller.
                    Console.Error.WriteLine("Owned journal editor verification failed: " + exception);
                    throw;
                }
                try
                {
                    // Seven new audit rows are expected: one for each of the four journals plus
                    // three Login audits.
                    AssertAllowed("Actual full/quick editors, correction and independent restarts exactly four journals plus three Login audits",
                        editorIds.Length == 4 && editorIds.All(id => id > 0) && editorIds.Distinct().Count() == 4
                        && JournalQaScalar("SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;") == editorAudit0 + 7);
                    AssertAllowed("Actual editor/restart leaves all preexisting finance/catalog unchanged",
                        financialCatalogBefore == PermissionOwnedSnapshot(true,
                            new[] { syncId, asyncId }.Concat(editorIds).ToArray()));
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("Owned journal editor aggregate verification failed: " + exception);
                    throw;
                }
                // recoveryAdmin is reassigned inside the callback, so each callback compares
                // against the state left by the previous login.
                var recoveryFinancial = PermissionOwnedSnapshot(true);
                var recoveryAdmin = PermissionOwnedSnapshot(false);
                var recoveryLogins = 0;
                try
                {
                    // The callback runs before each reauthentication. It checks that the recovery
                    // reads left the admin state unchanged, then requires the login to add exactly
                    // one audit row. That newest row must be Login/Security, after which the
                    // baseline is reset to include it.
                    JournalSubmissionStatusQaSelfTests.Verify(ownerToken, syncId, user, () =>
                    {
                        AssertAllowed("Recovery reads before each reauthentication leave admin snapshots unchanged",
                            recoveryAdmin == PermissionOwnedSnapshot(false));
                        var auditBefore = JournalQaScalar("SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;");
                        AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                        AssertAllowed("Actual reauthentication creates exactly one security login audit",
                            JournalQaScalar("SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;") == auditBefore + 1
                            && JournalQaScalar("SELECT COUNT_BIG(*) FROM (SELECT TOP (1) ActionName,EntityName FROM dbo.AuditLogTb ORDER BY AuditId DESC) q WHERE ActionName=N'Login' AND EntityName=N'Security';") == 1);
                        recoveryAdmin = PermissionOwnedSnapshot(false);
                        recoveryLogins++;
                    });
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("Owned journal submission recovery verification failed: " + exception);
                    throw;
                }
                // Exactly two callback invocations are required; zero or one would mean the
                // recovery fixture skipped its reauthentication cycles.
                AssertAllowed("Recovery fixture performed two real login cycles", recoveryLogins == 2);
                AssertAllowed("Recovery status leaves financial/admin snapshots unchanged",
                    recoveryFinancial == PermissionOwnedSnapshot(true) && recoveryAdmin == PermissionOwnedSnapshot(false));

                // The actor is captured under the current session, before the session is restarted
                // below, so posting with it afterwards tests stale-session denial.
                var actor = ApplicationServices.CreateJournalPostSession();
                var financialBeforeDenial = PermissionOwnedSnapshot(true);
                var adminBeforeDenial = PermissionOwnedSnapshot(false);
                // Starting a new session for the same user must make the previously captured actor
                // invalid.
                SessionContext.Start(user, "Manager", employeeId);
                var oldSessionDenied = false;
                // Only UnauthorizedAccessException counts as a denial; any other exception fails
                // the run.
                try { actor.Service.Post(request(ownerToken + "-STALE", credit), actor.Actor); }
                catch (UnauthorizedAccessException) { oldSessionDenied = true; }
                // With the session cleared, the desktop service call below exercises the
                // signed-out path.
                SessionContext.Clear();
                var signedOutDenied = false;
                try { JournalPostingDesktopService.PostAsync(request(ownerToken + "-OUT", credit)).GetAwaiter().GetResult(); }
                catch (UnauthorizedAccessException) { signedOutDenied = true; }
                AssertAllowed("Old session and signed out positive requests denied", oldSessionDenied && signedOutDenied);
                AssertAllowed("Denied positive requests no SQL/audit effects",
                    financialBeforeDenial == PermissionOwnedSnapshot(true) && adminBeforeDenial == PermissionOwnedSnapshot(false));
                Console.WriteLine("PASS owned SQL journal sync/async commit: exact persisted Arabic/date/source/actor/account/1250.50 values, two lines per id, balanced entries, one audit per new entry; same-source retry returns same id without rows/audit; missing second account rolls back inserted header/first line; old session/signed out denied; preexisting financial/catalog snapshot unchanged. No native input.");
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>
        /// Runs two rollback scenarios on a temporary fixture that is always removed in finally.
        /// The first adds a one-day closed period covering the test date; the second adds an AFTER
        /// INSERT trigger that fails the journal audit insert. Each scenario is followed by a
        /// whole-table XML comparison proving the fixture left nothing behind.
        /// </summary>
        private static void VerifyOwnedJournalPeriodAndAudit(string ownerToken, string user, DateTime date,
            Func<string, string, JournalPostRequest> request, string credit, int acceptedId)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            // Serialising the whole table, ordered by PeriodId, as one XML string lets any added,
            // removed or edited period row show up as a string difference.
            var periodsBefore = JournalQaXml("SELECT * FROM dbo.AccountingPeriodsTb ORDER BY PeriodId FOR XML RAW('r'),ROOT('rows'),TYPE");
            var triggersBefore = JournalQaXml("SELECT name,OBJECT_DEFINITION(object_id) AS Definition FROM sys.triggers ORDER BY name FOR XML RAW('r'),ROOT('rows'),TYPE");
            var periodId = Guid.NewGuid();
            var insertedClosed = false;
            try
            {
                // StartDate and EndDate both equal the test date, so any post dated today falls
                // inside this closed period.
                JournalQaExecuteOwned(ownerToken,
                    @"INSERT INTO dbo.AccountingPeriodsTb(PeriodId,StartDate,EndDate,Status,ClosedAtUtc,ClosedBy,Notes) VALUES(@Id,@Date,@Date,N'Closed',SYSUTCDATETIME(),@User,N'Owned journal acceptance closed period')",
                    new Dictionary<string, object> { { "@Id", periodId }, { "@Date", date }, { "@User", user } });
                insertedClosed = true;
                var financialBefore = PermissionOwnedSnapshot(true);
                var adminBefore = PermissionOwnedSnapshot(false);
                var closedRejected = false;
                // The rejection counts only if the InvalidOperationException message contains the
                // expected marker text.
                try { JournalPostingDesktopService.PostAsync(request(ownerToken + "-CLOSED", credit)).GetAwaiter().GetResult(); }
                catch (InvalidOperationException ex) { closedRejected = ex.Message.Contains("مقفلة"); }
                AssertAllowed("New valid journal blocked by actual closed period", closedRejected);
                AssertAllowed("Closed period rejects before any persisted journal/audit",
                    financialBefore == PermissionOwnedSnapshot(true) && adminBefore == PermissionOwnedSnapshot(false));
                // The accepted source must still return its original id while the period is
                // closed, so the duplicate lookup has to win over the period check.
                var retryDuringClosed = JournalPostingDesktopService.PostAsync(request(ownerToken, credit)).GetAwaiter().GetResult();
                AssertAllowed("Accepted source retry through now closed period returns original",
                    retryDuringClosed == acceptedId && financialBefore == PermissionOwnedSnapshot(true) && adminBefore == PermissionOwnedSnapshot(false));
            }
            finally
            {
                // The delete runs only if the insert succeeded, so a failed insert is not followed
                // by a second error in finally.
                if (insertedClosed) JournalQaExecuteOwned(ownerToken, "DELETE FROM dbo.AccountingPeriodsTb WHERE PeriodId=@Id", new Dictionary<string, object> { { "@Id", periodId } });
            }
            AssertAllowed("Temporary closed period removed without changing existing periods",
                periodsBefore == JournalQaXml("SELECT * FROM dbo.AccountingPeriodsTb ORDER BY PeriodId FOR XML RAW('r'),ROOT('rows'),TYPE"));

            var ruleName = "QA_JournalAudit_" + ownerToken;
            var auditTriggerInstalled = false;
            // A pre-existing trigger with this name would make CREATE TRIGGER fail or disturb the
            // trigger comparison, so its absence is asserted first.
            AssertAllowed("Unique owned audit failure trigger absent", JournalQaScalar("SELECT COUNT_BIG(*) FROM sys.triggers WHERE name=N'" + ruleName.Replace("'", "''") + "'") == 0);
            try
            {
                // Doubling "]" escapes the bracketed name, and doubling "'" escapes the N''
                // literal. The trigger throws 51091 only for JournalEntryCreated audits by the
                // fixture user, so other users' audit rows are unaffected.
                var sql = "CREATE TRIGGER dbo.[" + ruleName.Replace("]", "]]") + "] ON dbo.AuditLogTb AFTER INSERT AS BEGIN SET NOCOUNT ON; " +
                          "IF EXISTS(SELECT 1 FROM inserted WHERE UserName=N'" + user.Replace("'", "''") + "' AND ActionName=N'JournalEntryCreated') THROW 51091,N'Owned QA journal audit rejection',1; END";
                JournalQaExecuteOwned(ownerToken, sql, null);
                auditTriggerInstalled = true;
                var financialBefore = PermissionOwnedSnapshot(true);
                var adminBefore = PermissionOwnedSnapshot(false);
                var failed = false;
                try { JournalPostingDesktopService.PostAsync(request(ownerToken + "-AUDIT", credit)).GetAwaiter().GetResult(); }
                catch (SqlException ex) { failed = ex.Number == 51091; }
                AssertAllowed("Actual AFTER INSERT audit failure reached", failed);
                AssertAllowed("Audit failure rolls back header/both lines/audit",
                    financialBefore == PermissionOwnedSnapshot(true) && adminBefore == PermissionOwnedSnapshot(false));
            }
            finally
            {
                // Runs only when the trigger was created, so the owned database is returned to its
                // previous trigger set.
                if (auditTriggerInstalled) JournalQaExecuteOwned(ownerToken, "DROP TRIGGER dbo.[" + ruleName.Replace("]", "]]") + "]", null);
            }
            AssertAllowed("All previous trigger definitions preserved", triggersBefore == JournalQaXml(
                "SELECT name,OBJECT_DEFINITION(object_id) AS Definition FROM sys.triggers ORDER BY name FOR XML RAW('r'),ROOT('rows'),TYPE"));
            Console.WriteLine("PASS owned SQL journal closed period rejects new entry, permits accepted source retry without duplication, restores period rows; actual AFTER INSERT audit rejection 51091 rolls back header/two lines/audit, restores all trigger definitions. No source/production schema change.");
        }

        /// <summary>
        /// Wrapping the query in CONVERT(nvarchar(max), ...) returns the FOR XML ... TYPE value as
        /// one string. Convert.ToString turns a NULL result into an empty string.
        /// </summary>
        private static string JournalQaXml(string select)
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand("SELECT CONVERT(nvarchar(max),(" + select + "));", connection))
            {
                connection.Open();
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Pass null for parameters when the statement takes none. The connected database is
        /// re-checked on every call, so each fixture write happens only after that assertion
        /// passes.
        /// </summary>
        private static void JournalQaExecuteOwned(string ownerToken, string sql, Dictionary<string, object> parameters)
        {
            var database = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                AssertAllowed("Failure fixture writes only owned temporary database", connection.Database == database);
                if (parameters != null) foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Expects a single numeric value, such as a COUNT_BIG result, and converts it to long.
        /// </summary>
        private static long JournalQaScalar(string sql)
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Checks one accepted entry field by field. The header must match exactly one row, and the
        /// lines, read in JournalEntryLineId order, must be the debit line then the credit line
        /// with nothing after them.
        /// </summary>
        private static void VerifyJournalQaPersisted(int id, DateTime date, string sourceId, string user, string debit, string credit)
        {
            AssertAllowed("Positive journal valid id", id > 0);
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                // EntryDate is compared to the exact DateTime passed in, which is DateTime.Today
                // at midnight here.
                using (var command = new SqlCommand("SELECT EntryDate,SourceType,SourceId,Description,CreatedBy FROM dbo.JournalEntriesTb WHERE JournalEntryId=@Id", connection))
                {
                    command.Parameters.AddWithValue("@Id", id);
                    using (var reader = command.ExecuteReader())
                        AssertAllowed("Exact persisted journal header", reader.Read() && reader.GetDateTime(0) == date
                            && reader.GetString(1) == "QAJournalAcceptance" && reader.GetString(2) == sourceId
                            && reader.GetString(3) == "قيد مُتوازن 500 mg" && reader.GetString(4) == user
                            && !reader.Read());
                }
                // Ordering by line id ties the first row to the debit input and the second to the
                // credit input, as posted.
                using (var command = new SqlCommand("SELECT AccountCode,Debit,Credit,LineDescription,CostCenterId FROM dbo.JournalEntryLinesTb WHERE JournalEntryId=@Id ORDER BY JournalEntryLineId", connection))
                {
                    command.Parameters.AddWithValue("@Id", id);
                    using (var reader = command.ExecuteReader())
                    {
                        // A null CostCenterId is required, matching the null cost centre in the
                        // request factory.
                        AssertAllowed("Exact persisted debit", reader.Read() && reader.GetString(0) == debit
                            && reader.GetDecimal(1) == 1250.50m && reader.GetDecimal(2) == 0m && reader.GetString(3) == "مدين" && reader.IsDBNull(4));
                        AssertAllowed("Exact persisted credit", reader.Read() && reader.GetString(0) == credit
                            && reader.GetDecimal(1) == 0m && reader.GetDecimal(2) == 1250.50m && reader.GetString(3) == "دائن" && reader.IsDBNull(4) && !reader.Read());
                    }
                }
            }
        }
    }
}
