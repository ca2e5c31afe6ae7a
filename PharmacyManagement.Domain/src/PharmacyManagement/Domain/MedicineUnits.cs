/*
 * Validates packing units measured in whole base units, and converts quantities entered in those
 * units into base quantities. It also prices line items, limits returns to what is left on the
 * original line, and splits the remaining stock cost. MedicineUnitDefinition checks the catalog
 * data, MedicineUnitCalculator.CreateLine combines it with a quantity and price into an immutable
 * snapshot, and ReturnBaseQuantity checks later returns against that snapshot.
 * MedicineUnitSelection rebuilds a definition and a line on every construction, so its With*
 * copies rerun every check. Money values must be non-negative, have at most two decimals and stay
 * within MaximumMoney.
 */
using System;

namespace PharmacyManagement.Domain
{
    /// <summary>Catalog definition of one named packing unit for a medicine.</summary>
    public sealed class MedicineUnitDefinition
    {
        public Guid Id { get; }
        public long Revision { get; }
        public string Name { get; }
        public int BaseUnitsPerUnit { get; }
        public decimal SellingPrice { get; }
        public decimal BuyingPrice { get; }
        public string CurrencyCode { get; }

        public MedicineUnitDefinition(Guid id, long revision, string name, int baseUnitsPerUnit,
            decimal sellingPrice, decimal buyingPrice, string currencyCode)
        {
            // Both an empty Guid and a revision of zero or below are rejected.
            if (id == Guid.Empty || revision <= 0)
                throw new InvalidOperationException("هوية وحدة الصنف غير صالحة.");
            string normalized = (name ?? string.Empty).Trim();
            if (normalized.Length == 0 || normalized.Length > 50)
                throw new InvalidOperationException("اسم الوحدة مطلوب وبحد أقصى 50 حرفًا.");
            if (baseUnitsPerUnit <= 0)
                throw new InvalidOperationException(
                    "معامل تحويل الوحدة يجب أن يكون عددًا صحيحًا موجبًا من الوحدة الأساسية.");
            MedicineUnitCalculator.EnsureMoney(sellingPrice);
            MedicineUnitCalculator.EnsureMoney(buyingPrice);
            // The currency is trimmed and upper-cased and must be 1 to 10 characters long. The
            // name is stored trimmed and must be 1 to 50 characters long.
            string normalizedCurrency = (currencyCode ?? string.Empty).Trim().ToUpperInvariant();
            if (normalizedCurrency.Length == 0 || normalizedCurrency.Length > 10)
                throw new InvalidOperationException("عملة أسعار الوحدة غير صالحة.");
            Id = id; Revision = revision; Name = normalized;
            BaseUnitsPerUnit = baseUnitsPerUnit; SellingPrice = sellingPrice;
            BuyingPrice = buyingPrice; CurrencyCode = normalizedCurrency;
        }
    }

    /// <summary>Immutable value snapshot of a unit chosen on a line item.</summary>
    public sealed class MedicineUnitLineSnapshot
    {
        public Guid UnitId { get; }
        public long UnitRevision { get; }
        public string UnitName { get; }
        public int BaseUnitsPerUnit { get; }
        public decimal Quantity { get; }
        public decimal UnitPrice { get; }
        public string CurrencyCode { get; }
        public int BaseQuantity { get; }
        public decimal GrossTotal { get; }

        /// <summary>
        /// This constructor performs no checks itself; it relies on CreateLine having validated the
        /// unit, quantity, price and totals first.
        /// </summary>
        internal MedicineUnitLineSnapshot(MedicineUnitDefinition unit, decimal quantity,
            decimal price, int baseQuantity, decimal gross)
        {
            UnitId = unit.Id; UnitRevision = unit.Revision; UnitName = unit.Name;
            BaseUnitsPerUnit = unit.BaseUnitsPerUnit; Quantity = quantity; UnitPrice = price;
            CurrencyCode = unit.CurrencyCode; BaseQuantity = baseQuantity; GrossTotal = gross;
        }
    }

