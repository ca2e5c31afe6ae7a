/*
 * Loads a system-monitor snapshot of operational alerts, up to 100 recent audit entries and up to
 * 200 inventory movements. Before each read, and once more before returning, LoadAsync rechecks
 * access asynchronously, the caller's context predicate, the alert session's context and
 * cancellation, so a snapshot is not returned after the context changed mid-load. On any failure
 * the partly filled snapshot is disposed and the exception rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace telvitia
{
    internal sealed class SystemMonitorReadSession : ISystemMonitorReadSession
    {
        private readonly HomeOperationalAlertReadSession alerts;
        private readonly IAsyncSystemMonitorLogReadService logs;
        private readonly Func<bool> current;
        private readonly SystemMonitorAccessReadService access;

        internal SystemMonitorReadSession(
            HomeOperationalAlertReadSession alerts,
            IAsyncSystemMonitorLogReadService logs,
            Func<bool> current,
            SystemMonitorAccessReadService access)
        {
            this.alerts = alerts ?? throw new ArgumentNullException("alerts");
            this.logs = logs ?? throw new ArgumentNullException("logs");
            this.current = current ?? throw new ArgumentNullException("current");
            this.access = access ?? throw new ArgumentNullException("access");
        }
        public Task EnsureAccessAsync(CancellationToken cancellation)
        {
            return access.EnsureAccessAsync(cancellation);
        }
        /// <summary>
        /// Throws when the supplied predicate reports the context has changed, then applies the
        /// alert session's own context check.
        /// </summary>
        public void EnsureContext()
        {
            if (!current()) throw new UnauthorizedAccessException("System monitor context changed.");
            alerts.EnsureContext();
        }
        public async Task<SystemMonitorReadService.Snapshot> LoadAsync(
            CancellationToken cancellation)
        {
            SystemMonitorReadService.Snapshot data =
                new SystemMonitorReadService.Snapshot();
            // The snapshot is created before the try so the catch can dispose whatever tables were
            // loaded before a failure.
            try
            {
                await EnsureAccessAsync(cancellation).ConfigureAwait(false);
                EnsureContext();
                cancellation.ThrowIfCancellationRequested();
                data.Alerts = await alerts.LoadAsync(cancellation).ConfigureAwait(false);
                await EnsureAccessAsync(cancellation).ConfigureAwait(false);
                EnsureContext();
                cancellation.ThrowIfCancellationRequested();
                data.Audit = OperationalReportCatalog.ToDataTable(
                    await logs.GetRecentAuditLogsAsync(100, cancellation)
                        .ConfigureAwait(false));
                await EnsureAccessAsync(cancellation).ConfigureAwait(false);
                EnsureContext();
                cancellation.ThrowIfCancellationRequested();
                data.Movements = OperationalReportCatalog.ToDataTable(
                    await logs.GetRecentInventoryMovementsAsync(200, cancellation)
                        .ConfigureAwait(false));
                // The final check covers the movements query, so a context change during the last
                // await also discards the result.
                await EnsureAccessAsync(cancellation).ConfigureAwait(false);
                EnsureContext();
                cancellation.ThrowIfCancellationRequested();
                return data;
            }
            catch
            {
                data.Dispose();
                throw;
            }
        }
    }
}
