/*
 * Runs offline checks that the sales (Billing) and purchase (Purchases) windows keep their
 * keyboard shortcut behaviour, and that the shared theme and shortcut store keep their contracts.
 * Verify calls each check group in a fixed order through Run, which tags any failure with the
 * group name. Every group builds its own form, shows it through Show so load and layout run, and
 * reads controls with Find or reaches private members through reflection. Each passing Assert adds
 * to the shared static counter, which Verify prints once every group has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PharmacyManagement.Application;
using Keys = System.Windows.Forms.Keys;

namespace telvitia
{
    /// <summary>
    /// Offline proof for the commerce shortcut/close-button work. It constructs the forms
    /// without ShowDialog, checks the rendered contract, invokes the private key
    /// router through reflection, then inspects the injected close button.
    /// No SQL connection or real key injection is involved.
    /// </summary>
    internal static class CommerceShortcutSelfTests
    {
        /// <summary>
        /// Counts passed assertions only, because a failing Assert throws before the increment. The
        /// field is static and never reset, so calling Verify twice in one process adds to the
        /// earlier total.
        /// </summary>
        static int cases;

        /// <summary>
        /// Fails by throwing, so the first broken condition ends the current group and, through Run
        /// and Verify, every group after it.
        /// </summary>
        static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
            cases++;
        }

        /// <summary>
        /// Searches the whole control tree, nested panels included, and returns the first match. A
        /// missing name fails the test rather than returning null, so callers can use the result
        /// directly.
        /// </summary>
        static Control Find(Form form, string name)
        {
            Control[] found = form.Controls.Find(name, true);
            Assert(found.Length > 0, $"Missing control {name} on {form.GetType().Name}");
            return found[0];
        }

        /// <summary>
        /// Calls the form's key router directly with an empty Message, so the router's result can
        /// depend only on keyData. True means the form consumed the key; false lets it carry on to
        /// the focused control. A null method fails the Assert before Invoke would throw.
        /// </summary>
        static bool InvokeProcessCmdKey(Form form, Keys keyData)
        {
            var method = form.GetType().GetMethod("ProcessCmdKey",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            Assert(method != null, $"ProcessCmdKey override is missing on {form.GetType().Name}");
            return (bool)method.Invoke(form, new object[] { default(Message), keyData });
        }

        /// <summary>
        /// Returns null when the form has no such instance method, and leaves the caller to assert
        /// on it before invoking.
        /// </summary>
        static System.Reflection.MethodInfo ShortcutProfileApplicator(Form form)
        {
            return form.GetType().GetMethod("ApplyShortcutProfile",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        }

        /// <summary>
        /// The parameter order is search, barcode, quantity, preview. For example, Profile(F5, F6,
        /// F7, F8) binds Search to F5 and Barcode to F6, which is why the label checks look for
        /// both F6 and F5 in one label.
        /// </summary>
        static SalesShortcutProfile Profile(
            Keys search, Keys barcode, Keys quantity, Keys preview)
        {
            return new SalesShortcutProfile(new Dictionary<SalesShortcutAction, Keys>
            {
                [SalesShortcutAction.Search] = search,
                [SalesShortcutAction.Barcode] = barcode,
                [SalesShortcutAction.Quantity] = quantity,
                [SalesShortcutAction.Preview] = preview
            });
        }

        /// <summary>
        /// Pumps the message queue after Show so load handlers, layout and focus changes have run
        /// before any control is read or focused.
        /// </summary>
        static void Show(Form form)
        {
            form.Show();
            Application.DoEvents();
        }

        /// <summary>
        /// Checks the default captions first, then a rebound profile, then a profile that swaps the
        /// two item-field keys.
        /// </summary>
        static void VerifyBillingLabels()
        {
            using (var form = new Billing(true, true))
            {
                Show(form);
                Control productLabel = Find(form, "lblProductSection");
                Control quantityLabel = Find(form, "lblQuantity");
                Control previewButton = Find(form, "btnPreviewPrint");
                Assert(productLabel.Text.Contains("(F2)"), "Billing item-field label lost the effective barcode key: " + productLabel.Text);
                Assert(productLabel.Text.Contains("(F3)"), "Billing item-field label lost the effective search key: " + productLabel.Text);
                Assert(quantityLabel.Text.Contains("(F4)"), "Billing quantity label lost the effective quantity key: " + quantityLabel.Text);
                Assert(previewButton.Text.Contains("(F9)"), "Billing preview/print button lost the effective preview key: " + previewButton.Text);
                var applyProfile = ShortcutProfileApplicator(form);
                Assert(applyProfile != null, "Billing must expose ApplyShortcutProfile so saved shortcuts reach open windows.");
                // Invoking the applicator changes captions on the already open form, so the same
                // control references are checked again without reopening the window.
                applyProfile.Invoke(form, new object[] { Profile(Keys.F5, Keys.F6, Keys.F7, Keys.F8) });
                Assert(productLabel.Text.Contains("(F6)") && productLabel.Text.Contains("(F5)"), "Billing labels must follow a rebound shortcut profile: " + productLabel.Text);
                Assert(quantityLabel.Text.Contains("(F7)"), "Billing quantity label must follow a rebound profile: " + quantityLabel.Text);
                Assert(previewButton.Text.Contains("(F8)"), "Billing preview button must follow a rebound profile: " + previewButton.Text);
                // Search gets F2 and barcode gets F3, the reverse of the defaults checked at the
                // top. The exact caption "barcode (F3) · quick search (F2)" shows that both keys
                // follow the swap and that neither caption is lost when one key takes the other's
                // old value.
                applyProfile.Invoke(form, new object[] { Profile(Keys.F2, Keys.F3, Keys.F4, Keys.F9) });
                Assert(productLabel.Text.Contains("barcode (F3) · quick search (F2)"), "Swapping the default keys must preserve both billing shortcuts: " + productLabel.Text);
                form.Close();
            }
        }

        /// <summary>
        /// Mirrors the Billing label test for the item field and quantity label. It has no preview
        /// button check, and after rebinding it checks only the item-field label.
        /// </summary>
        static void VerifyPurchasesLabels()
        {
            using (var form = new Purchases(true, true))
            {
                Show(form);
                Control productLabel = Find(form, "lblProductSection");
                Control quantityLabel = Find(form, "lblQuantity");
                Assert(productLabel.Text.Contains("(F2)"), "Purchases item-field label must name the effective barcode key: " + productLabel.Text);
                Assert(productLabel.Text.Contains("(F3)"), "Purchases item-field label must name the effective search key: " + productLabel.Text);
                Assert(quantityLabel.Text.Contains("(F4)"), "Purchases quantity label must name the effective quantity key: " + quantityLabel.Text);
                var applyProfile = ShortcutProfileApplicator(form);
                Assert(applyProfile != null, "Purchases must expose ApplyShortcutProfile so saved shortcuts reach open windows.");
                applyProfile.Invoke(form, new object[] { Profile(Keys.F5, Keys.F6, Keys.F7, Keys.F8) });
                Assert(productLabel.Text.Contains("(F6)") && productLabel.Text.Contains("(F5)"), "Purchases labels must follow a rebound shortcut profile: " + productLabel.Text);
                applyProfile.Invoke(form, new object[] { Profile(Keys.F2, Keys.F3, Keys.F4, Keys.F9) });
                Assert(productLabel.Text.Contains("barcode (F3) · quick search (F2)"), "Swapping the default keys must preserve both purchase shortcuts: " + productLabel.Text);
                form.Close();
            }
        }

        /// <summary>
        /// F2 is also the grid's cell-edit key, so the form router must step aside whenever focus
        /// is inside the cart grid.
        /// </summary>
        static void VerifyGridKeepsF2()
        {
            using (var form = new Billing(true, true))
            {
                Show(form);
                var grid = (DataGridView)Find(form, "BillingGV");
                // Focus is moved and the queue pumped before asserting ContainsFocus, so a failure
                // here points at focus setup and not at routing.
                grid.Focus();
                Application.DoEvents();
                Assert(grid.ContainsFocus, "Billing cart grid must take focus for the F2 routing test.");
                // A false return means the form did not consume F2, so the key reaches the grid's
                // own editing handler.
                Assert(!InvokeProcessCmdKey(form, Keys.F2),
                    "F2 with focus inside the sales cart grid must reach the grid for cell editing.");
                form.Close();
            }

            using (var form = new Purchases(true, true))
            {
                Show(form);
                var grid = (DataGridView)Find(form, "PurchasesGV");
                grid.Focus();
                Application.DoEvents();
                Assert(grid.ContainsFocus, "Purchases cart grid must take focus for the F2 routing test.");
                Assert(!InvokeProcessCmdKey(form, Keys.F2),
                    "F2 with focus inside the purchase cart grid must reach the grid for cell editing.");
                form.Close();
            }
        }

        /// <summary>
        /// Checks, for both windows, that F2 and F3 are handled, that Ctrl+K is still handled, and
        /// that F4 depends on whether the document is saved.
        /// </summary>
        static void VerifyShortcutRouting()
        {
            using (var form = new Billing(true, true))
            {
                Show(form);
                Control itemField = Find(form, "MediComboCb");
                Control quantity = Find(form, "txtQuantity");
                itemField.Focus();
                // The item field already has focus, so this checks that F2 is handled and leaves
                // focus there.
                Assert(InvokeProcessCmdKey(form, Keys.F2) && itemField.ContainsFocus,
                    "Billing F2 must focus the unified item field.");
                Assert(InvokeProcessCmdKey(form, Keys.F3),
                    "Billing F3 must open quick search.");
                Assert(InvokeProcessCmdKey(form, Keys.Control | Keys.K),
                    "Billing Ctrl+K must remain a search alias.");
                // The saved flag is private and is reached through reflection so the test can
                // change the read-only state without a database save.
                var saved = form.GetType().GetField("_isInvoiceSaved",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                Assert(saved != null, "Billing invoice-saved flag lookup failed.");
                // This runs before the flag is touched, so it relies on the form as constructed
                // being in the saved state: F4 is handled but focus must not move to quantity.
                Assert(InvokeProcessCmdKey(form, Keys.F4) && !quantity.ContainsFocus,
                    "Billing F4 must not steal focus while the invoice is saved/read-only.");
                // Clearing the flag makes the invoice editable, so the next F4 must move focus
                // into the quantity box.
                saved.SetValue(form, false);
                Assert(InvokeProcessCmdKey(form, Keys.F4) && quantity.ContainsFocus,
                    "Billing F4 must focus the quantity field on an editable invoice.");
                form.Close();
            }

            using (var form = new Purchases(true, true))
            {
                Show(form);
                Control itemField = Find(form, "MediComboCb");
                Control quantity = Find(form, "txtQuantity");
                itemField.Focus();
                Assert(InvokeProcessCmdKey(form, Keys.F2) && itemField.ContainsFocus,
                    "Purchases F2 must focus the unified item field like sales.");
                Assert(InvokeProcessCmdKey(form, Keys.F3),
                    "Purchases F3 must open quick search.");
                Assert(InvokeProcessCmdKey(form, Keys.Control | Keys.K),
                    "Purchases Ctrl+K must remain a search alias.");
                // The Purchases flag has a different field name from Billing's, so each window
                // looks up its own flag.
                var saved = form.GetType().GetField("isPurchaseSaved",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                Assert(saved != null, "Purchases purchase-saved flag lookup failed.");
                Assert(InvokeProcessCmdKey(form, Keys.F4) && !quantity.ContainsFocus,
                    "Purchases F4 must not steal focus while the purchase is saved/read-only.");
                saved.SetValue(form, false);
                Assert(InvokeProcessCmdKey(form, Keys.F4) && quantity.ContainsFocus,
                    "Purchases F4 must focus the quantity field like sales.");
                form.Close();
            }
        }

        static void VerifyEscTiering()
        {
            // Both windows must expose the same transient Escape clear.
            foreach (bool sales in new[] { true, false })
            {
                // The cast gives both branches of the conditional the common type Form, so one
                // loop body covers both windows.
                Form form = sales ? (Form)new Billing(true, true) : new Purchases(true, true);
                using (form)
                {
                    Show(form);
                    Control itemField = Find(form, "MediComboCb");
                    itemField.Text = "probe";
                    // First tier: text in the item field makes Escape a clear action that the form
                    // consumes and that leaves the field empty.
                    Assert(InvokeProcessCmdKey(form, Keys.Escape) && itemField.Text.Length == 0,
                        (sales ? "Sales" : "Purchases") + " first Escape must clear transient entry text.");
                    // Second tier: with the field now empty, a false return passes Escape on to
                    // the form's normal close handling.
                    Assert(!InvokeProcessCmdKey(form, Keys.Escape),
                        (sales ? "Sales" : "Purchases") + " Escape with empty entry must fall through to the guarded close path.");
                    form.Close();
                }
            }
        }

        /// <summary>
        /// Checks only the configuration: grid copy is disabled and a private copy writer field
        /// exists. It does not copy anything or read the clipboard.
        /// </summary>
        static void VerifyCartCopyGuard()
        {
            foreach (bool sales in new[] { true, false })
            {
                Form form = sales ? (Form)new Billing(true, true) : new Purchases(true, true);
                using (form)
                {
                    Show(form);
                    var grid = (DataGridView)Find(form, sales ? "BillingGV" : "PurchasesGV");
                    Assert(grid.ClipboardCopyMode == DataGridViewClipboardCopyMode.Disable,
                        (sales ? "Sales" : "Purchases") + " cart grid must disable the raw grid copy path.");
                    Assert(form.GetType().GetField("cartCopyWriter",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) != null,
                        (sales ? "Sales" : "Purchases") + " cart grid must route Ctrl+C through the guarded copy writer.");
                    form.Close();
                }
            }
        }

        static void VerifyAutoCloseButtonContract()
        {
            // A plain borderless form stands in for any themed window, so the button tested here
            // comes only from UiTheme.Apply.
            using (var form = new Form { FormBorderStyle = FormBorderStyle.None, Text = "owned-auto-close-probe" })
            {
                UiTheme.Apply(form);
                Show(form);
                Control[] found = form.Controls.Find("__AutoCloseButton", true);
                // Exactly one match is required, so applying the theme and then showing the form
                // must not add a second button.
                Assert(found.Length == 1, "The injected close button contract disappeared.");
                var button = (Button)found[0];
                Assert(button.TabStop, "The injected close button must be keyboard reachable (TabStop).");
                // The expected caption is computed through the same catalog at run time, so the
                // test holds in whichever language the catalog is set to.
                Assert(button.Text == UiLanguageCatalog.Translate("إغلاق"),
                    "The injected close button caption must flow through the translation catalog: " + button.Text);
                // The tooltip component is a private static field on UiTheme, so GetValue takes
                // null as its instance.
                var toolTipSource = typeof(UiTheme).GetField("AutoCloseToolTip",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                Assert(toolTipSource != null, "AutoCloseToolTip lookup failed.");
                Assert(((ToolTip)toolTipSource.GetValue(null)).GetToolTip(button)
                    == UiLanguageCatalog.Translate("إغلاق الشاشة (Esc)"),
                    "The injected close button tooltip must flow through the translation catalog.");
                form.Close();
            }
        }

        static void VerifyShortcutSettingsDialogContract()
        {
            // The store is rooted in a test folder under the application directory, so the dialog
            // does not read the shortcut settings of real users.
            using (var form = new SalesShortcutSettingsForm(
                new SalesShortcutProfileStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "owned-commerce-shortcut-tests")), true, true))
            {
                Show(form);
                Control save = Find(form, "shortcutSave");
                // Requires the save control to be both a button and the form's AcceptButton, so
                // Enter triggers saving.
                Assert(save is IButtonControl && form.AcceptButton == save,
                    "Shortcut settings dialog must bind Enter to save like the other settings dialogs.");
                Control hint = Find(form, "shortcutHint");
                Assert(hint.Text.Contains("purchase") && hint.Text.Contains("sales"),
                    "Shortcut settings hint must state the sales and purchase scope: " + hint.Text);
                form.Close();
            }
        }

        static void VerifyStoreNotifiesOpenWindows()
        {
            // The event is looked up as static, so any subscriber hears saves from every store
            // instance.
            var changedEvent = typeof(SalesShortcutProfileStore).GetEvent("Changed",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            Assert(changedEvent != null, "SalesShortcutProfileStore must publish a change notification for open windows.");
            var addMethod = changedEvent.GetAddMethod(true);
            var removeMethod = changedEvent.GetRemoveMethod(true);
            Assert(addMethod != null && removeMethod != null, "The change notification must support subscribe and unsubscribe.");

            string seen = null;
            // The observer records the user name passed with the notification. Invoking the add
            // accessor with it requires the event's delegate type to be Action<string>.
            var observer = new Action<string>(user => seen = user);
            string isolatedRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "owned-commerce-shortcut-tests", "notify");
            try
            {
                addMethod.Invoke(null, new object[] { observer });
                var store = new SalesShortcutProfileStore(isolatedRoot);
                // Saving through a fresh store in an isolated folder must raise Changed with this
                // user name, compared without regard to case.
                store.Save("shortcut-notify-user",
                    Profile(Keys.F5, Keys.F6, Keys.F7, Keys.F8), null);
                Assert(seen != null && seen.Equals("shortcut-notify-user", StringComparison.OrdinalIgnoreCase),
                    "Saving shortcut settings must notify listeners with the owning user.");
            }
            finally
            {
                // Unsubscribing in finally keeps this observer attached to the static event only
                // for this test, even when the assertion fails.
                removeMethod.Invoke(null, new object[] { observer });
                // The test folder is deleted afterwards, and an IOException during deletion is
                // ignored so cleanup cannot hide the real result.
                try { if (Directory.Exists(isolatedRoot)) Directory.Delete(isolatedRoot, true); }
                catch (IOException) { }
            }
        }

        static void Run(string group, Action check)
        {
            try
            {
                check();
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, so the failing assertion
                // message and stack survive behind the group label.
                throw new InvalidOperationException($"{group} failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Groups run in this order and stop at the first failure, so the PASS line with the
        /// assertion count is printed only when every group succeeds.
        /// </summary>
        internal static void Verify()
        {
            Run("billing-labels", VerifyBillingLabels);
            Run("purchases-labels", VerifyPurchasesLabels);
            Run("grid-keeps-F2", VerifyGridKeepsF2);
            Run("shortcut-routing", VerifyShortcutRouting);
            Run("esc-tiering", VerifyEscTiering);
            Run("cart-copy-guard", VerifyCartCopyGuard);
            Run("auto-close-button", VerifyAutoCloseButtonContract);
            Run("shortcut-settings-dialog", VerifyShortcutSettingsDialogContract);
            Run("store-notify", VerifyStoreNotifiesOpenWindows);
            Console.WriteLine("PASS commerce shortcuts: " + cases
                + " assertions; no SQL and no real key injection.");
        }
    }
}
