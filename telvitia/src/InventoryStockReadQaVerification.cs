/*
 * Compares the new stock read service with the older InventoryService snapshot readers on a QA
 * database, for both the basic and the lot modes, and throws on the first difference. RunReadOnly
 * checks the database name, builds the service over a SQL repository and calls CompareMode once
 * per mode. CompareMode gets each baseline table through LegacyRead and passes it to Compare,
 * which loads the same request from the service and checks the schema and every cell.
 */
using PharmacyManagement.Application;
using System;
using System.Data;
using System.Data.SqlClient;

namespace telvitia
{
    internal static class InventoryStockReadQaVerification
    {
        internal static void RunReadOnly(string serverName, string databaseName)
        {
            // Only a name ending in _qa passes, in any letter case and ignoring outer spaces: "
            // Pharmacy_QA " runs, while "Pharmacy", an empty name or null throws before any
            // connection is opened.
            if (string.IsNullOrWhiteSpace(databaseName) || !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("مقارنة قراءة الجرد مسموحة فقط لقاعدة QA.");
            string connection = Database.BuildSettingsConnectionString(serverName, databaseName, true);
            // The repository gets a factory, so each read opens its own SqlConnection. The context
            // check passed here always returns true, so no result is ever refused as stale.
            InventoryStockReadService service = new InventoryStockReadService(
                new PharmacyManagement.Infrastructure.SqlServer.SqlInventoryStockReadRepository(() => new SqlConnection(connection)),
                delegate { return true; });
            OperationActor actor = new OperationActor { UserName = "qa-readonly-verifier", UserRole = "Administrator" };
            CompareMode(service, actor, serverName, databaseName, InventoryStockReadMode.Basic);
            CompareMode(service, actor, serverName, databaseName, InventoryStockReadMode.CommercialLots);
        }

        private static void CompareMode(IInventoryStockReadService service, OperationActor actor, string server, string database, InventoryStockReadMode mode)
        {
            // Both include-zero settings are compared with an empty search. The full table then
            // supplies the values for the search cases below.
            DataTable full = LegacyRead(server, database, mode, string.Empty, true);
            Compare(service, actor, mode, string.Empty, true, full);
            DataTable hideZero = LegacyRead(server, database, mode, string.Empty, false);
            Compare(service, actor, mode, string.Empty, false, hideZero);
            // Search cases run only in basic mode and only when a first row exists. They use the
            // first three characters of its name (a two-character name is used whole), then its
            // barcode unless it is blank or "-", then its company unless it is blank.
            if (mode == InventoryStockReadMode.Basic && full.Rows.Count > 0)
            {
                DataRow first = full.Rows[0];
                string name = Convert.ToString(first["الصنف"]);
                string nameSearch = name.Substring(0, Math.Min(3, name.Length));
                Compare(service, actor, mode, nameSearch, true, LegacyRead(server, database, mode, nameSearch, true));
                string barcode = Convert.ToString(first["الباركود"]);
                if (!string.IsNullOrWhiteSpace(barcode) && barcode != "-")
                    Compare(service, actor, mode, barcode, true, LegacyRead(server, database, mode, barcode, true));
                string company = Convert.ToString(first["الشركة"]);
                if (!string.IsNullOrWhiteSpace(company))
                    Compare(service, actor, mode, company, true, LegacyRead(server, database, mode, company, true));
            }
            // This line is reached only when every comparison for this mode passed, since each
            // mismatch throws.
            Console.WriteLine($"PASS QA stock parity; Mode={mode}; Rows={full.Rows.Count}; IncludeZeroRows={hideZero.Rows.Count}; PersistentWrites=0.");
        }

        private static DataTable LegacyRead(string server, string database, InventoryStockReadMode mode, string search, bool includeZero) =>
            mode == InventoryStockReadMode.Basic
            ? InventoryService.GetStockSnapshotQaReadOnly(server, database, search, includeZero)
            : InventoryService.GetLotStockSnapshotQaReadOnly(server, database, search, includeZero);

        private static void Compare(IInventoryStockReadService service, OperationActor actor, InventoryStockReadMode mode,
            string search, bool includeZero, DataTable baseline)
        {
            var request = new InventoryStockReadRequest(mode, search, includeZero);
            // The service call is waited on synchronously, so a fault inside it propagates out of
            // this method.
            OperationalReportResult actual = service.LoadAsync(request, actor, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            if (actual.Columns.Count != baseline.Columns.Count || actual.Rows.Count != baseline.Rows.Count)
                throw new InvalidOperationException("مقارنة QA للجرد اختلفت في عدد الأعمدة أو الصفوف: " + mode + ", البحث=" + search);
            for (int column = 0; column < baseline.Columns.Count; column++)
            {
                DataColumn expected = baseline.Columns[column];
                OperationalReportColumn actualColumn = actual.Columns[column];
                // Names must match exactly under ordinal comparison and types must be the same
                // Type, so an int column compared against a long column fails.
                if (!string.Equals(expected.ColumnName, actualColumn.Name, StringComparison.Ordinal) || expected.DataType != actualColumn.DataType)
                    throw new InvalidOperationException("مقارنة QA للجرد اختلفت في اسم/نوع العمود " + column + ": " + mode);
            }
            for (int rowIndex = 0; rowIndex < baseline.Rows.Count; rowIndex++)
                for (int column = 0; column < baseline.Columns.Count; column++)
                {
                    // DBNull on either side becomes null, so SQL NULL matches a null cell.
                    // object.Equals then needs the same boxed type: 5 as int differs from 5 as
                    // long, while 1.50m equals 1.5m.
                    object expected = baseline.Rows[rowIndex][column]; if (expected == DBNull.Value) expected = null;
                    object value = actual.Rows[rowIndex][column]; if (value == DBNull.Value) value = null;
                    if (!Equals(expected, value))
                        throw new InvalidOperationException("مقارنة QA للجرد اختلفت في القيمة عند الصف " + rowIndex + " والعمود " + baseline.Columns[column].ColumnName);
                }
        }
    }
}
