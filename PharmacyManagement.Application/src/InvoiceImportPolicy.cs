/*
 * Validates raw invoice rows and groups them into immutable per-invoice candidates. Validate
 * copies and normalizes each row, trimming strings, upper-casing currency and range-checking
 * rates, dates, quantity and price, then groups rows by kind and, ignoring case, by source invoice
 * ID. Every row of an invoice must repeat identical header fields and use a distinct line number.
 * Candidates can be built only inside the assembly and hand out copies of their rows, so callers
 * cannot change them after validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PharmacyManagement.Application
{
    /// <summary>
    /// One invoice line as supplied for import. Header fields such as date, party, currency, rates
    /// and payment method repeat on every line of the same invoice.
    /// </summary>
    public sealed class InvoiceImportRow
    {
        public string SourceInvoiceId { get; set; }
        public int LineNumber { get; set; }
        public ImportedInvoiceKind Kind { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string PartyName { get; set; }
        public string CurrencyCode { get; set; }
        public string MedicineName { get; set; }
        public string Barcode { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public string PartyReference { get; set; }
        public string PartyPhone { get; set; }
        public decimal? InvoiceDiscountPercent { get; set; }
        public decimal? TaxRatePercent { get; set; }
        public string PriceTaxMode { get; set; }
        public string Notes { get; set; }
        public DateTime? ProductionDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string BatchNumber { get; set; }
        public string Gtin { get; set; }
        public string SerialNumber { get; set; }
        public string PaymentMethod { get; set; }
    }

    /// <summary>
    /// One validated invoice. Header values are taken once from the first row, and the row array
    /// stays private.
    /// </summary>
    public sealed class InvoiceImportCandidate
    {
        private readonly InvoiceImportRow[] rows;
        /// <summary>
        /// rows must be non-empty and already sorted by line number, because the header, including
        /// SourceInvoiceId, comes from rows[0]. Validate supplies arrays that meet both conditions.
        /// </summary>
        internal InvoiceImportCandidate(InvoiceImportMode mode, string sourceSystem, InvoiceImportRow[] rows)
        {
            Mode = mode; SourceSystem = sourceSystem; SourceInvoiceId = rows[0].SourceInvoiceId; Kind = rows[0].Kind;
            InvoiceDate = rows[0].InvoiceDate; PartyName = rows[0].PartyName; CurrencyCode = rows[0].CurrencyCode;
            PartyReference = rows[0].PartyReference; PartyPhone = rows[0].PartyPhone;
            InvoiceDiscountPercent = rows[0].InvoiceDiscountPercent; TaxRatePercent = rows[0].TaxRatePercent;
            PriceTaxMode = rows[0].PriceTaxMode; Notes = rows[0].Notes; PaymentMethod = rows[0].PaymentMethod; this.rows = rows;
        }
        public InvoiceImportMode Mode { get; private set; }
        public string SourceSystem { get; private set; }
        public string SourceInvoiceId { get; private set; }
        public ImportedInvoiceKind Kind { get; private set; }
        public DateTime InvoiceDate { get; private set; }
        public string PartyName { get; private set; }
        public string CurrencyCode { get; private set; }
        public string PartyReference { get; private set; }
        public string PartyPhone { get; private set; }
        public decimal? InvoiceDiscountPercent { get; private set; }
        public decimal? TaxRatePercent { get; private set; }
        public string PriceTaxMode { get; private set; }
        public string Notes { get; private set; }
        public string PaymentMethod { get; private set; }
        /// <summary>
        /// Each read builds fresh copies of every row, so changing a returned row never alters the
        /// candidate, but each access allocates again.
        /// </summary>
        public IReadOnlyList<InvoiceImportRow> Lines { get { return Array.AsReadOnly(rows.Select(InvoiceImportValidation.Copy).ToArray()); } }
    }

    public static class InvoiceImportSourceIdentity
    {
        /// <summary>
        /// Returns false when both parts are blank, meaning no source identity. Throws when only
        /// one part is blank or either exceeds 100 characters. For example, (null, null) gives
        /// false, while (" erp ", "") throws.
        /// </summary>
        public static bool TryNormalize(string sourceSystem, string sourceInvoiceId, out string system, out string invoice)
        {
            system = (sourceSystem ?? string.Empty).Trim(); invoice = (sourceInvoiceId ?? string.Empty).Trim();
            if (system.Length == 0 && invoice.Length == 0) return false;
            if (system.Length == 0 || invoice.Length == 0 || system.Length > 100 || invoice.Length > 100)
                throw new InvalidOperationException("هوية مصدر الفاتورة المستوردة يجب أن تتضمن اسم النظام ورقم الفاتورة بطول لا يتجاوز 100 حرف لكل منهما.");
            return true;
        }
    }

    public static class InvoiceImportValidation
    {
        /// <summary>
        /// Also caps the combined line count of a draft batch in InvoiceImportDraftService.
        /// </summary>
        public const int MaximumRows = 5000;
        public static IReadOnlyList<InvoiceImportCandidate> Validate(InvoiceImportMode mode, string sourceSystem, IEnumerable<InvoiceImportRow> input)
        {
            if (!Enum.IsDefined(typeof(InvoiceImportMode), mode)) throw new ArgumentException("نوع استيراد الفواتير غير صالح.");
            var system = Required(sourceSystem, 100, "اسم النظام المصدر"); if (input == null) throw new ArgumentNullException("input");
            var rows = new List<InvoiceImportRow>();
            foreach (var original in input)
            {
                // The check runs before a row is added, so 5,000 rows pass and the 5,001st throws.
                if (rows.Count == MaximumRows) throw new InvalidOperationException("الحد الأقصى 5,000 سطر فاتورة.");
                if (original == null) throw new InvalidOperationException("سطر فاتورة مفقود.");
                // Works on a copy so the caller's row objects are never modified by trimming or
                // upper-casing.
                var row = Copy(original); row.SourceInvoiceId = Required(row.SourceInvoiceId, 100, "رقم الفاتورة المصدر");
                row.PartyName = Required(row.PartyName, 200, "اسم العميل أو المورد"); row.MedicineName = Required(row.MedicineName, 200, "اسم الصنف");
                // A three-character limit plus upper-casing, then a letters-only check, so " usd "
                // becomes "USD" while "US1" or "US" fail.
                row.CurrencyCode = Required(row.CurrencyCode, 3, "رمز العملة").ToUpperInvariant();
                if (row.CurrencyCode.Length != 3 || row.CurrencyCode.Any(c => c < 'A' || c > 'Z')) throw new InvalidOperationException("رمز العملة يجب أن يتكون من ثلاثة أحرف إنجليزية.");
                row.Barcode = (row.Barcode ?? string.Empty).Trim(); if (row.Barcode.Length > 100) throw new InvalidOperationException("باركود الصنف أطول من الحد المسموح.");
                row.PartyReference = Optional(row.PartyReference, 50, "معرّف العميل أو المورد"); row.PartyPhone = Optional(row.PartyPhone, 50, "هاتف العميل أو المورد");
                row.PriceTaxMode = Optional(row.PriceTaxMode, 12, "نوع احتساب الضريبة"); row.Notes = Optional(row.Notes, 1000, "ملاحظات الفاتورة");
                row.PaymentMethod = Optional(row.PaymentMethod, 20, "طريقة السداد");
                if (row.PaymentMethod.Length > 0 && row.PaymentMethod != "Cash" && row.PaymentMethod != "Payable")
                    throw new InvalidOperationException("طريقة السداد يجب أن تكون Cash للبيع النقدي أو Payable للشراء الآجل.");
                row.BatchNumber = Optional(row.BatchNumber, 100, "رقم التشغيلة"); row.Gtin = Optional(row.Gtin, 20, "GTIN"); row.SerialNumber = Optional(row.SerialNumber, 100, "الرقم التسلسلي");
                // Comparisons with a null decimal? are false, so a missing discount or tax rate
                // passes here; only present values must fall in [0, 100) and [0, 100].
                if (row.InvoiceDiscountPercent < 0m || row.InvoiceDiscountPercent >= 100m) throw new InvalidOperationException("خصم الفاتورة يجب أن يكون من صفر إلى أقل من 100%.");
                if (row.TaxRatePercent < 0m || row.TaxRatePercent > 100m) throw new InvalidOperationException("نسبة الضريبة يجب أن تكون من صفر إلى 100%.");
                if (row.PriceTaxMode.Length > 0 && row.PriceTaxMode != "Inclusive" && row.PriceTaxMode != "Exclusive") throw new InvalidOperationException("نوع احتساب الضريبة يجب أن يكون Inclusive أو Exclusive.");
                // Dates come both or neither, and expiry must fall on a later calendar day than
                // production; a same-day pair fails.
                if (row.ProductionDate.HasValue != row.ExpiryDate.HasValue || (row.ProductionDate.HasValue && row.ExpiryDate.Value.Date <= row.ProductionDate.Value.Date)) throw new InvalidOperationException("أدخل تاريخي الإنتاج والانتهاء معًا، ويجب أن يكون الانتهاء بعد الإنتاج.");
                // A zero unit price is allowed here, though sales and purchase approval later
                // require a positive whole price.
                if (!Enum.IsDefined(typeof(ImportedInvoiceKind), row.Kind) || row.LineNumber <= 0 || row.InvoiceDate < new DateTime(1753, 1, 1) || row.Quantity <= 0 || row.UnitPrice < 0) throw new InvalidOperationException("نوع أو تاريخ أو كمية أو سعر سطر الفاتورة غير صالح.");
                rows.Add(row);
            }
            if (rows.Count == 0) throw new InvalidOperationException("ملف الفواتير لا يحتوي أسطر بيانات.");
            var result = new List<InvoiceImportCandidate>();
            // Grouping by kind first means a sale and a purchase with the same invoice ID become
            // separate candidates. Within a kind, "INV-1" and "inv-1" merge into one invoice.
            foreach (var byKind in rows.GroupBy(row => row.Kind))
            foreach (var group in byKind.GroupBy(row => row.SourceInvoiceId, StringComparer.OrdinalIgnoreCase))
            {
                // The first row in input order is the reference for header comparison and error
                // text. The candidate itself takes its header from the lowest line number after
                // sorting.
                var first = group.First(); var lines = new HashSet<int>();
                foreach (var r in group)
                {
                    if (!lines.Add(r.LineNumber)) throw new InvalidOperationException("رقم سطر مكرر في الفاتورة: " + first.SourceInvoiceId);
                    // Header fields are compared exactly, after trimming and upper-casing
                    // currency, so differing case in party name or notes between lines of one
                    // invoice is rejected.
                    if (r.InvoiceDate != first.InvoiceDate || r.PartyName != first.PartyName || r.CurrencyCode != first.CurrencyCode || r.PartyReference != first.PartyReference || r.PartyPhone != first.PartyPhone || r.InvoiceDiscountPercent != first.InvoiceDiscountPercent || r.TaxRatePercent != first.TaxRatePercent || r.PriceTaxMode != first.PriceTaxMode || r.Notes != first.Notes || r.PaymentMethod != first.PaymentMethod) throw new InvalidOperationException("بيانات رأس الفاتورة غير متطابقة بين أسطرها: " + first.SourceInvoiceId);
                }
                result.Add(new InvoiceImportCandidate(mode, system, group.OrderBy(row => row.LineNumber).ToArray()));
            }
            return result.AsReadOnly();
        }
        /// <summary>
        /// Field-by-field copy. Every member is a string, a value type or a nullable value, so the
        /// new row shares no mutable state with the original.
        /// </summary>
        internal static InvoiceImportRow Copy(InvoiceImportRow row) { return new InvoiceImportRow { SourceInvoiceId = row.SourceInvoiceId, LineNumber = row.LineNumber, Kind = row.Kind, InvoiceDate = row.InvoiceDate, PartyName = row.PartyName, CurrencyCode = row.CurrencyCode, MedicineName = row.MedicineName, Barcode = row.Barcode, Quantity = row.Quantity, UnitPrice = row.UnitPrice, PartyReference = row.PartyReference, PartyPhone = row.PartyPhone, InvoiceDiscountPercent = row.InvoiceDiscountPercent, TaxRatePercent = row.TaxRatePercent, PriceTaxMode = row.PriceTaxMode, Notes = row.Notes, PaymentMethod = row.PaymentMethod, ProductionDate = row.ProductionDate, ExpiryDate = row.ExpiryDate, BatchNumber = row.BatchNumber, Gtin = row.Gtin, SerialNumber = row.SerialNumber }; }
        /// <summary>
        /// Blank or null becomes the empty string rather than null, which later checks rely on when
        /// they read Length.
        /// </summary>
        private static string Optional(string value, int length, string field) { var result = (value ?? string.Empty).Trim(); if (result.Length > length) throw new InvalidOperationException(field + " يتجاوز الطول المسموح."); return result; }
        private static string Required(string value, int length, string field) { var result = (value ?? string.Empty).Trim(); if (result.Length == 0 || result.Length > length) throw new InvalidOperationException(field + " مطلوب أو يتجاوز الطول المسموح."); return result; }
    }
}
