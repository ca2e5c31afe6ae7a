/*
 * Builds a dialog with two radio buttons that choose whether new screens open maximized or
 * centred. It loads the current choice from ScreenModeSettings.LoadOpeningPreference. On Save it
 * hands the maximized flag to an injected save delegate and shows that delegate's true or false
 * result in a status label. Every visible and accessible text passes through Present, which keeps
 * the Arabic literal or translates it in the left-to-right presentation. In preview mode Save is
 * disabled and its handler returns early, so nothing is written. Saving never closes the dialog;
 * the Close button, the Cancel button or Escape end it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Lets the user choose whether new screens open centered or maximized.
    /// </summary>
    internal class AccessibilitySettingsForm : Form
    {
        /// <summary>
        /// When true, the dialog is display-only: Save is disabled and its click handler returns
        /// before the delegate is called.
        /// </summary>
        private readonly bool previewOnly;
        /// <summary>
        /// Doubles as the language switch: true makes Present translate every text and lays the
        /// dialog out left-to-right.
        /// </summary>
        private readonly bool presentationLeftToRight;
        /// <summary>
        /// Receives true for maximized and false for centred, and returns whether the value was
        /// stored; it is never null after construction.
        /// </summary>
        private readonly Func<bool, bool> saveOpeningPreference;
        internal bool PresentationLeftToRight
        {
            get { return presentationLeftToRight; }
        }

        /// <summary>
        /// Editable dialog whose direction follows the active UI language and which saves through
        /// ScreenModeSettings.
        /// </summary>
        internal AccessibilitySettingsForm()
            : this(
                false,
                UiLanguageCatalog.IsEnglishActive)
        { }

        /// <summary>
        /// Uses the real settings store; the three-argument constructor accepts any other save
        /// delegate.
        /// </summary>
        internal AccessibilitySettingsForm(bool previewOnly, bool presentationLeftToRight)
            : this(
                previewOnly,
                presentationLeftToRight,
                ScreenModeSettings.TrySaveOpeningPreference)
        { }

        /// <summary>
        /// Field initializers run before any constructor body, so both radio buttons and the status
        /// label already exist when the constructor sets their text.
        /// </summary>
        private readonly RadioButton centered = new RadioButton
        {
            Name = "openCentered", AutoSize = true
        };
        private readonly RadioButton maximized = new RadioButton
        {
            Name = "openMaximized", AutoSize = true
        };
        private readonly Label status = new Label
        {
            Name = "accessibilityStatus", AutoSize = true, Dock = DockStyle.Top
        };

        internal AccessibilitySettingsForm(
            bool previewOnly,
            bool presentationLeftToRight,
            Func<bool, bool> saveOpeningPreference)
        {
            this.previewOnly = previewOnly;
            this.presentationLeftToRight = presentationLeftToRight;
            // A null delegate is rejected here rather than failing on the first Save click.
            this.saveOpeningPreference = saveOpeningPreference
                ?? throw new ArgumentNullException(
                    nameof(saveOpeningPreference));
            // Text is read back below as the accessible name of the title label, the body and the
            // action panel, so it must be set before them.
            Text = Present("تسهيلات الاستخدام الافتراضية");
            ClientSize = new Size(620, 360);
            MinimumSize = new Size(360, 300);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;

            var body = new FlowLayoutPanel
            {
                Name = "accessibilityBody",
                Tag = "UiSurface",
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(24)
            };
            body.Controls.Add(new Label
            {
                Name = "accessibilityTitle",
                AccessibleName = Text,
                Text = Text,
                AutoSize = true,
                Font = AppFonts.Create(
                    14f, FontStyle.Bold),
            });
            body.Controls.Add(new Label
            {
                Name = "accessibilityHint",
                Text = Present("اختر طريقة فتح الشاشات الجديدة."),
                AccessibleName = Present("اختر طريقة فتح الشاشات الجديدة."),
                AutoSize = true,
                Margin = new Padding(3, 12, 3, 12)
            });
            centered.Text = Present("فتح في وسط الصفحة");
            maximized.Text = Present("فتح كامل");
            centered.AccessibleName = centered.Text;
            maximized.AccessibleName = maximized.Text;
            maximized.Padding = centered.Padding =
                new Padding(4, 10, 4, 10);
            body.Controls.Add(centered);
            body.Controls.Add(maximized);
            status.Text = Present("يطبق الاختيار عند فتح الشاشات؛ تبقى الحوارات الصغيرة بحجمها المناسب.");
            status.Margin = new Padding(3, 14, 3, 3);
            body.Controls.Add(status);

            var actions = new FlowLayoutPanel
            {
                Name = "accessibilityActions",
                AccessibleName = Text,
                Tag = "UiSurface",
                Dock = DockStyle.Bottom,
                Height = 76,
                Padding = new Padding(12),
                FlowDirection = FlowDirection.RightToLeft
            };
            var save = DesktopComponents.Action(
                "saveAccessibility",
                Present("حفظ"),
                AppIcon.Save,
                primary: false);
            var close = DesktopComponents.Action(
                "closeAccessibility",
                Present("إغلاق"),
                AppIcon.Close,
                primary: false);
            close.Size = save.Size = new Size(120, 44);
            save.AccessibleName = Present("حفظ تسهيلات الاستخدام الافتراضية");
            close.AccessibleName = Present("إغلاق دون حفظ");
            // A delegate exception is logged and reported as a failed save, so the dialog stays
            // open and shows the retry message.
            save.Click += (sender, args) =>
            {
                if (this.previewOnly)
                {
                    return;
                }
                bool saved;
                try
                {
                    saved = this.saveOpeningPreference(
                        maximized.Checked);
                }
                catch (Exception ex)
                {
                    AppDiagnostics.Log(
                        "AccessibilitySettingsSave",
                        ex);
                    saved = false;
                }
                SetSaveStatus(
                    saved
                        ? "تم الحفظ؛ سيطبق الاختيار عند فتح الشاشة التالية."
                        : "تعذر تأكيد حفظ الإعداد؛ حاول مرة أخرى.",
                    saved);
            };
            close.Click += (sender, args) => Close();
            AcceptButton = save;
            CancelButton = close;
            // With CancelButton set, a Cancel result lets a modal ShowDialog end when the user
            // presses Close or Escape.
            close.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(save);
            actions.Controls.Add(close);

            Controls.Add(body);
            Controls.Add(actions);
            UiTheme.UseDedicatedStatus(this);
            UiTheme.Apply(this);
            // Direction is applied after theming. The action row is then forced back to
            // RightToLeft.No with an explicit flow direction, so button order depends only on
            // presentationLeftToRight: Save sits leftmost in the left-to-right layout and
            // rightmost otherwise.
            UiDirection.Apply(this, presentationLeftToRight);
            body.AccessibleName = Text;
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = presentationLeftToRight
                ? FlowDirection.LeftToRight
                : FlowDirection.RightToLeft;
            save.Enabled = !previewOnly;
            // Passes no success value here, unlike the true or false given after a save attempt.
            SetSaveStatus(
                "يطبق الاختيار عند فتح الشاشات؛ تبقى الحوارات الصغيرة بحجمها المناسب.",
                null);
            // The stored flag means maximized, so centred is its negation and exactly one button
            // ends up checked.
            centered.Checked = !ScreenModeSettings
                .LoadOpeningPreference();
            maximized.Checked = !centered.Checked;

            // Caps each child's width so auto-sized labels wrap inside the scrolling body instead
            // of widening it; a height of 0 leaves height unbounded. For a 620-pixel body with
            // 24-pixel padding on each side and a 17-pixel scroll bar, the width is 620 - 48 - 17
            // - 12 = 543; Math.Max keeps it at least 1 on a very narrow body.
            Action layoutBody = () =>
            {
                int width = Math.Max(
                    1,
                    body.ClientSize.Width
                        - body.Padding.Horizontal
                        - SystemInformation.VerticalScrollBarWidth
                        - 12);
                foreach (Control control in body.Controls)
                {
                    control.MaximumSize = new Size(width, 0);
                }
            };
            body.Resize += (sender, args) => layoutBody();
            layoutBody();
            // KeyPreview lets the form see Escape before the focused control does; marking the key
            // handled keeps it from reaching that control.
            KeyPreview = true;
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    Close();
                }
            };
        }

        /// <summary>
        /// Only the left-to-right presentation translates; otherwise the Arabic literal is shown as
        /// written, and it also serves as the lookup text for the catalog.
        /// </summary>
        private string Present(string message)
        {
            if (!presentationLeftToRight)
            {
                return message;
            }
            return UiLanguageCatalog.Translate(message);
        }

        /// <summary>
        /// Mirrors the themed label text into its accessible name so screen readers announce each
        /// outcome.
        /// </summary>
        private void SetSaveStatus(string message, bool? success)
        {
            UiTheme.SetStatus(status, Present(message), success);
            status.AccessibleName = status.Text;
            status.AccessibleDescription = Present(
                "حالة حفظ تسهيلات الاستخدام");
        }
    }
}
