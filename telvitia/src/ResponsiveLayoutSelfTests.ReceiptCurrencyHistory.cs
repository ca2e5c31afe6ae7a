using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Panel = System.Windows.Forms.Panel;
using AntdUI;
using PharmacyManagement.Application;
using Settings = telvitia.Properties.Setings;

namespace telvitia
{
    static internal partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs two themes, two directions and six voucher types, which gives 24 forms, and checks
        /// each form at four sizes, so 96 layout passes in all.
        /// </summary>
        public static void VerifyReceiptCurrencyCaptionOnly()
        {
            // Kept so the finally block can put the user's theme back, even when a check throws
            // partway through the loops.
            string priorTheme = Settings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool leftToRight in new[] { false, true })
                        foreach (string voucherType in new[] { "ReceiptExternal", "ReceiptInternal", "ReceiptMulti", "PaymentExternal", "PaymentInternal", "PaymentMulti" })
                        {
                            using (var form = new ReceiptVoucherForm(voucherType, true))
                            {
                                // The theme setting is written before UiTheme.Apply on each new
                                // form, so the form is styled with the theme of the current
                                // iteration.
                                Settings.Default.ThemeMode = theme; UiTheme.Apply(form);
                                form.ShowInTaskbar = false;
                                form.StartPosition = FormStartPosition.Manual;
                                // The form is shown far off-screen so it gets a real handle and
                                // real layout without appearing. DoEvents then drains the messages
                                // raised by Show before anything is measured.
                                form.Location = new Point(-20000, -20000);
                                form.Show();
                                Application.DoEvents();
                                foreach (Size size in new[] { new Size(960, 640), new Size(1024, 768), new Size(1366, 768), new Size(1920, 1080) })
                                {
                                    // Direction and currency presentation are applied again for
                                    // every size, and only then is layout forced, so the later
                                    // checks see this direction's state at this size.
                                    Prepare(form, size); UiDirection.Apply((Form)form, leftToRight);
                                    form.ApplyReceiptCurrencyPresentation(leftToRight);
                                    form.PerformLayout(); OwnedTestWindowViewport.Resize(form, size);

                                    // Single() throws unless the editor table holds exactly one
                                    // FlowLayoutPanel, so an unexpected layout also fails here.
                                    var fieldsPanel = Require<TableLayoutPanel>(form, "receiptVoucherForm").Controls.OfType<FlowLayoutPanel>().Single();
                                    foreach (string method in new[] { "Cash", "Cheque", "Transfer" })
                                    {
                                        // SetPaymentMethod is private and reached by name. If it
                                        // is renamed, GetMethod returns null and Invoke throws
                                        // NullReferenceException instead of a clear test message.
                                        typeof(ReceiptVoucherForm).GetMethod("SetPaymentMethod", BindingFlags.Instance | BindingFlags.NonPublic)
                                            .Invoke(form, new object[] { method, fieldsPanel });
                                        AntdUI.Button[] methodButtons = fieldsPanel.Controls.OfType<AntdUI.Button>().ToArray();
                                        // Exactly one button may be Primary, its name must end
                                        // with the chosen method, and its AccessibleDescription
                                        // must be in the form's language. For example, after
                                        // "Cheque" only receiptVoucherMethod_Cheque may be
                                        // Primary.
                                        if (methodButtons.Count(button => button.Type == TTypeMini.Primary) != 1
                                            || methodButtons.Single(button => button.Type == TTypeMini.Primary).Name != "receiptVoucherMethod_" + method
                                            || methodButtons.Single(button => button.Type == TTypeMini.Primary).AccessibleDescription != (leftToRight ? "Selected payment method" : "طريقة الدفع المختارة"))
                                            throw new InvalidOperationException("Receipt selected payment method is not uniquely exposed to accessibility.");
                                    }
                                    // Cash is selected again so the caption checks and the next
                                    // size both start from the same method.
                                    typeof(ReceiptVoucherForm).GetMethod("SetPaymentMethod", BindingFlags.Instance | BindingFlags.NonPublic)
                                        .Invoke(form, new object[] { "Cash", fieldsPanel });
                                    Label caption = Require<Label>(form, "receiptVoucherLocalValueCaption");
                                    Input value = Require<Input>(form, "receiptVoucherLocalValue");
                                    // The caption text is English in left-to-right and Arabic
                                    // otherwise, and its alignment follows the direction.
                                    // RightToLeft must stay No in both directions, AccessibleName
                                    // must equal the visible text, and the value input must be
                                    // read-only.
                                    if (caption.Text != (leftToRight ? "Base amount (YER)" : "قيمة النظام (YER)")
                                        || caption.TextAlign != (leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight)
                                        || caption.RightToLeft != RightToLeft.No
                                        || caption.AccessibleName != caption.Text || !value.ReadOnly)
                                        throw new InvalidOperationException("Receipt base currency caption semantics/direction/read-only failed.");

                                    // Every label inside each field panel must fit its wrapped
                                    // text at the current width.
                                    foreach (Panel panel in Require<TableLayoutPanel>(form, "receiptVoucherForm").Controls.OfType<Panel>())
                                        foreach (Label label in panel.Controls.OfType<Label>())
                                        {
                                            string text = label.Text;
                                            Font font = label.Font;
                                            // Width is fixed to the label's client width and
                                            // height is unbounded, so WordBreak wraps freely.
                                            // NoPrefix keeps "&" from being read as a mnemonic. If
                                            // the text wraps to two lines, the required height is
                                            // about two line heights, so a label that is one line
                                            // tall fails.
                                            int required = TextRenderer.MeasureText(text, font, new Size(label.ClientSize.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                                            // The first control in the panel that is not a label
                                            // counts as the input for that caption. A panel that
                                            // holds only labels skips the overlap check.
                                            var input = panel.Controls.Cast<Control>().FirstOrDefault(control => !(control is Label));
                                            if (input != null)
                                            {
                                                // The input must be at least 44 pixels tall, must
                                                // start at or below the label's bottom edge, and
                                                // must end inside the panel's client area.
                                                if (input.Height < 44 || label.Bottom > input.Top || input.Bottom > panel.ClientSize.Height)
                                                    throw new InvalidOperationException("Receipt caption/input bounds overlap: " + label.Name);
                                            }
                                            // AutoEllipsis is rejected as well, because an
                                            // ellipsis would hide text that was cut off rather
                                            // than make it fit.
                                            if (label.Height < required || label.Height < label.Font.Height || label.AutoEllipsis)
                                                throw new InvalidOperationException("Receipt field caption cropped at " + size + ": " + label.Name);
                                        }
                                }

                                // Initial data is loaded with USD as the base currency, one cash
                                // account and an empty history, so the caption can be checked for
                                // the accepted code.
                                CompleteUiTask(form.LoadReceiptInitialAsync(_ => Task.FromResult(
                                    new ReceiptVoucherInitialDataSnapshot(new List<string> { "1100 - نقد" },
                                        new List<string>(), new List<string> { "USD" }, "USD",
                                        VoucherTableProjection.Create(Array.Empty<VoucherDocumentSnapshot>())))));
                                form.ApplyReceiptCurrencyPresentation(leftToRight);
                                if (!Require<Label>(form, "receiptVoucherLocalValueCaption").Text.Contains("USD")) throw new InvalidOperationException("Accepted base currency not presented.");
                                // Starting a session with the same user again acts as a relogin.
                                // After this, the caption must no longer show USD, which ties the
                                // accepted base currency to the session that loaded it.
                                SessionContext.Start("caption-session-fixture", "Manager", "fixture");
                                form.SelectedReceiptHistoryText();
                                form.ApplyReceiptCurrencyPresentation(leftToRight);
                                if (Require<Label>(form, "receiptVoucherLocalValueCaption").Text.Contains("USD")) throw new InvalidOperationException("Old base currency caption retained after relogin.");
                            }
                        }
            }
            finally { SessionContext.Clear(); Settings.Default.ThemeMode = priorTheme; }
            // Reached only after all 96 layout passes and all the currency checks succeed.
            Console.WriteLine("PASS receipt base currency caption, alignment and font-aware field heights: both themes/directions, four sizes; no SQL/native input or actual DPI acceptance.");
        }
        /// <summary>
        /// Checks how VoucherForm captures the system currency across six voucher types, both
        /// themes and both directions: a filled-in draft keeps its captured code, a blank draft
        /// takes the new one, and a request after relogin is refused.
        /// </summary>
        public static void VerifyShortVoucherCurrencyOnly()
        {
            string priorTheme = Settings.Default.ThemeMode;
            // Builds a lookup with a single account "1100" and a single currency row. The code
            // argument sets which system currency the form is offered.
            Func<string, JournalEditorLookupSnapshot> snapshot = code =>
                new JournalEditorLookupSnapshot(
                    new[] { new AccountLookupRow("1100", "حساب Pharmacy", "Asset", null, true) },
                    Array.Empty<CostCenterLookupRow>(),
                    new[] { new JournalCurrencyLookupRow(1, code, "", true) });
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool leftToRight in new[] { false, true })
                        foreach (string voucherType in new[] { "ReceiptExternal", "PaymentExternal", "ReceiptInternal", "PaymentInternal", "ReceiptMulti", "PaymentMulti" })
                        {
                            Settings.Default.ThemeMode = theme;
                            // The session is started before the form is constructed, so the form
                            // is tied to this session.
                            SessionContext.Start("short-currency-fixture", "Manager", "fixture");
                            using (var form = new VoucherForm(voucherType, true, leftToRight))
                            {
                                // Reading Handle creates the window handle without showing the
                                // form.
                                var nativeOwner = form.Handle; // proving fixture only; no rendering
                                CompleteUiTask(form.LoadVoucherOptionsAsync(null, _ => Task.FromResult(snapshot("YER"))));
                                Control amount = Require<Input>(form, "legacyVoucherAmount"); amount.Text = "1250.50";
                                // After a load offering YER, a request must carry YER as the
                                // expected system currency.
                                if (form.CreateVoucherRequest(DateTime.Today, 1250.50m, "1100").ExpectedSystemCurrencyCode != "YER")
                                    throw new InvalidOperationException("Short voucher dropped captured system currency.");
                                // A second load now offers USD while the amount field still holds
                                // text. The draft must keep YER, and the amount text must stay
                                // unchanged.
                                CompleteUiTask(form.LoadVoucherOptionsAsync(null, _ => Task.FromResult(snapshot("USD"))));
                                if (amount.Text != "1250.50" || form.CreateVoucherRequest(DateTime.Today, 1250.50m, "1100").ExpectedSystemCurrencyCode != "YER")
                                    throw new InvalidOperationException("Short refresh silently reinterpreted existing draft currency.");
                                // Once the amount is cleared, the draft counts as blank, so the
                                // next load that offers USD must be accepted.
                                amount.Text = string.Empty; CompleteUiTask(form.LoadVoucherOptionsAsync(null, _ => Task.FromResult(snapshot("USD"))));
                                if (form.CreateVoucherRequest(DateTime.Today, 10m, "1100").ExpectedSystemCurrencyCode != "USD")
                                    throw new InvalidOperationException("Short blank draft did not accept current system currency.");
                                // A same-user relogin after the form captured its session. The
                                // request must now throw UnauthorizedAccessException; any other
                                // exception escapes and fails the test.
                                SessionContext.Start("short-currency-fixture", "Manager", "fixture");
                                bool denied = false;
                                try { form.CreateVoucherRequest(DateTime.Today, 10m, "1100"); }
                                catch (UnauthorizedAccessException) { denied = true; }
                                if (!denied) throw new InvalidOperationException("Short request retained old-session currency.");
                            }
                        }
            }
            finally { SessionContext.Clear(); Settings.Default.ThemeMode = priorTheme; }
            Console.WriteLine("PASS short voucher currency capture/request, nonempty draft freeze, blank refresh and same-user relogin denial; six types, both themes/directions, no SQL/native input.");
        }

        /// <summary>
        /// Covers a relogin while a detailed write is still pending, run once where that write
        /// later succeeds and once where it later fails.
        /// </summary>
        public static void VerifyReceiptEditorContextOnly()
        {
            string priorTheme = Settings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool staleSuccess in new[] { true, false })
                        foreach (string voucherType in new[] { "ReceiptExternal", "PaymentExternal", "ReceiptInternal", "PaymentInternal", "ReceiptMulti", "PaymentMulti" })
                        {
                            Settings.Default.ThemeMode = theme;
                            SessionContext.Start("receipt-editor-fixture", "Manager", "fixture");
                            using (var form = new ReceiptVoucherForm(voucherType, true))
                            {
                                var nativeOwner = form.Handle; // proving fixture only; no rendering
                                var partyName = Require<TextBox>(form, "receiptVoucherPartyName");
                                var amount = Require<Input>(form, "receiptVoucherAmount");
                                var notes = Require<TextBox>(form, "receiptVoucherNotes");
                                var editor = Require<TableLayoutPanel>(form, "receiptVoucherForm");
                                var status = Require<Label>(form, "receiptVoucherStatus");
                                // This source holds the write open so the relogin can happen
                                // before the write completes.
                                var pending = new TaskCompletionSource<int>();
                                partyName.Text = "مسودة قديمة Pharmacy";
                                amount.Text = "1250.50";
                                notes.Text = "تفاصيل حساسة";
                                int calls = 0; int refreshes = 0;
                                // calls counts how many times the writer runs and refreshes counts
                                // the refresh callback. The summary text must not reach the status
                                // label after the relogin.
                                Task<int> operation = form.RunReceiptWriteAsync(() => { calls++; return pending.Task; },
                                    "ملخص الجلسة القديمة", () => refreshes++);
                                // Right after the relogin, with the write still pending, the three
                                // fields must be empty and the editor disabled.
                                SessionContext.Start("receipt-editor-fixture", "Manager", "fixture");
                                if (partyName.Text.Length != 0 || amount.Text.Length != 0 || notes.Text.Length != 0
                                    || editor.Enabled || pending.Task.IsCompleted)
                                    throw new InvalidOperationException("Inactive receipt draft was not cleared immediately before write completion.");
                                // The stale write now completes either with id 73 or with an
                                // exception.
                                if (staleSuccess) pending.SetResult(73);
                                else pending.SetException(new InvalidOperationException("Controlled failure after relogin"));
                                CompleteUiTask(operation);
                                // The operation must yield 73 on success and 0 on failure, so the
                                // failure is swallowed rather than rethrown. The writer must have
                                // run once, no refresh may happen, the fields must stay empty, and
                                // the status must not show the old summary.
                                if (operation.Result != (staleSuccess ? 73 : 0) || calls != 1 || refreshes != 0
                                    || editor.Enabled || partyName.Text.Length != 0 || amount.Text.Length != 0
                                    || notes.Text.Length != 0 || status.Text.Contains("ملخص الجلسة القديمة"))
                                    throw new InvalidOperationException("Detailed voucher write reply restored stale editor/presentation after same-user relogin.");
                                // A write that succeeded after the relogin must still record id 73
                                // in the private lastSavedVoucherId field.
                                if (staleSuccess && (int)typeof(ReceiptVoucherForm).GetField("lastSavedVoucherId", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) != 73)
                                    throw new InvalidOperationException("Known accepted voucher identity was lost after relogin.");

                                // A second write from the stale editor must return 0 without
                                // calling its writer, so calls stays at 1.
                                Task<int> staleSecond = form.RunReceiptWriteAsync(() => { calls++; return Task.FromResult(74); }, "stale", null);
                                CompleteUiTask(staleSecond);
                                if (staleSecond.Result != 0 || calls != 1) throw new InvalidOperationException("Stale detailed editor invoked writer.");
                                bool printDenied = false;
                                // Resolving the print id of the accepted voucher must throw
                                // UnauthorizedAccessException while the editor is stale.
                                try { form.ResolveVoucherPrintId(73); }
                                catch (UnauthorizedAccessException) { printDenied = true; }
                                if (!printDenied) throw new InvalidOperationException("Stale detailed editor exposed accepted print identity.");

                                // Loading initial data for the new session is the recovery step.
                                // The editor, toolbar and history must be enabled again, and the
                                // old draft must not come back.
                                CompleteUiTask(form.LoadReceiptInitialAsync(_ => Task.FromResult(
                                    new ReceiptVoucherInitialDataSnapshot(new List<string> { "1100 - نقد", "2100 - مورد" },
                                        new List<string>(), new List<string> { "YER" }, "YER",
                                        VoucherTableProjection.Create(Array.Empty<VoucherDocumentSnapshot>())))));
                                if (!editor.Enabled || !Require<Panel>(form, "receiptVoucherToolbar").Enabled
                                    || !Require<DataGridView>(form, "receiptVoucherHistory").Enabled
                                    || partyName.Text.Length != 0 || notes.Text.Length != 0 || amount.Text.Length != 0)
                                    throw new InvalidOperationException("Detailed editor recovery restored old draft or remained disabled.");
                            }
                        }
            }
            finally { SessionContext.Clear(); Settings.Default.ThemeMode = priorTheme; }
            // Called after the finally block, so the theme has already been restored and the
            // session cleared by then.
            VerifyReceiptNotificationLifecycle();
            Console.WriteLine("PASS detailed voucher same-user relogin during accepted/failed write, stale draft/actions/print denied, known commit retained and empty recovery; both themes, no SQL posting/native input.");
        }

        /// <summary>
        /// Checks that each ReceiptVoucherForm adds one SessionChanged subscriber, removes it on
        /// dispose, and clears its draft when the session changes.
        /// </summary>
        private static void VerifyReceiptNotificationLifecycle()
        {
            FieldInfo eventField = typeof(SessionContext).GetField("SessionChanged",
                BindingFlags.Static | BindingFlags.NonPublic);
            // Counts subscribers by reading the private static delegate field. A null delegate
            // counts as 0.
            Func<int> subscribers = () => ((Delegate)eventField.GetValue(null))?.GetInvocationList().Length ?? 0;
            // When preHandle is false, the session changes before the handle exists, so the form
            // must catch up once the handle is created. When it is true, the handle already exists
            // when the change arrives.
            foreach (bool preHandle in new[] { false, true })
            {
                SessionContext.Start("notification-fixture", "Manager", "fixture");
                int before = subscribers();
                using (var form = new ReceiptVoucherForm("ReceiptExternal", true))
                {
                    if (subscribers() != before + 1) throw new InvalidOperationException("Receipt session subscription missing.");
                    var partyName = Require<TextBox>(form, "receiptVoucherPartyName");
                    partyName.Text = "حساسة قبل تبدل الجلسة";
                    if (preHandle) _ = form.Handle;
                    // The session is restarted on a thread-pool thread, so the notification is
                    // raised off the UI thread.
                    CompleteUiTask(Task.Run(() => SessionContext.Start("notification-fixture", "Manager", "fixture")));
                    if (!preHandle) _ = form.Handle;
                    // Lets any callback posted to the UI thread run before the draft is checked.
                    Application.DoEvents();
                    if (partyName.Text.Length != 0 || Require<TableLayoutPanel>(form, "receiptVoucherForm").Enabled)
                        throw new InvalidOperationException("Receipt background/pre-handle session transition retained old draft.");
                }
                // After dispose, the count must be back to its value before construction, so the
                // subscription was released.
                if (subscribers() != before) throw new InvalidOperationException("Disposed receipt retained a static session subscription.");
            }
            SessionContext.Clear();
            Console.WriteLine("PASS receipt session notification: background dispatch, pre-handle catch-up and subscription disposal; no SQL/native keys.");
        }

        /// <summary>
        /// First runs the refresh-ordering checks, then the session and cancellation checks for
        /// history reads.
        /// </summary>
        public static void VerifyReceiptHistorySessionOnly()
        {
            VerifyReceiptVoucherHistoryRefresh();
            SessionContext.Start("history-fixture", "Manager", "fixture");
            using (var form = new ReceiptVoucherForm("ReceiptExternal", true))
            {
                form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000); form.Show(); Application.DoEvents();
                // Creates a new one-document table on each call, so every binding receives its own
                // instance.
                Func<DataTable> rows = () => VoucherTableProjection.Create(new[] { new VoucherDocumentSnapshot(42, DateTime.Today, "ReceiptExternal", "طرف عربي Pharmacy", "1100", 1250.37m, "", 99, "fixture") });
                var pending = new TaskCompletionSource<DataTable>();
                CancellationToken first = default;
                // The older refresh stores its token and stays pending. Starting the newer refresh
                // must cancel that token.
                Task older = form.RefreshVoucherHistoryAsync(null, 0, token => { first = token; return pending.Task; });
                CompleteUiTask(form.RefreshVoucherHistoryAsync(null, 0, _ => Task.FromResult(rows())));
                if (!first.IsCancellationRequested) throw new InvalidOperationException("Detailed voucher history predecessor not cancelled.");
                // The cancelled predecessor completes late, and the selection from the newer rows
                // must still be readable afterwards.
                pending.SetResult(rows()); CompleteUiTask(older);
                if (form.SelectedReceiptHistoryText() == null) throw new InvalidOperationException("Current detailed voucher selection unavailable.");
                var waiting = new TaskCompletionSource<DataTable>();
                // This refresh reads through the parameterless source and stays pending until
                // waiting is completed.
                Task accepted = form.RefreshVoucherHistoryAsync(() => waiting.Task, 0, null);
                // A same-user relogin happens before the read returns. Its rows must not be bound,
                // and no selection may be exposed afterwards.
                SessionContext.Start("history-fixture", "Manager", "fixture"); waiting.SetResult(rows()); CompleteUiTask(accepted);
                if (Require<DataGridView>(form, "receiptVoucherHistory").DataSource != null || form.SelectedReceiptHistoryText() != null) throw new InvalidOperationException("Old login history/selection delivered.");
                // Loads initial data for the new session so the form is active again before the
                // close check.
                CompleteUiTask(form.LoadReceiptInitialAsync(_ => Task.FromResult(new ReceiptVoucherInitialDataSnapshot(new List<string> { "1100 - نقد" }, new List<string>(), new List<string> { "YER" }, "YER", rows()))));
                var closing = new TaskCompletionSource<DataTable>(); CancellationToken closed = default;
                // Closing the form while a refresh is pending must cancel that refresh's token,
                // and the late result must then be handled without failing.
                Task close = form.RefreshVoucherHistoryAsync(null, 0, token => { closed = token; return closing.Task; }); form.Close(); closing.SetResult(rows()); CompleteUiTask(close);
                if (!closed.IsCancellationRequested) throw new InvalidOperationException("Detailed voucher history close not cancelled.");
            }
            SessionContext.Clear();
            Console.WriteLine("PASS detailed voucher history cancellation, stale/session rejection, guarded selection/copy and close; no SQL/native clipboard.");
        }

        /// <summary>
        /// Checks that only the newest history refresh can change the grid or status, in both
        /// themes, and that a refresh ending after Close changes nothing.
        /// </summary>
        private static void VerifyReceiptVoucherHistoryRefresh()
        {
            string priorTheme = Settings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Settings.Default.ThemeMode = theme;
                    using (var form = new ReceiptVoucherForm("ReceiptExternal", true))
                    {
                        Prepare(form, new Size(960, 640));
                        var grid = Require<DataGridView>(form, "receiptVoucherHistory");
                        var status = Require<Label>(form, "receiptVoucherStatus");
                        var firstRequest = new TaskCompletionSource<DataTable>();
                        var latestRequest = new TaskCompletionSource<DataTable>();
                        // Two refreshes overlap: the first for id 42, the second for id 43. The
                        // second is the latest.
                        Task first = form.RefreshVoucherHistoryAsync(() => firstRequest.Task, 42, null);
                        Task latest = form.RefreshVoucherHistoryAsync(() => latestRequest.Task, 43, null);
                        // Sets the private saved-voucher fields directly to mimic an accepted save
                        // of voucher 43.
                        typeof(ReceiptVoucherForm).GetField("lastSavedVoucherId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, 43);
                        typeof(ReceiptVoucherForm).GetField("lastSavedVoucherSummary", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, "accepted 43");
                        DataTable current = VoucherTableProjection.Create(new[] { new VoucherDocumentSnapshot(7, DateTime.Today, "ReceiptExternal", "طرف محفوظ Pharmacy", "1100", 25.37m, "", 99, "admin") });

                        latestRequest.SetResult(current); CompleteUiTask(latest);
                        // The grid must be bound to this exact table instance, the projection must
                        // have nine columns, and the saved id must still be 43.
                        if (grid.DataSource != current || current.Columns.Count != 9
                            || (int)typeof(ReceiptVoucherForm).GetField("lastSavedVoucherId", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) != 43)
                            throw new InvalidOperationException("History rebind lost the accepted document or its projection.");
                        string retainedStatus = status.Text;
                        // The older request fails only after the latest one has been bound.
                        // Neither the grid nor the status text may change.
                        firstRequest.SetException(new InvalidOperationException("Older history request failed"));
                        CompleteUiTask(first);
                        if (grid.DataSource != current || status.Text != retainedStatus)
                            throw new InvalidOperationException("Stale history error overwrote the latest state.");

                        // When the current read fails, the bound data must stay, and the status
                        // must still report that voucher 43 was saved and warn against saving it
                        // again.
                        CompleteUiTask(form.RefreshVoucherHistoryAsync(() => Task.FromException<DataTable>(new InvalidOperationException("Current history read failed")), 43, null));
                        if (grid.DataSource != current || !status.Text.Contains("تم حفظ السند رقم 43") || !status.Text.Contains("لا تعِد الحفظ"))
                            throw new InvalidOperationException("History read failure cleared data or misreported accepted posting.");

                        var pending = new TaskCompletionSource<DataTable>();
                        Task disposable = form.RefreshVoucherHistoryAsync(() => pending.Task, 43, null);
                        // The status is captured after Close, so any change made by the late
                        // refresh would show up as a difference.
                        form.Close(); string closedStatus = status.Text;
                        pending.SetResult(VoucherTableProjection.Create(Array.Empty<VoucherDocumentSnapshot>()));
                        CompleteUiTask(disposable);
                        if (status.Text != closedStatus) throw new InvalidOperationException("History refresh changed a closed form.");
                    }
                }
            }
            finally
            {
                Settings.Default.ThemeMode = priorTheme;
                using (var restore = new Form()) UiTheme.Apply(restore);
            }
        }

    }
}
