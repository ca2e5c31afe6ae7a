/*
 * Builds a message-box style dialog from a Form. The constructor splits a trailing support code
 * off the message, adds labels and one button per DialogResult, then sets captions, theme, text
 * direction and colours again before wiring a layout routine that re-entry cannot loop. Captions
 * are Arabic literals passed through Localize, which translates them only when the form runs left
 * to right. Layout runs once at construction, again on resize, button font changes and Load, and
 * Load also fits the window to the screen's working area. Closing by any path other than a listed
 * button yields the dismiss result.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class AppNotificationForm : Form
    {
        /// <summary>
        /// Result forced on any close that is not one of the listed buttons; its button is also
        /// bound to Escape as CancelButton.
        /// </summary>
        private readonly DialogResult dismissResult;
        /// <summary>
        /// Result of the button that gets initial focus and is bound to Enter as AcceptButton.
        /// </summary>
        private readonly DialogResult enterResult;
        /// <summary>
        /// Full message including any support code; copy text uses this, not the shortened body
        /// shown on screen.
        /// </summary>
        private readonly string originalMessage;
        /// <summary>
        /// True means captions are translated through UiLanguageCatalog and the layout flows left
        /// to right; false keeps the Arabic literals.
        /// </summary>
        private readonly bool leftToRight;
        /// <summary>
        /// Every clipboard write goes through this delegate, which defaults to Clipboard.SetText.
        /// </summary>
        private Action<string> copyTextWriter = Clipboard.SetText;
        /// <summary>
        /// Takes the text direction from whether English is the active UI language.
        /// </summary>
        internal AppNotificationForm(string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
            : this(message, caption, buttons, icon, defaultButton, UiLanguageCatalog.IsEnglishActive) { }

        internal AppNotificationForm(
            string message, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, bool forceLeftToRight)
        {
            leftToRight = forceLeftToRight;
            // A null message becomes empty so the regex match and the Length check below do not
            // throw.
            originalMessage = message ?? string.Empty;
            string body; string supportCode;
            bool hasSupportCode = TrySplitSupportCode(originalMessage, out body, out supportCode);
            Text = caption ?? string.Empty; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Starting size only; Load recomputes the height from the measured content.
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; ClientSize = new System.Drawing.Size(560, 300);

            Panel content = new Panel { Tag = "UiSurface", Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20) };
            Label title = new Label { Name = "notificationTitle", Text = Text, Dock = DockStyle.Top,
                AutoSize = true, MaximumSize = new System.Drawing.Size(500, 0),
                Padding = new Padding(0, 0, 0, 12), Font = AppFonts.Create(13, System.Drawing.FontStyle.Bold) };
            Label text = new Label { Name = "notificationMessage", Text = body, AutoSize = true,
                MaximumSize = new System.Drawing.Size(500, 0), Dock = DockStyle.Top };
            text.AccessibleName = body;
            Label supportCodeLabel = null;
            if (hasSupportCode)
            {
                supportCodeLabel = new Label { Name = "notificationSupportCode", Text = supportCode,
                    AutoSize = true, Dock = DockStyle.Top, MaximumSize = new System.Drawing.Size(500, 0),
                    Padding = new Padding(8, 4, 8, 8), BorderStyle = BorderStyle.FixedSingle,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft, RightToLeft = RightToLeft.No };
                content.Controls.Add(supportCodeLabel);
            }
            Label severity = new Label { Name = "notificationSeverity", Text = SeverityCaption(icon),
                Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6), Visible = icon != MessageBoxIcon.None };
            severity.AccessibleName = severity.Text;
            // With DockStyle.Top, later-added controls sit above earlier ones, so the stack reads
            // severity, title, message, then the support code label added earlier.
            content.Controls.Add(text); content.Controls.Add(title); content.Controls.Add(severity);

            FlowLayoutPanel actions = new FlowLayoutPanel { Name = "notificationActions", Tag = "UiSurface", Dock = DockStyle.Bottom, Height = 76, Padding = new Padding(12),
                FlowDirection = FlowDirection.RightToLeft, AutoScroll = true };
            DialogResult[] results = Results(buttons);
            dismissResult = AppNotifications.DismissResult(buttons);
            // MessageBoxDefaultButton values step by 256, so dividing gives a 0-based index,
            // clamped to the last button: Button3 with YesNo gives min(1, 2) = 1, selecting No.
            int selectedIndex = Math.Min(results.Length - 1, (int)defaultButton / 256);
            enterResult = results[Math.Max(0, selectedIndex)];
            Control selectedControl = null;
            foreach (DialogResult result in results)
            {
                DialogResult choice = result;
                AccessibleAntdButton button = new AccessibleAntdButton { Name = "notification" + result, Text = Caption(result), DialogResult = result };
                DesktopComponents.StyleOutlinedFooterAction(button, false);
                button.Size = new System.Drawing.Size(120, 44); button.AccessibleName = button.Text;
                // Sets the result and closes explicitly, so the choice is recorded even without
                // relying on the button's own DialogResult.
                button.Click += (sender, args) => { DialogResult = choice; Close(); };
                actions.Controls.Add(button);
                if (result == enterResult) { selectedControl = button; AcceptButton = button; }
                if (result == dismissResult) { CancelButton = button; }
            }
            AccessibleAntdButton copy = null;
            // A copy action is offered only for messages with a support code or longer than 160
            // characters; its DialogResult.None keeps it from closing the form.
            if (hasSupportCode || originalMessage.Length > 160)
            {
                copy = new AccessibleAntdButton { Name = "notificationCopy", Text = Localize("نسخ التفاصيل"),
                    Size = new System.Drawing.Size(120, 44), DialogResult = DialogResult.None };
                copy.AccessibleName = copy.Text;
                DesktopComponents.StyleOutlinedFooterAction(copy, false);
                Action copyDetails = () => CopyToClipboard(copy, BuildCopyText());
                copy.Click += (sender, args) => copyDetails();
                actions.Controls.Add(copy);
            }
            KeyPreview = true;
            // KeyPreview lets Ctrl+C reach the form from any focused child; it is handled only
            // when the copy button exists, and suppressed so children do not also react.
            KeyDown += (sender, args) => {
                if (copy != null && args.Control && args.KeyCode == Keys.C)
                {
                    args.Handled = args.SuppressKeyPress = true;
                    CopyToClipboard(copy, BuildCopyText());
                }
            };
            // The Fill panel is added before the Bottom panel, so the bottom strip docks first and
            // the content fills what remains.
            Controls.Add(content); Controls.Add(actions); UiTheme.UseDedicatedStatus(this);
            UiTheme.Apply(this);
            Text = title.Text = caption ?? string.Empty;
            AccessibleName = title.AccessibleName = Text;
            text.Text = body; text.AccessibleName = body;
            // Buttons were first created with raw Arabic captions; here each caption is passed
            // through Localize and the accessible name follows it.
            foreach (DialogResult result in results)
            {
                Control button = actions.Controls["notification" + result];
                button.Text = Localize(Caption(result));
                button.AccessibleName = button.Text;
            }
            if (copy != null) { copy.Text = Localize("نسخ التفاصيل"); copy.AccessibleName = copy.Text; }
            severity.Text = Localize(SeverityCaption(icon));
            severity.AccessibleName = severity.Text;
            UiDirection.Apply(this, leftToRight);
            if (supportCodeLabel != null)
            {
                // Reasserted after UiDirection.Apply so the code keeps reading left to right
                // whatever direction the rest of the form receives.
                supportCodeLabel.RightToLeft = RightToLeft.No;
                supportCodeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                supportCodeLabel.AccessibleName = Localize("رمز الدعم") + ": " + supportCode;
                supportCodeLabel.BackColor = UiTheme.SurfaceVariant; supportCodeLabel.ForeColor = UiTheme.Text;
                System.Drawing.Font codeFont = AppFonts.Create(11F, System.Drawing.FontStyle.Bold);
                supportCodeLabel.Font = codeFont;
                // The label owns this font and releases it when disposed.
                supportCodeLabel.Disposed += (sender, args) => codeFont.Dispose();
            }
            actions.RightToLeft = RightToLeft.No;
            // Button order follows the language direction through FlowDirection, with the panel's
            // own RightToLeft kept off.
            actions.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            title.ForeColor = UiTheme.Text; severity.ForeColor = icon == MessageBoxIcon.Error ? UiTheme.Danger : UiTheme.Text;
            severity.BackColor = icon == MessageBoxIcon.Warning ? UiTheme.WarningSurface : UiTheme.SurfaceVariant;
            // Guard flag: resizing buttons and the panel raises SizeChanged and FontChanged again,
            // which would otherwise re-enter layout.
            bool arranging = false;
            Action layout = () => {
                if (arranging) return; arranging = true;
                try {
                    // Text width is the panel's inner width minus a scrollbar's width, kept at
                    // least 1 so MaximumSize never becomes zero or negative.
                    int contentWidth = Math.Max(1, content.ClientSize.Width - content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
                    title.MaximumSize = text.MaximumSize = new System.Drawing.Size(contentWidth, 0);
                    if (supportCodeLabel != null) supportCodeLabel.MaximumSize = new System.Drawing.Size(contentWidth, 0);
                    int actionWidth = Math.Max(1, actions.ClientSize.Width - actions.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
                    int line = 0, lineHeight = 0, contentHeight = 0;
                    foreach (Control child in actions.Controls)
                    {
                        int width = TextRenderer.MeasureText(child.Text, child.Font, System.Drawing.Size.Empty,
                            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                        // The copy button is sized for the widest of its three captions, so its
                        // width stays put when its text changes after copying.
                        if (child == copy)
                            foreach (string state in new[] { Localize("نسخ التفاصيل"), Localize("تم النسخ"), Localize("تعذر النسخ") })
                                width = Math.Max(width, TextRenderer.MeasureText(state, child.Font, System.Drawing.Size.Empty,
                                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
                        // Width is text plus 32, at least 120 and at most the row width: a
                        // 100-pixel caption gives 132, a 60-pixel one gives 120.
                        child.Size = new System.Drawing.Size(Math.Min(Math.Max(120, width + 32), Math.Max(1, actionWidth - child.Margin.Horizontal)),
                            Math.Max(44, child.Font.Height + 20));
                        int advance = child.Width + child.Margin.Horizontal;
                        // Wraps only when the row already holds a button, so a single over-wide
                        // button still stays on the first row instead of producing an empty one.
                        if (line > 0 && line + advance > actionWidth) { contentHeight += lineHeight; line = 0; lineHeight = 0; }
                        line += advance; lineHeight = Math.Max(lineHeight, child.Height + child.Margin.Vertical);
                    }
                    actions.Height = actions.Padding.Vertical + contentHeight + lineHeight;
                } finally { arranging = false; }
            };
            actions.SizeChanged += (sender, args) => layout();
            foreach (Control button in actions.Controls) button.FontChanged += (sender, args) => layout();
            Resize += (sender, args) => layout();
            // Width is capped to the working area of the owner's screen (or this form's screen)
            // less 16 on each side, then layout reruns so text widths match the new size.
            Load += (sender, args) => {
                System.Drawing.Rectangle area = Owner == null
                    ? Screen.FromControl(this).WorkingArea
                    : Screen.FromControl(Owner).WorkingArea;
                int margin = 16, width = Math.Max(1, area.Width - margin * 2);
                Width = Math.Min(Width, width); layout();
                int messageHeight = TextRenderer.MeasureText(
                    text.Text, text.Font,
                    new System.Drawing.Size(Math.Max(1, text.MaximumSize.Width), int.MaxValue),
                    TextFormatFlags.WordBreak).Height;
                // Client height is the measured parts plus 12, clamped to 180..480: parts
                // totalling 150 give 180 and parts totalling 600 give 480.
                ClientSize = new System.Drawing.Size(ClientSize.Width,
                    Math.Max(180, Math.Min(480, messageHeight
                        + (supportCodeLabel == null ? 0 : supportCodeLabel.PreferredHeight)
                        + title.PreferredHeight + (icon == MessageBoxIcon.None ? 0 : severity.PreferredHeight)
                        + content.Padding.Vertical + actions.Height + 12)));
                // Final clamp keeps the whole window inside the working area's height less the
                // margins.
                Height = Math.Min(Height, Math.Max(1, area.Height - margin * 2)); layout();
            };
            layout();
            // Focus is set on Shown because the form must be visible before a child can take
            // focus.
            Shown += (sender, args) => { if (selectedControl != null) selectedControl.Focus(); };
            // Covers the title-bar close, Alt+F4 and any result not in the listed buttons.
            FormClosing += (sender, args) => {
                if (DialogResult == DialogResult.None || Array.IndexOf(results, DialogResult) < 0)
                    DialogResult = dismissResult;
            };
        }

        /// <summary>
        /// Unlisted MessageBoxButtons values, OK included, fall back to a single OK button.
        /// </summary>
        private static DialogResult[] Results(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                default: return new[] { DialogResult.OK };
            }
        }
        /// <summary>
        /// Caption, a blank line, then the unsplit original message.
        /// </summary>
        internal string BuildCopyText()
        {
            return Text + Environment.NewLine + Environment.NewLine + originalMessage;
        }
        /// <summary>
        /// Accepts an Arabic or English support-code label, an optional addressee phrase, an ASCII
        /// or full-width colon, then digits-digits-hex at the very end of the message.
        /// </summary>
        private static bool TrySplitSupportCode(string message, out string body, out string code)
        {
            body = message; code = null;
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                message,
                @"(?:رمز الدعم|support code)(?:\s+(?:إلى\s+مسؤول\s+النظام|to\s+(?:your\s+)?administrator))?\s*[:：]\s*(?<code>[0-9]{8}-[0-9]{6}-[a-f0-9]{8})\s*\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            System.Text.RegularExpressions.Group supportCode = match.Groups["code"];
            DateTime issuedAt;
            // The first 15 characters must form a real yyyyMMdd-HHmmss time; a code with an
            // impossible month or hour is left inside the body.
            if (!DateTime.TryParseExact(supportCode.Value.Substring(0, 15), "yyyyMMdd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out issuedAt))
                return false;
            // Body is everything before the label, trailing whitespace removed.
            code = supportCode.Value; body = message.Substring(0, match.Index).TrimEnd();
            return true;
        }
        /// <summary>
        /// Reports the outcome on the button itself; only clipboard access failures and calls from
        /// a thread that is not STA are caught, and any other exception propagates.
        /// </summary>
        private void CopyToClipboard(AccessibleAntdButton action, string value)
        {
            try
            {
                copyTextWriter(value);
                action.Text = Localize("تم النسخ"); action.ForeColor = UiTheme.Text;
            }
            catch (Exception exception) when (exception is ExternalException
                || exception is System.Threading.ThreadStateException)
            {
                action.Text = Localize("تعذر النسخ"); action.ForeColor = UiTheme.Danger;
            }
            // The accessible name stays the action's label while the description carries the
            // current outcome.
            action.AccessibleName = Localize("نسخ التفاصيل");
            action.AccessibleDescription = action.Text;
        }
        private string Localize(string arabic)
        {
            if (!leftToRight) return arabic;
            return UiLanguageCatalog.Translate(arabic);
        }
        /// <summary>
        /// Any result without its own case, OK included, gets the OK caption.
        /// </summary>
        private static string Caption(DialogResult result)
        {
            switch (result)
            {
                case DialogResult.Yes: return "نعم"; case DialogResult.No: return "لا";
                case DialogResult.Cancel: return "إلغاء"; case DialogResult.Retry: return "إعادة المحاولة";
                case DialogResult.Abort: return "إيقاف"; case DialogResult.Ignore: return "تجاهل"; default: return "موافق";
            }
        }
        /// <summary>
        /// Icons without a caption, None included, yield an empty string; the severity label is
        /// hidden only when the icon is None.
        /// </summary>
        private static string SeverityCaption(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return "خطأ"; case MessageBoxIcon.Warning: return "تحذير";
                case MessageBoxIcon.Question: return "تأكيد"; case MessageBoxIcon.Information: return "معلومة";
                default: return string.Empty;
            }
        }
    }
}