    /// <summary>Exact quantity and monetary rules for non-base packing units.</summary>
    public static class MedicineUnitCalculator
    {
        /// <summary>
        /// This is the shared upper bound for prices, line totals and costs in this file. It is
        /// built from the same constructor arguments as JournalEntryPreparation.MaximumLineAmount,
        /// so the two limits are equal.
        /// </summary>
        private static readonly decimal MaximumMoney = new decimal(-1486618625, 232830643, 0, false, 2);

        public static int ToBaseQuantity(decimal quantity, int baseUnitsPerUnit)
        {
            // Comparing against Round(quantity, 3) rejects any quantity with more than three
            // decimals, such as 1.2345.
            if (quantity <= 0m || decimal.Round(quantity, 3) != quantity)
                throw new InvalidOperationException(
                    "كمية الوحدة يجب أن تكون موجبة وبحد أقصى ثلاث منازل عشرية.");
            if (baseUnitsPerUnit <= 0) throw new InvalidOperationException("معامل تحويل الوحدة غير صالح.");
            decimal product;
            try { product = quantity * baseUnitsPerUnit; }
            catch (OverflowException)
            { throw new InvalidOperationException("كمية المخزون الناتجة تتجاوز الحد المسموح."); }
            // Example: 0.5 of a 10-piece unit gives 5, which is accepted; 0.25 of it gives 2.5,
            // which is rejected as not whole. Since the quantity and factor are both positive, any
            // accepted result is at least 1.
            if (product > int.MaxValue || product != decimal.Truncate(product))
                throw new InvalidOperationException(
                    "الكمية يجب أن تنتج عددًا صحيحًا من الوحدة الأساسية ضمن حد المخزون.");
            return decimal.ToInt32(product);
        }

