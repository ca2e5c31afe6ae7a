/*
 * Shows a read-only window that lists accounting entries returned by a date-range integrity check,
 * or fixed sample rows in preview mode. A load validates the two dates, asks a session from the
 * injected factory to load the range, and binds the result to the grid. The status text and count
 * are stored so that they can be redrawn when the display direction changes. A generation counter
 * and a cancellation source let a newer load, a filter edit, a session change or closing the form
 * make any pending load drop its result.
 */
using System;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia;

internal sealed class AccountingIntegrityForm : Form
{
    /// <summary>
    /// When true, no load is ever started and the grid shows the rows built by CreatePreviewIssues.
    /// </summary>
    private readonly bool previewMode;
    private readonly Func<AccountingIntegrityReadSession> sessionFactory;
    /// <summary>
    /// Drives localization: Localize translates only when this is true, and Arabic text is shown as
    /// written otherwise.
    /// </summary>
    private bool leftToRight;
    /// <summary>
    /// The last status is kept as its Arabic source, not as shown text, so ApplyPresentation can
    /// translate it again after a direction switch.
    /// </summary>
    private string? statusArabic;
    private bool? statusSuccess;
    /// <summary>
    /// Set only for count messages, where statusArabic holds a format template rather than final
    /// text.
    /// </summary>
    private int? statusCount;
    private CancellationTokenSource? readCancellation;
    /// <summary>
    /// CancelRead increments this, and a load compares it with the value it captured to detect that
    /// it was superseded.
    /// </summary>
    private int readGeneration;
    private readonly AntdUI.DatePicker fromDate = DesktopComponents.DatePicker("integrityFromDate", "تاريخ بداية فحص سلامة القيود", DateTime.Today);
    private readonly AntdUI.DatePicker toDate = DesktopComponents.DatePicker("integrityToDate", "تاريخ نهاية فحص سلامة القيود", DateTime.Today);
    private readonly DataGridView grid = new() { Name = "accountingIntegrityGrid", AccessibleName = "القيود التي تحتاج مراجعة" };
    private readonly Label status = new() { Name = "accountingIntegrityStatus" };

    internal AccountingIntegrityForm() : this(false)
    {
    }

    internal AccountingIntegrityForm(bool previewMode) : this(previewMode, null)
    {
    }

    /// <summary>
    /// Callers with no session factory get the application's default integrity read session.
    /// </summary>
    internal AccountingIntegrityForm(bool previewMode, Func<AccountingIntegrityReadSession>? sessionFactory)
    {
        this.previewMode = previewMode;
        this.sessionFactory = sessionFactory ?? ApplicationServices.CreateAccountingIntegrityReadSession;
        leftToRight = UiDirection.IsLeftToRight;
        Text = "فحص سلامة القيود";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(760, 520);
        Size = new Size(940, 620);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true; MinimizeBox = true;
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        BuildLayout();
        // Keeps the header laid out whenever its size changes.
        Controls["accountingIntegrityHeader"]!.Resize += (_, _) => LayoutHeader();
        UiTheme.Apply(this);
        // In preview mode the strip added by theming is removed, so the preview shows no session
        // strip.
        if (previewMode && Controls["__UiStatusStrip"] is Control preReferenceStrip)
        {
            Controls.Remove(preReferenceStrip);
            preReferenceStrip.Dispose();
        }
        ApplyVisualChrome();
        // Rebinding rebuilds the columns, so headers, formats and widths are applied again after
        // every bind.
        grid.DataBindingComplete += (_, _) => ApplyGridPresentation();
        // The default range runs from January 1 of the current year to today. The change handlers
        // are attached further down, so setting these values here does not call FiltersChanged.
        fromDate.Value = new DateTime(DateTime.Today.Year, 1, 1);
        toDate.Value = DateTime.Today;
        // In left-to-right mode the cell values of the "الحالة" column are translated as they are
        // drawn. The bound data itself keeps its Arabic values.
        grid.CellFormatting += (_, args) =>
        {
            if (!leftToRight || args.RowIndex < 0 || args.ColumnIndex < 0 ||
                grid.Columns[args.ColumnIndex].Name != "الحالة" || args.Value is null)
                return;
            args.Value = Localize(Convert.ToString(args.Value)!);
            args.FormattingApplied = true;
        };
        if (previewMode)
            grid.DataSource = CreatePreviewIssues();
        ApplyPresentation(leftToRight);
        if (!previewMode)
        {
            // Only live forms load from the database, here once on first show.
            Load += (_, _) => LoadIssues();
            FormClosed += (_, _) => CancelRead();
            // Disposal cancels any pending read and releases the bound table.
            Disposed += (_, _) => { CancelRead(); ClearIssues(); };
            UiSessionSubscription.Attach(this, () =>
            {
                CancelRead();
                ClearIssues();
                SetStatus("تغيرت جلسة المستخدم. أعد تحميل القائمة.", false);
            });
            // Both value and text events are watched, so typing a date and picking one each
            // invalidate the shown results.
            fromDate.ValueChanged += (_, _) => FiltersChanged();
            toDate.ValueChanged += (_, _) => FiltersChanged();
            fromDate.TextChanged += (_, _) => FiltersChanged();
            toDate.TextChanged += (_, _) => FiltersChanged();
        }
        else
        {
            SetStatus("معاينة واجهة القراءة فقط؛ لم يُنفذ فحص على قاعدة البيانات.");
        }
    }

