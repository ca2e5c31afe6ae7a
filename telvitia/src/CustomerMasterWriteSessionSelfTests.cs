/*
 * Checks CustomerMasterWriteSession against an in-memory fake service: guards for anonymous
 * actors, revoked sessions, other sources, other owners and changed roles, and how revocation or
 * cancellation during a call is reported. The cases run in sequence over one Fake, whose Calls
 * counter shows whether a guard stopped a call, and a local flag read by each session's currency
 * callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static class CustomerMasterWriteSessionSelfTests
    {
        private static int checks;
        private static void Check(bool v,string text){ if(!v) throw new Exception(text); checks++; }
        /// <summary>
        /// Passes silently when run throws T; if run completes, the failing Check throws, and an
        /// exception of any other type propagates unchanged.
        /// </summary>
        private static async Task Throws<T>(Func<Task> run) where T:Exception
        { try{ await run(); Check(false,typeof(T).Name+" expected"); }catch(T){} }
        private static OperationActor Owner(string role="Manager"){ return new OperationActor{UserName="owner",UserRole=role}; }
        private static CustomerMasterWriteAttempt Attempt(){ return new CustomerMasterWriteAttempt(new CustomerMasterWriteRequest(Guid.NewGuid(),new SalesCustomer{CustomerName="عربي & 001",PhoneNumber="001234"},Owner("Manager")),"source-a"); }
        internal static int Run()
        {
            try { VerifyAsync().GetAwaiter().GetResult(); Console.WriteLine("PASS customer write desktop session: checks="+checks); return 0; }
            catch(Exception ex){ Console.Error.WriteLine(ex); return 1; }
        }
        private static async Task VerifyAsync()
        {
            var f=new Fake(); bool current=true;
            var s=new CustomerMasterWriteSession(f,Owner("Manager"),"source-a",()=>current);
            var a=Attempt();
            var anonymous=new CustomerMasterWriteSession(f,new OperationActor(),"source-a",()=>true);
            // The callback answers true here, so IsCurrent being false must come from the actor
            // having no user name or role.
            Check(!anonymous.IsCurrent,"anonymous denied despite callback");
            await Throws<UnauthorizedAccessException>(()=>anonymous.ResolveAsync(a,System.Threading.CancellationToken.None));
            s.Actor.UserName="forged"; Check(s.Actor.UserName=="owner","actor copy");
            // After the callback once reports false, the session is expected to stay not current
            // even when the callback returns true again.
            Check(s.IsCurrent,"initial"); current=false; Check(!s.IsCurrent,"revoke"); current=true; Check(!s.IsCurrent,"sticky");
            // Calls staying 0 after each guard shows the rejection happens before the service is
            // invoked.
            await Throws<UnauthorizedAccessException>(()=>s.SubmitAsync(a,System.Threading.CancellationToken.None)); Check(f.Calls==0,"no call revoked");
            var wrong=new CustomerMasterWriteSession(f,Owner("Manager"),"source-b",()=>true);
            await Throws<UnauthorizedAccessException>(()=>wrong.ResolveAsync(a,System.Threading.CancellationToken.None)); Check(f.Calls==0,"source guard");
            var other=new CustomerMasterWriteSession(f,new OperationActor{UserName="other",UserRole="Manager"},"source-a",()=>true);
            await Throws<UnauthorizedAccessException>(()=>other.CancelAsync(a,System.Threading.CancellationToken.None)); Check(f.Calls==0,"owner guard");
            var newRole=new CustomerMasterWriteSession(f,Owner("Administrator"),"source-a",()=>true);
            // A role other than the attempt's Manager blocks Submit, yet Resolve and Cancel below
            // still reach the service, which records the current actor's Administrator role rather
            // than the attempt's.
            await Throws<UnauthorizedAccessException>(()=>newRole.SubmitAsync(a,System.Threading.CancellationToken.None)); Check(f.Calls==0,"original role submit");
            Check(!(await newRole.ResolveAsync(a,System.Threading.CancellationToken.None)).IsFound,"new role resolve"); Check(f.Role=="Administrator","current actor resolve");
            Check((await newRole.CancelAsync(a,System.Threading.CancellationToken.None)).RequestId==a.Request.RequestId,"new role close");
            // OnCall flips the callback to false while the fake is running, so revocation lands
            // mid-call: Submit and Cancel then expect an outcome-unknown error, while Resolve
            // expects plain UnauthorizedAccessException.
            current=true; f.OnCall=()=>current=false;
            s=new CustomerMasterWriteSession(f,Owner("Manager"),"source-a",()=>current);
            await Throws<CustomerMasterWriteOutcomeUnknownException>(()=>s.SubmitAsync(a,System.Threading.CancellationToken.None)); Check(!s.IsCurrent,"post write sticky");
            current=true; s=new CustomerMasterWriteSession(f,Owner("Manager"),"source-a",()=>current);
            await Throws<CustomerMasterWriteOutcomeUnknownException>(()=>s.CancelAsync(a,System.Threading.CancellationToken.None));
            current=true; s=new CustomerMasterWriteSession(f,Owner("Manager"),"source-a",()=>current);
            await Throws<UnauthorizedAccessException>(()=>s.ResolveAsync(a,System.Threading.CancellationToken.None));
            f.OnCall=null; current=true; s=new CustomerMasterWriteSession(f,Owner("Manager"),"source-a",()=>current);
            // A token cancelled before the call must stop Submit without reaching the service, so
            // Calls is compared before and after.
            using(var cts=new CancellationTokenSource()){ cts.Cancel(); int n=f.Calls; await Throws<OperationCanceledException>(()=>s.SubmitAsync(a,cts.Token)); Check(n==f.Calls,"pre cancel no call"); }
            // Here the fake cancels the token only after doing its work; Submit still returns the
            // receipt with CustomerId 001, while Resolve in the same situation is expected to
            // throw.
            using(var cts=new CancellationTokenSource()){ f.Cancel=cts; Check((await s.SubmitAsync(a,cts.Token)).CustomerId=="001","late cancel keeps receipt"); }
            using(var cts=new CancellationTokenSource()){ f.Cancel=cts; await Throws<OperationCanceledException>(()=>s.ResolveAsync(a,cts.Token)); }
            f.Cancel=null;
            Check(a.Request.CustomerName=="عربي & 001","raw snapshot preserved");
        }
        /// <summary>
        /// Every call bumps Calls, records the actor role, runs OnCall and cancels Cancel when set,
        /// then returns a completed task, so all side effects happen inside the call.
        /// </summary>
        private sealed class Fake : ICustomerMasterWriteService
        {
            public int Calls; public Action OnCall; public CancellationTokenSource Cancel; public string Role;
            public Task<CustomerMasterWriteReceipt> SubmitAsync(CustomerMasterWriteRequest r,OperationActor a,CancellationToken t)
            { Calls++; Role=a.UserRole; if(OnCall!=null) OnCall(); if(Cancel!=null) Cancel.Cancel(); return Task.FromResult(new CustomerMasterWriteReceipt(r.RequestId,"001",1,DateTime.UtcNow,true,true,CustomerMasterWriteOutcome.Committed)); }
            public Task<CustomerMasterWriteReceipt> CancelAsync(CustomerMasterWriteRequest r,OperationActor a,CancellationToken t){ return SubmitAsync(r,a,t); }
            /// <summary>
            /// Always builds the status from a null receipt, which the test reads as IsFound false.
            /// </summary>
            public Task<CustomerMasterWriteStatus> ResolveAsync(CustomerMasterWriteRequest r,OperationActor a,CancellationToken t)
            { Calls++; Role=a.UserRole; if(OnCall!=null) OnCall(); if(Cancel!=null) Cancel.Cancel(); return Task.FromResult(new CustomerMasterWriteStatus((CustomerMasterWriteReceipt)null)); }
        }
    }
}
