/*
 * Runs six accounting reports through an AccountingReportsReadSession, shows each result in a grid
 * with summary cards, and offers Excel export, printing, column customization and per-user filter
 * templates. Shown posts LoadData. LoadDataAsync then validates the dates, loads cost-centre
 * options through LoadReportOptionsAsync when they are missing or stale, loads the rows, binds the
 * table and enables output. Every load, filter edit, session change and close shares
 * reportLoadGeneration and reportCancellation, so any newer event makes older awaited results drop
 * themselves. Export, print and template actions capture the session and loaded request, then
 * compare them by reference after each modal dialog before acting.
 */
using AntdUI;
using PharmacyManagement.Application;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    public class AccountingReportsForm : Form
    {
        /// <summary>
        /// The constructor's mode, with a blank value replaced by TrialBalance. It decides which
        /// report opens first, and any value outside the six accepted keys opens the balance sheet
        /// instead.
        /// </summary>
        private readonly string initialMode;
        /// <summary>
        /// Key of the report whose filters are shown and which the next load requests. Tabs set it
        /// from their Tag, and templates set it from ReportKey once
        /// ReportTemplateStore.IsAllowedReportKey accepts it, so later values do not pass through
        /// the constructor's six-key check.
        /// </summary>
        private string activeReport;
        private readonly DatePicker fromDate;
        private readonly DatePicker toDate;
        /// <summary>
        /// Index 0 is the "all" entry. The other entries are "id - name" strings built by
        /// LoadReportOptionsAsync, which SelectedCostCenterId parses back into an id.
        /// </summary>
        private readonly ComboBox costCenter;
        private readonly AntdUI.Panel costCenterFrame;
        /// <summary>
        /// branch, level and valuationMethod are never added to any container on the form. They
        /// only carry values into and out of saved templates, which is why the constructor's
        /// Disposed handler disposes them itself.
        /// </summary>
        private readonly ComboBox branch;
        private readonly ComboBox level;
        private readonly ComboBox valuationMethod;
        /// <summary>
        /// Sent with every request, although ConfigureReportFilters shows it only for the balance
        /// sheet and profit and loss; other reports still send whatever state it was last left in.
        /// </summary>
        private readonly CheckBox includePreviousBalance;
        private readonly CheckBox excludeInventoryValue;
        private readonly Label reportTitle;
        private readonly FlowLayoutPanel reportTabs;
        private readonly FlowLayoutPanel actionsBar;
        private readonly FlowLayoutPanel summaryCards;
        /// <summary>
        /// After RefreshSavedTemplates its items mirror savedTemplateChoices index for index, and
        /// the first item is the placeholder that carries no template.
        /// </summary>
        private readonly ComboBox savedTemplates;
        private readonly AntdUI.Panel savedTemplatesFrame;
        /// <summary>
        /// Panel under the template bar that names the selected template and its source report. It
        /// is hidden and given zero height whenever no real template is selected.
        /// </summary>
        private readonly AntdUI.Panel templateContext;
        private readonly TextBox templateDetails;
        /// <summary>
        /// When true, the form only shows its layout: no data, options or templates are read, and
        /// export, print, save and delete return at once.
        /// </summary>
        private readonly bool previewMode;
        private bool layingOutTemplateContext;
        /// <summary>
        /// Current text direction. Localize translates the Arabic source strings only when it is
        /// true, so captions are written in Arabic throughout and translated on demand.
        /// </summary>
        private bool templateLeftToRight;
        /// <summary>
        /// Maps each action and template button to its Arabic source caption, so ApplyPresentation
        /// can translate it again after a direction change.
        /// </summary>
        private readonly Dictionary<AntdUI.Button, string> reportActionCaptions = new Dictionary<AntdUI.Button, string>();
        /// <summary>
        /// Parallel to savedTemplates.Items; SelectedSavedTemplateChoice relies on the two lists
        /// sharing indexes.
        /// </summary>
        private readonly List<ReportTemplateChoice> savedTemplateChoices = new List<ReportTemplateChoice>();
        /// <summary>
        /// Pairs a combo caption with its template. ToString returns the caption, which
        /// TemplateChoiceCaption localizes for the placeholder whose Template is null.
        /// </summary>
        private sealed class ReportTemplateChoice
        {
            internal ReportTemplateChoice(string text, ReportTemplate template)
            {
                Text = text;
                Template = template;
            }

            internal ReportTemplate Template { get; private set; }

            private string Text { get; set; }

            public override string ToString()
            {
                return Text;
            }
        }

        private readonly DataGridView grid = new DataGridView();
        /// <summary>
        /// Result table owned by the form. ClearReportResult or the Disposed handler disposes it,
        /// and it is null whenever no result is shown.
        /// </summary>
        private DataTable currentTable;
        /// <summary>
        /// Column visibility and order set by a template or by the customize dialog.
        /// ApplyColumnLayout reapplies them after each bind; null or empty means the default
        /// layout.
        /// </summary>
        private List<string> activeVisibleColumns;
        private List<string> activeColumnOrder;
        /// <summary>
        /// Null until the print preview returns options or a template with print settings is
        /// applied. Saved templates record HasPrintSettings false when it is null.
        /// </summary>
        private ReportPrintOptions currentPrintOptions;
        /// <summary>
        /// Incremented by CancelReportRead and on close. Each load captures it after its own cancel
        /// and drops its result if the value has moved on by the time its await completes.
        /// </summary>
        private int reportLoadGeneration;
        /// <summary>
        /// The request whose rows are in currentTable, or null when nothing is loaded. Output
        /// checks compare it by reference, so each new load makes earlier captured requests stale.
        /// </summary>
        private AccountingReportReadRequest loadedRequest;
        private bool layingOutReportSummary;
        private readonly Func<AccountingReportsReadSession> reportsSessionFactory;
        /// <summary>
        /// Session used by the last options load. It is set to null on a user session change, and
        /// output and template actions require it to still report IsCurrent.
        /// </summary>
        private AccountingReportsReadSession reportsReadSession;
        private CancellationTokenSource reportCancellation;
        /// <summary>
        /// True only after cost centres were bound for the current session. LoadDataAsync and the
        /// template actions test it before going ahead.
        /// </summary>
        private bool reportOptionsReady;
        /// <summary>
        /// While true, InvalidateReportFilters ignores change events, so the form's own rebinding
        /// of the cost-centre list does not count as a user edit.
        /// </summary>
        private bool bindingReportFilters;

        /// <summary>
        /// Opens a normal, data-reading form that uses the application's default session factory.
        /// </summary>
        public AccountingReportsForm(string mode)
            : this(mode, false)
        {
        }

        /// <summary>
        /// Preview mode builds the same layout but never reads options, rows or templates.
        /// </summary>
        internal AccountingReportsForm(string mode, bool previewMode)
            : this(mode, previewMode, null)
        {
        }

        /// <summary>
        /// Creates the controls that InitializeComponent places, chooses the opening report and
        /// wires events. LoadDefaults runs before AttachReportReadLifetime subscribes to filter
        /// changes, so setting the default dates and selections does not trigger
        /// InvalidateReportFilters.
        /// </summary>
        internal AccountingReportsForm(
            string mode,
            bool previewMode,
            Func<AccountingReportsReadSession> sessionFactory)
        {
            activeReport = "BalanceSheet";
            fromDate = DesktopComponents.DatePicker("fromDateFilter", "من تاريخ", DateTime.Today);
            toDate = DesktopComponents.DatePicker(
                "toDateFilter",
                "إلى تاريخ",
                DateTime.Today);
            costCenter = new NativeThemedSelect
            {
                Name = "costCenterFilter",
                AccessibleName = "مركز التكلفة"
            };
            branch = new ComboBox();
            level = new ComboBox();
            valuationMethod = new ComboBox();
            includePreviousBalance = new CheckBox();
            excludeInventoryValue = new CheckBox();
            reportTitle = new Label();
            reportTabs = new FlowLayoutPanel();
            actionsBar = new FlowLayoutPanel();
            summaryCards = new FlowLayoutPanel();
            savedTemplates = new NativeThemedSelect
            {
                Name = "savedReportTemplates",
                AccessibleName = "قوالب التقارير المحفوظة"
            };
            templateContext = new AntdUI.Panel
            {
                Name = "accountingReportTemplateContext",
                Dock = DockStyle.Top,
                Radius = 12,
                Shadow = 0,
                Padding = new Padding(16, 4, 16, 4),
                Visible = false,
                Height = 0
            };
            templateDetails = new TextBox
            {
                Name = "accountingReportTemplateDetails",
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                BorderStyle = BorderStyle.None,
                Font = AppFonts.Create(9.5F, FontStyle.Regular)
            };
            // A caller can supply its own session factory; without one,
            // ApplicationServices.CreateAccountingReportsReadSession is used for each options
            // load.
            reportsSessionFactory = sessionFactory ?? ApplicationServices.CreateAccountingReportsReadSession;
            this.previewMode = previewMode;
            // Read before InitializeComponent because BuildReportTabs, GetReportTitle and every
            // Localize call during construction depend on it.
            templateLeftToRight = UiDirection.IsLeftToRight;
            // The combo is wrapped in an AntdUI frame panel, and the layout code places and sizes
            // the frame rather than the combo itself.
            savedTemplatesFrame = DesktopComponents.NativeSelectFrame(
                savedTemplates,
                "savedReportTemplatesFrame",
                "قوالب التقارير المحفوظة",
                false,
                false);
            costCenterFrame = DesktopComponents.NativeSelectFrame(
                costCenter,
                "costCenterFilterFrame",
                "مركز التكلفة",
                false,
                false);
            // These bounds match the range SQL datetime accepts (1753 to 9999), so a date that can
            // be picked can also be stored; the upper bound stops one day short.
            fromDate.MinDate = toDate.MinDate = new DateTime(1753, 1, 1);
            fromDate.MaxDate = toDate.MaxDate = new DateTime(9998, 12, 31);
            initialMode = string.IsNullOrWhiteSpace(mode)
                ? "TrialBalance"
                : mode;
            // An unknown mode falls back to the balance sheet, but a blank mode becomes
            // TrialBalance first, so a blank mode opens the trial balance.
            activeReport = initialMode == "Tax"
                || initialMode == "CostCenters"
                || initialMode == "GeneralJournal"
                || initialMode == "TrialBalance"
                || initialMode == "ProfitLoss"
                || initialMode == "BalanceSheet"
                    ? initialMode
                    : "BalanceSheet";
            Text = GetReportTitle();
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1200, 760);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;
            // Runs after the fields above exist and after the title is set, because it adds those
            // controls to layout panels and builds the tabs from activeReport.
            InitializeComponent();
            savedTemplates.SelectedIndexChanged += delegate
            {
                UpdateAccountingTemplateContext();
                KeepAccountingTemplateVisible();
            };
            templateContext.Resize += delegate { LayoutAccountingTemplateContext(); };
            templateDetails.FontChanged += delegate { LayoutAccountingTemplateContext(); };
            UiTheme.Apply(this);
            actionsBar.BackColor = UiTheme.Surface;
            // The footer buttons are restyled after the theme pass over the whole form, so the
            // outlined footer style is the one left on them.
            foreach (AntdUI.Button button in actionsBar.Controls.OfType<AntdUI.Button>())
            {
                DesktopComponents.StyleOutlinedFooterAction(button);
            }

            // The template bar is a local inside InitializeComponent, so it is found by name. The
            // delete button is matched by its Arabic caption, which is still unlocalized at this
            // point, and gets the second style argument.
            TableLayoutPanel templateActions = Controls.Find("accountingReportTemplates", true)
                .OfType<TableLayoutPanel>()
                .FirstOrDefault();
            if (templateActions != null)
            {
                foreach (AntdUI.Button button in templateActions.Controls.OfType<AntdUI.Button>())
                {
                    DesktopComponents.StyleOutlinedFooterAction(button, button.Text == "حذف");
                }
            }

            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
            // Clamps the form to the screen now, and again on Load once the form is placed on its
            // actual screen.
            FitToWorkingArea();
            LoadDefaults(false);
            // Formatting must be enabled for the Format handler below to run.
            costCenter.FormattingEnabled = true;
            // Only the "all" entry is translated; the "id - name" entries are shown as they are,
            // and this keeps the Text property parseable by SelectedCostCenterId.
            costCenter.Format += delegate(object sender, ListControlConvertEventArgs e)
            {
                if (Convert.ToString(e.ListItem) == "الكل")
                    e.Value = Localize("الكل");
            };
            // Templates are listed before the first presentation pass so their captions are
            // localized along with everything else. Preview mode shows only the placeholder.
            RefreshSavedTemplates();
            ApplyTemplatePresentation(templateLeftToRight);
            Load += delegate { FitToWorkingArea(); };
            // The first load is posted with BeginInvoke so it runs after the form has painted and
            // laid out; preview mode never loads data.
            Shown += delegate
            {
                ApplyTemplatePresentation(templateLeftToRight);
                if (!previewMode)
                    BeginInvoke(new Action(LoadData));
            };
            // Closing bumps the generation so an awaited load that finishes after close drops its
            // result.
            FormClosed += delegate { reportLoadGeneration++; };
            // These three combos are not in the form's control tree, so disposing the form would
            // not reach them.
            Disposed += delegate
            {
                branch.Dispose();
                level.Dispose();
                valuationMethod.Dispose();
            };
            // KeyPreview lets the form see Escape even when a child control has focus.
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape)
                    Close();
            };
            // Subscribes to filter changes and session changes last, after all default values have
            // been set.
            AttachReportReadLifetime();
        }

        /// <summary>
        /// Limits the form to the working area of its screen. Example: a 1366 by 728 working area
        /// gives a minimum of 760 by 600, and the 1200 by 760 default becomes 1200 by 728.
        /// </summary>
        private void FitToWorkingArea()
        {
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            MaximumSize = workingArea.Size;
            MinimumSize = new Size(
                Math.Min(760, workingArea.Width),
                Math.Min(600, workingArea.Height));
            Size = new Size(
                Math.Min(Math.Max(Width, MinimumSize.Width), workingArea.Width),
                Math.Min(Math.Max(Height, MinimumSize.Height), workingArea.Height));
        }

        /// <summary>
        /// Disposes the old tabs and creates six new ones, so only the tab for activeReport gets
        /// the primary style and the selected accessible description.
        /// </summary>
        private void BuildReportTabs()
        {
            foreach (Control child in reportTabs.Controls.Cast<Control>().ToArray())
            {
                reportTabs.Controls.Remove(child);
                child.Dispose();
            }

            reportTabs.Controls.Add(CreateReportTab("الميزانية العمومية", "BalanceSheet"));
            reportTabs.Controls.Add(CreateReportTab("أرباح وخسائر", "ProfitLoss"));
            reportTabs.Controls.Add(CreateReportTab("ميزان المراجعة", "TrialBalance"));
            reportTabs.Controls.Add(CreateReportTab("اليومية العامة", "GeneralJournal"));
            reportTabs.Controls.Add(CreateReportTab("ضريبة", "Tax"));
            reportTabs.Controls.Add(CreateReportTab("مراكز التكلفة", "CostCenters"));
            CenterInParent(reportTabs);
        }

        private string GetReportTitle()
        {
            return Localize(GetReportDisplayTitle(activeReport));
        }

        /// <summary>
        /// Every caption in the form goes through here. Right-to-left presentation keeps the Arabic
        /// source text, and left-to-right looks it up in UiLanguageCatalog.
        /// </summary>
        private string Localize(string arabicText)
        {
            return templateLeftToRight
                ? UiLanguageCatalog.Translate(arabicText)
                : arabicText;
        }

        /// <summary>
        /// Long titles for the window caption, the report heading and the grid's accessible text.
        /// The static GetReportTitle(string) overload gives the shorter names used on tabs and
        /// template captions.
        /// </summary>
        private static string GetReportDisplayTitle(string reportKey)
        {
            switch (reportKey)
            {
                case "GeneralJournal":
                    return "تقرير اليومية العامة";
                case "CostCenters":
                    return "تقرير تحليل مراكز التكلفة";
                case "Tax":
                    return "تقرير الضريبة";
                case "TrialBalance":
                    return "ميزان المراجعة";
                case "ProfitLoss":
                    return "أرباح وخسائر";
                case "BalanceSheet":
                    return "الميزانية العمومية";
                default:
                    return "تقرير نظام الحسابات";
            }
        }

        /// <summary>
        /// The tab's Tag carries the report key, and selected is fixed when the tab is built, which
        /// is why a report change rebuilds all the tabs.
        /// </summary>
        private AntdUI.Button CreateReportTab(string text, string report)
        {
            bool selected = activeReport == report;
            AntdUI.Button button = new AntdUI.Button
            {
                Text = Localize(text),
                Tag = report,
                Width = 150,
                Height = 40,
                Margin = new Padding(8, 0, 8, 0),
                Font = AppFonts.Create(9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                AccessibleName = Localize(text),
                AccessibleDescription = Localize(selected ? "نوع التقرير المحدد" : "تبديل نوع التقرير"),
                AccessibleRole = AccessibleRole.PageTab,
                RightToLeft = templateLeftToRight ? RightToLeft.No : RightToLeft.Yes,
                Type = selected ? TTypeMini.Primary : TTypeMini.Default,
                BorderWidth = 1
            };
            AntdThemeAdapter.Apply(button);
            button.Click += delegate
            {
                // The tab's Tag holds the report key; the tabs are rebuilt so that only the
                // clicked one shows as primary.
                activeReport = Convert.ToString(button.Tag);
                Text = GetReportTitle();
                reportTitle.Text = GetReportTitle();
                BuildReportTabs();
                // The filters are reconfigured for the new report before loading. The load itself
                // clears the previous result, because changing activeReport does not go through
                // InvalidateReportFilters.
                ConfigureReportFilters(
                    (TableLayoutPanel)Controls.Find("accountingReportFilters", true)[0]);
                LoadData();
            };
            return button;
        }

        /// <summary>
        /// Sets the period from 1 January of the current year to today, puts only the "all"
        /// cost-centre entry in place until options load, and selects level "4" (index 3) and the
        /// first valuation method.
        /// </summary>
        private void LoadDefaults(bool loadCostCenters)
        {
            fromDate.Value = new DateTime(DateTime.Today.Year, 1, 1);
            toDate.Value = DateTime.Today;
            costCenter.Items.Add("الكل");
            branch.Items.AddRange(new object[] { "الكل", "الفرع الرئيسي" });
            level.Items.AddRange(new object[] { "1", "2", "3", "4", "5" });
            valuationMethod.Items.AddRange(new object[] { "متوسط سعر التكلفة", "آخر سعر تكلفة" });
            costCenter.SelectedIndex = 0;
            branch.SelectedIndex = 0;
            level.SelectedIndex = 3;
            valuationMethod.SelectedIndex = 0;
        }

        /// <summary>
        /// An async void wrapper so the load can be used as an Action by the reload button, the
        /// tabs and BeginInvoke. LoadDataAsync reports date and read failures through the status
        /// bar itself.
        /// </summary>
        private async void LoadData()
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// Throws ArgumentException when a needed date is invalid. A cost-centre id is sent only
        /// for the CostCenters report; the two option flags are always sent as they stand.
        /// </summary>
        private AccountingReportReadRequest CaptureReportRequest()
        {
            DateTime to = RequiredReportDate(toDate, "إلى تاريخ");
            // The trial balance is an as-of report: its from date is forced to equal the to date,
            // and the hidden from-date picker is never validated.
            DateTime from = activeReport == "TrialBalance"
                ? to
                : RequiredReportDate(fromDate, "من تاريخ");
            return new AccountingReportReadRequest(
                activeReport,
                from,
                to,
                activeReport == "CostCenters" ? SelectedCostCenterId() : null,
                includePreviousBalance.Checked,
                excludeInventoryValue.Checked);
        }

        private DateTime RequiredReportDate(DatePicker picker, string label)
        {
            DateTime result;
            // Three checks must all pass: the picker has a value, its visible text parses as
            // yyyy/MM/dd, and that text names the same day as the value. Text still being typed,
            // which no longer matches the value, is rejected instead of being silently used.
            if (!picker.Value.HasValue
                || !DateTime.TryParseExact(
                    picker.Text,
                    "yyyy/MM/dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out result)
                || result.Date != picker.Value.Value.Date)
            {
                throw new ArgumentException(
                    Localize(label) + ": " + Localize("اختر تاريخًا صالحًا."));
            }
            // Only the date part is returned, so any time held by the picker never reaches the
            // request.
            return picker.Value.Value.Date;
        }

        private string GetLoadedReportTitle()
        {
            return Localize(GetReportDisplayTitle(loadedRequest == null
                ? activeReport
                : loadedRequest.ReportKey));
        }

        /// <summary>
        /// Prefers the loaded request, so the printed period matches the rows even after the
        /// pickers have changed. Without a loaded request it reads the pickers, which can throw
        /// ArgumentException. The trial balance shows a single "as of" date.
        /// </summary>
        private string GetLoadedReportPeriod()
        {
            DateTime to = loadedRequest == null
                ? RequiredReportDate(toDate, "إلى تاريخ")
                : loadedRequest.ToDate;
            string key = loadedRequest == null ? activeReport : loadedRequest.ReportKey;
            if (key == "TrialBalance")
                return Localize("حتى تاريخ") + ": " + to.ToString("yyyy/MM/dd");
            DateTime from = loadedRequest == null
                ? RequiredReportDate(fromDate, "من تاريخ")
                : loadedRequest.FromDate;
            return Localize("الفترة") + ": " + from.ToString("yyyy/MM/dd")
                + " - " + to.ToString("yyyy/MM/dd");
        }

        /// <summary>
        /// Does nothing without a result. Otherwise it sets the heading and gives the grid an
        /// accessible description of title plus period, both taken from the loaded request.
        /// </summary>
        private void PresentLoadedReportMetadata()
        {
            if (currentTable == null)
                return;
            reportTitle.Text = GetLoadedReportTitle();
            grid.AccessibleDescription = GetLoadedReportTitle()
                + Environment.NewLine + GetLoadedReportPeriod();
        }

        /// <summary>
        /// Rebuilds both lists: the placeholder first, then each stored template (none in preview).
        /// It then reselects the template named selectTemplateName, comparing case-insensitively in
        /// the current culture and taking the first match; with no name or no match, the
        /// placeholder stays selected.
        /// </summary>
        private void RefreshSavedTemplates(string selectTemplateName = null)
        {
            savedTemplates.Items.Clear();
            savedTemplateChoices.Clear();
            savedTemplateChoices.Add(new ReportTemplateChoice(
                "القوالب المحفوظة لهذا المستخدم",
                null));
            IReadOnlyList<ReportTemplate> templates = previewMode
                ? new List<ReportTemplate>()
                : ReportTemplateStore.Load();
            foreach (ReportTemplate template in templates)
            {
                savedTemplateChoices.Add(new ReportTemplateChoice(
                    template.Name + " — " + GetReportTitle(template.ReportKey),
                    template));
            }
            foreach (ReportTemplateChoice choice in savedTemplateChoices)
                savedTemplates.Items.Add(TemplateChoiceCaption(choice));
            int selectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(selectTemplateName))
            {
                // The search starts at 1 because index 0 is the "saved templates" placeholder,
                // which has no template.
                for (int i = 1; i < savedTemplateChoices.Count; i++)
                {
                    ReportTemplateChoice choice = savedTemplateChoices[i];
                    if (choice != null && choice.Template != null
                        && string.Equals(
                            choice.Template.Name,
                            selectTemplateName,
                            StringComparison.CurrentCultureIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }
            savedTemplates.SelectedIndex = selectedIndex;
            UpdateAccountingTemplateContext();
        }

        internal void ApplyTemplatePresentation(bool leftToRight)
        {
            ApplyPresentation(leftToRight);
        }

        /// <summary>
        /// Relocalizes every caption, tab, template entry and summary card from its Arabic source,
        /// then applies direction, theme and layout. Summary cards are rebuilt only when a result
        /// is loaded, and the heading shows the loaded report's title only in that case.
        /// </summary>
        internal void ApplyPresentation(bool leftToRight)
        {
            templateLeftToRight = leftToRight;
            Text = GetReportTitle();
            reportTitle.Text = currentTable == null || loadedRequest == null
                ? Text
                : GetLoadedReportTitle();
            includePreviousBalance.Text = Localize("تضمين الرصيد الافتتاحي");
            excludeInventoryValue.Text = Localize("استثناء المخزون من الأرباح والخسائر");
            fromDate.AccessibleName = Localize("من تاريخ");
            toDate.AccessibleName = Localize(activeReport == "TrialBalance"
                ? "حتى تاريخ"
                : "إلى تاريخ");
            // Each filter host built by AddFilter holds exactly one Label, which Single relies on
            // to find the caption to replace.
            fromDate.Parent.Controls.OfType<Label>().Single().Text = Localize("من تاريخ");
            // Copies the accessible name chosen above, so the trial balance's to-date caption
            // reads "as of" rather than "to".
            toDate.Parent.Controls.OfType<Label>().Single().Text = toDate.AccessibleName;
            costCenterFrame.Parent.Controls.OfType<Label>().Single().Text = Localize("مركز التكلفة");
            costCenter.AccessibleName = Localize("مركز التكلفة");
            savedTemplates.AccessibleName = Localize("قوالب التقارير المحفوظة");
            foreach (KeyValuePair<AntdUI.Button, string> entry in reportActionCaptions)
            {
                entry.Key.Text = entry.Key.AccessibleName = Localize(entry.Value);
                entry.Key.AccessibleDescription = Localize(entry.Key.Parent == actionsBar
                    ? "إجراء تقرير الحسابات"
                    : "إجراء قالب التقرير");
                entry.Key.IconPosition = leftToRight ? TAlignMini.Right : TAlignMini.Left;
            }
            foreach (AntdUI.Button button in reportTabs.Controls.OfType<AntdUI.Button>())
            {
                Control control = button;
                string report = Convert.ToString(control.Tag);
                // Tabs are recaptioned from the short report names of GetReportTitle(string),
                // keyed by each tab's Tag.
                control.Text = control.AccessibleName = Localize(GetReportTitle(report));
                control.AccessibleDescription = Localize(
                    report == activeReport ? "نوع التقرير المحدد" : "تبديل نوع التقرير");
            }
            // Captions are replaced in place because rebuilding the item list would lose the
            // current selection.
            int selectedTemplate = savedTemplates.SelectedIndex;
            savedTemplates.BeginUpdate();
            try
            {
                for (int index = 0; index < savedTemplateChoices.Count; index++)
                {
                    if (index < savedTemplates.Items.Count)
                        savedTemplates.Items[index] = TemplateChoiceCaption(
                            savedTemplateChoices[index]);
                }
                if (selectedTemplate >= 0 && selectedTemplate < savedTemplates.Items.Count)
                    savedTemplates.SelectedIndex = selectedTemplate;
            }
            finally
            {
                savedTemplates.EndUpdate();
            }
            // Repainting the cost-centre combo runs its Format handler again, so the "all" entry
            // switches language without the items changing.
            costCenter.Refresh();
            if (currentTable != null && loadedRequest != null)
                RenderSummary();
            // The grid is tagged so the theme keeps its localized direction when the direction is
            // applied again.
            grid.Tag = UiTheme.PreserveLocalizedGridDirection;
            if (grid.Columns.Count > 0)
                grid.AutoGenerateColumns = false;
            UiDirection.Apply(this, leftToRight);
            DesktopComponents.StyleNativeSelectFrame(
                savedTemplatesFrame,
                savedTemplates,
                leftToRight);
            DesktopComponents.StyleNativeSelectFrame(
                costCenterFrame,
                costCenter,
                leftToRight);
            AntdThemeAdapter.Apply(fromDate);
            AntdThemeAdapter.Apply(toDate);
            AntdThemeAdapter.Apply(templateContext);
            templateContext.Radius = 12;
            templateContext.Shadow = 0;
            templateDetails.BackColor = UiTheme.Surface;
            templateDetails.ForeColor = UiTheme.Text;
            templateDetails.BorderStyle = BorderStyle.None;
            UpdateAccountingTemplateContext();
            FormatGridPresentation();
            if (loadedRequest != null)
                PresentLoadedReportMetadata();
            LayoutReportSummary();
        }

        /// <summary>
        /// The placeholder's Arabic caption is localized. A template's name is user text and stays
        /// as typed; only its report name is localized. Example: a template named "Monthly" for
        /// ProfitLoss shows "Monthly — " followed by the localized "أرباح وخسائر".
        /// </summary>
        private string TemplateChoiceCaption(ReportTemplateChoice choice)
        {
            return choice.Template == null
                ? Localize(choice.ToString())
                : choice.Template.Name + " — " + Localize(GetReportTitle(choice.Template.ReportKey));
        }

        /// <summary>
        /// Shows the panel only when a real template is selected, and fills it with two lines: the
        /// template name and its source report. The same text becomes the combo's accessible
        /// description, so assistive tools announce what is selected.
        /// </summary>
        private void UpdateAccountingTemplateContext()
        {
            ReportTemplate selected = SelectedSavedTemplateChoice()?.Template;
            templateContext.Visible = selected != null;
            // Behaves the same as Localize; it reads templateLeftToRight on each call.
            Func<string, string> text = delegate(string value)
            {
                return templateLeftToRight
                    ? UiLanguageCatalog.Translate(value)
                    : value;
            };
            string details = selected == null
                ? string.Empty
                : text("القالب المحدد") + ": " + selected.Name + Environment.NewLine
                    + text("مصدر القالب") + ": " + text(GetReportTitle(selected.ReportKey));
            templateDetails.Text = details;
            templateDetails.AccessibleName = text("تفاصيل القالب المحدد");
            templateDetails.AccessibleDescription
                = savedTemplates.AccessibleDescription = details;
            UiDirection.ApplyContentDirection(savedTemplates, templateLeftToRight);
            UiDirection.ApplyContentDirection(templateDetails, templateLeftToRight);
            LayoutAccountingTemplateContext();
        }

        /// <summary>
        /// The re-entrancy flag is needed because setting Height raises Resize, and Resize calls
        /// back into this method.
        /// </summary>
        private void LayoutAccountingTemplateContext()
        {
            if (layingOutTemplateContext || templateContext.IsDisposed)
                return;
            layingOutTemplateContext = true;
            try
            {
                // With no template the height drops to zero and the method returns from inside the
                // try, so the finally clears the flag and KeepAccountingTemplateVisible is
                // skipped.
                if (SelectedSavedTemplateChoice()?.Template == null)
                {
                    templateContext.Height = 0;
                    return;
                }
                // The panel is laid out first so the text box has its final width, and word
                // wrapping, which decides the line count read next, depends on that width.
                templateContext.PerformLayout();
                // The height follows the wrapped line count. Example: 2 lines at 17 px each with
                // vertical padding 8 gives 8 + 34 + 6 = 48.
                int lines = templateDetails.GetLineFromCharIndex(
                                templateDetails.TextLength) + 1;
                int lineHeight = templateDetails.Font.Height;
                // With more than one line the real line pitch is measured from the second line's
                // position, which can exceed Font.Height.
                if (lines > 1)
                {
                    lineHeight = Math.Max(
                        lineHeight,
                        templateDetails.GetPositionFromCharIndex(
                            templateDetails.GetFirstCharIndexFromLine(1)).Y
                        - templateDetails.GetPositionFromCharIndex(0).Y);
                }
                templateContext.Height = templateContext.Padding.Vertical
                    + (lines * lineHeight) + 6;
            }
            finally
            {
                layingOutTemplateContext = false;
            }
            KeepAccountingTemplateVisible();
        }

        /// <summary>
        /// Scrolls the details into view inside the scrolling top panel once the layout has
        /// settled.
        /// </summary>
        private void KeepAccountingTemplateVisible()
        {
            if (!templateContext.Visible
                || SelectedSavedTemplateChoice()?.Template == null
                || !(templateContext.Parent is Panel parent))
            {
                return;
            }
            // The parent is laid out first so ScrollControlIntoView works from the panel's updated
            // position and height.
            parent.PerformLayout();
            parent.ScrollControlIntoView(templateContext);
        }

        /// <summary>
        /// Session and request are captured before the modal column dialog and compared after it.
        /// Layout chosen for a result that went stale meanwhile is discarded. The chosen lists are
        /// kept in the active fields, so later binds and template saves reuse them.
        /// </summary>
        private void CustomizeReportColumns()
        {
            if (!previewMode && !EnsureReportOutputCurrent())
                return;
            AccountingReportsReadSession captured = reportsReadSession;
            AccountingReportReadRequest capturedRequest = loadedRequest;
            if (currentTable == null || grid.Columns.Count == 0)
            {
                ShowReportMessage("اعرض نتيجة التقرير أولاً ثم خصص أعمدته.",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            List<string> visible;
            List<string> order;
            if (!ReportColumnLayoutDialog.TryGetLayout(
                    this,
                    grid.Columns.Cast<DataGridViewColumn>(),
                    out visible,
                    out order,
                    templateLeftToRight))
            {
                return;
            }
            if (!previewMode && !SameReportOutputContext(captured, capturedRequest))
                return;
            activeVisibleColumns = visible;
            activeColumnOrder = order;
            ApplyColumnLayout();
            UiDirection.Apply(grid, templateLeftToRight);
        }

        /// <summary>
        /// Saves the current filters, column layout and print options, but no report rows, under a
        /// name the user enters. Dates come from CaptureReportRequest, so invalid dates stop the
        /// save with a message before the name dialog opens.
        /// </summary>
        private void SaveCurrentTemplate()
        {
            if (previewMode)
                return;
            if (!EnsureReportTemplateContext())
                return;
            AccountingReportsReadSession captured = reportsReadSession;
            AccountingReportReadRequest capturedRequest;
            try { capturedRequest = CaptureReportRequest(); }
            catch (ArgumentException ex)
            {
                UiTheme.ShowOperationIssue(this, "حفظ قالب التقرير", ex, templateLeftToRight);
                return;
            }
            string name;
            if (!ReportTemplateNameDialog.TryGetName(this, GetReportTitle(), out name, templateLeftToRight))
                return;
            // Checked again after the name dialog, because the session may have changed while it
            // was open.
            if (!SameReportOperationContext(captured))
                return;
            // Dates come from the validated request, so a trial-balance template stores FromDate
            // equal to ToDate.
            ReportTemplate template = new ReportTemplate
            {
                Name = name,
                ReportKey = activeReport,
                FromDate = capturedRequest.FromDate,
                ToDate = capturedRequest.ToDate,
                CostCenter = Convert.ToString(costCenter.SelectedItem),
                Branch = branch.Text,
                Level = level.Text,
                ValuationMethod = valuationMethod.Text,
                IncludePreviousBalance = includePreviousBalance.Checked,
                ExcludeInventoryValue = excludeInventoryValue.Checked,
                VisibleColumns = CaptureVisibleColumns(),
                ColumnOrder = CaptureColumnOrder(),
                HasPrintSettings = currentPrintOptions != null,
                PrintOrientation = (currentPrintOptions?.Orientation
                    ?? ReportPageOrientation.Automatic).ToString(),
                PrintDensity = (currentPrintOptions == null
                    ? ReportDensity.Standard
                    : currentPrintOptions.Density).ToString(),
                PrintCompanyName = currentPrintOptions != null
                    && currentPrintOptions.ShowCompanyName,
                PrintLogo = currentPrintOptions != null
                    && currentPrintOptions.ShowLogo,
                PrintTaxNumber = currentPrintOptions != null
                    && currentPrintOptions.ShowTaxNumber,
                PrintCommercialRegistration = currentPrintOptions != null
                    && currentPrintOptions.ShowCommercialRegistration,
                PrintMobile = currentPrintOptions != null
                    && currentPrintOptions.ShowMobile,
                PrintAddress = currentPrintOptions != null
                    && currentPrintOptions.ShowAddress,
                PrintWebsite = currentPrintOptions != null
                    && currentPrintOptions.ShowWebsite
            };
            if (!ReportTemplateStore.Save(template))
            {
                ShowReportMessage("تعذر حفظ القالب. تأكد من الاسم والفترة الزمنية ثم أعد المحاولة.",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The list is rebuilt and the new template is selected by name, which also refreshes
            // the details panel.
            RefreshSavedTemplates(name);
            ShowReportMessage("تم حفظ قالب التقرير لهذا المستخدم؛ يحفظ الفلاتر والخيارات دون بيانات التقرير.",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Not guarded by previewMode itself: in preview, EnsureReportTemplateContext returns
        /// false. Applying the fields changes the pickers and the cost-centre selection, which
        /// fires InvalidateReportFilters; LoadData then starts a fresh load with the applied
        /// values.
        /// </summary>
        private void LoadSelectedTemplate()
        {
            if (!EnsureReportTemplateContext())
                return;
            ReportTemplateChoice choice = SelectedSavedTemplateChoice();
            if (choice == null || choice.Template == null)
            {
                ShowReportMessage("اختر قالباً محفوظاً أولاً.",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ReportTemplate template = choice.Template;
            // A template whose report key is not allowed is rejected and the list is reloaded
            // instead of switching to an unknown report.
            if (!ReportTemplateStore.IsAllowedReportKey(template.ReportKey))
            {
                ShowReportMessage("هذا القالب غير صالح وتم تجاهله بأمان.",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshSavedTemplates();
                return;
            }
            ApplyAccountingTemplateFields(template);
            LoadData();
        }

        /// <summary>
        /// Copies every stored field into the form, parses print orientation and density with
        /// Automatic and Standard as fallbacks, and copies the column lists so later edits do not
        /// touch the template object. Finally it rebuilds the tabs and filters for the template's
        /// report.
        /// </summary>
        private void ApplyAccountingTemplateFields(ReportTemplate template)
        {
            activeReport = template.ReportKey;
            Text = GetReportTitle();
            reportTitle.Text = GetReportTitle();
            // Both pickers are cleared first so that setting the new values always raises a
            // change, even when a template holds the same dates.
            fromDate.Value = null;
            toDate.Value = null;
            fromDate.Value = template.FromDate;
            toDate.Value = template.ToDate;
            SelectText(costCenter, template.CostCenter);
            SelectText(branch, template.Branch);
            SelectText(level, template.Level);
            SelectText(valuationMethod, template.ValuationMethod);
            includePreviousBalance.Checked = template.IncludePreviousBalance;
            excludeInventoryValue.Checked = template.ExcludeInventoryValue;
            activeVisibleColumns = template.VisibleColumns == null
                ? new List<string>()
                : template.VisibleColumns.ToList();
            activeColumnOrder = template.ColumnOrder == null
                ? new List<string>()
                : template.ColumnOrder.ToList();
            currentPrintOptions = !template.HasPrintSettings
                ? null
                : new ReportPrintOptions
                {
                    Orientation = Enum.TryParse(
                        template.PrintOrientation,
                        out ReportPageOrientation orientation)
                        ? orientation
                        : ReportPageOrientation.Automatic,
                    Density = Enum.TryParse(
                        template.PrintDensity,
                        out ReportDensity density)
                        ? density
                        : ReportDensity.Standard,
                    ShowCompanyName = template.PrintCompanyName,
                    ShowLogo = template.PrintLogo,
                    ShowTaxNumber = template.PrintTaxNumber,
                    ShowCommercialRegistration =
                        template.PrintCommercialRegistration,
                    ShowMobile = template.PrintMobile,
                    ShowAddress = template.PrintAddress,
                    ShowWebsite = template.PrintWebsite
                };
            BuildReportTabs();
            ConfigureReportFilters(
                (TableLayoutPanel)Controls.Find("accountingReportFilters", true)[0]);
        }

        /// <summary>
        /// Asks for confirmation with the template name filled into the message, checks again that
        /// the session did not change while the question was open, deletes by TemplateId and then
        /// lists the templates again with the placeholder selected.
        /// </summary>
        private void DeleteSelectedTemplate()
        {
            if (previewMode)
                return;
            if (!EnsureReportTemplateContext())
                return;
            AccountingReportsReadSession captured = reportsReadSession;
            ReportTemplateChoice choice = SelectedSavedTemplateChoice();
            if (choice == null || choice.Template == null)
            {
                ShowReportMessage("اختر قالباً محفوظاً لحذفه.",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (ShowReportMessage("هل تريد حذف قالب «{0}»؟ لا يؤثر ذلك على بيانات التقارير.",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    choice.Template.Name) != DialogResult.Yes)
            {
                return;
            }
            if (!SameReportOperationContext(captured))
                return;
            if (!ReportTemplateStore.Delete(choice.Template.TemplateId))
            {
                ShowReportMessage("تعذر حذف القالب.",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RefreshSavedTemplates();
        }

        /// <summary>
        /// FindStringExact ignores case. A null, empty or unmatched value selects index 0, which
        /// for level is "1": a stored level "7" comes back as "1".
        /// </summary>
        private static void SelectText(ComboBox comboBox, string value)
        {
            int index = comboBox.FindStringExact(value ?? string.Empty);
            comboBox.SelectedIndex = index >= 0 ? index : 0;
        }

        private List<string> CaptureVisibleColumns()
        {
            return grid.Columns.Cast<DataGridViewColumn>()
                .Where(column => column.Visible)
                .Select(column => column.Name)
                .ToList();
        }

        /// <summary>
        /// Lists every column, hidden ones included, by DisplayIndex, so the saved order also
        /// places columns that are currently hidden.
        /// </summary>
        private List<string> CaptureColumnOrder()
        {
            return grid.Columns.Cast<DataGridViewColumn>()
                .OrderBy(column => column.DisplayIndex)
                .Select(column => column.Name)
                .ToList();
        }

        private void ApplyColumnLayout()
        {
            if (grid.Columns.Count == 0)
                return;
            HashSet<string> available = new HashSet<string>(
                grid.Columns.Cast<DataGridViewColumn>().Select(column => column.Name),
                StringComparer.Ordinal);
            // An empty or null visible list, or one where none of the saved names exists in this
            // report, shows every column rather than an empty grid.
            HashSet<string> visible = activeVisibleColumns == null
                || activeVisibleColumns.Count == 0
                    ? null
                    : new HashSet<string>(
                        activeVisibleColumns.Where(available.Contains),
                        StringComparer.Ordinal);
            if (visible != null && visible.Count == 0)
                visible = null;
            foreach (DataGridViewColumn column in grid.Columns)
                column.Visible = visible == null || visible.Contains(column.Name);
            if (activeColumnOrder == null || activeColumnOrder.Count == 0)
                return;
            // Example: columns A, B and C with the order B, X, A, B: X is dropped, the repeated B
            // is skipped, B gets 0 and A gets 1, and C ends up after them, giving B, A, C.
            int displayIndex = 0;
            // Names that are unknown or repeated are skipped; columns not listed in the order keep
            // their later display positions.
            foreach (string name in activeColumnOrder.Where(available.Contains).Distinct(StringComparer.Ordinal))
                grid.Columns[name].DisplayIndex = displayIndex++;
        }

        /// <summary>
        /// Short report names for tabs and template captions; any other key, such as one from a
        /// changed template store, shows "تقرير غير معروف".
        /// </summary>
        private static string GetReportTitle(string reportKey)
        {
            switch (reportKey)
            {
                case "GeneralJournal":
                    return "اليومية العامة";
                case "CostCenters":
                    return "مراكز التكلفة";
                case "Tax":
                    return "الضريبة";
                case "TrialBalance":
                    return "ميزان المراجعة";
                case "ProfitLoss":
                    return "أرباح وخسائر";
                case "BalanceSheet":
                    return "الميزانية العمومية";
                default:
                    return "تقرير غير معروف";
            }
        }

        private ReportTemplateChoice SelectedSavedTemplateChoice()
        {
            int index = savedTemplates.SelectedIndex;
            // The choice list and the combo items are filled in the same order, so a combo index
            // maps directly to a choice.
            return index >= 0 && index < savedTemplateChoices.Count
                ? savedTemplateChoices[index]
                : null;
        }

        /// <summary>
        /// Disposes and removes the old cards, hides the panel when there is no table, and
        /// otherwise adds cards chosen by the loaded report key. Each branch returns after its own
        /// cards: journal 3, cost centres 5, tax 4, trial balance 4. The balance sheet, profit and
        /// loss and any other key fall through to five cards.
        /// </summary>
        private void RenderSummary()
        {
            foreach (Control card in summaryCards.Controls.Cast<Control>().ToArray())
                card.Dispose();
            summaryCards.Controls.Clear();
            summaryCards.Visible = currentTable != null;
            if (currentTable == null)
                return;
            AccountingReportSummary summary = AccountingReportsPresentation.Summarize(currentTable);
            // The summary prefers the request that was actually loaded, so dates edited afterwards
            // do not change the cards.
            string reportKey = loadedRequest == null ? activeReport : loadedRequest.ReportKey;
            DateTime to = loadedRequest == null
                ? RequiredReportDate(toDate, "إلى تاريخ")
                : loadedRequest.ToDate;
            DateTime from = loadedRequest == null
                ? reportKey == "TrialBalance"
                    ? to
                    : RequiredReportDate(fromDate, "من تاريخ")
                : loadedRequest.FromDate;
            if (reportKey == "GeneralJournal")
            {
                summaryCards.Controls.Add(CreateMetricCard("عدد السجلات", summary.RowCount.ToString("N0")));
                summaryCards.Controls.Add(CreateMetricCard("إجمالي (المدين)", summary.Total("مدين").ToString("N2")));
                summaryCards.Controls.Add(CreateMetricCard("إجمالي (الدائن)", summary.Total("دائن").ToString("N2")));
                return;
            }
            if (reportKey == "CostCenters")
            {
                summaryCards.Controls.Add(CreateMetricCard("عدد الحسابات المتأثرة", summary.RowCount.ToString("N0")));
                summaryCards.Controls.Add(CreateSummaryCard("إجمالي الفترة المحددة", summary.Total("مدين"), summary.Total("دائن")));
                summaryCards.Controls.Add(CreateProfitCard("صافي مركز التكلفة", summary.Total("الصافي")));
                summaryCards.Controls.Add(CreateMetricCard("من تاريخ", from.ToString("yyyy/MM/dd")));
                summaryCards.Controls.Add(CreateMetricCard("إلى تاريخ", to.ToString("yyyy/MM/dd")));
                return;
            }
            if (reportKey == "Tax")
            {
                summaryCards.Controls.Add(CreateSummaryCard("حركة الضريبة", summary.Total("مدين"), summary.Total("دائن")));
                summaryCards.Controls.Add(CreateMetricCard("صافي الضريبة", summary.Total("صافي الضريبة").ToString("N2")));
                summaryCards.Controls.Add(CreateMetricCard("عدد الحسابات", summary.RowCount.ToString("N0")));
                summaryCards.Controls.Add(CreateMetricCard("الفترة", from.ToString("yyyy/MM/dd") + " - " + to.ToString("yyyy/MM/dd")));
                return;
            }
            if (reportKey == "TrialBalance")
            {
                summaryCards.Controls.Add(CreateSummaryCard("ميزان المراجعة", summary.Total("مدين"), summary.Total("دائن")));
                summaryCards.Controls.Add(CreateMetricCard("الرصيد الصافي", summary.Total("الرصيد").ToString("N2")));
                summaryCards.Controls.Add(CreateMetricCard("عدد الحسابات", summary.RowCount.ToString("N0")));
                summaryCards.Controls.Add(CreateMetricCard("حتى تاريخ", to.ToString("yyyy/MM/dd")));
                return;
            }
            // For the balance sheet and profit and loss, totals are taken by Arabic column name; a
            // column that is absent adds nothing to the card.
            decimal openingDebit = summary.Total("الرصيد الافتتاحي مدين");
            decimal openingCredit = summary.Total("الرصيد الافتتاحي دائن");
            decimal previousDebit = summary.Total("الرصيد السابق مدين");
            decimal previousCredit = summary.Total("الرصيد السابق دائن");
            decimal movementDebit = summary.Total("حركة الحساب مدين");
            decimal movementCredit = summary.Total("حركة الحساب دائن");
            decimal balanceDebit = summary.Total("رصيد الحساب مدين");
            decimal balanceCredit = summary.Total("رصيد الحساب دائن");
            // MovementNet comes from AccountingReportsPresentation.Summarize. It sets the last
            // card's value and, for profit and loss, picks between the profit and loss titles.
            decimal reportNet = summary.MovementNet;
            summaryCards.Controls.Add(CreateSummaryCard("الرصيد الافتتاحي", openingDebit, openingCredit));
            summaryCards.Controls.Add(CreateSummaryCard("الرصيد السابق", previousDebit, previousCredit));
            summaryCards.Controls.Add(CreateSummaryCard("حركة الحساب", movementDebit, movementCredit));
            summaryCards.Controls.Add(CreateSummaryCard("رصيد الحساب", balanceDebit, balanceCredit));
            // For profit and loss, the profit card's title switches to loss when the net is
            // negative; every other report uses "net movement".
            summaryCards.Controls.Add(CreateProfitCard(
                reportKey == "ProfitLoss"
                    ? (reportNet < 0m ? "صافي الخسارة" : "صافي الربح")
                    : "صافي الحركة",
                reportNet));
        }

        /// <summary>
        /// The value label is added before the title label so that, in WinForms dock order, the
        /// title takes its top strip first and the value fills what is left. Both labels keep
        /// left-to-right reading; only the title's alignment follows the form's direction.
        /// </summary>
        private AntdUI.Panel CreateReportCard(string title, string value, Color valueColor, float valueSize)
        {
            AntdUI.Panel card = new AntdUI.Panel
            {
                Width = 310,
                Height = 106,
                Margin = new Padding(4),
                Padding = new Padding(14),
                Back = UiTheme.Surface,
                BackColor = Color.Transparent,
                Radius = 12,
                Shadow = 0,
                BorderWidth = 1,
                BorderColor = UiTheme.Border,
                AccessibleName = Localize(title),
                AccessibleDescription = value
            };
            Label valueLabel = new Label
            {
                Name = "accountingReportSummaryValue",
                Text = value,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                // Summary values are Latin/numeric; keep sign readings stable.
                RightToLeft = RightToLeft.No,
                Font = AppFonts.Create(valueSize, FontStyle.Bold),
                ForeColor = valueColor,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                AccessibleName = value
            };
            Label titleLabel = new Label
            {
                Name = "accountingReportSummaryTitle",
                Text = Localize(title),
                Dock = DockStyle.Top,
                Height = 24,
                TextAlign = templateLeftToRight
                    ? ContentAlignment.MiddleLeft
                    : ContentAlignment.MiddleRight,
                RightToLeft = RightToLeft.No,
                Font = AppFonts.Create(10F, FontStyle.Bold),
                ForeColor = UiTheme.MutedText,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                AccessibleName = Localize(title)
            };
            card.Controls.Add(valueLabel);
            card.Controls.Add(titleLabel);
            return card;
        }

        /// <summary>
        /// Shows two lines, debit then credit, each formatted N2 in the current culture. Example:
        /// debit 1500 and credit 250 show as 1,500.00 and 250.00 under a culture with comma
        /// grouping.
        /// </summary>
        private AntdUI.Panel CreateSummaryCard(string title, decimal debit, decimal credit)
        {
            return CreateReportCard(
                title,
                Localize("مدين") + ": " + debit.ToString("N2")
                    + Environment.NewLine
                    + Localize("دائن") + ": " + credit.ToString("N2"),
                UiTheme.Text,
                10F);
        }

        /// <summary>
        /// Negative values use the danger colour and all others, including zero, the primary
        /// colour, in a larger 13-point value font.
        /// </summary>
        private AntdUI.Panel CreateProfitCard(string title, decimal value)
        {
            return CreateReportCard(
                title,
                value.ToString("N2"),
                value < 0m ? UiTheme.Danger : UiTheme.Primary,
                13F);
        }

        private AntdUI.Panel CreateMetricCard(string title, string value)
        {
            return CreateReportCard(title, value, UiTheme.Text, 12F);
        }

        /// <summary>
        /// Clamped at 0, so a control wider than its parent sits at the left edge. Example: parent
        /// width 1000 and control width 800 give Left 100.
        /// </summary>
        private void CenterInParent(Control control)
        {
            if (control == null || control.Parent == null)
                return;
            control.Left = Math.Max(
                0,
                (control.Parent.ClientSize.Width - control.Width) / 2);
        }

        private void BindReportTable(DataTable table)
        {
            // Columns are generated once from the table and generation is then switched off, so
            // later relocalization and layout changes do not rebuild the columns and lose their
            // headers, visibility or order.
            grid.AutoGenerateColumns = true;
            grid.DataSource = table;
            grid.AutoGenerateColumns = false;
            FormatGrid();
        }

        /// <summary>
        /// Headers and formats are set before the column layout, so the visibility and order rules
        /// apply to the final columns.
        /// </summary>
        private void FormatGrid()
        {
            FormatGridPresentation();
            ApplyColumnLayout();
        }

        /// <summary>
        /// Headers are the localized column names of the result table. Sorting is turned off, and
        /// decimal, double and float columns display as N2.
        /// </summary>
        private void FormatGridPresentation()
        {
            if (grid.Columns.Count > 0)
                grid.AutoGenerateColumns = false;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.HeaderText = Localize(column.Name);
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
                if (column.ValueType == typeof(decimal)
                    || column.ValueType == typeof(double)
                    || column.ValueType == typeof(float))
                {
                    column.DefaultCellStyle.Format = "N2";
                }
            }
            // Fill weights are relative to the default of 100 under Fill auto-sizing. Example: a
            // description column at 190 beside two default columns gets about 190 of 390 parts of
            // the width.
            if (grid.Columns.Contains("البيان"))
                grid.Columns["البيان"].FillWeight = 190F;
            if (grid.Columns.Contains("الحساب"))
                grid.Columns["الحساب"].FillWeight = 150F;
            if (grid.Columns.Contains("اسم الحساب"))
                grid.Columns["اسم الحساب"].FillWeight = 150F;
            if (grid.Columns.Contains("مركز التكلفة"))
                grid.Columns["مركز التكلفة"].FillWeight = 140F;
            if (grid.Columns.Contains("رقم الحساب"))
                grid.Columns["رقم الحساب"].FillWeight = 85F;
            if (grid.Columns.Contains("المستند"))
                grid.Columns["المستند"].FillWeight = 70F;
            if (grid.Columns.Contains("نوع العملية"))
                grid.Columns["نوع العملية"].FillWeight = 110F;
            if (grid.Columns.Contains("عدد الحركات"))
                grid.Columns["عدد الحركات"].FillWeight = 75F;

            UiDirection.Apply(grid, templateLeftToRight);
        }

        private int? SelectedCostCenterId()
        {
            // Index 0 is "all", and both it and the "بدون" entry map to null, meaning no
            // cost-centre filter; text without a leading numeric id before " - " also yields null.
            if (costCenter.SelectedIndex <= 0 || costCenter.Text == "بدون")
                return null;
            string text = costCenter.Text;
            int separator = text.IndexOf(" - ", StringComparison.Ordinal);
            int id;
            // Example: "12 - Pharmacy" gives separator 2 and id 12; "Pharmacy" gives -1 and
            // therefore null.
            return separator > 0
                && int.TryParse(text.Substring(0, separator), out id)
                    ? id
                    : (int?)null;
        }

        /// <summary>
        /// Writes the grid's visible columns, in display order, to an .xlsx file the user picks,
        /// using the window caption as the title. The visible-table copy is disposed by the using
        /// block on every path, and any exception from the dialog or the writer is shown as a
        /// file-output notice.
        /// </summary>
        private void ExportCsv()
        {
            if (previewMode)
                return;
            if (!EnsureReportOutputCurrent())
                return;
            AccountingReportsReadSession outputSession = reportsReadSession;
            AccountingReportReadRequest outputRequest = loadedRequest;
            if (currentTable == null || currentTable.Rows.Count == 0)
            {
                ShowReportMessage("لا توجد بيانات للتصدير.",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                using (DataTable visibleTable = GetVisibleTable())
                using (SaveFileDialog dialog = new SaveFileDialog
                {
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    DefaultExt = "xlsx",
                    AddExtension = true,
                    FileName = "AccountingReport.xlsx"
                })
                {
                    // The zero-column case is reported before the save dialog, so the user is not
                    // asked for a file name when there is nothing to write.
                    if (visibleTable.Columns.Count == 0)
                    {
                        ShowReportMessage("يجب إظهار عمود واحد على الأقل.",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    // The save dialog is modal; the session or loaded report can change while it
                    // is open, so the context is checked again before writing.
                    if (!SameReportOutputContext(outputSession, outputRequest))
                        return;
                    // The publication lease checks the context again at write time, so a file is
                    // not finished from a result that went stale while the save dialog was open.
                    ExcelWorkbookWriter.WriteReportCompleteFile(
                        visibleTable,
                        Text,
                        dialog.FileName,
                        templateLeftToRight,
                        new SessionPublicationGuard(null, delegate
                        {
                            return SameReportOutputContext(outputSession, outputRequest);
                        }).PublicationLease);
                    ShowReportMessage("تم تصدير التقرير بنجاح.",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                AppNotifications.ShowFileOutputIssue(
                    this,
                    "تصدير التقرير",
                    ex,
                    templateLeftToRight);
            }
        }

        /// <summary>
        /// Returns a new table that the caller owns and disposes, or null when no result is loaded.
        /// Each copied column keeps its name, data type and caption, and the table keeps the
        /// source's name and locale.
        /// </summary>
        private DataTable GetVisibleTable()
        {
            if (currentTable == null)
                return null;
            // The export follows what the user sees: only visible columns that map to a data
            // column are taken, in display order rather than data order.
            DataGridViewColumn[] visibleColumns = grid.Columns.Cast<DataGridViewColumn>()
                .Where(column => column.Visible && currentTable.Columns.Contains(column.Name))
                .OrderBy(column => column.DisplayIndex)
                .ToArray();
            DataTable visibleTable = new DataTable(currentTable.TableName)
            {
                Locale = currentTable.Locale
            };
            foreach (DataGridViewColumn column in visibleColumns)
            {
                DataColumn source = currentTable.Columns[column.Name];
                DataColumn target = visibleTable.Columns.Add(
                    source.ColumnName,
                    source.DataType);
                target.Caption = source.Caption;
            }
            // With no visible columns the rows are skipped, leaving a table with zero columns,
            // which the callers report as an error.
            if (visibleColumns.Length == 0)
                return visibleTable;
            foreach (DataRow row in currentTable.Rows)
            {
                // Values are read by column name in display order. Example: with credit displayed
                // before account, each new row is the credit value followed by the account value.
                visibleTable.Rows.Add(visibleColumns
                    .Select(column => row[column.Name])
                    .ToArray());
            }
            return visibleTable;
        }

        /// <summary>
        /// Prints the visible columns through DataTablePrintPreview, titled and dated from the
        /// loaded request. The preview can change print options, and they are kept only when it
        /// reports success, returns options and the output context is unchanged.
        /// </summary>
        private void PrintReport()
        {
            if (previewMode)
                return;
            if (!EnsureReportOutputCurrent())
                return;
            AccountingReportsReadSession outputSession = reportsReadSession;
            AccountingReportReadRequest outputRequest = loadedRequest;
            try
            {
                using (DataTable printTable = GetPrintTable())
                {
                    // The zero-column case is checked first, because GetVisibleTable skips the
                    // rows when no column is visible, and that table would otherwise be reported
                    // as having no data.
                    if (printTable != null && printTable.Columns.Count == 0)
                    {
                        ShowReportMessage("يجب إظهار عمود واحد على الأقل.",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else if (printTable == null || printTable.Rows.Count == 0)
                    {
                        ShowReportMessage("لا توجد بيانات جاهزة للطباعة.",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        string period = GetLoadedReportPeriod();
                        ReportPrintOptions updatedOptions;
                        if (DataTablePrintPreview.ShowWithOptions(this, GetLoadedReportTitle(), period,
                            printTable, currentPrintOptions, out updatedOptions, templateLeftToRight,
                            null,
                            delegate
                            {
                                // This guard is checked while the preview is open, so printing
                                // stops once the session changes, a new report loads or the form
                                // is disposed.
                                return !IsDisposed
                                    && !Disposing
                                    && ReferenceEquals(outputSession, reportsReadSession)
                                    && outputSession != null
                                    && outputSession.IsCurrent
                                    && ReferenceEquals(outputRequest, loadedRequest);
                            })
                            && updatedOptions != null
                            && SameReportOutputContext(outputSession, outputRequest))
                        {
                            // The options are copied so that later edits in the preview cannot
                            // change what is kept on the form or saved into a template.
                            currentPrintOptions = updatedOptions.Copy();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationIssue(this, "طباعة التقرير", ex, templateLeftToRight);
            }
        }

        /// <summary>
        /// Printed headers use localized captions, while column names stay in Arabic so they still
        /// match the grid and the source table.
        /// </summary>
        private DataTable GetPrintTable()
        {
            if (currentTable == null)
                return null;
            DataTable printTable = GetVisibleTable();
            foreach (DataColumn column in printTable.Columns)
                column.Caption = Localize(column.ColumnName);
            return printTable;
        }

        /// <summary>
        /// The button's Name comes from its icon: Report for export, Print for print, Search for
        /// reload, and anything else for close. SetReportOutputReady finds the export and print
        /// buttons by that name.
        /// </summary>
        private AntdUI.Button CreateActionButton(
            string text,
            AppIcon icon,
            Action action)
        {
            // In preview mode only the close button stays enabled.
            AntdUI.Button button = new AntdUI.Button
            {
                Text = text,
                Width = 156,
                Height = 44,
                Margin = new Padding(4),
                Font = AppFonts.Create(10F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Enabled = !previewMode || icon == AppIcon.Close,
                Name = icon == AppIcon.Report
                    ? "accountingReportExport"
                    : icon == AppIcon.Print
                        ? "accountingReportPrint"
                        : icon == AppIcon.Search
                            ? "accountingReportReload"
                            : "accountingReportClose",
                AccessibleName = text,
                AccessibleDescription = "إجراء تقرير الحسابات",
                AccessibleRole = AccessibleRole.PushButton,
                RightToLeft = templateLeftToRight ? RightToLeft.No : RightToLeft.Yes,
                IconSvg = OutlinedIcons.Svg(icon, true),
                IconSize = new Size(18, 18),
                IconPosition = TAlignMini.Left
            };
            DesktopComponents.StyleOutlinedFooterAction(button);
            // The Arabic caption is kept so that a language change can retranslate it from the
            // source text.
            reportActionCaptions[button] = text;
            button.Click += delegate { action(); };
            return button;
        }

        private string FormatReportMessage(string arabicText, params object[] values)
        {
            // The text is passed through Format only when values are given, so braces in a message
            // without values stay literal.
            return values.Length == 0
                ? Localize(arabicText)
                : string.Format(Localize(arabicText), values);
        }

        /// <summary>
        /// Shows a localized message titled with the window caption and returns the button pressed;
        /// DeleteSelectedTemplate uses this for its Yes/No confirmation.
        /// </summary>
        private DialogResult ShowReportMessage(
            string arabicText,
            MessageBoxButtons buttons,
            MessageBoxIcon icon,
            params object[] values)
        {
            return AppNotifications.Show(
                this,
                FormatReportMessage(arabicText, values),
                Text,
                buttons,
                icon);
        }

        /// <summary>
        /// Wraps each filter in a host panel holding exactly one label on top and the control
        /// docked at the bottom, 44 px high. Date pickers are capped at 420 px wide, and a zero
        /// maximum height means no height limit.
        /// </summary>
        private void AddFilter(TableLayoutPanel table, string label, Control control, int col, int row)
        {
            Panel host = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(4, 2, 4, 2),
                Tag = "UiSurface",
                MaximumSize = control is DatePicker ? new Size(420, 0) : Size.Empty
            };
            Label text = new Label
            {
                Text = label,
                Dock = DockStyle.Top,
                Height = 24,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(9.5F, FontStyle.Bold),
                ForeColor = UiTheme.Text
            };
            control.Dock = DockStyle.Bottom;
            control.Height = 44;
            control.Font = AppFonts.Create(10F, FontStyle.Regular);
            UiTheme.ApplyTo(control);
            host.Controls.Add(control);
            host.Controls.Add(text);
            table.Controls.Add(host, col, row);
        }

        /// <summary>
        /// Builds the scrolling top panel (title, tabs, filters, template bar, template details,
        /// divider, summary), the filled grid and the bottom actions bar. Controls are added in
        /// reverse of their visual order because the last-added docked control docks first. The top
        /// panel's height is capped at the client height minus the actions bar and 240, with a
        /// floor of 200, and scrolls beyond that. Example: client height 700 and actions 60 cap it
        /// at 400, so 500 px of content scrolls.
        /// </summary>
        private void InitializeComponent()
        {
            Panel top = new Panel
            {
                Name = "accountingReportsTop",
                Dock = DockStyle.Top,
                Height = 440,
                AutoScroll = true,
                Tag = "UiSurface",
                BackColor = UiTheme.Surface
            };

            reportTitle.Name = "reportTitle";
            reportTitle.Text = GetReportTitle();
            reportTitle.Dock = DockStyle.Top;
            reportTitle.Height = 42;
            reportTitle.TextAlign = ContentAlignment.MiddleCenter;
            reportTitle.Font = AppFonts.Create(17F, FontStyle.Bold);
            reportTitle.ForeColor = UiTheme.PrimaryDark;

            Panel tabsHost = new Panel
            {
                Name = "accountingReportTabsHost",
                Dock = DockStyle.Top,
                Height = 72,
                Tag = "UiSurface",
                BackColor = UiTheme.Surface
            };
            reportTabs.Width = 1050;
            reportTabs.Height = 58;
            reportTabs.Top = 8;
            reportTabs.FlowDirection = FlowDirection.RightToLeft;
            reportTabs.WrapContents = true;
            reportTabs.Padding = new Padding(0);
            reportTabs.Name = "accountingReportTabs";
            reportTabs.BackColor = UiTheme.Surface;
            tabsHost.Controls.Add(reportTabs);
            tabsHost.Resize += delegate { LayoutReportTabs(tabsHost); };
            BuildReportTabs();
            CenterInParent(reportTabs);

            TableLayoutPanel filters = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 100,
                ColumnCount = 6,
                RowCount = 2,
                Padding = new Padding(16, 4, 16, 0),
                Name = "accountingReportFilters",
                Tag = "UiSurface",
                BackColor = UiTheme.Surface
            };
            for (int index = 0; index < 6; index++)
                filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666F));
            filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            AddFilter(filters, "من تاريخ", fromDate, 0, 0);
            AddFilter(filters, "إلى تاريخ", toDate, 1, 0);
            AddFilter(filters, "مركز التكلفة", costCenterFrame, 2, 0);
            fromDate.Name = "fromDateFilter";
            toDate.Name = "toDateFilter";
            costCenter.Name = "costCenterFilter";
            branch.Name = "branchFilter";
            level.Name = "levelFilter";
            valuationMethod.Name = "valuationMethodFilter";
            includePreviousBalance.Name = "includePreviousBalance";
            includePreviousBalance.Text = "تضمين الرصيد الافتتاحي";
            includePreviousBalance.Checked = true;
            includePreviousBalance.Dock = DockStyle.Fill;
            includePreviousBalance.TextAlign = ContentAlignment.MiddleRight;
            includePreviousBalance.CheckAlign = ContentAlignment.MiddleRight;
            includePreviousBalance.Font = AppFonts.Create(10F, FontStyle.Regular);
            includePreviousBalance.ForeColor = UiTheme.Text;
            excludeInventoryValue.Name = "excludeInventoryValue";
            excludeInventoryValue.Text = "استثناء المخزون من الأرباح والخسائر";
            excludeInventoryValue.Checked = true;
            excludeInventoryValue.Dock = DockStyle.Fill;
            excludeInventoryValue.TextAlign = ContentAlignment.MiddleRight;
            excludeInventoryValue.CheckAlign = ContentAlignment.MiddleRight;
            excludeInventoryValue.Font = AppFonts.Create(10F, FontStyle.Regular);
            excludeInventoryValue.ForeColor = UiTheme.Text;
            filters.Controls.Add(includePreviousBalance, 0, 1);
            filters.SetColumnSpan(includePreviousBalance, 2);
            filters.Controls.Add(excludeInventoryValue, 2, 1);
            filters.SetColumnSpan(excludeInventoryValue, 3);

            TableLayoutPanel templatesHost = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 54,
                ColumnCount = 5,
                Padding = new Padding(16, 6, 16, 4),
                Name = "accountingReportTemplates",
                Tag = "UiSurface",
                BackColor = UiTheme.Surface
            };
            templatesHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            templatesHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            templatesHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
            templatesHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
            templatesHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76F));
            savedTemplatesFrame.Dock = DockStyle.Fill;
            savedTemplatesFrame.Margin = new Padding(4, 0, 4, 0);
            AntdUI.Button saveTemplateButton = CreateTemplateButton("حفظ قالب", AppIcon.Save, SaveCurrentTemplate);
            AntdUI.Button loadTemplateButton = CreateTemplateButton("تطبيق", AppIcon.Confirm, LoadSelectedTemplate);
            AntdUI.Button customizeButton = CreateTemplateButton("تخصيص الأعمدة", AppIcon.Settings, CustomizeReportColumns);
            AntdUI.Button deleteTemplateButton = CreateTemplateButton("حذف", AppIcon.Delete, DeleteSelectedTemplate);
            saveTemplateButton.Name = "saveAccountingReportTemplate";
            loadTemplateButton.Name = "loadAccountingReportTemplate";
            customizeButton.Name = "customizeAccountingReportColumns";
            deleteTemplateButton.Name = "deleteAccountingReportTemplate";
            saveTemplateButton.Enabled = deleteTemplateButton.Enabled = !previewMode;
            templatesHost.Controls.Add(savedTemplatesFrame, 0, 0);
            templatesHost.Controls.Add(saveTemplateButton, 1, 0);
            templatesHost.Controls.Add(loadTemplateButton, 2, 0);
            templatesHost.Controls.Add(customizeButton, 3, 0);
            templatesHost.Controls.Add(deleteTemplateButton, 4, 0);
            templatesHost.Resize += delegate { LayoutReportTemplates(templatesHost); };

            Panel actionsHost = new Panel
            {
                Name = "accountingReportActionsHost",
                Dock = DockStyle.Bottom,
                Height = 60,
                Tag = "UiSurface",
                BackColor = UiTheme.Surface
            };
            actionsBar.Width = 680;
            actionsBar.Height = 54;
            actionsBar.Top = 3;
            actionsBar.FlowDirection = FlowDirection.RightToLeft;
            actionsBar.Padding = new Padding(0);
            actionsBar.Name = "accountingReportActions";
            actionsBar.BackColor = UiTheme.Surface;
            actionsHost.Controls.Add(actionsBar);
            actionsHost.Resize += delegate { LayoutReportActions(actionsHost); };
            actionsBar.Controls.Add(CreateActionButton("عرض النتيجة", AppIcon.Search, LoadData));
            actionsBar.Controls.Add(CreateActionButton("تصدير Excel", AppIcon.Report, ExportCsv));
            actionsBar.Controls.Add(CreateActionButton("طباعة", AppIcon.Print, PrintReport));
            actionsBar.Controls.Add(CreateActionButton("خروج", AppIcon.Close, delegate { Close(); }));
            CenterInParent(actionsBar);

            Panel divider = new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = UiTheme.Border
            };
            summaryCards.Dock = DockStyle.Top;
            summaryCards.Height = 106;
            summaryCards.FlowDirection = FlowDirection.RightToLeft;
            summaryCards.WrapContents = true;
            summaryCards.Padding = new Padding(8, 10, 8, 6);
            summaryCards.Name = "accountingReportSummary";
            summaryCards.BackColor = UiTheme.SurfaceVariant;
            summaryCards.Visible = false;
            top.Controls.Add(summaryCards);
            top.Controls.Add(divider);

            templateContext.Controls.Add(templateDetails);
            top.Controls.Add(templateContext);
            top.Controls.Add(templatesHost);
            top.Controls.Add(filters);
            top.Controls.Add(tabsHost);
            top.Controls.Add(reportTitle);
            Action updateTopLayout = delegate
            {
                int preferredHeight = tabsHost.Height + filters.Height + templatesHost.Height + divider.Height
                    + (summaryCards.Visible ? summaryCards.Height : 0)
                    + (templateContext.Visible ? templateContext.Height : 0);
                top.Height = Math.Min(preferredHeight, Math.Max(200, ClientSize.Height - actionsHost.Height - 160 - 80));
                top.AutoScrollMinSize = new Size(0, preferredHeight);
            };
            tabsHost.Resize += delegate { updateTopLayout(); };
            filters.Resize += delegate { updateTopLayout(); };
            templatesHost.Resize += delegate { updateTopLayout(); };
            actionsHost.Resize += delegate { updateTopLayout(); };
            summaryCards.VisibleChanged += delegate { updateTopLayout(); };
            templateContext.VisibleChanged += delegate { updateTopLayout(); };
            templateContext.SizeChanged += delegate { updateTopLayout(); };
            summaryCards.ControlAdded += delegate { LayoutReportSummary(); };
            summaryCards.ControlRemoved += delegate { LayoutReportSummary(); };
            summaryCards.SizeChanged += delegate { LayoutReportSummary(); updateTopLayout(); };
            Resize += delegate { updateTopLayout(); };

            ConfigureReportFilters(filters);
            filters.Resize += delegate { ConfigureReportFilters(filters); };
            LayoutReportTabs(tabsHost);
            LayoutReportTemplates(templatesHost);
            LayoutReportActions(actionsHost);
            updateTopLayout();

            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Name = "accountingReportGrid";
            grid.BackgroundColor = UiTheme.Surface;
            grid.BorderStyle = BorderStyle.None;
            grid.RowHeadersVisible = false;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.PrimaryDark;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.Font = AppFonts.Create(9.5F, FontStyle.Bold);
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.DefaultCellStyle.Font = AppFonts.Create(9.5F, FontStyle.Regular);
            grid.AlternatingRowsDefaultCellStyle.BackColor = UiTheme.AlternateRow;
            grid.RowTemplate.Height = 36;
            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");

            Controls.Add(grid);
            Controls.Add(top);
            Controls.Add(actionsHost);
        }

        /// <summary>
        /// The button fills its table cell, and the delete button gets the second style argument.
        /// Its accessible name carries a template suffix at first; ApplyPresentation later replaces
        /// it with the localized caption alone.
        /// </summary>
        private AntdUI.Button CreateTemplateButton(
            string text,
            AppIcon icon,
            Action action)
        {
            AntdUI.Button button = new AntdUI.Button
            {
                Dock = DockStyle.Fill,
                Text = text,
                Margin = new Padding(4, 0, 0, 0),
                Cursor = Cursors.Hand,
                Font = AppFonts.Create(9.5F, FontStyle.Bold),
                AccessibleName = text + " قالب التقرير",
                AccessibleDescription = "إجراء قالب التقرير",
                AccessibleRole = AccessibleRole.PushButton,
                RightToLeft = RightToLeft.Yes,
                IconSvg = OutlinedIcons.Svg(icon, true),
                IconSize = new Size(16, 16),
                IconPosition = TAlignMini.Left
            };
            DesktopComponents.StyleOutlinedFooterAction(button, text == "حذف");
            reportActionCaptions[button] = text;
            button.Click += delegate { action(); };
            return button;
        }

        private void LayoutReportTabs(Panel host)
        {
            // Tabs take 6 across from 980 px and 3 across below that. Example: width 900 gives
            // (900 - 48) / 3 = 284 per tab.
            int width = Math.Max(360, host.ClientSize.Width - 32);
            // The compact layout uses two rows of tabs, so the tabs host grows to fit them.
            bool compact = width < 980;
            int columns = compact ? 3 : 6;
            int width_tab = Math.Max(108, (width - (columns * 16)) / columns);
            foreach (AntdUI.Button button in reportTabs.Controls.OfType<AntdUI.Button>())
            {
                button.Width = width_tab;
                button.Height = 36;
                button.Margin = new Padding(8, 2, 8, 2);
            }
            reportTabs.Width = width;
            // The compact height of 82 fits two rows of 36 px tabs with 2 px top and bottom
            // margins; the host adds 12 to whichever height is chosen.
            reportTabs.Height = compact ? 82 : 44;
            reportTabs.Top = 6;
            host.Height = reportTabs.Height + 12;
            CenterInParent(reportTabs);
        }

        private void LayoutReportActions(Panel host)
        {
            int width = Math.Max(260, host.ClientSize.Width - 36);
            AntdUI.Button[] buttons = actionsBar.Controls.OfType<AntdUI.Button>().ToArray();
            // With fewer than 520 px the four buttons wrap two per row, so the bar grows to 90 px
            // and its host to 98 px.
            bool compact = width < 520;
            int columns = compact ? 2 : Math.Max(1, buttons.Length);
            // Example: width 600 with 4 buttons gives (600 - 40) / 4 = 140; below 520 the buttons
            // go 2 across in two rows.
            int buttonWidth = Math.Max(96, (width - (columns * 10)) / columns);
            foreach (AntdUI.Button button in buttons)
            {
                button.Width = buttonWidth;
                button.Height = 44;
                button.Margin = new Padding(5, 0, 5, 0);
            }
            actionsBar.Width = width;
            actionsBar.Height = compact ? 90 : 48;
            actionsBar.Top = 4;
            host.Height = compact ? 98 : 60;
            CenterInParent(actionsBar);
        }

        private void LayoutReportTemplates(TableLayoutPanel host)
        {
            bool veryCompact = host.ClientSize.Width < 700;
            bool compact = host.ClientSize.Width < 980;
            host.SuspendLayout();
            host.ColumnStyles.Clear();
            host.RowStyles.Clear();
            // Margins are reset every time, because the three layouts reuse the same buttons and
            // only move them between cells.
            host.Controls.OfType<AntdUI.Button>().ToList().ForEach(button =>
                button.Margin = new Padding(4, 0, 0, 0));
            // Under 700 px the buttons go two per row beneath the selector; under 980 px four sit
            // in one row beneath it.
            if (veryCompact)
            {
                host.Height = 144;
                host.ColumnCount = 2;
                host.RowCount = 3;
                host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                host.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                host.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                host.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                host.SetCellPosition(savedTemplatesFrame, new TableLayoutPanelCellPosition(0, 0));
                host.SetColumnSpan(savedTemplatesFrame, 2);
                // Buttons come in the order they were added (save, apply, customize, delete).
                // Example: customize has index 2, so it goes to column 0, row 2.
                AntdUI.Button[] buttons = host.Controls.OfType<AntdUI.Button>().ToArray();
                for (int index = 0; index < buttons.Length; index++)
                {
                    host.SetCellPosition(buttons[index],
                        new TableLayoutPanelCellPosition(index % 2, 1 + (index / 2)));
                    host.SetColumnSpan(buttons[index], 1);
                }
            }
            else if (compact)
            {
                host.Height = 104;
                host.ColumnCount = 4;
                host.RowCount = 2;
                for (int index = 0; index < 4; index++)
                    host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
                host.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                host.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
                host.SetCellPosition(savedTemplatesFrame, new TableLayoutPanelCellPosition(0, 0));
                host.SetColumnSpan(savedTemplatesFrame, 4);
                AntdUI.Button[] buttons = host.Controls.OfType<AntdUI.Button>().ToArray();
                for (int index = 0; index < buttons.Length; index++)
                {
                    host.SetCellPosition(buttons[index],
                        new TableLayoutPanelCellPosition(index, 1));
                    host.SetColumnSpan(buttons[index], 1);
                }
            }
            else
            {
                // The wide layout puts the selector in a stretching first column, followed by the
                // four buttons in fixed columns of 120, 98, 150 and 90 px.
                host.Height = 54;
                host.ColumnCount = 5;
                host.RowCount = 1;
                host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
                host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98F));
                host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
                host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
                host.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                host.SetCellPosition(savedTemplatesFrame, new TableLayoutPanelCellPosition(0, 0));
                host.SetColumnSpan(savedTemplatesFrame, 1);
                AntdUI.Button[] buttons = host.Controls.OfType<AntdUI.Button>().ToArray();
                for (int index = 0; index < buttons.Length; index++)
                {
                    host.SetCellPosition(buttons[index],
                        new TableLayoutPanelCellPosition(index + 1, 0));
                    host.SetColumnSpan(buttons[index], 1);
                }
            }
            host.ResumeLayout(true);
        }

        /// <summary>
        /// Shows only the filters the active report uses and rebuilds the grid to fit. Examples:
        /// the trial balance gets 2 columns and one row at 86 px; the balance sheet gets from and
        /// to dates plus a second row where previous balance spans both columns, 130 px; cost
        /// centres get 3 columns and one row.
        /// </summary>
        private void ConfigureReportFilters(TableLayoutPanel filters)
        {
            if (filters == null
                || fromDate.Parent == null
                || toDate.Parent == null
                || costCenterFrame.Parent == null)
            {
                return;
            }
            bool showFromDate = activeReport != "TrialBalance";
            bool showCostCenter = activeReport == "CostCenters";
            bool showPreviousBalance = activeReport == "BalanceSheet"
                || activeReport == "ProfitLoss";
            bool showInventoryOption = activeReport == "ProfitLoss";
            fromDate.Parent.Visible = showFromDate;
            costCenterFrame.Parent.Visible = showCostCenter;
            costCenter.Enabled = showCostCenter;
            includePreviousBalance.Visible = showPreviousBalance;
            excludeInventoryValue.Visible = showInventoryOption;
            toDate.Parent.Controls.OfType<Label>().Single().Text =
                Localize(showFromDate ? "إلى تاريخ" : "حتى تاريخ");
            List<Control> visibleControls = new List<Control>();
            if (showFromDate) visibleControls.Add(fromDate.Parent);
            visibleControls.Add(toDate.Parent);
            if (showCostCenter) visibleControls.Add(costCenterFrame.Parent);
            // At least two columns are kept, so the trial balance's single to-date picker does not
            // stretch across the full width.
            int columns = Math.Max(2, visibleControls.Count);
            filters.SuspendLayout();
            filters.ColumnCount = columns;
            filters.RowCount = showPreviousBalance ? 2 : 1;
            filters.ColumnStyles.Clear();
            for (int index = 0; index < columns; index++)
                filters.ColumnStyles.Add(new ColumnStyle(
                    SizeType.Percent,
                    100F / columns));
            filters.RowStyles.Clear();
            filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
            if (showPreviousBalance)
                filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            // The panel height is set by hand because the rows have absolute heights and the panel
            // does not size itself.
            filters.Height = filters.Padding.Vertical
                + 82 + (showPreviousBalance ? 44 : 0);
            for (int index = 0; index < visibleControls.Count; index++)
            {
                filters.SetCellPosition(
                    visibleControls[index],
                    new TableLayoutPanelCellPosition(index, 0));
                filters.SetColumnSpan(visibleControls[index], 1);
            }
            // Mono's TableLayout also places hidden controls; the designer's three-column span of
            // the hidden inventory option does not fit a two- or three-column grid there.
            filters.SetColumnSpan(excludeInventoryValue, 1);
            if (showPreviousBalance)
            {
                filters.SetCellPosition(
                    includePreviousBalance,
                    new TableLayoutPanelCellPosition(0, 1));
                filters.SetColumnSpan(
                    includePreviousBalance,
                    showInventoryOption ? 1 : columns);
                filters.SetCellPosition(
                    excludeInventoryValue,
                    new TableLayoutPanelCellPosition(1, 1));
                filters.SetColumnSpan(excludeInventoryValue, 1);
            }
            filters.ResumeLayout(true);
        }

        private void LayoutReportSummary()
        {
            // The flag stops re-entry, because setting Height raises SizeChanged, which calls this
            // method again.
            if (layingOutReportSummary
                || summaryCards.ClientSize.Width <= 0
                || summaryCards.Controls.Count == 0)
            {
                return;
            }
            layingOutReportSummary = true;
            summaryCards.SuspendLayout();
            try
            {
                // Sizes scale from 96 DPI. Example: at 144 DPI scale is 1.5, so the gap is 15 and
                // the card minimum is 360.
                float scale = ControlDpi.Of(this) / 96F;
                int gap = Math.Max(1, (int)Math.Round(10F * scale));
                int available = Math.Max(
                    1,
                    summaryCards.ClientSize.Width
                        - summaryCards.Padding.Horizontal);
                // In right-to-left layout the left padding is subtracted a second time, giving
                // extra room on that side.
                if (!templateLeftToRight)
                {
                    available = Math.Max(
                        1,
                        available - summaryCards.Padding.Left);
                }
                int cardMinimum = Math.Max(
                    1,
                    (int)Math.Round(240F * scale));
                // Columns never exceed the number of cards. Example: available 1000 with minimum
                // 240 and gap 10 fits 4 columns, so 5 cards take 2 rows.
                int columns = Math.Min(
                    summaryCards.Controls.Count,
                    Math.Max(1, available / (cardMinimum + gap)));
                // Example: available 1000 with 4 columns gives cards (1000 / 4) - 10 = 240 px
                // wide.
                int cardWidth = Math.Max(1, (available / columns) - gap);
                int cardHeight = Math.Max(106, (int)Math.Round(106F * scale));
                summaryCards.BackColor = UiTheme.Surface;
                summaryCards.FlowDirection = templateLeftToRight
                    ? FlowDirection.LeftToRight
                    : FlowDirection.RightToLeft;
                summaryCards.RightToLeft = RightToLeft.No;
                foreach (AntdUI.Panel card in summaryCards.Controls.OfType<AntdUI.Panel>())
                {
                    card.RightToLeft = RightToLeft.No;
                    card.Size = new Size(cardWidth, cardHeight);
                    card.Margin = new Padding(gap / 2);
                    card.Padding = new Padding(Math.Max(8,
                        (int)Math.Round(14F * scale)));
                    Label title = card.Controls["accountingReportSummaryTitle"] as Label;
                    Label value = card.Controls["accountingReportSummaryValue"] as Label;
                    if (title != null)
                    {
                        title.Height = Math.Max(24, (int)Math.Round(24F * scale));
                        title.RightToLeft = RightToLeft.No;
                        title.TextAlign = templateLeftToRight
                            ? ContentAlignment.MiddleLeft
                            : ContentAlignment.MiddleRight;
                    }
                    if (value != null)
                    {
                        value.RightToLeft = RightToLeft.No;
                        value.TextAlign = ContentAlignment.MiddleCenter;
                    }
                }
                // Rows round up. Example: 5 cards in 4 columns take 2 rows, giving 16 + 2 × (106 +
                // 10) = 248 px at 96 DPI.
                int rows = (summaryCards.Controls.Count + columns - 1) / columns;
                int requiredHeight = summaryCards.Padding.Vertical
                    + (rows * (cardHeight + gap));
                if (summaryCards.Height != requiredHeight)
                    summaryCards.Height = requiredHeight;
            }
            finally
            {
                summaryCards.ResumeLayout(true);
                layingOutReportSummary = false;
            }
        }

        /// <summary>
        /// Preview forms skip all of this. Otherwise the cost-centre selector, the output buttons
        /// and the template buttons start disabled until options load. Picker text, cost-centre
        /// selection and the two option boxes are all treated as filter edits.
        /// </summary>
        private void AttachReportReadLifetime()
        {
            if (previewMode)
                return;
            costCenter.Enabled = false;
            SetReportOutputReady(false);
            SetReportTemplateReady(false);
            fromDate.TextChanged += delegate { InvalidateReportFilters(); };
            toDate.TextChanged += delegate { InvalidateReportFilters(); };
            costCenter.SelectedIndexChanged += delegate { InvalidateReportFilters(); };
            includePreviousBalance.CheckedChanged += delegate { InvalidateReportFilters(); };
            excludeInventoryValue.CheckedChanged += delegate { InvalidateReportFilters(); };
            // When the user session changes, everything tied to the old user is dropped: the
            // running read, the cost centres, the templates, the print and column settings and the
            // result. The flag keeps the combo clears from raising filter invalidation.
            UiSessionSubscription.Attach(this, delegate
            {
                CancelReportRead();
                reportsReadSession = null;
                reportOptionsReady = false;
                bindingReportFilters = true;
                try
                {
                    costCenter.Items.Clear();
                    costCenter.Enabled = false;
                    savedTemplates.Items.Clear();
                    savedTemplateChoices.Clear();
                }
                finally
                {
                    bindingReportFilters = false;
                }
                currentPrintOptions = null;
                activeVisibleColumns = null;
                activeColumnOrder = null;
                templateDetails.Clear();
                templateContext.Visible = false;
                templateContext.Height = 0;
                ClearReportResult();
                SetReportTemplateReady(false);
                UiTheme.SetFormStatus(this, Localize("تغيرت جلسة المستخدم؛ أعد تحميل التقرير."), false);
            });
            // The result table belongs to the form and is disposed with it, after any read still
            // in progress has been cancelled.
            Disposed += delegate
            {
                CancelReportRead();
                if (currentTable != null)
                    currentTable.Dispose();
                currentTable = null;
            };
        }

        /// <summary>
        /// Called before every load, by filter edits, on a user session change and on disposal.
        /// </summary>
        private void CancelReportRead()
        {
            // Bumping the generation invalidates every in-flight load even when no token source
            // exists, because the load methods compare their captured generation after each await.
            reportLoadGeneration++;
            // The field is cleared before Cancel so a continuation that runs during cancellation
            // cannot find and dispose the same source a second time.
            CancellationTokenSource cancellation = reportCancellation;
            reportCancellation = null;
            if (cancellation != null)
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Output buttons are disabled before loadedRequest is cleared, so no output action can
        /// pass EnsureReportOutputCurrent until the next successful load.
        /// </summary>
        private void ClearReportResult()
        {
            SetReportOutputReady(false);
            loadedRequest = null;
            DataTable oldTable = currentTable;
            currentTable = null;
            // The grid's data source is detached before the table is disposed, so the grid never
            // holds a disposed table.
            grid.DataSource = null;
            if (oldTable != null)
                oldTable.Dispose();
            // With no loaded request, the title and accessible text fall back to the active
            // report's title, and RenderSummary with a null table hides the cards.
            grid.AccessibleDescription = GetReportTitle();
            reportTitle.Text = GetReportTitle();
            RenderSummary();
        }

        /// <summary>
        /// Any filter change drops the shown result, so export and print can never act on data that
        /// no longer matches the filters.
        /// </summary>
        private void InvalidateReportFilters()
        {
            // Programmatic rebinding sets bindingReportFilters so that it does not count as a user
            // edit.
            if (previewMode || bindingReportFilters)
                return;
            CancelReportRead();
            ClearReportResult();
            UiTheme.SetFormStatus(this, Localize("تغيرت المرشحات؛ أعد عرض التقرير."), null);
        }

        /// <summary>
        /// Finds export and print by the names CreateActionButton gives them; in preview both stay
        /// disabled whatever ready is.
        /// </summary>
        private void SetReportOutputReady(bool ready)
        {
            foreach (AntdUI.Button button in actionsBar.Controls.OfType<AntdUI.Button>())
            {
                if (button.Name == "accountingReportExport" || button.Name == "accountingReportPrint")
                    button.Enabled = ready && !previewMode;
            }
        }

        /// <summary>
        /// The template buttons are locals of InitializeComponent, so they are found by name
        /// anywhere in the form. Customize is gated together with save, apply and delete.
        /// </summary>
        private void SetReportTemplateReady(bool ready)
        {
            string[] names =
            {
                "saveAccountingReportTemplate", "loadAccountingReportTemplate",
                "customizeAccountingReportColumns", "deleteAccountingReportTemplate"
            };
            foreach (string name in names)
            foreach (Control control in Controls.Find(name, true))
                control.Enabled = ready && !previewMode;
        }

        /// <summary>
        /// Logs the failure under a key tagged with the operation and appends the string returned
        /// by the log call to the status text.
        /// </summary>
        private void ReportReadIssue(Exception error, string operation)
        {
            string reference = AppDiagnostics.Log("AccountingReports:" + operation, error);
            UiTheme.SetFormStatus(
                this,
                Localize("تعذر تحميل التقرير؛ أعد المحاولة.") + " " + reference,
                false);
        }

        /// <summary>
        /// Returns true only after cost centres are bound for a session checked both before and
        /// after the await; LoadDataAsync abandons its row load on false. Starting it cancels any
        /// running read, clears the shown result, and disables templates and the cost-centre
        /// selector until binding succeeds.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> LoadReportOptionsAsync()
        {
            if (previewMode)
                return false;
            CancelReportRead();
            ClearReportResult();
            reportOptionsReady = false;
            costCenter.Enabled = false;
            SetReportTemplateReady(false);
            // Captured after CancelReportRead has bumped the counter, so only a later cancel,
            // filter edit, session change or close can make this load stale.
            int generation = reportLoadGeneration;
            CancellationTokenSource cancellation = new CancellationTokenSource();
            reportCancellation = cancellation;
            try
            {
                AccountingReportsReadSession session = reportsSessionFactory();
                session.EnsureContext();
                // Published before the await so the context checks see this session. If the load
                // later fails, the field keeps it while reportOptionsReady stays false.
                reportsReadSession = session;
                UiTheme.SetFormStatus(this, Localize("جار تحميل خيارات التقرير..."), null);
                IReadOnlyList<CostCenterLookupRow> rows = await session
                    .LoadCostCentersAsync(cancellation.Token)
                    .ConfigureAwait(true);
                // The disposal and generation checks come before touching any control, so a load
                // that finished after the form closed or after a newer request began leaves the
                // screen alone.
                if (IsDisposed || Disposing || generation != reportLoadGeneration)
                    return false;
                // The session context is rechecked after the await because the user session may
                // have changed while the cost centres were loading.
                session.EnsureContext();
                // The flag keeps Items.Clear and the SelectedIndex change from raising
                // InvalidateReportFilters, which would cancel this load and wipe the result.
                bindingReportFilters = true;
                try
                {
                    costCenter.Items.Clear();
                    costCenter.Items.Add("الكل");
                    foreach (CostCenterLookupRow row in rows)
                        costCenter.Items.Add(row.Id + " - " + row.Name);
                    costCenter.SelectedIndex = 0;
                }
                finally
                {
                    bindingReportFilters = false;
                }
                reportOptionsReady = true;
                costCenter.Enabled = true;
                // Templates are listed again for the session just bound before the template
                // buttons are enabled.
                RefreshSavedTemplates();
                SetReportTemplateReady(true);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Only the newest live request may report its failure; an older load that fails
                // late must not clear options that a newer load has already bound.
                if (!IsDisposed && !Disposing && generation == reportLoadGeneration)
                {
                    bindingReportFilters = true;
                    try { costCenter.Items.Clear(); }
                    finally { bindingReportFilters = false; }
                    reportOptionsReady = false;
                    costCenter.Enabled = false;
                    SetReportTemplateReady(false);
                    ReportReadIssue(ex, "options");
                }
                return false;
            }
        }

        internal async System.Threading.Tasks.Task LoadDataAsync()
        {
            if (previewMode)
                return;
            // Dates are validated before any session work, so an invalid date never starts an
            // options load and the message reaches the status bar at once.
            try { CaptureReportRequest(); }
            catch (ArgumentException ex)
            {
                // An invalid date also cancels any running read and clears the shown rows, so an
                // old result never stays on screen under filters that cannot be sent.
                CancelReportRead();
                ClearReportResult();
                UiTheme.SetFormStatus(this, ex.Message, false);
                return;
            }
            // Options are loaded, or reloaded, whenever they are missing or the session has gone
            // stale; if that fails the row load is abandoned.
            if (!reportOptionsReady || reportsReadSession == null || !reportsReadSession.IsCurrent)
            {
                if (!await LoadReportOptionsAsync().ConfigureAwait(true))
                    return;
            }
            // The options load above also bumps the generation, so the generation for this row
            // load is captured only after it has finished.
            CancelReportRead();
            ClearReportResult();
            int generation = reportLoadGeneration;
            CancellationTokenSource cancellation = new CancellationTokenSource();
            reportCancellation = cancellation;
            try
            {
                // The request is captured again here because the options await can run long enough
                // for the filters to change.
                AccountingReportReadRequest request = CaptureReportRequest();
                // Uses the session the options load just set, and asks it to confirm its context
                // again both before and after the row read.
                AccountingReportsReadSession session = reportsReadSession;
                session.EnsureContext();
                UiTheme.SetFormStatus(this, Localize("جار تحميل التقرير..."), null);
                OperationalReportResult result = await session
                    .LoadAsync(request, cancellation.Token)
                    .ConfigureAwait(true);
                if (IsDisposed || Disposing || generation != reportLoadGeneration)
                    return;
                session.EnsureContext();
                // The result is converted to the table the grid, summary, export and print all
                // read.
                currentTable = AccountingReportsPresentation.ToTable(result);
                // loadedRequest is set before the metadata is presented, because the title and
                // period are then read from the request rather than from the live pickers.
                loadedRequest = request;
                PresentLoadedReportMetadata();
                BindReportTable(currentTable);
                RenderSummary();
                // Export and print are enabled only when at least one row came back; an empty
                // report still shows its summary cards.
                SetReportOutputReady(currentTable.Rows.Count > 0);
                UiTheme.SetFormStatus(
                    this,
                    Localize("تم تحميل التقرير.") + " " + currentTable.Rows.Count.ToString(),
                    true);
            }
            catch (OperationCanceledException)
            {
                // A newer request owns the up-to-date visible state.
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing && generation == reportLoadGeneration)
                {
                    ClearReportResult();
                    // Only the newest live load clears the screen and reports its failure; older
                    // failures are ignored.
                    ReportReadIssue(ex, "rows");
                }
            }
        }

        /// <summary>
        /// Save, apply and delete run only while options are bound for the current session;
        /// otherwise a status message asks for a reload. In preview it returns false without a
        /// message.
        /// </summary>
        private bool EnsureReportTemplateContext()
        {
            if (!previewMode
                && reportOptionsReady
                && reportsReadSession != null
                && reportsReadSession.IsCurrent)
                return true;
            if (!previewMode)
                UiTheme.SetFormStatus(
                    this,
                    Localize("أعد تحميل خيارات التقرير قبل متابعة العملية."),
                    false);
            return false;
        }

        /// <summary>
        /// Output may act only when a request is loaded, the session is still current and the table
        /// has at least one row.
        /// </summary>
        private bool EnsureReportOutputCurrent()
        {
            if (!previewMode
                && loadedRequest != null
                && reportsReadSession != null
                && reportsReadSession.IsCurrent
                && currentTable != null
                && currentTable.Rows.Count > 0)
                return true;
            if (!previewMode)
            {
                // A stale or missing session clears the result here, so a failed output check also
                // drops data that no longer belongs to the signed-in context.
                if (reportsReadSession == null || !reportsReadSession.IsCurrent)
                    ClearReportResult();
                UiTheme.SetFormStatus(
                    this,
                    Localize("لا توجد بيانات صالحة للطباعة أو التصدير؛ أعد عرض التقرير."),
                    false);
            }
            return false;
        }

        /// <summary>
        /// Compares by reference, so a newer session object from another options load counts as a
        /// different context even if it is current. A mismatch posts a status message.
        /// </summary>
        private bool SameReportOperationContext(AccountingReportsReadSession session)
        {
            bool current = ReferenceEquals(session, reportsReadSession)
                && session != null
                && session.IsCurrent;
            if (!current)
                UiTheme.SetFormStatus(this, Localize("تغير سياق العملية؛ أعد المحاولة."), false);
            return current;
        }

        private bool SameReportOutputContext(
            AccountingReportsReadSession session,
            AccountingReportReadRequest request)
        {
            // Captured session and request are compared by reference: a reload, even with
            // identical filters, produces a new request object and makes an earlier export or
            // print stale.
            return SameReportOperationContext(session)
                && ReferenceEquals(request, loadedRequest)
                && EnsureReportOutputCurrent();
        }
    }
}
