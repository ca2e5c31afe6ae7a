/*
 * Keeps each user's home workspace preferences, a mode plus an ordered list of visible module ids,
 * in one shared XML file under local application data, with one Profile element per user. Load
 * reads that file or its ".previous" backup and finds the user's profile. It drops ids not in the
 * catalog and falls back to Full mode with every module when data is missing or unreadable. Save
 * checks the ids, replaces the user's profile and writes a temporary file that is swapped in, so
 * the old copy becomes the backup. One lock makes loads and saves in this process run one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace telvitia
{
    internal sealed class HomeWorkspacePreferences
    {
        /// <summary>
        /// Null becomes an empty list, and blank ids and case-insensitive duplicates are dropped
        /// with the first spelling kept, so ["Sales", "sales", " ", "Dashboard"] becomes ["Sales",
        /// "Dashboard"].
        /// </summary>
        internal HomeWorkspacePreferences(HomeWorkspaceMode mode, IEnumerable<string> orderedVisibleModuleIds)
        {
            Mode = mode;
            OrderedVisibleModuleIds = (orderedVisibleModuleIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        internal HomeWorkspaceMode Mode { get; private set; }
        internal List<string> OrderedVisibleModuleIds { get; private set; }

        /// <summary>
        /// The constructor builds a new List, so changing the clone's list leaves the original
        /// unchanged.
        /// </summary>
        internal HomeWorkspacePreferences Clone()
        {
            return new HomeWorkspacePreferences(Mode, OrderedVisibleModuleIds);
        }
    }

    internal static class HomeWorkspacePreferencesStore
    {
        private const string FolderName = "PharmacyManagement";
        private const string FileName = "home-workspaces.xml";
        /// <summary>
        /// Shared by Load and Save so a read never sees a file half rewritten by a save in the same
        /// process.
        /// </summary>
        private static readonly object Sync = new object();

        internal static string SettingsPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName, FileName);
            }
        }

        internal static HomeWorkspacePreferences Load(string userName)
        {
            return Load(userName, SettingsPath);
        }

        internal static HomeWorkspacePreferences Load(string userName, string path)
        {
            lock (Sync)
            {
                var allIds = HomeWorkspaceModuleCatalog.AllIds();
                try
                {
                    if (string.IsNullOrWhiteSpace(path)) return DefaultPreferences();
                    var document = ReadDocumentOrBackup(path);
                    if (document == null) return DefaultPreferences();
                    var root = document.Root;
                    var normalizedUser = NormalizeUser(userName);
                    // Profiles match on the trimmed user attribute, ignoring case, and the first
                    // match wins.
                    var profile = root.Elements("Profile").FirstOrDefault(item =>
                        string.Equals(((string)item.Attribute("user") ?? string.Empty).Trim(), normalizedUser, StringComparison.OrdinalIgnoreCase));
                    if (profile == null) return DefaultPreferences();

                    HomeWorkspaceMode mode;
                    // A missing or unparsable mode attribute falls back to Full.
                    if (!Enum.TryParse((string)profile.Attribute("mode"), true, out mode)) mode = HomeWorkspaceMode.Full;
                    var valid = new HashSet<string>(allIds, StringComparer.OrdinalIgnoreCase);
                    // Ids not in the catalog are dropped, and repeats are removed ignoring case.
                    var ordered = profile.Elements("Module")
                        .Select(item => (string)item.Attribute("id"))
                        .Where(id => !string.IsNullOrWhiteSpace(id) && valid.Contains(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // A Custom profile with no valid modules counts as unset. Any other mode with
                    // no modules shows every catalog module.
                    if (mode == HomeWorkspaceMode.Custom && ordered.Count == 0) return DefaultPreferences();
                    return new HomeWorkspacePreferences(mode, ordered.Count == 0 ? allIds : ordered);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException)
                {
                    // Only IO, access and XML errors are caught and turned into defaults; other
                    // exceptions reach the caller.
                    AppDiagnostics.Log("HomeWorkspacePreferencesRead", ex);
                    return DefaultPreferences();
                }
            }
        }

        internal static void Save(string userName, HomeWorkspacePreferences preferences)
        {
            Save(userName, preferences, SettingsPath);
        }

        internal static void Save(string userName, HomeWorkspacePreferences preferences, string path)
        {
            if (preferences == null) throw new ArgumentNullException("preferences");
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("مسار حفظ مساحة العمل غير صالح.", "path");

            lock (Sync)
            {
                var validIds = new HashSet<string>(HomeWorkspaceModuleCatalog.AllIds(), StringComparer.OrdinalIgnoreCase);
                // Ids are checked against the catalog again, so unknown ids are dropped without an
                // error.
                var ordered = preferences.OrderedVisibleModuleIds.Where(validIds.Contains)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Throws before any file is touched, so a Custom layout with nothing visible is
                // never stored.
                if (preferences.Mode == HomeWorkspaceMode.Custom && ordered.Count == 0)
                    throw new InvalidOperationException("يجب إبقاء قسم واحد على الأقل في مساحة العمل المخصصة.");

                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                var document = LoadDocumentForUpdate(path);
                var root = document.Root;
                var normalizedUser = NormalizeUser(userName);
                var existing = root.Elements("Profile").FirstOrDefault(item =>
                    string.Equals(((string)item.Attribute("user") ?? string.Empty).Trim(), normalizedUser, StringComparison.OrdinalIgnoreCase));
                // The old profile is removed and the new one appended, so the user's profile moves
                // to the end of the root.
                if (existing != null) existing.Remove();

                // The user name is stored in its normalized form and the mode by its enum name,
                // the forms that Load reads back.
                var profile = new XElement("Profile", new XAttribute("user", normalizedUser), new XAttribute("mode", preferences.Mode));
                foreach (var id in ordered) profile.Add(new XElement("Module", new XAttribute("id", id)));
                root.Add(profile);

                var temporaryPath = path + ".tmp";
                var backupPath = path + ".previous";
                try
                {
                    document.Save(temporaryPath);
                    if (File.Exists(path))
                    {
                        // Swaps the new file in and keeps the replaced copy as ".previous". The
                        // true argument ignores metadata merge errors.
                        File.Replace(temporaryPath, path, backupPath, true);
                    }
                    else
                    {
                        // First save: there is no old copy to keep as a backup.
                        File.Move(temporaryPath, path);
                    }
                }
                finally
                {
                    // After a successful swap or move the temporary file is already gone. This
                    // removes it only when a step failed.
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
            }
        }

        private static XDocument LoadDocumentForUpdate(string path)
        {
            // When neither file is readable, a fresh root at version "1" is used, and saving it
            // overwrites the main file.
            return ReadDocumentOrBackup(path)
                ?? new XDocument(new XElement("HomeWorkspacePreferences", new XAttribute("version", "1")));
        }

        private static XDocument ReadDocumentOrBackup(string path)
        {
            // Tries the main file, then the backup. A file whose root is not
            // HomeWorkspacePreferences is skipped like a missing one.
            foreach (var candidatePath in new[] { path, path + ".previous" })
            {
                try
                {
                    if (!File.Exists(candidatePath)) continue;
                    var document = XDocument.Load(candidatePath, LoadOptions.None);
                    if (document.Root != null && document.Root.Name == "HomeWorkspacePreferences") return document;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException)
                {
                    AppDiagnostics.Log("HomeWorkspacePreferencesRecovery", ex);
                }
            }
            return null;
        }

        private static string NormalizeUser(string userName)
        {
            var normalized = (userName ?? string.Empty).Trim();
            // Blank or null names map to "anonymous", so all such users share one profile.
            return normalized.Length == 0 ? "anonymous" : normalized;
        }

        private static HomeWorkspacePreferences DefaultPreferences()
        {
            return new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds());
        }
    }
}
