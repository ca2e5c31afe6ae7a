/*
 * Runs a read-only period-close readiness check. The user picks a date range, a background read
 * returns a DataTable of check results, and the form binds that table to a grid. The status line
 * then says whether any row's "الحالة" value equals "يحتاج مراجعة". Every load first bumps
 * readGeneration and clears the grid. Any read that finishes after a newer bump, whether from
 * another load, a filter change, a session change or closing, drops its result, so only the latest
 * read can reach the grid. Text is stored in Arabic and translated only when left-to-right is
 * active, so a direction switch re-renders from the stored originals.
 */
using System;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia;

internal sealed class PeriodCloseReadinessForm : Form
{
    /// <summary>
    /// Pairs a date-range loader with a predicate that reports whether the context captured
    /// alongside it still holds. The three-argument constructor can inject one in place of the
    /// database-backed default.
    /// </summary>
    internal sealed class ReadSession
    {
        internal readonly Func<DateTime, DateTime, Task<DataTable>> Load;
        internal readonly Func<bool> Current;
        internal ReadSession(Func<DateTime, DateTime, Task<DataTable>> load, Func<bool> current)
        {
            Load = load;
            Current = current;
        }
    }

    /// <summary>
    /// When true, the form shows fixed sample rows and never wires load, close, session or filter
    /// events. LoadReadinessAsync then only sets a status message.
    /// </summary>
    private readonly bool previewMode;
    private readonly AntdUI.DatePicker fromDate = DesktopComponents.DatePicker(
        "periodReadinessFromDate",
        "تاريخ بداية فحص الجاهزية",
        DateTime.Today);
    private readonly AntdUI.DatePicker toDate = DesktopComponents.DatePicker(
        "periodReadinessToDate",
        "تاريخ نهاية فحص الجاهزية",
        DateTime.Today);
    private readonly DataGridView grid = new()
    {
        Name = "periodReadinessGrid",
        AccessibleName = "نتائج فحص جاهزية الإقفال"
    };
    private readonly Label status = new() { Name = "periodReadinessStatus" };
    /// <summary>
    /// Current direction: ApplyPresentation sets it, and Localize, the cell formatter and
    /// LayoutFooter read it.
    /// </summary>
    private bool leftToRight;
    /// <summary>
    /// The last status kept in its Arabic form, plus its success flag, so ApplyPresentation can
    /// redisplay it in a new direction. It stays null until SetStatus first runs.
    /// </summary>
    private string? statusArabic;
    private bool? statusSuccess;
    /// <summary>
    /// Stamp for reads: InvalidateRead increments it, and a load whose captured value no longer
    /// matches after its await discards its result.
    /// </summary>
    private int readGeneration;
    private readonly Func<ReadSession> createReadSession;

    internal bool PresentationLeftToRight => leftToRight;

    internal PeriodCloseReadinessForm()
        : this(false)
    {
    }

    internal PeriodCloseReadinessForm(bool previewMode)
        : this(previewMode, null)
    {
    }

