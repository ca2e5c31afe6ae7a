/*
 * Exercises real WinForms windows from the app and throws InvalidOperationException at the first
 * layout, accessibility or session expectation that fails. The Excel transfer form is checked at
 * its minimum size, the configured font is checked with its fallback, the inventory home is
 * checked across widths and tab switches, and the chart of accounts is checked through relogins,
 * superseded reads and disposal. Forms are laid out and Application.DoEvents is pumped before
 * anything is measured. The font and chart checks change process-wide settings (AppFonts,
 * SessionContext, theme mode) and put them back in finally blocks.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs the whole check twice, right-to-left and then left-to-right, on a form the caller
        /// owns; the form is not disposed here.
        /// </summary>
        private static void VerifyExcelMinimumWindow(ExcelDataTransferForm form)
        {
            foreach (bool ltr in new[] { false, true })
            {
                // Direction is applied before resizing so that every later measurement reflects
                // the layout for that direction.
                form.ApplyPresentation(ltr);
                OwnedTestWindowViewport.ResizeOuter(form, form.MinimumSize);
                form.PerformLayout(); Application.DoEvents();
                var body = Require<AntdUI.Panel>(form, "excelTransferBody");
                var fields = Require<TableLayoutPanel>(form, "excelTransferFields");
                foreach (string name in new[] { "excelTransferSource", "excelTransferSearchFrame", "excelTransferFrom", "excelTransferTo" })
                {
                    Control field = fields.Controls[name];
                    // The string indexer returns null for a missing child. Each field must be at
                    // least 44 px tall and lie entirely inside the table's client rectangle.
                    if (field == null || field.Height < 44 || !fields.ClientRectangle.Contains(field.Bounds))
                        throw new InvalidOperationException("Excel field is clipped at the real minimum window: " + name);
                }
                // A long status sentence is used so that it has to wrap. In the left-to-right pass
                // it is translated, so the AccessibleName comparison below uses the same text the
                // form shows.
                string status = "تُصدّر تعريفات الصناديق وإسناد الكاشير فقط دون أرصدة مالية، ويمكن استيراد الملف من شاشة صناديق النقد.";
                if (ltr) status = UiLanguageCatalog.Translate(status);
                // SetStatusMessage is non-public, so it is reached through reflection; its second
                // argument is passed as null.
                typeof(ExcelDataTransferForm).GetMethod("SetStatusMessage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { status, null });
                Application.DoEvents();
                System.Windows.Forms.Label errorLabel = Require<System.Windows.Forms.Label>(form, "excelTransferStatus");
                // Measures the wrapped height at the label's inner width (client width minus
                // horizontal padding) with unbounded height. If that height is greater than the
                // label height minus vertical padding, the last lines would be cut off. NoPrefix
                // keeps '&' from being read as a mnemonic.
                Size textSize = TextRenderer.MeasureText(errorLabel.Text, errorLabel.Font, new Size(errorLabel.ClientSize.Width - errorLabel.Padding.Horizontal, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                // AccessibleName must equal the full message, so screen readers get the same text
                // that is shown.
                if (textSize.Height > errorLabel.Height - errorLabel.Padding.Vertical || errorLabel.AccessibleName != status)
                    throw new InvalidOperationException("Excel status message is clipped at the minimum window.");
                // The AntdUI panel's private IPanel field is the control that actually scrolls.
                // The check requires no horizontal scrollbar, AutoScroll on and the current theme
                // background.
                var scrollHost = (ScrollableControl)typeof(AntdUI.Panel).GetField("IPanel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(body);
                if (scrollHost.HorizontalScroll.Visible || !body.AutoScroll || body.Back != UiTheme.Background) throw new InvalidOperationException("Excel body must scroll vertically with the current theme.");
                var to = Require<DatePicker>(form, "excelTransferTo");
                scrollHost.ScrollControlIntoView(to); Application.DoEvents();
                // The date field's client rectangle is mapped through screen coordinates into the
                // scroll host's client space. A Top of 0 or more and a Bottom within the host
                // height mean it is fully visible after scrolling.
                Rectangle finalInScroll = scrollHost.RectangleToClient(to.RectangleToScreen(to.ClientRectangle));
                if (finalInScroll.Top < 0 || finalInScroll.Bottom > scrollHost.ClientSize.Height) throw new InvalidOperationException("Excel final date field is not reachable by scrolling.");
                var actions = Require<FlowLayoutPanel>(form, "excelTransferActions");
                foreach (Control action in actions.Controls) RequireInside(actions, action, "Excel minimum-window action");
                // These checks require both Export and Import to be disabled while the form is in
                // this state.
                if (Require<AntdUI.Button>(form, "excelTransferExport").Enabled) throw new InvalidOperationException("Preview must not enable actual export.");
                if (Require<AntdUI.Button>(form, "excelTransferImport").Enabled) throw new InvalidOperationException("Preview must not open an import workflow.");
            }
        }

        /// <summary>
        /// Saves the configured family, checks three font cases, and always reinitializes AppFonts
        /// with the saved family, even when a check throws.
        /// </summary>
        private static void VerifyConfiguredFonts()
        {
            string original = UiTheme.LoadFontFamily();
            try
            {
                // The system message-box family is installed by definition, so Create must return
                // it rather than any fallback.
                string installed = SystemFonts.MessageBoxFont.FontFamily.Name;
                AppFonts.Initialize(installed);
                using (Font selected = AppFonts.Create(10F))
                    if (!string.Equals(selected.FontFamily.Name, installed, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Installed user font was overridden by the bundled fallback.");
                // A family name that is not expected to exist; Create must still return a font
                // with a positive size and a non-blank family name.
                AppFonts.Initialize("__Missing_Pharmacy_Font__");
                using (Font fallback = AppFonts.Create(10F, FontStyle.Bold)) if (fallback.Size <= 0 || string.IsNullOrWhiteSpace(fallback.FontFamily.Name)) throw new InvalidOperationException("Missing-font fallback did not produce a usable font.");
                // Marlett serves as a known symbol font, and IsIconFont must recognise it.
                using (Font icon = new Font("Marlett", 10F)) if (!AppFonts.IsIconFont(icon)) throw new InvalidOperationException("Icon font protection failed.");
            }
            finally { AppFonts.Initialize(original); }
        }

        /// <summary>
        /// The form is shown far off-screen so that real layout runs without a visible window; the
        /// using block disposes it.
        /// </summary>
        private static void VerifyInventoryHomeLayout()
        {
            using (var form = new InventoryHomeForm())
            {
                form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000); form.Show();
                // The three window widths are meant to land on different column counts.
                foreach (int width in new[] { 760, 900, 1100 })
                {
                    OwnedTestWindowViewport.Resize(form, new Size(width, 720)); form.PerformLayout();
                    var grid = Require<TableLayoutPanel>(form, "tileGrid");
                    // Columns are derived from the grid's measured inner width, not the window
                    // width. For example, a client width of 700 with 40 px horizontal padding
                    // gives 660, which is at least 620 but below 960, so 2 columns are expected.
                    int availableWidth = Math.Max(0, grid.ClientSize.Width - grid.Padding.Horizontal);
                    int expectedColumns = availableWidth >= 960 ? 3 : availableWidth >= 620 ? 2 : 1;
                    if (grid.ColumnCount != expectedColumns) throw new InvalidOperationException("Inventory home grid does not adapt at width " + width + ".");
                    // The default tab is expected to hold exactly six tiles.
                    if (grid.Controls.Count != 6) throw new InvalidOperationException("Inventory home is missing its tracking tiles.");
                    if (!grid.Controls.Cast<Control>().Any(tile => tile.AccessibleName == UiLanguageCatalog.GetDisplayText("جرد التشغيلات والصلاحيات"))) throw new InvalidOperationException("Inventory home is missing the distinct lot stock report.");
                    var primaryTab = Require<AntdUI.Button>(form, "inventoryPageTab1");
                    var secondaryTab = Require<AntdUI.Button>(form, "inventoryPageTab2");
                    // Both tabs must expose the PageTab role and be at least 44 px tall, and the
                    // active tab keeps the Primary border. The first tab sits on the leading side:
                    // to the left in LTR and to the right in RTL.
                    if (primaryTab.AccessibilityObject.Role != AccessibleRole.PageTab || secondaryTab.AccessibilityObject.Role != AccessibleRole.PageTab || primaryTab.Height < 44 || secondaryTab.Height < 44 || primaryTab.DefaultBorderColor != UiTheme.Primary || ((UiDirection.IsLeftToRight) ? primaryTab.Left >= secondaryTab.Left : primaryTab.Left <= secondaryTab.Left)) throw new InvalidOperationException("Inventory tabs lost their active style or leading-side order at width " + width + ".");
                    foreach (Control control in grid.Controls)
                    {
                        // Each tile must be an AccessibleAntdButton with an SVG icon, a 1 px
                        // border, a radius of 12, a tab stop and a non-blank accessible name.
                        if (!(control is AntdUI.Button tile) || !(tile is AccessibleAntdButton) || String.IsNullOrWhiteSpace(tile.IconSvg) || tile.BorderWidth != 1F || tile.Radius != 12 || !tile.TabStop || String.IsNullOrWhiteSpace(tile.AccessibleName)) throw new InvalidOperationException("Inventory home tile lost its accessible outlined action treatment.");
                        if (tile.Left < 0 || tile.Top < 0 || tile.Right > grid.ClientSize.Width || tile.Bottom > grid.ClientSize.Height) throw new InvalidOperationException("Inventory home tile exceeds the grid at width " + width + ".");
                    }
                    var footer = Require<FlowLayoutPanel>(form, "inventoryHomeFooter");
                    var close = Require<AntdUI.Button>(footer, "closeButton");
                    // The footer must sit flush with the bottom of the client area. Close must lie
                    // in the leading half (left half in LTR, right half in RTL) with no horizontal
                    // scrolling.
                    if (footer.Bottom != form.ClientSize.Height || close.Height < 44 || close.DefaultBorderColor != UiTheme.Primary || close.Parent != footer || footer.HorizontalScroll.Visible || !footer.ClientRectangle.Contains(close.Bounds) || (UiDirection.IsLeftToRight ? close.Left > footer.ClientSize.Width / 2 : close.Right < footer.ClientSize.Width / 2)) throw new InvalidOperationException("Inventory home close action is not on the bottom reading edge at width " + width + ".");
                }
                OwnedTestWindowViewport.Resize(form, new Size(1600, 900)); form.PerformLayout();
                var wideGrid = Require<TableLayoutPanel>(form, "tileGrid");
                // At 1600×900 the grid keeps 3 columns and grows its padding beyond 28/24. Tiles
                // stay within 430×220 and no shorter than 44 px.
                if (wideGrid.ColumnCount != 3 || wideGrid.Padding.Left <= 28 || wideGrid.Padding.Top <= 24 || wideGrid.Controls.Cast<Control>().Any(tile => tile.Width > 430 || tile.Height > 220 || tile.Height < 44)) throw new InvalidOperationException("Inventory tiles become oversized or unreadable on a wide display.");
                // Only confirms that Control has a non-public OnClick method; the tab switches
                // below go through the accessibility default action.
                if (typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic) == null) throw new InvalidOperationException("Inventory tab click cannot be verified.");
                var manageTab = Require<AntdUI.Button>(form, "inventoryPageTab1"); var trackingTab = Require<AntdUI.Button>(form, "inventoryPageTab2");
                // The first tile is captured before switching; after the switch it must be
                // disposed, which proves the old tiles were torn down.
                var staleSecondIcon = Require<TableLayoutPanel>(form, "tileGrid").Controls[0];
                trackingTab.AccessibilityObject.DoDefaultAction(); if (!staleSecondIcon.IsDisposed) throw new InvalidOperationException("Inventory home retains old tile icons after switching tabs.");
                // Tabs must be the same instances after the switch, with the Primary and Border
                // styles swapped and the fixed selected-tab prefix on the active tab's
                // description.
                if (!object.ReferenceEquals(manageTab, Require<AntdUI.Button>(form, "inventoryPageTab1")) || !object.ReferenceEquals(trackingTab, Require<AntdUI.Button>(form, "inventoryPageTab2")) || trackingTab.DefaultBorderColor != UiTheme.Primary || manageTab.DefaultBorderColor != UiTheme.Border || !trackingTab.AccessibleDescription.StartsWith("التبويب الحالي.", StringComparison.Ordinal)) throw new InvalidOperationException("Inventory tabs were recreated or did not update their selected state.");
                if (Require<TableLayoutPanel>(form, "tileGrid").Controls.Count != 4) throw new InvalidOperationException("Inventory operation tab did not show its four actions.");
                // Keeps the current first tile; activating the already active tab must leave this
                // exact instance in place.
                Control repeatedSelectionGuard = Require<TableLayoutPanel>(form, "tileGrid").Controls[0];
                trackingTab.AccessibilityObject.DoDefaultAction();
                if (!object.ReferenceEquals(repeatedSelectionGuard, Require<TableLayoutPanel>(form, "tileGrid").Controls[0])) throw new InvalidOperationException("Clicking the active inventory tab rebuilt its tiles.");
                // Switching back must restore the first tab's six tiles.
                manageTab.AccessibilityObject.DoDefaultAction();
                if (Require<TableLayoutPanel>(form, "tileGrid").Controls.Count != 6) throw new InvalidOperationException("Inventory tracking tab did not restore its six actions.");
                OwnedTestWindowViewport.Resize(form, new Size(760, 560)); form.PerformLayout();
                var tracking = Require<TableLayoutPanel>(form, "tileGrid");
                // At 760×560 every tile must fit horizontally, be at least 44 px tall and keep its
                // icon on the leading side. The else-if allows a tile to extend past the bottom
                // only while the vertical scrollbar is visible.
                foreach (Control control in tracking.Controls) if (!(control is AntdUI.Button tile) || tile.Height < 44 || tile.Right > tracking.ClientSize.Width || tile.IconPosition != (UiDirection.IsLeftToRight ? TAlignMini.Left : TAlignMini.Right)) throw new InvalidOperationException("Inventory tracking action clips horizontally or loses its compact icon at 760×560.");
                    else if (tile.Bottom > tracking.ClientSize.Height && !tracking.VerticalScroll.Visible) throw new InvalidOperationException("Inventory tracking rows overflow without vertical scrolling at 760×560.");
                // The last tile is scrolled into view, and its bounds must then lie fully inside
                // the grid's client rectangle.
                tracking.ScrollControlIntoView(tracking.Controls[tracking.Controls.Count - 1]); Application.DoEvents();
                var finalTracking = tracking.Controls[tracking.Controls.Count - 1]; if (!tracking.ClientRectangle.Contains(finalTracking.Bounds)) throw new InvalidOperationException("The final inventory tracking action is not reachable through scrolling at 760×560.");
                // The minimum size must not be larger than 760×600, or the compact size tested
                // above could not be reached.
                if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox || form.MinimumSize.Width > 760 || form.MinimumSize.Height > 600) throw new InvalidOperationException("Inventory home must support standard resize, maximize, and minimize.");
            }
        }

        /// <summary>
        /// Returns a new two-row table on each call: a root account with a DBNull parent and a
        /// child that points to it. The leading-zero codes and the mixed Arabic/Latin name with
        /// digits let the test confirm values come back unchanged. A new table per call lets one
        /// copy be edited or disposed without affecting the others.
        /// </summary>
        private static DataTable ChartSessionRows()
        {
            var rows = new DataTable();
            rows.Columns.Add("AccountCode", typeof(string)); rows.Columns.Add("AccountName", typeof(string));
            rows.Columns.Add("AccountType", typeof(string)); rows.Columns.Add("ParentAccountCode", typeof(string));
            rows.Columns.Add("IsActive", typeof(bool));
            rows.Rows.Add("00100", "النقد Cash 500 mg", "Asset", DBNull.Value, true);
            rows.Rows.Add("00101", "صندوق فرعي", "Asset", "00100", true); return rows;
        }

        private static void VerifyChartSessionContext()
        {
            // Session identity, authentication flag and theme are captured before the run so the
            // finally block can restore them.
            string originalUser = SessionContext.CurrentUser; string originalRole = SessionContext.CurrentRole; string originalEmployeeId = SessionContext.CurrentEmployeeId;
            string originalTheme = Properties.Setings.Default.ThemeMode; bool wasAuthenticated = SessionContext.IsAuthenticated;
            BindingFlags privateMember = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                // Two themes times two directions gives four full runs of the scenario, each with
                // a new form.
                foreach (string themeMode in new[] { "Light", "Dark" })
                    foreach (bool ltr in new[] { false, true })
                    {
                        // The theme setting is changed and applied to a throwaway Form, which is
                        // disposed immediately.
                        Properties.Setings.Default.ThemeMode = themeMode; using (var themed = new Form()) UiTheme.Apply(themed);
                        SessionContext.Start("chart-session-test", "Manager", "CHART-E");
                        // A factory: each call captures the session revision at that moment and
                        // returns a predicate that stays true only while the session is
                        // authenticated and that revision is unchanged. The checks below expect a
                        // new Start with the same user, role and employee id to count as a
                        // different context.
                        Func<Func<bool>> contextGuard = () =>
                        {
                            long revision = SessionContext.CurrentSessionRevision;
                            return () => SessionContext.IsAuthenticated && SessionContext.CurrentSessionRevision == revision;
                        };
                        using (var form = new ChartOfAccountsForm(true, ltr, contextGuard))
                        {
                            // Reading Handle forces the window handle to exist before the first
                            // refresh. The loader returns fresh rows, and the second argument, a
                            // token-aware loader, is left null.
                            _ = form.Handle; CompleteUiTask(form.RefreshChartAsync(() => Task.FromResult(ChartSessionRows()), null));
                            var tree = Require<TreeView>(form, "accountsTree"); var code = Require<AntdUI.Input>(form, "chartAccountCode"); var name = Require<TextBox>(form, "chartAccountName");
                            const string rawCode = "00100"; const string rawName = "النقد Cash 500 mg";
                            // The node is kept so it can be replayed after the relogin below.
                            var oldNode = tree.Nodes[0];
                            typeof(ChartOfAccountsForm).GetMethod("SelectAccountFromNode", privateMember).Invoke(form, new object[] { oldNode });
                            if (!String.Equals(code.Text, rawCode, StringComparison.Ordinal) || !String.Equals(name.Text, rawName, StringComparison.Ordinal)) throw new InvalidOperationException("Chart current raw Arabic/leading-zero selection failed.");
                            // Clear followed by Start simulates logging out and back in as the
                            // same identity. The form must drop its tree and editor even though
                            // nothing was selected.
                            SessionContext.Clear(); SessionContext.Start("chart-session-test", "Manager", "CHART-E");
                            if (tree.GetNodeCount(true) != 0 || code.Text.Length != 0 || name.Text.Length != 0) throw new InvalidOperationException("Inactive chart retained tree/editor before any selection after relogin.");
                            // Replaying the stale node must be ignored, leaving the tree, editor
                            // and parent list empty.
                            typeof(ChartOfAccountsForm).GetMethod("SelectAccountFromNode", privateMember).Invoke(form, new object[] { oldNode });
                            if (tree.GetNodeCount(true) != 0 || code.Text.Length != 0 || name.Text.Length != 0 || Require<ComboBox>(form, "chartParentAccount").Items.Count != 0) throw new InvalidOperationException("Chart retained tree/editor accepted a previous login of the same user.");
                            // After invalidation, Refresh must stay enabled as the way to recover,
                            // while the editor card stays disabled.
                            if (!Require<AntdUI.Button>(form, "chartRefreshAccount").Enabled || Require<AntdUI.Panel>(form, "chartOfAccountsEditorCard").Enabled) throw new InvalidOperationException("Chart stale-context recovery actions are invalid.");
                            CompleteUiTask(form.RefreshChartAsync(() => Task.FromResult(ChartSessionRows()), null));
                            // GetNodeCount(true) counts the child as well, so a full reload gives
                            // 2 nodes while the editor stays empty.
                            if (code.Text.Length != 0 || name.Text.Length != 0 || tree.GetNodeCount(true) != 2) throw new InvalidOperationException("Chart fresh reload restored an old editor or lost records.");
                            tree.SelectedNode = tree.Nodes[0]; name.Text = "مسودة Cash 500 mg";
                            // A loader that throws while the context is still valid must keep the
                            // existing tree and the unsaved draft name.
                            CompleteUiTask(form.RefreshChartAsync(() => { throw new InvalidOperationException("same context read failure"); }, null));
                            if (tree.GetNodeCount(true) != 2 || name.Text != "مسودة Cash 500 mg") throw new InvalidOperationException("Chart valid failed read lost its tree/editor.");
                            CancellationToken oldToken = default(CancellationToken); var delayed = new TaskCompletionSource<DataTable>();
                            // The token-aware loader captures its token and returns a task that
                            // stays pending, so the read is still in flight here.
                            Task<bool> pending = form.RefreshChartAsync(null, token => { oldToken = token; return delayed.Task; });
                            if (pending.IsCompleted || !oldToken.CanBeCanceled) throw new InvalidOperationException("Chart asynchronous read did not receive cancellation.");
                            // A newer refresh starts while the first is still pending; the check
                            // below expects it to cancel the earlier token.
                            CompleteUiTask(form.RefreshChartAsync(() => Task.FromResult(ChartSessionRows()), null));
                            // The late rows are marked with OLD, and a Disposed handler records
                            // whether the form disposes a response it rejects.
                            DataTable delayedRows = ChartSessionRows(); delayedRows.Rows[0]["AccountName"] = "OLD"; bool disposed = false; delayedRows.Disposed += (sender, args) => disposed = true;
                            delayed.SetResult(delayedRows); CompleteUiTask(pending);
                            // The superseded read must report false, dispose its table and leave
                            // no OLD text in the tree.
                            if (!oldToken.IsCancellationRequested || pending.Result || !disposed || tree.Nodes[0].Text.Contains("OLD")) throw new InvalidOperationException("Chart cancelled prior response was applied or retained.");
                            var reloginPending = new TaskCompletionSource<DataTable>();
                            Task<bool> delayedAfterRelogin = form.RefreshChartAsync(() => reloginPending.Task, null);
                            // The session restarts while this read is still pending, so when its
                            // rows arrive they belong to the previous login.
                            SessionContext.Start("chart-session-test", "Manager", "CHART-E"); reloginPending.SetResult(ChartSessionRows()); CompleteUiTask(delayedAfterRelogin);
                            if (delayedAfterRelogin.Result || tree.GetNodeCount(true) != 0 || code.Text.Length != 0 || name.Text.Length != 0) throw new InvalidOperationException("Chart pending previous-login result was accepted.");
                            CompleteUiTask(form.RefreshChartAsync(() => Task.FromResult(ChartSessionRows()), null));
                            // A relogin after a successful load makes the loaded preview stale
                            // before the private SaveAccount is invoked.
                            SessionContext.Start("chart-session-test", "Manager", "CHART-E");
                            typeof(ChartOfAccountsForm).GetMethod("SaveAccount", privateMember).Invoke(form, null);
                            // SaveAccount must detect the stale context and clear the tree and
                            // editor.
                            if (tree.GetNodeCount(true) != 0 || code.Text.Length != 0) throw new InvalidOperationException("Chart save action failed to invalidate stale preview context.");
                            CompleteUiTask(form.RefreshChartAsync(() => Task.FromResult(ChartSessionRows()), null));
                            // Four window sizes; the form is shown off-screen on the first pass
                            // because it has not been shown before.
                            foreach (Size size in new[] { new Size(760, 560), new Size(960, 640), new Size(1024, 768), new Size(1366, 768) })
                            {
                                if (!form.Visible) { form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000); form.Show(); Application.DoEvents(); }
                                OwnedTestWindowViewport.Resize(form, size); form.ApplyResponsiveLayout();
                                var footer = Require<FlowLayoutPanel>(form, "chartFooterActions");
                                // Every footer action must lie fully inside the footer at each
                                // size.
                                if (footer.Controls.Cast<Control>().Any(c => c.Left < 0 || c.Right > footer.ClientSize.Width || c.Bottom > footer.ClientSize.Height)) throw new InvalidOperationException("Chart recovery footer is clipped at " + size);
                            }
                            // Disposing the active form must cancel an in-flight read; the pending task is
                            // tied to a disposed owner, so its response must not be applied or retained.
                            var closePending = new TaskCompletionSource<DataTable>(); CancellationToken closeToken = default(CancellationToken);
                            Task<bool> closeRead = form.RefreshChartAsync(null, token => { closeToken = token; return closePending.Task; });
                            // Disposing before SetResult makes the response arrive only after its
                            // owner is gone.
                            form.Dispose(); closePending.SetResult(ChartSessionRows()); CompleteUiTask(closeRead);
                            if (!closeToken.IsCancellationRequested || closeRead.Result) throw new InvalidOperationException("Chart dispose did not cancel/reject the pending read.");
                        }
                    }
                // Printed only after all four theme and direction combinations have passed.
                Console.WriteLine("PASS chart: both themes/directions, retained same-user revision/editor rejection, raw Arabic/leading zeros, fresh recovery, valid failed-read retention, cancelled prior response disposal, relogin pending result rejection, four footer sizes and close cancellation; no SQL/native input.");
            }
            finally
            {
                // Restores the earlier login by starting a session with the saved identity, or
                // clears the session if none was authenticated.
                if (wasAuthenticated) SessionContext.Start(originalUser, originalRole, originalEmployeeId); else SessionContext.Clear();
                // Puts back the saved theme mode and applies it again through a throwaway Form.
                Properties.Setings.Default.ThemeMode = originalTheme; using (var restoredTheme = new Form()) UiTheme.Apply(restoredTheme);
            }
        }
    }
}
