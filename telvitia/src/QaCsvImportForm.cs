/*
 * A Windows Forms dialog for reading a company or medicine list from an .xlsx or .csv file,
 * showing the rows in a read-only grid, and then importing them through QaCsvImportService. The
 * constructor builds the layout, applies the theme and an optional language direction, and then
 * does one of two things. In preview mode it loads a fixed sample. Otherwise it reports whether
 * the current database accepts imports. ChooseFile keeps the preview together with the kind it was
 * read as, and Import runs only while that kind still matches the selector. All status and header
 * text goes through ImportText, which translates only when the form is left-to-right.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Holds the current preview and the kind it was built for. Changing the kind selector discards
    /// both through ClearPreview.
    /// </summary>
    internal sealed class QaCsvImportForm : Form
    {
        /// <summary>
        /// Stays null until a file has been read. ClearPreview sets it back to null.
        /// </summary>
        private QaCsvImportPreview preview;
        /// <summary>
        /// Set only after a read succeeds. Import compares it with CurrentKind, so rows read as one
        /// kind are never imported as the other.
        /// </summary>
        private QaCsvImportKind previewKind;
        /// <summary>
        /// Fixed at construction. When true, ChooseFile and Import return early and both buttons
        /// stay disabled.
        /// </summary>
        private readonly bool previewMode;
        /// <summary>
        /// Item order matters: index 0 is companies and index 1 is medicines, as CurrentKind maps
        /// them.
        /// </summary>
        private readonly AntdUI.Select kind = DesktopComponents.Select("csvImportKind", "نوع البيانات", new[] { "الشركات", "الأدوية" });
        private readonly AntdUI.Button choose = DesktopComponents.Action("chooseCsvImport", "اختيار ملف", AppIcon.Search, false);
        private readonly AntdUI.Button import = DesktopComponents.Action("executeCsvImport", "اعتماد الاستيراد", AppIcon.Confirm, false);
        private readonly AntdUI.Button close = DesktopComponents.Action("closeCsvImport", "إغلاق", AppIcon.Close, false);
        private readonly Label fileName = new Label();
        private readonly Label status = new Label();
        private readonly DataGridView previewGrid = new DataGridView();

        /// <summary>
        /// Passing an explicit language is accepted only together with previewMode; any other
        /// combination throws before any control is built.
        /// </summary>
        internal QaCsvImportForm(bool previewMode = false, bool? english = null)
        {
            if (english.HasValue && !previewMode)
            {
                throw new InvalidOperationException("Explicit presentation is restricted to a read-only preview.");
            }

            this.previewMode = previewMode;
            Name = "QaCsvImportForm";
            Text = "استيراد البيانات";
            ClientSize = new Size(980, 680);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            MinimumSize = new Size(720, 520);
            StartPosition = FormStartPosition.CenterParent;
            // Right-to-left is the default. ImportText and the layout code later read RightToLeft,
            // so whatever direction UiDirection.Apply leaves decides whether texts are translated.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = AppFonts.Create(9.5f);
            // Must run before ApplyVisualTheme, which finds the panels by the names given here.
            BuildLayout();
            UiTheme.Apply(this);
            if (english.HasValue)
            {
                if (english.Value) UiLanguageCatalog.Apply(this);
                UiDirection.Apply(this, english.Value);
            }
            if (previewMode) UiTheme.RemoveStatusStrip(this);
            // Headers are rewritten after every rebinding, because each new data source brings its
            // own column names.
            previewGrid.DataBindingComplete += (sender, args) => ApplyPreviewPresentation();
            ApplyVisualTheme();
            Resize += (sender, args) => RefreshStatusHeight();
            // When left-to-right, the Arabic items are replaced with translated ones. This happens
            // before SelectedIndex is set so that the selection lands on the new items.
            if (RightToLeft == RightToLeft.No)
            {
                kind.Items.Clear();
                kind.Items.Add(ImportText("الشركات"));
                kind.Items.Add(ImportText("الأدوية"));
            }
            kind.AccessibleName = ImportText("نوع البيانات");
            choose.AccessibleName = ImportText("اختيار ملف");
            import.AccessibleName = ImportText("اعتماد الاستيراد");
            close.AccessibleName = ImportText("إغلاق");
            // Set before the SelectedIndexChanged handler is attached, so this initial selection
            // does not call ClearPreview.
            kind.SelectedIndex = 0;
            kind.SelectedIndexChanged += (sender, args) => ClearPreview();
            if (previewMode)
            {
                // This change fires ClearPreview, which empties the grid and writes its own
                // status. The sample is bound and the status set afterwards, so both replace what
                // ClearPreview left.
                kind.SelectedIndex = 1;
                choose.Enabled = false;
                import.Enabled = false;
                // The sample columns use Arabic names, so ApplyPreviewPresentation leaves their
                // headers unchanged.
                var sample = new DataTable();
                sample.Columns.Add("اسم الدواء");
                sample.Columns.Add("الباركود");
                sample.Rows.Add("باراسيتامول 500 mg", "6281234567890");
                previewGrid.DataSource = sample;
                SetStatus("معاينة مرئية؛ لم يُقرأ ملف أو قاعدة بيانات.");
                return;
            }

            // Reached only outside preview mode.
            RefreshEnvironmentStatus();
        }

        private void BuildLayout()
        {
            var header = new Panel { Name = "csvImportHeader", Dock = DockStyle.Top, Height = 88, Padding = new Padding(24, 12, 24, 10) };
            var title = new Label { Name = "csvImportTitle", Dock = DockStyle.Top, Height = 34, Text = "استيراد بيانات الأصناف والشركات", TextAlign = ContentAlignment.MiddleRight, Font = AppFonts.Create(16f, FontStyle.Bold) };
            var hint = new Label { Name = "csvImportHint", Dock = DockStyle.Fill, Text = "اختر ملف Excel أو CSV، ثم راجع الصفوف والأخطاء قبل الاعتماد.", TextAlign = ContentAlignment.MiddleRight };
            // The filling hint is added before the top-docked title, so the title takes its 34
            // pixels first and the hint gets the rest.
            header.Controls.Add(hint);
            header.Controls.Add(title);

            var filter = new Panel { Name = "csvImportFilter", Dock = DockStyle.Top, Height = 58 };
            var kindLabel = new Label { Name = "csvImportKindLabel", Size = new System.Drawing.Size(132, 40), Text = "نوع البيانات", TextAlign = ContentAlignment.MiddleRight };
            filter.Controls.Add(kindLabel);
            kind.Size = new System.Drawing.Size(210, 40);
            filter.Controls.Add(kind);
            // The label and the selector are placed by hand, mirrored for the direction. With a
            // width of 980 right-to-left, the label goes at 980-24-132=824 and the selector at
            // 824-8-210=606. Left-to-right, they go at 24 and 24+132+8=164.
            filter.Resize += (sender, args) =>
            {
                int labelX = RightToLeft == RightToLeft.No ? 24 : filter.ClientSize.Width - 24 - kindLabel.Width;
                kindLabel.SetBounds(labelX, 9, kindLabel.Width, 40);
                int controlX = RightToLeft == RightToLeft.No ? kindLabel.Right + 8 : kindLabel.Left - 8 - kind.Width;
                kind.SetBounds(controlX, 9, kind.Width, 40);
            };


            var actions = new FlowLayoutPanel { Name = "csvImportActions", Dock = DockStyle.Bottom, Height = 68, WrapContents = false, Padding = new Padding(20, 10, 20, 8) };
            choose.Size = new System.Drawing.Size(150, 44); choose.Click += (sender, args) => ChooseFile();
            import.Size = new System.Drawing.Size(170, 44); import.Click += (sender, args) => Import();
            close.Size = new System.Drawing.Size(112, 44); close.Click += (sender, args) => Close();
            actions.Controls.Add(choose); actions.Controls.Add(import); actions.Controls.Add(close);
            // The Top dock given in the initializer is replaced by Bottom two lines later, which
            // is the dock that takes effect.
            var info = new Panel { Dock = DockStyle.Top, Height = 76, Padding = new Padding(24, 6, 24, 4) };
            info.Name = "csvImportInfo";
            info.Dock = DockStyle.Bottom;
            fileName.Name = "csvImportFileName";
            fileName.Dock = DockStyle.Top;
            fileName.Height = 28;
            fileName.TextAlign = ContentAlignment.MiddleRight;
            fileName.Text = ImportText("لم يتم اختيار ملف.");
            fileName.AutoEllipsis = true;
            status.Name = "csvImportStatus";
            status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.MiddleRight;
            status.AccessibleName = "حالة معاينة الاستيراد";
            info.Controls.Add(status);
            info.Controls.Add(fileName);
            previewGrid.Name = "qaCsvPreviewGrid";
            previewGrid.AccessibleName = "معاينة بيانات الاستيراد";
            previewGrid.Dock = DockStyle.Fill;
            previewGrid.ReadOnly = true;
            previewGrid.AllowUserToAddRows = false;
            previewGrid.AllowUserToDeleteRows = false;
            previewGrid.Tag = UiTheme.PreserveLocalizedGridDirection;
            UiTheme.ApplyDataGridQuality(previewGrid, "اختر ملفًا لعرض المعاينة.");
            // The grid is added first so it fills whatever space the header, filter, info and
            // action panels leave.
            Controls.Add(previewGrid);
            Controls.Add(info);
            Controls.Add(actions);
            Controls.Add(filter);
            Controls.Add(header);
        }

        /// <summary>
        /// Finds the panels by the names set in BuildLayout. If one of those names changes, the
        /// lookup returns null and the loop below throws.
        /// </summary>
        private void ApplyVisualTheme()
        {
            var header = (Panel)Controls["csvImportHeader"];
            var filter = (Panel)Controls["csvImportFilter"];
            var info = (Panel)Controls["csvImportInfo"];
            var actions = (FlowLayoutPanel)Controls["csvImportActions"];
            foreach (var panel in new Control[] { header, filter, info, actions }) panel.BackColor = UiTheme.Background;
            foreach (var label in header.Controls.OfType<Label>())
            {
                label.BackColor = UiTheme.Background;
                label.ForeColor = label.Name == "csvImportTitle" ? UiTheme.Text : UiTheme.MutedText;
            }

            // Assumes the filter panel's only Label is the kind label.
            var filterLabel = filter.Controls.OfType<Label>().First();
            filterLabel.BackColor = UiTheme.Background;
            filterLabel.ForeColor = UiTheme.Text;
            fileName.BackColor = UiTheme.Background;
            fileName.ForeColor = UiTheme.Text;
            status.BackColor = UiTheme.Background;
            status.ForeColor = UiTheme.MutedText;
            // The panel's own direction is fixed, so the button order comes only from the
            // FlowDirection chosen here.
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = RightToLeft == RightToLeft.No ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            AntdThemeAdapter.Apply(kind);
            foreach (var button in new[] { choose, import, close })
            {
                DesktopComponents.StyleOutlinedFooterAction(button, false);
                button.IconPosition = RightToLeft == RightToLeft.No ? AntdUI.TAlignMini.Right : AntdUI.TAlignMini.Left;
            }
        }

        /// <summary>
        /// Maps the service's known column names to Arabic headers, then passes them through
        /// ImportText. Any other column keeps its current header, passed through ImportText as
        /// well.
        /// </summary>
        private void ApplyPreviewPresentation()
        {
            previewGrid.RightToLeft = RightToLeft;
            previewGrid.AccessibleName = ImportText("معاينة بيانات الاستيراد");
            foreach (DataGridViewColumn column in previewGrid.Columns)
            {
                string header;
                switch (column.Name)
                {
                    case "id": header = "رقم الشركة"; break;
                    case "name": header = "الاسم"; break;
                    case "phone": header = "الهاتف"; break;
                    case "address": header = "العنوان"; break;
                    case "barcode": header = "الباركود"; break;
                    case "buyprice": header = "سعر الشراء"; break;
                    case "sellprice": header = "سعر البيع"; break;
                    case "quantity": header = "الكمية"; break;
                    case "productiondate": header = "تاريخ الإنتاج"; break;
                    case "expirydate": header = "تاريخ الانتهاء"; break;
                    case "company": header = "الشركة"; break;
                    default: header = column.HeaderText; break;
                }
                column.HeaderText = ImportText(header);
            }
        }

        /// <summary>
        /// previewKind is not reset here; Import checks for a null preview before it compares
        /// kinds.
        /// </summary>
        private void ClearPreview()
        {
            preview = null;
            previewGrid.DataSource = null;
            fileName.Text = ImportText("لم يتم اختيار ملف.");
            import.Enabled = false;
            SetStatus("اختر ملفًا يطابق نوع البيانات المحدد.");
        }

        /// <summary>
        /// For untranslated Arabic text. Text that is already formatted or translated goes straight
        /// to SetDisplayStatus instead.
        /// </summary>
        private void SetStatus(string text, bool? success = null)
        {
            SetDisplayStatus(ImportText(text), success);
        }

        /// <summary>
        /// Mirrors the text into AccessibleName and resizes the info panel to fit it.
        /// </summary>
        private void SetDisplayStatus(string text, bool? success)
        {
            UiTheme.SetStatus(status, text, success);
            status.AccessibleName = status.Text;
            RefreshStatusHeight();
        }

        /// <summary>
        /// Right-to-left returns the Arabic text unchanged; only left-to-right goes through the
        /// catalog.
        /// </summary>
        private string ImportText(string text)
        {
            if (RightToLeft != RightToLeft.No) return text;
            return UiLanguageCatalog.Translate(text);
        }

        private string ImportFormat(string template, params object[] values)
        {
            return UiLanguageCatalog.Format(RightToLeft == RightToLeft.No, template, values);
        }

        private void SetStatusFormat(string template, bool? success, params object[] values)
        {
            SetDisplayStatus(ImportFormat(template, values), success);
        }

        /// <summary>
        /// Sizes the info panel to the wrapped status text, clamped between 36 and 180 pixels.
        /// Example: a width of 980 gives 932 pixels to wrap in. A measured height of 60 becomes
        /// min(180, max(36, 68)) = 68, so the ideal height is 28 + 68 + 10 = 106.
        /// </summary>
        private void RefreshStatusHeight()
        {
            // Returns early if the info panel cannot be found.
            if (!(Controls["csvImportInfo"] is Panel info)) return;
            int width = Math.Max(160, ClientSize.Width - info.Padding.Horizontal);
            int measured = TextRenderer.MeasureText(status.Text, status.Font, new System.Drawing.Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            int ideal = fileName.Height + Math.Min(180, Math.Max(36, measured + 8)) + info.Padding.Vertical;
            // The height is assigned only when it changes, which avoids needless relayout during
            // Resize.
            if (info.Height != ideal) info.Height = ideal;
            status.AutoEllipsis = true;
        }

        /// <summary>
        /// Shows a built-in company sample containing a repeated row and a row with an empty first
        /// field. Setting the selector to 0 first clears the medicine sample. Both buttons are then
        /// disabled.
        /// </summary>
        internal void ShowValidationPreview()
        {
            if (!previewMode) throw new InvalidOperationException("Validation samples are restricted to preview mode.");
            kind.SelectedIndex = 0;
            preview = QaCsvImportService.PreviewRecords(QaCsvImportKind.Companies, new List<string[]> { new[] { "CompanyId", "CompanyName", "Phone", "Address" }, new[] { "QA-{0}-شركة", "شركة الاختبار", "700", "عدن" }, new[] { "QA-{0}-شركة", "شركة الاختبار", "700", "عدن" }, new[] { "", "شركة الاختبار", "700", "عدن" } });
            previewGrid.DataSource = preview.Rows;
            fileName.Text = ImportText("عينة تحقق محلية — لم يُقرأ ملف أو قاعدة بيانات.");
            // Lists all error lines here, unlike ChooseFile, and always marks the status as
            // unsuccessful.
            SetDisplayStatus(ImportFormat("صفوف المعاينة: {0} — أخطاء: {1}", preview.Rows.Rows.Count, preview.Errors.Count) + "\n" + string.Join("\n", preview.DisplayErrors(RightToLeft == RightToLeft.No)), false);
            choose.Enabled = import.Enabled = false;
        }

        private void ChooseFile()
        {
            // Guards the click path as well, although the button is already disabled in preview
            // mode.
            if (previewMode) return;
            using (var dialog = new OpenFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx|CSV UTF-8 (*.csv)|*.csv", Title = ImportText("اختيار ملف البيانات") })
            {
                // Cancelling leaves the existing preview untouched; only a confirmed choice clears
                // it.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                ClearPreview();
                try
                {
                    var selectedKind = CurrentKind();
                    // Only an .xlsx extension, in any letter case, goes to the Excel reader; every
                    // other file is read as CSV.
                    preview = string.Equals(Path.GetExtension(dialog.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase)
                        ? QaCsvImportService.PreviewExcel(selectedKind, dialog.FileName)
                        : QaCsvImportService.Preview(selectedKind, dialog.FileName);
                    // Recorded only after the read returns, so a failed read never pairs a kind
                    // with a stale preview.
                    previewKind = selectedKind;
                    previewGrid.DataSource = preview.Rows;
                    fileName.Text = ImportFormat("الملف: {0}", Path.GetFileName(dialog.FileName));
                    var text = ImportFormat("صفوف المعاينة: {0} — أخطاء: {1}", preview.Rows.Rows.Count, preview.Errors.Count);
                    // At most four error lines are shown. For example, 7 errors show four lines
                    // followed by an ellipsis line.
                    if (preview.Errors.Count > 0) text += "\n" + string.Join("\n", preview.DisplayErrors(RightToLeft == RightToLeft.No).Take(4)) + (preview.Errors.Count > 4 ? "\n…" : string.Empty);
                    // The import button is then enabled only when the preview is valid, the
                    // database accepts imports and the user may open Settings.
                    SetDisplayStatus(text, preview.IsValid);
                    import.Enabled = preview.IsValid && QaCsvImportService.CanImportIntoCurrentDatabase() && PermissionService.CanOpen(AppPermission.Settings);
                }
                catch (Exception exception)
                {
                    // The exception is logged and only its reference is shown. Import stays
                    // disabled because ClearPreview turned it off and the enabling line was not
                    // reached.
                    var reference = AppDiagnostics.Log("QaCsvPreview", exception);
                    SetStatusFormat("تعذرت قراءة الملف. رمز الدعم: {0}", false, reference);
                }
            }
        }

        private void Import()
        {
            // All of these conditions are checked before the permission check and the
            // confirmation, so none of them is asked about needlessly.
            if (previewMode || preview == null || !preview.IsValid || previewKind != CurrentKind())
            {
                SetStatus("اختر ملفًا صحيحًا مطابقًا لنوع البيانات أولاً.", false);
                return;
            }
            // The permission is checked again at click time, not only when the button was enabled.
            if (!PermissionService.CanOpen(AppPermission.Settings))
            {
                SetStatus("اعتماد الاستيراد متاح للمدير فقط.", false);
                return;
            }
            // The row count comes from the preview table. Any answer other than Yes ends without
            // importing.
            if (AppNotifications.Show(this, ImportFormat("سيُستورد {0} صفاً. لن يُحدّث أو يحذف سجلات مكررة. متابعة؟", preview.Rows.Rows.Count), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            try
            {
                // The result reports separate counts for new rows and skipped rows.
                var result = QaCsvImportService.Import(previewKind, preview);
                SetStatusFormat("اكتمل الاستيراد: {0} جديد، {1} مكرر تم تجاوزه.", true, result.Imported, result.Skipped);
                import.Enabled = false;
            }
            catch (Exception exception)
            {
                var reference = AppDiagnostics.Log("QaCsvImport", exception);
                // Shows only the logged reference to the user.
                SetStatusFormat("تعذر الاستيراد. لم تُعتمد عملية جزئية. رمز الدعم: {0}", false, reference);
            }
        }

        /// <summary>
        /// Leaves import disabled whichever message applies; only a successful file read can enable
        /// it.
        /// </summary>
        private void RefreshEnvironmentStatus()
        {
            import.Enabled = false;
            SetStatus(QaCsvImportService.CanImportIntoCurrentDatabase()
                ? "اختر ملفًا ثم راجع المعاينة قبل الاعتماد."
                : "معاينة الملفات متاحة؛ اعتماد الاستيراد مقيد بقاعدة QA معزولة.");
        }

        /// <summary>
        /// Index 1 means medicines; any other index, including -1 when nothing is selected, means
        /// companies.
        /// </summary>
        private QaCsvImportKind CurrentKind() { return kind.SelectedIndex == 1 ? QaCsvImportKind.Medicines : QaCsvImportKind.Companies; }
    }
}
