/*
 * Fits WinForms and AntdUI controls to the app's theme and language. Native controls are clipped
 * to rounded regions that are rebuilt on every resize. Outlined SVG icons load from embedded
 * resources into a locked per-name cache. AntdUI receives localized strings, with an optional
 * scoped language preview, plus palette colours and per-control styling. Custom controls add
 * keyboard and accessibility support: a card that acts as a push button, a checkbox with a focus
 * ring, and a label that draws its text literally. AntdThemeAdapter.Apply checks control types
 * from most specific to most general, and the first match wins, so the order of its checks
 * matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace telvitia {
    /// <summary>
    /// Each shape kind has its own static SizeChanged handler, so the region is rebuilt from the
    /// control's new size after every resize.
    /// </summary>
    internal static class WinFormsShapeAdapter {
        internal static void ApplyAction(System.Windows.Forms.Button button) {
            if (button == null) {
                return;
            }

            // Removing the handler before adding it keeps exactly one subscription when the same
            // control is passed in again; removing a handler that was never added does nothing.
            button.SizeChanged -= Action_SizeChanged;
            button.SizeChanged += Action_SizeChanged;
            // The radius comes from the button's current pixel height through
            // DesktopDesignTokens.ActionRadius and is recomputed by Action_SizeChanged.
            SetRegion(button, DesktopDesignTokens.ActionRadius(button.Height));
        }

        internal static void ApplyCard(System.Windows.Forms.Panel panel) {
            if (panel == null) {
                return;
            }

            panel.SizeChanged -= Card_SizeChanged;
            panel.SizeChanged += Card_SizeChanged;
            // Cards use 12 logical pixels, scaled to the control's DPI by Scale.
            SetRegion(panel, Scale(panel, 12));
        }

        internal static void ApplyInput(System.Windows.Forms.Control control) {
            if (control == null) {
                return;
            }

            control.SizeChanged -= Input_SizeChanged;
            control.SizeChanged += Input_SizeChanged;
            // Inputs use 8 logical pixels, scaled the same way as cards.
            SetRegion(control, Scale(control, 8));
        }

        /// <summary>
        /// Undoes ApplyInput: it unsubscribes so later resizes do not reshape the control, then
        /// clears the region so the control is rectangular again.
        /// </summary>
        internal static void RemoveInputShape(System.Windows.Forms.Control control) {
            if (control == null) {
                return;
            }

            control.SizeChanged -= Input_SizeChanged;
            // The old region is captured before it is detached so its GDI resources can be
            // released afterwards.
            var previous = control.Region;
            control.Region = null;
            if (previous != null) {
                previous.Dispose();
            }
        }

        /// <summary>
        /// One handler serves every button; the sender identifies which control to reshape.
        /// </summary>
        private static void Action_SizeChanged(object sender, System.EventArgs e) {
            var button = sender as System.Windows.Forms.Button;
            if (button != null) {
                SetRegion(button, DesktopDesignTokens.ActionRadius(button.Height));
            }
        }

        private static void Card_SizeChanged(object sender, System.EventArgs e) {
            var panel = sender as System.Windows.Forms.Panel;
            if (panel != null) {
                SetRegion(panel, Scale(panel, 12));
            }
        }

        private static void Input_SizeChanged(object sender, System.EventArgs e) {
            var control = sender as System.Windows.Forms.Control;
            if (control != null) {
                SetRegion(control, Scale(control, 8));
            }
        }

        /// <summary>
        /// Computes logicalValue × max(96, dpi) / 96, rounded, with a minimum of 1. For example, 12
        /// at 144 DPI gives 18, and 8 at 120 DPI gives 10. A DPI below 96 counts as 96, so a value
        /// never shrinks below its logical size.
        /// </summary>
        private static int Scale(System.Windows.Forms.Control control, int logicalValue) {
            return Math.Max(
                1,
                (int)Math.Round(logicalValue * Math.Max(96, ControlDpi.Of(control)) / 96.0));
        }

        private static void SetRegion(System.Windows.Forms.Control control, int radius) {
            // Controls of one pixel or less in either dimension keep whatever region they already
            // have.
            if (control.Width <= 1 || control.Height <= 1) {
                return;
            }

            // The radius is clamped to half the shorter side so opposite arcs cannot overlap. For
            // a 40×20 control asked for radius 18, the result is min(18, 10) = 10 and the diameter
            // is 20, so the short ends become full semicircles.
            int safeRadius = Math.Max(1, Math.Min(radius, Math.Min(control.Width, control.Height) / 2));
            int diameter = safeRadius * 2;
            var bounds = new System.Drawing.Rectangle(0, 0, control.Width, control.Height);
            // Four quarter-arcs run clockwise from the top-left corner, starting at 180°.
            // CloseFigure joins them with straight edges.
            using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
                path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180F, 90F);
                path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270F, 90F);
                path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0F, 90F);
                path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90F, 90F);
                path.CloseFigure();

                // The new Region is built from the path's geometry, so the path can be disposed
                // when the using block ends. The replaced Region is disposed only after the swap.
                var previous = control.Region;
                control.Region = new System.Drawing.Region(path);
                if (previous != null) {
                    previous.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Resolves AppIcon values through a fixed name table to embedded SVG resources. Any text
    /// before the first "&lt;svg" tag is stripped, and the result is cached per file name.
    /// </summary>
    internal static class OutlinedIcons {
        internal static string Svg(AppIcon icon, bool rtl = false) {
            // An AppIcon value missing from Names makes the dictionary indexer throw
            // KeyNotFoundException.
            var name = Names[icon];
            // In right-to-left layouts Back and Forward swap arrows, so Back points right.
            if (rtl && icon == AppIcon.Back) name = "right";
            if (rtl && icon == AppIcon.Forward) name = "left";
            // The cache is keyed by the resolved file name, so RTL Back and LTR Forward share the
            // "right" entry. The lock serializes both lookup and first load.
            lock (Cache) {
                string cached;
                if (Cache.TryGetValue(name, out cached)) return cached;
                var resourceName = "telvitia.Resources.Outlined." + name + ".svg";
                string asset;
                using (var stream = typeof(OutlinedIcons).Assembly.GetManifestResourceStream(resourceName)) {
                    // A missing resource throws and nothing is cached, so a later call tries to
                    // load it again.
                    if (stream == null) {
                        throw new InvalidOperationException("Missing outlined icon: " + name);
                    }
                    using (var reader = new System.IO.StreamReader(stream)) {
                        asset = reader.ReadToEnd();
                    }
                }
                // Content before the first "<svg" is dropped, and the remainder is trimmed before
                // caching. A resource with no "<svg" at all throws.
                var start = asset.IndexOf("<svg", StringComparison.Ordinal);
                if (start < 0) {
                    throw new InvalidOperationException("Invalid outlined icon: " + name);
                }
                asset = asset.Substring(start).Trim();
                Cache.Add(name, asset);
                return asset;
            }
        }
        /// <summary>
        /// Up and Down reuse the left arrow by inserting a rotate transform about 512,512 into
        /// every "&lt;path " element. A rotation of +90 turns the left arrow upward and −90 turns
        /// it downward. These strings are rebuilt on each call and are not cached.
        /// </summary>
        internal static string Up() { return Svg(AppIcon.Back).Replace("<path ", "<path transform=\"rotate(90 512 512)\" "); }
        internal static string Down() { return Svg(AppIcon.Back).Replace("<path ", "<path transform=\"rotate(-90 512 512)\" "); }

        /// <summary>
        /// Renders a square bitmap of logicalSize on each side, tinted with color. The caller
        /// receives the Bitmap and is responsible for disposing it.
        /// </summary>
        internal static System.Drawing.Bitmap RenderBitmap(
            AppIcon icon, int logicalSize, System.Drawing.Color color, bool rtl = false) {
            // Zero and negative sizes are rejected before any SVG is loaded.
            if (logicalSize <= 0) throw new ArgumentOutOfRangeException("logicalSize");
            var bitmap = AntdUI.SvgExtend.SvgToBmp(
                Svg(icon, rtl), logicalSize, logicalSize, new System.Drawing.Color?(color));
            // A null result from SvgToBmp becomes an exception whose message includes the icon
            // name.
            if (bitmap == null) {
                throw new InvalidOperationException("تعذر رسم الأيقونة: " + icon);
            }
            return bitmap;
        }

        /// <summary>
        /// خريطة ثابتة: لا يظهر اسم خارجي للصورة في مسار التشكيل،
        /// فلا يُقرأ ملف أو مورد عبر مسار يقدمه المستخدم.
        /// </summary>
        private static readonly Dictionary<AppIcon, string> Names =
            new Dictionary<AppIcon, string>
        {
            { AppIcon.Save, "save" }, { AppIcon.Search, "search" }, { AppIcon.Print, "printer" },
            { AppIcon.Sale, "shopping-cart" }, { AppIcon.Settings, "setting" }, { AppIcon.Medicine, "medicine-box" },
            { AppIcon.Dashboard, "appstore" }, { AppIcon.Currency, "dollar" }, { AppIcon.Language, "global" },
            { AppIcon.Compliance, "safety-certificate" }, { AppIcon.Database, "database" }, { AppIcon.Report, "file-text" },
            { AppIcon.Back, "left" }, { AppIcon.Forward, "right" }, { AppIcon.Close, "close" },
            { AppIcon.Confirm, "check" }, { AppIcon.Delete, "delete" }, { AppIcon.Add, "plus" },
            { AppIcon.Refresh, "reload" }, { AppIcon.Dark, "moon" }, { AppIcon.Light, "sun" },
            { AppIcon.User, "user" }, { AppIcon.Logout, "logout" }, { AppIcon.Fullscreen, "fullscreen" },
            { AppIcon.FullscreenExit, "fullscreen-exit" }
        };

        /// <summary>
        /// Holds trimmed SVG text by file name. Entries are never evicted, and every access goes
        /// through the lock in Svg.
        /// </summary>
        private static readonly Dictionary<string, string> Cache =
            new Dictionary<string, string>();
    }

    /// <summary>
    /// Supplies AntdUI's built-in controls with day names, button captions and formats. Each call
    /// chooses English or Arabic from the preview override if one is set, otherwise from the active
    /// UI language.
    /// </summary>
    internal sealed class AntdControlLocalization : AntdUI.ILocalization {
        /// <summary>
        /// Null means no preview is active. Only PreviewLanguageScope sets this field, and all
        /// instances share it.
        /// </summary>
        private static bool? previewEnglish;

        /// <summary>
        /// Registers the single shared instance as AntdUI's localization provider; repeated calls
        /// assign the same object.
        /// </summary>
        internal static void Apply() {
            AntdUI.Localization.Provider = Instance;
        }

        /// <summary>
        /// The caller must dispose the returned scope to restore the previous language choice.
        /// </summary>
        internal static IDisposable BeginPreviewLanguage(bool english) {
            return new PreviewLanguageScope(english);
        }

        public string GetLocalizedString(string key) {
            // The language is evaluated on every lookup, so a language change applies without
            // creating a new provider.
            bool english = previewEnglish ?? UiLanguageCatalog.IsEnglishActive;
            switch (key) {
                case "ID":
                    // "ID" returns a culture name: en-US for English, ar-EG for Arabic.
                    return english ? "en-US" : "ar-EG";
                case "YearFormat":
                    // The year and month formats are the same in both languages.
                    return "yyyy";
                case "MonthFormat":
                    return "MMMM";
                case "Mon":
                    return english ? "Mon" : "اثن";
                case "Tue":
                    return english ? "Tue" : "ثلا";
                case "Wed":
                    return english ? "Wed" : "أرب";
                case "Thu":
                    return english ? "Thu" : "خمي";
                case "Fri":
                    return english ? "Fri" : "جمع";
                case "Sat":
                    return english ? "Sat" : "سبت";
                case "Sun":
                    return english ? "Sun" : "أحد";
                case "ToDay":
                    return english ? "Today" : "اليوم";
                case "Now":
                    return english ? "Now" : "الآن";
                case "OK":
                    return english ? "OK" : "موافق";
                case "Cancel":
                    return english ? "Cancel" : "إلغاء";
                // Only the listed keys are translated; any other key returns null.
                default:
                    return null;
            }
        }

        private static readonly AntdControlLocalization Instance =
            new AntdControlLocalization();

        /// <summary>
        /// Scopes nest, because each one stores the override it found and puts it back on disposal.
        /// </summary>
        private sealed class PreviewLanguageScope : IDisposable {
            private readonly bool? previous;
            private bool disposed;

            internal PreviewLanguageScope(bool english) {
                // Example: with no preview, BeginPreviewLanguage(true) stores null. An inner
                // BeginPreviewLanguage(false) stores true. Disposing the inner scope restores
                // true, and disposing the outer one restores null. Disposing them out of order
                // would restore a stale value.
                previous = previewEnglish;
                previewEnglish = english;
                Apply();
            }

            public void Dispose() {
                // The disposed flag makes a second Dispose a no-op, so the previous value is not
                // restored twice.
                if (disposed) {
                    return;
                }
                disposed = true;
                previewEnglish = previous;
                Apply();
            }
        }
    }

    internal static class AntdThemeAdapter {
        /// <summary>
        /// Re-registers localization first, then pushes UiTheme colours into AntdUI's global style.
        /// Dark mode is chosen when the background's HSL brightness is below 0.5, and shadows are
        /// enabled only in dark mode.
        /// </summary>
        internal static void SynchronizePalette() {
            AntdControlLocalization.Apply();
            AntdUI.Config.IsDark = UiTheme.Background.GetBrightness() < 0.5F;
            AntdUI.Config.ShadowEnabled = AntdUI.Config.IsDark;
            AntdUI.Style.SetPrimary(UiTheme.Primary);
            AntdUI.Style.Set(AntdUI.Colour.Text, UiTheme.Text);
            AntdUI.Style.Set(AntdUI.Colour.TextBase, UiTheme.Text);
            AntdUI.Style.Set(AntdUI.Colour.TextSecondary, UiTheme.MutedText);
            AntdUI.Style.Set(AntdUI.Colour.BgBase, UiTheme.Background);
            AntdUI.Style.Set(AntdUI.Colour.BgLayout, UiTheme.Background);
            AntdUI.Style.Set(AntdUI.Colour.BgContainer, UiTheme.Surface);
            AntdUI.Style.Set(AntdUI.Colour.BgElevated, UiTheme.Surface);
            AntdUI.Style.Set(AntdUI.Colour.BorderColor, UiTheme.Border);
        }

        /// <summary>
        /// Returns true when the control's type was recognized and styled, and false otherwise. An
        /// AccessibleAntdActionCard is an AntdUI.Panel, so it falls through to the panel branch.
        /// </summary>
        internal static bool Apply(System.Windows.Forms.Control control) {
            var viewport = control as ThemedDocumentViewport;
            if (viewport != null) { viewport.ApplyTheme(); return true; }
            var flow = control as ThemedCardFlowPanel;
            if (flow != null) { flow.ApplyTheme(); return true; }
            var checkbox = control as AntdUI.Checkbox;
            if (checkbox != null) {
                // AccessibleAntdCheckbox supports a transparent back colour (set in its
                // constructor) and shows its parent through it; other checkboxes get the surface
                // colour.
                checkbox.BackColor = checkbox is AccessibleAntdCheckbox
                    ? System.Drawing.Color.Transparent : UiTheme.Surface;
                checkbox.ForeColor = UiTheme.Text;
                checkbox.Fill = UiTheme.Primary;
                return true;
            }
            var input = control as AntdUI.Input;
            if (input != null) {
                input.BackColor = UiTheme.Surface;
                input.ForeColor = UiTheme.Text;
                input.BorderColor = UiTheme.Border;
                input.BorderHover = UiTheme.Primary;
                input.BorderActive = UiTheme.Primary;
                input.PlaceholderColor = UiTheme.MutedText;
                // The radius is based on the DPI-normalized height. For example, a 48-pixel input
                // at 144 DPI counts as 32 logical pixels. DPI below 96 counts as 96.
                input.Radius = DesktopDesignTokens.ActionRadius(
                    (int)Math.Round(input.Height * 96.0 / Math.Max(96, ControlDpi.Of(input))));
                return true;
            }
            var select = control as AntdUI.Select;
            if (select != null) {
                select.BackColor = UiTheme.Surface;
                select.ForeColor = UiTheme.Text;
                select.Radius = DesktopDesignTokens.ActionRadius(
                    (int)Math.Round(select.Height * 96.0 / Math.Max(96, ControlDpi.Of(select))));
                return true;
            }
            var table = control as AntdUI.Table;
            if (table != null) {
                table.BackColor = UiTheme.Surface;
                table.ForeColor = UiTheme.Text;
                table.BorderColor = UiTheme.Border;
                table.ColumnBack = UiTheme.Background;
                table.ColumnFore = UiTheme.Text;
                table.RowHoverBg = UiTheme.Selection;
                table.RowSelectedBg = UiTheme.Primary;
                // Selected-row text uses the background colour in dark mode and white in light
                // mode, against the primary-coloured row.
                table.RowSelectedFore = AntdUI.Config.IsDark
                    ? UiTheme.Background : System.Drawing.Color.White;
                // The table radius is a fixed 12 and is not scaled for DPI.
                table.Radius = 12;
                return true;
            }
            var button = control as AntdUI.Button;
            if (button != null) {
                var nativeFrame = button.Parent as AntdUI.Panel;
                // Tag is an object, so == compares references: only the marker instance itself
                // identifies a native select frame, whose button gets dropdown styling.
                if (nativeFrame != null && nativeFrame.Tag == DesktopComponents.NativeSelectFrameMarker) {
                    DesktopComponents.StyleNativeSelectDropdown(nativeFrame, button);
                    return true;
                }
                // Outlined footer actions are styled by DesktopComponents, and the rest of this
                // branch is skipped.
                if (DesktopComponents.TryApplyOutlinedFooterAction(button)) return true;
                var label = (button.Text ?? string.Empty).ToLowerInvariant();
                // A label counts as destructive if it contains delete, cancel, exit or close, or
                // their Arabic equivalents. English matching ignores case because the label is
                // lowercased first. For example, "Close window" gets a Danger background and white
                // text.
                bool destructive = label.Contains("حذف") || label.Contains("إلغاء") ||
                    label.Contains("خروج") || label.Contains("إغلاق") ||
                    label.Contains("delete") || label.Contains("cancel") ||
                    label.Contains("exit") || label.Contains("close");
                bool primary = button.Type == AntdUI.TTypeMini.Primary;
                button.ForeColor = primary || destructive ? System.Drawing.Color.White : UiTheme.Text;
                // Destructive takes precedence over primary, so a primary Delete button is shown
                // in the danger colour.
                button.BackColor = destructive ? UiTheme.Danger : primary ? UiTheme.Primary : UiTheme.Surface;
                button.DefaultBack = destructive ? UiTheme.Danger : UiTheme.Surface;
                button.DefaultBorderColor = destructive ? UiTheme.Danger : UiTheme.Border;
                button.BackHover = destructive ? UiTheme.Danger : UiTheme.Selection;
                button.ForeHover = destructive ? System.Drawing.Color.White : UiTheme.Text;
                AppIcon? iconAppIcon = UiTheme.ResolveButtonIcon(button.Text);
                // An icon is added only when none is set, so explicitly assigned icons are kept.
                // The RTL variant is always used, placed on the right.
                if (iconAppIcon.HasValue && string.IsNullOrWhiteSpace(button.IconSvg)) {
                    button.IconSvg = OutlinedIcons.Svg(iconAppIcon.Value, true);
                    button.IconSize = new System.Drawing.Size(16, 16);
                    button.IconPosition = AntdUI.TAlignMini.Right;
                }
                button.Radius = DesktopDesignTokens.ActionRadius(
                    (int)Math.Round(button.Height * 96.0 / ControlDpi.Of(button)));
                return true;
            }
            var panel = control as AntdUI.Panel;
            if (panel != null) {
                if (panel.Tag == DesktopComponents.NativeTextFrameMarker) {
                    // A native text frame is styled from its first TextBox child; a frame without
                    // one is still reported as handled.
                    var nativeText = panel.Controls.OfType<System.Windows.Forms.TextBox>().FirstOrDefault();
                    if (nativeText != null) DesktopComponents.StyleNativeTextFrame(panel, nativeText);
                    return true;
                }
                if (panel.Tag == DesktopComponents.NativeSelectFrameMarker) {
                    // The ComboBox may be a direct child or sit one level down inside a host
                    // Panel. Direct children are checked first.
                    var nativeSelect = panel.Controls.OfType<System.Windows.Forms.ComboBox>()
                        .Concat(panel.Controls.OfType<System.Windows.Forms.Panel>().SelectMany(host => host.Controls.OfType<System.Windows.Forms.ComboBox>()))
                        .FirstOrDefault();
                    if (nativeSelect != null) DesktopComponents.StyleNativeSelectFrame(panel, nativeSelect, UiDirection.IsLeftToRight);
                    return true;
                }
                // Back holds the surface fill, BackColor holds the page background, and the border
                // gets a 1-pixel width with radius 12.
                panel.Back = UiTheme.Surface;
                panel.BackColor = UiTheme.Background;
                panel.BorderColor = UiTheme.Border;
                panel.BorderWidth = 1F;
                panel.Radius = 12;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A panel that behaves as a push button. It can be reached with Tab, is activated by Enter,
    /// Space, a click or the accessibility default action, and shows a primary-coloured border
    /// while focused.
    /// </summary>
    internal sealed class AccessibleAntdActionCard : AntdUI.Panel {
        internal AccessibleAntdActionCard() {
            SetStyle(System.Windows.Forms.ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
        }

        /// <summary>
        /// Raises Click through OnClick after taking focus. A disposed or disabled card does
        /// nothing.
        /// </summary>
        internal void PerformAction() {
            if (IsDisposed || !Enabled) {
                return;
            }

            Focus();
            OnClick(EventArgs.Empty);
        }

        /// <summary>
        /// Taking focus on mouse down means Enter and Space act on this card afterwards.
        /// </summary>
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) {
            if (Enabled) {
                Focus();
            }
            base.OnMouseDown(e);
        }

        protected override bool ProcessCmdKey(
            ref System.Windows.Forms.Message message,
            System.Windows.Forms.Keys keys) {
            // Exact key comparison means modified keys such as Shift+Enter do not match. Returning
            // true marks the key as handled, so it is not processed further.
            if (Focused && (keys == System.Windows.Forms.Keys.Enter ||
                    keys == System.Windows.Forms.Keys.Space)) {
                PerformAction();
                return true;
            }
            return base.ProcessCmdKey(ref message, keys);
        }

        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            BorderColor = UiTheme.Primary;
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
            BorderColor = UiTheme.Border;
            Invalidate();
        }

        protected override System.Windows.Forms.AccessibleObject CreateAccessibilityInstance() {
            return new ActionAccessibleObject(this);
        }

        private sealed class ActionAccessibleObject : System.Windows.Forms.Control.ControlAccessibleObject {
            private readonly AccessibleAntdActionCard owner;

            internal ActionAccessibleObject(AccessibleAntdActionCard owner)
                : base(owner) {
                this.owner = owner;
            }

            public override System.Windows.Forms.AccessibleRole Role {
                get { return System.Windows.Forms.AccessibleRole.PushButton; }
            }

            /// <summary>
            /// Any RightToLeft value other than No, including Inherit, gives the Arabic action
            /// name.
            /// </summary>
            public override string DefaultAction {
                get {
                    return owner.RightToLeft != System.Windows.Forms.RightToLeft.No
                        ? "تنفيذ" : "Activate";
                }
            }

            public override void DoDefaultAction() {
                if (owner.IsDisposed || !owner.Enabled) {
                    return;
                }
                // Calls from a non-UI thread are marshalled with BeginInvoke, so DoDefaultAction
                // returns before the action runs.
                if (owner.InvokeRequired) {
                    owner.BeginInvoke(new Action(owner.PerformAction));
                    return;
                }
                owner.PerformAction();
            }
        }
    }

    internal sealed class AccessibleAntdCheckbox : AntdUI.Checkbox {
        /// <summary>
        /// Remembers the last Text so OnTextChanged can tell whether AccessibleName was still
        /// following it.
        /// </summary>
        private string previousText;

        internal AccessibleAntdCheckbox() {
            SetStyle(System.Windows.Forms.ControlStyles.Selectable
                | System.Windows.Forms.ControlStyles.SupportsTransparentBackColor, true);
            TabStop = true;
            AccessibleRole = System.Windows.Forms.AccessibleRole.CheckButton;
            // Each check change notifies accessibility clients of a state change, but only once a
            // window handle exists.
            CheckedChanged += (sender, args) => {
                if (IsHandleCreated && !IsDisposed) {
                    AccessibilityNotifyClients(System.Windows.Forms.AccessibleEvents.StateChange, -1);
                }
            };
        }

        /// <summary>
        /// Programmatic toggle, used by the accessibility default action. It does nothing unless
        /// the checkbox is live, enabled and visible.
        /// </summary>
        internal void PerformToggle() {
            if (IsDisposed || Disposing || !Enabled || !Visible) {
                return;
            }
            Focus();
            OnClick(EventArgs.Empty);
        }

        /// <summary>
        /// Clicks are ignored while the checkbox is unavailable. Focus is taken before the base
        /// class handles the click.
        /// </summary>
        protected override void OnClick(EventArgs e) {
            if (IsDisposed || Disposing || !Enabled || !Visible) {
                return;
            }
            Focus();
            base.OnClick(e);
        }

        /// <summary>
        /// Key-up handling in the base class is skipped while the checkbox is unavailable.
        /// </summary>
        protected override void OnKeyUp(System.Windows.Forms.KeyEventArgs e) {
            if (IsDisposed || Disposing || !Enabled || !Visible) {
                return;
            }
            base.OnKeyUp(e);
        }

        /// <summary>
        /// AccessibleName follows Text unless it was set to something else. Text "A" sets the name
        /// to "A". Changing Text to "B" updates the name because it still equals "A". A custom name
        /// such as "Terms" is left alone.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) {
            var previous = previousText;
            base.OnTextChanged(e);
            if (string.IsNullOrEmpty(AccessibleName)
                || string.Equals(AccessibleName, previous, StringComparison.Ordinal)) {
                AccessibleName = Text;
            }
            previousText = Text;
        }

        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
            Invalidate();
        }

        /// <summary>
        /// The focus ring is drawn over the base painting only when the checkbox is focused,
        /// enabled and at least 5 pixels in each dimension.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
            base.OnPaint(e);
            if (!Focused || !Enabled || Width < 5 || Height < 5) {
                return;
            }

            // Shrinking the bounds by one pixel keeps the pen inside the client area. The pen
            // width scales with DPI, for example 1.5 at 144 DPI, and never drops below 1.
            var bounds = System.Drawing.Rectangle.Inflate(ClientRectangle, -1, -1);
            int safeRadius = Math.Max(1, Math.Min(
                DesktopDesignTokens.ActionRadius(bounds.Height),
                Math.Min(bounds.Width, bounds.Height) / 2));
            int diameter = safeRadius * 2;
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            using (var pen = new System.Drawing.Pen(
                UiTheme.Primary, Math.Max(1F, ControlDpi.Of(this) / 96F))) {
                path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180F, 90F);
                path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270F, 90F);
                path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0F, 90F);
                path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90F, 90F);
                path.CloseFigure();
                e.Graphics.DrawPath(pen, path);
            }
        }

        protected override System.Windows.Forms.AccessibleObject CreateAccessibilityInstance() {
            return new CheckboxAccessibleObject(this);
        }

        private sealed class CheckboxAccessibleObject : System.Windows.Forms.Control.ControlAccessibleObject {
            private readonly AccessibleAntdCheckbox owner;

            internal CheckboxAccessibleObject(AccessibleAntdCheckbox owner)
                : base(owner) {
                this.owner = owner;
            }

            public override System.Windows.Forms.AccessibleRole Role {
                get { return System.Windows.Forms.AccessibleRole.CheckButton; }
            }

            public override System.Windows.Forms.AccessibleStates State {
                get {
                    if (owner.IsDisposed) {
                        return System.Windows.Forms.AccessibleStates.Unavailable;
                    }
                    // Checked and Mixed are cleared from the base state and rebuilt from
                    // owner.Checked, so Mixed is never reported.
                    var states = base.State & ~(System.Windows.Forms.AccessibleStates.Checked
                        | System.Windows.Forms.AccessibleStates.Mixed);
                    if (owner.Checked) {
                        states |= System.Windows.Forms.AccessibleStates.Checked;
                    }
                    if (!owner.Enabled) {
                        states |= System.Windows.Forms.AccessibleStates.Unavailable;
                    }
                    return states;
                }
            }

            public override string DefaultAction {
                get {
                    // Right-to-left layouts get Arabic action names. In both languages the name
                    // describes the opposite of the current checked state.
                    if (owner.RightToLeft != System.Windows.Forms.RightToLeft.No) {
                        return owner.Checked ? "إلغاء التحديد" : "تحديد";
                    }
                    return owner.Checked ? "Uncheck" : "Check";
                }
            }

            public override void DoDefaultAction() {
                if (owner.IsDisposed || owner.Disposing || !owner.Enabled || !owner.Visible) {
                    return;
                }
                // On the UI thread the toggle runs immediately; from any other thread it is posted
                // with BeginInvoke.
                if (!owner.InvokeRequired) {
                    owner.PerformToggle();
                    return;
                }
                // An InvalidOperationException is swallowed only when the control is being torn
                // down or has no handle; any other failure propagates.
                try {
                    owner.BeginInvoke(new Action(owner.PerformToggle));
                } catch (InvalidOperationException) when (
                        owner.IsDisposed || owner.Disposing || !owner.IsHandleCreated) {
                }
            }
        }
    }

    /// <summary>
    /// A label that draws single-line text with an ellipsis and no mnemonic processing, so an
    /// "&amp;" in a business value appears literally.
    /// </summary>
    internal sealed class BusinessValueLabel : System.Windows.Forms.Label {
        internal BusinessValueLabel() {
            UseMnemonic = false;
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
            var flags = System.Windows.Forms.TextFormatFlags.NoPrefix
                | System.Windows.Forms.TextFormatFlags.EndEllipsis
                | System.Windows.Forms.TextFormatFlags.VerticalCenter
                | System.Windows.Forms.TextFormatFlags.SingleLine
                | System.Windows.Forms.TextFormatFlags.NoPadding;
            // The RightToLeft flag is added only for RightToLeft.Yes; Inherit does not add it.
            if (RightToLeft == System.Windows.Forms.RightToLeft.Yes) {
                flags |= System.Windows.Forms.TextFormatFlags.RightToLeft;
            }
            // Only MiddleRight and MiddleCenter map to horizontal flags, so every other alignment
            // gets no horizontal flag. Text is always centred vertically, whatever TextAlign says.
            if (TextAlign == System.Drawing.ContentAlignment.MiddleRight) {
                flags |= System.Windows.Forms.TextFormatFlags.Right;
            } else if (TextAlign == System.Drawing.ContentAlignment.MiddleCenter) {
                flags |= System.Windows.Forms.TextFormatFlags.HorizontalCenter;
            }
            // Disabled labels draw in SystemColors.GrayText instead of ForeColor.
            System.Windows.Forms.TextRenderer.DrawText(
                e.Graphics,
                Text,
                Font,
                ClientRectangle,
                Enabled ? ForeColor : System.Drawing.SystemColors.GrayText,
                flags);
        }
    }
}
