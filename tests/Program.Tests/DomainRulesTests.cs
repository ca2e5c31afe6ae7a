// Rules of 002 that the sales, purchase and return jobs rest on.
using System;
using System.Collections.Generic;
using System.Linq;
using telvitia;
using Xunit;

namespace Program.Tests
{
    public class InvoiceTotalsTests
    {
        /// <summary>
        /// Lines default to no discount, no tax and prices that exclude tax, so each test names
        /// only what it needs.
        /// </summary>
        private static CommercialInvoiceLine Line(string name, decimal quantity, decimal price, decimal discount = 0m, decimal tax = 0m,
            CommercialPriceTaxMode mode = CommercialPriceTaxMode.Exclusive)
        {
            return new CommercialInvoiceLine { MedicineName = name, Quantity = quantity, UnitPrice = price, LineDiscount = discount, TaxRatePercent = tax, PriceTaxMode = mode };
        }

        [Fact]
        public void ExclusiveInvoiceAddsTaxAfterLineAndHeaderDiscounts()
        {
            var totals = InvoiceTotalsCalculator.Calculate(new[] { Line("A", 2m, 50m, 10m, 15m), Line("B", 1m, 100m, 10m, 15m) }, 10m);
            // 200 - 20 = 180; header 10% = 18; taxable 162; tax 24.30
            Assert.Equal(200m, totals.GrossTotal);
            // The discount total joins both kinds: 10 + 10 from the lines and 18 from the 10%
            // header.
            Assert.Equal(38m, totals.DiscountTotal);
            Assert.Equal(162m, totals.TaxableTotal);
            Assert.Equal(24.30m, totals.TaxTotal);
            // Net is taxable plus tax, 162 + 24.30, and the contract check then confirms the five
            // totals agree with each other.
            Assert.Equal(186.30m, totals.NetTotal);
            InvoiceTotalsContract.Validate(totals);
        }

        [Fact]
        public void InclusivePriceHoldsItsTax()
        {
            // A price of 115 that includes 15% tax splits into 100 taxable (115 / 1.15) and 15
            // tax, and the net stays the price itself.
            var totals = InvoiceTotalsCalculator.Calculate(new[] { Line("A", 1m, 115m, 0m, 15m, CommercialPriceTaxMode.Inclusive) }, 0m);
            Assert.Equal(15m, totals.TaxTotal);
            Assert.Equal(100m, totals.TaxableTotal);
            Assert.Equal(115m, totals.NetTotal);
            InvoiceTotalsContract.Validate(totals);
        }

        [Fact]
        public void InvalidInvoicesAreRefused()
        {
            // Each call is refused for one reason: no lines, a 101% header discount, a line
            // discount of 11 on a line worth 10, a price with three decimals, and exclusive and
            // inclusive lines on one invoice.
            Assert.Throws<InvalidOperationException>(() => InvoiceTotalsCalculator.Calculate(new CommercialInvoiceLine[0], 0m));
            Assert.Throws<InvalidOperationException>(() => InvoiceTotalsCalculator.Calculate(new[] { Line("A", 1m, 10m) }, 101m));
            Assert.Throws<InvalidOperationException>(() => InvoiceTotalsCalculator.Calculate(new[] { Line("A", 1m, 10m, 11m) }, 0m));
            Assert.Throws<InvalidOperationException>(() => InvoiceTotalsCalculator.Calculate(new[] { Line("A", 1m, 10.005m) }, 0m));
            Assert.Throws<InvalidOperationException>(() => InvoiceTotalsCalculator.Calculate(
                new[] { Line("A", 1m, 10m), Line("B", 1m, 10m, 0m, 15m, CommercialPriceTaxMode.Inclusive) }, 0m));
        }

