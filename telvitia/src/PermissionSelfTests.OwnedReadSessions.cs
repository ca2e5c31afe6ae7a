// Owned-QA read-session checks and the blocked-request counter used by the other owned-QA PermissionSelfTests pieces; built with them.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class PermissionSelfTests
    {
        private static void VerifyOwnedQaAccountingReadSession(
            string user, string password, string employeeId, string ownerToken)
        {
            foreach (string suffix in new[] { "Accounts", "Centers", "History" })
            {
                // The read delegate runs later, per token, and picks its branch from this
                // iteration's value.
                string path = suffix;
                VerifyOwnedQaBlockedRead(
                    "Accounting" + path,
                    path == "Accounts" ? "AccountsTb" : path == "Centers" ? "CostCentersTb" : "JournalEntriesTb",
                    delegate
                    {
                        // A session is created each time the factory runs. Every read returned
                        // from it uses that session's own actor.
                        AccountingReadSession session = ApplicationServices.CreateAccountingReadSession();
                        return delegate(CancellationToken token)
                        {
                            // 1753-01-01 is the earliest value a SQL Server datetime holds. With
                            // DateTime.MaxValue as the end and an empty filter, the request spans
                            // every stored entry.
                            return path == "Accounts"
                                ? BoxInventoryQaRead(session.Lookups.LoadAccountsAsync(false, session.Actor, token))
                                : path == "Centers"
                                    ? BoxInventoryQaRead(session.Lookups.LoadCostCentersAsync(session.Actor, token))
                                    : BoxInventoryQaRead(session.History.LoadAsync(new JournalHistoryReadRequest(
                                        new DateTime(1753, 1, 1), DateTime.MaxValue, ""), session.Actor, token));
                        };
                    },
                    path == "History" ? "لا تملك صلاحية قراءة سجل القيود." : "لا تملك صلاحية قراءة خيارات المحاسبة.",
                    user,
                    password,
                    employeeId,
                    ownerToken);
            }
            VerifyOwnedQaAccountingQueuedContinuation(user, password, employeeId, ownerToken);
            VerifyOwnedQaChartSession(user, password, employeeId, ownerToken);
            VerifyOwnedQaQuickJournalSession(user, password, employeeId, ownerToken);
            VerifyOwnedQaFullJournalEditor(user, password, employeeId, ownerToken);
            VerifyOwnedQaSavedJournalRead(user, password, employeeId, ownerToken);
            VerifyOwnedQaVoucherHistoryRead(user, password, employeeId, ownerToken);
            VerifyOwnedQaLegacyVoucherEditor(user, password, employeeId, ownerToken);
            VerifyOwnedQaLegacyVoucherClose(ownerToken);
            VerifyOwnedQaReceiptInitial(user, password, employeeId, ownerToken);
            VerifyOwnedQaVoucherBalance(user, password, employeeId, ownerToken);
            VerifyOwnedQaVoucherDocumentLifetime(user, password, employeeId, ownerToken);
            VerifyOwnedQaVoucherCurrencyGuard(ownerToken);

            AccountingReadSession current = ApplicationServices.CreateAccountingReadSession();
            ExpectEmployeeAdministrationDenied(delegate
            {
                // The role claims Manager, but the actor is not the one the session issued, so it
                // must be refused regardless of role.
                current.Lookups.LoadAccounts(false, new OperationActor { UserName = "forged", UserRole = "Manager" });
            }, "Accounting root forged actor");
            using (CancellationTokenSource cancelled = new CancellationTokenSource())
            {
                // The token is cancelled before the read starts. Only OperationCanceledException,
                // or a subclass such as TaskCanceledException, counts as rejection. Any other
                // exception escapes and fails the run, and a normal return leaves rejected false.
                cancelled.Cancel();
                bool rejected = false;
                try
                {
                    current.Lookups.LoadAccountsAsync(false, current.Actor, cancelled.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    rejected = true;
                }
                AssertAllowed("Accounting root pre-cancelled SQL read rejected", rejected);
            }

            Console.WriteLine("PASS live QA accounting pinned accounts/centers/history lock/relogin rejection "
                + "and fresh complete DTO parity; forged/pre-cancelled request rejection; no accounting writes.");
        }
        private static void VerifyOwnedQaMedicineSession(
            string user, string password, string employeeId, string ownerToken)
        {
            string medicine;
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand("SELECT TOP(1) MedName FROM dbo.MedicineTb1 ORDER BY MedName", connection))
            {
                connection.Open();
                // ExecuteScalar gives null on an empty table and DBNull for a NULL name, and
                // Convert.ToString turns both into an empty string. The targeted and barcode paths
                // then run with that value.
                medicine = Convert.ToString(command.ExecuteScalar());
            }
            foreach (string suffix in new[] { "Directory", "Companies", "Selected", "Barcode" })
            {
                string path = suffix;
                VerifyOwnedQaBlockedRead(
                    "Medicine" + path,
                    path == "Companies" ? "CompanyTb1" : "MedicineTb1",
                    delegate
                    {
                        MedicineSession session = ApplicationServices.CreateMedicineSession(
                            delegate { return "0099912345000"; });
                        return delegate(CancellationToken token)
                        {
                            return path == "Directory"
                                ? BoxInventoryQaRead(session.Service.GetAllAsync(session.Actor, token))
                                : path == "Companies"
                                    ? BoxInventoryQaRead(session.Service.GetCompanyNamesAsync(session.Actor, token))
                                    : path == "Selected"
                                        ? BoxInventoryQaRead(session.Service.FindByNameAsync(medicine, session.Actor, token))
                                        : BoxInventoryQaRead(session.Service.GenerateAvailableBarcodeAsync(medicine, session.Actor, token));
                        };
                    },
                    "لا تملك صلاحية الوصول إلى بيانات الأدوية.",
                    user,
                    password,
                    employeeId,
                    ownerToken);
            }

            // Compared with a second snapshot at the end to show that none of the reads or UI
            // steps wrote anything.
            string snapshotBefore = PermissionOwnedSnapshot(true, null);
            MedicineSession current = ApplicationServices.CreateMedicineSession(null);
            // sqlRows[0] is compared against the form below, so the directory must hold at least
            // one medicine or the check throws ArgumentOutOfRangeException.
            IReadOnlyList<MedicineRecord> sqlRows = current.Service.GetAllAsync(current.Actor, CancellationToken.None).GetAwaiter().GetResult();
            IReadOnlyList<string> sqlCompanies = current.Service.GetCompanyNamesAsync(current.Actor, CancellationToken.None).GetAwaiter().GetResult();
            ExpectEmployeeAdministrationDenied(delegate
            {
                // The returned task is never awaited, so the denial has to be thrown
                // synchronously, before a task exists, for ExpectEmployeeAdministrationDenied to
                // see it.
                current.Service.GetAllAsync(new OperationActor { UserName = "forged", UserRole = "Manager" }, CancellationToken.None);
            }, "Medicine root forged actor");
            using (Medicine form = new Medicine(false, false, null, delegate { return true; }, delegate { }, null))
            {
                // Reading Handle creates the window handle without showing the form, so calls that
                // marshal to the UI thread have a target.
                IntPtr ownerHandle = form.Handle;
                // Creating the form puts a WinForms synchronization context on this thread, so
                // continuations inside the reload resume here. Blocking on GetResult alone would
                // deadlock them. DoEvents keeps the queue draining, and a read still running after
                // 20 seconds throws. GetResult then rethrows any fault from the finished task.
                Action<Task> complete = delegate(Task task)
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                    while (!task.IsCompleted)
                    {
                        if (DateTime.UtcNow > deadline)
                        {
                            throw new InvalidOperationException("Owned QA medicine UI read timed out.");
                        }
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(1);
                    }
                    task.GetAwaiter().GetResult();
                };
                complete(form.ReloadDirectoryAsync(null));
                // Private members are reached by name. If one is renamed, GetField or GetMethod
                // returns null and the test fails with a NullReferenceException, not an assertion.
                DataGridView grid = (DataGridView)typeof(Medicine).GetField("MedicineGV", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                ComboBox companyBox = (ComboBox)typeof(Medicine).GetField("SelectCompany", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                AssertAllowed("Actual medicine form full SQL data parity",
                    InventoryQaDataSnapshot(grid.DataSource) == InventoryQaDataSnapshot(sqlRows));
                AssertAllowed("Actual medicine form full company option parity",
                    System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Cast<string>(companyBox.Items), sqlCompanies));
                // Row 0 of the grid is expected to be sqlRows[0]. The parity check above is what
                // ties the grid order to the SQL order.
                typeof(Medicine).GetMethod("PopulateFieldsFromRow", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { 0 });
                TextBox medicineBox = (TextBox)typeof(Medicine).GetField("MedicineTb", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                AssertAllowed("Actual medicine form selects real SQL record", medicineBox.Text == sqlRows[0].MedName);
                // Authenticating again invalidates the earlier login. Data the form kept from
                // before must no longer be handed out.
                AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                AssertAllowed("Actual SQL relogin rejects retained medicine row copy", form.SelectedMedicineText() == null);
                // After this handler runs, the editor, the grid and the company list must all be
                // empty.
                typeof(Medicine).GetMethod("button3_Click_1", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                AssertAllowed("Actual SQL relogin clears medicine editor/list/options",
                    medicineBox.Text.Length == 0 && grid.Rows.Count == 0 && companyBox.Items.Count == 0);
                complete(form.ReloadDirectoryAsync(null));
                AssertAllowed("Actual medicine form fresh SQL directory recovery",
                    InventoryQaDataSnapshot(grid.DataSource) == InventoryQaDataSnapshot(sqlRows));
                typeof(Medicine).GetMethod("PopulateFieldsFromRow", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { 0 });
                // A hand-typed draft left in the editor must not survive a relogin followed by a
                // reload.
                medicineBox.Text = "old draft";
                AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                complete(form.ReloadDirectoryAsync(null));
                AssertAllowed("Actual medicine relogin reload clears previous editor/company",
                    medicineBox.Text.Length == 0 && companyBox.Text.Length == 0
                    && InventoryQaDataSnapshot(grid.DataSource) == InventoryQaDataSnapshot(sqlRows));
            }
            AssertAllowed("Medicine session/UI tests do not change catalog/finance/inventory",
                snapshotBefore == PermissionOwnedSnapshot(true, null));
            Console.WriteLine("PASS live QA medicine pinned directory/company/targeted/barcode lock-relogin denial "
                + "and fresh parity; actual form binding/old editor/copy/reload; no medicine writes.");
        }
        private static void VerifyOwnedQaSupplierReadSession(
            string user, string password, string employeeId, string ownerToken)
        {
            VerifyOwnedQaBlockedRead("SupplierDirectory", "CompanyTb1", delegate
            {
                ManufacturerReadSession session = ApplicationServices.CreateManufacturerReadSession();
                return delegate(CancellationToken token)
                {
                    return BoxInventoryQaRead(session.Service.GetAllAsync(session.Actor, token));
                };
            }, "تغيرت صلاحية قراءة الموردين أثناء الطلب.", user, password, employeeId, ownerToken);

            // Taken before any write attempt, so a refused create, update or delete that still
            // touched data shows up in the final comparison.
            string snapshotBefore = PermissionOwnedSnapshot(true, null);
            ManufacturerReadSession current = ApplicationServices.CreateManufacturerReadSession();
            IReadOnlyList<ManufacturerRecord> sqlRows = current.Service.GetAllAsync(current.Actor, CancellationToken.None).GetAwaiter().GetResult();
            // sqlRows[0] is compared against the form below, so an empty supplier table must fail
            // here, not with an index error.
            AssertAllowed("Owned QA supplier records available", sqlRows.Count > 0);
            ExpectEmployeeAdministrationDenied(delegate
            {
                current.Service.GetAllAsync(new OperationActor { UserName = "forged", UserRole = "Manager" }, CancellationToken.None);
            }, "Supplier read root forged actor");
            ManufacturerRecord draft = new ManufacturerRecord
            {
                CompId = "readonly-check",
                CompName = "مورد ممنوع",
                CompPhone = "778000222",
                CompAddress = "عدن"
            };
            // The read-only session must refuse every write. The snapshot comparison at the end
            // confirms the draft never reached storage.
            ExpectEmployeeAdministrationDenied(delegate { current.Service.Create(draft, current.Actor); }, "Supplier read-only create denied");
            ExpectEmployeeAdministrationDenied(delegate { current.Service.Update(draft, current.Actor); }, "Supplier read-only update denied");
            ExpectEmployeeAdministrationDenied(delegate { current.Service.Delete(draft.CompId, current.Actor); }, "Supplier read-only delete denied");

            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Each variant gets its own form, which is disposed before the next pass, so state
            // from the grid variant cannot leak into the table variant.
            foreach (bool defaultTableVariant in new[] { false, true })
            using (Manufacturer form = new Manufacturer(false, false, null, defaultTableVariant, delegate { }, delegate { return true; }))
            {
                IntPtr ownerHandle = form.Handle;
                Action<Task> complete = delegate(Task task)
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                    while (!task.IsCompleted)
                    {
                        if (DateTime.UtcNow > deadline) { throw new InvalidOperationException("Owned QA supplier UI read timed out."); }
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(1);
                    }
                    task.GetAwaiter().GetResult();
                };
                complete(form.ReloadGridAsync());
                // The same list instance is read again after the relogin and the reload. The
                // asserts further down only hold if the form clears and refills this list in place
                // rather than assigning a new one.
                System.Collections.Generic.List<ManufacturerRecord> rows = (System.Collections.Generic.List<ManufacturerRecord>)typeof(Manufacturer).GetField("companyRows", flags).GetValue(form);
                AssertAllowed("Actual supplier form full SQL parity", InventoryQaDataSnapshot(rows) == InventoryQaDataSnapshot(sqlRows));
                if (defaultTableVariant)
                {
                    AntdUI.Table defaultTable = (AntdUI.Table)typeof(Manufacturer).GetField("companyTable", flags).GetValue(form);
                    // The assert below expects index 1 to show sqlRows[0], the first SQL row.
                    defaultTable.SelectedIndex = 1;
                }
                else
                {
                    // Cell (0, 0) is the first column of the first row, so this selects
                    // sqlRows[0].
                    typeof(Manufacturer).GetMethod("CompanyGV_CellContentClick", flags).Invoke(form, new object[] { null, new DataGridViewCellEventArgs(0, 0) });
                }
                TextBox name = (TextBox)typeof(Manufacturer).GetField("tb2", flags).GetValue(form);
                AssertAllowed("Actual supplier form selects SQL record", name.Text == sqlRows[0].CompName);
                AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                AssertAllowed("Actual SQL relogin rejects supplier row copy", form.SelectedCompanyText() == null);
                typeof(Manufacturer).GetMethod("button3_Click", flags).Invoke(form, new object[] { null, EventArgs.Empty });
                AssertAllowed("Actual SQL relogin clears supplier editor/list", name.Text.Length == 0 && rows.Count == 0);
                complete(form.ReloadGridAsync());
                AssertAllowed("Actual supplier form reload recovers full SQL data", InventoryQaDataSnapshot(rows) == InventoryQaDataSnapshot(sqlRows));
            }
            AssertAllowed("Supplier UI/session guards do not alter supplier/financial state", snapshotBefore == PermissionOwnedSnapshot(true, null));
            Console.WriteLine("PASS live QA supplier pinned async root, locked read/relogin, readonly policy, "
                + "both default table variants and stale editor recovery; no supplier writes.");
        }
        private static void VerifyOwnedQaCustomerReadSession(
            string user, string password, string employeeId, string ownerToken)
        {
            VerifyOwnedQaBlockedRead("CustomerDirectory", "CustomersBillsTb", delegate
            {
                SalesCustomerReadSession session = ApplicationServices.CreateSalesCustomerReadSession();
                return delegate(CancellationToken token)
                {
                    return BoxInventoryQaRead(session.Service.GetAllAsync(session.Actor, token));
                };
            }, "تغيرت صلاحية قراءة العملاء أثناء الطلب.", user, password, employeeId, ownerToken);

            // Taken before any write attempt, so a refused create or update that still touched
            // data shows up in the final comparison.
            string snapshotBefore = PermissionOwnedSnapshot(true, null);
            SalesCustomerReadSession current = ApplicationServices.CreateSalesCustomerReadSession();
            IReadOnlyList<SalesCustomer> sqlRows = current.Service.GetAllAsync(current.Actor, CancellationToken.None).GetAwaiter().GetResult();
            // The grid selection below needs at least one customer row.
            AssertAllowed("Owned QA customer fixture has records", sqlRows.Count > 0);
            ExpectEmployeeAdministrationDenied(delegate
            {
                current.Service.GetAllAsync(new OperationActor { UserName = "forged", UserRole = "Manager" }, CancellationToken.None);
            }, "Customer read root forged actor");
            ExpectEmployeeAdministrationDenied(delegate
            {
                current.Service.Create(new SalesCustomer { CustomerName = "عميل ممنوع", PhoneNumber = "778000222" }, current.Actor);
            }, "Customer read-only session cannot create");
            ExpectEmployeeAdministrationDenied(delegate
            {
                current.Service.Update(new SalesCustomer
                {
                    CustomerId = "readonly-check",
                    CustomerName = "عميل ممنوع",
                    PhoneNumber = "778000222"
                }, current.Actor);
            }, "Customer read-only session cannot update");

            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Both forms use the same constructor and differ only in the first argument. This one
            // checks that a retained selection is refused; the second checks that a previous
            // editor is not restored.
            using (CustomerSupplierManagementForm form = new CustomerSupplierManagementForm(true, false, null, null))
            {
                IntPtr ownerHandle = form.Handle;
                Func<Task> reload = delegate
                {
                    return (Task)typeof(CustomerSupplierManagementForm)
                        .GetMethod("LoadCustomers", flags)
                        .Invoke(form, new object[] { null });
                };
                Action<Task> complete = delegate(Task task)
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                    while (!task.IsCompleted)
                    {
                        if (DateTime.UtcNow > deadline)
                        {
                            throw new InvalidOperationException("Owned QA customer UI read timed out.");
                        }
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(1);
                    }
                    task.GetAwaiter().GetResult();
                };
                complete(reload());
                // Same rule as the supplier list: the count check after the relogin and the parity
                // check after the reload both read this one instance.
                List<SalesCustomer> rows = (List<SalesCustomer>)typeof(CustomerSupplierManagementForm)
                    .GetField("visibleCustomers", flags).GetValue(form);
                AssertAllowed("Actual customer form binds complete SQL data", InventoryQaDataSnapshot(rows) == InventoryQaDataSnapshot(sqlRows));
                AntdUI.Table customersTable = (AntdUI.Table)typeof(CustomerSupplierManagementForm)
                    .GetField("customers", flags).GetValue(form);
                // As with suppliers, index 1 is the selection the later checks treat as a real
                // customer.
                customersTable.SelectedIndex = 1;
                AssertAllowed("Actual customer form selected a real customer", form.SelectedCustomer != null);
                AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                // Choosing after the relogin must not close with OK, must leave SelectedCustomer
                // null and must empty the bound list.
                typeof(CustomerSupplierManagementForm).GetMethod("ChooseSelectedCustomer", flags).Invoke(form, null);
                AssertAllowed("Actual SQL relogin rejects retained customer selection",
                    form.DialogResult != DialogResult.OK && form.SelectedCustomer == null && rows.Count == 0);
                complete(reload());
                AssertAllowed("Actual customer form reload recovers full data",
                    InventoryQaDataSnapshot(rows) == InventoryQaDataSnapshot(sqlRows));
            }
            using (CustomerSupplierManagementForm editorForm = new CustomerSupplierManagementForm(false, false, null, null))
            {
                IntPtr ownerHandle = editorForm.Handle;
                Action<Task> complete = delegate(Task task)
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                    while (!task.IsCompleted)
                    {
                        if (DateTime.UtcNow > deadline)
                        {
                            throw new InvalidOperationException("Owned QA customer editor reload timed out.");
                        }
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(1);
                    }
                    task.GetAwaiter().GetResult();
                };
                complete((Task)typeof(CustomerSupplierManagementForm)
                    .GetMethod("LoadCustomers", flags).Invoke(editorForm, new object[] { null }));
                AntdUI.Table table = (AntdUI.Table)typeof(CustomerSupplierManagementForm).GetField("customers", flags)
                    .GetValue(editorForm);
                table.SelectedIndex = 1;
                TextBox name = (TextBox)typeof(CustomerSupplierManagementForm).GetField("name", flags)
                    .GetValue(editorForm);
                // The draft is typed after selecting a row. After the relogin and the list reload,
                // both the name and the editing id have to be empty.
                name.Text = "مسودة سابقة Pharma 500 mg";
                AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                complete((Task)typeof(CustomerSupplierManagementForm).GetMethod("ReloadCustomerList", flags)
                    .Invoke(editorForm, null));
                List<SalesCustomer> rows = (List<SalesCustomer>)typeof(CustomerSupplierManagementForm)
                    .GetField("visibleCustomers", flags).GetValue(editorForm);
                // Convert.ToString turns a null editingCustomerId into an empty string, so a null
                // id passes the length check the same as an empty one.
                AssertAllowed("Real SQL relogin cannot restore previous customer editor",
                    name.Text.Length == 0
                    && Convert.ToString(typeof(CustomerSupplierManagementForm).GetField("editingCustomerId", flags)
                        .GetValue(editorForm)).Length == 0
                    && InventoryQaDataSnapshot(rows) == InventoryQaDataSnapshot(sqlRows));
            }
            AssertAllowed("Customer scoped read/selection leaves stored data unchanged",
                snapshotBefore == PermissionOwnedSnapshot(true, null));
            Console.WriteLine("PASS owned QA customer root: observed SQL lock/relogin/post-read denial, "
                + "fresh full data parity, forged/write denial, actual AntdUI table binding, old selection "
                + "rejected after real reauthentication, reload recovered; no customer/financial writes "
                + "or native keys.");
        }
        /// <summary>
        /// Counts requests in the current database that wait on blockerId. With lockWaitOnly, only
        /// lock waits (LCK_M_ wait types) are counted. The count is per request, so one session can
        /// add more than one. Reading sys.dm_exec_requests needs server-state permission on the
        /// connection's login.
        /// </summary>
        private static int CountOwnedQaBlockedRequests(SqlConnection connection, int blockerId, bool lockWaitOnly)
        {
            using (SqlCommand command = connection.CreateCommand())
            {
                // Only the boolean changes the SQL text. The blocker id always travels as a
                // parameter.
                command.CommandText = "SELECT COUNT(*) FROM sys.dm_exec_requests WHERE database_id=DB_ID() "
                    + "AND blocking_session_id=@Blocker" + (lockWaitOnly ? " AND wait_type LIKE N'LCK_M_%'" : "");
                command.Parameters.Add("@Blocker", System.Data.SqlDbType.Int).Value = blockerId;
                // A two-second limit keeps a polling caller from hanging. On expiry ExecuteScalar
                // throws SqlException rather than returning a count.
                command.CommandTimeout = 2;
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
