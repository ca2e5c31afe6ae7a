// Net-selling ranking shared by the FastSellingToday and FastSelling30Days report sources.
namespace PharmacyManagement.Infrastructure.SqlServer
{
    public static class SqlFastMovementReports
    {
        /// <summary>
        /// Net quantity sold per item after cancellations and returns, positive nets only. Where the
        /// commercial return tables exist, credit-note lines are subtracted instead of the return
        /// movements, so damaged (quarantined) returns count too, as in the popular-medicines query.
        /// Takes @Take, @Search, @FromDate and @ToDate (half-open) like the other report sources.
        /// </summary>
        public const string NetSalesQuery = @"
IF OBJECT_ID(N'dbo.CommercialReturnHeadersTb', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.SalesInvoiceLinesTb', N'U') IS NOT NULL
EXEC sys.sp_executesql N'
SELECT TOP (@Take) MedName AS [الصنف], SUM(Quantity) AS [صافي الكمية المباعة]
FROM (
    SELECT MedName, -CAST(QuantityDelta AS decimal(18,3)) AS Quantity
    FROM dbo.InventoryMovementsTb
    WHERE CreatedAt >= @FromDate AND CreatedAt < @ToDate
      AND SourceType IN (N''SalesInvoice'', N''CommercialSalesInvoice'', N''SalesInvoiceCancellation'')
    UNION ALL
    SELECT l.MedName, -CAST(l.Quantity AS decimal(18,3))
    FROM dbo.CommercialReturnHeadersTb r
    INNER JOIN dbo.SalesInvoicesTb i ON i.InvoiceId = r.ReturnInvoiceId
    INNER JOIN dbo.SalesInvoiceLinesTb l ON l.InvoiceId = i.InvoiceId
    WHERE i.Status = N''Issued'' AND i.InvoiceType = N''CreditNote''
      AND i.IssuedAtUtc >= @FromDate AND i.IssuedAtUtc < @ToDate
) s
WHERE @Search = N'''' OR MedName LIKE N''%'' + @Search + N''%''
GROUP BY MedName HAVING SUM(Quantity) > 0
ORDER BY SUM(Quantity) DESC, MedName;', N'@Take int,@Search nvarchar(200),@FromDate datetime,@ToDate datetime',
@Take=@Take, @Search=@Search, @FromDate=@FromDate, @ToDate=@ToDate;
ELSE
SELECT TOP (@Take) MedName AS [الصنف], -SUM(CAST(QuantityDelta AS decimal(18,3))) AS [صافي الكمية المباعة]
FROM dbo.InventoryMovementsTb
WHERE CreatedAt >= @FromDate AND CreatedAt < @ToDate
  AND SourceType IN (N'SalesInvoice', N'CommercialSalesInvoice', N'CommercialSalesReturn', N'SalesInvoiceCancellation')
  AND (@Search = N'' OR MedName LIKE N'%' + @Search + N'%')
GROUP BY MedName HAVING SUM(CAST(QuantityDelta AS decimal(18,3))) < 0
ORDER BY -SUM(CAST(QuantityDelta AS decimal(18,3))) DESC, MedName;";
    }
}
