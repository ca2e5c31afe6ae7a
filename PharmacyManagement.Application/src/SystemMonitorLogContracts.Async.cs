/*
 * Extends the system monitor log read service with async reads of recent audit logs and inventory
 * movements, each bounded by take.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public interface IAsyncSystemMonitorLogReadService : ISystemMonitorLogReadService
    {
        Task<OperationalReportResult> GetRecentAuditLogsAsync(int take, CancellationToken cancellation);
        Task<OperationalReportResult> GetRecentInventoryMovementsAsync(int take, CancellationToken cancellation);
    }
}
