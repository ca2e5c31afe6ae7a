/*
 * Defines the request, result and cancellation shapes for issuing sales invoices, plus
 * SalesWriteIntent, which freezes one sale attempt. The intent validates its inputs in the
 * constructor and keeps private copies of the actor and the request. It hands out only fresh
 * copies through Owner and Snapshot. Fingerprint serializes the owner, the source fingerprint and
 * every request field in a fixed order and hashes the bytes with SHA-256, so intents with equal
 * content produce equal hashes.
 */
using PharmacyManagement.Domain;
using System;

namespace PharmacyManagement.Application
{
    public sealed class SalesInvoiceLineRequest
    {
        public string MedicineName { get; set; }
        public MedicineUnitSelection Unit { get; set; }
        public int DisplayedSellingPrice { get; set; }
        public int Quantity { get; set; }
    }

    public sealed class SalesInvoiceIssueRequest
    {
        public string ImportSourceSystem { get; set; }
        public string ImportSourceInvoiceId { get; set; }
        public Guid? ImportDraftId { get; set; }
        public string ImportCurrencyCode { get; set; }
        public string ExpectedCurrencyCode { get; set; }
        public decimal? ImportTaxRatePercent { get; set; }
        public string ImportPriceTaxMode { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string PhoneNumber { get; set; }
        public string CustomerAddress { get; set; }
        public string EmployeeName { get; set; }
        public string CashierEmployeeId { get; set; }
        public string Notes { get; set; }
        public DateTime InvoiceDate { get; set; }
        public decimal DisplayedGrossTotal { get; set; }
        public decimal DisplayedNetTotal { get; set; }
        public decimal DiscountPercent { get; set; }
        public bool UseCustomerCredit { get; set; }
        public string CreditCustomerId { get; set; }
        public System.Collections.Generic.IReadOnlyList<SalesInvoiceLineRequest> Lines { get; set; }
    }

    public sealed class SalesInvoiceIssueResult
    {
        public bool IsCommercial { get; set; }
        public string CustomerId { get; set; }
        public Guid? CommercialInvoiceId { get; set; }
        public long? CommercialInvoiceNumber { get; set; }
        public string AccountingSourceId { get; set; }
        public System.Collections.Generic.IReadOnlyList<string> BillLineIds { get; set; }
        public decimal GrossTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal NetTotal { get; set; }
        public decimal CostOfGoods { get; set; }
        public decimal CustomerCreditApplied { get; set; }
        public decimal CashCollected { get; set; }
    }

    public sealed class SalesInvoiceCancellationRequest
    {
        public string InvoiceReference { get; set; }
        public System.Collections.Generic.IReadOnlyList<string> BillLineIds { get; set; }
        public string Reason { get; set; }
        public string ActorName { get; set; }
    }

    public sealed class SalesInvoiceCancellationOutcome
    {
        public string OriginalInvoiceReference { get; set; }
        public decimal TotalAmount { get; set; }
        public int RestoredQuantity { get; set; }
    }

    public sealed class SalesWriteIntent
    {
        /// <summary>
        /// A private copy taken in the constructor, which outside code sees only through Snapshot.
        /// </summary>
        private readonly SalesInvoiceIssueRequest request;
        private readonly OperationActor owner;

        public Guid RequestId { get; }
        public string OwnerEmployeeId { get; }
        public string SourceFingerprint { get; }
        public bool CommercialExpected { get; }
        /// <summary>
        /// Returns a new actor on every read, so changing it does not affect the stored owner or
        /// later fingerprints.
        /// </summary>
        public OperationActor Owner { get { return new OperationActor { UserName = owner.UserName, UserRole = owner.UserRole }; } }

