/*
 * Holds the result of creating an e-invoice: its identity, chain counter and hashes, the rendered
 * XML, the Base64 TLV QR payload and the transmission status.
 */
namespace telvitia
{
    internal sealed class EInvoiceArtifact
    {
        public string Uuid { get; set; }
        public long Counter { get; set; }
        public string PreviousHash { get; set; }
        public string DocumentHash { get; set; }
        public string Xml { get; set; }
        public string QrTlvBase64 { get; set; }
        public EInvoiceTransmissionStatus Status { get; set; }
    }
}