        [Fact]
        public void HeaderDiscountCentsAreSpreadExactly()
        {
            // 10% of three 1.00 lines is 0.30, one 0.10 share per line; with 0.50 lines it is 0.15
            // split as 0.05 each, and in both cases the shares add exactly to the header discount.
            var shares = InvoiceTotalsCalculator.CalculateAllocatedInvoiceDiscounts(new[] { Line("A", 1m, 1m), Line("B", 1m, 1m), Line("C", 1m, 1m) }, 10m);
            Assert.Equal(0.30m, shares.Sum());
            Assert.All(shares, share => Assert.Equal(0.10m, share));
            shares = InvoiceTotalsCalculator.CalculateAllocatedInvoiceDiscounts(new[] { Line("A", 1m, 0.50m), Line("B", 1m, 0.50m), Line("C", 1m, 0.50m) }, 10m);
            Assert.Equal(0.15m, shares.Sum());
            Assert.Equal(new[] { 0.05m, 0.05m, 0.05m }, shares);
        }

        [Fact]
        public void ContractRefusesNetThatDoesNotAddUp()
        {
            // 100 − 10 = 90 taxable and 90 + 9 = 99, so a net of 100 is refused and 99 passes.
            var totals = new InvoiceTotals { GrossTotal = 100m, DiscountTotal = 10m, TaxableTotal = 90m, TaxTotal = 9m, NetTotal = 100m };
            Assert.Throws<InvalidOperationException>(() => InvoiceTotalsContract.Validate(totals));
            totals.NetTotal = 99m;
            InvoiceTotalsContract.Validate(totals);
        }
    }

    public class LotRulesTests
    {
        /// <summary>
        /// Each id gives a distinct lot GUID, batch "B" + id and a receipt on day id of January
        /// 2026, all at a unit cost of 2.
        /// </summary>
        private static InventoryLotSnapshot Lot(int id, DateTime expiry, decimal quantity, bool recalled = false, string name = "Panadol")
        {
            return new InventoryLotSnapshot { LotId = new Guid(id, 0, 0, new byte[8]), MedicineName = name, BatchNumber = "B" + id, ExpiryDate = expiry, ReceivedAt = new DateTime(2026, 1, id), RemainingQuantity = quantity, UnitCost = 2m, IsRecalled = recalled };
        }

        [Fact]
        public void FefoTakesEarliestValidLotsFirst()
        {
            var today = new DateTime(2026, 6, 1);
            // Lot 1 expired yesterday, lot 4 is recalled and lot 5 is another medicine, which
            // leaves B3 (3 units, two months out) and B2 (5 units, six months out).
            var lots = new[] { Lot(1, today.AddDays(-1), 50m), Lot(2, today.AddMonths(6), 5m), Lot(3, today.AddMonths(2), 3m), Lot(4, today.AddMonths(1), 9m, recalled: true), Lot(5, today, 2m, name: "Other") };
            // Six units take all 3 of B3 first and then 3 of B2, and the lower-case name still
            // finds the Panadol lots.
            var allocation = FefoAllocator.Allocate("panadol", 6m, lots, today);
            Assert.Equal(new[] { "B3", "B2" }, allocation.Select(x => x.BatchNumber));
            Assert.Equal(new[] { 3m, 3m }, allocation.Select(x => x.Quantity));
            // Nine units exceed the 8 usable units, so the call fails instead of allocating part.
            Assert.Throws<InvalidOperationException>(() => FefoAllocator.Allocate("Panadol", 9m, lots, today));
        }

        [Fact]
        public void LotReturnsCannotExceedWhatWasSold()
        {
            var lot = new Guid(7, 0, 0, new byte[8]);
            // Two allocations of one lot add up to 3 sold, and 2 of them were already returned.
            var sold = new[] { new LotAllocation { LotId = lot, Quantity = 2m }, new LotAllocation { LotId = lot, Quantity = 1m } };
            var previous = new[] { new LotReturnRequest { LotId = lot, Quantity = 2m } };
            // One more unit fits the single remaining unit and comes back as one validated
            // request.
            Assert.Single(LotReturnValidator.Validate(sold, previous, new[] { new LotReturnRequest { LotId = lot, Quantity = 1m } }));
            // 1 + 0.5 in the same request is 1.5, over the 1 left, so the whole request is
            // refused.
            Assert.Throws<InvalidOperationException>(() => LotReturnValidator.Validate(sold, previous,
                new[] { new LotReturnRequest { LotId = lot, Quantity = 1m }, new LotReturnRequest { LotId = lot, Quantity = 0.5m } }));
        }
    }

