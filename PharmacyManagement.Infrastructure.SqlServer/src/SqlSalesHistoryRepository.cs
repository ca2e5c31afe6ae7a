/*
 * Builds the sales-history view from one of three sources and loads invoice lines with their saved
 * unit snapshots. Load uses one connection and asks IsFullCommercialMode whether the commercial
 * journal is active. Only when it is not does Load check whether the legacy archive exists, and
 * commercial mode overrides the caller's flag. All three line loaders go through LoadLines, which
 * fills the {SnapshotRequired} placeholder to suit the schema and reads the raw lines. It then
 * overlays snapshots from SavedHistoryUnitReader and throws InvalidOperationException on a
 * required snapshot that is missing or on any mismatch. SavedHistoryUnitReader checks each
 * snapshot row itself before returning it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlSalesHistoryRepository : ISalesHistoryRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        public SqlSalesHistoryRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException("connectionFactory");
        }

        /// <summary>
        /// showLegacyInvoices matters only outside commercial mode, where it chooses between the
        /// legacy invoice list and the customer summary.
        /// </summary>
        public SalesHistoryPage Load(bool showLegacyInvoices)
        {
            using (SqlConnection c = connectionFactory()) { c.Open();
                // The commercial sale journal and the two historical sources are
                // separate views. Keep their precedence deterministic so a
                // retained legacy table or archived customer row cannot replace
                // the audited invoice journal after the system switches to the
                // commercial-sales runtime.
                bool commercial = IsFullCommercialMode(c);
                // This is skipped in commercial mode, so the archive probe runs only when its
                // answer is used.
                bool legacy = !commercial && HasLegacyArchive(c);
                if (commercial) return LoadCommercial(c);
                return showLegacyInvoices ? LoadLegacy(c, legacy) : LoadCustomers(c, legacy); }
        }

        public IReadOnlyList<SalesHistoryLine> LoadCustomerLines(string customerId)
        {
            // BillsTb1 lines are keyed by BillId, and kind Sale makes LoadLines treat the stored
            // quantity as a base-unit count.
            return LoadLines("SELECT MedName, Sprice, Quantity, TotalAmount, CONVERT(nvarchar(100),BillId), {SnapshotRequired} FROM dbo.BillsTb1\r\nWHERE CustomerId = @Value ORDER BY BillId;", "@Value", SqlDbType.NVarChar, 50, customerId, "Sale");
        }

        public IReadOnlyList<SalesHistoryLine> LoadLegacyInvoiceLines(string invoiceReference)
        {
            // Lines come through the archive's join table in its LineNumber order. The b. prefix
            // in this SQL is what LoadLines looks for to qualify the snapshot column.
            return LoadLines("SELECT b.MedName, b.Sprice, b.Quantity, b.TotalAmount, CONVERT(nvarchar(100),b.BillId), {SnapshotRequired}\r\nFROM dbo.LegacySalesInvoiceLinesTb l INNER JOIN dbo.BillsTb1 b ON b.BillId = l.BillId\r\nWHERE l.InvoiceReference = @Value ORDER BY l.LineNumber;", "@Value", SqlDbType.NVarChar, 50, invoiceReference, "Sale");
        }

        public IReadOnlyList<SalesHistoryLine> LoadCommercialInvoiceLines(Guid invoiceId)
        {
            // Size 0 makes LoadLines add the uniqueidentifier parameter without a length, and
            // LineId becomes the snapshot key.
            return LoadLines("SELECT MedName, UnitPrice AS Sprice, Quantity, LineTotal AS TotalAmount, CONVERT(nvarchar(100),LineId), {SnapshotRequired}\r\nFROM dbo.SalesInvoiceLinesTb WHERE InvoiceId = @Value ORDER BY LineNumber;", "@Value", SqlDbType.UniqueIdentifier, 0, invoiceId, "CommercialSale");
        }

        /// <summary>
        /// Lists only issued sale invoices, newest first; HasLegacyArchive is always false on this
        /// page.
        /// </summary>
        private SalesHistoryPage LoadCommercial(SqlConnection connection)
        {
            var rows = new List<SalesHistoryRecord>();
            using (SqlCommand c = new SqlCommand(@"SELECT InvoiceId, InvoiceNumber, CustomerNameSnapshot, CustomerPhoneSnapshot,
NetTotal, IssuedAtUtc, IssuedBy, Status, Notes FROM dbo.SalesInvoicesTb
WHERE InvoiceType=N'Sale' AND Status=N'Issued' ORDER BY IssuedAtUtc DESC;", connection))
            using (SqlDataReader r = c.ExecuteReader()) while (r.Read()) rows.Add(new SalesHistoryRecord { InvoiceId = r.GetGuid(0), InvoiceNumber = r.GetInt64(1), CustomerName = Text(r,2), PhoneNumber = Text(r,3), TotalAmount = r.GetDecimal(4), IssuedAt = r.GetDateTime(5), CashierName = Text(r,6), Status = Text(r,7), Notes = Text(r,8) });
            return Page(SalesHistoryMode.CommercialInvoice, false, rows);
        }

        /// <summary>
        /// Without the archive tables the page stays in LegacyInvoice mode but has no records.
        /// Status is one of two fixed labels, chosen by whether JournalEntriesTb has a
        /// SalesInvoiceCancellation entry whose SourceId equals the reference.
        /// </summary>
        private SalesHistoryPage LoadLegacy(SqlConnection connection, bool hasLegacy)
        {
            var rows = new List<SalesHistoryRecord>();
            if (hasLegacy) using (SqlCommand c = new SqlCommand(@"SELECT h.InvoiceReference, h.CustomerNameSnapshot, h.CustomerPhoneSnapshot,
h.TotalAmount, h.InvoiceDate, h.EmployeeName,
CASE WHEN EXISTS (SELECT 1 FROM dbo.JournalEntriesTb c WHERE c.SourceType=N'SalesInvoiceCancellation' AND c.SourceId=h.InvoiceReference)
THEN N'ملغاة' ELSE N'معتمدة' END AS Status, h.InvoiceNotes
FROM dbo.LegacySalesInvoiceHeadersTb h ORDER BY h.InvoiceDate DESC, h.InvoiceReference DESC;", connection))
            using (SqlDataReader r = c.ExecuteReader()) while (r.Read()) rows.Add(new SalesHistoryRecord { InvoiceReference = Text(r,0), CustomerName = Text(r,1), PhoneNumber = Text(r,2), TotalAmount = r.GetDecimal(3), IssuedAt = r.GetDateTime(4), CashierName = Text(r,5), Status = Text(r,6), Notes = Text(r,7) });
            return Page(SalesHistoryMode.LegacyInvoice, hasLegacy, rows);
        }

        /// <summary>
        /// Includes every CustomersBillsTb row, with no N'0' filter. A null total reads as 0 and a
        /// null date as DateTime.MinValue.
        /// </summary>
        private SalesHistoryPage LoadCustomers(SqlConnection connection, bool hasLegacy)
        {
            var rows = new List<SalesHistoryRecord>();
            using (SqlCommand c = new SqlCommand(@"SELECT CustomerId, CustomerName, PhoneNumber, TotalSpent, InvoiceDate,
EmployeeName, CustomerAddress, InvoiceNotes FROM dbo.CustomersBillsTb ORDER BY InvoiceDate DESC;", connection))
            using (SqlDataReader r = c.ExecuteReader()) while (r.Read()) rows.Add(new SalesHistoryRecord { CustomerId = Text(r,0), CustomerName = Text(r,1), PhoneNumber = Text(r,2), TotalAmount = r.IsDBNull(3) ? 0m : Convert.ToDecimal(r[3]), IssuedAt = r.IsDBNull(4) ? DateTime.MinValue : r.GetDateTime(4), CashierName = Text(r,5), Address = Text(r,6), Notes = Text(r,7) });
            return Page(SalesHistoryMode.CustomerSummary, hasLegacy, rows);
        }

        /// <summary>
        /// Rows are read by position, so each query must return name, price, quantity, total, a
        /// text line key at index 4 and the required flag at index 5. Keys and flags are kept in
        /// lists parallel to lines so the snapshot pass can index all three by i.
        /// </summary>
        private IReadOnlyList<SalesHistoryLine> LoadLines(string sql, string parameterName, SqlDbType type, int size, object value, string kind)
        {
            var lines = new List<SalesHistoryLine>();
            var keys = new List<string>();
            var required = new List<bool>();
            using (SqlConnection c = connectionFactory())
            using (SqlCommand cmd = new SqlCommand(sql, c)) { var p = size > 0 ? cmd.Parameters.Add(parameterName, type, size) : cmd.Parameters.Add(parameterName, type); p.Value = value; c.Open();
                // New physical-unit invoices must not silently choose their
                // factor from the current product profile. Legacy rows that
                // predate snapshots remain viewable even if they predate the
                // unit-aware schema.
                string requiredFlag = SavedHistoryUnitReader.HasRequiredFlag(c, kind == "Sale" ? "BillsTb1" : "SalesInvoiceLinesTb") ? (sql.Contains("b.BillId") ? "b.UnitSnapshotRequired" : "UnitSnapshotRequired") : "CAST(0 AS bit)";
                // The command was built with the placeholder text; swapping CommandText before
                // execution keeps the parameter already bound.
                cmd.CommandText = sql.Replace("{SnapshotRequired}", requiredFlag);
                // Sale lines take their stored quantity as the base quantity. Commercial lines
                // start at BaseQuantity 0, and Unit stays empty until a snapshot fills it.
                using (SqlDataReader r = cmd.ExecuteReader()) while (r.Read()) { keys.Add(Text(r, 4)); required.Add(r.GetBoolean(5)); lines.Add(new SalesHistoryLine { MedicineName = Text(r,0), UnitPrice = Convert.ToDecimal(r[1]), Quantity = Convert.ToDecimal(r[2]), BaseQuantity = kind == "Sale" ? Convert.ToInt32(r[2]) : 0, Unit = string.Empty, TotalAmount = Convert.ToDecimal(r[3]) }); }
                var units = SavedHistoryUnitReader.Load(c, kind, keys);
                // When a snapshot is missing, a required line throws. A commercial line passes
                // only with a whole quantity that fits in int, so 3.0 gives BaseQuantity 3 while
                // 2.5 throws. A Sale line keeps its raw quantity and an empty unit.
                for (int i = 0; i < lines.Count; i++) { SavedHistoryUnit item; if (!units.TryGetValue(keys[i], out item)) { if (required[i]) throw new InvalidOperationException("لقطة وحدة سطر المبيعات مفقودة؛ لم يعرض السطر كوحدة أساسية."); if (kind == "CommercialSale") { if (lines[i].Quantity != Math.Truncate(lines[i].Quantity) || lines[i].Quantity > int.MaxValue) throw new InvalidOperationException("سطر البيع التجاري يفتقد وحدة محفوظة قابلة للتحويل."); lines[i].BaseQuantity = (int)lines[i].Quantity; } continue; }
                    // A snapshot must match its line: name ignoring case, exact price, and base
                    // quantity for Sale or entered quantity for commercial lines.
                    if (!string.Equals(item.MedicineName, lines[i].MedicineName, StringComparison.OrdinalIgnoreCase) || item.Price != lines[i].UnitPrice || (kind == "Sale" ? item.BaseQuantity != lines[i].BaseQuantity : item.Quantity != lines[i].Quantity)) throw new InvalidOperationException("لقطة الوحدة لا تطابق سطر سجل المبيعات المحفوظ.");
                    // Example: a Sale line stored as 20, with a snapshot of 2 units at 10 base
                    // units each and BaseQuantity 20, is shown as Quantity 2 of that unit and
                    // BaseQuantity 20.
                    lines[i].Unit = item.Name; lines[i].Quantity = item.Quantity; lines[i].BaseQuantity = item.BaseQuantity; } }
            return lines.AsReadOnly();
        }

        /// <summary>
        /// Each failed check RETURNs with no result set, so ExecuteScalar yields null and the
        /// method returns false. Only a batch that reaches the final SELECT returns true. A missing
        /// settings table fails its check the same way. Every medicine's MedQty must equal the sum
        /// of QuantityRemaining over its lots, and a medicine with no lots counts as 0.
        /// </summary>
        internal static bool IsFullCommercialMode(SqlConnection connection)
        {
            using (SqlCommand c = new SqlCommand(@"
IF OBJECT_ID('dbo.CommercialOperationalSettingsTb', 'U') IS NULL RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialOperationalSettingsTb WHERE SettingKey=N'Mode' AND SettingValue=N'FullCommercial') RETURN;
IF OBJECT_ID('dbo.SaudiFeatureSettingsTb', 'U') IS NULL RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey=N'CommercialSales' AND FeatureMode=N'Test') RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey=N'EInvoice' AND FeatureMode IN (N'Simulator',N'Test')) RETURN;
IF OBJECT_ID('dbo.CommercialEInvoiceSettingsTb', 'U') IS NULL RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialEInvoiceSettingsTb WHERE SettingsId=1 AND LocalSandboxEnabled=1 AND LEN(LTRIM(RTRIM(SellerName)))>0 AND LEN(LTRIM(RTRIM(SellerVatNumber)))>0) RETURN;
IF EXISTS (SELECT 1 FROM dbo.MedicineTb1 m OUTER APPLY
(SELECT ISNULL(SUM(l.QuantityRemaining),0) AS LotQuantity FROM dbo.InventoryLotsTb l WHERE l.MedName=m.MedName) lots
WHERE CONVERT(DECIMAL(18,3),m.MedQty)<>lots.LotQuantity) RETURN;
SELECT CAST(1 AS INT);", connection)) { object v = c.ExecuteScalar(); return v != null && v != DBNull.Value && Convert.ToInt32(v) == 1; }
        }

        /// <summary>
        /// Both the header table and the line table must exist; one without the other counts as no
        /// archive.
        /// </summary>
        private static bool HasLegacyArchive(SqlConnection connection)
        {
            using (SqlCommand c = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(N'dbo.LegacySalesInvoiceHeadersTb',N'U') IS NOT NULL
AND OBJECT_ID(N'dbo.LegacySalesInvoiceLinesTb',N'U') IS NOT NULL THEN 1 ELSE 0 END;", connection))
                return Convert.ToInt32(c.ExecuteScalar()) == 1;
        }

        private static SalesHistoryPage Page(SalesHistoryMode mode, bool hasLegacy, List<SalesHistoryRecord> rows)
        {
            return new SalesHistoryPage { Mode = mode, HasLegacyArchive = hasLegacy, Records = rows.AsReadOnly() };
        }

        /// <summary>
        /// Null columns read as empty text, so records never hold null strings from this reader.
        /// </summary>
        private static string Text(IDataRecord reader, int index) { return reader.IsDBNull(index) ? string.Empty : Convert.ToString(reader[index]); }
    }

    internal sealed class SavedHistoryUnit { internal string MedicineName; internal string Name; internal decimal Quantity, Price; internal int BaseQuantity; }

    internal static class SavedHistoryUnitReader
    {
        /// <summary>
        /// COL_LENGTH is NULL when either the dbo table or the column is missing, so both cases
        /// report false.
        /// </summary>
        internal static bool HasRequiredFlag(SqlConnection c, string table)
        {
            using (SqlCommand q = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@table,N'UnitSnapshotRequired') IS NULL THEN 0 ELSE 1 END", c)) { q.Parameters.Add("@table", SqlDbType.NVarChar, 256).Value = "dbo." + table; return Convert.ToInt32(q.ExecuteScalar()) == 1; }
        }

        /// <summary>
        /// Returns an empty map when the snapshot table is absent, which leaves LoadLines to apply
        /// its missing-snapshot rules. Keys match ignoring case.
        /// </summary>
        internal static Dictionary<string, SavedHistoryUnit> Load(SqlConnection c, string kind, IList<string> keys)
        {
            var result = new Dictionary<string, SavedHistoryUnit>(StringComparer.OrdinalIgnoreCase);
            using (SqlCommand exists = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.InvoiceUnitSnapshotsTb',N'U') IS NULL THEN 0 ELSE 1 END", c)) if (Convert.ToInt32(exists.ExecuteScalar()) == 0) return result;
            // Keys are queried in batches of 500, so 1200 keys run as 500, 500 and 200. An empty
            // key list issues no lookup.
            for (int offset = 0; offset < keys.Count; offset += 500) using (SqlCommand q = c.CreateCommand()) {
                var names = new List<string>(); for (int i = offset; i < keys.Count && i < offset + 500; i++) { string p = "@key" + (i - offset); names.Add(p); q.Parameters.Add(p, SqlDbType.NVarChar, 100).Value = keys[i]; }
                q.Parameters.Add("@kind", SqlDbType.NVarChar, 30).Value = kind;
                // Only the generated parameter names are joined into the IN list; the key values
                // and kind are bound as parameters.
                q.CommandText = "SELECT LineKey,MedName,UnitName,EnteredQuantity,UnitPrice,BaseQuantity,BaseUnitsPerUnit FROM dbo.InvoiceUnitSnapshotsTb WHERE DocumentKind=@kind AND LineKey IN (" + string.Join(",", names) + ");";
                // The entered quantity converted by its per-unit factor must give the stored
                // BaseQuantity. The price must not be negative and the unit name must not be
                // blank. A repeated LineKey throws, and any failure aborts the whole load.
                using (SqlDataReader r = q.ExecuteReader()) while (r.Read()) { var u = new SavedHistoryUnit { MedicineName=r.GetString(1), Name=r.GetString(2), Quantity=r.GetDecimal(3), Price=r.GetDecimal(4), BaseQuantity=r.GetInt32(5) }; if (MedicineUnitCalculator.ToBaseQuantity(u.Quantity, r.GetInt32(6)) != u.BaseQuantity || u.Price < 0m || string.IsNullOrWhiteSpace(u.Name)) throw new InvalidOperationException("لقطة وحدة محفوظة غير متسقة؛ أوقف تحميل المستند."); string key=r.GetString(0); if (result.ContainsKey(key)) throw new InvalidOperationException("لقطة وحدة مكررة لسطر المستند."); result.Add(key,u); }
            }
            return result;
        }
    }
}
