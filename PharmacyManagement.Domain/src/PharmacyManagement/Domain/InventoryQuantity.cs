/*
 * Computes a stock movement from the current quantity and either an absolute final quantity or a
 * relative change. It returns the before, after and delta values together, or throws
 * InventoryQuantityException. The arithmetic runs in long, so results outside the int range are
 * caught instead of wrapping around.
 */
using System;

namespace PharmacyManagement.Domain
{
    public sealed class InventoryQuantityException : InvalidOperationException
    {
        public InventoryQuantityException(string message) : base(message) { }
    }

    public sealed class InventoryQuantityChange
    {
        internal InventoryQuantityChange(int before, int after, int delta)
        { Before = before; After = after; Delta = delta; }
        public int Before { get; }
        public int After { get; }
        public int Delta { get; }
    }

    /// <summary>Calculates inventory movements without UI or accounting side effects.</summary>
    public static class InventoryQuantityCalculator
    {
        public static InventoryQuantityChange Calculate(int before, int? finalQuantity,
            int? quantityDelta)
        {
            // If finalQuantity is given it wins over quantityDelta; if neither is given, after
            // equals before. Example: before 10 with delta -4 gives after 6 and delta -4; before
            // 10 with finalQuantity 3 gives delta -7.
            long after = finalQuantity.HasValue
                ? (long)finalQuantity.Value
                : (long)before + (long)(quantityDelta ?? 0);
            if (after < 0L)
                throw new InventoryQuantityException(
                    "لا يمكن تنفيذ العملية لأن الرصيد سيصبح أقل من صفر.");
            if (after > int.MaxValue)
                throw new InventoryQuantityException("الرصيد الناتج يتجاوز حد تخزين الكمية.");
            long delta = after - before;
            // Because after is already between 0 and int.MaxValue, the delta can only leave the
            // int range when before is negative. For example, before -1 with after int.MaxValue
            // does so.
            if (delta < int.MinValue || delta > int.MaxValue)
                throw new InventoryQuantityException(
                    "فرق حركة المخزون يتجاوز حد تخزين الكمية.");
            return new InventoryQuantityChange(before, (int)after, (int)delta);
        }
    }
}
