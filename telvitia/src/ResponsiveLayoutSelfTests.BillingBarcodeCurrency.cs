/*
 * Self-tests that drive the point-of-sale Billing form and the medicine quick-search form against
 * pending services, whose requests stay open until the test completes them by hand, so that
 * ordering, cancellation and context checks can be forced step by step. Each test runs every
 * combination of Light/Dark theme and Arabic/English, reaches private members by reflection, and
 * throws an Exception describing the first broken expectation. The pending services record each
 * request in call order, so list indices such as Pending[3] or Tokens[5] name the fourth or sixth
 * request. The theme setting and SessionContext are shared process state, and both tests restore
 * them in finally blocks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Reflection;
using AntdUI;
using DataGridView = System.Windows.Forms.DataGridView;
using DataGridViewAutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode;
using ComboBox = System.Windows.Forms.ComboBox;
using Label = System.Windows.Forms.Label;
using Button = AntdUI.Button;
using FormClosingEventArgs = System.Windows.Forms.FormClosingEventArgs;
using DataGridViewCellValueEventArgs = System.Windows.Forms.DataGridViewCellValueEventArgs;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks the currency snapshot lifecycle of Billing: no read at construction, blocked
        /// requests and cart adds while currency is unknown, null and failed reads, overlapping
        /// reads, one cached identity per draft, request mapping, connection and session guards,
        /// printed currency precedence, reset for a new draft, and cancellation on dispose.
        /// </summary>
        public static void VerifyBillingCurrencySnapshot()
        {
            // Saved so the finally block can put back the user's theme after the loop has switched
            // it.
            string originalTheme = Properties.Setings.Default.ThemeMode;
            // Every reflective lookup in this test targets private instance members of Billing, so
            // one flag set serves them all.
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                // Four runs in total: Light Arabic, Light English, Dark Arabic, Dark English, each
                // on a new form and new pending services.
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool english in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        // The session is started before the form exists, because the guard checks
                        // later compare against this user and employee and switch away from them.
                        SessionContext.Start("currency-pos", "Manager", "POS-E");
                        var reads = new PendingPosCurrencyService();
                        var medicines = new PendingPosMedicineService();
                        // The currency service goes in the last constructor position here, while
                        // the barcode test passes a currency text function and its barcode service
                        // in the fourth and fifth positions.
                        using (var form = new Billing(false, english, medicines, null, null, reads))
                        {
                            Prepare(form, new Size(960, 640));
                            // Reading Handle creates the window handle, which BeginInvoke needs
                            // later when the test checks that pending waits do not block the
                            // message loop.
                            _ = form.Handle;
                            // The grid columns must exist before a row can be added, so the
                            // private initializer is run by hand.
                            typeof(Billing).GetMethod("InitializeBillingGrid", flags)!.Invoke(form, null);
                            DataGridView grid = Require<DataGridView>(form, "BillingGV");
                            // A draft row with unit price 25, quantity 3 and line total 75 (25 ×
                            // 3); the request mapping check later expects exactly these raw values
                            // back.
                            grid.Rows.Add("DRAFT-1", "دواء 500 mg", 25, 3, 75);
                            Label money = Require<Label>(form, "lblStockStatus");
                            // Calls the private FormatMoney again on each use, so every assertion
                            // sees the form's current currency state and not a cached string.
                            Func<string> formatted = () => Convert.ToString(typeof(Billing).GetMethod("FormatMoney", flags)!.Invoke(form, new object[] { 75m }))!;
                            // An empty Pending list proves the constructor and the first format
                            // started no currency read, so the form is expected to show the
                            // unavailable text instead of a unit.
                            if (reads.Pending.Count != 0 || !formatted().Contains(english ? "Currency unavailable" : "عملة غير متاحة"))
                                throw new Exception("POS constructor/format invented currency or performed SQL.");
                            bool synchronousRequestBlocked = false;
                            // While currency is unknown, building a sales request must throw
                            // InvalidOperationException; any other outcome counts as failure.
                            try { form.CreateSalesIssueRequest("0", "عميل", "000000000", "", 75m, "cashier", DateTime.Today, ""); }
                            catch (InvalidOperationException) { synchronousRequestBlocked = true; }
                            if (!synchronousRequestBlocked) throw new Exception("POS can build persistence request before currency is known.");
                            // The cart add must return false and must not reach the medicine
                            // lookup, so Lookups stays empty.
                            if (form.AddMedicineToCartAsync().GetAwaiter().GetResult() || medicines.Lookups.Count != 0)
                                throw new Exception("Unknown currency allows cart quote/add.");

                            // First read (index 0) answers null; the load must report false, keep
                            // the one draft row, and not fall back to the Saudi symbol.
                            var first = form.LoadCurrencySnapshotAsync();
                            reads.Pending[0].SetResult(null!);
                            // Called after each manual completion and before the task result is
                            // read.
                            FinishMovementRead(first);
                            if (first.GetAwaiter().GetResult() || grid.Rows.Count != 1 || formatted().Contains("ر.س"))
                                throw new Exception("Unknown currency cleared draft or invented Saudi fallback.");
                            // Second read (index 1) fails; the exception message must not reach
                            // the status label and the draft row must survive.
                            var unavailable = form.LoadCurrencySnapshotAsync();
                            reads.Pending[1].SetException(new Exception("provider detail"));
                            FinishMovementRead(unavailable);
                            if (unavailable.GetAwaiter().GetResult() || money.Text.Contains("provider detail") || grid.Rows.Count != 1)
                                throw new Exception("Currency failure exposes provider or loses draft.");
                            // Two overlapping loads (indices 2 and 3); starting the newer one must
                            // cancel the older token, and neither task may finish before its
                            // answer is set.
                            var previousRetry = form.LoadCurrencySnapshotAsync();
                            var current = form.LoadCurrencySnapshotAsync();
                            if (!reads.Tokens[2].IsCancellationRequested || previousRetry.IsCompleted || current.IsCompleted)
                                throw new Exception("Currency overlapping reads not canceled/pending.");
                            bool pumped = false;
                            // If a pending read blocked the UI thread, this posted action would
                            // not run during DoEvents and pumped would stay false.
                            form.BeginInvoke(new Action(() => pumped = true));
                            Application.DoEvents();
                            if (!pumped) throw new Exception("Currency wait blocks UI.");
                            // The newer read is answered first with YER and the older one
                            // afterward with SAR; the older must report false and the formatted
                            // text must keep ending in the Yemeni symbol.
                            reads.Pending[3].SetResult(PosCurrency("YER", "ر.ي"));
                            FinishMovementRead(current);
                            reads.Pending[2].SetResult(PosCurrency("SAR", "ر.س"));
                            FinishMovementRead(previousRetry);
                            if (!current.GetAwaiter().GetResult() || previousRetry.GetAwaiter().GetResult() || !formatted().EndsWith("ر.ي") || grid.Rows.Count != 1)
                                throw new Exception("Late currency replaced current identity or lost rows.");
                            // Twenty repeated formats check that formatting alone never changes
                            // the chosen identity.
                            for (int i = 0; i < 20; i++) if (!formatted().EndsWith("ر.ي")) throw new Exception("Currency formatting changed identity.");
                            // Once the draft has a currency, another load must succeed without a
                            // new request, so Pending stays at four (indices 0 to 3).
                            var repeated = form.LoadCurrencySnapshotAsync();
                            FinishMovementRead(repeated);
                            if (!repeated.GetAwaiter().GetResult() || reads.Pending.Count != 4) throw new Exception("Known draft currency was re-read.");

                            // With YER known the request builds; expected mapping: gross and net
                            // 75, one line of quantity 3 at price 25, notes "memo", currency code
                            // YER.
                            var pos = form.CreateSalesIssueRequest("0", "عميل", "000000000", "", 75m, "cashier", DateTime.Today, "memo");
                            if (pos.ExpectedCurrencyCode != "YER" || pos.DisplayedGrossTotal != 75m || pos.DisplayedNetTotal != 75m
                                || pos.Lines.Count != 1 || pos.Lines[0].Quantity != 3m || pos.Lines[0].DisplayedSellingPrice != 25m || pos.Notes != "memo")
                                throw new Exception("Actual POS request mapping lost currency or raw values.");
                            // English runs also check that the asynchronous currency update left
                            // the English total labels in place.
                            if (english)
                            {
                                if (!Require<Label>(form, "PriceBDLabel").Text.StartsWith("Total")
                                    || !Require<Label>(form, "PriceADLabel").Text.StartsWith("Net total"))
                                    throw new Exception("Async currency update restored Arabic totals in English UI.");
                            }
                            // The private connection guard is saved, replaced by one that always
                            // returns false, checked for a blocked request and hidden symbol, then
                            // restored in the next steps.
                            var connectionGuard = (Func<bool>)typeof(Billing).GetField("currencyConnectionIsCurrent", flags)!.GetValue(form)!;
                            typeof(Billing).GetField("currencyConnectionIsCurrent", flags)!.SetValue(form, (Func<bool>)(() => false));
                            bool connectionBlocked = false;
                            try { form.CreateSalesIssueRequest("0", "عميل", "000000000", "", 75m, "cashier", DateTime.Today, ""); }
                            catch (InvalidOperationException) { connectionBlocked = true; }
                            if (!connectionBlocked || formatted().EndsWith("ر.ي")) throw new Exception("Currency identity crosses connection context.");
                            typeof(Billing).GetField("currencyConnectionIsCurrent", flags)!.SetValue(form, connectionGuard);
                            // A different user and employee must also hide the cached identity;
                            // the original session is started again right after so later checks
                            // run in the first context.
                            SessionContext.Start("other", "Manager", "OTHER-E");
                            if (formatted().EndsWith("ر.ي")) throw new Exception("Currency identity crosses user/employee context.");
                            SessionContext.Start("currency-pos", "Manager", "POS-E");

                            // Saved and commercial documents use their own immutable currency identity,
                            // never the current configured Base/Display system currency.
                            typeof(Billing).GetField("savedLegacyCurrencyText", flags)!.SetValue(form, "ر.ي");
                            // The live snapshot is set to SAR while the saved legacy text is the
                            // Yemeni symbol; printing must follow the saved text, not the live
                            // snapshot.
                            typeof(Billing).GetField("currencySnapshot", flags)!.SetValue(form, PosCurrency("SAR", "ر.س"));
                            if (form.PrintedCurrencyText != "ر.ي") throw new Exception("Saved legacy print follows changed system/display currency.");
                            // A commercial snapshot with USD is set while the legacy text is still
                            // present, and printing must show USD, so the commercial snapshot
                            // takes precedence over the legacy text.
                            typeof(Billing).GetField("_currentCommercialInvoiceSnapshot", flags)!.SetValue(form,
                                new CommercialInvoicePrintSnapshot(Guid.NewGuid(), 1, DateTime.UtcNow, "USD", 1m,
                                    "0", "عميل", "000000000", "", "cashier", "",
                                    new InvoiceTotals { GrossTotal = 75m, NetTotal = 75m }, Array.Empty<CommercialInvoicePrintLine>()));
                            if (form.PrintedCurrencyText != "USD") throw new Exception("Commercial print ignores persisted currency code.");
                            // Built with a whitespace-only code; the check below expects the
                            // snapshot to expose an empty CurrencyCode and printing to show the
                            // not-recorded text instead of any unit.
                            var missingCommercial = new CommercialInvoicePrintSnapshot(Guid.NewGuid(), 1, DateTime.UtcNow, " ", 1m,
                                "0", "عميل", "000000000", "", "cashier", "",
                                new InvoiceTotals { GrossTotal = 75m, NetTotal = 75m }, Array.Empty<CommercialInvoicePrintLine>());
                            typeof(Billing).GetField("_currentCommercialInvoiceSnapshot", flags)!.SetValue(form, missingCommercial);
                            if (missingCommercial.CurrencyCode.Length != 0 || form.PrintedCurrencyText !=
                                (english ? "Currency not recorded" : "عملة غير محفوظة"))
                                throw new Exception("Commercial missing currency invented SAR.");
                            // With neither saved source left, printing must show the not-recorded
                            // text even though the live snapshot still holds SAR.
                            typeof(Billing).GetField("_currentCommercialInvoiceSnapshot", flags)!.SetValue(form, null);
                            typeof(Billing).GetField("savedLegacyCurrencyText", flags)!.SetValue(form, null);
                            if (form.PrintedCurrencyText != (english ? "Currency not recorded" : "عملة غير محفوظة"))
                                throw new Exception("Missing legacy print currency invented historical unit.");

                            // Clearing rows and resetting the draft currency must start a fresh
                            // read (fifth request, index 4) and show unavailable until it is
                            // answered.
                            grid.Rows.Clear();
                            typeof(Billing).GetMethod("ResetDraftCurrency", flags)!.Invoke(form, null);
                            if (reads.Pending.Count != 5 || !formatted().Contains(english ? "Currency unavailable" : "عملة غير متاحة"))
                                throw new Exception("New draft retains previous currency.");
                            // Disposing twice checks that repeated disposal does not throw;
                            // disposal must cancel the outstanding read at index 4.
                            form.Dispose();
                            form.Dispose();
                            if (!reads.Tokens[4].IsCancellationRequested) throw new Exception("Closing does not cancel currency read.");
                            // Answering after disposal and pumping messages checks that a late
                            // result reaching a closed form raises nothing.
                            reads.Pending[4].SetResult(PosCurrency("YER", "ر.ي"));
                            Application.DoEvents();
                        }
                    }
            }
            finally { SessionContext.Clear(); Properties.Setings.Default.ThemeMode = originalTheme; }
            // Reached only when all four theme and language runs passed without an exception.
            Console.WriteLine("PASS POS currency snapshot: no sync reads/fallback, unavailable/error/retry/stale/cancel/UI loop, frozen identity/no repeated query, actual request raw values, English totals, connection/session guard, saved legacy/commercial print identity and new-draft/disposal; both themes/languages; fakes, no financial commit or native printing.");
        }
        /// <summary>
        /// Builds a currency snapshot from a record with fixed id 7 marked as system currency; only
        /// the code and symbol differ between callers.
        /// </summary>
        private static CurrencyDisplaySnapshot PosCurrency(string code, string symbol) =>
            new(new CurrencyRecord { CurrencyId = 7, CurrencyCode = code, CurrencySymbol = symbol, IsSystemCurrency = true });
        /// <summary>
        /// Checks asynchronous barcode selection on Billing: leading-zero values and actor, UI
        /// responsiveness, cancellation by edit, manual choice, directory refresh, saved invoice,
        /// session change and close, rejection of late, missing, duplicate, overlong and failed
        /// reads, and a fresh stock read before the add button turns on.
        /// </summary>
        public static void VerifyBillingBarcodeAsync()
        {
            string originalTheme = Properties.Setings.Default.ThemeMode;
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool english in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        SessionContext.Start("barcode-read", "Manager", "POS-E");
                        var medicines = new PendingPosMedicineService();
                        var reads = new PendingPosBarcodeService();
                        // The currency text function is given a fixed symbol so this test depends
                        // on no currency read.
                        using (var form = new Billing(false, english, medicines,
                            () => "ر.ي", reads, null))
                        {
                            Prepare(form, new Size(960, 640));
                            _ = form.Handle;
                            typeof(Billing).GetMethod("InitializeBillingGrid", flags)!.Invoke(form, null);
                            ComboBox combo = Require<ComboBox>(form, "MediComboCb");
                            Control barcode = Require<Control>(form, "txtBarcode");
                            Control quantity = Require<Control>(form, "txtQuantity");
                            Button add = Require<Button>(form, "btnAddToCart");
                            DataGridView grid = Require<DataGridView>(form, "BillingGV");
                            Label status = Require<Label>(form, "lblStockStatus");
                            // Loads the directory with two names; in combo order index 0 is the
                            // first name and index 1 the second, which the manual-selection step
                            // relies on.
                            var directory = form.LoadMedicineNamesAsync();
                            medicines.NameDirectories[0].SetResult(new[] { "ألف 500 mg", "باء 250 mg" });
                            FinishMovementRead(directory);
                            // Quantity 4 is set once, and several steps check that barcode
                            // selection never changes it.
                            quantity.Text = "4";
                            // The leading zeros must reach the service unchanged, which the check
                            // below confirms through Values[0].
                            barcode.Text = "000001";

                            // The barcode wait is a real asynchronous task and does not block the UI thread.
                            var firstBarcode = form.TrySelectMedicineByBarcodeAsync();
                            // While the read is pending the task is unfinished, nothing is
                            // selected, add is disabled, and the actor passed to the service
                            // carries the current session user.
                            if (firstBarcode.IsCompleted || add.Enabled || combo.SelectedIndex != -1
                                || reads.Values[0] != "000001" || reads.Actors[0].UserName != "barcode-read")
                                throw new Exception("POS async barcode fails leading-zero/actor/action/pending contract.");
                            bool pumped = false;
                            form.BeginInvoke(new Action(() => pumped = true));
                            Application.DoEvents();
                            if (!pumped) throw new Exception("POS barcode read blocks UI messages.");

                            // Editing starts a newer read and cancels the previous one. A late result must
                            // not overwrite selection; the unselected medicine remains non-cartable.
                            barcode.Text = "000002";
                            if (!reads.Tokens[0].IsCancellationRequested) throw new Exception("Editing barcode did not cancel read.");
                            // Read index 1 finds the second name; the form must then start a stock
                            // lookup, and add stays disabled until that lookup answers.
                            var successfulScan = form.TrySelectMedicineByBarcodeAsync();
                            reads.Pending[1].SetResult(new MedicineMatch("باء 250 mg", "شركة"));
                            // Pumps messages until the continuation after the barcode answer has
                            // started stock lookup number one.
                            PumpBarcodeUntil(() => medicines.Lookups.Count == 1,
                                "Selected barcode stock read did not start.");
                            if (add.Enabled || successfulScan.IsCompleted)
                                throw new Exception("Barcode permits add before fresh selected stock is checked.");
                            medicines.Lookups[0].SetResult(PosMedicine("باء 250 mg", 16, 12));
                            FinishMovementRead(successfulScan);
                            if (!successfulScan.GetAwaiter().GetResult()
                                || combo.SelectedItem?.ToString() != "باء 250 mg" || !add.Enabled || quantity.Text != "4")
                                throw new Exception("Valid barcode selection/quantity/stock did not recover.");
                            // The cancelled first read is answered late; it must report false,
                            // keep the current selection and start no second stock lookup.
                            reads.Pending[0].SetResult(new MedicineMatch("ألف 500 mg", "OLD"));
                            FinishMovementRead(firstBarcode);
                            if (firstBarcode.GetAwaiter().GetResult()
                                || combo.SelectedItem?.ToString() != "باء 250 mg" || medicines.Lookups.Count != 1)
                                throw new Exception("Late barcode changed current selection.");

                            // Missing and duplicate codes clear any previously valid selection. The
                            // duplicate result never chooses arbitrary directory text.
                            barcode.Text = "missing";
                            var missing = form.TrySelectMedicineByBarcodeAsync();
                            reads.Pending[2].SetResult(null);
                            FinishMovementRead(missing);
                            if (missing.GetAwaiter().GetResult() || add.Enabled || combo.SelectedIndex != -1 || grid.Rows.Count != 0
                                || status.Text != (english ? UiLanguageCatalog.Translate("الباركود غير موجود.") : "الباركود غير موجود."))
                                throw new Exception("Missing barcode retained the previous selectable medicine or wrong language.");
                            // The ambiguity exception must leave nothing selected and show the
                            // duplicate hint instead of picking either directory entry.
                            barcode.Text = "duplicate";
                            var duplicate = form.TrySelectMedicineByBarcodeAsync();
                            reads.Pending[3].SetException(new MedicineBarcodeAmbiguityException());
                            FinishMovementRead(duplicate);
                            if (duplicate.GetAwaiter().GetResult() || combo.SelectedIndex != -1
                                || add.Enabled || status.Text != (english ? UiLanguageCatalog.Translate("الباركود مكرر. اختر الصنف بالاسم أو صححه في إدارة الأدوية.") : "الباركود مكرر. اختر الصنف بالاسم أو صححه في إدارة الأدوية."))
                                throw new Exception("Ambiguous barcode silently selected a medicine.");

                            // Current directory barcode plus exact item-name text still must remain
                            // authoritative: an old barcode is not resolved against stale names.
                            barcode.Text = "not-in-directory";
                            var absentSelection = form.TrySelectMedicineByBarcodeAsync();
                            reads.Pending[4].SetResult(new MedicineMatch("غياب", "شركة"));
                            FinishMovementRead(absentSelection);
                            if (absentSelection.GetAwaiter().GetResult() || combo.SelectedIndex != -1 || medicines.Lookups.Count != 1)
                                throw new Exception("Barcode absent from current directory selected arbitrary text.");

                            // Choosing index 0 by hand while a read is pending must cancel barcode
                            // token 5 and start stock lookup index 1 for that name.
                            barcode.Text = "manual-overrides";
                            var barcodeRead = form.TrySelectMedicineByBarcodeAsync();
                            combo.SelectedIndex = 0;
                            if (!reads.Tokens[5].IsCancellationRequested) throw new Exception("Manual medicine selection did not supersede barcode.");
                            medicines.Lookups[1].SetResult(PosMedicine("ألف 500 mg", 20, 25));
                            Application.DoEvents();
                            // The late barcode answer names the other medicine and must not
                            // replace the manual choice.
                            reads.Pending[5].SetResult(new MedicineMatch("باء 250 mg", "LATE"));
                            FinishMovementRead(barcodeRead);
                            if (barcodeRead.GetAwaiter().GetResult() || combo.SelectedItem?.ToString() != "ألف 500 mg")
                                throw new Exception("Barcode overwrote manual selection.");

                            // Editing during fresh stock validation cancels that side read too.
                            barcode.Text = "editing-stock";
                            var staleStock = form.TrySelectMedicineByBarcodeAsync();
                            reads.Pending[6].SetResult(new MedicineMatch("باء 250 mg", "شركة"));
                            PumpBarcodeUntil(() => medicines.Lookups.Count == 3, "Barcode selected stock wait missing.");
                            barcode.Text = "edited-stock";
                            if (!reads.Tokens[6].IsCancellationRequested
                                || !medicines.LookupTokens[2].IsCancellationRequested)
                                throw new Exception("Barcode edit did not cancel both owned barcode and selected-stock reads.");
                            medicines.Lookups[2].SetResult(PosMedicine("باء 250 mg", 16, 12));
                            FinishMovementRead(staleStock);
                            if (staleStock.GetAwaiter().GetResult() || add.Enabled)
                                throw new Exception("Edited scan retained valid stale stock.");

                            // Directory refresh cancels the barcode, so a barcode from the old
                            // directory cannot be applied to the refreshed state.
                            barcode.Text = "refresh-overrides";
                            var refreshBarcode = form.TrySelectMedicineByBarcodeAsync();
                            var refresh = form.LoadMedicineNamesAsync();
                            if (!reads.Tokens[7].IsCancellationRequested) throw new Exception("Directory refresh did not cancel barcode.");
                            medicines.NameDirectories[1].SetResult(new[] { "ألف 500 mg", "باء 250 mg" });
                            FinishMovementRead(refresh);
                            reads.Pending[7].SetResult(new MedicineMatch("باء 250 mg", "LATE"));
                            FinishMovementRead(refreshBarcode);
                            if (refreshBarcode.GetAwaiter().GetResult() || combo.SelectedIndex != -1)
                                throw new Exception("Old barcode crossed directory refresh.");

                            // Enter starts the same cancellable validation and consumes its key, but
                            // does not post/add.
                            barcode.Text = "enter";
                            var keyArgs = new KeyEventArgs(Keys.Enter);
                            typeof(Billing).GetMethod("txtBarcode_KeyDown", flags)!
                                .Invoke(form, new object[] { barcode, keyArgs });
                            if (!keyArgs.SuppressKeyPress || !keyArgs.Handled || reads.Pending.Count != 9)
                                throw new Exception("Enter barcode event not handled once.");
                            reads.Pending[8].SetResult(new MedicineMatch("ألف 500 mg", "شركة"));
                            // After the barcode answer, Enter must lead to a stock lookup (index
                            // 3), and only its answer clears the barcode text.
                            PumpBarcodeUntil(() => medicines.Lookups.Count == 4,
                                "Enter did not request fresh selected stock.");
                            medicines.Lookups[3].SetResult(PosMedicine("ألف 500 mg", 20, 25));
                            PumpBarcodeUntil(() => barcode.Text.Length == 0,
                                "Successful Enter did not clear barcode.");
                            // A successful Enter selects and enables add but must keep quantity 4
                            // and add no grid row.
                            if (combo.SelectedItem?.ToString() != "ألف 500 mg" || !add.Enabled || quantity.Text != "4" || grid.Rows.Count != 0)
                                throw new Exception("Enter changed quantity or posted/added a medicine automatically.");

                            // A scan that was already in flight cannot modify or add to a saved invoice.
                            barcode.Text = "saved-overrides";
                            var savedRead = form.TrySelectMedicineByBarcodeAsync();
                            typeof(Billing).GetField("_isInvoiceSaved", flags)!.SetValue(form, true);
                            reads.Pending[9].SetResult(new MedicineMatch("باء 250 mg", "LATE"));
                            FinishMovementRead(savedRead);
                            if (savedRead.GetAwaiter().GetResult() || add.Enabled || combo.SelectedIndex != -1)
                                throw new Exception("Late scan edited saved invoice.");
                            typeof(Billing).GetField("_isInvoiceSaved", flags)!.SetValue(form, false);

                            // Service failures are bounded user statuses. Details never enter the field.
                            int beforeError = reads.Pending.Count;
                            barcode.Text = "network-failure";
                            var failed = form.TrySelectMedicineByBarcodeAsync();
                            reads.Pending[beforeError].SetException(new Exception("unexpected provider details"));
                            FinishMovementRead(failed);
                            if (failed.GetAwaiter().GetResult() || combo.SelectedIndex != -1 || add.Enabled
                                || status.Text.Contains("unexpected provider details") || string.IsNullOrWhiteSpace(status.Text))
                                throw new Exception("Unexpected barcode failure leaked details or retained selection.");

                            // 101 characters are rejected with a concise, language-aware correction hint.
                            int beforeLength = reads.Pending.Count;
                            // 101 characters; the read still reaches the service, and the length
                            // exception it answers with must become the language-aware correction
                            // hint.
                            barcode.Text = new string('0', 101);
                            var oversized = form.TrySelectMedicineByBarcodeAsync();
                            reads.Pending[beforeLength].SetException(new MedicineBarcodeLengthException());
                            FinishMovementRead(oversized);
                            if (oversized.GetAwaiter().GetResult() || add.Enabled
                                || status.Text != (english ? UiLanguageCatalog.Translate("الباركود يتجاوز 100 حرف. راجع القيمة ثم أعد المسح.")
                                                 : "الباركود يتجاوز 100 حرف. راجع القيمة ثم أعد المسح."))
                                throw new Exception("Invalid barcode length did not explain safe correction.");

                            // User/session changes during the read invalidate the response.
                            int beforeSession = reads.Pending.Count;
                            barcode.Text = "session";
                            var invalidatedBeforeRead = form.TrySelectMedicineByBarcodeAsync();
                            SessionContext.Start("other", "Manager", "OTHER-E");
                            reads.Pending[beforeSession].SetResult(new MedicineMatch("ألف 500 mg", "PRIVATE"));
                            FinishMovementRead(invalidatedBeforeRead);
                            if (invalidatedBeforeRead.GetAwaiter().GetResult() || combo.SelectedIndex != -1 || add.Enabled)
                                throw new Exception("Barcode leaked selection across session.");
                            // The original session is restored so the closing check runs in the
                            // first context.
                            SessionContext.Start("barcode-read", "Manager", "POS-E");
                            int beforeClose = reads.Pending.Count;
                            barcode.Text = "close";
                            var closing = form.TrySelectMedicineByBarcodeAsync();
                            // Disposing twice must not throw, and disposal must cancel the pending
                            // read; its late answer must then report false.
                            form.Dispose();
                            form.Dispose();
                            if (!reads.Tokens[beforeClose].IsCancellationRequested)
                                throw new Exception("Closing did not cancel barcode read.");
                            reads.Pending[beforeClose].SetResult(new MedicineMatch("ألف 500 mg", "LATE"));
                            FinishMovementRead(closing);
                            if (closing.GetAwaiter().GetResult()) throw new Exception("Closed POS accepted barcode result.");
                        }
                    }
            }
            finally { SessionContext.Clear(); Properties.Setings.Default.ThemeMode = originalTheme; }
            // Reached only when all four theme and language runs passed without an exception.
            Console.WriteLine("PASS POS async barcode: UI loop, leading zeros/actor, edit/manual/refresh/session/saved/close cancellation, late/missing/duplicate/length/unexpected-error/stale-directory rejection, fresh selected stock, Enter handler and quantity/no-auto-add; both themes/languages; fakes, no SQL or native keyboard.");
        }
        /// <summary>
        /// Polls a condition for up to ten seconds, pumping messages so continuations posted to the
        /// UI thread can run; the quick-search test uses it as well.
        /// </summary>
        private static void PumpBarcodeUntil(Func<bool> condition, string message)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (condition() == false)
            {
                if (DateTime.UtcNow > deadline) throw new Exception(message);
                Application.DoEvents();
                // A one-millisecond sleep keeps the loop from spinning at full speed between
                // pumps.
                System.Threading.Thread.Sleep(1);
            }
        }
        /// <summary>
        /// Checks quick search: a newer search cancels the older one and a late answer does not
        /// replace its rows; session revocation clears rows and blocks selection, blocks retries,
        /// voids an answer in flight; closing cancels the read.
        /// </summary>
        public static void VerifyQuickSearchAuthorization()
        {
            // Runs before the theme is saved, so it is not covered by this method's finally block.
            VerifyQuickSearchSessionInvalidation();
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        // Validity is controlled by this local, which the session reads through
                        // the closure; flipping it simulates revoking or restoring the session
                        // without touching SessionContext.
                        bool current = true;
                        var service = new PendingQuickSearchService();
                        var session = new MedicineQuickSearchSession(service,
                            new OperationActor { UserName = "qa-search", UserRole = "Manager" }, () => current);
                        using (var form = new MedicineQuickSearchForm(string.Empty, false, english, session))
                        {
                            // Two searches start back to back; the first token must be cancelled
                            // as soon as the second starts.
                            var first = form.RunSearchAsync();
                            var second = form.RunSearchAsync();
                            if (!service.Tokens[0].IsCancellationRequested)
                                throw new Exception("Old quick search was not cancelled.");
                            service.Pending[1].SetResult(new List<MedicineSearchItem>
                                { new() { MedName = "دواء جديد 500 mg" } }.AsReadOnly());
                            // The newer search (index 1) is answered first and must enable
                            // selection and bind rows.
                            PumpBarcodeUntil(() => second.IsCompleted, "Latest quick search did not finish.");
                            second.GetAwaiter().GetResult();
                            DataGridView results = Require<DataGridView>(form, "quickSearchResults");
                            // Kept so the late-answer check can compare by reference that the
                            // bound source was not swapped.
                            object? accepted = results.DataSource;
                            if (!Require<Button>(form, "quickSearchSelect").Enabled || accepted == null)
                                throw new Exception("Valid quick search did not enable selection.");
                            // The cancelled first search is answered afterward with an "old" row
                            // and must leave the bound source unchanged.
                            service.Pending[0].SetResult(new List<MedicineSearchItem>
                                { new() { MedName = "old" } }.AsReadOnly());
                            PumpBarcodeUntil(() => first.IsCompleted, "Late quick search did not finish.");
                            first.GetAwaiter().GetResult();
                            if (!ReferenceEquals(accepted, results.DataSource))
                                throw new Exception("Late search replaced current rows.");

                            // With the context invalid, selecting must clear rows, disable the
                            // button, leave no selected medicine and not close with OK.
                            current = false;
                            typeof(MedicineQuickSearchForm).GetMethod("SelectResult", flags)!
                                .Invoke(form, null);
                            if (results.DataSource != null || Require<Button>(form, "quickSearchSelect").Enabled
                                || form.SelectedMedicine != null || form.DialogResult == DialogResult.OK)
                                throw new Exception("Invalid session retained selectable search rows.");
                            // A search while invalid must return without reaching the service, so
                            // the pending count must not grow.
                            int pending = service.Pending.Count;
                            form.RunSearchAsync().GetAwaiter().GetResult();
                            if (service.Pending.Count != pending) throw new Exception("Invalid context reached search service.");
                            current = true;
                            // This search starts while valid and the context is revoked before its
                            // answer, so the answer must not bind rows.
                            var revoked = form.RunSearchAsync();
                            current = false;
                            service.Pending[pending].SetResult(new List<MedicineSearchItem>
                                { new() { MedName = "revoked" } }.AsReadOnly());
                            PumpBarcodeUntil(() => revoked.IsCompleted, "Revoked search did not finish.");
                            revoked.GetAwaiter().GetResult();
                            if (results.DataSource != null)
                                throw new Exception("Revoked in-flight context exposed search rows.");

                            current = true;
                            var closingSearch = form.RunSearchAsync();
                            // The token is captured before Dispose so the test can check
                            // cancellation after the form is gone.
                            var closingToken = service.Tokens[service.Tokens.Count - 1];
                            form.Dispose();
                            if (!closingToken.IsCancellationRequested)
                                throw new Exception("Closing quick search did not cancel read.");
                            // Answering after close with an empty list and waiting for completion
                            // checks that the closed form finishes quietly.
                            service.Pending[service.Pending.Count - 1].SetResult(
                                new List<MedicineSearchItem>().AsReadOnly());
                            PumpBarcodeUntil(() => closingSearch.IsCompleted, "Closed quick search did not finish.");
                            closingSearch.GetAwaiter().GetResult();
                        }
                    }
                }
                // Printed inside the try, so it appears only when every run completed without an
                // exception.
                Console.WriteLine("PASS quick search: cancellation/latest result, session revocation before selection/during read, denied retry and close; both themes/languages; fake services, no native keys or SQL.");
            }
            finally { Properties.Setings.Default.ThemeMode = originalTheme; }
        }
    }
}
