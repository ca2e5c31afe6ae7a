/*
 * Self-tests that open the receipt and legacy voucher forms off-screen under a fixture session and
 * drive their async loaders with controlled tasks (pending TaskCompletionSource, Task.FromResult,
 * Task.FromException). Each check throws InvalidOperationException on the first broken
 * expectation. The order of steps carries the test: a load or write is started, then a competing
 * load, a SessionContext.Start re-login or a form close is injected before the pending task
 * finishes, so the checks see whether the form discards stale results. The voucher test also loops
 * over themes, directions and four kinds, checks layout at several sizes and saves PNG snapshots;
 * it restores the theme setting and clears the session in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static System.Windows.Forms.AnchorStyles;
using static System.Windows.Forms.ComboBoxStyle;
using static System.Windows.Forms.DataGridViewAutoSizeColumnsMode;
using static System.Windows.Forms.DockStyle;
using static System.Windows.Forms.FlatStyle;
using static System.Windows.Forms.FormBorderStyle;
using static System.Windows.Forms.FormStartPosition;
using static System.Windows.Forms.PictureBoxSizeMode;
using static System.Windows.Forms.SelectionMode;
using static System.Windows.Forms.TabAlignment;
using static System.Windows.Forms.TabDrawMode;
using AntdUI;
using PharmacyManagement.Application;
using telvitia.Properties;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// For each of four receipt kinds, checks that initial options load only asynchronously,
        /// that a newer load cancels and overrides an older one, that the system currency must be
        /// offered, that failures keep the editor closed, and that re-login and close both
        /// invalidate pending loads.
        /// </summary>
        public static void VerifyReceiptInitialAsyncOnly()
        {
            // Builds a new snapshot on each call, so every load gets its own instance; the system
            // currency "YER" appears in the currency list, which is what makes this snapshot
            // acceptable.
            Func<ReceiptVoucherInitialDataSnapshot> valid = delegate
            {
                return new ReceiptVoucherInitialDataSnapshot(
                    new List<string> { "1100 - نقد", "1200 - العملاء" },
                    new List<string> { "9 - مركز عربي Pharmacy" },
                    new List<string> { "USD", "YER" },
                    "YER",
                    new DataTable());
            };
            foreach (string kind in new[] { "ReceiptExternal", "PaymentInternal", "ReceiptMulti", "PaymentMulti" })
            {
                // Starts the session before the form is built so the form is tied to it; calling
                // Start again later with the same arguments is what the test treats as a
                // reauthentication.
                SessionContext.Start("receipt-initial-fixture", "Manager", "fixture");
                using (var form = new ReceiptVoucherForm(kind, true))
                {
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    // The far negative location keeps the shown window out of sight; Show plus
                    // DoEvents lets controls get handles and lay out before they are looked up by
                    // name.
                    form.Location = new Point(-20000, -20000);
                    form.Show();
                    Application.DoEvents();
                    ComboBox currency = Require<ComboBox>(form, "receiptVoucherCurrency");
                    ComboBox party = Require<ComboBox>(form, "receiptVoucherPartyAccount");
                    Input amount = Require<Input>(form, "receiptVoucherAmount");
                    var first = new TaskCompletionSource<ReceiptVoucherInitialDataSnapshot>();
                    // The token is captured by the loader delegate so the test can later see
                    // whether a newer load cancelled this one.
                    CancellationToken firstToken = new CancellationToken();
                    var firstLoad = form.LoadReceiptInitialAsync(delegate(CancellationToken token) { firstToken = token; return first.Task; });
                    // The first load is still pending here, so both combos must be disabled and
                    // its task must not have completed.
                    if (currency.Enabled || party.Enabled || firstLoad.IsCompleted) { throw new InvalidOperationException("Receipt editor is available before options load."); }
                    // This successor completes synchronously and must cancel the first load's
                    // token, succeed, enable the currency combo and select "YER".
                    var successor = form.LoadReceiptInitialAsync(delegate(CancellationToken token) { return Task.FromResult(valid()); });
                    CompleteUiTask(successor);
                    if (!firstToken.IsCancellationRequested || !successor.Result || !currency.Enabled || currency.Text != "YER") { throw new InvalidOperationException("Receipt load did not cancel predecessor/select actual system currency."); }
                    var lateSuccess = valid();
                    // The first load finishes only after it was superseded; its task must yield
                    // false and must leave the successor's "YER" selection in place.
                    first.SetResult(lateSuccess);
                    CompleteUiTask(firstLoad);
                    if (firstLoad.Result || currency.Text != "YER") { throw new InvalidOperationException("Receipt stale lookup replaced current options."); }
                    // Invalid because the currency list lacks the system currency "YER" and the
                    // second list is empty; the load must fail and leave the currency combo empty.
                    var invalid = new ReceiptVoucherInitialDataSnapshot(new List<string> { "1100 - نقد" }, new List<string>(), new List<string> { "USD" }, "YER", new DataTable());
                    var failed = form.LoadReceiptInitialAsync(delegate(CancellationToken token) { return Task.FromResult(invalid); });
                    CompleteUiTask(failed);
                    if (failed.Result || currency.Enabled || party.Enabled || currency.Items.Count != 0) { throw new InvalidOperationException("Receipt fabricated a currency or enabled failed editor."); }
                    // A faulted loader must make the load's task yield false rather than fault,
                    // since reading Result on a faulted task would throw instead.
                    var faulted = form.LoadReceiptInitialAsync(delegate { return Task.FromException<ReceiptVoucherInitialDataSnapshot>(new InvalidOperationException("fixture")); });
                    CompleteUiTask(faulted);
                    if (faulted.Result || currency.Enabled || party.Enabled) { throw new InvalidOperationException("Receipt failed load reopened editor."); }
                    // Puts the form back into a loaded state so the draft amount below has an open
                    // editor to sit in.
                    CompleteUiTask(form.LoadReceiptInitialAsync(delegate(CancellationToken token) { return Task.FromResult(valid()); }));
                    amount.Text = "35";
                    var pending = new TaskCompletionSource<ReceiptVoucherInitialDataSnapshot>();
                    var reverification = form.LoadReceiptInitialAsync(delegate(CancellationToken token) { return pending.Task; });
                    // A same-user re-login while this load is pending; its result arrives
                    // afterwards and must be rejected, leaving the editor disabled and the party
                    // list cleared.
                    SessionContext.Start("receipt-initial-fixture", "Manager", "fixture");
                    pending.SetResult(valid());
                    CompleteUiTask(reverification);
                    if (reverification.Result || currency.Enabled || party.Items.Count != 0) { throw new InvalidOperationException("Receipt options survived same-user reauthentication."); }
                    // A fresh load in the new session succeeds, but the "35" typed in the old
                    // session must be gone.
                    var recovered = form.LoadReceiptInitialAsync(delegate(CancellationToken token) { return Task.FromResult(valid()); });
                    CompleteUiTask(recovered);
                    if (!recovered.Result || amount.Text.Length != 0) { throw new InvalidOperationException("Receipt recovered old-session draft."); }
                    CancellationToken closeToken = new CancellationToken();
                    var closing = new TaskCompletionSource<ReceiptVoucherInitialDataSnapshot>();
                    // The close token is captured so the test can confirm that Close cancels the
                    // load still in flight.
                    var closed = form.LoadReceiptInitialAsync(delegate(CancellationToken token) { closeToken = token; return closing.Task; });
                    form.Close();
                    if (!closeToken.IsCancellationRequested) { throw new InvalidOperationException("Receipt close did not cancel initial options."); }
                    // Completing the loader after close must not count as success.
                    closing.SetResult(valid());
                    CompleteUiTask(closed);
                    if (closed.Result) { throw new InvalidOperationException("Receipt delivered options after close."); }
                }
            }
            Console.WriteLine("Receipt initial options: cancellation, supersession, strict currency, failure, recovery, same-user session and close passed (4 types).");
        }

        /// <summary>
        /// Runs the committed-presentation check first, then the session check below.
        /// </summary>
        public static void VerifyLegacyVoucherAcceptanceOnly()
        {
            VerifyLegacyVoucherCommittedPresentation();
            VerifyLegacyVoucherSessionOnly();
        }

        public static void VerifyLegacyVoucherSessionOnly()
        {
            // The loops overwrite the persisted ThemeMode setting, so the old value is kept here
            // and restored in finally.
            string previousTheme = Setings.Default.ThemeMode;
            try
            {
                // Two themes, two directions and four kinds give sixteen forms, each built and
                // disposed separately.
                foreach (string themeMode in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        foreach (string kind in new[] { "ReceiptExternal", "PaymentExternal", "ReceiptMulti", "PaymentMulti" })
                        {
                            // Set before the form is constructed so each instance is created under
                            // the theme of this iteration.
                            Setings.Default.ThemeMode = themeMode;
                            SessionContext.Start("voucher-session-fixture", "Manager", "fixture-voucher");
                            // The third argument selects English; later checks expect
                            // RightToLeft.No when it is true and RightToLeft.Yes when it is false.
                            using (var form = new VoucherForm(kind, true, english))
                            {
                                form.ShowInTaskbar = false;
                                form.StartPosition = FormStartPosition.Manual;
                                form.Location = new Point(-20000, -20000);
                                form.Show();
                                Application.DoEvents();
                                DataGridView grid = Require<DataGridView>(form, "accountingDataGrid");
                                System.Windows.Forms.Panel editor = Require<System.Windows.Forms.Panel>(form, "accountingDataEditor");
                                var pendingHistory = new TaskCompletionSource<DataTable>();
                                // Seeds the draft fields with values that must not survive the
                                // re-login that follows.
                                Require<TextBox>(form, "legacyVoucherParty").Text = "طرف الجلسة السابقة";
                                Require<TextBox>(form, "legacyVoucherNotes").Text = "بيان حساس";
                                Require<Input>(form, "legacyVoucherAmount").Text = "25";
                                // History stays pending on this task, so the re-login on the next
                                // line must clear the fields and the grid at once, without waiting
                                // for it.
                                Task historyCompletion = form.RefreshVoucherHistoryAsync(() => pendingHistory.Task, null);
                                SessionContext.Start("voucher-session-fixture", "Manager", "fixture-voucher");
                                if (Require<TextBox>(form, "legacyVoucherParty").Text.Length != 0
                                    || Require<TextBox>(form, "legacyVoucherNotes").Text.Length != 0
                                    || Require<Input>(form, "legacyVoucherAmount").Text.Length != 0
                                    || grid.DataSource != null)
                                {
                                    throw new InvalidOperationException("Inactive short voucher retained old draft before pending history completion.");
                                }
                                // A one-row table from the old session, delivered after re-login,
                                // which must not be bound to the grid or re-enable the editor.
                                var staleHistory = new DataTable();
                                staleHistory.Columns.Add("old", typeof(string));
                                staleHistory.Rows.Add("سند جلسة سابقة");
                                pendingHistory.SetResult(staleHistory);
                                CompleteUiTask(historyCompletion);
                                if (grid.DataSource != null || editor.Enabled)
                                {
                                    throw new InvalidOperationException("Legacy voucher delivered old history after same-user reauthentication.");
                                }
                                ComboBox account = Require<ComboBox>(form, "legacyVoucherAccount");
                                Input amount = Require<Input>(form, "legacyVoucherAmount");
                                // Loading options in the new session must enable the editor while
                                // the amount and grid stay empty.
                                var next = form.LoadVoucherOptionsAsync(delegate(CancellationToken token) { return Task.FromResult((IList<string>)new List<string> { "1100 - نقد Pharmacy" }); }, null);
                                CompleteUiTask(next);
                                if (!editor.Enabled || amount.Text.Length != 0 || grid.DataSource != null)
                                {
                                    throw new InvalidOperationException("Legacy voucher recovered an old draft/history.");
                                }
                                // Draft amount 15 and the first account "1100 ..." are chosen,
                                // then options are reloaded without that account.
                                amount.Text = "15";
                                account.SelectedIndex = 0;
                                var missingAccount = form.LoadVoucherOptionsAsync(delegate(CancellationToken token) { return Task.FromResult((IList<string>)new List<string> { "1200 - بنك" }); }, null);
                                CompleteUiTask(missingAccount);
                                // The missing account must leave no selection (index -1, empty
                                // text) instead of falling to another entry, while the amount "15"
                                // is kept.
                                if (account.SelectedIndex != -1 || account.Text.Length != 0 || amount.Text != "15")
                                {
                                    throw new InvalidOperationException("Missing voucher account silently redirected the retained draft.");
                                }
                                // One history row, id 7 and amount 1250.37, is projected into a
                                // table; after the refresh a current selection must be available
                                // as text.
                                var source = VoucherTableProjection.Create(new[] { new VoucherDocumentSnapshot(7, DateTime.Today, "ReceiptExternal", "عميل Pharmacy 500 mg", "1100", 1250.37m, "بيان", 99, "fixture") });
                                CompleteUiTask(form.RefreshVoucherHistoryAsync(delegate { return Task.FromResult(source); }, null));
                                if (form.SelectedVoucherHistoryText() == null) { throw new InvalidOperationException("Current voucher history copy is unavailable."); }
                                // Four outer sizes from 860x560 to 1920x1080; at each, direction,
                                // footer shadow, grid-above-footer and buttons-inside-footer are
                                // checked in screen coordinates.
                                foreach (Size size in new[] { new Size(860, 560), new Size(960, 640), new Size(1366, 768), new Size(1920, 1080) })
                                {
                                    OwnedTestWindowViewport.ResizeOuter(form, size);
                                    form.PerformLayout();
                                    Application.DoEvents();
                                    AntdUI.Panel footer = Require<AntdUI.Panel>(form, "legacyVoucherFooter");
                                    AntdUI.Button save = Require<AntdUI.Button>(form, "legacyVoucherSave");
                                    AntdUI.Button refresh = Require<AntdUI.Button>(form, "legacyVoucherRefresh");
                                    if (form.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes) || grid.RightToLeft != form.RightToLeft
                                        || footer.Shadow != 0 || grid.Bottom > footer.Top
                                        || !footer.RectangleToScreen(footer.ClientRectangle).Contains(save.RectangleToScreen(save.ClientRectangle))
                                        || !footer.RectangleToScreen(footer.ClientRectangle).Contains(refresh.RectangleToScreen(refresh.ClientRectangle)))
                                    {
                                        // Writes the measured bounds before throwing, so a layout
                                        // failure can be diagnosed from the console output.
                                        Console.WriteLine("DIAG voucher layout size=" + size + " LTR=" + english + " form=" + form.RightToLeft + " grid=" + grid.RightToLeft + " gridBounds=" + grid.Bounds + " footer=" + footer.Bounds + " save=" + save.RectangleToScreen(save.ClientRectangle) + " refresh=" + refresh.RectangleToScreen(refresh.ClientRectangle) + " footerScreen=" + footer.RectangleToScreen(footer.ClientRectangle));
                                        throw new InvalidOperationException("Voucher responsive footer/direction mismatch: " + size + "; LTR=" + english);
                                    }
                                    // Walks the labels held by the editor's direct child controls;
                                    // each must keep RightToLeft.No and an explicit alignment
                                    // (MiddleLeft in English, MiddleRight in Arabic), so the text
                                    // is not mirrored a second time.
                                    foreach (System.Windows.Forms.Label caption in editor.Controls.Cast<Control>().SelectMany(delegate(Control c) { return c.Controls.OfType<System.Windows.Forms.Label>(); }))
                                    {
                                        if (caption.RightToLeft != RightToLeft.No || caption.TextAlign != (english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight)) { throw new InvalidOperationException("Voucher caption is mirrored twice."); }
                                    }
                                    AntdUI.Panel notes = Require<AntdUI.Panel>(form, "legacyVoucherNotesFrame");
                                    // After scrolling to the notes frame, its bottom must lie
                                    // within the editor's visible bottom, even at 860x560.
                                    editor.ScrollControlIntoView(notes);
                                    Application.DoEvents();
                                    if (notes.RectangleToScreen(notes.ClientRectangle).Bottom > editor.RectangleToScreen(editor.ClientRectangle).Bottom) { throw new InvalidOperationException("Voucher notes cannot be reached in short viewport."); }
                                    // Resets scrolling so the next size starts from the top.
                                    editor.AutoScrollPosition = Point.Empty;
                                }
                                // A fixed size, so the saved snapshots can be compared across
                                // kinds, themes and directions.
                                OwnedTestWindowViewport.ResizeOuter(form, new Size(1120, 700)); form.PerformLayout(); Application.DoEvents();
                                // Resolves to an artifacts/legacy-voucher-ui folder three levels
                                // above the base directory; files are named like
                                // ReceiptExternal-Dark-en.png.
                                string folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "artifacts", "legacy-voucher-ui"));
                                System.IO.Directory.CreateDirectory(folder);
                                using (var image = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(image, new Rectangle(Point.Empty, form.Size)); image.Save(System.IO.Path.Combine(folder, kind + "-" + themeMode + "-" + (english ? "en" : "ar") + ".png"), System.Drawing.Imaging.ImageFormat.Png); }
                                // A second same-user re-login; the draft, the grid, the history
                                // selection and the editor state from before it must all be
                                // dropped.
                                SessionContext.Start("voucher-session-fixture", "Manager", "fixture-voucher");
                                if (Require<TextBox>(form, "legacyVoucherParty").Text.Length != 0
                                    || Require<TextBox>(form, "legacyVoucherNotes").Text.Length != 0
                                    || Require<Input>(form, "legacyVoucherAmount").Text.Length != 0
                                    || grid.DataSource != null)
                                {
                                    throw new InvalidOperationException("Inactive short voucher retained old draft before pending history completion.");
                                }
                                if (form.SelectedVoucherHistoryText() != null || amount.Text.Length != 0 || editor.Enabled || grid.DataSource != null)
                                {
                                    throw new InvalidOperationException("Retained voucher selection/editor survived relogin.");
                                }
                                // Reopens the editor with options so a write can be started.
                                CompleteUiTask(form.LoadVoucherOptionsAsync(delegate(CancellationToken token) { return Task.FromResult((IList<string>)new List<string> { "1100 - نقد" }); }, null));
                                var posting = new TaskCompletionSource<int>();
                                int refreshes = 0;
                                // The post is held pending on this task; the refresh delegate
                                // counts its calls so the test can prove no refresh runs for the
                                // old session.
                                var committedWrite = form.RunVoucherWriteAsync(delegate { return posting.Task; }, delegate { refreshes++; return Task.FromResult(new DataTable()); }, null);
                                // Re-login while the write is still pending; the draft fields must
                                // clear at once.
                                SessionContext.Start("voucher-session-fixture", "Manager", "fixture-voucher");
                                if (Require<TextBox>(form, "legacyVoucherParty").Text.Length != 0
                                    || Require<TextBox>(form, "legacyVoucherNotes").Text.Length != 0
                                    || Require<Input>(form, "legacyVoucherAmount").Text.Length != 0
                                    || grid.DataSource != null)
                                {
                                    throw new InvalidOperationException("Inactive short voucher retained old draft before pending history completion.");
                                }
                                // The old-session post commits with id 92: the write must report
                                // true and remember 92, but must not refresh history or re-enable
                                // the editor.
                                posting.SetResult(92);
                                CompleteUiTask(committedWrite);
                                if (!committedWrite.Result || form.KnownCommittedVoucherId != 92 || refreshes != 0 || editor.Enabled)
                                {
                                    throw new InvalidOperationException("Old voucher commit was lost or presented in a new session.");
                                }
                                // Reloads options so the editor is usable for a second write.
                                CompleteUiTask(form.LoadVoucherOptionsAsync(delegate(CancellationToken token) { return Task.FromResult((IList<string>)new List<string> { "1100 - نقد" }); }, null));
                                var closingHistory = new TaskCompletionSource<DataTable>();
                                CancellationToken closingToken = new CancellationToken();
                                // The post commits at once as 93; the history loader registers on
                                // its token to cancel closingHistory, so the write stays pending
                                // until that token fires.
                                var closing = form.RunVoucherWriteAsync(delegate { return Task.FromResult(93); }, null, delegate(CancellationToken token) { closingToken = token; token.Register(() => closingHistory.TrySetCanceled()); return closingHistory.Task; });
                                if (closing.IsCompleted) { throw new InvalidOperationException("Controlled post-commit voucher history was not pending."); }
                                // Closing while post-commit history is pending must dispose the
                                // form and cancel the history token, while the write still reports
                                // true and keeps id 93.
                                form.Close();
                                CompleteUiTask(closing);
                                if (!form.IsDisposed || !closingToken.IsCancellationRequested || !closing.Result || form.KnownCommittedVoucherId != 93) { throw new InvalidOperationException("Voucher close after commit did not cancel history and preserve acceptance."); }
                            }
                        }
                    }
                }
                Console.WriteLine("PASS legacy voucher session, retained editor/history/write, close cancellation and layout: both themes/directions, four kinds/sizes; mock data only, no native input.");
            }
            finally
            {
                // Runs even when a check throws, so later tests do not inherit this fixture's
                // session or theme.
                SessionContext.Clear();
                Setings.Default.ThemeMode = previousTheme;
            }
        }
    }
}
