/*
 * Runs a dialog where the user picks a report source, a date range, search text and a view mode,
 * loads the matching rows into a grid in the background, and then exports or prints the visible
 * columns. The constructor builds the controls and fills the lists. The Load event then starts the
 * first read through LoadData and LoadReportAsync, which builds a request from the catalog, reads
 * it through a session and binds the resulting table. Several fields together describe what is on
 * screen: currentTable and the loaded* fields. Export and print compare these against the live
 * filters before writing anything. The applyingPresentation flag stops change handlers from
 * reloading while the code itself rewrites controls. A generation counter and a cancellation
 * source together make a superseded read drop its result. Saved templates and presets refill the
 * filters under that flag and then load once. ApplyPresentation rebuilds every caption in the
 * chosen direction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Holds at most one loaded report at a time. Every path that binds new data first clears the
    /// previous table, session and request through ClearLoadedReport.
    /// </summary>
    internal sealed class OperationalReportBuilderForm : Form
    {
        /// <summary>
        /// When true, nothing reads the database. Loading binds a one-row sample table, and saving,
        /// applying, deleting, customizing, exporting and printing only write a status line.
        /// </summary>
        private readonly bool previewMode;
        private readonly AntdUI.Select source = DesktopComponents.Select("operationalReportSource", "مصدر التقرير");
        private readonly TextBox search = new TextBox();
        private readonly DataGridView grid = new DataGridView();
        private readonly Label status = new Label();
        private readonly AntdUI.Panel searchFrame;
        private readonly AntdUI.Panel templatesFrame;
        /// <summary>
        /// Current display direction. Localize translates only while this is true, and
        /// ApplyPresentation is the method that changes it.
        /// </summary>
        private bool leftToRight;
        private readonly AntdUI.DatePicker fromDate = DesktopComponents.DatePicker("operationalReportFrom", "من تاريخ", DateTime.Today);
        private readonly AntdUI.DatePicker toDate = DesktopComponents.DatePicker("operationalReportTo", "إلى تاريخ", DateTime.Today);
        private readonly ComboBox templates = new NativeThemedSelect { Name = "operationalReportTemplates", AccessibleName = "قوالب التقارير الجاهزة والمحفوظة" };
        private readonly ComboBox reportViewMode = new NativeThemedSelect { Name = "operationalReportViewMode", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly AntdUI.Panel reportViewModeFrame;
        private readonly TextBox templateDetails = new TextBox
        {
            Name = "operationalReportTemplateDetails",
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.None,
            Font = AppFonts.Create(9.5f, FontStyle.Regular)
        };
        private readonly AntdUI.Panel templateContext = DesktopComponents.Card("operationalReportTemplateContext");
        private FlowLayoutPanel templateActions;
        private FlowLayoutPanel actions;
        /// <summary>
        /// The table bound to the grid. The form owns it and ClearLoadedReport disposes it. It is
        /// null when nothing is loaded, which keeps output disabled and lets
        /// OperationalFiltersChanged return early when no read is pending either.
        /// </summary>
        private DataTable currentTable;
        /// <summary>
        /// Guard read by the source, view-mode, template and filter handlers, which return at once
        /// while it is set. UpdateDateAvailability, RefreshViewModes and ApplyTemplateFields save
        /// and restore the previous value, so calling them inside ApplyPresentation keeps the outer
        /// guard set.
        /// </summary>
        private bool applyingPresentation;
        /// <summary>
        /// Title and period line handed to the print preview. UpdateLoadedPresentation rebuilds
        /// both so they follow the current direction.
        /// </summary>
        private string loadedReportTitle;
        private string loadedReportPeriod;
        /// <summary>
        /// Status text kept in its Arabic source form, so PresentReportStatus can localize it again
        /// after a direction change.
        /// </summary>
        private string statusSource;
        /// <summary>
        /// Tri-state success flag passed to UiTheme.SetStatus: true, false, or null for a neutral
        /// message.
        /// </summary>
        private bool? statusSuccess;
        /// <summary>
        /// True only after a successful load has bound its table. SetReportStatus resets it, and
        /// the row-count wording disappears with it.
        /// </summary>
        private bool showingResultStatus;
        private bool layingOutActions;
        /// <summary>
        /// Column layout to apply on the next bind. Null means no layout, so every column is shown
        /// in generated order. Source and view-mode changes reset it to null because the columns
        /// differ between them.
        /// </summary>
        private List<string> visibleColumns;
        private List<string> columnOrder;
        /// <summary>
        /// Print settings chosen in the preview or taken from a template. Null means none were ever
        /// chosen, which CaptureTemplateSnapshot records as HasPrintSettings false.
        /// </summary>
        private ReportPrintOptions currentPrintOptions;
        /// <summary>
        /// Incremented by every CancelOperationalRead. A read captures the value before awaiting
        /// and binds only if it is unchanged afterwards.
        /// </summary>
        private int reportLoadGeneration;
        private readonly Func<OperationalReportReadSession> reportSessionFactory;
        private readonly Func<IReadOnlyList<OperationalReportTemplate>> templateLoader;
        /// <summary>
        /// The session and request that produced currentTable. CaptureOperationalOutputContext
        /// compares them by reference, so a reload with equal filters still counts as a different
        /// result.
        /// </summary>
        private OperationalReportReadSession loadedReportSession;
        private OperationalReportRequest loadedReportRequest;
        /// <summary>
        /// Non-null only while a read is pending. The filter-change and session-change handlers
        /// also use it to tell whether anything is loading.
        /// </summary>
        private CancellationTokenSource reportReadCancellation;
        private string loadedSourceKey;
        /// <summary>
        /// Period of the loaded result. loadedToDate holds the inclusive last day, one day before
        /// the request's exclusive end.
        /// </summary>
        private DateTime loadedFromDate;
        private DateTime loadedToDate;
        private bool loadedUsesDates;

        internal OperationalReportBuilderForm(
            bool previewMode = false,
            Func<OperationalReportReadSession> sessionFactory = null,
            Func<IReadOnlyList<OperationalReportTemplate>> templateLoader = null)
        {
            this.previewMode = previewMode;
            // Both delegates default to the application services and the template store. A caller
            // can pass its own to supply sessions or templates.
            reportSessionFactory = sessionFactory ?? ApplicationServices.CreateOperationalReportReadSession;
            this.templateLoader = templateLoader ?? (() => OperationalReportTemplateStore.Load());
            leftToRight = UiDirection.IsLeftToRight;
            templatesFrame = DesktopComponents.NativeSelectFrame(
                templates,
                "operationalReportTemplatesFrame",
                "قوالب التقارير الجاهزة والمحفوظة",
                false,
                false);
            searchFrame = DesktopComponents.NativeTextFrame(
                search,
                "operationalReportSearchFrame",
                false);
            reportViewModeFrame = DesktopComponents.NativeSelectFrame(reportViewMode, "operationalReportViewModeFrame", "طريقة عرض التقرير", false, false);
            // While the search box has focus, its content direction is left alone as the user
            // types. The direction is reapplied on Leave, or when the text changes while the box
            // is unfocused.
            search.TextChanged += (sender, args) => { if (!search.Focused) UiDirection.ApplyContentDirection(search, leftToRight); };
            search.Leave += (sender, args) => UiDirection.ApplyContentDirection(search, leftToRight);
            Text = "منشئ التقارير التشغيلي";
            // A business report genuinely benefits from desktop space; allow
            // maximize/restore without opening into a wider/taller window than
            // the current monitor's work area.
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            // These sizes are only starting values. FitToWorkingArea clamps the minimum, maximum
            // and current size to the monitor right after.
            MinimumSize = new Size(760, 560);
            Size = new Size(1120, 720);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            // KeyPreview lets the form-level KeyDown handler see Escape even when a child control
            // has focus.
            KeyPreview = true;
            // BuildLayout must run first, because the theme, layout and presentation steps all
            // look up controls by name, such as the header and filters panels.
            BuildLayout();
            UiTheme.Apply(this);
            ApplyVisualTheme();
            FitToWorkingArea();
            LayoutActionRows();

            // These are the catalog's own items. ApplyPresentation soon replaces them with
            // localized copies that keep the same keys and order.
            foreach (OperationalReportSource item in OperationalReportCatalog.GetSources())
            {
                source.Items.Add(item);
            }
            // The first source is selected before the handlers are attached, so construction does
            // not start a load. Loading begins in Load.
            source.SelectedIndex = 0;
            // The range defaults to the first of January through today. For a fast-movement
            // source, UpdateDateAvailability below overwrites it with that source's fixed window.
            fromDate.Value = new DateTime(DateTime.Today.Year, 1, 1);
            toDate.Value = DateTime.Today;
            // Preview mode lists only the placeholder. Otherwise RefreshTemplates adds saved
            // templates and then presets after the placeholder.
            if (previewMode)
            {
                templates.Items.Add(new TemplateChoice("القوالب الجاهزة والمحفوظة", null));
            }
            else
            {
                RefreshTemplates();
            }
            // Index 0 is always the placeholder entry, which has no template, so nothing is
            // selected for apply or delete.
            templates.SelectedIndex = 0;
            // Runs before the change handlers are attached, so the first localization pass cannot
            // trigger a load.
            ApplyPresentation(leftToRight);
            UpdateDateAvailability();

            // A source change drops the column layout, because another source has other columns.
            // It updates the pickers and view modes before LoadData, so the request sees the
            // fast-movement window and a valid mode.
            source.SelectedIndexChanged += (s, e) =>
            {
                if (applyingPresentation) return;
                visibleColumns = null;
                columnOrder = null;
                UpdateDateAvailability();
                LoadData();
            };
            // Closing cancels any pending read and releases the table.
            FormClosed += (s, e) =>
            {
                CancelOperationalRead();
                ClearLoadedReport();
            };
            // After a session change, the results loaded under the old user are dropped. Nothing
            // happens if nothing is loaded or loading.
            UiSessionSubscription.Attach(this, () =>
            {
                if (loadedReportSession == null && reportReadCancellation == null) return;
                CancelOperationalRead();
                ClearLoadedReport();
                SetReportStatus("تغيرت جلسة المستخدم؛ أعد تحميل التقرير.", false);
            });
            // Each picker change and each keystroke in the search box invalidates loaded results.
            // The user must press the show button again to reload.
            fromDate.ValueChanged += (s, e) => OperationalFiltersChanged();
            toDate.ValueChanged += (s, e) => OperationalFiltersChanged();
            search.TextChanged += (s, e) => OperationalFiltersChanged();
            // Switching between detail and grouped view yields different columns, so the layout is
            // reset. The old results are invalidated and the new view loads at once.
            reportViewMode.SelectedIndexChanged += (s, e) =>
            {
                if (applyingPresentation) return;
                visibleColumns = null;
                columnOrder = null;
                OperationalFiltersChanged();
                LoadData();
            };
            // Export, print and column customization stay disabled until a load binds at least one
            // row.
            SetOperationalOutputReady(false);
            Load += (s, e) =>
            {
                FitToWorkingArea();
                // FitToWorkingArea runs again here, because the target screen is known only once
                // the form is shown.
                if (previewMode) ShowPreviewData(); else LoadData();
            };
            // Button widths, the template selector width, wrapped row heights and the status
            // height all depend on the client width, so they are recomputed on every resize.
            Resize += (s, e) => LayoutActionRows();
            templates.SelectedIndexChanged += (s, e) =>
            {
                if (applyingPresentation) return;
                UiDirection.ApplyContentDirection(templates, leftToRight);
                UpdateTemplateContext();
            };
            // Escape closes the dialog. FormClosed then cancels any pending read and disposes the
            // table.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        /// <summary>
        /// Creates the header, the two-column filter grid, the template row, the template detail
        /// card, the action row, the status band and the grid. It only adds and configures
        /// controls; texts are localized later by ApplyPresentation.
        /// </summary>
        private void BuildLayout()
        {
            Panel header = new Panel { Name = "operationalReportHeader", Dock = DockStyle.Top, Height = 80, Padding = Padding.Empty };
            Label title = new Label
            {
                Name = "operationalReportTitle",
                Dock = DockStyle.Top,
                Height = 38,
                Text = Text,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(16f, FontStyle.Bold)
            };
            Label subtitle = new Label
            {
                Name = "operationalReportSubtitle",
                Dock = DockStyle.Fill,
                Text = "اختر المصدر والفترة، ثم اعرض النتائج أو استخدم قالبًا محفوظًا.",
                TextAlign = ContentAlignment.MiddleRight
            };
            // The fill-docked subtitle is added before the top-docked title. The title therefore
            // claims its 38 pixels first, and the subtitle takes the rest of the 80-pixel header.
            header.Controls.Add(subtitle);
            header.Controls.Add(title);

            TableLayoutPanel filters = new TableLayoutPanel
            {
                Name = "operationalReportFilters",
                Dock = DockStyle.Top,
                Height = 170,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(18, 4, 18, 4)
            };
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Three equal rows, each about a third of the 170-pixel panel minus padding.
            for (int i = 0; i < 3; i++) filters.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333333f));
            search.AccessibleName = "بحث في نتائج التقرير";
            search.Name = "operationalReportSearch";
            search.Text = string.Empty;
            // Arguments are column then row. Source and search share row 0, the two dates share
            // row 1, and the view mode sits in row 2.
            AddField(filters, "operationalReportSourceField", "مصدر البيانات", source, 0, 0);
            AddField(filters, "operationalReportSearchField", "بحث", searchFrame, 1, 0);
            AddField(filters, "operationalReportFromField", "من تاريخ", fromDate, 0, 1);
            AddField(filters, "operationalReportToField", "إلى تاريخ", toDate, 1, 1);
            AddField(filters, "operationalReportViewModeField", "طريقة العرض", reportViewModeFrame, 0, 2);
            // Found by the Name that AddField gives the field panel. The span lets the single
            // view-mode field use the full width of the last row.
            filters.SetColumnSpan(filters.Controls["operationalReportViewModeField"], 2);

            templateActions = new FlowLayoutPanel
            {
                Name = "operationalReportTemplateActions",
                Dock = DockStyle.Top,
                Height = 58,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Padding = new Padding(16, 5, 16, 5)
            };
            templatesFrame.Width = 260;
            templatesFrame.Height = 44;
            // The order here is the order the wrap calculation in LayoutActionRows walks: four
            // buttons, then the template selector frame last.
            templateActions.Controls.Add(CreateButton("saveReportTemplate", "حفظ", AppIcon.Save, SaveTemplate));
            templateActions.Controls.Add(CreateButton("applyReportTemplate", "تطبيق", AppIcon.Confirm, ApplyTemplate));
            templateActions.Controls.Add(CreateButton("customizeReportColumns", "تخصيص الأعمدة", AppIcon.Settings, CustomizeColumns));
            templateActions.Controls.Add(CreateButton("deleteReportTemplate", "حذف", AppIcon.Delete, DeleteTemplate));
            templateActions.Controls.Add(templatesFrame);

            templateContext.Dock = DockStyle.Top;
            // Kept hidden at zero height until a template is selected. UpdateTemplateContext
            // toggles visibility and LayoutActionRows computes the real height.
            templateContext.Height = 0;
            templateContext.Visible = false;
            templateContext.Padding = new Padding(20, 4, 20, 4);
            templateContext.Controls.Add(templateDetails);

            actions = new FlowLayoutPanel
            {
                Name = "operationalReportActions",
                Dock = DockStyle.Bottom,
                Height = 64,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(16, 8, 16, 8)
            };
            // Each button runs the given method through CreateButton's Click handler. The show
            // button reuses LoadData, the same path as the Load event.
            actions.Controls.Add(CreateButton("showOperationalReport", "عرض النتيجة", AppIcon.Report, LoadData));
            actions.Controls.Add(CreateButton("exportOperationalCsv", "تصدير Excel", AppIcon.Save, ExportCsv));
            actions.Controls.Add(CreateButton("printOperationalReport", "طباعة", AppIcon.Print, Print));
            actions.Controls.Add(CreateButton("closeOperationalReport", "إغلاق", AppIcon.Close, Close));

            status.Name = "operationalReportStatus";
            status.Dock = DockStyle.Bottom;
            status.Height = 40;
            status.Padding = new Padding(20, 4, 20, 4);
            status.TextAlign = ContentAlignment.MiddleRight;
            status.Font = AppFonts.Create(9.5f, FontStyle.Regular);
            status.AccessibleName = "حالة التقرير";

            grid.Name = "operationalReportGrid";
            grid.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            // Users may drag columns into a new order. The resulting DisplayIndex values are what
            // templates save and what GetVisibleTable follows.
            grid.AllowUserToOrderColumns = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            UiTheme.ApplyDataGridQuality(grid, "لا توجد نتائج مطابقة للفلاتر المحددة.");
            grid.CellFormatting += FormatReportDateCell;

            // The fill grid is added first and the header last. WinForms docks the last-added
            // control first, so the header sits at the very top, followed by the filters, the
            // template row and the template card. At the bottom, the action row sits lowest with
            // the status band above it, and the grid fills what remains.
            Controls.Add(grid);
            Controls.Add(status);
            Controls.Add(actions);
            Controls.Add(templateContext);
            Controls.Add(templateActions);
            Controls.Add(filters);
            Controls.Add(header);
        }

        /// <summary>
        /// Limits the form's maximum, minimum and current size to the monitor's work area. On a
        /// small screen, the minimum shrinks below 760×560 rather than exceeding the screen.
        /// </summary>
        private void FitToWorkingArea()
        {
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            MaximumSize = workingArea.Size;
            MinimumSize = new Size(
                Math.Min(760, workingArea.Width),
                Math.Min(560, workingArea.Height));
            // Example: with a work area of 1024×500, the minimum becomes 760×500, and the default
            // 1120×720 window shrinks to 1024×500.
            var bounded = new Size(
                Math.Min(Size.Width, workingArea.Width),
                Math.Min(Size.Height, workingArea.Height));
            if (bounded != Size) Size = bounded;
        }

        /// <summary>
        /// Only sets colors and styles, so it can run again safely. ApplyPresentation calls it
        /// after every direction change.
        /// </summary>
        private void ApplyVisualTheme()
        {
            Panel header = (Panel)Controls["operationalReportHeader"];
            header.BackColor = UiTheme.Background;
            header.Controls["operationalReportTitle"].BackColor = UiTheme.Background;
            header.Controls["operationalReportTitle"].ForeColor = UiTheme.Text;
            header.Controls["operationalReportSubtitle"].BackColor = UiTheme.Background;
            header.Controls["operationalReportSubtitle"].ForeColor = UiTheme.MutedText;
            TableLayoutPanel filters = (TableLayoutPanel)Controls["operationalReportFilters"];
            filters.BackColor = UiTheme.Surface;
            foreach (TableLayoutPanel field in filters.Controls.OfType<TableLayoutPanel>())
            {
                field.BackColor = UiTheme.Surface;
                foreach (Label label in field.Controls.OfType<Label>())
                {
                    label.BackColor = UiTheme.Surface;
                    label.ForeColor = UiTheme.Text;
                }
            }
            WinFormsShapeAdapter.ApplyCard(filters);
            DesktopComponents.StyleNativeTextFrame(searchFrame, search);
            AntdThemeAdapter.Apply(source);
            AntdThemeAdapter.Apply(fromDate);
            AntdThemeAdapter.Apply(toDate);
            DesktopComponents.StyleNativeSelectFrame(
                templatesFrame,
                templates,
                leftToRight);
            templateActions.BackColor = UiTheme.Surface;
            AntdThemeAdapter.Apply(templateContext);
            templateContext.Shadow = 0;
            templateDetails.BackColor = UiTheme.Surface;
            templateDetails.ForeColor = UiTheme.Text;
            templateDetails.BorderStyle = BorderStyle.None;
            actions.BackColor = UiTheme.Background;
            status.BackColor = UiTheme.Background;
            status.ForeColor = UiTheme.MutedText;
            foreach (AntdUI.Button button in templateActions.Controls.OfType<AntdUI.Button>())
                DesktopComponents.StyleOutlinedFooterAction(
                    button,
                    button.Name == "deleteReportTemplate");
            foreach (AntdUI.Button button in actions.Controls.OfType<AntdUI.Button>())
                DesktopComponents.StyleOutlinedFooterAction(button);
        }

        /// <summary>
        /// Arabic is the source language. In right-to-left mode the text is returned unchanged; in
        /// left-to-right mode the catalog translates it using the Arabic text as the key. Column
        /// names go through the same call for headers and captions.
        /// </summary>
        private string Localize(string arabicText)
        {
            return leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        /// <summary>
        /// Rebuilds every localized caption and list for the chosen direction. applyingPresentation
        /// stays set throughout, so clearing and refilling the selectors does not fire reloads or
        /// invalidate results. The selected source and template are restored by key and id, not by
        /// index.
        /// </summary>
        internal void ApplyPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            applyingPresentation = true;
            try
            {
                // The key and id are read before the lists are cleared, since clearing loses the
                // selection.
                string selectedSourceKey = SelectedSource()?.Key;
                string selectedTemplateId = SelectedTemplate()?.Template?.TemplateId;
                Text = Localize("منشئ التقارير التشغيلي");
                ((Label)Controls["operationalReportHeader"].Controls["operationalReportTitle"]).Text = Text;
                ((Label)Controls["operationalReportHeader"].Controls["operationalReportSubtitle"]).Text = Localize("اختر المصدر والفترة، ثم اعرض النتائج أو استخدم قالبًا محفوظًا.");
                TableLayoutPanel filters = (TableLayoutPanel)Controls["operationalReportFilters"];
                SetFieldCaption(filters, "operationalReportSourceField", Localize("مصدر البيانات"));
                SetFieldCaption(filters, "operationalReportSearchField", Localize("بحث"));
                SetFieldCaption(filters, "operationalReportFromField", Localize("من تاريخ"));
                SetFieldCaption(filters, "operationalReportToField", Localize("إلى تاريخ"));
                SetFieldCaption(filters, "operationalReportViewModeField", Localize("طريقة العرض"));
                reportViewMode.AccessibleName = Localize("طريقة عرض التقرير");
                reportViewModeFrame.Controls["operationalReportViewModeFrameDropdown"].AccessibleName = reportViewMode.AccessibleName;
                source.AccessibleName = Localize("مصدر التقرير");
                search.AccessibleName = Localize("بحث في نتائج التقرير");
                fromDate.AccessibleName = Localize("من تاريخ");
                toDate.AccessibleName = Localize("إلى تاريخ");
                templates.AccessibleName = Localize("قوالب التقارير الجاهزة والمحفوظة");
                templatesFrame.Controls["operationalReportTemplatesFrameDropdown"].AccessibleName = templates.AccessibleName;

                // The index is cleared before the items, so no handler sees an index pointing past
                // an emptied list.
                source.SelectedIndex = -1;
                source.Items.Clear();
                foreach (OperationalReportSource item in OperationalReportCatalog.GetSources())
                {
                    // A fresh source object is built with the same key and date flag but localized
                    // titles, because the combo displays the item's text.
                    source.Items.Add(new OperationalReportSource(
                        item.Key,
                        Localize(item.Title),
                        item.UsesDateRange,
                        Localize(item.PickerTitle)));
                }
                // A missing key falls back to the first source. This also covers the first call
                // from the constructor, when only the catalog items are present.
                int selectedSourceIndex = source.Items.Cast<OperationalReportSource>().ToList().FindIndex(
                    item => string.Equals(item.Key, selectedSourceKey, StringComparison.Ordinal));
                source.SelectedIndex = selectedSourceIndex >= 0 ? selectedSourceIndex : 0;
                // The text is set explicitly so the displayed source shows the newly localized
                // title.
                source.Text = Convert.ToString(source.Items[source.SelectedIndex]);
                // Rebuilds the view-mode titles in the new language while keeping the current
                // mode.
                RefreshViewModes();

                // Only entries with a template are kept. This covers saved templates and presets,
                // since a preset always yields a template. The placeholder is dropped and re-added
                // in the new language. Presets are rebuilt so their titles follow the direction.
                List<TemplateChoice> storedTemplates = templates.Items.Cast<object>()
                    .OfType<TemplateChoice>()
                    .Where(choice => choice.Template != null)
                    .ToList();
                templates.SelectedIndex = -1;
                templates.Items.Clear();
                templates.Items.Add(new TemplateChoice(Localize("القوالب الجاهزة والمحفوظة"), null));
                foreach (TemplateChoice choice in storedTemplates)
                {
                    if (choice.Preset != null) AddPresetChoice(choice.Preset);
                    else templates.Items.Add(new TemplateChoice(
                        choice.Template.Name + " — " + GetSourcePickerTitle(choice.Template.SourceKey),
                        choice.Template));
                }
                int selectedTemplateIndex = templates.Items.Cast<object>()
                    .OfType<TemplateChoice>()
                    .ToList()
                    .FindIndex(choice => choice.Template != null &&
                        string.Equals(choice.Template.TemplateId, selectedTemplateId, StringComparison.OrdinalIgnoreCase));
                templates.SelectedIndex = selectedTemplateIndex >= 0 ? selectedTemplateIndex : 0;
                templates.Text = Convert.ToString(templates.Items[templates.SelectedIndex]);

                SetAction("saveReportTemplate", Localize("حفظ"), Localize("حفظ قالب التقرير"));
                SetAction("applyReportTemplate", Localize("تطبيق"), Localize("تطبيق قالب التقرير المحدد"));
                SetAction("customizeReportColumns", Localize("تخصيص الأعمدة"), Localize("تخصيص أعمدة التقرير"));
                SetAction("deleteReportTemplate", Localize("حذف"), Localize("حذف قالب التقرير المحدد"));
                SetAction("showOperationalReport", Localize("عرض النتيجة"), Localize("عرض نتائج التقرير"));
                SetAction("exportOperationalCsv", Localize("تصدير Excel"), Localize("تصدير التقرير إلى Excel"));
                SetAction("printOperationalReport", Localize("طباعة"), Localize("طباعة التقرير"));
                SetAction("closeOperationalReport", Localize("إغلاق"), Localize("إغلاق منشئ التقارير التشغيلي"));
                status.AccessibleName = Localize("حالة التقرير");
                // After binding, the grid must not regenerate columns when the direction changes,
                // or custom column settings would be lost.
                if (grid.Columns.Count > 0) grid.AutoGenerateColumns = false;
                // Mirrors the whole form. The grid direction is then set explicitly, because the
                // grid follows the content direction rather than the form's mirroring.
                UiDirection.Apply(this, leftToRight);
                // FormDirection explicitly preserves its own status band; the
                // report owns this status surface, so remove that reservation.
                UiTheme.UseDedicatedStatus(this);
                UiDirection.ApplyContentDirection(search, leftToRight);
                grid.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
                UiTheme.ApplyDataGridQuality(grid, Localize("لا توجد نتائج مطابقة للفلاتر المحددة."));
                UpdateSourceContext();
                UpdateTemplateContext();
                LayoutActionRows();
                ApplyVisualTheme();
                // Headers, the print title and the period line are rebuilt in the new language for
                // the table that is already loaded.
                UpdateLoadedPresentation();
                PresentReportStatus();
            }
            finally
            {
                applyingPresentation = false;
            }
        }

        /// <summary>
        /// Looks the field panel up by name anywhere under filters. The caption is the label
        /// AddField placed at cell (0,0). A missing field or label is skipped without error.
        /// </summary>
        private static void SetFieldCaption(TableLayoutPanel filters, string fieldName, string text)
        {
            Control[] matches = filters.Controls.Find(fieldName, true);
            var field = matches.FirstOrDefault() as TableLayoutPanel;
            var caption = field?.GetControlFromPosition(0, 0) as Label;
            if (caption != null) caption.Text = text;
        }

        /// <summary>
        /// Missing buttons are ignored. The icon moves to the side that leads the text in each
        /// direction: right in left-to-right mode, left in right-to-left mode.
        /// </summary>
        private void SetAction(string name, string text, string accessibleName)
        {
            Control[] matches = Controls.Find(name, true);
            var button = matches.FirstOrDefault() as AntdUI.Button;
            if (button == null) return;
            button.Text = text;
            button.AccessibleName = accessibleName;
            button.IconPosition = leftToRight ? AntdUI.TAlignMini.Right : AntdUI.TAlignMini.Left;
        }

        /// <summary>
        /// Sizes the filter label column, the buttons, the template selector width and the status
        /// height from measured text. The flag blocks re-entry, because layout changes raise
        /// Resize, which calls back here.
        /// </summary>
        private void LayoutActionRows()
        {
            if (templateActions == null || actions == null || layingOutActions) return;
            layingOutActions = true;
            try
            {
                TableLayoutPanel filters = (TableLayoutPanel)Controls["operationalReportFilters"];
                // Every caption gets the widest measured caption plus 12, with a floor of 80.
                // Example: captions measuring 70 and 100 give 112 for all fields, so the inputs
                // line up.
                int labelWidth = Math.Max(
                    80,
                    filters.Controls.OfType<TableLayoutPanel>()
                        .SelectMany(field => field.Controls.OfType<Label>())
                        .Select(caption => TextRenderer.MeasureText(caption.Text, caption.Font).Width + 12)
                        .DefaultIfEmpty(80)
                        .Max());
                foreach (TableLayoutPanel field in filters.Controls.OfType<TableLayoutPanel>())
                    field.ColumnStyles[0].Width = labelWidth;
                // The header is intentionally minimal and should grow only when
                // the selected interface language needs more height.
                ScreenChrome.Relayout((Panel)Controls["operationalReportHeader"]);

                int available = Math.Max(1, ClientSize.Width - templateActions.Padding.Horizontal);
                int actionWidth = 0;
                foreach (AntdUI.Button button in templateActions.Controls.OfType<AntdUI.Button>())
                {
                    // Example: a caption measuring 60 wide gives max(86, 108) = 108. A caption
                    // measuring 30 stays at the 86 floor.
                    button.Width = Math.Max(
                        86,
                        TextRenderer.MeasureText(button.Text, button.Font).Width + 48);
                    actionWidth += button.Width + button.Margin.Horizontal;
                }
                // The selector gets the width left after the buttons, between 200 and 560.
                // Example: a client width of 1120 with 32 padding leaves 1088. Buttons totalling
                // 500 leave 1088−500−8−12 = 568, which is capped to 560.
                templatesFrame.Width = Math.Min(
                    560,
                    Math.Max(200, available - actionWidth - templatesFrame.Margin.Horizontal - 12));

                // Replays the flow panel's wrapping so the panel height fits every wrapped row.
                // For example, items 300 wide in a 500 width make two rows.
                int templateRows = 0;
                int currentRowWidth = 0;
                int currentRowHeight = 0;
                // Example: two rows, each 44 high with no vertical margin, give templateRows 44
                // for the finished row plus currentRowHeight 44 for the last one. With 10 of
                // padding, the height is 98.
                foreach (Control item in templateActions.Controls)
                {
                    int itemWidth = item.Width + item.Margin.Horizontal;
                    if (currentRowWidth > 0 && currentRowWidth + itemWidth > available)
                    {
                        templateRows += currentRowHeight;
                        currentRowWidth = 0;
                        currentRowHeight = 0;
                    }
                    currentRowWidth += itemWidth;
                    currentRowHeight = Math.Max(
                        currentRowHeight,
                        item.Height + item.Margin.Vertical);
                }
                templateActions.Height = templateActions.Padding.Vertical +
                    templateRows + currentRowHeight;

                if (templateContext.Visible)
                {
                    templateContext.Width = ClientSize.Width;
                    templateContext.PerformLayout();
                    // Line height is measured from the second line's position when one exists,
                    // because the font height can underestimate the real spacing.
                    int detailLines = templateDetails.GetLineFromCharIndex(
                        templateDetails.TextLength) + 1;
                    int lineHeight = templateDetails.Font.Height;
                    if (detailLines > 1)
                    {
                        lineHeight = Math.Max(
                            lineHeight,
                            templateDetails.GetPositionFromCharIndex(
                                templateDetails.GetFirstCharIndexFromLine(1)).Y -
                            templateDetails.GetPositionFromCharIndex(0).Y);
                    }
                    // Example: three displayed lines at 20 pixels each, with 8 of padding, give 8
                    // + 60 + 6 = 74.
                    templateContext.Height = templateContext.Padding.Vertical +
                        detailLines * lineHeight + 6;
                }

                // AntdUI buttons manage their own icon/text mirroring. The
                // surrounding panels stay LTR so every command is reachable.
                templateActions.FlowDirection = FlowDirection.LeftToRight;
                actions.FlowDirection = FlowDirection.LeftToRight;
                int statusWidth = Math.Max(1, ClientSize.Width - status.Padding.Horizontal);
                // Measured with word wrapping at the status width, so a long message grows the
                // band instead of being cut. Example: two 17-pixel lines with 8 padding give
                // max(40, 46) = 46.
                int measuredStatusHeight = TextRenderer.MeasureText(
                    status.Text,
                    status.Font,
                    new Size(statusWidth, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                status.Height = Math.Max(40,
                    measuredStatusHeight + status.Padding.Vertical + 4);
            }
            finally
            {
                layingOutActions = false;
            }
        }

        /// <summary>
        /// Callers pass the Arabic source text, because PresentReportStatus localizes it. Calling
        /// this leaves result mode, so any row count disappears.
        /// </summary>
        private void SetReportStatus(string arabicText, bool? success = null)
        {
            statusSource = arabicText;
            statusSuccess = success;
            showingResultStatus = false;
            PresentReportStatus();
        }

        /// <summary>
        /// The status text is built from the stored Arabic source each time, so a direction change
        /// re-localizes it. The row count, the cap note and source notes appear only while a result
        /// is shown.
        /// </summary>
        private void PresentReportStatus()
        {
            // Outside result mode, the stored message is shown as is, localized. In result mode,
            // the stored message is replaced by the row-count wording.
            string localizedStatus = Localize(statusSource ?? string.Empty);
            if (showingResultStatus && currentTable != null)
            {
                // 2000 rows is the point where the cap note appears. Example: a table of exactly
                // 2,000 rows shows "2,000" followed by the note. The count uses the current
                // culture's grouping.
                localizedStatus = Localize("النتائج") + ": " + currentTable.Rows.Count.ToString("N0") +
                    (currentTable.Rows.Count >= 2000
                        ? Localize(" (تم تطبيق حد العرض الآمن)")
                        : string.Empty);
                if (OperationalReportCatalog.IsFastMovementSource(loadedSourceKey))
                {
                    // One of the two fast-movement sources gets a note about counting movement
                    // records. The other gets a note about net quantities.
                    localizedStatus += " — " + Localize(loadedSourceKey == "MostMovementsToday"
                        ? "عدد سجلات الحركة، وليس مجموع الكميات. الترتيب تنازلي ثم اسم الصنف."
                        : "صافي الكمية بعد الإلغاءات والمرتجعات، بما فيها التالف. الفترة بتوقيت الجهاز وتشمل اليوم؛ الصافي الموجب فقط.");
                }
            }
            string summaryExplanation = LoadedSummaryExplanation();
            if (showingResultStatus && summaryExplanation.Length > 0)
                localizedStatus += " — " + summaryExplanation;
            UiTheme.SetStatus(status, localizedStatus, statusSuccess);
            status.AccessibleName = localizedStatus;
            status.AccessibleDescription = localizedStatus;
            // The message length changes the status height, so the bands are laid out again.
            LayoutActionRows();
        }

        private void UpdateLoadedPresentation()
        {
            // Column names are Arabic source strings. Headers are their localized form, and the
            // names stay untouched so layouts and identity checks keep working.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.HeaderText = Localize(column.Name);
            }
            // With nothing loaded, only the headers are refreshed. The title and period stay as
            // ClearLoadedReport left them.
            if (loadedSourceKey == null) return;
            loadedReportTitle = GetSourceTitle(loadedSourceKey);
            if (OperationalReportCatalog.SupportsGroupedView(loadedSourceKey) && loadedReportRequest != null)
            {
                loadedReportTitle += " — " + GetViewModeTitle(loadedReportRequest.ViewMode);
            }
            // Dates use the invariant yyyy/MM/dd form in either direction. A source without a
            // period shows today's date after a fixed label instead.
            loadedReportPeriod = loadedUsesDates
                ? Localize("الفترة") + ": " + loadedFromDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) +
                  " — " + loadedToDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)
                : Localize("تقرير تشغيلي") + " — " +
                  DateTime.Today.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
            if (currentTable != null && currentTable.Rows.Count >= 2000)
            {
                loadedReportPeriod += " — " + Localize(
                    "تم تطبيق حد العرض الآمن؛ المخرجات تشمل المعروض فقط.");
            }
        }

        /// <summary>
        /// Binds a three-column, one-row table of strings so the layout can be seen without a
        /// session. Output is marked ready, but export and print return early in preview mode.
        /// </summary>
        private void ShowPreviewData()
        {
            ClearLoadedReport();
            currentTable = new DataTable();
            currentTable.Columns.Add("الصنف");
            currentTable.Columns.Add("الكمية");
            currentTable.Columns.Add("الإجمالي");
            currentTable.Rows.Add("باراسيتامول 500 mg", "2", "1,250.50 ر.ي");
            BindReportTable(currentTable);
            SetOperationalOutputReady(currentTable.Rows.Count > 0);
            SetReportStatus("معاينة ببيانات وهمية؛ لم تُقرأ قاعدة البيانات.", true);
            status.AccessibleName = status.Text;
        }

        /// <summary>
        /// Fast-movement sources have a fixed window that the catalog computes from today. The
        /// pickers are set to that window, with the exclusive end shown as its last day. Those
        /// writes are guarded so they do not count as filter edits.
        /// </summary>
        private void UpdateDateAvailability()
        {
            OperationalReportSource selected = SelectedSource();
            if (selected != null && OperationalReportCatalog.IsFastMovementSource(selected.Key))
            {
                // The catalog computes the window from today, and the dates passed in are ignored
                // for these sources. The pickers then show the exclusive end minus one day as the
                // last day included.
                var request = OperationalReportCatalog.CreateRequest(
                    selected.Key, DateTime.Today, DateTime.Today, string.Empty);
                bool oldApplying = applyingPresentation;
                applyingPresentation = true;
                try
                {
                    fromDate.Value = request.FromDate;
                    toDate.Value = request.ToDateExclusive.AddDays(-1);
                }
                finally { applyingPresentation = oldApplying; }
            }

            // Pickers are enabled only for sources that take a date range. A fast-movement window
            // set above can still be shown while the pickers are disabled.
            bool useDates = selected != null && selected.UsesDateRange;
            fromDate.Enabled = useDates;
            toDate.Enabled = useDates;
            // The daily performance source takes no search text, so the box is disabled for it.
            // LoadReportAsync and the filter check then send empty search for it.
            search.Enabled = selected == null || selected.Key != "DailyPerformance";
            // Grouped-view support depends on the source, so the view list is rebuilt whenever the
            // source changes.
            RefreshViewModes();
            UpdateSourceContext();
        }

        /// <summary>
        /// Sets the subtitle to the source's title, and falls back to the generic hint when no
        /// source is selected.
        /// </summary>
        private void UpdateSourceContext()
        {
            OperationalReportSource selected = SelectedSource();
            string title = selected == null ? string.Empty : GetSourceTitle(selected.Key);
            source.AccessibleDescription = title;
            ((Label)Controls["operationalReportHeader"].Controls["operationalReportSubtitle"]).Text =
                selected == null
                    ? Localize("اختر المصدر والفترة، ثم اعرض النتائج أو استخدم قالبًا محفوظًا.")
                    : Localize("مصدر البيانات") + ": " + title;
            LayoutActionRows();
        }

        /// <summary>
        /// The data source is detached before the table is disposed, so the grid never holds a
        /// disposed table. Generation is switched back on for the next bind. visibleColumns and
        /// columnOrder are kept, so a reload reapplies the same layout. Pending reads are not
        /// cancelled here.
        /// </summary>
        private void ClearLoadedReport()
        {
            grid.AutoGenerateColumns = true;
            grid.DataSource = null;
            if (currentTable != null) currentTable.Dispose();
            currentTable = null;
            loadedReportSession = null;
            loadedReportRequest = null;
            SetOperationalOutputReady(false);
            loadedReportTitle = null;
            loadedReportPeriod = null;
            loadedSourceKey = null;
        }

        /// <summary>
        /// Entry point shared by the show button, the Load event and the source, view-mode and
        /// template paths. The Boolean result of LoadReportAsync is discarded here.
        /// </summary>
        private async void LoadData()
        {
            if (previewMode)
            {
                ShowPreviewData();
                return;
            }
            await LoadReportAsync();
        }

        private void SetOperationalOutputReady(bool ready)
        {
            // These buttons are found by name, recursively, so they are covered wherever they sit
            // in the layout.
            foreach (string name in new[] { "exportOperationalCsv", "printOperationalReport", "customizeReportColumns" })
            {
                foreach (Control button in Controls.Find(name, true))
                {
                    button.Enabled = ready;
                }
            }
        }

        /// <summary>
        /// Bumping the generation is what invalidates an in-flight read. Cancelling the token alone
        /// is not enough, because a read can complete before it notices.
        /// </summary>
        private void CancelOperationalRead()
        {
            // The field is cleared before cancelling, so LoadReportAsync's finally block finds a
            // different reference and leaves the field alone.
            reportLoadGeneration++;
            CancellationTokenSource previous = reportReadCancellation;
            reportReadCancellation = null;
            if (previous != null)
            {
                previous.Cancel();
                previous.Dispose();
            }
        }

        /// <summary>
        /// Any filter edit invalidates the shown results and cancels a pending read, so the grid
        /// never shows data for filters that no longer apply. It does nothing when there is nothing
        /// loaded or loading.
        /// </summary>
        private void OperationalFiltersChanged()
        {
            // Nothing happens while controls are being rewritten, in preview mode, or when there
            // is neither a table nor a pending read.
            if (applyingPresentation || previewMode ||
                (currentTable == null && reportReadCancellation == null)) return;
            CancelOperationalRead();
            ClearLoadedReport();
            SetReportStatus("تغيرت المرشحات؛ أعد عرض التقرير.");
        }

        /// <summary>
        /// Rebuilds the comparison the same way the request was built. Fast-movement sources ignore
        /// the pickers and are recomputed from today. Other sources compare the inclusive pickers
        /// against the exclusive end, for example To 2024/03/31 matches ToDateExclusive 2024/04/01.
        /// Search is compared only while the search box is enabled.
        /// </summary>
        private bool OperationalFiltersMatch(OperationalReportRequest request)
        {
            // The request's Kind must name the selected source, and the view mode must still
            // match. A mismatch rejects the request without comparing any dates.
            if (request == null || SelectedSource()?.Key != request.Kind.ToString() ||
                SelectedViewMode() != request.ViewMode) return false;
            if (OperationalReportCatalog.IsFastMovementSource(request.Kind.ToString()))
            {
                var today = OperationalReportCatalog.CreateRequest(
                    request.Kind.ToString(), DateTime.Today, DateTime.Today, search.Text);
                // If the day changes between load and check, the recomputed window differs and the
                // result no longer matches.
                return today.FromDate == request.FromDate &&
                       today.ToDateExclusive == request.ToDateExclusive &&
                       today.SearchText == request.SearchText;
            }
            // Empty pickers count as today, the same fallback LoadReportAsync uses when it builds
            // the request.
            return (fromDate.Value ?? DateTime.Today).Date == request.FromDate &&
                   (toDate.Value ?? DateTime.Today).Date.AddDays(1) == request.ToDateExclusive &&
                   ReportSearchCriteria.Normalize(search.Enabled ? search.Text : string.Empty)
                       == request.SearchText;
        }

        /// <summary>
        /// Snapshots the loaded table, session and request. The returned check is true only while
        /// all three are still the loaded ones, the session is current, the on-screen filters still
        /// produce the same request, and the table has at least one row. Export and print re-check
        /// it after each dialog, so output never mixes a stale table with newer filters.
        /// </summary>
        internal Func<bool> CaptureOperationalOutputContext()
        {
            // The current objects are copied into locals now. The returned check compares these
            // snapshots against whatever the fields hold when it runs.
            DataTable table = currentTable;
            OperationalReportReadSession session = loadedReportSession;
            OperationalReportRequest request = loadedReportRequest;
            return () => !IsDisposed && !Disposing &&
                table != null && ReferenceEquals(table, currentTable) &&
                ReferenceEquals(session, loadedReportSession) &&
                ReferenceEquals(request, loadedReportRequest) &&
                session != null && session.IsCurrent &&
                OperationalFiltersMatch(request) && table.Rows.Count > 0;
        }

        /// <summary>
        /// If the output context is stale, the grid is cleared so the disabled export and print
        /// buttons match the state. No cleanup is done once the form is disposing.
        /// </summary>
        private bool EnsureOperationalOutput(Func<bool> current)
        {
            // On success the snapshot is still valid and nothing changes. Otherwise the stale
            // table is dropped so the screen matches the refusal.
            if (ReportPreviewLifetime.ContextCurrent(current)) return true;
            if (!IsDisposed && !Disposing)
            {
                ClearLoadedReport();
                SetReportStatus("لا توجد بيانات صالحة للطباعة أو التصدير؛ أعد عرض التقرير.", false);
            }
            return false;
        }

        /// <summary>
        /// Loads the selected source into the grid. Validation failures return false before any
        /// read starts, so the current results stay on screen. Once the read starts, the previous
        /// results are cleared and any earlier read is cancelled. It returns true only when this
        /// call's results were bound.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> LoadReportAsync()
        {
            if (previewMode || IsDisposed || Disposing) return false;
            OperationalReportSource selected = SelectedSource();
            if (selected == null) return false;
            // Both checks apply only to sources with a date range. Other sources fall back to
            // today in CreateRequest.
            if (selected.UsesDateRange && (!fromDate.Value.HasValue || !toDate.Value.HasValue))
            {
                SetReportStatus("اختر تاريخ البداية والنهاية قبل عرض التقرير.", false);
                return false;
            }
            if (selected.UsesDateRange &&
                !OperationalReportCatalog.IsValidDateRange(fromDate.Value.Value, toDate.Value.Value))
            {
                SetReportStatus("تاريخ البداية يجب أن يسبق تاريخ النهاية أو يساويه.", false);
                return false;
            }
            // Run before the request is built, so a fast-movement source's pickers show today's
            // window.
            UpdateDateAvailability();
            OperationalReportRequest request;
            try
            {
                // Search text is sent only while the search box is enabled. CreateRequest's
                // InvalidOperationException messages are shown as the status through
                // SetReportStatus.
                request = OperationalReportCatalog.CreateRequest(
                    selected.Key,
                    fromDate.Value ?? DateTime.Today,
                    toDate.Value ?? DateTime.Today,
                    search.Enabled ? search.Text : string.Empty,
                    SelectedViewMode());
            }
            catch (InvalidOperationException ex)
            {
                SetReportStatus(ex.Message, false);
                return false;
            }

            // Cancelling first bumps the generation, and only then is the value captured. A read
            // still in flight therefore sees a stale generation and drops its result rather than
            // overwriting this one.
            CancelOperationalRead();
            int generation = reportLoadGeneration;
            ClearLoadedReport();
            // The field and the local both hold this source. The finally block clears the field
            // only while it still points at this read, so a newer read's source is never nulled by
            // an older one finishing.
            var cancellation = reportReadCancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            // Stays null if the factory throws. The catch block then reports a load error rather
            // than a session change.
            OperationalReportReadSession session = null;
            SetReportStatus("جار تحميل التقرير...");
            try
            {
                session = reportSessionFactory();
                // The session context is checked before the read starts, so a session that is
                // already invalid fails early and lands in the catch below.
                session.EnsureContext();
                OperationalReportResult result = await session.LoadAsync(request, token);
                // The session may finish without observing the token. This check makes a cancelled
                // read land in the cancellation branch instead of binding data.
                token.ThrowIfCancellationRequested();
                // A slow report must not replace results belonging to a newer
                // request or keep using a tenant/session after sign-out.
                if (IsDisposed || Disposing || generation != reportLoadGeneration ||
                    !OperationalFiltersMatch(request)) return false;
                // The context is checked again after the await because the user session may have
                // changed while the read was pending.
                session.EnsureContext();
                // The table is set only after every staleness check has passed, so a dropped
                // result never touches the loaded fields.
                currentTable = OperationalReportCatalog.ToDataTable(result);
                loadedReportSession = session;
                loadedReportRequest = request;
                loadedSourceKey = selected.Key;
                loadedFromDate = request.FromDate;
                // Stores the inclusive last day. Example: an exclusive end of day D+1 becomes day
                // D, the same day the To picker showed.
                loadedToDate = request.ToDateExclusive.AddDays(-1);
                // Fast-movement sources still carry a period, even when the date pickers are
                // disabled. That period is taken from the request, so the printed period line
                // shows it.
                loadedUsesDates = selected.UsesDateRange ||
                    OperationalReportCatalog.IsFastMovementSource(selected.Key);
                BindReportTable(currentTable);
                SetOperationalOutputReady(currentTable.Rows.Count > 0);
                showingResultStatus = true;
                // The flags are set directly instead of through SetReportStatus, because that call
                // would turn result mode off again.
                statusSuccess = true;
                PresentReportStatus();
                // Overrides the accessible name with the visible text. PresentReportStatus sets
                // the name to the same text, so this keeps the two equal.
                status.AccessibleName = status.Text;
                return true;
            }
            catch (OperationCanceledException)
            {
                // No status is written. Every caller of CancelOperationalRead either sets its own
                // status or closes the form.
                return false;
            }
            catch (Exception ex)
            {
                // A failure from a superseded or closed read is dropped silently, so it cannot
                // clear or relabel the newer report.
                if (IsDisposed || Disposing || generation != reportLoadGeneration) return false;
                ClearLoadedReport();
                // When the session is no longer current, the failure is reported as a session
                // change. It is not logged as a load error.
                if (session != null && !ReportPreviewLifetime.ContextCurrent(() => session.IsCurrent))
                {
                    SetReportStatus("تغيرت جلسة المستخدم؛ أعد تحميل التقرير.", false);
                }
                else
                {
                    // Only the generic message is shown. The diagnostic reference is placed in the
                    // accessible description, not the visible text.
                    string reference = AppDiagnostics.Log("OperationalReportLoad", ex);
                    SetReportStatus("تعذر تحميل التقرير.", false);
                    status.AccessibleDescription = status.Text + " " + reference;
                }
                return false;
            }
            finally
            {
                // The source is always disposed here, but the field is cleared only if no newer
                // read replaced it.
                if (ReferenceEquals(reportReadCancellation, cancellation)) reportReadCancellation = null;
                cancellation.Dispose();
            }
        }

        private void RefreshTemplates(string selectedName = null)
        {
            templates.Items.Clear();
            templates.Items.Add(new TemplateChoice(Localize("القوالب الجاهزة والمحفوظة"), null));
            // Order is fixed: the placeholder, then saved templates, then presets. Saved entries
            // show the source's picker title after the name.
            foreach (OperationalReportTemplate template in templateLoader())
            {
                templates.Items.Add(new TemplateChoice(
                    template.Name + " — " + GetSourcePickerTitle(template.SourceKey),
                    template));
            }
            foreach (OperationalReportPreset preset in OperationalReportPresets.GetAll())
                AddPresetChoice(preset);
            templates.SelectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(selectedName))
            {
                // Starts at 1 to skip the placeholder. The first template whose name matches,
                // ignoring case in the current culture, is selected.
                for (int i = 1; i < templates.Items.Count; i++)
                {
                    var choice = templates.Items[i] as TemplateChoice;
                    if (choice?.Template != null &&
                        string.Equals(choice.Template.Name, selectedName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        templates.SelectedIndex = i;
                        break;
                    }
                }
            }
            UpdateTemplateContext();
        }

        private void AddPresetChoice(OperationalReportPreset preset)
        {
            // The preset carries both titles, so the title is picked directly rather than
            // translated. The direction is passed on so the generated template matches it.
            string title = leftToRight ? preset.EnglishTitle : preset.ArabicTitle;
            templates.Items.Add(new TemplateChoice(
                Localize("جاهز") + ": " + title + " — " + GetSourcePickerTitle(preset.SourceKey),
                null,
                preset,
                leftToRight));
        }

        private void UpdateTemplateContext()
        {
            TemplateChoice choice = SelectedTemplate();
            OperationalReportTemplate template = choice?.Template;
            foreach (Control button in Controls.Find("deleteReportTemplate", true))
            {
                // Delete is enabled only for saved templates. Presets have a template too, but
                // they carry a preset and are excluded.
                button.Enabled = template != null && choice.Preset == null;
            }
            templateContext.Visible = template != null;
            // Two lines: the template name, then its source title and view mode. An empty string
            // hides the card.
            string details = template == null ? string.Empty :
                Localize("القالب المحدد") + ": " + template.Name + Environment.NewLine +
                Localize("مصدر القالب") + ": " + GetSourceTitle(template.SourceKey) +
                " — " + Localize("طريقة العرض") + ": " +
                GetViewModeTitle(TemplateViewMode(template));
            templateDetails.Text = details;
            UiDirection.ApplyContentDirection(templateDetails, leftToRight);
            templateDetails.AccessibleName = Localize("تفاصيل القالب المحدد");
            templateDetails.AccessibleDescription = details;
            templates.AccessibleDescription = details;
            // The zero height for an empty card is set here. LayoutActionRows computes a new
            // height only while the card is visible.
            if (template == null) templateContext.Height = 0;
            LayoutActionRows();
        }

        /// <summary>
        /// Captures the filters, the current grid column layout and any print options. Print flags
        /// are all false when no print options were ever set, with HasPrintSettings marking that
        /// case.
        /// </summary>
        private OperationalReportTemplate CaptureTemplateSnapshot(string name, string searchText)
        {
            OperationalReportSource selected = SelectedSource();
            return new OperationalReportTemplate
            {
                Name = name,
                SourceKey = selected == null ? string.Empty : selected.Key,
                FromDate = fromDate.Value ?? DateTime.Today,
                ToDate = toDate.Value ?? DateTime.Today,
                SearchText = searchText,
                ViewMode = SelectedViewMode().ToString(),
                VisibleColumns = grid.Columns.Cast<DataGridViewColumn>()
                    .Where(column => column.Visible)
                    .Select(column => column.Name)
                    .ToList(),
                ColumnOrder = grid.Columns.Cast<DataGridViewColumn>()
                    .OrderBy(column => column.DisplayIndex)
                    .Select(column => column.Name)
                    .ToList(),
                PrintOrientation = (currentPrintOptions == null
                    ? ReportPageOrientation.Automatic : currentPrintOptions.Orientation).ToString(),
                PrintDensity = (currentPrintOptions == null
                    ? ReportDensity.Standard : currentPrintOptions.Density).ToString(),
                HasPrintSettings = currentPrintOptions != null,
                PrintCompanyName = currentPrintOptions != null && currentPrintOptions.ShowCompanyName,
                PrintLogo = currentPrintOptions != null && currentPrintOptions.ShowLogo,
                PrintTaxNumber = currentPrintOptions != null && currentPrintOptions.ShowTaxNumber,
                PrintCommercialRegistration = currentPrintOptions != null && currentPrintOptions.ShowCommercialRegistration,
                PrintMobile = currentPrintOptions != null && currentPrintOptions.ShowMobile,
                PrintAddress = currentPrintOptions != null && currentPrintOptions.ShowAddress,
                PrintWebsite = currentPrintOptions != null && currentPrintOptions.ShowWebsite
            };
        }

        private void SaveTemplate()
        {
            if (previewMode)
            {
                SetReportStatus("معاينة فقط؛ لم يُحفظ قالب.");
                status.AccessibleName = status.Text;
                return;
            }
            string normalizedSearch;
            // Normalization can throw InvalidOperationException for unacceptable search text.
            // Focus moves to the search box so it can be corrected.
            try { normalizedSearch = ReportSearchCriteria.Normalize(search.Text); }
            catch (InvalidOperationException ex)
            {
                SetReportStatus(ex.Message, false);
                status.AccessibleName = status.Text;
                search.Focus();
                return;
            }
            string name;
            if (!ReportTemplateNameDialog.TryGetName(this, Text, out name, leftToRight))
            {
                return;
            }
            // The search text is normalized before saving. Invalid search text stops the save
            // before the name dialog opens.
            if (!OperationalReportTemplateStore.Save(CaptureTemplateSnapshot(name, normalizedSearch)))
            {
                SetReportStatus("تعذر حفظ القالب. تحقق من الاسم والفترة.", false);
                return;
            }
            // Reloads the list and reselects the new template by name.
            RefreshTemplates(name);
            SetReportStatus("تم حفظ القالب لهذا المستخدم؛ يشمل الفلاتر وخيارات العرض فقط.", true);
        }

        /// <summary>
        /// Rejects a summary template whose source lacks a grouped view, and a source key the
        /// catalog no longer lists. Both checks happen before any field is changed.
        /// </summary>
        private void ApplyTemplate()
        {
            if (previewMode)
            {
                SetReportStatus("معاينة فقط؛ لم يُطبق قالب.");
                status.AccessibleName = status.Text;
                return;
            }
            TemplateChoice choice = SelectedTemplate();
            if (choice == null || choice.Template == null)
            {
                ShowReportMessage("اختر قالباً محفوظاً أولاً.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            OperationalReportTemplate template = choice.Template;
            if (TemplateViewMode(template) == OperationalReportViewMode.Summary &&
                !OperationalReportCatalog.SupportsGroupedView(template.SourceKey))
            {
                ShowReportMessage("مصدر هذا القالب لا يدعم العرض المجمع.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The catalog index is used directly as the combo index. This holds because
            // source.Items is always filled from GetSources in the same order.
            int index = OperationalReportCatalog.GetSources().ToList()
                .FindIndex(item => string.Equals(item.Key, template.SourceKey, StringComparison.Ordinal));
            if (index < 0)
            {
                ShowReportMessage("مصدر هذا القالب لم يعد متاحاً.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ApplyTemplateFields(template, index);
            // Fields are applied under the guard, so this is the only load.
            LoadData();
        }

        /// <summary>
        /// Writes every template field with applyingPresentation set, so the separate change events
        /// do not each clear results or trigger loads. The caller loads once afterwards. Empty
        /// column lists in the template mean all columns are shown.
        /// </summary>
        private void ApplyTemplateFields(OperationalReportTemplate template, int sourceIndex)
        {
            bool oldApplying = applyingPresentation;
            applyingPresentation = true;
            try
            {
                // The guard keeps the source handler from resetting the column layout that is
                // assigned just below.
                source.SelectedIndex = sourceIndex;
                fromDate.Value = template.FromDate;
                toDate.Value = template.ToDate;
                search.Text = template.SearchText ?? string.Empty;
                // If the source has no grouped view, the list falls back to the single fixed entry
                // whatever the template says.
                RefreshViewModes(TemplateViewMode(template));
                // Copies are taken, so later edits to the form's lists do not change the template
                // object.
                visibleColumns = template.VisibleColumns == null ? new List<string>() : template.VisibleColumns.ToList();
                columnOrder = template.ColumnOrder == null ? new List<string>() : template.ColumnOrder.ToList();
                // Unparsable orientation or density names fall back to Automatic and Standard. A
                // template without print settings clears any options chosen earlier.
                currentPrintOptions = template.HasPrintSettings ? new ReportPrintOptions
                {
                    Orientation = Enum.TryParse(template.PrintOrientation, out ReportPageOrientation orientation) ? orientation : ReportPageOrientation.Automatic,
                    Density = Enum.TryParse(template.PrintDensity, out ReportDensity density) ? density : ReportDensity.Standard,
                    ShowCompanyName = template.PrintCompanyName,
                    ShowLogo = template.PrintLogo,
                    ShowTaxNumber = template.PrintTaxNumber,
                    ShowCommercialRegistration = template.PrintCommercialRegistration,
                    ShowMobile = template.PrintMobile,
                    ShowAddress = template.PrintAddress,
                    ShowWebsite = template.PrintWebsite
                } : null;
                // For a fast-movement source, this overwrites the template's dates with today's
                // window.
                UpdateDateAvailability();
            }
            finally { applyingPresentation = oldApplying; }
        }

        private void DeleteTemplate()
        {
            if (previewMode)
            {
                SetReportStatus("معاينة فقط؛ لم يُحذف قالب.");
                status.AccessibleName = status.Text;
                return;
            }
            TemplateChoice choice = SelectedTemplate();
            if (choice == null || choice.Template == null)
            {
                ShowReportMessage("اختر قالباً محفوظاً أولاً.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (choice.Preset != null)
            {
                SetReportStatus("القالب الجاهز لا يُحذف؛ يمكنك حفظ إعداداته باسم جديد.");
                return;
            }
            // The template name is formatted into the localized prompt after translation.
            if (ShowReportMessage("حذف القالب «{0}»؟ لن يؤثر ذلك على بيانات قاعدة البيانات.", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, choice.Template.Name) != DialogResult.Yes)
            {
                return;
            }
            if (!OperationalReportTemplateStore.Delete(choice.Template.TemplateId))
            {
                SetReportStatus("تعذر حذف القالب.", false);
                return;
            }
            // Without a name, the refresh returns the selection to the placeholder, which hides
            // the detail card.
            RefreshTemplates();
            SetReportStatus("تم حذف القالب المحلي؛ لم تتغير بيانات النظام.", true);
        }

        private void CustomizeColumns()
        {
            if (previewMode)
            {
                SetReportStatus("معاينة فقط؛ لم تُعدل الأعمدة.");
                status.AccessibleName = status.Text;
                return;
            }
            // Customization needs the generated columns of a loaded result.
            if (grid.Columns.Count == 0)
            {
                ShowReportMessage("اعرض نتيجة التقرير أولاً.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            List<string> selectedVisible;
            List<string> selectedOrder;
            // The dialog receives the live columns and the identity columns it must keep.
            // Cancelling leaves both lists unchanged.
            if (!ReportColumnLayoutDialog.TryGetLayout(this, grid.Columns.Cast<DataGridViewColumn>(),
                out selectedVisible, out selectedOrder, leftToRight, RequiredIdentityColumns()))
            {
                return;
            }
            visibleColumns = selectedVisible;
            columnOrder = selectedOrder;
            // Applied straight to the grid without a reload, and kept for the next bind and
            // template save.
            ApplyColumnLayout();
        }

        /// <summary>
        /// DateTime cells use the same text as the export writer, so the grid and the files agree.
        /// </summary>
        private static void FormatReportDateCell(object sender,
            DataGridViewCellFormattingEventArgs e)
        {
            // Only DateTime values are formatted. Other values, including nulls shown as a dash,
            // keep the grid's normal formatting.
            if (!(e.Value is DateTime)) return;
            e.Value = ReportCsvWriter.DateText((DateTime)e.Value);
            e.FormattingApplied = true;
        }

        /// <summary>
        /// Columns are generated only for this binding. Turning generation off again stops later
        /// direction changes from rebuilding them and discarding the layout.
        /// </summary>
        private void BindReportTable(DataTable table)
        {
            grid.AutoGenerateColumns = true;
            grid.DataSource = table;
            grid.AutoGenerateColumns = false;
            grid.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            // The kept layout is applied before column styles are set.
            ApplyColumnLayout();
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Header clicks cannot sort, so rows stay in the order the report returned.
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
                column.DefaultCellStyle.NullValue = "—";
                if (column.ValueType == typeof(decimal) || column.ValueType == typeof(double))
                {
                    // Quantity columns keep three decimals. Other numeric columns, such as
                    // amounts, use two.
                    column.DefaultCellStyle.Format = new[] { "الكمية", "الوارد", "الصادر", "صافي الكمية", "صافي الكمية المباعة" }.Contains(column.Name) ? "N3" : "N2";
                }
            }
            UpdateLoadedPresentation();
        }

        /// <summary>
        /// These columns identify a row in their source and cannot be hidden in the grid, the
        /// column dialog or the output.
        /// </summary>
        private string[] RequiredIdentityColumns()
        {
            // Depends on the loaded source, not the selected one. Other sources have no required
            // columns, so everything may be hidden.
            if (loadedSourceKey == "DailyPerformance") return new[] { "اليوم", "العملة" };
            if (loadedSourceKey == "SalesLines") return new[]
            {
                "رقم الفاتورة", "الصنف", "العملة", "نوع الفاتورة"
            };
            return new string[0];
        }

        /// <summary>
        /// Unknown names in the saved layout are ignored. If none of the saved visible columns
        /// exist, every column is shown, so a stale template cannot hide the whole grid. Required
        /// identity columns always stay visible. Order entries that repeat or are missing are
        /// skipped, and the remaining columns keep their relative positions.
        /// </summary>
        private void ApplyColumnLayout()
        {
            if (grid.Columns.Count == 0) return;
            var available = new HashSet<string>(
                grid.Columns.Cast<DataGridViewColumn>().Select(column => column.Name),
                StringComparer.Ordinal);
            // Example: grid columns A, B, C with saved visible {A, X} give selected {A}, so only A
            // is shown. Saved {X} alone filters to an empty set, which becomes null, and all three
            // show.
            var selected = visibleColumns == null || visibleColumns.Count == 0
                ? null : new HashSet<string>(visibleColumns.Where(available.Contains),
                    StringComparer.Ordinal);
            if (selected != null && selected.Count == 0) selected = null;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.Visible = selected == null || selected.Contains(column.Name) ||
                    RequiredIdentityColumns().Contains(column.Name);
            }
            if (columnOrder == null) return;
            int displayIndex = 0;
            // Example: columnOrder [C, C, Z, A] filters and deduplicates to [C, A]. C gets display
            // index 0 and A gets 1, pushing B after them.
            foreach (string name in columnOrder.Where(available.Contains).Distinct(StringComparer.Ordinal))
                grid.Columns[name].DisplayIndex = displayIndex++;
        }

        private void ExportCsv()
        {
            if (previewMode)
            {
                SetReportStatus("معاينة فقط؛ لم يُنشأ ملف.");
                status.AccessibleName = status.Text;
                return;
            }
            // The snapshot is taken before any dialog, and is checked now and again after the save
            // dialog.
            Func<bool> outputCurrent = CaptureOperationalOutputContext();
            if (!EnsureOperationalOutput(outputCurrent)) return;
            try
            {
                // The copy holds only visible columns in display order and is disposed after
                // writing. The loaded table is never written directly.
                using (DataTable export = GetVisibleTable())
                using (SaveFileDialog save = new SaveFileDialog
                {
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    DefaultExt = "xlsx",
                    AddExtension = true,
                    FileName = "OperationalReport.xlsx"
                })
                {
                    // A layout that hides every column cannot be exported.
                    if (export.Columns.Count == 0)
                    {
                        ShowReportMessage("يجب إظهار عمود واحد على الأقل.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (save.ShowDialog(this) == DialogResult.OK)
                    {
                        // Re-checked after the save dialog, because filters or the session can
                        // change while that modal is open.
                        if (!EnsureOperationalOutput(outputCurrent)) return;
                        // The guard carries the same currency check into the writer, so a file is
                        // not published for results that went stale during the write.
                        ExcelWorkbookWriter.WriteReportCompleteFile(export, Text, save.FileName, leftToRight, new SessionPublicationGuard(null, outputCurrent).PublicationLease);
                        SetReportStatus("تم تصدير التقرير بنجاح.", true);
                        status.AccessibleName = status.Text;
                    }
                }
            }
            catch (Exception ex) { AppNotifications.ShowFileOutputIssue(this, "تصدير التقرير", ex, leftToRight); }
        }

        private void Print()
        {
            if (previewMode)
            {
                SetReportStatus("معاينة فقط؛ لم تُفتح الطباعة.");
                status.AccessibleName = status.Text;
                return;
            }
            Func<bool> outputCurrent = CaptureOperationalOutputContext();
            if (!EnsureOperationalOutput(outputCurrent)) return;
            try
            {
                // Checked after the output context, which already requires at least one row.
                if (currentTable == null || currentTable.Rows.Count == 0)
                {
                    SetReportStatus("اعرض تقريرًا ذا نتائج قبل الطباعة.", false);
                    return;
                }
                using (DataTable printable = GetVisibleTable())
                {
                    if (printable.Columns.Count == 0)
                    {
                        SetReportStatus("يجب إظهار عمود واحد على الأقل.", false);
                        return;
                    }
                    ReportPrintOptions customized;
                    // The snapshot check is passed into the preview as well. Options are kept only
                    // when the preview returns true with a non-null result.
                    if (DataTablePrintPreview.ShowWithOptions(this,
                        loadedReportTitle ?? Text, loadedReportPeriod ?? string.Empty, printable,
                        currentPrintOptions, out customized, leftToRight, LoadedSummaryExplanation(), outputCurrent)
                        && customized != null)
                    {
                        currentPrintOptions = customized.Copy();
                    }
                }
            }
            catch (Exception ex) { UiTheme.ShowOperationIssue(this, "طباعة التقرير", ex, leftToRight, status); }
        }

        /// <summary>
        /// The Arabic text is translated first, then formatted. Placeholders like {0} must
        /// therefore survive translation. Example: DeleteTemplate puts the template name into {0}.
        /// </summary>
        private string FormatReportMessage(string arabicText, params object[] values)
        {
            return values.Length == 0
                ? Localize(arabicText)
                : string.Format(Localize(arabicText), values);
        }

        /// <summary>
        /// Titled with the form's current, already localized Text.
        /// </summary>
        private DialogResult ShowReportMessage(string arabicText,
            MessageBoxButtons buttons, MessageBoxIcon icon,
            params object[] values)
        {
            return AppNotifications.Show(this, FormatReportMessage(arabicText, values), Text, buttons, icon);
        }

        /// <summary>
        /// Export and print are the visible columns only, in operator order,
        /// but the report range and search are preserved exactly as loaded.
        /// </summary>
        private DataTable GetVisibleTable()
        {
            // Returns null with nothing loaded. The callers check the output context first, so
            // they only call this with a table present.
            if (currentTable == null) return null;
            DataTable result = new DataTable(currentTable.TableName) { Locale = currentTable.Locale };
            // A column is included if it is visible, or required, and exists in the table, ordered
            // by display position.
            DataGridViewColumn[] visibleColumns = grid.Columns.Cast<DataGridViewColumn>()
                .Where(column => (column.Visible ||
                    RequiredIdentityColumns().Contains(column.Name)) &&
                    currentTable.Columns.Contains(column.Name))
                .OrderBy(column => column.DisplayIndex)
                .ToArray();
            foreach (DataGridViewColumn column in visibleColumns)
            {
                DataColumn source = currentTable.Columns[column.Name];
                // The column keeps its Arabic name, so rows copy by name. The caption carries the
                // localized header.
                result.Columns.Add(source.ColumnName, source.DataType).Caption = Localize(source.ColumnName);
                if (RequiredIdentityColumns().Contains(source.ColumnName))
                    result.Columns[source.ColumnName].ExtendedProperties["RepeatOnPrint"] = true;
            }
            // With no columns, no rows are copied. Callers check for zero columns and stop.
            if (visibleColumns.Length == 0) return result;
            foreach (DataRow sourceRow in currentTable.Rows)
            {
                DataRow row = result.NewRow();
                foreach (DataGridViewColumn column in visibleColumns)
                {
                    row[column.Name] = sourceRow[column.Name];
                }
                result.Rows.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Button height is fixed at 44. LayoutActionRows later recomputes widths from the caption,
        /// with the size here as the starting point.
        /// </summary>
        private static AntdUI.Button CreateButton(
            string name,
            string text,
            AppIcon icon,
            Action action)
        {
            AntdUI.Button button = DesktopComponents.Action(
                name,
                text,
                icon,
                primary: false);
            // The column-customization button is wider for its longer caption.
            button.Size = new Size(name == "customizeReportColumns" ? 152 : 126, 44);
            button.Margin = new Padding(4, 0, 4, 0);
            button.Click += (s, e) => action();
            return button;
        }

        /// <summary>
        /// Bounds are checked because the combo is briefly empty during rebuilds. Returns null for
        /// -1 or an item of another type.
        /// </summary>
        private OperationalReportSource SelectedSource()
        {
            int index = source.SelectedIndex;
            return index < 0 || index >= source.Items.Count ? null : source.Items[index] as OperationalReportSource;
        }

        private TemplateChoice SelectedTemplate()
        {
            int index = templates.SelectedIndex;
            return index < 0 || index >= templates.Items.Count ? null : templates.Items[index] as TemplateChoice;
        }

        /// <summary>
        /// Builds a two-cell panel with the caption in column 0 and the control in column 1. The
        /// 112-pixel caption width is replaced by LayoutActionRows. SetFieldCaption relies on the
        /// caption being at (0,0).
        /// </summary>
        private static void AddField(
            TableLayoutPanel host,
            string name,
            string label,
            Control control,
            int column,
            int row)
        {
            TableLayoutPanel field = new TableLayoutPanel
            {
                Name = name,
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(4, 2, 4, 2),
                Margin = Padding.Empty
            };
            field.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            field.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Label caption = new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(9f, FontStyle.Bold)
            };
            control.Dock = DockStyle.Fill;
            control.Font = AppFonts.Create(9.5f, FontStyle.Regular);
            control.Margin = new Padding(4, 3, 4, 3);
            field.Controls.Add(caption, 0, 0);
            field.Controls.Add(control, 1, 0);
            host.Controls.Add(field, column, row);
        }

        /// <summary>
        /// A key missing from the catalog, such as one from an old template, gets the localized
        /// unknown-source text.
        /// </summary>
        private string GetSourceTitle(string key)
        {
            OperationalReportSource selected = OperationalReportCatalog.GetSources().FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal));
            return selected == null
                ? Localize("مصدر غير معروف")
                : Localize(selected.Title);
        }

        private string GetSourcePickerTitle(string key)
        {
            OperationalReportSource selected = OperationalReportCatalog.GetSources().FirstOrDefault(item => item.Key == key);
            return selected == null
                ? Localize("مصدر غير معروف")
                : Localize(selected.PickerTitle);
        }

        /// <summary>
        /// Falls back to detail when nothing is selected, for example while RefreshViewModes has
        /// cleared the list.
        /// </summary>
        private OperationalReportViewMode SelectedViewMode()
        {
            return reportViewMode.SelectedItem is ViewModeChoice choice
                ? choice.Mode
                : OperationalReportViewMode.Analytical;
        }

        private string GetViewModeTitle(OperationalReportViewMode mode)
        {
            return mode == OperationalReportViewMode.Summary
                ? Localize("مختصر مجمّع")
                : Localize("تحليلي — حركة بحركة");
        }

        /// <summary>
        /// An unparsable or undefined stored value falls back to detail. Enum.TryParse alone would
        /// accept any number.
        /// </summary>
        private static OperationalReportViewMode TemplateViewMode(OperationalReportTemplate template)
        {
            // Example: a stored value of "7" parses as a number, but IsDefined rejects it, so the
            // result is Analytical.
            return Enum.TryParse(template.ViewMode, out OperationalReportViewMode mode) &&
                Enum.IsDefined(typeof(OperationalReportViewMode), mode)
                    ? mode
                    : OperationalReportViewMode.Analytical;
        }

        /// <summary>
        /// Rebuilds the view-mode list for the current source. Unsupported sources get a single
        /// fixed detail entry, and the control is disabled. The preferred mode is used when given;
        /// otherwise the current choice is kept.
        /// </summary>
        private void RefreshViewModes(OperationalReportViewMode? preferred = null)
        {
            // The mode is read before the items are cleared, because clearing drops the selection.
            OperationalReportViewMode mode = preferred ?? SelectedViewMode();
            OperationalReportSource source = SelectedSource();
            bool supported = source != null && OperationalReportCatalog.SupportsGroupedView(source.Key);
            bool oldApplying = applyingPresentation;
            applyingPresentation = true;
            try
            {
                reportViewMode.Items.Clear();
                if (supported)
                {
                    reportViewMode.Items.Add(new ViewModeChoice(OperationalReportViewMode.Analytical,
                        GetViewModeTitle(OperationalReportViewMode.Analytical)));
                    reportViewMode.Items.Add(new ViewModeChoice(OperationalReportViewMode.Summary,
                        GetViewModeTitle(OperationalReportViewMode.Summary)));
                    reportViewMode.SelectedIndex = mode == OperationalReportViewMode.Summary ? 1 : 0;
                    reportViewMode.AccessibleDescription = Localize("المختصر يجمع حسب الحساب أو الصنف؛ التحليلي يعرض كل حركة.");
                }
                else
                {
                    // Unsupported sources get a label that describes what they return, and always
                    // map to the detail mode.
                    string fixedMode = source?.Key == "Medicines"
                        ? Localize("قائمة الأصناف")
                        : Localize("مؤشرات مجمعة أصلًا");
                    reportViewMode.Items.Add(new ViewModeChoice(OperationalReportViewMode.Analytical, fixedMode));
                    reportViewMode.SelectedIndex = 0;
                    reportViewMode.AccessibleDescription = Localize("هذا المصدر قائمة أو مؤشرات مجمعة أصلًا؛ اختر مصدر حركات لتغيير طريقة العرض.");
                }
                // The frame is disabled too, so the wrapped selector looks inactive.
                reportViewMode.Enabled = supported;
                reportViewModeFrame.Enabled = supported;
            }
            finally { applyingPresentation = oldApplying; }
        }

        private string LoadedSummaryExplanation()
        {
            // Two sources always get an explanation. The others get one only when a grouped result
            // is loaded.
            if (loadedSourceKey == "DailyPerformance")
                return Localize("صف مستقل لكل يوم وعملة محفوظة؛ المبالغ الفارغة لقيود بلا عملة أو بعملة متعارضة. الربح قبل مصروفات التشغيل، والإلغاء بتاريخ قيده.");
            if (loadedSourceKey == "DailyInventoryActivity")
                return Localize("الكميات بوحدات المخزون الأساسية حسب تاريخ الحركة المحفوظ؛ المعاد للمخزون يشمل الصالح فقط، دون تكرار حسب العملة.");
            if (loadedReportRequest == null ||
                loadedReportRequest.ViewMode != OperationalReportViewMode.Summary)
                return string.Empty;
            if (loadedSourceKey == "SalesLines")
                return Localize("المجاميع منفصلة حسب العملة والحالة ونوع الفاتورة؛ ليست صافي المبيعات.");
            if (loadedSourceKey == "JournalLines" || loadedSourceKey == "CashLedger")
                return Localize("المبالغ حسب العملة المسجلة؛ العملة غير المحددة لا تعني عملة النظام الحالية.");
            if (loadedSourceKey == "Purchases" || loadedSourceKey == "PurchaseLines")
                return Localize("الإجمالي مجموع السطور؛ لا يكرر إجمالي رأس الفاتورة.");
            return string.Empty;
        }

        /// <summary>
        /// Combo entry pairing a view mode with its localized title. ToString supplies the
        /// displayed text.
        /// </summary>
        private sealed class ViewModeChoice
        {
            internal ViewModeChoice(OperationalReportViewMode mode, string title)
            { Mode = mode; Title = title; }
            internal OperationalReportViewMode Mode { get; }
            private string Title { get; }
            public override string ToString() { return Title; }
        }

        /// <summary>
        /// A template list entry. The placeholder has neither a template nor a preset. Saved
        /// entries carry a template, and presets carry a preset whose template is generated on
        /// demand.
        /// </summary>
        private sealed class TemplateChoice
        {
            /// <summary>
            /// Holds the saved template. It stays null for the placeholder and for presets.
            /// </summary>
            private readonly OperationalReportTemplate savedTemplate;
            private readonly bool leftToRight;
            internal TemplateChoice(string text, OperationalReportTemplate template)
                : this(text, template, null, false) { }
            internal TemplateChoice(string text, OperationalReportTemplate template,
                OperationalReportPreset preset, bool leftToRight)
            {
                Text = text;
                savedTemplate = template;
                Preset = preset;
                this.leftToRight = leftToRight;
            }
            internal OperationalReportPreset Preset { get; }
            /// <summary>
            /// A preset's template is created fresh from today's date on every read. Each access
            /// returns a new object, and preset date ranges move with the current day.
            /// </summary>
            internal OperationalReportTemplate Template =>
                Preset == null ? savedTemplate : Preset.CreateTemplate(DateTime.Today, leftToRight);
            /// <summary>
            /// Display text shown by the combo through ToString.
            /// </summary>
            private string Text { get; set; }
            public override string ToString() { return Text; }
        }
    }
}
