/*
 * Ties frequent-medicine suggestions to one signed-in session and one database profile.
 * FrequentMedicineSessionFactory.Capture records the user, role, employee, session revision and
 * connection string at capture time. It builds a FrequentMedicineDesktopSession whose IsCurrent
 * check compares those recorded values with the live ones. The session reads ranked names from the
 * per-user preference store, asks the suggestion service for the matching medicines in batches,
 * and returns them with their counts as a FrequentMedicineSuggestionSnapshot.
 * FrequentMedicineCartRecorder queues successful cart additions and passes them one at a time to
 * the session on a background task, and it drops the queue once the session is no longer current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace telvitia
{
    sealed class FrequentMedicineSuggestionSnapshot
    {
        internal FrequentMedicineSuggestionSnapshot(IReadOnlyList<MedicineSearchItem> items, IDictionary<string, int> counts)
        {
            Items = items;
            // The counts are copied into a new ordinal dictionary, so later changes to the
            // caller's dictionary do not reach the snapshot.
            Counts = new ReadOnlyDictionary<string, int>(new Dictionary<string, int>(counts, StringComparer.Ordinal));
        }
        internal IReadOnlyList<MedicineSearchItem> Items { get; }
        internal IReadOnlyDictionary<string, int> Counts { get; }
    }

    sealed class FrequentMedicineDesktopSession
    {
        readonly FrequentMedicinePreferenceStore store;
        readonly FrequentMedicineSuggestionService service;
        readonly OperationActor actor;
        readonly Func<bool> current;
        /// <summary>
        /// Set to 1 once the context check fails and never reset, so a session that went stale
        /// stays stale even if the live values later match again.
        /// </summary>
        int invalidated;
        internal bool IsCurrent
        {
            get
            {
                if (Volatile.Read(ref invalidated) != 0) { return false; }
                // Only reached while the flag is still clear; a false result latches the flag.
                var value = current();
                if (!value) { Interlocked.Exchange(ref invalidated, 1); }
                // Reads the flag again so that an invalidation by another thread during current()
                // also yields false.
                return value && Volatile.Read(ref invalidated) == 0;
            }
        }
        void RequireCurrent() { if (!IsCurrent) { throw new OperationCanceledException("Frequent medicine context changed; reopen search."); } }
        internal FrequentMedicineDesktopSession(string user, string role, string preferenceDirectory, Func<bool> current,
            IFrequentMedicineSuggestionRepository repository)
        {
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(role)) { throw new ArgumentException("A signed-in actor is required."); }
            this.current = current ?? throw new ArgumentNullException(nameof(current));
            actor = new OperationActor { UserName = user, UserRole = role };
            store = new FrequentMedicinePreferenceStore(preferenceDirectory);
            // The service's actor check accepts only the captured user and role, compared
            // case-insensitively, and only while this session is current.
            service = new FrequentMedicineSuggestionService(repository,
                a => IsCurrent && string.Equals(a.UserName, user, StringComparison.OrdinalIgnoreCase) && string.Equals(a.UserRole, role, StringComparison.OrdinalIgnoreCase));
        }
        internal Task RecordCartAdditionAsync(string canonicalName)
        {
            RequireCurrent();
            // The store receives IsCurrent as a callback so it can abort between its own steps.
            // The call runs on the thread pool because the store waits on a mutex and does file
            // I/O.
            return Task.Run(() => store.RecordCartAddition(actor.UserName, canonicalName, () => IsCurrent));
        }
        internal async Task<FrequentMedicineSuggestionSnapshot> ReadAsync(CancellationToken token)
        {
            RequireCurrent();
            token.ThrowIfCancellationRequested();
            // Currency and the token are checked again after each await, since the signed-in
            // context can change while the load or a query is in progress.
            var preferences = await Task.Run(() => store.Load(actor.UserName, () => IsCurrent), token).ConfigureAwait(false);
            RequireCurrent();
            token.ThrowIfCancellationRequested();
            var result = new List<MedicineSearchItem>();
            // Names are sent 20 at a time in preference rank order until at least 20 items are
            // collected or the list runs out. Example: with 50 preferences and a first batch that
            // returns 15 items, names 20 to 39 are sent next, and the loop stops once the total
            // reaches 20 or more.
            for (var offset = 0; offset < preferences.Count && result.Count < 20; offset += 20)
            {
                var names = preferences.Skip(offset).Take(20).Select(x => x.Name).ToList().AsReadOnly();
                result.AddRange(await service.ReadNamedAsync(names, actor, token).ConfigureAwait(false));
                RequireCurrent();
                token.ThrowIfCancellationRequested();
            }
            // A batch can push the total past 20, so the result is cut back to the first 20.
            var items = result.Take(20).ToList().AsReadOnly();
            // Each returned medicine name is matched by ordinal equality to its preference entry,
            // which supplies that entry's selection count.
            var counts = items.ToDictionary(x => x.MedName, x => preferences.Single(p => p.Name == x.MedName).Count, StringComparer.Ordinal);
            RequireCurrent();
            return new FrequentMedicineSuggestionSnapshot(items, counts);
        }
    }
    static class FrequentMedicineSessionFactory
    {
        internal static FrequentMedicineDesktopSession Capture(Func<string> connectionProvider, string preferenceBaseDirectory = null,
            Func<bool> searchAccess = null, IFrequentMedicineSuggestionRepository repository = null)
        {
            if (connectionProvider == null) { throw new ArgumentNullException(nameof(connectionProvider)); }
            // The connection string is read once here; the currency check later compares it with a
            // fresh read.
            var connection = connectionProvider();
            var identity = new SqlConnectionStringBuilder(connection);
            // Both server and database must be named, because together they choose the preference
            // directory.
            if (string.IsNullOrWhiteSpace(identity.DataSource) || string.IsNullOrWhiteSpace(identity.InitialCatalog))
            { throw new ArgumentException("An explicit database profile is required."); }
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            var access = searchAccess ?? (() => PermissionService.CanOpen(AppPermission.Sales) || PermissionService.CanOpen(AppPermission.Purchases));
            // Compares the captured values with the live session on every call. A sign-out, or any
            // change of revision, user, role, employee or connection string, makes the session
            // stale, and so does losing search access, which by default means opening Sales or
            // Purchases.
            Func<bool> current = () =>
                SessionContext.IsAuthenticated && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connection, connectionProvider(), StringComparison.Ordinal)
                && access();
            // Server and database are trimmed and upper-cased before hashing, so one profile
            // written with different case or spacing maps to one directory.
            var profileKey = identity.DataSource.Trim().ToUpperInvariant() + "|" + identity.InitialCatalog.Trim().ToUpperInvariant();
            string hashedProfile;
            // The SHA-256 digest becomes a 64-character hex folder name under the base directory,
            // keeping the preferences of different databases apart.
            using (var algorithm = SHA256.Create()) { hashedProfile = BitConverter.ToString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(profileKey))).Replace("-", ""); }
            var directory = Path.Combine(preferenceBaseDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "frequent-medicines"), hashedProfile);
            return new FrequentMedicineDesktopSession(user, role, directory, current, repository ?? new PharmacyManagement.Infrastructure.SqlServer.SqlFrequentMedicineSuggestionRepository(() => new SqlConnection(connection)));
        }
    }

    sealed class FrequentMedicineCartRecorder
    {
        /// <summary>
        /// Caps the queued names; further additions are refused until the drain task catches up.
        /// </summary>
        const int MaximumPending = 128;
        readonly Func<bool> current;
        readonly Func<string, Task> record;
        readonly Action<Exception> report;
        readonly object gate = new object();
        readonly Queue<string> pending = new Queue<string>();
        Task completion = Task.CompletedTask;
        /// <summary>
        /// True while a drain task is running. It is guarded by gate, so at most one drain runs at
        /// a time.
        /// </summary>
        bool draining;

        internal FrequentMedicineCartRecorder(FrequentMedicineDesktopSession session, Action<Exception> report = null)
            : this(() => session.IsCurrent, name => session.RecordCartAdditionAsync(name), report)
        {
            if (session == null) { throw new ArgumentNullException(nameof(session)); }
        }
        internal FrequentMedicineCartRecorder(Func<bool> current, Func<string, Task> record, Action<Exception> report = null)
        {
            this.current = current ?? throw new ArgumentNullException(nameof(current));
            this.record = record ?? throw new ArgumentNullException(nameof(record));
            this.report = report;
        }
        internal bool TryRecordSuccessfulAddition(string canonicalName)
        {
            // The 200-character limit matches the name check in the preference store, so oversized
            // names are refused here rather than failing during the write.
            if (string.IsNullOrWhiteSpace(canonicalName) || canonicalName.Length > 200) { return false; }
            lock (gate)
            {
                // Returns false without queuing when the queue is full or the session is no longer
                // current.
                if (pending.Count >= MaximumPending || !IsCurrent()) { return false; }
                pending.Enqueue(canonicalName);
                // Starts a drain task only when none is running; completion then refers to that
                // task.
                if (!draining) { draining = true; completion = Task.Run(DrainAsync); }
                return true;
            }
        }
        /// <summary>
        /// Returns the most recent drain task, so callers can await the queue emptying.
        /// </summary>
        internal Task Completion { get { lock (gate) { return completion; } } }
        bool IsCurrent()
        {
            // An exception from the currency check is reported and treated as not current.
            try { return current(); }
            catch (Exception error) { Report(error); return false; }
        }
        async Task DrainAsync()
        {
            while (true)
            {
                string name;
                lock (gate)
                {
                    // A stale session discards the rest of the queue, so no names from the old
                    // context are written.
                    if (!IsCurrent()) { pending.Clear(); }
                    // draining is cleared under the same lock used for enqueuing, so a name added
                    // just after this sees false and starts a new drain.
                    if (pending.Count == 0) { draining = false; return; }
                    name = pending.Dequeue();
                }
                // Cancellation, such as the session going stale mid-write, is ignored. Other
                // failures are reported, and the loop continues with the next name.
                try { await record(name).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception error) { Report(error); }
            }
        }
        /// <summary>
        /// Exceptions from the report callback are swallowed so they cannot end the drain loop.
        /// </summary>
        void Report(Exception error) { try { report?.Invoke(error); } catch { } }
    }
}
