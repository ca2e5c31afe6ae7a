/*
 * Lists the product groups of one branch from dbo.groups as flat group objects, sorted by name and
 * then id. Each List or ListAsync call takes a fresh connection from the stored factory. It binds
 * the branch as a parameter in ConfigureListCommand, opens the connection if it is closed, and
 * maps each row through ReadAll and Map. Resources are disposed before the list is returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>Non-secret group row for Solrorio Pharmacy's group selector.</summary>
    public sealed class SolrorioGroupInfo
    {
        public long Id { get; internal set; }
        public string Name { get; internal set; }
        public string NameEn { get; internal set; }
        /// <summary>
        /// Null when the row's parent_id is NULL. The code carries the value as is and builds no
        /// tree from it.
        /// </summary>
        public int? ParentId { get; internal set; }
    }

    /// <summary>
    /// Branch-scoped read repository for product groups in the Solrorio Pharmacy.
    /// </summary>
    public sealed class SolrorioGroupReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        public SolrorioGroupReadRepository(Func<SqlConnection> connectionFactory)
        {
            // Rejecting a null factory here lets each list call invoke it without checking.
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException("connectionFactory");
        }

        public IList<SolrorioGroupInfo> List(int branch)
        {
            using (SqlConnection connection = connectionFactory.Invoke())
            {
                // A null from the factory is reported clearly here instead of failing at
                // CreateCommand.
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (SqlCommand command = connection.CreateCommand())
                {
                    ConfigureListCommand(command, branch);
                    // A connection that is already open is used as given, because calling Open on
                    // it would throw.
                    if (connection.State != ConnectionState.Open) connection.Open();
                    using (SqlDataReader reader = command.ExecuteReader()) { return ReadAll(reader); }
                }
            }
        }

        public async Task<IList<SolrorioGroupInfo>> ListAsync(int branch, CancellationToken cancellationToken)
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
                        IList<SolrorioGroupInfo> result = ReadAll(reader);
                        // ReadAll runs synchronously after the async execute, so the token is
                        // checked again after reading.
                        cancellationToken.ThrowIfCancellationRequested();
                        return result;
                    }
                }
            }
        }
        private static void ConfigureListCommand(SqlCommand command, int branch)
        {
            // Only exact branch matches are returned. For example, names B, A, A with ids 9, 7, 4
            // come back as (A, 4), (A, 7), (B, 9). A branch with no groups yields an empty list.
            command.CommandText =
                "SELECT [id], [name], [nameEN], [parent_id]\n" +
                "FROM [dbo].[groups]\n" +
                "WHERE [branch] = @branch\n" +
                "ORDER BY [name], [id];";
            // Typed as int so the query text stays the same for every branch and the value is
            // never spliced into SQL.
            command.Parameters.Add("@branch", SqlDbType.Int).Value = branch;
        }

        private static IList<SolrorioGroupInfo> ReadAll(SqlDataReader reader)
        {
            // The list stays empty, not null, when the reader has no rows.
            List<SolrorioGroupInfo> result = new List<SolrorioGroupInfo>();
            while (reader.Read()) result.Add(Map(reader));
            return result;
        }

        private static SolrorioGroupInfo Map(SqlDataReader reader)
        {
            // The id column must be non-NULL, since GetInt64 is called without a null check. Name,
            // nameEN and parent_id map NULL to null.
            return new SolrorioGroupInfo
            {
                Id = reader.GetInt64(0),
                Name = reader.IsDBNull(1) ? null : reader.GetString(1),
                NameEn = reader.IsDBNull(2) ? null : reader.GetString(2),
                ParentId = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3)
            };
        }
    }
}