    private string Localize(string arabic) => leftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;

    /// <summary>
    /// A plain status clears statusCount, so a later redraw does not treat this text as a template.
    /// </summary>
    private void SetStatus(string arabic, bool? success = null)
    {
        statusArabic = arabic;
        statusSuccess = success; statusCount = null;
        var text = Localize(arabic); UiTheme.SetStatus(status, text, success);
        status.AccessibleName = text; status.BackColor = UiTheme.Background;
    }
    /// <summary>
    /// The template is localized before formatting, so any translation must keep the {0} slot. For
    /// example, a count of 3 fills the slot with 3.
    /// </summary>
    private void SetCountStatus(string arabicTemplate, int count, bool? success)
    {
        statusArabic = arabicTemplate;
        statusCount = count; statusSuccess = success;
        var text = string.Format(Localize(arabicTemplate), count); UiTheme.SetStatus(status, text, success);
        status.AccessibleName = text; status.BackColor = UiTheme.Background;
    }

    /// <summary>
    /// Re-applies every visible text, the direction and the layout for the chosen direction, then
    /// re-issues the stored status in that language.
    /// </summary>
    internal void ApplyPresentation(bool useLeftToRight)
    {
        leftToRight = useLeftToRight;
        grid.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
        Text = Localize("فحص سلامة القيود");
        var header = (Panel)Controls["accountingIntegrityHeader"]!;
        header.Controls["accountingIntegrityTitle"]!.Text = Text;
        header.Controls["accountingIntegritySubtitle"]!.Text = Localize("قراءة فقط دون تعديل.");
        header.Controls["accountingIntegritySubtitle"]!.AccessibleDescription =
            Localize("فحص قراءة فقط: يعرض القيود غير المتوازنة أو التي لا تحتوي أسطراً، ولا يصلحها تلقائياً.");
        var filters = (TableLayoutPanel)Controls["accountingIntegrityFilters"]!;
        filters.GetControlFromPosition(0, 0)!.Text = Localize("من تاريخ");
        filters.GetControlFromPosition(2, 0)!.Text = Localize("إلى تاريخ");
        fromDate.AccessibleName = Localize("تاريخ بداية فحص سلامة القيود");
        toDate.AccessibleName = Localize("تاريخ نهاية فحص سلامة القيود");
        var footer = (Panel)Controls["accountingIntegrityActions"]!;
        var refresh = (AntdUI.Button)footer.Controls["refreshAccountingIntegrity"]!;
        var close = (AntdUI.Button)footer.Controls["closeAccountingIntegrity"]!;
        refresh.Text = Localize("إعادة الفحص"); close.Text = Localize("إغلاق");
        refresh.AccessibleName = Localize("إعادة فحص سلامة القيود"); close.AccessibleName = Localize("إغلاق فحص سلامة القيود");
        status.AccessibleName = Localize("نتيجة فحص سلامة القيود");
        grid.AccessibleName = Localize("القيود التي تحتاج مراجعة");
        UiDirection.Apply(this, leftToRight);
        ApplyGridPresentation();
        LayoutFooter(footer, refresh, close);
        LayoutHeader();
        ApplyVisualChrome();
        // A count status is rebuilt from its template and number, and any other status is shown
        // again as stored.
        if (statusArabic is not null)
        {
            if (statusCount is int statusCountValue)
                SetCountStatus(statusArabic, statusCountValue, statusSuccess);
            else
                SetStatus(statusArabic, statusSuccess);
        }
        grid.Invalidate();
    }

