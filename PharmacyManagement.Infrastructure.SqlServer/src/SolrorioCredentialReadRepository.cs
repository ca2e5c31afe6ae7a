/*
 * Authenticates a user by name and password against the Users table, using connections from a
 * caller-supplied factory. Authenticate normalizes the name and runs a parameterized query for at
 * most two rows. It passes a single match to Map, which rejects deleted rows and wrong passwords
 * before building the account. A blank, overlong, missing, duplicated, deleted or mismatched user
 * yields null rather than an exception.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Targeted Solrorio login credential lookup.  Unlike SolrorioUserReadRepository,
    /// this object is private to authentication and deliberately includes the
    /// password column.  Password material is compared in memory with an exact
    /// ordinal comparison in fixed time; the lookup filters by user name only.
    /// </summary>
    public sealed class SolrorioCredentialReadRepository : ISolrorioCredentialRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        public SolrorioCredentialReadRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory
                ?? throw new ArgumentNullException("connectionFactory");
        }

        public SolrorioAccount Authenticate(string userName, string password)
        {
            if (userName == null) throw new ArgumentNullException("userName");
            if (password == null) throw new ArgumentNullException("password");
            string normalizedUserName = userName.Trim();
            // Names longer than the 50-character parameter size return null without querying. For
            // example, "  bob " trims to "bob", length 3, and goes on to the query.
            if (normalizedUserName.Length == 0 || normalizedUserName.Length > 50)
                return null;
            using (var connection = connectionFactory())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureCommand(command, normalizedUserName);
                    // The factory may hand back a connection that is already open, so Open is
                    // called only when needed.
                    if (connection.State != ConnectionState.Open)
                        connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;
                        SolrorioAccount account = Map(reader, password);
                        // A second row means the user name is not unique. In that case null is
                        // returned even when the first row's password matched.
                        if (reader.Read()) return null;
                        return account;
                    }
                }
            }
        }

        private static void ConfigureCommand(SqlCommand command, string userName)
        {
            // TOP (2) is just enough to detect duplicates. Map reads columns by position, so its
            // indexes must follow this SELECT list order.
            command.CommandText =
@"SELECT TOP (2) [id], [emp], [username], [pass_word], [IS_Deleted], [User_type], [branch], [replication_code]
FROM [dbo].[Users]
WHERE [username] = @username;";
            command.Parameters.Add("@username", SqlDbType.NVarChar, 50).Value = userName;
        }

        private static SolrorioAccount Map(SqlDataReader reader, string suppliedPassword)
        {
            // A null or true deletion flag rejects the row before any password comparison.
            if (reader.IsDBNull(4) || reader.GetBoolean(4))
                return null;
            string stored = reader.IsDBNull(3) ? null : reader.GetString(3);
            if (!CredentialMatches(stored, suppliedPassword))
                return null;
            long id = reader.GetInt64(0);
            long employeeId = reader.GetInt64(1);
            string userName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            int? userType = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5);
            return new SolrorioAccount(
                id,
                employeeId,
                userName,
                userType,
                reader.GetInt32(6),
                reader.GetString(7));
        }

        internal static bool CredentialMatches(string stored, string supplied)
        {
            if (string.IsNullOrEmpty(stored) || supplied == null) return false;
            // Every character is compared, so the time taken does not tell how much of a guess matched.
            int difference = stored.Length ^ supplied.Length;
            for (int i = 0; i < stored.Length && i < supplied.Length; i++) difference |= stored[i] ^ supplied[i];
            return difference == 0;
        }
    }
}
