/*
 * Keeps one frozen journal post request on disk and replays it until its outcome is known, so a
 * crash, a lost reply or a rebuilt screen does not produce a second journal for the same source.
 * Prepare saves the request to the pending store first. ExecuteAsync then asks the status service
 * whether the source is already posted and posts only when it is not. After that it records the
 * returned id and removes the stored request. The session check runs at every entry point and
 * again after the awaited calls. A final rejection unlocks one CorrectRejected replacement, and a
 * failed store cleanup leaves AcceptedId set so a later call only retries the cleanup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia;

/// <summary>Survives journal delivery/persistence uncertainty. The frozen request is retried after current-context validation before a new GUID is created.</summary>
internal sealed class JournalOperationRecovery : IDisposable
{
    private readonly JournalPendingStore store;
    /// <summary>
    /// Session and connection check; when it returns false, EnsureCurrent throws and the call
    /// stops.
    /// </summary>
    private readonly Func<bool> current;
    private readonly Func<JournalPostRequest, CancellationToken, Task<int>> post;
    private readonly Func<JournalSubmissionStatusRequest, CancellationToken, Task<JournalSubmissionStatus>> status;
    /// <summary>
    /// Set only inside ExecuteAsync and reset in its finally block; while it is set, Prepare,
    /// CorrectRejected, cleanup retries and a second ExecuteAsync are refused.
    /// </summary>
    private bool busy;
    private bool disposed;
    internal JournalPendingRequest? Pending { get; private set; }
    /// <summary>
    /// Stays zero until the service yields a positive journal id. Once it is positive, ExecuteAsync
    /// skips the status query and the post and only retries removing the stored request. Prepare
    /// resets it to zero.
    /// </summary>
    internal int AcceptedId { get; private set; }
    /// <summary>
    /// Holds the failure from the last store removal; Pending stays set so RetryAcceptedCleanup or
    /// ExecuteAsync can try the removal again.
    /// </summary>
    internal Exception? CleanupError { get; private set; }
    /// <summary>
    /// False when the backend reports that the accepted journal holds different content, either in
    /// the status reply or through an accepted-conflict exception.
    /// </summary>
    internal bool AcceptedContentMatchesRequest { get; private set; } = true;
    /// <summary>
    /// Set only when a post ends in a rejection for the same source. The next ExecuteAsync, Prepare
    /// or CorrectRejected clears it, so each rejection allows one correction.
    /// </summary>
    internal bool CanCorrectRejected { get; private set; }

    internal JournalOperationRecovery(JournalPendingStore store, Func<bool> current,
        Func<JournalPostRequest, Task<int>>? post,
        Func<JournalSubmissionStatusRequest, CancellationToken, Task<JournalSubmissionStatus>> status)
        : this(store, current, AdaptPost(post), status) { }

    /// <summary>
    /// Wraps a post delegate that takes no token and drops the token. A null delegate stays null,
    /// so the main constructor throws ArgumentNullException for post.
    /// </summary>
    private static Func<JournalPostRequest, CancellationToken, Task<int>>? AdaptPost(Func<JournalPostRequest, Task<int>>? post)
    {
        return post == null ? null : (request, _) => post(request);
    }

    internal JournalOperationRecovery(JournalPendingStore store, Func<bool> current,
        Func<JournalPostRequest, CancellationToken, Task<int>>? post,
        Func<JournalSubmissionStatusRequest, CancellationToken, Task<JournalSubmissionStatus>> status)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.current = current ?? throw new ArgumentNullException(nameof(current));
        this.post = post ?? throw new ArgumentNullException(nameof(post));
        this.status = status ?? throw new ArgumentNullException(nameof(status));
        // The session is checked before the store is read. Pending is whatever the store holds
        // from an earlier run, possibly null.
        EnsureCurrent();
        Pending = store.Load();
    }

    private void EnsureCurrent()
    {
        if (disposed) throw new ObjectDisposedException(nameof(JournalOperationRecovery));
        if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة طلب القيد؛ أعد الدخول بنفس المستخدم والاتصال للاستعادة.");
    }

    internal void Prepare(JournalPendingRequest pending)
    {
        EnsureCurrent();
        if (busy) throw new InvalidOperationException("طلب القيد قيد التنفيذ.");
        if (pending == null) throw new ArgumentNullException(nameof(pending));
        // Preparing identical content again is allowed and rewrites the store. Different content
        // is refused while a request is pending, so an uncertain request cannot be swapped for
        // another.
        if (Pending != null && !Pending.HasSameContent(pending.Request))
            throw new InvalidOperationException("لا يمكن تبديل طلب القيد غير المؤكد.");
        store.Save(pending); // durable before service/awaited post
        Pending = pending;
        AcceptedId = 0;
        CleanupError = null;
        AcceptedContentMatchesRequest = true;
        CanCorrectRejected = false;
    }

    internal void CorrectRejected(JournalPendingRequest corrected)
    {
        EnsureCurrent();
        if (busy || !CanCorrectRejected || Pending == null || AcceptedId > 0)
            throw new InvalidOperationException("لا يجوز تعديل طلب ذي نتيجة غير مؤكدة.");
        store.ReplaceRejected(Pending, corrected);
        Pending = corrected;
        CanCorrectRejected = false;
    }

    private void ResolveAccepted()
    {
        // Pending is cleared only if the store removal succeeds. Otherwise the exception is kept
        // in CleanupError rather than thrown, because the journal already exists and its id must
        // still be returned.
        try { store.Resolve(Pending!.Request.SourceId); Pending = null; CleanupError = null; }
        catch (Exception ex) { CleanupError = ex; }
    }

    internal bool RetryAcceptedCleanup()
    {
        EnsureCurrent();
        if (busy || AcceptedId <= 0) return false;
        if (Pending != null) ResolveAccepted();
        return Pending == null;
    }

    internal async Task<int> ExecuteAsync(CancellationToken token)
    {
        EnsureCurrent();
        token.ThrowIfCancellationRequested();
        if (busy || Pending == null)
            throw new InvalidOperationException("لا يوجد طلب ثابت جاهز أو أن طلبًا قيد التنفيذ.");
        busy = true;
        try
        {
            if (AcceptedId <= 0)
            {
                JournalPostRequest request = Pending.Request;
                // Cleared before the status query, so any failure other than a matching rejection
                // leaves no correction allowance open.
                CanCorrectRejected = false;
                JournalSubmissionStatus state = await status(new JournalSubmissionStatusRequest(
                    request.SourceType, request.SourceId, request), token);
                token.ThrowIfCancellationRequested();
                // Rechecked after the await, so a session change during the query throws before
                // the reply is used.
                EnsureCurrent();
                if (state == null) throw new InvalidOperationException("تعذر تحديد حالة اعتماد القيد.");
                int id;
                if (state.IsPosted)
                {
                    // Accepted exact replay is identified from the protected backend; do not post again after UI reconstruction.
                    if (!state.ContentMatches.HasValue)
                        throw new InvalidOperationException("لم تثبت مطابقة بيانات القيد المعتمد؛ لم يرسل ترحيل جديد.");
                    // The posted id is used without posting again; a content mismatch is recorded
                    // rather than thrown.
                    AcceptedContentMatchesRequest = state.ContentMatches.Value;
                    id = state.JournalId;
                }
                else
                {
                    try { id = await post(request, token); }
                    catch (JournalPostRejectedException refusal) when (refusal.SourceType == request.SourceType && refusal.SourceId == request.SourceId)
                    {
                        // Final refusal proves this attempt did not leave a journal. Editing and submitting a changed request must create a new identity.
                        token.ThrowIfCancellationRequested();
                        // If the session changed meanwhile, this throws
                        // UnauthorizedAccessException in place of the rejection and
                        // CanCorrectRejected stays false.
                        EnsureCurrent();
                        CanCorrectRejected = true;
                        throw;
                    }
                    catch (JournalAcceptedRequestConflictException accepted) when (accepted.SourceType == request.SourceType && accepted.SourceId == request.SourceId)
                    {
                        // SQL stored mismatched content under this identity; treat its journal as the accepted lifecycle result, never edit/repost this frozen request.
                        AcceptedContentMatchesRequest = false;
                        id = accepted.JournalId;
                    }
                }
                // Covers both the status reply and the post result. A zero or negative id leaves
                // AcceptedId at zero, so the next run queries the status again.
                if (id <= 0) throw new InvalidOperationException("لم ترجع عملية القيد معرّفًا صالحًا.");
                AcceptedId = id; // durable checkpoint before visual cleanup/fresh GUIDs
            }
            // Also reached directly when AcceptedId was already positive, which is how a failed
            // cleanup is retried without a second post.
            ResolveAccepted();
            return AcceptedId;
        }
        finally { busy = false; }
    }

    public void Dispose()
    {
        // The store is disposed only once; after that, every entry point throws
        // ObjectDisposedException through EnsureCurrent.
        if (!disposed) { disposed = true; store.Dispose(); }
    }
}
