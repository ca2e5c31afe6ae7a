/*
 * Runs fixed and seeded-random invoice scenarios against the invoice totals calculator and throws
 * InvalidOperationException at the first failed check. RunAll calls each scenario in turn. Each
 * scenario builds lines with Line and calls Calculate, CalculateAllocatedInvoiceDiscounts or
 * CalculateLineTaxAmounts, then asserts through Check. One scenario also renders the sandbox XML
 * through LocalZatcaSandboxProvider and compares the summed LineTotal elements with the computed
 * net. The scenarios share no state, so their order only decides which failure is reported first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace telvitia
{
    /// <summary>Deterministic regression checks for invoice calculation and XML totals-data consistency.</summary>
    internal static class InvoiceCalculationRegressionTests
    {
        /// <summary>
        /// Because Check throws, a failing scenario stops the run and the scenarios after it are
        /// not executed.
        /// </summary>
        public static void RunAll()
        {
            SmallDiscountsStayWithinEachLine();
            ZeroValueTailNeverReceivesDiscount();
            FractionalQuantityWithFullLineDiscountHasZeroTax();
            MixedTaxAllocationDoesNotDependOnDisplayOrder();
            PublishedExamplesStayCorrect();
            AllocationsPreserveMoneyAcrossGeneratedCases();
            SandboxXmlPreservesRoundedLineAmounts();
        }

        /// <summary>
        /// Builds a one-unit line at 15 percent exclusive tax by default; scenarios change Quantity
        /// and LineDiscount on the returned object afterwards.
        /// </summary>
        private static CommercialInvoiceLine Line(string name, decimal price, decimal tax = 15m,
            CommercialPriceTaxMode mode = CommercialPriceTaxMode.Exclusive)
        {
            return new CommercialInvoiceLine { MedicineName = name, Quantity = 1,
                UnitPrice = price, TaxRatePercent = tax, PriceTaxMode = mode };
        }

        /// <summary>
        /// The message carries the case label, so a failure names the rule that broke.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        public static void SmallDiscountsStayWithinEachLine()
        {
            // The required small-discount shape, without hard-coded material amounts.
            IReadOnlyList<decimal> allocation = InvoiceTotalsCalculator.CalculateAllocatedInvoiceDiscounts(
                Enumerable.Range(0, 6).Select(i => Line("Item-" + i, 0.01m)).ToArray(), 50m);
            // Six 0.01 lines give 0.06, and 50 percent of that is 0.03; no line may receive more
            // than its own 0.01.
            Check(allocation.Sum() == 0.03m, "CAL-01: total discount must be 0.03.");
            Check(allocation.All(x => x >= 0m && x <= 0.01m), "CAL-01: allocation escaped line bounds: " + string.Join(",", allocation));
        }

        public static void ZeroValueTailNeverReceivesDiscount()
        {
            IReadOnlyList<decimal> allocation = InvoiceTotalsCalculator.CalculateAllocatedInvoiceDiscounts(
                new[] { Line("A", 0.01m), Line("B", 0.01m), Line("C", 0.01m), Line("Free", 0m) }, 50m);
            // 50 percent of 0.03 is 0.015, which rounds away from zero to 0.02 to match the
            // expectation formula used later; the zero-priced line must get nothing.
            Check(allocation[3] == 0m && allocation.Sum() == 0.02m, "CAL-01: a free line received a document discount.");
        }

        public static void FractionalQuantityWithFullLineDiscountHasZeroTax()
        {
            // First round quantity x price to integer halalas, then deduct the full displayed line.
            foreach (CommercialPriceTaxMode mode in Enum.GetValues(typeof(CommercialPriceTaxMode)))
            {
                // A 100 percent rate makes any taxable remainder show up directly as nonzero tax.
                CommercialInvoiceLine line = Line("HalfUnit", 0.01m, 100m, mode);
                // 0.5 × 0.01 = 0.005, which rounds away from zero to 0.01 under the test's
                // rounding rule, so the 0.01 line discount removes the whole displayed line.
                line.Quantity = 0.5m;
                line.LineDiscount = 0.01m;
                InvoiceTotals totals = InvoiceTotalsCalculator.Calculate(new[] { line }, 0m);
                IReadOnlyList<decimal> tax = InvoiceTotalsCalculator.CalculateLineTaxAmounts(new[] { line }, 0m);
                // Header net and per-line tax must both be zero in every price-tax mode.
                Check(totals.NetTotal == 0m && tax[0] == 0m, "CAL-05: a fully discounted rounded line must have zero tax.");
            }
        }

        public static void MixedTaxAllocationDoesNotDependOnDisplayOrder()
        {
            // A 10 percent discount on 0.10 is 0.01, one cent that cannot be split evenly between
            // the 0 percent and 100 percent lines, so the tax depends on which line takes it; the
            // check requires the same result in both orders.
            var a = Line("A", 0.05m, 0m);
            var b = Line("B", 0.05m, 100m);
            InvoiceTotals first = InvoiceTotalsCalculator.Calculate(new[] { a, b }, 10m);
            InvoiceTotals second = InvoiceTotalsCalculator.Calculate(new[] { b, a }, 10m);
            Check(first.TaxTotal == second.TaxTotal && first.NetTotal == second.NetTotal,
                "CAL-06: changing display order changed invoice tax or net.");
        }

        public static void PublishedExamplesStayCorrect()
        {
            CommercialInvoiceLine withDiscount = Line("A", 100m);
            withDiscount.Quantity = 2m;
            withDiscount.LineDiscount = 10m;
            // 2 × 100 = 200, minus 10 gives 190; the 10 percent document discount leaves 171
            // taxable, 15 percent tax is 25.65, and the net is 196.65.
            InvoiceTotals reference = InvoiceTotalsCalculator.Calculate(new[] { withDiscount }, 10m);
            Check(reference.TaxableTotal == 171m && reference.TaxTotal == 25.65m && reference.NetTotal == 196.65m,
                "CAL-02: exclusive reference invoice changed.");

            // An inclusive price of 115 at 15 percent splits into 100 taxable and 15 tax.
            InvoiceTotals inclusive = InvoiceTotalsCalculator.Calculate(new[] { Line("A", 115m, 15m,
                CommercialPriceTaxMode.Inclusive) }, 0m);
            Check(inclusive.TaxableTotal == 100m && inclusive.TaxTotal == 15m && inclusive.NetTotal == 115m,
                "CAL-02: inclusive reference invoice changed.");

            // 200 less 10 percent is 180, and only A's 90 is taxed at 15 percent, giving 13.50;
            // the net is 180 + 13.50 = 193.50.
            InvoiceTotals mixed = InvoiceTotalsCalculator.Calculate(new[] { Line("A", 100m, 15m), Line("B", 100m, 0m) }, 10m);
            Check(mixed.TaxTotal == 13.50m && mixed.NetTotal == 193.50m, "CAL-03: mixed-tax reference invoice changed.");
        }

        public static void SandboxXmlPreservesRoundedLineAmounts()
        {
            // The same rule applies to the totals-only XML used by the sandbox: no hidden postings may be emitted.
            foreach (CommercialPriceTaxMode mode in Enum.GetValues(typeof(CommercialPriceTaxMode)))
            {
                CommercialInvoiceLine line = Line("HalfUnit", 0.01m, 100m, mode);
                line.Quantity = 0.5m;
                line.LineDiscount = 0.01m;
                var lines = new[] { line };
                InvoiceTotals totals = InvoiceTotalsCalculator.Calculate(lines, 0m);
                var request = new EInvoiceRequest { InvoiceId = Guid.NewGuid(), InvoiceNumber = 1,
                    Kind = EInvoiceDocumentKind.SimplifiedB2C, SellerName = "Regression test",
                    SellerVatNumber = "310000000000003", IssueDateUtc = new DateTime(2026, 9, 12, 0, 0, 0, DateTimeKind.Utc),
                    Totals = totals, Lines = lines };
                var provider = new LocalZatcaSandboxProvider();
                // Parses the Xml string returned by the provider so its amount elements can be
                // summed.
                XDocument document = XDocument.Parse(provider.Create(request, 0, string.Empty, 1, string.Empty).Xml);
                // Descendants collects every LineTotal at any depth, so a stray posting anywhere
                // in the document would change the sum.
                decimal xmlNet = document.Descendants("LineTotal").Sum(x =>
                    decimal.Parse(x.Value, CultureInfo.InvariantCulture));
                Check(xmlNet == totals.NetTotal && xmlNet == 0m, "CAL-05: sandbox XML disagrees with the rounded, fully discounted invoice.");
                // Every TaxableAmount element must be non-negative, so a line discount may not
                // push the taxable amount below zero.
                Check(document.Descendants("TaxableAmount").All(x => decimal.Parse(x.Value, CultureInfo.InvariantCulture) >= 0m),
                    "CAL-05: sandbox XML contains a negative taxable line.");
            }
        }

        public static void AllocationsPreserveMoneyAcrossGeneratedCases()
        {
            // The fixed seed makes the 1000 generated invoices identical on every run, so a
            // failure can be reproduced.
            var random = new Random(271828);
            decimal[] rates = { 0m, 5m, 15m, 100m };
            decimal[] discounts = { 0m, 1m, 10m, 0.333333m, 50m, 99.99m, 100m };
            for (int iteration = 0; iteration < 1000; iteration++)
            {
                // Alternating modes sends half the iterations through inclusive pricing.
                CommercialPriceTaxMode mode = iteration % 2 == 0 ? CommercialPriceTaxMode.Exclusive
                    : CommercialPriceTaxMode.Inclusive;
                CommercialInvoiceLine[] lines = Enumerable.Range(0, random.Next(1, 50)).Select(i => {
                    CommercialInvoiceLine line = Line("Item-" + i.ToString("D3"), random.Next(0, 1000) / 100m,
                        rates[random.Next(rates.Length)], mode);
                    // Quantities range from 0.001 to 1.999, which exercises sub-cent rounding of
                    // quantity × price.
                    line.Quantity = random.Next(1, 2000) / 1000m;
                    decimal gross = Math.Round(line.Quantity * line.UnitPrice, 2, MidpointRounding.AwayFromZero);
                    // The discount is drawn in whole cents from zero up to the rounded gross, so a
                    // displayed line amount is never negative.
                    line.LineDiscount = random.Next(0, (int)(gross * 100m) + 1) / 100m;
                    return line;
                }).ToArray();
                decimal discountRate = discounts[iteration % discounts.Length];
                IReadOnlyList<decimal> allocation = InvoiceTotalsCalculator.CalculateAllocatedInvoiceDiscounts(lines, discountRate);
                decimal[] displayed = lines.Select(x => Math.Round(x.Quantity * x.UnitPrice, 2, MidpointRounding.AwayFromZero) -
                    x.LineDiscount).ToArray();
                // Example: a displayed sum of 10.00 at 0.333333 percent gives 0.0333333, which
                // rounds to 0.03, and the allocations must add up to exactly that.
                decimal expected = Math.Round(displayed.Sum() * discountRate / 100m, 2, MidpointRounding.AwayFromZero);
                Check(allocation.Sum() == expected, "CAL-06: document discount was not conserved.");
                for (int i = 0; i < lines.Length; i++)
                    Check(allocation[i] >= 0m && allocation[i] <= displayed[i], "CAL-06: generated allocation escaped its line.");
                InvoiceTotals totals = InvoiceTotalsCalculator.Calculate(lines, discountRate);
                IReadOnlyList<decimal> taxes = InvoiceTotalsCalculator.CalculateLineTaxAmounts(lines, discountRate);
                InvoiceTotalsContract.Validate(totals);
                // The per-line taxes must reconcile with the header tax to the cent.
                Check(taxes.All(x => x >= 0m) && taxes.Sum() == totals.TaxTotal, "CAL-06: generated line tax is negative or disagrees with header.");
                // Feeding the same lines in reverse must not change the net or the tax.
                InvoiceTotals reordered = InvoiceTotalsCalculator.Calculate(Enumerable.Reverse(lines), discountRate);
                Check(reordered.NetTotal == totals.NetTotal && reordered.TaxTotal == totals.TaxTotal,
                    "CAL-06: generated invoice depends on display order.");
            }
        }
    }
}
