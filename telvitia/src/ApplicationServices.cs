/*
 * Builds the service objects the desktop screens use, usually wrapped in a session that stays tied
 * to the database and the signed-in identity present when it was built. Most factories read
 * Database.ConnectionString and the SessionContext user, role, employee id and session revision
 * once, then close over those copies in a "current" predicate. Each call to that predicate
 * re-reads the same sources and adds live PermissionService checks, so a session built for one
 * context answers false once any of these values drifts. An actor-matching predicate layered on
 * current goes to the service, and on write paths GuardCommit or SessionCommitGate.Commit lets the
 * repository evaluate the rule again at commit time. A second group of static readonly services is
 * created once when the class initializes and compares actors against the live SessionContext,
 * with no captured connection or revision.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia {
    /// <summary>
    /// All members are static, and the state they read lives in Database, SessionContext and
    /// PermissionService, so each result depends on those at the moment of the call. The static
    /// readonly fields near the end are initialized once, in textual order, during type
    /// initialization. Passing Database.CreateConnection as a method group only creates a delegate,
    /// so no connection is opened at that point.
    /// </summary>
    internal static class ApplicationServices {
        /// <summary>
        /// The connection string is captured when this is called. The returned predicate is true
        /// only while Database.ConnectionString still matches it exactly, with an ordinal,
        /// case-sensitive comparison.
        /// </summary>
        internal static Func<bool> CaptureRuntimeConnectionContext() {
            var connection = Database.ConnectionString;
            // Example: if "Server=A" is captured and Database.ConnectionString later becomes
            // "server=A", the ordinal comparison treats the change of case as a different string
            // and the predicate turns false, even though the two may reach the same server.
            return () => string.Equals(connection, Database.ConnectionString, StringComparison.Ordinal);
        }

        /// <summary>
        /// This factory hands over a provider delegate instead of a captured string, so
        /// FrequentMedicineSessionFactory decides when, and how often, the connection string is
        /// read.
        /// </summary>
        internal static FrequentMedicineDesktopSession CreateFrequentMedicineSession() {
            return FrequentMedicineSessionFactory.Capture(() => Database.ConnectionString);
        }

        /// <summary>
        /// The string comes from the caller and is never compared with Database.ConnectionString.
        /// Credentials are therefore read from whatever database the caller names, and each
        /// SqlConnection is created only when the repository invokes its factory delegate.
        /// </summary>
        internal static ISolrorioAuthenticationService CreateSolrorioAuthenticationSession(string connectionString) {
            // Null, empty and whitespace-only strings all throw here, before any repository is
            // built. The same guard appears in the permission reader and schema probe factories
            // below.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("Authentication connection is required.", nameof(connectionString));
            return new SolrorioAuthenticationService(new SolrorioCredentialReadRepository(
                () => new SqlConnection(connectionString)));
        }

        /// <summary>
        /// HasLiveSolrorioCatalogAccess calls this on every catalog permission check, so each check
        /// works through a reader of its own that opens connections from the string given here.
        /// </summary>
        internal static SolrorioPermissionReadRepository CreateSolrorioPermissionReader(string connectionString) {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("Permission connection is required.", nameof(connectionString));
            return new SolrorioPermissionReadRepository(() => new SqlConnection(connectionString));
        }

        /// <summary>
        /// The probe receives a connection factory rather than an open connection, so it opens
        /// connections only when it actually needs them.
        /// </summary>
        internal static SolrorioSchemaProbe CreateSolrorioSchemaProbe(string connectionString) {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("Schema connection is required.", nameof(connectionString));
            return new SolrorioSchemaProbe(() => new SqlConnection(connectionString));
        }

        /// <summary>
        /// The branch filter lets every branch through outside catalog mode. In catalog mode only
        /// SessionContext.CurrentSolrorioBranch passes. Both the mode flag and the branch are read
        /// each time the filter runs, not when the service is built, so switching branches affects
        /// services that already exist.
        /// </summary>
        internal static IItemCatalogReadService CreateItemCatalogReadService() {
            return new ItemCatalogReadService(
                new SolrorioItemCatalogReadProvider(Database.CreateConnection,
                    branch => !SessionContext.IsSolrorioCatalogMode || branch == SessionContext.CurrentSolrorioBranch),
                CanReadItemCatalog);
        }

        /// <summary>
        /// Two separate gates are passed. General insights follow the item catalog rule, while
        /// inventory value uses CanReadInventoryValue, which returns false whenever catalog mode is
        /// on, so value figures are available only outside that mode.
        /// </summary>
        internal static IInventoryInsightReadService CreateInventoryInsightReadService() {
            return new InventoryInsightReadService(
                new SolrorioInventoryInsightReadProvider(Database.CreateConnection,
                    branch => !SessionContext.IsSolrorioCatalogMode || branch == SessionContext.CurrentSolrorioBranch),
                CanReadInventoryInsights, CanReadInventoryValue);
        }

        /// <summary>
        /// The provider filters branches like the other catalog readers, yet CanReadInvoiceHistory
        /// refuses every actor while catalog mode is on, so in practice the branch filter matters
        /// only if that gate changes.
        /// </summary>
        internal static IInvoiceHistoryReadService CreateInvoiceHistoryReadService() {
            return new InvoiceHistoryReadService(
                new SolrorioInvoiceHistoryReadProvider(Database.CreateConnection,
                    branch => !SessionContext.IsSolrorioCatalogMode || branch == SessionContext.CurrentSolrorioBranch),
                CanReadInvoiceHistory);
        }

        /// <summary>
        /// The live database check is supplied as the permission delegate, so in catalog mode every
        /// call to this overload runs a permission query. Outside catalog mode the delegate is not
        /// used after MatchesSolrorioActor's null test.
        /// </summary>
        internal static bool CanReadItemCatalog(OperationActor actor) {
            return CanReadItemCatalog(actor, HasLiveSolrorioCatalogAccess);
        }

        /// <summary>
        /// The permission delegate is a parameter so callers can supply the live database check.
        /// Passing null makes MatchesSolrorioActor return false, so the whole check fails.
        /// </summary>
        internal static bool CanReadItemCatalog(OperationActor actor,
            Func<long, bool> solrorioPermission) {
            if (!MatchesSolrorioActor(actor, solrorioPermission)) return false;
            // Outside catalog mode the local screen permission decides. In catalog mode the
            // per-user permission delegate decides instead.
            if (!SessionContext.IsSolrorioCatalogMode)
                return PermissionService.CanOpen(AppPermission.ManageMedicines);
            // MatchesSolrorioActor has already rejected a null delegate, so the call here cannot
            // fail on null. Example: in catalog mode with CurrentSolrorioUserId 42 this calls
            // solrorioPermission(42), which for the live overload becomes
            // HasCatalogSearchAccess(42) against the current connection string.
            return solrorioPermission(SessionContext.CurrentSolrorioUserId);
        }

        /// <summary>
        /// Insight reads reuse the item catalog rule unchanged, so any change to CanReadItemCatalog
        /// also changes who may read inventory insights.
        /// </summary>
        internal static bool CanReadInventoryInsights(OperationActor actor) {
            return CanReadItemCatalog(actor);
        }

        internal static bool CanReadInventoryValue(OperationActor actor) {
            // A delegate that always refuses is passed only to satisfy the null check in
            // MatchesSolrorioActor. Access here is then granted only outside catalog mode.
            if (!MatchesSolrorioActor(actor, _ => false)) return false;
            return !SessionContext.IsSolrorioCatalogMode
                && PermissionService.CanOpen(AppPermission.Accounting);
        }

        internal static bool CanReadInvoiceHistory(OperationActor actor) {
            // This uses the same refusing delegate as CanReadInventoryValue, only to satisfy
            // MatchesSolrorioActor's null check. After that, catalog mode denies, and outside it
            // either the Sales or the Accounting permission grants access.
            if (!MatchesSolrorioActor(actor, _ => false)) return false;
            return !SessionContext.IsSolrorioCatalogMode
                && (PermissionService.CanOpen(AppPermission.Sales)
                    || PermissionService.CanOpen(AppPermission.Accounting));
        }

        /// <summary>
        /// Null names and roles on either side are treated as empty strings, so an actor with a
        /// null name matches a session whose user is also null or empty.
        /// </summary>
        private static bool MatchesSolrorioActor(OperationActor actor, Func<long, bool> solrorioPermission) {
            // Rejecting a null delegate here is what lets CanReadItemCatalog invoke it later
            // without a check of its own. An unauthenticated session fails before any name or role
            // is compared.
            if (actor == null || !SessionContext.IsAuthenticated || solrorioPermission == null) return false;
            // Comparisons are ordinal and ignore case. Example: actor name "Admin" matches session
            // user "ADMIN", but "Admın" with a dotless i does not, because no culture-specific
            // folding is applied.
            if (!string.Equals(actor.UserName ?? string.Empty, SessionContext.CurrentUser ?? string.Empty,
                StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(actor.UserRole ?? string.Empty, SessionContext.CurrentRole ?? string.Empty,
                StringComparison.OrdinalIgnoreCase)) return false;
            // In catalog mode the actor also needs a positive catalog user id. Zero or a negative
            // id refuses access.
            return !SessionContext.IsSolrorioCatalogMode || SessionContext.CurrentSolrorioUserId > 0;
        }

        /// <summary>
        /// Any exception from the permission query is treated as no access. A database that is down
        /// therefore denies the catalog instead of throwing.
        /// </summary>
        private static bool HasLiveSolrorioCatalogAccess(long userId) {
            // Ids of zero or below, and calls made outside catalog mode, return false without
            // touching the database, so the query runs only for a positive id in catalog mode.
            if (userId <= 0 || !SessionContext.IsSolrorioCatalogMode) return false;
            try {
                // A new reader is built on every call against the current connection string. The
                // result is never cached, so a revoked permission takes effect on the next check.
                return CreateSolrorioPermissionReader(Database.ConnectionString).HasCatalogSearchAccess(userId);
            } catch {
                // The bare catch also swallows failures from building the reader, such as an empty
                // connection string rejected by CreateSolrorioPermissionReader, so such a string
                // reads as no access instead of an exception.
                return false;
            }
        }

        /// <summary>
        /// CancellationToken.None is passed, so the caller cannot cancel detection. The detector
        /// gets Database.CreateConnection itself, so connections follow whatever string is current
        /// when the detector opens them.
        /// </summary>
        internal static System.Threading.Tasks.Task<DatabaseCatalogKind> DetectCatalogKindAsync() {
            return new DatabaseCatalogKindDetector(Database.CreateConnection).DetectAsync(CancellationToken.None);
        }

        /// <summary>
        /// Passes the live connection string as the provider, so every freshness check re-reads
        /// Database.ConnectionString and compares it with the value captured at creation.
        /// </summary>
        internal static MedicineQuickSearchSession CreateMedicineQuickSearchSession() {
            return CreateMedicineQuickSearchSession(() => Database.ConnectionString);
        }

        /// <summary>
        /// The connection string and session identity are read once here. The returned session
        /// keeps comparing against these captured values.
        /// </summary>
        internal static MedicineQuickSearchSession CreateMedicineQuickSearchSession(Func<string> connectionStringProvider) {
            if (connectionStringProvider == null) throw new ArgumentNullException(nameof(connectionStringProvider));
            // The provider is called once here to capture the string, and again on every call to
            // current below, so a provider that returns different values over time ends the
            // session.
            var connectionString = connectionStringProvider();
            // The revision is only compared for equality, so any change to CurrentSessionRevision
            // ends this session, whatever direction it moves in.
            var sessionRevision = SessionContext.CurrentSessionRevision;
            var userName = SessionContext.CurrentUser;
            var userRole = SessionContext.CurrentRole;
            var employeeId = SessionContext.CurrentEmployeeId;
            // The provider is called again on every check, so when it points at a different
            // database the session stops being current.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == sessionRevision
                && string.Equals(userName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(userRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employeeId, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, connectionStringProvider(), StringComparison.Ordinal)
                && (PermissionService.CanOpen(AppPermission.Sales)
                    || PermissionService.CanOpen(AppPermission.Purchases));
            // The actor is built from the captured name and role, so it passes the canSearch
            // identity test for as long as the session context stays unchanged. canReadBarcode is
            // passed as null, and only canSearch carries the identity and context check.
            var actor = new OperationActor { UserName = userName, UserRole = userRole };
            // Passing null for canSearch leaves all searches to the canAccess predicate below.
            // That predicate combines the captured context with the actor's name and role.
            return new MedicineQuickSearchSession(new MedicineSearchService(
                new SqlMedicineSearchRepository(() => new SqlConnection(connectionString)), canReadBarcode: null,
                canSearch: candidate => current()
                    && string.Equals(candidate.UserName, userName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(candidate.UserRole, userRole, StringComparison.OrdinalIgnoreCase)),
                actor, current);
        }

        /// <summary>
        /// Equivalent to the editor overload with no editor condition, so only context and
        /// permissions decide whether posting is current.
        /// </summary>
        internal static VoucherPostSession CreateVoucherPostSession() {
            return CreateVoucherPostSessionForEditor(editorCurrent: null);
        }

        /// <summary>
        /// A null editorCurrent means no editor condition, so only the session context and
        /// permissions decide.
        /// </summary>
        internal static VoucherPostSession CreateVoucherPostSessionForEditor(Func<bool> editorCurrent) {
            // The posting factories use PermissionService.CanOpenFresh and CanExecuteFresh, while
            // the read factories further down use CanOpen and CanExecute. Keep the Fresh variants
            // if this predicate is changed, so that posting stays aligned with the journal and
            // status factories.
            var connectionString = Database.ConnectionString;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // Here editorCurrent is checked first. In the journal variant it is checked last, so
            // the editor delegate may or may not run depending on which factory is used.
            Func<bool> current = () => (editorCurrent == null || editorCurrent())
                && SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal)
                && PermissionService.CanOpenFresh(AppPermission.Accounting)
                && PermissionService.CanExecuteFresh(AppOperation.PostCashVoucher);
            // The repository receives current directly, plus a commit callback that runs
            // SessionCommitGate.Commit(current), so the whole context, including the editor
            // condition, is evaluated again at commit time. The service gate also needs a non-null
            // actor whose name and role match the captured ones.
            return new VoucherPostSession(new VoucherPostService(
                new SqlVoucherPostRepository(() => new SqlConnection(connectionString), current,
                    () => SessionCommitGate.Commit(current)),
                actor => actor != null && current()
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        /// <summary>
        /// Equivalent to the editor overload with no editor condition.
        /// </summary>
        internal static JournalPostSession CreateJournalPostSession() {
            return CreateJournalPostSessionForEditor(editorCurrent: null);
        }

        /// <summary>
        /// Same shape as the voucher factory, but it requires the PostAccountingEntry operation
        /// instead of PostCashVoucher.
        /// </summary>
        internal static JournalPostSession CreateJournalPostSessionForEditor(Func<bool> editorCurrent) {
            var connectionString = Database.ConnectionString;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // Because && short-circuits and the editor condition sits last, the editor delegate
            // runs only after every context and permission clause has passed. A failed earlier
            // clause means the editor delegate is not called at all.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal)
                && PermissionService.CanOpenFresh(AppPermission.Accounting)
                && PermissionService.CanExecuteFresh(AppOperation.PostAccountingEntry)
                && (editorCurrent == null || editorCurrent());
            // Wired the same way as the voucher posting session: current goes to the repository
            // both as a plain check and through SessionCommitGate.Commit for the commit step, and
            // the service's actor gate requires a matching, non-null actor.
            return new JournalPostSession(new JournalPostService(
                new SqlJournalPostRepository(() => new SqlConnection(connectionString), current,
                    () => SessionCommitGate.Commit(current)),
                actor => current()
                    && actor != null
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        /// <summary>
        /// Uses the live connection string as the provider, so the session compares against
        /// Database.ConnectionString on each check.
        /// </summary>
        internal static VoucherSubmissionStatusSession CreateVoucherSubmissionStatusSession() {
            return CreateVoucherSubmissionStatusSession(() => Database.ConnectionString);
        }

        internal static VoucherSubmissionStatusSession CreateVoucherSubmissionStatusSession(
            Func<string> connectionStringProvider) {
            // A null provider throws immediately here, whereas the customer factories further down
            // substitute the live connection string instead.
            if (connectionStringProvider == null) throw new ArgumentNullException(nameof(connectionStringProvider));
            var connectionString = connectionStringProvider();
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // Reading submission status needs the same rights as posting a cash voucher: the
            // Accounting screen and the PostCashVoucher operation, both checked through the Fresh
            // variants.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, connectionStringProvider(), StringComparison.Ordinal)
                && PermissionService.CanOpenFresh(AppPermission.Accounting)
                && PermissionService.CanExecuteFresh(AppOperation.PostCashVoucher);
            // The last argument is a key from InventoryPendingStore.CreateContextKey, built from
            // the captured connection, user, role and employee. State stored under it therefore
            // belongs to this exact combination, and a different user or database produces a
            // different key.
            return new VoucherSubmissionStatusSession(new VoucherSubmissionStatusService(
                new SqlVoucherSubmissionStatusRepository(() => new SqlConnection(connectionString)),
                actor => current()
                    && actor != null
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current,
                InventoryPendingStore.CreateContextKey(connectionString, user, role, employee));
        }

        /// <summary>
        /// Unlike the voucher status factory there is no provider overload here, so the captured
        /// string is always compared with Database.ConnectionString.
        /// </summary>
        internal static JournalSubmissionStatusSession CreateJournalSubmissionStatusSession() {
            var connectionString = Database.ConnectionString;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // Journal status checks require Accounting and PostAccountingEntry through the Fresh
            // permission calls, matching the journal posting factory.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal)
                && PermissionService.CanOpenFresh(AppPermission.Accounting)
                && PermissionService.CanExecuteFresh(AppOperation.PostAccountingEntry);
            // This uses the same InventoryPendingStore context key construction as the voucher
            // status session, so a voucher status session and a journal status session built in
            // the same context receive keys built from identical inputs.
            return new JournalSubmissionStatusSession(new JournalSubmissionStatusService(
                new SqlJournalSubmissionStatusRepository(() => new SqlConnection(connectionString)),
                actor => current()
                    && actor != null
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current,
                InventoryPendingStore.CreateContextKey(connectionString, user, role, employee));
        }

        /// <summary>
        /// Chart-of-accounts writes use CanOpen and CanExecute rather than the Fresh variants that
        /// the posting factories use.
        /// </summary>
        internal static AccountWriteSession CreateAccountWriteSession() {
            var connectionString = Database.ConnectionString;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal)
                && PermissionService.CanOpen(AppPermission.Accounting)
                && PermissionService.CanExecute(AppOperation.ManageChartOfAccounts);
            // Writes are checked twice: once when the service is called, and again inside the
            // repository's commit gate right before the commit.
            return new AccountWriteSession(new AccountWriteService(
                new SqlAccountWriteRepository(() => new SqlConnection(connectionString),
                    GuardCommit(actor => current()
                        && actor != null
                        && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase))),
                actor => current() && actor != null
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        /// <summary>
        /// Opening a journal document needs the Accounting screen plus either posting journal
        /// entries or viewing accounting reports.
        /// </summary>
        internal static JournalDocumentReadSession CreateJournalDocumentReadSession() {
            var connectionString = Database.ConnectionString;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            // Here the connection check uses ==, which for strings is the same ordinal,
            // case-sensitive comparison as string.Equals with StringComparison.Ordinal elsewhere
            // in this class.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && connectionString == Database.ConnectionString
                && PermissionService.CanOpen(AppPermission.Accounting)
                && (PermissionService.CanExecute(AppOperation.PostAccountingEntry)
                    || PermissionService.CanExecute(AppOperation.ViewAccountingReports));
            return new JournalDocumentReadSession(new JournalDocumentReadService(
                new SqlJournalDocumentReadRepository(() => new SqlConnection(connectionString)),
                actor => actor != null && current()
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        /// <summary>
        /// Editor lookups need only the Accounting screen, with no operation right, so any user who
        /// can open Accounting can read them while the context holds.
        /// </summary>
        internal static JournalEditorReadSession CreateJournalEditorReadSession() {
            var connectionString = Database.ConnectionString;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && connectionString == Database.ConnectionString
                && PermissionService.CanOpen(AppPermission.Accounting);
            return new JournalEditorReadSession(new JournalEditorLookupReadService(
                new SqlJournalEditorLookupReadRepository(() => new SqlConnection(connectionString)),
                actor => actor != null && current()
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        /// <summary>
        /// Voucher documents need the Accounting screen plus either PostCashVoucher or
        /// ViewAccountingReports.
        /// </summary>
        internal static VoucherDocumentReadSession CreateVoucherDocumentReadSession() {
            var connectionString = Database.ConnectionString;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && connectionString == Database.ConnectionString
                && PermissionService.CanOpen(AppPermission.Accounting)
                && (PermissionService.CanExecute(AppOperation.PostCashVoucher)
                    || PermissionService.CanExecute(AppOperation.ViewAccountingReports));
            return new VoucherDocumentReadSession(new VoucherDocumentReadService(
                new SqlVoucherDocumentReadRepository(() => new SqlConnection(connectionString)),
                actor => actor != null && current()
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        internal static AccountingReportsReadSession CreateAccountingReportsReadSession() {
            var connectionString = Database.ConnectionString;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            // Reports need Accounting plus ViewAccountingReports. Posting rights alone do not
            // grant access here, unlike the document and balance readers.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && connectionString == Database.ConnectionString
                && PermissionService.CanOpen(AppPermission.Accounting)
                && PermissionService.CanExecute(AppOperation.ViewAccountingReports);
            // The reports service and the lookup service share this one predicate, so both stop
            // working together when the context changes.
            Func<OperationActor, bool> matches = actor => actor != null
                && current()
                && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase);
            // Each of the two services gets its own SQL repository, and both open connections from
            // the same captured string, so they always read the database that was current at
            // creation.
            return new AccountingReportsReadSession(new AccountingReportsReadService(
                    new SqlAccountingReportsReadRepository(() => new SqlConnection(connectionString),
                        "1200", "1210",
                        "2100"),
                    matches),
                new AccountingLookupReadService(
                    new SqlAccountingLookupReadRepository(() => new SqlConnection(connectionString)),
                    matches),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        /// <summary>
        /// This factory captures nothing itself: the caller supplies the connection, actor, read
        /// rule and freshness check. The repository receives the connection string directly instead
        /// of a connection factory, unlike the other repositories here.
        /// </summary>
        internal static DailyOperationsReadService CreateDailyOperationsReadService(
            string connection,
            OperationActor actor,
            Func<OperationActor, string, bool> canRead,
            Func<bool> isCurrent) {
            return new DailyOperationsReadService(
                new SqlDailyOperationsReadRepository(connection),
                actor,
                canRead,
                isCurrent);
        }

        internal static GeneralLedgerReadSession CreateGeneralLedgerReadSession() {
            var connectionString = Database.ConnectionString;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            // The ledger session uses the same rights as the reports session: the Accounting
            // screen and ViewAccountingReports.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && connectionString == Database.ConnectionString
                && PermissionService.CanOpen(AppPermission.Accounting)
                && PermissionService.CanExecute(AppOperation.ViewAccountingReports);
            Func<OperationActor, bool> matches = actor => actor != null
                && current()
                && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase);
            // The repository is kept in a variable so the table-loading delegate below uses the
            // same instance as the ledger service.
            var ledgerRepository = new SqlGeneralLedgerReadRepository(
                () => new SqlConnection(connectionString));
            // The last argument lets the session load tables by calling LoadTableAsync on the same
            // repository instance, so those loads open connections from the captured string, like
            // the ledger service.
            return new GeneralLedgerReadSession(
                new GeneralLedgerReadService(ledgerRepository, matches),
                new AccountingLookupReadService(
                    new SqlAccountingLookupReadRepository(() => new SqlConnection(connectionString)),
                    matches),
                new OperationActor { UserName = user, UserRole = role }, current,
                (request, cancellation) => ledgerRepository.LoadTableAsync(request, cancellation));
        }

        /// <summary>
        /// Account balances accept either PostCashVoucher or ViewAccountingReports on top of the
        /// Accounting screen, the same combination as the voucher document reader.
        /// </summary>
        internal static AccountBalanceReadSession CreateAccountBalanceReadSession() {
            var connectionString = Database.ConnectionString;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && connectionString == Database.ConnectionString
                && PermissionService.CanOpen(AppPermission.Accounting)
                && (PermissionService.CanExecute(AppOperation.PostCashVoucher)
                    || PermissionService.CanExecute(AppOperation.ViewAccountingReports));
            return new AccountBalanceReadSession(new AccountBalanceReadService(
                new SqlAccountBalanceReadRepository(() => new SqlConnection(connectionString)),
                actor => actor != null && current()
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        /// <summary>
        /// Voucher history uses the same rights as voucher documents and balances, but compares the
        /// connection through string.Equals with an ordinal comparison rather than ==, with the
        /// same result.
        /// </summary>
        internal static VoucherHistoryReadSession CreateVoucherHistoryReadSession() {
            var connectionString = Database.ConnectionString;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal)
                && PermissionService.CanOpen(AppPermission.Accounting)
                && (PermissionService.CanExecute(AppOperation.PostCashVoucher)
                    || PermissionService.CanExecute(AppOperation.ViewAccountingReports));
            return new VoucherHistoryReadSession(new VoucherHistoryReadService(
                new SqlVoucherHistoryReadRepository(() => new SqlConnection(connectionString)),
                actor => actor != null && current()
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        internal static AccountingReadSession CreateAccountingReadSession() {
            var connectionString = Database.ConnectionString;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // The base predicate carries no permission, so context staleness and permission loss
            // can be told apart by the separate predicates built below.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal);
            // The base context check adds no permission. Lookups add Accounting access, and
            // history adds the posting or report rights on top of that.
            Func<OperationActor, bool> matches = actor => current()
                && actor != null
                && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase);
            // Example: a user who has Accounting but neither PostAccountingEntry nor
            // ViewAccountingReports gets lookupsAllowed true and historyAllowed false. Losing
            // Accounting makes both false, because historyAllowed calls lookupsAllowed first.
            Func<bool> lookupsAllowed = () => current() && PermissionService.CanOpen(AppPermission.Accounting);
            Func<bool> historyAllowed = () => lookupsAllowed()
                && (PermissionService.CanExecute(AppOperation.PostAccountingEntry)
                    || PermissionService.CanExecute(AppOperation.ViewAccountingReports));

            // Each service's gate ANDs the actor match with its permission predicate, so a
            // matching actor without the right permission is still refused.
            var lookups = new AccountingLookupReadService(
                new SqlAccountingLookupReadRepository(() => new SqlConnection(connectionString)),
                actor => matches(actor) && lookupsAllowed());
            var history = new JournalHistoryReadService(
                new SqlJournalHistoryReadRepository(() => new SqlConnection(connectionString)),
                actor => matches(actor) && historyAllowed());
            // The session receives lookupsAllowed and historyAllowed separately rather than the
            // base current, so it can report each area's availability on its own.
            return new AccountingReadSession(lookups, history,
                new OperationActor { UserName = user, UserRole = role }, lookupsAllowed, historyAllowed);
        }

        internal static MedicineSession CreateMedicineSession(
            Func<string> barcodeCandidateFactory = null) {
            // The connection and identity are captured once. Read and write differ only in the
            // permission clause added on top of matches.
            var connectionString = Database.ConnectionString;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal);
            Func<OperationActor, bool> matches = actor => current()
                && actor != null
                && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase);
            // Write access needs ManageMedicines. Reading also accepts Sales, so the sales screen
            // can read medicines but not change them.
            Func<OperationActor, bool> write = actor => matches(actor)
                && PermissionService.CanOpen(AppPermission.ManageMedicines);
            Func<OperationActor, bool> read = actor => matches(actor)
                && (PermissionService.CanOpen(AppPermission.ManageMedicines)
                    || PermissionService.CanOpen(AppPermission.Sales));
            // Commits run through GuardCommit(write), so the gate evaluates again the
            // ManageMedicines rule, not the wider read rule that Sales users satisfy.
            var repository = new SqlMedicineRepository(
                () => new SqlConnection(connectionString), GuardCommit(write));
            // The barcode factory is passed only when one is supplied. Otherwise the service
            // constructor's own default applies.
            return new MedicineSession(barcodeCandidateFactory == null
                    ? new MedicineService(repository, canManage: write, canRead: read)
                    : new MedicineService(repository, canManage: write,
                        barcodeCandidateFactory: barcodeCandidateFactory, canRead: read),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        internal static ManufacturerReadSession CreateManufacturerSession() {
            var connectionString = Database.ConnectionString;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // ManageManufacturers is part of current itself, so losing that permission makes the
            // session stale and blocks both reading and managing.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal)
                && PermissionService.CanOpen(AppPermission.ManageManufacturers);
            // allowed serves as both the management rule and the commit-gate rule, so the two
            // cannot drift apart in this factory.
            Func<OperationActor, bool> allowed = actor => current()
                && actor != null
                && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase);
            // This session is built with write access. The commit gate and canAccess both use the
            // same allowed predicate.
            return new ManufacturerReadSession(new ManufacturerService(
                new SqlManufacturerRepository(() => new SqlConnection(connectionString),
                    GuardCommit(allowed)),
                canManage: allowed), new OperationActor { UserName = user, UserRole = role }, current);
        }

        /// <summary>
        /// This uses the same captured context and ManageManufacturers requirement as
        /// CreateManufacturerSession, but the repository is built with no commit gate and
        /// management is refused outright.
        /// </summary>
        internal static ManufacturerReadSession CreateManufacturerReadSession() {
            var connectionString = Database.ConnectionString;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal)
                && PermissionService.CanOpen(AppPermission.ManageManufacturers);
            // canAccess always returns false, so this session can only read. canRead does not
            // check the actor for null.
            return new ManufacturerReadSession(new ManufacturerService(
                new SqlManufacturerRepository(() => new SqlConnection(connectionString)),
                canManage: actor => false,
                canRead: actor => current()
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        internal static CustomerMasterWriteSession CreateCustomerMasterWriteSession(
            Func<string> connectionStringProvider = null) {
            // A null provider falls back to the live Database.ConnectionString.
            connectionStringProvider = connectionStringProvider ?? (() => Database.ConnectionString);
            var connectionString = connectionStringProvider();
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // Example: a user who can open ManageManufacturers but not Sales passes the screen
            // clause, but still needs the ManageSalesCustomers operation, so screen access alone
            // is not enough.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, connectionStringProvider(), StringComparison.Ordinal)
                && (PermissionService.CanOpen(AppPermission.Sales)
                    || PermissionService.CanOpen(AppPermission.ManageManufacturers))
                && PermissionService.CanExecute(AppOperation.ManageSalesCustomers);
            Func<OperationActor, bool> allowed = actor => current()
                && actor != null
                && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase);
            // The two service predicates are the same allowed rule wrapped in new lambdas, and the
            // repository's commit gate uses allowed as well, so every check for this session
            // applies one rule.
            var service = new CustomerMasterWriteService(
                new SqlCustomerMasterWriteRepository(() => new SqlConnection(connectionString),
                    GuardCommit(allowed)),
                actor => allowed(actor), actor => allowed(actor));
            // The fingerprint is the uppercase hex of SHA-256 over the UTF-8 connection string, 64
            // characters long. It identifies the database without storing the connection string
            // itself.
            string fingerprint;
            // The hash object is disposable, hence the using block. The hash is computed once per
            // session from the captured string, not from later values of the provider.
            using (var algorithm = SHA256.Create())
                fingerprint = BitConverter.ToString(
                    algorithm.ComputeHash(Encoding.UTF8.GetBytes(connectionString))).Replace("-", string.Empty);
            return new CustomerMasterWriteSession(service,
                new OperationActor { UserName = user, UserRole = role }, fingerprint, current);
        }

        internal static SalesCustomerReferenceReadSession CreateSalesCustomerReferenceReadSession(
            Func<string> connectionStringProvider = null) {
            // As in the write session, a null provider falls back to the live
            // Database.ConnectionString instead of throwing.
            connectionStringProvider = connectionStringProvider ?? (() => Database.ConnectionString);
            var connectionString = connectionStringProvider();
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // The read predicate includes the actor check. The session predicate below repeats the
            // context check without the actor.
            Func<OperationActor, bool> allowed = actor => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, connectionStringProvider(), StringComparison.Ordinal)
                && PermissionService.CanOpen(AppPermission.Sales)
                && actor != null
                && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase);
            // The reference and credit services share allowed, so losing the Sales screen or any
            // change of context refuses both together.
            return new SalesCustomerReferenceReadSession(
                new CustomerReferenceReadService(new SqlCustomerReferenceReadRepository(
                    () => new SqlConnection(connectionString)), allowed),
                new SalesCustomerCreditReadService(new SqlSalesCustomerCreditReadRepository(
                    () => new SqlConnection(connectionString)), allowed),
                new OperationActor { UserName = user, UserRole = role },
                () => SessionContext.IsAuthenticated
                    && SessionContext.CurrentSessionRevision == revision
                    && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(connectionString, connectionStringProvider(), StringComparison.Ordinal)
                    && PermissionService.CanOpen(AppPermission.Sales));
        }

        internal static SalesCustomerReadSession CreateSalesCustomerReadSession() {
            var connectionString = Database.ConnectionString;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // Reading customers accepts either the Sales or the ManageManufacturers screen, with
            // no operation right required.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal)
                && (PermissionService.CanOpen(AppPermission.Sales)
                    || PermissionService.CanOpen(AppPermission.ManageManufacturers));
            // canManageCustomers returns false for every actor, so this session offers only reads.
            // The repository is built with no commit gate.
            return new SalesCustomerReadSession(new SalesCustomerService(
                    new SqlSalesCustomerRepository(() => new SqlConnection(connectionString)),
                    canManageCustomers: actor => false,
                    canReadCustomers: actor => current()
                        && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        internal static InventoryStockReadSession CreateInventoryStockReadSession() {
            var connectionString = Database.ConnectionString;
            var sessionRevision = SessionContext.CurrentSessionRevision;
            var userName = SessionContext.CurrentUser;
            var userRole = SessionContext.CurrentRole;
            var employeeId = SessionContext.CurrentEmployeeId;
            // contextMatches has no permission clause. The Inventory permission is checked only in
            // the service's actor gate, so the session's own predicate can stay true after that
            // permission is lost.
            Func<bool> contextMatches = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == sessionRevision
                && string.Equals(userName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(userRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employeeId, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal);
            return new InventoryStockReadSession(new InventoryStockReadService(
                new SqlInventoryStockReadRepository(() => new SqlConnection(connectionString)),
                actor => contextMatches()
                    && string.Equals(actor.UserName, userName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, userRole, StringComparison.OrdinalIgnoreCase)
                    && PermissionService.CanOpen(AppPermission.Inventory)),
                new OperationActor { UserName = userName, UserRole = userRole }, contextMatches);
        }

        /// <summary>
        /// The inner session is built through the shared private factory, so home alerts capture
        /// the same connection and identity values as inventory alerts.
        /// </summary>
        internal static HomeOperationalAlertReadSession CreateHomeOperationalAlertReadSession() {
            // Home alerts reuse the inventory alert session but are gated by the SystemMonitor
            // permission instead of Inventory.
            return new HomeOperationalAlertReadSession(CreateInventoryAlertReadSession(
                () => PermissionService.CanOpen(AppPermission.SystemMonitor)));
        }

        /// <summary>
        /// The standard alert session for inventory screens requires the Inventory screen
        /// permission on each access.
        /// </summary>
        internal static InventoryAlertReadSession CreateInventoryAlertReadSession() {
            return CreateInventoryAlertReadSession(() => PermissionService.CanOpen(AppPermission.Inventory));
        }

        internal static InventoryAlertReadSession CreateInvoiceInventoryAlertReadSession() {
            // The invoice screens may read stock alerts if the user can post either a sales or a
            // purchase invoice.
            return CreateInventoryAlertReadSession(() =>
                PermissionService.CanExecute(AppOperation.PostSalesInvoice)
                || PermissionService.CanExecute(AppOperation.PostPurchaseInvoice));
        }

        /// <summary>
        /// hasPermission is evaluated on every access, not when the session is created.
        /// </summary>
        private static InventoryAlertReadSession CreateInventoryAlertReadSession(Func<bool> hasPermission) {
            var connectionString = Database.ConnectionString;
            var sessionRevision = SessionContext.CurrentSessionRevision;
            var userName = SessionContext.CurrentUser;
            var userRole = SessionContext.CurrentRole;
            var employeeId = SessionContext.CurrentEmployeeId;
            // This captured context is identical to the stock and report factories, and only the
            // permission delegate passed in differs between callers.
            Func<bool> contextMatches = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == sessionRevision
                && string.Equals(userName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(userRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employeeId, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal);
            // hasPermission runs last in the actor gate, only after the context and identity
            // clauses have passed, so a delegate with side effects or a cost runs only for
            // matching actors.
            return new InventoryAlertReadSession(new InventoryAlertReadService(
                new SqlInventoryAlertRepository(() => new SqlConnection(connectionString)),
                actor => contextMatches()
                    && string.Equals(actor.UserName, userName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, userRole, StringComparison.OrdinalIgnoreCase)
                    && hasPermission()),
                new OperationActor { UserName = userName, UserRole = userRole }, contextMatches);
        }

        internal static InventoryOperationalReportReadSession CreateInventoryOperationalReportReadSession() {
            var connectionString = Database.ConnectionString;
            var sessionRevision = SessionContext.CurrentSessionRevision;
            var userName = SessionContext.CurrentUser;
            var userRole = SessionContext.CurrentRole;
            var employeeId = SessionContext.CurrentEmployeeId;
            // Operational reports need only the Inventory screen on top of context and identity.
            Func<bool> contextMatches = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == sessionRevision
                && string.Equals(userName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(userRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employeeId, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal);
            return new InventoryOperationalReportReadSession(new InventoryOperationalReportReadService(
                new SqlInventoryOperationalReportRepository(() => new SqlConnection(connectionString)),
                actor => contextMatches()
                    && string.Equals(actor.UserName, userName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, userRole, StringComparison.OrdinalIgnoreCase)
                    && PermissionService.CanOpen(AppPermission.Inventory)),
                new OperationActor { UserName = userName, UserRole = userRole }, contextMatches);
        }

        internal static InventoryIntegrityReadSession CreateInventoryIntegrityReadSession() {
            var connectionString = Database.ConnectionString;
            var sessionRevision = SessionContext.CurrentSessionRevision;
            var userName = SessionContext.CurrentUser;
            var userRole = SessionContext.CurrentRole;
            var employeeId = SessionContext.CurrentEmployeeId;
            // Integrity reads apply the same rule as stock and operational reports: context,
            // identity and the Inventory screen.
            Func<bool> contextMatches = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == sessionRevision
                && string.Equals(userName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(userRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employeeId, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal);
            return new InventoryIntegrityReadSession(new InventoryIntegrityReadService(
                new SqlInventoryIntegrityReadRepository(() => new SqlConnection(connectionString)),
                actor => contextMatches()
                    && string.Equals(actor.UserName, userName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, userRole, StringComparison.OrdinalIgnoreCase)
                    && PermissionService.CanOpen(AppPermission.Inventory)),
                new OperationActor { UserName = userName, UserRole = userRole }, contextMatches);
        }

        internal static InventoryPostingSession CreateInventoryPostingSession() {
            var connectionString = Database.ConnectionString;
            var sessionRevision = SessionContext.CurrentSessionRevision;
            var userName = SessionContext.CurrentUser;
            var userRole = SessionContext.CurrentRole;
            var employeeId = SessionContext.CurrentEmployeeId;
            Func<bool> contextMatches = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == sessionRevision
                && string.Equals(userName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(userRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employeeId, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, Database.ConnectionString, StringComparison.Ordinal);
            // Three gates share the same context and identity clauses. The commit gate and the
            // posting service both need PostInventoryOperation, while the operation read service
            // passed last needs only the Inventory screen, so a user can read operations without
            // being able to post them.
            return new InventoryPostingSession(
                new InventoryPostService(
                    new SqlInventoryPostRepository(() => new SqlConnection(connectionString),
                        GuardCommit(actor => contextMatches()
                            && string.Equals(actor.UserName, userName, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(actor.UserRole, userRole, StringComparison.OrdinalIgnoreCase)
                            && PermissionService.CanExecute(AppOperation.PostInventoryOperation))),
                    actor => contextMatches()
                        && string.Equals(actor.UserName, userName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(actor.UserRole, userRole, StringComparison.OrdinalIgnoreCase)
                        && PermissionService.CanExecute(AppOperation.PostInventoryOperation)),
                new OperationActor { UserName = userName, UserRole = userRole }, contextMatches,
                InventoryPendingStore.CreateContextKey(connectionString, userName, userRole, employeeId),
                new InventoryOperationReadService(
                    new SqlInventoryOperationReadRepository(() => new SqlConnection(connectionString)),
                    actor => contextMatches()
                        && string.Equals(actor.UserName, userName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(actor.UserRole, userRole, StringComparison.OrdinalIgnoreCase)
                        && PermissionService.CanOpen(AppPermission.Inventory)));
        }

        internal static CommercialReturnReadSession CreateCommercialReturnReadSession() {
            var connection = Database.ConnectionString;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            // Here the connection is compared before user and role, unlike most factories. Because
            // && short-circuits, only the evaluation order changes, not the result.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && revision == SessionContext.CurrentSessionRevision
                && connection == Database.ConnectionString
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.Sales)
                && PermissionService.CanExecute(AppOperation.IssueCommercialSalesReturn);
            // Reading commercial returns needs the Sales screen plus IssueCommercialSalesReturn,
            // so read access depends on the right to issue returns.
            return new CommercialReturnReadSession(new CommercialReturnReadService(
                new SqlCommercialReturnReadRepository(() => new SqlConnection(connection)),
                actor => actor != null && current()
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        internal static OperationalReportReadSession CreateOperationalReportReadSession() {
            var connection = Database.ConnectionString;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            Func<bool> current = () => SessionContext.IsAuthenticated
                && revision == SessionContext.CurrentSessionRevision
                && connection == Database.ConnectionString
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.Accounting)
                && PermissionService.CanExecute(AppOperation.ViewAccountingReports);
            // The session wraps the authorized service variant, which takes an actor predicate,
            // while the OperationalReports property below builds the plain variant with only
            // current.
            return new OperationalReportReadSession(new AuthorizedOperationalReportReadService(
                new SqlOperationalReportRepository(() => new SqlConnection(connection)),
                actor => actor != null && current()
                    && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        /// <summary>
        /// A new service with a newly captured context is built on every property read.
        /// </summary>
        internal static IOperationalReportReadService OperationalReports {
            // A caller that holds on to the returned service keeps the context from the moment the
            // property was read, so the property should be read again after sign-in changes.
            get {
                var connection = Database.ConnectionString;
                var user = SessionContext.CurrentUser;
                var role = SessionContext.CurrentRole;
                var employee = SessionContext.CurrentEmployeeId;
                var revision = SessionContext.CurrentSessionRevision;
                Func<bool> current = () => SessionContext.IsAuthenticated
                    && revision == SessionContext.CurrentSessionRevision
                    && connection == Database.ConnectionString
                    && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                    && PermissionService.CanOpen(AppPermission.Accounting)
                    && PermissionService.CanExecute(AppOperation.ViewAccountingReports);
                // Only current is passed, so this service applies no actor-matching predicate of
                // its own.
                return new OperationalReportReadService(
                    new SqlOperationalReportRepository(() => new SqlConnection(connection)), current);
            }
        }

        internal static IAccountingIntegrityReadService AccountingIntegrity {
            // A new integrity session is created on each access, and only its service is returned.
            get { return CreateAccountingIntegrityReadSession().Service; }
        }

        internal static AccountingIntegrityReadSession CreateAccountingIntegrityReadSession() {
            var connection = Database.ConnectionString;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            // Integrity reads require the Accounting screen and ViewAccountingReports.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && revision == SessionContext.CurrentSessionRevision
                && connection == Database.ConnectionString
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.Accounting)
                && PermissionService.CanExecute(AppOperation.ViewAccountingReports);
            // The same current predicate is given to both the service and the session, so both
            // report staleness together.
            return new AccountingIntegrityReadSession(new AccountingIntegrityReadService(
                new SqlAccountingIntegrityReadRepository(() => new SqlConnection(connection)),
                current), current);
        }

        internal static ISystemMonitorLogReadService SystemMonitorLogs {
            // Each read builds a new log service with a newly captured context and returns it
            // through the ISystemMonitorLogReadService type.
            get { return CreateSystemMonitorLogSession(); }
        }

        /// <summary>
        /// The connection is copied into a local because an out parameter cannot be captured by a
        /// lambda.
        /// </summary>
        private static Func<bool> CaptureSystemMonitorContext(out string connection,
            bool requirePermission = true) {
            // The out value lets the caller build repositories from exactly the string that the
            // predicate captured.
            connection = Database.ConnectionString;
            var capturedConnection = connection;
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // With requirePermission false the last clause is always true, so the predicate then
            // checks identity and connection only.
            return () => SessionContext.IsAuthenticated
                && revision == SessionContext.CurrentSessionRevision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(capturedConnection, Database.ConnectionString, StringComparison.Ordinal)
                && (!requirePermission || PermissionService.CanOpen(AppPermission.SystemMonitor));
        }

        /// <summary>
        /// This uses the default requirePermission of true, so logs read this way also need the
        /// SystemMonitor screen.
        /// </summary>
        private static IAsyncSystemMonitorLogReadService CreateSystemMonitorLogSession() {
            string connection;
            var current = CaptureSystemMonitorContext(out connection);
            return new SystemMonitorLogReadService(
                new SqlSystemMonitorLogRepository(() => new SqlConnection(connection)), current);
        }

        internal static ISystemMonitorReadSession CreateSystemMonitorReadSession() {
            string connection;
            // The screen permission is skipped here. Logs and alerts depend on
            // access.HasVerifiedAccess instead.
            var current = CaptureSystemMonitorContext(out connection, requirePermission: false);
            // The access service receives the user, role and employee as values read here,
            // separate from the copies inside current, and PermissionService.IsManagerRole as a
            // method group for its role test.
            var access = new SystemMonitorAccessReadService(
                new SqlEmployeePermissionRepository(() => new SqlConnection(connection)),
                current, PermissionService.IsManagerRole, SessionContext.CurrentUser,
                SessionContext.CurrentRole, SessionContext.CurrentEmployeeId);
            // HasVerifiedAccess is read on every call, so a change in the access service's
            // verification takes effect on the next log read.
            var logs = new SystemMonitorLogReadService(
                new SqlSystemMonitorLogRepository(() => new SqlConnection(connection)),
                () => current() && access.HasVerifiedAccess);
            // Alerts use the private alert factory with HasVerifiedAccess as the permission
            // delegate, so they capture their own context rather than sharing current.
            var session = new SystemMonitorReadSession(
                new HomeOperationalAlertReadSession(CreateInventoryAlertReadSession(
                    () => access.HasVerifiedAccess)),
                logs, current, access);
            // The context is checked once before the session is handed out.
            session.EnsureContext();
            // EnsureContext runs before the session is returned, so a context that has already
            // changed is dealt with at creation instead of on first use.
            return session;
        }

        internal static IOperationalReportReadService CreateQaOperationalReportService(
            string server, string database) {
            // Only a database whose trimmed name ends in _qa, compared case-insensitively, is
            // allowed. Any other name, or an empty one, throws UnauthorizedAccessException.
            if (string.IsNullOrWhiteSpace(database)
                || !database.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException(
                    "فحص مصادر التقارير المباشر مسموح فقط لقاعدة ينتهي اسمها بـ _qa.");
            // The connection is built from the given server and database with integrated security
            // through Database.BuildSettingsConnectionString, not from Database.ConnectionString
            // or the session.
            return new OperationalReportReadService(
                new SqlOperationalReportRepository(() => new SqlConnection(
                    Database.BuildSettingsConnectionString(server, database, integratedSecurity: true))),
                () => true);
        }

        /// <summary>
        /// This checks the live SessionContext with no captured values, which is why the static
        /// services below, which outlive any single sign-in, can use it.
        /// </summary>
        internal static bool CanManageSettings(OperationActor actor) {
            return SessionContext.IsAuthenticated
                && actor != null
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.Settings);
        }

        /// <summary>
        /// Each read builds a new barcode session for the Sales screen and returns only its
        /// service, so the service carries the context from that read.
        /// </summary>
        internal static IMedicineSearchService MedicineSearch { get { return CreateMedicineBarcodeSession().Service; } }

        internal static MedicineQuickSearchSession CreateMedicineBarcodeSession() {
            return CreateMedicineBarcodeSession(() => Database.ConnectionString);
        }

        /// <summary>
        /// Example: passing screen = ManageMedicines makes current false on every call, because
        /// only Sales and Purchases are accepted here, even for a user who can open that screen.
        /// </summary>
        internal static MedicineQuickSearchSession CreateMedicineBarcodeSession(
            Func<string> connectionStringProvider, AppPermission screen = AppPermission.Sales) {
            if (connectionStringProvider == null) throw new ArgumentNullException(nameof(connectionStringProvider));
            var connectionString = connectionStringProvider();
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, connectionStringProvider(), StringComparison.Ordinal)
                && (screen == AppPermission.Sales || screen == AppPermission.Purchases)
                && PermissionService.CanOpen(screen);
            // This overload passes one actor predicate, not the canReadBarcode and canSearch pair
            // used by CreateMedicineQuickSearchSession.
            return new MedicineQuickSearchSession(new MedicineSearchService(
                    new SqlMedicineSearchRepository(() => new SqlConnection(connectionString)),
                    actor => current() && actor != null
                        && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)),
                new OperationActor { UserName = user, UserRole = role }, current);
        }

        /// <summary>
        /// Assigned once at type initialization. Each call builds a new AuthenticationService
        /// around a LegacyAuthenticationGateway for the given connection string.
        /// </summary>
        internal readonly static Func<string, IAuthenticationService> AuthenticationFactory = connectionString =>
            new AuthenticationService(new LegacyAuthenticationGateway(connectionString));

        internal static IAuthenticationService CreateAuthenticationSession(string connectionString) {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("Authentication connection is required.", nameof(connectionString));
            // The empty and whitespace check runs before the factory, so the gateway never
            // receives such a string through this method.
            return AuthenticationFactory(connectionString);
        }
        /// <summary>
        /// Each read builds a full manufacturer session with write access and returns only its
        /// service, carrying the context captured at that moment.
        /// </summary>
        internal static IManufacturerService Manufacturers { get { return CreateManufacturerSession().Service; } }
        /// <summary>
        /// Each read builds a new medicine session with no barcode factory and returns its service.
        /// </summary>
        internal static IMedicineService Medicines { get { return CreateMedicineSession().Service; } }
        private static void AuditDenied(OperationActor actor, string operation) {
            // Passed to several static services as their denial callback. It forwards the
            // operation name and actor to PermissionService.RecordDenied.
            PermissionService.RecordDenied(operation, actor);
        }
        /// <summary>
        /// Wraps a permission predicate so the repository re-runs it inside SessionCommitGate when
        /// it commits.
        /// </summary>
        private static Func<OperationActor, System.IDisposable> GuardCommit(Func<OperationActor, bool> allowed) {
            // Example: GuardCommit(allowed)(actor) calls SessionCommitGate.Commit with a closure.
            // allowed(actor) runs whenever the gate invokes that closure, not when GuardCommit is
            // called, so the rule sees the state at commit time.
            return actor => SessionCommitGate.Commit(() => allowed(actor));
        }
        private static bool CanManageActiveIngredients(OperationActor actor) {
            // This predicate checks the live SessionContext. ActiveIngredients uses it for its
            // service gate and its commit gate.
            return SessionContext.IsAuthenticated
                && actor != null
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanExecute(AppOperation.ManageActiveIngredients);
        }

        private static bool CanManageEmployees(OperationActor actor) {
            // This predicate checks the live context and the ManageEmployees screen. Employees,
            // EmployeePermissions and MedicineCatalogImport all use it for both their service gate
            // and their commit gate.
            return SessionContext.IsAuthenticated
                && actor != null
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.ManageEmployees);
        }

        internal static bool CanManageSalesCustomers(OperationActor actor) {
            // Unlike the session factories, this requires only the ManageSalesCustomers operation,
            // with no screen permission, and checks the live context.
            return SessionContext.IsAuthenticated
                && actor != null
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanExecute(AppOperation.ManageSalesCustomers);
        }

        internal static DashboardReadSession CreateDashboardReadSession() {
            var connection = Database.ConnectionString;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var revision = SessionContext.CurrentSessionRevision;
            // The flag is shared by every delegate built from this session, so once any check
            // fails the dashboard session stays invalid even if the context later matches again. A
            // sign-out followed by the same user signing back in still leaves this session dead.
            var invalidated = 0;
            // current closes over the local invalidated variable, so all delegates built from this
            // session share one flag and one latch.
            Func<bool> current = () => {
                // Once latched, every later call returns false here without reading SessionContext
                // or PermissionService at all.
                if (Volatile.Read(ref invalidated) != 0) return false;
                var valid = SessionContext.IsAuthenticated
                    && SessionContext.CurrentSessionRevision == revision
                    && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(connection, Database.ConnectionString, StringComparison.Ordinal)
                    && PermissionService.CanOpen(AppPermission.ViewDashboard);
                // The failed state is stored before returning so that concurrent callers also see
                // the session as closed. Interlocked keeps the write atomic across threads.
                if (!valid) Interlocked.Exchange(ref invalidated, 1);
                // This re-reads the flag after the checks, because another thread may have
                // invalidated the session while this one was evaluating them. In that case the
                // call returns false even though its own checks passed.
                return valid && Volatile.Read(ref invalidated) == 0;
            };
            // The actor is checked before current runs. A null or mismatched actor therefore
            // returns false without running current, and so without latching the session closed.
            Func<OperationActor, bool> allowed = actor => actor != null
                && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase)
                && current();
            // One actor instance is shared by the dashboard service and the financial service.
            var sessionActor = new OperationActor { UserName = user, UserRole = role };
            return new DashboardReadSession(
                new DashboardReadService(new SqlDashboardReadRepository(() => new SqlConnection(connection)),
                    sessionActor, allowed),
                new CurrencyReadService(new SqlCurrencyReadRepository(() => new SqlConnection(connection)),
                    allowed),
                current,
                new DashboardFinancialReadService(new SqlDashboardFinancialRepository(
                    () => new SqlConnection(connection)), sessionActor, allowed));
        }

        internal static PurchaseBarcodeReadSession CreatePurchaseBarcodeReadSession() {
            // Uses the live connection string as the provider, so freshness is judged against
            // Database.ConnectionString.
            return CreatePurchaseBarcodeReadSession(() => Database.ConnectionString);
        }

        internal static PurchaseBarcodeReadSession CreatePurchaseBarcodeReadSession(
            Func<string> connectionStringProvider) {
            if (connectionStringProvider == null) throw new ArgumentNullException(nameof(connectionStringProvider));
            var connectionString = connectionStringProvider();
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            // Same one-way latch as the dashboard session: after the first failed context check,
            // every later call to current returns false without evaluating the context again.
            var invalidated = 0;
            // The connection is compared against the provider, not Database.ConnectionString, so a
            // caller-supplied provider defines what counts as the same database.
            Func<bool> contextCurrent = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == revision
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(connectionString, connectionStringProvider(), StringComparison.Ordinal)
                && PermissionService.CanOpen(AppPermission.Purchases);
            // Every purchase read service built below goes through this latch, so one failed check
            // closes search, lookups, draft numbers and currencies together.
            Func<bool> current = () => {
                if (Volatile.Read(ref invalidated) != 0) return false;
                var valid = contextCurrent();
                // Interlocked.Exchange makes the latch write atomic, so concurrent failing callers
                // all leave the flag at 1.
                if (!valid) Interlocked.Exchange(ref invalidated, 1);
                // Unlike the dashboard latch, the flag is not read again after the checks, so a
                // call whose own checks pass returns true even if another thread latched the
                // session during the same interval.
                return valid;
            };
            // Here current runs before the actor test. A null or mismatched actor therefore still
            // evaluates the context, and a context failure on that call latches the session.
            Func<OperationActor, bool> allowed = actor => current()
                && actor != null
                && string.Equals(actor.UserName, user, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, role, StringComparison.OrdinalIgnoreCase);
            // All six read services share allowed, and through it the latch, so one failed context
            // check closes every one of them.
            var search = new MedicineSearchService(
                new SqlMedicineSearchRepository(() => new SqlConnection(connectionString)), allowed);
            var medicines = new PurchaseMedicineReadService(
                new SqlPurchaseMedicineReadRepository(() => new SqlConnection(connectionString)), allowed);
            var lookups = new PurchaseLookupReadService(
                new SqlPurchaseLookupReadRepository(() => new SqlConnection(connectionString)), allowed);
            var inventoryMode = new PurchaseInventoryModeReadService(
                new SqlPurchaseInventoryModeReadRepository(() => new SqlConnection(connectionString)), allowed);
            var draftNumbers = new PurchaseDraftNumberService(
                new SqlPurchaseDraftNumberRepository(() => new SqlConnection(connectionString)), allowed);
            var currencies = new CurrencyReadService(
                new SqlCurrencyReadRepository(() => new SqlConnection(connectionString)), allowed);
            // The session receives the latched current rather than contextCurrent, so its own
            // checks also close for good after the first failure.
            return new PurchaseBarcodeReadSession(search, medicines,
                new OperationActor { UserName = user, UserRole = role }, current,
                lookups, inventoryMode, draftNumbers, currencies);
        }

        /// <summary>
        /// The static services below are created once per process. They check the live
        /// SessionContext and do not capture a connection or revision.
        /// </summary>
        internal readonly static IInventoryPostService InventoryPosting =
            new InventoryPostService(
                new SqlInventoryPostRepository(Database.CreateConnection,
                    GuardCommit(actor => SessionContext.IsAuthenticated
                        && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                        && PermissionService.CanExecute(AppOperation.PostInventoryOperation))),
                actor => SessionContext.IsAuthenticated
                    && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                    && PermissionService.CanExecute(AppOperation.PostInventoryOperation));
        /// <summary>
        /// This static instance applies the same rules as CreateAccountWriteSession, but against
        /// the live context and Database.CreateConnection, so it follows whatever database is
        /// current at each call.
        /// </summary>
        internal readonly static IAccountWriteService AccountWriting = new AccountWriteService(
            new SqlAccountWriteRepository(Database.CreateConnection,
                GuardCommit(actor => SessionContext.IsAuthenticated
                    && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                    && PermissionService.CanOpen(AppPermission.Accounting)
                    && PermissionService.CanExecute(AppOperation.ManageChartOfAccounts))),
            actor => SessionContext.IsAuthenticated
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.Accounting)
                && PermissionService.CanExecute(AppOperation.ManageChartOfAccounts));
        /// <summary>
        /// The static journal poster applies its rule against the live context and opens
        /// connections through Database.CreateConnection.
        /// </summary>
        internal readonly static IJournalPostService JournalPosting = new JournalPostService(
            new SqlJournalPostRepository(Database.CreateConnection),
            actor => SessionContext.IsAuthenticated
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.Accounting)
                && PermissionService.CanExecute(AppOperation.PostAccountingEntry));
        /// <summary>
        /// Static lookups need only the live identity and the Accounting screen.
        /// </summary>
        internal readonly static IAccountingLookupReadService AccountingLookups = new AccountingLookupReadService(
            new SqlAccountingLookupReadRepository(Database.CreateConnection),
            actor => SessionContext.IsAuthenticated
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.Accounting));
        /// <summary>
        /// Static journal history accepts either posting rights or report rights on top of the
        /// Accounting screen, matching the history rule in CreateAccountingReadSession.
        /// </summary>
        internal readonly static IJournalHistoryReadService JournalHistory = new JournalHistoryReadService(
            new SqlJournalHistoryReadRepository(Database.CreateConnection),
            actor => SessionContext.IsAuthenticated
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.Accounting)
                && (PermissionService.CanExecute(AppOperation.PostAccountingEntry)
                    || PermissionService.CanExecute(AppOperation.ViewAccountingReports)));
        /// <summary>
        /// These static services are constructed without an access predicate.
        /// </summary>
        internal readonly static IInventoryAlertReadService InventoryAlerts = new InventoryAlertReadService(
            new SqlInventoryAlertRepository(Database.CreateConnection));
        internal readonly static IInventoryIntegrityReadService InventoryIntegrity = new InventoryIntegrityReadService(
            new SqlInventoryIntegrityReadRepository(Database.CreateConnection));
        /// <summary>
        /// Currency writes are governed by the Settings screen through CanManageSettings, at the
        /// service and again through the commit gate.
        /// </summary>
        internal readonly static ICurrencyWriteService CurrencyWrites = new CurrencyWriteService(
            new SqlCurrencyWriteRepository(Database.CreateConnection,
                GuardCommit(CanManageSettings)),
            CanManageSettings);
        /// <summary>
        /// Static currency reads need only a matching, non-null actor in an authenticated session,
        /// with no permission clause.
        /// </summary>
        internal readonly static ICurrencyReadService CurrencyRead = new CurrencyReadService(
            new SqlCurrencyReadRepository(Database.CreateConnection),
            actor => SessionContext.IsAuthenticated && actor != null
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Resolves its connection string on each call, through the nested class at the end of this
        /// file.
        /// </summary>
        internal readonly static IAuthenticationService Authentication = new CurrentConnectionAuthenticationService();
        /// <summary>
        /// The catalog import uses CanManageEmployees for both its service gate and its commit
        /// gate, and has no denial callback.
        /// </summary>
        internal readonly static IMedicineCatalogImportService MedicineCatalogImport = new MedicineCatalogImportService(
            new SqlMedicineRepository(
                Database.CreateConnection,
                GuardCommit(CanManageEmployees)),
            CanManageEmployees);
        /// <summary>
        /// The third argument builds an actor from the live session on demand. AuditDenied serves
        /// as the denial callback, and the commit gate wraps CanManageActiveIngredients directly
        /// instead of going through GuardCommit.
        /// </summary>
        internal readonly static IActiveIngredientService ActiveIngredients = new ActiveIngredientApplicationService(
            new SqlActiveIngredientRepository(Database.CreateConnection,
                actor => SessionCommitGate.Commit(() => CanManageActiveIngredients(actor))),
            () => new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole },
            CanManageActiveIngredients,
            AuditDenied);
        /// <summary>
        /// The employee service receives a PasswordProtectorAdapter as its password protector, with
        /// CanManageEmployees as its rule and AuditDenied as its denial callback.
        /// </summary>
        internal readonly static IEmployeeService Employees = new EmployeeService(
            new SqlEmployeeRepository(
                Database.CreateConnection,
                GuardCommit(CanManageEmployees)),
            new PasswordProtectorAdapter(),
            CanManageEmployees,
            AuditDenied);
        /// <summary>
        /// Cash boxes follow the Settings screen rule, at the service and again at commit.
        /// </summary>
        internal readonly static ICashBoxService CashBoxes = new CashBoxService(
            new SqlCashBoxRepository(Database.CreateConnection, GuardCommit(CanManageSettings)),
            CanManageSettings);
        /// <summary>
        /// Permission management uses the ManageEmployees rule at the service and at commit, and
        /// reports denials through AuditDenied.
        /// </summary>
        internal readonly static IEmployeePermissionService EmployeePermissions = new EmployeePermissionService(
            new SqlEmployeePermissionRepository(
                Database.CreateConnection,
                GuardCommit(CanManageEmployees)),
            CanManageEmployees,
            AuditDenied);

        /// <summary>
        /// Managing customers needs ManageSalesCustomers, while reading accepts the Sales or the
        /// ManageManufacturers screen, the same split as the customer session factories.
        /// </summary>
        internal readonly static ISalesCustomerService SalesCustomers = new SalesCustomerService(
            new SqlSalesCustomerRepository(Database.CreateConnection,
                GuardCommit(CanManageSalesCustomers)),
            CanManageSalesCustomers, actor => SessionContext.IsAuthenticated
            && actor != null
            && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
            && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
            && (PermissionService.CanOpen(AppPermission.Sales)
                || PermissionService.CanOpen(AppPermission.ManageManufacturers)));

        internal readonly static ISalesHistoryService SalesHistory = new SalesHistoryService(
            new SqlSalesHistoryRepository(Database.CreateConnection));
        internal readonly static IDashboardReadService DashboardRead = new DashboardReadService(
            new SqlDashboardReadRepository(Database.CreateConnection));
        internal readonly static IPurchaseWorkspaceService PurchaseWorkspace = new PurchaseWorkspaceService(
            new SqlPurchaseWorkspaceRepository(Database.CreateConnection));
        /// <summary>
        /// Import drafts are gated by the Settings screen against the live identity.
        /// </summary>
        internal readonly static IInvoiceImportDraftService InvoiceImportDrafts = new InvoiceImportDraftService(
            new SqlInvoiceImportDraftRepository(Database.CreateConnection),
            actor => SessionContext.IsAuthenticated
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.Settings));

        /// <summary>
        /// These invoice operations are built with no arguments.
        /// </summary>
        internal readonly static IPurchaseInvoiceOperation PurchaseInvoices = new PurchaseInvoiceOperation();
        internal readonly static IPurchaseInvoiceCancellationOperation PurchaseInvoiceCancellations =
            new PurchaseInvoiceCancellationOperation();
        internal readonly static IPurchaseInventoryModeProvider PurchaseInventoryMode =
            new PurchaseInventoryModeProvider();
        internal readonly static ISalesInvoiceOperation SalesInvoices = new SalesInvoiceOperation();
        /// <summary>
        /// Static fields are initialized in textual order, so SalesInvoices, PurchaseInvoices,
        /// PurchaseInventoryMode and InvoiceImportDrafts are already set when this initializer
        /// runs. Moving this field above any of them would pass null.
        /// </summary>
        internal readonly static IInvoiceImportApprovalService InvoiceImportApprovals =
            new InvoiceImportApprovalService(SalesInvoices, PurchaseInvoices, PurchaseInventoryMode,
                InvoiceImportDrafts, actor => SessionContext.IsAuthenticated
                    && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                    && PermissionService.CanOpen(AppPermission.Settings), new SqlImportedInvoiceLookup());
        internal readonly static ISalesInvoiceCancellationOperation SalesInvoiceCancellations =
            new SalesInvoiceCancellationOperation();

        /// <summary>
        /// Unlike CreateSolrorioAuthenticationSession, which is bound to a string given at
        /// creation, this service resolves Database.ConnectionString each time Authenticate is
        /// called.
        /// </summary>
        private sealed class CurrentConnectionAuthenticationService : IAuthenticationService {
          /// <summary>
          /// A null request is handled through the null-conditional accesses: it leaves both fields
          /// null and returns InvalidCredentials.
          /// </summary>
          public AuthenticationResult Authenticate(AuthenticationRequest request) {
            // An empty user name or password fails here without opening a database connection.
            // Whitespace-only names are rejected, but whitespace-only passwords are not.
            if (string.IsNullOrWhiteSpace(request?.UserName) || string.IsNullOrEmpty(request?.Password))
              return AuthenticationResult.Failed(AuthenticationStatus.InvalidCredentials);
            // A new authentication service is built each time against whatever connection string
            // is current.
            return CreateAuthenticationSession(Database.ConnectionString).Authenticate(request);
          }
        }
    }
}
