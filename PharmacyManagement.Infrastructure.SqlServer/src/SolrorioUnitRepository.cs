/*
 * Lists the measurement units of one branch from dbo.Units as unit objects. Units flagged as
 * default come first, then the rest in name and id order. Each List or ListAsync call takes a new
 * connection from the stored factory, binds the branch in ConfigureListCommand, opens the
 * connection only if it is closed, and maps every row through ReadAll and Map. The connection,
 * command and reader are disposed before the list is returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>Non-secret unit row for Solrorio Pharmacy's unit selector.</summary>
    public sealed class SolrorioUnitInfo
    {
        public long Id { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>
        /// Nullable so that a NULL flag in the database stays separate from false.
        /// </summary>
        public bool? IsDefault { get; internal set; }
        public bool? IsActive { get; internal set; }
    }

    /// <summary>
    /// Branch-scoped read repository for measurement units in the Solrorio Pharmacy.
    /// </summary>
    public sealed class SolrorioUnitReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        public SolrorioUnitReadRepository(Func<SqlConnection> connectionFactory)
        {
            // Rejecting a null factory here lets each list call invoke it without checking.
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException("connectionFactory");
        }

        public IList<SolrorioUnitInfo> List(int branch)
        {
            using (SqlConnection connection = connectionFactory.Invoke())
            {
                // A null from the factory is reported clearly here instead of failing at
                // CreateCommand.
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (SqlCommand command = connection.CreateCommand())
                {
                    ConfigureListCommand(command, branch);
                    // An open connection from the factory is used as given, because Open would
                    // throw on it.
                    if (connection.State != ConnectionState.Open) connection.Open();
                    using (SqlDataReader reader = command.ExecuteReader()) { return ReadAll(reader); }
                }
            }
        }

        public async Task<IList<SolrorioUnitInfo>> ListAsync(int branch, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (SqlConnection connection = connectionFactory.Invoke())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (SqlCommand command = connection.CreateCommand())
                {
                    ConfigureListCommand(command, branch);
                    if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        IList<SolrorioUnitInfo> result = ReadAll(reader);
                        // Rows are read synchronously after the async execute, so the token is
                        // checked again before returning.
                        cancellationToken.ThrowIfCancellationRequested();
                        return result;
                    }
                }
            }
        }
        private static void ConfigureListCommand(SqlCommand command, int branch)
        {
            // NULL default flags sort as 0. For example, (id 8, "Box", default 1), (id 3, "Amp",
            // NULL) and (id 1, "Amp", 0) come back as 8, 1, 3. Active and inactive units are both
            // returned.
            command.CommandText =
                "SELECT [id], [name], [IS_Default], [IS_Active]\n" +
                "FROM [dbo].[Units]\n" +
                "WHERE [branch] = @branch\n" +
                "ORDER BY ISNULL([IS_Default], 0) DESC, [name], [id];";
            // Typed as int so the query text stays fixed and the branch is never spliced into SQL.
            command.Parameters.Add("@branch", SqlDbType.Int).Value = branch;
        }

        private static IList<SolrorioUnitInfo> ReadAll(SqlDataReader reader)
        {
            // The list stays empty, not null, when the branch has no units.
            List<SolrorioUnitInfo> result = new List<SolrorioUnitInfo>();
            while (reader.Read()) result.Add(Map(reader));
            return result;
        }

        private static SolrorioUnitInfo Map(SqlDataReader reader)
        {
            // id must be non-NULL, since GetInt64 has no null check. Name and both flags map NULL
            // to null.
            return new SolrorioUnitInfo
            {
                Id = reader.GetInt64(0),
                Name = reader.IsDBNull(1) ? null : reader.GetString(1),
                IsDefault = reader.IsDBNull(2) ? (bool?)null : reader.GetBoolean(2),
                IsActive = reader.IsDBNull(3) ? (bool?)null : reader.GetBoolean(3)
            };
        }
    }
}
