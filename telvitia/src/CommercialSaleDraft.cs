using System;
using System.Collections.Generic;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
    }

    internal sealed class CommercialSaleDraft
    {
        /// <summary>
        /// The constructor gives every string property an empty value, Lines an empty list,
        /// ExchangeRate 1 and the currency code and e-invoice kind fixed defaults, so a newly
        /// created draft exposes no null members.
        /// </summary>
        public CommercialSaleDraft()
        {
            CustomerId = string.Empty;
            CustomerName = string.Empty;
            CustomerPhone = string.Empty;
            CustomerAddress = string.Empty;
            PatientId = string.Empty;
            CurrencyCode = "SAR";
            ExchangeRate = 1m;
            EInvoiceKind = EInvoiceDocumentKind.SimplifiedB2C;
            IssuedBy = string.Empty;
            Notes = string.Empty;
            // Lines is typed as IReadOnlyList, so items are added by assigning a whole new list
            // through the setter rather than through this property.
            Lines = new List<CommercialInvoiceLine>();
        }

        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerAddress { get; set; }
        public string PatientId { get; set; }
        public string CurrencyCode { get; set; }
        public decimal ExchangeRate { get; set; }
        /// <summary>
        /// InvoiceDiscountPercent and CustomerCreditApplied are not set in the constructor, so both
        /// start at 0.
        /// </summary>
        public decimal InvoiceDiscountPercent { get; set; }
        public EInvoiceDocumentKind EInvoiceKind { get; set; }
        public string IssuedBy { get; set; }
        public string Notes { get; set; }
        public decimal CustomerCreditApplied { get; set; }
        public IReadOnlyList<CommercialInvoiceLine> Lines { get; set; }
    }

    /// <summary>
    /// The result carries the invoice identity, totals, cost of goods, credit applied, cash
    /// collected and a print snapshot together as one object.
    /// </summary>
    internal sealed class CommercialSaleResult
    {
        public System.Guid InvoiceId { get; set; }
        public long InvoiceNumber { get; set; }
        public InvoiceTotals Totals { get; set; }
        public decimal CostOfGoods { get; set; }
        public decimal CustomerCreditApplied { get; set; }
        public decimal CashCollected { get; set; }
        public CommercialInvoicePrintSnapshot PrintSnapshot { get; set; }
    }
}
