/*
 * Turns an invoice import spreadsheet into validated import candidates, and builds the blank
 * template that users fill in. The sheet may have 10 base columns, 21 columns (base plus extras)
 * or 22 columns (with a payment column as well). Headers must match the Arabic set or the English
 * set in full. Parse checks the headers once, then reads each row by column index into an
 * InvoiceImportRow. The first bad row stops the import with its Excel row number, and the rows
 * read so far go to InvoiceImportValidation only when every row parses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static class InvoiceImportWorkbook
    {
        /// <summary>
        /// The Arabic and English arrays run in parallel with the same length and order, so a
        /// column index means the same field in either language.
        /// </summary>
        private static readonly string[] Arabic =
        {
            "نوع الفاتورة","رقم الفاتورة المصدر","رقم السطر","تاريخ الفاتورة","العميل أو المورد","العملة","اسم الدواء",
            "الباركود","الكمية","سعر الوحدة"
        };
        private static readonly string[] English =
        {
            "Invoice kind","Source invoice ID","Line number","Invoice date","Customer or supplier","Currency",
            "Medicine name","Barcode","Quantity","Unit price"
        };
        private static readonly string[] ArabicExtra =
        {
            "معرف العميل أو المورد","هاتف العميل أو المورد","خصم الفاتورة %","الضريبة %","نمط السعر الضريبي",
            "ملاحظات الفاتورة","تاريخ الإنتاج","تاريخ الانتهاء","رقم التشغيلة","GTIN","الرقم التسلسلي"
        };
        private static readonly string[] EnglishExtra =
        {
            "Customer or supplier ID","Customer or supplier phone","Invoice discount %","Tax rate %","Tax price mode",
            "Invoice notes","Production date","Expiry date","Batch number","GTIN","Serial number"
        };

        private const string ArabicPayment = "طريقة السداد";
        private const string EnglishPayment = "Payment method";

        /// <summary>
        /// Produces all 22 string columns in the order Parse reads them: base, then extras, then
        /// payment.
        /// </summary>
        internal static DataTable CreateTemplate(bool english)
        {
            var table = new DataTable(english ? "Invoice import" : "استيراد الفواتير");
            foreach (var heading in english ? English : Arabic) table.Columns.Add(heading, typeof(string));
            foreach (var heading in english ? EnglishExtra : ArabicExtra) table.Columns.Add(heading, typeof(string));
            table.Columns.Add(english ? EnglishPayment : ArabicPayment, typeof(string));
            // These indices leave out 2, 8, 9, 12 and 13, the line-number, quantity, unit-price,
            // discount and tax columns.
            table.ExtendedProperties["ExcelTextColumns"] = new[] { 0, 1, 3, 4, 5, 6, 7, 10, 11, 14, 15, 16, 17, 18, 19, 20, 21 };
            return table;
        }

        /// <summary>
        /// Loads the first table through ExcelWorkbookReader and hands it to Parse, so file and
        /// in-memory input follow the same rules.
        /// </summary>
        internal static IReadOnlyList<InvoiceImportCandidate> Read(
            string path, InvoiceImportMode mode, string sourceSystem)
            => Parse(ExcelWorkbookReader.Read(path), mode, sourceSystem);

        internal static IReadOnlyList<InvoiceImportCandidate> Parse(
            DataTable table, InvoiceImportMode mode, string sourceSystem)
        {
            if (table == null) throw new ArgumentNullException("table");
            // Despite its name, extended is true only for the 10-column base layout, and every
            // extra field is then left null.
            var extended = table.Columns.Count == Arabic.Length;
            var paymentExtended = table.Columns.Count == Arabic.Length + ArabicExtra.Length + 1;
            if (!extended && table.Columns.Count != Arabic.Length + ArabicExtra.Length && !paymentExtended)
                throw new InvalidOperationException("قالب الفواتير يجب أن يحتوي 10 أو 21 أو 22 عمودًا معتمدًا.");
            // Short-circuiting keeps the offset header reads off a 10-column table, whose extras
            // would otherwise be indexed past its last column.
            bool arabic = HeaderMatches(table, Arabic)
                && (extended || HeaderMatches(table, ArabicExtra, Arabic.Length))
                && (!paymentExtended || table.Columns[Arabic.Length + ArabicExtra.Length].ColumnName.Trim() == ArabicPayment);
            // The English fallback needs every header group in English, so a sheet that mixes
            // Arabic and English headings is rejected.
            if (!arabic && (!HeaderMatches(table, English)
                || (!extended && !HeaderMatches(table, EnglishExtra, English.Length))
                || (paymentExtended && table.Columns[Arabic.Length + ArabicExtra.Length].ColumnName.Trim() != EnglishPayment)))
                throw new InvalidOperationException("عناوين قالب الفواتير غير مطابقة؛ نزّل قالب الاستيراد المعتمد.");

            var rows = new List<InvoiceImportRow>();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                var row = table.Rows[i];
                // Rows[0] is reported as row 2, one past the header row.
                int line = i + 2;
                try
                {
                    string kindText = Text(row, 0);
                    ImportedInvoiceKind kind;
                    // Arabic kind words must match exactly, while Sale and Purchase match in any
                    // letter case.
                    if (kindText == "بيع" || kindText.Equals("Sale", StringComparison.OrdinalIgnoreCase))
                        kind = ImportedInvoiceKind.Sale;
                    else if (kindText == "شراء" || kindText.Equals("Purchase", StringComparison.OrdinalIgnoreCase))
                        kind = ImportedInvoiceKind.Purchase;
                    else throw new InvalidOperationException("نوع الفاتورة يجب أن يكون بيع/شراء أو Sale/Purchase.");

                    // With NumberStyles.None only plain digits parse, so a sign, a separator or a
                    // value above int.MaxValue rejects the row.
                    if (!int.TryParse(Text(row, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int lineNumber))
                        throw new InvalidOperationException("رقم السطر عدد صحيح موجب.");
                    if (!DateTime.TryParseExact(Text(row, 3), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime invoiceDate))
                        throw new InvalidOperationException("تاريخ الفاتورة يجب أن يكون yyyy-MM-dd.");

                    // Quantity and price are parsed before the row object is built, so a bad
                    // number adds nothing to rows.
                    decimal quantity = Decimal(row, 8, "الكمية");
                    decimal unitPrice = Decimal(row, 9, "سعر الوحدة");
                    // Optional fields come back null when blank, but text fields such as Notes
                    // come back as an empty string, because Text never returns null.
                    rows.Add(new InvoiceImportRow
                    {
                        Kind = kind,
                        SourceInvoiceId = Text(row, 1),
                        LineNumber = lineNumber,
                        InvoiceDate = invoiceDate,
                        PartyName = Text(row, 4),
                        PartyReference = extended ? null : Text(row, 10),
                        PartyPhone = extended ? null : Text(row, 11),
                        CurrencyCode = Text(row, 5),
                        MedicineName = Text(row, 6),
                        Barcode = Text(row, 7),
                        Quantity = quantity,
                        UnitPrice = unitPrice,
                        InvoiceDiscountPercent = extended ? null : OptionalDecimal(row, 12, "خصم الفاتورة"),
                        TaxRatePercent = extended ? null : OptionalDecimal(row, 13, "الضريبة"),
                        PriceTaxMode = extended ? null : TaxMode(Text(row, 14)),
                        Notes = extended ? null : Text(row, 15),
                        ProductionDate = extended ? null : OptionalDate(row, 16, "تاريخ الإنتاج"),
                        ExpiryDate = extended ? null : OptionalDate(row, 17, "تاريخ الانتهاء"),
                        BatchNumber = extended ? null : Text(row, 18),
                        Gtin = extended ? null : Text(row, 19),
                        SerialNumber = extended ? null : Text(row, 20),
                        PaymentMethod = paymentExtended ? Payment(Text(row, 21)) : null
                    });
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException is wrapped, and the inner exception is kept
                    // for its stack.
                    throw new InvalidOperationException("صف Excel " + line + ": " + ex.Message, ex);
                }
            }
            // The mode and source system go straight through to validation, and this method does
            // not check them.
            return InvoiceImportValidation.Validate(mode, sourceSystem, rows);
        }

        /// <summary>
        /// Compares trimmed column names ordinally against the headings, starting at offset, so a
        /// stray space passes but a case or spelling change fails.
        /// </summary>
        private static bool HeaderMatches(DataTable table, string[] headings, int offset = 0)
        {
            for (int i = 0; i < headings.Length; i++)
                if (!string.Equals(table.Columns[i + offset].ColumnName.Trim(), headings[i], StringComparison.Ordinal))
                    return false;
            return true;
        }
        /// <summary>
        /// Convert.ToString turns DBNull and null into an empty string, so every caller can test
        /// Length without a null check. Numbers are formatted with the invariant culture.
        /// </summary>
        private static string Text(DataRow row, int column)
            => Convert.ToString(row[column], CultureInfo.InvariantCulture).Trim();
        private static decimal Decimal(DataRow row, int column, string field)
        {
            // Only a leading sign and a decimal point are allowed, so "12.50" and "-3" parse but
            // "1,000" and "1e3" throw.
            if (!decimal.TryParse(Text(row, column), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal value))
                throw new InvalidOperationException(field + " يجب أن يكون رقمًا عشريًا بالفاصلة النقطة مثل 12.50.");
            return value;
        }
        private static decimal? OptionalDecimal(DataRow row, int column, string field)
        {
            // Once trimmed, a blank cell gives null, and anything else must pass Decimal's rules.
            return Text(row, column).Length == 0 ? (decimal?)null : Decimal(row, column, field);
        }
        private static DateTime? OptionalDate(DataRow row, int column, string field)
        {
            string text = Text(row, column);
            if (text.Length == 0) return null;
            // Only the exact yyyy-MM-dd form is accepted, so a one-digit month or day is rejected.
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime value))
                throw new InvalidOperationException(field + " يجب أن يكون yyyy-MM-dd.");
            return value;
        }
        /// <summary>
        /// Maps the two Arabic tax-mode words to Inclusive and Exclusive, and passes any other text
        /// through unchanged, including English values and empty.
        /// </summary>
        private static string TaxMode(string value)
            => value == "شامل" ? "Inclusive" : (value == "غير شامل" ? "Exclusive" : value);
        /// <summary>
        /// Maps the two Arabic payment words to Cash and Payable, and passes any other text through
        /// unchanged.
        /// </summary>
        private static string Payment(string value)
            => value == "نقدي" ? "Cash" : (value == "آجل" ? "Payable" : value);
    }
}
