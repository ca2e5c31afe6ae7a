/*
 * Keeps a voucher post request in normalized form with a fixed request id, so the same submission
 * can be retried and compared. It can also carry the original draft inputs (amount before
 * exchange, rate, payment method, cheque fields) and checks that they reproduce the stored amount
 * and notes. Create assigns a fresh id and Restore keeps the given one. Both validate through the
 * status and post services before building the stable request. Two exception types carry the
 * request id to the caller, one for refusal before posting and one for an unknown commit outcome.
 */
using System;
using System.Globalization;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application
{
    /// <summary>Stable voucher retry state.</summary>
    public sealed class VoucherPendingRequest
    {
        /// <summary>
        /// Private, so instances only come from Create or Restore and always hold a validated
        /// request.
        /// </summary>
        private VoucherPendingRequest(VoucherPostRequest request, VoucherDraftInputs draftInputs) { Request = request; DraftInputs = draftInputs; }
        public VoucherDraftInputs DraftInputs { get; }
        public VoucherPostRequest Request { get; }
        public static VoucherPendingRequest Create(VoucherPostRequest draft) { return Create(draft, null); }
        /// <summary>
        /// Copies the draft's fields with a new Guid, discarding any id the draft already had, then
        /// routes through Restore so validation and normalization apply as well.
        /// </summary>
        public static VoucherPendingRequest Create(VoucherPostRequest draft, VoucherDraftInputs draftInputs)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            return Restore(new VoucherPostRequest(draft.Type, draft.Date, draft.PartyName, draft.AccountCode,
                draft.Amount, draft.Notes, draft.CashAccountCode, draft.CostCenterId,
                draft.ExpectedSystemCurrencyCode, Guid.NewGuid()), draftInputs);
        }
        public static VoucherPendingRequest Restore(VoucherPostRequest request) { return Restore(request, null); }
        public static VoucherPendingRequest Restore(VoucherPostRequest request, VoucherDraftInputs draftInputs)
        {
            // Throws unless a request with a RequestId is given; a null request fails here with
            // InvalidOperationException.
            VoucherSubmissionStatusService.PrepareRequest(new VoucherSubmissionStatusRequest(request));
            PreparedVoucher normalized = VoucherPostService.PrepareRequest(request);
            // Type, party, account, amount, notes, cash account, cost center and currency come
            // from the normalized form, while Date and RequestId are taken from the incoming
            // request.
            VoucherPostRequest stable = new VoucherPostRequest(normalized.Type, request.Date, normalized.PartyName,
                normalized.AccountCode, normalized.Amount, normalized.Notes, normalized.CashAccountCode,
                normalized.CostCenterId, normalized.ExpectedSystemCurrencyCode, request.RequestId);
            // When draft inputs are given, they must recompute the exact amount and notes of the
            // stable request, or Restore throws.
            if (draftInputs != null) draftInputs.EnsureMatches(stable);
            return new VoucherPendingRequest(stable, draftInputs);
        }
        /// <summary>Compares the complete retry state, including the original draft inputs.</summary>
        public bool HasSameState(VoucherPendingRequest other) { return other != null && HasSameContent(other.Request) && Equals(DraftInputs, other.DraftInputs); }

        /// <summary>
        /// The argument is normalized through Restore before comparison, so a raw request that
        /// differs only in what normalization changes still matches. An argument without a
        /// RequestId throws, and requests with different ids never match.
        /// </summary>
        public bool HasSameContent(VoucherPostRequest request)
        {
            VoucherPostRequest other = Restore(request).Request;
            return Request.RequestId == other.RequestId && Request.Date == other.Date && Request.Type == other.Type && Request.PartyName == other.PartyName &&
                Request.AccountCode == other.AccountCode && Request.Amount == other.Amount && Request.Notes == other.Notes &&
                Request.CashAccountCode == other.CashAccountCode && Request.CostCenterId == other.CostCenterId &&
                Request.ExpectedSystemCurrencyCode == other.ExpectedSystemCurrencyCode;
        }
    }

    /// <summary>The original FX and cheque inputs that produce the immutable voucher identity.</summary>
    public sealed class VoucherDraftInputs
    {
        public VoucherDraftInputs(decimal originalAmount, decimal exchangeRate, string currencyCode, string paymentMethod,
            string notes, string chequeNumber, string chequeBank, DateTime? chequeDate, string chequeStatus,
            string representative, string partyName)
        {
            decimal amount;
            // The converted amount must be computable and strictly positive; any calculator
            // failure rejects the inputs.
            if (!VoucherAmountCalculator.TryCalculate(originalAmount, exchangeRate, out amount) || amount <= 0m) throw new InvalidOperationException("مدخلات تحويل السند غير صالحة.");
            if (string.IsNullOrWhiteSpace(currencyCode) || currencyCode.Length > 10) throw new InvalidOperationException("عملة المدخلات الأصلية غير صالحة.");
            // The method names are compared case-sensitively, so only the four exact spellings
            // pass.
            if (paymentMethod != "Cash" && paymentMethod != "Bank" && paymentMethod != "Transfer" && paymentMethod != "Cheque") throw new InvalidOperationException("طريقة دفع السند غير صالحة.");
            foreach (string text in new[] { notes, chequeNumber, chequeBank, chequeStatus, representative, partyName })
                if (text != null && text.Length > 500) throw new InvalidOperationException("نص مدخلات السند يتجاوز الحد.");
            // Cheque payments need a number, a bank and a date; the date range check below applies
            // to any method that supplies a date.
            if (paymentMethod == "Cheque" && (string.IsNullOrWhiteSpace(chequeNumber) || string.IsNullOrWhiteSpace(chequeBank) || !chequeDate.HasValue)) throw new InvalidOperationException("مدخلات الشيك الأصلية ناقصة.");
            if (chequeDate.HasValue && (chequeDate.Value < new DateTime(1753,1,1) || chequeDate.Value > new DateTime(9999,12,31,23,59,59,997))) throw new InvalidOperationException("تاريخ الشيك خارج نطاق التخزين.");
            OriginalAmount = originalAmount; ExchangeRate = exchangeRate; CurrencyCode = currencyCode; PaymentMethod = paymentMethod;
            Notes = notes; ChequeNumber = chequeNumber; ChequeBank = chequeBank; ChequeDate = chequeDate;
            ChequeStatus = chequeStatus; Representative = representative; PartyName = partyName;
        }
        public decimal OriginalAmount { get; }
        public decimal ExchangeRate { get; }
        public string CurrencyCode { get; }
        public string PaymentMethod { get; }
        public string Notes { get; }
        public string ChequeNumber { get; }
        public string ChequeBank { get; }
        public DateTime? ChequeDate { get; }
        public string ChequeStatus { get; }
        public string Representative { get; }
        public string PartyName { get; }

        /// <summary>
        /// Appends a payment description to the trimmed notes. For a cheque it adds number, bank,
        /// status and due date in invariant yyyy-MM-dd format, using ChequeDate.Value, which the
        /// constructor guarantees for cheques. Cash gets one label, and Bank and Transfer share the
        /// other. Empty notes still produce a leading " | " separator.
        /// </summary>
        public string BuildNotes()
        {
            string notes = (Notes ?? "").Trim();
            return PaymentMethod == "Cheque"
                ? notes + " | شيك رقم: " + ChequeNumber + " | البنك: " + ChequeBank + " | الاستحقاق: " +
                  ChequeDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " | الحالة: " + ChequeStatus
                : notes + " | طريقة الدفع: " + (PaymentMethod == "Cash" ? "نقدي" : "تحويل");
        }

        /// <summary>
        /// Recomputes the amount and notes and requires exact equality with the request's stored
        /// Amount and Notes.
        /// </summary>
        internal void EnsureMatches(VoucherPostRequest request)
        {
            decimal amount;
            if (!VoucherAmountCalculator.TryCalculate(OriginalAmount, ExchangeRate, out amount) ||
                amount != request.Amount || BuildNotes() != request.Notes)
                throw new InvalidOperationException("المدخلات الأصلية لا تطابق مبلغ السند وبيانه الثابتين.");
        }

        /// <summary>
        /// Field-by-field equality; the strings are compared ordinally and case-sensitively.
        /// </summary>
        public override bool Equals(object obj)
        {
            VoucherDraftInputs other = obj as VoucherDraftInputs;
            return other != null && OriginalAmount == other.OriginalAmount && ExchangeRate == other.ExchangeRate &&
                CurrencyCode == other.CurrencyCode && PaymentMethod == other.PaymentMethod && Notes == other.Notes &&
                ChequeNumber == other.ChequeNumber && ChequeBank == other.ChequeBank && ChequeDate == other.ChequeDate &&
                ChequeStatus == other.ChequeStatus && Representative == other.Representative && PartyName == other.PartyName;
        }
        /// <summary>
        /// Equal instances always share OriginalAmount, so hashing on it alone agrees with Equals.
        /// </summary>
        public override int GetHashCode() { return OriginalAmount.GetHashCode(); }
    }

    /// <summary>A top-level refusal of a voucher request before posting.</summary>
    public sealed class VoucherPostRejectedException : InvalidOperationException
    {
        /// <summary>
        /// Requires a non-empty id and a cause, so a refusal can always be traced to one request.
        /// </summary>
        public VoucherPostRejectedException(Guid requestId, Exception cause)
            : base("رُفضت محاولة السند قبل الاعتماد وأُكد التراجع؛ صحح المسودة بالمعرّف نفسه.", cause)
        {
            if (requestId == Guid.Empty) throw new ArgumentException("هوية رفض السند غير صالحة.");
            if (cause == null) throw new ArgumentNullException("cause");
            RequestId = requestId;
        }
        public Guid RequestId { get; }
    }

    /// <summary>Preserves the exact write identity after an outcome-unknown commit failure.</summary>
    public class WriteOutcomeUnknownException : InvalidOperationException
    {
        /// <summary>
        /// Unlike the rejection exception, this one accepts any id, including Guid.Empty, and a
        /// null inner exception.
        /// </summary>
        public WriteOutcomeUnknownException(Guid requestId, Exception inner)
            : base("لم تثبت نتيجة الاعتماد؛ تحقق من السجل الدائم قبل إعادة الإرسال.", inner)
        {
            RequestId = requestId;
        }
        public Guid RequestId { get; }
    }
}
