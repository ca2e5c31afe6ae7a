/*
 * Checks a receipt and payment voucher form under both themes and six voucher types, plus a
 * renderer that saves PNG previews of its cheque sidebar. The print test feeds a mock
 * saved-document read and checks that printing copies the stored snapshot, not the current inputs.
 * Other tests check that a pending write blocks duplicates, edits and closing, that a failed
 * refresh after a commit keeps the accepted voucher, and that invalid or overflowing input shows
 * no local value. Each test saves the ThemeMode setting and restores it in a finally block.
 * Private members are reached by reflection, so renaming one makes GetMethod or GetField return
 * null and the test fails with a NullReferenceException.
 */
using telvitia.Properties;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Throws InvalidOperationException on the first mismatch; otherwise returns silently after
        /// all twelve theme and type combinations.
        /// </summary>
        private static void VerifyReceiptVoucherSavedPrintSource()
        {
            // Saved first so that the finally block can put back the user's theme even when a
            // check throws midway.
            string oldTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    // Set before the form is built so each form is created under the theme being
                    // tested.
                    Setings.Default.ThemeMode = theme;
                    foreach (string type in new[] {
                        "ReceiptExternal","PaymentExternal","ReceiptInternal",
                        "PaymentInternal","ReceiptMulti","PaymentMulti" })
                    {
                        // The snapshot always says PaymentInternal, whatever the form type, so the
                        // voucher-type text expected below is the same for all six forms and can
                        // only come from the snapshot. The amount 125.037 keeps three decimals so
                        // that any rounding on the print path would fail the exact comparison.
                        VoucherDocumentSnapshot snapshot = new VoucherDocumentSnapshot(
                            42, new DateTime(2024, 2, 29), "PaymentInternal",
                            "الطرف المحفوظ Pharmacy 500 mg", "1000", 125.037m,
                            "شيك Bank 123", 99, "saved-user");
                        // The mock counts its reads, records the requested id and throws Failure
                        // when one is set; that is how the test can tell whether the preview or
                        // the print read touched it.
                        MockVoucherDocumentRead read = new MockVoucherDocumentRead {
                            Snapshot = snapshot };
                        using (ReceiptVoucherForm form = new ReceiptVoucherForm(
                            type, true,
                            new ControlledBalanceRead(), true, read))
                        {
                            Prepare(form, new Size(960, 640));
                            DataGridView grid = Require<DataGridView>(form,
                                "receiptVoucherHistory");
                            // Keeps the history grid's DataSource reference so the test can later
                            // prove that printing did not rebind the history.
                            object before = grid.DataSource;
                            // The inputs are changed to values that differ from the snapshot, so
                            // any print path that reads the live controls fails the field
                            // comparisons below.
                            Require<TextBox>(form, "receiptVoucherPartyName").Text = "طرف غير محفوظ";
                            Require<AntdUI.Input>(form, "receiptVoucherAmount").Text = "99";
                            Require<TextBox>(form, "receiptVoucherNotes").Text = "بيان غير محفوظ";
                            MethodInfo preview = typeof(ReceiptVoucherForm).GetMethod(
                                "PrintCashierVoucher", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static);
                            // Invoked with no arguments; the preview must finish without a single
                            // call to the saved-document read.
                            preview.Invoke(form, null);
                            if (read.Calls != 0) throw new InvalidOperationException("Mock preview opened the saved document read path.");
                            MethodInfo readDocument = typeof(ReceiptVoucherForm).GetMethod(
                                "ReadVoucherPrintDocumentAsync",
                                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static);
                            // GetAwaiter().GetResult() blocks on the task and rethrows its
                            // original exception rather than an AggregateException, which the
                            // failure check below relies on.
                            VoucherDocumentSnapshot loaded = ((Task<VoucherDocumentSnapshot>)readDocument.Invoke(
                                form, new object[] { 42 })).GetAwaiter().GetResult();
                            MethodInfo createPrintTable = typeof(ReceiptVoucherForm).GetMethod(
                                "CreateVoucherPrintTable", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static);
                            // The target is null because the table is built from the loaded
                            // snapshot alone, with no form instance involved.
                            DataTable printTable = (DataTable)createPrintTable.Invoke(null, new object[] { loaded });
                            // Expects exactly one read, for id 42, and a table of nine columns and
                            // one row in which every value equals the snapshot. This includes the
                            // unrounded 125.037 amount, the entry number 99 and the saved user. It
                            // also checks that the grid's DataSource is still the reference
                            // captured before.
                            if (read.Calls != 1 || read.RequestedId != 42
                                || printTable.Columns.Count != 9 || printTable.Rows.Count != 1
                                || printTable.Columns["المبلغ"].DataType != typeof(decimal)
                                || printTable.Columns["التاريخ"].DataType != typeof(DateTime)
                                || (int)printTable.Rows[0]["رقم السند"] != 42
                                || (decimal)printTable.Rows[0]["المبلغ"] != 125.037m
                                || (DateTime)printTable.Rows[0]["التاريخ"] != snapshot.Date
                                || (string)printTable.Rows[0]["الطرف"] != snapshot.PartyName
                                || (string)printTable.Rows[0]["ملاحظات"] != snapshot.Notes
                                || (string)printTable.Rows[0]["نوع السند"] != "صرف داخلي"
                                || (int)printTable.Rows[0]["رقم القيد"] != 99
                                || (string)printTable.Rows[0]["المستخدم"] != "saved-user"
                                || before != Require<DataGridView>(form, "receiptVoucherHistory").DataSource)
                                throw new InvalidOperationException(
                                    "Voucher printing changed saved values, used current inputs or returned an incomplete document.");
                            // From here on the mock throws, so the same read must fail outright
                            // instead of producing a partly filled document.
                            read.Failure = new InvalidOperationException("Simulated saved voucher read failure");
                            bool rejected = false;
                            // The read counts as rejected only when the exception caught is the
                            // very instance placed in Failure; a wrapped or substituted exception
                            // leaves rejected false.
                            try { ((Task<VoucherDocumentSnapshot>)readDocument.Invoke(
                                form, new object[] { 42 })).GetAwaiter().GetResult(); }
                            catch (InvalidOperationException ex) { rejected = ReferenceEquals(ex, read.Failure); }
                            if (!rejected) throw new InvalidOperationException(
                                "Voucher print read error became a partial fallback document.");
                        }
                    }
                }
            }
            finally { Setings.Default.ThemeMode = oldTheme; using (Form f = new Form()) UiTheme.Apply(f); }
        }
        /// <summary>
        /// Drives RunReceiptWriteAsync with tasks the test controls. It covers a duplicate write
        /// while one is pending, closing while pending, print-id resolution, a write blocked by a
        /// pending print read, a failed write and a failure while showing the result.
        /// </summary>
        private static void VerifyReceiptVoucherPendingWrite()
        {
            string oldTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (string type in new[] { "ReceiptExternal","PaymentExternal","ReceiptInternal","PaymentInternal","ReceiptMulti","PaymentMulti" })
                    {
                        Setings.Default.ThemeMode = theme;
                        using (ReceiptVoucherForm form = new ReceiptVoucherForm(type, true))
                        {
                            // The form is shown off-screen so it has a window handle and a message
                            // queue, which BeginInvoke and Application.DoEvents need.
                            form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000); form.Show();
                            Application.DoEvents();
                            Prepare(form, new Size(960, 640));
                            TableLayoutPanel shell = Require<TableLayoutPanel>(form, "receiptVoucherForm");
                            DataGridView grid = Require<DataGridView>(form, "receiptVoucherHistory");
                            Panel toolbar = Require<Panel>(form, "receiptVoucherToolbar");
                            Label status = Require<Label>(form, "receiptVoucherStatus");
                            FieldInfo lastId = typeof(ReceiptVoucherForm).GetField("lastSavedVoucherId",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                            FieldInfo loading = typeof(ReceiptVoucherForm).GetField("voucherPrintLoading",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                            // This source keeps the first write pending until SetResult(44) is
                            // called further down.
                            TaskCompletionSource<int> pending = new TaskCompletionSource<int>();
                            int calls = 0;
                            // calls counts how often a write delegate actually runs; a rejected
                            // duplicate must leave it unchanged.
                            var first = form.RunReceiptWriteAsync(() => { calls++; return pending.Task; },
                                "saved snapshot", () => { });
                            bool heartbeat = false;
                            // The queued action runs only if the message loop is still pumped
                            // while the write is pending, so heartbeat proves the UI thread is not
                            // blocked.
                            form.BeginInvoke(new Action(() => heartbeat = true));
                            Application.DoEvents();
                            // Sent while the first write is pending; it must complete at once with
                            // 0 and never run its delegate, so calls stays 1.
                            var second = form.RunReceiptWriteAsync(() => { calls++; return Task.FromResult(7); }, "duplicate", null);
                            // The shell, history grid and toolbar must all be disabled while the
                            // write is pending.
                            if (!heartbeat || first.IsCompleted || !second.IsCompleted || second.Result != 0
                                || calls != 1 || shell.Enabled || grid.Enabled || toolbar.Enabled)
                                throw new InvalidOperationException("Detailed voucher permits duplicate/editing or blocks UI dispatch.");
                            // Close is requested while the write is pending; the form must stay
                            // open and visible, with a waiting message in the status label.
                            form.Close();
                            Application.DoEvents();
                            if (form.IsDisposed || !form.Visible || !status.Text.Contains("انتظر"))
                                throw new InvalidOperationException("Detailed voucher closes while its posting result is pending.");
                            // Completing the pending task with 44 must return 44 from the first
                            // write, record 44 as the last saved id and re-enable the three
                            // containers.
                            pending.SetResult(44);
                            CompleteUiTask(first);
                            if (first.Result != 44 || (int)lastId.GetValue(form) != 44 || !shell.Enabled || !grid.Enabled || !toolbar.Enabled)
                                throw new InvalidOperationException("Detailed voucher acceptance or controls were not restored.");
                            // Setting the field to 7 stands in for a later history selection.
                            // ResolveVoucherPrintId(44) must still return the explicit 44, and
                            // only a null argument falls back to the stored 7.
                            lastId.SetValue(form, 7);
                            if (form.ResolveVoucherPrintId(44) != 44
                                || form.ResolveVoucherPrintId(null) != 7)
                                throw new InvalidOperationException(
                                    "Save-and-print identity follows a later history selection.");
                            // While voucherPrintLoading is true a write must return 0 immediately
                            // without running its delegate, so calls is still 1.
                            loading.SetValue(form, true);
                            var printingBlocked = form.RunReceiptWriteAsync(() => { calls++; return Task.FromResult(99); }, "blocked", null);
                            if (!printingBlocked.IsCompleted || printingBlocked.Result != 0 || calls != 1)
                                throw new InvalidOperationException("Detailed voucher posts while its print read is pending.");
                            loading.SetValue(form, false);
                            // A faulted write must return 0, leave the last saved id at 7,
                            // re-enable the controls and show the save-failure text in the status
                            // label.
                            TaskCompletionSource<int> failure = new TaskCompletionSource<int>();
                            var failed = form.RunReceiptWriteAsync(() => failure.Task, "failed", null);
                            failure.SetException(new InvalidOperationException("Controlled posting failure"));
                            CompleteUiTask(failed);
                            if (failed.Result != 0 || (int)lastId.GetValue(form) != 7
                                || !shell.Enabled || !grid.Enabled || !toolbar.Enabled || !status.Text.Contains("تعذر حفظ"))
                                throw new InvalidOperationException("Failed detailed voucher changes acceptance or leaves controls disabled.");
                            // The write succeeds with 45 but its presentation callback throws. The
                            // result and the stored id must still be 45, and the status must carry
                            // the warning against saving again.
                            var presentationFailed = form.RunReceiptWriteAsync(
                                () => Task.FromResult(45), "accepted", () =>
                                    throw new InvalidOperationException("Controlled presentation failure"));
                            CompleteUiTask(presentationFailed);
                            if (presentationFailed.Result != 45 || (int)lastId.GetValue(form) != 45
                                || !status.Text.Contains("لا تعِد الحفظ"))
                                throw new InvalidOperationException("Detailed voucher presentation failure hides known acceptance.");
                        }
                    }
            }
            finally { Setings.Default.ThemeMode = oldTheme; }
        }
        /// <summary>
        /// Calls CompleteSavedVoucherPresentation directly with refresh callbacks that change
        /// state. It checks the status text, the stored id and summary, and the layout of the
        /// warning at two window sizes.
        /// </summary>
        private static void VerifyReceiptVoucherCommittedPresentation()
        {
            string oldTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                Setings.Default.ThemeMode = theme;
                foreach (string type in new[] {
                    "ReceiptExternal","PaymentExternal","ReceiptInternal",
                    "PaymentInternal","ReceiptMulti","PaymentMulti" })
                {
                    using (ReceiptVoucherForm form = new ReceiptVoucherForm(type, true))
                    {
                        Prepare(form, new Size(960, 640));
                        DataGridView grid = Require<DataGridView>(form, "receiptVoucherHistory");
                        object before = grid.DataSource;
                        Label status = Require<Label>(form, "receiptVoucherStatus");
                        MethodInfo complete = typeof(ReceiptVoucherForm).GetMethod(
                            "CompleteSavedVoucherPresentation",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        // Shared by both refresh callbacks below and never reset, so the second
                        // check expects a total of 2.
                        int refreshCalls = 0;
                        bool acceptedVisibleBeforeRefresh = false;
                        // Records whether id 42 and its summary were already stored when the
                        // refresh began, then overwrites the id with 7 and throws, like a history
                        // reload that fails after the commit.
                        Action failingRefresh = () =>
                        {
                            refreshCalls++;
                            acceptedVisibleBeforeRefresh =
                                (int)typeof(ReceiptVoucherForm).GetField("lastSavedVoucherId",
                                    BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) == 42
                                && (string)typeof(ReceiptVoucherForm).GetField("lastSavedVoucherSummary",
                                    BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)
                                    == "saved snapshot";
                            typeof(ReceiptVoucherForm).GetField("lastSavedVoucherId",
                                BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, 7);
                            throw new InvalidOperationException(
                                "Simulated post-commit history read failure");
                        };
                        // Expects false, one refresh call, and a status that confirms voucher 42
                        // with the do-not-resave warning and without save-failure text. The stored
                        // id must be back at 42 despite the refresh setting 7, the summary must be
                        // kept, the grid binding must be untouched and the amount input must be
                        // cleared.
                        bool failedRefreshResult = (bool)complete.Invoke(
                            form, new object[] { 42, "saved snapshot", failingRefresh });
                        if (failedRefreshResult || refreshCalls != 1
                            || !acceptedVisibleBeforeRefresh
                            || !status.Text.Contains("تم حفظ السند رقم 42")
                            || !status.Text.Contains("لا تعِد الحفظ")
                            || status.Text.Contains("تعذر حفظ")
                            || (int)typeof(ReceiptVoucherForm).GetField("lastSavedVoucherId",
                                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) != 42
                            || (string)typeof(ReceiptVoucherForm).GetField("lastSavedVoucherSummary",
                                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)
                                    != "saved snapshot"
                            || before != grid.DataSource
                            || Require<AntdUI.Input>(form, "receiptVoucherAmount").Text != "")
                            throw new InvalidOperationException(
                                "Post-commit refresh failure lost the accepted voucher or reported posting failure.");
                        // The accessible description must hold the recovery guidance, and the
                        // status text wrapped to the label's width must not be taller than the
                        // label, so nothing is clipped.
                        if (!status.AccessibleDescription.Contains("أعد فتح الشاشة")
                            || TextRenderer.MeasureText(status.Text, status.Font,
                                new Size(status.Width, int.MaxValue),
                                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height
                                > status.Height)
                            throw new InvalidOperationException(
                                "Accepted voucher warning clipped or omitted recovery guidance.");
                        // At each size the warning must not overlap either neighbour: the visible
                        // content ends above the warning, and the warning ends above the toolbar.
                        foreach (Size viewport in new[] { new Size(960, 640), new Size(1366, 768) })
                        {
                            Prepare(form, viewport);
                            Rectangle warning = status.RectangleToScreen(status.ClientRectangle);
                            Rectangle actions = Require<Panel>(form, "receiptVoucherToolbar").RectangleToScreen(
                                Require<Panel>(form, "receiptVoucherToolbar").ClientRectangle);
                            ThemedDocumentViewport scroll = Require<ThemedDocumentViewport>(form, "receiptVoucherContentViewport");
                            Rectangle visibleContent = scroll.ContentViewport.RectangleToScreen(
                                scroll.ContentViewport.ClientRectangle);
                            // The grid is clipped to the viewport's visible area; when it is
                            // scrolled fully out of view the intersection is empty and its check
                            // is skipped.
                            Rectangle visibleGrid = Rectangle.Intersect(
                                grid.RectangleToScreen(grid.ClientRectangle), visibleContent);
                            if (TextRenderer.MeasureText(status.Text, status.Font,
                                new Size(status.Width, int.MaxValue),
                                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height
                                    > status.Height
                                || warning.Bottom > actions.Top
                                || visibleContent.Bottom > warning.Top
                                || (!visibleGrid.IsEmpty && visibleGrid.Bottom > warning.Top))
                                throw new InvalidOperationException(
                                    "Accepted voucher warning overlapped history/actions after resizing.");
                        }
                        // Even this successful refresh overwrites the stored id with 7, so the
                        // check that the id is 43 afterwards shows that presentation re-applies
                        // the saved id after refreshing.
                        Action refresh = () =>
                        {
                            refreshCalls++;
                            typeof(ReceiptVoucherForm).GetField("lastSavedVoucherId",
                                BindingFlags.Instance | BindingFlags.NonPublic)
                                .SetValue(form, 7);
                        };
                        bool succeeded = (bool)complete.Invoke(
                            form, new object[] { 43, "next saved snapshot", refresh });
                        // On success the status confirms voucher 43 without the warning, and the
                        // accessible description equals the status text.
                        if (!succeeded || refreshCalls != 2
                            || !status.Text.Contains("تم حفظ السند رقم 43")
                            || status.Text.Contains("لا تعِد الحفظ")
                            || status.AccessibleDescription != status.Text
                            || (int)typeof(ReceiptVoucherForm).GetField("lastSavedVoucherId",
                                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) != 43
                            || (string)typeof(ReceiptVoucherForm).GetField("lastSavedVoucherSummary",
                                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)
                                    != "next saved snapshot")
                            throw new InvalidOperationException(
                                "Successful post-commit refresh did not preserve the saved document selection.");
                        // The save button of a form built with these constructor arguments must
                        // stay disabled after a presentation.
                        if (Require<AntdUI.Button>(form, "receiptVoucherAction_Save_حفظ").Enabled)
                            throw new InvalidOperationException(
                                "Post-commit presentation enabled persistence in the mock preview.");
                    }
                }
                }
            }
            finally { Setings.Default.ThemeMode = oldTheme; using (Form f = new Form()) UiTheme.Apply(f); }
        }
        /// <summary>
        /// Sets amount and exchange-rate text and checks that the local-value field shows the dash
        /// placeholder for any unusable input and the rounded product otherwise.
        /// </summary>
        private static void VerifyReceiptVoucherConversion()
        {
            string oldTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = theme;
                    foreach (string type in new[] { "ReceiptExternal","PaymentExternal","ReceiptInternal","PaymentInternal","ReceiptMulti","PaymentMulti" })
                    {
                        using (ReceiptVoucherForm form = new ReceiptVoucherForm(type, true))
                        {
                            Prepare(form, new Size(960, 640));
                            AntdUI.Input amount = Require<AntdUI.Input>(form, "receiptVoucherAmount"), rate = Require<AntdUI.Input>(form, "receiptVoucherExchangeRate"), local = Require<AntdUI.Input>(form, "receiptVoucherLocalValue");
                            DataGridView grid = Require<DataGridView>(form, "receiptVoucherHistory"); object before = grid.DataSource;
                            // A zero rate must give the placeholder, not a value converted at rate
                            // one.
                            amount.Text = "100"; rate.Text = "0";
                            if (local.Text != "—") throw new InvalidOperationException("Invalid exchange rate must not silently convert at rate one.");
                            foreach (string invalidRate in new[] { "-1", "", "not-a-rate" })
                            { rate.Text = invalidRate; if (local.Text != "—") throw new InvalidOperationException("Invalid voucher rate presented a usable amount."); }
                            // Rate 1 with 123.455 must show 123.46 in "0.##" form. The amount is
                            // written with decimal.ToString in the current culture, so the
                            // expected text uses the same separator.
                            rate.Text = "1"; amount.Text = 123.455m.ToString();
                            if (local.Text != 123.46m.ToString("0.##")) throw new InvalidOperationException("Voucher preview must use the same rounding as persistence.");
                            amount.Text = "-1"; if (local.Text != "—") throw new InvalidOperationException("Negative voucher amount presented a usable amount.");
                            // decimal.MaxValue times 2 overflows decimal; the field must show the
                            // placeholder instead of an exception or a partial value.
                            amount.Text = decimal.MaxValue.ToString(); rate.Text = "2"; if (local.Text != "—") throw new InvalidOperationException("Voucher conversion overflow must remain an invalid input state.");
                            // 1250.50 × 3 = 3751.50, shown as "3751.5" by "0.##". A valid value
                            // must appear again after the invalid states, and the history binding
                            // must be unchanged.
                            amount.Text = "1250.50"; rate.Text = "3"; if (local.Text != 3751.5m.ToString("0.##") || before != grid.DataSource) throw new InvalidOperationException("Voucher conversion did not recover or changed history.");
                        }
                    }
                }
            }
            finally { Setings.Default.ThemeMode = oldTheme; using (Form f = new Form()) UiTheme.Apply(f); }
        }
        /// <summary>
        /// Writes 2 themes × 2 font sizes × 2 focus states = 8 PNG files into the directory, which
        /// is created if missing.
        /// </summary>
        public static void RenderReceiptSidebarPreviews(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Preview directory required.");
            Directory.CreateDirectory(directory);
            string oldTheme = Setings.Default.ThemeMode;
            BindingFlags instance = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                // The using order disposes the form before both fonts, so the fonts given to its
                // labels stay valid for the form's whole life.
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool enlargedMetrics in new[] { false, true })
                        using (Font normalFont = AppFonts.Create(15.75f))
                        using (Font enlargedFont = AppFonts.Create(27f))
                        using (ReceiptVoucherForm form = new ReceiptVoucherForm("ReceiptExternal", true))
                        {
                            // The form already exists when ThemeMode changes here, so the theme
                            // and direction are applied to it directly.
                            Setings.Default.ThemeMode = theme; UiTheme.Apply(form); UiDirection.Apply(form, false);
                            form.ApplyReceiptCurrencyPresentation(false);
                            form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000); form.Show();
                            Application.DoEvents();
                            // The enlarged case pairs larger fonts with a smaller 960×600 window,
                            // the tightest layout; the default case uses 1366×768.
                            OwnedTestWindowViewport.ResizeOuter(form, enlargedMetrics ? new Size(960, 600) : new Size(1366, 768));
                            // Single() throws unless the shell has exactly one FlowLayoutPanel
                            // child, which is passed on as the action panel.
                            FlowLayoutPanel actions = Require<TableLayoutPanel>(form, "receiptVoucherForm").Controls.OfType<FlowLayoutPanel>().Single();
                            // Selecting Cheque comes before looking up the cheque panel below.
                            typeof(ReceiptVoucherForm).GetMethod("SetPaymentMethod", instance).Invoke(form, new object[] { "Cheque", actions });
                            Panel panel = Require<Panel>(form, "receiptVoucherChequePanel");
                            // In the enlarged case the title label gets the 27-point font and
                            // every other label the 15.75-point font.
                            if (enlargedMetrics) foreach (Label label in panel.Controls.OfType<Label>())
                                label.Font = label.Name == "receiptVoucherChequeTitle" ? enlargedFont : normalFont;
                            ThemedDocumentViewport sideScroll = Require<ThemedDocumentViewport>(form, "receiptVoucherSideViewport");
                            foreach (bool focused in new[] { false, true })
                            {
                                // The start image resets the side scroll; the bank image focuses
                                // the bank text box instead, and DoEvents lets the form react
                                // before the capture.
                                if (focused) Require<TextBox>(form, "receiptVoucherChequeBank").Focus(); else sideScroll.ResetScroll();
                                Application.DoEvents();
                                // The file name is theme, size and focus joined by hyphens, for
                                // example "Dark-enlarged-bank.png".
                                using (Bitmap bmp = new Bitmap(form.Width, form.Height))
                                { form.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size)); bmp.Save(Path.Combine(directory, theme + "-" + (enlargedMetrics ? "enlarged" : "default") + "-" + (focused ? "bank" : "start") + ".png"), System.Drawing.Imaging.ImageFormat.Png); }
                            }
                        }
            }
            finally { Setings.Default.ThemeMode = oldTheme; }
            // Printed only after all eight images are saved; any exception above skips it.
            Console.WriteLine("PASS eight cheque-sidebar software-rendered previews; dummy data, no SQL/native input/DPI/printer claim.");
        }
    }
}
