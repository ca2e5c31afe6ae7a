/*
 * Self-tests for the inventory operation form's write path, run against the form directly and
 * reported on the console. One method injects a re-login, a dispose or a throw at the moment a
 * control is disabled during write preparation. Another drives bound-request identity, outcome
 * handling, async and sync writes and replay protection. The last two check frame layout across
 * sizes and the form's reaction to a session restart while a write is pending. Each method saves
 * Properties.Setings.Default.ThemeMode and restores it in a finally block, and reports failure by
 * throwing an exception.
 */
using AntdUI;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs every combination of four modes, two themes, two directions, three target controls
        /// and three injected actions: 4×2×2×3×3 = 144 cases. In each case the form is built but
        /// never shown. An EnabledChanged handler fires the injected action when the target control
        /// turns disabled during write preparation. Failures are counted rather than thrown per
        /// case, so every case prints its CASE line before the method throws one aggregate
        /// exception.
        /// </summary>
        public static void VerifyInventoryWritePreparationOnly()
        {
            // Kept so the finally block can put back whatever theme the caller had, even when a
            // case or the aggregate check throws.
            var originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                // cases counts every combination run and failures counts those whose checks did
                // not all hold. Only failures decides the outcome, and only after the loops
                // finish.
                var cases = 0;
                var failures = 0;
                foreach (var mode in new[]
                {
                    InventoryOperationMode.OpeningStock,
                    InventoryOperationMode.Adjustment,
                    InventoryOperationMode.Receipt,
                    InventoryOperationMode.Issue
                })
                {
                    foreach (var theme in new[] { "Light", "Dark" })
                    {
                        foreach (var ltr in new[] { false, true })
                        {
                            // Names the control whose disable triggers the injected action. The
                            // first two are read through InventoryPreparationField and the last is
                            // found by control name, as the ternary below shows.
                            foreach (var boundary in new[] { "FilterPanel", "Grid", "inventoryOperationCommit" })
                            {
                                foreach (var action in new[] { "relogin", "dispose", "throw" })
                                {
                                    // The theme and a fresh session are set per case, before the
                                    // form is constructed, so each form starts from the same
                                    // session state.
                                    Properties.Setings.Default.ThemeMode = theme;
                                    SessionContext.Start("inventory-preparation", "Manager", "QA-INVENTORY");
                                    using (var form = new InventoryOperationForm(mode, true))
                                    {
                                        // Counts Load events. Every check below expects zero,
                                        // because the form is never shown in this method.
                                        var loads = 0;
                                        form.Load += (sender, e) => loads++;
                                        form.ApplyPresentation(ltr);
                                        // Picks the control to watch. inventoryOperationCommit is
                                        // searched recursively and must match exactly one control,
                                        // or Single throws. The other two names go through
                                        // InventoryPreparationField.
                                        var target = boundary == "inventoryOperationCommit"
                                            ? (Control)form.Controls.Find(boundary, true).Single()
                                            : (Control)InventoryPreparationField(form, boundary);
                                        var filters = (Control)InventoryPreparationField(form, "FilterPanel");
                                        var grid = (Control)InventoryPreparationField(form, "Grid");
                                        var commit = (Control)form.Controls.Find("inventoryOperationCommit", true).Single();
                                        // Maps the operation mode to the post kind by its enum
                                        // name. Enum.Parse throws ArgumentException if a mode has
                                        // no identically named kind.
                                        var kind = (InventoryPostKind)Enum.Parse(
                                            typeof(InventoryPostKind), mode.ToString());
                                        // Each request gets a unique source id by appending a GUID
                                        // in "N" format to "PREP-". The fifth argument is 3 only
                                        // for Receipt and Issue; for OpeningStock and Adjustment
                                        // it is null.
                                        var request = new InventoryPostRequest(
                                            kind,
                                            "PREP-" + Guid.NewGuid().ToString("N"),
                                            "QA medicine",
                                            2,
                                            mode != InventoryOperationMode.OpeningStock
                                                && mode != InventoryOperationMode.Adjustment
                                                    ? new decimal(3)
                                                    : (decimal?)null,
                                            "QA preparation");
                                        // The returned request is kept so the checks below can
                                        // confirm, by reference, that the form's pending request
                                        // is still this exact object afterwards.
                                        var bound = form.BindInventorySubmission(request);
                                        var fired = false;
                                        var writes = 0;
                                        var clears = 0;
                                        var reads = 0;
                                        var injected = new InvalidOperationException(
                                            "owned-inventory-preparation-event");
                                        // Acts only on the first transition of the target to
                                        // disabled: enabled transitions return early and the fired
                                        // flag blocks repeats. "relogin" restarts the session,
                                        // "dispose" disposes the form from inside its own event,
                                        // and "throw" raises the shared injected exception.
                                        EventHandler disable = (sender, e) =>
                                        {
                                            if (fired || target.Enabled) return;
                                            fired = true;
                                            if (action == "relogin")
                                            {
                                                SessionContext.Start("inventory-preparation", "Manager", "QA-INVENTORY");
                                                return;
                                            }
                                            if (action == "dispose")
                                            {
                                                form.Dispose();
                                                return;
                                            }
                                            throw injected;
                                        };
                                        target.EnabledChanged += disable;
                                        // The three callbacks only count calls: write, clear and
                                        // read. The same delegate is invoked again for the
                                        // recovery attempt in the throw case, so the counters
                                        // accumulate across both attempts.
                                        Func<System.Threading.Tasks.Task<bool>> attempt = () => form
                                            .RunInventoryWriteAsync(
                                                () =>
                                                {
                                                    writes++;
                                                    return System.Threading.Tasks.Task.CompletedTask;
                                                },
                                                () => clears++,
                                                () => reads++);
                                        bool accepted = false;
                                        Exception thrown = null;
                                        // Blocks on the task so that a faulted task surfaces as
                                        // the caught exception. The finally block detaches the
                                        // handler so that re-enabling controls, or the second
                                        // attempt, cannot trigger the action again.
                                        try { accepted = attempt().GetAwaiter().GetResult(); }
                                        catch (Exception failure) { thrown = failure; }
                                        finally { target.EnabledChanged -= disable; }
                                        // Read after the attempt; every case expects the busy flag
                                        // to be false again, whatever action was injected.
                                        var busy = (bool)InventoryPreparationField(form, "inventoryWriteBusy");
                                        // Common expectations for every action: the action fired,
                                        // none of the three callbacks ran, busy is false, Load
                                        // never fired, and the pending request is still the bound
                                        // instance.
                                        var clean = fired && writes == 0 && clears == 0 && reads == 0
                                            && !busy && loads == 0 && ReferenceEquals(bound,
                                                InventoryPreparationField(form, "pendingInventoryRequest"));
                                        // For "throw", the very same exception object must come
                                        // out of the attempt, and the filter panel, grid and
                                        // commit button must all be enabled again. The other two
                                        // actions must return false without throwing.
                                        if (action == "throw")
                                        {
                                            clean &= ReferenceEquals(thrown, injected)
                                                && filters.Enabled && grid.Enabled && commit.Enabled;
                                        }
                                        else clean &= !accepted && thrown == null;
                                        // A re-login must leave the form marked as
                                        // session-invalidated, with all three controls still
                                        // disabled, so no edit or submit is possible afterwards.
                                        if (action == "relogin")
                                        {
                                            clean &= (bool)InventoryPreparationField(form, "inventorySessionInvalidated")
                                                && !filters.Enabled && !grid.Enabled && !commit.Enabled;
                                        }
                                        // Only after a clean "throw" case: a second attempt must
                                        // be accepted and run write, clear and read exactly once
                                        // each, leave busy false and still not raise Load.
                                        if (clean && action == "throw")
                                        {
                                            clean = attempt().GetAwaiter().GetResult()
                                                && writes == 1 && clears == 1 && reads == 1
                                                && !(bool)InventoryPreparationField(form, "inventoryWriteBusy")
                                                && loads == 0;
                                        }
                                        // The printed "accepted=" field carries the overall case
                                        // verdict held in clean, not the first attempt's return
                                        // value.
                                        Console.WriteLine("CASE mode=" + mode
                                            + " theme=" + theme
                                            + " ltr=" + ltr
                                            + " boundary=" + boundary
                                            + " action=" + action
                                            + " fired=" + fired
                                            + " writes=" + writes
                                            + " clears=" + clears
                                            + " reads=" + reads
                                            + " busy=" + busy
                                            + " loads=" + loads
                                            + " error=" + (thrown == null ? "none" : thrown.Message)
                                            + " accepted=" + clean);
                                        cases++;
                                        if (!clean) failures++;
                                    }
                                }
                            }
                        }
                    }
                }
                // Thrown once after all 144 cases have printed, so the log shows every failing
                // combination before the method fails.
                if (failures != 0)
                    throw new InvalidOperationException(
                        "Inventory preparation failures: " + failures);
                Console.WriteLine("PASS inventory write preparation cases=" + cases
                    + "; no stale writer, event exception cleanup/recovery; no Show/SQL/native input.");
            }
            finally
            {
                // Ends the test session and restores the caller's theme whether the loops passed
                // or threw.
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = originalTheme;
            }
        }

        /// <summary>
        /// Shows each mode's form off screen in both themes and checks several things in turn.
        /// First comes retry identity in BindInventorySubmission and how HandleInventoryWriteIssue
        /// treats unknown versus confirmed-not-committed outcomes. Then come the UI gating of a
        /// pending async write, sync failures and acceptances including a failing refresh, label
        /// fit at two widths, and replay blocking after a failed clear. Any broken expectation
        /// throws immediately.
        /// </summary>
        private static void VerifyInventoryAcceptedWrite()
        {
            var originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    // Verify every typed operation through the real user gesture and bounded asynchronous send path.
                    foreach (var mode in new[] { InventoryOperationMode.OpeningStock, InventoryOperationMode.Adjustment, InventoryOperationMode.Receipt, InventoryOperationMode.Issue })
                    {
                    // Each form is disposed by the using block at the end of its mode iteration.
                    // The theme setting is changed after construction and applied with
                    // UiTheme.Apply once the form is shown.
                    using (var form = new InventoryOperationForm(mode, false))
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        // Manual placement far off screen lets Show create handles and run layout
                        // without the window appearing in view or in the taskbar.
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        UiTheme.Apply(form);
                        var commit = Require<AntdUI.Button>(form, "inventoryOperationCommit");
                        var filters = Require<FlowLayoutPanel>(form, "inventoryDataFilters");
                        var grid = Require<DataGridView>(form, "inventoryDataGrid");
                        var status = Require<System.Windows.Forms.Label>(form, "inventoryDataStatus");
                        // A receipt with quantity 0 must be refused with InvalidOperationException
                        // when it is bound, so it never becomes the pending request kept for
                        // retry.
                        bool invalidRejected = false;
                        try
                        {
                            form.BindInventorySubmission(new InventoryPostRequest(InventoryPostKind.Receipt,
                                "INV-invalid", "drug", 0, null, "reason"));
                        }
                        catch (InvalidOperationException)
                        {
                            invalidRejected = true;
                        }
                        if (!invalidRejected) throw new Exception("Invalid inventory draft was reserved for retry.");
                        var original = new InventoryPostRequest(InventoryPostKind.Receipt,
                            "INV-original", "دواء 500 mg", 3, 10m, "reason");
                        var bound = form.BindInventorySubmission(original);
                        // Retain the failed source time-bound and actor context until information confirms no commit.
                        var sessionField = typeof(InventoryOperationForm).GetField(
                            "pendingInventorySession",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        // Stands in for the captured posting context of a failed attempt. An
                        // unknown outcome must keep this exact object, and only a confirmed
                        // rejection of the same source may clear it.
                        var pendingSession = new InventoryPostingSession(new InventoryContextProbe(),
                            new OperationActor { UserName = "original-user", UserRole = "original-role" },
                            () => true, null);
                        sessionField.SetValue(form, pendingSession);
                        // A plain InvalidOperationException counts as an unknown commit outcome
                        // here, so the pending session must survive it unchanged.
                        form.HandleInventoryWriteIssue(new InvalidOperationException("unknown outcome"));
                        if (!ReferenceEquals(pendingSession, sessionField.GetValue(form)))
                            throw new Exception("Unknown inventory outcome discarded its captured context.");
                        // Same kind, medicine, quantity and value but a different source id:
                        // binding must return the original bound object, so the pending source id
                        // is reused rather than replaced.
                        var retry = new InventoryPostRequest(original.Kind,
                            "INV-other", original.MedicineName, 3, 10m, "reason");
                        if (!ReferenceEquals(bound, form.BindInventorySubmission(retry)))
                            throw new Exception("Inventory retry lost the original request identity.");
                        // Quantity 4 differs from the pending 3, so binding must throw. The
                        // unchanged retry must still return the original object afterwards.
                        bool changedRetryRejected = false;
                        try
                        {
                            form.BindInventorySubmission(new InventoryPostRequest(original.Kind,
                                "INV-other", original.MedicineName, 4, 10m, "reason"));
                        }
                        catch (InvalidOperationException)
                        {
                            changedRetryRejected = true;
                        }
                        if (!changedRetryRejected || !ReferenceEquals(bound, form.BindInventorySubmission(retry)))
                            throw new Exception("A changed inventory retry replaced the pending source.");
                        // A not-committed error for a different source id must be ignored: both
                        // the pending request and the pending session stay as they were.
                        form.HandleInventoryWriteIssue(new InventoryPostNotCommittedException(
                            "other-source", "رفض معروف", new Exception()));
                        if (!ReferenceEquals(bound, form.BindInventorySubmission(retry)))
                            throw new Exception("An unrelated rejected source discarded the pending inventory request.");
                        if (!ReferenceEquals(pendingSession, sessionField.GetValue(form)))
                            throw new Exception("Another rejected source discarded the original context.");
                        // A not-committed error naming the bound source id is a confirmed
                        // rejection. It must clear the pending session and switch the status text
                        // to the confirmed-failure wording checked below.
                        form.HandleInventoryWriteIssue(new InventoryPostNotCommittedException(
                            bound.SourceId, "الفترة مقفلة", new Exception()));
                        if (sessionField.GetValue(form) != null)
                            throw new Exception("Confirmed inventory rejection retained the previous context.");
                        if (!status.Text.Contains("لم يتم الحفظ"))
                            throw new Exception("Confirmed inventory rejection is still reported as an unknown acceptance.");
                        // With the pending request released, a changed draft binds as a new
                        // request: the result must carry source "INV-new" and quantity 4.
                        var correctedRetry = form.BindInventorySubmission(new InventoryPostRequest(
                            original.Kind, "INV-new", original.MedicineName, 4, 10m, "reason"));
                        if (correctedRetry.SourceId != "INV-new" || correctedRetry.Quantity != 4)
                            throw new Exception("Confirmed inventory rollback prevents correcting a new draft.");
                        // An unknown outcome after the corrected draft must show the
                        // unknown-outcome wording instead of the confirmed-failure wording. It
                        // must also keep correctedRetry as the request returned for a later bind
                        // with another source id.
                        form.HandleInventoryWriteIssue(new InvalidOperationException("unknown commit outcome"));
                        if (status.Text.Contains("لم يتم الحفظ") || !status.Text.Contains("تعذر تأكيد"))
                            throw new Exception("Unknown inventory outcome is reported as a confirmed failed write.");
                        if (!ReferenceEquals(correctedRetry,
                            form.BindInventorySubmission(new InventoryPostRequest(original.Kind,
                                "INV-another", original.MedicineName, 4, 10m, "reason"))))
                        {
                            throw new Exception("An unknown inventory outcome discarded its retry identity.");
                        }
                        // The grid is disabled first, so the checks after completion can tell that
                        // its prior disabled state is restored instead of being forced back to
                        // enabled.
                        grid.Enabled = false;
                        // The write task stays incomplete until SetResult, holding the form in its
                        // busy state for the checks that follow.
                        var pending = new System.Threading.Tasks.TaskCompletionSource<bool>();
                        var clearedAsync = false;
                        var refreshedAsync = false;
                        bool uiProcessed = false;
                        var asyncWrite = form.RunInventoryWriteAsync(() => pending.Task,
                            () => clearedAsync = true,
                            () => refreshedAsync = true);
                        // While the write is pending: the task must not be complete, the filters,
                        // grid and commit button must be disabled, and a second write request must
                        // return false. Enabled on the commit button is read through
                        // AntdUI.IControl.
                        if (asyncWrite.IsCompleted || filters.Enabled || grid.Enabled || ((AntdUI.IControl)commit).Enabled
                            || form.RunInventoryWriteAsync(() => System.Threading.Tasks.Task.CompletedTask,
                                () => { }, () => { }).GetAwaiter().GetResult())
                        {
                            throw new Exception("Pending inventory write allows editing, reentry or completes too soon.");
                        }
                        // The queued delegate only runs if the message loop is still pumping
                        // during the pending write. Close must then leave the form undisposed
                        // while the write is outstanding.
                        form.BeginInvoke(new Action(() => uiProcessed = true));
                        Application.DoEvents();
                        form.Close();
                        if (form.IsDisposed || !uiProcessed)
                            throw new Exception("Pending write blocks the message loop or allows user close.");
                        pending.SetResult(true);
                        // Polls for at most ten seconds, pumping messages on each pass so that any
                        // continuation posted back to the UI thread can run.
                        var asyncWaitUntil = DateTime.UtcNow.AddSeconds(10);
                        while (!asyncWrite.IsCompleted && DateTime.UtcNow < asyncWaitUntil)
                        {
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(1);
                        }
                        // After completion: the result must be true, both clear and refresh
                        // callbacks must have run, filters and commit must be enabled again, and
                        // the grid must be back to disabled.
                        if (!asyncWrite.IsCompleted || !asyncWrite.GetAwaiter().GetResult()
                            || !clearedAsync || !refreshedAsync || !filters.Enabled || grid.Enabled || !((AntdUI.IControl)commit).Enabled)
                        {
                            throw new Exception("Async inventory acceptance lost cleanup, refresh or prior enabled states.");
                        }
                        int writes = 0;
                        bool failed = false;
                        try
                        {
                            // The write delegate throws before anything is accepted. The exception
                            // must reach the caller and the three controls must return to their
                            // earlier states.
                            form.RunInventoryWrite(() => throw new InvalidOperationException("before acceptance"),
                                () => { }, () => { });
                        }
                        catch (InvalidOperationException) { failed = true; }
                        if (!failed || !filters.Enabled || grid.Enabled || !((AntdUI.IControl)commit).Enabled)
                            throw new Exception("Inventory write failure lost previous enabled states.");
                        // Inside an accepted sync write: controls must be disabled, a nested write
                        // must return false (writes stays 1), and Close must not dispose the form.
                        // The refresh callback then throws, yet the call must still return true
                        // and show the saved wording without the failure wording.
                        if (!form.RunInventoryWrite(() =>
                        {
                            writes++;
                            if (filters.Enabled || grid.Enabled || ((AntdUI.IControl)commit).Enabled
                                || form.RunInventoryWrite(() => writes++, () => { }, () => { }))
                                throw new Exception("Inventory write allowed reentry or editing.");
                            form.Close();
                            if (form.IsDisposed) throw new Exception("Inventory closed during writing.");
                        }, () => { }, () => throw new InvalidOperationException("refresh failure"))
                            || writes != 1 || !status.Text.Contains("تم حفظ حركة المخزون")
                            || status.Text.Contains("لم يتم الحفظ"))
                        {
                            throw new Exception("Accepted inventory movement was reported as an unsuccessful write.");
                        }
                        // Re-arrange the same visible label at supported widths to prove the
                        // known-acceptance warning remains complete instead of being clipped.
                        foreach (var width in new[] { new Size(860, 560), new Size(1120, 700) })
                        {
                            // At 860×560 and 1120×700, the status text measured with word wrap at
                            // the label's inner width must fit its inner height. The accessible
                            // description must omit the refresh exception message but contain an
                            // identifier shaped as 8 digits, a hyphen, 6 digits, a hyphen and 8
                            // uppercase hex characters.
                            OwnedTestWindowViewport.Resize(form, width);
                            form.PerformLayout();
                            // Math.Max keeps the measuring width at least 1 even if padding equals
                            // or exceeds the client width.
                            var confirmedWidth = Math.Max(1, status.ClientSize.Width
                                - status.Padding.Horizontal);
                            var measured = TextRenderer.MeasureText(status.Text, status.Font,
                                new Size(confirmedWidth, int.MaxValue),
                                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                            if (measured.Height > status.ClientSize.Height - status.Padding.Vertical
                                || status.AccessibleDescription.Contains("refresh failure")
                                || !System.Text.RegularExpressions.Regex.IsMatch(
                                    status.AccessibleDescription, @"[0-9]{8}-[0-9]{6}-[A-F0-9]{8}"))
                            {
                                throw new Exception("The known-acceptance warning is clipped, exposes technical detail or loses its support identifier.");
                            }
                        }
                        // After the accepted write, a fresh write must run and return true, taking
                        // writes from 1 to 2.
                        if (!form.RunInventoryWrite(() => writes++, () => { }, () => { }) || writes != 2)
                            throw new Exception("A new cleared inventory draft cannot be saved.");
                        // A clear callback that throws must not turn an accepted write into a
                        // failure: the call returns true with writes at 3. The next call must
                        // return false without running its delegate, so writes stays 3.
                        bool clearFailed = form.RunInventoryWrite(() => writes++, () => throw new
                            InvalidOperationException("clear failure"), () => { });
                        if (!clearFailed || writes != 3 || form.RunInventoryWrite(() => writes++,
                            () => { }, () => { }) || writes != 3)
                        {
                            throw new Exception("An accepted inventory draft was replayed after clear failure.");
                        }
                        // After that recovery, filters and commit are enabled, the grid keeps its
                        // disabled state, and the status shows the already-saved wording.
                        if (!filters.Enabled || grid.Enabled || !((AntdUI.IControl)commit).Enabled || !status.Text.Contains("محفوظة بالفعل"))
                            throw new Exception("Accepted inventory recovery or enabled states are invalid.");
                    }
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalTheme;
                // After restoring the setting, the theme is applied to a throwaway form that the
                // using statement disposes at once.
                using (var probe = new Form()) UiTheme.Apply(probe);
            }
        }

        /// <summary>
        /// For each theme, direction and every InventoryOperationMode value, shows the form off
        /// screen with a multiline note and re-lays it out at four sizes from 960×640 to 1920×1080.
        /// It checks that the notes box sits borderless inside its rounded, shadowless frame with
        /// an 8-pixel inset and unchanged text. It also checks that the balance and preview frames
        /// each hold one transparent, centered label inside their 1-pixel border, and that the
        /// footer ends exactly at the form's bottom edge.
        /// </summary>
        public static void VerifyInventoryOperationFramesOnly()
        {
            var originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    // The theme is set once per theme iteration, before any form for that theme is
                    // constructed.
                    Properties.Setings.Default.ThemeMode = theme;
                    foreach (var ltr in new[] { false, true })
                    {
                        foreach (InventoryOperationMode mode in Enum.GetValues(typeof(InventoryOperationMode)))
                        {
                            using (var form = new InventoryOperationForm(mode, false))
                            {
                                form.ApplyPresentation(ltr);
                                form.ShowInTaskbar = false;
                                form.StartPosition = FormStartPosition.Manual;
                                form.Location = new Point(-20000, -20000);
                                form.Show();
                                var notes = Require<TextBox>(form, "inventoryOperationNotes");
                                // Mixed Arabic and Latin text with CRLF line breaks and a
                                // comma-grouped decimal; the exact equality check below fails if
                                // layout normalizes line endings or alters any character.
                                var sourceText = "متجر تجريبي\r\nباراسيتامول 500 mg\r\nالإجمالي 1,250.50 ر.ي";
                                notes.Text = sourceText;
                                foreach (var size in new[]
                                {
                                    new Size(960, 640), new Size(1024, 768),
                                    new Size(1366, 768), new Size(1920, 1080)
                                })
                                {
                                    Prepare(form, size);
                                    var noteFrame = Require<AntdUI.Panel>(form,
                                        "inventoryOperationNotesFrame");
                                    // The notes box must stay parented to its frame, borderless,
                                    // multiline and at least 40 pixels tall, at least 8 pixels
                                    // from the frame's left, right and bottom edges. Its text must
                                    // be unchanged, and the frame must have a positive radius and
                                    // no shadow.
                                    if (!ReferenceEquals(notes.Parent, noteFrame)
                                        || notes.BorderStyle != BorderStyle.None
                                        || !notes.Multiline || notes.Height < 40
                                        || notes.Left < 8 || notes.Right > noteFrame.ClientSize.Width - 8
                                        || notes.Bottom > noteFrame.ClientSize.Height - 8
                                        || notes.Text != sourceText || noteFrame.Shadow != 0
                                        || noteFrame.Radius <= 0)
                                    {
                                        throw new Exception("Inventory multiline frame clipped or changed stored text at " + size);
                                    }
                                    foreach (var name in new[]
                                    {
                                        "inventoryOperationBalanceFrame",
                                        "inventoryOperationPreviewFrame"
                                    })
                                    {
                                        var frame = Require<AntdUI.Panel>(form, name);
                                        // Single throws unless each display frame holds exactly
                                        // one Label, so an added or missing label fails the test
                                        // as well.
                                        var label = frame.Controls.OfType<System.Windows.Forms.Label>().Single();
                                        if (label.BackColor != Color.Transparent || frame.Shadow != 0
                                            || frame.Radius <= 0 || frame.BorderWidth != 1
                                            || label.TextAlign != ContentAlignment.MiddleCenter
                                            || label.BorderStyle != BorderStyle.None
                                            || label.Left < 1 || label.Top < 1
                                            || label.Right >= frame.Width || label.Bottom >= frame.Height)
                                        {
                                            throw new Exception("Inventory display frame is not centered/rounded at " + size);
                                        }
                                    }
                                    var footer = Require<FlowLayoutPanel>(form, "inventoryOperationFooter");
                                    // Exact equality: the footer must end on the client area's
                                    // last row at every size, neither above it nor cut off below
                                    // it.
                                    if (footer.Bottom != form.ClientSize.Height)
                                        throw new Exception("Inventory action footer moved out of view.");
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalTheme;
            }
            Console.WriteLine("PASS inventory frames: 64 mode/theme/direction/size cases, rounded centered displays, multiline text retained, no shadows and fixed footer; software layout only, no SQL/native keys/DPI.");
        }

        /// <summary>
        /// For each theme, direction, mode and sync/async choice, fills a draft, sets a pending
        /// request and a read cancellation source through reflection, then restarts the session.
        /// The form must cancel the read, clear the draft, disable commit and keep the pending
        /// request. In the async case, a write admitted before the restart must finish with true
        /// yet never run its prepare or refresh callbacks. Finally, any further write attempt must
        /// return false without invoking its delegate.
        /// </summary>
        public static void VerifyInventoryOperationNotificationOnly()
        {
            var originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    foreach (var ltr in new[] { false, true })
                    {
                        foreach (InventoryOperationMode mode in Enum.GetValues(typeof(InventoryOperationMode)))
                        {
                            foreach (var useAsyncOperation in new[] { false, true })
                            {
                                Properties.Setings.Default.ThemeMode = theme;
                                // The session is started before the form is built; the second
                                // Start call below, with the same arguments, is the change the
                                // form must react to.
                                SessionContext.Start("inventory-notification", "Manager", "fixture");
                                using (var form = new InventoryOperationForm(mode, false))
                                {
                                    var type = typeof(InventoryOperationForm);
                                    var bindingFlags = System.Reflection.BindingFlags.Instance
                                        | System.Reflection.BindingFlags.NonPublic;
                                    // Private fields are set by name through reflection; a renamed
                                    // field makes GetField return null, and the following SetValue
                                    // then throws NullReferenceException.
                                    type.GetField("loadData", bindingFlags).SetValue(form, true);
                                    form.ApplyPresentation(ltr);
                                    // Reading Handle forces the window handle to be created
                                    // without showing the form.
                                    _ = form.Handle;
                                    var medicine = Require<ComboBox>(form, "inventoryOperationMedicine");
                                    // Without ltr the combo box must be right-to-left; with ltr it
                                    // must be left-to-right.
                                    if (medicine.RightToLeft != (ltr ? RightToLeft.No : RightToLeft.Yes))
                                        throw new Exception("Inventory operation direction differs from interface.");
                                    medicine.Items.Add("Previous medicine");
                                    medicine.SelectedIndex = 0;
                                    ((Control)Require<AntdUI.Input>(form, "inventoryOperationQuantity")).Text = "2";
                                    Require<TextBox>(form, "inventoryOperationNotes").Text = "Old draft";
                                    var previousRequest = new InventoryPostRequest(
                                        InventoryPostKind.Receipt, "INV-notification", "A", 2, null, "Old draft");
                                    type.GetField("pendingInventoryRequest", bindingFlags)
                                        .SetValue(form, previousRequest);
                                    // The token is kept separately so the check after the restart
                                    // can confirm that the form cancelled this source.
                                    var cts = new System.Threading.CancellationTokenSource();
                                    var token = cts.Token;
                                    type.GetField("inventoryReadCancellation", bindingFlags)
                                        .SetValue(form, cts);
                                    // Suppress an already-admitted completion created during an old UI transition
                                    // from ever preparing refresh work for the newly authenticated session.
                                    var completion = new System.Threading.Tasks.TaskCompletionSource<bool>();
                                    int preparedDuringOldSession = 0;
                                    int refreshedAfterSessionChange = 0;
                                    // In async mode the write is admitted now and held open on
                                    // completion. The second callback counts preparation and the
                                    // third counts refresh, and both counts must stay zero after
                                    // the session change.
                                    var admittedWrite = useAsyncOperation
                                        ? form.RunInventoryWriteWithRefreshAsync(
                                            () => completion.Task,
                                            () => preparedDuringOldSession++,
                                            () =>
                                            {
                                                refreshedAfterSessionChange++;
                                                return System.Threading.Tasks.Task.CompletedTask;
                                            })
                                        : null;

                                    SessionContext.Start("inventory-notification", "Manager", "fixture");
                                    // After the restart: the read token is cancelled, the medicine
                                    // list is empty, the quantity and notes fields are empty, and
                                    // commit is disabled. The pending request must still be the
                                    // same object, because its outcome is unknown.
                                    if (!token.IsCancellationRequested || medicine.Items.Count != 0
                                        || ((Control)Require<AntdUI.Input>(form, "inventoryOperationQuantity")).Text.Length != 0
                                        || Require<TextBox>(form, "inventoryOperationNotes").Text.Length != 0
                                        || ((AntdUI.IControl)Require<AntdUI.Button>(form, "inventoryOperationCommit")).Enabled)
                                    {
                                        throw new Exception("Inventory session retained editable old draft.");
                                    }
                                    if (!ReferenceEquals(type.GetField("pendingInventoryRequest", bindingFlags).GetValue(form), previousRequest))
                                        throw new Exception("Session notification destroyed uncertain request identity.");

                                    // Allow the old form message loop to finish before proving a repeated write is impossible.
                                    if (useAsyncOperation)
                                    {
                                        // Completing the held write with true lets the admitted
                                        // operation finish under the new session.
                                        completion.SetResult(true);
                                        var waitUntil = DateTime.UtcNow.AddSeconds(10);
                                        // Pumps messages until the task completes, throwing if
                                        // that takes longer than ten seconds rather than waiting
                                        // forever.
                                        while (!admittedWrite.IsCompleted)
                                        {
                                            if (DateTime.UtcNow > waitUntil)
                                                throw new Exception("Inventory write fixture stalled.");
                                            Application.DoEvents();
                                            System.Threading.Thread.Sleep(1);
                                        }
                                        // The old write reports true, but its prepare and refresh
                                        // callbacks never ran, commit stays disabled and the
                                        // pending request is unchanged.
                                        if (!admittedWrite.GetAwaiter().GetResult() || preparedDuringOldSession != 0
                                            || refreshedAfterSessionChange != 0
                                            || ((AntdUI.IControl)Require<AntdUI.Button>(form, "inventoryOperationCommit")).Enabled
                                            || !ReferenceEquals(type.GetField("pendingInventoryRequest", bindingFlags).GetValue(form), previousRequest))
                                        {
                                            throw new Exception("Old write response changed new-session UI or uncertain request.");
                                        }
                                    }

                                    bool invoked = false;
                                    // Once invalidated, the form must return false and never call
                                    // the write delegate, in both the sync and async variants of
                                    // the fixture.
                                    if (form.RunInventoryWriteWithRefreshAsync(
                                        () => { invoked = true; return System.Threading.Tasks.Task.CompletedTask; },
                                        () => { },
                                        () => System.Threading.Tasks.Task.CompletedTask).GetAwaiter().GetResult() || invoked)
                                        throw new Exception("Invalidated inventory window accepted another write.");
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Clears the session and restores the caller's theme even when a fixture throws
                // partway through the loops.
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = originalTheme;
            }
            Console.WriteLine("PASS inventory operation notification: four modes/themes/directions, draft cleared, read cancelled, uncertain request retained, old write response suppressed and repeat blocked; no SQL/native input.");
        }
    }
}
