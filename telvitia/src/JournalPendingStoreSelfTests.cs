/*
 * Two self-test suites that stop at the first failed expectation with an exception and print a
 * PASS line when everything passes. The first suite builds an encrypted pending-journal store in a
 * unique temporary directory. It checks exact round trips, a single open store per file, retries
 * that leave the record untouched, and rejection of records that are corrupt, from another
 * context, carry a DTD, are oversized or are malformed. It also covers the version 2 currency
 * format and the disposed state. The second suite needs an owned temporary QA database and a
 * caller-supplied reauthenticate callback. Using real SQL lock contention, it checks
 * authorization, cancellation, rejection of stale results and sign-out denial for journal
 * submission status reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static partial class JournalPendingStoreSelfTests
    {
        /// <summary>
        /// Number of passed expectations in the current run of the first suite. Verify resets it to
        /// zero, Check and Reject increment it, and the PASS line reports it.
        /// </summary>
        private static int checks;

        /// <summary>
        /// Throws with the given message on failure, so the run stops at the first broken
        /// expectation; it counts only passes.
        /// </summary>
        private static void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
            checks++;
        }

        /// <summary>
        /// Counts as a check only when the action throws TException or a subtype; any other
        /// exception escapes and fails the run.
        /// </summary>
        private static void Reject<TException>(Action action) where TException : Exception
        {
            try { action(); }
            catch (TException) { checks++; return; }
            // Reached only when the action returned normally, which is itself a failure.
            throw new InvalidOperationException("Expected " + typeof(TException).Name + " was not thrown.");
        }

        internal static void Verify()
        {
            checks = 0;
            // The random suffix keeps runs apart, and the fixed prefix is what the finally block
            // demands before it will delete anything.
            var directory = Path.Combine(
                Path.GetTempPath(),
                "PharmacyJournalStore-" + Guid.NewGuid().ToString("N"));
            // Two distinct 64-character contexts give two stores in the same directory different
            // file names.
            var context = new string('a', 64);
            var otherContext = new string('b', 64);
            // The record path the store is expected to use (context, dash, source kind,
            // ".pending"); the test reads and overwrites this file directly.
            var file = Path.Combine(directory, context + "-Manual.pending");
            // Mirrored 1250.50 amounts; the first line's fourth value has spaces at both ends, a
            // CRLF, an ampersand and non-Latin text, and the second line's is null, so the round
            // trip must keep whitespace, escaping and nulls exactly.
            var lines = new[]
            {
                new JournalLineValues("1000", 1250.50m, 0, " باراسيتامول 500 mg\r\nA&B ", null),
                new JournalLineValues("2000", 0, 1250.50m, null, 7)
            };
            // Create assigns the SourceId that later Restore, Resolve and replacement calls reuse.
            var pending = JournalPendingRequest.Create(
                new DateTime(2026, 10, 5, 14, 30, 1),
                "Manual", "صيدلية المهندس", lines);
            try
            {
                // A context holding path characters and a source kind other than Manual or
                // OpeningEntry must both fail at construction.
                Reject<ArgumentException>(() => new JournalPendingStore(
                    directory, "../bad", "Manual"));
                Reject<ArgumentException>(() => new JournalPendingStore(
                    directory, context, "SalesInvoice"));

                using (var store = new JournalPendingStore(directory, context, "Manual"))
                {
                    // With no record on disk, Load returns null instead of throwing.
                    Check(store.Load() is null,
                        "Missing recovery must be passive and empty.");
                    // A second store on the same context and kind must fail with IOException while
                    // the first is still open.
                    Reject<IOException>(() =>
                    {
                        using (new JournalPendingStore(directory, context, "Manual")) { }
                    });
                    Reject<ArgumentNullException>(() => store.Save(null));
                    store.Save(pending);
                    Check(store.Load().HasSameContent(pending.Request),
                        "Payload failed roundtrip.");

                    // The raw bytes, read as UTF-8, must contain neither the XML root name nor the
                    // description text, which shows the payload is protected at rest.
                    var bytes = File.ReadAllBytes(file);
                    var visible = Encoding.UTF8.GetString(bytes);
                    Check(!visible.Contains("JournalPending") &&
                        !visible.Contains("صيدلية المهندس"),
                        "Clear business data leaked into the record.");
                    // Saving the same request again must leave the file byte-for-byte identical,
                    // so a retry never rewrites the record.
                    store.Save(pending);
                    Check(bytes.SequenceEqual(File.ReadAllBytes(file)),
                        "Retry rewrote immutable pending record.");
                    // This is a separately created request with equal content but its own
                    // identity, so it must not replace the pending one.
                    Reject<InvalidOperationException>(() => store.Save(
                        JournalPendingRequest.Create(
                            pending.Request.Date, "Manual",
                            pending.Request.Description, lines)));
                    // This has the same SourceId but a changed description, and it must also be
                    // refused.
                    Reject<InvalidOperationException>(() => store.Save(
                        JournalPendingRequest.Restore(
                            new JournalPostRequest(
                                pending.Request.Date, "Manual",
                                pending.Request.SourceId, "changed", lines))));
                    // Resolving an id that does not match the pending record must throw rather
                    // than delete it.
                    Reject<InvalidOperationException>(() => store.Resolve(
                        Guid.NewGuid().ToString("N")));
                    Check(store.Load().HasSameContent(pending.Request),
                        "Rejected replace/resolve damaged pending request.");

                    var corrupt = (byte[])bytes.Clone();
                    // Flips one bit of the middle byte (for a 1000-byte file, byte 500), so
                    // decryption must fail.
                    corrupt[corrupt.Length / 2] ^= 0x40;
                    File.WriteAllBytes(file, corrupt);
                    Reject<CryptographicException>(() => store.Load());
                    // Save must also refuse while the record cannot be decrypted, and the
                    // following check proves the corrupt file was left in place.
                    Reject<CryptographicException>(() => store.Save(pending));
                    Check(corrupt.SequenceEqual(File.ReadAllBytes(file)),
                        "Corruption was silently overwritten.");
                    // Puts the valid record back for the next steps.
                    File.WriteAllBytes(file, bytes);
                    using (var separate = new JournalPendingStore(
                        directory, otherContext, "Manual"))
                    {
                        var otherFile = Path.Combine(directory,
                            otherContext + "-Manual.pending");
                        Check(separate.Load() is null,
                            "Context leaked pending request.");
                        // Copies the first context's record under the other context's name; Load
                        // must fail to decrypt it, so records are bound to their context.
                        File.WriteAllBytes(otherFile, bytes);
                        Reject<CryptographicException>(() => separate.Load());
                        File.Delete(otherFile);
                    }

                    // Same context with a different source kind: a separate file, and a Manual
                    // request cannot be saved through it.
                    using (var opening = new JournalPendingStore(
                        directory, context, "OpeningEntry"))
                    {
                        Check(opening.Load() is null,
                            "Manual and opening stores collided.");
                        Reject<InvalidOperationException>(() =>
                            opening.Save(pending));
                        // Passes a null request description; the restore must keep it null.
                        var openingRequest = JournalPendingRequest.Create(
                            pending.Request.Date, "OpeningEntry", null, lines);
                        opening.Save(openingRequest);
                        Check(opening.Load().HasSameContent(openingRequest.Request),
                            "Null descriptions lost on restore.");
                        opening.Resolve(openingRequest.Request.SourceId);
                    }

                    // A document that declares an external entity in a DTD.
                    var xml = "<!DOCTYPE JournalPending " +
                              "[<!ENTITY x SYSTEM 'file:///nonexistent'>]>" +
                              "<JournalPending>&x;</JournalPending>";
                    // Encrypted with the same entropy the store uses, so decryption succeeds and
                    // only the XML reader can reject it.
                    var malicious = ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(xml),
                        Encoding.UTF8.GetBytes(
                            "PharmacyJournalPending/v1/" + context + "/Manual"),
                        DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(file, malicious);
                    Reject<System.Xml.XmlException>(() => store.Load());
                    // A zero-filled file of this size must surface InvalidDataException; a
                    // CryptographicException would escape Reject and fail the run.
                    File.WriteAllBytes(file, new byte[1114113]);
                    Reject<InvalidDataException>(() => store.Load());
                    File.WriteAllBytes(file, bytes);
                    // Every save, rejected ones included, must leave no temporary files behind.
                    Check(Directory.GetFiles(directory, "*.tmp").Length == 0,
                        "Temporary records leaked.");
                }

                // Opened only after the first store was disposed, which releases the lease; the
                // saved record must survive the reopen.
                using (var reopened = new JournalPendingStore(
                    directory, context, "Manual"))
                {
                    var restored = reopened.Load();
                    Check(restored.HasSameContent(pending.Request),
                        "Reopened store changed identity or payload.");
                    reopened.Resolve(pending.Request.SourceId);
                    Check(reopened.Load() is null,
                        "Accepted pending request was not resolved.");
                    // A second Resolve of an already resolved id must not throw.
                    reopened.Resolve(pending.Request.SourceId);
                }

                using (var currencyStore = new JournalPendingStore(
                    directory, context, "Manual"))
                {
                    // A request saved without a currency is treated as the legacy form.
                    currencyStore.Save(pending);
                    var legacy = currencyStore.Load();
                    Check(legacy.Request.ExpectedSystemCurrencyCode is null,
                        "Legacy file invented a base currency.");
                    var legacyBytes = File.ReadAllBytes(file);
                    // Same SourceId with currency " yer "; a plain Save must not attach a currency
                    // to the legacy record.
                    var correctedNoCurrency =
                        JournalPendingRequest.Restore(new JournalPostRequest(
                            pending.Request.Date, "Manual",
                            pending.Request.SourceId,
                            pending.Request.Description, lines, " yer "));
                    Reject<InvalidOperationException>(() =>
                        currencyStore.Save(correctedNoCurrency));
                    Check(legacyBytes.SequenceEqual(File.ReadAllBytes(file)),
                        "Legacy request was silently assigned a currency.");
                    // Replacement goes only through ReplaceRejected with the loaded legacy
                    // request, and the stored code becomes "YER" (trimmed and upper-cased).
                    currencyStore.ReplaceRejected(legacy, correctedNoCurrency);
                    Check(currencyStore.Load()
                        .HasSameContent(correctedNoCurrency.Request) &&
                        currencyStore.Load().Request.ExpectedSystemCurrencyCode == "YER",
                        "Explicit rejected-request correction lost currency or payload.");
                    var currencyBytes = File.ReadAllBytes(file);
                    // Unprotects the file with the store's entropy to inspect the inner XML: root
                    // version "2" and a ExpectedSystemCurrencyCode element.
                    var recordEntropy = Encoding.UTF8.GetBytes(
                        "PharmacyJournalPending/v1/" + context + "/Manual");
                    var protectedDocument = System.Xml.Linq.XDocument.Parse(
                        Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            currencyBytes, recordEntropy, DataProtectionScope.CurrentUser)));
                    Check((string)protectedDocument.Root.Attribute("version") == "2" &&
                        (string)protectedDocument.Root.Element("ExpectedSystemCurrencyCode")
                            == "YER",
                        "Currency record format is not version2.");
                    Check(!Encoding.UTF8.GetString(currencyBytes).Contains(
                        "ExpectedSystemCurrencyCode"),
                        "Currency metadata leaked in clear text.");
                    // Retrying the corrected request must not rewrite its encrypted record.
                    currencyStore.Save(correctedNoCurrency);
                    Check(currencyBytes.SequenceEqual(
                        File.ReadAllBytes(file)),
                        "Currency retry rewrote its encrypted record.");
                    // The same SourceId with a different currency must be refused.
                    Reject<InvalidOperationException>(() => currencyStore.Save(
                        JournalPendingRequest.Restore(
                            new JournalPostRequest(
                                pending.Request.Date, "Manual",
                                pending.Request.SourceId,
                                pending.Request.Description, lines, "USD"))));
                    // Re-encrypts the current state of the parsed document with valid entropy, so
                    // each tampered variant reaches the format checks rather than failing
                    // decryption.
                    Action protectMalformed = () => File.WriteAllBytes(file,
                        ProtectedData.Protect(
                            Encoding.UTF8.GetBytes(protectedDocument.ToString(
                                System.Xml.Linq.SaveOptions.DisableFormatting)),
                            recordEntropy, DataProtectionScope.CurrentUser));
                    // Version "3" must be rejected.
                    protectedDocument.Root.SetAttributeValue("version", "3");
                    protectMalformed();
                    Reject<InvalidDataException>(() => currencyStore.Load());
                    // Version 2 without the currency element must be rejected.
                    protectedDocument.Root.SetAttributeValue("version", "2");
                    protectedDocument.Root.Element("ExpectedSystemCurrencyCode")
                        .Remove();
                    protectMalformed();
                    Reject<InvalidDataException>(() => currencyStore.Load());
                    // Version 2 whose currency element carries null="1" must be rejected.
                    protectedDocument.Root.Add(new System.Xml.Linq.XElement(
                        "ExpectedSystemCurrencyCode",
                        new System.Xml.Linq.XAttribute("null", "1")));
                    protectMalformed();
                    Reject<InvalidDataException>(() => currencyStore.Load());
                    // After the malformed attempts, restoring the saved bytes must still load
                    // correctly.
                    File.WriteAllBytes(file, currencyBytes);
                    Check(currencyStore.Load().HasSameContent(
                        correctedNoCurrency.Request),
                        "Rejected malformed record damaged valid recovery.");
                    currencyStore.Resolve(correctedNoCurrency.Request.SourceId);
                    // A newly created request with "USD" must round-trip through a fresh record.
                    var freshCurrency = JournalPendingRequest.Create(
                        pending.Request.Date, "Manual",
                        pending.Request.Description, lines, "USD");
                    currencyStore.Save(freshCurrency);
                    Check(currencyStore.Load().HasSameContent(freshCurrency.Request),
                        "Fresh currency snapshot failed encrypted roundtrip.");
                    currencyStore.Resolve(freshCurrency.Request.SourceId);
                }

                // Calling Dispose twice must not throw, but Load, Save and Resolve must then throw
                // ObjectDisposedException.
                var disposed = new JournalPendingStore(directory, context, "Manual");
                disposed.Dispose();
                disposed.Dispose();
                Reject<ObjectDisposedException>(() => disposed.Load());
                Reject<ObjectDisposedException>(() => disposed.Save(pending));
                Reject<ObjectDisposedException>(() => disposed.Resolve(
                    pending.Request.SourceId));
                Console.WriteLine(
                    "PASS: " + checks + " encrypted journal store checks: " +
                    "exact mixed/null payload, exclusive lease, immutable retry, " +
                    "corruption/context/DTD/size rejection, reopened recovery " +
                    "and resolution; no SQL or UI posting.");
            }
            finally
            {
                // Cleanup deletes recursively only when the full path lies under the temp root and
                // the folder name has the test prefix; otherwise it throws instead of deleting.
                var fullDirectory = Path.GetFullPath(directory);
                var temporaryRoot = Path.GetFullPath(Path.GetTempPath());
                if (!fullDirectory.StartsWith(
                    temporaryRoot, StringComparison.OrdinalIgnoreCase) ||
                    !Path.GetFileName(fullDirectory).StartsWith(
                        "PharmacyJournalStore-"))
                    throw new InvalidOperationException(
                        "Owned test cleanup escaped temporary root.");
                if (Directory.Exists(fullDirectory))
                    Directory.Delete(fullDirectory, true);
            }
        }
    }

    internal static class JournalSubmissionStatusQaSelfTests
    {
        /// <summary>
        /// Unlike the first suite, this one does not count checks.
        /// </summary>
        private static void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Passes only when the action throws UnauthorizedAccessException; any other exception
        /// escapes.
        /// </summary>
        private static void Deny(Action action)
        {
            try { action(); }
            catch (UnauthorizedAccessException) { return; }
            throw new InvalidOperationException("Expected recovery authorization rejection.");
        }

        /// <summary>
        /// Polls every 20 ms for up to 8 seconds for any request in the current database that is
        /// blocked by the given session id, and throws TimeoutException if none appears.
        /// </summary>
        private static void WaitBlocked(SqlConnection observer, int blocker)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(8))
            {
                using (var command = new SqlCommand(
                    "SELECT COUNT(*) FROM sys.dm_exec_requests WHERE database_id=DB_ID() AND blocking_session_id=@Blocker",
                    observer))
                {
                    command.Parameters.AddWithValue("@Blocker", blocker);
                    if (Convert.ToInt32(command.ExecuteScalar()) > 0) return;
                }
                System.Threading.Thread.Sleep(20);
            }
            throw new TimeoutException("Recovery reader was not observed waiting for the owned SQL lock.");
        }

        internal static void Verify(string ownerToken, int acceptedId, string user, Action reauthenticate)
        {
            // Returns the owned temporary database name, and both connections are later required
            // to be on it.
            var qaDatabase = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            // Appending "-ABSENT" to the second argument later gives a source with no journal.
            var request = new JournalSubmissionStatusRequest("QAJournalAcceptance", ownerToken);
            var ledgerFixture = GeneralLedgerReadQaSelfTests.Create(ownerToken, acceptedId);
            ledgerFixture.VerifyCurrent();
            ledgerFixture.VerifyPositiveCostCenter(ownerToken, acceptedId);
            ledgerFixture.VerifyConcurrentSnapshot(ownerToken, acceptedId);
            ledgerFixture.VerifyReadPerformance(ownerToken);
            // The session captures the current login, and IsCurrent turns false once
            // reauthentication happens.
            var session = ApplicationServices.CreateJournalSubmissionStatusSession();
            Check(session.IsCurrent && session.ContextKey.Length == 64,
                "Recovery session did not capture authenticated context.");
            Check(session.Service.FindAsync(request, session.Actor, CancellationToken.None)
                .GetAwaiter().GetResult().JournalId == acceptedId,
                "Accepted journal status differs from committed source.");
            Check(!session.Service.FindAsync(
                new JournalSubmissionStatusRequest("QAJournalAcceptance", ownerToken + "-ABSENT"),
                session.Actor, CancellationToken.None).GetAwaiter().GetResult().IsPosted,
                "Absent journal was incorrectly accepted.");
            // A Cashier role under the same user and a Manager under another user must both be
            // denied.
            Deny(() => session.Service.FindAsync(request,
                new OperationActor { UserName = user, UserRole = "Cashier" }, CancellationToken.None)
                .GetAwaiter().GetResult());
            Deny(() => session.Service.FindAsync(request,
                new OperationActor { UserName = "other-user", UserRole = "Manager" }, CancellationToken.None)
                .GetAwaiter().GetResult());
            // Calls the repository directly so that its own record-owner check is exercised
            // without the service.
            var ownerRepository = new SqlJournalSubmissionStatusRepository(Database.CreateConnection);
            Deny(() => ownerRepository.FindAsync(request,
                new OperationActor { UserName = "QA-other-" + ownerToken, UserRole = "Manager" },
                CancellationToken.None).GetAwaiter().GetResult());

            using (var observer = Database.CreateConnection())
            using (var blocker = Database.CreateConnection())
            {
                observer.Open(); blocker.Open();
                Check(observer.Database == qaDatabase && blocker.Database == qaDatabase,
                    "Status fixture escaped its owned database.");
                int blockerSession;
                // The blocker's SPID is what WaitBlocked matches against blocking_session_id.
                using (var command = new SqlCommand("SELECT @@SPID", blocker))
                    blockerSession = Convert.ToInt32(command.ExecuteScalar());
                using (var transaction = blocker.BeginTransaction())
                {
                    // An exclusive table lock held until rollback, so status reads against this
                    // table wait.
                    using (var command = new SqlCommand(
                        "SELECT COUNT_BIG(*) FROM dbo.JournalEntriesTb WITH (TABLOCKX,HOLDLOCK)",
                        blocker, transaction)) command.ExecuteScalar();
                    using (var cts = new CancellationTokenSource())
                    {
                        // Started while the lock is held; after blocking is observed the read must
                        // still be incomplete, and cancelling the token must end it with
                        // OperationCanceledException.
                        var pending = session.Service.FindAsync(request, session.Actor, cts.Token);
                        WaitBlocked(observer, blockerSession);
                        Check(!pending.IsCompleted, "Locked recovery read returned prematurely.");
                        cts.Cancel();
                        var cancelled = false;
                        try { pending.GetAwaiter().GetResult(); }
                        catch (OperationCanceledException) { cancelled = true; }
                        Check(cancelled, "SQL recovery read did not cancel under an observed lock.");
                    }
                    ledgerFixture.VerifyCancellation(observer, blockerSession);
                    // Releasing the lock before the next scenario.
                    transaction.Rollback();
                }

                using (var transaction = blocker.BeginTransaction())
                {
                    using (var command = new SqlCommand(
                        "SELECT COUNT_BIG(*) FROM dbo.JournalEntriesTb WITH (TABLOCKX,HOLDLOCK)",
                        blocker, transaction)) command.ExecuteScalar();
                    // An uncancellable read is left blocked while reauthenticate runs, so it
                    // completes only after the login has changed.
                    var pending = session.Service.FindAsync(request, session.Actor, CancellationToken.None);
                    WaitBlocked(observer, blockerSession);
                    var staleLedgerRead = ledgerFixture.BeginLockedRead(observer, blockerSession);
                    reauthenticate();
                    Check(!session.IsCurrent, "Same-user reauthentication retained old recovery context.");
                    // Rollback lets both blocked reads finish; the status read must then be denied
                    // as stale.
                    transaction.Rollback();
                    Deny(() => pending.GetAwaiter().GetResult());
                    ledgerFixture.VerifyStale(staleLedgerRead);
                }
            }
            var fresh = ApplicationServices.CreateJournalSubmissionStatusSession();
            // A new session for the same user and profile keeps the same ContextKey and can still
            // read the saved status.
            Check(fresh.ContextKey == session.ContextKey && fresh.IsCurrent,
                "Persistent context changed for the same profile/user despite new login revision.");
            Check(fresh.Service.FindAsync(request, fresh.Actor, CancellationToken.None)
                .GetAwaiter().GetResult().JournalId == acceptedId,
                "Fresh session did not recover the saved identity.");
            ledgerFixture.VerifyFresh();
            // After sign-out the previously fresh service must deny access.
            SessionContext.Clear();
            ledgerFixture.VerifySignedOut();
            Deny(() => fresh.Service.FindAsync(request, fresh.Actor, CancellationToken.None)
                .GetAwaiter().GetResult());
            // Signs back in so that later steps run with a valid session.
            reauthenticate();
            ledgerFixture.VerifyFresh();
            Console.WriteLine("PASS owned QA journal recovery status: committed and absent sources, wrong role/user/record owner denial, observed SQL lock cancellation, stale result rejected after same-user reauthentication, fresh recovery and signed-out denial. Reads only; no new journal/audit rows.");
        }
    }
}
