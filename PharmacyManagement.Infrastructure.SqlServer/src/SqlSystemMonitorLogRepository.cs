/*
 * Reads the newest entries of either the audit log or the inventory movement log from SQL Server
 * and returns a column list plus rows, with database nulls as null. The four public methods only
 * choose one of two fixed queries and pass the row limit to a shared synchronous Load or
 * asynchronous LoadAsync. Each load takes a new connection from the injected factory, binds @Take
 * to TOP, and disposes the connection afterwards. The asynchronous path reads values field by
 * field and turns a SqlException under cancellation into OperationCanceledException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlSystemMonitorLogRepository : IAsyncSystemMonitorLogRepository, ISystemMonitorLogRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        private const string AuditSql = @"
SELECT TOP (@Take)
       CreatedAt AS [Time],
       UserName AS [User],
       UserRole AS [Role],
       ActionName AS [Action],
       EntityName AS [Module],
       Details AS [Details]
FROM dbo.AuditLogTb
ORDER BY CreatedAt DESC, AuditId DESC";

        /// <summary>
        /// Direction comes from the sign of QuantityDelta. Known SourceType codes map to localized
        /// labels, and any other code passes through unchanged. Ordering is newest first, with
        /// MovementId as the tie-break.
        /// </summary>
        private const string MovementSql = @"
SELECT TOP (@Take)
       CreatedAt AS [Time],
       MedName AS [Medicine],
       CASE
           WHEN QuantityDelta > 0 THEN N'زيادة'
           WHEN QuantityDelta < 0 THEN N'نقص'
           ELSE N'بدون تغيير'
       END AS [Direction],
       QuantityDelta AS [Delta],
       QuantityBefore AS [Before],
       QuantityAfter AS [After],
       CASE SourceType
           WHEN N'SalesInvoice' THEN N'فاتورة بيع'
           WHEN N'PurchaseInvoice' THEN N'فاتورة شراء'
           WHEN N'OpeningStock' THEN N'مخزون أول المدة'
           WHEN N'StockAdjustment' THEN N'تسوية مخزون'
           WHEN N'StockReceipt' THEN N'توريد مخزني'
           WHEN N'StockIssue' THEN N'صرف مخزني'
           ELSE SourceType
       END AS [Source],
       SourceId AS [SourceId],
       UnitCost AS [UnitCost],
       UnitPrice AS [UnitPrice],
       CreatedBy AS [User],
       Notes AS [Notes]
FROM dbo.InventoryMovementsTb
ORDER BY CreatedAt DESC, MovementId DESC";

        public SqlSystemMonitorLogRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        public OperationalReportResult LoadAudit(int take)
        {
            return Load(AuditSql, take);
        }

        public OperationalReportResult LoadInventoryMovements(int take)
        {
            return Load(MovementSql, take);
        }

        public Task<OperationalReportResult> LoadAuditAsync(int take, CancellationToken cancellation)
        {
            return LoadAsync(AuditSql, take, cancellation);
        }

        public Task<OperationalReportResult> LoadInventoryMovementsAsync(int take, CancellationToken cancellation)
        {
            return LoadAsync(MovementSql, take, cancellation);
        }

        /// <summary>
        /// The connection stays closed here: SqlDataAdapter.Fill opens it for the fill and closes
        /// it again, and the using block then disposes it. No CommandTimeout is set, so the
        /// SqlCommand default applies.
        /// </summary>
        private OperationalReportResult Load(string sql, int take)
        {
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            using (var table = new DataTable())
            {
                command.CommandText = sql;
                command.Parameters.Add("@Take", SqlDbType.Int).Value = take;
                using (var adapter = new SqlDataAdapter(command))
                {
                    adapter.Fill(table);
                }

                return new OperationalReportResult(
                    table.Columns.Cast<DataColumn>().Select(column => new OperationalReportColumn(column.ColumnName, column.DataType)),
                    table.Rows.Cast<DataRow>().Select(row => row.ItemArray.Select(value => value == DBNull.Value ? null : value).ToArray()));
            }
        }

        /// <summary>
        /// A SqlException raised after cancellation surfaces as OperationCanceledException, with
        /// the original as the inner exception. Other SqlExceptions propagate as they are.
        /// </summary>
        private async Task<OperationalReportResult> LoadAsync(
            string sql,
            int take,
            CancellationToken cancellation)
        {
            try
            {
                return await LoadCoreAsync(sql, take, cancellation).ConfigureAwait(false);
            }
            catch (SqlException exception) when (cancellation.IsCancellationRequested)
            {
                throw new OperationCanceledException("System monitor SQL read cancelled.", exception, cancellation);
            }
        }

        private async Task<OperationalReportResult> LoadCoreAsync(
            string sql,
            int take,
            CancellationToken cancellation)
        {
            // An already cancelled token fails here, before a connection is opened.
            cancellation.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.Add("@Take", SqlDbType.Int).Value = take;
                await connection.OpenAsync(cancellation).ConfigureAwait(false);
                // SequentialAccess requires each row's columns to be read once, in ascending
                // index. The inner loop keeps that order and checks IsDBNullAsync before fetching
                // each value.
                using (var reader = await command.ExecuteReaderAsync(
                    CommandBehavior.SequentialAccess,
                    cancellation).ConfigureAwait(false))
                {
                    // Column names and types come from the reader's schema, so they are present
                    // even when no rows follow.
                    OperationalReportColumn[] columns = Enumerable.Range(0, reader.FieldCount)
                        .Select(index => new OperationalReportColumn(reader.GetName(index), reader.GetFieldType(index)))
                        .ToArray();

                    var rows = new System.Collections.Generic.List<object[]>();
                    while (await reader.ReadAsync(cancellation).ConfigureAwait(false))
                    {
                        object[] values = new object[reader.FieldCount];
                        for (int index = 0; index < values.Length; index++)
                            values[index] = await reader.IsDBNullAsync(index, cancellation).ConfigureAwait(false)
                                ? null
                                : await reader.GetFieldValueAsync<object>(
                                    index,
                                    cancellation).ConfigureAwait(false);
                        rows.Add(values);
                    }

                    // A cancel that arrives after the last ReadAsync still throws
                    // OperationCanceledException rather than returning the rows already read.
                    cancellation.ThrowIfCancellationRequested();
                    return new OperationalReportResult(columns, rows);
                }
            }
        }
    }
}
