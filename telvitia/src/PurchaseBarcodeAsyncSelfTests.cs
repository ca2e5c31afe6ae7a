/*
 * Drives the Purchases form offscreen through its asynchronous barcode and quantity lookups. The
 * fakes return TaskCompletionSource tasks that stay pending until the test completes them, so each
 * race happens in a fixed order with no database. Run repeats one scenario for each theme and
 * language pair. RunCase reaches private handlers and fields through reflection and swaps
 * BarcodeSessionFactory before most reads so that lookups get fresh fakes. Pump runs the message
 * loop so that work queued to the form's thread can execute while the test waits, and Check counts
 * passed assertions and throws on the first failure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using telvitia.Properties;
using PharmacyManagement.Application;

namespace telvitia
{
    // Offscreen UI test that never touches SQL.
    public static class PurchaseBarcodeAsyncSelfTests
    {
        /// <summary>
        /// Shared by all four cases and never reset, so the printed total is cumulative and a
        /// failure message gives the zero-based index of the failing assertion.
        /// </summary>
        private static int checks;

        private static void Check(bool value)
        {
            // The counter advances only after a pass, so "UI check 5" means the sixth assertion
            // failed.
            if (!value) throw new Exception("UI check " + checks);
            checks++;
        }

        private static object Field(Purchases f, string name)
        {
            // Reads a private instance field by name, so the test depends on these exact field
            // names in Purchases.
            return typeof(Purchases).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
        }

        private static void Pump(Func<bool> ready)
        {
            // Polls for up to five seconds, calling DoEvents so that queued BeginInvoke delegates
            // and pending callbacks can run on this thread.
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!ready() && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(5); }
            // A condition that is still false at the deadline becomes a failed check instead of an
            // endless wait.
            Check(ready());
        }

        public static void Run()
        {
            // The setting is global, so the finally block restores it even when a case throws.
            string original = Setings.Default.ThemeMode;
            try
            {
                // Runs four cases in this order: Light Arabic, Light English, Dark Arabic, Dark
                // English.
                foreach (string themeMode in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                {
                    Setings.Default.ThemeMode = themeMode;
                    RunCase(english);
                }
            }
            finally { Setings.Default.ThemeMode = original; }
        }

        /// <summary>
        /// Barcode search fake. FindByBarcodeAsync keeps the caller's token and returns a task that
        /// completes only when the test sets Completion. The synchronous member and the text-search
        /// member throw, so any path that uses them fails the case.
        /// </summary>
        private class Search : IMedicineSearchService
        {
            public readonly TaskCompletionSource<MedicineMatch> Completion = new TaskCompletionSource<MedicineMatch>();
            public CancellationToken Token;
            public Task<MedicineMatch> FindByBarcodeAsync(string value, OperationActor actor, CancellationToken token) { Token = token; return Completion.Task; }
            public MedicineMatch FindByBarcode(string value, OperationActor actor) { throw new Exception("Sync barcode."); }
            public Task<IReadOnlyList<MedicineSearchItem>> SearchAsync(string value, OperationActor actor, CancellationToken token) { throw new Exception("Unexpected search."); }
        }

        /// <summary>
        /// Medicine read fake. Both lookups return pending tasks that the test controls and count
        /// their calls, which lets Pump wait for a stage to start. Only FindAsync records its
        /// token.
        /// </summary>
        private class Reads : IPurchaseMedicineReadRepository
        {
            public readonly TaskCompletionSource<IReadOnlyList<string>> Names = new TaskCompletionSource<IReadOnlyList<string>>();
            public readonly TaskCompletionSource<PurchaseMedicineSnapshot> Detail = new TaskCompletionSource<PurchaseMedicineSnapshot>();
            public int NameCalls, DetailCalls;
            public CancellationToken Token;
            public Task<IReadOnlyList<string>> GetNamesAsync(string value, CancellationToken token) { NameCalls++; return Names.Task; }
            public Task<PurchaseMedicineSnapshot> FindAsync(string value, CancellationToken token) { Token = token; DetailCalls++; return Detail.Task; }
        }

        private static void RunCase(bool english)
        {
            using (Purchases f = new Purchases(true, english, null, null))
            {
                // The form sits far offscreen and fully transparent, then is shown so that its
                // controls get window handles and their events fire.
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new System.Drawing.Point(-32000, -32000);
                f.Opacity = 0;
                f.Show();
                Application.DoEvents();
                // Clears these two private flags before any handler runs, so the test starts from
                // an unsaved, non-preview state.
                typeof(Purchases).GetField("previewMode", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, false);
                typeof(Purchases).GetField("isPurchaseSaved", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, false);
                Control barcode = (Control)Field(f, "txtBarcode");
                ComboBox names = (ComboBox)Field(f, "MediComboCb");
                // Reading Handle creates the combo box window if it does not exist yet; a zero
                // handle fails the case.
                Check(names.Handle != IntPtr.Zero);
                // The form's own supplier text is reused in every fake result, so no result
                // differs from the form by supplier.
                string supplier = ((Control)Field(f, "cmbSupplier")).Text;
                Reads repo = new Reads();
                Search search = new Search();
                OperationActor actor = new OperationActor { UserName = "owned", UserRole = "Manager" };
                // The lambda captures the variables search and repo, not their values, so each
                // later reassignment changes what the next session receives.
                f.BarcodeSessionFactory = () => new PurchaseBarcodeReadSession(search,
                    new PurchaseMedicineReadService(repo, _ => true), actor, () => true);

                // Direct BeginInvoke shortcut: key down returns; UI remains responsive.
                barcode.Text = "001";
                // Invokes the private Enter handler directly; a non-null barcodeReadCancellation
                // afterwards shows that a read is in flight.
                typeof(Purchases).GetMethod("txtBarcode_KeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(f, new object[] { barcode, new KeyEventArgs(Keys.Enter) });
                Check(Field(f, "barcodeReadCancellation") != null);
                bool responsive = false;
                // If the key handler had blocked on the lookup, this queued delegate could not run
                // and Pump would time out.
                f.BeginInvoke((Action)(() => responsive = true));
                Pump(() => responsive);
                // Deterministic cancellation of the still-pending typed-name owner.
                Check((bool)typeof(Purchases).GetMethod("RejectPendingBarcodeAction", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null));
                // The status label must show the lookup-in-progress text in the current language.
                Check(((Label)Field(f, "lblStockInfo")).Text.Contains(english ? "Barcode lookup" : "جاري البحث"));
                // Editing the barcode while the read is pending must cancel the token handed to
                // the search fake.
                barcode.Text = "002";
                Check(search.Token.IsCancellationRequested);
                // Completing the search after cancellation acts as a late reply. Once the read
                // clears, the edited text must stay and the late name must not be selected.
                search.Completion.SetResult(new MedicineMatch("late", supplier));
                Pump(() => Field(f, "barcodeReadCancellation") == null);
                Check(barcode.Text == "002" && names.Text != "late");

                // Success path: the search result, then the name lookup, then the detail lookup.
                // Each stage waits on its own pending task, so Pump can show that the read stays
                // open between stages.
                search = new Search(); repo = new Reads();
                f.BarcodeSessionFactory = () => new PurchaseBarcodeReadSession(search,
                    new PurchaseMedicineReadService(repo, _ => true), actor, () => true);
                barcode.Text = "003";
                typeof(Purchases).GetMethod("txtBarcode_KeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(f, new object[] { barcode, new KeyEventArgs(Keys.Enter) });
                search.Completion.SetResult(new MedicineMatch("عربي 001", supplier));
                Pump(() => repo.NameCalls == 1);
                Check(Field(f, "barcodeReadCancellation") != null);
                repo.Names.SetResult(new[] { "عربي 001" });
                Pump(() => repo.DetailCalls == 1);
                repo.Detail.SetResult(new PurchaseMedicineSnapshot { MedicineName = "عربي 001", SupplierName = supplier, StockQuantity = 17, BuyingPrice = 5 });
                Pump(() => Field(f, "barcodeReadCancellation") == null);
                // After the full chain, the barcode box is emptied and the Arabic name is
                // selected.
                Check(barcode.Text == "" && names.Text == "عربي 001");
                // The switch to right-to-left may need further message processing, hence Pump
                // rather than a single Check.
                Pump(() => names.RightToLeft == RightToLeft.Yes);
                Check(names.SelectedItem != null && names.SelectedItem.ToString() == "عربي 001" && names.Text == "عربي 001");
                // The stock of 17 from the snapshot must appear, together with the current-stock
                // caption.
                Check(((Label)Field(f, "lblStockInfo")).Text.Contains("17"));
                Check(((Label)Field(f, "lblStockInfo")).Text.Contains(english ? "Current stock" : "المخزون الحالي"));

                // applyingBarcodeResult is raised only around adding and selecting the Latin item,
                // then lowered before the next read starts.
                typeof(Purchases).GetField("applyingBarcodeResult", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, true);
                names.Items.Add("Latin 001");
                names.SelectedIndex = 1;
                typeof(Purchases).GetField("applyingBarcodeResult", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, false);
                search = new Search(); repo = new Reads();
                f.BarcodeSessionFactory = () => new PurchaseBarcodeReadSession(search,
                    new PurchaseMedicineReadService(repo, _ => true), actor, () => true);
                barcode.Text = "direction-race";
                typeof(Purchases).GetMethod("txtBarcode_KeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(f, new object[] { barcode, new KeyEventArgs(Keys.Enter) });
                // Selecting the Latin item must flip the combo to left-to-right while the new read
                // is pending, without cancelling that read's token.
                Pump(() => names.RightToLeft == RightToLeft.No);
                Check(names.Text == "Latin 001" && Field(f, "barcodeReadCancellation") != null && !search.Token.IsCancellationRequested);
                // A text edit followed by a null match ends the read. The Arabic item is then
                // reselected under the same flag, which restores right-to-left for the next
                // section.
                barcode.Text = "direction-cancel";
                search.Completion.SetResult(null);
                Pump(() => Field(f, "barcodeReadCancellation") == null);
                typeof(Purchases).GetField("applyingBarcodeResult", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, true);
                names.SelectedIndex = 0;
                typeof(Purchases).GetField("applyingBarcodeResult", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, false);
                Pump(() => names.RightToLeft == RightToLeft.Yes);

                // All five persistence actions reject before mutation while pending.
                string[] actions = { "btnAddToPurchase_Click", "btnConfirmPurchase_Click",
                    "btnSaveOnly_Click", "btnSaveAndPrint_Click", "btnSaveAndPrintA4_Click" };
                // For each add or save handler, a fresh read is left pending and the handler is
                // invoked with empty event args. The grid row count and isPurchaseSaved must not
                // change, and SavePurchaseToDatabase must return false.
                foreach (string action in actions)
                {
                    search = new Search(); repo = new Reads();
                    f.BarcodeSessionFactory = () => new PurchaseBarcodeReadSession(search,
                        new PurchaseMedicineReadService(repo, _ => true), actor, () => true);
                    barcode.Text = "pending-" + action;
                    typeof(Purchases).GetMethod("txtBarcode_KeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(f, new object[] { barcode, new KeyEventArgs(Keys.Enter) });
                    int rows = ((DataGridView)Field(f, "PurchasesGV")).Rows.Count;
                    typeof(Purchases).GetMethod(action, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { f, EventArgs.Empty });
                    Check(((DataGridView)Field(f, "PurchasesGV")).Rows.Count == rows && !(bool)Field(f, "isPurchaseSaved"));
                    Check(!(bool)typeof(Purchases).GetMethod("SavePurchaseToDatabase", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null));
                    // Editing the text and completing with null clears the read, so the next
                    // iteration starts idle.
                    barcode.Text = "cancel"; search.Completion.SetResult(null);
                    Pump(() => Field(f, "barcodeReadCancellation") == null);
                }

                // Quantity uses the same owned assembly, cancels only quantity reads,
                // and suppresses a stale callback.
                Control quantity = (Control)Field(f, "txtQuantity");
                repo = new Reads(); search = new Search();
                f.BarcodeSessionFactory = () => new PurchaseBarcodeReadSession(search,
                    new PurchaseMedicineReadService(repo, _ => true), actor, () => true);
                // Typing a quantity sets quantityReadPending at once, before any detail lookup
                // completes.
                quantity.Text = "2";
                Check((bool)Field(f, "quantityReadPending"));
                Pump(() => repo.DetailCalls == 1);
                // A save must fail while the quantity read is pending, and the queued delegate
                // below shows the UI still responds.
                Check(!(bool)typeof(Purchases).GetMethod("SavePurchaseToDatabase", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null));
                bool quantityResponsive = false;
                f.BeginInvoke((Action)(() => quantityResponsive = true));
                Pump(() => quantityResponsive);

                // Clearing the quantity must cancel the earlier detail token, and the later reply
                // with stock 99 must leave the label exactly as it was.
                CancellationToken earlier = repo.Token;
                quantity.Text = "";
                Check(earlier.IsCancellationRequested);
                string before = ((Label)Field(f, "lblStockInfo")).Text;
                repo.Detail.SetResult(new PurchaseMedicineSnapshot { MedicineName = "عربي 001", SupplierName = supplier, StockQuantity = 99, BuyingPrice = 5 });
                Pump(() => !(bool)Field(f, "quantityReadPending"));
                Check(((Label)Field(f, "lblStockInfo")).Text == before);
                // Only repo is replaced; the lambda still reads the current search variable.
                repo = new Reads();
                f.BarcodeSessionFactory = () => new PurchaseBarcodeReadSession(search,
                    new PurchaseMedicineReadService(repo, _ => true), actor, () => true);
                // A quantity of 171 against a stock of 17 must add the large-quantity warning.
                quantity.Text = "171";
                Pump(() => repo.DetailCalls == 1);
                repo.Detail.SetResult(new PurchaseMedicineSnapshot { MedicineName = "عربي 001", SupplierName = supplier, StockQuantity = 17, BuyingPrice = 5 });
                Pump(() => !(bool)Field(f, "quantityReadPending"));
                Check(((Label)Field(f, "lblStockInfo")).Text.Contains(english ? "large" : "كبيرة"));

                repo = new Reads();
                f.BarcodeSessionFactory = () => new PurchaseBarcodeReadSession(search,
                    new PurchaseMedicineReadService(repo, _ => true), actor, () => true);
                quantity.Text = "2";
                Pump(() => repo.DetailCalls == 1);
                // With stock at int.MaxValue and a quantity of 2, the label must show the full
                // int.MaxValue digits and no large-quantity warning.
                repo.Detail.SetResult(new PurchaseMedicineSnapshot { MedicineName = "عربي 001",
                    SupplierName = supplier, StockQuantity = int.MaxValue, BuyingPrice = 5 });
                Pump(() => !(bool)Field(f, "quantityReadPending"));
                Check(!((Label)Field(f, "lblStockInfo")).Text.Contains(english ? "large" : "كبيرة"));
                string overflowInfo = ((Label)Field(f, "lblStockInfo")).Text;
                Check(overflowInfo.Contains(int.MaxValue.ToString()));
                // Clears the quantity so that no quantity read carries over into the context
                // section.
                quantity.Text = "";

                // Current type/generation does not survive a medicine-service switch.
                bool current = true; search = new Search(); repo = new Reads();
                f.BarcodeSessionFactory = () => new PurchaseBarcodeReadSession(search,
                    new PurchaseMedicineReadService(repo, _ => current), actor, () => current);
                barcode.Text = "context-old";
                typeof(Purchases).GetMethod("txtBarcode_KeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(f, new object[] { barcode, new KeyEventArgs(Keys.Enter) });
                current = false; search.Completion.SetResult(new MedicineMatch("stale-context", supplier));
                Pump(() => Field(f, "barcodeReadCancellation") == null);
                Check(barcode.Text == "context-old" && names.Text != "stale-context" && repo.NameCalls == 0);
                current = true;
                search = new Search(); repo = new Reads();
                f.BarcodeSessionFactory = () => new PurchaseBarcodeReadSession(search,
                    new PurchaseMedicineReadService(repo, _ => current), actor, () => current);
                barcode.Text = "closing";
                typeof(Purchases).GetMethod("txtBarcode_KeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(f, new object[] { barcode, new KeyEventArgs(Keys.Enter) });
                // Disposing the form while a read is pending must cancel the search token. After
                // the late reply, twenty rounds of 5 ms pumping pass, and no name lookup may
                // start.
                f.Dispose();
                Check(search.Token.IsCancellationRequested);
                search.Completion.SetResult(new MedicineMatch("closed", supplier));
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(5); }
                Check(f.IsDisposed && repo.NameCalls == 0);
            }
            // checks is printed after this case and is summed over every case run so far.
            Console.WriteLine("PASS purchase barcode async UI: " + checks + " checks; owned offscreen dialog, no SQL.");
        }
    }
}
