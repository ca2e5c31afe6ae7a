/*
 * Groups the contracts for authentication, cash boxes and commercial return reads. Authentication
 * returns a result, with a status enum describing the outcome. Cash boxes are read all at once and
 * saved as a batch. Commercial return history and single documents are read asynchronously, and
 * only the service layer takes an acting user.
 */
using System;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application
{
    /// <summary>
    /// Each value is explicit; Success is 0, the enum's default, so a status that was never set
    /// compares equal to Success.
    /// </summary>
    public enum AuthenticationStatus
    {
        Success = 0,
        InvalidInput = 1,
        ManagerSetupRequired = 2,
        InvalidCredentials = 3,
        UnsupportedRole = 4
    }
    public interface IAuthenticationService
    {
        AuthenticationResult Authenticate(AuthenticationRequest request);
    }
    public interface ICashBoxRepository
    {
        System.Collections.Generic.IReadOnlyList<CashBoxRecord> GetAll();
        void SaveBatch(System.Collections.Generic.IReadOnlyList<CashBoxRecord> boxes, OperationActor actor);
    }
    public interface ICashBoxService
    {
        System.Collections.Generic.IReadOnlyList<CashBoxRecord> GetAll(OperationActor actor);
        /// <summary>
        /// The service takes input records and returns a list of Guids, while the repository saves
        /// finished CashBoxRecord objects and returns nothing.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<System.Guid> SaveBatch(System.Collections.Generic.IEnumerable<CashBoxInput> input, OperationActor actor);
    }
    public interface ICommercialReturnReadRepository
    {
        System.Threading.Tasks.Task<OperationalReportResult> LoadHistoryAsync(CommercialReturnHistoryReadRequest request, System.Threading.CancellationToken cancellationToken);
        System.Threading.Tasks.Task<CommercialReturnDocumentSnapshot> LoadDocumentAsync(CommercialReturnDocumentReadRequest request, System.Threading.CancellationToken cancellationToken);
    }
    public interface ICommercialReturnReadService
    {
        System.Threading.Tasks.Task<OperationalReportResult> LoadHistoryAsync(CommercialReturnHistoryReadRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
        System.Threading.Tasks.Task<CommercialReturnDocumentSnapshot> LoadDocumentAsync(CommercialReturnDocumentReadRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
    }
}
