/*
 * Reads current stock through the application service and turns the result into a DataTable for
 * the grid. InventoryStockReadSession holds the service, the acting user and a predicate that says
 * whether the user and connection still match. Its LoadAsync checks cancellation and that
 * predicate both before and after the service call. ToTable copies the result's columns and rows
 * as they are.
 */
using System.Collections.Generic;
using System.Data;
using PharmacyManagement.Application;

namespace telvitia
{
    internal sealed class InventoryStockReadSession
    {
        private readonly IInventoryStockReadService service;
        private readonly OperationActor actor;
        private readonly System.Func<bool> contextMatches;
        internal InventoryStockReadSession(
            IInventoryStockReadService service,
            OperationActor actor,
            System.Func<bool> contextMatches)
        {
            this.service = service ?? throw new System.ArgumentNullException(nameof(service));
            this.actor = actor ?? throw new System.ArgumentNullException(nameof(actor));
            this.contextMatches = contextMatches
                ?? throw new System.ArgumentNullException(nameof(contextMatches));
        }

        /// <summary>
        /// Throws rather than returning false, so a caller's read stops at the first context
        /// mismatch.
        /// </summary>
        internal void EnsureContext()
        {
            if (!contextMatches())
                throw new System.InvalidOperationException("تغير المستخدم أو اتصال قاعدة البيانات؛ أعد فتح كشف المخزون.");
        }

        internal async System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(
            InventoryStockReadRequest request,
            System.Threading.CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            // Each call hands the service a new actor built from the stored name and role.
            // ConfigureAwait(false) lets the rest of this method run off the UI thread; the form
            // awaits without it, so the form resumes on its own thread.
            var result = await service.LoadAsync(
                request,
                new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole },
                cancellation).ConfigureAwait(false);
            // Checking again after the wait drops a result that arrived after cancellation or
            // after the user or connection changed.
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            return result;
        }
    }

    internal static class InventoryStockPresentation
    {
        internal static DataTable ToTable(OperationalReportResult result)
        {
            if (result == null) throw new System.ArgumentNullException(nameof(result));
            var table = new DataTable();
            foreach (var column in result.Columns)
                table.Columns.Add(new DataColumn(column.Name, column.DataType) { AllowDBNull = true });
            foreach (IReadOnlyList<object?> row in result.Rows)
            {
                var values = new object[row.Count];
                // Null cells become DBNull.Value, which DataTable uses for missing data; values
                // land in columns by position.
                for (var index = 0; index < row.Count; index++) values[index] = row[index] ?? System.DBNull.Value;
                table.Rows.Add(values);
            }
            return table;
        }
    }
}
