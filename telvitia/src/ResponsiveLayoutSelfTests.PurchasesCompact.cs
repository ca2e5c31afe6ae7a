/*
 * Runs a layout, localization and accessibility self-test against the purchases screen in Arabic
 * and English and throws InvalidOperationException at the first broken expectation. For each
 * language one PurchasesPreview form is created and resized through four client sizes. At each
 * size it checks grid column fit, header and sidebar geometry, theme colours, input direction,
 * free-text retention, tab order and button radius. Values typed at one size stay on the same form
 * for the next size. It then drives the private supplier-selection members by reflection, shows
 * the form off-screen and checks that refreshing the layout keeps the sidebar's vertical scroll
 * offset.
 */
using AntdUI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        private static void VerifyPurchasesAtCompactSize()
        {
            // The using sits inside the language loop, so each language gets a fresh form. The
            // sizes below all reuse that form, so any text, selection or scroll state set at one
            // size is still present at the next size.
            foreach (var english in new[] { false, true })
            using (var form = new PurchasesPreview(english))
            {
                foreach (var size in new[] { new Size(960, 640), new Size(1024, 768), new Size(1366, 768), new Size(1920, 1080) })
                {
                    Prepare(form, size);
                    // The size must be applied exactly. If the form clamps it, for example to a
                    // minimum size, the geometry checks would test a size other than the one named
                    // in the message.
                    if (form.ClientSize != size)
                        throw new InvalidOperationException("PURCHASE_REQUESTED_SIZE_CLAMPED requested=" + size + " actual=" + form.ClientSize + ".");
                    // The theme refresh comes first so that any control sizes it changes are in
                    // place before PerformLayout positions everything for measurement.
                    CommerceWorkspaceTheme.RefreshLayout(form);
                    form.PerformLayout();

                    var purchases = Require<DataGridView>(form, "PurchasesGV");
                    int visibleWidth = purchases.Columns.Cast<DataGridViewColumn>()
                        .Where(c => c.Visible).Sum(c => c.Width);
                    // The visible column widths must add up to no more than the grid's client
                    // width. The total and remove columns must also stay visible, so a narrow
                    // window cannot push them out of the viewport. The message lists
                    // name:width:displayed for each column to help diagnose a failure.
                    if (visibleWidth > purchases.ClientSize.Width || !purchases.Columns["TotalAmount"].Visible || !purchases.Columns["RemoveCartItem"].Visible)
                        throw new InvalidOperationException("Purchase total and removal must remain inside the grid viewport at " + size + "; client=" + purchases.ClientSize + "; widths=" + string.Join(",", purchases.Columns.Cast<DataGridViewColumn>().Select(c => c.Name + ":" + c.Width + ":" + c.Displayed)) + ".");
                    // Dates are checked on row 0, so the preview grid must hold at least one row.
                    foreach (var column in new[] { "ProdDate", "ExpDate" })
                    {
                        var cell = purchases.Rows[0].Cells[column];
                        var text = Convert.ToString(cell.Value, CultureInfo.InvariantCulture);
                        // The required width is the unpadded single-line text width plus 12
                        // pixels. For example, text measuring 70 pixels needs a column of at least
                        // 82.
                        int fullWidth = TextRenderer.MeasureText(text, cell.InheritedStyle.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 12;
                        // A date fails if its column is too narrow, if wrapping is not switched
                        // off, or if the formatted value differs from the raw value. The last case
                        // would mean a cell format shortened or rewrote the date.
                        if (cell.OwningColumn.Width < fullWidth
                            || cell.InheritedStyle.WrapMode != DataGridViewTriState.False
                            || !string.Equals(Convert.ToString(cell.FormattedValue, CultureInfo.InvariantCulture), text, StringComparison.Ordinal))
                            throw new InvalidOperationException("Purchase dates must remain complete and unchanged at " + size + ".");
                    }
                    if (((DataGridViewButtonColumn)purchases.Columns["RemoveCartItem"]).Text != (english ? "Remove" : "إزالة"))
                        throw new InvalidOperationException("Purchase removal action must follow the screen language.");

                    var header = Require<Panel>(form, "pnlPurchasesHeader");
                    var title = Require<Label>(header, "lblPurchasesTitle");
                    var cartTab = Require<Label>(header, "lblTabCart");
                    var historyTab = Require<Label>(header, "lblTabHistory");
                    // The close button must be hidden and the title must fit in the header. The
                    // title must also clear the history tab on the side matching the reading
                    // direction: in English it ends before the tab starts, and in Arabic the tab
                    // ends before the title starts.
                    if (Require<Label>(header, "btnClosePurchases").Visible || title.Right > header.ClientSize.Width
                        || (english ? title.Right >= historyTab.Left : historyTab.Right >= title.Left) || cartTab.Bounds.IntersectsWith(historyTab.Bounds))
                        throw new InvalidOperationException("Purchase header title and tabs overlap at " + size + ".");
                    var sidebar = Require<Panel>(form, "pnlPurchasesSidebar");
                    // The sidebar docks to the side where reading starts: left for English, right
                    // for Arabic.
                    if (title.Text != (english ? "Purchases" : "المشتريات") || sidebar.Dock != (english ? DockStyle.Left : DockStyle.Right))
                        throw new InvalidOperationException("Purchase title or sidebar direction is incorrect at " + size + ".");
                    var sidebarTitle = Require<Label>(sidebar, "lblSidebarTitle");
                    var purchasePrice = Require<Label>(form, "PriceADLabel");
                    if (sidebarTitle.ForeColor != UiTheme.Primary || purchasePrice.ForeColor != UiTheme.Primary)
                        throw new InvalidOperationException("Purchase accent text has insufficient dark-surface contrast at " + size + ".");
                    if (!sidebar.AutoScroll)
                        throw new InvalidOperationException("لوحة المشتريات يجب أن تدعم التمرير العمودي.");
                    // Horizontal scrolling is refused on both the sidebar and the form. Only
                    // vertical scrolling, required just above, is allowed.
                    if (sidebar.HorizontalScroll.Visible || form.HorizontalScroll.Visible)
                        throw new InvalidOperationException("PURCHASE_HORIZONTAL_SCROLL size=" + size + " sidebar=" + sidebar.ClientSize + " panelScroll=" + sidebar.HorizontalScroll.Visible + " formScroll=" + form.HorizontalScroll.Visible + ".");
                    var searchShortcuts = Require<Label>(sidebar, "lblProductSection");
                    var itemField = Require<Control>(sidebar, "MediComboCb");
                    // The shortcut label must end no further right than the item field and no
                    // lower than its top. Its height must be at least the preferred height for its
                    // current width, so wrapped text is not clipped.
                    if (searchShortcuts.Right > itemField.Right || searchShortcuts.Bottom > itemField.Top || searchShortcuts.Height < searchShortcuts.GetPreferredSize(new Size(searchShortcuts.Width, 0)).Height)
                        throw new InvalidOperationException("Purchase search shortcuts must fit above the item field at " + size + ".");
                    // Each row pairs a control with the label that follows it. The control's
                    // bottom must be strictly above that label's top, so fields that touch also
                    // count as overlapping.
                    var selectedControls = new[,] { { "cmbSupplier", "lblProductSection" }, { "txtQuantity", "lblProdDate" }, { "dtpExpDate", "lblCashier" }, { "SelectEmployee", "lblNotes" } };
                    for (int i = 0; i < selectedControls.GetLength(0); i++)
                        if (Require<Control>(sidebar, selectedControls[i, 0]).Bottom >= Require<Control>(sidebar, selectedControls[i, 1]).Top)
                            throw new InvalidOperationException("Purchase sidebar fields overlap at " + size + ": " + selectedControls[i, 0] + ".");
                    var footer = Require<FlowLayoutPanel>(Require<Panel>(form, "pnlPurchasesActions"), "flowFooterButtons");
                    // The flow panel is laid out again first so that its wrapping reflects the
                    // width just applied.
                    footer.PerformLayout();
                    foreach (var name in new[] { "btnSaveOnly", "btnPreviewPrint", "btnPrintA4", "btnSavePdf", "btnClearPurchase", "btnBack" })
                    {
                        var button = Require<Control>(footer, name);
                        RequireInside(footer, button, "purchase footer " + name + " " + size);
                    }
                    // btnBack sharing btnSaveOnly's top means the six footer actions all sit on
                    // one flow row at every tested width.
                    if (size.Width >= 960 && Require<Control>(footer, "btnBack").Top != Require<Control>(footer, "btnSaveOnly").Top)
                        throw new InvalidOperationException("Purchase footer actions wrapped unexpectedly at " + size + ".");
                    foreach (var name in new[] { "cmbSupplier", "txtBarcode", "MediComboCb", "txtQuantity", "dtpProdDate", "dtpExpDate", "SelectEmployee", "txtPurchaseNotesInput", "btnConfirmPurchase" })
                        RequireHorizontallyInside(sidebar, Require<Control>(sidebar, name), "المشتريات/" + name + " " + size);

                    var supplier = Require<Select>(sidebar, "cmbSupplier");
                    var notes = Require<TextBox>(sidebar, "txtPurchaseNotesInput");
                    VerifyCommerceNotesFrame(notes, "purchaseNotesFrame");
                    // N2 formats numbers with two decimal places. The header colours must match
                    // the primary-dark and white used elsewhere.
                    if (purchasePrice.BorderStyle != BorderStyle.None || purchases.Columns["BuyingPrice"].DefaultCellStyle.Format != "N2"
                        || purchases.Columns["TotalAmount"].DefaultCellStyle.Format != "N2"
                        || purchases.ColumnHeadersDefaultCellStyle.BackColor != UiTheme.PrimaryDark
                        || purchases.ColumnHeadersDefaultCellStyle.ForeColor != Color.White)
                        throw new InvalidOperationException("Purchase totals and headers must use the shared grid presentation.");
                    var quantity = Require<Control>(sidebar, "txtQuantity");
                    var addButton = Require<Control>(sidebar, "btnAddToPurchase");
                    // Quantity and the add button must share the same top and height so they read
                    // as one row.
                    if (quantity.Top != addButton.Top || quantity.Height != addButton.Height)
                        throw new InvalidOperationException("Quick purchase actions must align with their inputs.");
                    if (Find<Control>(form, "txtPurchaseNotes") != null)
                        throw new InvalidOperationException("Purchase form must not show a second note field outside the saved invoice input.");
                    var barcode = Require<Input>(sidebar, "txtBarcode");
                    // The barcode input must be hidden, excluded from Tab, and its label hidden.
                    // Name and barcode lookup then both go through MediComboCb.
                    if (barcode.TabStop || barcode.Visible || Require<Control>(sidebar, "lblBarcode").Visible)
                        throw new InvalidOperationException("Purchase must expose one name/barcode input and exclude the legacy scan input from Tab.");
                    var quantityInput = Require<Input>(sidebar, "txtQuantity");
                    var purchaseItem = Require<ComboBox>(sidebar, "MediComboCb");
                    // A plain DropDown style with autocomplete off, plus text equal to the
                    // selected item's string form, shows that the combo does not rewrite what the
                    // user sees.
                    if (!(purchaseItem is MedicineSearchComboBox) || purchaseItem.DropDownStyle != ComboBoxStyle.DropDown || purchaseItem.AutoCompleteMode != AutoCompleteMode.None
                        || purchaseItem.SelectedItem == null || purchaseItem.Text != Convert.ToString(purchaseItem.SelectedItem))
                        throw new InvalidOperationException("Purchase medicine selection must preserve the displayed item exactly.");
                    var employeeSelect = Require<Select>(sidebar, "SelectEmployee");
                    var productionDate = Require<DatePicker>(sidebar, "dtpProdDate");
                    var expiryDate = Require<DatePicker>(sidebar, "dtpExpDate");
                    // An empty or whitespace-only supplier text yields '\0' here. That falls
                    // outside the range, so it is treated as non-Arabic and expects left-to-right.
                    var supplierTextFirst = (supplier.Text ?? string.Empty).FirstOrDefault(character => !char.IsWhiteSpace(character));
                    // U+0600 to U+06FF is the Unicode Arabic block. Only the first non-space
                    // character decides direction, so a text starting in Arabic counts as Arabic
                    // whatever follows. From the second size onward this sees the Arabic free text
                    // written further down.
                    bool supplierTextIsArabic = supplierTextFirst >= '\u0600' && supplierTextFirst <= '\u06FF';
                    // Besides direction and alignment, every selector must report the ComboBox
                    // accessible role. The dates must be left-to-right and start at today for
                    // production and one year from today for expiry.
                    if (supplier.List || supplier.AccessibleRole != AccessibleRole.ComboBox
                        || supplier.RightToLeft != (supplierTextIsArabic ? RightToLeft.Yes : RightToLeft.No)
                        || supplier.TextAlign != (supplierTextIsArabic ? HorizontalAlignment.Right : HorizontalAlignment.Left)
                        || supplier.BackColor != UiTheme.Surface || purchaseItem.AccessibleRole != AccessibleRole.ComboBox
                        || employeeSelect.AccessibleRole != AccessibleRole.ComboBox || productionDate.AccessibleRole != AccessibleRole.ComboBox || expiryDate.AccessibleRole != AccessibleRole.ComboBox
                        || productionDate.RightToLeft != RightToLeft.No || expiryDate.RightToLeft != RightToLeft.No || productionDate.Value.GetValueOrDefault().Date != DateTime.Today
                        || expiryDate.Value.GetValueOrDefault().Date != DateTime.Today.AddYears(1))
                        throw new InvalidOperationException("AntdUI purchase selectors and dates must retain accessible roles, LTR dates, and safe initial values. roles=" + purchaseItem.AccessibleRole + "/" + employeeSelect.AccessibleRole + "/" + productionDate.AccessibleRole + "/" + expiryDate.AccessibleRole + "; dateDirections=" + productionDate.RightToLeft + "/" + expiryDate.RightToLeft + "; dates=" + productionDate.Value + "/" + expiryDate.Value + ".");
                    // Typed supplier text that matches no list item must be kept as entered and
                    // leave no selected index.
                    supplier.Text = "مورد تجريبي جديد";
                    if (supplier.Text != "مورد تجريبي جديد" || supplier.SelectedIndex >= 0)
                        throw new InvalidOperationException("Editable AntdUI supplier selector lost free-text entry at " + size + ".");
                    notes.Text = "ملاحظة شراء — Paracetamol 500 mg";
                    // The layout refresh runs after the note is set, to prove that restyling does
                    // not reset the multiline mode, text, or its right-to-left reading with left
                    // alignment.
                    CommerceWorkspaceTheme.RefreshLayout(form);
                    if (!notes.Multiline || notes.Text != "ملاحظة شراء — Paracetamol 500 mg"
                        || notes.RightToLeft != RightToLeft.Yes || notes.TextAlign != HorizontalAlignment.Left)
                        throw new InvalidOperationException("Purchase note lost mixed Arabic text or direction at " + size + "; multiline=" + notes.Multiline + "; exact=" + (notes.Text == "ملاحظة شراء — Paracetamol 500 mg") + "; rtl=" + notes.RightToLeft + "; alignment=" + notes.TextAlign + ".");
                    foreach (var input in new[] { barcode, quantityInput })
                        if (input.RightToLeft != RightToLeft.No || input.TextAlign != HorizontalAlignment.Left
                            || input.AccessibleRole != AccessibleRole.Text || string.IsNullOrWhiteSpace(input.AccessibleName))
                            throw new InvalidOperationException("Purchase barcode and quantity inputs must remain accessible and LTR.");
                    // The current item is saved so it can be restored after the free-text check.
                    // Otherwise the next size would fail the SelectedItem != null check above.
                    var selectedItem = purchaseItem.SelectedItem;
                    purchaseItem.SelectedIndex = -1;
                    purchaseItem.Text = "001-A123456789";
                    quantityInput.Text = "12";
                    if (purchaseItem.Text != "001-A123456789" || quantityInput.Text != "12")
                        throw new InvalidOperationException("Unified purchase search and quantity did not retain typed values.");
                    purchaseItem.SelectedItem = selectedItem;
                    // Array position is the expected TabIndex. Every entry must also be a tab stop
                    // and have a non-blank accessible name, so a reordering or an added control
                    // changes which step fails.
                    var keyboardControls = new[] { Require<Control>(sidebar, "cmbSupplier"), Require<Control>(sidebar, "MediComboCb"), quantityInput, Require<Control>(sidebar, "btnAddToPurchase"), Require<Control>(sidebar, "dtpProdDate"), Require<Control>(sidebar, "dtpExpDate"), Require<Control>(sidebar, "SelectEmployee"), Require<Control>(sidebar, "txtPurchaseNotesInput"), Require<Control>(sidebar, "btnConfirmPurchase") };
                    for (int i = 0; i < keyboardControls.Length; i++)
                        if (keyboardControls[i].TabIndex != i || !keyboardControls[i].TabStop || string.IsNullOrWhiteSpace(keyboardControls[i].AccessibleName))
                            throw new InvalidOperationException("Purchase keyboard/accessibility order is invalid at step " + i + ".");
                    var confirmButton = Require<Button>(sidebar, "btnConfirmPurchase");
                    // The button height is converted to 96-DPI units before asking for the radius.
                    // Math.Max keeps DPIs below 96 from scaling it up. For example, a height of 48
                    // at 144 DPI gives 48 × 96 / 144 = 32.
                    int expectedRadius = DesktopDesignTokens.ActionRadius((int)Math.Round(confirmButton.Height * 96.0 / Math.Max(96, ControlDpi.Of(confirmButton))));
                    if (confirmButton.Radius != expectedRadius)
                        throw new InvalidOperationException("Purchase confirmation did not refresh its rounded radius.");
                }
                // These private members are looked up on Purchases but used on the preview form.
                // The form must therefore be a Purchases instance for GetValue, SetValue and
                // Invoke to succeed.
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var syncField = typeof(Purchases).GetField("isSyncingSupplierSelection", flags);
                var supplierName = typeof(Purchases).GetMethod("GetSupplierName", flags);
                if (syncField == null || supplierName == null)
                    throw new InvalidOperationException("Purchase supplier selection contract is missing.");
                var supply = Require<Select>(form, "cmbSupplier");
                // The sync flag is raised while the item list and selection are rewritten, and the
                // finally block always lowers it again. The form is left with the flag cleared
                // even if a check throws.
                syncField.SetValue(form, true);
                try
                {
                    supply.Items.Clear();
                    supply.Items.Add("مورد مسجل");
                    supply.SelectedIndex = 0;
                    // After selecting index 0, both the control's SelectedValue and
                    // GetSupplierName must report the listed supplier.
                    if (!string.Equals(supply.SelectedValue?.ToString(), "مورد مسجل", StringComparison.Ordinal)
                        || !string.Equals(supplierName.Invoke(form, null) as string, "مورد مسجل", StringComparison.Ordinal))
                        throw new InvalidOperationException("AntdUI supplier selection did not retain the listed supplier.");
                    // Editing the text after a selection must win: GetSupplierName has to return
                    // the typed text, not the earlier selected item.
                    supply.Text = "مورد جديد حر";
                    if (!string.Equals(supplierName.Invoke(form, null) as string, "مورد جديد حر", StringComparison.Ordinal))
                        throw new InvalidOperationException("Purchase request would use a stale selected supplier instead of the edited free text.");
                }
                finally { syncField.SetValue(form, false); }

                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // The form is placed at a far negative position before Show. Handles and real
                // scrolling then come into play without the window appearing in the visible area.
                form.Location = new Point(-20000, -20000);
                form.Show();
                Prepare(form, new Size(960, 640));
                form.ActiveControl = Require<DataGridView>(form, "PurchasesGV");
                CommerceWorkspaceTheme.RefreshLayout(form);
                var scrollablePanel = Require<Panel>(form, "pnlPurchasesSidebar");
                var reflowHeading = Require<Control>(scrollablePanel, "lblProductSection");
                var reflowConfirm = Require<Control>(scrollablePanel, "btnConfirmPurchase");
                // Scrolling is reset to the top first, so the recorded Tops are the unscrolled
                // positions.
                scrollablePanel.AutoScrollPosition = Point.Empty;
                int headingBefore = reflowHeading.Top, confirmBefore = reflowConfirm.Top;
                scrollablePanel.AutoScrollPosition = new Point(0, 120);
                // AutoScrollPosition reads back negative after scrolling down. Asking for 120
                // gives -120 when the content is tall enough, and less when it is clamped.
                int scrolledTo = scrollablePanel.AutoScrollPosition.Y;
                CommerceWorkspaceTheme.RefreshLayout(form);
                form.PerformLayout();
                // A value of 0 or above means the sidebar did not scroll at all. Otherwise the
                // offset must survive the refresh and both controls must move by exactly that
                // offset. For example, a heading at 40 with offset -120 must be at -80.
                if (scrolledTo >= 0 || scrollablePanel.AutoScrollPosition.Y != scrolledTo
                    || reflowHeading.Top != headingBefore + scrolledTo || reflowConfirm.Top != confirmBefore + scrolledTo
                    || scrollablePanel.HorizontalScroll.Visible)
                    throw new InvalidOperationException("Purchase sidebar reflow changed scroll or control geometry. English=" + english + "; scroll=" + scrolledTo + "/" + scrollablePanel.AutoScrollPosition.Y + "; heading=" + headingBefore + "/" + reflowHeading.Top + "; confirm=" + confirmBefore + "/" + reflowConfirm.Top + "; horizontalScroll=" + scrollablePanel.HorizontalScroll.Visible + ".");
            }
        }

        /// <summary>
        /// Checks that a notes editor sits directly inside an AntdUI panel with the expected name,
        /// a 1-pixel border and the editor's TabIndex. The editor itself must be borderless, have
        /// no Region, be at least two font lines tall, show only vertical scrollbars, and lie
        /// entirely within the frame's client area.
        /// </summary>
        private static void VerifyCommerceNotesFrame(TextBox editor, string name)
        {
            var frame = editor.Parent as AntdUI.Panel;
            // A missing or wrongly typed parent makes frame null and fails the first test. The
            // message uses frame?. so it can still be built in that case.
            if (frame == null || frame.Name != name || frame.BorderWidth != 1f || frame.TabIndex != editor.TabIndex
                || editor.BorderStyle != BorderStyle.None || editor.Region != null || editor.Height < editor.Font.Height * 2
                || editor.ScrollBars != ScrollBars.Vertical || !frame.ClientRectangle.Contains(editor.Bounds))
                throw new InvalidOperationException("Invoice notes must use a padded, themed multiline frame: " + name + "; parent=" + (editor.Parent?.Name) + "; editor=" + editor.Bounds + "; frame=" + frame?.ClientRectangle + "; fontHeight=" + editor.Font.Height + "; border=" + editor.BorderStyle + "; scrollbars=" + editor.ScrollBars + ".");
        }

    }
}
