// Stand-in for AntdUI: Table (rows of a DataTable or object list in the given Columns, shown by a
// read-only DataGridView inside), Column, ColumnCollection and IRow.
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AntdUI
{
    public class Column
    {
        public Column(string key, string title, ColumnAlign align = ColumnAlign.Left) { Key = key; Title = title; Align = align; }
        /// <summary>DataTable column name or property name of the row object.</summary>
        public string Key { get; set; }
        public string Title { get; set; }
        /// <summary>Header alignment, and cell alignment unless ColAlign is set.</summary>
        public ColumnAlign Align { get; set; }
        public ColumnAlign? ColAlign { get; set; }
        /// <summary>"fill" shares the free width; a number is pixels.</summary>
        public string Width { get; set; }
        public string MinWidth { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class ColumnCollection : Collection<Column>
    {
        internal Action Changed;
        protected override void InsertItem(int index, Column item) { base.InsertItem(index, item); Changed?.Invoke(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Changed?.Invoke(); }
        protected override void SetItem(int index, Column item) { base.SetItem(index, item); Changed?.Invoke(); }
        protected override void ClearItems() { base.ClearItems(); Changed?.Invoke(); }
    }

    /// <summary>One shown row; record is the DataRow or list object behind it.</summary>
    public interface IRow { object record { get; } }

    public class Table : IControl
    {
        sealed class Row : IRow { public object record { get; set; } }

        readonly DataGridView grid;
        ColumnCollection columns;
        object dataSource;
        int radius, lastSelected;
        bool binding;
        bool bordered, clipboardCopy = true;
        Color? borderColor, columnBack, columnFore, rowHoverBg, rowSelectedBg, rowSelectedFore;
        string emptyText = "No data";
        int hoverRow = -1;

        public Table()
        {
            // Focus and Tab go straight to the grid inside.
            SetStyle(ControlStyles.Selectable, false);
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = true,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                EnableHeadersVisualStyles = false,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 40
            };
            grid.RowTemplate.Height = 36;
            Controls.Add(grid);
            Padding = new Padding(1);
            grid.SelectionChanged += (s, e) => SelectionMoved();
            grid.DataBindingComplete += (s, e) => { binding = true; try { ApplyColumns(); grid.ClearSelection(); } finally { binding = false; } SelectionMoved(true); };
            grid.KeyDown += (s, e) => { OnKeyDown(e); if (!e.Handled) CopyKey(e); };
            grid.KeyUp += (s, e) => OnKeyUp(e);
            grid.KeyPress += (s, e) => OnKeyPress(e);
            grid.Click += (s, e) => OnClick(e);
            grid.DoubleClick += (s, e) => OnDoubleClick(e);
            grid.MouseDown += (s, e) => OnMouseDown(e);
            grid.CellMouseEnter += (s, e) => { hoverRow = e.RowIndex; grid.InvalidateRow(Math.Max(0, e.RowIndex)); };
            grid.CellMouseLeave += (s, e) => { hoverRow = -1; if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count) grid.InvalidateRow(e.RowIndex); };
            grid.CellFormatting += (s, e) =>
            {
                if (e.RowIndex == hoverRow && rowHoverBg.HasValue && !grid.Rows[e.RowIndex].Selected) e.CellStyle.BackColor = rowHoverBg.Value;
            };
            grid.Paint += (s, e) =>
            {
                // With no rows the empty text is shown under the header.
                if (grid.Rows.Count > 0 || string.IsNullOrEmpty(emptyText)) return;
                var area = new Rectangle(0, grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0, grid.Width, Math.Max(40, grid.Height - grid.ColumnHeadersHeight));
                TextRenderer.DrawText(e.Graphics, emptyText, Font, area, Style.Get(Colour.TextSecondary), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            };
            ApplyStyle();
        }

        public ColumnCollection Columns
        {
            get { return columns; }
            set
            {
                if (columns != null) columns.Changed = null;
                columns = value;
                if (columns != null) columns.Changed = Rebind;
                Rebind();
            }
        }
        /// <summary>A DataTable (or DataView) or a list of objects.</summary>
        public object DataSource { get { return dataSource; } set { dataSource = value; Rebind(); } }
        /// <summary>One based: 0 means no row, N is row N-1.</summary>
        public int SelectedIndex
        {
            get { return grid.CurrentRow != null && grid.CurrentRow.Selected ? grid.CurrentRow.Index + 1 : 0; }
            set
            {
                if (value >= 1 && value <= grid.Rows.Count)
                {
                    var row = grid.Rows[value - 1];
                    var cell = row.Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.Visible);
                    if (cell != null) grid.CurrentCell = cell;
                    grid.ClearSelection(); row.Selected = true;
                }
                else grid.ClearSelection();
                SelectionMoved();
            }
        }
        public event EventHandler SelectIndexChanged;
        public int RowCount => grid.Rows.Count;
        public IRow GetRow(int index)
        {
            if (index < 0 || index >= grid.Rows.Count) return null;
            var item = grid.Rows[index].DataBoundItem;
            return new Row { record = item is DataRowView view ? view.Row : item };
        }
        /// <summary>Bounds in this control of a cell: row 0 is the header, row N is data row N-1; column counts visible columns.</summary>
        public Rectangle CellRectangle(int row, int column)
        {
            var gridColumn = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ElementAtOrDefault(column);
            if (gridColumn == null || row < 0 || row > grid.Rows.Count) return Rectangle.Empty;
            var r = grid.GetCellDisplayRectangle(gridColumn.Index, row - 1, false);
            if (r.IsEmpty) return r;
            r.Offset(grid.Location);
            return r;
        }
        /// <summary>Ctrl+C copies the selected row as tab-separated text.</summary>
        public bool ClipboardCopy { get { return clipboardCopy; } set { clipboardCopy = value; } }
        /// <summary>Ctrl+C copies only the focused cell.</summary>
        public bool ClipboardCopyFocusedCell { get; set; }
        public ColumnsMode AutoSizeColumnsMode { get { return grid.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill ? ColumnsMode.Fill : ColumnsMode.Auto; } set { grid.AutoSizeColumnsMode = value == ColumnsMode.Fill ? DataGridViewAutoSizeColumnsMode.Fill : DataGridViewAutoSizeColumnsMode.None; ApplyColumns(); } }
        /// <summary>
        /// In this stub the getter only reports None or DoubleClick, so a table set to Click reads
        /// back as DoubleClick, whereas AntdUI's EditMode returns the mode that was set.
        /// </summary>
        public TEditMode EditMode { get { return grid.ReadOnly ? TEditMode.None : TEditMode.DoubleClick; } set { grid.ReadOnly = value == TEditMode.None; grid.EditMode = value == TEditMode.Click ? DataGridViewEditMode.EditOnEnter : DataGridViewEditMode.EditOnKeystrokeOrF2; } }
        public string EmptyText { get { return emptyText; } set { emptyText = value; grid.Invalidate(); } }
        public bool Bordered { get { return bordered; } set { bordered = value; grid.CellBorderStyle = value ? DataGridViewCellBorderStyle.Single : DataGridViewCellBorderStyle.SingleHorizontal; Invalidate(); } }
        public Color? BorderColor { get { return borderColor; } set { borderColor = value; ApplyStyle(); } }
        public Color? ColumnBack { get { return columnBack; } set { columnBack = value; ApplyStyle(); } }
        public Color? ColumnFore { get { return columnFore; } set { columnFore = value; ApplyStyle(); } }
        public Color? RowHoverBg { get { return rowHoverBg; } set { rowHoverBg = value; grid.Invalidate(); } }
        public Color? RowSelectedBg { get { return rowSelectedBg; } set { rowSelectedBg = value; ApplyStyle(); } }
        public Color? RowSelectedFore { get { return rowSelectedFore; } set { rowSelectedFore = value; ApplyStyle(); } }
        /// <summary>Arrow keys move the selection; Tab leaves the table.</summary>
        public bool EnableFocusNavigation { get { return grid.StandardTab; } set { grid.StandardTab = value; } }
        public int Radius { get { return radius; } set { radius = value; Padding = new Padding(Math.Max(1, value / 3)); Invalidate(); } }

        /// <summary>Raises SelectIndexChanged when the chosen row moves. Binding new data is not a
        /// choice: the selection it clears is recorded without the event.</summary>
        void SelectionMoved(bool quiet = false)
        {
            int index = SelectedIndex;
            if (binding || quiet) { lastSelected = index; return; }
            if (index == lastSelected) return;
            lastSelected = index;
            SelectIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        void Rebind()
        {
            bool custom = columns != null && columns.Count > 0;
            binding = true;
            try
            {
                grid.DataSource = null;
                grid.Columns.Clear();
                grid.AutoGenerateColumns = !custom;
                if (custom)
                    foreach (var c in columns)
                        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = c.Key, DataPropertyName = c.Key, HeaderText = c.Title, SortMode = DataGridViewColumnSortMode.NotSortable });
                grid.DataSource = dataSource;
                ApplyColumns();
                grid.ClearSelection();
            }
            finally { binding = false; }
            SelectionMoved(true);
            grid.Invalidate();
        }

        static DataGridViewContentAlignment Cell(ColumnAlign a) => a == ColumnAlign.Center ? DataGridViewContentAlignment.MiddleCenter : a == ColumnAlign.Right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;

        /// <summary>Applies widths, alignment and visibility of Columns to the grid's columns.</summary>
        void ApplyColumns()
        {
            if (columns == null || columns.Count == 0) return;
            for (int i = 0; i < columns.Count && i < grid.Columns.Count; i++)
            {
                var c = columns[i]; var g = grid.Columns[i];
                g.HeaderText = c.Title; g.Visible = c.Visible; g.DisplayIndex = i;
                g.HeaderCell.Style.Alignment = Cell(c.Align);
                g.DefaultCellStyle.Alignment = Cell(c.ColAlign ?? c.Align);
                int px;
                if (int.TryParse(c.MinWidth, out px)) g.MinimumWidth = Math.Max(2, px);
                if (string.Equals(c.Width, "fill", StringComparison.OrdinalIgnoreCase)) g.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                else if (int.TryParse(c.Width, out px))
                {
                    // Fixed columns keep their width; with a filling table they still give it their share by weight.
                    g.AutoSizeMode = grid.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
                    g.Width = Math.Max(g.MinimumWidth, px); g.FillWeight = Math.Max(1, px);
                }
            }
        }

        void ApplyStyle()
        {
            Color text = base.ForeColor, back = base.BackColor.A == 255 ? base.BackColor : Style.Get(Colour.BgContainer);
            grid.BackgroundColor = back;
            grid.DefaultCellStyle.BackColor = back;
            grid.DefaultCellStyle.ForeColor = text;
            grid.DefaultCellStyle.SelectionBackColor = rowSelectedBg ?? Style.Get(Colour.Primary);
            grid.DefaultCellStyle.SelectionForeColor = rowSelectedFore ?? Color.White;
            grid.ColumnHeadersDefaultCellStyle.BackColor = columnBack ?? Style.Get(Colour.BgLayout);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = columnFore ?? text;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = grid.ColumnHeadersDefaultCellStyle.BackColor;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = grid.ColumnHeadersDefaultCellStyle.ForeColor;
            grid.GridColor = borderColor ?? Style.Get(Colour.BorderColor);
            Invalidate();
        }

        void CopyKey(KeyEventArgs e)
        {
            if (!(e.Control && e.KeyCode == Keys.C)) return;
            string text = null;
            if (ClipboardCopyFocusedCell && grid.CurrentCell != null) text = Convert.ToString(grid.CurrentCell.FormattedValue);
            else if (clipboardCopy && grid.CurrentRow != null)
                text = string.Join("\t", grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => Convert.ToString(grid.CurrentRow.Cells[c.Index].FormattedValue)));
            if (text == null) return;
            try { Clipboard.SetText(text.Length == 0 ? " " : text); } catch (Exception) { } // a busy clipboard leaves it unchanged
            e.Handled = e.SuppressKeyPress = true;
        }

        protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); ApplyStyle(); }
        protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); ApplyStyle(); }
        protected override void OnGotFocus(EventArgs e) { if (!grid.Focused) grid.Focus(); base.OnGotFocus(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            PaintOutside(e.Graphics, null);
            PaintBody(e.Graphics, grid.BackgroundColor, borderColor ?? Style.Get(Colour.BorderColor), 1F, radius);
            base.OnPaint(e);
        }
    }
}
