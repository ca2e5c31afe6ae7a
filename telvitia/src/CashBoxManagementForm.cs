/*
 * Presents a bilingual Windows Forms screen for listing, editing, importing and exporting cashbox
 * definitions, each with an optional cashier. The constructor builds the layout, applies theme and
 * language, and on first show loads the stored boxes and the employee list through
 * ApplicationServices on a worker thread. The grid shows either the stored list (saved) or a
 * pending import preview (pendingImport). Selecting a stored row fills the editor, and SaveAsync
 * sends either the preview batch or the single edited box, then re-reads the list. The shared
 * flags busy, schemaAvailable, reloadRequired and previewOnly gate every action, and SetBusy turns
 * them into control enablement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using Panel = System.Windows.Forms.Panel;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>Defines cashboxes and assigns optional catalog cashiers. It does not accept or post cash movements.</summary>
    internal sealed partial class CashBoxManagementForm : Form
    {
        /// <summary>
        /// When true, the form shows one in-memory sample box and never calls the services; save,
        /// import and export are disabled.
        /// </summary>
        private readonly bool previewOnly;
        /// <summary>
        /// Receives the number of definitions about to be saved and returns whether to go on; a
        /// null constructor argument selects the Yes/No dialog in ConfirmSave.
        /// </summary>
        private readonly Func<int, bool> confirmSave;
        private bool english;
        /// <summary>
        /// True for the duration of a load, save, import or export; SetBusy disables inputs, and
        /// the FormClosing handler refuses to close while it is set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Cleared when loading fails with SQL Server error 208; afterwards only Close and the grid
        /// stay enabled.
        /// </summary>
        private bool schemaAvailable = true;
        /// <summary>
        /// Set when a save committed but the list could not be re-read; it blocks editing,
        /// selection, saving, import and export until the screen is reopened.
        /// </summary>
        private bool reloadRequired;
        /// <summary>
        /// The status message is kept in both languages, with its format arguments and success
        /// flag, so PresentStatus can render it again after ApplyPresentation switches language.
        /// </summary>
        private string statusArabic;
        private string statusEnglish;
        private object[] statusArguments = new object[0];
        private bool? statusSuccess;
        /// <summary>
        /// True while ShowRows swaps the grid's data source, so PopulateSelection ignores the
        /// selection changes that binding raises.
        /// </summary>
        private bool rebinding;
        /// <summary>
        /// Id of the stored box last loaded into the editor; ClearEditor resets it, and SaveAsync
        /// sends it as the edited box's id.
        /// </summary>
        private Guid selectedId;
        /// <summary>
        /// Last list read from the service; the grid shows it when no import is pending, and
        /// PopulateSelection looks rows up in it by id.
        /// </summary>
        private IReadOnlyList<CashBoxRecord> saved = new CashBoxRecord[0];
        /// <summary>
        /// Rows parsed from an imported workbook and awaiting Apply; while non-null the grid shows
        /// them, row selection is ignored and SaveAsync sends this batch instead of the editor.
        /// </summary>
        private IReadOnlyList<CashBoxInput> pendingImport;
        private readonly Label title = new Label { Name = "cashBoxTitle" };
        private readonly Label subtitle = new Label { Name = "cashBoxSubtitle" };
        private readonly Label status = new Label { Name = "cashBoxStatus" };
        private readonly Label codeLabel = new Label { Name = "cashBoxCodeLabel" };
        private readonly Label nameLabel = new Label { Name = "cashBoxNameLabel" };
        private readonly Label employeeLabel = new Label { Name = "cashBoxEmployeeLabel" };
        private readonly Input code = new Input { Name = "cashBoxCode", MaxLength = 30 };
        private readonly TextBox boxName = new TextBox { Name = "cashBoxName", MaxLength = 100, BorderStyle = BorderStyle.None };
        /// <summary>
        /// Holds EmployeeChoice items; after loading, index 0 is the Unassigned entry, which has no
        /// Id.
        /// </summary>
        private readonly ComboBox employee = new ComboBox { Name = "cashBoxEmployee", DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Overlay button placed over the arrow end of the employee combo box; clicking it opens
        /// the combo's list, and its enabled state follows the combo's.
        /// </summary>
        private readonly AntdUI.Button employeeDropdown = new AccessibleAntdButton
        {
            Name = "cashBoxEmployeeDropdown",
            Text = string.Empty,
            IconSvg = OutlinedIcons.Down(),
            IconSize = new Size(16, 16),
            AccessibleRole = AccessibleRole.PushButton,
            TabStop = false,
            BorderWidth = 0F
        };
        /// <summary>
        /// Starts checked, and ClearEditor checks it again, so a fresh editor describes an active
        /// box.
        /// </summary>
        private readonly Checkbox active = new Checkbox { Name = "cashBoxActive", Checked = true };
        /// <summary>
        /// Read-only with single full-row selection; its rows come from the DataTable that ShowRows
        /// builds, including a hidden CashBoxId column.
        /// </summary>
        private readonly DataGridView grid = new DataGridView
        {
            Name = "cashBoxGrid",
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        /// <summary>
        /// These Arabic captions are only initial text; ApplyPresentation overwrites every button
        /// caption for the current language.
        /// </summary>
        private readonly AntdUI.Button create = DesktopComponents.Action("cashBoxNew", "جديد", AppIcon.Add);
        private readonly AntdUI.Button save = DesktopComponents.Action("cashBoxSave", "حفظ التعريف", AppIcon.Save);
        private readonly AntdUI.Button import = DesktopComponents.Action("cashBoxImport", "استيراد", AppIcon.Database);
        private readonly AntdUI.Button export = DesktopComponents.Action("cashBoxExport", "تصدير", AppIcon.Report);
        private readonly AntdUI.Button close = DesktopComponents.Action("cashBoxClose", "إغلاق", AppIcon.Close);
        private readonly Panel editor = new Panel { Name = "cashBoxEditor", Dock = DockStyle.Top };
        /// <summary>
        /// The field columns reverse order through FlowDirection while RightToLeft stays No, so
        /// LayoutResponsive's index-based widths keep referring to the same controls.
        /// </summary>
        private readonly FlowLayoutPanel fields = new FlowLayoutPanel { Name = "cashBoxFields", Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true, RightToLeft = RightToLeft.No };
        private readonly FlowLayoutPanel actions = new FlowLayoutPanel { Name = "cashBoxActions", Dock = DockStyle.Fill, WrapContents = true, AutoScroll = false, RightToLeft = RightToLeft.No };

        /// <summary>
        /// Passing previewOnly as true gives a sample screen with no database access.
        /// </summary>
        internal CashBoxManagementForm(bool previewOnly = false, Func<int, bool> confirmSave = null)
        {
            this.previewOnly = previewOnly;
            this.confirmSave = confirmSave ?? ConfirmSave;
            // The starting language follows the application's current direction.
            english = UiDirection.IsLeftToRight;
            Name = "CashBoxManagementForm";
            Size = new Size(880, 680);
            MinimumSize = new Size(560, 480);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = MinimizeBox = true;
            Font = AppFonts.Create(9.5F);
            BuildLayout();
            grid.Tag = UiTheme.PreserveLocalizedGridDirection;
            UiTheme.Apply(this);
            ApplyPresentation(english);
            Resize += (_, __) => LayoutResponsive();
            // Data loads after the window is shown, so the form is already visible while the
            // background read runs.
            Shown += async (_, __) => await LoadDataAsync();
            // Closing is refused while an operation runs, so an awaited save, import or export
            // does not resume on a closed form; the user gets a wait message instead.
            FormClosing += (_, args) =>
            {
                if (!busy) return;
                args.Cancel = true;
                SetStatus("العملية جارية؛ انتظر اكتمالها.", "Operation in progress; please wait.", false);
            };
        }

        /// <summary>
        /// Picks the Arabic or English text for the current language; every caption and status line
        /// goes through it.
        /// </summary>
        private string T(string ar, string en) => english ? en : ar;

        /// <summary>
        /// Identifies the signed-in user and role to the application services; a fresh actor is
        /// built for each operation.
        /// </summary>
        private OperationActor Actor() => new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };

        /// <summary>
        /// Builds the header, field editor, grid body, status line and footer; the order of the
        /// Controls.Add calls decides how docking stacks them.
        /// </summary>
        private void BuildLayout()
        {
            var header = new Panel { Name = "cashBoxHeader", Dock = DockStyle.Top, Height = 80, Padding = new Padding(20, 10, 20, 8) };
            title.Dock = DockStyle.Top;
            title.Height = 42;
            title.Font = AppFonts.Create(16F, FontStyle.Bold);
            subtitle.Dock = DockStyle.Fill;
            // Docking is laid out from the last-added control backwards, so the Top title claims
            // its strip first and the Fill subtitle takes what remains.
            header.Controls.Add(subtitle);
            header.Controls.Add(title);
            ScreenChrome.Apply(this, header, title, subtitle, 0, true, AppIcon.Currency);

            var footer = new Panel { Name = "cashBoxFooter", Dock = DockStyle.Bottom, Height = 68 };
            actions.Padding = new Padding(16, 4, 16, 4);
            // All five footer buttons share one size and style; LayoutResponsive later widens each
            // one to fit its text.
            foreach (var button in new[] { create, save, import, export, close })
            {
                button.Size = new Size(130, 44);
                button.Margin = new Padding(4, 0, 4, 4);
                DesktopComponents.StyleOutlinedFooterAction(button);
                actions.Controls.Add(button);
            }
            // New clears the editor and also drops any pending import preview.
            create.Click += (_, __) => ClearEditor();
            save.Click += async (_, __) => await SaveAsync();
            import.Click += async (_, __) => await ImportPreviewAsync();
            export.Click += async (_, __) => await ExportAsync();
            close.Click += (_, __) => Close();
            footer.Controls.Add(actions);

            status.Dock = DockStyle.Bottom;
            status.Height = 52;
            status.Padding = new Padding(20, 8, 20, 8);
            editor.Padding = new Padding(16, 8, 16, 6);
            foreach (var pair in new[]
            {
                new { Label = codeLabel, Input = (Control)code, Key = "code" },
                new { Label = nameLabel, Input = (Control)boxName, Key = "name" },
                new { Label = employeeLabel, Input = (Control)employee, Key = "employee" }
            })
            {
                // Each field is a panel with its label docked on top and the input or its frame
                // filling the rest; LayoutResponsive resets the width.
                var panel = new Panel { Name = "cashBoxField_" + pair.Key, Size = new Size(255, 70), Margin = new Padding(4) };
                pair.Label.Dock = DockStyle.Top;
                pair.Label.Height = 25;
                // The three inputs are framed in three ways: the AntdUI Input fills the panel
                // directly, the native TextBox gets a shared text frame, and the combo box is
                // placed by hand inside a bordered AntdUI panel.
                if (pair.Input is Input input)
                {
                    input.Dock = DockStyle.Fill;
                    input.Margin = Padding.Empty;
                    input.Radius = 8;
                    panel.Controls.Add(input);
                }
                else if (pair.Input is TextBox nativeName)
                {
                    var frame = DesktopComponents.NativeTextFrame(nativeName, "cashBoxFrame_" + pair.Key, false);
                    frame.Dock = DockStyle.Fill;
                    panel.Controls.Add(frame);
                    // Content direction is applied again on every edit, using the current language
                    // flag.
                    nativeName.TextChanged += (_, __) => UiDirection.ApplyContentDirection(nativeName, english);
                }
                else
                {
                    var frame = new AntdUI.Panel
                    {
                        Name = "cashBoxFrame_" + pair.Key,
                        Dock = DockStyle.Fill,
                        Radius = 8,
                        BorderWidth = 1F
                    };
                    // The combo is not docked; the frame's Resize handler centres it vertically
                    // with a 10-pixel inset on each side, using a fixed height of 28 for anything
                    // that is not a TextBox.
                    pair.Input.Parent = frame;
                    pair.Input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                    frame.Resize += (_, __) =>
                    {
                        var inputHeight = pair.Input is TextBox textBox ? textBox.PreferredHeight : 28;
                        pair.Input.SetBounds(
                            10,
                            Math.Max(0, (frame.ClientSize.Height - inputHeight) / 2),
                            Math.Max(1, frame.ClientSize.Width - 20),
                            inputHeight);
                        // Only the employee combo has the dropdown overlay that needs positioning.
                        if (!ReferenceEquals(pair.Input, employee)) return;
                        const int dropdownWidth = 32;
                        // The 32-pixel overlay sits 1 pixel inside the combo's arrow end: its left
                        // edge when right-to-left, otherwise its right edge. For example, a
                        // left-to-right combo spanning Left 10 to Right 235 gets the overlay at x
                        // = 235 − 32 − 1 = 202.
                        var dropdownLeft = employee.RightToLeft == RightToLeft.Yes
                            ? employee.Left + 1
                            : employee.Right - dropdownWidth - 1;
                        employeeDropdown.SetBounds(
                            dropdownLeft,
                            employee.Top + 1,
                            dropdownWidth,
                            Math.Max(1, employee.Height - 2));
                    };
                    if (ReferenceEquals(pair.Input, employee))
                    {
                        frame.Controls.Add(employeeDropdown);
                        // Brought to the front so it is the topmost control over the combo's arrow
                        // area and receives the clicks there.
                        employeeDropdown.BringToFront();
                        employeeDropdown.Click += (_, __) =>
                        {
                            employee.Focus();
                            // The combo gets focus first and then opens its list.
                            employee.DroppedDown = true;
                        };
                        // Copies the combo's enabled state onto the overlay through the AntdUI
                        // interface whenever it changes.
                        employee.EnabledChanged += (_, __) => ((AntdUI.IControl)employeeDropdown).Enabled = employee.Enabled;
                    }
                    else
                    {
                        pair.Input.Enter += (_, __) => frame.BorderColor = UiTheme.Primary;
                        pair.Input.Leave += (_, __) => frame.BorderColor = UiTheme.Border;
                    }
                    frame.Shadow = 0;
                    panel.Controls.Add(frame);
                }
                panel.Controls.Add(pair.Label);
                fields.Controls.Add(panel);
            }
            // The Active checkbox gets its own bordered panel as the fourth entry in fields;
            // ApplyVisualTheme finds it by name, and LayoutResponsive sizes it as the last column.
            var activePanel = new AntdUI.Panel
            {
                Name = "cashBoxActivePanel",
                Size = new Size(180, 70),
                Margin = new Padding(4),
                Padding = new Padding(12),
                Radius = 8,
                BorderWidth = 1F
            };
            active.Dock = DockStyle.Fill;
            activePanel.Controls.Add(active);
            fields.Controls.Add(activePanel);
            editor.Controls.Add(fields);

            var body = new Panel { Name = "cashBoxBody", Dock = DockStyle.Fill, Padding = new Padding(20, 8, 20, 0) };
            grid.Dock = DockStyle.Fill;
            grid.RowHeadersVisible = false;
            // Only selection changes while the grid has focus load the editor, so selection
            // changes made in code, such as binding or ClearSelection, leave the editor untouched.
            grid.SelectionChanged += (_, __) => { if (grid.ContainsFocus) PopulateSelection(); };
            body.Controls.Add(grid);
            // The same docking rule applies here: header, footer and status dock first along the
            // edges, the editor takes the top of what remains, and the grid body fills the rest.
            Controls.Add(body);
            Controls.Add(editor);
            Controls.Add(status);
            Controls.Add(footer);
            Controls.Add(header);
            // First layout pass, now that the editor has a parent.
            LayoutResponsive();
        }

        /// <summary>
        /// Switches every caption, accessible name, alignment and direction to the given language,
        /// then rebuilds the grid, status and layout so their text is localized too.
        /// </summary>
        internal void ApplyPresentation(bool leftToRight)
        {
            english = leftToRight;
            Text = title.Text = T("إدارة صناديق النقد", "Cashboxes");
            subtitle.Text = T("تعريف الصناديق وإسناد الكاشير واستيرادها وتصديرها", "Define and assign cashboxes; import or export definitions");
            subtitle.AccessibleDescription = T(
                "تعريف الصناديق وإسناد كاشير لها. الأرصدة والقيود القديمة غير منسوبة بعد.",
                "Define cashboxes and assign cashiers. Existing cash balances and historical journals are not assigned.");
            codeLabel.Text = T("رمز الصندوق", "Cashbox code");
            nameLabel.Text = T("اسم الصندوق", "Cashbox name");
            employeeLabel.Text = T("الكاشير", "Cashier");
            active.Text = T("نشط", "Active");
            create.Text = T("جديد", "New");
            // Save keeps its Apply caption while an import preview is pending.
            save.Text = pendingImport == null ? T("حفظ التعريف", "Save definition") : T("اعتماد التعريفات", "Apply definitions");
            import.Text = T("استيراد", "Import");
            export.Text = T("تصدير", "Export");
            close.Text = T("إغلاق", "Close");
            // Each footer button's accessible name copies its newly localized caption.
            foreach (AntdUI.Button button in new[] { create, save, import, export, close })
            {
                Control control = button;
                control.AccessibleName = control.Text;
            }
            code.AccessibleName = codeLabel.Text;
            boxName.AccessibleName = nameLabel.Text;
            employee.AccessibleName = employeeLabel.Text;
            employeeDropdown.AccessibleName = T("فتح قائمة الكاشير", "Open cashier list");
            grid.AccessibleName = T("جدول تعريفات صناديق النقد", "Cashbox definitions table");
            int textAlignment = leftToRight ? (int)ContentAlignment.MiddleLeft : (int)ContentAlignment.MiddleRight;
            ContentAlignment alignment = (ContentAlignment)textAlignment;
            status.TextAlign = (ContentAlignment)textAlignment;
            subtitle.TextAlign = title.TextAlign = alignment;
            foreach (var label in new[] { codeLabel, nameLabel, employeeLabel })
                label.TextAlign = (ContentAlignment)(leftToRight ? (int)ContentAlignment.MiddleLeft : (int)ContentAlignment.MiddleRight);
            // The code field stays left-to-right in both languages, while the name and cashier
            // fields follow the language.
            code.RightToLeft = RightToLeft.No;
            boxName.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            employee.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            UiDirection.Apply(this, leftToRight);
            UiDirection.ApplyContentDirection(boxName, leftToRight);
            // The flow panels keep RightToLeft at No and reverse their order through FlowDirection
            // instead.
            fields.RightToLeft = actions.RightToLeft = RightToLeft.No;
            fields.FlowDirection = actions.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            UiTheme.UseDedicatedStatus(this);
            ApplyVisualTheme();
            grid.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            // Rebuilding the rows localizes the column headers and status words, and it keeps
            // showing the pending preview if there is one.
            ShowRows(pendingImport);
            PresentStatus();
            LayoutResponsive();
        }

        /// <summary>
        /// Applies theme colours again to every panel, frame, input and button; it runs on each
        /// language switch.
        /// </summary>
        private void ApplyVisualTheme()
        {
            BackColor = UiTheme.Background;
            foreach (var panel in new Control[] { Controls["cashBoxHeader"], Controls["cashBoxFooter"], Controls["cashBoxBody"], editor, fields, actions })
                panel.BackColor = UiTheme.Background;
            title.ForeColor = UiTheme.Text;
            subtitle.ForeColor = status.ForeColor = UiTheme.MutedText;
            foreach (var label in new[] { codeLabel, nameLabel, employeeLabel })
                label.ForeColor = UiTheme.Text;
            foreach (Control column in fields.Controls)
            {
                column.BackColor = UiTheme.Background;
                // Field columns with no AntdUI panel inside are skipped here.
                var panel = column.Controls.OfType<AntdUI.Panel>().FirstOrDefault();
                if (panel == null) continue;
                panel.Back = UiTheme.Surface;
                panel.BackColor = UiTheme.Surface;
                panel.BorderColor = UiTheme.Border;
            }
            AntdThemeAdapter.Apply(code);
            // boxName's parent is the frame that NativeTextFrame created in BuildLayout, so frame
            // and text box are restyled together.
            DesktopComponents.StyleNativeTextFrame((AntdUI.Panel)boxName.Parent, boxName);
            code.Radius = 8;
            employee.BackColor = UiTheme.Surface;
            employee.ForeColor = UiTheme.Text;
            employee.FlatStyle = FlatStyle.Flat;
            employeeDropdown.DefaultBack = UiTheme.Surface;
            employeeDropdown.BackColor = UiTheme.Surface;
            employeeDropdown.ForeColor = UiTheme.MutedText;
            employeeDropdown.BackHover = UiTheme.Selection;
            employeeDropdown.BorderWidth = 0F;
            foreach (AntdUI.Button actionButton in new[] { create, save, import, export, close })
                DesktopComponents.StyleOutlinedFooterAction(actionButton);
            var activeField = fields.Controls.OfType<AntdUI.Panel>().FirstOrDefault(panel => panel.Name == "cashBoxActivePanel");
            if (activeField != null)
            {
                activeField.Back = UiTheme.Surface;
                activeField.BackColor = UiTheme.Surface;
                activeField.BorderColor = UiTheme.Border;
                activeField.Radius = 8;
            }
            AntdThemeAdapter.Apply(active);
            UiTheme.ApplyTo(grid);
            UiTheme.ApplyDataGridQuality(grid, T("لا توجد صناديق نقد معرفة.", "No cashboxes defined."));
            grid.ColumnHeadersHeight = 48;
        }

        /// <summary>
        /// Fits the editor, status, footer and field columns to the client size; below 810 pixels
        /// wide the layout is compact, with two field columns per row instead of four.
        /// </summary>
        private void LayoutResponsive()
        {
            // There is nothing to lay out until BuildLayout has added the editor to the form.
            if (editor.Parent == null) return;
            var compact = ClientSize.Width < 810;
            var header = Controls["cashBoxHeader"];
            ScreenChrome.Relayout(header as Panel);
            editor.Padding = compact ? new Padding(16, 4, 16, 4) : new Padding(16, 8, 16, 6);
            editor.Height = compact ? 172 : 102;
            status.Padding = compact ? new Padding(20, 3, 20, 3) : new Padding(20, 8, 20, 8);
            // The status height grows to fit wrapped text: it is measured with word wrap at the
            // client width minus padding, then padding and 4 pixels are added, with a floor of 28
            // when compact and 52 when wide.
            var statusLines = TextRenderer.MeasureText(status.Text ?? string.Empty, status.Font,
                new Size(Math.Max(1, ClientSize.Width - status.Padding.Horizontal), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            status.Height = Math.Max(compact ? 28 : 52, statusLines + status.Padding.Vertical + 4);
            Controls["cashBoxBody"].Padding = compact ? new Padding(20, 0, 20, 0) : new Padding(20, 8, 20, 0);

            // Simulates footer wrapping. Each button is widened to its text plus 36, at least 100,
            // and a new row starts when the next button would overflow. For example, five
            // 130-pixel buttons with 8-pixel margins in a 500-pixel footer give rows of three and
            // two, so the height is 8 + 2 × 48 = 104.
            int actionRows = 1, x = 0, available = Math.Max(1, actions.ClientSize.Width - actions.Padding.Horizontal);
            foreach (AntdUI.Button button in actions.Controls.OfType<AntdUI.Button>())
            {
                button.Width = Math.Max(100, TextRenderer.MeasureText(button.Text, button.Font).Width + 36);
                var next = button.Width + button.Margin.Horizontal;
                if (x > 0 && x + next > available) { actionRows++; x = 0; }
                x += next;
            }
            Controls["cashBoxFooter"].Height = actions.Padding.Vertical + actionRows * 48;
            // gridNeed reserves room for the column header, one row, body padding and a horizontal
            // scroll bar, so the grid keeps at least one visible row.
            var gridNeed = grid.ColumnHeadersHeight + grid.RowTemplate.Height + Controls["cashBoxBody"].Padding.Vertical + SystemInformation.HorizontalScrollBarHeight + 2;
            // The editor takes what is left after header, status, footer and grid, capped at 172
            // when compact or 102 when wide, and never below 88 even if that squeezes the grid.
            editor.Height = Math.Max(88, Math.Min(compact ? 172 : 102, ClientSize.Height - header.Height - status.Height - Controls["cashBoxFooter"].Height - gridNeed));
            fields.SuspendLayout();
            try
            {
                var fieldsWidth = Math.Max(1, fields.ClientSize.Width - fields.Padding.Horizontal - 20);
                // Columns first split the usable width evenly, at least 180 pixels each.
                int columns = compact ? 2 : 4;
                int columnWidth = Math.Max(180, fieldsWidth / columns - 10);
                foreach (Control column in fields.Controls)
                    column.Width = columnWidth;
                // In wide mode with exactly four columns (code, name, cashier, active), widths
                // become 20%, 29% and 36%, and the last takes the remainder. For example, a
                // content width of 800 gives 160, 232, 288 and 120.
                if (!compact && fields.Controls.Count == 4)
                {
                    var contentWidth = Math.Max(1, fields.ClientSize.Width - 48);
                    fields.Controls[0].Width = (int)(contentWidth * .20);
                    fields.Controls[1].Width = (int)(contentWidth * .29);
                    fields.Controls[2].Width = (int)(contentWidth * .36);
                    fields.Controls[3].Width = contentWidth - fields.Controls[0].Width - fields.Controls[1].Width - fields.Controls[2].Width;
                }
            }
            finally { fields.ResumeLayout(true); }
        }

        /// <summary>
        /// Reads boxes and employees on a worker thread, then fills the cashier list and the grid
        /// on the UI thread.
        /// </summary>
        private async Task LoadDataAsync()
        {
            // Preview mode fills one sample box and two cashier choices in memory, disables the
            // database actions, and returns before SetBusy is ever called.
            if (previewOnly)
            {
                saved = new[] { new CashBoxRecord { CashBoxId = Guid.NewGuid(), Code = "MAIN-1", Name = "الصندوق الرئيسي", IsActive = true, EmployeeId = "E001", EmployeeName = "كاشير تجريبي" } };
                employee.Items.Add(new EmployeeChoice { Name = T("دون إسناد", "Unassigned") });
                employee.Items.Add(new EmployeeChoice { Id = "E001", Name = T("كاشير تجريبي", "Sample cashier") });
                employee.SelectedIndex = 0;
                ShowRows(null);
                ((AntdUI.IControl)import).Enabled = ((AntdUI.IControl)export).Enabled = ((AntdUI.IControl)save).Enabled = false;
                SetStatus("معاينة مرئية؛ لا اتصال بقاعدة البيانات ولا حفظ.", "Visual preview; no database connection or save.");
                return;
            }
            SetBusy(true);
            try
            {
                var actor = Actor();
                // Both service reads share one Task.Run, so a failure in either one abandons the
                // whole load.
                var data = await Task.Run(() => new { Boxes = ApplicationServices.CashBoxes.GetAll(actor), Employees = ApplicationServices.Employees.GetAll(actor) });
                saved = data.Boxes;
                // A successful read clears reloadRequired and marks the schema as available.
                reloadRequired = false;
                schemaAvailable = true;
                employee.Items.Clear();
                // Unassigned has no Id, so it displays only its name and is saved as an empty
                // employee id.
                employee.Items.Add(new EmployeeChoice { Name = T("دون إسناد", "Unassigned") });
                foreach (var item in data.Employees)
                    employee.Items.Add(new EmployeeChoice { Id = item.EmployeeId, Name = item.UserName });
                employee.SelectedIndex = 0;
                ShowRows(null);
                SetStatus("التعريفات جاهزة؛ إسناد الصندوق لا ينشئ رصيدًا نقديًا.", "Definitions loaded; assigning a cashbox does not create a cash balance.", true);
            }
            catch (Exception ex)
            {
                // SQL Server error 208 (invalid object name) is handled as missing cashbox tables:
                // schemaAvailable is cleared, and the finally block's SetBusy then leaves only
                // Close and the grid enabled.
                var sql = ex as System.Data.SqlClient.SqlException;
                if (sql != null && sql.Number == 208)
                {
                    schemaAvailable = false;
                    SetStatus("تعريف صناديق النقد يحتاج ترحيل قاعدة البيانات؛ تواصل مع المدير التقني قبل الاستخدام.", "Cashbox definitions require a database migration before use.", false);
                    return;
                }
                // Any other failure goes to the shared operation-issue display next to the status
                // label.
                UiTheme.ShowOperationIssue(this, Text, ex, english, status);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Rebuilds the grid from a new DataTable: the stored boxes when imported is null,
        /// otherwise the preview rows, which carry no cashier name.
        /// </summary>
        private void ShowRows(IReadOnlyList<CashBoxInput> imported)
        {
            // Every header except the id is localized, so ShowRows must run again after a language
            // switch.
            var table = new DataTable();
            table.Columns.Add("CashBoxId", typeof(Guid));
            table.Columns.Add(T("الرمز", "Code"));
            table.Columns.Add(T("اسم الصندوق", "Cashbox"));
            table.Columns.Add(T("الحالة", "Status"));
            table.Columns.Add(T("رقم الكاشير", "Cashier ID"));
            table.Columns.Add(T("اسم الكاشير", "Cashier"));
            if (imported == null)
                foreach (CashBoxRecord item in saved)
                    table.Rows.Add(item.CashBoxId, item.Code, item.Name, item.IsActive ? T("نشط", "Active") : T("معطل", "Inactive"), item.EmployeeId ?? string.Empty, item.EmployeeName ?? string.Empty);
            else
                foreach (CashBoxInput item in imported)
                    table.Rows.Add(item.CashBoxId, item.Code, item.Name, item.IsActive ? T("نشط", "Active") : T("معطل", "Inactive"), item.EmployeeId ?? string.Empty, string.Empty);

            // The previous DataTable is disposed and the new one bound while rebinding is set, so
            // PopulateSelection ignores any selection events raised during binding.
            rebinding = true;
            try
            {
                (grid.DataSource as DataTable)?.Dispose();
                grid.DataSource = table;
                grid.Columns["CashBoxId"].Visible = false;
                grid.RightToLeft = english ? RightToLeft.No : RightToLeft.Yes;
                // Display order is reset to the table's column order after each rebind.
                for (int index = 0; index < grid.Columns.Count; index++)
                    grid.Columns[index].DisplayIndex = index;
                // No row is selected after a rebind, so the editor stays as it is until the user
                // picks a row.
                grid.ClearSelection();
            }
            finally { rebinding = false; }
        }

        /// <summary>
        /// Copies the single selected stored box into the editor. It does nothing while rebinding,
        /// after a failed post-save reload, during an import preview, or when the row's id is
        /// missing from saved.
        /// </summary>
        private void PopulateSelection()
        {
            if (rebinding || reloadRequired || pendingImport != null || grid.SelectedRows.Count != 1 || !(grid.SelectedRows[0].DataBoundItem is DataRowView view)) return;
            var id = (Guid)view["CashBoxId"];
            var item = saved.FirstOrDefault(box => box.CashBoxId == id);
            if (item == null) return;
            selectedId = id;
            code.Text = item.Code;
            boxName.Text = item.Name;
            active.Checked = item.IsActive;
            // The cashier is matched by case-insensitive id, with null treated as empty, so a box
            // with no cashier selects Unassigned; if no entry matches, the previous selection
            // stays.
            for (int index = 0; index < employee.Items.Count; index++)
                if (string.Equals(((EmployeeChoice)employee.Items[index]).Id ?? string.Empty, item.EmployeeId ?? string.Empty, StringComparison.OrdinalIgnoreCase)) { employee.SelectedIndex = index; break; }
        }

        /// <summary>
        /// Resets the editor for a new active, unassigned box and drops any import preview; once
        /// reloadRequired is set it does nothing, so ApplyConfirmedReloadFailure calls it before
        /// setting the flag.
        /// </summary>
        private void ClearEditor()
        {
            if (reloadRequired) return;
            pendingImport = null;
            selectedId = Guid.Empty;
            grid.ClearSelection();
            code.Clear();
            boxName.Clear();
            active.Checked = true;
            // Guards the case where no cashier items exist, as after a failed load.
            employee.SelectedIndex = employee.Items.Count == 0 ? -1 : 0;
            save.Text = T("حفظ التعريف", "Save definition");
            ShowRows(null);
            code.Focus();
        }

        /// <summary>
        /// Default confirmation: a localized Yes/No question that shows the count; only Yes lets
        /// the save go on.
        /// </summary>
        private bool ConfirmSave(int count)
        {
            return AppNotifications.Show(this, string.Format(T("حفظ {0} تعريف صندوق وإسناده؟ لن تُنشأ أرصدة أو قيود نقدية.", "Save {0} cashbox definitions and assignments? No balance or journal will be created."), count), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Saves a pending import preview as one batch, or else the definition in the editor (the
        /// selected stored box, or a new one). The list is read again afterwards; a failed re-read
        /// after a committed save locks the screen instead of inviting a second save.
        /// </summary>
        private async Task SaveAsync()
        {
            // Ignored in preview mode, while busy, after a failed post-save reload, or without the
            // schema, which are the same states in which SetBusy disables Save.
            if (previewOnly || busy || reloadRequired || !schemaAvailable) return;
            // With no pending import, the batch is the editor's single box, with code and name
            // trimmed and the Unassigned choice sent as an empty employee id.
            IReadOnlyList<CashBoxInput> batch = pendingImport ?? new[]
            {
                new CashBoxInput
                {
                    CashBoxId = selectedId,
                    Code = code.Text.Trim(),
                    Name = boxName.Text.Trim(),
                    IsActive = active.Checked,
                    EmployeeId = (employee.SelectedItem as EmployeeChoice)?.Id ?? string.Empty
                }
            };
            // Confirmation comes before busy is set, so declining leaves everything unchanged.
            if (!confirmSave(batch.Count)) return;
            SetBusy(true);
            try
            {
                var actor = Actor();
                // The batch is written on a worker thread; the pending import is dropped only
                // after the write returns.
                await Task.Run(() => ApplicationServices.CashBoxes.SaveBatch(batch, actor));
                pendingImport = null;
                // The re-read is caught separately because the save has already committed, so a
                // failure here must not look like a failed save that the user might repeat.
                try
                {
                    saved = await Task.Run(() => ApplicationServices.CashBoxes.GetAll(actor));
                }
                catch (Exception reloadError)
                {
                    ApplyConfirmedReloadFailure(reloadError);
                    return;
                }
                // ClearEditor rebuilds the grid from the fresh list and returns Save to its plain
                // caption.
                ClearEditor();
                SetStatus("حُفظ {0} تعريف صندوق؛ لم تُنشأ أرصدة أو قيود نقدية.", "Saved {0} cashbox definitions; no cash balance or journal was created.", true, batch.Count);
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationIssue(this, Text, ex, english, status);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Picks an .xlsx file and hands it to LoadFileAsync; cancelling leaves the current view as
        /// it is.
        /// </summary>
        private async Task ImportPreviewAsync()
        {
            if (previewOnly || busy || reloadRequired || !schemaAvailable) return;
            using (var picker = new OpenFileDialog { Title = T("استيراد تعريفات الصناديق", "Import cashbox definitions"), Filter = "Excel Workbook (*.xlsx)|*.xlsx" })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                await LoadFileAsync(picker.FileName);
            }
        }

        /// <summary>
        /// Parses a workbook against a snapshot of the stored list into a preview batch; nothing is
        /// saved until Apply. Being internal, it also accepts a path without the file dialog.
        /// </summary>
        internal async Task LoadFileAsync(string path)
        {
            if (previewOnly || busy || reloadRequired || !schemaAvailable) return;
            // saved is captured before the worker thread starts, so parsing sees the list as it
            // was when the import began.
            var existing = saved;
            SetBusy(true);
            try
            {
                pendingImport = await Task.Run(() =>
                {
                    // The raw sheet table is disposed as soon as it has been parsed.
                    using (DataTable imported = ExcelWorkbookReader.Read(path))
                        return CashBoxWorkbook.Parse(imported, existing);
                });
                ShowRows(pendingImport);
                save.Text = T("اعتماد التعريفات", "Apply definitions");
                SetStatus("عُرض {0} تعريف للمراجعة. الاعتماد يحفظها دفعة واحدة دون ترحيل نقدي.", "Previewing {0} definitions. Apply saves them in one transaction without cash posting.", true, pendingImport.Count);
            }
            catch (Exception ex)
            {
                // A failed import returns the grid to the stored list and Save to its plain
                // caption.
                pendingImport = null;
                ShowRows(null);
                save.Text = T("حفظ التعريف", "Save definition");
                UiTheme.ShowOperationIssue(this, Text, ex, english, status);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Exports freshly read stored boxes from the service rather than the grid, so an unapplied
        /// import preview is never written, to the chosen .xlsx file.
        /// </summary>
        private async Task ExportAsync()
        {
            if (previewOnly || busy || reloadRequired || !schemaAvailable) return;
            using (var picker = new SaveFileDialog
            {
                Title = T("تصدير تعريفات الصناديق", "Export cashbox definitions"),
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                AddExtension = true,
                FileName = "cashboxes-" + DateTime.Today.ToString("yyyyMMdd") + ".xlsx"
            })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                SetBusy(true);
                try
                {
                    var actor = Actor();
                    var target = picker.FileName;
                    var publicationGuard = new SessionPublicationGuard(null, null);
                    // Reading, conversion and writing all run on a worker thread; the returned
                    // count is shown in the status.
                    int count = await Task.Run(() =>
                    {
                        using (DataTable export = CashBoxWorkbook.CreateExport(ApplicationServices.CashBoxes.GetAll(actor)))
                            return ExcelWorkbookWriter.WriteCompleteFile(export, "CashBoxes", target,
                                publicationGuard.PublicationLease);
                    });
                    SetStatus("صُدّر {0} صندوق؛ لا يحتوي الملف أرصدة مالية.", "Exported {0} cashboxes; the file contains no balances.", true, count);
                }
                catch (Exception ex)
                {
                    // Export failures go to the file-output notification rather than the status
                    // line.
                    AppNotifications.ShowFileOutputIssue(this, "تصدير تعريفات الصناديق", ex, english);
                }
                finally { SetBusy(false); }
            }
        }

        /// <summary>
        /// A control is enabled only when not busy; then, in preview mode only the grid qualifies,
        /// and without the schema or after a failed reload only Close and the grid do. For example,
        /// with busy false and the schema missing, Close and the grid are enabled and every input
        /// and other button is disabled.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            foreach (var control in new Control[] { code, boxName, employee, employeeDropdown, active, create, save, import, export, close, grid })
                control.Enabled = !value && (!previewOnly || control == grid) && (schemaAvailable && !reloadRequired || control == close || control == grid);
        }

        /// <summary>
        /// Runs when a save committed but the re-read failed: it clears the editor while
        /// ClearEditor still works, sets reloadRequired so no further edit, save, import or export
        /// is accepted, logs the error, and shows a reopen message.
        /// </summary>
        private void ApplyConfirmedReloadFailure(Exception error)
        {
            ClearEditor();
            reloadRequired = true;
            AppDiagnostics.Log("CashBoxReloadAfterSave", error);
            SetStatus(
                "حُفظت تعريفات الصناديق، لكن تعذر تحديث القائمة. أغلق الشاشة وافتحها مجددًا قبل أي إعادة محاولة.",
                "Cashbox definitions were saved, but the list could not refresh. Reopen this screen before retrying.");
            // Applies enablement again under the new flag; busy is still true here, and
            // SaveAsync's finally then calls SetBusy(false), which leaves only Close and the grid
            // enabled.
            SetBusy(busy);
        }

        /// <summary>
        /// Stores both language texts with their arguments and success flag, then renders the
        /// status and measures its height again.
        /// </summary>
        private void SetStatus(string arabic, string englishText, bool? success = null, params object[] arguments)
        {
            statusArabic = arabic;
            statusEnglish = englishText;
            statusArguments = arguments;
            statusSuccess = success;
            PresentStatus();
            LayoutResponsive();
        }

        private void PresentStatus()
        {
            // The format arguments are applied to whichever language is active, so both texts must
            // use the same placeholders.
            UiTheme.SetStatus(status, string.Format(T(statusArabic ?? string.Empty, statusEnglish ?? string.Empty), statusArguments), statusSuccess);
            status.AccessibleName = status.Text;
            status.AccessibleRole = AccessibleRole.StatusBar;
            status.AutoEllipsis = false;
            status.UseMnemonic = false;
        }

        /// <summary>
        /// Combo box item. The combo displays ToString, which is the name alone when there is no id
        /// and otherwise the id, a dash and the name, for example "E001 — Sample cashier".
        /// </summary>
        private sealed class EmployeeChoice
        {
            internal string Id;
            internal string Name;
            public override string ToString()
            {
                return string.IsNullOrEmpty(Id) ? Name : Id + " — " + Name;
            }
        }
    }
}
