/*
 * Extends the system monitor log repository with async loads of audit entries and inventory
 * movements, each bounded by a take count.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public interface IAsyncSystemMonitorLogRepository : ISystemMonitorLogRepository
    {
        Task<OperationalReportResult> LoadAuditAsync(int take, CancellationToken cancellation);
        Task<OperationalReportResult> LoadInventoryMovementsAsync(int take, CancellationToken cancellation);
    }
}
