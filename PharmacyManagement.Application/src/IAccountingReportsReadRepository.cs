/*
 * Declares an async repository that loads an accounting report for a request as an operational
 * report result.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public interface IAccountingReportsReadRepository
    {
        Task<OperationalReportResult> LoadAsync(AccountingReportReadRequest request, CancellationToken cancellationToken);
    }
}
