/*
 * Self-test routines for the receipt voucher form, each throwing InvalidOperationException with a
 * descriptive message at the first failed check. The balance test builds the form around a fake
 * balance reader whose reads wait in a Pending list, so it can complete them out of order, fail
 * them or abandon them, and then inspect the balance label. The mixed-field test covers six
 * voucher modes, the saved-document test drives print requests through a mock document reader, and
 * the render routine saves PNG previews and checks scrolling at the compact width. The four
 * routines that loop over the Light and Dark themes save the persisted ThemeMode setting first and
 * restore it in a finally block, so a failing check cannot leak a theme into later tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
    /// <summary>
    /// Walks one balance label through loading, failure, a real zero, out-of-order completions, an
    /// emptied selection and a close with a read still pending, in both themes.
    /// </summary>
    private static void VerifyReceiptVoucherBalanceState()
    {
        // The theme mode is a persisted setting that every iteration overwrites, so it is captured
        // before the loop and restored in the finally block even when a check throws.
        string previousMode = Properties.Setings.Default.ThemeMode;
        try
        {
            // The voucher balance is a database read. Replacing the old settled
            // value before that read completes would leave a zero that looks
            // real, and a completed stale task could overwrite the account the
            // cashier selected afterwards.
            foreach (string mode in new[] { "Light", "Dark" })
            {
                // The form is built around this fake reader, which lets the test decide when each
                // balance read finishes and whether it succeeds or fails.
                ControlledBalanceRead service;
                using ReceiptVoucherForm form = CreateBalancePreview(mode, out service);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // Placing the window far outside the usual desktop area lets it be shown with real
                // handles and layout without appearing on screen.
                form.Location = new Point(-20000, -20000);
                form.Show();
                // One message pump lets Show finish creating handles and laying out before the
                // named controls are looked up.
                Application.DoEvents();
                System.Windows.Forms.Label balance = Require<System.Windows.Forms.Label>(form, "receiptVoucherBalance");
                ComboBox party = Require<ComboBox>(form, "receiptVoucherPartyAccount");
                DatePicker date = Require<DatePicker>(form, "receiptVoucherDate");
                Input amount = Require<Input>(form, "receiptVoucherAmount");
                DataGridView history = Require<DataGridView>(form, "receiptVoucherHistory");
                // Captured so the final checks can confirm that no balance read rebound the
                // history grid (reference identity, not equality) or rewrote the amount.
                object historySource = history.DataSource;
                string amountText = amount.Text;

                // From here each refresh is expected to leave its read waiting in Pending, and the
                // test resolves those entries by hand, always taking the newest one with Last().
                service.Controlled = true;
                Task first = form.RefreshBalanceAsync();
                // Checked before anything completes: while a read is outstanding the label must
                // show the placeholder in the muted color, not the previous settled value.
                if (balance.Text != "..." || balance.ForeColor != UiTheme.MutedText)
                {
                    throw new InvalidOperationException("Old balance remains visible while loading.");
                }
                // Failing the newest read stands in for a lost connection, and the label must then
                // show the failure caption in the danger color with an explanatory accessible
                // description, never a formatted zero.
                service.Pending.Last().SetException(new InvalidOperationException("Simulated connection failure"));
                CompleteUiTask(first);
                if (balance.Text != "غير متاح" || balance.ForeColor != UiTheme.Danger ||
                    !balance.AccessibleDescription.Contains("تعذر تحميل الرصيد"))
                {
                    throw new InvalidOperationException("A failed balance read is presented as a real zero.");
                }
                // At both the compact and the wide viewport, the failure caption measured in the
                // label's own font must fit inside the label's client width.
                foreach (Size viewport in new[] { new Size(960, 600), new Size(1366, 768) })
                {
                    Prepare(form, viewport);
                    if (TextRenderer.MeasureText(balance.Text, balance.Font).Width > balance.ClientSize.Width)
                    {
                        throw new InvalidOperationException("Balance error caption is clipped.");
                    }
                }

                // A successful read of 0 must show 0m formatted with N2 in the primary color,
                // which keeps a real zero visibly distinct from the failure state above.
                Task recovered = form.RefreshBalanceAsync();
                service.Pending.Last().SetResult(0m);
                CompleteUiTask(recovered);
                string settled = balance.Text;
                if (settled != (0m).ToString("N2") || balance.ForeColor != UiTheme.Primary)
                {
                    throw new InvalidOperationException("A real zero is not distinct from failure.");
                }

                // One read starts for the current account, then the selection moves to index 1 and
                // a second read starts, and the last recorded request must carry account code
                // 2100, showing that the read took the new selection.
                Task account = form.RefreshBalanceAsync();
                TaskCompletionSource<decimal> accountRead = service.Pending.Last();
                party.SelectedIndex = 1;
                Application.DoEvents();
                Task date134 = form.RefreshBalanceAsync();
                TaskCompletionSource<decimal> day134 = service.Pending.Last();
                if (service.Requests.Last().AccountCode != "2100")
                {
                    throw new InvalidOperationException("Balance read did not capture the selected account.");
                }
                // new decimal(12575, 0, 0, true, 2) is -125.75 (low word 12575, negative sign,
                // scale 2). The newer read completes first with -125.75 and the older one then
                // completes with 900, so the label still showing -125.75 proves a late result from
                // an older read is ignored.
                day134.SetResult(new decimal(12575, 0, 0, true, 2));
                CompleteUiTask(date134);
                accountRead.SetResult(900m);
                CompleteUiTask(account);
                if (balance.Text != new decimal(12575, 0, 0, true, 2).ToString("N2"))
                {
                    throw new InvalidOperationException("A stale balance overwrote the new account result.");
                }

                // Same ordering with a date change instead of an account change: the newer read
                // for the new through date succeeds with 10.25, then the older read fails late,
                // and the label must keep 10.25 while the last request carries the new date.
                Task stale = form.RefreshBalanceAsync();
                TaskCompletionSource<decimal> staleRead = service.Pending.Last();
                AntdDateInput.SetDate(date, new DateTime(2026, 9, 30));
                Task current = form.RefreshBalanceAsync();
                service.Pending.Last().SetResult(10.25m);
                CompleteUiTask(current);
                staleRead.SetException(new InvalidOperationException("Late failure"));
                CompleteUiTask(stale);
                if (balance.Text != (10.25m).ToString("N2") ||
                    service.Requests.Last().ThroughDate != new DateTime(2026, 9, 30))
                {
                    throw new InvalidOperationException("A stale error/date request overwrote the accepted balance.");
                }

                // Both SelectedIndex and Text are cleared so the party selector is truly empty.
                // The refresh made with no account is completed without the test resolving any
                // read for it, and only then does the earlier read return 999.
                Task hidden = form.RefreshBalanceAsync();
                TaskCompletionSource<decimal> hiddenRead = service.Pending.Last();
                party.SelectedIndex = -1;
                party.Text = string.Empty;
                CompleteUiTask(form.RefreshBalanceAsync());
                hiddenRead.SetResult(999m);
                CompleteUiTask(hidden);
                // An empty selection must show the dash placeholder in the muted color with a
                // prompt in the accessible description, not 999, an older value or a zero.
                if (balance.Text != "—" || balance.ForeColor != UiTheme.MutedText ||
                    !balance.AccessibleDescription.Contains("اختر الحساب"))
                {
                    throw new InvalidOperationException("Empty selection shows an old/zero balance.");
                }
                // None of the reads above may rebind the history grid or change the typed amount.
                if (!ReferenceEquals(historySource, history.DataSource) || amount.Text != amountText)
                {
                    throw new InvalidOperationException("Balance reads changed voucher input or history.");
                }

                // The label text read right after Close is the reference value, and resolving the
                // abandoned read with 55 afterwards must leave it unchanged.
                party.SelectedIndex = 0;
                Task pending = form.RefreshBalanceAsync();
                TaskCompletionSource<decimal> abandoned = service.Pending.Last();
                form.Close();
                string afterClose = balance.Text;
                if (!form.IsDisposed)
                {
                    throw new InvalidOperationException("Balance preview did not close.");
                }
                abandoned.SetResult(55m);
                CompleteUiTask(pending);
                if (balance.Text != afterClose)
                {
                    throw new InvalidOperationException("Closing voucher accepts a late balance.");
                }
                // Any reads still waiting are resolved with 0 so no continuation stays pending
                // into the next theme. The IsCompleted check matters because SetResult throws on a
                // source that has already completed.
                foreach (TaskCompletionSource<decimal> outstanding in service.Pending)
                {
                    if (!outstanding.Task.IsCompleted)
                    {
                        outstanding.SetResult(0m);
                    }
                }
                // A last pump lets the continuations from those completions run before the next
                // iteration builds a new form.
                Application.DoEvents();
            }
        }
        finally
        {
            // The setting is restored before UiTheme.Apply runs on a throwaway form, so that apply
            // call sees the original mode.
            Properties.Setings.Default.ThemeMode = previousMode;
            using Form reset = new Form();
            UiTheme.Apply(reset);
        }
    }

    /// <summary>
    /// The theme is set before construction so the form is built under that mode. A fresh fake
    /// reader is handed out through the out parameter and also passed to the form as its balance
    /// service.
    /// </summary>
    private static ReceiptVoucherForm CreateBalancePreview(string mode, out ControlledBalanceRead service)
    {
        Properties.Setings.Default.ThemeMode = mode;
        service = new ControlledBalanceRead();
        return new ReceiptVoucherForm("ReceiptExternal", true, service, false);
    }

/// <summary>
/// For each of six voucher modes in both themes (twelve forms), checks disabled preview actions,
/// preview-only cashier printing, mixed-text account and currency selection, undo on native text
/// fields, and the framed shells of native fields at two viewports.
/// </summary>
private static void VerifyReceiptVoucherMixedFields()
{
    string previousMode = Properties.Setings.Default.ThemeMode;
    try
    {
        foreach (string mode in new[] { "Light", "Dark" })
        {
            foreach (string mode2 in new[]
            {
                "ReceiptExternal", "PaymentExternal",
                "ReceiptInternal", "PaymentInternal",
                "ReceiptMulti", "PaymentMulti"
            })
            {
                // Set inside the inner loop so that every one of the twelve forms is constructed
                // under its own theme.
                Properties.Setings.Default.ThemeMode = mode;
                using ReceiptVoucherForm form = new ReceiptVoucherForm(mode2, true);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                Application.DoEvents();
                ComboBox party = Require<ComboBox>(form, "receiptVoucherPartyAccount");
                foreach (string actionName in new[]
                {
                    "receiptVoucherAction_Save_حفظ",
                    "receiptVoucherAction_Print_حفظ وطباعة",
                    "receiptVoucherAction_Print_طباعة كاشير"
                })
                {
                    // All three save and print buttons must be disabled on a form built for
                    // preview.
                    if (Require<AntdUI.Button>(form, actionName).Enabled)
                    {
                        throw new InvalidOperationException("Voucher preview must disable persistence and physical printing actions: " + actionName);
                    }
                }
                // The private method is reached by reflection. If it is renamed or its binding
                // changes, GetMethod returns null and the test fails with a NullReferenceException
                // instead of the descriptive message.
                typeof(ReceiptVoucherForm)
                    .GetMethod("PrintCashierVoucher", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(form, null);
                // After the cashier print call, the status label must contain the preview-only
                // text, which shows that printing stopped before any document lookup or printer
                // dialog.
                if (!Require<System.Windows.Forms.Label>(form, "receiptVoucherStatus").Text.Contains("المعاينة للعرض فقط"))
                {
                    throw new InvalidOperationException("Voucher preview printing must stop before saved-document lookup or a printer dialog.");
                }
                // The result is discarded, so this line only asserts that the settlement selector
                // exists.
                Require<ComboBox>(form, "receiptVoucherSettlementAccount");
                ComboBox currency = Require<ComboBox>(form, "receiptVoucherCurrency");
                DataGridView history = Require<DataGridView>(form, "receiptVoucherHistory");
                object historySource = history.DataSource;
                Input amount = Require<Input>(form, "receiptVoucherAmount");
                string amountText = amount.Text;
                // The options mix Arabic with diacritics and Latin words and digits, so any
                // normalization or trimming of the displayed text would break the exact comparison
                // below.
                string[] options =
                {
                    "1100 - العُمَلاء / Cash 500 mg",
                    "2100 - المورّدون Vendors"
                };
                // Preferred code 2100 must select index 1, keep that option's full text, and have
                // SelectedAccount recover "2100" from the displayed text.
                typeof(ReceiptVoucherForm)
                    .GetMethod("ApplyAccountOptions", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(form, new object[] { party, options, "2100" });
                // Currency items are replaced directly, so the check only proves that the
                // mixed-script item text survives selection unchanged.
                currency.Items.Clear();
                currency.Items.Add("YER - ر.ي");
                currency.Items.Add("USD - دولار");
                currency.SelectedIndex = 0;
                if (party.SelectedIndex != 1 || party.Text != options[1] ||
                    (string)typeof(ReceiptVoucherForm)
                        .GetMethod("SelectedAccount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(form, new object[] { party }) != "2100" ||
                    currency.Text != "YER - ر.ي")
                {
                    throw new InvalidOperationException("Native voucher selector changed the account code, preferred selection or mixed currency text.");
                }

                // In each free-text field the first three characters are replaced with QA, through
                // the native path or through SelectedText depending on NativeReplace. Undo must
                // then restore the original string exactly, combining marks included.
                foreach (string textName in new[] { "receiptVoucherPartyName", "receiptVoucherNotes", "receiptVoucherChequeBank" })
                {
                    TextBox native = Require<TextBox>(form, textName);
                    string original = "مُستَلزمات طِبّية — Pharmacy 500 mg (QA)";
                    native.Text = original;
                    native.Select(0, 3);
                    if (NativeReplace) ReplaceVoucherSelection(native.Handle, 0x00c2, new IntPtr(1), "QA");
                    else native.SelectedText = "QA";
                    if (!native.CanUndo)
                    {
                        throw new InvalidOperationException("Voucher native editing has no undo record.");
                    }
                    native.Undo();
                    if (native.Text != original)
                    {
                        throw new InvalidOperationException("Voucher mixed editing/undo changed saved characters.");
                    }
                }

                // At each viewport every native text field must sit in an AntdUI.Panel carrying
                // the text-frame marker, at least 44 pixels high, with no shadow, a 1-pixel border
                // and surface colors, and must be an undocked, borderless child that lies inside
                // the panel's client area.
                foreach (Size viewport in new[] { new Size(960, 600), new Size(1366, 768) })
                {
                    Prepare(form, viewport);
                    foreach (string n in new[] { "receiptVoucherNumber", "receiptVoucherPartyName", "receiptVoucherNotes", "receiptVoucherChequeBank" })
                    {
                        TextBox control = Require<TextBox>(form, n);
                        AntdUI.Panel shell = control.Parent as AntdUI.Panel;
                        if (shell == null || shell.Tag != DesktopComponents.NativeTextFrameMarker ||
                            shell.Height < 44 || shell.Shadow != 0 || shell.BorderWidth != 1F ||
                            shell.BackColor != UiTheme.Surface || control.BackColor != UiTheme.Surface ||
                            !shell.ClientRectangle.Contains(control.Bounds) || control.Dock != DockStyle.None ||
                            control.BorderStyle != BorderStyle.None)
                        {
                            throw new InvalidOperationException("Voucher native Arabic field lost its shared AntdUI shell.");
                        }
                    }
                    // Each selector must be a DropDownList in a panel carrying the select-frame
                    // marker, with a drop-down list at least as wide as the selector and exactly
                    // one button with an SVG icon in the shell.
                    foreach (string n in new[] { "receiptVoucherPartyAccount", "receiptVoucherSettlementAccount", "receiptVoucherCurrency", "receiptVoucherCostCenter", "receiptVoucherRepresentative" })
                    {
                        ComboBox selector = Require<ComboBox>(form, n);
                        AntdUI.Panel shell = selector.Parent as AntdUI.Panel;
                        if (shell == null || shell.Tag != DesktopComponents.NativeSelectFrameMarker ||
                            shell.Height < 44 || shell.Shadow != 0 || shell.BackColor != UiTheme.Surface ||
                            selector.BackColor != UiTheme.Surface || !shell.ClientRectangle.Contains(selector.Bounds) ||
                            selector.DropDownStyle != ComboBoxStyle.DropDownList || selector.DropDownWidth < selector.Width ||
                            shell.Controls.OfType<AntdUI.Button>().Count(button => !string.IsNullOrWhiteSpace(button.IconSvg)) != 1)
                        {
                            throw new InvalidOperationException("Voucher native mixed selector lost its shared shell, list contract or dropdown affordance.");
                        }
                    }
                    // Layout at each viewport must leave the selections, the history binding and
                    // the amount unchanged, keep the voucher number read-only and keep the date
                    // picker left-to-right.
                    if (party.Text != options[1] || currency.Text != "YER - ر.ي" ||
                        !ReferenceEquals(historySource, history.DataSource) || amount.Text != amountText ||
                        !Require<TextBox>(form, "receiptVoucherNumber").ReadOnly ||
                        Require<DatePicker>(form, "receiptVoucherDate").RightToLeft != RightToLeft.No)
                    {
                        throw new InvalidOperationException("Voucher native surface changed values, history, readonly number or structured date direction.");
                    }
                }
            }
        }
    }
    finally
    {
        // The setting is restored before the theme is re-applied to a throwaway form, so that
        // apply call sees the original mode.
        Properties.Setings.Default.ThemeMode = previousMode;
        using Form reset = new Form();
        UiTheme.Apply(reset);
    }
}


/// <summary>
/// Public entry that runs the saved print-source check and then the lifetime check, in that order.
/// </summary>
public static void VerifyVoucherDocumentAsyncOnly()
{
    VerifyReceiptVoucherSavedPrintSource();
    VerifyVoucherDocumentLifetimeOnly();
}



// Opening the print preview is the read that turns a committed voucher into a
// document. It must therefore stay on the form that saved it and must never
// feed a stale typed/current snapshot to report data.
public static void VerifyVoucherDocumentLifetimeOnly()
{
    string previousMode = Properties.Setings.Default.ThemeMode;
    try
    {
        foreach (string mode in new[] { "Light", "Dark" })
        {
            // A session is started at the top of every theme iteration because the finally block
            // clears it only after the whole loop.
            SessionContext.Start("voucher-print-fixture", "Manager", "fixture");
            Properties.Setings.Default.ThemeMode = mode;
            // The saved snapshot carries id 42 and amount 1250.37, and the mock reader answers
            // with it so the presenter can later check identity.
            VoucherDocumentSnapshot saved = new VoucherDocumentSnapshot(
                42, new DateTime(2024, 2, 29, 13, 45, 0), "PaymentInternal",
                "عميل Pharmacy 500 mg", "1100", 1250.37m, "شيك — Bank 123",
                99, "saved-user");
            MockVoucherDocumentRead reader = new MockVoucherDocumentRead { Snapshot = saved };
            using ReceiptVoucherForm form = new ReceiptVoucherForm(
                "ReceiptExternal", true, new ControlledBalanceRead(), true, reader);
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-20000, -20000);
            form.Show();
            Application.DoEvents();
            // Counts presenter calls. It must stay 0 until a valid read completes and reach
            // exactly 1 after the successful request.
            int presentations = 0;
            // A fresh pending source keeps the first read open so that a duplicate request can
            // arrive while it is in flight.
            reader.Pending = new TaskCompletionSource<VoucherDocumentSnapshot>();
            Task<bool> first = form.OpenVoucherPrintAsync(42, _ =>
            {
                presentations++;
                return true;
            });
            _ = reader.Token;
            Task<bool> duplicate = form.OpenVoucherPrintAsync(42, _ =>
            {
                presentations++;
                return true;
            });
            // The duplicate request for id 42 must finish false while the reader has been called
            // once and the first request is still running.
            CompleteUiTask(duplicate);
            if (duplicate.Result || reader.Calls != 1 || first.IsCompleted)
            {
                throw new InvalidOperationException("Voucher duplicate print request started a second reader.");
            }
            // Restarting the session with the same user, role and name before the read finishes
            // must still make the first request return false without presenting anything.
            SessionContext.Start("voucher-print-fixture", "Manager", "fixture");
            reader.Pending.SetResult(saved);
            CompleteUiTask(first);
            if (first.Result || presentations != 0)
            {
                throw new InvalidOperationException("Voucher preview opened after same-user login changed.");
            }
            // With Pending cleared, the later reads here finish without the test resolving them.
            // The initial-data loader supplies one account, one currency and an empty table, after
            // which cashier printing must be enabled again.
            reader.Pending = null;
            CompleteUiTask(form.LoadReceiptInitialAsync(_ => System.Threading.Tasks.Task.FromResult(new ReceiptVoucherInitialDataSnapshot(
                new List<string> { "1100 - نقد" }, new List<string>(), new List<string> { "YER" },
                "YER", new System.Data.DataTable()))));
            if (!Require<AntdUI.Button>(form, "receiptVoucherAction_Print_طباعة كاشير").Enabled)
            {
                throw new InvalidOperationException("Recovered voucher options did not restore print action.");
            }
            // The presenter returns true only when it receives the very saved instance with amount
            // 1250.37, so a true result proves the snapshot reached it unchanged.
            Task<bool> stale = form.OpenVoucherPrintAsync(42, doc =>
            {
                presentations++;
                return ReferenceEquals(doc, saved) && doc.Amount == 1250.37m;
            });
            CompleteUiTask(stale);
            if (!stale.Result || presentations != 1)
            {
                throw new InvalidOperationException("Current voucher preview did not use its saved snapshot.");
            }
            // The reader now answers with id 7 for a request about id 42. The request must return
            // false and the presenter count must stay at 1.
            reader.Snapshot = new VoucherDocumentSnapshot(7, DateTime.Today, "ReceiptExternal", "wrong", "1100", 1m, "", null, "");
            Task<bool> wrongIdentifier = form.OpenVoucherPrintAsync(42, _ =>
            {
                presentations++;
                return true;
            });
            CompleteUiTask(wrongIdentifier);
            if (wrongIdentifier.Result || presentations != 1)
            {
                throw new InvalidOperationException("Wrong-id voucher opened a preview.");
            }
            reader.Snapshot = saved;
            reader.Pending = new TaskCompletionSource<VoucherDocumentSnapshot>();
            // The token is captured before Close. Closing must cancel it, the late snapshot must
            // not be presented, the result must be false and the form must be disposed.
            Task<bool> closing = form.OpenVoucherPrintAsync(42, _ =>
            {
                presentations++;
                return true;
            });
            CancellationToken closeToken = reader.Token;
            form.Close();
            reader.Pending.SetResult(saved);
            CompleteUiTask(closing);
            if (!closeToken.IsCancellationRequested || closing.Result || presentations != 1 || !form.IsDisposed)
            {
                throw new InvalidOperationException("Closing voucher delivered a document or did not cancel SQL token.");
            }
        }
        // Printed only after both theme iterations have passed every check.
        Console.WriteLine("PASS saved voucher preview lifetime: duplicate denial, same-user session rejection, saved snapshot identity, wrong-id rejection, close cancellation/no presentation; both themes; no native preview/input.");
    }
    finally
    {
        Properties.Setings.Default.ThemeMode = previousMode;
        // The session is cleared in the finally block, so a failed check does not leave the
        // fixture session active.
        SessionContext.Clear();
    }
}


/// <summary>
/// Saves PNG renders for two themes at two viewports, and at the compact width also checks that
/// scrolling reaches the payment methods and the history grid.
/// </summary>
public static void RenderReceiptCaptionPreviews(string directory)
{
    // A blank or whitespace directory is rejected before any directory is created or the theme is
    // touched.
    if (string.IsNullOrWhiteSpace(directory))
    {
        throw new ArgumentException("Preview directory required.");
    }
    Directory.CreateDirectory(directory);
    string previousMode = Properties.Setings.Default.ThemeMode;
    try
    {
        foreach (string mode in new[] { "Light", "Dark" })
        {
            foreach (Size viewport in new[] { new Size(960, 640), new Size(1366, 768) })
            {
                Properties.Setings.Default.ThemeMode = mode;
                using ReceiptVoucherForm form = new ReceiptVoucherForm("ReceiptExternal", true);
                // Checked before the form is shown: grid header selection colors must equal the
                // normal header colors, so a selected header keeps the theme.
                DataGridViewCellStyle headerStyle = Require<DataGridView>(form, "receiptVoucherHistory").ColumnHeadersDefaultCellStyle;
                if (headerStyle.SelectionBackColor != headerStyle.BackColor || headerStyle.SelectionForeColor != headerStyle.ForeColor)
                {
                    throw new InvalidOperationException("Header selection escapes the theme.");
                }
                // Here Prepare runs before Show, while the other tests prepare an already visible
                // form.
                Prepare(form, viewport);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                Application.DoEvents();
                form.ApplyReceiptCurrencyPresentation(false);
                form.PerformLayout();
                using Bitmap bitmap = new Bitmap(form.Width, form.Height);
                form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(Path.Combine(directory,
                    "receipt-" + mode + "-" + viewport.Width + "x" + viewport.Height + "-ar.png"),
                    System.Drawing.Imaging.ImageFormat.Png);
                // The scroll checks run only for the 960-pixel viewport, where content is expected
                // to overflow.
                if (viewport.Width == 960)
                {
                    ThemedDocumentViewport documentViewport = Require<ThemedDocumentViewport>(form, "receiptVoucherContentViewport");
                    TableLayoutPanel content = Require<TableLayoutPanel>(form, "receiptVoucherForm");
                    FlowLayoutPanel methods = content.Controls.OfType<FlowLayoutPanel>().Single();
                    DataGridView history = Require<DataGridView>(form, "receiptVoucherHistory");
                    // Form bounds are captured so each later check can confirm that scrolling
                    // never moved or resized the window.
                    Rectangle outer = form.Bounds;
                    // After scrolling to the payment methods panel, the scroll value must be
                    // positive and the content viewport, in screen coordinates, must fully contain
                    // the panel.
                    documentViewport.ScrollControlIntoView(methods);
                    form.PerformLayout();
                    Application.DoEvents();
                    Rectangle viewportBounds = documentViewport.ContentViewport.RectangleToScreen(documentViewport.ContentViewport.ClientRectangle);
                    Rectangle methodBounds = methods.RectangleToScreen(methods.ClientRectangle);
                    Rectangle historyBounds = history.RectangleToScreen(history.ClientRectangle);
                    Console.WriteLine("SCROLL: " + documentViewport.YScroll.Value + " viewport=" + viewportBounds + " methods=" + methodBounds + " history=" + historyBounds);
                    if (documentViewport.YScroll.Value <= 0 || !viewportBounds.Contains(methodBounds) ||
                        form.Bounds != outer)
                    {
                        throw new InvalidOperationException("Compact receipt scrolling does not expose all payment methods.");
                    }
                    using (Bitmap scrolled = new Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(scrolled, new Rectangle(Point.Empty, scrolled.Size));
                        scrolled.Save(Path.Combine(directory, "receipt-" + mode + "-960x640-ar-scrolled.png"),
                            System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // Focus and scrolling now target the history grid. viewportBounds is reused
                    // without recomputing, which holds only because the check also requires the
                    // form bounds to be unchanged.
                    history.Focus();
                    documentViewport.ScrollControlIntoView(history);
                    form.PerformLayout();
                    Application.DoEvents();
                    historyBounds = history.RectangleToScreen(history.ClientRectangle);
                    Console.WriteLine("HISTORY: " + documentViewport.YScroll.Value + " viewport=" + viewportBounds + " history=" + historyBounds +
                        " host=" + Require<System.Windows.Forms.Panel>(form, "receiptVoucherContentHost").Bounds + " min=" + documentViewport.ContentViewport.Size +
                        " display=" + documentViewport.ContentViewport.ClientRectangle + " max=" + documentViewport.YScroll.Maximum);
                    // At least 80 pixels of the history grid's height must overlap the content
                    // viewport.
                    if (Rectangle.Intersect(viewportBounds, historyBounds).Height < 80 || form.Bounds != outer)
                    {
                        throw new InvalidOperationException("Compact receipt history remains inaccessible after scrolling.");
                    }
                    using (Bitmap scrolled = new Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(scrolled, new Rectangle(Point.Empty, scrolled.Size));
                        scrolled.Save(Path.Combine(directory, "receipt-" + mode + "-960x640-ar-history.png"),
                            System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // Returns the viewport to the top before the form is disposed at the end of
                    // this iteration.
                    documentViewport.ResetScroll();
                }
            }
        }
    }
    finally
    {
        Properties.Setings.Default.ThemeMode = previousMode;
    }
    // Printed once, after all four theme and viewport renders and both compact scroll checks have
    // passed.
    Console.WriteLine("PASS four Arabic receipt software-rendered previews; dummy data, no SQL/native keyboard; these are not physical DPI or native interaction acceptance.");
}

    }
}
