/*
 * Builds an unsigned local e-invoice artifact. Create first checks that the counter and previous
 * hash continue the chain, then validates the request and its totals, then hashes a pipe-joined
 * canonical text, encodes the QR payload and renders an XML document. Per-line amounts come from
 * GetLineSnapshots, which either checks caller-supplied credit-note snapshots or derives them from
 * the request lines through InvoiceTotalsCalculator. It is called from validation, hashing and XML
 * building, so all three see the same figures. No state is kept between calls: the returned
 * Counter and DocumentHash are what a following call's chain check compares against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
namespace telvitia
{
    internal sealed class LocalZatcaSandboxProvider : IEInvoiceProvider
    {
        public EInvoiceArtifact Create(
            EInvoiceRequest request,
            long previousCounter,
            string previousHash,
            long nextCounter,
            string declaredPreviousHash)
        {
            // The chain check runs before anything reads the request, so a broken chain is
            // reported even when the request is incomplete.
            EInvoiceChainValidator.ValidateNext(previousCounter, previousHash, nextCounter, declaredPreviousHash);
            // This must precede the hash and QR steps, which read request.Totals without null
            // checks of their own.
            ValidateRequest(request, nextCounter);
            // An empty InvoiceId gets a fresh random GUID, so two calls with the same empty-id
            // request produce different UUIDs and different document hashes.
            var uuid = request.InvoiceId == Guid.Empty ? Guid.NewGuid().ToString("D") : request.InvoiceId.ToString("D");
            // The hashed text includes declaredPreviousHash, which ties this document to the one
            // before it.
            var documentHash = Sha256Base64(BuildCanonicalPayload(request, uuid, nextCounter, declaredPreviousHash));
            // The QR payload carries the net total and the tax total; the encoder throws if any
            // field exceeds 255 UTF-8 bytes.
            var qrValue = ZatcaTlvQrEncoder.Encode(
                request.SellerName, request.SellerVatNumber, request.IssueDateUtc,
                request.Totals.NetTotal, request.Totals.TaxTotal);
            var lines = GetLineSnapshots(request);
            // The element order here does not affect DocumentHash, which comes only from
            // BuildCanonicalPayload. InvoiceDiscountAmount is the total discount minus the sum of
            // line discounts, that is, the invoice-level share. Each line's
            // AllocatedInvoiceDiscount is its snapshot discount minus its own LineDiscount, which
            // is zero for credit-note snapshots because validation requires the two to be equal.
            // Line i pairs snapshot i with request.Lines[i], so both lists must have the same
            // length and order.
            var xml = new XDocument(new XElement("CommercialInvoice",
                new XAttribute("profile", "LOCAL-SANDBOX-NOT-SIGNED"),
                new XElement("UUID", uuid), new XElement("InvoiceNumber", request.InvoiceNumber),
                new XElement("Kind", request.Kind.ToString()),
                new XElement("IssueDateUtc", request.IssueDateUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)),
                new XElement("Currency", request.CurrencyCode),
                new XElement("Seller", new XElement("Name", request.SellerName), new XElement("VatNumber", request.SellerVatNumber)),
                new XElement("Buyer", new XElement("Name", request.BuyerName), new XElement("VatNumber", request.BuyerVatNumber)),
                new XElement("OriginalInvoiceId", request.OriginalInvoiceId?.ToString("D") ?? string.Empty),
                new XElement("AdjustmentReason", request.AdjustmentReason ?? string.Empty),
                new XElement("PreviousHash", declaredPreviousHash ?? string.Empty),
                new XElement("DocumentHash", documentHash),
                new XElement("Totals",
                    new XElement("Gross", Money(request.Totals.GrossTotal)),
                    new XElement("Discount", Money(request.Totals.DiscountTotal)),
                    new XElement("InvoiceDiscountPercent", request.InvoiceDiscountPercent.ToString("0.####", CultureInfo.InvariantCulture)),
                    new XElement("InvoiceDiscountAmount", Money(request.Totals.DiscountTotal - request.Lines.Sum(x => x.LineDiscount))),
                    new XElement("Tax", Money(request.Totals.TaxTotal)),
                    new XElement("Net", Money(request.Totals.NetTotal))),
                new XElement("Lines", lines.Select((line, index) => new XElement("Line",
                    new XAttribute("number", index + 1),
                    new XElement("Medicine", line.MedicineName),
                    new XElement("Quantity", line.Quantity.ToString("0.###", CultureInfo.InvariantCulture)),
                    new XElement("UnitPrice", Money(line.UnitPrice)),
                    new XElement("LineDiscount", Money(request.Lines[index].LineDiscount)),
                    new XElement("AllocatedInvoiceDiscount", Money(line.DiscountAmount - request.Lines[index].LineDiscount)),
                    new XElement("TaxableAmount", Money(line.TaxableAmount)),
                    new XElement("TaxRate", line.TaxRatePercent.ToString("0.####", CultureInfo.InvariantCulture)),
                    new XElement("TaxAmount", Money(line.TaxAmount)),
                    new XElement("LineTotal", Money(line.LineTotal)))))));
            // The XDocument above is built without a declaration, so Xml is the unindented element
            // text alone. Every new artifact starts as Pending.
            return new EInvoiceArtifact
            {
                Uuid = uuid,
                Counter = nextCounter,
                PreviousHash = declaredPreviousHash ?? string.Empty,
                DocumentHash = documentHash,
                Xml = xml.Declaration == null ? xml.ToString(SaveOptions.DisableFormatting)
                    : xml.Declaration + xml.ToString(SaveOptions.DisableFormatting),
                QrTlvBase64 = qrValue,
                Status = EInvoiceTransmissionStatus.Pending
            };
        }

        /// <summary>
        /// Throws InvalidOperationException at the first rule that fails. The order matters: later
        /// checks read Totals and Lines, and the first check proves them non-null and Lines
        /// non-empty.
        /// </summary>
        private static void ValidateRequest(EInvoiceRequest request, long counter)
        {
            if (request == null || request.Totals == null || request.Lines == null || request.Lines.Count == 0)
                throw new InvalidOperationException("طلب الفاتورة الإلكترونية غير مكتمل.");
            // A counter of 1 passes here only if the chain check accepted a previous counter of 0.
            if (counter <= 0 || request.InvoiceNumber <= 0)
                throw new InvalidOperationException("عداد الفاتورة ورقمها يجب أن يكونا موجبين.");
            if (string.IsNullOrWhiteSpace(request.SellerName) || string.IsNullOrWhiteSpace(request.SellerVatNumber))
                throw new InvalidOperationException("اسم المورد ورقمه الضريبي مطلوبان قبل إنشاء QR.");
            // Buyer name and VAT number are required only for TaxB2B; other kinds may leave them
            // blank.
            if (request.Kind == EInvoiceDocumentKind.TaxB2B
                && (string.IsNullOrWhiteSpace(request.BuyerName) || string.IsNullOrWhiteSpace(request.BuyerVatNumber)))
                throw new InvalidOperationException("الفاتورة الضريبية B2B تحتاج بيانات المشتري ورقمه الضريبي.");
            // Credit and debit notes need both an original invoice id and a non-blank reason.
            if ((request.Kind == EInvoiceDocumentKind.CreditNote || request.Kind == EInvoiceDocumentKind.DebitNote)
                && (!request.OriginalInvoiceId.HasValue || string.IsNullOrWhiteSpace(request.AdjustmentReason)))
                throw new InvalidOperationException("الإشعار الدائن أو المدين يحتاج الفاتورة الأصلية وسبب التعديل.");
            // The length check comes first, then only SAR in any letter case is accepted, so "sar"
            // passes while "USD" fails at the second check.
            if (string.IsNullOrWhiteSpace(request.CurrencyCode) || request.CurrencyCode.Length != 3)
                throw new InvalidOperationException("رمز العملة ISO-4217 مطلوب.");
            if (!string.Equals(request.CurrencyCode, "SAR", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("مزود فاتورة السعودية المحلي لا يقبل إلا الريال السعودي (SAR).");
            // The totals are checked on their own before being compared with the lines.
            InvoiceTotalsContract.Validate(request.Totals);
            // Rebuilding the snapshots here also enforces the credit-note snapshot rules before
            // any hashing happens.
            var lineSnapshots = GetLineSnapshots(request);
            // Each sum is rounded once after adding, then compared with the stated total by exact
            // decimal equality. For example, lines taxed 7.50 and 2.25 give 9.75, which TaxTotal
            // must equal exactly.
            var grossSum = InvoiceTotalsCalculator.Round(lineSnapshots.Sum(x => x.GrossAmount));
            var discountSum = InvoiceTotalsCalculator.Round(lineSnapshots.Sum(x => x.DiscountAmount));
            var taxableSum = InvoiceTotalsCalculator.Round(lineSnapshots.Sum(x => x.TaxableAmount));
            var taxSum = InvoiceTotalsCalculator.Round(lineSnapshots.Sum(x => x.TaxAmount));
            var netSum = InvoiceTotalsCalculator.Round(lineSnapshots.Sum(x => x.LineTotal));
            if (grossSum != request.Totals.GrossTotal
                || discountSum != request.Totals.DiscountTotal
                || taxableSum != request.Totals.TaxableTotal
                || taxSum != request.Totals.TaxTotal
                || netSum != request.Totals.NetTotal)
                throw new InvalidOperationException("إجماليات طلب الفاتورة الإلكترونية لا تطابق بنودها.");
        }

        /// <summary>
        /// When ExactLines is present it wins over computation; otherwise the amounts are derived
        /// from Lines and InvoiceDiscountPercent.
        /// </summary>
        private static IReadOnlyList<EInvoiceLineSnapshot> GetLineSnapshots(EInvoiceRequest request)
        {
            if (request.ExactLines != null && request.ExactLines.Count > 0)
            {
                // Snapshots are accepted only for credit notes with no invoice-level discount and
                // one snapshot per source line, matched by position.
                if (request.Kind != EInvoiceDocumentKind.CreditNote
                    || request.InvoiceDiscountPercent != 0M
                    || request.ExactLines.Count != request.Lines.Count)
                    throw new InvalidOperationException("لقطة سطور الإشعار الدائن غير صالحة.");
                for (var i = 0; i < request.ExactLines.Count; i++)
                {
                    var line = request.ExactLines[i];
                    var source = request.Lines[i];
                    // Each snapshot must be non-negative and match its source line on name,
                    // quantity, price, tax rate, tax mode and discount. It must also balance:
                    // taxable equals total minus tax, and gross minus discount equals the line
                    // total for inclusive prices or the taxable amount for exclusive ones. For
                    // example, an exclusive line with gross 100.00, discount 10.00, taxable 90.00,
                    // tax 13.50 and total 103.50 passes both equations.
                    if (line == null || string.IsNullOrWhiteSpace(line.MedicineName) || line.Quantity <= 0M
                        || line.UnitPrice < 0M || line.GrossAmount < 0M || line.DiscountAmount < 0M
                        || line.TaxableAmount < 0M || line.TaxAmount < 0M || line.LineTotal < 0M
                        || line.DiscountAmount > line.GrossAmount || line.TaxAmount > line.LineTotal
                        || source == null || line.MedicineName != source.MedicineName
                        || line.Quantity != source.Quantity || line.UnitPrice != source.UnitPrice
                        || line.TaxRatePercent != source.TaxRatePercent
                        || line.PriceTaxMode != source.PriceTaxMode
                        || line.DiscountAmount != source.LineDiscount
                        || InvoiceTotalsCalculator.Round(line.LineTotal - line.TaxAmount) != line.TaxableAmount
                        || (line.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                            ? InvoiceTotalsCalculator.Round(line.GrossAmount - line.DiscountAmount) != line.LineTotal
                            : InvoiceTotalsCalculator.Round(line.GrossAmount - line.DiscountAmount) != line.TaxableAmount))
                        throw new InvalidOperationException("لقطة سطر الإشعار الدائن لا تتوازن.");
                }
                // The caller's list is returned as it is, not copied.
                return request.ExactLines;
            }
            // Both calculator results are read by line index below, one entry per request line.
            var lineTaxes = InvoiceTotalsCalculator.CalculateLineTaxAmounts(
                request.Lines, request.InvoiceDiscountPercent);
            var lineDiscounts = InvoiceTotalsCalculator.CalculateAllocatedInvoiceDiscounts(
                request.Lines, request.InvoiceDiscountPercent);
            // ToList materialises the snapshots so callers can index and enumerate them more than
            // once.
            return request.Lines.Select((line, index) =>
            {
                // Example inclusive line: quantity 2 at 57.50 gives gross 115.00. With a line
                // discount of 5.00 and no allocated share, afterDiscount is 110.00, which becomes
                // the line total; if the calculated tax is 14.35, the taxable amount is 95.65.
                var gross = InvoiceTotalsCalculator.Round(line.Quantity * line.UnitPrice);
                var discount = InvoiceTotalsCalculator.Round(line.LineDiscount + lineDiscounts[index]);
                var afterDiscount = InvoiceTotalsCalculator.Round(gross - discount);
                // For inclusive prices the tax is taken out of afterDiscount, and for exclusive
                // prices it is added on top. The two modes differ only in whether TaxableAmount or
                // LineTotal equals afterDiscount.
                return new EInvoiceLineSnapshot
                {
                    MedicineName = line.MedicineName, Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice, GrossAmount = gross, DiscountAmount = discount,
                    TaxableAmount = line.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                        ? InvoiceTotalsCalculator.Round(afterDiscount - lineTaxes[index]) : afterDiscount,
                    TaxRatePercent = line.TaxRatePercent, TaxAmount = lineTaxes[index],
                    LineTotal = line.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                        ? afterDiscount : InvoiceTotalsCalculator.Round(afterDiscount + lineTaxes[index]),
                    PriceTaxMode = line.PriceTaxMode
                };
            }).ToList();
        }

        /// <summary>
        /// Joins the header fields, the totals, the previous hash and then each line's snapshot
        /// fields with '|' in a fixed order. Changing the order, a separator or any format string
        /// changes the hash produced for the same invoice. Invariant-culture formats keep the text
        /// independent of the machine's culture, and enums are written by name. ToUniversalTime
        /// treats an IssueDateUtc of Unspecified kind as local time.
        /// </summary>
        private static string BuildCanonicalPayload(EInvoiceRequest request, string uuid, long counter, string previousHash)
        {
            var builder = new StringBuilder();
            builder.Append(uuid).Append('|').Append(request.InvoiceNumber).Append('|')
                .Append(counter).Append('|').Append(request.Kind).Append('|')
                .Append(request.IssueDateUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)).Append('|')
                .Append(request.CurrencyCode).Append('|').Append(request.SellerName).Append('|')
                .Append(request.SellerVatNumber).Append('|').Append(request.BuyerName).Append('|')
                .Append(request.BuyerVatNumber).Append('|')
                .Append(request.OriginalInvoiceId?.ToString("D") ?? string.Empty).Append('|')
                .Append(request.AdjustmentReason ?? string.Empty).Append('|')
                .Append(Money(request.Totals.GrossTotal)).Append('|').Append(Money(request.Totals.DiscountTotal)).Append('|')
                .Append(request.InvoiceDiscountPercent.ToString("0.####", CultureInfo.InvariantCulture)).Append('|')
                .Append(Money(request.Totals.TaxTotal)).Append('|')
                .Append(Money(request.Totals.NetTotal)).Append('|')
                .Append(previousHash ?? string.Empty);
            // Lines are appended after the previous hash in snapshot order, ten fields each, every
            // field preceded by a separator.
            foreach (var line in GetLineSnapshots(request))
                builder.Append('|').Append(line.MedicineName).Append('|')
                    .Append(line.Quantity.ToString("0.###", CultureInfo.InvariantCulture)).Append('|')
                    .Append(Money(line.UnitPrice)).Append('|')
                    .Append(line.PriceTaxMode).Append('|')
                    .Append(Money(line.GrossAmount)).Append('|')
                    .Append(Money(line.DiscountAmount)).Append('|')
                    .Append(Money(line.TaxableAmount)).Append('|')
                    .Append(line.TaxRatePercent.ToString("0.####", CultureInfo.InvariantCulture)).Append('|')
                    .Append(Money(line.TaxAmount)).Append('|')
                    .Append(Money(line.LineTotal));
            return builder.ToString();
        }

        /// <summary>
        /// Always writes two decimals with a dot separator, so 12.5 becomes 12.50.
        /// </summary>
        private static string Money(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text; the 32-byte SHA-256 digest becomes a 44-character
        /// Base64 string.
        /// </summary>
        private static string Sha256Base64(string value)
        {
            using (var sha256 = SHA256.Create())
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
    }
}
