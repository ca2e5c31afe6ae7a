/*
 * Builds and checks double-entry journal data. JournalEntryPreparation.Prepare turns raw lines
 * into a rounded, balanced list, and JournalAmountCalculator converts amounts at an exchange rate
 * and totals draft lines. VoucherPreparation.Prepare turns one receipt or payment into a two-line
 * entry through Prepare and wraps it in PreparedVoucher. Some checks throw JournalAmountException
 * and others throw plain InvalidOperationException; because the former derives from the latter,
 * catching InvalidOperationException covers both. Prepare rounds with the default Math.Round mode,
 * and the converters pass MidpointRounding.ToEven, so both round half to even.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PharmacyManagement.Domain
{
    /// <summary>
    /// An immutable line holder whose constructor stores its values as given without validation.
    /// Prepare and Sum apply their own, different checks to it.
    /// </summary>
    public sealed class JournalLineValues
    {
        public JournalLineValues(string accountCode, decimal debit, decimal credit, string description = null, int? costCenterId = null)
        {
            AccountCode = accountCode;
            Debit = debit;
            Credit = credit;
            Description = description;
            CostCenterId = costCenterId;
        }

        public string AccountCode { get; }
        public decimal Debit { get; }
        public decimal Credit { get; }
        public string Description { get; }
        public int? CostCenterId { get; }
    }

    public static class JournalEntryPreparation
    {
        public static void ValidateLineAmounts(decimal debit, decimal credit)
        {
            if (debit < 0m || credit < 0m)
                throw new JournalAmountException("قيم المدين والدائن لا تقبل أرقامًا سالبة.");
            if (debit > MaximumLineAmount || credit > MaximumLineAmount)
                throw new JournalAmountException(
                    "مبلغ سطر القيد يتجاوز حد التخزين المحاسبي؛ خفّض المبلغ أو سعر التحويل.");
        }

        /// <summary>
        /// Declared after the method that reads it; since it is only read inside methods, the
        /// declaration order has no effect.
        /// </summary>
        public static readonly decimal MaximumLineAmount =
            new decimal(-1486618625, 232830643, 0, false, 2);

        public static IReadOnlyList<JournalLineValues> Prepare(IEnumerable<JournalLineValues> lines)
        {
            if (lines == null) throw new ArgumentNullException("lines");
            List<JournalLineValues> prepared = new List<JournalLineValues>();
            foreach (JournalLineValues line in lines)
            {
                // Null lines and lines without an account code are skipped silently rather than
                // treated as errors.
                if (line == null || string.IsNullOrWhiteSpace(line.AccountCode)) continue;
                if (line.Debit < 0m || line.Credit < 0m)
                    throw new InvalidOperationException(
                        "قيم المدين والدائن لا تقبل أرقامًا سالبة.");
                // A line may carry a debit or a credit, but not both.
                if (line.Debit > 0m && line.Credit > 0m)
                    throw new InvalidOperationException(
                        "اختر مدينًا أو دائنًا لكل سطر قيد، وليس كليهما.");
                // All-zero lines are dropped here, before the check that at least two lines
                // remain.
                if (line.Debit == 0m && line.Credit == 0m) continue;
                // Default Math.Round rounds half to even: 1.005 becomes 1.00 and 1.015 becomes
                // 1.02. The balance check below compares these rounded values.
                decimal debit = Math.Round(line.Debit, 2);
                decimal credit = Math.Round(line.Credit, 2);
                // Signs were already checked above, so only the upper bound can fail here; that
                // failure is a JournalAmountException.
                ValidateLineAmounts(debit, credit);
                prepared.Add(new JournalLineValues(line.AccountCode.Trim(),
                    debit, credit, line.Description, line.CostCenterId));
            }
            decimal sumDebit = prepared.Sum(line => line.Debit);
            decimal sumCredit = prepared.Sum(line => line.Credit);
            // Example: debit 100.00 on one account against credits of 60.00 and 40.00 on two
            // others passes. A single surviving line, zero totals, or unequal totals all throw.
            if (prepared.Count < 2 || sumDebit <= 0m || sumCredit <= 0m || sumDebit != sumCredit)
                throw new InvalidOperationException("القيد غير متوازن. يجب أن يساوي مجموع المدين مجموع الدائن.");
            return prepared.AsReadOnly();
        }
    }

    public sealed class JournalAmountException : InvalidOperationException
    {
        public JournalAmountException(string message) : base(message) { }
        public JournalAmountException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Difference is debit minus credit, so it is positive when debits exceed credits and zero when
    /// the draft balances.
    /// </summary>
    public sealed class JournalDraftTotals
    {
        internal JournalDraftTotals(decimal debit, decimal credit)
        {
            Debit = debit;
            Credit = credit;
            Difference = debit - credit;
        }

        public decimal Debit { get; }
        public decimal Credit { get; }
        public decimal Difference { get; }
    }

    /// <summary>
    /// نطاقات عملية موحدة للقيود اليومية. نطاق تخزين المبلغ والمجموعات يحددهما
    /// نمط decimal(18,2) لقاعدة الإنتاج؛ حاوية القيمة داخل الآلة لا تحدد الحد.
    /// </summary>
    public static class JournalAmountCalculator
    {
        /// <summary>
        /// Example: 12.50 × 3.6725 = 45.90625, which rounds to 45.91; 10.125 × 1 rounds half to
        /// even to 10.12. MaximumLineAmount is not applied here; only decimal overflow is caught
        /// and rethrown.
        /// </summary>
        public static decimal ToLocal(decimal amount, decimal exchangeRate)
        {
            if (amount < 0m)
                throw new JournalAmountException("مبلغ القيد لا يقبل قيمة سالبة.");
            if (exchangeRate <= 0m)
                throw new JournalAmountException("سعر التحويل يجب أن يكون موجبًا.");
            try { return Math.Round(amount * exchangeRate, 2, MidpointRounding.ToEven); }
            catch (OverflowException error)
            {
                throw new JournalAmountException(
                    "المبلغ بعد التحويل يتجاوز مجال الحساب؛ خفّض المبلغ أو سعر التحويل.",
                    error);
            }
        }

        public static decimal Preview(decimal debit, decimal credit, decimal exchangeRate)
        {
            if (debit < 0m || credit < 0m)
                throw new JournalAmountException("قيم المدين والدائن لا تقبل أرقامًا سالبة.");
            // Only the larger side is converted, since a valid line has at most one nonzero side.
            return ToLocal(Math.Max(debit, credit), exchangeRate);
        }

        /// <summary>
        /// Unlike Prepare, this method throws on null lines, counts lines that have both sides
        /// filled, and does not require balance. An overflow in the running totals is rethrown as
        /// JournalAmountException.
        /// </summary>
        public static JournalDraftTotals Sum(IEnumerable<JournalLineValues> lines)
        {
            if (lines == null) throw new ArgumentNullException("lines");
            decimal debit = 0m;
            decimal credit = 0m;
            try
            {
                foreach (JournalLineValues line in lines)
                {
                    if (line == null) throw new JournalAmountException("سطر القيد غير مكتمل.");
                    if (line.Debit < 0m || line.Credit < 0m)
                        throw new JournalAmountException(
                            "قيم المدين والدائن لا تقبل أرقامًا سالبة.");
                    debit += line.Debit;
                    credit += line.Credit;
                }
                return new JournalDraftTotals(debit, credit);
            }
            catch (OverflowException error)
            {
                throw new JournalAmountException(
                    "إجمالي القيد يتجاوز مجال الحساب؛ راجع مبالغ السطور.", error);
            }
        }
    }

    public static class VoucherAmountCalculator
    {
        /// <summary>
        /// Uses the same rounding as ToLocal, but reports failure by returning false, with
        /// localAmount left at 0, instead of throwing. A zero original amount succeeds and gives 0.
        /// </summary>
        public static bool TryCalculate(decimal originalAmount, decimal exchangeRate,
            out decimal localAmount)
        {
            localAmount = 0m;
            if (originalAmount < 0m || exchangeRate <= 0m) return false;
            try
            {
                localAmount = Math.Round(originalAmount * exchangeRate, 2,
                    MidpointRounding.ToEven);
                return true;
            }
            catch (OverflowException) { return false; }
        }
    }

    /// <summary>Pure voucher contract validated by preview and create/edit/post operations.</summary>
    public sealed class PreparedVoucher
    {
        /// <summary>
        /// The constructor does no checks of its own; VoucherPreparation.Prepare validates the data
        /// before building a voucher.
        /// </summary>
        internal PreparedVoucher(string type, string party, string account, string cash,
            decimal amount, string notes, int? center, string description,
            IReadOnlyList<JournalLineValues> lines, string expectedSystemCurrencyCode)
        {
            Type = type; PartyName = party; AccountCode = account; CashAccountCode = cash;
            Amount = amount; Notes = notes; CostCenterId = center;
            Description = description; Lines = lines;
            ExpectedSystemCurrencyCode = expectedSystemCurrencyCode;
        }

        public string Type { get; }
        public string PartyName { get; }
        public string AccountCode { get; }
        public string CashAccountCode { get; }
        public decimal Amount { get; }
        public string Notes { get; }
        public int? CostCenterId { get; }
        /// <summary>
        /// Upper-case expected currency captured during preparation; null when none was given.
        /// </summary>
        public string ExpectedSystemCurrencyCode { get; }
        public string Description { get; }
        public IReadOnlyList<JournalLineValues> Lines { get; }
    }

    /// <summary>
    /// Prepares external, internal and multiple receipt and payment vouchers.
    /// </summary>
    public static class VoucherPreparation
    {
        public static PreparedVoucher Prepare(string type, string party, string account,
            string cash, decimal amount, string notes, int? center,
            string expectedSystemCurrencyCode = null)
        {
            // A null currency is allowed, but an empty string is not. After trimming and
            // upper-casing, the code must be 1 to 10 ASCII letters: " usd " becomes "USD", while
            // "US$" is rejected.
            string expectedCurrency = null;
            if (expectedSystemCurrencyCode != null)
            {
                expectedCurrency = expectedSystemCurrencyCode.Trim().ToUpperInvariant();
                if (expectedCurrency.Length == 0 || expectedCurrency.Length > 10 ||
                    expectedCurrency.Any(character => character < 'A' || character > 'Z'))
                    throw new InvalidOperationException("رمز عملة المسودة غير صالح.");
            }
            if (amount <= 0m) throw new InvalidOperationException("قيمة السند يجب أن تكون أكبر من صفر.");
            // A blank type defaults to ReceiptExternal. The match below ignores case, but the
            // stored Type keeps the caller's spelling, so "receiptmulti" stays in lowercase.
            string normalizedType = string.IsNullOrWhiteSpace(type) ? "ReceiptExternal" : type.Trim();
            bool isReceipt = false;
            bool supported = false;
            foreach (string candidate in new[] {
                "ReceiptExternal", "ReceiptInternal", "ReceiptMulti",
                "PaymentExternal", "PaymentInternal", "PaymentMulti" })
                if (string.Equals(candidate, normalizedType, StringComparison.OrdinalIgnoreCase))
                { supported = true; isReceipt = candidate.StartsWith("Receipt", StringComparison.Ordinal); break; }
            if (!supported) throw new InvalidOperationException("نوع السند المحاسبي غير مدعوم.");
            if (string.IsNullOrWhiteSpace(account)) throw new InvalidOperationException("اختر الحساب المقابل للسند.");
            string counterparty = account.Trim();
            // A blank cash account defaults to the code "1000".
            string cashAccount = string.IsNullOrWhiteSpace(cash) ? "1000" : cash.Trim();
            // The counterparty and cash account must differ, compared ignoring case.
            if (string.Equals(counterparty, cashAccount, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "لا يمكن أن يكون الحساب المقابل هو نفس حساب الصندوق/البنك.");
            if (center.HasValue && center.Value <= 0)
                throw new InvalidOperationException("مركز التكلفة غير صحيح.");
            // "Multi" is checked before "Internal", so a multi type gets the multi label whatever
            // else its name contains.
            string kind = normalizedType.IndexOf("Multi", StringComparison.OrdinalIgnoreCase) >= 0
                ? " متعدد"
                : normalizedType.IndexOf("Internal", StringComparison.OrdinalIgnoreCase) >= 0
                    ? " داخلي" : " خارجي";
            // The party is added as given; a null party leaves nothing after the dash.
            string description = (isReceipt ? "سند قبض" : "سند صرف") + kind + " - " + party;
            // A receipt debits the cash account and credits the counterparty; a payment does the
            // reverse. Prepare rounds the amount, so 0.004 becomes 0, both lines are dropped, and
            // the voucher fails as unbalanced.
            IReadOnlyList<JournalLineValues> rows = JournalEntryPreparation.Prepare(isReceipt
                ? new[] {
                    new JournalLineValues(cashAccount, amount, 0m, notes, center),
                    new JournalLineValues(counterparty, 0m, amount, notes, center) }
                : new[] {
                    new JournalLineValues(counterparty, amount, 0m, notes, center),
                    new JournalLineValues(cashAccount, 0m, amount, notes, center) });
            // Amount is taken from the prepared row rather than the argument, so it is the rounded
            // value; for example, 10.005 is stored as 10.00.
            return new PreparedVoucher(normalizedType, party, counterparty,
                cashAccount, rows[0].Debit, notes, center, description, rows,
                expectedCurrency);
        }
    }
}
