/*
 * Builds and restyles the desktop form controls, mixing AntdUI widgets with native WinForms ones.
 * Factory methods create AntdUI buttons, inputs, selects, number and date pickers and tables that
 * share a font, margin, right-to-left default and height-based corner radius, then pass them to
 * AntdThemeAdapter. The Native*Frame methods wrap a ComboBox, NumericUpDown or TextBox in a
 * bordered AntdUI.Panel. Each frame lays its child out by DPI on resize and turns its border to
 * the primary colour while the child has focus. The matching Style* methods can be called again on
 * an existing frame to reapply theme colours. Outlined footer buttons are tracked in a weak table
 * so their look can be restored later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;

namespace telvitia;

// Materio-inspired Ant Design surfaces adapted for dense desktop work.
internal static class DesktopComponents
{
    /// <summary>
    /// Maps each button passed to StyleOutlinedFooterAction to its destructive flag. Entries go
    /// away with the button, and TryApplyOutlinedFooterAction restyles only buttons found here.
    /// </summary>
    private static readonly ConditionalWeakTable<AntdUI.Button, OutlinedActionPresentation> OutlinedActions = new();

    // Ant Design button visuals must not replace the button role, accessible name, Tab/Enter/Space handling, or Click event.
    internal static void StyleNavigationIconCard(AntdUI.Button button, AppIcon icon, bool english)
    {
        // Null or disposed buttons are skipped, so a restyling pass over a form needs no checks of
        // its own.
        if (button is null || button.IsDisposed)
            return;

        button.Type = TTypeMini.Default;
        button.Text = string.Empty;
        button.IconSvg = OutlinedIcons.Svg(icon, !english);
        // Turns the pixel height back into 96-DPI units. Max(96, …) stops any upscaling below 96
        // DPI. Example: height 150 at 144 DPI gives 150*96/144 = 100.
        var iconDip = (int)Math.Round(button.Height * 96d / Math.Max(96, ControlDpi.Of(button)));
        // The icon is half the logical height, clamped to 40..84. Examples: 100 gives 50, 60 gives
        // 30 and is raised to 40, 200 gives 100 and is cut to 84.
        var iconSize = Math.Max(40, Math.Min(84, iconDip / 2));
        button.IconSize = new Size(iconSize, iconSize);
        button.IconPosition = TAlignMini.Top;
        button.TextAlign = ContentAlignment.MiddleCenter;
        button.BackColor = button.DefaultBack = UiTheme.Surface;
        button.ForeColor = button.ForeHover = UiTheme.Primary;
        button.BackHover = UiTheme.Selection;
        button.BorderWidth = 1F;
        // The border follows focus only at the moment of styling; this method does not subscribe
        // to focus changes.
        button.DefaultBorderColor = button.Focused ? UiTheme.Primary : UiTheme.Border;
        button.Radius = 12;
        // Non-English means right-to-left, matching the icon variant chosen by
        // OutlinedIcons.Svg(icon, !english).
        button.RightToLeft = english ? RightToLeft.No : RightToLeft.Yes;
        button.Padding = Padding.Empty;
    }

    /// <summary>
    /// Caption text goes through UiLanguageCatalog, and direction and alignment follow UiDirection
    /// as it stands at creation time. AutoSize is off, so the 180x44 size stays fixed.
    /// </summary>
    internal static AccessibleAntdCheckbox Checkbox(string name, string caption, bool isChecked)
    {
        var checkbox = new AccessibleAntdCheckbox
        {
            Name = name,
            Text = UiLanguageCatalog.GetDisplayText(caption),
            Checked = isChecked,
            Font = AppFonts.Create(9.5F),
            Height = 44,
            Width = 180,
            AutoSize = false,
            BackColor = Color.Transparent,
            ForeColor = UiTheme.Text,
            Fill = UiTheme.Primary,
            RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes,
            TextAlign = UiDirection.IsLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
        };
        return checkbox;
    }

    /// <summary>
    /// Reference-only objects put in a frame's Tag, so other code can tell which frame kind a panel
    /// is by comparing references.
    /// </summary>
    internal static readonly object NativeTextFrameMarker = new();
    internal static readonly object NativeNumberFrameMarker = new();
    internal static readonly object NativeSelectFrameMarker = new();

    /// <summary>
    /// Wraps the combo in a panel and draws a themed arrow button over the native one. With
    /// clipNativeChrome the combo sits inside a viewport panel at a negative offset, so its native
    /// border and arrow fall outside the viewport and are clipped away.
    /// </summary>
    internal static AntdUI.Panel NativeSelectFrame(ComboBox selector, string name, string accessibleName, bool clipNativeChrome = false, bool editable = false)
    {
        if (selector is null)
            throw new ArgumentNullException(nameof(selector));
        var frame = new AntdUI.Panel
        {
            Name = name,
            Tag = NativeSelectFrameMarker,
            BorderWidth = 1F,
            Shadow = 0,
            TabStop = false,
            Height = 44,
            AccessibleRole = AccessibleRole.Grouping
        };
        // The arrow button is not a tab stop, so keyboard focus and Alt+Down stay with the combo
        // itself; the button only serves the mouse.
        var dropdown = new AccessibleAntdButton
        {
            Name = name + "Dropdown",
            AccessibleName = accessibleName,
            AccessibleRole = AccessibleRole.PushButton,
            Enabled = selector.Enabled,
            TabStop = false,
            Text = string.Empty,
            IconSvg = OutlinedIcons.Down(),
            IconSize = new Size(16, 16),
            Type = TTypeMini.Default,
            BorderWidth = 0
        };
        // editable picks DropDown, which accepts typed text, over the list-only DropDownList.
        selector.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
        // With IntegralHeight off, the list height does not snap to whole items.
        selector.IntegralHeight = false;
        selector.MaxDropDownItems = 10;
        selector.Dock = DockStyle.None;
        System.Windows.Forms.Panel? viewport = null;
        if (clipNativeChrome)
        {
            viewport = new System.Windows.Forms.Panel
            {
                Name = name + "Viewport",
                TabStop = false,
                BackColor = UiTheme.Surface
            };
            viewport.Controls.Add(selector);
            frame.Controls.Add(viewport);
        }
        else frame.Controls.Add(selector);
        frame.Controls.Add(dropdown);

        // Re-entry guard: SetBounds on the selector raises SizeChanged, which calls layout again.
        // Without the flag that chain would recurse.
        var layingOut = false;
        Action layout = () =>
        {
            if (layingOut || frame.IsDisposed)
                return;
            layingOut = true;
            try
            {
                // Insets scale with DPI and have floors of 2 and 24. At 96 DPI they are 3 and 32;
                // at 192 DPI they are 6 and 64.
                var horizontalInset = Math.Max(2, (int)Math.Round(3 * ControlDpi.Of(frame) / 96d));
                var right = Math.Max(24, (int)Math.Round(32 * ControlDpi.Of(frame) / 96d));
                // Centres the combo vertically at its preferred height. Example: frame height 44
                // and preferred height 23 put it at top 10.
                selector.SetBounds(
                    horizontalInset,
                    Math.Max(0, (frame.Height - selector.PreferredHeight) / 2),
                    Math.Max(1, frame.ClientSize.Width - horizontalInset * 2),
                    selector.PreferredHeight);
                // In RTL the native arrow is on the left, so the themed button goes there too;
                // otherwise it is right-aligned.
                var dropdownX = selector.RightToLeft == RightToLeft.Yes
                    ? horizontalInset
                    : Math.Max(horizontalInset, frame.ClientSize.Width - horizontalInset - right);
                if (viewport is not null)
                {
                    var viewportInset = Math.Max(8, (int)Math.Round(8 * ControlDpi.Of(frame) / 96d));
                    var nativeChromeInset = Math.Max(3, (int)Math.Round(3 * ControlDpi.Of(frame) / 96d));
                    // Example at 96 DPI: preferred height 23 minus 2*3 gives a viewport 17 high,
                    // placed at (44-17)/2 = 13.
                    var nativeFrameHeight = Math.Max(1, selector.PreferredHeight - nativeChromeInset * 2);
                    var rtl = selector.RightToLeft == RightToLeft.Yes;
                    viewport.SetBounds(
                        rtl ? viewportInset + right : viewportInset,
                        Math.Max(1, (frame.Height - nativeFrameHeight) / 2),
                        Math.Max(1, frame.ClientSize.Width - viewportInset * 2 - right),
                        nativeFrameHeight);
                    // Shifting the combo left and up by the chrome inset hides its own border. The
                    // extra width of right plus two insets pushes the native arrow past the
                    // viewport edge. In RTL the extra -right offset pushes the arrow past the left
                    // edge instead.
                    selector.SetBounds(
                        rtl ? -right - nativeChromeInset : -nativeChromeInset,
                        -nativeChromeInset,
                        viewport.Width + right + nativeChromeInset * 2,
                        selector.PreferredHeight);
                    // In clip mode the button lines up with the larger viewport inset rather than
                    // the horizontal one.
                    dropdownX = rtl ? viewportInset : Math.Max(viewportInset, frame.ClientSize.Width - viewportInset - right);
                }
                // The button stops 1 px short of the top and bottom so the frame's 1 px border
                // stays visible.
                dropdown.SetBounds(
                    dropdownX,
                    1,
                    right,
                    Math.Max(1, frame.Height - 2));
                // The selector and viewport were added first, so the button is raised to stay
                // above them.
                dropdown.BringToFront();
                frame.Radius = DesktopDesignTokens.ActionRadius(frame.Height);
                // Each item's text width plus 40 px is measured, and the widest one is used. An
                // empty list falls back to the selector width.
                var widestItem = selector.Items.Cast<object?>().Select(item => TextRenderer.MeasureText(selector.GetItemText(item), selector.Font).Width + 40).DefaultIfEmpty(selector.Width).Max();
                var workingWidth = Screen.FromControl(frame).WorkingArea.Width;
                // The list is capped at the screen working width minus 40 and never made narrower
                // than the combo.
                selector.DropDownWidth = Math.Max(selector.Width, Math.Min(workingWidth - 40, widestItem));
            }
            finally { layingOut = false; }
        };
        // The DropDown handler reruns layout just before the list opens, so items added after
        // creation are measured too.
        frame.Resize += (_, _) => layout();
        selector.FontChanged += (_, _) => layout();
        selector.SizeChanged += (_, _) => layout();
        selector.RightToLeftChanged += (_, _) => layout();
        selector.DropDown += (_, _) => layout();
        selector.Enter += (_, _) => frame.BorderColor = UiTheme.Primary;
        selector.Leave += (_, _) => frame.BorderColor = UiTheme.Border;
        selector.EnabledChanged += (_, _) => dropdown.Enabled = selector.Enabled;
        // Clicks do nothing while the combo is disabled; otherwise they focus the combo and open
        // its list.
        dropdown.Click += (_, _) =>
        {
            if (!selector.Enabled)
                return;
            selector.Focus();
            selector.DroppedDown = true;
        };
        // First layout, at the initial height of 44, before any resize event has fired.
        layout();
        return frame;
    }

    /// <summary>
    /// Reapplies theme and direction to a frame built by NativeSelectFrame. The clip viewport is
    /// found by the name + "Viewport" convention used there.
    /// </summary>
    internal static void StyleNativeSelectFrame(AntdUI.Panel frame, ComboBox selector, bool leftToRight)
    {
        UiTheme.ApplyTo(selector);
        WinFormsShapeAdapter.RemoveInputShape(selector);
        // Item height is the font height plus 6 or 28 DIP, whichever is larger. Example: font
        // height 17 at 96 DPI gives max(23, 28) = 28.
        selector.ItemHeight = Math.Max(selector.Font.Height + 6, (int)Math.Round(28 * ControlDpi.Of(selector) / 96d));
        UiDirection.ApplyContentDirection(selector, leftToRight);
        frame.Back = frame.BackColor = selector.BackColor = UiTheme.Surface;
        foreach (var viewport in frame.Controls.OfType<System.Windows.Forms.Panel>())
        {
            if (viewport.Name == frame.Name + "Viewport")
                viewport.BackColor = UiTheme.Surface;
        }
        frame.BorderColor = selector.Focused ? UiTheme.Primary : UiTheme.Border;
        // The grouping frame takes the combo's accessible name, so screen readers announce the
        // group by the same label.
        frame.AccessibleName = selector.AccessibleName;
        frame.Shadow = 0;
        frame.Radius = DesktopDesignTokens.ActionRadius(frame.Height);
        // Every AntdUI.Button child is restyled; the arrow button NativeSelectFrame adds is one of
        // them.
        foreach (var dropdown in frame.Controls.OfType<AntdUI.Button>())
            StyleNativeSelectDropdown(frame, dropdown);
    }

    internal static void StyleNativeSelectDropdown(AntdUI.Panel frame, AntdUI.Button dropdown)
    {
        dropdown.Type = TTypeMini.Default;
        dropdown.BorderWidth = 0F;
        dropdown.IconSvg = OutlinedIcons.Down();
        dropdown.IconSize = new Size(16, 16);
        dropdown.DefaultBack = dropdown.BackColor = UiTheme.Surface;
        dropdown.ForeColor = UiTheme.MutedText;
        dropdown.ForeHover = UiTheme.Text;
        dropdown.BackHover = UiTheme.Selection;
        dropdown.Radius = DesktopDesignTokens.ActionRadius(frame.Height);
        // Finds the combo either directly in the frame or inside a viewport panel, covering both
        // layouts NativeSelectFrame builds, and takes the first one found.
        var selector = frame.Controls.OfType<ComboBox>().Concat(frame.Controls.OfType<System.Windows.Forms.Panel>().SelectMany(host => host.Controls.OfType<ComboBox>())).FirstOrDefault();
        if (selector is not null)
            dropdown.Enabled = selector.Enabled;
    }

    /// <summary>
    /// For CellPainting handlers: draws the cell's formatted value centred on one line, ending with
    /// an ellipsis when it does not fit. Handled = true stops the grid from drawing the text a
    /// second time.
    /// </summary>
    internal static void PaintLeftToRightGridCell(DataGridViewCellPaintingEventArgs e, Font fallbackFont)
    {
        // Default painting covers everything except the content foreground, so background,
        // borders, selection and focus stay as the grid draws them.
        e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.ContentForeground);
        Color foreground = (e.State & DataGridViewElementStates.Selected) != 0
            ? e.CellStyle.SelectionForeColor
            : e.CellStyle.ForeColor;
        // No RightToLeft flag is passed, so the text is laid out left to right whatever the grid's
        // direction. The cell is inset 4 px sideways and 2 px vertically, and NoPrefix shows '&'
        // literally.
        TextRenderer.DrawText(
            e.Graphics,
            Convert.ToString(e.FormattedValue),
            e.CellStyle.Font ?? fallbackFont,
            Rectangle.Inflate(e.CellBounds, -4, -2),
            foreground,
            TextFormatFlags.EndEllipsis
            | TextFormatFlags.HorizontalCenter
            | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter
            | TextFormatFlags.PreserveGraphicsClipping
            | TextFormatFlags.NoPadding);
        e.Handled = true;
    }

    internal static AntdUI.Panel NativeNumberFrame(NumericUpDown editor, string name)
    {
        if (editor is null)
            throw new ArgumentNullException(nameof(editor));
        var frame = new AntdUI.Panel
        {
            Name = name,
            Tag = NativeNumberFrameMarker,
            BorderWidth = 1F,
            Shadow = 0,
            TabStop = false,
            Height = 44,
            AccessibleRole = AccessibleRole.Grouping
        };
        // Dock and anchor are cleared because the layout lambda places the editor by SetBounds,
        // which docking would override.
        editor.Dock = DockStyle.None;
        editor.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        frame.Controls.Add(editor);
        Action layout = () =>
        {
            // The inset is 10 DIP with a floor of 8: 10 px at 96 DPI, 20 px at 192 DPI.
            var inset = Math.Max(8, (int)Math.Round(10 * ControlDpi.Of(frame) / 96d));
            editor.SetBounds(
                inset,
                Math.Max(0, (frame.ClientSize.Height - editor.PreferredHeight) / 2),
                Math.Max(1, frame.ClientSize.Width - inset * 2),
                editor.PreferredHeight);
            frame.Radius = DesktopDesignTokens.ActionRadius(frame.Height);
        };
        frame.Resize += (_, _) => layout();
        editor.FontChanged += (_, _) => layout();
        editor.Enter += (_, _) => frame.BorderColor = UiTheme.Primary;
        editor.Leave += (_, _) => frame.BorderColor = UiTheme.Border;
        // Clicks on the frame's padding hand focus to the editor, but only while it is enabled.
        frame.Click += (_, _) =>
        {
            if (editor.Enabled)
                editor.Focus();
        };
        // Colours and borderless inner parts are applied before the first layout measures
        // PreferredHeight.
        StyleNativeNumberFrame(frame, editor);
        layout();
        return frame;
    }

    internal static void StyleNativeNumberFrame(AntdUI.Panel frame, NumericUpDown editor)
    {
        frame.Back = frame.BackColor = editor.BackColor = UiTheme.Surface;
        frame.BorderColor = editor.Focused ? UiTheme.Primary : UiTheme.Border;
        frame.Shadow = 0;
        frame.Radius = DesktopDesignTokens.ActionRadius(frame.Height);
        editor.ForeColor = UiTheme.Text;
        editor.BorderStyle = BorderStyle.None;
        WinFormsShapeAdapter.RemoveInputShape(editor);
        // NumericUpDown draws its value in an inner TextBox child, which is restyled too so its
        // background and border match the frame.
        foreach (var textBox in editor.Controls.OfType<TextBox>())
        {
            textBox.BackColor = UiTheme.Surface;
            textBox.ForeColor = UiTheme.Text;
            textBox.BorderStyle = BorderStyle.None;
            WinFormsShapeAdapter.RemoveInputShape(textBox);
        }
    }

    internal static AntdUI.Panel NativeTextFrame(TextBox editor, string name, bool fillMultiline = false)
    {
        if (editor is null)
            throw new ArgumentNullException(nameof(editor));
        var frame = new AntdUI.Panel
        {
            Name = name,
            Tag = NativeTextFrameMarker,
            BorderWidth = 1F,
            Shadow = 0,
            TabStop = false,
            Height = 44,
            AccessibleRole = AccessibleRole.Grouping
        };
        editor.BorderStyle = BorderStyle.None;
        editor.AccessibleRole = AccessibleRole.Text;
        frame.Controls.Add(editor);
        Action layout = () =>
        {
            // The inset is 12 DIP with a floor of 8.
            var inset = Math.Max(8, (int)Math.Round(12 * ControlDpi.Of(frame) / 96d));
            // A multiline editor with fillMultiline fills the frame inside the inset. Example: a
            // 200x120 frame at 96 DPI gives an editor at (12,12) sized 176x96. All other editors
            // are centred at their preferred height.
            if (fillMultiline && editor.Multiline)
                editor.SetBounds(inset, inset, Math.Max(1, frame.ClientSize.Width - inset * 2), Math.Max(1, frame.ClientSize.Height - inset * 2));
            else
                editor.SetBounds(inset, Math.Max(0, (frame.ClientSize.Height - editor.PreferredHeight) / 2), Math.Max(1, frame.ClientSize.Width - inset * 2), editor.PreferredHeight);
            frame.Radius = DesktopDesignTokens.ActionRadius(frame.Height);
        };
        frame.Resize += (_, _) => layout();
        editor.FontChanged += (_, _) => layout();
        editor.Enter += (_, _) => frame.BorderColor = UiTheme.Primary;
        editor.Leave += (_, _) => frame.BorderColor = UiTheme.Border;
        // Clicks on the frame's padding move focus into the editor.
        frame.Click += (_, _) => editor.Focus();
        StyleNativeTextFrame(frame, editor);
        layout();
        return frame;
    }

    internal static void StyleNativeTextFrame(AntdUI.Panel frame, TextBox editor)
    {
        frame.Back = frame.BackColor = editor.BackColor = UiTheme.Surface;
        frame.BorderColor = editor.Focused ? UiTheme.Primary : UiTheme.Border;
        frame.Shadow = 0;
        frame.Radius = DesktopDesignTokens.ActionRadius(frame.Height);
        editor.ForeColor = UiTheme.Text;
        editor.BorderStyle = BorderStyle.None;
    }

    // Label is intentionally presentation-only. It lacks a virtual caret, mouse selection, and
    // focus/IME lifecycle that real editing requires in WinForms.
    internal static AntdUI.Panel ReadOnlyLabelFrame(Label label, string name)
    {
        // Needs no focus tracking since a Label takes no focus, so only Resize keeps the radius in
        // step with the height.
        if (label is null)
            throw new ArgumentNullException(nameof(label));
        var frame = new AntdUI.Panel
        {
            Name = name,
            BorderWidth = 1F,
            Shadow = 0,
            TabStop = false,
            Height = 44,
            AccessibleRole = AccessibleRole.Grouping
        };
        // The label fills the frame with centred text and 8 px side padding.
        label.BorderStyle = BorderStyle.None;
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.MiddleCenter;
        label.Padding = new Padding(8, 0, 8, 0);
        frame.Controls.Add(label);
        frame.Resize += (_, _) => frame.Radius = DesktopDesignTokens.ActionRadius(frame.Height);
        StyleReadOnlyLabelFrame(frame, label);
        return frame;
    }

    internal static void StyleReadOnlyLabelFrame(AntdUI.Panel frame, Label label)
    {
        // The fill colour is set through Back while BackColor and the label's background are
        // transparent, so the label text draws over the frame's fill.
        frame.Back = UiTheme.Surface;
        label.BackColor = Color.Transparent;
        frame.BackColor = Color.Transparent;
        frame.BorderColor = UiTheme.Border;
        frame.Shadow = 0;
        frame.Radius = DesktopDesignTokens.ActionRadius(frame.Height);
        label.BorderStyle = BorderStyle.None;
        label.TextAlign = ContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Unlike NativeSelectFrame, leaves the combo where it is. It adds a frame and an arrow button
    /// as siblings in the combo's parent and keeps them positioned around it. It returns null when
    /// there is no parent to host them.
    /// </summary>
    internal static AntdUI.Button? AddComboBoxDropdown(ComboBox selector, string name, string accessibleName, int framePadding = 0)
    {
        if (selector is null || selector.Parent is null)
            return null;
        var parent = selector.Parent;
        var frame = new AntdUI.Panel
        {
            Name = name + "Frame",
            Back = UiTheme.Surface,
            BackColor = UiTheme.Surface,
            BorderColor = UiTheme.Border,
            BorderWidth = 1F,
            Radius = 8
        };
        var dropdown = new AccessibleAntdButton
        {
            Name = name,
            AccessibleName = accessibleName,
            AccessibleRole = AccessibleRole.PushButton,
            TabStop = false,
            Text = string.Empty,
            IconSvg = OutlinedIcons.Down(),
            IconSize = new Size(16, 16),
            Type = TTypeMini.Default,
            BorderWidth = 0,
            BackColor = UiTheme.Surface,
            DefaultBack = UiTheme.Surface,
            ForeColor = UiTheme.MutedText,
            ForeHover = UiTheme.Text,
            BackHover = UiTheme.Selection,
            Radius = 8
        };
        parent.Controls.Add(frame);
        // The frame goes behind the combo and the button goes in front of it, so the three stack
        // as border, combo, arrow.
        frame.SendToBack();
        parent.Controls.Add(dropdown);
        dropdown.BringToFront();
        dropdown.Enabled = selector.Enabled;
        // The disposal check stops the handler from touching a button already destroyed while the
        // combo lives on.
        selector.EnabledChanged += (s, e) => { if (!dropdown.IsDisposed) dropdown.Enabled = selector.Enabled; };
        Action layout = () =>
        {
            if (selector.IsDisposed || dropdown.IsDisposed)
                return;
            // framePadding widens the frame on every side. Example: a combo at (10,10) sized
            // 200x30 with padding 2 gives a frame at (8,8) sized 204x34.
            frame.SetBounds(selector.Left - framePadding, selector.Top - framePadding, selector.Width + framePadding * 2, selector.Height + framePadding * 2);
            // The button is 34 px wide, or the combo's width if narrower, and sits 1 px inside the
            // arrow-side edge. Example, left to right: Right 210 gives x = 210 - 34 - 1 = 175.
            var buttonWidth = Math.Min(34, selector.Width);
            var x = selector.RightToLeft == RightToLeft.Yes ? selector.Left + 1 : selector.Right - buttonWidth - 1;
            dropdown.SetBounds(x, selector.Top + 1, buttonWidth, Math.Max(1, selector.Height - 2));
        };
        selector.LocationChanged += (s, e) => layout();
        selector.SizeChanged += (s, e) => layout();
        selector.RightToLeftChanged += (s, e) => layout();
        // The parent's resize also reruns layout, since the combo may move through anchoring
        // without its own handlers covering every case.
        parent.Resize += (s, e) => layout();
        dropdown.Click += (s, e) =>
        {
            selector.Focus();
            selector.DroppedDown = true;
        };
        layout();
        return dropdown;
    }

    /// <summary>
    /// Registers the button on first call and updates only the flag on later calls, then applies
    /// the outlined look at once.
    /// </summary>
    internal static void StyleOutlinedFooterAction(AntdUI.Button button, bool destructive = false)
    {
        if (button is null)
            return;
        OutlinedActions.GetValue(button, _ => new OutlinedActionPresentation()).Destructive = destructive;
        TryApplyOutlinedFooterAction(button);
    }

    /// <summary>
    /// Returns false, changing nothing, for a button that was never registered through
    /// StyleOutlinedFooterAction.
    /// </summary>
    internal static bool TryApplyOutlinedFooterAction(AntdUI.Button button)
    {
        if (button is null || !OutlinedActions.TryGetValue(button, out var presentation))
            return false;
        button.Type = TTypeMini.Default;
        button.BorderWidth = 1F;
        button.DefaultBack = button.BackColor = UiTheme.Surface;
        button.DefaultBorderColor = UiTheme.Primary;
        button.ForeColor = button.ForeHover = presentation.Destructive ? UiTheme.Danger : UiTheme.Primary;
        button.BackHover = UiTheme.Selection;
        // The radius comes from the logical height. Example: 66 px at 144 DPI is 44 DIP.
        button.Radius = DesktopDesignTokens.ActionRadius((int)Math.Round(button.Height * 96d / Math.Max(96, ControlDpi.Of(button))));
        // The accessible name is filled from the localized text only when none is set, so an
        // explicit name is kept.
        if (string.IsNullOrWhiteSpace(button.AccessibleName))
            button.AccessibleName = UiLanguageCatalog.GetDisplayText(button.Text);
        button.AccessibleRole = AccessibleRole.PushButton;
        return true;
    }

    /// <summary>
    /// Buttons default to right-to-left with the icon on the right. Close buttons also get the
    /// outlined footer style, written after the theme adapter so those values end up last.
    /// </summary>
    internal static AntdUI.Button Action(string name, string text, AppIcon icon, bool primary = false)
    {
        var button = new AccessibleAntdButton
        {
            Name = name,
            AccessibleName = text,
            AccessibleRole = AccessibleRole.PushButton,
            Text = text,
            Font = AppFonts.Create(10F),
            Size = new Size(144, 44),
            RightToLeft = RightToLeft.Yes,
            IconSvg = OutlinedIcons.Svg(icon, true),
            IconSize = new Size(20, 20),
            IconPosition = TAlignMini.Right,
            Type = primary ? TTypeMini.Primary : TTypeMini.Default,
            TabStop = true,
            BorderWidth = 1F,
            Margin = new Padding(6)
        };
        // The theme adapter runs on every size change as well as once now.
        button.SizeChanged += (_, _) => AntdThemeAdapter.Apply(button);
        AntdThemeAdapter.Apply(button);
        if (icon == AppIcon.Close)
            StyleOutlinedFooterAction(button);
        return button;
    }

    /// <summary>
    /// A padded panel whose look comes entirely from the theme adapter.
    /// </summary>
    internal static AntdUI.Panel Card(string name)
    {
        var panel = new AntdUI.Panel
        {
            Name = name,
            Padding = new Padding(16),
            Margin = new Padding(8)
        };
        AntdThemeAdapter.Apply(panel);
        return panel;
    }

    /// <summary>
    /// Text is right-aligned and right-to-left by default. The starting radius assumes the 44 px
    /// height set by ConfigureInputSize.
    /// </summary>
    internal static AntdUI.Input Input(string name, string accessibleName, string text = "")
    {
        var input = new AntdUI.Input
        {
            Name = name,
            AccessibleName = accessibleName,
            AccessibleRole = AccessibleRole.Text,
            Text = text,
            TextAlign = HorizontalAlignment.Right,
            RightToLeft = RightToLeft.Yes,
            Radius = DesktopDesignTokens.ActionRadius(44),
            Font = AppFonts.Create(10F),
            TabStop = true,
            Margin = new Padding(6)
        };
        ConfigureInputSize(input);
        AntdThemeAdapter.Apply(input);
        return input;
    }

    internal static AntdUI.Select Select(string name, string accessibleName, params string[] items)
    {
        var selector = new AntdUI.Select
        {
            Name = name,
            AccessibleName = accessibleName,
            AccessibleRole = AccessibleRole.ComboBox,
            TextAlign = HorizontalAlignment.Right,
            RightToLeft = RightToLeft.Yes,
            Radius = DesktopDesignTokens.ActionRadius(44),
            Font = AppFonts.Create(10F),
            TabStop = true,
            Margin = new Padding(6),
            List = true
        };
        // Items are added in the order given; the first is selected when any exist, and an empty
        // list leaves nothing selected.
        foreach (var item in items)
            selector.Items.Add(item);
        if (selector.Items.Count > 0)
            selector.SelectedIndex = 0;
        ConfigureInputSize(selector);
        AntdThemeAdapter.Apply(selector);
        return selector;
    }

    /// <summary>
    /// Quantities run from 0 to 10000 with three decimals. The direction is left-to-right so digits
    /// read in their natural order.
    /// </summary>
    internal static AntdUI.InputNumber Quantity(string name, string accessibleName, decimal value = 0M)
    {
        var input = new AntdUI.InputNumber
        {
            Name = name,
            AccessibleName = accessibleName,
            AccessibleRole = AccessibleRole.SpinButton,
            TextAlign = HorizontalAlignment.Right,
            RightToLeft = RightToLeft.No,
            Radius = DesktopDesignTokens.ActionRadius(44),
            Font = AppFonts.Create(10F),
            Minimum = 0M,
            Maximum = 10000M,
            DecimalPlaces = 3,
            Value = value,
            TabStop = true,
            Margin = new Padding(6)
        };
        ConfigureInputSize(input);
        AntdThemeAdapter.Apply(input);
        return input;
    }

    internal static AntdUI.DatePicker DatePicker(string name, string accessibleName, DateTime value)
        => DatePicker<AntdUI.DatePicker>(name, accessibleName, value);

    /// <summary>
    /// The generic form lets callers build DatePicker subclasses with the same setup. The format
    /// defaults to year/month/day and the layout is left-to-right.
    /// </summary>
    internal static T DatePicker<T>(string name, string accessibleName, DateTime value, string format = "yyyy/MM/dd") where T : AntdUI.DatePicker, new()
    {
        // Install the localized type provider before a DatePicker is constructed or updated.
        AntdControlLocalization.Apply();
        var input = new T
        {
            Name = name,
            AccessibleName = accessibleName,
            AccessibleRole = AccessibleRole.ComboBox,
            RightToLeft = RightToLeft.No,
            TextAlign = HorizontalAlignment.Left,
            Format = format,
            Value = value,
            EnabledValueTextChange = true,
            ShowIcon = true,
            ShowButtonToDay = true,
            Radius = DesktopDesignTokens.ActionRadius(44),
            Font = AppFonts.Create(10F),
            TabStop = true,
            Margin = new Padding(6)
        };
        ConfigureInputSize(input);
        AntdThemeAdapter.Apply(input);
        return input;
    }

    /// <summary>
    /// Shared by Input and its subclasses Select, InputNumber and DatePicker. It sets a 240x44
    /// size, then recomputes the radius from the logical height after each later resize.
    /// </summary>
    private static void ConfigureInputSize(AntdUI.Input input)
    {
        // The size is set before the handler is attached, so this first resize keeps the radius
        // from the initializer.
        input.Size = new Size(240, 44);
        input.SizeChanged += (_, _) =>
        {
            var dip = (int)Math.Round(input.Height * 96d / Math.Max(96, ControlDpi.Of(input)));
            input.Radius = DesktopDesignTokens.ActionRadius(dip);
        };
    }

    /// <summary>
    /// Convenience overload that configures a fresh table.
    /// </summary>
    internal static AntdUI.Table Table(string name, string accessibleName)
        => Table(name, accessibleName, new AntdUI.Table());

    /// <summary>
    /// Configures the given table in place and returns the same instance, so subclasses of
    /// AntdUI.Table can be passed in.
    /// </summary>
    internal static AntdUI.Table Table(string name, string accessibleName, AntdUI.Table table)
    {
        table.Name = name;
        table.AccessibleName = accessibleName;
        table.AccessibleRole = AccessibleRole.Table;
        table.Bordered = true;
        table.Radius = 12;
        table.Font = AppFonts.Create(9.5F);
        table.TabStop = true;
        table.EnableFocusNavigation = true;
        AntdThemeAdapter.Apply(table);
        return table;
    }

    /// <summary>
    /// A mutable reference holder, since ConditionalWeakTable values must be reference types; the
    /// flag can change without replacing the entry.
    /// </summary>
    private sealed class OutlinedActionPresentation
    {
        internal bool Destructive;
    }
}
