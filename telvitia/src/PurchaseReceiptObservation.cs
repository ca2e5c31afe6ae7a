/*
 * A mutable holder pairing a purchase invoice result with separate cancelled and abandoned flags.
 */
using PharmacyManagement.Application;

namespace telvitia
{
    sealed class PurchaseReceiptObservation
    {
        internal PurchaseInvoiceResult Result { get; set; }
        internal bool IsCancelled { get; set; }
        internal bool IsAbandoned { get; set; }
    }
}
