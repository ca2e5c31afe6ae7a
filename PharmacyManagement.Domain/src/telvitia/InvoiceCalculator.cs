/*
 * Computes invoice totals with line discounts, an invoice-level discount and tax, splits that
 * discount across lines to the cent, allocates stock from lots by earliest expiry, checks lot
 * returns against what was sold, and parses GS1 DataMatrix text. In InvoiceTotalsCalculator,
 * Calculate validates the lines. CalculateAllocatedInvoiceDiscounts and CalculateLineTaxAmounts
 * call it first, then redo the per-line work with the same rounding so line figures reconcile with
 * the header. FefoAllocator builds LotAllocation records from InventoryLotSnapshot data, and
 * LotReturnValidator checks returns against that same type. Gs1DataMatrixParser reads bracketed or
 * raw input into Gs1DataMatrixData with a checked GTIN. Failures are reported by throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PharmacyManagement.Domain;

namespace telvitia
{
    /// <summary>
    /// Stateless. All money values are rounded to two decimals, midpoint away from zero, through
    /// Round. Every public method except Round runs its input through Calculate before doing its
    /// own work.
    /// </summary>
    internal static class InvoiceTotalsCalculator
    {
        /// <summary>
        /// Validates every line, sums rounded line gross and line discounts, takes the header
        /// discount as a percentage of what remains, spreads it over the lines, and computes each
        /// line's tax on its share. All lines must share the first line's PriceTaxMode. Example in
        /// Exclusive mode: one line of 2 × 50.00 with a 10.00 line discount and a 10% header
        /// discount gives gross 100.00, header discount 9.00, taxable 81.00, 15% tax 12.15 and net
        /// 93.15.
        /// </summary>
        public static InvoiceTotals Calculate(IEnumerable<CommercialInvoiceLine> lines, decimal invoiceDiscountPercent)
        {
            if (lines == null)
                throw new ArgumentNullException(nameof(lines));
            // The bounds are inclusive, so 0 means no header discount and 100 discounts the whole
            // amount left after line discounts.
            if (invoiceDiscountPercent < 0m || invoiceDiscountPercent > 100m)
                throw new InvalidOperationException("نسبة الخصم يجب أن تكون بين 0 و100.");

            // The input is materialized once because it is walked twice and indexed in step with
            // the allocation array.
            var items = lines.ToList();
            if (items.Count == 0)
                throw new InvalidOperationException("لا يمكن اعتماد فاتورة بلا بنود.");

            decimal gross = 0m, discount = 0m, taxTotal = 0m;
            var firstLine = items[0];
            // A null first line falls back to Exclusive here, but the loop below rejects it
            // straight away.
            var priceTaxMode = firstLine == null
                ? CommercialPriceTaxMode.Exclusive
                : firstLine.PriceTaxMode;
            foreach (var line in items)
            {
                // Quantity must be positive, while price and line discount may be zero. The tax
                // rate is limited to 0–100. Any line whose mode differs from the first line's
                // invalidates the whole invoice.
                if (line == null
                    || string.IsNullOrWhiteSpace(line.MedicineName)
                    || line.Quantity <= 0m
                    || line.UnitPrice < 0m
                    || line.LineDiscount < 0m
                    || line.TaxRatePercent < 0m
                    || line.TaxRatePercent > 100m
                    || line.PriceTaxMode != priceTaxMode)
                    throw new InvalidOperationException("يوجد بند فاتورة غير صالح أو يتبع سياسة ضريبة مختلفة عن بقية الفاتورة.");

                // Inputs must already be at their stored precision: two decimals for money, three
                // for quantity and four for tax rate. Extra precision throws instead of being
                // rounded away.
                EnsureMoneyScale(line.UnitPrice, "سعر البند");
                EnsureMoneyScale(line.LineDiscount, "خصم البند");
                EnsureScale(line.Quantity, 3, "كمية البند");
                EnsureScale(line.TaxRatePercent, 4, "نسبة الضريبة");

                // Line gross is rounded to cents before it is compared and summed, so 1.5 × 0.15 =
                // 0.225 becomes 0.23. Rejecting a discount above it keeps every line base
                // non-negative for the allocator.
                var lineGross = Round(line.Quantity * line.UnitPrice);
                if (line.LineDiscount > lineGross)
                    throw new InvalidOperationException("خصم البند لا يمكن أن يتجاوز قيمته.");
                gross += lineGross;
                discount += line.LineDiscount;
            }

            // Rounded once at invoice level: a base of 33.33 at 10% gives 3.333, which becomes
            // 3.33.
            decimal headerDiscount = Round((gross - discount) * invoiceDiscountPercent / 100m);
            // In Exclusive mode the taxable total is already known here. In Inclusive mode it
            // starts at zero and is built line by line below as each line's amount minus its
            // extracted tax.
            decimal taxableTotal = priceTaxMode == CommercialPriceTaxMode.Exclusive
                ? Round((gross - discount) - headerDiscount)
                : 0m;

            // Returns one amount per line, in the same order as items, summing exactly to
            // headerDiscount.
            var discountAllocations = AllocateInvoiceDiscounts(items, headerDiscount);
            for (var index = 0; index < items.Count; index++)
            {
                var line = items[index];
                // Recomputed with the same rounding as the first loop, so each line's base matches
                // the one the allocator used.
                var lineGross = Round(line.Quantity * line.UnitPrice);
                var lineNetBeforeHeaderDiscount = Round(lineGross - line.LineDiscount);
                decimal lineHeaderDiscount = discountAllocations[index];
                var lineTaxable = Round(lineNetBeforeHeaderDiscount - lineHeaderDiscount);
                // Inclusive mode extracts tax already inside the amount: 115.00 at 15% gives 115 ×
                // 15 / 115 = 15.00. Exclusive mode adds tax on top: 100.00 at 15% gives 15.00. Tax
                // is rounded per line, so TaxTotal is the sum of rounded line taxes, not the tax
                // on the total.
                var lineTax = priceTaxMode == CommercialPriceTaxMode.Inclusive
                    ? Round(lineTaxable * line.TaxRatePercent / (100m + line.TaxRatePercent))
                    : Round(lineTaxable * line.TaxRatePercent / 100m);
                taxTotal += lineTax;
                // This builds the Inclusive taxable total from the same rounded per-line figures
                // that make up TaxTotal.
                if (priceTaxMode == CommercialPriceTaxMode.Inclusive)
                    taxableTotal += Round(lineTaxable - lineTax);
            }

            // DiscountTotal combines line and header discounts. In Inclusive mode NetTotal is the
            // discounted amount, since tax is already inside it. In Exclusive mode it is taxable
            // plus tax.
            return new InvoiceTotals
            {
                PriceTaxMode = priceTaxMode,
                GrossTotal = Round(gross),
                DiscountTotal = Round(discount + headerDiscount),
                TaxableTotal = taxableTotal,
                TaxTotal = Round(taxTotal),
                NetTotal = priceTaxMode == CommercialPriceTaxMode.Inclusive
                    ? Round(gross - discount - headerDiscount)
                    : Round(taxableTotal + taxTotal)
            };
        }

        /// <summary>
        /// Midpoint away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where
        /// decimal.Round's default banker's rounding would give 2.34.
        /// </summary>
        public static decimal Round(decimal value)
        {
            return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Calls Calculate only to validate and discards its result. It then recomputes the header
        /// discount from the same base, the sum of rounded line gross minus line discount, so the
        /// returned shares equal those Calculate used.
        /// </summary>
        public static IReadOnlyList<decimal> CalculateAllocatedInvoiceDiscounts(IEnumerable<CommercialInvoiceLine> lines, decimal invoiceDiscountPercent)
        {
            // A null input is passed through so Calculate raises ArgumentNullException before
            // items is used.
            var items = lines == null ? null : lines.ToList();
            Calculate(items, invoiceDiscountPercent);

            var itemBases = items.Sum(x => Round(x.Quantity * x.UnitPrice) - x.LineDiscount);
            decimal headerDiscount = Round(itemBases * invoiceDiscountPercent / 100m);
            return AllocateInvoiceDiscounts(items, headerDiscount);
        }

        /// <summary>
        /// Splits invoiceDiscount in proportion to each line's base (rounded gross minus line
        /// discount) by largest remainder. Each exact share is floored to cents, then the leftover
        /// cents are handed out one at a time. The result sums exactly to invoiceDiscount, and no
        /// line gets more than its base.
        /// </summary>
        private static IReadOnlyList<decimal> AllocateInvoiceDiscounts(IList<CommercialInvoiceLine> lines, decimal invoiceDiscount)
        {
            var bases = lines.Select(x => Round(x.Quantity * x.UnitPrice) - x.LineDiscount).ToArray();
            var totalBase = bases.Sum();
            var result = new decimal[lines.Count];
            // A zero base or a zero discount leaves every line at 0.
            if (totalBase == 0m || invoiceDiscount == 0m)
                return result;
            // A discount equal to the whole base gives each line exactly its base, skipping the
            // proportional path.
            if (invoiceDiscount == totalBase)
                return bases;

            var remainders = new decimal[lines.Count];
            for (var index = 0; index < lines.Count; index++)
            {
                // Example: a 10.00 discount over three bases of 10.00 gives an exact share of
                // 3.333… each, floored to 3.33, with a remainder of about 0.00333.
                var exactShare = invoiceDiscount * (bases[index] / totalBase);
                result[index] = Math.Floor(exactShare * 100m) / 100m;
                remainders[index] = exactShare - result[index];
            }

            // The cents left after flooring; in that example 10.00 − 9.99 leaves one cent.
            var extraCents = decimal.ToInt32(Round(invoiceDiscount - result.Sum()) * 100m);
            // Only lines still below their base may take a cent, largest remainder first. Equal
            // remainders are settled by line content (ordinal name, tax rate, mode, quantity,
            // price, line discount) before position. In the example, the line whose name sorts
            // first ordinally gets 3.34.
            var order = Enumerable.Range(0, lines.Count)
                .Where(index => result[index] < bases[index])
                .OrderByDescending(index => remainders[index])
                .ThenBy(index => lines[index].MedicineName, StringComparer.Ordinal)
                .ThenBy(index => lines[index].TaxRatePercent)
                .ThenBy(index => lines[index].PriceTaxMode)
                .ThenBy(index => lines[index].Quantity)
                .ThenBy(index => lines[index].UnitPrice)
                .ThenBy(index => lines[index].LineDiscount)
                .ThenBy(index => index)
                .ToArray();
            // A negative count, or more leftover cents than eligible lines, means the discount
            // cannot be spread at cent precision.
            if (extraCents < 0 || extraCents > order.Length)
                throw new InvalidOperationException("تعذر توزيع خصم الفاتورة ضمن دقة العملة.");
            for (var index = 0; index < extraCents; index++)
                result[order[index]] += 0.01m;
            // Rechecks the invariants: the shares give the exact total, and each share lies
            // between zero and its line's base.
            if (result.Sum() != invoiceDiscount
                || Enumerable.Range(0, lines.Count).Any(index => result[index] < 0m || result[index] > bases[index]))
                throw new InvalidOperationException("توزيع الخصم لا يطابق حدود بنود الفاتورة.");
            return result;
        }

        /// <summary>
        /// Returns each line's tax in input order, using the same allocation and rounding as
        /// Calculate. It throws if the rounded sum differs from the header TaxTotal. Calculate has
        /// already required one shared tax mode, so reading each line's own mode gives the same
        /// branch.
        /// </summary>
        public static IReadOnlyList<decimal> CalculateLineTaxAmounts(
            IEnumerable<CommercialInvoiceLine> lines,
            decimal invoiceDiscountPercent)
        {
            var items = lines == null ? null : lines.ToList();
            var totals = Calculate(items, invoiceDiscountPercent);
            // This validates the lines again and yields the same allocation Calculate used
            // internally.
            var discountAllocations = CalculateAllocatedInvoiceDiscounts(items, invoiceDiscountPercent);
            var result = new List<decimal>();
            for (var index = 0; index < items.Count; index++)
            {
                var line = items[index];
                var gross = Round(line.Quantity * line.UnitPrice);
                var lineNetBeforeHeaderDiscount = Round(gross - line.LineDiscount);
                decimal lineHeaderDiscount = discountAllocations[index];
                var lineTaxable = Round(lineNetBeforeHeaderDiscount - lineHeaderDiscount);
                result.Add(
                    line.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                        ? Round(lineTaxable * line.TaxRatePercent / (100m + line.TaxRatePercent))
                        : Round(lineTaxable * line.TaxRatePercent / 100m));
            }
            if (Round(result.Sum()) != totals.TaxTotal)
                throw new InvalidOperationException("ضريبة بنود الفاتورة لا تطابق ضريبة الرأس.");
            return result;
        }

        /// <summary>
        /// Money fields allow two decimals.
        /// </summary>
        private static void EnsureMoneyScale(decimal value, string fieldName)
        {
            EnsureScale(value, 2, fieldName);
        }

        /// <summary>
        /// Passes when the value has no more than the given number of decimals. Trailing zeros
        /// don't matter, because decimal equality treats 1.50 and 1.5 as equal. At scale 2, 1.005
        /// rounds to 1.01, which differs, so it throws.
        /// </summary>
        private static void EnsureScale(decimal value, int scale, string fieldName)
        {
            if (value != decimal.Round(value, scale, MidpointRounding.AwayFromZero))
                throw new InvalidOperationException(fieldName + " يتجاوز الدقة المسموح بها.");
        }
    }

    /// <summary>
    /// Stock lot as seen by FefoAllocator. When RemainingCost is set, it is passed with
    /// RemainingQuantity to compute an allocation's CostTotal; when null, the allocation has no
    /// cost total.
    /// </summary>
    internal sealed class InventoryLotSnapshot
    {
        public Guid LotId { get; set; }
        public string MedicineName { get; set; }
        public string BatchNumber { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime ReceivedAt { get; set; }
        public decimal RemainingQuantity { get; set; }
        public decimal? RemainingCost { get; set; }
        public decimal UnitCost { get; set; }
        public bool IsRecalled { get; set; }

        /// <summary>
        /// String fields start empty rather than null.
        /// </summary>
        public InventoryLotSnapshot()
        {
            MedicineName = string.Empty;
            BatchNumber = string.Empty;
        }
    }

    /// <summary>
    /// Quantity taken from one lot for a sale, as produced by FefoAllocator and accepted by
    /// LotReturnValidator as the original sale.
    /// </summary>
    internal sealed class LotAllocation
    {
        public Guid LotId { get; set; }
        public string BatchNumber { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal? CostTotal { get; set; }
    }

    /// <summary>
    /// A lot and quantity. Used for new requests, for earlier returns, and as the merged validator
    /// output.
    /// </summary>
    internal sealed class LotReturnRequest
    {
        public Guid LotId { get; set; }
        public decimal Quantity { get; set; }
    }

    internal static class LotReturnValidator
    {
        /// <summary>
        /// Overload for a return with no earlier returns against the same sale.
        /// </summary>
        public static IReadOnlyList<LotReturnRequest> Validate(
            IEnumerable<LotAllocation> originalAllocations,
            IEnumerable<LotReturnRequest> returnRequests)
        {
            return Validate(originalAllocations, Enumerable.Empty<LotReturnRequest>(), returnRequests);
        }

        /// <summary>
        /// Checks that, for each lot, earlier returns plus this request never exceed what was sold.
        /// Each list is merged per LotId. The result holds one request per lot with its summed
        /// quantity, ordered by LotId. Example: a lot sold in allocations of 3 and 2 with 2 already
        /// returned accepts 3 (2 + 3 = 5) and rejects 3.5.
        /// </summary>
        public static IReadOnlyList<LotReturnRequest> Validate(
            IEnumerable<LotAllocation> originalAllocations,
            IEnumerable<LotReturnRequest> previousReturns,
            IEnumerable<LotReturnRequest> returnRequests)
        {
            if (originalAllocations == null || previousReturns == null || returnRequests == null)
                throw new ArgumentNullException("تخصيصات الدفعة مطلوبة.");

            var original = originalAllocations.ToList();
            var previous = previousReturns.ToList();
            var currentReturns = returnRequests.ToList();
            // The original allocations and the current requests must be non-empty; earlier returns
            // may be empty. Every entry needs a non-empty LotId and a positive quantity with at
            // most three decimals.
            if (original.Count == 0
                || original.Any(x => x == null || x.LotId == Guid.Empty || !IsValidQuantity(x.Quantity)))
                throw new InvalidOperationException("تخصيصات البيع الأصلية غير صالحة للمرتجع.");
            if (previous.Any(x => x == null || x.LotId == Guid.Empty || !IsValidQuantity(x.Quantity)))
                throw new InvalidOperationException("سجل المرتجعات السابق غير صالح.");
            if (currentReturns.Count == 0
                || currentReturns.Any(x => x == null || x.LotId == Guid.Empty || !IsValidQuantity(x.Quantity)))
                throw new InvalidOperationException("بنود المرتجع غير صالحة.");

            var sold = original
                .GroupBy(x => x.LotId)
                .ToDictionary(x => x.Key, x => x.Sum(y => y.Quantity));
            var returned = previous
                .GroupBy(x => x.LotId)
                .ToDictionary(x => x.Key, x => x.Sum(y => y.Quantity));
            // Several request lines for one lot are combined so the limit applies to their total.
            // Sorting by LotId fixes the output order.
            var requested = currentReturns
                .GroupBy(x => x.LotId)
                .Select(x => new LotReturnRequest { LotId = x.Key, Quantity = x.Sum(y => y.Quantity) })
                .OrderBy(x => x.LotId)
                .ToList();
            foreach (var request in requested)
            {
                // The merged total is rechecked with the same quantity rule.
                if (!IsValidQuantity(request.Quantity))
                    throw new InvalidOperationException("تجميع بند المرتجع يتجاوز دقة كمية المخزون.");
                decimal previousQuantity;
                decimal maximum;
                var alreadyReturned = returned.TryGetValue(request.LotId, out previousQuantity) ? previousQuantity : 0m;
                // A lot missing from the original sale throws, as does one where earlier plus
                // requested quantity exceeds the sold quantity. Returning exactly the remainder is
                // allowed.
                if (!sold.TryGetValue(request.LotId, out maximum)
                    || alreadyReturned + request.Quantity > maximum)
                    throw new InvalidOperationException("كمية المرتجع تتجاوز ما تم صرفه من الدفعة الأصلية.");
            }
            return requested;
        }

        /// <summary>
        /// Positive with at most three decimals: 0.125 passes, while 0.1255 and 0 fail.
        /// </summary>
        private static bool IsValidQuantity(decimal quantity)
        {
            return quantity > 0m && quantity == decimal.Round(quantity, 3, MidpointRounding.AwayFromZero);
        }
    }

    public static class CommercialInventoryOperationPolicy
    {
        /// <summary>
        /// Guard that throws when fullCommercialRequested is true and otherwise does nothing.
        /// </summary>
        public static void EnsureLegacyAggregateOperationAllowed(bool fullCommercialRequested)
        {
            if (fullCommercialRequested)
            {
                throw new InvalidOperationException(
                    "وضع البيع التجاري مطلوب؛ لا يمكن إجراء تسوية أو توريد أو صرف يدوي على الرصيد المجمع. استخدم عملية دفعات موثقة حتى لا تنفصل كمية الصنف عن التشغيلة.");
            }
        }
    }

    /// <summary>
    /// Covers a requested quantity from lots in order of earliest expiry date, returning one
    /// allocation per lot used.
    /// </summary>
    internal static class FefoAllocator
    {
        /// <summary>
        /// Eligible lots match the name case-insensitively, are not recalled, have stock, and
        /// expire on or after businessDate. Only calendar dates are compared, so a lot expiring on
        /// the business date is still usable. Equal expiry dates fall back to earlier ReceivedAt,
        /// then LotId. Example: needing 10, with lot A (earlier expiry, 4 left) and lot B (later,
        /// 20 left), gives A 4 and B 6. Short stock throws, so no partial result is returned.
        /// </summary>
        public static IReadOnlyList<LotAllocation> Allocate(
            string medicineName,
            decimal requiredQuantity,
            IEnumerable<InventoryLotSnapshot> lots,
            DateTime businessDate)
        {
            if (string.IsNullOrWhiteSpace(medicineName))
                throw new ArgumentException("اسم الدواء مطلوب.", nameof(medicineName));
            if (requiredQuantity <= 0m)
                throw new ArgumentOutOfRangeException(nameof(requiredQuantity));
            if (lots == null)
                throw new ArgumentNullException(nameof(lots));

            var remaining = requiredQuantity;
            var result = new List<LotAllocation>();
            var materializedLots = lots.ToList();
            if (materializedLots.Any(x => x == null))
                throw new InvalidOperationException("توجد دفعة غير صالحة.");
            // Only non-empty LotIds are checked for duplicates; several lots with an empty LotId
            // are accepted.
            if (materializedLots
                .Where(x => x.LotId != Guid.Empty)
                .GroupBy(x => x.LotId)
                .Any(x => x.Count() > 1))
                throw new InvalidOperationException("تكرار معرف الدفعة يمنع التخصيص الآمن.");

            foreach (var lot in materializedLots
                .Where(x =>
                    string.Equals(x.MedicineName, medicineName, StringComparison.OrdinalIgnoreCase)
                    && !x.IsRecalled
                    && x.ExpiryDate.Date >= businessDate.Date
                    && x.RemainingQuantity > 0m)
                .OrderBy(x => x.ExpiryDate.Date)
                .ThenBy(x => x.ReceivedAt)
                .ThenBy(x => x.LotId))
            {
                // Takes the whole lot or only what is still needed, whichever is smaller.
                var selectedQuantity = Math.Min(remaining, lot.RemainingQuantity);
                result.Add(new LotAllocation
                {
                    LotId = lot.LotId,
                    BatchNumber = lot.BatchNumber,
                    Quantity = selectedQuantity,
                    UnitCost = lot.UnitCost,
                    CostTotal = lot.RemainingCost.HasValue
                        ? MedicineUnitCostCalculator.AllocateRemaining(
                            lot.RemainingCost.Value,
                            (int)lot.RemainingQuantity,
                            (int)selectedQuantity)
                        : (decimal?)null
                });
                remaining -= selectedQuantity;
                // Stops as soon as the quantity is covered, so later lots get no allocation.
                if (remaining == 0m)
                    break;
            }

            if (remaining != 0m)
                throw new InvalidOperationException("لا توجد كمية صالحة وغير مستدعاة كافية في الدفعات المسجلة.");
            return result;
        }
    }

    internal sealed class Gs1DataMatrixData
    {
        public string Gtin { get; set; }
        public string BatchNumber { get; set; }
        public string SerialNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
    }

    internal static class Gs1DataMatrixParser
    {
        /// <summary>
        /// Parses the bracketed form, such as (01)00000000000017(10)ABC. Trimmed input not starting
        /// with '(' goes to ParseRaw instead. Application identifiers other than 01, 10, 17 and 21
        /// are accepted and ignored, a repeat of any of those four throws, and a GTIN is required.
        /// </summary>
        public static Gs1DataMatrixData ParseHumanReadable(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                throw new ArgumentException("رمز GS1 مطلوب.", nameof(input));

            var value = input.Trim();
            if (!value.StartsWith("(", StringComparison.Ordinal))
                return ParseRaw(value);

            var result = new Gs1DataMatrixData();
            var index = 0;
            while (index < value.Length)
            {
                if (value[index] != '(')
                    throw new FormatException("صيغة GS1 غير مدعومة؛ استخدم معرفات التطبيق بين أقواس مثل (01).");

                var closing = value.IndexOf(')', index + 1);
                if (closing < 0)
                    throw new FormatException("معرف تطبيق GS1 غير مكتمل.");

                // The identifier is the text inside the brackets. The value runs up to the next
                // '(' or the end, so a value cannot itself contain '('.
                var application = value.Substring(index + 1, closing - index - 1);
                var nextOpening = value.IndexOf('(', closing + 1);
                var fieldValue = value.Substring(
                    closing + 1,
                    (nextOpening < 0 ? value.Length : nextOpening) - closing - 1);
                if (string.IsNullOrWhiteSpace(fieldValue))
                    throw new FormatException("قيمة معرف GS1 " + application + " فارغة.");
                if ((application == "01" && !string.IsNullOrWhiteSpace(result.Gtin))
                    || (application == "10" && !string.IsNullOrWhiteSpace(result.BatchNumber))
                    || (application == "21" && !string.IsNullOrWhiteSpace(result.SerialNumber))
                    || (application == "17" && result.ExpiryDate.HasValue))
                    throw new FormatException("تكرار معرف التطبيق GS1 " + application + " غير مسموح.");
                if (application == "01")
                    result.Gtin = ValidateGtin(fieldValue);
                else if (application == "10")
                    result.BatchNumber = fieldValue;
                else if (application == "21")
                    result.SerialNumber = fieldValue;
                else if (application == "17")
                    result.ExpiryDate = ParseGs1Expiry(fieldValue);
                // Moves to the next '('; after the last field, the index reaches the end and the
                // loop stops.
                index = nextOpening < 0 ? value.Length : nextOpening;
            }

            if (string.IsNullOrWhiteSpace(result.Gtin))
                throw new FormatException("رمز GS1 يجب أن يحتوي على GTIN (01).");
            return result;
        }

        /// <summary>
        /// Raw form: a two-digit identifier directly followed by its value. 01 and 17 have fixed
        /// lengths of 14 and 6. 10 and 21 are variable and end at the next group separator U+001D
        /// or the end of input. Any other identifier throws. Example: 0100000000000017 followed by
        /// 10ABC yields that GTIN and batch ABC.
        /// </summary>
        private static Gs1DataMatrixData ParseRaw(string value)
        {
            var index = 0;
            var result = new Gs1DataMatrixData();
            while (index < value.Length)
            {
                // Group separators are skipped wherever they appear between fields.
                if (value[index] == '\u001d')
                {
                    index++;
                    continue;
                }
                if (index + 2 > value.Length)
                    throw new FormatException("صيغة GS1 الخام غير مكتملة.");
                var application = value.Substring(index, 2);
                index += 2;
                if (application == "01")
                {
                    if (index + 14 > value.Length)
                        throw new FormatException("GTIN (01) غير مكتمل.");
                    result.Gtin = ValidateGtin(value.Substring(index, 14));
                    index += 14;
                }
                else if (application == "17")
                {
                    if (index + 6 > value.Length)
                        throw new FormatException("تاريخ الانتهاء (17) غير مكتمل.");
                    result.ExpiryDate = ParseGs1Expiry(value.Substring(index, 6));
                    index += 6;
                }
                else if (application == "10" || application == "21")
                {
                    var separator = value.IndexOf(
                        '\u001d',
                        index);
                    if (separator < 0)
                        separator = value.Length;
                    var fieldValue = value.Substring(index, separator - index);
                    if (string.IsNullOrWhiteSpace(fieldValue))
                        throw new FormatException("قيمة GS1 " + application + " فارغة.");
                    if (application == "10")
                        result.BatchNumber = fieldValue;
                    else
                        result.SerialNumber = fieldValue;
                    // The index is left on the separator, or at the end, and the loop skips it on
                    // its next pass.
                    index = separator;
                }
                else
                {
                    throw new FormatException("معرف التطبيق GS1 " + application + " غير مدعوم في قارئ الدواء.");
                }
            }
            if (string.IsNullOrWhiteSpace(result.Gtin))
                throw new FormatException("رمز GS1 يجب أن يحتوي على GTIN (01).");
            return result;
        }

        /// <summary>
        /// Mod-10 check: over the first 13 digits read right to left, weights alternate 3, 1, 3…,
        /// and the check digit (10 − sum mod 10) mod 10 must equal the 14th digit. For
        /// 00000000000017, only the 13th digit counts: 1 × 3 = 3, so the check digit is 7, which
        /// matches.
        /// </summary>
        private static string ValidateGtin(string value)
        {
            // Exactly 14 ASCII digits are required, so shorter codes are rejected unless padded to
            // 14.
            if (value == null || value.Length != 14 || value.Any(x => x < '0' || x > '9'))
                throw new FormatException("GTIN يجب أن يحتوي على 14 رقماً.");
            var sum = 0;
            for (var index = 0; index < 13; index++)
                sum += (value[12 - index] - '0') * (index % 2 == 0 ? 3 : 1);
            var expectedCheckDigit = (10 - (sum % 10)) % 10;
            if (expectedCheckDigit != value[13] - '0')
                throw new FormatException("رقم تحقق GTIN غير صالح.");
            return value;
        }

        /// <summary>
        /// Reads YYMMDD as the year 2000 + YY. NumberStyles.None rejects signs and spaces. Day 00
        /// means the month's last day, so month 02 with day 00 gives the 28th or 29th depending on
        /// the year. A day that passes the 1–31 check but does not exist in that month makes
        /// DateTime throw, which is rethrown as FormatException.
        /// </summary>
        private static DateTime ParseGs1Expiry(string yyMMdd)
        {
            int year;
            int month;
            int day;
            if (yyMMdd == null
                || yyMMdd.Length != 6
                || !int.TryParse(yyMMdd.Substring(0, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out year)
                || !int.TryParse(yyMMdd.Substring(2, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out month)
                || !int.TryParse(yyMMdd.Substring(4, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out day)
                || month < 1
                || month > 12
                || day < 0
                || day > 31)
            {
                throw new FormatException("تاريخ انتهاء GS1 (17) غير صالح.");
            }
            var fullYear = 2000 + year;
            if (day == 0)
                return new DateTime(fullYear, month, DateTime.DaysInMonth(fullYear, month));
            try
            {
                return new DateTime(fullYear, month, day);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new FormatException("تاريخ انتهاء GS1 (17) غير صالح.");
            }
        }
    }

    /// <summary>
    /// Figures of an original sale line that a commercial return refers to.
    /// </summary>
    internal sealed class CommercialReturnSourceLine
    {
        public Guid OriginalLineId { get; set; }
        public string MedicineName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public MedicineUnitSelection Unit { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal NetTotal { get; set; }
        public decimal UnitCost { get; set; }
        public decimal CostTotal { get; set; }
        public CommercialPriceTaxMode PriceTaxMode { get; set; }

        /// <summary>
        /// Defaults to an empty name and Exclusive mode, the same mode Calculate falls back to for
        /// a null first line.
        /// </summary>
        public CommercialReturnSourceLine()
        {
            MedicineName = string.Empty;
            PriceTaxMode = CommercialPriceTaxMode.Exclusive;
        }
    }

    /// <summary>
    /// Amounts recorded for one posted return line. BaseQuantity is optional and whole-numbered,
    /// while Quantity is decimal.
    /// </summary>
    internal sealed class CommercialReturnPostedLine
    {
        public int? BaseQuantity { get; set; }
        public decimal Quantity { get; set; }
        public decimal GrossTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal NetTotal { get; set; }
        public decimal CostTotal { get; set; }
    }
}
