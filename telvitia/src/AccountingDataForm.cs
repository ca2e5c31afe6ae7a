/*
 * Base window for accounting data screens: it builds a title header, an editor column, a read-only
 * grid and a bottom footer holding a close button, then themes and sizes them. The constructor
 * builds the controls first and applies chrome and theme after; Load fits the window to the
 * screen, and Resize keeps the editor width and close button in place. Derived forms fill the
 * editor through AddField, AddSeparator and CreateActionButton, fill combos with "code - name"
 * entries through LoadAccounts and read the code back through SelectedAccount. JournalLineInput
 * carries the values of one journal line.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    public class AccountingDataForm : Form
    {
        private Panel HeaderPanel;
        private AntdUI.Button CloseButton;
        private AntdUI.Panel AccountingCloseFooter;
        private bool accountingCloseLeftToRight;
        protected readonly Panel Editor = new Panel();
        protected readonly DataGridView Grid = new DataGridView();

        protected AccountingDataForm(string title)
        {
            // InitializeComponent must run before the theme step, because the theme step
            // dereferences HeaderPanel and AccountingCloseFooter, which only exist afterwards.
            InitializeComponent(title);
            ApplyAccountingDataVisualTheme();
            // The header and title are found again by the names given in InitializeComponent; if
            // no header is found, ScreenChrome.Apply is skipped.
            var headerPanel = this.Controls.Find("accountingDataHeader", true)
                .OfType<Panel>().FirstOrDefault();
            var titleLabel = this.Controls.Find("accountingDataTitle", true)
                .OfType<Label>().FirstOrDefault();
            if (headerPanel != null)
            {
                ScreenChrome.Apply(this, headerPanel, titleLabel,
                    icon: AppIcon.Report,
                    defaultSubtitleAr: "إدارة القيود والسندات والبيانات المحاسبية",
                    defaultSubtitleEn: "Manage journals, vouchers and accounting data");
            }
            UiTheme.ApplyDataGridQuality(Grid, "لا توجد بيانات حالياً");
            UiTheme.InstallStatusStrip(this);
            // KeyPreview lets the form see Escape before the focused child control does.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    Close();
            };
            Load += (s, e) =>
            {
                FitToAvailableArea(); LayoutAccountingDataForm();
            };
            Resize += (s, e) => LayoutAccountingDataForm();
        }

        /// <summary>
        /// Shrinks the window to fit the working area less 36 pixels but never below MinimumSize.
        /// For example, with an area of 1366x728 and the initial 1120x700 size, width stays
        /// min(1120, 1330) = 1120 and height becomes min(700, 692) = 692.
        /// </summary>
        private void FitToAvailableArea()
        {
            var area = Owner == null
                ? Screen.FromControl(this).WorkingArea
                : Screen.FromControl(Owner).WorkingArea;
            const int chrome = 36;
            var width = Math.Min(Width, Math.Max(MinimumSize.Width, area.Width - chrome));
            var height = Math.Min(Height, Math.Max(MinimumSize.Height, area.Height - chrome));
            Size = new System.Drawing.Size(width, height);
            if (StartPosition == FormStartPosition.CenterParent && Owner != null)
            {
                Left = Owner.Left + Math.Max(0, (Owner.Width - Width) / 2);
                Top = Owner.Top + Math.Max(0, (Owner.Height - Height) / 2);
            }
            // Keeps an 8 pixel margin inside the area; if the window is wider than the area, the
            // outer Max wins and the left edge pins to area.Left + 8.
            Left = Math.Max(area.Left + 8, Math.Min(Left, area.Right - Width - 8));
            Top = Math.Max(area.Top + 8, Math.Min(Top, area.Bottom - Height - 8));
        }

        /// <summary>
        /// Moves the editor to Left docking, replacing the Right docking set in
        /// InitializeComponent. Its width is a third of the client width clamped to 280..360, so
        /// 1104 gives 360 and 860 gives 286.
        /// </summary>
        protected void LayoutAccountingDataForm()
        {
            if (Editor == null || Grid == null || IsDisposed)
                return;
            Editor.Dock = DockStyle.Left;
            Editor.Width = Math.Max(280, Math.Min(360, ClientSize.Width / 3));
            LayoutHeaderCloseButton();
        }

        protected AntdUI.Button AccountingCloseAction { get { return CloseButton; } }

        /// <summary>
        /// Controls.Add moves the close button into the derived footer, and the built-in footer is
        /// hidden. After that, LayoutHeaderCloseButton no longer sets the button's bounds but still
        /// brings it to front and restyles it.
        /// </summary>
        protected void AttachAccountingCloseAction(Control footer)
        {
            if (footer == null)
                throw new ArgumentNullException("footer");

            footer.Controls.Add(CloseButton);
            AccountingCloseFooter.Visible = false;
        }

        /// <summary>
        /// The flag is stored so that later footer resizes place the button on the matching side.
        /// </summary>
        protected void ApplyAccountingClosePresentation(bool english)
        {
            accountingCloseLeftToRight = english;
            CloseButton.Text = english ? "Close" : "إغلاق";
            CloseButton.AccessibleName = CloseButton.Text;
            CloseButton.IconPosition = english ?
                AntdUI.TAlignMini.Right : AntdUI.TAlignMini.Bottom;
            CloseButton.RightToLeft = english ?
                RightToLeft.No : RightToLeft.Yes;
            DesktopComponents.StyleOutlinedFooterAction(CloseButton, false);
            LayoutHeaderCloseButton();
        }

        private void LayoutHeaderCloseButton()
        {
            if (CloseButton == null || AccountingCloseFooter == null)
                return;

            // The button is at least 104 pixels or the text width plus 48, capped to the footer
            // width less 24. For example, with a 600 pixel footer and short text, the width is 104
            // and x is 12 in left-to-right layout or 484 in right-to-left layout.
            if (CloseButton.Parent == AccountingCloseFooter)
            {
                int width = Math.Min(
                    Math.Max(104, TextRenderer.MeasureText(
                        CloseButton.Text, CloseButton.Font).Width + 48),
                    Math.Max(1, AccountingCloseFooter.ClientSize.Width - 24));
                CloseButton.SetBounds(
                    accountingCloseLeftToRight ?
                        12 : AccountingCloseFooter.ClientSize.Width - width - 12,
                    10,
                    width,
                    44);
            }

            CloseButton.BringToFront();
            DesktopComponents.StyleOutlinedFooterAction(CloseButton, false);
        }

        protected virtual void LoadData()
        {
        }

        /// <summary>
        /// Each row is brought to front, so rows stack top to bottom in call order. The row name
        /// falls back to the editor's control count when the control has no name. The control docks
        /// to the bottom at 44 pixels, below the 22 pixel label, inside a 78 pixel row.
        /// </summary>
        protected void AddField(string label, Control control)
        {
            var row = new Panel
            {
                Name = "accountingField_" + (string.IsNullOrEmpty(control.Name) ? Editor.Controls.Count.ToString() : control.Name),
                Dock = DockStyle.Top,
                Height = 78,
                BackColor = UiTheme.Surface
            };
            var lbl = new Label
            {
                Name = "accountingFieldLabel_" + control.Name,
                Text = label,
                Height = 22,
                Dock = DockStyle.Top,
                RightToLeft = RightToLeft.No,
                TextAlign = UiDirection.IsLeftToRight ?
                    System.Drawing.ContentAlignment.MiddleLeft :
                    System.Drawing.ContentAlignment.MiddleRight,
                ForeColor = UiTheme.Text,
                Font = AppFonts.Create(9.5f, System.Drawing.FontStyle.Bold)
            };
            control.Dock = DockStyle.Bottom;
            control.Height = 44;
            UiTheme.ApplyTo(control);
            row.Controls.Add(control);
            row.Controls.Add(lbl);
            Editor.Controls.Add(row);
            row.BringToFront();
        }

        /// <summary>
        /// Like AddField rows, separators are brought to front so they keep their call order in the
        /// top-docked stack.
        /// </summary>
        protected void AddSeparator(string text)
        {
            var l = new Label
            {
                Text = text,
                Dock = DockStyle.Top,
                Height = 34,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Font = AppFonts.Create(10, System.Drawing.FontStyle.Bold),
                ForeColor = UiTheme.Text
            };
            Editor.Controls.Add(l);
            l.BringToFront();
        }

        /// <summary>
        /// The button is returned without a parent; the caller decides where to add it.
        /// </summary>
        protected Button CreateActionButton(string text)
        {
            var b = new Button
            {
                Text = text,
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = UiTheme.Primary,
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                AccessibleName = text,
                AccessibleDescription = "إجراء في شاشة الحسابات",
                FlatAppearance = { BorderSize = 0 }
            };
            UiTheme.ApplyPrimaryButton(b);
            WinFormsShapeAdapter.ApplyAction(b);
            return b;
        }

        /// <summary>
        /// Reapplies the close presentation using the direction flag that InitializeComponent took
        /// from UiDirection.
        /// </summary>
        private void ApplyAccountingDataVisualTheme()
        {
            BackColor = UiTheme.Background;
            HeaderPanel.BackColor = ScreenChrome.HeaderBackground;
            ScreenChrome.Relayout(HeaderPanel);
            Editor.BackColor = UiTheme.Surface;
            AccountingCloseFooter.BackColor = UiTheme.Surface;
            ApplyAccountingClosePresentation(accountingCloseLeftToRight);
        }

        /// <summary>
        /// The account lookup runs once and is shared by every combo. Each combo is cleared, filled
        /// with "code - name" text and set to its first item when any exist.
        /// </summary>
        protected void LoadAccounts(params ComboBox[] combos)
        {
            var t = AccountingLookupDesktopService.LoadAccounts(true);
            foreach (var c in combos)
            {
                c.Items.Clear();
                foreach (DataRow r in t.Rows)
                    c.Items.Add(r["AccountCode"] + " - " + r["AccountName"]);
                if (c.Items.Count > 0) c.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns the text before the first " - ", so "1101 - Cash" gives "1101". If the separator
        /// is missing or starts the text, the whole trimmed text is returned.
        /// </summary>
        protected string SelectedAccount(ComboBox combo)
        {
            var s = combo.Text;
            int i = s.IndexOf(" - ", StringComparison.Ordinal);
            return i <= 0 ? s.Trim() : s.Substring(0, i).Trim();
        }

        protected string SelectedAccount(AntdUI.Select combo)
        {
            var value = combo.Text;
            int index = value.IndexOf(" - ", StringComparison.Ordinal);
            return index <= 0 ? value.Trim() : value.Substring(0, index).Trim();
        }

        /// <summary>
        /// Empty, null or unparsable input yields 0, parsed with the current culture.
        /// </summary>
        protected decimal ParseMoney(string value)
        {
            decimal number;
            return decimal.TryParse(value, out number) ? number : 0;
        }

        /// <summary>
        /// Controls are added in this order because WinForms docks the last-added control first.
        /// The footer and header therefore take their full-width strips, the editor then takes its
        /// side, and the grid fills what remains.
        /// </summary>
        private void InitializeComponent(string title)
        {
            Text = title; Size = new System.Drawing.Size(1120, 700);
            MinimumSize = new System.Drawing.Size(860, 560);
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            UiTheme.Apply(this);
            HeaderPanel = new Panel
            {
                Name = "accountingDataHeader",
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = ScreenChrome.HeaderBackground
            };
            var titleLabel = new Label
            {
                Name = "accountingDataTitle",
                Text = title,
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.No,
                TextAlign = UiDirection.IsLeftToRight ?
                    System.Drawing.ContentAlignment.MiddleLeft :
                    System.Drawing.ContentAlignment.MiddleRight,
                Padding = new Padding(28, 0, 28, 0),
                Font = AppFonts.Create(16, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.White
            };
            accountingCloseLeftToRight = UiDirection.IsLeftToRight;
            CloseButton = DesktopComponents.Action(
                "accountingDataCloseButton",
                "إغلاق",
                AppIcon.Close,
                false);
            CloseButton.Height = 44;
            CloseButton.Click += (s, e) => Close();
            AccountingCloseFooter = new AntdUI.Panel
            {
                Name = "accountingDataCloseFooter",
                Dock = DockStyle.Bottom,
                Height = 64,
                Radius = 0,
                Shadow = 0,
                BackColor = UiTheme.Surface
            };
            AccountingCloseFooter.Controls.Add(CloseButton);
            AccountingCloseFooter.Resize += (s, e) => LayoutHeaderCloseButton();
            HeaderPanel.Controls.Add(titleLabel);
            LayoutHeaderCloseButton();
            Editor.Name = "accountingDataEditor";
            Editor.Dock = DockStyle.Right; Editor.Width = 320;
            Editor.Padding = new Padding(16); Editor.AutoScroll = true;
            Editor.BackColor = UiTheme.Surface;
            Grid.Name = "accountingDataGrid";
            Grid.Dock = DockStyle.Fill; Grid.ReadOnly = true;
            Grid.AllowUserToAddRows = false; Grid.AllowUserToDeleteRows = false;
            Grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            Controls.Add(Grid);
            Controls.Add(Editor);
            Controls.Add(HeaderPanel);
            Controls.Add(AccountingCloseFooter);
        }
    }

    /// <summary>
    /// Holds the values of one journal line. CostCenterId is nullable, so a line can carry no cost
    /// center.
    /// </summary>
    internal sealed class JournalLineInput
    {
        public string AccountCode { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string Description { get; set; }
        public int? CostCenterId { get; set; }
    }
}
