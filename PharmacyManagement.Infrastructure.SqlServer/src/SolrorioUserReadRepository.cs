/*
 * Looks up a single user in dbo.Users by exact username and returns a SolrorioUserInfo with the
 * user's identifiers, type, branch and replication code; no password column is selected. Both
 * lookups normalize the name, create a connection from the injected factory, open it if needed,
 * and ask for at most two rows, so a duplicate username raises an error rather than returning
 * either row. The async version adds cancellation checks before connecting and after reading.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Non-secret Solrorio user identity returned by targeted username lookup.
    /// </summary>
    public sealed class SolrorioUserInfo
    {
        public long Id { get; internal set; }

        public long EmployeeId { get; internal set; }

        public string UserName { get; internal set; }

        /// <summary>
        /// The query does not filter out deleted users; this flag is returned as stored, and the
        /// caller decides what a deleted account means.
        /// </summary>
        public bool? IsDeleted { get; internal set; }

        public int? UserType { get; internal set; }

        public int Branch { get; internal set; }

        public string ReplicationCode { get; internal set; }
    }

    /// <summary>
    /// Parameterized identity lookup only. This repository deliberately exposes
    /// no password field and cannot authenticate, acquire a session, mutate or
    /// enumerate users.
    /// </summary>
    public sealed class SolrorioUserReadRepository
    {
        /// <summary>
        /// Called for each lookup, and the connection it returns is disposed when that lookup ends.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;

        public SolrorioUserReadRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory
                ?? throw new ArgumentNullException("connectionFactory");
        }

        /// <summary>
        /// Returns null when no row has the trimmed name and the user when exactly one does. It
        /// throws InvalidOperationException if the TOP (2) query returns a second row.
        /// </summary>
        public SolrorioUserInfo FindByUserName(string userName)
        {
            string normalizedUserName = NormalizeUserName(userName);
            using (var connection = connectionFactory())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureCommand(command, normalizedUserName);
                    if (connection.State != ConnectionState.Open)
                        connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;
                        var first = Map(reader);
                        if (reader.Read())
                            throw new InvalidOperationException("The Solrorio user name is not unique.");
                        return first;
                    }
                }
            }
        }

        /// <summary>
        /// Async version of FindByUserName. After an empty read the token is checked again, so a
        /// late cancellation is not reported as "no such user".
        /// </summary>
        public async Task<SolrorioUserInfo> FindByUserNameAsync(string userName, CancellationToken cancellationToken)
        {
            string normalizedUserName = NormalizeUserName(userName);
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureCommand(command, normalizedUserName);
                    if (connection.State != ConnectionState.Open)
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            return null;
                        }
                        var first = Map(reader);
                        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                            throw new InvalidOperationException("The Solrorio user name is not unique.");
                        cancellationToken.ThrowIfCancellationRequested();
                        return first;
                    }
                }
            }
        }

        /// <summary>
        /// Selects only non-secret columns, and the nvarchar(50) parameter size matches the
        /// 50-character limit in NormalizeUserName.
        /// </summary>
        private static void ConfigureCommand(SqlCommand command, string userName)
        {
            command.CommandText =
@"SELECT TOP (2) [id], [emp], [username], [IS_Deleted], [User_type], [branch], [replication_code]
FROM [dbo].[Users]
WHERE [username] = @username;";
            command.Parameters.Add("@username", SqlDbType.NVarChar, 50).Value = userName;
        }

        /// <summary>
        /// Trims before checking, so a padded name is looked up in its trimmed form. Null names,
        /// names that are empty after trimming, and names over 50 characters all throw before any
        /// connection is made.
        /// </summary>
        private static string NormalizeUserName(string userName)
        {
            if (userName == null) throw new ArgumentNullException("userName");
            string value = userName.Trim();
            if (value.Length == 0) throw new ArgumentException("User name is required.", "userName");
            if (value.Length > 50) throw new ArgumentOutOfRangeException("userName", "User name must be 50 characters or fewer.");
            return value;
        }

        /// <summary>
        /// Ordinals follow the SELECT list in ConfigureCommand. id, emp, branch and
        /// replication_code are read without null checks, so a null in any of them throws during
        /// mapping.
        /// </summary>
        private static SolrorioUserInfo Map(SqlDataReader reader)
        {
            return new SolrorioUserInfo
            {
                Id = reader.GetInt64(0),
                EmployeeId = reader.GetInt64(1),
                UserName = reader.IsDBNull(2) ? null : reader.GetString(2),
                IsDeleted = reader.IsDBNull(3) ? null : (bool?)reader.GetBoolean(3),
                UserType = reader.IsDBNull(4) ? null : (int?)reader.GetInt32(4),
                Branch = reader.GetInt32(5),
                ReplicationCode = reader.GetString(6)
            };
        }
    }
}
