/*
 * Defines session objects for posting vouchers and for reading voucher documents, account balances
 * and voucher history. Each holds a service, the acting operator and a staleness check supplied by
 * whoever builds it. The fields are read-only, so a session cannot be pointed at another service
 * or actor after creation.
 */
using PharmacyManagement.Application;
using System;

namespace telvitia
{
    internal sealed class VoucherPostSession
    {
        internal readonly IVoucherPostService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal VoucherPostSession(IVoucherPostService service, OperationActor actor, Func<bool> current)
        {
            Service = service;
            Actor = actor;
            this.current = current;
        }

        /// <summary>
        /// Returns false when no delegate was given; otherwise it calls the delegate each time. A
        /// session that was current a moment ago may not be current now.
        /// </summary>
        internal bool IsCurrent
        {
            get { return current != null && current(); }
        }
    }

    internal sealed class VoucherDocumentReadSession
    {
        internal readonly IVoucherDocumentReadService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal VoucherDocumentReadSession(
            IVoucherDocumentReadService service,
            OperationActor actor,
            Func<bool> current)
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

    internal sealed class AccountBalanceReadSession
    {
        internal readonly IAccountBalanceReadService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal AccountBalanceReadSession(
            IAccountBalanceReadService service,
            OperationActor actor,
            Func<bool> current)
        {
            Service = service;
            Actor = actor;
            this.current = current;
        }

        /// <summary>
        /// As with the other sessions, the delegate runs again on every access, so two reads of
        /// this property in a row may differ.
        /// </summary>
        internal bool IsCurrent
        {
            get { return current != null && current(); }
        }
    }

    internal sealed class VoucherHistoryReadSession
    {
        internal readonly IVoucherHistoryReadService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal VoucherHistoryReadSession(
            IVoucherHistoryReadService service,
            OperationActor actor,
            Func<bool> current)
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