    internal PeriodCloseReadinessForm(
        bool previewMode,
        Func<ReadSession>? createReadSession)
    {
        this.previewMode = previewMode;
        // Without an injected factory, each load captures the live connection and session state
        // through CaptureReadSession.
        this.createReadSession = createReadSession ?? CaptureReadSession;
        leftToRight = UiDirection.IsLeftToRight;
        Text = "جاهزية إقفال الفترة";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(760, 500);
        Size = new Size(940, 620);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        BuildLayout();
        // Wired after BuildLayout because the header is found by name in Controls, and it exists
        // only once BuildLayout has added it.
        Controls["periodReadinessHeader"]!.Resize += (_, _) => LayoutHeader();
        UiTheme.Apply(this);
        if (previewMode)
        {
            // In preview, any control named __UiStatusStrip is removed and disposed before
            // ApplyVisualChrome runs; that method would otherwise move it to the last child index.
            var form = Controls["__UiStatusStrip"];
            if (form is not null) { Controls.Remove(form); form.Dispose(); }
        }
        ApplyVisualChrome();
        // The default range runs from the first day of the current month to today. For example, on
        // the 17th the range is the 1st through the 17th.
        fromDate.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        toDate.Value = DateTime.Today;
        // Data cells of the three text columns hold Arabic values, which are translated only at
        // display time in left-to-right mode. The bound table therefore keeps its Arabic values,
        // and the readiness test on "الحالة" still matches.
        grid.CellFormatting += (_, e) =>
        {
            if (!leftToRight || e.RowIndex < 0 || e.ColumnIndex < 0 || e.Value is null)
            {
                return;
            }

            var columnName = grid.Columns[e.ColumnIndex].Name;
            if (columnName is not ("الفحص" or "الحالة" or "التفصيل"))
            {
                return;
            }

            e.Value = Localize(Convert.ToString(e.Value) ?? "");
            e.FormattingApplied = true;
        };
        if (previewMode)
        {
            // Sample rows are bound before ApplyPresentation so their headers get localized and
            // their column widths laid out.
            grid.DataSource = CreatePreviewResults();
        }
        ApplyPresentation(leftToRight);
        if (!previewMode)
        {
            Load += (_, _) => LoadReadiness();
            // Closing and disposal bump the generation, so a read that finishes afterwards returns
            // without touching the form.
            FormClosed += (_, _) => InvalidateRead();
            Disposed += (_, _) => { InvalidateRead(); ClearResults(); };
            // On a session change, the pending read is cancelled by generation and the shown rows
            // are dropped. The status then asks for a reload.
            UiSessionSubscription.Attach(
                this,
                () =>
                {
                    InvalidateRead();
                    ClearResults();
                    SetStatus("تغيرت جلسة المستخدم. أعد تحميل القائمة.", false);
                });
            // Both value and text changes invalidate results, so rows never stay on screen for a
            // range other than the one that was checked.
            fromDate.ValueChanged += (_, _) => FiltersChanged();
            toDate.ValueChanged += (_, _) => FiltersChanged();
            fromDate.TextChanged += (_, _) => FiltersChanged();
            toDate.TextChanged += (_, _) => FiltersChanged();
            return;
        }

        SetStatus(
            "معاينة واجهة القراءة فقط؛ لم يُنفذ فحص على قاعدة البيانات.",
            null);
    }

    /// <summary>
    /// In right-to-left mode the Arabic text passes through unchanged; otherwise it is looked up in
    /// the language catalog.
    /// </summary>
    private string Localize(string arabic) => leftToRight
        ? UiLanguageCatalog.Translate(arabic)
        : arabic;

    /// <summary>
    /// The Arabic source and flag are stored before display so a later direction switch can
    /// re-render the same message. A null success means neutral, as used for in-progress and
    /// preview messages.
    /// </summary>
    private void SetStatus(string arabic, bool? success)
    {
        statusArabic = arabic;
        statusSuccess = success;
        var displayed = Localize(arabic);
        UiTheme.SetStatus(status, displayed, success);
        status.AccessibleName = displayed;
        status.BackColor = UiTheme.Background;
    }

    /// <summary>
    /// Re-applies all visible and accessible text in the chosen direction, then re-lays out the
    /// columns, footer and header and re-applies the chrome. It switches direction without
    /// reloading data.
    /// </summary>
    internal void ApplyPresentation(bool useLeftToRight)
    {
        leftToRight = useLeftToRight;
        grid.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
        Text = Localize("جاهزية إقفال الفترة");
        var header = (Panel)Controls["periodReadinessHeader"]!;
        header.AccessibleName = Text;
        header.Controls["periodReadinessTitle"]!.Text = Text;
        header.Controls["periodReadinessSubtitle"]!.Text =
            Localize("فحص جاهزية إقفال الفترة");
        header.Controls["periodReadinessSubtitle"]!.AccessibleDescription =
            Localize("فحص قرار قراءة فقط قبل الإقفال. لا ينشئ قيود إقفال ولا يعالج الفروقات تلقائياً.");
        var filters = (TableLayoutPanel)Controls["periodReadinessFilters"]!;
        filters.AccessibleName = Localize("نطاق تاريخ فحص الجاهزية");
        // The captions sit at columns 0 and 2 of the filters table, as placed in BuildLayout, and
        // these lookups depend on those positions.
        filters.GetControlFromPosition(0, 0)!.Text = Localize("من تاريخ");
        filters.GetControlFromPosition(2, 0)!.Text = Localize("إلى تاريخ");
        fromDate.AccessibleName = Localize("تاريخ بداية فحص الجاهزية");
        toDate.AccessibleName = Localize("تاريخ نهاية فحص الجاهزية");
        var actions = (Panel)Controls["periodReadinessActions"]!;
        actions.AccessibleName = Localize("إجراءات فحص الجاهزية");
        Controls["periodReadinessGridCard"]!.AccessibleName =
            Localize("نتائج فحص جاهزية الإقفال");
        var refresh = (AntdUI.Button)actions.Controls["refreshPeriodReadiness"]!;
        var close = (AntdUI.Button)actions.Controls["closePeriodReadiness"]!;
        refresh.Text = Localize("فحص الجاهزية");
        close.Text = Localize("إغلاق");
        refresh.AccessibleName = Localize("فحص جاهزية إقفال الفترة");
        close.AccessibleName = Localize("إغلاق فحص جاهزية الفترة");
        // When a status has been shown, the SetStatus call below replaces this accessible name
        // with the displayed message.
        status.AccessibleName = Localize("نتيجة جاهزية الإقفال");
        grid.AccessibleName = Localize("نتائج فحص جاهزية الإقفال");
        UiDirection.Apply(this, leftToRight);
        foreach (DataGridViewColumn column in grid.Columns)
        {
            // Column names stay as the Arabic keys and only headers are translated, because the
            // formatter, the layout and the readiness test look columns up by name.
            column.HeaderText = Localize(column.Name);
        }
        LayoutResultColumns();
        LayoutFooter(actions, refresh, close);
        LayoutHeader();
        ApplyVisualChrome();
        if (statusArabic is not null)
        {
            SetStatus(statusArabic, statusSuccess);
        }
        grid.Invalidate();
    }

