/*
 * Runs in-process self-checks of the pharmacy application's permission rules. Each check throws as
 * soon as a role default, screen override, session identity or connection context is handled
 * differently from what it expects. RunAll chains the Verify methods and then asserts role
 * defaults directly. The other methods open sessions with SessionContext.Start, probe services and
 * call SessionContext.Clear in a finally block so a login does not carry into later checks. Most
 * probes pass blank input, null arguments or precancelled tokens: an authorized call should stop
 * at validation or cancellation, a denied one at UnauthorizedAccessException, and any other
 * outcome is reported as having reached storage. VerifyCurrencyGuardQaReadOnly is the only method
 * here that builds its own SqlConnection, and it rolls back everything it does.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class PermissionSelfTests
    {
        /// <summary>
        /// Each check throws on the first unexpected decision, so a passing run returns normally
        /// and a failing one stops at the first broken rule. The Verify calls come first. The
        /// inline assertions then read role defaults through GetRoleDefault, which takes a role
        /// name with either an AppOperation or an AppPermission.
        /// </summary>
        public static void RunAll()
        {
            LoginThrottleSelfTests.Run();
            VerifyCustomerDirectoryAuthorization();
            VerifyManufacturerAuthorization();
            VerifyMedicineAuthorization();
            VerifyRetainedMedicineRootSession();
            VerifyBarcodeAuthorization();
            VerifyRetainedBarcodeRootSession();
            VerifyPurchaseBarcodeSourceRevocation();
            VerifyEmployeeAdministrationAuthorization();
            VerifyCurrencyOperationAuthorization();
            VerifyCurrencySnapshotAuthorization();
            VerifyQuickSearchSessionPolicy();
            VerifyInventorySessionRevisions();
            VerifyPurchaseOperationAuthorization();
            VerifySalesOperationAuthorization();
            VerifySalesCashierSelection();
            VerifyAccountingOperationAuthorization();
            VerifyInventoryOperationAuthorization();
            VerifyPermissionCacheRefresh();
            VerifyEmployeeIdPermissionCacheKey();
            VerifyVerifiedSessionSecurityStamp();
            // Cashier defaults: posting a sale and maintaining sales customers are granted.
            // Cancellation, commercial returns, quarantine resolution, accounting periods, active
            // ingredients and inventory posting are not.
            AssertAllowed("Cashier sales", PermissionService.GetRoleDefault("Cashier", AppOperation.PostSalesInvoice));
            AssertDenied("Cashier sales cancellation", PermissionService.GetRoleDefault("Cashier", AppOperation.CancelSalesInvoice));
            AssertDenied("Cashier commercial return", PermissionService.GetRoleDefault("Cashier", AppOperation.IssueCommercialSalesReturn));
            AssertDenied("Cashier quarantine resolution", PermissionService.GetRoleDefault("Cashier", AppOperation.ResolveCommercialReturnQuarantine));
            AssertDenied("Cashier accounting periods", PermissionService.GetRoleDefault("Cashier", AppOperation.ManageAccountingPeriods));
            AssertDenied("Cashier active ingredients", PermissionService.GetRoleDefault("Cashier", AppOperation.ManageActiveIngredients));
            AssertDenied("Cashier inventory", PermissionService.GetRoleDefault("Cashier", AppOperation.PostInventoryOperation));
            // Inventory may post purchases and inventory operations and maintain customers, but
            // not manage active ingredients or post accounting entries. Accountant may post
            // journal entries and view reports but not post sales or maintain customers, so
            // customer maintenance differs by role.
            AssertAllowed("Inventory purchase", PermissionService.GetRoleDefault("Inventory", AppOperation.PostPurchaseInvoice));
            AssertAllowed("Inventory operation", PermissionService.GetRoleDefault("Inventory", AppOperation.PostInventoryOperation));
            AssertAllowed("Cashier customer maintenance", PermissionService.GetRoleDefault("Cashier", AppOperation.ManageSalesCustomers));
            AssertAllowed("Inventory customer maintenance", PermissionService.GetRoleDefault("Inventory", AppOperation.ManageSalesCustomers));
            AssertDenied("Accountant customer maintenance", PermissionService.GetRoleDefault("Accountant", AppOperation.ManageSalesCustomers));
            AssertDenied("Inventory active ingredients", PermissionService.GetRoleDefault("Inventory", AppOperation.ManageActiveIngredients));
            AssertDenied("Inventory accounting", PermissionService.GetRoleDefault("Inventory", AppOperation.PostAccountingEntry));
            AssertAllowed("Accountant journal", PermissionService.GetRoleDefault("Accountant", AppOperation.PostAccountingEntry));
            AssertAllowed("Accountant reports", PermissionService.GetRoleDefault("Accountant", AppOperation.ViewAccountingReports));
            AssertDenied("Accountant sales", PermissionService.GetRoleDefault("Accountant", AppOperation.PostSalesInvoice));
            // Screen permissions use the same GetRoleDefault call with an AppPermission instead of
            // an AppOperation. Cashier gets the Sales screen by default but not Accounting.
            AssertAllowed("Cashier sales screen", PermissionService.GetRoleDefault("Cashier", AppPermission.Sales));
            // RequiredPermission(true) is the customer-selection mode and must map to Sales. False
            // is full management and must map to ManageManufacturers. This way, hiding management
            // from a cashier does not also hide picking a customer during a sale.
            if (CustomerSupplierManagementForm.RequiredPermission(true) != AppPermission.Sales
                || CustomerSupplierManagementForm.RequiredPermission(false) != AppPermission.ManageManufacturers)
            {
                throw new InvalidOperationException(
                    "Customer selection and customer management must use separate screen permissions.");
            }

            // ResolveScreenAccess takes the role, the screen and an optional override. Here false
            // denies the management screen to a cashier. The next call passes null, so the
            // cashier's Sales default decides access to the selection screen.
            AssertDenied("Cashier customer management can be hidden",
                PermissionService.ResolveScreenAccess(
                    "Cashier",
                    AppPermission.ManageManufacturers,
                    false));
            AssertAllowed("Customer selection remains available within permitted sales",
                PermissionService.ResolveScreenAccess(
                    "Cashier",
                    CustomerSupplierManagementForm.RequiredPermission(true),
                    null));
            AssertDenied("Cashier accounting screen", PermissionService.GetRoleDefault("Cashier", AppPermission.Accounting));
            // Worked cases for the override argument: false removes a default grant (Cashier,
            // Sales); true adds a missing one (Cashier, Accounting); true is still refused for
            // ManageEmployees and Settings; Manager keeps Sales even when the override is false.
            AssertDenied("Explicit sales screen deny", PermissionService.ResolveScreenAccess("Cashier", AppPermission.Sales, false));
            AssertAllowed("Explicit accounting screen grant", PermissionService.ResolveScreenAccess("Cashier", AppPermission.Accounting, true));
            AssertDenied("Employee administration cannot be delegated", PermissionService.ResolveScreenAccess("Cashier", AppPermission.ManageEmployees, true));
            AssertDenied("Settings cannot be delegated", PermissionService.ResolveScreenAccess("Cashier", AppPermission.Settings, true));
            AssertAllowed("Manager retains screen access", PermissionService.ResolveScreenAccess("Manager", AppPermission.Sales, false));
            // Override keys are "Screen." plus the screen name, so For("Sales") yields
            // "Screen.Sales". The Settings and ManageEmployees keys must stay off the delegable
            // list, which matches the refusals just above.
            if (EmployeeScreenPermissionKeys.For("Sales") != "Screen.Sales"
                || EmployeeScreenPermissionKeys.IsDelegableKey("Screen.Settings")
                || EmployeeScreenPermissionKeys.IsDelegableKey(
                    "Screen.ManageEmployees"))
            {
                throw new InvalidOperationException("Screen override allow-list is inconsistent.");
            }

            // A cashier session is needed because TryGetCurrentUserOverride reads overrides for
            // the current user. The lambda argument supplies the snapshot for that read, which
            // lets the test inject a failure first and then a success.
            SessionContext.Start("qa-permission-lookup", "Cashier", null);
            try
            {
                // The return value says whether an explicit decision was produced. A loader that
                // throws must still give true, with a deny in the out value, rather than an
                // exception or no decision at all.
                AssertAllowed("Failed permission lookup must return an explicit decision",
                    PermissionService.TryGetCurrentUserOverride(
                        "Screen.Sales",
                        out bool lookupResult,
                        _ => throw new InvalidOperationException("simulated read failure")));
                AssertDenied("Failed permission lookup must deny access", lookupResult);
                // A second call after the failure must run the loader again instead of keeping the
                // failed result, so the saved Screen.Sales grant comes back as true.
                AssertAllowed("Permission lookup retries after a failure",
                    PermissionService.TryGetCurrentUserOverride(
                        "Screen.Sales",
                        out lookupResult,
                        _ => new EmployeePermissionSnapshot
                        {
                            IsAvailable = true,
                            Role = "Cashier",
                            Overrides = new Dictionary<string, bool>
                            {
                                ["Screen.Sales"] = true
                            }
                        }));
                AssertAllowed("Successful retry restores the saved grant", lookupResult);
            }
            finally
            {
                // Clearing in finally stops this synthetic cashier login from carrying into the
                // manager loop and later checks, even when an assertion throws.
                SessionContext.Clear();
            }

            // Enum.GetValues walks every defined AppOperation, so any operation added without a
            // Manager default grant makes this loop throw.
            foreach (AppOperation operation in Enum.GetValues(typeof(AppOperation)))
            {
                AssertAllowed("Manager " + operation, PermissionService.GetRoleDefault("Manager", operation));
            }
        }

        /// <summary>
        /// The counter records how often the writer delegate actually runs across logged-out,
        /// non-manager and manager sessions. This shows that ExecuteAuthorizedMutation invokes it
        /// once per authorized call and never for a refused one.
        /// </summary>
        private static void VerifyCurrencyOperationAuthorization()
        {
            int writes = 0;
            Action write = () => writes++;
            try
            {
                SessionContext.Clear();
                // The logged-out state is checked first, with the default expected write count of
                // zero.
                VerifyCurrencyDenied(write, "Unauthenticated", ref writes);

                // Unknown is an unrecognised role name and must be denied like the three known
                // non-manager roles. Each iteration calls Start again without clearing first.
                foreach (string role in new[]
                    { "Cashier", "Accountant", "Inventory", "Unknown" })
                {
                    SessionContext.Start("permission-preview", role, null);
                    VerifyCurrencyDenied(write, role, ref writes);
                }

                // The three names are treated as manager aliases. Each runs the writer once and
                // must then get past authorization in SaveCurrency(null), which shows up as the
                // ArgumentNullException from input validation.
                foreach (string role in new[] { "Manager", "Admin", "مدير" })
                {
                    SessionContext.Start("permission-preview", role, null);
                    AssertAllowed("Currency " + role, CurrencyWorkspaceService.CanManageCurrencies);
                    CurrencyWorkspaceService.ExecuteAuthorizedMutation(write);
                    try
                    {
                        CurrencyWorkspaceService.SaveCurrency(null);
                    }
                    catch (ArgumentNullException)
                    {
                        // continue moves on to the next alias. Reaching the throw below means
                        // SaveCurrency(null) returned normally. Any other exception type
                        // propagates out of the method and ends the run.
                        continue;
                    }
                    throw new InvalidOperationException(
                        "Manager currency save must reach existing input validation.");
                }
                // Three manager aliases each run the writer once, so the count must be exactly 3.
                // The denied calls before them must have left it at 0.
                if (writes != 3)
                {
                    throw new InvalidOperationException("Currency writer was executed incorrectly.");
                }

                SessionContext.Clear();
                // Passing 3 as the expected total shows that no further write ran once the session
                // ended.
                VerifyCurrencyDenied(write, "Logged out", ref writes, 3);
            }
            finally
            {
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Checks one denied scenario three ways: the CanManageCurrencies flag,
        /// ExecuteAuthorizedMutation and SaveCurrency. expectedWrites lets a caller that has
        /// already seen authorized writes pass the running total, for example 3 after the manager
        /// loop.
        /// </summary>
        private static void VerifyCurrencyDenied(
            Action write,
            string scenario,
            ref int writes,
            int expectedWrites = 0)
        {
            AssertDenied("Currency " + scenario, CurrencyWorkspaceService.CanManageCurrencies);
            bool writeDenied = false;
            try
            {
                CurrencyWorkspaceService.ExecuteAuthorizedMutation(write);
            }
            catch (UnauthorizedAccessException)
            {
                writeDenied = true;
            }
            // A missing UnauthorizedAccessException, or any change in the counter, means that in a
            // denied session the writer ran or the refusal took another path.
            if (!writeDenied || writes != expectedWrites)
            {
                throw new InvalidOperationException(
                    "Unauthorized currency writer reached: " + scenario);
            }

            // SaveCurrency gets null on purpose. UnauthorizedAccessException rather than
            // ArgumentNullException shows that the permission check comes before argument
            // validation. An ArgumentNullException here escapes the method and fails the run.
            writeDenied = false;
            try
            {
                CurrencyWorkspaceService.SaveCurrency(null);
            }
            catch (UnauthorizedAccessException)
            {
                writeDenied = true;
            }
            if (!writeDenied)
            {
                throw new InvalidOperationException(
                    "Currency save authorization must precede validation: " + scenario);
            }
        }

        /// <summary>
        /// Requests the whole sales customer directory with three mismatched identities, first
        /// while logged out and then under a Manager login named customer-read-test. All six calls
        /// must be refused.
        /// </summary>
        private static void VerifyCustomerDirectoryAuthorization()
        {
            try
            {
                SessionContext.Clear();
                foreach (bool active in new[] { false, true })
                {
                    if (active)
                    {
                        SessionContext.Start("customer-read-test", "Manager", null);
                    }
                    // The identities are null, a different user claiming Manager, and the
                    // logged-in user name claiming Cashier while the session is Manager. The
                    // service therefore has to match both name and role against the session
                    // instead of accepting the caller's actor.
                    foreach (OperationActor identity in new[]
                    {
                        null,
                        new OperationActor { UserName = "other", UserRole = "Manager" },
                        new OperationActor
                        {
                            UserName = "customer-read-test",
                            UserRole = "Cashier"
                        }
                    })
                    {
                        try
                        {
                            // The returned task is not awaited, so the check passes only when the
                            // call itself throws the refusal. A call that returns a task without
                            // throwing falls through to the throw below.
                            ApplicationServices.SalesCustomers.GetAllAsync(
                                identity,
                                CancellationToken.None);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            continue;
                        }
                        throw new InvalidOperationException(
                            "Customer directory accepted an unauthorized session identity.");
                    }
                }
            }
            finally
            {
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Runs against a real database but only reads. The name check rejects any catalog without
        /// a QA-style suffix, the first guard calls pass no connection, and every command that uses
        /// the connection runs in one transaction rolled back in finally.
        /// </summary>
        public static void VerifyCurrencyGuardQaReadOnly(string server, string database)
        {
            // Lowercasing makes the suffix match case-insensitive, so a name ending in _QA passes.
            // A null database becomes an empty string and is rejected, as is any name that has qa
            // or test only somewhere other than the end.
            string normalized = (database ?? string.Empty).ToLowerInvariant();
            if (!normalized.EndsWith("_qa")
                && !normalized.EndsWith("_test")
                && !normalized.EndsWith("_sandbox"))
            {
                throw new InvalidOperationException(
                    "Explicit QA suffix required before reading currency guard.");
            }

            // With a null expected code and no connection, the guard must return without error.
            // The loop then checks that a blank code and an 11-character code are rejected while
            // connection and transaction are still null.
            ImportedInvoiceApprovalGuard.EnsureDraftCurrency(null, null, null);
            foreach (string invalid in new[] { " ", new string('X', 11) })
            {
                bool rejected = false;
                try
                {
                    ImportedInvoiceApprovalGuard.EnsureDraftCurrency(null, null, invalid);
                }
                catch (InvalidOperationException)
                {
                    rejected = true;
                }
                if (!rejected)
                {
                    throw new Exception("Invalid expected currency reached SQL.");
                }
            }

            // The connection uses Windows authentication and a five-second connect timeout.
            // ApplicationName labels the connection as this read-only guard check.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = database,
                IntegratedSecurity = true,
                ConnectTimeout = 5,
                ApplicationName = "Pharmacy.CurrencyGuard.ReadOnly"
            };
            using (var connection = new SqlConnection(builder.ConnectionString))
            {
                connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        string code;
                        using (var select = new SqlCommand(
                            "SELECT TOP (1) CurrencyCode FROM dbo.CurrencySettingsTb "
                            + "WHERE IsSystemCurrency=1 ORDER BY CurrencyId;",
                            connection,
                            transaction))
                        {
                            // No row, or a NULL value, ends up as an empty string after Trim,
                            // which the length check rejects. Codes longer than 10 characters are
                            // also refused, matching the 11-character case rejected earlier.
                            code = (Convert.ToString(select.ExecuteScalar()) ?? string.Empty).Trim();
                        }
                        if (code.Length == 0 || code.Length > 10)
                        {
                            throw new Exception("QA has no valid system code for currency guard comparison.");
                        }
                        // The stored code must pass, and so must the same code lowercased with a
                        // space on each side. For example, USD becomes " usd ", which shows the
                        // guard trims and ignores case.
                        ImportedInvoiceApprovalGuard.EnsureDraftCurrency(
                            connection, transaction, code);
                        ImportedInvoiceApprovalGuard.EnsureDraftCurrency(
                            connection, transaction, " " + code.ToLowerInvariant() + " ");

                        // Picks a code that always differs from the system one: QAF normally, or
                        // QAQ if the system code is QAF in any letter case.
                        string different = string.Equals(code, "QAF", StringComparison.OrdinalIgnoreCase)
                            ? "QAQ" : "QAF";
                        bool stale = false;
                        try
                        {
                            ImportedInvoiceApprovalGuard.EnsureDraftCurrency(
                                connection, transaction, different);
                        }
                        catch (InvalidOperationException ex)
                        {
                            // Only this exact message counts as the stale-draft rejection. An
                            // InvalidOperationException with any other text leaves stale false and
                            // fails the check.
                            stale = ex.Message
                                == "تغيرت عملة النظام منذ إعداد المسودة. افتح فاتورة جديدة بالعملة الصحيحة؛ لا يحدث تحويل تلقائي.";
                        }
                        if (!stale)
                        {
                            throw new Exception("Stale draft currency not rejected by actual SQL guard.");
                        }
                        // EnsureCurrency must reject the same mismatched code with its own
                        // message, so both guards are checked against the one stored code.
                        bool distinct = false;
                        try
                        {
                            ImportedInvoiceApprovalGuard.EnsureCurrency(
                                connection, transaction, different);
                        }
                        catch (InvalidOperationException ex)
                        {
                            distinct = ex.Message
                                == "عملة الفاتورة المستوردة لا تطابق عملة النظام الحالية؛ لا يحدث تحويل تلقائي.";
                        }
                        if (!distinct)
                        {
                            throw new Exception("Imported currency guard compatibility lost.");
                        }
                        // XACT_STATE() returns 1 while the transaction is active and committable.
                        // Any other value means a rejected guard call doomed or ended the
                        // transaction.
                        using (var state = new SqlCommand("SELECT XACT_STATE();", connection, transaction))
                        {
                            if (Convert.ToInt32(state.ExecuteScalar()) != 1)
                            {
                                throw new Exception("Currency rejection damaged read-only transaction.");
                            }
                        }
                    }
                    finally
                    {
                        // Rollback runs whether or not a check throws, so nothing done in this
                        // transaction persists after the method.
                        transaction.Rollback();
                    }
                }
            }
            Console.WriteLine(
                "PASS QA currency guard: actual HOLDLOCK read, matching code/trim/case accepted, "
                + "stale expected code rejected, import compatibility, invalid/null contract and "
                + "healthy transaction; SELECT-only with rollback; PersistentWrites=0. "
                + "This does not issue or cancel a financial invoice.");
        }

        /// <summary>
        /// Each factory builds one read or posting session under the current login and returns a
        /// pair: Item1 re-checks the session's context and Item2 performs a load. The loop shows
        /// that a session created before a logout or a same-identity relogin refuses both, while a
        /// newly created one works until the next logout.
        /// </summary>
        private static void VerifyInventorySessionRevisions()
        {
            var cases = new Func<Tuple<Action, Action>>[]
            {
                () =>
                {
                    InventoryStockReadSession session =
                        ApplicationServices.CreateInventoryStockReadSession();
                    return Tuple.Create<Action, Action>(
                        session.EnsureContext,
                        () => session.LoadAsync(
                            null, CancellationToken.None).GetAwaiter().GetResult());
                },
                () =>
                {
                    HomeOperationalAlertReadSession session =
                        ApplicationServices.CreateHomeOperationalAlertReadSession();
                    return Tuple.Create<Action, Action>(
                        session.EnsureContext,
                        () => session.LoadAsync(CancellationToken.None)
                            .GetAwaiter().GetResult());
                },
                () =>
                {
                    InventoryAlertReadSession session =
                        ApplicationServices.CreateInventoryAlertReadSession();
                    return Tuple.Create<Action, Action>(
                        session.EnsureContext,
                        () => session.LoadAsync(5, 90, CancellationToken.None).GetAwaiter().GetResult());
                },
                () =>
                {
                    InventoryAlertReadSession session =
                        ApplicationServices.CreateInvoiceInventoryAlertReadSession();
                    return Tuple.Create<Action, Action>(
                        session.EnsureContext,
                        () => session.LoadAsync(5, 90, CancellationToken.None).GetAwaiter().GetResult());
                },
                () =>
                {
                    InventoryOperationalReportReadSession session =
                        ApplicationServices.CreateInventoryOperationalReportReadSession();
                    return Tuple.Create<Action, Action>(
                        session.EnsureContext,
                        () => session.LoadMovementSummaryAsync(
                            null, CancellationToken.None).GetAwaiter().GetResult());
                },
                () =>
                {
                    InventoryIntegrityReadSession session =
                        ApplicationServices.CreateInventoryIntegrityReadSession();
                    return Tuple.Create<Action, Action>(
                        session.EnsureContext,
                        () => session.LoadAsync(CancellationToken.None)
                            .GetAwaiter().GetResult());
                },
                () =>
                {
                    var session = ApplicationServices.CreateInventoryPostingSession();
                    return Tuple.Create<Action, Action>(
                        session.EnsureContext,
                        () => session.LoadMedicinesAsync(CancellationToken.None)
                            .GetAwaiter().GetResult());
                }
            };

            try
            {
                // Posting sessions created before and after a logout and login with the same user,
                // role and employee must share a context key. The older session must still refuse
                // to post, so an equal key alone does not permit a write.
                SessionContext.Start("inventory-revision", "Manager", "INVENTORY-E1");
                var pendingBeforeReauth = ApplicationServices.CreateInventoryPostingSession();
                SessionContext.Clear();
                SessionContext.Start("inventory-revision", "Manager", "INVENTORY-E1");
                var pendingAfterReauth = ApplicationServices.CreateInventoryPostingSession();
                AssertAllowed(
                    "Pending recovery context key remains stable across valid reauthentication",
                    pendingBeforeReauth.ContextKey == pendingAfterReauth.ContextKey);
                bool postingGuarded = false;
                try
                {
                    // Only an InvalidOperationException from the session created before the
                    // relogin counts as guarded. Any other exception escapes and fails the run.
                    pendingBeforeReauth.PostAsync(new InventoryPostRequest(
                        InventoryPostKind.OpeningStock,
                        "REVISION-NO-SQL", "REVISION-NO-SQL", 1, 1m,
                        "revision guard verification")).GetAwaiter().GetResult();
                }
                catch (InvalidOperationException)
                {
                    postingGuarded = true;
                }
                AssertAllowed("Old posting session cannot send a write after relogin", postingGuarded);

                foreach (var factory in cases)
                {
                    // Worked sequence per factory: log in, create, Item1 passes; log out and log
                    // in again as the same identity; old Item1 and Item2 both throw
                    // InvalidOperationException; a new session passes Item1; log out; the new
                    // session's Item1 then throws.
                    SessionContext.Start("inventory-revision", "Manager", "INVENTORY-E1");
                    Tuple<Action, Action> old = factory();
                    // Calling EnsureContext right after creation shows the session started out
                    // valid, so the later failure comes from the relogin and not from a faulty
                    // session.
                    old.Item1();

                    SessionContext.Clear();
                    SessionContext.Start("inventory-revision", "Manager", "INVENTORY-E1");
                    bool guarded = false;
                    try { old.Item1(); }
                    catch (InvalidOperationException) { guarded = true; }
                    AssertAllowed("Inventory session cannot revive after same-identity reauthentication", guarded);

                    guarded = false;
                    try { old.Item2(); }
                    catch (InvalidOperationException) { guarded = true; }
                    AssertAllowed("Stale inventory read rejected before validation or SQL", guarded);

                    Tuple<Action, Action> fresh = factory();
                    fresh.Item1();
                    SessionContext.Clear();
                    guarded = false;
                    try { fresh.Item1(); }
                    catch (InvalidOperationException) { guarded = true; }
                    AssertAllowed(
                        "Logout invalidates fresh inventory session", guarded);
                }
            }
            finally
            {
                SessionContext.Clear();
            }
            Console.WriteLine(
                "PASS inventory root session revision: stock, alerts, home SystemMonitor "
                + "alerts, invoice alerts, movement summary/turnover, integrity and posting "
                + "reads; same-identity relogin/logout rejected before SQL, new session "
                + "usable; no writes.");
        }

        /// <summary>
        /// Quick search sessions take a connection-string provider. The method checks which roles
        /// and screen grants make a session current, that the actor given to SearchAsync must match
        /// the login, and that any change of login, employee, user, role or profile string ends the
        /// session.
        /// </summary>
        private static void VerifyQuickSearchSessionPolicy()
        {
            // The provider lambdas capture this local variable, so a later reassignment of profile
            // changes what every existing session's provider returns.
            string profile =
                "Data Source=.;Initial Catalog=PharmacyManagement_qa;Integrated Security=True";
            try
            {
                SessionContext.Clear();
                MedicineQuickSearchSession loggedOut = ApplicationServices.CreateMedicineQuickSearchSession(() => profile);
                AssertDenied("Search session requires login", loggedOut.IsCurrent);
                RequireQuickSearchDenied(loggedOut);
                foreach (string role in new[]
                    { "Cashier", "Pharmacist", "Inventory",
                        "Accountant", "Unknown" })
                {
                    // Each pair is the Sales and Purchases screen grant: neither, Sales only, or
                    // Purchases only. Five roles times three pairs gives the 15 combinations
                    // reported at the end.
                    foreach (bool[] grants in new[]
                        { new[] { false, false }, new[] { true, false }, new[] { false, true } })
                    {
                        SessionContext.Start("search-policy", role, "SEARCH-E1");
                        SeedQuickSearchGrants(role, grants[0], grants[1]);
                        MedicineQuickSearchSession session =
                            ApplicationServices.CreateMedicineQuickSearchSession(() => profile);
                        // Worked cases: Cashier with Sales granted gives true; Cashier with
                        // neither grant gives false; Unknown gives false whatever its grants,
                        // because IsKnown fails.
                        bool expected = EmployeeRoles.IsKnown(role) && (grants[0] || grants[1]);
                        if (session.IsCurrent != expected)
                        {
                            throw new Exception("Quick search ignored explicit screen grants: " + role);
                        }
                        if (expected)
                        {
                            RequireQuickSearchCancelled(session);
                        }
                        else
                        {
                            RequireQuickSearchDenied(session);
                        }
                        // Three forged variants follow: a different user name with the session
                        // role, the session user claiming Manager, and forceNull, which passes a
                        // null actor. All must be refused whether or not the session itself is
                        // current.
                        RequireQuickSearchDenied(session, new OperationActor { UserName = "spoof", UserRole = role });
                        RequireQuickSearchDenied(session, new OperationActor
                        {
                            UserName = "search-policy", UserRole = "Manager"
                        });
                        RequireQuickSearchDenied(session, forceNull: true);
                        // Clearing cached overrides before seeding both grants as false lets the
                        // revoked snapshot take effect. The session created earlier must then stop
                        // being current and refuse searches.
                        PermissionService.ClearCachedOverrides();
                        SeedQuickSearchGrants(role, false, false);
                        AssertDenied("Revoked quick search grants", session.IsCurrent);
                        RequireQuickSearchDenied(session);
                    }
                }
                // Manager aliases need no seeded grants. Each pass tests one live session against
                // relogin, profile change, employee change, user change, role change and logout.
                foreach (string role in new[] { "Manager", "Admin", "مدير" })
                {
                    SessionContext.Start("search-policy", role, "SEARCH-E1");
                    MedicineQuickSearchSession session =
                        ApplicationServices.CreateMedicineQuickSearchSession(() => profile);
                    AssertAllowed("Manager quick search alias", session.IsCurrent);
                    RequireQuickSearchCancelled(session);
                    SessionContext.Clear();
                    SessionContext.Start("search-policy", role, "SEARCH-E1");
                    AssertDenied("Same-user relogin cannot revive old quick search session", session.IsCurrent);
                    RequireQuickSearchDenied(session);

                    session = ApplicationServices.CreateMedicineQuickSearchSession(() => profile);
                    AssertAllowed("Fresh login creates usable quick search session", session.IsCurrent);
                    RequireQuickSearchCancelled(session);
                    // Appending to the captured string changes what the provider returns, so the
                    // session must report not current even though the login is unchanged.
                    profile += ";Application Name=ChangedProfile";
                    AssertDenied("Changed connection profile invalidates quick search", session.IsCurrent);
                    RequireQuickSearchDenied(session);
                    // Restoring the original string means the following checks vary only the
                    // employee, user name, role or login state, and not the profile.
                    profile = "Data Source=.;Initial Catalog=PharmacyManagement_qa;Integrated Security=True";

                    // Start is called again without Clear, changing only the employee id from
                    // SEARCH-E1 to SEARCH-E2. The next two Start calls change only the user name
                    // and then only the role.
                    SessionContext.Start("search-policy", role, "SEARCH-E2");
                    AssertDenied("Changed employee invalidates quick search", session.IsCurrent);
                    RequireQuickSearchDenied(session);
                    SessionContext.Start("other-user", role, "SEARCH-E1");
                    AssertDenied("Changed user invalidates quick search", session.IsCurrent);
                    RequireQuickSearchDenied(session);
                    SessionContext.Start("search-policy", "Cashier", "SEARCH-E1");
                    AssertDenied("Changed role invalidates quick search", session.IsCurrent);
                    RequireQuickSearchDenied(session);
                    SessionContext.Clear();
                    AssertDenied("Logout invalidates quick search", session.IsCurrent);
                    RequireQuickSearchDenied(session);
                }
            }
            finally
            {
                SessionContext.Clear();
            }
            Console.WriteLine(
                "PASS quick search root policy: 15 role/grant combinations, manager aliases, "
                + "forged/null actor, revoked grants, employee/user/role/logout/profile changes. "
                + "Real root/PermissionService, synthetic permission cache/profile provider, "
                + "precancelled reads; no SQL/config writes or interactive login.");
        }

        /// <summary>
        /// Seeds overrides for the current user by running a lookup whose loader returns the given
        /// Sales and Purchases grants under the given role. The lookup's own decision is discarded.
        /// </summary>
        private static void SeedQuickSearchGrants(string role, bool sales, bool purchases)
        {
            PermissionService.TryGetCurrentUserOverride(
                "Screen.Sales",
                out bool _,
                _ => new EmployeePermissionSnapshot
                {
                    IsAvailable = true,
                    Role = role,
                    Overrides = new Dictionary<string, bool>
                    {
                        ["Screen.Sales"] = sales,
                        ["Screen.Purchases"] = purchases
                    }
                });
        }

        /// <summary>
        /// A precancelled token lets an authorized search show it passed the permission check.
        /// OperationCanceledException is the expected outcome, an UnauthorizedAccessException
        /// propagates and fails the run, and a normal return is reported as reaching storage.
        /// </summary>
        private static void RequireQuickSearchCancelled(MedicineQuickSearchSession session)
        {
            using var token = new CancellationTokenSource();
            token.Cancel();
            try
            {
                session.Service.SearchAsync(
                    string.Empty, session.Actor, token.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            throw new Exception("Authorized precancelled quick search reached storage.");
        }

        /// <summary>
        /// Actor choice: forceNull sends null; otherwise the supplied actor is used, or the
        /// session's own actor when none is given. This works because ?: binds more loosely than
        /// ??.
        /// </summary>
        private static void RequireQuickSearchDenied(
            MedicineQuickSearchSession session,
            OperationActor actor = null,
            bool forceNull = false)
        {
            try
            {
                session.Service.SearchAsync(
                    string.Empty, forceNull ? null : actor ?? session.Actor, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
            throw new Exception("Denied quick search root session reached storage.");
        }

        /// <summary>
        /// Currency snapshot reads must be refused when logged out, with a null actor, for a
        /// different user, and for the right user claiming a higher role. The matching cashier
        /// actor must be accepted, which the cancellation exception shows instead of a refusal.
        /// </summary>
        private static void VerifyCurrencySnapshotAuthorization()
        {
            try
            {
                SessionContext.Clear();
                VerifyCurrencySnapshotDenied(new OperationActor
                {
                    UserName = "currency-reader", UserRole = "Manager"
                });

                SessionContext.Start("currency-reader", "Cashier", null);
                VerifyCurrencySnapshotDenied(null);
                VerifyCurrencySnapshotDenied(new OperationActor
                {
                    UserName = "other", UserRole = "Cashier"
                });
                VerifyCurrencySnapshotDenied(new OperationActor
                {
                    UserName = "currency-reader", UserRole = "Manager"
                });

                using var token = new CancellationTokenSource();
                token.Cancel();
                try
                {
                    ApplicationServices.CurrencyRead
                        .GetSystemCurrencySnapshotAsync(new OperationActor
                        {
                            UserName = "currency-reader", UserRole = "Cashier"
                        }, token.Token)
                        .GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    // return leaves the method from inside the try, so the outer finally still
                    // clears the session.
                    return;
                }
                throw new Exception("Authorized canceled currency read reached storage.");
            }
            finally
            {
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Only UnauthorizedAccessException counts as denied. A normal return means the request was
        /// served, and any other exception propagates.
        /// </summary>
        private static void VerifyCurrencySnapshotDenied(OperationActor actor)
        {
            try
            {
                ApplicationServices.CurrencyRead
                    .GetSystemCurrencySnapshotAsync(actor, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
            throw new Exception("Unauthenticated or forged currency snapshot request reached storage.");
        }

        /// <summary>
        /// Barcode lookups must be refused when logged out, when an Accountant's screen grant is
        /// seeded as false, and for a mismatched user, a null actor, or Admin claimed during a
        /// Manager login. Seeded cashier and manager-alias logins must reach blank-barcode handling
        /// and get null back.
        /// </summary>
        private static void VerifyBarcodeAuthorization()
        {
            try
            {
                SessionContext.Clear();
                VerifyBarcodeDenied(new OperationActor
                {
                    UserName = "barcode-test", UserRole = "Manager"
                });
                SessionContext.Start("barcode-test", "Accountant", null);
                SeedBarcodePermission("Accountant", false);
                VerifyBarcodeDenied(new OperationActor
                {
                    UserName = "barcode-test", UserRole = "Accountant"
                });
                SessionContext.Start("barcode-test", "Manager", null);
                VerifyBarcodeDenied(new OperationActor
                {
                    UserName = "other", UserRole = "Manager"
                });
                VerifyBarcodeDenied(null);
                // Admin is allowed in the loop below, yet claiming it while the session role is
                // Manager is still a mismatch and must be denied.
                VerifyBarcodeDenied(new OperationActor
                {
                    UserName = "barcode-test", UserRole = "Admin"
                });
                foreach (string role in new[] { "Cashier", "Manager", "Admin",
                    "مدير" })
                {
                    SessionContext.Start("barcode-test", role, null);
                    SeedBarcodePermission(role, true);
                    // A single space is used as the barcode so that the authorized path ends at
                    // blank-input handling. A non-null result would mean data came back for an
                    // empty code.
                    if (ApplicationServices.MedicineSearch.FindByBarcodeAsync(
                            " ", new OperationActor
                            {
                                UserName = "barcode-test",
                                UserRole = role
                            }, CancellationToken.None)
                            .GetAwaiter().GetResult() is not null)
                    {
                        throw new Exception("Authorized empty barcode invented data.");
                    }
                }

                // The cashier's explicit grant is revoked again.
                SessionContext.Start("barcode-test", "Cashier", null);
                SeedBarcodePermission("Cashier", false);
                VerifyBarcodeDenied(new OperationActor
                {
                    UserName = "barcode-test", UserRole = "Cashier"
                });
            }
            finally
            {
                SessionContext.Clear();
            }
            Console.WriteLine("PASS barcode root policy: logout, denied screen, forged user/role/null denied; "
                + "cashier with synthetic cached screen grant/manager aliases reach blank validation, no SQL.");
        }

        /// <summary>
        /// Keeps a service obtained under one login and shows it stops working once the same
        /// account logs in again or logs out, while a service fetched again from
        /// ApplicationServices works. The barcode-session part does the same for a changed
        /// connection source.
        /// </summary>
        private static void VerifyRetainedBarcodeRootSession()
        {
            try
            {
                SessionContext.Start("barcode-retained", "Manager", null);
                SeedBarcodePermission("Manager", true);
                OperationActor actor = new OperationActor
                {
                    UserName = "barcode-retained",
                    UserRole = "Manager"
                };
                IMedicineSearchService service = ApplicationServices.MedicineSearch;
                if (service.FindByBarcodeAsync(" ", actor, CancellationToken.None)
                    .GetAwaiter().GetResult() is not null)
                {
                    throw new Exception("Blank barcode invented data.");
                }

                // Starting the same account again, even with the grant seeded again, must retire
                // the service captured above.
                SessionContext.Start("barcode-retained", "Manager", null);
                SeedBarcodePermission("Manager", true);
                bool revoked = false;
                try
                {
                    service.FindByBarcodeAsync(" ", actor, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                catch (UnauthorizedAccessException)
                {
                    revoked = true;
                }
                if (!revoked) throw new Exception("Retained barcode root survived same-account relogin.");
                // Reading MedicineSearch again after the relogin gives a root bound to the new
                // login, so the same actor is accepted and the blank barcode still returns null.
                if (ApplicationServices.MedicineSearch.FindByBarcodeAsync(" ", actor, CancellationToken.None)
                    .GetAwaiter().GetResult() is not null)
                {
                    throw new Exception("Fresh barcode root invented data.");
                }

                // The source lambda captures this variable. Switching it to another database name
                // changes the session's connection context without a new login.
                string source = "Server=.;Database=barcode_a_sandbox;Integrated Security=true;";
                MedicineQuickSearchSession scanner = ApplicationServices
                    .CreateMedicineBarcodeSession(() => source, AppPermission.Sales);
                if (!scanner.IsCurrent)
                {
                    throw new Exception("Fresh barcode connection context rejected.");
                }
                source = "Server=.;Database=barcode_b_sandbox;Integrated Security=true;";
                revoked = false;
                try
                {
                    scanner.Service.FindByBarcodeAsync(" ", actor, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                catch (UnauthorizedAccessException)
                {
                    revoked = true;
                }
                // Both conditions are needed: the search must be refused, and IsCurrent must also
                // report false after the source change.
                if (!revoked || scanner.IsCurrent)
                {
                    throw new Exception("Old barcode connection context survived source change.");
                }

                // Logout must also retire the service kept from the first login, which was already
                // refused after the relogin. This shows Clear on its own is enough to end it.
                SessionContext.Clear();
                revoked = false;
                try
                {
                    service.FindByBarcodeAsync(" ", actor, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                catch (UnauthorizedAccessException)
                {
                    revoked = true;
                }
                if (!revoked) throw new Exception("Retained barcode root survived logout.");
            }
            finally
            {
                SessionContext.Clear();
            }
            Console.WriteLine("PASS retained barcode root: same-account relogin/logout rejected; "
                + "fresh root valid; blank validation only, no SQL.");
        }
    }
}
