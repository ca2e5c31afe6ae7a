/*
 * A Windows Forms dialog that lets a user pick an .xlsx workbook of medicine definitions, reads
 * and validates it on a worker thread into a preview shown in a read-only grid, and then sends the
 * validated medicines to the application's catalog import service. Status text is kept as an
 * untranslated source string plus format arguments, or as a flag that means "summarise the
 * preview". That lets LayoutContent rebuild and re-localize it whenever the direction or size
 * changes. The operationInProgress flag guards every action and blocks closing while a read or
 * import runs. SetBusy re-derives the enabled state of each button from that flag, the current
 * preview and the Settings permission.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// The form builds its controls once in BuildLayout and later finds the panels by their Name,
    /// so those names must stay in step with the lookups in ApplyPresentation, ApplyVisualTheme,
    /// LayoutActions and LayoutContent.
    /// </summary>
    internal sealed class MedicineCatalogImportForm : Form
    {
        /// <summary>
        /// When true, the form only shows a sample row: choosing a file, saving the template and
        /// approving are all refused.
        /// </summary>
        private readonly bool previewMode;
        private readonly Label fileName = new Label { Name = "catalogImportFileName" };
        private readonly Label status = new Label { Name = "catalogImportStatus" };
        private readonly DataGridView grid = new DataGridView { Name = "catalogImportGrid", AccessibleName = "معاينة أصناف Excel" };
        private readonly AntdUI.Button choose = DesktopComponents.Action("catalogImportChoose", "اختيار ملف", AppIcon.Search, false);
        private readonly AntdUI.Button template = DesktopComponents.Action("catalogImportTemplate", "تنزيل قالب", AppIcon.Report, false);
        private readonly AntdUI.Button approve = DesktopComponents.Action("catalogImportApprove", "اعتماد الأصناف", AppIcon.Confirm, false);
        private readonly AntdUI.Button details = DesktopComponents.Action("catalogImportErrors", "تفاصيل الأخطاء", AppIcon.Compliance, false);
        private readonly AntdUI.Button close = DesktopComponents.Action("catalogImportClose", "إغلاق", AppIcon.Close, false);
        /// <summary>
        /// The last successfully read workbook, or null before a read, while a new read runs, and
        /// after a successful import; approve depends on it being non-null and valid.
        /// </summary>
        private MedicineCatalogWorkbookPreview? preview;
        /// <summary>
        /// Set for the whole duration of a read or import; it makes the action methods return early
        /// and makes FormClosing cancel the close.
        /// </summary>
        private bool operationInProgress;
        /// <summary>
        /// Chooses between the Arabic source text and its translation, and the flow direction of
        /// the footer buttons.
        /// </summary>
        private bool leftToRight;
        private string? selectedFileName;
        /// <summary>
        /// The untranslated status format string, kept so a direction change can translate it again
        /// instead of re-translating already translated text.
        /// </summary>
        private string? statusSource;
        private object[] statusArguments = Array.Empty<object>();
        /// <summary>
        /// Null means neutral styling, true success and false failure, as passed to
        /// UiTheme.SetStatus.
        /// </summary>
        private bool? statusSuccess;
        /// <summary>
        /// When true, the status is built from the preview's row and issue counts instead of
        /// statusSource.
        /// </summary>
        private bool previewStatus;
        /// <summary>
        /// Re-entrancy guard: LayoutContent changes control heights inside a layout pass, and these
        /// changes can lead back into it.
        /// </summary>
        private bool layingOutContent;

        internal MedicineCatalogImportForm(bool previewMode = false)
        {
            this.previewMode = previewMode;
            leftToRight = UiDirection.IsLeftToRight;
            Name = "MedicineCatalogImportForm";
            Text = Localize("استيراد ملف إكسل لتعريفات الأصناف");
            ClientSize = new System.Drawing.Size(980, 680);
            MinimumSize = new System.Drawing.Size(640, 480);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true; MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            Font = AppFonts.Create(9.5f);
            KeyPreview = true;
            // KeyPreview lets the form see Escape before the focused control; Close still goes
            // through the FormClosing guard below.
            KeyDown += (_, args) => { if (args.KeyCode == Keys.Escape) Close(); };
            BuildLayout();
            UiTheme.Apply(this);
            ApplyVisualTheme();
            // Every resize recomputes how many rows the footer buttons wrap into, and that in turn
            // resizes the content.
            Resize += (_, _) => LayoutActions();

            // Nothing has been read yet, so there is nothing to approve or list.
            approve.Enabled = false; details.Enabled = false;
            if (previewMode)
            {
                choose.Enabled = false;
                template.Enabled = false;
                // The sample row is added to the real template table, so the grid shows the same
                // columns the template file would have.
                DataTable sample = MedicineCatalogWorkbook.CreateTemplate();
                sample.Rows.Add("باراسيتامول 500 mg", "6281234567890", "10", "15", "2026-01-01", "2027-01-01", "شركة الدواء");
                grid.DataSource = sample;
                SetStatus("معاينة مرئية؛ لم يُقرأ ملف أو تُفتح قاعدة بيانات.");
            }
            else SetStatus("استورد تعريفات جديدة برصيد صفر؛ أدخل الكميات وتكلفتها عبر شاشة المشتريات المعتمدة.");
            // Applies the text, direction and layout for the start-up direction; it relies on
            // BuildLayout having created the named panels.
            ApplyPresentation(leftToRight);
            if (previewMode) UiTheme.RemoveStatusStrip(this);

            // Refuses to close while a read or import runs, so the async continuation never lands
            // on a closed form; the user is told to wait instead.
            FormClosing += (_, args) =>
            {
                if (!operationInProgress) return;
                args.Cancel = true;
                SetStatus("العملية جارية؛ انتظر اكتمال المعاينة أو الاستيراد.");
            };
        }

        /// <summary>
        /// Arabic is the source language, and a translation is looked up only in left-to-right
        /// mode.
        /// </summary>
        private string Localize(string arabicText) => leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;

        /// <summary>
        /// Can be called again at run time to switch language. Every text is rebuilt from its
        /// Arabic source, and LayoutContent re-measures the status for the new direction.
        /// </summary>
        internal void ApplyPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            Text = Localize("استيراد ملف إكسل لتعريفات الأصناف");
            Panel header = (Panel)Controls["catalogImportHeader"]!;
            header.Controls["catalogImportTitle"]!.Text = Text;
            header.Controls["catalogImportHint"]!.Text = Localize("استيراد أصناف Excel");
            header.Controls["catalogImportHint"]!.AccessibleDescription = Localize("حمّل القالب، أدخل الأصناف والشركة المسجلة، ثم راجع الصفوف قبل الاعتماد. أدخل الكميات لاحقًا من المشتريات.");
            choose.Text = Localize("اختيار ملف"); template.Text = Localize("تنزيل قالب"); approve.Text = Localize("اعتماد الأصناف"); details.Text = Localize("تفاصيل الأخطاء"); close.Text = Localize("إغلاق");
            choose.AccessibleName = choose.Text; template.AccessibleName = template.Text; approve.AccessibleName = approve.Text; details.AccessibleName = details.Text; close.AccessibleName = close.Text;
            grid.AccessibleName = Localize("معاينة أصناف Excel");
            // Uses the remembered file name, so the label survives a language switch.
            fileName.Text = selectedFileName == null ? Localize("لم يتم اختيار ملف.") : string.Format(Localize("الملف: {0}"), selectedFileName);
            fileName.AccessibleName = fileName.Text;
            UiDirection.Apply(this, leftToRight);
            UiTheme.ApplyStatusStripPresentation(this, leftToRight);
            ApplyGridHeaders();
            ApplyVisualTheme();
            LayoutContent();
        }

        /// <summary>
        /// Prefers DataPropertyName as the translation key because it keeps the source column name.
        /// After the first call HeaderText is already translated, so repeated calls stay stable and
        /// don't translate a translation.
        /// </summary>
        private void ApplyGridHeaders()
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                string source = string.IsNullOrWhiteSpace(column.DataPropertyName) ? column.HeaderText : column.DataPropertyName!;
                column.HeaderText = Localize(source);
            }
        }

        private void BuildLayout()
        {
            // Within each container, the control added last is docked first. So the title takes
            // the top of the header and the hint fills the rest.
            Panel header = new Panel { Name = "catalogImportHeader", Dock = DockStyle.Top, Height = 108, Padding = new System.Windows.Forms.Padding(24, 12, 24, 8) };
            Label title = new Label { Name = "catalogImportTitle", Dock = DockStyle.Top, Height = 38, Text = "استيراد ملف إكسل لتعريفات الأصناف", TextAlign = System.Drawing.ContentAlignment.MiddleRight, Font = AppFonts.Create(16f, System.Drawing.FontStyle.Bold) };
            Label hint = new Label { Name = "catalogImportHint", Dock = DockStyle.Fill, Text = "استيراد أصناف Excel", TextAlign = System.Drawing.ContentAlignment.MiddleRight };
            header.Controls.Add(hint); header.Controls.Add(title);

            Panel info = new Panel { Name = "catalogImportInfo", Dock = DockStyle.Bottom, Height = 80, Padding = new System.Windows.Forms.Padding(24, 4, 24, 4) };
            fileName.Dock = DockStyle.Top; fileName.Height = 29; fileName.Text = Localize("لم يتم اختيار ملف.");
            fileName.TextAlign = System.Drawing.ContentAlignment.MiddleRight; fileName.AutoEllipsis = true;
            status.Dock = DockStyle.Fill; status.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            info.Controls.Add(status); info.Controls.Add(fileName);

            // The height given here is only a starting value; LayoutActions replaces it based on
            // how many rows the buttons wrap into.
            FlowLayoutPanel actions = new FlowLayoutPanel { Name = "catalogImportFooter", Dock = DockStyle.Bottom, Height = 68, WrapContents = false, AutoScroll = false, Padding = new System.Windows.Forms.Padding(20, 10, 20, 8) };
            // Async handlers: exceptions are caught inside ChooseFileAsync, LoadFileAsync and
            // ImportAsync, so none escape to the message loop.
            choose.Size = new System.Drawing.Size(124, 44); choose.Click += async (_, _) => await ChooseFileAsync();
            template.Size = new System.Drawing.Size(132, 44); template.Click += (_, _) => SaveTemplate();
            approve.Size = new System.Drawing.Size(146, 44); approve.Click += async (_, _) => await ImportAsync();
            close.Size = new System.Drawing.Size(100, 44); close.Click += (_, _) => Close();
            details.Size = new System.Drawing.Size(124, 44); details.Click += (_, _) => ShowAllErrors();
            actions.Controls.Add(choose); actions.Controls.Add(template); actions.Controls.Add(details);
            actions.Controls.Add(approve); actions.Controls.Add(close);

            // The Tag marker is passed to UiTheme so the grid's direction handling can tell this
            // grid apart; the grid is view-only because edits would not reach the preview.
            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.Tag = UiTheme.PreserveLocalizedGridDirection; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            UiTheme.ApplyDataGridQuality(grid, Localize("اختر ملف Excel لعرض الأصناف."));
            // Because of the reverse dock order, the header takes the top, the footer the very
            // bottom, the info panel sits above the footer, and the grid fills what remains.
            Controls.Add(grid); Controls.Add(info); Controls.Add(actions); Controls.Add(header);
        }

        private void ApplyVisualTheme()
        {
            Panel header = (Panel)Controls["catalogImportHeader"]!;
            Panel info = (Panel)Controls["catalogImportInfo"]!;
            FlowLayoutPanel actions = (FlowLayoutPanel)Controls["catalogImportFooter"]!;
            foreach (Control panel in new Control[] { header, info, actions }) panel.BackColor = UiTheme.Background;
            foreach (Label label in header.Controls.OfType<Label>())
            {
                label.BackColor = UiTheme.Background;
                label.ForeColor = label.Name == "catalogImportTitle" ? UiTheme.Text : UiTheme.MutedText;
            }
            fileName.BackColor = UiTheme.Background; fileName.ForeColor = UiTheme.Text;
            status.BackColor = UiTheme.Background; status.ForeColor = UiTheme.MutedText;
            // The footer's own RightToLeft is turned off and the flow direction set explicitly, so
            // the button order mirrors correctly in both languages.
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            foreach (AntdUI.Button button in new[] { choose, template, details, approve, close })
            {
                DesktopComponents.StyleOutlinedFooterAction(button, false);
            }
            grid.ColumnHeadersHeight = 52;
            LayoutActions();
        }

        /// <summary>
        /// Predicts the wrapped row count itself so it can size the footer before layout. For
        /// example, at 144 DPI the scale is 1.5, giving buttons 66 tall with gaps of 6 and 9. A
        /// 600-wide row fits three buttons of 162 (150 wide plus a margin of 12) before the fourth
        /// starts row two. The height is then 18 + 2 × (66 + 9) = 168.
        /// </summary>
        private void LayoutActions()
        {
            if (Controls["catalogImportFooter"] is not FlowLayoutPanel actions) return;
            int width = Math.Max(1, actions.ClientSize.Width - actions.Padding.Horizontal);
            double scale = ControlDpi.Of(this) / 96.0;
            int buttonHeight = Math.Max(44, (int)Math.Round(44 * scale));
            int buttonGap = Math.Max(4, (int)Math.Round(4 * scale));
            int verticalGap = Math.Max(6, (int)Math.Round(6 * scale));
            int rows = 1, rowWidth = 0;
            foreach (AntdUI.Button button in actions.Controls.OfType<AntdUI.Button>())
            {
                // Each button is at least 100 scaled pixels wide, or its text width plus 36 scaled
                // pixels of room if that is wider.
                button.Size = new System.Drawing.Size(Math.Max((int)Math.Round(100 * scale), TextRenderer.MeasureText(button.Text, button.Font).Width + (int)Math.Round(36 * scale)), buttonHeight);
                button.Margin = new System.Windows.Forms.Padding(buttonGap, 0, buttonGap, verticalGap);
                int measured = button.Width + button.Margin.Horizontal;
                // A button starts a new row only if the row already holds one, so a single button
                // wider than the footer still counts as one row.
                if (rowWidth > 0 && rowWidth + measured > width) { rows++; rowWidth = 0; }
                rowWidth += measured;
            }
            actions.WrapContents = true;
            actions.Height = actions.Padding.Vertical + rows * (buttonHeight + verticalGap);
            actions.PerformLayout();
            LayoutContent();
        }

        /// <summary>
        /// For a preview with 12 rows and 3 issues, the result is the counts line, then the first
        /// two issues joined by a language-specific semicolon, then an ellipsis for the remainder.
        /// </summary>
        private string BuildStatusText()
        {
            if (!previewStatus || preview == null) return string.Format(Localize(statusSource ?? string.Empty), statusArguments);
            string result = string.Format(Localize("صفوف الملف: {0} — أخطاء: {1}"), preview.Table.Rows.Count, preview.Issues.Count);
            if (preview.Issues.Count > 0)
            {
                result += " — " + string.Join(leftToRight ? "; " : "؛ ", preview.Issues.Take(2).Select(issue => issue.Format(leftToRight))) + (preview.Issues.Count > 2 ? (leftToRight ? "; …" : "؛ …") : string.Empty);
            }
            return result;
        }

        /// <summary>
        /// Sizes the info panel to fit the status text, and swaps in a short summary when the
        /// detailed text would not fit.
        /// </summary>
        private void LayoutContent()
        {
            if (layingOutContent || IsDisposed) return;
            if (Controls["catalogImportHeader"] is not Panel header || Controls["catalogImportInfo"] is not Panel info || Controls["catalogImportFooter"] is not FlowLayoutPanel actions) return;
            layingOutContent = true; SuspendLayout();
            try
            {
                const double oneInchPadding = 124.0;
                const int oneInchStatusMaximum = 32;
                const int controlGap = 4;
                // The DPI is clamped to at least 96, so the scale never shrinks sizes below their
                // 96-DPI values.
                double dpiScale = Math.Max(96, ControlDpi.Of(this)) / 96.0;
                var statusFlags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | (leftToRight ? TextFormatFlags.Left : TextFormatFlags.RightToLeft);
                ScreenChrome.Relayout(header);
                fileName.Height = (int)Math.Round(29 * dpiScale);
                string detailedStatusText = BuildStatusText();
                string statusText = detailedStatusText;
                int statusWidth = Math.Max(1, ClientSize.Width - info.Padding.Horizontal);
                int statusHeight = TextRenderer.MeasureText(detailedStatusText, status.Font, new System.Drawing.Size(statusWidth, int.MaxValue), statusFlags).Height;
                // At 96 DPI with the start-up size this is 680 − 108 − 68 − 29 − 8 − 124 = 343
                // pixels; the 124 reserves room for the grid.
                int availableStatusHeight = ClientSize.Height - header.Height - actions.Height - fileName.Height - info.Padding.Vertical - (int)Math.Round(oneInchPadding * dpiScale);
                // Splitting on a null separator array splits on whitespace. A single word wider
                // than the label cannot wrap, so it also forces the short form.
                bool hasUnbreakableToken = detailedStatusText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Any(token => TextRenderer.MeasureText(token, status.Font).Width > statusWidth);
                // Only the preview summary is shortened, and only when it has issues. The short
                // text points the user to the error-details button.
                if (previewStatus && preview?.Issues.Count > 0 && (statusHeight > availableStatusHeight || hasUnbreakableToken))
                {
                    statusText = string.Format(Localize("صفوف الملف: {0} — أخطاء: {1}"), preview.Table.Rows.Count, preview.Issues.Count)
                        + " — " + (leftToRight ? "Open error details to review all issues." : "افتح تفاصيل الأخطاء لمراجعتها كاملة.");
                    statusHeight = TextRenderer.MeasureText(statusText, status.Font, new System.Drawing.Size(statusWidth, int.MaxValue), statusFlags).Height;
                }
                status.AutoEllipsis = false;
                status.UseMnemonic = false;
                status.AccessibleRole = AccessibleRole.StatusBar;
                UiTheme.SetStatus(status, statusText, statusSuccess);
                status.AccessibleName = status.Text;
                // Screen readers still get the full detailed text even when the visible label
                // shows the shortened one.
                status.AccessibleDescription = detailedStatusText;
                // The info panel is at least 32 scaled pixels taller than its padding and the file
                // label, even for an empty status.
                info.Height = info.Padding.Vertical + fileName.Height + Math.Max((int)Math.Round(oneInchStatusMaximum * dpiScale), statusHeight + (int)Math.Round(controlGap * dpiScale));
            }
            finally { ResumeLayout(true); layingOutContent = false; }
        }

        private async Task ChooseFileAsync()
        {
            if (previewMode || operationInProgress) return;
            using OpenFileDialog dialog = new OpenFileDialog { Title = Localize("اختيار ملف أصناف Excel"), Filter = "Excel Workbook (*.xlsx)|*.xlsx" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            await LoadFileAsync(dialog.FileName);
        }

        internal async Task LoadFileAsync(string selectedPath)
        {
            // Rejects empty paths and concurrent calls; LoadFileAsync is internal, so callers
            // other than the file dialog can use it.
            if (previewMode || operationInProgress || string.IsNullOrWhiteSpace(selectedPath)) return;
            // The old preview is dropped before reading, so a failed read cannot leave an older
            // workbook approvable.
            preview = null;
            grid.DataSource = null;
            approve.Enabled = false;
            details.Enabled = false;
            selectedFileName = System.IO.Path.GetFileName(selectedPath);
            fileName.Text = string.Format(Localize("الملف: {0}"), selectedFileName);
            operationInProgress = true;
            SetBusy(true);
            SetStatus("جارٍ قراءة ملف Excel والتحقق من صفوفه...");
            try
            {
                // Reads on a worker thread. The await resumes on the UI thread, which ShowPreview
                // and SetStatus need.
                MedicineCatalogWorkbookPreview next = await Task.Run(() => MedicineCatalogWorkbook.Read(selectedPath));
                ShowPreview(next);
            }
            catch (Exception problem)
            {
                // The preview stays null here, so SetBusy in the finally block leaves approve
                // disabled.
                SetStatus("تعذرت معاينة الملف المحدد؛ لم تُعتمد أي أصناف.", success: false);
                UiTheme.ShowOperationIssue(this, Localize("معاينة ملف الأصناف"), problem, leftToRight);
            }
            finally
            {
                // Cleared before SetBusy, which reads the new preview and re-enables the buttons.
                operationInProgress = false;
                SetBusy(false);
            }
        }

        internal void ShowPreview(MedicineCatalogWorkbookPreview next)
        {
            // A null argument throws before any state changes.
            preview = next ?? throw new ArgumentNullException(nameof(next));
            grid.DataSource = next.Table;
            ApplyGridHeaders();
            // previewStatus is set after the status fields, so BuildStatusText summarises the
            // preview, coloured by whether it is valid.
            previewStatus = true; statusSuccess = next.IsValid ? true : false;
            LayoutContent();
            // During LoadFileAsync, operationInProgress is still true, so details stays disabled
            // here; SetBusy(false) in the finally block enables it afterwards.
            details.Enabled = !operationInProgress && next.Issues.Count > 0;
        }

        private void ShowAllErrors()
        {
            if (operationInProgress || preview == null || preview.Issues.Count == 0) return;
            using MedicineCatalogIssuesForm dialog = new MedicineCatalogIssuesForm(preview.Issues, leftToRight);
            dialog.ShowDialog(this);
        }

        private void SetBusy(bool busy)
        {
            choose.Enabled = !busy && !previewMode;
            template.Enabled = !busy && !previewMode;
            // Approve needs a valid preview and the Settings permission; the permission is checked
            // again in ImportAsync.
            approve.Enabled = !busy && !previewMode && preview != null && preview.IsValid && PermissionService.CanOpen(AppPermission.Settings);
            // Unlike the other actions, details is not gated by previewMode: it depends only on
            // the preview having issues.
            details.Enabled = !busy && preview != null && preview.Issues.Count > 0;
            close.Enabled = !busy;
        }

        /// <summary>
        /// Writes the template to a fresh temporary file first, so an existing file at the chosen
        /// path is only replaced once a complete workbook exists.
        /// </summary>
        private void SaveTemplate()
        {
            if (previewMode || operationInProgress || !PermissionService.CanOpen(AppPermission.Settings)) return;
            using SaveFileDialog dialog = new SaveFileDialog
            {
                Title = Localize("حفظ قالب استيراد الأصناف"),
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                AddExtension = true,
                FileName = "قالب-استيراد-الأصناف.xlsx"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The temporary file sits next to the target and has a unique suffix, so CreateNew
            // will not meet an existing file.
            string temporaryPath = dialog.FileName + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (System.IO.FileStream stream = new System.IO.FileStream(temporaryPath, System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                    ExcelWorkbookWriter.Write(MedicineCatalogWorkbook.CreateTemplate(), "الأصناف", stream);
                if (System.IO.File.Exists(dialog.FileName))
                {
                    string backupPath = dialog.FileName + ".backup-" + Guid.NewGuid().ToString("N");
                    // Replace swaps the new file in and keeps the old one as a backup, which is
                    // then deleted. A failed deletion is ignored because the template is already
                    // in place.
                    System.IO.File.Replace(temporaryPath, dialog.FileName, backupPath);
                    try { System.IO.File.Delete(backupPath); } catch (System.IO.IOException) { }
                }
                else System.IO.File.Move(temporaryPath, dialog.FileName);
                SetStatus("حُفظ قالب الأصناف؛ املأ الأعمدة ثم اختر الملف للمعاينة.", true);
            }
            catch (Exception problem)
            {
                UiTheme.ShowOperationIssue(this, Localize("حفظ قالب الأصناف"), problem, leftToRight);
            }
            finally { if (System.IO.File.Exists(temporaryPath)) System.IO.File.Delete(temporaryPath); }
        }

        /// <summary>
        /// Imports the medicines from the current valid preview after confirmation, then clears the
        /// preview so the same rows cannot be approved twice.
        /// </summary>
        private async Task ImportAsync()
        {
            if (previewMode || operationInProgress || preview == null || !preview.IsValid) return;
            // The permission is checked here as well as in SetBusy, and a refusal is reported in
            // the status instead of a dialog.
            if (!PermissionService.CanOpen(AppPermission.Settings))
            {
                SetStatus("استيراد تعريفات الأصناف متاح للمدير فقط.", success: false);
                return;
            }
            // The preview is snapshotted so the worker lambda keeps using these medicines even
            // after the field is cleared.
            var candidate = preview;
            if (AppNotifications.Show(this, string.Format(Localize("سيُضاف {0} تعريف صنف برصيد صفر. الأسماء الموجودة ستُتجاوز دون تعديل. متابعة؟"), candidate.Medicines.Count),
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The current user and role are read on the UI thread, before the work moves to a
            // worker thread.
            OperationActor actor = new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };
            operationInProgress = true;
            SetBusy(true);
            SetStatus("جارٍ اعتماد تعريفات الأصناف؛ انتظر اكتمال العملية.");
            try
            {
                MedicineCatalogImportResult result = await Task.Run(() =>
                    ApplicationServices.MedicineCatalogImport.ImportNew(candidate.Medicines, actor));
                // Clearing the preview means SetBusy leaves approve disabled after a successful
                // import.
                preview = null;
                SetStatus("اكتمل الاستيراد: {0} صنف جديد، {1} اسم موجود دون تعديل.", success: true, result.Created, result.SkippedExisting);
            }
            catch (Exception problem)
            {
                // On failure the preview is kept, so approve becomes available again; the status
                // warns that the outcome is unknown.
                SetStatus("تعذر تأكيد نتيجة الاستيراد؛ راجع قائمة الأصناف قبل إعادة المحاولة.", success: false);
                UiTheme.ShowOperationIssue(this, Localize("اعتماد أصناف Excel"), problem, leftToRight);
            }
            finally { operationInProgress = false; SetBusy(false); }
        }

        /// <summary>
        /// Any explicit status ends the preview summary until ShowPreview runs again. The format
        /// arguments are stored with the source string so a later relayout formats them once more.
        /// </summary>
        private void SetStatus(string arabicText, bool? success = null, params object[] arguments)
        {
            statusSource = arabicText;
            statusArguments = arguments;
            statusSuccess = success; previewStatus = false;
            LayoutContent();
        }
    }
}
