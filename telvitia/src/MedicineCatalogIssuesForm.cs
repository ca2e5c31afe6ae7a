/*
 * Shows a resizable dialog that lists catalog validation issues in a read-only grid, one row per
 * issue, under a header with the title and issue count and above a footer with a close button. All
 * captions pass through Localize, so they stay as the Arabic literals in right-to-left mode and go
 * through UiLanguageCatalog.Translate when leftToRight is set. The grid runs in virtual mode:
 * RowCount is set to the issue count and CellValueNeeded reads each cell from the issues list by
 * index as rows are drawn. Escape or the close button closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class MedicineCatalogIssuesForm : Form
    {
        private readonly IReadOnlyList<MedicineCatalogValidationIssue> issues;
        private readonly bool leftToRight;
        private readonly DataGridView grid = new DataGridView
        {
            Name = "catalogIssuesGrid",
            ReadOnly = true
        };
        private readonly AntdUI.Button close = DesktopComponents.Action(
            "catalogIssuesClose",
            "إغلاق",
            AppIcon.Close,
            false);

        internal MedicineCatalogIssuesForm(
            IReadOnlyList<MedicineCatalogValidationIssue> issues,
            bool leftToRight)
        {
            // A null list throws; an empty list is allowed and gives zero rows, where the grid
            // shows the empty-state text passed to ApplyDataGridQuality.
            this.issues = issues ?? throw new ArgumentNullException("issues");
            // Must be assigned before the first Localize call, since Localize reads this field.
            this.leftToRight = leftToRight;
            Name = "MedicineCatalogIssuesForm";
            Text = Localize("تفاصيل أخطاء الملف");
            ClientSize = new Size(820, 560);
            MinimumSize = new Size(560, 420);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Font = AppFonts.Create(9.5F);
            // KeyPreview lets the form see key presses before the focused control, so Escape still
            // closes the dialog while the grid has focus.
            KeyPreview = true;
            KeyDown += (sender, args) =>
            {
                if (args.KeyCode == Keys.Escape)
                {
                    Close();
                }
            };

            var header = new Panel
            {
                Name = "catalogIssuesHeader",
                Dock = DockStyle.Top,
                Height = 88,
                Padding = new Padding(24, 12, 24, 8)
            };
            var title = new Label
            {
                Name = "catalogIssuesTitle",
                Dock = DockStyle.Top,
                Height = 38,
                Text = Text,
                Font = AppFonts.Create(16F, FontStyle.Bold)
            };
            var summary = new Label
            {
                Name = "catalogIssuesSummary",
                Dock = DockStyle.Fill,
                Text = string.Format(Localize("عدد الأخطاء: {0}"), issues.Count)
            };
            // Docking follows reverse add order: title, added last, takes the top strip first and
            // summary fills what is left; the same rule docks header, then footer, then lets the
            // grid fill the middle.
            header.Controls.Add(summary);
            header.Controls.Add(title);

            var footer = new FlowLayoutPanel
            {
                Name = "catalogIssuesFooter",
                Dock = DockStyle.Bottom,
                Height = 68,
                WrapContents = false,
                Padding = new Padding(20, 10, 20, 8)
            };
            close.Size = new Size(108, 44);
            close.Text = Localize("إغلاق");
            close.AccessibleName = close.Text;
            close.Click += (sender, args) => Close();
            footer.Controls.Add(close);

            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.Tag = UiTheme.PreserveLocalizedGridDirection;
            grid.AccessibleName = Localize("قائمة أخطاء استيراد الأصناف");
            Controls.Add(grid);
            Controls.Add(footer);
            Controls.Add(header);
            UiTheme.Apply(this);
            UiTheme.ApplyDataGridQuality(grid, Localize("لا توجد أخطاء في الملف."));
            // Set after the theme calls, so these grid settings are the final values whatever
            // those calls assign.
            grid.AutoGenerateColumns = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.VirtualMode = true;
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "catalogIssuesRow",
                HeaderText = Localize("الصف"),
                Width = 90,
                MinimumWidth = 70,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "catalogIssuesReason",
                HeaderText = Localize("المشكلة"),
                MinimumWidth = 240,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.CellValueNeeded += (sender, args) =>
            {
                // Leaves Value unset for any index outside the list, so a mismatch between
                // RowCount and the list cannot throw.
                if (args.RowIndex < 0 || args.RowIndex >= this.issues.Count)
                {
                    return;
                }
                var issue = this.issues[args.RowIndex];
                // Column 0 shows the row number in invariant culture, e.g. 12 gives "12", while
                // zero or negative numbers show a dash; the other column shows FormatMessage for
                // the current direction.
                args.Value = args.ColumnIndex == 0
                    ? issue.RowNumber > 0
                        ? issue.RowNumber.ToString(
                            System.Globalization.CultureInfo.InvariantCulture)
                        : "—"
                    : issue.FormatMessage(this.leftToRight);
            };
            // Set after the handler is attached; this count decides which row indices
            // CellValueNeeded is asked for.
            grid.RowCount = issues.Count;
            UiDirection.Apply(this, leftToRight);
            UiTheme.ApplyStatusStripPresentation(this, leftToRight);
            // Texts and accessible names are assigned again after the direction and theme calls,
            // so the localized values are what remain.
            close.Text = Localize("إغلاق");
            close.AccessibleName = close.Text;
            grid.AccessibleName = Localize("قائمة أخطاء استيراد الأصناف");
            header.BackColor = UiTheme.Background;
            footer.BackColor = UiTheme.Background;
            title.BackColor = UiTheme.Background;
            title.ForeColor = UiTheme.Text;
            summary.BackColor = UiTheme.Background;
            summary.ForeColor = UiTheme.MutedText;
            // With the footer's own mirroring off, FlowDirection alone places the button: left
            // edge in leftToRight, right edge otherwise.
            footer.RightToLeft = RightToLeft.No;
            footer.FlowDirection = leftToRight
                ? FlowDirection.LeftToRight
                : FlowDirection.RightToLeft;
            DesktopComponents.StyleOutlinedFooterAction(close, false);
        }

        /// <summary>
        /// Returns the Arabic text unchanged in right-to-left mode and its translation otherwise.
        /// </summary>
        private string Localize(string arabicText)
        {
            return leftToRight
                ? UiLanguageCatalog.Translate(arabicText)
                : arabicText;
        }
    }
}
