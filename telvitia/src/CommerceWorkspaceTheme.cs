/*
 * Restyles and lays out the Billing and Purchases workspace forms by finding their controls by
 * name in the control tree, then setting colours, fonts, bounds, docking and z-order on whatever
 * it finds. ApplyBilling or ApplyPurchases runs one full styling pass, including building the
 * Billing express counter layout, and ends by installing a Resize handler. After that, each resize
 * and each RefreshLayout or FitToWorkingArea call reruns ApplyResponsiveWorkspaceLayout. That pass
 * recomputes sidebar width and padding, restacks docked panels, and places fields top to bottom
 * with a running y offset. Sizes are written in 96-DPI logical units and converted through
 * DpiScale, and a weak per-form table stops the layout from re-entering itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Restores the Billing and Purchases workspaces to the required soft clinical design.
    /// </summary>
    internal static class CommerceWorkspaceTheme
    {
        /// <summary>
        /// Each workspace form carries its own presentation direction, which wins over the
        /// process-wide UiDirection value. Any other form, including a null one, falls through both
        /// type tests and uses the global value.
        /// </summary>
        private static bool IsLeftToRight(Form form)
        {
            if (form is Billing billing) return billing.PresentationLeftToRight;
            if (form is Purchases purchases) return purchases.PresentationLeftToRight;
            return UiDirection.IsLeftToRight;
        }
        /// <summary>
        /// These colour properties forward to UiTheme on every read instead of caching. A later
        /// styling or paint pass therefore picks up whatever UiTheme returns at that moment.
        /// </summary>
        private static Color Page => UiTheme.Background;
        private static Color Surface => UiTheme.Surface;
        private static Color SurfaceAlt => UiTheme.SurfaceVariant;
        private static Color Ink => UiTheme.Text;
        private static Color Muted => UiTheme.MutedText;
        private static Color Line => UiTheme.Border;
        private static Color Primary => UiTheme.Primary;
        private static Color PrimaryDark => UiTheme.PrimaryDark;
        private static Color Accent => UiTheme.Secondary;
        private static Color Warning => UiTheme.Warning;
        private static Color WarningSurface => UiTheme.WarningSurface;
        private static Color Danger => UiTheme.Danger;

        /// <summary>
        /// This is the default notes frame height in 96-DPI logical pixels. Callers pass it through
        /// DpiScale or SetInput before it becomes a device height.
        /// </summary>
        private static int InvoiceNotesHeight => 64;

        private static int DpiScale(Control control, int logicalValue)
        {
            // Converts a 96-DPI logical size to device pixels, never scaling below 96 DPI and
            // never returning less than 1. At 144 DPI a logical 18 becomes 27; at 72 DPI it stays
            // 18.
            return Math.Max(1, (int)Math.Round(logicalValue * Math.Max(96, ControlDpi.Of(control)) / 96.0));
        }

        /// <summary>
        /// Picks the control whose DPI drives scaling: the given control when it exists, otherwise
        /// the form. Callers can then scale against a panel that may be absent without a null check
        /// of their own.
        /// </summary>
        private static Control LayoutReference(Control control, Form form)
        {
            return control ?? (Control)form;
        }

        private static int LogicalWidth(Control control)
        {
            // Inverse of DpiScale: device pixels back to 96-DPI units, again treating anything
            // under 96 DPI as 96. A 540-pixel control at 144 DPI reports 360, which is what the
            // logical breakpoints such as 340 and 1100 compare against.
            return (int)Math.Round(control.Width * 96.0 / Math.Max(96, ControlDpi.Of(control)));
        }

        /// <summary>
        /// Returns the wrapped text height at the given width, or 0 for a null control or empty
        /// text. For labels, horizontal padding is taken off the width before measuring and
        /// vertical padding is added to the result. The floor of 1 keeps a very narrow label from
        /// passing a non-positive width to TextRenderer.
        /// </summary>
        private static int MeasureTextHeight(Control control, string text, int width, TextFormatFlags flags)
        {
            if (control == null || string.IsNullOrEmpty(text)) return 0;
            int verticalPadding = control is Label label ? label.Padding.Vertical : 0;
            return TextRenderer.MeasureText(
                text,
                control.Font,
                new Size(Math.Max(1, width - (control is Label ? ((Label)control).Padding.Horizontal : 0)), int.MaxValue),
                flags).Height + verticalPadding;
        }

        /// <summary>
        /// Uses the font of whichever notes editor the frame holds, either the billing or the
        /// purchase name. With no editor it falls back to the frame's own font, and with no frame
        /// it returns the unscaled 64.
        /// </summary>
        private static int GetNotesHeight(Control frame)
        {
            if (frame == null) return InvoiceNotesHeight;
            TextBox editor = Find<TextBox>(frame, "txtInvoiceNotes")
                ?? Find<TextBox>(frame, "txtPurchaseNotesInput");
            Font font = editor != null ? editor.Font : frame.Font;
            // The height is the larger of the fixed 64 logical pixels and two lines of the editor
            // font plus 12, so larger fonts do not clip a second line.
            return Math.Max(DpiScale(frame, InvoiceNotesHeight), font.Height * 2 + DpiScale(frame, 12));
        }

        /// <summary>
        /// Public entry point for the sales form. The true flag selects the Billing control names
        /// and makes StyleBillingScreen the last screen-specific step.
        /// </summary>
        public static void ApplyBilling(Form form)
        {
            ApplyWorkspace(form, true);
        }
        /// <summary>
        /// Same pass as ApplyBilling, but the false flag selects the purchase control names and
        /// runs StylePurchasesScreen.
        /// </summary>
        public static void ApplyPurchases(Form form)
        {
            ApplyWorkspace(form, false);
        }

        /// <summary>
        /// Order matters here. Panels and shared styles are applied before the screen step, which
        /// for Billing moves controls between panels. InstallResponsiveLayout then runs its first
        /// responsive pass on the final control tree. Direction is applied last so mirroring also
        /// reaches controls created during the pass.
        /// </summary>
        private static void ApplyWorkspace(Form form, bool isBilling)
        {
            form.BackColor = Page;
            // The form font is set first, so children that inherit their font pick it up before
            // the explicit fonts set below on particular labels, inputs and buttons.
            form.Font = AppFonts.Create(9.5f);

            // Each lookup returns null when no control of that name and type exists under the
            // form. Every styling helper below checks for null and skips the missing panel.
            Panel header = Find<Panel>(form, isBilling ? "pnlBillingHeader" : "pnlPurchasesHeader");
            Panel main = Find<Panel>(form, isBilling ? "pnlBillingMain" : "pnlPurchasesMain");
            Panel sidebar = Find<Panel>(form, isBilling ? "pnlBillingSidebar" : "pnlPurchasesSidebar");
            Panel cart = Find<Panel>(form, isBilling ? "pnlCartHost" : "pnlPurchaseCartHost");
            Panel totals = Find<Panel>(form, isBilling ? "pnlTotals" : "pnlPurchaseTotals");
            Panel actions = Find<Panel>(form, isBilling ? "pnlBillingActions" : "pnlPurchasesActions");
            Panel footer = Find<Panel>(form, isBilling ? "pnlBillingFooter" : "pnlPurchasesFooter");

            // The close control is looked up as a Label rather than a button, and StyleHeader
            // hides it after the header chrome is applied.
            StyleHeader(
                header,
                Find<Label>(form, isBilling ? "lblBillingTitle" : "lblPurchasesTitle"),
                Find<Label>(form, isBilling ? "lblBillingSubtitle" : "lblPurchasesSubtitle"),
                Find<Label>(form, isBilling ? "btnCloseBilling" : "btnClosePurchases"),
                isBilling);

            if (main != null)
            {
                main.BackColor = Page;
                // All four insets go through DpiScale. At 144 DPI this padding becomes 27, 24, 27
                // and 21 device pixels.
                main.Padding = new Padding(DpiScale(main, 18), DpiScale(main, 16), DpiScale(main, 18), DpiScale(main, 14));
            }

            // StylePanelCard runs before the null check because it handles null itself. It stores
            // the radius 12 in Tag for Card_Paint; size and docking are set only when the sidebar
            // exists.
            StylePanelCard(sidebar, 12);
            if (sidebar != null)
            {
                sidebar.Width = CalculateSidebarWidth(form);
                sidebar.Padding = new Padding(DpiScale(sidebar, 20), DpiScale(sidebar, 18), DpiScale(sidebar, 20), DpiScale(sidebar, 18));
                // The sidebar docks on the leading side of the reading direction. The z-order set
                // here does not last: the responsive pass run by InstallResponsiveLayout reorders
                // sidebar, totals, history and cart inside main.
                sidebar.Dock = IsLeftToRight(form) ? DockStyle.Left : DockStyle.Right;
                sidebar.BringToFront();
            }

            StylePanelCard(cart, 12);
            if (cart != null)
            {
                // The cart fills whatever space the docked sidebar and totals leave inside its
                // parent.
                cart.Dock = DockStyle.Fill;
                cart.Padding = new Padding(DpiScale(cart, 18), DpiScale(cart, 16), DpiScale(cart, 18), DpiScale(cart, 14));
            }

            Panel history = Find<Panel>(form, isBilling ? "pnlInvoiceHistory" : "pnlPurchaseHistory");
            // History and cart both dock Fill in the same space. When both sit in main, the
            // responsive pass brings history forward and then the cart on top of it.
            if (history != null) history.Dock = DockStyle.Fill;

            StyleTotalsPanel(totals);
            StyleActions(actions, footer);
            StyleForms(form, isBilling);
            StyleGrids(form, isBilling);
            StyleButtons(form);
            StyleSummaryLabels(form, isBilling);
            if (isBilling) StyleBillingScreen(form);
            else StylePurchasesScreen(form);
            // Double buffering is applied to the form and each custom-painted panel. The rounded
            // card and totals Paint handlers repaint these panels whenever a resize invalidates
            // them.
            UiTheme.EnableDoubleBuffer(form);
            UiTheme.EnableDoubleBuffer(main);
            UiTheme.EnableDoubleBuffer(sidebar);
            UiTheme.EnableDoubleBuffer(cart);
            UiTheme.EnableDoubleBuffer(totals);
            // The Resize handler and first responsive layout are installed only after all styling,
            // so the initial layout measures the final fonts and texts.
            InstallResponsiveLayout(form);
            // Direction is applied again after layout, because the responsive pass may have
            // created or moved labels that still need mirroring.
            UiDirection.Apply(form, IsLeftToRight(form));
        }

        /// <summary>
        /// Re-applies direction and the responsive layout to a form that has already been themed.
        /// It then asks the form to refresh its content directions and logs the elapsed
        /// milliseconds through PerfTrace.
        /// </summary>
        public static void RefreshLayout(Form form)
        {
            Stopwatch layoutTimer = Stopwatch.StartNew();
            // For a Billing form the cast yields null, so sidebar is null and the saved scroll
            // stays Point.Empty. Only the purchase sidebar has its scroll position carried across
            // this refresh.
            Purchases purchases = form as Purchases;
            Panel sidebar = purchases == null ? null : Find<Panel>(purchases, "pnlPurchasesSidebar");
            // The purchase sidebar scroll offset is captured before any layout runs, because
            // repositioning the children resets it.
            Point sidebarScroll = sidebar?.AutoScrollPosition ?? Point.Empty;
            // Direction is applied before layout, so the docking side and alignments chosen by
            // IsLeftToRight agree with the controls' mirrored state when positions are computed.
            UiDirection.Apply(form, IsLeftToRight(form));
            ApplyResponsiveWorkspaceLayout(form);
            EnsureUnitCaptions(form);
            // Purchases refreshes its own content directions after the layout has placed its
            // fields.
            if (purchases != null) purchases.RefreshContentDirections();
            if (form is Billing billing)
            {
                billing.RefreshContentDirections();
                // This is looked up by name anywhere under the form, so it finds the footer flow
                // even after the express layout has moved buttons into it.
                Control footerLayout = Find<FlowLayoutPanel>(form, "flowFooterButtons");
                // The footer flow handles direction itself through FlowDirection in
                // LayoutActionButtons. Keeping RightToLeft off prevents the control from mirroring
                // the order a second time.
                if (footerLayout != null) footerLayout.RightToLeft = RightToLeft.No;
            }
            RestoreSidebarScroll(sidebar, sidebarScroll);
            // The log entry records the form's type name, or the text "null" when no form was
            // given, together with the elapsed milliseconds.
            PerfTrace.Log("layout", form == null ? "null" : form.GetType().Name, layoutTimer.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Styles a button from another screen as an outlined secondary action. Passing outlined
        /// true, with primary, destructive and reset false, gives a Surface fill, Ink text and a
        /// 1-pixel Primary border.
        /// </summary>
        public static void ApplySecondaryAction(AntdUI.Button button)
        {
            ApplyWorkspaceButton(button, false, false, false, true);
        }

        /// <summary>
        /// Standard WinForms counterpart of the overload above. It goes through the flat-style path
        /// and ends with WinFormsShapeAdapter.ApplyAction.
        /// </summary>
        public static void ApplySecondaryAction(Button button)
        {
            ApplyWorkspaceButton(button, false, false, false, true);
        }

        /// <summary>
        /// Destructive styling gives a Danger fill, white text and zero border width, because
        /// outlined and reset are both false.
        /// </summary>
        public static void ApplyDestructiveAction(AntdUI.Button button)
        {
            ApplyWorkspaceButton(button, false, true, false, false);
        }

        private static void InstallResponsiveLayout(Form form)
        {
            // A null form is ignored, so callers do not need their own guard before installing the
            // handler.
            if (form == null) return;
            // Unsubscribing first keeps the handler single when the theme is applied more than
            // once to the same form.
            form.Resize -= Workspace_Resize;
            form.Resize += Workspace_Resize;
            ApplyResponsiveWorkspaceLayout(form);
            EnsureUnitCaptions(form);
        }

        /// <summary>
        /// Clamps a Normal window into its screen's working area and then relays the workspace.
        /// Example: a 1920x1040 area at the origin with a 2000x900 form at left 100 gives width
        /// 1920. Left then becomes max(0, min(100, 1920-1920)) = 0.
        /// </summary>
        internal static void FitToWorkingArea(Form form)
        {
            // Maximized and minimized windows are left alone; only a Normal window is resized or
            // moved.
            if (form == null || form.WindowState != FormWindowState.Normal) return;
            Rectangle workingArea = Screen.FromControl(form).WorkingArea;
            // Width and height are clamped separately. A form that already fits keeps its size,
            // and Size is only assigned when one of them changed.
            int width = Math.Min(form.Width, workingArea.Width);
            int height = Math.Min(form.Height, workingArea.Height);
            if (width != form.Width || height != form.Height) form.Size = new Size(width, height);
            // The left and top are clamped so the whole window lies inside the working area. The
            // size is shrunk first so that Right minus Width cannot push the window past Left.
            int left = Math.Max(workingArea.Left, Math.Min(form.Left, workingArea.Right - form.Width));
            int top = Math.Max(workingArea.Top, Math.Min(form.Top, workingArea.Bottom - form.Height));
            // Location is assigned only on change, which avoids an extra Move event when the
            // window is already inside the area.
            if (left != form.Left || top != form.Top) form.Location = new Point(left, top);
            // Layout and unit captions are reapplied even when nothing moved, so a call here also
            // refreshes the workspace for the current size.
            ApplyResponsiveWorkspaceLayout(form);
            EnsureUnitCaptions(form);
        }

        /// <summary>
        /// Resize can come from any form this handler was attached to. A non-form sender becomes
        /// null, which ApplyResponsiveWorkspaceLayout returns from at once.
        /// </summary>
        private static void Workspace_Resize(object sender, EventArgs e)
        {
            ApplyResponsiveWorkspaceLayout(sender as Form);
        }

        /// <summary>
        /// Keys are forms and the value is only a placeholder object. Its presence alone marks a
        /// layout pass as running for that form.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, object> LayoutInProgress = new ConditionalWeakTable<Form, object>();

        /// <summary>
        /// The Billing caption is tried on every form, but EnsureUnitCaption rejects it for
        /// non-Billing forms. The purchase caption is tried only when a purchases sidebar exists.
        /// </summary>
        private static void EnsureUnitCaptions(Form form)
        {
            EnsureUnitCaption(form, "billingMedicineUnit", "lblMedicineUnit");
            if (Find<Panel>(form, "pnlPurchasesSidebar") == null) return;
            EnsureUnitCaption(form, "purchaseMedicineUnit", "lblPurchaseMedicineUnit");
        }

        /// <summary>
        /// Places a bold caption just above the package-unit picker, creating the picker's parent
        /// link first when needed. Picker and caption visibility are kept in step.
        /// </summary>
        private static void EnsureUnitCaption(Form form, string pickerName, string labelName)
        {
            // Each picker belongs to one form type only. Without this check, a Billing form would
            // look up the purchase picker and the other way round.
            if ((pickerName == "billingMedicineUnit" && !(form is Billing))
                || (pickerName == "purchaseMedicineUnit" && !(form is Purchases))) return;
            // The private medicineUnitPicker field is preferred over a name search because the
            // picker may not be parented yet, and the search only walks the control tree.
            FieldInfo pickerField = form.GetType().GetField("medicineUnitPicker", BindingFlags.Instance | BindingFlags.NonPublic);
            // The field is read by reflection from the form's runtime type. If that type declares
            // no such field, the picker is found by name instead, and a found field holding a
            // non-Control leaves picker null.
            Control picker = pickerField == null ? Find<Control>(form, pickerName) : pickerField.GetValue(form) as Control;
            if (picker == null) return;
            // An unparented picker is added to the Billing scan strip or the purchases sidebar. If
            // that container does not exist, the method stops and no caption is made.
            if (picker.Parent == null)
            {
                Control sidebar = Find<Control>(form, pickerName == "billingMedicineUnit" ? "pnlBillingScanStrip" : "pnlPurchasesSidebar");
                if (sidebar == null) return;
                // Controls.Add sets the parent, so picker.Parent below is the container just
                // found.
                sidebar.Controls.Add(picker);
            }
            // EnsureLabel creates the caption inside the picker's parent on first use. On every
            // call it resets text, font and colour: an English caption in left-to-right order, an
            // Arabic literal otherwise.
            Label caption = EnsureLabel(picker.Parent, labelName, IsLeftToRight(form) ? "Package unit" : "وحدة العبوة", 9.5f, FontStyle.Bold, Ink);
            caption.Visible = picker.Visible;
            if (picker.Visible)
            {
                // AutoScrollPosition reads zero or negative, so scrollY is 0 when not scrolled.
                // Example at 96 DPI: a picker at top 20 with a 16-pixel font gives 20 - 16 - 8 =
                // -4, which Max raises to 0.
                int scrollY = picker.Parent is ScrollableControl container ? container.AutoScrollPosition.Y : 0;
                // The caption sits just above the picker but never above the current scroll
                // origin, so it cannot be placed where scrolling hides it.
                caption.Location = new Point(picker.Left, Math.Max(scrollY, picker.Top - caption.Font.Height - DpiScale(caption, 8)));
                // The caption is brought to the front so no sibling in the same container draws
                // over it.
                caption.BringToFront();
            }
        }

        /// <summary>
        /// Recomputes the sidebar's width, padding and dock, the main insets for Purchases, the
        /// docking order inside main, the screen-specific stacks, and finally the header tabs and
        /// footer actions. Header and footer come last because they depend on widths that the
        /// earlier steps settle.
        /// </summary>
        private static void ApplyResponsiveWorkspaceLayout(Form form)
        {
            if (form == null) return;
            // Guards against re-entry: setting Width, Padding or Dock below can raise Resize on
            // the same form, which would call back in here. The weak table keys on the form
            // without keeping it alive.
            if (LayoutInProgress.TryGetValue(form, out _)) return;
            // The marker is added before any property that can raise Resize is set, so a nested
            // call during this pass sees it and returns.
            LayoutInProgress.Add(form, new object());
            try
            {
            // Any form that is not Billing takes the purchase names and methods.
            // LayoutPurchaseSidebar then returns early for forms that are not Purchases.
            bool isBilling = form is Billing;
            Panel sidebar = Find<Panel>(form, isBilling ? "pnlBillingSidebar" : "pnlPurchasesSidebar");
            if (sidebar != null)
            {
                sidebar.Width = CalculateSidebarWidth(form);
                // The padding narrows as the sidebar shrinks: 16 logical at 340 or below, 22
                // above. A 330-logical sidebar gets 16 on each side and a 360 one gets 22.
                int sidebarHorizontalPadding = LogicalWidth(sidebar) <= 340 ? 16 : 22;
                sidebar.Padding = new Padding(
                    DpiScale(sidebar, sidebarHorizontalPadding),
                    DpiScale(sidebar, 18),
                    DpiScale(sidebar, sidebarHorizontalPadding),
                    DpiScale(sidebar, 18));
                // Re-docked by direction on every pass. This replaces the fixed right docking that
                // StylePurchasesScreen and the express build set.
                sidebar.Dock = IsLeftToRight(form) ? DockStyle.Left : DockStyle.Right;
                sidebar.BringToFront();
            }

            Panel main = Find<Panel>(form, isBilling ? "pnlBillingMain" : "pnlPurchasesMain");
            Panel cart = Find<Panel>(form, isBilling ? "pnlCartHost" : "pnlPurchaseCartHost");
            Panel history = Find<Panel>(form, isBilling ? "pnlInvoiceHistory" : "pnlPurchaseHistory");
            // Only Billing's totals panel takes part in the z-order step below. The purchase
            // totals keep whatever position they already have.
            Panel totals = isBilling ? Find<Panel>(form, "pnlTotals") : null;
            // A Purchases form narrower than 1100 logical pixels drops the horizontal inset of
            // main and cart from 18 to 4, handing the space back to the cart.
            bool reducedPurchaseHorizontalSpace = form is Purchases && LogicalWidth(form) < 1100;
            int mainHorizontalInset = isBilling || !reducedPurchaseHorizontalSpace ? 18 : 4;
            // Billing main padding is left as ApplyWorkspace set it. Only Purchases has its main
            // and cart padding recalculated on each pass.
            if (!isBilling && main != null)
            {
                main.Padding = new Padding(
                    DpiScale(form, mainHorizontalInset),
                    DpiScale(form, 16),
                    DpiScale(form, mainHorizontalInset),
                    DpiScale(form, 14));
            }
            if (!isBilling && cart != null)
            {
                cart.Padding = new Padding(
                    DpiScale(form, mainHorizontalInset),
                    DpiScale(form, 16),
                    DpiScale(form, mainHorizontalInset),
                    DpiScale(form, 14));
            }
            if (main != null)
            {
                // Suspend and Resume batch the z-order changes, so docking is computed once.
                // ResumeLayout(true) forces that pass immediately.
                main.SuspendLayout();
                // In WinForms, docking is resolved from the back of the z-order forward. The
                // sidebar and totals dock first, then history and the cart fill what is left.
                if (sidebar != null && sidebar.Parent == main) sidebar.SendToBack();
                if (totals != null && totals.Parent == main) totals.SendToBack();
                if (history != null && history.Parent == main) history.BringToFront();
                if (cart != null && cart.Parent == main) cart.BringToFront();
                // Each reorder only applies when the panel is a direct child of main, because
                // z-order only affects docking among siblings.
                main.ResumeLayout(true);
            }

            // Billing runs its express column sizing first, then sidebar, totals and history. Each
            // of those methods picks the express or plain path itself.
            if (isBilling)
            {
                LayoutBillingExpressColumns(form);
                LayoutBillingSidebar(form);
                LayoutBillingTotals(form);
                LayoutBillingHistory(form);
            }
            else
            {
                LayoutPurchaseSidebar(form);
                LayoutPurchaseTotals(form);
                LayoutPurchaseHistory(form);
            }
            // Header tabs and the footer action bar are laid out after the screen stacks, using
            // the header and flow sizes those steps produced.
            LayoutHeaderTabs(form, isBilling);
            LayoutActionButtons(form, isBilling);
            }
            finally
            {
                // Removed in finally so an exception during layout does not leave the form
                // permanently marked busy and ignoring every later resize.
                LayoutInProgress.Remove(form);
            }
        }

        /// <summary>
        /// Returns the sidebar width in device pixels. Example at 96 DPI: main 1200 wide with 36
        /// padding gives 1164 available, so responsiveWidth is 360 and the cart preference is 620.
        /// The maximum is then 544, min(360, 544) = 360, and the floor of 300 does not apply.
        /// </summary>
        private static int CalculateSidebarWidth(Form form)
        {
            // Both main panel names are tried on any form, so one method serves both screens. With
            // neither present, the form's own logical width is used.
            Panel main = Find<Panel>(form, "pnlBillingMain") ?? Find<Panel>(form, "pnlPurchasesMain");
            // Main padding is also converted back to logical units, so the available width and the
            // breakpoints are compared at the same scale.
            int availableWidth = main != null ? LogicalWidth(main) - (int)Math.Round(main.Padding.Horizontal * 96.0 / Math.Max(96, ControlDpi.Of(main))) : LogicalWidth(form);
            // Narrow Purchases is judged by the whole form's width, not the available width,
            // matching the 1100 breakpoint in ApplyResponsiveWorkspaceLayout.
            bool compactPurchases = form is Purchases && LogicalWidth(form) < 1100;
            // Sidebar width picks a logical breakpoint: narrow purchase forms get 300, then 330,
            // 360 or 390 as the main area widens.
            int responsiveWidth = compactPurchases ? 300 : availableWidth < 980 ? 330 : availableWidth < 1180 ? 360 : 390;
            // The cart's preferred width drops from 620 to 520 once fewer than 1050 logical pixels
            // are available, which leaves more room for the sidebar.
            int preferredCartWidth = availableWidth < 1050 ? 520 : 620;
            // The cart keeps its preferred width first, and the sidebar only gets what remains,
            // but never less than 300. For example, an available width of 1000 with a 520 cart
            // leaves 480, so the responsive 330 wins. An available width of 800 gives 280, which
            // is clamped up to 300.
            int maximumSidebarWidth = Math.Max(300, availableWidth - preferredCartWidth);
            // The floor of 300 is applied again after the Min, so a tight maximum can never push
            // the result below 300 logical pixels.
            return DpiScale(form, Math.Max(300, Math.Min(responsiveWidth, maximumSidebarWidth)));
        }

        /// <summary>
        /// Returns the field width for a sidebar stack and sets x to the left inset. Example at 96
        /// DPI: a 360-wide sidebar gives x = 24 and 360 - 48 = 312. With no sidebar, width is based
        /// on 390 logical pixels scaled at the form's DPI.
        /// </summary>
        private static int GetSidebarFieldWidth(Form form, string sidebarName, out int x)
        {
            Panel sidebar = Find<Panel>(form, sidebarName);
            int sidebarWidth = sidebar == null ? DpiScale(form, 390) : sidebar.ClientSize.Width;
            // The breakpoint uses the sidebar's outer logical width, while the field width below
            // uses its client width, which excludes any scrollbar.
            x = DpiScale(LayoutReference(sidebar, form), LogicalWidth(LayoutReference(sidebar, form)) <= 340 ? 16 : 24);
            // The field width is the sidebar client width minus the inset on both sides, with a
            // floor of 236 logical pixels. Narrow sidebars (340 logical or less) use a 16-pixel
            // inset instead of 24.
            return Math.Max(DpiScale(LayoutReference(sidebar, form), 236), sidebarWidth - x * 2);
        }

        /// <summary>
        /// Positions the cart and history tabs in the header and reserves trailing header space for
        /// them through ScreenChrome.
        /// </summary>
        private static void LayoutHeaderTabs(Form form, bool isBilling)
        {
            Panel header = Find<Panel>(form, isBilling ? "pnlBillingHeader" : "pnlPurchasesHeader");
            if (header == null) return;
            Label closeButton = Find<Label>(form, isBilling ? "btnCloseBilling" : "btnClosePurchases");
            // The close label is hidden on every pass, even if something made it visible since
            // StyleHeader ran.
            if (closeButton != null) closeButton.Visible = false;
            bool leftToRight = IsLeftToRight(form);
            Label cartTab = Find<Label>(form, "lblTabCart");
            Label historyTab = Find<Label>(form, "lblTabHistory");
            // Both tabs are needed for the paired placement, so the method stops if either one is
            // missing.
            if (cartTab == null || historyTab == null) return;

            // The edge margin and the gap between tabs both scale with the header's DPI.
            int edgeMargin = DpiScale(header, 24);
            int gap = DpiScale(header, 10);
            // Tab height is the largest of 36 logical pixels and each tab's font height plus
            // vertical padding plus 4. Both tabs share that height.
            int tabHeight = Math.Max(
                Math.Max(DpiScale(header, 36), cartTab.Font.Height + cartTab.Padding.Vertical + DpiScale(cartTab, 4)),
                historyTab.Font.Height + historyTab.Padding.Vertical + DpiScale(historyTab, 4));
            // Tabs are centred vertically in the header; Max(0, …) keeps them pinned to the top
            // when the header is shorter than the tab.
            int top = Math.Max(0, (header.ClientSize.Height - tabHeight) / 2);
            // SetHeaderTab runs first so each tab's Width is settled before the positions below
            // are computed from it.
            SetHeaderTab(cartTab, 0, top, tabHeight);
            SetHeaderTab(historyTab, 0, top, tabHeight);

            // In left-to-right order the cart tab sits at the trailing right edge with history to
            // its left. In right-to-left order the arrangement is mirrored from the left edge.
            if (leftToRight)
            {
                // Cart is placed first because the history tab's left edge is derived from the
                // cart's left edge and the gap.
                cartTab.Location = new Point(header.ClientSize.Width - edgeMargin - cartTab.Width, top);
                historyTab.Location = new Point(cartTab.Left - gap - historyTab.Width, top);
            }
            else
            {
                // History's x follows from cart.Right, so the tab order from left to right becomes
                // cart then history.
                cartTab.Location = new Point(edgeMargin, top);
                historyTab.Location = new Point(cartTab.Right + gap, top);
            }
            // Reserves header space for both tabs plus 34 logical pixels, so that the title chrome
            // does not draw under them.
            ScreenChrome.SetTrailingReserve(
                header,
                cartTab.Width + historyTab.Width + DpiScale(header, 34));
        }

        /// <summary>
        /// Fixes a header tab's look and size. Text colour follows the font weight: a bold tab gets
        /// white, any other a light tint. Width is at least 96 logical, or the measured single-line
        /// text plus horizontal padding plus 8.
        /// </summary>
        private static void SetHeaderTab(Label tab, int x, int y, int height)
        {
            if (tab == null) return;
            tab.AutoSize = false;
            // RightToLeft is switched off so the tab text is not mirrored. LayoutHeaderTabs
            // handles direction by where it places the tabs.
            tab.RightToLeft = RightToLeft.No;
            tab.TextAlign = ContentAlignment.MiddleCenter;
            tab.BackColor = Color.Transparent;
            tab.ForeColor = tab.Font.Bold ? Color.White : Color.FromArgb(200, 230, 220);
            int measuredWidth = TextRenderer.MeasureText(tab.Text ?? string.Empty, tab.Font,
                Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
            int width = Math.Max(DpiScale(tab, 96), measuredWidth + tab.Padding.Horizontal + DpiScale(tab, 8));
            // Height is the requested height or the tab's own text height, whichever is larger, so
            // a large font is not clipped.
            tab.SetBounds(x, y, width, Math.Max(height, tab.Font.Height + tab.Padding.Vertical + DpiScale(tab, 4)));
        }

        /// <summary>
        /// Sizes every action button in the footer flow and sets the actions panel height to fit
        /// the rows the flow will wrap into. Buttons are measured, any spare width is shared, all
        /// get one common height, and then the wrap is simulated to count rows.
        /// </summary>
        private static void LayoutActionButtons(Form form, bool isBilling)
        {
            Panel actions = Find<Panel>(form, isBilling ? "pnlBillingActions" : "pnlPurchasesActions");
            FlowLayoutPanel flow = Find<FlowLayoutPanel>(form, "flowFooterButtons");
            if (flow == null) return;
            // The flow direction follows the reading direction. RefreshLayout keeps the flow's
            // RightToLeft off so the order is not mirrored twice.
            bool flowLeftToRight = IsLeftToRight(form);
            flow.FlowDirection = flowLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            flow.WrapContents = true;
            // A scrollable flow reserves a vertical scrollbar gutter even when all
            // actions fit. Keep the material action bar continuous to the card edge.
            flow.AutoScroll = false;
            // Only AntdUI and standard WinForms buttons are counted and sized. Other children of
            // the flow are skipped in every loop below.
            int actionCount = 0;
            foreach (Control candidate in flow.Controls)
            {
                if (IsActionButton(candidate)) actionCount++;
            }
            int actionSpacing = DpiScale(flow, 12);
            // The usable width excludes the flow's own padding, with a floor of 1 for a flow that
            // has not been sized yet.
            int availableWidth = Math.Max(1, flow.ClientSize.Width - flow.Padding.Horizontal);
            // Keeps 18 logical pixels of slack so that rounding in the measured widths does not
            // force an unexpected wrap.
            int contentWidth = Math.Max(1, availableWidth - DpiScale(flow, 18));
            // The measured minimum widths are stored per button, so the later loops use the same
            // numbers without measuring again.
            Dictionary<Control, int> buttonWidths = new Dictionary<Control, int>();
            int naturalWidth = 0;
            foreach (Control candidate in flow.Controls)
            {
                if (!IsActionButton(candidate)) continue;
                Size measured = TextRenderer.MeasureText(candidate.Text ?? string.Empty, candidate.Font,
                    Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // Each button adds 56 logical pixels around its text and is at least 104 wide.
                // Text 80 pixels wide at 96 DPI gives max(104, 136) = 136.
                int horizontalPadding = DpiScale(candidate, 56);
                int minimumWidth = Math.Max(DpiScale(candidate, 104), measured.Width + horizontalPadding);
                buttonWidths.Add(candidate, minimumWidth);
                // Spacing is added after every button, including the last, so naturalWidth
                // slightly overstates one row's real width.
                naturalWidth += minimumWidth + actionSpacing;
            }

            // When every button fits on one row, the spare width is shared equally among the
            // buttons. Integer division drops any remainder.
            int distributionExtra = naturalWidth <= contentWidth && actionCount > 0
                ? (contentWidth - naturalWidth) / actionCount
                : 0;
            // All action buttons share the tallest computed action height, at least 44 logical, so
            // the bar's row is even.
            int height = 0;
            foreach (Control candidate in flow.Controls)
            {
                if (IsActionButton(candidate)) height = Math.Max(height, GetActionHeight(candidate, 44));
            }
            foreach (Control candidate in flow.Controls)
            {
                if (!IsActionButton(candidate)) continue;
                // Example at 96 DPI: contentWidth 700 and three buttons of minimum 136 give
                // naturalWidth 3 × (136 + 12) = 444. The extra is (700 - 444) / 3 = 85, and 136 +
                // 85 = 221 is then capped at 160.
                int minimumWidth = buttonWidths[candidate];
                // Buttons grow by the shared extra but never beyond 160 logical pixels, and never
                // shrink below their measured minimum.
                int width = Math.Max(minimumWidth, Math.Min(DpiScale(candidate, 160), minimumWidth + distributionExtra));
                // The stored width is updated to the final size, because the row simulation below
                // must wrap on the same widths the flow will use.
                buttonWidths[candidate] = width;
                candidate.Size = new Size(width, height);
                // There is no top margin. The 6-pixel bottom margin is what the row height formula
                // below adds per row.
                candidate.Margin = new Padding(DpiScale(candidate, 6), 0, DpiScale(candidate, 6), DpiScale(candidate, 6));
                // The radius is derived from the height in logical units so the corner shape is
                // the same at every DPI.
                if (candidate is AntdUI.Button actionButton) actionButton.Radius = DesktopDesignTokens.ActionRadius(
                    (int)Math.Round(actionButton.Height * 96.0 / Math.Max(96, ControlDpi.Of(actionButton))));
            }

            // The actions panel is resized only when it exists and holds at least one button.
            // Otherwise its height stays as StyleActions set it.
            if (actions != null && actionCount > 0)
            {
                // Example: contentWidth 400 with buttons taking 160 + 12 = 172 each. The first row
                // reaches 172, then 344, and the third would reach 516, so it wraps and
                // requiredRows becomes 2.
                int requiredRows = 1;
                int rowWidth = 0;
                int rowGap = actionSpacing;
                foreach (Control candidate in flow.Controls)
                {
                    if (!IsActionButton(candidate)) continue;
                    // Each item counts its width plus one gap, matching how naturalWidth was
                    // summed above.
                    int itemWidth = buttonWidths[candidate] + rowGap;
                    // Simulates the flow wrap so the action panel gets exactly as many rows as
                    // FlowLayoutPanel will produce. The first item on a row never wraps, even when
                    // it is wider than contentWidth.
                    if (rowWidth > 0 && rowWidth + itemWidth > contentWidth)
                    {
                        requiredRows++;
                        rowWidth = 0;
                    }
                    // After a wrap, rowWidth was reset to 0 and now restarts with the item that
                    // caused the wrap.
                    rowWidth += itemWidth;
                }
                // The height covers every wrapped row plus the panel and flow padding. The extra 6
                // per row matches each button's bottom margin.
                actions.Height = actions.Padding.Vertical + flow.Padding.Vertical + requiredRows * (height + DpiScale(flow, 6));
            }
        }

        /// <summary>
        /// Both button kinds are treated as actions, so a standard Button mixed into the flow is
        /// sized like an AntdUI one.
        /// </summary>
        private static bool IsActionButton(Control control)
        {
            return control is AntdUI.Button || control is Button;
        }

        /// <summary>
        /// Returns the largest of the requested logical minimum, 44 logical, the font height plus
        /// 12, and the measured text height plus 8. With the default minimum of 0 the 44 floor
        /// still applies, so the result is at least 44 logical pixels.
        /// </summary>
        private static int GetActionHeight(Control control, int logicalMinimum = 0)
        {
            if (control == null) return 0;
            Size measured = TextRenderer.MeasureText(control.Text ?? string.Empty, control.Font,
                Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return Math.Max(Math.Max(DpiScale(control, logicalMinimum), DpiScale(control, 44)),
                Math.Max(control.Font.Height + DpiScale(control, 12), measured.Height + DpiScale(control, 8)));
        }

        /// <summary>
        /// Delegates the header's look to ScreenChrome.Apply with the form found from the header
        /// and the sale icon, then hides the close label. A missing header skips both steps.
        /// </summary>
        private static void StyleHeader(Panel header, Label title, Label subtitle, Label closeButton, bool isBilling)
        {
            if (header == null) return;
            ScreenChrome.Apply(
                header.FindForm(), header, title, subtitle, 320, true,
                AppIcon.Sale, null, null);
            if (closeButton != null) closeButton.Visible = false;
        }

        /// <summary>
        /// Fills the header with its back colour and draws a 1-pixel bottom rule in the Line colour
        /// along the last pixel row.
        /// </summary>
        private static void Header_Paint(object sender, PaintEventArgs e)
        {
            if (!(sender is Panel panel)) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush brush = new SolidBrush(panel.BackColor))
                e.Graphics.FillRectangle(brush, panel.ClientRectangle);
            using (Pen pen = new Pen(Line))
                e.Graphics.DrawLine(pen, 0, panel.Height - 1, panel.Width, panel.Height - 1);
        }

        /// <summary>
        /// Turns a panel into a rounded card: Surface fill, a 14-pixel right margin, and the
        /// Card_Paint handler. Removing the handler before adding it keeps exactly one subscription
        /// across repeated calls. Any earlier Tag value is replaced by the radius.
        /// </summary>
        private static void StylePanelCard(Panel panel, int radius)
        {
            if (panel == null) return;
            panel.BackColor = Surface;
            panel.Margin = new Padding(0, 0, 14, 0);
            panel.Paint -= Card_Paint;
            panel.Paint += Card_Paint;
            panel.Tag = radius;
        }

        /// <summary>
        /// Paints a rounded card in the panel's own back colour with a 1-pixel Line border.
        /// </summary>
        private static void Card_Paint(object sender, PaintEventArgs e)
        {
            if (!(sender is Panel panel)) return;
            // The radius comes from the Tag set by StylePanelCard or by the scan strip; 10 is used
            // when the Tag is not an int.
            int radius = panel.Tag is int value ? value : 10;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = panel.ClientRectangle;
            // Inset by one pixel so the 1-pixel border stroke stays inside the client area and is
            // not clipped.
            bounds.Inflate(-1, -1);
            // The path, brush and pen are disposed at the end of each paint, so nothing is kept
            // between repaints.
            using (GraphicsPath path = RoundedRect(bounds, radius))
            using (SolidBrush brush = new SolidBrush(panel.BackColor))
            using (Pen pen = new Pen(Line))
            {
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Sets a fixed 230-pixel height and unscaled padding. The totals layout methods later
        /// replace both with DPI-scaled values, or collapse the panel in the express layout.
        /// </summary>
        private static void StyleTotalsPanel(Panel panel)
        {
            if (panel == null) return;
            panel.Height = 230;
            panel.BackColor = SurfaceAlt;
            panel.Padding = new Padding(18, 16, 18, 14);
            // Remove then add keeps a single Totals_Paint subscription when styling runs more than
            // once.
            panel.Paint -= Totals_Paint;
            panel.Paint += Totals_Paint;
        }

        /// <summary>
        /// Paints the totals card with a fixed 12 radius in SurfaceAlt, ignoring the panel's
        /// BackColor. A 4-pixel Primary bar is drawn near the right edge, running from 18 pixels
        /// below the top to 18 above the bottom.
        /// </summary>
        private static void Totals_Paint(object sender, PaintEventArgs e)
        {
            if (!(sender is Panel panel)) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = panel.ClientRectangle;
            bounds.Inflate(-1, -1);
            using (GraphicsPath path = RoundedRect(bounds, 12))
            using (SolidBrush brush = new SolidBrush(SurfaceAlt))
            using (Pen pen = new Pen(Line))
            {
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }
            // The pen is centred on x = Right - 4, so the 4-pixel bar covers roughly Right-6 to
            // Right-2 and stays inside the inset border.
            using (Pen pen = new Pen(Primary, 4))
                e.Graphics.DrawLine(pen, bounds.Right - 4, bounds.Top + 18, bounds.Right - 4, bounds.Bottom - 18);
        }

        /// <summary>
        /// Sets the actions bar height to max(72, 44 + 2 × 12 = 68), which is 72 logical, with 18
        /// horizontal and 12 vertical padding. The footer panel is hidden.
        /// </summary>
        private static void StyleActions(Panel actions, Panel footer)
        {
            if (actions != null)
            {
                int verticalPadding = DpiScale(actions, 12);
                // LayoutActionButtons later replaces this height with one fitted to the wrapped
                // rows.
                actions.Height = Math.Max(DpiScale(actions, 72), DpiScale(actions, 44) + verticalPadding * 2);
                actions.BackColor = Surface;
                actions.Padding = new Padding(DpiScale(actions, 18), verticalPadding, DpiScale(actions, 18), verticalPadding);
            }
            if (footer != null) footer.Visible = false;
        }

        /// <summary>
        /// Sets fonts and colours on the sidebar title, product section and cart title labels. Each
        /// label is skipped when absent.
        /// </summary>
        private static void StyleForms(Form form, bool isBilling)
        {
            Label sidebarTitle = Find<Label>(form, "lblSidebarTitle");
            if (sidebarTitle != null)
            {
                sidebarTitle.Font = AppFonts.Create(13f, FontStyle.Bold);
                sidebarTitle.ForeColor = Ink;
                // This location is unscaled. In Purchases, LayoutPurchaseSidebarFields repositions
                // the label through SetLabel on each layout pass.
                sidebarTitle.Location = new Point(20, 16);
            }
            Label productSection = Find<Label>(form, "lblProductSection");
            if (productSection != null)
            {
                productSection.Font = AppFonts.Create(9.75f, FontStyle.Bold);
                productSection.ForeColor = PrimaryDark;
            }
            Label cartTitle = Find<Label>(form, "lblCartTitle");
            if (cartTitle != null)
            {
                cartTitle.AutoSize = false;
                cartTitle.Font = AppFonts.Create(12f, FontStyle.Bold);
                // Padding is 4 logical above and 10 below. The height covers the font plus that
                // padding plus 4, and is at least 44 logical.
                cartTitle.Padding = new Padding(0, DpiScale(cartTitle, 4), 0, DpiScale(cartTitle, 10));
                cartTitle.Height = Math.Max(DpiScale(cartTitle, 44),
                    cartTitle.Font.Height + cartTitle.Padding.Vertical + DpiScale(cartTitle, 4));
                cartTitle.ForeColor = Ink;
            }
        }

        /// <summary>
        /// Both history grid names are tried on either form. Only the grids that exist are styled,
        /// each in the form's own direction.
        /// </summary>
        private static void StyleGrids(Form form, bool isBilling)
        {
            StyleGrid(Find<DataGridView>(form, isBilling ? "BillingGV" : "PurchasesGV"), IsLeftToRight(form));
            StyleGrid(Find<DataGridView>(form, "InvoiceHistoryGV"), IsLeftToRight(form));
            StyleGrid(Find<DataGridView>(form, "PurchaseHistoryGV"), IsLeftToRight(form));
        }

        /// <summary>
        /// Public overload for grids outside these two forms. It uses the process-wide direction
        /// instead of a form's presentation direction.
        /// </summary>
        public static void StyleGrid(DataGridView grid)
        {
            StyleGrid(grid, UiDirection.IsLeftToRight);
        }

        /// <summary>
        /// Formats the named columns with "N2", which gives two decimals and group separators in
        /// the current culture. They are aligned to the trailing edge: right in left-to-right
        /// order, left otherwise. A name with no column is skipped because the string indexer
        /// returns null for it.
        /// </summary>
        internal static void FormatCartMoneyColumns(
            DataGridView grid,
            bool leftToRight,
            params string[] names)
        {
            DataGridViewContentAlignment trailingAlignment =
                leftToRight
                    ? DataGridViewContentAlignment.MiddleRight
                    : DataGridViewContentAlignment.MiddleLeft;
            foreach (string name in names)
            {
                DataGridViewColumn column = grid.Columns[name];
                if (column == null) continue;
                column.DefaultCellStyle.Format = "N2";
                column.DefaultCellStyle.Alignment = trailingAlignment;
            }
        }

        /// <summary>
        /// Applies the flat grid look, then fonts, language and direction in that order. Header and
        /// cell alignment both start at the leading edge.
        /// </summary>
        private static void StyleGrid(DataGridView grid, bool leftToRight)
        {
            if (grid == null) return;
            grid.BackgroundColor = Surface;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = Line;
            grid.EnableHeadersVisualStyles = false;
            grid.RowHeadersVisible = false;
            grid.AllowUserToResizeRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Header and row heights are set in raw pixels, not through DpiScale.
            grid.ColumnHeadersHeight = 42;
            grid.RowTemplate.Height = 38;
            // Header colours come from UiTheme. The header font is set after it, and
            // EnableHeadersVisualStyles is already false, so the custom header style is actually
            // drawn.
            UiTheme.ApplyGridHeaderColors(grid);
            grid.ColumnHeadersDefaultCellStyle.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Alignment = leftToRight
                ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            grid.DefaultCellStyle.BackColor = Surface;
            grid.DefaultCellStyle.ForeColor = Ink;
            grid.DefaultCellStyle.SelectionBackColor = UiTheme.Selection;
            grid.DefaultCellStyle.SelectionForeColor = Ink;
            grid.DefaultCellStyle.Font = AppFonts.Create(9.75f);
            // Data cells mirror their headers.
            grid.DefaultCellStyle.Alignment = leftToRight
                ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            grid.AlternatingRowsDefaultCellStyle.BackColor = UiTheme.AlternateRow;
            AppFonts.ApplyToGrid(grid);
            // Header texts come from the English catalogue when it is active, otherwise from the
            // Arabic grid helper.
            if (UiLanguageCatalog.IsEnglishActive) UiLanguageCatalog.Apply(grid);
            else ArabicUi.ApplyGrid(grid);
            // Direction is applied last, so it acts on the already localised grid.
            UiDirection.Apply(grid, leftToRight);
        }

        /// <summary>
        /// Classifies every button under the form by name. Example: "btnPreviewPrint" is primary by
        /// exact match. A name containing "btnRemove" or "btnDelete" is destructive and one
        /// containing "btnClear" is reset, both matched case-insensitively. Every other button is
        /// outlined.
        /// </summary>
        private static void StyleButtons(Form form)
        {
            foreach (AntdUI.Button button in AllControls<AntdUI.Button>(form))
            {
                bool primary = string.Equals(button.Name, "btnPreviewPrint", StringComparison.OrdinalIgnoreCase);
                bool destructive = NameContains(button, "btnDelete", "btnRemove");
                bool reset = NameContains(button, "btnClear");
                bool outlined = !primary && !destructive && !reset;
                // If a name matched both destructive and reset, the destructive fill wins in
                // ApplyWorkspaceButton because it is tested first, while the reset flag still
                // gives the border.
                ApplyWorkspaceButton(button, primary, destructive, reset, outlined);
            }

            // Standard WinForms buttons get the same classification through their own overload.
            foreach (Button button in AllControls<Button>(form))
            {
                bool primary = string.Equals(button.Name, "btnPreviewPrint", StringComparison.OrdinalIgnoreCase);
                bool destructive = NameContains(button, "btnDelete", "btnRemove");
                bool reset = NameContains(button, "btnClear");
                bool outlined = !primary && !destructive && !reset;
                ApplyWorkspaceButton(button, primary, destructive, reset, outlined);
            }
        }

        /// <summary>
        /// Styles an AntdUI button. Height only ever grows to the action height, so a button that
        /// is already taller keeps its size. The radius is then taken from that final height.
        /// </summary>
        private static void ApplyWorkspaceButton(AntdUI.Button button, bool primary, bool destructive, bool reset, bool outlined)
        {
            if (button == null) return;
            button.Cursor = Cursors.Hand;
            button.Font = AppFonts.Create(9.75f, FontStyle.Bold);
            button.Height = Math.Max(button.Height, GetActionHeight(button));
            button.Padding = new Padding(DpiScale(button, 10), 0, DpiScale(button, 10), 0);
            button.Type = AntdUI.TTypeMini.Default;
            button.Radius = DesktopDesignTokens.ActionRadius(
                (int)Math.Round(button.Height * 96.0 / Math.Max(96, ControlDpi.Of(button))));
            // A border is shown for outlined and reset buttons only. Primary and destructive
            // buttons have zero border width.
            bool showBorder = outlined || reset;
            button.BorderWidth = showBorder ? 1F : 0F;
            // This setter can throw NotSupportedException; when it does, the border is dropped
            // entirely rather than drawn in the default colour.
            try { button.DefaultBorderColor = reset ? Warning : outlined ? Primary : Color.Transparent; }
            catch (NotSupportedException) { button.BorderWidth = 0F; }
            // The fill is chosen in order: destructive, then reset, then primary or plain surface.
            if (destructive)
            {
                button.BackColor = Danger;
                button.ForeColor = Color.White;
            }
            else if (reset)
            {
                button.BackColor = WarningSurface;
                button.ForeColor = Warning;
            }
            else
            {
                button.BackColor = primary ? Primary : Surface;
                button.ForeColor = primary ? Color.White : Ink;
            }
            // The current back colour is captured as the resting colour so hover can return to it.
            button.DefaultBack = button.BackColor;
            // Hover colours: primary darkens to PrimaryDark, destructive and reset keep their own
            // fill, and every other button uses the selection colour.
            button.BackHover = primary ? PrimaryDark : destructive ? Danger : reset ? WarningSurface : UiTheme.Selection;
            // Primary and destructive keep white text on hover. All others keep whatever text
            // colour was just set.
            button.ForeHover = primary || destructive ? Color.White : button.ForeColor;
        }

        /// <summary>
        /// Standard WinForms counterpart. Flat style and UseVisualStyleBackColor false are set
        /// first so BackColor and the FlatAppearance border actually show.
        /// </summary>
        private static void ApplyWorkspaceButton(Button button, bool primary, bool destructive, bool reset, bool outlined)
        {
            if (button == null) return;
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.Cursor = Cursors.Hand;
            button.Font = AppFonts.Create(9.75f, FontStyle.Bold);
            button.Height = Math.Max(button.Height, GetActionHeight(button));
            button.Padding = new Padding(DpiScale(button, 10), 0, DpiScale(button, 10), 0);
            bool showBorder = outlined || reset;
            // The border colour is Warning for reset, Primary for outlined, and transparent
            // otherwise, matching the AntdUI overload.
            button.FlatAppearance.BorderSize = showBorder ? 1 : 0;
            button.FlatAppearance.BorderColor = reset ? Warning : outlined ? Primary : Color.Transparent;
            if (destructive)
            {
                button.BackColor = Danger;
                button.ForeColor = Color.White;
            }
            else if (reset)
            {
                button.BackColor = WarningSurface;
                button.ForeColor = Warning;
            }
            else
            {
                button.BackColor = primary ? Primary : Surface;
                button.ForeColor = primary ? Color.White : Ink;
            }
            // WinFormsShapeAdapter.ApplyAction runs after all colours and sizes are set.
            WinFormsShapeAdapter.ApplyAction(button);
        }

        /// <summary>
        /// Sets the Billing captions, then the sidebar, then builds the express counter layout and
        /// runs its three layouts. Captions go through SetText, which translates them for Billing.
        /// </summary>
        private static void StyleBillingScreen(Form form)
        {
            // Later, ApplyCommerceShortcutHints rewrites the barcode, product section and quantity
            // labels and the preview button text with the current shortcut keys, replacing what is
            // set here.
            SetText(Find<Label>(form, "lblBillingTitle"), "نقطة البيع");
            SetText(Find<Label>(form, "lblBillingSubtitle"), "مسح سريع للباركود، فاتورة واضحة، واعتماد آمن للطباعة");
            SetText(Find<Label>(form, "lblTabCart"), "الفاتورة الحالية");
            SetText(Find<Label>(form, "lblTabHistory"), "سجل الفواتير");
            SetText(Find<Label>(form, "lblCartTitle"), "بنود الفاتورة");
            SetText(Find<Label>(form, "lblHistoryTitle"), "سجل فواتير البيع");
            SetText(Find<Label>(form, "lblHistorySubtitle"), "انقر مرتين على أي فاتورة لعرض تفاصيلها");
            SetText(Find<Label>(form, "lblBarcode"), "امسح الباركود أو ابحث عن صنف (F2)");
            SetText(Find<Label>(form, "lblProductSection"), "اختيار الصنف");
            SetText(Find<Label>(form, "lblQuantity"), "الكمية");
            SetText(Find<Label>(form, "lblDiscountPercent"), "نسبة الخصم %");
            SetText(Find<Label>(form, "lblCashier"), "الكاشير");
            SetText(Find<Label>(form, "lblCustomerName"), "اسم العميل");
            SetText(Find<Label>(form, "lblCustomerPhone"), "هاتف العميل");
            SetText(Find<Label>(form, "lblCustomerAddress"), "عنوان العميل");
            SetText(Find<AntdUI.Button>(form, "btnAddToCart"), "إضافة للسلة");
            SetText(Find<AntdUI.Button>(form, "btnApplyDiscount"), "تطبيق");
            SetText(Find<AntdUI.Button>(form, "btnConfirmCustomer"), "اعتماد بيانات العميل");
            SetText(Find<AntdUI.Button>(form, "btnSaveOnly"), "حفظ بدون طباعة");
            SetText(Find<AntdUI.Button>(form, "btnPreviewPrint"), "إتمام البيع وطباعة  F9");
            SetText(Find<AntdUI.Button>(form, "btnPrintA4"), "طباعة A4");
            SetText(Find<AntdUI.Button>(form, "btnSavePdf"), "حفظ PDF");
            SetText(Find<AntdUI.Button>(form, "btnClearInvoice"), "مسح الفاتورة");
            SetText(Find<AntdUI.Button>(form, "btnBack"), "رجوع");
            SetText(Find<AntdUI.Button>(form, "btnBackToCart"), "العودة");
            // The sidebar padding here is unscaled. The responsive pass later replaces it with
            // DPI-scaled values.
            Panel sidebar = Find<Panel>(form, "pnlBillingSidebar");
            if (sidebar != null)
            {
                // The side pane scrolls as a unit rather than per particular panel.
                sidebar.AutoScroll = true;
                sidebar.Width = CalculateSidebarWidth(form);
                sidebar.Padding = new Padding(22, 18, 22, 18);
                sidebar.Dock = IsLeftToRight(form) ? DockStyle.Left : DockStyle.Right;
            }
            // The build must come before the layouts below, because IsBillingExpressLayout detects
            // the express mode from the scan strip this call creates.
            BuildBillingExpressCounterLayout(form);
            LayoutBillingSidebar(form);
            LayoutBillingTotals(form);
            LayoutBillingHistory(form);
        }

        /// <summary>
        /// Rebuilds the Billing cart into a quick-add scan strip above a grid host, moves the
        /// totals labels and the preview button, and docks the sidebar right. Nothing changes
        /// unless main, cart, totals and sidebar all exist; without the strip, the plain layout
        /// path is used.
        /// </summary>
        private static void BuildBillingExpressCounterLayout(Form form)
        {
            Panel main = Find<Panel>(form, "pnlBillingMain");
            Panel cart = Find<Panel>(form, "pnlCartHost");
            Panel totals = Find<Panel>(form, "pnlTotals");
            Panel sidebar = Find<Panel>(form, "pnlBillingSidebar");
            if (main == null || cart == null || totals == null || sidebar == null) return;

            Panel scanStrip = Find<Panel>(form, "pnlBillingScanStrip");
            // Both new panels are created with names, so the Find calls at the start of this
            // method locate them on any later call.
            if (scanStrip == null)
            {
                // The strip is created only once, and the name lookup makes later calls reuse it.
                // The Tag holds the corner radius that Card_Paint reads.
                scanStrip = new Panel { Name = "pnlBillingScanStrip", Dock = DockStyle.Top, Height = 154, BackColor = Surface, Padding = new Padding(18, 14, 18, 12), RightToLeft = RightToLeft.Yes };
                // The Paint handler is attached only when the strip is created, so repeated builds
                // do not add it twice.
                scanStrip.Paint += Card_Paint;
                scanStrip.Tag = 12;
                // The strip is added to the cart here. EnsureBillingExpressCartHostLayout later
                // sets its exact bounds and z-order.
                cart.Controls.Add(scanStrip);
            }
            // The grid host follows the same create-once rule, and is filled with the grid just
            // below.
            Panel gridHost = Find<Panel>(form, "pnlBillingGridHost");
            if (gridHost == null)
            {
                gridHost = new Panel { Name = "pnlBillingGridHost", Dock = DockStyle.Fill, BackColor = Surface, RightToLeft = RightToLeft.Yes };
                cart.Controls.Add(gridHost);
            }

            DataGridView grid = Find<DataGridView>(form, "BillingGV");
            // Reparenting by Controls.Add removes the control from its old parent; MoveTo skips
            // controls that are already in place.
            MoveTo(gridHost, grid);
            // The grid fills its host, so it tracks the host's bounds set by
            // EnsureBillingExpressCartHostLayout.
            if (grid != null) grid.Dock = DockStyle.Fill;
            // The quick-add controls move into the strip in this order.
            // LayoutBillingExpressScanStrip later positions them, and hides the barcode label and
            // input.
            MoveTo(scanStrip, Find<Label>(form, "lblBarcode"));
            MoveTo(scanStrip, Find<AntdUI.Input>(form, "txtBarcode"));
            MoveTo(scanStrip, Find<Label>(form, "lblProductSection"));
            MoveTo(scanStrip, Find<Control>(form, "MediComboCb"));
            MoveTo(scanStrip, Find<Label>(form, "lblStockStatus"));
            MoveTo(scanStrip, Find<Label>(form, "lblQuantity"));
            MoveTo(scanStrip, Find<AntdUI.Input>(form, "txtQuantity"));
            MoveTo(scanStrip, Find<AntdUI.Button>(form, "btnAddToCart"));
            // The tab order starts at the scan strip and its barcode box, then moves to the grid,
            // then to the sidebar.
            cart.TabIndex = 0;
            // The cart comes before the sidebar in tab order.
            sidebar.TabIndex = 1;
            scanStrip.TabIndex = 0;
            gridHost.TabIndex = 1;
            AntdUI.Input barcode = Find<AntdUI.Input>(form, "txtBarcode");
            if (barcode != null) barcode.TabIndex = 0;

            // The old cart title is hidden.
            Label oldCartTitle = Find<Label>(form, "lblCartTitle");
            if (oldCartTitle != null) oldCartTitle.Visible = false;
            // The notes caption is created in the sidebar. LayoutBillingExpressSidebar positions
            // it above the notes frame.
            EnsureLabel(sidebar, "lblInvoiceNotes", "ملاحظة داخلية", 9.5f, FontStyle.Bold, Ink);

            // Left sales counter: totals, checkout actions, and the print preview target.
            if (totals.Parent != main)
            {
                // Totals was found under the form, so it has a parent here. It is moved into main
                // when it sits anywhere else.
                totals.Parent.Controls.Remove(totals);
                main.Controls.Add(totals);
            }
            totals.Dock = DockStyle.Left;
            // Width is a quarter of the client width, clamped to 278–320. A 1000-wide client gives
            // 250, which is raised to 278.
            totals.Width = Math.Max(278, Math.Min(320, form.ClientSize.Width / 4));
            totals.Margin = new Padding(0, 0, 14, 0);
            totals.BringToFront();
            // The checkout title and payment caption are created right-aligned in the sidebar.
            // LayoutBillingExpressSummary stacks them with the price labels.
            EnsureLabel(sidebar, "lblCheckoutTitle", "\u0645\u0644\u062e\u0635 \u0627\u0644\u0641\u0627\u062a\u0648\u0631\u0629", 11.5f, FontStyle.Bold, Ink).TextAlign = ContentAlignment.MiddleRight;
            EnsureLabel(sidebar, "lblCheckoutPayment", "الدفع عند اعتماد الفاتورة", 9f, FontStyle.Regular, Muted).TextAlign = ContentAlignment.MiddleRight;
            // Price and timing labels leave the totals panel for the sidebar, where the express
            // summary places them.
            MoveTo(sidebar, Find<Label>(form, "PriceBDLabel"));
            MoveTo(sidebar, Find<Label>(form, "PriceADLabel"));
            MoveTo(sidebar, Find<Label>(form, "TimingLabel"));
            // Totals are moved into the sidebar as labels and the old panel is collapsed. A zero
            // size and no dock keep it from taking space in main.
            totals.Visible = false;
            // The panel is collapsed after its labels have moved out of it.
            totals.Dock = DockStyle.None;
            totals.Size = Size.Empty;
            totals.Margin = Padding.Empty;

            // The preview button joins the footer flow, so LayoutActionButtons sizes it with the
            // other actions. It is then forced to a primary fill with no border.
            AntdUI.Button preview = Find<AntdUI.Button>(form, "btnPreviewPrint");
            MoveTo(Find<FlowLayoutPanel>(form, "flowFooterButtons"), preview);
            if (preview != null)
            {
                preview.BackColor = Primary;
                preview.ForeColor = Color.White;
                preview.BorderWidth = 0F;
            }

            // The cart keeps an inset around the scan strip and the grid.
            cart.Padding = new Padding(16, 14, 16, 14);
            // The strip and grid host are placed explicitly inside the cart's padded area.
            EnsureBillingExpressCartHostLayout(cart, gridHost, scanStrip);
            // The express layout always docks the sidebar on the right, whatever the language
            // direction. Later responsive passes re-dock it by direction.
            sidebar.Dock = DockStyle.Right;
            sidebar.BringToFront();
        }

        /// <summary>
        /// Pins the quick-add strip above the grid host without overlap and
        /// keeps the grid filling the remaining cart area.
        /// </summary>
        private static void EnsureBillingExpressCartHostLayout(Control cart, Panel gridHost, Panel scanStrip)
        {
            // Nothing happens unless cart, grid host and strip are all present.
            if (cart == null || gridHost == null || scanStrip == null) return;
            cart.SuspendLayout();
            try
            {
                // DisplayRectangle excludes the cart's padding. Example: a 600x500 cart with
                // padding 16,14 gives content at (16,14), 568x472. A 154-high strip then puts the
                // grid host at y 168 with height 318.
                Rectangle content = cart.DisplayRectangle;
                // A negative strip height is treated as 0, so the grid host never starts above the
                // content area.
                int stripHeight = Math.Max(0, scanStrip.Height);
                // Either panel is re-added if it was moved out of the cart.
                if (!cart.Controls.Contains(scanStrip)) cart.Controls.Add(scanStrip);
                if (!cart.Controls.Contains(gridHost)) cart.Controls.Add(gridHost);
                // Child index 0 is the front. The strip is kept in front and the grid host at the
                // back so that the strip is never covered.
                cart.Controls.SetChildIndex(scanStrip, 0);
                // The grid host goes to the last index, the back of the z-order, after the strip
                // has taken index 0.
                cart.Controls.SetChildIndex(gridHost, Math.Max(0, cart.Controls.Count - 1));
                // Docking is switched off in favour of explicit bounds and anchors, so the strip
                // height measured by LayoutBillingExpressScanStrip is kept exactly.
                scanStrip.Dock = DockStyle.None;
                gridHost.Dock = DockStyle.None;
                // The strip spans the full content width at the top. Its anchors keep the width in
                // step when the cart resizes between layout passes.
                scanStrip.Location = new Point(content.Left, content.Top);
                scanStrip.Size = new Size(content.Width, stripHeight);
                scanStrip.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                // The grid host starts directly under the strip and is anchored on all sides, so
                // it stretches with the cart.
                gridHost.Location = new Point(content.Left, content.Top + stripHeight);
                // The grid host gets whatever height the strip leaves, and is clamped at zero when
                // the strip is taller than the cart.
                gridHost.Size = new Size(content.Width, Math.Max(0, content.Height - stripHeight));
                gridHost.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                // The strip is brought to the front and the grid host sent to the back once more
                // after the bounds change.
                scanStrip.BringToFront();
                gridHost.SendToBack();
            }
            finally { cart.ResumeLayout(true); }
        }

        /// <summary>
        /// True once the express layout has been built for the form.
        /// </summary>
        private static bool IsBillingExpressLayout(Form form)
        {
            // The existence of the scan strip is the marker that BuildBillingExpressCounterLayout
            // has run.
            return Find<Panel>(form, "pnlBillingScanStrip") != null;
        }

        /// <summary>Keeps the Billing totals column width proportional to the form.</summary>
        private static void LayoutBillingExpressColumns(Form form)
        {
            // Does nothing outside the express layout. In that layout the totals panel stays
            // collapsed, so only this width is kept in step.
            if (!IsBillingExpressLayout(form)) return;
            Panel totals = Find<Panel>(form, "pnlTotals");
            if (totals == null) return;
            // Totals take a quarter of the form width, clamped to 278–320. A 1400-wide form gives
            // 350, which is capped at 320.
            totals.Width = Math.Max(278, Math.Min(320, form.ClientSize.Width / 4));
        }

        /// <summary>
        /// Returns without change when either side is null or the child is already in place.
        /// Otherwise Controls.Add reparents the child and appends it to the end of the parent's
        /// collection, the back of the z-order.
        /// </summary>
        private static void MoveTo(Control parent, Control child)
        {
            if (parent == null || child == null || child.Parent == parent) return;
            parent.Controls.Add(child);
        }

        /// <summary>
        /// Finds a label by name anywhere under the parent, or creates an unsized, non-autosizing
        /// label as a direct child. Text, font, colour and transparent back colour are reset on
        /// every call, so repeated calls keep them current.
        /// </summary>
        private static Label EnsureLabel(Control parent, string name, string text, float size, FontStyle style, Color color)
        {
            // The search also covers nested children, so a label already moved deeper under the
            // parent is reused rather than duplicated.
            Label label = Find<Label>(parent, name);
            if (label == null)
            {
                label = new Label { Name = name, AutoSize = false };
                parent.Controls.Add(label);
            }
            label.Text = text;
            label.Font = AppFonts.Create(size, style);
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            return label;
        }

        /// <summary>
        /// Chooses the express or plain sidebar layout. The plain path stacks every field from the
        /// top at x with a running y, and each Set helper returns the height it used.
        /// </summary>
        private static void LayoutBillingSidebar(Form form)
        {
            if (IsBillingExpressLayout(form))
            {
                LayoutBillingExpressSidebar(form);
                LayoutBillingExpressScanStrip(form);
                return;
            }
            int x;
            int width = GetSidebarFieldWidth(form, "pnlBillingSidebar", out x);
            Panel sidebar = Find<Panel>(form, "pnlBillingSidebar");
            // Field stacking starts 24 logical pixels below the sidebar's top. Gaps are 12 between
            // fields and 4 between a label and its input.
            int y = DpiScale(LayoutReference(sidebar, form), 24);
            int gap = DpiScale(LayoutReference(sidebar, form), 12);
            int labelGap = DpiScale(LayoutReference(sidebar, form), 4);
            // Button width is a third of the field width, clamped to 104–116 logical. The input
            // takes the rest minus a 12 gap, at least 120. Example at 96 DPI with width 312:
            // button 104 and input 196.
            int buttonWidth = Math.Min(DpiScale(LayoutReference(sidebar, form), 116), Math.Max(DpiScale(LayoutReference(sidebar, form), 104), width / 3));
            int inputWidth = Math.Max(DpiScale(LayoutReference(sidebar, form), 120), width - buttonWidth - DpiScale(LayoutReference(sidebar, form), 12));

            int labelHeight = SetLabel(Find<Label>(form, "lblBarcode"), x, y, false, width);
            y += labelHeight + labelGap;
            int inputHeight = SetInput(Find<AntdUI.Input>(form, "txtBarcode"), x, y, width);
            y += inputHeight + gap;

            labelHeight = SetLabel(Find<Label>(form, "lblProductSection"), x, y, true, width);
            y += labelHeight + labelGap;
            inputHeight = SetInput(Find<Control>(form, "MediComboCb"), x, y, width);
            y += inputHeight + DpiScale(LayoutReference(sidebar, form), 6);
            // The stock status reserves at least 32 logical pixels or two text lines.
            int statusHeight = SetStatus(Find<Label>(form, "lblStockStatus"), x, y, width, 32);
            y += statusHeight + gap;

            Control medicineUnit = Find<Control>(form, "billingMedicineUnit");
            // The package-unit picker takes a row only while it is visible. Otherwise the quantity
            // row moves up.
            if (medicineUnit != null && medicineUnit.Visible)
            {
                int pickerHeight = SetInput(medicineUnit, x, y, width, 30);
                y += pickerHeight + gap;
            }

            labelHeight = SetLabel(Find<Label>(form, "lblQuantity"), x, y, false, width);
            y += labelHeight + labelGap;
            AntdUI.Input quantity = Find<AntdUI.Input>(form, "txtQuantity");
            AntdUI.Button addButton = Find<AntdUI.Button>(form, "btnAddToCart");
            int desiredQuantityHeight = SetInput(quantity, x, y, inputWidth);
            int desiredAddHeight = SetButton(addButton, x + inputWidth + DpiScale(LayoutReference(sidebar, form), 12), y, buttonWidth);
            // Input and button are set to the taller of their two heights so the row lines up. The
            // button radius is recomputed for that new height.
            int actionRowHeight = Math.Max(desiredQuantityHeight, desiredAddHeight);
            if (quantity != null) quantity.Height = actionRowHeight;
            if (addButton != null)
            {
                addButton.Height = actionRowHeight;
                addButton.Radius = DesktopDesignTokens.ActionRadius(
                    (int)Math.Round(addButton.Height * 96.0 / Math.Max(96, ControlDpi.Of(addButton))));
            }
            y += actionRowHeight + gap;

            labelHeight = SetLabel(Find<Label>(form, "lblDiscountPercent"), x, y, false, width);
            y += labelHeight + labelGap;
            AntdUI.Input discount = Find<AntdUI.Input>(form, "txtDiscountPercent");
            AntdUI.Button discountButton = Find<AntdUI.Button>(form, "btnApplyDiscount");
            int desiredDiscountHeight = SetInput(discount, x, y, inputWidth);
            int desiredDiscountButtonHeight = SetButton(discountButton, x + inputWidth + DpiScale(LayoutReference(sidebar, form), 12), y, buttonWidth);
            int discountRowHeight = Math.Max(desiredDiscountHeight, desiredDiscountButtonHeight);
            if (discount != null) discount.Height = discountRowHeight;
            if (discountButton != null)
            {
                discountButton.Height = discountRowHeight;
                discountButton.Radius = DesktopDesignTokens.ActionRadius(
                    (int)Math.Round(discountButton.Height * 96.0 / Math.Max(96, ControlDpi.Of(discountButton))));
            }
            y += discountRowHeight + gap;

            labelHeight = SetLabel(Find<Label>(form, "lblCashier"), x, y, false, width);
            y += labelHeight + labelGap;
            inputHeight = SetInput(Find<AntdUI.Select>(form, "SelectEmployee"), x, y, width);
            y += inputHeight + gap;

            labelHeight = SetLabel(Find<Label>(form, "lblCustomerName"), x, y, true, width);
            y += labelHeight + labelGap;
            inputHeight = SetInput(Find<ComboBox>(form, "cmbCustomerName"), x, y, width);
            y += inputHeight + gap;

            labelHeight = SetLabel(Find<Label>(form, "lblCustomerPhone"), x, y, false, width);
            y += labelHeight + labelGap;
            inputHeight = SetInput(Find<ComboBox>(form, "cmbCustomerPhone"), x, y, width);
            y += inputHeight + gap;

            labelHeight = SetLabel(Find<Label>(form, "lblCustomerAddress"), x, y, false, width);
            y += labelHeight + labelGap;
            inputHeight = SetInput(Find<TextBox>(form, "txtCustomerAddress"), x, y, width);
            y += inputHeight + gap;

            // The confirm and customer-type buttons span the full field width and are at least 38
            // logical pixels tall.
            int confirmHeight = SetButton(Find<AntdUI.Button>(form, "btnConfirmCustomer"), x, y, width, 38);
            y += confirmHeight + gap;
            SetButton(Find<AntdUI.Button>(form, "btnBillingCustomerType"), x, y, width, 38);
        }

        /// <summary>Places the quick-add controls in the border-bound product strip.</summary>
        private static void LayoutBillingExpressScanStrip(Form form)
        {
            Panel strip = Find<Panel>(form, "pnlBillingScanStrip");
            if (strip == null) return;
            // Shortcut hints are applied before any label is measured, so measured heights include
            // the key text.
            ApplyCommerceShortcutHints(form);
            int inset = DpiScale(strip, 18);
            int verticalGap = DpiScale(strip, 6);
            // The usable width is the strip's client width minus 18 logical pixels on each side,
            // with a floor of 1.
            int width = Math.Max(1, strip.ClientSize.Width - inset - DpiScale(strip, 18));
            int gap = DpiScale(strip, 10);
            // In the express layout the barcode label and input are hidden, and the input is
            // removed from tab order.
            Control hiddenInput = Find<Control>(form, "txtBarcode");
            Label hiddenLabel = Find<Label>(form, "lblBarcode");
            if (hiddenInput != null)
            {
                hiddenInput.Visible = false;
                hiddenInput.TabStop = false;
            }
            if (hiddenLabel != null) hiddenLabel.Visible = false;
            // Stacking starts one 10-pixel gap below the strip's top.
            int y = gap;
            int labelHeight = SetLabel(Find<Label>(form, "lblProductSection"), inset, y, true, width);
            y += labelHeight + verticalGap;
            // The product selector is requested at 36 logical pixels; SetInput's 44 floor still
            // applies.
            int inputHeight = SetInput(Find<Control>(form, "MediComboCb"), inset, y, width, 36);
            y += inputHeight + DpiScale(strip, 8);
            AntdUI.Input quantity = Find<AntdUI.Input>(form, "txtQuantity");
            AntdUI.Button add = Find<AntdUI.Button>(form, "btnAddToCart");
            // The package unit caption and picker are shown only while the picker is visible.
            Control unit = Find<Control>(form, "billingMedicineUnit");
            // The unit caption lives in the strip. Its text is then set by direction on every
            // pass.
            Label unitLabel = EnsureLabel(strip, "lblMedicineUnit",
                "\u0648\u062d\u062f\u0629 \u0627\u0644\u0639\u0628\u0648\u0629", 9.5f, FontStyle.Bold, Ink);
            unitLabel.Text = IsLeftToRight(form) ? "Package unit" : "وحدة العبوة";
            bool showUnit = unit != null && unit.Visible;
            unitLabel.Visible = showUnit;
            if (showUnit)
            {
                int unitLabelHeight = SetLabel(unitLabel, inset, y, false, width);
                y += unitLabelHeight + DpiScale(strip, 4);
                int unitInputHeight = SetInput(unit, inset, y, width, 30);
                y += unitInputHeight + DpiScale(strip, 8);
            }
            int quantityLabelHeight = SetLabel(Find<Label>(form, "lblQuantity"), inset, y, false, width);
            y += quantityLabelHeight + DpiScale(strip, 4);
            // Quantity width is a quarter of the row, clamped to 88–104 logical. The add button
            // takes the rest minus a 12 gap. Example at 96 DPI with width 400: quantity 100 and
            // add 288.
            int quantityWidth = Math.Min(DpiScale(strip, 104), Math.Max(DpiScale(strip, 88), width / 4));
            int addWidth = Math.Max(1, width - quantityWidth - DpiScale(strip, 12));
            int desiredQuantityHeight = SetInput(quantity, inset, y, quantityWidth, 34);
            int desiredAddHeight = SetButton(add, inset + quantityWidth + DpiScale(strip, 12), y, addWidth, 34);
            // Quantity input and add button are set to the taller of their two heights and aligned
            // in one row.
            int actionHeight = Math.Max(desiredQuantityHeight, desiredAddHeight);
            if (quantity != null) quantity.Height = actionHeight;
            if (add != null)
            {
                add.Height = actionHeight;
                add.Radius = DesktopDesignTokens.ActionRadius(
                    (int)Math.Round(add.Height * 96.0 / Math.Max(96, ControlDpi.Of(add))));
            }
            // The status label sits 6 logical below the action row and reserves at least 24
            // logical pixels.
            y += actionHeight + DpiScale(strip, 6);
            int statusHeight = SetStatus(Find<Label>(form, "lblStockStatus"), inset, y, width, 24);
            // The strip height is whatever its contents stacked to, plus a bottom inset. The cart
            // host layout is then redone so the grid starts below it.
            strip.Height = y + statusHeight + DpiScale(strip, 12);
            // Because the strip height just changed, the cart host layout is redone so the grid
            // starts right under the strip.
            Panel cart = Find<Panel>(form, "pnlCartHost");
            Panel gridHost = Find<Panel>(form, "pnlBillingGridHost");
            EnsureBillingExpressCartHostLayout(cart, gridHost, strip);
        }

        /// <summary>
        /// Lays out the express sidebar: the customer-type button at the top, the checkout summary,
        /// the customer credit checkbox with its availability caption, the cashier, the discount
        /// row and the notes frame.
        /// </summary>
        private static void LayoutBillingExpressSidebar(Form form)
        {
            int x;
            int width = GetSidebarFieldWidth(form, "pnlBillingSidebar", out x);
            Panel sidebar = Find<Panel>(form, "pnlBillingSidebar");
            // The sidebar scrolls as a whole when the stack is taller than the pane.
            if (sidebar != null) sidebar.AutoScroll = true;
            AntdUI.Button customerButton = Find<AntdUI.Button>(form, "btnBillingCustomerType");
            // The customer button sits 22 logical pixels from the top. The summary's start
            // position is derived from its Bottom.
            SetButton(customerButton, x, DpiScale(LayoutReference(sidebar, form), 22), width, 38);
            if (customerButton != null) customerButton.BringToFront();

            // The customer identity fields stay hidden in the express layout.
            HideSummary(Find<AntdUI.Button>(form, "btnConfirmCustomer"));
            foreach (string name in new[] { "lblCustomerName", "cmbCustomerName", "lblCustomerPhone", "cmbCustomerPhone", "lblCustomerAddress", "txtCustomerAddress" })
                HideSummary(Find<Control>(form, name));
            // The summary stacks below the customer button. This method returns where the summary
            // ends, and the credit controls follow after 18 more logical pixels.
            int y = LayoutBillingExpressSummary(form) + DpiScale(LayoutReference(sidebar, form), 18);
            // The credit balance label is hidden, and the availability caption under the checkbox
            // is shown instead.
            HideSummary(Find<Label>(form, "lblCustomerCreditBalance"));
            AntdUI.Checkbox customerCredit = Find<AntdUI.Checkbox>(form, "chkUseCustomerCredit");
            if (customerCredit != null)
            {
                customerCredit.AutoSize = false;
                // The checkbox is sized for two lines of its font plus 8, at least 42 logical
                // pixels, so a long caption can wrap.
                int textHeight = Math.Max(DpiScale(customerCredit, 42), customerCredit.Font.Height * 2 + DpiScale(customerCredit, 8));
                customerCredit.Bounds = new Rectangle(x, y, width, textHeight);
                Label available = Find<Label>(form, "lblCustomerCreditAvailability");
                if (available != null)
                {
                    available.Visible = true;
                    // The availability caption sits 2 logical pixels below the checkbox, and the
                    // next field follows 12 below that caption.
                    int top = customerCredit.Bottom + DpiScale(customerCredit, 2);
                    int captionHeight = SetSummary(available, x, top, width, 24);
                    y = top + captionHeight + DpiScale(customerCredit, 12);
                }
                else y = customerCredit.Bottom + DpiScale(customerCredit, 18);
            }
            else y += DpiScale(LayoutReference(sidebar, form), 22);

            // The cashier caption uses section styling here, unlike the plain sidebar layout.
            int labelHeight = SetLabel(Find<Label>(form, "lblCashier"), x, y, true, width);
            y += labelHeight + DpiScale(LayoutReference(sidebar, form), 4);
            int inputHeight = SetInput(Find<AntdUI.Select>(form, "SelectEmployee"), x, y, width);
            y += inputHeight + DpiScale(LayoutReference(sidebar, form), 12);

            // Same button and input split as the plain layout: a third of the width clamped to
            // 104–116, with the input taking the rest and at least 120.
            int buttonWidth = Math.Min(DpiScale(LayoutReference(sidebar, form), 116), Math.Max(DpiScale(LayoutReference(sidebar, form), 104), width / 3));
            int inputWidth = Math.Max(DpiScale(LayoutReference(sidebar, form), 120), width - buttonWidth - DpiScale(LayoutReference(sidebar, form), 12));
            labelHeight = SetLabel(Find<Label>(form, "lblDiscountPercent"), x, y, false, width);
            y += labelHeight + DpiScale(LayoutReference(sidebar, form), 4);
            AntdUI.Input discount = Find<AntdUI.Input>(form, "txtDiscountPercent");
            AntdUI.Button discountButton = Find<AntdUI.Button>(form, "btnApplyDiscount");
            int desiredDiscountHeight = SetInput(discount, x, y, inputWidth);
            int desiredDiscountButtonHeight = SetButton(discountButton, x + inputWidth + DpiScale(LayoutReference(sidebar, form), 12), y, buttonWidth, 32);
            int discountRowHeight = Math.Max(desiredDiscountHeight, desiredDiscountButtonHeight);
            if (discount != null) discount.Height = discountRowHeight;
            if (discountButton != null)
            {
                discountButton.Height = discountRowHeight;
                discountButton.Radius = DesktopDesignTokens.ActionRadius(
                    (int)Math.Round(discountButton.Height * 96.0 / Math.Max(96, ControlDpi.Of(discountButton))));
            }
            y += discountRowHeight + DpiScale(LayoutReference(sidebar, form), 12);

            labelHeight = SetLabel(Find<Label>(form, "lblInvoiceNotes"), x, y, false, width);
            y += labelHeight + DpiScale(LayoutReference(sidebar, form), 4);
            // The notes frame is looked up as an AntdUI panel. A frame of another type is skipped
            // by SetInput's null check.
            Control notesFrame = Find<AntdUI.Panel>(form, "billingNotesFrame");
            int notesHeight = SetInput(notesFrame, x, y, width, InvoiceNotesHeight);
            // The notes frame is at least two text lines tall, plus padding, in the editor's own
            // font.
            if (notesFrame != null) notesFrame.Height = Math.Max(notesHeight, GetNotesHeight(notesFrame));
        }

        /// <summary>
        /// Chooses the express or plain totals layout. The plain path stacks summary rows in one
        /// column, or in two columns when wide enough, and then fits the panel height.
        /// </summary>
        private static void LayoutBillingTotals(Form form)
        {
            Panel totals = Find<Panel>(form, "pnlTotals");
            if (IsBillingExpressLayout(form))
            {
                LayoutBillingExpressTotals(form, totals);
                return;
            }
            int padding = DpiScale(LayoutReference(totals, form), 20);
            int gap = DpiScale(LayoutReference(totals, form), 4);
            int y = DpiScale(LayoutReference(totals, form), 14);
            // Without a totals panel, an 860-logical width is assumed. At 96 DPI that already
            // passes the 760 two-column test.
            int width = totals == null ? DpiScale(form, 860) : Math.Max(DpiScale(totals, 280), totals.ClientSize.Width - padding * 2);
            // Two summary columns are used only when the content is at least 760 logical pixels
            // wide.
            bool twoColumnTotals = width * 96.0 / Math.Max(96, ControlDpi.Of(LayoutReference(totals, form))) >= 760;
            // Padding is set before Height is computed, so the Padding.Bottom used below is the
            // new scaled value.
            if (totals != null) totals.Padding = new Padding(padding, DpiScale(totals, 16), padding, DpiScale(totals, 14));
            if (!twoColumnTotals)
            {
                // PriceADLabel rows are at least 46 logical pixels, every other row 28.
                foreach (string name in new[] { "PriceBDLabel", "PriceADLabel", "TimingLabel", "CustomerNameLabel", "CustomerPhoneLabel", "CustomerAddressLabel", "EmployeeLabel", "EmployeeIdLabel", "CustomerIdLabel" })
                    y += SetSummary(Find<Label>(form, name), padding, y, width, name == "PriceADLabel" ? 46 : 28) + gap;
                // Removes the trailing gap after the last row, so the padding alone sets the
                // bottom spacing.
                y -= gap;
            }
            else
            {
                // Each column is half the width minus a 32 gutter, at least 280. Example at 96 DPI
                // with width 800: columns of 384, and the right column starts at 20 + 384 + 32 =
                // 436.
                int columnWidth = Math.Max(DpiScale(LayoutReference(totals, form), 280), (width - DpiScale(LayoutReference(totals, form), 32)) / 2);
                int rightColumnX = padding + columnWidth + DpiScale(LayoutReference(totals, form), 32);
                int rightColumnWidth = columnWidth;
                int leftY = y;
                int rightY = y;
                leftY += SetSummary(Find<Label>(form, "PriceBDLabel"), padding, leftY, columnWidth, 30) + gap;
                rightY += SetSummary(Find<Label>(form, "TimingLabel"), rightColumnX, rightY, rightColumnWidth, 28) + gap;
                leftY += SetSummary(Find<Label>(form, "PriceADLabel"), padding, leftY, columnWidth, 46) + gap;
                // The paired customer and employee rows start below the taller of the two price
                // columns.
                y = Math.Max(leftY, rightY);
                // Rows are paired by index, and each pair advances y by the taller of its two
                // labels.
                string[] leftNames = new[] { "CustomerNameLabel", "CustomerPhoneLabel", "CustomerAddressLabel" };
                string[] rightNames = new[] { "EmployeeLabel", "EmployeeIdLabel", "CustomerIdLabel" };
                for (int i = 0; i < leftNames.Length; i++)
                {
                    int leftHeight = SetSummary(Find<Label>(form, leftNames[i]), padding, y, columnWidth, 28);
                    int rightHeight = SetSummary(Find<Label>(form, rightNames[i]), rightColumnX, y, rightColumnWidth, 28);
                    y += Math.Max(leftHeight, rightHeight) + gap;
                }
                y -= gap;
            }
            // Panel height is the bottom of the content plus the bottom padding.
            if (totals != null) totals.Height = y + totals.Padding.Bottom;
            // The notes frame gets its two-line height and an 8-pixel top margin.
            Control notesFrame = Find<Control>(form, "billingNotesFrame");
            if (notesFrame != null)
            {
                notesFrame.Height = GetNotesHeight(notesFrame);
                notesFrame.Margin = new Padding(0, DpiScale(notesFrame, 8), 0, 0);
            }
        }

        /// <summary>
        /// In the express layout the summary lives in the sidebar, so the totals panel is collapsed
        /// again on every pass.
        /// </summary>
        private static void LayoutBillingExpressTotals(Form form, Panel totals)
        {
            LayoutBillingExpressSummary(form);
            if (totals != null) { totals.Visible = false; totals.Dock = DockStyle.None; totals.Size = Size.Empty; }
        }

        /// <summary>
        /// Stacks the checkout summary in the sidebar and returns the y just below the timing row,
        /// with no trailing gap. LayoutBillingExpressSidebar continues from there.
        /// </summary>
        private static int LayoutBillingExpressSummary(Form form)
        {
            Panel sidebar = Find<Panel>(form, "pnlBillingSidebar");
            if (sidebar == null) return 0;
            int x;
            int width = GetSidebarFieldWidth(form, "pnlBillingSidebar", out x);
            AntdUI.Button customerButton = Find<AntdUI.Button>(form, "btnBillingCustomerType");
            // Stacking starts 12 logical below the customer button, or at 60 + 12 logical when
            // there is no such button.
            int y = (customerButton == null ? DpiScale(sidebar, 60) : customerButton.Bottom) + DpiScale(sidebar, 12);
            int gap = DpiScale(sidebar, 6);

            int height = SetSummary(Find<Label>(form, "lblCheckoutTitle"), x, y, width, 30);
            y += height + gap;
            height = SetSummary(Find<Label>(form, "PriceBDLabel"), x, y, width, 28);
            y += height + gap;
            height = SetSummary(Find<Label>(form, "PriceADLabel"), x, y, width, 42);
            y += height + gap;
            height = SetSummary(Find<Label>(form, "lblCheckoutPayment"), x, y, width, 24);
            y += height + gap;
            height = SetSummary(Find<Label>(form, "TimingLabel"), x, y, width, 26);
            // No gap is added after the last row, so the caller chooses its own spacing.
            y += height;
            // Customer and employee detail rows, and any checkout customer title, are hidden in
            // this layout.
            foreach (string name in new[] { "CustomerNameLabel", "CustomerPhoneLabel", "CustomerAddressLabel", "CustomerIdLabel", "EmployeeLabel", "EmployeeIdLabel", "lblCheckoutCustomerTitle" })
                HideSummary(Find<Control>(form, name));
            return y;
        }

        /// <summary>
        /// Makes a control visible, doing nothing for null.
        /// </summary>
        private static void ShowSummary(Control control)
        {
            if (control != null) control.Visible = true;
        }

        /// <summary>
        /// Hides a control, doing nothing for null, so callers can pass lookups that may fail.
        /// </summary>
        private static void HideSummary(Control control)
        {
            if (control != null) control.Visible = false;
        }

        /// <summary>
        /// Places the title and subtitle labels full width from y downward and returns the y for
        /// the next block, 6 logical pixels below the last label.
        /// </summary>
        private static int LayoutHistoryLabels(Control history, string titleName, string subtitleName, int margin, int y, int width, bool leftToRight)
        {
            int gap = DpiScale(history, 4);
            foreach (string labelName in new[] { titleName, subtitleName })
            {
                Label label = Find<Label>(history, labelName);
                if (label == null) continue;
                label.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                label.AutoSize = false;
                label.AutoEllipsis = false;
                label.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                // A label is at least 28 logical pixels tall. Taller wrapped text grows it to the
                // measured height plus 4.
                int height = Math.Max(DpiScale(label, 28),
                    MeasureTextHeight(label, label.Text, width, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak) + DpiScale(label, 4));
                label.SetBounds(margin, y, width, height);
                y += height + gap;
            }
            return y + DpiScale(history, 6);
        }

        /// <summary>
        /// Places buttons in wrapping rows and returns the lowest bottom reached, or the starting y
        /// when nothing was placed. With includeHidden, invisible controls are placed too and take
        /// up row space.
        /// </summary>
        private static int LayoutHistoryActions(Control history, IEnumerable<string> names, int margin, int y, int width, bool leftToRight, bool includeHidden = false)
        {
            int gap = DpiScale(history, 10);
            int x = 0;
            int rowHeight = 0;
            int bottom = y;
            foreach (string name in names)
            {
                Control control = Find<Control>(history, name);
                // A missing control, or a hidden one when includeHidden is false, takes no space
                // at all.
                if (control == null || (!includeHidden && !control.Visible)) continue;
                control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                Size measured = TextRenderer.MeasureText(control.Text ?? string.Empty, control.Font, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // AntdUI buttons get 56 logical pixels around their text and other controls 32,
                // with a 104 minimum width.
                int horizontalChrome = DpiScale(control, control is AntdUI.Button ? 56 : 32);
                int buttonWidth = Math.Min(width, Math.Max(DpiScale(control, 104), measured.Width + horizontalChrome));
                // Wraps to a new row only after at least one button. A single button wider than
                // the row is clamped to the row width by the Math.Min above instead.
                if (x > 0 && x + buttonWidth > width)
                {
                    y += rowHeight + gap;
                    x = 0;
                    rowHeight = 0;
                }
                // In right-to-left order the row fills from the right edge inward, using the same
                // offsets as left-to-right.
                int left = leftToRight ? margin + x : margin + width - x - buttonWidth;
                // GetActionHeight applies its own 44 floor, so every control here is at least 44
                // logical pixels tall.
                int controlHeight = GetActionHeight(control, 38);
                control.SetBounds(left, y, buttonWidth, controlHeight);
                if (control is AntdUI.Button action) action.Radius = DesktopDesignTokens.ActionRadius(
                    (int)Math.Round(controlHeight * 96.0 / Math.Max(96, ControlDpi.Of(action))));
                // rowHeight tracks the tallest control in the current row, which sets the step to
                // the next row.
                rowHeight = Math.Max(rowHeight, controlHeight);
                bottom = Math.Max(bottom, control.Bottom);
                // Example with width 300, 120-wide buttons and a 10 gap: the first sits at x 0,
                // the second at x 130, and a third would end at 380, so it wraps.
                x += buttonWidth + gap;
            }
            return bottom;
        }

        /// <summary>
        /// Lays out the invoice history: the optional filter bar, the labels, the action buttons,
        /// and a grid filling the rest above the optional actions bar.
        /// </summary>
        private static void LayoutBillingHistory(Form form)
        {
            Panel history = Find<Panel>(form, "pnlInvoiceHistory");
            if (history == null) return;
            int outerPadding = DpiScale(history, 26);
            int gap = DpiScale(history, 10);
            int margin = outerPadding;
            int width = Math.Max(1, history.ClientSize.Width - outerPadding * 2);
            history.Padding = new Padding(outerPadding, DpiScale(history, 18), outerPadding, DpiScale(history, 18));
            int y = DpiScale(history, 18);
            // The filter bar is taken off docking and given explicit bounds only while it is
            // visible. Otherwise the labels start at the top inset.
            FlowLayoutPanel desktopTabBar = Find<FlowLayoutPanel>(history, "historyFilterBar");
            if (desktopTabBar != null && desktopTabBar.Visible)
            {
                desktopTabBar.Dock = DockStyle.None;
                desktopTabBar.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                Button advancedToggle = Find<Button>(desktopTabBar, "btnHistoryAdvanced");
                // The filter bar grows to 96 logical pixels while the advanced toggle's Tag is
                // true; otherwise it is 32.
                int desktopTabHeight = DpiScale(desktopTabBar, object.Equals(advancedToggle == null ? null : advancedToggle.Tag, true) ? 96 : 32);
                desktopTabBar.SetBounds(margin, y, width, desktopTabHeight);
                y = desktopTabBar.Bottom + gap;
            }
            // Title and subtitle align to the leading edge, and the action row fills from that
            // edge.
            bool leftToRight = IsLeftToRight(form);
            y = LayoutHistoryLabels(history, "lblHistoryTitle", "lblHistorySubtitle", margin, y, width, leftToRight);
            // Only visible history actions are placed, so hidden buttons leave no gap in the row.
            y = LayoutHistoryActions(history, new[] { "btnBackToCart", "btnPreviewInvoiceHistory", "btnToggleLegacyInvoiceHistory", "btnCancelHistoryInvoice", "btnCommercialReturn" }, margin, y, width, leftToRight);
            int gridTop = y + gap;
            FlowLayoutPanel actionsBar = Find<FlowLayoutPanel>(history, "historyActionsBar");
            // The grid stops above the optional actions bar and the outer padding.
            int bottomReserved = outerPadding + (actionsBar != null && actionsBar.Visible ? actionsBar.Height + gap : 0);
            DataGridView grid = Find<DataGridView>(history, "InvoiceHistoryGV");
            if (grid != null)
            {
                grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                // The grid's height is the remaining client height, at least 1. Its anchors let it
                // stretch until the next layout pass.
                grid.SetBounds(margin, gridTop, width, Math.Max(1, history.ClientSize.Height - gridTop - bottomReserved));
            }
        }

        /// <summary>
        /// Sets the purchase captions, then the sidebar, then runs the sidebar, totals and history
        /// layouts. SetText translates these only when Purchases presents left to right.
        /// </summary>
        private static void StylePurchasesScreen(Form form)
        {
            SetText(Find<Label>(form, "lblPurchasesTitle"), "المشتريات");
            SetText(Find<Label>(form, "lblPurchasesSubtitle"), "إضافة فواتير الموردين وتحديث المخزون");
            SetText(Find<Label>(form, "lblTabCart"), "الفاتورة الحالية");
            SetText(Find<Label>(form, "lblTabHistory"), "سجل فواتير المشتريات");
            SetText(Find<Label>(form, "lblHistoryTitle"), "سجل فواتير المشتريات");
            SetText(Find<Label>(form, "lblHistorySubtitle"), "انقر مرتين على أي فاتورة لعرض الأصناف والتواريخ");
            SetText(Find<AntdUI.Button>(form, "btnBackToPurchase"), "العودة");
            SetText(Find<AntdUI.Button>(form, "btnSavePdf"), "حفظ PDF");
            Panel sidebar = Find<Panel>(form, "pnlPurchasesSidebar");
            if (sidebar != null)
            {
                sidebar.AutoScroll = true;
                sidebar.Width = CalculateSidebarWidth(form);
                sidebar.Padding = new Padding(22, 18, 22, 18);
                // The sidebar is docked right here. The responsive pass later re-docks it by
                // direction.
                sidebar.Dock = DockStyle.Right;
            }
            LayoutPurchaseSidebar(form);
            LayoutPurchaseTotals(form);
            LayoutPurchaseHistory(form);
        }

        /// <summary>
        /// Lays out the purchase sidebar while keeping the user's scroll position. Forms that are
        /// not Purchases, and a missing sidebar, are ignored.
        /// </summary>
        internal static void LayoutPurchaseSidebar(Form form)
        {
            if (!(form is Purchases)) return;
            Panel sidebar = Find<Panel>(form, "pnlPurchasesSidebar");
            if (sidebar == null) return;

            // The offset is read before SuspendLayout and before any scroll reset, so it is the
            // position the user actually had.
            Point scrollPosition = sidebar.AutoScrollPosition;
            sidebar.SuspendLayout();
            try
            {
                // Scrolls to the top before placing fields, because child Locations are relative
                // to the scrolled view. Laying out while scrolled would shift every field by the
                // scroll offset.
                if (scrollPosition != Point.Empty) sidebar.AutoScrollPosition = Point.Empty;
                LayoutPurchaseSidebarFields(form, sidebar);
            }
            finally
            {
                sidebar.ResumeLayout(true);
                // Restored after ResumeLayout so the user's place in a long sidebar survives each
                // relayout.
                RestoreSidebarScroll(sidebar, scrollPosition);
            }
        }

        /// <summary>
        /// Restores a scroll offset read earlier from AutoScrollPosition. A null sidebar is only
        /// passed together with Point.Empty, and the first test rejects that before the sidebar is
        /// touched.
        /// </summary>
        private static void RestoreSidebarScroll(Panel sidebar, Point scrollPosition)
        {
            // AutoScrollPosition reads back as negative but must be assigned as positive. A saved
            // (0,-120) is restored by assigning (0,120).
            if (scrollPosition != Point.Empty
                && sidebar.AutoScrollPosition != scrollPosition)
            {
                // Setting the non-negative display rectangle is the WinForms way
                // of restoring a previously negative scroll coordinate.
                sidebar.AutoScrollPosition = new Point(-scrollPosition.X, -scrollPosition.Y);
            }
        }

        /// <summary>
        /// Stacks the purchase sidebar from the top: title, supplier, product search, stock info,
        /// optional package unit, the quantity and add row, batch dates, cashier, notes, and the
        /// confirm button. A running y advances by each returned height.
        /// </summary>
        private static void LayoutPurchaseSidebarFields(Form form, Panel sidebar)
        {
            int x;
            int width = GetSidebarFieldWidth(form, "pnlPurchasesSidebar", out x);
            // Stacking starts 18 logical pixels from the top, using the same 12 field gap and 4
            // label gap as Billing.
            int y = DpiScale(sidebar, 18);
            int gap = DpiScale(sidebar, 12);
            int labelGap = DpiScale(sidebar, 4);
            // Same split as Billing: the button takes a third of the width clamped to 104–116, and
            // the input takes the rest minus 12, at least 120.
            int buttonWidth = Math.Min(DpiScale(sidebar, 116), Math.Max(DpiScale(sidebar, 104), width / 3));
            int inputWidth = Math.Max(DpiScale(sidebar, 120), width - buttonWidth - DpiScale(sidebar, 12));

            int labelHeight = SetLabel(Find<Label>(form, "lblSidebarTitle"), x, y, true, width);
            y += labelHeight + gap;
            labelHeight = SetLabel(Find<Label>(form, "lblSupplier"), x, y, false, width);
            y += labelHeight + labelGap;
            int inputHeight = SetInput(Find<AntdUI.Select>(form, "cmbSupplier"), x, y, width);
            y += inputHeight + gap;

            // The barcode label and input are hidden here as well, and the input is taken out of
            // tab order.
            Control hiddenInput = Find<Control>(form, "txtBarcode");
            Label hiddenLabel = Find<Label>(form, "lblBarcode");
            if (hiddenInput != null)
            {
                hiddenInput.Visible = false;
                hiddenInput.TabStop = false;
            }
            if (hiddenLabel != null) hiddenLabel.Visible = false;
            // Hints are applied before the product section label is measured, so its height fits
            // the text with the keys in it.
            ApplyCommerceShortcutHints(form);

            labelHeight = SetLabel(Find<Label>(form, "lblProductSection"), x, y, true, width);
            y += labelHeight + labelGap;
            inputHeight = SetInput(Find<Control>(form, "MediComboCb"), x, y, width);
            y += inputHeight + DpiScale(sidebar, 6);
            int statusHeight = SetStatus(Find<Label>(form, "lblStockInfo"), x, y, width, 30);
            y += statusHeight + gap;

            // The unit caption is created in the sidebar. Its text is set by direction on every
            // pass.
            Control medicineUnit = Find<Control>(form, "purchaseMedicineUnit");
            Label medicineUnitLabel = EnsureLabel(sidebar, "lblPurchaseMedicineUnit",
                "وحدة العبوة", 9.5f, FontStyle.Bold, Ink);
            medicineUnitLabel.Text = IsLeftToRight(form) ? "Package unit" : "وحدة العبوة";
            // The caption and its space are only used while the package picker is visible.
            bool showMedicineUnit = medicineUnit != null && medicineUnit.Visible;
            medicineUnitLabel.Visible = showMedicineUnit;
            if (showMedicineUnit)
            {
                int medicineUnitLabelHeight = SetLabel(medicineUnitLabel, x, y, false, width);
                y += medicineUnitLabelHeight + labelGap;
                int medicineUnitHeight = SetInput(medicineUnit, x, y, width, 30);
                y += medicineUnitHeight + gap;
            }

            labelHeight = SetLabel(Find<Label>(form, "lblQuantity"), x, y, false, width);
            y += labelHeight + labelGap;
            AntdUI.Input quantity = Find<AntdUI.Input>(form, "txtQuantity");
            AntdUI.Button addButton = Find<AntdUI.Button>(form, "btnAddToPurchase");
            int desiredQuantityHeight = SetInput(quantity, x, y, inputWidth);
            int desiredAddHeight = SetButton(addButton, x + inputWidth + DpiScale(sidebar, 12), y, buttonWidth, 32);
            // Quantity input and add button share the taller of their two heights, and the button
            // radius follows that height.
            int actionRowHeight = Math.Max(desiredQuantityHeight, desiredAddHeight);
            if (quantity != null) quantity.Height = actionRowHeight;
            if (addButton != null)
            {
                addButton.Height = actionRowHeight;
                addButton.Radius = DesktopDesignTokens.ActionRadius(
                    (int)Math.Round(addButton.Height * 96.0 / Math.Max(96, ControlDpi.Of(addButton))));
            }
            y += actionRowHeight + gap;

            int fieldGap = DpiScale(sidebar, 12);
            // Below 360 logical pixels the production and expiry dates stack on top of each other;
            // otherwise they share a row in two halves.
            bool collapseBatchFields = width * 96.0 / Math.Max(96, ControlDpi.Of(sidebar)) < 360;
            // Example at 96 DPI: width 400 is not below 360, so the dates sit side by side, each
            // (400 - 12) / 2 = 194 wide. Width 312 stacks them at full width.
            int dateWidth = collapseBatchFields ? width : (width - fieldGap) / 2;
            int productionLabelHeight = SetLabel(Find<Label>(form, "lblProdDate"), x, y, false, dateWidth);
            int productionY = y + productionLabelHeight + labelGap;
            int productionInputHeight = SetInput(Find<AntdUI.DatePicker>(form, "dtpProdDate"), x, productionY, dateWidth);
            // This value is the bottom edge of the production date picker. It is used below to
            // place a stacked expiry row and to find the next row's top.
            int rowHeight = productionY + productionInputHeight;

            // When stacked, the expiry block shares x with production. Side by side, it starts one
            // date width plus the field gap to the right.
            int expiryX = collapseBatchFields ? x : x + dateWidth + fieldGap;
            // When stacked, expiry starts a gap below the production picker. Side by side, it
            // shares the production row's top.
            int expiryY = collapseBatchFields ? rowHeight + gap : y;
            int expiryLabelHeight = SetLabel(Find<Label>(form, "lblExpDate"), expiryX, expiryY, false, dateWidth);
            int expiryInputTop = expiryY + expiryLabelHeight + labelGap;
            int expiryInputHeight = SetInput(Find<AntdUI.DatePicker>(form, "dtpExpDate"), expiryX, expiryInputTop, dateWidth);
            // The next row starts below the lower of the two date pickers, which covers both the
            // stacked and side-by-side cases.
            y = Math.Max(rowHeight, expiryInputTop + expiryInputHeight) + gap;

            labelHeight = SetLabel(Find<Label>(form, "lblCashier"), x, y, false, width);
            y += labelHeight + labelGap;
            inputHeight = SetInput(Find<AntdUI.Select>(form, "SelectEmployee"), x, y, width);
            y += inputHeight + gap;

            labelHeight = SetLabel(Find<Label>(form, "lblNotes"), x, y, false, width);
            y += labelHeight + labelGap;
            Control notesFrame = Find<AntdUI.Panel>(form, "purchaseNotesFrame");
            // With a notes frame, the next row follows its final bottom edge. Without one, the
            // default notes height is still reserved, so the confirm button keeps its place.
            int notesHeight = SetInput(notesFrame, x, y, width, InvoiceNotesHeight);
            if (notesFrame != null)
            {
                notesFrame.Height = Math.Max(notesHeight, GetNotesHeight(notesFrame));
                y = notesFrame.Bottom + DpiScale(sidebar, 8);
            }
            else
            {
                y += DpiScale(sidebar, InvoiceNotesHeight) + DpiScale(sidebar, 8);
            }
            // The confirm button spans the full width and is at least 40 logical pixels tall;
            // GetActionHeight's 44 floor also applies.
            SetButton(Find<AntdUI.Button>(form, "btnConfirmPurchase"), x, y, width, 40);
        }

        /// <summary>
        /// Stacks the five purchase summary rows in one column and fits the panel height to them.
        /// Without a panel, a width of 430 logical pixels is assumed.
        /// </summary>
        private static void LayoutPurchaseTotals(Form form)
        {
            Panel totals = Find<Panel>(form, "pnlPurchaseTotals");
            int padding = DpiScale(LayoutReference(totals, form), 20);
            int width = totals == null ? DpiScale(form, 430) : Math.Max(1, totals.ClientSize.Width - padding * 2);
            int y = DpiScale(LayoutReference(totals, form), 14);
            int gap = DpiScale(LayoutReference(totals, form), 4);
            y += SetSummary(Find<Label>(form, "PriceBDLabel"), padding, y, width, 30) + gap;
            y += SetSummary(Find<Label>(form, "PriceADLabel"), padding, y, width, 46) + gap;
            y += SetSummary(Find<Label>(form, "lblPurchaseEmployee"), padding, y, width, 28) + gap;
            y += SetSummary(Find<Label>(form, "lblPurchaseSupplier"), padding, y, width, 28) + gap;
            // No gap is added after the last row, so the panel's bottom padding alone sets the
            // space below it.
            y += SetSummary(Find<Label>(form, "lblPurchaseTiming"), padding, y, width, 28);
            if (totals != null)
            {
                totals.Padding = new Padding(padding, DpiScale(totals, 16), padding, DpiScale(totals, 14));
                // Padding is assigned before Height is computed, so the new bottom padding is what
                // gets added.
                totals.Height = y + totals.Padding.Bottom;
            }
        }

        /// <summary>
        /// Lays out the purchase history: the labels, the three action buttons, and a grid filling
        /// the remaining height above a 16-logical bottom inset.
        /// </summary>
        private static void LayoutPurchaseHistory(Form form)
        {
            Panel history = Find<Panel>(form, "pnlPurchaseHistory");
            if (history == null) return;
            int padding = DpiScale(history, 20);
            int gap = DpiScale(history, 10);
            int margin = padding;
            // The content width is the client width minus the 20-logical padding on each side, at
            // least 1.
            int width = Math.Max(1, history.ClientSize.Width - padding * 2);
            history.Padding = new Padding(
                padding,
                DpiScale(history, 16),
                padding,
                DpiScale(history, 16));
            int y = DpiScale(history, 16);
            bool leftToRight = IsLeftToRight(form);

            y = LayoutHistoryLabels(history, "lblHistoryTitle", "lblHistorySubtitle", margin, y, width, leftToRight);
            // includeHidden is true here, so all three purchase history buttons take their row
            // space even while hidden.
            y = LayoutHistoryActions(history, new[] { "btnPreviewPurchaseHistory", "btnCancelPurchaseHistory", "btnBackToPurchase" }, margin, y, width, leftToRight, true);
            int gridY = y + gap;

            DataGridView grid = Find<DataGridView>(history, "PurchaseHistoryGV");
            if (grid != null)
            {
                grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                // The grid fills from just below the actions to 16 logical pixels above the
                // bottom, and is at least 1 pixel tall.
                grid.SetBounds(margin, gridY, width, Math.Max(1, history.ClientSize.Height - gridY - DpiScale(history, 16)));
            }
        }

        /// <summary>
        /// Keeps keyboard guidance tied to the actual scanner and quick-add keys in
        /// each terminal.
        /// </summary>
        internal static void ApplyCommerceShortcutHints(Form form)
        {
            // A null form is ignored.
            if (form == null) return;
            // A form implementing ICommerceShortcutHints supplies its own key profile. Any other
            // form uses the default profile.
            SalesShortcutProfile profile = form is ICommerceShortcutHints hintedForm
                ? hintedForm.ShortcutHints
                : SalesShortcutProfile.Defaults;
            bool leftToRight = IsLeftToRight(form);
            // Each key name comes from ToString on the profile entry, and is placed into the texts
            // below exactly as returned.
            string barcode = profile[SalesShortcutAction.Barcode].ToString();
            string quickSearch = profile[SalesShortcutAction.Search].ToString();
            string quantity = profile[SalesShortcutAction.Quantity].ToString();
            string previewKey = profile[SalesShortcutAction.Preview].ToString();

            Label barcodeLabel = Find<Label>(form, "lblBarcode");
            // Each label text is rebuilt from scratch, English in left-to-right order and Arabic
            // otherwise, so earlier hints never accumulate.
            if (barcodeLabel != null) barcodeLabel.Text = leftToRight ? "Scan a barcode or search for an item (" + barcode + ")" : "امسح الباركود أو ابحث عن صنف (" + barcode + ")";
            Label productLabel = Find<Label>(form, "lblProductSection");
            if (productLabel != null) productLabel.Text = leftToRight ? "Item name or barcode (" + barcode + ") · quick search (" + quickSearch + ")" : "اسم الصنف أو الباركود (" + barcode + ") · بحث سريع (" + quickSearch + ")";
            Label quantityLabel = Find<Label>(form, "lblQuantity");
            if (quantityLabel != null) quantityLabel.Text = leftToRight ? "Quantity (" + quantity + ")" : "الكمية (" + quantity + ")";
            AntdUI.Button saveAndPrint = Find<AntdUI.Button>(form, "btnPreviewPrint");
            // The button keeps its current text, and only its trailing key hint is replaced.
            if (saveAndPrint != null) saveAndPrint.Text = WithShortcutKey(saveAndPrint.Text, previewKey);
        }

        /// <summary>
        /// Replaces any trailing key hint with the given key. Example: "Save (F9)" becomes "Save"
        /// and then "Save (F10)" for key F10. Null text becomes just " (F10)".
        /// </summary>
        private static string WithShortcutKey(string text, string key)
        {
            // Trailing whitespace is trimmed first, so the end-anchored pattern also sees a hint
            // followed by spaces.
            string normalized = (text ?? string.Empty).TrimEnd();
            // Strips any trailing old hint such as "(F9)" or "F9" before appending the current
            // key, so repeated calls do not pile up hints.
            normalized = Regex.Replace(normalized, @"\s*(\([A-Z0-9]+\)|[A-Za-z]+\d+)\s*$", string.Empty).TrimEnd();
            // The new key is always appended in parentheses, after a single space.
            return normalized + " (" + key + ")";
        }

        /// <summary>
        /// Sets localised text on a control. A null control is ignored.
        /// </summary>
        private static void SetText(Control control, string text)
        {
            if (control != null)
            {
                // The owner is found through FindForm, so a control that is not on a form gets the
                // literal text unchanged.
                Form owner = control.FindForm();
                // Text is translated for Billing, and for Purchases only in left-to-right
                // presentation. Otherwise the Arabic literal is used as is.
                control.Text = owner is Billing || (owner is Purchases purchases && purchases.PresentationLeftToRight)
                    ? UiLanguageCatalog.Translate(text)
                    : text;
            }
        }

        /// <summary>
        /// Styles a field caption and returns its height. Section labels get 10 pt in Primary and
        /// others 9.5 pt in Ink. A width of 0 means the label keeps its current width or its
        /// measured single-line width plus 8, whichever is larger.
        /// </summary>
        private static int SetLabel(Label label, int x, int y, bool section = false, int width = 0)
        {
            if (label == null) return 0;
            label.AutoSize = false;
            // CreateShared is used for fonts on these frequently laid out labels, where the
            // styling pass above uses AppFonts.Create.
            label.Font = AppFonts.CreateShared(section ? 10f : 9.5f, FontStyle.Bold);
            label.ForeColor = section ? Primary : Ink;
            int measuredWidth = width > 0 ? width : Math.Max(label.Width,
                TextRenderer.MeasureText(label.Text ?? string.Empty, label.Font, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + DpiScale(label, 8));
            // Measure against the final width so wrapped/translated captions
            // cannot receive the next control's clipping region.
            int height = Math.Max(Math.Max(label.Font.Height + DpiScale(label, 4),
                MeasureTextHeight(label, label.Text, measuredWidth, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak) + DpiScale(label, 4)),
                label.GetPreferredSize(new Size(measuredWidth, 0)).Height);
            // The height is the largest of three measures: one font line plus 4, the wrapped text
            // plus 4, and the label's preferred height at that width.
            label.SetBounds(x, y, measuredWidth, height);
            return height;
        }

        /// <summary>
        /// Styles a muted status line and returns its final height. It is at least the requested
        /// logical height and at least two font lines plus 6, so short and long texts keep the same
        /// minimum.
        /// </summary>
        private static int SetStatus(Label label, int x, int y, int width, int height)
        {
            if (label == null) return 0;
            label.AutoSize = false;
            // Long availability text wraps to its measured height instead of being truncated.
            label.AutoEllipsis = false;
            // Status text is 9 pt in the muted colour and aligned to the leading edge of the
            // form's direction.
            label.Font = AppFonts.CreateShared(9f);
            label.ForeColor = Muted;
            label.TextAlign = IsLeftToRight(label.FindForm()) ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            int measuredHeight = MeasureTextHeight(label, label.Text, width, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak) + DpiScale(label, 6);
            // The largest of the requested minimum, the two-line minimum and the measured wrapped
            // height wins.
            label.SetBounds(x, y, width, Math.Max(Math.Max(DpiScale(label, height), label.Font.Height * 2 + DpiScale(label, 6)), measuredHeight));
            return label.Height;
        }

        /// <summary>
        /// Sets the input font to 10 pt and returns the control's real Height after SetBounds. That
        /// can differ from the requested value, because some controls, such as a standard ComboBox,
        /// keep their own height.
        /// </summary>
        private static int SetInput(Control control, int x, int y, int width, int height = 32)
        {
            if (control == null) return 0;
            control.Font = AppFonts.CreateShared(10f);
            // The requested height never goes below 44 logical pixels or the font height plus 12.
            // A requested 30 or 32 therefore still gives 44 at 96 DPI.
            int standardHeight = Math.Max(Math.Max(DpiScale(control, height),
                DpiScale(control, 44)), control.Font.Height + DpiScale(control, 12));
            control.SetBounds(x, y, width, standardHeight);
            return control.Height;
        }

        /// <summary>
        /// Sizes an AntdUI button to the requested logical height or the action height, whichever
        /// is larger, and derives its radius from the final height. The result is at least 44
        /// logical pixels.
        /// </summary>
        private static int SetButton(AntdUI.Button button, int x, int y, int width, int height = 36)
        {
            if (button == null) return 0;
            button.Font = AppFonts.CreateShared(9.5f, FontStyle.Bold);
            int standardHeight = Math.Max(DpiScale(button, height), GetActionHeight(button, height));
            button.SetBounds(x, y, width, standardHeight);
            button.Radius = DesktopDesignTokens.ActionRadius(
                (int)Math.Round(button.Height * 96.0 / Math.Max(96, ControlDpi.Of(button))));
            return button.Height;
        }

        /// <summary>
        /// Styles a summary row and returns its final height: the largest of the requested logical
        /// minimum, one font line plus 8, and the wrapped text plus 4.
        /// </summary>
        private static int SetSummary(Label label, int x, int y, int width, int height)
        {
            if (label == null) return 0;
            label.AutoSize = false;
            // Row text wraps and aligns to the leading edge of the current direction.
            label.AutoEllipsis = false;
            label.TextAlign = IsLeftToRight(label.FindForm()) ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            // Wrapping is measured at the full row width, so a long name or address grows the row
            // instead of overflowing it.
            int measuredHeight = MeasureTextHeight(label, label.Text, width, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak) + DpiScale(label, 4);
            label.SetBounds(x, y, width, Math.Max(Math.Max(DpiScale(label, height), label.Font.Height + DpiScale(label, 8)), measuredHeight));
            return label.Height;
        }

        /// <summary>
        /// Sets the look of each summary row. The net total is 17 pt in Primary, the gross total
        /// 12.5 pt in Warning, and every other row 9.5 pt in Ink. Missing labels are skipped.
        /// </summary>
        private static void StyleSummaryLabels(Form form, bool isBilling)
        {
            foreach (string name in isBilling
                ? new[] { "PriceBDLabel", "PriceADLabel", "CustomerNameLabel", "CustomerPhoneLabel", "CustomerAddressLabel", "EmployeeLabel", "EmployeeIdLabel", "CustomerIdLabel", "TimingLabel" }
                : new[] { "PriceBDLabel", "PriceADLabel", "lblPurchaseSupplier", "lblPurchaseEmployee", "lblPurchaseTiming" })
            {
                Label label = Find<Label>(form, name);
                if (label == null) continue;
                label.AutoSize = false;
                label.BorderStyle = BorderStyle.None;
                label.BackColor = Color.Transparent;
                // The same name tests pick colour, font size and minimum height, so the two price
                // labels keep matching sizes and colours.
                label.ForeColor = name == "PriceADLabel" ? Primary : name == "PriceBDLabel" ? Warning : Ink;
                label.Font = AppFonts.CreateShared(name == "PriceADLabel" ? 17f : name == "PriceBDLabel" ? 12.5f : 9.5f, FontStyle.Bold);
                // The net total row is at least 44 logical pixels tall and every other row 30, or
                // the font height plus 8 when that is larger.
                label.Height = Math.Max(DpiScale(label, name == "PriceADLabel" ? 44 : 30), label.Font.Height + DpiScale(label, 8));
                // Summary labels span the parent minus 46 logical pixels, but are never narrower
                // than 260.
                label.Width = Math.Max(DpiScale(label, 260), label.Parent != null ? label.Parent.Width - DpiScale(label, 46) : DpiScale(label, 260));
                // Alignment is fixed to the right here. SetSummary later aligns each row by
                // direction when the totals layouts run.
                label.TextAlign = ContentAlignment.MiddleRight;
            }

            // The stock status line is restyled muted at 9 pt with a transparent background.
            Label status = Find<Label>(form, isBilling ? "lblStockStatus" : "lblStockInfo");
            if (status != null) { status.ForeColor = Muted; status.Font = AppFonts.Create(9f); status.BackColor = Color.Transparent; }

            Label timing = Find<Label>(form, isBilling ? "TimingLabel" : "lblPurchaseTiming");
            // Timing starts hidden here. The layout methods still reserve its row.
            if (timing != null) timing.Visible = false;
        }

        /// <summary>
        /// Restyles the summary labels and relays the totals for a form whose values changed. Any
        /// non-Billing form goes through the purchase totals layout.
        /// </summary>
        public static void RefreshTotals(Form form)
        {
            // Styling runs before layout, so the totals layout measures the new fonts.
            StyleSummaryLabels(form, form is Billing);
            if (form is Billing) LayoutBillingTotals(form);
            else LayoutPurchaseTotals(form);
        }

        /// <summary>
        /// Returns true when the control's name contains any of the parts, ignoring case. A null
        /// name is treated as empty and matches nothing.
        /// </summary>
        private static bool NameContains(Control control, params string[] parts)
        {
            string name = control.Name ?? string.Empty;
            foreach (string part in parts)
            {
                if (name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the root and then its descendants depth-first for a control of type T with the
        /// exact name. A null root returns null.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            if (root == null) return null;
            // Depth-first search; the first match by name and type wins, so a duplicate name
            // deeper in the tree is ignored.
            if (root.Name == name && root is T) return (T)root;
            // Children are searched in collection order, so the first matching child subtree wins.
            foreach (Control child in root.Controls)
            {
                T found = Find<T>(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Yields every descendant of type T in pre-order, excluding the root itself. It is
        /// evaluated lazily as the caller's foreach advances.
        /// </summary>
        private static IEnumerable<T> AllControls<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                // A matching child is yielded before its own descendants, and non-matching
                // children are still searched.
                if (child is T typed) yield return typed;
                foreach (T nested in AllControls<T>(child))
                    yield return nested;
            }
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter arcs, going clockwise from the
        /// top-left corner. Example: radius 12 gives 24x24 corner squares. The caller owns the path
        /// and disposes it.
        /// </summary>
        private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            // The radius must be no more than half the width and height of the bounds, or the arcs
            // overlap.
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            // Arc start angles 180, 270, 0 and 90 trace the top-left, top-right, bottom-right and
            // bottom-left corners in turn, each sweeping 90 degrees.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            // CloseFigure adds the final straight edge back from the bottom-left arc to the start
            // of the top-left arc.
            path.CloseFigure();
            return path;
        }
    }
}