        public SalesWriteIntent(Guid requestId, string employee, OperationActor actor, SalesInvoiceIssueRequest input, string sourceFingerprint, bool commercialExpected = false)
        {
            if (requestId == Guid.Empty) throw new ArgumentException("معرف محاولة البيع مطلوب.");
            // The employee id must be non-blank and at most 50 characters, and its length is
            // checked without trimming.
            if (string.IsNullOrWhiteSpace(employee) || employee.Length > 50) throw new ArgumentException("هوية منفّذ البيع مطلوبة.");
            if (!(actor != null && !string.IsNullOrWhiteSpace(actor.UserName)) || string.IsNullOrWhiteSpace(actor.UserRole))
                throw new UnauthorizedAccessException("هوية منفّذ البيع مطلوبة.");
            // The limits apply to the trimmed name and role, which is what gets stored in owner.
            if (actor.UserName.Trim().Length > 200 || actor.UserRole.Trim().Length > 50) throw new ArgumentException("هوية منفّذ البيع أطول من الحد المسموح.");
            // Requires exactly 64 characters, each from uppercase 0-9 and A-F, so lowercase hex is
            // rejected.
            if (!(sourceFingerprint != null && sourceFingerprint.Length == 64) || System.Linq.Enumerable.Any(sourceFingerprint, c => !"0123456789ABCDEF".Contains(c.ToString())))
                throw new ArgumentException("بصمة مصدر البيع غير صالحة.");
            if (input == null) throw new ArgumentNullException("input");
            if (string.IsNullOrWhiteSpace(input.ExpectedCurrencyCode)) throw new ArgumentException("لقطة عملة محاولة البيع مطلوبة.");
            // Requires between 1 and 10000 lines, none of them null. Copy and Fingerprint read
            // every line's fields, so they depend on this.
            if (!(input.Lines != null && input.Lines.Count != 0 && input.Lines.Count <= 10000) || System.Linq.Enumerable.Any(input.Lines, l => l == null))
                throw new ArgumentException("بنود محاولة البيع غير صالحة.");
            RequestId = requestId; OwnerEmployeeId = employee; SourceFingerprint = sourceFingerprint; CommercialExpected = commercialExpected;
            owner = new OperationActor { UserName = actor.UserName.Trim(), UserRole = actor.UserRole.Trim() };
            // Stored as a copy so that later edits to input don't change the intent or its
            // fingerprint.
            request = Copy(input);
        }
        public SalesInvoiceIssueRequest Snapshot() => Copy(request);
        /// <summary>
        /// Copies the scalar fields across and rebuilds each line as a new object with its medicine
        /// name trimmed. Unit is assigned as it stands.
        /// </summary>
        private static SalesInvoiceIssueRequest Copy(SalesInvoiceIssueRequest q) => new SalesInvoiceIssueRequest
        {
            ImportSourceSystem = q.ImportSourceSystem, ImportSourceInvoiceId = q.ImportSourceInvoiceId, ImportDraftId = q.ImportDraftId,
            ImportCurrencyCode = q.ImportCurrencyCode, ExpectedCurrencyCode = q.ExpectedCurrencyCode, ImportTaxRatePercent = q.ImportTaxRatePercent, ImportPriceTaxMode = q.ImportPriceTaxMode,
            CustomerId = q.CustomerId, CustomerName = q.CustomerName, PhoneNumber = q.PhoneNumber, CustomerAddress = q.CustomerAddress,
            EmployeeName = q.EmployeeName, CashierEmployeeId = q.CashierEmployeeId, Notes = q.Notes, InvoiceDate = q.InvoiceDate,
            DisplayedGrossTotal = q.DisplayedGrossTotal, DisplayedNetTotal = q.DisplayedNetTotal, DiscountPercent = q.DiscountPercent,
            UseCustomerCredit = q.UseCustomerCredit, CreditCustomerId = q.CreditCustomerId,
            Lines = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(q.Lines, l => new SalesInvoiceLineRequest { MedicineName = l.MedicineName?.Trim(), Unit = l.Unit, DisplayedSellingPrice = l.DisplayedSellingPrice, Quantity = l.Quantity }))
        };
        /// <summary>
        /// Writing a presence flag before the text keeps null and empty apart. Null writes only
        /// false, while empty writes true and then an empty string.
        /// </summary>
        private static void Text(System.IO.BinaryWriter w, string value) { w.Write(value != null); if (value != null) w.Write(value); }
        /// <summary>
        /// Invariant culture keeps the written text the same whatever the machine's regional
        /// settings are.
        /// </summary>
        private static void Money(System.IO.BinaryWriter w, decimal value) => w.Write(value.ToString("G29", System.Globalization.CultureInfo.InvariantCulture));
        public byte[] Fingerprint()
        {
            using (var ms = new System.IO.MemoryStream()) { using (var w = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8, true))
            {
                // The fixed label leads the stream, so changing it or the field order below
                // changes every fingerprint. The owner's name and role are upper-cased, so they
                // compare without regard to case.
                w.Write("PharmacyManagement.SalesWrite.v1"); w.Write(SourceFingerprint); w.Write(OwnerEmployeeId); w.Write(CommercialExpected); w.Write(owner.UserName.ToUpperInvariant()); w.Write(owner.UserRole.ToUpperInvariant());
                var q = request; Text(w, q.ImportSourceSystem); Text(w, q.ImportSourceInvoiceId); w.Write(q.ImportDraftId.HasValue); if (q.ImportDraftId.HasValue) w.Write(q.ImportDraftId.Value.ToByteArray()); Text(w, q.ImportCurrencyCode); Text(w, q.ExpectedCurrencyCode); w.Write(q.ImportTaxRatePercent.HasValue); if (q.ImportTaxRatePercent.HasValue) Money(w, q.ImportTaxRatePercent.Value); Text(w, q.ImportPriceTaxMode);
                // ToBinary keeps the date's Kind along with its ticks, so the same clock time with
                // different kinds hashes differently.
                Text(w, q.CustomerId); Text(w, q.CustomerName); Text(w, q.PhoneNumber); Text(w, q.CustomerAddress); Text(w, q.EmployeeName); Text(w, q.CashierEmployeeId); Text(w, q.Notes); w.Write(q.InvoiceDate.ToBinary());
                // The line count is written before the lines, so the stream records where the line
                // list ends.
                Money(w, q.DisplayedGrossTotal); Money(w, q.DisplayedNetTotal); Money(w, q.DiscountPercent); w.Write(q.UseCustomerCredit); Text(w, q.CreditCustomerId); w.Write(q.Lines.Count);
                // A null unit writes false and skips its fields. Otherwise UnitId,
                // CatalogRevision, Name, BaseUnitsPerUnit, the three money values and CurrencyCode
                // are all written.
                foreach (var l in q.Lines) { Text(w, l.MedicineName); w.Write(l.Quantity); w.Write(l.DisplayedSellingPrice); w.Write(l.Unit != null); if (l.Unit == null) continue; var u = l.Unit; w.Write(u.UnitId.ToByteArray()); w.Write(u.CatalogRevision); Text(w, u.Name); w.Write(u.BaseUnitsPerUnit); Money(w, u.EnteredQuantity); Money(w, u.UnitPrice); Money(w, u.CatalogPrice); Text(w, u.CurrencyCode); }
                // Flushed before the writer closes so every byte is in the stream. Passing true
                // for leaveOpen keeps the stream usable for ToArray afterwards.
                w.Flush();
            }
                // The result is the 32-byte SHA-256 digest of the serialized stream.
                using (var sha = System.Security.Cryptography.SHA256.Create()) return sha.ComputeHash(ms.ToArray()); }
        }
    }
}
