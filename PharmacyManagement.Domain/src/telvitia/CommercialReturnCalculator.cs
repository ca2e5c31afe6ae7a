/*
 * Computes the money amounts for returning part or all of a previously sold invoice line. Each
 * result is checked against the original line's snapshot and against the returns already posted
 * for it. CalculateLine works in entered units: a partial return gets a pro-rata share, and the
 * last return takes exactly what remains. CalculateBaseLine works in whole base units of the
 * line's unit selection and allocates only the still-unreturned amounts; once a base-unit return
 * exists, CalculateLine refuses the line. CalculateTotals sums calculated lines into one credit
 * note of a single tax mode. Small policy classes decide whether a disposition restores inventory
 * value, require a customer for credit refunds, and derive the effective tax rate from a country
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace telvitia
{
    /// <summary>
    /// With Exclusive prices, tax is added on top of the taxable amount; with Inclusive prices, tax
    /// is already contained, so net equals gross minus discount and tax is extracted from it.
    /// </summary>
    internal enum CommercialPriceTaxMode
    {
        Exclusive = 0,
        Inclusive = 1
    }

    /// <summary>
    /// Restock and Quarantine restore inventory value under CommercialReturnDispositionPolicy;
    /// Damaged does not.
    /// </summary>
    internal enum CommercialReturnDisposition
    {
        Restock = 0,
        Quarantine = 1,
        Damaged = 2
    }

    /// <summary>
    /// Immutable result of one return calculation; the calculator validates the amounts before it
    /// constructs one.
    /// </summary>
    internal sealed class CommercialReturnCalculatedLine
    {
        public Guid OriginalLineId { get; private set; }
        public string MedicineName { get; private set; }
        public decimal Quantity { get; private set; }
        public decimal UnitPrice { get; private set; }
        public PharmacyManagement.Domain.MedicineUnitSelection Unit { get; private set; }
        public PharmacyManagement.Domain.MedicineUnitSelection OriginalUnit { get; private set; }
        public bool UsesBaseQuantity { get; private set; }
        public int BaseQuantity { get; private set; }
        /// <summary>
        /// For base-unit returns, Quantity counts base units while UnitPrice stays per original
        /// unit, so this gives how many base units one priced unit holds; for other returns it is
        /// 1.
        /// </summary>
        public int PriceBaseQuantity { get { return UsesBaseQuantity ? OriginalUnit.BaseUnitsPerUnit : 1; } }
        public decimal GrossTotal { get; private set; }
        public decimal DiscountTotal { get; private set; }
        public decimal TaxRate { get; private set; }
        public decimal TaxTotal { get; private set; }
        public decimal NetTotal { get; private set; }
        public decimal UnitCost { get; private set; }
        public decimal CostTotal { get; private set; }
        public CommercialPriceTaxMode PriceTaxMode { get; private set; }

        internal CommercialReturnCalculatedLine(CommercialReturnSourceLine source, decimal quantity,
            decimal grossTotal, decimal discountTotal, decimal taxTotal, decimal netTotal, decimal costTotal,
            bool usesBaseQuantity = false)
        {
            OriginalLineId = source.OriginalLineId;
            MedicineName = source.MedicineName;
            Quantity = quantity;
            UnitPrice = source.UnitPrice;
            UsesBaseQuantity = usesBaseQuantity;
            OriginalUnit = source.Unit;
            // A base-unit return has no Unit because its Quantity is not in entered units; a
            // unit-based return rescales the original selection to the returned quantity.
            Unit = usesBaseQuantity || source.Unit == null ? null : source.Unit.WithQuantity(quantity);
            // Without a unit selection the quantity is cast to int; IsValidQuantity only admits
            // whole numbers in that case, so the cast drops no fraction.
            BaseQuantity = usesBaseQuantity ? (int)quantity : (Unit == null ? (int)quantity : Unit.BaseQuantity);
            GrossTotal = grossTotal;
            DiscountTotal = discountTotal;
            TaxRate = source.TaxRate;
            TaxTotal = taxTotal;
            NetTotal = netTotal;
            UnitCost = source.UnitCost;
            CostTotal = costTotal;
            PriceTaxMode = source.PriceTaxMode;
        }

        internal CommercialInvoiceLine ToCreditNoteLine()
        {
            // Base-unit returns are priced per original unit (see PriceBaseQuantity), so they
            // throw here instead of producing a credit-note line.
            if (UsesBaseQuantity)
                throw new InvalidOperationException("إرسال هذا المرتجع إلكترونياً موقوف حتى يدعم المزود أساس سعر العبوة؛ المستند المحلي محفوظ.");
            // LineDiscount receives the discount amount for the returned quantity, not a rate;
            // TaxRatePercent is the source rate on a 0–100 scale.
            return new CommercialInvoiceLine
            {
                MedicineName = MedicineName,
                Quantity = Quantity,
                UnitPrice = UnitPrice,
                Unit = Unit,
                LineDiscount = DiscountTotal,
                TaxRatePercent = TaxRate,
                PriceTaxMode = PriceTaxMode
            };
        }
    }

    /// <summary>
    /// Records a return counted in base units of an original line's unit selection.
    /// </summary>
    internal sealed class CommercialReturnBaseSnapshot
    {
        internal Guid OriginalLineId { get; private set; }
        internal string MedicineName { get; private set; }
        internal PharmacyManagement.Domain.MedicineUnitSelection OriginalUnit { get; private set; }
        internal int BaseQuantity { get; private set; }
        internal string UnitName { get { return "وحدة أساسية من " + OriginalUnit.Name; } }
        internal int PriceBaseQuantity { get { return OriginalUnit.BaseUnitsPerUnit; } }

        internal CommercialReturnBaseSnapshot(Guid sourceLine, string medicine,
            PharmacyManagement.Domain.MedicineUnitSelection source, int quantity)
        {
            // Rejects an empty line id, a blank medicine name, a missing unit, and any count
            // outside 1 through source.BaseQuantity.
            if (sourceLine == Guid.Empty || string.IsNullOrWhiteSpace(medicine) || source == null || quantity <= 0 || quantity > source.BaseQuantity)
                throw new InvalidOperationException("لقطة المرتجع الأساسي غير صالحة.");
            OriginalLineId = sourceLine;
            MedicineName = medicine;
            OriginalUnit = source;
            BaseQuantity = quantity;
        }
    }

    internal static class CommercialReturnCalculator
    {
        internal static CommercialReturnCalculatedLine CalculateLine(CommercialReturnSourceLine source,
            IEnumerable<CommercialReturnPostedLine> priorReturns, decimal requestedQuantity)
        {
            // With no lot cost, the cost is prorated from the source line's CostTotal, or the
            // exact remainder on the final return.
            return CalculateLine(source, priorReturns, requestedQuantity, null);
        }

        internal static CommercialReturnCalculatedLine CalculateLine(CommercialReturnSourceLine source,
            IEnumerable<CommercialReturnPostedLine> priorReturns, decimal requestedQuantity,
            decimal? returnedLotCost)
        {
            ValidateSource(source);
            if (priorReturns == null) throw new ArgumentNullException("priorReturns");
            if (!IsValidQuantity(source, requestedQuantity))
                throw new InvalidOperationException("مسار البيع التجاري الحالي يدعم إرجاع عبوات كاملة فقط.");
            // Materialized once because the priors are enumerated several times below.
            List<CommercialReturnPostedLine> priors = priorReturns.ToList();
            // Each prior must have a quantity that is valid under the source's unit, and no
            // negative amounts.
            if (priors.Any(x => x == null || !IsValidQuantity(source, x.Quantity) || x.GrossTotal < 0 || x.DiscountTotal < 0 ||
                x.TaxTotal < 0 || x.NetTotal < 0 || x.CostTotal < 0))
                throw new InvalidOperationException("سجل المرتجعات السابق للسطر غير صالح.");

            decimal fullGross = Gross(source);
            decimal priorQuantity = 0m;
            foreach (CommercialReturnPostedLine prior in priors)
            {
                // A prior counted in base units cannot be added to entered-unit quantities, so any
                // such prior forces the caller onto CalculateBaseLine.
                if (prior.BaseQuantity.HasValue)
                    throw new InvalidOperationException("يوجد مرتجع سابق بالعدد الأساسي؛ استخدم العدد الأساسي لبقية مرتجعات هذا السطر.");
                priorQuantity += prior.Quantity;
            }
            decimal remainingQuantity = source.Quantity - priorQuantity;
            // Example: a source quantity of 5 with priors of 2 and 1 leaves 2; a request of 3
            // throws, and a request of 2 becomes the final return.
            if (remainingQuantity <= 0m || requestedQuantity > remainingQuantity)
                throw new InvalidOperationException("كمية المرتجع تتجاوز الكمية المتبقية من سطر البيع الأصلي.");
            decimal grossUsed = priors.Sum(x => x.GrossTotal), discountUsed = priors.Sum(x => x.DiscountTotal), taxUsed = priors.Sum(x => x.TaxTotal), netUsed = priors.Sum(x => x.NetTotal), costUsed = priors.Sum(x => x.CostTotal);
            // Cumulative credited amounts above the snapshot mean the history is inconsistent.
            if (grossUsed > fullGross || discountUsed > source.DiscountTotal || taxUsed > source.TaxTotal || netUsed > source.NetTotal || costUsed > source.CostTotal)
                throw new InvalidOperationException("القيم التراكمية للمرتجعات تتجاوز لقطة سطر البيع الأصلي.");
            // The final return takes the exact remainder instead of a prorated figure, so rounding
            // leftovers land here and all returns together equal the original line.
            bool finalReturn = requestedQuantity == remainingQuantity;
            // Example: a gross of 12 over quantity 4 with priors of gross 9 returning 3 units; a
            // final request of 1 takes 12 − 9 = 3.
            decimal gross = finalReturn ? fullGross - grossUsed : ProRate(fullGross, requestedQuantity, source.Quantity);
            decimal discount = finalReturn ? source.DiscountTotal - discountUsed : ProRate(source.DiscountTotal, requestedQuantity, source.Quantity);
            decimal tax = finalReturn ? source.TaxTotal - taxUsed : ProRate(source.TaxTotal, requestedQuantity, source.Quantity);
            decimal net = finalReturn ? source.NetTotal - netUsed : ProRate(source.NetTotal, requestedQuantity, source.Quantity);
            // A supplied lot cost overrides proration but is still bounded by the unreturned cost,
            // and it must equal that cost exactly on the final return.
            decimal cost = returnedLotCost.HasValue
                ? InvoiceTotalsCalculator.Round(returnedLotCost.Value)
                : (finalReturn ? source.CostTotal - costUsed : ProRate(source.CostTotal, requestedQuantity, source.Quantity));
            if (cost < 0m || cost > source.CostTotal - costUsed ||
                (finalReturn && cost != source.CostTotal - costUsed))
                throw new InvalidOperationException("تكلفة دفعات المرتجع لا تطابق الجزء المتبقي من سطر البيع الأصلي.");
            // A partial return must reproduce the rate-derived tax and net exactly; the final
            // return only needs gross minus discount to match net (Inclusive) or net minus tax
            // (Exclusive).
            ValidateReturnEquation(source, requestedQuantity, gross, discount, tax, net, cost, finalReturn);
            return new CommercialReturnCalculatedLine(source, requestedQuantity, gross, discount, tax, net, cost);
        }

        /// <summary>
        /// Returns a whole count of base units, allocating from the amounts still unreturned after
        /// every prior, whichever unit basis the priors used.
        /// </summary>
        internal static CommercialReturnCalculatedLine CalculateBaseLine(CommercialReturnSourceLine source,
            IEnumerable<CommercialReturnPostedLine> priorReturns, int requestedBaseQuantity, decimal returnedLotCost)
        {
            ValidateSource(source);
            if (source.Unit == null || requestedBaseQuantity <= 0 || priorReturns == null)
                throw new InvalidOperationException("المرتجع الأساسي يتطلب لقطة وحدة أصلية وعدداً صحيحاً موجباً.");
            List<CommercialReturnPostedLine> priors = priorReturns.ToList();
            if (priors.Any(x => x == null || x.GrossTotal < 0 || x.DiscountTotal < 0 || x.TaxTotal < 0 ||
                x.NetTotal < 0 || x.CostTotal < 0))
                throw new InvalidOperationException("سجل المرتجع غير صالح.");
            int priorBase = 0;
            foreach (CommercialReturnPostedLine prior in priors)
            {
                // A prior without a base count is converted from its entered quantity using the
                // unit's base units per unit; checked arithmetic raises OverflowException instead
                // of wrapping.
                int line = (prior.BaseQuantity ?? PharmacyManagement.Domain.MedicineUnitCalculator.ToBaseQuantity(prior.Quantity, source.Unit.BaseUnitsPerUnit));
                if (line <= 0) throw new InvalidOperationException("كمية مرتجع سابقة غير صالحة.");
                priorBase = checked(priorBase + line);
            }
            // Example: for a unit whose BaseQuantity is 30, priors counting 10 leave 20, so a
            // request of 20 is final and a request of 21 throws.
            int remainingBase = checked(source.Unit.BaseQuantity - priorBase);
            if (remainingBase <= 0 || requestedBaseQuantity > remainingBase)
                throw new InvalidOperationException("العدد الأساسي يتجاوز المتبقي من البيع الأصلي.");
            // These are the amounts still unreturned; a negative value, or a discount above the
            // gross, means the priors overdraw the original line.
            decimal fullGross = Gross(source) - priors.Sum(x => x.GrossTotal);
            decimal fullDiscount = source.DiscountTotal - priors.Sum(x => x.DiscountTotal);
            decimal fullTax = source.TaxTotal - priors.Sum(x => x.TaxTotal);
            decimal fullNet = source.NetTotal - priors.Sum(x => x.NetTotal);
            decimal fullCost = source.CostTotal - priors.Sum(x => x.CostTotal);
            if (fullGross < 0 || fullDiscount < 0 || fullTax < 0 || fullNet < 0 || fullCost < 0 || fullDiscount > fullGross)
                throw new InvalidOperationException("مبالغ المرتجع السابق تتجاوز أصل الفاتورة.");
            bool finalReturn = requestedBaseQuantity == remainingBase;
            // Each remaining amount is allocated for requestedBaseQuantity out of the
            // remainingBase units.
            decimal gross = PharmacyManagement.Domain.MedicineUnitCostCalculator.AllocateRemaining(fullGross, remainingBase, requestedBaseQuantity);
            decimal discount = PharmacyManagement.Domain.MedicineUnitCostCalculator.AllocateRemaining(fullDiscount, remainingBase, requestedBaseQuantity);
            decimal tax = PharmacyManagement.Domain.MedicineUnitCostCalculator.AllocateRemaining(fullTax, remainingBase, requestedBaseQuantity);
            // Net is rebuilt from the allocated pieces rather than allocated on its own, so the
            // line equation holds for a partial return.
            decimal net = source.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                ? InvoiceTotalsCalculator.Round(gross - discount)
                : InvoiceTotalsCalculator.Round(gross - discount + tax);
            // The final return takes every remainder outright, which absorbs any rounding from
            // allocation.
            if (finalReturn)
            {
                gross = fullGross; discount = fullDiscount; tax = fullTax; net = fullNet;
            }
            // Tax is not recomputed from the rate here. Only the bounds against the remainders and
            // the equation between gross, discount, tax and net are enforced; Inclusive mode also
            // requires tax not above net, and the lot cost must be exact on the final return.
            if (discount > gross || tax < 0m || net < 0m || net > fullNet || returnedLotCost < 0m || returnedLotCost > fullCost ||
                (finalReturn && returnedLotCost != fullCost) ||
                (source.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                    ? (gross - discount != net || tax > net)
                    : (gross - discount + tax != net)))
                throw new InvalidOperationException("توزيع مبالغ المرتجع الأساسي لا يحفظ معادلة وأصل الفاتورة.");
            // Passing true marks Quantity as base units, which leaves Unit null on the result.
            return new CommercialReturnCalculatedLine(source, requestedBaseQuantity, gross, discount, tax, net, returnedLotCost, true);
        }

        /// <summary>
        /// Sums calculated lines into one credit note. A null or empty list, any null line, or
        /// mixed tax modes throw. Example: Exclusive lines with net 11.5 and 23 and tax 1.5 and 3
        /// give net 34.5, tax 4.5 and taxable 30.
        /// </summary>
        internal static InvoiceTotals CalculateTotals(IEnumerable<CommercialReturnCalculatedLine> lines)
        {
            List<CommercialReturnCalculatedLine> values = lines == null ? null : lines.ToList();
            if (values == null || values.Count == 0 || values.Any(x => x == null))
                throw new InvalidOperationException("لا يمكن اعتماد إشعار دائن بلا بنود مرتجع.");
            CommercialPriceTaxMode mode = values[0].PriceTaxMode;
            if (values.Any(x => x.PriceTaxMode != mode))
                throw new InvalidOperationException("لا يمكن خلط سياسات الضريبة في إشعار دائن واحد.");
            var totals = new InvoiceTotals
            {
                PriceTaxMode = mode,
                GrossTotal = InvoiceTotalsCalculator.Round(values.Sum(x => x.GrossTotal)),
                DiscountTotal = InvoiceTotalsCalculator.Round(values.Sum(x => x.DiscountTotal)),
                TaxTotal = InvoiceTotalsCalculator.Round(values.Sum(x => x.TaxTotal)),
                NetTotal = InvoiceTotalsCalculator.Round(values.Sum(x => x.NetTotal))
            };
            // Taxable is net minus tax in both modes, because net already contains the tax whether
            // it was added or included.
            totals.TaxableTotal = InvoiceTotalsCalculator.Round(totals.NetTotal - totals.TaxTotal);
            InvoiceTotalsContract.Validate(totals);
            return totals;
        }

        private static void ValidateSource(CommercialReturnSourceLine source)
        {
            // The sold line must have a valid quantity, a unit selection agreeing with its
            // quantity and price, no negative amounts, and a tax rate from 0 to 100.
            if (source == null || source.OriginalLineId == Guid.Empty || string.IsNullOrWhiteSpace(source.MedicineName)
                || !IsValidQuantity(source, source.Quantity) || (source.Unit != null && (source.Unit.EnteredQuantity != source.Quantity || source.Unit.UnitPrice != source.UnitPrice)) || source.UnitPrice < 0m
                || source.DiscountTotal < 0m || source.TaxRate < 0m || source.TaxRate > 100m || source.TaxTotal < 0m
                || source.NetTotal < 0m || source.CostTotal < 0m)
                throw new InvalidOperationException("لقطة سطر البيع التجاري غير صالحة للمرتجع.");
            decimal gross = Gross(source);
            if (source.DiscountTotal > gross) throw new InvalidOperationException("خصم سطر البيع الأصلي يتجاوز قيمته.");
            // Here allowSnapshotRemainder stays false, so the original line must match the
            // rate-derived tax and net exactly after rounding.
            ValidateReturnEquation(source, source.Quantity, gross, source.DiscountTotal, source.TaxTotal, source.NetTotal, source.CostTotal);
        }

        private static void ValidateReturnEquation(CommercialReturnSourceLine source, decimal quantity,
            decimal gross, decimal discount, decimal tax, decimal net, decimal cost, bool allowSnapshotRemainder = false)
        {
            if (gross < 0m || discount < 0m || tax < 0m || net < 0m || cost < 0m || discount > gross)
                throw new InvalidOperationException("قيم المرتجع السطرية غير صالحة.");
            decimal taxable = InvoiceTotalsCalculator.Round(gross - discount);
            // Inclusive mode extracts tax as taxable × rate / (100 + rate); Exclusive mode adds
            // taxable × rate / 100. Example at 15%: an Inclusive taxable of 115 gives tax 15 and
            // net 115, and an Exclusive taxable of 100 gives tax 15 and net 115.
            decimal expectedTax = source.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                ? InvoiceTotalsCalculator.Round(taxable * source.TaxRate / (100m + source.TaxRate))
                : InvoiceTotalsCalculator.Round(taxable * source.TaxRate / 100m);
            decimal expectedNet = source.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                ? taxable : InvoiceTotalsCalculator.Round(taxable + expectedTax);
            // Remainder mode skips the rate check and only keeps the mode's equation, since
            // leftover amounts may carry rounding drift from earlier partial returns.
            if (!allowSnapshotRemainder && (tax != expectedTax || net != expectedNet)
                || allowSnapshotRemainder && (source.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                    ? InvoiceTotalsCalculator.Round(gross - discount) != net
                    : InvoiceTotalsCalculator.Round(gross - discount) != InvoiceTotalsCalculator.Round(net - tax)))
                throw new InvalidOperationException("تقسيم المرتجع لا يطابق ضريبة وقيمة سطر الفاتورة الأصلية؛ اعتمد كمية مختلفة أو أعد كامل المتبقي في إشعار واحد.");
            if (!IsValidQuantity(source, quantity)) throw new InvalidOperationException("كمية المرتجع غير صالحة.");
        }

        private static decimal Gross(CommercialReturnSourceLine source) { return InvoiceTotalsCalculator.Round(source.Quantity * source.UnitPrice); }
        /// <summary>
        /// Multiplies before dividing, so exact shares such as 12 × 1 / 4 = 3 stay exact before
        /// rounding.
        /// </summary>
        private static decimal ProRate(decimal value, decimal quantity, decimal totalQuantity) { return InvoiceTotalsCalculator.Round(value * quantity / totalQuantity); }
        private static bool IsValidQuantity(CommercialReturnSourceLine source, decimal value)
        {
            // Without a unit selection only positive whole numbers are valid; with one, the
            // selection decides by rescaling, and any listed exception it throws counts as
            // invalid.
            if (source.Unit == null) return IsWholeUnitQuantity(value);
            try { return source.Unit.WithQuantity(value).BaseQuantity > 0; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (OverflowException) { return false; }
        }
        private static bool IsWholeUnitQuantity(decimal value) { return value > 0m && value == decimal.Truncate(value); }
    }

    internal static class CommercialReturnDispositionPolicy
    {
        internal static bool RestoresInventoryValue(CommercialReturnDisposition disposition)
        {
            // Damaged, or any other value, returns false.
            return disposition == CommercialReturnDisposition.Restock
                || disposition == CommercialReturnDisposition.Quarantine;
        }
    }

    internal static class CommercialReturnCreditPolicy
    {
        internal static void EnsureCustomerIsIdentified(string refundMethod, string customerId)
        {
            // A customer is required only when the trimmed method equals "Credit" with exact case;
            // a null method is treated as empty and needs no customer.
            if (string.Equals((refundMethod ?? string.Empty).Trim(), "Credit", StringComparison.Ordinal)
                && string.IsNullOrWhiteSpace(customerId))
                throw new InvalidOperationException("استرداد المرتجع كرصيد عميل يتطلب فاتورة أصلية مرتبطة بعميل محدد.");
        }
    }

    /// <summary>
    /// Resolves the tax rate to apply from a country code and an on/off switch.
    /// </summary>
    internal sealed class TaxPolicy
    {
        public TaxPolicy(string countryCode, bool isEnabled, decimal rate)
        {
            // Rejects rates outside 0 to 100 and rates with more than two decimals, such as
            // 15.125.
            if (rate < 0m || rate > 100m || decimal.Round(rate, 2) != rate)
                throw new ArgumentOutOfRangeException("rate", "نسبة الضريبة من 0 إلى 100 وبمنزلتين عشريتين كحد أقصى.");

            CountryCode = NormalizeCountryCode(countryCode);
            IsEnabled = isEnabled;
            Rate = rate;
            // Tax applies only when the country allows it and the switch is on; otherwise
            // EffectiveRate is 0 while Rate keeps the configured value.
            IsInEffect = IsCountryTaxEnabled(CountryCode) && IsEnabled;
            EffectiveRate = IsInEffect ? Rate : 0m;
        }

        public string CountryCode { get; }
        public bool IsEnabled { get; }
        public decimal Rate { get; }
        public bool IsInEffect { get; }
        public decimal EffectiveRate { get; }

        private static string NormalizeCountryCode(string countryCode)
        {
            // A blank code defaults to "YE"; any other code is trimmed and upper-cased.
            return string.IsNullOrWhiteSpace(countryCode) ? "YE" : countryCode.Trim().ToUpperInvariant();
        }

        private static bool IsCountryTaxEnabled(string countryCode)
        {
            // Every code except "YE" has tax enabled, so a blank country code disables tax as
            // well.
            return !string.Equals(countryCode, "YE", StringComparison.OrdinalIgnoreCase);
        }
    }
}
