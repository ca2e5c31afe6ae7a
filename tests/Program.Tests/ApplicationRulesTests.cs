// Rules of 004 that the dashboard and invoice-import jobs rest on.
using System;
using System.Linq;
using PharmacyManagement.Application;
using Xunit;

namespace Program.Tests
{
    public class DashboardTests
    {
        /// <summary>
        /// Every fact falls on the same business day in currency "yer" with a movement count of
        /// one, so only source, revenue, seller, mover and attribution issue vary between cases.
        /// </summary>
        private static DashboardFinancialFact Fact(string source, decimal revenue, string seller, string actor, string issue = null)
        {
            return new DashboardFinancialFact { BusinessDay = new DateTime(2026, 3, 1), SourceType = source, Revenue = revenue, OriginalSeller = seller, MovementActor = actor, AttributionIssue = issue, CurrencyCode = "yer", MovementCount = 1 };
        }

        [Fact]
        public void SalesAreCreditedToTheSellerOrToWhoeverMovedThem()
        {
            // Ali's net of 60 is 100 − 40. The 10 carrying an attribution issue stays out of his
            // figures, while the return still counts against him as seller even though Sara moved
            // it.
            var facts = new[] { Fact("SalesInvoice", 100m, "Ali", "Ali"), Fact("CommercialSalesReturn", -40m, "Ali", "Sara"), Fact("SalesInvoice", 10m, "Ali", "Ali", issue: "seller unknown") };
            // The lower-case filter "ali" still finds seller "Ali", so the expected seller match
            // ignores case.
            var seller = DashboardFinancialProjection.Summarize(facts, DashboardAttributionMode.SellerPerformance, "ali").Single();
            Assert.Equal(60m, seller.NetRevenue);
            Assert.Equal(40m, seller.ReversedRevenue);
            // An empty filter still yields one summary row, where the flagged fact shows up as the
            // single unattributed movement.
            var all = DashboardFinancialProjection.Summarize(facts, DashboardAttributionMode.SellerPerformance, "").Single();
            Assert.Equal(1, all.UnattributedCount);
            // In mover mode the same return is credited to Sara, so her net is the negative 40.
            var mover = DashboardFinancialProjection.Summarize(facts, DashboardAttributionMode.MovementOperator, "Sara").Single();
            Assert.Equal(-40m, mover.NetRevenue);
            // An undefined mode value is rejected rather than falling back to a default.
            Assert.Throws<ArgumentOutOfRangeException>(() => DashboardFinancialProjection.Summarize(facts, (DashboardAttributionMode)7, ""));
        }
    }

    public class InvoiceImportTests
    {
        private static InvoiceImportRow Row(string id, ImportedInvoiceKind kind, string currency = "usd", string payment = "", int line = 1)
        {
            return new InvoiceImportRow { SourceInvoiceId = id, Kind = kind, LineNumber = line, InvoiceDate = new DateTime(2026, 1, 5), PartyName = "Client", MedicineName = "Panadol", CurrencyCode = currency, Quantity = 2, UnitPrice = 1.5m, PaymentMethod = payment };
        }

        [Fact]
        public void RowsBecomeOneCandidatePerInvoiceAndKind()
        {
            // "A-1" and "a-1" merge into one sale with two lines because the id match ignores
            // case, while the purchase with the same id stays apart; the padded " Legacy " source
            // is accepted and "usd" comes back as "USD".
            var candidates = InvoiceImportValidation.Validate(InvoiceImportMode.Draft, " Legacy ", new[] { Row("A-1", ImportedInvoiceKind.Sale), Row("a-1", ImportedInvoiceKind.Sale, line: 2), Row("A-1", ImportedInvoiceKind.Purchase) });
            Assert.Equal(2, candidates.Single(c => c.Kind == ImportedInvoiceKind.Sale).Lines.Count);
            Assert.Equal(2, candidates.Count);
            Assert.All(candidates, c => Assert.Equal(InvoiceImportMode.Draft, c.Mode));
            Assert.Equal("USD", candidates[0].Lines[0].CurrencyCode);
        }

        [Fact]
        public void BadRowsStopTheWholeBatch()
        {
            Assert.Throws<ArgumentException>(() => InvoiceImportValidation.Validate((InvoiceImportMode)0, "Legacy", new[] { Row("A-1", ImportedInvoiceKind.Sale) }));
            Assert.Throws<InvalidOperationException>(() => InvoiceImportValidation.Validate(InvoiceImportMode.Draft, "Legacy", new[] { Row("A-1", ImportedInvoiceKind.Sale, currency: "US1") }));
            Assert.Throws<InvalidOperationException>(() => InvoiceImportValidation.Validate(InvoiceImportMode.Draft, "Legacy", new[] { Row("A-1", ImportedInvoiceKind.Sale, payment: "Card") }));
            Assert.Throws<InvalidOperationException>(() => InvoiceImportValidation.Validate(InvoiceImportMode.Draft, "Legacy", new[] { Row("A-1", ImportedInvoiceKind.Sale), Row("a-1", ImportedInvoiceKind.Sale) }));
        }
    }
}
