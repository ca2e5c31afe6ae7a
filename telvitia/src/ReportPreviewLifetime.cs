/*
 * Ties a preview or options dialog to the session and data context it was opened for, and closes
 * it once that context is gone. The constructor records the session revision and the UI thread,
 * then hooks a 200 ms timer, the dialog's Shown, HandleCreated and Disposed events, and the
 * session-change event; every path ends in Check. CanUse is the gate that print callbacks and
 * tests query, and any refusal is sticky through the shared revoked flag. Dispose detaches all
 * hooks and leaves the dialog to its owner. The self-tests drive these paths across themes, text
 * directions, editors and inventory views.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace telvitia
{
    /// <summary>
    /// Watches one dialog. Once its session revision changes or its context function returns false
    /// or throws, it disables and closes the dialog, and it never reports it usable again.
    /// </summary>
    internal sealed class ReportPreviewLifetime : IDisposable
    {
        private readonly Form dialog;
        /// <summary>
        /// Caller-supplied test of whether the data behind the dialog is still valid. It is polled
        /// by CanUse, so it can run on the timer tick or on whichever thread reads CanUse.
        /// </summary>
        private readonly Func<bool> current;
        /// <summary>
        /// Session revision at construction. Any later difference, even after a re-login by the
        /// same user in the tests, revokes the dialog.
        /// </summary>
        private readonly long revision;
        /// <summary>
        /// Thread that created the lifetime, which is assumed to own the dialog. Session changes
        /// raised on this thread are handled synchronously.
        /// </summary>
        private readonly int uiThread;
        /// <summary>
        /// WinForms timer, so its ticks run on the UI message loop. It catches context loss that
        /// raises no event, such as the context function turning false, within about one interval.
        /// </summary>
        private readonly Timer timer;
        /// <summary>
        /// Flags are volatile because OnSessionChanged may set them from a background thread while
        /// the UI thread reads them.
        /// </summary>
        private volatile bool revoked;
        private volatile bool disposed;

        internal ReportPreviewLifetime(Form dialog, Func<bool> current)
        {
            this.dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));
            this.current = current ?? throw new ArgumentNullException(nameof(current));
            // The revision is taken when the lifetime is constructed, not when the dialog is
            // shown. A session change between construction and Show therefore still revokes.
            revision = SessionContext.CurrentSessionRevision;
            uiThread = Thread.CurrentThread.ManagedThreadId;
            timer = new Timer { Interval = 200 };
            timer.Tick += Check;
            // Shown also runs Check, so a dialog revoked before it first appears is closed as soon
            // as it is displayed.
            dialog.Shown += Check;
            // A dialog without a handle cannot receive BeginInvoke. Creating the handle is the
            // first point where a deferred Check can be queued.
            dialog.HandleCreated += OnHandleCreated;
            // When the owner disposes the dialog, the lifetime detaches itself, so static session
            // subscriptions do not outlive the form.
            dialog.Disposed += OnDisposed;
            SessionContext.SessionChanged += OnSessionChanged;
            timer.Start();
        }
        /// <summary>
        /// Treats a null provider as always current. Any exception from the provider is logged and
        /// counts as lost context, as the self-test with a throwing provider expects.
        /// </summary>
        internal static bool ContextCurrent(Func<bool> current)
        {
            if (current == null) return true;
            try { return current(); }
            catch (Exception ex) { AppDiagnostics.Log("ReportPreviewContext", ex); return false; }
        }
        /// <summary>
        /// Pure check apart from one side effect. A failed check writes revoked, so later reads
        /// stay false even if the revision or provider recovers.
        /// </summary>
        internal bool CanUse
        {
            get
            {
                if (disposed || revoked) return false;
                // Revision is compared before the provider is called, so a session change refuses
                // without running the caller's context function.
                if (revision != SessionContext.CurrentSessionRevision || !ContextCurrent(current))
                {
                    revoked = true;
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Queues Check instead of running it, so the close happens once the new handle can process
        /// messages.
        /// </summary>
        private void OnHandleCreated(object sender, EventArgs args)
        {
            if (disposed || dialog.IsDisposed) return;
            try { dialog.BeginInvoke(new Action(() => Check(sender, args))); }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// May run on any thread. revoked is set first, so CanUse refuses at once even when no
        /// handle exists to marshal to; the pre-handle self-test depends on this.
        /// </summary>
        private void OnSessionChanged(object sender, EventArgs args)
        {
            if (disposed) return;
            revoked = true;
            // On the UI thread the dialog can be closed directly. Other threads must marshal,
            // because touching the form from them is not allowed.
            if (Thread.CurrentThread.ManagedThreadId == uiThread) Check(sender, args);
            else if (dialog.IsHandleCreated && !dialog.IsDisposed)
            {
                try
                {
                    dialog.BeginInvoke(new Action(() => Check(sender, args)));
                }
                catch (InvalidOperationException) { }
            }
        }
        /// <summary>
        /// Common handler for the timer, Shown, HandleCreated and session marshalling. It exits
        /// while CanUse still holds, and otherwise tears the dialog down once.
        /// </summary>
        private void Check(object sender, EventArgs args)
        {
            if (disposed || dialog.IsDisposed || CanUse) return;
            revoked = true;
            // Stopping the timer first prevents repeated ticks from re-entering the teardown while
            // Close runs.
            timer.Stop();
            // Detaching the PrintDocument stops the preview from rendering pages again from the
            // revoked data.
            if (dialog is PrintPreviewDialog preview) preview.Document = null;
            // Clearing the title removes report identity from the window; the generic self-test
            // checks for an empty Text after revocation.
            dialog.Text = string.Empty;
            dialog.Enabled = false;
            dialog.Hide();
            // Cancel marks a modal caller's result as not accepted before Close ends the dialog.
            dialog.DialogResult = DialogResult.Cancel;
            dialog.Close();
        }
        /// <summary>
        /// Keeps the lifetime from holding a subscription to the session event after its dialog is
        /// gone.
        /// </summary>
        private void OnDisposed(object sender, EventArgs args) { Dispose(); }
        /// <summary>
        /// Idempotent through the disposed flag, so the explicit using-dispose and the dialog's
        /// Disposed event can both call it. The dialog itself is not disposed here; its creator
        /// owns it.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            // Set before unhooking, so a Check or session event already queued returns early
            // instead of closing a dialog its owner still manages.
            disposed = true;
            timer.Stop();
            timer.Tick -= Check;
            timer.Dispose();
            SessionContext.SessionChanged -= OnSessionChanged;
            dialog.Shown -= Check;
            dialog.HandleCreated -= OnHandleCreated;
            dialog.Disposed -= OnDisposed;
        }
    }

    /// <summary>
    /// Runnable self-test for the lifetime and the guarded print and preview facades. It throws on
    /// the first failed check and prints a pass line with the count.
    /// </summary>
    internal static class ReportPreviewLifetimeSelfTests
    {
        private static int checks;
        private static void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
            checks++;
        }
        /// <summary>
        /// Runs the message loop in 5 ms steps for up to 4000 ms. Queued BeginInvoke calls, timer
        /// ticks and Close can only happen while messages are being processed.
        /// </summary>
        private static void PumpUntil(Func<bool> done)
        {
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 4000)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Check(done(), "Revoked dialog did not close within owned test deadline.");
        }
        /// <summary>
        /// Calls PrintDocument's non-public instance method by name, such as OnBeginPrint or
        /// OnPrintPage, to drive real print callbacks without a printer or preview.
        /// </summary>
        private static void Invoke(PrintDocument document, string method, EventArgs args)
        {
            typeof(PrintDocument)
                .GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(document, new object[] { args });
        }
        /// <summary>
        /// Page of 600 by 800, matching the bitmap. Its margin box starts at 30,30 with size 540 by
        /// 740, which leaves 30 on each side.
        /// </summary>
        private static PrintPageEventArgs Page(Graphics graphics)
        {
            return new PrintPageEventArgs(graphics, new Rectangle(30, 30, 540, 740),
                new Rectangle(0, 0, 600, 800), new PageSettings());
        }
        /// <summary>
        /// Reads a non-public instance field declared on the object's runtime type. A wrong name
        /// surfaces as an exception and fails the run.
        /// </summary>
        private static object Field(object form, string name)
        {
            return form.GetType().GetField(name,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
        }
        private static void SetField(object form, string name, object value)
        {
            form.GetType().GetField(name,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, value);
        }
        /// <summary>
        /// Covers 2 themes × 2 directions × 8 voucher kinds = 32 editor-owned previews. Manual and
        /// OpeningEntry use the journal editor and the other six use the receipt editor.
        /// </summary>
        private static void VerifyEditorContexts()
        {
            foreach (string mode in new[] { "Light", "Dark" })
            foreach (bool leftToRight in new[] { false, true })
            foreach (string voucher in new[] { "Manual", "OpeningEntry", "ReceiptExternal", "PaymentExternal", "ReceiptInternal", "PaymentInternal", "ReceiptMulti", "PaymentMulti" })
            {
                const string owner = "editor-preview-owner";
                SessionContext.Start(owner, "Manager", "fixture");
                Properties.Setings.Default.ThemeMode = mode;
                bool journal = voucher == "Manual" || voucher == "OpeningEntry";
                using (Form form = journal ? (Form)new JournalEntriesForm("QA", voucher, true)
                    : new ReceiptVoucherForm(voucher, true))
                {
                    UiDirection.Apply(form, leftToRight);
                    string field = journal ? "journalEditorCurrent" : "receiptOptionsCurrent";
                    // The editor's own context delegate is captured so that it can be swapped out
                    // and restored later.
                    Func<bool> originalSource = (Func<bool>)Field(form, field);
                    Func<bool> source;
                    if (journal)
                    {
                        source = ((JournalEntriesForm)form).CreateJournalPrintContext(originalSource);
                    }
                    else
                    {
                        // Receipt contexts are bound to a voucher id. The run uses 42, then 43 to
                        // simulate selecting a different voucher, then 42 again.
                        SetField(form, "lastSavedVoucherId", 42);
                        source = ((ReceiptVoucherForm)form).CreateVoucherPrintContext(
                            originalSource, 42, false);
                        Func<bool> reachable = ((ReceiptVoucherForm)form).CreateVoucherPrintContext(
                            originalSource, 42, true);
                        Check(reachable(), "Explicit saved voucher was denied in current context.");
                        SetField(form, "lastSavedVoucherId", 43);
                        // After the id changes to 43, the implicit context must refuse while the
                        // explicit context for 42 still passes.
                        Check(!source() && reachable(),
                            "Selected voucher replacement boundary did not preserve explicit saved ID.");
                        SetField(form, "lastSavedVoucherId", 42);
                    }
                    Check(source(), "Actual editor preview context was not usable: " + voucher);
                    using (PrintPreviewDialog dialog = new PrintPreviewDialog())
                    using (ReportPreviewLifetime lifetime = new ReportPreviewLifetime(dialog, source))
                    {
                        dialog.ShowInTaskbar = false;
                        dialog.StartPosition = FormStartPosition.Manual;
                        dialog.Location = new Point(-20000, -20000);
                        dialog.Text = "Owned editor snapshot";
                        dialog.Show();
                        Application.DoEvents();
                        Check(dialog.Visible && lifetime.CanUse,
                            "Actual editor context did not keep preview open.");
                        // Swapping in a different delegate, even one returning true, must
                        // invalidate the snapshot taken from the original.
                        SetField(form, field, new Func<bool>(() => true));
                        Check(!source() && !lifetime.CanUse,
                            "Replacing editor read context left old preview usable.");
                        // Restoring the original delegate must not revive the preview, because
                        // refusal is sticky in CanUse.
                        SetField(form, field, originalSource);
                        Check(!lifetime.CanUse,
                            "Restored editor context revived withdrawn preview.");
                        // Waits for the timer tick to run Check and hide or dispose the revoked
                        // dialog.
                        PumpUntil(() => dialog.IsDisposed || !dialog.Visible);
                    }
                    form.Dispose();
                    // Disposing the editor must leave its print context refusing.
                    Check(!source(), "Disposed editor retained preview access.");
                }
            }
        }
        /// <summary>
        /// Maps 0 to 9 onto ten inventory views. Modes 6 to 9 become operation modes 0 to 3 through
        /// mode − 6.
        /// </summary>
        private static InventoryDataForm InventoryOwner(int mode)
        {
            switch (mode)
            {
                case 0: return new InventoryStockReportForm(false, false);
                case 1: return new InventoryStockReportForm(true, false);
                case 2: return new InventoryMovementForm(false);
                case 3: return new InventoryMovementSummaryForm(false);
                case 4: return new InventoryAlertsForm(false);
                case 5: return new InventoryTurnoverForm(false);
                default: return new InventoryOperationForm((InventoryOperationMode)(mode - 6), false);
            }
        }
        /// <summary>
        /// Calls the non-public BindGrid with a table and a validator the test controls, so reader
        /// loss can be simulated.
        /// </summary>
        private static void BindInventory(InventoryDataForm owner, System.Data.DataTable table, Action validate)
        {
            typeof(InventoryDataForm).GetMethod("BindGrid",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(owner, new object[] { table, validate });
        }
        /// <summary>
        /// 2 themes × 2 directions × 10 views = 40 inventory-owned previews.
        /// </summary>
        private static void VerifyInventoryContexts()
        {
            foreach (string mode in new[] { "Light", "Dark" })
            foreach (bool leftToRight in new[] { false, true })
            for (int owner = 0; owner < 10; owner++)
            {
                const string userId = "inventory-preview-owner";
                SessionContext.Start(userId, "Manager", "fixture");
                Properties.Setings.Default.ThemeMode = mode;
                using (InventoryDataForm form = InventoryOwner(owner))
                using (System.Data.DataTable table = new System.Data.DataTable())
                {
                    UiDirection.Apply(form, leftToRight);
                    table.Columns.Add("Amount", typeof(decimal));
                    // Decimal with scale 3, that is 1250.375. It is compared at the end to confirm
                    // the guard never rewrites stored values.
                    table.Rows.Add(new decimal(1250375, 0, 0, false, 3));
                    bool sourceCurrent = true;
                    // Throws while sourceCurrent is false. The captured output context is expected
                    // to turn that exception into a refusal.
                    Action validator = () =>
                    {
                        if (!sourceCurrent)
                            throw new InvalidOperationException("Controlled pinned inventory reader withdrawal");
                    };
                    BindInventory(form, table, validator);
                    Func<bool> source = form.CaptureGridOutputContext();
                    Check(source(), "Inventory source was denied before withdrawal: " + owner);
                    using (PrintPreviewDialog dialog = new PrintPreviewDialog())
                    using (ReportPreviewLifetime lifetime = new ReportPreviewLifetime(dialog, source))
                    {
                        dialog.ShowInTaskbar = false;
                        dialog.StartPosition = FormStartPosition.Manual;
                        dialog.Location = new Point(-20000, -20000);
                        dialog.Text = "Owned inventory snapshot";
                        dialog.Show();
                        Application.DoEvents();
                        Check(dialog.Visible && lifetime.CanUse,
                            "Inventory snapshot preview did not remain usable.");
                        sourceCurrent = false;
                        Check(!source() && !lifetime.CanUse,
                            "Pinned inventory reader loss left preview usable.");
                        // Counting open forms shows whether a revoked preview or export opened any
                        // new dialog or file picker.
                        int before = Application.OpenForms.Count;
                        typeof(InventoryDataForm).GetMethod("PreviewCurrentGrid",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                            .Invoke(form, null);
                        typeof(InventoryDataForm).GetMethod("ExportCurrentGrid",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                            .Invoke(form, null);
                        Check(Application.OpenForms.Count <= before,
                            "Revoked inventory output opened a preview or picker.");
                        sourceCurrent = true;
                        Check(!lifetime.CanUse, "Inventory preview revived after reader restoration.");
                        PumpUntil(() => dialog.IsDisposed || !dialog.Visible);
                    }
                    // Rebinding even the same table must invalidate contexts captured from the
                    // earlier binding.
                    BindInventory(form, table, validator);
                    Check(!source(), "Rebinding same inventory table left old output context usable.");
                    Func<bool> fresh = form.CaptureGridOutputContext();
                    Check(fresh(), "Fresh inventory binding did not restore output context.");
                    // Starting a session again, even as the same user, must invalidate output
                    // captured earlier.
                    SessionContext.Start(userId, "Manager", "fixture");
                    Check(!fresh(), "Same-user relogin retained bound inventory output.");
                    Check((decimal)table.Rows[0][0] == new decimal(1250375, 0, 0, false, 3),
                        "Inventory guard changed original financial precision.");
                    form.Dispose();
                    Check(!fresh(), "Disposed inventory owner retained output context.");
                }
            }
        }
        /// <summary>
        /// Saves the persisted theme and restores it, and clears the session, even when a check
        /// throws.
        /// </summary>
        internal static void Run()
        {
            checks = 0;
            string themePersistedState = Properties.Setings.Default.ThemeMode;
            try
            {
                // 2 themes × 2 directions × 2 dialog types × 3 revocation kinds = 24 generic
                // dialogs.
                foreach (string mode in new[] { "Light", "Dark" })
                foreach (bool leftToRight in new[] { false, true })
                foreach (bool options in new[] { false, true })
                for (int kind = 0; kind < 3; kind++)
                {
                    Properties.Setings.Default.ThemeMode = mode;
                    SessionContext.Start("report-owner", "Manager", "fixture");
                    // Captured by the context lambda. Kind 2 toggles it to simulate loss and then
                    // restoration.
                    bool current = true;
                    Form dialog = !options ? (Form)new PrintPreviewDialog() :
                        new ReportPrintOptionsDialog(
                            new PharmacyProfile(), true, null, leftToRight, false);
                    try
                    {
                        using (ReportPreviewLifetime lifetime = new ReportPreviewLifetime(dialog, () => current))
                        using (System.Data.DataTable table = new System.Data.DataTable())
                        using (PrintDocument document = new PrintDocument())
                        using (Bitmap bitmap = new Bitmap(600, 800))
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            table.Columns.Add("المبلغ", typeof(decimal));
                            table.Rows.Add(new decimal(125, 0, 0, false, 2));
                            using (DataTablePrintPreview.TablePrintLayout layout =
                                new DataTablePrintPreview.TablePrintLayout(
                                    "QA secret", "QA subtitle", table, !leftToRight, null, null))
                            {
                                // The guarded document is expected to consult the lifetime before
                                // each begin and page callback.
                                DataTablePrintPreview.ConfigureGuardedPrint(document, layout, lifetime);
                                PrintEventArgs begin = new PrintEventArgs();
                                Invoke(document, "OnBeginPrint", begin);
                                PrintPageEventArgs first = Page(graphics);
                                Invoke(document, "OnPrintPage", first);
                                // While the context is valid, one page renders the single row, so
                                // RenderedRowCount is 1.
                                Check(!begin.Cancel && !first.Cancel && layout.RenderedRowCount == 1,
                                    "Current report did not render its exact one-row snapshot.");
                                dialog.ShowInTaskbar = false;
                                dialog.StartPosition = FormStartPosition.Manual;
                                dialog.Location = new Point(-20000, -20000);
                                dialog.Text = "QA secret";
                                dialog.Show();
                                Application.DoEvents();
                                Check(dialog.Visible && lifetime.CanUse,
                                    "Owned dialog did not remain usable in current context.");
                                // Kind 0 is a re-login on the UI thread, kind 1 a session change
                                // raised from a worker thread, and kind 2 a provider returning
                                // false without any session event.
                                if (kind == 0)
                                {
                                    SessionContext.Start("report-owner", "Manager", "fixture");
                                }
                                else if (kind == 1)
                                {
                                    // Raised off the UI thread, so OnSessionChanged marshals
                                    // through BeginInvoke onto the shown dialog.
                                    Task.Run(() => SessionContext.Start("other-owner", "Cashier", "other-employee"))
                                        .GetAwaiter().GetResult();
                                }
                                else
                                {
                                    current = false;
                                    Check(!lifetime.CanUse, "Lost context was not refused immediately.");
                                    current = true;
                                    Check(!lifetime.CanUse, "Revoked preview revived after context restoration.");
                                }
                                PrintEventArgs beginAgain = new PrintEventArgs();
                                Invoke(document, "OnBeginPrint", beginAgain);
                                PrintPageEventArgs stalePage = Page(graphics);
                                // Set beforehand so the check proves that a refused page clears
                                // the flag instead of leaving it unchanged.
                                stalePage.HasMorePages = true;
                                Invoke(document, "OnPrintPage", stalePage);
                                // After revocation the begin and page callbacks must both cancel,
                                // and the row count must stay at 1 from the earlier render.
                                Check(beginAgain.Cancel && stalePage.Cancel &&
                                    !stalePage.HasMorePages && layout.RenderedRowCount == 1,
                                    "Stale preview reset/rendered another page instead of canceling.");
                                PumpUntil(() => dialog.IsDisposed || !dialog.Visible);
                                Check(!lifetime.CanUse && dialog.Text == string.Empty,
                                    "Revoked preview retained title or print permission.");
                                // 125 with scale 2 is 1.25. The check confirms the stored value
                                // survived the guard.
                                Check((decimal)table.Rows[0][0] == new decimal(125, 0, 0, false, 2),
                                    "Guard changed original financial data.");
                            }
                        }
                    }
                    finally
                    {
                        // The lifetime has already been disposed by its using block, so disposing
                        // the dialog here does not re-enter it.
                        dialog?.Dispose();
                    }
                }

                // A session change before any handle exists cannot be marshalled. The sticky flag
                // alone must refuse.
                SessionContext.Start("pre-handle", "Manager");
                using (PrintPreviewDialog dialogWithoutHandle = new PrintPreviewDialog())
                using (ReportPreviewLifetime lifetime = new ReportPreviewLifetime(dialogWithoutHandle, () => true))
                {
                    Task.Run(() => SessionContext.Start("pre-handle", "Manager")).GetAwaiter().GetResult();
                    Check(!dialogWithoutHandle.IsHandleCreated && !lifetime.CanUse,
                        "Pre-handle session change was lost.");
                }
                using (Form disposable = new Form())
                {
                    // Disposed before any session change; a later Start must not close or dispose
                    // this form through a leftover subscription.
                    ReportPreviewLifetime disposed = new ReportPreviewLifetime(disposable, () => true);
                    disposed.Dispose();
                    Check(!disposed.CanUse, "Disposed lifetime still permits printing.");
                    SessionContext.Start("after-dispose", "Manager");
                    Check(!disposable.IsDisposed, "Disposed lifetime kept a session subscription.");
                }
                ReportPrintOptions unavailable;
                // With a context that is already false, the chooser must refuse and leave the out
                // options null.
                Check(!ReportPrintOptionsDialog.TryChoose(null, new PharmacyProfile(), null,
                        out unavailable, false, () => false) && unavailable == null,
                    "Stale chooser accepted options.");
                using (System.Data.DataTable table = new System.Data.DataTable())
                {
                    table.Columns.Add("x");
                    table.Rows.Add("QA");
                    // Both facades receive a false context and must return false before showing
                    // any options or preview.
                    Check(!DataTablePrintPreview.ShowWithOptions(null, "QA", "QA", table, null,
                            out unavailable, false, null, () => false) && unavailable == null,
                        "Stale facade reached identity/options/preview.");
                    Check(!DataTablePrintPreview.Show(null, "QA", "QA", table, null, false, null, () => false),
                        "Stale direct facade opened preview.");
                }
                // A throwing provider must be refused rather than propagated.
                Check(!ReportPreviewLifetime.ContextCurrent(() => throw new InvalidOperationException("Controlled context failure")),
                    "Failed context provider was not refused.");
                VerifyEditorContexts();
                VerifyInventoryContexts();
                // The reported check count includes every passing Check call across all loops.
                Console.WriteLine("PASS guarded report preview/options lifetime: " + checks +
                    " checks; 24 generic, 32 editor and 40 inventory-owned dialogs; manual/opening, " +
                    "six voucher types and ten inventory views, two themes/directions, UI/background/pre-handle session changes, sticky context loss, disposal and actual " +
                    "begin/page callbacks; no SQL/spooling/global keys.");
            }
            finally
            {
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = themePersistedState;
            }
        }
    }
}
