/*
 * Exercises InvoiceInventoryAlertPresenter.RefreshAsync against a fake alert reader on hidden
 * off-screen forms, under both themes and both text directions. Run installs one marshalling
 * context on a hidden owner form. For each scenario it starts a refresh, changes the session or
 * invoice predicate or disposes the form, completes the fake read by hand, and pumps messages
 * until the refresh finishes. It then checks the status label. VerifyOrdering then overlaps two
 * refreshes on the same controls, and every check updates the one static counter.
 */
namespace telvitia {
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using PharmacyManagement.Application;

    internal static class InvoiceInventoryAlertStatusSelfTests {
        private static int checks;
        /// <summary>
        /// Counts only passing checks, so the number in a failure message is how many checks passed
        /// before it.
        /// </summary>
        private static void Check(bool value) { if (!value) throw new Exception("Invoice alert UI check " + checks); checks++; }
        /// <summary>
        /// Builds one low-stock, one near-expiry and one expired row, or no rows when empty is
        /// true, so the alerts scenario expects each category counted as 1.
        /// </summary>
        private static OperationalReportResult Result(bool empty = false) {
            return new OperationalReportResult(new[] { new OperationalReportColumn("نوع التنبيه", typeof(string)) }, empty ? new object[0][] : new[] { new object[] { "مخزون منخفض" }, new object[] { "قريب الانتهاء" }, new object[] { "منتهي" } });
        }
        /// <summary>
        /// Runs the message loop for up to six seconds so posted continuations can run,
        /// reinstalling the test context after each pass. GetResult then rethrows a faulted or
        /// canceled task, so the failure and disposal scenarios pass only when the refresh absorbs
        /// those outcomes.
        /// </summary>
        private static void Pump(Task task, Context context) { var end = DateTime.UtcNow.AddSeconds(6); while (!task.IsCompleted && DateTime.UtcNow < end) { Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(context); Thread.Sleep(5); } Check(task.IsCompleted); task.GetAwaiter().GetResult(); }
        private static void VerifyOrdering(Context context, bool english) {
            // Covers all eight combinations of the old read failing or not, which read finishes
            // first, and whether both refreshes name the same invoice.
            foreach (bool oldFails in new[] { false, true }) foreach (bool currentFirst in new[] { false, true }) foreach (bool sameInvoice in new[] { false, true }) {
                using (var form = new Form { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-32000, -32000), Opacity = 0, ShowInTaskbar = false, RightToLeft = english ? RightToLeft.No : RightToLeft.Yes })
                using (var status = new Label { Dock = DockStyle.Top }) using (var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false }) {
                    form.Controls.Add(grid); form.Controls.Add(status); grid.Columns.Add("MedName", "MedName"); grid.Rows.Add("المورد");
                    form.Show(); Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(context);
                    var actor = new OperationActor { UserName = "owned-ordering", UserRole = "Manager" };
                    var oldRead = new Read(); var currentRead = new Read();
                    // The second refresh on the same label and grid is the latest request, and
                    // both predicates stay true, so only ordering decides which result may be
                    // shown.
                    var oldRefresh = InvoiceInventoryAlertPresenter.RefreshAsync(status, grid, "فاتورة-001", () => true, new InventoryAlertReadSession(oldRead, actor, () => true));
                    var currentRefresh = InvoiceInventoryAlertPresenter.RefreshAsync(status, grid, sameInvoice ? "فاتورة-001" : "فاتورة-002", () => true, new InventoryAlertReadSession(currentRead, actor, () => true));
                    Check(!oldRefresh.IsCompleted && !currentRefresh.IsCompleted);
                    var pendingText = status.Text;
                    Action releaseOld = () => { if (oldFails) oldRead.Pending.SetException(new System.IO.IOException("Owned old alert failure")); else oldRead.Pending.SetResult(Result()); };
                    // In either order the older read's result or failure must not overwrite the
                    // latest one. When it finishes first the text still equals the pending
                    // message, and the final text always reflects the current read's empty result.
                    if (currentFirst) { currentRead.Pending.SetResult(Result(true)); Pump(currentRefresh, context); releaseOld(); Pump(oldRefresh, context); }
                    else { releaseOld(); Pump(oldRefresh, context); Check(status.Text == pendingText); currentRead.Pending.SetResult(Result(true)); Pump(currentRefresh, context); }
                    Check(status.Text.Contains(english ? "No alerts" : "لا تنبيهات"));
                }
            }
        }
        internal static void Run() {
            // Keeps the theme and context for the finally block to restore.
            // CheckForIllegalCrossThreadCalls makes any control access off the UI thread throw, so
            // marshalling mistakes fail the run.
            checks = 0; var originalTheme = telvitia.Properties.Setings.Default.ThemeMode; var originalContext = SynchronizationContext.Current; using (var owner = new Form { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-32000, -32000), Opacity = 0, ShowInTaskbar = false }) { owner.Show(); Application.DoEvents(); var context = new Context(owner); SynchronizationContext.SetSynchronizationContext(context); Control.CheckForIllegalCrossThreadCalls = true;
            try {
                foreach (var theme in new[] { "Light", "Dark" }) foreach (var english in new[] { false, true }) {
                    telvitia.Properties.Setings.Default.ThemeMode = theme;
                    foreach (var scenario in new[] { "alerts", "empty", "stale-success", "stale-failure", "other-invoice", "disposed", "failure" }) {
                        using (var form = new Form { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-32000, -32000), Opacity = 0, ShowInTaskbar = false, RightToLeft = english ? RightToLeft.No : RightToLeft.Yes })
                        using (var status = new Label { Dock = DockStyle.Top }) using (var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false }) {
                            form.Controls.Add(grid); form.Controls.Add(status); grid.Columns.Add("MedName", "MedName"); grid.Rows.Add("المورد");
                            form.Show(); Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(context);
                            // Both flags are captured by the predicates, so changing them after
                            // the refresh starts simulates the context or the selected invoice
                            // moving on while the read is pending.
                            bool current = true; bool invoice = true; var read = new Read(); var session = new InventoryAlertReadSession(read, new OperationActor { UserName = "owned-alert", UserRole = "Manager" }, () => current);
                            var task = InvoiceInventoryAlertPresenter.RefreshAsync(status, grid, "المورد-001", () => invoice, session);
                            // The request must carry the raw grid cell as its only affected
                            // medicine, and the pending text must already name the invoice
                            // reference.
                            Check(!task.IsCompleted); Check(System.Linq.Enumerable.Single(read.Request.AffectedMedicines) == "المورد"); Check(status.Text.Contains("المورد-001"));
                            var pendingText = status.Text; Check(pendingText.Contains(english ? "Checking stock" : "جارٍ فحص المخزون"));
                            // Disposing the form must cancel the read through its token. The
                            // scenario stops there because the canceled task never gets a result.
                            if (scenario.StartsWith("stale")) current = false; if (scenario == "other-invoice") invoice = false; if (scenario == "disposed") { form.Dispose(); Pump(task, context); Check(read.Cancelled); continue; }
                            if (scenario == "failure" || scenario == "stale-failure") read.Pending.SetException(new System.IO.IOException("Owned alert read failure")); else read.Pending.SetResult(Result(scenario == "empty"));
                            Pump(task, context);
                            // Stale and other-invoice completions, success or failure, must leave
                            // the pending text untouched. Stale-failure lands here because it
                            // starts with "stale".
                            if (scenario.StartsWith("stale") || scenario == "other-invoice") Check(status.Text == pendingText);
                            else if (scenario == "alerts") { Check(status.Text.Contains(english ? "Low stock: 1" : "مخزون منخفض: 1")); Check(status.Text.Contains(english ? "expired: 1" : "منتهي: 1")); }
                            else if (scenario == "empty") Check(status.Text.Contains(english ? "No alerts" : "لا تنبيهات"));
                            else Check(status.Text.Contains(english ? "Support code:" : "رمز الدعم:"));
                        }
                    }
                    VerifyOrdering(context, english);
                }
            } finally { telvitia.Properties.Setings.Default.ThemeMode = originalTheme; SynchronizationContext.SetSynchronizationContext(originalContext); } }
            Console.WriteLine("PASS invoice inventory alert status: " + checks + " owned UI checks; RTL/LTR and themes, raw medicine/reference retained, counts/empty/failure language, stale context/invoice suppression, dispose cancellation and latest-request ordering; no SQL.");
        }

        private sealed class Context : SynchronizationContext {
            private readonly Control host;
            internal Context(Control h) { host = h; }
            /// <summary>
            /// Marshals each callback onto the owner form's UI thread and installs this context
            /// while it runs, so awaits inside it resume through the same context. The previous
            /// context is restored afterwards.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) { host.BeginInvoke(new Action(() => { var previous = Current; SetSynchronizationContext(this); try { callback(state); } finally { SetSynchronizationContext(previous); } })); }
        }

        private sealed class Read : IInventoryAlertSessionReadService {
            internal readonly TaskCompletionSource<OperationalReportResult> Pending = new TaskCompletionSource<OperationalReportResult>(); internal InventoryAlertRequest Request; internal bool Cancelled;
            /// <summary>
            /// Records the request and returns a task the test completes by hand. Cancellation
            /// marks Cancelled and uses TrySetCanceled so it does not throw if a result was already
            /// set.
            /// </summary>
            public Task<OperationalReportResult> GetAlertsAsync(InventoryAlertRequest request, OperationActor actor, CancellationToken cancellation) { Request = request; cancellation.Register(() => { Cancelled = true; Pending.TrySetCanceled(); }); return Pending.Task; }
        }
    }
}
