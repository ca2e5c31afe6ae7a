/*
 * Exercises the commercial-return read path end to end and prints PASS lines only when every
 * assertion holds. Run drives CommercialReturnReadService and CommercialSalesReturnHistoryForm
 * against the in-memory Repository fake, covering authorization, captured identity, stale or late
 * results, selection and session changes, cancellation, errors, empty data and closing. RunQa
 * first checks that the SQL repository matches its own SQL text on a QA or sandbox database. On a
 * generated sandbox it also replays the grid through RunGridMinimal, drives the live form and
 * watches server-side cancellation of lock-blocked reads. Assertions go through Check, which bumps
 * the shared checks counter, and async work is driven to completion by Pump's message loop.
 */
using PharmacyManagement.Application;
using System;
using System.Data;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Shared by every entry point: the static checks counter and ownedUiContext, plus the global
    /// SessionContext and ThemeMode setting that Run and RunQa's live block reset in their finally
    /// blocks.
    /// </summary>
    internal static class CommercialReturnReadSelfTests
    {
        /// <summary>
        /// Created lazily on first use and then reused by RunOwnedUi and by RunQa's live loop, so
        /// its hidden dispatcher control stays bound to the thread that first created it.
        /// </summary>
        private static OwnedUiContext ownedUiContext;
        /// <summary>
        /// Counts assertions that passed. Check increments it, and so does each catch block that
        /// accepts an expected exception. Only Run resets it to zero before reporting the total in
        /// its PASS line.
        /// </summary>
        private static int checks;
        /// <summary>
        /// Native counter query used only by ProbeOwnedUi. Flags 0 and 1 are printed under the
        /// labels GDI and USER.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetGuiResources(IntPtr process, uint flags);
        /// <summary>
        /// Native window-long read used only in RunQa's diagnostic dump of each ancestor of the
        /// grid.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr window, int index);
        /// <summary>
        /// Writes one diagnostic line and asserts nothing. Probes at successive stages can then be
        /// compared in the console log to see how thread, synchronization context, handle and
        /// memory counters move between them.
        /// </summary>
        private static void ProbeOwnedUi(string stage, string theme, bool english)
        {
            // The Process object is disposed by the using; the memory and handle counts are read
            // at the moment this line runs, not cached.
            using (var process = Process.GetCurrentProcess())
                Console.WriteLine("RETURN_UI thread=" + Thread.CurrentThread.ManagedThreadId + " ctx=" + (SynchronizationContext.Current?.GetType().FullName ?? "null") + " stage=" + stage + " theme=" + theme + " english=" + english + " GDI=" + GetGuiResources(process.Handle, 0) + " USER=" + GetGuiResources(process.Handle, 1) + " PrivateBytes=" + process.PrivateMemorySize64 + " Handles=" + process.HandleCount);
        }

        /// <summary>
        /// Replays a grid table saved as XML with schema, in two phases. Phase one builds eight
        /// bare forms (layers 0 to 3, each in both directions). Phase two builds four real history
        /// forms in preview mode (Light and Dark, each in both directions). Each form logs visible
        /// column width and whether the net cell is displayed, then selects that cell. Any
        /// exception is logged through AppDiagnostics and rethrown, so the first failing
        /// combination stops the whole run.
        /// </summary>
        internal static void RunGridMinimal(string path)
        {
            // The source table is read only once. Every scenario binds its own Copy, so binding
            // and unbinding one grid cannot alter the rows the next scenario starts with.
            using (var captured = new DataTable())
            {
                // Depends on the file carrying its schema alongside the data, which RunQa provides
                // by writing with XmlWriteMode.WriteSchema.
                captured.ReadXml(path);
                // Layers are cumulative. Layer 0 is the bare grid. Layer 1 adds
                // ApplyDataGridQuality before and after binding. Layer 2 also wraps the grid in a
                // themed AntdUI.Panel. Layer 3 additionally attaches the direction, header and
                // formatting handlers.
                foreach (var scenario in new[] { 0, 1, 2, 3 })
                    foreach (var english in new[] { true, false })
                    {
                        using (var copy = captured.Copy())
                        {
                            // The form is created outside any using and disposed in the finally
                            // below. Opacity 0 keeps it invisible while handles and layout are
                            // still created. It sits 50 pixels inside the virtual screen's
                            // top-left corner so it lands on real display space. For Arabic
                            // (english false) both RightToLeft and RightToLeftLayout are turned
                            // on.
                            var form = new Form
                            {
                                ShowInTaskbar = false,
                                Opacity = 0,
                                StartPosition = FormStartPosition.Manual,
                                Location = new Point(SystemInformation.VirtualScreen.Left + 50, SystemInformation.VirtualScreen.Top + 50),
                                Size = new Size(700, 500),
                                RightToLeft = english ? RightToLeft.No : RightToLeft.Yes,
                                RightToLeftLayout = !english
                            };
                            // Declared before the try so the finally can dispose it. If the grid's
                            // construction itself throws, it stays null and only the form is
                            // disposed.
                            DataGridView grid = null;
                            try
                            {
                                // Read-only and full-row-select with a fixed 60-pixel header.
                                // Column widths follow the displayed cells, which is why the
                                // summed width logged later depends on the data and on the
                                // direction.
                                grid = new DataGridView
                                {
                                    Location = new Point(15, 49),
                                    Size = new Size(618, 146),
                                    RightToLeft = english ? RightToLeft.No : RightToLeft.Yes,
                                    ReadOnly = true,
                                    AllowUserToAddRows = false,
                                    AllowUserToDeleteRows = false,
                                    MultiSelect = false,
                                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                                    RowHeadersVisible = false,
                                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                                    ColumnHeadersHeight = 60,
                                    Font = AppFonts.Create(9.5f)
                                };
                                // Layer 3 only: these handlers are attached before the grid is
                                // bound, so they fire during the first DataBindingComplete.
                                if (scenario == 3)
                                {
                                    // Reapplies direction, alignment, fixed header height and
                                    // per-column settings every time it runs. English headers get
                                    // the catalog translation of the column name, while Arabic
                                    // headers use the name itself. The Guid id column is hidden
                                    // and the column whose name ends in UTC is given a yyyy-MM-dd
                                    // HH:mm format. Every step is idempotent, so running it
                                    // repeatedly is harmless.
                                    Action applyDirection = delegate
                                    {
                                        grid.RightToLeft = english ? RightToLeft.No : RightToLeft.Yes;
                                        grid.ColumnHeadersDefaultCellStyle.Alignment = english ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
                                        grid.DefaultCellStyle.Alignment = english ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
                                        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                                        grid.ColumnHeadersHeight = 60;
                                        // Walks all current columns, so columns regenerated by a
                                        // new binding are covered as soon as the next event fires.
                                        foreach (DataGridViewColumn column in grid.Columns)
                                        {
                                            column.HeaderText = english ? UiLanguageCatalog.Translate(column.Name) : column.Name;
                                            if (column.Name == "معرف المرتجع") column.Visible = false;
                                            if (column.Name == "تاريخ الاعتماد UTC") column.DefaultCellStyle.Format = "yyyy-MM-dd HH:mm";
                                        }
                                    };
                                    // DataBindingComplete covers newly generated columns and
                                    // SizeChanged covers relayout, so both paths end in the same
                                    // settings.
                                    grid.DataBindingComplete += delegate { applyDirection(); };
                                    grid.SizeChanged += delegate { applyDirection(); };
                                    // Changes only the displayed value of the refund-method column
                                    // and leaves the bound data as it is. The raw value is
                                    // converted to a string, mapped by RefundMethodDisplay, and
                                    // translated only in English. Negative column indexes and null
                                    // values pass through untouched.
                                    grid.CellFormatting += delegate (object sender, DataGridViewCellFormattingEventArgs args)
                                    {
                                        if (args.ColumnIndex >= 0 && grid.Columns[args.ColumnIndex].Name == "طريقة الاسترداد" && args.Value != null)
                                        {
                                            args.Value = english ? UiLanguageCatalog.Translate(CommercialReturnPresentation.RefundMethodDisplay(Convert.ToString(args.Value))) : CommercialReturnPresentation.RefundMethodDisplay(Convert.ToString(args.Value));
                                            // Marks the value as final, so the grid shows the
                                            // mapped text instead of formatting the raw value
                                            // itself.
                                            args.FormattingApplied = true;
                                        }
                                    };
                                }
                                grid.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
                                grid.RowTemplate.Height = 34;
                                // The grid is first added to the form. For layers 2 and 3 the next
                                // block adds it to the panel, and adding a control to a new parent
                                // removes it from the old one, so it ends up with only one parent.
                                form.Controls.Add(grid);
                                if (scenario >= 2)
                                {
                                    // The panel fills the form, takes 14 pixels of padding and
                                    // copies the grid's direction. AntdThemeAdapter is applied
                                    // once the grid is inside it, so theming reaches the grid as a
                                    // child.
                                    var surface = new AntdUI.Panel { Dock = DockStyle.Fill, Padding = new Padding(14), RightToLeft = grid.RightToLeft };
                                    form.Controls.Add(surface);
                                    surface.Controls.Add(grid);
                                    AntdThemeAdapter.Apply(surface);
                                }
                                // The quality pass runs twice: once here on the empty grid and
                                // again after binding, so both the empty-state and the bound state
                                // go through UiTheme.
                                if (scenario >= 1)
                                    UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
                                // Showing and pumping messages before binding ensures handles
                                // exist and the first layout has happened, so the later binding is
                                // replayed against a live, laid-out grid.
                                form.Show();
                                Application.DoEvents();
                                grid.DataSource = copy;
                                // Looks the column up by name. If the captured table lacks the id
                                // column, the lookup gives null and this line throws.
                                grid.Columns["معرف المرتجع"].Visible = false;
                                if (scenario >= 1)
                                    UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
                                // Sets the header height again after the second quality pass, so
                                // every layer logs its widths with the same 60-pixel header.
                                grid.ColumnHeadersHeight = 60;
                                Application.DoEvents();
                                ProbeOwnedUi("minimal-before-scroll", "Layer" + scenario, english);
                                var total = 0;
                                // Sums the widths of visible columns only. The hidden id column
                                // does not count.
                                foreach (DataGridViewColumn column in grid.Columns) if (column.Visible) total += column.Width;
                                // Row 0 must exist. RunQa guarantees this by capturing the history
                                // of a return whose rows it has already verified as non-empty.
                                Console.WriteLine("RETURN_MINIMAL width=" + total + " columns=" + grid.Columns.Count + " rows=" + grid.Rows.Count + " displayed=" + grid.Rows[0].Cells["الصافي"].Displayed);
                                try
                                {
                                    // Setting CurrentCell makes the grid scroll that cell into
                                    // view, which is the step whose effect the before and after
                                    // probes bracket.
                                    grid.CurrentCell = grid.Rows[0].Cells["الصافي"];
                                    ProbeOwnedUi("minimal-after-scroll", "Layer" + scenario, english);
                                    // Unbinding before Close lets the grid release the copy while
                                    // its handle still exists.
                                    grid.DataSource = null;
                                    form.Close();
                                }
                                catch (Exception exception)
                                {
                                    // Logs the layer and direction together with the support id
                                    // that AppDiagnostics returns, then rethrows so the caller
                                    // still sees the original exception.
                                    Console.Error.WriteLine("RETURN_MINIMAL_PRIMARY layer=" + scenario + " english=" + english + " support=" + AppDiagnostics.Log("OwnedReturnMinimalPrimary", exception));
                                    throw;
                                }
                            }
                            finally
                            {
                                // The grid is disposed explicitly because, if an exception
                                // occurred before it was added to the form, disposing the form
                                // would not reach it.
                                if (grid != null) grid.Dispose();
                                form.Dispose();
                            }
                        }
                    }
            }
            // Phase two uses the real history form built the same way Run builds its preview-only
            // route: an empty invoice id, true, and no reader factory. The captured data is
            // injected directly instead of being read.
            foreach (var theme in new[] { "Light", "Dark" })
                foreach (var english in new[] { true, false })
                {
                    // The global theme setting is written before the form is constructed, so the
                    // form is built under that theme.
                    Properties.Setings.Default.ThemeMode = theme;
                    using (var captured = new DataTable())
                    using (var form = new CommercialSalesReturnHistoryForm(Guid.Empty, true, english, null))
                    {
                        try
                        {
                            // Reading the file inside the try means read failures are also logged
                            // with the direction label before they propagate.
                            captured.ReadXml(path);
                            form.ShowInTaskbar = false;
                            form.Opacity = 0;
                            form.StartPosition = FormStartPosition.Manual;
                            form.Location = new Point(SystemInformation.VirtualScreen.Left + 50, SystemInformation.VirtualScreen.Top + 50);
                            form.Size = new Size(700, 500);
                            form.Show();
                            Application.DoEvents();
                            // Finds the form's named history grid. Binding the freshly read table
                            // directly is fine here because each iteration reads its own.
                            var grid = Grid(form);
                            grid.DataSource = captured;
                            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
                            // Calls private form methods by name so the form reaches its
                            // loaded-state layout without running its own reader. If either method
                            // is renamed, GetMethod returns null and this line throws
                            // NullReferenceException.
                            typeof(CommercialSalesReturnHistoryForm).GetMethod("ApplyGridDirection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, null);
                            // Passes true as the single argument to the private loaded-state
                            // method.
                            typeof(CommercialSalesReturnHistoryForm).GetMethod("ApplyLoadedHistoryState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { true });
                            Application.DoEvents();
                            ProbeOwnedUi("actual-frame-before-scroll", theme, english);
                            Console.WriteLine("RETURN_ACTUAL_FRAME grid=" + grid.Bounds + " rows=" + grid.Rows.Count + " columns=" + grid.Columns.Count + " displayed=" + grid.Rows[0].Cells["الصافي"].Displayed);
                            // Selecting the net cell scrolls it into view in the real form frame,
                            // with both probes around it.
                            grid.CurrentCell = grid.Rows[0].Cells["الصافي"];
                            ProbeOwnedUi("actual-frame-after-scroll", theme, english);
                            form.Close();
                        }
                        catch (Exception exception)
                        {
                            Console.Error.WriteLine("RETURN_ACTUAL_FRAME_PRIMARY english=" + english + " support=" + AppDiagnostics.Log("OwnedReturnActualFramePrimary", exception));
                            throw;
                        }
                    }
                }
            // Reached only if all eight minimal layers and all four actual frames completed
            // without an exception.
            Console.WriteLine("PASS minimal grid layers and actual history preview-mode frames on owned SQL snapshot; no SQL reads/writes during replay.");
        }
        /// <summary>
        /// Runs an async UI operation on the owned context with cross-thread control checks
        /// switched on. Any continuation that touches a control from the wrong thread therefore
        /// throws instead of passing silently. The operation is started after the context is
        /// installed, so its awaits resume through that context. Pump then drives messages until
        /// the task finishes or five seconds pass. Both the previous context and the previous
        /// validation flag are restored even when the operation throws or times out.
        /// </summary>
        private static T RunOwnedUi<T>(Func<Task<T>> operation)
        {
            var originalContext = SynchronizationContext.Current;
            var originalValidation = Control.CheckForIllegalCrossThreadCalls;
            if (ownedUiContext == null) ownedUiContext = new OwnedUiContext();
            SynchronizationContext.SetSynchronizationContext(ownedUiContext);
            Control.CheckForIllegalCrossThreadCalls = true;
            // Pump already rethrows a faulted task. The extra GetResult here just returns the
            // completed value.
            try { var task = operation(); Pump(task); return task.GetAwaiter().GetResult(); }
            finally { Control.CheckForIllegalCrossThreadCalls = originalValidation; SynchronizationContext.SetSynchronizationContext(originalContext); }
        }
        /// <summary>
        /// A synchronization context that turns posts into BeginInvoke calls on a hidden control.
        /// Callbacks therefore run only on the thread that created it, and only while that thread
        /// pumps messages (Pump's DoEvents). Each callback runs with this context installed, so
        /// awaits nested inside it come back here too.
        /// </summary>
        private sealed class OwnedUiContext : SynchronizationContext
        {
            private readonly Control dispatcher = new Control();
            /// <summary>
            /// Reading Handle forces the window handle to be created now. Without a handle,
            /// BeginInvoke and Invoke throw InvalidOperationException.
            /// </summary>
            internal OwnedUiContext() { var unused = dispatcher.Handle; }
            private void Run(SendOrPostCallback callback, object state)
            {
                var original = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(this);
                try { callback(state); }
                finally { SynchronizationContext.SetSynchronizationContext(original); }
            }
            /// <summary>
            /// Queues without blocking, so nothing posted here runs until the owning thread
            /// processes messages.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) { dispatcher.BeginInvoke((Action)(() => Run(callback, state))); }
            /// <summary>
            /// Runs inline when already on the owning thread. Otherwise it blocks in Invoke until
            /// the owning thread runs the callback.
            /// </summary>
            public override void Send(SendOrPostCallback callback, object state)
            {
                if (dispatcher.InvokeRequired) dispatcher.Invoke((Action)(() => Run(callback, state)));
                else Run(callback, state);
            }
            /// <summary>
            /// Returns the same instance instead of a copy, so everything that captures the context
            /// shares the single dispatcher.
            /// </summary>
            public override SynchronizationContext CreateCopy() { return this; }
        }
        /// <summary>
        /// An in-memory repository that lets a test choose the outcome and timing of each call. It
        /// counts calls and records the last token and request. Error is thrown synchronously from
        /// the method rather than returned as a faulted task. When a Pending source is set, its
        /// task is returned so the test decides when the result arrives; otherwise the result is
        /// returned already completed.
        /// </summary>
        private sealed class Repository : ICommercialReturnReadRepository
        {
            internal Guid Invoice;
            internal int HistoryCalls;
            internal int DocumentCalls;
            internal CancellationToken HistoryToken;
            internal CancellationToken DocumentToken;
            internal CommercialReturnDocumentReadRequest DocumentRequest;
            internal TaskCompletionSource<OperationalReportResult> PendingHistory;
            internal TaskCompletionSource<CommercialReturnDocumentSnapshot> PendingDocument;
            internal Exception Error;
            internal bool Empty;
            internal CommercialReturnDocumentSnapshot Snapshot;
            /// <summary>
            /// Fresh ids for each repository instance. History always lists ReturnA first and
            /// ReturnB second.
            /// </summary>
            internal Guid ReturnA = Guid.NewGuid();
            internal Guid ReturnB = Guid.NewGuid();
            /// <summary>
            /// Three columns: Guid, decimal and string. With Empty set there are zero rows.
            /// Otherwise row 0 holds 1250.375 and a mixed-script reason padded with spaces, and row
            /// 1 holds .005 and a null reason. Run uses this to check that decimal precision,
            /// whitespace and null (shown as DBNull) survive into the grid.
            /// </summary>
            private OperationalReportResult History()
            {
                return new OperationalReportResult(
                    new[] { new OperationalReportColumn("معرف المرتجع", typeof(Guid)), new OperationalReportColumn("الصافي", typeof(decimal)), new OperationalReportColumn("السبب", typeof(string)) },
                    Empty ? new object[0][] : new[] { new object[] { ReturnA, 1250.375m, " Remember Me عربي A&B " }, new object[] { ReturnB, .005m, null } });
            }
            public Task<OperationalReportResult> LoadHistoryAsync(CommercialReturnHistoryReadRequest request, CancellationToken token)
            {
                // The counter and token are recorded before Error is thrown, so tests can tell
                // whether the call was reached even when it fails.
                HistoryCalls++; HistoryToken = token; if (Error != null) throw Error;
                return PendingHistory == null ? Task.FromResult(History()) : PendingHistory.Task;
            }
            public Task<CommercialReturnDocumentSnapshot> LoadDocumentAsync(CommercialReturnDocumentReadRequest request, CancellationToken token)
            {
                DocumentCalls++; DocumentRequest = request; DocumentToken = token; if (Error != null) throw Error;
                // Snapshot, when set, takes precedence. Otherwise the document echoes the
                // requested return id under this repository's Invoice, so by default it matches
                // the request. Tests set Snapshot to a different invoice or id to provoke a
                // mismatch.
                return PendingDocument == null ? Task.FromResult(Snapshot ?? Document(Invoice, request.ReturnId)) : PendingDocument.Task;
            }
        }
        private static void Check(bool value, string message)
        {
            // Failure throws InvalidOperationException with the message. Only a passing check
            // increments the counter.
            if (!value) throw new InvalidOperationException(message);
            checks++;
        }
        /// <summary>
        /// Pumps messages every 5 ms until the task finishes or 5000 ms pass. On timeout, Check
        /// throws. After completion, GetResult rethrows the task's own exception directly rather
        /// than wrapped in an AggregateException.
        /// </summary>
        private static void Pump(Task task)
        {
            var watch = Stopwatch.StartNew();
            while (!task.IsCompleted && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Check(task.IsCompleted, "Owned return task did not complete.");
            task.GetAwaiter().GetResult();
        }
        private static DataGridView Grid(CommercialSalesReturnHistoryForm form)
        {
            // Searches all descendants by name. If the grid is missing, indexing the empty result
            // throws.
            return (DataGridView)form.Controls.Find("commercialReturnHistoryGrid", true)[0];
        }
        /// <summary>
        /// A fixed snapshot with return invoice number 42, original invoice number 41, the padded
        /// mixed-script reason and one line whose quantity is 1.125, tax total 1.833 and net total
        /// 14.053. The service, print and form checks compare against exactly these values.
        /// </summary>
        private static CommercialReturnDocumentSnapshot Document(Guid invoice, Guid returnId)
        {
            return new CommercialReturnDocumentSnapshot(
                returnId,
                invoice,
                42,
                41,
                new DateTime(2026, 10, 6, 12, 30, 45),
                "Cash",
                " Remember Me عربي A&B ",
                "owner",
                "YER",
                new[]
                {
                    new CommercialReturnDocumentLine(
                        "Arabic Pharmacy 500 mg",
                        1.125m,
                        12.345m,
                        .125m,
                        15m,
                        1.833m,
                        14.053m)
                });
        }
        /// <summary>
        /// Checks the service in this order. A load succeeds and keeps exact values, and the print
        /// projection copies stored fields. Denial happens before the repository is called. The
        /// actor identity is captured when the call starts. Authorization lost while a call is
        /// pending is refused. Snapshots from another invoice or for another return id are
        /// rejected. A canceled token never reaches the repository. The session factory follows
        /// role and re-login.
        /// </summary>
        private static void VerifyService()
        {
            var original = Guid.NewGuid(); var repository = new Repository { Invoice = original };
            // The predicate reads the captured local allowed, so flipping it later also affects
            // calls that are already pending.
            var allowed = true; var service = new CommercialReturnReadService(repository, candidate => allowed && candidate.UserName == "owner" && candidate.UserRole == "Manager");
            var actor = new OperationActor { UserName = "owner", UserRole = "Manager" };
            var request = new CommercialReturnDocumentReadRequest(original, repository.ReturnA);
            var loaded = service.LoadDocumentAsync(request, actor, CancellationToken.None);
            // Quantity must arrive as exactly 1.125, with no rounding applied on the way.
            Pump(loaded); Check(loaded.Result.Lines[0].Quantity == 1.125m, "Read rounded accepted quantity.");
            var print = CommercialReturnDesktopPresentation.ToPrintDocument(loaded.Result);
            Check(print.Header.ReturnInvoiceNumber == 42 && print.Header.OriginalInvoiceNumber == 41 && print.Header.ReturnReason == " Remember Me عربي A&B " && print.Lines[0].NetTotal == 14.053m && print.Lines[0].TaxTotal == 1.833m, "Print projection changed stored fields.");
            // Saving the call count lets the next check prove that a denied actor never reached
            // the repository.
            allowed = false; var documents = repository.DocumentCalls;
            // A successful return throws a plain Exception, which the catch does not match, so it
            // escapes as a failure. Only the expected UnauthorizedAccessException counts as a
            // pass.
            try { service.LoadDocumentAsync(request, actor, CancellationToken.None).GetAwaiter().GetResult(); throw new Exception("Denied document returned."); }
            catch (UnauthorizedAccessException) { checks++; }
            Check(repository.DocumentCalls == documents, "Denied actor called repository."); allowed = true;
            repository.PendingDocument = new TaskCompletionSource<CommercialReturnDocumentSnapshot>();
            var frozen = service.LoadDocumentAsync(request, actor, CancellationToken.None);
            // The actor is renamed while the read is pending. The predicate only accepts owner, so
            // if the service consulted the mutated actor after completion, the task would fault
            // and Pump would rethrow.
            actor.UserName = "mutated"; repository.PendingDocument.SetResult(Document(original, repository.ReturnA)); Pump(frozen);
            Check(frozen.Result.ReturnId == repository.ReturnA, "Mutable actor changed captured identity."); actor.UserName = "owner";
            repository.PendingDocument = new TaskCompletionSource<CommercialReturnDocumentSnapshot>();
            // Authorization is withdrawn after the read starts but before the repository answers,
            // so the service must check again once the result arrives.
            var lost = service.LoadDocumentAsync(request, actor, CancellationToken.None); allowed = false;
            repository.PendingDocument.SetResult(Document(original, repository.ReturnA));
            try { lost.GetAwaiter().GetResult(); throw new Exception("Lost authorization delivered."); }
            catch (UnauthorizedAccessException) { checks++; }
            repository.PendingDocument = null; allowed = true;
            // A snapshot whose original invoice differs from the request must be rejected with
            // InvalidOperationException.
            repository.Snapshot = Document(Guid.NewGuid(), repository.ReturnA);
            try { service.LoadDocumentAsync(request, actor, CancellationToken.None).GetAwaiter().GetResult(); throw new Exception("Cross-invoice document delivered."); }
            catch (InvalidOperationException) { checks++; }
            // The right invoice with ReturnB, while ReturnA was requested, must also be rejected.
            repository.Snapshot = Document(original, repository.ReturnB);
            try { service.LoadDocumentAsync(request, actor, CancellationToken.None).GetAwaiter().GetResult(); throw new Exception("Wrong-id document delivered."); }
            catch (InvalidOperationException) { checks++; }
            using (var source = new CancellationTokenSource())
            {
                // The token is already canceled before the call. Summing both counters shows that
                // neither repository method was entered.
                source.Cancel(); var calls = repository.HistoryCalls + repository.DocumentCalls;
                try { service.LoadHistoryAsync(new CommercialReturnHistoryReadRequest(original), actor, source.Token).GetAwaiter().GetResult(); throw new Exception("Canceled history returned."); }
                catch (OperationCanceledException) { checks++; }
                Check(calls == repository.HistoryCalls + repository.DocumentCalls, "Canceled read reached repository.");
            }
            // With no session, the factory must hand out a session that is not current.
            SessionContext.Clear();
            Check(!ApplicationServices.CreateCommercialReturnReadSession().IsCurrent, "Anonymous factory granted return read.");
            SessionContext.Start("owner", "Manager", "fixture");
            var session = ApplicationServices.CreateCommercialReturnReadSession();
            Check(session.IsCurrent, "Manager factory denied existing return route.");
            // A second Start with identical credentials must still make the earlier session stale.
            SessionContext.Start("owner", "Manager", "fixture");
            Check(!session.IsCurrent, "Same-user login retained return factory.");
            // The Cashier role must not obtain a current session.
            SessionContext.Start("cashier", "Cashier", "fixture");
            Check(!ApplicationServices.CreateCommercialReturnReadSession().IsCurrent, "Cashier bypassed existing commercial-return permission.");
        }
        /// <summary>
        /// Resets checks, runs VerifyService, then runs 12 form rounds (two themes, two directions,
        /// three preview-withdrawal scenarios). It ends with three standalone forms: an
        /// invoice-origin race, a preview-only form and a foreign-origin form. The session is
        /// cleared and the theme restored in the finally block.
        /// </summary>
        internal static void Run()
        {
            checks = 0;
            var originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                VerifyService();
                foreach (var theme in new[] { "Light", "Dark" })
                    foreach (var english in new[] { true, false })
                        foreach (var scenario in new[] { 0, 1, 2 })
                        {
                            // Every round starts from a fresh Manager session and the round's
                            // theme.
                            SessionContext.Start("owner", "Manager", "fixture"); Properties.Setings.Default.ThemeMode = theme;
                            // current lets a round simulate loss of the source without touching
                            // the session.
                            var current = true; var invoice = Guid.NewGuid();
                            var repository = new Repository { Invoice = invoice };
                            // Called by the form whenever it needs a session. It captures the
                            // session revision at that moment, and same turns false once current
                            // is cleared or a later SessionContext.Start changes the revision.
                            // Both the service's authorization and the session use same, so a
                            // re-login between request and result invalidates both.
                            Func<CommercialReturnReadSession> reader = delegate
                            {
                                var revision = SessionContext.CurrentSessionRevision;
                                Func<bool> same = delegate { return current && revision == SessionContext.CurrentSessionRevision; };
                                return new CommercialReturnReadSession(new CommercialReturnReadService(repository, actor => same() && actor.UserName == "owner" && actor.UserRole == "Manager"), new OperationActor { UserName = "owner", UserRole = "Manager" }, same);
                            };
                            using (var form = new CommercialSalesReturnHistoryForm(invoice, false, english, reader))
                            {
                                // The constructor must not read. History is expected only once the
                                // form is shown.
                                Check(repository.HistoryCalls == 0, "Return constructor read SQL.");
                                // Placed far off screen instead of using zero opacity. After Show
                                // and one DoEvents, the synchronous fake has already filled the
                                // grid.
                                form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000); form.Size = new Size(700, 500); form.Show(); Application.DoEvents();
                                var grid = Grid(form);
                                // Row 0's net value must be the exact decimal 1250.375, and row
                                // 1's null reason must show as DBNull.Value.
                                Check(grid.Rows.Count == 2 && (decimal)grid.Rows[0].Cells["الصافي"].Value == 1250.375m && grid.Rows[1].Cells["السبب"].Value == DBNull.Value, "History raw/null/precision changed.");
                                grid.CurrentCell = grid.Rows[0].Cells["الصافي"];
                                var presentations = 0;
                                // The presenter receives the snapshot and a context function, and
                                // what it returns is checked as the task's result below. Inside,
                                // the preview is shown, one withdrawal is triggered according to
                                // the scenario, and the preview must then close by itself.
                                var first = form.OpenReturnPreviewAsync(delegate (CommercialReturnDocumentSnapshot snapshot, Func<bool> context)
                                {
                                    presentations++;
                                    // At presentation time the snapshot must match the selected
                                    // ReturnA under this invoice, and the context must still be
                                    // valid.
                                    Check(snapshot.ReturnId == repository.ReturnA && snapshot.OriginalInvoiceId == invoice && snapshot.Lines[0].NetTotal == 14.053m && context(), "Accepted snapshot/request mismatch.");
                                    var loaded = false;
                                    using (var preview = new PrintPreviewDialog())
                                    using (var lifetime = new ReportPreviewLifetime(preview, context))
                                    {
                                        preview.ShowInTaskbar = false;
                                        preview.StartPosition = FormStartPosition.Manual;
                                        preview.Location = new Point(-20000, -20000);
                                        preview.Show();
                                        Application.DoEvents();
                                        Check(preview.Visible && lifetime.CanUse, "Current return preview denied.");
                                        // Scenario 0 logs in again as the same user, scenario 1
                                        // moves the selection to row 1, and scenario 2 drops the
                                        // source. In scenario 2, current is restored immediately,
                                        // so the lifetime must stay refused and not revive.
                                        if (scenario == 0) SessionContext.Start("owner", "Manager", "fixture");
                                        else if (scenario == 1) grid.CurrentCell = grid.Rows[1].Cells["الصافي"];
                                        else
                                        {
                                            current = false; Check(!lifetime.CanUse, "Return source loss not refused."); current = true;
                                        }
                                        // Gives the preview up to 3000 ms to close on its own
                                        // before asserting.
                                        var watch = Stopwatch.StartNew();
                                        while (preview.Visible && watch.ElapsedMilliseconds < 3000)
                                        {
                                            Application.DoEvents();
                                            Thread.Sleep(5);
                                        }
                                        Check(!lifetime.CanUse && !preview.Visible, "Old return preview remained visible or revived.");
                                        // By this point CanUse has been asserted false, so the
                                        // presenter returns false.
                                        loaded = lifetime.CanUse;
                                    }
                                    return loaded;
                                });
                                // Exactly one presentation, and a false result because the context
                                // was invalidated while the preview was open.
                                Pump(first); Check(presentations == 1, "Saved return not presented exactly once."); Check(!first.Result, "Invalidated context reported old preview current.");
                                var reads = repository.HistoryCalls;
                                var refresh = form.Controls.Find("refreshCommercialReturnHistory", true)[0];
                                // OnClick is protected, so it is called by reflection to raise the
                                // button's Click as a user click would.
                                typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                                    .Invoke(refresh, new object[] { EventArgs.Empty });
                                // A single DoEvents is enough because the fake answers
                                // synchronously. The refresh must recover both rows even after the
                                // scenario's session change or source loss.
                                Application.DoEvents(); Check(repository.HistoryCalls == reads + 1 && grid.Rows.Count == 2, "User refresh did not recover return history.");
                                grid.CurrentCell = grid.Rows[0].Cells["الصافي"];
                                // Every action in the button panel must fit inside the panel's
                                // client area, in both directions.
                                var panel = (FlowLayoutPanel)refresh.Parent;
                                foreach (Control child in panel.Controls)
                                    Check(child.Bounds.Left >= 0 && child.Bounds.Right <= panel.ClientSize.Width && child.Bounds.Top >= 0 && child.Bounds.Bottom <= panel.ClientSize.Height, "Return action clipped in owned direction/layout.");
                                // The document read is left pending. A second open during that
                                // time must return false without reaching the repository again.
                                repository.PendingDocument = new TaskCompletionSource<CommercialReturnDocumentSnapshot>();
                                var pending = form.OpenReturnPreviewAsync(delegate { presentations++; return true; });
                                var token = repository.DocumentToken;
                                var activeCalls = repository.DocumentCalls;
                                var duplicate = form.OpenReturnPreviewAsync(delegate { presentations++; return true; });
                                Pump(duplicate);
                                Check(duplicate.Result == false && repository.DocumentCalls == activeCalls, "Duplicate return reader started.");
                                // Changing the selection must cancel the pending read's token and
                                // re-enable the preview button at once.
                                grid.CurrentCell = grid.Rows[1].Cells["الصافي"];
                                Check(token.IsCancellationRequested && form.Controls.Find("previewCommercialReturn", true)[0].Enabled, "Selection change did not cancel and restore preview action.");
                                // Completing the old read late with a matching document must still
                                // produce no presentation.
                                repository.PendingDocument.SetResult(Document(invoice, repository.ReturnA));
                                Pump(pending);
                                Check(pending.Result == false && presentations == 1, "Late selected return opened.");
                                // Row 1 (ReturnB) is now selected. The snapshot matches that id
                                // but belongs to another invoice, so the preview must refuse it.
                                repository.PendingDocument = null; repository.Snapshot = Document(Guid.NewGuid(), repository.ReturnB);
                                var crossInvoice = form.OpenReturnPreviewAsync(delegate { presentations++; return true; });
                                Pump(crossInvoice); Check(crossInvoice.Result == false && presentations == 1, "Cross-invoice return opened preview.");
                                // History is left pending and a re-login happens before it
                                // completes. The late one-column result must be discarded, the
                                // token canceled, the result false and the grid left unbound.
                                repository.Snapshot = null; repository.PendingHistory = new TaskCompletionSource<OperationalReportResult>();
                                var refreshTask = form.LoadHistoryAsync(); var canceledToken = repository.HistoryToken;
                                SessionContext.Start("owner", "Manager", "fixture");
                                repository.PendingHistory.SetResult(new OperationalReportResult(new[] { new OperationalReportColumn("x", typeof(string)) }, new[] { new object[] { "old" } }));
                                Pump(refreshTask); Check(canceledToken.IsCancellationRequested && refreshTask.Result == false && grid.DataSource == null, "Session change delivered old return history."); repository.PendingHistory = null;
                                // A synchronous repository error must produce false, an unbound
                                // grid and a disabled preview button.
                                repository.Error = new InvalidOperationException("Controlled return error");
                                var failed = form.LoadHistoryAsync(); Pump(failed); Check(!failed.Result && grid.DataSource == null && !form.Controls.Find("previewCommercialReturn", true)[0].Enabled, "Failed history retained output.");
                                repository.Error = null; repository.Empty = true;
                                // Empty history counts as a successful load (true) but leaves
                                // preview disabled. The full history is then reloaded and row 0
                                // selected for the closing case.
                                var empty = form.LoadHistoryAsync(); Pump(empty); Check(empty.Result && !form.Controls.Find("previewCommercialReturn", true)[0].Enabled, "Empty history enabled output."); repository.Empty = false; Pump(form.LoadHistoryAsync()); grid.CurrentCell = grid.Rows[0].Cells["الصافي"];
                                repository.PendingDocument = new TaskCompletionSource<CommercialReturnDocumentSnapshot>();
                                var closing = form.OpenReturnPreviewAsync(delegate { presentations++; return true; });
                                // Closing a shown non-modal form disposes it. The pending read's
                                // token must be canceled and its late result never presented.
                                var closingToken = repository.DocumentToken; form.Close();
                                repository.PendingDocument.SetResult(Document(invoice, repository.ReturnA)); Pump(closing);
                                Check(closing.Result == false && closingToken.IsCancellationRequested && form.IsDisposed && presentations == 1, "Closing return screen delivered document.");
                            }
                        }
                // The factory rewrites the private invoiceConnection field of the very form that
                // is calling it, so the origin changes during session capture. The load must
                // return false without touching the repository. This relies on the constructor not
                // calling the factory, because invoiceRace is assigned only after the constructor
                // returns.
                CommercialSalesReturnHistoryForm invoiceRace = null;
                var raceRepository = new Repository { Invoice = Guid.NewGuid() };
                using (invoiceRace = new CommercialSalesReturnHistoryForm(raceRepository.Invoice, false, false, delegate
                {
                    typeof(CommercialSalesReturnHistoryForm).GetField("invoiceConnection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .SetValue(invoiceRace, "controlled-racing-origin");
                    var actor = new OperationActor { UserName = "owner", UserRole = "Manager" };
                    return new CommercialReturnReadSession(new CommercialReturnReadService(raceRepository, value => true), actor, delegate { return true; });
                }))
                {
                    var changed = invoiceRace.LoadHistoryAsync();
                    Pump(changed); Check(changed.Result == false && raceRepository.HistoryCalls == 0, "Changed invoice origin during factory capture reached repository.");
                }
                // A preview-only form is given a factory that throws. Both loading history and
                // opening a preview must return false.
                using (var preview = new CommercialSalesReturnHistoryForm(Guid.Empty, true, false, delegate { throw new Exception("Preview called factory."); }))
                {
                    var loaded = preview.LoadHistoryAsync(); Pump(loaded);
                    var opened = preview.OpenReturnPreviewAsync(null); Pump(opened);
                    Check(!loaded.Result && !opened.Result, "Preview-only route read return data.");
                }
                using (var foreign = new CommercialSalesReturnHistoryForm(Guid.NewGuid(), false, false, delegate { throw new Exception("Foreign database reached reader factory."); }))
                {
                    // Changes the private origin value before the first load. The load must fail,
                    // and the refresh action must end up disabled.
                    typeof(CommercialSalesReturnHistoryForm).GetField("invoiceConnection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(foreign, "controlled-other-origin");
                    var loaded = foreign.LoadHistoryAsync();
                    Pump(loaded);
                    Check(!loaded.Result && !foreign.Controls.Find("refreshCommercialReturnHistory", true)[0].Enabled, "Foreign-origin invoice was reused in current database.");
                }
                // Printed only after every round and standalone case has passed. The total comes
                // from checks.
                Console.WriteLine("PASS commercial return reads: " + checks + " checks; 12 owned dialogs, two themes/directions, invoice/id scoping, immutable actor/raw decimal projection, selection/session/source withdrawal, duplicate denial, canceled late results, recovery/error/empty, close cancellation and preview-only denial; no SQL/native keys/spool.");
            }
            finally { SessionContext.Clear(); Properties.Setings.Default.ThemeMode = originalTheme; }
        }
        /// <summary>
        /// Checks the SQL read repository against a real database. The database name must end in
        /// _qa (ignoring case) or match the generated sandbox pattern, otherwise
        /// UnauthorizedAccessException is thrown before any connection is made. Parity and
        /// cancellation-before-open checks run on both kinds of database. The live UI and lock-wait
        /// cancellation run only on the sandbox pattern.
        /// </summary>
        internal static void RunQa(string server, string database)
        {
            if (string.IsNullOrWhiteSpace(database) || (!database.EndsWith("_qa", StringComparison.OrdinalIgnoreCase) && !System.Text.RegularExpressions.Regex.IsMatch(database, @"\APharmacyConcurrency_[0-9]{14}_[0-9a-f]{8}_sandbox\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase))) throw new System.UnauthorizedAccessException("Explicit QA or generated return concurrency sandbox required.");
            var connection = Database.BuildSettingsConnectionString(server, database, true);
            var repository = new PharmacyManagement.Infrastructure.SqlServer.SqlCommercialReturnReadRepository(() => new System.Data.SqlClient.SqlConnection(connection));
            // A fresh Guid is used as an invoice that has no returns, so both the repository and
            // the raw query must produce empty results.
            var missing = Guid.NewGuid(); var emptyHistory = repository.LoadHistoryAsync(new CommercialReturnHistoryReadRequest(missing), CancellationToken.None).GetAwaiter().GetResult();
            using (var reader = new System.Data.SqlClient.SqlConnection(connection))
            using (var command = reader.CreateCommand())
            {
                // Reads the repository's private HistorySql text so the comparison uses the same
                // query. GetRawConstantValue only works if the field is a literal const; otherwise
                // it throws InvalidOperationException.
                command.CommandText = (string)typeof(PharmacyManagement.Infrastructure.SqlServer.SqlCommercialReturnReadRepository).GetField("HistorySql", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetRawConstantValue();
                command.Parameters.Add("@OriginalInvoiceId", System.Data.SqlDbType.UniqueIdentifier).Value = missing;
                using (var expected = new DataTable())
                using (var adapter = new System.Data.SqlClient.SqlDataAdapter(command))
                {
                    adapter.Fill(expected);
                    // Both sides must be empty, with the same column count. Column names and data
                    // types are then compared position by position.
                    if (emptyHistory.Rows.Count != 0 || expected.Rows.Count != 0 || emptyHistory.Columns.Count != expected.Columns.Count)
                        throw new InvalidOperationException("Empty return history mismatch.");
                    for (var column = 0; column < expected.Columns.Count; column++)
                        if (emptyHistory.Columns[column].Name != expected.Columns[column].ColumnName || emptyHistory.Columns[column].DataType != expected.Columns[column].DataType) throw new InvalidOperationException("Return schema mismatch.");
                }
            }
            var missingDocument = repository.LoadDocumentAsync(new CommercialReturnDocumentReadRequest(missing, Guid.NewGuid()), CancellationToken.None);
            // An unknown return under an unknown invoice must come back as null, not as an
            // exception.
            if (missingDocument.GetAwaiter().GetResult() != null) throw new InvalidOperationException("Nonexisting issued return delivered.");
            using (var source = new CancellationTokenSource())
            {
                // The connection factory throws if it is ever called, so a pre-canceled read has
                // to end with OperationCanceledException before any connection is opened. Any
                // other exception escapes the catch.
                source.Cancel(); var offline = new PharmacyManagement.Infrastructure.SqlServer.SqlCommercialReturnReadRepository(() => { throw new Exception("Canceled return read opened SQL."); });
                try { offline.LoadHistoryAsync(new CommercialReturnHistoryReadRequest(missing), source.Token).GetAwaiter().GetResult(); throw new Exception("Canceled SQL returned."); }
                catch (OperationCanceledException) { }
            }
            var approved = new List<CommercialReturnDocumentReadRequest>();
            using (var connectionReader = new System.Data.SqlClient.SqlConnection(connection))
            using (var command = connectionReader.CreateCommand())
            {
                // Selects up to ten returns whose credit note is Issued and whose original invoice
                // is a Sale. The newest by IssuedAtUtc come first, with ReturnId breaking ties.
                command.CommandText = "SELECT TOP(10) h.OriginalInvoiceId,h.ReturnId FROM dbo.CommercialReturnHeadersTb h JOIN dbo.SalesInvoicesTb credit ON credit.InvoiceId=h.ReturnInvoiceId AND credit.InvoiceType=N'CreditNote' AND credit.Status=N'Issued' JOIN dbo.SalesInvoicesTb original ON original.InvoiceId=h.OriginalInvoiceId AND original.InvoiceType=N'Sale' ORDER BY h.IssuedAtUtc DESC,h.ReturnId;";
                connectionReader.Open();
                using (var rows = command.ExecuteReader()) while (rows.Read()) approved.Add(new CommercialReturnDocumentReadRequest(rows.GetGuid(0), rows.GetGuid(1)));
            }
            var comparisons = 0;
            // For each approved return it compares history cell by cell, the document header and
            // lines field by field, and checks that a cross-invoice request returns nothing.
            // comparisons counts every compared cell plus one per cross-invoice check.
            foreach (var entry in approved)
            {
                var historyTask = repository.LoadHistoryAsync(new CommercialReturnHistoryReadRequest(entry.OriginalInvoiceId), CancellationToken.None);
                var historyResult = historyTask.GetAwaiter().GetResult();
                using (var expected = new DataTable())
                using (var connectionReader = new System.Data.SqlClient.SqlConnection(connection))
                using (var command = connectionReader.CreateCommand())
                {
                    command.CommandText = (string)typeof(PharmacyManagement.Infrastructure.SqlServer.SqlCommercialReturnReadRepository).GetField("HistorySql", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetRawConstantValue();
                    command.Parameters.Add("@OriginalInvoiceId", System.Data.SqlDbType.UniqueIdentifier).Value = entry.OriginalInvoiceId;
                    using (var adapter = new System.Data.SqlClient.SqlDataAdapter(command)) adapter.Fill(expected);
                    // Each approved return must actually have history rows, and both sides must
                    // agree on row and column counts.
                    if (expected.Rows.Count == 0 || historyResult.Rows.Count != expected.Rows.Count || historyResult.Columns.Count != expected.Columns.Count) throw new InvalidOperationException("Populated history count mismatch.");
                    for (var column = 0; column < expected.Columns.Count; column++)
                    {
                        if (historyResult.Columns[column].Name != expected.Columns[column].ColumnName || historyResult.Columns[column].DataType != expected.Columns[column].DataType) throw new InvalidOperationException("Populated history schema mismatch.");
                        for (var row = 0; row < expected.Rows.Count; row++)
                        {
                            // The adapter stores SQL NULL as DBNull, while the repository result
                            // holds null, so DBNull is mapped to null before Equals.
                            var raw = expected.Rows[row][column] == DBNull.Value ? null : expected.Rows[row][column];
                            if (!Equals(historyResult.Rows[row][column], raw)) throw new InvalidOperationException("Populated history raw parity changed.");
                            comparisons++;
                        }
                    }
                }
                var documentTask = repository.LoadDocumentAsync(entry, CancellationToken.None);
                var document = documentTask.GetAwaiter().GetResult();
                using (var expected = new DataSet())
                using (var connectionReader = new System.Data.SqlClient.SqlConnection(connection))
                using (var command = connectionReader.CreateCommand())
                {
                    // DocumentSql must return the header as the first result set and the lines as
                    // the second, with columns in the positional order used in the arrays below.
                    command.CommandText = (string)typeof(PharmacyManagement.Infrastructure.SqlServer.SqlCommercialReturnReadRepository).GetField("DocumentSql", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetRawConstantValue();
                    command.Parameters.Add("@OriginalInvoiceId", System.Data.SqlDbType.UniqueIdentifier).Value = entry.OriginalInvoiceId;
                    command.Parameters.Add("@ReturnId", System.Data.SqlDbType.UniqueIdentifier).Value = entry.ReturnId;
                    using (var adapter = new System.Data.SqlClient.SqlDataAdapter(command)) adapter.Fill(expected);
                    var header = expected.Tables[0].Rows[0];
                    // Positional order of the header comparison. Reordering the query's header
                    // columns without changing this list fails the check.
                    object[] raw = { document.ReturnInvoiceNumber, document.OriginalInvoiceNumber, document.IssuedAtUtc, document.RefundMethod, document.ReturnReason, document.IssuedBy, document.CurrencyCode, document.ReturnId, document.OriginalInvoiceId };
                    for (var column = 0; column < raw.Length; column++) { if (!Equals(raw[column], header[column])) throw new InvalidOperationException("Stored return header parity changed."); comparisons++; }
                    var lines = expected.Tables[1];
                    if (lines.Rows.Count != document.Lines.Count) throw new InvalidOperationException("Return line count changed.");
                    for (var row = 0; row < lines.Rows.Count; row++)
                    {
                        var line = document.Lines[row];
                        // Positional order of each line comparison, matched against the second
                        // result set.
                        object[] values = { line.MedicineName,line.Quantity,line.GrossTotal,line.DiscountTotal,line.TaxRate,line.TaxTotal,line.NetTotal };
                        for (var column = 0; column < values.Length; column++) { if (!Equals(values[column], lines.Rows[row][column])) throw new InvalidOperationException("Stored return financial parity changed."); comparisons++; }
                    }
                }
                // The same return id under a random invoice must come back as null.
                if (repository.LoadDocumentAsync(new CommercialReturnDocumentReadRequest(Guid.NewGuid(), entry.ReturnId), CancellationToken.None).GetAwaiter().GetResult() != null) throw new InvalidOperationException("Cross-invoice SQL return escaped.");
                comparisons++;
            }
            var uiCases = 0;
            if (System.Text.RegularExpressions.Regex.IsMatch(database, @"\APharmacyConcurrency_[0-9]{14}_[0-9a-f]{8}_sandbox\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                // The forms below get no reader factory of their own. The application's own
                // connection profile must therefore be forced and name this exact catalog before
                // they run.
                if (!RuntimeSettingsStore.IsBuildConnectionProfileForced || new System.Data.SqlClient.SqlConnectionStringBuilder(Database.ConnectionString).InitialCatalog != database)
                    throw new UnauthorizedAccessException("Owned live UI connection must be forced to exact sandbox.");
                // Visual-style and text-rendering defaults have to be set before the first window
                // is created, which is why they are set here, ahead of any control.
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); AppFonts.Initialize();
                // Requires at least one approved return. Its history is written with schema next
                // to the executable and replayed through RunGridMinimal.
                using (var expectedGrid = OperationalReportCatalog.ToDataTable(repository.LoadHistoryAsync(new CommercialReturnHistoryReadRequest(approved[0].OriginalInvoiceId), CancellationToken.None).GetAwaiter().GetResult()))
                {
                    expectedGrid.TableName = "OwnedReturnGrid"; var capture = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "return-grid-owned.xml");
                    expectedGrid.WriteXml(capture, System.Data.XmlWriteMode.WriteSchema); Console.WriteLine("RETURN_MINIMAL_CAPTURE=" + capture); RunGridMinimal(capture);
                }
                var originalTheme = Properties.Setings.Default.ThemeMode;
                try
                {
                    foreach (var theme in new[] { "Light", "Dark" })
                        foreach (var english in new[] { true, false })
                            {
                                // The owned context is installed directly, so the form's
                                // constructor, Show and the loads below all run under the same
                                // dispatcher.
                                if (ownedUiContext == null) ownedUiContext = new OwnedUiContext();
                                SynchronizationContext.SetSynchronizationContext(ownedUiContext);
                                SessionContext.Start("QA live return reader", "Manager", null); Properties.Setings.Default.ThemeMode = theme;
                                ProbeOwnedUi("before-create", theme, english);
                                using (var form = new CommercialSalesReturnHistoryForm(approved[0].OriginalInvoiceId, false, english, null))
                                {
                                    try
                                    {
                                        ProbeOwnedUi("before-show", theme, english);
                                        form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Opacity = 0;
                                        form.Location = new Point(SystemInformation.VirtualScreen.Left + 50, SystemInformation.VirtualScreen.Top + 50);
                                        form.Size = new Size(700, 500); form.Show(); Application.DoEvents();
                                        ProbeOwnedUi("before-load", theme, english);
                                        // Loads history through the owned context with
                                        // cross-thread control checks switched on.
                                        var loaded = RunOwnedUi(delegate { return form.LoadHistoryAsync(); });
                                        ProbeOwnedUi("after-load", theme, english);
                                        if (!loaded) throw new InvalidOperationException("Actual SQL return history UI did not load.");
                                        // Expects exactly one row, whose hidden id equals
                                        // approved[0].ReturnId, so the first approved invoice must
                                        // have a single return.
                                        var grid = Grid(form); if (grid.Rows.Count != 1 || (Guid)grid.Rows[0].Cells["معرف المرتجع"].Value != approved[0].ReturnId) throw new InvalidOperationException("Actual SQL return grid identity/count changed.");
                                        ProbeOwnedUi("before-document", theme, english);
                        // The document is loaded straight from the repository, not through the
                        // form, to derive the expected net amount.
                        var documentTask = repository.LoadDocumentAsync(approved[0], CancellationToken.None);
                        var document = documentTask.GetAwaiter().GetResult();
                        ProbeOwnedUi("after-document", theme, english);
                                        // The grid's net cell must equal the sum of line net
                                        // totals exactly. For example, lines of 10.5 and 3.25 must
                                        // show 13.75.
                                        decimal expectedNet = 0; foreach (var line in document.Lines) expectedNet += line.NetTotal;
                                        if ((decimal)grid.Rows[0].Cells["الصافي"].Value != expectedNet) throw new InvalidOperationException("Actual SQL return grid raw net changed.");
                                        Application.DoEvents(); ProbeOwnedUi("after-pending-messages", theme, english);
                                        var ownedWidth = 0; foreach (DataGridViewColumn column in grid.Columns) if (column.Visible) ownedWidth += column.Width;
                                        // Diagnostics only: visible width, scroll position,
                                        // disposal state and handle of the grid before the scroll.
                                        Console.WriteLine("RETURN_UI_SCROLL width=" + ownedWidth + " displayed=" + grid.Rows[0].Cells["الصافي"].Displayed + " first=" + grid.FirstDisplayedScrollingColumnIndex + " offset=" + grid.HorizontalScrollingOffset + " disposed=" + grid.IsDisposed + " handle=" + grid.Handle);
                                        using (var graphics = grid.CreateGraphics()) Console.WriteLine("RETURN_UI_GRAPHICS before-scroll succeeded " + graphics.VisibleClipBounds);
                                        // Walks from the grid up through every parent, logging
                                        // each one's window long at index -20 in hex together with
                                        // its RightToLeft.
                                        for (Control outer = grid; outer != null; outer = outer.Parent)
                                            Console.WriteLine("RETURN_UI_STYLE " + outer.GetType().FullName + " name=" + outer.Name + " ex=" + GetWindowLong(outer.Handle, -20).ToString("X") + " rtl=" + outer.RightToLeft);
                                        Console.WriteLine("RETURN_UI bounds=" + form.Bounds + " grid=" + grid.Bounds + " virtual=" + SystemInformation.VirtualScreen + " RTL=" + grid.RightToLeft);
                                        grid.CurrentCell = grid.Rows[0].Cells["الصافي"];
                                        var presented = 0;
                                        // The presenter checks that the snapshot matches the
                                        // directly loaded document and that the context is valid.
                                        // It then logs in again as the same user and requires the
                                        // context to turn false. The open must return false and
                                        // leave the grid empty.
                                        var opened = RunOwnedUi(delegate
                                        {
                                            return form.OpenReturnPreviewAsync(delegate (CommercialReturnDocumentSnapshot snapshot, Func<bool> context)
                                            {
                                                if (snapshot.ReturnId != document.ReturnId || snapshot.Lines[0].NetTotal != document.Lines[0].NetTotal || !context()) throw new InvalidOperationException("Actual SQL return preview snapshot/context changed.");
                                                presented++; SessionContext.Start("QA live return reader", "Manager", null);
                                                if (context()) throw new InvalidOperationException("Live return context survived same-user reauthentication.");
                                                return context();
                                            });
                                        });
                                        ProbeOwnedUi("after-preview-revoke", theme, english);
                                        if (opened || presented != 1 || grid.Rows.Count != 0) throw new InvalidOperationException("Live return UI failed session revocation.");
                                        // A Cashier session must not load history, and the grid
                                        // must stay empty.
                                        SessionContext.Start("QA live return reader", "Cashier", null);
                                        if (RunOwnedUi(delegate { return form.LoadHistoryAsync(); }) || grid.Rows.Count != 0) throw new InvalidOperationException("Cashier loaded actual SQL return history.");
                                        // uiCases counts fully completed live rounds, at most
                                        // four.
                                        ProbeOwnedUi("before-close", theme, english); form.Close(); ProbeOwnedUi("after-close", theme, english); uiCases++;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Logs the theme, direction and exception type with a
                                        // support id, then rethrows.
                                        var support = AppDiagnostics.Log("OwnedReturnUiPrimary", ex);
                                        Console.Error.WriteLine("RETURN_UI_PRIMARY theme=" + theme + " english=" + english + " type=" + ex.GetType().FullName + " support=" + support);
                                        throw;
                                    }
                                }
                            }
                }
                finally { SessionContext.Clear(); Properties.Setings.Default.ThemeMode = originalTheme; }
            }
            var cancellationCases = 0;
            if (System.Text.RegularExpressions.Regex.IsMatch(database, @"\APharmacyConcurrency_[0-9]{14}_[0-9a-f]{8}_sandbox\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                // Lock-wait cancellation needs at least one approved return as its target.
                if (approved.Count == 0) throw new InvalidOperationException("Owned cancellation fixture needs approved document.");
                using (var connectionReader = new System.Data.SqlClient.SqlConnection(connection))
                using (var command = connectionReader.CreateCommand())
                {
                    // The database must carry a QaTest.Owner extended property at database level
                    // whose value is exactly 32 lowercase hex characters.
                    command.CommandText = "SELECT CONVERT(nvarchar(64),value) FROM sys.extended_properties WHERE class=0 AND name=N'QaTest.Owner';";
                    connectionReader.Open();
                    if (!System.Text.RegularExpressions.Regex.IsMatch(Convert.ToString(command.ExecuteScalar()), @"\A[0-9a-f]{32}\z")) throw new UnauthorizedAccessException("Owned sandbox marker absent.");
                }
                // Runs once for a history read and once for a document read.
                foreach (var documentOperation in new[] { false, true })
                {
                    // A unique application name with pooling off makes the repository's connection
                    // identifiable by program_name in the server views, and prevents a pooled
                    // connection from being reused.
                    var builder = new System.Data.SqlClient.SqlConnectionStringBuilder(connection) { ApplicationName = "Pharmacy.ReturnCancel." + Guid.NewGuid().ToString("N"), Pooling = false };
                    using (var holder = new System.Data.SqlClient.SqlConnection(connection))
                    using (var probe = new System.Data.SqlClient.SqlConnection(connection))
                    using (var source = new CancellationTokenSource())
                    {
                        holder.Open(); probe.Open();
                        // Holds an exclusive table lock on the headers table inside a serializable
                        // transaction, so the repository's read blocks. The finally rolls back,
                        // which releases the lock whatever happens.
                        using (var transaction = holder.BeginTransaction(System.Data.IsolationLevel.Serializable))
                        {
                            try
                            {
                                using (var lockCommand = holder.CreateCommand()) { lockCommand.Transaction = transaction; lockCommand.CommandText = "SELECT COUNT_BIG(*) FROM dbo.CommercialReturnHeadersTb WITH(TABLOCKX,HOLDLOCK);"; lockCommand.ExecuteScalar(); }
                                var activeRepository = new PharmacyManagement.Infrastructure.SqlServer.SqlCommercialReturnReadRepository(() => new System.Data.SqlClient.SqlConnection(builder.ConnectionString));
                                Task pendingRead = documentOperation ? (Task)activeRepository.LoadDocumentAsync(approved[0], source.Token) : activeRepository.LoadHistoryAsync(new CommercialReturnHistoryReadRequest(approved[0].OriginalInvoiceId), source.Token);
                                var sawLock = false; var watch = Stopwatch.StartNew();
                                using (var observe = probe.CreateCommand())
                                {
                                    observe.CommandTimeout = 5;
                                    // Polls through a separate connection for a request from that
                                    // application name in this database whose wait type starts
                                    // with LCK_M_. It stops once one is found, the read completes,
                                    // or five seconds pass.
                                    observe.CommandText = "SELECT COUNT(*) FROM sys.dm_exec_requests r JOIN sys.dm_exec_sessions s ON s.session_id=r.session_id WHERE s.program_name=@App AND r.database_id=DB_ID(@Database) AND r.wait_type LIKE N'LCK_M_%';";
                                    observe.Parameters.AddWithValue("@App", builder.ApplicationName); observe.Parameters.AddWithValue("@Database", database);
                                    while (watch.ElapsedMilliseconds < 5000 && !pendingRead.IsCompleted)
                                    {
                                        if (Convert.ToInt32(observe.ExecuteScalar()) > 0) { sawLock = true; break; }
                                        Thread.Sleep(20);
                                    }
                                }
                                // Cancels only after the blocked read has been observed or the
                                // polling window has ended. The read then has five seconds to
                                // finish.
                                source.Cancel(); watch.Restart(); while (!pendingRead.IsCompleted && watch.ElapsedMilliseconds < 5000) Thread.Sleep(20);
                                if (!pendingRead.IsCompleted) throw new InvalidOperationException("Canceled SQL read did not complete within owned timeout.");
                                // Only OperationCanceledException counts as canceled. Any other
                                // failure propagates from GetResult.
                                var canceled = false; try { pendingRead.GetAwaiter().GetResult(); } catch (OperationCanceledException) { canceled = true; }
                                // A pass needs both an observed lock wait and a canceled outcome.
                                if (!sawLock || !canceled) throw new InvalidOperationException("Active return cancellation lacked observed lock wait/canceled outcome.");
                                // After cancellation, no request from that application name may
                                // remain on the server.
                                using (var observe = probe.CreateCommand()) { observe.CommandText = "SELECT COUNT(*) FROM sys.dm_exec_requests r JOIN sys.dm_exec_sessions s ON s.session_id=r.session_id WHERE s.program_name=@App;"; observe.Parameters.AddWithValue("@App", builder.ApplicationName); if (Convert.ToInt32(observe.ExecuteScalar()) != 0) throw new InvalidOperationException("Canceled return request remained active."); }
                                cancellationCases++;
                            }
                            finally { transaction.Rollback(); }
                        }
                    }
                }
            }
            // Reports the empty-schema column count, the number of approved returns, the parity
            // comparisons, the observed cancellations and the live UI rounds.
            Console.WriteLine("PASS QA readonly return async: exact empty history schema (" + emptyHistory.Columns.Count + " columns), missing invoice-scoped document, canceled-before-open; approved documents=" + approved.Count + "; stored raw parity checks=" + comparisons + "; cross-invoice SQL checked only when populated. No writes from read verifier; observed active SQL cancellations=" + cancellationCases + "; live UI cases=" + uiCases + " (owned generated sandbox only; preview presenter seam, no populated print dialog).");
        }
    }
}
