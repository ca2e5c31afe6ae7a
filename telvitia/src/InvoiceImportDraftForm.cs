/*
 * Loads an Excel invoice workbook into validated candidate invoices and lets the user either
 * approve one invoice at once or save all of them as review drafts. It also lists saved drafts,
 * opens one to see its lines and approves it. The work moves between four views: New file, Saved
 * list, saved-draft Detail and unsaved CandidateDetail. ApplyView recomputes what is visible and
 * enabled from the shared fields view, busy, candidates, saved and the grid selection. Workbook
 * reads and service calls run in Task.Run between SetBusy(true) and SetBusy(false). When a write
 * succeeds but the list refresh after it fails, the status still reports the write. In preview
 * mode, built-in sample data replaces every file and service call.
 */
namespace telvitia;

using AntdUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

/// <summary>
/// Dialog that owns all of the import state and reacts to its own button, grid and resize events.
/// No other type drives it, apart from the internal preview hooks and LoadFileAsync.
/// </summary>
internal sealed class InvoiceImportDraftForm : Form
{
    /// <summary>
    /// Chooses the grid content and the buttons shown. New lists the candidates from a workbook,
    /// Saved lists the drafts from the service, Detail shows the lines of one saved draft and
    /// CandidateDetail shows the lines of one unsaved candidate.
    /// </summary>
    private enum ViewMode { New, Saved, Detail, CandidateDetail }

    /// <summary>
    /// When true, the form runs on sample data. It never opens a file dialog or calls the draft or
    /// approval services, and its save, approve, choose and template actions stay disabled.
    /// </summary>
    private readonly bool previewOnly;
    /// <summary>
    /// Draft store used to list, read and batch-save drafts. Approvals go through
    /// ApplicationServices.InvoiceImportApprovals instead.
    /// </summary>
    private readonly IInvoiceImportDraftService draftService;
    private readonly AntdUI.Panel systemFrame;
    private readonly Panel header = new()
    {
        Name = "invoiceDraftHeader",
        Dock = DockStyle.Top,
        Height = 94
    };
    private readonly Label title = new()
    {
        Name = "invoiceDraftTitle",
        Dock = DockStyle.Top,
        Height = 42
    };
    private readonly Label hint = new()
    {
        Name = "invoiceDraftHint",
        Dock = DockStyle.Fill
    };
    private readonly Panel inputHost = new()
    {
        Name = "invoiceDraftInputHost",
        Dock = DockStyle.Top,
        Height = 104
    };
    private readonly TableLayoutPanel fields = new()
    {
        Name = "invoiceDraftFields",
        ColumnCount = 3,
        RowCount = 2
    };
    private readonly Label systemLabel = new() { Name = "invoiceDraftSystemLabel" };
    private readonly Label fileLabel = new()
    {
        Name = "invoiceDraftFileLabel",
        AutoEllipsis = true
    };
    /// <summary>
    /// Paired mode buttons. ApplyModeVisual highlights the one that matches directModeSelected, and
    /// clicking either one goes through SelectImportMode.
    /// </summary>
    private readonly Button directMode = DesktopComponents.Action(
        "invoiceDraftApproveMode", "اعتماد مباشر", AppIcon.Confirm);
    private readonly Button draftMode = DesktopComponents.Action(
        "invoiceDraftReviewMode", "حفظ كمسودة", AppIcon.Save);
    /// <summary>
    /// Read-only two-line summary of one invoice. It takes the place of the fields table in the two
    /// detail views.
    /// </summary>
    private readonly TextBox metadata = new()
    {
        Name = "invoiceDraftMetadata",
        Multiline = true,
        ReadOnly = true,
        BorderStyle = BorderStyle.None,
        ScrollBars = ScrollBars.Vertical,
        TabStop = false
    };
    private readonly TextBox systemInput = new()
    {
        Name = "invoiceDraftSystemInput",
        MaxLength = 100,
        BorderStyle = BorderStyle.None
    };
    private readonly FlowLayoutPanel tabs = new()
    {
        Name = "invoiceDraftTabs",
        Dock = DockStyle.Top,
        Height = 58,
        WrapContents = false
    };
    private readonly Button newTab = DesktopComponents.Action(
        "invoiceDraftNewTab", "ملف جديد", AppIcon.Add);
    private readonly Button savedTab = DesktopComponents.Action(
        "invoiceDraftSavedTab", "المسودات المحفوظة", AppIcon.Database);
    private readonly DataGridView grid = new()
    {
        Name = "invoiceDraftGrid",
        ReadOnly = true
    };
    private readonly Label status = new()
    {
        Name = "invoiceDraftStatus",
        Dock = DockStyle.Bottom,
        Height = 54
    };
    private readonly FlowLayoutPanel footer = new()
    {
        Name = "invoiceDraftFooter",
        Dock = DockStyle.Bottom,
        Height = 68,
        WrapContents = false
    };
    private readonly Button choose = DesktopComponents.Action(
        "invoiceDraftChoose", "اختيار ملف", AppIcon.Search);
    private readonly Button template = DesktopComponents.Action(
        "invoiceDraftTemplate", "تنزيل قالب", AppIcon.Report);
    private readonly Button save = DesktopComponents.Action(
        "invoiceDraftSave", "حفظ كمسودات", AppIcon.Save);
    private readonly Button approve = DesktopComponents.Action(
        "invoiceDraftApprove", "اعتماد المسودة", AppIcon.Save);
    private readonly Button refresh = DesktopComponents.Action(
        "invoiceDraftRefresh", "تحديث", AppIcon.Refresh);
    private readonly Button open = DesktopComponents.Action(
        "invoiceDraftOpen", "فتح المسودة", AppIcon.Forward);
    private readonly Button close = DesktopComponents.Action(
        "invoiceDraftClose", "إغلاق", AppIcon.Close);
    /// <summary>
    /// Picks the English text in T and the layout direction. It starts from UiDirection and is
    /// replaced by every ApplyPresentation call.
    /// </summary>
    private bool leftToRight;
    /// <summary>
    /// Set by SetBusy around each background operation. While it is true, most actions return early
    /// and FormClosing cancels the close.
    /// </summary>
    private bool busy;
    private ViewMode view;
    /// <summary>
    /// Invoices read from the current workbook, in grid row order. Null means no file is loaded.
    /// Approving one invoice removes it, and the list becomes null again when none remain.
    /// </summary>
    private IReadOnlyList<InvoiceImportCandidate>? candidates;
    /// <summary>
    /// Summaries from the last list fetch, or the preview sample. Null after a failed refresh.
    /// SelectedSavedIsDraft reads statuses from here rather than from the translated grid text.
    /// </summary>
    private IReadOnlyList<InvoiceImportDraftSummary>? saved;
    private string? selectedFile;
    /// <summary>
    /// The saved draft open in Detail view, with its id and whether its status was exactly "Draft".
    /// ShowSavedRows clears the id and the flag when the Saved list is shown again.
    /// </summary>
    private InvoiceImportDraftRecord? detailRecord;
    private Guid? detailDraftId;
    private bool detailDraftIsDraft;
    /// <summary>
    /// Results of a write the service has confirmed: saved count, posted reference and a support
    /// code. They are kept so that a failed refresh after the write can still report what was
    /// written.
    /// </summary>
    private int? confirmedSavedCount;
    private string? confirmedPostedReference;
    private string? refreshSupportCode;
    /// <summary>
    /// Draft ids approved during this session, mapped to their posted reference. Lists, records and
    /// approve checks treat these as approved even if the service still returns "Draft".
    /// </summary>
    private readonly Dictionary<Guid, string> confirmedApprovedDrafts = [];
    /// <summary>
    /// The form starts in approve-now mode, which is why the preview sample is validated as
    /// ImportAndApprove.
    /// </summary>
    private bool directModeSelected = true;

    /// <summary>
    /// Uses the application-wide draft service.
    /// </summary>
    internal InvoiceImportDraftForm(
        bool previewOnly = false)
        : this(previewOnly, null)
    {
    }

