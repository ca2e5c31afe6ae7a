/*
 * Decides whether the signed-in user may open a screen or run an operation. Both session checks
 * first require an authenticated session with a known role and, for verified sessions, a
 * permission snapshot whose user name, employee id, security stamp and role kind agree with the
 * session; manager roles then pass. Other roles use a per-user override from the snapshot when one
 * is saved, otherwise a role default table. Snapshots come through one lock-guarded cache keyed by
 * user, connection and session revision and kept for five seconds; the Fresh variants bypass it,
 * and ClearCachedOverrides empties it and notifies subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class PermissionService
    {
        /// <summary>
        /// A loaded snapshot is reused for fewer than this many ticks of Environment.TickCount or
        /// the supplied clock.
        /// </summary>
        private const uint OverrideCacheLifetimeMilliseconds = 5000u;
        private static int cachedOverrideTick;
        /// <summary>
        /// Last loaded snapshot, which can be an unavailable one after a failed load; null after
        /// ClearCachedOverrides. The access checks and IdentityMatchesSession read it.
        /// </summary>
        private static EmployeePermissionSnapshot cachedSnapshot;
        /// <summary>
        /// When set and no loader is passed, takes the place of the application service as the
        /// snapshot source.
        /// </summary>
        internal static Func<string, EmployeePermissionSnapshot> SnapshotLoaderForVerification;

        /// <summary>
        /// Names are normalized at construction and compared ignoring case, so lookups must pass
        /// roles through NormalizeRole as well.
        /// </summary>
        private static readonly HashSet<string> ManagerRoles = CreateRoleSet("Manager", "Admin", "Administrator", "مدير", "مسؤول", "ادمن");
        private static readonly HashSet<string> AccountantRoles = CreateRoleSet("Accountant", "Accounting", "محاسب", "محاسبة");
        private static readonly HashSet<string> InventoryRoles = CreateRoleSet("Inventory", "Stock", "Warehouse", "مخزون", "مستودع");
        private static readonly HashSet<string> SalesRoles = CreateRoleSet("Cashier", "Pharmacist", "Sales", "كاشير", "صيدلي", "مبيعات");
        /// <summary>
        /// Taken whenever the cache fields below and cachedSnapshot are written, so they change
        /// together.
        /// </summary>
        private static readonly object OverridesSync = new object();
        private static string cachedOverrideUser = string.Empty;
        private static string cachedOverrideConnection = string.Empty;
        private static long cachedOverrideRevision = -1L;
        private static Dictionary<string, bool> cachedOverrides = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raised after the cache is reset; the class is static, so the sender is null.
        /// </summary>
        internal static event EventHandler CachedOverridesCleared;

        public static bool CanOpen(AppPermission permission)
        {
            return CanOpenCore(permission, false);
        }

        public static bool CanOpenFresh(AppPermission permission)
        {
            return CanOpenCore(permission, true);
        }

        /// <summary>
        /// Identity is checked before the manager shortcut, so a verified manager whose snapshot no
        /// longer matches the session is refused. ManageEmployees and Settings are manager-only
        /// whatever the override, and a screen whose key is not delegable is refused. Example: a
        /// cashier asking for Sales with no override gets the role default true; with a saved false
        /// override, false.
        /// </summary>
        private static bool CanOpenCore(AppPermission permission, bool forceRefresh)
        {
            if (!SessionContext.IsAuthenticated)
                return false;

            string role = NormalizeRole(SessionContext.CurrentRole);
            if (!EmployeeRoles.IsKnown(role) || !IdentityMatchesSession())
                return false;
            if (ManagerRoles.Contains(role))
                return true;
            if (permission == AppPermission.ManageEmployees || permission == AppPermission.Settings)
                return false;
            // A verified session is refused unless the cached snapshot is present and available.
            if (SessionContext.IsVerifiedSession && (cachedSnapshot == null || !cachedSnapshot.IsAvailable))
                return false;

            string key = "Screen." + permission.ToString();
            if (!EmployeeScreenPermissionKeys.IsDelegableKey(key))
                return false;

            bool allowed;
            // A failed snapshot load reports found with allowed false, so the screen is denied
            // instead of falling back to the role default.
            bool found = forceRefresh ? TryGetCurrentUserOverrideFresh(key, out allowed) : TryGetCurrentUserOverride(key, out allowed);
            bool? selected = found ? allowed : (bool?)null;
            return ResolveScreenAccess(role, permission, selected);
        }

        /// <summary>
        /// Applies the screen rules to a given role and optional override without touching the
        /// session: null selected means the role default, and a value decides for every non-manager
        /// except on the two manager-only screens.
        /// </summary>
        internal static bool ResolveScreenAccess(string roleName, AppPermission permission, bool? selected)
        {
            string role = NormalizeRole(roleName);
            if (!EmployeeRoles.IsKnown(role))
                return false;
            if (ManagerRoles.Contains(role))
                return true;
            if (permission == AppPermission.ManageEmployees || permission == AppPermission.Settings)
                return false;
            if (!selected.HasValue)
                return GetRoleDefault(role, permission);
            return selected.GetValueOrDefault();
        }

        /// <summary>
        /// Default screen access for non-managers; unknown roles and unlisted permissions get
        /// false. Purchases, medicines and manufacturers open to inventory and sales roles,
        /// Inventory only to inventory roles, and SystemMonitor to no non-manager.
        /// </summary>
        internal static bool GetRoleDefault(string roleName, AppPermission permission)
        {
            string role = NormalizeRole(roleName);
            if (!EmployeeRoles.IsKnown(role))
                return false;
            if (ManagerRoles.Contains(role))
                return true;

            switch (permission)
            {
                case AppPermission.ViewDashboard:
                    return true;
                case AppPermission.Sales:
                    return SalesRoles.Contains(role);
                case AppPermission.Purchases:
                case AppPermission.ManageMedicines:
                case AppPermission.ManageManufacturers:
                    return InventoryRoles.Contains(role) || SalesRoles.Contains(role);
                case AppPermission.Inventory:
                    return InventoryRoles.Contains(role);
                case AppPermission.Accounting:
                    return AccountantRoles.Contains(role);
                case AppPermission.ManageEmployees:
                case AppPermission.Settings:
                case AppPermission.SystemMonitor:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Labels shown in permission messages; values not listed fall back to a generic section
        /// label.
        /// </summary>
        public static string GetArabicName(AppPermission permission)
        {
            switch (permission)
            {
                case AppPermission.ViewDashboard:
                    return "لوحة التحكم";
                case AppPermission.Sales:
                    return "المبيعات";
                case AppPermission.Purchases:
                    return "المشتريات";
                case AppPermission.ManageMedicines:
                    return "الأدوية";
                case AppPermission.ManageManufacturers:
                    return "العملاء والموردون";
                case AppPermission.ManageEmployees:
                    return "الموظفون";
                case AppPermission.Inventory:
                    return "المخزون";
                case AppPermission.Accounting:
                    return "المحاسبة";
                case AppPermission.Settings:
                    return "الإعدادات";
                case AppPermission.SystemMonitor:
                    return "مراقبة النظام";
                default:
                    return "القسم";
            }
        }

        public static bool CanExecute(AppOperation operation)
        {
            return CanExecuteCore(operation, false);
        }

        public static bool CanExecuteFresh(AppOperation operation)
        {
            return CanExecuteCore(operation, true);
        }

        /// <summary>
        /// Follows CanOpenCore, but the key is the bare operation name with no prefix or delegable
        /// check, and no operation is barred from overrides: a saved allow or deny, or the deny
        /// from a failed snapshot load, wins over CanExecuteByRole.
        /// </summary>
        private static bool CanExecuteCore(AppOperation operation, bool forceRefresh)
        {
            if (!SessionContext.IsAuthenticated)
                return false;

            string role = NormalizeRole(SessionContext.CurrentRole);
            if (!EmployeeRoles.IsKnown(role) || !IdentityMatchesSession())
                return false;
            if (ManagerRoles.Contains(role))
                return true;
            if (SessionContext.IsVerifiedSession && (cachedSnapshot == null || !cachedSnapshot.IsAvailable))
                return false;

            bool allowed;
            if (forceRefresh ? TryGetCurrentUserOverrideFresh(operation.ToString(), out allowed) : TryGetCurrentUserOverride(operation.ToString(), out allowed))
                return allowed;
            return CanExecuteByRole(role, operation);
        }

        /// <summary>
        /// True only for an authenticated manager whose session identity still matches; no override
        /// can grant it.
        /// </summary>
        internal static bool CanManageDetailedPermissions()
        {
            return SessionContext.IsAuthenticated
                && EmployeeRoles.IsKnown(SessionContext.CurrentRole)
                && ManagerRoles.Contains(NormalizeRole(SessionContext.CurrentRole))
                && IdentityMatchesSession();
        }

        /// <summary>
        /// The reset happens under the lock, but handlers run after it is released, each in its own
        /// try, so a throwing subscriber neither stops the others nor reaches the caller.
        /// </summary>
        internal static void ClearCachedOverrides()
        {
            lock (OverridesSync)
            {
                cachedOverrideUser = string.Empty;
                cachedOverrideConnection = string.Empty;
                cachedOverrideRevision = -1L;
                cachedOverrides = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                cachedSnapshot = null;
            }

            EventHandler handlers = CachedOverridesCleared;
            if (handlers != null)
            {
                foreach (EventHandler handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler(null, EventArgs.Empty);
                    }
                    catch
                    {
                    }
                }
            }
        }

        internal static bool IsManagerRole(string role)
        {
            return ManagerRoles.Contains(NormalizeRole(role));
        }

        internal static bool GetRoleDefault(string role, AppOperation operation)
        {
            return CanExecuteByRole(NormalizeRole(role), operation);
        }

        /// <summary>
        /// Expects a normalized role. Chart of accounts, returns, quarantine, accounting periods,
        /// active ingredients and both cancellations return false, so non-managers get them only
        /// through an override.
        /// </summary>
        private static bool CanExecuteByRole(string role, AppOperation operation)
        {
            if (ManagerRoles.Contains(role))
                return true;

            switch (operation)
            {
                case AppOperation.ManageChartOfAccounts:
                    return false;
                case AppOperation.PostAccountingEntry:
                case AppOperation.PostCashVoucher:
                case AppOperation.ViewAccountingReports:
                    return AccountantRoles.Contains(role);
                case AppOperation.PostSalesInvoice:
                    return SalesRoles.Contains(role);
                case AppOperation.IssueCommercialSalesReturn:
                case AppOperation.ResolveCommercialReturnQuarantine:
                case AppOperation.ManageAccountingPeriods:
                    return false;
                case AppOperation.ManageActiveIngredients:
                    return false;
                case AppOperation.CancelSalesInvoice:
                    return false;
                case AppOperation.CancelPurchaseInvoice:
                    return false;
                case AppOperation.PostPurchaseInvoice:
                    return InventoryRoles.Contains(role) || SalesRoles.Contains(role);
                case AppOperation.PostInventoryOperation:
                    return InventoryRoles.Contains(role);
                case AppOperation.ManageSalesCustomers:
                    return InventoryRoles.Contains(role) || SalesRoles.Contains(role);
                default:
                    return false;
            }
        }

        internal static bool TryGetCurrentUserOverride(string permissionKey, out bool isAllowed)
        {
            return TryGetCurrentUserOverride(permissionKey, out isAllowed, null, null, false);
        }

        /// <summary>
        /// Reads the current user's saved decision for a key. The snapshot is loaded by employee id
        /// (the user name when there is none) and kept for OverrideCacheLifetimeMilliseconds per
        /// user, connection and session revision; tick is the clock (Environment.TickCount when
        /// null). A failed or unavailable load reports an explicit deny and is not cached.
        /// </summary>
        internal static bool TryGetCurrentUserOverride(string permissionKey, out bool isAllowed,
            Func<string, EmployeePermissionSnapshot> loader, int? tick = null, bool forceRefresh = false)
        {
            // Starts false, so a missing key or a failed load leaves a deny in isAllowed.
            isAllowed = false;
            int now = tick ?? Environment.TickCount;
            // Without an employee id the user name is both the load key and the second half of the
            // cache key, e.g. clerk|clerk.
            string identity = string.IsNullOrWhiteSpace(SessionContext.CurrentEmployeeId) ? SessionContext.CurrentUser : SessionContext.CurrentEmployeeId;
            string user = SessionContext.CurrentUser + "|" + identity;
            // An unauthenticated session caches under an empty connection, so signing in on a
            // connection forces a reload.
            string connection = SessionContext.IsAuthenticated ? Database.ConnectionString ?? string.Empty : string.Empty;
            long revision = SessionContext.CurrentSessionRevision;
            lock (OverridesSync)
            {
                // Elapsed ticks are compared unsigned, so the lifetime also holds across the
                // TickCount wrap.
                bool fresh = !forceRefresh && cachedSnapshot != null && cachedOverrideRevision == revision
                    && string.Equals(cachedOverrideUser, user, StringComparison.Ordinal)
                    && string.Equals(cachedOverrideConnection, connection, StringComparison.Ordinal)
                    && unchecked((uint)(now - cachedOverrideTick)) < OverrideCacheLifetimeMilliseconds;
                // Wrap example: a cached tick of int.MaxValue - 1000 and now of int.MinValue + 999
                // differ by 2000 after the unsigned cast, under 5000, so the snapshot is reused.
                // forceRefresh skips reuse.
                if (!fresh)
                {
                    EmployeePermissionSnapshot snapshot;
                    try
                    {
                        // A loader argument comes first, then SnapshotLoaderForVerification, then
                        // the application service.
                        Func<string, EmployeePermissionSnapshot> load = loader ?? SnapshotLoaderForVerification
                            ?? (id => ApplicationServices.EmployeePermissions.GetByEmployeeId(id));
                        snapshot = load(identity);
                    }
                    catch (Exception ex)
                    {
                        AppDiagnostics.Log("PermissionOverrides", ex);
                        snapshot = null;
                    }
                    if (snapshot == null || !snapshot.IsAvailable)
                    {
                        // Fail closed and retry on the next call instead of keeping stale access.
                        cachedSnapshot = snapshot;
                        cachedOverrides = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                        cachedOverrideRevision = -1L;
                        return true;
                    }
                    cachedSnapshot = snapshot;
                    // Copied into a case-insensitive dictionary, so lookups ignore key case and do
                    // not read the snapshot's own collection.
                    cachedOverrides = snapshot.Overrides == null
                        ? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, bool>(snapshot.Overrides.ToDictionary(x => x.Key, x => x.Value), StringComparer.OrdinalIgnoreCase);
                    cachedOverrideUser = user;
                    cachedOverrideConnection = connection;
                    cachedOverrideRevision = revision;
                    cachedOverrideTick = now;
                }
                // A null key looks up the empty string; a key with no saved decision returns
                // false, and callers then use the role default.
                return cachedOverrides.TryGetValue(permissionKey ?? string.Empty, out isAllowed);
            }
        }

        private static bool TryGetCurrentUserOverrideFresh(string permissionKey, out bool isAllowed)
        {
            return TryGetCurrentUserOverride(permissionKey, out isAllowed, null, null, true);
        }

        /// <summary>
        /// Only verified sessions outside IsSolrorioCatalogMode are checked. The dummy key only
        /// triggers a snapshot load, possibly from the cache, and the result is read from
        /// cachedSnapshot. A blank user name or employee id skips that comparison, and roles are
        /// compared by kind, not by name.
        /// </summary>
        private static bool IdentityMatchesSession()
        {
            if (!SessionContext.IsVerifiedSession || SessionContext.IsSolrorioCatalogMode)
                return true;

            bool ignored;
            TryGetCurrentUserOverride("__SessionIdentity__", out ignored);
            EmployeePermissionSnapshot snapshot = cachedSnapshot;
            if (snapshot == null)
                return false;
            if (!string.IsNullOrWhiteSpace(snapshot.UserName)
                && !string.Equals(snapshot.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrWhiteSpace(snapshot.EmployeeId)
                && !string.IsNullOrWhiteSpace(SessionContext.CurrentEmployeeId)
                && !string.Equals(snapshot.EmployeeId, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!EmployeeSecurityStamp.Matches(SessionContext.CurrentSecurityStamp, snapshot.SecurityStamp))
                return false;
            return EmployeeRoles.GetKind(snapshot.Role) == EmployeeRoles.GetKind(SessionContext.CurrentRole);
        }

        /// <summary>
        /// Uses the cached check; on denial it shows a notice with the operation's label and writes
        /// an audit record, ignoring any failure from that write.
        /// </summary>
        public static bool EnsureAllowed(AppOperation operation, IWin32Window owner)
        {
            if (CanExecute(operation))
                return true;

            AppNotifications.Show("لا تملك صلاحية تنفيذ " + GetArabicName(operation) + ".", "الصلاحيات", MessageBoxButtons.OK, MessageBoxIcon.Information);
            try
            {
                RecordDenied(operation.ToString(), null);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Actor values take precedence over the session's; blank ones appear as Unknown and
        /// anonymous in the audit text. Write failures are swallowed, so recording a denial does
        /// not throw.
        /// </summary>
        internal static void RecordDenied(string operation, OperationActor actor = null)
        {
            string userName = actor?.UserName ?? SessionContext.CurrentUser ?? string.Empty;
            string userRole = actor?.UserRole ?? SessionContext.CurrentRole ?? string.Empty;
            try
            {
                Database.WriteAudit("AccessDenied", "Permissions",
                    "Denied operation: " + (string.IsNullOrWhiteSpace(operation) ? "Unknown" : operation)
                    + "; Actor=" + (string.IsNullOrWhiteSpace(userName) ? "anonymous" : userName),
                    userName, userRole);
            }
            catch
            {
            }
        }

        public static string GetArabicName(AppOperation operation)
        {
            switch (operation)
            {
                case AppOperation.ManageChartOfAccounts:
                    return "تعديل شجرة الحسابات";
                case AppOperation.PostAccountingEntry:
                    return "ترحيل قيد محاسبي";
                case AppOperation.PostCashVoucher:
                    return "حفظ سند قبض أو صرف";
                case AppOperation.ViewAccountingReports:
                    return "عرض التقارير المحاسبية";
                case AppOperation.PostSalesInvoice:
                    return "اعتماد فاتورة بيع";
                case AppOperation.IssueCommercialSalesReturn:
                    return "اعتماد مرتجع تجاري";
                case AppOperation.ResolveCommercialReturnQuarantine:
                    return "الإفراج أو الإتلاف من مخزون الحجر";
                case AppOperation.ManageAccountingPeriods:
                    return "إدارة الفترات المحاسبية";
                case AppOperation.ManageActiveIngredients:
                    return "إدارة المواد الفعالة";
                case AppOperation.CancelSalesInvoice:
                    return "إلغاء فاتورة بيع معتمدة";
                case AppOperation.CancelPurchaseInvoice:
                    return "إلغاء فاتورة مشتريات معتمدة";
                case AppOperation.PostPurchaseInvoice:
                    return "اعتماد فاتورة مشتريات";
                case AppOperation.PostInventoryOperation:
                    return "تسجيل حركة مخزون";
                case AppOperation.ManageSalesCustomers:
                    return "إدارة بيانات العملاء";
                default:
                    return "هذا الإجراء";
            }
        }

        private static HashSet<string> CreateRoleSet(params string[] roles)
        {
            return new HashSet<string>(roles.Select(NormalizeRole), StringComparer.OrdinalIgnoreCase);
        }

        private static string NormalizeRole(string role)
        {
            return EmployeeRoles.Normalize(role);
        }
    }
}
