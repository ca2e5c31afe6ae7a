/*
 * Builds an e-invoice artifact from a request plus previous and next chain counters and hashes.
 */
namespace telvitia
{
    interface IEInvoiceProvider
    {
        EInvoiceArtifact Create(EInvoiceRequest request, long previousCounter, string previousHash, long nextCounter, string declaredPreviousHash);
    }
}
