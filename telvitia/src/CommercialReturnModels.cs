/*
 * Prepares return credit-note data for printing and supplies the choice lists, quantity parsing
 * and refund texts used on the return screen. CommercialReturnPrintData turns one header and its
 * lines into a DataTable with one row per line, repeating the header fields on each row. A
 * left-to-right variant renames that table's columns and refund-method values through
 * UiLanguageCatalog, and BuildItemTable copies selected columns of it into a narrower item table.
 * CommercialReturnPresentation supplies the refund-method labels the print code shows.
 * CommercialReturnSubmissionGate is a lock-free single-entry flag, and each successful TryEnter
 * must be paired with one Exit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace telvitia
{
    internal sealed class CommercialReturnSubmissionGate
    {
        /// <summary>
        /// 0 means free and 1 means entered; only Interlocked and Volatile calls touch it.
        /// </summary>
        private int isEntered;

        internal bool TryEnter()
        {
            // Only the caller whose atomic swap from 0 to 1 succeeds gets true. Later calls get
            // false until Exit runs, including a repeat call from the same thread, so the gate is
            // not reentrant.
            return Interlocked.CompareExchange(ref isEntered, 1, 0) == 0;
        }

        internal void Exit()
        {
            // Exit clears the flag whoever calls it and does not check that the caller entered, so
            // it belongs only after a TryEnter that returned true.
            Volatile.Write(ref isEntered, 0);
        }
    }

    /// <summary>
    /// Printing requires both invoice numbers to be positive, and BuildTable rejects a header that
    /// fails this.
    /// </summary>
    internal sealed class CommercialReturnPrintHeader
    {
        public long ReturnInvoiceNumber { get; set; }
        public long OriginalInvoiceNumber { get; set; }
        public DateTime IssuedAtUtc { get; set; }
        public string RefundMethod { get; set; }
        public string ReturnReason { get; set; }
        public string IssuedBy { get; set; }
        public string CurrencyCode { get; set; }
    }

    internal sealed class CommercialReturnPrintLine
    {
        public string MedicineName { get; set; }
        public decimal Quantity { get; set; }
        public string Unit { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal GrossTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal NetTotal { get; set; }
        /// <summary>
        /// Number of base units that UnitPrice covers. BuildItemTable rejects values of zero or
        /// less, so the default of 1 means the price is per single unit.
        /// </summary>
        public int PriceBaseQuantity { get; set; } = 1;
    }

    internal static class CommercialReturnPrintData
    {
        /// <summary>
        /// Column order is a positional contract: BuildItemTable reads columns by index (3 = item,
        /// 14 = unit, 15 = price, 16 = price basis), so adding or reordering columns here changes
        /// its output.
        /// </summary>
        internal static DataTable BuildTable(CommercialReturnPrintHeader header, IEnumerable<CommercialReturnPrintLine> lines)
        {
            if (header == null) throw new ArgumentNullException(nameof(header));
            if (header.ReturnInvoiceNumber <= 0 || header.OriginalInvoiceNumber <= 0) throw new InvalidOperationException("رقم الإشعار والفاتورة الأصلية مطلوبان للطباعة.");
            var table = new DataTable("CommercialReturnCreditNote");
            table.Columns.Add("رقم الإشعار", typeof(long));
            table.Columns.Add("رقم الفاتورة الأصلية", typeof(long));
            table.Columns.Add("تاريخ الاعتماد UTC", typeof(DateTime));
            table.Columns.Add("الصنف", typeof(string));
            table.Columns.Add("الكمية", typeof(decimal));
            table.Columns.Add("الإجمالي", typeof(decimal));
            table.Columns.Add("الخصم", typeof(decimal));
            table.Columns.Add("نسبة الضريبة", typeof(decimal));
            table.Columns.Add("الضريبة", typeof(decimal));
            table.Columns.Add("الصافي", typeof(decimal));
            table.Columns.Add("طريقة الاسترداد", typeof(string));
            table.Columns.Add("سبب المرتجع", typeof(string));
            table.Columns.Add("المنفذ", typeof(string));
            table.Columns.Add("العملة", typeof(string));
            table.Columns.Add("الوحدة", typeof(string));
            table.Columns.Add("السعر", typeof(decimal));
            table.Columns.Add("أساس السعر (وحدات أساسية)", typeof(int));
            // A null sequence counts as empty and then fails the row-count check below instead of
            // throwing on enumeration.
            foreach (var line in lines ?? Array.Empty<CommercialReturnPrintLine>())
            {
                // Zero-quantity lines, which ParseQuantity accepts to exclude a batch, must be
                // removed before printing; otherwise the whole table build fails.
                if (line == null || line.Quantity <= 0m) throw new InvalidOperationException("سطر إشعار المرتجع غير صالح للطباعة.");
                // Values are positional and match the column order above. A blank unit prints as a
                // dash, and the refund method shows its label when the code is known and the raw
                // code otherwise.
                table.Rows.Add(header.ReturnInvoiceNumber, header.OriginalInvoiceNumber, header.IssuedAtUtc, line.MedicineName ?? string.Empty, line.Quantity, line.GrossTotal, line.DiscountTotal, line.TaxRate, line.TaxTotal, line.NetTotal, CommercialReturnPresentation.RefundMethodDisplay(header.RefundMethod), header.ReturnReason ?? string.Empty, header.IssuedBy ?? string.Empty, header.CurrencyCode ?? string.Empty, string.IsNullOrWhiteSpace(line.Unit) ? "—" : line.Unit, line.UnitPrice, line.PriceBaseQuantity);
            }
            if (table.Rows.Count == 0) throw new InvalidOperationException("لا توجد سطور معتمدة لإشعار المرتجع.");
            return table;
        }

        internal static DataTable BuildItemTable(
            CommercialReturnPrintHeader header,
            IEnumerable<CommercialReturnPrintLine> lines,
            bool leftToRight)
        {
            // Goes through the three-argument overload, so column names are already translated
            // when leftToRight is true. The source table is disposed once its rows are copied.
            using (var source = BuildTable(header, lines, leftToRight))
            {
                var table = new DataTable("CommercialReturnItems");
                // Output column order is item, price, unit, quantity, gross, discount, tax rate,
                // tax and net; the price basis (index 16) is folded into the price text.
                int[] indices = { 3, 15, 14, 4, 5, 6, 7, 8, 9 };
                foreach (var index in indices)
                    table.Columns.Add(
                        source.Columns[index].ColumnName,
                        index == 15 ? typeof(string) : source.Columns[index].DataType);

                foreach (DataRow source_row in source.Rows)
                {
                    var values = indices.Select(index => source_row[index]).ToArray();
                    var basis = Convert.ToInt32(source_row[16]);
                    if (basis <= 0) throw new InvalidOperationException("أساس سعر المرتجع غير صالح للطباعة.");
                    // "0.##" keeps at most two decimals and drops trailing zeros. For example,
                    // price 12.5 with basis 10 gives "12.5 / 10" left-to-right or "12.5 لكل 10"
                    // otherwise, and basis 1 gives just "12.5".
                    values[1] = Convert.ToDecimal(source_row[15]).ToString("0.##", CultureInfo.InvariantCulture) +
                        (basis > 1 ? (leftToRight ? " / " : " لكل ") + basis
                            .ToString(CultureInfo.InvariantCulture) : string.Empty);
                    table.Rows.Add(values);
                }
                return table;
            }
        }

        /// <summary>
        /// Returns the header block shown above the credit-note table: issue date (UTC),
        /// refund method, issuer and return reason, one per line.
        /// </summary>
        internal static string BuildDocumentDetails(CommercialReturnPrintHeader header, bool leftToRight)
        {
            if (header == null) throw new ArgumentNullException(nameof(header));
            // In left-to-right mode the Arabic format string is itself the catalog key, so its
            // translation must keep placeholders {0} to {3}.
            var format = leftToRight
                ? UiLanguageCatalog.Translate("تاريخ الاعتماد UTC: {0}\nطريقة الاسترداد: {1} | المنفذ: {2}\nسبب المرتجع: {3}")
                : "تاريخ الاعتماد UTC: {0}\nطريقة الاسترداد: {1} | المنفذ: {2}\nسبب المرتجع: {3}";
            var method = CommercialReturnPresentation.RefundMethodDisplay(header.RefundMethod);
            // The method label is passed as a format argument, so it needs its own translation.
            if (leftToRight) method = UiLanguageCatalog.Translate(method);
            return string.Format(
                format,
                header.IssuedAtUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                method,
                header.IssuedBy ?? string.Empty,
                header.ReturnReason ?? string.Empty);
        }

        internal static DataTable BuildTable(CommercialReturnPrintHeader header, IEnumerable<CommercialReturnPrintLine> lines, bool leftToRight)
        {
            var source = BuildTable(header, lines);
            // Right-to-left output is the base table with its Arabic names unchanged.
            if (!leftToRight)
                return source;

            // The column reference is taken before renaming; looking it up by its Arabic name
            // after the loop would fail.
            var methodColumn = source.Columns["طريقة الاسترداد"];
            foreach (DataColumn column in source.Columns)
                column.ColumnName = column.ColumnName == "أساس السعر (وحدات أساسية)"
                    ? "Price basis (base units)"
                    : column.ColumnName == "السعر"
                        ? "Price"
                        : UiLanguageCatalog.Translate(column.ColumnName);
            foreach (DataRow row in source.Rows)
                row[methodColumn] = UiLanguageCatalog.Translate(Convert.ToString(row[methodColumn]));
            return source;
        }

        internal static string BuildSubtitle(CommercialReturnPrintHeader header, bool leftToRight)
        {
            // Right-to-left delegates to the plain overload. Left-to-right uses a translated
            // format with the same three placeholders.
            if (!leftToRight) return BuildSubtitle(header);
            if (header == null) throw new ArgumentNullException(nameof(header));
            return string.Format(UiLanguageCatalog.Translate("إشعار دائن رقم {0} | فاتورة أصلية رقم {1} | {2}"), header.ReturnInvoiceNumber, header.OriginalInvoiceNumber, header.CurrencyCode ?? string.Empty);
        }
        internal static string BuildSubtitle(CommercialReturnPrintHeader header)
        {
            if (header == null) throw new ArgumentNullException(nameof(header));
            return $"إشعار دائن رقم {header.ReturnInvoiceNumber} | فاتورة أصلية رقم {header.OriginalInvoiceNumber} | {header.CurrencyCode ?? string.Empty}";
        }
    }

    internal sealed class CommercialReturnChoice
    {
        internal CommercialReturnChoice(string code, string label) { Code = code; Label = label; }
        public string Code { get; }
        public string Label { get; }
        /// <summary>
        /// List controls bound to these choices display the label, while callers keep Code for
        /// storage and comparison.
        /// </summary>
        public override string ToString() { return Label; }
    }

    internal static class CommercialReturnPresentation
    {
        private static readonly CommercialReturnChoice[] refundMethods =
        {
            new CommercialReturnChoice("OriginalMethod","نقداً (المسار الأصلي الحالي)"),
            new CommercialReturnChoice("Cash","نقداً"),
            new CommercialReturnChoice("Card","بطاقة"),
            new CommercialReturnChoice("Credit","رصيد العميل")
        };

        private static readonly CommercialReturnChoice[] dispositions =
        {
            new CommercialReturnChoice("Restock","إعادة إلى المخزون"),
            new CommercialReturnChoice("Quarantine","حجر"),
            new CommercialReturnChoice("Damaged","تالف")
        };

        internal static IReadOnlyList<CommercialReturnChoice> RefundMethods => refundMethods;
        internal static IReadOnlyList<CommercialReturnChoice> Dispositions => dispositions;

        internal static decimal ParseQuantity(string value, decimal available)
        {
            // Parses with the current culture and rejects negatives and fractions. For example,
            // "2.5" fails, "2.0" passes because it equals its truncation, and "0" passes to mean
            // the batch is excluded.
            if (!decimal.TryParse(value, out var quantity) || quantity < 0m || quantity != decimal.Truncate(quantity))
                throw new InvalidOperationException("كمية المرتجع يجب أن تكون عدداً صحيحاً غير سالب. أدخل صفراً لاستبعاد الدفعة.");
            // Checked after parsing, so with 2 available an input of "3" fails here.
            if (quantity > available)
                throw new InvalidOperationException("كمية المرتجع تتجاوز المتاح للدفعة.");
            return quantity;
        }
        internal static string RefundMethodDisplay(string code) { return Display(refundMethods, code); }
        internal static string DispositionDisplay(string code) { return Display(dispositions, code); }
        /// <summary>
        /// Matching is ordinal and case-sensitive. An unknown non-blank code is returned unchanged,
        /// and a null or blank code gives an empty string.
        /// </summary>
        private static string Display(IEnumerable<CommercialReturnChoice> choices, string code)
        {
            foreach (var choice in choices)
                if (string.Equals(choice.Code, code, StringComparison.Ordinal)) return choice.Label;
            return string.IsNullOrWhiteSpace(code) ? string.Empty : code;
        }

        /// <summary>
        /// Human-readable (Arabic) description of how the refund will be split according to the
        /// original invoice's payment origin, shown before the cashier confirms.
        /// </summary>
        internal static string RefundSplitHint(string refundMethod, AccountingService.CommercialReturnPaymentOrigin origin)
        {
            var method = (refundMethod ?? string.Empty).Trim();
            // Without payment-origin data the hint describes the split rule without any amounts.
            if (origin == null)
                return "الاسترداد مقسَّم حسب أصل الدفع: النقدي/البطاقة يُرد من تحصيل الفاتورة، وما تبقى يُعاد إلى رصيد العميل.";
            Func<decimal, string> fmt = value => value.ToString("N2");
            // The stated ceiling is net total minus prior returns, clamped at zero; for example,
            // 100 − 30 shows 70.00, and 30 − 50 shows 0.00.
            if (string.Equals(method, "Credit", StringComparison.Ordinal))
                return "الاسترداد كرصيد عميل: كامل المبلغ (" + fmt(origin.InvoiceNetTotal - origin.PriorReturnsNetTotal > 0m ? origin.InvoiceNetTotal - origin.PriorReturnsNetTotal : 0m) + " كحد أقصى) يُعاد إلى رصيد العميل مع قيد مطابق في حساب العملاء.";
            // Cash and card still refundable, clamped at zero; for example, 50 collected and 60
            // already refunded shows 0.00. Amounts use "N2" in the current culture.
            var cashAvailable = origin.CashCollected - origin.CashAlreadyRefunded;
            if (cashAvailable < 0m) cashAvailable = 0m;
            return "الاسترداد مقسَّم حسب أصل الدفع: النقدي/البطاقة يُرد من تحصيل الفاتورة (تبقّى " + fmt(cashAvailable) + " قابلًا للاسترداد نقدًا/بطاقة)، وما تبقى يُعاد إلى رصيد العميل (رصيد عميل مستخدم في الفاتورة: " + fmt(origin.CustomerCreditUsed) + ").";
        }

        /// <summary>
        /// Short summary of the computed split (cash/card part + customer-balance part).
        /// </summary>
        internal static string SplitSummaryText(decimal cashAmount, decimal balanceAmount)
        {
            // Returns empty when neither part is positive, and otherwise names only the parts that
            // are greater than zero.
            if (cashAmount <= 0m && balanceAmount <= 0m) return string.Empty;
            Func<decimal, string> fmt = value => value.ToString("N2");
            if (cashAmount <= 0m) return "الاسترداد: " + fmt(balanceAmount) + " إلى رصيد العميل.";
            if (balanceAmount <= 0m) return "الاسترداد: " + fmt(cashAmount) + " نقدًا/بطاقة.";
            return "الاسترداد: " + fmt(cashAmount) + " نقدًا/بطاقة + " + fmt(balanceAmount) + " إلى رصيد العميل.";
        }
    }
}
