using System;
using System.Drawing;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Native-control adapter for the application's closed-list picker surfaces.
    ///
    /// AntdUI leaves a combo edge when an owner-drawn list is attached to a
    /// native ComboBox. The application continues to use ComboBox as the
    /// native selection/accessibility owner, but this thin handler clears that
    /// foreign edge during native paint messages and redraws the list row inside
    /// a square theme-colored region. Redrawing from WM_PAINT keeps the edit row
    /// correct across focus, theme and repeated repaint paths.
    /// </summary>
    internal sealed class NativeThemedSelect : ComboBox
    {
        private const int WM_PAINT = 0x000F;
        private const int WM_PRINT = 0x0317;
        private const int WM_PRINTCLIENT = 0x0318;
        private const float NativePortalEdgeWidth = 2f;
        private const int NativeEditArrowPadding = 2;
        private const int NativeEditArrowIconSize = 16;

        protected override void WndProc(ref Message message)
        {
            // Native painting runs first so the overlay below is drawn on top of the finished
            // frame.
            base.WndProc(ref message);
            if (message.Msg != WM_PAINT
                && message.Msg != WM_PRINT
                && message.Msg != WM_PRINTCLIENT) return;
            // Below 4 pixels the edge and arrow geometry would collapse or go negative.
            if (!IsHandleCreated || Width < 4 || Height < 4) return;

            // Print messages carry the target device context in WParam; without one there is
            // nothing to draw into.
            if (message.Msg != WM_PAINT && message.WParam == IntPtr.Zero) return;
            using (var g = message.Msg == WM_PAINT
                ? Graphics.FromHwnd(Handle)
                : Graphics.FromHdc(message.WParam))
            using (var brush = new SolidBrush(BackColor))
            using (var edge = new Pen(BackColor, NativePortalEdgeWidth))
            {
                if (DropDownStyle == ComboBoxStyle.DropDownList
                    && DrawMode == DrawMode.OwnerDrawFixed)
                {
                    g.FillRectangle(brush, ClientRectangle);

                    int scrollWidth = SystemInformation.VerticalScrollBarWidth + NativeEditArrowPadding;
                    // The edit row excludes the arrow column, which sits on the left in
                    // right-to-left layout; e.g. a 17-pixel scrollbar width gives a 19-pixel
                    // column, so a 120-wide control yields a 101-wide row.
                    Rectangle editRow = new Rectangle(
                        RightToLeft == RightToLeft.Yes ? scrollWidth : 0,
                        0,
                        Math.Max(0, Width - scrollWidth),
                        Height);
                    // The selected row is redrawn through the owner-draw handler with the
                    // ComboBoxEdit state, so it matches drawn list items.
                    OnDrawItem(new DrawItemEventArgs(
                        g, Font, editRow, SelectedIndex,
                        DrawItemState.ComboBoxEdit, ForeColor, BackColor));
                }

                // A 2-pixel pen in the back colour covers the foreign combo edge; Width - 1 keeps
                // the outline inside the client area.
                g.DrawRectangle(edge, 0, 0, Width - 1, Height - 1);

                int arrowWidth = SystemInformation.VerticalScrollBarWidth + NativeEditArrowPadding;
                Rectangle arrowRegion = new Rectangle(
                    RightToLeft == RightToLeft.Yes ? 0 : Width - arrowWidth,
                    0,
                    arrowWidth,
                    Height);
                g.FillRectangle(brush, arrowRegion);

                // The icon is capped at 16 pixels and kept inside the column padding.
                int arrowSide = Math.Min(NativeEditArrowIconSize, arrowWidth - NativeEditArrowPadding);
                using (Bitmap arrow = AntdUI.SvgExtend.SvgToBmp(
                    OutlinedIcons.Down(), arrowSide, arrowSide,
                    Enabled ? UiTheme.MutedText : UiTheme.Border))
                {
                    // A null bitmap skips only the icon; the cleared arrow column stays painted.
                    if (arrow != null)
                    {
                        g.DrawImageUnscaled(
                            arrow,
                            arrowRegion.Left + (arrowRegion.Width - arrowSide) / 2,
                            (Height - arrowSide) / 2);
                    }
                }
            }
        }
    }
}
