/*
 * Fetches an employee's permission snapshot asynchronously, either by employee id or by user name,
 * each cancellable.
 */
namespace PharmacyManagement.Application
{
    public interface IAsyncEmployeePermissionRepository
    {
        System.Threading.Tasks.Task<EmployeePermissionSnapshot> GetByEmployeeIdAsync(
            string employeeId, System.Threading.CancellationToken cancellation);

        System.Threading.Tasks.Task<EmployeePermissionSnapshot> GetByUserNameAsync(
            string userName, System.Threading.CancellationToken cancellation);
    }
}
