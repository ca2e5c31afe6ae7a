/*
 * Declares lookup reads for accounts and cost centers. The repository works without an acting user
 * and offers synchronous and cancellable async loads. The service mirrors those loads but passes
 * an OperationActor through each one.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public interface IAccountingLookupReadRepository
    {
        IReadOnlyList<AccountLookupRow> LoadAccounts(bool activeOnly);
        IReadOnlyList<CostCenterLookupRow> LoadCostCenters();
        Task<IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(bool activeOnly, CancellationToken cancellationToken);
        Task<IReadOnlyList<CostCenterLookupRow>> LoadCostCentersAsync(CancellationToken cancellationToken);
    }

    public interface IAccountingLookupReadService
    {
        IReadOnlyList<AccountLookupRow> LoadAccounts(bool activeOnly, OperationActor actor);
        /// <summary>
        /// This overload has no cancellation token; the overload below that takes one returns the
        /// same row type.
        /// </summary>
        Task<IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(bool activeOnly, OperationActor actor);
        IReadOnlyList<CostCenterLookupRow> LoadCostCenters(OperationActor actor);
        Task<IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(bool activeOnly, OperationActor actor, CancellationToken cancellationToken);
        Task<IReadOnlyList<CostCenterLookupRow>> LoadCostCentersAsync(OperationActor actor, CancellationToken cancellationToken);
    }
}
