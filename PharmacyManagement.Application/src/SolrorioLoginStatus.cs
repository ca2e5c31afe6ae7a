/*
 * Enumerations for the login outcome, the purchase draft numbering target and the sales history
 * view, each with implicit values from zero.
 */
namespace PharmacyManagement.Application
{
    public enum SolrorioLoginStatus
    {
        Success,
        InvalidInput,
        InvalidCredentials
    }

    public enum PurchaseDraftNumberKind
    {
        Purchase,
        Detail
    }

    public enum SalesHistoryMode
    {
        CustomerSummary,
        LegacyInvoice,
        CommercialInvoice
    }
}
