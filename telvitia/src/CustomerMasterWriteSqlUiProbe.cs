/*
 * Drives the real customer management form against a disposable SQL Server database to check
 * customer-write recovery end to end. Run refuses any database that is not the forced,
 * owner-marked sandbox, then saves a customer before the request table exists and expects nothing
 * written, applies the migration script, forces a committed write to end in the Unknown phase,
 * reopens the form on the same pending directory and resolves it, and finally walks a cashier
 * through stored grant, revoke and regrant. Private form state is read and driven by reflection,
 * and each asynchronous form call is awaited by pumping the WinForms message loop.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Collections.Generic;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static class CustomerMasterWriteSqlUiProbe
    {
        private static int checks;
        /// <summary>
        /// Lookups include non-public members so private fields and methods of the form and session
        /// can be reached.
        /// </summary>
        private static BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static object Field(object form, string name){ return form.GetType().GetField(name, flags).GetValue(form); }
        private static object Call(object form, string name, params object[] args)
        {
            // Unwraps TargetInvocationException so callers and Pump see the exception the form
            // method itself threw.
            try { return form.GetType().GetMethod(name, flags).Invoke(form, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }
        private static void Check(bool v,string m){ if(!v) throw new Exception(m); checks++; }
        /// <summary>
        /// Processing queued window messages lets continuations posted back to the UI thread run
        /// while this thread waits; the short sleep keeps the loop from spinning.
        /// </summary>
        private static void Tick(){ System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(2); }
        private static void Pump(Task task)
        {
            // Waits at most 20 seconds for the task, then GetResult rethrows any exception the
            // task ended with.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while(!task.IsCompleted && DateTime.UtcNow < deadline) Tick();
            Check(task.IsCompleted, "native UI timeout"); task.GetAwaiter().GetResult();
        }
        private static object Scalar(SqlConnection c,string sql,params object[] values)
        {
            using (var q=new SqlCommand(sql,c))
            { for(int i=0;i<values.Length;i++) q.Parameters.AddWithValue("@p"+i,values[i]); return q.ExecuteScalar(); }
        }
        private static void Execute(SqlConnection c,string sql)
        {
            using(var q=new SqlCommand(sql,c)){ q.CommandTimeout=30; q.ExecuteNonQuery(); }
        }
        // State compares XML representations, not raw byte blobs.
        private static string Snapshot(SqlConnection c)
        {
            // FOR XML yields NULL for an empty table, so ISNULL turns each half into an empty
            // string; rows are ordered by key so equal table contents give equal text.
            return Convert.ToString(Scalar(c,"SELECT ISNULL(CONVERT(nvarchar(max),(SELECT * FROM dbo.CustomersBillsTb ORDER BY CustomerId FOR XML RAW,ROOT('customers'),BINARY BASE64)),N'')+ISNULL(CONVERT(nvarchar(max),(SELECT * FROM dbo.AuditLogTb ORDER BY AuditId FOR XML RAW,ROOT('audit'),BINARY BASE64)),N'');"));
        }
        private static CustomerSupplierManagementForm Open(string directory, bool delayed)
        {
            var form = new CustomerSupplierManagementForm(false,false);
            form.CustomerPendingDirectoryOverride = directory;
            if(delayed)
            {
                // Keeps the real session's actor, source identity, permission delegates and
                // currency check, swapping only the repository for one built through its
                // non-public constructor with a new connection per call.
                form.CustomerMasterWriteSessionFactory = () =>
                {
                    var actual = ApplicationServices.CreateCustomerMasterWriteSession();
                    var service = (CustomerMasterWriteService)Field(actual, "service");
                    var canSubmit = (Func<OperationActor, bool>)Field(service, "canSubmit");
                    var canResolve = (Func<OperationActor, bool>)Field(service, "canResolve");
                    var repositoryConstructor = typeof(SqlCustomerMasterWriteRepository).GetConstructor(
                        flags, null, new[]{ typeof(Func<SqlConnection>), typeof(bool), typeof(int) }, null);
                    var repository = (ICustomerMasterWriteRepository)repositoryConstructor.Invoke(new object[]{
                        new Func<SqlConnection>(() => new SqlConnection(Database.ConnectionString)), true, 1 });
                    return new CustomerMasterWriteSession(
                        new CustomerMasterWriteService(repository, canSubmit, canResolve),
                        actual.Actor, actual.SourceIdentity, () => actual.IsCurrent);
                };
            }
            // Showing the form far off screen, fully transparent and outside the taskbar creates
            // its window and runs its load logic without anything visible.
            form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-28000, -28000);
            form.Opacity = 0; form.ShowInTaskbar=false; form.Show();
            // Waits up to 20 seconds for the initial customer load to finish before handing the
            // form to the test.
            var load = DateTime.UtcNow.AddSeconds(20); while((bool)Field(form,"loadingCustomers") && DateTime.UtcNow < load) Tick();
            Check(!(bool)Field(form,"loadingCustomers"), "native customer list loading");
            return form;
        }
        private static void Draft(CustomerSupplierManagementForm form, string suffix)
        {
            // Clears the editor first so no field from an earlier draft carries into the new save.
            Call(form,"ClearEditor");
            ((TextBox)Field(form,"name")).Text = "عميل SQL عربي & " + suffix;
            ((AntdUI.Input)Field(form,"phone")).Text = "001" + suffix;
            ((TextBox)Field(form,"address")).Text = "عنوان 500 mg";
        }
        internal static string Run(string server,string database,string owner)
        {
            // Proceeds only when the database name matches the generated sandbox pattern, the
            // owner is 32 lowercase hex digits, the build profile is forced and the active
            // connection points at that same database.
            if(!Regex.IsMatch(database,@"\APharmacyConcurrency_[0-9]{14}_[0-9a-f]{8}_sandbox\z")
                || !Regex.IsMatch(owner,@"\A[0-9a-f]{32}\z")
                || !RuntimeSettingsStore.IsBuildConnectionProfileForced
                || Database.GetConnectionProfile().DatabaseName!=database)
                throw new Exception("Forced generated owned database required.");
            var directory=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"owned-customer-sql-ui-"+Guid.NewGuid().ToString("N"));
            // The owner file marks the pending directory as this run's; the finally block deletes
            // files only if it still holds the same owner.
            Directory.CreateDirectory(directory); File.WriteAllText(Path.Combine(directory,"owner"),owner);
            try
            {
                using (var c=new SqlConnection(Database.ConnectionString))
                {
                    c.Open();
                    // The database must carry a QaTest.Owner extended property equal to owner and
                    // must not yet have the request table, so the migration is known to be
                    // unapplied.
                    Check(Convert.ToString(Scalar(c,"SELECT CONVERT(nvarchar(64),value) FROM sys.extended_properties WHERE class=0 AND name=N'QaTest.Owner'"))==owner,"owned marker");
                    Check(Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM sys.tables WHERE name=N'CustomerMasterRequestsTb'"))==0,"fresh migration");
                    SessionContext.Start("qa-native-customer","Manager","owned-ui");
                    string initial = Snapshot(c);
                    // Schema-missing default: must fail closed, with no persistence
                    // and no persisted recovery state. Only after the owned migration
                    // is applied is the same directory reopened.
                    using(var form=Open(directory,false))
                    {
                        Draft(form,"missing-"+owner.Substring(0,8));
                        Pump((Task)Call(form,"SaveCustomer"));
                        // The message carries phase, blocked flag and status text so a failure
                        // shows why an attempt was kept.
                        Check(Field(form,"customerWriteAttempt")==null,"known missing schema rejected: phase="+((CustomerMasterWriteAttempt)Field(form,"customerWriteAttempt"))?.Phase.ToString()+"; blocked="+Field(form,"customerRecoveryBlocked")?.ToString()+"; status="+((Control)Field(form,"status")).Text);
                    }
                    Check(Snapshot(c)==initial,"missing schema wrote nothing");
                    // Applies the migration script shipped beside the executable; the two counts
                    // taken next are the baseline for the duplicate checks.
                    Execute(c,File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"customer_master_request_identity.candidate.sql")));
                    int customer=Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM dbo.CustomersBillsTb"));
                    int audit=Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM dbo.AuditLogTb"));
                    Guid id; string saved;
                    using(var form=Open(directory,true))
                    {
                        Draft(form,owner.Substring(0,10));
                        Pump((Task)Call(form,"SaveCustomer"));
                        // The write is committed in SQL, Outcome=1 in the request table, while the
                        // form holds the attempt in the Unknown phase with exactly one pending
                        // file on disk before it closes.
                        CustomerMasterWriteAttempt unknown=(CustomerMasterWriteAttempt)Field(form,"customerWriteAttempt");
                        Check(unknown!=null && unknown.Phase==CustomerMasterWritePhase.Unknown,"actual timeout retained unknown");
                        id=unknown.Request.RequestId;
                        Check(Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM dbo.CustomerMasterRequestsTb WHERE RequestId=@p0 AND Outcome=1",id))==1,"real committed ledger");
                        // The customer id recorded for the request is kept to check which customer
                        // the form selects after resolution.
                        saved=Convert.ToString(Scalar(c,"SELECT CustomerId FROM dbo.CustomerMasterRequestsTb WHERE RequestId=@p0",id));
                        Check(Directory.GetFiles(directory,"*.pending").Length==1,"encrypted pending before close");
                    }
                    // A normal form reopened on the same directory must restore the attempt with
                    // the same request id; resolving it clears the attempt and its file and leaves
                    // exactly one new customer and one new audit row.
                    using(var form=Open(directory,false))
                    {
                        var same=(CustomerMasterWriteAttempt)Field(form,"customerWriteAttempt");
                        Check(same!=null && same.Request.RequestId==id,"native reopen same id");
                        Pump((Task)Call(form,"ResolveCustomerWrite",false));
                        Check(Field(form,"customerWriteAttempt")==null,"native receipt accepted");
                        Check(Directory.GetFiles(directory,"*.pending").Length==0,"receipt clears encrypted record");
                        Check(Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM dbo.CustomersBillsTb"))==customer+1,"one customer only");
                        Check(Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM dbo.AuditLogTb"))==audit+1,"one audit only");
                        Check((string)Field(form,"editingCustomerId")==saved,"actual saved id selected");
                    }
                    // Create manager and cashier employees, authenticate them, then
                    // exercise stored grant, revoke and regrant on the cashier.
                    string suffix=owner.Substring(0,10);
                    var managerId="m-"+suffix;
                    var managerName="manager-"+suffix;
                    var cashierId="c-"+suffix;
                    var cashierName="cashier-"+suffix;
                    var password="QA-"+Guid.NewGuid().ToString("N");
                    // Both employees are created as the Manager session started earlier, then each
                    // authenticates against SQL with the shared random password.
                    var adminActor=new OperationActor{ UserName=SessionContext.CurrentUser, UserRole=SessionContext.CurrentRole };
                    ApplicationServices.Employees.Create(new EmployeeInput{ EmployeeId=managerId,UserName=managerName,Age=30,Salary=0,Phone="000",Role="Manager",NewPassword=password },adminActor);
                    ApplicationServices.Employees.Create(new EmployeeInput{ EmployeeId=cashierId,UserName=cashierName,Age=25,Salary=0,Phone="001",Role="Cashier",NewPassword=password },adminActor);
                    var manager=ApplicationServices.Authentication.Authenticate(new AuthenticationRequest{UserName=managerName,Password=password});
                    Check(manager.Status==AuthenticationStatus.Success && manager.EmployeeId==managerId && manager.Role=="Manager","manager authenticated SQL");
                    SessionContext.Start(manager.UserName,manager.Role,manager.EmployeeId);
                    var managerActor=new OperationActor{ UserName=manager.UserName, UserRole=manager.Role };
                    var writeGrant=new Dictionary<string,bool>{{"Screen.Sales",true},{"Screen.ManageManufacturers",true},{"ManageSalesCustomers",true}};
                    // The cashier gets both screen permissions and the customer-management
                    // operation before signing in, so the root session created under the cashier
                    // starts current.
                    ApplicationServices.EmployeePermissions.Replace(cashierId,writeGrant,managerActor);
                    var cashier=ApplicationServices.Authentication.Authenticate(new AuthenticationRequest{UserName=cashierName,Password=password});
                    Check(cashier.Status==AuthenticationStatus.Success && cashier.EmployeeId==cashierId && cashier.Role=="Cashier","cashier authenticated SQL");
                    SessionContext.Start(cashier.UserName,cashier.Role,cashier.EmployeeId);
                    var root=ApplicationServices.CreateCustomerMasterWriteSession();
                    Check(root.IsCurrent,"stored grant permits root");
                    var denied=new CustomerMasterWriteRequest(Guid.NewGuid(),new SalesCustomer{CustomerName="permission-"+suffix,PhoneNumber="002"+suffix},root.Actor);
                    var deniedAttempt=new CustomerMasterWriteAttempt(denied,root.SourceIdentity);
                    // A second permission service over the same SQL store accepts only the
                    // manager's name and role, and changes the cashier's stored grants while root
                    // stays open.
                    var sourcePermissions=new EmployeePermissionService(
                        new SqlEmployeePermissionRepository(()=>new SqlConnection(Database.ConnectionString),(Func<OperationActor,IDisposable>)null),
                        actor=>actor.UserName==manager.UserName && actor.UserRole==manager.Role,
                        (Action<OperationActor,string>)null);
                    writeGrant["ManageSalesCustomers"]=false;
                    sourcePermissions.Replace(cashierId,writeGrant,managerActor);
                    // Unlike the later changes, this revoke is not followed by
                    // ClearCachedOverrides; 5.5 seconds pass with the message loop running before
                    // root is expected to be not current.
                    var revokeDeadline=DateTime.UtcNow.AddMilliseconds(5500);
                    while(DateTime.UtcNow<revokeDeadline) Tick();
                    string afterRevoke=Snapshot(c);
                    Check(!root.IsCurrent,"persisted operation deny invalidates captured root");
                    // Submit must throw UnauthorizedAccessException, and the snapshot, ledger
                    // count and fresh session below confirm nothing was sent or written.
                    bool rejected=false; try{ Pump(root.SubmitAsync(deniedAttempt,System.Threading.CancellationToken.None)); }catch(UnauthorizedAccessException){ rejected=true; }
                    Check(rejected,"denied actor rejected before send");
                    Check(Snapshot(c)==afterRevoke,"denial no customer audit changes");
                    Check(Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM dbo.CustomerMasterRequestsTb WHERE RequestId=@p0",denied.RequestId))==0,"denied no request ledger");
                    var staleRoot=ApplicationServices.CreateCustomerMasterWriteSession();
                    Check(!staleRoot.IsCurrent,"fresh denied root");
                    // A form opened under the revoked cashier must disable save and make the name
                    // box read-only.
                    using(var form=Open(directory,false))
                        Check(!((Control)Field(form,"saveButton")).Enabled && ((TextBox)Field(form,"name")).ReadOnly,"native denied form read only");
                    // With the operation granted but both screens denied, a new session is still
                    // expected not to be current.
                    writeGrant["ManageSalesCustomers"]=true;
                    writeGrant["Screen.Sales"]=false; writeGrant["Screen.ManageManufacturers"]=false;
                    sourcePermissions.Replace(cashierId,writeGrant,managerActor);
                    PermissionService.ClearCachedOverrides();
                    Check(!ApplicationServices.CreateCustomerMasterWriteSession().IsCurrent,"operation alone insufficient without screen");
                    // Granting Screen.Sales alone, with Screen.ManageManufacturers still false, is
                    // expected to make a fresh session current while root stays revoked.
                    writeGrant["Screen.Sales"]=true;
                    sourcePermissions.Replace(cashierId,writeGrant,managerActor);
                    PermissionService.ClearCachedOverrides();
                    Check(!root.IsCurrent,"old session stays revoked after regrant");
                    var regranted=ApplicationServices.CreateCustomerMasterWriteSession();
                    Check(regranted.IsCurrent,"fresh regrant allows new root");
                    // Ending the session is expected to make even the freshly granted session not
                    // current.
                    SessionContext.Clear();
                    Check(!regranted.IsCurrent,"logout revokes employee root");
                    // With NO_INFOMSGS, CHECKDB returns rows only for problems it finds, so an
                    // empty table means the database passed after the writes.
                    using(var q=new SqlCommand("DBCC CHECKDB WITH NO_INFOMSGS,TABLERESULTS",c))
                    using(var a=new SqlDataAdapter(q))
                    using(var table=new DataTable()) { a.Fill(table); Check(table.Rows.Count==0,"post write DBCC"); }
                    return "PASS customer master owned SQL UI recovery: checks="+checks+"; actual default composition/read/receipt, schema rejection without writes, real commit then SQL timeout, encrypted close/reopen and resolved same request without duplicate customer/audit; actual SQL-authenticated Manager/Cashier and persisted grant/revoke/regrant, no write on denial, post DBCC; hidden owned STA; no native keyboard/DPI/printing.";
                }
            }
            finally
            {
                // Runs on failure too: clears the session and, if the owner file still matches,
                // deletes the directory's files and then the empty directory.
                SessionContext.Clear();
                if(File.ReadAllText(Path.Combine(directory,"owner"))==owner) { foreach(var f in Directory.GetFiles(directory)) File.Delete(f); Directory.Delete(directory,false); }
            }
        }
    }
}
