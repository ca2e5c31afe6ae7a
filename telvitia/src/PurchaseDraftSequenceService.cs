using System.Data.SqlClient;

namespace telvitia
{
    /// <summary>
    /// Supplies globally unique purchase-document and line identities without relying
    /// on a second SQL round trip after the sequence value has already been consumed.
    /// </summary>
    internal static class PurchaseDraftSequenceService
    {
        /// <summary>
        /// Each call asks the database for the next value of the named sequence. These names must
        /// match the sequences defined in the database.
        /// </summary>
        internal static long GetNextPurchaseId()
        {
            return Database.GetNextSequenceValue("Seq_PurchaseId");
        }

        internal static long GetNextPurchaseDetailId()
        {
            return Database.GetNextSequenceValue("Seq_PurchaseDetailId");
        }
    }
}
