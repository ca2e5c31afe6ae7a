/*
 * Builds and runs the inventory alert report against SQL Server and returns column metadata plus
 * rows, with DBNull turned into null. Both Load and LoadAsync open a connection from the injected
 * factory. Each first asks the database whether the settings table marks Mode as FullCommercial,
 * and that flag picks the lot-level or medicine-level query text from BuildInventoryAlertsQuery.
 * The request's medicine names, low-stock threshold and expiry window are then bound as
 * parameters. Load fills a DataTable with a 10 second timeout, while LoadAsync streams a reader
 * with a 30 second timeout.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    // Read-only operational reporting repository.
    public sealed class SqlInventoryAlertRepository : IInventoryAlertRepository, IAsyncInventoryAlertRepository
    {
        /// <summary>
        /// Every load disposes the connection this factory returns, so each call needs its own
        /// connection instance.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;

        public SqlInventoryAlertRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        public OperationalReportResult Load(InventoryAlertRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            using (SqlConnection connection = connectionFactory())
            using (var command = connection.CreateCommand())
            using (var table = new DataTable())
            {
                command.CommandTimeout = 10;
                // The connection is opened here, not by the adapter, because the mode check on the
                // next line runs ExecuteScalar, which needs an open connection. The State test
                // allows the factory to return an already-open one.
                if (connection.State != ConnectionState.Open) connection.Open();
                command.CommandText = BuildInventoryAlertsQuery(IsFullCommercialModeRequested(connection));
                // A null AffectedMedicines binds SQL NULL, and the query then takes every
                // medicine. Names A and B become
                // <medicines><name>A</name><name>B</name></medicines>, with XElement escaping
                // markup characters. An empty list gives <medicines />, whose nodes() yields
                // nothing, so the report is empty rather than unfiltered.
                command.Parameters.Add("@AffectedMedicines", SqlDbType.Xml).Value =
                    request.AffectedMedicines == null
                        ? (object)DBNull.Value
                        : new XElement("medicines",
                            request.AffectedMedicines.Select(name => new XElement("name", name)))
                            .ToString(SaveOptions.DisableFormatting);
                command.Parameters.Add("@LowStockThreshold", SqlDbType.Int).Value = request.LowStockThreshold;
                command.Parameters.Add("@ExpiringWithinDays", SqlDbType.Int).Value = request.ExpiringWithinDays;

                using (var adapter = new SqlDataAdapter(command))
                {
                    // The connection is already open, so Fill leaves it open and loads every row
                    // of the single UNION result.
                    adapter.Fill(table);
                }

                // Columns keep the SQL alias names and CLR types, and DBNull cells become null for
                // callers.
                return new OperationalReportResult(
                    table.Columns.Cast<DataColumn>().Select(column => new OperationalReportColumn(column.ColumnName, column.DataType)),
                    table.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(value => value == DBNull.Value ? null : value).ToArray()));
            }
        }

        /// <summary>
        /// A SqlException raised while the token is cancelled reaches the caller as
        /// OperationCanceledException, carrying the original error and the token. A SqlException
        /// without cancellation propagates unchanged.
        /// </summary>
        public async Task<OperationalReportResult> LoadAsync(InventoryAlertRequest request, CancellationToken cancellation)
        {
            try
            {
                return await LoadCoreAsync(request, cancellation).ConfigureAwait(false);
            }
            catch (SqlException error) when (cancellation.IsCancellationRequested)
            {
                throw new OperationCanceledException("Inventory alert reading was cancelled.", error, cancellation);
            }
        }

        private async Task<OperationalReportResult> LoadCoreAsync(InventoryAlertRequest request, CancellationToken cancellation)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // An already cancelled token stops here, before any connection is created.
            cancellation.ThrowIfCancellationRequested();
            using (SqlConnection connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandTimeout = 30;
                await connection.OpenAsync(cancellation).ConfigureAwait(false);
                // This is the same mode query as IsFullCommercialModeRequested, run
                // asynchronously. OBJECT_ID is NULL when the settings table is absent, which gives
                // false and the medicine-level query.
                using (var mode = new SqlCommand(@"IF OBJECT_ID('dbo.CommercialOperationalSettingsTb', 'U') IS NULL SELECT CAST(0 AS BIT)
ELSE SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.CommercialOperationalSettingsTb WITH (UPDLOCK, HOLDLOCK) WHERE SettingKey = N'Mode' AND SettingValue = N'FullCommercial') THEN 1 ELSE 0 END AS BIT);", connection))
                    command.CommandText = BuildInventoryAlertsQuery(Convert.ToBoolean(await mode.ExecuteScalarAsync(cancellation).ConfigureAwait(false)));
                command.Parameters.Add("@AffectedMedicines", SqlDbType.Xml).Value =
                    request.AffectedMedicines == null
                        ? (object)DBNull.Value
                        : new XElement("medicines",
                            request.AffectedMedicines.Select(name => new XElement("name", name)))
                            .ToString(SaveOptions.DisableFormatting);
                command.Parameters.Add("@LowStockThreshold", SqlDbType.Int).Value = request.LowStockThreshold;
                command.Parameters.Add("@ExpiringWithinDays", SqlDbType.Int).Value = request.ExpiringWithinDays;
                // With SequentialAccess, columns must be read in ascending order. GetValues reads
                // left to right, which satisfies that rule.
                using (SqlDataReader reader = await command.ExecuteReaderAsync(
                    CommandBehavior.SequentialAccess,
                    cancellation).ConfigureAwait(false))
                {
                    var columns = new System.Collections.Generic.List<OperationalReportColumn>();
                    for (int index = 0; index < reader.FieldCount; index++)
                        columns.Add(new OperationalReportColumn(reader.GetName(index), reader.GetFieldType(index)));
                    var rows = new System.Collections.Generic.List<object[]>();
                    while (await reader.ReadAsync(cancellation).ConfigureAwait(false))
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        // DBNull is replaced with null, matching the synchronous path.
                        for (int index = 0; index < values.Length; index++)
                            if (values[index] == DBNull.Value) values[index] = null;
                        rows.Add(values);
                    }

                    return new OperationalReportResult(columns, rows);
                }
            }
        }

        /// <summary>
        /// Returns true only when the settings table exists and holds a row with SettingKey Mode
        /// and SettingValue FullCommercial. A missing table or row gives false. The connection must
        /// already be open.
        /// </summary>
        private static bool IsFullCommercialModeRequested(SqlConnection connection)
        {
            using (var command = new SqlCommand(@"
IF OBJECT_ID('dbo.CommercialOperationalSettingsTb', 'U') IS NULL SELECT CAST(0 AS BIT)
ELSE SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.CommercialOperationalSettingsTb WITH (UPDLOCK, HOLDLOCK) WHERE SettingKey = N'Mode' AND SettingValue = N'FullCommercial') THEN 1 ELSE 0 END AS BIT);", connection))
                return Convert.ToBoolean(command.ExecuteScalar());
        }

        /// <summary>
        /// When lotMode is true, ExpiryStock has one row per InventoryLotsTb lot with a remaining
        /// quantity above zero; it uses the lot's quantity and expiry and appends batch text to the
        /// details. When false, it has one row per filtered medicine with an empty suffix.
        /// </summary>
        private static string BuildInventoryAlertsQuery(bool lotMode)
        {
            string expiryStock = lotMode
                ? @"
    SELECT m.MedName, l.QuantityRemaining AS MedQty, l.ExpiryDate AS ExpDate, m.CompName,
           N' التشغيلة: ' + l.BatchNumber AS BatchDetails
    FROM AlertMedicines m
    INNER JOIN dbo.InventoryLotsTb l ON l.MedName = m.MedName
    WHERE l.QuantityRemaining > 0"
                : @"
    SELECT MedName, MedQty, ExpDate, CompName, N'' AS BatchDetails
    FROM AlertMedicines";
            // Three UNION ALL branches report expired stock, near-expiry stock and low stock.
            // Expired means quantity above 0 and expiry before today. Near-expiry means expiry
            // from today through today plus @ExpiringWithinDays. Low stock means MedQty <=
            // @LowStockThreshold. With 30 days, an item expiring at today+30 is near expiry, and
            // one at today-1 is expired. Low stock reads AlertMedicines, so it stays per medicine
            // even in lot mode. A medicine can appear in several branches.
            return @"
WITH AlertMedicines AS
(
    SELECT MedName, MedQty, ExpDate, CompName
    FROM dbo.MedicineTb1
    WHERE @AffectedMedicines IS NULL OR MedName IN
    (
        SELECT n.value('.', 'nvarchar(4000)')
        FROM @AffectedMedicines.nodes('/medicines/name') AS selected(n)
    )
),
ExpiryStock AS
(" + expiryStock + @"
)
SELECT N'منتهي' AS [نوع التنبيه],
       MedName AS [الصنف],
       MedQty AS [الكمية],
       ExpDate AS [تاريخ الانتهاء],
       CompName AS [الشركة],
       N'الصنف منتهي الصلاحية ولا يجب صرفه.' + BatchDetails AS [التفاصيل]
FROM ExpiryStock
WHERE MedQty > 0 AND ExpDate < CAST(GETDATE() AS DATE)

UNION ALL

SELECT N'قريب الانتهاء' AS [نوع التنبيه],
       MedName AS [الصنف],
       MedQty AS [الكمية],
       ExpDate AS [تاريخ الانتهاء],
       CompName AS [الشركة],
       N'الصنف يقترب من تاريخ الانتهاء ضمن فترة التنبيه.' + BatchDetails AS [التفاصيل]
FROM ExpiryStock
WHERE MedQty > 0 AND ExpDate >= CAST(GETDATE() AS DATE)
  AND ExpDate <= DATEADD(DAY, @ExpiringWithinDays, CAST(GETDATE() AS DATE))

UNION ALL

SELECT N'مخزون منخفض' AS [نوع التنبيه],
       MedName AS [الصنف],
       MedQty AS [الكمية],
       ExpDate AS [تاريخ الانتهاء],
       CompName AS [الشركة],
       N'الكمية الحالية عند حد إعادة الطلب أو أقل منه.' AS [التفاصيل]
FROM AlertMedicines
WHERE MedQty <= @LowStockThreshold

ORDER BY [نوع التنبيه], [تاريخ الانتهاء], [الصنف];";
        }
    }
}
