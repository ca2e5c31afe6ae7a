/*
 * Issues a commercial sales return inside a serializable SQL transaction while repeatedly
 * confirming that the connection string, session revision, permission and issuing user still match
 * those captured when the call began. The public Issue captures the current source and revision;
 * the internal overload checks them before opening, after opening, before returning an already
 * committed result, inside the transaction and inside the commit gate. A request that already has
 * a committed result returns it without a new transaction. If the work fails and the rollback
 * succeeds before commit was reached, the error is wrapped with the source fingerprint, invoice id
 * and request id so callers know nothing was written.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
namespace telvitia
{
    /// <summary>
    /// Carries the cause's message and the cause as inner exception, plus identifiers of the
    /// uncommitted attempt.
    /// </summary>
    internal sealed class CommercialReturnNotCommittedException : InvalidOperationException
    {
        internal readonly string SourceIdentity; internal readonly string RequestId; internal readonly Guid InvoiceId;
        internal CommercialReturnNotCommittedException(string source, Guid invoice, string request, Exception cause) : base(cause.Message, cause)
        {SourceIdentity=source;InvoiceId=invoice;RequestId=request;}
    }
    internal static class CommercialSalesReturnService
    {
        /// <summary>
        /// Checks permission first, then that the request exists, a user is signed in and the
        /// issuer matches that user ignoring case; a null issuer is compared as empty.
        /// </summary>
        internal static void EnsureRequestCanBeIssued(CommercialSalesReturnRequest request)
        {
            if (!PermissionService.CanExecute(AppOperation.IssueCommercialSalesReturn)) throw new UnauthorizedAccessException("لا تملك صلاحية اعتماد مرتجع تجاري.");
            if (request==null || !SessionContext.IsAuthenticated || !string.Equals((request.IssuedBy??string.Empty), SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("يجب أن يطابق منفذ المرتجع المستخدم المسجل في الجلسة.");
        }
        public static CommercialSalesReturnResult Issue(CommercialSalesReturnRequest request, DateTime businessDateUtc)
        {return Issue(request,businessDateUtc,Database.ConnectionString,SessionContext.CurrentSessionRevision);}
        internal static CommercialSalesReturnResult Issue(CommercialSalesReturnRequest request, DateTime businessDateUtc, string expectedSource, long expectedSessionRevision)
        {
            // Shared guard run at each step; it also reruns the permission and issuer checks,
            // since either can change between steps.
            Action ensureCurrent = () => { if (Database.ConnectionString != expectedSource || SessionContext.CurrentSessionRevision != expectedSessionRevision) throw new InvalidOperationException("تغير سياق المرتجع؛ أعد فتح الشاشة."); EnsureRequestCanBeIssued(request); };
            ensureCurrent();
            using (var connection = new SqlConnection(expectedSource))
            {
                connection.Open(); ensureCurrent();
                // Checked before opening a transaction so a repeated request returns its stored
                // result instead of issuing a second return.
                var committed = CommercialSalesReturnRepository.ReadCommittedResult(connection,request);
                if (committed!=null){ensureCurrent();return committed;}
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    // committedFlag is set just before Commit, so a failure during Commit itself
                    // is rethrown unwrapped because the outcome cannot be known.
                    bool committedFlag=false; try { ensureCurrent(); var result = Issue(connection, transaction, request, businessDateUtc); using(SessionCommitGate.Commit(()=>{ensureCurrent();return true;})){committedFlag=true;transaction.Commit();} return result; }
                    catch(Exception ex)
                    {
                        bool rolledBack=false;
                        // Rollback errors are swallowed; rolledBack stays false and the original
                        // exception is rethrown as is.
                        try { transaction.Rollback(); rolledBack=true; } catch { }
                        // Wrapped only when commit was never reached and the rollback is known to
                        // have succeeded.
                        if(!committedFlag&&rolledBack) throw new CommercialReturnNotCommittedException(SalesWriteSourceFingerprint.Compute(expectedSource),request.OriginalInvoiceId,request.RequestId,ex);
                        throw;
                    }
                }
            }
        }
        internal static CommercialSalesReturnResult Issue(SqlConnection connection, SqlTransaction transaction, CommercialSalesReturnRequest request, DateTime businessDateUtc)
        {return Issue(connection,transaction,request,businessDateUtc,null);}
        /// <summary>
        /// Works inside a caller-owned transaction and never commits it; the optional hook is
        /// passed to the repository, which runs between its inventory and accounting steps, and the
        /// accounting period for the business date must be open.
        /// </summary>
        internal static CommercialSalesReturnResult Issue(SqlConnection connection, SqlTransaction transaction, CommercialSalesReturnRequest request, DateTime businessDateUtc, Action afterInventoryBeforeAccounting)
        {
            if (connection == null || transaction == null) throw new ArgumentNullException("اتصال ومعاملة SQL مطلوبان.");
            EnsureRequestCanBeIssued(request); CommercialAccountingPeriodPolicy.EnsureBusinessDateOpen(connection, transaction, businessDateUtc);
            return CommercialSalesReturnRepository.Issue(connection, transaction, request, businessDateUtc,afterInventoryBeforeAccounting);
        }
    }
}