    /// <summary>
    /// A fixed sample of four checks, one needing review, used only in preview. Its column names
    /// match those the formatter, the layout and the readiness test expect.
    /// </summary>
    private static DataTable CreatePreviewResults()
    {
        var table = new DataTable();
        table.Columns.Add("الفحص", typeof(string));
        table.Columns.Add("عدد الملاحظات", typeof(int));
        table.Columns.Add("الحالة", typeof(string));
        table.Columns.Add("التفصيل", typeof(string));
        table.Rows.Add("سلامة القيود", 1, "يحتاج مراجعة", "قيود بلا أسطر أو غير متوازنة ضمن الفترة.");
        table.Rows.Add("مطابقة المشتريات", 0, "سليم", "إجمالي فاتورة شراء لا يطابق مجموع تفاصيلها.");
        table.Rows.Add("أرصدة مخزون سالبة", 0, "سليم", "رصيد حالي أقل من الصفر؛ الفحص يشمل المخزون الحالي.");
        table.Rows.Add("تسلسل حركات المخزون", 0, "سليم", "تطابق قبل/بعد كل حركة مع الرصيد الحالي؛ الفحص يشمل كل الحركات.");
        return table;
    }

    private void BuildLayout()
    {
        var header = new Panel
        {
            Name = "periodReadinessHeader",
            Dock = DockStyle.Top,
            Height = 82,
            Padding = new Padding(22, 12, 22, 10),
            BackColor = UiTheme.Background
        };
        var title = new Label
        {
            Name = "periodReadinessTitle",
            Dock = DockStyle.Top,
            Height = 34,
            Text = Text,
            TextAlign = ContentAlignment.MiddleRight,
            Font = AppFonts.Create(16, FontStyle.Bold)
        };
        var subtitle = new Label
        {
            Name = "periodReadinessSubtitle",
            Dock = DockStyle.Fill,
            Text = "فحص جاهزية إقفال الفترة",
            TextAlign = ContentAlignment.MiddleRight
        };
        // WinForms docks the last-added child first, so the Top title claims its strip and the
        // Fill subtitle takes the rest of the header.
        header.Controls.Add(subtitle);
        header.Controls.Add(title);

        var filters = new TableLayoutPanel
        {
            Name = "periodReadinessFilters",
            Dock = DockStyle.Top,
            Height = 62,
            ColumnCount = 4,
            Padding = new Padding(22, 10, 22, 6)
        };
        // Four columns, caption then picker twice. The captions auto-size and the two picker
        // columns split the leftover width 50/50.
        filters.RowCount = 1;
        filters.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        filters.Controls.Add(Caption("من تاريخ"), 0, 0);
        filters.Controls.Add(fromDate, 1, 0);
        filters.Controls.Add(Caption("إلى تاريخ"), 2, 0);
        filters.Controls.Add(toDate, 3, 0);
        fromDate.Dock = DockStyle.Fill;
        toDate.Dock = DockStyle.Fill;
        fromDate.Margin = new Padding(4, 0, 4, 0);
        toDate.Margin = new Padding(4, 0, 4, 0);
        fromDate.MinimumSize = new Size(0, 44);
        toDate.MinimumSize = new Size(0, 44);

        var actions = new Panel
        {
            Name = "periodReadinessActions",
            Dock = DockStyle.Bottom,
            Height = 64,
            BackColor = UiTheme.Background
        };
        var refresh = DesktopComponents.Action(
            "refreshPeriodReadiness",
            "فحص الجاهزية",
            AppIcon.Compliance,
            false);
        refresh.AccessibleName = "فحص جاهزية إقفال الفترة";
        refresh.Size = new Size(160, 44);
        // Refresh runs the full load, which invalidates any pending read before starting its own.
        refresh.Click += (_, _) => LoadReadiness();
        var close = DesktopComponents.Action(
            "closePeriodReadiness",
            "إغلاق",
            AppIcon.Close,
            false);
        close.AccessibleName = "إغلاق فحص جاهزية الفترة";
        close.Size = new Size(118, 44);
        close.Click += (_, _) => Close();
        actions.Controls.Add(refresh);
        actions.Controls.Add(close);
        // The buttons are placed by hand rather than docked, and recomputed on each resize because
        // right-to-left placement depends on the panel width.
        actions.Resize += (_, _) => LayoutFooter(actions, refresh, close);

        status.Dock = DockStyle.Top;
        status.Height = 42;
        status.Padding = new Padding(24, 4, 24, 4);
        status.TextAlign = ContentAlignment.MiddleRight;
        status.AccessibleName = "نتيجة جاهزية الإقفال";

        var gridCard = DesktopComponents.Card("periodReadinessGridCard");
        gridCard.Dock = DockStyle.Fill;
        gridCard.Padding = new Padding(12);
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        gridCard.Controls.Add(grid);

        // Docking processes the last-added control first. The header takes the top edge, then the
        // filters, the actions bar takes the bottom, the status sits below the filters, and the
        // grid card, added first, fills the remainder.
        Controls.Add(gridCard);
        Controls.Add(status);
        Controls.Add(actions);
        Controls.Add(filters);
        Controls.Add(header);
        UiTheme.ApplyDataGridQuality(grid, "لا توجد نتائج فحص");
        AntdThemeAdapter.Apply(fromDate);
        AntdThemeAdapter.Apply(toDate);
        AntdThemeAdapter.Apply(gridCard);
        LayoutFooter(actions, refresh, close);
    }

