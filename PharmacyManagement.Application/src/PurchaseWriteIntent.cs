/*
 * Captures a purchase invoice request with its owner, employee id and request id, and produces a
 * SHA-256 fingerprint over them. The constructor validates identity and checks that the request's
 * employee and role match the acting user. It then stores the normalized request. Owner hands out
 * a new actor on each call, and Snapshot runs the stored request through Normalize again.
 * Fingerprint serializes fields in a fixed order after a label, adding currency and unit sections
 * only when they are present.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application
{
    public sealed class PurchaseWriteIntent
    {
        private readonly PurchaseInvoiceRequest request;
        private readonly OperationActor owner;
        /// <summary>
        /// An optional 64-character uppercase hex string from the caller that is folded into
        /// Fingerprint; it is null when not given.
        /// </summary>
        public string SourceFingerprint { get; private set; }
        public Guid RequestId { get; private set; }
        public string OwnerEmployeeId { get; private set; }
        public PurchaseWriteIntent(System.Guid requestId,
            string ownerEmployeeId,
            OperationActor actor,
            PurchaseInvoiceRequest input,
            DateTime capturedTime,
            string sourceFingerprint = null)
        {
            if (requestId == System.Guid.Empty)
                throw new ArgumentException("معرف طلب المشتريات مطلوب.", nameof(requestId));
            // Must be non-blank and at most 50 characters. Unlike the actor fields, it is stored
            // without trimming.
            if (string.IsNullOrWhiteSpace(ownerEmployeeId)
                || ownerEmployeeId.Length > 50)
                throw new ArgumentException("هوية الموظف مطلوبة.", nameof(ownerEmployeeId));
            if (actor == null || string.IsNullOrWhiteSpace(actor.UserName)
                || string.IsNullOrWhiteSpace(actor.UserRole))
                throw new UnauthorizedAccessException("هوية منفذ المشتريات مطلوبة.");
            if (input == null) throw new ArgumentNullException(nameof(input));
            // Only exactly 64 characters from 0-9 and uppercase A-F pass, so lowercase hex fails.
            // Null skips the check.
            if (sourceFingerprint != null &&
                (sourceFingerprint.Length != 64 || sourceFingerprint.ToCharArray()
                    .Any(c => !"0123456789ABCDEF".Contains(c.ToString()))))
                throw new ArgumentException("بصمة مصدر المشتريات غير صالحة.");
            SourceFingerprint = sourceFingerprint;
            // Name and role are trimmed before the length checks, so surrounding spaces do not
            // count toward the 200 and 50 character limits.
            owner = new OperationActor
            {
                UserName = actor.UserName.Trim(),
                UserRole = actor.UserRole.Trim()
            };
            if (owner.UserName.Length > 200
                || owner.UserRole.Length > 50)
                throw new ArgumentException("هوية منفذ المشتريات أطول من الحد المسموح.");
            // A default PurchaseDate means none was given, so the captured time stands in; only
            // its date part goes to Normalize.
            DateTime operationDate = input.PurchaseDate == default(DateTime)
                ? capturedTime : input.PurchaseDate;
            PurchaseInvoiceRequest normalized =
                PurchaseInvoiceValidation.Normalize(input, operationDate.Date);
            // The normalized employee name must equal the owner's name, ignoring case. The role is
            // compared only when the request carries one, so an empty ActorRole passes and is then
            // replaced by the owner's role.
            if (!string.Equals(normalized.EmployeeName, owner.UserName,
                    StringComparison.OrdinalIgnoreCase)
                || (normalized.ActorRole.Length > 0 &&
                    !string.Equals(normalized.ActorRole, owner.UserRole,
                        StringComparison.OrdinalIgnoreCase)))
                throw new UnauthorizedAccessException("منفذ طلب المشتريات لا يطابق الموظف الحالي.");
            normalized.ActorRole = owner.UserRole;
            // If normalization still leaves no date, the full captured time is stored, including
            // the time of day.
            if (normalized.PurchaseDate == default(DateTime))
                normalized.PurchaseDate = capturedTime;
            request = normalized;
            RequestId = requestId;
            OwnerEmployeeId = ownerEmployeeId;
        }
        public OperationActor Owner
        {
            get { return new OperationActor { UserName = owner.UserName, UserRole = owner.UserRole }; }
        }
        public PurchaseInvoiceRequest Snapshot()
        {
            return PurchaseInvoiceValidation.Normalize(request, request.PurchaseDate.Date);
        }
        public byte[] Fingerprint()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // A fixed label starts the stream, so the hash depends on this particular field
                // layout.
                writer.Write("PharmacyManagement.PurchaseWrite.v2");
                // BinaryWriter.Write(string) throws on null, so optional strings become empty.
                // Fields written without ?? throw if null.
                writer.Write(SourceFingerprint ?? "");
                writer.Write(OwnerEmployeeId);
                // Upper-casing matches the case-insensitive ownership check, so 'admin' and
                // 'ADMIN' produce the same bytes.
                writer.Write(owner.UserName.ToUpperInvariant());
                writer.Write(owner.UserRole.ToUpperInvariant());
                writer.Write(request.SupplierName);
                writer.Write(request.EmployeeName);
                writer.Write(request.ActorRole);
                writer.Write(request.Notes);
                // ToBinary also encodes the DateTime Kind. Line dates below are written as raw
                // Ticks, which carry no Kind.
                writer.Write(request.PurchaseDate.ToBinary());
                writer.Write(request.CommercialInventoryExpected);
                writer.Write(request.DesiredPurchaseId);
                writer.Write(request.ImportSourceSystem ?? "");
                writer.Write(request.ImportSourceInvoiceId ?? "");
                // A presence flag precedes each optional value, so an absent draft id cannot
                // produce the same bytes as a present one.
                writer.Write(request.ImportDraftId.HasValue);
                if (request.ImportDraftId.HasValue) writer.Write(request.ImportDraftId.Value.ToByteArray());
                writer.Write(request.ImportCurrencyCode ?? "");
                writer.Write(request.ImportTaxRatePercent.HasValue);
                if (request.ImportTaxRatePercent.HasValue) writer.Write(request.ImportTaxRatePercent.Value);
                writer.Write(request.ImportPaymentMethod ?? "");
                // The count goes before the lines so the boundary between the lines and the
                // sections after them is unambiguous.
                writer.Write(request.Lines.Count);
                foreach (PurchaseInvoiceLineRequest line in request.Lines)
                {
                    writer.Write(line.LineNumber);
                    writer.Write(line.DesiredDetailId);
                    writer.Write(line.MedicineName);
                    writer.Write(line.BuyingPrice);
                    writer.Write(line.Quantity);
                    writer.Write(line.ProductionDate.Ticks);
                    writer.Write(line.ExpiryDate.Ticks);
                    writer.Write(line.Gtin);
                    writer.Write(line.BatchNumber);
                    writer.Write(line.SerialNumber);
                }
                // Written only when a code is set, so requests without one produce the same bytes
                // as if this section did not exist.
                if (!string.IsNullOrEmpty(request.ExpectedSystemCurrencyCode))
                {
                    writer.Write("PharmacyManagement.PurchaseWrite.Currency.v1");
                    writer.Write(request.ExpectedSystemCurrencyCode);
                }
                bool anyUnit = false;
                foreach (PurchaseInvoiceLineRequest line in request.Lines)
                    if (line.Unit != null) { anyUnit = true; break; }
                if (anyUnit)
                {
                    writer.Write("PharmacyManagement.PurchaseWrite.Units.v1");
                    foreach (PurchaseInvoiceLineRequest line in request.Lines)
                    {
                        writer.Write(line.Unit != null);
                        if (line.Unit == null) continue;
                        MedicineUnitSelection unit = line.Unit;
                        writer.Write(unit.UnitId.ToByteArray());
                        writer.Write(unit.CatalogRevision);
                        writer.Write(unit.Name);
                        writer.Write(unit.BaseUnitsPerUnit);
                        // Amounts are written as invariant G29 text, so 1.5 and 1.50 yield the
                        // same text and the same hash.
                        writer.Write(unit.EnteredQuantity.ToString("G29", System.Globalization
                            .CultureInfo.InvariantCulture));
                        writer.Write(unit.UnitPrice.ToString("G29", System.Globalization
                            .CultureInfo.InvariantCulture));
                        writer.Write(unit.CatalogPrice.ToString("G29", System.Globalization
                            .CultureInfo.InvariantCulture));
                        writer.Write(unit.CurrencyCode);
                    }
                }
                // Flush moves buffered bytes into the stream before ToArray; the writer was opened
                // with leaveOpen, so the stream can still be read.
                writer.Flush();
                using (SHA256 sha = SHA256.Create())
                {
                    return sha.ComputeHash(stream.ToArray());
                }
            }
        }
    }
}
