/*
 * Turns currency data from the application read service into a DataTable or a CurrencyInfo for the
 * forms, and passes deletes, saves and system-currency changes on to the application write
 * service. Reads go straight to ApplicationServices.CurrencyRead. Each write is wrapped in a
 * delegate and handed to ExecuteAuthorizedMutation, which checks CanManageCurrencies before
 * running it. When it runs, the delegate tags the write with an OperationActor built from
 * SessionContext. Missing text fields become DBNull in the table and empty strings in
 * CurrencyInfo.
 */
using System;
using System.Data;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Bridge between the current WinForms workspace and the Application
    /// currency services. The legacy Data.* facades remain as compatibility
    /// shims while the form code continues to migrate incrementally.
    /// </summary>
    internal static class CurrencyWorkspaceService
    {
        internal static DataTable GetCurrencies()
        {
            // The six columns are in a fixed order, and the Rows.Add call below fills them by
            // position, so reordering or adding a column here needs the same change in that call.
            DataTable table = new DataTable();
            table.Columns.Add("الرقم", typeof(int));
            table.Columns.Add("الدولة", typeof(string));
            table.Columns.Add("العملة", typeof(string));
            table.Columns.Add("الرمز", typeof(string));
            table.Columns.Add("الاختصار", typeof(string));
            table.Columns.Add("عملة النظام", typeof(bool));

            // Each nullable string is cast to object so that ?? can fall back to DBNull.Value,
            // which is how a DataTable stores a missing value.
            foreach (CurrencyRecord currency in ApplicationServices.CurrencyRead.GetAll())
            {
                table.Rows.Add(
                    currency.CurrencyId,
                    (object) currency.CountryNameAr ?? DBNull.Value,
                    (object) currency.CurrencyNameAr ?? DBNull.Value,
                    (object) currency.CurrencyCode ?? DBNull.Value,
                    (object) currency.CurrencySymbol ?? DBNull.Value,
                    currency.IsSystemCurrency);
            }

            // AcceptChanges marks every loaded row Unchanged, so GetChanges or a bound grid later
            // reports only the user's own edits and not the initial load as added rows.
            table.AcceptChanges();
            return table;
        }

        internal static CurrencyInfo GetSystemCurrency()
        {
            CurrencyRecord currency = ApplicationServices.CurrencyRead.GetSystemCurrency();
            // The copy maps each null string to an empty string, so callers can show or compare
            // the fields without checking for null.
            return new CurrencyInfo
            {
                CurrencyId = currency.CurrencyId,
                CountryNameAr = currency.CountryNameAr ?? string.Empty,
                CurrencyNameAr = currency.CurrencyNameAr ?? string.Empty,
                CurrencyCode = currency.CurrencyCode ?? string.Empty,
                CurrencySymbol = currency.CurrencySymbol ?? string.Empty,
                IsSystemCurrency = currency.IsSystemCurrency
            };
        }

        internal static string GetSystemCurrencyDisplay()
        {
            return ApplicationServices.CurrencyRead.GetSystemCurrencyDisplay();
        }

        internal static void DeleteCurrency(int currencyId)
        {
            // The delete runs only if the permission check passes; otherwise the caller gets
            // UnauthorizedAccessException and the write service is not called.
            ExecuteAuthorizedMutation(delegate
            {
                ApplicationServices.CurrencyWrites.Delete(currencyId, CurrentActor());
            });
        }

        internal static void SetSystemCurrency(int currencyId)
        {
            ExecuteAuthorizedMutation(delegate
            {
                ApplicationServices.CurrencyWrites.SetSystemCurrency(currencyId, CurrentActor());
            });
        }

        internal static void SaveCurrency(CurrencyInfo currency)
        {
            ExecuteAuthorizedMutation(delegate
            {
                // A null CurrencyInfo is passed on as null rather than rejected here, which leaves
                // that case to the write service; otherwise the fields are copied one by one into
                // a new CurrencyRecord.
                ApplicationServices.CurrencyWrites.Save(
                    currency == null
                        ? null
                        : new CurrencyRecord
                        {
                            CurrencyId = currency.CurrencyId,
                            CountryNameAr = currency.CountryNameAr,
                            CurrencyNameAr = currency.CurrencyNameAr,
                            CurrencyCode = currency.CurrencyCode,
                            CurrencySymbol = currency.CurrencySymbol,
                            IsSystemCurrency = currency.IsSystemCurrency
                        },
                    CurrentActor());
            });
        }

        private static OperationActor CurrentActor()
        {
            // A new actor is built on every call, so it carries the session user and role current
            // when the mutation actually runs.
            return new OperationActor
            {
                UserName = SessionContext.CurrentUser,
                UserRole = SessionContext.CurrentRole
            };
        }

        /// <summary>Whether the active user can modify currencies or the functional currency.</summary>
        internal static bool CanManageCurrencies
        {
            get
            {
                // Currency management has no permission of its own; it follows whether the user
                // may open Settings.
                return PermissionService.CanOpen(AppPermission.Settings);
            }
        }

        /// <summary>
        /// Runs a currency mutation only after checking the active session. All
        /// currency mutation code paths, including toolbar actions and event
        /// handlers, should go through this helper so permissions cannot drift.
        /// </summary>
        internal static void ExecuteAuthorizedMutation(Action mutation)
        {
            // Permission is checked before the argument, so an unauthorized caller gets
            // UnauthorizedAccessException even when mutation is null.
            if (!CanManageCurrencies)
            {
                throw new UnauthorizedAccessException("لا تملك صلاحية تعديل العملات أو تغيير عملة النظام.");
            }

            if (mutation == null)
            {
                throw new ArgumentNullException("mutation");
            }

            mutation();
        }
    }
}
