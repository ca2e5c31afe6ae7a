/*
 * Runs in-process checks of session-bound authorization and guarded file publication. Commit gates
 * built from captured session values must reject a later commit once the session is restarted with
 * the same actor, role and id, or once a permission is revoked through an injected snapshot
 * loader. Password hashing has to refuse short passwords at creation while verification still
 * accepts a hash made through the legacy migration path. A general ledger request accepts four
 * added source types and rejects others, and publication guards and leases block Excel and CSV
 * writes under a stale session without touching existing destination files. Require counts passed
 * checks, and RunAll reports that count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Focused self-tests for session security: stale-session commit gates, the password
    /// policy, General Ledger sources and publication leases. Database-free and dialog-free:
    /// everything that needs a live session is driven through the public seams
    /// (CaptureWriteContext / IsCurrent / PublicationLease), and report
    /// destinations are temp files written before the attempt, asserted
    /// unchanged after it, and removed afterwards.
    /// </summary>
    internal static class SessionSecuritySelfTests
    {
        /// <summary>
        /// Counts passed checks for one RunAll; it is static, so it is reset at the start of each
        /// run.
        /// </summary>
        private static int checks;

        /// <summary>
        /// Throws with the given name on failure, and on success increments the count and prints
        /// the name, so the console shows every check passed before a failure.
        /// </summary>
        private static void Require(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException("FAIL: " + name);
            checks++;
            Console.WriteLine("PASS " + name);
        }

        /// <summary>
        /// Returns 0 whenever it finishes; a failure surfaces as an exception from Require, not as
        /// a nonzero result.
        /// </summary>
        internal static int RunAll()
        {
            // The non-session checks run first, and each session check starts its own session and
            // clears it in finally, so none depends on session state left by another.
            checks = 0;
            GeneralLedgerSourceWhitelistAndNaming();
            PasswordMinimumAtCreateKeepsLegacyLogin();
            PublicationGuardRejectsStaleSessionAndPreservesDestination();
            ReportWritersRespectPublicationLease();
            AccountingPeriodCommitRejectsReplacedSession();
            TaxSettingsCommitRejectsReplacedSession();
            QuarantineCommitRejectsReplacedSession();
            CommitGatesHonorCrossProcessRevocation();
            Console.WriteLine("PASS session security fixes: " + checks
                + " checks; no SQL/native input/printing.");
            return 0;
        }

        /// <summary>Quarantine resolution is a permissioned commit. A
        /// captured manager context is rejected after same-actor, same-role
        /// reauthentication.</summary>
        private static void QuarantineCommitRejectsReplacedSession()
        {
            // Starts the session whose values the gate below will capture; the finally clause
            // clears it even if a check throws.
            SessionContext.Start("QA quarantine manager", "Manager", "QA-QUARANTINE");
            try
            {
                long revision = SessionContext.CurrentSessionRevision;
                string actor = SessionContext.CurrentUser;
                string source = Database.ConnectionString;
                // The lambda closes over values read now, so each later call compares this old
                // revision, connection string and actor with whatever session is then current.
                Func<bool> captured = () =>
                    QuarantineResolutionService.IsWriteContextCurrent(
                        revision,
                        source,
                        actor);
                // Sanity control: without this, a gate that always returns false would also pass
                // the rejection check.
                Require(captured(), "Quarantine commit accepts its original authorized session");
                // Same actor, role and id as before; the test expects the new session to differ
                // from the captured one anyway.
                SessionContext.Start(actor, "Manager", "QA-QUARANTINE");
                // Confirms the permission survives reauthentication, so the rejection below comes
                // from the replaced session and not from a lost right.
                Require(PermissionService.CanExecute(
                        AppOperation.ResolveCommercialReturnQuarantine),
                    "Reauthenticated manager retains quarantine permission");
                bool rejected = false;
                try
                {
                    // Commit is expected to throw UnauthorizedAccessException when the predicate
                    // is false; the empty using body means nothing would be committed either way.
                    using (SessionCommitGate.Commit(captured)) { }
                }
                catch (UnauthorizedAccessException) { rejected = true; }
                Require(rejected, "Quarantine commit rejects reauthentication as the same manager");
            }
            finally { SessionContext.Clear(); }
        }

        private static void CommitGatesHonorCrossProcessRevocation()
        {
            SessionContext.Start("QA revocation staff", "Sales", "QA-REVOKE");
            try
            {
                // Injected overrides are captured with each fresh snapshot, so the
                // gate sees a change to the granted flag.
                string operationKey = AppOperation.ResolveCommercialReturnQuarantine.ToString();
                // A captured local: the loader reads it each time it builds a snapshot, so
                // assigning it later changes what the next fresh snapshot contains.
                bool granted = true;
                // Every call builds a new snapshot whose override for the quarantine operation
                // holds the current value of granted, keyed case-insensitively.
                Func<string, EmployeePermissionSnapshot> snapshotLoader = lookup =>
                    new EmployeePermissionSnapshot
                    {
                        IsAvailable = true,
                        Role = "Sales",
                        UserName = "QA revocation staff",
                        EmployeeId = "QA-REVOKE",
                        Overrides = new Dictionary<string, bool>(
                            StringComparer.OrdinalIgnoreCase)
                        {
                            { operationKey, granted }
                        }
                    };
                // A static hook on PermissionService; it is reset to null in the inner finally so
                // later checks use the normal loader.
                PermissionService.SnapshotLoaderForVerification = snapshotLoader;
                try
                {
                    // The first read happens with granted true, which also fills the cached answer
                    // that the next check depends on.
                    Require(PermissionService.CanExecute(
                            AppOperation.ResolveCommercialReturnQuarantine),
                        "Delegated quarantine grant is visible before the revocation");
                    // After this point the cached answer and a fresh snapshot disagree, which is
                    // the situation the following checks separate.
                    granted = false; // cross-process revocation of the same instance
                    // Negative control + RED boundary: inside the 5-second UI
                    // cache window the revocation is still UI-deferred.
                    Require(PermissionService.CanExecute(
                            AppOperation.ResolveCommercialReturnQuarantine),
                        "RED: the five-second UI cache keeps a cross-process revocation invisible inside its window");
                    // The gate values are read after the revocation, so only the permission, not
                    // the session, differs from what the gate expects.
                    long revision = SessionContext.CurrentSessionRevision;
                    string source = Database.ConnectionString;
                    string actor = SessionContext.CurrentUser;
                    // The write-context check must load a fresh snapshot and see granted false,
                    // even though the cached CanExecute above still answers true.
                    Require(!QuarantineResolutionService.IsWriteContextCurrent(
                            revision, source, actor),
                        "Quarantine commit gate rejects a permission revoked by another process");
                    bool rejected = false;
                    try
                    {
                        // The same predicate inside SessionCommitGate must turn that false into an
                        // UnauthorizedAccessException at commit time.
                        using (SessionCommitGate.Commit(() =>
                            QuarantineResolutionService.IsWriteContextCurrent(
                                revision, source, actor))) { }
                    }
                    catch (UnauthorizedAccessException) { rejected = true; }
                    // The fresh-read check that follows confirms CanExecuteFresh bypasses the
                    // cache that still answered true above.
                    Require(rejected, "Quarantine COMMIT is blocked after a cross-process permission revocation");
                    // GREEN: the fresh read honors the revocation immediately.
                    Require(!PermissionService.CanExecuteFresh(
                            AppOperation.ResolveCommercialReturnQuarantine),
                        "GREEN: the fresh read honors the cross-process revocation immediately");
                }
                finally { PermissionService.SnapshotLoaderForVerification = null; }
            }
            finally { SessionContext.Clear(); }
        }

        private static void TaxSettingsCommitRejectsReplacedSession()
        {
            // The finally clause clears this session even if a check inside throws.
            SessionContext.Start("QA tax manager", "Manager", "QA-TAX");
            try
            {
                long revision = SessionContext.CurrentSessionRevision;
                string user = SessionContext.CurrentUser;
                string role = SessionContext.CurrentRole;
                string connection = Database.ConnectionString;
                // This gate also captures the role, so it compares four values against the session
                // current at commit time.
                Func<bool> captured = () => AccountingService.IsTaxSettingsWriteContextCurrent(
                    revision,
                    user,
                    role,
                    connection);
                // Positive control so the rejection below is not an always-false gate.
                Require(captured(), "Tax settings commit accepts its original authorized session");
                // Reuses the captured user and role and the same id, so only the restart itself
                // separates the two sessions.
                SessionContext.Start(user, role, "QA-TAX");
                // Settings access is still granted, so the rejection can be traced to the replaced
                // session.
                Require(PermissionService.CanOpen(AppPermission.Settings),
                    "Reauthenticated manager retains settings access");
                bool rejected = false;
                try
                {
                    // The gate must throw UnauthorizedAccessException, which sets rejected.
                    using (SessionCommitGate.Commit(captured)) { }
                }
                catch (UnauthorizedAccessException) { rejected = true; }
                Require(rejected, "Tax settings commit rejects reauthentication as the same manager");
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>
        /// A context captured for one manager session must fail after another
        /// manager session is started with the same actor and role.
        /// </summary>
        private static void AccountingPeriodCommitRejectsReplacedSession()
        {
            SessionContext.Start("QA period manager", "Manager", "QA-PERIOD");
            try
            {
                string originalConnectionString;
                // Here the service builds the predicate itself and reports through out which
                // connection string it bound to.
                Func<bool> captured = AccountingPeriodService.CaptureWriteContext(
                    out originalConnectionString);
                // The predicate must hold and the reported connection string must match the
                // current one by ordinal comparison.
                Require(captured() && string.Equals(
                        originalConnectionString,
                        Database.ConnectionString,
                        StringComparison.Ordinal),
                    "Accounting period commit guard accepts its original session and database");
                // Identical arguments to the first Start, so actor, role and id all match the
                // captured session.
                SessionContext.Start("QA period manager", "Manager", "QA-PERIOD");
                // The permission check rules out lost rights as the reason for the rejection
                // below.
                Require(PermissionService.CanExecute(AppOperation.ManageAccountingPeriods),
                    "Reauthentication preserves the accounting period permission");
                bool rejected = false;
                try
                {
                    // The gate must throw UnauthorizedAccessException, which sets rejected.
                    using (SessionCommitGate.Commit(captured)) { }
                }
                catch (UnauthorizedAccessException) { rejected = true; }
                Require(rejected, "Accounting period commit rejects a replacement session with the same actor and role");
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>The password policy answers exist and behave, without changing
        /// VerifyPassword — a legacy short password still logs in.</summary>
        private static void PasswordMinimumAtCreateKeepsLegacyLogin()
        {
            bool rejected = false;
            // 'admin12' is seven characters, so HashPassword must throw ArgumentException.
            try { PasswordSecurity.HashPassword("admin12"); }
            catch (ArgumentException) { rejected = true; }
            Require(rejected, "SS-04 create/change rejects a password shorter than 8");
            // Nine characters meet the minimum, and the resulting hash must verify; the
            // needsUpgrade flag is left unchecked.
            string hash = PasswordSecurity.HashPassword("admin1234");
            bool needsUpgrade;
            Require(PasswordSecurity.VerifyPassword("admin1234", hash, out needsUpgrade),
                "SS-04 create/change accepts an 8+ password and it verifies");
            // Hashed through the legacy migration path rather than HashPassword, so no creation
            // minimum applies; VerifyPassword must still accept it.
            string legacyHash = PasswordSecurity.HashLegacyPasswordForMigration("oldpass1");
            Require(PasswordSecurity.VerifyPassword("oldpass1", legacyHash, out needsUpgrade),
                "SS-04 legacy short password still logs in (VerifyPassword has no length floor)");
        }

        /// <summary>The General Ledger request accepts the four added sources,
        /// still rejects an unknown source, names each new source in Arabic, and an
        /// unknown or empty source keeps its raw-code display.</summary>
        private static void GeneralLedgerSourceWhitelistAndNaming()
        {
            // The four source types the ledger request must accept in addition to its earlier
            // ones.
            string[] sources = { "SalesInvoiceCancellation", "CommercialSalesReturn",
                "PurchaseInvoiceCancellation", "QuarantineDisposition" };
            // No database call, no dialog — the ledger GUI is never opened.
            foreach (string source in sources)
            {
                // Each new source is accepted by the request the read path is built from.
                PharmacyManagement.Application.GeneralLedgerReadRequest request =
                    new PharmacyManagement.Application.GeneralLedgerReadRequest(
                        "1000", DateTime.Today.AddDays(-1), DateTime.Today, source,
                        true, true, null);
                // Construction succeeding and SourceType echoing the input is what counts as
                // accepted; account code and dates are fixed valid values.
                Require(request.SourceType == source,
                    "ML-01 general ledger whitelist accepts " + source);
            }
            // Negative control: an unknown source is still rejected by the
            // vocabulary gate, so the whitelist is not "all open".
            bool unknownRejected = false;
            // Negative control: with an unknown source the constructor must throw
            // ArgumentException, proving the list still filters.
            try
            {
                new PharmacyManagement.Application.GeneralLedgerReadRequest(
                    "1000", DateTime.Today.AddDays(-1), DateTime.Today,
                    "UnknownSource", true, true, null);
            }
            catch (ArgumentException) { unknownRejected = true; }
            Require(unknownRejected, "ML-01 general ledger whitelist still rejects an unknown source");
            foreach (string source in sources)
            {
                // Every added source must map to a non-empty display name.
                Require(!string.IsNullOrEmpty(GeneralLedgerForm.GetLedgerSourceArabicName(source)),
                    "ML-01 unified Arabic name exists for " + source);
            }
            // An UNKNOWN or EMPTY source keeps its existing raw-code display.
            Require(GeneralLedgerForm.GetLedgerSourceArabicName("UnknownSource") == null
                    && GeneralLedgerForm.GetLedgerSourceArabicName("") == null,
                "ML-01 unknown/empty source keeps raw display (no forced name)");
        }

        /// <summary>A publication guard captured under one session goes
        /// stale when another session starts, and a rejected Excel publication keeps
        /// the existing destination bytes.</summary>
        private static void PublicationGuardRejectsStaleSessionAndPreservesDestination()
        {
            // The guard below is built under this session and is expected to bind to it.
            SessionContext.Start("guard-user", "Manager", "GUARD-ID");
            // Both constructor arguments are null here; the guard is still expected to be current
            // under the session just started.
            SessionPublicationGuard guard = new SessionPublicationGuard(null, null);
            Require(guard.IsCurrent(), "SS-01 publication guard is current under the captured session");
            string destination = Path.Combine(Path.GetTempPath(),
                "pub-guard-" + Guid.NewGuid().ToString("N") + ".xlsx");
            byte[] sentinel = Encoding.UTF8.GetBytes("SENTINEL-DESTINATION");
            // Writing known bytes first lets the check after the failed publication prove the file
            // was left untouched.
            File.WriteAllBytes(destination, sentinel);
            try
            {
                // Starting a different user's session makes the guard stale; the finally clause
                // below clears it and deletes the file.
                SessionContext.Start("other-user", "Manager", "OTHER-ID");
                Require(!guard.IsCurrent(), "SS-01 publication guard detects a switched session");
                bool leaseRejected = false;
                try
                {
                    // Taking a lease on a stale guard must throw UnauthorizedAccessException
                    // before any using body runs.
                    using (guard.Lease()) { }
                }
                catch (UnauthorizedAccessException) { leaseRejected = true; }
                Require(leaseRejected, "SS-01 stale publication lease is rejected");
                bool writeRejected = false;
                try
                {
                    // The guard's PublicationLease is passed as a method group, so the writer
                    // calls it itself and must abort when it throws.
                    ExcelWorkbookWriter.WriteCompleteFile(SmallTable(), "Sheet", destination, guard.PublicationLease);
                }
                catch (UnauthorizedAccessException) { writeRejected = true; }
                // The write must be refused and the file must still exist with exactly the
                // sentinel bytes, so no partial or truncated output is left.
                Require(writeRejected
                        && File.Exists(destination)
                        && File.ReadAllBytes(destination).SequenceEqual(sentinel),
                    "SS-02 rejected Excel publication preserves the existing destination bytes");
            }
            finally
            {
                SessionContext.Clear();
                // Delete errors are swallowed so cleanup cannot replace a real failure or pass
                // result.
                try { File.Delete(destination); }
                catch { }
            }
        }

        /// <summary>The CSV writer honors a rejecting publication lease and
        /// still writes when no lease is given.</summary>
        private static void ReportWritersRespectPublicationLease()
        {
            string guardedPath = Path.Combine(Path.GetTempPath(),
                "csv-guard-" + Guid.NewGuid().ToString("N") + ".csv");
            // The known file content is what the check compares against after the refused write.
            File.WriteAllText(guardedPath, "SENTINEL", Encoding.UTF8);
            Exception error;
            try
            {
                // TryWriteText reports failure through its return value and the out error rather
                // than by throwing, and the error must be the lease's UnauthorizedAccessException.
                Require(!ReportCsvWriter.TryWriteText(guardedPath, "NEW", out error, RejectingLease)
                        && error is UnauthorizedAccessException
                        && File.ReadAllText(guardedPath, Encoding.UTF8) == "SENTINEL",
                    "SS-02 rejected CSV publication preserves the existing destination");
            }
            finally
            {
                // Cleanup runs whether or not the check passed, and its own errors are ignored.
                try { File.Delete(guardedPath); }
                catch { }
            }
            string openPath = Path.Combine(Path.GetTempPath(),
                "csv-ok-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                // With a null lease the write must succeed, return no error and leave exactly the
                // new text.
                Require(ReportCsvWriter.TryWriteText(openPath, "CONTENT", out error, null)
                        && error == null
                        && File.ReadAllText(openPath, Encoding.UTF8) == "CONTENT",
                    "SS-02 CSV write without a lease still succeeds (backward compatible)");
            }
            finally
            {
                try { File.Delete(openPath); }
                catch { }
            }
        }

        /// <summary>
        /// Always throws, so any writer that acquires this lease before writing must stop without
        /// changing the destination.
        /// </summary>
        private static IDisposable RejectingLease()
        {
            throw new UnauthorizedAccessException("publication rejected by test");
        }

        /// <summary>
        /// One string column and one row give the Excel writer just enough to build a workbook.
        /// </summary>
        private static DataTable SmallTable()
        {
            DataTable table = new DataTable();
            table.Columns.Add("A", typeof(string));
            table.Rows.Add("x");
            return table;
        }
    }
}
