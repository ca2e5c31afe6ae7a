/*
 * Runs two layout and accessibility self-checks on real forms, each kept off-screen, and throws on
 * the first rule it finds broken, with the failing sizes and values in the message. The receipt
 * voucher check opens one ReceiptVoucherForm and resizes it to three sizes. At each size it checks
 * scroll position, the side panel width for cash and cheque modes, header isolation, palette,
 * Arabic versus numeric text direction, minimum heights and footer buttons. It then calls the
 * private save routine once, which must return zero. The ledger check builds a fresh
 * GeneralLedgerPreview for each theme and language pair and exercises two checkboxes through
 * accessibility, simulated keys, clicks, a disabled parent, a background thread, live theme and
 * direction switches, and disposal. It restores the saved theme setting in a finally block.
 */
using AntdUI;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Uses one form instance for every size, so cheque and cash switches and the date edits
        /// must leave it back in cash mode with its original date before the next size runs.
        /// </summary>
        private static void VerifyReceiptVoucherLayout()
        {
            // The using block disposes the form after all sizes and the save call have finished.
            using (ReceiptVoucherForm form = new ReceiptVoucherForm("ReceiptExternal", true))
            {
                // The form is shown at -20000,-20000 so it is laid out and visible without
                // appearing on screen. WinForms reports a child as not Visible while its form is
                // hidden, so the cheque.Visible checks need Show.
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                // Only 960 and 1024 are below the 1120 compact threshold, so the cheque/cash
                // toggle runs twice. Only 960 runs the date round trip.
                Size[] voucherSizes =
                {
                    new Size(960, 600), new Size(1024, 640), new Size(1280, 760)
                };
                foreach (Size size in voucherSizes)
                {
                    // Each size is applied before any control is read, so every bound and height
                    // below reflects that size.
                    Prepare(form, size);
                    Panel main = Require<Panel>(form, "receiptVoucherMain");
                    ThemedDocumentViewport contentViewport = Require<ThemedDocumentViewport>(
                        form, "receiptVoucherContentViewport");
                    Panel contentHost = Require<Panel>(form, "receiptVoucherContentHost");
                    // After a resize the scroll host and vertical scroll must both sit at zero.
                    // The message adds the active control and the history grid focus to help find
                    // what moved it.
                    if (contentHost.Top != 0 || contentViewport.YScroll.Value != 0)
                        throw new InvalidOperationException(
                            "Voucher must open at its first fields after resizing: host=" +
                            contentHost.Bounds + ", position=" + contentViewport.YScroll.Value +
                            ", active=" + form.ActiveControl?.Name + ", historyFocus=" +
                            Require<DataGridView>(form, "receiptVoucherHistory").Focused + ".");
                    Panel side = Require<Panel>(form, "receiptVoucherSide");
                    Panel balance = Require<Panel>(form, "receiptVoucherBalancePanel");
                    Label balanceTitle = Require<Label>(form, "receiptVoucherBalance");
                    Panel cheque = Require<Panel>(form, "receiptVoucherChequePanel");
                    Label chequeTitle = Require<Label>(form, "receiptVoucherChequeTitle");
                    TableLayoutPanel editor = Require<TableLayoutPanel>(
                        form, "receiptVoucherForm");
                    Panel header = Require<Panel>(form, "receiptVoucherHeader");
                    Label screenTitle = Require<Label>(form, "receiptVoucherScreenTitle");
                    Panel toolbar = Require<Panel>(form, "receiptVoucherToolbar");
                    DataGridView grid = Require<DataGridView>(form, "receiptVoucherHistory");
                    ComboBox party = Require<ComboBox>(form, "receiptVoucherPartyAccount");
                    ComboBox currency = Require<ComboBox>(form, "receiptVoucherCurrency");
                    ComboBox settlement = Require<ComboBox>(form, "receiptVoucherSettlementAccount");
                    Require<AntdUI.Select>(form, "receiptVoucherBranch");
                    Require<ComboBox>(form, "receiptVoucherCostCenter");
                    Require<ComboBox>(form, "receiptVoucherRepresentative");
                    Require<AntdUI.Select>(form, "receiptVoucherChequeStatus");
                    DatePicker date = Require<DatePicker>(form, "receiptVoucherDate");
                    DatePicker chequeDate = Require<DatePicker>(form, "receiptVoucherChequeDate");
                    Input amount = Require<Input>(form, "receiptVoucherAmount");
                    Input rate = Require<Input>(form, "receiptVoucherExchangeRate");
                    Input local = Require<Input>(form, "receiptVoucherLocalValue");
                    TextBox partyName = Require<TextBox>(form, "receiptVoucherPartyName");
                    Require<TextBox>(form, "receiptVoucherNumber");
                    Require<TextBox>(form, "receiptVoucherNotes");
                    Require<TextBox>(form, "receiptVoucherChequeBank");
                    Require<Input>(form, "receiptVoucherChequeNumber");
                    // These lookups can return null and are checked at the footer test further
                    // down. The two buttons are found by their accessible-name text.
                    Button save = FindControlByAccessibleName<Button>(form, "حفظ");
                    Button exit = FindControlByAccessibleName<Button>(form, "خروج");
                    // Cash is the expected starting mode, so the cheque panel must be hidden. The
                    // side panel is 260 wide below 1120 and 315 otherwise, e.g. 1024 gives 260 and
                    // 1280 gives 315.
                    if (cheque.Visible || side.Width != (size.Width < 1120 ? 260 : 315))
                        throw new InvalidOperationException(
                            "Cash voucher shows irrelevant cheque fields or wastes compact form width at " +
                            size + ".");
                    if (size.Width < 1120)
                    {
                        // Reflection reaches the non-public SetPaymentMethod. GetMethod returns
                        // null when nothing matches, which the null check below turns into a clear
                        // failure instead of a NullReferenceException at Invoke.
                        MethodInfo mode = typeof(ReceiptVoucherForm).GetMethod(
                            "SetPaymentMethod", BindingFlags.Instance | BindingFlags.NonPublic);
                        AntdUI.Button chequeButton = Require<AntdUI.Button>(
                            form, "receiptVoucherMethod_Cheque");
                        AntdUI.Button cashButton = Require<AntdUI.Button>(
                            form, "receiptVoucherMethod_Cash");
                        if (mode == null)
                            throw new InvalidOperationException(
                                "Voucher payment-method action is missing.");
                        // Switching to cheque passes the mode name and the cheque button's
                        // container. PerformLayout forces the layout to run now, so the side width
                        // is current when it is asserted.
                        mode.Invoke(form, new object[] { "Cheque", chequeButton.Parent });
                        form.PerformLayout();
                        // Even in compact mode, cheque mode must widen the side panel to the full
                        // 315 and show the panel enabled.
                        if (!cheque.Visible || side.Width != 315 || !cheque.Enabled)
                            throw new InvalidOperationException(
                                "Cheque fields did not appear with adequate width in compact mode: visible=" +
                                cheque.Visible + ", sideWidth=" + side.Width + ", enabled=" + cheque.Enabled + ".");
                        // Cheque mode must keep 44-pixel targets. The control is fetched again
                        // here, and the cheque panel must be at least 330 high to hold its fields.
                        if (Require<DatePicker>(form, "receiptVoucherChequeDate").Height < 44 ||
                            cheque.Height < 330)
                            throw new InvalidOperationException(
                                "Cheque fields lost their 44-pixel interaction targets.");
                        // Switching back to cash must return to 260 and hide the panel. The later
                        // checks at this size rely on cash mode, because the cheque background is
                        // only tested while visible.
                        mode.Invoke(form, new object[] { "Cash", cashButton.Parent });
                        form.PerformLayout();
                        if (cheque.Visible || side.Width != 260)
                            throw new InvalidOperationException(
                                "Returning to cash did not restore the compact layout.");
                    }
                    // The header must use the page background and show the form caption fully
                    // inside its client area. It must contain no AntdUI buttons and no visible
                    // session header row crossing the title, and it must end above the main panel.
                    if (header.BackColor != UiTheme.Background ||
                        screenTitle.Text != form.Text ||
                        !header.ClientRectangle.Contains(screenTitle.Bounds) ||
                        header.Controls.OfType<Button>().Any() ||
                        header.Controls.OfType<HomeSessionHeader>().Any(
                            row => row.Visible && row.Bounds.IntersectsWith(screenTitle.Bounds)) ||
                        header.Bottom > main.Top)
                        throw new InvalidOperationException(
                            "Receipt voucher title is not alone at the top at " + size + ": header=" +
                            header.Bounds + ", title=" + screenTitle.Bounds + ", main=" + main.Bounds +
                            ", titleText=" + screenTitle.Text + ", formText=" + form.Text +
                            ", headerButtons=" + header.Controls.OfType<Button>().Count() +
                            ", headerColor=" + header.BackColor + ", themeBackground=" +
                            UiTheme.Background + ".");
                    // The editor, toolbar and history grid must each stay within the form's width
                    // at every size.
                    RequireHorizontallyInside(form, editor, "receipt voucher editor " + size);
                    RequireHorizontallyInside(form, toolbar, "receipt voucher toolbar " + size);
                    RequireHorizontallyInside(form, grid, "receipt voucher history " + size);
                    // The content host must fit the editor, a 26-pixel gap and at least 120 of
                    // grid, e.g. a 436-high editor needs a host of at least 582. Text pickers must
                    // be right-to-left, while numbers and dates are left-to-right. The grid must
                    // hold exactly one row.
                    if (editor.Height < 436 || toolbar.Height < 60 ||
                        grid.Height < 120 || !grid.ReadOnly ||
                        !contentViewport.AutoScroll ||
                        contentHost.Height < editor.Height + 26 + 120 ||
                        contentViewport.Bottom > toolbar.Top ||
                        party.RightToLeft != RightToLeft.Yes ||
                        settlement.RightToLeft != RightToLeft.Yes ||
                        currency.RightToLeft != RightToLeft.Yes ||
                        partyName.RightToLeft != RightToLeft.Yes ||
                        amount.RightToLeft != RightToLeft.No ||
                        rate.RightToLeft != RightToLeft.No ||
                        local.RightToLeft != RightToLeft.No || grid.Rows.Count != 1 ||
                        date.RightToLeft != RightToLeft.No ||
                        chequeDate.RightToLeft != RightToLeft.No ||
                        !date.Value.HasValue || !chequeDate.Value.HasValue)
                        throw new InvalidOperationException(
                            "Receipt voucher AntdUI, responsive layout, or Arabic/numeric direction policy is invalid at " +
                            size + ".");
                    // Both dates must parse through the shared reader before anything else depends
                    // on them.
                    DateTime firstDate;
                    DateTime selectedChequeDate;
                    if (!AntdDateInput.TryRead(date, out firstDate) ||
                        !AntdDateInput.TryRead(chequeDate, out selectedChequeDate))
                        throw new InvalidOperationException(
                            "Voucher dates are not safely readable at " + size + ".");
                    // Only 960 edits the date, because the edits change the form. The original
                    // value is kept in expectedFirstDate so it can be written back before the next
                    // size.
                    if (size.Width == 960)
                    {
                        DateTime expectedFirstDate = firstDate;
                        // Text typed into the picker must be readable at once, before any commit,
                        // as the parsed date.
                        date.Text = "2026/09/23";
                        if (!AntdDateInput.TryRead(date, out firstDate) ||
                            firstDate != new DateTime(2026, 9, 23))
                            throw new InvalidOperationException(
                                "Voucher did not read the visible document date before commit.");
                        // A date just below the SQL-compatible minimum must be refused. TryRead's
                        // failure is the expected result, and firstDate is restored right after.
                        date.Text = "1752/12/31";
                        if (AntdDateInput.TryRead(date, out firstDate))
                            throw new InvalidOperationException(
                                "Voucher accepted a date below the SQL-compatible minimum.");
                        // SetDate must restore the visible text as well as the stored value, so a
                        // fresh read returns the original date.
                        AntdDateInput.SetDate(date, expectedFirstDate);
                        if (!AntdDateInput.TryRead(date, out firstDate) ||
                            firstDate != expectedFirstDate)
                            throw new InvalidOperationException(
                                "Voucher date reset did not restore visible and stored values.");
                    }
                    // These are the same minimums already used inline in the combined check above.
                    int minimumEditorHeight = 436, minimumFieldHeight = 44;
                    // The content cards use the surface color and the balance title uses the
                    // primary color. The cheque background is checked only while the panel is
                    // visible, but the cheque title color is always checked.
                    if (main.BackColor != UiTheme.Surface || side.BackColor != UiTheme.Surface ||
                        balance.BackColor != UiTheme.Surface ||
                        balanceTitle.ForeColor != UiTheme.Primary ||
                        editor.BackColor != UiTheme.Surface ||
                        ((cheque.Visible && cheque.BackColor != UiTheme.Surface) ||
                         chequeTitle.ForeColor != UiTheme.Text))
                        throw new InvalidOperationException(
                            "Receipt voucher content and editor cards must use the active surface palette at " +
                            size + ".");
                    if (editor.Height < minimumEditorHeight)
                        throw new InvalidOperationException(
                            "Receipt voucher editor height is " + editor.Height + " at " + size + ".");
                    if (amount.Height < minimumFieldHeight)
                        throw new InvalidOperationException(
                            "Receipt voucher amount input height is " + amount.Height + " at " + size + ".");
                    // In each panel directly inside the editor, the first label is the caption and
                    // the first other control is its input. The caption must be as tall as its
                    // text wrapped to its own width, end above the input, and the input must end
                    // inside the panel. Panels lacking either part are skipped.
                    foreach (Panel panel in editor.Controls.OfType<Panel>())
                    {
                        Label caption = panel.Controls.OfType<Label>().FirstOrDefault();
                        Control box = panel.Controls.Cast<Control>().FirstOrDefault(
                            control => !ReferenceEquals(control, caption));
                        if (caption != null && box != null && (caption.Height < TextRenderer.MeasureText(
                            caption.Text, caption.Font,
                            new Size(caption.ClientSize.Width, int.MaxValue),
                            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height ||
                            caption.Bottom > box.Top || box.Bottom > panel.ClientSize.Height))
                            throw new InvalidOperationException(
                                "Receipt voucher field caption overlaps its input at " + size + ": " +
                                caption.Text);
                    }
                    // The exchange-rate input gets the same 44-pixel minimum as the amount input.
                    if (rate.Height < minimumFieldHeight)
                        throw new InvalidOperationException(
                            "Receipt voucher exchange-rate input height is " + rate.Height + " at " + size + ".");
                    // Save must sit in a container whose parent is the toolbar. Every AntdUI
                    // button inside the toolbar's flow groups must have a 1-pixel primary outline,
                    // be at least 44 by 44, and use a type other than Default. Buttons placed
                    // directly on the toolbar are not inspected.
                    if (save == null || save.Parent.Parent != toolbar || exit == null ||
                        toolbar.BackColor != UiTheme.Background ||
                        toolbar.Controls.OfType<FlowLayoutPanel>().SelectMany(
                            group => group.Controls.OfType<Button>()).Any(
                            action => action.BorderWidth != 1f ||
                                    action.DefaultBorderColor != UiTheme.Primary ||
                                    action.Height < minimumFieldHeight || action.Width < minimumFieldHeight ||
                                    action.Type == TTypeMini.Default))
                        throw new InvalidOperationException(
                            "Receipt voucher footer actions lost their consistent green outline at " +
                            size + ".");
                    // A button outside its group's client area means the flow group wrapped it
                    // onto a hidden line or cut it off.
                    foreach (FlowLayoutPanel group in toolbar.Controls.OfType<FlowLayoutPanel>())
                        foreach (Button action in group.Controls.OfType<Button>())
                            if (action.Left < 0 || action.Right > group.ClientSize.Width ||
                                action.Top < 0 || action.Bottom > group.ClientSize.Height)
                                throw new InvalidOperationException(
                                    "Receipt voucher footer action wraps or clips at " + size + ": " +
                                    action.AccessibleName);
                }
                // The private save routine is called by reflection once, after all sizes. It must
                // return zero, which this form mode requires to mean nothing was stored. Reading
                // Result on an unfinished task would block, so it runs after CompleteUiTask.
                Task<int> saveResult = (Task<int>)typeof(ReceiptVoucherForm).GetMethod(
                    "SaveVoucherAsync", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                CompleteUiTask(saveResult);
                if (saveResult.Result != 0)
                    throw new InvalidOperationException("Receipt voucher preview must never save a document.");
                // The window must keep normal sizable chrome, and its minimum width must not
                // exceed 960, the smallest size tested above.
                if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox ||
                    !form.MinimizeBox || form.MinimumSize.Width > 960)
                    throw new InvalidOperationException(
                        "Receipt vouchers must remain usable on compact desktop widths with standard window chrome.");
            }
        }
        /// <summary>
        /// Four theme and language pairs, two checkboxes and four sizes each give 32 size checks
        /// when everything passes, which the final PASS line reports.
        /// </summary>
        private static void VerifyGeneralLedgerCheckboxAccessibility()
        {
            // The global theme setting is changed below and must go back to this value even when a
            // check throws.
            string previousTheme = Properties.Setings.Default.ThemeMode;
            // The protected OnKeyUp and OnClick are called by reflection to simulate Space and a
            // pointer click without sending native input.
            MethodInfo keyUp = typeof(AccessibleAntdCheckbox).GetMethod(
                "OnKeyUp", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo mouseClick = typeof(AccessibleAntdCheckbox).GetMethod(
                "OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            int sizeChecks = 0;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        // The theme is set before each preview is built. It has to be set again on
                        // every pass, because the live theme switch further down flips it.
                        Properties.Setings.Default.ThemeMode = theme;
                        using (GeneralLedgerPreview preview = new GeneralLedgerPreview())
                        {
                            preview.ShowInTaskbar = false;
                            preview.StartPosition = FormStartPosition.Manual;
                            preview.Location = new Point(-20000, -20000);
                            preview.Show();
                            // Clearing MaximumSize lets the 1920x1080 case apply, since the
                            // ClientSize check requires the exact requested size.
                            preview.MaximumSize = Size.Empty;
                            preview.ApplyPresentation(english);
                            TableLayoutPanel filters = Require<TableLayoutPanel>(
                                preview, "generalLedgerFilters");
                            // This holds the last checkbox's accessible object after the loop, so
                            // the post-close check tests an object whose control has been
                            // disposed.
                            AccessibleObject availabilityAccessible = null;
                            foreach (string name in new[]
                            {
                                "generalLedgerIncludeOpening",
                                "generalLedgerIncludePrevious"
                            })
                            {
                                AccessibleAntdCheckbox copy = Require<AccessibleAntdCheckbox>(
                                    preview, name);
                                int changes = 0;
                                int clicks = 0;
                                // This stays null except during the background dispatch. While
                                // set, the CheckedChanged handler completes it so the waiting loop
                                // can stop.
                                TaskCompletionSource<bool> pendingAccessibilityChange = null;
                                // The changes and clicks counters let every action be checked for
                                // exactly one toggle, with no double firing.
                                copy.CheckedChanged += (sender, args) =>
                                {
                                    changes++;
                                    if (pendingAccessibilityChange != null)
                                        pendingAccessibilityChange.TrySetResult(true);
                                };
                                copy.Click += (sender, args) => clicks++;
                                // The expected caption is the Arabic text, passed through the
                                // language catalog when the preview is in English.
                                string label = name == "generalLedgerIncludeOpening"
                                    ? "الرصيد الافتتاحي"
                                    : "الرصيد السابق";
                                if (english)
                                    label = UiLanguageCatalog.Translate(label);
                                foreach (Size baseline in new Size[]
                                {
                                    new Size(760, 600), new Size(960, 640),
                                    new Size(1366, 768), new Size(1920, 1080)
                                })
                                {
                                    // DoEvents drains messages queued by the resize before the
                                    // bounds are measured.
                                    Prepare(preview, baseline);
                                    Application.DoEvents();
                                    RequireInside(filters, copy, "ledger checkbox " + name +
                                        " at " + baseline);
                                    // Each checkbox must be 44 high with no padding, transparent,
                                    // themed and tab-reachable. Its direction and alignment must
                                    // follow the language, and the accessible name must equal the
                                    // caption with the CheckButton role.
                                    if (preview.ClientSize != baseline ||
                                        copy.Height != 44 || copy.Padding != Padding.Empty ||
                                        !copy.TabStop || copy.BackColor != Color.Transparent ||
                                        copy.ForeColor != UiTheme.Text ||
                                        copy.Fill != UiTheme.Primary ||
                                        copy.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes) ||
                                        copy.TextAlign != (english ? ContentAlignment.MiddleLeft
                                            : ContentAlignment.MiddleRight) ||
                                        copy.Text != label ||
                                        copy.AccessibilityObject.Name != label ||
                                        copy.AccessibilityObject.Role != AccessibleRole.CheckButton)
                                        throw new Exception("Ledger checkbox layout/accessibility failed: " +
                                            name + ", " + theme + ", " + english + ", " +
                                            baseline + ".");
                                    // The caption needs 30 pixels of room beyond its measured
                                    // width, e.g. a 120-pixel caption needs a control at least 150
                                    // wide.
                                    Size captionSize = TextRenderer.MeasureText(copy.Text, copy.Font);
                                    if (captionSize.Width + 30 > copy.Width)
                                        throw new Exception("Ledger checkbox layout/accessibility failed: " +
                                            name + ", " + theme + ", " + english + ", " +
                                            baseline + ".");
                                    // Each size starts from whatever state the previous size left.
                                    // Later checks compare against this value and offsets from
                                    // these counters.
                                    bool retained = copy.Checked;
                                    int changesBefore = changes, clicksBefore = clicks;
                                    if (copy.AccessibilityObject.State.HasFlag(
                                        AccessibleStates.Checked) != retained)
                                        throw new Exception(
                                            "Ledger checkbox does not announce its checked state.");
                                    // One accessible default action must toggle once and raise
                                    // exactly one CheckedChanged and one Click. The announced
                                    // Checked state must match the new value.
                                    copy.AccessibilityObject.DoDefaultAction();
                                    Application.DoEvents();
                                    if (copy.Checked == retained || changes != changesBefore + 1 ||
                                        clicks != clicksBefore + 1 ||
                                        copy.AccessibilityObject.State.HasFlag(
                                            AccessibleStates.Checked) != copy.Checked)
                                        throw new Exception(
                                            "Ledger accessible action must toggle once.");
                                    // Space on key-up toggles back, bringing the total to two
                                    // changes and the value back to the retained one.
                                    keyUp.Invoke(copy, new object[] { new KeyEventArgs(Keys.Space) });
                                    if (copy.Checked != retained || changes != changesBefore + 2)
                                        throw new Exception(
                                            "Ledger software Space must toggle once.");
                                    // A click followed by a default action is two more toggles,
                                    // ending on the retained value with four changes in total.
                                    mouseClick.Invoke(copy, new object[] { EventArgs.Empty });
                                    copy.AccessibilityObject.DoDefaultAction();
                                    if (copy.Checked != retained || changes != changesBefore + 4)
                                        throw new Exception(
                                            "Ledger pointer/access actions changed the filter semantics.");
                                    // With the parent table disabled, all three inputs must do
                                    // nothing, leaving four changes, and the checkbox must report
                                    // Unavailable. The table is re-enabled before the next size.
                                    filters.Enabled = false;
                                    copy.AccessibilityObject.DoDefaultAction();
                                    keyUp.Invoke(copy, new object[] { new KeyEventArgs(Keys.Space) });
                                    mouseClick.Invoke(copy, new object[] { EventArgs.Empty });
                                    if (copy.Checked != retained || changes != changesBefore + 4 ||
                                        !copy.AccessibilityObject.State.HasFlag(
                                            AccessibleStates.Unavailable))
                                        throw new Exception(
                                            "Disabled ledger filters still accept user actions.");
                                    filters.Enabled = true;
                                    sizeChecks++;
                                }
                                // Switching the theme live must not toggle the filter. It must
                                // keep the caption, alignment and themed colors, which are re-read
                                // from UiTheme after the switch.
                                bool beforeTheme = copy.Checked;
                                int beforeThemeChanges = changes;
                                Properties.Setings.Default.ThemeMode =
                                    Properties.Setings.Default.ThemeMode == "Light" ? "Dark" : "Light";
                                UiTheme.Apply(preview);
                                if (copy.Checked != beforeTheme ||
                                    changes != beforeThemeChanges ||
                                    copy.Text != label ||
                                    copy.TextAlign != (english ? ContentAlignment.MiddleLeft
                                        : ContentAlignment.MiddleRight) ||
                                    copy.BackColor != Color.Transparent ||
                                    copy.ForeColor != UiTheme.Text ||
                                    copy.Fill != UiTheme.Primary)
                                    throw new Exception(
                                        "Live ledger theme changed a filter or lost its shared appearance.");
                                // Flipping the language away and back must leave the value, the
                                // change count and the caption as they were.
                                preview.ApplyPresentation(!english);
                                preview.ApplyPresentation(english);
                                if (copy.Checked != beforeTheme ||
                                    changes != beforeThemeChanges || copy.Text != label)
                                    throw new Exception(
                                        "Ledger direction switch changed the filter or caption.");
                                // The default action is called from a thread-pool thread. The loop
                                // keeps pumping UI messages for up to 10 seconds until
                                // CheckedChanged completes the pending source.
                                availabilityAccessible = copy.AccessibilityObject;
                                pendingAccessibilityChange = new TaskCompletionSource<bool>();
                                try
                                {
                                    CompleteUiTask(Task.Run(() => availabilityAccessible.DoDefaultAction()));
                                    DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                                    while (!pendingAccessibilityChange.Task.IsCompleted &&
                                        DateTime.UtcNow < deadline)
                                    {
                                        Application.DoEvents();
                                        Thread.Sleep(1);
                                    }
                                    if (!pendingAccessibilityChange.Task.IsCompleted)
                                        throw new Exception(
                                            "Ledger background accessibility dispatch did not complete: " +
                                            name + "; theme=" + theme + "; english=" + english +
                                            "; handle=" + copy.IsHandleCreated + "; visible=" +
                                            copy.Visible + "; enabled=" + copy.Enabled +
                                            "; disposed=" + copy.IsDisposed + "; checked=" + copy.Checked +
                                            "; retained=" + beforeTheme + "; changes=" + changes +
                                            "; before=" + beforeThemeChanges + ".");
                                    // The completion is awaited synchronously; the source is only
                                    // ever completed with true.
                                    pendingAccessibilityChange.Task.GetAwaiter().GetResult();
                                    Application.DoEvents();
                                }
                                finally
                                {
                                    // Clearing the source keeps later toggles from touching a
                                    // completed source.
                                    pendingAccessibilityChange = null;
                                }
                                // The background call must toggle the value exactly once.
                                if (copy.Checked == beforeTheme ||
                                    changes != beforeThemeChanges + 1)
                                    throw new Exception(
                                        "Ledger background access action failed to dispatch once.");
                                // A second default action on the UI thread restores the filter
                                // before the next checkbox or the close.
                                availabilityAccessible.DoDefaultAction();
                                if (copy.Checked != beforeTheme ||
                                    changes != beforeThemeChanges + 2)
                                    throw new Exception(
                                        "Ledger access action did not restore the filter.");
                            }
                            // A modeless form that is shown is disposed by Close. Its saved
                            // accessible object must then ignore the default action and report
                            // Unavailable.
                            preview.Close();
                            availabilityAccessible.DoDefaultAction();
                            if (!preview.IsDisposed ||
                                !availabilityAccessible.State.HasFlag(
                                    AccessibleStates.Unavailable))
                                throw new Exception(
                                    "Disposed ledger checkbox accessibility remains active.");
                        }
                    }
                }
                // The PASS line counts the size checks and lists the behaviors covered.
                Console.WriteLine("PASS ledger checkbox: " + sizeChecks +
                    " actual-size layouts, checked/default action/Space/click, " +
                    "disabled parent, thread/disposal, theme/direction and captions; no SQL/native input.");
            }
            finally
            {
                // The theme setting is restored whether the checks passed or threw.
                Properties.Setings.Default.ThemeMode = previousTheme;
            }
        }

    }
}
