/*
 * Runs medicine lookups against SQL Server for the UI: holds two query texts and forwards pattern
 * escaping, popular-query building, barcode lookup and reader parsing to the application and SQL
 * repository layers. Matches come back as MedicineMatch and Adapt narrows them to a
 * MedicineLookupResult holding only the medicine and company names.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using System.Data;

namespace telvitia
{
    internal static class MedicineLookupService
    {
        internal const string SearchQuery =
            "\r\nIF OBJECT_ID(N'dbo.ActiveIngredientsTb', N'U') IS NOT NULL" +
            "\r\n   AND OBJECT_ID(N'dbo.MedicineActiveIngredientsTb', N'U') IS NOT NULL" +
            "\r\nBEGIN" +
            "\r\n    SELECT TOP (100) m.MedName, ISNULL(m.Barcode,N'') AS Barcode, m.CompName, m.MedQty, m.Sprice, m.ExpDate" +
            "\r\n    FROM dbo.MedicineTb1 m" +
            "\r\n    WHERE m.MedName LIKE @Contains ESCAPE '~'" +
            "\r\n       OR m.Barcode LIKE @Contains ESCAPE '~'" +
            "\r\n       OR m.CompName LIKE @Contains ESCAPE '~'" +
            "\r\n       OR EXISTS" +
            "\r\n       (" +
            "\r\n           SELECT 1" +
            "\r\n           FROM dbo.MedicineActiveIngredientsTb mai" +
            "\r\n           INNER JOIN dbo.ActiveIngredientsTb ai ON ai.ActiveIngredientId = mai.ActiveIngredientId" +
            "\r\n           WHERE mai.MedName = m.MedName" +
            "\r\n             AND ai.IsActive = 1" +
            "\r\n             AND (ai.ArabicName LIKE @Contains ESCAPE '~' OR ai.LatinName LIKE @Contains ESCAPE '~')" +
            "\r\n       )" +
            "\r\n    ORDER BY CASE WHEN m.Barcode = @Exact THEN 0 WHEN m.MedName = @Exact THEN 1 WHEN m.MedName LIKE @Prefix ESCAPE '~' THEN 2 ELSE 3 END, m.MedName;" +
            "\r\nEND" +
            "\r\nELSE" +
            "\r\nBEGIN" +
            "\r\n    SELECT TOP (100) MedName, ISNULL(Barcode,N'') AS Barcode, CompName, MedQty, Sprice, ExpDate" +
            "\r\n    FROM dbo.MedicineTb1" +
            "\r\n    WHERE MedName LIKE @Contains ESCAPE '~' OR Barcode LIKE @Contains ESCAPE '~' OR CompName LIKE @Contains ESCAPE '~'" +
            "\r\n    ORDER BY CASE WHEN Barcode = @Exact THEN 0 WHEN MedName = @Exact THEN 1 WHEN MedName LIKE @Prefix ESCAPE '~' THEN 2 ELSE 3 END, MedName;" +
            "\r\nEND;";

        internal const string PopularQuery =
            "\r\nWITH NetSales AS" +
            "\r\n(" +
            "\r\n    SELECT MedName, -SUM(CAST(QuantityDelta AS bigint)) AS NetSold" +
            "\r\n    FROM dbo.InventoryMovementsTb" +
            "\r\n    WHERE CreatedAt >= @FromDate AND CreatedAt < @ToDate" +
            "\r\n      AND SourceType IN (N'SalesInvoice', N'CommercialSalesInvoice', N'CommercialSalesReturn', N'SalesInvoiceCancellation')" +
            "\r\n    GROUP BY MedName" +
            "\r\n    HAVING SUM(CAST(QuantityDelta AS bigint)) < 0" +
            "\r\n)" +
            "\r\nSELECT TOP (20) m.MedName, ISNULL(m.Barcode,N'') AS Barcode, m.CompName, m.MedQty, m.Sprice, m.ExpDate, s.NetSold" +
            "\r\nFROM dbo.MedicineTb1 m" +
            "\r\nINNER JOIN NetSales s ON s.MedName = m.MedName" +
            "\r\nWHERE m.MedQty > 0 AND m.Sprice > 0" +
            "\r\nORDER BY s.NetSold DESC, m.MedName;";

        /// <summary>
        /// Passes hasReturns through unchanged; the repository builds the query text.
        /// </summary>
        internal static string BuildPopularQuery(bool hasReturns)
        {
            return SqlMedicineSearchRepository.BuildPopularQuery(hasReturns);
        }

        internal static string EscapeSearchPattern(string value)
        {
            return SqlMedicineSearchRepository.EscapeSearchPattern(value);
        }

        /// <summary>
        /// Opens a new barcode session on every call, reading the connection string through the
        /// delegate and using the Purchases permission.
        /// </summary>
        internal static MedicineLookupResult FindByBarcode(string barcode, OperationActor actor)
        {
            return Adapt(ApplicationServices.CreateMedicineBarcodeSession(
                () => Database.ConnectionString,
                AppPermission.Purchases).Service.FindByBarcode(barcode, actor));
        }

        internal static MedicineLookupResult ReadUniqueBarcodeMatch(IDataReader reader)
        {
            return Adapt(SqlMedicineSearchRepository.ReadUniqueBarcodeMatch(reader));
        }

        /// <summary>
        /// A null match stays null, so callers see no match rather than an empty result.
        /// </summary>
        private static MedicineLookupResult Adapt(MedicineMatch value)
        {
            return value == null ? null : new MedicineLookupResult(value.MedicineName, value.CompanyName);
        }
    }
}
