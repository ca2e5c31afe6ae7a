/*
 * Keeps at most one unconfirmed journal posting per context and source type in a local file
 * encrypted with Windows DPAPI for the current user, so an unanswered posting can be reloaded and
 * sent again unchanged. The constructor fixes the record path and the DPAPI entropy from the
 * context key and source type, and holds an exclusive lock file until Dispose. Save writes only
 * when no record exists and otherwise accepts just an identical request; ReplaceRejected swaps the
 * stored request for a corrected one with the same SourceId; Resolve deletes the record for a
 * matching SourceId. Load decrypts, bounds and strictly checks the XML, then rebuilds the request
 * through JournalPendingRequest.Restore.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal sealed class JournalPendingStore : IDisposable
    {
        /// <summary>
        /// A 1 MiB limit on the plaintext XML. Load accepts an encrypted file up to 1024 bytes
        /// above this, because DPAPI output is larger than its input.
        /// </summary>
        private const int MaximumBytes = 1024 * 1024;
        private readonly string contextKey;
        private readonly string sourceType;
        private readonly string recordPath;
        /// <summary>
        /// Extra DPAPI input tied to this context and source type, so a record moved to another
        /// store's path fails to decrypt.
        /// </summary>
        private readonly byte[] entropy;
        private FileStream lease;

        internal JournalPendingStore(string directory, string contextKey, string sourceType)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("مسار الاستعادة مطلوب.");
            if (contextKey == null || !System.Text.RegularExpressions.Regex.IsMatch(contextKey, "^[a-f0-9]{64}$"))
                throw new ArgumentException("هوية سياق القيد غير صالحة.");
            // Only these two source types are allowed; each appears verbatim in the file name, for
            // example "<key>-Manual.pending".
            if (sourceType != "Manual" && sourceType != "OpeningEntry")
                throw new ArgumentException("نوع القيد غير صالح.");
            this.contextKey = contextKey;
            this.sourceType = sourceType;
            Directory.CreateDirectory(directory);
            recordPath = Path.Combine(Path.GetFullPath(directory), contextKey + "-" + sourceType + ".pending");
            entropy = Encoding.UTF8.GetBytes("PharmacyJournalPending/v1/" + contextKey + "/" + sourceType);
            // Held with FileShare.None until Dispose, so a second store for the same record fails
            // here with an IOException.
            lease = new FileStream(recordPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        private void EnsureLease()
        {
            if (lease == null) throw new ObjectDisposedException(nameof(JournalPendingStore));
        }

        /// <summary>
        /// Invariant formatting with no grouping, for example 1234.5m becomes "1234.5", which
        /// ReadMoney parses back exactly.
        /// </summary>
        private static string Money(decimal amount) => amount.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Keeps null distinct from empty: null becomes an empty element marked null="1", and an
        /// empty string stays an empty element with no attributes.
        /// </summary>
        private static XElement TextField(string name, string value)
        {
            if (value != null) return new XElement(name, value);
            return new XElement(name, new XAttribute("null", "1"));
        }

        /// <summary>
        /// Accepts only a leaf element with no attributes, which returns its text (possibly ""), or
        /// one whose only attribute is null="1" with empty content, which returns null. A missing
        /// field or anything else throws.
        /// </summary>
        private static string ReadText(XElement field)
        {
            if (field == null || field.HasElements || field.Attributes().Any(a => a.Name != "null") ||
                (field.HasAttributes && ((string)field.Attribute("null") != "1" || field.Value.Length != 0)))
                throw new InvalidDataException("بنية حقل القيد المستعاد غير صالحة.");
            return field.HasAttributes ? null : field.Value;
        }

        /// <summary>
        /// The parent must hold exactly the named children, each once, and nothing else. Their
        /// order is not checked.
        /// </summary>
        private static void Fields(XElement parent, params string[] names)
        {
            if (parent.Elements().Count() != names.Length || names.Any(n => parent.Elements(n).Count() != 1))
                throw new InvalidDataException("حقول القيد المستعاد مفقودة أو مكررة.");
        }

        /// <summary>
        /// A null field reaches TryParse as null and fails, so money fields can never be null.
        /// Exponents and group separators are refused.
        /// </summary>
        private static decimal ReadMoney(XElement field)
        {
            if (!decimal.TryParse(ReadText(field), System.Globalization.NumberStyles.AllowLeadingSign |
                System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var amount))
                throw new InvalidDataException("مبلغ القيد المستعاد غير صالح.");
            return amount;
        }

        internal JournalPendingRequest Load()
        {
            EnsureLease();
            byte[] encrypted;
            try
            {
                using (var file = new FileStream(recordPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A zero-length file, or one over the limit, is rejected before the buffer is
                    // allocated, which also bounds the int cast.
                    if (file.Length <= 0 || file.Length > MaximumBytes + 1024)
                        throw new InvalidDataException("حجم ملف استعادة القيد غير صالح.");
                    encrypted = new byte[(int)file.Length];
                    int offset = 0;
                    // Read may return fewer bytes than requested, so it loops. Stopping short of
                    // the full length throws EndOfStreamException.
                    while (offset < encrypted.Length)
                    {
                        int read = file.Read(encrypted, offset, encrypted.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }
                    if (offset != encrypted.Length) throw new EndOfStreamException();
                }
            }
            catch (FileNotFoundException) { return null; }

            // Needs the same Windows user and entropy that Protect used; otherwise Unprotect
            // throws CryptographicException.
            var plain = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            try
            {
                if (plain.Length > MaximumBytes)
                    throw new InvalidDataException("ملف القيد يتجاوز حجم الاستعادة المسموح.");
                using (var material = new MemoryStream(plain, false))
                {
                    var settings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null,
                        MaxCharactersInDocument = MaximumBytes
                    };
                    using (var reader = XmlReader.Create(material, settings))
                    {
                        var root = XDocument.Load(reader).Root;
                        // Exactly three attributes (version, context, source) are allowed. The
                        // version must be 1 or 2, and the context and source must match this
                        // store.
                        if (root == null || root.Name != "JournalPending" || root.Attributes().Count() != 3 ||
                            ((string)root.Attribute("version") != "1" && (string)root.Attribute("version") != "2") ||
                            ((string)root.Attribute("context")) != contextKey ||
                            ((string)root.Attribute("source")) != sourceType)
                            throw new InvalidDataException("سياق ملف القيد غير مطابق.");
                        // Version 1 records have no currency element; version 2 must carry a
                        // non-blank one. WriteRecord picks the version by whether
                        // ExpectedSystemCurrencyCode is null.
                        var legacy = (string)root.Attribute("version") == "1";
                        var names = legacy
                            ? new[] { "SourceId", "Date", "Description", "Lines" }
                            : new[] { "SourceId", "Date", "Description", "Lines", "ExpectedSystemCurrencyCode" };
                        Fields(root, names);
                        var expectedCurrency = legacy ? null : ReadText(root.Element("ExpectedSystemCurrencyCode"));
                        if (!legacy && string.IsNullOrWhiteSpace(expectedCurrency))
                            throw new InvalidDataException("عملة القيد المستعاد مفقودة.");
                        // The date must be in round-trip "O" form, and RoundtripKind restores the
                        // Utc, Local or Unspecified kind it was written with.
                        if (!DateTime.TryParseExact(ReadText(root.Element("Date")), "O",
                            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var date))
                            throw new InvalidDataException("تاريخ القيد المستعاد غير صالح.");
                        var lines = root.Element("Lines");
                        // At most 2000 lines, all named Line, which is the same limit Save and
                        // ReplaceRejected enforce.
                        if (lines.HasAttributes || lines.Elements().Count() > 2000 || lines.Elements().Any(e => e.Name != "Line"))
                            throw new InvalidDataException("بنية سطور القيد المستعاد غير صالحة.");
                        var values = lines.Elements().Select(line =>
                        {
                            if (line.HasAttributes) throw new InvalidDataException("سمات سطر القيد غير صالحة.");
                            Fields(line, "Account", "Debit", "Credit", "Description", "CostCenter");
                            // CostCenter is either null or an invariant integer; it is validated
                            // first and parsed again when the line is built.
                            var ccText = ReadText(line.Element("CostCenter"));
                            if (ccText != null && !int.TryParse(ccText,
                                System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out _))
                                throw new InvalidDataException("مركز تكلفة القيد المستعاد غير صالح.");
                            return new JournalLineValues(
                                ReadText(line.Element("Account")),
                                ReadMoney(line.Element("Debit")),
                                ReadMoney(line.Element("Credit")),
                                ReadText(line.Element("Description")),
                                ccText == null ? (int?)null : int.Parse(ccText, System.Globalization.CultureInfo.InvariantCulture));
                        }).ToList();
                        return JournalPendingRequest.Restore(new JournalPostRequest(
                            date, sourceType, ReadText(root.Element("SourceId")),
                            ReadText(root.Element("Description")), values,
                            legacy ? null : expectedCurrency));
                    }
                }
            }
            finally
            {
                // Zeroes the decrypted bytes whether parsing succeeds or throws.
                Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>
        /// Checks the source type and the line limit. An identical existing record returns without
        /// writing, a different one throws, and with no record a new one is written without
        /// replacement.
        /// </summary>
        internal void Save(JournalPendingRequest pending)
        {
            EnsureLease();
            if (pending == null) throw new ArgumentNullException(nameof(pending));
            var request = pending.Request;
            if (request.SourceType != sourceType || request.Lines.Count > 2000)
                throw new InvalidOperationException("طلب القيد لا يطابق ملف الاستعادة أو يتجاوز حده.");
            var existing = Load();
            if (existing != null)
            {
                if (!existing.HasSameContent(request))
                    throw new InvalidOperationException("يوجد قيد غير مؤكد؛ لا يمكن استبداله بطلب مختلف.");
                return;
            }
            WriteRecord(request, false);
        }

        /// <summary>
        /// Replaces the record only when its stored content equals expected and the correction
        /// keeps the same source type and SourceId, within 2000 lines. It overwrites through
        /// File.Replace.
        /// </summary>
        internal void ReplaceRejected(JournalPendingRequest expected, JournalPendingRequest corrected)
        {
            EnsureLease();
            if (expected == null || corrected == null) throw new ArgumentNullException();
            var replacement = corrected.Request;
            var existing = Load();
            if (existing == null || !existing.HasSameContent(expected.Request) ||
                replacement.SourceType != sourceType || replacement.SourceId != existing.Request.SourceId ||
                replacement.Lines.Count > 2000)
                throw new InvalidOperationException("تصحيح القيد لا يطابق الطلب المحفوظ أو معرّفه.");
            WriteRecord(replacement, true);
        }

        private void WriteRecord(JournalPostRequest request, bool replace)
        {
                    // Version 2 is written only when a currency code exists, and that element is
                    // appended after Lines.
                    var root = new XElement("JournalPending",
                        new XAttribute("version", request.ExpectedSystemCurrencyCode == null ? "1" : "2"),
                        new XAttribute("context", contextKey),
                        new XAttribute("source", sourceType),
                        TextField("SourceId", request.SourceId), TextField("Date", request.Date.ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
                        TextField("Description", request.Description),
                        new XElement("Lines", request.Lines.Select(line => new XElement("Line",
                            TextField("Account", line.AccountCode), TextField("Debit", Money(line.Debit)), TextField("Credit", Money(line.Credit)),
                            TextField("Description", line.Description), TextField("CostCenter", line.CostCenterId.HasValue ? line.CostCenterId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : (string)null)))));
                    if (request.ExpectedSystemCurrencyCode != null)
                        root.Add(TextField("ExpectedSystemCurrencyCode", request.ExpectedSystemCurrencyCode));
            byte[] payload;
            string temporary;
            using (var material = new MemoryStream())
            {
                var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false, NewLineHandling = NewLineHandling.Entitize };
                using (var writer = XmlWriter.Create(material, settings)) new XDocument(root).Save(writer);
                // The plaintext size is checked before encryption, and Load checks the same limit
                // after decryption.
                if (material.Length > MaximumBytes) throw new InvalidOperationException("القيد يتجاوز حجم الاستعادة المسموح.");
                var plaintext = material.ToArray();
                // The plaintext copy is zeroed even if Protect throws.
                try { payload = ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser); }
                finally { Array.Clear(plaintext, 0, plaintext.Length); }
            }
            temporary = recordPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // WriteThrough plus Flush(true) put the encrypted bytes on disk before the record
                // takes its final name.
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    file.Write(payload, 0, payload.Length);
                    file.Flush(true);
                }
                // File.Replace requires an existing destination and is used for corrections.
                // File.Move, used for new records, throws if a record already exists.
                if (replace) File.Replace(temporary, recordPath, null);
                else File.Move(temporary, recordPath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Does nothing without a record. A mismatched sourceId throws and keeps the record; only a
        /// matching result deletes it.
        /// </summary>
        internal void Resolve(string sourceId)
        {
            EnsureLease();
            var pending = Load();
            if (pending == null) return;
            if (pending.Request.SourceId != sourceId) throw new InvalidOperationException("نتيجة القيد لا تطابق الطلب المحفوظ.");
            File.Delete(recordPath);
        }

        public void Dispose()
        {
            // Releases the lock; afterwards every public operation throws ObjectDisposedException,
            // and a repeated Dispose does nothing.
            if (lease != null) { lease.Dispose(); lease = null; }
        }
    }
}
