/*
 * Builds a dialog that shows the interface-language choice (Arabic or English) and saves only
 * Arabic, through UiLanguageSettings.TrySave. The forceLeftToRight flag drives the whole
 * presentation. It turns right-to-left layout off, makes Present translate each Arabic string
 * through UiLanguageCatalog, and mirrors the manual positioning of radio buttons, captions and
 * footer buttons. The constructor builds the controls, runs the theme and direction passes, then
 * overrides colors and reruns layout, so later steps win over earlier ones. Preview mode disables
 * saving and shows a preview notice in place of the availability status.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AntdUI;
using Panel = System.Windows.Forms.Panel;
using WinButton = System.Windows.Forms.Button;

namespace telvitia
{
    internal sealed class LanguageSettingsForm : Form
    {
        /// <summary>
        /// The radio buttons carry no text. Their captions are separate labels placed beside them
        /// by LayoutLanguageRow, so each pair can be mirrored by hand.
        /// </summary>
        private readonly RadioButton arabicOption = new RadioButton { Name = "languageArabicOption" };
        private readonly RadioButton englishOption = new RadioButton { Name = "languageEnglishOption" };
        private readonly Label arabicCaption = new Label { Name = "languageArabicCaption" };
        private readonly Label englishCaption = new Label { Name = "languageEnglishCaption" };
        private readonly Label status = new Label { Name = "languageStatus" };
        private readonly AntdUI.Button saveButton = new AccessibleAntdButton { Name = "languageSaveButton" };
        private readonly AntdUI.Button closeButton = new AccessibleAntdButton { Name = "languageCloseButton" };
        /// <summary>
        /// Both flags are set once in the constructor. previewOnly blocks saving, and
        /// forceLeftToRight selects translated text and left-to-right placement.
        /// </summary>
        private readonly bool previewOnly;
        private readonly bool forceLeftToRight;
        private Label titleLabel, subtitleLabel;
        private Label descriptionLabel;

        internal bool PresentationLeftToRight { get { return forceLeftToRight; } }
        /// <summary>
        /// The default form is editable rather than a preview, and it is left-to-right exactly when
        /// UiLanguageCatalog reports English as active.
        /// </summary>
        internal LanguageSettingsForm()
            : this(false, UiLanguageCatalog.IsEnglishActive) { }
        internal LanguageSettingsForm(bool previewOnly, bool forceLeftToRight = false)
        {
            this.previewOnly = previewOnly;
            this.forceLeftToRight = forceLeftToRight;
            // The title is set here before BuildLayout and set again in ApplyDisplayLanguage.
            Text = Present("مركز اللغة");
            ClientSize = new Size(600, 390);
            MinimumSize = new Size(420, 310);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            // RightToLeftLayout mirrors the form only together with RightToLeft.Yes, so both are
            // switched from the same flag.
            RightToLeft = forceLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !forceLeftToRight;
            BuildLayout();
            UiTheme.Apply(this);
            // Runs after UiTheme.Apply, so the header, body and card colors chosen here replace
            // whatever the theme pass set.
            ApplyNeutralHeader();
            RefreshState();
            // ApplyDisplayLanguage runs after the direction pass, so the texts, alignments and
            // accessible names it sets are the ones that remain.
            UiDirection.Apply(this, forceLeftToRight);
            ApplyDisplayLanguage();
            // The footer panel and English card colors are reset again here, after the direction
            // and language passes.
            var actions = Controls.Find("languageActions", true).OfType<Panel>().FirstOrDefault();
            if (actions != null) actions.BackColor = UiTheme.Background;
            var englishRow = Controls.Find("languageEnglishRow", true).OfType<AntdUI.Panel>().FirstOrDefault();
            if (englishRow != null) englishRow.BackColor = UiTheme.Surface;
            DesktopComponents.StyleOutlinedFooterAction(saveButton, false);
            DesktopComponents.StyleOutlinedFooterAction(closeButton, false);
            englishCaption.ForeColor = UiTheme.MutedText;
            ConfigureActionDirection();
            // Must follow RefreshState, because in preview it replaces the availability message
            // with the preview notice.
            ApplyPreviewMode();
            AcceptButton = saveButton;
            CancelButton = closeButton;
            closeButton.DialogResult = DialogResult.Cancel;
            // Every resize re-measures the wrapped labels and repositions the hand-placed
            // controls.
            Resize += (sender, args) => RefreshMeasuredLayout();
            RefreshMeasuredLayout();
            if (previewOnly)
            {
                // In preview, a top-level control named __UiStatusStrip is disposed if one is
                // present.
                var notifications = Controls["__UiStatusStrip"];
                if (notifications != null) notifications.Dispose();
            }
        }
        /// <summary>
        /// Creates the header, the scrollable body and the footer, and wires their events. Docked
        /// controls are added in reverse of their visual order, because WinForms docks the
        /// last-added control first. As a result the title sits above the subtitle, and the body
        /// stacks description, Arabic row, English row and status from the top. The header and
        /// footer are also placed before the body fills the remaining space.
        /// </summary>
        private void BuildLayout()
        {
            var header = new Panel { Name = "languageHeader", Tag = "UiSurface", Dock = DockStyle.Top, Height = 92, Padding = new Padding(22, 12, 22, 10) };
            titleLabel = new Label { Name = "languageTitle", Dock = DockStyle.Top, Height = 38, Text = Present("لغة الواجهة"), TextAlign = ReadingAlignment(), Font = AppFonts.Create(16, FontStyle.Bold) };
            subtitleLabel = new Label { Name = "languageSubtitle", Dock = DockStyle.Fill, Text = Present("اختر لغة الواجهة المتاحة."), TextAlign = ReadingAlignment() };
            header.Controls.Add(subtitleLabel); header.Controls.Add(titleLabel);

            var body = new AntdUI.Panel { Name = "languageBody", Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(28, 12, 28, 12), BackColor = UiTheme.Surface };
            descriptionLabel = new Label { Name = "languageDescription", Dock = DockStyle.Top, Height = 46, Text = Present("العربية هي لغة الواجهة الافتراضية."), TextAlign = ReadingAlignment(), AccessibleName = Present("وصف لغة الواجهة") };
            var arabicRow = DesktopComponents.Card("languageArabicRow"); arabicRow.Dock = DockStyle.Top; arabicRow.Height = 64; arabicRow.Padding = new Padding(12, 10, 12, 10);
            arabicOption.Height = 44; arabicOption.Width = 24; arabicOption.Text = string.Empty; arabicOption.AccessibleName = Present("اختيار اللغة العربية");
            arabicCaption.Text = Present("العربية (الافتراضية)"); arabicCaption.Height = 44; arabicCaption.TextAlign = ReadingAlignment(); arabicCaption.AccessibleName = Present("العربية هي اللغة الافتراضية");
            arabicRow.Controls.Add(arabicOption); arabicRow.Controls.Add(arabicCaption);
            arabicRow.Resize += (sender, args) => LayoutLanguageRow(arabicRow, arabicOption, arabicCaption);
            var englishRow = DesktopComponents.Card("languageEnglishRow"); englishRow.Dock = DockStyle.Top; englishRow.Height = 64; englishRow.Padding = new Padding(12, 10, 12, 10);
            // English can be picked only when UiLanguageSettings reports it as available.
            englishOption.Height = 44; englishOption.Width = 24; englishOption.Text = string.Empty; englishOption.AccessibleName = Present("اختيار اللغة الإنجليزية"); englishOption.AccessibleDescription = Present("لا يمكن تفعيل الإنجليزية قبل اكتمال ترجمة الشاشات والتحقق منها."); englishOption.Enabled = UiLanguageSettings.IsEnglishAvailable;
            englishCaption.Text = Present("English — قيد الإعداد"); englishCaption.Height = 44; englishCaption.TextAlign = ReadingAlignment(); englishCaption.AccessibleName = Present("الإنجليزية قيد الإعداد");
            englishRow.Controls.Add(englishOption); englishRow.Controls.Add(englishCaption);
            englishRow.Resize += (sender, args) => LayoutEnglishRow(englishRow);
            status.Dock = DockStyle.Top; status.Height = 48; status.Padding = new Padding(8); status.TextAlign = ReadingAlignment(); status.AccessibleName = Present("حالة توفر اللغة");
            var actions = new Panel { Name = "languageActions", Dock = DockStyle.Bottom, Height = 66, BackColor = UiTheme.Background };
            saveButton.Size = new Size(118, 44); saveButton.Text = Present("حفظ"); saveButton.AccessibleName = Present("حفظ إعداد لغة الواجهة");
            saveButton.IconSvg = OutlinedIcons.Svg(AppIcon.Save, true); saveButton.IconSize = new Size(18, 18);
            saveButton.Click += SaveButton_Click;
            closeButton.Size = new Size(118, 44); closeButton.Text = Present("إغلاق"); closeButton.AccessibleName = Present("إغلاق مركز اللغة");
            closeButton.IconSvg = OutlinedIcons.Svg(AppIcon.Close, true); closeButton.IconSize = new Size(18, 18);
            // Close and Escape both end the dialog with Cancel; Save is the only path to OK.
            closeButton.Click += (sender, args) => { DialogResult = DialogResult.Cancel; Close(); };
            actions.Controls.Add(saveButton); actions.Controls.Add(closeButton);
            body.Controls.Add(status); body.Controls.Add(englishRow); body.Controls.Add(arabicRow); body.Controls.Add(descriptionLabel);
            Controls.Add(body); Controls.Add(actions); Controls.Add(header);
            UiTheme.ApplyDialogHeader(header, titleLabel, subtitleLabel, null);
            UiTheme.ApplyInfoLabels(new[] { status });
            AntdThemeAdapter.Apply(body);
            DesktopComponents.StyleOutlinedFooterAction(saveButton, false);
            DesktopComponents.StyleOutlinedFooterAction(closeButton, false);
            actions.Resize += (sender, args) => LayoutActions(actions);
            // KeyPreview lets the form see Escape even when a child control has focus.
            KeyPreview = true;
            KeyDown += (sender, args) => { if (args.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            // First placement at the current sizes; the Resize handlers keep the positions up to
            // date afterwards.
            LayoutActions(actions); LayoutLanguageRow(arabicRow, arabicOption, arabicCaption); LayoutEnglishRow(englishRow);
        }
        private void ApplyNeutralHeader()
        {
            // Uses First, so every named control must already exist from BuildLayout; a missing
            // one throws.
            Controls.Find("languageHeader", true).OfType<Panel>().First().BackColor = UiTheme.Background;
            var title = Controls.Find("languageTitle", true).OfType<Label>().First();
            var subtitle = Controls.Find("languageSubtitle", true).OfType<Label>().First();
            title.BackColor = UiTheme.Background; title.ForeColor = UiTheme.Text;
            subtitle.BackColor = UiTheme.Background; subtitle.ForeColor = UiTheme.MutedText;
            var body = Controls.Find("languageBody", true).OfType<AntdUI.Panel>().First(); body.BackColor = UiTheme.Surface;
            AntdThemeAdapter.Apply(body);
            Color cardSurface = UiTheme.Surface;
            descriptionLabel.BackColor = cardSurface; descriptionLabel.ForeColor = UiTheme.Text;
            Controls.Find("languageArabicRow", true).OfType<AntdUI.Panel>().First().BackColor = cardSurface;
            arabicCaption.BackColor = cardSurface; arabicCaption.ForeColor = UiTheme.Text;
            Controls.Find("languageEnglishRow", true).OfType<AntdUI.Panel>().First().BackColor = cardSurface;
            englishCaption.BackColor = cardSurface;
        }
        /// <summary>
        /// Places the radio 12 px from the reading-start edge and gives the caption the remaining
        /// width. Example with a 500 px row and a 24 px radio: right-to-left puts the radio at x
        /// 464 and the caption at x 12 with width 444, ending 8 px before the radio. Left-to-right
        /// puts the radio at 12 and the caption at 44.
        /// </summary>
        private void LayoutLanguageRow(Control row, RadioButton option, Label caption)
        {
            option.Location = new Point(forceLeftToRight ? 12 : row.ClientSize.Width - 12 - option.Width, 10);
            caption.SetBounds(forceLeftToRight ? option.Right + 8 : 12, 10, Math.Max(0, row.ClientSize.Width - 24 - option.Width - 8), 44);
        }
        private void LayoutEnglishRow(Control englishRow)
        {
            LayoutLanguageRow(englishRow, englishOption, englishCaption);
        }
        /// <summary>
        /// Places Save 28 px from the reading-start edge and Close 12 px beyond it. With a 600 px
        /// footer, right-to-left gives Save x 454 and Close x 324; left-to-right gives Save 28 and
        /// Close 158.
        /// </summary>
        private void LayoutActions(Panel actions)
        {
            int saveX = forceLeftToRight ? 28 : actions.ClientSize.Width - 28 - saveButton.Width;
            saveButton.Location = new Point(saveX, 11);
            closeButton.Location = new Point(forceLeftToRight ? saveButton.Right + 12 : saveButton.Left - 12 - closeButton.Width, 11);
        }
        /// <summary>
        /// Grows the description and status labels to fit their wrapped text, never below 46 and 48
        /// px. The width is the body's client width minus its padding and a further 18 px. A 600 px
        /// body with 28 px side padding gives 526, and the status is measured at 510 after its own
        /// 8 px padding on each side.
        /// </summary>
        private void RefreshMeasuredLayout()
        {
            var header = Controls.Find("languageHeader", true).OfType<Panel>().FirstOrDefault();
            if (header == null) return;
            ScreenChrome.Relayout(header);
            var body = Controls.Find("languageBody", true).OfType<AntdUI.Panel>().First();
            int width = Math.Max(1, body.ClientSize.Width - body.Padding.Horizontal - 18);
            descriptionLabel.Height = Math.Max(46, TextRenderer.MeasureText(descriptionLabel.Text, descriptionLabel.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height + 8);
            status.Height = Math.Max(48, TextRenderer.MeasureText(status.Text, status.Font, new Size(Math.Max(1, width - status.Padding.Horizontal), int.MaxValue), TextFormatFlags.WordBreak).Height + status.Padding.Vertical + 8);
            // Accessible names follow the current title texts, and the hand-placed controls are
            // repositioned for the new size.
            titleLabel.AccessibleName = titleLabel.Text; subtitleLabel.AccessibleName = subtitleLabel.Text; ConfigureActionDirection();
        }
        private void RefreshState()
        {
            // English counts as selected only when it is available and the stored value is
            // "English", ignoring case. In every other case, including unavailable English, Arabic
            // is checked.
            bool english = UiLanguageSettings.IsEnglishAvailable && string.Equals(UiLanguageSettings.Load(), "English", StringComparison.OrdinalIgnoreCase);
            arabicOption.Checked = !english; englishOption.Checked = english;
            // Available English passes true to SetStatus. Otherwise null is passed along with the
            // Arabic-only message.
            SetLanguageStatus(UiLanguageSettings.IsEnglishAvailable
                ? Present("التغيير يطبّق بعد إعادة تشغيل النظام.")
                : Present("الإنجليزية قيد الإعداد؛ العربية هي اللغة المتاحة حاليًا."),
                UiLanguageSettings.IsEnglishAvailable ? true : (bool?)null);
        }
        /// <summary>
        /// Re-places the footer buttons and both language rows. Each lookup is null-guarded, so
        /// this can run during any relayout.
        /// </summary>
        private void ConfigureActionDirection()
        {
            var actions = Controls.Find("languageActions", true).OfType<Panel>().FirstOrDefault();
            if (actions == null) return;
            LayoutActions(actions);
            var englishRow = Controls.Find("languageEnglishRow", true).OfType<AntdUI.Panel>().FirstOrDefault();
            if (englishRow != null) LayoutEnglishRow(englishRow);
            var arabicRow = Controls.Find("languageArabicRow", true).OfType<AntdUI.Panel>().FirstOrDefault();
            if (arabicRow != null) LayoutLanguageRow(arabicRow, arabicOption, arabicCaption);
        }
        private void ApplyPreviewMode()
        {
            if (!previewOnly) return;
            // The button is disabled and SaveButton_Click also returns early, so preview never
            // writes the setting.
            saveButton.Enabled = false;
            saveButton.AccessibleDescription = Present("الحفظ معطل في المعاينة؛ لا تتغير لغة المستخدم المحفوظة.");
            SetLanguageStatus(Present("معاينة فقط: لن تتغير اللغة المحفوظة."), null);
        }
        private void SetLanguageStatus(string message, bool? availabilityStatus)
        {
            status.Text = message ?? string.Empty;
            // The status text is folded into the accessible name, so assistive tools announce it
            // together with the label.
            status.AccessibleName = Present("حالة توفر اللغة") + ": " + status.Text;
            UiTheme.SetStatus(status, status.Text, availabilityStatus);
            // The background is reset to the card surface after SetStatus.
            status.BackColor = UiTheme.Surface;
        }
        private void SaveButton_Click(object sender, EventArgs e)
        {
            if (previewOnly) return;
            // Only Arabic can be stored. An English selection is refused the same way as a failed
            // TrySave: a warning is shown and the dialog stays open.
            if (!arabicOption.Checked || !UiLanguageSettings.TrySave("Arabic"))
            {
                AppNotifications.Show(this, Present("تعذر حفظ تفضيل اللغة. بقي الإعداد السابق؛ أعد المحاولة."), Present("مركز اللغة"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, forceLeftToRight);
                return;
            }
            // Success closes with OK, so the caller can tell a saved change from Cancel.
            DialogResult = DialogResult.OK;
            Close();
        }

        private string Present(string arabic)
        {
            // Texts are written in Arabic in the code; the left-to-right form shows the catalog
            // translation instead.
            return forceLeftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;
        }

        private ContentAlignment ReadingAlignment()
        {
            // Labels align to the reading-start side: left for left-to-right, right otherwise.
            return forceLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
        }

        private void ApplyDisplayLanguage()
        {
            Text = Present("مركز اللغة");
            titleLabel.Text = Present("لغة الواجهة");
            subtitleLabel.Text = Present("اختر لغة الواجهة المتاحة.");
            descriptionLabel.Text = Present("العربية هي لغة الواجهة الافتراضية.");
            arabicCaption.Text = Present("العربية (الافتراضية)");
            englishCaption.Text = Present("English — قيد الإعداد");
            saveButton.Text = Present("حفظ");
            closeButton.Text = Present("إغلاق");

            // One chained assignment gives all six labels the same alignment.
            titleLabel.TextAlign = subtitleLabel.TextAlign = descriptionLabel.TextAlign
                = arabicCaption.TextAlign = englishCaption.TextAlign = status.TextAlign = ReadingAlignment();

            descriptionLabel.AccessibleName = Present("وصف لغة الواجهة");
            arabicOption.AccessibleName = Present("اختيار اللغة العربية");
            arabicCaption.AccessibleName = Present("العربية هي اللغة الافتراضية");
            englishOption.AccessibleName = Present("اختيار اللغة الإنجليزية");
            englishOption.AccessibleDescription = Present("لا يمكن تفعيل الإنجليزية قبل اكتمال ترجمة الشاشات والتحقق منها.");
            englishCaption.AccessibleName = Present("الإنجليزية قيد الإعداد");
            saveButton.AccessibleName = Present("حفظ إعداد لغة الواجهة");
            closeButton.AccessibleName = Present("إغلاق مركز اللغة");
        }
    }
}
