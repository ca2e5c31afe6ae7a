// UiTheme: the shared light/dark palette, the theme pass every screen runs on itself, the
// application status strip and grid empty-state, and the user-facing failure reports (logged
// through AppDiagnostics with a support code). Written from its callers and the self-checks.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using telvitia.Properties;

namespace telvitia
{
    internal static class UiTheme
    {
        private const string DefaultFontFamily = "IBM Plex Sans Arabic";
        private const string StatusStripName = "__UiStatusStrip";
        private const string StatusInfoName = "__UiStatusInfo";
        private const string StatusClockName = "__UiStatusClock";
        private const string EmptyStateName = "__GridEmptyState";
        private const string AutoCloseName = "__AutoCloseButton";
        private const string SurfaceTag = "UiSurface";
        // Below this logical width the status strip drops the clock and shortens its text.
        private const int CompactStatusWidth = 520;
        private const int CompactStatusLength = 42;

        // Grid markers. A grid whose Tag is one of these owns that part of its presentation, so
        // the shared theme (and ArabicUi) leaves it alone. They are compared by reference.
        internal static readonly object PreserveCustomGridColumns = new object();
        internal static readonly object PreserveLocalizedGridDirection = new object();
        internal static readonly object PreserveLocalizedCustomGridColumns = new object();

        // One shared ToolTip for the injected close buttons; the self-checks read it by reflection.
        private static readonly ToolTip AutoCloseToolTip = new ToolTip();

        private static bool dark = ReadDarkSetting();

        private static readonly Color LightBackground = Color.FromArgb(245, 248, 246);
        private static readonly Color LightSurface = Color.FromArgb(255, 255, 255);
        private static readonly Color LightSurfaceVariant = Color.FromArgb(232, 243, 238);
        private static readonly Color LightText = Color.FromArgb(44, 62, 58);
        private static readonly Color LightMutedText = Color.FromArgb(106, 125, 120);
        private static readonly Color LightBorder = Color.FromArgb(197, 217, 208);
        private static readonly Color LightPrimary = Color.FromArgb(56, 142, 125);
        private static readonly Color LightPrimaryDark = Color.FromArgb(33, 105, 92);
        private static readonly Color LightSelection = Color.FromArgb(212, 235, 224);
        private static readonly Color LightSecondary = Color.FromArgb(46, 124, 110);
        private static readonly Color LightDanger = Color.FromArgb(190, 82, 92);
        private static readonly Color LightWarning = Color.FromArgb(176, 108, 18);
        private static readonly Color LightWarningSurface = Color.FromArgb(255, 245, 215);
        private static readonly Color LightAlternateRow = Color.FromArgb(245, 247, 246);
        private static readonly Color LightSuccessText = Color.FromArgb(25, 112, 85);

        private static readonly Color DarkBackground = Color.FromArgb(18, 24, 23);
        private static readonly Color DarkSurface = Color.FromArgb(28, 37, 35);
        private static readonly Color DarkSurfaceVariant = Color.FromArgb(38, 51, 48);
        private static readonly Color DarkText = Color.FromArgb(228, 238, 234);
        private static readonly Color DarkMutedText = Color.FromArgb(158, 176, 170);
        private static readonly Color DarkBorder = Color.FromArgb(58, 77, 72);
        private static readonly Color DarkPrimary = Color.FromArgb(92, 196, 170);
        private static readonly Color DarkPrimaryDark = Color.FromArgb(30, 98, 86);
        private static readonly Color DarkSelection = Color.FromArgb(40, 75, 67);
        private static readonly Color DarkSecondary = Color.FromArgb(120, 204, 184);
        private static readonly Color DarkDanger = Color.FromArgb(240, 128, 138);
        private static readonly Color DarkWarning = Color.FromArgb(232, 176, 82);
        private static readonly Color DarkWarningSurface = Color.FromArgb(66, 53, 28);
        private static readonly Color DarkAlternateRow = Color.FromArgb(32, 42, 40);
        private static readonly Color DarkSuccessText = Color.FromArgb(120, 214, 170);

        internal static Color Background => dark ? DarkBackground : LightBackground;
        internal static Color Surface => dark ? DarkSurface : LightSurface;
        internal static Color SurfaceVariant => dark ? DarkSurfaceVariant : LightSurfaceVariant;
        internal static Color Text => dark ? DarkText : LightText;
        internal static Color MutedText => dark ? DarkMutedText : LightMutedText;
        internal static Color Border => dark ? DarkBorder : LightBorder;
        internal static Color Primary => dark ? DarkPrimary : LightPrimary;
        internal static Color PrimaryDark => dark ? DarkPrimaryDark : LightPrimaryDark;
        internal static Color Selection => dark ? DarkSelection : LightSelection;
        internal static Color Secondary => dark ? DarkSecondary : LightSecondary;
        internal static Color Danger => dark ? DarkDanger : LightDanger;
        internal static Color Warning => dark ? DarkWarning : LightWarning;
        internal static Color WarningSurface => dark ? DarkWarningSurface : LightWarningSurface;
        internal static Color AlternateRow => dark ? DarkAlternateRow : LightAlternateRow;
        internal static Color SuccessText => dark ? DarkSuccessText : LightSuccessText;

        // The same roles in the same order, so a colour a screen took from one theme can be
        // carried to its role in the other when the theme is applied again on a live screen.
        private static readonly Color[] LightRoles =
        {
            LightBackground, LightSurface, LightSurfaceVariant, LightText, LightMutedText, LightBorder, LightPrimary,
            LightPrimaryDark, LightSelection, LightSecondary, LightDanger, LightWarning, LightWarningSurface,
            LightAlternateRow, LightSuccessText
        };
        private static readonly Color[] DarkRoles =
        {
            DarkBackground, DarkSurface, DarkSurfaceVariant, DarkText, DarkMutedText, DarkBorder, DarkPrimary,
            DarkPrimaryDark, DarkSelection, DarkSecondary, DarkDanger, DarkWarning, DarkWarningSurface,
            DarkAlternateRow, DarkSuccessText
        };

        private static bool TryMapRole(Color color, out Color mapped)
        {
            mapped = color;
            if (color.A == 0) return false;
            int argb = color.ToArgb();
            int index = Array.FindIndex(LightRoles, role => role.ToArgb() == argb);
            if (index < 0) index = Array.FindIndex(DarkRoles, role => role.ToArgb() == argb);
            if (index < 0) return false;
            mapped = (dark ? DarkRoles : LightRoles)[index];
            return true;
        }

        /// <summary>Text colours: white stays white (it sits on a coloured fill), roles move.</summary>
        private static bool TryMapFore(Color color, out Color mapped)
        {
            if (color.A != 0 && color.ToArgb() == Color.White.ToArgb())
            {
                mapped = Color.White;
                return true;
            }
            return TryMapRole(color, out mapped);
        }

        private static Color MapBack(Color current, Color inherited)
        {
            if (current == Color.Transparent) return current;
            return TryMapRole(current, out Color mapped) ? mapped : inherited;
        }

        private sealed class StatusState
        {
            internal bool? Success;
            internal bool Dominant;
            internal bool BoldByTheme;
        }

        private sealed class StripState
        {
            internal string Message;
            internal bool? Success;
            // Null until a screen states its direction; the owner's language is used until then.
            internal bool? LeftToRight;
            internal string Database;
            internal Timer Clock;
        }

