/*
 * Shows a dialog that lists the Saudi regulated features in a grid and lets a user with settings
 * permission choose a new mode for each one and save it with an audit reason. Features are read
 * through the readFeatures delegate on Load. The user edits only the RequestedMode column.
 * SaveChanges compares those choices with the loaded snapshot and passes only the differences to
 * changeModes, then reloads from source. The fields features, requiresReload and saving together
 * decide when saving is allowed, and a failed load or a failure after a save clears the snapshot
 * until the next successful reload. Preview mode shows two fixed sample rows, never loads, and
 * keeps saving disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace telvitia
{
    internal sealed class SaudiCommercialSettingsForm : Form
    {
        private readonly DataGridView grid;
        private readonly TextBox reasonText;
        private readonly Label statusLabel;
        private readonly AntdUI.Button saveButton;
        private readonly AntdUI.Button closeButton;
        /// <summary>
        /// When true, the form is a layout preview: no features are loaded and every save path is
        /// blocked.
        /// </summary>
        private readonly bool previewMode;
        /// <summary>
        /// True for left-to-right presentation. Present then translates the built-in Arabic text,
        /// and DisplayMode shows enum names instead of Arabic mode words.
        /// </summary>
        private readonly bool presentationLeftToRight;
        private readonly Func<IReadOnlyList<SaudiCommercialFeature>> readFeatures;
        private readonly Action<IReadOnlyDictionary<string, SaudiFeatureMode>, string> changeModes;
        /// <summary>
        /// Snapshot from the last successful load. SaveChanges compares rows against it, and it is
        /// null whenever the grid may no longer match the source.
        /// </summary>
        private IReadOnlyList<SaudiCommercialFeature> features;
        /// <summary>
        /// Set while the grid is considered out of date, which keeps saving disabled until
        /// ReloadFeaturesCore finishes.
        /// </summary>
        private bool requiresReload;
        /// <summary>
        /// Guards SaveChanges against a second run while one is in progress, and disables the
        /// button during that time.
        /// </summary>
        private bool saving;

        internal bool PresentationLeftToRight { get { return presentationLeftToRight; } }

        /// <summary>
        /// The public and shorter constructors follow the active UI language and use
        /// SaudiCommercialFeatureSettings as both the data source and the sink for changes.
        /// </summary>
        public SaudiCommercialSettingsForm() : this(false, UiLanguageCatalog.IsEnglishActive) { }
        internal SaudiCommercialSettingsForm(bool previewMode) : this(previewMode, UiLanguageCatalog.IsEnglishActive) { }
        internal SaudiCommercialSettingsForm(bool previewMode, bool presentationLeftToRight)
            : this(previewMode, presentationLeftToRight, SaudiCommercialFeatureSettings.GetAll, SaudiCommercialFeatureSettings.ChangeModes) { }
        internal SaudiCommercialSettingsForm(bool previewMode, bool presentationLeftToRight,
            Func<IReadOnlyList<SaudiCommercialFeature>> readFeatures,
            Action<IReadOnlyDictionary<string, SaudiFeatureMode>, string> changeModes)
        {
            // Both delegates are required, because loading and saving call them without further
            // null checks.
            this.readFeatures = readFeatures ?? throw new ArgumentNullException("readFeatures");
            this.changeModes = changeModes ?? throw new ArgumentNullException("changeModes");
            this.previewMode = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
            Text = Present("إعدادات المعايير السعودية");
            Name = "SaudiCommercialSettingsForm";
            RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !presentationLeftToRight;
            StartPosition = FormStartPosition.CenterParent;
            // The minimum height is derived from a 620x470 client area, so the frame's borders are
            // included in the limit.
            ClientSize = new Size(880, 570); MinimumSize = new Size(620, SizeFromClientSize(new Size(620, 470)).Height);
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; MinimizeBox = true;
            Font = AppFonts.Create(9.5f); BackColor = UiTheme.Background;
            var captionAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            var header = new Panel { Name = "saudiCommercialHeader", Dock = DockStyle.Top, Height = 80, Padding = Padding.Empty };
            var title = new Label { Name = "saudiCommercialTitle", Text = Present("المزايا المنظمة — السعودية"), Dock = DockStyle.None, Height = 40, TextAlign = captionAlign, AutoEllipsis = true, Font = AppFonts.Create(16, FontStyle.Bold) };
            var hint = new Label { Name = "saudiCommercialHint", Text = Present("إعدادات المعايير السعودية"), Dock = DockStyle.None, Height = 24, TextAlign = captionAlign, AutoEllipsis = true };
            header.Controls.Add(hint); header.Controls.Add(title);
            var body = new Panel { Name = "saudiCommercialBody", Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 18), BackColor = UiTheme.Background };
            var note = new Label { Name = "saudiCommercialPolicyNote", Dock = DockStyle.Top, Height = 44, Text = Present("الإلغاء يوقف الاستخدام الجديد فقط ولا يحذف فواتير أو دفعات. الإنتاج الحي محجوب حتى الاعتماد الرسمي."), TextAlign = captionAlign, ForeColor = UiTheme.MutedText, Font = AppFonts.Create(9.5f) };
            AntdUI.Panel card = DesktopComponents.Card("saudiCommercialCard");
            card.Dock = DockStyle.Fill; card.Padding = new Padding(18);
            // The grid itself is editable, but every column except RequestedMode is marked
            // read-only, so only the mode choice can change.
            grid = new DataGridView { Name = "saudiFeaturesGrid", Dock = DockStyle.Fill, ReadOnly = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoGenerateColumns = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = UiTheme.Surface, BorderStyle = BorderStyle.FixedSingle, AccessibleName = Present("المزايا المنظمة السعودية") };
            // This hidden column carries the feature key that SaveChanges reads back for each row.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FeatureKey", Visible = false });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Feature", HeaderText = Present("الميزة"), ReadOnly = true, Width = 185 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = Present("الوصف"), ReadOnly = true, MinimumWidth = 220, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CurrentMode", HeaderText = Present("الحالة الحالية"), ReadOnly = true, Width = 120 });
            // The drop-down offers only Disabled, Simulator and Test, which are the same three
            // modes TryReadMode accepts. The items use DisplayMode text, so the stored cell value
            // is display text that has to be parsed back.
            var combo = new DataGridViewComboBoxColumn { Name = "RequestedMode", HeaderText = Present("التغيير"), Width = 120, FlatStyle = FlatStyle.Flat };
            combo.Items.Add(DisplayMode(SaudiFeatureMode.Disabled, presentationLeftToRight));
            combo.Items.Add(DisplayMode(SaudiFeatureMode.Simulator, presentationLeftToRight));
            combo.Items.Add(DisplayMode(SaudiFeatureMode.Test, presentationLeftToRight));
            grid.Columns.Add(combo);
            grid.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            grid.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
            grid.ColumnHeadersDefaultCellStyle.Alignment = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            var reasonPanel = new Panel { Name = "saudiCommercialReasonPanel", Dock = DockStyle.Bottom, Height = 80, Padding = new Padding(0, 10, 0, 0) };
            var reasonLabel = new Label { Name = "saudiCommercialReasonLabel", Text = Present("سبب التغيير للتدقيق"), Dock = DockStyle.Top, Height = 24, TextAlign = captionAlign };
            reasonText = new TextBox { Name = "saudiCommercialReasonText", AutoSize = false, MaxLength = 500, AccessibleName = Present("سبب الإضافة أو الإلغاء") };
            var reasonFrame = DesktopComponents.NativeTextFrame(reasonText, "saudiCommercialReasonFrame", false);
            reasonFrame.Dock = DockStyle.Bottom; reasonFrame.Height = 44;
            reasonPanel.Controls.Add(reasonFrame);
            reasonPanel.Controls.Add(reasonLabel);
            statusLabel = new Label { Name = "saudiCommercialStatus", Dock = DockStyle.Bottom, Height = 46, TextAlign = captionAlign, AutoEllipsis = true, Padding = new Padding(8, 0, 8, 0), ForeColor = UiTheme.MutedText, AccessibleName = Present("حالة إعدادات المعايير السعودية") };
            var actions = new FlowLayoutPanel { Name = "saudiCommercialActions", Dock = DockStyle.Bottom, Height = 70, FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(24, 13, 24, 0), BackColor = UiTheme.Background };
            var iconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Right : AntdUI.TAlignMini.Left;
            saveButton = new AccessibleAntdButton { Name = "saveSaudiCommercialSettings", Text = Present("حفظ التغييرات المدققة"), Width = 200, Height = 44, AccessibleName = Present("حفظ التغييرات المدققة"), IconSvg = OutlinedIcons.Svg(AppIcon.Save, true), IconSize = new Size(18, 18), IconPosition = iconPosition };
            closeButton = new AccessibleAntdButton { Name = "closeSaudiCommercialSettings", Text = Present("إغلاق"), Width = 120, Height = 44, AccessibleName = Present("إغلاق إعدادات المعايير السعودية"), IconSvg = OutlinedIcons.Svg(AppIcon.Close, true), IconSize = new Size(18, 18), IconPosition = iconPosition };
            saveButton.Click += SaveChanges; closeButton.Click += delegate { Close(); };
            actions.Controls.Add(saveButton); actions.Controls.Add(closeButton);
            card.Controls.Add(grid); card.Controls.Add(reasonPanel); card.Controls.Add(statusLabel);
            body.Controls.Add(note); body.Controls.Add(card); Controls.Add(body); Controls.Add(actions); Controls.Add(header);
            UiTheme.Apply(this);

            UiDirection.Apply(this, presentationLeftToRight);
            // In preview mode, the status strip that the theme may add is looked up by name and
            // disposed when it is found.
            if (previewMode) {
                var statusStrip = Controls.Find("__UiStatusStrip", true).Length == 0 ? null : Controls.Find("__UiStatusStrip", true)[0];
                if (statusStrip != null) statusStrip.Dispose();
            }
            UiTheme.ApplyDialogHeader(header, title, hint);
            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً"); UiTheme.ApplyFieldLabels(reasonLabel); UiTheme.ApplyInfoLabels(statusLabel);
            statusLabel.BorderStyle = BorderStyle.None; statusLabel.TextAlign = captionAlign; DesktopComponents.StyleNativeTextFrame(reasonFrame, reasonText);
            // This and the following lines set direction, alignment, colors and button text again
            // after the theme and direction helpers have run, so these values are the ones that
            // take effect.
            StartPosition = FormStartPosition.CenterParent; header.BackColor = UiTheme.Background; title.ForeColor = UiTheme.Text; hint.ForeColor = UiTheme.MutedText; title.RightToLeft = hint.RightToLeft = RightToLeft.No; title.TextAlign = hint.TextAlign = captionAlign;
            actions.BackColor = UiTheme.Background; actions.RightToLeft = RightToLeft.No; actions.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.PrimaryDark; grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
            reasonPanel.BackColor = UiTheme.Surface; reasonLabel.BackColor = UiTheme.Surface; reasonLabel.ForeColor = UiTheme.Text; reasonText.BackColor = UiTheme.Surface; reasonText.ForeColor = UiTheme.Text;
            // Content direction of the reason box is reapplied when it loses focus and on every
            // text change, and once now for the initial empty state.
            reasonText.Leave += delegate { ApplyReasonDirection(); };
            reasonText.TextChanged += delegate { ApplyReasonDirection(); };
            ApplyReasonDirection();
            DesktopComponents.StyleOutlinedFooterAction(saveButton, false);
            DesktopComponents.StyleOutlinedFooterAction(closeButton, false);
            grid.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            grid.ColumnHeadersDefaultCellStyle.Alignment = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            grid.DefaultCellStyle.Alignment = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            saveButton.Text = saveButton.AccessibleName = Present("حفظ التغييرات المدققة"); closeButton.Text = Present("إغلاق"); closeButton.AccessibleName = Present("إغلاق إعدادات المعايير السعودية");
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 60;
            grid.ScrollBars = ScrollBars.Both;
            AntdThemeAdapter.Apply(card);
            header.AccessibleName = title.Text; body.AccessibleName = Present("إعدادات المعايير السعودية"); card.AccessibleName = grid.AccessibleName;
            reasonPanel.AccessibleName = reasonLabel.Text; reasonFrame.AccessibleName = reasonText.AccessibleName; actions.AccessibleName = saveButton.Text;
            grid.Columns["Description"].DefaultCellStyle.WrapMode = DataGridViewTriState.True; grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            // Re-lays out the header on every resize and keeps its accessible names in step with
            // the title and hint text.
            Action layoutHeader = delegate { ScreenChrome.Relayout(header); title.AutoEllipsis = true; header.AccessibleName = title.AccessibleName = title.Text; hint.AccessibleName = hint.Text; };
            header.Resize += delegate { layoutHeader(); };
            layoutHeader();
            // The layout switches to compact spacing when the client height is below 560. The
            // default 570 gets the normal spacing; resizing to 500 gives body padding 12/12, card
            // padding 12, and a 64-high action bar with top padding 10.
            Action layoutBody = delegate {
                bool compact = ClientSize.Height < 560;
                body.Padding = compact ? new Padding(24, 12, 24, 12) : new Padding(24, 20, 24, 18);
                card.Padding = new Padding(compact ? 12 : 18);
                actions.Height = compact ? 64 : 70; actions.Padding = new Padding(24, compact ? 10 : 13, 24, 0);
            };
            Resize += delegate { layoutBody(); };
            layoutBody();
            // Preview fills two sample rows directly and never subscribes to Load, so readFeatures
            // is never called. Otherwise features load when the form first loads.
            if (previewMode) {
                saveButton.Enabled = false;
                AddFeatureRow("simulation", "فواتير تجريبية", "إعدادات المحاكاة والتحقق المحلي", SaudiFeatureMode.Simulator);
                AddFeatureRow("testing", "الربط الضريبي", "اختبار التكامل دون إنتاج حي", SaudiFeatureMode.Test);
                UiTheme.SetStatus(statusLabel, Present("معاينة تخطيط فقط؛ الحفظ غير متاح."));
            }
            else Load += delegate { ReloadFeatures(); };
        }

        /// <summary>
        /// Returns false for a disposed or disposing form. If settings permission has been lost,
        /// the dialog closes itself and also returns false, so callers must stop right away.
        /// </summary>
        private bool HasSettingsAccess()
        {
            if (IsDisposed || Disposing) return false;
            if (PermissionService.CanOpen(AppPermission.Settings)) return true;
            Close();
            return false;
        }

        /// <summary>
        /// Save is enabled only outside preview, when no save is running, when a fresh snapshot is
        /// loaded and when permission still holds.
        /// </summary>
        private void UpdateSaveAvailability()
        {
            if (IsDisposed || Disposing) return;
            saveButton.Enabled = !previewMode && !saving && !requiresReload && features != null
                && PermissionService.CanOpen(AppPermission.Settings);
        }

        /// <summary>
        /// Puts the form into the stale state. With features set to null, SaveChanges returns
        /// early, and the disabled grid stops edits on rows that may no longer match the source.
        /// </summary>
        private void MarkFeaturesStale()
        {
            requiresReload = true;
            features = null;
            grid.Enabled = false;
            saveButton.Enabled = false;
        }

        /// <summary>
        /// Returns true only when rows and snapshot were refreshed. Access is checked again after
        /// readFeatures so that rows are not written into a form that was closed or lost permission
        /// in the meantime. features, requiresReload and the grid's enabled state are restored only
        /// after every row has been added, so a failure partway through leaves the form stale.
        /// </summary>
        private bool ReloadFeaturesCore()
        {
            if (!HasSettingsAccess()) return false;
            MarkFeaturesStale();
            var loaded = readFeatures();
            if (!HasSettingsAccess()) return false;
            grid.Rows.Clear();
            // Each loaded feature becomes one row. An empty list leaves an empty grid with saving
            // still allowed.
            foreach (var feature in loaded)
                AddFeatureRow(feature.FeatureKey, feature.DisplayName, feature.Description, feature.Mode);
            UiTheme.SetStatus(statusLabel, Present("الحالات: معطل، محاكاة، اختبار. وضع الإنتاج محجوب في هذه النسخة.")); statusLabel.AccessibleName = statusLabel.Text;
            features = loaded;
            requiresReload = false;
            grid.Enabled = true;
            UpdateSaveAvailability();
            return true;
        }

        private void ReloadFeatures()
        {
            // Any exception from reading or filling rows is logged. The support code that logging
            // returns is appended to the status text, and the form stays stale.
            try { ReloadFeaturesCore(); }
            catch (Exception ex)
            {
                MarkFeaturesStale();
                var supportCode = AppDiagnostics.Log("SaudiCommercialSettings:Load", ex);
                UiTheme.SetStatus(statusLabel, Present("لا تتوفر إعدادات المعايير السعودية. رمز الدعم: ") + supportCode, false);
                statusLabel.AccessibleName = statusLabel.Text;
            }
        }

        /// <summary>
        /// Presents the name and description in the active language. Both CurrentMode and
        /// RequestedMode start with the same mode text, so an untouched row yields no change when
        /// saving.
        /// </summary>
        private void AddFeatureRow(string key, string name, string description, SaudiFeatureMode mode)
        {
            string displayName = Present(name);
            string displayDescription = Present(description);
            // The values follow the column order: key, name, description, current mode, requested
            // mode.
            int rowIndex = grid.Rows.Add(key, displayName, displayDescription, DisplayMode(mode, presentationLeftToRight), DisplayMode(mode, presentationLeftToRight));
            // Each cell's tooltip shows its full value, which helps with narrow columns.
            foreach (DataGridViewCell cell in grid.Rows[rowIndex].Cells) cell.ToolTipText = Convert.ToString(cell.Value);
        }

        /// <summary>
        /// The changed flag records whether changeModes has already run. A failure before that
        /// point is reported as an ordinary issue; a failure after it means the save took effect
        /// but the follow-up reload or access check did not complete.
        /// </summary>
        private void SaveChanges(object sender, EventArgs e)
        {
            if (previewMode || saving || requiresReload || features == null) return;
            if (!HasSettingsAccess()) return;
            bool changed = false;
            // Keys are matched ignoring case. Two rows whose keys differ only in case make Add
            // throw, and that is handled as a failure before saving.
            var changes = new Dictionary<string, SaudiFeatureMode>(StringComparer.OrdinalIgnoreCase);
            saving = true;
            UpdateSaveAvailability();
            try
            {
                // A drop-down choice still being edited is not in the cell value until it is
                // committed, so it is committed and the edit is ended before rows are read.
                if (grid.IsCurrentCellDirty && !grid.CommitEdit(DataGridViewDataErrorContexts.Commit))
                    throw new InvalidOperationException("تعذر اعتماد حالة الميزة المحددة.");
                if (!grid.EndEdit()) throw new InvalidOperationException("أكمل تعديل الحالة قبل الحفظ.");
                foreach (DataGridViewRow row in grid.Rows)
                {
                    var key = Convert.ToString(row.Cells["FeatureKey"].Value);
                    SaudiFeatureMode requested;
                    if (!TryReadMode(Convert.ToString(row.Cells["RequestedMode"].Value), out requested))
                        throw new InvalidOperationException("اختر حالة صالحة لكل ميزة.");
                    // Rows are compared with the loaded snapshot, not with the CurrentMode text.
                    // For example, two rows where only one moved from Simulator to Test produce a
                    // single entry mapping that key to Test.
                    if (FindFeature(key).Mode != requested) changes.Add(key, requested);
                }
                // Returning here still runs the finally block, which clears saving and re-enables
                // the button.
                if (changes.Count == 0) { UiTheme.SetStatus(statusLabel, Present("لا توجد تغييرات للحفظ.")); statusLabel.AccessibleName = statusLabel.Text; return; }
                changeModes(changes, reasonText.Text);
                changed = true;
                // After the change is applied, a lost permission or closed form ends the save
                // silently.
                if (!HasSettingsAccess()) return;
                // Marking the form stale before reloading keeps saving blocked if the reload stops
                // early. The reason is cleared so the next change needs a new one.
                requiresReload = true;
                reasonText.Clear();
                if (!ReloadFeaturesCore()) return;
                AppNotifications.Show(this, Present("تم حفظ الإعدادات وتسجيل التغيير في سجل التدقيق."), Present("تم الحفظ"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The changes are already applied, so the form is made stale and the message names
                // the changed keys instead of suggesting the save failed.
                if (changed)
                {
                    MarkFeaturesStale();
                    UiTheme.ShowCompletedOperationFollowUpFailure(this, "حفظ إعدادات المعايير السعودية", string.Join(", ", changes.Keys), ex);
                }
                else UiTheme.ShowOperationIssue(this, Present("حفظ إعدادات المعايير السعودية"), ex);
            }
            finally { saving = false; UpdateSaveAvailability(); }
        }

        /// <summary>
        /// Throws when a grid key has no match in the snapshot. SaveChanges turns this into an
        /// operation issue before anything is saved.
        /// </summary>
        private SaudiCommercialFeature FindFeature(string key)
        {
            foreach (var feature in features)
                if (string.Equals(feature.FeatureKey, key, StringComparison.OrdinalIgnoreCase)) return feature;
            throw new InvalidOperationException("الميزة غير موجودة.");
        }

        /// <summary>
        /// Any mode other than the three listed, production included, gets the production word.
        /// TryReadMode never accepts that word.
        /// </summary>
        private static string ArabicMode(SaudiFeatureMode mode)
        {
            switch (mode)
            {
                case SaudiFeatureMode.Disabled: return "معطلة";
                case SaudiFeatureMode.Simulator: return "محاكاة";
                case SaudiFeatureMode.Test: return "اختبار";
                default: return "إنتاج";
            }
        }

        /// <summary>
        /// Left-to-right shows the enum name, for example "Simulator"; right-to-left shows the
        /// Arabic word.
        /// </summary>
        private static string DisplayMode(SaudiFeatureMode mode, bool leftToRight)
        {
            return leftToRight ? mode.ToString() : ArabicMode(mode);
        }

        /// <summary>
        /// Text in the code is written in Arabic, and it is translated only for left-to-right
        /// presentation.
        /// </summary>
        private string Present(string arabic)
        {
            return presentationLeftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;
        }

        private void ApplyReasonDirection()
        {
            UiDirection.ApplyContentDirection(reasonText, presentationLeftToRight);
        }

        /// <summary>
        /// Accepts either the exact Arabic word, compared by ordinal, or the enum name ignoring
        /// case, and only for Disabled, Simulator and Test. So "test" gives Test, while null, a
        /// production value or any other text returns false with mode set to Disabled.
        /// </summary>
        internal static bool TryReadMode(string value, out SaudiFeatureMode mode)
        {
            foreach (var candidate in new[] { SaudiFeatureMode.Disabled, SaudiFeatureMode.Simulator, SaudiFeatureMode.Test })
            {
                if (string.Equals(value, ArabicMode(candidate), StringComparison.Ordinal)
                    || string.Equals(value, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    mode = candidate; return true;
                }
            }
            mode = SaudiFeatureMode.Disabled; return false;
        }
    }
}
