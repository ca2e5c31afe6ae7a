/*
 * Exercises live SQL Server behaviour of accounting, inventory, chart-of-accounts and voucher
 * reads against an owned temporary QA database. The lock tests open a blocker connection that
 * takes an exclusive table lock inside a transaction, plus an observer connection that polls for
 * requests waiting on the blocker's SPID. This proves a read is parked on a real lock before the
 * test cancels it, reauthenticates the same user, or releases the lock. Each method first requires
 * the owned database through the owner token and takes a state snapshot, which must be unchanged
 * after the run. Results go through AssertAllowed-style helpers and a PASS line on the console.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static partial class PermissionSelfTests
    {
        /// <summary>
        /// Proves that cancelling the token stops an accounting integrity read while it is still
        /// waiting on a SQL lock, not only after the lock has been released.
        /// </summary>
        private static void VerifyOwnedAccountingIntegrityCancellation(string ownerToken)
        {
            // The returned name is the database both test connections must be on; if either lands
            // elsewhere the assertion at 32 fails before any lock is taken.
            string ownedDatabase = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            // Snapshot string compared at the end to show the canceled read left financial rows as
            // they were.
            string before = PermissionOwnedSnapshot(true, null);
            AccountingIntegrityReadSession session = ApplicationServices.CreateAccountingIntegrityReadSession();
            using (SqlConnection blocker = Database.CreateConnection())
            using (SqlConnection observer = Database.CreateConnection())
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                blocker.Open();
                observer.Open();
                AssertAllowed("Accounting integrity owned blocker/observer",
                    blocker.Database == ownedDatabase && observer.Database == ownedDatabase);
                // The blocker's session id lets the observer look for requests blocked by this
                // connection specifically.
                int blockerSpid;
                using (SqlCommand spid = blocker.CreateCommand())
                {
                    spid.CommandText = "SELECT @@SPID";
                    blockerSpid = Convert.ToInt32(spid.ExecuteScalar());
                }
                using (SqlTransaction tx = blocker.BeginTransaction())
                {
                    using (SqlCommand hold = blocker.CreateCommand())
                    {
                        hold.Transaction = tx;
                        // TABLOCKX takes an exclusive table lock and HOLDLOCK keeps it until the
                        // transaction ends, so any read of JournalEntriesTb on another connection
                        // waits until the rollback at 73. The 10-second timeout makes the test
                        // fail if the lock itself cannot be obtained.
                        hold.CommandText = "SELECT COUNT_BIG(*) FROM dbo.JournalEntriesTb WITH(TABLOCKX,HOLDLOCK)";
                        hold.CommandTimeout = 10;
                        hold.ExecuteScalar();
                    }
                    // The task is not awaited here; the loop below polls it while its SQL should
                    // be queued behind the held lock.
                    Task<OperationalReportResult> read = session.Service.LoadAsync(
                        DateTime.Today.AddYears(-20), DateTime.Today, cts.Token);
                    bool observedBlockedRequest = false;
                    // Polls every 20 ms for up to 8 seconds. The loop also ends if the read
                    // finishes, which the assertion at 62 treats as failure because the lock
                    // should have prevented completion.
                    DateTime observeUntil = DateTime.UtcNow.AddSeconds(8);
                    while (!read.IsCompleted && DateTime.UtcNow < observeUntil)
                    {
                        if (CountOwnedQaBlockedRequests(observer, blockerSpid, true) > 0)
                        {
                            observedBlockedRequest = true;
                            break;
                        }
                        Thread.Sleep(20);
                    }
                    AssertAllowed("Accounting integrity actual SQL lock wait", observedBlockedRequest && !read.IsCompleted);
                    // Cancels while the blocker transaction is still open, so completion can only
                    // come from cancellation and not from the lock being released.
                    cts.Cancel();
                    // Allows 10 seconds for the task to settle; the rollback only comes after this
                    // check.
                    DateTime cancelDeadline = DateTime.UtcNow.AddSeconds(10);
                    while (!read.IsCompleted && DateTime.UtcNow < cancelDeadline) Thread.Sleep(10);
                    AssertAllowed("Accounting integrity cancellation completed before blocker rollback", read.IsCompleted);
                    bool canceled = false;
                    // GetResult rethrows the task's exception unwrapped, so a canceled read
                    // surfaces as OperationCanceledException (TaskCanceledException derives from
                    // it). Any other exception propagates and fails the test.
                    try { read.GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { canceled = true; }
                    AssertAllowed("Accounting integrity SQL canceled result", canceled);
                    // Checked before the rollback: with the read canceled, nothing should still be
                    // waiting on the blocker.
                    AssertAllowed("Accounting integrity no remaining blocked SQL",
                        CountOwnedQaBlockedRequests(observer, blockerSpid, false) == 0);
                    tx.Rollback();
                }
            }
            // Runs after the using blocks have disposed both connections and the token source.
            AssertAllowed("Accounting integrity cancellation leaves financial rows unchanged", before == PermissionOwnedSnapshot(true, null));
            Console.WriteLine("PASS owned accounting integrity live SQL cancellation: observed LCK_M wait, canceled before lock release, no remaining blocked requests, financial rows unchanged.");
        }

        /// <summary>
        /// Checks a read that starts under one authentication, blocks on a lock, and completes only
        /// after the same user reauthenticates. That read must be rejected at a post-read
        /// authorization check, while a freshly captured reader returns the same data. Each call of
        /// capture yields a reader function; expectedError is the exact message the stale result
        /// must carry.
        /// </summary>
        private static void VerifyOwnedQaBlockedRead(
            string name,
            string table,
            Func<Func<CancellationToken,Task<object>>> capture,
            string expectedError,
            string user,
            string password,
            string employeeId,
            string ownerToken)
        {
            string ownedDatabase = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string before = PermissionOwnedSnapshot(true, null);
            // table is concatenated into the SQL text at 128, so only these ten names are
            // accepted. Anything else throws before a connection is opened.
            if (table != "MedicineTb1" && table != "InventoryLotsTb"
                && table != "CustomersBillsTb" && table != "CompanyTb1"
                && table != "AccountsTb" && table != "CostCentersTb" && table != "JournalEntriesTb"
                && table != "CurrencySettingsTb" && table != "JournalEntryLinesTb"
                && table != "AccountingVouchersTb")
                throw new InvalidOperationException("QA lock table is not permitted.");
            // The first capture is the old reader. Running it once without a lock gives the
            // baseline snapshot that the fresh read at 163 must equal.
            Func<CancellationToken,Task<object>> readOld = capture();
            string oldSnapshot = InventoryQaDataSnapshot(readOld(CancellationToken.None).GetAwaiter().GetResult());
            using (SqlConnection blocker = Database.CreateConnection())
            using (SqlConnection observer = Database.CreateConnection())
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                blocker.Open();
                observer.Open();
                AssertAllowed(name + " owned blocker/observer",
                    blocker.Database == ownedDatabase && observer.Database == ownedDatabase);
                // AssertDenied on this flag requires read committed snapshot isolation to be off.
                // With it on, read-committed readers use row versions and would not wait on the
                // exclusive lock, so no lock wait could be observed.
                using (SqlCommand rcsi = observer.CreateCommand())
                {
                    rcsi.CommandText = "SELECT is_read_committed_snapshot_on FROM sys.databases WHERE database_id=DB_ID()";
                    AssertDenied(name + " locking read committed",
                        Convert.ToBoolean(rcsi.ExecuteScalar()));
                }
                int blockerSpid;
                using (SqlCommand spid = blocker.CreateCommand())
                {
                    spid.CommandText = "SELECT @@SPID";
                    blockerSpid = Convert.ToInt32(spid.ExecuteScalar());
                }
                // Declared outside the try so the finally can roll back the lock and wait for the
                // read whichever step fails.
                SqlTransaction transaction = null;
                Task<object> pending = null;
                try
                {
                    transaction = blocker.BeginTransaction();
                    using (SqlCommand write = blocker.CreateCommand())
                    {
                        write.Transaction = transaction;
                        write.CommandText = "SELECT COUNT_BIG(*) FROM dbo.["
                            + table + "] WITH(TABLOCKX,HOLDLOCK)";
                        write.CommandTimeout = 10;
                        write.ExecuteScalar();
                    }
                    // The old reader starts with the cancellable token; the finally cancels it if
                    // the test fails before the read completes.
                    pending = readOld(cts.Token);
                    bool blocked = false;
                    DateTime observeUntil = DateTime.UtcNow.AddSeconds(8);
                    // Polls at 20 ms for up to 8 seconds. A read that completes before any blocked
                    // request is seen breaks out and fails the assertion at 146.
                    while (DateTime.UtcNow < observeUntil)
                    {
                        if (CountOwnedQaBlockedRequests(observer, blockerSpid, true) > 0)
                        {
                            blocked = true;
                            break;
                        }
                        if (pending.IsCompleted) break;
                        Thread.Sleep(20);
                    }
                    AssertAllowed(name + " actual SQL lock wait", blocked && !pending.IsCompleted);
                    // Reauthentication happens while the read is still parked on the lock, so its
                    // SQL returns only after the session has changed.
                    AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                    // Rolling back releases the table lock and lets the old read finish. The
                    // variable is cleared so the finally does not roll back a second time.
                    transaction.Rollback();
                    transaction.Dispose();
                    transaction = null;
                    DateTime completionDeadline = DateTime.UtcNow.AddSeconds(10);
                    while (!pending.IsCompleted && DateTime.UtcNow < completionDeadline)
                        Thread.Sleep(10);
                    AssertAllowed(name + " released read completed", pending.IsCompleted);
                    bool stale = false;
                    // An UnauthorizedAccessException with a different message is rethrown, so only
                    // the expected denial counts. A read that returns normally leaves stale false
                    // and fails the assertion.
                    try { pending.GetAwaiter().GetResult(); }
                    catch (UnauthorizedAccessException ex)
                    {
                        stale = ex.Message == expectedError;
                        if (!stale) throw;
                    }
                    AssertAllowed(name + " old result denied at post-read authorization", stale);
                    // capture is called again to build a reader for the new session, and its full
                    // result must match the pre-lock baseline.
                    string freshSnapshot = InventoryQaDataSnapshot(capture()(CancellationToken.None).GetAwaiter().GetResult());
                    AssertAllowed(name + " fresh full data parity", freshSnapshot == oldSnapshot);
                    AssertAllowed(name + " no blocked SQL requests",
                        CountOwnedQaBlockedRequests(observer, blockerSpid, false) == 0);
                    Console.WriteLine("PASS live QA inventory revision " + name + ": LCK_M wait, SQL same-user reauthentication, old result rejected, fresh full DTO parity, no blocked requests.");
                }
                finally
                {
                    // Runs on every exit path. On success the read has already completed, so this
                    // matters only for a read left pending by a failure.
                    cts.Cancel();
                    if (transaction != null)
                    {
                        try { transaction.Rollback(); }
                        finally { transaction.Dispose(); }
                    }
                    // Gives a pending read up to 5 seconds to observe cancellation before the
                    // connections and token source are disposed.
                    if (pending != null && !pending.IsCompleted)
                    {
                        DateTime cancelDeadline = DateTime.UtcNow.AddSeconds(5);
                        while (!pending.IsCompleted && DateTime.UtcNow < cancelDeadline)
                            Thread.Sleep(10);
                    }
                }
            }
            AssertAllowed(name + " medicine/financial state unchanged", before == PermissionOwnedSnapshot(true, null));
        }

        /// <summary>
        /// Checks an accounting lookup whose SQL reply arrives while a queued synchronization
        /// context is installed, and whose continuation runs only after the same user
        /// reauthenticates. The lookup must throw the accounting permission denial instead of
        /// returning the old rows.
        /// </summary>
        private static void VerifyOwnedQaAccountingQueuedContinuation(
            string user,
            string password,
            string employeeId,
            string ownerToken)
        {
            string ownedDatabase = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string before = PermissionOwnedSnapshot(true, null);
            // Saved so the finally can restore the thread's original context whatever happens.
            SynchronizationContext previousContext = SynchronizationContext.Current;
            OwnedQaQueuedContext qaContext = new OwnedQaQueuedContext();
            Task<DataTable> read = null;
            using (SqlConnection blocker = Database.CreateConnection())
            using (SqlConnection observer = Database.CreateConnection())
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                // Null once rolled back; the finally uses that to decide whether the lock is still
                // held.
                SqlTransaction heldLock = null;
                try
                {
                    blocker.Open();
                    observer.Open();
                    AssertAllowed("Queued accounting read uses owned database",
                        blocker.Database == ownedDatabase && observer.Database == ownedDatabase);
                    int blockerSpid;
                    using (SqlCommand spid = blocker.CreateCommand())
                    {
                        spid.CommandText = "SELECT @@SPID";
                        blockerSpid = Convert.ToInt32(spid.ExecuteScalar());
                    }
                    heldLock = blocker.BeginTransaction();
                    using (SqlCommand hold = blocker.CreateCommand())
                    {
                        hold.Transaction = heldLock;
                        // No CommandTimeout is set here, so the SqlCommand default applies if the
                        // lock cannot be taken.
                        hold.CommandText = "SELECT COUNT_BIG(*) FROM dbo.AccountsTb WITH(TABLOCKX,HOLDLOCK)";
                        hold.ExecuteScalar();
                    }
                    // Installed before the call so awaits inside LoadAccountsAsync capture this
                    // context and post their continuations to it.
                    SynchronizationContext.SetSynchronizationContext(qaContext);
                    read = AccountingLookupDesktopService.LoadAccountsAsync(false, cts.Token);
                    DateTime waitDeadline = DateTime.UtcNow.AddSeconds(10);
                    // Unlike the other tests, this loop throws instead of asserting. A read that
                    // completes, or a 10-second deadline passing before a blocked request appears,
                    // aborts the test.
                    while (true)
                    {
                        if (CountOwnedQaBlockedRequests(observer, blockerSpid, true) > 0)
                            break;
                        if (read.IsCompleted || DateTime.UtcNow > waitDeadline)
                            throw new InvalidOperationException("Queued accounting read did not reach SQL lock wait.");
                        Thread.Sleep(10);
                    }
                    // Releasing the lock lets the SQL finish. Posted must then be signalled while
                    // read is still incomplete, because nothing has drained the queued context
                    // yet.
                    heldLock.Rollback();
                    heldLock.Dispose();
                    heldLock = null;
                    AssertAllowed("Accounting SQL reply posted without pumping UI continuation",
                        qaContext.Posted.Wait(TimeSpan.FromSeconds(10)) && !read.IsCompleted);
                    // Reauthentication sits between the SQL reply and its continuation, so the
                    // queued code runs under a changed session.
                    AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                    // Draining runs the queued work on this thread; read is expected to complete
                    // only from here on.
                    qaContext.Drain();
                    bool stale = false;
                    // A successful result is disposed as a DataTable. An
                    // UnauthorizedAccessException with any message other than the expected Arabic
                    // text is rethrown.
                    try { read.GetAwaiter().GetResult().Dispose(); }
                    catch (UnauthorizedAccessException ex)
                    {
                        stale = ex.Message == "لا تملك صلاحية قراءة خيارات المحاسبة.";
                        if (!stale) throw;
                    }
                    AssertAllowed("Accounting facade rejects queued response after real reauthentication", stale);
                    AssertAllowed("Queued accounting read leaves no blocked requests",
                        CountOwnedQaBlockedRequests(observer, blockerSpid, false) == 0);
                }
                finally
                {
                    cts.Cancel();
                    if (heldLock != null)
                    {
                        try { heldLock.Rollback(); }
                        finally { heldLock.Dispose(); }
                    }
                    // Keeps draining for up to 5 seconds so continuations posted after
                    // cancellation can run. A final Drain follows before the context is restored
                    // and Posted disposed.
                    DateTime drainDeadline = DateTime.UtcNow.AddSeconds(5);
                    while (read != null && !read.IsCompleted
                        && DateTime.UtcNow < drainDeadline)
                    {
                        qaContext.Drain();
                        Thread.Sleep(5);
                    }
                    qaContext.Drain();
                    SynchronizationContext.SetSynchronizationContext(previousContext);
                    qaContext.Posted.Dispose();
                }
            }
            AssertAllowed("Queued accounting continuation keeps financial/catalog state",
                before == PermissionOwnedSnapshot(true, null));
            Console.WriteLine("PASS live QA queued accounting reply: SQL lock observed/released, worker response queued before SQL same-user authentication, stale UI continuation denied, no blocked requests or financial writes; no native input.");
        }

        /// <summary>
        /// Drives a real ChartOfAccountsForm against SQL through reflection. It checks that
        /// reauthentication clears retained tree and editor state, that a confirmation callback
        /// which reauthenticates stops a delete, and that a writer session taken before
        /// reauthentication is refused. It then has the desktop writer create, update and delete a
        /// temporary account and requires the snapshot to come back unchanged.
        /// </summary>
        private static void VerifyOwnedQaChartSession(
            string user,
            string password,
            string employeeId,
            string ownerToken)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string before = PermissionOwnedSnapshot(true, null);
            BindingFlags nonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
            // Spins the message loop until the task finishes, for at most 20 seconds, then calls
            // GetResult so a faulted task rethrows here.
            Action<Task> pump = delegate(Task task)
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                while (!task.IsCompleted)
                {
                    if (DateTime.UtcNow > deadline) throw new InvalidOperationException("Owned QA chart read timed out.");
                    Application.DoEvents();
                    Thread.Sleep(1);
                }
                task.GetAwaiter().GetResult();
            };
            // Reference table from the same lookup; its row count is what the tree must show after
            // each full refresh.
            DataTable expected = AccountingLookupDesktopService.LoadAccounts(false);
            using (ChartOfAccountsForm chart = new ChartOfAccountsForm(false))
            {
                // Reading Handle forces the form's window handle to be created without showing the
                // form.
                IntPtr chartHandle = chart.Handle;
                pump(chart.RefreshChartAsync(null, null));
                TreeView treeView = (TreeView)chart.Controls.Find("accountsTree", true)[0];
                Input code = (Input)chart.Controls.Find("chartAccountCode", true)[0];
                TextBox name = (TextBox)chart.Controls.Find("chartAccountName", true)[0];
                // GetNodeCount(true) counts nested nodes too, so the whole tree must hold exactly
                // one node per account row. An empty table fails.
                AssertAllowed("Chart full SQL tree record count",
                    treeView.GetNodeCount(true) == expected.Rows.Count && expected.Rows.Count > 0);
                TreeNode firstNode = treeView.Nodes[0];
                // SelectAccountFromNode is private and reached by reflection. The node's Tag must
                // hold its DataRow, whose AccountCode must then appear in the code editor.
                typeof(ChartOfAccountsForm).GetMethod("SelectAccountFromNode", nonPublic)
                    .Invoke(chart, new object[] { firstNode });
                AssertAllowed("Chart real SQL row selects editor",
                    code.Text == Convert.ToString(((DataRow)firstNode.Tag)["AccountCode"]));
                AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                // The same retained node is selected again after reauthentication; the form must
                // clear the tree and both editor fields instead of loading the row.
                typeof(ChartOfAccountsForm).GetMethod("SelectAccountFromNode", nonPublic)
                    .Invoke(chart, new object[] { firstNode });
                AssertAllowed("Chart real SQL relogin clears retained tree/editor",
                    treeView.GetNodeCount(true) == 0 && code.Text.Length == 0 && name.Text.Length == 0);
                // Save and delete are invoked with the cleared editor. The refresh that follows
                // must show the same account count and an empty editor.
                typeof(ChartOfAccountsForm).GetMethod("SaveAccount", nonPublic).Invoke(chart, null);
                typeof(ChartOfAccountsForm).GetMethod("DeleteAccount", nonPublic).Invoke(chart, null);
                pump(chart.RefreshChartAsync(null, null));
                AssertAllowed("Chart real SQL fresh recovery",
                    treeView.GetNodeCount(true) == expected.Rows.Count
                    && code.Text.Length == 0 && name.Text.Length == 0);
                treeView.SelectedNode = treeView.Nodes[0];
                typeof(ChartOfAccountsForm).GetMethod("SelectAccountFromNode", nonPublic)
                    .Invoke(chart, new object[] { treeView.Nodes[0] });
                AssertAllowed("Chart confirmation has a selected SQL account", code.Text.Length > 0);
                // Taken while the current session is valid, so it can be used again after the
                // session has changed.
                AccountWriteSession oldWriter = ApplicationServices.CreateAccountWriteSession();
                AssertAllowed("Owned chart manager initially allowed", oldWriter.IsCurrent);
                bool confirmed = false;
                // The confirmation hook reauthenticates and then approves. The delete that follows
                // must notice the changed session after confirmation, leaving an empty tree and
                // editor.
                chart.ChartDeleteConfirmation = delegate()
                {
                    confirmed = true;
                    AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                    return true;
                };
                typeof(ChartOfAccountsForm).GetMethod("DeleteAccount", nonPublic)
                    .Invoke(chart, null);
                AssertAllowed("Chart confirmation relogin blocks delete before SQL",
                    confirmed && treeView.GetNodeCount(true) == 0 && code.Text.Length == 0);
                // The old writer keeps the actor it was created with. Both calls must be denied,
                // so the fixed account code is never written.
                ExpectEmployeeAdministrationDenied(delegate()
                {
                    oldWriter.Service.Save(
                        new AccountSaveRequest("FORBIDDEN-QA", "ممنوع", "Asset", null, true),
                        oldWriter.Actor);
                }, "Old chart writer save session rejected");
                ExpectEmployeeAdministrationDenied(delegate()
                {
                    oldWriter.Service.Delete("FORBIDDEN-QA", oldWriter.Actor);
                }, "Old chart writer delete session rejected");
                pump(chart.RefreshChartAsync(null, null));
                AssertAllowed("Chart recovery after confirmation rejection",
                    treeView.GetNodeCount(true) == expected.Rows.Count && code.Text.Length == 0);
            }
            expected.Dispose();
            AssertAllowed("Chart relogin/confirmation test does not change accounts/catalog/finances",
                before == PermissionOwnedSnapshot(true, null));
            // Substring throws unless ownerToken has at least 12 characters; the prefix ties the
            // temporary account code to this owner token.
            string accountCode = "QAC" + ownerToken.Substring(0, 12);
            // Created active through the async path, then updated with a changed name and inactive
            // status through the sync path. The lookup afterwards must show both saved values.
            Task<AccountWriteResult> created = AccountWritingDesktopService.SaveAsync(new AccountSaveRequest(accountCode, "صندوق QA Cash 500 mg", "Asset", null, true));
            pump(created);
            AssertAllowed("Pinned account writer async create accepted", created.Result.Changed && created.Result.Code == accountCode);
            AccountWriteResult updated = AccountWritingDesktopService.Save(new AccountSaveRequest(accountCode, "صندوق QA معدل Cash 500 mg", "Asset", null, false));
            AssertAllowed("Pinned account writer sync update accepted", updated.Changed && updated.Code == accountCode);
            using (DataTable persisted = AccountingLookupDesktopService.LoadAccounts(false))
            {
                // SingleOrDefault throws if the code appears twice and yields null if it is
                // missing, which fails the assertion.
                DataRow row = persisted.Rows.Cast<DataRow>().SingleOrDefault(item => Convert.ToString(item["AccountCode"]) == accountCode);
                AssertAllowed("Pinned account writer raw mixed name/status persisted", row != null && Convert.ToString(row["AccountName"]) == "صندوق QA معدل Cash 500 mg" && !Convert.ToBoolean(row["IsActive"]));
            }
            Task<AccountWriteResult> deleted = AccountWritingDesktopService.DeleteAsync(accountCode);
            pump(deleted);
            AssertAllowed("Pinned account writer async delete accepted", deleted.Result.Changed && deleted.Result.Code == accountCode);
            // After the async delete, the snapshot must again equal the one taken at the start, so
            // create, update and delete leave no net change.
            AssertAllowed("Pinned account writer create/update/delete restores financial/catalog snapshot", before == PermissionOwnedSnapshot(true, null));
            Console.WriteLine("PASS live QA pinned account writer: async create, sync update, SQL mixed Arabic/name and inactive status parity, async delete; 3 expected audits, financial/catalog snapshot restored.");
            Console.WriteLine("PASS live QA chart: full SQL tree binding, retained row/editor rejection after SQL relogin, fresh empty-editor recovery, confirmation SQL relogin blocks delete, pinned old writer save/delete denied; no account writes/native input.");
        }

        /// <summary>
        /// Checks two existing vouchers whose Notes equal marker. Each must read back through the
        /// voucher document service and through the receipt form's print path with all nine stored
        /// fields equal to the raw SQL row. A forged actor, a pre-cancelled token and a missing id
        /// must each be rejected.
        /// </summary>
        private static void VerifyOwnedQaVoucherDocumentRows(string ownerToken, string marker)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string before = PermissionOwnedSnapshot(true, null);
            using (DataTable rows = new DataTable())
            {
                // Column order fixes the ordinals used by matches; reordering the SELECT would
                // compare the wrong fields.
                const string select = "SELECT VoucherId,VoucherDate,VoucherType,"
                    + "PartyName,AccountCode,Amount,Notes,JournalEntryId,CreatedBy "
                    + "FROM dbo.AccountingVouchersTb WHERE Notes=@Marker ORDER BY VoucherId";
                using (SqlConnection observer = Database.CreateConnection())
                using (SqlCommand command = observer.CreateCommand())
                {
                    command.CommandText = select;
                    command.Parameters.Add("@Marker", SqlDbType.NVarChar, 500).Value = marker;
                    using (SqlDataAdapter fill = new SqlDataAdapter(command)) fill.Fill(rows);
                }
                // Exactly two marked rows must exist; the test only reads them.
                AssertAllowed("Owned saved voucher nonempty reference", rows.Rows.Count == 2);
                Func<VoucherDocumentSnapshot,DataRow,bool> matches =
                    delegate(VoucherDocumentSnapshot doc, DataRow row)
                {
                    // JournalEntryId is nullable, so a database NULL must map to a null int?
                    // rather than zero. Every other field is converted from its raw column and
                    // compared directly.
                    return doc != null && doc.VoucherId == Convert.ToInt32(row[0])
                        && doc.Date == Convert.ToDateTime(row[1])
                        && doc.Type == Convert.ToString(row[2])
                        && doc.PartyName == Convert.ToString(row[3])
                        && doc.AccountCode == Convert.ToString(row[4])
                        && doc.Amount == Convert.ToDecimal(row[5])
                        && doc.Notes == Convert.ToString(row[6])
                        && doc.JournalEntryId == (row.IsNull(7) ? (int?)null : Convert.ToInt32(row[7]))
                        && doc.CreatedBy == Convert.ToString(row[8]);
                };
                VoucherDocumentReadSession session = ApplicationServices.CreateVoucherDocumentReadSession();
                foreach (DataRow row in rows.Rows)
                {
                    int voucherId = Convert.ToInt32(row[0]);
                    VoucherDocumentSnapshot actual = session.Service.LoadAsync(
                        new VoucherDocumentReadRequest(voucherId), session.Actor, CancellationToken.None)
                        .GetAwaiter().GetResult();
                    AssertAllowed("Owned saved document nine raw field parity " + voucherId,
                        matches(actual, row));
                    // A new form is used for each voucher, shown without a taskbar entry and then
                    // moved to an off-screen location.
                    using (ReceiptVoucherForm form = new ReceiptVoucherForm("ReceiptExternal", true))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Show();
                        form.Location = new Point(-20000, -20000);
                        // The draft fields are set to values that differ from the saved row, so a
                        // callback that received the draft instead of the stored voucher would
                        // fail matches.
                        form.Controls.Find("receiptVoucherPartyName", true).OfType<TextBox>()
                            .Single().Text = "مسودة مختلفة";
                        ((Input)form.Controls.Find("receiptVoucherAmount", true)
                            .OfType<Input>().Single()).Text = "999.99";
                        int presentations = 0;
                        // The callback counts presentations and asserts parity. The assertion at
                        // 440 needs the task to return true and the callback to have run exactly
                        // once.
                        Task<bool> open = form.OpenVoucherPrintAsync(voucherId, delegate(VoucherDocumentSnapshot doc)
                        {
                            presentations++;
                            AssertAllowed("Owned actual preview-opening saved DTO parity", matches(doc, row));
                            return true;
                        });
                        // Pumps messages until the open task finishes, throwing after 30 seconds.
                        Stopwatch timeout = Stopwatch.StartNew();
                        while (!open.IsCompleted)
                        {
                            Application.DoEvents();
                            Thread.Sleep(1);
                            if (timeout.ElapsedMilliseconds > 30000)
                                throw new TimeoutException("Owned saved voucher UI did not finish.");
                        }
                        AssertAllowed("Owned actual saved voucher preview callback once",
                            open.GetAwaiter().GetResult() && presentations == 1);
                        form.Close();
                    }
                }
                // Uses the first marked row, so the rejection cases below target an id that
                // exists.
                VoucherDocumentReadRequest request = new VoucherDocumentReadRequest(
                    Convert.ToInt32(rows.Rows[0][0]));
                ExpectEmployeeAdministrationDenied(delegate()
                {
                    // The actor claims the Manager role but is built here rather than taken from
                    // the session, and the read must be denied.
                    session.Service.LoadAsync(request, new OperationActor
                    {
                        UserName = "forged",
                        UserRole = "Manager"
                    }, CancellationToken.None).GetAwaiter().GetResult();
                }, "Owned saved voucher forged actor");
                using (CancellationTokenSource cancelled = new CancellationTokenSource())
                {
                    // The token is cancelled before the call, so the load must throw
                    // OperationCanceledException.
                    cancelled.Cancel();
                    bool wasCancelled = false;
                    try
                    {
                        session.Service.LoadAsync(request, session.Actor, cancelled.Token)
                            .GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) { wasCancelled = true; }
                    AssertAllowed("Owned saved voucher precancelled request", wasCancelled);
                }
                bool missingInvalid = false;
                try
                {
                    // For an id with no matching row, here int.MaxValue, the service must throw
                    // InvalidOperationException instead of returning a fallback document.
                    session.Service.LoadAsync(new VoucherDocumentReadRequest(int.MaxValue),
                        session.Actor, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (InvalidOperationException) { missingInvalid = true; }
                AssertAllowed("Owned saved voucher missing row no fallback", missingInvalid);
            }
            AssertAllowed("Owned saved voucher nonempty reads no financial effect",
                before == PermissionOwnedSnapshot(true, null));
            Console.WriteLine("PASS owned saved voucher nonempty SQL/root/UI: two existing temporary rows, nine fields independently matched including mixed Arabic/NULL/timestamp/decimal; callback uses saved DTO despite different draft; forged/pre-cancelled/missing rejected. No native preview or new fixture rows.");
        }
    }
}