        private sealed class EmptyState
        {
            internal string Text;
            internal bool Updating;
        }

        private static readonly ConditionalWeakTable<Control, StatusState> Statuses = new ConditionalWeakTable<Control, StatusState>();
        private static readonly ConditionalWeakTable<StatusStrip, StripState> Strips = new ConditionalWeakTable<StatusStrip, StripState>();
        private static readonly ConditionalWeakTable<DataGridView, EmptyState> EmptyStates = new ConditionalWeakTable<DataGridView, EmptyState>();
        private static readonly ConditionalWeakTable<Form, object> DedicatedStatusForms = new ConditionalWeakTable<Form, object>();
        // Forms that have had the shared strip. A screen that later removes it (a preview, for
        // example) does not get it back from a later theme pass.
        private static readonly ConditionalWeakTable<Form, object> StripForms = new ConditionalWeakTable<Form, object>();
        // Screens laid out without the shared strip that have no status label of their own: the
        // inventory home keeps its footer on the bottom edge (ResponsiveLayoutSelfTests.ChartSessionContext.cs), and a
        // plain Form is a dialog its caller lays out to fill the window (Home's alert details,
        // ResponsiveLayoutSelfTests.HomeAlertsHeader.cs).
        private static readonly Type[] StriplessForms = { typeof(InventoryHomeForm), typeof(Form) };
        private static readonly ConditionalWeakTable<Control, object> PrimaryButtons = new ConditionalWeakTable<Control, object>();
        private static readonly ConditionalWeakTable<Control, EventHandler> MenuCardClicks = new ConditionalWeakTable<Control, EventHandler>();
        private static readonly object Marker = new object();

        // ------------------------------------------------------------------ settings

        internal static string LoadMode()
        {
            string mode = NormalizeMode(ReadSetting(() => Setings.Default.ThemeMode));
            dark = IsDarkMode(mode);
            return mode;
        }

        internal static string LoadFontFamily()
        {
            string family = ReadSetting(() => Setings.Default.UiFontFamily);
            // A family that is not installed is returned as stored; AppFonts falls back when it
            // renders.
            return string.IsNullOrWhiteSpace(family) ? DefaultFontFamily : family.Trim();
        }

        internal static void SaveMode(string mode)
        {
            Setings.Default.ThemeMode = NormalizeMode(mode);
            Setings.Default.Save();
            dark = IsDarkMode(Setings.Default.ThemeMode);
        }

        internal static void SaveFontFamily(string fontFamily)
        {
            Setings.Default.UiFontFamily = string.IsNullOrWhiteSpace(fontFamily) ? DefaultFontFamily : fontFamily.Trim();
            Setings.Default.Save();
        }

        internal static void SaveAppearance(string mode, string fontFamily)
        {
            // Both values are written before the single Save, so a failed save leaves neither
            // half-applied on disk.
            Setings.Default.ThemeMode = NormalizeMode(mode);
            Setings.Default.UiFontFamily = string.IsNullOrWhiteSpace(fontFamily) ? DefaultFontFamily : fontFamily.Trim();
            Setings.Default.Save();
            dark = IsDarkMode(Setings.Default.ThemeMode);
        }

        private static string ReadSetting(Func<string> read)
        {
            try { return read(); }
            catch (Exception exception) when (exception is System.Configuration.ConfigurationException || exception is InvalidOperationException)
            {
                return null;
            }
        }

        private static string NormalizeMode(string mode)
        {
            if (string.Equals(mode, "Dark", StringComparison.OrdinalIgnoreCase)) return "Dark";
            if (string.Equals(mode, "System", StringComparison.OrdinalIgnoreCase)) return "System";
            return "Light";
        }

        private static bool ReadDarkSetting()
        {
            return IsDarkMode(NormalizeMode(ReadSetting(() => Setings.Default.ThemeMode)));
        }

        private static bool IsDarkMode(string mode)
        {
            if (mode == "Dark") return true;
            if (mode != "System") return false;
            // "System" follows the Windows app setting; a missing value means light.
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
            catch (Exception exception) when (exception is System.Security.SecurityException || exception is UnauthorizedAccessException || exception is System.IO.IOException)
            {
                return false;
            }
        }

        // ------------------------------------------------------------------ applying the theme

        /// <summary>
        /// Re-reads the stored mode, then paints the control tree. A form also gets the shared
        /// status strip (unless it owns its status) and, when borderless, a close button.
        /// </summary>
        internal static void Apply(Control root)
        {
            if (root == null || root.IsDisposed) return;
            dark = IsDarkMode(NormalizeMode(ReadSetting(() => Setings.Default.ThemeMode)));
            AntdThemeAdapter.SynchronizePalette();
            Form form = root as Form;
            if (form == null)
            {
                ApplyTree(root, root.Parent == null ? Background : EffectiveBack(root.Parent));
                return;
            }
            form.BackColor = Background;
            form.ForeColor = Text;
            // Themed windows carry no legacy caption icon (ScreenModeSettings does the same).
            form.ShowIcon = false;
            ApplyFont(form);
            foreach (Control child in form.Controls.Cast<Control>().ToArray())
                ApplyTree(child, Background);
            // The catalog's page header is (re)applied with the theme, so a theme switch keeps it.
            ScreenChromeCatalog.Apply(form);
            bool removedEarlier = StripForms.TryGetValue(form, out _) && !(form.Controls[StatusStripName] is StatusStrip);
            // A form with a status label of its own (GeneralLedgerForm's generalLedgerStatus, for
            // example) owns its status; its layout fills the client area without the strip.
            if (form.TopLevel && !removedEarlier && !DedicatedStatusForms.TryGetValue(form, out _)
                && !StriplessForms.Contains(form.GetType()) && FindStatusLabel(form) == null)
                EnsureStatusStrip(form);
            EnsureAutoCloseButton(form);
            // A themed screen opens centred, or maximized when the user prefers, from its first
            // handle on (Home and Login size themselves).
            ScreenModeSettings.InstallOpeningPreference(form);
        }

        /// <summary>Paints one control and its children with the current palette.</summary>
        internal static void ApplyTo(Control control)
        {
            if (control == null || control.IsDisposed) return;
            ApplyTree(control, control.Parent == null ? Background : EffectiveBack(control.Parent));
        }

        private static Color EffectiveBack(Control control)
        {
            if (control is AntdUI.Panel card) return card.Back ?? Surface;
            if (control is Form) return Background;
            return control.BackColor == Color.Transparent && control.Parent != null ? EffectiveBack(control.Parent) : control.BackColor;
        }

        private static bool IsSurfaceTagged(Control control)
        {
            return string.Equals(control.Tag as string, SurfaceTag, StringComparison.Ordinal);
        }

