/*
 * Lists the employee roles, with Unknown as the zero default value.
 */
namespace PharmacyManagement.Domain
{
    public enum EmployeeRoleKind { Unknown, Manager, Accountant, Inventory, Cashier }
}
