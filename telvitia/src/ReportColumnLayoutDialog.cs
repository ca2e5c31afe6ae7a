/*
 * Shows report grid columns as a checked list that the user can reorder and show or hide, then
 * returns the chosen layout as column names. TryGetLayout creates the dialog and shows it modally.
 * If the user applies, it reads back the checked names and the full item order before the dialog
 * is disposed. Required columns are forced back to checked by the ItemCheck handler, and Apply
 * refuses a layout with nothing checked. ApplyPresentation swaps the texts between Arabic and
 * translated forms and mirrors docking and flow for the text direction. It then calls
 * LayoutResponsive to size buttons and the header from DPI and the measured text, and it may run
 * again later to change direction.
 */
using AntdUI;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>Lightweight presentation-only dialog for report column visibility and order.</summary>
    internal sealed class ReportColumnLayoutDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Each item is a ColumnChoice: its Name is the grid column key used for the results, and
        /// its display text is the header text.
        /// </summary>
        private readonly CheckedListBox columns = new CheckedListBox { Name = "reportColumns" };
        private readonly System.Windows.Forms.Label title = new System.Windows.Forms.Label { Name = "reportColumnsTitle" };
        private readonly System.Windows.Forms.Label subtitle = new System.Windows.Forms.Label { Name = "reportColumnsSubtitle" };
        private readonly System.Windows.Forms.Panel header = new System.Windows.Forms.Panel { Name = "reportColumnsHeader" };
        private readonly AntdUI.Panel body = DesktopComponents.Card("reportColumnsBody");
        private readonly System.Windows.Forms.FlowLayoutPanel moveActions = new System.Windows.Forms.FlowLayoutPanel { Name = "reportColumnMoveActions" };
        private readonly System.Windows.Forms.FlowLayoutPanel actions = new System.Windows.Forms.FlowLayoutPanel { Name = "reportColumnActions" };
        private readonly AntdUI.Button moveUp;
        private readonly AntdUI.Button moveDown;
        private readonly AntdUI.Button selectAll;
        private readonly AntdUI.Button apply;
        private readonly AntdUI.Button close;
        /// <summary>
        /// Can change after construction because ApplyPresentation may be called again with the
        /// other direction; Localize reads it on every call.
        /// </summary>
        private bool leftToRight;
        /// <summary>
        /// Column names that cannot be hidden; matched by exact, case-sensitive name.
        /// </summary>
        private readonly HashSet<string> requiredColumnNames;

        internal ReportColumnLayoutDialog(IEnumerable<System.Windows.Forms.DataGridViewColumn> sourceColumns)
            : this(sourceColumns, UiDirection.IsLeftToRight) { }

        internal ReportColumnLayoutDialog(IEnumerable<System.Windows.Forms.DataGridViewColumn> sourceColumns, bool useLeftToRight)
            : this(sourceColumns, useLeftToRight, null) { }

        internal bool PresentationLeftToRight { get { return leftToRight; } }

        internal ReportColumnLayoutDialog(
            IEnumerable<System.Windows.Forms.DataGridViewColumn> sourceColumns,
            bool useLeftToRight,
            IEnumerable<string> requiredColumns)
        {
            leftToRight = useLeftToRight;
            // A null list means no required columns, and the subtitle then shows the plain
            // instruction text instead.
            requiredColumnNames = new HashSet<string>(
                requiredColumns ?? Enumerable.Empty<string>(),
                StringComparer.Ordinal);
            Text = "تخصيص أعمدة التقرير";
            ClientSize = new Size(560, 500);
            MinimumSize = new Size(450, 410);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            Font = AppFonts.Create(9.5f);
            RightToLeft = useLeftToRight ? System.Windows.Forms.RightToLeft.No : System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = !useLeftToRight;

            header.Dock = System.Windows.Forms.DockStyle.Top;
            header.Height = 76;
            header.Padding = new Padding(20, 10, 20, 8);
            title.Dock = System.Windows.Forms.DockStyle.Top;
            title.Height = 42;
            title.AutoEllipsis = true;
            title.Text = Localize("تخصيص أعمدة التقرير");
            title.TextAlign = ContentAlignment.MiddleRight;
            title.Font = AppFonts.Create(15f, FontStyle.Bold);
            subtitle.Dock = System.Windows.Forms.DockStyle.Fill;
            subtitle.Text = Localize("حدد الأعمدة الظاهرة ورتبها. هذا لا يغيّر بيانات النظام.");
            subtitle.TextAlign = ContentAlignment.MiddleRight;
            header.Controls.Add(subtitle);
            header.Controls.Add(title);

            body.Dock = System.Windows.Forms.DockStyle.Fill;
            body.Padding = new Padding(20, 16, 20, 12);
            body.BackColor = UiTheme.Surface;
            columns.Dock = System.Windows.Forms.DockStyle.Fill;
            columns.CheckOnClick = true;
            columns.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            columns.Font = AppFonts.Create(10f);
            columns.AccessibleName = "ترتيب الأعمدة الظاهرة";
            foreach (var column in sourceColumns)
            {
                // Null entries in the source sequence are skipped instead of raising.
                if (column == null)
                    continue;
                var itemIndex = columns.Items.Add(new ColumnChoice(column.Name, column.HeaderText));
                // A required column starts checked even if it is currently hidden in the grid.
                columns.SetItemChecked(itemIndex, column.Visible || requiredColumnNames.Contains(column.Name));
            }
            // Fires for every check change, including SetItemChecked calls from code; overriding
            // NewValue makes any attempt to uncheck a required column snap back to checked.
            columns.ItemCheck += (sender, args) =>
            {
                var choice = (ColumnChoice)columns.Items[args.Index];
                if (requiredColumnNames.Contains(choice.Name))
                    args.NewValue = CheckState.Checked;
            };

            moveActions.Tag = "UiSurface";
            moveActions.Width = 122;
            moveActions.FlowDirection = FlowDirection.TopDown;
            moveActions.WrapContents = false;
            moveActions.Padding = new Padding(8, 0, 0, 0);
            // These buttons get their final size in LayoutResponsive; the size set in CreateButton
            // is only a starting value.
            moveUp = CreateButton("نقل لأعلى", "moveReportColumnUp", "نقل العمود المحدد لأعلى", MoveUp);
            moveDown = CreateButton("نقل لأسفل", "moveReportColumnDown", "نقل العمود المحدد لأسفل", MoveDown);
            selectAll = CreateButton("إظهار الكل", "showAllReportColumns", "إظهار كل أعمدة التقرير", SelectAll);
            moveUp.IconSvg = OutlinedIcons.Up();
            moveDown.IconSvg = OutlinedIcons.Down();
            selectAll.IconSvg = OutlinedIcons.Svg(AppIcon.Confirm, false);
            moveActions.Controls.Add(moveUp);
            moveActions.Controls.Add(moveDown);
            moveActions.Controls.Add(selectAll);

            actions.Dock = System.Windows.Forms.DockStyle.Bottom;
            actions.Height = 68;
            actions.WrapContents = false;
            actions.Padding = new Padding(20, 10, 20, 8);
            apply = DesktopComponents.Action("applyReportColumns", "تطبيق", AppIcon.Confirm, false);
            close = DesktopComponents.Action("cancelReportColumns", "إلغاء", AppIcon.Close, false);
            // A fixed starting size, replaced by the text- and DPI-based size in LayoutResponsive.
            apply.Size = close.Size = new Size(122, 44);
            apply.Click += (sender, args) => ApplyLayout();
            close.Click += (sender, args) => { DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); };
            actions.Controls.Add(apply);
            actions.Controls.Add(close);

            // Fill-docked controls are added first so the edge-docked panels added after them
            // claim their space before the fill takes the rest; the header also adds subtitle
            // (Fill) before title (Top) for the same reason.
            body.Controls.Add(columns);
            body.Controls.Add(moveActions);
            Controls.Add(body);
            Controls.Add(actions);
            Controls.Add(header);
            columns.SelectedIndexChanged += (sender, args) => UpdateMoveActions();
            Resize += (sender, args) => LayoutResponsive();
            // Lets the form see Return and Escape before the focused list does; SuppressKeyPress
            // stops the key from also reaching that control.
            KeyPreview = true;
            KeyDown += (sender, args) =>
            {
                if (args.KeyCode == Keys.Return)
                {
                    ApplyLayout();
                    args.Handled = args.SuppressKeyPress = true;
                }
                else if (args.KeyCode == Keys.Escape)
                {
                    DialogResult = System.Windows.Forms.DialogResult.Cancel;
                    Close();
                    args.Handled = args.SuppressKeyPress = true;
                }
            };

            UiTheme.Apply(this);
            UiTheme.ApplyTo(columns);
            WinFormsShapeAdapter.ApplyInput(columns);
            // Runs once here so the first display has localized text, direction-specific docking
            // and computed sizes.
            ApplyPresentation(leftToRight);
        }

        private string Localize(string arabicText)
        {
            // Arabic literals are the lookup keys: right-to-left mode shows them as written,
            // left-to-right mode shows their translation.
            return leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        internal void ApplyPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            Text = title.Text = Localize("تخصيص أعمدة التقرير");
            // With required columns, the subtitle lists their header texts, in list order, joined
            // with ", " in left-to-right mode or the Arabic comma otherwise; required names with
            // no matching column are left out.
            subtitle.Text = requiredColumnNames.Count == 0
                ? Localize("حدد الأعمدة الظاهرة ورتبها. هذا لا يغيّر بيانات النظام.")
                : string.Format(
                    Localize("لا يمكن إخفاء الأعمدة المطلوبة: {0}."),
                    string.Join(
                        leftToRight ? ", " : "، ",
                        columns.Items.Cast<ColumnChoice>()
                            .Where(choice => requiredColumnNames.Contains(choice.Name))
                            .Select(choice => choice.ToString())));
            columns.AccessibleName = Localize("ترتيب الأعمدة الظاهرة");
            header.AccessibleName = Text;
            body.AccessibleName = moveActions.AccessibleName = columns.AccessibleName;
            actions.AccessibleName = Localize("إجراءات التقرير");
            SetAction(moveUp, Localize("نقل لأعلى"), Localize("نقل العمود المحدد لأعلى"));
            SetAction(moveDown, Localize("نقل لأسفل"), Localize("نقل العمود المحدد لأسفل"));
            SetAction(selectAll, Localize("إظهار الكل"), Localize("إظهار كل أعمدة التقرير"));
            SetAction(apply, Localize("تطبيق"), Localize("تطبيق تخصيص أعمدة التقرير"));
            SetAction(close, Localize("إلغاء"), Localize("إلغاء تخصيص أعمدة التقرير"));
            UiDirection.Apply(this, leftToRight);
            UiTheme.ApplyStatusStripPresentation(this, leftToRight);
            columns.RightToLeft = leftToRight ? System.Windows.Forms.RightToLeft.No : System.Windows.Forms.RightToLeft.Yes;
            // The move buttons dock to the right edge in left-to-right mode and to the left edge
            // otherwise, with the 8-pixel gap on the side facing the list.
            moveActions.Dock = leftToRight ? System.Windows.Forms.DockStyle.Right : System.Windows.Forms.DockStyle.Left;
            moveActions.Padding = leftToRight ? new Padding(0, 0, 8, 0) : new Padding(8, 0, 0, 0);
            // The panel itself stays left-to-right and only FlowDirection flips, so Apply comes
            // first from the left in left-to-right mode and first from the right otherwise.
            actions.RightToLeft = System.Windows.Forms.RightToLeft.No;
            actions.FlowDirection = leftToRight ? System.Windows.Forms.FlowDirection.LeftToRight : System.Windows.Forms.FlowDirection.RightToLeft;
            body.RightToLeft = moveActions.RightToLeft = System.Windows.Forms.RightToLeft.No;
            header.BackColor = actions.BackColor = UiTheme.Background;
            title.BackColor = subtitle.BackColor = UiTheme.Background;
            title.ForeColor = UiTheme.Text;
            subtitle.ForeColor = UiTheme.MutedText;
            AntdThemeAdapter.Apply(body);
            moveActions.BackColor = UiTheme.Surface;
            foreach (var button in new[] { moveUp, moveDown, selectAll, apply, close })
                DesktopComponents.StyleOutlinedFooterAction(button, false);
            // Text changed above, so sizes are computed again; selection-based button states are
            // refreshed too.
            LayoutResponsive();
            UpdateMoveActions();
        }

        private void LayoutResponsive()
        {
            // Does nothing until the buttons have been assigned.
            if (moveUp == null || apply == null)
                return;
            // DPI below 96 is treated as 96, so the scale is never under 1; at 144 DPI it is 1.5,
            // giving 66-pixel-tall buttons.
            var scale = Math.Max(96, ControlDpi.Of(this)) / 96d;
            int controlHeight = (int)Math.Round(44 * scale);
            // All three side buttons share the widest text width plus 52 scaled pixels; with a
            // widest text of 70 pixels at scale 1.5 that is 70 + 78 = 148.
            int secondaryWidth = new[] { moveUp, moveDown, selectAll }
                .Max(button => TextRenderer.MeasureText(button.Text, button.Font).Width) + (int)Math.Round(52 * scale);
            foreach (var button in new[] { moveUp, moveDown, selectAll })
                button.Size = new Size(secondaryWidth, controlHeight);
            moveActions.Width = secondaryWidth + moveActions.Padding.Horizontal;
            // Footer buttons are at least 112 scaled pixels wide, or wider when their text plus 52
            // scaled pixels needs more.
            foreach (var button in new[] { apply, close })
                button.Size = new Size(
                    Math.Max((int)Math.Round(112 * scale), TextRenderer.MeasureText(button.Text, button.Font).Width + (int)Math.Round(52 * scale)),
                    controlHeight);
            actions.Height = actions.Padding.Vertical + controlHeight + apply.Margin.Vertical;
            // Clamped to 1 so a collapsed header never gives a zero or negative wrap width to the
            // measurement below.
            int textWidth = Math.Max(1, header.ClientSize.Width - header.Padding.Horizontal);
            // Measures the subtitle wrapped to the header's inner width, with 4 pixels of slack,
            // so longer text or lists of required columns grow the header instead of being
            // clipped.
            int subtitleHeight = TextRenderer.MeasureText(subtitle.Text, subtitle.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 4;
            title.Height = (int)Math.Round(42 * scale);
            header.Height = header.Padding.Vertical + title.Height + subtitleHeight;
        }

        private void UpdateMoveActions()
        {
            // No selection (index -1) disables both buttons; the first item cannot move up and the
            // last cannot move down.
            moveUp.Enabled = columns.SelectedIndex > 0;
            moveDown.Enabled = columns.SelectedIndex >= 0 && columns.SelectedIndex < columns.Items.Count - 1;
        }

        internal static bool TryGetLayout(
            System.Windows.Forms.IWin32Window owner,
            IEnumerable<System.Windows.Forms.DataGridViewColumn> sourceColumns,
            out List<string> visibleColumns,
            out List<string> columnOrder)
        {
            return TryGetLayout(owner, sourceColumns, out visibleColumns, out columnOrder, UiDirection.IsLeftToRight);
        }

        internal static bool TryGetLayout(
            System.Windows.Forms.IWin32Window owner,
            IEnumerable<System.Windows.Forms.DataGridViewColumn> sourceColumns,
            out List<string> visibleColumns,
            out List<string> columnOrder,
            bool leftToRight)
        {
            return TryGetLayout(owner, sourceColumns, out visibleColumns, out columnOrder, leftToRight, null);
        }

        internal static bool TryGetLayout(
            System.Windows.Forms.IWin32Window owner,
            IEnumerable<System.Windows.Forms.DataGridViewColumn> sourceColumns,
            out List<string> visibleColumns,
            out List<string> columnOrder,
            bool leftToRight,
            IEnumerable<string> requiredColumns)
        {
            // Results are read inside the using block because the list belongs to the dialog and
            // is disposed with it.
            using (var dialog = new ReportColumnLayoutDialog(sourceColumns, leftToRight, requiredColumns))
            {
                if (dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
                {
                    // The filter index is the item's position in the list, so it lines up with
                    // GetItemChecked; names come back in the user's chosen order.
                    visibleColumns = dialog.columns.Items.Cast<ColumnChoice>()
                        .Where((choice, index) => dialog.columns.GetItemChecked(index))
                        .Select(choice => choice.Name)
                        .ToList();
                    // Holds every column name, hidden or not, in the final list order.
                    columnOrder = dialog.columns.Items.Cast<ColumnChoice>()
                        .Select(choice => choice.Name)
                        .ToList();
                    // Cancel, Escape, closing the window or an empty visible set all end here with
                    // both outputs null and false returned.
                    if (visibleColumns.Count > 0)
                        return true;
                }
            }
            visibleColumns = null;
            columnOrder = null;
            return false;
        }

        private sealed class ColumnChoice
        {
            /// <summary>
            /// Name is the grid column key used for results and required checks; Text is only what
            /// the list shows.
            /// </summary>
            internal ColumnChoice(string name, string text)
            {
                Name = name;
                Text = text;
            }

            internal string Name { get; private set; }
            /// <summary>
            /// CheckedListBox displays items through ToString, so the header text is shown while
            /// the key stays hidden.
            /// </summary>
            public override string ToString() { return Text; }
            private string Text { get; set; }
        }

        private static AntdUI.Button CreateButton(
            string text,
            string name,
            string accessibleName,
            Action action)
        {
            // The icon given here is cleared on the next line; the constructor sets arrow or
            // confirm icons afterwards.
            var button = DesktopComponents.Action(name, text, AppIcon.Forward, false);
            button.IconSvg = null;
            button.AccessibleName = accessibleName;
            button.Size = new Size(106, 44);
            // Bottom margin spaces the stacked buttons in the top-down panel.
            button.Margin = new Padding(0, 0, 0, 8);
            button.Click += (sender, args) => action();
            return button;
        }

        private static void SetAction(AntdUI.Button button, string text, string accessibleName)
        {
            button.Text = text;
            button.AccessibleName = accessibleName;
        }

        private void ApplyLayout()
        {
            var any = false;
            // Only checks whether any index is checked, stopping at the first one found.
            foreach (int _ in columns.CheckedIndices)
            {
                any = true;
                break;
            }
            if (!any)
            {
                // Shows a warning and leaves the dialog open with no DialogResult set, so nothing
                // is returned until a column is checked or the dialog is cancelled.
                AppNotifications.Show(this, Localize("يجب إظهار عمود واحد على الأقل."), Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void MoveUp() { MoveSelected(-1); }
        private void MoveDown() { MoveSelected(1); }

        /// <summary>
        /// Moving selected index 2 with direction -1 gives a target of 1; a target outside 0 to
        /// Count-1, or no selection, does nothing.
        /// </summary>
        private void MoveSelected(int direction)
        {
            var from = columns.SelectedIndex;
            var to = from + direction;
            if (from < 0 || to < 0 || to >= columns.Items.Count)
                return;
            var item = columns.Items[from];
            // Removing and inserting the item drops its checked state, so the state is saved here
            // and restored after the insert.
            var isChecked = columns.GetItemChecked(from);
            columns.Items.RemoveAt(from);
            columns.Items.Insert(to, item);
            columns.SetItemChecked(to, isChecked);
            // Moving the selection with the item lets repeated clicks keep moving the same column
            // and calls UpdateMoveActions through SelectedIndexChanged.
            columns.SelectedIndex = to;
        }

        private void SelectAll()
        {
            // Checks every item; each change goes through the ItemCheck handler, which has nothing
            // to override here because every state is already checked.
            for (var i = 0; i < columns.Items.Count; i++)
                columns.SetItemChecked(i, true);
        }
    }
}
