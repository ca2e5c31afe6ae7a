/*
 * Reads the live rows of dbo.Branches into branch objects for a selector. Rows flagged as default
 * come first, then the rest in id order. The repository keeps only a connection factory. Each List
 * or ListAsync call gets a new connection from it, builds the same query through
 * ConfigureListCommand, opens the connection only if needed, and turns every row into an object
 * through ReadAll and Map. The connection, command and reader are disposed before the call
 * returns, so callers get a fully built list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>Schema-adapted branch row for Solrorio Pharmacy's branch selector. No secrets or tokens.</summary>
    public sealed class SolrorioBranchInfo
    {
        /// <summary>
        /// Setters are internal so that Map fills the values. The nullable flags keep a database
        /// NULL apart from false.
        /// </summary>
        public long Id { get; internal set; }
        public string Name { get; internal set; }
        public string ReplicationCode { get; internal set; }
        public int Branch { get; internal set; }
        public bool? IsDefault { get; internal set; }
        public bool? IsActive { get; internal set; }
        public bool? IsDeleted { get; internal set; }
    }

    public sealed class SolrorioBranchReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        public SolrorioBranchReadRepository(Func<SqlConnection> connectionFactory)
        {
            // Rejecting a null factory here lets every later call invoke it without checking.
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException("connectionFactory");
        }

        public IList<SolrorioBranchInfo> List()
        {
            using (SqlConnection connection = connectionFactory.Invoke())
            {
                // A using block skips disposing a null value, so a null factory result would
                // otherwise fail later at CreateCommand; this check turns it into a clear
                // exception.
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (SqlCommand command = connection.CreateCommand())
                {
                    ConfigureListCommand(command);
                    // The factory may return a connection that is already open, and opening it
                    // again would throw. Disposing at the end of the using closes it in either
                    // case.
                    if (connection.State != ConnectionState.Open) connection.Open();
                    using (SqlDataReader reader = command.ExecuteReader()) { return ReadAll(reader); }
                }
            }
        }

        public async Task<IList<SolrorioBranchInfo>> ListAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (SqlConnection connection = connectionFactory.Invoke())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (SqlCommand command = connection.CreateCommand())
                {
                    ConfigureListCommand(command);
                    if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        IList<SolrorioBranchInfo> result = ReadAll(reader);
                        // Rows are read synchronously after the async execute, so the token is
                        // checked once more to honour a cancellation that came during reading.
                        cancellationToken.ThrowIfCancellationRequested();
                        return result;
                    }
                }
            }
        }
        private static void ConfigureListCommand(SqlCommand command)
        {
            // ISNULL treats NULL delete flags as not deleted and NULL default flags as 0. For
            // example, rows (id 5, default 1), (id 2, default NULL) and (id 3, default 0) come
            // back in the order 5, 2, 3.
            command.CommandText =
                "SELECT [id], [name], [replication_code], [branch], [IS_Default], [IS_Active], [IS_Deleted]\n" +
                "FROM [dbo].[Branches]\n" +
                "WHERE ISNULL([IS_Deleted], 0) = 0\n" +
                "ORDER BY ISNULL([IS_Default], 0) DESC, [id];";
        }

        /// <summary>
        /// Returns an empty list, never null, when no branch matches.
        /// </summary>
        private static IList<SolrorioBranchInfo> ReadAll(SqlDataReader reader)
        {
            List<SolrorioBranchInfo> result = new List<SolrorioBranchInfo>();
            while (reader.Read()) result.Add(Map(reader));
            return result;
        }

        private static SolrorioBranchInfo Map(SqlDataReader reader)
        {
            // Ordinals follow the SELECT list. Name and the three flags are null-checked, but id,
            // replication_code and branch are read directly, so a NULL in any of them makes the
            // Get call throw.
            return new SolrorioBranchInfo
            {
                Id = reader.GetInt64(0),
                Name = reader.IsDBNull(1) ? null : reader.GetString(1),
                ReplicationCode = reader.GetString(2),
                Branch = reader.GetInt32(3),
                IsDefault = reader.IsDBNull(4) ? (bool?)null : reader.GetBoolean(4),
                IsActive = reader.IsDBNull(5) ? (bool?)null : reader.GetBoolean(5),
                IsDeleted = reader.IsDBNull(6) ? (bool?)null : reader.GetBoolean(6)
            };
        }
    }
}
