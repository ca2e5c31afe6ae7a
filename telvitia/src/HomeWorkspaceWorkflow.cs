/*
 * Wraps database calls for the home workspace and builds the home screen's alert table from
 * inventory alert data. HomeOperationalAlertReadSession loads a report through the wrapped
 * InventoryAlertReadSession and checks cancellation and context. It then hands the report to
 * HomeOperationalAlertPresentation, which renames the Arabic columns to English names, maps the
 * known Arabic alert types to English labels, and returns a sorted table.
 */
using System;
using System.Data;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static class HomeWorkspaceService
    {
        internal static string GetCurrentDatabaseName()
        {
            return Database.GetConnectionProfile().DatabaseName;
        }

        internal static DatabaseStartupState GetStartupState()
        {
            return Database.GetStartupState();
        }

        internal static void RecordSecurityAudit(string action, string module, string details)
        {
            Database.WriteAudit(action, module, details);
        }
    }

    internal sealed class HomeOperationalAlertReadSession
    {
        private readonly InventoryAlertReadSession inventory;

        internal HomeOperationalAlertReadSession(
            InventoryAlertReadSession inventory)
        {
            // Rejecting null here lets the other methods use inventory without checking it.
            this.inventory =
                inventory ?? throw new
                    ArgumentNullException(nameof(inventory));
        }

        internal void EnsureContext()
        {
            inventory.EnsureContext();
        }

        internal async System.Threading.Tasks.Task<DataTable> LoadAsync(
            System.Threading.CancellationToken cancellation)
        {
            var result = await inventory.LoadAsync(
                    10,
                    30,
                    cancellation)
                .ConfigureAwait(false);
            // Cancellation and context are checked again after the await, before the result is
            // converted.
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            var source =
                HomeOperationalAlertPresentation.ToTable(result);
            // If a check fails after the table is built, the table is disposed so it is not
            // leaked. On success the caller owns it.
            try
            {
                cancellation.ThrowIfCancellationRequested();
                EnsureContext();
                return source;
            }
            catch
            {
                source.Dispose();
                throw;
            }
        }
    }

    internal static class HomeOperationalAlertPresentation
    {
        internal static DataTable ToTable(OperationalReportResult result)
        {
            // The intermediate inventory table is disposed once FromInventoryTable has built its
            // own table from it.
            using (var source =
                InventoryStockPresentation.ToTable(result))
                return FromInventoryTable(source);
        }

        internal static DataTable FromInventoryTable(
            DataTable source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // Working on a copy leaves the caller's column names alone. The copy can be disposed
            // because DefaultView.ToTable returns a new table.
            using (var alerts = source.Copy())
            {
                var localized = new[]
                {
                    "نوع التنبيه",
                    "الصنف",
                    "الكمية",
                    "تاريخ الانتهاء",
                    "الشركة",
                    "التفاصيل"
                };
                var canonical = new[]
                {
                    "Type",
                    "Medicine",
                    "Quantity",
                    "Expiry",
                    "Company",
                    "Message"
                };
                // The two arrays pair by index, so the column at index 1 becomes "Medicine". Any
                // missing column throws before a table is returned.
                for (var i = 0; i < localized.Length; i++)
                {
                    if (!alerts.Columns.Contains(localized[i]))
                        throw new InvalidOperationException(
                            "Missing inventory alert column: " +
                            localized[i]);
                    alerts.Columns[localized[i]].ColumnName =
                        canonical[i];
                }

                foreach (DataRow row in alerts.Rows)
                {
                    var type = Convert.ToString(row["Type"]);
                    // Type values other than these three are left unchanged.
                    if (type == "منتهي")
                        row["Type"] = "Expired";
                    else if (type == "قريب الانتهاء")
                        row["Type"] = "Expiring Soon";
                    else if (type == "مخزون منخفض")
                        row["Type"] = "Low Stock";
                }
                // The sort uses the English names, so it must run after the renaming loop.
                alerts.DefaultView.Sort =
                    "Type, Expiry, Medicine";

                return alerts.DefaultView.ToTable();
            }
        }
    }
}
