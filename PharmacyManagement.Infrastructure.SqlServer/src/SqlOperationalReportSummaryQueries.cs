/*
 * Builds the T-SQL text for each summary report kind. Every query caps its rows with @Take and
 * groups rows per item, or per account and currency. Every query also applies an optional
 * substring filter through @Search, and an empty @Search switches that filter off. Kinds bounded
 * by date read the half-open range from @FromDate to @ToDate. The two purchase kinds share one
 * builder. Sales lines choose at run time between the invoice tables and the legacy bills table.
 * Kinds not listed raise an error.
 */
using System;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    internal static class SqlOperationalReportSummaryQueries
    {
        /// <summary>
        /// Has no date filter. Get uses it both for LegacySalesLines and as the fallback branch
        /// inside the SalesLines text, so a change here affects both reports.
        /// </summary>
        private const string LegacySales = @"
SELECT TOP (@Take) MedName AS [الصنف], COUNT_BIG(*) AS [عدد السطور],
       SUM(CAST(Quantity AS decimal(38,3))) AS [الكمية], SUM(CAST(TotalAmount AS decimal(38,2))) AS [الإجمالي]
FROM dbo.BillsTb1
WHERE @Search = N'' OR BillId LIKE N'%' + @Search + N'%' OR MedName LIKE N'%' + @Search + N'%' OR CustomerId LIKE N'%' + @Search + N'%'
GROUP BY MedName
ORDER BY MedName;";
        internal static string Get(OperationalReportKind kind)
        {
            switch (kind)
            {
                // Uses MAX(a.AccountName) because the name is not in GROUP BY. The LEFT JOIN keeps
                // lines whose account has no row in AccountsTb, and their name comes back NULL.
                // With @FromDate at the start of one day and @ToDate at the start of the next, the
                // whole first day is included and nothing of the second.
                case OperationalReportKind.JournalLines: return @"
SELECT TOP (@Take) l.AccountCode AS [رقم الحساب], MAX(a.AccountName) AS [اسم الحساب],
       e.SystemCurrencyCode AS [العملة], COUNT_BIG(*) AS [عدد الحركات],
       SUM(CAST(l.Debit AS decimal(38,2))) AS [مدين], SUM(CAST(l.Credit AS decimal(38,2))) AS [دائن]
FROM dbo.JournalEntriesTb e
INNER JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId = e.JournalEntryId
LEFT JOIN dbo.AccountsTb a ON a.AccountCode = l.AccountCode
WHERE e.EntryDate >= @FromDate AND e.EntryDate < @ToDate
  AND (@Search = N'' OR e.SourceType LIKE N'%' + @Search + N'%' OR e.SourceId LIKE N'%' + @Search + N'%' OR l.AccountCode LIKE N'%' + @Search + N'%' OR a.AccountName LIKE N'%' + @Search + N'%')
GROUP BY l.AccountCode, e.SystemCurrencyCode
ORDER BY l.AccountCode, e.SystemCurrencyCode;";
                // Has the same shape as JournalLines but only for account code 1000. Debit and
                // credit are summed under different column headings, and the search also matches
                // the line description instead of the account name.
                case OperationalReportKind.CashLedger: return @"
SELECT TOP (@Take) l.AccountCode AS [رقم الحساب], MAX(a.AccountName) AS [اسم الحساب],
       e.SystemCurrencyCode AS [العملة], COUNT_BIG(*) AS [عدد الحركات],
       SUM(CAST(l.Debit AS decimal(38,2))) AS [داخل], SUM(CAST(l.Credit AS decimal(38,2))) AS [خارج]
FROM dbo.JournalEntriesTb e
INNER JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId = e.JournalEntryId
LEFT JOIN dbo.AccountsTb a ON a.AccountCode = l.AccountCode
WHERE l.AccountCode = N'1000' AND e.EntryDate >= @FromDate AND e.EntryDate < @ToDate
  AND (@Search = N'' OR e.SourceType LIKE N'%' + @Search + N'%' OR e.SourceId LIKE N'%' + @Search + N'%' OR l.LineDescription LIKE N'%' + @Search + N'%')
GROUP BY l.AccountCode, e.SystemCurrencyCode
ORDER BY l.AccountCode, e.SystemCurrencyCode;";
                // Splits the signed QuantityDelta into inbound and outbound sums. For example,
                // deltas +5, -2 and +1 give inbound 6, outbound 2 and net 4.
                case OperationalReportKind.InventoryMovements: return @"
SELECT TOP (@Take) MedName AS [الصنف], COUNT_BIG(*) AS [عدد الحركات],
       SUM(CASE WHEN QuantityDelta > 0 THEN CAST(QuantityDelta AS decimal(38,3)) ELSE 0 END) AS [الوارد],
       SUM(CASE WHEN QuantityDelta < 0 THEN -CAST(QuantityDelta AS decimal(38,3)) ELSE 0 END) AS [الصادر],
       SUM(CAST(QuantityDelta AS decimal(38,3))) AS [صافي الكمية]
FROM dbo.InventoryMovementsTb
WHERE CreatedAt >= @FromDate AND CreatedAt < @ToDate
  AND (@Search = N'' OR MedName LIKE N'%' + @Search + N'%' OR SourceType LIKE N'%' + @Search + N'%' OR SourceId LIKE N'%' + @Search + N'%')
GROUP BY MedName
ORDER BY MedName;";
                // Passing false makes the third searched column the detail's MedName. Purchases
                // passes true, which searches the header's EmployeeName instead.
                case OperationalReportKind.PurchaseLines: return PurchaseLines(false);
                case OperationalReportKind.Purchases: return PurchaseLines(true);
                case OperationalReportKind.LegacySalesLines: return LegacySales;
                // Checks at execution time that both invoice tables exist, and runs the legacy
                // bills query otherwise. InvoiceNumber is converted to nvarchar so that LIKE can
                // match it as text.
                case OperationalReportKind.SalesLines: return @"
IF OBJECT_ID(N'dbo.SalesInvoicesTb', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.SalesInvoiceLinesTb', N'U') IS NOT NULL
BEGIN
SELECT TOP (@Take) l.MedName AS [الصنف], h.CurrencyCode AS [العملة], h.Status AS [الحالة],
       h.InvoiceType AS [نوع الفاتورة], COUNT_BIG(*) AS [عدد السطور],
       SUM(CAST(l.Quantity AS decimal(38,3))) AS [الكمية],
       SUM(CAST(l.TaxAmount AS decimal(38,2))) AS [الضريبة], SUM(CAST(l.LineTotal AS decimal(38,2))) AS [الإجمالي]
FROM dbo.SalesInvoicesTb h
INNER JOIN dbo.SalesInvoiceLinesTb l ON l.InvoiceId = h.InvoiceId
WHERE @Search = N'' OR CONVERT(NVARCHAR(30), h.InvoiceNumber) LIKE N'%' + @Search + N'%' OR l.MedName LIKE N'%' + @Search + N'%' OR h.CustomerNameSnapshot LIKE N'%' + @Search + N'%'
GROUP BY l.MedName, h.CurrencyCode, h.Status, h.InvoiceType
ORDER BY l.MedName, h.CurrencyCode, h.Status, h.InvoiceType;
END
ELSE
BEGIN
" + LegacySales + @"
END;";
                default:
                    throw new InvalidOperationException("هذا المصدر يعرض قائمة أو مؤشرات مجمعة أصلًا؛ اختر مصدر حركات للتقرير المختصر.");
            }
        }
        private static string PurchaseLines(bool headerSearch)
        {
            return @"
SELECT TOP (@Take) d.MedName AS [الصنف], COUNT_BIG(*) AS [عدد السطور],
       SUM(CAST(d.Quantity AS decimal(38,3))) AS [الكمية],
       SUM(CAST(d.TotalAmount AS decimal(38,2))) AS [إجمالي السطور]
FROM dbo.PurchasesTb h
INNER JOIN dbo.PurchaseDetailsTb d ON d.PurchaseId = h.PurchaseId
WHERE h.PurchaseDate >= @FromDate AND h.PurchaseDate < @ToDate
  AND (@Search = N'' OR h.PurchaseId LIKE N'%' + @Search + N'%' OR h.SupplierName LIKE N'%' + @Search + N'%' OR " + (headerSearch ? "h.EmployeeName" : "d.MedName") + @" LIKE N'%' + @Search + N'%')
GROUP BY d.MedName
ORDER BY d.MedName;";
        }
    }
}
