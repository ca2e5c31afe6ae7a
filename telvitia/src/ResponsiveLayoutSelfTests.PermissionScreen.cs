/*
 * Runs layout, localization and state self-tests on the inventory operation dialog, the employee
 * permissions editor, the unsaved-changes dialog and the compact inventory report forms, throwing
 * InvalidOperationException at the first broken rule. Each form is shown far off-screen, passed to
 * Prepare with viewport sizes, and its named controls are looked up with Require and checked with
 * RequireInside. Non-public members such as SetMedicineOptions, ReadOverrides,
 * CaptureSavedOverrides and SetSummary are called through reflection to load data, read snapshots
 * and reset baselines. The shared ThemeMode and OpenScreensMaximized settings are changed during
 * the tests and put back in finally blocks.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks the three simple modes first and then the receipt mode. The receipt mode gets the
        /// detailed checks: layout at two viewports, input direction and limits, medicine selection
        /// and reset, parsing, English presentation, and a save that must report nothing written.
        /// </summary>
        private static void VerifyInventoryOperationInputs()
        {
            // Receipt is left out of this loop because it has extra controls and is checked on its
            // own below.
            foreach (InventoryOperationMode mode in new[]{
                InventoryOperationMode.OpeningStock,
                InventoryOperationMode.Adjustment,
                InventoryOperationMode.Issue })
            {
                using (InventoryOperationForm form = new InventoryOperationForm(mode, false))
                {
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    // Showing at a far negative location creates the window handles and runs
                    // layout without the window appearing on any ordinary desktop.
                    form.Location = new Point(-20000, -20000);
                    // Show must come before Prepare and the bounds checks, because the measured
                    // bounds depend on the created, laid-out form.
                    form.Show();
                    Prepare(form, new Size(860, 560));
                    FlowLayoutPanel actions = Require<FlowLayoutPanel>(form, "inventoryOperationFooter");
                    var reason = Require<TextBox>(form, "inventoryOperationNotes");
                    // The footer must sit exactly on the bottom client edge, and the notes box
                    // must be parented and visible, at 860x560.
                    if (actions.Bottom != form.ClientSize.Height || reason.Parent == null || !reason.Visible)
                        throw new InvalidOperationException("Inventory " + mode + " hides its reason or fixed approval action.");
                }
            }
            // The probe is disposed together with the receipt form, and only its ParseQuantity and
            // ParseMoney helpers are used below.
            using (InventoryOperationForm receipt = new InventoryOperationForm(
                InventoryOperationMode.Receipt, false))
            using (InventoryDataFormProbe probe = new InventoryDataFormProbe())
            {
                receipt.ShowInTaskbar = false;
                receipt.StartPosition = FormStartPosition.Manual;
                receipt.Location = new Point(-20000, -20000);
                receipt.Show();
                // Receipt adds two AntdUI medicine controls, date filters and the
                // shared Arabic reason to the variable movement editor.  The
                // dialog must keep its action bar and leading medicine command
                // inside every ordinary desktop scale.
                foreach (Size viewport in new[]{new Size(860, 560), new Size(1120, 700)})
                {
                    // Both viewports reuse one shown form, so every check below runs against the
                    // layout produced by the latest Prepare call.
                    Prepare(receipt, viewport);
                    FlowLayoutPanel filters = Require<FlowLayoutPanel>(receipt,"inventoryDataFilters");
                    FlowLayoutPanel actions = Require<FlowLayoutPanel>(receipt,"inventoryOperationFooter");
                    AntdUI.Button commit=Require<AntdUI.Button>(actions,"inventoryOperationCommit");
                    ComboBox selector = Require<ComboBox>(receipt,"inventoryOperationMedicine");
                    AntdUI.Button dropdown = Require<AntdUI.Button>(receipt,"inventoryOperationMedicineDropdown");
                    AntdUI.Input quantityInput = Require<AntdUI.Input>(receipt,"inventoryOperationQuantity");
                    // The filters may wrap onto more rows, but they must not extend past the right
                    // client edge and must stay at least 100 pixels tall.
                    if (filters.Right>receipt.ClientSize.Width || filters.Height<100)
                        throw new InvalidOperationException("Inventory receipt filters are clipped at " + viewport + ".");
                    // The dropdown button must share the selector's parent and lie fully within
                    // its bounds. The selector must lead the quantity field: in left-to-right it
                    // is further left on screen, and in right-to-left it is further right. The
                    // commit button must also keep a 1-pixel primary-colored border.
                    if (actions.Bottom != receipt.ClientSize.Height ||
                        commit.BorderWidth!=1F || commit.DefaultBorderColor!=UiTheme.Primary ||
                        dropdown.Parent!=selector.Parent ||
                        dropdown.Top<selector.Top || dropdown.Bottom>selector.Bottom ||
                        dropdown.Left<selector.Left || dropdown.Right>selector.Right ||
                        (UiDirection.IsLeftToRight
                            ? selector.PointToScreen(Point.Empty).X
                                >= quantityInput.PointToScreen(Point.Empty).X
                            : selector.PointToScreen(Point.Empty).X
                                <= quantityInput.PointToScreen(Point.Empty).X))
                        throw new InvalidOperationException(
                            "Inventory receipt action bar or leading field order is invalid at "
                            + viewport + ".");
                }
                var quantity = Require<AntdUI.Input>(receipt,"inventoryOperationQuantity");
                var money = Require<AntdUI.Input>(receipt, "inventoryOperationUnitAmount");
                var reason = Require<TextBox>(receipt, "inventoryOperationNotes");
                var medicine = Require<ComboBox>(receipt, "inventoryOperationMedicine");
                // Quantity and amount stay left-to-right even in Arabic, so digits read naturally.
                // The notes box stays right-to-left, multiline, capped at 500 characters, with no
                // scroll bars. Quantity and notes need non-blank accessible names.
                if (quantity.RightToLeft != RightToLeft.No || money.RightToLeft != RightToLeft.No ||
                    reason.RightToLeft != RightToLeft.Yes || !reason.Multiline || reason.MaxLength != 500 ||
                    reason.ScrollBars != ScrollBars.None || string.IsNullOrWhiteSpace(quantity.AccessibleName) ||
                    string.IsNullOrWhiteSpace(reason.AccessibleName))
                    throw new InvalidOperationException("Inventory operation input direction, note limit or accessibility changed.");
                // Display text and stored name differ on purpose, so the selection check can show
                // that the saved identity comes from MedName and not from the visible label.
                var medicines = new DataTable();
                medicines.Columns.Add("DisplayName", typeof(string));
                medicines.Columns.Add("MedName", typeof(string));
                medicines.Rows.Add("باراسيتامول 500 mg — شركة أ", "باراسيتامول 500 mg");
                medicines.Rows.Add("أموكسيسيلين 250 mg — شركة ب", "أموكسيسيلين 250 mg");
                typeof(InventoryOperationForm)
                    .GetMethod("SetMedicineOptions", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(receipt, new object[] { medicines });
                // Clicking the companion button must open the combo's list. It is closed again at
                // once so the next selection runs in a normal state.
                Require<AntdUI.Button>(receipt,"inventoryOperationMedicineDropdown").PerformClick();
                if (!medicine.DroppedDown) throw new InvalidOperationException("Inventory medicine dropdown action did not open the selector.");
                medicine.DroppedDown = false;
                // Selecting index 1 must make SelectedMedicine return that row's MedName value
                // exactly.
                medicine.SelectedIndex = 1;
                if ((string)typeof(InventoryOperationForm).GetMethod("SelectedMedicine", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(receipt, null) != "أموكسيسيلين 250 mg")
                    throw new InvalidOperationException("Inventory selector changed the saved medicine identity.");
                // Clear drops the rows but keeps the columns, so reloading the empty table checks
                // that the selector resets to index -1 with empty text.
                medicines.Clear();
                typeof(InventoryOperationForm)
                    .GetMethod("SetMedicineOptions", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(receipt, new object[] { medicines });
                if (medicine.SelectedIndex != -1 || medicine.Text.Length != 0)
                    throw new InvalidOperationException("Inventory selector kept a stale medicine after an empty lookup.");
                // "12" must parse to 12 and "1.25" to 1.25M, and notes mixing Arabic with Latin
                // text and digits must read back unchanged.
                quantity.Text = "12";
                money.Text = "1.25";
                reason.Text = "توريد تجريبي — Batch 500 mg";
                if (probe.ParseQuantity(quantity) != 12 || probe.ParseMoney(money) != 1.25M ||
                    reason.Text != "توريد تجريبي — Batch 500 mg")
                    throw new InvalidOperationException("Inventory AntdUI inputs changed quantity, money or mixed Arabic notes.");
                // Switches to English and calls Prepare again so the layout reflows. The form must
                // then be left-to-right without mirroring, use the English captions, and place the
                // medicine selector left of quantity.
                receipt.ApplyPresentation(true);
                Prepare(receipt, new Size(860, 560));
                var approval = Require<AntdUI.Button>(receipt, "inventoryOperationCommit");
                if (receipt.RightToLeft != RightToLeft.No || receipt.RightToLeftLayout ||
                    receipt.Text != "Stock receipt" || quantity.AccessibleName != "Receipt quantity" ||
                    reason.AccessibleName != "Movement reason or reference" ||
                    approval.Text != "Post movement" ||
                    medicine.PointToScreen(Point.Empty).X >= quantity.PointToScreen(Point.Empty).X)
                    throw new InvalidOperationException("Inventory operation English presentation failed.");
                // SaveOperation is invoked directly, bypassing any button state; the status label
                // must then say that no data was saved.
                typeof(InventoryOperationForm).GetMethod("SaveOperation",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(receipt, null);
                if (!Require<Label>(receipt, "inventoryDataStatus").Text.Contains("no data was saved"))
                    throw new InvalidOperationException("Inventory operation preview could reach persistence.");
                // Arabic is restored before disposal so the form leaves the English state it was
                // switched into.
                receipt.ApplyPresentation(false);
            }
        }

        /// <summary>
        /// Runs four passes (Light and Dark, each in Arabic then English) and puts the saved
        /// ThemeMode back afterwards, even when a check throws.
        /// </summary>
        private static void VerifyPermissionPresentation()
        {
            string originalTheme = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                {
                    // The theme setting is written before the editor is built in each pass, so
                    // each editor is constructed under the theme being tested.
                    telvitia.Properties.Setings.Default.ThemeMode = theme;
                    using (Form probe = new Form()) // Provides a native surface for GDI dither.
                        UiTheme.Apply(probe);
                    // A long mixed Arabic and Latin employee name stresses title wrapping at small
                    // sizes.
                    using (var form = new EmployeeOperationPermissionsForm(
                        "preview", "محمد عبدالرحمن أحمد صالح علي حسن الحضرمي Pharma 2026", true))
                    {
                        form.ApplyPresentation(english);
                        DataGridView overrides = Require<DataGridView>(form, "employeeOperationPermissionsGrid");
                        // These source identifiers must survive every localization
                        // and theme refresh although the visible cells show labels.
                        string saleIdentifier = (string)overrides.Rows[0].Tag;
                        string drugIdentifier = (string)overrides.Rows[1].Tag;
                        // Row 0 gets the allow choice and row 1 the deny choice. ReadOverrides
                        // must later map these to true and false under the identifiers read from
                        // the row tags.
                        overrides.Rows[0].Cells["Override"].Value = "سماح";
                        overrides.Rows[1].Cells["Override"].Value = "منع";
                        // Styling is applied again after the edits, to prove it keeps the grid's
                        // direction, the minimum widths of 190, 165 and 100, and the localized
                        // Effective header.
                        UiTheme.ApplyDataGridQuality(overrides, "لا توجد بيانات حالياً");
                        if (overrides.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes) ||
                            overrides.Columns["Operation"].MinimumWidth != 190 ||
                            overrides.Columns["Override"].MinimumWidth != 165 ||
                            overrides.Columns["Effective"].MinimumWidth != 100 ||
                            overrides.Columns["Effective"].HeaderText !=
                                (english ? "Effective access" : "النتيجة الفعلية"))
                            throw new InvalidOperationException(
                                "Permission presentation must retain its language and custom column widths after styling.");
                        // MinimumSize is an outer size, so the non-client border (outer width
                        // minus client width, and the same for height) is subtracted to get the
                        // smallest client viewport. For example, a minimum width of 656 with a
                        // 16-pixel border gives a client width of 640.
                        Size minimumSize = new Size(
                            form.MinimumSize.Width - (form.Width - form.ClientSize.Width),
                            form.MinimumSize.Height - (form.Height - form.ClientSize.Height));
                        foreach (Size viewport in new[] { minimumSize, new Size(620, 500),
                                                           new Size(960, 640) })
                        {
                            Prepare(form, viewport);
                            Label title = Require<Label>(form, "permissionsTitle");
                            Label subtitle = Require<Label>(form, "permissionsSubtitle");
                            foreach (Label label in new[] { title, subtitle })
                            {
                                // Measures the wrapped text height at the label's client width
                                // with unlimited height. A result taller than the label means
                                // lines would be cut off.
                                int height = TextRenderer.MeasureText(
                                    label.Text, label.Font,
                                    new Size(label.ClientSize.Width, int.MaxValue),
                                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                                if (height > label.ClientSize.Height ||
                                    label.AccessibleName != label.Text)
                                    throw new InvalidOperationException(
                                        "Permission employee identity or policy explanation is clipped: " + label.Name);
                            }
                            AntdUI.Panel card = Require<AntdUI.Panel>(form, "permissionsCard");
                            // The card must keep radius 12 with no shadow, and the grid must stay
                            // at least 60 pixels tall. The save button is read through
                            // AntdUI.IControl and must stay disabled.
                            if (card.Radius != 12 || card.Shadow != 0 || overrides.Height < 60 ||
                                ((AntdUI.IControl)Require<AntdUI.Button>(
                                    form, "saveEmployeeOperationPermissions")).Enabled)
                                throw new InvalidOperationException(
                                    "Permission card crowds the editor or permits a preview save.");
                            // ReadOverrides returns the explicit choices keyed by row tag. Exactly
                            // two entries are expected here: allow maps to true and deny maps to
                            // false.
                            var values = (Dictionary<string, bool>)typeof(EmployeeOperationPermissionsForm)
                                .GetMethod("ReadOverrides",
                                    BindingFlags.Instance | BindingFlags.NonPublic)
                                .Invoke(form, null);
                            // In English the Override header must equal the catalog translation of
                            // the Arabic heading; in Arabic it must be that heading unchanged.
                            if (values.Count != 2 || !values[saleIdentifier] ||
                                values[drugIdentifier] ||
                                overrides.Columns["Override"].HeaderText !=
                                    (english
                                        ? UiLanguageCatalog.Translate("تجاوز للموظف")
                                        : "تجاوز للموظف"))
                                throw new InvalidOperationException(
                                    "Permission presentation changed a grant, denial or translated heading.");
                            // Core columns must stay readable without depending
                            // on discoverable horizontal scrolling.  The role-default
                            // column appears only on wide grids; its value stays
                            // in the effective-access tooltip.
                            bool statusOk = overrides.Columns["Effective"].Visible &&
                                overrides.Columns["RoleDefault"].Visible ==
                                    (overrides.ClientSize.Width >= 690) &&
                                Convert.ToString(overrides.Rows[0].Cells["Effective"].Value)
                                    == (english ? "Allowed" : "مسموح") &&
                                Convert.ToString(overrides.Rows[1].Cells["Effective"].Value)
                                    == (english ? "Denied" : "غير مسموح") &&
                                overrides.Rows[0].Cells["Effective"].ToolTipText
                                    .Contains(english ? "Role:" : "الدور:");
                            if (!statusOk)
                                throw new InvalidOperationException(
                                    "Permission effective access is hidden, stale or untranslated.");
                        }
                    }
                }
            }
            finally { telvitia.Properties.Setings.Default.ThemeMode = originalTheme; }
        }

        /// <summary>
        /// Turns off OpenScreensMaximized so Prepare sizes take effect, and restores it in finally.
        /// The edit-state and presentation checks run first under the same setting.
        /// </summary>
        private static void VerifyPermissionSearch()
        {
            bool originalMaximized = telvitia.Properties.Setings.Default.OpenScreensMaximized;
            telvitia.Properties.Setings.Default.OpenScreensMaximized = false;
            try
            {
                VerifyPermissionEditState();
                VerifyPermissionPresentation();
                using (var form = new EmployeeOperationPermissionsForm("preview", "موظف تجريبي", true))
                {
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-20000, -20000);
                    form.Show();
                    var search = Require<TextBox>(form, "permissionsSearch");
                    var frame = Require<AntdUI.Panel>(form, "permissionsSearchFrame");
                    var grid = Require<DataGridView>(form, "employeeOperationPermissionsGrid");
                    // The row count is recorded so filtering can be shown to hide rows, not remove
                    // them. At least two rows are needed for the allow and deny fixture.
                    int rows = grid.Rows.Count;
                    if (rows < 2) throw new InvalidOperationException("Permission search fixture is incomplete.");
                    string saleIdentifier = (string)grid.Rows[0].Tag;
                    string drugIdentifier = (string)grid.Rows[1].Tag;
                    grid.Rows[0].Cells["Override"].Value = "سماح";
                    grid.Rows[1].Cells["Override"].Value = "منع";
                    foreach (bool english in new[] { false, true })
                    {
                        form.ApplyPresentation(english);
                        foreach (Size viewport in new[] { new Size(620, 500), new Size(960, 640) })
                        {
                            Prepare(form, viewport);
                            // The search bar and its caption must use the Surface color that the
                            // search field uses.
                            if (Require<Panel>(form, "permissionsSearchBar").BackColor != UiTheme.Surface ||
                                Require<Label>(form, "permissionsSearchCaption").BackColor != UiTheme.Surface)
                                throw new InvalidOperationException("Permission search surface does not match the field theme.");
                            // The search frame must be at least 44 pixels tall, its text box
                            // borderless and inside it, and the grid at least 60 pixels tall.
                            if (frame.Height < 44 || search.BorderStyle != System.Windows.Forms.BorderStyle.None || grid.Height < 60)
                                throw new InvalidOperationException("Permission search crowds the permission editor.");
                            RequireInside(frame.Parent, frame, "permission search frame");
                            RequireInside(frame, search, "permission search editor");
                        }
                        // Live filtering belongs to the grid, not the custom
                        // theme painter.  It may restore focus to the virtual
                        // grid; searching touches only row visibility.
                        grid.CurrentCell=grid.Rows[0].Cells["Override"];
                        // A text that matches nothing must leave every row in the grid but none
                        // visible.
                        search.Text = "NO_MATCH_PERMISSION_TEST";
                        if (grid.Rows.Count != rows || grid.Rows.Cast<DataGridViewRow>().Any(row => row.Visible))
                            throw new InvalidOperationException("Permission search removed rows or did not filter them.");
                        // Even with every row hidden, the snapshot must still carry both edits
                        // with their allow and deny values.
                        var searchedValues = (Dictionary<string, bool>)typeof(EmployeeOperationPermissionsForm).GetMethod("ReadOverrides", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                        if (!searchedValues.ContainsKey(saleIdentifier) || !searchedValues[saleIdentifier] || !searchedValues.ContainsKey(drugIdentifier) || searchedValues[drugIdentifier])
                            throw new InvalidOperationException("Hidden permission edits were omitted from the save snapshot.");
                        // Searching by the raw identifier stored in the row tag must show row 0
                        // again.
                        search.Text = saleIdentifier;
                        if (!grid.Rows[0].Visible)
                            throw new InvalidOperationException("Permission identifier search failed.");
                        search.Text = "";
                        if (grid.Rows.Cast<DataGridViewRow>().Any(row => !row.Visible))
                            throw new InvalidOperationException("Clearing permission search did not restore every row.");
                    }
                }
            }
            finally { telvitia.Properties.Setings.Default.OpenScreensMaximized = originalMaximized; }
        }

        /// <summary>
        /// Walks one editor through clean, dirty, filtered, translated, reverted, re-baselined and
        /// dirty-again states, then checks the unsaved-changes dialog in both languages.
        /// </summary>
        private static void VerifyPermissionEditState()
        {
            // A newly opened editor must start without pending changes.
            using (var form = new EmployeeOperationPermissionsForm(
                "preview", "موظف تجريبي", true))
            {
                var grid = Require<DataGridView>(form, "employeeOperationPermissionsGrid");
                var search = Require<TextBox>(form, "permissionsSearch");
                // With nothing changed, ConfirmPendingChanges must return true without calling its
                // callback; the callback throws if it is called.
                if (form.HasPendingChanges ||
                    !form.ConfirmPendingChanges(() => throw new InvalidOperationException(
                        "An unchanged editor must not ask to discard.")))
                    throw new InvalidOperationException("Permission editor starts with pending changes.");
                grid.Rows[0].Cells["Override"].Value = "سماح";
                if (!form.HasPendingChanges)
                    throw new InvalidOperationException("Permission edit was not tracked.");
                // Effective access is recomputed on each edit, so allow on row 0 must show the
                // Arabic "allowed" label at once.
                if (Convert.ToString(grid.Rows[0].Cells["Effective"].Value) != "مسموح")
                    throw new InvalidOperationException("Permission allow override did not update effective access.");
                // An active filter plus a switch to English must keep the edit and translate the
                // Effective cell to "Allowed".
                search.Text = "NO_MATCH_PERMISSION_TEST";
                form.ApplyPresentation(true);
                if (Convert.ToString(grid.Rows[0].Cells["Effective"].Value) != "Allowed")
                    throw new InvalidOperationException(
                        "Permission effective access did not translate with the form.");
                // Active filtering must not hide unsaved work; Cancel returns
                // the user to the filtered editor rather than ending the edit.
                if (!form.HasPendingChanges ||
                    form.ConfirmPendingChanges(() => false))
                    throw new InvalidOperationException(
                        "Filtering/localization lost edits or close cancellation failed.");
                if (!form.ConfirmPendingChanges(() => true) || !form.HasPendingChanges)
                    throw new InvalidOperationException(
                        "Discard decision must not mutate data before actual closing.");
                // Choosing the role-default option again matches the baseline, so the dirty state
                // must clear. Dirtiness is a comparison with the baseline, not a one-way flag.
                grid.Rows[0].Cells["Override"].Value = "افتراضي حسب الدور";
                if (form.HasPendingChanges)
                    throw new InvalidOperationException("Reverting a permission leaves a false dirty state.");
                // After the parent accepts a column update and refetches rows,
                // the visible values become the new baseline.  Repeating that
                // acknowledged snapshot must not reopen a stale save prompt.
                grid.Rows[1].Cells["Override"].Value = "منع";
                // CaptureSavedOverrides makes the current values the new baseline, so the deny
                // just set on row 1 must no longer count as pending.
                typeof(EmployeeOperationPermissionsForm).GetMethod(
                    "CaptureSavedOverrides", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, null);
                if (form.HasPendingChanges)
                    throw new InvalidOperationException("Acknowledged baseline remains dirty.");
                // Changing from deny to allow against that new baseline must update Effective,
                // still in English, and mark the editor dirty while save stays disabled.
                grid.Rows[1].Cells["Override"].Value = "سماح";
                if (Convert.ToString(grid.Rows[1].Cells["Effective"].Value) != "Allowed")
                    throw new InvalidOperationException(
                        "Permission deny-to-allow edit did not update effective access.");
                if (!form.HasPendingChanges ||
                    ((AntdUI.IControl)Require<AntdUI.Button>(
                        form, "saveEmployeeOperationPermissions")).Enabled)
                    throw new InvalidOperationException(
                        "Deny-to-allow edit was missed or preview saving became enabled.");
            }

            foreach (bool english in new[] { false, true })
            using (var dialog = new UnsavedChangesDialog(english))
            {
                var keep = Require<AntdUI.Button>(dialog, "keepEditing");
                var discard = Require<AntdUI.Button>(dialog, "discardChanges");
                // Keep editing is both the Accept and the Cancel button, so Enter and Escape never
                // discard. Only discard returns OK, and the dialog opens centered on its parent
                // without a taskbar entry.
                if (dialog.AcceptButton != keep || dialog.CancelButton != keep ||
                    keep.DialogResult != DialogResult.Cancel ||
                    discard.DialogResult != DialogResult.OK || dialog.ShowInTaskbar ||
                    dialog.StartPosition != FormStartPosition.CenterParent)
                    throw new InvalidOperationException(
                        "Unsaved-changes dialog has an unsafe default or broken ownership policy.");
                foreach (Size viewport in new[] { new Size(430, 280), new Size(640, 360) })
                {
                    Prepare(dialog, viewport);
                    var actions = Require<FlowLayoutPanel>(dialog, "unsavedChangesActions");
                    // At both sizes the action row must use the Background color, have no
                    // horizontal scroll bar, and keep both buttons separate and inside it.
                    if (actions.BackColor != UiTheme.Background ||
                        actions.HorizontalScroll.Visible ||
                        keep.Bounds.IntersectsWith(discard.Bounds))
                        throw new InvalidOperationException(
                            "Unsaved-changes actions overlap or overflow.");
                    RequireInside(actions, keep, "keep editing action");
                    RequireInside(actions, discard, "discard action");
                }
            }
        }

        /// <summary>
        /// Verifies the bounded 640/720px operating contract.
        /// </summary>
        private static void VerifyCompactInventoryReports()
        {
            // Two stock report variants that differ in their first constructor flag are checked
            // next to the movement summary, movement, turnover and alerts forms.
            InventoryDataForm[] forms = new InventoryDataForm[]
            {
                new InventoryStockReportForm(false, false, null),
                new InventoryStockReportForm(true, false, null),
                new InventoryMovementSummaryForm(false), new InventoryMovementForm(false),
                new InventoryTurnoverForm(false), new InventoryAlertsForm(false)
            };
            foreach (InventoryDataForm form in forms) using (form)
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                // English is deliberately checked after Arabic: the same
                // sizes must survive both languages.
                foreach (bool english in new[] { false, true })
                {
                    // ApplyPresentation is looked up as a non-public method on each form's runtime
                    // type.
                    form.GetType().GetMethod("ApplyPresentation",
                        BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { english });
                    foreach (Size viewport in new Size[] { new Size(640, 480), new Size(720, 480), new Size(960, 640) })
                    {
                        Prepare(form, viewport);
                        var filters = Require<FlowLayoutPanel>(form, "inventoryDataFilters");
                        var summary = Require<FlowLayoutPanel>(form, "inventoryDataSummary");
                        var grid = Require<DataGridView>(form, "inventoryDataGrid");
                        // The footer is the single direct FlowLayoutPanel child whose name ends
                        // with "Footer"; Single throws if there are none or several.
                        var footer = form.Controls.OfType<FlowLayoutPanel>()
                            .Single(panel => panel.Name.EndsWith("Footer", StringComparison.Ordinal));
                        // Before any metrics are set, the client size must equal the viewport, the
                        // summary must be hidden, the grid at least 80 pixels tall, the filters
                        // free of horizontal scroll, and the footer on the bottom edge.
                        if (form.ClientSize != viewport || summary.Visible || grid.Height < 80 ||
                            filters.HorizontalScroll.Visible ||
                            footer.Bottom != form.ClientSize.Height)
                            throw new InvalidOperationException(
                                "Compact inventory viewport failed: " + form.GetType().Name +
                                "; size=" + viewport);
                        foreach (Control filter in filters.Controls)
                            RequireInside(filters, filter, "compact inventory filter");
                        foreach (Control action in footer.Controls)
                            RequireInside(footer, action, "compact inventory action");

                        // The result count itself must never hide the table at
                        // the contract's practical height.
                        var empty = new[] { 1, 2, 3, 4 }
                            .Select(index => new InventorySummaryItem("مؤشر " + index, "1,250.50"))
                            .ToArray();
                        typeof(InventoryDataForm).GetMethod("SetSummary",
                            BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, new object[] { empty });
                        foreach (Control metric in summary.Controls)
                            RequireInside(summary, metric, "compact loaded metric");
                        if (summary.VerticalScroll.Visible)
                            throw new InvalidOperationException(
                                "Four short summary metrics should fit the compact viewport: " +
                                form.GetType().Name + "/" + english + "/" + viewport +
                                "; host=" + summary.ClientSize +
                                "; min=" + summary.AutoScrollMinSize +
                                "; display=" + summary.DisplayRectangle);
                        // Eight metrics exceed what fits, and the checks below require the summary
                        // to scroll rather than push the grid below 80 pixels.
                        var values = Enumerable.Range(1, 8)
                            .Select(index => new InventorySummaryItem("مؤشر " + index, index.ToString()))
                            .ToArray();
                        typeof(InventoryDataForm).GetMethod("SetSummary",
                            BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, new object[] { values });
                        // Movement Summary adds date fields to its filters; they
                        // must not force vertical scrolling at compact sizes.
                        if (form is InventoryMovementSummaryForm &&
                            filters.VerticalScroll.Visible)
                            throw new InvalidOperationException(
                                "The compact summary date fields require unnecessary vertical scrolling.");
                        var header = Require<Panel>(form, "inventoryDataHeader");
                        // The loaded stack must run top to bottom as header, filters, summary and
                        // grid, with no overlap between neighbors.
                        if (filters.Top < header.Bottom || summary.Top < filters.Bottom ||
                            grid.Top < summary.Bottom)
                            throw new InvalidOperationException(
                                "Loaded inventory order is invalid: header=" + header.Bounds +
                                "; filters=" + filters.Bounds + "; summary=" + summary.Bounds +
                                "; grid=" + grid.Bounds);
                        // The populated summary must be visible and AutoScroll, with no horizontal
                        // scroll bar, so any overflow can only scroll vertically.
                        if (!summary.Visible || grid.Height < 80 ||
                            !summary.AutoScroll || summary.HorizontalScroll.Visible)
                            throw new InvalidOperationException(
                                "Compact inventory populated metrics are clipped or hide the table.");
                        // Setting an empty summary again hides the metrics, so the next viewport
                        // or language starts from the hidden-summary state that the first check
                        // expects.
                        typeof(InventoryDataForm).GetMethod("SetSummary",
                            BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, new object[] { Array.Empty<InventorySummaryItem>() });
                    }
                }
            }
        }
    }
}
