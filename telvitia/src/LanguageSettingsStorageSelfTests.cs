/*
 * Verifies that a failed UI language save leaves both the in-memory setting and the user.config
 * bytes unchanged. VerifyFileLock first calls RequireFreshOwnedCopy, which refuses to run unless
 * the token is a 32-digit GUID, the app runs from the matching work copy, the pinned test profile
 * is active and no user.config exists yet. For each of four prior values it saves that value, then
 * holds an exclusive lock on the file while TrySave("Arabic") runs and compares state. It then
 * retries after the lock is released and checks that English and unknown names are refused.
 * Failures of the locked save are tallied and reported after the prior language is restored, while
 * other Check failures throw at once.
 */
using System.Linq;

namespace telvitia
{
    internal static class LanguageSettingsStorageSelfTests
    {
        internal static void VerifyFileLock(string token)
        {
            string ownedConfigurationPath = RequireFreshOwnedCopy(token);
            var settings = telvitia.Properties.Setings.Default;
            string previousLanguage = settings.UiLanguage;
            bool restoreRequired = false;
            // Counts locked saves that reported success or changed memory or disk; they are
            // tallied instead of thrown so every prior value gets tried.
            int unchangedFailures = 0;
            int checkedCases = 0;
            try
            {
                // The mixed-case and unrecognised values check that preservation holds for raw
                // stored strings, not only for recognised names.
                foreach (string previous in new[] { "English", "eNgLiSh", "Legacy-Language", "Arabic" })
                {
                    settings.UiLanguage = previous;
                    settings.Save();
                    // Set only after the first save, so the finally block does not write a config
                    // when nothing was created.
                    restoreRequired = true;
                    Check(System.IO.File.Exists(ownedConfigurationPath), "Owned language provider did not create the expected file.");
                    byte[] originalBytes = System.IO.File.ReadAllBytes(ownedConfigurationPath);
                    bool rejected;
                    bool memoryPreserved;
                    // FileShare.None makes any other open of the file fail until this stream is
                    // disposed, so TrySave runs while the file cannot be written.
                    using (new System.IO.FileStream(ownedConfigurationPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None))
                    {
                        rejected = UiLanguageSettings.TrySave("Arabic");
                        memoryPreserved = settings.UiLanguage == previous;
                    }
                    byte[] currentBytes = System.IO.File.ReadAllBytes(ownedConfigurationPath);
                    bool bytesPreserved = originalBytes.SequenceEqual(currentBytes);
                    System.Console.WriteLine("Language save failure: previous=" + previous + "; saved=" + rejected + "; memoryPreserved=" + memoryPreserved + "; bytesPreserved=" + bytesPreserved);
                    // The expected outcome is rejected false with both memory and bytes unchanged;
                    // anything else counts as a failure.
                    if (rejected || !memoryPreserved || !bytesPreserved) unchangedFailures++;
                    Check(UiLanguageSettings.TrySave("Arabic"), "Language retry after owned lock release failed.");
                    // Reload rereads the file, so the check sees what was persisted and not just
                    // the in-memory value.
                    settings.Reload();
                    Check(settings.UiLanguage == "Arabic", "Language retry did not persist Arabic.");
                    byte[] preservedUnavailableBytes = System.IO.File.ReadAllBytes(ownedConfigurationPath);
                    // While IsEnglishAvailable is false, English and an unknown name must both be
                    // refused, and neither refusal may touch memory or the file.
                    Check(!UiLanguageSettings.TrySave("English") && !UiLanguageSettings.TrySave("Unknown") && !UiLanguageSettings.IsEnglishAvailable
                        && settings.UiLanguage == "Arabic" && preservedUnavailableBytes.SequenceEqual(System.IO.File.ReadAllBytes(ownedConfigurationPath)), "Unavailable language policy changed or modified settings.");
                    checkedCases++;
                }
            }
            finally
            {
                // The prior language is saved back only if this run created the config, then
                // reloaded to confirm it reached disk.
                if (restoreRequired)
                {
                    settings.UiLanguage = previousLanguage;
                    settings.Save();
                    settings.Reload();
                    Check(settings.UiLanguage == previousLanguage, "Owned language default was not restored.");
                }
            }
            if (unchangedFailures > 0) throw new System.InvalidOperationException("Language save failure changed memory or disk in " + unchangedFailures + " of " + checkedCases + " cases.");
            System.Console.WriteLine("PASS language settings file-lock failure: " + checkedCases + " raw prior values; memory and bytes preserved, retry persisted, unavailable languages refused, owned default restored; no UI/SQL/existing user config modified. SettingsPath=" + ownedConfigurationPath);
        }

        private static string RequireFreshOwnedCopy(string token)
        {
            System.Guid parsedToken;
            // The token must be a GUID in the 32-hex-digit N format, with no hyphens or braces.
            if (!System.Guid.TryParseExact(token, "N", out parsedToken)) throw new System.UnauthorizedAccessException("Owned language token required.");
            const string workCopyRoot = @"C:\PharmacyQA\work";
            string expectedCopy = System.IO.Path.Combine(workCopyRoot, "language-settings-save-lock-" + token);
            // The startup folder must equal the work-copy folder named after this token, compared
            // case-insensitively with any trailing separator trimmed.
            if (!string.Equals(System.IO.Path.GetFullPath(System.Windows.Forms.Application.StartupPath).TrimEnd(System.IO.Path.DirectorySeparatorChar), expectedCopy, System.StringComparison.OrdinalIgnoreCase))
                throw new System.UnauthorizedAccessException("Language lock verifier requires a fresh owned C copy.");
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced || !Database.GetConnectionProfile().IsTestEnvironment)
                throw new System.UnauthorizedAccessException("Language lock verifier requires the pinned QA profile.");
            // PerUserRoamingAndLocal resolves the local per-user user.config path; GetFullPath
            // normalises it for the prefix checks below.
            string configurationPath = System.IO.Path.GetFullPath(System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
            string localState = System.IO.Path.GetFullPath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            // The path must sit under LocalApplicationData on drive C, contain _Url_, end in
            // user.config and not exist yet, so the file the test writes is one it created.
            if (!configurationPath.StartsWith(localState, System.StringComparison.OrdinalIgnoreCase)
                || !string.Equals(System.IO.Path.GetPathRoot(configurationPath), @"C:\", System.StringComparison.OrdinalIgnoreCase)
                || configurationPath.IndexOf("_Url_", System.StringComparison.OrdinalIgnoreCase) < 0
                || !string.Equals(System.IO.Path.GetFileName(configurationPath), "user.config", System.StringComparison.OrdinalIgnoreCase)
                || System.IO.File.Exists(configurationPath))
                throw new System.UnauthorizedAccessException("Language verification refuses an existing or unowned user.config.");
            return configurationPath;
        }

        private static void Check(bool value, string message)
        {
            // Unlike Check in the header tests, this one keeps no counter.
            if (!value) throw new System.InvalidOperationException(message);
        }
    }
}
