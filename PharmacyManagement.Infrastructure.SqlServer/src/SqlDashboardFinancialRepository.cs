/*
 * Reads dashboard financial facts from SQL Server: daily totals of revenue, cost and tax from
 * sales-related journal entries, grouped by day, currency, source type, acting user and original
 * seller. ReadAsync opens a connection from the injected factory and hands a new command to
 * ReadCommandAsync, which clamps the start date, binds both dates, runs Query and maps each row. A
 * caller-supplied demand callback and the cancellation token are checked through Demand before
 * connecting, after opening, before reading, on every row and at the end, so either can stop a
 * read partway. The lookback cap is static and shared by every instance.
 */
namespace PharmacyManagement.Infrastructure.SqlServer {
    using System; using System.Collections.Generic; using System.Data; using System.Data.SqlClient; using System.Threading; using PharmacyManagement.Application;
    /// <summary>
    /// Apart from the static cap, its only state is the connection factory.
    /// </summary>
    public sealed class SqlDashboardFinancialRepository : IDashboardFinancialReadRepository {
        /// <summary>
        /// The cap, in days, that ResolveEffectiveFrom applies until MaximumLookbackDays is set.
        /// </summary>
        public const int DefaultMaximumLookbackDays = 366;
        /// <summary>
        /// The setter writes the static field read by every instance and by ResolveEffectiveFrom; a
        /// value of zero or less turns the cap off.
        /// </summary>
        public static int MaximumLookbackDays { get { return maximumLookbackDays; } set { maximumLookbackDays = value; } }
        /// <summary>
        /// Rejects an empty or reversed range with ArgumentException, then limits the span to the
        /// cap. For a 500-day span with a cap of 366, the result is to minus 366 days. A span of
        /// exactly 366 days keeps from because the test is strictly greater, while 366.5 days is
        /// clamped.
        /// </summary>
        public static DateTime ResolveEffectiveFrom(DateTime from, DateTime to) { if (to <= from) throw new ArgumentException("نهاية الفترة يجب أن تكون بعد بدايتها."); int c = maximumLookbackDays; if (c > 0 && (to - from).TotalDays > c) return to.AddDays(-c); return from; }
        /// <summary>
        /// The factory is called once per ReadAsync. ResolveEffectiveFrom copies the static cap
        /// into a local, so one call uses one value even if the setter runs meanwhile.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory; private static int maximumLookbackDays = DefaultMaximumLookbackDays;
        /// <summary>
        /// A null factory fails at construction rather than at the first read.
        /// </summary>
        public SqlDashboardFinancialRepository(Func<SqlConnection> factory) { connectionFactory = factory ?? throw new ArgumentNullException("factory"); }
        /// <summary>
        /// Owns the connection it gets from the factory and disposes it, with the command, when the
        /// read ends. A SqlException raised while the token is already cancelled is rethrown as
        /// OperationCanceledException carrying the original error. Other SqlExceptions, including
        /// the schema error that Query raises, pass through unchanged.
        /// </summary>
        public async System.Threading.Tasks.Task<IReadOnlyList<DashboardFinancialFact>> ReadAsync(DateTime from, DateTime to, System.Action demandAccess, CancellationToken token) { Demand(demandAccess, token); using (SqlConnection c = connectionFactory()) { try { await c.OpenAsync(token).ConfigureAwait(false); Demand(demandAccess, token); using (SqlCommand q = c.CreateCommand()) { return await ReadCommandAsync(q, from, to, demandAccess, token).ConfigureAwait(false); } } catch (SqlException error) when (token.IsCancellationRequested) { throw new OperationCanceledException("Dashboard financial read cancelled.", error, token); } } }
        internal static async System.Threading.Tasks.Task<IReadOnlyList<DashboardFinancialFact>> ReadCommandAsync(SqlCommand q, DateTime from, DateTime to, System.Action demand, CancellationToken token) {
            // ResolveEffectiveFrom repeats the same range check. Only the start is clamped; to
            // stays as passed.
            Demand(demand, token); if (to <= from) throw new ArgumentException("نهاية الفترة يجب أن تكون بعد بدايتها."); DateTime effectiveFrom = ResolveEffectiveFrom(from, to);
            // Both dates are bound as SQL datetime. Query keeps entries with EntryDate at or after
            // @FromDate and strictly before @ToDate, so an entry stamped exactly at to is
            // excluded. Values outside the datetime range fail when the command runs. The
            // 30-second timeout covers the whole batch, including the dynamic SQL it builds.
            q.CommandText = Query; q.CommandTimeout = 30; q.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = effectiveFrom; q.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = to;
            // Ordinals follow the final SELECT: 0 day, 1 actor, 2 original seller, 3 attribution
            // issue, 4 currency, 5 currency issue, 6 source type, 7 to 9 revenue, cost and tax,
            // and 10 count. Rows are daily aggregates, so every fact gets JournalEntryId 0 and a
            // null SourceId. The count arrives as bigint from COUNT_BIG, and Convert.ToInt32
            // throws OverflowException above int.MaxValue.
            List<DashboardFinancialFact> result = new List<DashboardFinancialFact>(); using (SqlDataReader reader = await q.ExecuteReaderAsync(token).ConfigureAwait(false)) { Demand(demand, token); while (await reader.ReadAsync(token).ConfigureAwait(false)) { Demand(demand, token); result.Add(new DashboardFinancialFact { JournalEntryId = 0, BusinessDay = reader.GetDateTime(0), SourceType = Text(reader, 6), SourceId = null, MovementActor = Text(reader, 1), OriginalSeller = Text(reader, 2), AttributionIssue = Text(reader, 3), CurrencyCode = Text(reader, 4), CurrencyIssue = Text(reader, 5), Revenue = reader.GetDecimal(7), Cost = reader.GetDecimal(8), Tax = reader.GetDecimal(9), MovementCount = Convert.ToInt32(reader.GetValue(10)) }); } } Demand(demand, token); return result.AsReadOnly(); }
        /// <summary>
        /// Maps SQL NULL to a null string. The actor, seller, issue and currency columns can all be
        /// NULL, for example an actor that is blank after trimming.
        /// </summary>
        private static string Text(SqlDataReader reader, int index) { return reader.IsDBNull(index) ? null : reader.GetString(index); }
        /// <summary>
        /// A null callback throws ArgumentNullException on the first check, before any connection
        /// is opened. Cancellation is tested before the callback runs, and any exception the
        /// callback throws propagates and stops the read.
        /// </summary>
        private static void Demand(Action demand, CancellationToken token) { if (demand == null) throw new ArgumentNullException("demand"); token.ThrowIfCancellationRequested(); demand(); }
        /// <summary>
        /// Fails with error 51000 unless both invoice tables exist. It then builds the main query
        /// by filling placeholders with fragments chosen by which columns and tables exist, and
        /// uses NULL currencies where they are absent. For each journal entry it nets account 4000
        /// as revenue, 5000 as cost and 2100 as tax. Any two non-null currency sources that
        /// disagree, such as journal USD and invoice EUR, set CurrencyCode to NULL and
        /// CurrencyIssue to Conflict. The seller comes from exactly one matching invoice, otherwise
        /// from exactly one original SalesInvoice entry; two such entries give AmbiguousOriginal.
        /// Results are summed per day and grouping key.
        /// </summary>
        internal const string Query = @"IF OBJECT_ID(N'dbo.SalesInvoicesTb',N'U') IS NULL OR OBJECT_ID(N'dbo.LegacySalesInvoiceHeadersTb',N'U') IS NULL
 THROW 51000,N'أكمل ترقية مخطط الفواتير قبل عرض أداء البائع وحركات المنفّذ.',1;
DECLARE @DailySql nvarchar(max)=N';WITH LegacyUnits AS
(
 __LEGACY_UNITS__
), FinancialEntries AS
(
 SELECT e.JournalEntryId,CAST(e.EntryDate AS date) AS BusinessDay,e.SourceType,e.SourceId,e.CreatedBy AS MovementActor,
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
 GROUP BY e.JournalEntryId,CAST(e.EntryDate AS date),e.SourceType,e.SourceId,e.CreatedBy,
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
), AttributionEntries AS
(
 SELECT r.JournalEntryId,r.BusinessDay,r.SourceType,r.SourceId,
        NULLIF(LTRIM(RTRIM(r.MovementActor)),N'''') AS MovementActor,
        CASE WHEN h.DocumentCount=1 THEN h.Seller
             WHEN h.DocumentCount=0 AND j.EntryCount=1 THEN j.Seller END AS OriginalSeller,
        CASE WHEN h.DocumentCount>1 OR j.EntryCount>1 THEN N''AmbiguousOriginal''
             WHEN h.DocumentCount=1 AND h.Seller IS NULL THEN N''MissingSeller''
             WHEN h.DocumentCount=0 AND (j.EntryCount<>1 OR j.Seller IS NULL) THEN N''MissingOriginal'' END AS AttributionIssue,
        CASE WHEN r.CurrencyConflict=0 AND NOT(h.DocumentCount=1 AND h.Currency IS NOT NULL AND r.ResolvedCurrency IS NOT NULL AND h.Currency<>r.ResolvedCurrency)
             THEN COALESCE(r.ResolvedCurrency,CASE WHEN h.DocumentCount=1 THEN h.Currency END) END AS CurrencyCode,
        CASE WHEN r.CurrencyConflict=1 OR (h.DocumentCount=1 AND h.Currency IS NOT NULL AND r.ResolvedCurrency IS NOT NULL AND h.Currency<>r.ResolvedCurrency)
             THEN N''Conflict''
             WHEN COALESCE(r.ResolvedCurrency,CASE WHEN h.DocumentCount=1 THEN h.Currency END) IS NULL THEN N''Missing'' END AS CurrencyIssue,
        r.Revenue,r.Cost,r.Tax
 FROM Resolved r
 OUTER APPLY (
  SELECT COUNT_BIG(*) AS DocumentCount,MIN(x.Seller) AS Seller,MIN(x.Currency) AS Currency
  FROM (
   __COMMERCIAL_SELLERS__
   UNION ALL
   SELECT NULLIF(LTRIM(RTRIM(l.EmployeeName)),N''''),CAST(NULL AS nvarchar(10))
   FROM dbo.LegacySalesInvoiceHeadersTb l
   WHERE l.InvoiceReference=r.SourceId AND r.SourceType IN(N''SalesInvoice'',N''SalesInvoiceCancellation'')
  ) x
 ) h
 OUTER APPLY (
  SELECT COUNT_BIG(*) AS EntryCount,MIN(NULLIF(LTRIM(RTRIM(o.CreatedBy)),N'''')) AS Seller
  FROM dbo.JournalEntriesTb o
  WHERE h.DocumentCount=0 AND o.SourceType=N''SalesInvoice'' AND o.SourceId=r.SourceId
    AND r.SourceType IN(N''SalesInvoice'',N''SalesInvoiceCancellation'')
 ) j
), DailyTotals AS
(
 SELECT BusinessDay,CurrencyCode,CurrencyIssue,SourceType,MovementActor,OriginalSeller,AttributionIssue,
        SUM(Revenue) AS Revenue,SUM(Cost) AS Cost,SUM(Tax) AS Tax,COUNT_BIG(*) AS MovementCount
 FROM AttributionEntries
 GROUP BY BusinessDay,CurrencyCode,CurrencyIssue,SourceType,MovementActor,OriginalSeller,AttributionIssue
)
SELECT BusinessDay,MovementActor,OriginalSeller,AttributionIssue,CurrencyCode,CurrencyIssue,SourceType,Revenue,Cost,Tax,MovementCount
FROM DailyTotals
ORDER BY BusinessDay,CurrencyCode,CurrencyIssue,SourceType,MovementActor,OriginalSeller,AttributionIssue;
';
DECLARE @JournalCurrency nvarchar(max)=N'CAST(NULL AS nvarchar(10))';
DECLARE @JournalGroup nvarchar(max)=N'e.JournalEntryId'; IF COL_LENGTH(N'dbo.JournalEntriesTb',N'SystemCurrencyCode') IS NOT NULL SET @JournalGroup=N'e.SystemCurrencyCode';
DECLARE @OriginalJoin nvarchar(max)=N'OUTER APPLY (SELECT CAST(NULL AS nvarchar(10)) AS CurrencyCode,CAST(0 AS int) AS CurrencyConflict) original';
IF COL_LENGTH(N'dbo.JournalEntriesTb',N'SystemCurrencyCode') IS NOT NULL BEGIN SET @JournalCurrency=N'NULLIF(UPPER(LTRIM(RTRIM(e.SystemCurrencyCode))),N'''')'; SET @OriginalJoin=N' OUTER APPLY (SELECT CASE WHEN COUNT_BIG(*)=1 THEN MIN(NULLIF(UPPER(LTRIM(RTRIM(o.SystemCurrencyCode))),N'''')) END AS CurrencyCode,
                    CASE WHEN COUNT_BIG(*)>1 THEN 1 ELSE 0 END AS CurrencyConflict
    FROM dbo.JournalEntriesTb o WHERE e.SourceType=N''SalesInvoiceCancellation'' AND o.SourceType=N''SalesInvoice'' AND o.SourceId=e.SourceId) original'; END;
DECLARE @CommercialJoin nvarchar(max)=N'OUTER APPLY (SELECT CAST(NULL AS int) AS HasDocument,CAST(NULL AS nvarchar(10)) AS CurrencyCode) i';
IF COL_LENGTH(N'dbo.SalesInvoicesTb',N'CurrencyCode') IS NOT NULL AND COL_LENGTH(N'dbo.SalesInvoicesTb',N'InvoiceType') IS NOT NULL SET @CommercialJoin=N' OUTER APPLY (SELECT CAST(1 AS int) AS HasDocument,NULLIF(UPPER(LTRIM(RTRIM(h.CurrencyCode))),N'''') AS CurrencyCode
    FROM dbo.SalesInvoicesTb h WHERE h.InvoiceId=TRY_CONVERT(uniqueidentifier,e.SourceId) AND CONVERT(nvarchar(50),h.InvoiceId)=e.SourceId
      AND ((e.SourceType IN(N''SalesInvoice'',N''SalesInvoiceCancellation'') AND h.InvoiceType=N''Sale'')
           OR (e.SourceType=N''CommercialSalesReturn'' AND h.InvoiceType=N''CreditNote''))) i';
DECLARE @CommercialSellers nvarchar(max)=N'SELECT CAST(NULL AS nvarchar(4000)) AS Seller,CAST(NULL AS nvarchar(10)) AS Currency WHERE 1=0';
IF COL_LENGTH(N'dbo.SalesInvoicesTb',N'CurrencyCode') IS NOT NULL AND COL_LENGTH(N'dbo.SalesInvoicesTb',N'InvoiceType') IS NOT NULL SET @CommercialSellers=N'SELECT NULLIF(LTRIM(RTRIM(CASE WHEN r.SourceType=N''CommercialSalesReturn'' THEN original.IssuedBy ELSE s.IssuedBy END)),N'''') AS Seller,
          NULLIF(UPPER(LTRIM(RTRIM(CASE WHEN r.SourceType=N''CommercialSalesReturn'' THEN original.CurrencyCode ELSE s.CurrencyCode END))),N'''') AS Currency
   FROM dbo.SalesInvoicesTb s
   LEFT JOIN dbo.SalesInvoicesTb original ON original.InvoiceId=s.OriginalInvoiceId AND original.InvoiceType=N''Sale''
   WHERE s.InvoiceId=TRY_CONVERT(uniqueidentifier,r.SourceId) AND CONVERT(nvarchar(50),s.InvoiceId)=r.SourceId
     AND ((r.SourceType IN(N''SalesInvoice'',N''SalesInvoiceCancellation'') AND s.InvoiceType=N''Sale'')
          OR (r.SourceType=N''CommercialSalesReturn'' AND s.InvoiceType=N''CreditNote''))';
DECLARE @LegacyUnits nvarchar(max)=N'SELECT CAST(NULL AS nvarchar(100)) AS InvoiceReference,CAST(1 AS int) AS HasDocument,CAST(NULL AS nvarchar(10)) AS CurrencyCode WHERE 1=0';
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
SET @DailySql=REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(@DailySql,N'__LEGACY_UNITS__',@LegacyUnits),N'__JOURNAL_CURRENCY__',@JournalCurrency),N'__COMMERCIAL_JOIN__',@CommercialJoin),N'__ORIGINAL_JOIN__',@OriginalJoin),N'__JOURNAL_GROUP__',@JournalGroup),N'__COMMERCIAL_SELLERS__',@CommercialSellers);
-- معاملا القراءة السابقان كانا ميتين (لم يُشار إليهما في نص الاستعلام) وأُزيلا مع هذا التوثيق؛
-- التجميع اليومي يحدّ عدد الصفوف ببنائه، فلا حاجة إلى سقف صناعي يُغيّر القيم المعروضة.
EXEC sys.sp_executesql @DailySql,N'@FromDate datetime,@ToDate datetime',@FromDate=@FromDate,@ToDate=@ToDate;"; }
}
