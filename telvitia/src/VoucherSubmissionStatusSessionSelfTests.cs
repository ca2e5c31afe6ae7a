/*
 * Self-test of how voucher status sessions detect a stale context. Each session is built from the
 * current login and a connection-string delegate. The test then changes the database, restarts or
 * switches the login, alters the actor and logs out. After each step it checks IsCurrent and
 * ContextKey, and that the service refuses before any query. The connection string names an
 * unreachable server with a one-second timeout.
 */
using System;
using PharmacyManagement.Application;

namespace telvitia;

internal static class VoucherSubmissionStatusSessionSelfTests
{
    /// <summary>
    /// Counts passed checks, including each refusal counted in Denied.
    /// </summary>
    private static int checks; // mutable state; not ReadOnly
    private static void Check(bool value)
    {
        if (!value) throw new InvalidOperationException("Voucher status session test failed.");
        checks++;
    }
    /// <summary>
    /// Passes a null request, so only a session check that runs first can raise
    /// UnauthorizedAccessException; any other outcome fails the test.
    /// </summary>
    private static void Denied(VoucherSubmissionStatusSession session)
    {
        try { session.Service.FindAsync((VoucherSubmissionStatusRequest)null!, session.Actor, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); }
        catch (UnauthorizedAccessException) { checks++; return; }
        throw new InvalidOperationException("Stale session was not refused before SQL.");
    }

    internal static void Verify()
    {
        checks = 0; // mutable assignment
        string connection = "Server=unreachable-voucher-test;Database=context_a_qa;Integrated Security=true;Connect Timeout=1";
        try
        {
            SessionContext.Clear();
            // The connection string is read through the delegate, so later reassignments of
            // connection change what each session compares against.
            VoucherSubmissionStatusSession cleared = ApplicationServices.CreateVoucherSubmissionStatusSession(() => connection);
            Check(!cleared.IsCurrent);
            Denied(cleared);

            SessionContext.Start("voucher-context-user", "Manager", "employee-a");
            VoucherSubmissionStatusSession initial = ApplicationServices.CreateVoucherSubmissionStatusSession(() => connection);
            Check(initial.IsCurrent);
            // The context key is expected to be exactly 64 characters.
            Check(initial.Actor.UserName == "voucher-context-user"
                && initial.Actor.UserRole == "Manager" && initial.ContextKey.Length == 64);

            connection = connection.Replace("context_a_qa", "context_b_qa"); // mutable state; not ReadOnly
            Check(!initial.IsCurrent);
            Denied(initial);
            VoucherSubmissionStatusSession changed = ApplicationServices.CreateVoucherSubmissionStatusSession(() => connection);
            Check(changed.IsCurrent && changed.ContextKey != initial.ContextKey);

            connection = connection.Replace("context_b_qa", "context_a_qa"); // mutable state; not ReadOnly
            // Switching back to the first database makes the first session current again, so
            // currency follows the connection value.
            Check(initial.IsCurrent);
            SessionContext.Start("voucher-context-user", "Manager", "employee-a");
            // A fresh start with the same user, role and employee still makes the old session
            // stale. A session created afterwards, however, gets the same ContextKey.
            Check(!initial.IsCurrent);
            Denied(initial);
            VoucherSubmissionStatusSession reconnected = ApplicationServices.CreateVoucherSubmissionStatusSession(() => connection);
            Check(reconnected.IsCurrent && reconnected.ContextKey == initial.ContextKey);
            // Changing the exposed actor name makes the service refuse the session.
            reconnected.Actor.UserName = "forged";
            Denied(reconnected);

            SessionContext.Start("voucher-context-user", "Manager", "employee-b");
            Check(!reconnected.IsCurrent);
            Denied(reconnected);
            VoucherSubmissionStatusSession employeeB = ApplicationServices.CreateVoucherSubmissionStatusSession(() => connection);
            // A different employee or a different user yields a different key.
            Check(employeeB.ContextKey != initial.ContextKey);
            SessionContext.Start("different-user", "Manager", "employee-a");
            Check(!employeeB.IsCurrent);
            Denied(employeeB);
            VoucherSubmissionStatusSession user = ApplicationServices.CreateVoucherSubmissionStatusSession(() => connection);
            Check(user.ContextKey != initial.ContextKey);

            SessionContext.Clear();
            Check(!user.IsCurrent);
            Denied(user);
            Console.WriteLine("PASS: " + checks + " voucher status session/context checks; stale actor/profile/relogin/employee/logout refusal before SQL; no connection.");
        }
        finally { SessionContext.Clear(); }
    }
}
