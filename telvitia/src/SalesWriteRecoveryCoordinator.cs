/*
 * Runs a sale write so that an interrupted attempt can be recovered. The attempt is saved to a
 * SalesPendingStore before it is issued, and later calls observe, confirm or abandon it through
 * the recovery port. The session identity, connection string and session revision are captured at
 * construction, and EnsureCurrent checks them again before and after store and port calls,
 * throwing if any has changed or permission is missing. The pending file is removed only after the
 * displayed result, or an abandonment, is confirmed against what the port reports.
 */
using System;
using System.Linq;
using PharmacyManagement.Application;

namespace telvitia {
    internal sealed class SalesWriteRecoveryCoordinator : IDisposable {
        /// <summary>
        /// Snapshot of the session taken at construction; EnsureCurrent compares the live session
        /// against these values.
        /// </summary>
        readonly string source,employee;readonly long revision;readonly OperationActor owner;readonly SalesPendingStore store;readonly ISalesWriteRecoveryPort operation;readonly SalesWriteExecutionContext execution;
        bool disposed;
        internal SalesWriteRecoveryCoordinator(string directory):this(directory,new SalesInvoiceOperation()){}
        internal SalesWriteRecoveryCoordinator(string directory,ISalesWriteRecoveryPort port){
            source=Database.ConnectionString;employee=SessionContext.CurrentEmployeeId;revision=SessionContext.CurrentSessionRevision;
            // Checking right after capture means a coordinator cannot be built without an
            // authenticated session and sales read permission.
            owner=new OperationActor{UserName=SessionContext.CurrentUser,UserRole=SessionContext.CurrentRole};EnsureCurrent(false);
            execution=new SalesWriteExecutionContext(source,revision);operation=port??throw new ArgumentNullException("port");
            // The store is keyed by a fingerprint of the connection string rather than the string
            // itself, and it holds its lock until this coordinator is disposed.
            store=new SalesPendingStore(directory,SalesWriteSourceFingerprint.Compute(source),employee,owner.UserName);
        }
        // Observing an existing attempt requires sales read permission only. Posting
        // requires sales write permission and is rejected by EnsureCurrent(true).
        void EnsureCurrent(bool writing){
            if(disposed)throw new ObjectDisposedException("SalesWriteRecoveryCoordinator");
            if(!SessionContext.IsAuthenticated||Database.ConnectionString!=source||SessionContext.CurrentSessionRevision!=revision||SessionContext.CurrentEmployeeId!=employee||!string.Equals(SessionContext.CurrentUser,owner.UserName,StringComparison.OrdinalIgnoreCase)||!string.Equals(SessionContext.CurrentRole,owner.UserRole,StringComparison.OrdinalIgnoreCase)||!(writing?PermissionService.CanExecute(AppOperation.PostSalesInvoice):PermissionService.CanOpen(AppPermission.Sales)))throw new UnauthorizedAccessException("تغيرت جلسة استرجاع البيع أو صلاحياتها؛ أعد فتح الشاشة.");
        }
        internal SalesWriteIntent Pending(){EnsureCurrent(false);return store.Load();}
        /// <summary>
        /// The session is checked again after the port call, and a result carrying a different
        /// request id is rejected.
        /// </summary>
        internal SalesReceiptObservation Observe(){EnsureCurrent(false);var i=store.Load();if(i==null)return null;var r=operation.Observe(i,execution);EnsureCurrent(false);if(r!=null&&r.RequestId!=i.RequestId)throw new InvalidOperationException("هوية نتيجة الاسترجاع غير متطابقة.");return r;}
        internal SalesInvoiceIssueResult Submit(SalesInvoiceIssueRequest request,bool commercialExpected){
            EnsureCurrent(false);var existing=store.Load();
            if(existing!=null){
                // The new request is wrapped with the pending attempt's id, source and mode, so
                // only the request data can differ. A different fingerprint means this is not a
                // retry of the same sale, so it is stopped.
                var fp=new SalesWriteIntent(existing.RequestId,employee,owner,request,existing.SourceFingerprint,existing.CommercialExpected).Fingerprint();if(!fp.SequenceEqual(existing.Fingerprint()))throw new InvalidOperationException("توجد محاولة بيع معلقة ببيانات مختلفة؛ تحقق من نتيجتها قبل إعداد فاتورة جديدة.");
                if(existing.CommercialExpected!=commercialExpected)throw new InvalidOperationException("تغير نمط المخزون منذ تجهيز محاولة البيع؛ تحقق من النتيجة قبل المتابعة.");
                // A retry of the pending sale is settled by observation only and is never issued a
                // second time.
                var observed=operation.Observe(existing,execution);EnsureCurrent(false);
                // An unresolved outcome, an abandoned attempt and a cancelled invoice each throw.
                // Only a settled result is returned, and the pending file stays until
                // CompleteDisplayed removes it.
                if(observed==null)throw new InvalidOperationException("نتيجة حفظ البيع غير محسومة؛ تحقق أو أغلق المحاولة غير المعتمدة قبل بدء طلب جديد.");
                if(observed.RequestId!=existing.RequestId)throw new InvalidOperationException("هوية نتيجة الاسترجاع غير متطابقة.");
                if(observed.IsAbandoned)throw new SalesAttemptAbandonedException(existing.RequestId);
                if(observed.IsCancelled)throw new InvalidOperationException("اعتمدت المحاولة ثم ألغيت فاتورتها؛ افتحها من السجل للتحقق.");
                return observed.Result;
            }
            // Write permission is required only when starting a new attempt, and that attempt gets
            // a fresh request id.
            EnsureCurrent(true);var draft=new SalesWriteIntent(Guid.NewGuid(),employee,owner,request,SalesWriteSourceFingerprint.Compute(source),commercialExpected);
            // Saving before Issue leaves a recovery record if the process stops mid-write. The
            // file remains after a successful issue until CompleteDisplayed removes it.
            store.Save(draft);EnsureCurrent(true);var result=operation.Issue(draft,execution);EnsureCurrent(false);return result;
        }
        /// <summary>
        /// Compares identity fields and bill line ids, treating null lists as empty, then every
        /// public decimal property via reflection, so newly added decimal totals are compared as
        /// well.
        /// </summary>
        static bool SameResult(SalesInvoiceIssueResult a,SalesInvoiceIssueResult b){
            if(a==null||b==null||a.IsCommercial!=b.IsCommercial||a.CustomerId!=b.CustomerId||a.CommercialInvoiceId!=b.CommercialInvoiceId||a.CommercialInvoiceNumber!=b.CommercialInvoiceNumber||a.AccountingSourceId!=b.AccountingSourceId||!(a.BillLineIds??new string[0]).SequenceEqual(b.BillLineIds??new string[0]))return false;
            return typeof(SalesInvoiceIssueResult).GetProperties().Where(p=>p.PropertyType==typeof(decimal)).All(p=>Equals(p.GetValue(a),p.GetValue(b)));
        }
        internal SalesReceiptObservation CompleteDisplayed(SalesInvoiceIssueResult displayed){
            EnsureCurrent(false);var i=store.Load();if(i==null)throw new InvalidOperationException("لا توجد محاولة مطابقة لتأكيد العرض.");
            var o=operation.Observe(i,execution);EnsureCurrent(false);if(o==null||o.RequestId!=i.RequestId||o.IsAbandoned||!SameResult(displayed,o.Result))throw new InvalidOperationException("لم تثبت نتيجة البيع المعروضة؛ احتُفظ بملف الاسترجاع.");
            // The file is deleted inside the gate's scope, whose callback checks the session
            // again.
            using(SessionCommitGate.Commit(()=>{EnsureCurrent(false);return true;}))store.RemoveVerified(i);
            return o;
        }
        internal SalesReceiptObservation ConfirmAbandon(){
            EnsureCurrent(false);var attempt=store.Load();if(attempt==null)return null;var r=operation.Abandon(attempt,execution);EnsureCurrent(false);
            if(r==null||r.RequestId!=attempt.RequestId)throw new InvalidOperationException("لم تثبت حالة إغلاق المحاولة؛ احتُفظ بالملف.");
            // Only an attempt the port reports as abandoned is removed; otherwise the file stays
            // and the observation is returned.
            if(r.IsAbandoned)using(SessionCommitGate.Commit(()=>{EnsureCurrent(false);return true;}))store.RemoveVerified(attempt);return r;
        }
        /// <summary>
        /// Disposing releases the store's lock, and later calls fail in EnsureCurrent.
        /// </summary>
        public void Dispose(){if(disposed)return;disposed=true;store.Dispose();}
    }
}
