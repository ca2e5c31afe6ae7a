/*
 * Shows a modal dialog that asks for a report template name, with a header holding a title and a
 * subtitle, a card holding one text box, and a footer with save and cancel buttons. The
 * constructor builds and docks the controls, then calls ApplyPresentation, which sets every
 * visible and accessible text through Localize and applies direction and theme. ApplyPresentation
 * can be called again to switch direction. Save, by button or Enter, trims the text and closes
 * with OK only when it is non-empty, and cancel or Escape closes with Cancel. TryGetName shows the
 * dialog and hands back the trimmed name on OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class ReportTemplateNameDialog : Form
    {
        /// <summary>
        /// This is the box whose text TryGetName returns, after SaveTemplate has trimmed it.
        /// </summary>
        private readonly TextBox nameBox = new TextBox { Name = "reportTemplateName" };
        private readonly AntdUI.Panel nameFrame;
        private readonly Panel header = new Panel { Name = "reportTemplateHeader" };
        private readonly AntdUI.Panel body = DesktopComponents.Card("reportTemplateBody");
        private readonly Label title = new Label { Name = "reportTemplateTitle" };
        private readonly Label subtitle = new Label { Name = "reportTemplateSubtitle" };
        private readonly Label nameLabel = new Label { Name = "reportTemplateNameLabel" };
        private readonly FlowLayoutPanel actions = new FlowLayoutPanel
        {
            Name = "reportTemplateActions"
        };
        private readonly AntdUI.Button save;
        private readonly AntdUI.Button close;
        private readonly string reportTitle;
        /// <summary>
        /// This field is read by Localize and by the TextChanged handler, so a later
        /// ApplyPresentation call changes both future text and typing direction.
        /// </summary>
        private bool leftToRight;

        internal bool PresentationLeftToRight => leftToRight;

        /// <summary>
        /// Takes its direction from the application's current UiDirection setting.
        /// </summary>
        internal ReportTemplateNameDialog(string reportTitle)
            : this(reportTitle, UiDirection.IsLeftToRight)
        {
        }

        internal ReportTemplateNameDialog(string reportTitle, bool useLeftToRight)
        {
            // A null title is stored as empty, and ApplyPresentation appends this field to the
            // header title.
            this.reportTitle = reportTitle ?? string.Empty;
            leftToRight = useLeftToRight;
            // nameFrame is readonly, so it has to be created here before it is docked below and
            // styled in ApplyPresentation.
            nameFrame = DesktopComponents.NativeTextFrame(nameBox, "reportTemplateNameFrame", false);
            // Reapplies content direction on every edit, using the current leftToRight field
            // rather than the constructor argument.
            nameBox.TextChanged += (sender, args) => UiDirection.ApplyContentDirection(nameBox, leftToRight);
            Text = "حفظ قالب التقرير";
            ClientSize = new Size(460, 300);
            MinimumSize = new Size(400, 320);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            // Right-to-left layout is only the starting state, because ApplyPresentation at the
            // end of the constructor passes the chosen direction to UiDirection.Apply.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            // Footer must be docked before the body fill, otherwise the card may
            // cover the entire client area and hide the primary actions.
            header.Dock = DockStyle.Top;
            // This is a starting value that LayoutHeader replaces with a height measured from the
            // wrapped subtitle.
            header.Height = 72;
            header.Padding = new Padding(20, 10, 20, 8);
            title.Dock = DockStyle.Top;
            title.Height = 30;
            // This text is provisional, since ApplyPresentation rebuilds the title text from the
            // field.
            title.Text = Localize("حفظ قالب: ") + reportTitle;
            title.AutoEllipsis = true;
            title.TextAlign = ContentAlignment.MiddleRight;
            title.Font = AppFonts.Create(13f, FontStyle.Bold);
            subtitle.Dock = DockStyle.Fill;
            subtitle.Text = Localize("يحفظ هذا القالب الفلاتر والخيارات فقط، وليس بيانات التقرير.");
            subtitle.TextAlign = ContentAlignment.MiddleRight;
            header.Controls.Add(subtitle);
            header.Controls.Add(title);

            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(24, 12, 24, 12);
            body.BackColor = UiTheme.Surface;
            nameLabel.Dock = DockStyle.Top;
            nameLabel.Height = 26;
            nameLabel.Text = Localize("اسم القالب");
            nameLabel.TextAlign = ContentAlignment.MiddleRight;
            nameLabel.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            nameFrame.Dock = DockStyle.Top;
            // The 60-character cap equals MaxTemplateNameLength in ReportTemplateStore, so
            // Normalize never rejects a typed name for being too long.
            nameBox.MaxLength = 60;
            nameBox.AccessibleName = "اسم قالب التقرير";

            actions.Tag = "UiSurface";
            actions.Dock = DockStyle.Bottom;
            actions.Height = 68;
            actions.WrapContents = false;
            actions.Padding = new Padding(20, 10, 20, 8);
            save = DesktopComponents.Action("saveReportTemplate", "حفظ", AppIcon.Save, false);
            close = DesktopComponents.Action("cancelReportTemplate", "إلغاء", AppIcon.Close, false);
            // Both footer buttons get the same fixed size.
            close.Size = save.Size = new Size(118, 44);
            save.Click += (sender, args) => SaveTemplate();
            close.Click += (sender, args) =>
            {
                // DialogResult is set before Close so ShowDialog returns Cancel and TryGetName
                // reports no name.
                DialogResult = DialogResult.Cancel;
                Close();
            };
            actions.Controls.Add(save);
            actions.Controls.Add(close);

            // Both children dock Top, and the control added last docks first, so nameLabel ends up
            // above the text frame.
            body.Controls.Add(nameFrame);
            body.Controls.Add(nameLabel);
            // header and actions are added after body, so they dock first and body fills only the
            // space left between them.
            Controls.Add(body);
            Controls.Add(actions);
            Controls.Add(header);
            // KeyPreview lets the form handle Enter and Escape before the focused text box or
            // button sees them.
            KeyPreview = true;
            KeyDown += (sender, args) =>
            {
                // Enter goes through SaveTemplate, so an empty name shows the warning instead of
                // closing, and SuppressKeyPress keeps the key out of the text box.
                if (args.KeyCode == Keys.Return)
                {
                    SaveTemplate();
                    args.Handled = args.SuppressKeyPress = true;
                }
                else if (args.KeyCode == Keys.Escape)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                    args.Handled = args.SuppressKeyPress = true;
                }
            };
            // The theme is applied before ApplyPresentation, which then overrides the header and
            // card colours.
            UiTheme.Apply(this);
            UiTheme.ApplyTo(nameBox);
            ApplyPresentation(leftToRight);
            // Header height depends on client width because the subtitle wraps, so it is measured
            // again on every resize.
            Resize += (sender, args) => LayoutHeader();
        }

        /// <summary>
        /// Arabic text is the lookup key, and it is translated only in left-to-right mode.
        /// </summary>
        private string Localize(string arabicText)
        {
            return leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        /// <summary>
        /// Resets every caption, accessible name, direction and style for the given direction, and
        /// ends by measuring the header again.
        /// </summary>
        internal void ApplyPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            Text = Localize("حفظ قالب التقرير");
            title.Text = Localize("حفظ قالب") + ": " + reportTitle;
            subtitle.Text = Localize("يحفظ هذا القالب الفلاتر والخيارات فقط، وليس بيانات التقرير.");
            nameLabel.Text = Localize("اسم القالب");
            nameBox.AccessibleName = Localize("اسم قالب التقرير");
            header.AccessibleName = Text;
            body.AccessibleName = nameFrame.AccessibleName = nameBox.AccessibleName;
            actions.AccessibleName = Localize("إجراءات التقرير");
            save.Text = Localize("حفظ");
            save.AccessibleName = Localize("حفظ قالب التقرير");
            close.Text = Localize("إلغاء");
            close.AccessibleName = Localize("إلغاء حفظ قالب التقرير");
            UiDirection.Apply(this, leftToRight);
            UiTheme.ApplyStatusStripPresentation(this, leftToRight);
            UiDirection.ApplyContentDirection(nameBox, leftToRight);
            // RightToLeft is pinned to No and the flow is chosen explicitly, so save sits first on
            // the left in left-to-right mode and first on the right otherwise.
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            UiTheme.ApplyDialogHeader(header, title, subtitle, null);
            // Header colours are set after ApplyDialogHeader so these values are the ones that
            // stay.
            header.BackColor = UiTheme.Background;
            title.ForeColor = UiTheme.Text;
            subtitle.ForeColor = UiTheme.MutedText;
            AntdThemeAdapter.Apply(body);
            body.Shadow = 0;
            DesktopComponents.StyleNativeTextFrame(nameFrame, nameBox);
            DesktopComponents.StyleOutlinedFooterAction(save, false);
            DesktopComponents.StyleOutlinedFooterAction(close, false);
            LayoutHeader();
        }

        /// <summary>
        /// Sizes the header to fit the subtitle, because the subtitle wraps. For example, with a
        /// client width of 460 and horizontal padding of 40, the text is measured at width 420. The
        /// height then becomes 18 for vertical padding, plus 42 for the title, plus the measured
        /// subtitle height.
        /// </summary>
        private void LayoutHeader()
        {
            title.Height = 42;
            // Math.Max keeps the measuring width at 1 or more when the client area is narrower
            // than the padding.
            int width = Math.Max(1, ClientSize.Width - header.Padding.Horizontal);
            int subtitleHeight = TextRenderer.MeasureText(subtitle.Text, subtitle.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            header.Height = header.Padding.Vertical + title.Height + subtitleHeight;
        }

        private void SaveTemplate()
        {
            // The box is trimmed in place, so the name TryGetName returns is exactly the one that
            // was checked.
            nameBox.Text = (nameBox.Text ?? string.Empty).Trim();
            if (nameBox.Text.Length == 0)
            {
                // On an empty name the dialog stays open and focus goes back to the box.
                AppNotifications.Show(this, Localize("أدخل اسمًا للقالب."), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                nameBox.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        internal static bool TryGetName(IWin32Window owner, string reportTitle, out string name)
        {
            return TryGetName(owner, reportTitle, out name, UiDirection.IsLeftToRight);
        }

        internal static bool TryGetName(IWin32Window owner, string reportTitle, out string name, bool leftToRight)
        {
            // The using block disposes the dialog, so the name is read inside it before disposal.
            using (var dialog = new ReportTemplateNameDialog(reportTitle, leftToRight))
            {
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                {
                    name = dialog.nameBox.Text;
                    return true;
                }
            }
            // Closing any other way, by Cancel, Escape or the window frame, yields a null name and
            // false.
            name = null;
            return false;
        }
    }
}
