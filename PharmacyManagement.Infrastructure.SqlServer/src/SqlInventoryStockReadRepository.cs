/*
 * Reads pharmacy stock for an operational report from SQL Server and returns it as column
 * descriptors plus rows of raw values. The request's mode picks between two queries. One is a
 * per-medicine query over MedicineTb1. The other is a per-lot query joining InventoryLotsTb to
 * MedicineTb1. In CommercialLots mode the lot query is also passed through
 * SqlUnitLotValuation.Build, which prepends integrity guards and may substitute stored lot costs.
 * Both queries share the @Search and @IncludeZero parameters, and the report headers are the SQL
 * column aliases.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlInventoryStockReadRepository : IInventoryStockReadRepository
    {
        /// <summary>
        /// Called once per load, and each connection it returns is disposed when LoadAsync ends, so
        /// it has to hand out a new connection on every call.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;
        public SqlInventoryStockReadRepository(Func<SqlConnection> connectionFactory)
        {
            if (connectionFactory == null) throw new ArgumentNullException(nameof(connectionFactory));
            this.connectionFactory = connectionFactory;
        }

        public async Task<OperationalReportResult> LoadAsync(InventoryStockReadRequest request, CancellationToken cancellation)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            cancellation.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandTimeout = 30;
                if (request.Mode == InventoryStockReadMode.Basic)
                {
                    // The status CASE is evaluated top-down and the first match wins: out of stock
                    // (qty <= 0), then expired, then expiring within 30 days, then low stock (qty
                    // <= 10), else normal. For example, qty 5 expiring in 10 days gets the
                    // expiring label, not low stock. An empty @Search matches every row. MedQty is
                    // cast to DECIMAL(18,2) before it is multiplied by the prices, so both value
                    // columns come out as decimals.
                    command.CommandText = "SELECT MedName AS [الصنف], ISNULL(NULLIF(Barcode, N''), N'-') AS [الباركود], CompName AS [الشركة], N'الرصيد الرئيسي' AS [الوحدة], MedQty AS [الكمية الحالية], Bprice AS [سعر التكلفة], Sprice AS [سعر البيع التقديري], CAST(CAST(MedQty AS DECIMAL(18, 2)) * Bprice AS DECIMAL(18, 2)) AS [قيمة التكلفة], CAST(CAST(MedQty AS DECIMAL(18, 2)) * Sprice AS DECIMAL(18, 2)) AS [قيمة البيع], ProdDate AS [تاريخ الإنتاج], ExpDate AS [تاريخ الانتهاء], CASE WHEN MedQty <= 0 THEN N'نفد الرصيد' WHEN ExpDate < CAST(GETDATE() AS DATE) THEN N'منتهي' WHEN ExpDate <= DATEADD(DAY, 30, CAST(GETDATE() AS DATE)) THEN N'قريب الانتهاء' WHEN MedQty <= 10 THEN N'مخزون منخفض' ELSE N'طبيعي' END AS [الحالة] FROM dbo.MedicineTb1 WHERE (@IncludeZero = 1 OR MedQty > 0) AND (@Search = N'' OR MedName LIKE N'%' + @Search + N'%' OR ISNULL(Barcode, N'') LIKE N'%' + @Search + N'%' OR CompName LIKE N'%' + @Search + N'%') ORDER BY MedName;";
                }
                else
                {
                    using (var schema = connection.CreateCommand())
                    {
                        schema.CommandText = "SELECT OBJECT_ID(N'dbo.InventoryLotsTb', N'U')";
                        // The connection is opened here for the schema check and stays open for
                        // the main command, which is why the later open is conditional.
                        await connection.OpenAsync(cancellation).ConfigureAwait(false);
                        var exists = await schema.ExecuteScalarAsync(cancellation).ConfigureAwait(false);
                        // OBJECT_ID returns NULL when the lots table is absent, which arrives here
                        // as DBNull. In that case the lot report is refused rather than falling
                        // back to the basic query.
                        if (exists == null || exists == DBNull.Value) throw new InvalidOperationException("كشف التشغيلات يتطلب مخطط الدفعات التجاري.");
                    }
                    // Returns one row per lot. The dispensable quantity is the remaining quantity
                    // only for lots that are not recalled, still hold stock and are not past
                    // expiry; otherwise it is 0. Lot status uses the same first-match order as the
                    // basic query, with recall checked first. Lots join medicines by name. The
                    // cost-value expression and the FROM clause text are matched literally by
                    // SqlUnitLotValuation.Build.
                    command.CommandText = "SELECT l.MedName AS [الصنف], m.Barcode AS [الباركود], m.CompName AS [الشركة], l.BatchNumber AS [رقم التشغيلة], l.Gtin AS [GTIN], l.SupplierName AS [المورد], l.QuantityReceived AS [الكمية المستلمة], l.QuantityRemaining AS [الكمية الحالية], CASE WHEN l.IsRecalled = 0 AND l.QuantityRemaining > 0 AND l.ExpiryDate >= CAST(GETDATE() AS DATE) THEN l.QuantityRemaining ELSE CAST(0 AS DECIMAL(18,3)) END AS [الكمية القابلة للصرف], l.UnitCost AS [تكلفة الوحدة], m.Sprice AS [سعر البيع التقديري], CAST(l.QuantityRemaining * l.UnitCost AS DECIMAL(18,2)) AS [قيمة التكلفة], CAST(l.QuantityRemaining * m.Sprice AS DECIMAL(18,2)) AS [قيمة البيع], l.ProductionDate AS [تاريخ الإنتاج], l.ExpiryDate AS [تاريخ الانتهاء], CASE WHEN l.IsRecalled = 1 THEN N'مسحوبة' WHEN l.QuantityRemaining <= 0 THEN N'نفدت' WHEN l.ExpiryDate < CAST(GETDATE() AS DATE) THEN N'منتهية' WHEN l.ExpiryDate <= DATEADD(DAY, 30, CAST(GETDATE() AS DATE)) THEN N'قريبة الانتهاء' ELSE N'متاحة' END AS [حالة التشغيلة], l.LotId AS [معرف التشغيلة] FROM dbo.InventoryLotsTb l INNER JOIN dbo.MedicineTb1 m ON m.MedName = l.MedName WHERE (@IncludeZero = 1 OR l.QuantityRemaining > 0) AND (@Search = N'' OR l.MedName LIKE N'%' + @Search + N'%' OR ISNULL(m.Barcode, N'') LIKE N'%' + @Search + N'%' OR m.CompName LIKE N'%' + @Search + N'%' OR l.BatchNumber LIKE N'%' + @Search + N'%' OR ISNULL(l.Gtin, N'') LIKE N'%' + @Search + N'%' OR ISNULL(l.SupplierName, N'') LIKE N'%' + @Search + N'%') ORDER BY l.MedName, l.ExpiryDate, l.BatchNumber, l.LotId;";
                    if (request.Mode == InventoryStockReadMode.CommercialLots)
                    {
                        using (var metadata = connection.CreateCommand())
                        {
                            metadata.CommandText = "SELECT CASE WHEN OBJECT_ID(N'dbo.UnitLotCostTb',N'U') IS NULL THEN 0 ELSE 1 END";
                            // The CASE yields 1 or 0, so tracked is true only when UnitLotCostTb
                            // exists. Build uses it to choose which guards and cost source apply.
                            var tracked = Convert.ToInt32(await metadata.ExecuteScalarAsync(cancellation).ConfigureAwait(false)) == 1;
                            command.CommandText = SqlUnitLotValuation.Build(command.CommandText, tracked);
                        }
                    }
                }
                command.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = request.SearchText;
                command.Parameters.Add("@IncludeZero", SqlDbType.Bit).Value = request.IncludeZero;
                if (connection.State != ConnectionState.Open) await connection.OpenAsync(cancellation).ConfigureAwait(false);
                // SequentialAccess fits the loop below, which reads each row's columns once, in
                // order, through GetValues.
                using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellation).ConfigureAwait(false))
                {
                    var columns = new List<OperationalReportColumn>();
                    // Column names and CLR types come from the reader, so the SQL aliases become
                    // the report's headers.
                    for (var index = 0; index < reader.FieldCount; index++) columns.Add(new OperationalReportColumn(reader.GetName(index), reader.GetFieldType(index)));
                    var rows = new List<object[]>();
                    while (await reader.ReadAsync(cancellation).ConfigureAwait(false))
                    {
                        var values = new object[reader.FieldCount]; reader.GetValues(values);
                        // Database nulls are turned into plain null, so consumers of the rows
                        // never see DBNull.
                        for (var index = 0; index < values.Length; index++) if (values[index] == DBNull.Value) values[index] = null;
                        rows.Add(values);
                    }
                    return new OperationalReportResult(columns, rows);
                }
            }
        }
    }
    public static class SqlUnitLotValuation {
        /// <summary>
        /// Returns the lot query prefixed with guard statements that THROW error 51000, which ends
        /// the batch before the report query runs.
        /// </summary>
        public static string Build(string original, bool tracked) {
            // When tracked, the guard fails if any lot whose purchase detail sets
            // UnitSnapshotRequired has no UnitLotCostTb row. When not tracked, it fails if any
            // such lot exists at all, since there is no table to hold its cost.
            var missing = tracked ? "IF EXISTS(SELECT 1 FROM dbo.InventoryLotsTb l JOIN dbo.PurchaseDetailsTb p ON p.DetailId=l.PurchaseDetailId LEFT JOIN dbo.UnitLotCostTb c ON c.LotId=l.LotId WHERE p.UnitSnapshotRequired=1 AND c.LotId IS NULL) THROW 51000,N'سجل تكلفة تشغيلة الوحدة مفقود؛ أوقف الكشف.',1;" : "IF EXISTS(SELECT 1 FROM dbo.InventoryLotsTb l JOIN dbo.PurchaseDetailsTb p ON p.DetailId=l.PurchaseDetailId WHERE p.UnitSnapshotRequired=1) THROW 51000,N'جدول تكلفة وحدات التشغيلات مفقود؛ أوقف الكشف.',1;";
            // The guard runs only when the UnitSnapshotRequired column exists. Single quotes are
            // doubled so the statement can sit inside an N'' literal. Running it through EXEC
            // keeps the column reference out of the outer batch, so that batch can still compile
            // when the column is absent.
            var present = "IF COL_LENGTH(N'dbo.PurchaseDetailsTb',N'UnitSnapshotRequired') IS NOT NULL EXEC(N'"+missing.Replace("'","''")+"');";
            // Without UnitLotCostTb, the query keeps its computed cost value and gets no cost
            // join.
            if (!tracked) return present+original;
            // Stops the report when any lot's stored cost quantity differs from its remaining
            // stock, because the stored cost would then not describe the current stock.
            var mismatch = "IF EXISTS(SELECT 1 FROM dbo.InventoryLotsTb l JOIN dbo.UnitLotCostTb c ON c.LotId=l.LotId WHERE c.RemainingQuantity<>l.QuantityRemaining)\r\nTHROW 51000,N'كمية تكلفة التشغيلة لا تطابق المخزون؛ أوقف كشف القيمة.',1;";
            // Replace binds before concatenation, so only the original query is rewritten and the
            // guards' own FROM clauses stay untouched. Lots with a cost row report its
            // RemainingCost, and others fall back to quantity times unit cost. Both search strings
            // must match the lot query text exactly, or that substitution does not happen.
            return present+mismatch+original.Replace("CAST(l.QuantityRemaining * l.UnitCost AS DECIMAL(18,2)) AS [قيمة التكلفة]","COALESCE(c.RemainingCost,CAST(l.QuantityRemaining * l.UnitCost AS DECIMAL(18,2))) AS [قيمة التكلفة]").Replace("FROM dbo.InventoryLotsTb l","FROM dbo.InventoryLotsTb l LEFT JOIN dbo.UnitLotCostTb c ON c.LotId=l.LotId");
        }
    }
}
