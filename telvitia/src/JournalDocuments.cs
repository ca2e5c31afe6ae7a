/*
 * Defines session objects for posting journals, tracking voucher and journal submission status,
 * and writing accounts. Each one is fixed after construction. It pairs its service with the
 * operator and a delegate that decides, on every read of IsCurrent, whether the session still
 * holds. The two status sessions also carry a context key, which is stored exactly as passed and
 * never checked here.
 */
using PharmacyManagement.Application;
using System;

namespace telvitia
{
    internal sealed class JournalPostSession
    {
        internal readonly IJournalPostService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal JournalPostSession(IJournalPostService service, OperationActor actor, Func<bool> current)
        {
            Service = service;
            Actor = actor;
            this.current = current;
        }

        internal bool IsCurrent
        {
            get { return current != null && current(); }
        }
    }

    internal sealed class VoucherSubmissionStatusSession
    {
        internal readonly VoucherSubmissionStatusService Service;
        internal readonly OperationActor Actor;
        internal readonly string ContextKey;
        private readonly Func<bool> current;

        /// <summary>
        /// The check delegate comes before the context key in the parameter list. Service, actor
        /// and key are stored without null checks, so a null only shows up where a caller uses it.
        /// </summary>
        internal VoucherSubmissionStatusSession(
            VoucherSubmissionStatusService service,
            OperationActor actor,
            Func<bool> current,
            string contextKey)
        {
            Service = service;
            Actor = actor;
            this.current = current;
            ContextKey = contextKey;
        }

        /// <summary>
        /// Returns false when no delegate was given; otherwise it defers to the delegate. To
        /// callers, a null delegate and a delegate answering false look the same.
        /// </summary>
        internal bool IsCurrent
        {
            get { return current != null && current(); }
        }
    }

    internal sealed class JournalSubmissionStatusSession
    {
        internal readonly JournalSubmissionStatusService Service;
        internal readonly OperationActor Actor;
        internal readonly string ContextKey;
        private readonly Func<bool> current;

        internal JournalSubmissionStatusSession(
            JournalSubmissionStatusService service,
            OperationActor actor,
            Func<bool> current,
            string contextKey)
        {
            Service = service;
            Actor = actor;
            this.current = current;
            ContextKey = contextKey;
        }

        internal bool IsCurrent
        {
            get { return current != null && current(); }
        }
    }

    internal sealed class AccountWriteSession
    {
        internal readonly IAccountWriteService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal AccountWriteSession(IAccountWriteService service, OperationActor actor, Func<bool> current)
        {
            Service = service;
            Actor = actor;
            this.current = current;
        }

        internal bool IsCurrent
        {
            get { return current != null && current(); }
        }
    }
}
