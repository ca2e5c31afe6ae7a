/*
 * Declares async repositories for an inventory alert report, loaded per request, and an inventory
 * integrity report that takes no request.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public interface IAsyncInventoryAlertRepository
    {
        Task<OperationalReportResult> LoadAsync(InventoryAlertRequest request, CancellationToken cancellation);
    }

    public interface IAsyncInventoryIntegrityReadRepository
    {
        Task<OperationalReportResult> LoadAsync(CancellationToken cancellation);
    }
}
