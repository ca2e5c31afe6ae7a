/*
 * Drives AccountingReportsReadSession against two in-memory fakes whose results are released by
 * hand through TaskCompletionSource, so the test can flip the context flag between starting a load
 * and completing it. It checks that a stale context blocks dispatch, that a context lost mid-load
 * rejects the finished result, and that cancellation wins even after completion. It also checks
 * that the DataTable projection keeps a decimal value and a null, and that factory-made sessions
 * follow SessionContext through anonymous, same-user restart, fresh and cleared states. Any
 * failure throws; success prints one line.
 */
namespace telvitia;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using PharmacyManagement.Application;

internal static partial class AccountingReportsSessionSelfTests
{
    internal static void Run()
    {
        var request = new AccountingReportReadRequest("Tax", System.DateTime.Today, System.DateTime.Today, null, false, false);
        bool current = true;
        var actor = new OperationActor { UserName = "report", UserRole = "Manager" };
        var repository = new Probe();
        var lookups = new Lookups();
        // The authorizer lambda accepts only the name and role the actor had before the rename
        // below; the session copied them first.
        var service = new AccountingReportsReadService(
            repository,
            value => value.UserName == "report" && value.UserRole == "Manager");
        var session = new AccountingReportsReadSession(service, lookups, actor, () => current);
        // Mutating the caller's actor after construction must not affect the session, which keeps
        // its own copy.
        actor.UserName = "changed";
        current = false;
        // The context is already false, so EnsureContext throws before the service is reached; the
        // following check confirms the probe saw no call.
        Reject<System.InvalidOperationException>(() =>
            session.LoadAsync(request, System.Threading.CancellationToken.None)
                .GetAwaiter().GetResult());
        Check(repository.Calls == 0, "Stale report dispatched");
        current = true;
        // The probe returns its pending task, so this load is suspended inside the await when the
        // flag flips to false.
        var loading = session.LoadAsync(request, System.Threading.CancellationToken.None);
        current = false;
        // Completing the task resumes the load, and its post-await context check then throws.
        repository.Pending.SetResult(Result());
        Reject<System.InvalidOperationException>(() => loading.GetAwaiter().GetResult());
        current = true;
        var centers = session.LoadCostCentersAsync(System.Threading.CancellationToken.None);
        current = false;
        lookups.Pending.SetResult(new[] { new CostCenterLookupRow(10, "الفرع الرئيسي") });
        Reject<System.InvalidOperationException>(() => centers.GetAwaiter().GetResult());

        current = true;
        using (var cancellation = new System.Threading.CancellationTokenSource())
        {
            // A fresh completion source is needed because the previous one is already completed,
            // and calling SetResult on it again would throw.
            repository.Pending = new System.Threading.Tasks.TaskCompletionSource<OperationalReportResult>();
            loading = session.LoadAsync(request, cancellation.Token);
            // Confirms the caller's token reaches the repository unchanged through the service.
            Check(repository.Token == cancellation.Token, "Report token changed");
            // Cancelling before the result arrives means ThrowIfCancellationRequested after the
            // await rejects a result that did complete.
            cancellation.Cancel();
            repository.Pending.SetResult(Result());
            Reject<System.OperationCanceledException>(() =>
                loading.GetAwaiter().GetResult());
            lookups.Pending = new System.Threading.Tasks.TaskCompletionSource<System.Collections.Generic.IReadOnlyList<CostCenterLookupRow>>();
            // The token is already cancelled, yet the fake ignores it and still returns its
            // pending task, so the exception must come from the session's own check after the
            // await.
            centers = session.LoadCostCentersAsync(cancellation.Token);
            lookups.Pending.SetResult(new CostCenterLookupRow[0]);
            Reject<System.OperationCanceledException>(() =>
                centers.GetAwaiter().GetResult());
        }

        // Result() supplies one row of 10.125m and null; the projection must keep the decimal
        // column type and the exact value, and map null to DBNull.
        using (var table = AccountingReportsPresentation.ToTable(Result()))
        {
            Check(table.Rows.Count == 1 && table.Columns[0].DataType == typeof(decimal) &&
                (decimal)table.Rows[0][0] == 10.125m && table.Rows[0][1] == System.DBNull.Value,
                "Report projection changed raw precision/null");
        }
        try
        {
            // The checks below require that a factory session built with no SessionContext reports
            // not current and refuses loads.
            SessionContext.Clear();
            var anonymous = ApplicationServices.CreateAccountingReportsReadSession();
            Check(!anonymous.IsCurrent, "Anonymous factory authorized");
            Reject<System.InvalidOperationException>(() =>
                anonymous.LoadAsync(request, System.Threading.CancellationToken.None)
                    .GetAwaiter().GetResult());
            SessionContext.Start("report-factory", "Manager", "fixture");
            var manager = ApplicationServices.CreateAccountingReportsReadSession();
            Check(manager.IsCurrent, "Manager captured context rejected");
            // Starting again with the identical user and role must still invalidate the earlier
            // session, so the check ties currency to each start and not just to the identity.
            SessionContext.Start("report-factory", "Manager", "fixture");
            Check(!manager.IsCurrent, "Same-user new session accepted old factory");
            var fresh = ApplicationServices.CreateAccountingReportsReadSession();
            Check(fresh.IsCurrent, "Fresh factory failed");
            SessionContext.Clear();
            Check(!fresh.IsCurrent, "Logout retained report context");
        }
        finally { SessionContext.Clear(); }
        System.Console.WriteLine("PASS accounting report session: captured actor, pre/post context, report/lookup cancellation, raw projection, anonymous/same-user/fresh/logout factory; no SQL/native input.");
    }

