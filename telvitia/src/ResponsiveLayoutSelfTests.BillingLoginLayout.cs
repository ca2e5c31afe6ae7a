/*
 * Runs layout self-tests. The billing and login forms are built and shown off-screen, then resized
 * through sets of client sizes, and a throwaway footer host is resized the same way. The first
 * broken expectation throws an InvalidOperationException with a coded message. The billing check
 * reaches private Billing members through reflection to seed the cart grid, set the saved flag and
 * force summary refreshes, and then measures panels at four sizes. The login check loops over the
 * Light and Dark theme settings and over English and Arabic presentations, and a finally block
 * puts the saved theme back.
 */
using telvitia.Properties;
using PharmacyManagement.Application;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia {
    internal static partial class ResponsiveLayoutSelfTests {
        /// <summary>
        /// Builds one BillingPreview and runs state checks first: the medicine cue watermark, then
        /// the approved-invoice summary being shown and hidden. The layout loop follows. The first
        /// failing check ends the method with an exception, so later checks never run on a broken
        /// layout.
        /// </summary>
        private static void VerifyBillingAtCompactSize() {
            // The using block disposes the preview after the loop, including when a check throws.
            using (var preview = new BillingPreview()) {
                preview.ShowInTaskbar = false;
                preview.StartPosition = FormStartPosition.Manual;
                // The form is placed at (-20000, -20000) so that Show can create handles and run
                // layout away from the visible desktop.
                preview.Location = new System.Drawing.Point(-20000, -20000);
                // Show runs before any lookup because WinForms reports Visible as false for
                // children of a form that is not shown, and the visibility checks below depend on
                // that.
                preview.Show();

                var billingComboCue = Require<MedicineSearchComboBox>(preview, "MediComboCb");
                // The cue text comes from the private instance field cueBanner through reflection.
                // If the field is absent, GetField yields null and the null-conditional passes
                // null on. Convert.ToString then returns an empty string, and the whitespace test
                // below fails.
                var billingCueField = typeof(MedicineSearchComboBox).GetField("cueBanner",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var billingCue = Convert.ToString(billingCueField?.GetValue(billingComboCue));
                // The cue must exist and must differ from the combo's Text, so the hint is not
                // stored as input text.
                if (string.IsNullOrWhiteSpace(billingCue)
                    || string.Equals(billingComboCue.Text, billingCue, StringComparison.Ordinal)) {
                    throw new InvalidOperationException("BILLING_MEDICINE_CUE_MUST_REMAIN_A_WATERMARK_NOT_INPUT_TEXT.");
                }

                var approvedSummary = Require<Label>(preview, "approvedInvoiceSummary");
                // Nothing has marked the invoice saved at this point, so a freshly opened billing
                // form must keep the summary hidden.
                if (approvedSummary.Visible) {
                    throw new InvalidOperationException("BILLING_APPROVAL_SUMMARY_MUST_START_HIDDEN.");
                }

                var grid = Require<DataGridView>(preview, "BillingGV");
                // InitializeBillingGrid runs through reflection before the row is added, so the
                // grid is set up for the five values added next.
                typeof(Billing).GetMethod("InitializeBillingGrid",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(preview, null);
                // Seeds one cart row. Its reference text and the 12 amounts are what the summary
                // check later looks for.
                grid.Rows.Add("QA-APPROVED-REF", "QA medicine", 12m, 1m, 12m);
                // The later check searches the summary for 12.00, the same figure written into
                // this label's text.
                Require<Label>(preview, "PriceADLabel").Text = "الصافي: 12.00 ر.ي";
                // Setting the private _isInvoiceSaved flag to true makes the preview look like a
                // saved invoice without going through a save.
                typeof(Billing).GetField("_isInvoiceSaved",
                    BindingFlags.Instance | BindingFlags.NonPublic).SetValue(preview, true);
                // Reflection wraps anything thrown inside the invoked method in a
                // TargetInvocationException. The catch rethrows it with the inner message attached
                // and keeps the inner exception as the cause, or the wrapper itself when there is
                // no inner one.
                try {
                    typeof(Billing).GetMethod("RefreshApprovedInvoiceSummary",
                        BindingFlags.Instance | BindingFlags.NonPublic).Invoke(preview, null);
                } catch (TargetInvocationException exception) {
                    throw new InvalidOperationException(
                        "BILLING_APPROVAL_SUMMARY_REFRESH_FAILED: " + exception.InnerException?.Message,
                        exception.InnerException ?? exception);
                }
                // In the saved state the summary must be visible, and its text must contain the
                // reference and 12.00. Only the reference is required in AccessibleDescription.
                if (!approvedSummary.Visible
                    || !approvedSummary.Text.Contains("QA-APPROVED-REF")
                    || !approvedSummary.Text.Contains("12.00")
                    || !approvedSummary.AccessibleDescription.Contains("QA-APPROVED-REF")) {
                    throw new InvalidOperationException(
                        "BILLING_APPROVAL_SUMMARY_MUST_PERSIST_REFERENCE_LINE_COUNT_AND_TOTAL_IN_PAGE.");
                }

                // Clearing the flag and refreshing again must hide the summary. This second Invoke
                // has no catch, so a failure inside it surfaces as a plain
                // TargetInvocationException.
                typeof(Billing).GetField("_isInvoiceSaved",
                    BindingFlags.Instance | BindingFlags.NonPublic).SetValue(preview, false);
                typeof(Billing).GetMethod("RefreshApprovedInvoiceSummary",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(preview, null);
                if (approvedSummary.Visible) {
                    throw new InvalidOperationException(
                        "BILLING_APPROVAL_SUMMARY_MUST_HIDE_FOR_UNSAVED_INVOICE.");
                }

                // Four client sizes run from 960x640 up to 1920x1080. The same preview is reused,
                // so each size starts from the layout left by the previous one.
                var sizes = new[] {
                    new Size(960, 640), new Size(1024, 650),
                    new Size(1280, 760), new Size(1920, 1080)
                };

                foreach (var size in sizes) {
                    Prepare(preview, size);
                    // Prepare is expected to leave exactly the requested client size. A clamped
                    // size fails here, with both the requested and the actual size in the message,
                    // instead of being measured as if it were correct.
                    if (preview.ClientSize != size) {
                        throw new InvalidOperationException("BILLING_REQUESTED_SIZE_CLAMPED requested="
                            + size + " actual=" + preview.ClientSize + ".");
                    }

                    // The theme layout refresh and PerformLayout both run before any bounds are
                    // read, so the measurements reflect the size just applied.
                    CommerceWorkspaceTheme.RefreshLayout(preview);
                    preview.PerformLayout();

                    var strip = Require<Panel>(preview, "pnlBillingScanStrip");
                    var sidebar = Require<Panel>(preview, "pnlBillingSidebar");
                    var totals = Require<Panel>(preview, "pnlTotals");
                    var cart = Require<Panel>(preview, "pnlCartHost");
                    var scanRectangle = cart.Bounds;
                    // The cart host must not intersect the sidebar, and the separate totals panel
                    // must be hidden at every tested size.
                    if (scanRectangle.IntersectsWith(sidebar.Bounds) || totals.Visible) {
                        throw new InvalidOperationException(
                            "BILLING_CART_OVERLAP size=" + size + ".");
                    }

                    // For each of the five summary names, the customer type selector and the
                    // summary control must fit horizontally within the sidebar. The summary
                    // control must also be a direct child of the sidebar, not nested in another
                    // container.
                    foreach (var summaryName in new[] {
                        "lblCheckoutTitle", "PriceBDLabel", "PriceADLabel",
                        "lblCheckoutPayment", "TimingLabel"}) {
                        var customerTypeSelector = Require<Control>(sidebar, "btnBillingCustomerType");
                        RequireHorizontallyInside(sidebar, customerTypeSelector, "Customer type selector");
                        var inside = Require<Control>(sidebar, summaryName);
                        RequireHorizontallyInside(sidebar, inside, "Invoice summary/" + summaryName);
                        if (!ReferenceEquals(inside.Parent, sidebar)) {
                            throw new InvalidOperationException(
                                "BILLING_SUMMARY_PARENT control=" + summaryName);
                        }
                    }
                    var customerType = Require<Control>(sidebar, "btnBillingCustomerType");
                    var legacyCustomerConfirm = Require<Control>(sidebar, "btnConfirmCustomer");
                    if (!customerType.Visible || !customerType.Text.Contains("نوع العميل")) {
                        throw new InvalidOperationException(
                            "BILLING_CUSTOMER_TYPE_NOT_VISIBLE size=" + size + ".");
                    }
                    RequireInside(sidebar, customerType, "Customer type indicator");
                    // Hit-tests the centre of the customer-type control. For example, a 200x40
                    // control at (10, 50) is probed at (110, 70). Skipping invisible children
                    // means a hidden control does not count, but a visible sibling found at that
                    // point fails the check and is named in the message.
                    var customerTypeHit = sidebar.GetChildAtPoint(
                        new Point(customerType.Left + customerType.Width / 2,
                            customerType.Top + customerType.Height / 2),
                        GetChildAtPointSkip.Invisible);
                    if (!ReferenceEquals(customerTypeHit, customerType)) {
                        throw new InvalidOperationException(
                            "BILLING_CUSTOMER_TYPE_COVERED size=" + size
                            + " by=" + (customerTypeHit == null ? "none" : customerTypeHit.Name) + ".");
                    }
                    // The accessible name is checked for the same Arabic caption separately from
                    // Text, since the two properties are set independently.
                    if (customerType.AccessibleName == null
                        || !customerType.AccessibleName.Contains("نوع العميل")) {
                        throw new InvalidOperationException(
                            "BILLING_CUSTOMER_TYPE_ACCESSIBLE_NAME size=" + size + ".");
                    }
                    // The string indexer on Controls searches direct children only, so this check
                    // covers a control of that name placed straight in the sidebar.
                    if (sidebar.Controls["openCustomerManagementFromBilling"] != null) {
                        throw new InvalidOperationException(
                            "BILLING_SEPARATE_CUSTOMER_SELECTION_ACTION_VISIBLE size=" + size + ".");
                    }
                    // The older confirm button is looked up, but it must not be visible.
                    if (legacyCustomerConfirm.Visible) {
                        throw new InvalidOperationException(
                            "BILLING_REDUNDANT_CUSTOMER_CONFIRM_VISIBLE size=" + size + ".");
                    }
                    // The home-screen customer records must not reappear as cashier controls.
                    foreach (var retiredCustomerControl in new[] {
                        "lblCustomerName", "lblCustomerPhone", "lblCustomerAddress",
                        "cmbCustomerName", "cmbCustomerPhone", "txtCustomerAddress",
                        "CustomerIdLabel", "CustomerNameLabel", "CustomerPhoneLabel",
                        "CustomerAddressLabel", "lblCheckoutCustomerTitle"}) {
                        // Find is used here rather than Require. A retired control that is gone
                        // altogether passes, and only one that is present and visible fails.
                        var retiredControl = Find<Control>(preview, retiredCustomerControl);
                        if (retiredControl != null && retiredControl.Visible) {
                            throw new InvalidOperationException(
                                "BILLING_CUSTOMER_PERSONAL_DATA_VISIBLE control="
                                + retiredCustomerControl + " size=" + size + ".");
                        }
                    }
                    var creditBalanceLabel = Require<Control>(sidebar, "lblCustomerCreditBalance");
                    var creditSwitch = Require<Control>(sidebar, "chkUseCustomerCredit");
                    // The cashier selector and the discount field must be AntdUI types. The type
                    // test on the returned Control fails if the name is bound to a plain WinForms
                    // control.
                    if (!(Require<Control>(sidebar, "SelectEmployee") is AntdUI.Select)) {
                        throw new InvalidOperationException(
                            "BILLING_CASHIER_SELECTOR_NOT_ANTDUI size=" + size + ".");
                    }
                    if (!(Require<Control>(sidebar, "txtDiscountPercent") is AntdUI.Input)) {
                        throw new InvalidOperationException(
                            "BILLING_DISCOUNT_INPUT_NOT_ANTDUI size=" + size + ".");
                    }
                    // Only RightToLeft.No passes. Both Inherit and Yes fail, so the discount input
                    // needs an explicit left-to-right setting.
                    if (Require<AntdUI.Input>(sidebar, "txtDiscountPercent").RightToLeft != RightToLeft.No) {
                        throw new InvalidOperationException(
                            "BILLING_DISCOUNT_DIRECTION size=" + size + ".");
                    }
                    var invoiceNotes = Require<TextBox>(sidebar, "txtInvoiceNotes");
                    VerifyCommerceNotesFrame(invoiceNotes, "billingNotesFrame");
                    var invoiceNotesBacking = Require<AntdUI.Input>(
                        preview, "txtInvoiceNotesAntdBacking");
                    // The visible notes editor is the plain TextBox. The AntdUI backing input must
                    // stay hidden.
                    if (!invoiceNotes.Visible || invoiceNotesBacking.Visible) {
                        throw new InvalidOperationException(
                            "BILLING_NOTES_EDITOR_VISIBILITY size=" + size + ".");
                    }
                    // Test text is written in both directions and the original text is then put
                    // back, so later sizes see the notes unchanged.
                    var originalNotes = invoiceNotes.Text;
                    invoiceNotes.Text = "ملاحظة بيع — Paracetamol 500 mg";
                    // Writing the TextBox must update the hidden backing input at once, and
                    // writing the backing must update the TextBox. The error codes tie these two
                    // directions to saving and to restoring an invoice.
                    if (invoiceNotesBacking.Text != invoiceNotes.Text) {
                        throw new InvalidOperationException(
                            "BILLING_NOTES_SAVE_SYNCHRONIZATION size=" + size + ".");
                    }
                    invoiceNotesBacking.Text = "استعادة الفاتورة — Invoice 123";
                    if (invoiceNotes.Text != invoiceNotesBacking.Text) {
                        throw new InvalidOperationException(
                            "BILLING_NOTES_RESTORE_SYNCHRONIZATION size=" + size + ".");
                    }
                    // The original is restored through the TextBox. By the check above, that also
                    // carries it back into the backing input.
                    invoiceNotes.Text = originalNotes;

                    // "الرصيد المتاح" is intentionally removed from the cashier surface.
                    if (creditBalanceLabel.Visible) {
                        throw new InvalidOperationException(
                            "BILLING_CUSTOMER_CREDIT_BALANCE_VISIBLE size=" + size + ".");
                    }
                    // Seven controls are listed in the top-to-bottom order they must stack in the
                    // sidebar: customer type first and the credit switch last.
                    var orderedSummaryControls = new[] {
                        customerType,
                        Require<Control>(sidebar, "lblCheckoutTitle"),
                        Require<Control>(sidebar, "PriceBDLabel"),
                        Require<Control>(sidebar, "PriceADLabel"),
                        Require<Control>(sidebar, "lblCheckoutPayment"),
                        Require<Control>(sidebar, "TimingLabel"),
                        creditSwitch
                    };
                    // Each adjacent pair must not overlap vertically. A previous Bottom of 120
                    // with a next Top of 118 fails. Touching edges, 120 and 120, pass, because
                    // Bottom is Top plus Height.
                    for (int index = 1; index < orderedSummaryControls.Length; index++) {
                        if (orderedSummaryControls[index - 1].Bottom
                            > orderedSummaryControls[index].Top) {
                            throw new InvalidOperationException(
                                "BILLING_SUMMARY_OVERLAP before=" + orderedSummaryControls[index - 1].Name
                                + " after=" + orderedSummaryControls[index].Name + " size=" + size + ".");
                        }
                    }
                    RequireHorizontallyInside(sidebar, creditSwitch,
                        "Customer credit invoice input");
                    // The older barcode text box and its label must stay hidden, and the box must
                    // be out of the tab order.
                    var original = Require<Control>(strip, "txtBarcode");
                    if (original.Visible || original.TabStop
                        || Require<Control>(strip, "lblBarcode").Visible) {
                        throw new InvalidOperationException(
                            "BILLING_LEGACY_BARCODE_INPUT_VISIBLE size=" + size + ".");
                    }

                    // The medicine selector must be the MedicineSearchComboBox, visible, a tab
                    // stop, and inside the scan strip.
                    var medicineSelector = Require<Control>(strip, "MediComboCb");
                    if (!(medicineSelector is MedicineSearchComboBox)
                            || !medicineSelector.Visible
                            || !medicineSelector.TabStop) {
                        throw new InvalidOperationException(
                            "BILLING_MEDICINE_SELECTOR_NOT_NATIVE_FALLBACK size=" + size + ".");
                    }
                    RequireInside(strip, medicineSelector, "اختيار صنف البيع");
                    var quantity = Require<Control>(strip, "txtQuantity");
                    // Quantity must be an AntdUI input with an explicit left-to-right direction,
                    // checked the same way as the discount field.
                    if (!(quantity is AntdUI.Input) || quantity.RightToLeft != RightToLeft.No) {
                        throw new InvalidOperationException(
                            "BILLING_QUANTITY_INPUT_NOT_ANTDUI_LTR size=" + size + ".");
                    }
                    RequireInside(strip, quantity, "كمية البيع");
                    RequireInside(strip, Require<Control>(strip, "btnAddToCart"), "زر إضافة البيع");
                    RequireInside(strip, Require<Control>(strip, "lblStockStatus"), "حالة مخزون البيع");

                    // The product selector cannot pass through the top of the quantity input.
                    var identity = Require<Control>(strip, "MediComboCb");
                    // The variables identity and quantityLabel hold the selector and the quantity
                    // input, fetched again by name.
                    var quantityLabel = Require<Control>(strip, "txtQuantity");
                    // Only a selector that starts above the quantity input's top and extends below
                    // it fails. A selector at Top 10, Bottom 40 against a quantity Top of 30
                    // fails, while two controls sharing the same Top pass.
                    if (identity.Top < quantityLabel.Top && identity.Bottom > quantityLabel.Top) {
                        throw new InvalidOperationException(
                            "BILLING_PRODUCT_QUANTITY_OVERLAP size=" + size + ".");
                    }

                    // The daily cart remains the readable dominant surface. It must not collapse
                    // when the actual window is short or when a compact pharmacy display is used.
                    var cartGrid = Require<DataGridView>(preview, "BillingGV");
                    // The grid must be at least 200 by 80 pixels. The message reports the grid,
                    // cart, scan strip, sidebar and main panel sizes, showing which region took
                    // the space.
                    if (cartGrid.Width < 200 || cartGrid.Height < 80) {
                        throw new InvalidOperationException(
                            "BILLING_GRID_SIZE size=" + size + " grid=" + cartGrid.Size + " cart=" + cart.Size
                            + " scan=" + strip.Size + " sidebar=" + sidebar.Size + " main=" + preview.Controls["pnlBillingMain"].Size + ".");
                    }

                    // Save/print sits in the footer action row, including at 960x640.
                    var footerButtons = Require<FlowLayoutPanel>(preview, "flowFooterButtons");
                    // The print-preview button must be a direct child of the footer flow and have
                    // a non-zero width and height.
                    var previewRealAction = Require<AntdUI.Button>(preview, "btnPreviewPrint");
                    if (!ReferenceEquals(previewRealAction.Parent, footerButtons)
                            || previewRealAction.Width <= 0
                            || previewRealAction.Height <= 0) {
                        throw new InvalidOperationException(
                            "BILLING_CHECKOUT_FOOTER size=" + size + ".");
                    }

                    // Recalculating the sale must preserve the total's presentation and position.
                    var totalsLabel = Require<Label>(sidebar, "PriceADLabel");
                    // The label's bounds are saved before recalculating, so any movement caused by
                    // UpdateTotalAmount or RefreshTotals can be compared afterwards.
                    var totalBounds = totalsLabel.Bounds;
                    typeof(Billing).GetMethod("UpdateTotalAmount",
                        BindingFlags.Instance | BindingFlags.NonPublic).Invoke(preview, null);
                    // After UpdateTotalAmount, the total label must keep no border, no clipping
                    // Region, and the theme's primary colour.
                    if (totalsLabel.BorderStyle != BorderStyle.None || totalsLabel.Region != null
                        || totalsLabel.ForeColor != UiTheme.Primary) {
                        throw new InvalidOperationException(
                            "Recalculating the sale must preserve its invoice summary presentation.");
                    }
                    CommerceWorkspaceTheme.RefreshTotals(preview);
                    // Left, Top and Width must match exactly. Height may grow but not shrink: a
                    // saved height of 40 accepts 48 and rejects 36.
                    if (totalsLabel.Left != totalBounds.Left || totalsLabel.Top != totalBounds.Top
                            || totalsLabel.Width != totalBounds.Width
                            || totalsLabel.Height < totalBounds.Height) {
                        throw new InvalidOperationException(
                            "BILLING_TOTAL_MOVED size=" + size + ".");
                    }

                    // Every footer action must follow the current DPI and design density.
                    foreach (var actionName in new[] {
                        "btnPreviewPrint", "btnSaveOnly", "btnClearInvoice", "btnBack" }) {
                        var action = Require<AntdUI.Button>(preview, actionName);
                        // The button height is converted to 96-DPI units before the radius is
                        // requested. At 144 DPI, a 54-pixel button maps to 54*96/144 = 36. A DPI
                        // below 96 is treated as 96, so heights are never scaled up.
                        var expectedRadius = DesktopDesignTokens.ActionRadius((int)Math.Round(
                            action.Height * 96d / Math.Max(96, ControlDpi.Of(action))));
                        // A radius left over from a previous size or DPI fails, so each resize
                        // must refresh the radius of every footer button.
                        if (action.Radius != expectedRadius) {
                            throw new InvalidOperationException(
                                "BILLING_RADIUS_NOT_REFRESHED control=" + actionName + ".");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the login form through both theme modes, both languages and five sizes. It checks
        /// window direction, password masking, role entries, field framing, overlap and compact
        /// behaviour.
        /// </summary>
        private static void VerifyLoginLayout() {
            // The theme setting is changed for each mode below, so its original value is kept for
            // the finally block.
            var originalTheme = Setings.Default.ThemeMode;
            // A null user source is passed to each Login built here. The role check below still
            // expects exactly two entries.
            Func<CancellationToken, Task<IReadOnlyList<LoginUserOption>>> noUserSource = null;
            try {
                foreach (var mode in new[] { "Light", "Dark" }) {
                    Setings.Default.ThemeMode = mode;
                    // UiTheme.Apply runs on a disposable form right after the setting changes and
                    // before either Login form is created.
                    using (var theme = new Form()) UiTheme.Apply(theme);
                    using (var directionPreview = new Login(false, true, false, noUserSource, true)) {
                        // A mixed Arabic and Latin username is typed once. The presentation check
                        // below expects it back with a role suffix for the current language, such
                        // as "مدير Admin — Manager" in English.
                        Require<ComboBox>(directionPreview, "username").Text = "مدير Admin";
                        foreach (var english in new[] { false, true }) {
                            // The preview switches language in place, while each probe gets the
                            // language as a constructor argument. This covers both the runtime
                            // switch and the initial setup.
                            directionPreview.ApplyPresentation(english);
                            using (var directionProbe = new Login(false, true,
                                    english, noUserSource, true)) {
                                // English is left-to-right with mirroring off; Arabic is
                                // right-to-left with mirrored layout on.
                                if (directionProbe.RightToLeft != (english
                                        ? RightToLeft.No : RightToLeft.Yes)
                                        || directionProbe.RightToLeftLayout == english) {
                                    throw new InvalidOperationException(
                                        "Login native window direction does not match its initial presentation.");
                                }
                                directionProbe.ShowInTaskbar = false;
                                directionProbe.StartPosition = FormStartPosition.Manual;
                                directionProbe.Location = new Point(-20000, -20000);
                                directionProbe.Show();
                                // DoEvents pumps pending messages so the probe finishes showing
                                // before its controls are read.
                                Application.DoEvents();
                                var probePassword = Require<TextBox>(directionProbe, "password");
                                probePassword.Text = "qa-only-3";
                                // The password must mask with '*' while UseSystemPasswordChar is
                                // off. No control named passwordVisibilityButton may exist at any
                                // depth, because Find is called with searchAllChildren set to
                                // true.
                                if (probePassword.UseSystemPasswordChar
                                        || probePassword.PasswordChar != '*'
                                        || directionProbe.Controls.Find(
                                            "passwordVisibilityButton", true).Length != 0) {
                                    throw new InvalidOperationException(
                                        "Login password must stay masked and expose no visibility action.");
                                }
                                var roleLabels = Require<ComboBox>(directionProbe, "username");
                                // There must be exactly two role entries. The first must contain
                                // the manager word and the second the user word in the current
                                // language, found by ordinal substring search.
                                if (roleLabels.Items.Count != 2
                                    || roleLabels.Items[0].ToString().IndexOf(
                                            english ? "Manager" : "مدير", StringComparison.Ordinal) < 0
                                    || roleLabels.Items[1].ToString().IndexOf(
                                            english ? "User" : "مستخدم", StringComparison.Ordinal) < 0) {
                                    throw new InvalidOperationException(
                                        "Login preview must show manager and regular user choices without passwords.");
                                }
                            }
                            // Growing to 1280x720 and then returning to 360x400 must produce a
                            // layout that passes again.
                            foreach (var layoutSize in new[] {
                                new Size(360, 400), new Size(640, 480),
                                new Size(820, 600), new Size(1280, 720),
                                // Repeats the original size to catch a layout that does not restore.
                                new Size(360, 400)
                            }) {
                                Prepare(directionPreview, layoutSize);
                                var card = Require<AntdUI.Panel>(directionPreview, "loginCard");
                                var hero = Require<Panel>(directionPreview, "loginHero");
                                // Named card controls are checked for containment only when
                                // visible, so hidden ones may lie outside the card.
                                foreach (var loginControlName in new[] {
                                    "label1", "loginSubtitle", "databaseSettingsButton",
                                    "label2", "loginUsernameFrame", "label3", "loginPasswordFrame",
                                    "chkRememberMe", "rememberHint", "button1", "button3" }) {
                                    var loginControl = Require<Control>(card, loginControlName);
                                    if (loginControl.Visible) RequireInside(card, loginControl, "Login/" + loginControlName);
                                }
                                // Every visible card child is compared with every other, in both
                                // orders, and the first overlap throws. A shared edge does not
                                // count, because Rectangle.IntersectsWith uses strict comparisons.
                                foreach (var first in card.Controls.Cast<Control>().Where(control => control.Visible)) {
                                    foreach (var second in card.Controls.Cast<Control>()
                                            .Where(control => control.Visible
                                                && !ReferenceEquals(control, first))) {
                                        if (first.Bounds.IntersectsWith(second.Bounds)) {
                                            throw new InvalidOperationException(
                                                "Login controls overlap: " + first.Name + "/" + second.Name);
                                        }
                                    }
                                }
                                var loginAction = Require<AntdUI.Button>(directionPreview, "button1");
                                var secondaryLoginAction = Require<AntdUI.Button>(directionPreview, "button3");
                                var connectionLoginAction = Require<AntdUI.Button>(
                                    directionPreview, "databaseSettingsButton");
                                var passwordFrame = Require<AntdUI.Panel>(card, "loginPasswordFrame");
                                var passwordBox = Require<TextBox>(passwordFrame, "password");
                                var usernameFrame = Require<AntdUI.Panel>(card, "loginUsernameFrame");
                                var usernameBox = Require<ComboBox>(
                                        usernameFrame, "username");
                                // The username combo must stay DropDown, which keeps typing
                                // possible, and its frame must match the password frame's height.
                                if (usernameBox.DropDownStyle != ComboBoxStyle.DropDown
                                        || usernameFrame.Height != passwordFrame.Height) {
                                    throw new InvalidOperationException(
                                        "Login fields must share a frame height and keep username typing available.");
                                }
                                // The password box must be a direct child of its frame and lie
                                // wholly within the frame's client area. The two frames must share
                                // a width, and the box must have no border of its own.
                                if (!ReferenceEquals(passwordBox.Parent, passwordFrame)
                                        || !passwordFrame.ClientRectangle.Contains(passwordBox.Bounds)
                                        || passwordFrame.Width != usernameFrame.Width
                                        || passwordBox.BorderStyle != BorderStyle.None
                                        || directionPreview.Controls.Find(
                                            "passwordVisibilityButton", true).Length != 0) {
                                    throw new InvalidOperationException(
                                        "Login password frame must fill the field row, align with username and expose no visibility action.");
                                }
                                // Connection settings are not offered from the login card.
                                if (connectionLoginAction.Visible) {
                                    throw new InvalidOperationException(
                                        "Login must not expose connection settings; F1 and the home gear are the only paths.");
                                }
                                // The login is an entry screen, not the home dashboard; the active
                                // database name belongs to the home screen.
                                var loginSubtitleText = Require<Label>(card, "loginSubtitle").Text;
                                // The subtitle is compared case-insensitively with the database
                                // name from the current connection profile. A blank name skips the
                                // check entirely.
                                var activeDatabase = ConnectionSettingsService.GetConnectionProfile()
                                    .DatabaseName;
                                if (!string.IsNullOrWhiteSpace(activeDatabase)
                                    && loginSubtitleText.IndexOf(activeDatabase,
                                            StringComparison.OrdinalIgnoreCase) >= 0) {
                                    throw new InvalidOperationException(
                                        "Login must not show the active database name; it belongs to the home screen.");
                                }
                                // The primary action must be at least 44 pixels tall, and so must
                                // the secondary one when it is visible. The primary's radius must
                                // equal the token for its current height, and the card must have
                                // radius 12 and shadow 0.
                                if (loginAction.Height < 44
                                    || (secondaryLoginAction.Visible && secondaryLoginAction.Height < 44)
                                    || loginAction.Radius != DesktopDesignTokens.ActionRadius(loginAction.Height)
                                    || card.Radius != 12 || card.Shadow != 0) {
                                    throw new InvalidOperationException(
                                        "Login AntdUI actions or card tokens are inconsistent at "
                                        + layoutSize + " in " + mode + ".");
                                }
                                // Only English is an LTR presentation; Arabic stays RTL.
                                if (directionPreview.Text != "TelviTia - "
                                        + (english ? "Sign in" : "تسجيل الدخول")
                                        || directionPreview.RightToLeft != (english
                                            ? RightToLeft.No : RightToLeft.Yes)
                                        || Require<Label>(directionPreview, "heroTitle").TextAlign
                                            != (english ? ContentAlignment.MiddleLeft
                                                : ContentAlignment.MiddleRight)
                                        || Require<ComboBox>(directionPreview, "username").Text
                                            != "مدير Admin — " + (english ? "Manager" : "مدير")
                                        || loginAction.AccessibleName != (english
                                            ? "Sign in to the system" : "دخول إلى النظام")) {
                                    throw new InvalidOperationException(
                                        "Login presentation or mixed username was not preserved at "
                                        + layoutSize + " in " + mode + "; title=" + directionPreview.Text
                                        + "; rtl=" + directionPreview.RightToLeft
                                        + "; heroAlign=" + Require<Label>(directionPreview, "heroTitle").TextAlign
                                        + "; username=" + Require<ComboBox>(directionPreview, "username").Text
                                        + "; signIn=" + loginAction.AccessibleName);
                                }
                                if (hero.Visible) {
                                    // When the hero panel is visible, the card sits on the reading
                                    // edge: left of the hero in English, right of it in Arabic.
                                    if (english ? card.Left >= hero.Left : card.Left <= hero.Left) {
                                        throw new InvalidOperationException(
                                            "Login card is not on the reading edge at " + layoutSize + " in " + mode + ".");
                                    }
                                }
                                // The sizes 360x400 and 640x480 reach this branch. There, the
                                // sign-in button's bottom in screen coordinates must not pass the
                                // client area's bottom, and both the picture and the secondary
                                // action must be hidden.
                                if (layoutSize.Height < 500) {
                                    if (loginAction.PointToScreen(Point.Empty).Y + loginAction.Height
                                            > directionPreview.PointToScreen(Point.Empty).Y
                                                + directionPreview.ClientSize.Height
                                            || Require<Control>(card, "pictureBox1").Visible
                                            || secondaryLoginAction.Visible)
                                        throw new InvalidOperationException(
                                            "Compact login must show the primary action without scrolling past decoration at "
                                            + layoutSize + ".");
                                }
                            }
                        }
                    }
                }
            } finally {
                // Writes back the original theme setting and reapplies it through a disposable
                // form, whether the checks above passed or threw.
                Setings.Default.ThemeMode = originalTheme;
                using (var theme = new Form()) UiTheme.Apply(theme);
            }
        }

        /// <summary>
        /// Builds a bare host with a bottom-docked panel holding a fill-docked flow panel, adds
        /// seven buttons, and requires every button to stay within the flow after layout at each
        /// width.
        /// </summary>
        private static void VerifyActionRows() {
            using (var host = new Form()) {
                var outer = new Panel { Name = "pnlPurchasesActions", Dock = DockStyle.Bottom,
                    Padding = new Padding(12, 8, 12, 8) };
                // The flow carries the same name as the billing footer flow looked up earlier.
                var buttonFlow = new FlowLayoutPanel { Name = "flowFooterButtons", Dock = DockStyle.Fill,
                    Padding = new Padding(0, 4, 0, 4) };
                host.Controls.Add(outer);
                outer.Controls.Add(buttonFlow);
                // Default buttons are 75 pixels wide with 3-pixel margins, so seven of them need
                // about 567 pixels in one row. At widths of 340 and 500, the flow must wrap them.
                for (int index = 0; index < 7; index++) {
                    buttonFlow.Controls.Add(new Button { Text = "إجراء " + index });
                }
                // The list ends back at 340, so wrapping must still work after the row has been
                // laid out at 1280.
                foreach (int actionRowWidth in new[] { 340, 500, 960, 1280, 340 }) {
                    Prepare(host, new Size(actionRowWidth, 720));
                    CommerceWorkspaceTheme.RefreshLayout(host);
                    host.PerformLayout();
                    foreach (Control action in buttonFlow.Controls) {
                        RequireInside(buttonFlow, action, "Wrapped action");
                    }
                }
            }
        }
    }
}