        private static void ApplyTree(Control control, Color inherited)
        {
            if (control == null || control.IsDisposed) return;
            if (control is StatusStrip ownStrip && ownStrip.Name == StatusStripName)
            {
                RefreshStrip(ownStrip);
                return;
            }
            // The session header colours itself for the frame it sits on (SetDetails).
            if (control is HomeSessionHeader) return;
            ApplyFont(control);
            Color childBack = inherited;
            if (control is AntdUI.IControl)
            {
                if (control is AntdUI.Panel frame && frame.Tag == DesktopComponents.NativeNumberFrameMarker)
                {
                    NumericUpDown number = frame.Controls.OfType<NumericUpDown>().FirstOrDefault();
                    if (number != null) DesktopComponents.StyleNativeNumberFrame(frame, number);
                    return;
                }
                AntdUI.Panel card = control as AntdUI.Panel;
                if (card != null && card.Tag == null && card.Back.HasValue && TryMapRole(card.Back.Value, out Color back))
                {
                    // A card a screen has already coloured from the palette keeps its roles.
                    card.Back = back;
                    card.BackColor = MapBack(card.BackColor, inherited);
                    if (card.BorderColor.HasValue && TryMapRole(card.BorderColor.Value, out Color border)) card.BorderColor = border;
                }
                else if (!AntdThemeAdapter.Apply(control))
                {
                    control.ForeColor = Text;
                }
                childBack = card != null ? card.Back ?? Surface : inherited;
            }
            else if (control is DataGridView grid)
            {
                ApplyGridColors(grid);
                if (grid.Controls[EmptyStateName] is Label empty) StyleEmptyLabel(grid, empty);
                return;
            }
            else
            {
                childBack = ApplyNative(control, inherited);
            }
            foreach (Control child in control.Controls.Cast<Control>().ToArray())
                ApplyTree(child, childBack);
        }

        /// <summary>Styles one native control and returns the colour its children sit on.</summary>
        private static Color ApplyNative(Control control, Color inherited)
        {
            if (control is Label label)
            {
                ApplyLabel(label, inherited);
                return inherited;
            }
            if (control is TextBoxBase || control is ListBox || control is ListView || control is TreeView || control is ComboBox || control is NumericUpDown)
            {
                control.BackColor = Surface;
                control.ForeColor = Text;
                if (control is NativeThemedSelect select && select.DropDownStyle == ComboBoxStyle.DropDownList) ApplyOwnerDrawnFace(select);
                return Surface;
            }
            if (control is Form nested)
            {
                // A screen embedded in another (TopLevel off) takes the page colours.
                nested.BackColor = Background;
                nested.ForeColor = Text;
                return Background;
            }
            if (control is DateTimePicker picker)
            {
                picker.CalendarMonthBackground = Surface;
                picker.CalendarForeColor = Text;
                picker.CalendarTitleBackColor = PrimaryDark;
                picker.CalendarTitleForeColor = Color.White;
                return inherited;
            }
            if (control is ButtonBase button && !(control is CheckBox) && !(control is RadioButton))
            {
                ApplyNativeButton(button);
                return inherited;
            }
            if (control is CheckBox || control is RadioButton || control is GroupBox)
            {
                control.BackColor = MapBack(control.BackColor, inherited);
                control.ForeColor = Text;
                return inherited;
            }
            if (control is ToolStrip strip)
            {
                strip.BackColor = Surface;
                strip.ForeColor = Text;
                return Surface;
            }
            if (control is TabPage || control is TabControl)
            {
                control.BackColor = Surface;
                control.ForeColor = Text;
                return Surface;
            }
            if (control is Panel || control is TableLayoutPanel || control is SplitContainer || control is SplitterPanel || control is UserControl)
            {
                if (ScreenChrome.Owns(control))
                {
                    control.BackColor = ScreenChrome.HeaderBackground;
                    return control.BackColor;
                }
                control.BackColor = IsSurfaceTagged(control) ? Surface : MapBack(control.BackColor, inherited);
                control.ForeColor = Text;
                return control.BackColor == Color.Transparent ? inherited : control.BackColor;
            }
            return inherited;
        }

        /// <summary>
        /// A closed-list select draws its items, and its face (NativeThemedSelect.WndProc redraws
        /// the face through this handler), in the theme colours instead of the system ones.
        /// </summary>
        private static void ApplyOwnerDrawnFace(NativeThemedSelect select)
        {
            if (select.DrawMode != DrawMode.OwnerDrawFixed) select.DrawMode = DrawMode.OwnerDrawFixed;
            // Detached first, so a repeated theme pass leaves a single handler.
            select.DrawItem -= NativeSelect_DrawItem;
            select.DrawItem += NativeSelect_DrawItem;
        }