    /// <summary>
    /// Re-applies theme colours and chrome; it runs in the constructor and after every direction
    /// switch.
    /// </summary>
    private void ApplyVisualChrome()
    {
        var header = (Panel)Controls["periodReadinessHeader"]!;
        var actions = (Panel)Controls["periodReadinessActions"]!;
        var strip = Controls["__UiStatusStrip"];
        if (strip is not null)
        {
            // Moving the strip to the highest child index makes it dock before every other child.
            Controls.SetChildIndex(strip, Controls.Count - 1);
        }
        header.BackColor = UiTheme.Background;
        var title = (Label)header.Controls["periodReadinessTitle"]!;
        var subtitle = (Label)header.Controls["periodReadinessSubtitle"]!;
        title.BackColor = UiTheme.Background;
        title.ForeColor = UiTheme.Text;
        subtitle.BackColor = UiTheme.Background;
        subtitle.ForeColor = UiTheme.MutedText;
        ScreenChrome.Apply(
            this,
            header,
            title,
            subtitle,
            0,
            false,
            AppIcon.Compliance);
        var filters = (TableLayoutPanel)Controls["periodReadinessFilters"]!;
        filters.BackColor = UiTheme.Background;
        foreach (Control caption in filters.Controls)
        {
            if (caption is Label)
            {
                caption.BackColor = UiTheme.Background;
                caption.ForeColor = UiTheme.Text;
            }
        }
        status.BackColor = UiTheme.Background;
        status.ForeColor = UiTheme.MutedText;
        actions.BackColor = UiTheme.Background;
        AntdThemeAdapter.Apply((AntdUI.Panel)Controls["periodReadinessGridCard"]!);
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.Primary;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
        foreach (DataGridViewColumn column in grid.Columns)
        {
            column.HeaderCell.Style.SelectionBackColor = UiTheme.Primary;
            column.HeaderCell.Style.SelectionForeColor = Color.White;
        }
        // Each child of the actions panel is cast to AntdUI.Button, so putting any other control
        // type there would throw InvalidCastException.
        foreach (AntdUI.Button control in actions.Controls)
        {
            DesktopComponents.StyleOutlinedFooterAction(control, false);
        }
    }

