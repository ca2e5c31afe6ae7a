/*
 * Holds the money figures for one line, used for validation, hashing and XML. They are either
 * derived from a CommercialInvoiceLine plus its share of the invoice discount, or supplied in a
 * request for a credit note and checked to balance.
 */
namespace telvitia
{
    internal sealed class EInvoiceLineSnapshot
    {
        public string MedicineName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal GrossAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TaxRatePercent { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal LineTotal { get; set; }
        public CommercialPriceTaxMode PriceTaxMode { get; set; }
    }
}
