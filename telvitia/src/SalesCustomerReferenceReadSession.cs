// The sales screen's customer read session: customer names/phones and customer credit, read for one
// actor while the signed-in context that opened it stays current. Same shape as SalesCustomerReadSession.
using PharmacyManagement.Application;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace telvitia
{
    /// <summary>
    /// Both services check the actor themselves; IsCurrent is evaluated afresh on every read, and the
    /// form checks it before and after each await.
    /// </summary>
    internal sealed class SalesCustomerReferenceReadSession
    {
        internal readonly ICustomerReferenceReadService References;
        internal readonly ISalesCustomerCreditReadService Credits;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal SalesCustomerReferenceReadSession(ICustomerReferenceReadService references,
            ISalesCustomerCreditReadService credits, OperationActor actor, Func<bool> current)
        {
            References = references;
            Credits = credits;
            Actor = actor;
            this.current = current;
        }

        internal bool IsCurrent
        {
            get { return current != null && current(); }
        }

        internal Task<CustomerReferenceReadResult> ReadAsync(CustomerReferenceReadRequest request, CancellationToken token)
        {
            return References.ReadAsync(request, Actor, token);
        }

        internal Task<SalesCustomerCreditSnapshot> ReadCreditAsync(SalesCustomerCreditReadRequest request, CancellationToken token)
        {
            return Credits.ReadAsync(request, Actor, token);
        }
    }
}
