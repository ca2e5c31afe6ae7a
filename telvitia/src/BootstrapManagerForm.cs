/*
 * Collects employee details and a password for the first manager account, checks them locally, and
 * hands them to BootstrapManagerService.CreateInitialManager, closing with DialogResult.OK on
 * success. The constructor builds the controls first, then applies theme, text and direction in a
 * fixed order, so later steps decide the final colours and text directions. Every caption and
 * button string is written in Arabic and passed through Present, which translates it only in
 * left-to-right presentation. Preview mode fills sample values and disables saving, so no service
 * call happens. LayoutContent recentres the field card when the form or content panel resizes and
 * when the form is first shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class BootstrapManagerForm : Form
    {
        private readonly TextBox employeeId = CreateTextBox();
        private readonly TextBox employeeName = CreateTextBox();
        private readonly TextBox employeeAge = CreateTextBox();
        private readonly TextBox employeeSalary = CreateTextBox();
        private readonly TextBox employeePhone = CreateTextBox();
        private readonly TextBox password = CreateTextBox();
        private readonly TextBox confirmPassword = CreateTextBox();
        /// <summary>
        /// Keyed by the untranslated label, so ApplyPresentation can pass each key through Present
        /// to set the caption text; a repeated label would replace the earlier entry.
        /// </summary>
        private readonly Dictionary<string, Label> captions = new Dictionary<string, Label>(StringComparer.Ordinal);
        /// <summary>
        /// Pairs each input with the frame that wraps it, so ApplyTheme can restyle both together.
        /// </summary>
        private readonly Dictionary<TextBox, AntdUI.Panel> inputFrames = new Dictionary<TextBox, AntdUI.Panel>();
        /// <summary>
        /// Both flags are fixed at construction; every text, alignment and column choice below
        /// reads them.
        /// </summary>
        private readonly bool previewMode;
        private readonly bool presentationLeftToRight;
        private Panel header;
        private Label title;
        private Label note;
        private AntdUI.Panel content;
        private AntdUI.Panel fieldsCard;
        private TableLayoutPanel fields;
        private FlowLayoutPanel actions;
        private AccessibleAntdButton saveButton;
        private AccessibleAntdButton cancelButton;

        /// <summary>
        /// Opens in editable mode, with direction following whether English is active in
        /// UiLanguageCatalog.
        /// </summary>
        public BootstrapManagerForm() : this(false, UiLanguageCatalog.IsEnglishActive)
        {
        }

        internal BootstrapManagerForm(bool previewMode, bool presentationLeftToRight)
        {
            this.previewMode = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
            // BuildInterface must run first, because the later steps dereference the header,
            // labels, captions and buttons it creates.
            BuildInterface();
            ApplyTheme();
            ApplyPresentation();
            UiDirection.Apply(this, presentationLeftToRight);
            UiTheme.ApplyStatusStripPresentation(this, presentationLeftToRight);
            // Runs after the form-wide direction pass, so its per-input settings are applied last.
            ApplyInputDirections();
            if (previewMode) BindPreviewData();

            // Enter triggers save and Escape triggers cancel; the cancel button's DialogResult
            // also makes that button close the dialog with Cancel.
            AcceptButton = saveButton;
            CancelButton = cancelButton;
            cancelButton.DialogResult = DialogResult.Cancel;
            // LayoutContent returns early while the content panel still has zero width, so these
            // extra calls are harmless.
            Resize += (sender, args) => LayoutContent();
            LayoutContent();
        }

        /// <summary>
        /// In Arabic presentation the source text is returned unchanged; otherwise the catalog
        /// translation is used.
        /// </summary>
        private string Present(string arabic)
        {
            return presentationLeftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;
        }

        private void BuildInterface()
        {
            Text = Present("إعداد المدير الأول");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ClientSize = new Size(620, 570);
            MinimumSize = new Size(480, 500);
            BackColor = UiTheme.Background;
            // Only the Arabic presentation mirrors the form; inner panels are later forced to
            // RightToLeft.No and columns are swapped by hand instead.
            RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !presentationLeftToRight;
            Font = AppFonts.Create(9f);

            header = new Panel
            {
                Name = "bootstrapManagerHeader",
                Dock = DockStyle.Top,
                Height = 88,
                Padding = new Padding(24, 10, 24, 8)
            };
            title = new Label
            {
                Name = "bootstrapManagerTitle",
                Dock = DockStyle.Top,
                Height = 36,
                Font = AppFonts.Create(14f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };
            note = new Label
            {
                Name = "bootstrapManagerNote",
                Dock = DockStyle.Top,
                Height = 30,
                Font = AppFonts.Create(9.5f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };
            // WinForms docks the last-added control first, so adding the note before the title
            // places the title above the note.
            header.Controls.Add(note);
            header.Controls.Add(title);

            fields = new TableLayoutPanel
            {
                Name = "bootstrapManagerFieldsGrid",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 7,
                Padding = new Padding(20, 14, 20, 12),
                BackColor = UiTheme.Surface,
                RightToLeft = RightToLeft.No
            };
            // Seven fixed rows of 58 pixels plus 14 and 12 pixels of padding give 406 + 26 = 432
            // pixels, which fits the 434-pixel card height set in LayoutContent.
            for (int index = 0; index < 7; index++) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            AddField(0, "رقم الموظف", employeeId);
            AddField(1, "اسم المستخدم", employeeName);
            AddField(2, "العمر", employeeAge);
            AddField(3, "الراتب", employeeSalary);
            AddField(4, "رقم الهاتف", employeePhone);
            AddField(5, "كلمة المرور", password);
            AddField(6, "تأكيد كلمة المرور", confirmPassword);
            password.PasswordChar = '*';
            confirmPassword.PasswordChar = '*';

            // Zero padding lets the grid fill the whole card.
            fieldsCard = DesktopComponents.Card("bootstrapManagerFields");
            fieldsCard.Padding = Padding.Empty;
            fieldsCard.Controls.Add(fields);

            // AutoScroll lets the fixed-height card scroll when the window is shorter than it.
            content = new AntdUI.Panel
            {
                Name = "bootstrapManagerContent",
                Dock = DockStyle.Fill,
                BackColor = UiTheme.Background,
                AutoScroll = true,
                Padding = Padding.Empty,
                RightToLeft = RightToLeft.No
            };
            content.Controls.Add(fieldsCard);

            saveButton = new AccessibleAntdButton
            {
                Name = "createBootstrapManager",
                Width = 176,
                Height = 44,
                IconSvg = OutlinedIcons.Svg(AppIcon.User, true),
                IconSize = new Size(18, 18)
            };
            cancelButton = new AccessibleAntdButton
            {
                Name = "cancelBootstrapManager",
                Width = 120,
                Height = 44,
                IconSvg = OutlinedIcons.Svg(AppIcon.Close, true),
                IconSize = new Size(18, 18)
            };
            saveButton.Click += SaveButton_Click;
            // Sets Cancel explicitly and closes, so the result is the same whether the dialog was
            // closed by click or by Escape.
            cancelButton.Click += (sender, args) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            actions = new FlowLayoutPanel
            {
                Name = "bootstrapManagerActions",
                Dock = DockStyle.Bottom,
                Height = 68,
                Padding = new Padding(20, 8, 20, 8),
                WrapContents = false,
                BackColor = UiTheme.Surface
            };
            actions.Controls.Add(saveButton);
            actions.Controls.Add(cancelButton);

            // The filling panel is added first so the bottom actions and the top header are docked
            // before it and it takes only the remaining space.
            Controls.Add(content);
            Controls.Add(actions);
            Controls.Add(header);

            employeeId.Name = "bootstrapEmployeeId";
            employeeName.Name = "bootstrapEmployeeName";
            employeeAge.Name = "bootstrapEmployeeAge";
            employeeSalary.Name = "bootstrapEmployeeSalary";
            employeePhone.Name = "bootstrapEmployeePhone";
            password.Name = "bootstrapPassword";
            confirmPassword.Name = "bootstrapConfirmPassword";
            content.Resize += (sender, args) => LayoutContent();
            Shown += (sender, args) => LayoutContent();
            // Button order is controlled by FlowDirection in ApplyTheme, not by this property.
            actions.RightToLeft = RightToLeft.No;
            LayoutContent();
        }

        /// <summary>
        /// Builds one row: an empty caption whose text is set later in ApplyPresentation, and the
        /// input wrapped in a frame. In English the label goes in column 0 and the input in column
        /// 1; in Arabic the columns swap so the label sits on the right.
        /// </summary>
        private void AddField(int row, string arabicLabel, TextBox input)
        {
            var caption = new Label
            {
                Name = "bootstrapFieldLabel" + row,
                Dock = DockStyle.Fill,
                Font = AppFonts.Create(9f, FontStyle.Bold),
                ForeColor = UiTheme.MutedText,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };
            captions[arabicLabel] = caption;
            input.AccessibleRole = AccessibleRole.Text;
            // The accessible name is set only here, from the label as Present returns it at build
            // time.
            input.AccessibleName = Present(arabicLabel);
            // The frame supplies the border and fills the cell, so the text box itself has no
            // border, dock or margin.
            input.Dock = DockStyle.None;
            input.BorderStyle = BorderStyle.None;
            input.Margin = Padding.Empty;
            var frame = DesktopComponents.NativeTextFrame(input, "bootstrapInputFrame" + row, false);
            frame.Dock = DockStyle.Fill;
            frame.Margin = new Padding(4, 7, 4, 7);
            inputFrames[input] = frame;
            int labelColumn = presentationLeftToRight ? 0 : 1;
            int inputColumn = presentationLeftToRight ? 1 : 0;
            fields.Controls.Add(caption, labelColumn, row);
            fields.Controls.Add(frame, inputColumn, row);
        }

        /// <summary>
        /// Writes every visible string; the note differs between preview and normal mode, and
        /// saving is disabled in preview.
        /// </summary>
        private void ApplyPresentation()
        {
            Text = Present("إعداد المدير الأول");
            title.Text = Present("إنشاء المدير الأول للنظام");
            note.Text = previewMode
                ? Present("معاينة تخطيطية فقط؛ لم يُنشأ مستخدم ولم تُفتح قاعدة البيانات.")
                : Present("هذه العملية متاحة فقط بعد إعداد قاعدة بيانات لا تحتوي على مدير.");
            title.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            note.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            foreach (var caption in captions)
            {
                caption.Value.Text = Present(caption.Key);
                caption.Value.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            }
            saveButton.Text = Present("إنشاء المدير");
            saveButton.AccessibleName = Present("إنشاء المدير الأول");
            saveButton.AccessibleDescription = Present("يتحقق من الحقول ثم ينشئ حساب المدير الأول.");
            cancelButton.Text = Present("إلغاء");
            cancelButton.AccessibleName = Present("إلغاء إعداد المدير الأول");
            saveButton.IconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            cancelButton.IconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            saveButton.Enabled = !previewMode;
        }

        /// <summary>
        /// Colours set in BuildInterface are overwritten here; the explicit assignments after
        /// ApplyDialogHeader take effect over whatever it set, giving a header on the page
        /// background with normal and muted text.
        /// </summary>
        private void ApplyTheme()
        {
            UiTheme.Apply(this);
            UiTheme.ApplyDialogHeader(header, title, note, null);
            header.BackColor = title.BackColor = note.BackColor = UiTheme.Background;
            title.ForeColor = UiTheme.Text;
            note.ForeColor = UiTheme.MutedText;
            content.BackColor = UiTheme.Background;
            fieldsCard.Back = UiTheme.Surface;
            fieldsCard.BackColor = UiTheme.Background;
            fieldsCard.BorderColor = UiTheme.Border;
            fields.BackColor = UiTheme.Surface;
            actions.BackColor = UiTheme.Background;
            foreach (var caption in captions.Values)
            {
                caption.ForeColor = UiTheme.MutedText;
                caption.BackColor = Color.Transparent;
            }
            foreach (var entry in inputFrames)
            {
                entry.Key.BackColor = UiTheme.Surface;
                entry.Key.ForeColor = UiTheme.Text;
                entry.Value.Back = UiTheme.Surface;
                entry.Value.BackColor = UiTheme.Surface;
                DesktopComponents.StyleNativeTextFrame(entry.Value, entry.Key);
            }
            DesktopComponents.StyleOutlinedFooterAction(saveButton, false);
            DesktopComponents.StyleOutlinedFooterAction(cancelButton, false);
            saveButton.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            cancelButton.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            // Buttons follow reading direction, so save comes first on the left in English and
            // first on the right in Arabic.
            actions.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        }

        /// <summary>
        /// ID, age, salary, phone and password inputs are always left-to-right; only the name box
        /// follows the Arabic direction.
        /// </summary>
        private void ApplyInputDirections()
        {
            SetInputDirection(employeeId, false);
            SetInputDirection(employeeAge, false);
            SetInputDirection(employeeSalary, false);
            SetInputDirection(employeePhone, false);
            SetInputDirection(password, false);
            SetInputDirection(confirmPassword, false);
            SetInputDirection(employeeName, !presentationLeftToRight);
        }

        private static void SetInputDirection(TextBox input, bool rtl)
        {
            input.RightToLeft = rtl ? RightToLeft.Yes : RightToLeft.No;
            input.TextAlign = rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        /// <summary>
        /// Sample values are used only in preview mode, where the save button is disabled and the
        /// click handler returns at once.
        /// </summary>
        private void BindPreviewData()
        {
            employeeId.Text = "1001";
            employeeName.Text = presentationLeftToRight ? "System Manager" : "مدير النظام";
            employeeAge.Text = "32";
            employeeSalary.Text = "150000";
            employeePhone.Text = "+967 700 000 000";
            password.Text = "admin123";
            confirmPassword.Text = "admin123";
        }

        /// <summary>
        /// Sizes the card to the content width minus 32 pixels and the scrollbar width, clamped to
        /// between 1 and 820, then centres it with a left edge of at least 16. For example, a width
        /// of 604 with a 17-pixel scrollbar gives a card width of 555 and a left edge of max(16,
        /// 24) = 24.
        /// </summary>
        private void LayoutContent()
        {
            if (content == null || content.ClientSize.Width <= 0) return;
            ScreenChrome.Relayout(header);
            // Inner panels are reset to left-to-right on every pass because column order is
            // handled manually.
            content.RightToLeft = fieldsCard.RightToLeft = fields.RightToLeft = actions.RightToLeft = RightToLeft.No;
            int width = Math.Min(820, Math.Max(1, content.ClientSize.Width - 32 - SystemInformation.VerticalScrollBarWidth));
            fieldsCard.SetBounds(Math.Max(16, (content.ClientSize.Width - width) / 2), 4, width, 434);
            // The label column gets 34% and the input column 66%, with positions swapped to match
            // the column indices chosen in AddField.
            fields.ColumnStyles.Clear();
            if (presentationLeftToRight)
            {
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66f));
            }
            else
            {
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66f));
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            }
        }

        /// <summary>
        /// Static so the field initializers can create the boxes before the constructor body runs.
        /// </summary>
        private static TextBox CreateTextBox()
        {
            return new TextBox { Font = AppFonts.Create(9.5f), Margin = Padding.Empty };
        }

        /// <summary>
        /// Checks run in order: numbers first, then password rules, then confirmation, then the
        /// service call. Each failure shows a warning and leaves the dialog open.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            if (previewMode) return;
            int age;
            int salary;
            // Age must parse and be above zero; salary must parse and be zero or more. Salary is
            // parsed only if age passes, so "0" for salary is accepted, while "0" or "abc" for age
            // is rejected.
            if (!int.TryParse(employeeAge.Text, out age) || age <= 0
                || !int.TryParse(employeeSalary.Text, out salary) || salary < 0)
            {
                AppNotifications.Show(this, Present("يرجى إدخال عمر وراتب صحيحين."), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Password rule failures arrive as ArgumentException; the message goes through
                // Present, so it is translated in English mode.
                PasswordSecurity.ValidatePasswordInput(password.Text);
            }
            catch (ArgumentException exception)
            {
                AppNotifications.Show(this, Present(exception.Message), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Ordinal comparison makes the match exact and case-sensitive.
            if (!string.Equals(password.Text, confirmPassword.Text, StringComparison.Ordinal))
            {
                AppNotifications.Show(this, Present("كلمتا المرور غير متطابقتين."), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // ID, name and phone are passed as raw text, so any checks on them are left to the
                // service.
                BootstrapManagerService.CreateInitialManager(
                    employeeId.Text,
                    employeeName.Text,
                    age,
                    salary,
                    employeePhone.Text,
                    password.Text);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (InvalidOperationException exception)
            {
                UiTheme.ShowOperationIssue(this, Present("تهيئة قاعدة البيانات"), exception);
            }
            catch (Exception)
            {
                AppNotifications.Show(
                    this,
                    Present("تعذر إنشاء المدير الأول. تحقق من الاتصال والبيانات ثم أعد المحاولة."),
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
