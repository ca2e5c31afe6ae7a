/*
 * An InvalidOperationException subtype recording the Guid of the abandoned purchase request.
 */
using System;

namespace telvitia
{
    sealed class PurchaseAttemptAbandonedException : InvalidOperationException
    {
        internal Guid RequestId { get; }

        /// <summary>
        /// The message text is fixed; only the request id varies.
        /// </summary>
        internal PurchaseAttemptAbandonedException(Guid requestId)
            : base("أُغلقت محاولة المشتريات دون اعتماد؛ لا يمكن إعادة إرسالها.")
        {
            RequestId = requestId;
        }
    }
}
