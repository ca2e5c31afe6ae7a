/*
 * Keeps the last signed-in user name, and optionally a password, in a file encrypted with Windows
 * DPAPI for the current user, and migrates older storage when loading. LoadRememberedCredentials
 * moves a store found beside the executable into the per-user folder and imports a plaintext first
 * line from the legacy file. It then deletes the legacy files, decrypts the store and parses it;
 * anything unreadable or without a user name is deleted and reported as empty credentials.
 * Payloads are versioned text: v3 holds a Base64 user name, v4 adds a Base64 password, v2 is read
 * like v3 and rewritten, and unversioned text is taken whole as the name. When the build forces a
 * connection profile, all storage moves to a per-database folder and requires a test database.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace telvitia
{
    internal static class RememberMeService
    {
        /// <summary>
        /// Current encrypted store, kept in the per-user data folder, or found beside the
        /// executable for older installs.
        /// </summary>
        private const string FileName = "remembered-user.dat";
        /// <summary>
        /// Older plaintext file whose first line is a user name; it is read for migration and then
        /// removed.
        /// </summary>
        private const string LegacyFileName = "credentials.txt";
        private const string AppFolderName = "PharmacyManagement";

        /// <summary>
        /// Both properties are non-null when built through CreateCredentials; an empty user name
        /// means nothing is remembered.
        /// </summary>
        public sealed class RememberedCredentials
        {
            public string UserName { get; set; }
            public string Password { get; set; }
        }

        public static string LoadRememberedUser()
        {
            return LoadRememberedCredentials().UserName;
        }

        public static RememberedCredentials LoadRememberedCredentials()
        {
            // Read before anything is deleted, because DeleteLegacyCredentials below removes the
            // file this value comes from.
            var legacyUserName = ReadLegacyUserName();
            var dataPath = GetDataPath(FileName);
            var basePath = GetBasePath(FileName);

            // Moves a store left beside the executable into the per-user folder; a failed move is
            // ignored and loading continues. Under a forced profile both paths are the same, so
            // this never runs.
            if (!File.Exists(dataPath) && File.Exists(basePath))
            {
                TryMove(basePath, dataPath);
            }

            // With no current store, the legacy name is re-saved in the encrypted v3 format;
            // SaveRememberedUser also deletes the legacy files, so later loads take the encrypted
            // path.
            if (!File.Exists(dataPath) && !string.IsNullOrWhiteSpace(legacyUserName))
            {
                SaveRememberedUser(legacyUserName);
                return CreateCredentials(legacyUserName.Trim(), string.Empty);
            }

            DeleteLegacyCredentials();

            if (!File.Exists(dataPath))
            {
                return CreateCredentials(string.Empty, string.Empty);
            }

            try
            {
                // TryUnprotectText returns empty on any decryption failure; ParseCredentials turns
                // that into an empty name, and the file is then deleted below.
                var decoded = TryUnprotectText(File.ReadAllBytes(dataPath));
                var credentials = ParseCredentials(decoded);

                if (!string.IsNullOrWhiteSpace(credentials.UserName))
                {
                    // A v2 store is rewritten as v3; the returned object still carries the parsed
                    // name.
                    if (decoded.StartsWith("v2\n", StringComparison.Ordinal))
                    {
                        SaveRememberedUser(credentials.UserName);
                    }

                    return credentials;
                }

                TryDelete(dataPath);
                return CreateCredentials(string.Empty, string.Empty);
            }
            catch
            {
                TryDelete(dataPath);
                return CreateCredentials(string.Empty, string.Empty);
            }
        }

        public static void SaveRememberedUser(string userName)
        {
            // A blank name means forget everything, including any stored password.
            if (string.IsNullOrWhiteSpace(userName))
            {
                Clear();
                return;
            }

            DeleteLegacyCredentials();
            // The name is trimmed and then Base64-encoded, so line breaks inside it cannot split
            // the payload's lines.
            var payload = BuildUserPayload(userName.Trim());
            var encrypted = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(payload),
                optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser);
            var dataPath = GetDataPath(FileName);
            EnsureParentDirectory(dataPath);
            // Overwrites any previous store, so saving only a name drops a previously remembered
            // password.
            File.WriteAllBytes(dataPath, encrypted);
        }

        /// <summary>
        /// A blank password falls back to a name-only save, and a blank name clears the store even
        /// when a password is given; the password itself is stored untrimmed.
        /// </summary>
        public static void SaveRememberedCredentials(string userName, string password)
        {
            // An empty secret remains password-less.
            if (string.IsNullOrWhiteSpace(password))
            {
                SaveRememberedUser(userName);
                return;
            }

            if (string.IsNullOrWhiteSpace(userName))
            {
                Clear();
                return;
            }

            DeleteLegacyCredentials();
            // For the name ab and the password x, the three lines before encryption are v4, YWI=
            // and eA==.
            var payload = "v4\n"
                + EncodeLine(userName.Trim())
                + "\n"
                + EncodeLine(password);
            var encrypted = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(payload),
                optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser);
            var dataPath = GetDataPath(FileName);
            EnsureParentDirectory(dataPath);
            File.WriteAllBytes(dataPath, encrypted);
        }

        /// <summary>
        /// Removes the store in both locations it can occupy, plus the legacy files; deletion
        /// failures are ignored.
        /// </summary>
        public static void Clear()
        {
            TryDelete(GetDataPath(FileName));
            TryDelete(GetBasePath(FileName));
            DeleteLegacyCredentials();
        }

        private static void DeleteLegacyCredentials()
        {
            TryDelete(GetDataPath(LegacyFileName));
            TryDelete(GetBasePath(LegacyFileName));
        }

        private static string ReadLegacyUserName()
        {
            var basePath = GetBasePath(LegacyFileName);
            var text = ReadFirstLine(basePath);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            var dataPath = GetDataPath(LegacyFileName);
            return ReadFirstLine(dataPath);
        }

        /// <summary>
        /// Returns empty for a file that is missing, unreadable or empty; only the first line is
        /// used.
        /// </summary>
        private static string ReadFirstLine(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return string.Empty;
                }

                using (var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                {
                    return reader.ReadLine() ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string TryUnprotectText(byte[] encrypted)
        {
            try
            {
                var bytes = ProtectedData.Unprotect(
                    encrypted,
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser);
                // Trim strips surrounding whitespace and line breaks before the version header is
                // checked.
                return Encoding.UTF8.GetString(bytes).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static RememberedCredentials ParseCredentials(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return CreateCredentials(string.Empty, string.Empty);
            }

            // Normalizes CRLF so the header compares without a trailing carriage return; lines
            // beyond those a version needs are ignored.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            // v2 and v3 share one layout: the header, then the Base64 user name.
            if (lines.Length >= 2 && (lines[0] == "v3" || lines[0] == "v2"))
            {
                return CreateCredentials(DecodeLine(lines[1]), string.Empty);
            }

            if (lines.Length >= 3 && lines[0] == "v4")
            {
                return CreateCredentials(DecodeLine(lines[1]), DecodeLine(lines[2]));
            }

            // Version one credentials were plaintext, one per line.
            return CreateCredentials(text.Trim(), string.Empty);
        }

        private static string BuildUserPayload(string userName)
        {
            return "v3\n" + EncodeLine(userName);
        }

        private static string EncodeLine(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// Invalid Base64 yields an empty string; for the name line this makes
        /// LoadRememberedCredentials delete the store.
        /// </summary>
        private static string DecodeLine(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty));
            }
            catch
            {
                return string.Empty;
            }
        }

        private static RememberedCredentials CreateCredentials(string userName, string password)
        {
            return new RememberedCredentials
            {
                UserName = userName ?? string.Empty,
                Password = password ?? string.Empty
            };
        }

        /// <summary>
        /// Normally resolves to LocalApplicationData under AppFolderName. With a forced build
        /// profile it throws unless the database is a test one. It then keys the folder by a
        /// SHA-256 of the length-prefixed server and database names, written as 64 uppercase hex
        /// characters, so each test database keeps separate state.
        /// </summary>
        private static string GetDataPath(string fileName)
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced)
            {
                return Path.Combine(localApp, AppFolderName, fileName);
            }

            var profile = Database.GetConnectionProfile();
            if (!profile.IsTestEnvironment)
            {
                throw new InvalidOperationException("Pinned remembered-user state requires a test database.");
            }

            using (var identity = new MemoryStream())
            {
                // This is cache selection only.
                using (var writer = new BinaryWriter(identity, Encoding.UTF8, leaveOpen: true))
                {
                    writer.Write(profile.ServerName);
                    writer.Write(profile.DatabaseName);
                }

                using (var hasher = SHA256.Create())
                {
                    var hash = BitConverter.ToString(hasher.ComputeHash(identity.ToArray()))
                        .Replace("-", string.Empty);
                    return Path.Combine(localApp, AppFolderName, "Qa", hash, fileName);
                }
            }
        }

        /// <summary>
        /// Under a forced profile there is no separate location beside the executable, so both
        /// helpers return the same path.
        /// </summary>
        private static string GetBasePath(string fileName)
        {
            if (RuntimeSettingsStore.IsBuildConnectionProfileForced)
            {
                return GetDataPath(fileName);
            }

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>
        /// When the target already exists, the source is deleted instead of overwriting the target;
        /// all errors are swallowed.
        /// </summary>
        private static void TryMove(string sourcePath, string targetPath)
        {
            try
            {
                EnsureParentDirectory(targetPath);
                if (File.Exists(targetPath))
                {
                    TryDelete(sourcePath);
                    return;
                }

                File.Move(sourcePath, targetPath);
            }
            catch
            {
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the folder chain on first save; Directory.CreateDirectory does nothing when it
        /// already exists.
        /// </summary>
        private static void EnsureParentDirectory(string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
