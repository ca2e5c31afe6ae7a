// Checks of the sign-in user directory (LoginDirectoryService over SqlLoginDirectoryRepository):
// Run works offline; RunQa reads an explicit *_qa database and compares with a direct count.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static class LoginDirectorySelfTests
    {
        /// <summary>
        /// Throws at the first failed condition, so a run stops there and the PASS line at the end
        /// prints only after every earlier check held.
        /// </summary>
        static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        /// <summary>
        /// Returns true when the action throws TException or any subclass of it, and false when
        /// nothing is thrown; an exception of an unrelated type is not caught and propagates to the
        /// caller.
        /// </summary>
        static bool Throws<TException>(Action action) where TException : Exception
        {
            try { action(); }
            catch (TException) { return true; }
            return false;
        }

        /// <summary>Records the token it was given and returns a fixed list.</summary>
        private sealed class Probe : ILoginDirectoryRepository
        {
            /// <summary>
            /// A fixed array instance, so the service's result can be compared by reference to show
            /// it is handed back unchanged.
            /// </summary>
            internal readonly IReadOnlyList<LoginUserOption> Users = new[] { new LoginUserOption("مدير Admin", "Manager"), new LoginUserOption("كاشير 1", "Cashier") };
            /// <summary>
            /// Stays default until LoadAsync runs, then holds exactly the token the service
            /// forwarded.
            /// </summary>
            internal CancellationToken Token;
            public Task<IReadOnlyList<LoginUserOption>> LoadAsync(CancellationToken cancellationToken)
            {
                Token = cancellationToken;
                return Task.FromResult(Users);
            }
        }

        internal static void Run()
        {
            Check(Throws<ArgumentNullException>(() => new LoginDirectoryService(null)), "Login directory accepted a missing repository.");
            // Throws<ArgumentException> also accepts subclasses such as ArgumentNullException, so
            // any argument-exception type satisfies this check.
            Check(Throws<ArgumentException>(() => new SqlLoginDirectoryRepository(" ")), "Login directory accepted a blank connection.");
            var blank = new LoginUserOption(null, null);
            // Null name and role are expected to become empty strings rather than stay null.
            Check(blank.UserName == string.Empty && blank.Role == string.Empty, "Login option kept null name or role.");
            var probe = new Probe();
            using (var source = new CancellationTokenSource())
            {
                // GetAwaiter().GetResult() rethrows the task's own exception instead of an
                // AggregateException, which the cancellation check below relies on.
                var users = new LoginDirectoryService(probe).LoadAsync(source.Token).GetAwaiter().GetResult();
                Check(ReferenceEquals(users, probe.Users) && probe.Token == source.Token, "Login directory service changed the list or the token.");
            }
            // A token cancelled before the read must end the load before any connection is opened;
            // the server name does not exist, so an attempt would fail differently.
            using (var cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                var offline = new LoginDirectoryService(new SqlLoginDirectoryRepository(
                    "Data Source=login-directory-offline.invalid;Initial Catalog=None_qa;Integrated Security=True;Connect Timeout=1"));
                // A TaskCanceledException also passes, because it derives from
                // OperationCanceledException.
                Check(Throws<OperationCanceledException>(() => offline.LoadAsync(cancelled.Token).GetAwaiter().GetResult()),
                    "Cancelled login directory read did not stop before SQL.");
            }
            Console.WriteLine("PASS login directory: required repository/connection, empty option defaults, unchanged pass-through list and token, cancellation before SQL.");
        }

        /// <summary>
        /// Read-only. The database name must end in _qa, checked before a connection string is
        /// built. The directory must list every employee with a non-blank name and role, trimmed,
        /// managers first and cashiers next.
        /// </summary>
        internal static void RunQa(string server, string database)
        {
            // The guard runs before any connection string exists, ignores case (so "Shop_QA"
            // passes), and rejects null or blank names.
            if (string.IsNullOrWhiteSpace(database) || !database.EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Explicit QA database required.");
            var connection = Database.BuildSettingsConnectionString(server, database, true);
            var users = new LoginDirectoryService(new SqlLoginDirectoryRepository(connection)).LoadAsync(CancellationToken.None).GetAwaiter().GetResult();
            int expected;
            // A second, independent connection with the same string counts rows directly, without
            // going through the repository.
            using (var sql = new SqlConnection(connection))
            using (var command = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.EmployeeTb1 WHERE NULLIF(LTRIM(RTRIM(EmpName)), N'') IS NOT NULL AND NULLIF(LTRIM(RTRIM(EmpRole)), N'') IS NOT NULL;", sql))
            {
                sql.Open();
                // After Open, Database reports the catalog actually in use, and it must equal the
                // passed name exactly.
                Check(sql.Database == database, "Login directory QA connection escaped the named database.");
                // ExecuteScalar returns the count as an object, which is converted to int for the
                // comparison.
                expected = Convert.ToInt32(command.ExecuteScalar());
            }
            Check(users.Count == expected, "Login directory lists " + users.Count + " users; SQL has " + expected + ".");
            // On an empty list All is true, so zero users passes here as long as the SQL count is
            // also zero.
            Check(users.All(user => user.UserName.Length > 0 && user.UserName == user.UserName.Trim() && user.Role.Length > 0 && user.Role == user.Role.Trim()),
                "Login directory returned a blank or untrimmed name or role.");
            // Roles map exactly and case-sensitively: "Manager" to 0, "Cashier" to 1, anything
            // else to 2.
            var ranks = users.Select(user => user.Role == "Manager" ? 0 : user.Role == "Cashier" ? 1 : 2).ToArray();
            // Pairs each rank with the next one: ranks [0,0,1,2] give (0,0),(0,1),(1,2), all
            // ordered, while [0,1,0] fails at (1,0); with fewer than two users there are no pairs,
            // so the check passes.
            Check(ranks.Zip(ranks.Skip(1), (first, second) => first <= second).All(ordered => ordered), "Login directory is not ordered Manager, Cashier, others.");
            Console.WriteLine("Login directory QA read-only check passed: " + users.Count + " users, managers first. Database=" + database);
        }
    }
}
