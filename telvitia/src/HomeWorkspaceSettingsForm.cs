/*
 * Runs a dialog where the user picks how the home workspace shows its modules: a Basic or Full
 * preset, or a Custom set whose modules are checked and reordered in a list. The constructor
 * copies the incoming preferences, builds the controls, fills the list and applies the starting
 * mode. Radio changes go through ApplyMode, which locks or unlocks the list and keeps a custom
 * draft so that leaving Custom and returning restores the custom checks and order. Reordering uses
 * MoveItem, reached from the move buttons, Alt+Up/Down and drag-and-drop inside the list. Save
 * writes SelectedPreferences and closes with OK, while Close and Escape close with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class HomeWorkspaceSettingsForm : Form
    {
        /// <summary>
        /// Decides whether Present translates the Arabic source text, and mirrors alignment,
        /// docking, grid columns and footer flow.
        /// </summary>
        private readonly bool leftToRight;
        private readonly RadioButton basicOption = new RadioButton { Name = "homeWorkspaceBasicOption" };
        private readonly RadioButton fullOption = new RadioButton { Name = "homeWorkspaceFullOption" };
        private readonly RadioButton customOption = new RadioButton { Name = "homeWorkspaceCustomOption" };
        private readonly CheckedListBox moduleList = new CheckedListBox { Name = "homeWorkspaceModuleList" };
        private readonly AccessibleAntdButton moveUpButton = new AccessibleAntdButton { Name = "homeWorkspaceMoveUp" };
        private readonly AccessibleAntdButton moveDownButton = new AccessibleAntdButton { Name = "homeWorkspaceMoveDown" };
        private readonly AccessibleAntdButton saveButton = new AccessibleAntdButton { Name = "homeWorkspaceSave" };
        private readonly AccessibleAntdButton resetButton = new AccessibleAntdButton { Name = "homeWorkspaceReset" };
        private readonly AccessibleAntdButton closeButton = new AccessibleAntdButton { Name = "homeWorkspaceClose" };
        /// <summary>
        /// Drag state set on mouse down; a dragSourceIndex of -1 means the press was not on an
        /// item.
        /// </summary>
        private Point dragStart;
        private int dragSourceIndex = -1;
        /// <summary>
        /// Mode handled by the last ApplyMode call, null before the first call and after a reset;
        /// ApplyMode compares against it to detect entering or leaving Custom.
        /// </summary>
        private HomeWorkspaceMode? appliedMode;
        /// <summary>
        /// Custom checks and order saved when the user leaves Custom, used to rebuild the list on
        /// returning to Custom.
        /// </summary>
        private HomeWorkspacePreferences? customDraft;

        internal HomeWorkspaceSettingsForm(HomeWorkspacePreferences? current, bool leftToRight)
        {
            this.leftToRight = leftToRight;
            // A null input becomes Full with every catalog id; the dialog keeps the result of
            // Clone rather than the passed instance.
            SelectedPreferences = (current ?? new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds())).Clone();
            if (SelectedPreferences.Mode == HomeWorkspaceMode.Custom)
            {
                // Seeding the draft here makes the first ApplyMode(Custom) rebuild the list from
                // it, because appliedMode is still null.
                customDraft = SelectedPreferences.Clone();
            }
            Text = Present("تخصيص مساحة العمل");
            ClientSize = new Size(680, 610);
            MinimumSize = new Size(520, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            KeyPreview = true;
            BuildLayout();
            // Modules are filled before ApplyMode so that a preset mode can overwrite the checks
            // afterwards.
            PopulateModules(SelectedPreferences);
            ApplyMode(SelectedPreferences.Mode);
            UiTheme.Apply(this);
            UiDirection.Apply(this, leftToRight);
            // If a control with this key is present once theme and direction are applied, it is
            // taken out of the form and disposed.
            Control? statusStrip = Controls["__UiStatusStrip"];
            if (statusStrip != null)
            {
                Controls.Remove(statusStrip);
                statusStrip.Dispose();
            }
            // Runs after UiDirection.Apply so the colours, footer flow and button text and icons
            // set here are the ones left in place.
            ApplyThemeAfterDirection();
            KeyDown += HomeWorkspaceSettingsForm_KeyDown;
        }

        /// <summary>
        /// Starts as the copy of the input and is replaced only by a successful Save, so callers
        /// should read it after an OK result.
        /// </summary>
        internal HomeWorkspacePreferences SelectedPreferences { get; private set; }

        /// <summary>
        /// The Arabic text is shown unchanged in right-to-left mode and passed through
        /// UiLanguageCatalog when leftToRight is set.
        /// </summary>
        private string Present(string arabic)
        {
            return leftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;
        }

        private void BuildLayout()
        {
            Panel header = new Panel
            {
                Name = "homeWorkspaceHeader",
                Dock = DockStyle.Top,
                Height = 88,
                Padding = new Padding(24, 12, 24, 8)
            };
            Label title = new Label
            {
                Name = "homeWorkspaceTitle",
                Dock = DockStyle.Top,
                Height = 34,
                Text = Present("تخصيص مساحة العمل"),
                TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight,
                Font = AppFonts.Create(16, FontStyle.Bold)
            };
            Label subtitle = new Label
            {
                Name = "homeWorkspaceSubtitle",
                Dock = DockStyle.Fill,
                Text = Present("اختر عرضًا أساسيًا أو كاملًا، أو رتّب الأقسام التي تستخدمها يوميًا."),
                TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
            };
            header.Controls.Add(subtitle);
            // Docking works through the controls from the last added, so the title takes the top
            // edge first and the subtitle fills what is left.
            header.Controls.Add(title);

            AntdUI.Panel body = new AntdUI.Panel
            {
                Name = "homeWorkspaceBody",
                Dock = DockStyle.Fill,
                Back = UiTheme.Surface,
                BackColor = UiTheme.Background,
                Padding = new Padding(24, 18, 24, 18),
                Radius = 12
            };

            TableLayoutPanel modeGrid = new TableLayoutPanel
            {
                Name = "homeWorkspaceModeGrid",
                Dock = DockStyle.Top,
                Height = 54,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = UiTheme.Surface
            };
            modeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            modeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            modeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            ConfigureModeOption(basicOption, "أساسي");
            ConfigureModeOption(fullOption, "كامل");
            ConfigureModeOption(customOption, "مخصص");
            // Basic and Custom swap the outer columns with reading direction, and Full stays in
            // the middle column.
            modeGrid.Controls.Add(basicOption, leftToRight ? 0 : 2, 0);
            modeGrid.Controls.Add(fullOption, 1, 0);
            modeGrid.Controls.Add(customOption, leftToRight ? 2 : 0, 0);

            Label guidance = new Label
            {
                Name = "homeWorkspaceGuidance",
                Dock = DockStyle.Top,
                Height = 52,
                Padding = new Padding(0, 8, 0, 4),
                Text = Present("في الوضع المخصص: حدّد الأقسام، ثم اسحب لترتيبها أو استخدم زري التحريك."),
                TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight,
                ForeColor = UiTheme.MutedText
            };

            Panel actions = new Panel
            {
                Name = "homeWorkspaceListActions",
                Dock = leftToRight ? DockStyle.Left : DockStyle.Right,
                Width = 116,
                BackColor = UiTheme.Surface
            };
            moveUpButton.SetBounds(8, 8, 100, 44);
            moveDownButton.SetBounds(8, 62, 100, 44);
            ConfigureAction(moveUpButton, "تحريك لأعلى", AppIcon.Back);
            ConfigureAction(moveDownButton, "تحريك لأسفل", AppIcon.Forward);
            // The Back icon is turned into an up arrow by putting a 90-degree rotation about
            // (512,512) on every path element of its SVG.
            moveUpButton.IconSvg = OutlinedIcons.Svg(AppIcon.Back, false).Replace("<path ", "<path transform=\"rotate(90 512 512)\" ");
            moveDownButton.IconSvg = OutlinedIcons.Down();
            // -1 moves the selected item up and +1 moves it down; MoveSelected ignores moves past
            // either end.
            moveUpButton.Click += (sender, args) => MoveSelected(-1);
            moveDownButton.Click += (sender, args) => MoveSelected(1);
            actions.Controls.Add(moveUpButton);
            actions.Controls.Add(moveDownButton);

            moduleList.Dock = DockStyle.Fill;
            moduleList.CheckOnClick = true;
            moduleList.IntegralHeight = false;
            moduleList.BorderStyle = BorderStyle.FixedSingle;
            moduleList.Font = AppFonts.Create(11);
            moduleList.ItemHeight = 34;
            // Without AllowDrop the list would never raise DragEnter or DragDrop.
            moduleList.AllowDrop = true;
            moduleList.AccessibleName = Present("الأقسام الظاهرة وترتيبها");
            moduleList.MouseDown += ModuleList_MouseDown;
            moduleList.MouseMove += ModuleList_MouseMove;
            moduleList.DragEnter += ModuleList_DragEnter;
            moduleList.DragDrop += ModuleList_DragDrop;

            Panel listHost = new Panel
            {
                Name = "homeWorkspaceListHost",
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 8, 0, 0),
                BackColor = UiTheme.Surface
            };
            listHost.Controls.Add(moduleList);
            // The actions panel is added after the list so it docks to its side first, and the
            // list fills the remaining width.
            listHost.Controls.Add(actions);

            body.Controls.Add(listHost);
            body.Controls.Add(guidance);
            body.Controls.Add(modeGrid);

            FlowLayoutPanel footer = new FlowLayoutPanel
            {
                Name = "homeWorkspaceFooter",
                Dock = DockStyle.Bottom,
                Height = 72,
                Padding = new Padding(18, 13, 18, 13),
                WrapContents = false,
                FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                BackColor = UiTheme.Background
            };
            ConfigureAction(saveButton, "حفظ", AppIcon.Save);
            ConfigureAction(resetButton, "استعادة الافتراضي", AppIcon.Refresh);
            ConfigureAction(closeButton, "إغلاق", AppIcon.Close);
            saveButton.Type = AntdUI.TTypeMini.Primary;
            saveButton.Size = new Size(124, 44);
            resetButton.Size = new Size(154, 44);
            closeButton.Size = new Size(124, 44);
            saveButton.Click += SaveButton_Click;
            resetButton.Click += (sender, args) =>
            {
                // Clearing appliedMode first stops ApplyMode from saving the current checks as a
                // draft. Reset then shows Full with every module in catalog order, but does not
                // change SelectedPreferences or close the dialog.
                customDraft = null;
                appliedMode = null;
                PopulateModules(new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds()));
                ApplyMode(HomeWorkspaceMode.Full);
            };
            closeButton.Click += (sender, args) =>
            {
                // Cancel leaves SelectedPreferences as it was.
                DialogResult = DialogResult.Cancel;
                Close();
            };
            footer.Controls.Add(saveButton);
            footer.Controls.Add(resetButton);
            footer.Controls.Add(closeButton);

            Controls.Add(body);
            Controls.Add(footer);
            // The header is added last so it docks to the top first, the footer takes the bottom,
            // and the body fills between them.
            Controls.Add(header);
            UiTheme.ApplyDialogHeader(header, title, subtitle, null);
            AntdThemeAdapter.Apply(body);
        }

        private void ConfigureModeOption(RadioButton option, string arabicText)
        {
            option.Dock = DockStyle.Fill;
            option.Text = Present(arabicText);
            option.Font = AppFonts.Create(10.5f, FontStyle.Bold);
            option.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            option.AccessibleName = option.Text;
            // CheckedChanged fires on the radio turning off as well as the one turning on, so only
            // the newly checked one calls ApplyMode. ApplyMode sets Checked itself, which can
            // raise this handler again.
            option.CheckedChanged += (sender, args) =>
            {
                if (option.Checked)
                {
                    ApplyMode(GetSelectedMode());
                }
            };
        }

        private void ConfigureAction(AccessibleAntdButton button, string arabicText, AppIcon icon)
        {
            button.Text = Present(arabicText);
            button.AccessibleName = button.Text;
            button.IconSvg = OutlinedIcons.Svg(icon, true);
            button.IconSize = new Size(18, 18);
            button.IconPosition = leftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            DesktopComponents.StyleOutlinedFooterAction(button, false);
        }

        /// <summary>
        /// Reapplies colours, footer flow and button setup after the direction pass. The Name
        /// strings from BuildLayout must match these lookups, because First throws when no control
        /// is found.
        /// </summary>
        private void ApplyThemeAfterDirection()
        {
            BackColor = UiTheme.Background;
            ScreenChrome.Relayout(Controls.Find("homeWorkspaceHeader", true).OfType<Panel>().First());
            Controls.Find("homeWorkspaceModeGrid", true).OfType<TableLayoutPanel>().First().BackColor = UiTheme.Surface;
            foreach (RadioButton option in new[] { basicOption, fullOption, customOption })
            {
                option.BackColor = UiTheme.Surface;
                option.ForeColor = UiTheme.Text;
            }
            FlowLayoutPanel footer = Controls.Find("homeWorkspaceFooter", true).OfType<FlowLayoutPanel>().First();
            footer.BackColor = UiTheme.Background;
            // With RightToLeft off, only FlowDirection decides the order, so Save always sits at
            // the reading-start edge.
            footer.RightToLeft = RightToLeft.No;
            footer.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            moduleList.BackColor = UiTheme.Surface;
            moduleList.ForeColor = UiTheme.Text;
            ConfigureAction(moveUpButton, "تحريك لأعلى", AppIcon.Back);
            ConfigureAction(moveDownButton, "تحريك لأسفل", AppIcon.Forward);
            // ConfigureAction just replaced the move icons with the plain Back and Forward ones,
            // so the rotated up arrow and down arrow are set again.
            moveUpButton.IconSvg = OutlinedIcons.Svg(AppIcon.Back, false).Replace("<path ", "<path transform=\"rotate(90 512 512)\" ");
            moveDownButton.IconSvg = OutlinedIcons.Down();
            ConfigureAction(saveButton, "حفظ", AppIcon.Save);
            ConfigureAction(resetButton, "استعادة الافتراضي", AppIcon.Refresh);
            ConfigureAction(closeButton, "إغلاق", AppIcon.Close);
            UiTheme.ApplyPrimaryButton(saveButton);
        }

        /// <summary>
        /// Rebuilds the list with the preference's ids that exist in the catalog, in saved order,
        /// followed by the remaining catalog modules in catalog order. Ids match ignoring case and
        /// unknown ids are dropped. For example, catalog A,B,C and saved [c,X,a] give c,a,B. Checks
        /// come from ResolveCheckedIds, and the selection follows the previously selected id.
        /// </summary>
        private void PopulateModules(HomeWorkspacePreferences preferences)
        {
            // Read before the items are cleared, so the selection can be restored by id.
            string selectedModuleId = GetSelectedModuleId();
            // ToDictionary throws if two catalog ids differ only by case.
            Dictionary<string, HomeWorkspaceModuleOption> options = HomeWorkspaceModuleCatalog.Items.ToDictionary(
                item => item.Id,
                StringComparer.OrdinalIgnoreCase);
            List<string> orderedIds = preferences.OrderedVisibleModuleIds
                .Where(options.ContainsKey)
                .ToList();
            foreach (HomeWorkspaceModuleOption option in HomeWorkspaceModuleCatalog.Items)
            {
                if (!orderedIds.Contains(option.Id, StringComparer.OrdinalIgnoreCase))
                {
                    orderedIds.Add(option.Id);
                }
            }

            // BeginUpdate with EndUpdate in finally stops a redraw after each added item and
            // always restores painting.
            moduleList.BeginUpdate();
            try
            {
                moduleList.Items.Clear();
                HashSet<string> visibleIds = ResolveCheckedIds(preferences);
                foreach (string id in orderedIds)
                {
                    HomeWorkspaceModuleOption option = options[id];
                    int index = moduleList.Items.Add(new ModuleListItem(option.Id, Present(option.ArabicTitle)));
                    moduleList.SetItemChecked(index, visibleIds.Contains(id));
                    if (string.Equals(id, selectedModuleId, StringComparison.OrdinalIgnoreCase))
                    {
                        moduleList.SelectedIndex = index;
                    }
                }
            }
            finally
            {
                moduleList.EndUpdate();
            }

            // If the old selection is gone or nothing was selected, the first item is selected so
            // the move buttons have a target.
            if (moduleList.SelectedIndex < 0 && moduleList.Items.Count > 0)
            {
                moduleList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Basic checks BasicIds and Full checks AllIds; any other mode checks exactly the saved
        /// ids.
        /// </summary>
        private static HashSet<string> ResolveCheckedIds(HomeWorkspacePreferences preferences)
        {
            IEnumerable<string> visible = preferences.Mode == HomeWorkspaceMode.Basic
                ? HomeWorkspaceModuleCatalog.BasicIds()
                : preferences.Mode == HomeWorkspaceMode.Full
                    ? HomeWorkspaceModuleCatalog.AllIds()
                    : preferences.OrderedVisibleModuleIds;
            return new HashSet<string>(visible, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When leaving Custom, the current checks are saved before a preset overwrites them. When
        /// entering Custom from another mode with a draft, the list is rebuilt from it. The list
        /// and move buttons are enabled only in Custom. Preset modes reset the checks but keep the
        /// current item order. appliedMode is updated last so the next call sees this mode as the
        /// previous one.
        /// </summary>
        private void ApplyMode(HomeWorkspaceMode mode)
        {
            if (appliedMode == HomeWorkspaceMode.Custom && mode != HomeWorkspaceMode.Custom)
            {
                // GetCheckedModuleIds returns ids in list order, so the draft keeps the custom
                // order as well as the checks.
                customDraft = new HomeWorkspacePreferences(HomeWorkspaceMode.Custom, GetCheckedModuleIds());
            }
            else if (mode == HomeWorkspaceMode.Custom && appliedMode != HomeWorkspaceMode.Custom && customDraft != null)
            {
                PopulateModules(customDraft);
            }

            basicOption.Checked = mode == HomeWorkspaceMode.Basic;
            fullOption.Checked = mode == HomeWorkspaceMode.Full;
            customOption.Checked = mode == HomeWorkspaceMode.Custom;
            bool editable = mode == HomeWorkspaceMode.Custom;
            moduleList.Enabled = editable;
            moveUpButton.Enabled = editable;
            moveDownButton.Enabled = editable;
            if (!editable)
            {
                HashSet<string> visible = new HashSet<string>(
                    mode == HomeWorkspaceMode.Basic ? HomeWorkspaceModuleCatalog.BasicIds() : HomeWorkspaceModuleCatalog.AllIds(),
                    StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < moduleList.Items.Count; index++)
                {
                    moduleList.SetItemChecked(index, visible.Contains(((ModuleListItem)moduleList.Items[index]).Id));
                }
            }
            appliedMode = mode;
        }

        /// <summary>
        /// Custom takes priority, then Basic; if no radio is checked the result is Full.
        /// </summary>
        private HomeWorkspaceMode GetSelectedMode()
        {
            if (customOption.Checked)
            {
                return HomeWorkspaceMode.Custom;
            }
            return basicOption.Checked ? HomeWorkspaceMode.Basic : HomeWorkspaceMode.Full;
        }

        /// <summary>
        /// Custom needs at least one checked module, otherwise a notice is shown and the dialog
        /// stays open. Preset modes are saved with their current checked ids in list order.
        /// </summary>
        private void SaveButton_Click(object? sender, EventArgs e)
        {
            HomeWorkspaceMode mode = GetSelectedMode();
            List<string> ids = GetCheckedModuleIds();
            if (mode == HomeWorkspaceMode.Custom && ids.Count == 0)
            {
                AppNotifications.Show(
                    this,
                    Present("اختر قسمًا واحدًا على الأقل."),
                    Present("تخصيص مساحة العمل"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            SelectedPreferences = new HomeWorkspacePreferences(mode, ids);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Collects the checked ids top to bottom, so the list order becomes the saved order.
        /// </summary>
        private List<string> GetCheckedModuleIds()
        {
            List<string> ids = new List<string>();
            for (int index = 0; index < moduleList.Items.Count; index++)
            {
                if (moduleList.GetItemChecked(index))
                {
                    ids.Add(((ModuleListItem)moduleList.Items[index]).Id);
                }
            }
            return ids;
        }

        private string GetSelectedModuleId()
        {
            return moduleList.SelectedItem is ModuleListItem item ? item.Id : string.Empty;
        }

        /// <summary>
        /// For example, -1 on the top item gives a target of -1, so the call returns without moving
        /// anything.
        /// </summary>
        private void MoveSelected(int direction)
        {
            int source = moduleList.SelectedIndex;
            int target = source + direction;
            if (source < 0 || target < 0 || target >= moduleList.Items.Count)
            {
                return;
            }
            MoveItem(source, target);
        }

        /// <summary>
        /// Removing an item loses its check, so the check is read first and set again at the new
        /// index. The selection follows the item. For example, [A,B,C] moved from 0 to 2 removes A
        /// to give [B,C], then inserts it to give [B,C,A].
        /// </summary>
        private void MoveItem(int source, int target)
        {
            if (source < 0 || target < 0 || source >= moduleList.Items.Count || target >= moduleList.Items.Count || source == target)
            {
                return;
            }
            object item = moduleList.Items[source];
            bool checkedState = moduleList.GetItemChecked(source);
            moduleList.Items.RemoveAt(source);
            moduleList.Items.Insert(target, item);
            moduleList.SetItemChecked(target, checkedState);
            moduleList.SelectedIndex = target;
        }

        private void ModuleList_MouseDown(object? sender, MouseEventArgs e)
        {
            // IndexFromPoint returns -1 when the press is not over an item, which blocks a drag in
            // MouseMove.
            dragSourceIndex = moduleList.IndexFromPoint(e.Location);
            dragStart = e.Location;
        }

        private void ModuleList_MouseMove(object? sender, MouseEventArgs e)
        {
            // Drags start only in Custom mode, with the left button held, after a press on an
            // item.
            if (!customOption.Checked || dragSourceIndex < 0 || e.Button != MouseButtons.Left)
            {
                return;
            }
            Size dragSize = SystemInformation.DragSize;
            // The system drag rectangle is centred on the press point; a drag starts only when the
            // pointer leaves it, so ordinary clicks still toggle checks.
            Rectangle dragRectangle = new Rectangle(dragStart.X - (dragSize.Width / 2), dragStart.Y - (dragSize.Height / 2), dragSize.Width, dragSize.Height);
            if (!dragRectangle.Contains(e.Location))
            {
                // The payload is the boxed source index, which DragEnter and DragDrop accept only
                // as int data.
                moduleList.DoDragDrop(dragSourceIndex, DragDropEffects.Move);
            }
        }

        private void ModuleList_DragEnter(object? sender, DragEventArgs e)
        {
            e.Effect = customOption.Checked && e.Data.GetDataPresent(typeof(int))
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        private void ModuleList_DragDrop(object? sender, DragEventArgs e)
        {
            if (!customOption.Checked || !e.Data.GetDataPresent(typeof(int)))
            {
                return;
            }
            int source = (int)e.Data.GetData(typeof(int));
            Point client = moduleList.PointToClient(new Point(e.X, e.Y));
            int target = moduleList.IndexFromPoint(client);
            // A drop below the last item moves the dragged item to the end.
            if (target < 0)
            {
                target = moduleList.Items.Count - 1;
            }
            MoveItem(source, target);
            // Cleared so later mouse moves do not start a drag until the next press on an item.
            dragSourceIndex = -1;
        }

        private void HomeWorkspaceSettingsForm_KeyDown(object? sender, KeyEventArgs e)
        {
            // KeyPreview lets the form see these keys before the focused control; Escape matches
            // the Close button.
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
            else if (e.Alt && e.KeyCode == Keys.Up)
            {
                MoveSelected(-1);
                e.Handled = true;
            }
            else if (e.Alt && e.KeyCode == Keys.Down)
            {
                MoveSelected(1);
                e.Handled = true;
            }
        }

        /// <summary>
        /// CheckedListBox shows each item through ToString, so the list displays the title while
        /// the id stays available for saving.
        /// </summary>
        private sealed class ModuleListItem
        {
            internal ModuleListItem(string id, string text)
            {
                Id = id;
                Text = text;
            }

            internal string Id { get; private set; }
            private string Text { get; set; }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
