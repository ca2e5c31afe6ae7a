/*
 * Runs two self-checks that build preview forms, resize them through the shared Prepare helper,
 * and throw InvalidOperationException at the first layout, theme, text or direction rule a form
 * breaks. The dashboard check repeats its work for the Light and Dark theme modes and opens a
 * session around each pass. It inspects the header, cashier filter, metric cards, reflected
 * cashier-selector methods and the English left-to-right presentation. The workspace check shows
 * the settings form and two commerce forms offscreen and walks each through several client sizes.
 * The saved theme mode is written back and reapplied in a finally block, even when a check throws.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks the dashboard in both theme modes and at two sizes. The first passes use the
        /// presentation set up with false and the Arabic heading; the last part switches to true
        /// and checks English texts and left-to-right ordering.
        /// </summary>
        private static void VerifyDashboardMetricCards()
        {
            // Captured before any change so the outer finally can put the user's setting back
            // whatever happens below.
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string themeMode in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    // The throwaway form only gives UiTheme.Apply a target after the setting
                    // changes, and it is disposed at once. Later comparisons against
                    // UiTheme.Border, Primary and SurfaceVariant are read after this call.
                    using (Form themeProbe = new Form()) { UiTheme.Apply(themeProbe); }
                    // Each theme pass gets its own session, cleared in the matching finally even
                    // if a check throws.
                    SessionContext.Start("Preview", "Manager", null);
                    try
                    {
                        using (DashboardPreview form = new DashboardPreview())
                        {
                            form.ApplyPresentation(false);
                            // Compact size first, then a common wide size; each is checked after
                            // Prepare and a layout refresh.
                            foreach (Size size in new[] { new Size(960, 640), new Size(1366, 768) })
                            {
                                Prepare(form, size);
                                form.RefreshResponsiveLayout();
                                Label headingLabel = Require<Label>(form, "label1");
                                Label subtitleLabel = Require<Label>(form, "label3");
                                Control actionedInvoice = Require<Label>(form, "label8"), actionGroup = Require<Panel>(form, "panel2");
                                AntdUI.Select filterControl = Require<AntdUI.Select>(form, "cmbCashierFilter");
                                Label filterLabel = Require<Label>(form, "lblCashierFilter");
                                AntdUI.Button backButton = Require<AntdUI.Button>(form, "button2"), printButton = Require<AntdUI.Button>(form, "btnPrint");
                                // Any single true term fails the pass. The filter label must not
                                // overlap the select and must sit on the reading side. In
                                // left-to-right its Right must be below the select's Left;
                                // otherwise the select's Right must be below the label's Left. For
                                // example, a select spanning 400 to 580 with its label at 600 to
                                // 660 passes in right-to-left. label8 and panel2 must be hidden,
                                // and buttons must be at least 44 high with a 1F primary border.
                                if (headingLabel.Text != "لوحة التحكم" || form.Text != "لوحة التحكم" || headingLabel.Right > form.ClientSize.Width || actionedInvoice.Visible || actionGroup.Visible || filterControl.Height < 44 || filterControl.BorderColor != UiTheme.Border || filterLabel.Bounds.IntersectsWith(filterControl.Bounds) || subtitleLabel.Bounds.IntersectsWith(filterControl.Bounds) || (UiDirection.IsLeftToRight ? filterLabel.Right >= filterControl.Left : filterControl.Right >= filterLabel.Left) || backButton.BorderWidth != 1F || printButton.BorderWidth != 1F || backButton.IconSvg != OutlinedIcons.Svg(AppIcon.Back, true) || backButton.IconPosition != AntdUI.TAlignMini.Right || backButton.Height < 44 || printButton.Height < 44 || backButton.DefaultBorderColor != UiTheme.Primary || printButton.DefaultBorderColor != UiTheme.Primary)
                                    throw new InvalidOperationException("Dashboard header, cashier filter or outlined actions lost their layout at " + size + " in " + themeMode + ".");
                                foreach (string panelName in new[] { "SellsNumberPanel", "CompanyNumberPanel", "EmployeeNumberPanel" })
                                {
                                    Panel metric = Require<Panel>(form, panelName);
                                    // Maps each outer metric panel to its inner card name, e.g.
                                    // CompanyNumberPanel to CompanyPanel.
                                    string innerName = panelName == "SellsNumberPanel" ? "SellsPanel" : panelName == "CompanyNumberPanel" ? "CompanyPanel" : "EmployeePanel";
                                    Panel card = Require<Panel>(metric, innerName);
                                    // A rounded Region excludes the top-left corner, so
                                    // IsVisible(0, 0) being true means the corner is still square.
                                    // Both the outer panel and its inner card must be clipped this
                                    // way.
                                    if (metric.Region == null || metric.Region.IsVisible(0F, 0F) || metric.BackColor != UiTheme.SurfaceVariant || card.Region == null || card.Region.IsVisible(0F, 0F))
                                        throw new InvalidOperationException("Dashboard metric card lost its rounded theme treatment: " + panelName + " at " + size + " in " + themeMode + ".");
                                }
                            }
                            // Both methods are looked up as non-public instance members of
                            // Dashboard and invoked on the preview, so Invoke needs the preview to
                            // be a Dashboard.
                            var selectorLoad = typeof(Dashboard).GetMethod("LoadCashiersIntoSelector", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            var selectedCashier = typeof(Dashboard).GetMethod("SelectedCashierName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            if (selectorLoad == null || selectedCashier == null) throw new InvalidOperationException("Dashboard cashier filter contract is missing.");
                            // After loading, the selector must hold exactly three items, and index
                            // 0 must report an empty name, meaning all cashiers.
                            selectorLoad.Invoke(form, null);
                            AntdUI.Select selector = Require<AntdUI.Select>(form, "cmbCashierFilter");
                            if (selector.Items.Count != 3 || (string)selectedCashier.Invoke(form, null) != string.Empty)
                                throw new InvalidOperationException("Dashboard cashier filter lost its all-cashiers default.");
                            // Index 1 must return the mixed Arabic and English name exactly as
                            // stored; going back to index 0 must return the empty name again.
                            selector.SelectedIndex = 1;
                            if ((string)selectedCashier.Invoke(form, null) != "أحمد Ali") throw new InvalidOperationException("Dashboard cashier filter changed the selected Arabic/English name.");
                            selector.SelectedIndex = 0;
                            if ((string)selectedCashier.Invoke(form, null) != string.Empty) throw new InvalidOperationException("Dashboard cashier filter did not restore all cashiers.");
                            // Back to the wide size before switching to English, because the
                            // following checks compare left edges.
                            Prepare(form, new Size(1366, 768));
                            form.ApplyPresentation(true);
                            Panel sellsPanel = Require<Panel>(form, "SellsNumberPanel"), companyPanel = Require<Panel>(form, "CompanyNumberPanel"),
                                employeePanel = Require<Panel>(form, "EmployeeNumberPanel"), chartPanel = Require<Panel>(form, "chartPanel");
                            DataGridView invoiceGrid = Require<DataGridView>(form, "CustomerGV");
                            Label englishHeading = Require<Label>(form, "label1"), englishSubtitle = Require<Label>(form, "label3"), englishFilterLabel = Require<Label>(form, "lblCashierFilter");
                            AntdUI.Button englishBackButton = Require<AntdUI.Button>(form, "button2"), englishPrintButton = Require<AntdUI.Button>(form, "btnPrint");
                            AntdUI.Select englishFilter = Require<AntdUI.Select>(form, "cmbCashierFilter");
                            PictureBox englishIcon = Require<PictureBox>(sellsPanel, "SellsNumberPanelIcon");
                            Label englishValue = Require<Label>(sellsPanel, "SellsNumber");
                            // Everything must hold at once. The three cards must run left to
                            // right, and the grid must end at or before the chart's left edge with
                            // RightToLeft.No. Titles, button texts, the first filter item and the
                            // column headers must be English. The back icon must be built with
                            // false and placed left, and the sells icon must be left of its value.
                            if (!(sellsPanel.Left < companyPanel.Left && companyPanel.Left < employeePanel.Left && invoiceGrid.Left < chartPanel.Left && invoiceGrid.Right <= chartPanel.Left && invoiceGrid.RightToLeft == RightToLeft.No && form.Text == "Dashboard" && englishHeading.Text == "Dashboard" && englishSubtitle.Text == "Invoice history and sales analysis" && !englishSubtitle.Bounds.IntersectsWith(englishFilter.Bounds) && englishFilterLabel.Text == "Cashier" && englishBackButton.Text == "Back" && englishPrintButton.Text == "Print guidance" && Convert.ToString(englishFilter.Items[0]) == "All cashiers" && englishFilter.Text == "All cashiers" && englishBackButton.IconSvg == OutlinedIcons.Svg(AppIcon.Back, false) && englishBackButton.IconPosition == AntdUI.TAlignMini.Left && englishIcon.Left < englishValue.Left && invoiceGrid.Columns["CustomerId"].HeaderText == "Invoice number" && invoiceGrid.Columns["CustomerName"].HeaderText == "Customer name"))
                                throw new InvalidOperationException("English dashboard text, direction, cards or sales content are not consistently left-to-right.");
                            // At the compact size the back button must come before the print
                            // button from the left, and both must stay at least 44 high.
                            Prepare(form, new Size(960, 640));
                            form.ApplyPresentation(true);
                            AntdUI.Button compactBackButton = Require<AntdUI.Button>(form, "button2"), compactPrintButton = Require<AntdUI.Button>(form, "btnPrint");
                            if (compactBackButton.Left >= compactPrintButton.Left || compactBackButton.Height < 44 || compactPrintButton.Height < 44)
                                throw new InvalidOperationException("English compact dashboard actions are not ordered from the left.");
                        }
                    }
                    finally { SessionContext.Clear(); }
                }
            }
            finally
            {
                // Restores the captured mode and reapplies the theme through another throwaway
                // form, undoing the last pass's Dark setting.
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (Form restoreProbe = new Form()) { UiTheme.Apply(restoreProbe); }
            }
        }

        /// <summary>
        /// Checks the settings form and both commerce forms at several sizes for overflow, overlap,
        /// status strip fitting and reading direction.
        /// </summary>
        private static void VerifyVisibleWorkspaceLayouts()
        {
            Panel settingsBody; Label settingsHint;
            using (SettingsPreview settings = new SettingsPreview())
            {
                // Placed far offscreen and kept out of the taskbar so it can be shown and laid out
                // without appearing on screen.
                settings.ShowInTaskbar = false; settings.StartPosition = FormStartPosition.Manual; settings.Location = new Point(-20000, -20000); settings.Show();
                ThemedCardFlowPanel cards = Require<ThemedCardFlowPanel>(settings, "antdSettingsCards");
                settingsBody = Require<Panel>(settings, "panelBody");
                settingsHint = Require<Label>(settings, "lblHint");
                // Only the existence of a non-public LayoutAntdCards(bool) on SettingsForm is
                // checked here; it is not invoked.
                if (typeof(SettingsForm).GetMethod("LayoutAntdCards", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(bool) }, null) == null)
                    throw new InvalidOperationException("Settings card direction layout hook is missing.");
                // The list starts and ends at 360x570, so the compact status and card rules are
                // also checked after the form has been wide.
                foreach (Size size in new[] { new Size(360, 570), new Size(480, 620), new Size(960, 720), new Size(360, 570) })
                {
                    Prepare(settings, size);
                    StatusStrip statusStrip = Require<StatusStrip>(settings, "__UiStatusStrip");
                    ToolStripStatusLabel statusInfo = statusStrip.Items["__UiStatusInfo"] as ToolStripStatusLabel;
                    ToolStripStatusLabel statusClock = statusStrip.Items["__UiStatusClock"] as ToolStripStatusLabel;
                    if (statusInfo == null || statusClock == null) throw new InvalidOperationException("Settings status strip is missing its information or clock item.");
                    // Below 520 wide, which covers 360 and 480, the clock must be hidden and the
                    // info text at most 42 characters. Its tooltip must be longer than the shown
                    // text so the full detail survives.
                    if (size.Width < 520 && (statusClock.Visible || statusInfo.Text.Length > 42 || statusInfo.ToolTipText.Length <= statusInfo.Text.Length)) throw new InvalidOperationException("Compact settings status must fit, hide the clock, and retain full details in its tooltip at " + size + ".");
                    // At 960, the clock must be back and the text must equal the tooltip, meaning
                    // it is no longer shortened.
                    if (size.Width >= 520 && (!statusClock.Visible || statusInfo.Text != statusInfo.ToolTipText)) throw new InvalidOperationException("Wide settings status must restore the full text and clock at " + size + ".");
                    foreach (bool leftToRight in new[] { false, true })
                    {
                        // PerformLayout follows the direction change so the bounds measured next
                        // reflect it.
                        settings.ApplyPresentation(leftToRight); settings.PerformLayout();
                        // Passing every check skips the throw. Every card must stay inside the
                        // viewport's client width with no horizontal scrollbar on the body. The
                        // body must not overlap the hint, the reading direction must match, and
                        // there must be exactly one column even at 960 wide.
                        if (!settingsBody.HorizontalScroll.Visible && !cards.Cards.Any(card => card.Left < 0 || card.Right > cards.CardViewport.ClientSize.Width) && !settingsBody.Bounds.IntersectsWith(settingsHint.Bounds) && cards.ReadingLeftToRight == leftToRight && cards.ReadingColumns == 1 && settings.Text == (leftToRight ? "Settings" : "الإعدادات")) continue;
                        throw new InvalidOperationException("Settings content overflows or has incorrect direction at " + size + " in " + (leftToRight ? "LTR" : "RTL"));
                    }
                }
            }

            // Both forms are built before the loop, and each is disposed by the using block when
            // the loop reaches it.
            foreach (Form commerce in new Form[] { new BillingPreview(), new PurchasesPreview() })
            {
                using (commerce)
                {
                    commerce.ShowInTaskbar = false; commerce.StartPosition = FormStartPosition.Manual; commerce.Location = new Point(-20000, -20000); commerce.Show();
                    // The minimum-size and scaling baseline is enforced only when the form reports
                    // 96 DPI; other DPIs skip this check.
                    if (ControlDpi.Of(commerce) == 96 && (commerce.MinimumSize != new Size(960, 640) || commerce.AutoScaleMode != AutoScaleMode.Dpi || commerce.AutoScaleDimensions != new SizeF(96F, 96F)))
                        throw new InvalidOperationException("Commerce first Show must preserve its 96-DPI minimum and scale baseline.");
                    // Sizes grow from 960x640 to 1920x1080 and then return to 960x640, so
                    // shrinking back is also checked.
                    foreach (Size size in new[] { new Size(960, 640), new Size(1024, 768), new Size(1440, 900), new Size(1920, 1080), new Size(960, 640) })
                    {
                        Prepare(commerce, size);
                        // Layout and totals are refreshed after each resize so the bounds read
                        // below match the new size.
                        CommerceWorkspaceTheme.RefreshLayout(commerce); CommerceWorkspaceTheme.RefreshTotals(commerce);
                        // The type test picks the billing or purchase control names for the cart
                        // host and sidebar.
                        Panel cart = Require<Panel>(commerce, commerce is Billing ? "pnlCartHost" : "pnlPurchaseCartHost");
                        Panel sidebar = Require<Panel>(commerce, commerce is Billing ? "pnlBillingSidebar" : "pnlPurchasesSidebar");
                        if (cart.Bounds.IntersectsWith(sidebar.Bounds)) throw new InvalidOperationException("Cart overlaps sidebar at " + size);
                        Control medicineInput = Require<Control>(commerce, "MediComboCb");
                        if (medicineInput.Width < 100) throw new InvalidOperationException("Medicine selector collapsed at " + size);
                        // The input itself is the control checked against its parent's horizontal
                        // bounds.
                        Control medicineBox = medicineInput.Parent; Control medicineCommand = medicineInput;
                        RequireHorizontallyInside(medicineBox, medicineCommand, "medicine selector " + size);
                        if (commerce is Purchases)
                        {
                            // For purchases, every listed field must be found under the sidebar
                            // and lie horizontally inside its own parent at each size.
                            foreach (string fieldName in new[] { "cmbSupplier", "txtBarcode", "MediComboCb", "txtQuantity", "dtpProdDate", "dtpExpDate", "SelectEmployee", "txtPurchaseNotesInput", "btnConfirmPurchase" })
                            {
                                Control field = Require<Control>(sidebar, fieldName);
                                Control fieldContainer = field.Parent; Control visibleField = field;
                                RequireHorizontallyInside(fieldContainer, visibleField, "visible purchase field " + fieldName + " " + size);
                            }
                        }
                    }
                }
            }
        }

    }
}
