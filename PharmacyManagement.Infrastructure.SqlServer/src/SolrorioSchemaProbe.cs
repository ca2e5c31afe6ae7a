/*
 * Checks, without changing anything, whether the connected database has a fixed set of dbo table
 * columns. The list lives in Required. ConfigureCommand turns it into a single SELECT over a
 * VALUES list that returns only the pairs COL_LENGTH cannot find. Read gathers those as
 * "table.column" strings into a report, and an empty list counts as supported. Probe and
 * ProbeAsync run the same query and differ only in blocking versus async, cancellable execution.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Read-only schema validation for the TelviTia port.
    /// It never invents or changes production schema.
    /// </summary>
    public sealed class SolrorioSchemaReport
    {
        internal SolrorioSchemaReport(IReadOnlyList<string> missing)
        {
            // A null list is rejected. An empty list is how a fully matching schema is shown.
            Missing = missing ?? throw new ArgumentNullException("missing");
        }

        public IReadOnlyList<string> Missing { get; private set; }

        /// <summary>
        /// True only when no required column was reported missing.
        /// </summary>
        public bool IsSupported
        {
            get { return Missing.Count == 0; }
        }
    }

    public sealed class SolrorioSchemaProbe
    {
        private readonly Func<SqlConnection> connectionFactory;

        public SolrorioSchemaProbe(Func<SqlConnection> connectionFactory)
        {
            // Rejecting a null factory here lets Probe and ProbeAsync invoke it without checking.
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException("connectionFactory");
        }

        /// <summary>Probes required legacy objects without changing the database.</summary>
        public SolrorioSchemaReport Probe()
        {
            using (SqlConnection connection = connectionFactory.Invoke())
            {
                // A null from the factory is reported clearly here instead of failing at
                // CreateCommand.
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (SqlCommand command = connection.CreateCommand())
                {
                    ConfigureCommand(command);
                    // Opens only when closed, because opening an open connection throws.
                    if (connection.State != ConnectionState.Open) connection.Open();
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        return Read(reader);
                    }
                }
            }
        }

        /// <summary>Async, cancellable read-only schema probe.</summary>
        public async Task<SolrorioSchemaReport> ProbeAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (SqlConnection connection = connectionFactory.Invoke())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (SqlCommand command = connection.CreateCommand())
                {
                    ConfigureCommand(command);
                    if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        SolrorioSchemaReport report = Read(reader);
                        // Read runs synchronously after the async execute, so a cancellation
                        // during reading is still honoured.
                        cancellationToken.ThrowIfCancellationRequested();
                        return report;
                    }
                }
            }
        }

        /// <summary>
        /// Each row is a table and column pair. ConfigureCommand places these values into the SQL
        /// as quoted text, so an entry must not contain a single quote. Row order does not change
        /// the output, because the query sorts its result.
        /// </summary>
        private static readonly string[,] Required = new string[,]
        {
            { "Inv", "proc_id" }, { "Inv", "branch" }, { "Inv", "srl" }, { "Inv", "replication_code" },
            { "Inv", "date" }, { "Inv", "IS_Buy" }, { "Inv", "IS_Deleted" },
            { "Inv", "netAmount" }, { "Inv", "paid" }, { "Inv", "Remain" }, { "Inv", "cust_id" },
            { "Inv", "customer_name" }, { "Inv", "ProcType_InvProc" },
            { "Inv_Sub", "id" }, { "Inv_Sub", "proc_id" }, { "Inv_Sub", "sub_branch" },
            { "Inv_Sub", "srl" }, { "Inv_Sub", "replication_code" }, { "Inv_Sub", "currency_from" },
            { "Inv_Sub", "val" }, { "Inv_Sub", "val1" }, { "Inv_Sub", "exchange_price" },
            { "Inv_Sub", "sale_price" }, { "Inv_Sub", "purch_price" },
            { "Inv_Sub", "expire_date" }, { "Inv_Sub", "batch_no" }, { "Inv_Sub", "IS_Deleted_Sub" },
            { "Currencies", "id" }, { "Currencies", "branch" }, { "Currencies", "replication_code" },
            { "Currencies", "symbol" }, { "Currencies", "nameEN" }, { "Currencies", "barcode" },
            { "Currencies", "group_id" }, { "Currencies", "unit" }, { "Currencies", "IS_Deleted" },
            { "Currencies", "purch_price" }, { "Currencies", "sale_price" }, { "Currencies", "tax" },
            { "Currencies", "discount" }, { "Currencies", "qty_balance_final" }, { "Currencies", "limit" },
            { "Currencies", "expiry_date" },
            { "Users", "id" }, { "Users", "emp" }, { "Users", "username" }, { "Users", "pass_word" },
            { "Users", "IS_Deleted" }, { "Users", "User_type" }, { "Users", "branch" }, { "Users", "replication_code" },
            { "User_Permissions", "user_id" }, { "User_Permissions", "Form_id" }, { "User_Permissions", "IS_Search" },
            { "Forms", "id" }, { "Forms", "FormName" }
        };

        /// <summary>
        /// Gives one "table.column" string per row, in declaration order and in the same form Read
        /// returns, so the two can be compared directly.
        /// </summary>
        internal static IReadOnlyList<string> RequiredColumns()
        {
            List<string> result = new List<string>(Required.GetLength(0));
            for (int i = 0; i < Required.GetLength(0); i += 1) result.Add(Required[i, 0] + "." + Required[i, 1]);
            return result;
        }

        /// <summary>
        /// The query runs once, and the server tests every pair in a single round trip instead of
        /// one query per column.
        /// </summary>
        internal static void ConfigureCommand(SqlCommand command)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT v.[table] + '.' + v.[column] AS missing FROM (VALUES ");
            for (int i = 0; i < Required.GetLength(0); i += 1)
            {
                if (i > 0) sql.Append(", ");
                // Each pair becomes a row such as ('Inv','proc_id'). The values come only from the
                // static Required table.
                sql.Append("('").Append(Required[i, 0]).Append("','").Append(Required[i, 1]).Append("')");
            }
            // COL_LENGTH returns NULL when either the table or the column is absent. Without
            // dbo.Forms, for example, both Forms.id and Forms.FormName are reported. ORDER BY 1
            // sorts by the joined name.
            sql.Append(") AS v([table],[column]) WHERE COL_LENGTH('dbo.' + v.[table], v.[column]) IS NULL ORDER BY 1;");
            command.CommandText = sql.ToString();
        }

        private static SolrorioSchemaReport Read(SqlDataReader reader)
        {
            List<string> missing = new List<string>();
            while (reader.Read())
            {
                // NULL rows are skipped. An empty result gives a supported report.
                if (!reader.IsDBNull(0)) missing.Add(reader.GetString(0));
            }
            return new SolrorioSchemaReport(missing);
        }
    }
}
