/*
 * Shows pending quarantine allocations in a grid and lets the user release a chosen quantity to
 * stock or dispose of it, with a written reason. In live mode the table comes from
 * QuarantineResolutionService.LoadOpenAllocations when the form loads, and Approve sends the
 * decision to QuarantineResolutionService.Resolve and then reloads the grid. In preview mode one
 * sample row is shown and no service is called. Three fields carry state across these steps:
 * hasCurrentSnapshot gates approval on a successful load, isBusy marks a submission in progress,
 * and pendingRequestId holds the request id between attempts. The editor strip rebuilds itself
 * into one row or three rows depending on the form's width.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using AntdUI;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia;

internal sealed class QuarantineResolutionForm : Form
{
    /// <summary>
    /// Opens in live mode, using the application's current language flag for direction.
    /// </summary>
    internal QuarantineResolutionForm()
        : this(false, UiLanguageCatalog.IsEnglishActive)
    {
    }

    /// <summary>
    /// Same as the default, but the caller chooses preview mode.
    /// </summary>
    internal QuarantineResolutionForm(bool previewMode)
        : this(previewMode, UiLanguageCatalog.IsEnglishActive)
    {
    }

    /// <summary>
    /// Call order matters: reasonFrame must exist before BuildLayout places it, and the theme and
    /// text passes run over the finished layout.
    /// </summary>
    internal QuarantineResolutionForm(bool previewMode, bool presentationLeftToRight)
    {
        this.previewMode = previewMode;
        this.presentationLeftToRight = presentationLeftToRight;
        // The frame wraps the reason TextBox, and the frame, not the TextBox, is what goes into
        // the editor table.
        reasonFrame = DesktopComponents.NativeTextFrame(reason, "quarantineResolutionReasonFrame", false);
        Text = Present("إدارة مخزون الحجر");
        StartPosition = FormStartPosition.CenterParent;
        Name = "QuarantineResolutionForm";
        // The minimum height comes from a 560-pixel client area, with the window borders and
        // caption added by SizeFromClientSize.
        MinimumSize = new Size(760, SizeFromClientSize(new Size(760, 560)).Height);
        Size = new Size(1100, 680);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        Font = AppFonts.Create(9.5f);
        BuildLayout();
        UiTheme.Apply(this);
        ApplyPresentation();
        ApplyVisualTheme();
        // Each resize re-runs the layout, so crossing the 900-pixel client width switches the
        // editor between its two shapes.
        Resize += (_, _) => UpdateResponsiveLayout();
        // The database is read on Load, not in the constructor, so nothing is queried until the
        // form is shown.
        if (!previewMode)
            Load += (_, _) => LoadOpenQuarantine();
        else
        {
            PopulatePreviewData();
            status.Text = Present("معاينة واجهة الحجر؛ لم تُقرأ قاعدة البيانات ولم يُعتمد قرار.");
        }
    }

    /// <summary>
    /// In right-to-left mode the Arabic text is returned unchanged; otherwise it is passed through
    /// the language catalog.
    /// </summary>
    private string Present(string arabic)
    {
        return presentationLeftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;
    }

    /// <summary>
    /// Docking is resolved from the last-added child to the first, so the header added last claims
    /// the top first. Footer, status and editor then stack upward from the bottom, and the Fill
    /// card added first gets whatever space remains.
    /// </summary>
    private void BuildLayout()
    {
        header.Dock = DockStyle.Top;
        header.Height = 110;
        header.Padding = new Padding(20, 12, 20, 10);
        title.Dock = DockStyle.Top;
        title.Height = 40;
        title.Font = AppFonts.Create(16, FontStyle.Bold);
        help.Dock = DockStyle.Fill;
        header.Controls.Add(help);
        // Title is added after help, so the Top-docked title is placed first and the Fill-docked
        // help takes the space below it.
        header.Controls.Add(title);

        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.RowHeadersVisible = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Name = "quarantineSourceGrid";
        grid.AccessibleName = "دفعات الحجر المعلقة";
        grid.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
        // A new row drops any pending request id, then resets the quantity limits for that row.
        grid.SelectionChanged += (_, _) =>
        {
            InvalidatePendingRequest();
            SyncSelection();
        };
        sourceCard.Dock = DockStyle.Fill;
        sourceCard.Padding = new Padding(12);
        sourceCard.Controls.Add(grid);
        sourceHeading.Dock = DockStyle.Top;
        sourceHeading.Height = 34;
        sourceHeading.TextAlign = ContentAlignment.MiddleRight;
        sourceHeading.Font = AppFonts.Create(10.5f, FontStyle.Bold);
        sourceCard.Controls.Add(sourceHeading);

        editor.Dock = DockStyle.Bottom;
        editor.Height = 86;
        editor.Padding = new Padding(16, 10, 16, 10);
        resolution.Name = "quarantineResolutionChoice";
        resolution.DropDownStyle = ComboBoxStyle.DropDownList;
        // The combo shows Choice.Label, while Approve reads Choice.Code.
        resolution.DisplayMember = nameof(Choice.Label);
        resolution.Dock = DockStyle.Fill;
        resolution.SelectedIndexChanged += (_, _) => InvalidatePendingRequest();
        // These cell positions only hold until UpdateResponsiveLayout clears the table and re-adds
        // every input.
        editor.Controls.Add(resolution, 1, 0);
        quantity.Name = "quarantineResolutionQuantity";
        // With a minimum of 1 and no decimal places, a quantity is always a whole number of at
        // least 1.
        quantity.Minimum = 1;
        quantity.DecimalPlaces = 0;
        quantity.Dock = DockStyle.Fill;
        quantity.ValueChanged += (_, _) => InvalidatePendingRequest();
        editor.Controls.Add(quantity, 3, 0);
        reason.Name = "quarantineResolutionReason";
        reason.MaxLength = 500;
        reason.Dock = DockStyle.None;
        // Direction is reapplied on every edit so the alignment follows the text as it is typed.
        reason.TextChanged += (_, _) =>
        {
            InvalidatePendingRequest();
            UiDirection.ApplyContentDirection(reason, presentationLeftToRight);
        };
        editor.Controls.Add(reasonFrame, 5, 0);
        approve.AccessibleName = "اعتماد قرار الحجر";
        approve.Size = new Size(160, 44);
        // Approve stays disabled until a successful load and a row with a positive remainder
        // enable it.
        approve.Enabled = false;
        approve.Click += (_, _) => Approve();
        close.AccessibleName = "إغلاق إدارة مخزون الحجر";
        close.Size = new Size(110, 44);
        close.Click += (_, _) => Close();
        footer.Dock = DockStyle.Bottom;
        footer.Height = 64;
        footer.Controls.Add(actions);
        actions.Dock = DockStyle.Fill;
        actions.WrapContents = false;
        actions.AutoScroll = false;
        actions.Padding = new Padding(16, 10, 16, 0);
        actions.Controls.Add(approve);
        actions.Controls.Add(close);

        status.Name = "quarantineResolutionStatus";
        status.AccessibleRole = AccessibleRole.StatusBar;
        status.Dock = DockStyle.Bottom;
        status.Height = 42;
        status.Padding = new Padding(20, 4, 20, 4);
        status.TextAlign = ContentAlignment.MiddleRight;

        Controls.Add(sourceCard);
        Controls.Add(editor);
        Controls.Add(status);
        Controls.Add(footer);
        Controls.Add(header);
        // First layout pass; the later Resize handler repeats it.
        UpdateResponsiveLayout();
    }

    /// <summary>
    /// Sets every visible text through Present and mirrors the direction-sensitive controls; the
    /// constructor calls it after BuildLayout.
    /// </summary>
    private void ApplyPresentation()
    {
        UiDirection.Apply(this, presentationLeftToRight);
        Text = Present("إدارة مخزون الحجر");
        title.Text = Text;
        title.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
        help.Text = Present("اعتماد قرار الحجر");
        help.AccessibleDescription = Present("اختر دفعة محجورة، ثم أفرج عن الكمية الصالحة إلى المخزون أو أتلفها. الإتلاف يستبعد القيمة محاسبياً ولا يزيد الرصيد المتاح.");
        help.TextAlign = title.TextAlign;
        sourceHeading.Text = Present("الدفعات المحجورة المعلقة");
        sourceHeading.AccessibleName = sourceHeading.Text;
        sourceHeading.TextAlign = title.TextAlign;
        grid.AccessibleName = Present("دفعات الحجر المعلقة");
        grid.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        resolution.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        UiDirection.ApplyContentDirection(reason, presentationLeftToRight);
        // The number box stays left-to-right in both presentations.
        quantity.RightToLeft = RightToLeft.No;
        approve.Text = Present("اعتماد القرار");
        approve.AccessibleName = Present("اعتماد قرار الحجر");
        close.Text = Present("إغلاق");
        close.AccessibleName = Present("إغلاق إدارة مخزون الحجر");
        status.AccessibleName = null;
        status.TextAlign = title.TextAlign;
        // Rebuilds the choices so their labels match the current language.
        PopulateResolutionChoices();
        ApplyGridPresentation();
        UiTheme.ApplyStatusStripPresentation(this, presentationLeftToRight);
        // Labels created in the layout pass take their text from Present, so the layout is rebuilt
        // here.
        UpdateResponsiveLayout();
    }

    /// <summary>
    /// Rebuilds both choices with localized labels. A prior Dispose selection is kept; any other
    /// state, including no selection, falls back to index 0 (ReleaseToStock). The codes are parsed
    /// into QuarantineResolutionType by Approve, so they must match that enum's member names.
    /// </summary>
    private void PopulateResolutionChoices()
    {
        var wasDispose = resolution.SelectedItem is Choice selected && selected.Code == "Dispose";
        resolution.BeginUpdate();
        resolution.Items.Clear();
        resolution.Items.Add(new Choice("ReleaseToStock", Present("إفراج إلى المخزون")));
        resolution.Items.Add(new Choice("Dispose", Present("إتلاف موثق")));
        resolution.EndUpdate();
        // Setting the index raises SelectedIndexChanged, which also drops any pending request id.
        resolution.SelectedIndex = wasDispose ? 1 : 0;
    }

    /// <summary>
    /// Must run after every DataSource assignment because the grid regenerates its columns. Headers
    /// come from column names: in right-to-left mode the name itself, otherwise three fixed English
    /// headers or a catalog translation.
    /// </summary>
    private void ApplyGridPresentation()
    {
        grid.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 60;
        grid.ScrollBars = ScrollBars.Both;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.Primary;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
        foreach (DataGridViewColumn column in grid.Columns)
        {
            column.HeaderCell.Style.SelectionBackColor = UiTheme.Primary;
            column.HeaderCell.Style.SelectionForeColor = Color.White;
            if (!presentationLeftToRight)
                column.HeaderText = column.Name;
            else if (column.Name == "الصنف")
                column.HeaderText = "Medicine";
            else if (column.Name == "الدفعة")
                column.HeaderText = "Batch";
            else if (column.Name == "الصلاحية")
                column.HeaderText = "Expiry";
            else
                column.HeaderText = UiLanguageCatalog.Translate(column.Name);
            // Visible columns get at least 70 pixels or the header width plus 20; for example, a
            // header measuring 95 pixels gives 115. The hidden id column is skipped.
            if (column.Visible)
                column.MinimumWidth = Math.Max(70, TextRenderer.MeasureText(column.HeaderText, grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font).Width + 20);
            // Fixed floors for "الصنف", "الدفعة" and "الإشعار" are applied on top of the
            // header-based width.
            if (column.Name == "الصنف")
                column.MinimumWidth = Math.Max(160, column.MinimumWidth);
            if (column.Name == "الدفعة")
                column.MinimumWidth = Math.Max(110, column.MinimumWidth);
            if (column.Name == "الإشعار")
                column.MinimumWidth = Math.Max(125, column.MinimumWidth);
            if (column.Name == "الصلاحية")
            {
                column.DefaultCellStyle.Format = "yyyy-MM-dd";
                // The width is sized to the date "2099-12-31" plus cell padding and 12 pixels.
                column.MinimumWidth = Math.Max(column.MinimumWidth, TextRenderer.MeasureText("2099-12-31", grid.DefaultCellStyle.Font ?? grid.Font).Width + grid.DefaultCellStyle.Padding.Horizontal + 12);
            }
        }
    }

    /// <summary>
    /// Builds a one-row table with the same column names the grid expects from the service.
    /// Quantity limits are set by hand because SyncSelection returns early in preview mode.
    /// </summary>
    private void PopulatePreviewData()
    {
        var table = new DataTable();
        table.Columns.Add("معرف التخصيص", typeof(Guid));
        table.Columns.Add("الإشعار", typeof(string));
        table.Columns.Add("الصنف", typeof(string));
        table.Columns.Add("الدفعة", typeof(string));
        table.Columns.Add("الصلاحية", typeof(DateTime));
        table.Columns.Add("مستدعاة", typeof(bool));
        table.Columns.Add("المحجور", typeof(decimal));
        table.Columns.Add("المعالج", typeof(decimal));
        table.Columns.Add("المتبقي", typeof(decimal));
        table.Columns.Add("تكلفة الوحدة", typeof(decimal));
        table.Rows.Add(Guid.Empty, "CR-2026-0042", "باراسيتامول 500 mg", "BATCH-500", new DateTime(2027, 12, 31), false, 12m, 3m, 9m, 175m);
        grid.DataSource = table;
        // The id column stays in the data, because Approve reads it from the row, but it is hidden
        // from view.
        if (grid.Columns.Contains("معرف التخصيص"))
            grid.Columns["معرف التخصيص"].Visible = false;
        // Matches the sample row's remaining 9, with 3 shown as the value.
        quantity.Maximum = 9;
        quantity.Value = 3;
        ApplyGridPresentation();
        UiTheme.ApplyDataGridQuality(grid, Present("لا توجد دفعات حجر معلقة"));
        // Runs again after the quality pass, so this method's header texts and widths are the last
        // ones written.
        ApplyGridPresentation();
        approve.Enabled = false;
    }

    /// <summary>
    /// Below 900 pixels the editor becomes 2 columns by 3 rows, 166 pixels high. Otherwise it is a
    /// single 86-pixel row of six columns that alternate label and input. Label columns are 60
    /// pixels in right-to-left mode and 72 to 88 pixels in left-to-right mode, and the inputs share
    /// 24, 18 and 58 percent of the rest.
    /// </summary>
    private void UpdateResponsiveLayout()
    {
        ScreenChrome.Relayout(header);
        var narrow = ClientSize.Width < 900;
        editor.SuspendLayout();
        // Index 0 is removed repeatedly until the table is empty.
        while (editor.Controls.Count > 0)
        {
            var child = editor.Controls[0];
            editor.Controls.RemoveAt(0);
            // Labels are created fresh on each pass, so the old ones are disposed; the inputs are
            // long-lived fields and are re-added below.
            if (child is Label) child.Dispose();
        }

        editor.ColumnStyles.Clear();
        editor.RowStyles.Clear();
        if (narrow)
        {
            editor.Height = 166;
            editor.ColumnCount = 2;
            editor.RowCount = 3;
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var i = 0; i < 3; i++) editor.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            AddField(Present("القرار"), resolution, 0);
            AddField(Present("الكمية"), quantity, 1);
            AddField(Present("السبب"), reasonFrame, 2);
            // AddField has just set Fill, so narrow mode overrides this to fixed sizes anchored
            // top-left for the choice and quantity boxes.
            resolution.Dock = DockStyle.None;
            resolution.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            resolution.Size = new Size(280, 36);
            quantity.Dock = DockStyle.None;
            quantity.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            quantity.Size = new Size(150, 36);
        }
        else
        {
            editor.Height = 86;
            editor.ColumnCount = 6;
            editor.RowCount = 1;
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, presentationLeftToRight ? 88 : 60));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, presentationLeftToRight ? 82 : 60));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, presentationLeftToRight ? 72 : 60));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            editor.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            AddInlineField(Present("القرار"), resolution, 0, 1);
            AddInlineField(Present("الكمية"), quantity, 2, 3);
            AddInlineField(Present("السبب"), reasonFrame, 4, 5);
        }

        // In both shapes the reason frame is stretched sideways by its anchors rather than docked.
        // Its height is 44 at 96 DPI, for example (int)Math.Round(44 * 144 / 96) = 66 at 144 DPI.
        reasonFrame.Dock = DockStyle.None;
        reasonFrame.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        reasonFrame.Height = (int)Math.Round(44f * ControlDpi.Of(this) / 96f);
        reasonFrame.Margin = new Padding(4, 0, 4, 0);
        // Passing true performs the layout that was held back while children were swapped.
        editor.ResumeLayout(true);
    }

    /// <summary>
    /// Places the label in column 0 and the input in column 1 of the given row.
    /// </summary>
    private void AddField(string text, Control input, int row)
    {
        editor.Controls.Add(CreateFieldLabel(text), 0, row);
        input.Dock = DockStyle.Fill;
        input.Margin = new Padding(4);
        editor.Controls.Add(input, 1, row);
    }

    /// <summary>
    /// Places a label and its input in two chosen columns of the single row.
    /// </summary>
    private void AddInlineField(string text, Control input, int labelColumn, int inputColumn)
    {
        editor.Controls.Add(CreateFieldLabel(text), labelColumn, 0);
        input.Dock = DockStyle.Fill;
        input.Margin = new Padding(4);
        editor.Controls.Add(input, inputColumn, 0);
    }

    /// <summary>
    /// Returns a new label on each call, which is why UpdateResponsiveLayout disposes the old ones.
    /// </summary>
    private Label CreateFieldLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            RightToLeft = RightToLeft.No,
            TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight,
            BackColor = UiTheme.Surface,
            ForeColor = UiTheme.Text,
            Font = AppFonts.Create(9.5f, FontStyle.Bold)
        };
    }

    /// <summary>
    /// The status strip, found by its name, is moved to the last child index so it is docked before
    /// the other children and sits at the outer bottom edge.
    /// </summary>
    private void ApplyVisualTheme()
    {
        if (Controls["__UiStatusStrip"] is Control statusStrip)
            Controls.SetChildIndex(statusStrip, Controls.Count - 1);
        header.BackColor = UiTheme.Background;
        foreach (Control child in header.Controls)
        {
            child.BackColor = UiTheme.Background;
            // In the header, only the child named "quarantineResolutionTitle" gets the main text
            // colour; every other child is muted.
            child.ForeColor = child.Name == "quarantineResolutionTitle" ? UiTheme.Text : UiTheme.MutedText;
        }

        sourceCard.BackColor = UiTheme.Surface;
        sourceHeading.BackColor = UiTheme.Surface;
        sourceHeading.ForeColor = UiTheme.Text;
        editor.BackColor = UiTheme.Surface;
        footer.BackColor = UiTheme.Background;
        actions.BackColor = UiTheme.Background;
        status.BackColor = UiTheme.Background;
        status.ForeColor = UiTheme.MutedText;
        // The grid presentation is reapplied after the quality pass, so this form's headers and
        // widths are the ones left in place.
        UiTheme.ApplyDataGridQuality(grid, Present("لا توجد دفعات حجر معلقة"));
        ApplyGridPresentation();
        foreach (Control input in new Control[] { resolution, quantity })
        {
            UiTheme.ApplyTo(input);
            WinFormsShapeAdapter.ApplyInput(input);
        }
        // Set again after the input styling above, so these directions are the final values.
        resolution.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        DesktopComponents.StyleNativeTextFrame(reasonFrame, reason);
        UiDirection.ApplyContentDirection(reason, presentationLeftToRight);
        quantity.RightToLeft = RightToLeft.No;
        AntdThemeAdapter.Apply(sourceCard);
        WinFormsShapeAdapter.ApplyCard(editor);
        actions.RightToLeft = RightToLeft.No;
        // The flow panel itself stays left-to-right, and FlowDirection decides which side the
        // buttons start from.
        actions.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        DesktopComponents.StyleOutlinedFooterAction(approve, false);
        DesktopComponents.StyleOutlinedFooterAction(close, false);
    }

    /// <summary>
    /// While a submission is running, events raised by the reload cannot clear the id. Otherwise
    /// any edit clears it, so a retry after a failed submission reuses the same id only if nothing
    /// has changed since.
    /// </summary>
    private void InvalidatePendingRequest()
    {
        if (!isBusy) pendingRequestId = null;
    }

    /// <summary>
    /// The snapshot flag and Approve are switched off before reading, so a failed read leaves
    /// approval blocked. When decisionConfirmed is true, the success message from Approve is left
    /// in the status bar.
    /// </summary>
    private void LoadOpenQuarantine(bool decisionConfirmed = false)
    {
        if (previewMode)
        {
            status.Text = Present("المعاينة للعرض فقط؛ لم تُقرأ دفعات الحجر.");
            return;
        }
        hasCurrentSnapshot = false;
        approve.Enabled = false;
        try
        {
            var table = QuarantineResolutionService.LoadOpenAllocations();
            // Set before binding, so the SelectionChanged raised by the new DataSource sees a
            // valid snapshot.
            hasCurrentSnapshot = true;
            grid.DataSource = table;
            if (grid.Columns.Contains("معرف التخصيص")) grid.Columns["معرف التخصيص"].Visible = false;
            ApplyGridPresentation();
            if (!decisionConfirmed)
                status.Text = grid.Rows.Count == 0 ? Present("لا توجد كميات حجر معلقة.") : Present("حدد دفعة لمراجعة القرار والكمية.");
            // Resets the quantity limits for whichever row binding left current.
            SyncSelection();
        }
        catch (Exception ex)
        {
            MarkSnapshotUnavailable(decisionConfirmed);
            UiTheme.ShowOperationIssue(this, Present("تحميل مخزون الحجر"), ex, presentationLeftToRight, null);
        }
    }

    /// <summary>
    /// Chooses between two messages: one when a decision was already committed, and one when it was
    /// not.
    /// </summary>
    private void MarkSnapshotUnavailable(bool decisionConfirmed)
    {
        hasCurrentSnapshot = false;
        approve.Enabled = false;
        status.Text = decisionConfirmed
            ? Present("تم اعتماد القرار، لكن تعذر تحديث القائمة. أعد فتح الشاشة قبل قرار جديد.")
            : Present("تعذر تحديث قائمة الحجر. أعد فتح الشاشة قبل الاعتماد.");
    }

    /// <summary>
    /// Takes "المتبقي" from the current row, or 0 when no row is current. Maximum is set before
    /// Value so the value is in range. For example, 9 remaining gives a maximum of 9 and a value of
    /// 9, while 0 remaining gives 1 and 1, and approval stays off.
    /// </summary>
    private void SyncSelection()
    {
        if (previewMode || !hasCurrentSnapshot)
        {
            approve.Enabled = false;
            return;
        }
        var row = grid.CurrentRow;
        var remaining = row == null ? 0m : Convert.ToDecimal(row.Cells["المتبقي"].Value);
        quantity.Maximum = Math.Max(1, remaining);
        quantity.Value = remaining > 0 ? remaining : 1;
        RefreshApprovalAvailability();
    }

    /// <summary>
    /// Every condition must hold to enable the button; the permission check runs last.
    /// </summary>
    private void RefreshApprovalAvailability()
    {
        var row = grid.CurrentRow;
        approve.Enabled = !previewMode
            && hasCurrentSnapshot
            && !isBusy
            && row != null
            && Convert.ToDecimal(row.Cells["المتبقي"].Value) > 0
            && PermissionService.CanExecute(AppOperation.ResolveCommercialReturnQuarantine);
    }

    /// <summary>
    /// Guards run in order: preview, busy or no permission, missing snapshot, missing row or
    /// choice, blank reason, then a Yes/No confirmation whose default is No. Only then is the
    /// decision sent.
    /// </summary>
    private void Approve()
    {
        if (previewMode)
        {
            status.Text = Present("المعاينة للعرض فقط؛ لم يُعتمد قرار حجر.");
            return;
        }
        if (isBusy || !PermissionService.EnsureAllowed(AppOperation.ResolveCommercialReturnQuarantine, this)) return;
        if (!hasCurrentSnapshot)
        {
            MarkSnapshotUnavailable(false);
            return;
        }
        var row = grid.CurrentRow;
        if (row == null || !(resolution.SelectedItem is Choice choice))
        {
            status.Text = Present("حدد دفعة وقراراً أولاً.");
            return;
        }
        if (string.IsNullOrWhiteSpace(reason.Text))
        {
            status.Text = Present("اكتب سبب القرار ليبقى السجل قابلاً للمراجعة.");
            reason.Focus();
            return;
        }
        if (AppNotifications.Show(choice.Code == "Dispose"
            ? Present("سيُستبعد مقدار الإتلاف من قيمة المخزون بقيد محاسبي. هل تعتمد القرار؟")
            : Present("ستصبح الكمية متاحة للبيع بعد التحقق من الصلاحية والاستدعاء. هل تعتمد القرار؟"),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // Separates a failure inside Resolve, which is shown to the user, from a failure after
        // Resolve returned, which is logged while the status bar says the decision was approved.
        var committed = false;
        try
        {
            // Set first so events during the call leave pendingRequestId alone.
            isBusy = true;
            approve.Enabled = false;
            grid.Enabled = false;
            status.Text = Present("جارٍ اعتماد قرار الحجر...");
            var result = QuarantineResolutionService.Resolve(new QuarantineResolutionRequest
            {
                RequestId = pendingRequestId ?? (pendingRequestId = Guid.NewGuid().ToString("N")),
                ReturnLotAllocationId = (Guid)row.Cells["معرف التخصيص"].Value,
                ResolutionType = (QuarantineResolutionType)Enum.Parse(typeof(QuarantineResolutionType), choice.Code),
                Quantity = quantity.Value,
                Reason = reason.Text.Trim(),
                DecidedBy = SessionContext.CurrentUser
            }, DateTime.UtcNow);
            committed = true;
            // After a successful commit the id is cleared, so the next decision gets a new one.
            pendingRequestId = null;
            // The grid is stale until LoadOpenQuarantine sets this flag again.
            hasCurrentSnapshot = false;
            UiTheme.SetStatus(status, string.Format(Present("تم اعتماد القرار للكمية {0}."), result.Quantity.ToString("0")), true);
            reason.Clear();
            // Passing true keeps the success message unless the reload fails.
            LoadOpenQuarantine(true);
        }
        catch (Exception ex)
        {
            if (committed)
            {
                MarkSnapshotUnavailable(true);
                AppDiagnostics.Log("QuarantineFollowUp", ex);
            }
            else
                UiTheme.ShowOperationIssue(this, Present("اعتماد قرار الحجر"), ex, presentationLeftToRight, status);
        }
        finally
        {
            // Runs on success and failure, so the busy state never outlives the call.
            FinishSubmission();
        }
    }

    /// <summary>
    /// Resets the busy flag before recomputing, because RefreshApprovalAvailability checks isBusy.
    /// </summary>
    private void FinishSubmission()
    {
        isBusy = false;
        grid.Enabled = true;
        RefreshApprovalAvailability();
    }

    /// <summary>
    /// Pairs the fixed code that Approve parses with the label the combo displays.
    /// </summary>
    private sealed class Choice
    {
        internal Choice(string code, string label)
        {
            Code = code;
            Label = label;
        }

        public string Code { get; }
        public string Label { get; }
    }

    private readonly DataGridView grid = new();
    private readonly NumericUpDown quantity = new();
    private readonly ComboBox resolution = new();
    private readonly TextBox reason = new();
    /// <summary>
    /// Assigned in the constructor because it needs the reason TextBox.
    /// </summary>
    private readonly AntdUI.Panel reasonFrame;
    private readonly AntdUI.Button approve = DesktopComponents.Action("approveQuarantineResolution", "اعتماد القرار", AppIcon.Confirm, false);
    private readonly AntdUI.Button close = DesktopComponents.Action("closeQuarantineResolution", "إغلاق", AppIcon.Close, false);
    private readonly Label status = new();
    private readonly Panel header = new() { Name = "quarantineResolutionHeader" };
    private readonly AntdUI.Panel sourceCard = DesktopComponents.Card("quarantineResolutionSourceCard");
    private readonly Label sourceHeading = new() { Name = "quarantineResolutionSourceHeading", Text = "الدفعات المحجورة المعلقة", AccessibleName = "قسم الدفعات المحجورة المعلقة" };
    private readonly Label title = new() { Name = "quarantineResolutionTitle" };
    private readonly Label help = new() { Name = "quarantineResolutionHelp" };
    private readonly TableLayoutPanel editor = new() { Name = "quarantineResolutionEditor" };
    private readonly Panel footer = new() { Name = "quarantineResolutionFooter" };
    private readonly FlowLayoutPanel actions = new() { Name = "quarantineResolutionActions" };
    private readonly bool previewMode;
    private readonly bool presentationLeftToRight;
    /// <summary>
    /// True only while Approve is inside its try block.
    /// </summary>
    private bool isBusy;
    /// <summary>
    /// True only after a successful load and before the next committed decision.
    /// </summary>
    private bool hasCurrentSnapshot;
    /// <summary>
    /// Kept across failed attempts; cleared by edits when not busy, and by a successful commit.
    /// </summary>
    private string? pendingRequestId;
}
