/*
 * Self-test routines that drive the medicine quick-search dialog and the Billing point-of-sale
 * form against fake services whose reads stay pending until the test completes them by hand. The
 * tests then check that a new session, a superseded request, a failed or empty read, or disposal
 * leaves no stale data bound and no action wrongly enabled. Every test loops over the Light and
 * Dark themes and both text directions, and restores the theme setting and session state in a
 * finally block. VerifyBillingMedicineReads is the public entry and runs
 * VerifyBillingSessionRevisions first. Private Billing members are reached through reflection, a
 * failed check throws an Exception with a message, and each passing test prints a PASS line to the
 * console.
 */
using AntdUI;
using telvitia.Properties;
using PharmacyManagement.Application;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks that starting a new session empties MedicineQuickSearchForm in three phases.
        /// "Loaded" has results already shown, "Pending" has a search still in flight, and
        /// "Background" has shown results when the session is restarted from a worker thread. Each
        /// of the 12 theme, direction and phase combinations builds its own session, fake service
        /// and form.
        /// </summary>
        private static void VerifyQuickSearchSessionInvalidation()
        {
            // Captures the theme and the full session identity so the finally block can put the
            // process back; the loops call SessionContext.Start repeatedly, which overwrites all
            // of these.
            string previousTheme = Setings.Default.ThemeMode;
            bool wasAuthenticated = SessionContext.IsAuthenticated;
            string previousUser = SessionContext.CurrentUser;
            string previousRole = SessionContext.CurrentRole;
            string previousEmployee = SessionContext.CurrentEmployeeId;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool ltr in new[] { false, true })
                    {
                        foreach (string phase in new[] { "Loaded", "Pending", "Background" })
                        {
                            Setings.Default.ThemeMode = theme;
                            // A fresh session is started before each case so the revision read
                            // next belongs to this case alone; the third argument is the employee
                            // id, null here.
                            SessionContext.Start("quick-search-session-fixture", "Manager", null);
                            // This snapshot is what the session's validity delegate compares
                            // against. Any later Start that changes CurrentSessionRevision makes
                            // the delegate return false, even though the user name and role stay
                            // the same.
                            long revision = SessionContext.CurrentSessionRevision;
                            PendingQuickSearchService service =
                                new PendingQuickSearchService();
                            // The third constructor argument is the session object's only link to
                            // SessionContext: the search session asks it whether the captured
                            // revision is still current.
                            MedicineQuickSearchSession session =
                                new MedicineQuickSearchSession(
                                    service,
                                    new OperationActor
                                    {
                                        UserName = "quick-search-session-fixture",
                                        UserRole = "Manager"
                                    },
                                    () => SessionContext.CurrentSessionRevision == revision);
                            using (MedicineQuickSearchForm form =
                                new MedicineQuickSearchForm(string.Empty, false, ltr, session))
                            {
                                // Reading Handle forces window creation, so the form can receive
                                // posted messages and cross-thread notifications without being
                                // shown.
                                IntPtr handle = form.Handle;
                                // The fake service never completes on its own, so this task stays
                                // pending until the test calls SetResult on service.Pending[0].
                                Task read = form.RunSearchAsync();
                                DataGridView grid = Require<DataGridView>(form, "quickSearchResults");
                                AntdUI.Button select = Require<AntdUI.Button>(form, "quickSearchSelect");
                                // For Loaded and Background, the first search is completed with
                                // one item before invalidation, so there are visible results to
                                // clear. For Pending, it is left open so the invalidation hits an
                                // in-flight request.
                                if (phase != "Pending")
                                {
                                    service.Pending[0].SetResult(
                                        (IReadOnlyList<MedicineSearchItem>)
                                        new List<MedicineSearchItem>
                                        {
                                            new MedicineSearchItem { MedName = "Fixture 500 mg" }
                                        }.AsReadOnly());
                                    // The test waits on PumpBarcodeUntil with a completion
                                    // predicate before observing the task, so the continuation
                                    // that fills the grid gets to run on the UI thread.
                                    PumpBarcodeUntil(() => read.IsCompleted,
                                        "Quick search fixture did not load.");
                                    // GetResult rethrows any exception from the search, so a
                                    // failing search surfaces here as a test failure.
                                    read.GetAwaiter().GetResult();
                                    // A bound grid and an enabled Select button prove the fixture
                                    // reached a selectable state; without this, the later
                                    // cleared-state checks would pass trivially.
                                    if (grid.DataSource == null || !select.Enabled)
                                        throw new Exception(
                                            "Quick search session fixture was not selectable.");
                                }
                                if (phase == "Background")
                                {
                                    // Starting the session on a thread-pool thread sends the
                                    // change notification from off the UI thread. The test then
                                    // pumps until the grid is unbound and Select is disabled, so
                                    // the form must bring the clearing back to its own thread.
                                    Task.Run(() =>
                                    {
                                        SessionContext.Start(
                                            "quick-search-session-fixture",
                                            "Manager", null);
                                    }).GetAwaiter().GetResult();
                                    PumpBarcodeUntil(() => grid.DataSource == null
                                            && !select.Enabled,
                                        "Background session notification did not clear "
                                        + "displayed quick search.");
                                }
                                else
                                {
                                    // Same user and role as before, but a new start: only the
                                    // revision differs, and that is what the form has to react to.
                                    SessionContext.Start(
                                        "quick-search-session-fixture",
                                        "Manager", null);
                                }
                                // In every phase, nothing may remain bound, selectable, or already
                                // chosen in SelectedMedicine after invalidation.
                                if (grid.DataSource != null || select.Enabled
                                    || form.SelectedMedicine != null)
                                    throw new Exception(
                                        "Session notification retained quick search results.");
                                if (phase == "Pending")
                                {
                                    // The in-flight request's token must be cancelled by the
                                    // notification itself, before its result ever arrives.
                                    if (!service.Tokens[0].IsCancellationRequested)
                                        throw new Exception("Session notification did not "
                                            + "cancel pending quick search.");
                                    // The late result is still delivered, to prove that a response
                                    // arriving after invalidation is discarded rather than bound.
                                    service.Pending[0].SetResult(
                                        (IReadOnlyList<MedicineSearchItem>)
                                        new List<MedicineSearchItem>
                                        {
                                            new MedicineSearchItem { MedName = "late" }
                                        }.AsReadOnly());
                                    PumpBarcodeUntil(() => read.IsCompleted,
                                        "Cancelled quick search did not finish.");
                                    read.GetAwaiter().GetResult();
                                    if (grid.DataSource != null || select.Enabled)
                                        throw new Exception("Late search repopulated "
                                            + "invalidated context.");
                                }
                                // Each request to the fake adds one entry to Pending, so any
                                // growth during this retry means the invalidated session reached
                                // the service again.
                                int requests = service.Pending.Count;
                                form.RunSearchAsync().GetAwaiter().GetResult();
                                if (service.Pending.Count != requests)
                                    throw new Exception("Invalidated search reached "
                                        + "service on retry.");
                            }
                            // Reaching this line means every check for this theme, direction and
                            // phase passed.
                            Console.WriteLine("PASS immediate quick search session "
                                + "invalidation: " + theme + "/" + (ltr ? "LTR" : "RTL")
                                + "/" + phase + "; controlled context/fake service.");
                        }
                    }
                }
            }
            finally
            {
                // An active session is restored by starting it again with the saved user, role and
                // employee; otherwise the context is cleared.
                Setings.Default.ThemeMode = previousTheme;
                if (wasAuthenticated)
                    SessionContext.Start(previousUser, previousRole, previousEmployee);
                else
                    SessionContext.Clear();
            }
        }

        // Two sign-ins with the same account and employee can produce identical
        // user/role/employee values.  A result from the first login must not be
        // accepted by the second one.
        private static void VerifyBillingSessionRevisions()
        {
            // Only the theme is saved here; the finally block clears the session instead of
            // restoring an earlier one.
            string previousTheme = Setings.Default.ThemeMode;
            // Billing's grid setup, selection flag, stock preview and money formatter are private,
            // so they are reached through reflection with these flags. GetMethod or GetField
            // returns null for a renamed member, and the chained Invoke, SetValue or GetValue then
            // throws.
            BindingFlags privateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool ltr in new[] { false, true })
                    {
                        // Six read kinds times two themes times two directions gives 24 cases.
                        // "Currency" leaves the currency read pending across the relogin;
                        // "FrozenCurrency" completes it under the first login.
                        foreach (string readKind in new[] { "Names", "Selection", "Barcode", "Cart",
                                                             "Currency", "FrozenCurrency" })
                        {
                            Setings.Default.ThemeMode = theme;
                            SessionContext.Start("pos-revision", "Manager", "POS-E");
                            PendingPosMedicineService service = new PendingPosMedicineService();
                            PendingPosBarcodeService barcodes = new PendingPosBarcodeService();
                            PendingPosCurrencyService currencies = new PendingPosCurrencyService();
                            // Both currency kinds pass a null symbol delegate, so the currency
                            // must come from the currency service. The other kinds get a delegate
                            // that always returns the same symbol.
                            bool frozen = readKind == "Currency" || readKind == "FrozenCurrency";
                            using (Billing form = new Billing(false, ltr, service,
                                frozen ? null : (Func<string>)(() => "ر.ي"), barcodes, currencies))
                            {
                                Prepare(form, new Size(960, 640));
                                IntPtr handle = form.Handle;
                                // Builds the invoice grid columns so the draft row can be added by
                                // position, with TotalAmount addressable by name later.
                                typeof(Billing).GetMethod("InitializeBillingGrid",
                                    privateInstance).Invoke(form, null);
                                DataGridView grid = Require<DataGridView>(form, "BillingGV");
                                // A one-line draft whose TotalAmount is 75 (3 x 25) is the invoice
                                // that reauthentication must leave untouched.
                                grid.Rows.Add("DRAFT-1", "مسودة 500 mg", 25, 3, 75);
                                ComboBox combo = Require<ComboBox>(form, "MediComboCb");
                                // The private flag is set to true only for the programmatic
                                // SelectedIndex change and reset right after, so the form's
                                // handling of that flag applies to this selection alone.
                                typeof(Billing).GetField("medicineBarcodeApplyingSelection",
                                    privateInstance).SetValue(form, true);
                                combo.Items.Add("دواء 500 mg");
                                combo.SelectedIndex = 0;
                                typeof(Billing).GetField("medicineBarcodeApplyingSelection",
                                    privateInstance).SetValue(form, false);
                                // Quantity, barcode and a stock preview of 20 give every read kind
                                // the inputs it needs. The non-null preview also lets the
                                // Selection case see whether it was cleared.
                                Control quantity = Require<Control>(form, "txtQuantity");
                                quantity.Text = "2";
                                Input barcode = Require<Input>(form, "txtBarcode");
                                barcode.Text = "000123";
                                typeof(Billing).GetField("selectedStockPreview",
                                    privateInstance).SetValue(form, 20);
                                // Each kind starts exactly one read through the matching form
                                // method; both currency kinds use LoadCurrencySnapshotAsync.
                                Task<bool> read;
                                switch (readKind)
                                {
                                    case "Names":
                                        read = form.LoadMedicineNamesAsync();
                                        break;
                                    case "Selection":
                                        read = form.RefreshSelectedMedicineAsync();
                                        break;
                                    case "Barcode":
                                        read = form.TrySelectMedicineByBarcodeAsync();
                                        break;
                                    case "Cart":
                                        read = form.AddMedicineToCartAsync();
                                        break;
                                    default:
                                        read = form.LoadCurrencySnapshotAsync();
                                        break;
                                }
                                // A read that completed synchronously never saw the relogin, so
                                // the case would prove nothing.
                                if (read.IsCompleted)
                                    throw new Exception(readKind +
                                        " did not reach controlled pending read.");
                                // The currency is accepted under the first login, so the relogin
                                // must invalidate an already-applied currency rather than a
                                // pending one.
                                if (readKind == "FrozenCurrency")
                                {
                                    currencies.Pending[0].SetResult(
                                        PosCurrency("YER", "ر.ي"));
                                    FinishMovementRead(read);
                                    if (!read.Result)
                                        throw new Exception("Initial currency was "
                                            + "not accepted.");
                                }
                                // Clear followed by Start with identical user, role and employee
                                // is the same-user relogin; only the session revision tells the
                                // two logins apart.
                                SessionContext.Clear();
                                SessionContext.Start("pos-revision", "Manager", "POS-E");
                                // Each pending read is now completed with plausible first-login
                                // data, and FrozenCurrency has nothing left pending. Selection and
                                // Cart complete the newest entry in Lookups, the one their read
                                // just added.
                                switch (readKind)
                                {
                                    case "Names":
                                        service.NameDirectories[0].SetResult(
                                            (IReadOnlyList<string>)new[] { "OLD SESSION" });
                                        break;
                                    case "Selection":
                                    case "Cart":
                                        service.Lookups[service.Lookups.Count - 1]
                                            .SetResult(PosMedicine("دواء 500 mg", 20, 25));
                                        break;
                                    case "Barcode":
                                        barcodes.Pending[0].SetResult(
                                            new MedicineMatch("دواء 500 mg", "000123"));
                                        break;
                                    case "Currency":
                                        currencies.Pending[0].SetResult(
                                            PosCurrency("YER", "ر.ي"));
                                        break;
                                }
                                FinishMovementRead(read);
                                // Every kind except FrozenCurrency must report false for its stale
                                // result; FrozenCurrency's read was already checked as true before
                                // the relogin.
                                if (readKind != "FrozenCurrency" && read.Result)
                                    throw new Exception(readKind + " accepted a result "
                                        + "from a previous login of the same user.");
                                // The draft must still be exactly one row totalling 75, whichever
                                // read was rejected.
                                if (grid.Rows.Count != 1
                                    || Convert.ToInt32(grid.Rows[0].Cells["TotalAmount"].Value) != 75)
                                    throw new Exception(readKind + " changed the existing "
                                        + "invoice draft during reauthentication.");
                                // After a rejected add, refresh, back and quantity must be usable
                                // again while Save stays disabled, so the user can recover but
                                // cannot persist.
                                if (readKind == "Cart")
                                {
                                    if (!Require<AntdUI.Button>(form, "billingRefreshMedicines").Enabled
                                        || !Require<AntdUI.Button>(form, "btnBack").Enabled
                                        || !Require<Control>(form, "txtQuantity").Enabled
                                        || Require<AntdUI.Button>(form, "btnSaveOnly").Enabled)
                                        throw new Exception("Changed cart session leaves "
                                            + "no safe navigation/refresh or enables "
                                            + "persistence.");
                                }
                                // The stale name directory must not populate the combo.
                                if (readKind == "Names" && combo.Items.Count != 0)
                                    throw new Exception("Old login medicine names remain "
                                        + "selectable.");
                                // A rejected stock lookup must reset the preview field from 20 to
                                // null.
                                if (readKind == "Selection"
                                    && typeof(Billing).GetField("selectedStockPreview",
                                        privateInstance).GetValue(form) != null)
                                    throw new Exception("Old login stock preview remains "
                                        + "available.");
                                // A stale barcode match must neither select the combo item nor
                                // start a stock lookup, which would add an entry to
                                // service.Lookups.
                                if (readKind == "Barcode"
                                    && (combo.SelectedIndex != -1
                                        || service.Lookups.Count != 0))
                                    throw new Exception("Old login barcode launched a new "
                                        + "stock read or selected a medicine.");
                                // For both currency kinds, the first login's currency must stop
                                // showing in formatted amounts, and building a sales request must
                                // be refused.
                                if (frozen)
                                {
                                    // FormatMoney is invoked with 75m; if the text still ends with
                                    // the first login's symbol, that currency survived the
                                    // relogin.
                                    if (Convert.ToString(typeof(Billing).GetMethod(
                                        "FormatMoney",
                                        privateInstance).Invoke(form, new object[] { 75m }))
                                        .EndsWith("ر.ي"))
                                        throw new Exception(readKind +
                                            " currency identity survived the old login.");
                                    bool persistCurrencyRejected = false;
                                    try
                                    {
                                        // Only whether this call raises InvalidOperationException
                                        // is checked; any other exception type escapes and fails
                                        // the whole test.
                                        form.CreateSalesIssueRequest("0", "عميل",
                                            "000000000", "", 75m, "cashier",
                                            DateTime.Today, "");
                                    }
                                    catch (InvalidOperationException)
                                    {
                                        persistCurrencyRejected = true;
                                    }
                                    if (!persistCurrencyRejected)
                                        throw new Exception(readKind + " can prepare "
                                            + "persistence with previous-login currency.");
                                    // Only the pending-currency case checks recovery: a fresh load
                                    // under the new login completes through Pending[1], the second
                                    // request, and must be accepted.
                                    if (readKind == "Currency")
                                    {
                                        Task<bool> recovery = form.LoadCurrencySnapshotAsync();
                                        currencies.Pending[1].SetResult(
                                            PosCurrency("YER", "ر.ي"));
                                        FinishMovementRead(recovery);
                                        if (!recovery.Result)
                                            throw new Exception("New login cannot recover "
                                                + "a rejected pending currency read.");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                SessionContext.Clear();
                Setings.Default.ThemeMode = previousTheme;
            }
            // Printed once, after all 24 cases pass.
            Console.WriteLine("PASS POS same-user login revision: names, stock selection, "
                + "barcode, cart, pending/frozen currency; existing draft preserved; "
                + "both themes/languages; controlled asynchronous providers, no SQL "
                + "writes/native keys.");
        }

        /// <summary>
        /// Runs the same-user relogin test first, then drives one Billing form per theme and
        /// direction through these steps in order: name loading, selection, cart add, a quantity
        /// edit during an add, a directory failure, footer layout, an empty directory, a session
        /// switch and disposal. Indexes 0 to 5 into NameDirectories and NameTokens follow the six
        /// name loads in that order, so adding or removing a load shifts them.
        /// </summary>
        public static void VerifyBillingMedicineReads()
        {
            VerifyBillingSessionRevisions();
            string previousTheme = Setings.Default.ThemeMode;
            BindingFlags privateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool ltr in new[] { false, true })
                    {
                        Setings.Default.ThemeMode = theme;
                        SessionContext.Start("pos-read", "Manager", "POS-E");
                        PendingPosMedicineService service = new PendingPosMedicineService();
                        // The barcode and currency services are null and the symbol is fixed, so
                        // only medicine name and stock reads are exercised here.
                        using (Billing form = new Billing(false, ltr, service,
                            () => "ر.ي", (IMedicineSearchService)null, (ICurrencyReadService)null))
                        {
                            Prepare(form, new Size(1024, 768));
                            IntPtr handle = form.Handle;
                            typeof(Billing).GetMethod("InitializeBillingGrid",
                                privateInstance).Invoke(form, null);
                            ComboBox combo = Require<ComboBox>(form, "MediComboCb");
                            DataGridView grid = Require<DataGridView>(form, "BillingGV");
                            Control quantity = Require<Control>(form, "txtQuantity");
                            AntdUI.Button add = Require<AntdUI.Button>(form, "btnAddToCart");

                            // Two back-to-back loads: the second must cancel the first's token,
                            // and while they are pending the combo and Add button stay disabled.
                            Task<bool> firstDirectory = form.LoadMedicineNamesAsync();
                            Task<bool> secondDirectory = form.LoadMedicineNamesAsync();
                            if (!service.NameTokens[0].IsCancellationRequested
                                || combo.Enabled || add.Enabled)
                                throw new Exception("POS pending names do not cancel/guard actions.");
                            // Posting a delegate with BeginInvoke and running DoEvents shows that
                            // the pending wait does not block the message loop.
                            bool pumped = false;
                            form.BeginInvoke(new Action(() => pumped = true));
                            System.Windows.Forms.Application.DoEvents();
                            if (!pumped)
                                throw new Exception("POS directory wait blocks UI messages.");
                            // The newer request completes first, then the older one returns "OLD"
                            // late. The combo must hold only the two newer names, which proves the
                            // superseded result is dropped.
                            service.NameDirectories[1].SetResult(
                                (IReadOnlyList<string>)new[] { "ألف Pharma 500 mg", "باء Pharma 250 mg" });
                            FinishMovementRead(secondDirectory);
                            service.NameDirectories[0].SetResult(
                                (IReadOnlyList<string>)new[] { "OLD" });
                            FinishMovementRead(firstDirectory);
                            if (combo.Items.Count != 2 || combo.Items.Contains("OLD")
                                || !combo.Enabled || add.Enabled)
                                throw new Exception("POS old names leaked or selection action "
                                    + "enabled without a selected record.");
                            // Loading names must not auto-select or prefill the search box.
                            if (combo.Text.Length != 0 || combo.SelectedIndex != -1)
                                throw new Exception("POS search must start empty after loading medicines.");

                            // Selecting item 0 and then item 1 starts two stock lookups. Each
                            // index is taken right after its start, because the fake appends one
                            // request per lookup.
                            combo.SelectedIndex = 0;
                            Task<bool> firstLookup = form.RefreshSelectedMedicineAsync();
                            int first = service.Lookups.Count - 1;
                            combo.SelectedIndex = 1;
                            Task<bool> secondLookup = form.RefreshSelectedMedicineAsync();
                            int second = service.Lookups.Count - 1;
                            // The earlier lookup's token must be cancelled, and Add stays disabled
                            // until the current selection's stock is known.
                            if (!service.LookupTokens[first].IsCancellationRequested
                                || add.Enabled)
                                throw new Exception("POS selection does not cancel a preceding read.");
                            // The current lookup returns stock 17 at price 22, then every other
                            // lookup returns stock 11. A leaked stale response would show a
                            // preview of 11 instead of 17.
                            service.Lookups[second].SetResult(PosMedicine("باء Pharma 250 mg", 17, 22));
                            FinishMovementRead(secondLookup);
                            for (int item = 0; item < service.Lookups.Count; item++)
                                if (item != second && !service.Lookups[item].Task.IsCompleted)
                                    service.Lookups[item].SetResult(
                                        PosMedicine("ألف Pharma 500 mg", 11, 20));
                            FinishMovementRead(firstLookup);
                            // DoEvents lets any posted continuation run before the preview and Add
                            // state are inspected.
                            System.Windows.Forms.Application.DoEvents();
                            if ((int?)typeof(Billing).GetField("selectedStockPreview",
                                privateInstance).GetValue(form) != 17 || !add.Enabled)
                                throw new Exception("POS stale stock response overwrote the current selection.");

                            quantity.Text = "3";
                            // The add must issue exactly one fresh lookup of its own; this count
                            // is compared with lookupsBeforeAdd + 1 once the add completes.
                            int lookupsBeforeAdd = service.Lookups.Count;
                            Task<bool> firstAdd = form.AddMedicineToCartAsync();
                            int addRead = service.Lookups.Count - 1;
                            // While the first add is pending, a second call must return false at
                            // once. No row may appear, and Save and quantity stay disabled.
                            if (firstAdd.IsCompleted || form.AddMedicineToCartAsync().GetAwaiter().GetResult()
                                || grid.Rows.Count != 0
                                || Require<AntdUI.Button>(form, "btnSaveOnly").Enabled
                                || quantity.Enabled)
                                throw new Exception("POS cart read permits duplicate/add/save/edit while pending.");
                            pumped = false;
                            form.BeginInvoke(new Action(() => pumped = true));
                            System.Windows.Forms.Application.DoEvents();
                            if (!pumped)
                                throw new Exception("POS cart read blocks messages.");
                            // The fresh record's price of 25 overrides the 22 seen during
                            // selection. The row must show Sprice 25, Quantity 3 and TotalAmount
                            // 75 (3 x 25), and quantity must be editable again.
                            service.Lookups[addRead].SetResult(PosMedicine("باء Pharma 250 mg", 17, 25));
                            FinishMovementRead(firstAdd);
                            if (!firstAdd.Result || service.Lookups.Count != lookupsBeforeAdd + 1
                                || grid.Rows.Count != 1
                                || Convert.ToInt32(grid.Rows[0].Cells["Sprice"].Value) != 25
                                || Convert.ToInt32(grid.Rows[0].Cells["Quantity"].Value) != 3
                                || Convert.ToInt32(grid.Rows[0].Cells["TotalAmount"].Value) != 75
                                || !quantity.Enabled)
                                throw new Exception("POS fresh single read changed price/quantity/line totals or control recovery.");
                            // A successful add resets the search so the next medicine starts from
                            // an empty box.
                            if (combo.Text.Length != 0 || combo.SelectedIndex != -1)
                                throw new Exception("POS search must be empty after adding a medicine.");

                            // Item 0 is selected again and all outstanding lookups are finished,
                            // so the selection is settled before the next add.
                            combo.SelectedIndex = 0;
                            Task<bool> firstDepthRead = form.RefreshSelectedMedicineAsync();
                            int depthRead = service.Lookups.Count - 1;
                            for (int item = 0; item < service.Lookups.Count; item++)
                                if (!service.Lookups[item].Task.IsCompleted)
                                    service.Lookups[item].SetResult(
                                        PosMedicine("ألف Pharma 500 mg", 11, 20));
                            FinishMovementRead(firstDepthRead);
                            // The add starts with quantity 2, then quantity is edited to 4 before
                            // its record arrives. The add must return false and leave the grid at
                            // one row, because the edited quantity invalidates the in-flight add.
                            quantity.Text = "2";
                            Task<bool> replacementAdd = form.AddMedicineToCartAsync();
                            depthRead = service.Lookups.Count - 1;
                            quantity.Text = "4";
                            service.Lookups[depthRead]
                                .SetResult(PosMedicine("ألف Pharma 500 mg", 11, 20));
                            FinishMovementRead(replacementAdd);
                            if (replacementAdd.Result || grid.Rows.Count != 1)
                                throw new Exception("POS late item response ignored edited quantity.");

                            // A directory that throws must make the load return false, empty the
                            // combo, keep the existing invoice row and disable Add.
                            Task<bool> failedNames = form.LoadMedicineNamesAsync();
                            service.NameDirectories[2].SetException(new InvalidOperationException("offline"));
                            FinishMovementRead(failedNames);
                            if (failedNames.Result || combo.Items.Count != 0 || grid.Rows.Count != 1
                                || add.Enabled)
                                throw new Exception("POS failed directory exposes stale names or erases the invoice.");
                            // After a failure, the refresh action is the way back, so it must stay
                            // enabled.
                            if (!Require<AntdUI.Button>(form, "billingRefreshMedicines").Enabled)
                                throw new Exception("POS failed read provides no refresh action.");

                            // At three window sizes, the footer itself stays RightToLeft.No and
                            // the order is set physically: in LTR Save sits left of Preview, in
                            // RTL right of it.
                            foreach (Size area in new[] { new Size(960, 640), new Size(1024, 768), new Size(1366, 768) })
                            {
                                Prepare(form, area);
                                CommerceWorkspaceTheme.RefreshLayout(form);
                                FlowLayoutPanel footerButtons = Require<FlowLayoutPanel>(
                                    form, "flowFooterButtons");
                                AntdUI.Button refreshAction = Require<AntdUI.Button>(form, "billingRefreshMedicines");
                                AntdUI.Button save = Require<AntdUI.Button>(form, "btnSaveOnly");
                                AntdUI.Button preview = Require<AntdUI.Button>(form, "btnPreviewPrint");
                                if (footerButtons.RightToLeft != RightToLeft.No
                                    || (ltr ? save.Left >= preview.Left : save.Left <= preview.Left))
                                    throw new Exception("POS footer physical order contradicts Arabic RTL or English LTR.");
                                // The refresh button must live in the footer, sit fully inside its
                                // client area and overlap no other visible footer control.
                                if (refreshAction.Parent != footerButtons || refreshAction.Left < 0
                                    || refreshAction.Top < 0
                                    || refreshAction.Right > footerButtons.ClientSize.Width
                                    || refreshAction.Bottom > footerButtons.ClientSize.Height)
                                    throw new Exception("POS outlined refresh clips its responsive footer.");
                                foreach (Control footerControl in footerButtons.Controls)
                                    if (!ReferenceEquals(footerControl, refreshAction)
                                        && footerControl.Visible
                                        && refreshAction.Bounds.IntersectsWith(footerControl.Bounds))
                                        throw new Exception(
                                            "POS refresh overlaps another footer action.");
                            }

                            // An empty directory is still a success and re-enables the combo,
                            // which keeps it distinct from the failure above.
                            Task<bool> empty = form.LoadMedicineNamesAsync();
                            service.NameDirectories[3].SetResult((IReadOnlyList<string>)new string[0]);
                            FinishMovementRead(empty);
                            if (!empty.Result || !combo.Enabled)
                                throw new Exception("POS empty retry cannot recover.");
                            // Switching to another user while a load is pending must cancel token
                            // 4 and keep the combo empty at once; the late "PRIVATE" list must
                            // then be rejected.
                            Task<bool> hiddenSession = form.LoadMedicineNamesAsync();
                            SessionContext.Start("other-pos", "Manager", "OTHER");
                            if (!service.NameTokens[4].IsCancellationRequested
                                || combo.Items.Count != 0 || add.Enabled)
                                throw new Exception("POS session notification retained pending lookup before completion.");
                            service.NameDirectories[4].SetResult((IReadOnlyList<string>)new[] { "PRIVATE" });
                            FinishMovementRead(hiddenSession);
                            if (hiddenSession.Result || combo.Items.Count != 0 || add.Enabled)
                                throw new Exception("POS names leaked to another session.");
                            // The test user is restored before the final load so the load issues a
                            // request (token 5); disposing the form mid-load must cancel that
                            // token.
                            SessionContext.Start("pos-read", "Manager", "POS-E");
                            Task<bool> closeRead = form.LoadMedicineNamesAsync();
                            form.Dispose();
                            if (!service.NameTokens[5].IsCancellationRequested)
                                throw new Exception("POS dispose did not cancel directory SQL.");
                            // Completing the cancelled request lets the task finish after
                            // disposal; the using block then disposes the form a second time on
                            // exit.
                            service.NameDirectories[5].SetResult((IReadOnlyList<string>)new string[0]);
                            FinishMovementRead(closeRead);
                        }
                    }
                }
            }
            finally
            {
                // Restores the theme and clears the session whether the checks passed or threw.
                Setings.Default.ThemeMode = previousTheme;
                SessionContext.Clear();
            }
            Console.WriteLine("PASS POS async names/targeted selection/fresh cart record, UI message loop, cancellation/stale/session/edit guards, repeated add/save controls, raw price/quantity/totals, failure/empty/close; both themes/languages; fake services, no SQL or invoice commit.");
        }

        /// <summary>
        /// Builds a stock record with the given name, stock quantity and selling price. Buying
        /// price is 10, production date a year ago and expiry a year ahead, so the record is in
        /// date whenever the test runs.
        /// </summary>
        private static MedicineRecord PosMedicine(string name, int quantity, int price)
        {
            return new MedicineRecord
            {
                MedName = name,
                Barcode = "0006291234567",
                BuyingPrice = 10,
                SellingPrice = price,
                Quantity = quantity,
                ProductionDate = DateTime.Today.AddYears(-1),
                ExpiryDate = DateTime.Today.AddYears(1),
                CompanyName = "شركة Pharma"
            };
        }
    }
}
