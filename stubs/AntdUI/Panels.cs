// Stand-in for AntdUI: Panel (rounded card with border and shadow), FlowPanel (children in flow order)
// and YScrollBar (the FlowPanel's vertical scroll position).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AntdUI
{
    public class Panel : IControl
    {
        int radius = 6, shadow;
        Color? back, borderColor;
        float borderWidth;

        public int Radius { get { return radius; } set { radius = value; Invalidate(); } }
        /// <summary>Width of the soft shadow drawn inside the edges (only while Config.ShadowEnabled).</summary>
        public int Shadow { get { return shadow; } set { shadow = Math.Max(0, value); PerformLayout(); Invalidate(); } }
        /// <summary>Fill of the rounded card; BackColor shows outside its corners.</summary>
        public Color? Back { get { return back; } set { back = value; Invalidate(); } }
        public float BorderWidth { get { return borderWidth; } set { borderWidth = value; PerformLayout(); Invalidate(); } }
        public Color? BorderColor { get { return borderColor; } set { borderColor = value; Invalidate(); } }

        /// <summary>A container, not a focus target: Tab passes over it and a click on it leaves the focus where it is.</summary>
        public Panel() { SetStyle(ControlStyles.Selectable, false); IPanel = this; }

        /// <summary>The control in which the content scrolls; this stand-in scrolls itself.</summary>
        readonly ScrollableControl IPanel;

        /// <summary>Children dock inside the padding, the shadow and the border, as in AntdUI.</summary>
        public override Rectangle DisplayRectangle
        {
            get
            {
                var area = base.DisplayRectangle;
                int edge = (Config.ShadowEnabled ? shadow : 0) + (int)Math.Ceiling(borderWidth);
                return new Rectangle(area.X + edge, area.Y + edge, Math.Max(0, area.Width - edge * 2), Math.Max(0, area.Height - edge * 2));
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var g = e.Graphics;
            PaintOutside(g, base.BackColor);
            int inset = Config.ShadowEnabled ? shadow : 0;
            if (inset > 0)
            {
                // Rings of growing opacity towards the card make a soft shadow.
                for (int i = 0; i < inset; i++)
                    PaintBody(g, Color.Empty, Color.FromArgb(Math.Min(60, 6 + 50 * i / inset), Color.Black), 1F, radius + inset - i, i);
            }
            PaintBody(g, back ?? Style.Get(Colour.BgContainer), borderWidth > 0 ? borderColor ?? Style.Get(Colour.BorderColor) : (Color?)null, borderWidth, radius, inset);
        }
    }

    public class FlowPanel : IControl
    {
        int gap, radius;
        bool pause;
        TAlignFlow align;
        Color? back;

        public FlowPanel()
        {
            YScroll = new YScrollBar(this);
        }

        public YScrollBar YScroll { get; }
        /// <summary>Space between neighbours, across and down.</summary>
        public int Gap { get { return gap; } set { gap = value; PerformLayout(); } }
        public int Radius { get { return radius; } set { radius = value; Invalidate(); } }
        /// <summary>Which side each row is packed against.</summary>
        public TAlignFlow Align { get { return align; } set { align = value; PerformLayout(); } }
        public Color? Back { get { return back; } set { back = value; Invalidate(); } }
        /// <summary>While true, adding or moving children does not lay them out; clearing it lays out once.</summary>
        public bool PauseLayout
        {
            get { return pause; }
            set { if (pause == value) return; pause = value; if (!value) PerformLayout(); }
        }

        /// <summary>
        /// The size is the visible area inside the padding, as AntdUI gives it and callers size
        /// content to; the scrolled extent is YScroll.Maximum. The location is the scroll position:
        /// Mono reads it back as AutoScrollPosition, and ScrollableControl's own adds the padding.
        /// </summary>
        public override Rectangle DisplayRectangle
        {
            get
            {
                var extent = base.DisplayRectangle;
                return new Rectangle(extent.X - Padding.Left, extent.Y - Padding.Top,
                    Math.Max(0, ClientSize.Width - Padding.Horizontal), Math.Max(0, ClientSize.Height - Padding.Vertical));
            }
        }

        /// <summary>The whole scrolled extent (ScrollableControl's display rectangle).</summary>
        internal Rectangle ScrolledExtent { get { return base.DisplayRectangle; } }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            PaintOutside(e.Graphics, base.BackColor);
            PaintBody(e.Graphics, back ?? base.BackColor, null, 0, radius);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            if (pause) return;
            // The last child in Controls comes first, as with docking: callers order cards with SetChildIndex.
            int count = Controls.Count, top = Padding.Top, width = Math.Max(1, ClientSize.Width - Padding.Horizontal);
            if (AutoScroll && VerticalScroll.Visible == false && PreferredContentHeight(width) > ClientSize.Height - Padding.Vertical)
                width = Math.Max(1, width - SystemInformation.VerticalScrollBarWidth);
            int scrollX = AutoScrollPosition.X, scrollY = AutoScrollPosition.Y;
            int i = count - 1;
            while (i >= 0)
            {
                // Gather one row, then place it against the Align side.
                int start = i, rowWidth = 0, rowHeight = 0;
                while (i >= 0)
                {
                    var c = Controls[i];
                    if (!c.Visible) { i--; continue; }
                    int w = c.Width + c.Margin.Horizontal + (rowWidth > 0 ? gap : 0);
                    if (rowWidth > 0 && rowWidth + w > width) break;
                    rowWidth += w; rowHeight = Math.Max(rowHeight, c.Height + c.Margin.Vertical); i--;
                }
                int x = Padding.Left + (align == TAlignFlow.Right ? width - rowWidth : 0);
                for (int j = start; j > i; j--)
                {
                    var c = Controls[j];
                    if (!c.Visible) continue;
                    c.Location = new Point(x + c.Margin.Left + scrollX, top + c.Margin.Top + scrollY);
                    x += c.Width + c.Margin.Horizontal + gap;
                }
                top += rowHeight + gap;
            }
            base.OnLayout(levent);
        }

        int PreferredContentHeight(int width)
        {
            int top = 0, rowWidth = 0, rowHeight = 0;
            for (int i = Controls.Count - 1; i >= 0; i--)
            {
                var c = Controls[i];
                if (!c.Visible) continue;
                int w = c.Width + c.Margin.Horizontal + (rowWidth > 0 ? gap : 0);
                if (rowWidth > 0 && rowWidth + w > width) { top += rowHeight + gap; rowWidth = 0; rowHeight = 0; w -= gap; }
                rowWidth += w; rowHeight = Math.Max(rowHeight, c.Height + c.Margin.Vertical);
            }
            return top + rowHeight;
        }

        protected override void OnControlAdded(ControlEventArgs e) { base.OnControlAdded(e); if (!pause) PerformLayout(); }
        protected override void OnControlRemoved(ControlEventArgs e) { base.OnControlRemoved(e); if (!pause) PerformLayout(); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Scrolls by wheel notches even where the platform does not scroll an AutoScroll control itself.
            int before = YScroll.Value;
            base.OnMouseWheel(e);
            if (YScroll.Value == before && YScroll.Visible) YScroll.Value = YScroll.GetValue(before - e.Delta / 120 * SystemInformation.MouseWheelScrollLines * 16);
        }
        protected override void Dispose(bool disposing) { if (disposing) YScroll.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// The FlowPanel's vertical scroll position in pixels. It is not one of the panel's children, so
    /// Controls holds only the caller's controls.
    /// </summary>
    public class YScrollBar : IControl
    {
        readonly FlowPanel owner;
        internal YScrollBar(FlowPanel owner) { this.owner = owner; }

        public bool Back { get; set; } = true;
        public int Radius { get; set; }
        /// <summary>Furthest offset the content can scroll to.</summary>
        public int Maximum { get { return Math.Max(0, owner.ScrolledExtent.Height - owner.ClientSize.Height); } }
        /// <summary>True while the content is taller than the panel.</summary>
        public new bool Visible { get { return owner.AutoScroll && Maximum > 0; } set { base.Visible = value; } }
        public int Value
        {
            get { return -owner.AutoScrollPosition.Y; }
            set { owner.AutoScrollPosition = new Point(-owner.AutoScrollPosition.X, GetValue(value)); owner.Invalidate(true); }
        }
        /// <summary>The offset clamped to 0..Maximum.</summary>
        public int GetValue(int value) { return Math.Max(0, Math.Min(Maximum, value)); }
    }
}
