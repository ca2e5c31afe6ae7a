/*
 * Stores and replays the outcome of a sales write keyed by request id, so that a repeated request
 * can get back the first result rather than produce a second invoice. Within the caller's
 * transaction, AcquireAndRead checks the receipt table's schema, takes an application lock on the
 * request id and returns the stored result, or null when there is none. It throws when the stored
 * owner, fingerprint or abandonment marker does not fit the current intent. Record first checks
 * the posted journal and invoice rows through VerifyPersisted, then serialises the result, decodes
 * it again and inserts it; RecordAbandoned inserts a marker row instead. Every method uses the
 * same connection and transaction, and the locks they take last until that transaction ends.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace telvitia
{
    internal static class SalesWriteReceiptStore
    {
        /// <summary>
        /// Schema guard batch: it throws 51100 when the table is missing and 51101 when the table
        /// does not have exactly these nine columns with these types and nullability. It also
        /// throws 51101 unless the primary key is RequestId alone and an enabled, unfiltered unique
        /// index has InvoiceReference as its only key column. For nvarchar, sys.columns reports
        /// max_length in bytes, so 100, 400 and 200 mean 50, 200 and 100 characters, which matches
        /// the parameter sizes used by the inserts.
        /// </summary>
        private const string Shape = "IF OBJECT_ID(N'dbo.SalesWriteReceiptsTb',N'U') IS NULL THROW 51100,N'مخطط استرجاع البيع غير مثبت.',1;\n" +
            "IF (SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb'))<>9\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND name=N'RequestId' AND TYPE_NAME(user_type_id)=N'uniqueidentifier' AND is_nullable=0)\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND name=N'RequestFingerprint' AND TYPE_NAME(user_type_id)=N'binary' AND max_length=32 AND is_nullable=0)\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND name=N'SourceFingerprint' AND TYPE_NAME(user_type_id)=N'char' AND max_length=64 AND is_nullable=0)\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND name=N'OwnerEmployeeId' AND TYPE_NAME(user_type_id)=N'nvarchar' AND max_length=100 AND is_nullable=0)\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND name=N'OwnerUser' AND TYPE_NAME(user_type_id)=N'nvarchar' AND max_length=400 AND is_nullable=0)\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND name=N'OwnerRole' AND TYPE_NAME(user_type_id)=N'nvarchar' AND max_length=100 AND is_nullable=0)\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND name=N'InvoiceReference' AND TYPE_NAME(user_type_id)=N'nvarchar' AND max_length=200 AND is_nullable=0)\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND name=N'ResultXml' AND TYPE_NAME(user_type_id)=N'nvarchar' AND max_length=-1 AND is_nullable=0)\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND name=N'CreatedAtUtc' AND TYPE_NAME(user_type_id)=N'datetime2' AND scale=7 AND is_nullable=0)\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id WHERE i.object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND i.is_primary_key=1 AND c.name=N'RequestId' AND ic.key_ordinal=1)\n" +
            "OR (SELECT COUNT(*) FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id WHERE i.object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND i.is_primary_key=1 AND ic.key_ordinal>0)<>1\n" +
            "OR NOT EXISTS(SELECT 1 FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id WHERE i.object_id=OBJECT_ID(N'dbo.SalesWriteReceiptsTb') AND i.is_unique=1 AND i.is_disabled=0 AND i.has_filter=0 AND c.name=N'InvoiceReference' AND ic.key_ordinal=1 AND NOT EXISTS(SELECT 1 FROM sys.index_columns other WHERE other.object_id=i.object_id AND other.index_id=i.index_id AND other.key_ordinal>1))\n" +
            "THROW 51101,N'مخطط استرجاع البيع غير متوافق.',1;";

        /// <summary>
        /// Reads the key column of each settings table that exists, using HOLDLOCK, so shared range
        /// locks stay held until the caller's transaction ends and those settings cannot change
        /// under it. Tables that do not exist are skipped.
        /// </summary>
        internal static void AcquireBusinessSettings(SqlConnection c, SqlTransaction tx)
        {
            // ExecuteNonQuery throws the returned rows away; the statement is run only for the
            // locks it leaves behind.
            using (var cmd = new SqlCommand(
                "IF OBJECT_ID(N'dbo.CommercialOperationalSettingsTb',N'U') IS NOT NULL SELECT SettingKey FROM dbo.CommercialOperationalSettingsTb WITH(HOLDLOCK);\n" +
                "IF OBJECT_ID(N'dbo.SaudiFeatureSettingsTb',N'U') IS NOT NULL SELECT FeatureKey FROM dbo.SaudiFeatureSettingsTb WITH(HOLDLOCK);\n" +
                "IF OBJECT_ID(N'dbo.CommercialEInvoiceSettingsTb',N'U') IS NOT NULL SELECT SettingsId FROM dbo.CommercialEInvoiceSettingsTb WITH(HOLDLOCK);", c, tx))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Compares two unit snapshots field by field. Two nulls count as equal, and a single null
        /// counts as unequal, so a line that has no unit only matches when no snapshot is stored
        /// for it.
        /// </summary>
        private static bool SameUnit(MedicineUnitSelection expected, MedicineUnitSelection actual)
        {
            if (expected == null || actual == null) return ReferenceEquals(expected, actual);
            return expected.UnitId == actual.UnitId && expected.CatalogRevision == actual.CatalogRevision &&
                expected.Name == actual.Name && expected.BaseUnitsPerUnit == actual.BaseUnitsPerUnit &&
                expected.EnteredQuantity == actual.EnteredQuantity && expected.UnitPrice == actual.UnitPrice &&
                expected.CatalogPrice == actual.CatalogPrice && expected.CurrencyCode == actual.CurrencyCode;
        }

        /// <summary>
        /// Returns the stored result for intent.RequestId, or null when no receipt row exists yet.
        /// It throws when the row belongs to another source or owner, was made from different
        /// request data, is an abandonment marker, or fails decoding.
        /// </summary>
        internal static SalesInvoiceIssueResult AcquireAndRead(SqlConnection c, SqlTransaction tx,
            SalesWriteIntent intent)
        {
            // The schema check runs before the lock and the read, so an incompatible table fails
            // with 51100 or 51101 instead of a column or type error later on.
            using (var shape = new SqlCommand(Shape, c, tx)) shape.ExecuteNonQuery();
            // The application lock is exclusive and owned by the transaction, so a second attempt
            // with the same request id waits up to 10000 ms until the first transaction commits or
            // rolls back. A negative return code, which covers a timeout, becomes error 51102.
            using (var cmd = new SqlCommand(
                "DECLARE @Code int,@Resource nvarchar(255)=N'PharmacyManagement.SalesWrite.'+CONVERT(nvarchar(36),@Id);\n" +
                "EXEC @Code=sys.sp_getapplock @Resource=@Resource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;\n" +
                "IF @Code<0 THROW 51102,N'تعذر انتظار نتيجة محاولة بيع أخرى؛ أعد التحقق من النتيجة بعد قليل.',1;\n" +
                "SELECT RequestFingerprint,SourceFingerprint,OwnerEmployeeId,OwnerUser,OwnerRole,InvoiceReference,ResultXml FROM dbo.SalesWriteReceiptsTb WHERE RequestId=@Id;",
                c, tx))
            {
                cmd.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = intent.RequestId;
                using (var r = cmd.ExecuteReader())
                {
                    // No row means that this request id has no recorded outcome.
                    if (!r.Read()) return null;
                    var owner = intent.Owner;
                    // Ownership is checked before the request fingerprint. Source fingerprint and
                    // employee id must match exactly, while user name and role are compared
                    // ordinal and case-insensitive.
                    if (r.GetString(1) != intent.SourceFingerprint ||
                        r.GetString(2) != intent.OwnerEmployeeId ||
                        !string.Equals(r.GetString(3), owner.UserName, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(r.GetString(4), owner.UserRole, StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException("إيصال البيع يخص مصدرًا أو منفّذًا آخر.");
                    // The stored 32-byte fingerprint must equal the one computed from the current
                    // intent byte for byte. Otherwise the same request id is being reused with
                    // changed data, and the method throws instead of returning the old result.
                    if (!((byte[])r[0]).SequenceEqual(intent.Fingerprint()))
                        throw new InvalidOperationException("تغيرت بيانات محاولة البيع؛ لا تُنشئ فاتورة أخرى قبل التحقق.");
                    string xml = r.GetString(6);
                    // Marker rows written by RecordAbandoned start with this exact prefix.
                    // Anything else is handled as a sale receipt.
                    if (xml.StartsWith("<abandoned ", StringComparison.Ordinal))
                    {
                        // The marker is tiny, so the text is capped at 4096 characters both before
                        // parsing and inside the reader. DTDs are prohibited and there is no
                        // resolver.
                        if (xml.Length > 4096) throw new InvalidDataException("حالة إلغاء المحاولة غير صالحة.");
                        var safe = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                            XmlResolver = null, MaxCharactersInDocument = 4096 };
                        XElement abandoned;
                        using (var xr = XmlReader.Create(new StringReader(xml), safe)) abandoned = XElement.Load(xr);
                        // The marker must be exactly the shape RecordAbandoned writes: an element
                        // named abandoned with only the attributes version="1" and request, no
                        // children and no text. Its InvoiceReference must be "ABANDONED:" followed
                        // by the 32-digit "N" form of the id, 42 characters in all.
                        if (abandoned.Name != "abandoned" || (string)abandoned.Attribute("version") != "1" ||
                            (string)abandoned.Attribute("request") != intent.RequestId.ToString("N") ||
                            abandoned.HasElements || abandoned.Attributes().Count() != 2 ||
                            !string.IsNullOrWhiteSpace(abandoned.Value) ||
                            r.GetString(5) != "ABANDONED:" + intent.RequestId.ToString("N"))
                            throw new InvalidDataException("هوية إلغاء المحاولة غير متطابقة.");
                        // A valid marker always ends in this exception and never in a null or a
                        // result.
                        throw new SalesAttemptAbandonedException(intent.RequestId);
                    }
                    // Decode checks the stored XML against the current intent, including totals
                    // and line counts.
                    var result = Decode(xml, intent);
                    // The reference inside the XML must equal the indexed InvoiceReference column
                    // of the same row.
                    if (result.AccountingSourceId != r.GetString(5))
                        throw new InvalidDataException("مرجع إيصال البيع غير متطابق.");
                    return result;
                }
            }
        }

        /// <summary>
        /// Inserts a marker row for the request, which holds the request id and, through the unique
        /// index, the "ABANDONED:" reference. The primary key on RequestId makes a second insert
        /// for the same id fail.
        /// </summary>
        internal static void RecordAbandoned(SqlConnection c, SqlTransaction tx, SalesWriteIntent intent)
        {
            var owner = intent.Owner;
            // Produces an element of the form <abandoned version="1" request="…"/>, with the id in
            // the 32-digit "N" format that AcquireAndRead checks for.
            string xml = new XElement("abandoned", new XAttribute("version", 1),
                new XAttribute("request", intent.RequestId.ToString("N"))).ToString(SaveOptions.DisableFormatting);
            using (var cmd = new SqlCommand(
                "INSERT dbo.SalesWriteReceiptsTb(RequestId,RequestFingerprint,SourceFingerprint,OwnerEmployeeId,OwnerUser,OwnerRole,InvoiceReference,ResultXml) VALUES(@Id,@Hash,@Source,@Employee,@User,@Role,@Ref,@Xml)",
                c, tx))
            {
                cmd.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = intent.RequestId;
                cmd.Parameters.Add("@Hash", SqlDbType.Binary, 32).Value = intent.Fingerprint();
                cmd.Parameters.Add("@Source", SqlDbType.Char, 64).Value = intent.SourceFingerprint;
                cmd.Parameters.Add("@Employee", SqlDbType.NVarChar, 50).Value = intent.OwnerEmployeeId;
                cmd.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = owner.UserName;
                cmd.Parameters.Add("@Role", SqlDbType.NVarChar, 50).Value = owner.UserRole;
                cmd.Parameters.Add("@Ref", SqlDbType.NVarChar, 100).Value = "ABANDONED:" + intent.RequestId.ToString("N");
                cmd.Parameters.Add("@Xml", SqlDbType.NVarChar, -1).Value = xml;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores a successful result. It first requires that the posted rows match the result, and
        /// then that the XML it builds can be read back by Decode, so a receipt that AcquireAndRead
        /// could not replay is never inserted.
        /// </summary>
        internal static void Record(SqlConnection c, SqlTransaction tx, SalesWriteIntent intent,
            SalesInvoiceIssueResult r)
        {
            VerifyPersisted(c, tx, intent, r);
            // Null customer or reference becomes an empty string, which Decode then rejects as
            // blank. The invoice id uses the hyphenated "D" format and the number uses the
            // invariant culture.
            var x = new XElement("sale", new XAttribute("version", 1),
                new XAttribute("commercial", r.IsCommercial),
                new XAttribute("customer", r.CustomerId ?? ""),
                new XAttribute("reference", r.AccountingSourceId ?? ""),
                new XAttribute("invoiceId", r.CommercialInvoiceId?.ToString("D") ?? ""),
                new XAttribute("number", r.CommercialInvoiceNumber?.ToString(CultureInfo.InvariantCulture) ?? ""));
            // Each public decimal property of the result is written as an attribute named after
            // the property, and Decode reads back the same set. "G29" drops trailing zeros, so
            // 12.50m is stored as "12.5", which still compares equal after parsing.
            foreach (var p in typeof(SalesInvoiceIssueResult).GetProperties().Where(p => p.PropertyType == typeof(decimal)))
                x.Add(new XAttribute(p.Name, ((decimal)p.GetValue(r)).ToString("G29", CultureInfo.InvariantCulture)));
            // A null BillLineIds list is written as an empty lines element, so Decode still finds
            // the element it requires.
            x.Add(new XElement("lines", (r.BillLineIds ?? Array.Empty<string>()).Select(id => new XElement("line", new XAttribute("id", id)))));
            string xml = x.ToString(SaveOptions.DisableFormatting);
            // Round-trip check only. The decoded value is thrown away, and a failure here aborts
            // the insert below.
            Decode(xml, intent);
            var o = intent.Owner;
            using (var cmd = new SqlCommand(
                "INSERT dbo.SalesWriteReceiptsTb(RequestId,RequestFingerprint,SourceFingerprint,OwnerEmployeeId,OwnerUser,OwnerRole,InvoiceReference,ResultXml) VALUES(@Id,@Hash,@Source,@Employee,@User,@Role,@Ref,@Xml)",
                c, tx))
            {
                cmd.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = intent.RequestId;
                cmd.Parameters.Add("@Hash", SqlDbType.Binary, 32).Value = intent.Fingerprint();
                cmd.Parameters.Add("@Source", SqlDbType.Char, 64).Value = intent.SourceFingerprint;
                cmd.Parameters.Add("@Employee", SqlDbType.NVarChar, 50).Value = intent.OwnerEmployeeId;
                cmd.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = o.UserName;
                cmd.Parameters.Add("@Role", SqlDbType.NVarChar, 50).Value = o.UserRole;
                // InvoiceReference is unique, so a second receipt with the same accounting
                // reference fails on insert.
                cmd.Parameters.Add("@Ref", SqlDbType.NVarChar, 100).Value = r.AccountingSourceId;
                cmd.Parameters.Add("@Xml", SqlDbType.NVarChar, -1).Value = xml;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks that the journal entry, and either the legacy invoice or the commercial invoice,
        /// stored under r.AccountingSourceId agree with r and the request snapshot. Every read uses
        /// HOLDLOCK, so the rows it checks cannot change before the transaction ends.
        /// </summary>
        internal static void VerifyPersisted(SqlConnection c, SqlTransaction tx, SalesWriteIntent intent,
            SalesInvoiceIssueResult r)
        {
            // One row is grouped per journal entry for the reference. Balance is the sum of debit
            // minus credit and must be zero. Net is the credit side of accounts 4000 and 2100, Tax
            // is 2100 alone, and Cost is the debit side of 5000. For example, credits of 100 on
            // 4000 and 15 on 2100 give Net 115 and Tax 15.
            using (var e = new SqlCommand(
                "SELECT e.SystemCurrencyCode,e.CreatedBy,SUM(l.Debit-l.Credit) Balance,\n" +
                "SUM(CASE WHEN l.AccountCode IN(N'4000',N'2100') THEN l.Credit-l.Debit ELSE 0 END) Net,\n" +
                "SUM(CASE WHEN l.AccountCode=N'2100' THEN l.Credit-l.Debit ELSE 0 END) Tax,\n" +
                "SUM(CASE WHEN l.AccountCode=N'5000' THEN l.Debit-l.Credit ELSE 0 END) Cost\n" +
                "FROM dbo.JournalEntriesTb e WITH(HOLDLOCK) JOIN dbo.JournalEntryLinesTb l WITH(HOLDLOCK) ON l.JournalEntryId=e.JournalEntryId\n" +
                "WHERE e.SourceType=N'SalesInvoice' AND e.SourceId=@Ref GROUP BY e.JournalEntryId,e.SystemCurrencyCode,e.CreatedBy;", c, tx))
            {
                e.Parameters.Add("@Ref", SqlDbType.NVarChar, 100).Value = r.AccountingSourceId;
                // Exactly one entry must exist. A missing row or a second row read after the first
                // both throw, and so do a currency or creator mismatch (case-insensitive) or any
                // sum that differs from r.
                using (var rd = e.ExecuteReader())
                    if (!rd.Read() || !string.Equals(Convert.ToString(rd[0]), intent.Snapshot().ExpectedCurrencyCode, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(Convert.ToString(rd[1]), intent.Owner.UserName, StringComparison.OrdinalIgnoreCase)
                        || Convert.ToDecimal(rd[2]) != 0m || Convert.ToDecimal(rd[3]) != r.NetTotal
                        || Convert.ToDecimal(rd[4]) != r.TaxTotal || Convert.ToDecimal(rd[5]) != r.CostOfGoods || rd.Read())
                        throw new InvalidDataException("قيد إيصال البيع الأصلي غير متطابق.");
            }
            var request = intent.Snapshot();
            // Non-commercial path: the legacy invoice total and its ordered bill line ids must
            // match r. Then each line's stored unit snapshot is paired by position with
            // request.Lines.
            if (!r.IsCommercial)
            {
                var sale = LegacySalesInvoiceRepository.GetMappedInvoice(c, tx, r.AccountingSourceId);
                if (sale == null || sale.TotalAmount != r.NetTotal || !sale.BillLineIds.SequenceEqual(r.BillLineIds))
                    throw new InvalidDataException("رابط بنود إيصال البيع الأصلي غير متطابق.");
                for (int i = 0; i < r.BillLineIds.Count; i++)
                    if (!SameUnit(request.Lines[i].Unit, MedicineUnitInvoiceBridge.ReadSnapshot(
                        c, tx, "Sale", r.BillLineIds[i])))
                        throw new InvalidDataException("لقطة وحدة إيصال البيع القديم غير متطابقة.");
                // The commercial invoice checks below do not apply to the non-commercial path.
                return;
            }
            // For commercial sales the accounting reference is the invoice id in hyphenated "D"
            // form. This also dereferences CommercialInvoiceId, which must be set.
            if (r.AccountingSourceId != r.CommercialInvoiceId.Value.ToString("D"))
                throw new InvalidDataException("مرجع المستند التجاري غير متطابق.");
            using (var hc = new SqlCommand(
                "SELECT InvoiceNumber,CustomerId,CurrencyCode,GrossTotal,DiscountTotal,TaxTotal,NetTotal,IssuedBy,InvoiceType,Status FROM dbo.SalesInvoicesTb WITH(HOLDLOCK) WHERE InvoiceId=@Id", c, tx))
            {
                hc.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = r.CommercialInvoiceId.Value;
                // Exactly one header row must match every field. IssuedBy is compared with the
                // request's employee name after trimming and ignoring case, and the type must be
                // "Sale" with status "Issued".
                using (var hr = hc.ExecuteReader())
                    if (!hr.Read() || Convert.ToInt64(hr[0]) != r.CommercialInvoiceNumber
                        || Convert.ToString(hr[1]) != r.CustomerId || !string.Equals(Convert.ToString(hr[2]), request.ExpectedCurrencyCode, StringComparison.OrdinalIgnoreCase)
                        || Convert.ToDecimal(hr[3]) != r.GrossTotal || Convert.ToDecimal(hr[4]) != r.DiscountTotal
                        || Convert.ToDecimal(hr[5]) != r.TaxTotal || Convert.ToDecimal(hr[6]) != r.NetTotal
                        || !string.Equals(Convert.ToString(hr[7]).Trim(), request.EmployeeName.Trim(), StringComparison.OrdinalIgnoreCase)
                        || Convert.ToString(hr[8]) != "Sale" || Convert.ToString(hr[9]) != "Issued" || hr.Read())
                        throw new InvalidDataException("رأس إيصال البيع التجاري غير متطابق.");
            }
            var lines = new List<Tuple<Guid, string, decimal, decimal, int>>();
            // Lines are read in LineNumber order so that they can be paired by index with
            // request.Lines.
            using (var lc = new SqlCommand("SELECT LineId,MedName,Quantity,UnitPrice,LineNumber FROM dbo.SalesInvoiceLinesTb WITH(HOLDLOCK) WHERE InvoiceId=@Id ORDER BY LineNumber", c, tx))
            {
                lc.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = r.CommercialInvoiceId.Value;
                using (var lr = lc.ExecuteReader()) while (lr.Read()) lines.Add(Tuple.Create(lr.GetGuid(0), lr.GetString(1), lr.GetDecimal(2), lr.GetDecimal(3), lr.GetInt32(4)));
            }
            if (lines.Count != request.Lines.Count) throw new InvalidDataException("عدد بنود الإيصال التجاري غير متطابق.");
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i]; var expected = request.Lines[i];
                // Line numbers must run 1, 2, 3 with no gaps. When a request line has a unit, its
                // entered quantity and unit price are expected; otherwise the plain quantity and
                // displayed selling price are. The unit snapshot is keyed by the line id in "D"
                // form.
                if (line.Item5 != i + 1 || line.Item2 != expected.MedicineName || line.Item3 != (expected.Unit?.EnteredQuantity ?? expected.Quantity)
                    || line.Item4 != (expected.Unit?.UnitPrice ?? expected.DisplayedSellingPrice)
                    || !SameUnit(expected.Unit, MedicineUnitInvoiceBridge.ReadSnapshot(
                        c, tx, "CommercialSale", line.Item1.ToString("D"))))
                    throw new InvalidDataException("بند ووحدة الإيصال التجاري غير متطابقين.");
            }
        }

        /// <summary>
        /// Parses receipt XML into a result and rejects it unless it fits the intent. This is the
        /// only parser used for both freshly written and stored receipts.
        /// </summary>
        private static SalesInvoiceIssueResult Decode(string xml, SalesWriteIntent intent)
        {
            // The length is capped at 4,194,304 characters before parsing and again inside the
            // reader. DTDs are prohibited and there is no resolver.
            if (xml == null || xml.Length > 4_194_304) throw new InvalidDataException("حجم إيصال البيع غير صالح.");
            var safe = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                MaxCharactersInDocument = 4_194_304 };
            XElement x;
            using (var reader = XmlReader.Create(new StringReader(xml), safe)) x = XElement.Load(reader);
            if (x.Name != "sale" || (string)x.Attribute("version") != "1")
                throw new InvalidDataException("صيغة إيصال البيع غير صالحة.");
            // A missing lines element yields null, which is rejected. The ids must number 10000 or
            // fewer, none may be blank, and no two may be equal under ordinal comparison.
            string[] ids = x.Element("lines")?.Elements("line").Select(line => (string)line.Attribute("id")).ToArray();
            if (ids == null || ids.Length > 10000 || ids.Any(string.IsNullOrWhiteSpace) ||
                ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
                throw new InvalidDataException("بنود إيصال البيع غير صالحة.");
            string id = (string)x.Attribute("invoiceId");
            string n = (string)x.Attribute("number");
            // A missing or malformed commercial flag, invoice id or number throws from Parse. An
            // empty invoice id or number means null.
            var result = new SalesInvoiceIssueResult {
                IsCommercial = bool.Parse((string)x.Attribute("commercial")),
                CustomerId = (string)x.Attribute("customer"),
                AccountingSourceId = (string)x.Attribute("reference"),
                CommercialInvoiceId = string.IsNullOrEmpty(id) ? (Guid?)null : Guid.Parse(id),
                CommercialInvoiceNumber = string.IsNullOrEmpty(n) ? (long?)null :
                    long.Parse(n, CultureInfo.InvariantCulture), BillLineIds = ids };
            // Every public decimal property must be present as an attribute, because a missing one
            // makes decimal.Parse throw.
            foreach (var p in typeof(SalesInvoiceIssueResult).GetProperties().Where(p => p.PropertyType == typeof(decimal)))
                p.SetValue(result, decimal.Parse((string)x.Attribute(p.Name), CultureInfo.InvariantCulture));
            var request = intent.Snapshot();
            // Gross and net totals must equal the totals shown in the request. Amounts may not be
            // negative, gross must be positive, and cash plus applied credit must equal net: for
            // example 100 cash plus 15 credit for a net of 115.
            if (result.IsCommercial != intent.CommercialExpected ||
                string.IsNullOrWhiteSpace(result.AccountingSourceId) || result.AccountingSourceId.Length > 100 ||
                string.IsNullOrWhiteSpace(result.CustomerId) || result.CustomerId.Length > 50 ||
                result.GrossTotal != request.DisplayedGrossTotal || result.NetTotal != request.DisplayedNetTotal ||
                result.GrossTotal <= 0m || result.DiscountTotal < 0m || result.TaxTotal < 0m ||
                result.CostOfGoods < 0m || result.CustomerCreditApplied < 0m || result.CashCollected < 0m ||
                result.CashCollected + result.CustomerCreditApplied != result.NetTotal)
                throw new InvalidDataException("نتيجة إيصال البيع لا تطابق المحاولة.");
            // A commercial result needs an invoice id and a positive number, and no bill line ids.
            // A non-commercial result needs neither, and exactly one bill line id per request
            // line.
            if ((result.IsCommercial && (!result.CommercialInvoiceId.HasValue || !result.CommercialInvoiceNumber.HasValue ||
                    result.CommercialInvoiceNumber <= 0 || ids.Length != 0)) ||
                (!result.IsCommercial && (result.CommercialInvoiceId.HasValue || result.CommercialInvoiceNumber.HasValue || ids.Length != request.Lines.Count)))
                throw new InvalidDataException("هوية مستند إيصال البيع غير متطابقة.");
            return result;
        }
    }
}
