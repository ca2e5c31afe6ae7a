// Synchronous writer of dbo.InventoryMovementsTb rows on the caller's connection and transaction;
// the blocking counterpart of PurchaseAsyncInventoryMovementWriter (telvitia/src/PurchaseAsyncWriteServices.cs).
using System;
using System.Data;
using System.Data.SqlClient;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Static helpers that run on a connection and transaction owned by the caller; none of them
    /// opens, commits or rolls back anything.
    /// </summary>
    public static class SqlInventoryMovementWriter
    {
        /// <summary>
        /// Reads the stock before a movement. Call it inside the same transaction as the later
        /// Record; without a transaction the UPDLOCK ends with the statement, and the recorded
        /// before value can go stale.
        /// </summary>
        public static int GetCurrentQuantity(SqlConnection connection, SqlTransaction transaction, string medicineName)
        {
            // UPDLOCK/ROWLOCK holds the medicine row until the transaction ends, so the before
            // value recorded with the movement cannot change under the caller.
            using (var command = new SqlCommand("SELECT MedQty FROM dbo.MedicineTb1 WITH (UPDLOCK, ROWLOCK) WHERE MedName = @MedName;", connection, transaction))
            {
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                object scalar = command.ExecuteScalar();
                // A missing medicine and a NULL quantity both fail; neither counts as zero stock.
                if (scalar == null || Convert.IsDBNull(scalar))
                    throw new InvalidOperationException("لم يتم العثور على الدواء أثناء فحص المخزون: " + medicineName);
                // Convert.ToInt32 accepts the column's numeric value, so a stock of 15 comes back
                // as 15.
                return Convert.ToInt32(scalar);
            }
        }

        /// <summary>CreatedAt is left to the column default.</summary>
        public static void Record(SqlConnection connection, SqlTransaction transaction, string medicineName,
            int quantityDelta, int quantityBefore, int quantityAfter, string sourceType, string sourceId,
            decimal? unitCost, decimal? unitPrice, string notes, string createdBy)
        {
            // Passing null leaves CreatedAt out of the INSERT entirely, so the column default
            // supplies it.
            Write(connection, transaction, medicineName, quantityDelta, quantityBefore, quantityAfter,
                sourceType, sourceId, unitCost, unitPrice, notes, createdBy, null);
        }

        /// <summary>The business date is stored as given; the caller passes UTC (InventoryMovementService.Record).</summary>
        public static void Record(SqlConnection connection, SqlTransaction transaction, string medicineName,
            int quantityDelta, int quantityBefore, int quantityAfter, string sourceType, string sourceId,
            decimal? unitCost, decimal? unitPrice, string notes, string createdBy, DateTime businessDateUtc)
        {
            // Both dated overloads feed the same path, and the given value lands in CreatedAt
            // unchanged.
            Write(connection, transaction, medicineName, quantityDelta, quantityBefore, quantityAfter,
                sourceType, sourceId, unitCost, unitPrice, notes, createdBy, businessDateUtc);
        }

        /// <summary>The time read from the database is stored as given, with no UTC conversion.</summary>
        public static void RecordAtDatabaseTime(SqlConnection connection, SqlTransaction transaction, string medicineName,
            int quantityDelta, int quantityBefore, int quantityAfter, string sourceType, string sourceId,
            decimal? unitCost, decimal? unitPrice, string notes, string createdBy, DateTime databaseTime)
        {
            // This is the same write as the UTC overload; the two differ only in the time base the
            // caller passes.
            Write(connection, transaction, medicineName, quantityDelta, quantityBefore, quantityAfter,
                sourceType, sourceId, unitCost, unitPrice, notes, createdBy, databaseTime);
        }

        private static void Write(SqlConnection connection, SqlTransaction transaction, string medicineName,
            int quantityDelta, int quantityBefore, int quantityAfter, string sourceType, string sourceId,
            decimal? unitCost, decimal? unitPrice, string notes, string createdBy, DateTime? createdAt)
        {
            string sql = "INSERT INTO dbo.InventoryMovementsTb (MedName, QuantityDelta, QuantityBefore, QuantityAfter, SourceType, SourceId, UnitCost, UnitPrice, Notes, CreatedBy"
                + (createdAt.HasValue ? ", CreatedAt" : "")
                + ") VALUES (@MedName, @QuantityDelta, @QuantityBefore, @QuantityAfter, @SourceType, @SourceId, @UnitCost, @UnitPrice, @Notes, @CreatedBy"
                + (createdAt.HasValue ? ", @CreatedAt" : "") + ");";
            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                command.Parameters.Add("@QuantityDelta", SqlDbType.Int).Value = quantityDelta;
                command.Parameters.Add("@QuantityBefore", SqlDbType.Int).Value = quantityBefore;
                command.Parameters.Add("@QuantityAfter", SqlDbType.Int).Value = quantityAfter;
                command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = sourceType;
                // A null, empty or whitespace source id is stored as NULL rather than as blank
                // text; notes follow the same rule.
                command.Parameters.Add("@SourceId", SqlDbType.NVarChar, 50).Value = string.IsNullOrWhiteSpace(sourceId) ? (object)DBNull.Value : sourceId;
                // Both money parameters are typed decimal(18,2), and a null cost or price is
                // written as NULL.
                var cost = command.Parameters.Add("@UnitCost", SqlDbType.Decimal); cost.Precision = 18; cost.Scale = 2;
                cost.Value = unitCost.HasValue ? (object)unitCost.Value : DBNull.Value;
                var price = command.Parameters.Add("@UnitPrice", SqlDbType.Decimal); price.Precision = 18; price.Scale = 2;
                price.Value = unitPrice.HasValue ? (object)unitPrice.Value : DBNull.Value;
                command.Parameters.Add("@Notes", SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes;
                // A blank author is stored as "System", as the purchase writer does.
                command.Parameters.Add("@CreatedBy", SqlDbType.NVarChar, 200).Value = string.IsNullOrWhiteSpace(createdBy) ? "System" : createdBy;
                // DateTime2 keeps the full DateTime precision. The Kind of the value is not
                // stored, which is why the overloads state which time base to pass.
                if (createdAt.HasValue) command.Parameters.Add("@CreatedAt", SqlDbType.DateTime2).Value = createdAt.Value;
                // The insert runs inside the caller's transaction, so the row disappears if the
                // caller rolls back.
                command.ExecuteNonQuery();
            }
        }
    }
}