    public class CommercialReturnTests
    {
        private static CommercialReturnSourceLine Source()
        {
            // 3 x 10.00 at 15% exclusive: gross 30.00, tax 4.50, net 34.50, cost 10.00
            return new CommercialReturnSourceLine { OriginalLineId = Guid.NewGuid(), MedicineName = "Panadol", Quantity = 3m, UnitPrice = 10m, TaxRate = 15m, TaxTotal = 4.50m, NetTotal = 34.50m, UnitCost = 3.3333m, CostTotal = 10m };
        }

        [Fact]
        public void PartialReturnsAreProRatedAndTheLastTakesTheRemainder()
        {
            // Each pass adds the calculated line to the posted list, so the next return is
            // measured against what was already returned.
            var source = Source();
            var posted = new List<CommercialReturnPostedLine>();
            var costs = new List<decimal>();
            for (int i = 0; i < 3; i++)
            {
                var line = CommercialReturnCalculator.CalculateLine(source, posted, 1m);
                // Every unit returns 34.50 / 3 = 11.50 of net.
                Assert.Equal(11.50m, line.NetTotal);
                costs.Add(line.CostTotal);
                posted.Add(new CommercialReturnPostedLine { Quantity = 1m, GrossTotal = line.GrossTotal, TaxTotal = line.TaxTotal, NetTotal = line.NetTotal, CostTotal = line.CostTotal });
            }
            // 10.00 of cost over three units rounds to 3.33 twice, and the last return takes the
            // rest, 10.00 − 6.66 = 3.34.
            Assert.Equal(new[] { 3.33m, 3.33m, 3.34m }, costs);
            // All three sold units are back, so a fourth return is refused.
            Assert.Throws<InvalidOperationException>(() => CommercialReturnCalculator.CalculateLine(source, posted, 1m));
        }

        [Fact]
        public void ReturnOfPartOfAUnitIsRefusedWithoutAUnitSnapshot()
        {
            // Half a unit is refused for this source line.
            Assert.Throws<InvalidOperationException>(() => CommercialReturnCalculator.CalculateLine(Source(), new CommercialReturnPostedLine[0], 0.5m));
        }

        [Fact]
        public void CreditNoteTotalsFollowTheContract()
        {
            var source = Source();
            // Two of the three units give gross 20 and net 23 (2 × 11.50); with no discount the
            // taxable total equals the gross.
            var line = CommercialReturnCalculator.CalculateLine(source, new CommercialReturnPostedLine[0], 2m);
            var totals = CommercialReturnCalculator.CalculateTotals(new[] { line });
            Assert.Equal(20m, totals.GrossTotal);
            Assert.Equal(23m, totals.NetTotal);
            Assert.Equal(20m, totals.TaxableTotal);
        }

        [Fact]
        public void DispositionAndCreditPolicies()
        {
            // Restocked and quarantined goods restore inventory value, damaged goods do not.
            Assert.True(CommercialReturnDispositionPolicy.RestoresInventoryValue(CommercialReturnDisposition.Restock));
            Assert.True(CommercialReturnDispositionPolicy.RestoresInventoryValue(CommercialReturnDisposition.Quarantine));
            Assert.False(CommercialReturnDispositionPolicy.RestoresInventoryValue(CommercialReturnDisposition.Damaged));
            // A padded "Credit" method with a blank customer is refused; a cash return needs no
            // customer, and a credit return naming one passes.
            Assert.Throws<InvalidOperationException>(() => CommercialReturnCreditPolicy.EnsureCustomerIsIdentified(" Credit ", " "));
            CommercialReturnCreditPolicy.EnsureCustomerIsIdentified("Cash", null);
            CommercialReturnCreditPolicy.EnsureCustomerIsIdentified("Credit", "C-1");
        }
    }
}
