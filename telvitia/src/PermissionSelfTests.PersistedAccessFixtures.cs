/*
 * Runs permission self-test fixtures against the real application services, forms and SQL store.
 * VerifyPersistedQuickSearchAccess reads a known medicine and hashes the financial and ownership
 * tables through PermissionOwnedSnapshot. It then probes the customer, accounting, medicine,
 * supplier and quick-search sessions, expecting either SQL rows or UnauthorizedAccessException
 * according to the current PermissionService grants. It re-hashes the tables at the end to prove
 * nothing was written. AuthenticatePermissionFixture and SavePermissionEditorFixture prepare the
 * signed-in session and the persisted overrides through the real authentication service and editor
 * form, and several methods clear or restart the shared SessionContext. Every failed expectation
 * throws InvalidOperationException from AssertAllowed or AssertDenied.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using AntdUI;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static partial class PermissionSelfTests
    {
        /// <summary>
        /// expectedAllowed is the caller's expectation for quick search only; every other scope
        /// below is checked against what PermissionService.CanOpen reports for the current session.
        /// </summary>
        private static void VerifyPersistedQuickSearchAccess(Boolean expectedAllowed)
        {
            // An unrestricted fixture read gives a known SQL medicine for masked-action proof.
            String medicine;
            // The connection comes straight from Database, so this read passes no permission check
            // and finds the fixture medicine whatever the grants are; TOP(1) with ORDER BY MedName
            // picks the alphabetically first name.
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand(
                "SELECT TOP(1) MedName FROM dbo.MedicineTb1 ORDER BY MedName", connection))
            {
                connection.Open();
                // An empty table makes ExecuteScalar return null, which Convert.ToString turns
                // into an empty string, so the assertion below fails rather than searching for
                // nothing.
                medicine = Convert.ToString(command.ExecuteScalar());
            }
            AssertAllowed("Search fixture contains medicine", !String.IsNullOrWhiteSpace(medicine));
            // Both snapshots are taken before any probe, so the closing comparisons cover every
            // call in between: true hashes the financial and inventory tables, false hashes the
            // employee, permission and audit tables.
            String before = PermissionOwnedSnapshot(true, null);
            String ownerBefore = PermissionOwnedSnapshot(false, null);

            // Root customer CRUD is granted by Sales and Add Manufacturer independently. Prove
            // that both persisted grants still enter the root service and that neither route
            // bypasses its actual SQL stored procedures.
            SalesCustomerReadSession customerSession = ApplicationServices.CreateSalesCustomerReadSession();
            // Either grant alone is enough, and IsCurrent must equal this combined result exactly,
            // so a session that is current without a grant fails too.
            Boolean customerScreenAllowed = PermissionService.CanOpen(AppPermission.Sales)
                || PermissionService.CanOpen(AppPermission.ManageManufacturers);
            AssertAllowed("Persisted customer read session follows actual screen grants",
                customerSession.IsCurrent == customerScreenAllowed);
            if (customerScreenAllowed)
            {
                // The async read is blocked on synchronously; Count > 0 requires the fixture
                // database to hold at least one customer row.
                AssertAllowed("Persisted permitted customer root returns SQL rows",
                    customerSession.Service.GetAllAsync(customerSession.Actor, CancellationToken.None)
                        .GetAwaiter().GetResult().Count > 0);
            }
            else ExpectEmployeeAdministrationDenied(
                () => customerSession.Service.GetAllAsync(customerSession.Actor, CancellationToken.None),
                "Persisted customer read denial");

            // Accounting settings and journal browsing are financial read lookups rather than
            // voucher posting. Their stored screen denial must reach neither account nor history SQL.
            AccountingReadSession accountingSession = ApplicationServices.CreateAccountingReadSession();
            // Only the denied case is asserted for accounting; when the screen is granted, nothing
            // here touches accounts or history.
            if (!PermissionService.CanOpen(AppPermission.Accounting))
            {
                ExpectEmployeeAdministrationDenied(() => accountingSession.Lookups.LoadAccounts(false, accountingSession.Actor),
                    "Persisted accounting lookup screen denial");
                ExpectEmployeeAdministrationDenied(() => accountingSession.History.Load(
                    new JournalHistoryReadRequest(DateTime.Today, DateTime.Today, String.Empty), accountingSession.Actor),
                    "Persisted accounting history denial");
                // AssertDenied fails if either flag is true, so the lookup scope and the history
                // scope must both be inactive.
                AssertDenied("Persisted accounting read scope is inactive",
                    accountingSession.IsLookupCurrent || accountingSession.IsHistoryCurrent);
            }

            // The medicine service also serves opening balance screens; Purchase rows do not
            // root that unrelated master-data read. However, a sale-permitted read can briefly
            // create its stored service, and current policy then correctly disposes it because
            // invoice medicine selection relies on the separate dynamic session channel. Managed
            // master data and audited medicine management remain hard-blocked here.
            MedicineSession medicineSession = ApplicationServices.CreateMedicineSession(null);
            // ManageMedicines or Sales opens the root read, so a user holding only Purchase falls
            // into the denial branch.
            if (PermissionService.CanOpen(AppPermission.ManageMedicines) || PermissionService.CanOpen(AppPermission.Sales))
            {
                AssertAllowed("Persisted allowed medicine root SQL read",
                    medicineSession.Service.GetAllAsync(medicineSession.Actor, CancellationToken.None)
                        .GetAwaiter().GetResult().Count > 0);
            }
            else ExpectEmployeeAdministrationDenied(() => medicineSession.Service.GetAllAsync(
                medicineSession.Actor, CancellationToken.None), "Persisted medicine root read denial; purchase alone is insufficient");
            // Company names, barcode generation and delete are checked only when ManageMedicines
            // is absent, and each call must throw UnauthorizedAccessException.
            if (!PermissionService.CanOpen(AppPermission.ManageMedicines))
            {
                ExpectEmployeeAdministrationDenied(() => medicineSession.Service.GetCompanyNamesAsync(
                    medicineSession.Actor, CancellationToken.None), "Persisted medicine company-management denial");
                // This lambda awaits the task, so an exception raised inside the async body still
                // reaches the catch in ExpectEmployeeAdministrationDenied.
                ExpectEmployeeAdministrationDenied(() => medicineSession.Service.GenerateAvailableBarcodeAsync(
                    String.Empty, medicineSession.Actor, CancellationToken.None).GetAwaiter().GetResult(),
                    "Persisted medicine barcode-management denial");
                    ExpectEmployeeAdministrationDenied(() => medicineSession.Service.DeleteAsync(
                        "must-not-write", medicineSession.Actor), "Persisted medicine mutation-management denial");
            }

            // The supplier root read is issued by the Manufacturer form itself and is an
            // administrative master-data read, not sales or purchase side effect. Verify both
            // grant choices with a fresh actor/session. Do not create UI here: grant changes
            // intentionally invalidate and close forms holding the prior action-specific policy.
            ManufacturerReadSession supplierSession = ApplicationServices.CreateManufacturerReadSession();
            // Unlike the customer session, Sales does not count here; only ManageManufacturers
            // opens the supplier root read.
            Boolean supplierScreenAllowed = PermissionService.CanOpen(AppPermission.ManageManufacturers);
            AssertAllowed("Persisted supplier root follows actual management screen permission",
                supplierSession.IsCurrent == supplierScreenAllowed);
            if (supplierScreenAllowed)
            {
                AssertAllowed("Persisted permitted supplier root returns SQL rows",
                    supplierSession.Service.GetAllAsync(
                        supplierSession.Actor, CancellationToken.None)
                        .GetAwaiter().GetResult().Count > 0);
            }
            else ExpectEmployeeAdministrationDenied(() => supplierSession.Service.GetAllAsync(
                supplierSession.Actor, CancellationToken.None), "Persisted supplier read denial; sales/purchase alone is insufficient");

            // A fresh grant read creates the actual service/session and, when permitted, commits
            // an unrestricted SQL catalog read before the form observes MedicineDataChanged. The
            // denial case proves the identical read/invalidation path is unavailable.
            MedicineQuickSearchSession session = ApplicationServices.CreateMedicineQuickSearchSession();
            // This branch follows the caller's flag rather than CanOpen, so the fixture that set
            // up the grants decides the expected outcome.
            if (expectedAllowed)
            {
                // The search uses the exact fixture name, and the Any equality check then confirms
                // that this name is among the returned rows.
                IReadOnlyList<MedicineSearchItem> persistedRows = session.Service.SearchAsync(
                    medicine, session.Actor, CancellationToken.None).GetAwaiter().GetResult();
                AssertAllowed("Persisted permitted root search returns real medicine",
                    persistedRows.Any(row => row.MedName == medicine));
            }
            else
            {
                // A denied quick-search session must report IsCurrent as false before the further
                // denial checks run.
                AssertDenied("Persisted denial invalidates root search", session.IsCurrent);
                RequireQuickSearchDenied(session, null, false);
            }

            // The real form is exercised with the same fixture medicine and the current UI
            // language.
            using (MedicineQuickSearchForm form = new MedicineQuickSearchForm(
                medicine, false, UiLanguageCatalog.IsEnglishActive))
            {
                // Messages are pumped with DoEvents while polling, because the search continuation
                // may need the UI thread; after 20 seconds the test throws instead of hanging.
                Task search = form.RunSearchAsync();
                DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                while (!search.IsCompleted)
                {
                    if (DateTime.UtcNow > deadline) throw new Exception("Actual QA quick search timed out.");
                    Application.DoEvents();
                    Thread.Sleep(1);
                }
                // GetResult rethrows any exception from the finished search, so a failure inside
                // the form's search is not silently lost.
                search.GetAwaiter().GetResult();
                // The private fields resultsGrid and selectButton are read by name; if either is
                // renamed, GetField returns null and GetValue throws NullReferenceException.
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                DataGridView grid = (DataGridView)typeof(MedicineQuickSearchForm)
                    .GetField("resultsGrid", flags).GetValue(form);
                AntdUI.Button action = (AntdUI.Button)typeof(MedicineQuickSearchForm)
                    .GetField("selectButton", flags).GetValue(form);
                // The select button must be enabled exactly when access is expected, and disabled
                // otherwise.
                AssertAllowed("Actual QA quick search button follows stored screen permissions",
                    action.Enabled == expectedAllowed);
                if (expectedAllowed)
                {
                    // Rows are read through TypeDescriptor, so any bound item type that exposes a
                    // MedName property works; a null DataSource fails the check.
                    IEnumerable rows = grid.DataSource as IEnumerable;
                    AssertAllowed("Actual QA quick search binds real medicine",
                        rows != null && rows.Cast<Object>().Any(row => Convert.ToString(
                            TypeDescriptor.GetProperties(row)["MedName"]?.GetValue(row)) == medicine));
                    // Clearing the session before invoking the private SelectResult simulates a
                    // logout, after which the form must disable the button, unbind the grid, keep
                    // no selection and not return OK.
                    SessionContext.Clear();
                    typeof(MedicineQuickSearchForm).GetMethod("SelectResult", flags).Invoke(form, null);
                    AssertAllowed("Logout clears actual QA search selection",
                        !action.Enabled && grid.DataSource == null && form.SelectedMedicine == null
                        && form.DialogResult != DialogResult.OK);
                }
                else AssertAllowed("Denied QA search exposes no rows", grid.DataSource == null && form.SelectedMedicine == null);
            }

            // The comparison is on hex hash strings, so any row change in these tables since the
            // first snapshot fails the test.
            AssertAllowed("QA search has no financial/inventory side effects", before == PermissionOwnedSnapshot(true, null));
            AssertAllowed("QA search does not alter employees/permissions/audit", ownerBefore == PermissionOwnedSnapshot(false, null));
            // This line is reached only when every assertion has passed, because each failure
            // throws.
            Console.WriteLine(
                "PASS persisted QA quick search: " + (expectedAllowed
                ? "root SQL read, actual form binding and logout selection rejection"
                : "stored screen denial blocks root read and actual form rows")
                + "; financial/inventory/permission/audit state unchanged; no native keys.");
        }

        /// <summary>
        /// Shows the real Billing form, pumps messages once, and reads its private employee
        /// selector and label by name. The selector must hold exactly one selected and disabled
        /// item equal to userName, and the label must contain employeeId; Contains allows
        /// surrounding text.
        /// </summary>
        private static void VerifyAuthenticatedCashierPosReference(String userName, String employeeId)
        {
            using (Billing form = new Billing())
            {
                form.Show();
                Application.DoEvents();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                Select select = (Select)typeof(Billing)
                    .GetField("SelectEmployee", flags).GetValue(form);
                System.Windows.Forms.Label label = (System.Windows.Forms.Label)typeof(Billing)
                    .GetField("EmployeeIdLabel", flags).GetValue(form);
                AssertAllowed("Actual POS contains only its authenticated cashier identity",
                    select.Items.Count == 1 && select.SelectedIndex == 0
                    && select.Text == userName && !select.Enabled && label.Text.Contains(employeeId));
                form.Close();
            }
        }

        /// <summary>
        /// Clears the session first so that authentication never runs under an earlier identity,
        /// then requires success with the expected employee id and role. The session starts only
        /// after that check, using the values the service returned rather than the parameters.
        /// </summary>
        private static void AuthenticatePermissionFixture(
            String user, String password, String employeeId, String role)
        {
            SessionContext.Clear();
            AuthenticationResult result = ApplicationServices.Authentication.Authenticate(
                new AuthenticationRequest { UserName = user, Password = password });
            AssertAllowed("QA credentials verified from actual SQL store",
                result.Status == AuthenticationStatus.Success
                && result.EmployeeId == employeeId && result.Role == role);
            SessionContext.Start(result.UserName, result.Role, result.EmployeeId);
        }

        /// <summary>
        /// Sets the Sales screen, Purchases screen and PostSalesInvoice overrides through the real
        /// editor and saves them. It then re-reads the stored snapshot. For example, allowPosting
        /// false with the defaults stores Screen.Sales true, Screen.Purchases false and
        /// PostSalesInvoice false.
        /// </summary>
        private static void SavePermissionEditorFixture(
            String employeeId, String userName, Boolean allowPosting,
            Boolean allowSales = true, Boolean allowPurchases = false)
        {
            using (EmployeeOperationPermissionsForm editor =
                new EmployeeOperationPermissionsForm(employeeId, userName))
            {
                editor.Show();
                Application.DoEvents();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                DataGridView grid = (DataGridView)typeof(EmployeeOperationPermissionsForm)
                    .GetField("grid", flags).GetValue(editor);
                AntdUI.Button save = (AntdUI.Button)typeof(EmployeeOperationPermissionsForm)
                    .GetField("saveButton", flags).GetValue(editor);
                Dictionary<String, Boolean> expected = new Dictionary<String, Boolean>
                {
                    { "Screen.Sales", allowSales },
                    { "Screen.Purchases", allowPurchases },
                    { "PostSalesInvoice", allowPosting }
                };
                foreach (DataGridViewRow row in grid.Rows)
                {
                    Boolean allow;
                    // Rows whose Tag is not one of the three operation names are left unchanged;
                    // each matched row gets the allow or the deny override text.
                    if (row.Tag is String operation && expected.TryGetValue(operation, out allow))
                        row.Cells["Override"].Value = allow ? "سماح" : "منع";
                }
                AssertAllowed("Permission editor has changes ready to save",
                    editor.HasPendingChanges && save.Enabled);
                // Only one DoEvents pump follows the click, so the next check requires the save to
                // have finished within that pump.
                save.PerformClick();
                Application.DoEvents();
                AssertAllowed("Permission editor confirms saved state without a blocking success dialog",
                    !editor.HasPendingChanges && !save.Enabled
                    && Convert.ToBoolean(typeof(EmployeeOperationPermissionsForm)
                        .GetField("statusSuccess", flags).GetValue(editor)));
                EmployeePermissionSnapshot stored = ApplicationServices.EmployeePermissions
                    .GetByEmployeeId(employeeId);
                // Count == 3 means the employee may have no stored overrides besides the three set
                // here.
                AssertAllowed("Fresh SQL permission read matches complete UI selection",
                    stored.Overrides.Count == 3 && expected.All(pair =>
                        stored.Overrides.ContainsKey(pair.Key)
                        && stored.Overrides[pair.Key] == pair.Value));
                editor.Close();
            }
        }

        /// <summary>
        /// Hashes whole tables so that two calls can be compared for changes. Each entry is
        /// "table:order columns". Every table is serialized as ordered XML, prefixed with its name,
        /// concatenated, hashed with SHA-256 and returned as hyphen-separated hex. Stable ordering
        /// makes equal content give an equal hash.
        /// </summary>
        private static String PermissionOwnedSnapshot(Boolean financialOnly,
            Int32[] excludedJournalIds = null)
        {
            String[] selected = financialOnly
                ? new[]
                {
                    "AccountingVouchersTb:VoucherId",
                    "CurrencySettingsTb:CurrencyId",
                    "JournalEntriesTb:JournalEntryId",
                    "JournalEntryLinesTb:JournalEntryLineId",
                    "CashBoxJournalLinksTb:JournalEntryLineId",
                    "MedicineTb1:MedName", "InventoryLotsTb:LotId", "InventoryMovementsTb:MovementId",
                    "CustomersBillsTb:CustomerId", "CompanyTb1:CompId", "AccountsTb:AccountCode",
                    "CostCentersTb:CostCenterId"
                }
                : new[]
                {
                    "EmployeeTb1:EmpId", "EmployeeOperationPermissionsTb:EmpId,OperationName",
                    "AuditLogTb:AuditId"
                };
            StringBuilder source = new StringBuilder();
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                foreach (String item in selected)
                {
                    // The part after the colon goes into ORDER BY unchanged, so
                    // "EmpId,OperationName" orders by two columns.
                    String[] parts = item.Split(':');
                    String predicate = String.Empty;
                    // Only the two journal tables are filtered; CashBoxJournalLinksTb and all
                    // other tables are hashed in full even when ids are excluded.
                    if (excludedJournalIds != null && excludedJournalIds.Length > 0)
                    {
                        Boolean journalOwned = parts[0] == "JournalEntriesTb" || parts[0] == "JournalEntryLinesTb";
                        // The ids must be positive, and for {5, 7} the predicate becomes " WHERE
                        // JournalEntryId NOT IN (5,7)".
                        if (journalOwned && excludedJournalIds.Any(id => id <= 0)) throw new ArgumentException(
                            "Only positive accepted journal ids can be excluded.");
                        if (journalOwned)
                            predicate = " WHERE JournalEntryId NOT IN ("
                                + String.Join(",", excludedJournalIds) + ")";
                    }
                    // For an empty table the subquery yields NULL, which Convert.ToString turns
                    // into an empty string, so such a table contributes only its name to the hash
                    // source.
                    String sql = "SELECT CONVERT(nvarchar(max),(SELECT * FROM dbo.[" + parts[0] + "]" + predicate
                        + " ORDER BY " + parts[1] + " FOR XML RAW('r'),ROOT('rows'),TYPE));";
                    using (SqlCommand command = new SqlCommand(sql, connection))
                        source.Append(parts[0]).Append(Convert.ToString(command.ExecuteScalar()));
                }
            }
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(source.ToString())));
        }
        /// <summary>
        /// Checks the employee administration services against three session states that do not
        /// match the actor: no session, the same user as Cashier, and a different manager. Every
        /// writer must be denied in each state. After a matching login it requires Create and
        /// Replace to get past authorization and fail validation instead.
        /// </summary>
        private static void VerifyEmployeeAdministrationAuthorization()
        {
            Action<OperationActor> assertCachedWritersDenied = actor =>
            {
                ExpectEmployeeAdministrationDenied(
                    () => ApplicationServices.Employees.GetAll(actor),
                    "Employee administrative read identity");
                ExpectEmployeeAdministrationDenied(
                    () => ApplicationServices.Employees.Create(null, actor),
                    "Employee create identity");
                ExpectEmployeeAdministrationDenied(
                    () => ApplicationServices.Employees.Update(null, actor),
                    "Employee update identity");
                ExpectEmployeeAdministrationDenied(
                    () => ApplicationServices.Employees.Delete("QA-NO-SQL", actor),
                    "Employee delete identity");
                ExpectEmployeeAdministrationDenied(
                    () => ApplicationServices.EmployeePermissions.Replace("QA-NO-SQL", null, actor),
                    "Permission replace identity");
            };
            try
            {
                OperationActor manager = new OperationActor { UserName = "permission-admin-test", UserRole = "Manager" };

                // Service instances are cached per thread. Prove the session revision, not
                // merely process retention, revokes them on every forged signed-in state.
                SessionContext.Clear();
                assertCachedWritersDenied(manager);
                // Same user name but a Cashier role, so a matching user name alone must not
                // restore manager rights.
                SessionContext.Start(manager.UserName, "Cashier", null);
                assertCachedWritersDenied(manager);
                // Manager role but a different user name, so a matching role alone must not be
                // enough either.
                SessionContext.Start("different-manager", "Manager", null);
                assertCachedWritersDenied(manager);

                // After a genuine relogin, use strict null/blank validation to prove writers
                // pass authorization; the denial helper itself never accepts a cached actor
                // and therefore cannot reach Stored_*Sp.
                SessionContext.Start(manager.UserName, manager.UserRole, null);
                // Only the expected validation exceptions are caught here; an
                // UnauthorizedAccessException propagates and fails the whole check.
                Boolean reachesPolicy = false, reachesEmployeeValidation = false;
                try { ApplicationServices.Employees.Create(null, manager); }
                catch (ArgumentNullException) { reachesPolicy = true; }
                try { ApplicationServices.EmployeePermissions.Replace(String.Empty, null, manager); }
                catch (InvalidOperationException) { reachesEmployeeValidation = true; }
                AssertAllowed("Authenticated manager reaches validation before SQL",
                    reachesPolicy && reachesEmployeeValidation);
            }
            finally
            {
                // Later invoice/QA probes call ApplicationServices.Authentication.Authenticate
                // directly; they must not inherit this temporary manager authority.
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Any exception type other than UnauthorizedAccessException propagates unchanged. Only
        /// exceptions thrown while operation runs count; when operation returns a Task, that task
        /// is discarded unobserved.
        /// </summary>
        private static void ExpectEmployeeAdministrationDenied(Action operation, String scenario)
        {
            Boolean denied = false;
            try
            {
                operation();
            }
            catch (UnauthorizedAccessException)
            {
                denied = true;
            }
            AssertAllowed(scenario, denied);
        }

        private static void AssertAllowed(String scenario, Boolean value)
        {
            // Failures throw InvalidOperationException with the scenario text, so the first failed
            // check stops the calling test.
            if (!value) throw new InvalidOperationException("Permission policy should allow: " + scenario);
        }

        private static void AssertDenied(String scenario, Boolean value)
        {
            // The inverse of AssertAllowed: a true value fails.
            if (value) throw new InvalidOperationException("Permission policy should deny: " + scenario);
        }

        // A thread-owned sentinel SynchronizationContext proves settings save/reload
        // continuations use SynchronizationContext.Current rather than a form-field capture.
        private sealed class OwnedQaQueuedContext : SynchronizationContext
        {
            /// <summary>
            /// Holds callbacks in post order; a ConcurrentQueue lets Post be called from any
            /// thread.
            /// </summary>
            private readonly ConcurrentQueue<Tuple<SendOrPostCallback, Object>> queue =
                new ConcurrentQueue<Tuple<SendOrPostCallback, Object>>();
            /// <summary>
            /// Set on the first post and never reset here, so it shows that at least one callback
            /// has been queued.
            /// </summary>
            internal readonly ManualResetEventSlim Posted = new ManualResetEventSlim();
            /// <summary>
            /// Post only queues the callback, and nothing runs until Drain, so the test decides
            /// where and when the continuations run. Send is not overridden and keeps the base
            /// behaviour.
            /// </summary>
            public override void Post(SendOrPostCallback action, Object state)
            {
                queue.Enqueue(Tuple.Create(action, state));
                Posted.Set();
            }
            /// <summary>
            /// Runs the queued callbacks on the calling thread until the queue is empty, including
            /// any that are posted while draining.
            /// </summary>
            internal void Drain()
            {
                Tuple<SendOrPostCallback, Object> item;
                while (queue.TryDequeue(out item)) item.Item1(item.Item2);
            }
        }
    }
}
