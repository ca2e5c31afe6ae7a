/*
 * Gateway for the authentication steps: a readiness check, whether a manager exists, credentials
 * to employee id, role and security stamp by id, and audit writes.
 */
namespace PharmacyManagement.Application
{
    public interface IAuthenticationGateway
    {
        void EnsureOperationalReady();
        bool HasManager();
        string AuthenticateEmployeeId(string userName, string password);
        string GetEmployeeRoleById(string employeeId);
        string GetEmployeeSecurityStampById(string employeeId);
        void WriteAudit(string action, string entity, string details, OperationActor actor);
    }
}
