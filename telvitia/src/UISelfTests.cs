/*
 * Provides themed scrolling containers built on AntdUI FlowPanel, and fixed size values for
 * desktop controls. ThemedCardFlowPanel holds cards and scrolls focused cards and buttons into
 * view. It maps PageUp, PageDown, Home and End both to scrolling and to moving focus between card
 * buttons, and reorders cards by row for left-to-right or right-to-left reading.
 * ThemedDocumentViewport hosts content sized to its viewport and scrolls back to the focused
 * control after size changes, deferring one pass through BeginInvoke. All three panel types pin
 * RightToLeft to No, so direction comes only from their own alignment and ordering.
 */
using AntdUI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class ThemedCardFlowPanel : FlowPanel
    {
        /// <summary>
        /// The control that owns the Controls collection; its Height is one page for key scrolling,
        /// and its client coordinates define the visible area.
        /// </summary>
        internal Control CardViewport { get { return Controls.Owner; } }
        /// <summary>
        /// Sorted by TabIndex rather than child index, so ArrangeReadingOrder can reorder children
        /// without losing the logical card order.
        /// </summary>
        internal Control[] Cards { get { return Controls.Cast<Control>().OrderBy(c => c.TabIndex).ToArray(); } }
        internal bool ReadingLeftToRight { get; private set; }
        internal int ReadingColumns { get; private set; } = 1;

        /// <summary>
        /// Always reports No, and any assigned value is replaced with No.
        /// </summary>
        public override RightToLeft RightToLeft
        {
            get { return RightToLeft.No; }
            set { base.RightToLeft = RightToLeft.No; }
        }

        internal ThemedCardFlowPanel()
        {
            AutoScroll = true;
            Gap = 0;
            Radius = 0;
            // The viewport gets the key handler here, and HookNavigation adds it to every button
            // inside a card.
            CardViewport.KeyDown += ScrollKey;
            ApplyTheme();
        }

        internal void AddCard(Control card)
        {
            Controls.Add(card); HookNavigation(card);
        }

        /// <summary>
        /// Hooks the card and each descendant present at that moment; any control focused this way
        /// is scrolled into view.
        /// </summary>
        private void HookNavigation(Control control)
        {
            control.GotFocus += (s, e) => ScrollControlIntoView(control);
            if (control is AntdUI.Button || control is ButtonBase) control.KeyDown += ScrollKey;
            foreach (Control child in control.Controls) HookNavigation(child);
        }

        /// <summary>
        /// Ignored when a modifier is held or no vertical scrollbar is shown. With a 400-high
        /// viewport at Value 300, PageDown asks for 700, which ScrollTo passes through
        /// YScroll.GetValue and floors at 0.
        /// </summary>
        private void ScrollKey(object sender, KeyEventArgs e)
        {
            if (e.Modifiers != Keys.None || YScroll == null || !YScroll.Visible) return;
            int value = YScroll.Value, page = Math.Max(1, CardViewport.Height);
            switch (e.KeyCode)
            {
                case Keys.PageDown: value += page; break;
                case Keys.PageUp: value -= page; break;
                case Keys.Home: value = 0; break;
                case Keys.End: value = YScroll.Maximum; break;
                default: return;
            }
            ScrollTo(value);
            // Focusable buttons in card order; the current one is the sender if it is a button, or
            // else the button that is or contains the form's active control.
            var actions = Cards.SelectMany(CardActions).Where(action => action.CanFocus).ToArray();
            if (actions.Length == 0) return;
            Control active = sender as Control;
            if (active == null || !actions.Contains(active)) active = Form.ActiveForm == null ? null : Form.ActiveForm.ActiveControl;
            int index = Array.FindIndex(actions, action => ReferenceEquals(action, active) || action.Contains(active));
            Control target;
            switch (e.KeyCode)
            {
                case Keys.Home:
                    target = actions[0];
                    break;
                case Keys.End:
                    target = actions[actions.Length - 1];
                    break;
                // PageDown moves to the next button, and PageUp to the previous one; when the
                // current one is unknown, PageDown goes to the last button and PageUp to the
                // first.
                case Keys.PageDown:
                    target = (index >= 0 && index + 1 < actions.Length) ? actions[index + 1] : actions[actions.Length - 1];
                    break;
                default:
                    target = (index > 0) ? actions[index - 1] : actions[0];
                    break;
            }
            ScrollControlIntoView(target);
            target.Focus();
            // Marks the key as handled after focus has moved, so the newly focused control does
            // not also process it.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Depth-first, yielding each button before its own descendants.
        /// </summary>
        private static IEnumerable<Control> CardActions(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is AntdUI.Button || child is ButtonBase) yield return child;
                foreach (Control descendant in CardActions(child)) yield return descendant;
            }
        }

        internal void ResetScroll() { ScrollTo(0); }

        /// <summary>
        /// YScroll.GetValue may adjust the requested offset; the result is then floored at 0.
        /// </summary>
        internal void ScrollTo(int offset)
        {
            if (YScroll != null) YScroll.Value = Math.Max(0, YScroll.GetValue(offset));
        }

        /// <summary>
        /// A bottom edge at 450 in a 400-high viewport at Value 100 scrolls to 150; a top edge at
        /// -30 scrolls to 70. Controls outside the viewport are ignored.
        /// </summary>
        internal void ScrollControlIntoView(Control control)
        {
            if (control == null || control.IsDisposed || !CardViewport.Contains(control) || YScroll == null || !YScroll.Visible) return;
            var location = CardViewport.PointToClient(control.PointToScreen(Point.Empty));
            var bounds = new Rectangle(location, control.Size);
            int value = YScroll.Value;
            if (bounds.Top < 0) value += bounds.Top;
            else if (bounds.Bottom > CardViewport.Height) value += bounds.Bottom - CardViewport.Height;
            ScrollTo(value);
        }

        /// <summary>
        /// Reverses each row when right-to-left: 5 cards in 2 columns form rows [0,1], [2,3] and
        /// [4], so the RTL order is 1,0,3,2,4.
        /// </summary>
        internal void ArrangeReadingOrder(bool leftToRight, int columns)
        {
            ReadingColumns = Math.Max(1, columns);
            ReadingLeftToRight = leftToRight;
            Align = leftToRight ? TAlignFlow.Left : TAlignFlow.Right;
            var ordered = new List<Control>(Cards.Length);
            for (int start = 0; start < Cards.Length; start += ReadingColumns)
            {
                int count = Math.Min(ReadingColumns, Cards.Length - start);
                for (int offset = 0; offset < count; offset++)
                    ordered.Add(Cards[start + (leftToRight ? offset : count - offset - 1)]);
            }
            // Child indices are assigned in reverse, so the first card in reading order gets the
            // highest index, and layout stays paused until all indices are set.
            bool paused = PauseLayout;
            PauseLayout = true;
            try
            {
                for (int i = 0; i < ordered.Count; i++)
                    Controls.SetChildIndex(ordered[i], ordered.Count - i - 1);
            }
            finally { PauseLayout = paused; }
            PerformLayout();
            ApplyTheme();
            var focused = Cards.SelectMany(CardActions).FirstOrDefault(action => action.Focused);
            if (focused != null) ScrollControlIntoView(focused);
        }

        /// <summary>
        /// The accessible name follows ReadingLeftToRight, which is why ArrangeReadingOrder calls
        /// this again after changing it.
        /// </summary>
        internal void ApplyTheme()
        {
            Back = BackColor = UiTheme.Background;
            CardViewport.BackColor = UiTheme.Background;
            if (YScroll != null)
            {
                YScroll.BackColor = UiTheme.Background;
                YScroll.Back = false; YScroll.Radius = 6;
                YScroll.TabStop = false; YScroll.AccessibleRole = AccessibleRole.ScrollBar;
                YScroll.AccessibleName = ReadingLeftToRight ? "Scroll settings cards" : "تمرير بطاقات الإعدادات";
            }
        }
    }

    internal sealed class ThemedDocumentViewport : FlowPanel
    {
        /// <summary>
        /// Keeps at most one deferred visibility pass queued at a time.
        /// </summary>
        private bool focusedVisibilityQueued;

        internal Control ContentViewport { get { return Controls.Owner; } }

        public override RightToLeft RightToLeft
        {
            get { return RightToLeft.No; }
            set { base.RightToLeft = RightToLeft.No; }
        }

        internal ThemedDocumentViewport()
        {
            AutoScroll = true;
            Gap = 0;
            Radius = 0;
            Align = TAlignFlow.Left; // Operational reading remains LTR regardless of UI culture.
            // A viewport resize queues a deferred pass, so focus is checked again after layout has
            // settled.
            ContentViewport.SizeChanged += (s, e) => QueueFocusedVisibility();
            ApplyTheme();
        }

        internal void AttachContent(Control content)
        {
            // Not docked, because SizeContent sets its size explicitly.
            content.Dock = DockStyle.None;
            content.Margin = Padding.Empty;
            Controls.Add(content);
            TrackFocus(content);
        }

        private void TrackFocus(Control control)
        {
            control.GotFocus += (sender, args) => ScrollControlIntoView(control);
            foreach (Control child in control.Controls) TrackFocus(child);
        }

        /// <summary>
        /// A client area of 800×500 with minimumHeight 900 gives (800 − scrollbar width)×900, while
        /// minimumHeight 300 gives 800×500 with no reserve. Focus is scrolled into view now, and
        /// again after the deferred pass.
        /// </summary>
        internal void SizeContent(Control content, int minimumHeight)
        {
            var client = DisplayRectangle;
            // Reserve the scroll axis as content width changes; it is not drawn as an overlay over the last column.
            int verticalScrollbar = minimumHeight > client.Height ? SystemInformation.VerticalScrollBarWidth : 0;
            content.Size = new Size(Math.Max(1, client.Width - verticalScrollbar), Math.Max(client.Height, minimumHeight));
            PerformLayout();
            Control focused = FindFocused(content);
            if (focused != null) ScrollControlIntoView(focused);
            QueueFocusedVisibility();
        }

        /// <summary>
        /// Skipped without a handle, because BeginInvoke needs one; the callback clears the flag
        /// first and checks disposal again, since the panel can be disposed before it runs.
        /// </summary>
        private void QueueFocusedVisibility()
        {
            if (focusedVisibilityQueued || IsDisposed || Disposing || !IsHandleCreated) return;
            focusedVisibilityQueued = true;
            BeginInvoke(new Action(() =>
            {
                focusedVisibilityQueued = false;
                if (IsDisposed || Disposing) return;
                Control focused = Controls.Cast<Control>().Select(FindFocused).FirstOrDefault(control => control != null);
                if (focused != null) ScrollControlIntoView(focused);
            }));
        }

        /// <summary>
        /// Depth-first; returns the first focused control found, or null.
        /// </summary>
        private static Control FindFocused(Control control)
        {
            if (control.Focused) return control;
            foreach (Control child in control.Controls)
            {
                var focused = FindFocused(child);
                if (focused != null) return focused;
            }
            return null;
        }

        internal void ScrollControlIntoView(Control control)
        {
            if (control == null || control.IsDisposed || !ContentViewport.Contains(control) || YScroll == null || !YScroll.Visible) return;
            var panel = control.Parent as AntdUI.Panel;
            // Inside one of the native frame panels, the whole frame is measured instead of the
            // inner control.
            if (panel != null && (panel.Tag == DesktopComponents.NativeTextFrameMarker || panel.Tag == DesktopComponents.NativeSelectFrameMarker || panel.Tag == DesktopComponents.NativeNumberFrameMarker)) control = panel;
            var location = ContentViewport.PointToClient(control.PointToScreen(Point.Empty));
            var bounds = new Rectangle(location, control.Size);
            int value = YScroll.Value;
            if (bounds.Top < 0) value += bounds.Top;
            else if (bounds.Bottom > ContentViewport.Height) value += bounds.Bottom - ContentViewport.Height;
            YScroll.Value = Math.Max(0, YScroll.GetValue(value));
        }

        internal void ResetScroll()
        {
            // Sets zero directly, without passing through GetValue.
            if (YScroll != null) YScroll.Value = 0;
        }

        internal void ApplyTheme()
        {
            Back = BackColor = ContentViewport.BackColor = UiTheme.Background;
            if (YScroll == null) return;
            YScroll.BackColor = UiTheme.Background;
            YScroll.Back = false; YScroll.Radius = 6; YScroll.TabStop = false;
            // Here the name follows UiDirection.IsLeftToRight, whereas the card panel uses its own
            // reading direction.
            YScroll.AccessibleRole = AccessibleRole.ScrollBar; YScroll.AccessibleName = UiDirection.IsLeftToRight ? "Scroll document" : "تمرير المستند";
        }
    }

    /// <summary>
    /// A plain panel whose RightToLeft is pinned to No in the same way as the themed viewports.
    /// </summary>
    internal sealed class PhysicalScrollViewport : System.Windows.Forms.Panel
    {
        public override RightToLeft RightToLeft
        {
            get { return RightToLeft.No; }
            set { base.RightToLeft = RightToLeft.No; }
        }
    }

    internal static class DesktopDesignTokens
    {
        internal const char PasswordMaskCharacter = '*';
        internal const int InputHeight = 44;
        internal const int ActionHeight = 44;
        internal const int GridRowHeight = 34;
        internal const int CardRadius = 12;
        internal const int FieldRadius = 8;
        /// <summary>
        /// 15% of the height, rounded, and at least 1: a height of 44 gives 6.6, which rounds to 7,
        /// and a height of 2 gives 0.3, which rounds to 0 and is raised to 1.
        /// </summary>
        internal static int ActionRadius(int logicalHeight)
        {
            return Math.Max(1, (int)Math.Round(logicalHeight * 0.15));
        }
    }
}
