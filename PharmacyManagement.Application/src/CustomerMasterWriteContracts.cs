/*
 * Defines a customer master write flow in which a request is submitted, resolved to a status, or
 * canceled, each asynchronously and cancellably. On submit and cancel the repository also receives
 * an authorizeBeforeSend callback, which the service signatures do not have. Resolve takes no such
 * callback.
 */
using System;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    /// <summary>
    /// Values start at 1, so a default of zero matches neither Create nor Update.
    /// </summary>
    public enum CustomerMasterWriteKind { Create = 1, Update = 2 }
    public enum CustomerMasterWriteOutcome { Committed = 1, Canceled = 2 }
    /// <summary>
    /// These phases have no explicit values, so Ready is 0 and is the default.
    /// </summary>
    public enum CustomerMasterWritePhase
    {
        Ready, Submitting, Unknown, Resolving, Accepted, Canceled, Conflict
    }

    public interface ICustomerMasterWriteRepository
    {
        Task<CustomerMasterWriteReceipt> SubmitAsync(CustomerMasterWriteRequest request,
            OperationActor actor, Action authorizeBeforeSend,
            System.Threading.CancellationToken token);
        Task<CustomerMasterWriteStatus> ResolveAsync(CustomerMasterWriteRequest request,
            OperationActor actor, System.Threading.CancellationToken token);
        Task<CustomerMasterWriteReceipt> CancelAsync(CustomerMasterWriteRequest request,
            OperationActor actor, Action authorizeBeforeSend,
            System.Threading.CancellationToken token);
    }

    public interface ICustomerMasterWriteService
    {
        Task<CustomerMasterWriteReceipt> SubmitAsync(CustomerMasterWriteRequest request,
            OperationActor actor, System.Threading.CancellationToken token);
        Task<CustomerMasterWriteStatus> ResolveAsync(CustomerMasterWriteRequest request,
            OperationActor actor, System.Threading.CancellationToken token);
        Task<CustomerMasterWriteReceipt> CancelAsync(CustomerMasterWriteRequest request,
            OperationActor actor, System.Threading.CancellationToken token);
    }
}
