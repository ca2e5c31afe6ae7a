/*
 * Holds the process-wide login state and keeps session changes from overlapping sales commits.
 * StartAuthenticated, SecurityChanged and Clear take the write side of SessionCommitGate, bump a
 * shared revision counter, and raise SessionChanged only after releasing the lock. Commits take
 * the read side through Commit and recheck a caller-supplied predicate while holding it.
 * UiSessionSubscription turns SessionChanged into one callback per new revision on a form's UI
 * thread. Inside the caller's SQL transaction, SalesCommitAuthority rechecks that the sale's owner
 * still has the same name, role, security stamp and sales permissions.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static class SessionContext
    {
        /// <summary>
        /// Incremented by every login, clear and security change, so any value captured earlier
        /// stops matching once the session moves on; read through Interlocked so 64-bit reads are
        /// not torn.
        /// </summary>
        private static long sessionRevision;
        private static bool authenticated;
        /// <summary>
        /// The connection string that was current at login; IsAuthenticated compares it with the
        /// live one.
        /// </summary>
        private static string authenticationSource = string.Empty;
        private static bool solrorioCatalogMode;
        /// <summary>
        /// Forced to false unless solrorioCatalogMode is true; see StartAuthenticated.
        /// </summary>
        private static bool solrorioCatalogAllowed;

        public static string CurrentUser { get; private set; } = string.Empty;
        public static string CurrentRole { get; private set; } = string.Empty;
        public static string CurrentEmployeeId { get; private set; } = string.Empty;
        internal static string CurrentSecurityStamp { get; private set; } = string.Empty;
        internal static long CurrentSessionRevision => Interlocked.Read(ref sessionRevision);
        internal static long CurrentSolrorioUserId { get; private set; }
        internal static int CurrentSolrorioBranch { get; private set; }
        internal static bool IsSolrorioCatalogMode => solrorioCatalogMode;
        internal static bool IsSolrorioCatalogAllowed => solrorioCatalogAllowed;
        internal static bool IsVerifiedSession { get; private set; }
        internal static event EventHandler SessionChanged;
        public static bool IsAuthenticated
        {
            // A login remains valid only for the SQL Server connection that issued it.
            get
            {
                if (!authenticated)
                    return false;
                // Reading Database.ConnectionString may throw; that is treated as not
                // authenticated rather than propagated.
                try
                {
                    return string.Equals(
                        authenticationSource,
                        Database.ConnectionString,
                        StringComparison.Ordinal);
                }
                catch
                {
                    return false;
                }
            }
            private set => authenticated = value;
        }

        /// <summary>
        /// Passes the current revision as the expected one, so only a change made between reading
        /// it and taking the gate fails the check; the session is marked unverified and not in
        /// Solrorio mode.
        /// </summary>
        public static void Start(string userName, string role, string employeeId = null)
        {
            StartAuthenticated(
                userName,
                role,
                employeeId,
                Database.ConnectionString,
                CurrentSessionRevision,
                false,
                false,
                false);
        }
        /// <summary>
        /// Callers capture CurrentSessionRevision before doing their credential check and pass it
        /// as expectedRevision, so a login that raced with another login or Clear is rejected
        /// instead of overwriting the newer session.
        /// </summary>
        internal static void StartAuthenticated(
            string userName,
            string role,
            string employeeId,
            string authenticatedSource,
            long expectedRevision,
            bool solrorioMode = false,
            bool solrorioCatalogAllowed = false,
            bool verifiedSession = true,
            string securityStamp = null,
            long solrorioUserId = 0,
            int solrorioBranch = 0)
        {
            using (SessionCommitGate.ChangeSession())
            {
                // Under the write lock, so no commit holding the read side can observe the state
                // halfway through this update.
                if (string.IsNullOrWhiteSpace(authenticatedSource)
                    || !string.Equals(authenticatedSource, Database.ConnectionString, StringComparison.Ordinal)
                    || CurrentSessionRevision != expectedRevision)
                {
                    throw new System.UnauthorizedAccessException(
                        "تغير مصدر المصادقة أو جلسة المستخدم؛ أعد تسجيل الدخول.");
                }
                authenticationSource = authenticatedSource;
                Interlocked.Increment(ref sessionRevision);
                CurrentUser = string.IsNullOrWhiteSpace(userName) ? string.Empty : userName.Trim();
                CurrentRole = string.IsNullOrWhiteSpace(role) ? string.Empty : role.Trim();
                CurrentEmployeeId = string.IsNullOrWhiteSpace(employeeId) ? string.Empty : employeeId.Trim();
                // A security stamp is kept only outside Solrorio mode; Solrorio fields are kept only
                // inside it and zeroed otherwise.
                CurrentSecurityStamp = solrorioMode ? string.Empty : (securityStamp ?? string.Empty).Trim();
                CurrentSolrorioUserId = solrorioMode ? solrorioUserId : 0;
                CurrentSolrorioBranch = solrorioMode ? solrorioBranch : 0;
                // A blank user name yields an unauthenticated session even though the source and
                // revision were updated.
                IsAuthenticated = !string.IsNullOrWhiteSpace(CurrentUser);
                IsVerifiedSession = verifiedSession;
                solrorioCatalogMode = solrorioMode;
                // Catalog access can be allowed only while in Solrorio mode.
                SessionContext.solrorioCatalogAllowed = solrorioMode && solrorioCatalogAllowed;
                // Cached permission overrides belong to the previous user, so they are dropped
                // with the session.
                PermissionService.ClearCachedOverrides();
            }
            // Raised after the write lock is released, so handlers that start a commit or read the
            // session do not run while the gate is held.
            RaiseSessionChanged();
        }
        /// <summary>
        /// Bumps only the revision, which invalidates captured revisions and makes every
        /// UiSessionSubscription fire once, without altering who is logged in.
        /// </summary>
        internal static void SecurityChanged()
        {
            using (SessionCommitGate.ChangeSession())
            {
                Interlocked.Increment(ref sessionRevision);
            }
            RaiseSessionChanged();
        }

        private static void RaiseSessionChanged()
        {
            var handlers = SessionChanged;
            if (handlers == null)
                return;
            // Each handler is called on its own with its exceptions swallowed, so one failing
            // subscriber cannot stop the others or fail the session change; sender is null because
            // the source is static.
            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                try { handler(null, EventArgs.Empty); }
                catch { }
            }
        }
        /// <summary>
        /// Same order as StartAuthenticated: revision bump and reset under the write lock, then
        /// notification outside it.
        /// </summary>
        public static void Clear()
        {
            using (SessionCommitGate.ChangeSession())
            {
                Interlocked.Increment(ref sessionRevision);
                CurrentUser = string.Empty;
                CurrentRole = string.Empty;
                CurrentEmployeeId = string.Empty;
                CurrentSecurityStamp = string.Empty;
                CurrentSolrorioUserId = 0;
                CurrentSolrorioBranch = 0;
                IsAuthenticated = false;
                IsVerifiedSession = false;
                solrorioCatalogMode = false;
                solrorioCatalogAllowed = false;
                authenticationSource = string.Empty;
                PermissionService.ClearCachedOverrides();
            }
            RaiseSessionChanged();
        }
    }

    /// <summary>
    /// The instance stays alive only through its event subscriptions; Attach keeps no reference,
    /// and the form's Disposed event unhooks it.
    /// </summary>
    internal sealed class UiSessionSubscription : IDisposable
    {
        private readonly System.Windows.Forms.Form owner;
        private readonly Action changed;
        /// <summary>
        /// The thread that called Attach is taken as the form's UI thread, so Attach must run on
        /// that thread.
        /// </summary>
        private readonly int uiThread;
        private bool disposed;
        /// <summary>
        /// Last revision passed to the callback; starts at the revision current at Attach, so no
        /// callback fires until the session changes.
        /// </summary>
        private long notifiedRevision;

        private UiSessionSubscription(System.Windows.Forms.Form owner, Action changed)
        {
            this.owner = owner;
            this.changed = changed;
            notifiedRevision = SessionContext.CurrentSessionRevision;
            uiThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            SessionContext.SessionChanged += OnChanged;
            // A notification from another thread is dropped while the form has no handle; firing
            // again on HandleCreated delivers that missed revision once the handle exists.
            owner.HandleCreated += OnChanged;
            owner.Disposed += OnDisposed;
        }
        internal static void Attach(System.Windows.Forms.Form owner, Action changed)
        {
            // Both arguments are reported through one parameterless ArgumentNullException.
            if (owner == null || changed == null)
                throw new ArgumentNullException();
            if (owner.IsDisposed)
                return;
            new UiSessionSubscription(owner, changed);
        }
        private void OnChanged(object sender, EventArgs args)
        {
            if (disposed || owner.IsDisposed || owner.Disposing)
                return;
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != uiThread)
            {
                if (!owner.IsHandleCreated)
                    return;
                // Re-enters OnChanged on the UI thread, where the revision check runs; an
                // InvalidOperationException is ignored only when the form was disposed or lost its
                // handle meanwhile, and rethrown otherwise.
                try { owner.BeginInvoke((Action)(() => OnChanged(sender, args))); }
                catch (InvalidOperationException)
                    when (disposed || owner.IsDisposed || owner.Disposing || !owner.IsHandleCreated)
                { }
                return;
            }
            long revision = SessionContext.CurrentSessionRevision;
            // Deduplicates: if SessionChanged and HandleCreated both arrive for revision 7, the
            // callback runs only for the first.
            if (revision == notifiedRevision)
                return;
            notifiedRevision = revision;
            changed();
        }
        private void OnDisposed(object sender, EventArgs args)
        {
            Dispose();
        }
        /// <summary>
        /// Idempotent, so the form's Disposed event and any other caller can both dispose safely.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            SessionContext.SessionChanged -= OnChanged;
            owner.HandleCreated -= OnChanged;
            owner.Disposed -= OnDisposed;
        }
    }

    /// <summary>
    /// Reader-writer gate: many commits may hold the read side together, while a session change
    /// needs exclusive write access and waits for them to finish.
    /// </summary>
    internal static class SessionCommitGate
    {
        private static readonly System.Threading.ReaderWriterLockSlim gate = new System.Threading.ReaderWriterLockSlim(
            System.Threading.LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Number of threads waiting to change the session, readable while a commit is in progress.
        /// </summary>
        internal static int WaitingSessionChanges => gate.WaitingWriteCount;
        /// <summary>
        /// Returns a lease holding the read lock; the caller must dispose it after the commit so
        /// that waiting session changes can proceed.
        /// </summary>
        internal static IDisposable Commit(Func<bool> current)
        {
            if (current == null)
                throw new ArgumentNullException("current");
            gate.EnterReadLock();
            try
            {
                // Checked after the read lock is taken, so the session cannot change between this
                // check and the lease's release.
                if (!current())
                    throw new System.UnauthorizedAccessException("تغيرت الجلسة قبل الاعتماد. تحقق من المحاولة الأصلية.");
                return new Lease(false);
            }
            catch
            {
                // Releases the read lock when the predicate throws or returns false, so a failed
                // commit never leaves the gate held.
                gate.ExitReadLock();
                throw;
            }
        }
        internal static IDisposable ChangeSession()
        {
            // ReaderWriterLockSlim does not upgrade a plain read lock to a write lock, so a
            // session change from inside a commit on the same thread is refused here; a thread
            // already holding the write lock may nest.
            if (gate.IsReadLockHeld && !gate.IsWriteLockHeld)
                throw new InvalidOperationException("لا يمكن نشر جلسة جديدة داخل حد اعتماد مالي على الخيط نفسه.");
            gate.EnterWriteLock();
            return new Lease(true);
        }
        private sealed class Lease : IDisposable
        {
            private readonly bool writer;
            private bool disposed;
            internal Lease(bool writer)
            {
                this.writer = writer;
            }
            public void Dispose()
            {
                // Disposing twice must not exit the lock twice, which would throw or release a
                // hold owned by another lease.
                if (disposed)
                    return;
                disposed = true;
                if (writer)
                    gate.ExitWriteLock();
                else
                    gate.ExitReadLock();
            }
        }
    }

    /// <summary>
    /// Run inside the sales transaction; any exception here should abort the invoice.
    /// </summary>
    internal static class SalesCommitAuthority
    {
        // Must run inside the sales transaction: the employee and permission reads take HOLDLOCK.
        internal static void Acquire(
            SqlConnection connection,
            SqlTransaction transaction,
            PharmacyManagement.Application.SalesWriteIntent intent,
            bool posting)
        {
            if (connection == null || transaction == null || intent == null)
                throw new ArgumentNullException();
            var owner = intent.Owner;
            bool userMatches;
            bool roleMatches;
            using (var command = new SqlCommand(
                "SELECT EmpName,EmpRole,EmpPassword FROM dbo.EmployeeTb1 WITH(HOLDLOCK) WHERE EmpId=@Id;",
                connection, transaction))
            {
                // Looked up by the intent owner's employee id, not by the current session user.
                command.Parameters.Add("@Id", System.Data.SqlDbType.NVarChar, 50).Value = intent.OwnerEmployeeId;
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new System.UnauthorizedAccessException(
                            "تغير حساب صاحب محاولة البيع أو دوره؛ أعد تسجيل الدخول قبل المتابعة.");
                    string dbUser = Convert.ToString(reader[0]);
                    string dbRole = Convert.ToString(reader[1]);
                    string dbPassword = Convert.ToString(reader[2]);
                    // A second row for the same id counts as a mismatch and is rejected.
                    bool multiple = reader.Read();
                    userMatches = string.Equals(
                        dbUser.Trim(), owner.UserName.Trim(), StringComparison.OrdinalIgnoreCase);
                    // Roles are compared by EmployeeRoles.GetKind, so two role strings of the same
                    // kind count as equal.
                    roleMatches = EmployeeRoles.GetKind(dbRole) == EmployeeRoles.GetKind(owner.UserRole);
                    if (!userMatches || !roleMatches || multiple)
                        throw new System.UnauthorizedAccessException(
                            "تغير حساب صاحب محاولة البيع أو دوره؛ أعد تسجيل الدخول قبل المتابعة.");
                    // Only verified sessions carry a stamp, so unverified and Solrorio sessions
                    // skip the stamp comparison.
                    if (SessionContext.IsVerifiedSession)
                    {
                        var currentStamp = EmployeeSecurityStamp.Compute(
                            intent.OwnerEmployeeId,
                            dbUser,
                            dbPassword,
                            dbRole);
                        if (!EmployeeSecurityStamp.Matches(SessionContext.CurrentSecurityStamp, currentStamp))
                            throw new System.UnauthorizedAccessException(
                                "تغيرت بيانات أمان حساب البيع؛ أعد تسجيل الدخول قبل المتابعة.");
                    }
                }
            }
            // Manager roles skip the permission table; the match flags are already true here
            // because a mismatch threw above.
            if (userMatches && roleMatches && PermissionService.IsManagerRole(owner.UserRole))
                return;
            var overrides = new System.Collections.Generic.Dictionary<string, bool>(
                StringComparer.OrdinalIgnoreCase);
            // The THROW makes a missing permission table abort the transaction instead of reading
            // as no overrides.
            using (var command = new SqlCommand(
                "IF OBJECT_ID(N'dbo.EmployeeOperationPermissionsTb',N'U') IS NULL\n THROW 51120,N'مخطط الصلاحيات غير متاح للتحقق من اعتماد البيع.',1;\nSELECT OperationName,IsAllowed FROM dbo.EmployeeOperationPermissionsTb WITH(HOLDLOCK) WHERE EmpId=@Id;",
                connection,
                transaction))
            {
                command.Parameters.Add("@Id", System.Data.SqlDbType.NVarChar, 50).Value = intent.OwnerEmployeeId;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string name = reader.GetString(0);
                        // The dictionary ignores case, so rows named "Screen.Sales" and
                        // "screen.sales" count as duplicates and fail the invoice.
                        if (overrides.ContainsKey(name))
                            throw new System.InvalidOperationException("سجل الصلاحيات غير متسق؛ لم تُعتمد الفاتورة.");
                        overrides.Add(name, reader.GetBoolean(1));
                    }
                }
            }
            string role = owner.UserRole;
            bool isAllowed;
            // A null override leaves screen access to ResolveScreenAccess and the role's defaults.
            bool? screenOverride = overrides.TryGetValue("Screen.Sales", out isAllowed) ? isAllowed : (bool?)null;
            bool screenAllowed = PermissionService.ResolveScreenAccess(
                role, AppPermission.Sales, screenOverride);
            // An explicit PostSalesInvoice row wins; otherwise the role default applies.
            bool operationAllowed = overrides.TryGetValue(
                    AppOperation.PostSalesInvoice.ToString(), out isAllowed)
                ? isAllowed
                : PermissionService.GetRoleDefault(owner.UserRole, AppOperation.PostSalesInvoice);
            // Screen access is always required; the post permission only when posting. For
            // example, Screen.Sales=true with PostSalesInvoice=false passes a save but fails a
            // post.
            if (!screenAllowed || (posting && !operationAllowed))
                throw new System.UnauthorizedAccessException(
                    "تغيرت صلاحية البيع؛ لم تُعتمد فاتورة جديدة. تحقق من المحاولة المحفوظة بالصلاحية المناسبة.");
        }
    }
}