    private void ApplyGridPresentation()
    {
        UiDirection.Apply(grid, leftToRight);
        // Column names are the Arabic source keys, so headers are localized from them. Cell
        // formatting and the column lookups below still use those names.
        foreach (DataGridViewColumn column in grid.Columns) column.HeaderText = Localize(column.Name);
        ConfigureGridColumns();
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // The header row uses a fixed 60-pixel height that the grid does not resize.
        grid.ColumnHeadersHeight = 60;
    }

    /// <summary>
    /// Builds two sample rows that use the same column names as live results: one entry with zero
    /// lines and zero totals, and one whose debit exceeds its credit by 50.50.
    /// </summary>
    private static DataTable CreatePreviewIssues()
    {
        var table = new DataTable();
        table.Columns.Add("رقم القيد", typeof(int));
        table.Columns.Add("التاريخ", typeof(DateTime));
        table.Columns.Add("المصدر", typeof(string));
        table.Columns.Add("رقم المرجع", typeof(string));
        table.Columns.Add("البيان", typeof(string));
        table.Columns.Add("عدد الأسطر", typeof(int));
        table.Columns.Add("إجمالي المدين", typeof(decimal));
        table.Columns.Add("إجمالي الدائن", typeof(decimal));
        table.Columns.Add("الفرق", typeof(decimal));
        table.Columns.Add("الحالة", typeof(string));
        table.Rows.Add(1037, new DateTime(2026, 9, 22), "Manual", "", "قيد مراجعة افتتاحي", 0, 0m, 0m, 0m, "قيد بلا أسطر");
        table.Rows.Add(1042, new DateTime(2026, 9, 23), "SalesInvoice", "INV-1042",
            "فاتورة مبيعات — Batch 500 mg", 2, 1250.50m, 1200.00m, 50.50m, "القيد غير متوازن");
        return table;
    }

