/*
 * Holds mutable invoice line and totals data, and checks that a totals object is consistent with
 * its price-tax mode. Validate requires every field to be non-negative and net to equal taxable
 * plus tax. It also requires net to equal gross minus discount in inclusive mode, or gross minus
 * discount plus tax in exclusive mode. Both sums are passed through InvoiceTotalsCalculator.Round
 * before they are compared with NetTotal.
 */
using System;

namespace telvitia
{
    /// <summary>Snapshot of a commercial invoice line.</summary>
    internal sealed class CommercialInvoiceLine
    {
        public string MedicineName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public PharmacyManagement.Domain.MedicineUnitSelection Unit { get; set; }
        public decimal LineDiscount { get; set; }
        public decimal TaxRatePercent { get; set; }
        public CommercialPriceTaxMode PriceTaxMode { get; set; }

        /// <summary>
        /// New lines default to exclusive pricing and an empty, non-null medicine name.
        /// </summary>
        public CommercialInvoiceLine()
        {
            MedicineName = string.Empty;
            PriceTaxMode = CommercialPriceTaxMode.Exclusive;
        }
    }

    internal sealed class InvoiceTotals
    {
        public CommercialPriceTaxMode PriceTaxMode { get; set; }
        public decimal GrossTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxableTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal NetTotal { get; set; }

        public InvoiceTotals() { PriceTaxMode = CommercialPriceTaxMode.Exclusive; }
    }

    internal static class InvoiceTotalsContract
    {
        public static void Validate(InvoiceTotals totals)
        {
            if (totals == null || totals.GrossTotal < 0m || totals.DiscountTotal < 0m ||
                totals.TaxableTotal < 0m || totals.TaxTotal < 0m || totals.NetTotal < 0m)
                throw new InvalidOperationException("إجماليات الفاتورة التجارية غير صالحة.");
            // Exclusive example: gross 100, discount 10, taxable 90 and tax 13.50 satisfy both
            // equations with net 103.50.
            if (InvoiceTotalsCalculator.Round(totals.TaxableTotal + totals.TaxTotal) != totals.NetTotal)
                throw new InvalidOperationException("الصافي لا يطابق الوعاء الضريبي مع الضريبة.");
            // In inclusive mode the tax is already inside the gross, so it is not added again.
            // Example: gross 115, discount 0, taxable 100 and tax 15 give net 115.
            decimal expectedNet = totals.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                ? InvoiceTotalsCalculator.Round(totals.GrossTotal - totals.DiscountTotal)
                : InvoiceTotalsCalculator.Round(
                    totals.GrossTotal - totals.DiscountTotal + totals.TaxTotal);
            if (expectedNet != totals.NetTotal)
                throw new InvalidOperationException(
                    "Gross وDiscount وTax لا تطابق Net وفق سياسة تسعير الفاتورة.");
        }
    }
}
