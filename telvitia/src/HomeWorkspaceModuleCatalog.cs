/*
 * A fixed catalog of nine home workspace modules, each with an id, a display title and a flag
 * marking it basic. The list can be read whole, or as arrays holding the ids of every module or of
 * the basic ones only, in declaration order. The preferences store uses AllIds to check saved
 * module ids and to build its default layout.
 */
using System.Collections.Generic;
using System.Linq;

namespace telvitia
{
    internal sealed class HomeWorkspaceModuleOption
    {
        internal HomeWorkspaceModuleOption(string id, string arabicTitle, bool basic)
        {
            Id = id;
            ArabicTitle = arabicTitle;
            IsBasic = basic;
        }

        internal string Id { get; private set; }
        internal string ArabicTitle { get; private set; }
        internal bool IsBasic { get; private set; }
    }

    internal static class HomeWorkspaceModuleCatalog
    {
        /// <summary>
        /// Array order is the default display order: the first five entries are flagged basic and
        /// the last four are not.
        /// </summary>
        private static readonly HomeWorkspaceModuleOption[] ItemsValue = new[]
        {
            new HomeWorkspaceModuleOption("Sales", "المبيعات", true),
            new HomeWorkspaceModuleOption("Purchases", "المشتريات", true),
            new HomeWorkspaceModuleOption("Dashboard", "لوحة التحكم", true),
            new HomeWorkspaceModuleOption("Inventory", "المخزون", true),
            new HomeWorkspaceModuleOption("Medicines", "الأدوية", true),
            new HomeWorkspaceModuleOption("CustomersSuppliers", "العملاء والموردون", false),
            new HomeWorkspaceModuleOption("Accounting", "المحاسبة", false),
            new HomeWorkspaceModuleOption("Employees", "الموظفون", false),
            new HomeWorkspaceModuleOption("Settings", "الإعدادات", false)
        };

        internal static IReadOnlyList<HomeWorkspaceModuleOption> Items => ItemsValue;
        /// <summary>
        /// Builds a new array on each call, so callers may change the result without affecting the
        /// catalog.
        /// </summary>
        internal static string[] AllIds() { return ItemsValue.Select(item => item.Id).ToArray(); }
        /// <summary>
        /// Keeps only IsBasic entries in catalog order, which with the current table gives Sales,
        /// Purchases, Dashboard, Inventory and Medicines.
        /// </summary>
        internal static string[] BasicIds() { return ItemsValue.Where(item => item.IsBasic).Select(item => item.Id).ToArray(); }
    }
}