    private void LayoutHeader() =>
        ScreenChrome.Relayout((Panel)Controls["periodReadinessHeader"]!);

    /// <summary>
    /// A column's minimum width is the larger of a per-column floor and its measured header text
    /// plus 20 pixels. For example, a 140-pixel "الحالة" header gives max(120, 160) = 160. With all
    /// four columns present, the fill weights sum to 100, so "التفصيل" gets 45 of every 100 spare
    /// pixels. Wrapping plus AllCells row sizing lets long details grow row height rather than
    /// truncate.
    /// </summary>
    private void LayoutResultColumns()
    {
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        grid.ScrollBars = ScrollBars.Both;
        foreach (DataGridViewColumn column in grid.Columns)
        {
            var minimumWidth = column.Name switch
            {
                "التفصيل" => 280,
                "الفحص" => 180,
                "الحالة" => 120,
                _ => 75
            };
            var headerWidth = TextRenderer.MeasureText(
                column.HeaderText,
                grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font,
                Size.Empty,
                TextFormatFlags.NoPrefix).Width + 20;
            column.MinimumWidth = Math.Max(minimumWidth, headerWidth);
            if (column.Name == "التفصيل")
            {
                column.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            }
            column.FillWeight =
                column.Name == "التفصيل" ? 45f :
                column.Name == "الفحص" ? 30f :
                column.Name == "الحالة" ? 15f : 10f;
        }
    }

    /// <summary>
    /// Places refresh 22 pixels in from the leading edge at y 10, then close 12 pixels beyond it.
    /// In right-to-left on a 900-wide panel, refresh lands at 900-22-160 = 718 and close at
    /// 718-118-12 = 588. In left-to-right, they land at 22 and 22+160+12 = 194.
    /// </summary>
    private void LayoutFooter(Panel footer, AntdUI.Button refresh, AntdUI.Button close)
    {
        var x = leftToRight ? 22 : footer.ClientSize.Width - 22 - refresh.Width;
        refresh.SetBounds(x, 10, refresh.Width, 44);
        x += leftToRight ? refresh.Width + 12 : -close.Width - 12;
        close.SetBounds(x, 10, close.Width, 44);
    }

    /// <summary>
    /// Captures the connection string, user, role, employee id and session revision once. The
    /// predicate holds only while signed in, all of those values are unchanged, and both accounting
    /// permissions pass. The load runs on the thread pool against the captured connection string,
    /// so a connection change mid-read is caught by the later predicate check rather than
    /// redirecting the read.
    /// </summary>
    private static ReadSession CaptureReadSession()
    {
        var connectionString = Database.ConnectionString;
        var user = SessionContext.CurrentUser;
        var role = SessionContext.CurrentRole;
        var employeeId = SessionContext.CurrentEmployeeId;
        var revision = SessionContext.CurrentSessionRevision;
        Func<bool> current = () =>
            SessionContext.IsAuthenticated &&
            revision == SessionContext.CurrentSessionRevision &&
            connectionString == Database.ConnectionString &&
            user == SessionContext.CurrentUser &&
            role == SessionContext.CurrentRole &&
            employeeId == SessionContext.CurrentEmployeeId &&
            PermissionService.CanOpen(AppPermission.Accounting) &&
            PermissionService.CanExecute(AppOperation.ViewAccountingReports);
        return new ReadSession(
            (from, to) => Task.Run(() =>
                AccountingService.GetPeriodCloseReadinessForConnection(
                    connectionString, from, to)),
            current);
    }

    /// <summary>
    /// Fire-and-forget entry point for event handlers; callers that must await use
    /// LoadReadinessAsync.
    /// </summary>
    private async void LoadReadiness() => await LoadReadinessAsync();

