/*
 * Shows a paged, read-only grid of catalog items for one branch, filtered by group, unit and
 * search text, through an IItemCatalogReadService. The three entry points LoadAsync,
 * ReloadBranchAsync and SearchAsync each swap in a fresh token source in loadCancellation, set the
 * busy state, run the shared filter and search steps, and release busy only if they still own that
 * source. LoadAsync detects the catalog kind and fills the branch list, then runs the same two
 * steps a branch change uses. LoadFiltersAsync fills both the combo boxes and the id-to-name maps
 * that PopulateGrid reads. suppressFilterChange keeps list rebuilds done in code from starting new
 * queries.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Read-only table view of the SolrorioLite item catalog for one selected
    /// branch. Nothing here writes: rows are queried and rendered only.
    /// </summary>
    sealed class SolrorioCatalogForm : Form
    {
        /// <summary>
        /// Rows fetched per page and the divisor for every page count: 120 matches give (120 + 49)
        /// / 50 = 3 pages.
        /// </summary>
        private const int PageSize = 50;
        /// <summary>
        /// Builds the service used by the parameterless constructor, so the form can be opened
        /// without passing a service in.
        /// </summary>
        private static IItemCatalogReadService CreateDefaultService()
        {
            return ApplicationServices.CreateItemCatalogReadService();
        }

        /// <summary>
        /// May be null when the caller passes null; LoadAsync, ReloadBranchAsync and SearchAsync
        /// all check it before querying.
        /// </summary>
        private readonly IItemCatalogReadService service;
        /// <summary>
        /// When true the constructor does not hook the Shown event, so no query runs unless a
        /// caller starts one explicitly.
        /// </summary>
        private readonly bool previewOnly;
        private readonly bool presentationLeftToRight;
        /// <summary>
        /// Not readonly: if it starts as Unknown, the first load replaces it with the detected
        /// kind. Insights, branch reloads and searches all refuse to run unless it is SolrorioLite.
        /// </summary>
        private DatabaseCatalogKind catalogKind;

        private readonly Label title = new Label { Name = "solrorioCatalogTitle", AutoSize = false };
        private readonly Label subtitle = new Label { Name = "solrorioCatalogSubtitle", AutoSize = false };
        private readonly AntdUI.Input searchBox;
        private readonly AntdUI.Button searchButton;
        private readonly AntdUI.Button refreshButton;
        private readonly AntdUI.Button closeButton;
        private readonly AntdUI.Button previousButton;
        private readonly AntdUI.Button nextButton;
        private readonly AntdUI.Button insightsButton;
        /// <summary>
        /// The single status line carries progress, the shown row range, empty results and error
        /// messages with support ids.
        /// </summary>
        private readonly Label status = new Label { Name = "solrorioCatalogStatus", AutoSize = false, Dock = DockStyle.Fill };
        private readonly ComboBox branchCombo = new ComboBox { Name = "solrorioCatalogBranch", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox groupCombo = new ComboBox { Name = "solrorioCatalogGroup", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox unitCombo = new ComboBox { Name = "solrorioCatalogUnit", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly DataGridView grid = new DataGridView { Name = "solrorioCatalogGrid", Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel filters = new FlowLayoutPanel { Name = "solrorioCatalogFilters", Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel footer = new FlowLayoutPanel { Name = "solrorioCatalogFooter", Dock = DockStyle.Fill };
        /// <summary>
        /// Id-to-name maps for the current branch's groups and units. LoadFiltersAsync rebuilds
        /// them and PopulateGrid reads them, so they must be refilled before rows of a new branch
        /// are rendered.
        /// </summary>
        private readonly Dictionary<long, string> groupNames = new Dictionary<long, string>();
        private readonly Dictionary<long, string> unitNames = new Dictionary<long, string>();

        /// <summary>
        /// Token source of the load in progress, or null. Each load stores its own here; CancelLoad
        /// swaps it out, and a load clears busy in its finally block only if this field still holds
        /// its source.
        /// </summary>
        private CancellationTokenSource loadCancellation;
        /// <summary>
        /// Set while combo items are rebuilt in code, so their SelectedIndexChanged handlers return
        /// at once instead of starting a reload.
        /// </summary>
        private bool suppressFilterChange;
        /// <summary>
        /// True from the start of a load until the load that owns loadCancellation finishes.
        /// Search, paging and branch reload all refuse to start while it is set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set by SetUnavailable when the catalog kind is not SolrorioLite; SetBusy then keeps
        /// every control disabled whatever busy value it is given.
        /// </summary>
        private bool unavailable;
        /// <summary>
        /// Zero-based page index; each query skips pageIndex * PageSize rows.
        /// </summary>
        private int pageIndex;
        /// <summary>
        /// Match count from the last completed search, used for page counts and for the range shown
        /// in the status line.
        /// </summary>
        private int totalCount;

        /// <summary>
        /// Uses the default service, leaves the catalog kind to be detected on the first load, and
        /// takes the text direction from the active UI language.
        /// </summary>
        internal SolrorioCatalogForm()
            : this(CreateDefaultService(), DatabaseCatalogKind.Unknown, false, UiLanguageCatalog.IsEnglishActive)
        {
        }

        /// <summary>
        /// Takes the service, a known or Unknown catalog kind, whether to skip the automatic load,
        /// and whether captions are presented left to right through translation.
        /// </summary>
        internal SolrorioCatalogForm(
            IItemCatalogReadService service,
            DatabaseCatalogKind catalogKind,
            bool previewOnly,
            bool leftToRight)
        {
            this.service = service;
            this.catalogKind = catalogKind;
            this.previewOnly = previewOnly;
            presentationLeftToRight = leftToRight;

            // Every caption goes through Present, so presentationLeftToRight must be assigned
            // above before any of them is built.
            Text = Present("كتالوج Solrorio");
            ClientSize = new Size(1100, 720);
            MinimumSize = new Size(780, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // KeyPreview lets the form's own KeyDown handler see Escape even when a child control
            // has focus.
            KeyPreview = true;

            searchBox = DesktopComponents.Input("solrorioCatalogSearch", Present("بحث بالاسم أو الباركود"), "");
            searchBox.Size = new Size(260, 44);
            searchBox.Margin = new Padding(6, 22, 6, 6);
            searchButton = DesktopComponents.Action("solrorioCatalogSearchButton", Present("بحث"), AppIcon.Search, true);
            searchButton.Size = new Size(112, 44);
            searchButton.Margin = new Padding(6, 22, 6, 6);
            refreshButton = DesktopComponents.Action("solrorioCatalogRefreshButton", Present("تحديث"), AppIcon.Refresh, false);
            refreshButton.Size = new Size(112, 44);
            refreshButton.Margin = new Padding(6, 22, 6, 6);
            closeButton = DesktopComponents.Action("solrorioCatalogCloseButton", Present("إغلاق"), AppIcon.Close, false);
            closeButton.Size = new Size(120, 44);
            previousButton = DesktopComponents.Action("solrorioCatalogPreviousPage", Present("السابق"), AppIcon.Back, false);
            previousButton.Size = new Size(110, 44);
            nextButton = DesktopComponents.Action("solrorioCatalogNextPage", Present("التالي"), AppIcon.Forward, false);
            nextButton.Size = new Size(110, 44);
            insightsButton = DesktopComponents.Action("solrorioCatalogInsights", Present("تحليلات المخزون"), AppIcon.Report, false);
            insightsButton.Size = new Size(150, 44);

            // Order matters: BuildLayout places the controls created above, WireEvents hooks them,
            // and ApplyPresentation then finds field labels by the panel names BuildLayout
            // assigned.
            BuildLayout();
            WireEvents();
            ApplyPresentation(leftToRight);
            UiTheme.Apply(this);
            UiDirection.Apply(this, leftToRight);

            if (!previewOnly)
            {
                // The first load starts once the form has been shown, not in the constructor, so
                // the window is visible while the query runs.
                Shown += async delegate { await LoadAsync(); };
            }
            // Cancels any query still running so its results are not rendered onto a closed form.
            FormClosed += delegate { CancelLoad(); };
        }

        internal bool PresentationLeftToRight
        {
            get { return presentationLeftToRight; }
        }

        /// <summary>
        /// Exposes busy so callers can wait until a load has released the form.
        /// </summary>
        internal bool IsBusy
        {
            get { return busy; }
        }

        // ------------------------------------------------------------- layout

        private void BuildLayout()
        {
            // Four rows: filter bar, status line, the grid taking all remaining height, and footer
            // buttons.
            var panel = new TableLayoutPanel
            {
                Name = "solrorioCatalogLayout",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(16),
                BackColor = UiTheme.Background
            };
            // Fixed heights for filters (78), status (30) and footer (60); the grid row takes
            // whatever height is left.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));

            title.Text = Present("كتالوج Solrorio");
            title.AccessibleName = title.Text;
            title.Font = AppFonts.Create(17F, FontStyle.Bold);
            title.ForeColor = UiTheme.Text;
            title.Dock = DockStyle.Fill;
            subtitle.Text = Present("استعراض قراءة فقط لأصناف قاعدة SolrorioLite وفروعها ومجموعاتها ووحداتها.");
            subtitle.AccessibleName = subtitle.Text;
            subtitle.Font = AppFonts.Create(9.5F);
            subtitle.ForeColor = UiTheme.MutedText;
            subtitle.Dock = DockStyle.Fill;

            // The header is docked to the form above the table panel rather than placed as a table
            // row.
            var header = new Panel
            {
                Name = "solrorioCatalogHeader",
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = ScreenChrome.HeaderBackground,
                Margin = new Padding(0)
            };
            header.Controls.Add(title);
            header.Controls.Add(subtitle);

            // Right-to-left flow by default; ApplyPresentation switches it to left-to-right for
            // the translated presentation.
            filters.FlowDirection = FlowDirection.RightToLeft;
            filters.WrapContents = false;
            filters.AutoScroll = true;
            filters.Padding = new Padding(0);
            filters.BackColor = UiTheme.Background;
            // Each BuildField panel is named after its input plus "Field"; ApplyPresentation finds
            // the caption labels by exactly those names.
            filters.Controls.Add(BuildField(Present("الفرع"), branchCombo, 170));
            filters.Controls.Add(BuildField(Present("المجموعة"), groupCombo, 210));
            filters.Controls.Add(BuildField(Present("الوحدة"), unitCombo, 170));

            // Built by hand rather than through BuildField, and its name must stay in step with
            // the name check in ApplyPresentation or its caption will not be refreshed.
            var searchPanel = new Panel
            {
                Name = "solrorioCatalogSearchField",
                Width = 280,
                Height = 70,
                Margin = new Padding(6, 0, 6, 0)
            };
            var searchLabel = new Label
            {
                Text = Present("بحث بالاسم أو الباركود"),
                Dock = DockStyle.Top,
                Height = 20,
                Font = AppFonts.Create(9F, FontStyle.Bold),
                ForeColor = UiTheme.MutedText
            };
            searchBox.Dock = DockStyle.Bottom;
            searchPanel.Controls.Add(searchBox);
            searchPanel.Controls.Add(searchLabel);
            filters.Controls.Add(searchPanel);
            filters.Controls.Add(searchButton);
            filters.Controls.Add(refreshButton);

            // Initial status, replaced as soon as the first load reports a result.
            status.Text = Present("جار تحميل كتالوج Solrorio...");
            status.Font = AppFonts.Create(9.5F, FontStyle.Bold);
            status.ForeColor = UiTheme.MutedText;
            status.Padding = new Padding(6, 4, 6, 0);
            status.TextAlign = ContentAlignment.MiddleRight;
            status.AccessibleName = status.Text;

            // Display only: no editing, no added or deleted rows, and one full row selected at a
            // time.
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BackgroundColor = UiTheme.Surface;
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 38;
            grid.GridColor = UiTheme.Border;
            grid.DefaultCellStyle.Font = AppFonts.Create(9.5F);
            grid.DefaultCellStyle.BackColor = UiTheme.Surface;
            grid.DefaultCellStyle.ForeColor = UiTheme.Text;
            grid.DefaultCellStyle.SelectionBackColor = UiTheme.Selection;
            grid.DefaultCellStyle.SelectionForeColor = UiTheme.Text;
            grid.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.SurfaceVariant;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = UiTheme.Text;
            grid.ColumnHeadersDefaultCellStyle.Font = AppFonts.Create(9F, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.AccessibleName = Present("أصناف كتالوج Solrorio");
            grid.AccessibleDescription = Present("قائمة قراءة فقط بأصناف قاعدة SolrorioLite.");
            grid.RowTemplate.Height = 30;
            // PopulateGrid adds cell values by position, so it depends on the columns built here.
            BuildColumns();

            // With right-to-left flow the first control added, insights, sits at the right edge
            // and close at the left; ApplyPresentation mirrors this by switching the flow
            // direction.
            footer.FlowDirection = FlowDirection.RightToLeft;
            footer.WrapContents = false;
            footer.Padding = new Padding(0, 8, 0, 0);
            footer.BackColor = UiTheme.Background;
            closeButton.Margin = new Padding(6);
            previousButton.Margin = new Padding(6);
            nextButton.Margin = new Padding(6);
            insightsButton.Margin = new Padding(6);
            footer.Controls.Add(insightsButton);
            footer.Controls.Add(previousButton);
            footer.Controls.Add(nextButton);
            footer.Controls.Add(closeButton);

            panel.Controls.Add(filters, 0, 0);
            panel.Controls.Add(status, 0, 1);
            panel.Controls.Add(grid, 0, 2);
            panel.Controls.Add(footer, 0, 3);

            Controls.Add(panel);
            Controls.Add(header);
            header.BringToFront();
        }

        /// <summary>
        /// Wraps an input with a bold caption above it in a 70-pixel-high panel of the given width.
        /// The input docks to the bottom at 32 pixels and takes the caption as its accessible name,
        /// and the panel is named input.Name + "Field", for example solrorioCatalogBranchField.
        /// </summary>
        private static Panel BuildField(string caption, Control input, int width)
        {
            var field = new Panel
            {
                Name = input.Name + "Field",
                Width = width,
                Height = 70,
                Margin = new Padding(6, 0, 6, 0)
            };
            var label = new Label
            {
                Text = caption,
                Dock = DockStyle.Top,
                Height = 20,
                Font = AppFonts.Create(9F, FontStyle.Bold),
                ForeColor = UiTheme.MutedText
            };
            input.Dock = DockStyle.Bottom;
            input.Height = 32;
            input.AccessibleName = caption;
            field.Controls.Add(input);
            field.Controls.Add(label);
            return field;
        }

        /// <summary>
        /// Ten columns in a fixed order. The values in PopulateGrid's Rows.Add and the header array
        /// in ApplyPresentation must follow the same order. FillWeight shares the width
        /// proportionally: the weights sum to 134, so each name column gets 24/134 of the width.
        /// </summary>
        private void BuildColumns()
        {
            // Clearing first lets this run again without duplicating columns.
            grid.Columns.Clear();
            AddColumn("solrorioColumnSymbol", Present("اسم الصنف"), 24);
            AddColumn("solrorioColumnNameEn", Present("الاسم الإنجليزي"), 24);
            AddColumn("solrorioColumnBarcode", Present("الباركود"), 16);
            AddColumn("solrorioColumnGroup", Present("المجموعة"), 16);
            AddColumn("solrorioColumnUnit", Present("الوحدة"), 10);
            AddColumn("solrorioColumnStock", Present("المخزون"), 8);
            AddColumn("solrorioColumnPurchase", Present("سعر الشراء"), 10);
            AddColumn("solrorioColumnSale", Present("سعر البيع"), 10);
            AddColumn("solrorioColumnTax", Present("الضريبة"), 8);
            AddColumn("solrorioColumnDiscount", Present("الخصم"), 8);
        }

        private void AddColumn(string name, string caption, int weight)
        {
            var column = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = caption,
                FillWeight = weight,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                ReadOnly = true
            };
            // The two name columns are right-aligned; every other column is centered.
            column.DefaultCellStyle.Alignment = name == "solrorioColumnSymbol" || name == "solrorioColumnNameEn"
                ? DataGridViewContentAlignment.MiddleRight
                : DataGridViewContentAlignment.MiddleCenter;
            grid.Columns.Add(column);
        }

        /// <summary>
        /// Each handler checks its own conditions and then calls one of the three load entry
        /// points.
        /// </summary>
        private void WireEvents()
        {
            // A branch change reloads groups, units and items; group and unit changes only rerun
            // the search. All three return at once while lists are rebuilt in code.
            branchCombo.SelectedIndexChanged += async delegate
            {
                if (suppressFilterChange)
                {
                    return;
                }
                await ReloadBranchAsync();
            };
            groupCombo.SelectedIndexChanged += async delegate
            {
                if (suppressFilterChange)
                {
                    return;
                }
                await SearchAsync();
            };
            unitCombo.SelectedIndexChanged += async delegate
            {
                if (suppressFilterChange)
                {
                    return;
                }
                await SearchAsync();
            };
            searchButton.Click += async delegate { await SearchAsync(); };
            refreshButton.Click += async delegate { await LoadAsync(); };
            // Does nothing while busy or on the first page. Otherwise it steps back one page and
            // searches without resetting pageIndex.
            previousButton.Click += async delegate
            {
                if (busy || pageIndex <= 0)
                {
                    return;
                }
                pageIndex--;
                await SearchAsync(false);
            };
            nextButton.Click += async delegate
            {
                if (busy)
                {
                    return;
                }
                // Ceiling division, with an empty result counted as one page: 0 gives 1, 50 gives
                // 1, 51 gives 2.
                int pageCount = totalCount <= 0 ? 1 : (totalCount + PageSize - 1) / PageSize;
                // Stops on the last page, so this button never moves pageIndex past pageCount - 1.
                if (pageIndex >= pageCount - 1)
                {
                    return;
                }
                pageIndex++;
                await SearchAsync(false);
            };
            closeButton.Click += delegate { Close(); };
            insightsButton.Click += delegate
            {
                // Insights are only offered for a SolrorioLite catalog. The click does nothing for
                // any other kind, or before the kind has been detected.
                if (catalogKind != DatabaseCatalogKind.SolrorioLite)
                {
                    return;
                }
                // Opened modally with this form as owner and disposed when it closes.
                using (var insights = new SolrorioInsightsForm())
                {
                    insights.ShowDialog(this);
                }
            };
            // Enter in the search box runs a search from the first page. Handled and
            // SuppressKeyPress keep the key from being processed further by the input.
            searchBox.KeyDown += async delegate(object sender, KeyEventArgs args)
            {
                if (args.KeyCode != Keys.Return)
                {
                    return;
                }
                args.Handled = true;
                args.SuppressKeyPress = true;
                await SearchAsync();
            };
            // Escape closes the form from any focused child, because KeyPreview routes keys to the
            // form first.
            KeyDown += delegate(object sender, KeyEventArgs args)
            {
                if (args.KeyCode != Keys.Escape)
                {
                    return;
                }
                args.Handled = true;
                args.SuppressKeyPress = true;
                Close();
            };
            // Also registers the search and close buttons as the form's Enter and Escape buttons.
            AcceptButton = searchButton;
            CancelButton = closeButton;
        }

        // ---------------------------------------------------------- data load

        internal Task LoadForVerificationAsync()
        {
            // These internal hooks reach the private load paths and run the same code the buttons
            // run.
            return LoadAsync();
        }

        internal Task SearchForVerificationAsync()
        {
            return SearchAsync();
        }

        internal Task NextPageForVerificationAsync()
        {
            // Unlike the Next button, this does not check the upper bound. When matches exist,
            // SearchCoreAsync moves an out-of-range page back to the last page.
            pageIndex++;
            return SearchAsync(false);
        }

        internal Task PreviousPageForVerificationAsync()
        {
            // Stays at page zero rather than going negative.
            if (pageIndex > 0)
            {
                pageIndex--;
            }
            return SearchAsync(false);
        }

        /// <summary>
        /// Full load used on first show and by Refresh. It resets to page 0, detects the catalog
        /// kind if still unknown, lists the branches and selects one, then loads that branch's
        /// filters and first page.
        /// </summary>
        private async Task LoadAsync()
        {
            // Without a service it reports the failure and leaves the form idle instead of
            // throwing.
            if (service == null)
            {
                SetStatus(Present("تعذر تهيئة اتصال كتالوج Solrorio."), false);
                SetBusy(false);
                return;
            }
            // Cancels any earlier load before this one takes ownership of a new token source.
            CancelLoad();
            var cts = new CancellationTokenSource();
            loadCancellation = cts;
            // Cleared so SetBusy re-enables the controls; it is set again below if the kind check
            // fails.
            unavailable = false;
            pageIndex = 0;
            SetBusy(true);
            try
            {
                if (catalogKind == DatabaseCatalogKind.Unknown)
                {
                    // Detection runs only while the kind is Unknown, and its result is kept for
                    // the life of the form.
                    catalogKind = await ApplicationServices.DetectCatalogKindAsync();
                }
                // The screen only works against SolrorioLite. For any other kind every control is
                // locked, and the form stays that way until it is closed, because unavailable is
                // never cleared again within this path.
                if (catalogKind != DatabaseCatalogKind.SolrorioLite)
                {
                    SetUnavailable();
                    return;
                }
                var actor = CurrentActor();
                IReadOnlyList<ItemCatalogBranch> branches = await service.ListBranchesAsync(actor, cts.Token);
                // A newer load may have cancelled this one during the await; in that case the
                // branch list is left as it is.
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                PopulateBranches(branches);
                // With no active branches the grid is cleared and the error is shown; the filter
                // and search steps are skipped.
                if (branchCombo.Items.Count == 0)
                {
                    grid.Rows.Clear();
                    SetStatus(Present("لا توجد فروع نشطة في قاعدة SolrorioLite."), false);
                    return;
                }
                // Reads the item PopulateBranches just selected: the default branch, or the first
                // one.
                int branch = SelectedBranch();
                await LoadFiltersAsync(actor, branch, cts.Token);
                // Filters are loaded before the search so group and unit names resolve and both
                // filter combos start at their "all" entry.
                await SearchCoreAsync(actor, branch, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer load.
            }
            catch (UnauthorizedAccessException)
            {
                SetStatus(Present("ليست لديك صلاحية استعراض كتالوج الأصناف."), false);
            }
            catch (Exception ex)
            {
                // Logs the exception and puts the returned support id into the error status.
                string supportId = AppDiagnostics.Log(
                    "SolrorioCatalogLoad",
                    ex);
                SetStatus(Present("تعذر تحميل كتالوج Solrorio.") + " " + Present("رمز الدعم: ") + supportId, false);
            }
            finally
            {
                // Only the load that still owns loadCancellation releases the busy state; a
                // superseded load leaves that to the load that replaced it. The source is disposed
                // in either case.
                if (ReferenceEquals(loadCancellation, cts))
                {
                    loadCancellation = null;
                    SetBusy(false);
                }
                cts.Dispose();
            }
        }

        /// <summary>
        /// Path for a branch change: the same steps as LoadAsync after the branch list, without
        /// detecting the kind or listing branches again.
        /// </summary>
        private async Task ReloadBranchAsync()
        {
            // Ignored while busy, which also covers selection changes made during a load.
            if (busy || catalogKind != DatabaseCatalogKind.SolrorioLite || service == null)
            {
                return;
            }
            CancelLoad();
            var cts = new CancellationTokenSource();
            loadCancellation = cts;
            SetBusy(true);
            try
            {
                var actor = CurrentActor();
                int branch = SelectedBranch();
                // A new branch always starts from the first page.
                pageIndex = 0;
                await LoadFiltersAsync(actor, branch, cts.Token);
                await SearchCoreAsync(actor, branch, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer load.
            }
            catch (UnauthorizedAccessException)
            {
                SetStatus(Present("ليست لديك صلاحية استعراض كتالوج الأصناف."), false);
            }
            catch (Exception ex)
            {
                string supportId = AppDiagnostics.Log(
                    "SolrorioCatalogBranch",
                    ex);
                SetStatus(Present("تعذر تحميل كتالوج Solrorio.") + " " + Present("رمز الدعم: ") + supportId, false);
            }
            finally
            {
                if (ReferenceEquals(loadCancellation, cts))
                {
                    loadCancellation = null;
                    SetBusy(false);
                }
                cts.Dispose();
            }
        }

        /// <summary>
        /// resetPage is true for new criteria (search text, group or unit) and false for paging,
        /// whose handlers have already moved pageIndex.
        /// </summary>
        private async Task SearchAsync(bool resetPage = true)
        {
            // Searching is refused while a load is running, when the catalog is not SolrorioLite,
            // or when there is no branch to search in.
            if (busy || catalogKind != DatabaseCatalogKind.SolrorioLite || service == null
                || branchCombo.Items.Count == 0)
            {
                return;
            }
            if (resetPage)
            {
                pageIndex = 0;
            }
            CancelLoad();
            var cts = new CancellationTokenSource();
            loadCancellation = cts;
            SetBusy(true);
            try
            {
                // Uses the branch, filters and search text as they stand at this moment.
                await SearchCoreAsync(CurrentActor(), SelectedBranch(), cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer load.
            }
            catch (UnauthorizedAccessException)
            {
                SetStatus(Present("ليست لديك صلاحية استعراض كتالوج الأصناف."), false);
            }
            catch (Exception ex)
            {
                string supportId = AppDiagnostics.Log(
                    "SolrorioCatalogSearch",
                    ex);
                SetStatus(Present("تعذر تحميل كتالوج Solrorio.") + " " + Present("رمز الدعم: ") + supportId, false);
            }
            finally
            {
                if (ReferenceEquals(loadCancellation, cts))
                {
                    loadCancellation = null;
                    SetBusy(false);
                }
                cts.Dispose();
            }
        }

        /// <summary>
        /// Lists the groups and units of the branch and refills both combos: an "all" entry with a
        /// null id at index 0, then one entry per group or unit. The id-to-name maps are rebuilt
        /// alongside.
        /// </summary>
        private async Task LoadFiltersAsync(OperationActor actor, int branch, CancellationToken token)
        {
            IReadOnlyList<ItemCatalogGroup> groups =
                await service.ListGroupsAsync(branch, actor, token);
            IReadOnlyList<ItemCatalogUnit> units =
                await service.ListUnitsAsync(branch, actor, token);
            // Results of a cancelled load are dropped so they cannot overwrite the lists of a
            // newer branch.
            if (token.IsCancellationRequested)
            {
                return;
            }
            // Setting SelectedIndex below would otherwise fire the group and unit handlers and
            // start searches.
            suppressFilterChange = true;
            try
            {
                groupNames.Clear();
                groupCombo.Items.Clear();
                groupCombo.Items.Add(new FilterOption(null, Present("كل المجموعات")));
                foreach (ItemCatalogGroup group in groups)
                {
                    // The indexer overwrites a repeated id instead of throwing; null names become
                    // empty strings.
                    groupNames[group.Id] = group.Name ?? string.Empty;
                    groupCombo.Items.Add(new FilterOption(group.Id, group.Name ?? string.Empty));
                }
                // Selecting index 0 resets the group filter to "all" for the new branch.
                groupCombo.SelectedIndex = 0;
                unitNames.Clear();
                unitCombo.Items.Clear();
                unitCombo.Items.Add(new FilterOption(null, Present("كل الوحدات")));
                foreach (ItemCatalogUnit unit in units)
                {
                    unitNames[unit.Id] = unit.Name ?? string.Empty;
                    unitCombo.Items.Add(new FilterOption(unit.Id, unit.Name ?? string.Empty));
                }
                unitCombo.SelectedIndex = 0;
            }
            finally
            {
                suppressFilterChange = false;
            }
        }

        /// <summary>
        /// Counts matches first, then fetches the page at pageIndex. It then stores the count,
        /// renders the rows, logs the read, and updates the paging buttons and status.
        /// </summary>
        private async Task SearchCoreAsync(OperationActor actor, int branch, CancellationToken token)
        {
            // Skip is pageIndex * PageSize. The group and unit ids are null when the "all" entry
            // is selected.
            var request = new ItemCatalogSearchRequest(
                branch,
                searchBox.Text,
                SelectedGroup(),
                SelectedUnit(),
                PageSize,
                pageIndex * PageSize);
            int total = await service.CountAsync(request, actor, token);
            // If the page starts past the end, it jumps to the last page: pageIndex 5 gives Skip
            // 250 with total 120, so pageIndex becomes (120 - 1) / 50 = 2 and Skip 100. Page 0 and
            // an empty result are left as they are.
            if (total > 0 && request.Skip >= total && pageIndex > 0)
            {
                pageIndex = (total - 1) / PageSize;
                request = new ItemCatalogSearchRequest(
                    branch,
                    searchBox.Text,
                    request.GroupId,
                    request.UnitId,
                    PageSize,
                    pageIndex * PageSize);
            }
            IReadOnlyList<ItemCatalogItem> items =
                await service.SearchAsync(request, actor, token);
            // A cancelled search leaves the grid and totalCount untouched.
            if (token.IsCancellationRequested)
            {
                return;
            }
            // totalCount is only updated together with the rows it describes.
            totalCount = total;
            PopulateGrid(items);
            // Each rendered page is logged with the user, branch and row count only; no search
            // text or item values go into the entry.
            AppDiagnostics.LogSafeEvent(
                "SolrorioCatalogRead",
                "User=" + SessionContext.CurrentUser
                + "; Branch=" + branch
                + "; Rows=" + items.Count
                + "; Result=Loaded");
            UpdatePaging(items.Count);
        }

        // ---------------------------------------------------------- rendering

        private void UpdatePaging(int shown)
        {
            int pageCount = totalCount <= 0 ? 1 : (totalCount + PageSize - 1) / PageSize;
            if (pageCount < 1)
            {
                pageCount = 1;
            }
            previousButton.Enabled = !busy && !unavailable && pageIndex > 0;
            nextButton.Enabled = !busy && !unavailable && pageIndex < pageCount - 1;

            // Two empty cases: no matches at all, or a page that came back empty although matches
            // exist. Only the second one disables Next.
            if (totalCount == 0)
            {
                SetStatus(Present("لا توجد أصناف مطابقة."), true);
                return;
            }
            if (shown <= 0)
            {
                SetStatus(Present("لا توجد أصناف في هذه الصفحة."), true);
                previousButton.Enabled = !busy && !unavailable && pageIndex > 0;
                nextButton.Enabled = false;
                return;
            }
            int first = pageIndex * PageSize + 1;
            // Min keeps the end of the range within the total if a page returns more rows than
            // remain.
            int last = Math.Min(pageIndex * PageSize + shown, totalCount);
            SetStatus(string.Format(
                Present("عرض {0}–{1} من {2}"),
                first,
                last,
                totalCount), true);
        }

        /// <summary>
        /// Rebuilds the branch list and selects the last branch flagged as default, or the first
        /// branch when none is flagged.
        /// </summary>
        private void PopulateBranches(IReadOnlyList<ItemCatalogBranch> branches)
        {
            // Suppressed so selecting the branch does not start ReloadBranchAsync while LoadAsync
            // is itself loading.
            suppressFilterChange = true;
            try
            {
                branchCombo.Items.Clear();
                int select = 0;
                for (int index = 0; index < branches.Count; index++)
                {
                    ItemCatalogBranch branch = branches[index];
                    branchCombo.Items.Add(new FilterOption(branch.Branch, branch.Name));
                    if (branch.IsDefault)
                    {
                        select = index;
                    }
                }
                if (branchCombo.Items.Count > 0)
                {
                    branchCombo.SelectedIndex = select;
                }
            }
            finally
            {
                suppressFilterChange = false;
            }
        }

        /// <summary>
        /// Replaces every row with the current page. Group and unit ids are looked up in the maps
        /// LoadFiltersAsync built; a missing id, or one not in the map, shows an empty cell.
        /// </summary>
        private void PopulateGrid(IReadOnlyList<ItemCatalogItem> items)
        {
            grid.Rows.Clear();
            foreach (ItemCatalogItem item in items)
            {
                string groupName;
                if (!item.GroupId.HasValue
                    || !groupNames.TryGetValue(item.GroupId.Value, out groupName))
                {
                    groupName = string.Empty;
                }
                string unitName;
                if (!item.UnitId.HasValue
                    || !unitNames.TryGetValue(item.UnitId.Value, out unitName))
                {
                    unitName = string.Empty;
                }
                // Values are passed in the column order set by BuildColumns.
                grid.Rows.Add(
                    item.Symbol ?? string.Empty,
                    item.NameEn ?? string.Empty,
                    item.Barcode ?? string.Empty,
                    groupName,
                    unitName,
                    FormatNumber(item.StockQuantity),
                    FormatNumber(item.PurchasePrice),
                    FormatNumber(item.SalePrice),
                    FormatNumber(item.Tax),
                    FormatNumber(item.Discount));
            }
        }

        /// <summary>
        /// Uses invariant culture and up to four decimals, dropping trailing zeros: 12.5 gives
        /// "12.5", 3.14159 gives "3.1416", 7 gives "7". Null gives an empty cell.
        /// </summary>
        private static string FormatNumber(double? value)
        {
            return value.HasValue
                ? value.Value.ToString("0.####", CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// Built fresh on each call from the session's current user and role, and passed to every
        /// service call.
        /// </summary>
        private OperationActor CurrentActor()
        {
            return new OperationActor
            {
                UserName = SessionContext.CurrentUser,
                UserRole = SessionContext.CurrentRole
            };
        }

        /// <summary>
        /// Returns 0 when nothing is selected or the option has no id. Otherwise the long id is
        /// cast to int.
        /// </summary>
        private int SelectedBranch()
        {
            var option = branchCombo.SelectedItem as FilterOption;
            return option != null && option.Id.HasValue ? (int)option.Id.Value : 0;
        }

        /// <summary>
        /// Null for the "all" entry or when nothing is selected.
        /// </summary>
        private long? SelectedGroup()
        {
            var option = groupCombo.SelectedItem as FilterOption;
            return option != null ? option.Id : null;
        }

        private long? SelectedUnit()
        {
            var option = unitCombo.SelectedItem as FilterOption;
            return option != null ? option.Id : null;
        }

        /// <summary>
        /// Clears the grid, disables every input and button except Close, and shows the connection
        /// message in the danger color.
        /// </summary>
        private void SetUnavailable()
        {
            unavailable = true;
            grid.Rows.Clear();
            branchCombo.Enabled = groupCombo.Enabled = unitCombo.Enabled = false;
            searchBox.Enabled = searchButton.Enabled = refreshButton.Enabled = false;
            previousButton.Enabled = nextButton.Enabled = false;
            insightsButton.Enabled = false;
            SetStatus(Present("هذه الشاشة تعمل فقط عند الربط بقاعدة SolrorioLite. غيّر الاتصال من إعدادات قاعدة البيانات (F1)."), false);
        }

        /// <summary>
        /// Sets busy and enables the controls to match. While unavailable, all of them stay
        /// disabled and no wait cursor shows. Otherwise Previous needs a page before the current
        /// one, and Next needs a page after it, using the same ceiling page count as the Next
        /// button.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            if (unavailable)
            {
                branchCombo.Enabled = groupCombo.Enabled = unitCombo.Enabled = false;
                searchBox.Enabled = searchButton.Enabled = refreshButton.Enabled = false;
                previousButton.Enabled = nextButton.Enabled = false;
                insightsButton.Enabled = false;
                UseWaitCursor = false;
                return;
            }
            searchButton.Enabled = !value;
            refreshButton.Enabled = !value;
            branchCombo.Enabled = !value;
            groupCombo.Enabled = !value;
            unitCombo.Enabled = !value;
            searchBox.Enabled = !value;
            previousButton.Enabled = !value && pageIndex > 0;
            int pageCount = totalCount <= 0 ? 1 : (totalCount + PageSize - 1) / PageSize;
            nextButton.Enabled = !value && pageIndex < pageCount - 1;
            insightsButton.Enabled = !value;
            UseWaitCursor = value;
        }

        /// <summary>
        /// false shows the text in the danger color; true and null both use the muted color.
        /// </summary>
        private void SetStatus(string text, bool? success)
        {
            status.Text = text;
            status.AccessibleName = text;
            status.ForeColor = success == false ? UiTheme.Danger : UiTheme.MutedText;
        }

        /// <summary>
        /// Detaches the current token source first, so the load that created it no longer counts as
        /// owner in its finally block, then cancels and disposes it. The catch covers a source that
        /// has already been disposed.
        /// </summary>
        private void CancelLoad()
        {
            CancellationTokenSource cts = loadCancellation;
            loadCancellation = null;
            if (cts == null)
            {
                return;
            }
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed.
            }
            cts.Dispose();
        }

        /// <summary>
        /// Captions are written in Arabic. With left-to-right presentation they go through
        /// UiLanguageCatalog.Translate; otherwise they are shown as given. The direction comes from
        /// the field set at construction.
        /// </summary>
        private string Present(string arabicText)
        {
            return presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        /// <summary>
        /// Rewrites captions, accessible names and column headers, and sets the flow direction of
        /// the filter and footer bars from leftToRight. The text itself still goes through Present,
        /// which uses the direction set at construction, not this parameter.
        /// </summary>
        internal void ApplyPresentation(bool leftToRight)
        {
            Text = Present("كتالوج Solrorio");
            title.Text = Present("كتالوج Solrorio");
            title.AccessibleName = title.Text;
            subtitle.Text = Present("استعراض قراءة فقط لأصناف قاعدة SolrorioLite وفروعها ومجموعاتها ووحداتها.");
            subtitle.AccessibleName = subtitle.Text;
            searchBox.AccessibleName = Present("بحث بالاسم أو الباركود");
            searchButton.Text = Present("بحث");
            searchButton.AccessibleName = Present("بحث");
            refreshButton.Text = Present("تحديث");
            refreshButton.AccessibleName = Present("تحديث");
            previousButton.Text = Present("السابق");
            previousButton.AccessibleName = Present("السابق");
            nextButton.Text = Present("التالي");
            nextButton.AccessibleName = Present("التالي");
            insightsButton.Text = Present("تحليلات المخزون");
            insightsButton.AccessibleName = Present("تحليلات المخزون");
            closeButton.Text = Present("إغلاق");
            closeButton.AccessibleName = Present("إغلاق");
            grid.AccessibleName = Present("أصناف كتالوج Solrorio");
            grid.AccessibleDescription = Present("قائمة قراءة فقط بأصناف قاعدة SolrorioLite.");

            // Field captions are found by the panel names given in BuildLayout and BuildField. In
            // each matching panel the first Label child is updated; children that are not panels,
            // and panels with other names, are skipped.
            foreach (Control child in filters.Controls)
            {
                var field = child as Panel;
                if (field == null)
                {
                    continue;
                }
                string caption = null;
                if (field.Name == "solrorioCatalogBranchField")
                {
                    caption = "الفرع";
                }
                else if (field.Name == "solrorioCatalogGroupField")
                {
                    caption = "المجموعة";
                }
                else if (field.Name == "solrorioCatalogUnitField")
                {
                    caption = "الوحدة";
                }
                else if (field.Name == "solrorioCatalogSearchField")
                {
                    caption = "بحث بالاسم أو الباركود";
                }
                if (caption == null)
                {
                    continue;
                }
                foreach (Control inner in field.Controls)
                {
                    var label = inner as Label;
                    if (label != null)
                    {
                        label.Text = Present(caption);
                        label.AccessibleName = label.Text;
                        break;
                    }
                }
            }

            // Resets the status to the loading text unless the screen is locked, in which case the
            // unavailable message is kept.
            if (!unavailable)
            {
                SetStatus(Present("جار تحميل كتالوج Solrorio..."), null);
            }

            // Headers are set by position, in the order BuildColumns added the columns.
            if (grid.Columns.Count >= 9)
            {
                var headers = new[]
                {
                    Present("اسم الصنف"),
                    Present("الاسم الإنجليزي"),
                    Present("الباركود"),
                    Present("المجموعة"),
                    Present("الوحدة"),
                    Present("المخزون"),
                    Present("سعر الشراء"),
                    Present("سعر البيع"),
                    Present("الضريبة"),
                    Present("الخصم")
                };
                for (int index = 0; index < headers.Length; index++)
                {
                    grid.Columns[index].HeaderText = headers[index];
                }
            }
            status.AccessibleName = status.Text;
            filters.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            footer.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            UiDirection.Apply(this, leftToRight);
        }

        /// <summary>
        /// Combo item that pairs an optional id with display text; the combo shows it through
        /// ToString. A null id marks an "all" entry, and null text becomes empty.
        /// </summary>
        private sealed class FilterOption
        {
            internal FilterOption(long? id, string text)
            {
                Id = id;
                Text = text ?? string.Empty;
            }

            internal long? Id { get; private set; }

            internal string Text { get; private set; }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
