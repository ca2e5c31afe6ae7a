/*
 * Finds stock records whose movement history does not agree with the stock quantity stored on each
 * medicine. Each call first checks whether the lot table exists and then builds the SQL: the
 * movement checks always, plus a lot comparison appended with UNION ALL when the table is present,
 * followed by one ORDER BY. The result rows are turned into column descriptors and value arrays,
 * with DBNull replaced by null. The static Load can run inside a transaction the caller already
 * holds. The instance methods open a new connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlInventoryIntegrityReadRepository : IInventoryIntegrityReadRepository, IAsyncInventoryIntegrityReadRepository
    {
        /// <summary>
        /// Within each medicine, LAG returns the QuantityAfter of the movement before, ordered by
        /// MovementId, and a rank of 1 marks the newest movement. A row is returned when the newest
        /// QuantityAfter differs from the current quantity, or when a movement's QuantityBefore
        /// does not match the previous QuantityAfter. Example: movements 0→5 then 6→9 break the
        /// chain at the second one. When a row meets both conditions, the CASE reports the first
        /// one.
        /// </summary>
        private const string IntegritySql = @"
WITH OrderedMovements AS
(
    SELECT
        m.MedName,
        m.CompName,
        m.MedQty AS CurrentQuantity,
        mv.MovementId,
        mv.CreatedAt,
        mv.SourceType,
        mv.SourceId,
        mv.QuantityBefore,
        mv.QuantityAfter,
        LAG(mv.QuantityAfter) OVER (PARTITION BY mv.MedName ORDER BY mv.MovementId) AS PreviousQuantityAfter,
        ROW_NUMBER() OVER (PARTITION BY mv.MedName ORDER BY mv.MovementId DESC) AS LatestMovementRank
    FROM dbo.MedicineTb1 m
    INNER JOIN dbo.InventoryMovementsTb mv ON mv.MedName = m.MedName
)
SELECT
    MedName AS [الصنف],
    CompName AS [الشركة],
    MovementId AS [رقم الحركة],
    CreatedAt AS [تاريخ الحركة],
    SourceType AS [المصدر],
    ISNULL(SourceId, N'') AS [رقم المرجع],
    QuantityBefore AS [الرصيد قبل],
    QuantityAfter AS [الرصيد بعد],
    CurrentQuantity AS [الرصيد الحالي],
    CASE
        WHEN LatestMovementRank = 1 AND QuantityAfter <> CurrentQuantity THEN N'الرصيد الحالي لا يطابق آخر حركة'
        WHEN PreviousQuantityAfter IS NOT NULL AND PreviousQuantityAfter <> QuantityBefore THEN N'تسلسل الحركات غير متصل'
        ELSE N''
    END AS [الحالة]
FROM OrderedMovements
WHERE (LatestMovementRank = 1 AND QuantityAfter <> CurrentQuantity)
   OR (PreviousQuantityAfter IS NOT NULL AND PreviousQuantityAfter <> QuantityBefore)";
        /// <summary>
        /// The UNION ALL branch must list ten columns in the same order as the movement SELECT. It
        /// leaves the movement id and date NULL and compares the medicine quantity, converted to
        /// DECIMAL(18,3), with the sum of the remaining lot quantities.
        /// </summary>
        private const string LotReconciliationSql = @"
UNION ALL
SELECT
    m.MedName,
    m.CompName,
    NULL,
    NULL,
    N'مطابقة الدفعات',
    N'',
    lots.LotQuantity,
    CONVERT(DECIMAL(18,3), m.MedQty),
    CONVERT(DECIMAL(18,3), m.MedQty),
    N'الرصيد المجمع لا يطابق مجموع الدفعات'
FROM dbo.MedicineTb1 m
INNER JOIN (SELECT MedName, SUM(QuantityRemaining) AS LotQuantity
            FROM dbo.InventoryLotsTb GROUP BY MedName) lots ON lots.MedName = m.MedName
WHERE CONVERT(DECIMAL(18,3), m.MedQty) <> lots.LotQuantity";
        /// <summary>
        /// In a descending sort SQL Server puts NULLs last, so the lot-comparison rows, which have
        /// no movement id, come after every movement row.
        /// </summary>
        private const string IntegrityOrderBySql = " ORDER BY [رقم الحركة] DESC;";

        private readonly Func<SqlConnection> connectionFactory;

        /// <summary>
        /// The order of the parts matters: the ORDER BY has to come after the optional UNION ALL
        /// branch, so it applies to the whole combined result.
        /// </summary>
        internal static string ComposeIntegritySql(bool includeLotReconciliation)
        { return IntegritySql + (includeLotReconciliation ? LotReconciliationSql : string.Empty) + IntegrityOrderBySql; }
        /// <summary>
        /// OBJECT_ID with type U returns NULL unless a user table with that name exists. The check
        /// runs on the caller's transaction so it works inside an open transaction.
        /// </summary>
        private static bool LotReconciliationAvailable(SqlConnection connection, SqlTransaction transaction)
        { using (var availability = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.InventoryLotsTb', N'U') IS NULL THEN 0 ELSE 1 END", connection, transaction)) return Convert.ToInt32(availability.ExecuteScalar()) == 1; }

        public SqlInventoryIntegrityReadRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        public OperationalReportResult Load()
        {
            using (var connection = connectionFactory())
            {
                connection.Open();
                return Load(connection, null);
            }
        }

        public async Task<OperationalReportResult> LoadAsync(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                await connection.OpenAsync(cancellation).ConfigureAwait(false);
                // The table check runs synchronously on the connection that has just opened,
                // before the main command is built.
                bool includeLotReconciliation = LotReconciliationAvailable(connection, null);
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = ComposeIntegritySql(includeLotReconciliation);
                    // SequentialAccess requires columns to be read in increasing order. Each
                    // column is checked with IsDBNullAsync and then read once with GetValue, which
                    // keeps that order.
                    using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellation).ConfigureAwait(false))
                    {
                        var columns = new List<OperationalReportColumn>();
                        for (int i = 0; i < reader.FieldCount; i++)
                            columns.Add(new OperationalReportColumn(reader.GetName(i), reader.GetFieldType(i)));
                        var rows = new List<object[]>();
                        while (await reader.ReadAsync(cancellation).ConfigureAwait(false))
                        {
                            var values = new object[reader.FieldCount];
                            for (int i = 0; i < values.Length; i++)
                                values[i] = await reader.IsDBNullAsync(i, cancellation).ConfigureAwait(false)
                                    ? null : reader.GetValue(i);
                            rows.Add(values);
                        }
                        return new OperationalReportResult(columns, rows);
                    }
                }
            }
        }

        /// <summary>
        /// The connection must already be open, because the table check and the adapter run on it
        /// directly. A null transaction runs outside any transaction.
        /// </summary>
        public static OperationalReportResult Load(SqlConnection connection, SqlTransaction transaction)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            bool includeLotReconciliation = LotReconciliationAvailable(connection, transaction);
            using (var command = connection.CreateCommand())
            using (var table = new DataTable())
            {
                command.Transaction = transaction;
                command.CommandText = ComposeIntegritySql(includeLotReconciliation);
                // Fill loads every row into the DataTable before the result is built.
                using (var adapter = new SqlDataAdapter(command)) adapter.Fill(table);
                return new OperationalReportResult(
                    table.Columns.Cast<DataColumn>().Select(column => new OperationalReportColumn(column.ColumnName, column.DataType)),
                    table.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(value => value == DBNull.Value ? null : value).ToArray()));
            }
        }
    }
}