    internal InvoiceImportDraftForm(
        bool previewOnly,
        IInvoiceImportDraftService? draftService)
    {
        this.previewOnly = previewOnly;
        // A null service argument falls back to the shared application instance.
        this.draftService = draftService
            ?? ApplicationServices.InvoiceImportDrafts;
        leftToRight = UiDirection.IsLeftToRight;
        systemFrame = DesktopComponents.NativeTextFrame(
            systemInput, "invoiceDraftSystemFrame");
        // Re-applies the content direction on each edit, so mixed Arabic and Latin source names
        // show the right way.
        systemInput.TextChanged += (_, _) =>
            UiDirection.ApplyContentDirection(systemInput, leftToRight);
        Name = nameof(InvoiceImportDraftForm);
        Text = UiLanguageCatalog.Translate("استيراد ومراجعة فواتير Excel");
        ClientSize = new Size(1000, 680);
        MinimumSize = new Size(660, 500);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        // Only the standalone preview gets a taskbar entry. The normal dialog opens centred on its
        // parent.
        ShowInTaskbar = previewOnly;
        StartPosition = FormStartPosition.CenterParent;
        Font = AppFonts.Create(9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Starts right-to-left. ApplyPresentation then reapplies the direction from leftToRight.
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        KeyPreview = true;
        // Escape asks the form to close. The FormClosing handler below still refuses while busy.
        KeyDown += (_, args) =>
        {
            if (args.KeyCode == Keys.Escape) Close();
        };
        // Preview seeds one sample row through the same validator used for real files, so the grid
        // and detail views show validated candidates.
        if (previewOnly)
        {
            selectedFile = "sample-invoices.xlsx";
            systemInput.Text = "Legacy";
            candidates = InvoiceImportValidation.Validate(
                InvoiceImportMode.ImportAndApprove,
                "Legacy",
                [
                    new InvoiceImportRow
                    {
                        SourceInvoiceId = "INV-001",
                        Kind = ImportedInvoiceKind.Sale,
                        LineNumber = 1,
                        InvoiceDate = new DateTime(2026, 9, 29),
                        PartyName = "عميل Pharma",
                        CurrencyCode = "YER",
                        MedicineName = "باراسيتامول 500 mg",
                        Barcode = "000123",
                        Quantity = 1.25m,
                        UnitPrice = 12.345m,
                        PartyReference = "C-001",
                        PartyPhone = "000000000",
                        InvoiceDiscountPercent = 2.5m,
                        TaxRatePercent = 0m,
                        PriceTaxMode = "Inclusive",
                        PaymentMethod = "Cash",
                        ProductionDate = new DateTime(2025, 1, 1),
                        ExpiryDate = new DateTime(2027, 1, 1),
                        BatchNumber = "B-01",
                        Gtin = "01234567890128"
                    }
                ]);
        }
        // Order matters: the controls must exist before the theme and ApplyPresentation touch
        // them, and ShowNew then sets the first view and status.
        BuildLayout();
        // LayoutShell recomputes header, status and field sizes. A new hint text, a resize or the
        // first show can each change the wrapped heights.
        hint.TextChanged += (_, _) => LayoutShell();
        Resize += (_, _) => LayoutShell();
        Shown += (_, _) => LayoutShell();
        UiTheme.Apply(this);
        ApplyPresentation(leftToRight);
        if (previewOnly) UiTheme.RemoveStatusStrip(this);
        ShowNew();
        // While busy, closing is cancelled, so the running operation finishes with the form still
        // open, and the status explains why the close was refused.
        FormClosing += (_, args) =>
        {
            if (!busy) return;
            args.Cancel = true;
            SetStatus(T(
                "العملية جارية؛ انتظر اكتمالها.",
                "The operation is still running."), false);
        };
    }

    /// <summary>
    /// Returns one of the two texts by language. For example, T("إغلاق", "Close") gives "Close"
    /// when leftToRight is true.
    /// </summary>
    private string T(
        string arabic,
        string english) =>
        leftToRight ? english : arabic;

    private bool DirectMode => directModeSelected;

    /// <summary>
    /// Ignored while busy or when the mode does not change. Loaded candidates are validated again
    /// under the new mode, using the first candidate's source system for all lines, because
    /// validation depends on the mode. The New view is then rebuilt, and any other view only has
    /// its controls refreshed.
    /// </summary>
    private void SelectImportMode(bool approveNow)
    {
        if (busy || directModeSelected == approveNow) return;
        if (candidates is not null)
        {
            candidates = InvoiceImportValidation.Validate(
                approveNow
                    ? InvoiceImportMode.ImportAndApprove
                    : InvoiceImportMode.Draft,
                candidates[0].SourceSystem,
                candidates.SelectMany(item => item.Lines));
        }
        directModeSelected = approveNow;
        ApplyModeVisual();
        if (view == ViewMode.New) ShowNew();
        else ApplyView();
    }

    /// <summary>
    /// Gives the selected mode button the primary border, text and selection background, and the
    /// other one the neutral colours. BackColor is set as well, so the change shows without waiting
    /// for a hover. The accessible description tells screen readers which mode is active.
    /// </summary>
    private void ApplyModeVisual()
    {
        foreach (var item in new[] { directMode, draftMode })
        {
            var selected = item == directMode
                ? DirectMode
                : !DirectMode;
            item.DefaultBorderColor = selected
                ? UiTheme.Primary
                : UiTheme.Border;
            item.DefaultBack = selected
                ? UiTheme.Selection
                : UiTheme.Surface;
            item.BackColor = item.DefaultBack;
            item.ForeColor = selected
                ? UiTheme.Primary
                : UiTheme.Text;
            item.AccessibleDescription = selected
                ? T("الخيار المحدد", "Selected mode")
                : string.Empty;
        }
    }

    /// <summary>
    /// Preview hook that clears the file, the candidates and the source system to show the empty
    /// entry screen. It throws outside preview mode.
    /// </summary>
    internal void SetPreviewSourceEntry()
    {
        if (!previewOnly)
            throw new InvalidOperationException(
                "هذا الخيار مخصص للمعاينة المرئية فقط.");
        candidates = null;
        selectedFile = null;
        fileLabel.Text = T(
            "لم يُختر ملف.",
            "No file selected.");
        systemInput.Text = string.Empty;
        ShowNew();
    }

    /// <summary>
    /// Preview hook. It validates the sample lines again as ImportAndApprove and then switches the
    /// mode. candidates must be non-null here. ShowNew runs afterwards because SelectImportMode
    /// returns early when the mode is already direct.
    /// </summary>
    internal void SetPreviewDirectMode()
    {
        if (!previewOnly)
            throw new InvalidOperationException(
                "هذا الخيار مخصص للمعاينة المرئية فقط.");
        candidates = InvoiceImportValidation.Validate(
            InvoiceImportMode.ImportAndApprove,
            "Legacy",
            candidates!.SelectMany(item => item.Lines));
        SelectImportMode(true);
        ShowNew();
    }

    /// <summary>
    /// Preview hook, the same as SetPreviewDirectMode but for Draft mode. It also needs loaded
    /// candidates.
    /// </summary>
    internal void SetPreviewDraftMode()
    {
        if (!previewOnly)
            throw new InvalidOperationException(
                "هذا الخيار مخصص للمعاينة المرئية فقط.");
        candidates = InvoiceImportValidation.Validate(
            InvoiceImportMode.Draft,
            "Legacy",
            candidates!.SelectMany(item => item.Lines));
        SelectImportMode(false);
        ShowNew();
    }

    /// <summary>
    /// Switches the language and direction. It translates every fixed text, restyles the controls,
    /// reapplies the view and then rebuilds the grid and status of the current view, so that cell
    /// text such as Kind and the column headers use the new language.
    /// </summary>
    internal void ApplyPresentation(bool english)
    {
        leftToRight = english;
        Text = T(
            "استيراد ومراجعة فواتير Excel",
            "Import and review Excel invoices");
        title.Text = Text;
        hint.Text = T(
            "اختر طريقة الاستيراد، ثم راجع البنود قبل حفظها أو اعتمادها.",
            "Choose an import mode, then review lines before saving or approving.");
        systemLabel.Text = T(
            "النظام المصدر", "Source system");
        fileLabel.Text = selectedFile is null
            ? T("لم يُختر ملف.", "No file selected.")
            : T("الملف: ", "File: ") + selectedFile;
        directMode.Text = T(
            "اعتماد مباشر", "Approve now");
        draftMode.Text = T(
            "حفظ كمسودة", "Save as draft");
        directMode.AccessibleName = directMode.Text;
        draftMode.AccessibleName = draftMode.Text;
        newTab.Text = T("ملف جديد", "New file");
        savedTab.Text = T(
            "المسودات المحفوظة", "Saved drafts");
        choose.Text = T("اختيار ملف", "Choose file");
        template.Text = T("تنزيل قالب", "Template");
        // The Save button changes meaning with the mode: in direct mode it approves the selected
        // invoice, and in draft mode it saves the whole file as drafts.
        save.Text = DirectMode
            ? T("اعتماد المحددة", "Approve selected")
            : T("حفظ كمسودات", "Save drafts");
        approve.Text = T(
            "اعتماد المسودة", "Approve draft");
        refresh.Text = T("تحديث", "Refresh");
        open.Text = view is ViewMode.Detail or ViewMode.CandidateDetail
            ? T("القائمة", "List")
            : view == ViewMode.New
                ? T("مراجعة البنود", "Review lines")
                : T("فتح المسودة", "Open draft");
        close.Text = T("إغلاق", "Close");
        // Accessible names follow the visible texts just translated.
        foreach (var button in new[]
        {
            newTab,
            savedTab,
            choose,
            template,
            save,
            approve,
            refresh,
            open,
            close
        })
        {
            var control = (Control)button;
            control.AccessibleName = control.Text;
        }
        systemInput.AccessibleName = systemLabel.Text;
        grid.AccessibleName = T(
            "جدول استيراد الفواتير والمسودات",
            "Invoice import and draft table");
        tabs.FlowDirection = english
            ? FlowDirection.LeftToRight
            : FlowDirection.RightToLeft;
        footer.FlowDirection = english
            ? FlowDirection.LeftToRight
            : FlowDirection.RightToLeft;
        // Button order in these rows comes from FlowDirection alone, so their own RightToLeft is
        // turned off.
        tabs.RightToLeft = footer.RightToLeft = RightToLeft.No;
        title.TextAlign = hint.TextAlign = systemLabel.TextAlign = fileLabel.TextAlign = status.TextAlign = english
            ? ContentAlignment.MiddleLeft
            : ContentAlignment.MiddleRight;
        metadata.TextAlign = english
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
        metadata.RightToLeft = english
            ? RightToLeft.No
            : RightToLeft.Yes;
        metadata.AccessibleName = T(
            "بيانات الفاتورة للمراجعة",
            "Invoice metadata for review");
        UiDirection.Apply(this, english);
        UiDirection.ApplyContentDirection(systemInput, english);
        // After UiDirection.Apply has walked the controls, the metadata box is set back to
        // RightToLeft.No, and its alignment alone follows the language.
        metadata.RightToLeft = RightToLeft.No;
        metadata.TextAlign = english
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
        UiTheme.ApplyStatusStripPresentation(this, english);
        ApplyVisualTheme();
        ApplyView();
        // The generic hint set above is replaced with the same posting warning that ShowNew uses
        // in direct mode.
        if (view == ViewMode.New && DirectMode)
        {
            hint.Text = T(
                "اعتماد المحددة يحدّث المخزون والحسابات؛ اختر «حفظ كمسودة» للمراجعة أولًا.",
                "Approving the selected invoice posts stock and accounts; choose Save as draft to review first.");
        }
        // ApplyView has already run, so these rebuild only the grid content for the current view.
        if (candidates is not null && view == ViewMode.New)
            ShowCandidateRows();
        else if (view == ViewMode.Saved)
            ShowSavedRows();
        if (previewOnly && view == ViewMode.New)
        {
            SetStatus(T(
                "معاينة مرئية دون قراءة ملف أو قاعدة بيانات.",
                "Visual preview; no file or database read."));
        }
        // A reopened draft redraws its lines, metadata and status from the stored record without
        // calling the service again.
        if (view == ViewMode.Detail && detailRecord is not null)
        {
            ShowDetailRows(detailRecord.Candidate);
            ShowDetailHeader(detailRecord.Candidate);
            PresentDraftDetailStatus();
        }
        // PresentConfirmedWriteStatus also re-renders the Saved list and writes its status.
        if (view == ViewMode.Saved)
        {
            PresentConfirmedWriteStatus();
        }
    }


    /// <summary>
    /// Builds the fixed control tree once and wires every event. Visible texts are set later by
    /// ApplyPresentation.
    /// </summary>
    private void BuildLayout()
    {
        header.Padding = new Padding(24, 12, 24, 8);
        title.Font = AppFonts.Create(16f, FontStyle.Bold);
        hint.AutoEllipsis = false;
        hint.UseMnemonic = false;
        // The Fill control is added before the Top one because docking is resolved from the last
        // added control back. The title takes its strip first and the hint fills the rest.
        header.Controls.Add(hint);
        header.Controls.Add(title);

        // Two fixed 160-px columns hold the mode buttons and the third column takes the rest. Row
        // 0 holds the system label and the input spanning two columns, and row 1 holds the mode
        // buttons and the file name. LayoutShell rescales these sizes for DPI.
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        fields.Controls.Add(systemLabel, 0, 0);
        systemLabel.Dock = DockStyle.Fill;
        systemFrame.Dock = DockStyle.Fill;
        systemFrame.Margin = new Padding(4);
        fields.Controls.Add(systemFrame, 1, 0);
        fields.SetColumnSpan(systemFrame, 2);
        fileLabel.Dock = DockStyle.Fill;
        directMode.Dock = draftMode.Dock = DockStyle.Fill;
        directMode.Margin = draftMode.Margin = new Padding(4, 0, 4, 0);
        directMode.Click += (_, _) => SelectImportMode(true);
        draftMode.Click += (_, _) => SelectImportMode(false);
        fields.Controls.Add(directMode, 0, 1);
        fields.Controls.Add(draftMode, 1, 1);
        fields.Controls.Add(fileLabel, 2, 1);
        metadata.Dock = DockStyle.Fill;
        metadata.Margin = new Padding(24, 4, 24, 4);
        metadata.Visible = false;
        inputHost.Controls.Add(metadata);
        inputHost.Controls.Add(fields);
        // Keeps the fields table centred whenever the host changes width.
        inputHost.Resize += (_, _) => LayoutFields();

        newTab.Size = new Size(154, 44);
        savedTab.Size = new Size(192, 44);
        newTab.Click += (_, _) => ShowNew();
        savedTab.Click += async (_, _) => await ShowSavedAsync();
        tabs.Padding = new Padding(20, 6, 20, 4);
        tabs.Controls.Add(newTab);
        tabs.Controls.Add(savedTab);

        grid.Dock = DockStyle.Fill;
        grid.Tag = UiTheme.PreserveLocalizedGridDirection;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.RowHeadersVisible = false;
        // With single, full-row selection, SelectedRows[0] is always the one row the user picked.
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.ColumnHeadersDefaultCellStyle.WrapMode =
            DataGridViewTriState.True;
        grid.ColumnHeadersHeightSizeMode =
            DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        UiTheme.ApplyDataGridQuality(
            grid,
            T("اختر ملفًا لمعاينته.",
            "Choose a file to preview."));
        // A header double-click has RowIndex -1 and is ignored. In New view a double-click opens
        // the candidate's lines, in Saved view it loads the draft, and the detail views ignore it.
        grid.CellDoubleClick += async (_, args) =>
        {
            if (args.RowIndex < 0) return;
            if (view == ViewMode.New)
                OpenCandidate();
            else if (view == ViewMode.Saved)
                await OpenSelectedAsync();
        };
        // Only the list views depend on the selection. In direct mode Save needs a selected row
        // because it approves one invoice, while draft mode saves the whole file whatever is
        // selected.
        grid.SelectionChanged += (_, _) =>
        {
            if (view == ViewMode.Saved || view == ViewMode.New)
            {
                open.Enabled = !busy && grid.SelectedRows.Count > 0 &&
                    (view == ViewMode.Saved || candidates is not null);
                save.Enabled = !busy && !previewOnly &&
                    view == ViewMode.New &&
                    candidates is not null &&
                    (!DirectMode || grid.SelectedRows.Count > 0);
                approve.Enabled = !busy && !previewOnly && SelectedSavedIsDraft();
            }
        };

        status.Padding = new Padding(24, 6, 24, 6);
        status.AutoEllipsis = false;
        status.UseMnemonic = false;
        footer.Padding = new Padding(20, 10, 20, 8);
        // A narrow footer can move the Open button into the tabs row; see LayoutReviewAction.
        footer.Resize += (_, _) => LayoutReviewAction();
        choose.Size = new Size(132, 44);
        template.Size = new Size(136, 44);
        save.Size = new Size(180, 44);
        approve.Size = new Size(174, 44);
        refresh.Size = new Size(116, 44);
        open.Size = new Size(150, 44);
        close.Size = new Size(105, 44);
        choose.Click += async (_, _) => await ChooseAsync();
        template.Click += (_, _) => DownloadTemplate();
        save.Click += async (_, _) => await SaveAsync();
        approve.Click += async (_, _) => await ApproveDraftAsync();
        refresh.Click += async (_, _) => await ShowSavedAsync();
        // In the detail views this button acts as "List". Detail returns to the Saved list from
        // the summaries already held, without fetching, and CandidateDetail returns through
        // ShowNew, which rebuilds the candidate rows.
        open.Click += async (_, _) =>
        {
            if (view == ViewMode.Detail)
            {
                view = ViewMode.Saved;
                ApplyView();
                ShowSavedRows();
            }
            else if (view == ViewMode.CandidateDetail)
            {
                ShowNew();
            }
            else if (view == ViewMode.New)
                OpenCandidate();
            else
                await OpenSelectedAsync();
        };
        close.Click += (_, _) => Close();
        footer.Controls.Add(choose);
        footer.Controls.Add(template);
        footer.Controls.Add(save);
        footer.Controls.Add(refresh);
        footer.Controls.Add(open);
        footer.Controls.Add(approve);
        footer.Controls.Add(close);

        // Added in reverse docking order: header, inputHost and tabs stack from the top, footer
        // and status stack from the bottom, and the grid, added first, fills what is left.
        Controls.Add(grid);
        Controls.Add(status);
        Controls.Add(footer);
        Controls.Add(tabs);
        Controls.Add(inputHost);
        Controls.Add(header);
    }
    /// <summary>
    /// Converts 96-DPI logical pixels to device pixels, never scaling down and never returning less
    /// than 1. For example, at 144 DPI 160 becomes 240, while a reported 72 DPI is treated as 96,
    /// so 160 stays 160.
    /// </summary>
    private int ScaleLogical(int value) =>
        Math.Max(1, (int)Math.Round(
            value * Math.Max(96, ControlDpi.Of(this)) / 96d));

    /// <summary>
    /// Returns until BuildLayout has added both row styles, because the code indexes RowStyles[1].
    /// A client height under 600 logical pixels switches to the compact tab, status and footer
    /// sizes.
    /// </summary>
    private void LayoutShell()
    {
        if (IsDisposed || fields.RowStyles.Count < 2) return;
        var compact = ClientSize.Height < ScaleLogical(600);
        SuspendLayout();
        try
        {
            ScreenChrome.Relayout(header);
            tabs.Height = ScaleLogical(compact ? 50 : 58);
            tabs.Padding = new Padding(
                ScaleLogical(20),
                ScaleLogical(compact ? 3 : 6),
                ScaleLogical(20),
                ScaleLogical(compact ? 3 : 4));
            // The status grows to fit its wrapped message. Its height is the larger of the minimum
            // and the text height plus padding plus 4. For example, at 96 DPI with 6 px of padding
            // top and bottom, a 40 px text gives 40+12+4=56, which beats the 54 minimum.
            var textWidth = Math.Max(1, ClientSize.Width - status.Padding.Horizontal);
            var textHeight = TextRenderer.MeasureText(
                status.Text ?? string.Empty,
                status.Font,
                new Size(textWidth, int.MaxValue),
                TextFormatFlags.WordBreak |
                TextFormatFlags.NoPrefix |
                (leftToRight ? TextFormatFlags.Default : TextFormatFlags.RightToLeft)).Height;
            status.Height = Math.Max(
                ScaleLogical(compact ? 34 : 54),
                textHeight + status.Padding.Vertical + ScaleLogical(4));
            footer.Height = ScaleLogical(compact ? 60 : 68);
            footer.Padding = new Padding(
                ScaleLogical(20),
                ScaleLogical(compact ? 8 : 10),
                ScaleLogical(20),
                ScaleLogical(8));
            // Detail views need only the shorter strip for the two metadata lines.
            inputHost.Height = ScaleLogical(view is ViewMode.Detail or ViewMode.CandidateDetail ? 72 : 104);
            fields.ColumnStyles[0].Width =
                fields.ColumnStyles[1].Width = ScaleLogical(160);
            fields.RowStyles[0].Height = ScaleLogical(54);
            fields.RowStyles[1].Height = ScaleLogical(44);
            systemFrame.Margin = new Padding(ScaleLogical(4));
        }
        finally
        {
            ResumeLayout(true);
        }
        // Runs after ResumeLayout, so the fields are centred in the inputHost's final size.
        LayoutFields();
        LayoutReviewAction();
        directMode.Refresh();
        draftMode.Refresh();
    }

    /// <summary>
    /// Caps the fields at 760 logical pixels, or the host width less a 48 px margin if that is
    /// smaller, and centres them. For example, at 96 DPI a 600 px host gives width 552 at x 24, and
    /// a 1000 px host gives width 760 at x 120.
    /// </summary>
    private void LayoutFields()
    {
        var width = Math.Min(
            ScaleLogical(760),
            Math.Max(1, inputHost.ClientSize.Width - ScaleLogical(48)));
        fields.SetBounds(
            Math.Max(0, (inputHost.ClientSize.Width - width) / 2),
            ScaleLogical(2),
            width,
            ScaleLogical(98));
    }

    /// <summary>
    /// Applies theme colours. All buttons get the outlined footer style first, and ApplyModeVisual
    /// runs afterwards so its mode highlight is not overwritten.
    /// </summary>
    private void ApplyVisualTheme()
    {
        header.BackColor = inputHost.BackColor =
            tabs.BackColor = footer.BackColor =
            status.BackColor = UiTheme.Background;
        fields.BackColor = UiTheme.Background;
        title.BackColor = hint.BackColor =
            systemLabel.BackColor =
            fileLabel.BackColor =
            UiTheme.Background;
        metadata.BackColor = UiTheme.Background;
        title.ForeColor = systemLabel.ForeColor =
            fileLabel.ForeColor = UiTheme.Text;
        metadata.ForeColor = UiTheme.Text;
        metadata.BorderStyle = BorderStyle.None;
        hint.ForeColor = status.ForeColor =
            UiTheme.MutedText;
        DesktopComponents.StyleNativeTextFrame(
            systemFrame, systemInput);
        foreach (var button in new[]
        {
            newTab,
            savedTab,
            choose,
            template,
            save,
            approve,
            refresh,
            open,
            close,
            directMode,
            draftMode
        })
        {
            DesktopComponents.StyleOutlinedFooterAction(button);
        }
        ApplyModeVisual();
        grid.BackgroundColor = UiTheme.Surface;
        RefreshGridEmptyState();
    }

    /// <summary>
    /// Finds the grid's child label named "__GridEmptyState", if there is one, and sets its
    /// placeholder text for the current view. If there is no such label, it does nothing.
    /// </summary>
    private void RefreshGridEmptyState()
    {
        var state = grid.Controls
            .Find("__GridEmptyState", false)
            .OfType<Label>()
            .FirstOrDefault();
        if (state is null) return;
        state.Text = view == ViewMode.Saved
            ? T(
                "لا توجد مسودات معروضة؛ اضغط تحديث.",
                "No drafts are displayed; use Refresh.")
            : T(
                "اختر ملفًا لمعاينته.",
                "Choose a file to preview.");
        state.TextAlign = ContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Maps the view, busy, candidates and the selection to visibility, texts and enabled states.
    /// It runs after nearly every state change, including every Bind, and ends by re-laying out the
    /// shell.
    /// </summary>
    private void ApplyView()
    {
        var detail = view is ViewMode.Detail or ViewMode.CandidateDetail;
        inputHost.Visible = view == ViewMode.New || detail;
        inputHost.Height = ScaleLogical(detail ? 72 : 104);
        fields.Visible = view == ViewMode.New;
        metadata.Visible = detail;
        choose.Visible = template.Visible = save.Visible =
            view == ViewMode.New;
        refresh.Visible = view == ViewMode.Saved;
        approve.Visible = view is ViewMode.Saved or ViewMode.Detail;
        // In New view, Open (labelled "Review lines") appears only once a file has produced
        // candidates.
        open.Visible = view != ViewMode.New || candidates is not null;
        open.Text = view is ViewMode.Detail or ViewMode.CandidateDetail
            ? T("القائمة", "List")
            : view == ViewMode.New
                ? T("مراجعة البنود", "Review lines")
                : T("فتح المسودة", "Open draft");
        open.AccessibleName = open.Text;
        save.Text = DirectMode
            ? T("اعتماد المحددة", "Approve selected")
            : T("حفظ كمسودات", "Save drafts");
        save.AccessibleName = save.Text;
        LayoutReviewAction();
        choose.Enabled = template.Enabled = !busy && !previewOnly;
        directMode.Enabled = draftMode.Enabled = !busy;
        // The source system is locked while candidates are loaded, because it was used to read
        // them and mode switches reuse it.
        systemInput.Enabled = !busy && candidates is null;
        save.Enabled = !busy && candidates is not null &&
            !previewOnly && (!DirectMode || grid.SelectedRows.Count > 0);
        approve.Enabled = !busy && !previewOnly && SelectedSavedIsDraft();
        // && binds tighter than ||. The detail views enable "List" unconditionally, and the list
        // views need a selection, plus loaded candidates in New view.
        open.Enabled = !busy && (detail ||
            grid.SelectedRows.Count > 0 &&
            (view == ViewMode.Saved || candidates is not null));
        // The New tab stays highlighted in CandidateDetail and the Saved tab in Detail, so each
        // detail view shows which list it came from.
        newTab.DefaultBorderColor =
            view == ViewMode.New || view == ViewMode.CandidateDetail
                ? UiTheme.Primary
                : UiTheme.Border;
        savedTab.DefaultBorderColor =
            view == ViewMode.Saved || view == ViewMode.Detail
                ? UiTheme.Primary
                : UiTheme.Border;
        newTab.AccessibleDescription =
            view == ViewMode.New ||
            view == ViewMode.CandidateDetail
                ? T("التبويب الحالي", "Current tab")
                : string.Empty;
        savedTab.AccessibleDescription =
            view == ViewMode.Saved || view == ViewMode.Detail
                ? T("التبويب الحالي", "Current tab")
                : string.Empty;
        LayoutShell();
        RefreshGridEmptyState();
    }

    /// <summary>
    /// In New view, a window narrower than 780 logical pixels moves Open into the tabs row.
    /// Otherwise Open sits in the footer at index at most 4, after choose, template, save and
    /// refresh. The early return keeps repeated resizes from resetting the child index.
    /// </summary>
    private void LayoutReviewAction()
    {
        var usesReviewColumn = view == ViewMode.New &&
            ClientSize.Width < ScaleLogical(780);
        var host = usesReviewColumn
            ? tabs
            : footer;
        if (open.Parent == host) return;
        host.Controls.Add(open);
        if (host == footer)
        {
            // For example, with six other footer buttons, Add makes the count 7 and Min(4, 6)
            // places Open fifth.
            host.Controls.SetChildIndex(
                open,
                Math.Min(4, footer.Controls.Count - 1));
        }
    }

    /// <summary>
    /// Ignored while busy. It drops any confirmed write result, so a later failed refresh cannot
    /// report an old write, then rebuilds the candidate grid. The hint and status text depend on
    /// the mode, and in preview the status uses the preview text.
    /// </summary>
    private void ShowNew()
    {
        if (busy) return;
        ClearConfirmedWriteStatus();
        view = ViewMode.New;
        hint.Text = DirectMode
            ? T("اعتماد المحددة يحدّث المخزون والحسابات؛ اختر «حفظ كمسودة» للمراجعة أولًا.",
                "Approving the selected invoice posts stock and accounts; choose Save as draft to review first.")
            : T("راجع فواتير Excel واحفظها كمسودات؛ لا يتغير المخزون أو الحسابات قبل اعتمادها لاحقًا.",
            "Review Excel invoices as drafts. Stock and accounts change only after later approval.");
        ApplyView();
        ShowCandidateRows();
        SetStatus(previewOnly
            ? T(
                "معاينة مرئية دون قراءة ملف أو قاعدة بيانات.",
                "Visual preview; no file or database read.")
            : DirectMode
                ? T(
                    "اختر ملفًا ثم حدد فاتورة واحدة لاعتمادها.",
                    "Choose a file, then select one invoice to approve.")
                : T(
                    "اختر ملفًا ثم راجع السطور قبل حفظها كمسودات.",
                    "Choose a file and review rows before saving drafts."));
    }

    /// <summary>
    /// User-triggered refresh, which does nothing while another operation is running.
    /// </summary>
    private Task ShowSavedAsync() =>
        ShowSavedCoreAsync(false);

    /// <summary>
    /// allowWhileBusy lets the refresh that follows a confirmed write run from inside an operation
    /// that has already set busy. The view switches before the fetch, so the layout changes at
    /// once.
    /// </summary>
    private async Task ShowSavedCoreAsync(bool allowWhileBusy)
    {
        if (busy && !allowWhileBusy) return;
        view = ViewMode.Saved;
        ApplyView();
        // Preview shows one sample summary with an empty id and returns before any service call or
        // busy change.
        if (previewOnly)
        {
            saved =
            [
                new InvoiceImportDraftSummary
                {
                    DraftId = Guid.Empty,
                    SourceSystem = "Legacy",
                    SourceInvoiceId = "INV-001",
                    Kind = ImportedInvoiceKind.Sale,
                    InvoiceDate = new DateTime(2026, 9, 29),
                    PartyName = "عميل Pharma",
                    Status = "Draft"
                }
            ];
            ShowSavedRows();
            SetStatus(T(
                "معاينة مرئية دون اتصال بقاعدة البيانات.",
                "Visual preview without a database connection."));
            return;
        }
        var actor = CurrentActor();
        SetBusy(true);
        try
        {
            // The actor is captured on the UI thread before the worker runs.
            saved = await Task.Run(
                () => draftService.ListRecent(actor));
            // A successful fetch is its own proof of the write, so the kept write result is
            // dropped and the status shows the list count instead.
            ClearConfirmedWriteStatus();
            ShowSavedRows();
            SetStatus(saved.Count == 0
                ? T(
                    "لا توجد مسودات محفوظة.",
                    "No saved drafts.")
                : string.Format(
                    T(
                        "أحدث {0} مسودة؛ افتح إحداها لمراجعة بنودها.",
                        "Latest {0} drafts; open one to review its lines."),
                    saved.Count));
        }
        catch (Exception exception)
        {
            saved = null;
            grid.DataSource = null;
            // After a confirmed save or approval, a failed refresh is logged and the write result
            // is shown with a support code instead of the generic error dialog.
            if (confirmedSavedCount.HasValue || confirmedPostedReference is not null)
            {
                refreshSupportCode = AppDiagnostics.Log(
                    "InvoiceDraftRefreshAfterCommit",
                    exception);
                PresentConfirmedWriteStatus();
                return;
            }
            SetStatus(T(
                "تعذر تحديث القائمة؛ أعد المحاولة عند عودة الاتصال.",
                "Could not refresh the list; retry when the connection returns."),
                false);
            UiTheme.ShowOperationIssue(
                this,
                T("قائمة مسودات الفواتير", "Invoice drafts"),
                exception,
                leftToRight);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Offers only .xlsx workbooks and hands the chosen path to LoadFileAsync.
    /// </summary>
    private async Task ChooseAsync()
    {
        if (busy || previewOnly) return;
        using var picker = new OpenFileDialog
        {
            Title = T(
                "اختيار ملف فواتير Excel",
                "Choose invoice workbook"),
            Filter = "Excel Workbook (*.xlsx)|*.xlsx"
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        await LoadFileAsync(picker.FileName);
    }

    /// <summary>
    /// Needs a non-blank source system, checked after trimming, before anything else. A blank path
    /// is ignored silently. Old candidates and grid data are cleared before the read, so a failed
    /// read leaves nothing loaded, though the label still shows the new file name.
    /// </summary>
    internal async Task LoadFileAsync(string path)
    {
        if (busy || previewOnly) return;
        var system = (systemInput.Text ?? string.Empty).Trim();
        if (system.Length == 0)
        {
            SetStatus(T(
                "أدخل اسم النظام المصدر أولًا.",
                "Enter the source system first."),
                false);
            return;
        }
        if (string.IsNullOrWhiteSpace(path)) return;
        candidates = null;
        grid.DataSource = null;
        selectedFile = Path.GetFileName(path);
        fileLabel.Text = T("الملف: ", "File: ") + selectedFile;
        SetBusy(true);
        try
        {
            var mode = DirectMode
                ? InvoiceImportMode.ImportAndApprove
                : InvoiceImportMode.Draft;
            // Reads and validates the workbook off the UI thread, using the mode and system
            // captured here.
            candidates = await Task.Run(
                () => InvoiceImportWorkbook.Read(path, mode, system));
            ShowCandidateRows();
            SetStatus(string.Format(
                DirectMode
                    ? T("تمت معاينة {0} فاتورة؛ حدد واحدة لاعتمادها فورًا.", "Previewed {0} invoices; select one for immediate approval.")
                    : T("تمت معاينة {0} فاتورة. الحفظ التالي ينشئ مسودات فقط.",
                "Previewed {0} invoices. Saving creates drafts only."),
                candidates.Count), true);
        }
        catch (Exception exception)
        {
            SetStatus(T(
                "تعذرت قراءة الملف؛ لم تُحفظ مسودات.",
                "Could not read the file; no drafts were saved."),
                false);
            UiTheme.ShowOperationIssue(
                this,
                T(
                    "معاينة فواتير Excel",
                    "Preview Excel invoices"),
                exception);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Writes the template to a temporary file in the target folder and then puts it in place, so
    /// the chosen file is only touched after a complete write.
    /// </summary>
    private void DownloadTemplate()
    {
        if (busy || previewOnly) return;
        using var picker = new SaveFileDialog
        {
            Title = T(
                "حفظ قالب استيراد الفواتير",
                "Save invoice import template"),
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = "InvoiceImportTemplate.xlsx",
            AddExtension = true,
            DefaultExt = "xlsx"
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        // The same directory keeps the final move a rename on one volume. The GUID name, together
        // with CreateNew, avoids reusing an existing file.
        var temporary = Path.Combine(
            Path.GetDirectoryName(picker.FileName)!,
            "." + Guid.NewGuid().ToString("N") + ".xlsx.tmp");
        try
        {
            // The inner using blocks close the stream before the file is replaced or moved.
            using (var table = InvoiceImportWorkbook.CreateTemplate(
                leftToRight))
            using (var output = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                ExcelWorkbookWriter.Write(
                    table,
                    table.TableName,
                    output);
            }
            // File.Replace needs an existing destination, so a new file is moved instead.
            if (File.Exists(picker.FileName))
                File.Replace(temporary, picker.FileName, null);
            else File.Move(temporary, picker.FileName);
            SetStatus(T(
                "حُفظ القالب. التواريخ yyyy-MM-dd؛ أصفار المعرّفات والباركود محفوظة.",
                "Template saved. Dates: yyyy-MM-dd. IDs and barcodes retain zeros."), true);
        }
        catch (Exception exception)
        {
            // On any failure the temporary file is removed and the target is left as it was.
            if (File.Exists(temporary))
                File.Delete(temporary);
            SetStatus(T(
                "تعذر حفظ قالب الفواتير.",
                "Could not save the invoice template."),
                false);
            UiTheme.ShowOperationIssue(
                this,
                T(
                    "قالب استيراد الفواتير",
                    "Invoice import template"),
                exception);
        }
    }

    /// <summary>
    /// Returns when there is nothing to save. In direct mode the Save button approves the selected
    /// invoice instead. In draft mode the whole candidate list is saved as one batch. On success
    /// the file is unloaded and the view moves to Saved with the count the service returned.
    /// </summary>
    private async Task SaveAsync()
    {
        if (busy || previewOnly || candidates is null ||
            candidates.Count == 0) return;
        if (DirectMode)
        {
            await ApproveSelectedAsync();
            return;
        }
        // The batch is captured before the await, and busy blocks reloading or mode switches while
        // the worker runs.
        var batch = candidates;
        var actor = CurrentActor();
        SetBusy(true);
        try
        {
            var ids = await Task.Run(
                () => draftService.SaveBatch(batch, actor));
            candidates = null;
            selectedFile = null;
            ShowCandidateRows();
            await ShowSavedAfterSaveAsync(ids.Count, actor);
        }
        catch (UnauthorizedAccessException exception)
        {
            SetStatus(T(
                "حفظ المسودات متاح للمدير فقط.",
                "Only managers can save invoice drafts."),
                false);
            UiTheme.ShowOperationIssue(
                this,
                T(
                    "صلاحية حفظ المسودات",
                    "Draft save permission"),
                exception);
        }
        catch (Exception exception)
        {
            // Any other failure leaves it unknown whether drafts were written, so the message asks
            // the user to check the source ids before retrying.
            SetStatus(T(
                "تعذر تأكيد حفظ المسودات؛ راجع سجل المصادر قبل إعادة المحاولة.",
                "Could not confirm draft saving. Check imported source IDs before retrying."),
                false);
            UiTheme.ShowOperationIssue(
                this,
                T(
                    "حفظ مسودات الفواتير",
                    "Save invoice drafts"),
                exception);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Approves one candidate from the current file. It first runs the Sale or Purchase approval
    /// mapping locally and discards the result, so data problems surface before the confirmation
    /// prompt and before busy is set. After the user confirms, the approval service posts the
    /// invoice, and the rest of the file stays loaded.
    /// </summary>
    private async Task ApproveSelectedAsync()
    {
        if (busy || previewOnly || candidates is null ||
            grid.SelectedRows.Count == 0) return;
        // MultiSelect is off, so the first selected row is the only one.
        // The bound row gives the candidate, as the grid's own order changes when it is sorted.
        var index = grid.SelectedRows[0].DataBoundItem is DataRowView rowView ? rowView.Row.Table.Rows.IndexOf(rowView.Row) : -1;
        // The bound row's position equals the candidate index because ShowCandidateRows adds rows
        // in list order.
        if (index < 0 || index >= candidates.Count) return;
        var candidate = candidates[index];
        var actor = CurrentActor();
        try
        {
            if (candidate.Kind == ImportedInvoiceKind.Sale)
                _ = InvoiceImportApprovalMapping.Sale(
                    candidate, actor);
            else
                _ = InvoiceImportApprovalMapping.Purchase(
                    candidate, actor, false);
        }
        catch (InvoiceImportMappingException exception)
        {
            SetStatus(T(
                "راجع بيانات الفاتورة قبل الاعتماد: ",
                "Review the invoice before approval: ") +
                T(exception.Message, exception.EnglishMessage),
                false);
            return;
        }
        catch (UnauthorizedAccessException exception)
        {
            UiTheme.ShowOperationIssue(
                this,
                T(
                    "صلاحية اعتماد الفاتورة",
                    "Invoice approval permission"),
                exception);
            return;
        }
        // The prompt names the source id and warns that only this invoice is approved.
        var prompt = string.Format(
            T(
                "اعتماد فاتورة {0} الآن سيحدث المخزون والقيود المالية. لن تُعتمد بقية فواتير الملف تلقائيًا. متابعة؟",
                "Approve invoice {0} now? Stock and journal will change. Other invoices in the file are not approved automatically."),
            candidate.SourceInvoiceId);
        if (AppNotifications.Show(
            this,
            prompt,
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) != DialogResult.Yes) return;
        SetBusy(true);
        try
        {
            var result = await Task.Run(() =>
                ApplicationServices
                    .InvoiceImportApprovals
                    .Approve(candidate, actor));
            // busy blocked any reload or mode switch during the await, so index still points at
            // the approved candidate. For example, approving index 1 of three leaves the old items
            // 0 and 2, and the status reports 2 remaining.
            candidates = candidates
                .Where((_, position) => position != index)
                .ToArray();
            // Null rather than an empty list, so ApplyView hides Open and unlocks the source
            // system again.
            if (candidates.Count == 0) candidates = null;
            ShowCandidateRows();
            ApplyView();
            SetStatus(string.Format(
                T(
                    "اعتمدت الفاتورة {0} برقم {1}؛ المتبقي في الملف {2}.",
                    "Invoice {0} posted as {1}; {2} remain in the file."),
                result.SourceInvoiceId,
                result.PostedReference,
                candidates?.Count ?? 0), true);
        }
        catch (InvoiceImportMappingException exception)
        {
            SetStatus(T(
                "راجع بيانات الفاتورة قبل الاعتماد: ",
                "Review the invoice before approval: ") +
                T(exception.Message, exception.EnglishMessage),
                false);
        }
        catch (UnauthorizedAccessException exception)
        {
            SetStatus(T(
                "اعتماد الفاتورة غير متاح لهذا المستخدم.",
                "This user cannot approve the invoice."),
                false);
            UiTheme.ShowOperationIssue(
                this,
                T(
                    "صلاحية اعتماد الفاتورة",
                    "Invoice approval permission"),
                exception);
        }
        catch (Exception exception)
        {
            SetStatus(T(
                "تعذر تأكيد نتيجة الاعتماد؛ راجع رقم المصدر وسجل الفواتير قبل إعادة المحاولة.",
                "Approval result is uncertain. Check source ID and invoice history before retrying."),
                false);
            UiTheme.ShowOperationIssue(
                this,
                T(
                    "اعتماد فاتورة Excel",
                    "Approve Excel invoice"),
                exception);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Approves a saved draft, either the one open in Detail or the one selected in the Saved list.
    /// SelectedSavedIsDraft has already made sure a draft id is available from one of these. After
    /// the service confirms, RefreshAfterConfirmedWriteAsync records the reference and reloads the
    /// list.
    /// </summary>
    private async Task ApproveDraftAsync()
    {
        if (busy || previewOnly || !SelectedSavedIsDraft()) return;
        // The Saved grid carries the id in its hidden Guid-typed DraftId column.
        var id = view == ViewMode.Detail
            ? detailDraftId!.Value
            : (Guid)((DataRowView)grid.SelectedRows[0].DataBoundItem)[
                "DraftId"];
        var prompt = T(
            "اعتماد هذه المسودة سيحدث المخزون والقيود المالية فورًا. متابعة؟",
            "Approving this draft posts stock and journal immediately. Continue?");
        if (AppNotifications.Show(
            this,
            prompt,
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) != DialogResult.Yes) return;
        var actor = CurrentActor();
        SetBusy(true);
        try
        {
            var result = await Task.Run(() =>
                ApplicationServices
                    .InvoiceImportApprovals
                    .ApproveDraft(id, actor));
            await RefreshAfterConfirmedWriteAsync(
                null,
                result.PostedReference,
                id,
                actor);
        }
        catch (InvoiceImportMappingException exception)
        {
            SetStatus(T(
                "راجع بيانات المسودة قبل الاعتماد: ",
                "Review the draft before approval: ") +
                T(exception.Message, exception.EnglishMessage),
                false);
        }
        catch (UnauthorizedAccessException exception)
        {
            SetStatus(T(
                "اعتماد المسودة غير متاح لهذا المستخدم.",
                "This user cannot approve the draft."),
                false);
            UiTheme.ShowOperationIssue(
                this,
                T(
                    "صلاحية اعتماد المسودة",
                    "Draft approval permission"),
                exception);
        }
        catch (Exception exception)
        {
            // After any other failure the posting may or may not have happened, so nothing is
            // recorded as approved, and the user is told to check before retrying.
            SetStatus(T(
                "تعذر تأكيد نتيجة الاعتماد؛ راجع حالة المسودة والفاتورة قبل إعادة المحاولة.",
                "Approval result is uncertain. Check draft status and invoice history before retrying."),
                false);
            UiTheme.ShowOperationIssue(
                this,
                T(
                    "اعتماد مسودة الفاتورة",
                    "Approve invoice draft"),
                exception);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Loads the full record of the selected draft. A null record means it was deleted, and the
    /// user is told to refresh. A failure only shows the error dialog and leaves the status as it
    /// was.
    /// </summary>
    private async Task OpenSelectedAsync()
    {
        if (busy || view != ViewMode.Saved ||
            grid.SelectedRows.Count == 0) return;
        if (grid.SelectedRows[0].DataBoundItem
            is not DataRowView row) return;
        var id = (Guid)row["DraftId"];
        if (previewOnly)
        {
            SetStatus(T(
                "تفاصيل المعاينة لا تقرأ قاعدة البيانات.",
                "Preview detail does not read the database."));
            return;
        }
        var actor = CurrentActor();
        SetBusy(true);
        try
        {
            var record = await Task.Run(
                () => draftService.Get(id, actor));
            if (record is null)
            {
                SetStatus(T(
                    "لم تعد المسودة موجودة؛ حدّث القائمة.",
                    "Draft no longer exists; refresh the list."),
                    false);
                return;
            }
            // Overlays an approval confirmed in this session, because the service's copy may still
            // say "Draft".
            if (confirmedApprovedDrafts.TryGetValue(
                id,
                out var postedReference))
            {
                record.Status = "Approved";
                record.ApprovedReference = postedReference;
            }
            detailRecord = record;
            detailDraftId = id;
            detailDraftIsDraft = record.Status == "Draft";
            // The view is set before the rows are bound, so Bind chooses detail column sizing.
            view = ViewMode.Detail;
            ShowDetailRows(record.Candidate);
            ApplyView();
            ShowDetailHeader(record.Candidate);
            PresentDraftDetailStatus();
        }
        catch (Exception exception)
        {
            UiTheme.ShowOperationIssue(
                this,
                T("فتح المسودة", "Open draft"),
                exception);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Reports one of three states: exactly "Draft", exactly "Approved" with its reference, or
    /// anything else as unknown. detailRecord must already be set.
    /// </summary>
    private void PresentDraftDetailStatus()
    {
        if (detailRecord!.Status == "Draft")
        {
            SetStatus(T(
                "هذه مسودة مراجعة فقط؛ لا توجد حركة مخزون أو قيد محاسبي.",
                "This is a review draft; it has no stock or journal posting."));
            return;
        }
        if (detailRecord.Status == "Approved")
        {
            SetStatus(string.Format(
                T(
                    "هذه المسودة معتمدة برقم {0}؛ أُثبت أثرها في المخزون والقيود، ولا يمكن اعتمادها مرة أخرى.",
                    "This draft was approved as {0}; stock and journal were posted. It cannot be approved again."),
                TextOrDash(detailRecord.ApprovedReference)), true);
            return;
        }
        SetStatus(T(
            "حالة المسودة غير معروفة؛ حدّث القائمة قبل متابعة الاعتماد.",
            "Draft status is unknown; refresh the list before proceeding."),
            false);
    }

    /// <summary>
    /// Opens the lines of the selected unsaved candidate, using the same mapping from bound row to
    /// index as ApproveSelectedAsync. It changes only the view and never calls a service.
    /// </summary>
    private void OpenCandidate()
    {
        if (busy || view != ViewMode.New || candidates is null ||
            grid.SelectedRows.Count == 0) return;
        // The bound row gives the candidate, as the grid's own order changes when it is sorted.
        var index = grid.SelectedRows[0].DataBoundItem is DataRowView rowView ? rowView.Row.Table.Rows.IndexOf(rowView.Row) : -1;
        if (index < 0 || index >= candidates.Count) return;
        var candidate = candidates[index];
        view = ViewMode.CandidateDetail;
        ShowDetailRows(candidate);
        ApplyView();
        ShowDetailHeader(candidate);
        SetStatus(DirectMode
            ? T("راجع البنود والبيانات؛ ستتغير أرصدة المخزون والحسابات عند اعتماد هذه الفاتورة فقط.", "Review the lines and metadata; stock and accounts change when you approve this invoice only.")
            : T("راجع البنود والبيانات قبل حفظ الملف كمسودات؛ لا يحدث اعتماد مالي الآن.",
            "Review the lines and metadata before saving drafts; no financial posting occurs now."));
    }

    /// <summary>
    /// Builds the two metadata lines. Discount and tax print in invariant culture, so 2.5 shows as
    /// "2.5", and a missing value shows as a dash. Price mode and payment are translated only for
    /// the exact strings Inclusive, Exclusive, Cash and Payable, and anything else shows a dash.
    /// </summary>
    private void ShowDetailHeader(InvoiceImportCandidate candidate)
    {
        hint.Text = T(
            "تفاصيل الفاتورة وبنودها",
            "Invoice details and lines");
        var discount = candidate.InvoiceDiscountPercent?
            .ToString(CultureInfo.InvariantCulture) ?? "—";
        var tax = candidate.TaxRatePercent?
            .ToString(CultureInfo.InvariantCulture) ?? "—";
        var priceMode = candidate.PriceTaxMode == "Inclusive"
            ? T("شامل", "Inclusive")
            : candidate.PriceTaxMode == "Exclusive"
                ? T("غير شامل", "Exclusive")
                : "—";
        var payment = candidate.PaymentMethod == "Cash"
            ? T("نقدي", "Cash")
            : candidate.PaymentMethod == "Payable"
                ? T("ذمة مورد", "Payable")
                : "—";
        metadata.Text = string.Format(
            T("{0} رقم {1}، {2}، المعرّف {3}، الهاتف {4}", "{0} {1}, {2}, ID {3}, phone {4}"),
            KindText(candidate.Kind),
            candidate.SourceInvoiceId,
            candidate.PartyName,
            TextOrDash(candidate.PartyReference),
            TextOrDash(candidate.PartyPhone)) +
            Environment.NewLine +
            string.Format(
            T("الخصم {0} بالمئة، الضريبة {1} بالمئة، السعر {2}، السداد {3}، ملاحظات: {4}", "Discount {0}%, tax {1}%, price {2}, payment {3}, notes: {4}"),
            discount,
            tax,
            priceMode,
            payment,
            TextOrDash(candidate.Notes));
        metadata.AccessibleDescription = metadata.Text;
    }

    /// <summary>
    /// Blank or whitespace-only text shows as an em dash.
    /// </summary>
    private static string TextOrDash(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Decides whether Approve applies. In Detail view it uses the stored flag. In Saved view the
    /// selected id must appear in saved with status exactly "Draft". In both cases a session
    /// approval of that id rules it out, and every other view returns false.
    /// </summary>
    private bool SelectedSavedIsDraft()
    {
        if (view == ViewMode.Detail)
            return detailDraftId.HasValue &&
                detailDraftIsDraft &&
                !confirmedApprovedDrafts.ContainsKey(detailDraftId.Value);
        if (view != ViewMode.Saved || saved is null ||
            grid.SelectedRows.Count == 0 ||
            grid.SelectedRows[0].DataBoundItem is not DataRowView row)
            return false;
        var id = (Guid)row["DraftId"];
        return !confirmedApprovedDrafts.ContainsKey(id) &&
            saved.Any(item => item.DraftId == id && item.Status == "Draft");
    }

    /// <summary>
    /// Reads the session's current user and role at call time. Callers build it before Task.Run, so
    /// the worker uses the values as of the click.
    /// </summary>
    private static OperationActor CurrentActor() =>
        new OperationActor
        {
            UserName = SessionContext.CurrentUser,
            UserRole = SessionContext.CurrentRole
        };

    /// <summary>
    /// Row i of the table is candidates[i], which the index lookups in OpenCandidate and
    /// ApproveSelectedAsync rely on. With no candidates it binds an empty table, which keeps the
    /// headers.
    /// </summary>
    private void ShowCandidateRows()
    {
        var table = new DataTable();
        table.Columns.Add("Kind");
        table.Columns.Add("SourceId");
        table.Columns.Add("Date");
        table.Columns.Add("Party");
        table.Columns.Add("Lines");
        table.Columns.Add("Currency");
        if (candidates is not null)
            foreach (var item in candidates)
                table.Rows.Add(
                    KindText(item.Kind),
                    item.SourceInvoiceId,
                    item.InvoiceDate.ToString(
                        "yyyy-MM-dd"),
                    item.PartyName,
                    item.Lines.Count.ToString(),
                    item.CurrencyCode);
        Bind(table, [
            T("النوع", "Kind"),
            T("رقم المصدر", "Source ID"),
            T("التاريخ", "Date"),
            T("العميل/المورد", "Customer / supplier"),
            T("البنود", "Lines"),
            T("العملة", "Currency")
        ]);
    }

    /// <summary>
    /// In Saved view it forgets the detail draft, so approve checks go back to the grid selection.
    /// The DraftId column is typed Guid, so the casts of row["DraftId"] elsewhere succeed.
    /// </summary>
    private void ShowSavedRows()
    {
        if (view == ViewMode.Saved)
        {
            detailDraftId = null;
            detailDraftIsDraft = false;
        }
        hint.Text = T(
            "راجع حالة كل مستند؛ المسودة لا تؤثر في الأرصدة، والمستند المعتمد أُثبت أثره بالفعل.",
            "Check each document's status: drafts do not affect balances; approved documents have already been posted.");
        var table = new DataTable();
        table.Columns.Add("DraftId", typeof(Guid));
        table.Columns.Add("Kind");
        table.Columns.Add("SourceSystem");
        table.Columns.Add("SourceId");
        table.Columns.Add("Date");
        table.Columns.Add("Party");
        table.Columns.Add("Status");
        if (saved is not null)
            foreach (var item in saved) table.Rows.Add(
                item.DraftId,
                KindText(item.Kind),
                item.SourceSystem,
                item.SourceInvoiceId,
                item.InvoiceDate.ToString("yyyy-MM-dd"),
                item.PartyName,
                confirmedApprovedDrafts.ContainsKey(item.DraftId) || item.Status == "Approved"
                    ? T("معتمدة", "Approved")
                    : item.Status == "Draft"
                        ? T("مسودة", "Draft")
                        : T("غير معروفة", "Unknown"));
        // The empty first title belongs to the DraftId column, which is hidden below.
        Bind(table, [
            "",
            T("النوع", "Kind"),
            T("النظام المصدر", "Source system"),
            T("رقم المصدر", "Source ID"),
            T("التاريخ", "Date"),
            T("العميل/المورد", "Customer / supplier"),
            T("الحالة", "Status")
        ]);
        if (grid.Columns.Contains("DraftId"))
            grid.Columns["DraftId"].Visible = false;
        open.Enabled = !busy && grid.SelectedRows.Count > 0;
        approve.Enabled = !busy && !previewOnly && SelectedSavedIsDraft();
    }

    /// <summary>
    /// Quantity and price print in invariant culture, so 1.25 and 12.345 keep their dot whatever
    /// the UI culture is. A missing production or expiry date shows as an empty cell.
    /// </summary>
    private void ShowDetailRows(
        InvoiceImportCandidate candidate)
    {
        var table = new DataTable();
        table.Columns.Add("Line");
        table.Columns.Add("Medicine");
        table.Columns.Add("Barcode");
        table.Columns.Add("Quantity");
        table.Columns.Add("Price");
        table.Columns.Add("Production");
        table.Columns.Add("Expiry");
        table.Columns.Add("Batch");
        table.Columns.Add("Gtin");
        table.Columns.Add("Serial");
        foreach (var item in candidate.Lines)
            table.Rows.Add(
                item.LineNumber.ToString(),
                item.MedicineName,
                item.Barcode,
                item.Quantity.ToString(
                    CultureInfo.InvariantCulture),
                item.UnitPrice.ToString(
                    CultureInfo.InvariantCulture),
                item.ProductionDate?.ToString(
                    "yyyy-MM-dd") ?? "",
                item.ExpiryDate?.ToString(
                    "yyyy-MM-dd") ?? "",
                item.BatchNumber,
                item.Gtin,
                item.SerialNumber);
        Bind(table, [
            T("السطر", "Line"),
            T("الصنف", "Medicine"),
            T("الباركود", "Barcode"),
            T("الكمية", "Quantity"),
            T("السعر", "Unit price"),
            T("الإنتاج", "Production"),
            T("الانتهاء", "Expiry"),
            T("التشغيلة", "Batch"),
            "GTIN",
            T("التسلسلي", "Serial")
        ]);
    }

    /// <summary>
    /// Any kind other than Sale is shown as Purchase.
    /// </summary>
    private string KindText(
        ImportedInvoiceKind kind) =>
        kind == ImportedInvoiceKind.Sale
            ? T("بيع", "Sale")
            : T("شراء", "Purchase");

    /// <summary>
    /// Titles are applied to columns by position, so the array must not be longer than the table's
    /// column count. Detail views size columns to their cells and lists fill the width. Clearing
    /// the selection means no row starts selected, so selection-dependent buttons stay off until
    /// the user picks a row. ApplyView then recomputes them.
    /// </summary>
    private void Bind(
        DataTable table,
        string[] titles)
    {
        grid.DataSource = table;
        for (var index = 0;
            index < titles.Length;
            index++)
            grid.Columns[index].HeaderText = titles[index];
        grid.AutoSizeColumnsMode =
            view == ViewMode.Detail || view == ViewMode.CandidateDetail
                ? DataGridViewAutoSizeColumnsMode.DisplayedCells
                : DataGridViewAutoSizeColumnsMode.Fill;
        grid.ClearSelection();
        ApplyView();
    }


    /// <summary>
    /// Forgets the last confirmed write result. The per-draft approvals in confirmedApprovedDrafts
    /// are kept.
    /// </summary>
    private void ClearConfirmedWriteStatus()
    {
        confirmedSavedCount = null;
        confirmedPostedReference = null;
        refreshSupportCode = null;
    }

    /// <summary>
    /// Shows the Saved view with the last confirmed write result. If an approval reference is held
    /// together with an open detail record, that record is marked approved, and saved becomes a
    /// one-item list of it, so the list still shows it as Approved when the fetch failed. The
    /// reference takes priority over the saved count, and a support code is added on a new line.
    /// </summary>
    private void PresentConfirmedWriteStatus()
    {
        if (confirmedPostedReference is not null &&
            detailDraftId.HasValue &&
            detailRecord is not null)
        {
            detailRecord.Status = "Approved";
            detailRecord.ApprovedReference = confirmedPostedReference;
            detailDraftIsDraft = false;
            saved =
            [
                new InvoiceImportDraftSummary
                {
                    DraftId = detailDraftId.Value,
                    SourceSystem = detailRecord.Candidate.SourceSystem,
                    SourceInvoiceId = detailRecord.Candidate.SourceInvoiceId,
                    Kind = detailRecord.Candidate.Kind,
                    InvoiceDate = detailRecord.Candidate.InvoiceDate,
                    PartyName = detailRecord.Candidate.PartyName,
                    Status = "Approved"
                }
            ];
        }
        view = ViewMode.Saved;
        ApplyView();
        ShowSavedRows();
        var message = confirmedPostedReference is not null
            ? string.Format(
                T(
                    "اعتُمدت المسودة برقم {0}.",
                    "Draft approved as {0}."),
                confirmedPostedReference)
            : string.Format(
                T(
                    "حُفظت {0} مسودة.",
                    "Saved {0} drafts."),
                confirmedSavedCount ?? 0);
        if (!string.IsNullOrWhiteSpace(refreshSupportCode))
        {
            message += Environment.NewLine +
                T("رمز الدعم: ", "Support code: ") +
                refreshSupportCode;
        }
        SetStatus(message, true);
    }

    /// <summary>
    /// Records the confirmed batch count and refreshes the list while the save still holds busy.
    /// </summary>
    private async Task ShowSavedAfterSaveAsync(
        int savedCount,
        OperationActor actor)
    {
        confirmedSavedCount = savedCount;
        confirmedPostedReference = null;
        refreshSupportCode = null;
        view = ViewMode.Saved;
        ApplyView();
        await ShowSavedCoreAsync(true);
    }

    /// <summary>
    /// Keeps only the values supplied: a null count or a blank reference leaves the earlier one as
    /// it is. An approved draft id goes into confirmedApprovedDrafts, and the open detail record is
    /// updated if it is that draft, before the list reloads while still busy.
    /// </summary>
    private async Task RefreshAfterConfirmedWriteAsync(
        int? savedCount,
        string? postedReference,
        Guid? draftId,
        OperationActor actor)
    {
        if (savedCount.HasValue)
            confirmedSavedCount = savedCount.Value;
        if (!string.IsNullOrWhiteSpace(postedReference))
            confirmedPostedReference = postedReference;
        refreshSupportCode = null;
        if (draftId.HasValue && !string.IsNullOrWhiteSpace(postedReference))
        {
            confirmedApprovedDrafts[draftId.Value] = postedReference;
            if (detailDraftId == draftId.Value && detailRecord is not null)
            {
                detailRecord.Status = "Approved";
                detailRecord.ApprovedReference = postedReference;
                detailDraftIsDraft = false;
            }
        }
        view = ViewMode.Saved;
        ApplyView();
        await ShowSavedCoreAsync(true);
    }

    /// <summary>
    /// Turns navigation and actions on or off together. Close is disabled too, matching the
    /// FormClosing guard. When busy clears, each button is enabled again by the same rules
    /// ApplyView uses.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        newTab.Enabled = savedTab.Enabled = refresh.Enabled =
            close.Enabled = !value;
        choose.Enabled = template.Enabled =
            !value && !previewOnly;
        directMode.Enabled = draftMode.Enabled = !value;
        systemInput.Enabled = !value && candidates is null;
        save.Enabled = !value && candidates is not null &&
            !previewOnly &&
            (!DirectMode || grid.SelectedRows.Count > 0);
        approve.Enabled = !value &&
            !previewOnly && SelectedSavedIsDraft();
        open.Enabled = !value && (view is ViewMode.Detail or ViewMode.CandidateDetail ||
            grid.SelectedRows.Count > 0 &&
            (view == ViewMode.Saved || candidates is not null));
    }

    /// <summary>
    /// A null success gives the neutral state, and true or false is passed on to UiTheme.SetStatus.
    /// The shell is laid out again so the status height fits the new wrapped message.
    /// </summary>
    private void SetStatus(
        string message,
        bool? success = null)
    {
        UiTheme.SetStatus(status, message, success);
        status.AccessibleName = status.Text;
        LayoutShell();
    }
}
