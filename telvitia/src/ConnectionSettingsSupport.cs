/*
 * Reads, validates and writes a plain-text connection file that names a SQL Server host and
 * database with Windows authentication only, and decides which connection profile the application
 * starts with. The resolver tries the text file first, then a saved XML profile, then that
 * profile's earlier copy, and finally a caller-supplied default; an app setting can force the
 * default at every step. Saving needs a local administrator and writes both the text file and the
 * XML profile, each through a temporary file that is swapped into place. A launcher either shows
 * the settings dialog in-process or relaunches the executable elevated. A self-test routine checks
 * parsing, rejection, the write round-trip and the precedence order in a throwaway temp folder.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace telvitia
{
    /// <summary>
    /// Parses and writes the deployment connection file. It accepts a small set of keys and rejects
    /// any stored credentials or unknown settings.
    /// </summary>
    internal static class DataFileConnectionSettings
    {
        /// <summary>
        /// Shared by DefaultPath and by the precedence self-test, which uses this exact name for
        /// its deployment file.
        /// </summary>
        internal const string FileName = "data.txt";

        /// <summary>
        /// Resolves the file beside the application's base directory. When that directory is blank
        /// it falls back to the process working directory.
        /// </summary>
        internal static string DefaultPath
        {
            get
            {
                var appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrWhiteSpace(appDirectory))
                    appDirectory = Environment.CurrentDirectory;
                return Path.Combine(appDirectory, FileName);
            }
        }

        /// <summary>
        /// A blank path counts as absent rather than throwing, so callers can pass unset paths
        /// straight through.
        /// </summary>
        internal static bool Exists(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }

        /// <summary>
        /// Reports a missing file or an IO or permission failure as false with a message instead of
        /// throwing. Any other exception propagates. On success the result comes from TryParse.
        /// </summary>
        internal static bool TryLoad(
            string path,
            out DatabaseConnectionProfile profile,
            out string error)
        {
            profile = null;
            if (!Exists(path))
            {
                error = "data.txt was not found.";
                return false;
            }

            try
            {
                return TryParse(File.ReadAllText(path, Encoding.UTF8), out profile, out error);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Accepts one key=value per line, a semicolon-separated connection string, or a mix of
        /// both, and later keys overwrite earlier ones. For example, "Data Source=.;Initial
        /// Catalog=Pharmacy_qa;Integrated Security=True;Encrypt=True" splits into four pairs
        /// normalised to "data source", "initial catalog", "integrated security" and "encrypt".
        /// That yields server "." and database "Pharmacy_qa", and Encrypt is ignored.
        /// </summary>
        internal static bool TryParse(
            string content,
            out DatabaseConnectionProfile profile,
            out string error)
        {
            profile = null;
            error = null;
            // Only null is rejected here. An empty string passes through the loop and then fails
            // on the missing server name.
            if (content == null)
            {
                error = "data.txt is empty.";
                return false;
            }

            string server = null;
            string database = null;
            bool? integratedSecurity = null;
            // Converts CRLF and lone CR to LF so the line number in error messages counts the same
            // under any line-ending style.
            var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                // Removes a leading byte-order mark so that a first line saved with one still
                // parses as its key rather than as an unsupported key.
                var line = lines[lineIndex].Trim().TrimStart('\uFEFF');
                // Comments are skipped only as whole lines. A line starting with ";" is therefore
                // ignored entirely, not read as an empty first pair.
                if (line.Length == 0
                    || line.StartsWith("#", StringComparison.Ordinal)
                    || line.StartsWith("//", StringComparison.Ordinal)
                    || line.StartsWith(";", StringComparison.Ordinal))
                    continue;

                foreach (var pair in line.Split(';'))
                {
                    var item = pair.Trim();
                    if (item.Length == 0)
                        continue;

                    // "<= 0" rejects both a missing '=' (-1) and an empty key such as "=x" (0). An
                    // empty value like "server=" gets past this check but fails the later
                    // blank-server check.
                    var separator = item.IndexOf('=');
                    if (separator <= 0)
                    {
                        error = "data.txt line " + (lineIndex + 1).ToString() + " is not a key=value entry.";
                        return false;
                    }

                    // Original spelling is kept only for the unsupported-key message. Matching
                    // uses the normalised key, so "Initial_Catalog" and "initial   catalog" both
                    // become "initial catalog".
                    var key = NormalizeKey(item.Substring(0, separator));
                    var value = Unquote(item.Substring(separator + 1));
                    switch (key)
                    {
                        case "server":
                        case "data source":
                        case "address":
                        case "addr":
                        case "network address":
                        case "datasource":
                            server = value;
                            break;

                        case "database":
                        case "initial catalog":
                        case "initialcatalog":
                        case "catalog":
                            database = value;
                            break;

                        // Takes the words and digits that TryParseBoolean understands, such as
                        // "sspi" or "1". An unreadable value aborts the whole parse rather than
                        // being skipped.
                        case "integrated security":
                        case "integrated":
                        case "trusted connection":
                        case "trusted":
                            bool integrated;
                            if (!TryParseBoolean(value, out integrated))
                            {
                                error = "data.txt has an invalid integrated security value.";
                                return false;
                            }

                            integratedSecurity = integrated;
                            break;

                        // Any credential key fails the whole file, even when server and database
                        // are valid, so a file that stores a user or password never yields a
                        // profile.
                        case "user id":
                        case "uid":
                        case "user":
                        case "password":
                        case "pwd":
                            error = "data.txt must not contain credentials. Use Windows authentication.";
                            return false;

                        // These connection-string options are recognised so that a copied
                        // connection string is accepted, but their values are not carried into the
                        // profile.
                        case "encrypt":
                        case "trustservercertificate":
                        case "connect timeout":
                        case "application name":
                        case "multipleactiveresultsets":
                            break;

                        // The message quotes the key as written, trimmed, rather than its
                        // normalised form, so the operator sees their own spelling.
                        default:
                            error = "data.txt contains the unsupported key '" + item.Substring(0, separator).Trim() + "'.";
                            return false;
                    }
                }
            }

            // Required values are checked after every line has been read, so the order of keys in
            // the file does not matter.
            if (string.IsNullOrWhiteSpace(server))
            {
                error = "data.txt is missing the server name.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(database))
            {
                error = "data.txt is missing the database name.";
                return false;
            }

            // Only an explicit false is rejected. An omitted integrated key stays null and is
            // treated as Windows authentication, so the resulting profile always carries true.
            if (integratedSecurity == false)
            {
                error = "data.txt supports Windows authentication only; integrated must be true.";
                return false;
            }

            profile = new DatabaseConnectionProfile(server, database, true);
            return true;
        }

        /// <summary>
        /// Throws instead of returning false. The output is three keys under two comment lines,
        /// exactly what TryParse accepts; the self-test's round-trip read depends on this.
        /// </summary>
        internal static void Write(DatabaseConnectionProfile profile, string path)
        {
            if (profile == null)
                throw new ArgumentNullException("profile");
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException("path");
            if (string.IsNullOrWhiteSpace(profile.ServerName)
                || string.IsNullOrWhiteSpace(profile.DatabaseName))
                throw new InvalidOperationException("data.txt needs a server name and a database name.");
            if (!profile.IntegratedSecurity)
                throw new InvalidOperationException("data.txt supports Windows authentication only.");

            // A relative path is resolved against the working directory first, so that its folder
            // can be found and created.
            var fullPath = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var content = new StringBuilder();
            content.AppendLine("# Pharmacy Management connection settings");
            content.AppendLine("# server / database / integrated (Windows authentication only, no credentials)");
            content.AppendLine("server=" + profile.ServerName.Trim());
            content.AppendLine("database=" + profile.DatabaseName.Trim());
            content.AppendLine("integrated=" + (profile.IntegratedSecurity ? "true" : "false"));

            // Content goes to a sibling ".tmp" file, which is then swapped in with Replace or,
            // when no target exists yet, moved. The target therefore holds either the old or the
            // new text. Replace is given no backup path, so the old contents are discarded.
            var temporaryPath = fullPath + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, content.ToString(), new UTF8Encoding(false));
                if (File.Exists(fullPath))
                    File.Replace(temporaryPath, fullPath, null, true);
                else
                    File.Move(temporaryPath, fullPath);
            }
            finally
            {
                // Removes the temporary file if writing or swapping failed; after a successful
                // swap it no longer exists.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// Example: " Integrated__Security " becomes "integrated  security" and then "integrated
        /// security". No space is inserted into run-together words, so "initialcatalog" needs its
        /// own case.
        /// </summary>
        private static string NormalizeKey(string key)
        {
            var normalized = (key ?? string.Empty).Trim().ToLowerInvariant().Replace('_', ' ');
            while (normalized.Contains("  "))
                normalized = normalized.Replace("  ", " ");
            return normalized;
        }

        /// <summary>
        /// Removes only a matching pair of surrounding double quotes and trims again inside them,
        /// so "\" Pharmacy_qa \"" becomes "Pharmacy_qa". A lone quote character is kept.
        /// </summary>
        private static string Unquote(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                text = text.Substring(1, text.Length - 2).Trim();
            return text;
        }

        /// <summary>
        /// Words are compared ignoring case, while "1" and "0" must match exactly. Anything else,
        /// such as "maybe", returns false with the result false.
        /// </summary>
        private static bool TryParseBoolean(string value, out bool result)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Equals("true", StringComparison.OrdinalIgnoreCase)
                || text.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || text.Equals("sspi", StringComparison.OrdinalIgnoreCase)
                || text == "1")
            {
                result = true;
                return true;
            }

            if (text.Equals("false", StringComparison.OrdinalIgnoreCase)
                || text.Equals("no", StringComparison.OrdinalIgnoreCase)
                || text == "0")
            {
                result = false;
                return true;
            }

            result = false;
            return false;
        }
    }

    /// <summary>
    /// Deterministic proof for data.txt before it can be treated as the deployment
    /// enforcement boundary. Key/value and SQL connection-string entries are
    /// accepted; credentials and unknown settings are rejected.
    /// </summary>
    internal static class ConnectionDataFileSelfTests
    {
        /// <summary>
        /// Each case writes a file into a folder named with a fresh GUID and throws
        /// InvalidOperationException at the first failed expectation. PASS is printed only after
        /// every case succeeds, and the folder is removed afterwards on a best-effort basis.
        /// </summary>
        internal static void Verify()
        {
            var tempDirectory = Path.Combine(
                Path.GetTempPath(),
                "pharmacy-data-file-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDirectory);
            try
            {
                var keyValuePath = Path.Combine(tempDirectory, "key-value.txt");
                // The byte-order mark, CRLF endings and leading comment line exercise the mark
                // removal and comment skipping in TryParse.
                File.WriteAllText(
                    keyValuePath,
                    "\uFEFF# deployment connection\r\nserver=sqlhost.example\r\ndatabase=PharmacyManagement_qa\r\nintegrated=true\r\n",
                    new UTF8Encoding(true));
                DatabaseConnectionProfile profile;
                string error;
                Require(DataFileConnectionSettings.TryLoad(keyValuePath, out profile, out error), "valid key/value data.txt rejected: " + error);
                Require(profile.ServerName == "sqlhost.example" && profile.DatabaseName == "PharmacyManagement_qa" && profile.IntegratedSecurity,
                    "key/value data.txt changed the server, database or integrated value");

                var connectionStringPath = Path.Combine(tempDirectory, "connection-string.txt");
                File.WriteAllText(
                    connectionStringPath,
                    "Data Source=.;Initial Catalog=Pharmacy_qa;Integrated Security=True;Encrypt=True;TrustServerCertificate=True",
                    new UTF8Encoding(false));
                Require(DataFileConnectionSettings.TryLoad(connectionStringPath, out profile, out error), "valid connection-string data.txt rejected: " + error);
                Require(profile.ServerName == "." && profile.DatabaseName == "Pharmacy_qa" && profile.IntegratedSecurity,
                    "connection-string data.txt changed the parsed values");

                var missingDatabasePath = Path.Combine(tempDirectory, "missing-database.txt");
                File.WriteAllText(missingDatabasePath, "server=sqlhost.example\r\nintegrated=true", new UTF8Encoding(false));
                Require(!DataFileConnectionSettings.TryLoad(missingDatabasePath, out profile, out error) && error.Contains("database"),
                    "data.txt without a database name was accepted");

                var credentialsPath = Path.Combine(tempDirectory, "credentials.txt");
                // The parse stops at "user", the first credential key, so the error mentions
                // credentials before the password line is ever reached.
                File.WriteAllText(credentialsPath, "server=sqlhost.example\r\ndatabase=Pharmacy_qa\r\nuser=sa\r\npassword=never-store-this", new UTF8Encoding(false));
                Require(!DataFileConnectionSettings.TryLoad(credentialsPath, out profile, out error) && error.Contains("credentials"),
                    "data.txt with stored credentials was accepted");

                var unknownKeyPath = Path.Combine(tempDirectory, "unknown-key.txt");
                // "srvr" is not an accepted alias, so this must fail as an unsupported key rather
                // than being ignored.
                File.WriteAllText(unknownKeyPath, "server=sqlhost.example\r\ndatabase=Pharmacy_qa\r\nsrvr=typo", new UTF8Encoding(false));
                Require(!DataFileConnectionSettings.TryLoad(unknownKeyPath, out profile, out error) && error.Contains("unsupported"),
                    "data.txt with an unknown key was accepted silently");

                var badBooleanPath = Path.Combine(tempDirectory, "bad-boolean.txt");
                File.WriteAllText(badBooleanPath, "server=sqlhost.example\r\ndatabase=Pharmacy_qa\r\nintegrated=maybe", new UTF8Encoding(false));
                Require(!DataFileConnectionSettings.TryLoad(badBooleanPath, out profile, out error) && error.Contains("integrated"),
                    "data.txt with an invalid integrated value was accepted");

                var sqlAuthPath = Path.Combine(tempDirectory, "sql-auth.txt");
                File.WriteAllText(sqlAuthPath, "server=sqlhost.example\r\ndatabase=Pharmacy_qa\r\nintegrated=false", new UTF8Encoding(false));
                Require(!DataFileConnectionSettings.TryLoad(sqlAuthPath, out profile, out error) && error.Contains("Windows authentication"),
                    "data.txt accepted a non-Windows authentication mode the application cannot use");

                var writtenPath = Path.Combine(tempDirectory, "written.txt");
                var written = new DatabaseConnectionProfile("sqlhost.example", "SolrorioLite_Ultimate_Free_WithAccount", true);
                DataFileConnectionSettings.Write(written, writtenPath);
                var writtenContent = File.ReadAllText(writtenPath);
                // Searches the whole file, including the header comment lines that Write emits, so
                // those lines must never contain "user" or "password".
                Require(writtenContent.IndexOf("password", StringComparison.OrdinalIgnoreCase) < 0
                    && writtenContent.IndexOf("user", StringComparison.OrdinalIgnoreCase) < 0,
                    "written data.txt contains credential text");
                Require(DataFileConnectionSettings.TryLoad(writtenPath, out profile, out error)
                    && profile.ServerName == written.ServerName
                    && profile.DatabaseName == written.DatabaseName
                    && profile.IntegratedSecurity,
                    "written data.txt did not read back the same profile: " + error);

                // The precedence cases below assume ForceBuildConnectionProfile is off. When it is
                // on, every LoadOrDefault call returns the fallback profile.
                var precedenceDirectory = Path.Combine(tempDirectory, "precedence");
                Directory.CreateDirectory(precedenceDirectory);
                var deploymentPath = Path.Combine(precedenceDirectory, DataFileConnectionSettings.FileName);
                var savedSettingsPath = Path.Combine(precedenceDirectory, "runtime-settings.xml");
                var backupSettingsPath = Path.Combine(precedenceDirectory, "runtime-settings.previous.xml");
                DataFileConnectionSettings.Write(new DatabaseConnectionProfile("deployment-host", "Deployment_qa", true), deploymentPath);
                WriteProfileXml(savedSettingsPath, "saved-host", "Saved_qa");
                var fallbackProfile = new DatabaseConnectionProfile("fallback-host", "Fallback_qa", true);
                var resolvedProfile = RuntimeSettingsStore.LoadOrDefault(deploymentPath, savedSettingsPath, backupSettingsPath, fallbackProfile);
                Require(resolvedProfile.ServerName == "deployment-host" && resolvedProfile.DatabaseName == "Deployment_qa",
                    "data.txt did not outrank the saved runtime profile");
                var absentDeploymentPath = Path.Combine(precedenceDirectory, "missing-data.txt");
                resolvedProfile = RuntimeSettingsStore.LoadOrDefault(absentDeploymentPath, savedSettingsPath, backupSettingsPath, fallbackProfile);
                Require(resolvedProfile.ServerName == "saved-host" && resolvedProfile.DatabaseName == "Saved_qa",
                    "saved runtime profile was not used when data.txt is absent");
                var invalidDeploymentPath = Path.Combine(precedenceDirectory, "invalid-data.txt");
                // This file names only a server, so it fails for the missing database and the
                // resolver must move on to the saved XML profile.
                File.WriteAllText(invalidDeploymentPath, "server=deployment-host\r\n", new UTF8Encoding(false));
                resolvedProfile = RuntimeSettingsStore.LoadOrDefault(invalidDeploymentPath, savedSettingsPath, backupSettingsPath, fallbackProfile);
                Require(resolvedProfile.ServerName == "saved-host" && resolvedProfile.DatabaseName == "Saved_qa",
                    "invalid data.txt did not fall back to the saved runtime profile");
                resolvedProfile = RuntimeSettingsStore.LoadOrDefault(absentDeploymentPath, Path.Combine(precedenceDirectory, "absent.xml"),
                    Path.Combine(precedenceDirectory, "absent-previous.xml"), fallbackProfile);
                Require(resolvedProfile.ServerName == "fallback-host" && resolvedProfile.DatabaseName == "Fallback_qa",
                    "fallback profile was not used when no deployment or saved profile exists");

                Console.WriteLine("PASS data.txt: key/value and connection-string forms, credential and typo rejection, write round-trip, deployment precedence over saved profile.");
            }
            finally
            {
                try
                {
                    Directory.Delete(tempDirectory, true);
                }
                catch (IOException)
                {
                    // Best effort temporary cleanup in a managed test host.
                }
                catch (UnauthorizedAccessException)
                {
                    // Best effort temporary cleanup in a managed test host.
                }
            }
        }

        /// <summary>
        /// Writes the same XML shape that PublishProfileAtPath produces, so TryLoadProfile accepts
        /// it, without the session gate or the administrator check.
        /// </summary>
        private static void WriteProfileXml(string path, string server, string database)
        {
            var document = new XDocument(new XElement(
                "PharmacyRuntimeSettings",
                new XAttribute("version", "1"),
                new XElement("ServerName", server),
                new XElement("DatabaseName", database),
                new XElement("IntegratedSecurity", "true")));
            document.Save(path);
        }

        /// <summary>
        /// Turns a failed expectation into an exception so that Verify stops at the first broken
        /// case.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }

    internal static class DatabaseSettingsLauncher
    {
        /// <summary>Owns admin-elevation for the standalone settings workspace.</summary>
        internal static bool Open(IWin32Window owner)
        {
            // An administrator edits in this process through a modal dialog, which the using block
            // disposes when it closes. This is the only path that returns true.
            if (LocalAdministratorAccess.IsCurrentUserAdministrator())
            {
                using (var database = new DatabaseSettingsForm())
                {
                    database.ShowDialog(owner);
                }

                return true;
            }

            // The Arabic text goes through P, so it shows in English when that UI language is
            // active. Cancelling this prompt returns false without starting anything.
            var message = P("تعديل اتصال قاعدة البيانات يتطلب صلاحية مسؤول Windows لحماية بيانات الصيدلية. سيتم فتح نافذة إعداد مستقلة بعد موافقتك على طلب Windows.");
            if (AppNotifications.Show(
                    message,
                    P("فتح إعدادات قاعدة البيانات"),
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Information) != DialogResult.OK)
                return false;

            try
            {
                // Relaunches this same executable with the settings argument. The "runas" verb
                // asks Windows for elevation and needs UseShellExecute. The call does not wait, so
                // the new settings apply only after the operator restarts, as the following notice
                // says.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = "--database-settings",
                    UseShellExecute = true,
                    Verb = "runas"
                });
                AppNotifications.Show(
                    P("فُتحت نافذة إعدادات الاتصال بصلاحية مسؤول. احفظ التغيير فيها ثم أعد تشغيل النظام لاستخدام الاتصال الجديد."),
                    P("إعدادات قاعدة البيانات"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (System.ComponentModel.Win32Exception cancelled)
                when (cancelled.NativeErrorCode == 1223)
            {
                // The operator cancelled Windows elevation; the main session remains intact.
            }
            catch (Exception)
            {
                // Any other launch failure becomes a warning to the operator instead of
                // propagating to the caller.
                AppNotifications.Show(
                    P("تعذر فتح إعدادات قاعدة البيانات بصلاحية مسؤول. تأكد من السماح بطلب Windows ثم أعد المحاولة."),
                    P("إعدادات قاعدة البيانات"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            // Returns false after an elevated launch as well, because the change happens in
            // another process rather than in this session.
            return false;
        }

        /// <summary>
        /// Returns the Arabic text unchanged unless English is the active UI language, in which
        /// case it returns the catalog translation.
        /// </summary>
        private static string P(string arabicText)
        {
            if (!UiLanguageCatalog.IsEnglishActive)
                return arabicText;
            return UiLanguageCatalog.Translate(arabicText);
        }
    }

    /// <summary>
    /// Cannot be changed after construction. The constructor turns null into empty and trims, so
    /// ServerName and DatabaseName are never null or padded.
    /// </summary>
    internal sealed class DatabaseConnectionProfile
    {
        public string ServerName { get; private set; }
        public string DatabaseName { get; private set; }
        public bool IntegratedSecurity { get; private set; }

        /// <summary>
        /// Decided only by a case-insensitive database-name suffix. For example, "Pharmacy_QA" is a
        /// test name and "Pharmacy" is not.
        /// </summary>
        public bool IsTestEnvironment
        {
            get
            {
                var name = DatabaseName ?? string.Empty;
                return name.EndsWith("_qa", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("_test", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("_sandbox", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns the Arabic label for a test or a production environment, following
        /// IsTestEnvironment.
        /// </summary>
        public string EnvironmentNameAr
        {
            get { return IsTestEnvironment ? "اختبار" : "إنتاج"; }
        }

        public DatabaseConnectionProfile(
            string serverName,
            string databaseName,
            bool integratedSecurity)
        {
            ServerName = (serverName ?? string.Empty).Trim();
            DatabaseName = (databaseName ?? string.Empty).Trim();
            IntegratedSecurity = integratedSecurity;
        }
    }

    /// <summary>
    /// Persists a non-secret connection profile for the next start-up while
    /// preserving the connection configured in the installed .config.
    /// </summary>
    internal static class RuntimeSettingsStore
    {
        private const string FolderName = "PharmacyManagement";
        private const string FileName = "runtime-settings.xml";
        private const string BackupFileName = "runtime-settings.previous.xml";
        /// <summary>
        /// Name of the app setting that pins the default profile. Every reader below checks it
        /// first.
        /// </summary>
        private const string ForceBuildConnectionProfileSetting = "ForceBuildConnectionProfile";

        /// <summary>
        /// Only the text "true", in any case, forces the default. A missing setting reads as null
        /// and counts as not forced.
        /// </summary>
        internal static bool IsBuildConnectionProfileForced
        {
            get
            {
                return string.Equals(
                    System.Configuration.ConfigurationManager.AppSettings[ForceBuildConnectionProfileSetting],
                    "true",
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Lives under the machine-wide application-data folder, so every Windows user of the
        /// machine shares one saved profile.
        /// </summary>
        internal static string SettingsPath
        {
            get
            {
                var root = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(root, FolderName, FileName);
            }
        }

        internal static string DataFilePath
        {
            get { return DataFileConnectionSettings.DefaultPath; }
        }

        /// <summary>
        /// Checks only that the file exists. An invalid file still counts here;
        /// HasUnreadableDataFile covers that case.
        /// </summary>
        internal static bool HasDataFile
        {
            get
            {
                return !IsBuildConnectionProfileForced && DataFileConnectionSettings.Exists(DataFilePath);
            }
        }

        /// <summary>
        /// True when the file exists but TryLoad rejects it. Each read of this property re-reads
        /// and re-parses the file.
        /// </summary>
        internal static bool HasUnreadableDataFile
        {
            get
            {
                if (IsBuildConnectionProfileForced || !DataFileConnectionSettings.Exists(DataFilePath))
                    return false;

                DatabaseConnectionProfile ignoredProfile;
                string ignoredError;
                return !DataFileConnectionSettings.TryLoad(
                    DataFilePath,
                    out ignoredProfile,
                    out ignoredError);
            }
        }

        /// <summary>
        /// The earlier copy that File.Replace keeps beside the main XML file when the profile is
        /// republished.
        /// </summary>
        private static string BackupSettingsPath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(SettingsPath), BackupFileName);
            }
        }

        /// <summary>
        /// Either a valid main file or a valid earlier copy counts, because LoadOrDefault would use
        /// either one.
        /// </summary>
        internal static bool HasSavedProfile
        {
            get
            {
                if (IsBuildConnectionProfileForced)
                    return false;
                DatabaseConnectionProfile ignored;
                return TryLoadProfile(SettingsPath, out ignored)
                    || TryLoadProfile(BackupSettingsPath, out ignored);
            }
        }

        /// <summary>True when no valid data.txt is available and a runtime file exists, but no readable, valid profile is available.</summary>
        internal static bool HasUnreadableSavedProfile
        {
            // A valid text file outranks the saved files, so false is returned early in that case.
            // Otherwise the result is true only when the main XML exists and neither it nor the
            // earlier copy parses. If only the earlier copy exists, the result is false.
            get
            {
                if (IsBuildConnectionProfileForced)
                    return false;

                DatabaseConnectionProfile ignoredProfile;
                string ignoredError;
                if (DataFileConnectionSettings.TryLoad(DataFilePath, out ignoredProfile, out ignoredError))
                    return false;

                DatabaseConnectionProfile profile;
                return File.Exists(SettingsPath)
                    && !TryLoadProfile(SettingsPath, out profile)
                    && !TryLoadProfile(BackupSettingsPath, out profile);
            }
        }

        /// <summary>
        /// A safe source label for operators. It never contains the connection secret.
        /// </summary>
        internal static string ProfileSourceText
        {
            // Checks sources in the same order as LoadOrDefault and returns an Arabic label:
            // forced package, data file, invalid data file, saved setting, restored backup or
            // default. A data file that exists but fails to parse is reported as invalid before
            // the saved profiles are checked.
            get
            {
                if (IsBuildConnectionProfileForced)
                    return "حزمة QA ثابتة";

                DatabaseConnectionProfile ignoredProfile;
                string ignoredError;
                if (DataFileConnectionSettings.TryLoad(DataFilePath, out ignoredProfile, out ignoredError))
                    return "ملف data.txt";
                if (DataFileConnectionSettings.Exists(DataFilePath))
                    return "ملف data.txt غير صالح";

                if (TryLoadProfile(SettingsPath, out ignoredProfile))
                    return "إعداد محفوظ";
                if (TryLoadProfile(BackupSettingsPath, out ignoredProfile))
                    return "نسخة احتياطية مستعادة";
                return "إعداد افتراضي";
            }
        }

        /// <summary>
        /// Resolves with the installed locations: the data file beside the executable and the
        /// machine-wide XML profile and its earlier copy.
        /// </summary>
        internal static DatabaseConnectionProfile LoadOrDefault(
            DatabaseConnectionProfile fallback)
        {
            return LoadOrDefault(
                DataFilePath,
                SettingsPath,
                BackupSettingsPath,
                fallback);
        }

        /// <summary>
        /// Pure resolver used by runtime settings and self-tests. data.txt is checked
        /// first and never contains credentials. An absent/invalid file falls back to
        /// the saved runtime profile, then its previous copy, then the packaged default.
        /// </summary>
        internal static DatabaseConnectionProfile LoadOrDefault(
            string dataFilePath,
            string settingsPath,
            string backupSettingsPath,
            DatabaseConnectionProfile fallback)
        {
            // A null fallback is rejected even when the profile is forced, because that path
            // returns the fallback.
            if (fallback == null)
                throw new ArgumentNullException("fallback");
            if (IsBuildConnectionProfileForced)
                return fallback;

            DatabaseConnectionProfile deploymentProfile;
            string dataFileError;
            if (DataFileConnectionSettings.TryLoad(dataFilePath, out deploymentProfile, out dataFileError))
                return deploymentProfile;
            // Logs the parse error only when the file exists but is invalid, so a missing data
            // file falls through to the XML profiles without any log entry.
            if (DataFileConnectionSettings.Exists(dataFilePath))
                AppDiagnostics.Log("RuntimeSettingsDataFile", new InvalidOperationException(dataFileError));

            DatabaseConnectionProfile profile;
            if (TryLoadProfile(settingsPath, out profile))
                return profile;
            // Using the earlier copy is logged, so that reaching the recovery file can be traced
            // when the main file is damaged.
            if (TryLoadProfile(backupSettingsPath, out profile))
            {
                AppDiagnostics.Log("RuntimeSettingsRecovery", new InvalidOperationException(
                    "Using the previous valid runtime database profile."));
                return profile;
            }
            return fallback;
        }

        /// <summary>
        /// Missing, unreadable or malformed files, a wrong root element and a blank server or
        /// database all return false. Only IO, permission and XML errors are logged. Any other
        /// exception propagates. For IntegratedSecurity, every value other than "false" in any
        /// case, including "no", reads as true.
        /// </summary>
        private static bool TryLoadProfile(
            string path,
            out DatabaseConnectionProfile profile)
        {
            profile = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return false;

                var root = XDocument.Load(path, LoadOptions.None).Root;
                if (root == null || root.Name != "PharmacyRuntimeSettings")
                    return false;

                var server = (string)root.Element("ServerName");
                var database = (string)root.Element("DatabaseName");
                // Omitting the element is treated as integrated security.
                var integrated = !string.Equals(
                    (string)root.Element("IntegratedSecurity"),
                    "false",
                    StringComparison.OrdinalIgnoreCase);

                if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database))
                    return false;

                profile = new DatabaseConnectionProfile(server, database, integrated);
                return true;
            }
            catch (Exception ex)
                when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException)
            {
                AppDiagnostics.Log("RuntimeSettingsRead", ex);
                return false;
            }
        }

        /// <summary>
        /// Save calls this first, so a forced package fails before any file is touched.
        /// </summary>
        internal static void EnsureConnectionProfileCanBeChanged()
        {
            if (IsBuildConnectionProfileForced)
            {
                throw new InvalidOperationException(
                    "حزمة QA الثابتة لا تسمح بتغيير قاعدة التشغيل. استخدم حزمة التشغيل العادية لتعديل الإعدادات.");
            }
        }

        /// <summary>
        /// Checks run in order: forced, then local administrator, then the writes. The text file is
        /// written before the XML. Because LoadOrDefault prefers the text file, the new profile is
        /// read from it even if the XML publish throws afterwards.
        /// </summary>
        internal static void Save(DatabaseConnectionProfile profile)
        {
            if (profile == null)
                throw new ArgumentNullException("profile");
            EnsureConnectionProfileCanBeChanged();
            if (!LocalAdministratorAccess.IsCurrentUserAdministrator())
            {
                throw new UnauthorizedAccessException(
                    "تعديل إعدادات التشغيل مسموح فقط لمسؤول Windows المحلي.");
            }

            DataFileConnectionSettings.Write(profile, DataFilePath);
            PublishProfileAtPath(profile, SettingsPath);
        }

        /// <summary>
        /// Publishes one normalized, non-secret profile inside the shared commit gate,
        /// replaces the file atomically, and retains one earlier copy as recovery material.
        /// </summary>
        internal static void PublishProfileAtPath(
            DatabaseConnectionProfile profile,
            string targetPath)
        {
            // A null profile and a blank path both throw ArgumentNullException without naming the
            // parameter.
            if (profile == null || string.IsNullOrWhiteSpace(targetPath))
                throw new ArgumentNullException();

            // The directory creation, file swap and session clear all run inside the scope
            // returned by ChangeSession, which is disposed at the end of the block.
            using (SessionCommitGate.ChangeSession())
            {
                var directory = Path.GetDirectoryName(targetPath);
                Directory.CreateDirectory(directory);
                var temporaryPath = targetPath + ".tmp";
                // The earlier copy always takes the fixed backup name in the target's folder,
                // whatever the target is called. It is the one that BackupSettingsPath reads only
                // when the target is SettingsPath.
                var backupPath = Path.Combine(directory, BackupFileName);

                var document = new XDocument(
                    new XElement("PharmacyRuntimeSettings",
                        new XAttribute("version", "1"),
                        new XElement("ServerName", profile.ServerName),
                        new XElement("DatabaseName", profile.DatabaseName),
                        new XElement("IntegratedSecurity",
                            profile.IntegratedSecurity ? "true" : "false")));

                try
                {
                    document.Save(temporaryPath);
                    // Replace moves the current target into the backup, overwriting any older
                    // copy. The first publish uses Move, so no earlier copy exists until the
                    // second save.
                    if (File.Exists(targetPath))
                        File.Replace(temporaryPath, targetPath, backupPath, true);
                    else
                        File.Move(temporaryPath, targetPath);
                }
                finally
                {
                    // Removes the temporary file only when saving or swapping failed before it was
                    // consumed.
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                // A connection switch must own the next database authorization
                // session; never carry a role/company from the previous database.
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// SqlConnectionStringBuilder throws on a malformed string. A missing Initial Catalog
        /// becomes an empty database name. Unlike the text file, this keeps IntegratedSecurity as
        /// given, so the profile can be false here.
        /// </summary>
        internal static DatabaseConnectionProfile FromConnectionString(
            string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            return new DatabaseConnectionProfile(
                builder.DataSource,
                builder.InitialCatalog,
                builder.IntegratedSecurity);
        }
    }
}
