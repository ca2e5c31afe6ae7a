// Stand-in for AntdUI: Button (painted text and SVG icon, IButtonControl for Accept/Cancel) and Checkbox.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AntdUI
{
    public class Button : IControl, IButtonControl
    {
        Color? back, fore, defaultBack, defaultBorder, backHover, foreHover;
        float borderWidth, iconGap = 0.25F;
        int radius = 6;
        string iconSvg;
        Size iconSize = new Size(16, 16);
        TAlignMini iconPosition = TAlignMini.Left;
        ContentAlignment textAlign = ContentAlignment.MiddleCenter;
        TTypeMini type;
        bool hover, pressed, isDefault;
        Bitmap icon; string iconKey;

        public Button()
        {
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            Size = new Size(75, 32);
        }

        public new Color? BackColor { get { return back; } set { back = value; if (value.HasValue) base.BackColor = value.Value; Invalidate(); } }
        public new Color? ForeColor { get { return fore; } set { fore = value; if (value.HasValue) base.ForeColor = value.Value; Invalidate(); } }
        public Color? DefaultBack { get { return defaultBack; } set { defaultBack = value; Invalidate(); } }
        public Color? DefaultBorderColor { get { return defaultBorder; } set { defaultBorder = value; Invalidate(); } }
        public Color? BackHover { get { return backHover; } set { backHover = value; Invalidate(); } }
        public Color? ForeHover { get { return foreHover; } set { foreHover = value; Invalidate(); } }
        public float BorderWidth { get { return borderWidth; } set { borderWidth = value; Invalidate(); } }
        public int Radius { get { return radius; } set { radius = value; Invalidate(); } }
        public string IconSvg { get { return iconSvg; } set { iconSvg = value; Invalidate(); } }
        public Size IconSize { get { return iconSize; } set { iconSize = value; Invalidate(); } }
        public TAlignMini IconPosition { get { return iconPosition; } set { iconPosition = value; Invalidate(); } }
        /// <summary>Space between icon and text, as a share of the font height.</summary>
        public float IconGap { get { return iconGap; } set { iconGap = value; Invalidate(); } }
        public ContentAlignment TextAlign { get { return textAlign; } set { textAlign = value; Invalidate(); } }
        public TTypeMini Type { get { return type; } set { type = value; Invalidate(); } }
        public bool UseMnemonic { get; set; } = true;
        public DialogResult DialogResult { get; set; }

        public void NotifyDefault(bool value) { if (isDefault != value) { isDefault = value; Invalidate(); } }

        /// <summary>Clicks the button unless it is disabled, as Enter/Esc on a form or code does.</summary>
        public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

        protected override void OnClick(EventArgs e)
        {
            // Like a WinForms button, a DialogResult is handed to the form, which then closes if modal.
            var form = FindForm();
            if (form != null && DialogResult != DialogResult.None) form.DialogResult = DialogResult;
            base.OnClick(e);
        }

        protected override bool IsInputKey(Keys keyData) { return keyData == Keys.Enter || base.IsInputKey(keyData); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None) { PerformClick(); e.Handled = true; }
            else if (e.KeyCode == Keys.Space) { pressed = true; Invalidate(); e.Handled = true; }
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyCode == Keys.Space && pressed) { pressed = false; Invalidate(); PerformClick(); }
        }
        protected override bool ProcessMnemonic(char charCode)
        {
            if (UseMnemonic && CanSelect && IsMnemonic(charCode, Text)) { PerformClick(); return true; }
            return base.ProcessMnemonic(charCode);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; Focus(); Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        void Colours(out Color fill, out Color text, out Color? border)
        {
            Color primary = Style.Get(Colour.Primary), surface = Style.Get(Colour.BgContainer);
            switch (type)
            {
                case TTypeMini.Primary:
                case TTypeMini.Error:
                    // Filled types paint BackColor; DefaultBack belongs to the Default type.
                    fill = back ?? (type == TTypeMini.Error ? Style.Error : primary);
                    text = fore ?? Color.White;
                    border = borderWidth > 0 ? defaultBorder ?? fill : (Color?)null;
                    if (hover || pressed) { fill = backHover ?? ControlPaint.Light(fill, pressed ? 0.1F : 0.3F); text = foreHover ?? text; }
                    break;
                default:
                    fill = defaultBack ?? back ?? surface;
                    text = fore ?? Style.Get(Colour.Text);
                    border = borderWidth > 0 ? defaultBorder ?? Style.Get(Colour.BorderColor) : (Color?)null;
                    if (hover || pressed) { fill = backHover ?? fill; text = foreHover ?? primary; if (borderWidth > 0 && !defaultBorder.HasValue) border = primary; }
                    break;
            }
            if (!Enabled) { text = Color.FromArgb(120, text); fill = Color.FromArgb(Math.Min(fill.A, (byte)160), fill); }
            if (Focused && ShowFocusCues) border = primary;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            PaintOutside(g, null);
            Color fill, text; Color? border;
            Colours(out fill, out text, out border);
            PaintBody(g, fill, border, Math.Max(borderWidth, Focused && ShowFocusCues ? 1F : 0F), radius);

            var content = new Rectangle(Padding.Left + 4, Padding.Top + 2, Width - Padding.Horizontal - 8, Height - Padding.Vertical - 4);
            bool hasText = !string.IsNullOrEmpty(Text), hasIcon = !string.IsNullOrEmpty(iconSvg) && iconSize.Width > 0 && iconSize.Height > 0;
            var flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | (UseMnemonic ? 0 : TextFormatFlags.NoPrefix);
            if (RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
            var textSize = hasText ? TextRenderer.MeasureText(g, Text, Font, Size.Empty, flags) : Size.Empty;
            int gap = hasText && hasIcon ? (int)Math.Round(Font.Height * iconGap) : 0;
            var img = hasIcon ? Icon(text) : null;
            bool vertical = iconPosition == TAlignMini.Top || iconPosition == TAlignMini.Bottom;
            // The icon and text form one block placed by TextAlign; the icon sits on the IconPosition side.
            int blockW = vertical ? Math.Max(textSize.Width, hasIcon ? iconSize.Width : 0) : textSize.Width + gap + (hasIcon ? iconSize.Width : 0);
            int blockH = vertical ? textSize.Height + gap + (hasIcon ? iconSize.Height : 0) : Math.Max(textSize.Height, hasIcon ? iconSize.Height : 0);
            blockW = Math.Min(blockW, content.Width);
            int x = content.X, y = content.Y;
            var align = textAlign;
            if (!hasText) align = ContentAlignment.MiddleCenter;
            if (align == ContentAlignment.TopCenter || align == ContentAlignment.MiddleCenter || align == ContentAlignment.BottomCenter) x += (content.Width - blockW) / 2;
            else if (align == ContentAlignment.TopRight || align == ContentAlignment.MiddleRight || align == ContentAlignment.BottomRight) x = content.Right - blockW;
            if (align == ContentAlignment.MiddleLeft || align == ContentAlignment.MiddleCenter || align == ContentAlignment.MiddleRight) y += (content.Height - blockH) / 2;
            else if (align == ContentAlignment.BottomLeft || align == ContentAlignment.BottomCenter || align == ContentAlignment.BottomRight) y = content.Bottom - blockH;
            Rectangle iconRect = Rectangle.Empty, textRect;
            switch (iconPosition)
            {
                case TAlignMini.Top:
                    iconRect = new Rectangle(x + (blockW - iconSize.Width) / 2, y, iconSize.Width, iconSize.Height);
                    textRect = new Rectangle(x, y + (hasIcon ? iconSize.Height + gap : 0), blockW, textSize.Height); break;
                case TAlignMini.Bottom:
                    textRect = new Rectangle(x, y, blockW, textSize.Height);
                    iconRect = new Rectangle(x + (blockW - iconSize.Width) / 2, y + textSize.Height + gap, iconSize.Width, iconSize.Height); break;
                case TAlignMini.Right:
                    textRect = new Rectangle(x, y + (blockH - textSize.Height) / 2, blockW - (hasIcon ? iconSize.Width + gap : 0), textSize.Height);
                    iconRect = new Rectangle(x + blockW - iconSize.Width, y + (blockH - iconSize.Height) / 2, iconSize.Width, iconSize.Height); break;
                default:
                    iconRect = new Rectangle(x, y + (blockH - iconSize.Height) / 2, iconSize.Width, iconSize.Height);
                    textRect = new Rectangle(x + (hasIcon ? iconSize.Width + gap : 0), y + (blockH - textSize.Height) / 2, blockW - (hasIcon ? iconSize.Width + gap : 0), textSize.Height); break;
            }
            if (img != null) g.DrawImage(img, iconRect);
            if (hasText) TextRenderer.DrawText(g, Text, Font, textRect, text, flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            base.OnPaint(e);
        }

        /// <summary>The icon bitmap, redrawn only when the markup, size or colour changes.</summary>
        Bitmap Icon(Color color)
        {
            string key = iconSvg.GetHashCode() + "|" + iconSize + "|" + color.ToArgb();
            if (key == iconKey) return icon;
            icon?.Dispose(); icon = null; iconKey = key;
            try { icon = SvgExtend.SvgToBmp(iconSvg, iconSize.Width, iconSize.Height, color); }
            catch (Exception) { icon = null; } // bad markup shows no icon rather than breaking paint
            return icon;
        }

        protected override void Dispose(bool disposing) { if (disposing) { icon?.Dispose(); icon = null; } base.Dispose(disposing); }
    }

    public class Checkbox : IControl
    {
        bool isChecked;
        Color? fill;
        ContentAlignment textAlign = ContentAlignment.MiddleLeft;

        public Checkbox()
        {
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            Size = new Size(120, 28);
        }

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value; Invalidate();
                OnCheckedChanged(new BoolEventArgs(value));
            }
        }
        public event BoolEventHandler CheckedChanged;
        protected virtual void OnCheckedChanged(BoolEventArgs e) { CheckedChanged?.Invoke(this, e); }
        /// <summary>Colour of the ticked box; the theme's primary colour when unset.</summary>
        public Color? Fill { get { return fill; } set { fill = value; Invalidate(); } }
        public ContentAlignment TextAlign { get { return textAlign; } set { textAlign = value; Invalidate(); } }
        public bool AutoFocus { get; set; }

        protected override void OnClick(EventArgs e) { if (Enabled) Checked = !Checked; base.OnClick(e); }
        protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); if (e.KeyCode == Keys.Space && !e.Handled) OnClick(EventArgs.Empty); }
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override bool ProcessMnemonic(char charCode)
        {
            if (CanSelect && IsMnemonic(charCode, Text)) { Focus(); OnClick(EventArgs.Empty); return true; }
            return base.ProcessMnemonic(charCode);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            PaintOutside(g, base.BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            bool rtl = RightToLeft == RightToLeft.Yes;
            int box = Math.Min(Height - 4, Math.Max(14, Font.Height)); 
            var boxRect = new Rectangle(rtl ? Width - Padding.Right - box - 2 : Padding.Left + 2, (Height - box) / 2, box, box);
            Color tick = fill ?? Style.Get(Colour.Primary);
            using (var path = Round(boxRect, 3))
            {
                if (isChecked) using (var brush = new SolidBrush(Enabled ? tick : Color.Gray)) g.FillPath(brush, path);
                else using (var brush = new SolidBrush(Style.Get(Colour.BgContainer))) g.FillPath(brush, path);
                using (var pen = new Pen(isChecked ? tick : Focused ? tick : Style.Get(Colour.BorderColor), Focused ? 2 : 1)) g.DrawPath(pen, path);
            }
            if (isChecked)
                using (var pen = new Pen(Color.White, Math.Max(2F, box / 8F)))
                    g.DrawLines(pen, new[] { new PointF(boxRect.X + box * 0.22F, boxRect.Y + box * 0.52F), new PointF(boxRect.X + box * 0.42F, boxRect.Y + box * 0.72F), new PointF(boxRect.X + box * 0.78F, boxRect.Y + box * 0.3F) });
            var textRect = rtl ? new Rectangle(Padding.Left, 0, boxRect.Left - 6 - Padding.Left, Height) : new Rectangle(boxRect.Right + 6, 0, Width - boxRect.Right - 6 - Padding.Right, Height);
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
            if (textAlign == ContentAlignment.MiddleCenter || textAlign == ContentAlignment.TopCenter || textAlign == ContentAlignment.BottomCenter) flags |= TextFormatFlags.HorizontalCenter;
            else if (textAlign == ContentAlignment.MiddleRight || textAlign == ContentAlignment.TopRight || textAlign == ContentAlignment.BottomRight) flags |= TextFormatFlags.Right;
            if (rtl) flags |= TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(g, Text, Font, textRect, Enabled ? base.ForeColor : SystemColors.GrayText, flags);
            base.OnPaint(e);
        }
    }
}
