/*
 * Checks the manual inventory posting path against a SQL Server database whose name ends in "_qa".
 * Everything runs inside one transaction that is always rolled back. Within it, the code posts a
 * one-unit receipt and checks the stock, the movement row and the audit row. It then sets the
 * stock to int.MaxValue and requires that one more unit is refused with no trace. After the
 * rollback it checks that the original quantity is back and that no movement or audit rows remain
 * for the run's source id.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static class QaInventoryRollbackVerification
    {
        internal static void Run(string serverName, string databaseName)
        {
            // The trimmed name must end in "_qa", in any letter case, before any connection is
            // opened.
            if (string.IsNullOrWhiteSpace(databaseName) || !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase)) throw new System.UnauthorizedAccessException("اختبار حركة المخزون المتراجعة مسموح على قاعدة QA فقط.");
            string connectionString = Database.BuildSettingsConnectionString(serverName, databaseName, true);
            // A new GUID in the source id makes every movement and audit lookup match only this
            // run.
            string sourceId = "QA-INV-" + Guid.NewGuid().ToString("N");
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // The server's reported database must equal the requested name, so a connection
                // string that resolves to a different database stops the check.
                if (!string.Equals(connection.Database, databaseName.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("قاعدة الاتصال لا تطابق قاعدة QA المطلوبة.");
                if (CommercialSchemaInstaller.IsFullCommercialModeRequested(connection, null)) throw new InvalidOperationException("هذا الفحص مخصص لمسار المخزون اليدوي؛ وضع QA التجاري مفعل.");
                string medicineName; int originalQuantity;
                // The quantity filter keeps originalQuantity + 1 within int range for the first
                // receipt. Ordering by name makes the choice repeatable.
                using (var lookup = new SqlCommand(@"
SELECT TOP (1) MedName, MedQty FROM dbo.MedicineTb1
WHERE MedQty >= 0 AND MedQty < 2147483647 ORDER BY MedName;", connection))
                using (var reader = lookup.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("لا يوجد صنف صالح لفحص QA.");
                    medicineName = Convert.ToString(reader[0]); originalQuantity = Convert.ToInt32(reader[1]);
                }
                // The finally rolls back whether every check passes or one throws, so the verifier
                // never commits.
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        var repository = new TransactionRepository(connection, transaction);
                        var service = new InventoryPostService(repository, _ => true);
                        var actor = new OperationActor { UserName = "QAVerifier", UserRole = "QAVerifier" };
                        InventoryPostResult result = service.Post(new InventoryPostRequest(InventoryPostKind.Receipt, sourceId, medicineName, 1, 1, "QA rollback inventory verification"), actor);
                        // With an original quantity of 5, the result must read Before 5, After 6
                        // and Delta 1.
                        if (result.Before != originalQuantity || result.After != originalQuantity + 1 || result.Delta != 1) throw new InvalidOperationException("Typed inventory result differs from SQL.");
                        // The reads use the same transaction, so they see the uncommitted stock,
                        // exactly one movement and exactly one audit entry whose details contain
                        // the source id.
                        if (Count(connection, transaction, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicineName) != originalQuantity + 1 || Count(connection, transaction, "SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE SourceId=@SourceId;", "@SourceId", sourceId) != 1 || Count(connection, transaction, "SELECT COUNT(*) FROM dbo.AuditLogTb WHERE CHARINDEX(@SourceId, Details)>0;", "@SourceId", sourceId) != 1) throw new InvalidOperationException("لم تُكتب الكمية والحركة والتدقيق داخل المعاملة نفسها.");
                        // Inside the same verifier transaction: prove SQL accepts the maximum
                        // INT boundary and rolls back a valid-looking write that would overflow.
                        string boundarySourceId = sourceId + "-max";
                        string overflowSourceId = sourceId + "-over";
                        // The expected values show this call sets the absolute quantity. With an
                        // original of 5 the stock was 6, so the movement must record before 6,
                        // after 2147483647 and delta 2147483641.
                        InventoryService.ExecuteStockOperation(connection, transaction, "StockAdjustment", boundarySourceId, medicineName, int.MaxValue, null, null, null, "QA maximum quantity fixture", "تسوية مخزون", "StockAdjustmentSaved", "QAVerifier", "QAVerifier");
                        if (Count(connection, transaction, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicineName) != int.MaxValue
                            || Count(connection, transaction, "SELECT QuantityBefore FROM dbo.InventoryMovementsTb WHERE SourceId=@SourceId;", "@SourceId", boundarySourceId) != originalQuantity + 1
                            || Count(connection, transaction, "SELECT QuantityAfter FROM dbo.InventoryMovementsTb WHERE SourceId=@SourceId;", "@SourceId", boundarySourceId) != int.MaxValue
                            || Count(connection, transaction, "SELECT QuantityDelta FROM dbo.InventoryMovementsTb WHERE SourceId=@SourceId;", "@SourceId", boundarySourceId) != int.MaxValue - originalQuantity - 1) throw new InvalidOperationException("SQL inventory boundary or signed movement differs.");
                        bool overflowRejected = false;
                        // Only InventoryQuantityException counts as a rejection. Any other
                        // exception leaves this method, and the finally still rolls back.
                        try { InventoryService.ExecuteStockOperation(connection, transaction, "StockReceipt", overflowSourceId, medicineName, null, 1, 1, null, "QA overflow fixture", "توريد مخزني يدوي", "StockReceiptSaved", "QAVerifier", "QAVerifier"); }
                        catch (InventoryQuantityException) { overflowRejected = true; }
                        // A rejected receipt must leave the stock at int.MaxValue and write no
                        // movement or audit row for its source id.
                        if (!overflowRejected || Count(connection, transaction, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicineName) != int.MaxValue || Count(connection, transaction, "SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE SourceId=@SourceId;", "@SourceId", overflowSourceId) != 0 || Count(connection, transaction, "SELECT COUNT(*) FROM dbo.AuditLogTb WHERE CHARINDEX(@SourceId,Details)>0;", "@SourceId", overflowSourceId) != 0) throw new InvalidOperationException("Overflow rejection changed stock, movement or audit.");
                    }
                    finally { transaction.Rollback(); }
                }
                // These reads run without a transaction, after the rollback. The audit check
                // matches by substring, so it also catches details that mention the "-max" or
                // "-over" ids, which begin with the source id.
                if (Count(connection, null, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicineName) != originalQuantity || Count(connection, null, "SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE SourceId=@SourceId;", "@SourceId", sourceId) != 0 || Count(connection, null, "SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE SourceId=@SourceId;", "@SourceId", sourceId + "-max") != 0 || Count(connection, null, "SELECT COUNT(*) FROM dbo.AuditLogTb WHERE CHARINDEX(@SourceId, Details)>0;", "@SourceId", sourceId) != 0) throw new InvalidOperationException("فشل استرجاع اختبار QA؛ بقي رصيد أو حركة أو سجل تدقيق.");
            }
        }

        /// <summary>
        /// ExecuteScalar returns null when no row matches, and Convert.ToInt32 turns null into 0. A
        /// missing row therefore counts as zero.
        /// </summary>
        private static int Count(SqlConnection connection, SqlTransaction transaction, string sql, string parameterName, string value)
        { using (var command = new SqlCommand(sql, connection, transaction)) { command.Parameters.Add(parameterName, SqlDbType.NVarChar, 200).Value = value; return Convert.ToInt32(command.ExecuteScalar()); } }
        /// <summary>
        /// Sends the service's post through the verifier's own connection and transaction, so the
        /// rollback also undoes it.
        /// </summary>
        private sealed class TransactionRepository : IInventoryPostRepository
        {
            private readonly SqlConnection connection; private readonly SqlTransaction transaction;
            internal TransactionRepository(SqlConnection connection, SqlTransaction transaction) { this.connection = connection; this.transaction = transaction; }
            public InventoryPostResult Post(InventoryPostRequest request, OperationActor actor) { return SqlInventoryPostRepository.PostInTransaction(connection, transaction, request, actor); }
        }
    }
}