    /// <summary>
    /// Applies formatting by value type, so any decimal column shows two decimals and any date
    /// column shows year/month/day, whatever columns the result has.
    /// </summary>
    private void ConfigureGridColumns()
    {
        foreach (DataGridViewColumn column in grid.Columns)
        {
            if (column.ValueType == typeof(decimal)) column.DefaultCellStyle.Format = "N2";
            if (column.ValueType == typeof(DateTime)) column.DefaultCellStyle.Format = "yyyy/MM/dd";
            if (column.Name == "البيان") column.FillWeight = 190;
        }
        if (grid.Columns.Contains("الحالة"))
        {
            // Moves the status column to the second display position. With only one column,
            // Math.Min gives 0 instead of an index that is out of range.
            grid.Columns["الحالة"]!.DisplayIndex = Math.Min(1, grid.Columns.Count - 1);
            grid.Columns["الحالة"]!.MinimumWidth = 190;
            // Turns off fill sizing for this column, so it keeps a fixed 190-pixel width while the
            // other columns share the rest.
            grid.Columns["الحالة"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns["الحالة"]!.Width = 190;
        }
    }

    /// <summary>
    /// Controls are added grid card first and header last. WinForms docks the last-added control
    /// first, so the header, filters and status stack downward from the top, the actions sit at the
    /// bottom, and the grid card fills what remains.
    /// </summary>
    private void BuildLayout()
    {
        var header = new Panel { Name = "accountingIntegrityHeader", Dock = DockStyle.Top, Height = 82, Padding = new Padding(22, 12, 22, 10), BackColor = UiTheme.Background };
        var title = new Label { Name = "accountingIntegrityTitle", Dock = DockStyle.Top, Height = 34, Text = "فحص سلامة القيود", TextAlign = ContentAlignment.MiddleRight, Font = AppFonts.Create(16F, FontStyle.Bold) };
        var subtitle = new Label { Name = "accountingIntegritySubtitle", Dock = DockStyle.Fill, Text = "قراءة فقط دون تعديل.", TextAlign = ContentAlignment.MiddleRight };
        // The subtitle is added before the title so the Top-docked title takes the upper band and
        // the subtitle fills the space below it.
        header.Controls.Add(subtitle); header.Controls.Add(title);

        // The four columns alternate an auto-sized caption with a half-width date picker.
        var filters = new TableLayoutPanel { Name = "accountingIntegrityFilters", Dock = DockStyle.Top, Height = 62, ColumnCount = 4, Padding = new Padding(22, 10, 22, 6) };
        filters.RowCount = 1; filters.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        filters.Controls.Add(CreateCaption("من تاريخ"), 0, 0); filters.Controls.Add(fromDate, 1, 0);
        filters.Controls.Add(CreateCaption("إلى تاريخ"), 2, 0); filters.Controls.Add(toDate, 3, 0);
        fromDate.Dock = DockStyle.Fill; toDate.Dock = DockStyle.Fill;
        fromDate.Margin = new Padding(4, 0, 4, 0); toDate.Margin = new Padding(4, 0, 4, 0);
        fromDate.MinimumSize = new Size(0, 44); toDate.MinimumSize = new Size(0, 44);

        var actions = new Panel { Name = "accountingIntegrityActions", Dock = DockStyle.Bottom, Height = 64, BackColor = UiTheme.Background };
        var refresh = DesktopComponents.Action("refreshAccountingIntegrity", "إعادة الفحص", AppIcon.Refresh, false);
        // The refresh button runs the same load path as the initial Load event.
        refresh.AccessibleName = "إعادة فحص سلامة القيود"; refresh.Size = new Size(160, 44); refresh.Click += (_, _) => LoadIssues();
        var close = DesktopComponents.Action("closeAccountingIntegrity", "إغلاق", AppIcon.Close, false);
        close.AccessibleName = "إغلاق فحص سلامة القيود"; close.Size = new Size(118, 44); close.Click += (_, _) => Close();
        actions.Controls.Add(refresh); actions.Controls.Add(close);
        actions.Resize += (_, _) => LayoutFooter(actions, refresh, close);

        status.Dock = DockStyle.Top; status.AccessibleRole = AccessibleRole.StatusBar; status.Height = 42;
        status.Padding = new Padding(24, 4, 24, 4); status.TextAlign = ContentAlignment.MiddleRight;
        status.AccessibleName = "نتيجة فحص سلامة القيود";
        var gridCard = DesktopComponents.Card("accountingIntegrityGridCard"); gridCard.Dock = DockStyle.Fill; gridCard.Padding = new Padding(12);
        // The grid is read-only: no row editing, adding or deleting, and only column reordering is
        // allowed.
        grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
        grid.AllowUserToOrderColumns = true; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.RowHeadersVisible = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        gridCard.Controls.Add(grid); Controls.Add(gridCard); Controls.Add(status); Controls.Add(actions); Controls.Add(filters); Controls.Add(header);
        UiTheme.ApplyDataGridQuality(grid, "لا توجد قيود تحتاج مراجعة في الفترة المحددة");
        AntdThemeAdapter.Apply(fromDate); AntdThemeAdapter.Apply(toDate); AntdThemeAdapter.Apply(gridCard);
        LayoutFooter(actions, refresh, close);
    }

    private static Label CreateCaption(string text) => new()
    {
        AutoSize = true, Padding = new Padding(0, 6, 8, 0), Text = text,
        TextAlign = ContentAlignment.MiddleRight, Font = AppFonts.Create(9.5F, FontStyle.Bold)
    };

    /// <summary>
    /// Re-applies theme colors that theming or rebinding may reset, and is called again after each
    /// direction change.
    /// </summary>
    private void ApplyVisualChrome()
    {
        var header = (Panel)Controls["accountingIntegrityHeader"]!;
        var footer = (Panel)Controls["accountingIntegrityActions"]!;
        // Moving the strip to the last child index makes it dock before the other controls, so it
        // claims its edge first.
        if (Controls["__UiStatusStrip"] is Control referenceStrip) Controls.SetChildIndex(referenceStrip, Controls.Count - 1);
        header.BackColor = UiTheme.Background;
        var title = (Label)header.Controls["accountingIntegrityTitle"]!;
        var subtitle = (Label)header.Controls["accountingIntegritySubtitle"]!;
        title.BackColor = UiTheme.Background; title.ForeColor = UiTheme.Text;
        subtitle.BackColor = UiTheme.Background; subtitle.ForeColor = UiTheme.MutedText;
        var filters = (TableLayoutPanel)Controls["accountingIntegrityFilters"]!;
        filters.BackColor = UiTheme.Background;
        foreach (Control child in filters.Controls)
        {
            if (child is Label label) { label.BackColor = UiTheme.Background; label.ForeColor = UiTheme.Text; }
        }
        status.BackColor = UiTheme.Background; status.ForeColor = UiTheme.MutedText;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.Primary;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
        // Header selection colors are set on every existing column because a new bind creates new
        // header cells.
        foreach (DataGridViewColumn column in grid.Columns)
        {
            column.HeaderCell.Style.SelectionBackColor = UiTheme.Primary;
            column.HeaderCell.Style.SelectionForeColor = Color.White;
        }
        footer.BackColor = UiTheme.Background;
        AntdThemeAdapter.Apply((AntdUI.Panel)Controls["accountingIntegrityGridCard"]!);
        foreach (object child in footer.Controls)
            DesktopComponents.StyleOutlinedFooterAction((AntdUI.Button)child, false);
    }

    private void LayoutHeader()
        => ScreenChrome.Relayout((Panel)Controls["accountingIntegrityHeader"]!);

    /// <summary>
    /// Places the two buttons from the leading edge, with a 22-pixel margin and a 12-pixel gap.
    /// Left-to-right: refresh at x=22 and close at 22+160+12=194. Right-to-left in a 900-wide
    /// footer: refresh at 900-22-160=718 and close at 718-118-12=588.
    /// </summary>
    private void LayoutFooter(Panel footer, AntdUI.Button refresh, AntdUI.Button close)
    {
        int x = leftToRight ? 22 : footer.ClientSize.Width - 22 - refresh.Width;
        refresh.SetBounds(x, 10, refresh.Width, 44);
        x += leftToRight ? refresh.Width + 12 : -close.Width - 12;
        close.SetBounds(x, 10, close.Width, 44);
    }

    /// <summary>
    /// Fire-and-forget wrapper so event handlers can start the asynchronous load.
    /// </summary>
    private async void LoadIssues() => await LoadIssuesAsync();

    /// <summary>
    /// Any earlier load is cancelled and the grid cleared before the dates are checked, so an
    /// invalid range leaves an empty grid with an error status.
    /// </summary>
    internal async Task LoadIssuesAsync()
    {
        if (previewMode) { SetStatus("المعاينة للعرض فقط؛ لم يُنفذ فحص على قاعدة البيانات."); return; }
        CancelRead();
        ClearIssues();
        if (!AntdDateInput.TryRead(fromDate, out var from) || !AntdDateInput.TryRead(toDate, out var to))
        {
            SetStatus("اختر تاريخ بداية ونهاية صحيحين للفحص.", false);
            return;
        }
        // Equal dates are accepted as a one-day range, and only an end before the start is
        // rejected.
        if (to < from)
        {
            SetStatus("تاريخ النهاية يجب أن يكون بعد تاريخ البداية أو مساوياً له.", false);
            return;
        }
        // Captured after this method's own CancelRead call. A later CancelRead raises the counter,
        // so this load sees a mismatch and drops its result. For example, a load captures 5, the
        // user edits a date (6), and the returned result is ignored.
        var generation = readGeneration;
        var cancellation = new CancellationTokenSource();
        readCancellation = cancellation;
        SetStatus("جارٍ فحص سلامة القيود...");
        try
        {
            var readSession = sessionFactory();
            OperationalReportResult result = await readSession.Service.LoadAsync(from, to, cancellation.Token);
            // Results that arrive after disposal or after being superseded are dropped before they
            // touch any control.
            if (IsDisposed || Disposing || generation != readGeneration) return;
            // Called only after the staleness check, so a superseded load never reaches it.
            readSession.EnsureContext();
            var dataTable = OperationalReportCatalog.ToDataTable(result);
            grid.DataSource = dataTable;
            ApplyGridPresentation();
            // An empty result is reported as a success, and any row means an issue to review,
            // reported with the row count.
            if (dataTable.Rows.Count == 0)
            {
                SetStatus("فحص سليم: لا توجد قيود غير متوازنة أو بلا أسطر في الفترة المحددة.", true);
                return;
            }
            SetCountStatus("توجد {0} قيود تحتاج مراجعة محاسبية. لم يُنفذ أي إصلاح تلقائي.", dataTable.Rows.Count, false);
        }
        catch (Exception ex)
        {
            // Cancellation and superseded loads end silently, so only a failure of the current
            // load shows an error.
            if (ex is OperationCanceledException || IsDisposed || Disposing || generation != readGeneration) return;
            ClearIssues();
            ApplyLoadFailure();
            UiTheme.ShowOperationIssue(this, Localize("فحص سلامة القيود"), ex, leftToRight, status);
        }
        finally
        {
            // Disposes the source only if it is still the current one. Otherwise CancelRead has
            // already taken, cancelled and disposed it.
            if (ReferenceEquals(readCancellation, cancellation))
            {
                readCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Any date edit discards the shown rows and asks the user to run the check again, without
    /// starting a load itself.
    /// </summary>
    private void FiltersChanged()
    {
        CancelRead();
        ClearIssues();
        SetStatus("تغيرت المرشحات؛ أعد عرض التقرير.");
    }

    private void CancelRead()
    {
        // The counter is raised even when no read is pending, so a load that is between checks is
        // still marked stale.
        readGeneration++;
        var cancellation = readCancellation; readCancellation = null;
        if (cancellation is null) return;
        cancellation.Cancel();
        cancellation.Dispose();
    }

    /// <summary>
    /// The old table is detached from the grid before it is disposed, so the grid never stays bound
    /// to a disposed table.
    /// </summary>
    private void ClearIssues()
    {
        var table = grid.DataSource as DataTable;
        grid.DataSource = null;
        table?.Dispose();
    }

    /// <summary>
    /// The message depends on whether the grid still holds rows at the time of the call.
    /// </summary>
    private void ApplyLoadFailure()
    {
        SetStatus(grid.Rows.Count > 0
            ? "تعذر إكمال الفحص. النتائج المعروضة سابقة؛ أعد الفحص بعد التحقق من الاتصال."
            : "تعذر إكمال الفحص. تحقق من الاتصال ثم أعد المحاولة.", false);
    }
}
