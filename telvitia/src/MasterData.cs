/*
 * Provides session objects for medicine management, quick medicine search, manufacturer reads and
 * sales customer reads. Each stores its service and acting operator in read-only fields. It also
 * takes a delegate that callers query through IsCurrent; the delegate is called afresh on every
 * read and never cached. No constructor checks its arguments.
 */
using PharmacyManagement.Application;
using System;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class MedicineSession
    {
        internal readonly IMedicineService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal MedicineSession(
            IMedicineService service,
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

    internal sealed class MedicineQuickSearchSession
    {
        internal readonly IMedicineSearchService Service;
        internal readonly OperationActor Actor;
        /// <summary>
        /// Named isCurrent here rather than current, but it plays the same role as in the sibling
        /// sessions.
        /// </summary>
        private readonly Func<bool> isCurrent;

        internal MedicineQuickSearchSession(
            IMedicineSearchService service,
            OperationActor actor,
            Func<bool> isCurrent)
        {
            Service = service;
            Actor = actor;
            this.isCurrent = isCurrent;
        }

        /// <summary>
        /// A missing delegate yields false, so a search session built with null never counts as
        /// current. Any other result is whatever the delegate returns at that moment.
        /// </summary>
        internal bool IsCurrent
        {
            get { return isCurrent != null && isCurrent(); }
        }
    }

    internal sealed class ManufacturerReadSession
    {
        internal readonly IManufacturerService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal ManufacturerReadSession(IManufacturerService service, OperationActor actor, Func<bool> current)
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

    internal sealed class SalesCustomerReadSession
    {
        internal readonly ISalesCustomerService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        /// <summary>
        /// Same shape as the manufacturer session: the arguments are kept as given, including null.
        /// </summary>
        internal SalesCustomerReadSession(ISalesCustomerService service, OperationActor actor, Func<bool> current)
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
