/*
 * Opens real forms off-screen, resizes them across several viewports and throws
 * InvalidOperationException as soon as a layout, theme, reading-direction or accessibility rule
 * fails. VerifyAccountingHomeLayout drives the accounting home's tiles and tabs through
 * accessibility default actions. VerifyAccountingCloseActions checks the shared close button on
 * two accounting hosts in each theme and language, and clicks it through closeAction, which calls
 * the protected Control.OnClick by reflection. VerifyInventoryAntdMetricCards fills summary cards
 * through private form methods, then switches the theme on the live form. Each method that changes
 * Setings.Default.ThemeMode puts back the saved value in a finally block, so a failed check does
 * not leave the setting changed.
 */
using AntdUI;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using telvitia.Properties;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks the accounting home at three widths, then walks its tabs: journals must show four
        /// tiles, reports eight and vouchers six again. Switching tabs must dispose the old tiles
        /// but keep the same tab buttons, and clicking the active tab must not rebuild anything.
        /// </summary>
        private static void VerifyAccountingHomeLayout()
        {
            using var form = new AccountingHomeForm();
            // Show creates the window handles so layout really runs, while the far negative
            // location keeps the window out of sight and ShowInTaskbar false keeps it off the
            // taskbar.
            form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000); form.Show();
            foreach (int width in new[] { 760, 900, 1100 })
            {
                // PerformLayout after the resize makes sure the bounds read below belong to the
                // new size and not the previous one.
                OwnedTestWindowViewport.Resize(form, new Size(width, 720)); form.PerformLayout();
                var title = Require<Label>(form, "titleLabel");
                var closeButton = Require<Button>(form, "closeButton");
                // The close button's container must start at or below the bottom of the title's
                // container, so the two never share a row. The title must be at least 240 px wide,
                // and both controls must sit wholly inside their parents.
                if (closeButton.Parent.Top < title.Parent.Bottom || title.Width < 240 || !((Control)title).Parent.ClientRectangle.Contains(title.Bounds) || !((Control)closeButton).Parent.ClientRectangle.Contains(closeButton.Bounds)) throw new InvalidOperationException("Accounting header title overlaps its close action at width " + width + ".");
                var grid = Require<TableLayoutPanel>(form, "tileGrid");
                // Max(0, ...) turns a padding wider than the grid into zero usable width, which
                // then falls through to one column.
                int available = Math.Max(0, grid.ClientSize.Width - grid.Padding.Horizontal);
                // Thresholds are inclusive: 960 px usable gives 3 columns, 700 gives 2, and 619
                // gives 1.
                int expectedColumns = available >= 960 ? 3 : available >= 620 ? 2 : 1;
                if (grid.ColumnCount != expectedColumns) throw new InvalidOperationException("Accounting home grid does not adapt at width " + width + ".");
                // Six is the voucher tab's tile count, the same count the check near the end
                // expects when the vouchers tab is restored.
                if (grid.Controls.Count != 6) throw new InvalidOperationException("Accounting home is missing its voucher and account tiles.");
                var firstTab = Require<Button>(form, "accountingPageTab1"); var secondTab = Require<Button>(form, "accountingPageTab2"); var thirdTab = Require<Button>(form, "accountingPageTab3");
                // The active first tab must be at least 44 px tall with the Primary border. Tab
                // order follows reading direction: left to right, tab 1 is leftmost; right to
                // left, tab 1 is rightmost, with strict ordering among all three.
                if (((Control)firstTab).Height < 44 || firstTab.DefaultBorderColor != UiTheme.Primary || (UiDirection.IsLeftToRight
                    ? !(((Control)firstTab).Left < ((Control)secondTab).Left && ((Control)secondTab).Left < ((Control)thirdTab).Left)
                    : !(((Control)firstTab).Left > ((Control)secondTab).Left && ((Control)secondTab).Left > ((Control)thirdTab).Left)))
                    throw new InvalidOperationException("Accounting tabs lost their active style or leading-side order at width " + width + ".");
                foreach (Control card in grid.Controls)
                {
                    // The pattern match binds serviceCard only when the tile is an
                    // AccessibleAntdButton, and the short-circuit || keeps the later property
                    // reads from running otherwise.
                    if (!(card is AccessibleAntdButton serviceCard) || string.IsNullOrWhiteSpace(serviceCard.IconSvg) || serviceCard.BorderWidth != 1f || serviceCard.Radius != 12 || !serviceCard.TabStop || string.IsNullOrWhiteSpace(serviceCard.AccessibleName)) throw new InvalidOperationException("Accounting home tile lost its accessible outlined action treatment.");
                    // Bounds are in the grid's client coordinates, so any edge past the client
                    // size means the tile is cut off at this width.
                    if (serviceCard.Left < 0 || serviceCard.Top < 0 || serviceCard.Right > grid.ClientSize.Width || serviceCard.Bottom > grid.ClientSize.Height) throw new InvalidOperationException("Accounting home tile exceeds the grid at width " + width + ".");
                }
            }
            // Reflection lookup of the protected Control.OnClick; a null result stops the test at
            // once.
            var clickMethod = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            if (clickMethod == null) throw new InvalidOperationException("Accounting tab click cannot be verified.");
            var voucherTab = Require<Button>(form, "accountingPageTab1"); var accountsTab = Require<Button>(form, "accountingPageTab2"); var reportsTab = Require<Button>(form, "accountingPageTab3");
            // Holds the first voucher tile from before the switch so its disposal can be checked
            // afterwards.
            var previousVoucherIcon = Require<TableLayoutPanel>(form, "tileGrid").Controls[0];
            ((Control)accountsTab).AccessibilityObject.DoDefaultAction();
            // Tiles of the previous tab must be disposed on a tab switch, not merely removed from
            // the grid.
            if (!previousVoucherIcon.IsDisposed)
                throw new InvalidOperationException("Accounting home retains old tile icons after switching tabs.");
            // Both tab buttons must be the same instances as before the switch. Selection is shown
            // by a Primary border on the new tab, a Border color on the old one and a fixed
            // selected-tab prefix on the accessible description, compared ordinally.
            if (!(ReferenceEquals(voucherTab, Require<Button>(form, "accountingPageTab1")) && ReferenceEquals(accountsTab, Require<Button>(form, "accountingPageTab2")) && accountsTab.DefaultBorderColor == UiTheme.Primary && voucherTab.DefaultBorderColor == UiTheme.Border && ((Control)accountsTab).AccessibleDescription.StartsWith("التبويب الحالي.", StringComparison.Ordinal)))
                throw new InvalidOperationException("Accounting tabs were recreated or did not update their selected state.");
            if (Require<TableLayoutPanel>(form, "tileGrid").Controls.Count != 4)
                throw new InvalidOperationException("Accounting journals tab did not show its four actions.");
            // Reference to the current first tile, used to prove that reselecting the active tab
            // keeps the same tile object.
            var accountsCard = Require<TableLayoutPanel>(form, "tileGrid").Controls[0];
            ((Control)accountsTab).AccessibilityObject.DoDefaultAction();
            if (!ReferenceEquals(accountsCard, Require<TableLayoutPanel>(form, "tileGrid").Controls[0]))
                throw new InvalidOperationException("Clicking the active accounting tab rebuilt its tiles.");
            ((Control)reportsTab).AccessibilityObject.DoDefaultAction();
            if (Require<TableLayoutPanel>(form, "tileGrid").Controls.Count != 8)
                throw new InvalidOperationException("Accounting reports tab did not show its eight actions.");
            // A compact 760×640 window with the eight report tiles, sized to force vertical
            // overflow.
            OwnedTestWindowViewport.Resize(form, new Size(760, 640)); form.PerformLayout();
            var compactGrid = Require<TableLayoutPanel>(form, "tileGrid");
            foreach (Control control in compactGrid.Controls)
            {
                // Each tile must fit the grid's width, stay at least 44 px tall and keep its icon
                // on the leading side: Left for left-to-right, Right otherwise.
                if (!(control is Button compactCard) || compactCard.Right > compactGrid.ClientSize.Width
                    || compactCard.Height < 44 || compactCard.IconPosition != (UiDirection.IsLeftToRight ? TAlignMini.Left : TAlignMini.Right))
                    throw new InvalidOperationException("Accounting reports tab clips an action horizontally or loses its compact icon at 760×640.");
                // A tile may extend past the grid's bottom only while the vertical scrollbar is
                // visible, so every row stays reachable.
                if (compactCard.Bottom > compactGrid.ClientSize.Height && !compactGrid.VerticalScroll.Visible)
                    throw new InvalidOperationException("Accounting reports rows overflow without vertical scrolling at 760×640.");
            }
            compactGrid.ScrollControlIntoView(compactGrid.Controls[compactGrid.Controls.Count - 1]);
            // DoEvents processes pending messages after the scroll, so the bounds read next
            // reflect the scrolled position.
            System.Windows.Forms.Application.DoEvents();
            var lastCompactCard = compactGrid.Controls[compactGrid.Controls.Count - 1];
            // The last tile must end fully inside the client area after scrolling, which proves
            // the bottom of the list can be reached.
            if (!compactGrid.ClientRectangle.Contains(lastCompactCard.Bounds))
                throw new InvalidOperationException("The final accounting report action is not reachable through scrolling at 760×640.");
            ((Control)voucherTab).AccessibilityObject.DoDefaultAction();
            // Going back to vouchers must rebuild the original six tiles.
            if (Require<TableLayoutPanel>(form, "tileGrid").Controls.Count != 6)
                throw new InvalidOperationException("Accounting vouchers tab did not restore its six actions.");
            // Minimum size must not go above 760×600, otherwise the 760-wide and 640-high checks
            // above could not be reached by a user resize.
            if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox || form.MinimumSize.Width > 760 || form.MinimumSize.Height > 600)
                throw new InvalidOperationException("Accounting home must support standard resize, maximize, and minimize.");
        }

        /// <summary>
        /// Runs two themes by two languages; each pass builds a quick journal form and a voucher
        /// form, checks the close button at four sizes, then tests that the close respects a
        /// FormClosing guard.
        /// </summary>
        private static void VerifyAccountingCloseActions()
        {
            // Saved here so the finally block can restore the user's theme even when a check
            // throws.
            string original = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool english in new[] { false, true })
                    {
                        Setings.Default.ThemeMode = theme;
                        // using var disposes both forms at the end of each theme and language
                        // pass; the voucher gets the language from its constructor, and the quick
                        // form gets it through ApplyQuickPresentation.
                        using var quick = new JournalEntriesQuickForm(true); using var voucher = new VoucherForm("ReceiptExternal", true, english);
                        quick.ApplyQuickPresentation(english);
                        foreach (Form host in new Form[] { quick, voucher })
                        {
                            host.ShowInTaskbar = false; host.StartPosition = FormStartPosition.Manual; host.Location = new Point(-20000, -20000); host.Show();
                            foreach (var size in new[] { new Size(960, 640), new Size(1024, 768), new Size(1366, 768), new Size(1920, 1080) })
                            { Prepare(host, size); if (host == quick) quick.ApplyQuickJournalLayout(); System.Windows.Forms.Application.DoEvents();
                                var close = Require<Button>(host, "accountingDataCloseButton"); var footer = close.Parent; var header = Require<Panel>(host, "accountingDataHeader");
                                // Requires the exact client size, a 44 px close button inside its
                                // footer and a footer inside the host's client area and below the
                                // header, all compared in screen coordinates. It also needs
                                // localized text equal to the accessible name, outlined themed
                                // styling, a leading-side icon and room for the text plus 32 px:
                                // text 60 px wide needs a client width of at least 92.
                                if (host.ClientSize != size || close.Height != 44 || close.Left < 0 || close.Right > footer.ClientSize.Width || close.Top < 0 || close.Bottom > footer.ClientSize.Height || !host.RectangleToScreen(host.ClientRectangle).Contains(footer.RectangleToScreen(footer.ClientRectangle)) || footer.PointToScreen(Point.Empty).Y <= header.PointToScreen(new Point(0, header.Height)).Y || close.Text != (english ? "Close" : "إغلاق") || close.AccessibleName != close.Text || close.BorderWidth != 1f || close.Radius <= 0 || close.ForeColor != UiTheme.Primary || close.DefaultBack != UiTheme.Surface || string.IsNullOrWhiteSpace(close.IconSvg) || !close.TabStop || close.IconPosition != (english ? TAlignMini.Left : TAlignMini.Right) || System.Windows.Forms.TextRenderer.MeasureText(close.Text, close.Font).Width + 32 > close.ClientSize.Width)
                                    throw new InvalidOperationException("Shared accounting close is clipped, unthemed or untranslated at " + theme + "/" + english + "/" + size + ".");
                                // Any visible footer sibling that intersects the close button
                                // counts as overlap; hidden siblings are ignored.
                                foreach (Control sibling in footer.Controls) if (!ReferenceEquals(sibling, close) && sibling.Visible && sibling.Bounds.IntersectsWith(close.Bounds)) throw new InvalidOperationException("Accounting footer actions overlap.");
                                // Voucher only: in English the close must sit within 16 px of the
                                // footer's left edge, in Arabic within 16 px of its right edge.
                                if (host == voucher && (english ? (close.Left > 16) : (close.Right < footer.ClientSize.Width - 16))) throw new InvalidOperationException("Accounting close is not on the language reading edge.");
                            }
                            // The guard records that closing was attempted and cancels it,
                            // imitating an unsaved-changes prompt that refuses.
                            bool rejected = false; FormClosingEventHandler guard = (_, args) => { rejected = true; args.Cancel = true; };
                            host.FormClosing += guard;
                            closeAction(host);
                            // The click must reach FormClosing, and the cancel must leave the form
                            // shown and undisposed.
                            if (!rejected || !host.Visible || host.IsDisposed) throw new InvalidOperationException("Antd accounting close bypassed the existing closing guard.");
                            host.FormClosing -= guard; closeAction(host);
                            // With the guard removed the same click must close the form; a
                            // modeless form shown with Show is disposed on close, so IsDisposed
                            // confirms it.
                            if (!host.IsDisposed) throw new InvalidOperationException("Accounting close did not close the form after guard release.");
                        }
                    }
            }
            finally { Setings.Default.ThemeMode = original; }
        }

        /// <summary>
        /// Raises the close button's Click through the protected OnClick, so the form's normal
        /// click handling runs without mouse input.
        /// </summary>
        private static void closeAction(Form form)
        {
            var closeButton = Require<Button>(form, "accountingDataCloseButton"); MethodInfo close = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            close.Invoke(closeButton, new object[] { System.EventArgs.Empty });
        }

        /// <summary>
        /// Checks the inventory metric values first, then for each theme, language and seven
        /// inventory form kinds fills four summary cards and checks them at four sizes, followed by
        /// a live theme switch.
        /// </summary>
        private static void VerifyInventoryAntdMetricCards()
        {
            InventoryMetricValueSelfTests.Verify();
            string original = Setings.Default.ThemeMode;
            BindingFlags privateFlags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Both private methods are looked up once on InventoryDataForm and then invoked on
            // each derived form instance.
            MethodInfo setSummary = typeof(InventoryDataForm).GetMethod("SetSummary", privateFlags);
            MethodInfo applyTheme = typeof(InventoryDataForm).GetMethod("ApplyInventoryPresentation", privateFlags);
            try
            {
                foreach (string theme in new[] { "Light", "Dark" }) foreach (bool english in new[] { false, true })
                    foreach (Func<InventoryDataForm> createForm in new Func<InventoryDataForm>[] {
                        () => new InventoryStockReportForm(false, false), () => new InventoryStockReportForm(true, false),
                        () => new InventoryMovementForm(false), () => new InventoryMovementSummaryForm(false),
                        () => new InventoryAlertsForm(false), () => new InventoryTurnoverForm(false),
                        () => new InventoryOperationForm(InventoryOperationMode.Adjustment, false) })
                    {
                        Setings.Default.ThemeMode = theme;
                        using var form = createForm();
                        form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000); form.Show();
                        // The fixture mixes a tiny, a negative and a wide grouped number, so text
                        // preservation and width fitting are both exercised.
                        setSummary.Invoke(form, new object[] { new[] {
                            new InventorySummaryItem("إجمالي الوارد", "1,250.125"),
                            new InventorySummaryItem("إجمالي الصادر", "0.125"),
                            new InventorySummaryItem("صافي الحركة", "-1,250.125"),
                            new InventorySummaryItem("الرصيد الحالي", "9,999,999.125")
                        } });
                        foreach (var size in new[] { new Size(640, 480), new Size(960, 640), new Size(1366, 768), new Size(1920, 1080) })
                        {
                            // Applying the opposite language first and then the target forces a
                            // real language change on every pass, not a repeat of the current
                            // state.
                            applyTheme.Invoke(form, new object[] { !english }); applyTheme.Invoke(form, new object[] { english });
                            OwnedTestWindowViewport.Resize(form, size); System.Windows.Forms.Application.DoEvents();
                            // Resets scrolling so card bounds are measured from the start of the
                            // strip.
                            var flow = Require<FlowLayoutPanel>(form, "inventoryDataSummary"); flow.AutoScrollPosition = Point.Empty; System.Windows.Forms.Application.DoEvents();
                            // The strip keeps RightToLeft.No and shows direction only through
                            // FlowDirection: RightToLeft for Arabic, LeftToRight for English.
                            if (form.ClientSize != size || flow.Controls.Count != 4 || flow.RightToLeft != RightToLeft.No || flow.FlowDirection != (english ? FlowDirection.LeftToRight : FlowDirection.RightToLeft))
                                throw new InvalidOperationException("Inventory metric direction or fixture mismatch: " + form.GetType().Name + "/" + english + "/" + size + "; actual=" + form.ClientSize + "; cards=" + flow.Controls.Count + "; RTL=" + flow.RightToLeft + "; flow=" + flow.FlowDirection);
                            string[] values = { "1,250.125", "0.125", "-1,250.125", "9,999,999.125" };
                            for (int i = 0; i < values.Length; i++)
                                if (Require<Label>(flow.Controls[i], "inventoryMetricValue").Text != values[i]) throw new InvalidOperationException("Inventory metric changed the supplied number text.");
                            // Only the first caption is checked: it is translated in English and
                            // kept as supplied in Arabic.
                            if (Require<Label>(flow.Controls[0], "inventoryMetricTitle").Text != (english ? "Total received" : "إجمالي الوارد")) throw new InvalidOperationException("Inventory metric did not preserve its original caption for translation.");
                            foreach (System.Windows.Forms.Control control in flow.Controls)
                            {
                                var card = control as AntdUI.Panel; var title = Require<Label>(control, "inventoryMetricTitle"); var value = Require<Label>(control, "inventoryMetricValue");
                                // The value must fit on one line, while the title is measured
                                // wrapped at its own width and must fit its height. The accessible
                                // name must be exactly the title, a colon and space, then the
                                // value.
                                if (card == null || card.Shadow != 0 || card.Radius != 12 || card.BackColor != UiTheme.Surface || card.Height != 96 || card.Left < 0 || card.Right > flow.ClientSize.Width || value.RightToLeft != RightToLeft.No || title.TextAlign != ContentAlignment.MiddleCenter || value.TextAlign != ContentAlignment.MiddleCenter || title.Bounds.IntersectsWith(value.Bounds) || !card.ClientRectangle.Contains(title.Bounds) || !card.ClientRectangle.Contains(value.Bounds) || System.Windows.Forms.TextRenderer.MeasureText(value.Text, value.Font).Width > value.ClientSize.Width || System.Windows.Forms.TextRenderer.MeasureText(title.Text, title.Font, new Size(title.Width, int.MaxValue), System.Windows.Forms.TextFormatFlags.WordBreak).Height > title.Height || card.AccessibleName != title.Text + ": " + value.Text)
                                    throw new InvalidOperationException("Inventory metric clips data or loses AntdUI theme at " + form.GetType().Name + "/" + theme + "/" + english + "/" + size + ".");
                                // Pairwise check across all cards; with four cards each one is
                                // compared against the other three.
                                foreach (System.Windows.Forms.Control other in flow.Controls) if (!ReferenceEquals(other, card) && card.Bounds.IntersectsWith(other.Bounds)) throw new Exception("Inventory metric cards overlap.");
                            }
                            var last = flow.Controls[flow.Controls.Count - 1]; flow.ScrollControlIntoView(last); System.Windows.Forms.Application.DoEvents();
                            // Compared in screen coordinates after scrolling the last card into
                            // view, so it must end fully inside the strip's visible area.
                            if (!flow.RectangleToScreen(flow.ClientRectangle).Contains(last.RectangleToScreen(last.ClientRectangle)))
                                throw new InvalidOperationException("Last inventory metric is not reachable: " + form.GetType().Name + "/" + english + "/" + size + "; host=" + flow.ClientRectangle + "; display=" + flow.DisplayRectangle + "; scroll=" + flow.AutoScrollPosition + "; last=" + last.Bounds);
                            // The grid below the cards must keep at least 80 px of height at every
                            // size, including 640×480.
                            if (Require<DataGridView>(form, "inventoryDataGrid").Height < 80)
                                throw new InvalidOperationException("Inventory metric cards displaced the usable grid viewport: " + form.GetType().Name + "/" + theme + "/" + english + "/" + size + "; grid=" + Require<DataGridView>(form, "inventoryDataGrid").Bounds);
                        }
                        // Switches to the other theme and reapplies it to the existing form, so
                        // the colors must follow without the form being recreated.
                        Setings.Default.ThemeMode = theme == "Light" ? "Dark" : "Light"; UiTheme.Apply(form); System.Windows.Forms.Application.DoEvents();
                        var liveFlow = Require<FlowLayoutPanel>(form, "inventoryDataSummary");
                        foreach (System.Windows.Forms.Control control in liveFlow.Controls)
                        {
                            var title = Require<Label>(control, "inventoryMetricTitle"); var value = Require<Label>(control, "inventoryMetricValue");
                            if (control.BackColor != UiTheme.Surface || title.ForeColor != UiTheme.MutedText || value.ForeColor != UiTheme.Primary || title.TextAlign != ContentAlignment.MiddleCenter || value.TextAlign != ContentAlignment.MiddleCenter || liveFlow.RightToLeft != RightToLeft.No) throw new InvalidOperationException("Live inventory theme reapplication lost metric colors, alignment or single RTL flow.");
                        }
                        // Restores this pass's theme once the live switch has been checked.
                        Setings.Default.ThemeMode = theme;
                    }
            }
            finally { Setings.Default.ThemeMode = original; }
        }
    }
}
