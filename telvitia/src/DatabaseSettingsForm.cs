/*
 * Builds a dialog for choosing the SQL Server instance, database, theme and interface font, and
 * for testing, inspecting and saving that connection. The constructor creates every control, moves
 * them into a header, a scrolling body and a button footer, and then either fills in saved values
 * or preview placeholders. LayoutSettingsSurface re-places everything whenever the form, the body
 * or the status text changes. Server and database work runs on background tasks, and SetBusy
 * brackets each one to lock the inputs. Saving inspects the target first, asks the user to
 * confirm, writes the profile, and can then open the first-manager dialog.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    public class DatabaseSettingsForm : Form
    {
        private readonly ComboBox txtServer;
        private readonly ComboBox cmbDatabase;
        private readonly CheckBox chkWindowsAuth;
        private readonly ComboBox cmbTheme;
        private Label lblTitle;
        private Label lblSubtitle;
        private Label lblServer;
        private Label lblDatabase;
        private Label lblTheme;
        private readonly Label lblStatus;
        private readonly AntdUI.Button btnFindServers;
        private readonly AntdUI.Button btnLoadDatabases;
        private readonly AntdUI.Button btnTest;
        private readonly AntdUI.Button btnSave;
        private readonly AntdUI.Button btnClose;
        private readonly AntdUI.Panel settingsBody;
        private readonly Panel settingsHeader;
        private readonly Panel settingsFooter;
        /// <summary>
        /// When true, the form is only a visual preview: connection, discovery and save handlers
        /// return at once, and their buttons are disabled in the constructor.
        /// </summary>
        private readonly bool previewMode;
        /// <summary>
        /// Chosen once at construction; it sets the text direction, the mirroring of coordinates in
        /// layout, and whether Present translates the built-in Arabic text.
        /// </summary>
        private readonly bool leftToRight;
        /// <summary>
        /// Re-entrancy guard for LayoutSettingsSurface: setting bounds and status text raises the
        /// Resize and TextChanged events that call it again.
        /// </summary>
        private bool layoutInProgress;

        /// <summary>
        /// Lets callers read the direction that was fixed when the form was constructed.
        /// </summary>
        internal bool PresentationLeftToRight => leftToRight;

        /// <summary>
        /// The normal entry point takes its direction from the active UI language, so an English
        /// session gets a left-to-right, translated form.
        /// </summary>
        public DatabaseSettingsForm()
            : this(false, UiLanguageCatalog.IsEnglishActive)
        {
        }

        /// <summary>
        /// The preview-only overload always builds the right-to-left, untranslated layout.
        /// </summary>
        internal DatabaseSettingsForm(bool previewMode)
            : this(previewMode, false)
        {
        }

        internal DatabaseSettingsForm(bool previewMode, bool leftToRight)
        {
            this.previewMode = previewMode;
            this.leftToRight = leftToRight;
            Text = Present("إعدادات اتصال قاعدة البيانات");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            // The size is clamped between a floor and a ceiling. For example, a 1366-pixel-wide
            // working area gives 1318, capped to 760; a 400-pixel area gives 352, raised to the
            // 360 floor.
            int width = Math.Min(760, Math.Max(360, workingArea.Width - 48));
            int height = Math.Min(570, Math.Max(320, workingArea.Height - 48));
            ClientSize = new Size(width, height);
            MinimumSize = new Size(360, 320);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = false;
            Font = AppFonts.Create(9F);
            BackColor = Color.WhiteSmoke;
            // The whole form is mirrored for Arabic. RightToLeftLayout also flips the origin of
            // the coordinates, so the explicit left values used later count from the right edge.
            RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !leftToRight;

            lblTitle = new Label { Name = "databaseSettingsTitle", Text = Present("إعدادات الاتصال"), Font = AppFonts.Create(15F, FontStyle.Bold), AutoSize = false, Location = new Point(30, 18) };
            lblSubtitle = new Label { Name = "databaseSettingsSubtitle", Text = Present("خادم وقاعدة التشغيل."), Font = AppFonts.Create(9.5F), AutoSize = false, ForeColor = UiTheme.MutedText };

            lblServer = CreateSettingsLabel(Present("خادم SQL"), 74, 30, 145);
            lblServer.Name = "databaseServerLabel";
            // The fixed location and size are only starting values; LayoutSettingsSurface replaces
            // the bounds of the body controls on every pass.
            txtServer = new ComboBox { Name = "databaseServer", Location = new Point(190, 72), Size = new Size(500, 30), DropDownStyle = ComboBoxStyle.DropDown, TabIndex = 0 };
            // Runs before the field has any text, so only the non-discovery suggestions are loaded
            // and there is no typed value to restore yet.
            LoadServerSuggestions(false);

            chkWindowsAuth = new CheckBox { Text = Present("مصادقة Windows (المدعومة حالياً)"), Checked = true, AutoSize = true, Location = new Point(190, 112), TabIndex = 1 };

            lblDatabase = CreateSettingsLabel(Present("قاعدة البيانات"), 150, 30, 145);
            lblDatabase.Name = "databaseCatalogLabel";
            cmbDatabase = new ComboBox { Name = "databaseCatalog", Location = new Point(190, 148), Size = new Size(500, 30), DropDownStyle = ComboBoxStyle.DropDown, TabIndex = 2 };

            lblTheme = CreateSettingsLabel(Present("المظهر"), 190, 30, 145);
            lblTheme.Name = "databaseThemeLabel";
            // DropDownList allows only the three items added next. Their order (light, dark,
            // system) is the index mapping that SaveAppearance_Click relies on, and setting Text
            // later selects the matching item.
            cmbTheme = new ComboBox { Name = "databaseTheme", Location = new Point(190, 188), Size = new Size(500, 30), DropDownStyle = ComboBoxStyle.DropDownList, TabIndex = 3 };
            cmbTheme.Items.Add(Present("فاتح"));
            cmbTheme.Items.Add(Present("داكن"));
            cmbTheme.Items.Add(Present("حسب النظام"));

            btnFindServers = DesktopComponents.Action("databaseFindServers", Present("بحث"), AppIcon.Search, false);
            btnFindServers.TabIndex = 4;
            btnFindServers.Click += FindServers_Click;
            btnLoadDatabases = DesktopComponents.Action("databaseLoadCatalogs", Present("تحميل قواعد البيانات"), AppIcon.Database, false);
            btnLoadDatabases.TabIndex = 5;
            btnLoadDatabases.Click += LoadDatabases_Click;
            btnTest = DesktopComponents.Action("databaseTestConnection", Present("اختبار"), AppIcon.Confirm, false);
            btnTest.TabIndex = 6;
            btnTest.Click += TestConnection_Click;
            btnSave = DesktopComponents.Action("databaseSaveConnection", Present("حفظ"), AppIcon.Save, false);
            btnSave.TabIndex = 7;
            btnSave.Click += Save_Click;
            btnClose = DesktopComponents.Action("databaseClose", Present("إغلاق"), AppIcon.Close, false);
            btnClose.TabIndex = 8;
            // Close carries a Cancel result and skips validation, so it can dismiss the dialog
            // even when a field is empty.
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.CausesValidation = false;
            btnClose.Click += (sender, e) => Close();

            lblStatus = new Label
            {
                Name = "databaseStatus",
                AutoSize = false,
                ForeColor = Color.DimGray,
                Location = new Point(30, 312),
                Size = new Size(700, 62),
                TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight,
                Text = Present("اختر الخادم وقاعدة البيانات، ثم اختبر الاتصال واحفظ الإعدادات. الحفظ يمنع الرجوع إلى قاعدة افتراضية عند التشغيل التالي.")
            };

            // These adds attach the controls to the form first. Adding a control to another
            // container further down takes it out of the form's own collection.
            Controls.Add(lblTitle);
            Controls.Add(lblServer);
            Controls.Add(txtServer);
            Controls.Add(chkWindowsAuth);
            Controls.Add(lblDatabase);
            Controls.Add(cmbDatabase);
            Controls.Add(lblTheme);
            Controls.Add(cmbTheme);
            Controls.Add(btnFindServers);
            Controls.Add(btnLoadDatabases);
            Controls.Add(btnTest);
            Controls.Add(btnSave);
            Controls.Add(btnClose);
            Controls.Add(lblStatus);
            // Has to run before the body is filled, because the loop that follows places lblFont,
            // cmbFont and btnSaveAppearance, which are created here.
            InitializeAppearanceControls();

            // The header and footer are tagged as surfaces and coloured from the current theme.
            // The body is the only part that scrolls.
            settingsHeader = new Panel { Name = "databaseSettingsHeader", Tag = "UiSurface", Dock = DockStyle.Top, Height = 92, BackColor = UiTheme.Background };
            settingsBody = new AntdUI.Panel { Name = "databaseSettingsBody", Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Background };
            settingsFooter = new Panel { Name = "databaseSettingsFooter", Dock = DockStyle.Bottom, Tag = "UiSurface", BackColor = UiTheme.Background };
            settingsHeader.Controls.Add(lblTitle);
            settingsHeader.Controls.Add(lblSubtitle);
            foreach (Control child in new Control[] { lblServer, txtServer, chkWindowsAuth, lblDatabase, cmbDatabase, lblTheme, cmbTheme, lblFont, cmbFont, btnSaveAppearance, lblStatus })
            {
                settingsBody.Controls.Add(child);
            }
            foreach (Control child in new Control[] { btnSave, btnTest, btnLoadDatabases, btnFindServers, btnClose })
            {
                settingsFooter.Controls.Add(child);
            }
            // A longer status message needs a taller label, so any text change triggers a relayout
            // that measures the new height.
            lblStatus.TextChanged += (sender, e) => LayoutSettingsSurface();
            // The Fill body is added before the Top and Bottom panels, so WinForms docks it last
            // and it gets only the space they leave.
            Controls.Add(settingsBody);
            Controls.Add(settingsFooter);
            Controls.Add(settingsHeader);
            // Both the body and the form trigger layout; the layoutInProgress flag stops the
            // nested calls that result.
            settingsBody.Resize += (sender, e) => LayoutSettingsSurface();
            Resize += (sender, e) => LayoutSettingsSurface();
            LayoutSettingsSurface();

            // Enter triggers Save and Escape triggers Close; the fixed-profile branch below
            // removes the Enter binding.
            AcceptButton = btnSave;
            CancelButton = btnClose;
            KeyPreview = true;
            txtServer.AccessibleName = Present("خادم SQL");
            txtServer.AccessibleDescription = Present("اكتب اسم خادم SQL أو اختره من المقترحات.");
            cmbDatabase.AccessibleName = Present("قاعدة البيانات");
            cmbDatabase.AccessibleDescription = Present("اختر قاعدة موجودة أو اكتب اسم قاعدة العمل الصحيحة.");
            chkWindowsAuth.AccessibleName = Present("مصادقة Windows");
            chkWindowsAuth.AccessibleDescription = Present("هذا الإصدار يستخدم مصادقة Windows للاتصال بقاعدة البيانات.");
            cmbTheme.AccessibleName = Present("مظهر التطبيق");
            cmbTheme.AccessibleDescription = Present("اختر المظهر الفاتح أو الداكن أو حسب النظام.");
            btnFindServers.AccessibleName = Present("البحث عن خوادم SQL");
            btnLoadDatabases.AccessibleName = Present("تحميل قواعد البيانات");
            btnTest.AccessibleName = Present("اختبار اتصال قاعدة البيانات");
            btnTest.AccessibleDescription = Present("يختبر الاتصال من دون حفظ الإعدادات أو تهيئة الجداول.");
            btnSave.AccessibleName = Present("حفظ اتصال قاعدة البيانات");
            btnSave.AccessibleDescription = Present("يحفظ اتصال التشغيل بعد تأكيد قاعدة البيانات.");
            btnClose.AccessibleName = Present("إغلاق إعدادات قاعدة البيانات");
            lblStatus.AccessibleRole = AccessibleRole.StatusBar;
            lblStatus.AccessibleName = Present("حالة إعداد الاتصال");
            lblStatus.TabStop = false;
            // Preview shows placeholder values and disables every action button, so nothing can
            // reach a server.
            if (previewMode)
            {
                txtServer.Text = ".";
                cmbDatabase.Text = "PreviewDb";
                cmbTheme.SelectedIndex = 0;
                lblStatus.Text = Present("معاينة الواجهة فقط: الاتصال والحفظ معطّلان.");
                foreach (var button in new[] { btnFindServers, btnLoadDatabases, btnTest, btnSave, btnSaveAppearance })
                {
                    button.Enabled = false;
                }
            }
            else
            {
                LoadCurrentSetings();
            }

            // For a fixed profile, SetBusy(false) reapplies the enable rules, which leave only
            // Test usable and lock the server and database inputs. The status text also becomes
            // the Save button's description, which explains why it is disabled.
            if (!previewMode && ConnectionSettingsService.IsConnectionProfileFixed)
            {
                SetBusy(false);
                AcceptButton = null;
                lblStatus.Text = Present("هذه الحزمة مرتبطة بقاعدة عرض ثابتة. يمكنك اختبار اتصالها، لكن تغيير الخادم أو القاعدة والحفظ معطّل.");
                btnSave.AccessibleDescription = lblStatus.Text;
            }
            UiTheme.Apply(this);
            UiDirection.Apply(this, leftToRight);
            if (previewMode)
            {
                // The indexer looks up a control by name and returns null when none exists; in
                // preview, any status strip the theming pass added is removed.
                Control previewStatus = Controls["__UiStatusStrip"];
                if (previewStatus != null)
                {
                    previewStatus.Dispose();
                }
            }
            StyleSettingsSurface();
            ApplyDisplayLanguage();
            // These are set after the theme, direction and language passes, so the final value
            // keeps server names, database names and font names left-to-right.
            txtServer.RightToLeft = RightToLeft.No;
            cmbDatabase.RightToLeft = RightToLeft.No;
            cmbFont.RightToLeft = RightToLeft.No;
            DesktopComponents.AddComboBoxDropdown(
                txtServer,
                "databaseServerDropdown",
                Present("فتح خوادم SQL المقترحة"),
                2);
            DesktopComponents.AddComboBoxDropdown(
                cmbDatabase,
                "databaseCatalogDropdown",
                Present("فتح قواعد البيانات"),
                2);
            DesktopComponents.AddComboBoxDropdown(
                cmbTheme,
                "databaseThemeDropdown",
                Present("فتح خيارات المظهر"),
                2);
            DesktopComponents.AddComboBoxDropdown(
                cmbFont,
                "databaseFontDropdown",
                Present("فتح الخطوط المتاحة"),
                2);
            // A final pass runs after theming and language changes may have altered fonts and text
            // lengths.
            LayoutSettingsSurface();
        }

        /// <summary>
        /// Computes a responsive layout for the body and footer from the body's current width. It
        /// places the label and control rows, the footer buttons, and a status label whose height
        /// comes from its measured text, and then restyles the surface.
        /// </summary>
        private void LayoutSettingsSurface()
        {
            // It returns early while fields are still unassigned during construction, after
            // disposal, or when it is already running.
            if (lblTitle == null || txtServer == null || settingsBody == null || IsDisposed || layoutInProgress)
            {
                return;
            }
            layoutInProgress = true;
            try
            {
                // The scrollbar width is subtracted in advance so a vertical scrollbar does not
                // cause horizontal overflow. For example, a 760-pixel body with a 17-pixel
                // scrollbar gives 743, which counts as wide because it is at least 720.
                int bodyWidth = Math.Max(
                    320,
                    settingsBody.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
                bool narrow = bodyWidth < 720;
                int margin = narrow ? 20 : 30;
                // In the wide case, with 743 available, the control column is 743 − 240 = 503
                // pixels starting at x = 190, and labels are 145 pixels starting at x = 30. In the
                // narrow case, labels sit above controls that span the width minus two 20-pixel
                // margins.
                int controlWidth = Math.Max(220, bodyWidth - (narrow ? margin * 2 : 240));
                int controlLeft = narrow ? margin : 190;
                int labelLeft = narrow ? margin : 30;
                int labelWidth = narrow ? controlWidth : 145;
                // Wide right-to-left swaps the columns: controls start at the margin and labels
                // sit against the far edge. For example, 743 − 30 − 145 gives a label left of 568.
                if (!narrow && !leftToRight)
                {
                    controlLeft = margin;
                    labelLeft = bodyWidth - margin - labelWidth;
                }
                ScreenChrome.Relayout(settingsHeader);
                lblTitle.AccessibleName = lblTitle.Text;
                lblSubtitle.AccessibleName = lblSubtitle.Text;

                int statusTop;
                if (narrow)
                {
                    lblServer.Bounds = new Rectangle(labelLeft, 16, labelWidth, 24);
                    txtServer.Bounds = new Rectangle(controlLeft, 42, controlWidth, 44);
                    // Left-to-right aligns the checkbox with the start of the control column.
                    // Otherwise it is pushed to the column's far end, clamped so it never starts
                    // before the column.
                    chkWindowsAuth.Location = new Point(
                        leftToRight ? controlLeft : Math.Max(controlLeft, controlLeft + controlWidth - chkWindowsAuth.Width),
                        96);
                    lblDatabase.Bounds = new Rectangle(labelLeft, 128, labelWidth, 24);
                    cmbDatabase.Bounds = new Rectangle(controlLeft, 154, controlWidth, 44);
                    lblTheme.Bounds = new Rectangle(labelLeft, 208, labelWidth, 24);
                    cmbTheme.Bounds = new Rectangle(controlLeft, 234, controlWidth, 44);
                    lblFont.Bounds = new Rectangle(labelLeft, 288, labelWidth, 24);
                    cmbFont.Bounds = new Rectangle(controlLeft, 314, controlWidth, 44);
                    btnSaveAppearance.Bounds = new Rectangle(
                        margin,
                        372,
                        controlWidth,
                        44);
                    statusTop = 428;
                    settingsFooter.Height = 112;
                    // Narrow footer math: with a 500-pixel footer, pairs get (500 − 40 − 8) / 2 =
                    // 226 and triples get (500 − 40 − 16) / 3 = 148, with 8-pixel gaps.
                    int paired = (settingsFooter.ClientSize.Width - (margin * 2) - 8) / 2;
                    int triple = (settingsFooter.ClientSize.Width - (margin * 2) - 16) / 3;
                    int footerLeft = leftToRight ? margin : settingsFooter.ClientSize.Width - margin;
                    // Left-to-right lays Save, Test and Close out at 20, 176 and 332.
                    // Right-to-left starts at the right margin and subtracts before placing, which
                    // gives 332, 176 and 20, the mirrored order.
                    foreach (var button in new[] { btnSave, btnTest, btnClose })
                    {
                        if (!leftToRight)
                        {
                            footerLeft -= triple;
                        }
                        button.SetBounds(footerLeft, 8, triple, 44);
                        footerLeft += leftToRight ? triple + 8 : -8;
                    }
                    // The second footer row holds the load and find buttons, one at each edge.
                    PlaceFooterPair(btnLoadDatabases, btnFindServers, margin, 60, paired);
                }
                else
                {
                    lblServer.Bounds = new Rectangle(labelLeft, 16, labelWidth, 44);
                    txtServer.Bounds = new Rectangle(controlLeft, 16, controlWidth, 44);
                    chkWindowsAuth.Location = new Point(
                        leftToRight ? controlLeft : Math.Max(controlLeft, controlLeft + controlWidth - chkWindowsAuth.Width),
                        70);
                    lblDatabase.Bounds = new Rectangle(labelLeft, 108, labelWidth, 44);
                    cmbDatabase.Bounds = new Rectangle(controlLeft, 108, controlWidth, 44);
                    lblTheme.Bounds = new Rectangle(labelLeft, 160, labelWidth, 44);
                    cmbTheme.Bounds = new Rectangle(controlLeft, 160, controlWidth, 44);
                    lblFont.Bounds = new Rectangle(labelLeft, 212, labelWidth, 44);
                    cmbFont.Bounds = new Rectangle(controlLeft, 212, controlWidth, 44);
                    btnSaveAppearance.Bounds = new Rectangle(
                        controlLeft,
                        268,
                        controlWidth,
                        44);
                    statusTop = 324;
                    settingsFooter.Height = 62;
                    // Wide footer: a single row of fixed widths. Their total of 632, plus four
                    // 8-pixel gaps and two 30-pixel margins, is 724, so the row fits once the
                    // layout is wide.
                    AntdUI.Button[] footerButtons = { btnSave, btnTest, btnLoadDatabases, btnFindServers, btnClose };
                    int[] footerWidths = { 116, 116, 168, 116, 116 };
                    int footerLeft = leftToRight
                        ? margin
                        : settingsFooter.ClientSize.Width - margin;
                    for (int index = 0; index < footerButtons.Length; index++)
                    {
                        int width = footerWidths[index];
                        if (!leftToRight)
                        {
                            footerLeft -= width;
                        }
                        footerButtons[index].SetBounds(footerLeft, 9, width, 44);
                        footerLeft += leftToRight ? width + 8 : -8;
                    }
                }
                // The status height is the measured word-wrapped text height plus 4, never less
                // than 64. NoPrefix keeps an ampersand from being read as a mnemonic.
                int statusWidth = Math.Max(220, bodyWidth - (margin * 2));
                int statusHeight = Math.Max(
                    64,
                    TextRenderer.MeasureText(
                        lblStatus.Text,
                        lblStatus.Font,
                        new Size(statusWidth, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 4);
                lblStatus.Bounds = new Rectangle(
                    margin,
                    statusTop,
                    statusWidth,
                    statusHeight);
                lblStatus.AccessibleName = lblStatus.Text;
                // Restyling here keeps the colours in step with UiTheme after each relayout.
                // PerformLayout then makes the body recompute its scroll extent for the moved
                // controls.
                StyleSettingsSurface();
                settingsBody.PerformLayout();
            }
            finally
            {
                layoutInProgress = false;
            }
        }

        /// <summary>
        /// Places two buttons of equal width against opposite footer edges, with leading taking the
        /// start edge for the current direction. For example, a 500-pixel footer with a 20-pixel
        /// margin and a width of 226 gives a far-side left of 254.
        /// </summary>
        private void PlaceFooterPair(AntdUI.Button leading, AntdUI.Button trailing, int margin, int top, int width)
        {
            int farLeft = settingsFooter.ClientSize.Width - margin - width;
            leading.SetBounds(leftToRight ? margin : farLeft, top, width, 44);
            trailing.SetBounds(leftToRight ? farLeft : margin, top, width, 44);
        }

        /// <summary>
        /// Reapplies the current UiTheme colours to the panels, labels and all six action buttons.
        /// Icons go on the side where text starts for the current direction.
        /// </summary>
        private void StyleSettingsSurface()
        {
            settingsBody.BackColor = UiTheme.Background;
            AntdThemeAdapter.Apply(settingsBody);
            settingsHeader.BackColor = UiTheme.Background;
            settingsFooter.BackColor = UiTheme.Background;
            lblTitle.BackColor = UiTheme.Background;
            lblTitle.ForeColor = UiTheme.Text;
            lblSubtitle.BackColor = UiTheme.Background;
            lblSubtitle.ForeColor = UiTheme.MutedText;
            lblStatus.ForeColor = UiTheme.MutedText;
            AntdUI.Button[] actions =
            {
                btnSaveAppearance,
                btnSave,
                btnTest,
                btnLoadDatabases,
                btnFindServers,
                btnClose
            };
            foreach (AntdUI.Button action in actions)
            {
                DesktopComponents.StyleOutlinedFooterAction(action);
                action.IconPosition = leftToRight
                    ? AntdUI.TAlignMini.Left
                    : AntdUI.TAlignMini.Right;
                action.IconSize = new Size(18, 18);
            }
        }

        /// <summary>
        /// Every user-visible string goes through here: it is translated through the catalog only
        /// in left-to-right mode, and the Arabic source text is kept otherwise.
        /// </summary>
        private string Present(string arabic)
        {
            return leftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;
        }

        /// <summary>
        /// The help text is split on newlines and each line is translated separately, so the
        /// catalog is consulted one line at a time before the lines are rejoined.
        /// </summary>
        internal string PresentConnectionHelp(Exception exception)
        {
            return string.Join(
                "\n",
                ConnectionSettingsService
                    .BuildConnectionHelp(exception)
                    .Split('\n')
                    .Select(Present));
        }

        /// <summary>
        /// Rewrites every fixed caption from its source text. It is called after theme and
        /// direction passes so the captions end up in the form's language.
        /// </summary>
        private void ApplyDisplayLanguage()
        {
            Text = Present("إعدادات اتصال قاعدة البيانات");
            lblTitle.Text = Present("إعدادات الاتصال");
            lblSubtitle.Text = Present("خادم وقاعدة التشغيل.");
            // The subtitle description changes with the fixed-profile state, but only outside
            // preview, matching the constructor's rule.
            lblSubtitle.AccessibleDescription = Present(
                !previewMode && ConnectionSettingsService.IsConnectionProfileFixed
                    ? "اتصال ثابت لهذه الحزمة؛ الاختبار متاح وتغيير الاتصال معطّل."
                    : "اختر الخادم وقاعدة التشغيل، ثم اختبر الاتصال قبل الحفظ.");
            lblServer.Text = Present("خادم SQL");
            chkWindowsAuth.Text = Present("مصادقة Windows (المدعومة حالياً)");
            lblDatabase.Text = Present("قاعدة البيانات");
            lblTheme.Text = Present("المظهر");
            lblFont.Text = Present("خط الواجهة");
            btnFindServers.Text = Present("بحث");
            btnLoadDatabases.Text = Present("تحميل قواعد البيانات");
            btnTest.Text = Present("اختبار");
            btnSave.Text = Present("حفظ");
            btnClose.Text = Present("إغلاق");
            btnSaveAppearance.Text = Present("حفظ المظهر");
        }

        /// <summary>
        /// Saves only the theme and font and reapplies them to this form, without touching the
        /// connection settings.
        /// </summary>
        private void SaveAppearance_Click(object sender, EventArgs e)
        {
            if (previewMode)
            {
                return;
            }
            try
            {
                // Index 1 maps to Dark and 2 to System. Anything else, including 0 or −1 for no
                // selection, maps to Light.
                string mode = cmbTheme.SelectedIndex == 1
                    ? "Dark"
                    : cmbTheme.SelectedIndex == 2 ? "System" : "Light";
                UiTheme.SaveAppearance(mode, cmbFont.Text);
                UiTheme.Apply(this);
                UiDirection.Apply(this, leftToRight);
                StyleSettingsSurface();
                ApplyDisplayLanguage();
                txtServer.RightToLeft = RightToLeft.No;
                cmbDatabase.RightToLeft = RightToLeft.No;
                cmbFont.RightToLeft = RightToLeft.No;
                // A font is created at the standard size only to report which family was actually
                // resolved. The using block disposes it once its name has been read.
                using (Font effectiveFont = AppFonts.Create(9F))
                {
                    lblStatus.Text = string.Format(
                        Present("تم حفظ المظهر. الخط المستخدم: {0}. إذا لم يتوفر الخط المختار، يُستخدم البديل تلقائياً."),
                        effectiveFont.FontFamily.Name);
                }
                LayoutSettingsSurface();
            }
            catch (Exception exception)
            {
                // On failure, the exception and the status label are handed to
                // UiTheme.ShowOperationIssue.
                UiTheme.ShowOperationIssue(
                    this,
                    Present("حفظ المظهر"),
                    exception,
                    leftToRight,
                    lblStatus);
            }
        }

        /// <summary>
        /// Outside preview, the window is first fitted to the screen. Then, if the current Windows
        /// user is not a local administrator, a warning is shown and the form closes right after
        /// appearing.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (previewMode)
            {
                return;
            }
            FitOpeningToWorkingArea();
            if (LocalAdministratorAccess.IsCurrentUserAdministrator())
            {
                return;
            }
            AppNotifications.Show(
                this,
                Present("إعدادات قاعدة البيانات محمية. شغّل التطبيق بحساب Windows محلي مسؤول للوصول إليها."),
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            Close();
        }

        /// <summary>
        /// Shrinks the client area, never grows it, so it fits the monitor the form is on;
        /// maximized or minimized windows are left alone. For example, a 760×570 client on an
        /// 800×600 working area becomes 752×552.
        /// </summary>
        internal void FitOpeningToWorkingArea()
        {
            if (WindowState != FormWindowState.Normal)
            {
                return;
            }
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            Size updated = new Size(
                Math.Min(ClientSize.Width, Math.Max(320, workingArea.Width - 48)),
                Math.Min(ClientSize.Height, Math.Max(260, workingArea.Height - 48)));
            if (updated != ClientSize)
            {
                ClientSize = updated;
                LayoutSettingsSurface();
            }
        }

        /// <summary>
        /// The arguments run text, top, left, width, so the call sites pass the row's y before x.
        /// The height is fixed at 28 until layout resizes the label.
        /// </summary>
        private Label CreateSettingsLabel(string text, int top, int left, int width)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(left, top),
                Size = new Size(width, 28),
                TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
            };
        }

        /// <summary>
        /// Fills the fields from the saved connection string. An empty server falls back to "."
        /// (the local default instance) and an empty catalog to PharmacyManagementDb. The status
        /// line reports the raw saved values.
        /// </summary>
        private void LoadCurrentSetings()
        {
            SqlConnectionStringBuilder builder = ConnectionSettingsService.LoadSettings();
            txtServer.Text = string.IsNullOrWhiteSpace(builder.DataSource) ? "." : builder.DataSource;
            cmbDatabase.Text = string.IsNullOrWhiteSpace(builder.InitialCatalog) ? "PharmacyManagementDb" : builder.InitialCatalog;
            chkWindowsAuth.Checked = builder.IntegratedSecurity;
            cmbTheme.Text = ToThemeDisplay(UiTheme.LoadMode());
            lblStatus.Text = string.Format(Present("إعدادات الاتصال المحفوظة: {0} على {1}. اختبر الاتصال قبل الحفظ."), builder.InitialCatalog, builder.DataSource);
        }

        /// <summary>
        /// Rebuilds the server suggestion list and restores whatever the user had typed, since
        /// clearing the items would otherwise leave stale text handling to the control.
        /// </summary>
        private void LoadServerSuggestions(bool includeDiscovery = false)
        {
            string currentValue = txtServer.Text;
            txtServer.Items.Clear();
            foreach (string server in ConnectionSettingsService.GetSuggestedServers(includeDiscovery))
            {
                txtServer.Items.Add(server);
            }
            if (!string.IsNullOrWhiteSpace(currentValue))
            {
                txtServer.Text = currentValue;
            }
        }

        /// <summary>
        /// Runs server discovery on the thread pool so the UI stays responsive. The typed server is
        /// captured before the await and restored afterwards.
        /// </summary>
        private async void FindServers_Click(object sender, EventArgs e)
        {
            if (previewMode)
            {
                return;
            }
            try
            {
                SetBusy(true, Present("جار البحث عن خوادم SQL Server..."));
                string selectedServer = txtServer.Text;

                // Passing true includes network discovery, unlike the constructor's local
                // suggestion list.
                string[] suggestions = await System.Threading.Tasks.Task.Run(() => ConnectionSettingsService.GetSuggestedServers(true));
                // The dialog can be closed during the await; after disposal the controls must not
                // be touched.
                if (IsDisposed)
                {
                    return;
                }

                txtServer.Items.Clear();
                foreach (string server in suggestions)
                {
                    txtServer.Items.Add(server);
                }

                if (!string.IsNullOrWhiteSpace(selectedServer))
                {
                    txtServer.Text = selectedServer;
                }

                lblStatus.Text = Present("تم تحديث قائمة الخوادم. يمكنك تجربة '.', أو '.\\SQLEXPRESS'، أو اختيار خادم مكتشف.");
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }

                lblStatus.Text = Present("تعذر البحث عن خوادم SQL Server.");
                AppNotifications.Show(this, lblStatus.Text + "\n\n" + PresentConnectionHelp(ex), Present("إعدادات قاعدة البيانات"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The finally block also runs on the early returns. SetBusy checks IsDisposed
                // itself, so this is harmless after the form is gone.
                SetBusy(false);
            }
        }

        private async void LoadDatabases_Click(object sender, EventArgs e)
        {
            if (previewMode)
            {
                return;
            }
            // Only a server is needed to list databases, hence false.
            if (!ValidateInputs(false))
            {
                return;
            }

            try
            {
                SetBusy(true, Present("جار تحميل قواعد البيانات..."));
                // The values are read on the UI thread before Task.Run, because the background
                // lambda should not read controls.
                string serverName = txtServer.Text.Trim();
                bool integratedSecurity = chkWindowsAuth.Checked;

                System.Data.DataTable databases = await System.Threading.Tasks.Task.Run(() => ConnectionSettingsService.GetDatabases(serverName, integratedSecurity));
                if (IsDisposed)
                {
                    return;
                }

                cmbDatabase.Items.Clear();
                foreach (System.Data.DataRow row in databases.Rows)
                {
                    // Each row's "name" column becomes a suggestion. The combo stays editable, so
                    // a name that does not exist yet can still be typed.
                    cmbDatabase.Items.Add(row["name"].ToString());
                }

                lblStatus.Text = cmbDatabase.Items.Count == 0
                    ? Present("لم يتم العثور على قواعد بيانات للمستخدم. يمكنك كتابة اسم قاعدة جديدة.")
                    : Present("تم تحميل قواعد البيانات. اختر قاعدة موجودة أو اكتب اسماً جديداً.");
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }

                lblStatus.Text = Present("تعذر تحميل قواعد البيانات.");
                AppNotifications.Show(this, lblStatus.Text + "\n\n" + PresentConnectionHelp(ex), Present("إعدادات قاعدة البيانات"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Checks that the server and database can be reached, without saving anything. The result
        /// is reported only through the status label or a warning box.
        /// </summary>
        private async void TestConnection_Click(object sender, EventArgs e)
        {
            if (previewMode)
            {
                return;
            }
            // Testing requires a database name as well as a server.
            if (!ValidateInputs(true))
            {
                return;
            }

            try
            {
                SetBusy(true, Present("جار اختبار الاتصال..."));
                string serverName = txtServer.Text.Trim();
                string databaseName = cmbDatabase.Text.Trim();
                bool integratedSecurity = chkWindowsAuth.Checked;

                await System.Threading.Tasks.Task.Run(() => ConnectionSettingsService.TestSettings(serverName, databaseName, integratedSecurity));
                if (IsDisposed)
                {
                    return;
                }

                lblStatus.Text = Present("نجح الاتصال. لم يتم حفظ الإعدادات أو تهيئة الجداول بعد.");
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }

                lblStatus.Text = Present("فشل اختبار الاتصال.");
                AppNotifications.Show(this, lblStatus.Text + "\n\n" + PresentConnectionHelp(ex), Present("إعدادات قاعدة البيانات"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Save flow: reject a fixed profile, validate, inspect the target without changing it, ask
        /// for confirmation, then prepare and persist the profile in the background. After that it
        /// saves the appearance, restyles, and if no manager exists opens the first-manager dialog.
        /// </summary>
        private async void Save_Click(object sender, EventArgs e)
        {
            if (previewMode)
            {
                return;
            }
            // This repeats the constructor's lock, because Save can still be invoked through code
            // paths other than the disabled button.
            if (ConnectionSettingsService.IsConnectionProfileFixed)
            {
                lblStatus.Text = Present("هذه الحزمة مرتبطة بقاعدة عرض ثابتة. يمكنك اختبار اتصالها، لكن تغيير الخادم أو القاعدة والحفظ معطّل.");
                return;
            }
            if (!ValidateInputs(true))
            {
                return;
            }

            string requestedServer = txtServer.Text.Trim();
            string requestedDatabase = cmbDatabase.Text.Trim();
            // The current profile is captured before anything changes so the log entry can record
            // which database was replaced.
            DatabaseConnectionProfile previousProfile = ConnectionSettingsService.GetConnectionProfile();
            DatabaseInspectionResult inspection = null;
            try
            {
                SetBusy(true, Present("جار التحقق من قاعدة التشغيل دون تعديلها..."));
                // Inspection reports whether the database exists and how many core tables were
                // found; ConfirmConnectionChange uses both.
                DatabaseInspectionResult checkedInspection = await System.Threading.Tasks.Task.Run(
                    () => ConnectionSettingsService.InspectSettings(
                        requestedServer,
                        requestedDatabase,
                        chkWindowsAuth.Checked));
                inspection = checkedInspection;
                if (IsDisposed)
                {
                    return;
                }
                // Busy mode is cleared before the confirmation dialog so the wait cursor and
                // disabled state do not linger while the user decides.
                SetBusy(false);
                if (!ConfirmConnectionChange(requestedServer, requestedDatabase, inspection))
                {
                    lblStatus.Text = Present("لم يتم تغيير اتصال التشغيل.");
                    return;
                }

                // blockCloseForWrite makes OnFormClosing refuse to close and disables Close while
                // the profile is being prepared and written.
                SetBusy(
                    true,
                    Present("جار حفظ الإعدادات..."),
                    blockCloseForWrite: true);
                string serverName = txtServer.Text.Trim();
                string databaseName = cmbDatabase.Text.Trim();
                bool integratedSecurity = chkWindowsAuth.Checked;
                string themeMode = ToThemeMode(cmbTheme.Text);
                // Prepare runs before Save, so a failure while preparing skips the write and lands
                // in the catch block. The lambda returns true when no manager account exists yet.
                bool needsManagerBootstrap = await System.Threading.Tasks.Task.Run(
                    () =>
                    {
                        ConnectionSettingsService.PrepareSettings(serverName, databaseName, integratedSecurity);
                        ConnectionSettingsService.SaveSettings(serverName, databaseName, integratedSecurity);
                        // The log entry records database names, whether the database existed, and
                        // the core table count, but no server name or credentials.
                        AppDiagnostics.LogSafeEvent(
                            "RuntimeDatabaseProfileChanged",
                            "PreviousDatabase=" + (previousProfile.DatabaseName ?? string.Empty) +
                            "; NewDatabase=" + databaseName +
                            "; DatabaseExisted=" + inspection.DatabaseExists +
                            "; KnownCoreTables=" + inspection.ExistingCoreTableCount +
                            "; Source=SavedProfile");
                        return !ConnectionSettingsService.HasManager();
                    });
                if (IsDisposed)
                {
                    return;
                }
                // A failure to save the appearance is kept apart from the connection result. The
                // connection is already saved at this point, so it is reported as a partial
                // success.
                bool appearanceSaved = true;
                try
                {
                    UiTheme.SaveAppearance(themeMode, cmbFont.Text);
                }
                catch
                {
                    appearanceSaved = false;
                }
                UiTheme.Apply(this);
                UiDirection.Apply(this, leftToRight);
                StyleSettingsSurface();
                ApplyDisplayLanguage();
                txtServer.RightToLeft = RightToLeft.No;
                cmbDatabase.RightToLeft = RightToLeft.No;
                cmbFont.RightToLeft = RightToLeft.No;
                // A database with no manager must get one before sign-in. Cancelling that dialog
                // leaves the connection saved and shows a warning instead of the success text.
                if (needsManagerBootstrap)
                {
                    using (BootstrapManagerForm managerForm = new BootstrapManagerForm())
                    {
                        if (managerForm.ShowDialog(this) != DialogResult.OK)
                        {
                            lblStatus.Text = Present("تم حفظ الاتصال، لكن يجب إنشاء المدير الأول قبل استخدام النظام.");
                            AppNotifications.Show(this, Present("تم حفظ إعدادات الاتصال. أنشئ المدير الأول قبل تسجيل الدخول."), Present("إعدادات قاعدة البيانات"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                }
                if (!appearanceSaved)
                {
                    lblStatus.Text = Present("تم حفظ اتصال قاعدة البيانات، لكن تعذر حفظ إعداد المظهر.");
                    return;
                }
                DatabaseConnectionProfile connectionProfile = ConnectionSettingsService.GetConnectionProfile();
                lblStatus.Text = Present("تم حفظ إعدادات قاعدة البيانات في ملف التشغيل الدائم.");
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }

                lblStatus.Text = Present("تعذر حفظ الإعدادات.");
                // AppDiagnostics.Log returns a support code, which is appended to the message so a
                // logged failure can be matched to what the user saw.
                string supportCode = AppDiagnostics.Log("DatabaseSettingsSave", ex);
                AppNotifications.Show(this, lblStatus.Text + "\n\n" + PresentConnectionHelp(ex) + "\n\n" + Present("رمز الدعم: ") + supportCode, Present("إعدادات قاعدة البيانات"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Checks in a fixed order and stops at the first problem: server present, database present
        /// when required, Windows authentication on.
        /// </summary>
        private bool ValidateInputs(bool requireDatabase)
        {
            if (string.IsNullOrWhiteSpace(txtServer.Text))
            {
                AppNotifications.Show(this, Present("الرجاء إدخال اسم خادم SQL."), Present("إعدادات قاعدة البيانات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtServer.Focus();
                return false;
            }

            if (requireDatabase && string.IsNullOrWhiteSpace(cmbDatabase.Text))
            {
                AppNotifications.Show(this, Present("الرجاء اختيار أو كتابة اسم قاعدة البيانات."), Present("إعدادات قاعدة البيانات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                cmbDatabase.Focus();
                return false;
            }

            // Only Windows authentication is accepted. The box is ticked again for the user, but
            // false is still returned so the action has to be repeated.
            if (!chkWindowsAuth.Checked)
            {
                AppNotifications.Show(this, Present("هذه النسخة تدعم مصادقة Windows فقط. فعّل الخيار ثم أعد المحاولة."), Present("إعدادات قاعدة البيانات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                chkWindowsAuth.Checked = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both flags are written only by SetBusy and read by OnFormClosing.
        /// </summary>
        private bool isBusy;
        private bool closeBlockedForWrite;

        /// <summary>
        /// Central enable rule for all inputs. Test needs only not-busy and not-preview. Find, Load
        /// and Save also need an editable profile. Text inputs are enabled in preview even though
        /// their buttons are not. Theme and font remain usable for a fixed profile.
        /// </summary>
        private void SetBusy(
            bool busy,
            string status = null,
            bool blockCloseForWrite = false)
        {
            if (IsDisposed)
            {
                return;
            }
            bool editable = !ConnectionSettingsService.IsConnectionProfileFixed;
            btnFindServers.Enabled = !busy && !previewMode && editable;
            btnLoadDatabases.Enabled = !busy && !previewMode && editable;
            btnTest.Enabled = !busy && !previewMode;
            btnSave.Enabled = !busy && !previewMode && editable;
            // Close is disabled only when busy and the caller asked to block it for a write.
            // Ordinary background tasks can still be abandoned.
            btnClose.Enabled = !busy || !blockCloseForWrite;
            txtServer.Enabled = !busy && (previewMode || editable);
            cmbDatabase.Enabled = !busy && (previewMode || editable);
            chkWindowsAuth.Enabled = !busy && (previewMode || editable);
            cmbTheme.Enabled = !busy;
            cmbFont.Enabled = !busy;
            btnSaveAppearance.Enabled = !busy && !previewMode;
            isBusy = busy;
            // The close block always ends when busy mode ends, whatever was passed with the call
            // that clears it.
            closeBlockedForWrite = busy && blockCloseForWrite;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            // A non-empty status replaces the label text and so triggers a relayout through
            // TextChanged.
            if (!string.IsNullOrWhiteSpace(status))
            {
                lblStatus.Text = Present(status);
            }
        }

        /// <summary>
        /// Returns whether the user agreed to switch. A missing inspection counts as no, a database
        /// that does not exist needs the typed-name dialog, and an existing one needs a Yes/No
        /// warning.
        /// </summary>
        private bool ConfirmConnectionChange(
            string serverName,
            string databaseName,
            DatabaseInspectionResult inspection)
        {
            if (inspection == null)
            {
                return false;
            }
            if (!inspection.DatabaseExists)
            {
                return ConfirmNewDatabaseCreation(serverName, databaseName);
            }

            return AppNotifications.Show(
                this,
                BuildConnectionChangeMessage(
                    serverName,
                    databaseName,
                    inspection.ExistingCoreTableCount),
                Present("تأكيد تغيير قاعدة التشغيل"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        internal string BuildConnectionChangeMessage(
            string serverName,
            string databaseName,
            int coreTableCount)
        {
            // The template is translated before the values are inserted, so the catalog sees the
            // fixed text. The core table count is shown against the total written into the
            // template.
            const string warning =
                "سيصبح الاتصال التالي هو اتصال التشغيل:\n\n" +
                "الخادم: {0}\n" +
                "قاعدة البيانات: {1}\n" +
                "حالة الفحص: قاعدة موجودة، والجداول الأساسية المكتشفة: {2}/4\n\n" +
                "لا يؤدي تغيير الاتصال إلى حذف بيانات القاعدة السابقة. " +
                "ستبقى البيانات هناك، لكن التطبيق سيعرض بيانات القاعدة الجديدة فقط.";
            return string.Format(Present(warning), serverName, databaseName, coreTableCount);
        }

        /// <summary>
        /// The dialog is disposed after it is shown modally; only an OK result counts as consent.
        /// </summary>
        private bool ConfirmNewDatabaseCreation(string serverName, string databaseName)
        {
            using (Form confirmation = CreateNewDatabaseConfirmation(serverName, databaseName))
            {
                return confirmation.ShowDialog(this) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Builds, but does not show, a resizable modal that asks the user to retype the new
        /// database name before creation. Its own arrange routine lays out a scrolling body and a
        /// footer whose buttons stack on narrow widths.
        /// </summary>
        internal Form CreateNewDatabaseConfirmation(
            string serverName,
            string databaseName)
        {
            Rectangle owner = Screen.FromControl(this).WorkingArea;
            Form confirmation = new Form
            {
                Name = "databaseCreationConfirmation",
                Text = Present("تأكيد إنشاء قاعدة جديدة"),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimumSize = new Size(336, 340),
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                AutoScaleMode = AutoScaleMode.Dpi,
                RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes,
                RightToLeftLayout = !leftToRight,
                BackColor = UiTheme.Background,
                Font = AppFonts.Create(9.5F)
            };
            // The client size is clamped to the working area. For example, a 1366×768 area gives
            // min(560, 1318) = 560 by min(380, 720) = 380.
            confirmation.ClientSize = new Size(
                Math.Max(320, Math.Min(560, owner.Width - 48)),
                Math.Max(300, Math.Min(380, owner.Height - 48)));

            // The viewport scrolls left-to-right, while its labels carry the direction
            // individually, so scroll coordinates stay simple.
            Panel viewport = new Panel
            {
                Name = "databaseCreationViewport",
                Dock = DockStyle.Fill,
                AutoScroll = true,
                RightToLeft = RightToLeft.No,
                BackColor = UiTheme.Background
            };
            AntdUI.Panel body = new AntdUI.Panel
            {
                Name = "databaseCreationBody",
                RightToLeft = RightToLeft.No,
                Back = UiTheme.Background,
                BackColor = UiTheme.Background
            };
            Panel footer = new Panel
            {
                Name = "databaseCreationFooter",
                Dock = DockStyle.Bottom,
                BackColor = UiTheme.Background
            };
            Label title = new Label
            {
                Name = "databaseCreationTitle",
                AutoSize = false,
                Text = Present("سيتم إنشاء قاعدة تشغيل فارغة"),
                Font = AppFonts.Create(12F, FontStyle.Bold),
                ForeColor = UiTheme.Warning,
                BackColor = UiTheme.Background,
                RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes,
                TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
            };
            Label message = new Label
            {
                Name = "databaseCreationMessage",
                AutoSize = false,
                Text = Present("الخادم: ") + serverName + "\n" +
                    Present("قاعدة جديدة: ") + databaseName + "\n" +
                    Present("لن تُنقل بيانات أي قاعدة سابقة تلقائياً."),
                ForeColor = UiTheme.Text,
                BackColor = UiTheme.Background,
                RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes,
                TextAlign = leftToRight ? ContentAlignment.TopLeft : ContentAlignment.TopRight
            };
            Label instruction = new Label
            {
                Name = "databaseCreationInstruction",
                AutoSize = false,
                Text = Present("للتأكيد، اكتب اسم القاعدة كما هو:"),
                ForeColor = UiTheme.MutedText,
                BackColor = UiTheme.Background,
                RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes,
                TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
            };
            AntdUI.Input nameInput = DesktopComponents.Input(
                "databaseCreationName",
                Present("اسم قاعدة البيانات للتأكيد"),
                "");
            nameInput.RightToLeft = RightToLeft.No;
            nameInput.TextAlign = HorizontalAlignment.Left;
            AntdUI.Button confirmButton = DesktopComponents.Action(
                "databaseCreationConfirm",
                Present("إنشاء القاعدة"),
                AppIcon.Confirm,
                true);
            AntdUI.Button cancelButton = DesktopComponents.Action(
                "databaseCreationCancel",
                Present("إلغاء"),
                AppIcon.Close,
                false);
            DesktopComponents.StyleOutlinedFooterAction(cancelButton);
            // Confirm starts disabled and is enabled only by the name check below.
            confirmButton.Enabled = false;
            // Setting DialogResult on a modal form closes it with that result.
            confirmButton.Click += (sender, args) =>
                confirmation.DialogResult = DialogResult.OK;
            cancelButton.Click += (sender, args) =>
                confirmation.DialogResult = DialogResult.Cancel;
            // The trimmed input must match the requested name, ignoring case. For example, "
            // pharmacydb " matches PharmacyDb.
            nameInput.TextChanged += (sender, args) =>
                confirmButton.Enabled = string.Equals(
                    nameInput.Text.Trim(),
                    databaseName,
                    StringComparison.OrdinalIgnoreCase);
            foreach (AntdUI.Button button in new[] { confirmButton, cancelButton })
            {
                button.IconPosition = leftToRight
                    ? AntdUI.TAlignMini.Left
                    : AntdUI.TAlignMini.Right;
            }

            body.Controls.Add(title);
            body.Controls.Add(message);
            body.Controls.Add(instruction);
            body.Controls.Add(nameInput);
            footer.Controls.Add(confirmButton);
            footer.Controls.Add(cancelButton);
            viewport.Controls.Add(body);
            confirmation.Controls.Add(viewport);
            confirmation.Controls.Add(footer);
            confirmation.AcceptButton = confirmButton;
            confirmation.CancelButton = cancelButton;

            // Guards against re-entry, because resizing the footer or the body inside arrange
            // raises the Resize events that call it again.
            bool arranging = false;
            Action arrange = () =>
            {
                if (arranging || confirmation.IsDisposed)
                {
                    return;
                }
                arranging = true;
                try
                {
                    int width = footer.ClientSize.Width;
                    // Below 440 pixels the buttons stack at full width minus two 16-pixel margins
                    // in a 100-pixel footer. Otherwise they sit side by side in a 68-pixel footer.
                    bool stacked = width < 440;
                    footer.Height = stacked ? 100 : 68;
                    // Side-by-side width example: a 520-pixel footer gives (520 − 48) / 2 = 236,
                    // capped to 228. Left-to-right then puts confirm at 16 and cancel at 520 − 16
                    // − 228 = 276.
                    int buttonWidth = stacked
                        ? Math.Max(1, width - (16 * 2))
                        : Math.Min(228, (width - 48) / 2);
                    if (stacked)
                    {
                        confirmButton.Bounds = new Rectangle(
                            16,
                            4,
                            buttonWidth,
                            44);
                        cancelButton.Bounds = new Rectangle(
                            16,
                            52,
                            buttonWidth,
                            44);
                    }
                    else
                    {
                        int confirmLeft = leftToRight
                            ? 16
                            : width - 16 - buttonWidth;
                        int cancelLeft = leftToRight
                            ? width - 16 - buttonWidth
                            : 16;
                        confirmButton.Bounds = new Rectangle(
                            confirmLeft,
                            12,
                            buttonWidth,
                            44);
                        cancelButton.Bounds = new Rectangle(
                            cancelLeft,
                            12,
                            buttonWidth,
                            44);
                    }

                    // Auto-scroll is switched off while measuring so a stale scrollbar does not
                    // change the viewport's client width. The width reserved for the scrollbar is
                    // subtracted anyway.
                    viewport.AutoScroll = false;
                    viewport.AutoScrollMinSize = Size.Empty;
                    body.SetBounds(
                        0,
                        0,
                        Math.Max(
                            1,
                            viewport.ClientSize.Width -
                                SystemInformation.VerticalScrollBarWidth),
                        body.Height);
                    int left = 24;
                    // Each row spans the body width minus 24-pixel margins on both sides. Rows
                    // stack with 6-pixel gaps and take their measured wrapped height or a minimum,
                    // whichever is larger.
                    int rowWidth = Math.Max(1, body.ClientSize.Width - 48);
                    int y = 12;
                    title.Bounds = new Rectangle(left, y, rowWidth, Math.Max(
                        36,
                        TextRenderer.MeasureText(
                            title.Text,
                            title.Font,
                            new Size(rowWidth, int.MaxValue),
                            TextFormatFlags.WordBreak).Height));
                    y = title.Bottom + 6;
                    message.Bounds = new Rectangle(left, y, rowWidth, Math.Max(
                        66,
                        TextRenderer.MeasureText(
                            message.Text,
                            message.Font,
                            new Size(rowWidth, int.MaxValue),
                            TextFormatFlags.WordBreak).Height + 4));
                    y = message.Bottom + 6;
                    instruction.Bounds = new Rectangle(left, y, rowWidth, Math.Max(
                        28,
                        TextRenderer.MeasureText(
                            instruction.Text,
                            instruction.Font,
                            new Size(rowWidth, int.MaxValue),
                            TextFormatFlags.WordBreak).Height));
                    y = instruction.Bottom + 6;
                    nameInput.Bounds = new Rectangle(left, y, rowWidth, 44);
                    y = nameInput.Bottom + 16;
                    // The body is as tall as its content plus 16. The scroll minimum follows that
                    // height, so a short window scrolls vertically instead of clipping the name
                    // box.
                    body.Height = y;
                    viewport.AutoScroll = true;
                    viewport.AutoScrollMinSize = new Size(1, body.Bottom);
                    viewport.PerformLayout();
                }
                finally
                {
                    arranging = false;
                }
            };
            footer.Resize += (sender, args) => arrange();
            viewport.Resize += (sender, args) => arrange();
            confirmation.Resize += (sender, args) => arrange();
            // Layout runs again once the dialog is visible, with its real sizes, and the name box
            // gets focus so the user can type straight away.
            confirmation.Shown += (sender, args) =>
            {
                arrange();
                nameInput.Focus();
            };
            // The initial pass gives the dialog a usable layout even before it is shown.
            arrange();
            return confirmation;
        }

        /// <summary>
        /// Closing is cancelled only during the save-and-write phase; the status label explains the
        /// wait.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (isBusy && closeBlockedForWrite)
            {
                e.Cancel = true;
                lblStatus.Text = Present("انتظر حتى تكتمل العملية الحالية ثم أغلق النافذة.");
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Turns a stored mode into the localized combo text. Matching ignores case, and null or
        /// unknown modes show as light.
        /// </summary>
        private string ToThemeDisplay(string mode)
        {
            return string.Equals(mode, "Dark", StringComparison.OrdinalIgnoreCase)
                ? Present("داكن")
                : string.Equals(mode, "System", StringComparison.OrdinalIgnoreCase)
                    ? Present("حسب النظام")
                    : Present("فاتح");
        }

        /// <summary>
        /// Accepts both the Arabic and English captions, because the items may have been translated
        /// by Present. Anything unrecognized maps to Light.
        /// </summary>
        private static string ToThemeMode(string display)
        {
            return string.Equals(display, "داكن", StringComparison.OrdinalIgnoreCase) || string.Equals(display, "Dark", StringComparison.OrdinalIgnoreCase)
                ? "Dark"
                : string.Equals(display, "حسب النظام", StringComparison.OrdinalIgnoreCase) || string.Equals(display, "System", StringComparison.OrdinalIgnoreCase)
                    ? "System"
                    : "Light";
        }

        /// <summary>
        /// These three are created in InitializeAppearanceControls instead of inline, which is why
        /// they are not readonly.
        /// </summary>
        private ComboBox cmbFont;
        private Label lblFont;
        private AntdUI.Button btnSaveAppearance;

        /// <summary>
        /// Creates the font label, the font picker and the appearance-only save button, fills the
        /// picker with installed families, and preselects the saved family.
        /// </summary>
        private void InitializeAppearanceControls()
        {
            lblFont = CreateSettingsLabel(Present("خط الواجهة"), 228, 30, 145);
            lblFont.Name = "databaseFontLabel";
            cmbFont = new ComboBox
            {
                Name = "databaseFont",
                DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                AccessibleName = Present("خط الواجهة"),
                TabIndex = 4,
                RightToLeft = RightToLeft.No
            };
            // This family goes in first, so it stays at the top ahead of the name-sorted installed
            // fonts.
            cmbFont.Items.Add("IBM Plex Sans Arabic");
            if (!cmbFont.Items.Contains("IBM Plex Sans Arabic"))
            {
                cmbFont.Items.Add("IBM Plex Sans Arabic");
            }
            // If enumerating the installed fonts throws, the error is ignored and the list keeps
            // only the entries already added.
            try
            {
                using (System.Drawing.Text.InstalledFontCollection collection = new System.Drawing.Text.InstalledFontCollection())
                {
                    foreach (FontFamily family in collection.Families.OrderBy(item => item.Name))
                    {
                        // The Contains check skips names already listed, so a family never appears
                        // twice.
                        if (!cmbFont.Items.Contains(family.Name))
                        {
                            cmbFont.Items.Add(family.Name);
                        }
                    }
                }
            }
            catch
            {
            }
            // The saved family is applied as text. The combo is editable, so a name that is not
            // installed still shows.
            cmbFont.Text = UiTheme.LoadFontFamily();

            btnSaveAppearance = DesktopComponents.Action("databaseSaveAppearance", Present("حفظ المظهر"), AppIcon.Save, false);
            btnSaveAppearance.AccessibleName = Present("حفظ الخط والمظهر فقط");
            btnSaveAppearance.TabIndex = 5;
            btnSaveAppearance.Click += SaveAppearance_Click;

            // Added to the form here; the constructor later moves them into the scrolling body.
            Controls.AddRange(new Control[] { lblFont, cmbFont, btnSaveAppearance });
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            ClientSize = new Size(433, 365);
            Name = "DatabaseSetingsForm";
            ResumeLayout(false);
        }
    }
}
