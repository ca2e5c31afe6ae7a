/*
 * Keeps one unconfirmed voucher posting request for each context key as an encrypted XML record on
 * disk, and drives its submission so that a retried save first checks for an earlier acceptance
 * before posting again. VoucherPendingStore holds an exclusive lock file for its lifetime, and it
 * reads, creates, replaces and deletes the record. VoucherOperationRecovery loads that record when
 * it is built. Before any post it asks the server for the request's submission status, and it
 * deletes the record once an accepted result is known. VoucherEditorRecovery connects both to the
 * application's status and post sessions for one voucher type and turns the recovery state into
 * editor flags and messages. The expected order is Prepare then ExecuteAsync; CorrectRejected
 * follows only a confirmed rejection, and RetryAcceptedCleanup follows a failed delete after
 * acceptance.
 */
using telvitia.Properties;
using PharmacyManagement.Application;

using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace telvitia
{
    /// <summary>
    /// The record lives at "&lt;contextKey&gt;-Voucher.pending" in the given directory. The .lock
    /// handle opened with FileShare.None makes a second store for the same key fail to open while
    /// this one is alive. Every operation checks the lease first, so a disposed store throws
    /// ObjectDisposedException.
    /// </summary>
    sealed class VoucherPendingStore : IDisposable
    {
        /// <summary>
        /// This limit caps the plaintext XML. Load accepts an encrypted file up to 64 KiB larger
        /// than this.
        /// </summary>
        const int MaximumBytes = 1048576;
        /// <summary>
        /// The entropy includes contextKey and sourceType, so a record protected for one context
        /// does not decrypt under another, even for the same Windows user.
        /// </summary>
        readonly string contextKey, sourceType, recordPath; readonly byte[] entropy;
        FileStream lease;
        internal VoucherPendingStore(string directory, string contextKey)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("مسار الاستعادة مطلوب.");
            // The key must be exactly 64 lowercase hex characters. Because the key goes into the
            // file name, this also keeps path separators and ".." out of recordPath.
            if (contextKey == null || !System.Text.RegularExpressions.Regex.IsMatch(contextKey, "^[a-f0-9]{64}$")) throw new ArgumentException("هوية سياق السند غير صالحة.");
            this.contextKey = contextKey; sourceType = "Voucher";
            Directory.CreateDirectory(directory);
            recordPath = Path.Combine(Path.GetFullPath(directory), contextKey + "-" + sourceType + ".pending");
            entropy = Encoding.UTF8.GetBytes("PharmacyVoucherPending/v1/" + contextKey + "/" + sourceType);
            // The lease is opened last. If another store already holds it, the constructor throws
            // an IOException. The lock file is left on disk after Dispose.
            lease = new FileStream(recordPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        void EnsureLease() { if (lease == null) throw new ObjectDisposedException("VoucherPendingStore"); }
        /// <summary>
        /// Invariant culture makes "12.50" round-trip whatever the UI locale is. ReadMoney parses
        /// with the same culture.
        /// </summary>
        static string Money(decimal amount) { return amount.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        static XElement TextField(string name, string value)
        {
            // A null value is written as an empty element carrying null="1". An empty string gets
            // no attribute, so null and "" stay distinct.
            return value == null ? new XElement(name, new XAttribute("null", "1")) : new XElement(name, value);
        }
        static string ReadText(XElement field)
        {
            // Only two shapes are accepted: plain text with no children or attributes, or an empty
            // element whose only attribute is null="1". For example, <Notes null="1">x</Notes> and
            // <Notes null="0"/> both throw. So does a missing element.
            if (field == null || field.HasElements || field.Attributes().Any(a => a.Name != "null") || (field.HasAttributes && ((string)field.Attribute("null") != "1" || field.Value.Length != 0)))
                throw new InvalidDataException("بنية حقل السند المستعاد غير صالحة.");
            return field.HasAttributes ? null : field.Value;
        }
        static void Fields(XElement parent, params string[] names)
        {
            // Requires each named child exactly once and no other children. Child order is not
            // checked.
            if (parent.Elements().Count() != names.Length || names.Any(n => parent.Elements(n).Count() != 1))
                throw new InvalidDataException("حقول السند المستعاد مفقودة أو مكررة.");
        }
        static decimal ReadMoney(XElement field)
        {
            decimal value;
            // Only a sign and a decimal point are allowed, so "-12.5" parses while "1,000", "1e3"
            // and padded text are rejected. A null field reaches TryParse as null and fails, so
            // amounts are never null.
            if (!decimal.TryParse(ReadText(field), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out value))
                throw new InvalidDataException("مبلغ السند المستعاد غير صالح.");
            return value;
        }
        static XElement WriteInputs(VoucherDraftInputs inputs)
        {
            // Null inputs become <DraftInputs null="1"/>, which ReadInputs turns back into null.
            if (inputs == null) return TextField("DraftInputs", null);
            return new XElement("DraftInputs",
                TextField("OriginalAmount", Money(inputs.OriginalAmount)),
                TextField("ExchangeRate", Money(inputs.ExchangeRate)),
                TextField("CurrencyCode", inputs.CurrencyCode),
                TextField("PaymentMethod", inputs.PaymentMethod),
                TextField("Notes", inputs.Notes),
                TextField("ChequeNumber", inputs.ChequeNumber),
                TextField("ChequeBank", inputs.ChequeBank),
                TextField("ChequeDate", inputs.ChequeDate.HasValue ? inputs.ChequeDate.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture) : null),
                TextField("ChequeStatus", inputs.ChequeStatus),
                TextField("Representative", inputs.Representative),
                TextField("PartyName", inputs.PartyName));
        }
        static VoucherDraftInputs ReadInputs(XElement element)
        {
            // Version-1 records have no DraftInputs element, so their inputs load as null.
            if (element == null) return null;
            // Any attribute means the null-marker form. ReadText enforces that form, and the
            // result must then be null.
            if (element.HasAttributes) { if (ReadText(element) != null) throw new InvalidDataException("مدخلات السند الأصلية غير صالحة."); return null; }
            Fields(element, "OriginalAmount", "ExchangeRate", "CurrencyCode", "PaymentMethod", "Notes", "ChequeNumber", "ChequeBank", "ChequeDate", "ChequeStatus", "Representative", "PartyName");
            DateTime chequeDate; string date = ReadText(element.Element("ChequeDate"));
            // The date is validated first so that the ParseExact call below cannot throw.
            if (date != null && !DateTime.TryParseExact(date, "O", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out chequeDate))
                throw new InvalidDataException("تاريخ الشيك المستعاد غير صالح.");
            return new VoucherDraftInputs(ReadMoney(element.Element("OriginalAmount")), ReadMoney(element.Element("ExchangeRate")),
                ReadText(element.Element("CurrencyCode")), ReadText(element.Element("PaymentMethod")), ReadText(element.Element("Notes")),
                ReadText(element.Element("ChequeNumber")), ReadText(element.Element("ChequeBank")), date == null ? (DateTime?)null :
                DateTime.ParseExact(date, "O", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
                ReadText(element.Element("ChequeStatus")), ReadText(element.Element("Representative")), ReadText(element.Element("PartyName")));
        }
        /// <summary>
        /// Returns null only when the record file does not exist. Otherwise it reads the whole
        /// file, decrypts it for the current user, validates it strictly and rebuilds the request.
        /// Any bad size, context, field or value throws rather than returning null, so a corrupt
        /// record blocks recovery instead of vanishing.
        /// </summary>
        internal VoucherPendingRequest Load()
        {
            EnsureLease(); byte[] encrypted;
            try
            {
                using (FileStream stream = new FileStream(recordPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The size is checked before the buffer is allocated. A zero-length file
                    // counts as corrupt, not absent.
                    if (stream.Length <= 0 || stream.Length > MaximumBytes + 65536L) throw new InvalidDataException("حجم ملف استعادة السند غير صالح.");
                    encrypted = new byte[(int)stream.Length];
                    int offset = 0, count;
                    // Read may return fewer bytes than asked for, so the loop repeats until the
                    // buffer is full or the stream ends.
                    for (; offset < encrypted.Length && (count = stream.Read(encrypted, offset, encrypted.Length - offset)) > 0; offset += count) { }
                    // Ending short means the file shrank while it was being read.
                    if (offset != encrypted.Length) throw new EndOfStreamException();
                }
            }
            catch (FileNotFoundException) { return null; }
            // Decryption sits outside the catch, so a CryptographicException from another user's
            // record or different entropy propagates. Only a missing file maps to null.
            byte[] plain = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            try
            {
                if (plain.Length > MaximumBytes) throw new InvalidDataException("ملف السند يتجاوز حجم الاستعادة المسموح.");
                using (MemoryStream input = new MemoryStream(plain, false))
                using (XmlReader reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumBytes }))
                {
                    XElement e = XDocument.Load(reader).Root;
                    // The root must carry exactly version, context and source, and context and
                    // source must equal this store's values.
                    if (e == null || e.Name != "VoucherPending" || e.Attributes().Count() != 3 || ((string)e.Attribute("version") != "1" && (string)e.Attribute("version") != "2") || (string)e.Attribute("context") != contextKey || (string)e.Attribute("source") != sourceType)
                        throw new InvalidDataException("سياق ملف السند غير مطابق.");
                    // Version 1 has ten fields; version 2 adds DraftInputs. WriteRecord always
                    // writes version 2, so a version-1 record is upgraded on its next rewrite.
                    if ((string)e.Attribute("version") == "1") Fields(e, "RequestId", "Date", "Type", "Party", "Account", "Cash", "Amount", "Notes", "CostCenter", "Currency");
                    else Fields(e, "RequestId", "Date", "Type", "Party", "Account", "Cash", "Amount", "Notes", "CostCenter", "Currency", "DraftInputs");
                    DateTime date; Guid id;
                    // Null text fails both parses, so Date and RequestId are required. RequestId
                    // must be 32 hex digits (the "N" format).
                    if (!DateTime.TryParseExact(ReadText(e.Element("Date")), "O", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out date)
                        || !Guid.TryParseExact(ReadText(e.Element("RequestId")), "N", out id)) throw new InvalidDataException("هوية أو تاريخ السند المستعاد غير صالح.");
                    int costCenter; string costText = ReadText(e.Element("CostCenter"));
                    // CostCenter may be null. It is validated here so that int.Parse below cannot
                    // fail.
                    if (costText != null && !int.TryParse(costText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out costCenter))
                        throw new InvalidDataException("مركز تكلفة السند المستعاد غير صالح.");
                    return VoucherPendingRequest.Restore(new VoucherPostRequest(ReadText(e.Element("Type")), date, ReadText(e.Element("Party")),
                        ReadText(e.Element("Account")), ReadMoney(e.Element("Amount")),
                        ReadText(e.Element("Notes")), ReadText(e.Element("Cash")), costText == null ? (int?)null : int.Parse(costText, System.Globalization.CultureInfo.InvariantCulture),
                        ReadText(e.Element("Currency")), id), ReadInputs(e.Element("DraftInputs")));
                }
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }
        /// <summary>
        /// If a record already exists, one with the same state (as HasSameState decides) makes this
        /// a no-op and one with a different state throws. An unconfirmed request therefore cannot
        /// be overwritten by a new one. Only when no record exists is it written.
        /// </summary>
        internal void Save(VoucherPendingRequest pending)
        {
            EnsureLease();
            if (pending == null) throw new ArgumentNullException("pending");
            // The returned object is discarded; the call runs over the request and inputs before
            // anything is compared or written.
            VoucherPendingRequest.Restore(pending.Request, pending.DraftInputs);
            VoucherPendingRequest existing = Load();
            if (existing != null)
            {
                if (!existing.HasSameState(pending)) throw new InvalidOperationException("يوجد قيد غير مؤكد؛ لا يمكن استبداله بطلب مختلف.");
                return;
            }
            WriteRecord(pending, false);
        }
        /// <summary>
        /// Overwrites only when the stored record matches expected and corrected keeps the stored
        /// RequestId, so the correction reuses the identity the server has already seen.
        /// </summary>
        internal void ReplaceRejected(VoucherPendingRequest expected, VoucherPendingRequest corrected)
        {
            EnsureLease();
            if (expected == null || corrected == null) throw new ArgumentNullException();
            VoucherPendingRequest stored = Load();
            if (stored == null || !stored.HasSameState(expected) || stored.Request.RequestId != corrected.Request.RequestId)
                throw new InvalidOperationException("تصحيح السند لا يطابق الطلب المحفوظ أو معرّفه.");
            WriteRecord(corrected, true);
        }
        /// <summary>
        /// The record is serialized, size-checked, encrypted and written to a unique temp file with
        /// write-through and a flush to disk, and only then moved onto recordPath. Readers
        /// therefore see either the old record or the complete new one.
        /// </summary>
        void WriteRecord(VoucherPendingRequest pending, bool replace)
        {
            VoucherPostRequest r = pending.Request;
            // RequestId is nullable, and .Value throws when it is empty, so only requests that
            // have an identity can be stored.
            XElement root = new XElement("VoucherPending", new XAttribute("version", "2"), new XAttribute("context", contextKey), new XAttribute("source", sourceType),
                TextField("RequestId", r.RequestId.Value.ToString("N")), TextField("Date", r.Date.ToString("O", System.Globalization.CultureInfo.InvariantCulture)), TextField("Type", r.Type),
                TextField("Party", r.PartyName), TextField("Account", r.AccountCode), TextField("Cash", r.CashAccountCode),
                TextField("Amount", Money(r.Amount)), TextField("Notes", r.Notes), TextField("CostCenter", r.CostCenterId.HasValue ? r.CostCenterId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null),
                TextField("Currency", r.ExpectedSystemCurrencyCode), WriteInputs(pending.DraftInputs));
            byte[] plain;
            using (MemoryStream output = new MemoryStream())
            {
                // No BOM is written. Entitize writes line breaks as character references, so CR/LF
                // in Notes survive the round trip unchanged.
                using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false, NewLineHandling = NewLineHandling.Entitize }))
                    new XDocument(root).Save(writer);
                // The check runs before encryption and matches the plaintext limit that Load
                // enforces.
                if (output.Length > MaximumBytes) throw new InvalidOperationException("السند يتجاوز حجم الاستعادة المسموح.");
                byte[] value = output.ToArray();
                // The unencrypted bytes are cleared once encrypted. The array written to disk is
                // the Protect output.
                try { plain = ProtectedData.Protect(value, entropy, DataProtectionScope.CurrentUser); }
                finally { Array.Clear(value, 0, value.Length); }
            }
            string temp = recordPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                { stream.Write(plain, 0, plain.Length); stream.Flush(true); }
                // File.Replace needs an existing destination, and File.Move throws if the
                // destination exists. Save therefore cannot overwrite a record that appeared after
                // its Load.
                if (replace) File.Replace(temp, recordPath, null);
                else File.Move(temp, recordPath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// With no record this returns quietly, so repeated cleanup is harmless. A record belonging
        /// to another request throws and is left on disk.
        /// </summary>
        internal void Resolve(Guid requestId)
        {
            EnsureLease(); VoucherPendingRequest pending = Load();
            if (pending == null) return;
            if (pending.Request.RequestId != requestId) throw new InvalidOperationException("نتيجة السند لا تطابق الطلب المحفوظ.");
            File.Delete(recordPath);
        }
        /// <summary>
        /// Releases the lock; the record file stays on disk.
        /// </summary>
        public void Dispose() { if (lease != null) { lease.Dispose(); lease = null; } }
    }
    /// <summary>
    /// Pending is the stored request not yet confirmed. Accepted is the server result once known.
    /// CleanupError is the last failure to delete the record after acceptance. CanCorrectRejected
    /// is set only by a confirmed rejection of this request.
    /// </summary>
    sealed class VoucherOperationRecovery : IDisposable
    {
        readonly VoucherPendingStore store;
        /// <summary>
        /// The session check runs at construction and at the start of most operations. When it
        /// returns false, UnauthorizedAccessException is thrown.
        /// </summary>
        readonly Func<bool> current;
        readonly Func<VoucherPostRequest, System.Threading.CancellationToken, Task<VoucherPostResult>> post;
        readonly Func<VoucherSubmissionStatusRequest, System.Threading.CancellationToken, Task<VoucherSubmissionStatus>> status;
        /// <summary>
        /// busy is held across the awaits in ExecuteAsync. Prepare, CorrectRejected, ExecuteAsync
        /// and RetryAcceptedCleanup refuse to act while it is set.
        /// </summary>
        bool busy, disposed;
        internal VoucherPendingRequest Pending { get; private set; }
        internal VoucherPostResult Accepted { get; private set; }
        internal Exception CleanupError { get; private set; }
        internal bool CanCorrectRejected { get; private set; }
        /// <summary>
        /// This overload takes a post delegate without a token, and the adapted form never passes
        /// the token on to it.
        /// </summary>
        internal VoucherOperationRecovery(VoucherPendingStore store, Func<bool> current,
            Func<VoucherPostRequest, Task<VoucherPostResult>> post,
            Func<VoucherSubmissionStatusRequest, System.Threading.CancellationToken, Task<VoucherSubmissionStatus>> status)
            : this(store, current, AdaptPost(post), status) { }

        static Func<VoucherPostRequest, System.Threading.CancellationToken, Task<VoucherPostResult>> AdaptPost(Func<VoucherPostRequest, Task<VoucherPostResult>> post)
        {
            // A null delegate passes through so that the main constructor's null check reports
            // "post".
            return post == null ? null : (request, token) => post(request);
        }
        /// <summary>
        /// Starts true and becomes false only when the server shows that the accepted voucher
        /// differs from the stored request.
        /// </summary>
        internal bool AcceptedContentMatchesRequest { get; private set; } = true;
        internal VoucherOperationRecovery(VoucherPendingStore store, Func<bool> current,
            Func<VoucherPostRequest, System.Threading.CancellationToken, Task<VoucherPostResult>> post,
            Func<VoucherSubmissionStatusRequest, System.Threading.CancellationToken, Task<VoucherSubmissionStatus>> status)
        {
            if (store == null) throw new ArgumentNullException("store"); if (current == null) throw new ArgumentNullException("current");
            if (post == null) throw new ArgumentNullException("post"); if (status == null) throw new ArgumentNullException("status");
            // A record left by an earlier run is loaded here, before any Prepare, so it must be
            // resolved before a different request can be stored.
            this.store = store; this.current = current; this.post = post; this.status = status; EnsureCurrent(); Pending = store.Load();
        }
        void EnsureCurrent() { if (disposed) throw new ObjectDisposedException("VoucherOperationRecovery"); if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة السند؛ أعد الدخول بنفس المستخدم والاتصال للاستعادة."); }
        /// <summary>
        /// Stores the request on disk before it can be posted. Preparing the same state again is
        /// allowed; a different state throws, both here and in store.Save. Result flags are reset
        /// for the new attempt.
        /// </summary>
        internal void Prepare(VoucherPendingRequest pending)
        {
            EnsureCurrent(); if (busy) throw new InvalidOperationException("طلب السند قيد التنفيذ."); if (pending == null) throw new ArgumentNullException("pending");
            if (Pending != null && !Pending.HasSameState(pending)) throw new InvalidOperationException("لا يمكن تبديل طلب السند غير المؤكد.");
            store.Save(pending); Pending = pending; Accepted = null; CleanupError = null; AcceptedContentMatchesRequest = true; CanCorrectRejected = false;
        }
        /// <summary>
        /// Allowed only after a confirmed rejection and before any acceptance. The store rejects a
        /// correction whose RequestId differs from the stored one.
        /// </summary>
        internal void CorrectRejected(VoucherPendingRequest corrected)
        {
            EnsureCurrent(); if (busy || !CanCorrectRejected || Pending == null || Accepted != null) throw new InvalidOperationException("لا يجوز تعديل سند ذي نتيجة غير محسومة.");
            // When the original request carried draft inputs, the correction must carry them too.
            // Otherwise the cheque and transfer inputs would be lost.
            if (Pending.DraftInputs != null && (corrected == null || corrected.DraftInputs == null))
                throw new InvalidOperationException("صحح هذا الطلب من محرر السند المفصل للحفاظ على مدخلات الشيك والتحويل الأصلية.");
            // Correction is disabled again, so a further correction needs a further rejection.
            store.ReplaceRejected(Pending, corrected); Pending = corrected; CanCorrectRejected = false;
        }
        /// <summary>
        /// A delete failure is captured rather than thrown. Pending then stays set, so the request
        /// still counts as outstanding and RetryAcceptedCleanup can retry the delete.
        /// </summary>
        void ResolveAccepted()
        {
            try { store.Resolve(Pending.Request.RequestId.Value); Pending = null; CleanupError = null; }
            catch (Exception ex) { CleanupError = ex; }
        }
        /// <summary>
        /// Returns true when nothing is pending after the attempt. Returns false while busy or
        /// before any acceptance.
        /// </summary>
        internal bool RetryAcceptedCleanup()
        {
            EnsureCurrent(); if (busy || Accepted == null) return false;
            if (Pending != null) ResolveAccepted();
            return Pending == null;
        }
        /// <summary>
        /// Before posting, the server is asked whether this RequestId is already posted; if so, its
        /// ids are used and no post is sent. Once Accepted is set, later calls skip the server,
        /// only retry deleting the record, and return the same result.
        /// </summary>
        internal async Task<VoucherPostResult> ExecuteAsync(System.Threading.CancellationToken token)
        {
            EnsureCurrent(); token.ThrowIfCancellationRequested();
            if (busy || Pending == null) throw new InvalidOperationException("لا يوجد طلب سند ثابت جاهز أو أن طلبًا قيد التنفيذ.");
            busy = true;
            try
            {
                if (Accepted == null)
                {
                    // Cleared so that a failure below cannot leave correction enabled from an
                    // earlier rejection.
                    CanCorrectRejected = false; VoucherPostRequest request = Pending.Request;
                    VoucherSubmissionStatus status = await this.status(new VoucherSubmissionStatusRequest(request), token);
                    // The checks are repeated after the await because cancellation or a session
                    // change may have happened meanwhile. Throwing here keeps the record for a
                    // later retry.
                    token.ThrowIfCancellationRequested(); EnsureCurrent();
                    if (status == null) throw new InvalidOperationException("تعذر تحديد حالة اعتماد السند.");
                    VoucherPostResult result;
                    if (status.IsPosted)
                    {
                        // The voucher is posted but the comparison is unknown, so this stops
                        // without posting and without setting Accepted. Pending stays for a later
                        // attempt.
                        if (!status.ContentMatches.HasValue) throw new InvalidOperationException("لم تثبت مقارنة السند المعتمد؛ لم يرسل اعتماد جديد.");
                        AcceptedContentMatchesRequest = status.ContentMatches.Value;
                        result = new VoucherPostResult(status.VoucherId, status.JournalEntryId, true);
                    }
                    else
                    {
                        try
                        {
                            result = await post(request, token);
                        }
                        catch (VoucherPostRejectedException rejected)
                        {
                            // A rejection carrying another RequestId is rethrown without enabling
                            // correction.
                            if (rejected.RequestId != request.RequestId.Value) throw;
                            // Only a confirmed rejection of this request enables correction, and
                            // the exception still reaches the caller.
                            token.ThrowIfCancellationRequested(); EnsureCurrent(); CanCorrectRejected = true; throw;
                        }
                        catch (VoucherAcceptedRequestConflictException mismatch)
                        {
                            // The server reports this RequestId as already accepted with different
                            // content. That counts as acceptance, and the mismatch is flagged.
                            if (mismatch.RequestId != request.RequestId.Value) throw;
                            AcceptedContentMatchesRequest = false;
                            result = new VoucherPostResult(mismatch.VoucherId, mismatch.JournalEntryId, true);
                        }
                    }
                    // Both ids must be positive. Otherwise Accepted stays unset and the record is
                    // kept.
                    if (result == null || result.VoucherId <= 0 || result.JournalEntryId <= 0) throw new InvalidOperationException("لم ترجع عملية السند معرفات صحيحة.");
                    Accepted = result;
                }
                // Accepted is returned even when deleting the record fails; callers check
                // CleanupError or Pending for that case.
                ResolveAccepted(); return Accepted;
            }
            finally { busy = false; }
        }
        /// <summary>
        /// Disposing also disposes the store, which releases its lock.
        /// </summary>
        public void Dispose() { if (!disposed) { disposed = true; store.Dispose(); } }
    }

    /// <summary>
    /// The cancellation source is cancelled on Dispose, which stops an ExecuteAsync started from
    /// the editor.
    /// </summary>
    internal sealed class VoucherEditorRecovery : IDisposable
    {
        internal readonly VoucherOperationRecovery Operation;
        readonly System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();
        internal VoucherEditorRecovery(VoucherOperationRecovery operation)
        { Operation = operation ?? throw new ArgumentNullException("operation"); }
        /// <summary>
        /// For example, after a network failure without a rejection, Pending is set and
        /// CanCorrectRejected is false, so the editor is locked until ExecuteAsync resolves the
        /// request.
        /// </summary>
        internal bool Editable { get { return !Mismatch && (Operation.Pending == null || Operation.CanCorrectRejected); } }
        internal bool Mismatch { get { return Operation.Accepted != null && !Operation.AcceptedContentMatchesRequest; } }
        internal static VoucherEditorRecovery Open(string type) { return OpenForEditor(type, null); }
        /// <summary>
        /// Trimming and lowercasing type in the key makes "Receipt " and "receipt" share one
        /// record. Posting requires the writer service to implement IAsyncVoucherPostService, and
        /// both sessions must be current.
        /// </summary>
        internal static VoucherEditorRecovery OpenForEditor(string type, Func<bool> editorCurrent)
        {
            VoucherSubmissionStatusSession reader = ApplicationServices.CreateVoucherSubmissionStatusSession();
            VoucherPostSession writer = ApplicationServices.CreateVoucherPostSessionForEditor(editorCurrent); IAsyncVoucherPostService asynchronous = writer.Service as IAsyncVoucherPostService;
            if (asynchronous == null) throw new InvalidOperationException("Voucher writer does not support native async posting; recovery was not opened.");
            if (!reader.IsCurrent || !writer.IsCurrent) throw new UnauthorizedAccessException("لا تملك صلاحية استعادة السند.");
            // The store's constructor rejects any key that is not 64 lowercase hex characters.
            string key = InventoryPendingStore.CreateContextKey(reader.ContextKey, type.Trim().ToLowerInvariant(), "Voucher", "");
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "pending-vouchers");
            // When the override is non-null, it replaces the per-user local application data
            // folder.
            directory = VoucherEditorsOwnedQaSelfTests.DirectoryOverride ?? directory;
            VoucherPendingStore store = null;
            try
            {
                store = new VoucherPendingStore(directory, key);
                // The operation counts as current only while both the status session and the post
                // session are current.
                VoucherOperationRecovery operation = new VoucherOperationRecovery(store, () => reader.IsCurrent && writer.IsCurrent,
                    async (request, token) => { VoucherEditorsOwnedQaSelfTests.BeforePost(request); return VoucherEditorsOwnedQaSelfTests.AfterPost(await asynchronous.PostAsync(request, writer.Actor, token).ConfigureAwait(false), request); },
                    (request, token) => reader.Service.FindAsync(request, reader.Actor, token));
                // A pending record for another voucher type throws here. store is still non-null
                // at that point, so finally releases the lock.
                if (operation.Pending != null && !string.Equals(operation.Pending.Request.Type, type, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("نوع السند المعلق لا يطابق الشاشة.");
                // Clearing store hands ownership to the returned object, so finally does not
                // dispose it.
                store = null; return new VoucherEditorRecovery(operation);
            }
            finally { store?.Dispose(); }
        }
        /// <summary>
        /// With nothing pending, a new request is created from the draft. After a rejection, the
        /// draft is copied under the stored RequestId and becomes the correction. Otherwise the
        /// stored request is kept unchanged, and ExecuteAsync resends it.
        /// </summary>
        internal void Prepare(VoucherPostRequest draft, VoucherDraftInputs draftInputs = null)
        {
            if (Mismatch) throw new InvalidOperationException("السند معتمد ببيانات مختلفة؛ لم تعتمد التعديلات. افتح السند المحفوظ للمراجعة.");
            if (Operation.Pending == null) Operation.Prepare(VoucherPendingRequest.Create(draft, draftInputs));
            else if (Operation.CanCorrectRejected)
            {
                Guid? identity = Operation.Pending.Request.RequestId;
                Operation.CorrectRejected(VoucherPendingRequest.Restore(new VoucherPostRequest(
                    draft.Type, draft.Date, draft.PartyName, draft.AccountCode, draft.Amount, draft.Notes, draft.CashAccountCode, draft.CostCenterId,
                    draft.ExpectedSystemCurrencyCode, identity), draftInputs));
            }
        }
        internal async Task<int> ExecuteAsync()
        {
            // The token is cancelled by Dispose.
            VoucherPostResult result = await Operation.ExecuteAsync(cancellation.Token);
            // The record is already resolved at this point. The throw still tells the editor that
            // its current edits were not what was accepted.
            if (Mismatch) throw new InvalidOperationException("السند رقم " + result.VoucherId + " معتمد ببيانات مختلفة؛ لم تعتمد التعديلات الحالية. لا تعِد حفظها أو طباعتها كاعتماد جديد.");
            return result.VoucherId;
        }
        /// <summary>
        /// Checked in order: mismatch, then nothing pending (returns null), then correctable, then
        /// a summary of the unresolved request.
        /// </summary>
        internal string Message
        {
            get
            {
                if (Mismatch) return "السند رقم " + Operation.Accepted.VoucherId + " معتمد ببيانات مختلفة؛ افتح السند المحفوظ للمراجعة، ولا تعِد اعتماد التعديلات.";
                if (Operation.Pending == null) return null;
                if (Operation.CanCorrectRejected) return "رُفضت المحاولة وأُكد التراجع. صحح البيانات ثم احفظ بالمعرّف نفسه.";
                VoucherPostRequest request = Operation.Pending.Request;
                // "0.##" shows at most two decimals in the current culture, so 12.5 shows as
                // "12.5" and 12.345 as "12.35".
                return "طلب سند غير محسوم: " + request.PartyName + "؛ " + request.Amount.ToString("0.##") + " " + request.ExpectedSystemCurrencyCode + ". الحفظ يتحقق من الاعتماد ويعيد الطلب نفسه. الإغلاق يحتفظ به.";
            }
        }
        /// <summary>
        /// Cancels any running ExecuteAsync before the operation and its store lock are disposed.
        /// </summary>
        public void Dispose() { cancellation.Cancel(); Operation.Dispose(); cancellation.Dispose(); }

        /// <summary>
        /// Matches an item whose text is exactly the code or starts with "code - " (ordinal). For
        /// example, "1101" selects "1101 - Cash". When nothing matches, the raw code is added and
        /// selected, so a stored code still shows.
        /// </summary>
        internal static void SelectAccount(ComboBox control, string code)
        {
            object item = control.Items.Cast<object>().FirstOrDefault(existing => Convert.ToString(existing) == code || Convert.ToString(existing).StartsWith(code + " - ", StringComparison.Ordinal));
            if (item == null) { control.Items.Add(code); item = code; }
            control.SelectedItem = item;
        }
    }
}
