/*
 * Asks the repository whether a voucher request with a fixed request id has been durably posted.
 * The answer is a status holding the voucher and journal entry ids and whether the stored content
 * matched. FindAsync authorizes the raw actor and then trims it into a copy. It validates the
 * request, authorizes the copy before the await and after it, and rejects any posted result that
 * lacks a content comparison. PrepareRequest is also called statically from
 * VoucherPendingRequest.Restore purely as validation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    /// <summary>Exact request whose durable receipt must be proven.</summary>
    public sealed class VoucherSubmissionStatusRequest
    {
        public VoucherSubmissionStatusRequest(VoucherPostRequest expectedRequest) { ExpectedRequest = expectedRequest; }
        public VoucherPostRequest ExpectedRequest { get; }
    }

    /// <summary>Immutable status snapshot.</summary>
    public sealed class VoucherSubmissionStatus
    {
        /// <summary>
        /// Either both ids are positive (posted) or both are zero (not found). A content flag is
        /// only allowed when posted, so (5, 0) and (0, 0, true) throw.
        /// </summary>
        public VoucherSubmissionStatus(int voucherId, int journalEntryId, bool? contentMatches = null)
        {
            bool pair = voucherId > 0 && journalEntryId > 0, empty = voucherId == 0 && journalEntryId == 0;
            if (!pair && !empty || (voucherId == 0 && contentMatches.HasValue)) throw new ArgumentException("نتيجة حالة السند غير صالحة.");
            VoucherId = voucherId; JournalEntryId = journalEntryId; ContentMatches = contentMatches;
        }
        public int VoucherId { get; }
        public int JournalEntryId { get; }
        public bool IsPosted { get { return VoucherId > 0; } }
        public bool? ContentMatches { get; }
    }

    /// <summary>Proves recovery by querying the repository and rechecking caller identity after every await.</summary>
    public sealed class VoucherSubmissionStatusService
    {
        private readonly IVoucherSubmissionStatusRepository repository;
        private readonly Func<OperationActor, bool> canRead;
        /// <summary>
        /// A missing predicate becomes one that always returns false, denying every caller.
        /// </summary>
        public VoucherSubmissionStatusService(IVoucherSubmissionStatusRepository repository, Func<OperationActor, bool> canRead = null)
        { this.repository = repository ?? throw new ArgumentNullException("repository"); canRead = canRead ?? (actor => false); this.canRead = canRead; }
        private void Authorize(OperationActor actor) { if (!(actor != null && !string.IsNullOrWhiteSpace(actor.UserName) && !string.IsNullOrWhiteSpace(actor.UserRole)) || !canRead(actor)) throw new UnauthorizedAccessException("لا تملك صلاحية التحقق من اعتماد السند."); }
        /// <summary>
        /// Runs the post service's preparation only to validate, and discards its result; the
        /// returned wrapper carries the original, un-normalized request.
        /// </summary>
        public static VoucherSubmissionStatusRequest PrepareRequest(VoucherSubmissionStatusRequest request)
        { if (request == null) throw new ArgumentNullException("request"); VoucherPostRequest expected = request.ExpectedRequest; if (expected == null || !expected.RequestId.HasValue) throw new InvalidOperationException("يلزم طلب سند ثابت للمقارنة."); VoucherPostService.PrepareRequest(expected); return new VoucherSubmissionStatusRequest(expected); }
        public async Task<VoucherSubmissionStatus> FindAsync(VoucherSubmissionStatusRequest request, OperationActor actor, CancellationToken token)
        {
            // The raw actor is checked first so the Trim calls below never see a null actor or
            // null fields.
            token.ThrowIfCancellationRequested(); Authorize(actor);
            OperationActor captured = new OperationActor { UserName = actor.UserName.Trim(), UserRole = actor.UserRole.Trim() };
            VoucherSubmissionStatusRequest prepared = PrepareRequest(request);
            Authorize(captured);
            VoucherSubmissionStatus result = await repository.FindAsync(prepared, captured, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested(); Authorize(captured);
            // A posted result must say whether the content matched; a not-posted result passes
            // with a null flag.
            if (result == null || (result.IsPosted && !result.ContentMatches.HasValue)) throw new InvalidOperationException("لم تثبت قراءة حالة السند مقارنة المحتوى.");
            return result;
        }
    }
}
