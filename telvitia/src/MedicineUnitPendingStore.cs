/*
 * Keeps at most one unconfirmed medicine-unit catalog request per context on disk, so it can be
 * recovered later and matched against a result. A context key is a SHA-256 hex hash of the
 * connection, the user identity and the medicine. It names both the encrypted ".pending" record
 * and a ".lock" file that the instance holds open exclusively until disposed. Save refuses to
 * replace a stored request with a different one, and Load decrypts and checks the record end to
 * end. Resolve deletes the record only when the given request matches it by id and fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PharmacyManagement.Application;

namespace telvitia
{
    internal sealed class MedicineUnitPendingStore : IDisposable
    {
        /// <summary>
        /// Cap of 128 KiB, checked against the encrypted file on read, the decrypted bytes, the
        /// embedded payload length and the encrypted output on save.
        /// </summary>
        private const int MaximumBytes = 131072;

        private readonly string contextKey;
        private readonly string medicine;
        private readonly string path;
        /// <summary>
        /// Optional DPAPI entropy tied to the context key, so a record renamed to another key's
        /// file fails to unprotect.
        /// </summary>
        private readonly byte[] entropy;
        /// <summary>
        /// Exclusive handle on the ".lock" file; with FileShare.None, a second store opened for the
        /// same context fails while this one is alive. Null means disposed.
        /// </summary>
        private FileStream lease;

        internal static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "unit-catalog-pending");

        /// <summary>
        /// Each string carries BinaryWriter's length prefix, so adjacent fields cannot run
        /// together: ("ab","c") and ("a","bc") hash differently. Null counts as empty.
        /// </summary>
        internal static string CreateContextKey(string connection, string user, string role, string employee, string medicine)
        {
            using (var buffer = new MemoryStream())
            using (var sha = SHA256.Create())
            {
                using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
                {
                    writer.Write(connection ?? "");
                    // Only these three are trimmed and lower-cased, so " Admin " and "admin" give
                    // the same key; connection and medicine are hashed exactly as given.
                    foreach (var value in new[] { user, role, employee }) writer.Write((value ?? "").Trim().ToLowerInvariant());
                    writer.Write(medicine ?? "");
                }
                // The 32 hash bytes become 64 lowercase hex characters, the exact form the
                // constructor's pattern demands.
                return BitConverter.ToString(sha.ComputeHash(buffer.ToArray())).Replace("-", "").ToLowerInvariant();
            }
        }

        internal MedicineUnitPendingStore(string directory, string contextKey, string medicine)
        {
            // The pattern limits file names to 64 hex characters, so the key can never carry path
            // separators.
            if (string.IsNullOrWhiteSpace(directory) || contextKey == null || !Regex.IsMatch(contextKey, "^[a-f0-9]{64}$") || string.IsNullOrWhiteSpace(medicine))
                throw new ArgumentException("هوية استعادة الوحدات غير صالحة.");
            this.contextKey = contextKey;
            this.medicine = medicine;
            Directory.CreateDirectory(directory);
            path = Path.Combine(Path.GetFullPath(directory), contextKey + ".pending");
            entropy = Encoding.UTF8.GetBytes("PharmacyMedicineUnitPending/v1/" + contextKey);
            // The lock is opened last. OpenOrCreate reuses a lock file left behind by an earlier
            // instance, because Dispose does not delete it.
            lease = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        private void EnsureLease()
        {
            if (lease == null) throw new ObjectDisposedException(nameof(MedicineUnitPendingStore));
        }

        /// <summary>
        /// Reads raw bytes in the ToByteArray order that Save writes; a short read means the record
        /// is truncated.
        /// </summary>
        private static Guid GuidValue(BinaryReader reader)
        {
            var bytes = reader.ReadBytes(16);
            if (bytes.Length != 16) throw new InvalidDataException("طلب الوحدات غير مكتمل.");
            return new Guid(bytes);
        }

        /// <summary>
        /// Prices are stored as invariant-culture strings, so the current locale does not affect
        /// them; "12.50" reads back as 12.50.
        /// </summary>
        private static decimal Price(BinaryReader reader)
        {
            decimal value;
            if (!decimal.TryParse(reader.ReadString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                throw new InvalidDataException("سعر الوحدة المحفوظ غير صالح.");
            return value;
        }

        private static MedicineUnitCatalogRequest Decode(Guid id, byte[] payload)
        {
            using (var buffer = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(buffer, Encoding.UTF8, true))
            {
                // Fields below are read in the fixed order the prepared payload uses, after its
                // version tag.
                if (reader.ReadString() != "Pharmacy.MedicineUnitCatalog.v1") throw new InvalidDataException("إصدار طلب الوحدات غير مدعوم.");
                var request = new MedicineUnitCatalogRequest
                {
                    RequestId = id,
                    MedicineName = reader.ReadString(),
                    ExpectedRevision = reader.ReadInt64(),
                    BaseUnitId = GuidValue(reader),
                    CurrencyCode = reader.ReadString(),
                    ExpectedInitialStockQuantity = reader.ReadBoolean() ? (int?)reader.ReadInt32() : null
                };
                // This flag is not stored; it is derived and is true only when ExpectedRevision is
                // 0.
                request.ConfirmInitialStockUnit = request.ExpectedRevision == 0;
                var count = reader.ReadInt32();
                // Bounds the unit count, 1 to 100, before any unit is read.
                if (count < 1 || count > 100) throw new InvalidDataException("عدد الوحدات المحفوظ غير صالح.");
                var units = new List<MedicineUnitInput>();
                for (var index = 0; index < count; index++)
                    units.Add(new MedicineUnitInput { Id = GuidValue(reader), Name = reader.ReadString(), BaseUnitsPerUnit = reader.ReadInt32(), SellingPrice = Price(reader), BuyingPrice = Price(reader) });
                request.Units = units.AsReadOnly();
                // Rejects trailing bytes, and re-preparing the decoded request must reproduce the
                // payload byte for byte. Only payloads in the exact form Prepare emits are
                // therefore accepted.
                if (buffer.Position != buffer.Length || !MedicineUnitCatalogValidation.Prepare(request).Payload.SequenceEqual(payload)) throw new InvalidDataException("محتوى طلب الوحدات غير مطابق.");
                return request;
            }
        }

        /// <summary>
        /// Returns null when no pending file exists; every other problem throws rather than
        /// yielding a partial request.
        /// </summary>
        internal MedicineUnitCatalogRequest Load()
        {
            EnsureLease();
            byte[] encrypted;
            try
            {
                using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (source.Length == 0 || source.Length > MaximumBytes) throw new InvalidDataException("حجم سجل استعادة الوحدات غير صالح.");
                    encrypted = new byte[source.Length];
                    // A single Read may return fewer bytes than asked, so reading repeats until
                    // the buffer is full or the stream ends. A shorter file is then caught by the
                    // length check.
                    var copied = 0;
                    int read;
                    while (copied < encrypted.Length && (read = source.Read(encrypted, copied, encrypted.Length - copied)) > 0) copied += read;
                    if (copied != encrypted.Length) throw new InvalidDataException("سجل استعادة الوحدات غير مكتمل.");
                }
            }
            catch (FileNotFoundException) { return null; }
            // Throws a CryptographicException if the data was protected by another Windows user or
            // with another key's entropy.
            var serialized = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            if (serialized.Length > MaximumBytes) throw new InvalidDataException("سجل استعادة الوحدات يتجاوز الحد المسموح.");
            using (var buffer = new MemoryStream(serialized, false))
            using (var reader = new BinaryReader(buffer, Encoding.UTF8, true))
            {
                // The header and stored context key must match this instance before the rest is
                // trusted as its record.
                if (reader.ReadString() != "PharmacyMedicineUnitPending/v1" || reader.ReadString() != contextKey) throw new InvalidDataException("سياق استعادة الوحدات غير مطابق.");
                var id = GuidValue(reader);
                var length = reader.ReadInt32();
                // The declared length must equal exactly the bytes left, so neither truncation nor
                // trailing data passes.
                if (length < 1 || length > MaximumBytes || length != buffer.Length - buffer.Position) throw new InvalidDataException("محتوى استعادة الوحدات غير مكتمل.");
                var request = Decode(id, reader.ReadBytes(length));
                // Ordinal comparison, so a name differing only in case is rejected.
                if (!string.Equals(request.MedicineName, medicine, StringComparison.Ordinal)) throw new InvalidDataException("صنف طلب الوحدات المحفوظ غير مطابق.");
                return request;
            }
        }

        internal void Save(MedicineUnitCatalogRequest request)
        {
            EnsureLease();
            var prepared = MedicineUnitCatalogValidation.Prepare(request);
            if (!string.Equals(prepared.MedicineName, medicine, StringComparison.Ordinal)) throw new InvalidOperationException("طلب الوحدات لا يطابق صنف الاستعادة.");
            // Saving the same request twice is a no-op: an existing record with equal id and
            // fingerprint returns without rewriting. Any different record throws, so an
            // unconfirmed request is never overwritten.
            var existing = Load();
            if (existing != null)
            {
                if (existing.RequestId != request.RequestId || !MedicineUnitCatalogValidation.Prepare(existing).Fingerprint.SequenceEqual(prepared.Fingerprint)) throw new InvalidOperationException("يوجد طلب وحدات غير مؤكد؛ لا يمكن استبداله بطلب مختلف.");
                return;
            }
            byte[] serialized;
            using (var buffer = new MemoryStream())
            {
                using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
                {
                    // The layout mirrors what Load reads back: header, context key, 16-byte id,
                    // payload length, payload.
                    writer.Write("PharmacyMedicineUnitPending/v1");
                    writer.Write(contextKey);
                    writer.Write(request.RequestId.ToByteArray());
                    var payload = prepared.Payload;
                    writer.Write(payload.Length);
                    writer.Write(payload);
                }
                serialized = buffer.ToArray();
            }
            var encrypted = ProtectedData.Protect(serialized, entropy, DataProtectionScope.CurrentUser);
            if (encrypted.Length > MaximumBytes) throw new InvalidDataException("طلب الوحدات يتجاوز حجم الاستعادة المسموح.");
            // A random temporary name beside the target keeps concurrent writes from sharing a
            // file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    target.Write(encrypted, 0, encrypted.Length);
                    // Flush(true) pushes the bytes to disk before the file takes its final name.
                    target.Flush(true);
                }
                // File.Move does not overwrite, so a record appearing in the meantime makes this
                // throw instead of being replaced.
                File.Move(temporary, path);
            }
            finally
            {
                // Removes the temporary file if writing or moving failed; after a successful move
                // the name no longer exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        internal void Resolve(MedicineUnitCatalogRequest expected)
        {
            EnsureLease();
            if (expected == null) throw new ArgumentNullException(nameof(expected));
            var saved = Load();
            // No stored record is treated as already resolved.
            if (saved == null) return;
            // On mismatch the record stays on disk, so the unconfirmed request is not lost.
            if (saved.RequestId != expected.RequestId || !MedicineUnitCatalogValidation.Prepare(saved).Fingerprint.SequenceEqual(MedicineUnitCatalogValidation.Prepare(expected).Fingerprint))
                throw new InvalidOperationException("نتيجة الوحدات لا تطابق الطلب المحفوظ.");
            File.Delete(path);
        }

        public void Dispose()
        {
            // Clearing the field first makes repeated Dispose calls no-ops, and makes later store
            // calls fail in EnsureLease.
            var disposable = lease;
            lease = null;
            if (disposable == null) return;
            disposable.Dispose();
        }
    }
}
