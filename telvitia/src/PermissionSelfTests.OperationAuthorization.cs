/*
 * Exercises the application's authorization gates in process. It checks that guarded services,
 * operations and read sessions refuse a caller before any input validation, connection or storage
 * work. Each test opens a session through SessionContext, may seed the permission cache by calling
 * PermissionService.TryGetCurrentUserOverride with an in-memory snapshot loader, then calls the
 * target with null or placeholder input. The outcome is judged by exception type:
 * UnauthorizedAccessException means denied, and ArgumentNullException means the caller got past
 * authorization to validation. SessionContext and the permission cache are shared static state, so
 * a snapshot is seeded after its session is started, and each test clears the session in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class PermissionSelfTests
    {
        /// <summary>
        /// Checks that a purchase barcode read session is tied to the connection source it saw when
        /// created. Once the source changes, the session stays invalid even if the source is
        /// restored, and its reads are refused with UnauthorizedAccessException before any SQL. A
        /// newly created session is current and honours an already cancelled token.
        /// </summary>
        private static void VerifyPurchaseBarcodeSourceRevocation()
        {
            try
            {
                // A manager session lets both read sessions be created, so the only thing that
                // should revoke the old one is the source change.
                SessionContext.Start("owned-purchase-source", "Manager", null);
                const string screen = "Screen.Purchases";
                // The loader ignores the id it is given and always grants Screen.Purchases, so the
                // seeded cache holds an explicit grant for this session.
                Func<string, EmployeePermissionSnapshot> managerPermissions = _ => new EmployeePermissionSnapshot
                {
                    IsAvailable = true,
                    Role = "Manager",
                    Overrides = new Dictionary<string, bool>
                    {
                        [screen] = true
                    }
                };
                bool permission;
                // The returned decision is discarded; the call is made only to load the snapshot
                // into the permission cache for the current session.
                PermissionService.TryGetCurrentUserOverride(screen, out permission, managerPermissions);

                const string sourceA = "Server=purchase.invalid;Database=source_a_sandbox;Integrated Security=true;Connect Timeout=1;";
                // The factory lambda captures the local variable, not its value, so reassigning
                // source below changes what the session sees the next time it asks.
                var source = sourceA;
                PurchaseBarcodeReadSession oldSession = ApplicationServices.CreatePurchaseBarcodeReadSession(() => source);
                AssertAllowed("Fresh purchase barcode root", oldSession.IsCurrent);
                // Only the database name differs from sourceA, and that alone is expected to make
                // IsCurrent false.
                source = "Server=purchase.invalid;Database=source_b_sandbox;Integrated Security=true;Connect Timeout=1;";
                AssertDenied("Changed purchase barcode source", oldSession.IsCurrent);
                source = sourceA; // Restored A cannot extend the old session incarnation.
                AssertDenied("Old purchase barcode root must remain invalid", oldSession.IsCurrent);
                // Covers both read services exposed by the session, with an empty name filter, a
                // non-Latin search term and a short barcode. Results are never inspected because
                // each call must throw first; GetAwaiter().GetResult() rethrows a task's exception
                // as is, not wrapped in AggregateException.
                Action[] oldReads = new[]
                {
                    new Action(() => oldSession.Medicines.GetNamesAsync(string.Empty, oldSession.Actor, CancellationToken.None).GetAwaiter().GetResult()),
                    new Action(() => oldSession.Medicines.FindAsync("عربي", oldSession.Actor, CancellationToken.None).GetAwaiter().GetResult()),
                    new Action(() => oldSession.Barcode.FindByBarcodeAsync("001", oldSession.Actor, CancellationToken.None).GetAwaiter().GetResult())
                };
                foreach (Action oldRead in oldReads)
                {
                    // Any exception other than UnauthorizedAccessException escapes the loop and
                    // fails the test outright; a normal return leaves the flag false and
                    // AssertAllowed reports the failure.
                    bool deniedBeforeSql = false;
                    try { oldRead(); }
                    catch (UnauthorizedAccessException) { deniedBeforeSql = true; }
                    AssertAllowed("Invalid purchase barcode root denied before SQL", deniedBeforeSql);
                }

                // Built from the same restored source value, which shows that revocation belongs
                // to the old session object rather than to the source string.
                PurchaseBarcodeReadSession freshSession = ApplicationServices.CreatePurchaseBarcodeReadSession(() => source);
                AssertAllowed("Renewed purchase barcode root", freshSession.IsCurrent);
                using (var cancellation = new CancellationTokenSource())
                {
                    // The token is cancelled before the call, so the read must notice cancellation
                    // up front; catching OperationCanceledException also covers
                    // TaskCanceledException, which derives from it.
                    cancellation.Cancel();
                    bool cancelledBeforeSql = false;
                    try { freshSession.Medicines.GetNamesAsync(string.Empty, freshSession.Actor, cancellation.Token).GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { cancelledBeforeSql = true; }
                    AssertAllowed("Fresh purchase read honors cancellation before SQL", cancelledBeforeSql);
                }
            }
            finally
            {
                SessionContext.Clear();
            }

            // Printed only after the try block completed, so a failed assertion or an unexpected
            // exception skips it.
            Console.WriteLine("PASS purchase barcode source lifetime: observed source change stays revoked after restore; all three old reads denied before SQL; fresh root usable; no SQL/config writes.");
        }

        /// <summary>
        /// Seeds the permission cache with a snapshot of the given role whose Screen.Sales override
        /// is set to granted, and throws the lookup result away. Like the other seeding calls in
        /// this file, it is meant to follow SessionContext.Start.
        /// </summary>
        private static void SeedBarcodePermission(string role, bool granted)
        {
            bool permission;
            PermissionService.TryGetCurrentUserOverride("Screen.Sales", out permission, _ => new EmployeePermissionSnapshot
            {
                IsAvailable = true,
                Role = role,
                Overrides = new Dictionary<string, bool> { ["Screen.Sales"] = granted }
            });
        }

        /// <summary>
        /// Passes only when the barcode lookup refuses the actor with UnauthorizedAccessException.
        /// Any other exception propagates, and a normal return falls through to the generic
        /// exception at the end.
        /// </summary>
        private static void VerifyBarcodeDenied(OperationActor actor)
        {
            try
            {
                ApplicationServices.MedicineSearch.FindByBarcodeAsync(" ", actor, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (UnauthorizedAccessException)
            {
                return; // Denied before empty-input or SQL work.
            }
            // Reached only when the lookup returned without throwing.
            throw new Exception("Unauthorized barcode reached validation/storage.");
        }
        /// <summary>
        /// Walks the medicine service through logged-out, wrong-role, forged-role, wrong-user and
        /// null-actor cases, expecting every call to be refused. It then confirms that a matching
        /// actor in each manager role gets as far as argument validation.
        /// </summary>
        private static void VerifyMedicineAuthorization()
        {
            try
            {
                // Starting logged out shows that an actor claiming Manager is refused when no
                // session backs the claim.
                SessionContext.Clear();
                VerifyMedicineDenied(new OperationActor { UserName = "medicine-test", UserRole = "Manager" });
                SessionContext.Start("medicine-test", "Accountant", null);
                VerifyMedicineDenied(new OperationActor { UserName = "medicine-test", UserRole = "Accountant" });
                // The actor claims Manager while the session is Accountant, so the role carried by
                // the actor must not win over the session's role.
                VerifyMedicineDenied(new OperationActor { UserName = "medicine-test", UserRole = "Manager" });

                // The test expects each of these three role strings, including the non-Latin one,
                // to be accepted as a manager role.
                foreach (string managerRole in new[] { "Manager", "Admin", "مدير" })
                {
                    SessionContext.Start("medicine-test", managerRole, null);
                    // The role matches, but a user name that differs from the session's must still
                    // be refused.
                    VerifyMedicineDenied(new OperationActor { UserName = "other", UserRole = managerRole });
                    VerifyMedicineDenied(null);
                    var actor = new OperationActor { UserName = "medicine-test", UserRole = managerRole };
                    bool reachedValidation = false;
                    // Create with a null entity separates the two outcomes: ArgumentNullException
                    // shows authorization passed and validation ran, while
                    // UnauthorizedAccessException would escape and fail the test.
                    try { ApplicationServices.Medicines.Create(null, actor); }
                    catch (ArgumentNullException) { reachedValidation = true; }
                    if (!reachedValidation)
                        throw new InvalidOperationException("Authorized medicine create did not reach input validation.");
                }
            }
            finally { SessionContext.Clear(); }
            Console.WriteLine("PASS medicine session identity, forged role/user, logout, read/write/barcode denial and authorized manager aliases; no SQL.");
        }

        /// <summary>
        /// Checks that a medicine service instance obtained under one session cannot be reused
        /// after the same account logs in again or logs out, while a newly fetched instance works
        /// for the new session.
        /// </summary>
        private static void VerifyRetainedMedicineRootSession()
        {
            try
            {
                SessionContext.Start("medicine-retained", "Manager", null);
                var actor = new OperationActor { UserName = "medicine-retained", UserRole = "Manager" };
                // Held in a local so the very same instance can be tried again after the session
                // changes.
                IMedicineService retained = ApplicationServices.Medicines;
                // Only ArgumentNullException is swallowed, so this confirms the retained instance
                // was authorized under the first session; an UnauthorizedAccessException here
                // would escape and fail the test.
                try { retained.Create(null, actor); } catch (ArgumentNullException) { }

                SessionContext.Start("medicine-retained", "Manager", null); // Same account, new session revision.
                // All six write methods, synchronous and asynchronous, are tried against the
                // retained instance with the same actor that was valid a moment earlier.
                Action[] denied = new Action[]
                {
                    () => retained.Create(null, actor),
                    () => retained.Update(null, actor),
                    () => retained.Delete(null, actor),
                    () => retained.CreateAsync(null, actor).GetAwaiter().GetResult(),
                    () => retained.UpdateAsync(null, actor).GetAwaiter().GetResult(),
                    () => retained.DeleteAsync(null, actor).GetAwaiter().GetResult()
                };
                foreach (Action operation in denied)
                {
                    bool rejected = false;
                    try { operation(); } catch (UnauthorizedAccessException) { rejected = true; }
                    if (!rejected) throw new InvalidOperationException("Retained medicine root survived same-account relogin.");
                }
                bool freshReachedValidation = false;
                // ApplicationServices.Medicines is read again here, and the test expects it to
                // yield an instance bound to the new session revision.
                try { ApplicationServices.Medicines.Create(null, actor); }
                catch (ArgumentNullException) { freshReachedValidation = true; }
                if (!freshReachedValidation)
                    throw new InvalidOperationException("Fresh medicine root did not reach validation.");

                // After logout the retained instance must be refused too, not only after relogin.
                SessionContext.Clear();
                bool loggedOut = false;
                try { retained.Create(null, actor); } catch (UnauthorizedAccessException) { loggedOut = true; }
                if (!loggedOut) throw new InvalidOperationException("Retained medicine root survived logout.");
            }
            finally { SessionContext.Clear(); }
            Console.WriteLine("PASS retained medicine root: six writes denied after same-account relogin; fresh root reaches validation; logout rejected; no SQL.");
        }

        /// <summary>
        /// Requires every listed medicine read, barcode generation and write to throw
        /// UnauthorizedAccessException for the given actor under the current session.
        /// FindByNameAsync, GetAllAsync and GetCompanyNamesAsync are called without awaiting, so
        /// for them only a denial thrown during the call itself counts. The other async calls are
        /// blocked on with GetAwaiter().GetResult().
        /// </summary>
        private static void VerifyMedicineDenied(OperationActor actor)
        {
            Action[] operations = new Action[]
            {
                () => ApplicationServices.Medicines.FindByNameAsync("دواء", actor, CancellationToken.None),
                () => ApplicationServices.Medicines.GetAll(actor),
                () => ApplicationServices.Medicines.GetCompanyNames(actor),
                () => ApplicationServices.Medicines.GetAllAsync(actor, CancellationToken.None),
                () => ApplicationServices.Medicines.GetCompanyNamesAsync(actor, CancellationToken.None),
                () => ApplicationServices.Medicines.GenerateAvailableBarcode(null, actor),
                () => ApplicationServices.Medicines.GenerateAvailableBarcodeAsync(null, actor, CancellationToken.None).GetAwaiter().GetResult(),
                () => ApplicationServices.Medicines.CreateAsync(null, actor).GetAwaiter().GetResult(),
                () => ApplicationServices.Medicines.UpdateAsync(null, actor).GetAwaiter().GetResult(),
                () => ApplicationServices.Medicines.DeleteAsync(null, actor).GetAwaiter().GetResult(),
                () => ApplicationServices.Medicines.Create(null, actor),
                () => ApplicationServices.Medicines.Update(null, actor),
                () => ApplicationServices.Medicines.Delete(null, actor)
            };
            foreach (Action operation in operations)
            {
                // A denied operation moves on to the next; any other exception propagates
                // unchanged, and a normal return reaches the throw below.
                try { operation(); }
                catch (UnauthorizedAccessException) { continue; }
                throw new InvalidOperationException("Unauthorized medicine request reached validation/storage.");
            }
        }

        /// <summary>
        /// Applies the medicine test's pattern to the manufacturer service: logged out, wrong role,
        /// forged role and wrong user are refused, and a matching Manager reaches Create's null
        /// check.
        /// </summary>
        private static void VerifyManufacturerAuthorization()
        {
            try
            {
                SessionContext.Clear();
                VerifyManufacturerDenied(new OperationActor { UserName = "test", UserRole = "Manager" });
                SessionContext.Start("test", "Accountant", null);
                VerifyManufacturerDenied(new OperationActor { UserName = "test", UserRole = "Accountant" });
                VerifyManufacturerDenied(new OperationActor { UserName = "test", UserRole = "Manager" });
                SessionContext.Start("test", "Manager", null);
                VerifyManufacturerDenied(new OperationActor { UserName = "other", UserRole = "Manager" });
                // Returning from the catch still runs the finally block, so the session is cleared
                // on success as well; the throw after it runs only if Create returned normally.
                try { ApplicationServices.Manufacturers.Create(null, new OperationActor { UserName = "test", UserRole = "Manager" }); }
                catch (ArgumentNullException) { return; }
                throw new InvalidOperationException("Manager supplier access did not reach validation.");
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>
        /// Expects the manufacturer list and all three writes to be refused for the actor;
        /// GetAllAsync is not awaited, so only a denial thrown during the call counts for it.
        /// </summary>
        private static void VerifyManufacturerDenied(OperationActor actor)
        {
            Action[] operations =
            {
                () => ApplicationServices.Manufacturers.GetAllAsync(actor, CancellationToken.None),
                () => ApplicationServices.Manufacturers.Create(null, actor),
                () => ApplicationServices.Manufacturers.Update(null, actor),
                () => ApplicationServices.Manufacturers.Delete(null, actor)
            };
            foreach (Action operation in operations)
            {
                try { operation(); }
                catch (UnauthorizedAccessException) { continue; }
                throw new InvalidOperationException("Unauthorized supplier operation was accepted.");
            }
        }
        /// <summary>
        /// Checks that cached permissions are keyed by the session's employee id rather than by
        /// user name alone. Two sessions sharing a user name but with different ids must each load
        /// their own snapshot.
        /// </summary>
        private static void VerifyEmployeeIdPermissionCacheKey()
        {
            try
            {
                string loadedId = string.Empty;
                // The loader records the id it was asked for, which is how the test learns which
                // identity the permission service used.
                Func<string, EmployeePermissionSnapshot> load = id =>
                {
                    loadedId = id;
                    return new EmployeePermissionSnapshot
                    {
                        IsAvailable = true,
                        Role = "Cashier",
                        Overrides = new Dictionary<string, bool>
                        {
                            ["Screen.Sales"] = true
                        }
                    };
                };

                SessionContext.Start("same-name", "Cashier", "EMP-7");
                bool granted;
                PermissionService.TryGetCurrentUserOverride(
                    "Screen.Sales", out granted, load, 100);
                AssertAllowed("Permission lookup used the verified EmpId", granted && loadedId == "EMP-7");

                SessionContext.Start("same-name", "Cashier", "EMP-8");
                // Tick 101 is one tick after the load at 100, well inside the 5000-tick lifetime
                // exercised in VerifyPermissionCacheRefresh. So loadedId becoming EMP-8 has to
                // come from a lookup for the new id, not from expiry.
                PermissionService.TryGetCurrentUserOverride(
                    "Screen.Sales", out granted, load, 101);
                AssertAllowed(
                    "A different EmpId cannot reuse the same-name cache",
                    granted && loadedId == "EMP-8");

                SessionContext.Clear();
                // Reading Length means the test also expects CurrentEmployeeId to be an empty
                // string after logout, not null.
                AssertAllowed("Logout clears the stable identity", SessionContext.CurrentEmployeeId.Length == 0);
            }
            finally { SessionContext.Clear(); }
        }
        // Security regression: a complete login snapshot must remain bound to the active
        // in-process session, not merely to the employee database identity.
        private static void VerifyVerifiedSessionSecurityStamp()
        {
            try
            {
                // The same four inputs are recomputed further down with only the credential string
                // changed, giving the stamp a session must not accept.
                string stamp = EmployeeSecurityStamp.Compute(
                    "STAMP-1", "verified-stamp-user", "PBKDF2$original", "Manager");
                var snapshot = new EmployeePermissionSnapshot
                {
                    IsAvailable = true, Role = "Manager", UserName = "verified-stamp-user",
                    EmployeeId = "STAMP-1", SecurityStamp = stamp,
                    Overrides = new Dictionary<string, bool>()
                };
                long sessionRevision = SessionContext.CurrentSessionRevision;
                // The loader returns the same snapshot object every time, so the in-place changes
                // further down are what the permission service sees on any later load.
                Func<string, EmployeePermissionSnapshot> load = _ => snapshot;
                SessionContext.StartAuthenticated(
                    "verified-stamp-user", "Manager", "STAMP-1", Database.ConnectionString, sessionRevision,
                    false, false, true, stamp);
                bool ignored;
                // The override result is ignored; the call loads the snapshot, with its stamp and
                // role, into the cache for this session.
                PermissionService.TryGetCurrentUserOverride(
                    "__SessionIdentity__", out ignored, load);
                AssertAllowed("A verified unchanged account retains manager access",
                    PermissionService.CanOpen(AppPermission.Settings));

                // Only the credential string changes, so the stamp no longer matches the one the
                // session started with. The test expects Settings access to be withdrawn without
                // restarting the session.
                snapshot.SecurityStamp = EmployeeSecurityStamp.Compute(
                    "STAMP-1", "verified-stamp-user", "PBKDF2$changed", "Manager");
                AssertDenied(
                    "A cross-process password/security-stamp change revokes a verified session",
                    PermissionService.CanOpen(AppPermission.Settings));

                // Restoring the original stamp before changing the role isolates the role check,
                // so the denial that follows can only come from the role mismatch.
                snapshot.SecurityStamp = stamp;
                snapshot.Role = "Cashier";
                AssertDenied(
                    "A cross-process role change revokes a verified manager session",
                    PermissionService.CanOpen(AppPermission.Settings));
            }
            finally { SessionContext.Clear(); }
        }
        // Security regression: saved permission decisions must expire deterministically.
        // A failed refresh must fail closed and retry instead of honoring stale access.
        private static void VerifyPermissionCacheRefresh()
        {
            try
            {
                SessionContext.Start("permission-refresh-test", "Cashier", null);
                const string screen = "Screen.Sales";
                int reads = 0;
                bool savedVerdict = true;
                // The loader counts calls and reads savedVerdict at call time, so the test can
                // change the stored decision and see exactly when the service reloads.
                Func<string, EmployeePermissionSnapshot> read = _ =>
                {
                    reads++;
                    return new EmployeePermissionSnapshot
                    {
                        IsAvailable = true,
                        Role = "Cashier",
                        Overrides = new Dictionary<string, bool> { [screen] = savedVerdict }
                    };
                };
                bool granted;
                // The last argument is a tick value supplied by the test, so expiry is driven by
                // these numbers instead of by waiting.
                PermissionService.TryGetCurrentUserOverride(screen, out granted, read, 100);
                AssertAllowed("Initial saved grant", granted);
                savedVerdict = false; // A later change is intentionally delayed until TTL expiry.
                // Tick 5099 is 4999 after the load at 100, so the cached grant is still used,
                // reads stays at 1 and the changed verdict is not yet visible.
                PermissionService.TryGetCurrentUserOverride(screen, out granted, read, 5099);
                AssertAllowed("One permission read within cache lifetime", reads == 1);
                // Tick 5100 is exactly 5000 after the load, which the test treats as expired: the
                // snapshot is reloaded and the new false verdict is returned.
                PermissionService.TryGetCurrentUserOverride(screen, out granted, read, 5100);
                AssertDenied("Expired permission grant refreshed to deny", granted);
                AssertAllowed("Expired permission snapshot reloaded", reads == 2);

                // Repair the snapshot, force expiry, then simulate SQL/settings failure.
                savedVerdict = true;
                // Tick 10100 is 5000 after the reload at 5100, forcing a third read that brings
                // back the grant.
                PermissionService.TryGetCurrentUserOverride(screen, out granted, read, 10100);
                AssertAllowed("Saved grant restored before failure simulation", granted && reads == 3);
                // At 15100, another 5000 later, the loader throws. The test expects a true return
                // with granted false, an explicit deny, rather than reporting no override and
                // leaving the decision to the role.
                bool initialized = PermissionService.TryGetCurrentUserOverride(
                    screen, out granted,
                    _ => throw new InvalidOperationException("simulated refresh failure"), 15100);
                AssertAllowed("Failed refresh returns an explicit decision rather than role fallback", initialized);
                AssertDenied("Failed refresh discards a previous grant", granted);
                // One tick after the failure the working loader is consulted again, so a failed
                // load is not kept for a full lifetime.
                PermissionService.TryGetCurrentUserOverride(screen, out granted, read, 15101);
                AssertAllowed("Failed refresh retries immediately", granted && reads == 4);
                SessionContext.Clear();

                SessionContext.Start("permission-wrap-test", "Cashier", null);
                // 2147481647 is 2000 below int.MaxValue, so adding 4999 or 5000 below overflows
                // and, in C#'s default unchecked arithmetic, wraps to a negative int. The test
                // expects elapsed time to be measured across the wrap as before: 4999 ticks
                // cached, 5000 expired.
                int tickAfterWrap = 2147481647;
                PermissionService.TryGetCurrentUserOverride(screen, out granted, read, tickAfterWrap);
                // The count is taken after the load rather than assumed, since earlier steps
                // already advanced reads.
                int readsAfterAuthoritativeLoad = reads;
                savedVerdict = false;
                PermissionService.TryGetCurrentUserOverride(screen, out granted, read, tickAfterWrap + 4999);
                AssertAllowed("Tick wrap preserves unexpired cache", granted && reads == readsAfterAuthoritativeLoad);
                PermissionService.TryGetCurrentUserOverride(screen, out granted, read, tickAfterWrap + 5000);
                AssertDenied("Tick wrap does not extend an expired grant", granted);
                AssertAllowed("Tick wrap reloads exactly once at expiry", reads == readsAfterAuthoritativeLoad + 1);
            }
            finally { SessionContext.Clear(); }
        }

        // Security regression test: the inventory application operation must verify
        // the current user's persisted permission row instead of trusting a caller
        // supplied operator name. No UI controls or database records are created.
        private static void VerifyInventoryOperationAuthorization()
        {
            // Each call passes the same caller-supplied operator name, which must not count as
            // proof of who is acting.
            Action[] operations =
            {
                () => InventoryService.ApplyOpeningStock("permission-test", 1, "Permission verification"),
                () => InventoryService.ApplyAdjustment("permission-test", 1, "Permission verification"),
                () => InventoryService.ApplyManualReceipt("permission-test", 1, 1m, "Permission verification"),
                () => InventoryService.ApplyManualIssue("permission-test", 1, 1m, "Permission verification")
            };

            try
            {
                SessionContext.Clear();
                foreach (Action operation in operations)
                    ExpectOperationDenied(operation, "Unauthenticated inventory operation");

                // An Inventory role session whose snapshot sets the inventory operation key to
                // false, seeded before the second round of calls.
                SessionContext.Start("permission-inventory-test", "Inventory", null);
                // The override key is the enum member's name as produced by ToString.
                string inventoryOperation = AppOperation.PostInventoryOperation.ToString();
                Func<string, EmployeePermissionSnapshot> denied = _ => new EmployeePermissionSnapshot
                {
                    IsAvailable = true,
                    Role = "Inventory",
                    Overrides = new Dictionary<string, bool>
                    {
                        [AppOperation.PostInventoryOperation.ToString()] = false
                    }
                };
                bool ignored;
                PermissionService.TryGetCurrentUserOverride(inventoryOperation, out ignored, denied);
                foreach (Action operation in operations)
                    ExpectOperationDenied(operation, "Explicitly denied inventory operation");
            }
            finally
            {
                SessionContext.Clear();
            }
        }

        // Security regression test: accounting operations must authorize the current
        // authenticated session before any payload validation or database access.
        // No ledger, voucher, employee, account, or permission row is persisted.
        private static void VerifyAccountingOperationAuthorization()
        {
            // Arguments are nulls, zeros and placeholder strings; the calls are expected to be
            // refused before any of them is examined.
            Action[] operations =
            {
                () => AccountingService.CreateJournalEntry(DateTime.Today, "Manual", null,
                    "Permission test", null),
                () => AccountingService.CreateVoucher("ReceiptExternal", DateTime.Today,
                    "Permission test", "1000", 0m, null,
                    "1000", null, null),
                () => AccountingService.SaveAccount(null, null, null, null, true),
                () => AccountingService.DeleteAccount(null)
            };

            try
            {
                SessionContext.Clear();
                foreach (Action operation in operations)
                    ExpectOperationDenied(operation, "Unauthenticated accounting operation");

                SessionContext.Start("permission-accounting-test", "Accountant", null);
                string postEntry = AppOperation.PostAccountingEntry.ToString();
                // The snapshot denies three operation keys at once. The test expects all four
                // accounting calls to be refused under it, although only one key is queried to
                // seed it.
                Func<string, EmployeePermissionSnapshot> denied = _ => new EmployeePermissionSnapshot
                {
                    IsAvailable = true,
                    Role = "Accountant",
                    Overrides = new Dictionary<string, bool>
                    {
                        [AppOperation.PostAccountingEntry.ToString()] = false,
                        [AppOperation.PostCashVoucher.ToString()] = false,
                        [AppOperation.ManageChartOfAccounts.ToString()] = false
                    }
                };
                bool ignored;
                PermissionService.TryGetCurrentUserOverride(postEntry, out ignored, denied);
                foreach (Action operation in operations)
                    ExpectOperationDenied(operation, "Explicitly denied accounting operation");
            }
            finally { SessionContext.Clear(); }
        }

        // Security regression test: concrete application operations must reject an
        // unauthenticated caller before preview, type switches, or SQL access. The
        // explicit-deny scenario uses an in-memory snapshot and no writable controls.
        private static void VerifySalesOperationAuthorization()
        {
            // The delegates construct a new operation object on each call, so no instance state
            // carries over between attempts.
            Action issue = () => new SalesInvoiceOperation().Issue(null);
            Action cancel = () => new SalesInvoiceCancellationOperation().Cancel(null);
            try
            {
                SessionContext.Clear();
                ExpectOperationDenied(issue, "Unauthenticated sale");
                ExpectOperationDenied(cancel, "Unauthenticated cancellation");

                SessionContext.Start("permission-sales-test", "Cashier", null);
                string postKey = AppOperation.PostSalesInvoice.ToString();
                string cancelKey = AppOperation.CancelSalesInvoice.ToString();
                // Both sales keys are explicitly false for this Cashier session.
                Func<string, EmployeePermissionSnapshot> deniedByDefault = _ => new EmployeePermissionSnapshot
                {
                    IsAvailable = true,
                    Role = "Cashier",
                    Overrides = new Dictionary<string, bool>
                    {
                        [postKey] = false,
                        [cancelKey] = false
                    }
                };
                bool ignored;
                PermissionService.TryGetCurrentUserOverride(postKey, out ignored, deniedByDefault);
                ExpectOperationDenied(issue, "Explicitly denied sale");
                ExpectOperationDenied(cancel, "Explicitly denied cancellation");

                // In a Manager session with no seeded snapshot, both operations are expected to
                // pass authorization and stop at the null-argument check, so the Cashier's deny
                // does not carry into this session.
                SessionContext.Start("permission-sales-manager", "Manager", null);
                foreach (Action operation in new[] { issue, cancel })
                {
                    bool reachedValidation = false;
                    try { operation(); }
                    catch (ArgumentNullException) { reachedValidation = true; }
                    AssertAllowed("Manager reaches sales operation input validation", reachedValidation);
                }
            }
            finally { SessionContext.Clear(); }
        }
        // Security regression: the cashier is verified by the manager login path. A
        // mutable combo cannot promote an ordinary cashier to another cashbox employee.
        private static void VerifySalesCashierSelection()
        {
            try
            {
                // A cashier whose session employee id is EMP-7 may select its own id, which must
                // not throw.
                SessionContext.Start("cashier-selection-check", "Cashier", "EMP-7");
                SalesInvoiceOperation.EnsureCashierSelection("EMP-7");
                ExpectOperationDenied(() => SalesInvoiceOperation.EnsureCashierSelection("EMP-8"),
                    "Cashier cannot allocate another employee's cashbox");

                SessionContext.Start("manager-selection-check", "Manager", "EMP-M");
                SalesInvoiceOperation.EnsureCashierSelection("EMP-8"); // Manager allocation is permitted.
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>
        /// Runs the operation and reports the scenario as failed through AssertAllowed unless it
        /// threw UnauthorizedAccessException. Any other exception propagates, so a call that got
        /// through to validation surfaces as that exception.
        /// </summary>
        private static void ExpectOperationDenied(Action operation, string scenario)
        {
            bool denied = false;
            try
            {
                operation();
            }
            catch (System.UnauthorizedAccessException)
            {
                denied = true;
            }
            AssertAllowed(scenario, denied);
        }

        // Security regression: both UI callers share this operation. The invalid
        // Cashier override must deny before validation, storage, or ledger work.
        private static void VerifyPurchaseOperationAuthorization()
        {
            // The connection factory records that it was called and then throws, so any attempt to
            // reach SQL sets the flag and stops the operation.
            bool connectionRequested = false;
            var operation = new PurchaseInvoiceOperation(() =>
            {
                connectionRequested = true;
                throw new InvalidOperationException("Authorization test must not open SQL.");
            });
            try
            {
                SessionContext.Clear();
                ExpectPurchaseDenied(operation, "Unauthenticated purchase");
                SessionContext.Start("permission-purchase-test", "Cashier", null);
                string key = AppOperation.PostPurchaseInvoice.ToString();
                Func<string, EmployeePermissionSnapshot> denied = _ => new EmployeePermissionSnapshot
                {
                    IsAvailable = true,
                    Role = "Cashier",
                    Overrides = new Dictionary<string, bool> { [key] = false }
                };
                bool ignored;
                PermissionService.TryGetCurrentUserOverride(key, out ignored, denied);
                ExpectPurchaseDenied(operation, "Explicitly denied purchase");
                // A Manager session with no deny override is expected to pass authorization and
                // stop at Issue's null check.
                SessionContext.Start("permission-manager-test", "Manager", null);
                bool reachedValidation = false;
                try { operation.Issue(null); }
                catch (ArgumentNullException) { reachedValidation = true; }
                AssertAllowed("Authorized purchase reaches input validation", reachedValidation);
                // Checked last so it covers every call above, including the authorized one that
                // stopped at validation.
                AssertDenied("Denied purchase never requests SQL", connectionRequested);
            }
            finally { SessionContext.Clear(); }
        }
        /// <summary>
        /// Has the same contract as ExpectOperationDenied, fixed to PurchaseInvoiceOperation.Issue
        /// with a null argument.
        /// </summary>
        private static void ExpectPurchaseDenied(PurchaseInvoiceOperation operation, string scenario)
        {
            bool denied = false;
            try { operation.Issue(null); }
            catch (System.UnauthorizedAccessException) { denied = true; }
            AssertAllowed(scenario, denied);
        }
    }
}
