/*
 * Runs an in-process test of how the journal entry form recovers an uncertain posting. It covers
 * both themes, both layout directions and two owners, which makes eight fixtures. Each fixture
 * saves a pending request into a fresh temp directory and opens the form off screen. It then uses
 * reflection to swap in a recovery coordinator whose post and status delegates are scripted. Three
 * scenarios run in order on the same form: a lost reply followed by a retry, a confirmed rejection
 * followed by a correction, and an acceptance whose content does not match. Last, it checks that
 * disposing the form leaves the pending payload on disk.
 */
using AntdUI;
using Panel = System.Windows.Forms.Panel;
using PharmacyManagement.Domain;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Resources;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// A failed check throws, so the first failure stops the whole run and the PASS line is never
    /// printed.
    /// </summary>
    internal static class JournalEntriesRecoverySelfTests
    {
        /// <summary>
        /// Reaches the form's private instance members, which the test drives directly instead of
        /// going through UI events.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }

        /// <summary>
        /// If no private instance method with that name exists, GetMethod returns null and the call
        /// below throws NullReferenceException.
        /// </summary>
        static void Invoke(JournalEntriesForm form, string name)
        {
            MethodInfo method = typeof(JournalEntriesForm).GetMethod(name, Private);
            method.Invoke(form, null);
        }

        /// <summary>
        /// GetValue boxes value types, so the cast also unboxes fields such as the bool
        /// journalDraftAccepted; a wrong T throws InvalidCastException.
        /// </summary>
        static T Field<T>(JournalEntriesForm form, string name)
        {
            FieldInfo field = typeof(JournalEntriesForm).GetField(name, Private);
            return (T)field.GetValue(form);
        }

        /// <summary>
        /// Pumps the WinForms message loop while waiting, because the form's async write continues
        /// on the UI thread and blocking on the task here would never let it finish.
        /// </summary>
        static void Pump(Task task)
        {
            Stopwatch wait = Stopwatch.StartNew();
            // Polls every 5 ms and gives up after 8 seconds of wall time.
            while (!task.IsCompleted && wait.Elapsed < TimeSpan.FromSeconds(8))
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(5);
            }
            if (!task.IsCompleted) throw new TimeoutException("Owned recovery editor did not complete.");
            // GetResult rethrows the task's own exception rather than wrapping it in an
            // AggregateException.
            task.GetAwaiter().GetResult();
        }

        internal static void Verify()
        {
            // The theme setting is global, so it is saved here and restored in the outer finally.
            string originalTheme = Properties.Setings.Default.ThemeMode;
            int fixtures = 0;
            try
            {
                // Two themes by two directions by two owners gives eight fixtures, and the
                // fixtures counter only reaches eight if every one of them passes.
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool leftToRight in new[] { false, true })
                        foreach (string owner in new[] { "Manual", "OpeningEntry" })
                        {
                        Properties.Setings.Default.ThemeMode = theme;
                        // A session is started for each fixture and cleared only once, after all
                        // fixtures have run.
                        SessionContext.Start(
                        "recovery-editor-fixture",
                        "Manager",
                        "QA-RECOVERY");
                        // A GUID in "N" format is 32 hex digits with no hyphens, so every fixture
                        // gets its own empty store directory.
                        string directory = Path.Combine(
                        Path.GetTempPath(),
                        "PharmacyJournalEditor-" + Guid.NewGuid().ToString("N"));
                        string salt = new string('f', 64);
                        // Builds a balanced two-line request: the first line debits 1250.50 and
                        // the second credits 1250.50 with cost center 7. These values are compared
                        // again after the form restores the request.
                        var pending = JournalPendingRequest.Create(
                        new DateTime(2026, 10, 5),
                        owner,
                        "قيد مُشكّل Cash 500 mg",
                        new[]
                        {
                            new JournalLineValues(
                                "1000",
                                1250.50m,
                                0,
                                "باراسيتامول 500 mg A&B", null),
                            new JournalLineValues(
                                "2000",
                                0,
                                1250.50m,
                                null, costCenterId: 7)
                        });
                        // These counters are captured by the delegates below. committed stands in
                        // for server state that both the post delegate and the status delegate
                        // see.
                        int reads = 0;
                        int posts = 0;
                        int committed = 0;
                        try
                        {
                            // The seeding store is disposed after saving, so the form's own store
                            // has to read the request back from disk.
                            using (var seed = new JournalPendingStore(directory, salt, owner))
                                seed.Save(pending);
                            using (var form = new JournalEntriesForm("استعادة قيد", owner, true))
                            {
                                form.ShowInTaskbar = false;
                                form.StartPosition = FormStartPosition.Manual;
                                // Show raises Load and creates the window handle. The far
                                // off-screen location keeps the window from appearing during the
                                // test.
                                form.Location = new Point(-20000, -20000);
                                form.Show();
                                System.Windows.Forms.Application.DoEvents();
                                UiDirection.Apply(form, leftToRight);
                                // The coordinator takes a store, an always-true predicate, a post
                                // delegate and a status delegate.
                                var recovery = new JournalOperationRecovery(
                                new JournalPendingStore(directory, salt, owner),
                                () => true,
                                request =>
                                {
                                    posts++;
                                    Check(
                                    pending.HasSameContent(request),
                                    "Editor dispatched altered frozen request.");
                                    // Setting committed before throwing simulates a post that
                                    // committed on the server but whose reply was lost.
                                    committed = 82;
                                    return Task.FromException<int>(
                                    new IOException("Owned lost response fixture"));
                                },
                                (request, _) =>
                                {
                                    reads++;
                                    // The status reports the committed id, with an accepted flag
                                    // of true when that id is above zero and null when nothing is
                                    // committed yet.
                                    return Task.FromResult(
                                    new JournalSubmissionStatus(
                                    committed,
                                    committed > 0 ? true : (bool?)null));
                                });
                                // Replaces the form's coordinator, so the form's commands and
                                // writes run against these scripted delegates.
                                typeof(JournalEntriesForm).GetField(
                                "journalRecovery",
                                Private).SetValue(form, recovery);
                                Invoke(form, "RestoreJournalPendingPresentation");
                                Invoke(form, "ApplyJournalRecoveryLock");
                                var table = Field<DataTable>(form, "lines");
                                // Zero reads and zero posts prove that restoring the request and
                                // applying the lock never contact the server by themselves.
                                Check(
                                reads == 0 && posts == 0 && table.Rows.Count == 2,
                                "Opening editor automatically queried or posted.");
                                Check(
                                Field<TextBox>(form, "headerDescription").Text ==
                                    pending.Request.Description &&
                                Convert.ToDecimal(
                                table.Rows[0]["مدين محلي"]) ==
                                    1250.50m &&
                                Convert.ToInt32(
                                table.Rows[1]["CostCenterId"]) == 7,
                                "Restored editor changed header, amount or cost center.");
                                Check(
                                !Field<Panel>(form, "journalEditorViewport").Enabled &&
                                    !Field<DataGridView>(form, "linesGrid").Enabled,
                                "Uncertain editor remained editable.");
                                // Calling these commands directly skips any disabled buttons,
                                // which shows that the form itself refuses to replace a frozen
                                // request.
                                Invoke(form, "NewEntry");
                                Invoke(form, "ResetJournalDraft");
                                Invoke(form, "RemoveSelectedLine");
                                Invoke(form, "AddLine");
                                Check(
                                table.Rows.Count == 2 &&
                                    recovery.Pending.HasSameContent(pending.Request),
                                "New/reset/line command replaced uncertain request.");
                                Task<int> firstPath = form.RunJournalWriteAsync(
                                () => recovery.ExecuteAsync(CancellationToken.None), false);
                                Pump(firstPath);
                                // Expected trace: the status read returns (0, null), so the post
                                // runs, sets committed to 82 and throws. The result is 0 and the
                                // request stays pending, which the counts of one read and one post
                                // require.
                                Check(
                                firstPath.Result == 0 && posts == 1 && reads == 1 &&
                                recovery.Pending != null && table.Rows.Count == 2,
                                "Lost reply cleared uncertain editor or changed request.");
                                Task<int> retry = form.RunJournalWriteAsync(
                                () => recovery.ExecuteAsync(CancellationToken.None), false);
                                Pump(retry);
                                // On retry the read sees committed 82 with accepted true and
                                // returns 82 without posting again. The pending request is
                                // resolved and the grid is cleared.
                                Check(
                                retry.Result == 82 && posts == 1 && reads == 2 &&
                                recovery.Pending == null && table.Rows.Count == 0,
                                "Editor retry duplicated post or failed to clear accepted draft.");
                                Check(
                                Field<Panel>(form, "journalEditorViewport").Enabled &&
                                    Field<DataGridView>(form, "linesGrid").Enabled,
                                "Accepted draft did not unlock editor.");
                                recovery.Dispose();
                                int rejectedPosts = 0;
                                // The first post is rejected before commit and any later post
                                // returns 83. The status always reports (0, null), meaning nothing
                                // was committed.
                                var rejectedRecovery = new JournalOperationRecovery(
                                new JournalPendingStore(directory, salt, owner),
                                () => true,
                                request =>
                                {
                                    rejectedPosts++;
                                    if (rejectedPosts == 1)
                                    {
                                        return Task.FromException<int>(
                                        new JournalPostRejectedException(
                                        request.SourceType,
                                        request.SourceId,
                                        new InvalidOperationException(
                                        "Owned precommit rollback")));
                                    }
                                    return Task.FromResult(83);
                                },
                                (_, __) => Task.FromResult(
                                new JournalSubmissionStatus(0, null)));
                                typeof(JournalEntriesForm).GetField(
                                "journalRecovery",
                                Private).SetValue(form, rejectedRecovery);
                                // Prepare loads the pending request into the new coordinator
                                // before the form restores and locks the editor from it.
                                rejectedRecovery.Prepare(pending);
                                Invoke(form, "RestoreJournalPendingPresentation");
                                Invoke(form, "ApplyJournalRecoveryLock");
                                Task<int> confirmedRejection = form.RunJournalWriteAsync(
                                () => rejectedRecovery.ExecuteAsync(CancellationToken.None), false);
                                Pump(confirmedRejection);
                                // A confirmed rejection is handled differently from a lost reply:
                                // the draft stays loaded, the editor is unlocked for correction
                                // and the status text gives distinct guidance.
                                Check(
                                confirmedRejection.Result == 0 &&
                                    rejectedRecovery.CanCorrectRejected &&
                                    table.Rows.Count == 2 &&
                                    Field<Panel>(form, "journalEditorViewport").Enabled &&
                                    Field<Label>(form, "statusLabel").Text
                                        .Contains("أُكد التراجع"),
                                "Confirmed rejection did not retain editable draft with distinct guidance.");
                                // Keeps the date, source id and lines of the request and changes
                                // only the description.
                                var corrected = JournalPendingRequest.Restore(new JournalPostRequest(
                                pending.Request.Date,
                                owner,
                                pending.Request.SourceId,
                                "بيان مُصحح 500 mg",
                                pending.Request.Lines));
                                rejectedRecovery.CorrectRejected(corrected);
                                Invoke(form, "RestoreJournalPendingPresentation");
                                Invoke(form, "ApplyJournalRecoveryLock");
                                // Once the correction is persisted, the editor must freeze again
                                // until the retry settles.
                                Check(
                                !Field<Panel>(form, "journalEditorViewport").Enabled,
                                "Persisted corrected request was not frozen before recheck.");
                                Task<int> correctedRetry = form.RunJournalWriteAsync(
                                () => rejectedRecovery.ExecuteAsync(CancellationToken.None), false);
                                Pump(correctedRetry);
                                // The second post returns 83, so the correction is accepted, the
                                // pending request is resolved and the grid is cleared.
                                Check(
                                correctedRetry.Result == 83 && rejectedPosts == 2 &&
                                    table.Rows.Count == 0 && rejectedRecovery.Pending == null,
                                "Corrected request did not clear after acceptance.");
                                rejectedRecovery.Dispose();
                                // The status reports id 82 with accepted false, which stands for a
                                // saved entry whose content differs from the request. The post
                                // delegate throws if it is ever reached.
                                var conflictRecovery = new JournalOperationRecovery(
                                new JournalPendingStore(directory, salt, owner),
                                () => true,
                                _ => throw new InvalidOperationException(
                                "Mismatching acceptance must not post."),
                                (_, __) => Task.FromResult(
                                new JournalSubmissionStatus(82, false)));
                                typeof(JournalEntriesForm).GetField(
                                "journalRecovery",
                                Private).SetValue(form, conflictRecovery);
                                conflictRecovery.Prepare(pending);
                                Invoke(form, "RestoreJournalPendingPresentation");
                                Invoke(form, "ApplyJournalRecoveryLock");
                                Task<int> conflicting = form.RunJournalWriteAsync(
                                () => conflictRecovery.ExecuteAsync(CancellationToken.None), false);
                                Pump(conflicting);
                                // The result is 82 but the content mismatches, so the edits are
                                // kept. The draft is marked accepted and the editor stays locked,
                                // with its own status text rather than a success message.
                                Check(
                                conflicting.Result == 82 &&
                                    !conflictRecovery.AcceptedContentMatchesRequest &&
                                    table.Rows.Count == 2 &&
                                    Field<bool>(form, "journalDraftAccepted") &&
                                    !Field<Panel>(form, "journalEditorViewport").Enabled &&
                                    Field<Label>(form, "statusLabel").Text
                                        .Contains("لم تعتمد التعديلات الحالية"),
                                "Different saved data cleared edits or was presented as new success.");
                                // Only an explicit NewEntry discards a mismatching accepted draft
                                // and unlocks the editor.
                                Invoke(form, "NewEntry");
                                Check(
                                table.Rows.Count == 0 &&
                                    Field<Panel>(form, "journalEditorViewport").Enabled,
                                "Explicit new did not unlock mismatching accepted draft.");
                                // The request is prepared again before disposal, so the check
                                // after the using block tests whether closing the window keeps a
                                // live pending payload.
                                conflictRecovery.Prepare(pending);
                                Invoke(form, "RestoreJournalPendingPresentation");
                                Invoke(form, "ApplyJournalRecoveryLock");
                                form.Dispose();
                            }
                            // A fresh store over the same directory shows what survives on disk
                            // after the form and its coordinators have been disposed.
                            using (var recovered = new JournalPendingStore(
                                directory,
                                salt,
                                owner))
                            {
                                Check(
                                    recovered.Load().HasSameContent(pending.Request),
                                    "Window disposal erased pending payload.");
                                // Resolving the request removes the payload before the directory
                                // is deleted.
                                recovered.Resolve(pending.Request.SourceId);
                            }
                            // Only reached when every check in the fixture has passed.
                            fixtures++;
                        }
                        finally
                        {
                            // Before the recursive delete, the full path must lie under the temp
                            // path and its last segment must carry the fixture prefix; otherwise
                            // the delete is refused.
                            string root = Path.GetFullPath(directory);
                            if (!root.StartsWith(
                                    Path.GetFullPath(Path.GetTempPath()),
                                    StringComparison.OrdinalIgnoreCase) ||
                                !Path.GetFileName(root)
                                    .StartsWith("PharmacyJournalEditor-", StringComparison.Ordinal))
                                throw new InvalidOperationException(
                                    "Owned cleanup escaped temporary directory.");
                            if (Directory.Exists(root)) Directory.Delete(root, true);
                        }
                    }
                // Runs only when no check threw, so on success the count is eight.
                Console.WriteLine(
                    "PASS: " + fixtures.ToString() +
                    " owned journal recovery editor cases: themes/directions/manual/opening, passive " +
                    "restore, exact local amount/center/header, frozen commands, " +
                    "lost reply/retry without duplicate, unlock after acceptance and disposal persistence. " +
                    "Injected collaborators; actual SaveEntryAsync and SQL end-to-end remain separate.");
            }
            finally
            {
                // Runs even when a fixture fails, so the session and theme state from the last
                // fixture never leaks out of the test.
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = originalTheme;
            }
        }
    }
}
