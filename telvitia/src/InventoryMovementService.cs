/*
 * Forwards stock-quantity lookups and movement recording to SqlInventoryMovementWriter without
 * adding logic of its own. Every call takes the caller's connection and transaction, so a quantity
 * read and a following movement record can run inside one transaction. The two Record overloads
 * differ only in whether a business date is supplied.
 */
using System;
using System.Data.SqlClient;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static class InventoryMovementService
    {
        /// <summary>
        /// Returns the writer's result for the named medicine unchanged, with no validation or
        /// caching here.
        /// </summary>
        public static int GetCurrentQuantity(SqlConnection connection, SqlTransaction transaction, string medicineName)
        {
            return SqlInventoryMovementWriter.GetCurrentQuantity(connection, transaction, medicineName);
        }

        /// <summary>
        /// Leaves the movement's date to the writer's overload that takes no business date.
        /// </summary>
        public static void Record(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName,
            int quantityDelta,
            int quantityBefore,
            int quantityAfter,
            string sourceType,
            string sourceId,
            decimal? unitCost,
            decimal? unitPrice,
            string notes,
            string createdBy)
        {
            // The delta and the before and after quantities are passed as given; for example, 10,
            // -3 and 7 are not cross-checked here.
            SqlInventoryMovementWriter.Record(
                connection,
                transaction,
                medicineName,
                quantityDelta,
                quantityBefore,
                quantityAfter,
                sourceType,
                sourceId,
                unitCost,
                unitPrice,
                notes,
                createdBy);
        }

        /// <summary>
        /// Passes businessDateUtc through unchanged, so any UTC conversion must happen before this
        /// call.
        /// </summary>
        public static void Record(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName,
            int quantityDelta,
            int quantityBefore,
            int quantityAfter,
            string sourceType,
            string sourceId,
            decimal? unitCost,
            decimal? unitPrice,
            string notes,
            string createdBy,
            DateTime businessDateUtc)
        {
            SqlInventoryMovementWriter.Record(
                connection,
                transaction,
                medicineName,
                quantityDelta,
                quantityBefore,
                quantityAfter,
                sourceType,
                sourceId,
                unitCost,
                unitPrice,
                notes,
                createdBy,
                businessDateUtc);
        }
    }
}
