/*
 * Counts rows in a QA database to show whether the data needed for manual acceptance is present.
 * Inspect rejects any database name that does not end in _qa before it connects. It then runs one
 * SELECT of seven scalar subqueries and maps each column by position into the result, whose
 * HasRequiredData needs employees, suppliers and stocked medicines.
 */
using System;
using System.Data.SqlClient;

namespace telvitia
{
    /// <summary>
    /// نتيجة read-only لفحص البيانات اللازمة لقبول اليوم الأول في قاعدة QA.
    /// لا يجوز استخدامها كبديل عن تنفيذ السيناريوهات اليدوية الإلزامية.
    /// </summary>
    internal sealed class QaManualAcceptanceReadinessResult
    {
        internal long EmployeeCount { get; set; }
        internal long SupplierCount { get; set; }
        internal long StockedMedicineCount { get; set; }
        internal long BarcodeMedicineCount { get; set; }
        internal long LowStockMedicineCount { get; set; }
        internal long InventoryMovementCount { get; set; }
        internal long AuditEventCount { get; set; }

        /// <summary>
        /// Only these three counts decide readiness; the other four counts are informational. For
        /// example, 3 employees, 0 suppliers and 5 stocked medicines gives false.
        /// </summary>
        internal bool HasRequiredData =>
            EmployeeCount > 0 &&
            SupplierCount > 0 &&
            StockedMedicineCount > 0;
    }

    /// <summary>
    /// فاحص جاهزية بيانات QA الإدارية. يعمل حصرياً على قواعد _qa ولا يكتب أي بيانات تشغيلية.
    /// </summary>
    internal static class QaManualAcceptanceReadiness
    {
        internal static QaManualAcceptanceReadinessResult Inspect(
            string serverName,
            string databaseName)
        {
            // The name check runs before any connection is created, so a non-QA name throws
            // without contacting the server.
            EnsureQaDatabase(databaseName);

            using (var connection = new SqlConnection(
                Database.BuildSettingsConnectionString(serverName, databaseName, true)))
            using (var command = connection.CreateCommand())
            {
                // ISNULL turns a null quantity into 0, so those rows count as neither stocked nor
                // low stock. Barcodes that are null, empty or spaces-only are not counted. BETWEEN
                // is inclusive: a quantity of 10 is low stock, but 11 is not.
                command.CommandText = @"
SELECT
    (SELECT COUNT_BIG(*) FROM dbo.EmployeeTb1) AS EmployeeCount,
    (SELECT COUNT_BIG(*) FROM dbo.CompanyTb1) AS SupplierCount,
    (SELECT COUNT_BIG(*) FROM dbo.MedicineTb1 WHERE ISNULL(MedQty, 0) > 0) AS StockedMedicineCount,
    (SELECT COUNT_BIG(*) FROM dbo.MedicineTb1 WHERE NULLIF(LTRIM(RTRIM(ISNULL(Barcode, N''))), N'') IS NOT NULL) AS BarcodeMedicineCount,
    -- يجب أن يطابق حد التنبيه الافتراضي في InventoryService وDatabase.GetOperationalAlerts.
    (SELECT COUNT_BIG(*) FROM dbo.MedicineTb1 WHERE ISNULL(MedQty, 0) BETWEEN 1 AND 10) AS LowStockMedicineCount,
    (SELECT COUNT_BIG(*) FROM dbo.InventoryMovementsTb) AS InventoryMovementCount,
    (SELECT COUNT_BIG(*) FROM dbo.AuditLogTb) AS AuditEventCount;";

                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException("فحص جاهزية QA لم يُرجع صفاً واحداً متوقعاً.");
                    }

                    // Ordinals 0 to 6 must follow the SELECT column order. COUNT_BIG returns
                    // bigint, which matches GetInt64.
                    return new QaManualAcceptanceReadinessResult
                    {
                        EmployeeCount = reader.GetInt64(0),
                        SupplierCount = reader.GetInt64(1),
                        StockedMedicineCount = reader.GetInt64(2),
                        BarcodeMedicineCount = reader.GetInt64(3),
                        LowStockMedicineCount = reader.GetInt64(4),
                        InventoryMovementCount = reader.GetInt64(5),
                        AuditEventCount = reader.GetInt64(6)
                    };
                }
            }
        }

        private static void EnsureQaDatabase(string databaseName)
        {
            // The name is trimmed and compared ignoring case: "Pharmacy_QA " passes, while
            // "qa_main" and null both throw.
            if (string.IsNullOrWhiteSpace(databaseName) || !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new System.UnauthorizedAccessException("فحص جاهزية القبول اليدوي مسموح فقط لقاعدة ينتهي اسمها بـ _qa.");
            }
        }
    }
}
