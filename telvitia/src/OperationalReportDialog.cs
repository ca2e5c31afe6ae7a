/*
 * Self-tests drive the operational report screen and its authorized read path with in-memory
 * fakes, plus a QA-only check that compares synchronous and asynchronous reads against a real SQL
 * Server database. The fakes record each call's request, actor and cancellation token. Each call
 * either returns a finished result, stays pending until the test completes a TaskCompletionSource,
 * or throws. Run first calls VerifyAuthorization. It then shows a real form for each theme, text
 * direction and catalog source, pumping the message loop until each awaited task finishes. The
 * file ends with an immutable descriptor for a report source and a serializable holder for saved
 * report settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    // Harness for construction, first/filter/session rejection,
    // actor-bound preview/print/export, SQL cancellation, faults, empty state,
    // fresh recovery, and disposal. Its final print/export calls are real.
    internal static class OperationalReportAsyncSelfTests
    {
        /// <summary>
        /// Counts passed assertions. Check adds one, and catch blocks that expect an exception add
        /// one directly. Run resets it to zero before printing the total.
        /// </summary>
        private static int checks;

        /// <summary>
        /// Increments Calls and stores its arguments before choosing an outcome, so a thrown Error
        /// still counts as a call. With Pending set, the task stays incomplete until the test
        /// completes it. Otherwise a finished result is returned, with no rows when Empty is set.
        /// </summary>
        private sealed class Reader : IOperationalReportAsyncReadService
        {
            internal int Calls; internal System.Threading.CancellationToken Token;
            internal OperationActor Actor; internal OperationalReportRequest Request;
            internal System.Threading.Tasks.TaskCompletionSource<OperationalReportResult> Pending;
            internal Exception Error; internal bool Empty;
            public System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(OperationalReportRequest request, OperationActor actor, System.Threading.CancellationToken token)
            {
                Calls += 1; Token = token; Actor = actor; Request = request;
                if (Error != null) throw Error;
                return Pending == null ? System.Threading.Tasks.Task.FromResult(Result(Empty)) : Pending.Task;
            }
        }

        /// <summary>
        /// Implements both the sync and the async repository interface, and the sync Load always
        /// throws. Any path that falls back to the synchronous method therefore fails the test
        /// instead of quietly succeeding.
        /// </summary>
        private sealed class Repository : IOperationalReportAsyncRepository, IOperationalReportRepository
        {
            internal int Calls; internal System.Threading.Tasks.TaskCompletionSource<OperationalReportResult> Pending;
            public OperationalReportResult Load(OperationalReportRequest request) { throw new InvalidOperationException("Sync fallback forbidden."); }
            public System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(OperationalReportRequest request, System.Threading.CancellationToken token)
            {
                Calls += 1; return Pending == null ? System.Threading.Tasks.Task.FromResult(Result(false)) : Pending.Task;
            }
        }

        private static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); checks += 1; }
        /// <summary>
        /// Spins the WinForms message loop with DoEvents so continuations posted back to the UI
        /// thread can run; blocking on the task alone would keep them from running. After 5000 ms
        /// it fails through Check, and GetResult rethrows any fault from the task.
        /// </summary>
        private static void Pump(System.Threading.Tasks.Task task)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!task.IsCompleted && watch.ElapsedMilliseconds < 5000) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
            Check(task.IsCompleted, "Owned operational task did not complete.");
            task.GetAwaiter().GetResult();
        }
        /// <summary>
        /// Reads a private instance field by name through reflection. A misspelled name makes
        /// GetField return null, so the test fails with a NullReferenceException rather than a
        /// clear message.
        /// </summary>
        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }
        /// <summary>
        /// Builds a two-column decimal/string result. The non-empty form has two rows that test
        /// fidelity: an amount with three decimal places, a tiny negative amount, a null cell, and
        /// a padded string containing characters that are special in markup.
        /// </summary>
        private static OperationalReportResult Result(bool empty = false)
        {
            return new OperationalReportResult(
                new[] { new OperationalReportColumn("Amount", typeof(decimal)), new OperationalReportColumn("Raw", typeof(string)) },
                empty ? new object[0][] : new[] { new object[] { 1250.375m, null }, new object[] { -0.005m, " Remember Me عربي A&B " } });
        }
        /// <summary>
        /// The predicate closes over the local allowed flag and checks both user name and role.
        /// Flipping allowed between or during calls changes the outcome without building a new
        /// service.
        /// </summary>
        private static void VerifyAuthorization()
        {
            var repository = new Repository(); bool allowed = true;
            var service = new AuthorizedOperationalReportReadService(repository, candidate => allowed && candidate.UserName == "owner" && candidate.UserRole == "Manager");
            var request = new OperationalReportRequest(OperationalReportKind.SalesLines, DateTime.Today, DateTime.Today, "");
            var actor = new OperationActor { UserName = "owner", UserRole = "Manager" };
            // The first authorized call must reach the repository exactly once, bringing Calls to
            // 1.
            Pump(service.LoadAsync(request, actor, System.Threading.CancellationToken.None)); Check(repository.Calls == 1, "Authorized read bypassed async repository.");
            // GetResult surfaces the denial whether the service throws synchronously or returns a
            // faulted task. Calls staying at 1 proves the check runs before the repository is
            // touched.
            allowed = false; try { service.LoadAsync(request, actor, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); throw new Exception("Unauthorized actor reached repository."); } catch (UnauthorizedAccessException) { checks += 1; } Check(repository.Calls == 1, "Preauthorization denial called repository.");
            allowed = true; repository.Pending = new System.Threading.Tasks.TaskCompletionSource<OperationalReportResult>();
            // This call reaches the repository, making Calls 2. Permission is then withdrawn while
            // the read is still pending.
            var late = service.LoadAsync(request, actor, System.Threading.CancellationToken.None); actor.UserName = "mutated"; allowed = false;
            // Authorization is evaluated again after the repository completes. The result arrives,
            // but allowed is now false, so the task must fault with UnauthorizedAccessException
            // instead of delivering rows.
            repository.Pending.SetResult(Result(false)); try { late.GetAwaiter().GetResult(); throw new Exception("Lost authorization delivered result."); } catch (UnauthorizedAccessException) { checks += 1; }
            repository.Pending = null; allowed = true; actor.UserName = "owner";
            using (var source = new System.Threading.CancellationTokenSource()) { source.Cancel(); try { service.LoadAsync(request, actor, source.Token).GetAwaiter().GetResult(); throw new Exception("Pre-canceled request ran."); } catch (OperationCanceledException) { checks += 1; } }
            // The count is still 2, from the first read and the pending one. Neither the denial
            // nor the pre-canceled request added a call.
            Check(repository.Calls == 2, "Pre-canceled request called repository.");
            repository.Pending = new System.Threading.Tasks.TaskCompletionSource<OperationalReportResult>();
            using (var source = new System.Threading.CancellationTokenSource())
            {
                // The token is canceled after the read has started but before the repository
                // finishes. The completed result must still be discarded as canceled.
                var pending = service.LoadAsync(request, actor, source.Token); source.Cancel(); repository.Pending.SetResult(Result(false));
                try { pending.GetAwaiter().GetResult(); throw new Exception("Canceled read delivered result."); } catch (OperationCanceledException) { checks += 1; }
            }
            repository.Pending = new System.Threading.Tasks.TaskCompletionSource<OperationalReportResult>();
            // The actor is renamed after the call starts, yet the read must succeed with both
            // rows. This shows the service captures the caller's identity when the call is made,
            // not when it completes.
            actor.UserName = "owner"; allowed = true; var mutableActor = service.LoadAsync(request, actor, System.Threading.CancellationToken.None);
            actor.UserName = "mutated"; repository.Pending.SetResult(Result(false)); Pump(mutableActor);
            Check(mutableActor.Result.Rows.Count == 2, "Mutable caller actor changed captured authorization.");
            // The session factory yields a non-current session without a login. Starting another
            // session, even for the same user, makes an earlier session stale. A Cashier role
            // never gets a current session.
            SessionContext.Clear();
            Check(!ApplicationServices.CreateOperationalReportReadSession().IsCurrent, "Anonymous factory is current.");
            SessionContext.Start("factory-owner", "Manager", "fixture"); var first = ApplicationServices.CreateOperationalReportReadSession();
            Check(first.IsCurrent, "Fresh factory denied owner.");
            SessionContext.Start("factory-owner", "Manager", "fixture");
            Check(!first.IsCurrent && ApplicationServices.CreateOperationalReportReadSession().IsCurrent, "Same-user login did not revoke factory.");
            SessionContext.Start("factory-cashier", "Cashier", "fixture"); Check(!ApplicationServices.CreateOperationalReportReadSession().IsCurrent, "Cashier obtained accounting operational report access.");
        }

        /// <summary>
        /// Refuses to run unless the trimmed database name ends in "_qa", ignoring case; "store_QA
        /// " passes and "store" throws. Each report kind is loaded both ways and compared on shape,
        /// schema and every raw cell.
        /// </summary>
        internal static void RunQa(string server, string database)
        {
            if (string.IsNullOrWhiteSpace(database) || !database.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("QA suffix required.");
            }
            string connectionString = Database.BuildSettingsConnectionString(server, database, true);
            var repository = new SqlOperationalReportRepository(() => new SqlConnection(connectionString));
            // One point is added per kind for shape, one per column and one per cell, plus one for
            // the cancellation check. A kind with 3 columns and 4 rows adds 1 + 3 + 12 = 16.
            int compared = 0;
            foreach (OperationalReportKind kind in Enum.GetValues(typeof(OperationalReportKind)))
            {
                // Both paths receive the identical request object, so any difference comes from
                // the sync and async query code, not from parameters.
                var request = new OperationalReportRequest(kind, new DateTime(2020, 01, 01), DateTime.Today, "");
                var synchronous = repository.Load(request);
                var asynchronous = repository.LoadAsync(request, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                if (synchronous.Columns.Count != asynchronous.Columns.Count || synchronous.Rows.Count != asynchronous.Rows.Count)
                {
                    throw new InvalidOperationException("QA async report shape changed: " + kind);
                }
                compared += 1;
                for (int column = 0; column < synchronous.Columns.Count; column += 1)
                {
                    if (synchronous.Columns[column].Name != asynchronous.Columns[column].Name || synchronous.Columns[column].DataType != asynchronous.Columns[column].DataType)
                    {
                        throw new InvalidOperationException("QA report schema changed: " + kind);
                    }
                    compared += 1;
                }
                for (int row = 0; row < synchronous.Rows.Count; row += 1)
                {
                    for (int column = 0; column < synchronous.Columns.Count; column += 1)
                    {
                        // The static object.Equals compares boxed values by value and treats two
                        // DBNull cells as equal, so a cell must match exactly in type and content.
                        if (!Equals(synchronous.Rows[row][column], asynchronous.Rows[row][column])) throw new InvalidOperationException("QA raw report parity changed: " + kind);
                        compared += 1;
                    }
                }
                Console.WriteLine("PASS QA readonly operational async parity: " + kind + "; rows=" + asynchronous.Rows.Count + "; columns=" + asynchronous.Columns.Count + ".");
            }
            using (var source = new System.Threading.CancellationTokenSource())
            {
                source.Cancel();
                // The connection factory throws if invoked. A pre-canceled LoadAsync must
                // therefore fail with OperationCanceledException before it tries to open SQL; any
                // other exception escapes and fails the run.
                var repository2 = new SqlOperationalReportRepository(() => throw new Exception("Pre-canceled request opened SQL."));
                try { repository2.LoadAsync(new OperationalReportRequest(OperationalReportKind.SalesLines, DateTime.Today, DateTime.Today, ""), source.Token).GetAwaiter().GetResult(); throw new Exception("Canceled repository returned."); }
                catch (OperationCanceledException) { compared += 1; }
            }
            Console.WriteLine("PASS QA readonly async parity: " + compared + " checks; all catalog sources, same sync/async queries/parameters, exact ordered raw schema/rows; no writes. Active SQL cancellation/permissions/concurrency remain separate.");
        }

        internal static void Run()
        {
            // The theme setting is saved because the loops overwrite it. The finally block
            // restores it and clears the session even when a check throws.
            checks = 0; string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                VerifyAuthorization();
                var previewReader = new Reader();
                using (var preview = new OperationalReportBuilderForm(true, () => new OperationalReportReadSession(previewReader, new OperationActor { UserName = "preview", UserRole = "Manager" }, () => true), null))
                {
                    // A form constructed with true as its first argument must answer false from
                    // LoadReportAsync without ever calling the reader.
                    var load = preview.LoadReportAsync(); Pump(load); Check(!load.Result && previewReader.Calls == 0, "Preview-mode internal route reached reader.");
                }
                // Runs every combination: 2 themes × 2 directions × the number of catalog sources.
                // Each combination gets a fresh session, reader and form, so no state leaks
                // between iterations.
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool rightToLeft in new[] { false, true })
                    {
                        foreach (int sourceIndex in Enumerable.Range(0, OperationalReportCatalog.GetSources().Count))
                        {
                            SessionContext.Start("operational-owner", "Manager", "fixture"); Properties.Setings.Default.ThemeMode = theme;
                            var reader = new Reader(); bool current = true;
                            // The factory reads the session revision when it creates a session.
                            // That session stays current only while current is true and no newer
                            // session has started since.
                            Func<OperationalReportReadSession> factory = () => { long revision = SessionContext.CurrentSessionRevision; return new OperationalReportReadSession(reader, new OperationActor { UserName = "operational-owner", UserRole = "Manager" }, () => current && revision == SessionContext.CurrentSessionRevision); };
                            using (var form = new OperationalReportBuilderForm(false, factory, null))
                            {
                                Check(reader.Calls == 0, "Constructor performed report read.");
                                form.ShowInTaskbar = false;
                                form.StartPosition = FormStartPosition.Manual;
                                // The form is shown far off-screen and out of the taskbar, so real
                                // window events fire without a visible window.
                                form.Location = new Point(-20000, -20000);
                                typeof(OperationalReportBuilderForm).GetMethod("ApplyPresentation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { rightToLeft });
                                form.Show();
                                Application.DoEvents();
                                ((Select)Field(form, "source")).SelectedIndex = sourceIndex;
                                // The check below expects selecting a source to trigger a load.
                                // Because Reader returns a finished task, this DoEvents pass is
                                // expected to have filled currentTable.
                                Application.DoEvents();
                                var table = (DataTable)Field(form, "currentTable");
                                // Decimals must survive unchanged, and the null cell must arrive
                                // as DBNull.Value rather than an empty string.
                                Check(table != null && (decimal)table.Rows[0][0] == 1250.375m && table.Rows[0][1] == DBNull.Value && (decimal)table.Rows[1][0] == -0.005m && Convert.ToString(table.Rows[1][1]) == " Remember Me عربي A&B ", "Raw report precision/null/string changed.");
                                Check(reader.Request.Kind.ToString() == OperationalReportCatalog.GetSources()[sourceIndex].Key && reader.Actor.UserName == "operational-owner", "Captured request/actor mismatch.");
                                // Fast-movement sources ignore the pickers and use a fixed window
                                // that ends with tomorrow as the exclusive bound. The 30-day kind
                                // starts at today minus 29, so the 29 earlier days plus today give
                                // 30 days. The other fast kinds cover only today. The disabled
                                // pickers and the stored period text must show the same window.
                                if (OperationalReportCatalog.IsFastMovementSource(reader.Request.Kind.ToString()))
                                {
                                    DateTime today = DateTime.Today;
                                    DateTime expectedStart = reader.Request.Kind == OperationalReportKind.FastSelling30Days ? today.AddDays(-29) : today;
                                    var fromPicker = (DatePicker)Field(form, "fromDate");
                                    var toPicker = (DatePicker)Field(form, "toDate");
                                    Check(reader.Request.FromDate == expectedStart && reader.Request.ToDateExclusive == today.AddDays(1), "Fixed movement period mismatch.");
                                    Check(!fromPicker.Enabled && !toPicker.Enabled && fromPicker.Value.Value.Date == expectedStart && toPicker.Value.Value.Date == today, "Displayed fixed period differs from loaded report.");
                                    Check(Convert.ToString(Field(form, "loadedReportPeriod")).Contains(expectedStart.ToString("yyyy/MM/dd")) && Convert.ToString(Field(form, "loadedReportPeriod")).Contains(today.ToString("yyyy/MM/dd")), "Printed period differs from fixed movement window.");
                                }
                                Func<bool> context = form.CaptureOperationalOutputContext(); Check(context(), "Loaded output was denied.");
                                using (var preview = new PrintPreviewDialog())
                                using (var owner = new ReportPreviewLifetime(preview, context))
                                {
                                    preview.ShowInTaskbar = false; preview.StartPosition = FormStartPosition.Manual; preview.Location = new Point(-20000, -20000); preview.Show(); Application.DoEvents();
                                    // Starting a new session for the same user must revoke the
                                    // captured context and close the owned preview dialog.
                                    Check(owner.CanUse && preview.Visible, "Current operational preview unavailable."); SessionContext.Start("operational-owner", "Manager", "fixture"); Application.DoEvents(); Check(!context() && !owner.CanUse && !preview.Visible, "Operational preview survived same-user session change.");
                                }
                                // Revoked real sheets fail before native dialog.
                                typeof(OperationalReportBuilderForm).GetMethod("Print", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, null);
                                typeof(OperationalReportBuilderForm).GetMethod("ExportCsv", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, null);
                                // After revocation, the Print and ExportCsv calls must drop the
                                // stored result rather than keep serving it.
                                Check(Field(form, "currentTable") == null, "Revoked print/export retained old result.");
                                // The test expects a new load to recover: a session created now
                                // captures the latest revision, so output becomes available again.
                                var recovered = form.LoadReportAsync(); Pump(recovered); Check(recovered.Result && form.CaptureOperationalOutputContext()(), "Fresh operational read did not recover.");
                                // Pending search/filter/session change cancels and rejects.
                                reader.Pending = new System.Threading.Tasks.TaskCompletionSource<OperationalReportResult>();
                                // The token is read right after the call because Reader stores it
                                // synchronously when LoadAsync is entered.
                                var pending = form.LoadReportAsync(); var pendingToken = reader.Token;
                                Check(!pending.IsCompleted && !form.CaptureOperationalOutputContext()(), "Pending load retained old output.");
                                // Sources with search enabled change the search text. The others
                                // move the from-date forward one day. Either change must cancel
                                // the pending read.
                                if (((TextBox)Field(form, "search")).Enabled) ((TextBox)Field(form, "search")).Text = "changed"; else { var input = (DatePicker)Field(form, "fromDate"); input.Value = input.Value.Value.AddDays(1); }
                                Check(pendingToken.IsCancellationRequested, "Active filter did not cancel pending SQL token.");
                                // The reader finishing after cancellation must not install its
                                // rows; the load returns false and currentTable stays null.
                                reader.Pending.SetResult(Result(false)); Pump(pending); Check(!pending.Result && Field(form, "currentTable") == null, "Late filtered report delivered.");
                                reader.Pending = null; var filterRecovered = form.LoadReportAsync(); Pump(filterRecovered);
                                // The retry must carry "changed" only when the search box is
                                // enabled. Its from-date must equal what the catalog builds from
                                // the current pickers, which covers fixed-window sources too.
                                Check(filterRecovered.Result && reader.Request.SearchText == (((TextBox)Field(form, "search")).Enabled ? "changed" : "") && reader.Request.FromDate == OperationalReportCatalog.CreateRequest(reader.Request.Kind.ToString(), ((DatePicker)Field(form, "fromDate")).Value.Value, ((DatePicker)Field(form, "toDate")).Value.Value, "changed").FromDate, "Filter retry failed.");
                                // Error/empty/recovery and close.
                                reader.Error = new InvalidOperationException("Controlled operational failure"); var error = form.LoadReportAsync(); Pump(error); Check(!error.Result && !form.CaptureOperationalOutputContext()(), "Failed read retained output."); reader.Error = null;
                                // An empty result counts as a successful load, but output stays
                                // unavailable because there is nothing to print.
                                reader.Empty = true; var empty = form.LoadReportAsync(); Pump(empty); Check(empty.Result && !form.CaptureOperationalOutputContext()(), "Empty result enabled output."); reader.Empty = false;
                                // Construction and request-time authorization happen before any operational SQL access.
                                current = false; int callsBefore = reader.Calls; var denied = form.LoadReportAsync(); Pump(denied); Check(!denied.Result && reader.Calls == callsBefore, "Invalid context reached service.");
                                current = true;
                                // For date-range sources, a missing from-date and a from-date one
                                // day after the to-date are both rejected before any read. The
                                // saved value is then restored for the next step.
                                if (OperationalReportCatalog.GetSources()[sourceIndex].UsesDateRange)
                                {
                                    var fromPicker = (DatePicker)Field(form, "fromDate"); var toPicker = (DatePicker)Field(form, "toDate");
                                    DateTime? fromSaved = fromPicker.Value; int callsBeforeRange = reader.Calls;
                                    fromPicker.Value = (DateTime?)null; var missingRange = form.LoadReportAsync(); Pump(missingRange);
                                    Check(!missingRange.Result && reader.Calls == callsBeforeRange, "Missing date reached operational reader.");
                                    fromPicker.Value = toPicker.Value.Value.AddDays(1); var reversed = form.LoadReportAsync(); Pump(reversed);
                                    Check(!reversed.Result && reader.Calls == callsBeforeRange, "Invalid date range reached operational reader.");
                                    fromPicker.Value = fromSaved;
                                }
                                reader.Pending = new System.Threading.Tasks.TaskCompletionSource<OperationalReportResult>();
                                // The form is closed while a read is pending. Closing must cancel
                                // that read's token, discard the late result, and leave the form
                                // disposed.
                                var disposedLoad = form.LoadReportAsync(); var disposedToken = reader.Token; form.Close();
                                reader.Pending.SetResult(Result(false)); Pump(disposedLoad); Check(!disposedLoad.Result && disposedToken.IsCancellationRequested && form.IsDisposed, "Disposed operational screen delivered late read.");
                            }
                        }
                    }
                }
                Console.WriteLine("PASS operational async: " + checks + " checks; all catalog sources x two themes/directions, owned preview dialogs, raw/null/precision, actor authorization pre/post, SQL token cancellation, filter/session late rejection, fresh recovery, error/empty, revoked real print/export calls and disposal; no SQL/native keys/spool.");
            }
            finally
            {
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = originalTheme;
            }
        }
    }
    /// <summary>
    /// Describes one selectable report source. ToString returns PickerTitle, so list controls that
    /// display items through ToString show the picker text. Key is compared with the report kind's
    /// name.
    /// </summary>
    internal sealed class OperationalReportSource
    {
        internal OperationalReportSource(string key, string title, bool usesDateRange, string pickerTitle = null)
        {
            Key = key; Title = title; UsesDateRange = usesDateRange;
            // Only null falls back to the title; an empty string is kept as given.
            PickerTitle = pickerTitle == null ? title : pickerTitle;
        }
        internal string Key { get; private set; }
        internal string Title { get; private set; }
        internal bool UsesDateRange { get; private set; }
        internal string PickerTitle { get; private set; }
        public override string ToString() { return PickerTitle; }
    }
    /// <summary>
    /// Mutable, serializable data holder for a saved report setup and its print options, with no
    /// validation. VisibleColumns and ColumnOrder stay null unless assigned.
    /// </summary>
    [Serializable]
    public sealed class OperationalReportTemplate
    {
        public string TemplateId { get; set; }
        public string Name { get; set; }
        public string SourceKey { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string SearchText { get; set; }
        public string ViewMode { get; set; }
        public List<string> VisibleColumns { get; set; }
        public List<string> ColumnOrder { get; set; }

        public bool HasPrintSettings { get; set; }
        public string PrintOrientation { get; set; }
        public string PrintDensity { get; set; }
        public bool PrintCompanyName { get; set; }
        public bool PrintLogo { get; set; }
        public bool PrintTaxNumber { get; set; }
        public bool PrintCommercialRegistration { get; set; }
        public bool PrintMobile { get; set; }
        public bool PrintAddress { get; set; }
        public bool PrintWebsite { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }
}
