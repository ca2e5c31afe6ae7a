/*
 * Names the areas PermissionService.CanOpen checks before a user may open or read them.
 */
namespace telvitia
{
    enum AppPermission
    {
        ViewDashboard = 0,
        Sales = 1,
        Purchases = 2,
        ManageMedicines = 3,
        ManageManufacturers = 4,
        ManageEmployees = 5,
        Inventory = 6,
        Accounting = 7,
        Settings = 8,
        SystemMonitor = 9
    }
}