    /// <summary>
    /// One decimal column and one string column, with a single row of 10.125m and null, used both
    /// as the fake report result and as projection input.
    /// </summary>
    static OperationalReportResult Result() => new(new[]
    {
        new OperationalReportColumn("مدين", typeof(decimal)),
        new OperationalReportColumn("البيان", typeof(string)),
    }, new[] { new object?[] { 10.125m, null } });

    static void Check(bool condition, string message)
    {
        if (!condition) throw new System.Exception(message);
    }

    /// <summary>
    /// Passes only when the action throws TException or a subtype; any other exception escapes
    /// and fails the run.
    /// </summary>
    static void Reject<TException>(System.Action action) where TException : System.Exception
    {
        try { action(); }
        catch (TException) { return; }
        throw new System.Exception("Expected " + typeof(TException).Name + " was not thrown");
    }

    /// <summary>
    /// Fake repository that counts calls, records the token and returns a task that completes only
    /// when the test calls SetResult on Pending.
    /// </summary>
    sealed class Probe : IAccountingReportsReadRepository
    {
        internal int Calls;
        internal System.Threading.CancellationToken Token;
        internal System.Threading.Tasks.TaskCompletionSource<OperationalReportResult> Pending =
            new();
        public System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(
            AccountingReportReadRequest request,
            System.Threading.CancellationToken token)
        {
            Calls++; Token = token; return Pending.Task;
        }
    }

    /// <summary>
    /// Only the async cost-center call is implemented; every other member throws
    /// NotSupportedException, so any unexpected use fails the run.
    /// </summary>
    sealed class Lookups : IAccountingLookupReadService
    {
        internal System.Threading.Tasks.TaskCompletionSource<System.Collections.Generic.IReadOnlyList<CostCenterLookupRow>> Pending = new();
        public System.Collections.Generic.IReadOnlyList<AccountLookupRow> LoadAccounts(bool activeOnly, OperationActor actor) => throw new System.NotSupportedException();
        public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(bool activeOnly, OperationActor actor) => throw new System.NotSupportedException();
        public System.Collections.Generic.IReadOnlyList<CostCenterLookupRow> LoadCostCenters(OperationActor actor) => throw new System.NotSupportedException();
        public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(bool activeOnly, OperationActor actor, System.Threading.CancellationToken token) => throw new System.NotSupportedException();
        public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<CostCenterLookupRow>> LoadCostCentersAsync(OperationActor actor, System.Threading.CancellationToken token) => Pending.Task;
    }
}
