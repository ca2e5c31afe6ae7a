/*
 * Holds two inventory alert limits and throws ArgumentOutOfRangeException for a negative low-stock
 * value or expiry days outside 0 to 3650.
 */
using System;

namespace telvitia
{
    internal sealed class InventoryAlertPreferences
    {
        internal int LowStock { get; }
        internal int ExpiryDays { get; }

        internal InventoryAlertPreferences(int lowStock, int expiryDays)
        {
            if (lowStock < 0 || expiryDays < 0 || expiryDays > 3650)
            {
                throw new ArgumentOutOfRangeException("Invalid inventory alert limits.");
            }
            LowStock = lowStock;
            ExpiryDays = expiryDays;
        }
    }
}
