/*
 * Self-test checks for the inventory alerts, movement and report screens, run against real forms
 * and against service and session types that use probe repositories. Layout checks show forms away
 * from the visible desktop, resize them through Prepare and find controls by name with Require.
 * They then assert sizes, theme colors, default values and Arabic/English direction. Private
 * members such as RefreshData, LoadMovementAsync, movementSession and BindGrid are reached by
 * reflection, so renaming them breaks these tests. Asynchronous checks hold each read open on a
 * TaskCompletionSource and change cancellation, session context or permission flags in between.
 * They then complete the read and observe how its result is handled.
 */
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {

        /// <summary>
        /// Checks the alerts form at two sizes, then its threshold validation, its preview status
        /// and English/Arabic switching, and finally that InventoryService.GetInventoryAlerts
        /// rejects out-of-range limits. Each failing check throws InvalidOperationException, and
        /// most messages carry the measured values, so the message itself shows which condition
        /// broke.
        /// </summary>
        private static void VerifyInventoryAlertsLayout()
        {
            using (InventoryAlertsForm form = new InventoryAlertsForm(false))
            {
                // Manual placement at a far negative point keeps the shown window off the visible
                // desktop while it still gets a real handle and a layout pass.
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                // 860×560 is a compact window and 1120×700 a wider one; every check inside the
                // loop must hold at both sizes.
                Size[] sizes = new[] { new Size(860, 560), new Size(1120, 700) };
                foreach (Size size in sizes)
                {
                    Prepare(form, size);
                    // Controls are looked up again after each Prepare rather than reused, so the
                    // checks read whichever instances exist at the current size.
                    FlowLayoutPanel footer = Require<FlowLayoutPanel>(form, "inventoryAlertsFooter");
                    Input lowThreshold = Require<Input>(form, "inventoryAlertsLowStock");
                    Input expiryThreshold = Require<Input>(form, "inventoryAlertsExpiringDays");
                    Label hint = Require<Label>(form, "__GridEmptyState");
                    Panel header = Require<Panel>(form, "inventoryDataHeader");
                    Label title = Require<Label>(header, "inventoryDataTitle");
                    // The footer must sit flush with the bottom of the client area and hold
                    // exactly four children. The inputs must show the defaults 10 and 30, be at
                    // least 44 pixels tall and keep RightToLeft.No. The empty-state hint must be
                    // visible, non-blank and within its parent's right edge. Header and title
                    // colors are compared with UiTheme values rather than fixed colors.
                    if (footer.Bottom != form.ClientSize.Height
                        || footer.Controls.Count != 4
                        || lowThreshold.Text != "10"
                        || expiryThreshold.Text != "30"
                        || lowThreshold.Height < 44
                        || expiryThreshold.Height < 44
                        || !hint.Visible
                        || string.IsNullOrWhiteSpace(hint.Text)
                        || hint.Right > hint.Parent.ClientSize.Width
                        || lowThreshold.RightToLeft != RightToLeft.No
                        || expiryThreshold.RightToLeft != RightToLeft.No
                        || header.BackColor != UiTheme.Background
                        || title.ForeColor != UiTheme.Text)
                    {
                        throw new InvalidOperationException("Inventory alerts defaults or fixed footer are invalid at " + size + ": footer=" + footer.Bounds + "/" + form.ClientSize + ", controls=" + footer.Controls.Count + ", values=" + lowThreshold.Text + "/" + expiryThreshold.Text + ", heights=" + lowThreshold.Height + "/" + expiryThreshold.Height + ", hint=" + hint.Visible + "/" + hint.Bounds + ", directions=" + lowThreshold.RightToLeft + "/" + expiryThreshold.RightToLeft + ", header=" + header.BackColor + "/" + UiTheme.Background + ", title=" + title.ForeColor + "/" + UiTheme.Text + ".");
                    }

                    // Only three of the four footer children are named here; each must lie inside
                    // the footer, be at least 44 pixels tall and keep the UiTheme.Primary border
                    // color.
                    foreach (string actionName in new[] { "inventoryAlertsRefresh", "inventoryAlertsPrint", "inventoryAlertsExport" })
                    {
                        Button action = Require<Button>(footer, actionName);
                        RequireInside(footer, action, "inventory alerts action " + actionName);
                        if (action.Height < 44
                            || action.DefaultBorderColor != UiTheme.Primary)
                        {
                            throw new InvalidOperationException("Inventory alerts action lost its green 44px target: " + actionName + ".");
                        }
                    }
                }

                Input days = Require<Input>(form, "inventoryAlertsExpiringDays");
                // RefreshData is private, so it is fetched by name; the explicit null check turns
                // a rename into a clear failure instead of a NullReferenceException on Invoke.
                var refresh = typeof(InventoryAlertsForm).GetMethod("RefreshData", BindingFlags.Instance | BindingFlags.NonPublic);
                if (refresh == null)
                {
                    throw new InvalidOperationException("Inventory alerts refresh cannot be verified.");
                }

                // 3651 is one past the 3650 upper bound named in the expected status text.
                // RefreshData must stop and put that range message in the status label; the
                // failure text links a missing message to the value reaching SQL or being silently
                // changed.
                days.Text = "3651";
                refresh.Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains("بين 0 و3650"))
                {
                    throw new InvalidOperationException("Inventory alerts threshold reached SQL or was silently changed.");
                }

                // With both thresholds back at their valid defaults, a form built with false must
                // state in its status that the database was not read; the English run below checks
                // the matching English status.
                days.Text = "30";
                Input lowStock = Require<Input>(form, "inventoryAlertsLowStock");
                lowStock.Text = "10";
                refresh.Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains("لم تُقرأ قاعدة البيانات"))
                {
                    throw new InvalidOperationException("Inventory alerts preview reached SQL for valid thresholds.");
                }

                // Switching to English must keep the shared page-header geometry: a 40-pixel title
                // at top 4 whose parent panel still has a subtitle found by
                // ScreenChrome.SubtitleOf.
                form.ApplyPresentation(true);
                Prepare(form, new Size(860, 560));
                FlowLayoutPanel englishFooter = Require<FlowLayoutPanel>(form, "inventoryAlertsFooter");
                Label englishTitle = Require<Label>(form, "inventoryDataTitle");
                if (englishTitle.Height != 40
                    || englishTitle.Top != 4
                    || ScreenChrome.SubtitleOf((Panel)englishTitle.Parent) == null)
                {
                    throw new InvalidOperationException("Inventory alerts title must retain the shared page-header geometry after switching to English.");
                }

                // In English the form must drop right-to-left and mirrored layout, show English
                // texts and accessible names, and place Refresh to the left of Print, which shows
                // that the footer order follows the direction.
                if (form.RightToLeft != RightToLeft.No
                    || form.RightToLeftLayout
                    || form.Text != "Inventory alerts"
                    || Require<Label>(form, "inventoryDataTitle").Text != "Inventory alerts"
                    || lowStock.AccessibleName != "Low-stock threshold"
                    || days.AccessibleName != "Days until expiry"
                    || Require<Button>(englishFooter, "inventoryAlertsRefresh").Text != "Refresh"
                    || Require<Button>(englishFooter, "inventoryAlertsRefresh").Left >= Require<Button>(englishFooter, "inventoryAlertsPrint").Left)
                {
                    throw new InvalidOperationException("Inventory alerts English direction or labels failed.");
                }

                // Refresh is invoked again after the switch so the preview status is rebuilt in
                // English and not left over from the Arabic run.
                refresh.Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains("no database data was read"))
                {
                    throw new InvalidOperationException("Inventory alerts English preview status is missing.");
                }

                // Back in Arabic, the footer found during the English run is reused without a new
                // lookup, so the test also relies on the language switch keeping that footer
                // control. Refresh must now sit to the right of Print.
                form.ApplyPresentation(false);
                Prepare(form, new Size(860, 560));
                if (form.RightToLeft != RightToLeft.Yes
                    || !form.RightToLeftLayout
                    || form.Text != "تنبيهات المخزون"
                    || Require<Button>(englishFooter, "inventoryAlertsRefresh").Left <= Require<Button>(englishFooter, "inventoryAlertsPrint").Left)
                {
                    throw new InvalidOperationException("Inventory alerts did not restore Arabic direction: form=" + form.RightToLeft + "/" + form.RightToLeftLayout + ", title=" + form.Text + ", actions=" + Require<Button>(englishFooter, "inventoryAlertsRefresh").Left + "/" + Require<Button>(englishFooter, "inventoryAlertsPrint").Left + ", flow=" + englishFooter.FlowDirection + ".");
                }
            }

            // Each pair supplies the two arguments of GetInventoryAlerts: a negative first value,
            // a negative second value, or 3651 as the second value must be refused.
            int[][] invalid = new[]
            {
                new[] { -1, 30 },
                new[] { 10, -1 },
                new[] { 10, 3651 }
            };
            foreach (int[] threshold in invalid)
            {
                bool rejected = false;
                // Only InvalidOperationException counts as a rejection; any other exception type
                // escapes and fails the whole run, and a normal return is reported together with
                // the offending pair.
                try { InventoryService.GetInventoryAlerts(threshold[0], threshold[1]); }
                catch (InvalidOperationException) { rejected = true; }
                if (!rejected)
                {
                    throw new InvalidOperationException("Inventory alerts service accepts invalid limits: " + threshold[0] + ", " + threshold[1] + ".");
                }
            }
        }

        /// <summary>
        /// Waits up to 10 seconds for a task that may depend on continuations queued to the UI
        /// message loop, pumping that loop with Application.DoEvents while this thread waits.
        /// GetAwaiter().GetResult() then rethrows a faulted task's own exception rather than an
        /// AggregateException, so callers see the real failure.
        /// </summary>
        private static void FinishMovementRead(Task task)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!task.IsCompleted)
            {
                if (DateTime.UtcNow > deadline) throw new Exception("Movement read continuation did not complete.");
                Application.DoEvents();
                Thread.Sleep(1);
            }
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Drives LoadMovementAsync through pending, failure, retry, changed-context and disposal
        /// rounds. A probe session replaces the form's private movementSession, so each lookup and
        /// movement read finishes only when the test completes it.
        /// </summary>
        private static void VerifyInventoryMovementLookupAsync()
        {
            using (InventoryMovementForm form = new InventoryMovementForm(false))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                Application.DoEvents();
                MovementReportReadProbe async = new MovementReportReadProbe();
                // The session's context check reads this local through the lambda below, so
                // setting it to false later changes what the session sees in the middle of a read.
                bool context = true;
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
                // movementSession is private and is set by reflection; if GetField returns null
                // after a rename, the failure shows up here as a NullReferenceException.
                typeof(InventoryMovementForm).GetField("movementSession", Flags).SetValue(form, new InventoryPostingSession(
                    new InventoryContextProbe(),
                    new OperationActor { UserName = "original-user", UserRole = "original-role" },
                    () => context,
                    contextKey: null, reads: async));
                var load = typeof(InventoryMovementForm).GetMethod("LoadMovementAsync", Flags);
                var lookup = new TaskCompletionSource<IReadOnlyList<InventoryMedicineLookupRow>>();
                // The lambda captures the lookup variable itself, not its current value, so each
                // later reassignment of lookup hands the next load a fresh, unfinished task.
                async.Lookup = () => lookup.Task;
                Task first = (Task)load.Invoke(form, null);
                ComboBox medicine = Require<ComboBox>(form, "inventoryMovementMedicine");
                Button refresh = Require<Button>(form, "inventoryMovementRefresh");
                Button print = Require<Button>(form, "inventoryMovementPrint");
                // While the lookup is unfinished, the load must still be running and the medicine
                // list, Refresh and Print must all be disabled.
                if (first.IsCompleted || medicine.Enabled || refresh.Enabled || print.Enabled)
                {
                    throw new Exception("Movement lookup allows reading/output before medicine options load.");
                }

                // Faulting the lookup with a recognizable message lets the check prove that this
                // text never reaches the status label. The label must instead carry a failure
                // phrase and a support-code label in the language chosen by
                // UiDirection.IsLeftToRight, with Refresh enabled for a retry and Print still off.
                lookup.SetException(new InvalidOperationException("Lookup fixture failure"));
                FinishMovementRead(first);
                string failure = Require<Label>(form, "inventoryDataStatus").Text;
                if (!refresh.Enabled
                    || print.Enabled
                    || failure.Contains("Lookup fixture failure")
                    || (!failure.Contains(UiDirection.IsLeftToRight ? "Could not" : "تعذر")
                        || !failure.Contains(UiDirection.IsLeftToRight ? "Support code" : "رمز الدعم")))
                {
                    throw new Exception("Movement lookup failure exposed technical text or has no retry/support status.");
                }

                lookup = new TaskCompletionSource<IReadOnlyList<InventoryMedicineLookupRow>>();
                Task retry = (Task)load.Invoke(form, null);
                // The retry's lookup finishes at once with one medicine keyed A; the form must
                // then start a movement read for it, and that read shows up in the probe's Pending
                // list.
                lookup.SetResult(new List<InventoryMedicineLookupRow> { new InventoryMedicineLookupRow("A", "دواء تجريبي 500 mg", 10) });
                DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                // Polls with DoEvents because the movement read starts from a continuation that
                // needs the message loop; the 10-second deadline bounds the wait.
                while (async.Pending.Count == 0)
                {
                    if (DateTime.UtcNow > deadline) throw new Exception("Movement lookup did not dispatch initial movement read.");
                    Application.DoEvents();
                    Thread.Sleep(1);
                }
                // An empty row set for A leaves nothing to print, so after the retry the list and
                // Refresh must be enabled with A selected while Print stays disabled.
                async.Pending[0].SetResult(new InventoryOperationReadSnapshot("A", 10, Array.Empty<InventoryMovementReadRow>()));
                FinishMovementRead(retry);
                if (!medicine.Enabled
                    || !refresh.Enabled
                    || InventoryMedicineSelection.SelectedName(medicine) != "A"
                    || print.Enabled)
                {
                    throw new Exception("Movement lookup retry lost options/key or enables empty output.");
                }

                lookup = new TaskCompletionSource<IReadOnlyList<InventoryMedicineLookupRow>>();
                // The context flag is cleared after this load starts but before its lookup
                // returns, so the late result B must be discarded and A must remain selected.
                Task changedContext = (Task)load.Invoke(form, null);
                context = false;
                lookup.SetResult(new List<InventoryMedicineLookupRow> { new InventoryMedicineLookupRow("B", "خيار متأخر", 20) });
                FinishMovementRead(changedContext);
                if (InventoryMedicineSelection.SelectedName(medicine) != "A" || print.Enabled)
                {
                    throw new Exception("Changed context replaced movement lookup options.");
                }

                // Context is restored so that this last load can be stopped only by disposal and
                // not by the context check.
                context = true;
                lookup = new TaskCompletionSource<IReadOnlyList<InventoryMedicineLookupRow>>();
                Task disposed = (Task)load.Invoke(form, null);
                // The token given to the probe's lookup is captured before Dispose, which must
                // cancel it; the lookup is completed afterwards so that FinishMovementRead can see
                // the task end instead of timing out.
                CancellationToken captured = async.LookupToken;
                form.Dispose();
                if (!captured.IsCancellationRequested) throw new Exception("Closing movement report did not cancel medicine lookup.");
                lookup.SetResult(new List<InventoryMedicineLookupRow>());
                FinishMovementRead(disposed);
            }

            Console.WriteLine("PASS movement medicine lookup: pending state, failure/retry, selected key, context change, close cancellation; no SQL.");
        }

        /// <summary>
        /// Runs every combination of the two theme modes and two directions, four in all, against
        /// the summary, turnover and alerts forms; each form is built fresh and disposed by
        /// VerifyOutputState. The saved ThemeMode in Properties.Setings is restored in finally even
        /// when a check throws, and the session-read checks run inside the same try.
        /// </summary>
        internal static void VerifyInventoryReportOutputStates()
        {
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string themeMode in new[] { "Light", "Dark" })
                {
                    foreach (bool leftToRight in new[] { false, true })
                    {
                        // ThemeMode is set before the forms are constructed, so each new form is
                        // built under the mode being tested.
                        Properties.Setings.Default.ThemeMode = themeMode;
                        VerifyOutputState(new InventoryMovementSummaryForm(false),
                            form => ((InventoryMovementSummaryForm)form).ApplyPresentation(leftToRight),
                            "inventorySummaryPrint", "inventorySummaryExport");
                        VerifyOutputState(new InventoryTurnoverForm(false),
                            form => ((InventoryTurnoverForm)form).ApplyPresentation(leftToRight),
                            "inventoryTurnoverPrint", "inventoryTurnoverExport");
                        VerifyOutputState(new InventoryAlertsForm(false),
                            form => ((InventoryAlertsForm)form).ApplyPresentation(leftToRight),
                            "inventoryAlertsPrint", "inventoryAlertsExport");
                    }
                }

                VerifyInventoryAlertSessionReads();
                VerifyInventoryOperationalReportReads();
                VerifyInventoryIntegritySessionReads();
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalTheme;
            }

            Console.WriteLine("PASS inventory report output states: print/export disabled at empty state, enabled for data, disabled after clearing; movement summary, turnover, alerts; both themes and directions; no SQL.");
        }

        /// <summary>
        /// Checks InventoryAlertReadSession with a normal read, a cancelled read, a read whose
        /// context changes while it is in flight, and a read without permission. The probe records
        /// each request and holds each read in Pending by index, so indices 0 to 2 belong to the
        /// first three loads, in order.
        /// </summary>
        private static void VerifyInventoryAlertSessionReads()
        {
            // Both flags are captured by the service's permission lambda and the session's context
            // lambda, and they are changed between calls.
            bool allowed = true;
            bool context = true;
            InventoryAlertAsyncReadProbe repository = new InventoryAlertAsyncReadProbe();
            InventoryAlertReadSession session = new InventoryAlertReadSession(
                new InventoryAlertReadService(repository, actor => allowed),
                new OperationActor { UserName = "alert-user", UserRole = "Manager" },
                () => context);

            // The same medicine name is passed twice, but the recorded request must hold it only
            // once. The six columns of AlertFixture must also come back unchanged.
            var first = session.LoadAsync(10, 30, new[] { "دواء الاختبار", "دواء الاختبار" }, CancellationToken.None);
            repository.Pending[0].SetResult(AlertFixture("مخزون منخفض"));
            OperationalReportResult report = first.GetAwaiter().GetResult();
            if (report.Rows.Count != 1
                || report.Columns.Count != 6
                || repository.Requests[0].AffectedMedicines.Count != 1
                || repository.Requests[0].AffectedMedicines[0] != "دواء الاختبار")
            {
                throw new Exception("Async alert service did not preserve the result schema.");
            }

            using (CancellationTokenSource source = new CancellationTokenSource())
            {
                // The token is cancelled before any data arrives. Pending[1] then completes
                // normally, yet awaiting the load must still throw OperationCanceledException;
                // reaching the next line means a result got through.
                var cancelled = session.LoadAsync(10, 30, source.Token);
                source.Cancel();
                repository.Pending[1].SetResult(AlertFixture("منتهي"));
                try
                {
                    cancelled.GetAwaiter().GetResult();
                    throw new Exception("Cancelled alert read returned a result.");
                }
                catch (OperationCanceledException)
                {
                }
            }

            var changed = session.LoadAsync(10, 30, CancellationToken.None);
            // Clearing context between the start and the completion of a read must turn a
            // successful repository result into InvalidOperationException.
            context = false;
            repository.Pending[2].SetResult(AlertFixture("منتهي"));
            try
            {
                changed.GetAwaiter().GetResult();
                throw new Exception("Alert read accepted a changed session context.");
            }
            catch (InvalidOperationException)
            {
            }

            context = true;
            // Nothing completes a pending read for this call, so the UnauthorizedAccessException
            // has to surface without any repository result. Context is reset first, so a missing
            // permission is the only reason left to fail.
            allowed = false;
            try
            {
                session.LoadAsync(10, 30, CancellationToken.None).GetAwaiter().GetResult();
                throw new Exception("Unauthorized alert read was accepted.");
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Follows the same steps as the alert session checks, spread across movement summary and
        /// turnover reads. The probe keeps separate request and pending lists for each report. The
        /// method ends by checking that the request constructors validate their arguments.
        /// </summary>
        private static void VerifyInventoryOperationalReportReads()
        {
            bool allowed = true;
            bool context = true;
            InventoryOperationalReportReadProbe repository = new InventoryOperationalReportReadProbe();
            InventoryOperationalReportReadSession session = new InventoryOperationalReportReadSession(
                new InventoryOperationalReportReadService(repository, actor => allowed),
                new OperationActor { UserName = "inventory-report-user", UserRole = "Manager" },
                () => context);

            // A 30-day window ending today is used for every request, so from comes before to
            // unless the arguments are swapped on purpose.
            DateTime from = DateTime.Today.AddDays(-30);
            DateTime to = DateTime.Today;
            var summary = session.LoadMovementSummaryAsync(
                new InventoryMovementSummaryRequest(from, to, "باراسيتامول"),
                CancellationToken.None);
            repository.SummaryPending[0].SetResult(OperationalReportFixture("إجمالي الوارد"));
            OperationalReportResult summaryReport = summary.GetAwaiter().GetResult();
            // The search text must reach the repository request exactly as passed, and the
            // fixture's single row must come back.
            if (summaryReport.Rows.Count != 1 || repository.SummaryRequests[0].SearchText != "باراسيتامول")
            {
                throw new Exception("Movement summary async request or typed result changed.");
            }

            using (CancellationTokenSource source = new CancellationTokenSource())
            {
                // Turnover reads use their own pending list, so this first turnover read is
                // TurnoverPending[0] while the next summary read below is SummaryPending[1].
                var turnover = session.LoadTurnoverAsync(
                    new InventoryTurnoverRequest(from, to, 60),
                    source.Token);
                source.Cancel();
                repository.TurnoverPending[0].SetResult(OperationalReportFixture("التصنيف"));
                try
                {
                    turnover.GetAwaiter().GetResult();
                    throw new Exception("Cancelled turnover request returned a result.");
                }
                catch (OperationCanceledException)
                {
                }
            }

            var changed = session.LoadMovementSummaryAsync(
                new InventoryMovementSummaryRequest(from, to, string.Empty),
                CancellationToken.None);
            context = false;
            repository.SummaryPending[1].SetResult(OperationalReportFixture("إجمالي الوارد"));
            try
            {
                changed.GetAwaiter().GetResult();
                throw new Exception("Operational report accepted a changed database/user context.");
            }
            catch (InvalidOperationException)
            {
            }

            context = true;
            allowed = false;
            try
            {
                session.LoadTurnoverAsync(
                    new InventoryTurnoverRequest(from, to, 60),
                    CancellationToken.None).GetAwaiter().GetResult();
                throw new Exception("Unauthorized operational report read was accepted.");
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Construction itself must fail for a period whose end comes before its start, a
            // turnover threshold of 0, and a search text of 201 characters.
            ExpectReportValidationFailure(() => new InventoryMovementSummaryRequest(to, from, string.Empty),
                "Reversed movement summary period accepted.");
            ExpectReportValidationFailure(() => new InventoryTurnoverRequest(from, to, 0),
                "Invalid turnover threshold accepted.");
            ExpectReportValidationFailure(() => new InventoryMovementSummaryRequest(from, to, new string('x', 201)),
                "Oversized inventory search accepted.");
        }

        /// <summary>
        /// Applies the same four steps to InventoryIntegrityReadSession, whose LoadAsync takes only
        /// a token; the fixture's one row must survive the round trip.
        /// </summary>
        private static void VerifyInventoryIntegritySessionReads()
        {
            bool allowed = true;
            bool context = true;
            InventoryIntegrityReadProbe repository = new InventoryIntegrityReadProbe();
            InventoryIntegrityReadSession session = new InventoryIntegrityReadSession(
                new InventoryIntegrityReadService(repository, actor => allowed),
                new OperationActor { UserName = "integrity-user", UserRole = "Manager" },
                () => context);

            var first = session.LoadAsync(CancellationToken.None);
            repository.Pending[0].SetResult(OperationalReportFixture("الحالة"));
            if (first.GetAwaiter().GetResult().Rows.Count != 1)
            {
                throw new Exception("Inventory integrity async service did not preserve its result.");
            }

            using (CancellationTokenSource source = new CancellationTokenSource())
            {
                var cancelled = session.LoadAsync(source.Token);
                source.Cancel();
                repository.Pending[1].SetResult(OperationalReportFixture("الحالة"));
                try
                {
                    cancelled.GetAwaiter().GetResult();
                    throw new Exception("Cancelled inventory integrity read returned a result.");
                }
                catch (OperationCanceledException)
                {
                }
            }

            var changed = session.LoadAsync(CancellationToken.None);
            context = false;
            repository.Pending[2].SetResult(OperationalReportFixture("الحالة"));
            try
            {
                changed.GetAwaiter().GetResult();
                throw new Exception("Inventory integrity read accepted a changed context.");
            }
            catch (InvalidOperationException)
            {
            }

            context = true;
            allowed = false;
            try
            {
                session.LoadAsync(CancellationToken.None).GetAwaiter().GetResult();
                throw new Exception("Unauthorized inventory integrity read was accepted.");
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Passes only when action throws InvalidOperationException; if nothing is thrown it throws
        /// with failureMessage, and any other exception type propagates unchanged.
        /// </summary>
        private static void ExpectReportValidationFailure(Action action, string failureMessage)
        {
            try
            {
                action();
            }
            catch (InvalidOperationException)
            {
                return;
            }

            throw new Exception(failureMessage);
        }

        /// <summary>
        /// Builds a one-row, two-column result: a string item column plus a decimal column named by
        /// the caller, holding the value 12.5.
        /// </summary>
        private static OperationalReportResult OperationalReportFixture(string columnName)
        {
            return new OperationalReportResult(
                new[] { new OperationalReportColumn("الصنف", typeof(string)), new OperationalReportColumn(columnName, typeof(decimal)) },
                new[] { new object[] { "دواء اختبار", 12.5m } });
        }

        /// <summary>
        /// Builds a one-row result with exactly six columns, the count the alert session check
        /// asserts, and puts the caller's alert type in the first cell.
        /// </summary>
        private static OperationalReportResult AlertFixture(string type)
        {
            return new OperationalReportResult(
                new[]
                {
                    new OperationalReportColumn("نوع التنبيه", typeof(string)),
                    new OperationalReportColumn("الصنف", typeof(string)),
                    new OperationalReportColumn("الكمية", typeof(int)),
                    new OperationalReportColumn("تاريخ الانتهاء", typeof(DateTime)),
                    new OperationalReportColumn("الشركة", typeof(string)),
                    new OperationalReportColumn("التفاصيل", typeof(string))
                },
                new[] { new object[] { type, "دواء اختبار", 2, DateTime.Today.AddDays(1), "شركة اختبار", "تنبيه تجريبي" } });
        }

        /// <summary>
        /// Takes ownership of form and disposes it on exit. After apply sets the presentation,
        /// Print and Export must start disabled. They must turn on when the private base-class
        /// BindGrid binds one row and turn off again when it binds an empty table; null is passed
        /// as BindGrid's second argument both times.
        /// </summary>
        private static void VerifyOutputState(InventoryDataForm form, Action<InventoryDataForm> apply,
            string printName, string exportName)
        {
            using (form)
            {
                apply(form);
                Button print = Require<Button>(form, printName);
                Button export = Require<Button>(form, exportName);
                if (print.Enabled || export.Enabled)
                {
                    throw new Exception("Empty inventory report enabled print/export: " + printName);
                }

                // A single string column with one row is the smallest populated table, and its
                // column name matches the item column used by the report fixtures.
                DataTable rows = new DataTable();
                rows.Columns.Add("الصنف", typeof(string));
                rows.Rows.Add("دواء تجريبي 500 mg");
                typeof(InventoryDataForm).GetMethod("BindGrid", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { rows, null });
                if (!print.Enabled || !export.Enabled)
                {
                    throw new Exception("Inventory report did not enable outputs for populated rows: " + printName);
                }
                typeof(InventoryDataForm).GetMethod("BindGrid", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { new DataTable(), null });
                if (print.Enabled || export.Enabled)
                {
                    throw new Exception("Cleared inventory report retained print/export: " + printName);
                }
            }
        }
    }
}
