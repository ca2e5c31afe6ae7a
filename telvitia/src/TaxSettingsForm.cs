/*
 * Shows and edits one tax policy: a country, an enabled flag and a rate. The policy is read
 * through an injected read delegate when the form is first shown and written through an injected
 * save delegate. The flags loaded, busy, saving and saveCompleted decide which inputs are enabled,
 * which status text is shown and whether the window may close. A string key captured after loading
 * is compared with the current inputs to detect unsaved edits. The presentation direction chooses
 * translated or source text, mirroring and layout, and preview mode skips both reading and saving.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal class TaxSettingsForm : Form
    {
        /// <summary>
        /// Set true after a successful read, or at once in preview mode, and set false again after
        /// a save; every input and the save button need it.
        /// </summary>
        private bool loaded;
        private bool busy;
        /// <summary>
        /// True only while the save delegate is awaited; it blocks the cancel button and closing,
        /// and it turns off the unsaved-change check.
        /// </summary>
        private bool saving;
        /// <summary>
        /// Once true, SaveSettings returns at once and RefreshPolicyState shows the saved message
        /// instead of the policy hint.
        /// </summary>
        private bool saveCompleted;
        /// <summary>
        /// Recorded after all FormClosing handlers have run, so SaveSettings can tell whether its
        /// own Close() call was vetoed.
        /// </summary>
        private bool closeWasCancelled;
        private readonly bool previewMode;
        private readonly bool presentationLeftToRight;
        private readonly Func<Task<TaxPolicy>> readPolicy;
        private readonly Func<decimal, bool, string, Task> savePolicy;
        private readonly Func<bool> confirmDiscardUnsaved;
        /// <summary>
        /// Key from ReadPolicyStateKey, captured right after a load so that the loaded values do
        /// not count as edits.
        /// </summary>
        private string policyBaseline;
        internal bool PresentationLeftToRight { get { return presentationLeftToRight; } }
        /// <summary>
        /// Stays null until the save delegate completes; it then holds the country code that was
        /// saved.
        /// </summary>
        internal string SavedCountryCode { get; private set; }
        private ComboBox cmbCountry;
        private CheckBox chkEnabled;
        private NumericUpDown numRate;
        private Label lblStatus;
        private AntdUI.Button btnSave;
        private AntdUI.Button btnCancel;
        public TaxSettingsForm() : this(false, UiLanguageCatalog.IsEnglishActive) { }
        internal TaxSettingsForm(bool previewMode) : this(previewMode, UiLanguageCatalog.IsEnglishActive) { }
        /// <summary>
        /// The default save wraps AccountingService.SaveTaxSettings in Task.Run, so the call runs
        /// off the UI thread; the arguments are passed in the order rate, enabled, country.
        /// </summary>
        internal TaxSettingsForm(bool previewMode, bool presentationLeftToRight) : this(previewMode, presentationLeftToRight,
            () => ReadPolicyAsync(),
            (decimal rate, bool enabled, string country) => Task.Run(() => AccountingService.SaveTaxSettings(rate, enabled, country))) { }

        /// <summary>
        /// A null read or save delegate throws ArgumentNullException. A null discard callback means
        /// UnsavedChangesDialog is used on close. Controls must exist before the theme, direction,
        /// text and styling steps that follow.
        /// </summary>
        internal TaxSettingsForm(bool previewMode, bool presentationLeftToRight,
            Func<Task<TaxPolicy>> readPolicy,
            Func<decimal, bool, string, Task> savePolicy,
            Func<bool> confirmDiscardUnsaved = null)
        {
            this.readPolicy = readPolicy ?? throw new ArgumentNullException(nameof(readPolicy));
            this.savePolicy = savePolicy ?? throw new ArgumentNullException(nameof(savePolicy));
            this.confirmDiscardUnsaved = confirmDiscardUnsaved;
            this.previewMode = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
            InitializeComponent();
            UiTheme.Apply(this);
            if (previewMode)
            {
                // In preview mode a control named __UiStatusStrip is removed from anywhere in the
                // tree if one exists.
                Control status = Controls.Find("__UiStatusStrip", true).FirstOrDefault();
                if (status != null) status.Dispose();
            }
            UiDirection.Apply(this, presentationLeftToRight);
            ApplyDisplayLanguage();
            StyleTaxShell();
            DesktopComponents.AddComboBoxDropdown(cmbCountry, "taxCountryDropdown",
                Present("فتح قائمة بلد الضريبة"), 0);
            // If a control with this frame name exists, it gets the same accessible name as the
            // country combo box.
            Control dropdownFrame = Controls.Find("taxCountryDropdownFrame", true).FirstOrDefault();
            if (dropdownFrame != null) dropdownFrame.AccessibleName = cmbCountry.AccessibleName;
            // These handlers are attached after ApplyDisplayLanguage has set SelectedIndex, so
            // that earlier change does not trigger a refresh.
            cmbCountry.SelectedIndexChanged += (sender, args) => RefreshPolicyState();
            chkEnabled.CheckedChanged += (sender, args) => RefreshPolicyState();
            btnSave.Click += SaveSettings;
            // While a save is pending, the click does nothing. Otherwise Close still runs the
            // FormClosing check for unsaved edits.
            btnCancel.Click += (sender, args) => { if (saving) return; DialogResult = DialogResult.Cancel; Close(); };
            // Preview mode never reads data. Otherwise the read starts on Shown, so the window
            // appears with disabled inputs before the data arrives.
            if (previewMode) loaded = true;
            else Shown += async (sender, args) => await LoadSettingsAsync();
            // During a save the close is refused and a wait message is shown. Otherwise, declining
            // to discard unsaved edits cancels the close.
            FormClosing += (sender, args) =>
            {
                if (saving)
                {
                    args.Cancel = true;
                    lblStatus.Text = Present("جار تأكيد حفظ سياسة الضريبة؛ انتظر اكتمال العملية قبل الإغلاق.");
                    return;
                }
                if (!ConfirmDiscardUnsavedPolicy())
                    args.Cancel = true;
            };
            // With loaded still false (outside preview), this disables every input and the save
            // button and leaves the status text alone.
            RefreshPolicyState();
            // Set after RefreshPolicyState, which would otherwise replace it with the normal
            // policy hint.
            if (previewMode) lblStatus.Text = Present("معاينة فقط: لا حفظ ولا اتصال بقاعدة البيانات.");
        }

        /// <summary>
        /// base.OnFormClosing raises the FormClosing handlers, so args.Cancel already holds their
        /// decision when it is copied here.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs args)
        {
            base.OnFormClosing(args);
            closeWasCancelled = args.Cancel;
        }

        /// <summary>
        /// The Arabic source strings act as lookup keys. They are translated only for left-to-right
        /// presentation and shown unchanged otherwise.
        /// </summary>
        private string Present(string arabic) { return presentationLeftToRight ? UiLanguageCatalog.Translate(arabic) : arabic; }

        /// <summary>
        /// Rebuilding the items clears the selection, so the previous index is kept and restored:
        /// an index of -1 becomes 0, and anything above the last item is clamped to 2.
        /// </summary>
        private void ApplyDisplayLanguage()
        {
            int selected = Math.Max(0, cmbCountry.SelectedIndex);
            Text = Present("إعدادات الحسابات والضرائب");
            Label title = Controls.Find("taxSettingsTitle", true).OfType<Label>().FirstOrDefault();
            Label subtitle = Controls.Find("taxSettingsSubtitle", true).OfType<Label>().FirstOrDefault();
            Label country = Controls.Find("taxCountryLabel", true).OfType<Label>().FirstOrDefault();
            Label enabled = Controls.Find("taxEnabledCaption", true).OfType<Label>().FirstOrDefault();
            Label rate = Controls.Find("taxRateLabel", true).OfType<Label>().FirstOrDefault();
            if (title != null) title.Text = Present("البلد وسياسة الضريبة");
            if (subtitle != null) subtitle.Text = Present("تؤثر السياسة في الفواتير الجديدة فقط.");
            if (country != null) country.Text = Present("بلد الضريبة");
            if (enabled != null) enabled.Text = Present("تفعيل الضريبة");
            if (rate != null) rate.Text = Present("نسبة الضريبة (%)");
            cmbCountry.Items.Clear();
            // The item order is part of the contract: SelectedCountry and LoadSettingsAsync both
            // map index 0 to YE, 1 to SA and 2 to OTHER.
            cmbCountry.Items.AddRange(new object[] { Present("اليمن (YE)"), Present("السعودية (SA)"), Present("بلد آخر") });
            cmbCountry.SelectedIndex = Math.Min(selected, cmbCountry.Items.Count - 1);
            // Each pair is a control name and its accessible-name text; a name that finds no
            // control is skipped.
            foreach (string[] item in new[] { new[] { "taxSettingsHeader", "البلد وسياسة الضريبة" }, new[] { "taxSettingsBody", "إعدادات الحسابات والضرائب" }, new[] { "taxSettingsCard", "البلد وسياسة الضريبة" }, new[] { "taxSettingsFields", "حقول إعدادات الضريبة" }, new[] { "taxCountryHost", "بلد الضريبة" }, new[] { "taxEnabledRow", "تفعيل الضريبة" }, new[] { "taxRateFrame", "نسبة الضريبة" }, new[] { "taxSettingsFooter", "إجراءات إعدادات الضريبة" }, new[] { "taxSettingsActions", "إجراءات إعدادات الضريبة" }, new[] { "taxEnabledCaption", "تفعيل الضريبة" } })
            { Control c = Controls.Find(item[0], true).FirstOrDefault(); if (c != null) c.AccessibleName = Present(item[1]); }
            cmbCountry.AccessibleName = Present("بلد الضريبة");
            chkEnabled.AccessibleName = Present("تفعيل الضريبة");
            numRate.AccessibleName = Present("نسبة الضريبة");
            lblStatus.AccessibleName = Present("حالة إعدادات الضريبة");
            btnSave.Text = btnSave.AccessibleName = Present("حفظ");
            btnCancel.Text = btnCancel.AccessibleName = Present("إلغاء");
            ContentAlignment alignment = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            foreach (Label label in new[] { title, subtitle, country, enabled, rate, lblStatus })
                if (label != null) label.TextAlign = alignment;
            cmbCountry.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        }
        /// <summary>
        /// Any index other than 0 or 1, including -1 for no selection, gives OTHER.
        /// </summary>
        private string SelectedCountry { get { return cmbCountry.SelectedIndex == 0 ? "YE" : cmbCountry.SelectedIndex == 1 ? "SA" : "OTHER"; } }
        private void StyleTaxShell()
        {
            Panel header = Controls.Find("taxSettingsHeader", true).OfType<Panel>().FirstOrDefault();
            Label title = Controls.Find("taxSettingsTitle", true).OfType<Label>().FirstOrDefault();
            Label subtitle = Controls.Find("taxSettingsSubtitle", true).OfType<Label>().FirstOrDefault();
            Panel body = Controls.Find("taxSettingsBody", true).OfType<Panel>().FirstOrDefault();
            AntdUI.Panel cardPanel = Controls.Find("taxSettingsCard", true).OfType<AntdUI.Panel>().FirstOrDefault();
            Panel footer = Controls.Find("taxSettingsFooter", true).OfType<Panel>().FirstOrDefault();
            TableLayoutPanel fields = Controls.Find("taxSettingsFields", true).OfType<TableLayoutPanel>().FirstOrDefault();
            FlowLayoutPanel actions = Controls.Find("taxSettingsActions", true).OfType<FlowLayoutPanel>().FirstOrDefault();
            if (header != null) header.BackColor = UiTheme.Background;
            if (title != null) { title.BackColor = UiTheme.Background; title.ForeColor = UiTheme.Text; }
            if (subtitle != null) { subtitle.BackColor = UiTheme.Background; subtitle.ForeColor = UiTheme.MutedText; }
            if (body != null) body.BackColor = UiTheme.Background;
            if (cardPanel != null) AntdThemeAdapter.Apply(cardPanel);
            if (fields != null) fields.BackColor = UiTheme.Surface;
            if (footer != null) footer.BackColor = UiTheme.Background;
            Panel enabledRow = Controls.Find("taxEnabledRow", true).OfType<Panel>().FirstOrDefault();
            if (enabledRow != null) enabledRow.BackColor = UiTheme.Surface;
            if (actions != null)
            {
                actions.BackColor = UiTheme.Background;
                // The panel itself is not mirrored, so FlowDirection alone decides the side: Save
                // comes first from the left in left-to-right mode and first from the right
                // otherwise.
                actions.RightToLeft = RightToLeft.No;
                actions.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            }
            numRate.RightToLeft = RightToLeft.No;
            numRate.TextAlign = HorizontalAlignment.Left;
            // The cast throws InvalidCastException unless the rate box's parent is an
            // AntdUI.Panel.
            DesktopComponents.StyleNativeNumberFrame((AntdUI.Panel)numRate.Parent, numRate);
            lblStatus.BorderStyle = BorderStyle.None;
            lblStatus.BackColor = UiTheme.Surface;
            lblStatus.ForeColor = UiTheme.Text;
            WinFormsShapeAdapter.RemoveInputShape(lblStatus);
            StyleTaxAction(btnSave, AppIcon.Save);
            StyleTaxAction(btnCancel, AppIcon.Close);
            btnSave.IconPosition = btnCancel.IconPosition = presentationLeftToRight
                ? AntdUI.TAlignMini.Left
                : AntdUI.TAlignMini.Right;
            if (body != null)
            {
                // Each layout method runs once now and again on every resize of its container.
                body.Resize += (sender, args) => LayoutTaxCard();
                LayoutTaxCard();
            }
            if (header != null)
            {
                header.Resize += (sender, args) => LayoutTaxHeader();
                LayoutTaxHeader();
            }
            // The status row height depends on the wrapped status text, so each text change
            // re-lays the card and copies the text to the accessible name.
            lblStatus.TextChanged += (sender, args) =>
            {
                lblStatus.AccessibleName = lblStatus.Text;
                LayoutTaxCard();
            };
            LayoutEnabledRow();
            Label enabledCaption = Controls.Find("taxEnabledCaption", true).OfType<Label>().FirstOrDefault();
            // Clicking the caption toggles the checkbox only while the checkbox is enabled, so a
            // disabled state cannot be bypassed.
            if (enabledCaption != null) enabledCaption.Click += (sender, args) => { if (chkEnabled.Enabled) chkEnabled.Checked = !chkEnabled.Checked; };
        }
        /// <summary>
        /// Reapplies only the direction-dependent settings and the three layouts; it does nothing
        /// once the form is disposing or disposed.
        /// </summary>
        internal void RestoreTaxSettingsPresentation()
        {
            if (IsDisposed || Disposing) return;
            UiDirection.Apply(this, presentationLeftToRight);
            RightToLeftLayout = !presentationLeftToRight;
            if (cmbCountry != null) cmbCountry.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            FlowLayoutPanel actions = Controls.Find("taxSettingsActions", true).OfType<FlowLayoutPanel>().FirstOrDefault();
            if (actions != null) actions.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            LayoutEnabledRow(); LayoutTaxCard(); LayoutTaxHeader();
        }

        /// <summary>
        /// Centres the card in the body, no wider than 640. Its height is 184, the sum of the first
        /// five row heights (24+44+44+24+48), plus the status row, the card padding and the border
        /// frame. The first pass guesses whether a vertical scrollbar is needed from the current
        /// card height. The new height can change that answer, so the second pass recomputes the
        /// width and the status height.
        /// </summary>
        private void LayoutTaxCard()
        {
            Panel body = Controls.Find("taxSettingsBody", true).OfType<Panel>().FirstOrDefault();
            AntdUI.Panel card = Controls.Find("taxSettingsCard", true).OfType<AntdUI.Panel>().FirstOrDefault();
            TableLayoutPanel fields = Controls.Find("taxSettingsFields", true).OfType<TableLayoutPanel>().FirstOrDefault();
            if (body == null || card == null || body.ClientSize.Width <= 0) return;
            bool vertical = body.ClientSize.Height < card.Height + body.Padding.Vertical;
            int scroll = vertical ? SystemInformation.VerticalScrollBarWidth : 0;
            int usableWidth = Math.Max(1, body.ClientSize.Width - scroll);
            // With a vertical scrollbar in right-to-left mode, the card is shifted right by the
            // scrollbar width.
            int rightPadding = vertical && !presentationLeftToRight ? scroll : 0;
            // Example: a client width of 552 with no scrollbar and 24+24 horizontal padding gives
            // min(640, 552-48-6) = 498.
            int width = Math.Min(640, Math.Max(1, usableWidth - body.Padding.Horizontal - 6));
            if (fields != null)
            {
                int frame = (int)Math.Ceiling(card.BorderWidth * 2);
                int textWidth = Math.Max(1, width - card.Padding.Horizontal - frame - lblStatus.Padding.Horizontal - lblStatus.Margin.Horizontal);
                // The height of the word-wrapped text at the available width, plus the label
                // padding, margin and 4, with a floor of 50. NoPrefix shows '&' literally.
                int statusHeight = Math.Max(50, TextRenderer.MeasureText(lblStatus.Text, lblStatus.Font,
                    new Size(textWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + lblStatus.Padding.Vertical + lblStatus.Margin.Vertical + 4);
                // Row 5 is the sixth row, the status label.
                fields.RowStyles[5].Height = statusHeight;
                // Example: status 50, card padding 4+4 and a border width of 1 (frame 2) give
                // 184+50+8+2 = 244.
                card.Height = 184 + statusHeight + card.Padding.Vertical + frame;
                bool nextVertical = body.ClientSize.Height < card.Height + body.Padding.Vertical;
                scroll = nextVertical ? SystemInformation.VerticalScrollBarWidth : 0;
                usableWidth = Math.Max(1, body.ClientSize.Width - scroll);
                rightPadding = nextVertical && !presentationLeftToRight ? scroll : 0;
                width = Math.Min(640, Math.Max(1, usableWidth - body.Padding.Horizontal - 6));
                textWidth = Math.Max(1, width - card.Padding.Horizontal - frame - lblStatus.Padding.Horizontal - lblStatus.Margin.Horizontal);
                statusHeight = Math.Max(50, TextRenderer.MeasureText(lblStatus.Text, lblStatus.Font,
                    new Size(textWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + lblStatus.Padding.Vertical + lblStatus.Margin.Vertical + 4);
                fields.RowStyles[5].Height = statusHeight;
                card.Height = 184 + statusHeight + card.Padding.Vertical + frame;
            }
            // x is the centred position in the usable width, never less than the left padding,
            // plus any scrollbar shift. y is the centred position, never above the top padding.
            card.SetBounds(rightPadding + Math.Max(body.Padding.Left, (usableWidth - width) / 2),
                Math.Max(body.Padding.Top, (body.ClientSize.Height - card.Height) / 2), width, card.Height);
            // A width of 0 leaves horizontal scrolling off. The height lets the body scroll
            // vertically when the window is shorter than the card.
            body.AutoScrollMinSize = new Size(0, Math.Max(0, card.Bottom + body.Padding.Bottom - 1));
            body.PerformLayout();
        }

        private void LayoutTaxHeader()
        {
            Panel header = Controls.Find("taxSettingsHeader", true).OfType<Panel>().FirstOrDefault();
            if (header != null) ScreenChrome.Relayout(header);
        }
        /// <summary>
        /// The checkbox sits at the left edge in left-to-right mode and at the right edge
        /// otherwise. The caption fills the rest of the row, 8 pixels away from the checkbox. Its
        /// mirroring is turned off so the explicit alignment is the one that applies.
        /// </summary>
        private void LayoutEnabledRow()
        {
            Panel row = Controls.Find("taxEnabledRow", true).OfType<Panel>().FirstOrDefault();
            Label label = Controls.Find("taxEnabledCaption", true).OfType<Label>().FirstOrDefault();
            if (row == null || label == null) return;
            bool leftToRight = presentationLeftToRight;
            chkEnabled.SetBounds(leftToRight ? 0 : row.ClientSize.Width - chkEnabled.Width, 0, chkEnabled.Width, row.ClientSize.Height);
            label.SetBounds(leftToRight ? chkEnabled.Right + 8 : 0, 0, Math.Max(0, row.ClientSize.Width - chkEnabled.Width - 8), row.ClientSize.Height);
            label.RightToLeft = RightToLeft.No;
            label.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
        }
        private static void StyleTaxAction(AntdUI.Button button, AppIcon icon)
        {
            DesktopComponents.StyleOutlinedFooterAction(button, false);
            button.Font = AppFonts.Create(10f, FontStyle.Bold);
            button.IconSvg = OutlinedIcons.Svg(icon, true);
            button.IconSize = new Size(18, 18);
        }

        /// <summary>
        /// Runs on the thread pool: the recovery step first, then the read. The country code is
        /// trimmed and upper-cased, so " ye" matches YE. With no settings row, the policy is
        /// disabled with a rate of 0.
        /// </summary>
        private static Task<TaxPolicy> ReadPolicyAsync()
        {
            return Task.Run(() =>
            {
                TaxSettingsRecovery.Recover();
                string country = TaxPolicyService.GetConfiguredCountryCode().Trim().ToUpperInvariant();
                var row = AccountingService.GetTaxSettings();
                bool enabled = row != null && Convert.ToBoolean(row["IsEnabled"]);
                decimal rate = row == null ? 0m : Convert.ToDecimal(row["TaxRate"]);
                return new TaxPolicy(country, enabled, rate);
            });
        }

        /// <summary>
        /// Returns false for a disposed form. If the Settings permission is no longer granted, it
        /// closes the form and returns false. It is checked before and after each await so the work
        /// stops if access changes while waiting.
        /// </summary>
        private bool HasSettingsAccess()
        {
            if (IsDisposed || Disposing) return false;
            if (PermissionService.CanOpen(AppPermission.Settings)) return true;
            Close();
            return false;
        }

        private async Task LoadSettingsAsync()
        {
            if (!HasSettingsAccess()) return;
            SetBusy(true, Present("جار تحميل سياسة الضريبة..."));
            try
            {
                var policy = await readPolicy();
                if (!HasSettingsAccess()) return;
                // Any code other than YE or SA selects the third item.
                cmbCountry.SelectedIndex = policy.CountryCode == "YE" ? 0
                    : policy.CountryCode == "SA" ? 1 : 2;
                // A value outside the box's 0–100 range makes NumericUpDown throw, which ends in
                // the catch below.
                numRate.Value = policy.Rate;
                chkEnabled.Checked = policy.IsEnabled;
                loaded = true;
                // The baseline is taken after all three inputs are set, so the freshly loaded
                // state does not count as an edit.
                ResetPolicyBaseline();
            }
            catch (Exception ex)
            {
                if (!HasSettingsAccess()) return;
                // After a failed read, loaded stays false, so the inputs stay disabled and
                // RefreshPolicyState leaves the error text in the status label.
                loaded = false;
                UiTheme.ShowOperationIssue(this, Present("تحميل إعدادات الضريبة"), ex, presentationLeftToRight, lblStatus);
                lblStatus.AccessibleName = lblStatus.Text;
            }
            finally { if (!IsDisposed) SetBusy(false, null); }
        }

        /// <summary>
        /// When busy, RefreshPolicyState returns before touching the status, so the given text
        /// stays. A null status lets RefreshPolicyState choose the text.
        /// </summary>
        private void SetBusy(bool value, string status)
        {
            busy = value;
            UseWaitCursor = value;
            RefreshPolicyState();
            if (status != null) lblStatus.Text = status;
        }

        /// <summary>
        /// Yemen disables the enabled checkbox and the rate; the rate also needs the checkbox
        /// checked; preview mode never enables save. The status text is left alone while busy, and
        /// also after a failed load with no save done.
        /// </summary>
        private void RefreshPolicyState()
        {
            bool yemen = SelectedCountry == "YE";
            cmbCountry.Enabled = loaded && !busy;
            chkEnabled.Enabled = loaded && !busy && !yemen;
            Label enabledLabel = Controls.Find("taxEnabledCaption", true).OfType<Label>().FirstOrDefault();
            if (enabledLabel != null)
            {
                enabledLabel.ForeColor = chkEnabled.Enabled ? UiTheme.Text : UiTheme.MutedText;
                enabledLabel.Cursor = chkEnabled.Enabled ? Cursors.Hand : Cursors.Default;
            }
            numRate.Enabled = loaded && !busy && !yemen && chkEnabled.Checked;
            btnSave.Enabled = loaded && !busy && !previewMode;
            if (busy) return;
            if (!loaded && !saveCompleted) return;
            if (saveCompleted)
            {
                lblStatus.Text = Present("تم حفظ إعدادات الضريبة. أغلق النافذة وأعد فتحها للمراجعة.");
                return;
            }
            lblStatus.Text = yemen
                ? Present("اليمن: الضريبة غير مطبقة؛ النسبة الفعلية 0%.")
                : Present("تطبّق الضريبة على الفواتير الجديدة فقط؛ المستندات السابقة تحتفظ بقيمها.");
        }

        /// <summary>
        /// The inputs are copied before the await. On success, loaded is set false so the inputs
        /// stay disabled and the unsaved check is off. saving is cleared before Close so
        /// FormClosing does not veto it. A close that was vetoed, or a modeless window still
        /// visible, throws into the catch. There saveCompleted shows a follow-up notice rather than
        /// offering a retry.
        /// </summary>
        private async void SaveSettings(object sender, EventArgs args)
        {
            if (previewMode || saveCompleted || !loaded || busy) return;
            if (!HasSettingsAccess()) return;
            decimal rate = numRate.Value;
            bool enabled = chkEnabled.Checked;
            string country = SelectedCountry;
            saving = true;
            SetBusy(true, Present("جار حفظ سياسة الضريبة..."));
            try
            {
                await savePolicy(rate, enabled, country);
                saveCompleted = true;
                SavedCountryCode = country;
                loaded = false;
                saving = false;
                if (!HasSettingsAccess()) return;
                DialogResult = DialogResult.OK;
                Close();
                // A modal dialog stays visible until its ShowDialog call returns, so the
                // visibility test is applied only to modeless use.
                if (closeWasCancelled || (!Modal && !IsDisposed && Visible))
                    throw new InvalidOperationException("Saved tax settings window did not close.");
            }
            catch (Exception ex)
            {
                saving = false;
                if (IsDisposed || Disposing) return;
                if (saveCompleted)
                {
                    // Clears the OK result set before Close, because the window did not close.
                    DialogResult = DialogResult.None;
                    if (PermissionService.CanOpen(AppPermission.Settings))
                        UiTheme.ShowCompletedOperationFollowUpFailure(this, "حفظ إعدادات الضريبة", country, ex,
                            "لا تكرر العملية؛ أغلق النافذة ثم افتحها مجددًا لمراجعة النتيجة.");
                    return;
                }
                if (!HasSettingsAccess()) return;
                UiTheme.ShowOperationIssue(this, Present("حفظ إعدادات الضريبة"), ex);
                // After a failed save, the stored policy is read again, which replaces the user's
                // edits.
                await LoadSettingsAsync();
            }
            finally
            {
                saving = false;
                // After a successful save, loaded is false, so this keeps every input disabled and
                // shows the saved message.
                if (!IsDisposed) SetBusy(false, null);
            }
        }

        /// <summary>
        /// Joins the country, the rate and 1 or 0 for the checkbox with '|'. The invariant culture
        /// keeps the key independent of the local decimal separator.
        /// </summary>
        private string ReadPolicyStateKey()
        {
            return SelectedCountry + "|" + numRate.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + (chkEnabled.Checked ? "1" : "0");
        }
        private void ResetPolicyBaseline() { policyBaseline = ReadPolicyStateKey(); }
        internal bool HasUnsavedPolicyChanges()
        {
            // Before a load, during a save or after a save there is nothing to lose, so no prompt
            // is raised.
            if (!loaded || saving || saveCompleted) return false;
            return !string.Equals(policyBaseline, ReadPolicyStateKey(), StringComparison.Ordinal);
        }
        private bool ConfirmDiscardUnsavedPolicy()
        {
            // Closing is allowed without asking in preview mode, when nothing has changed, or when
            // no session is authenticated.
            if (previewMode || !HasUnsavedPolicyChanges()) return true;
            if (!SessionContext.IsAuthenticated) return true;
            return confirmDiscardUnsaved != null
                ? confirmDiscardUnsaved()
                : UnsavedChangesDialog.ConfirmDiscard(this, presentationLeftToRight);
        }
        /// <summary>
        /// The fields table has six fixed rows: country label, combo box, enabled row, rate label,
        /// rate frame and status. Body is added before footer and header so its Fill docking takes
        /// the space left after they dock. The Arabic right-to-left defaults set here are later
        /// adjusted by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "إعدادات الحسابات والضرائب"; this.Name = "TaxSettingsForm";
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(600, 460);
            MinimumSize = new Size(420, 390);
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; MinimizeBox = true;
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            AutoScaleMode = AutoScaleMode.Dpi; AutoScroll = false;
            Panel header = new Panel { Name = "taxSettingsHeader", Dock = DockStyle.Top, Height = 90, Padding = new Padding(22, 12, 22, 10) };
            Label title = new Label { Name = "taxSettingsTitle", Text = "البلد وسياسة الضريبة", Dock = DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleRight, Font = AppFonts.Create(16F, FontStyle.Bold) };
            Label subtitle = new Label { Name = "taxSettingsSubtitle", Text = "تؤثر السياسة في الفواتير الجديدة فقط.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
            header.Controls.Add(subtitle); header.Controls.Add(title);
            Panel body = new Panel { Name = "taxSettingsBody", Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24, 8, 24, 4), BackColor = UiTheme.Background };
            AntdUI.Panel card = DesktopComponents.Card("taxSettingsCard"); card.Dock = DockStyle.None; card.Height = 230; card.Padding = new Padding(12, 4, 12, 4);
            TableLayoutPanel fields = new TableLayoutPanel { Name = "taxSettingsFields", Tag = "UiSurface", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, AutoScroll = false, RightToLeft = RightToLeft.Yes };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F)); fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F)); fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F)); fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F)); fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F)); fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            Label lblCountry = new Label { Name = "taxCountryLabel", Text = "بلد الضريبة", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
            cmbCountry = new ComboBox { Name = "cmbTaxCountry", DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "بلد الضريبة", TabIndex = 0 };
            cmbCountry.Items.AddRange(new object[] { "اليمن (YE)", "السعودية (SA)", "بلد آخر" }); cmbCountry.SelectedIndex = 0;
            Panel countryHost = new Panel { Name = "taxCountryHost", Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 4) };
            countryHost.Controls.Add(cmbCountry);
            countryHost.Resize += (sender, args) => cmbCountry.SetBounds(0, 0, countryHost.ClientSize.Width, 44);
            Panel enabledRow = new Panel { Name = "taxEnabledRow", Dock = DockStyle.Fill, BackColor = UiTheme.Surface };
            chkEnabled = new CheckBox { Name = "chkTaxEnabled", Text = string.Empty, Width = 24, Height = 44, AccessibleName = "تفعيل الضريبة", TabIndex = 1, Margin = Padding.Empty };
            Label enabledLabel = new Label { Name = "taxEnabledCaption", Text = "تفعيل الضريبة", AccessibleName = "حالة تفعيل الضريبة", TextAlign = ContentAlignment.MiddleRight };
            enabledRow.Controls.Add(chkEnabled); enabledRow.Controls.Add(enabledLabel);
            enabledRow.Resize += (sender, args) => LayoutEnabledRow();
            Label lblRate = new Label { Name = "taxRateLabel", Text = "نسبة الضريبة (%)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
            numRate = new NumericUpDown { Name = "numTaxRate", Dock = DockStyle.Fill, DecimalPlaces = 2, Minimum = 0, Maximum = 100, AccessibleName = "نسبة الضريبة", TabIndex = 2, Margin = new Padding(0, 2, 0, 4) };
            AntdUI.Panel rateFrame = DesktopComponents.NativeNumberFrame(numRate, "taxRateFrame");
            rateFrame.Dock = DockStyle.Fill; rateFrame.Margin = new Padding(0, 2, 0, 2);
            lblStatus = new Label { Name = "taxSettingsStatus", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(8), AccessibleName = "حالة إعدادات الضريبة" };
            FlowLayoutPanel actions = new FlowLayoutPanel { Name = "taxSettingsActions", Dock = DockStyle.Fill, FlowDirection = UiDirection.IsLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft, WrapContents = false, RightToLeft = RightToLeft.No, Padding = new Padding(22, 6, 22, 0) };
            btnSave = DesktopComponents.Action("btnSaveTaxSettings", "حفظ", AppIcon.Save, false); btnSave.Size = new Size(120, 44); btnSave.Enabled = false; btnSave.TabIndex = 3;
            btnCancel = DesktopComponents.Action("btnCancelTaxSettings", "إلغاء", AppIcon.Close, false); btnCancel.Size = new Size(120, 44); btnCancel.DialogResult = DialogResult.Cancel; btnCancel.TabIndex = 4;
            actions.Controls.Add(btnSave); actions.Controls.Add(btnCancel);
            fields.Controls.Add(lblCountry, 0, 0); fields.Controls.Add(countryHost, 0, 1);
            fields.Controls.Add(enabledRow, 0, 2); fields.Controls.Add(lblRate, 0, 3); fields.Controls.Add(rateFrame, 0, 4); fields.Controls.Add(lblStatus, 0, 5);
            card.Controls.Add(fields); body.Controls.Add(card);
            Panel footer = new Panel { Name = "taxSettingsFooter", Dock = DockStyle.Bottom, Height = 62, BackColor = UiTheme.Background };
            footer.Controls.Add(actions); Controls.Add(body); Controls.Add(footer); Controls.Add(header);
            AcceptButton = btnSave; CancelButton = btnCancel;
            UiTheme.ApplyDialogHeader(header, title, subtitle, null); UiTheme.ApplyFieldLabels(lblCountry, lblRate);
            lblStatus.Font = AppFonts.Create(9F, FontStyle.Bold); UiTheme.ApplyTo(btnSave); UiTheme.ApplyTo(btnCancel); AntdThemeAdapter.Apply(card); WinFormsShapeAdapter.ApplyInput(cmbCountry);
        }
    }
}
