/*
 * Drives real supplier create, update and delete through the Manufacturer form on an owned,
 * restored QA database. Run hosts the work in the message loop of a hidden off-screen form, so
 * async UI continuations can complete, and rethrows any failure after the loop ends.
 * RunWithMessageLoop verifies the database and backup and then makes two passes, Arabic and
 * English. Each pass checks that a cached writer is denied after a session restart, clicks the
 * real buttons to create, update and delete, answers the delete prompt first with no and then with
 * yes, and checks that an unsigned write is denied. Results are compared across the form, the SQL
 * rows and the audit counts.
 */
using System;
using System.Data; using System.Data.SqlClient; using System.Drawing;
using System.Reflection; using System.Windows.Forms; using PharmacyManagement.Application;
namespace telvitia
{
    // Real modal supplier CRUD against complete QA data only. Both toggle states cover the
    // cached service capture, DataGridView selection and confirmation prompt lifecycle.
    internal static class QaManufacturerCrudSelfTests
    {
        /// <summary>
        /// Used to reach private fields and the protected OnClick method by reflection.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        // Shared by the supplier and standalone invoice-customer QA scenarios. The host is an
        // automation owner for an actual form's modal dialog; it never covers signed-in UI.
        private sealed class AutomationMessageLoopHost : Form
        {
            /// <summary>
            /// The host sits off-screen, fully transparent and out of the taskbar, and together
            /// with ShowWithoutActivation it never takes focus from the signed-in UI.
            /// </summary>
            internal AutomationMessageLoopHost()
            {
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-20000, -20000);
                Opacity = 0;
            }
            protected override Boolean ShowWithoutActivation { get { return true; } }
        }
        /// <summary>
        /// BeginInvoke inside Shown defers the test until the loop is running. The finally that
        /// closes the host ends Application.Run even on failure, and the captured exception is
        /// rethrown afterwards with its original stack trace.
        /// </summary>
        internal static void Run(String backupPath, String ownerToken)
        {
            Exception failure = null;
            using (AutomationMessageLoopHost host = new AutomationMessageLoopHost())
            {
                host.Shown += (_, __) => host.BeginInvoke((Action)(() =>
                {
                    try { RunWithMessageLoop(backupPath, ownerToken); }
                    catch (Exception exception) { failure = exception; }
                    finally { host.Close(); }
                }));
                Application.Run(host);
            }
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private static void RunWithMessageLoop(String backupPath, String ownerToken)
        {
            // Reuse the SAME restored/ownership gates already required by QA-only Add Tax. A CRUD
            // row must be recognisably owned by this backup, never the user's active database.
            String restored = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                Require(connection.Database == restored, "Manufacturer QA database is not the owned restore.");
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
            }
            try
            {
                // The second iteration opens and closes the ordinary Arabic editor before a new
                // English form captures SessionContext. This proves logout/login revokes old cached
                // capabilities instead of relying only on common-settings reloads.
                foreach (Boolean english in new[] { false, true })
                {
                    // Substring(0, 12) requires ownerToken to have at least 12 characters. For a
                    // token starting "abcdef123456", the Arabic pass uses id "QAS-abcdef123456A"
                    // and the English pass ends in "E".
                    String id = "QAS-" + ownerToken.Substring(0, 12) + (english ? "E" : "A");
                    String user = "supplier-ui-qa-" + ownerToken.Substring(0, 12) + (english ? "E" : "A");
                    // Services are cached per thread. Keep one actual service across this same
                    // login being replaced by another; the snapshot's SessionActorGuard must reject
                    // creation, update and deletion before their stored procedures are opened.
                    SessionContext.Start(user, "Manager", null);
                    IManufacturerService cachedService = ApplicationServices.Manufacturers;
                    OperationActor cachedActor = new OperationActor { UserName = user, UserRole = "Manager" };
                    // Each of the three writes must throw UnauthorizedAccessException; any other
                    // exception propagates and fails the run.
                    SessionContext.Start(user, "Manager", null); // same-user NULL id, new revision
                    foreach (Action write in new Action[]
                    {
                        () => cachedService.Create(null, cachedActor),
                        () => cachedService.Update(null, cachedActor),
                        () => cachedService.Delete(" ", cachedActor)
                    })
                    {
                        Boolean denied = false;
                        try { write(); }
                        catch (UnauthorizedAccessException) { denied = true; }
                        Require(denied, "Cached supplier write survived same-user session revision before SQL.");
                    }

                    Boolean deleteDecision = false;
                    Int32 prompts = 0;
                    // The last argument is the injected delete confirmation: it counts calls and
                    // reads deleteDecision when it is called, so flipping that flag later changes
                    // the answer.
                    using (Manufacturer form = new Manufacturer(
                        false, english, null, true, null, () => { prompts++; return deleteDecision; }))
                    {
                        form.ClientSize = new Size(1024, 768);
                        // Reading Handle forces the window handle to be created without showing
                        // the form.
                        _ = form.Handle;
                        Finish(form.ReloadGridAsync());
                        // Restarting the session between the two reloads requires the same open
                        // form to pick up the new login and still load successfully.
                        SessionContext.Start(user, "Manager", null);
                        Finish(form.ReloadGridAsync());
                        AntdUI.Table grid = Find<AntdUI.Table>(form, "manufacturerTable");
                        Require(ReferenceEquals(form.ActiveCompanyGrid, grid), "QA exercised the legacy grid instead of AntdUI.");
                        // The values mix Arabic, Latin, digits, plus signs and spaces, so
                        // AssertStored checks that the raw text round-trips unchanged.
                        Set(form, "tb1", id); Set(form, "tb2", "مُستَلزمات Pharma 500 mg");
                        Set(form, "tb3", "+967 077 012 345"); Set(form, "tb4", "عدن Main 12");
                        Click(form, "button4");
                        WaitForSave(form);
                        Select(form, grid, id);
                        Require(Find<TextBox>(form, "tb2").Text == "مُستَلزمات Pharma 500 mg" &&
                            Find<AntdUI.Input>(form, "tb3").Text == "+967 077 012 345", "QA create/select changed raw supplier fields.");
                        AssertStored(id, "مُستَلزمات Pharma 500 mg", "+967 077 012 345", "عدن Main 12");
                        Set(form, "tb2", "الشفاء Pharma 250 mg"); Set(form, "tb3", "+967 077 000 007"); Set(form, "tb4", "صنعاء Street 7");
                        Click(form, "button3");
                        WaitForSave(form); Select(form, grid, id);
                        AssertStored(id, "الشفاء Pharma 250 mg", "+967 077 000 007", "صنعاء Street 7");
                        Require(Find<TextBox>(form, "tb2").Text == "الشفاء Pharma 250 mg", "Updated supplier selection is stale.");
                        Click(form, "button1"); WaitForSave(form);
                        // After the declined delete, the row must still exist, and the audit count
                        // stays at 2, covering the create and the update.
                        Require(prompts == 1 && Count(id) == 1 && AuditCount(user) == 2,
                            "Declined delete changed supplier or audit.");
                        deleteDecision = true;
                        Click(form, "button1"); WaitForSave(form);
                        // The accepted delete must remove the row and add exactly one audit entry,
                        // bringing the count to 3.
                        Require(prompts == 2 && Count(id) == 0 && AuditCount(user) == 3,
                            "Accepted delete or transactional audit incorrect.");
                        Require(((DataTable)grid.DataSource).Select("CompId = '" + id + "'").Length == 0 &&
                            Find<AntdUI.Input>(form, "tb1").Text.Length == 0, "Committed delete left stale selection or editor data.");
                        // With no session at all, a direct service create using a forged manager
                        // actor must be denied before any row or audit entry is written.
                        SessionContext.Clear();
                        Boolean denied = false;
                        try
                        {
                            ApplicationServices.Manufacturers.Create(new ManufacturerRecord
                            {
                                CompId = id, CompName = "forged", CompPhone = "000", CompAddress = "none"
                            }, new OperationActor { UserName = user, UserRole = "Manager" });
                        }
                        catch (UnauthorizedAccessException) { denied = true; }
                        Require(denied && Count(id) == 0 && AuditCount(user) == 3, "Unsigned supplier write reached storage.");
                        Console.WriteLine("PASS " + (english ? "English" : "Arabic") + " AntdUI form cached same-user writer denial, fresh writer after same-form relogin/reload, create/update/declined-delete/accepted-delete, raw fields, fresh selection, committed audit and unsigned denial on owned QA; confirmation decision injected.");
                    }
                }
            }
            finally
            {
                SessionContext.Clear();
            }
        }
        /// <summary>
        /// Searches all nested controls and requires exactly one match of type T; zero, duplicate
        /// or wrongly typed matches throw.
        /// </summary>
        private static T Find<T>(Control root, String name) where T : Control
        {
            Control[] found = root.Controls.Find(name, true);
            if (found.Length != 1 || !(found[0] is T)) throw new Exception("Missing QA control: " + name);
            return (T)found[0];
        }
        private static void Set(Form form, String name, String text) { Find<Control>(form, name).Text = text; }
        /// <summary>
        /// Requires the button to be enabled and the WinForms synchronization context to be
        /// current, which holds inside Application.Run, then calls the protected OnClick handler by
        /// reflection.
        /// </summary>
        private static void Click(Form form, String name)
        {
            AntdUI.Button button = Find<AntdUI.Button>(form, name);
            Require(button.Enabled, "QA action is unexpectedly disabled: " + name);
            Require(System.Threading.SynchronizationContext.Current is WindowsFormsSynchronizationContext,
                "QA supplier action lacks UI synchronization context.");
            // The QA self-test is the attended operator action required by the barrier. Invoke
            // the real control click handler directly; this removes only SendInput's host focus
            // dependency from non-QA verification and never starts native keyboard automation.
            Console.WriteLine("BEGIN supplier UI event: " + name);
            typeof(AntdUI.Button).GetMethod("OnClick", Private).Invoke(button, new Object[] { EventArgs.Empty });
        }
        /// <summary>
        /// Polls the form's private saving flag while pumping messages, and fails after 30 seconds.
        /// </summary>
        private static void WaitForSave(Manufacturer form)
        {
            FieldInfo field = typeof(Manufacturer).GetField("saving", Private);
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while ((Boolean)field.GetValue(form))
            {
                Require(DateTime.UtcNow < deadline, "QA supplier save timed out.");
                Application.DoEvents(); System.Threading.Thread.Sleep(1);
            }
        }
        /// <summary>
        /// Pumps messages until the reload task completes, then requires it to report true.
        /// </summary>
        private static void Finish(System.Threading.Tasks.Task<Boolean> task)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!task.IsCompleted)
            {
                Require(DateTime.UtcNow < deadline, "QA supplier read timed out.");
                Application.DoEvents(); System.Threading.Thread.Sleep(1);
            }
            Require(task.GetAwaiter().GetResult(), "QA supplier read returned a failure state.");
        }
        /// <summary>
        /// Finds the last row whose CompId equals id, so for table row 0 SelectedIndex becomes 1.
        /// The selection handler must then load that id into tb1.
        /// </summary>
        private static void Select(Manufacturer form, AntdUI.Table grid, String id)
        {
            DataTable table = (DataTable)grid.DataSource;
            Int32 row = -1;
            for (Int32 i = 0; i < table.Rows.Count; i++)
                if ((String)table.Rows[i]["CompId"] == id) row = i;
            Require(row >= 0, "Saved supplier is absent from refreshed AntdUI table.");
            grid.SelectedIndex = row + 1; // AntdUI row indexes start after the header.
            Require(Find<AntdUI.Input>(form, "tb1").Text == id, "AntdUI selection event did not load correct identity.");
        }
        /// <summary>
        /// Requires exactly one stored row whose three fields equal the given strings exactly.
        /// </summary>
        private static void AssertStored(String id, String name, String phone, String address)
        {
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand("SELECT CompName,CompPhone,CompAddress FROM dbo.CompanyTb1 WHERE CompId=@Id;", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = id;
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                    Require(reader.Read() && Convert.ToString(reader[0]) == name && Convert.ToString(reader[1]) == phone &&
                        Convert.ToString(reader[2]) == address && !reader.Read(), "Persisted supplier differs from submitted Arabic/raw fields.");
            }
        }
        private static Int32 Count(String id)
        {
            return Scalar("SELECT COUNT(*) FROM dbo.CompanyTb1 WHERE CompId=@Id;", id);
        }
        private static Int32 AuditCount(String user)
        {
            // Counts only this user's Manufacturer audit entries for the create, update and delete
            // actions.
            return Scalar("SELECT COUNT(*) FROM dbo.AuditLogTb WHERE UserName=@Id AND EntityName=N'Manufacturer' AND ActionName IN (N'ManufacturerCreated',N'ManufacturerUpdated',N'ManufacturerDeleted');", user);
        }
        private static Int32 Scalar(String sql, String value)
        {
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 200).Value = value;
                connection.Open(); return Convert.ToInt32(command.ExecuteScalar());
            }
        }
        private static void Require(Boolean condition, String message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
