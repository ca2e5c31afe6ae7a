/*
 * Runs an offline self-test of JournalOperationRecovery against a pending-request store in a fresh
 * temporary directory, with counting delegates standing in for the post and status services. The
 * scenarios run in a fixed sequence and share the on-disk pending file and the posts, reads and
 * committed variables, so each new recovery instance starts from whatever the previous one left
 * persisted; reordering scenarios changes which request is pending and which counter totals hold.
 * Every assertion goes through Check or Reject, which raise a shared count printed on success, and
 * any failed expectation throws. The finally block deletes the directory only after confirming it
 * lies under the temp root with the expected prefix.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    /// <summary>SQL-free offline locked proof of pending freeze/retry/cancellation/conflict/cleanup contracts.</summary>
    internal static partial class JournalOperationRecoverySelfTests
    {
        /// <summary>
        /// Number of passed assertions, reset at the start of each Run and reported in the final
        /// PASS line.
        /// </summary>
        private static int checks;
        private static void Check(bool value, string message)
        {
            // Throwing on the first false value aborts the whole run, so the count only ever
            // reflects passing checks.
            if (!value) { throw new InvalidOperationException(message); }
            checks++;
        }
        /// <summary>
        /// Awaits the action, so both a synchronous throw and a faulted task count. Only TException
        /// or a subtype passes; any other exception escapes and fails the run.
        /// </summary>
        private static async Task Reject<TException>(Func<Task> action) where TException : Exception
        {
            try { await action().ConfigureAwait(false); }
            catch (TException) { checks++; return; }
            // Reached only when the action finished without any exception, because the catch
            // returns for the expected type and other types escape.
            throw new InvalidOperationException("Expected " + typeof(TException).Name + " was not thrown.");
        }
        /// <summary>
        /// Blocks on the async run; GetResult rethrows the original exception rather than an
        /// AggregateException, so the caller sees the failing assertion's message.
        /// </summary>
        internal static void Verify() { Run().GetAwaiter().GetResult(); }
        private static async Task Run()
        {
            checks = 0;
            // The GUID in "N" format makes the directory unique per run; the fixed prefix is what
            // the finally block later verifies before deleting.
            string directory = Path.Combine(Path.GetTempPath(),
                "PharmacyJournalRecovery-" + Guid.NewGuid().ToString("N"));
            // Store context of 64 characters; the second store built with 64 'e' characters must
            // not see requests saved under this one, and the file name checked later is this
            // context plus "-Manual.pending".
            string context = new string('d', 64);
            // Two lines whose debit side and credit side each total 1250.50, with non-ASCII text
            // in the description and a line note, so the later HasSameContent comparisons after
            // restart cover exact payload round-tripping.
            JournalPendingRequest pending = JournalPendingRequest.Create(
                new DateTime(2026, 10, 5), "Manual", "قيد Cash 500 mg",
                new[]
                {
                    new JournalLineValues("1000", 1250.50m, 0m, "مدين A&B", null),
                    new JournalLineValues("2000", 0m, 1250.50m, null, 7)
                });
            // posts counts every dispatch that increments it across all scenarios, reads counts
            // calls to the shared status delegate only, and committed is the accepted id that
            // status reports.
            int posts = 0; int reads = 0; int committed = 0;
            // Shared status stub: it asserts the request keeps the pending source identity, then
            // reports committed as the id, with a match flag of true when committed is positive
            // and null (unknown) when it is zero.
            Func<JournalSubmissionStatusRequest, CancellationToken, Task<JournalSubmissionStatus>> status =
                (request, token) =>
                {
                    reads++;
                    Check(request.SourceId == pending.Request.SourceId
                          && request.SourceType == "Manual",
                          "Status changed source identity.");
                    return Task.FromResult(new JournalSubmissionStatus(committed,
                        committed > 0 ? true : (bool?)null));
                };
            try
            {
                // The dispatch records that the server committed id 98 and then fails with
                // IOException, modelling a commit whose reply was lost.
                using (JournalOperationRecovery recovery = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => true,
                    request => { posts++; Check(pending.HasSameContent(request),
                        "Dispatch changed pending payload."); committed = 98;
                        return Task.FromException<int>(new IOException("Lost commit reply")); },
                    status))
                {
                    // Constructing the recovery, which loads from the store, must not call either
                    // service and finds nothing pending in the fresh directory.
                    Check(posts == 0 && reads == 0 && recovery.Pending == null,
                        "Loading automatically contacted persistence services.");
                    recovery.Prepare(pending);
                    // A store over the same directory but a different context must load nothing,
                    // proving records are partitioned by context.
                    using (JournalPendingStore other = new JournalPendingStore(directory,
                        new string('e', 64), "Manual")) { Check(other.Load() == null, "Context leaked request."); }
                    // With committed still 0, status reports unknown, so the dispatch runs once
                    // and its lost reply surfaces as IOException.
                    await Reject<IOException>(async () => await recovery.ExecuteAsync(CancellationToken.None)).ConfigureAwait(false);
                    // An unknown outcome must keep the frozen request and record no accepted id.
                    Check(recovery.Pending.HasSameContent(pending.Request) && recovery.AcceptedId == 0,
                        "Unknown post reply discarded pending request.");
                    // While a request is pending, preparing one with different content must be
                    // refused rather than overwrite it.
                    await Reject<InvalidOperationException>(() =>
                    {
                        recovery.Prepare(JournalPendingRequest.Create(pending.Request.Date,
                            "Manual", "different", pending.Request.Lines));
                        return Task.CompletedTask;
                    }).ConfigureAwait(false);
                }
                // Restart over the same files: reads is 1 from the first attempt's status check,
                // and the constructor itself adds no reads or posts.
                using (JournalOperationRecovery restarted = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => true,
                    request => { posts++; return Task.FromResult(99); }, status))
                {
                    Check(restarted.Pending.HasSameContent(pending.Request) && posts == 1 && reads == 1,
                        "Restore changed identity or automatically posted.");
                    // Status now reports 98 with a match, so execution returns 98 without posting;
                    // reads goes from 1 to 2 while posts stays 1, and the pending record is
                    // cleared.
                    Check(await restarted.ExecuteAsync(CancellationToken.None).ConfigureAwait(false) == 98 && posts == 1 && reads == 2
                        && restarted.Pending == null, "Lost reply retry duplicated committed request.");
                    // Calling cleanup again after it already succeeded must still report success.
                    Check(restarted.RetryAcceptedCleanup(), "Accepted cleanup was not idempotent.");
                }
                // Resetting committed makes the shared status delegate report an unknown outcome
                // again.
                committed = 0;
                // The freshness predicate given to later instances; setting it false makes the
                // store context count as stale.
                bool current = true;
                // Completed by hand so the first execution stays parked inside its status read.
                TaskCompletionSource<JournalSubmissionStatus> blockedStatus = new TaskCompletionSource<JournalSubmissionStatus>();
                using (JournalOperationRecovery recovery = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => current,
                    request => { posts++; return Task.FromResult(100); },
                    (request, token) => blockedStatus.Task))
                {
                    recovery.Prepare(pending);
                    // Deliberately not awaited, so this execution is still in flight when the next
                    // call starts.
                    Task<int> first = recovery.ExecuteAsync(CancellationToken.None);
                    // A second execution on the same instance while one is running must be
                    // refused.
                    await Reject<InvalidOperationException>(async () => await recovery.ExecuteAsync(CancellationToken.None)).ConfigureAwait(false);
                    // The context turns stale before the status read completes, so the first
                    // execution must notice it after the read and stop.
                    current = false; blockedStatus.SetResult(new JournalSubmissionStatus(0, null));
                    // The stale context surfaces as UnauthorizedAccessException; posts stays 1 and
                    // the pending record remains for the next scenarios.
                    await Reject<UnauthorizedAccessException>(async () => await first).ConfigureAwait(false);
                    Check(posts == 1 && recovery.Pending != null, "Stale status dispatched or deleted request.");
                    current = true;
                }
                // Lets the test hold a dispatch in flight while it disposes the recovery.
                TaskCompletionSource<int> postCompletion = new TaskCompletionSource<int>();
                // Not wrapped in using because disposal has to happen in the middle of the post;
                // it loads the request left pending by the stale-status scenario.
                JournalOperationRecovery duringPost = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => current,
                    request => { posts++; return postCompletion.Task; }, status);
                Task<int> accepted = duringPost.ExecuteAsync(CancellationToken.None);
                // Status reported unknown, so the dispatch started (posts 1 to 2) and is now
                // waiting on postCompletion.
                Check(posts == 2 && !accepted.IsCompleted, "Expected pending post not reached.");
                // Disposal, a stale context and a server-side commit of 102 all happen before the
                // reply arrives.
                duringPost.Dispose(); current = false; committed = 102;
                postCompletion.SetResult(102);
                // The known acceptance must still be returned and recorded, while the failed
                // cleanup is exposed through CleanupError instead of being thrown.
                Check(await accepted.ConfigureAwait(false) == 102 && duringPost.AcceptedId == 102
                    && duringPost.CleanupError != null,
                    "Disposal after commit turned known acceptance into failure.");
                current = true;
                using (JournalOperationRecovery restarted = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => current,
                    request => { posts++; return Task.FromResult(103); }, status))
                {
                    // Because cleanup failed, the record must still be on disk for the next
                    // instance.
                    Check(restarted.Pending != null, "Disposal erased unresolved record.");
                    // Status now reports 102 with a match, so the reopened instance finishes
                    // cleanup and returns 102 without posting again.
                    Check(await restarted.ExecuteAsync(CancellationToken.None).ConfigureAwait(false) == 102 && posts == 2,
                        "Reopened cleanup posted known committed request again.");
                }
                // A status service that throws must stop execution before any dispatch; the
                // request is prepared here because the previous scenario removed it.
                using (JournalOperationRecovery recovery = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => true,
                    request => { posts++; return Task.FromResult(104); },
                    (request, token) => Task.FromException<JournalSubmissionStatus>(new IOException("Unavailable"))))
                {
                    recovery.Prepare(pending);
                    await Reject<IOException>(async () => await recovery.ExecuteAsync(CancellationToken.None)).ConfigureAwait(false);
                    Check(posts == 2 && recovery.Pending != null,
                        "Unavailable status implicitly posted or removed request.");
                }
                // The status stub checks that the caller's token reached it and then cancels it,
                // so execution must observe cancellation after the read and before dispatch.
                using (CancellationTokenSource cancellation = new CancellationTokenSource())
                {
                    using (JournalOperationRecovery recovery = new JournalOperationRecovery(
                        new JournalPendingStore(directory, context, "Manual"), () => true,
                        request => { posts++; return Task.FromResult(105); },
                    (request, token) => { Check(token == cancellation.Token, "Cancellation token was lost."); cancellation.Cancel(); return Task.FromResult(new JournalSubmissionStatus(0, null)); }))
                    {
                        await Reject<OperationCanceledException>(async () =>
                            await recovery.ExecuteAsync(cancellation.Token)).ConfigureAwait(false);
                        Check(posts == 2 && recovery.Pending != null, "Cancellation after read still dispatched.");
                    }
                }

                // Status reports id 111 with a false match for the request loaded from the
                // cancellation scenario, and the stub asserts that the status request carries the
                // expected payload.
                using (JournalOperationRecovery restarted = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => true,
                    request => { posts++; return Task.FromResult(110); },
                    (request, token) => { Check(request.ExpectedRequest != null
                        && pending.HasSameContent(request.ExpectedRequest), "Expected payload was not captured.");
                        return Task.FromResult(new JournalSubmissionStatus(111, false)); }))
                {
                    // A known acceptance with different content is returned as 111 without
                    // posting, flagged as not matching, and clears the pending record.
                    Check(await restarted.ExecuteAsync(CancellationToken.None).ConfigureAwait(false) == 111
                        && posts == 2 && !restarted.AcceptedContentMatchesRequest
                        && restarted.Pending == null,
                        "Different accepted content was posted or reported as matching.");
                }
                // An accepted id whose content match is unknown (null) does not count as proof, so
                // execution must throw and keep the request.
                using (JournalOperationRecovery recovery = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => true,
                    request => { posts++; return Task.FromResult(112); },
                    (request, token) => Task.FromResult(new JournalSubmissionStatus(111, null))))
                {
                    recovery.Prepare(pending);
                    await Reject<InvalidOperationException>(async () =>
                        await recovery.ExecuteAsync(CancellationToken.None)).ConfigureAwait(false);
                    Check(posts == 2 && recovery.Pending != null,
                        "Unproved acceptance cleared or posted pending request.");
                }
                // Status is unknown, so the request is posted (posts 2 to 3); the conflict names
                // the same source type and id, so it is treated as acceptance under id 113,
                // reported as not matching, and the record is cleared.
                using (JournalOperationRecovery restarted = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => true,
                    request => { posts++; return Task.FromException<int>(new JournalAcceptedRequestConflictException(
                        113, request.SourceType, request.SourceId)); },
                    (request, token) => Task.FromResult(new JournalSubmissionStatus(0, null))))
                {
                    Check(await restarted.ExecuteAsync(CancellationToken.None).ConfigureAwait(false) == 113
                        && posts == 3 && !restarted.AcceptedContentMatchesRequest
                        && restarted.Pending == null,
                        "Known source conflict encouraged another post or claimed matching data.");
                }
                // The conflict names a random source id, so it must propagate without resolving
                // the pending request; this dispatch does not increment posts.
                using (JournalOperationRecovery recovery = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => true,
                    request => Task.FromException<int>(new JournalAcceptedRequestConflictException(
                        114, "Manual", Guid.NewGuid().ToString("N"))),
                    (request, token) => Task.FromResult(new JournalSubmissionStatus(0, null))))
                {
                    recovery.Prepare(pending);
                    await Reject<JournalAcceptedRequestConflictException>(async () =>
                        await recovery.ExecuteAsync(CancellationToken.None)).ConfigureAwait(false);
                    Check(recovery.AcceptedId == 0 && recovery.Pending.HasSameContent(pending.Request),
                        "Unrelated conflict deleted original pending request.");
                }
                // Same date, source type, source id and lines as the original, with only the
                // description changed, so it qualifies as a same-identity correction.
                JournalPendingRequest corrected = JournalPendingRequest.Restore(
                    new JournalPostRequest(pending.Request.Date, "Manual",
                        pending.Request.SourceId, "بيان مُصحّح Cash 500 mg",
                        pending.Request.Lines));
                // Separate dispatch counter: the first call rejects, and every later call must
                // carry the corrected payload.
                int correctedPosts = 0;
                using (JournalOperationRecovery recovery = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => true,
                    request => { correctedPosts++;
                        if (correctedPosts == 1) { return Task.FromException<int>(new JournalPostRejectedException(
                            request.SourceType, request.SourceId, new InvalidOperationException("Owned rollback"))); }
                        Check(corrected.HasSameContent(request), "Corrected submission lost exact payload.");
                        return Task.FromResult(115); },
                    (request, token) => Task.FromResult(new JournalSubmissionStatus(0, null))))
                {
                    // Correction is refused before any rejection has been observed for the loaded
                    // request.
                    await Reject<InvalidOperationException>(() =>
                    { recovery.CorrectRejected(corrected); return Task.CompletedTask; })
                        .ConfigureAwait(false);
                    // A rejection naming the pending request's own source is rethrown, but unlocks
                    // correction while keeping the original payload.
                    await Reject<JournalPostRejectedException>(async () =>
                        await recovery.ExecuteAsync(CancellationToken.None)).ConfigureAwait(false);
                    Check(recovery.CanCorrectRejected && recovery.Pending.HasSameContent(pending.Request),
                        "Acknowledged rejection discarded original or failed to allow correction.");
                    // Create builds a request with a new source id, and a correction that changes
                    // identity must be refused.
                    await Reject<InvalidOperationException>(() =>
                    {
                        recovery.CorrectRejected(
                            JournalPendingRequest.Create(pending.Request.Date, "Manual", "new id", pending.Request.Lines));
                        return Task.CompletedTask;
                    }).ConfigureAwait(false);
                    // Holding the pending file open with only read sharing is expected to make the
                    // replacement write fail with IOException.
                    string file = Path.Combine(directory, context + "-Manual.pending");
                    using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        await Reject<IOException>(() =>
                        {
                            recovery.CorrectRejected(corrected);
                            return Task.CompletedTask;
                        }).ConfigureAwait(false);
                    }
                    // The failed write must leave both the in-memory request and the correction
                    // flag unchanged.
                    Check(recovery.CanCorrectRejected && recovery.Pending.HasSameContent(pending.Request),
                        "Failed atomic replacement changed in-memory pending request.");
                    // With the handle closed the correction succeeds, keeps the source id and
                    // locks editing again until the next status check.
                    recovery.CorrectRejected(corrected);
                    Check(!recovery.CanCorrectRejected && recovery.Pending.HasSameContent(corrected.Request)
                        && recovery.Pending.Request.SourceId == pending.Request.SourceId,
                        "Correction changed identity or stayed editable before status check.");
                }
                // A restart must load the corrected payload still locked; status is unknown, so it
                // posts once more (correctedPosts 1 to 2) and resolves as 115.
                using (JournalOperationRecovery restarted = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => true,
                    request => { correctedPosts++; Check(corrected.HasSameContent(request),
                        "Restart lost corrected payload."); return Task.FromResult(115); },
                    (request, token) => Task.FromResult(new JournalSubmissionStatus(0, null))))
                {
                    Check(restarted.Pending.HasSameContent(corrected.Request) && !restarted.CanCorrectRejected,
                        "Restart silently unlocked a persisted request.");
                    Check(await restarted.ExecuteAsync(CancellationToken.None).ConfigureAwait(false) == 115
                        && correctedPosts == 2 && restarted.Pending == null,
                        "Corrected same-ID request did not resolve.");
                }
                // A rejection naming a different source id must not unlock correction of the
                // frozen request; this dispatch does not increment posts.
                using (JournalOperationRecovery recovery = new JournalOperationRecovery(
                    new JournalPendingStore(directory, context, "Manual"), () => true,
                    request => Task.FromException<int>(new JournalPostRejectedException("Manual",
                        Guid.NewGuid().ToString("N"), new IOException("Unrelated rejection"))),
                    (request, token) => Task.FromResult(new JournalSubmissionStatus(0, null))))
                {
                    recovery.Prepare(pending);
                    await Reject<JournalPostRejectedException>(async () =>
                        await recovery.ExecuteAsync(CancellationToken.None)).ConfigureAwait(false);
                    Check(!recovery.CanCorrectRejected && recovery.Pending.HasSameContent(pending.Request),
                        "Unrelated rejection unlocked frozen request.");
                }
                // Reached only when every scenario passed, because any failure throws before this
                // point.
                Console.WriteLine("PASS: " + checks
                    + " journal operation recovery checks: persist/freeze, lost commit reply, passive reopen, no duplicate post, concurrent dispatch denial, stale status/cancellation/unavailable denial, known acceptance after disposal and deferred cleanup; no SQL or UI.");
            }
            finally
            {
                // The full paths are compared before any recursive delete, guarding against
                // deleting outside the temporary area.
                string ownedRoot = Path.GetFullPath(directory);
                string temporaryRoot = Path.GetFullPath(Path.GetTempPath());
                // Both conditions must hold: the path lies under the temp root and its last
                // segment carries the prefix used when the name was built.
                if (!ownedRoot.StartsWith(temporaryRoot, StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileName(ownedRoot).StartsWith("PharmacyJournalRecovery-"))
                {
                    throw new InvalidOperationException("Cleanup escaped owned temporary root.");
                }
                // The directory may not exist if the run failed before anything was written, so
                // deletion is skipped in that case.
                if (Directory.Exists(ownedRoot)) { Directory.Delete(ownedRoot, true); }
            }
        }
    }
}
