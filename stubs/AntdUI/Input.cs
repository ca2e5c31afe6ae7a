// Stand-in for AntdUI: Input (a rounded frame around a TextBox) and the inputs built on it:
// Select (a ComboBox inside) and InputNumber. DatePicker is in DatePicker.cs.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace AntdUI
{
    public class Input : IControl
    {
        internal readonly InnerBox box;
        internal HorizontalAlignment textAlign = HorizontalAlignment.Left;
        int radius = 6;
        Color? borderColor, borderActive, borderHover, placeholderColor;
        bool hover, allowClear;
        /// <summary>Set while the control itself rewrites the text, so OnSetText sees only outside changes.</summary>
        internal bool settingText;

        public Input()
        {
            // The frame never takes focus itself: Tab and Focus() land on the editor inside.
            SetStyle(ControlStyles.Selectable, false);
            box = new InnerBox(this) { BorderStyle = BorderStyle.None };
            Controls.Add(box);
            box.TextChanged += (s, e) =>
            {
                OnTextChanged(e);
                if (!settingText) OnSetText(box.Text, box.Text.Length == 0);
            };
            Hook(box);
            Size = new Size(200, 36);
            Padding = new Padding(8, 4, 8, 4);
        }

        /// <summary>Passes the editor's keys, clicks and focus loss on as this control's own events.</summary>
        internal void Hook(Control editor)
        {
            editor.KeyDown += (s, e) => OnKeyDown(e);
            editor.KeyUp += (s, e) => OnKeyUp(e);
            editor.KeyPress += (s, e) => OnKeyPress(e);
            editor.Click += (s, e) => OnClick(e);
            editor.MouseDown += (s, e) => OnMouseDown(e);
            editor.GotFocus += (s, e) => { Invalidate(); OnGotFocus(e); };
            editor.LostFocus += (s, e) => { Invalidate(); OnLostFocus(e); };
            editor.MouseEnter += (s, e) => { hover = true; Invalidate(); };
            editor.MouseLeave += (s, e) => { hover = ClientRectangle.Contains(PointToClient(Cursor.Position)); Invalidate(); };
        }

        internal virtual Control Editor => box;

        public override string Text { get { return box.Text; } set { box.Text = value ?? string.Empty; } }
        /// <summary>Kept by the control itself: the inner editor is a child only in this stand-in, so
        /// a pass over child controls that realigns it is undone (see InnerBox).</summary>
        public HorizontalAlignment TextAlign { get { return textAlign; } set { textAlign = value; box.TextAlign = value; } }
        public int Radius { get { return radius; } set { radius = value; Invalidate(); } }
        public bool Multiline { get { return box.Multiline; } set { box.Multiline = value; box.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None; PerformLayout(); } }
        public string PlaceholderText { get { return box.Placeholder; } set { box.Placeholder = value; box.Invalidate(); } }
        public bool ReadOnly { get { return box.ReadOnly; } set { box.ReadOnly = value; } }
        public char PasswordChar { get { return box.PasswordChar; } set { box.PasswordChar = value; } }
        public bool WordWrap { get { return box.WordWrap; } set { box.WordWrap = value; } }
        public int MaxLength { get { return box.MaxLength; } set { box.MaxLength = value; } }
        /// <summary>Shows a clear mark at the end of non-empty text; clicking it empties the input.</summary>
        public bool AllowClear { get { return allowClear; } set { allowClear = value; PerformLayout(); Invalidate(); } }
        public Color? BorderColor { get { return borderColor; } set { borderColor = value; Invalidate(); } }
        public Color? BorderActive { get { return borderActive; } set { borderActive = value; Invalidate(); } }
        public Color? BorderHover { get { return borderHover; } set { borderHover = value; Invalidate(); } }
        public Color? PlaceholderColor { get { return placeholderColor; } set { placeholderColor = value; box.Invalidate(); } }
        public new bool Focused => base.Focused || Editor.Focused;

        public virtual void Clear() { box.Clear(); }
        public void SelectAll() { box.SelectAll(); }

        /// <summary>Called when the text changes from outside (typed, pasted or set by code).</summary>
        protected virtual void OnSetText(string text, bool isempty) { }

        /// <summary>Rewrites the text without reporting it to OnSetText. It goes through Text, so a
        /// derived control that overrides Text sees the control's own writes too.</summary>
        internal void SetTextQuietly(string text)
        {
            settingText = true;
            try { Text = text ?? string.Empty; } finally { settingText = false; }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            if (!Editor.Focused && Editor.CanFocus) Editor.Focus();
            base.OnGotFocus(e);
        }
        protected override void OnBackColorChanged(EventArgs e)
        {
            var c = base.BackColor;
            box.BackColor = c.A == 255 ? c : Style.Get(Colour.BgContainer);
            base.OnBackColorChanged(e);
            Invalidate();
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && !Editor.Focused && Editor.CanFocus) Editor.Focus();
            base.OnMouseDown(e);
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (allowClear && ClearMark.Contains(e.Location) && Text.Length > 0 && Enabled && !box.ReadOnly) Clear();
            base.OnMouseClick(e);
        }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); PerformLayout(); }
        protected override void OnTextChanged(EventArgs e) { if (allowClear) Invalidate(); base.OnTextChanged(e); }

        /// <summary>Space kept at the end of the frame for marks drawn by the control (clear mark, calendar icon).</summary>
        internal virtual int EndSpace => allowClear ? 20 : 0;
        Rectangle ClearMark => RightToLeft == RightToLeft.Yes ? new Rectangle(Padding.Left, 0, 20, Height) : new Rectangle(Width - Padding.Right - 20, 0, 20, Height);

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            var editor = Editor;
            // A derived input's own editor does not exist yet while the base constructor adds the box.
            if (editor == null) return;
            int side = Math.Max(Padding.Left, radius / 2 + 2), end = EndSpace;
            bool rtl = RightToLeft == RightToLeft.Yes;
            var inner = new Rectangle(side + (rtl ? end : 0), Padding.Top + 1, Math.Max(1, Width - side * 2 - end), Math.Max(1, Height - Padding.Vertical - 2));
            if (editor is TextBox t && t.Multiline) editor.Bounds = inner;
            else
            {
                // A single-line editor keeps its own height and is centred vertically.
                int h = Math.Min(inner.Height, editor.Height);
                editor.Bounds = new Rectangle(inner.X, (Height - h) / 2, inner.Width, h);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            PaintOutside(g, null);
            Color border = Editor.Focused ? borderActive ?? Style.Get(Colour.Primary) : hover ? borderHover ?? borderColor ?? Style.Get(Colour.Primary) : borderColor ?? Style.Get(Colour.BorderColor);
            PaintBody(g, Editor.BackColor, border, Editor.Focused ? 1.5F : 1F, radius);
            PaintEnd(g);
            if (allowClear && Text.Length > 0 && Enabled && !box.ReadOnly)
            {
                var r = ClearMark; int cx = r.X + r.Width / 2, cy = r.Height / 2;
                using (var pen = new Pen(Style.Get(Colour.TextSecondary), 1.5F))
                { g.DrawLine(pen, cx - 4, cy - 4, cx + 4, cy + 4); g.DrawLine(pen, cx + 4, cy - 4, cx - 4, cy + 4); }
            }
            base.OnPaint(e);
        }

        /// <summary>Draws what a derived input shows beside the editor.</summary>
        internal virtual void PaintEnd(Graphics g) { }

        /// <summary>TextBox that draws the placeholder while it is empty.</summary>
        internal sealed class InnerBox : TextBox
        {
            readonly Input owner;
            internal string Placeholder;
            internal InnerBox(Input owner) { this.owner = owner; }

            // The real control draws its own text and has no child editor, so a direction or
            // alignment given to this child from outside is put back to the owner's.
            protected override void OnTextAlignChanged(EventArgs e)
            {
                if (owner != null && TextAlign != owner.textAlign) { TextAlign = owner.textAlign; return; }
                base.OnTextAlignChanged(e);
            }
            protected override void OnRightToLeftChanged(EventArgs e)
            {
                if (owner != null && RightToLeft != owner.RightToLeft) { RightToLeft = RightToLeft.Inherit; return; }
                base.OnRightToLeftChanged(e);
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg == 0x000F && TextLength == 0 && !string.IsNullOrEmpty(Placeholder))
                {
                    try
                    {
                        using (var g = Graphics.FromHwnd(Handle))
                        {
                            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | (Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.VerticalCenter);
                            bool rtl = RightToLeft == RightToLeft.Yes;
                            if (TextAlign == HorizontalAlignment.Center) flags |= TextFormatFlags.HorizontalCenter;
                            else if ((TextAlign == HorizontalAlignment.Right) != rtl) flags |= TextFormatFlags.Right;
                            if (rtl) flags |= TextFormatFlags.RightToLeft;
                            TextRenderer.DrawText(g, Placeholder, Font, ClientRectangle, owner.placeholderColor ?? Style.Get(Colour.TextSecondary), flags);
                        }
                    }
                    catch (Exception) { } // a platform without window graphics shows no placeholder
                }
            }
        }
    }

    /// <summary>Text plus an object carried with it; Tag is the Select's SelectedValue.</summary>
    public class SelectItem
    {
        public SelectItem(string text, object tag) { Text = text; Tag = tag; }
        public string Text { get; set; }
        public object Tag { get; set; }
        public override string ToString() { return Text; }
    }

    public class Select : Input
    {
        readonly ComboBox combo;
        bool list;
        int lastIndex = -1;

        public Select()
        {
            box.Visible = false;
            combo = new ComboBox { FlatStyle = FlatStyle.Flat, DropDownStyle = ComboBoxStyle.DropDown, IntegralHeight = false, MaxDropDownItems = 12 };
            Controls.Add(combo);
            Hook(combo);
            combo.TextChanged += (s, e) => OnTextChanged(e);
            combo.SelectedIndexChanged += (s, e) => Changed();
        }

        internal override Control Editor => combo;

        public ComboBox.ObjectCollection Items => combo.Items;
        /// <summary>True allows only a choice from the list; false also accepts typed text.</summary>
        public bool List
        {
            get { return list; }
            set
            {
                list = value;
                int index = combo.SelectedIndex;
                combo.DropDownStyle = value ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
                if (index < combo.Items.Count) combo.SelectedIndex = index;
            }
        }
        public int SelectedIndex
        {
            get { return combo.SelectedIndex; }
            set { combo.SelectedIndex = value < 0 || value >= combo.Items.Count ? -1 : value; if (value < 0 && !list) combo.Text = string.Empty; Changed(); }
        }
        /// <summary>The chosen item, or its Tag when it is a SelectItem; null with no choice.</summary>
        public object SelectedValue
        {
            get { var item = combo.SelectedIndex < 0 ? null : combo.SelectedItem; return item is SelectItem s ? s.Tag : item; }
            set
            {
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    var item = combo.Items[i];
                    if (Equals(item is SelectItem s ? s.Tag : item, value)) { SelectedIndex = i; return; }
                }
                SelectedIndex = -1;
            }
        }
        public event IntEventHandler SelectedIndexChanged;
        public event ObjectNEventHandler SelectedValueChanged;

        /// <summary>Raises the change events once per actual change of the chosen item.</summary>
        void Changed()
        {
            int index = combo.SelectedIndex;
            if (index == lastIndex) return;
            lastIndex = index;
            shown = null;
            SelectedIndexChanged?.Invoke(this, new IntEventArgs(index));
            SelectedValueChanged?.Invoke(this, new ObjectNEventArgs(SelectedValue));
        }

        // A list-only combo cannot hold text outside its items, but AntdUI's Select shows any text set
        // in code (a recovered value no longer offered), so that text is kept here until the choice changes.
        string shown;
        public override string Text
        {
            get { return shown ?? combo.Text; }
            set
            {
                shown = null;
                combo.Text = value ?? string.Empty;
                if (list && combo.Text != (value ?? string.Empty)) { shown = value; OnTextChanged(EventArgs.Empty); }
            }
        }
        public override void Clear() { shown = null; combo.SelectedIndex = -1; if (!list) combo.Text = string.Empty; Changed(); }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            var c = base.BackColor;
            combo.BackColor = c.A == 255 ? c : Style.Get(Colour.BgContainer);
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // A click on the frame around the list opens it, as a click on the list itself does.
            if (e.Button == MouseButtons.Left && Enabled && combo.Items.Count > 0) combo.DroppedDown = true;
        }
    }

    public class InputNumber : Input
    {
        decimal value;
        decimal? minimum, maximum;
        int decimalPlaces;

        public InputNumber() { SetTextQuietly(Format(0M)); }

        public decimal? Minimum { get { return minimum; } set { minimum = value; Value = this.value; } }
        public decimal? Maximum { get { return maximum; } set { maximum = value; Value = this.value; } }
        public int DecimalPlaces { get { return decimalPlaces; } set { decimalPlaces = Math.Max(0, value); Value = this.value; } }
        /// <summary>Kept within Minimum..Maximum and rounded to DecimalPlaces.</summary>
        public decimal Value
        {
            get { return value; }
            set
            {
                this.value = Clamp(value);
                string text = Format(this.value);
                if (box.Text != text) SetTextQuietly(text);
            }
        }

        decimal Clamp(decimal v)
        {
            v = Math.Round(v, decimalPlaces, MidpointRounding.AwayFromZero);
            if (minimum.HasValue && v < minimum.Value) v = minimum.Value;
            if (maximum.HasValue && v > maximum.Value) v = maximum.Value;
            return v;
        }
        string Format(decimal v) { return v.ToString("F" + decimalPlaces, CultureInfo.InvariantCulture); }

        /// <summary>Typed text that reads as a number sets Value; the text is tidied when focus leaves.</summary>
        protected override void OnSetText(string text, bool isempty)
        {
            decimal parsed;
            if (!isempty && (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed)))
                value = Clamp(parsed);
        }
        protected override void OnLostFocus(EventArgs e) { Value = value; base.OnLostFocus(e); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || box.ReadOnly) return;
            // Up and Down step the value by one.
            if (e.KeyCode == Keys.Up) { Value = value + 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Down) { Value = value - 1; e.Handled = true; }
        }
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            // Only digits, one sign and one decimal point are typed in.
            if (!e.Handled && !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.' && e.KeyChar != '-' && e.KeyChar != ',') e.Handled = true;
        }
    }
}
