/*
 * Lists operations checked apart from screen access through PermissionService.CanExecute; voucher
 * reads, for example, need PostCashVoucher or ViewAccountingReports.
 */
namespace telvitia
{
    enum AppOperation
    {
        ManageChartOfAccounts = 0,
        PostAccountingEntry = 1,
        PostCashVoucher = 2,
        ViewAccountingReports = 3,
        PostSalesInvoice = 4,
        IssueCommercialSalesReturn = 5,
        ResolveCommercialReturnQuarantine = 6,
        ManageAccountingPeriods = 7,
        ManageActiveIngredients = 8,
        CancelSalesInvoice = 9,
        PostPurchaseInvoice = 10,
        PostInventoryOperation = 11,
        ManageSalesCustomers = 12,
        CancelPurchaseInvoice = 13
    }
}
