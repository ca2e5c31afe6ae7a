/*
 * Reports whether the current Windows user is in the built-in Administrators role, and forwards
 * connection-settings operations to Database. It also exposes whether the build forces a
 * connection profile, and can render connection help in English.
 */
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Data;
using System.Linq;
using System.Security.Principal;

namespace telvitia
{
    internal static class LocalAdministratorAccess
    {
        public static bool IsCurrentUserAdministrator()
        {
            // Any failure while reading the Windows identity yields false instead of an exception.
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }
    }

    internal static class ConnectionSettingsService
    {
        /// <summary>
        /// True when the runtime settings store forces the connection profile built into the
        /// application.
        /// </summary>
        internal static bool IsConnectionProfileFixed
        {
            get { return RuntimeSettingsStore.IsBuildConnectionProfileForced; }
        }

        internal static System.Data.SqlClient.SqlConnectionStringBuilder LoadSettings()
        {
            return Database.LoadSetings();
        }

        internal static string[] GetSuggestedServers(bool includeDiscovery)
        {
            return Database.GetSuggestedServers(includeDiscovery);
        }

        internal static DataTable GetDatabases(string serverName, bool integratedSecurity)
        {
            return Database.GetDatabases(serverName, integratedSecurity);
        }

        internal static void TestSettings(string serverName, string databaseName, bool integratedSecurity)
        {
            Database.TestSettings(serverName, databaseName, integratedSecurity);
        }

        internal static DatabaseConnectionProfile GetConnectionProfile()
        {
            return Database.GetConnectionProfile();
        }

        internal static void SaveSettings(string serverName, string databaseName, bool integratedSecurity)
        {
            Database.SaveSettings(serverName, databaseName, integratedSecurity);
        }

        internal static DatabaseInspectionResult InspectSettings(string serverName, string databaseName, bool integratedSecurity)
        {
            return Database.InspectSettings(serverName, databaseName, integratedSecurity);
        }

        internal static void PrepareSettings(string serverName, string databaseName, bool integratedSecurity)
        {
            Database.PrepareSettings(serverName, databaseName, integratedSecurity);
        }

        internal static bool HasManager(){return Database.HasManager();}

        internal static string BuildConnectionHelp(Exception exception)
        {
            return Database.BuildConnectionHelp(exception);
        }

        /// <summary>
        /// In English the help text is split on newlines, each line is translated separately, and
        /// the lines are joined again with "\n", so two lines of help become two translated lines.
        /// The Arabic text is returned unchanged.
        /// </summary>
        internal static string BuildConnectionHelp(Exception exception, bool english)
        {
            var message = BuildConnectionHelp(exception);
            return english ? string.Join("\n", message.Split('\n').Select(UiLanguageCatalog.Translate)) : message;
        }
    }
}
