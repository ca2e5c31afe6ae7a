/*
 * Supports medicine lookup against dbo.MedicineTb1 in three ways: ranked free-text search, a
 * most-sold list shown when the search text is empty, and exact barcode resolution. For the
 * most-sold list, SearchAsync first checks which return tables exist. BuildPopularQuery then
 * builds the matching SQL, which reuses the date parameters already bound. Both barcode lookups
 * read at most two rows, and ValidateBarcodeMatch rejects duplicates and matches with no name.
 * Each lookup opens its own connection and uses a ten-second command timeout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlMedicineSearchRepository : IMedicineSearchRepository
    {
        /// <summary>
        /// When both ingredient tables exist, a medicine also matches through the Arabic or Latin
        /// name of any active ingredient linked to it. Otherwise only name, barcode and company are
        /// searched. Results are capped at 100 and ranked: exact barcode 0, exact name 1, name
        /// prefix 2, other 3, then by name. Every LIKE uses '~' as its escape character.
        /// </summary>
        public const string SearchQuery = @"
IF OBJECT_ID(N'dbo.ActiveIngredientsTb', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.MedicineActiveIngredientsTb', N'U') IS NOT NULL
BEGIN
    SELECT TOP (100) m.MedName, ISNULL(m.Barcode,N'') AS Barcode, m.CompName, m.MedQty, m.Sprice, m.ExpDate
    FROM dbo.MedicineTb1 m
    WHERE m.MedName LIKE @Contains ESCAPE '~'
       OR m.Barcode LIKE @Contains ESCAPE '~'
       OR m.CompName LIKE @Contains ESCAPE '~'
       OR EXISTS
       (
           SELECT 1
           FROM dbo.MedicineActiveIngredientsTb mai
           INNER JOIN dbo.ActiveIngredientsTb ai ON ai.ActiveIngredientId = mai.ActiveIngredientId
           WHERE mai.MedName = m.MedName
             AND ai.IsActive = 1
             AND (ai.ArabicName LIKE @Contains ESCAPE '~' OR ai.LatinName LIKE @Contains ESCAPE '~')
       )
    ORDER BY CASE WHEN m.Barcode = @Exact THEN 0 WHEN m.MedName = @Exact THEN 1 WHEN m.MedName LIKE @Prefix ESCAPE '~' THEN 2 ELSE 3 END, m.MedName;
END
ELSE
BEGIN
    SELECT TOP (100) MedName, ISNULL(Barcode,N'') AS Barcode, CompName, MedQty, Sprice, ExpDate
    FROM dbo.MedicineTb1
    WHERE MedName LIKE @Contains ESCAPE '~' OR Barcode LIKE @Contains ESCAPE '~' OR CompName LIKE @Contains ESCAPE '~'
    ORDER BY CASE WHEN Barcode = @Exact THEN 0 WHEN MedName = @Exact THEN 1 WHEN MedName LIKE @Prefix ESCAPE '~' THEN 2 ELSE 3 END, MedName;
END;";

        /// <summary>
        /// NetSold is the negated sum of QuantityDelta, so deltas of -5 and +2 give NetSold 3.
        /// HAVING keeps only net outflows. The outer query returns the top 20 that still have stock
        /// and a price.
        /// </summary>
        public const string PopularQuery = @"
WITH NetSales AS
(
    SELECT MedName, -SUM(CAST(QuantityDelta AS bigint)) AS NetSold
    FROM dbo.InventoryMovementsTb
    WHERE CreatedAt >= @FromDate AND CreatedAt < @ToDate
      AND SourceType IN (N'SalesInvoice', N'CommercialSalesInvoice', N'CommercialSalesReturn', N'SalesInvoiceCancellation')
    GROUP BY MedName
    HAVING SUM(CAST(QuantityDelta AS bigint)) < 0
)
SELECT TOP (20) m.MedName, ISNULL(m.Barcode,N'') AS Barcode, m.CompName, m.MedQty, m.Sprice, m.ExpDate, s.NetSold
FROM dbo.MedicineTb1 m
INNER JOIN NetSales s ON s.MedName = m.MedName
WHERE m.MedQty > 0 AND m.Sprice > 0
ORDER BY s.NetSold DESC, m.MedName;";

        /// <summary>
        /// TOP (2) is enough to tell a unique barcode from a repeated one.
        /// </summary>
        private const string BarcodeQuery = "SELECT TOP (2) MedName, CompName FROM dbo.MedicineTb1 WHERE Barcode = @Barcode ORDER BY MedName;";
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>
        /// Anchors the popularity window; defaults to DateTime.Today.
        /// </summary>
        private readonly Func<DateTime> businessDate;
        public SqlMedicineSearchRepository(Func<SqlConnection> connectionFactory, Func<DateTime> businessDate = null) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); this.businessDate = businessDate ?? (() => DateTime.Today); }
        public static string BuildPopularQuery(bool hasCommercialReturns)
        {
            // Without the return tables, the movement-only query is used unchanged.
            if (!hasCommercialReturns) return PopularQuery;
            // This variant leaves out CommercialSalesReturn movements. Instead it subtracts the
            // lines of issued credit notes referenced by CommercialReturnHeadersTb, filtered on
            // IssuedAtUtc, and sums as decimal(18,3).
            const string query = @"
WITH SalesMovements AS
(
    SELECT MedName, -CAST(QuantityDelta AS decimal(18,3)) AS Quantity
    FROM dbo.InventoryMovementsTb
    WHERE CreatedAt >= @FromDate AND CreatedAt < @ToDate
      AND SourceType IN (N'SalesInvoice', N'CommercialSalesInvoice', N'SalesInvoiceCancellation')
    UNION ALL
    SELECT l.MedName, -CAST(l.Quantity AS decimal(18,3))
    FROM dbo.CommercialReturnHeadersTb r
    INNER JOIN dbo.SalesInvoicesTb i ON i.InvoiceId = r.ReturnInvoiceId
    INNER JOIN dbo.SalesInvoiceLinesTb l ON l.InvoiceId = i.InvoiceId
    WHERE i.Status = N'Issued' AND i.InvoiceType = N'CreditNote'
      AND i.IssuedAtUtc >= @FromDate AND i.IssuedAtUtc < @ToDate
), NetSales AS
(
    SELECT MedName, SUM(Quantity) AS NetSold
    FROM SalesMovements GROUP BY MedName HAVING SUM(Quantity) > 0
)
SELECT TOP (20) m.MedName, ISNULL(m.Barcode,N'') AS Barcode, m.CompName, m.MedQty, m.Sprice, m.ExpDate, s.NetSold
FROM dbo.MedicineTb1 m
INNER JOIN NetSales s ON s.MedName = m.MedName
WHERE m.MedQty > 0 AND m.Sprice > 0
ORDER BY s.NetSold DESC, m.MedName;";
            // Both Replace calls match exact substrings of query, so any edit to those fragments
            // must be copied here. In the result, a snapshot's BaseQuantity, joined on the line id
            // as text, takes precedence over l.Quantity.
            string unitAwareQuery = query.Replace("-CAST(l.Quantity AS decimal(18,3))", "-CAST(COALESCE(u.BaseQuantity,l.Quantity) AS decimal(18,3))")
                .Replace("INNER JOIN dbo.SalesInvoiceLinesTb l ON l.InvoiceId = i.InvoiceId", "INNER JOIN dbo.SalesInvoiceLinesTb l ON l.InvoiceId = i.InvoiceId LEFT JOIN dbo.InvoiceUnitSnapshotsTb u ON u.DocumentKind=N'CommercialReturn' AND u.LineKey=CONVERT(nvarchar(100),l.LineId)");
            // Doubling single quotes lets the query sit inside an N'...' literal. sp_executesql
            // then compiles each variant only when its branch runs and passes @FromDate and
            // @ToDate through.
            Func<string,string> wrap = inner => "EXEC sys.sp_executesql N'" + inner.Replace("'", "''") + "',N'@FromDate datetime2,@ToDate datetime2',@FromDate=@FromDate,@ToDate=@ToDate;";
            // The text from Guard comes before the snapshot-table check, which picks the
            // unit-aware or the plain variant at run time.
            return SqlUnitReportProjection.Guard("SalesInvoiceLinesTb","LineId","CASE","Quantity","UnitPrice",true) + "IF OBJECT_ID(N'dbo.InvoiceUnitSnapshotsTb',N'U') IS NOT NULL BEGIN " + wrap(unitAwareQuery) + " END ELSE BEGIN " + wrap(query) + " END;";
        }
        public static string EscapeSearchPattern(string text) => ArabicSearchText.EscapeLikePattern(text);
        /// <summary>
        /// Null becomes empty and the text is trimmed. Empty text selects the popular list; more
        /// than 200 characters throws before any connection opens. For business day D the window is
        /// D-29 to D+1 exclusive, 30 whole days. A size of 402 fits a 400-character pattern plus
        /// two '%'. The PopularQuery text is replaced after the schema check. Because || binds
        /// tighter than ?:, search results leave NetSold null and never read that missing column.
        /// </summary>
        public async Task<IReadOnlyList<MedicineSearchItem>> SearchAsync(string search, CancellationToken cancellationToken) { string value = (search ?? string.Empty).Trim(); bool showPopular=value.Length==0; if (value.Length>200) throw new InvalidOperationException("عبارة البحث أطول من 200 حرف."); using(var connection=connectionFactory()) using(var command=connection.CreateCommand()) { command.CommandTimeout=10; command.CommandText=showPopular?PopularQuery:SearchQuery; if(showPopular){ var today=businessDate().Date; command.Parameters.Add("@FromDate",SqlDbType.DateTime2).Value=today.AddDays(-29); command.Parameters.Add("@ToDate",SqlDbType.DateTime2).Value=today.AddDays(1); } else { string pattern=ArabicSearchText.ToLikePattern(value); command.Parameters.Add("@Exact",SqlDbType.NVarChar,200).Value=value; command.Parameters.Add("@Contains",SqlDbType.NVarChar,402).Value="%" + pattern + "%"; command.Parameters.Add("@Prefix",SqlDbType.NVarChar,401).Value=pattern + "%"; } await connection.OpenAsync(cancellationToken).ConfigureAwait(false); if(showPopular) { using(var schema=connection.CreateCommand()) { schema.CommandTimeout=10; schema.CommandText="SELECT CASE WHEN OBJECT_ID(N'dbo.CommercialReturnHeadersTb', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.SalesInvoicesTb', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.SalesInvoiceLinesTb', N'U') IS NOT NULL THEN 1 ELSE 0 END;"; bool hasReturns=Convert.ToInt32(await schema.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))==1; command.CommandText=BuildPopularQuery(hasReturns);} } using(var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)) { var rows=new List<MedicineSearchItem>(); while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add(new MedicineSearchItem{MedName=Convert.ToString(reader["MedName"]),Barcode=Convert.ToString(reader["Barcode"]),CompName=Convert.ToString(reader["CompName"]),MedQty=reader["MedQty"]==DBNull.Value?(decimal?)null:Convert.ToDecimal(reader["MedQty"]),Sprice=reader["Sprice"]==DBNull.Value?(decimal?)null:Convert.ToDecimal(reader["Sprice"]),ExpDate=reader["ExpDate"]==DBNull.Value?(DateTime?)null:Convert.ToDateTime(reader["ExpDate"]),NetSold=!showPopular || reader["NetSold"]==DBNull.Value?(decimal?)null:Convert.ToDecimal(reader["NetSold"])}); cancellationToken.ThrowIfCancellationRequested(); return rows.AsReadOnly(); } } }
        /// <summary>
        /// Blank input returns null; a trimmed barcode over 100 characters throws
        /// MedicineBarcodeLengthException.
        /// </summary>
        public async Task<MedicineMatch> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            string value = barcode.Trim();
            if (value.Length > 100) throw new MedicineBarcodeLengthException();
            using(var connection=connectionFactory()) using(var command=connection.CreateCommand())
            {
                command.CommandTimeout=10; command.CommandText=BarcodeQuery; command.Parameters.Add("@Barcode",SqlDbType.NVarChar,100).Value=value;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                // The second read only detects a duplicate; if there is no first row, the method
                // returns null.
                using(var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)){ if(!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null; var first=new MedicineMatch(Convert.ToString(reader["MedName"]),Convert.ToString(reader["CompName"])); bool duplicate=await reader.ReadAsync(cancellationToken).ConfigureAwait(false); cancellationToken.ThrowIfCancellationRequested(); return ValidateBarcodeMatch(first,duplicate); }
            }
        }

        public MedicineMatch FindByBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            string value = barcode.Trim();
            if (value.Length > 100) throw new MedicineBarcodeLengthException();
            using(var connection=connectionFactory()) using(var command=connection.CreateCommand())
            {
                command.CommandTimeout=10; command.CommandText=BarcodeQuery; command.Parameters.Add("@Barcode",SqlDbType.NVarChar,100).Value=value;
                connection.Open();
                using(var reader=command.ExecuteReader()) return ReadUniqueBarcodeMatch(reader);
            }
        }

        /// <summary>
        /// Expects a reader positioned before its first row and consumes up to two rows.
        /// </summary>
        public static MedicineMatch ReadUniqueBarcodeMatch(IDataReader reader)
        {
            if (!reader.Read()) return null;
            var first = new MedicineMatch(Convert.ToString(reader["MedName"]), Convert.ToString(reader["CompName"]));
            return ValidateBarcodeMatch(first, reader.Read());
        }

        /// <summary>
        /// The duplicate check runs first, so a shared barcode throws
        /// MedicineBarcodeAmbiguityException even when the name is blank.
        /// </summary>
        private static MedicineMatch ValidateBarcodeMatch(MedicineMatch match, bool duplicate)
        {
            if (duplicate) throw new MedicineBarcodeAmbiguityException();
            if (string.IsNullOrWhiteSpace(match.MedicineName)) throw new InvalidOperationException("الصنف المرتبط بالباركود بلا اسم صالح. راجع بيانات الأدوية.");
            return match;
        }
    }
}
