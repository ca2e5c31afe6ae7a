/*
 * Self-tests for the medicine form's asynchronous behaviour, driven against a
 * PendingMedicineService whose reads, barcode and create calls stay open until the test completes
 * them by hand. Each check runs for both themes and both languages, restarting SessionContext to
 * start a new login and then completing the old results late. The form must reject rows, options,
 * barcodes, copies, confirmations and writes from the old login, keep drafts only within one
 * login, and keep the UI message loop running. Private handlers and protected key and closing
 * hooks are reached through reflection, and the theme setting and session are restored in finally
 * blocks.
 */
using AntdUI;
using PharmacyManagement.Application;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks that every result or action tied to an earlier login is dropped. Calling
        /// SessionContext.Start again, even with the same user values, counts as a new login in
        /// these checks. The service's pending lists fill one entry per reload, so indexes 0 to 4
        /// follow the order of the ReloadDirectoryAsync calls below.
        /// </summary>
        private static void VerifyMedicineSessionRevisions()
        {
            // Saved so the finally block can put back the user's theme after the loop has switched
            // it.
            string previousTheme = Properties.Setings.Default.ThemeMode;
            BindingFlags privateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        // Each theme and language pass gets its own session and service, so the
                        // service's counters and pending lists start empty.
                        SessionContext.Start("medicine-test", "Manager", "MED-E");
                        PendingMedicineService service = new PendingMedicineService();
                        // When set, the confirmation callback starts a new login while the dialog
                        // is open, to test a session change during confirmation.
                        bool changeDuringConfirmation = false;
                        int confirmations = 0;
                        string copiedRow = null;
                        // The two callbacks stand in for the confirmation dialog and the
                        // clipboard: confirmation is counted and always accepted, and the copied
                        // text is captured in copiedRow.
                        using (Medicine currentMedicine = new Medicine(
                            false, english, service,
                            () =>
                            {
                                confirmations++;
                                if (changeDuringConfirmation)
                                    SessionContext.Start("medicine-test", "Manager", "MED-E");
                                return true;
                            },
                            text => copiedRow = text,
                            null))
                        {
                            Prepare(currentMedicine, new Size(960, 640));
                            // Reading Handle forces the window handle to exist, which the form's
                            // UI-thread continuations and BeginInvoke depend on.
                            IntPtr handle = currentMedicine.Handle;
                            DataGridView table = Require<DataGridView>(currentMedicine, "MedicineGV");
                            ComboBox company = Require<ComboBox>(currentMedicine, "SelectCompany");
                            TextBox medicineName = Require<TextBox>(currentMedicine, "MedicineTb");
                            // Mixed Arabic and Latin text and a barcode with leading zeros let the
                            // copy and field checks catch any reformatting of raw values.
                            MedicineRecord row = new MedicineRecord
                            {
                                MedName = "باراسيتامول 500 mg", Barcode = "00000912",
                                BuyingPrice = 100, SellingPrice = 150, Quantity = 5,
                                ProductionDate = DateTime.Today, ExpiryDate = DateTime.Today.AddYears(1),
                                CompanyName = "شركة Pharma"
                            };
                            // Completes both the medicine and company reads of the reload at the
                            // given index with this single row, so one call finishes one whole
                            // reload.
                            Action<int> completeOptions = index =>
                            {
                                service.Medicines[index].SetResult(new[] { row });
                                service.Companies[index].SetResult(new[] { row.CompanyName });
                            };
                            // The session is restarted after the read begins and before its
                            // results arrive, so the completed read at index 0 belongs to a login
                            // that has ended and must show nothing.
                            Task<bool> oldRead = currentMedicine.ReloadDirectoryAsync();
                            SessionContext.Start("medicine-test", "Manager", "MED-E");
                            completeOptions(0);
                            FinishMovementRead(oldRead);
                            if (table.Rows.Count != 0 || company.Items.Count != 0)
                                throw new Exception("Medicine directory accepts previous login generation rows/options.");
                            // A new read under the current login (index 1) must fill exactly one
                            // row and one company option, showing the form recovers after dropping
                            // a stale read.
                            Task<bool> freshRead = currentMedicine.ReloadDirectoryAsync();
                            completeOptions(1);
                            FinishMovementRead(freshRead);
                            if (table.Rows.Count != 1 || company.Items.Count != 1)
                                throw new Exception("Medicine fresh directory cannot recover.");
                            // PopulateFieldsFromRow is private, so it is invoked through
                            // reflection with row index 0 to load the grid row into the editor.
                            currentMedicine.GetType().GetMethod("PopulateFieldsFromRow", privateInstance)
                                .Invoke(currentMedicine, new object[] { 0 });
                            if (medicineName.Text != row.MedName)
                                throw new Exception("Medicine current selection changed raw text.");
                            // OnKeyDown is protected on DataGridView, so reflection sends Ctrl+C
                            // straight to the grid as if the key had been pressed.
                            KeyEventArgs copyShortcut = new KeyEventArgs(Keys.Control | Keys.C);
                            typeof(DataGridView).GetMethod("OnKeyDown", privateInstance)
                                .Invoke(table, new object[] { copyShortcut });
                            // The expected clipboard line is tab separated: prices and quantity as
                            // plain integers, dates as yyyy-MM-dd, and the barcode with its
                            // leading zeros, for example 00000912 rather than 912.
                            string expectedCopy = string.Join("\t",
                                row.MedName, row.Barcode, "100", "150", "5",
                                row.ProductionDate.ToString("yyyy-MM-dd"),
                                row.ExpiryDate.ToString("yyyy-MM-dd"), row.CompanyName);
                            if (copiedRow != expectedCopy || !copyShortcut.Handled)
                                throw new Exception("Medicine guarded copy altered raw values/leading zeros.");
                            // The editor is cleared first so that the Enter check below can only
                            // pass if Enter reloads the current row.
                            medicineName.Clear();
                            KeyEventArgs enterShortcut = new KeyEventArgs(Keys.Enter);
                            typeof(DataGridView).GetMethod("OnKeyDown", privateInstance)
                                .Invoke(table, new object[] { enterShortcut });
                            if (medicineName.Text != row.MedName || !enterShortcut.Handled)
                                throw new Exception("Medicine Enter did not load current row.");

                            // A barcode request that is still open when the login changes must not
                            // write OLD-BARCODE into the barcode input.
                            Task<bool> oldBarcode = currentMedicine.GenerateBarcodeAsync();
                            SessionContext.Start("medicine-test", "Manager", "MED-E");
                            service.PendingBarcode.SetResult("OLD-BARCODE");
                            FinishMovementRead(oldBarcode);
                            Input barcodeInput = Require<Input>(currentMedicine, "BarcodeTb");
                            if (barcodeInput.Text == "OLD-BARCODE")
                                throw new Exception("Medicine accepts previous login barcode result.");

                            // Reload index 2 loads a row into the editor, and then the session is
                            // restarted, so the editor and grid now hold data from an ended login.
                            Task<bool> currentRead = currentMedicine.ReloadDirectoryAsync();
                            completeOptions(2);
                            FinishMovementRead(currentRead);
                            currentMedicine.GetType().GetMethod("PopulateFieldsFromRow", privateInstance)
                                .Invoke(currentMedicine, new object[] { 0 });
                            SessionContext.Start("medicine-test", "Manager", "MED-E");
                            // Reset so that any copy from the stale row would show up as a
                            // non-null value.
                            copiedRow = null;
                            KeyEventArgs staleCopy = new KeyEventArgs(Keys.Control | Keys.C);
                            typeof(DataGridView).GetMethod("OnKeyDown", privateInstance)
                                .Invoke(table, new object[] { staleCopy });
                            if (copiedRow != null)
                                throw new Exception("Medicine old session row copied.");
                            // Both handlers run against the stale editor. The checks below require
                            // that neither reaches an update, a delete or the confirmation
                            // callback, and that the stale editor text and grid rows are gone.
                            currentMedicine.GetType().GetMethod("button3_Click_1", privateInstance)
                                .Invoke(currentMedicine, new object[] { null, EventArgs.Empty });
                            currentMedicine.GetType().GetMethod("button1_Click", privateInstance)
                                .Invoke(currentMedicine, new object[] { null, EventArgs.Empty });
                            if (service.Updates != 0 || service.Deletes != 0 || confirmations != 0 ||
                                medicineName.Text.Length != 0 || table.Rows.Count != 0)
                            {
                                throw new Exception("Medicine stale editor reaches mutation/confirmation or retains old data.");
                            }
                            // Reload index 3 gives a current row again, so the next delete attempt
                            // passes the session check and reaches confirmation.
                            Task<bool> opposite = currentMedicine.ReloadDirectoryAsync();
                            completeOptions(3);
                            FinishMovementRead(opposite);
                            currentMedicine.GetType().GetMethod("PopulateFieldsFromRow", privateInstance)
                                .Invoke(currentMedicine, new object[] { 0 });
                            // The confirmation callback now restarts the session and returns true.
                            // Exactly one confirmation with no delete shows that the session is
                            // checked again after the dialog closes.
                            changeDuringConfirmation = true;
                            currentMedicine.GetType().GetMethod("button1_Click", privateInstance)
                                .Invoke(currentMedicine, new object[] { null, EventArgs.Empty });
                            if (confirmations != 1 || service.Deletes != 0)
                                throw new Exception("Medicine deletes after login changes during confirmation.");
                            // The draft is typed after the login changed during confirmation, and
                            // reload index 4 must clear both the draft and the company text
                            // instead of keeping them.
                            medicineName.Text = "old draft";
                            Task<bool> thirdLogin = currentMedicine.ReloadDirectoryAsync();
                            completeOptions(4);
                            FinishMovementRead(thirdLogin);
                            if (medicineName.Text.Length != 0 || company.Text.Length != 0)
                                throw new Exception("Medicine reload restores previous login editor/company draft.");
                            currentMedicine.GetType().GetMethod("PopulateFieldsFromRow", privateInstance)
                                .Invoke(currentMedicine, new object[] { 0 });
                            // A fresh completion source keeps the create call pending, so the
                            // session can change while the write is in flight.
                            service.NextCreate = new TaskCompletionSource<MedicineRecord>();
                            currentMedicine.GetType().GetMethod("button4_Click", privateInstance)
                                .Invoke(currentMedicine, new object[] { null, EventArgs.Empty });
                            // One create shows that button4_Click reached the service. Without it
                            // the checks that follow would prove nothing.
                            if (service.Creates != 1)
                                throw new Exception("Medicine async write fixture did not begin.");
                            SessionContext.Start("medicine-test", "Manager", "MED-E");
                            service.NextCreate.SetResult(row);
                            // Polls the private saving flag with a ten-second limit. DoEvents
                            // pumps messages so the form's continuations on the UI thread can run
                            // and clear the flag.
                            DateTime writeDeadline = DateTime.UtcNow.AddSeconds(10);
                            while ((bool)typeof(Medicine).GetField("saving", privateInstance).GetValue(currentMedicine))
                            {
                                if (DateTime.UtcNow > writeDeadline)
                                    throw new Exception("Medicine write completion fixture timed out.");
                                Application.DoEvents();
                                Thread.Sleep(1);
                            }
                            // Five medicine entries means no post-save reload started after the
                            // write from the old login completed, and the editor must be empty.
                            if (service.Medicines.Count != 5 || medicineName.Text.Length != 0)
                                throw new Exception("Medicine old write completion refreshed new login or retained editor.");
                        }
                    }
                }
            }
            finally
            {
                // Runs even when a check throws, so a failed test leaves the theme setting and
                // session as they were.
                Properties.Setings.Default.ThemeMode = previousTheme;
                SessionContext.Clear();
            }
            Console.WriteLine("PASS medicine login generation: directory/options, barcode, selection/editor, confirmation and write-completion guards; both themes/languages; no SQL/native input.");
        }

        /// <summary>
        /// Runs the session checks first, then tests pending reads, writes, barcode requests,
        /// session changes, disposal and footer layout on one form per theme and language. A
        /// separate form then checks barcode cancellation on close, and the medicine management
        /// layout is checked last.
        /// </summary>
        public static void VerifyMedicineAsyncOnly()
        {
            VerifyMedicineSessionRevisions();
            string previousTheme = Properties.Setings.Default.ThemeMode;
            BindingFlags privateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        // The theme is applied to a throwaway form before the caption colours are
                        // compared with UiTheme.MutedText below.
                        using (System.Windows.Forms.Form themeHost = new System.Windows.Forms.Form()) UiTheme.Apply(themeHost);
                        SessionContext.Start("medicine-test", "Manager", "MED-E");
                        PendingMedicineService pendingService = new PendingMedicineService();
                        // Null callbacks are passed because these checks never confirm or copy.
                        using (Medicine pending = new Medicine(
                            false, english, pendingService, null, null, null))
                        {
                        Prepare(pending, new Size(960, 640));
                        IntPtr handle = pending.Handle;
                        DataGridView pendingTable = Require<DataGridView>(pending, "MedicineGV");
                        ComboBox pendingCompany = Require<ComboBox>(pending, "SelectCompany");
                        TextBox pendingName = Require<TextBox>(pending, "MedicineTb");
                        // Draft text is typed before the first read, so the checks can later
                        // confirm that completed reloads leave it alone.
                        pendingName.Text = "مسودة Pharma 500 mg";
                        pendingCompany.Text = "شركة Draft";
                        // The read is still pending, so it must not have completed on its own, and
                        // while it waits the grid and options must be empty and the save button
                        // disabled.
                        Task<bool> firstRead = pending.ReloadDirectoryAsync();
                        if (firstRead.IsCompleted || pendingTable.Rows.Count != 0 ||
                            pendingCompany.Items.Count != 0 || Require<AntdUI.Button>(pending, "button4").Enabled)
                        {
                            throw new Exception("Medicine pending read exposes stale data or does not block writes.");
                        }
                        // While busy, captions must stay enabled with the muted theme colour.
                        // Disabling them would draw them in the system grey that does not follow
                        // the dark theme.
                        foreach (string captionName in new[] { "label6", "label5", "label4", "label3",
                            "label10", "label11", "label12" })
                        {
                            System.Windows.Forms.Label caption = Require<System.Windows.Forms.Label>(pending, captionName);
                            if (!caption.Enabled || caption.ForeColor != UiTheme.MutedText)
                                throw new Exception("Medicine busy state disables captions and destroys dark-theme contrast.");
                        }
                        // A posted delegate runs during DoEvents only if the pending read left the
                        // UI thread free.
                        bool pumped = false;
                        pending.BeginInvoke((Delegate)new Action(() => pumped = true));
                        Application.DoEvents();
                        if (!pumped) throw new Exception("Medicine read blocks the UI message loop.");

                        // Starting a second reload must cancel the first, and the company read
                        // must have been given the very same token as the medicine read.
                        Task<bool> secondRead = pending.ReloadDirectoryAsync();
                        if (!pendingService.Tokens[0].IsCancellationRequested ||
                            pendingService.CompanyTokens[0] != pendingService.Tokens[0])
                        {
                            throw new Exception("Medicine directory cancellation is not shared with company options.");
                        }
                        // Only the second reload's company read completes here. Nothing may appear
                        // until its medicine read completes too.
                        pendingService.Companies[1].SetResult(new[] { "شركة Pharma" });
                        if (pendingTable.Rows.Count != 0 || pendingCompany.Items.Count != 0)
                            throw new Exception("Medicine options became partially visible before both reads completed.");
                        pendingService.Medicines[1].SetResult(new[] { new MedicineRecord
                        { MedName = "جديد Pharma 500 mg", CompanyName = "شركة Pharma" } });
                        FinishMovementRead(secondRead);
                        // The first reload's results arrive after the second has finished. Only
                        // the second reload's row and company may remain, and the typed drafts
                        // must be unchanged.
                        pendingService.Medicines[0].SetResult(new[] { new MedicineRecord { MedName = "OLD" } });
                        pendingService.Companies[0].SetResult(new[] { "OLD-COMPANY" });
                        FinishMovementRead(firstRead);
                        if (pendingTable.Rows.Count != 1 ||
                            ((MedicineRecord)pendingTable.Rows[0].DataBoundItem).MedName != "جديد Pharma 500 mg" ||
                            pendingCompany.Items.Count != 1 ||
                            pendingCompany.Items[0].ToString() != "شركة Pharma" ||
                            pendingName.Text != "مسودة Pharma 500 mg" || pendingCompany.Text != "شركة Draft")
                        {
                            throw new Exception("Medicine late response or directory refresh changed the current editor draft.");
                        }

                        ((Control)Require<Input>(pending, "BarcodeTb")).Text = "00012345";
                        ((Control)Require<Input>(pending, "BpriceTb")).Text = "10";
                        ((Control)Require<Input>(pending, "SpriceTb")).Text = "15";
                        ((Control)Require<Input>(pending, "QtTb")).Text = "0";
                        Require<DatePicker>(pending, "ProdDate").Value = DateTime.Today;
                        Require<DatePicker>(pending, "ExpDate").Value = DateTime.Today.AddYears(1);
                        pendingService.NextCreate = new TaskCompletionSource<MedicineRecord>();
                        pending.GetType().GetMethod("button4_Click", privateInstance)
                            .Invoke(pending, new object[] { null, EventArgs.Empty });
                        // While the create is pending, no reload may start yet (still two medicine
                        // entries), exactly one create has started, and the name and barcode
                        // inputs are disabled.
                        if (pendingService.Medicines.Count != 2 || pendingService.Creates != 1 ||
                            pendingName.Enabled || ((Control)Require<Input>(pending, "BarcodeTb")).Enabled)
                        {
                            throw new Exception("Pending medicine write reloads early or leaves the editor enabled.");
                        }
                        bool writePumped = false;
                        pending.BeginInvoke((Delegate)new Action(() => writePumped = true));
                        Application.DoEvents();
                        if (!writePumped) throw new Exception("Pending medicine write blocks UI messages.");
                        // OnFormClosing is invoked directly. A user close while the save is
                        // unresolved must set Cancel.
                        FormClosingEventArgs pendingClose = new FormClosingEventArgs(
                            CloseReason.UserClosing, false);
                        typeof(System.Windows.Forms.Form).GetMethod("OnFormClosing", privateInstance)
                            .Invoke(pending, new object[] { pendingClose });
                        if (!pendingClose.Cancel) throw new Exception("Medicine permits closing before the save result is known.");
                        // A second click while the create is still pending must not start another
                        // create, as the count of one checked further down shows.
                        pending.GetType().GetMethod("button4_Click", privateInstance)
                            .Invoke(pending, new object[] { null, EventArgs.Empty });
                        // Once the create completes, the form starts its post-save reload, and the
                        // loop waits until that third medicine entry appears.
                        pendingService.NextCreate.SetResult(new MedicineRecord());
                        DateTime saveDeadline = DateTime.UtcNow.AddSeconds(10);
                        while (pendingService.Medicines.Count != 3)
                        {
                            if (DateTime.UtcNow > saveDeadline)
                                throw new Exception("Medicine async write does not reach refresh.");
                            Application.DoEvents();
                            Thread.Sleep(1);
                        }
                        // Clicking save again during the post-save reload must not create again,
                        // and the refresh button must stay disabled until the reload finishes.
                        pending.GetType().GetMethod("button4_Click", privateInstance)
                            .Invoke(pending, new object[] { null, EventArgs.Empty });
                        if (pendingService.Creates != 1 ||
                            ((Control)Require<AntdUI.Button>(pending, "refreshMedicines")).Enabled)
                        {
                            throw new Exception("Medicine save can repeat while its post-save refresh is pending.");
                        }
                        // The post-save reload fails on medicines while companies succeed, so the
                        // form must show neither half.
                        pendingService.Medicines[2].SetException(new InvalidOperationException("read failure"));
                        pendingService.Companies[2].SetResult(new[] { "شركة Pharma" });
                        DateTime feedbackDeadline = DateTime.UtcNow.AddSeconds(10);
                        while ((bool)typeof(Medicine).GetField("saving", privateInstance).GetValue(pending))
                        {
                            if (DateTime.UtcNow > feedbackDeadline)
                                throw new Exception("Medicine save status timed out.");
                            Application.DoEvents();
                            Thread.Sleep(1);
                        }
                        // The status text expected for a save that succeeded when its list refresh
                        // failed, in English or Arabic.
                        string readFailure = english
                            ? "The medicine was added, but the list could not be refreshed. Choose Refresh."
                            : "تمت إضافة الدواء، لكن تعذر تحديث القائمة. اضغط تحديث.";
                        // After the failed refresh the status strip must report the save and the
                        // refresh failure, the drafts must survive, and the grid and options must
                        // stay empty.
                        if (((StatusStrip)pending.Controls["__UiStatusStrip"]).Items["__UiStatusInfo"].Text != readFailure ||
                            pendingName.Text != "مسودة Pharma 500 mg" || pendingCompany.Text != "شركة Draft" ||
                            pendingTable.Rows.Count != 0 || pendingCompany.Items.Count != 0)
                        {
                            throw new Exception("Medicine saved/read failure erased fields, exposed partial options or claimed refresh success.");
                        }
                        // A retry with empty results (index 3) must re-enable saving even though
                        // there are no rows or options.
                        Task<bool> emptyRead = pending.ReloadDirectoryAsync();
                        pendingService.Medicines[3].SetResult(new MedicineRecord[0]);
                        pendingService.Companies[3].SetResult(new string[0]);
                        FinishMovementRead(emptyRead);
                        if (!Require<AntdUI.Button>(pending, "button4").Enabled ||
                            pendingTable.Rows.Count != 0 || pendingCompany.Items.Count != 0)
                        {
                            throw new Exception("Medicine empty retry failed to recover actions.");
                        }
                        // Three window sizes, from narrow to wide, each laid out again before the
                        // bounds are checked.
                        foreach (Size size in new[] { new Size(760, 640), new Size(1024, 768), new Size(1366, 768) })
                        {
                            Prepare(pending, size);
                            pending.RefreshResponsiveLayout();
                            System.Windows.Forms.Panel footer = Require<System.Windows.Forms.Panel>(pending, "medicineActionBar");
                            AntdUI.Panel medicineEditorCard = Require<AntdUI.Panel>(pending, "medicineEditorCard");
                            AntdUI.Button[] actions = new[] { "button4", "button3", "button1", "button5",
                                "refreshMedicines", "button2" }.Select(key => Require<AntdUI.Button>(footer, key)).ToArray();
                            // The footer must end exactly at the top of the status strip, and the
                            // grid must not overlap the editor card.
                            if (footer.Bottom != pending.Controls["__UiStatusStrip"].Top ||
                                pendingTable.Bounds.IntersectsWith(((Control)medicineEditorCard).Bounds))
                            {
                                throw new Exception("Medicine status/footer or table/editor layout overlaps.");
                            }
                            foreach (AntdUI.Button button in actions)
                            {
                                // Each of the six footer actions must lie fully inside the
                                // footer's client area.
                                if (button.Left < 0 || button.Right > footer.ClientSize.Width ||
                                    button.Bottom > footer.ClientSize.Height)
                                {
                                    throw new Exception("Medicine footer clips an action at " + size);
                                }
                            }
                            // Compares every pair of actions once, with the second index starting
                            // after the first, so that no two action buttons overlap.
                            for (int first = 0; first < actions.Length; first++)
                            {
                                for (int second = first + 1; second < actions.Length; second++)
                                    if (actions[first].Bounds.IntersectsWith(actions[second].Bounds))
                                        throw new Exception("Medicine footer actions overlap.");
                            }
                            // In English, button4 must sit left of button2, and in Arabic to its
                            // right, matching left-to-right and right-to-left reading order.
                            if (english
                                ? actions[0].Left >= actions[5].Left
                                : actions[0].Left <= actions[5].Left)
                            {
                                throw new Exception("Medicine footer action reading order is not RTL/LTR.");
                            }
                        }
                        Input separateBarcodeInput = Require<Input>(pending, "BarcodeTb");
                        ((Control)separateBarcodeInput).Text = "00012345";
                        // While the barcode request is pending, the call must not have completed,
                        // and both saving and editing the barcode input must be blocked.
                        Task<bool> barcodeRead = pending.GenerateBarcodeAsync();
                        if (barcodeRead.IsCompleted || Require<AntdUI.Button>(pending, "button4").Enabled ||
                            ((AntdUI.IControl)separateBarcodeInput).Enabled)
                        {
                            throw new Exception("Barcode SQL wait blocks or leaves concurrent editing enabled.");
                        }
                        bool barcodePumped = false;
                        pending.BeginInvoke((Delegate)new Action(() => barcodePumped = true));
                        Application.DoEvents();
                        // A second request while one is open must return false at once. GetResult
                        // is called on that task directly, so the check depends on that call
                        // returning already completed.
                        if (!barcodePumped || pending.GenerateBarcodeAsync().GetAwaiter().GetResult())
                            throw new Exception("Barcode loop blocked or duplicate request accepted.");
                        // The result keeps its leading zeros, for example 0006291234567 rather
                        // than 6291234567, and completing the request must enable the barcode
                        // input again.
                        pendingService.PendingBarcode.SetResult("0006291234567");
                        FinishMovementRead(barcodeRead);
                        if (((Control)separateBarcodeInput).Text != "0006291234567" ||
                            !((AntdUI.IControl)separateBarcodeInput).Enabled)
                        {
                            throw new Exception("Async barcode lost leading zero or recovery.");
                        }
                        // The user changes the barcode while the request is pending, so the late
                        // result must not overwrite the typed value.
                        Task<bool> obsoleteBarcode = pending.GenerateBarcodeAsync();
                        ((Control)separateBarcodeInput).Text = "manual-change";
                        pendingService.PendingBarcode.SetResult("obsolete");
                        FinishMovementRead(obsoleteBarcode);
                        if (((Control)separateBarcodeInput).Text != "manual-change")
                            throw new Exception("Late barcode overwrites a changed editor value.");
                        // A session change alone, before any result arrives, must cancel the
                        // barcode token and clear both the name draft and the barcode input.
                        Task<bool> staleBarcode = pending.GenerateBarcodeAsync();
                        SessionContext.Start("different-user", "Manager", "OTHER");
                        if (!pendingService.BarcodeToken.IsCancellationRequested ||
                            pendingName.Text.Length != 0 ||
                            ((Control)separateBarcodeInput).Text.Length != 0)
                        {
                            throw new Exception("Medicine session notification retained draft or barcode request before completion.");
                        }
                        pendingService.PendingBarcode.SetResult("private-barcode");
                        FinishMovementRead(staleBarcode);
                        if (((Control)separateBarcodeInput).Text == "private-barcode")
                            throw new Exception("Barcode leaked to a changed session.");
                        // Goes back to the test login so the directory checks that follow start
                        // under it.
                        SessionContext.Start("medicine-test", "Manager", "MED-E");

                        // Reload index 4 is cancelled by the session change. Both tokens must be
                        // cancelled and the grid, options and draft cleared before the results
                        // arrive.
                        Task<bool> sessionRead = pending.ReloadDirectoryAsync();
                        SessionContext.Start("different-user", "Manager", "OTHER");
                        if (!pendingService.Tokens[4].IsCancellationRequested ||
                            !pendingService.CompanyTokens[4].IsCancellationRequested ||
                            pendingTable.Rows.Count != 0 || pendingCompany.Items.Count != 0 ||
                            pendingName.Text.Length != 0)
                        {
                            throw new Exception("Medicine session notification retained directory before completion.");
                        }
                        // Late results for the cancelled reload must still be dropped after they
                        // arrive.
                        pendingService.Medicines[4].SetResult(new[] { new MedicineRecord { MedName = "PRIVATE" } });
                        pendingService.Companies[4].SetResult(new[] { "PRIVATE" });
                        FinishMovementRead(sessionRead);
                        if (pendingTable.Rows.Count != 0 || pendingCompany.Items.Count != 0 ||
                            pendingName.Text.Length != 0 || pendingCompany.Text.Length != 0)
                        {
                            throw new Exception("Medicine directory exposes a previous session's rows or draft.");
                        }
                        // The session changes before this reload starts, so starting the read must
                        // already have cleared the previous user's draft.
                        pendingName.Text = "Previous user draft";
                        SessionContext.Start("third-user", "Manager", "THIRD");
                        Task<bool> notifiedSessionRead = pending.ReloadDirectoryAsync();
                        if (pendingName.Text.Length != 0)
                            throw new Exception("A new medicine read keeps the previous completed-session draft.");
                        // Disposing the form while reload index 5 is pending must cancel both its
                        // reads. The reads are then completed so the task can finish.
                        pending.Dispose();
                        if (!pendingService.Tokens[5].IsCancellationRequested ||
                            !pendingService.CompanyTokens[5].IsCancellationRequested)
                        {
                            throw new Exception("Medicine disposal did not cancel both SQL reads.");
                        }
                        pendingService.Medicines[5].SetResult(new MedicineRecord[0]);
                        pendingService.Companies[5].SetResult(new string[0]);
                        FinishMovementRead(notifiedSessionRead);
                        }
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = previousTheme;
                SessionContext.Clear();
            }

            // A separate form with its own session checks that disposal cancels a pending barcode
            // request and that a late result is not accepted.
            SessionContext.Start("medicine-close", "Manager", "MED-C");
            try
            {
                PendingMedicineService service = new PendingMedicineService();
                using (Medicine currentMedicine = new Medicine(
                    false, false, service, null, null, null))
                {
                    Prepare(currentMedicine, new Size(960, 640));
                    IntPtr handle = currentMedicine.Handle;
                    Task<bool> barcodeRead = currentMedicine.GenerateBarcodeAsync();
                    currentMedicine.Dispose();
                    if (!service.BarcodeToken.IsCancellationRequested)
                        throw new Exception("Closing medicine form does not cancel barcode SQL read.");
                    service.PendingBarcode.SetResult("late-close");
                    FinishMovementRead(barcodeRead);
                    // A false result shows that the barcode arriving after the form closed was not
                    // applied.
                    if (barcodeRead.Result) throw new Exception("Closed medicine form accepted barcode.");
                }
            }
            finally { SessionContext.Clear(); }

            VerifyMedicineManagementLayout();
            Console.WriteLine(
                "PASS medicine directory/options async coordination, message loop, cancellation, "
                + "stale/session/draft/failure/empty/disposal, pending save guard and six footer "
                + "actions; both themes/languages; no SQL.");
        }

        /// <summary>
        /// Runs the supplier read, layout and table checks in order, then prints a single pass
        /// line.
        /// </summary>
        public static void VerifyManufacturerAsyncOnly()
        {
            VerifyManufacturerAsyncReads();
            VerifyManufacturerResponsiveLayout();
            VerifyManufacturerModernTable();
            Console.WriteLine("PASS supplier async, save feedback and responsive surfaces; no SQL.");
        }
    }
}
