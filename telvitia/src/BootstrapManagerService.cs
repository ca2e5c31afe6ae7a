/*
 * Passes the first manager's details, password included, straight to
 * Database.CreateBootstrapManager with no checks of its own.
 */
namespace telvitia
{
    internal static class BootstrapManagerService
    {
        internal static void CreateInitialManager(string employeeId, string employeeName, int age, int salary, string phone, string password)
        {
            Database.CreateBootstrapManager(employeeId, employeeName, age, salary, phone, password);
        }
    }
}
