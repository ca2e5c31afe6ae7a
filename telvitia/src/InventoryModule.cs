/*
 * Builds the inventory hub window: a header, two page tabs, a grid of action tiles and a footer
 * with a close button. Clicking a tab sets activePage, restyles both tabs and re-renders the tiles
 * for that page. Each tile either opens a modal child form or starts a stock operation, which
 * checks permission and the operating mode again. The grid takes its columns, rows and padding
 * from its current size, the DPI and the widest tile title, and its resize handler rebuilds the
 * tiles only when the column count changes. A helper binds a medicine combo box to a table, and a
 * small immutable type holds title/value pairs.
 */
using PharmacyManagement.Domain;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    // Inventory Management Home Form
    public class InventoryHomeForm : Form
    {
        /// <summary>
        /// Column count used by the last RenderPage; the grid's resize handler compares against it
        /// to decide between a full re-render and a row-only update.
        /// </summary>
        private int renderedTileColumns;
        private Panel header;
        private Label titleLabel;
        private AntdUI.Button closeButton;
        private FlowLayoutPanel tabs;
        private FlowLayoutPanel actionFooter;
        private TableLayoutPanel tileGrid;
        /// <summary>
        /// One-based page index: 1 shows the monitoring and report tiles, and any other value shows
        /// the stock-operation tiles.
        /// </summary>
        private int activePage = 1;

        public InventoryHomeForm()
        {
            // Must run first because every later step dereferences header, titleLabel, tabs and
            // tileGrid, which are created here.
            InitializeComponent();

            // Double-buffered user painting reduces flicker while the tile grid is torn down and
            // rebuilt on resize.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            UpdateStyles();

            Text = "المخزون";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1200, 760);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;

            // The shared theme runs before the inventory-specific colours so that
            // ApplyInventoryVisualTheme can override what it set.
            UiTheme.Apply(this);
            ApplyInventoryVisualTheme();
            // Runs after Size is assigned so the 1200x760 request can be clamped to the monitor
            // the form is on.
            FitToWorkingArea();

            ScreenChrome.Apply(
                this,
                header,
                titleLabel,
                null,
                0,
                true,
                AppIcon.Medicine,
                "متابعة المخزون والحركات والتقارير",
                "Monitor stock, movements and reports");

            closeButton.Click += (s, e) =>
                Close();

            tabs.Resize += (s, e) =>
                AlignTabsRight();

            // The padding is recomputed first because GetTileColumnCount subtracts
            // tileGrid.Padding; comparing before the update would use the previous width budget.
            tileGrid.Resize += (s, e) =>
            {
                UpdateTileGridDensity();

                // A different column count changes every tile's cell position, so the whole page
                // is rebuilt; otherwise only the row heights need to follow the new height.
                if (GetTileColumnCount() != renderedTileColumns &&
                    !tileGrid.IsDisposed)
                {
                    RenderPage();
                    return;
                }

                if (!tileGrid.IsDisposed)
                {
                    UpdateTileGridRows();
                }
            };

            Load += (s, e) =>
                AlignTabsRight();

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Close();
                }
            };

            // Layout is suspended so that creating the tabs and tiles triggers one layout pass
            // instead of one per added control.
            SuspendLayout();
            BuildTabs();
            RenderPage();
            ResumeLayout(true);
        }

        /// <summary>
        /// Limits the form to the screen's working area. Example: with a 1366x728 working area, the
        /// minimum becomes 760x560 and the 1200x760 request becomes 1200x728. On a screen smaller
        /// than 760x560, the minimum shrinks to the screen size.
        /// </summary>
        private void FitToWorkingArea()
        {
            Rectangle workingArea =
                Screen.FromControl(this).WorkingArea;

            MaximumSize = workingArea.Size;
            MinimumSize = new Size(
                Math.Min(760, workingArea.Width),
                Math.Min(560, workingArea.Height));

            int width = Math.Min(
                Math.Max(Width, MinimumSize.Width),
                workingArea.Width);
            int height = Math.Min(
                Math.Max(Height, MinimumSize.Height),
                workingArea.Height);

            Size = new Size(width, height);
        }

        private void ApplyInventoryVisualTheme()
        {
            BackColor = UiTheme.Background;
            header.BackColor = ScreenChrome.HeaderBackground;
            tabs.BackColor = UiTheme.Background;
            tileGrid.BackColor = UiTheme.Background;
            tileGrid.AutoScroll = true;

            actionFooter.BackColor = UiTheme.Surface;
            // The footer's RightToLeft is switched off and its FlowDirection is set explicitly, so
            // button order follows UiDirection rather than being mirrored again by the form's
            // inherited right-to-left layout.
            actionFooter.RightToLeft = RightToLeft.No;
            actionFooter.FlowDirection =
                UiDirection.IsLeftToRight
                    ? FlowDirection.LeftToRight
                    : FlowDirection.RightToLeft;

            titleLabel.TextAlign =
                UiDirection.IsLeftToRight
                    ? ContentAlignment.MiddleLeft
                    : ContentAlignment.MiddleRight;

            closeButton.AccessibleName = "إغلاق مركز المخزون";
            DesktopComponents.StyleOutlinedFooterAction(
                closeButton,
                false);
        }

        /// <summary>
        /// Creates the two tab buttons only when the panel does not already hold exactly two
        /// controls, which is true on the first call. Later calls, from tab clicks, only restyle
        /// the existing buttons.
        /// </summary>
        private void BuildTabs()
        {
            tabs.SuspendLayout();

            try
            {
                if (tabs.Controls.Count != 2)
                {
                    Control[] oldTabs =
                        tabs.Controls.Cast<Control>().ToArray();

                    // Clearing Controls does not dispose the removed controls in WinForms, so they
                    // are copied out first and disposed explicitly.
                    tabs.Controls.Clear();

                    foreach (Control oldTab in oldTabs)
                    {
                        oldTab.Dispose();
                    }

                    for (int page = 1; page <= 2; page++)
                    {
                        // A for-loop variable is shared by every iteration, so without this copy
                        // each click handler would see the final value 3 instead of its own page.
                        int targetPage = page;

                        AccessibleAntdButton tab =
                            new AccessibleAntdButton
                            {
                                Name = "inventoryPageTab" + page.ToString(),
                                Width = 190,
                                Height = 46,
                                Cursor = Cursors.Hand,
                                Font = AppFonts.Create(10.5f, FontStyle.Bold),
                                BorderWidth = 1f,
                                BackHover = UiTheme.Selection,
                                ForeHover = UiTheme.Text,
                                Radius = DesktopDesignTokens.ActionRadius(46),
                                TextAlign = ContentAlignment.MiddleCenter,
                                AccessibleRole = AccessibleRole.PageTab,
                                TabStop = true,
                                TabIndex = page - 1
                            };

                        tab.Click += (s, e) =>
                        {
                            // Clicking the tab that is already active does nothing, which avoids
                            // rebuilding the tiles for no change.
                            if (activePage == targetPage)
                            {
                                return;
                            }

                            activePage = targetPage;
                            BuildTabs();
                            RenderPage();
                        };

                        tabs.Controls.Add(tab);
                    }
                }

                // Tabs are looked up by position, so the tab at index 0 is page 1 and the tab at
                // index 1 is page 2; this depends on the insertion order above.
                for (int page = 1; page <= 2; page++)
                {
                    ApplyTabState(
                        tabs.Controls[page - 1] as AntdUI.Button,
                        page);
                }

                AlignTabsRight();
            }
            finally
            {
                tabs.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Styles one tab for whether it is the active page. The accessible description starts with
        /// a "current tab" prefix only for the active tab, and both the prefix and the page
        /// description switch language with UiDirection.
        /// </summary>
        private void ApplyTabState(
            AntdUI.Button button,
            int page)
        {
            bool active = page == activePage;

            button.Text = UiLanguageCatalog.GetDisplayText(
                GetPageTitle(page));
            button.AccessibleName = button.Text;
            button.RightToLeft =
                UiDirection.IsLeftToRight
                    ? RightToLeft.No
                    : RightToLeft.Yes;
            button.DefaultBack = active ? UiTheme.SurfaceVariant : UiTheme.Surface;
            button.BackColor = active ? UiTheme.SurfaceVariant : UiTheme.Surface;
            button.ForeColor = active ? UiTheme.Text : UiTheme.MutedText;
            button.DefaultBorderColor = active ? UiTheme.Primary : UiTheme.Border;

            string currentText =
                active
                    ? (UiDirection.IsLeftToRight ? "Current tab. " : "التبويب الحالي. ")
                    : string.Empty;

            string pageDescription =
                page == 1
                    ? (UiDirection.IsLeftToRight
                        ? "Open reports, stock counts and alerts."
                        : "عرض التقارير والجرد والتنبيهات وحركات المخزون.")
                    : (UiDirection.IsLeftToRight
                        ? "Open stock balance, receipts and issues."
                        : "عرض عمليات الرصيد الافتتاحي والتوريد والصرف.");

            button.AccessibleDescription =
                currentText + pageDescription;
        }

        /// <summary>
        /// Every page number other than 1 gets the stock-operations title, matching GetPageTiles,
        /// which also treats any page other than 1 as the second page.
        /// </summary>
        private static string GetPageTitle(int page)
        {
            if (page != 1)
            {
                return "عمليات المخزون";
            }

            return "المتابعة والتقارير";
        }

        /// <summary>
        /// Re-applied on every resize and on Load, so the flow direction and padding still follow
        /// UiDirection even if something else changed them.
        /// </summary>
        private void AlignTabsRight()
        {
            tabs.FlowDirection =
                UiDirection.IsLeftToRight
                    ? FlowDirection.LeftToRight
                    : FlowDirection.RightToLeft;
            tabs.RightToLeft = RightToLeft.No;
            tabs.Padding = new Padding(28, 10, 28, 0);
        }

        /// <summary>
        /// Rebuilds the grid for activePage. It disposes the old tiles, recalculates the padding
        /// and then the column count, and gives each column an equal percentage. It sets fixed row
        /// heights and places tile i at column i % columns, row i / columns. Example: 6 tiles in 3
        /// columns fill 2 rows; 4 tiles in 3 columns leave the second row with one tile.
        /// </summary>
        private void RenderPage()
        {
            tileGrid.SuspendLayout();

            try
            {
                Control[] oldTiles =
                    tileGrid.Controls.Cast<Control>().ToArray();

                tileGrid.Controls.Clear();

                foreach (Control oldTile in oldTiles)
                {
                    oldTile.Dispose();
                }

                InventoryTile[] tiles = GetPageTiles(activePage);

                // The padding has to be updated before the column count is read, because
                // GetTileColumnCount subtracts the current padding from the width.
                UpdateTileGridDensity();

                int columns = GetTileColumnCount();
                // Recorded so the resize handler can tell whether a later width change alters the
                // column layout.
                renderedTileColumns = columns;

                tileGrid.ColumnCount = columns;
                tileGrid.ColumnStyles.Clear();

                for (int column = 0; column < columns; column++)
                {
                    tileGrid.ColumnStyles.Add(
                        new ColumnStyle(
                            SizeType.Percent,
                            100f / columns));
                }

                int rows = Math.Max(
                    1,
                    (int)Math.Ceiling((double)tiles.Length / columns));

                ConfigureTileGridRows(rows);

                for (int index = 0; index < tiles.Length; index++)
                {
                    tileGrid.Controls.Add(
                        CreateTile(tiles[index]),
                        index % columns,
                        index / columns);
                }
            }
            finally
            {
                tileGrid.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Centres the tiles by growing the padding once the grid is wider or taller than the tile
        /// block needs. Example at 96 DPI with a width of 1500: the side padding is max(28, (1500 -
        /// 1260) / 2) = 120. Returns early while the grid has no client area, such as before it is
        /// first shown.
        /// </summary>
        private void UpdateTileGridDensity()
        {
            if (tileGrid.ClientSize.Width <= 0 ||
                tileGrid.ClientSize.Height <= 0)
            {
                return;
            }

            int horizontalPadding = Math.Max(
                Scale(tileGrid, 28),
                (tileGrid.ClientSize.Width - Scale(tileGrid, 1260)) / 2);

            // When the vertical scroll bar is visible, ClientSize already excludes it; when it is
            // hidden, its width is reserved anyway. This keeps the column count from changing just
            // because a scroll bar appears or disappears.
            int scrollBarWidth =
                tileGrid.VerticalScroll.Visible
                    ? 0
                    : SystemInformation.VerticalScrollBarWidth;

            int availableWidth = Math.Max(
                1,
                tileGrid.ClientSize.Width - horizontalPadding * 2 - scrollBarWidth);

            int columns = GetTileColumnCount(availableWidth);

            // Integer ceiling division, never below 1. Example: 6 tiles in 2 columns give (6 + 1)
            // / 2 = 3 rows.
            int rows = Math.Max(
                1,
                (GetPageTiles(activePage).Length + columns - 1) / columns);

            // Row height is capped at 228 scaled and floored at the tallest title's needs, so the
            // minimum wins on short windows. The grid then scrolls instead of squeezing the tiles.
            int rowHeight = Math.Max(
                GetMinimumTileRowHeight(),
                Math.Min(
                    Scale(tileGrid, 228),
                    (tileGrid.ClientSize.Height - Scale(tileGrid, 52)) / rows));

            // Leftover height is split above and below the rows, with at least 24 scaled pixels on
            // each side.
            int verticalPadding = Math.Max(
                Scale(tileGrid, 24),
                (tileGrid.ClientSize.Height - rows * rowHeight) / 2);

            Padding padding = new Padding(
                horizontalPadding,
                verticalPadding,
                horizontalPadding,
                verticalPadding);

            // Assigned only when the value differs, because setting Padding triggers a layout even
            // when the value is equal.
            if (tileGrid.Padding != padding)
            {
                tileGrid.Padding = padding;
            }
        }

        /// <summary>
        /// Recomputes the row count from the tiles already in the grid and the last rendered column
        /// count. It does nothing before the first render, when renderedTileColumns is still 0.
        /// </summary>
        private void UpdateTileGridRows()
        {
            if (renderedTileColumns <= 0)
            {
                return;
            }

            int rows = Math.Max(
                1,
                (int)Math.Ceiling((double)tileGrid.Controls.Count / renderedTileColumns));

            ConfigureTileGridRows(rows);
        }

        /// <summary>
        /// Applies fixed row heights and a scroll minimum that matches them. Example at 96 DPI: a
        /// client height of 600 with 48 of vertical padding and 2 rows gives 552 / 2 = 276, which
        /// is capped to 228 and then raised to the minimum row height if that is larger.
        /// </summary>
        private void ConfigureTileGridRows(int rows)
        {
            rows = Math.Max(1, rows);

            int availableHeight = Math.Max(
                0,
                tileGrid.ClientSize.Height - tileGrid.Padding.Vertical);

            int rowHeight = Math.Max(
                GetMinimumTileRowHeight(),
                Math.Min(
                    Scale(tileGrid, 228),
                    availableHeight / rows));

            tileGrid.RowCount = rows;
            tileGrid.RowStyles.Clear();

            for (int row = 0; row < rows; row++)
            {
                tileGrid.RowStyles.Add(
                    new RowStyle(
                        SizeType.Absolute,
                        rowHeight));
            }

            tileGrid.AutoScroll = true;
            // The minimum scroll height is the padding plus all rows, so when the rows exceed the
            // visible height a vertical scroll bar appears instead of the tiles being clipped.
            tileGrid.AutoScrollMinSize = new Size(
                0,
                tileGrid.Padding.Vertical + rows * rowHeight);
        }

        /// <summary>
        /// Finds the tallest title when wrapped to the tile's text width, which is the minimum tile
        /// width minus 100 scaled (at least 96). It returns that height plus 104 scaled for the
        /// icon and margins, and never less than 144 scaled.
        /// </summary>
        private int GetMinimumTileRowHeight()
        {
            int textWidth = Math.Max(
                Scale(tileGrid, 96),
                GetMinimumTileWidth() - Scale(tileGrid, 100));

            using (Font font = AppFonts.Create(12f, FontStyle.Bold))
            {
                // DefaultIfEmpty keeps Max from throwing if a page has no tiles; an empty string
                // then measures the height of a single line.
                int textHeight = GetPageTiles(activePage)
                    .Select(tile => UiLanguageCatalog.GetDisplayText(tile.Title))
                    .DefaultIfEmpty(string.Empty)
                    .Max(text => TextRenderer.MeasureText(
                        text ?? string.Empty,
                        font,
                        new Size(textWidth, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height);

                return Math.Max(
                    Scale(tileGrid, 144),
                    textHeight + Scale(tileGrid, 104));
            }
        }

        private int GetTileColumnCount()
        {
            int scrollBarWidth =
                tileGrid.VerticalScroll.Visible
                    ? 0
                    : SystemInformation.VerticalScrollBarWidth;

            int availableWidth = Math.Max(
                1,
                tileGrid.ClientSize.Width - tileGrid.Padding.Horizontal - scrollBarWidth);

            return GetTileColumnCount(availableWidth);
        }

        /// <summary>
        /// At least one column and at most three, otherwise as many as fit the minimum tile width.
        /// Example: with a 1000 px width and 320 px tiles, 1000 / 320 = 3; with 700 px it is 2;
        /// with 300 px it is 1.
        /// </summary>
        private int GetTileColumnCount(int availableWidth)
        {
            return Math.Min(
                3,
                Math.Max(1, availableWidth / GetMinimumTileWidth()));
        }

        /// <summary>
        /// Measures each title on one line without padding; the widest title plus 132 scaled sets
        /// the tile width, which is never less than 320 scaled.
        /// </summary>
        private int GetMinimumTileWidth()
        {
            using (Font font = AppFonts.Create(12f, FontStyle.Bold))
            {
                int textWidth = GetPageTiles(activePage)
                    .Select(tile => UiLanguageCatalog.GetDisplayText(tile.Title))
                    .DefaultIfEmpty(string.Empty)
                    .Max(text => TextRenderer.MeasureText(
                        text ?? string.Empty,
                        font,
                        Size.Empty,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);

                return Math.Max(
                    Scale(tileGrid, 320),
                    textWidth + Scale(tileGrid, 132));
            }
        }

        /// <summary>
        /// Converts a value at 96 DPI to the control's DPI, rounded and never below 1. DPI values
        /// below 96 are treated as 96, so the result never shrinks. Example: 28 at 144 DPI gives
        /// 42.
        /// </summary>
        private static int Scale(
            Control control,
            int logicalValue)
        {
            return Math.Max(
                1,
                (int)Math.Round(logicalValue * Math.Max(96, ControlDpi.Of(control)) / 96d));
        }

        /// <summary>
        /// Returns a new array on every call; the size helpers call this repeatedly for measuring.
        /// Child forms are created only when a tile's Open delegate runs, not when the array is
        /// built.
        /// </summary>
        private InventoryTile[] GetPageTiles(int page)
        {
            if (page == 1)
            {
                return new InventoryTile[]
                {
                    new InventoryTile(
                        "كشف جرد المخزن",
                        AppIcon.Database,
                        () => ShowChild(new InventoryStockReportForm(false))),

                    new InventoryTile(
                        "جرد التشغيلات والصلاحيات",
                        AppIcon.Database,
                        () => ShowChild(new InventoryStockReportForm(true))),

                    new InventoryTile(
                        "حركة صنف محددة",
                        AppIcon.Refresh,
                        () => ShowChild(new InventoryMovementForm())),

                    new InventoryTile(
                        "تقرير إجمالي حركة الصنف",
                        AppIcon.Report,
                        () => ShowChild(new InventoryMovementSummaryForm())),

                    new InventoryTile(
                        "تسوية المخزون",
                        AppIcon.Settings,
                        () => OpenStockOperation(InventoryOperationMode.Adjustment),
                        AppOperation.PostInventoryOperation),

                    new InventoryTile(
                        "تنبيهات المخزون",
                        AppIcon.Compliance,
                        () => ShowChild(new InventoryAlertsForm()))
                };
            }

            // Every tile on this page except turnover opens through OpenStockOperation and carries
            // PostInventoryOperation, so CreateTile greys them out when that permission is
            // missing.
            return new InventoryTile[]
            {
                new InventoryTile(
                    "مخزون أول المدة",
                    AppIcon.Database,
                    () => OpenStockOperation(InventoryOperationMode.OpeningStock),
                    AppOperation.PostInventoryOperation),

                new InventoryTile(
                    "التوريد المخزني",
                    AppIcon.Add,
                    () => OpenStockOperation(InventoryOperationMode.Receipt),
                    AppOperation.PostInventoryOperation),

                new InventoryTile(
                    "الصرف المخزني",
                    AppIcon.Sale,
                    () => OpenStockOperation(InventoryOperationMode.Issue),
                    AppOperation.PostInventoryOperation),

                new InventoryTile(
                    "معدل الدوران والركود للأصناف",
                    AppIcon.Refresh,
                    () => ShowChild(new InventoryTurnoverForm()))
            };
        }

        /// <summary>
        /// Tiles without permission still run Open when clicked, so the permission is checked again
        /// here before anything else. After that, the legacy-mode check blocks the manual operation
        /// with a notice whose second sentence depends on the mode. Receipt and opening stock point
        /// to purchase invoices, and the other modes point to documented batch operations.
        /// </summary>
        private void OpenStockOperation(InventoryOperationMode mode)
        {
            if (!PermissionService.EnsureAllowed(
                    AppOperation.PostInventoryOperation,
                    this))
            {
                return;
            }

            try
            {
                if (!InventoryService.IsLegacyManualStockOperationAllowed())
                {
                    AppNotifications.Show(
                        this,
                        "الوضع التجاري يمنع تعديل الرصيد المجمع مباشرة حتى تبقى كميات الدفعات والقيود متطابقة. " + (
                            mode == InventoryOperationMode.Receipt ||
                            mode == InventoryOperationMode.OpeningStock
                                ? "أدخل الكميات عبر فاتورة مشتريات معتمدة."
                                : "استخدم عملية تجارية موثقة للدفعات؛ هذه الحركة اليدوية غير متاحة."),
                        "عمليات المخزون",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                ShowChild(
                    new InventoryOperationForm(mode));
            }
            catch (Exception exception)
            {
                UiTheme.ShowOperationIssue(
                    this,
                    "فتح عملية المخزون",
                    exception);
            }
        }

        /// <summary>
        /// A tile is allowed when it needs no operation or when the permission service allows that
        /// operation. Disallowed tiles get a muted look, a "No" cursor, an extra line under the
        /// title saying permission is required, and an accessible description naming the missing
        /// permission.
        /// </summary>
        private Control CreateTile(
            InventoryTile tile)
        {
            bool allowed =
                !tile.Operation.HasValue ||
                PermissionService.CanExecute(
                    tile.Operation.Value);

            AccessibleAntdButton button =
                new AccessibleAntdButton
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(
                        Scale(tileGrid, 18),
                        Scale(tileGrid, 14),
                        Scale(tileGrid, 18),
                        Scale(tileGrid, 14)),
                    Type = AntdUI.TTypeMini.Default,
                    DefaultBack = allowed ? UiTheme.Surface : UiTheme.SurfaceVariant,
                    BackColor = allowed ? UiTheme.Surface : UiTheme.SurfaceVariant,
                    ForeColor = allowed ? UiTheme.Text : UiTheme.MutedText,
                    Cursor = allowed ? Cursors.Hand : Cursors.No,
                    RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes,
                    Text =
                        UiLanguageCatalog.GetDisplayText(tile.Title) +
                        (allowed
                            ? string.Empty
                            : Environment.NewLine + UiLanguageCatalog.GetDisplayText("صلاحية مطلوبة")),
                    Font = AppFonts.Create(12, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter,
                    IconSvg = OutlinedIcons.Svg(tile.Icon, !UiDirection.IsLeftToRight),
                    IconPosition = AntdUI.TAlignMini.Top,
                    IconSize = new Size(40, 40),
                    IconGap = 0.45f,
                    BorderWidth = 1f,
                    DefaultBorderColor = UiTheme.Border,
                    BackHover = null,
                    ForeHover = allowed ? UiTheme.Text : UiTheme.MutedText,
                    AccessibleName = UiLanguageCatalog.GetDisplayText(tile.Title),
                    AccessibleRole = AccessibleRole.PushButton,
                    AccessibleDescription =
                        allowed
                            ? (UiDirection.IsLeftToRight ? "Open " : "فتح ") + UiLanguageCatalog.GetDisplayText(tile.Title)
                            : (UiDirection.IsLeftToRight ? "Permission required: " : "لا تملك صلاحية ") + UiLanguageCatalog.GetDisplayText(PermissionService.GetArabicName(tile.Operation.Value)),
                    TabStop = true
                };

            button.Click += (s, e) =>
                tile.Open();

            // Tiles start without a final size because they are docked to fill a cell, so the
            // content is fitted again each time the cell resizes them.
            button.SizeChanged += (_, __) =>
                FitTileContent(button);

            FitTileContent(button);

            return button;
        }

        /// <summary>
        /// Switches a tile to a compact form below 120 scaled pixels of height: a 10 pt font and a
        /// 24 px icon beside the text. Otherwise it uses a 12 pt font, a top icon, and an icon size
        /// of a third of the smaller side, clamped to 32–42. Example at 96 DPI for a 300x180 tile:
        /// 180 / 3 = 60, clamped to 42.
        /// </summary>
        private static void FitTileContent(AntdUI.Button button)
        {
            if (button == null ||
                button.IsDisposed ||
                button.ClientSize.Width <= 0 ||
                button.ClientSize.Height <= 0)
            {
                return;
            }

            bool compact =
                button.ClientSize.Height <
                Scale(button, 120);
            float fontSize = compact ? 10f : 12f;

            // The font is replaced only when the size actually changes, so repeated SizeChanged
            // events do not keep creating font objects.
            if (Math.Abs(
                    button.Font.SizeInPoints -
                    fontSize) > 0.1f)
            {
                button.Font = AppFonts.Create(
                    fontSize,
                    FontStyle.Bold);
            }

            button.IconPosition =
                compact
                    ? (UiDirection.IsLeftToRight
                        ? AntdUI.TAlignMini.Left
                        : AntdUI.TAlignMini.Right)
                    : AntdUI.TAlignMini.Top;

            int iconSize =
                compact
                    ? Scale(button, 24)
                    : Math.Max(
                        Scale(button, 32),
                        Math.Min(
                            Scale(button, 42),
                            Math.Min(
                                button.ClientSize.Width,
                                button.ClientSize.Height) / 3));

            button.IconSize = new Size(
                iconSize,
                iconSize);
            button.Radius = 12;
        }

        /// <summary>
        /// Shows the child form modally over this window and disposes it once the dialog closes, so
        /// each tile click uses a fresh form instance.
        /// </summary>
        private void ShowChild(
            Form form)
        {
            using (form)
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Sets the initial colours, sizes and a fixed 3x2 grid; the theme methods and RenderPage
        /// later replace most of these. Docked controls are laid out in reverse order of addition,
        /// so the fill grid is added first and takes the space left between the header and tabs at
        /// the top and the footer at the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            header = new Panel();
            titleLabel = new Label();
            closeButton = DesktopComponents.Action(
                "closeButton",
                "إغلاق",
                AppIcon.Close,
                false);
            tabs = new FlowLayoutPanel();
            actionFooter = new FlowLayoutPanel();
            tileGrid = new TableLayoutPanel();

            header.SuspendLayout();
            SuspendLayout();

            header.BackColor = Color.FromArgb(18, 88, 76);
            header.Controls.Add(titleLabel);
            header.Dock = DockStyle.Top;
            header.Height = 84;
            header.Name = "header";

            titleLabel.Dock = DockStyle.Fill;
            titleLabel.Font = AppFonts.Create(19f, FontStyle.Bold);
            titleLabel.ForeColor = Color.White;
            titleLabel.Name = "titleLabel";
            titleLabel.Padding = new Padding(24, 0, 24, 0);
            titleLabel.Text = "نظام المخزون";
            titleLabel.TextAlign = ContentAlignment.MiddleCenter;

            actionFooter.Name = "inventoryHomeFooter";
            actionFooter.Dock = DockStyle.Bottom;
            actionFooter.Height = 64;
            actionFooter.Padding = new Padding(18, 10, 18, 10);
            actionFooter.WrapContents = false;
            closeButton.Size = new Size(132, 44);
            actionFooter.Controls.Add(closeButton);

            tabs.BackColor = Color.FromArgb(245, 236, 220);
            tabs.Dock = DockStyle.Top;
            tabs.FlowDirection = FlowDirection.RightToLeft;
            tabs.Height = 62;
            tabs.Name = "tabs";
            tabs.Padding = new Padding(28, 10, 28, 0);
            tabs.RightToLeft = RightToLeft.Yes;
            tabs.WrapContents = false;

            tileGrid.BackColor = Color.FromArgb(143, 170, 190);
            tileGrid.ColumnCount = 3;
            tileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            tileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            tileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334f));
            tileGrid.Dock = DockStyle.Fill;
            tileGrid.Name = "tileGrid";
            tileGrid.Padding = new Padding(28, 24, 28, 28);
            tileGrid.RightToLeft = RightToLeft.Yes;
            tileGrid.RowCount = 2;
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            tileGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            ClientSize = new Size(1140, 760);
            Controls.Add(tileGrid);
            Controls.Add(actionFooter);
            Controls.Add(tabs);
            Controls.Add(header);
            Name = "InventoryHomeForm";
            RightToLeft = RightToLeft.Yes;

            header.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Immutable description of one tile. A null Operation means the tile needs no permission
        /// and is always rendered as enabled.
        /// </summary>
        private sealed class InventoryTile
        {
            public InventoryTile(
                string title,
                AppIcon icon,
                Action open,
                AppOperation? operation = null)
            {
                Title = title;
                Icon = icon;
                Open = open;
                Operation = operation;
            }

            public string Title { get; }
            public AppIcon Icon { get; }
            public Action Open { get; }
            public AppOperation? Operation { get; }
        }
    }

    /// <summary>
    /// Helper for combo boxes that list medicines: each entry shows the table's DisplayName column
    /// and uses its MedName column as the value.
    /// </summary>
    internal static class InventoryMedicineSelection
    {
        internal static void Bind(
            ComboBox selector,
            DataTable medicines)
        {
            // The old data source is detached before the display and value members change, so they
            // are not re-resolved against a table that is about to be replaced. A null table
            // leaves the combo box empty.
            selector.DataSource = null;
            selector.DisplayMember = "DisplayName";
            selector.ValueMember = "MedName";

            if (medicines != null)
            {
                selector.DataSource = medicines;
            }
        }

        /// <summary>
        /// Returns the selected medicine name, or an empty string when nothing is selected.
        /// SelectedValue can also be the whole DataRowView when no value column is in effect, and
        /// that case is treated as no selection.
        /// </summary>
        internal static string SelectedName(
            ComboBox selector)
        {
            if (selector.SelectedValue != null &&
                !(selector.SelectedValue is DataRowView))
            {
                return Convert.ToString(
                    selector.SelectedValue);
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Immutable pair of a display title and its already formatted value text.
    /// </summary>
    internal sealed class InventorySummaryItem
    {
        public InventorySummaryItem(
            string title,
            string value)
        {
            Title = title;
            Value = value;
        }

        public string Title { get; }
        public string Value { get; }
    }
}
