/*
 * Declares how an account balance is read as a decimal: the repository offers a synchronous and a
 * cancellable async load, and the service adds an overload taking an acting user and token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public interface IAccountBalanceReadRepository
    {
        decimal Load(AccountBalanceReadRequest request);
        Task<decimal> LoadAsync(AccountBalanceReadRequest request, CancellationToken cancellationToken);
    }

    public interface IAccountBalanceReadService
    {
        Task<decimal> LoadAsync(AccountBalanceReadRequest request);
        Task<decimal> LoadAsync(AccountBalanceReadRequest request, OperationActor actor, CancellationToken cancellationToken);
    }
}