    internal async Task LoadReadinessAsync()
    {
        if (previewMode)
        {
            SetStatus("المعاينة للعرض فقط؛ لم يُنفذ فحص على قاعدة البيانات.", null);
            return;
        }

        // The bump and clear happen before validation, so even an invalid range cancels a pending
        // read and leaves no stale rows.
        InvalidateRead();
        ClearResults();
        if (!AntdDateInput.TryRead(fromDate, out var from) ||
            !AntdDateInput.TryRead(toDate, out var to))
        {
            SetStatus("اختر تاريخ بداية ونهاية صحيحين للفحص.", false);
            return;
        }
        // Equal dates are accepted, so a single-day range is valid.
        if (to < from)
        {
            SetStatus("تاريخ النهاية يجب أن يكون بعد تاريخ البداية أو مساوياً له.", false);
            return;
        }

        // Captured after this call's own bump; any later bump marks this read as superseded.
        var generation = readGeneration;
        SetStatus("جارٍ فحص جاهزية إقفال الفترة...", null);
        DataTable? readiness = null;
        try
        {
            var session = createReadSession();
            // The context is checked before and after the await. A failure throws
            // UnauthorizedAccessException, which the catch reports like any other error.
            if (!session.Current()) { throw new UnauthorizedAccessException(); }
            readiness = await session.Load(from, to);
            // If the form closed or a newer read started while awaiting, this returns silently and
            // finally disposes the unused table.
            if (IsDisposed || Disposing || generation != readGeneration)
            {
                return;
            }

            if (!session.Current()) { throw new UnauthorizedAccessException(); }
            grid.DataSource = readiness;
            // Nulling the local hands ownership of the table to the grid, so finally skips it;
            // ClearResults disposes it later.
            readiness = null;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // The column set comes from the returned table, so headers are localized again
                // after each bind.
                column.HeaderText = Localize(column.Name);
            }
            LayoutResultColumns();
            // The result is ready unless a row's "الحالة" equals "يحتاج مراجعة" under ordinal
            // comparison; an empty table counts as ready.
            var ready = true;
            foreach (DataRow row in ((DataTable)grid.DataSource).Rows)
            {
                if (string.Equals(
                    Convert.ToString(row["الحالة"]),
                    "يحتاج مراجعة",
                    StringComparison.Ordinal))
                {
                    ready = false;
                    break;
                }
            }
            SetStatus(
                ready
                    ? "جاهز للمراجعة النهائية: لا توجد ملاحظات في الفحوص المعروضة. لم يُنفذ إقفال تلقائي."
                    : "غير جاهز للإقفال: عالج الملاحظات الظاهرة ثم أعد الفحص. لم تُعدّل أي بيانات.",
                ready);
        }
        catch (Exception exception)
        {
            // The same staleness test applies on failure, so errors from a superseded or closed
            // read are not shown.
            if (IsDisposed || Disposing || generation != readGeneration)
            {
                return;
            }

            ClearResults();
            UiTheme.ShowOperationFailure(
                this,
                Localize("فحص جاهزية إقفال الفترة"),
                exception,
                status: status);
        }
        finally
        {
            // Disposes only a table that never reached the grid.
            readiness?.Dispose();
        }
    }

    private void InvalidateRead()
    {
        readGeneration++;
    }

    /// <summary>
    /// The grid is unbound before the table is disposed, so it never holds a disposed source. If
    /// nothing is bound, or the source is not a DataTable, this does nothing.
    /// </summary>
    private void ClearResults()
    {
        if (grid.DataSource is not DataTable table)
        {
            return;
        }
        grid.DataSource = null;
        table.Dispose();
    }

    /// <summary>
    /// Any edit to either date cancels the pending read and empties the grid, leaving a neutral
    /// prompt to rerun.
    /// </summary>
    private void FiltersChanged()
    {
        InvalidateRead();
        ClearResults();
        SetStatus("تغيرت المرشحات؛ أعد عرض التقرير.", null);
    }

    private static Label Caption(string text) => new()
    {
        AutoSize = true,
        Padding = new Padding(0, 6, 8, 0),
        Text = text,
        Font = AppFonts.Create(9.5f, FontStyle.Bold)
    };
}

/// <summary>
/// Wraps an integrity read service together with a context predicate. Both constructor arguments
/// are required and null throws ArgumentNullException, while EnsureContext throws
/// UnauthorizedAccessException whenever the predicate returns false.
/// </summary>
internal sealed class AccountingIntegrityReadSession
{
    private readonly Func<bool> current;

    internal AccountingIntegrityReadSession(
        AccountingIntegrityReadService service,
        Func<bool> current)
    {
        Service = service ?? throw new ArgumentNullException(nameof(service));
        this.current = current ?? throw new ArgumentNullException(nameof(current));
    }

    internal AccountingIntegrityReadService Service { get; }

    internal void EnsureContext()
    {
        if (!current())
        {
            throw new UnauthorizedAccessException(
                "تغير المستخدم أو الاتصال أو الصلاحية؛ أعد تحميل فحص سلامة القيود.");
        }
    }
}
