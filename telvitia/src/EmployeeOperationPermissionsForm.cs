/*
 * Shows one employee's permission overrides in a grid, one row per delegable screen and one per
 * operation, and saves them through the employee permission service. Each row lists the role
 * default, an override choice (default, allow or deny) and the effective result. On load it checks
 * that the current user may manage detailed permissions, reads a snapshot and fills the rows. The
 * saved choices are then captured as a baseline. Each change in the override column updates the
 * effective cell and compares the grid with that baseline, which enables Save and drives the
 * confirmation shown on close. Rows keep their Arabic source text and permission key in Tags, so
 * the text can be re-localized when the direction changes and the search can match either form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AntdUI;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    internal sealed class EmployeeOperationPermissionsForm : Form
    {
        /// <summary>
        /// These three codes are both the stored values of the Override combo column (its
        /// ValueMember) and the keys passed to Localize. Comparisons elsewhere use them ordinally,
        /// so they must stay the same whatever the display language.
        /// </summary>
        private const string DefaultChoice = "افتراضي حسب الدور";
        private const string AllowChoice = "سماح";
        private const string DenyChoice = "منع";
        /// <summary>
        /// Shown as the status whenever the grid is editable and matches the saved baseline.
        /// </summary>
        private const string EditHint =
            "اختر التجاوزات المطلوبة ثم احفظ. تُراجع عند المحاولة التالية، وقد يتأخر التحديث حتى خمس ثوانٍ.";

        /// <summary>
        /// Trimmed in the constructor; a null id or name becomes an empty string.
        /// </summary>
        private readonly string employeeId;
        private readonly string employeeName;
        /// <summary>
        /// In preview mode Save is disabled, loading is skipped and the close handler never asks
        /// about unsaved changes.
        /// </summary>
        private readonly bool previewMode;
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox search = new TextBox { Name = "permissionsSearch", MaxLength = 200, TabIndex = 0 };
        private readonly AntdUI.Panel searchFrame;
        private readonly Label searchCaption = new Label();
        private readonly Label status = new Label();
        private readonly AntdUI.Button saveButton = new AccessibleAntdButton();
        private readonly AntdUI.Button closeButton = new AccessibleAntdButton();
        /// <summary>
        /// Decides whether Localize translates. It starts from UiDirection.IsLeftToRight and is
        /// replaced by each ApplyPresentation call.
        /// </summary>
        private bool leftToRight;
        /// <summary>
        /// These keep the last status in its Arabic source form so ApplyPresentation can render it
        /// again in the new language. A null statusValues means plain text rather than a template.
        /// </summary>
        private string statusArabic;
        private object[] statusValues;
        private bool? statusSuccess;
        /// <summary>
        /// Becomes true only after LoadPermissions has filled rows for a non-manager employee. It
        /// is reset to false if loading throws.
        /// </summary>
        private bool permissionsEditable;
        /// <summary>
        /// Baseline of non-default choices as last loaded or saved. While it is null,
        /// HasPendingChanges reports false.
        /// </summary>
        private Dictionary<string, bool> savedOverrides;

        /// <summary>
        /// Resolved from ApplicationServices on every access, not cached in the form.
        /// </summary>
        private PharmacyManagement.Application.IEmployeePermissionService Service =>
            ApplicationServices.EmployeePermissions;

        public EmployeeOperationPermissionsForm(string employeeId, string employeeName)
            : this(employeeId, employeeName, false)
        {
        }

        internal EmployeeOperationPermissionsForm(string employeeId, string employeeName, bool previewMode)
        {
            this.employeeId = employeeId?.Trim() ?? string.Empty;
            this.employeeName = employeeName?.Trim() ?? string.Empty;
            this.previewMode = previewMode;
            leftToRight = UiDirection.IsLeftToRight;

            Text = "صلاحيات الشاشات والعمليات";
            Name = nameof(EmployeeOperationPermissionsForm);
            Size = new Size(860, 630);
            MinimumSize = new Size(620, 500);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            BackColor = UiTheme.Background;
            Font = AppFonts.Create(9.5F);
            KeyPreview = true;
            // The frame has to exist before BuildLayout, which docks it into the search bar.
            searchFrame = DesktopComponents.NativeTextFrame(search, "permissionsSearchFrame", false);
            BuildLayout();
            // On resize the header is laid out again and the RoleDefault column is shown or hidden
            // according to the grid width.
            Resize += (sender, args) =>
            {
                LayoutHeader();
                LayoutPermissionColumns();
            };
            UiTheme.Apply(this);
            StartPosition = FormStartPosition.CenterParent;
            StyleShell();
            DesktopComponents.StyleOutlinedFooterAction(saveButton, false);
            DesktopComponents.StyleOutlinedFooterAction(closeButton, false);
            // On every keystroke the content direction is reapplied to the typed text before the
            // rows are filtered again.
            search.TextChanged += (sender, args) =>
            {
                UiDirection.ApplyContentDirection(search, leftToRight);
                ApplyFilter();
            };
            KeyDown += (_, args) =>
            {
                // KeyPreview makes Ctrl+F reach this handler even when a child control has focus.
                // Suppressing the key press keeps the F out of that control.
                if (args.Control && args.KeyCode == Keys.F)
                {
                    search.Focus();
                    search.SelectAll();
                    args.Handled = args.SuppressKeyPress = true;
                }
            };
            // This runs after the layout and handlers exist because it finds controls by name and
            // calls ApplyFilter.
            ApplyPresentation(leftToRight);
            FormClosing += (_, args) =>
            {
                // Outside preview mode, a close with unsaved changes asks the user. Declining
                // cancels the close.
                if (!previewMode && !ConfirmPendingChanges(() => UnsavedChangesDialog.ConfirmDiscard(
                    this, leftToRight)))
                {
                    args.Cancel = true;
                }
            };
            if (previewMode)
            {
                saveButton.Enabled = false;
                // Preview uses the Cashier role with an empty override map, so every row shows the
                // default choice and the role's own result.
                PopulateRows("Cashier", new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase));
                SetStatus("معاينة تخطيط فقط؛ الحفظ غير متاح.");
            }
            else
            {
                // Deferred to Load so the authorization check and the service call run when the
                // form loads, not while it is being constructed.
                Load += (sender, args) => LoadPermissions();
            }
            // In normal mode the baseline is still null and editing is off here, so Save starts
            // disabled and the status is left alone.
            RefreshEditState();
        }

        /// <summary>
        /// Left-to-right looks the Arabic text up in the catalog; right-to-left returns it
        /// unchanged.
        /// </summary>
        private string Localize(string arabicText) => leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;

        private void SetStatus(string arabicText, bool? success = null)
        {
            statusArabic = arabicText;
            statusValues = null;
            statusSuccess = success;
            UiTheme.SetStatus(status, Localize(arabicText), success);
        }

        private void SetStatusFormat(string template, bool? success, params object[] values)
        {
            statusArabic = template;
            statusValues = (object[])values.Clone();
            statusSuccess = success;
            UiTheme.SetStatus(status, UiLanguageCatalog.Format(leftToRight, template, statusValues), success);
        }

        /// <summary>
        /// Rebuilds every visible text from the stored Arabic sources for the chosen direction. The
        /// combo data source is replaced with newly localized choices, but their Codes are
        /// unchanged, so existing cell values stay valid.
        /// </summary>
        internal void ApplyPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            Text = Localize("صلاحيات الشاشات والعمليات");
            ((Label)Controls.Find("permissionsTitle", true)[0]).Text = Localize("صلاحيات الشاشات والعمليات");
            ((Label)Controls.Find("permissionsSubtitle", true)[0]).Text = Localize("إدارة صلاحيات الشاشات والعمليات");
            var identityLabel = (Label)Controls.Find("permissionsEmployeeIdentity", true)[0];
            identityLabel.Text = Localize("الموظف:") + " " + employeeName;
            identityLabel.AccessibleName = identityLabel.Text;
            grid.Columns["Operation"].HeaderText = Localize("الشاشة أو العملية");
            grid.Columns["RoleDefault"].HeaderText = Localize("الدور");
            grid.Columns["Override"].HeaderText = Localize("تجاوز للموظف");
            grid.Columns["Effective"].HeaderText = Localize("النتيجة الفعلية");
            grid.Columns["Operation"].DefaultCellStyle.Alignment = leftToRight
                ? DataGridViewContentAlignment.MiddleLeft
                : DataGridViewContentAlignment.MiddleRight;
            grid.Columns["Operation"].HeaderCell.Style.Alignment = leftToRight
                ? DataGridViewContentAlignment.MiddleLeft
                : DataGridViewContentAlignment.MiddleRight;
            ((DataGridViewComboBoxColumn)grid.Columns["Override"]).DataSource = new[]
            {
                new PermissionChoice { Code = DefaultChoice, Text = Localize(DefaultChoice) },
                new PermissionChoice { Code = AllowChoice, Text = Localize(AllowChoice) },
                new PermissionChoice { Code = DenyChoice, Text = Localize(DenyChoice) }
            };
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Screen rows carry the screen prefix in their Tag. The prefix and the screen name
                // are translated separately, the same way PopulateRows built the displayed text.
                if (row.Cells["Operation"].Tag is string arabicText)
                {
                    row.Cells["Operation"].Value = arabicText.StartsWith("شاشة: ", StringComparison.Ordinal)
                    ? Localize("شاشة:") + " " + Localize(arabicText.Substring("شاشة: ".Length))
                    : Localize(arabicText);
                }
                row.Cells["Operation"].ToolTipText = Convert.ToString(row.Cells["Operation"].Value);
                // The bool in the RoleDefault Tag is the source of truth, so its text can be
                // regenerated in any language.
                if (row.Cells["RoleDefault"].Tag is bool roleAllowed)
                    row.Cells["RoleDefault"].Value = Localize(roleAllowed ? "مسموح" : "غير مسموح");
                UpdateEffectiveCell(row);
            }
            grid.AccessibleName = Localize("جدول تجاوزات صلاحيات الشاشات والعمليات");
            status.AccessibleName = Localize("حالة صلاحيات الشاشات والعمليات");
            saveButton.Text = Localize("حفظ الصلاحيات");
            saveButton.AccessibleName = Localize("حفظ صلاحيات الشاشات والعمليات");
            closeButton.Text = Localize("إغلاق");
            closeButton.AccessibleName = Localize("إغلاق صلاحيات الشاشات والعمليات");
            // StyleShell runs after UiDirection.Apply so that its own RightToLeft and
            // flow-direction settings for the action bar are the ones that remain.
            UiDirection.Apply(this, leftToRight);
            saveButton.IconPosition = leftToRight ? TAlignMini.Right : TAlignMini.Left;
            StyleShell();
            search.AccessibleName = leftToRight ? "Find a screen or operation permission" : "بحث عن صلاحية شاشة أو عملية";
            searchCaption.Dock = leftToRight ? DockStyle.Left : DockStyle.Right;
            UiDirection.ApplyContentDirection(search, leftToRight);
            DesktopComponents.StyleNativeTextFrame(searchFrame, search);
            // Filtering again refreshes the localized visible/total caption and re-matches the
            // query against the re-localized row text.
            ApplyFilter();
            LayoutPermissionColumns();

            // Restores the last status in the new language; nothing is shown if no status has been
            // set yet.
            if (statusArabic != null)
                UiTheme.SetStatus(status, statusValues is null
                    ? Localize(statusArabic)
                    : UiLanguageCatalog.Format(leftToRight, statusArabic, statusValues), statusSuccess);
        }

        /// <summary>
        /// Called from both the constructor and ApplyPresentation, so every setting here depends
        /// only on the theme and the current leftToRight.
        /// </summary>
        private void StyleShell()
        {
            var header = (Panel)Controls.Find("permissionsHeader", true)[0];
            var title = (Label)Controls.Find("permissionsTitle", true)[0];
            var subtitle = (Label)Controls.Find("permissionsSubtitle", true)[0];
            var actions = (FlowLayoutPanel)Controls.Find("permissionsActions", true)[0];
            header.BackColor = UiTheme.Surface;
            ((Panel)Controls.Find("permissionsSearchBar", true)[0]).BackColor = UiTheme.Surface;
            searchCaption.BackColor = UiTheme.Surface;
            searchCaption.ForeColor = UiTheme.MutedText;
            status.BorderStyle = BorderStyle.None;
            title.ForeColor = UiTheme.Text;
            subtitle.ForeColor = UiTheme.MutedText;
            actions.BackColor = UiTheme.Background;
            // With RightToLeft turned off, only FlowDirection orders the buttons. Right-to-left
            // puts Save, which was added first, at the right edge.
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.PrimaryDark;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
            AntdThemeAdapter.Apply((AntdUI.Panel)Controls.Find("permissionsCard", true)[0]);
            closeButton.IconPosition = leftToRight ? TAlignMini.Right : TAlignMini.Left;
            LayoutHeader();
            LayoutPermissionColumns();
        }

        private void LayoutPermissionColumns()
        {
            // Returns early while the grid has no RoleDefault column.
            if (!grid.Columns.Contains("RoleDefault")) return;

            // The role column is hidden below 690 pixels of grid client width. For example, a
            // width of 700 shows it and 680 hides it.
            grid.Columns["RoleDefault"].Visible = grid.ClientSize.Width >= 690;
        }

        private void LayoutHeader()
        {
            if (Controls.Find("permissionsHeader", true).FirstOrDefault() is Panel header)
                ScreenChrome.Relayout(header);
        }

        private void BuildLayout()
        {
            var header = new Panel { Name = "permissionsHeader", Dock = DockStyle.Top, Height = 86, Padding = new Padding(22, 12, 22, 10) };
            var title = new Label { Name = "permissionsTitle", Dock = DockStyle.Top, Height = 34, Text = Localize("صلاحيات الشاشات والعمليات"), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = false, Font = AppFonts.Create(16F, FontStyle.Bold) };
            var subtitle = new Label { Name = "permissionsSubtitle", Dock = DockStyle.Fill, Text = Localize("إدارة صلاحيات الشاشات والعمليات"), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = false };
            // WinForms docks the most recently added control first. Adding the Fill subtitle
            // before the Top title lets the subtitle take only the space the title leaves.
            header.Controls.Add(subtitle); header.Controls.Add(title);

            // Body fills the form between the header and the action bar, which are docked later in
            // the construction order.
            var body = new Panel { Name = "permissionsBody", Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 18), BackColor = UiTheme.Background };
            var card = DesktopComponents.Card("permissionsCard");
            card.Dock = DockStyle.Fill; card.Padding = new Padding(18);
            ConfigureGrid();

            status.Name = "permissionsStatus"; status.Dock = DockStyle.Bottom; status.Height = 38; status.Padding = new Padding(8, 0, 8, 0);
            status.TextAlign = ContentAlignment.MiddleRight; status.AutoEllipsis = true; status.AccessibleName = "حالة صلاحيات الشاشات والعمليات";
            var actions = new FlowLayoutPanel { Name = "permissionsActions", Dock = DockStyle.Bottom, Height = 70, FlowDirection = UiDirection.IsLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(24, 13, 24, 0), BackColor = UiTheme.Background };
            saveButton.Name = "saveEmployeeOperationPermissions"; saveButton.Text = Localize("حفظ الصلاحيات"); saveButton.Width = 156; saveButton.Height = 44;
            saveButton.AccessibleName = "حفظ صلاحيات الشاشات والعمليات";
            saveButton.IconSvg = OutlinedIcons.Svg(AppIcon.Save, true);
            saveButton.IconSize = new Size(16, 16); saveButton.IconPosition = TAlignMini.Left;
            saveButton.Click += (sender, args) => SavePermissions();
            closeButton.Name = "closeEmployeeOperationPermissions"; closeButton.Text = Localize("إغلاق"); closeButton.Width = 110; closeButton.Height = 44;
            closeButton.AccessibleName = "إغلاق صلاحيات الشاشات والعمليات";
            closeButton.IconSvg = OutlinedIcons.Svg(AppIcon.Close, false);
            closeButton.IconSize = new Size(16, 16);
            closeButton.Click += (sender, args) => Close();
            actions.Controls.Add(saveButton); actions.Controls.Add(closeButton);

            // Search bar sits above the grid inside the card, with the caption docked to one side
            // and the text frame filling the rest.
            var searchBar = new Panel { Name = "permissionsSearchBar", Dock = DockStyle.Top, Height = 56, Padding = new Padding(0, 6, 0, 6), BackColor = UiTheme.Surface, TabIndex = 0 };
            searchCaption.Name = "permissionsSearchCaption"; searchCaption.Width = 140;
            searchCaption.Dock = DockStyle.Right;
            searchCaption.TextAlign = ContentAlignment.MiddleRight;
            searchCaption.BackColor = UiTheme.Surface;
            searchFrame.Dock = DockStyle.Fill;
            searchBar.Controls.Add(searchFrame);
            searchBar.Controls.Add(searchCaption);
            // The search box has TabIndex 0, so Tab moves from the search into the grid.
            grid.TabIndex = 1;
            // The grid is added first so that it fills what remains after the bottom status and
            // the top search bar.
            card.Controls.Add(grid); card.Controls.Add(status); card.Controls.Add(searchBar);
            
            var identityLabel = new Label { Name = "permissionsEmployeeIdentity", Dock = DockStyle.Top, Height = 44, Padding = new Padding(4, 8, 4, 8), Text = Localize("الموظف:") + " " + employeeName, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = false, BackColor = UiTheme.Surface, ForeColor = UiTheme.Text, Font = AppFonts.Create(10F, FontStyle.Bold) };
            // Added last, so the identity label docks above the search bar at the very top of the
            // card.
            card.Controls.Add(identityLabel);
            body.Controls.Add(card);
            // Same docking rule: body is added first so the header (top) and actions (bottom) take
            // their space before body fills.
            Controls.Add(body); Controls.Add(actions); Controls.Add(header);
            UiTheme.ApplyDialogHeader(header, title, subtitle);
            UiTheme.ApplyInfoLabels(new[] { status });
        }

        private void ConfigureGrid()
        {
            grid.Name = "employeeOperationPermissionsGrid"; grid.Tag = UiTheme.PreserveLocalizedCustomGridColumns; grid.Dock = DockStyle.Fill; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BackgroundColor = UiTheme.Surface; grid.BorderStyle = BorderStyle.None;
            grid.AccessibleName = "جدول تجاوزات صلاحيات الشاشات والعمليات";

            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Operation", HeaderText = "الشاشة أو العملية", ReadOnly = true, FillWeight = 50F });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RoleDefault", HeaderText = "الدور", ToolTipText = "الصلاحية الافتراضية لدور الموظف", ReadOnly = true, FillWeight = 25F });
            // The combo stores PermissionChoice.Code in the cell and displays
            // PermissionChoice.Text, so saved values are language-independent.
            var overrideCol = new DataGridViewComboBoxColumn { Name = "Override", HeaderText = "تجاوز للموظف", FlatStyle = FlatStyle.Flat, FillWeight = 35F };
            overrideCol.DisplayMember = nameof(PermissionChoice.Text);
            overrideCol.ValueMember = nameof(PermissionChoice.Code);
            overrideCol.ValueType = typeof(string);
            grid.Columns.Add(overrideCol);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Effective", HeaderText = "النتيجة الفعلية", ReadOnly = true, FillWeight = 19F });
            // Commits a combo selection as soon as it is picked, so CellValueChanged fires
            // immediately instead of when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += (sender, args) =>
            {
                if (grid.IsCurrentCellDirty)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellValueChanged += (_, args) =>
            {
                // Only changes in the Override column update the effective cell and the Save
                // state. A negative row index means a header cell.
                if (args.RowIndex >= 0 && args.ColumnIndex == grid.Columns["Override"].Index)
                {
                    UpdateEffectiveCell(grid.Rows[args.RowIndex]);
                    RefreshEditState();
                }
            };
            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
            // These are the final proportions (40:17:26:17), set after ApplyDataGridQuality. The
            // minimum widths add up to 545 pixels.
            grid.Columns["Operation"].FillWeight = 40F;
            grid.Columns["RoleDefault"].FillWeight = 17F;
            grid.Columns["Override"].FillWeight = 26F;
            grid.Columns["Effective"].FillWeight = 17F;
            grid.Columns["Operation"].MinimumWidth = 190;
            grid.Columns["RoleDefault"].MinimumWidth = 90;
            grid.Columns["Override"].MinimumWidth = 165;
            grid.Columns["Effective"].MinimumWidth = 100;
        }

        /// <summary>
        /// Checks run in order: authorization, schema availability, manager role, then populate.
        /// Any exception, including the UnauthorizedAccessException raised here, ends in the catch
        /// with Save disabled.
        /// </summary>
        private void LoadPermissions()
        {
            try
            {
                if (!PermissionService.CanManageDetailedPermissions())
                    throw new UnauthorizedAccessException("لا تملك صلاحية إدارة الصلاحيات التفصيلية.");
                var snapshot = Service.GetByEmployeeId(employeeId);
                // If the snapshot is unavailable it returns before any rows are built, leaving
                // permissionsEditable false and Save disabled.
                if (!snapshot.IsAvailable)
                {
                    saveButton.Enabled = false;
                    SetStatus("يلزم ترقية مخطط قاعدة البيانات أولاً لتفعيل الصلاحيات التفصيلية.", false);
                    return;
                }
                var employeeRole = snapshot.Role;
                // Manager accounts get no rows and no overrides, and Save stays disabled.
                if (PermissionService.IsManagerRole(employeeRole))
                {
                    saveButton.Enabled = false;
                    SetStatus("حساب المدير يحتفظ بصلاحيات كاملة ولا يقبل تجاوزات تفصيلية.");
                    return;
                }
                PopulateRows(employeeRole, snapshot.Overrides);
                // Set only after PopulateRows has captured the baseline. RefreshEditState then
                // finds no changes, so Save stays disabled until the user edits.
                permissionsEditable = true;
                RefreshEditState();
                SetStatus(EditHint);
            }
            catch (Exception ex)
            {
                permissionsEditable = false;
                saveButton.Enabled = false;
                UiTheme.ShowOperationIssue(this, Localize("تحميل الصلاحيات"), ex, status);
            }
        }

        /// <summary>
        /// Clears the baseline and rows, adds delegable screens first and then every operation, and
        /// captures a new baseline from the finished grid. Each row's Tag holds its permission key
        /// (screen keys carry the Screen. prefix); the Operation cell Tag holds the Arabic name and
        /// the RoleDefault cell Tag holds the role's bool.
        /// </summary>
        private void PopulateRows(string role, IReadOnlyDictionary<string, bool> overrides)
        {
            savedOverrides = null;
            grid.Rows.Clear();
            foreach (AppPermission screen in (AppPermission[])Enum.GetValues(typeof(AppPermission)))
            {
                var key = "Screen." + screen;
                if (!PharmacyManagement.Application.EmployeeScreenPermissionKeys.IsDelegableKey(key)) continue;
                // A key present with true gives Allow and present with false gives Deny; an absent
                // key gives Default. For example, a map of {"Screen.X": false} turns the Screen.X
                // row into Deny.
                var choice = overrides.TryGetValue(key, out var allowed)
                    ? (allowed ? AllowChoice : DenyChoice)
                    : DefaultChoice;
                var operationName = "شاشة: " + PermissionService.GetArabicName(screen);
                var roleAllowsScreen = PermissionService.GetRoleDefault(role, screen);
                var rowIndex = grid.Rows.Add(Localize("شاشة:") + " " + Localize(PermissionService.GetArabicName(screen)),
                    Localize(roleAllowsScreen ? "مسموح" : "غير مسموح"), choice, string.Empty);
                grid.Rows[rowIndex].Tag = key;
                grid.Rows[rowIndex].Cells["Operation"].Tag = operationName;
                grid.Rows[rowIndex].Cells["Operation"].ToolTipText = Convert.ToString(grid.Rows[rowIndex].Cells["Operation"].Value);
                grid.Rows[rowIndex].Cells["RoleDefault"].Tag = roleAllowsScreen;
                UpdateEffectiveCell(grid.Rows[rowIndex]);
            }
            // Operation keys are the bare enum names, with no prefix.
            foreach (AppOperation operation in (AppOperation[])Enum.GetValues(typeof(AppOperation)))
            {
                var choice = overrides.TryGetValue(operation.ToString(), out var allowed) ? (allowed ? AllowChoice : DenyChoice) : DefaultChoice;
                var operationName = PermissionService.GetArabicName(operation);
                var roleAllows = PermissionService.GetRoleDefault(role, operation);
                var rowIndex = grid.Rows.Add(Localize(operationName), Localize(roleAllows ? "مسموح" : "غير مسموح"), choice, string.Empty);
                grid.Rows[rowIndex].Tag = operation.ToString();
                grid.Rows[rowIndex].Cells["Operation"].Tag = operationName;
                grid.Rows[rowIndex].Cells["Operation"].ToolTipText = Convert.ToString(
                    grid.Rows[rowIndex].Cells["Operation"].Value);
                grid.Rows[rowIndex].Cells["RoleDefault"].Tag = roleAllows;
                UpdateEffectiveCell(grid.Rows[rowIndex]);
            }
            LayoutPermissionColumns();
            ApplyFilter();
            // The baseline is read back from the grid rather than copied from the snapshot, so it
            // contains only keys that have rows.
            CaptureSavedOverrides();
        }

        /// <summary>
        /// Allow always grants and Deny always refuses; Default falls back to the role. For
        /// example, role false with Allow gives allowed, role true with Deny gives refused, and
        /// role false with Default gives refused. Rows without a bool RoleDefault Tag are skipped.
        /// </summary>
        private void UpdateEffectiveCell(DataGridViewRow row)
        {
            if (row is null || !(row.Cells["RoleDefault"].Tag is bool roleAllows)) return;
            var choice = Convert.ToString(row.Cells["Override"].Value);
            var effectiveAllows = choice == AllowChoice || (choice != DenyChoice && roleAllows);
            var effectiveText = Localize(effectiveAllows ? "مسموح" : "غير مسموح");
            row.Cells["Effective"].Value = effectiveText;
            row.Cells["Effective"].Style.ForeColor = effectiveAllows ? UiTheme.Secondary : UiTheme.Danger;
            // The same tooltip, showing the role result next to the effective result, is set on
            // both the Effective and Override cells.
            var relationship = Localize("الدور") + ": " + Localize(roleAllows ? "مسموح" : "غير مسموح")
                + " · " + Localize("النتيجة الفعلية") + ": " + effectiveText;
            row.Cells["Effective"].ToolTipText = relationship;
            row.Cells["Override"].ToolTipText = relationship;
        }

        private void ApplyFilter()
        {
            // Any pending edit is committed and the current cell cleared before Visible is
            // changed, so the current cell is never on a row being hidden.
            if (grid.IsCurrentCellDirty)
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            grid.EndEdit();
            grid.CurrentCell = null;
            var query = search.Text.Trim();
            var visibleCount = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Case-insensitive substring match against the displayed text, the Arabic source
                // or the permission key; an empty query shows all rows. For example, typing
                // "Screen." matches every screen row through its key.
                var visible = query.Length == 0
                    || Convert.ToString(row.Cells["Operation"].Value).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    || Convert.ToString(row.Cells["Operation"].Tag).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    || Convert.ToString(row.Tag).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                row.Visible = visible;
                if (visible) visibleCount++;
            }
            // The caption shows visible over total, for example (3/40) after filtering.
            searchCaption.Text = Localize("بحث") + " (" + visibleCount.ToString() + "/" + grid.Rows.Count.ToString() + ")";
            search.AccessibleDescription = leftToRight
                ? "Visible permissions: " + visibleCount.ToString() + "/" + grid.Rows.Count.ToString()
                : "الصلاحيات الظاهرة: " + visibleCount.ToString() + "/" + grid.Rows.Count.ToString();
        }

        private Dictionary<string, bool> ReadOverrides()
        {
            // Commits an unfinished combo edit first so the values read include the current
            // selection.
            if (grid.IsCurrentCellDirty)
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            grid.EndEdit();

            return ReadCommittedOverrides();
        }

        /// <summary>
        /// Reads every row, including hidden ones. Default rows add no entry, so the map holds only
        /// Allow (true) and Deny (false) overrides, with case-insensitive keys.
        /// </summary>
        private Dictionary<string, bool> ReadCommittedOverrides()
        {
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow || !(row.Tag is string key)) continue;
                var choice = Convert.ToString(row.Cells["Override"].Value);
                if (string.Equals(choice, AllowChoice, StringComparison.Ordinal)) result[key] = true;
                else if (string.Equals(choice, DenyChoice, StringComparison.Ordinal)) result[key] = false;
            }
            return result;
        }

        /// <summary>
        /// Compares the committed grid with the baseline without committing anything itself. For
        /// example, baseline {A:true} against current {A:false} has equal counts but a differing
        /// value, so it returns true; against {} the counts differ.
        /// </summary>
        internal bool HasPendingChanges
        {
            get
            {
                if (savedOverrides is null) return false;
                var current = ReadCommittedOverrides();
                return current.Count != savedOverrides.Count || current.Any(item =>
                    !savedOverrides.TryGetValue(item.Key, out var saved) || saved != item.Value);
            }
        }

        private void CaptureSavedOverrides()
        {
            savedOverrides = ReadOverrides();
            RefreshEditState();
        }

        private void RefreshEditState()
        {
            // Save needs a non-preview form, a loaded editable grid and at least one difference
            // from the baseline.
            var hasChanges = HasPendingChanges;
            saveButton.Enabled = !previewMode && permissionsEditable && hasChanges;
            // The status is rewritten only while editing is active, so load, manager and schema
            // messages are not overwritten.
            if (!previewMode && permissionsEditable && savedOverrides != null)
                SetStatus(hasChanges ? "توجد تعديلات غير محفوظة على الصلاحيات." : EditHint);
        }

        internal bool ConfirmPendingChanges(Func<bool> confirmDiscard)
        {
            // Commits an open edit before checking, so a selection not yet committed still counts
            // as a change. The discard callback runs only when changes exist.
            ReadOverrides();
            return !HasPendingChanges || confirmDiscard();
        }

        private void SavePermissions()
        {
            // Returns without doing anything in preview or when editing was never enabled.
            if (previewMode || !permissionsEditable) return;
            try
            {
                var overrides = ReadOverrides();
                // Does nothing when the grid matches the baseline.
                if (!HasPendingChanges) return;
                // Sends the full map of non-default overrides for the employee, along with the
                // current session user and role as the actor.
                Service.Replace(employeeId, overrides, new PharmacyManagement.Application.OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole });
                // The new baseline is taken only after Replace succeeds, which disables Save. If
                // Replace throws, the changes stay pending and Save stays enabled.
                CaptureSavedOverrides();
                // Cached overrides are cleared and the security change is signalled so that later
                // permission checks read the saved values.
                PermissionService.ClearCachedOverrides();
                SessionContext.SecurityChanged();
                SetStatus("تم حفظ الصلاحيات. تُراجع عند المحاولة التالية، وقد يتأخر التحديث حتى خمس ثوانٍ.", true);
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationIssue(this, Localize("حفظ الصلاحيات"), ex, status);
            }
        }

        /// <summary>
        /// Combo item whose Code is stored in the cell and whose Text is displayed.
        /// </summary>
        private sealed class PermissionChoice
        {
            public string Code { get; set; }

            public string Text { get; set; }
        }
    }
}
