/*
 * Base form for inventory report screens: it builds a header, a filter strip, a strip of summary
 * cards, a read-only grid and a status label, and subclasses fill them through AddFilter,
 * SetSummary, BindGrid and footer actions. Adding or removing any filter or card, or resizing the
 * form, runs ReflowTopPanels, which recomputes the heights of both top strips from their contents.
 * All captions are kept in Arabic in control Tags and column names, and Present translates them
 * only in left-to-right mode, so ApplyInventoryPresentation can re-localize the whole screen
 * repeatedly. BindGrid records the session state in a closure, and preview and export check that
 * closure again before they read a copied snapshot of the bound table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Subclasses supply the data and filters. This base class owns the layout, localization,
    /// formatting and output. Captions passed to its helpers must be the Arabic source text,
    /// because translation always starts from that text.
    /// </summary>
    internal abstract class InventoryDataForm : Form
    {
        protected readonly FlowLayoutPanel FilterPanel = new FlowLayoutPanel();
        protected readonly FlowLayoutPanel SummaryPanel = new FlowLayoutPanel();
        protected readonly DataGridView Grid = new DataGridView();
        protected readonly Label StatusLabel = new Label();
        /// <summary>
        /// Starts as an empty table and BindGrid replaces a null argument with a new empty table,
        /// so row counts can be read without a null check after construction.
        /// </summary>
        private DataTable currentTable = new DataTable();
        /// <summary>
        /// Label that the grid theme places among the grid's child controls; it stays null if no
        /// child with that name exists.
        /// </summary>
        private Label emptyGridHint;
        /// <summary>
        /// Null until the first BindGrid; CaptureGridOutputContext treats a null context as not
        /// current, so output is refused before any data is bound.
        /// </summary>
        private Func<bool> gridOutputContext;
        /// <summary>
        /// Untranslated title kept apart from Text, so each presentation change translates from the
        /// Arabic source rather than from an already translated caption.
        /// </summary>
        private readonly string titleArabic;
        /// <summary>
        /// Drives Present, value translation and every flow direction; it changes only through
        /// ApplyInventoryPresentation.
        /// </summary>
        protected bool leftToRight;

        /// <summary>
        /// Passing loadData as false removes the status strip that was just installed, leaving the
        /// form without one.
        /// </summary>
        protected InventoryDataForm(string title, bool loadData = true)
        {
            titleArabic = title;
            leftToRight = UiDirection.IsLeftToRight;
            Text = title;
            Size = new Size(1120, 700);
            MinimumSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = AppFonts.Create(9.5F);
            BackColor = UiTheme.Background;

            // Child controls must exist before the grid handler is attached and before the theme
            // passes below walk the control tree.
            InitializeComponent(title);
            Grid.CellFormatting += FormatSystemInventoryValue;
            UiTheme.Apply(this);
            // Runs after the generic theme so the inventory colours override the ones
            // UiTheme.Apply set.
            ApplyInventoryDataVisualTheme();
            FilterPanel.RightToLeft = RightToLeft.No;
            SummaryPanel.RightToLeft = RightToLeft.No;
            FilterPanel.FlowDirection = UiDirection.IsLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            SummaryPanel.FlowDirection = FilterPanel.FlowDirection;
            UiTheme.ApplyDataGridQuality(Grid, leftToRight ? "No data available." : "لا توجد بيانات حالياً");
            // Looked up only after ApplyDataGridQuality, which runs on the line above and is given
            // the empty-state message; the label is found by name among the grid's children.
            emptyGridHint = Grid.Controls["__GridEmptyState"] as Label;
            ApplyQuantityColumnFormats();
            UiTheme.InstallStatusStrip(this, null);
            if (!loadData) UiTheme.RemoveStatusStrip(this);
            // KeyPreview lets the form see Escape even while a filter control has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Any change to the filter or summary content can change how many rows the strips wrap
            // into, so each one triggers a new height calculation.
            FilterPanel.ControlAdded += (s, e) => ReflowTopPanels();
            FilterPanel.ControlRemoved += (s, e) => ReflowTopPanels();
            SummaryPanel.ControlAdded += (s, e) => ReflowTopPanels();
            SummaryPanel.ControlRemoved += (s, e) => ReflowTopPanels();
            Resize += (s, e) => ReflowTopPanels();
            // Fitting comes first because the reflow depends on the final client size.
            Load += (s, e) =>
            {
                FitToAvailableArea();
                ReflowTopPanels();
            };
        }

        /// <summary>
        /// WinForms docks controls from the highest child index down, so the header (added last)
        /// takes the top edge first, then the filters, then the summary, the status label takes the
        /// bottom, and the grid, added first, fills what remains.
        /// </summary>
        private void InitializeComponent(string title)
        {
            Panel header = new Panel
            {
                Name = "inventoryDataHeader",
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = UiTheme.Background
            };
            Label titleLabel = new Label
            {
                Name = "inventoryDataTitle",
                Text = title,
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(16F, FontStyle.Bold),
                ForeColor = UiTheme.Text
            };
            header.Controls.Add(titleLabel);

            FilterPanel.Name = "inventoryDataFilters";
            FilterPanel.Dock = DockStyle.Top;
            FilterPanel.Height = 92;
            // Keep filters in authored RTL order. The application direction is
            // already managed by ApplyInventoryPresentation, so extra automatic
            // mirroring by WinForms can put date filters after their buttons.
            FilterPanel.FlowDirection = FlowDirection.RightToLeft;
            FilterPanel.WrapContents = true;
            FilterPanel.AutoScroll = false;
            FilterPanel.Padding = new Padding(18, 8, 18, 8);
            FilterPanel.BackColor = UiTheme.SurfaceVariant;

            SummaryPanel.Name = "inventoryDataSummary";
            SummaryPanel.Dock = DockStyle.Top;
            SummaryPanel.Height = 72;
            SummaryPanel.FlowDirection = FlowDirection.RightToLeft;
            SummaryPanel.WrapContents = true;
            SummaryPanel.AutoScroll = false;
            SummaryPanel.Padding = new Padding(12, 8, 12, 8);
            SummaryPanel.BackColor = UiTheme.Background;

            StatusLabel.Name = "inventoryDataStatus";
            StatusLabel.Dock = DockStyle.Bottom;
            StatusLabel.Height = 30;
            StatusLabel.Padding = new Padding(14, 0, 14, 0);
            StatusLabel.TextAlign = ContentAlignment.MiddleRight;
            StatusLabel.ForeColor = UiTheme.MutedText;

            ConfigureGrid(Grid);

            Controls.Add(Grid);
            Controls.Add(StatusLabel);
            Controls.Add(SummaryPanel);
            Controls.Add(FilterPanel);
            Controls.Add(header);
        }

        /// <summary>
        /// Arabic is the source language: in right-to-left mode the text is returned unchanged,
        /// otherwise it is looked up in the language catalog.
        /// </summary>
        protected string Present(string arabicText) { return leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText; }
        /// <summary>
        /// Re-localizes from the Arabic originals kept in Tags and column names, so it can run any
        /// number of times in either direction without translating text twice.
        /// </summary>
        protected void ApplyInventoryPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            UiDirection.Apply(this, leftToRight);
            // The translated title is copied to the header label so both show the same text.
            Text = Present(titleArabic);
            Label inventoryTitle = Controls.Find("inventoryDataTitle", true).FirstOrDefault() as Label;
            if (inventoryTitle != null) inventoryTitle.Text = Text;
            Panel inventoryHeader = Controls.Find("inventoryDataHeader", true).FirstOrDefault() as Panel;
            if (inventoryHeader != null) ScreenChrome.Relayout(inventoryHeader);
            // Only labels directly inside each filter holder are visited, which matches the
            // holder-and-label structure AddFilter builds; labels without a string Tag keep their
            // text.
            foreach (Label label in FilterPanel.Controls.Cast<Control>().SelectMany(control => control.Controls.Cast<Control>()).OfType<Label>())
            {
                string original = label.Tag as string;
                if (original == null) continue;
                label.Text = Present(original);
                label.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            }
            // FlowLayoutPanel treats an explicitly set RightToLeft property as a
            // request to add automatic mirroring on top of FlowDirection. The
            // form direction is already controlled by UiDirection above, so keep
            // these child panels on the neutral WinForms setting.
            FilterPanel.RightToLeft = RightToLeft.No;
            SummaryPanel.RightToLeft = RightToLeft.No;
            FilterPanel.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            SummaryPanel.FlowDirection = FilterPanel.FlowDirection;
            // Footers are found only among the form's direct children whose name ends in "Footer",
            // so a footer name passed to AddOutlinedActionFooter must keep that suffix to be
            // re-localized.
            foreach (FlowLayoutPanel footer in Controls.Cast<Control>().OfType<FlowLayoutPanel>().Where(panel => panel.Name.EndsWith("Footer", StringComparison.Ordinal)))
            {
                footer.RightToLeft = RightToLeft.No;
                footer.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            }
            // Searches the whole tree, so any AntdUI button with a string Tag, not only footer
            // actions, gets retranslated text, accessible name and icon side.
            foreach (AntdUI.Button button in Controls.Cast<Control>().SelectMany(AllControls).OfType<AntdUI.Button>())
            {
                string original = button.Tag as string;
                if (original == null) continue;
                button.Text = Present(original);
                button.AccessibleName = button.Text;
                button.IconPosition = leftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            }
            // Footers are laid out again only after the button texts change, because each button's
            // width is measured from its current text.
            foreach (FlowLayoutPanel footer in Controls.OfType<FlowLayoutPanel>().Where(panel => panel.Name.EndsWith("Footer", StringComparison.Ordinal)))
                LayoutInventoryActionFooter(footer);
            UiTheme.ApplyStatusStripPresentation(this, leftToRight);
            Grid.AccessibleName = Present("نتائج التقرير");
            ApplyGridPresentation();
            // Translated labels can be wider or narrower, which changes how the top strips wrap.
            ReflowTopPanels();
        }
        /// <summary>
        /// Yields the root first and then every descendant depth-first.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control root) { yield return root; foreach (Control child in root.Controls) foreach (Control item in AllControls(child)) yield return item; }

        /// <summary>
        /// Shrinks the form to the working area of the owner's screen, or its own screen when there
        /// is no owner, then keeps it at least 8 pixels inside that area.
        /// </summary>
        private void FitToAvailableArea()
        {
            Rectangle work = Owner == null
                ? Screen.FromControl(this).WorkingArea
                : Screen.FromControl(Owner).WorkingArea;

            // MinimumSize must shrink first because setting Size cannot go below it; with a
            // 600-pixel-wide working area the minimum width becomes 584 instead of 640.
            MinimumSize = new Size(
                Math.Min(MinimumSize.Width, Math.Max(1, work.Width - 16)),
                Math.Min(MinimumSize.Height, Math.Max(1, work.Height - 16)));

            const int margin = 36;
            // With a 1366 by 728 working area, width is min(1120, max(640, 1330)) = 1120 and
            // height is min(700, max(480, 692)) = 692, so only the height shrinks.
            int width = Math.Min(Width, Math.Max(MinimumSize.Width, work.Width - margin));
            int height = Math.Min(Height, Math.Max(MinimumSize.Height, work.Height - margin));
            Size = new Size(width, height);

            // Centering is redone by hand because the size may have changed after the framework
            // placed the form; Math.Max(0, ...) keeps a form larger than its owner aligned to the
            // owner's left and top edges instead of going further left or up.
            if (StartPosition == FormStartPosition.CenterParent && Owner != null)
            {
                Left = Owner.Left + Math.Max(0, (Owner.Width - Width) / 2);
                Top = Owner.Top + Math.Max(0, (Owner.Height - Height) / 2);
            }
            Left = Math.Max(work.Left + 8, Math.Min(Left, work.Right - Width - 8));
            Top = Math.Max(work.Top + 8, Math.Min(Top, work.Bottom - Height - 8));
        }

        /// <summary>
        /// Sizes the filter and summary strips to fit their wrapped contents within limits that
        /// leave room for the grid, and re-sorts the docking order.
        /// </summary>
        protected void ReflowTopPanels()
        {
            if (FilterPanel == null || SummaryPanel == null || IsDisposed)
            {
                return;
            }

            Control header = Controls.Find("inventoryDataHeader", false).FirstOrDefault();
            if (header != null)
            {
                // Footers added later are docked at higher indexes; moving header, filters and
                // summary to the three highest indexes keeps them docked first, in that top-down
                // order.
                Controls.SetChildIndex(header, Controls.Count - 1);
                Controls.SetChildIndex(FilterPanel, Controls.Count - 2);
                Controls.SetChildIndex(SummaryPanel, Controls.Count - 3);
            }

            bool hasSummary = SummaryPanel.Controls.Count > 0;
            if (hasSummary)
            {
                // Keep a stable width per metric only after accounting for the
                // widest localized title and two-line value.
                int usableWidth = Math.Max(1, SummaryPanel.Width - SummaryPanel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
                // Measures every label inside every card plus 24 pixels of padding; with no labels
                // the default of 136 is used.
                int requiredWidth = SummaryPanel.Controls
                    .Cast<Control>()
                    .SelectMany(card => card.Controls.Cast<Control>())
                    .OfType<Label>()
                    .Select(label => TextRenderer.MeasureText(label.Text, label.Font).Width + 24)
                    .DefaultIfEmpty(136)
                    .Max();
                // Example: usable width 1059, widest label 180 and four cards give minimumWidth
                // 180, columnCount min(4, 1059 / 192 = 5) = 4 and cardWidth min(220, 1059 / 4 - 12
                // = 252) = 220, so cards widen beyond 220 only when a label needs it, up to 360.
                int minimumWidth = Math.Max(136, Math.Min(360, requiredWidth));
                int columnCount = Math.Min(SummaryPanel.Controls.Count, Math.Max(1, usableWidth / (minimumWidth + 12)));
                int cardWidth = Math.Max(1, Math.Min(Math.Max(220, minimumWidth), usableWidth / columnCount - 12));
                foreach (Control card in SummaryPanel.Controls)
                {
                    // Retranslates each card's title before its width is applied.
                    ApplyMetricPresentation(card);
                    card.Width = cardWidth;
                }
            }
            SummaryPanel.Visible = hasSummary;

            // Everything docked to the top or bottom except the two strips, such as the header,
            // status label and footers, is treated as fixed height.
            int fixedTopHeight = Controls.Cast<Control>()
                .Where(control => control != FilterPanel && control != SummaryPanel && (control.Dock == DockStyle.Top || control.Dock == DockStyle.Bottom))
                .Sum(control => control.Height);
            // The 80 pixels keep some height for the grid; the floor of 204 equals the two strip
            // minimums, 92 and 112, so both strips keep their minimum on very short forms.
            int maximumContentHeight = Math.Max(204, ClientSize.Height - fixedTopHeight - 80);

            // Scrolling is switched on here so that content past the capped heights below can
            // still be reached.
            FilterPanel.AutoScroll = true;
            SummaryPanel.AutoScroll = true;

            // Filters get between 92 and 210 pixels and leave 112 for the summary strip when cards
            // exist; the summary then receives what is left after the filter strip's actual
            // height, between 112 and 216.
            ReflowFlowPanel(FilterPanel, 92, Math.Max(92, Math.Min(210, maximumContentHeight - (hasSummary ? 112 : 0))));
            if (hasSummary) ReflowFlowPanel(SummaryPanel, 112, Math.Max(112, Math.Min(216, maximumContentHeight - FilterPanel.Height)));
        }

        /// <summary>
        /// Predicts the height a wrapping FlowLayoutPanel needs by walking visible children row by
        /// row, then clamps it to the given range.
        /// </summary>
        private void ReflowFlowPanel(FlowLayoutPanel panel, int minimumHeight, int maximumHeight)
        {
            if (panel == null || panel.ClientSize.Width <= 0) return;
            // Example: available width 1000 and filter holders 192 wide including margins fit five
            // per row; a sixth wraps, so with 72-pixel rows the total is 16 + 72 + 72 = 160 and
            // the height becomes 162.
            int available = Math.Max(260, panel.Width - panel.Padding.Left - panel.Padding.Right - (panel.AutoScroll ? SystemInformation.VerticalScrollBarWidth : 0));
            int rowWidth = 0, rowHeight = 0, total = panel.Padding.Top + panel.Padding.Bottom;
            foreach (Control child in panel.Controls)
            {
                if (!child.Visible) continue;
                int childWidth = child.Width + child.Margin.Left + child.Margin.Right;
                int childHeight = child.Height + child.Margin.Top + child.Margin.Bottom;
                // A child starts a new row only when the current row already has content, so one
                // child wider than the panel still sits alone on its row.
                if (rowWidth > 0 && rowWidth + childWidth > available) { total += rowHeight; rowWidth = 0; rowHeight = 0; }
                rowWidth += childWidth;
                rowHeight = Math.Max(rowHeight, childHeight);
            }
            if (rowHeight > 0) total += rowHeight;
            panel.Height = Math.Max(minimumHeight, Math.Min(maximumHeight, total + 2));
            // When the clamp hides rows, the minimum scroll size lets the summary strip scroll
            // down to its last card row.
            if (panel == SummaryPanel) panel.AutoScrollMinSize = new Size(0, total);
        }

        /// <summary>
        /// Wraps the control in a holder with a caption above it; width is capped at 280 and the
        /// control gets the height minus 28, at least 30, so the default 64 gives a 36-pixel
        /// control.
        /// </summary>
        protected void AddFilter(string caption, Control control, int width = 180, int height = 64)
        {
            width = Math.Min(width, 280);
            Panel holder = new Panel { Width = width, Height = height, Margin = new Padding(6, 4, 6, 4), BackColor = Color.Transparent };
            // The Arabic caption goes into Tag because ApplyInventoryPresentation rebuilds the
            // label text from it.
            Label label = new Label { Text = UiLanguageCatalog.GetDisplayText(caption), Tag = caption, Dock = DockStyle.Top, Height = 24, TextAlign = UiDirection.IsLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight, Font = AppFonts.Create(9.25F, FontStyle.Bold), ForeColor = UiTheme.Text };
            control.Dock = DockStyle.Bottom;
            control.Height = Math.Max(30, height - 28);
            control.Font = AppFonts.Create(9.5F);
            UiTheme.ApplyTo(control);
            holder.Controls.Add(control);
            holder.Controls.Add(label);
            // AntdUI panels get no card styling on their holder.
            if (!(control is AntdUI.Panel)) WinFormsShapeAdapter.ApplyCard(holder);
            FilterPanel.Controls.Add(holder);
            ReflowTopPanels();
        }

        /// <summary>
        /// Creates a bottom action bar that already holds a close button and re-lays itself out
        /// when it is resized or when buttons are added, removed, or change text or font.
        /// </summary>
        protected FlowLayoutPanel AddOutlinedActionFooter(string name)
        {
            FlowLayoutPanel footer = new FlowLayoutPanel
            {
                Name = name,
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = UiTheme.Surface,
                RightToLeft = RightToLeft.No,
                FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                Padding = new Padding(18, 8, 18, 8),
                WrapContents = true
            };
            footer.Resize += (sender, args) => LayoutInventoryActionFooter(footer);
            footer.ControlAdded += (sender, args) => {
                if (args.Control is AntdUI.Button button)
                {
                    // Text and font changes alter the measured button width, so they also trigger
                    // a layout.
                    button.TextChanged += InventoryFooterActionChanged;
                    button.FontChanged += InventoryFooterActionChanged;
                }
                LayoutInventoryActionFooter(footer);
            };
            footer.ControlRemoved += (sender, args) => {
                if (args.Control is AntdUI.Button button)
                {
                    // Handlers are detached on removal so a removed button no longer calls back
                    // into this form.
                    button.TextChanged -= InventoryFooterActionChanged;
                    button.FontChanged -= InventoryFooterActionChanged;
                }
                LayoutInventoryActionFooter(footer);
            };
            Controls.Add(footer);
            AddOutlinedFooterAction(footer, "inventoryDataCloseButton", "إغلاق", AppIcon.Close, (sender, args) => Close());
            LayoutInventoryActionFooter(footer);
            return footer;
        }

        /// <summary>
        /// The Arabic text is kept in Tag for re-localization; the AntdUI button is created through
        /// DesktopComponents.Action.
        /// </summary>
        protected static void AddOutlinedFooterAction(FlowLayoutPanel footer, string name, string text, AppIcon icon, EventHandler click)
        {
            AntdUI.Button button = DesktopComponents.Action(name, UiLanguageCatalog.GetDisplayText(text), icon, false);
            button.Tag = text;
            button.Size = new Size(104, 44);
            button.Margin = new Padding(6, 2, 6, 2);
            button.RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            button.IconPosition = UiDirection.IsLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            // Actions whose name contains a print or export marker start disabled; only
            // SetGridOutputActionsReady in BindGrid enables them, so one added after binding stays
            // disabled until the next BindGrid call.
            button.Enabled = !IsGridOutputAction(name);
            DesktopComponents.StyleOutlinedFooterAction(button, false);
            button.Click += click;
            footer.Controls.Add(button);
        }

        private void InventoryFooterActionChanged(object sender, EventArgs args)
        {
            if (sender is Control child && child.Parent is FlowLayoutPanel footer) LayoutInventoryActionFooter(footer);
        }
        /// <summary>
        /// Resizing buttons and the footer raises Resize and change events that call the layout
        /// again; the flag makes those nested calls return at once.
        /// </summary>
        private bool inventoryFooterLayoutBusy;
        /// <summary>
        /// Sizes each AntdUI button to its text and sets the footer height to the number of wrapped
        /// rows, 48 pixels per row plus padding.
        /// </summary>
        private void LayoutInventoryActionFooter(FlowLayoutPanel footer)
        {
            if (inventoryFooterLayoutBusy || IsDisposed || footer == null || footer.IsDisposed) return;
            inventoryFooterLayoutBusy = true;
            bool heightChanged = false;
            try
            {
                footer.BackColor = UiTheme.Surface;
                footer.RightToLeft = RightToLeft.No;
                footer.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
                footer.WrapContents = true;
                int available = Math.Max(1, footer.ClientSize.Width - footer.Padding.Horizontal);
                int rowWidth = 0;
                int rows = 1;
                foreach (AntdUI.Button button in footer.Controls.OfType<AntdUI.Button>())
                {
                    int widthLimit = Math.Max(1, available - button.Margin.Horizontal);
                    // Width is the text width plus 48, at least 104 and at most one full row, so a
                    // long caption cannot make a row wider than the footer.
                    int width = Math.Min(widthLimit, Math.Max(104, TextRenderer.MeasureText(button.Text, button.Font).Width + 48));
                    button.Size = new Size(width, 44);
                    DesktopComponents.StyleOutlinedFooterAction(button, false);
                    int total = width + button.Margin.Horizontal;
                    if (rowWidth > 0 && rowWidth + total > available) { rows++; rowWidth = 0; }
                    rowWidth += total;
                }

                // Example: client width 600 and padding 36 leave 564; five 104-pixel buttons with
                // 12 pixels of margin take 116 each, so four fit and the fifth wraps, giving 16 +
                // 2 * 48 = 112.
                int requiredHeight = footer.Padding.Vertical + rows * 48;
                heightChanged = footer.Height != requiredHeight;
                footer.Height = requiredHeight;
            }
            finally
            {
                inventoryFooterLayoutBusy = false;
            }
            // Runs after the flag is cleared, and only when the height changed, since the footer
            // height is part of the fixed height the top strips must leave room for.
            if (heightChanged) ReflowTopPanels();
        }

        /// <summary>
        /// Replaces all summary cards; an empty call leaves the strip empty, and ReflowTopPanels
        /// then hides it.
        /// </summary>
        protected void SetSummary(params InventorySummaryItem[] items)
        {
            // The old cards are copied to an array before Clear so they can be disposed once they
            // are out of the panel.
            Control[] oldControls = SummaryPanel.Controls.Cast<Control>().ToArray();
            SummaryPanel.Controls.Clear();
            foreach (Control oldControl in oldControls) oldControl.Dispose();
            foreach (InventorySummaryItem item in items) SummaryPanel.Controls.Add(CreateMetricCard(item.Title, item.Value));
            ReflowTopPanels();
        }

        /// <summary>
        /// A null value shows as "-"; other values are converted with the current culture.
        /// </summary>
        protected InventorySummaryItem Metric(string title, object value) { return new InventorySummaryItem(title, value == null ? "-" : Convert.ToString(value)); }

        /// <summary>
        /// Binds a new table and records the session, connection, user, role and employee at this
        /// moment; later output is allowed only while all of them still match and inventory access
        /// remains open.
        /// </summary>
        protected void BindGrid(DataTable table, Action validateContext = null)
        {
            currentTable = table ?? new DataTable();
            long revision = SessionContext.CurrentSessionRevision;
            string connection = Database.ConnectionString;
            string user = SessionContext.CurrentUser;
            string role = SessionContext.CurrentRole;
            string employee = SessionContext.CurrentEmployeeId;
            // User, role and employee compare case-insensitively; the revision and connection
            // string must match exactly.
            gridOutputContext = () => SessionContext.IsAuthenticated
                && revision == SessionContext.CurrentSessionRevision
                && connection == Database.ConnectionString
                && string.Equals(user, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(role, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employee, SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanOpen(AppPermission.Inventory)
                && ReportPreviewLifetime.ContextCurrent(() => { if (validateContext != null) validateContext(); return true; });
            // Output buttons are enabled only when the new table has rows, before the grid is
            // bound.
            SetGridOutputActionsReady(currentTable.Rows.Count > 0);
            Grid.DataSource = currentTable;
            // Formats are chosen before ApplyGridPresentation replaces the headers, so the Arabic
            // substring tests in FormatGridColumns still see untranslated headers.
            FormatGridColumns();
            // Reuses the current empty-state text, so a message set through SetEmptyGridHint
            // survives rebinding.
            UiTheme.ApplyDataGridQuality(Grid, !string.IsNullOrWhiteSpace(emptyGridHint.Text) ? emptyGridHint.Text : leftToRight ? "No data available." : "لا توجد بيانات حالياً");
            ApplyGridPresentation();
            // Runs after FormatGridColumns so the quantity format overrides the N2 format that a
            // decimal quantity column would otherwise keep.
            ApplyQuantityColumnFormats();
            UiDirection.Apply(Grid, leftToRight);
            UpdateEmptyGridHint();
        }

        /// <summary>
        /// Matches "print" or "export" anywhere in the text, ignoring case, or either of two Arabic
        /// substrings by ordinal comparison; for example "inventoryExportButton" matches while
        /// "inventoryDataCloseButton" does not.
        /// </summary>
        private static bool IsGridOutputAction(string nameOrText)
        {
            if (string.IsNullOrWhiteSpace(nameOrText)) return false;
            return nameOrText.IndexOf("print", StringComparison.OrdinalIgnoreCase) >= 0
                || nameOrText.IndexOf("export", StringComparison.OrdinalIgnoreCase) >= 0
                || nameOrText.IndexOf("طباعة", StringComparison.Ordinal) >= 0
                || nameOrText.IndexOf("تصدير", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Matches on the control's Name, not its displayed text, so translated captions do not
        /// affect which buttons are toggled.
        /// </summary>
        private void SetGridOutputActionsReady(bool ready)
        {
            foreach (Control control in Descendants(Controls))
            {
                if (!IsGridOutputAction(control.Name)) continue;
                if (control is Button || control is AntdUI.Button) control.Enabled = ready;
            }
        }

        /// <summary>
        /// Pre-order walk: each control is returned before its children.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                yield return control;
                foreach (Control child in Descendants(control.Controls)) yield return child;
            }
        }

        /// <summary>
        /// A null message is passed on as an empty string.
        /// </summary>
        protected void SetEmptyGridHint(string message) { UiTheme.SetDataGridEmptyMessage(Grid, message ?? string.Empty); UpdateEmptyGridHint(); }
        /// <summary>
        /// The hint is brought to the front only while visible, so it is drawn above the grid's
        /// other child controls.
        /// </summary>
        private void UpdateEmptyGridHint() { if (emptyGridHint != null && emptyGridHint.Visible) emptyGridHint.BringToFront(); }

        /// <summary>
        /// With rows, the translated success message is shown with a positive state; with no rows
        /// or a null table, the status is cleared with a neutral null state.
        /// </summary>
        protected void SetLoadedStatus(DataTable table, string successMessage) { UiTheme.SetStatus(StatusLabel, table != null && table.Rows.Count > 0 ? Present(successMessage) : string.Empty, table != null && table.Rows.Count > 0 ? true : (bool?)null); }

        /// <summary>
        /// Captures the bound table and context now; the returned check fails once the form is
        /// disposed, the table is emptied, a later BindGrid replaces either reference, or the
        /// session context itself fails.
        /// </summary>
        internal Func<bool> CaptureGridOutputContext()
        {
            DataTable table = currentTable;
            Func<bool> context = gridOutputContext;
            return () => !IsDisposed && !Disposing && table != null && table.Rows.Count > 0 && ReferenceEquals(table, currentTable) && ReferenceEquals(context, gridOutputContext) && context != null && ReportPreviewLifetime.ContextCurrent(context);
        }

        /// <summary>
        /// On failure it also tells the user to reload, unless the form is already being disposed.
        /// </summary>
        private bool EnsureGridOutputContext(Func<bool> current)
        {
            if (ReportPreviewLifetime.ContextCurrent(current)) return true;
            if (!IsDisposed && !Disposing) UiTheme.SetStatus(StatusLabel, Present("تغيرت جلسة المستخدم؛ أعد تحميل التقرير."), false);
            return false;
        }

        /// <summary>
        /// Shows a print preview of a translated copy of the grid's table, with a subtitle holding
        /// the row count and the current time.
        /// </summary>
        protected void PreviewCurrentGrid()
        {
            if (currentTable == null || currentTable.Rows.Count == 0)
            {
                AppNotifications.Show(Present("لا توجد بيانات جاهزة للطباعة."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Func<bool> outputContext = CaptureGridOutputContext();
            // Checking before the snapshot is built means a changed session never causes the data
            // to be copied.
            if (!EnsureGridOutputContext(outputContext)) return;
            string subtitle = string.Format(Present("عدد السجلات: {0} | تاريخ الطباعة: {1}"), currentTable.Rows.Count.ToString("N0"), DateTime.Now.ToString("yyyy/MM/dd HH:mm"));
            try
            {
                ReportPrintOptions options;
                // The copy is disposed as soon as ShowWithOptions returns, and the captured
                // context is passed along so the preview can check it again.
                using (DataTable snapshot = CreateGridOutputSnapshot())
                    if (DataTablePrintPreview.ShowWithOptions(this, Text, subtitle, snapshot, null, out options, leftToRight, null, outputContext))
                        UiTheme.SetStatus(StatusLabel, Present("تم فتح معاينة الطباعة."), true);
            }
            catch (Exception ex)
            {
                UiTheme.SetStatus(StatusLabel, Present("تعذر فتح معاينة الطباعة."), false);
                UiTheme.ShowOperationIssue(this, Present("فتح معاينة الطباعة"), ex);
            }
        }

        /// <summary>
        /// Writes a translated copy of the grid to an .xlsx file chosen by the user, checking the
        /// session context before the dialog, after it and after the copy is made.
        /// </summary>
        protected void ExportCurrentGrid()
        {
            if (currentTable == null || currentTable.Rows.Count == 0)
            {
                AppNotifications.Show(Present("لا توجد بيانات جاهزة للتصدير."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Func<bool> outputContext = CaptureGridOutputContext();
            if (!EnsureGridOutputContext(outputContext)) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
                dialog.DefaultExt = "xlsx";
                dialog.AddExtension = true;
                // The invariant culture keeps the timestamp in the file name independent of the
                // current culture's calendar.
                dialog.FileName = "Inventory-Report-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".xlsx";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // The session may change while the save dialog is open, so the context is checked
                // again before anything is copied or written.
                if (!EnsureGridOutputContext(outputContext)) return;
                using (DataTable snapshot = CreateGridOutputSnapshot())
                { if (!EnsureGridOutputContext(outputContext)) return; ExcelWorkbookWriter.WriteReportCompleteFile(snapshot, Text, dialog.FileName, leftToRight, new SessionPublicationGuard(null, outputContext).PublicationLease); }
                UiTheme.SetStatus(StatusLabel, Present("تم تصدير التقرير بنجاح."), true);
            }
            catch (Exception ex)
            {
                UiTheme.SetStatus(StatusLabel, Present("تعذر تأكيد تصدير التقرير؛ تحقق من الملف والمسار قبل إعادة المحاولة."), false);
                AppNotifications.ShowFileOutputIssue(this, "تصدير التقرير", ex, leftToRight);
            }}
        }

        /// <summary>
        /// Copies the bound table so translation and column flags never touch the data the grid
        /// shows.
        /// </summary>
        private DataTable CreateGridOutputSnapshot()
        {
            DataTable output = currentTable.Copy();
            // Both flags are set only when the named column exists, and only on the copy.
            if (output.Columns.Contains("الصنف")) output.Columns["الصنف"].ExtendedProperties["RepeatOnPrint"] = true;
            if (output.Columns.Contains("معرف التشغيلة")) output.Columns["معرف التشغيلة"].ExtendedProperties["RepeatOnPrint"] = true;
            foreach (DataColumn column in output.Columns)
            {
                // Only the caption is translated; ColumnName stays Arabic because
                // PresentInventoryValue matches on it.
                column.Caption = Present(column.ColumnName);
                if (column.DataType != typeof(string)) continue;
                foreach (DataRow row in output.Rows)
                {
                    if (row.IsNull(column)) continue;
                    string raw = (string)row[column];
                    string translated = PresentInventoryValue(column.ColumnName, raw);
                    // A cell is rewritten only when its translation differs; in right-to-left mode
                    // PresentInventoryValue returns the raw text, so no cells change.
                    if (!string.Equals(raw, translated, StringComparison.Ordinal)) row[column] = translated;
                }
            }
            return output;
        }

        /// <summary>
        /// Builds CSV text from the same translated snapshot, with captions as the header row and
        /// values converted with the current culture.
        /// </summary>
        private string BuildCurrentGridCsv()
        {
            using (DataTable output = CreateGridOutputSnapshot())
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine(string.Join(",", output.Columns.Cast<DataColumn>().Select(column => Csv(column.Caption))));
                foreach (DataRow row in output.Rows) builder.AppendLine(string.Join(",", row.ItemArray.Select(value => Csv(Convert.ToString(value)))));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Every field is quoted with inner quotes doubled, and a field whose first non-space
        /// character is =, +, - or @ gets a leading apostrophe; for example -5 becomes "'-5" and
        /// a"b becomes "a""b".
        /// </summary>
        private static string Csv(string value) { value = value ?? string.Empty; string spreadsheetInspectionValue = value.TrimStart(); if (spreadsheetInspectionValue.Length > 0 && "=+-@".IndexOf(spreadsheetInspectionValue[0]) >= 0) value = "'" + value; return "\"" + value.Replace("\"", "\"\"") + "\""; }

        /// <summary>
        /// A null table or a missing column gives 0, and DBNull cells are skipped; other values
        /// must convert to decimal.
        /// </summary>
        protected decimal SumDecimal(DataTable table, string columnName)
        {
            if (table == null || !table.Columns.Contains(columnName)) return 0m;
            decimal total = 0m;
            foreach (DataRow row in table.Rows) if (row[columnName] != DBNull.Value) total += Convert.ToDecimal(row[columnName]);
            return total;
        }

        /// <summary>
        /// Convert.ToInt32 rounds fractional values to the nearest integer with halves going to the
        /// even one, so 2.5 adds 2 and 3.5 adds 4.
        /// </summary>
        protected int SumInt(DataTable table, string columnName)
        {
            if (table == null || !table.Columns.Contains(columnName)) return 0;
            int total = 0;
            foreach (DataRow row in table.Rows) if (row[columnName] != DBNull.Value) total += Convert.ToInt32(row[columnName]);
            return total;
        }

        /// <summary>
        /// Parses the trimmed text with the current culture and throws InvalidOperationException
        /// with a localized message naming the field instead of returning a flag.
        /// </summary>
        protected int ParseInt(Control input, string fieldName)
        {
            int value;
            if (!int.TryParse(input.Text.Trim(), out value)) throw new InvalidOperationException(string.Format(Present("أدخل قيمة صحيحة في حقل {0}."), Present(fieldName)));
            return value;
        }

        /// <summary>
        /// Zero is accepted; only values below zero throw.
        /// </summary>
        protected int ParseNonNegativeInt(Control input, string fieldName)
        {
            int value = ParseInt(input, fieldName);
            if (value < 0) throw new InvalidOperationException(string.Format(Present("يجب ألا تكون قيمة {0} سالبة."), Present(fieldName)));
            return value;
        }

        /// <summary>
        /// Compares dates only, so a start later in the same day still passes; on failure it sets
        /// the status and returns false instead of throwing.
        /// </summary>
        protected bool TryValidateDateRange(DateTime from, DateTime to)
        {
            if (from.Date <= to.Date) return true;
            UiTheme.SetStatus(StatusLabel, Present("تاريخ البداية يجب أن يسبق تاريخ النهاية أو يساويه."), false);
            return false;
        }

        /// <summary>
        /// Blank input means no value and returns null; zero is valid, while negative or
        /// unparseable input throws.
        /// </summary>
        protected decimal? ParseOptionalMoney(Control input, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(input.Text)) return null;
            decimal value;
            if (!decimal.TryParse(input.Text.Trim(), out value) || value < 0) throw new InvalidOperationException(string.Format(Present("أدخل قيمة مالية صحيحة في حقل {0}."), Present(fieldName)));
            return value;
        }

        /// <summary>
        /// Two decimals with the current culture's separators.
        /// </summary>
        protected string FormatMoney(decimal value) { return value.ToString("N2"); }

        /// <summary>
        /// Static setup that runs before the form theme; columns are generated from the bound table
        /// later, in BindGrid.
        /// </summary>
        private static void ConfigureGrid(DataGridView grid)
        {
            grid.Name = "inventoryDataGrid";
            // Preview and export both use the localized current grid. Keep the
            // content/header direction intact even when the admin workspace is
            // otherwise running in Arabic/RTL mode; otherwise header text may be
            // localized while its columns remain mirrored.
            grid.Tag = UiTheme.PreserveLocalizedGridDirection;
            grid.AccessibleName = "نتائج التقرير";
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BackgroundColor = UiTheme.Surface;
            grid.BorderStyle = BorderStyle.None;
            grid.RowHeadersVisible = false;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 40;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // Auto-size together with wrapping lets long translated headers grow to several lines.
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.PrimaryDark;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = AppFonts.Create(9.75F, FontStyle.Bold);
            grid.DefaultCellStyle.SelectionBackColor = UiTheme.Selection;
            grid.DefaultCellStyle.SelectionForeColor = UiTheme.Text;
            grid.AlternatingRowsDefaultCellStyle.BackColor = UiTheme.AlternateRow;
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
        }

        /// <summary>
        /// Matches on DataPropertyName, falling back to Name, so the test still works after headers
        /// are translated.
        /// </summary>
        private void ApplyQuantityColumnFormats()
        {
            // Direct composite inventory balances are exact decimal storage-unit
            // quantities. Keep every countable screen/export column formatted to
            // three decimals so it can never be silently rounded to a whole unit.
            foreach (DataGridViewColumn column in Grid.Columns)
            {
                string name = string.IsNullOrEmpty(column.DataPropertyName) ? column.Name : column.DataPropertyName;
                switch (name)
                {
                    case "الوارد":
                    case "الصادر":
                    case "صافي الحركة":
                    case "الرصيد قبل":
                    case "الرصيد بعد":
                    case "إجمالي الوارد":
                    case "إجمالي الصادر":
                    case "الصادر خلال الفترة":
                    case "الوارد خلال الفترة":
                    case "الكمية الحالية":
                        // The selected format still removes insignificant zeros,
                        // so exact integers remain compact while decimal batches
                        // are no longer presented as whole packages.
                        column.DefaultCellStyle.Format = "#,##0.###";
                        break;
                }
            }
        }

        /// <summary>
        /// Chooses a date or two-decimal format from the value type or Arabic header substrings;
        /// the date test runs first, so a header that matches both gets the date format.
        /// </summary>
        private void FormatGridColumns()
        {
            foreach (DataGridViewColumn column in Grid.Columns)
            {
                if (column.ValueType == typeof(DateTime) || column.HeaderText.Contains("تاريخ") || column.HeaderText.Contains("آخر"))
                    column.DefaultCellStyle.Format = column.HeaderText == "التاريخ" ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd";
                else if (column.ValueType == typeof(decimal) || column.HeaderText.Contains("قيمة") || column.HeaderText.Contains("تكلفة") || column.HeaderText.Contains("سعر") || column.HeaderText.Contains("معدل"))
                    column.DefaultCellStyle.Format = "N2";
            }
        }

        /// <summary>
        /// Translates string cells only when painting in left-to-right mode, so the bound table
        /// keeps its Arabic values; FormattingApplied is set only when the text actually changed.
        /// </summary>
        private void FormatSystemInventoryValue(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (!leftToRight || e.RowIndex < 0 || e.ColumnIndex < 0 || !(e.Value is string)) return;
            string raw = (string)e.Value;
            string column = Grid.Columns[e.ColumnIndex].DataPropertyName;
            string translated = PresentInventoryValue(column, raw);
            if (string.Equals(translated, raw, StringComparison.Ordinal)) return;
            e.Value = translated;
            e.FormattingApplied = true;
        }

        /// <summary>
        /// Translates a whole value only in the status, batch status, category and alert-type
        /// columns, and in the unit column only for that one value; the details column is handled
        /// by the sentence matching below.
        /// </summary>
        private string PresentInventoryValue(string column, string raw)
        {
            if (!leftToRight || raw == null) return raw;
            if (column == "الحالة" || column == "حالة التشغيلة" || column == "التصنيف" || column == "نوع التنبيه" || (column == "الوحدة" && raw == "الرصيد الرئيسي")) return Present(raw);
            if (column != "التفاصيل") return raw;
            foreach (string reason in new[] { "الصنف منتهي الصلاحية ولا يجب صرفه.", "الصنف يقترب من تاريخ الانتهاء ضمن فترة التنبيه.", "الكمية الحالية عند حد إعادة الطلب أو أقل منه." })
            {
                if (raw == reason) return Present(reason);
                // A known reason followed by the Arabic batch marker keeps the batch text as it is
                // and swaps the marker for " Lot: ", so reason + marker + "B-17" becomes the
                // translated reason + " Lot: B-17".
                if (raw.StartsWith(reason + " التشغيلة: ", StringComparison.Ordinal)) return Present(reason) + " Lot: " + raw.Substring(reason.Length + " التشغيلة: ".Length);
            }
            return raw;
        }

        /// <summary>
        /// Headers are rebuilt from the Arabic property names each time, so switching direction
        /// back and forth never translates translated text.
        /// </summary>
        private void ApplyGridPresentation()
        {
            foreach (DataGridViewColumn column in Grid.Columns)
            {
                string propertyName = string.IsNullOrWhiteSpace(column.DataPropertyName) ? column.Name : column.DataPropertyName;
                if (!string.IsNullOrWhiteSpace(propertyName)) column.HeaderText = Present(propertyName);
                if (!leftToRight) continue;
                // English inventory, batch, adjustment and supplier reports are
                // much longer than Arabic and must not be hard-clamped to a
                // column width that was calibrated for Arabic headers.
                Font headerFont = column.HeaderCell.InheritedStyle.Font ?? Grid.Font;
                // The widest single word is measured because headers wrap at spaces, slashes and
                // line breaks, so one word is the narrowest width that avoids breaking a word.
                int widest = column.HeaderText.Split(new[] { ' ', '/', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(word => TextRenderer.MeasureText(word, headerFont).Width)
                    .DefaultIfEmpty(0)
                    .Max();
                // Math.Max only raises the minimum, so a width widened for English stays in place
                // after switching back to Arabic.
                column.MinimumWidth = Math.Max(column.MinimumWidth, widest + 24);
            }
        }

        /// <summary>
        /// Builds one summary card: a bold value on top and a muted title below, placed by hand so
        /// the title has room for two lines.
        /// </summary>
        private Control CreateMetricCard(string title, string value)
        {
            AntdUI.Panel card = DesktopComponents.Card("inventoryMetricCard");
            // The Arabic title is stored in Tag so ApplyMetricPresentation can translate it again
            // later.
            card.Tag = title;
            card.Width = 220;
            card.Height = 96;
            card.Padding = new Padding(10, 8, 10, 8);
            card.Margin = new Padding(6, 0, 6, 0);
            card.Radius = 12;
            card.Shadow = 0;
            card.BackColor = UiTheme.Surface;
            card.AccessibleRole = AccessibleRole.StaticText;

            BusinessValueLabel valueLabel = new BusinessValueLabel
            {
                Name = "inventoryMetricValue",
                Text = value,
                RightToLeft = RightToLeft.No,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = AppFonts.Create(13F, FontStyle.Bold),
                ForeColor = UiTheme.Primary,
                BackColor = UiTheme.Surface
            };
            Label titleLabel = new Label
            {
                Name = "inventoryMetricTitle",
                Text = Present(title),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = AppFonts.Create(10F),
                ForeColor = UiTheme.MutedText,
                BackColor = UiTheme.Surface
            };
            card.Controls.Add(titleLabel);
            card.Controls.Add(valueLabel);
            // Fixed layout inside the 96-pixel card: 8 padding, 32 for the value, 4 gap, 44 for
            // the title and 8 padding; it reruns on resize and layout because ReflowTopPanels
            // changes card widths.
            Action layout = () =>
            {
                int contentWidth = Math.Max(1, card.ClientSize.Width - 20);
                valueLabel.SetBounds(10, 8, contentWidth, 32);
                titleLabel.SetBounds(10, 44, contentWidth, 44);
            };
            card.SizeChanged += (sender, args) => layout();
            card.Layout += (sender, args) => layout();
            layout();
            ApplyMetricPresentation(card);
            return card;
        }

        /// <summary>
        /// Cards without both named labels are left untouched; the accessible name joins the title
        /// and value so a screen reader reads them together.
        /// </summary>
        private void ApplyMetricPresentation(Control card)
        {
            Label title = card.Controls["inventoryMetricTitle"] as Label;
            Label value = card.Controls["inventoryMetricValue"] as Label;
            if (title == null || value == null) return;
            title.Text = Present(Convert.ToString(card.Tag));
            title.TextAlign = value.TextAlign = ContentAlignment.MiddleCenter;
            value.RightToLeft = RightToLeft.No;
            title.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            title.ForeColor = UiTheme.MutedText;
            value.ForeColor = UiTheme.Primary;
            title.BackColor = value.BackColor = card.BackColor = UiTheme.Surface;
            card.AccessibleName = title.Text + ": " + value.Text;
            title.AccessibleName = title.Text;
            value.AccessibleName = value.Text;
        }
        /// <summary>
        /// Restores the inventory colours first, then re-localizes and reapplies the quantity
        /// formats.
        /// </summary>
        internal void RestoreInventorySharedAppearance()
        {
            // Repaint this inventory screen back to the inventory theme before
            // re-localizing it.
            ApplyInventoryDataVisualTheme();
            ApplyInventoryPresentation(leftToRight);
            ApplyQuantityColumnFormats();
        }

        /// <summary>
        /// Called from the constructor after the generic theme, so these strip and header colours
        /// take precedence over the generic ones.
        /// </summary>
        private void ApplyInventoryDataVisualTheme()
        {
            BackColor = UiTheme.Background;
            Panel header = Controls.Find("inventoryDataHeader", true).FirstOrDefault() as Panel;
            Label title = Controls.Find("inventoryDataTitle", true).FirstOrDefault() as Label;
            if (header != null)
            {
                header.BackColor = ScreenChrome.HeaderBackground;
                ScreenChrome.Relayout(header);
            }
            if (title != null) title.ForeColor = UiTheme.Text;
            FilterPanel.BackColor = UiTheme.SurfaceVariant;
            SummaryPanel.BackColor = UiTheme.Background;
            StatusLabel.BackColor = UiTheme.SurfaceVariant;
            StatusLabel.ForeColor = UiTheme.MutedText;
        }
    }
}
