/*
 * Wraps the accounting report service and the lookup service so that each load runs only while a
 * caller-supplied context check holds. It also turns a DataTable back into a report result for
 * summaries. The session copies the actor's name and role when it is built and passes that copy to
 * every call, so later edits to the caller's actor object do not reach the services. Each load
 * checks the context before dispatch and again after the awaited call, so a result that finishes
 * after the context changed is thrown away with an InvalidOperationException.
 */
namespace telvitia;

using System;
using System.Collections.Generic;
using System.Data;

using PharmacyManagement.Application;

internal static class AccountingReportsPresentation
{
    internal static System.Data.DataTable ToTable(OperationalReportResult result)
    {
        return OperationalReportCatalog.ToDataTable(result);
    }

    /// <summary>
    /// Rebuilds a column list from each DataColumn's name and type and takes each row's ItemArray
    /// as its values, so the summary sees the same shape that ToTable produced.
    /// </summary>
    internal static AccountingReportSummary Summarize(System.Data.DataTable table)
    {
        var columns = new List<OperationalReportColumn>();
        foreach (System.Data.DataColumn column in table.Columns)
        {
            columns.Add(new OperationalReportColumn(column.ColumnName, column.DataType));
        }
        var rows = new List<object[]>();
        foreach (System.Data.DataRow row in table.Rows) rows.Add(row.ItemArray);
        return AccountingReportSummary.Calculate(new OperationalReportResult(columns, rows));
    }
}

internal sealed class AccountingReportsReadSession
{
    readonly AccountingReportsReadService reports;
    readonly IAccountingLookupReadService lookups;
    readonly OperationActor actor;
    /// <summary>
    /// Called on every check rather than once, so IsCurrent reflects context changes made after
    /// construction.
    /// </summary>
    readonly Func<bool> current;

    internal AccountingReportsReadSession(
        AccountingReportsReadService reports,
        IAccountingLookupReadService lookups,
        OperationActor actor,
        Func<bool> current)
    {
        this.reports = reports ?? throw new ArgumentNullException(nameof(reports));
        this.lookups = lookups ?? throw new ArgumentNullException(nameof(lookups));
        // Copies only name and role into a new actor; a null actor gives an actor with null name
        // and role instead of throwing.
        this.actor = new OperationActor { UserName = actor?.UserName, UserRole = actor?.UserRole };
        this.current = current ?? throw new ArgumentNullException(nameof(current));
    }

    internal bool IsCurrent => current();

    internal void EnsureContext()
    {
        if (!IsCurrent)
        {
            throw new System.InvalidOperationException(
                "تغير المستخدم أو اتصال قاعدة البيانات؛ أعد تحميل التقرير المحاسبي.");
        }
    }

    internal async System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(
        AccountingReportReadRequest request,
        System.Threading.CancellationToken cancellation)
    {
        EnsureContext();
        var result = await reports.LoadAsync(request, actor, cancellation).ConfigureAwait(false);
        // Runs before the second context check, so a cancelled load surfaces as
        // OperationCanceledException even when the context also changed.
        cancellation.ThrowIfCancellationRequested();
        EnsureContext();
        return result;
    }

    internal async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<CostCenterLookupRow>> LoadCostCentersAsync(
        System.Threading.CancellationToken cancellation)
    {
        // The post-await cancellation and context checks below apply to lookups the same way they
        // apply to report loads.
        EnsureContext();
        var result = await lookups.LoadCostCentersAsync(actor, cancellation)
            .ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        EnsureContext();
        return result;
    }
}
