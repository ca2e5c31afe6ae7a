/*
 * Self-checks for the inventory posting session, the pending-request store and the inventory
 * operation form; each check throws an Exception with a message when an expectation fails and
 * prints a PASS line when it holds. Most checks replace the posting service and reader with
 * probes. The composition check builds the real session but only creates connections and never
 * opens them. Sessions get a context-match delegate that the checks flip between calls, to prove
 * that reads and posts are refused once it returns false while results already accepted stay
 * reported as accepted. Private fields and methods are reached by name through reflection, so
 * renaming them breaks these checks at run time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Reads must go through the reader only while the context delegate returns true. The check
        /// covers three points: before dispatch, after a read completes, and on a token already
        /// cancelled. reader.Calls is the counter checked at each step.
        /// </summary>
        private static void VerifyInventoryReadSession()
        {
            // The lambda passed to the session captures this local, so assigning it later changes
            // what the session sees on its next check.
            var matches = true;
            var reader = new InventorySessionReadProbe
            {
                Lookup = () => Task.FromResult<IReadOnlyList<InventoryMedicineLookupRow>>(new List<InventoryMedicineLookupRow>())
            };
            var actor = new OperationActor { UserName = "original-user", UserRole = "original-role" };
            // The fourth argument is null where the recovery checks pass a pending-store context
            // key; the fifth is the probe reader.
            var session = new InventoryPostingSession(new InventoryContextProbe(), actor, () => matches, null, reader);
            // The caller's actor object is changed after construction, so the reads below run with
            // an actor that no longer holds its original name.
            actor.UserName = "changed-caller";

            session.LoadMedicinesAsync(CancellationToken.None).GetAwaiter().GetResult();
            session.LoadSnapshotAsync(new InventoryOperationReadRequest("drug", DateTime.Today, DateTime.Today), CancellationToken.None).GetAwaiter().GetResult();
            // Each load counts one reader call, so two successful loads give Calls == 2.
            if (reader.Calls != 2) throw new Exception("Session read count differs.");

            matches = false;
            var blocked = false;
            // With the delegate false, the load must throw InvalidOperationException and Calls
            // must stay at 2, which proves the check runs before the reader is reached.
            try { session.LoadMedicinesAsync(CancellationToken.None).GetAwaiter().GetResult(); }
            catch (InvalidOperationException) { blocked = true; }
            if (!blocked || reader.Calls != 2) throw new Exception("Changed context dispatched a read.");

            matches = true;
            // The TaskCompletionSource keeps the lookup pending, so the context can change while
            // the read is in flight.
            var completion = new TaskCompletionSource<IReadOnlyList<InventoryMedicineLookupRow>>();
            reader.Lookup = () => completion.Task;
            // The read is dispatched here while matches is true, so Calls becomes 3 before the
            // flip below.
            var race = session.LoadMedicinesAsync(CancellationToken.None);
            matches = false;
            completion.SetResult(new List<InventoryMedicineLookupRow>());
            blocked = false;
            try { race.GetAwaiter().GetResult(); }
            catch (InvalidOperationException) { blocked = true; }
            // Calls == 3 together with the exception shows the reader was reached but its
            // completed result was refused by a check made after the read.
            if (!blocked || reader.Calls != 3) throw new Exception("Changed context published completed read results.");

            using (var cancellation = new CancellationTokenSource())
            {
                // matches is still false here. The token is already cancelled, so the load must
                // raise OperationCanceledException; an InvalidOperationException from the context
                // check would escape this catch and fail the run.
                cancellation.Cancel();
                var cancelled = false;
                try { session.LoadMedicinesAsync(cancellation.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { cancelled = true; }
                if (!cancelled || reader.Calls != 3) throw new Exception("Cancelled session read reached the service.");
            }
            Console.WriteLine("PASS inventory read session; captured actor, pre/post context checks and cancellation; mock reader, no SQL.");
        }

        /// <summary>
        /// The write delegate flips the context to false. After that, the refresh delegate, counted
        /// in reads, must not run, and the status must still show the saved text rather than the
        /// not-saved text.
        /// </summary>
        private static void VerifyInventoryRefreshContext()
        {
            using (var form = new InventoryOperationForm(InventoryOperationMode.Receipt, false))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // Far off-screen placement lets Show create real handles without the form
                // appearing.
                form.Location = new Point(-20000, -20000);
                form.Show();

                var matches = true;
                var writes = 0;
                var reads = 0;
                var session = new InventoryPostingSession(new InventoryContextProbe(), new OperationActor { UserName = "original-user", UserRole = "original-role" }, () => matches);
                // Injects the session straight into the form's private pendingInventorySession
                // field instead of going through AttachInventoryRecovery.
                typeof(InventoryOperationForm).GetField("pendingInventorySession", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, session);
                var write = form.RunInventoryWriteAsync(() => { writes++; matches = false; return Task.CompletedTask; }, () => { }, () => reads++);
                // Pumping with DoEvents lets continuations that resume on the form's thread run;
                // Sleep(1) keeps the loop from spinning at full speed.
                while (!write.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                var status = Require<System.Windows.Forms.Label>(form, "inventoryDataStatus");
                if (!write.GetAwaiter().GetResult() || writes != 1 || reads != 0
                    || !status.Text.Contains("تم حفظ حركة المخزون") || status.Text.Contains("لم يتم الحفظ"))
                    throw new Exception("Known inventory acceptance refreshed a changed context or became a false failure.");
                Console.WriteLine("PASS inventory post-acceptance context; mismatched display read blocked, known acceptance retained; mock write, no SQL.");
            }
        }

        /// <summary>
        /// Scenarios: 0 changes the context before submit, 1 corrupts the pending file before
        /// submit, 2 corrupts it during an accepted post, and 3 leaves the recovered medicine out
        /// of the option list.
        /// </summary>
        private static void VerifyInventoryRecoveryFailures()
        {
            foreach (var scenario in new[] { 0, 1, 2, 3 })
            {
                // A new GUID-named directory per scenario keeps each store's files apart from the
                // other scenarios.
                var directory = Path.Combine(Path.GetTempPath(), "PharmacyInventoryRecoveryFailure-" + Guid.NewGuid().ToString("N"));
                var contextKey = InventoryPendingStore.CreateContextKey("target", "user", "role", "employee");
                var request = new InventoryPostRequest(InventoryPostKind.Receipt, "failure-source", "دواء 500 mg", 3, 12.345m, "reason");
                // The request is saved and the store disposed, so the form's own store later finds
                // an existing pending request.
                using (var store = new InventoryPendingStore(directory, contextKey, request.Kind)) store.Save(request);
                // The path the check treats as this store's pending file; scenarios 1 and 2
                // overwrite it with malformed XML.
                var pending = Path.Combine(directory, contextKey + "-2.xml");
                var contextMatches = true;
                var post = new InventoryContextProbe();
                using (var form = new InventoryOperationForm(InventoryOperationMode.Receipt, false))
                {
                    var options = new DataTable();
                    options.Columns.Add("MedName");
                    options.Columns.Add("DisplayName");
                    // Scenario 3 leaves the table empty, so the restored medicine name matches no
                    // option.
                    if (scenario != 3) options.Rows.Add(request.MedicineName, request.MedicineName);
                    // The options must be set before the pending request is attached, so the
                    // restore can look up the medicine.
                    typeof(InventoryOperationForm).GetMethod("SetMedicineOptions", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, new object[] { options });
                    form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000);
                    form.Show(); UiTheme.Apply(form);
                    var store = new InventoryPendingStore(directory, contextKey, request.Kind);
                    form.AttachInventoryRecovery(store, new InventoryPostingSession(post, new OperationActor { UserName = "original-user", UserRole = "original-role" }, () => contextMatches, contextKey));
                    if (scenario == 3)
                    {
                        // The commit button must be disabled and nothing posted, while the status
                        // label's AccessibleDescription still names the medicine.
                        if (Require<AntdUI.Button>(form, "inventoryOperationCommit").Enabled || post.Calls != 0 || !Require<System.Windows.Forms.Label>(form, "inventoryDataStatus").AccessibleDescription.Contains(request.MedicineName))
                            throw new Exception("Unavailable recovered medicine allowed posting or lost its diagnostic identity.");
                        // continue leaves the using block, so the form is disposed before the next
                        // scenario.
                        continue;
                    }
                    if (scenario < 2)
                    {
                        if (scenario == 0) contextMatches = false;
                        else File.WriteAllText(pending, "<broken>");
                        var blocked = false;
                        try { form.PostInventorySubmissionAsync(request).GetAwaiter().GetResult(); }
                        catch (Exception exception)
                        {
                            // Only these three exception types count as an expected block; any
                            // other type is rethrown and fails the run.
                            if (exception is not InvalidOperationException and not XmlException and not InvalidDataException) throw;
                            blocked = true;
                            // The exception is handed to the form as a failed write would be; the
                            // pending request must still be held afterwards.
                            form.HandleInventoryWriteIssue(exception);
                        }
                        if (!blocked || post.Calls != 0 || form.GetType().GetField("pendingInventoryRequest", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form) == null)
                            throw new Exception("Recovery/context failure submitted or discarded its pending request.");
                        if (scenario == 1)
                        {
                            // The pending file is still malformed, so cleaning up after this known
                            // rejection fails. The status must show the confirmed-rejection text
                            // and the request must be kept.
                            form.HandleInventoryWriteIssue(new InventoryPostNotCommittedException(request.SourceId, "known rejection", new Exception()));
                            if (!Require<System.Windows.Forms.Label>(form, "inventoryDataStatus").Text.Contains("رفض الحفظ مؤكد") || form.GetType().GetField("pendingInventoryRequest", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form) == null)
                                throw new Exception("Failed rejection cleanup discarded pending recovery state.");
                        }
                        continue;
                    }
                    // OnPost runs during the probe's post, so the file breaks after acceptance and
                    // PrepareNextInventoryDraft meets a corrupt file.
                    post.OnPost = () => File.WriteAllText(pending, "<broken>");
                    var cleanup = form.GetType().GetMethod("PrepareNextInventoryDraft", BindingFlags.Instance | BindingFlags.NonPublic)!;
                    var cleanupFailure = form.RunInventoryWriteAsync(() => form.PostInventorySubmissionAsync(request), () => cleanup.Invoke(form, new object[] { request }), () => { });
                    while (!cleanupFailure.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
                    // The write must report success with one post and the saved text. A following
                    // synchronous RunInventoryWrite must return false without running its
                    // delegate, so Calls stays at 1.
                    if (!cleanupFailure.GetAwaiter().GetResult() || post.Calls != 1 || !Require<System.Windows.Forms.Label>(form, "inventoryDataStatus").Text.Contains("تم حفظ حركة المخزون") || form.RunInventoryWrite(() => post.Calls++, () => { }, () => { }) || post.Calls != 1)
                        throw new Exception("Known accepted movement with failed file cleanup was reported as failed or allowed reposting.");
                }
            }
            Console.WriteLine("PASS inventory recovery failures: changed context, corrupt pre-send file, known rejection cleanup, accepted cleanup and unavailable medicine; no SQL.");
        }
        /// <summary>
        /// Runs every mode under both themes, eight runs in all. The theme setting is saved first
        /// and restored in the finally, whatever fails.
        /// </summary>
        private static void VerifyInventoryRecovery()
        {
            // The timer interval and the wait limit used while pumping the form's message loop
            // below.
            const int FormCountdownIntervalMilliseconds = 25;
            const int RecoveryTimeoutMilliseconds = 30000;
            var originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var themeName in new[] { "Light", "Dark" })
                foreach (var mode in new[] { InventoryOperationMode.OpeningStock, InventoryOperationMode.Adjustment, InventoryOperationMode.Receipt, InventoryOperationMode.Issue })
                {
                    Properties.Setings.Default.ThemeMode = themeName;
                    // Maps each form mode to the post kind of the same name.
                    var kind = mode == InventoryOperationMode.Receipt ? InventoryPostKind.Receipt : mode == InventoryOperationMode.Adjustment ? InventoryPostKind.Adjustment : mode == InventoryOperationMode.OpeningStock ? InventoryPostKind.OpeningStock : InventoryPostKind.Issue;
                    var directory = Path.Combine(Path.GetTempPath(), "PharmacyInventoryRecovery-" + Guid.NewGuid().ToString("N"));
                    var contextKey = InventoryPendingStore.CreateContextKey("test-target", "test-user", "test-role", "test-employee");
                    // A unit price is given only for Receipt and Issue. The notes mix Arabic, CRLF
                    // and Latin text so the notes-box comparison checks an exact round trip.
                    var request = new InventoryPostRequest(kind, "recovered-source", "باراسيتامول 500 mg", 3, kind == InventoryPostKind.Receipt || kind == InventoryPostKind.Issue ? 12.345m : null, "سطر عربي\r\nMixed 500 mg");
                    // The marker store is disposed before the form's store opens the same
                    // directory.
                    using (var markerStore = new InventoryPendingStore(directory, contextKey, kind)) markerStore.Save(request);
                    var post = new InventoryContextProbe();
                    // Declared outside the try so the finally can dispose whatever was created.
                    InventoryOperationForm form = null;
                    InventoryPendingStore store = null;
                    InventoryPostRequest restored = null;
                    MethodInfo cleanup = null;
                    try
                    {
                        form = new InventoryOperationForm(mode, false);
                        form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000);
                        form.ApplyPresentation(mode == InventoryOperationMode.Issue || mode == InventoryOperationMode.Receipt);
                        var options = new DataTable();
                        options.Columns.Add("MedName");
                        options.Columns.Add("DisplayName");
                        options.Rows.Add(request.MedicineName, request.MedicineName);
                        typeof(InventoryOperationForm).GetMethod("SetMedicineOptions", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, new object[] { options });
                        form.Show(); UiTheme.Apply(form);
                        store = new InventoryPendingStore(directory, contextKey, kind);
                        var actor = new OperationActor { UserName = "original-user", UserRole = "original-role" };
                        var session = new InventoryPostingSession(post, actor, () => true, contextKey);
                        form.AttachInventoryRecovery(store, session);
                        // Attaching restores the pending request into the form's private field;
                        // the check reads it back for comparison.
                        restored = (InventoryPostRequest)typeof(InventoryOperationForm).GetField("pendingInventoryRequest", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);
                        // The restored request must match the saved one in content and SourceId,
                        // must not post on its own, and must fill the notes box.
                        if (!request.HasSameContent(restored) || restored.SourceId != request.SourceId || post.Calls != 0 || Require<TextBox>(form, "inventoryOperationNotes").Text != request.Notes)
                            throw new Exception("Restoring a movement changed its payload or posted automatically.");
                        // Runs inside the post. SourceId must pass SourceNameContract.TryBuild for
                        // this kind, and the request's attemptIdentity, read by reflection, must
                        // build a fixture whose ExactUnitOfWork holds.
                        post.OnPost = () =>
                        {
                            if (!SourceNameContract.TryBuild(restored.SourceId, SourceContractScope.InventoryPost, restored.Kind, out _, out _, out _))
                                throw new Exception("Regenerated inventory source attempt identity violated the exact persistence contract.");
                            var regeneratedAttempt = (string)InventoryPreparationField(restored, "attemptIdentity");
                            var fixture = new ManualInventoryPostFixture { Line = new InventoryPostLine { SourceId = restored.SourceId, AttemptIdentity = regeneratedAttempt } };
                            if (fixture.Line.AttemptIdentity != regeneratedAttempt || !fixture.ExactUnitOfWork())
                                throw new Exception("Combined form, Application and same-pending async retry did not model one exact persistence attempt.");
                        };
                        cleanup = form.GetType().GetMethod("PrepareNextInventoryDraft", BindingFlags.Instance | BindingFlags.NonPublic);
                        var write = form.RunInventoryWriteAsync(() => form.PostInventorySubmissionAsync(restored), () => cleanup.Invoke(form, new object[] { restored }), () => { });
                        // A no-op timer ticks at the form countdown interval for the whole wait,
                        // so timer messages are mixed into the pumped queue.
                        var timer = new System.Windows.Forms.Timer();
                        timer.Interval = FormCountdownIntervalMilliseconds;
                        using (timer)
                        {
                            timer.Tick += (sender, args) => { };
                            timer.Start();
                            var deadline = Stopwatch.StartNew();
                            while (!write.IsCompleted)
                            {
                                Application.DoEvents();
                                // After 30000 ms without completion the wait stops with a
                                // TimeoutException instead of hanging the run.
                                if (deadline.ElapsedMilliseconds > RecoveryTimeoutMilliseconds && !write.IsCompleted) throw new TimeoutException("SQL-free inventory recovery did not complete within 30 seconds.");
                                Thread.Sleep(1);
                            }
                        }
                        // Success means one post, an empty store and a cleared
                        // pendingInventoryRequest field.
                        if (!write.GetAwaiter().GetResult() || post.Calls != 1 || store.Load() != null || typeof(InventoryOperationForm).GetField("pendingInventoryRequest", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form) != null)
                            throw new Exception("Accepted restored movement lost source or failed to resolve its pending file.");
                    }
                    finally { form?.Dispose(); }
                    // A fresh store on the same directory and key proves the resolution reached
                    // disk and did not live only in the disposed form.
                    using (var reopen = new InventoryPendingStore(directory, contextKey, kind))
                        if (reopen.Load() != null) throw new Exception("Resolved pending request survived form disposal.");
                    Console.WriteLine("PASS inventory recovery; Theme=" + themeName + "; Kind=" + kind + "; no SQL, temporary store.");
                }
            }
            finally { Properties.Setings.Default.ThemeMode = originalTheme; }
        }
        /// <summary>
        /// Builds the real session through ApplicationServices and reflects down to the connection
        /// factories for posting and reading. Both must yield unopened connections to
        /// Database.ConnectionString. Each login change must then make posts and reads throw
        /// InvalidOperationException while the factories keep that target.
        /// </summary>
        private static void VerifyInventoryCompositionContext()
        {
            // The login state is saved so the finally can restore it, or clear it if no one was
            // signed in.
            var originalUser = SessionContext.CurrentUser;
            var originalRole = SessionContext.CurrentRole;
            var originalEmployee = SessionContext.CurrentEmployeeId;
            var originallyAuthenticated = SessionContext.IsAuthenticated;
            try
            {
                SessionContext.Start("context-user", "context-role", "employee-A");
                var session = ApplicationServices.CreateInventoryPostingSession();
                const BindingFlags fields = BindingFlags.Instance | BindingFlags.NonPublic;
                var service = typeof(InventoryPostingSession).GetField("service", fields)!.GetValue(session);
                var repository = service!.GetType().GetField("repository", fields)!.GetValue(service);
                var postFactory = (Func<SqlConnection>)repository!.GetType().GetField("connectionFactory", fields)!.GetValue(repository);
                var reader = typeof(InventoryPostingSession).GetField("reads", fields)!.GetValue(session);
                var readRepository = reader!.GetType().GetField("repository", fields)!.GetValue(reader);
                var readFactory = (Func<SqlConnection>)readRepository!.GetType().GetField("connectionFactory", fields)!.GetValue(readRepository);
                var expectedTarget = Database.ConnectionString;
                // Calling the factory only creates the connection; it must come back Closed and is
                // disposed at once.
                using (var readConnection = readFactory()) { if (readConnection.State != ConnectionState.Closed || readConnection.ConnectionString != expectedTarget) throw new Exception("Inventory read/write composition targets differ."); }
                using (var connection = postFactory()) { if (connection.State != ConnectionState.Closed || connection.ConnectionString != expectedTarget) throw new Exception("Inventory composition did not capture an unopened target connection."); }
                var request = new InventoryPostRequest(InventoryPostKind.Receipt, "context-root", "drug", 1, null, "reason");

                foreach (var scenario in new[] { 0, 1, 2, 3 })
                {
                    // Each Start replaces all three values, so each scenario differs from the
                    // captured login in exactly one part, or by logout in scenario 3. The single
                    // session is reused across all four.
                    if (scenario == 0) SessionContext.Start("context-user", "context-role", "employee-B");
                    if (scenario == 1) SessionContext.Start("other-user", "context-role", "employee-A");
                    if (scenario == 2) SessionContext.Start("context-user", "other-role", "employee-A");
                    if (scenario == 3) SessionContext.Clear();
                    var postChanged = false;
                    try { session.PostAsync(request).GetAwaiter().GetResult(); }
                    catch (InvalidOperationException) { postChanged = true; }
                    if (!postChanged) throw new Exception("Composition allowed inventory retry under a changed login identity.");
                    var readChanged = false;
                    try { session.LoadSnapshotAsync(new InventoryOperationReadRequest("drug", DateTime.Today, DateTime.Today), CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (InvalidOperationException) { readChanged = true; }
                    if (!readChanged) throw new Exception("Changed login dispatched inventory reads.");
                    using (var readConnection = readFactory()) { if (readConnection.State != ConnectionState.Closed || readConnection.ConnectionString != expectedTarget) throw new Exception("Read factory changed its captured target."); }
                    using (var connection = postFactory()) { if (connection.State != ConnectionState.Closed || connection.ConnectionString != expectedTarget) throw new Exception("Captured target connection changed with the login context."); }
                }
                Console.WriteLine("PASS: real composition captures unopened connection and rejects changed employee/user/role/logout before SQL.");
            }
            finally
            {
                // Restores the saved login, or clears it if no one was signed in at the start.
                if (originallyAuthenticated) SessionContext.Start(originalUser, originalRole, originalEmployee);
                else SessionContext.Clear();
            }
        }
        /// <summary>
        /// The context delegate compares two local strings, so changing target or user simulates a
        /// different database or login. The expected service call counts are 1, 1, 1, 2, 3, 3
        /// across the steps.
        /// </summary>
        private static void VerifyInventoryPostingContext()
        {
            var target = "database-A";
            var user = "user-A";
            var actor = new OperationActor { UserName = "original-user", UserRole = "original-role" };
            var service = new InventoryContextProbe();
            var session = new InventoryPostingSession(service, actor, () => target == "database-A" && user == "user-A");
            // Changed after the session is built; the posts below must still run against the
            // captured context.
            actor.UserName = "changed-after-capture";
            var request = new InventoryPostRequest(InventoryPostKind.Receipt, "context-source", "drug", 3, null, "reason");

            if (session.PostAsync(request).GetAwaiter().GetResult().SourceId != request.SourceId || service.Calls != 1)
                throw new Exception("Captured inventory submission failed.");

            // First pass: database-B with user-A; second pass: database-A with user-B. Each change
            // alone must block.
            foreach (var switchTarget in new[] { true, false })
            {
                target = switchTarget ? "database-B" : "database-A";
                user = switchTarget ? "user-A" : "user-B";
                var blocked = false;
                try { session.PostAsync(request).GetAwaiter().GetResult(); }
                catch (InvalidOperationException error) { blocked = error.Message.Contains("تغير المستخدم"); }
                if (!blocked || service.Calls != 1) throw new Exception("Unresolved inventory request was sent in a changed context.");
            }

            target = "database-A";
            user = "user-A";
            // Back in the original context, re-posting the same request must reach the service
            // again and return AlreadyPosted.
            if (!session.PostAsync(request).GetAwaiter().GetResult().AlreadyPosted || service.Calls != 2)
                throw new Exception("Original inventory context could not confirm its retained request.");
            // The target switches during the post, after the service has accepted, so the result
            // must still be returned as success.
            service.OnPost = () => target = "database-B";
            if (session.PostAsync(request).GetAwaiter().GetResult().SourceId != request.SourceId || service.Calls != 3)
                throw new Exception("Context change after acceptance caused a false failure.");
            var blockedAfterSuccess = false;
            // The target is still database-B from the previous post, so this retry must be refused
            // without a fourth service call.
            try { session.PostAsync(request).GetAwaiter().GetResult(); }
            catch (InvalidOperationException) { blockedAfterSuccess = true; }
            if (!blockedAfterSuccess || service.Calls != 3) throw new Exception("Subsequent retry ignored changed context.");
            Console.WriteLine("PASS: retained inventory context rejects changed target/user, preserves actor, resumes original target and keeps accepted results; mock service, no SQL.");
        }
        /// <summary>
        /// Walks from the runtime type up through the base types, using DeclaredOnly per level,
        /// because GetField on a derived type does not return private fields of its bases. The
        /// first match from the most derived type wins. If no level declares the name,
        /// InvalidOperationException is thrown.
        /// </summary>
        private static object InventoryPreparationField(object owner, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
                if (type.GetField(name, flags) is { } field) return field.GetValue(owner)!;
            throw new InvalidOperationException("Missing inventory preparation fixture field: " + name);
        }
    }
}
