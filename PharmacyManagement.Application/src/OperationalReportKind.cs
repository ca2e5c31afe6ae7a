/*
 * Enumerations that pick which operational report to build and whether it is shown in analytical
 * or summary form; members take implicit values from zero in declared order.
 */
namespace PharmacyManagement.Application
{
    public enum OperationalReportKind
    {
        Medicines,
        SalesLines,
        Purchases,
        PurchaseLines,
        InventoryMovements,
        JournalLines,
        CashLedger,
        DailyPerformance,
        LegacySalesLines,
        FastSellingToday,
        FastSelling30Days,
        MostMovementsToday,
        DailyInventoryActivity
    }

    public enum OperationalReportViewMode
    {
        Analytical,
        Summary
    }
}
