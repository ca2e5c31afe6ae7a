/*
 * Carries the input for building an e-invoice: header, parties, adjustment details, totals and
 * source lines, plus optional exact line snapshots. The constructor leaves no string or list null
 * and sets CurrencyCode to SAR. Totals stays null until it is set, and validation rejects it then.
 */
using System;
using System.Collections.Generic;

namespace telvitia
{
    internal sealed class EInvoiceRequest
    {
        public Guid InvoiceId { get; set; }
        public long InvoiceNumber { get; set; }
        public EInvoiceDocumentKind Kind { get; set; }
        public string SellerName { get; set; }
        public string SellerVatNumber { get; set; }
        public string BuyerName { get; set; }
        public string BuyerVatNumber { get; set; }
        public Guid? OriginalInvoiceId { get; set; }
        public string AdjustmentReason { get; set; }
        public DateTime IssueDateUtc { get; set; }
        public string CurrencyCode { get; set; }
        public decimal InvoiceDiscountPercent { get; set; }
        public InvoiceTotals Totals { get; set; }
        public IReadOnlyList<CommercialInvoiceLine> Lines { get; set; }
        /// <summary>
        /// When this is left empty, per-line amounts are computed from Lines; when it is filled, it
        /// is accepted only for credit notes and must match Lines one to one by position.
        /// </summary>
        public IReadOnlyList<EInvoiceLineSnapshot> ExactLines { get; set; }

        public EInvoiceRequest()
        {
            SellerName = string.Empty;
            SellerVatNumber = string.Empty;
            BuyerName = string.Empty;
            BuyerVatNumber = string.Empty;
            AdjustmentReason = string.Empty;
            CurrencyCode = "SAR";
            Lines = new List<CommercialInvoiceLine>();
            ExactLines = new List<EInvoiceLineSnapshot>();
        }
    }
}
