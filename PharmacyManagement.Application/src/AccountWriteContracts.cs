/*
 * Defines an account write repository and service with matching members: save from a request or
 * delete by code, each for an acting user and returning a write result.
 */
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application
{
    public interface IAccountWriteRepository
    {
        AccountWriteResult Save(AccountSaveRequest request, OperationActor actor);
        AccountWriteResult Delete(string code, OperationActor actor);
    }

    public interface IAccountWriteService
    {
        AccountWriteResult Save(AccountSaveRequest request, OperationActor actor);
        AccountWriteResult Delete(string code, OperationActor actor);
    }
}
