/*
 * Turns any panel into a page header of fixed height, holding a title, an optional subtitle and an
 * optional icon, laid out by direction. Apply records the per-panel parts in a weak table,
 * restyles them and makes them direct children of the panel. Relayout then places them by hand,
 * and it runs again on resize or text change. Separate weak tables mark the labels used as titles
 * and subtitles, so other code can ask whether a control belongs to a header. Reading direction
 * comes from the form, the active UI language, or a receipt form's own presentation direction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Full-bleed page header. The panel fills all available width (no
    /// left/right padding); the icon and title block are inset from the
    /// leading side so alignment follows the reading direction.
    /// </summary>
    internal static class ScreenChrome
    {
        /// <summary>
        /// The height is forced again on every Apply and Relayout, so any height set on the panel
        /// elsewhere is overwritten.
        /// </summary>
        internal const int HeaderHeight = 80;
        private const int LeadingPadding = 24;
        private const int TitleTop = 4;
        private const int TitleHeight = 40;
        /// <summary>
        /// The subtitle starts right under the 40-pixel title band, at 44, and ends at 68 inside
        /// the 80-pixel header.
        /// </summary>
        private const int SubtitleTop = TitleTop + TitleHeight;
        private const int SubtitleHeight = 24;

        internal static Color HeaderBackground
        {
            get { return UiTheme.Background; }
        }

        /// <summary>
        /// Per-panel state, kept for the panel's lifetime through the weak table below.
        /// </summary>
        private sealed class HeaderParts
        {
            internal Label Title;
            internal Label Subtitle;
            internal PictureBox Icon;
            internal AppIcon? IconKind;
            internal string DefaultSubtitleAr;
            internal string DefaultSubtitleEn;
            /// <summary>
            /// Pixels kept free at the trailing side for controls placed by the caller; it is taken
            /// from the right in LTR and from the left in RTL.
            /// </summary>
            internal int TrailingReserve;
            /// <summary>
            /// Set during Relayout, so a resize or text change raised by its own edits returns at
            /// once instead of recursing.
            /// </summary>
            internal bool Layouting;
        }

        /// <summary>
        /// A weak table, so registering a panel does not keep it alive; the Disposed handler also
        /// removes the entry at once.
        /// </summary>
        private static readonly ConditionalWeakTable<Panel, HeaderParts> Headers =
            new ConditionalWeakTable<Panel, HeaderParts>();
        /// <summary>
        /// The value is only a shared marker; presence of the key alone answers OwnsTitle and
        /// OwnsSubtitle.
        /// </summary>
        private static readonly ConditionalWeakTable<Label, object> Titles =
            new ConditionalWeakTable<Label, object>();
        private static readonly ConditionalWeakTable<Label, object> Subtitles =
            new ConditionalWeakTable<Label, object>();
        private static readonly object HeaderPartsMarker = new object();

        internal static bool Owns(Control control)
        {
            var panel = control as Panel;
            HeaderParts parts;
            return panel != null && Headers.TryGetValue(panel, out parts);
        }

        internal static bool OwnsTitle(Control control)
        {
            var label = control as Label;
            object marker;
            return label != null && Titles.TryGetValue(label, out marker);
        }

        internal static bool OwnsSubtitle(Control control)
        {
            var label = control as Label;
            object value;
            return label != null && Subtitles.TryGetValue(label, out value);
        }

        /// <summary>
        /// Apply can be called again on the same panel, for example after a language change; it
        /// reuses the stored parts and does not add a second set of handlers.
        /// </summary>
        internal static void Apply(Form form, Panel header, Label title,
            Label subtitle = null, int trailingReserve = 0, bool dockTop = true,
            AppIcon? icon = null,
            string defaultSubtitleAr = null, string defaultSubtitleEn = null)
        {
            // A null header makes the call a no-op and registers nothing, including the title.
            if (header == null)
            {
                return;
            }
            // CreateParts runs only the first time a panel is seen, so the paint, resize and
            // dispose handlers are attached once per panel.
            HeaderParts parts = Headers.GetValue(header, CreateParts);
            parts.Title = title;
            // Passing null keeps the subtitle registered earlier, while the title is always
            // replaced, even by null.
            parts.Subtitle = subtitle ?? parts.Subtitle;
            parts.TrailingReserve = Math.Max(0, trailingReserve);
            parts.IconKind = icon;
            // Empty defaults leave the earlier ones in place, so a later Apply without defaults
            // does not clear them.
            if (!string.IsNullOrEmpty(defaultSubtitleAr))
            {
                parts.DefaultSubtitleAr = defaultSubtitleAr;
            }
            if (!string.IsNullOrEmpty(defaultSubtitleEn))
            {
                parts.DefaultSubtitleEn = defaultSubtitleEn;
            }
            if (dockTop)
            {
                // Dock to the parent's full width.
                header.Dock = DockStyle.Top;
            }
            header.BackColor = HeaderBackground;
            header.Padding = Padding.Empty;
            header.Height = HeaderHeight;
            if (icon.HasValue)
            {
                if (parts.Icon == null)
                {
                    parts.Icon = new PictureBox
                    {
                        Name = "screenChromeIcon",
                        Tag = "ScreenChromeIcon",
                        BackColor = Color.Transparent,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        TabStop = false,
                        AccessibleName = string.Empty
                    };
                    header.Controls.Add(parts.Icon);
                }
                // The old bitmap is disposed after the new one is assigned, and only when it is a
                // different object, so the PictureBox never holds a disposed image.
                var previous = parts.Icon.Image;
                parts.Icon.Image = OutlinedIcons.RenderBitmap(
                    icon.Value, 32, UiTheme.Primary,
                    !IsLeftToRight(form));
                parts.Icon.Size = new Size(32, 32);
                if (previous != null && !ReferenceEquals(previous, parts.Icon.Image))
                {
                    previous.Dispose();
                }
                parts.Icon.Visible = true;
                parts.Icon.BringToFront();
            }
            else if (parts.Icon != null)
            {
                // Without an icon the PictureBox is disposed and forgotten; a later Apply with an
                // icon builds a fresh one.
                parts.Icon.Dispose();
                parts.Icon = null;
            }
            if (title != null)
            {
                // Removing the handler before adding it keeps exactly one subscription, however
                // many times Apply runs on the same label.
                title.TextChanged -= HeaderTextChanged;
                title.TextChanged += HeaderTextChanged;
                EnsureParent(header, title);
                title.Dock = DockStyle.None;
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                title.AutoSize = false;
                title.AutoEllipsis = true;
                title.BackColor = Color.Transparent;
                title.ForeColor = UiTheme.Text;
                title.Font = AppFonts.Create(16, FontStyle.Bold);
                // Removing first is needed because ConditionalWeakTable.Add throws when the key is
                // already present.
                Titles.Remove(title);
                Titles.Add(title, HeaderPartsMarker);
            }
            if (parts.Subtitle != null)
            {
                parts.Subtitle.TextChanged -= HeaderTextChanged;
                parts.Subtitle.TextChanged += HeaderTextChanged;
                EnsureParent(header, parts.Subtitle);
                parts.Subtitle.Dock = DockStyle.None;
                parts.Subtitle.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                parts.Subtitle.AutoSize = false;
                parts.Subtitle.AutoEllipsis = true;
                parts.Subtitle.BackColor = Color.Transparent;
                parts.Subtitle.ForeColor = UiTheme.MutedText;
                parts.Subtitle.Font = AppFonts.Create(9.5F, FontStyle.Regular);
                Subtitles.Remove(parts.Subtitle);
                Subtitles.Add(parts.Subtitle, HeaderPartsMarker);
            }
            Relayout(header);
        }

        /// <summary>
        /// This works because EnsureParent makes the title and subtitle direct children of the
        /// header panel; a label moved elsewhere later would relayout its new parent only if that
        /// parent is a registered header.
        /// </summary>
        private static void HeaderTextChanged(object sender, EventArgs e)
        {
            Control control = sender as Control;
            Panel header = control == null ? null : control.Parent as Panel;
            if (header != null) Relayout(header);
        }

        /// <summary>
        /// The label is detached from its old parent before it is added, so it exists in only one
        /// control collection.
        /// </summary>
        private static void EnsureParent(Panel header, Control control)
        {
            if (ReferenceEquals(control.Parent, header)) return;
            Control old = control.Parent;
            if (old != null) old.Controls.Remove(control);
            header.Controls.Add(control);
        }

        /// <summary>
        /// The Disposed handler drops the table entry at once rather than waiting for garbage
        /// collection.
        /// </summary>
        private static HeaderParts CreateParts(Panel header)
        {
            header.Paint += HeaderPaint;
            var parts = new HeaderParts();
            header.Resize += (sender, e) => Relayout(header);
            header.Disposed += (sender, e) =>
            {
                HeaderParts disposable;
                if (Headers.TryGetValue(header, out disposable))
                {
                    Headers.Remove(header);
                }
            };
            return parts;
        }

        /// <summary>
        /// The walk is lazy and depth-first, covering every descendant of the form, and yields only
        /// panels that have been through Apply.
        /// </summary>
        internal static IEnumerable<Panel> PageHeaders(Form form)
        {
            if (form == null) yield break;
            foreach (Control control in Descendants(form))
            {
                Panel header = control as Panel;
                if (header != null && Owns(header)) yield return header;
            }
        }

        internal static bool HasPageHeader(Form form)
        {
            return PageHeaders(form).Any();
        }

        internal static void SetPageHeaderVisible(Form form, bool visible)
        {
            if (form == null) return;
            foreach (Panel header in PageHeaders(form)) header.Visible = visible;
        }

        internal static Label TitleOf(Panel header)
        {
            HeaderParts parts;
            return header == null || !Headers.TryGetValue(header, out parts)
                ? null : parts.Title;
        }

        internal static Label SubtitleOf(Panel header)
        {
            HeaderParts parts;
            return header == null || !Headers.TryGetValue(header, out parts)
                ? null : parts.Subtitle;
        }

        internal static PictureBox IconOf(Panel header)
        {
            HeaderParts parts;
            return header == null || !Headers.TryGetValue(header, out parts)
                ? null : parts.Icon;
        }

        private static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control descendant in Descendants(child)) yield return descendant;
            }
        }

        /// <summary>
        /// Unregistered or null panels are ignored; negative reserves are clamped to 0 before the
        /// layout runs again.
        /// </summary>
        internal static void SetTrailingReserve(Panel header, int trailingReserve)
        {
            HeaderParts parts;
            if (header == null || !Headers.TryGetValue(header, out parts))
            {
                return;
            }
            parts.TrailingReserve = Math.Max(0, trailingReserve);
            Relayout(header);
        }

        internal static void Relayout(Panel header)
        {
            HeaderParts parts;
            // The entry guard covers unregistered panels, and the Layouting flag covers re-entry
            // from Resize or TextChanged.
            if (header == null || !Headers.TryGetValue(header, out parts) || parts.Layouting)
            {
                return;
            }
            parts.Layouting = true;
            header.SuspendLayout();
            try
            {
                bool ltr = IsLeftToRight(header.FindForm());
                int width = Math.Max(0, header.ClientSize.Width);
                // Padding is a twelfth of the width, kept between 8 and 24; a 600-pixel header
                // gets 24 and a 96-pixel one gets 8.
                int horizontalPadding = Math.Min(LeadingPadding, Math.Max(8, width / 12));
                header.BackColor = HeaderBackground;
                header.Padding = Padding.Empty;
                header.Height = HeaderHeight;
                if (parts.Title != null)
                {
                    parts.Title.BackColor = Color.Transparent;
                    parts.Title.ForeColor = UiTheme.Text;
                    parts.Title.Font = AppFonts.Create(16, FontStyle.Bold);
                    parts.Title.AutoSize = false;
                    parts.Title.AutoEllipsis = true;
                    // Both branches copy the current text, so the accessible name follows a title
                    // that changed language.
                    if (string.IsNullOrWhiteSpace(parts.Title.AccessibleName))
                    {
                        parts.Title.AccessibleName = parts.Title.Text;
                    }
                    else
                    {
                        // Titles can change when the language changes while
                        // their stable IDs and fixed controls remain.
                        parts.Title.AccessibleName = parts.Title.Text;
                    }
                }
                if (parts.Subtitle != null)
                {
                    // When defaults were given, the subtitle text is chosen by direction on every
                    // layout; setting it raises TextChanged, which the Layouting flag stops.
                    if (!string.IsNullOrEmpty(parts.DefaultSubtitleAr))
                    {
                        parts.Subtitle.Text = ltr ? parts.DefaultSubtitleEn : parts.DefaultSubtitleAr;
                    }
                    parts.Subtitle.BackColor = Color.Transparent;
                    parts.Subtitle.ForeColor = UiTheme.MutedText;
                    parts.Subtitle.Font = AppFonts.Create(9.5F, FontStyle.Regular);
                    parts.Subtitle.AutoSize = false;
                    parts.Subtitle.AutoEllipsis = true;
                    // A blank subtitle is hidden, and the title then drops to a y of 20 so it is
                    // centred in the 80-pixel header.
                    parts.Subtitle.Visible = !string.IsNullOrWhiteSpace(parts.Subtitle.Text);
                    if (string.IsNullOrWhiteSpace(parts.Subtitle.AccessibleName))
                    {
                        parts.Subtitle.AccessibleName = parts.Subtitle.Text;
                    }
                    else
                    {
                        parts.Subtitle.AccessibleName = parts.Subtitle.Text;
                    }
                }
                int iconWidth = parts.Icon == null ? 0 : parts.Icon.Width;
                int iconGap = iconWidth == 0 ? 0 : 12;
                // For 600 wide, a 100 reserve and a 32 icon, LTR gives leading 68 and trailing
                // 476; RTL gives leading 124 and trailing 532, so the content is 408 wide either
                // way.
                int leadingOccupied = (ltr ? horizontalPadding : parts.TrailingReserve + horizontalPadding)
                    + (ltr ? iconWidth + iconGap : 0);
                int trailingOccupied = ltr
                    ? width - parts.TrailingReserve - horizontalPadding
                    : width - horizontalPadding - (ltr ? 0 : iconWidth + iconGap);
                // The content width is kept at least 1 so that SetBounds never gets a zero or
                // negative width on a very narrow header.
                int contentWidth = Math.Max(1, trailingOccupied - leadingOccupied);
                if (parts.Icon != null)
                {
                    parts.Icon.Visible = true;
                    // The icon sits at the leading edge inside the padding, at x 24 in LTR or 544
                    // in RTL for 600 wide, and is vertically centred at y 24.
                    int iconX = ltr ? horizontalPadding : width - horizontalPadding - parts.Icon.Width;
                    int iconY = Math.Max(0, (HeaderHeight - parts.Icon.Height) / 2);
                    parts.Icon.SetBounds(iconX, iconY, parts.Icon.Width, parts.Icon.Height);
                    parts.Icon.BackColor = Color.Transparent;
                }
                bool subtitleVisible = parts.Subtitle != null
                    && !string.IsNullOrWhiteSpace(parts.Subtitle.Text);
                int titleY = subtitleVisible ? TitleTop : Math.Max(0, 20);
                // Title and subtitle share one x and width, so they stay aligned; the text
                // alignment, not the x, moves them to the leading side.
                int contentX = ltr
                    ? leadingOccupied
                    : trailingOccupied - contentWidth;
                if (parts.Title != null)
                {
                    parts.Title.SetBounds(contentX, titleY, contentWidth, TitleHeight);
                    parts.Title.TextAlign = ltr ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                }
                if (subtitleVisible)
                {
                    int subtitleX = ltr
                        ? leadingOccupied
                        : trailingOccupied - contentWidth;
                    parts.Subtitle.SetBounds(subtitleX, SubtitleTop, contentWidth, SubtitleHeight);
                    parts.Subtitle.TextAlign = ltr ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                }
                header.Height = HeaderHeight;
            }
            finally
            {
                // Layout resumes and the flag clears in finally, so an exception during layout
                // does not leave the panel suspended or locked against later relayouts.
                header.ResumeLayout(true);
                parts.Layouting = false;
            }
        }

        private static bool IsLeftToRight(Form form)
        {
            // A receipt form with its own presentation direction set overrides every other rule.
            return (form as ReceiptVoucherForm) is ReceiptVoucherForm receipt
                && receipt.ReceiptPresentationDirection.HasValue
                ? receipt.ReceiptPresentationDirection.Value
                : IsFormLeftToRight(form);
        }

        /// <summary>
        /// An explicit LTR form wins first, then an active English UI forces LTR even on an RTL
        /// form; only a form that inherits direction, or no form, falls back to the global
        /// direction.
        /// </summary>
        private static bool IsFormLeftToRight(Form form)
        {
            if (form != null && form.RightToLeft == RightToLeft.No)
            {
                return true;
            }
            if (UiLanguageCatalog.IsEnglishActive)
            {
                return true;
            }
            if (form != null && form.RightToLeft == RightToLeft.Yes)
            {
                return false;
            }
            return UiDirection.IsLeftToRight;
        }

        /// <summary>
        /// The panel background is filled first, then a one-pixel line in the border colour is
        /// drawn along the bottom row.
        /// </summary>
        private static void HeaderPaint(object sender, PaintEventArgs e)
        {
            Panel header = sender as Panel;
            if (header == null) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            using (var fill = new SolidBrush(header.BackColor))
                e.Graphics.FillRectangle(fill, header.ClientRectangle);
            // Subtle bottom hairline, no shadow.
            using (var pen = new Pen(UiTheme.Border))
                e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
        }
    }
}