        public static MedicineUnitLineSnapshot CreateLine(MedicineUnitDefinition unit,
            decimal quantity, decimal price, string currencyCode)
        {
            if (unit == null) throw new ArgumentNullException("unit");
            // The invoice currency is trimmed and compared ignoring case, so " usd " matches a
            // unit stored as "USD".
            if (!string.Equals(unit.CurrencyCode, (currencyCode ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "عملة سعر الوحدة تختلف عن عملة الفاتورة؛ حدّث الأسعار قبل الحفظ.");
            EnsureMoney(price);
            int baseQuantity = ToBaseQuantity(quantity, unit.BaseUnitsPerUnit);
            decimal gross;
            // Example: 0.5 × 2.25 = 1.125, which rounds away from zero to 1.13.
            try { gross = decimal.Round(quantity * price, 2, MidpointRounding.AwayFromZero); }
            catch (OverflowException)
            { throw new InvalidOperationException("قيمة بند الوحدة تتجاوز الحد المسموح."); }
            // EnsureMoney accepts a zero price, but a zero gross is rejected here, so a zero-price
            // line fails. A tiny line also fails: 0.001 × 0.01 rounds to 0.00.
            if (gross <= 0m || gross > MaximumMoney)
                throw new InvalidOperationException("إجمالي بند الوحدة غير صالح.");
            return new MedicineUnitLineSnapshot(unit, quantity, price, baseQuantity, gross);
        }

        public static int ReturnBaseQuantity(MedicineUnitLineSnapshot original,
            decimal quantity, int alreadyReturnedBaseQuantity)
        {
            if (original == null) throw new ArgumentNullException("original");
            // The amount already returned must lie between zero and the line's full base quantity.
            if (alreadyReturnedBaseQuantity < 0 ||
                alreadyReturnedBaseQuantity > original.BaseQuantity)
                throw new InvalidOperationException("رصيد الإرجاع السابق غير صالح.");
            int baseQuantity = ToBaseQuantity(quantity, original.BaseUnitsPerUnit);
            // Example: a line of 2 units of 10 has 20 base units. With 15 already returned,
            // returning 1 more unit (10 base units) exceeds the 5 remaining and throws.
            if (baseQuantity > original.BaseQuantity - alreadyReturnedBaseQuantity)
                throw new InvalidOperationException("كمية الإرجاع تتجاوز المتبقي من البند الأصلي.");
            return baseQuantity;
        }

        internal static void EnsureMoney(decimal price)
        {
            // Comparing against Round(price, 2) rejects values with more than two decimals. This
            // check is internal so the definition constructor and the cost allocator can reuse it.
            if (price < 0m || price > MaximumMoney || decimal.Round(price, 2) != price)
                throw new InvalidOperationException(
                    "سعر الوحدة يجب أن يكون غير سالب وبحد أقصى منزلتين عشريتين ضمن حد تخزين المبلغ.");
        }
    }

    /// <summary>
    /// Splits a remaining stock cost in proportion to quantity, rounding each share away from zero
    /// at a midpoint. When the request takes everything left, it returns the whole remainder, so
    /// rounding leftovers end up on the last share. Example: 10.00 over 3 units gives 3.33, then
    /// 6.67 over 2 gives 3.34, then 3.33 for the last unit, totalling exactly 10.00.
    /// </summary>
    public static class MedicineUnitCostCalculator
    {
        public static decimal AllocateRemaining(decimal remainingCost,
            int remainingQuantity, int quantity)
        {
            MedicineUnitCalculator.EnsureMoney(remainingCost);
            if (remainingQuantity <= 0 || quantity <= 0 || quantity > remainingQuantity)
                throw new InvalidOperationException("كمية توزيع تكلفة المخزون غير صالحة.");
            return quantity == remainingQuantity
                ? remainingCost
                : decimal.Round(remainingCost * quantity / remainingQuantity, 2,
                    MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// An immutable unit choice for a line; any invalid combination of inputs makes the constructor
    /// throw.
    /// </summary>
    public sealed class MedicineUnitSelection
    {
        public Guid UnitId { get; }
        public long CatalogRevision { get; }
        public string Name { get; }
        public int BaseUnitsPerUnit { get; }
        public decimal EnteredQuantity { get; }
        public decimal UnitPrice { get; }
        public decimal CatalogPrice { get; }
        public string CurrencyCode { get; }
        public int BaseQuantity { get; }
        public decimal GrossTotal { get; }

        public MedicineUnitSelection(Guid unitId, long catalogRevision, string name,
            int baseUnitsPerUnit, decimal enteredQuantity, decimal unitPrice,
            decimal catalogPrice, string currencyCode)
        {
            // The catalog price is passed as both the selling and the buying price only so that
            // the definition's checks run on it. CatalogPrice is then stored separately from the
            // entered UnitPrice.
            MedicineUnitDefinition catalog = new MedicineUnitDefinition(unitId, catalogRevision,
                name, baseUnitsPerUnit, catalogPrice, catalogPrice, currencyCode);
            MedicineUnitLineSnapshot line = MedicineUnitCalculator.CreateLine(catalog,
                enteredQuantity, unitPrice, currencyCode);
            UnitId = line.UnitId; CatalogRevision = line.UnitRevision; Name = line.UnitName;
            BaseUnitsPerUnit = line.BaseUnitsPerUnit; EnteredQuantity = line.Quantity;
            UnitPrice = line.UnitPrice; CatalogPrice = catalogPrice;
            CurrencyCode = line.CurrencyCode; BaseQuantity = line.BaseQuantity;
            GrossTotal = line.GrossTotal;
        }

        /// <summary>
        /// WithQuantity and WithPrice return new instances built through the full constructor, so
        /// they throw on invalid input and never change this instance.
        /// </summary>
        public MedicineUnitSelection WithQuantity(decimal quantity)
        {
            return new MedicineUnitSelection(UnitId, CatalogRevision, Name, BaseUnitsPerUnit,
                quantity, UnitPrice, CatalogPrice, CurrencyCode);
        }

        public MedicineUnitSelection WithPrice(decimal price)
        {
            return new MedicineUnitSelection(UnitId, CatalogRevision, Name, BaseUnitsPerUnit,
                EnteredQuantity, price, CatalogPrice, CurrencyCode);
        }

        public override string ToString() { return Name; }
    }
}
