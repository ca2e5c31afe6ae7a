/*
 * Where an electronic invoice stands: pending, submitted, rejected or failed.
 */
namespace telvitia
{
    enum EInvoiceTransmissionStatus
    {
        Pending = 0,
        Submitted = 1,
        Rejected = 2,
        Failed = 3
    }
}
