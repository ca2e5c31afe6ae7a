/*
 * Stores and replays the outcome of a purchase-invoice write, keyed by request id, so that a
 * retried request gets its earlier result back instead of writing a second time. A caller inside a
 * SQL transaction first calls AcquireAndRead or AcquireAndReadAsync. That call checks the schema,
 * takes an exclusive app lock on the request id and returns the stored receipt, or null when there
 * is none. The lock is owned by the transaction, so Record, RecordAsync or RecordAbandoned run
 * later in that same transaction still hold it. Receipts are XML, and Decode with ValidateOutcome
 * checks them against the intent's snapshot both when they are written and when they are read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static class PurchaseWriteReceiptStore
    {
        /// <summary>
        /// Returns null when no receipt row exists for the request, which is the caller's signal to
        /// perform the write. Otherwise the row must pass, in order, the source check, the owner
        /// check, the request-fingerprint check and the payload checks before it is returned. The
        /// lock taken here is released only when the transaction commits or rolls back.
        /// </summary>
        internal static PurchaseInvoiceResult AcquireAndRead(SqlConnection connection, SqlTransaction transaction, PurchaseWriteIntent intent)
        {
            PurchaseWriteReceiptSchema.Validate(connection, transaction);
            // The batch fails with 51080 if the receipts table is missing. The lock resource
            // embeds the request GUID, so different requests never wait on each other.
            // sp_getapplock waits up to 10000 ms, and any negative return code (timeout,
            // cancellation or deadlock victim) becomes error 51081.
            using (var command = new SqlCommand(@"
IF OBJECT_ID(N'dbo.PurchaseWriteReceiptsTb',N'U') IS NULL THROW 51080,N'مخطط استعادة المشتريات غير مثبت.',1;
DECLARE @Resource nvarchar(255)=N'PharmacyManagement.PurchaseWrite.'+CONVERT(nvarchar(36),@Id),@Code int;
EXEC @Code=sys.sp_getapplock @Resource=@Resource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;
IF @Code<0 THROW 51081,N'تعذر قفل محاولة المشتريات.',1;
SELECT RequestFingerprint,OwnerEmployeeId,OwnerUser,OwnerRole,PurchaseId,ResultXml,SourceFingerprint FROM dbo.PurchaseWriteReceiptsTb WHERE RequestId=@Id;", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = intent.RequestId;
                using (var reader = command.ExecuteReader())
                {
                    // The lock stays held after this early return, so a concurrent retry of the
                    // same request blocks until this transaction ends.
                    if (!reader.Read()) return null;
                    // The stored source fingerprint must match exactly, byte for byte as ordinal
                    // text. A mismatch is reported as an access error rather than as changed data.
                    if (!string.Equals(reader.GetString(6), intent.SourceFingerprint, StringComparison.Ordinal)) throw new UnauthorizedAccessException("إيصال المشتريات يخص مصدرًا آخر.");
                    var expected = intent.Owner;
                    // The employee id is compared case-sensitively, but user name and role ignore
                    // case, so a stored "Admin" matches a current "admin".
                    if (!string.Equals(reader.GetString(1), intent.OwnerEmployeeId, StringComparison.Ordinal)
                        || !string.Equals(reader.GetString(2), expected.UserName, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(reader.GetString(3), expected.UserRole, StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException("إيصال المشتريات يخص منفذًا آخر.");
                    // Column 0 holds the hash written from intent.Fingerprint(). If the same
                    // request id arrives with different contents, the arrays differ, and the
                    // earlier result is refused rather than replayed.
                    if (!((byte[])reader[0]).SequenceEqual(intent.Fingerprint())) throw new InvalidOperationException("تغيرت بيانات محاولة المشتريات؛ لا يمكن إعادة تنفيذها.");
                    var payload = reader.GetString(5);
                    // Abandoned markers are recognised by prefix before any parsing, because they
                    // have no purchase root and would not pass Decode.
                    if (payload.StartsWith("<abandoned ", StringComparison.Ordinal))
                    {
                        // The length cap is checked before parsing, and the reader settings forbid
                        // DTDs, disable external resolution and repeat the 4096-character cap.
                        if (payload.Length > 4096) throw new InvalidDataException("حالة إغلاق المحاولة غير صالحة.");
                        XElement marker;
                        using (var input = new StringReader(payload))
                        {
                            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4096 };
                            using (var xmlReader = XmlReader.Create(input, settings)) marker = XElement.Load(xmlReader);
                        }
                        // The marker must be exactly what RecordAbandoned writes: the element
                        // abandoned with only version "1" and request set to the GUID in "N" form
                        // (32 hex digits, no hyphens), no child elements, no text, and a
                        // PurchaseId column equal to "ABANDONED:" plus that same GUID.
                        if (marker.Name != "abandoned" || (string)marker.Attribute("version") != "1"
                            || (string)marker.Attribute("request") != intent.RequestId.ToString("N")
                            || marker.HasElements || marker.Attributes().Count() != 2 || !string.IsNullOrWhiteSpace(marker.Value)
                            || reader.GetString(4) != "ABANDONED:" + intent.RequestId.ToString("N"))
                            throw new InvalidDataException("هوية إغلاق المحاولة غير متطابقة.");
                        // A well-formed marker is surfaced as an exception carrying the request
                        // id, so the caller never receives a result for an abandoned attempt.
                        throw new PurchaseAttemptAbandonedException(intent.RequestId);
                    }
                    // Decode needs the snapshot's line count so a receipt with missing or extra
                    // lines is rejected.
                    var result = Decode(payload, intent.Snapshot().Lines.Count);
                    ValidateOutcome(intent, result);
                    // Column 4 must agree with the id inside the XML, which ties the indexed
                    // column to the payload.
                    if (result.PurchaseId != reader.GetString(4)) throw new InvalidOperationException("نتيجة إيصال المشتريات غير متطابقة.");
                    return result;
                }
            }
        }

        /// <summary>
        /// Both queries use HOLDLOCK, so the invoice row and the absence of a cancellation entry
        /// stay locked until the transaction ends. That keeps the answer valid up to commit. The
        /// method throws when the invoice is missing or its total differs; decimal comparison
        /// ignores scale, so a stored 10.50 equals a result of 10.5.
        /// </summary>
        internal static bool IsCancelled(SqlConnection connection, SqlTransaction transaction, PurchaseInvoiceResult result)
        {
            using (var command = new SqlCommand("SELECT TotalAmount FROM dbo.PurchasesTb WITH(HOLDLOCK) WHERE PurchaseId=@Id;", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = result.PurchaseId;
                var total = command.ExecuteScalar();
                if (total == null || total == DBNull.Value || Convert.ToDecimal(total) != result.TotalAmount) throw new InvalidOperationException("الفاتورة المرتبطة بإيصال المشتريات غير موجودة أو غير متطابقة.");
            }
            // The query yields 1 when a cancellation journal entry exists and no rows otherwise,
            // and ExecuteScalar returns null for no rows.
            using (var command = new SqlCommand("SELECT TOP(1) 1 FROM dbo.JournalEntriesTb WITH(HOLDLOCK) WHERE SourceType=N'PurchaseInvoiceCancellation' AND SourceId=@Id;", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = result.PurchaseId;
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Asynchronous counterpart that runs the same schema check, lock batch and source, owner
        /// and fingerprint checks, honouring the cancellation token at each database call. It then
        /// decodes column 5 directly.
        /// </summary>
        internal static async Task<PurchaseInvoiceResult> AcquireAndReadAsync(SqlConnection connection, SqlTransaction transaction, PurchaseWriteIntent intent, CancellationToken cancellationToken)
        {
            await PurchaseWriteReceiptSchema.ValidateAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            using (var command = new SqlCommand(@"
IF OBJECT_ID(N'dbo.PurchaseWriteReceiptsTb',N'U') IS NULL THROW 51080,N'مخطط استعادة المشتريات غير مثبت.',1;
DECLARE @Resource nvarchar(255)=N'PharmacyManagement.PurchaseWrite.'+CONVERT(nvarchar(36),@Id),@Code int;
EXEC @Code=sys.sp_getapplock @Resource=@Resource,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=10000;
IF @Code<0 THROW 51081,N'تعذر قفل محاولة المشتريات.',1;
SELECT RequestFingerprint,OwnerEmployeeId,OwnerUser,OwnerRole,PurchaseId,ResultXml,SourceFingerprint FROM dbo.PurchaseWriteReceiptsTb WHERE RequestId=@Id;", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = intent.RequestId;
                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
                    if (!string.Equals(reader.GetString(6), intent.SourceFingerprint, StringComparison.Ordinal)) throw new UnauthorizedAccessException("إيصال المشتريات يخص مصدرًا آخر.");
                    var expected = intent.Owner;
                    if (!string.Equals(reader.GetString(1), intent.OwnerEmployeeId, StringComparison.Ordinal)
                        || !string.Equals(reader.GetString(2), expected.UserName, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(reader.GetString(3), expected.UserRole, StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException("إيصال المشتريات يخص منفذًا آخر.");
                    if (!((byte[])reader[0]).SequenceEqual(intent.Fingerprint())) throw new InvalidOperationException("تغيرت بيانات محاولة المشتريات؛ لا يمكن إعادة تنفيذها.");
                    var result = Decode(reader.GetString(5), intent.Snapshot().Lines.Count);
                    ValidateOutcome(intent, result);
                    if (result.PurchaseId != reader.GetString(4)) throw new InvalidOperationException("نتيجة إيصال المشتريات غير متطابقة.");
                    return result;
                }
            }
        }

        /// <summary>
        /// Asynchronous counterpart of IsCancelled with the same HOLDLOCK queries and the same
        /// total check.
        /// </summary>
        internal static async Task<bool> IsCancelledAsync(SqlConnection connection, SqlTransaction transaction, PurchaseInvoiceResult result, CancellationToken cancellationToken)
        {
            using (var command = new SqlCommand("SELECT TotalAmount FROM dbo.PurchasesTb WITH(HOLDLOCK) WHERE PurchaseId=@Id;", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = result.PurchaseId;
                var total = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                if (total == null || total == DBNull.Value || Convert.ToDecimal(total) != result.TotalAmount) throw new InvalidOperationException("الفاتورة المرتبطة بإيصال المشتريات غير موجودة أو غير متطابقة.");
            }
            using (var command = new SqlCommand("SELECT TOP(1) 1 FROM dbo.JournalEntriesTb WITH(HOLDLOCK) WHERE SourceType=N'PurchaseInvoiceCancellation' AND SourceId=@Id;", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = result.PurchaseId;
                return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) != null;
            }
        }

        /// <summary>
        /// Writes a marker receipt for a request whose write will not produce an invoice. The
        /// PurchaseId column holds "ABANDONED:" plus the 32-digit GUID, 42 characters, which fits
        /// the NVarChar(50) parameter.
        /// </summary>
        internal static void RecordAbandoned(SqlConnection connection, SqlTransaction transaction, PurchaseWriteIntent intent)
        {
            var owner = intent.Owner;
            // Serialised without formatting as a single empty element, so the text begins with
            // "<abandoned " and matches the prefix test in AcquireAndRead.
            var payload = new XElement("abandoned",
                new XAttribute("version", 1), new XAttribute("request", intent.RequestId.ToString("N"))).ToString(SaveOptions.DisableFormatting);
            using (var command = new SqlCommand(@"INSERT dbo.PurchaseWriteReceiptsTb(RequestId,RequestFingerprint,OwnerEmployeeId,OwnerUser,OwnerRole,PurchaseId,ResultXml,SourceFingerprint)
 VALUES(@Id,@Hash,@Employee,@User,@Role,@Purchase,@Result,@Source);", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = intent.RequestId;
                // The fingerprint parameters are fixed length: 64 characters for the source and 32
                // bytes for the request hash.
                command.Parameters.Add("@Source", SqlDbType.Char, 64).Value = intent.SourceFingerprint;
                command.Parameters.Add("@Hash", SqlDbType.Binary, 32).Value = intent.Fingerprint();
                command.Parameters.Add("@Employee", SqlDbType.NVarChar, 50).Value = intent.OwnerEmployeeId;
                command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = owner.UserName;
                command.Parameters.Add("@Role", SqlDbType.NVarChar, 50).Value = owner.UserRole;
                command.Parameters.Add("@Purchase", SqlDbType.NVarChar, 50).Value = "ABANDONED:" + intent.RequestId.ToString("N");
                command.Parameters.Add("@Result", SqlDbType.NVarChar, -1).Value = payload;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Serialises the result, then checks that payload with the same Decode and ValidateOutcome
        /// rules used on replay, so the transaction fails now rather than storing a receipt that
        /// could never be read back. For example, a purchase id over 50 characters, a non-positive
        /// total or a non-numeric detail id all throw before the INSERT.
        /// </summary>
        internal static void Record(SqlConnection connection, SqlTransaction transaction, PurchaseWriteIntent intent, PurchaseInvoiceResult result)
        {
            var lines = new List<XElement>();
            // Line elements keep the result's order, which ValidateOutcome later compares position
            // by position.
            foreach (var line in result.Lines) lines.Add(new XElement("line", new XAttribute("number", line.LineNumber), new XAttribute("id", line.DetailId)));
            var payload = new XElement("purchase", new XAttribute("version", 1), new XAttribute("id", result.PurchaseId),
                new XAttribute("total", result.TotalAmount.ToString(CultureInfo.InvariantCulture)), lines).ToString(SaveOptions.DisableFormatting);
            // The decoded value is discarded; the call exists only for its checks.
            Decode(payload, intent.Snapshot().Lines.Count);
            ValidateOutcome(intent, result);
            using (var command = new SqlCommand(@"INSERT dbo.PurchaseWriteReceiptsTb(RequestId,RequestFingerprint,OwnerEmployeeId,OwnerUser,OwnerRole,PurchaseId,ResultXml,SourceFingerprint)
VALUES(@Id,@Hash,@Employee,@User,@Role,@Purchase,@Result,@Source);", connection, transaction))
            {
                var owner = intent.Owner;
                command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = intent.RequestId;
                command.Parameters.Add("@Source", SqlDbType.Char, 64).Value = intent.SourceFingerprint;
                command.Parameters.Add("@Hash", SqlDbType.Binary, 32).Value = intent.Fingerprint();
                command.Parameters.Add("@Employee", SqlDbType.NVarChar, 50).Value = intent.OwnerEmployeeId;
                command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = owner.UserName;
                command.Parameters.Add("@Role", SqlDbType.NVarChar, 50).Value = owner.UserRole;
                command.Parameters.Add("@Purchase", SqlDbType.NVarChar, 50).Value = result.PurchaseId;
                command.Parameters.Add("@Result", SqlDbType.NVarChar, -1).Value = payload;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Asynchronous counterpart of Record, with the same payload shape and pre-insert checks.
        /// </summary>
        internal static async Task RecordAsync(SqlConnection connection, SqlTransaction transaction, PurchaseWriteIntent intent, PurchaseInvoiceResult result, CancellationToken cancellationToken)
        {
            var lines = new List<XElement>();
            foreach (var line in result.Lines) lines.Add(new XElement("line", new XAttribute("number", line.LineNumber), new XAttribute("id", line.DetailId)));
            var payload = new XElement("purchase", new XAttribute("version", 1), new XAttribute("id", result.PurchaseId),
                new XAttribute("total", result.TotalAmount.ToString(CultureInfo.InvariantCulture)), lines).ToString(SaveOptions.DisableFormatting);
            Decode(payload, intent.Snapshot().Lines.Count);
            ValidateOutcome(intent, result);
            using (var command = new SqlCommand(@"INSERT dbo.PurchaseWriteReceiptsTb(RequestId,RequestFingerprint,OwnerEmployeeId,OwnerUser,OwnerRole,PurchaseId,ResultXml,SourceFingerprint)
VALUES(@Id,@Hash,@Employee,@User,@Role,@Purchase,@Result,@Source);", connection, transaction))
            {
                var owner = intent.Owner;
                command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = intent.RequestId;
                command.Parameters.Add("@Source", SqlDbType.Char, 64).Value = intent.SourceFingerprint;
                command.Parameters.Add("@Hash", SqlDbType.Binary, 32).Value = intent.Fingerprint();
                command.Parameters.Add("@Employee", SqlDbType.NVarChar, 50).Value = intent.OwnerEmployeeId;
                command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = owner.UserName;
                command.Parameters.Add("@Role", SqlDbType.NVarChar, 50).Value = owner.UserRole;
                command.Parameters.Add("@Purchase", SqlDbType.NVarChar, 50).Value = result.PurchaseId;
                command.Parameters.Add("@Result", SqlDbType.NVarChar, -1).Value = payload;
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private static void ValidateOutcome(PurchaseWriteIntent intent, PurchaseInvoiceResult result)
        {
            var request = intent.Snapshot();
            if (result.TotalAmount != PurchaseInvoiceValidation.CalculateTotal(request.Lines)
                || !result.Lines.Select(line => line.LineNumber).SequenceEqual(request.Lines.Select(line => line.LineNumber)))
                throw new InvalidOperationException("نتيجة إيصال المشتريات لا تطابق الطلب.");
        }

        /// <summary>
        /// Parses a purchase receipt. The root must be purchase with version "1", a non-blank id of
        /// at most 50 characters, and a total that parses under NumberStyles.Number in the
        /// invariant culture and is greater than zero.
        /// </summary>
        private static PurchaseInvoiceResult Decode(string xml, int expectedLines)
        {
            var root = XElement.Parse(xml);
            decimal total;
            var purchaseId = (string)root.Attribute("id");
            if (root.Name != "purchase" || (string)root.Attribute("version") != "1" || string.IsNullOrWhiteSpace(purchaseId)
                || purchaseId.Length > 50 || !decimal.TryParse((string)root.Attribute("total"), NumberStyles.Number, CultureInfo.InvariantCulture, out total) || total <= 0)
                throw new InvalidOperationException("إيصال المشتريات غير صالح.");
            var lines = new List<PurchaseInvoiceLineResult>();
            var numbers = new HashSet<int>();
            var ids = new HashSet<string>();
            // Every child must be a line element; any other element name fails the whole receipt
            // rather than being skipped.
            foreach (var element in root.Elements())
            {
                int number;
                long id;
                var detailId = (string)element.Attribute("id");
                // Line numbers must be positive and unique, and detail ids must parse as positive
                // longs and be unique as strings. A repeated number such as 2, 2 throws at the
                // second line.
                if (element.Name != "line" || !int.TryParse((string)element.Attribute("number"), out number) || number <= 0 || !numbers.Add(number)
                    || !long.TryParse(detailId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0 || !ids.Add(detailId))
                    throw new InvalidOperationException("بنود إيصال المشتريات غير صالحة.");
                lines.Add(new PurchaseInvoiceLineResult { LineNumber = number, DetailId = detailId });
            }
            // The count check runs after all lines are read, so a snapshot with 3 lines rejects a
            // receipt holding 2 valid lines.
            if (lines.Count != expectedLines) throw new InvalidOperationException("عدد بنود إيصال المشتريات غير متطابق.");
            // Lines are exposed read-only so callers cannot alter the decoded result.
            return new PurchaseInvoiceResult { PurchaseId = purchaseId, TotalAmount = total, Lines = lines.AsReadOnly() };
        }
    }
}
