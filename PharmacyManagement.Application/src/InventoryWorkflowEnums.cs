/*
 * Enumerations for inventory posting kind, invoice import mode and stock read detail; import mode
 * starts at 1, so its default value 0 matches no named member.
 */
namespace PharmacyManagement.Application
{
    public enum InventoryPostKind
    {
        OpeningStock,
        Adjustment,
        Receipt,
        Issue
    }

    public enum InvoiceImportMode
    {
        Draft = 1,
        ImportAndApprove = 2
    }

    public enum InventoryStockReadMode
    {
        Basic,
        CommercialLots
    }
}
