/*
 * Turns a report kind and a view mode into one T-SQL batch that the caller runs with @Take,
 * @Search, @FromDate and @ToDate. The one-argument Get forwards to the two-argument Get with the
 * analytical mode. That overload builds the text in GetCore and passes it to
 * SqlUnitReportProjection.Apply, with a flag that is true only for the summary mode. GetCore
 * rejects undefined modes, sends summaries to SqlOperationalReportSummaryQueries, and otherwise
 * picks a fixed detail query for each kind. The literal queries cap rows with TOP (@Take), and
 * those that search treat an empty @Search as no filter. Those that filter by date keep @FromDate
 * up to, but excluding, @ToDate.
 */
using PharmacyManagement.Application;
using System;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Holds no fields, so calls share no state and need no particular order. Every result is a
    /// string built from literals, and no caller value is concatenated into SQL.
    /// </summary>
    public static class SqlOperationalReportQueries
    {
        /// <summary>
        /// Because this forwards to the two-argument overload, its result has also been through the
        /// unit projection. For example, Get(kind) returns the same text as Get(kind,
        /// OperationalReportViewMode.Analytical).
        /// </summary>
        public static string Get(OperationalReportKind sourceKey)
        {
            // Defaults to the detailed view.
            return Get(sourceKey, OperationalReportViewMode.Analytical);
        }

        /// <summary>
        /// GetCore is evaluated as an argument before Apply is called. So an undefined mode or an
        /// unlisted kind throws from GetCore, and the projection never sees the bad input.
        /// Analytical and any other defined non-summary mode pass false as the flag.
        /// </summary>
        public static string Get(OperationalReportKind sourceKey, OperationalReportViewMode viewMode)
        {
            // The unit projection is applied to both detail and summary SQL, and the flag tells it
            // which one it is given.
            return SqlUnitReportProjection.Apply(
                sourceKey,
                GetCore(sourceKey, viewMode),
                viewMode == OperationalReportViewMode.Summary);
        }

        /// <summary>
        /// Returns the SQL before projection and throws InvalidOperationException for any input it
        /// refuses. The Arabic messages are the text the caller receives.
        /// </summary>
        private static string GetCore(OperationalReportKind sourceKey, OperationalReportViewMode viewMode)
        {
            // Rejects a value cast from an int that is not a defined view mode. This check must
            // run before the Summary branch.
            if (!Enum.IsDefined(typeof(OperationalReportViewMode), viewMode))
                throw new InvalidOperationException("طريقة عرض التقرير غير مسموحة.");

            // Summary text comes entirely from SqlOperationalReportSummaryQueries, and the switch
            // below serves the detailed view only.
            if (viewMode == OperationalReportViewMode.Summary)
                return SqlOperationalReportSummaryQueries.Get(sourceKey);

            // Queries that have no date filter ignore @FromDate and @ToDate. The command that runs
            // any of these texts must still bind every parameter name the chosen text references.
            switch (sourceKey)
            {
                // Both kinds share one query text, so any difference between the two reports has
                // to be made outside this switch.
                case OperationalReportKind.FastSellingToday:
                case OperationalReportKind.FastSelling30Days:
                    // The text comes from SqlFastMovementReports, so an edit there changes both
                    // fast-selling reports at once.
                    return SqlFastMovementReports.NetSalesQuery;

                // Counts movement rows per name, whatever their direction or quantity. For
                // example, an item with three sale movements and one purchase in the range shows
                // 4. Search looks only at MedName.
                case OperationalReportKind.MostMovementsToday:
                    // Ties in the movement count are broken by item name, so the TOP cut is
                    // deterministic.
                    return @"
SELECT TOP (@Take) MedName AS [الصنف], COUNT_BIG(*) AS [حركات المخزون]
FROM dbo.InventoryMovementsTb
WHERE CreatedAt >= @FromDate AND CreatedAt < @ToDate
  AND (@Search = N'' OR MedName LIKE N'%' + @Search + N'%')
GROUP BY MedName
ORDER BY COUNT_BIG(*) DESC, MedName;";

                // Rows are calendar days taken from CreatedAt. DESC with TOP keeps the most recent
                // @Take days. Movements of other source types add to the movement count but add 0
                // to both sums. For example, a day with a sale delta of -5, a cancellation of +2
                // and a purchase of +10 shows 3 movements, 5 sold and 2 returned.
                case OperationalReportKind.DailyInventoryActivity:
                    // Sales reduce stock, so their QuantityDelta is negative and is negated to
                    // count units sold. The cast to bigint keeps the daily SUM from overflowing
                    // int.
                    return @"SELECT TOP(@Take) CAST(CreatedAt AS date) AS [اليوم],COUNT_BIG(*) AS [حركات المخزون],
       SUM(CASE WHEN SourceType IN(N'SalesInvoice',N'CommercialSalesInvoice') THEN -CAST(QuantityDelta AS bigint) ELSE 0 END) AS [الوحدات الأساسية المباعة],
       SUM(CASE WHEN SourceType IN(N'SalesInvoiceCancellation',N'CommercialSalesReturn') THEN CAST(QuantityDelta AS bigint) ELSE 0 END) AS [الوحدات المعادة للمخزون]
FROM dbo.InventoryMovementsTb
WHERE CreatedAt>=@FromDate AND CreatedAt<@ToDate
  AND (@Search=N'' OR MedName LIKE N'%'+@Search+N'%' OR SourceType LIKE N'%'+@Search+N'%' OR SourceId LIKE N'%'+@Search+N'%')
GROUP BY CAST(CreatedAt AS date) ORDER BY CAST(CreatedAt AS date) DESC;
";

                // Each journal entry in the range gets up to four candidate currencies: journal,
                // commercial invoice, legacy invoice, and, for cancellations, the original sale.
                // Each candidate is trimmed and upper-cased, and blanks become NULL. Any two
                // differing non-null candidates, a reference that matches both a commercial and a
                // legacy document, or more than one original sale marks a conflict. A conflicted
                // or currency-less entry falls into the NULL-currency row of its day. That row
                // keeps its counts but has NULL money columns, and it sorts last within the day.
                // The margin is NULL unless NetRevenue > 0. For example, revenue 200 and cost 150
                // give 25.00.
                case OperationalReportKind.DailyPerformance:
                    // The query is assembled as dynamic SQL because the tables and columns it
                    // reads may not exist. COL_LENGTH and OBJECT_ID checks pick a real fragment or
                    // a stub with the same column shape for each __PLACEHOLDER__, and the stub
                    // lets the outer query compile either way. Quotes inside @DailySql are
                    // doubled, so a fragment added here needs its quotes doubled again for each
                    // level of nesting. sp_executesql passes the four parameters through, so the
                    // inner text must keep these exact names and types.
                    return @"DECLARE @DailySql nvarchar(max)=N';WITH LegacyUnits AS
(
 __LEGACY_UNITS__
), FinancialEntries AS
(
 SELECT e.JournalEntryId,CAST(e.EntryDate AS date) AS BusinessDay,e.SourceType,e.SourceId,
        __JOURNAL_CURRENCY__ AS JournalCurrency,
        i.CurrencyCode AS CommercialCurrency,
        lu.CurrencyCode AS LegacyUnitCurrency,
        original.CurrencyCode AS OriginalCurrency,
        original.CurrencyConflict AS OriginalCurrencyConflict,
        CASE WHEN i.HasDocument=1 AND lu.HasDocument=1 THEN 1 ELSE 0 END AS AmbiguousDocumentReference,
        SUM(CASE WHEN jl.AccountCode=N''4000'' THEN jl.Credit-jl.Debit ELSE 0 END) AS Revenue,
        SUM(CASE WHEN jl.AccountCode=N''5000'' THEN jl.Debit-jl.Credit ELSE 0 END) AS Cost,
        SUM(CASE WHEN jl.AccountCode=N''2100'' THEN jl.Credit-jl.Debit ELSE 0 END) AS Tax
 FROM dbo.JournalEntriesTb e
 JOIN dbo.JournalEntryLinesTb jl ON jl.JournalEntryId=e.JournalEntryId
 __COMMERCIAL_JOIN__
 LEFT JOIN LegacyUnits lu ON lu.InvoiceReference=e.SourceId AND e.SourceType IN(N''SalesInvoice'',N''SalesInvoiceCancellation'')
 __ORIGINAL_JOIN__
 WHERE e.EntryDate>=@FromDate AND e.EntryDate<@ToDate
   AND e.SourceType IN(N''SalesInvoice'',N''SalesInvoiceCancellation'',N''CommercialSalesReturn'')
 GROUP BY e.JournalEntryId,CAST(e.EntryDate AS date),e.SourceType,e.SourceId,
          __JOURNAL_GROUP__,i.CurrencyCode,i.HasDocument,lu.CurrencyCode,lu.HasDocument,original.CurrencyCode,original.CurrencyConflict
), CurrencyFacts AS
(
 SELECT f.*,
        CASE WHEN AmbiguousDocumentReference=1 OR OriginalCurrencyConflict=1
               OR (OriginalCurrency IS NOT NULL AND JournalCurrency IS NOT NULL AND OriginalCurrency<>JournalCurrency)
               OR (OriginalCurrency IS NOT NULL AND CommercialCurrency IS NOT NULL AND OriginalCurrency<>CommercialCurrency)
               OR (OriginalCurrency IS NOT NULL AND LegacyUnitCurrency IS NOT NULL AND OriginalCurrency<>LegacyUnitCurrency)
               OR (JournalCurrency IS NOT NULL AND CommercialCurrency IS NOT NULL AND JournalCurrency<>CommercialCurrency)
               OR (JournalCurrency IS NOT NULL AND LegacyUnitCurrency IS NOT NULL AND JournalCurrency<>LegacyUnitCurrency)
               OR (CommercialCurrency IS NOT NULL AND LegacyUnitCurrency IS NOT NULL AND CommercialCurrency<>LegacyUnitCurrency)
             THEN 1 ELSE 0 END AS CurrencyConflict,
        COALESCE(JournalCurrency,OriginalCurrency,CommercialCurrency,LegacyUnitCurrency) AS CandidateCurrency
 FROM FinancialEntries f
), Resolved AS
(
 SELECT *,CASE WHEN CurrencyConflict=0 THEN CandidateCurrency END AS ResolvedCurrency FROM CurrencyFacts
), DailyTotals AS
(
 SELECT BusinessDay,ResolvedCurrency,
        COUNT_BIG(CASE WHEN SourceType=N''SalesInvoice'' THEN 1 END) AS InvoiceCount,
        COUNT_BIG(CASE WHEN SourceType=N''SalesInvoiceCancellation'' THEN 1 END) AS CancellationCount,
        COUNT_BIG(CASE WHEN SourceType=N''CommercialSalesReturn'' THEN 1 END) AS ReturnCount,
        COUNT_BIG(CASE WHEN ResolvedCurrency IS NULL AND CurrencyConflict=0 THEN 1 END) AS MissingCurrencyCount,
        COUNT_BIG(CASE WHEN CurrencyConflict=1 THEN 1 END) AS CurrencyConflictCount,
        COUNT_BIG(CASE WHEN SourceType=N''SalesInvoice'' AND Cost=0 THEN 1 END) AS ZeroCostCount,
        CASE WHEN ResolvedCurrency IS NOT NULL THEN SUM(CASE WHEN SourceType=N''SalesInvoice'' THEN Revenue ELSE 0 END) END AS SalesRevenue,
        CASE WHEN ResolvedCurrency IS NOT NULL THEN SUM(CASE WHEN SourceType IN(N''SalesInvoiceCancellation'',N''CommercialSalesReturn'') THEN -Revenue ELSE 0 END) END AS ReversedRevenue,
        CASE WHEN ResolvedCurrency IS NOT NULL THEN SUM(Revenue) END AS NetRevenue,
        CASE WHEN ResolvedCurrency IS NOT NULL THEN SUM(Cost) END AS NetCost,
        CASE WHEN ResolvedCurrency IS NOT NULL THEN SUM(Tax) END AS NetTax
 FROM Resolved GROUP BY BusinessDay,ResolvedCurrency
)
SELECT TOP(@Take) BusinessDay AS [اليوم],ResolvedCurrency AS [العملة],
       InvoiceCount AS [فواتير البيع],CancellationCount AS [فواتير الإلغاء],ReturnCount AS [إشعارات المرتجع التجاري],
       SalesRevenue AS [المبيعات دون الضريبة],ReversedRevenue AS [المبيعات المعكوسة دون الضريبة],
       NetRevenue AS [صافي المبيعات],NetCost AS [صافي التكلفة المسجلة],NetRevenue-NetCost AS [الربح الإجمالي المسجل],
       CASE WHEN NetRevenue>0 THEN CAST((NetRevenue-NetCost)/NULLIF(NetRevenue,0)*100 AS decimal(18,2)) END AS [هامش الربح %],
       NetTax AS [صافي ضريبة المبيعات],ZeroCostCount AS [فواتير بتكلفة مسجلة صفرية],
       MissingCurrencyCount AS [قيود دون عملة محفوظة],CurrencyConflictCount AS [قيود بتعارض العملة]
FROM DailyTotals
ORDER BY BusinessDay DESC,CASE WHEN ResolvedCurrency IS NULL THEN 1 ELSE 0 END,ResolvedCurrency;
';
DECLARE @JournalCurrency nvarchar(max)=N'CAST(NULL AS nvarchar(10))';
DECLARE @JournalGroup nvarchar(max)=N'e.JournalEntryId'; IF COL_LENGTH(N'dbo.JournalEntriesTb',N'SystemCurrencyCode') IS NOT NULL SET @JournalGroup=N'e.SystemCurrencyCode';
DECLARE @OriginalJoin nvarchar(max)=N'OUTER APPLY (SELECT CAST(NULL AS nvarchar(10)) AS CurrencyCode,CAST(0 AS int) AS CurrencyConflict) original';
IF COL_LENGTH(N'dbo.JournalEntriesTb',N'SystemCurrencyCode') IS NOT NULL BEGIN SET @JournalCurrency=N'NULLIF(UPPER(LTRIM(RTRIM(e.SystemCurrencyCode))),N'''')'; SET @OriginalJoin=N' OUTER APPLY (SELECT CASE WHEN COUNT_BIG(*)=1 THEN MIN(NULLIF(UPPER(LTRIM(RTRIM(o.SystemCurrencyCode))),N'''')) END AS CurrencyCode,
                    CASE WHEN COUNT_BIG(*)>1 THEN 1 ELSE 0 END AS CurrencyConflict
    FROM dbo.JournalEntriesTb o WHERE e.SourceType=N''SalesInvoiceCancellation'' AND o.SourceType=N''SalesInvoice'' AND o.SourceId=e.SourceId) original'; END;
DECLARE @CommercialJoin nvarchar(max)=N'OUTER APPLY (SELECT CAST(NULL AS int) AS HasDocument,CAST(NULL AS nvarchar(10)) AS CurrencyCode) i';
IF COL_LENGTH(N'dbo.SalesInvoicesTb',N'CurrencyCode') IS NOT NULL AND COL_LENGTH(N'dbo.SalesInvoicesTb',N'InvoiceType') IS NOT NULL SET @CommercialJoin=N' OUTER APPLY (SELECT CAST(1 AS int) AS HasDocument,NULLIF(UPPER(LTRIM(RTRIM(h.CurrencyCode))),N'''') AS CurrencyCode
    FROM dbo.SalesInvoicesTb h WHERE h.InvoiceId=TRY_CONVERT(uniqueidentifier,e.SourceId)
      AND CONVERT(nvarchar(50),h.InvoiceId)=e.SourceId
      AND ((e.SourceType IN(N''SalesInvoice'',N''SalesInvoiceCancellation'') AND h.InvoiceType=N''Sale'')
           OR (e.SourceType=N''CommercialSalesReturn'' AND h.InvoiceType=N''CreditNote''))) i';
DECLARE @LegacyUnits nvarchar(max)=N'SELECT CAST(NULL AS nvarchar(100)) AS InvoiceReference,CAST(NULL AS int) AS HasDocument,CAST(NULL AS nvarchar(10)) AS CurrencyCode WHERE 1=0';
IF OBJECT_ID(N'dbo.LegacySalesInvoiceHeadersTb',N'U') IS NOT NULL BEGIN
 SET @LegacyUnits=N'SELECT InvoiceReference,CAST(1 AS int) AS HasDocument,CAST(NULL AS nvarchar(10)) AS CurrencyCode FROM dbo.LegacySalesInvoiceHeadersTb';
 IF OBJECT_ID(N'dbo.LegacySalesInvoiceLinesTb',N'U') IS NOT NULL AND OBJECT_ID(N'dbo.InvoiceUnitSnapshotsTb',N'U') IS NOT NULL AND COL_LENGTH(N'dbo.BillsTb1',N'UnitSnapshotRequired') IS NOT NULL SET @LegacyUnits=N' SELECT h.InvoiceReference,CAST(1 AS int) AS HasDocument,
        CASE WHEN COUNT_BIG(l.BillId)>0
                   AND COUNT_BIG(l.BillId)=SUM(CASE WHEN b.UnitSnapshotRequired=1 AND u.LineKey IS NOT NULL
                        AND u.MedName=b.MedName AND u.BaseQuantity=b.Quantity AND u.UnitPrice=b.Sprice
                        AND u.EnteredQuantity*u.BaseUnitsPerUnit=u.BaseQuantity
                        AND NULLIF(LTRIM(RTRIM(u.CurrencyCode)),N'''') IS NOT NULL THEN CAST(1 AS bigint) ELSE 0 END)
                   AND MIN(NULLIF(UPPER(LTRIM(RTRIM(u.CurrencyCode))),N''''))=MAX(NULLIF(UPPER(LTRIM(RTRIM(u.CurrencyCode))),N''''))
             THEN MIN(NULLIF(UPPER(LTRIM(RTRIM(u.CurrencyCode))),N'''')) END AS CurrencyCode
 FROM dbo.LegacySalesInvoiceHeadersTb h
 LEFT JOIN dbo.LegacySalesInvoiceLinesTb l ON l.InvoiceReference=h.InvoiceReference
 LEFT JOIN dbo.BillsTb1 b ON b.BillId=l.BillId
 LEFT JOIN dbo.InvoiceUnitSnapshotsTb u ON u.DocumentKind=N''Sale'' AND u.LineKey=b.BillId
 GROUP BY h.InvoiceReference';
END;
SET @DailySql=REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(@DailySql,N'__LEGACY_UNITS__',@LegacyUnits),N'__JOURNAL_CURRENCY__',@JournalCurrency),N'__COMMERCIAL_JOIN__',@CommercialJoin),N'__ORIGINAL_JOIN__',@OriginalJoin),N'__JOURNAL_GROUP__',@JournalGroup);
EXEC sys.sp_executesql @DailySql,N'@Take int,@Search nvarchar(200),@FromDate datetime,@ToDate datetime',@Take=@Take,@Search=@Search,@FromDate=@FromDate,@ToDate=@ToDate;";

                // There is no date or stock filter, so the report lists current rows in name
                // order. TOP then keeps the first @Take names alphabetically.
                case OperationalReportKind.Medicines:
                    // Search matches the name, barcode or company. An empty @Search returns all
                    // rows, and a NULL @Search matches nothing because every comparison is
                    // unknown.
                    return @"
SELECT TOP (@Take)
       MedName AS [الصنف], Barcode AS [الباركود], CompName AS [الشركة],
       Bprice AS [سعر الشراء], Sprice AS [سعر البيع], MedQty AS [الرصيد الحالي], ExpDate AS [تاريخ الانتهاء]
FROM dbo.MedicineTb1
WHERE @Search = N'' OR MedName LIKE N'%' + @Search + N'%' OR Barcode LIKE N'%' + @Search + N'%' OR CompName LIKE N'%' + @Search + N'%'
ORDER BY MedName;";

                case OperationalReportKind.Purchases:
                    // Gives one row per purchase header. Search covers the invoice number, the
                    // supplier and the employee, but not item names; PurchaseLines handles those.
                    return @"
SELECT TOP (@Take)
       PurchaseId AS [رقم الفاتورة], PurchaseDate AS [التاريخ], SupplierName AS [المورد],
       TotalAmount AS [الإجمالي], EmployeeName AS [الموظف], Notes AS [ملاحظات]
FROM dbo.PurchasesTb
WHERE PurchaseDate >= @FromDate AND PurchaseDate < @ToDate
  AND (@Search = N'' OR PurchaseId LIKE N'%' + @Search + N'%' OR SupplierName LIKE N'%' + @Search + N'%' OR EmployeeName LIKE N'%' + @Search + N'%')
ORDER BY PurchaseDate DESC, PurchaseId DESC;";

                // The INNER JOIN drops headers that have no detail lines. When the search matches
                // the supplier or id, every line of that invoice is kept. When it matches only
                // d.MedName, just the matching lines appear. TOP counts lines, so @Take = 50 can
                // cut an invoice part-way.
                case OperationalReportKind.PurchaseLines:
                    // Yields one row per detail line, and the header total repeats on each of
                    // them. DetailId breaks ties within an invoice.
                    return @"
SELECT TOP (@Take)
       h.PurchaseId AS [رقم الفاتورة], h.PurchaseDate AS [التاريخ], h.SupplierName AS [المورد],
       d.MedName AS [الصنف], d.BuyingPrice AS [سعر الشراء], d.Quantity AS [الكمية],
       d.TotalAmount AS [إجمالي السطر], d.ProdDate AS [تاريخ الإنتاج], d.ExpDate AS [تاريخ الانتهاء],
       h.TotalAmount AS [إجمالي الفاتورة], h.EmployeeName AS [الموظف]
FROM dbo.PurchasesTb h
INNER JOIN dbo.PurchaseDetailsTb d ON d.PurchaseId = h.PurchaseId
WHERE h.PurchaseDate >= @FromDate AND h.PurchaseDate < @ToDate
  AND (@Search = N'' OR h.PurchaseId LIKE N'%' + @Search + N'%' OR h.SupplierName LIKE N'%' + @Search + N'%' OR d.MedName LIKE N'%' + @Search + N'%')
ORDER BY h.PurchaseDate DESC, h.PurchaseId DESC, d.DetailId DESC;";

                // The OBJECT_ID check runs on every execution. In the header branch, TOP counts
                // invoice lines, so the last invoice returned may be partial. The invoice number
                // is converted to text so that LIKE can match part of it.
                case OperationalReportKind.SalesLines:
                    // Uses the invoice header and line tables when both exist, and otherwise falls
                    // back to BillsTb1. The two branches return different columns, so consumers
                    // must not rely on a fixed column set. Neither branch filters by date.
                    return @"
IF OBJECT_ID(N'dbo.SalesInvoicesTb', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.SalesInvoiceLinesTb', N'U') IS NOT NULL
BEGIN
SELECT TOP (@Take)
       h.InvoiceNumber AS [رقم الفاتورة], h.IssuedAtUtc AS [التاريخ], h.Status AS [الحالة],
       h.CurrencyCode AS [العملة], h.InvoiceType AS [نوع الفاتورة],
       ISNULL(h.CustomerNameSnapshot, N'') AS [العميل], l.MedName AS [الصنف],
       l.UnitPrice AS [سعر البيع], l.Quantity AS [الكمية], l.TaxAmount AS [الضريبة], l.LineTotal AS [الإجمالي]
FROM dbo.SalesInvoicesTb h
INNER JOIN dbo.SalesInvoiceLinesTb l ON l.InvoiceId = h.InvoiceId
WHERE @Search = N'' OR CONVERT(NVARCHAR(30), h.InvoiceNumber) LIKE N'%' + @Search + N'%' OR l.MedName LIKE N'%' + @Search + N'%' OR h.CustomerNameSnapshot LIKE N'%' + @Search + N'%'
ORDER BY h.IssuedAtUtc DESC, h.InvoiceNumber DESC, l.LineNumber;
END
ELSE
BEGIN
SELECT TOP (@Take)
       BillId AS [رقم الفاتورة], MedName AS [الصنف], Sprice AS [سعر البيع], Quantity AS [الكمية],
       TotalAmount AS [الإجمالي], CustomerId AS [رقم العميل]
FROM dbo.BillsTb1
WHERE @Search = N'' OR BillId LIKE N'%' + @Search + N'%' OR MedName LIKE N'%' + @Search + N'%' OR CustomerId LIKE N'%' + @Search + N'%'
ORDER BY BillId DESC, MedName;
END;";

                case OperationalReportKind.LegacySalesLines:
                    // This is the same text as the fallback branch of SalesLines, but it always
                    // reads BillsTb1, even when the invoice header and line tables exist. Edits to
                    // either copy need matching edits to the other.
                    return @"
SELECT TOP (@Take)
       BillId AS [رقم الفاتورة], MedName AS [الصنف], Sprice AS [سعر البيع], Quantity AS [الكمية],
       TotalAmount AS [الإجمالي], CustomerId AS [رقم العميل]
FROM dbo.BillsTb1
WHERE @Search = N'' OR BillId LIKE N'%' + @Search + N'%' OR MedName LIKE N'%' + @Search + N'%' OR CustomerId LIKE N'%' + @Search + N'%'
ORDER BY BillId DESC, MedName;";

                // Lists one row per movement. It searches the same three columns as
                // DailyInventoryActivity, so both reports keep the same movements for a given
                // search and date range.
                case OperationalReportKind.InventoryMovements:
                    // MovementId orders movements that share a timestamp.
                    return @"
SELECT TOP (@Take)
       CreatedAt AS [التاريخ], MedName AS [الصنف], SourceType AS [نوع الحركة], SourceId AS [المصدر],
       QuantityDelta AS [التغير], QuantityBefore AS [قبل], QuantityAfter AS [بعد],
       UnitCost AS [تكلفة الوحدة], UnitPrice AS [سعر الوحدة], CreatedBy AS [بواسطة], Notes AS [ملاحظات]
FROM dbo.InventoryMovementsTb
WHERE CreatedAt >= @FromDate AND CreatedAt < @ToDate
  AND (@Search = N'' OR MedName LIKE N'%' + @Search + N'%' OR SourceType LIKE N'%' + @Search + N'%' OR SourceId LIKE N'%' + @Search + N'%')
ORDER BY CreatedAt DESC, MovementId DESC;";

                // The LEFT JOIN keeps lines whose account has no row in AccountsTb; their account
                // name is NULL. Debit is shown as money in and credit as money out. Search skips
                // the account code because the code is fixed.
                case OperationalReportKind.CashLedger:
                    // Only lines on account 1000 are listed, whatever the entry's source type.
                    return @"
SELECT TOP (@Take)
       e.EntryDate AS [التاريخ], e.JournalEntryId AS [رقم القيد],
       e.SourceType AS [نوع العملية], e.SourceId AS [المصدر],
       l.AccountCode AS [رقم الحساب], a.AccountName AS [اسم الحساب],
       l.Debit AS [داخل], l.Credit AS [خارج], e.CreatedBy AS [بواسطة],
       l.CostCenterId AS [مركز التكلفة], l.LineDescription AS [البيان]
FROM dbo.JournalEntriesTb e
INNER JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId = e.JournalEntryId
LEFT JOIN dbo.AccountsTb a ON a.AccountCode = l.AccountCode
WHERE l.AccountCode = N'1000' AND e.EntryDate >= @FromDate AND e.EntryDate < @ToDate
  AND (@Search = N'' OR e.SourceType LIKE N'%' + @Search + N'%' OR
       e.SourceId LIKE N'%' + @Search + N'%' OR l.LineDescription LIKE N'%' + @Search + N'%')
ORDER BY e.EntryDate DESC, e.JournalEntryId DESC, l.JournalEntryLineId DESC;";

                case OperationalReportKind.JournalLines:
                    // Covers every account. Search also matches the account code and name. A line
                    // whose account is missing from AccountsTb has a NULL name, so only its other
                    // columns can match. Within an entry, lines are ordered by descending line id.
                    return @"
SELECT TOP (@Take)
       e.EntryDate AS [التاريخ], e.JournalEntryId AS [رقم القيد], e.SourceType AS [نوع العملية], e.SourceId AS [المصدر],
       l.AccountCode AS [رقم الحساب], a.AccountName AS [اسم الحساب], l.Debit AS [مدين], l.Credit AS [دائن],
       l.LineDescription AS [بيان السطر], e.Description AS [بيان القيد]
FROM dbo.JournalEntriesTb e
INNER JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId = e.JournalEntryId
LEFT JOIN dbo.AccountsTb a ON a.AccountCode = l.AccountCode
WHERE e.EntryDate >= @FromDate AND e.EntryDate < @ToDate
  AND (@Search = N'' OR e.SourceType LIKE N'%' + @Search + N'%' OR e.SourceId LIKE N'%' + @Search + N'%' OR l.AccountCode LIKE N'%' + @Search + N'%' OR a.AccountName LIKE N'%' + @Search + N'%')
ORDER BY e.EntryDate DESC, e.JournalEntryId DESC, l.JournalEntryLineId DESC;";

                // Any kind not listed, including an undefined enum value, fails here and does not
                // return empty SQL.
                default:
                    // Throwing here keeps unlisted kinds away from SqlUnitReportProjection.Apply,
                    // because GetCore runs before it.
                    throw new InvalidOperationException("مصدر التقرير غير مسموح.");
            }
        }
    }
}
