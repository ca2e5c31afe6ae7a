/*
 * Runs end-to-end employee permission checks against a temporary QA database that must belong to
 * the given owner token. A manager and a cashier are created and logged in through the real
 * authentication path. Permission overrides are saved through the editor fixture, and the test
 * checks that screens, operations and service calls are granted or denied to match. Identity lives
 * in the shared SessionContext, so each AuthenticatePermissionFixture call changes what every
 * later check sees, and the order of logins is part of the test. Financial and stock snapshots
 * taken around the denied calls show that those calls wrote nothing. Helpers hold a real table
 * lock so a stock read is caught in flight, log in again while it waits, and expect the released
 * result to be rejected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia;

internal static partial class PermissionSelfTests
{
    /// <summary>
    /// The caller's token must be at least 12 characters long, because the fixture ids are cut from
    /// its first 12 characters and a shorter token makes Substring throw
    /// ArgumentOutOfRangeException before any fixture exists.
    /// </summary>
    internal static void RunOwnedQaEmployeePermissions(string backupPath, string ownerToken)
    {
        // The returned name is compared with the database the connection actually opened, so the
        // test stops unless its connection points at the owned QA database; the backup check runs
        // on that same connection.
        string owner = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
        using (SqlConnection c = Database.CreateConnection())
        {
            c.Open();
            AssertAllowed("Permission test actual owned database", c.Database == owner);
            QaTaxPolicySelfTests.VerifyBackup(c, backupPath);
        }

        // Using the token prefix keeps fixture ids and names unique per owned run; for example a
        // token starting "abcdef123456" yields employee ids "QAPM-abcdef123456" and
        // "QAPC-abcdef123456".
        string token = ownerToken.Substring(0, 12);
        string manager = "QAPM-" + token, cashierId = "QAPC-" + token;
        string managerName = "QA Permission Manager " + token;
        string cashierName = "QA Permission Cashier " + token;
        // The "N" format gives 32 hex digits with no dashes, so each password exists only for this
        // run and is passed straight to the login fixture.
        string managerPassword = Guid.NewGuid().ToString("N");
        string cashierPassword = Guid.NewGuid().ToString("N");
        // This baseline is taken before any employee is created and is compared again at the very
        // end, so employee and permission writes must leave everything this snapshot covers
        // unchanged.
        string ownedFinancialBaseline = PermissionOwnedSnapshot(true);
        try
        {
            // A bootstrap Manager session is needed to create the fixture employees; adminActor
            // copies the user and role that SessionContext now reports.
            SessionContext.Start("QA permission fixture bootstrap", "Manager", null);
            OperationActor adminActor = new()
            {
                UserName = SessionContext.CurrentUser,
                UserRole = SessionContext.CurrentRole
            };
            ApplicationServices.Employees.Create(new EmployeeInput
            {
                EmployeeId = manager,
                UserName = managerName,
                Age = 30,
                Salary = 0,
                Phone = "000",
                Role = "Manager",
                NewPassword = managerPassword
            }, adminActor);
            ApplicationServices.Employees.Create(new EmployeeInput
            {
                EmployeeId = cashierId,
                UserName = cashierName,
                Age = 25,
                Salary = 0,
                Phone = "000",
                Role = "Cashier",
                NewPassword = cashierPassword
            }, adminActor);

            // WinForms setup must come before the permission editor form is driven;
            // SetCompatibleTextRenderingDefault throws once any window has been created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppFonts.Initialize();

            // The manager logs in first and the manager-scoped read checks follow; each helper
            // logs in again itself, so the session after this block belongs to the manager.
            AuthenticatePermissionFixture(managerName, managerPassword, manager, "Manager");
            VerifyOwnedQaInventoryBlockedRelogin(managerName, managerPassword, manager, ownerToken);
            VerifyAdditionalOwnedQaInventoryBlockedReads(managerName, managerPassword, manager, ownerToken);
            VerifyOwnedQaCustomerReadSession(managerName, managerPassword, manager, ownerToken);
            VerifyOwnedQaSupplierReadSession(managerName, managerPassword, manager, ownerToken);
            VerifyOwnedQaMedicineSession(managerName, managerPassword, manager, ownerToken);
            VerifyOwnedQaAccountingReadSession(managerName, managerPassword, manager, ownerToken);
            // Saved while the manager is signed in: the cashier gets sales allowed, purchases
            // denied and sales posting denied.
            SavePermissionEditorFixture(cashierId, cashierName, allowPosting: false, allowSales: true, allowPurchases: false);

            EmployeePermissionSnapshot saved = ApplicationServices.EmployeePermissions.GetByEmployeeId(cashierId);
            // Exactly three overrides are expected, one for each setting saved above, keyed by
            // screen or operation name, with true meaning granted.
            AssertAllowed("Persisted screen and operation overrides",
                saved.IsAvailable && saved.Overrides.Count == 3 &&
                saved.Overrides["Screen.Sales"] && !saved.Overrides["Screen.Purchases"] &&
                !saved.Overrides["PostSalesInvoice"]);

            // Logging in as the cashier is what loads the persisted overrides into
            // PermissionService, so the checks below test the saved data rather than defaults.
            AuthenticatePermissionFixture(cashierName, cashierPassword, cashierId, "Cashier");
            AssertAllowed("Cashier permitted sales screen after real authentication",
                PermissionService.CanOpen(AppPermission.Sales));
            AssertDenied("Cashier denied purchases screen after real authentication",
                PermissionService.CanOpen(AppPermission.Purchases));
            AssertDenied("Cashier explicit sales posting deny", PermissionService.CanExecute(AppOperation.PostSalesInvoice));
            VerifyAuthenticatedCashierPosReference(cashierName, cashierId);
            VerifyPersistedQuickSearchAccess(true);

            // A fresh cashier login before the denial block, so the actor captured below describes
            // a newly authenticated session.
            AuthenticatePermissionFixture(cashierName, cashierPassword, cashierId, "Cashier");

            // The revision snapshot uses false rather than the baseline's true; it must be
            // identical after all the denied calls below.
            string denialRevision = PermissionOwnedSnapshot(false);
            OperationActor cashierActor = new()
            {
                UserName = SessionContext.CurrentUser,
                UserRole = SessionContext.CurrentRole
            };
            // This actor claims the manager's name and role while the signed-in session is the
            // cashier's; the loop expects every administrative call to be refused for it just as
            // for the real cashier actor.
            OperationActor forgedManager = new()
            {
                UserName = managerName,
                UserRole = "Manager"
            };
            foreach (OperationActor actor in new[] { cashierActor, forgedManager })
            {
                ExpectEmployeeAdministrationDenied(
                    () => ApplicationServices.Employees.GetAll(actor),
                    "QA cashier/forged manager administrative read");
                // Null inputs are passed on purpose; once posting is granted later, the same null
                // Issue call surfaces as ArgumentNullException, which marks that validation was
                // reached.
                ExpectEmployeeAdministrationDenied(
                    () => ApplicationServices.Employees.Create(null, actor),
                    "QA cashier/forged manager create");
                ExpectEmployeeAdministrationDenied(
                    () => ApplicationServices.Employees.Update(null, actor),
                    "QA cashier/forged manager update");
                ExpectEmployeeAdministrationDenied(
                    () => ApplicationServices.Employees.Delete(cashierId, actor),
                    "QA cashier/forged manager delete");
                ExpectEmployeeAdministrationDenied(
                    () => ApplicationServices.EmployeePermissions.Replace(cashierId, null, actor),
                    "QA cashier/forged manager permissions");
            }
            ExpectEmployeeAdministrationDenied(() => ApplicationServices.SalesInvoices.Issue(null!),
                "QA denied sales service call");
            // A Medicines report request for today only, with an empty filter; the same request
            // object is reused by the manager and by the captured-service check after the cashier
            // logs in again.
            OperationalReportRequest synchronousReportRequest = new(
                OperationalReportKind.Medicines,
                DateTime.Today,
                DateTime.Today,
                string.Empty);
            ExpectEmployeeAdministrationDenied(
                () => ApplicationServices.OperationalReports.Load(synchronousReportRequest),
                "Authenticated cashier synchronous operational report denied");
            // A twenty-year window ending today, reused for every accounting integrity call in
            // this method.
            DateTime integrityFrom = DateTime.Today.AddYears(-20), integrityTo = DateTime.Today;
            ExpectEmployeeAdministrationDenied(
                () => ApplicationServices.AccountingIntegrity.Load(integrityFrom, integrityTo),
                "Authenticated cashier synchronous accounting integrity denied");
            // The async path goes through a read session rather than the shared service, so both
            // entry points are checked for denial.
            ExpectEmployeeAdministrationDenied(
                () => ApplicationServices.CreateAccountingIntegrityReadSession()
                    .Service.LoadAsync(integrityFrom, integrityTo, CancellationToken.None).GetAwaiter().GetResult(),
                "Authenticated cashier async accounting integrity denied");
            // Equal snapshots before and after show the denied calls changed nothing that the
            // snapshot covers.
            AssertAllowed("Denied service calls had no SQL side effects", denialRevision == PermissionOwnedSnapshot(false));
            AuthenticatePermissionFixture(managerName, managerPassword, manager, "Manager");
            // This session is created under the manager and kept; after the cashier logs in, the
            // same object is expected to refuse its reads and EnsureContext.
            AccountingIntegrityReadSession authenticatedManagerIntegrity
                = ApplicationServices.CreateAccountingIntegrityReadSession();
            OperationalReportResult integritySync = authenticatedManagerIntegrity.Service.Load(integrityFrom, integrityTo);
            OperationalReportResult integrityAsync = authenticatedManagerIntegrity.Service
                .LoadAsync(integrityFrom, integrityTo, CancellationToken.None).GetAwaiter().GetResult();
            authenticatedManagerIntegrity.EnsureContext();
            // Sync and async loads must return the same 10 columns with matching names and data
            // types, then the same row count and equal cells.
            AssertAllowed("Authenticated manager accounting integrity sync/async SQL column parity",
                integritySync.Columns.Count == integrityAsync.Columns.Count
                && integritySync.Columns.Count == 10);
            for (int i = 0; i < integritySync.Columns.Count; i++)
                AssertAllowed("Accounting integrity SQL column name/type " + i,
                    integritySync.Columns[i].Name == integrityAsync.Columns[i].Name
                    && integritySync.Columns[i].DataType == integrityAsync.Columns[i].DataType);
            AssertAllowed("Accounting integrity SQL row count parity",
                integritySync.Rows.Count == integrityAsync.Rows.Count);
            // Equals compares the boxed cell values, so a cell passes only when its value and its
            // runtime type match, including DBNull against DBNull.
            for (int row = 0; row < integritySync.Rows.Count; row++)
                for (int col = 0; col < integritySync.Columns.Count; col++)
                    AssertAllowed("Accounting integrity raw SQL cell parity",
                        Equals(integritySync.Rows[row][col], integrityAsync.Rows[row][col]));
            Console.WriteLine("PASS owned authenticated accounting integrity sync/async SQL parity; rows="
                + integrityAsync.Rows.Count + "; no financial repair.");
            VerifyOwnedAccountingIntegrityCancellation(ownerToken);
            // The manager's service reference is captured here and called again after the cashier
            // logs in, to show permission is checked when the call is made, not when the reference
            // is taken.
            IOperationalReportReadService authenticatedManagerReport = ApplicationServices.OperationalReports;
            OperationalReportResult synchronousReport =
                authenticatedManagerReport.Load(synchronousReportRequest);
            using (SqlConnection verify = Database.CreateConnection())
            using (SqlCommand count = verify.CreateCommand())
            {
                verify.Open();
                count.CommandText = "SELECT COUNT_BIG(*) FROM dbo.MedicineTb1";
                // The expected count is capped at 2000: a table of 3500 medicines expects 2000
                // report rows, and one of 150 expects 150.
                long expectedRows = Math.Min(2000L, Convert.ToInt64(count.ExecuteScalar()));
                AssertAllowed("Authenticated manager synchronous report reaches owned SQL with expected medicine row count",
                    synchronousReport.Columns.Count > 0 && synchronousReport.Rows.Count == expectedRows);
            }
            // The manager is still signed in and saves an all-deny set; the cashier login that
            // follows loads it.
            SavePermissionEditorFixture(cashierId, cashierName, allowPosting: false, allowSales: false, allowPurchases: false);
            AuthenticatePermissionFixture(cashierName, cashierPassword, cashierId, "Cashier");
            ExpectEmployeeAdministrationDenied(
                () => authenticatedManagerReport.Load(synchronousReportRequest),
                "Captured manager synchronous report denied after real cashier authentication");
            ExpectEmployeeAdministrationDenied(
                () => authenticatedManagerIntegrity.Service.LoadAsync(integrityFrom, integrityTo, CancellationToken.None)
                    .GetAwaiter().GetResult(),
                "Captured manager accounting integrity denied after real cashier authentication");
            ExpectEmployeeAdministrationDenied(
                () => authenticatedManagerIntegrity.EnsureContext(),
                "Captured manager accounting integrity UI continuation denied after real cashier authentication");
            // With sales and purchases both denied, quick search is expected to be refused as
            // well.
            AssertDenied("Persisted sales deny", PermissionService.CanOpen(AppPermission.Sales));
            AssertDenied("Persisted purchases deny", PermissionService.CanOpen(AppPermission.Purchases));
            VerifyPersistedQuickSearchAccess(false);
            // The manager must be signed in again before the editor can save; then the cashier
            // logs in to load the purchases-only set, under which quick search is expected to
            // work.
            AuthenticatePermissionFixture(managerName, managerPassword, manager, "Manager");
            SavePermissionEditorFixture(cashierId, cashierName, allowPosting: false, allowSales: false, allowPurchases: true);
            AuthenticatePermissionFixture(cashierName, cashierPassword, cashierId, "Cashier");
            AssertDenied("Purchase-only persisted sales deny", PermissionService.CanOpen(AppPermission.Sales));
            AssertAllowed("Purchase-only persisted purchases grant",
                PermissionService.CanOpen(AppPermission.Purchases));
            VerifyPersistedQuickSearchAccess(true);

            AuthenticatePermissionFixture(cashierName, cashierPassword, cashierId, "Cashier");
            // The search session is created under one cashier login; logging the same cashier in
            // again must leave it not current, and it stays denied even though a new session has
            // access.
            MedicineQuickSearchSession stalePermissionSearch
                = ApplicationServices.CreateMedicineQuickSearchSession();
            AuthenticatePermissionFixture(cashierName, cashierPassword, cashierId, "Cashier");
            AssertDenied("Real SQL reauthentication does not revive old search session",
                stalePermissionSearch.IsCurrent);
            RequireQuickSearchDenied(stalePermissionSearch, null, false);
            VerifyPersistedQuickSearchAccess(true);

            AuthenticatePermissionFixture(managerName, managerPassword, manager, "Manager");
            // Posting and sales are granted and purchases stay denied, so the cashier now gets
            // past the permission check on Issue.
            SavePermissionEditorFixture(cashierId, cashierName, allowPosting: true, allowSales: true, allowPurchases: false);
            AuthenticatePermissionFixture(cashierName, cashierPassword, cashierId, "Cashier");
            AssertAllowed("Saved sales posting grant after reauthentication",
                PermissionService.CanExecute(AppOperation.PostSalesInvoice));
            AssertDenied("Unchanged purchases screen deny after reauthentication",
                PermissionService.CanOpen(AppPermission.Purchases));
            bool allowedDomainValidation = false;
            // Only ArgumentNullException counts as proof that the permitted call reached
            // validation; any other exception propagates and fails the test.
            try { ApplicationServices.SalesInvoices.Issue(null!); }
            catch (ArgumentNullException) { allowedDomainValidation = true; }
            AssertAllowed("Allowed sales service reaches validation", allowedDomainValidation);

            // With no session at all, even the forged manager actor must be refused for permission
            // administration.
            SessionContext.Clear();
            ExpectEmployeeAdministrationDenied(
                () => ApplicationServices.EmployeePermissions.Replace(cashierId, null!, forgedManager),
                "QA signed-out permission administration");
            AssertAllowed("Permission changes do not alter financial or stock snapshots",
                ownedFinancialBaseline == PermissionOwnedSnapshot(true));
            Console.WriteLine("PASS: actual permission editor saved screen/operation denies and grants; manager/cashier authentication and reauthentication loaded persisted overrides.");
            Console.WriteLine("PASS: cashier, forged manager and signed-out administration rejected inside actual employee/permission services; denied sales service had no SQL effect; granted sales reached validation; finances/stock unchanged.");
            Console.WriteLine("PASS: administrative employee reads denied to cashier/forged manager; actual POS displayed only authenticated cashier identity without fetching full employee directory.");
            Console.WriteLine("UI scope: permission form and save button exercised; login used the same authentication service as Login, without native keyboard/file dialogs.");
        }
        finally { SessionContext.Clear(); }
    }

    /// <summary>
    /// A single stock read session loads once without interference to give reference data. The same
    /// session then reads while another connection holds an exclusive lock on the medicine table.
    /// The same user logs in again while the read waits, the lock is released, and the read must
    /// fail with the expected authorization message rather than return data.
    /// </summary>
    private static void VerifyOwnedQaInventoryBlockedRelogin(string user, string password, string employeeId, string ownerToken)
    {
        string database = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
        string baseline = PermissionOwnedSnapshot(true);
        // Basic mode with an empty filter; the same request is used for the reference load, the
        // blocked load and the fresh load, so their results can be compared cell by cell.
        InventoryStockReadRequest request = new(InventoryStockReadMode.Basic, "", true);
        InventoryStockReadSession session = ApplicationServices.CreateInventoryStockReadSession();
        OperationalReportResult original = session.LoadAsync(request, CancellationToken.None).GetAwaiter().GetResult();
        using (SqlConnection blocker = Database.CreateConnection())
        using (SqlConnection observer = Database.CreateConnection())
        using (CancellationTokenSource cancellation = new())
        {
            blocker.Open();
            observer.Open();
            AssertAllowed("Owned QA blocker/observer databases",
                blocker.Database == database && observer.Database == database);
            using (SqlCommand snapshotOption = observer.CreateCommand())
            {
                // With read committed snapshot on, a reader would see row versions and never wait
                // on the lock, so the test requires the option to be off.
                snapshotOption.CommandText = "SELECT is_read_committed_snapshot_on FROM sys.databases WHERE database_id=DB_ID()";
                AssertDenied("Lock test requires locking read committed", Convert.ToBoolean(snapshotOption.ExecuteScalar()));
            }
            int blockerSpid;
            using (SqlCommand spid = blocker.CreateCommand())
            {
                // The blocker's session id lets the observer connection count requests that are
                // waiting on this connection specifically.
                spid.CommandText = "SELECT @@SPID";
                blockerSpid = Convert.ToInt32(spid.ExecuteScalar());
            }
            SqlTransaction? transaction = null;
            Task<OperationalReportResult>? pending = null;
            try
            {
                transaction = blocker.BeginTransaction();
                using (SqlCommand lockCommand = blocker.CreateCommand())
                {
                    lockCommand.Transaction = transaction;
                    // TABLOCKX with HOLDLOCK takes an exclusive table lock and keeps it until the
                    // transaction ends, so any reader under locking read committed must wait; the
                    // 10-second timeout applies only to taking the lock.
                    lockCommand.CommandText = "SELECT COUNT_BIG(*) FROM dbo.MedicineTb1 WITH(TABLOCKX,HOLDLOCK)";
                    lockCommand.CommandTimeout = 10;
                    lockCommand.ExecuteScalar();
                }
                pending = session.LoadAsync(request, cancellation.Token);
                bool waiting = false;
                // Polls every 20 ms for up to 8 seconds; it stops early if the read finishes,
                // which makes the assertion fail because the read was meant to be blocked.
                DateTime deadline = DateTime.UtcNow.AddSeconds(8);
                while (DateTime.UtcNow < deadline)
                {
                    if (CountOwnedQaBlockedRequests(observer, blockerSpid, true) > 0)
                    {
                        waiting = true;
                        break;
                    }
                    if (pending.IsCompleted)
                        break;
                    Thread.Sleep(20);
                }
                AssertAllowed("Actual QA SQL stock read observed waiting", waiting && !pending.IsCompleted);
                // The login happens while the read is still blocked, so the session context
                // changes underneath the in-flight request before it can return.
                AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                // Rolling back releases the lock; the field is then set to null so the finally
                // block does not roll back twice.
                transaction.Rollback();
                transaction.Dispose();
                transaction = null;
                deadline = DateTime.UtcNow.AddSeconds(10);
                while (!pending.IsCompleted && DateTime.UtcNow < deadline)
                    Thread.Sleep(10);
                AssertAllowed("Released stock SQL read completed", pending.IsCompleted);
                bool denied = false;
                // Only the exact expected message counts as a denial; an
                // UnauthorizedAccessException with another message is rethrown, and a successful
                // result leaves denied false so the assertion fails.
                try { pending.GetAwaiter().GetResult(); }
                catch (UnauthorizedAccessException ex)
                {
                    denied = ex.Message == "تغيرت صلاحية قراءة المخزون أثناء الطلب.";
                    if (!denied)
                        throw;
                }
                AssertAllowed("Actual in-flight SQL result denied after same-user login", denied);
                // A new session created after the login must read the same rows and columns as the
                // reference load, showing the denial came from the changed login and not from
                // changed data.
                OperationalReportResult fresh = ApplicationServices.CreateInventoryStockReadSession()
                    .LoadAsync(request, CancellationToken.None).GetAwaiter().GetResult();
                AssertAllowed("New authenticated session reads unchanged stock shape",
                    fresh.Rows.Count == original.Rows.Count && fresh.Columns.Count == original.Columns.Count);
                for (int row = 0; row < original.Rows.Count; row++)
                {
                    AssertAllowed("Fresh stock row has same field count",
                        fresh.Rows[row].Count == original.Rows[row].Count);
                    for (int col = 0; col < original.Rows[row].Count; col++)
                        AssertAllowed("Fresh stock cell preserves actual read value",
                            Equals(fresh.Rows[row][col], original.Rows[row][col]));
                }
                // Passing false here, the observer must find no blocked requests left behind by
                // the test.
                AssertAllowed("No blocked SQL requests remain", CountOwnedQaBlockedRequests(observer, blockerSpid, false) == 0);
                Console.WriteLine("PASS live QA inventory revision: LCK_M wait observed, real same-user SQL reauthentication, released result rejected at post-read authorization, fresh Rows="
                    + fresh.Rows.Count + ", no blocked requests, no stock/financial writes or schema/options changes.");
            }
            finally
            {
                // Cleanup cancels the token, rolls back any lock still held, and gives a pending
                // read up to 5 seconds to finish before the blocker and observer connections are
                // disposed.
                cancellation.Cancel();
                if (transaction != null)
                {
                    try { transaction.Rollback(); }
                    finally { transaction.Dispose(); }
                }
                if (pending != null && !pending.IsCompleted)
                {
                    DateTime drainDeadline = DateTime.UtcNow.AddSeconds(5);
                    while (!pending.IsCompleted && DateTime.UtcNow < drainDeadline)
                        Thread.Sleep(10);
                }
            }
        }
        // The financial and medicine snapshot must match the value taken before the lock and
        // login, so the whole sequence wrote nothing it covers.
        AssertAllowed("Blocked read/relogin preserves financial and medicine rows", baseline == PermissionOwnedSnapshot(true));
    }

    /// <summary>
    /// Runs the same lock, login-again, deny sequence for eight more inventory reads. Each case
    /// passes a name, the table to lock, a factory that creates the session and returns a delegate
    /// starting the read with a given token, and the exact message that the released read must fail
    /// with.
    /// </summary>
    private static void VerifyAdditionalOwnedQaInventoryBlockedReads(string user, string password, string employeeId, string ownerToken)
    {
        QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
        string medicine;
        using (SqlConnection connection = Database.CreateConnection())
        using (SqlCommand command = new("SELECT TOP(1) MedName FROM dbo.MedicineTb1 ORDER BY MedName", connection))
        {
            connection.Open();
            // The first medicine by name is the fixture for the invoice alert and posting snapshot
            // reads; an empty table fails the assertion below.
            medicine = Convert.ToString(command.ExecuteScalar());
        }
        AssertAllowed("Inventory read fixture has medicine", !string.IsNullOrWhiteSpace(medicine));
        // A date range from 1 January 2000 to today, shared by the movement, turnover and posting
        // snapshot reads.
        DateTime from = new(2000, 1, 1);
        DateTime to = DateTime.Today;

        VerifyOwnedQaBlockedRead("CommercialLots", "InventoryLotsTb", () =>
        {
            InventoryStockReadSession session = ApplicationServices.CreateInventoryStockReadSession();
            return token => BoxInventoryQaRead(session.LoadAsync(
                new InventoryStockReadRequest(InventoryStockReadMode.CommercialLots, "", true), token));
        }, "تغيرت صلاحية قراءة المخزون أثناء الطلب.", user, password, employeeId, ownerToken);
        VerifyOwnedQaBlockedRead("InventoryAlerts", "MedicineTb1", () =>
        {
            InventoryAlertReadSession session = ApplicationServices.CreateInventoryAlertReadSession();
            return token => BoxInventoryQaRead(session.LoadAsync(10, 30, token));
        }, "تغيرت صلاحية قراءة تنبيهات المخزون أثناء الطلب.", user, password, employeeId, ownerToken);
        VerifyOwnedQaBlockedRead("InvoiceAlerts", "MedicineTb1", () =>
        {
            InventoryAlertReadSession session = ApplicationServices.CreateInvoiceInventoryAlertReadSession();
            // The cast picks the LoadAsync overload that takes a sequence of medicine names.
            return token => BoxInventoryQaRead(session.LoadAsync(10, 30, (IEnumerable<string>)new[] { medicine }, token));
        }, "تغيرت صلاحية قراءة تنبيهات المخزون أثناء الطلب.", user, password, employeeId, ownerToken);
        VerifyOwnedQaBlockedRead("MovementSummary", "MedicineTb1", () =>
        {
            InventoryOperationalReportReadSession session = ApplicationServices.CreateInventoryOperationalReportReadSession();
            return token => BoxInventoryQaRead(session.LoadMovementSummaryAsync(
                new InventoryMovementSummaryRequest(from, to, ""), token));
        }, "تغيرت صلاحية قراءة تقارير المخزون أثناء الطلب.", user, password, employeeId, ownerToken);
        VerifyOwnedQaBlockedRead("Turnover", "MedicineTb1", () =>
        {
            InventoryOperationalReportReadSession session = ApplicationServices.CreateInventoryOperationalReportReadSession();
            return token => BoxInventoryQaRead(session.LoadTurnoverAsync(
                new InventoryTurnoverRequest(from, to, 30), token));
        }, "تغيرت صلاحية قراءة تقارير المخزون أثناء الطلب.", user, password, employeeId, ownerToken);
        VerifyOwnedQaBlockedRead("Integrity", "MedicineTb1", () =>
        {
            InventoryIntegrityReadSession session = ApplicationServices.CreateInventoryIntegrityReadSession();
            return token => BoxInventoryQaRead(session.LoadAsync(token));
        }, "تغيرت صلاحية فحص المخزون أثناء الطلب.", user, password, employeeId, ownerToken);
        VerifyOwnedQaBlockedRead("PostingMedicineLookup", "MedicineTb1", () =>
        {
            InventoryPostingSession session = ApplicationServices.CreateInventoryPostingSession();
            return token => BoxInventoryQaRead(session.LoadMedicinesAsync(token));
        }, "لا تملك صلاحية قراءة حركة المخزون.", user, password, employeeId, ownerToken);
        VerifyOwnedQaBlockedRead("PostingSnapshot", "MedicineTb1", () =>
        {
            InventoryPostingSession session = ApplicationServices.CreateInventoryPostingSession();
            return token => BoxInventoryQaRead(session.LoadSnapshotAsync(
                new InventoryOperationReadRequest(medicine, from, to), token));
        }, "لا تملك صلاحية قراءة حركة المخزون.", user, password, employeeId, ownerToken);
    }

    /// <summary>
    /// Awaits a typed read and returns its result as object, so reads with different result types
    /// fit one delegate shape; exceptions from the read propagate unchanged. ConfigureAwait(false)
    /// keeps the continuation off any captured context, which matters because callers block on the
    /// task.
    /// </summary>
    private static async Task<object> BoxInventoryQaRead<T>(Task<T> task)
    {
        return await task.ConfigureAwait(false);
    }

    /// <summary>
    /// Encodes a read result as a string so two results can be compared by text. Each nested child
    /// is prefixed with its length, so boundaries cannot be confused: the array {"ab","c"} becomes
    /// "[11:String:2:ab10:String:1:c]". Unknown types throw instead of being encoded silently.
    /// </summary>
    private static string InventoryQaDataSnapshot(object? value)
    {
        if (value is null)
            return "null";
        if (value == DBNull.Value)
            return "DBNull";
        // A table encodes as its column schema (name, type, nullability, maximum length) followed
        // by every row's ItemArray; the column types go through the Type branch.
        if (value is DataTable table)
            return "DataTable:" + InventoryQaDataSnapshot(table.Columns.Cast<DataColumn>()
                .Select(column => new object?[]
                {
                    column.ColumnName,
                    column.DataType,
                    column.AllowDBNull,
                    column.MaxLength
                })) + InventoryQaDataSnapshot(table.Rows.Cast<DataRow>()
                .Select(row => row.ItemArray));
        if (value is Type type)
            return "Type:" + type.FullName;

        // Strings must be handled before the sequence branch, because a string is IEnumerable and
        // would otherwise be encoded character by character.
        Type valueType = value.GetType();
        if (value is string text)
            return "String:" + text.Length + ":" + text;
        // The round-trip "O" format keeps full tick precision and the DateTime kind, so values
        // that differ only in these still produce different snapshots.
        if (value is DateTime time)
            return "DateTime:" + time.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        // Prefixing the full type name keeps an int 1 and a long 1 apart; invariant culture keeps
        // decimal separators independent of the machine's culture.
        if (valueType.IsPrimitive || valueType.IsEnum || value is decimal || value is Guid)
            return valueType.FullName + ":"
                + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        if (value is System.Collections.IEnumerable sequence)
        {
            StringBuilder nested = new("[");
            foreach (object? element in sequence)
            {
                string child = InventoryQaDataSnapshot(element);
                nested.Append(child.Length).Append(':').Append(child);
            }
            return nested.Append(']').ToString();
        }

        // Any remaining object must be a type from the assembly that defines
        // InventoryOperationReadSnapshot; anything else throws rather than being encoded by
        // reflection.
        if (valueType.Assembly != typeof(InventoryOperationReadSnapshot).Assembly)
            throw new InvalidOperationException(
                "Unexpected inventory QA data contract: " + valueType.FullName);
        StringBuilder item = new(valueType.FullName + "{");
        // Public instance properties are taken in ordinal name order so the output is stable;
        // indexed properties throw because they cannot be read without arguments.
        foreach (PropertyInfo property in valueType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                     .OrderBy(property => property.Name, StringComparer.Ordinal))
        {
            if (property.GetIndexParameters().Length != 0)
                throw new InvalidOperationException("Unexpected indexed QA DTO.");
            string child = InventoryQaDataSnapshot(property.GetValue(value));
            item.Append(property.Name).Append('=').Append(child.Length)
                .Append(':').Append(child);
        }
        return item.Append('}').ToString();
    }
}
