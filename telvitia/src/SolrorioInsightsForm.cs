/*
 * Shows a resizable, read-only window of stock analytics for one branch: a low-stock list, items
 * near expiry, a stock value summary, or an invoice history with a lines panel for the selected
 * invoice. The constructor builds the controls, wires the events and applies language and
 * direction. When the form is shown, LoadAsync detects the database catalog, fills the branch list
 * and calls ReadModeAsync, which runs the matching read service and fills the main grid. Branch
 * and mode changes go through ReloadAsync, and selecting an invoice row goes through
 * LoadSelectedLinesAsync. All three reads share the loadCancellation source, so starting one
 * cancels the one before, and the busy flag locks the filters while a main read runs.
 */
using PharmacyManagement.Application;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Button = AntdUI.Button;

namespace telvitia;

/// <summary>
/// A modal-style window with no taskbar entry, no minimize box, a minimum size, and placement
/// centered on its parent.
/// </summary>
internal sealed class SolrorioInsightsForm : Form
{
    private readonly IItemCatalogReadService catalogService;
    /// <summary>
    /// Serves the low-stock, near-expiry and stock-value modes; invoice history goes through
    /// invoiceService instead.
    /// </summary>
    private readonly IInventoryInsightReadService service;
    private readonly IInvoiceHistoryReadService invoiceService;
    /// <summary>
    /// When true, the constructor does not hook the Shown load, so the form opens with empty grids
    /// until a load is started by hand.
    /// </summary>
    private readonly bool previewOnly;
    /// <summary>
    /// Holds Unknown until LoadAsync detects the catalog. After that the detected value is kept, so
    /// detection runs at most once per form. ReloadAsync does nothing unless this is SolrorioLite.
    /// </summary>
    private PharmacyManagement.Infrastructure.SqlServer.DatabaseCatalogKind catalogKind;
    /// <summary>
    /// Fixed at construction; Present reads it to choose between the translated text and the Arabic
    /// text.
    /// </summary>
    private readonly bool presentationLeftToRight;
    private readonly Button refreshButton;
    private readonly Button printButton;
    private readonly Button closeButton;
    private readonly Label title = new() { Name = "solrorioInsightsTitle", AutoSize = false };
    private readonly Label subtitle = new() { Name = "solrorioInsightsSubtitle", AutoSize = false };
    private readonly Label status = new() { Name = "solrorioInsightsStatus", AutoSize = false, Dock = DockStyle.Fill };
    private readonly ComboBox branchCombo = new() { Name = "solrorioInsightsBranch", DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox modeCombo = new() { Name = "solrorioInsightsMode", DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Days ahead for the near-expiry window, from 1 to 3650, starting at 90. Changing it raises no
    /// event, so the new value is used only on the next refresh or on a branch or mode change.
    /// </summary>
    private readonly NumericUpDown daysBox = new() { Name = "solrorioInsightsDays", Minimum = 1, Maximum = 3650, Value = 90 };
    /// <summary>
    /// Neither date picker has a change handler, so a new range takes effect only on the next
    /// refresh or on a branch or mode change.
    /// </summary>
    private readonly DateTimePicker fromPicker = new() { Name = "solrorioInsightsFrom", Format = DateTimePickerFormat.Short };
    private readonly DateTimePicker toPicker = new() { Name = "solrorioInsightsTo", Format = DateTimePickerFormat.Short };
    private readonly DataGridView grid = new() { Name = "solrorioInsightsGrid", Dock = DockStyle.Fill };
    /// <summary>
    /// Starts hidden. It is shown only in invoice mode, through ShowLineGrid, when the invoice list
    /// has rows.
    /// </summary>
    private readonly DataGridView lineGrid = new() { Name = "solrorioInsightsLines", Dock = DockStyle.Fill, Visible = false };
    private readonly FlowLayoutPanel filters = new() { Name = "solrorioInsightsFilters", Dock = DockStyle.Fill };
    private readonly FlowLayoutPanel footer = new() { Name = "solrorioInsightsFooter", Dock = DockStyle.Fill };
    private readonly TableLayoutPanel layout = new() { Name = "solrorioInsightsLayout", Dock = DockStyle.Fill };
    /// <summary>
    /// The source owned by whichever read started last. A finishing read acts on completion only if
    /// this still points to its own source, so a superseded read cannot clear busy.
    /// </summary>
    private CancellationTokenSource? loadCancellation;
    /// <summary>
    /// Set while PopulateBranches rebuilds the branch list, so the combo's SelectedIndexChanged
    /// events do not start reloads part-way through.
    /// </summary>
    private bool suppressFilterChange;
    /// <summary>
    /// True while LoadAsync or ReloadAsync runs. The lines read does not set it. It blocks
    /// ReloadAsync and the selection-driven lines load, and SetBusy uses it to lock the filters.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Once set by SetUnavailable, it keeps refresh and print disabled through SetBusy and
    /// SetPrintEnabled, and it makes PrintCurrentView do nothing.
    /// </summary>
    private bool unavailable;
    /// <summary>
    /// The mode whose data is on screen. ReadModeAsync and ReloadAsync set it from the combo.
    /// ApplyPresentation uses it to restore the combo selection and the columns.
    /// </summary>
    private InsightMode mode = InsightMode.LowStock;
    /// <summary>
    /// The last invoice list, kept in the same order as the grid rows. The columns are not
    /// sortable, so a grid row index maps directly to the entry read for lines.
    /// </summary>
    private IReadOnlyList<InvoiceHistoryEntry>? invoiceRows;

    /// <summary>
    /// The parameterless constructor takes the default services and sets the catalog kind to
    /// Unknown, so the first load detects it. It also loads on Shown and takes its direction from
    /// the active UI language.
    /// </summary>
    internal SolrorioInsightsForm()
        : this(
            ApplicationServices.CreateItemCatalogReadService(),
            CreateDefaultService(),
            CreateDefaultInvoiceService(),
            PharmacyManagement.Infrastructure.SqlServer.DatabaseCatalogKind.Unknown,
            previewOnly: false,
            leftToRight: UiLanguageCatalog.IsEnglishActive)
    {
    }

    /// <summary>
    /// The services may be null. LoadAsync and ReloadAsync check them and show a status instead of
    /// reading. catalogKind lets a caller skip detection, and previewOnly turns off the automatic
    /// load.
    /// </summary>
    internal SolrorioInsightsForm(
        IItemCatalogReadService catalogService,
        IInventoryInsightReadService service,
        IInvoiceHistoryReadService invoiceService,
        PharmacyManagement.Infrastructure.SqlServer.DatabaseCatalogKind catalogKind,
        bool previewOnly,
        bool leftToRight)
    {
        this.catalogService = catalogService;
        this.service = service;
        this.invoiceService = invoiceService;
        this.catalogKind = catalogKind;
        this.previewOnly = previewOnly;
        presentationLeftToRight = leftToRight;
        Text = Present("تحليلات المخزون");
        ClientSize = new Size(1120, 740);
        MinimumSize = new Size(820, 560);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        KeyPreview = true;
        // The buttons are created before BuildLayout, which places them, and before
        // ApplyPresentation, which rewrites their texts.
        refreshButton = DesktopComponents.Action("solrorioInsightsRefresh", Present("تحديث"), AppIcon.Refresh, primary: false);
        refreshButton.Size = new Size(112, 44);
        refreshButton.Margin = new Padding(6, 22, 6, 6);
        printButton = DesktopComponents.Action("solrorioInsightsPrint", Present("طباعة / PDF"), AppIcon.Print, primary: true);
        printButton.Size = new Size(140, 44);
        printButton.Margin = new Padding(6);
        closeButton = DesktopComponents.Action("solrorioInsightsClose", Present("إغلاق"), AppIcon.Close, primary: false);
        closeButton.Size = new Size(120, 44);
        BuildLayout();
        WireEvents();
        // ApplyPresentation also rebuilds the mode items and the grid columns. That is how the
        // grid gets its first set of columns, because LoadAsync does not build them.
        ApplyPresentation(leftToRight);
        UiTheme.Apply(this);
        UiDirection.Apply(this, leftToRight);
        // The first load waits for Shown, so the window is visible while the catalog and the
        // branches are read.
        if (!previewOnly)
            Shown += async (_, _) => await LoadAsync();
        // Cancels any read still running, so its results are not applied to a closed form.
        FormClosed += (_, _) => CancelLoad();
    }

    /// <summary>
    /// Read-only views of internal state, used along with the verification methods further down.
    /// </summary>
    internal bool PresentationLeftToRight => presentationLeftToRight;
    internal bool IsBusy => busy;
    internal int ModeCount => modeCombo.Items.Count;

    /// <summary>
    /// The member order must match the order of the items in the mode combo, because
    /// ApplyPresentation selects the item at index (int)mode.
    /// </summary>
    private enum InsightMode
    {
        LowStock,
        NearExpiry,
        Value,
        Invoices
    }

    /// <summary>
    /// A combo item that carries a branch number. ToString provides the text the combo shows, and a
    /// null name becomes an empty string.
    /// </summary>
    private sealed class BranchOption
    {
        internal BranchOption(int branch, string text)
        {
            Branch = branch;
            Text = text ?? string.Empty;
        }

        internal int Branch { get; }
        internal string Text { get; }
        public override string ToString() => Text;
    }

    /// <summary>
    /// A combo item that carries the mode. ToString provides the display text, and SelectedMode
    /// reads Mode back from the selected item.
    /// </summary>
    private sealed class ModeOption
    {
        internal ModeOption(InsightMode mode, string text)
        {
            Mode = mode;
            Text = text ?? string.Empty;
        }

        internal InsightMode Mode { get; }
        internal string Text { get; }
        public override string ToString() => Text;
    }

    private static IInventoryInsightReadService CreateDefaultService()
        => ApplicationServices.CreateInventoryInsightReadService();

    private static IInvoiceHistoryReadService CreateDefaultInvoiceService()
        => ApplicationServices.CreateInvoiceHistoryReadService();

    /// <summary>
    /// Builds four layout rows: filters at 78 px, status at 28 px, the grids taking the rest, and
    /// the footer at 60 px. The header panel sits outside the layout and is docked to the top.
    /// </summary>
    private void BuildLayout()
    {
        layout.ColumnCount = 1;
        layout.RowCount = 4;
        layout.Padding = new Padding(16);
        layout.BackColor = UiTheme.Background;
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));

        title.Text = Present("تحليلات المخزون");
        title.AccessibleName = title.Text;
        title.Font = AppFonts.Create(17, FontStyle.Bold);
        title.ForeColor = UiTheme.Text;
        title.Dock = DockStyle.Fill;
        subtitle.Text = Present("نواقص المخزون، وقارب على الانتهاء، وقيمة المخزون، وسجل الفواتير — قراءة فقط من قاعدة SolrorioLite.");
        subtitle.AccessibleName = subtitle.Text;
        subtitle.Font = AppFonts.Create(9.5F);
        subtitle.ForeColor = UiTheme.MutedText;
        subtitle.Dock = DockStyle.Fill;
        var header = new Panel { Name = "solrorioInsightsHeader", Dock = DockStyle.Top, Height = 80, BackColor = ScreenChrome.HeaderBackground, Margin = new Padding(0) };
        header.Controls.Add(title);
        header.Controls.Add(subtitle);

        filters.FlowDirection = FlowDirection.RightToLeft;
        filters.WrapContents = false;
        filters.AutoScroll = true;
        filters.Padding = new Padding(0);
        filters.BackColor = UiTheme.Background;
        // These mode items are replaced by ApplyPresentation, which runs right after BuildLayout
        // in the constructor.
        modeCombo.Items.Add(new ModeOption(InsightMode.LowStock, Present("نواقص المخزون")));
        modeCombo.Items.Add(new ModeOption(InsightMode.NearExpiry, Present("قارب على الانتهاء")));
        modeCombo.Items.Add(new ModeOption(InsightMode.Value, Present("قيمة المخزون")));
        modeCombo.Items.Add(new ModeOption(InsightMode.Invoices, Present("سجل الفواتير")));
        modeCombo.SelectedIndex = 0;
        // The panels are added in this order, and ApplyPresentation later finds them by the names
        // BuildField gives them.
        filters.Controls.Add(BuildField(Present("الفرع"), branchCombo, 170));
        filters.Controls.Add(BuildField(Present("النمط"), modeCombo, 180));
        filters.Controls.Add(BuildField(Present("مهلة الانتهاء (يوم)"), daysBox, 120));
        filters.Controls.Add(BuildField(Present("من"), fromPicker, 140));
        filters.Controls.Add(BuildField(Present("إلى"), toPicker, 140));
        filters.Controls.Add(refreshButton);

        status.Text = Present("جار تحميل تحليلات المخزون...");
        status.Font = AppFonts.Create(9.5F, FontStyle.Bold);
        status.ForeColor = UiTheme.MutedText;
        status.Padding = new Padding(6, 4, 6, 0);
        status.TextAlign = ContentAlignment.MiddleRight;
        status.AccessibleName = status.Text;

        ConfigureGrid(grid);
        ConfigureGrid(lineGrid);
        // Holds the main grid in a row at 100% and the lines grid in a row at 0 px. ShowLineGrid
        // finds this panel by its cell in the layout and resizes the second row.
        var grids = new TableLayoutPanel
        {
            Name = "solrorioInsightsGrids",
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        grids.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grids.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        grids.Controls.Add(grid, 0, 0);
        grids.Controls.Add(lineGrid, 0, 1);
        grids.Name = "solrorioInsightsGrids";

        footer.FlowDirection = FlowDirection.RightToLeft;
        footer.WrapContents = false;
        footer.Padding = new Padding(0, 8, 0, 0);
        footer.BackColor = UiTheme.Background;
        printButton.Margin = new Padding(6);
        closeButton.Margin = new Padding(6);
        footer.Controls.Add(printButton);
        footer.Controls.Add(closeButton);

        layout.Controls.Add(filters, 0, 0);
        layout.Controls.Add(status, 0, 1);
        layout.Controls.Add(grids, 0, 2);
        layout.Controls.Add(footer, 0, 3);
        Controls.Add(layout);
        Controls.Add(header);
        header.BringToFront();
        // The invoice range starts at thirty days before today and ends today.
        fromPicker.Value = DateTime.Today.AddDays(-30);
        toPicker.Value = DateTime.Today;
    }

    /// <summary>
    /// Sets both grids to read-only, single full-row selection, with columns that fill the width in
    /// proportion to their FillWeight.
    /// </summary>
    private static void ConfigureGrid(DataGridView target)
    {
        target.ReadOnly = true;
        target.AllowUserToAddRows = false;
        target.AllowUserToDeleteRows = false;
        target.AllowUserToResizeRows = false;
        target.RowHeadersVisible = false;
        target.MultiSelect = false;
        target.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        target.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        target.BackgroundColor = UiTheme.Surface;
        target.BorderStyle = BorderStyle.None;
        target.EnableHeadersVisualStyles = false;
        target.ColumnHeadersHeight = 38;
        target.GridColor = UiTheme.Border;
        target.DefaultCellStyle.Font = AppFonts.Create(9.5F);
        target.DefaultCellStyle.BackColor = UiTheme.Surface;
        target.DefaultCellStyle.ForeColor = UiTheme.Text;
        target.DefaultCellStyle.SelectionBackColor = UiTheme.Selection;
        target.DefaultCellStyle.SelectionForeColor = UiTheme.Text;
        target.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.SurfaceVariant;
        target.ColumnHeadersDefaultCellStyle.ForeColor = UiTheme.Text;
        target.ColumnHeadersDefaultCellStyle.Font = AppFonts.Create(9F, FontStyle.Bold);
        target.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        target.RowTemplate.Height = 30;
    }

    /// <summary>
    /// Builds a panel with a caption label on top and the input docked below. The panel's name is
    /// the input's name plus "Field", for example "solrorioInsightsBranchField", and
    /// ApplyPresentation relies on that name. The caption is also used as the input's accessible
    /// name.
    /// </summary>
    private static Panel BuildField(string caption, Control input, int width)
    {
        var panel = new Panel { Name = input.Name + "Field", Width = width, Height = 70, Margin = new Padding(6, 0, 6, 0) };
        var label = new Label { Text = caption, Dock = DockStyle.Top, Height = 20, Font = AppFonts.Create(9F, FontStyle.Bold), ForeColor = UiTheme.MutedText };
        input.Dock = DockStyle.Bottom;
        input.Height = 32;
        input.AccessibleName = caption;
        panel.Controls.Add(input);
        panel.Controls.Add(label);
        return panel;
    }

    private void WireEvents()
    {
        // Branch and mode changes reload at once unless PopulateBranches is refilling the list.
        // ReloadAsync also returns early while busy.
        branchCombo.SelectedIndexChanged += async (_, _) => { if (!suppressFilterChange) await ReloadAsync(); };
        modeCombo.SelectedIndexChanged += async (_, _) => { if (!suppressFilterChange) await ReloadAsync(); };
        // Refresh runs the full LoadAsync, including the branch list, rather than ReloadAsync.
        refreshButton.Click += async (_, _) => await LoadAsync();
        printButton.Click += (_, _) => PrintCurrentView();
        closeButton.Click += (_, _) => Close();
        // Selection changes while the invoice grid is being filled are ignored because busy is set
        // then. The load's finally step fetches lines for the current row after it ends.
        grid.SelectionChanged += async (_, _) =>
        {
            if (mode != InsightMode.Invoices || busy) return;
            await LoadSelectedLinesAsync();
        };
        // KeyPreview lets the form see Escape before the focused control. The key is marked
        // handled so it is not passed on.
        KeyDown += (_, args) => { if (args.KeyCode == Keys.Escape) { args.Handled = args.SuppressKeyPress = true; Close(); } };
        CancelButton = closeButton;
    }

    /// <summary>
    /// These entry points run the private load paths directly, with no UI events involved.
    /// </summary>
    internal Task LoadForVerificationAsync()
        => LoadAsync();

    internal Task ReloadForVerificationAsync()
        => ReloadAsync();

    /// <summary>
    /// An out-of-range index returns a completed task and changes nothing. Setting CurrentCell
    /// moves the current row, which LoadSelectedLinesAsync reads. The call here also fires the
    /// SelectionChanged handler when the current row changes.
    /// </summary>
    internal Task SelectInvoiceForVerificationAsync(int index)
    {
        if (index < 0 || index >= grid.Rows.Count) return Task.FromResult(false);
        grid.CurrentCell = grid.Rows[index].Cells[0];
        return LoadSelectedLinesAsync();
    }

    /// <summary>
    /// A full load: check the services, cancel any earlier read, detect the catalog if needed, fill
    /// the branches, then read the selected mode. Cancellation ends the load quietly. A permission
    /// error and other failures show a danger status, and other failures also get the support code
    /// from AppDiagnostics.Log.
    /// </summary>
    private async Task LoadAsync()
    {
        if (service is null || catalogService is null)
        {
            SetStatus(Present("تعذر تهيئة اتصال تحليلات المخزون."), false);
            SetBusy(false);
            return;
        }
        // CancelLoad must run before the new source is stored, so the earlier read sees its token
        // cancelled and stops owning loadCancellation.
        CancelLoad();
        var cts = new CancellationTokenSource();
        loadCancellation = cts;
        // Cleared on every load, although SetUnavailable sets it again right away whenever the
        // stored catalog kind is still not SolrorioLite.
        unavailable = false;
        SetBusy(true);
        try
        {
            if (catalogKind == PharmacyManagement.Infrastructure.SqlServer.DatabaseCatalogKind.Unknown)
                catalogKind = await ApplicationServices.DetectCatalogKindAsync();
            // Any catalog other than SolrorioLite puts the form into the unavailable state for
            // good, since SetUnavailable disables every filter and nothing re-enables them.
            if (catalogKind != PharmacyManagement.Infrastructure.SqlServer.DatabaseCatalogKind.SolrorioLite)
            {
                SetUnavailable();
                return;
            }
            var actor = CurrentActor();
            var branches = await catalogService.ListBranchesAsync(actor, cts.Token);
            // Dropping the result here keeps a superseded load from overwriting the branch list
            // filled by a newer one.
            if (cts.IsCancellationRequested) return;
            PopulateBranches(branches);
            // With no branches there is nothing to read. The grid is emptied and a danger status
            // is shown.
            if (branchCombo.Items.Count == 0)
            {
                grid.Rows.Clear();
                SetStatus(Present("لا توجد فروع نشطة في قاعدة SolrorioLite."), false);
                return;
            }
            await ReadModeAsync(actor, cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (UnauthorizedAccessException)
        {
            SetStatus(Present("ليست لديك صلاحية قراءة تقارير المخزون."), false);
        }
        catch (Exception exception)
        {
            var supportCode = AppDiagnostics.Log("SolrorioInsightsLoad", exception);
            SetStatus(Present("تعذر تحميل تحليلات المخزون.") + " " + Present("رمز الدعم: ") + supportCode, false);
        }
        finally
        {
            // Only the read that still owns loadCancellation clears busy. A read cancelled by a
            // newer one leaves the busy state to that newer read.
            if (ReferenceEquals(loadCancellation, cts))
            {
                loadCancellation = null;
                SetBusy(false);
                // In invoice mode, once busy is cleared, this fetches lines for the row left
                // current after the grid was filled.
                if (mode == InsightMode.Invoices) await LoadSelectedLinesAsync();
            }
            // Disposing again after CancelLoad has already disposed the source has no effect.
            cts.Dispose();
        }
    }

    private async Task ReloadAsync()
    {
        // Ignored while a load runs, before a SolrorioLite catalog is confirmed, or when there is
        // no branch to read. Filter changes made in these states are picked up by the next
        // LoadAsync through SelectedMode.
        if (busy || catalogKind != PharmacyManagement.Infrastructure.SqlServer.DatabaseCatalogKind.SolrorioLite || service is null || branchCombo.Items.Count == 0)
            return;
        CancelLoad();
        var cts = new CancellationTokenSource();
        loadCancellation = cts;
        SetBusy(true);
        try
        {
            // The mode is set and the columns are rebuilt before reading. The populate methods add
            // cells by position, so the columns must already match the new mode.
            mode = SelectedMode();
            BuildColumns();
            await ReadModeAsync(CurrentActor(), cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (UnauthorizedAccessException)
        {
            SetStatus(Present("ليست لديك صلاحية قراءة تقارير المخزون."), false);
        }
        catch (Exception exception)
        {
            var supportCode = AppDiagnostics.Log("SolrorioInsightsMode", exception);
            SetStatus(Present("تعذر تحميل تحليلات المخزون.") + " " + Present("رمز الدعم: ") + supportCode, false);
        }
        finally
        {
            if (ReferenceEquals(loadCancellation, cts))
            {
                loadCancellation = null;
                SetBusy(false);
                if (mode == InsightMode.Invoices) await LoadSelectedLinesAsync();
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Reads the selected branch in the selected mode and fills the grid. Each branch checks the
    /// token after its await and drops stale results. It also updates the status and print button
    /// and logs the user, branch, mode and row count. It throws whatever the service throws, and
    /// the caller handles it.
    /// </summary>
    private async Task ReadModeAsync(OperationActor actor, CancellationToken token)
    {
        // With no branch selected, SelectedBranch returns 0 and that value is sent to the service.
        var branch = SelectedBranch();
        // Taken from the combo again here, because LoadAsync reaches this method without going
        // through ReloadAsync.
        mode = SelectedMode();
        switch (mode)
        {
            case InsightMode.LowStock:
            {
                var rows = await service!.ListLowStockAsync(new LowStockRequest(branch, 300), actor, token);
                if (token.IsCancellationRequested) return;
                PopulateLowStock(rows);
                SetStatus(rows.Count == 0 ? Present("لا توجد نواقص في هذا الفرع.") : string.Format(Present("النواقص: {0}"), rows.Count), true);
                // While a load runs, busy is true, so this leaves print disabled. SetBusy(false)
                // in the caller's finally step then enables it if the grid has rows.
                SetPrintEnabled(rows.Count > 0);
                AppDiagnostics.LogSafeEvent("SolrorioInsightsRead", "User=" + SessionContext.CurrentUser + "; Branch=" + branch + "; Mode=LowStock; Rows=" + rows.Count);
                break;
            }
            case InsightMode.NearExpiry:
            {
                // The window runs from today through today plus daysBox days. With the default of
                // 90, it covers the next 90 days.
                var request = new NearExpiryRequest(branch, DateTime.Today, DateTime.Today.AddDays((double)daysBox.Value), 300);
                var rows = await service!.ListNearExpiryAsync(request, actor, token);
                if (token.IsCancellationRequested) return;
                PopulateNearExpiry(rows);
                SetStatus(rows.Count == 0 ? Present("لا توجد أصناف قاربت على الانتهاء في هذه المهلة.") : string.Format(Present("قارب على الانتهاء: {0}"), rows.Count), true);
                SetPrintEnabled(rows.Count > 0);
                AppDiagnostics.LogSafeEvent("SolrorioInsightsRead", "User=" + SessionContext.CurrentUser + "; Branch=" + branch + "; Mode=NearExpiry; Rows=" + rows.Count);
                break;
            }
            case InsightMode.Value:
            {
                // Value mode always produces a single summary row, so print is allowed even when
                // the branch has no items.
                var summary = await service!.ReadValueAsync(branch, actor, token);
                if (token.IsCancellationRequested) return;
                PopulateValue(summary);
                SetStatus(Present("قيمة المخزون محسوبة من الأسعار المسجلة في قاعدة Solrorio."), true);
                SetPrintEnabled(true);
                AppDiagnostics.LogSafeEvent("SolrorioInsightsRead", "User=" + SessionContext.CurrentUser + "; Branch=" + branch + "; Mode=Value; Items=" + summary.Items);
                break;
            }
            // This default branch handles Invoices, the only other member of the enum.
            default:
            {
                if (invoiceService is null)
                {
                    grid.Rows.Clear();
                    SetStatus(Present("سجل الفواتير غير متاح في هذه الجلسة."), false);
                    SetPrintEnabled(false);
                    return;
                }
                // Only the date parts are compared. A start after the end clears both grids and
                // reads nothing.
                if (fromPicker.Value.Date > toPicker.Value.Date)
                {
                    grid.Rows.Clear();
                    lineGrid.Rows.Clear();
                    SetStatus(Present("تاريخ البداية بعد تاريخ النهاية."), false);
                    SetPrintEnabled(false);
                    return;
                }
                var invoiceQuery = new InvoiceHistoryQuery(branch, fromPicker.Value.Date, toPicker.Value.Date, null, 100);
                var rows = await invoiceService.SearchAsync(invoiceQuery, actor, token);
                if (token.IsCancellationRequested) return;
                PopulateInvoices(rows);
                SetStatus(rows.Count == 0 ? Present("لا توجد فواتير في هذه المدة.") : string.Format(Present("الفواتير: {0}"), rows.Count), true);
                SetPrintEnabled(rows.Count > 0);
                AppDiagnostics.LogSafeEvent("SolrorioInsightsRead", "User=" + SessionContext.CurrentUser + "; Branch=" + branch + "; Mode=Invoices; Rows=" + rows.Count);
                break;
            }
        }
    }

    /// <summary>
    /// Loads the lines of the invoice at the current grid row into the lines grid. It returns with
    /// no change when there is no invoice list, no current row, an out-of-range index, or no
    /// invoice service. It does not touch busy, so the filters stay enabled while lines load.
    /// </summary>
    private async Task LoadSelectedLinesAsync()
    {
        if (invoiceRows is null || grid.CurrentRow is null) return;
        var index = grid.CurrentRow.Index;
        if (index < 0 || index >= invoiceRows.Count) return;
        var entry = invoiceRows[index];
        if (invoiceService is null) return;
        CancelLoad();
        var cts = new CancellationTokenSource();
        // This cancels any earlier read and takes loadCancellation, so a main load started
        // afterwards will cancel this lines read through CancelLoad.
        loadCancellation = cts;
        try
        {
            // The entry's own ProcId and Branch identify the invoice, so the lookup does not
            // depend on the branch combo.
            var lines = await invoiceService.ListLinesAsync(entry.ProcId, entry.Branch, CurrentActor(), cts.Token);
            if (cts.IsCancellationRequested) return;
            PopulateLines(lines);
        }
        catch (OperationCanceledException) { }
        catch (UnauthorizedAccessException)
        {
            SetStatus(Present("ليست لديك صلاحية قراءة سجل الفواتير."), false);
        }
        catch (Exception exception)
        {
            var supportCode = AppDiagnostics.Log("SolrorioInsightsLines", exception);
            SetStatus(Present("تعذر تحميل أصناف الفاتورة.") + " " + Present("رمز الدعم: ") + supportCode, false);
        }
        finally
        {
            // Releases loadCancellation only if no newer read has taken it.
            if (ReferenceEquals(loadCancellation, cts)) loadCancellation = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Clears and rebuilds the main grid's columns for the current mode. The column order must
    /// match the order of the values in the matching Populate method. The lines grid gets its
    /// columns only in invoice mode and is left without columns otherwise.
    /// </summary>
    private void BuildColumns()
    {
        grid.Columns.Clear();
        switch (mode)
        {
            case InsightMode.LowStock:
                AddColumn("solrorioInsightSymbol", Present("اسم الصنف"), 24, true);
                AddColumn("solrorioInsightNameEn", Present("الاسم الإنجليزي"), 20, true);
                AddColumn("solrorioInsightBarcode", Present("الباركود"), 16);
                AddColumn("solrorioInsightQuantity", Present("الكمية"), 10);
                AddColumn("solrorioInsightLimit", Present("الحد"), 10);
                AddColumn("solrorioInsightShortage", Present("النقص"), 10);
                AddColumn("solrorioInsightPurchase", Present("سعر الشراء"), 10);
                break;
            case InsightMode.NearExpiry:
                AddColumn("solrorioInsightSymbol", Present("اسم الصنف"), 26, true);
                AddColumn("solrorioInsightBarcode", Present("الباركود"), 20);
                AddColumn("solrorioInsightQuantity", Present("الكمية"), 12);
                AddColumn("solrorioInsightExpiry", Present("تاريخ الانتهاء"), 18);
                AddColumn("solrorioInsightRemaining", Present("المتبقي (يوم)"), 12);
                AddColumn("solrorioInsightPurchase", Present("سعر الشراء"), 12);
                break;
            case InsightMode.Value:
                AddColumn("solrorioInsightBranch", Present("الفرع"), 10);
                AddColumn("solrorioInsightItems", Present("الأصناف"), 10);
                AddColumn("solrorioInsightWithStock", Present("بأرصدة"), 10);
                AddColumn("solrorioInsightZero", Present("صفر"), 10);
                AddColumn("solrorioInsightNegative", Present("سالب"), 10);
                AddColumn("solrorioInsightQuantity", Present("الكمية"), 12);
                AddColumn("solrorioInsightCostValue", Present("قيمة التكلفة"), 14);
                AddColumn("solrorioInsightSaleValue", Present("قيمة البيع"), 14);
                break;
            default:
                AddColumn("solrorioInvoiceDate", Present("التاريخ"), 18);
                AddColumn("solrorioInvoiceKind", Present("النوع"), 10);
                AddColumn("solrorioInvoiceNet", Present("الصافي"), 14);
                AddColumn("solrorioInvoicePaid", Present("المدفوع"), 12);
                AddColumn("solrorioInvoiceRemain", Present("المتبقي"), 12);
                AddColumn("solrorioInvoiceCustomer", Present("العميل"), 20, true);
                AddColumn("solrorioInvoiceLines", Present("عدد الأصناف"), 12);
                break;
        }
        lineGrid.Columns.Clear();
        if (mode == InsightMode.Invoices)
        {
            AddLineColumn("solrorioInvoiceLineSymbol", Present("اسم الصنف"), 26);
            AddLineColumn("solrorioInvoiceLineBarcode", Present("الباركود"), 18);
            AddLineColumn("solrorioInvoiceLineQuantity", Present("الكمية"), 12);
            AddLineColumn("solrorioInvoiceLineSale", Present("سعر البيع"), 14);
            AddLineColumn("solrorioInvoiceLineExpiry", Present("تاريخ الانتهاء"), 18);
            AddLineColumn("solrorioInvoiceLineBatch", Present("التشغيلة"), 12);
        }
    }

    /// <summary>
    /// FillWeight sets each column's share of the width under Fill sizing. Text columns pass
    /// rightAligned to align right, and every other column is centered. Sorting is turned off so
    /// grid rows stay in the same order as invoiceRows.
    /// </summary>
    private void AddColumn(string name, string caption, int weight, bool rightAligned = false)
    {
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = caption,
            FillWeight = weight,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ReadOnly = true,
            DefaultCellStyle = { Alignment = rightAligned ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleCenter }
        });
    }

    private void AddLineColumn(string name, string caption, int weight)
        => lineGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = caption,
            FillWeight = weight,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
        });

    /// <summary>
    /// Replaces the grid rows with one row per item. Null text becomes empty and numbers go through
    /// FormatNumber. The lines grid is hidden because it belongs only to invoice mode.
    /// </summary>
    private void PopulateLowStock(IReadOnlyList<LowStockItem> rows)
    {
        grid.Rows.Clear();
        foreach (var item in rows)
            grid.Rows.Add(
                item.Symbol ?? string.Empty,
                item.NameEn ?? string.Empty,
                item.Barcode ?? string.Empty,
                FormatNumber(item.Quantity),
                FormatNumber(item.Limit),
                FormatNumber(item.Shortage),
                FormatNumber(item.PurchasePrice));
        ShowLineGrid(false);
    }

    /// <summary>
    /// Missing expiry dates or remaining-day counts show as empty cells. Dates use the invariant
    /// yyyy-MM-dd form.
    /// </summary>
    private void PopulateNearExpiry(IReadOnlyList<NearExpiryItem> rows)
    {
        grid.Rows.Clear();
        foreach (var item in rows)
            grid.Rows.Add(
                item.Symbol ?? string.Empty,
                item.Barcode ?? string.Empty,
                FormatNumber(item.Quantity),
                item.ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
                item.DaysRemaining?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                FormatNumber(item.PurchasePrice));
        ShowLineGrid(false);
    }

    /// <summary>
    /// Writes the single summary as one row. Counts use the invariant culture, and amounts go
    /// through FormatNumber.
    /// </summary>
    private void PopulateValue(InventoryValueSummary summary)
    {
        grid.Rows.Clear();
        grid.Rows.Add(
            summary.Branch.ToString(CultureInfo.InvariantCulture),
            summary.Items.ToString(CultureInfo.InvariantCulture),
            summary.ItemsWithStock.ToString(CultureInfo.InvariantCulture),
            summary.ZeroStock.ToString(CultureInfo.InvariantCulture),
            summary.NegativeStock.ToString(CultureInfo.InvariantCulture),
            FormatNumber(summary.Quantity),
            FormatNumber(summary.CostValue),
            FormatNumber(summary.SaleValue));
        ShowLineGrid(false);
    }

    /// <summary>
    /// Keeps the list for LoadSelectedLinesAsync and writes one row per entry in list order. The
    /// lines grid is shown only when there is at least one invoice.
    /// </summary>
    private void PopulateInvoices(IReadOnlyList<InvoiceHistoryEntry> rows)
    {
        invoiceRows = rows;
        grid.Rows.Clear();
        foreach (var entry in rows)
            grid.Rows.Add(
                entry.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                InvoiceKind(entry.DocumentTypeCode, entry.IsPurchase),
                FormatNumber(entry.NetAmount),
                FormatNumber(entry.Paid),
                FormatNumber(entry.Remain),
                entry.CustomerName ?? string.Empty,
                entry.LineCount.ToString(CultureInfo.InvariantCulture));
        // Lines of the previous selection are cleared; new lines come from the selection handler
        // or from the load once it ends.
        lineGrid.Rows.Clear();
        ShowLineGrid(rows.Count > 0);
    }

    /// <summary>
    /// Known document codes map to their captions. Any other code falls back to purchase or sale
    /// based on isPurchase, so a code of "99" with isPurchase false shows the sale caption.
    /// </summary>
    private string InvoiceKind(string code, bool isPurchase) => code switch
    {
        "01" => Present("شراء"),
        "02" => Present("بيع"),
        "11" => Present("مرتجع شراء"),
        "12" => Present("مرتجع بيع"),
        _ => Present(isPurchase ? "شراء" : "بيع")
    };

    /// <summary>
    /// Replaces the lines grid content with the lines of one invoice, in the order the service
    /// returned them.
    /// </summary>
    private void PopulateLines(IReadOnlyList<InvoiceHistoryLine> lines)
    {
        lineGrid.Rows.Clear();
        foreach (var line in lines)
            lineGrid.Rows.Add(
                line.Symbol ?? string.Empty,
                line.Barcode ?? string.Empty,
                FormatNumber(line.Quantity),
                FormatNumber(line.SalePrice),
                line.ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
                line.BatchNumber ?? string.Empty);
    }

    /// <summary>
    /// Hiding the grid alone would still leave its row taking space. This also sets the second row
    /// of the grids panel to 140 px when shown and to 0 px when hidden.
    /// </summary>
    private void ShowLineGrid(bool visible)
    {
        lineGrid.Visible = visible;
        var container = layout.GetControlFromPosition(0, 2) as TableLayoutPanel;
        if (container is not null)
            container.RowStyles[1].Height = visible ? 140 : 0;
    }

    /// <summary>
    /// Print stays off while a read runs or while the form is unavailable, whatever the caller asks
    /// for.
    /// </summary>
    private void SetPrintEnabled(bool enabled)
        => printButton.Enabled = enabled && !busy && !unavailable;

    /// <summary>
    /// Copies the main grid as text into a table whose columns are named by the headers, then opens
    /// a print preview with the form title and the mode title. The lines grid is not included. It
    /// does nothing while unavailable or while the grid has no columns.
    /// </summary>
    private void PrintCurrentView()
    {
        if (unavailable || grid.Columns.Count == 0)
        {
            return;
        }

        var table = new DataTable();
        foreach (DataGridViewColumn column in grid.Columns)
        {
            table.Columns.Add(column.HeaderText, typeof(string));
        }

        foreach (DataGridViewRow row in grid.Rows)
        {
            if (!row.IsNewRow)
            {
                var values = new object[grid.Columns.Count];
                for (var i = 0; i < grid.Columns.Count; i++)
                {
                    // Cells are copied as the text already shown, so the numbers keep the
                    // FormatNumber format.
                    values[i] = Convert.ToString(row.Cells[i].Value ?? string.Empty, CultureInfo.InvariantCulture) ?? string.Empty;
                }

                table.Rows.Add(values);
            }
        }

        DataTablePrintPreview.Show(this, Present("تحليلات المخزون"), Present(ModeTitle()), table);
    }

    /// <summary>
    /// Returns the Arabic mode title, which the caller passes through Present.
    /// </summary>
    private string ModeTitle() => mode switch
    {
        InsightMode.LowStock => "نواقص المخزون",
        InsightMode.NearExpiry => "قارب على الانتهاء",
        InsightMode.Value => "قيمة المخزون",
        _ => "سجل الفواتير"
    };

    /// <summary>
    /// Uses up to four decimals and drops trailing zeros in the invariant culture. For example,
    /// 12.5 gives "12.5", 3.14159 gives "3.1416", 10 gives "10", and null gives an empty string.
    /// </summary>
    private static string FormatNumber(double? value)
        => value.HasValue ? value.Value.ToString("0.####", CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// A fresh actor is built for each call from the current session's user and role, and it is
    /// passed to every service read.
    /// </summary>
    private OperationActor CurrentActor() => new()
    {
        UserName = SessionContext.CurrentUser,
        UserRole = SessionContext.CurrentRole
    };

    /// <summary>
    /// Rebuilds the branch list and selects the branch marked IsDefault. If several are marked, the
    /// last one wins. If none is marked, the first branch is selected. For example, with branches
    /// [A, B default, C], index 1 is selected.
    /// </summary>
    private void PopulateBranches(IReadOnlyList<ItemCatalogBranch> branches)
    {
        suppressFilterChange = true;
        try
        {
            branchCombo.Items.Clear();
            var selected = 0;
            for (var i = 0; i < branches.Count; i++)
            {
                var branch = branches[i];
                branchCombo.Items.Add(new BranchOption(branch.Branch, branch.Name));
                if (branch.IsDefault) selected = i;
            }
            if (branchCombo.Items.Count > 0) branchCombo.SelectedIndex = selected;
        }
        finally
        {
            suppressFilterChange = false;
        }
    }

    /// <summary>
    /// Returns 0 when nothing is selected.
    /// </summary>
    private int SelectedBranch()
        => branchCombo.SelectedItem is BranchOption option ? option.Branch : 0;

    /// <summary>
    /// Falls back to LowStock when nothing is selected.
    /// </summary>
    private InsightMode SelectedMode()
        => modeCombo.SelectedItem is ModeOption option ? option.Mode : InsightMode.LowStock;

    /// <summary>
    /// Clears the grid and its columns, disables every filter and both action buttons, and shows a
    /// danger status. The close button stays usable.
    /// </summary>
    private void SetUnavailable()
    {
        unavailable = true;
        grid.Rows.Clear();
        grid.Columns.Clear();
        lineGrid.Visible = false;
        branchCombo.Enabled = false;
        modeCombo.Enabled = false;
        daysBox.Enabled = false;
        fromPicker.Enabled = false;
        toPicker.Enabled = false;
        refreshButton.Enabled = false;
        printButton.Enabled = false;
        SetStatus(Present("هذه الشاشة تعمل فقط عند الربط بقاعدة SolrorioLite. غيّر الاتصال من إعدادات قاعدة البيانات (F1)."), false);
    }

    /// <summary>
    /// Locks or unlocks the filters and refresh, and sets the wait cursor. When unlocking, print is
    /// enabled only if the grid has rows. When unavailable, it keeps refresh and print off and
    /// clears the wait cursor without touching the filters.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        if (unavailable)
        {
            refreshButton.Enabled = false;
            printButton.Enabled = false;
            UseWaitCursor = false;
            return;
        }
        branchCombo.Enabled = !value;
        modeCombo.Enabled = !value;
        daysBox.Enabled = !value;
        fromPicker.Enabled = !value;
        toPicker.Enabled = !value;
        refreshButton.Enabled = !value;
        printButton.Enabled = !value && grid.Rows.Count > 0;
        UseWaitCursor = value;
    }

    /// <summary>
    /// Only an explicit false gives the danger colour. True and null both use the muted colour.
    /// </summary>
    private void SetStatus(string text, bool? success)
    {
        status.Text = text;
        status.AccessibleName = text;
        status.ForeColor = success == false ? UiTheme.Danger : UiTheme.MutedText;
    }

    /// <summary>
    /// The field is cleared before cancelling, so the cancelled read's ownership check fails and it
    /// leaves busy alone. Cancel can meet a source already disposed by its owner's finally step,
    /// which is why that exception is caught.
    /// </summary>
    private void CancelLoad()
    {
        var current = loadCancellation;
        loadCancellation = null;
        if (current is null) return;
        try { current.Cancel(); }
        catch (ObjectDisposedException) { }
        current.Dispose();
    }

    /// <summary>
    /// Arabic is the source text. In left-to-right mode it is looked up in UiLanguageCatalog, and
    /// otherwise it is returned unchanged.
    /// </summary>
    private string Present(string arabicText)
        => presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;

    /// <summary>
    /// Rewrites every visible caption through Present, rebuilds the mode items and columns, and
    /// sets the flow directions. Present reads the direction fixed at construction, while the
    /// argument sets only the flow directions and UiDirection.
    /// </summary>
    internal void ApplyPresentation(bool leftToRight)
    {
        Text = Present("تحليلات المخزون");
        title.Text = Present("تحليلات المخزون");
        title.AccessibleName = title.Text;
        subtitle.Text = Present("نواقص المخزون، وقارب على الانتهاء، وقيمة المخزون، وسجل الفواتير — قراءة فقط من قاعدة SolrorioLite.");
        subtitle.AccessibleName = subtitle.Text;
        refreshButton.Text = Present("تحديث");
        refreshButton.AccessibleName = Present("تحديث");
        printButton.Text = Present("طباعة / PDF");
        printButton.AccessibleName = Present("طباعة / PDF");
        closeButton.Text = Present("إغلاق");
        closeButton.AccessibleName = Present("إغلاق");
        // Rebuilding the items raises SelectedIndexChanged, but ReloadAsync returns early until a
        // SolrorioLite catalog has been confirmed and while a load runs.
        modeCombo.Items.Clear();
        modeCombo.Items.Add(new ModeOption(InsightMode.LowStock, Present("نواقص المخزون")));
        modeCombo.Items.Add(new ModeOption(InsightMode.NearExpiry, Present("قارب على الانتهاء")));
        modeCombo.Items.Add(new ModeOption(InsightMode.Value, Present("قيمة المخزون")));
        modeCombo.Items.Add(new ModeOption(InsightMode.Invoices, Present("سجل الفواتير")));
        // This depends on the enum order matching the order the items were added in.
        modeCombo.SelectedIndex = (int)mode;
        // Field panels are matched by the names BuildField gave them. Controls that are not
        // panels, or that carry any other name, keep their text.
        foreach (Control control in filters.Controls)
        {
            if (control is not Panel field) continue;
            string? caption = field.Name switch
            {
                "solrorioInsightsBranchField" => "الفرع",
                "solrorioInsightsModeField" => "النمط",
                "solrorioInsightsDaysField" => "مهلة الانتهاء (يوم)",
                "solrorioInsightsFromField" => "من",
                "solrorioInsightsToField" => "إلى",
                _ => null
            };
            if (caption is null) continue;
            foreach (Control child in field.Controls)
            {
                if (child is Label label)
                {
                    label.Text = Present(caption);
                    label.AccessibleName = label.Text;
                    break;
                }
            }
        }
        // Rebuilding the columns also clears the main grid's columns, so rows shown before this
        // call must be read again to appear under the new headers.
        BuildColumns();
        grid.AccessibleName = Present("تحليلات المخزون");
        lineGrid.AccessibleName = Present("أصناف الفاتورة");
        status.AccessibleName = status.Text;
        filters.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        footer.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        UiDirection.Apply(this, leftToRight);
    }
}
