/*
 * Builds two inventory reports over a date window, per-medicine movement totals and an approximate
 * turnover rating, and returns both as generic column and row sets. Each public method checks its
 * request and supplies SQL plus a callback that adds parameters. The shared executor then creates
 * the command, applies the callback, opens the connection and copies every row, replacing DBNull
 * with null. The date parameters are cut to whole days, so each window runs from the start of
 * FromDate to the end of ToDate.
 */
using System; using System.Collections.Generic; using System.Data; using System.Data.SqlClient; using System.Threading; using System.Threading.Tasks; using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlInventoryOperationalReportRepository : IInventoryOperationalReportRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        public SqlInventoryOperationalReportRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }
        /// <summary>
        /// The date conditions sit in the LEFT JOIN's ON clause instead of WHERE, so medicines with
        /// no movements in the window still appear. Their totals come out as 0 through ISNULL, and
        /// COUNT on MovementId gives 0.
        /// </summary>
        public Task<OperationalReportResult> LoadMovementSummaryAsync(InventoryMovementSummaryRequest request, CancellationToken cancellation)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            return ExecuteAsync(@"
SELECT m.MedName AS [الصنف],
       m.CompName AS [الشركة],
       m.MedQty AS [الرصيد الحالي],
       ISNULL(SUM(CASE WHEN mv.QuantityDelta > 0 THEN mv.QuantityDelta ELSE 0 END), 0) AS [إجمالي الوارد],
       ISNULL(SUM(CASE WHEN mv.QuantityDelta < 0 THEN ABS(mv.QuantityDelta) ELSE 0 END), 0) AS [إجمالي الصادر],
       ISNULL(SUM(mv.QuantityDelta), 0) AS [صافي الحركة],
       COUNT(mv.MovementId) AS [عدد الحركات],
       MAX(mv.CreatedAt) AS [آخر حركة]
FROM dbo.MedicineTb1 m
LEFT JOIN dbo.InventoryMovementsTb mv
    ON mv.MedName = m.MedName
   AND mv.CreatedAt >= @FromDate
   AND mv.CreatedAt < DATEADD(DAY, 1, @ToDate)
WHERE (@Search = N'' OR m.MedName LIKE N'%' + @Search + N'%' OR m.CompName LIKE N'%' + @Search + N'%' OR ISNULL(m.Barcode, N'') LIKE N'%' + @Search + N'%')
GROUP BY m.MedName, m.CompName, m.MedQty
ORDER BY m.MedName;", cancellation, command =>
            {
                // An empty search text matches every medicine. Otherwise it is matched as a
                // substring of the name, the company or the barcode, with a missing barcode
                // treated as empty.
                command.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = request.SearchText;
                AddDateParameters(command, request.FromDate, request.ToDate);
            });
        }
        /// <summary>
        /// Turnover is issued ÷ ((current + issued) / 2). Example: current 30 and issued 10 give 10
        /// ÷ 20 = 0.50, and a non-positive sum gives 0. The classification takes the first
        /// condition that matches: stock above 0 with no issue in the window, or a last issue older
        /// than IdleDays before now; then a quantity of 10 or less; then any issue in the window;
        /// otherwise the last label.
        /// </summary>
        public Task<OperationalReportResult> LoadTurnoverAsync(InventoryTurnoverRequest request, CancellationToken cancellation)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            return ExecuteAsync(@"
WITH MovementWindow AS
(
    SELECT MedName,
           SUM(CASE WHEN QuantityDelta > 0 THEN QuantityDelta ELSE 0 END) AS ReceivedQty,
           SUM(CASE WHEN QuantityDelta < 0 THEN ABS(QuantityDelta) ELSE 0 END) AS IssuedQty,
           MAX(CASE WHEN QuantityDelta < 0 THEN CreatedAt ELSE NULL END) AS LastIssueAt,
           MAX(CreatedAt) AS LastMovementAt
    FROM dbo.InventoryMovementsTb
    WHERE CreatedAt >= @FromDate
      AND CreatedAt < DATEADD(DAY, 1, @ToDate)
    GROUP BY MedName
)
SELECT m.MedName AS [الصنف],
       m.CompName AS [الشركة],
       m.MedQty AS [الرصيد الحالي],
       ISNULL(w.ReceivedQty, 0) AS [الوارد خلال الفترة],
       ISNULL(w.IssuedQty, 0) AS [الصادر خلال الفترة],
       ISNULL(w.ReceivedQty, 0) - ISNULL(w.IssuedQty, 0) AS [صافي الحركة],
       CAST(CASE WHEN (m.MedQty + ISNULL(w.IssuedQty, 0)) <= 0 THEN 0
                 ELSE ISNULL(w.IssuedQty, 0) * 1.0 / NULLIF((m.MedQty + ISNULL(w.IssuedQty, 0)) / 2.0, 0)
            END AS DECIMAL(18, 2)) AS [معدل الدوران التقريبي],
       w.LastIssueAt AS [آخر صرف],
       w.LastMovementAt AS [آخر حركة],
       CASE WHEN m.MedQty > 0 AND (w.LastIssueAt IS NULL OR w.LastIssueAt < DATEADD(DAY, -@IdleDays, GETDATE())) THEN N'راكد'
            WHEN m.MedQty <= 10 THEN N'منخفض'
            WHEN ISNULL(w.IssuedQty, 0) > 0 THEN N'نشط'
            ELSE N'بدون حركة' END AS [التصنيف]
FROM dbo.MedicineTb1 m
LEFT JOIN MovementWindow w ON w.MedName = m.MedName
ORDER BY [التصنيف], m.MedName;", cancellation, command =>
            {
                // LastIssueAt comes only from movements inside the date window, so an issue before
                // FromDate counts as no issue for the idle rule.
                command.Parameters.Add("@IdleDays", SqlDbType.Int).Value = request.IdleDays;
                AddDateParameters(command, request.FromDate, request.ToDate);
            });
        }
        /// <summary>
        /// The callback runs before the connection opens, so it should only add parameters. Columns
        /// are read from the reader's schema, which makes the result shape follow each query's
        /// SELECT list.
        /// </summary>
        private async Task<OperationalReportResult> ExecuteAsync(string sql, CancellationToken cancellation, Action<SqlCommand> configure)
        {
            cancellation.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandTimeout = 30; command.CommandText = sql; configure(command);
                await connection.OpenAsync(cancellation).ConfigureAwait(false);
                using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellation).ConfigureAwait(false))
                {
                    var columns = new List<OperationalReportColumn>();
                    for (int index = 0; index < reader.FieldCount; index++) columns.Add(new OperationalReportColumn(reader.GetName(index), reader.GetFieldType(index)));
                    var rows = new List<object[]>();
                    while (await reader.ReadAsync(cancellation).ConfigureAwait(false))
                    {
                        // GetValues reads the columns in order, which SequentialAccess requires.
                        // DBNull is then replaced with null in place.
                        var values = new object[reader.FieldCount]; reader.GetValues(values);
                        for (int index = 0; index < values.Length; index++) if (Equals(values[index], DBNull.Value)) values[index] = null;
                        rows.Add(values);
                    }
                    return new OperationalReportResult(columns, rows);
                }
            }
        }
        /// <summary>
        /// Taking .Date drops any time of day, and the SQL's DATEADD makes the end of the window
        /// exclusive at midnight after ToDate.
        /// </summary>
        private static void AddDateParameters(SqlCommand command, DateTime fromDate, DateTime toDate)
        {
            command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = fromDate.Date;
            command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = toDate.Date;
        }
    }
}