        private static void NativeSelect_DrawItem(object sender, DrawItemEventArgs e)
        {
            var select = (ComboBox)sender;
            // The face (ComboBoxEdit) keeps the field colour; a highlighted list row takes the
            // selection colour.
            bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
            using (var brush = new SolidBrush(selected ? Selection : Surface))
                e.Graphics.FillRectangle(brush, e.Bounds);
            if (e.Index < 0 || e.Index >= select.Items.Count) return;
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            if (select.RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(e.Graphics, select.GetItemText(select.Items[e.Index]), select.Font, Rectangle.Inflate(e.Bounds, -4, 0),
                select.Enabled ? Text : MutedText, flags);
        }

        private static void ApplyLabel(Label label, Color inherited)
        {
            if (label.Name == EmptyStateName && label.Parent is DataGridView grid)
            {
                StyleEmptyLabel(grid, label);
                return;
            }
            label.BackColor = MapBack(label.BackColor, inherited);
            if (ScreenChrome.OwnsTitle(label)) { label.ForeColor = Text; return; }
            if (ScreenChrome.OwnsSubtitle(label)) { label.ForeColor = MutedText; return; }
            if (Statuses.TryGetValue(label, out StatusState status))
            {
                label.ForeColor = StatusColor(status.Success, status.Dominant);
                return;
            }
            string name = label.Name ?? string.Empty;
            // A palette colour keeps its role and white text stays on its coloured fill; any
            // other colour (designer defaults) becomes the theme text.
            if (TryMapFore(label.ForeColor, out Color fore)) label.ForeColor = fore;
            else
                label.ForeColor = name.IndexOf("Subtitle", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Hint", StringComparison.OrdinalIgnoreCase) >= 0 ? MutedText : Text;
            if (label is LinkLabel link)
            {
                link.LinkColor = Primary;
                link.ActiveLinkColor = PrimaryDark;
                link.VisitedLinkColor = Primary;
            }
        }

        private static void ApplyNativeButton(ButtonBase button)
        {
            if (PrimaryButtons.TryGetValue(button, out _))
            {
                StylePrimaryNative(button);
                return;
            }
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = Surface;
            button.ForeColor = Text;
            button.FlatAppearance.BorderColor = Border;
            button.FlatAppearance.MouseOverBackColor = Selection;
            button.FlatAppearance.MouseDownBackColor = Selection;
        }

        private static void StylePrimaryNative(ButtonBase button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = Primary;
            button.ForeColor = dark ? Background : Color.White;
            button.FlatAppearance.BorderColor = Primary;
            button.FlatAppearance.MouseOverBackColor = PrimaryDark;
            button.FlatAppearance.MouseDownBackColor = PrimaryDark;
        }

        private static void ApplyFont(Control control)
        {
            Font current = control.Font;
            if (current == null || AppFonts.IsIconFont(current)) return;
            // A font change on a font-scaled container rescales every child, so such containers
            // keep their font and their children get the family one by one.
            if (control is ContainerControl container && container.AutoScaleMode == AutoScaleMode.Font) return;
            // Only the family is brought to the configured one; size and weight stay, and a font
            // that already matches is left alone so inherited fonts stay inherited.
            Font shared = AppFonts.CreateShared(current.Size, current.Style, current.Unit);
            if (!string.Equals(shared.FontFamily.Name, current.FontFamily.Name, StringComparison.OrdinalIgnoreCase))
                control.Font = shared;
        }

        internal static void EnableDoubleBuffer(Control control)
        {
            if (control == null) return;
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(control, true, null);
        }

        internal static void ApplyDialogShell(Form form, Control body)
        {
            if (form == null) return;
            form.BackColor = Background;
            form.ForeColor = Text;
            EnableDoubleBuffer(form);
            if (body == null) return;
            body.BackColor = Background;
            EnableDoubleBuffer(body);
        }

        internal static void ApplyDialogHeader(Control header, Label title, Label subtitle, Control close = null)
        {
            if (header == null) return;
            if (header is Panel panel)
            {
                // The shared screen chrome owns title and subtitle placement; the close control
                // keeps its own space at the trailing edge.
                int reserve = close != null && close.Visible ? close.Width + 8 : 0;
                ScreenChrome.Apply(header.FindForm(), panel, title, subtitle, reserve, panel.Dock == DockStyle.Top);
            }
            else
            {
                header.BackColor = Background;
                if (title != null) { title.ForeColor = Text; title.BackColor = Color.Transparent; }
                if (subtitle != null) { subtitle.ForeColor = MutedText; subtitle.BackColor = Color.Transparent; }
            }
            if (close != null)
            {
                close.BackColor = Color.Transparent;
                close.ForeColor = MutedText;
                close.Cursor = Cursors.Hand;
                close.BringToFront();
            }
        }

        internal static void ApplyMenuCard(Control card, Label icon, Label title, Label subtitle, Label chevron, EventHandler click)
        {
            if (card == null) return;
            card.BackColor = Surface;
            card.Cursor = Cursors.Hand;
            EnableDoubleBuffer(card);
            if (icon != null) { icon.BackColor = Color.Transparent; icon.ForeColor = Primary; icon.Cursor = Cursors.Hand; }
            if (title != null)
            {
                title.BackColor = Color.Transparent;
                title.ForeColor = Text;
                title.Font = AppFonts.CreateShared(11f, FontStyle.Bold);
                title.Cursor = Cursors.Hand;
            }
            if (subtitle != null)
            {
                subtitle.BackColor = Color.Transparent;
                subtitle.ForeColor = MutedText;
                subtitle.Font = AppFonts.CreateShared(9.5f);
                subtitle.Cursor = Cursors.Hand;
            }
            if (chevron != null) { chevron.BackColor = Color.Transparent; chevron.ForeColor = MutedText; chevron.Cursor = Cursors.Hand; }
            if (click == null) return;
            // The whole card and each of its parts open the section. The previous handler is
            // detached first, so re-theming never makes one click open it twice.
            foreach (Control part in new Control[] { card, icon, title, subtitle, chevron })
            {
                if (part == null) continue;
                if (MenuCardClicks.TryGetValue(part, out EventHandler previous))
                {
                    part.Click -= previous;
                    MenuCardClicks.Remove(part);
                }
                Control source = card;
                EventHandler handler = (sender, args) => click(source, args);
                part.Click += handler;
                MenuCardClicks.Add(part, handler);
            }
        }

        internal static void ApplyComboBoxQuality(ComboBox comboBox)
        {
            if (comboBox == null) return;
            comboBox.FlatStyle = FlatStyle.Flat;
            comboBox.BackColor = Surface;
            comboBox.ForeColor = Text;
            comboBox.IntegralHeight = false;
            comboBox.MaxDropDownItems = Math.Max(comboBox.MaxDropDownItems, 12);
            ApplyFont(comboBox);
        }

        internal static void ApplyInfoLabels(params Label[] labels)
        {
            if (labels == null) return;
            foreach (Label label in labels.Where(label => label != null))
            {
                label.ForeColor = Statuses.TryGetValue(label, out StatusState status) ? StatusColor(status.Success, status.Dominant) : MutedText;
                if (label.BackColor != Color.Transparent && label.Parent != null) label.BackColor = EffectiveBack(label.Parent);
                ApplyFont(label);
            }
        }

        internal static void ApplyFieldLabels(params Label[] labels)
        {
            if (labels == null) return;
            foreach (Label label in labels.Where(label => label != null))
            {
                label.ForeColor = Text;
                if (label.BackColor != Color.Transparent && label.Parent != null) label.BackColor = EffectiveBack(label.Parent);
                label.Font = AppFonts.CreateShared(Math.Max(9.5f, label.Font.Size), FontStyle.Bold);
            }
        }

        internal static void ApplyPrimaryButton(Control button)
        {
            if (button == null) return;
            if (button is AntdUI.Button antd)
            {
                antd.Type = AntdUI.TTypeMini.Primary;
                antd.BorderWidth = 1F;
                antd.DefaultBack = antd.BackColor = Primary;
                antd.DefaultBorderColor = Primary;
                antd.ForeColor = antd.ForeHover = dark ? Background : Color.White;
                antd.BackHover = PrimaryDark;
                return;
            }
            if (!PrimaryButtons.TryGetValue(button, out _)) PrimaryButtons.Add(button, Marker);
            if (button is ButtonBase native) StylePrimaryNative(native);
        }

        internal static void ApplyToolbarButtons(params Control[] buttons)
        {
            if (buttons == null) return;
            foreach (Control button in buttons)
            {
                if (button is AntdUI.Button antd) DesktopComponents.StyleOutlinedFooterAction(antd);
                else if (button is ButtonBase native) ApplyNativeButton(native);
            }
        }

        internal static void ApplyToolbarDock(Control toolbar, Control buttons)
        {
            if (toolbar != null)
            {
                toolbar.BackColor = Surface;
                toolbar.ForeColor = Text;
                // A hairline under the toolbar separates it from the page without a 3-D border.
                toolbar.Paint -= ToolbarBorder_Paint;
                toolbar.Paint += ToolbarBorder_Paint;
                toolbar.Invalidate();
            }
            if (buttons != null) buttons.BackColor = Surface;
        }

        private static void ToolbarBorder_Paint(object sender, PaintEventArgs e)
        {
            var toolbar = (Control)sender;
            using (var pen = new Pen(Border))
                e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
        }

        internal static void ApplyGroupBox(GroupBox group)
        {
            if (group == null) return;
            group.ForeColor = Text;
            group.BackColor = group.Parent == null ? Surface : EffectiveBack(group.Parent);
            group.Font = AppFonts.CreateShared(Math.Max(9.5f, group.Font.Size), FontStyle.Bold);
            // Children keep a regular weight although the caption is bold.
            foreach (Control child in group.Controls)
                if (child.Font.Bold && ReferenceEquals(child.Font, group.Font)) child.Font = AppFonts.CreateShared(9.5f);
        }

        internal static AppIcon? ResolveButtonIcon(string text)
        {
            string value = (text ?? string.Empty).ToLowerInvariant();
            if (value.Length == 0) return null;
            // The first matching group wins, so "save and print" gets the save icon.
            var rules = new (AppIcon Icon, string[] Words)[]
            {
                (AppIcon.Logout, new[] { "تسجيل الخروج", "logout", "log out", "sign out" }),
                (AppIcon.Save, new[] { "حفظ", "save" }),
                (AppIcon.Print, new[] { "طباعة", "print" }),
                (AppIcon.Search, new[] { "بحث", "search", "find" }),
                (AppIcon.Delete, new[] { "حذف", "إزالة", "delete", "remove" }),
                (AppIcon.Add, new[] { "إضافة", "اضافة", "جديد", "add", "new" }),
                (AppIcon.Refresh, new[] { "تحديث", "إعادة تحميل", "refresh", "reload" }),
                (AppIcon.Confirm, new[] { "اعتماد", "تأكيد", "موافق", "confirm", "approve", "apply" }),
                (AppIcon.Close, new[] { "إغلاق", "خروج", "close", "exit" }),
                (AppIcon.Back, new[] { "رجوع", "العودة", "عودة", "back" }),
                (AppIcon.Report, new[] { "تقرير", "تصدير", "excel", "report", "export" }),
                (AppIcon.Settings, new[] { "إعدادات", "settings" }),
                (AppIcon.Currency, new[] { "عملة", "عملات", "currenc" }),
                (AppIcon.Language, new[] { "لغة", "language" }),
                (AppIcon.Database, new[] { "قاعدة البيانات", "database" }),
                (AppIcon.User, new[] { "مستخدم", "موظف", "user", "employee" }),
            };
            string[] tokens = value.Split(new[] { ' ', '\t', '\n', '(', ')', '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // English keys match a whole word, or the start of one for stems of five letters or
            // more ("add" never matches "address"); Arabic keys may carry a joined prefix such as
            // "و" or "ال", so they match inside a word.
            Func<string, bool> matches = word => word.Contains(" ")
                ? value.Contains(word)
                : tokens.Any(token => word[0] >= 128 ? token.Contains(word)
                    : token == word || (word.Length >= 5 && token.StartsWith(word, StringComparison.Ordinal)));
            foreach (var rule in rules)
                if (rule.Words.Any(matches)) return rule.Icon;
            return null;
        }

        internal static bool IsValidMedicineIndex(int selectedIndex, string text)
        {
            // A medicine counts as chosen only when the picker has a selected item and shows it.
            return selectedIndex >= 0 && !string.IsNullOrWhiteSpace(text);
        }

        // ------------------------------------------------------------------ grids

        internal static bool OwnsCustomGridColumns(DataGridView grid)
        {
            return grid != null && (grid.Tag == PreserveCustomGridColumns || grid.Tag == PreserveLocalizedCustomGridColumns);
        }

        internal static bool OwnsLocalizedGridPresentation(DataGridView grid)
        {
            return grid != null && (grid.Tag == PreserveLocalizedGridDirection || grid.Tag == PreserveLocalizedCustomGridColumns);
        }

        internal static void ApplyGridHeaderColors(DataGridView grid)
        {
            if (grid == null) return;
            grid.EnableHeadersVisualStyles = false;
            DataGridViewCellStyle header = grid.ColumnHeadersDefaultCellStyle;
            // A clicked header keeps the header colours instead of the system highlight.
            header.BackColor = header.SelectionBackColor = PrimaryDark;
            header.ForeColor = header.SelectionForeColor = Color.White;
            grid.RowHeadersDefaultCellStyle.BackColor = grid.RowHeadersDefaultCellStyle.SelectionBackColor = Surface;
            grid.RowHeadersDefaultCellStyle.ForeColor = grid.RowHeadersDefaultCellStyle.SelectionForeColor = MutedText;
        }

        private static Color Role(Color current, Color fallback)
        {
            return TryMapRole(current, out Color mapped) ? mapped : fallback;
        }

        private static Color ForeRole(Color current, Color fallback)
        {
            return TryMapFore(current, out Color mapped) ? mapped : fallback;
        }

        private static void ApplyGridColors(DataGridView grid)
        {
            grid.BackgroundColor = Surface;
            grid.GridColor = Border;
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            // Headers default to the dark brand band with white text; a grid that chose palette
            // colours for its headers (a flat header, for example) keeps those roles.
            DataGridViewCellStyle header = grid.ColumnHeadersDefaultCellStyle;
            header.BackColor = Role(header.BackColor, PrimaryDark);
            header.ForeColor = ForeRole(header.ForeColor, Color.White);
            header.SelectionBackColor = Role(header.SelectionBackColor, header.BackColor);
            header.SelectionForeColor = ForeRole(header.SelectionForeColor, header.ForeColor);
            grid.RowHeadersDefaultCellStyle.BackColor = grid.RowHeadersDefaultCellStyle.SelectionBackColor = Surface;
            grid.RowHeadersDefaultCellStyle.ForeColor = grid.RowHeadersDefaultCellStyle.SelectionForeColor = MutedText;
            DataGridViewCellStyle cells = grid.DefaultCellStyle;
            cells.BackColor = Surface;
            cells.ForeColor = ForeRole(cells.ForeColor, Text);
            cells.SelectionBackColor = Role(cells.SelectionBackColor, Selection);
            cells.SelectionForeColor = ForeRole(cells.SelectionForeColor, Text);
            // Zebra rows and per-column colours are the screen's choice; only their roles move
            // to the current theme.
            RemapCellStyle(grid.AlternatingRowsDefaultCellStyle);
            foreach (DataGridViewColumn column in grid.Columns)
                if (column.HasDefaultCellStyle) RemapCellStyle(column.DefaultCellStyle);
            AppFonts.ApplyToGrid(grid);
        }

        private static void RemapCellStyle(DataGridViewCellStyle style)
        {
            if (TryMapRole(style.BackColor, out Color back)) style.BackColor = back;
            if (TryMapFore(style.ForeColor, out Color fore)) style.ForeColor = fore;
            if (TryMapRole(style.SelectionBackColor, out Color selectedBack)) style.SelectionBackColor = selectedBack;
            if (TryMapFore(style.SelectionForeColor, out Color selectedFore)) style.SelectionForeColor = selectedFore;
        }

        /// <summary>
        /// Shared grid finish: theme colours, readable row and header heights, and a centred
        /// empty-state text. Columns, their order and the reading direction are not touched.
        /// </summary>
        internal static void ApplyDataGridQuality(DataGridView grid, string emptyText)
        {
            if (grid == null || grid.IsDisposed) return;
            ApplyGridColors(grid);
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.RowTemplate.Height = Math.Max(grid.RowTemplate.Height, DesktopDesignTokens.GridRowHeight);
            if (grid.ColumnHeadersHeightSizeMode != DataGridViewColumnHeadersHeightSizeMode.AutoSize)
                grid.ColumnHeadersHeight = Math.Max(grid.ColumnHeadersHeight, 40);
            EnableDoubleBuffer(grid);
            SetDataGridEmptyMessage(grid, emptyText);
        }

        internal static void SetDataGridEmptyMessage(DataGridView grid, string text)
        {
            if (grid == null || grid.IsDisposed) return;
            EmptyState state = EmptyStates.GetValue(grid, CreateEmptyState);
            state.Text = text ?? string.Empty;
            RefreshEmptyStateText(grid);
        }

        /// <summary>Re-reads the empty text for the grid's current direction and repositions it.</summary>
        internal static void RefreshEmptyStateText(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed || !EmptyStates.TryGetValue(grid, out EmptyState state)) return;
            Label label = EnsureEmptyLabel(grid);
            state.Updating = true;
            try
            {
                label.Text = grid.RightToLeft == RightToLeft.No ? UiLanguageCatalog.Translate(state.Text) : state.Text;
                label.AccessibleName = label.Text;
                label.RightToLeft = grid.RightToLeft;
            }
            finally { state.Updating = false; }
            UpdateEmptyState(grid);
        }

        private static EmptyState CreateEmptyState(DataGridView grid)
        {
            EventHandler update = (sender, args) => UpdateEmptyState(grid);
            grid.RowsAdded += (sender, args) => UpdateEmptyState(grid);
            grid.RowsRemoved += (sender, args) => UpdateEmptyState(grid);
            grid.DataBindingComplete += (sender, args) => UpdateEmptyState(grid);
            grid.SizeChanged += update;
            grid.ColumnHeadersHeightChanged += update;
            grid.RightToLeftChanged += update;
            return new EmptyState { Text = string.Empty };
        }

        private static Label EnsureEmptyLabel(DataGridView grid)
        {
            if (grid.Controls[EmptyStateName] is Label existing) return existing;
            var label = new Label
            {
                Name = EmptyStateName,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                AccessibleRole = AccessibleRole.StaticText,
                UseMnemonic = false,
                TabStop = false
            };
            // Text set by a screen directly becomes the grid's empty text, so a later refresh
            // does not bring the older text back.
            label.TextChanged += (sender, args) =>
            {
                if (EmptyStates.TryGetValue(grid, out EmptyState state) && !state.Updating) state.Text = label.Text;
            };
            grid.Controls.Add(label);
            StyleEmptyLabel(grid, label);
            return label;
        }

        private static void StyleEmptyLabel(DataGridView grid, Label label)
        {
            label.BackColor = grid.BackgroundColor;
            label.ForeColor = MutedText;
            label.Font = AppFonts.CreateShared(10f);
        }

        private static void UpdateEmptyState(DataGridView grid)
        {
            if (grid.IsDisposed || !(grid.Controls[EmptyStateName] is Label label)) return;
            int rows = grid.Rows.Count - (grid.AllowUserToAddRows ? 1 : 0);
            bool show = rows <= 0 && !string.IsNullOrWhiteSpace(label.Text);
            if (show)
            {
                int pad = Math.Max(4, (int)Math.Round(12 * ControlDpi.Of(grid) / 96d));
                int top = (grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0) + pad;
                int width = Math.Max(1, grid.ClientSize.Width - pad * 2);
                int textHeight = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + pad;
                int height = Math.Max(1, Math.Min(Math.Max(textHeight, grid.RowTemplate.Height * 2), grid.ClientSize.Height - top - pad));
                label.SetBounds(pad, top, width, height);
                label.BringToFront();
            }
            label.Visible = show;
        }

        // ------------------------------------------------------------------ status

        /// <summary>
        /// Shows a status line: green for success, the danger colour for failure, muted for
        /// neutral information (or the text colour when it must stand out).
        /// </summary>
        internal static void SetStatus(Control label, string text, bool? success = null, bool visuallyDominant = false)
        {
            if (label == null || label.IsDisposed) return;
            StatusState state = Statuses.GetValue(label, _ => new StatusState());
            state.Success = success;
            state.Dominant = visuallyDominant;
            label.Text = text ?? string.Empty;
            // A name the caller gave for this very text stays (LanguageSettingsForm names it
            // "حالة توفر اللغة: " + text); any other name follows the text.
            if (label.Text.Length == 0 || (label.AccessibleName ?? string.Empty).IndexOf(label.Text, StringComparison.Ordinal) < 0)
                label.AccessibleName = label.Text;
            label.ForeColor = StatusColor(success, visuallyDominant);
            Font font = label.Font;
            if (visuallyDominant && !font.Bold)
            {
                label.Font = AppFonts.CreateShared(font.Size, font.Style | FontStyle.Bold);
                state.BoldByTheme = true;
            }
            else if (!visuallyDominant && state.BoldByTheme)
            {
                label.Font = AppFonts.CreateShared(font.Size, font.Style & ~FontStyle.Bold);
                state.BoldByTheme = false;
            }
        }

        private static Color StatusColor(bool? success, bool dominant)
        {
            if (success == true) return SuccessText;
            if (success == false) return Danger;
            return dominant ? Text : MutedText;
        }

        /// <summary>Writes to the form's status strip, or to its own status label when it has one.</summary>
        internal static void SetFormStatus(Form form, string text, bool? success = null)
        {
            if (form == null || form.IsDisposed) return;
            if (form.Controls[StatusStripName] is StatusStrip strip && Strips.TryGetValue(strip, out StripState state))
            {
                state.Message = string.IsNullOrWhiteSpace(text) ? null : text;
                state.Success = success;
                RefreshStrip(strip);
                return;
            }
            Label own = FindStatusLabel(form);
            if (own != null) SetStatus(own, text, success);
            // A window that took the shared strip away for its own layout (Medicine) and has no
            // status label of its own gets the strip back, so its message is not lost.
            else if (form.TopLevel && !string.IsNullOrWhiteSpace(text) && !DedicatedStatusForms.TryGetValue(form, out _))
            {
                EnsureStatusStrip(form);
                SetFormStatus(form, text, success);
            }
        }

        private static Label FindStatusLabel(Control root)
        {
            Label fallback = null;
            foreach (Control child in root.Controls)
            {
                if (child is Label label && (label.Name ?? string.Empty).EndsWith("Status", StringComparison.OrdinalIgnoreCase))
                {
                    if (label.Visible) return label;
                    fallback = fallback ?? label;
                }
                Label nested = child is DataGridView ? null : FindStatusLabel(child);
                if (nested != null && nested.Visible) return nested;
                fallback = fallback ?? nested;
            }
            return fallback;
        }

        /// <summary>The form shows its status in its own control, so the shared strip is never added.</summary>
        internal static void UseDedicatedStatus(Form form)
        {
            if (form == null) return;
            if (!DedicatedStatusForms.TryGetValue(form, out _)) DedicatedStatusForms.Add(form, Marker);
            RemoveStatusStrip(form);
        }

        internal static void RemoveStatusStrip(Form form)
        {
            if (form == null || !(form.Controls[StatusStripName] is Control strip)) return;
            form.Controls.Remove(strip);
            strip.Dispose();
        }

        internal static void InstallStatusStrip(Form form, string text = null)
        {
            if (form == null || form.IsDisposed) return;
            StatusStrip strip = EnsureStatusStrip(form);
            if (text != null) SetFormStatus(form, text, null);
            else RefreshStrip(strip);
        }

        internal static void ApplyStatusStripPresentation(Form form, bool leftToRight)
        {
            if (form == null || !(form.Controls[StatusStripName] is StatusStrip strip) || !Strips.TryGetValue(strip, out StripState state)) return;
            state.LeftToRight = leftToRight;
            state.Database = CurrentDatabaseName();
            RefreshStrip(strip);
        }

        private static StatusStrip EnsureStatusStrip(Form form)
        {
            if (form.Controls[StatusStripName] is StatusStrip existing && Strips.TryGetValue(existing, out _))
            {
                // Kept last in the collection so it docks first, on the very bottom edge.
                form.Controls.SetChildIndex(existing, form.Controls.Count - 1);
                RefreshStrip(existing);
                return existing;
            }
            if (!StripForms.TryGetValue(form, out _)) StripForms.Add(form, Marker);
            var strip = new StatusStrip
            {
                Name = StatusStripName,
                SizingGrip = false,
                Dock = DockStyle.Bottom,
                Renderer = new StripRenderer(),
                ShowItemToolTips = true,
                AccessibleRole = AccessibleRole.StatusBar,
                TabStop = false
            };
            var info = new ToolStripStatusLabel { Name = StatusInfoName, Spring = true, TextAlign = ContentAlignment.MiddleLeft, AutoToolTip = false };
            var clock = new ToolStripStatusLabel { Name = StatusClockName, AutoToolTip = false };
            strip.Items.Add(info);
            strip.Items.Add(clock);
            var state = new StripState { Database = CurrentDatabaseName() };
            state.Clock = new Timer { Interval = 30000 };
            state.Clock.Tick += (sender, args) => { if (!strip.IsDisposed) RefreshStrip(strip); };
            state.Clock.Start();
            strip.Disposed += (sender, args) => state.Clock.Dispose();
            Strips.Add(strip, state);
            // Added last, so it docks first and stays on the bottom edge below other docked parts.
            form.Controls.Add(strip);
            form.Resize -= StripOwner_Changed;
            form.Resize += StripOwner_Changed;
            form.TextChanged -= StripOwner_Changed;
            form.TextChanged += StripOwner_Changed;
            RefreshStrip(strip);
            return strip;
        }

        private static void StripOwner_Changed(object sender, EventArgs e)
        {
            if (sender is Form form && form.Controls[StatusStripName] is StatusStrip strip) RefreshStrip(strip);
        }

        private static void RefreshStrip(StatusStrip strip)
        {
            if (strip == null || strip.IsDisposed || !Strips.TryGetValue(strip, out StripState state)) return;
            Form form = strip.FindForm();
            bool ltr = state.LeftToRight ?? AppNotifications.ResolvePresentationDirection(form);
            string full = state.Message != null
                ? (ltr ? UiLanguageCatalog.Translate(state.Message) : state.Message)
                : DefaultStripText(form, state.Database, ltr);
            strip.RightToLeft = ltr ? RightToLeft.No : RightToLeft.Yes;
            strip.BackColor = Surface;
            strip.ForeColor = MutedText;
            strip.Font = AppFonts.CreateShared(9f);
            var info = (ToolStripStatusLabel)strip.Items[StatusInfoName];
            var clock = (ToolStripStatusLabel)strip.Items[StatusClockName];
            clock.Text = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            clock.ForeColor = MutedText;
            info.ForeColor = StatusColor(state.Success, false);
            info.TextAlign = ltr ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            int width = form == null ? strip.Width : (int)Math.Round(form.ClientSize.Width * 96.0 / Math.Max(96, ControlDpi.Of(form)));
            if (width < CompactStatusWidth)
            {
                // Compact windows keep one short line; the tooltip still carries every detail.
                clock.Visible = false;
                info.Text = full.Length > CompactStatusLength ? full.Substring(0, CompactStatusLength - 1).TrimEnd() + "…" : full;
                info.ToolTipText = full + " · " + clock.Text;
            }
            else
            {
                clock.Visible = true;
                info.Text = full;
                info.ToolTipText = full;
            }
            info.AccessibleName = full;
            strip.AccessibleName = full;
        }

        private static string DefaultStripText(Form form, string database, bool leftToRight)
        {
            string title = form == null ? string.Empty : (form.Text ?? string.Empty).Trim();
            string connection = string.IsNullOrWhiteSpace(database)
                ? string.Empty
                : (leftToRight ? "Active database: " : "قاعدة التشغيل: ") + database;
            if (title.Length == 0) return connection;
            return connection.Length == 0 ? title : title + " · " + connection;
        }

        private static string CurrentDatabaseName()
        {
            // The strip only names the database; an unreadable profile leaves that part out
            // rather than stopping the screen from opening.
            try { return ConnectionSettingsService.LoadSettings().InitialCatalog; }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>Flat strip: surface fill with a hairline border on top.</summary>
        private sealed class StripRenderer : ToolStripProfessionalRenderer
        {
            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                using (var brush = new SolidBrush(e.ToolStrip.BackColor))
                    e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                using (var pen = new Pen(Border))
                    e.Graphics.DrawLine(pen, 0, 0, e.ToolStrip.Width, 0);
            }
        }

        // ------------------------------------------------------------------ borderless forms

        private static void EnsureAutoCloseButton(Form form)
        {
            // Searched in the whole tree: a screen may move the button into its own container
            // (Dashboard's viewport).
            Button button = form.Controls.Find(AutoCloseName, true).OfType<Button>().FirstOrDefault();
            if (form.FormBorderStyle != FormBorderStyle.None || !form.TopLevel)
            {
                if (button != null) button.Visible = false;
                return;
            }
            if (button == null)
            {
                button = new Button { Name = AutoCloseName, TabStop = true, Size = new Size(72, 32), UseMnemonic = false };
                button.Click += (sender, args) => button.FindForm()?.Close();
                form.Controls.Add(button);
                // The button follows the window: it is placed on every layout and hidden once
                // the window gets a real frame (and with it a title-bar close box).
                form.Layout += AutoCloseOwner_Layout;
                form.StyleChanged += AutoCloseOwner_Changed;
                form.Resize += AutoCloseOwner_Changed;
                if (form.CancelButton == null) form.CancelButton = button;
            }
            bool arabic = form.RightToLeft == RightToLeft.Yes;
            button.Text = arabic ? "إغلاق" : UiLanguageCatalog.Translate("إغلاق");
            button.AccessibleName = button.Text;
            AutoCloseToolTip.SetToolTip(button, arabic ? "إغلاق الشاشة (Esc)" : UiLanguageCatalog.Translate("إغلاق الشاشة (Esc)"));
            ApplyNativeButton(button);
            PlaceAutoClose(form, button);
        }

        private static void AutoCloseOwner_Layout(object sender, LayoutEventArgs e)
        {
            AutoCloseOwner_Changed(sender, e);
        }

        private static void AutoCloseOwner_Changed(object sender, EventArgs e)
        {
            if (sender is Form form && form.Controls.Find(AutoCloseName, true).OfType<Button>().FirstOrDefault() is Button button) PlaceAutoClose(form, button);
        }

        private static void PlaceAutoClose(Form form, Button button)
        {
            bool needed = form.FormBorderStyle == FormBorderStyle.None;
            // Hiding is not compared first: Visible reads false while the form itself is hidden,
            // and a button left visible on its own still widens an AutoScroll parent (Dashboard).
            if (!needed || !button.Visible) button.Visible = needed;
            if (!needed) return;
            // With RightToLeftLayout the same logical corner is mirrored to the left edge.
            button.Location = new Point(Math.Max(0, form.ClientSize.Width - button.Width - 8), 8);
            button.BringToFront();
        }

        // ------------------------------------------------------------------ failures

        private static readonly string[] WriteVerbs =
        {
            "حفظ", "إضافة", "اضافة", "تعديل", "حذف", "اعتماد", "إلغاء", "الغاء", "إنشاء", "إقفال", "ترحيل",
            "تسجيل", "استيراد", "تهيئة", "عكس", "توليد", "save", "add", "edit", "update", "delete", "remove",
            "approve", "post", "cancel", "create", "close", "import", "generate", "reverse", "record"
        };

        private static bool IsWriteOperation(string operation)
        {
            // The operation names start with their verb: "حفظ الفاتورة", "save QA item".
            string[] words = (operation ?? string.Empty).Trim().ToLowerInvariant()
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return false;
            return WriteVerbs.Any(verb => words[0] == verb || words[0] == "ال" + verb);
        }

        private static bool ContainsArabic(string text)
        {
            return (text ?? string.Empty).Any(character => character >= '\u0600' && character <= '\u06FF');
        }

        /// <summary>
        /// The user-facing text for a failed operation: what failed, what to do next (a write asks
        /// for the record to be checked first) and the support code, never the exception text.
        /// </summary>
        internal static string BuildOperationIssueMessage(string operation, string supportCode, bool english)
        {
            string arabicOperation = string.IsNullOrWhiteSpace(operation) ? "إكمال العملية" : operation.Trim();
            bool write = IsWriteOperation(arabicOperation);
            if (!english)
            {
                return string.Format(CultureInfo.CurrentCulture,
                    "تعذر {0}. {1} إذا تكرر الأمر، أرسل رمز الدعم أدناه إلى مسؤول النظام.\n\nرمز الدعم: {2}",
                    arabicOperation,
                    write ? "راجع السجل قبل إعادة المحاولة." : "أعد المحاولة.",
                    supportCode);
            }
            string englishOperation = UiLanguageCatalog.Translate(arabicOperation);
            // An operation name without an English entry is not echoed in Arabic.
            if (ContainsArabic(englishOperation)) englishOperation = "complete the operation";
            write = write || IsWriteOperation(englishOperation);
            return string.Format(CultureInfo.InvariantCulture,
                "Could not {0}. {1} If the issue persists, give your administrator the support code below.\n\nSupport code: {2}",
                englishOperation,
                write ? "Review the record before trying again." : "Try again.",
                supportCode);
        }

        // Public: the shared-message check asks for this older three-argument form by reflection.
        public static void ShowOperationIssue(IWin32Window owner, string operation, Exception exception)
        {
            ShowOperationIssue(owner, operation, exception, AppNotifications.ResolvePresentationDirection(owner), null);
        }

        internal static void ShowOperationIssue(IWin32Window owner, string operation, Exception exception, Control status)
        {
            ShowOperationIssue(owner, operation, exception, AppNotifications.ResolvePresentationDirection(owner), status);
        }

        internal static void ShowOperationIssue(IWin32Window owner, string operation, Exception exception, bool leftToRight)
        {
            ShowOperationIssue(owner, operation, exception, leftToRight, null);
        }

        /// <summary>
        /// Logs the failure, then tells the user which operation failed and the support code: in
        /// the status control when one is given (inline, no dialog), otherwise in a notification.
        /// </summary>
        internal static void ShowOperationIssue(IWin32Window owner, string operation, Exception exception, bool leftToRight, Control status)
        {
            string supportCode = AppDiagnostics.Log("OperationIssue:" + (operation ?? "Unknown"), exception);
            string message = BuildOperationIssueMessage(operation, supportCode, leftToRight);
            ReportIssue(owner, message, supportCode, leftToRight, status);
        }

        private static void ReportIssue(IWin32Window owner, string message, string supportCode, bool leftToRight, Control status)
        {
            if (status != null && !status.IsDisposed)
            {
                SetStatus(status, message.Replace("\n\n", " ").Replace('\n', ' '), false);
                status.AccessibleDescription = supportCode ?? string.Empty;
                // The screen's own status line carries the message and code; no dialog is raised.
                return;
            }
            const string caption = "تعذر إكمال العملية";
            AppNotifications.Show(owner, message, leftToRight ? UiLanguageCatalog.Translate(caption) : caption,
                MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, leftToRight);
        }

        /// <summary>
        /// Like ShowOperationIssue, in the owner's language. With userMessage set, a business
        /// rule failure (an InvalidOperationException with no technical text) is shown as is.
        /// </summary>
        internal static void ShowOperationFailure(IWin32Window owner, string operation, Exception exception, bool userMessage = false, Control status = null)
        {
            bool leftToRight = AppNotifications.ResolvePresentationDirection(owner);
            // A validation exception is a user message by its type; it formats itself in either
            // language.
            if ((userMessage || exception is UiValidationException) && IsUserMessage(exception))
            {
                string text = exception is UiValidationException validation ? validation.DisplayMessage(leftToRight)
                    : leftToRight ? UiLanguageCatalog.Translate(exception.Message) : exception.Message;
                if (status != null && !status.IsDisposed) SetStatus(status, text, false);
                string caption = string.IsNullOrWhiteSpace(operation) ? "تعذر إكمال العملية" : operation;
                AppNotifications.Show(owner, text, leftToRight ? UiLanguageCatalog.Translate(caption) : caption,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, leftToRight);
                return;
            }
            ShowOperationIssue(owner, operation, exception, leftToRight, status);
        }

        private static bool IsUserMessage(Exception exception)
        {
            if (!(exception is InvalidOperationException) || exception is ObjectDisposedException
                || string.IsNullOrWhiteSpace(exception.Message)) return false;
            // Anything naming SQL, or wrapping a database error, stays in the diagnostic log.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current is System.Data.Common.DbException) return false;
                if (current.Message != null && current.Message.IndexOf("SQL", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            return true;
        }

        /// <summary>Shows the failure in the form's status line only, without a dialog.</summary>
        internal static void ShowOperationIssueInFormStatus(Form form, string operation, Exception exception, bool leftToRight)
        {
            string supportCode = AppDiagnostics.Log("OperationIssue:" + (operation ?? "Unknown"), exception);
            string message = BuildOperationIssueMessage(operation, supportCode, leftToRight);
            SetFormStatus(form, message.Replace("\n\n", " ").Replace('\n', ' '), false);
        }

        /// <summary>
        /// The operation itself was committed and only a later display step failed: the user is
        /// told it succeeded, given its reference, and told not to repeat it.
        /// </summary>
        internal static void ShowCompletedOperationFollowUpFailure(IWin32Window owner, string operation, string reference, Exception exception, string guidance = null)
        {
            string supportCode = AppDiagnostics.Log("CompletedOperationFollowUp:" + (operation ?? "Unknown"), exception);
            bool leftToRight = AppNotifications.ResolvePresentationDirection(owner);
            string advice = string.IsNullOrWhiteSpace(guidance) ? "لا تكرر العملية؛ أعد فتح السجل لمراجعة النتيجة." : guidance;
            const string template = "تمت العملية بنجاح: {0}.\nالمرجع: {1}\n\nتعذر تحديث العرض فقط. {2}\n\nرمز الدعم: {3}";
            const string caption = "تمت العملية؛ تعذر تحديث العرض";
            string message = string.Format(CultureInfo.CurrentCulture,
                leftToRight ? UiLanguageCatalog.Translate(template) : template,
                leftToRight ? UiLanguageCatalog.Translate(operation ?? string.Empty) : operation ?? string.Empty,
                reference ?? string.Empty,
                leftToRight ? UiLanguageCatalog.Translate(advice) : advice,
                supportCode);
            AppNotifications.Show(owner, message, leftToRight ? UiLanguageCatalog.Translate(caption) : caption,
                MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, leftToRight);
        }
    }
}
