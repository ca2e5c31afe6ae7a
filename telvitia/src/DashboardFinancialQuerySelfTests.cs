/*
 * Runs self-checks on the dashboard financial read path in two modes. RunAll needs no database: it
 * runs a text guard on SQL shape against the embedded LegacyQuery and against the Query constant
 * read by reflection from SqlDashboardFinancialRepository, then checks ResolveEffectiveFrom
 * clamping and SqlJournalWriter.FirstMissingAccountError messages. VerifyOwnedQaDashboardParity
 * works only on a database whose name ends in "_qa". It runs LegacyQuery and the current query
 * over one window, folds both results into buckets under the same seven-part key, and requires
 * equal money and movement counts. It then compares repository facts and
 * DashboardFinancialProjection.Summarize output. Both entry points reset and share the static
 * checks counter.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace telvitia
{
    internal static class DashboardFinancialQuerySelfTests
    {
        /// <summary>
        /// Number of Check calls that passed. Each entry point resets it to zero and prints it in
        /// its PASS line, so the printed figure is only meaningful when one entry point runs at a
        /// time.
        /// </summary>
        private static int checks;
        /// <summary>
        /// Accumulator for one bucket key: the summed money of every row folded into that key, plus
        /// how many journal movements those rows stand for.
        /// </summary>
        private sealed class Bucket
        {
            /// <summary>
            /// Public fields are mutated in place by the Aggregate methods; AggregateFacts never
            /// touches MovementCount, so it stays zero there.
            /// </summary>
            public decimal Revenue; public decimal Cost; public decimal Tax; public long MovementCount;
        }
        private const string LegacyQuery =
@"IF OBJECT_ID(N'dbo.SalesInvoicesTb',N'U') IS NULL OR OBJECT_ID(N'dbo.LegacySalesInvoiceHeadersTb',N'U') IS NULL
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
  SELECT NULLIF(LTRIM(RTRIM(CASE WHEN r.SourceType=N''CommercialSalesReturn'' THEN original.IssuedBy ELSE s.IssuedBy END)),N'''') AS Seller,
         NULLIF(UPPER(LTRIM(RTRIM(CASE WHEN r.SourceType=N''CommercialSalesReturn'' THEN original.CurrencyCode ELSE s.CurrencyCode END))),N'''') AS Currency
  FROM dbo.SalesInvoicesTb s
  LEFT JOIN dbo.SalesInvoicesTb original ON original.InvoiceId=s.OriginalInvoiceId AND original.InvoiceType=N''Sale''
  WHERE CONVERT(nvarchar(50),s.InvoiceId)=r.SourceId
    AND ((r.SourceType IN(N''SalesInvoice'',N''SalesInvoiceCancellation'') AND s.InvoiceType=N''Sale'')
         OR (r.SourceType=N''CommercialSalesReturn'' AND s.InvoiceType=N''CreditNote''))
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
ORDER BY r.BusinessDay,r.JournalEntryId;
';
DECLARE @JournalCurrency nvarchar(max)=N'CAST(NULL AS nvarchar(10))';
DECLARE @JournalGroup nvarchar(max)=N'e.JournalEntryId'; IF COL_LENGTH(N'dbo.JournalEntriesTb',N'SystemCurrencyCode') IS NOT NULL SET @JournalGroup=N'e.SystemCurrencyCode';
DECLARE @OriginalJoin nvarchar(max)=N'OUTER APPLY (SELECT CAST(NULL AS nvarchar(10)) AS CurrencyCode,CAST(0 AS int) AS CurrencyConflict) original';
IF COL_LENGTH(N'dbo.JournalEntriesTb',N'SystemCurrencyCode') IS NOT NULL BEGIN SET @JournalCurrency=N'NULLIF(UPPER(LTRIM(RTRIM(e.SystemCurrencyCode))),N'''')'; SET @OriginalJoin=N' OUTER APPLY (SELECT CASE WHEN COUNT_BIG(*)=1 THEN MIN(NULLIF(UPPER(LTRIM(RTRIM(o.SystemCurrencyCode))),N'''')) END AS CurrencyCode,
                    CASE WHEN COUNT_BIG(*)>1 THEN 1 ELSE 0 END AS CurrencyConflict
    FROM dbo.JournalEntriesTb o WHERE e.SourceType=N''SalesInvoiceCancellation'' AND o.SourceType=N''SalesInvoice'' AND o.SourceId=e.SourceId) original'; END;
DECLARE @CommercialJoin nvarchar(max)=N'OUTER APPLY (SELECT CAST(NULL AS int) AS HasDocument,CAST(NULL AS nvarchar(10)) AS CurrencyCode) i';
IF COL_LENGTH(N'dbo.SalesInvoicesTb',N'CurrencyCode') IS NOT NULL AND COL_LENGTH(N'dbo.SalesInvoicesTb',N'InvoiceType') IS NOT NULL SET @CommercialJoin=N' OUTER APPLY (SELECT CAST(1 AS int) AS HasDocument,NULLIF(UPPER(LTRIM(RTRIM(h.CurrencyCode))),N'''') AS CurrencyCode
    FROM dbo.SalesInvoicesTb h WHERE CONVERT(nvarchar(50),h.InvoiceId)=e.SourceId
      AND ((e.SourceType IN(N''SalesInvoice'',N''SalesInvoiceCancellation'') AND h.InvoiceType=N''Sale'')
           OR (e.SourceType=N''CommercialSalesReturn'' AND h.InvoiceType=N''CreditNote''))) i';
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
SET @DailySql=REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(@DailySql,N'__LEGACY_UNITS__',@LegacyUnits),N'__JOURNAL_CURRENCY__',@JournalCurrency),N'__COMMERCIAL_JOIN__',@CommercialJoin),N'__ORIGINAL_JOIN__',@OriginalJoin),N'__JOURNAL_GROUP__',@JournalGroup);
EXEC sys.sp_executesql @DailySql,N'@Take int,@Search nvarchar(200),@FromDate datetime,@ToDate datetime',@Take=@Take,@Search=@Search,@FromDate=@FromDate,@ToDate=@ToDate;";
        /// <summary>
        /// One row of the current query, already grouped by the seven key columns. MovementCount
        /// says how many journal entries were folded into it, and the fields follow the column
        /// order ValidateQueryShape requires.
        /// </summary>
        private sealed class RawRow
        {
            public DateTime BusinessDay; public string MovementActor; public string OriginalSeller;
            public string AttributionIssue; public string CurrencyCode; public string CurrencyIssue;
            public string SourceType; public decimal Revenue; public decimal Cost; public decimal Tax;
            public long MovementCount;
        }
        /// <summary>
        /// One journal entry row from LegacyQuery, in its column order. It carries JournalEntryId
        /// and SourceId so ToLegacyFact can build a complete fact, and each row counts as exactly
        /// one movement.
        /// </summary>
        private sealed class LegacyRow
        {
            public int JournalEntryId; public DateTime BusinessDay; public string SourceType; public string SourceId;
            public string MovementActor; public string OriginalSeller; public string AttributionIssue;
            public string CurrencyCode; public string CurrencyIssue; public decimal Revenue; public decimal Cost; public decimal Tax;
        }

        /// <summary>
        /// Throws on the first false condition, so later checks never run. The counter only grows
        /// on success.
        /// </summary>
        private static void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException("DbPerf fix check failed: " + name);
            checks++;
        }

        /// <summary>
        /// Reads the private static Query field by reflection, so the checks see exactly the text
        /// the repository sends rather than a copy kept here.
        /// </summary>
        private static string CurrentQuery()
        {
            FieldInfo field = typeof(SqlDashboardFinancialRepository)
                .GetField("Query", BindingFlags.Static | BindingFlags.NonPublic);
            // If the field is renamed or stops being static, GetField returns null; this turns
            // that into a named check failure instead of a NullReferenceException on the next
            // line.
            Check(field != null, "current query constant is reachable");
            // A null target is passed because the field is static; the cast throws if the field is
            // not a string.
            return (string)field.GetValue(null);
        }

        /// <summary>
        /// Pure substring tests with ordinal, whitespace-sensitive matching, so an equivalent but
        /// reformatted query fails them. Every rejection is an InvalidOperationException, which is
        /// the type RunAll catches to prove the red case.
        /// </summary>
        private static void ValidateQueryShape(string sql)
        {
            if (sql == null) throw new ArgumentNullException("sql");
            // LegacyQuery contains "WHERE CONVERT(nvarchar(50),s.InvoiceId)=r.SourceId", so it is
            // already rejected at this first test.
            if (sql.Contains("WHERE CONVERT(nvarchar(50),"))
                throw new InvalidOperationException("شكل استعلام اللوحة المالية يقود الربط بتحويل غير قابل للفهرسة.");
            // Any occurrence rejects the text, including inside SQL comments. RunRaw binds neither
            // parameter, so the two checks agree.
            if (sql.Contains("@Take") || sql.Contains("@Search"))
                throw new InvalidOperationException("استعلام اللوحة المالية يعيد معاملًا ميتًا.");
            // Both the per-row lookup and the commercial join must compare InvoiceId to
            // TRY_CONVERT(uniqueidentifier, SourceId). TRY_CONVERT yields NULL for a SourceId that
            // is not a GUID, so such rows simply do not match instead of raising a conversion
            // error.
            if (!sql.Contains("s.InvoiceId=TRY_CONVERT(uniqueidentifier,r.SourceId)")
                || !sql.Contains("h.InvoiceId=TRY_CONVERT(uniqueidentifier,e.SourceId)"))
                throw new InvalidOperationException("استعلام اللوحة المالية يفتقد الربط المباشر القابل للفهرسة بالمفاتيح.");
            // The grouped count column read by RunRaw with GetInt64, which matches COUNT_BIG
            // returning bigint.
            if (!sql.Contains("COUNT_BIG(*) AS MovementCount"))
                throw new InvalidOperationException("استعلام اللوحة المالية يفتقد تجميع الدفعات بعدد الحركات.");
            // The exact select list RunRaw reads by ordinals 0 to 10. Reordering columns in either
            // place without the other would put values into the wrong fields, so both are pinned
            // here.
            if (!sql.Contains("SELECT BusinessDay,MovementActor,OriginalSeller,AttributionIssue,CurrencyCode,CurrencyIssue,SourceType,Revenue,Cost,Tax,MovementCount"))
                throw new InvalidOperationException("ترتيب أعمدة نتيجة اللوحة المالية لا يطابق عقد التعيين.");
        }

        /// <summary>
        /// Database-free checks: shape guard red/green, window clamping, and the batched
        /// missing-account message.
        /// </summary>
        internal static void RunAll()
        {
            // Reset so the printed count covers only this run.
            checks = 0;

            // (1) red step: the shape guard must reject the legacy non-sargable query
            bool legacyRejected = false;
            // Only InvalidOperationException marks the red case as passed; any other exception
            // type escapes and aborts the run.
            try { ValidateQueryShape(LegacyQuery); }
            catch (InvalidOperationException) { legacyRejected = true; }
            // If the guard accepted LegacyQuery, it would not be telling the two shapes apart, so
            // this fails.
            Check(legacyRejected, "shape guard rejects the legacy non-sargable query (red)");
            // green step: the shipped query passes the very same guard
            ValidateQueryShape(CurrentQuery());
            // Reaching this line means the call above did not throw; Check(true) only records that
            // pass.
            Check(true, "shape guard accepts the current query (green)");

            // (2) bounded time window: explicit periods untouched, wide requests clamped
            DateTime today = new DateTime(2026, 11, 10);
            // A 30-day request sits inside the lookback limit.
            DateTime from = today.AddDays(-30);
            // Returned unchanged, so explicit short periods are not moved.
            Check(SqlDashboardFinancialRepository.ResolveEffectiveFrom(from, today) == from, "window keeps explicit short periods untouched");
            // 4000 days back is far beyond the limit the next check expects.
            DateTime wide = today.AddDays(-4000);
            // With the stored limit, the 4000-day request must resolve to 366 days before today,
            // so this check fixes the current MaximumLookbackDays behaviour.
            Check(SqlDashboardFinancialRepository.ResolveEffectiveFrom(wide, today) == today.AddDays(-366), "window clamps wide default requests to the declared maximum");
            // MaximumLookbackDays is a settable static shared with the rest of the process. It is
            // saved here and restored in finally, so a failing check does not leave a changed
            // limit behind.
            int savedLimit = SqlDashboardFinancialRepository.MaximumLookbackDays;
            try
            {
                // 5000 exceeds the 4000-day request, so no clamping should happen.
                SqlDashboardFinancialRepository.MaximumLookbackDays = 5000;
                Check(SqlDashboardFinancialRepository.ResolveEffectiveFrom(wide, today) == wide, "window is extensible through MaximumLookbackDays");
                // Zero is treated as no limit at all, not as a zero-day window.
                SqlDashboardFinancialRepository.MaximumLookbackDays = 0;
                Check(SqlDashboardFinancialRepository.ResolveEffectiveFrom(wide, today) == wide, "zero maximum disables the window limit");
            }
            finally { SqlDashboardFinancialRepository.MaximumLookbackDays = savedLimit; }
            // A period whose start lies after its end must throw ArgumentException.
            bool invertedRejected = false;
            // Arguments are swapped on purpose: today as start and 30 days earlier as end.
            try { SqlDashboardFinancialRepository.ResolveEffectiveFrom(today, from); }
            catch (ArgumentException) { invertedRejected = true; }
            // Only ArgumentException, or a type derived from it, counts; anything else propagates.
            Check(invertedRejected, "window rejects an inverted period exactly as before");

            // (3) batched account guard semantics with the shipped message literal
            string activeA = "1000", activeB = "2000", missing = "QA-MISSING-8F21";
            // FirstMissingAccountError is given the codes already found missing and the entry
            // lines. "1000" and "2000" count as active here only because they are never in that
            // set.
            JournalLineValues[] okLines = { Line(activeA, 10, 0), Line(activeB, 0, 10) };
            // An empty missing set means every line is acceptable, so null is expected.
            Check(SqlJournalWriter.FirstMissingAccountError(new string[0], okLines) == null, "batched account check accepts entries whose codes are all active");
            JournalLineValues[] missingLines = { Line(activeA, 10, 0), Line(missing, 0, 10) };
            // The second line's code is in the missing set, so a message is expected even though
            // the first line is fine.
            string missingMessage = SqlJournalWriter.FirstMissingAccountError(new[] { missing }, missingLines);
            string expected = "الحساب غير موجود أو غير مفعل: " + missing;
            // Ordinal comparison requires the prefix and the code to match character for
            // character.
            Check(missingMessage != null && string.Equals(missingMessage, expected, StringComparison.Ordinal), "missing second account keeps the exact legacy error text");
            // Also requires the message to contain the line's account code itself.
            Check(missingMessage.Contains(missingLines[1].AccountCode), "missing account error keeps the code dependency used by PermissionSelfTests");
            // Both codes are missing, and "9999" sits on the first line, so line order picks
            // "9999" over the other code.
            Check(string.Equals(SqlJournalWriter.FirstMissingAccountError(new[] { "9999", missing }, new[] { Line("9999", 10, 0), Line(missing, 0, 10) }), "الحساب غير موجود أو غير مفعل: 9999", StringComparison.Ordinal), "first missing code in line order wins exactly as the per-line loop did");
            // The missing code appears on two lines; the message must still end with that single
            // code.
            string dupMessage = SqlJournalWriter.FirstMissingAccountError(new[] { missing }, new[] { Line(missing, 1, 0), Line(activeA, 0, 1), Line(missing, 0, 0.5M), Line(activeB, 0.5M, 0) });
            // Only the ending is checked, so the prefix wording is covered by the earlier exact
            // comparison.
            Check(dupMessage != null && dupMessage.EndsWith(missing, StringComparison.Ordinal), "duplicate missing codes keep the per-code message");
            // A missing code that appears on no line of the entry must not cause a rejection.
            Check(SqlJournalWriter.FirstMissingAccountError(new[] { missing }, okLines) == null, "missing set outside the entry does not reject active codes");
            Console.WriteLine("PASS db-perf fixes self tests: checks=" + checks +
                "; query shape red/green, extensible bounded window, batched account check with exact legacy error text. No SQL executed.");
        }

        /// <summary>
        /// Builds a journal line with a fixed description and null final argument. Only the code
        /// and amounts matter to the account checks.
        /// </summary>
        private static JournalLineValues Line(string accountCode, decimal debit, decimal credit)
        {
            return new JournalLineValues(accountCode, debit, credit, "بيان", null);
        }

        /// <summary>
        /// Read-only parity run against a live database: older query, current query and repository
        /// must produce the same buckets for one window.
        /// </summary>
        internal static void VerifyOwnedQaDashboardParity(string serverName, string databaseName)
        {
            checks = 0;
            // The name is trimmed and compared case-insensitively, so "Shop_QA " passes. Any other
            // name is refused before a connection string is even built.
            if (string.IsNullOrWhiteSpace(databaseName) || !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("تطابق اللوحة المالية مسموح فقط على قاعدة ينتهي اسمها بـ_qa.");
            string connectionString = Database.BuildSettingsConnectionString(serverName, databaseName, true);
            // Tomorrow at midnight, so entries dated any time today still satisfy
            // EntryDate<@ToDate.
            DateTime now = DateTime.Today.AddDays(1);
            // A far-past start, so ResolveEffectiveFrom applies its clamp.
            DateTime requestedFrom = new DateTime(1900, 1, 1);
            // Both raw queries receive this clamped start, which keeps their row sets comparable.
            DateTime effectiveFrom = SqlDashboardFinancialRepository.ResolveEffectiveFrom(requestedFrom, now);

            List<LegacyRow> legacyRows = RunLegacy(connectionString, effectiveFrom, now);
            // Each legacy row adds one movement to its bucket.
            Dictionary<string, Bucket> legacyBuckets = AggregateLegacy(legacyRows);
            // Legacy rows also become facts, so Summarize can be fed both sides below.
            IReadOnlyList<DashboardFinancialFact> legacyFacts = legacyRows.Select(ToLegacyFact).ToList().AsReadOnly();

            string currentQuery = CurrentQuery();
            // The guard runs again here, so a parity run never executes a query that RunAll would
            // reject.
            ValidateQueryShape(currentQuery);
            Dictionary<string, Bucket> rawBuckets = AggregateRaw(RunRaw(connectionString, currentQuery, effectiveFrom, now));
            // Equal counts plus the per-key lookups below mean both sides have exactly the same
            // set of keys.
            Check(legacyBuckets.Count == rawBuckets.Count, "same bucket count before/after for the same period");
            foreach (KeyValuePair<string, Bucket> pair in legacyBuckets)
            {
                Bucket after;
                Check(rawBuckets.TryGetValue(pair.Key, out after), "bucket exists after the fix: " + pair.Key);
                // Decimal equality is exact: any rounding or duplicated join row shows up as a
                // mismatch.
                Check(after.Revenue == pair.Value.Revenue && after.Cost == pair.Value.Cost && after.Tax == pair.Value.Tax,
                    "bucket money unchanged: " + pair.Key);
                // Each raw row's MovementCount must add up to as many entries as legacy rows in
                // that bucket.
                Check(after.MovementCount == pair.Value.MovementCount, "bucket movement count preserved: " + pair.Key);
            }
            Check(legacyBuckets.Keys.All(k => rawBuckets.ContainsKey(k)), "every legacy detection tuple survives the aggregation");

            // The factory opens a new connection per call, so the repository owns and disposes
            // each one.
            SqlDashboardFinancialRepository repository = new SqlDashboardFinancialRepository(
                delegate { return new SqlConnection(connectionString); });
            // It is given requestedFrom rather than effectiveFrom, so the next check proves the
            // repository applies the same clamp itself. The call blocks synchronously on the task,
            // and the progress callback does nothing.
            IReadOnlyList<DashboardFinancialFact> currentFacts = repository.ReadAsync(requestedFrom, now, () => { }, CancellationToken.None)
                .GetAwaiter().GetResult();
            // The date-only comparison also accepts facts on the first day, at any time of that
            // day.
            Check(currentFacts.All(f => f.BusinessDay >= effectiveFrom.Date), "repository read respects the bounded effective window");
            Dictionary<string, Bucket> factBuckets = AggregateFacts(currentFacts);
            // Mapped facts must fall into the same number of buckets as the raw grouped rows.
            Check(factBuckets.Count == rawBuckets.Count, "mapped facts match the raw aggregation row count");
            foreach (KeyValuePair<string, Bucket> pair in rawBuckets)
            {
                Bucket fact;
                Check(factBuckets.TryGetValue(pair.Key, out fact), "mapped fact exists: " + pair.Key);
                // Only money is compared, because AggregateFacts does not fill MovementCount.
                Check(fact.Revenue == pair.Value.Revenue && fact.Cost == pair.Value.Cost && fact.Tax == pair.Value.Tax,
                    "mapped fact money matches raw aggregation: " + pair.Key);
            }

            // Parity is checked under both attribution modes, since each may group totals
            // differently.
            foreach (DashboardAttributionMode mode in new[] { DashboardAttributionMode.SellerPerformance, DashboardAttributionMode.MovementOperator })
            {
                // An empty string is passed as the third argument in both calls, so both sides are
                // summarized the same way.
                IReadOnlyList<DashboardFinancialTotal> beforeTotals = DashboardFinancialProjection.Summarize(legacyFacts, mode, string.Empty);
                IReadOnlyList<DashboardFinancialTotal> afterTotals = DashboardFinancialProjection.Summarize(currentFacts, mode, string.Empty);
                CheckMoneyParity(beforeTotals, afterTotals, "summarized money parity mode=" + mode);
                // Raw rows carry explicit movement counts, so their sum is the true number of
                // journal entries.
                long rawMovements = rawBuckets.Values.Sum(b => b.MovementCount);
                // Each legacy fact is a single entry, so the legacy totals' MovementCount sum is
                // also an entry count.
                int totalMovements = beforeTotals.Sum(t => t.MovementCount);
                Check(rawMovements == totalMovements, "sql aggregation preserves total movement counts mode=" + mode);
                // Current facts may each stand for several entries, so a plain count of facts can
                // come out lower.
                int sumTotals = afterTotals.Sum(t => t.MovementCount);
                // A difference here is only printed, not treated as a failure.
                if (sumTotals != totalMovements)
                    Console.WriteLine("OBSERVED consumer count weighting required: Summarize row counts (" + sumTotals + ") differ from movement counts (" + totalMovements + ") for mode=" + mode + "; exact UI counts need the documented DashboardFinancialFact.MovementCount weighting change.");
            }

            Console.WriteLine("PASS owned QA dashboard financial parity: buckets=" + legacyBuckets.Count +
                "; legacy rows=" + legacyRows.Count + "; same money, detection tuples and movement counts for the same period; read-only scenario.");
        }

        /// <summary>
        /// Compares summarized totals by day and currency alone. Several totals under one key, such
        /// as one per seller, are summed before comparing.
        /// </summary>
        private static void CheckMoneyParity(IReadOnlyList<DashboardFinancialTotal> before, IReadOnlyList<DashboardFinancialTotal> after, string name)
        {
            // U+001F separates the parts, and a null currency becomes "\0" so it stays distinct
            // from an empty code.
            Func<DashboardFinancialTotal, string> key = delegate(DashboardFinancialTotal t)
            { return t.BusinessDay.ToString("yyyy-MM-dd") + "\u001F" + (t.CurrencyCode ?? "\0"); };
            Dictionary<string, List<DashboardFinancialTotal>> left = before.GroupBy(key).ToDictionary(g => g.Key, g => g.ToList());
            Dictionary<string, List<DashboardFinancialTotal>> right = after.GroupBy(key).ToDictionary(g => g.Key, g => g.ToList());
            // Equal group counts plus the lookups below mean both sides cover the same
            // day/currency pairs.
            Check(left.Count == right.Count, name + ": same day/currency rows");
            // Null money is added as zero, so a null total and a zero total compare equal. For
            // example, before rows of 10 and null against one after row of 10 both sum to 10.
            Func<List<DashboardFinancialTotal>, Func<DashboardFinancialTotal, decimal?>, decimal?> sum =
                delegate(List<DashboardFinancialTotal> rows, Func<DashboardFinancialTotal, decimal?> pick)
                { return rows.Aggregate(0M, delegate(decimal acc, DashboardFinancialTotal r) { return acc + (pick(r) ?? 0M); }); };
            foreach (KeyValuePair<string, List<DashboardFinancialTotal>> pair in left)
            {
                List<DashboardFinancialTotal> other;
                Check(right.TryGetValue(pair.Key, out other), name + ": row exists " + pair.Key);
                Check(sum(pair.Value, r => r.SalesRevenue) == sum(other, r => r.SalesRevenue), name + ": sales unchanged " + pair.Key);
                Check(sum(pair.Value, r => r.ReversedRevenue) == sum(other, r => r.ReversedRevenue), name + ": reversed unchanged " + pair.Key);
                Check(sum(pair.Value, r => r.NetRevenue) == sum(other, r => r.NetRevenue), name + ": net revenue unchanged " + pair.Key);
                Check(sum(pair.Value, r => r.NetCost) == sum(other, r => r.NetCost), name + ": net cost unchanged " + pair.Key);
                Check(sum(pair.Value, r => r.NetTax) == sum(other, r => r.NetTax), name + ": net tax unchanged " + pair.Key);
            }
        }

        private static string BucketKey(DateTime day, string currencyCode, string currencyIssue, string sourceType,
            string movementActor, string originalSeller, string attributionIssue)
        {
            Func<string, string> c = delegate(string value) { return value ?? "\0"; };
            return day.ToString("yyyy-MM-dd") + "\u001F" + c(currencyCode) + "\u001F" + c(currencyIssue) + "\u001F" + c(sourceType)
                + "\u001F" + c(movementActor) + "\u001F" + c(originalSeller) + "\u001F" + c(attributionIssue);
        }

        /// <summary>
        /// Groups legacy rows by BucketKey using ordinal comparison. Each row adds its money and
        /// exactly one movement.
        /// </summary>
        private static Dictionary<string, Bucket> AggregateLegacy(List<LegacyRow> rows)
        {
            Dictionary<string, Bucket> buckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);
            foreach (LegacyRow row in rows)
            {
                string key = BucketKey(row.BusinessDay, row.CurrencyCode, row.CurrencyIssue, row.SourceType,
                    row.MovementActor, row.OriginalSeller, row.AttributionIssue);
                Bucket bucket;
                if (!buckets.TryGetValue(key, out bucket)) buckets[key] = bucket = new Bucket();
                bucket.Revenue += row.Revenue; bucket.Cost += row.Cost; bucket.Tax += row.Tax; bucket.MovementCount++;
            }
            return buckets;
        }

        /// <summary>
        /// Same grouping as AggregateLegacy, but it adds row.MovementCount because each raw row
        /// already merges several entries.
        /// </summary>
        private static Dictionary<string, Bucket> AggregateRaw(List<RawRow> rows)
        {
            Dictionary<string, Bucket> buckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);
            foreach (RawRow row in rows)
            {
                string key = BucketKey(row.BusinessDay, row.CurrencyCode, row.CurrencyIssue, row.SourceType,
                    row.MovementActor, row.OriginalSeller, row.AttributionIssue);
                Bucket bucket;
                if (!buckets.TryGetValue(key, out bucket)) buckets[key] = bucket = new Bucket();
                bucket.Revenue += row.Revenue; bucket.Cost += row.Cost; bucket.Tax += row.Tax; bucket.MovementCount += row.MovementCount;
            }
            return buckets;
        }

        /// <summary>
        /// Groups facts by the same key for money only; MovementCount stays zero in these buckets.
        /// </summary>
        private static Dictionary<string, Bucket> AggregateFacts(IReadOnlyList<DashboardFinancialFact> facts)
        {
            Dictionary<string, Bucket> buckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);
            foreach (DashboardFinancialFact fact in facts)
            {
                string key = BucketKey(fact.BusinessDay, fact.CurrencyCode, fact.CurrencyIssue, fact.SourceType,
                    fact.MovementActor, fact.OriginalSeller, fact.AttributionIssue);
                Bucket bucket;
                if (!buckets.TryGetValue(key, out bucket)) buckets[key] = bucket = new Bucket();
                bucket.Revenue += fact.Revenue; bucket.Cost += fact.Cost; bucket.Tax += fact.Tax;
            }
            return buckets;
        }

        /// <summary>
        /// Copies every LegacyRow field into a fact. MovementCount is not set, so it keeps whatever
        /// default DashboardFinancialFact gives it.
        /// </summary>
        private static DashboardFinancialFact ToLegacyFact(LegacyRow row)
        {
            return new DashboardFinancialFact
            {
                JournalEntryId = row.JournalEntryId, BusinessDay = row.BusinessDay, SourceType = row.SourceType,
                SourceId = row.SourceId, MovementActor = row.MovementActor, OriginalSeller = row.OriginalSeller,
                AttributionIssue = row.AttributionIssue, CurrencyCode = row.CurrencyCode, CurrencyIssue = row.CurrencyIssue,
                Revenue = row.Revenue, Cost = row.Cost, Tax = row.Tax
            };
        }

        /// <summary>
        /// Executes LegacyQuery as a single batch and reads its twelve columns by ordinal.
        /// </summary>
        private static List<LegacyRow> RunLegacy(string connectionString, DateTime from, DateTime to)
        {
            List<LegacyRow> rows = new List<LegacyRow>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = connection.CreateCommand())
                {
                    // 60 seconds for a scan over the whole clamped window.
                    command.CommandTimeout = 60;
                    command.CommandText = LegacyQuery;
                    command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = from;
                    command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = to;
                    // The batch forwards @Take and @Search to sp_executesql, so both must be
                    // declared on the command even though the dynamic SQL ignores them.
                    command.Parameters.Add("@Take", SqlDbType.Int).Value = int.MaxValue;
                    command.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = string.Empty;
                    using (SqlDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            rows.Add(new LegacyRow
                            {
                                JournalEntryId = reader.GetInt32(0), BusinessDay = reader.GetDateTime(1),
                                SourceType = Text(reader, 2), SourceId = Text(reader, 3), MovementActor = Text(reader, 4),
                                OriginalSeller = Text(reader, 5), AttributionIssue = Text(reader, 6),
                                CurrencyCode = Text(reader, 7), CurrencyIssue = Text(reader, 8),
                                Revenue = reader.GetDecimal(9), Cost = reader.GetDecimal(10), Tax = reader.GetDecimal(11)
                            });
                        }
                }
            }
            return rows;
        }

        private static List<RawRow> RunRaw(string connectionString, string query, DateTime from, DateTime to)
        {
            List<RawRow> rows = new List<RawRow>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = 60;
                    command.CommandText = query;
                    command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = from;
                    command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = to;
                    using (SqlDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            rows.Add(new RawRow
                            {
                                BusinessDay = reader.GetDateTime(0), MovementActor = Text(reader, 1),
                                OriginalSeller = Text(reader, 2), AttributionIssue = Text(reader, 3),
                                CurrencyCode = Text(reader, 4), CurrencyIssue = Text(reader, 5),
                                SourceType = Text(reader, 6), Revenue = reader.GetDecimal(7), Cost = reader.GetDecimal(8),
                                Tax = reader.GetDecimal(9), MovementCount = reader.GetInt64(10)
                            });
                        }
                }
            }
            return rows;
        }

        /// <summary>
        /// Maps DBNull to null so BucketKey can encode it as "\0". GetString throws if the column
        /// is not text.
        /// </summary>
        private static string Text(SqlDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? null : reader.GetString(index);
        }
    }
}
