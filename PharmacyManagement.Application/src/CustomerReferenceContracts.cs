/*
 * Lists the kinds of customer reference lookup and declares an async repository that reads a
 * reference result for a request.
 */
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public enum CustomerReferenceKind
    {
        Names,
        Phones,
        ById,
        ByName,
        ByPhone
    }

    public interface ICustomerReferenceReadRepository
    {
        Task<CustomerReferenceReadResult> ReadAsync(
            CustomerReferenceReadRequest request, System.Threading.CancellationToken token);
    }
}
