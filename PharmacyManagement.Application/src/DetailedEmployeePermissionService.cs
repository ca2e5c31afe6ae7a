/*
 * Governs per-employee permission overrides: which screen and operation keys may be granted or
 * denied, and how an override set is checked before it replaces an employee's stored set. A screen
 * key is "Screen." plus one of a fixed set of screen names, and any other key must be one of a
 * fixed list of operation names. Snapshot reads by employee ID or user name only validate their
 * input text. Replace first requires a manager through EmployeeAdministrationAuthorization and
 * reports refusals to the optional onDenied callback. It then validates every key and makes a
 * single repository call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PharmacyManagement.Application
{
    public static class EmployeeScreenPermissionKeys
    {
        private static readonly HashSet<string> DelegableNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "ViewDashboard", "Sales", "Purchases", "ManageMedicines", "ManageManufacturers", "Inventory", "Accounting", "SystemMonitor"
        };

        /// <summary>
        /// Example: For("Sales") returns "Screen.Sales". Null or any name outside the set throws,
        /// and matching is ordinal, so "sales" is refused.
        /// </summary>
        public static string For(string screenName)
        {
            if (!DelegableNames.Contains(screenName ?? string.Empty))
                throw new InvalidOperationException("الشاشة لا تقبل تفويض صلاحية فتحها.");
            return "Screen." + screenName;
        }

        /// <summary>
        /// Both the prefix and the name are matched case-sensitively, so "screen.Sales" is not
        /// delegable.
        /// </summary>
        public static bool IsDelegableKey(string key)
            => !string.IsNullOrEmpty(key) && key.StartsWith("Screen.", StringComparison.Ordinal)
               && DelegableNames.Contains(key.Substring("Screen.".Length));
    }

    public static class EmployeeOperationPermissionKeys
    {
        /// <summary>
        /// Trims before the lookup, so " PostCashVoucher " is accepted, but the name itself must
        /// match exactly.
        /// </summary>
        public static bool IsValid(string key)
        {
            return !string.IsNullOrWhiteSpace(key) && Names.Contains(key.Trim());
        }

        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal)
        {
            "ManageChartOfAccounts", "PostAccountingEntry", "PostCashVoucher", "ViewAccountingReports",
            "PostSalesInvoice", "IssueCommercialSalesReturn", "ResolveCommercialReturnQuarantine", "ManageAccountingPeriods",
            "ManageActiveIngredients", "CancelSalesInvoice",
            "PostPurchaseInvoice", "PostInventoryOperation", "ManageSalesCustomers", "CancelPurchaseInvoice"
        };
    }

    public sealed class EmployeePermissionSnapshot
    {
        public bool IsAvailable { get; set; }
        public string Role { get; set; }
        public string UserName { get; set; }
        public string EmployeeId { get; set; }
        public string SecurityStamp { get; set; }
        /// <summary>
        /// Per-key values: true grants the permission and false denies it, in the same shape that
        /// Replace sends to the repository.
        /// </summary>
        public IReadOnlyDictionary<string, bool> Overrides { get; set; }
    }

    public sealed class EmployeePermissionService : IEmployeePermissionService
    {
        private readonly IEmployeePermissionRepository repository;
        private readonly Func<OperationActor, bool> canManage;
        private readonly Action<OperationActor, string> onDenied;

        public EmployeePermissionService(IEmployeePermissionRepository repository, Func<OperationActor, bool> canManage,
                                         Action<OperationActor, string> onDenied = null)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.canManage = canManage ?? throw new ArgumentNullException(nameof(canManage));
            this.onDenied = onDenied;
        }

        /// <summary>
        /// These reads only validate the input text; no actor is checked.
        /// </summary>
        public EmployeePermissionSnapshot GetByEmployeeId(string employeeId)
            => repository.GetByEmployeeId(Required(employeeId, 50, "رقم الموظف"));

        public EmployeePermissionSnapshot GetByUserName(string userName)
            => repository.GetByUserName(Required(userName, 200, "اسم المستخدم"));

        public void Replace(string employeeId, IDictionary<string, bool> overrides, OperationActor actor)
        {
            OperationActor verifiedActor = RequiredManager(actor);
            // Keys are compared ignoring case, so two entries that differ only in case collapse
            // into one and the later value wins.
            var normalized = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // A null dictionary is treated as empty, so the employee's overrides are replaced with
            // none.
            if (overrides != null)
            {
                foreach (var entry in overrides)
                {
                    string key = Required(entry.Key, 100, "اسم العملية");
                    // This prefix test ignores case but IsDelegableKey does not. So "screen.Sales"
                    // lands in this branch and is rejected, instead of being checked as an
                    // operation name.
                    if (key.StartsWith("Screen.", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!EmployeeScreenPermissionKeys.IsDelegableKey(key))
                            throw new InvalidOperationException("الشاشة لا تقبل تفويض صلاحية فتحها.");
                    }
                    else if (!EmployeeOperationPermissionKeys.IsValid(key))
                    {
                        throw new InvalidOperationException("اسم العملية غير معروف في سياسة الصلاحيات.");
                    }
                    normalized[key] = entry.Value;
                }
            }
            // The employee ID is validated only after the actor and every key have passed.
            repository.Replace(Required(employeeId, 50, "رقم الموظف"), normalized, verifiedActor);
        }

        /// <summary>
        /// Reports a refusal under the operation name ManageEmployeePermissions, then rethrows the
        /// original exception unchanged.
        /// </summary>
        private OperationActor RequiredManager(OperationActor actor)
        {
            try
            {
                return EmployeeAdministrationAuthorization.RequireManager(
                    actor, canManage, "لا تملك صلاحية إدارة الصلاحيات التفصيلية.");
            }
            catch (UnauthorizedAccessException)
            {
                try { onDenied?.Invoke(actor, "ManageEmployeePermissions"); }
                catch { /* فشل مخزن التدقيق لا يجوز أن يبدل حظر الوصول إلى السماح. */ }
                throw;
            }
        }

        private static string Required(string value, int maximum, string field)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0) throw new InvalidOperationException(field + " مطلوب.");
            if (text.Length > maximum) throw new InvalidOperationException(field + " يتجاوز الحد المسموح.");
            return text;
        }
    }
}
