/*
 * Writes a sales invoice header into dbo.Inv and one dbo.Inv_Sub row per draft line, on a
 * connection and transaction the caller supplies. It can also lower each item's stock in
 * dbo.Currencies. Save first checks two things: the current database name must fit the owned-QA
 * pattern, and the database-level QaTest.Owner property must equal the 32 hex characters inside
 * that name. It then looks for a live invoice with the same branch and uuid and returns that one
 * if found, so replaying a draft does not write it twice. New header and line serials are taken as
 * MAX + 1 under UPDLOCK, HOLDLOCK. Commit and rollback stay with the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Writes a sales invoice header and its lines into an owned QA copy database.
    /// </summary>
    public sealed class SolrorioSalesInvoiceWriter
    {
        /// <summary>
        /// Only names of the form SolrorioRestore_ plus 32 lowercase hex characters plus _qa count
        /// as owned QA copies; uppercase hex or any prefix or suffix fails the match.
        /// </summary>
        private static readonly Regex OwnedQaName = new Regex(
            "^SolrorioRestore_[0-9a-f]{32}_qa$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Null and empty names return false before the regex runs.
        /// </summary>
        internal static bool IsOwnedQaDatabase(string databaseName)
        {
            return !string.IsNullOrEmpty(databaseName) && OwnedQaName.IsMatch(databaseName);
        }

        internal static bool HasMatchingQaOwner(string databaseName, string owner)
        {
            // Substring is reached only after the pattern matched, so exactly 32 characters follow
            // the prefix. The owner must equal those characters under an ordinal, case-sensitive
            // comparison, so a tag in uppercase hex does not match.
            return IsOwnedQaDatabase(databaseName)
                && string.Equals(
                    databaseName.Substring("SolrorioRestore_".Length, 32),
                    owner,
                    StringComparison.Ordinal);
        }

        internal static void ConfigureOwnerCommand(SqlCommand command)
        {
            // Reads a database-level (class 0) extended property and converts its sql_variant
            // value to nvarchar(128). With no such property the query has no row, and
            // ExecuteScalar gives null.
            command.CommandText =
                "SELECT CONVERT(nvarchar(128), value) " +
                "FROM sys.extended_properties " +
                "WHERE class=0 AND name=N'QaTest.Owner';";
        }

        /// <summary>Inserts the invoice without applying stock.</summary>
        public long Insert(
            SqlConnection connection,
            SqlTransaction transaction,
            SolrorioSalesInvoiceDraft draft)
        {
            // Returns only the proc_id. If a live invoice with the same branch and uuid exists,
            // its id comes back and nothing is written.
            return Save(connection, transaction, draft, applyStock: false).ProcId;
        }

        /// <summary>Inserts an owned-QA invoice and optionally applies stock in the same transaction.</summary>
        public SolrorioInvoiceWriteResult Save(
            SqlConnection connection,
            SqlTransaction transaction,
            SolrorioSalesInvoiceDraft draft,
            bool applyStock)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (draft == null) throw new ArgumentNullException("draft");
            // Every command below is tied to this transaction. A transaction from another
            // connection would make each command fail, so it is rejected before any SQL runs.
            if (!ReferenceEquals(transaction.Connection, connection))
                throw new InvalidOperationException("The transaction does not belong to the connection.");

            string databaseName = ReadDatabaseName(connection, transaction);
            if (!IsOwnedQaDatabase(databaseName))
                throw new InvalidOperationException("Refusing to write an invoice outside an owned QA copy.");
            using (SqlCommand ownerCommand = connection.CreateCommand())
            {
                ownerCommand.Transaction = transaction;
                ConfigureOwnerCommand(ownerCommand);
                // A missing property or a value that is not a string becomes null through the as
                // cast, and HasMatchingQaOwner rejects null.
                object owner = ownerCommand.ExecuteScalar();
                if (!HasMatchingQaOwner(databaseName, owner as string))
                    throw new InvalidOperationException("Refusing to write an invoice without a matching QA ownership tag.");
            }

            // This runs before the serials are read. Its UPDLOCK, HOLDLOCK keeps the branch and
            // uuid range locked until the transaction ends, so another transaction saving the same
            // uuid waits here instead of passing the check at the same time.
            long existing = FindExisting(connection, transaction, draft);
            if (existing > 0)
                return new SolrorioInvoiceWriteResult(existing, false, false);

            // Both values come from one row of one query over dbo.Inv. For example, MAX(srl) = 40
            // and MAX(proc_id) = 112 give the new header srl 41 and proc_id 113, and an empty
            // table gives 1 and 1.
            long procId, serial;
            using (SqlCommand identityCommand = connection.CreateCommand())
            {
                identityCommand.Transaction = transaction;
                ConfigureIdentityCommand(identityCommand);
                if (connection.State != ConnectionState.Open) connection.Open();
                using (SqlDataReader reader = identityCommand.ExecuteReader())
                {
                    // An aggregate without GROUP BY always returns a row, so this guards only
                    // against an unexpected empty result.
                    if (!reader.Read()) throw new InvalidOperationException("The invoice identity read returned no row.");
                    serial = reader.GetInt64(0);
                    procId = reader.GetInt64(1);
                }
            }

            using (SqlCommand headerCommand = connection.CreateCommand())
            {
                headerCommand.Transaction = transaction;
                ConfigureHeaderCommand(headerCommand, draft, procId, serial);
                headerCommand.ExecuteNonQuery();
            }

            // One starting serial is read, then each line takes the next value. With MAX(srl) =
            // 300 in Inv_Sub and three lines, the lines get 301, 302 and 303. The lock keeps
            // another transaction from taking the same numbers before this one ends.
            long lineSerial = NextLineSerial(connection, transaction);
            foreach (SolrorioSalesInvoiceLineDraft line in draft.Lines)
            {
                using (SqlCommand lineCommand = connection.CreateCommand())
                {
                    lineCommand.Transaction = transaction;
                    ConfigureLineCommand(lineCommand, draft, line, procId, lineSerial);
                    lineCommand.ExecuteNonQuery();
                }
                lineSerial += 1;
            }

            // Stock changes come only after every line is inserted. If one update throws, the
            // header and lines are still pending in the open transaction, and only the caller's
            // rollback removes them.
            if (applyStock)
            {
                foreach (SolrorioSalesInvoiceLineDraft line in draft.Lines)
                    ApplyStock(connection, transaction, draft.Branch, line);
            }

            // Reports the new proc_id as created, and stock as applied exactly when applyStock was
            // true.
            return new SolrorioInvoiceWriteResult(procId, true, applyStock);
        }

        private static void ApplyStock(SqlConnection connection, SqlTransaction transaction, int branch, SolrorioSalesInvoiceLineDraft line)
        {
            using (SqlCommand stockCommand = connection.CreateCommand())
            {
                stockCommand.Transaction = transaction;
                ConfigureStockCommand(stockCommand, branch, line.ItemId, line.Quantity);
                int affected = stockCommand.ExecuteNonQuery();
                // Zero rows means the item is absent from this branch or marked deleted. More than
                // one means several live rows share that branch and id. Either way the save stops.
                if (affected != 1)
                    throw new InvalidOperationException("Stock was not updated for item " + line.ItemId.ToString() + "; the transaction must be rolled back.");
            }
        }

        internal static void ConfigureStockCommand(SqlCommand command, int branch, long itemId, double quantity)
        {
            // A NULL balance counts as 0. For example, balance 10 and quantity 2.5 leave 7.5,
            // while a NULL balance and quantity 3 leave -3.
            command.CommandText =
                "UPDATE [dbo].[Currencies]\n" +
                "SET [qty_balance_final] = ISNULL([qty_balance_final], 0) - @qty\n" +
                "WHERE [branch] = @branch AND [id] = @id AND ISNULL([IS_Deleted], 0) = 0;";
            command.Parameters.Add("@qty", SqlDbType.Float).Value = quantity;
            command.Parameters.Add("@branch", SqlDbType.Int).Value = branch;
            command.Parameters.Add("@id", SqlDbType.BigInt).Value = itemId;
        }

        private static long FindExisting(SqlConnection connection, SqlTransaction transaction, SolrorioSalesInvoiceDraft draft)
        {
            using (SqlCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                ConfigureIdempotencyCommand(command, draft.Branch, draft.Uuid);
                if (connection.State != ConnectionState.Open) connection.Open();
                object value = command.ExecuteScalar();
                // 0 stands for "no live invoice". Save treats any positive proc_id as found.
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt64(value);
            }
        }

        internal static void ConfigureIdempotencyCommand(SqlCommand command, int branch, string uuid)
        {
            // TOP (1) with ORDER BY proc_id DESC picks the newest if several live rows share a
            // branch and uuid. Deleted rows are skipped, so the uuid of a deleted invoice can be
            // saved again.
            command.CommandText =
                "SELECT TOP (1) [proc_id] FROM [dbo].[Inv] WITH (UPDLOCK, HOLDLOCK)\n" +
                "WHERE [branch] = @branch AND [uuid] = @uuid AND ISNULL([IS_Deleted], 0) = 0\n" +
                "ORDER BY [proc_id] DESC;";
            command.Parameters.Add("@branch", SqlDbType.Int).Value = branch;
            command.Parameters.Add("@uuid", SqlDbType.NVarChar, 100).Value = uuid;
        }

        private static string ReadDatabaseName(SqlConnection connection, SqlTransaction transaction)
        {
            using (SqlCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT DB_NAME();";
                if (connection.State != ConnectionState.Open) connection.Open();
                // Convert.ToString turns a null result into an empty string, which then fails the
                // owned-name check.
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        private static long NextLineSerial(SqlConnection connection, SqlTransaction transaction)
        {
            using (SqlCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Serials are counted across the whole of Inv_Sub, not per invoice or per branch.
                command.CommandText = "SELECT ISNULL(MAX([srl]), 0) + 1 FROM [dbo].[Inv_Sub] WITH (UPDLOCK, HOLDLOCK);";
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        private static void ConfigureIdentityCommand(SqlCommand command)
        {
            // The same locking hints as the uuid lookup hold the range until commit or rollback.
            command.CommandText =
                "SELECT ISNULL(MAX([srl]), 0) + 1, ISNULL(MAX([proc_id]), 0) + 1\n" +
                "FROM [dbo].[Inv] WITH (UPDLOCK, HOLDLOCK);";
        }

        internal static void ConfigureHeaderCommand(
            SqlCommand command,
            SolrorioSalesInvoiceDraft draft,
            long procId,
            long serial)
        {
            // The process type and IS_Buy are fixed literals in the text. Paid is 0 and Remain
            // equals the total. tot_sale, tot_net and netAmount all take the same @net value,
            // while tot_purch takes the cost total.
            command.CommandText =
                "INSERT INTO [dbo].[Inv]\n" +
                "    ([srl], [proc_id], [branch], [replication_code], [date], [ProcType_InvProc], [IS_Buy], [safe],\n" +
                "     [tot_purch], [tot_sale], [tot_net], [netAmount], [paid], [Remain], [customer_name], [cust_id], [uuid], [create_date])\n" +
                "VALUES\n" +
                "    (@srl, @proc_id, @branch, @replication_code, @date, '02', 0, @safe,\n" +
                "     @cost, @net, @net, @net, 0, @net, @customer_name, @cust_id, @uuid, @create_date);";
            command.Parameters.Add("@srl", SqlDbType.BigInt).Value = serial;
            command.Parameters.Add("@proc_id", SqlDbType.BigInt).Value = procId;
            command.Parameters.Add("@branch", SqlDbType.Int).Value = draft.Branch;
            command.Parameters.Add("@replication_code", SqlDbType.NVarChar, 200).Value = draft.ReplicationCode;
            command.Parameters.Add("@date", SqlDbType.DateTime).Value = draft.Date;
            // Optional values with no value are sent as DBNull, so the column is stored as NULL.
            command.Parameters.Add("@safe", SqlDbType.Int).Value =
                draft.SafeId.HasValue ? (object)draft.SafeId.Value : DBNull.Value;
            command.Parameters.Add("@cost", SqlDbType.Float).Value = draft.CostTotal;
            command.Parameters.Add("@net", SqlDbType.Float).Value = draft.Total;
            command.Parameters.Add("@customer_name", SqlDbType.NVarChar, 200).Value = (object)draft.CustomerName ?? DBNull.Value;
            command.Parameters.Add("@cust_id", SqlDbType.BigInt).Value =
                draft.CustomerId.HasValue ? (object)draft.CustomerId.Value : DBNull.Value;
            command.Parameters.Add("@uuid", SqlDbType.NVarChar, 100).Value = draft.Uuid;
            // Local machine time stored as text in year-month-day hour:minute:second form. The
            // invariant culture keeps the format fixed whatever the current culture is.
            command.Parameters.Add("@create_date", SqlDbType.NVarChar, 30).Value =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        internal static void ConfigureLineCommand(
            SqlCommand command,
            SolrorioSalesInvoiceDraft draft,
            SolrorioSalesInvoiceLineDraft line,
            long procId,
            long serial)
        {
            // id and currency_from both take the item id, proc_type is fixed at 0, and unit and
            // qty_balance are NULL. The @price value fills both exchange_price and sale_price.
            command.CommandText =
                "INSERT INTO [dbo].[Inv_Sub]\n" +
                "    ([srl], [id], [proc_id], [proc_type], [currency_from], [sub_branch], [unit], [val], [val1], [exchange_price],\n" +
                "     [qty_balance], [sale_price], [purch_price], [expire_date], [batch_no], [replication_code], [IS_Deleted_Sub])\n" +
                "VALUES\n" +
                "    (@srl, @item, @proc_id, 0, @item, @branch, NULL, @val, @qty, @price,\n" +
                "     NULL, @price, @purch, @expire, @batch, @replication_code, 0);";
            command.Parameters.Add("@srl", SqlDbType.BigInt).Value = serial;
            command.Parameters.Add("@item", SqlDbType.BigInt).Value = line.ItemId;
            command.Parameters.Add("@proc_id", SqlDbType.BigInt).Value = procId;
            command.Parameters.Add("@branch", SqlDbType.Int).Value = draft.Branch;
            // val is the line value. For example, 3 × 12.5 = 37.5, while val1 holds the raw
            // quantity 3.
            command.Parameters.Add("@val", SqlDbType.Float).Value = line.Quantity * line.SalePrice;
            command.Parameters.Add("@qty", SqlDbType.Float).Value = line.Quantity;
            command.Parameters.Add("@price", SqlDbType.Float).Value = line.SalePrice;
            command.Parameters.Add("@purch", SqlDbType.Float).Value =
                line.PurchasePrice.HasValue ? (object)line.PurchasePrice.Value : DBNull.Value;
            command.Parameters.Add("@expire", SqlDbType.DateTime).Value =
                line.ExpiryDate.HasValue ? (object)line.ExpiryDate.Value : DBNull.Value;
            // A null batch number is stored as NULL rather than as an empty string.
            command.Parameters.Add("@batch", SqlDbType.NVarChar, 100).Value = (object)line.BatchNumber ?? DBNull.Value;
            command.Parameters.Add("@replication_code", SqlDbType.NVarChar, 200).Value = draft.ReplicationCode;
        }
    }
}
