/*
 * Stores each signed-in user's inventory alert thresholds (a low-stock count and an expiry window
 * in days) as one small XML file per user, server and database, in a local folder. The factory
 * takes a snapshot of the session and connection target and builds a check that stays true only
 * while those values are unchanged and inventory access is allowed. The session runs loads and
 * saves on the thread pool through the store. The store locks each scope with a named mutex and
 * re-runs the check around every operation. A save writes a temp file, then replaces the old file
 * or moves the temp into place.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace telvitia
{
    internal sealed class InventoryAlertPreferenceStore
    {
        private readonly string directory;
        internal InventoryAlertPreferenceStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) { throw new ArgumentException("Preference directory required."); }
            // The path is made absolute so that relative and absolute spellings of one folder give
            // the same mutex name.
            this.directory = Path.GetFullPath(directory);
        }
        /// <summary>
        /// Returns the SHA-256 digest as 64 uppercase hex characters, which are safe to use in file
        /// and mutex names.
        /// </summary>
        private static string Hash(string value)
        {
            using (var sha = SHA256.Create())
            { return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", string.Empty); }
        }
        private static string Scope(string user, string server, string database)
        {
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database)) { throw new ArgumentException("Signed-in user and pinned database required."); }
            var material = new StringBuilder();
            // Each part is prefixed by its length, so user "ab" with server "c" gives "2:AB1:C…"
            // and cannot collide with "a" and "bc". User and server are case-folded; the database
            // name keeps its case.
            foreach (var part in new[] { user.Trim().ToUpperInvariant(), server.Trim().ToUpperInvariant(), database.Trim() })
            { material.Append(part.Length).Append(':').Append(part); }
            return Hash(material.ToString());
        }
        /// <summary>
        /// A false or missing check is reported as cancellation, not as an error.
        /// </summary>
        private static void Current(Func<bool> current)
        {
            if (current == null || !current()) { throw new OperationCanceledException("Inventory alert preference context changed."); }
        }
        private T Locked<T>(string scope, Func<bool> current, Func<T> operation)
        {
            // Checked before waiting, so a stale context never queues for the lock.
            Current(current);
            // The name hashes the upper-cased folder plus the scope, so every store on the same
            // folder and scope shares one lock.
            using (var mutex = new Mutex(false, "Local\\PharmacyManagement.InventoryAlertPreference." + Hash(directory.ToUpperInvariant() + "|" + scope)))
            {
                // owns records whether the mutex was acquired, so the finally block releases only
                // a held mutex.
                bool owns = false;
                try
                {
                    // An abandoned mutex still passes ownership to this thread, so the operation
                    // goes ahead.
                    try { owns = mutex.WaitOne(3000); }
                    catch (AbandonedMutexException) { owns = true; }
                    if (!owns) { throw new TimeoutException("Inventory alert preference is busy."); }
                    // Checked again because the context may have changed during the wait of up to
                    // three seconds.
                    Current(current);
                    var value = operation();
                    Current(current);
                    return value;
                }
                finally { if (owns) { mutex.ReleaseMutex(); } }
            }
        }
        internal InventoryAlertPreferences Load(string user, string server, string database, Func<bool> current)
        {
            var scope = Scope(user, server, database);
            return Locked(scope, current, () =>
            {
                var path = Path.Combine(directory, scope + ".xml");
                // With no file, the defaults are a low-stock count of 10 and 30 expiry days.
                if (!File.Exists(path)) { return new InventoryAlertPreferences(10, 30); }
                // DTDs are refused, nothing external is resolved, and the character cap matches
                // the byte limit checked below.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8192 };
                XDocument doc;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    // The size is checked before parsing, so an oversized file is rejected unread.
                    if (stream.Length > 8192) { throw new InvalidDataException("Inventory alert preference exceeds size limit."); }
                    using (var reader = XmlReader.Create(stream, settings)) { doc = XDocument.Load(reader); }
                }
                var root = doc.Root;
                // Requires an empty InventoryAlerts element with exactly four attributes and
                // Version "1". Its Scope must match the computed hash, so a file copied from
                // another scope is rejected.
                if (root == null || root.Name != "InventoryAlerts" || root.HasElements || !string.IsNullOrWhiteSpace(root.Value) || root.Attributes().Count() != 4 ||
                    (string)root.Attribute("Version") != "1" || (string)root.Attribute("Scope") != scope)
                { throw new InvalidDataException("Inventory alert preference owner/schema invalid."); }
                int low;
                int expiry;
                // NumberStyles.None allows only digits, so "-5", " 7" and "+3" fail, and so does a
                // value that overflows int. Expiry must be 0–3650; low stock only needs to be
                // non-negative.
                if (!int.TryParse((string)root.Attribute("LowStock"), NumberStyles.None, CultureInfo.InvariantCulture, out low) ||
                    !int.TryParse((string)root.Attribute("ExpiryDays"), NumberStyles.None, CultureInfo.InvariantCulture, out expiry) || low < 0 || expiry < 0 || expiry > 3650)
                { throw new InvalidDataException("Inventory alert preference limits invalid."); }
                return new InventoryAlertPreferences(low, expiry);
            });
        }
        internal void Save(string user, string server, string database, InventoryAlertPreferences value, Func<bool> current)
        {
            if (value == null) { throw new ArgumentNullException("value"); }
            var scope = Scope(user, server, database);
            Locked(scope, current, () =>
            {
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, scope + ".xml");
                // The GUID makes each temp name unique. CreateNew below fails instead of
                // overwriting if the name exists.
                var temp = Path.Combine(directory, scope + "." + Guid.NewGuid().ToString("N") + ".tmp");
                // The finally block deletes the temp file if any step fails or the context check
                // throws. After a successful replace or move, the temp no longer exists.
                try
                {
                    var doc = new XDocument(new XElement("InventoryAlerts",
                        new XAttribute("Version", "1"), new XAttribute("Scope", scope),
                        new XAttribute("LowStock", value.LowStock.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("ExpiryDays", value.ExpiryDays.ToString(CultureInfo.InvariantCulture))));
                    using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // CloseOutput is false so the stream stays open for the disk flush that
                        // follows.
                        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false }))
                        { doc.Save(writer); }
                        // Flush(true) pushes the bytes to disk before the temp takes the real
                        // file's place.
                        stream.Flush(true);
                    }
                    // This is the last check before the real file is touched. If it throws, the
                    // existing preferences stay as they were.
                    Current(current);
                    if (File.Exists(path)) { File.Replace(temp, path, null); }
                    else { File.Move(temp, path); }
                    // The return value exists only to fit the generic Locked signature.
                    return true;
                }
                finally { if (File.Exists(temp)) { File.Delete(temp); } }
            });
        }
    }
    internal sealed class InventoryAlertPreferenceSession
    {
        private readonly InventoryAlertPreferenceStore store;
        private readonly string user;
        private readonly string server;
        private readonly string database;
        private readonly Func<bool> current;
        /// <summary>
        /// 0 while valid, 1 once the context has failed; it is never reset, so a session cannot
        /// become current again.
        /// </summary>
        private int invalidated;
        internal bool IsCurrent
        {
            get
            {
                if (Volatile.Read(ref invalidated) != 0) { return false; }
                // The failure is latched, so later calls return false without running the check
                // again.
                if (!current()) { Interlocked.Exchange(ref invalidated, 1); return false; }
                return Volatile.Read(ref invalidated) == 0;
            }
        }
        /// <summary>
        /// The identity values are not validated here; Scope rejects blanks on the first load or
        /// save.
        /// </summary>
        internal InventoryAlertPreferenceSession(string user, string server, string database, string directory, Func<bool> current)
        {
            this.user = user;
            this.server = server;
            this.database = database;
            this.current = current ?? throw new ArgumentNullException("current");
            store = new InventoryAlertPreferenceStore(directory);
        }
        internal void EnsureContext()
        {
            if (!IsCurrent) { throw new OperationCanceledException("Inventory alert preference context changed; reopen alerts."); }
        }
        internal async Task<InventoryAlertPreferences> LoadAsync(CancellationToken token)
        {
            EnsureContext();
            token.ThrowIfCancellationRequested();
            // Passing the token to Task.Run only cancels work that has not started; after that,
            // the store's own checks govern.
            var result = await Task.Run(() => store.Load(user, server, database, () => IsCurrent), token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Checked again after the await, so a result is not returned for a context that
            // changed meanwhile.
            EnsureContext();
            return result;
        }
        internal async Task SaveAsync(InventoryAlertPreferences value, CancellationToken token)
        {
            EnsureContext();
            token.ThrowIfCancellationRequested();
            // This check also includes the token, so cancelling before the final step of a save
            // abandons the write.
            await Task.Run(() => store.Save(user, server, database, value, () => !token.IsCancellationRequested && IsCurrent), token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            EnsureContext();
        }
    }
    internal static class InventoryAlertPreferenceSessionFactory
    {
        internal static InventoryAlertPreferenceSession Capture(Func<string> connectionProvider, string directory = null, Func<bool> inventoryAccess = null)
        {
            if (connectionProvider == null) { throw new ArgumentNullException("connectionProvider"); }
            // These values are captured once and compared later on every check.
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var connection = connectionProvider();
            // The connection string builder throws if the string is malformed.
            var builder = new SqlConnectionStringBuilder(connection);
            // A server and a database must be named explicitly, since both form part of the scope.
            if (string.IsNullOrWhiteSpace(builder.DataSource) || string.IsNullOrWhiteSpace(builder.InitialCatalog)) { throw new ArgumentException("Explicit inventory database profile required."); }
            Func<bool> access = inventoryAccess ?? (() => PermissionService.CanOpen(AppPermission.Inventory));
            // The connection provider is called again on every check, and an ordinal mismatch with
            // the captured string invalidates the session.
            Func<bool> currentSessionAndAccess = () => SessionContext.IsAuthenticated &&
                SessionContext.CurrentSessionRevision == revision &&
                string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(connection, connectionProvider(), StringComparison.Ordinal) && access();
            // By default, files go under the user's local application data folder.
            var session = new InventoryAlertPreferenceSession(user, builder.DataSource, builder.InitialCatalog,
                directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PharmacyManagement", "inventory-alert-preferences"), currentSessionAndAccess);
            // Fails at once if the context is already invalid, for example when inventory access
            // is denied.
            session.EnsureContext();
            return session;
        }
    }
}
