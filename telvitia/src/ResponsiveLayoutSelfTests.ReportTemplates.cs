/*
 * Runs UI self-checks on the medicine catalog import form, the operational report builder with its
 * template name and column dialogs, and the Excel transfer form, throwing
 * InvalidOperationException at the first broken expectation. Each method saves the global
 * Properties.Setings.Default.ThemeMode, runs every check under "Light" and then "Dark", switches
 * language with ApplyPresentation and resizes the form through Prepare. Non-public members are
 * reached by reflection to drive status, template and preview paths directly. Each method's
 * finally block writes the saved theme back and applies it through a throwaway Form passed to
 * UiTheme.Apply, so later checks start from the user's theme.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks that catalog validation results stay on screen and in accessibility text across
        /// theme, language and size changes. It also checks that a very long error keeps its full
        /// detail while the grid keeps at least 120 px, and that statuses set through SetStatus
        /// keep their counts and wording when the language changes.
        /// </summary>
        private static void VerifyCatalogImportStatusPersistence()
        {
            // ThemeMode is shared application state, so the current value is kept here and
            // restored in finally even if a check throws.
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    // The theme is written before the form is created in each pass, so each of the
                    // two themes gets a freshly built form.
                    Properties.Setings.Default.ThemeMode = theme;
                    using (MedicineCatalogImportForm form = new MedicineCatalogImportForm(true))
                    {
                        DataTable table = MedicineCatalogWorkbook.CreateTemplate();
                        // This row leaves the first and last cells empty while the second row
                        // fills them; the status checks below expect this two-row table to yield
                        // "errors: 2".
                        table.Rows.Add(new object[] { "", "000123", "0", "0", "2026-01-01", "2027-01-01", "" });
                        table.Rows.Add(new object[] { "دواء Pharma", "000124", "0", "0", "2026-01-01", "2027-01-01", "شركة Pharma" });
                        // The preview is parsed once and reused in every language and size pass,
                        // so each check compares against the same Issues and Table objects.
                        MedicineCatalogWorkbookPreview preview = MedicineCatalogWorkbook.Parse(table);
                        form.ShowPreview(preview);

                        // The language sequence ends on the starting language, so state that is
                        // lost only when switching back is still caught.
                        foreach (bool english in new[] { false, true, false })
                        {
                            foreach (Size size in new[] { new Size(640, 480), new Size(1024, 720) })
                            {
                                form.ApplyPresentation(english);
                                Prepare(form, size);
                                // At the 640-wide size the form is then forced down to its
                                // MinimumSize, which tests the tightest layout the form allows.
                                if (size.Width == 640)
                                    form.Size = form.MinimumSize;

                                Label status = Require<Label>(form, "catalogImportStatus");
                                Label hint = Require<Label>(form, "catalogImportHint");
                                DataGridView grid = Require<DataGridView>(form, "catalogImportGrid");
                                // Each pass requires all of these: the error count appears in the
                                // current language, the first issue's formatted text is in
                                // AccessibleDescription, AccessibleName equals the visible text
                                // with a StatusBar role, the grid is still bound to the preview
                                // table with both rows, Approve is disabled and the error-details
                                // button is enabled. The grid height must also be at least 120.
                                if (!status.Text.Contains(english ? "errors: 2" : "أخطاء: 2")
                                    || !status.AccessibleDescription.Contains(preview.Issues[0].Format(english))
                                    || status.AccessibleName != status.Text
                                    || status.AccessibleRole != AccessibleRole.StatusBar
                                    || grid.DataSource != preview.Table
                                    || grid.Rows.Count != 2
                                    || Require<AntdUI.Button>(form, "catalogImportApprove").Enabled
                                    || !Require<AntdUI.Button>(form, "catalogImportErrors").Enabled
                                    || grid.Height < 120)
                                {
                                    throw new InvalidOperationException("Catalog validation state was lost or clips the table after language/size changes.");
                                }

                                foreach (Label label in new[] { status, hint })
                                {
                                    // The text is measured with word wrapping at the label's
                                    // client width and unlimited height, so the result is the
                                    // height the full text needs. For example, a needed height of
                                    // 60 in a 40 px label counts as clipped.
                                    Size measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(label.ClientSize.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                                    // && binds tighter than ||, so this fails on clipped text in
                                    // either label, or when the status label alone has
                                    // AutoEllipsis set, which would hide text behind an ellipsis.
                                    if (measured.Height > label.ClientSize.Height || label == status && label.AutoEllipsis)
                                        throw new InvalidOperationException("Catalog import hint/status text is clipped at " + form.Size.ToString());
                                }
                            }
                        }

                        // Reuses the same table and medicines but replaces the issues with one
                        // DuplicateColumn issue whose Detail is 600 characters long, to test a
                        // status that cannot fit on the form.
                        MedicineCatalogWorkbookPreview oversized = new MedicineCatalogWorkbookPreview
                        {
                            Table = table,
                            Medicines = preview.Medicines,
                            Errors = new[] { "duplicate" },
                            Issues = new[]
                            {
                                new MedicineCatalogValidationIssue { Code = MedicineCatalogValidationCode.DuplicateColumn, Detail = new string('W', 600) }
                            }
                        };
                        form.ShowPreview(oversized);
                        form.ApplyPresentation(true);
                        form.Size = form.MinimumSize;
                        Label oversizedStatus = Require<Label>(form, "catalogImportStatus");
                        // With the long issue, the visible English status must point to "Open
                        // error details", the full 600-character detail must still be in
                        // AccessibleDescription, the grid must keep 120 px and the error button
                        // must remain enabled.
                        if (!oversizedStatus.Text.Contains("Open error details")
                            || !oversizedStatus.AccessibleDescription.Contains(new string('W', 600))
                            || Require<DataGridView>(form, "catalogImportGrid").Height < 120
                            || !Require<AntdUI.Button>(form, "catalogImportErrors").Enabled)
                        {
                            throw new InvalidOperationException("Oversized catalog errors did not preserve details while protecting table space.");
                        }

                        // SetStatus is a non-public instance method. The calls below pass a format
                        // string, a bool flag and an argument array in that order.
                        MethodInfo setStatus = typeof(MedicineCatalogImportForm).GetMethod("SetStatus", BindingFlags.Instance | BindingFlags.NonPublic);
                        // The Arabic format string has {0} and {1} placeholders filled with 3 and
                        // 2. Re-presenting in English afterwards must translate it and keep the
                        // numbers, yielding text with "3 new medicines, 2 existing".
                        setStatus.Invoke(form, new object[] { "اكتمل الاستيراد: {0} صنف جديد، {1} اسم موجود دون تعديل.", true, new object[] { 3, 2 } });
                        form.ApplyPresentation(true);
                        if (!Require<Label>(form, "catalogImportStatus").Text.Contains("3 new medicines, 2 existing"))
                            throw new InvalidOperationException("Catalog success counts were discarded or not translated.");

                        // This status uses the false flag and no arguments. Switching to the
                        // Arabic presentation must keep this exact message instead of rebuilding
                        // the status from the current preview.
                        setStatus.Invoke(form, new object[] { "تعذر تأكيد نتيجة الاستيراد؛ راجع قائمة الأصناف قبل إعادة المحاولة.", false, new object[0] });
                        form.ApplyPresentation(false);
                        if (!Require<Label>(form, "catalogImportStatus").Text.Contains("تعذر تأكيد نتيجة الاستيراد"))
                            throw new InvalidOperationException("Catalog uncertain import status was replaced with preview copy.");
                    }
                }
            }
            finally
            {
                // The saved theme is restored, and a disposable Form is passed to UiTheme.Apply so
                // the restored value is applied again after the loops changed it.
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (Form themeForm = new Form())
                {
                    UiTheme.Apply(themeForm);
                }
            }
        }

        /// <summary>
        /// Checks that selecting a saved report template shows its name and source in a read-only,
        /// wrapped details box that fits between the action row and the grid in every theme,
        /// language and size. Selecting it must not replace the loaded table, and clearing the
        /// selection must hide the details again.
        /// </summary>
        private static void VerifyReportTemplateDetails()
        {
            // Covers every visibility and both instance and static members, so the nested
            // TemplateChoice type and the currentTable field can be found whatever their access
            // level.
            const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    // A disposable form is themed right after the setting changes, so the new
                    // theme is applied before the report form is built.
                    using (Form themeForm = new Form())
                    {
                        UiTheme.Apply(themeForm);
                    }

                    // The names cover 60 wide Latin letters, 60 Arabic letters, and a
                    // mixed-direction name with a literal {0}. Together they test wrapping width,
                    // right-to-left text and that format braces in a name are shown as typed.
                    foreach (string templateName in new[] { new string('W', 60), new string('م', 60), "مُراجعة {0} — Pharmacy 500 mg" })
                    {
                        using (OperationalReportBuilderForm form = new OperationalReportBuilderForm(true, null, null))
                        {
                            // The form is shown far off-screen and kept out of the taskbar, which
                            // creates the window handles that the TextBox position queries below
                            // depend on without a visible window.
                            form.ShowInTaskbar = false;
                            form.StartPosition = FormStartPosition.Manual;
                            form.Location = new Point(-20000, -20000);
                            form.Show();

                            Type formType = typeof(OperationalReportBuilderForm);
                            OperationalReportTemplate template = new OperationalReportTemplate
                            {
                                Name = templateName,
                                SourceKey = "DailyPerformance",
                                TemplateId = Guid.NewGuid().ToString("N")
                            };
                            // A TemplateChoice is built through its constructor taking the display
                            // name and the template, with the binding flags allowing a non-public
                            // constructor.
                            object choice = Activator.CreateInstance(formType.GetNestedType("TemplateChoice", AnyMember), AnyMember, null, new object[] { templateName, template }, null);
                            ComboBox templates = Require<ComboBox>(form, "operationalReportTemplates");
                            AntdUI.Panel templatesFrame = Require<AntdUI.Panel>(form, "operationalReportTemplatesFrame");
                            AntdUI.Button templatesDropdown = Require<AntdUI.Button>(form, "operationalReportTemplatesFrameDropdown");
                            // The new choice goes after the existing entry, so it is selected at
                            // index 1 and cleared later by selecting index 0.
                            templates.Items.Add(choice);
                            FieldInfo currentTableField = formType.GetField("currentTable", AnyMember);
                            // The currentTable reference is captured before selection, and the
                            // check below compares references to prove that selecting a template
                            // did not load or replace report data.
                            object tableBefore = currentTableField.GetValue(form);
                            templates.SelectedIndex = 1;

                            foreach (bool english in new[] { false, true, false })
                            {
                                form.ApplyPresentation(english);
                                foreach (Size size in new[] { new Size(760, 560), new Size(1024, 700), new Size(1366, 768) })
                                {
                                    Prepare(form, size);
                                    // Only the 60-character names at the smallest 760x560 size may
                                    // shrink the grid to 40 px; every other case needs 80. For
                                    // example, 'W'×60 at 760x560 gives 40, and the mixed name
                                    // (under 60 characters) at the same size gives 80.
                                    int minimumGridHeight = templateName.Length >= 60 && size == new Size(760, 560) ? 40 : 80;
                                    AntdUI.Panel context = Require<AntdUI.Panel>(form, "operationalReportTemplateContext");
                                    TextBox details = Require<TextBox>(form, "operationalReportTemplateDetails");
                                    FlowLayoutPanel actions = Require<FlowLayoutPanel>(form, "operationalReportTemplateActions");
                                    DataGridView grid = Require<DataGridView>(form, "operationalReportGrid");
                                    // The line index of the end of the text plus one gives the
                                    // wrapped line count of the details box.
                                    int lineCount = details.GetLineFromCharIndex(details.TextLength) + 1;
                                    int firstLineTop = details.GetPositionFromCharIndex(0).Y;
                                    int lineHeight = lineCount > 1
                                        ? details.GetPositionFromCharIndex(details.GetFirstCharIndexFromLine(1)).Y - firstLineTop
                                        : details.Font.Height;
                                    // The top of the last character's line plus one line height is
                                    // where the text ends. With a last line top of 36 and height
                                    // 17, the box needs a client height of at least 53.
                                    int lastLineTop = details.GetPositionFromCharIndex(Math.Max(0, details.TextLength - 1)).Y;
                                    // Single requires exactly one catalog source with the
                                    // template's key. In English the expected title is the
                                    // translated one, because that is what the details box should
                                    // show.
                                    string sourceTitle = OperationalReportCatalog.GetSources().Single(item => item.Key == template.SourceKey).Title;
                                    if (english)
                                        sourceTitle = UiLanguageCatalog.Translate(sourceTitle);

                                    // The form fits when all of these hold: the framed dropdown
                                    // keeps its style and contains both the combo box and its
                                    // dropdown button; the details hold the name and source and
                                    // fit in the context panel; the vertical order is actions,
                                    // context, grid, then status; text direction follows the
                                    // language; the accessible descriptions equal the details
                                    // text; the table snapshot is unchanged; and every action
                                    // control lies inside its panel.
                                    bool fits = context.Visible
                                        && details.ReadOnly && details.Multiline && details.WordWrap
                                        && templates.DropDownStyle == ComboBoxStyle.DropDownList
                                        && templates.DrawMode == DrawMode.OwnerDrawFixed
                                        && templatesFrame.Height >= 44
                                        && templatesFrame.BorderWidth == 1f
                                        && templatesFrame.Shadow == 0
                                        && templatesFrame.ClientRectangle.Contains(templates.Bounds)
                                        && templatesFrame.ClientRectangle.Contains(templatesDropdown.Bounds)
                                        && !string.IsNullOrWhiteSpace(templatesDropdown.IconSvg)
                                        && templatesDropdown.AccessibleName == templates.AccessibleName
                                        && details.Text.Contains(templateName)
                                        && details.Text.Contains(sourceTitle)
                                        && template.Name == templateName
                                        && details.ClientSize.Height >= lastLineTop + lineHeight
                                        && context.ClientRectangle.Contains(details.Bounds)
                                        && context.Top >= actions.Bottom
                                        && grid.Top >= context.Bottom
                                        && grid.Height >= minimumGridHeight
                                        && grid.Bottom <= Require<Label>(form, "operationalReportStatus").Top
                                        && details.TextAlign == HorizontalAlignment.Left
                                        && details.RightToLeft == (english ? RightToLeft.No : RightToLeft.Yes)
                                        && templates.AccessibleDescription == details.Text
                                        && details.AccessibleDescription == details.Text
                                        && tableBefore == currentTableField.GetValue(form)
                                        && actions.Controls.Cast<Control>().All(control => actions.ClientRectangle.Contains(control.Bounds));
                                    // A passing size moves on to the next one. Otherwise the
                                    // exception text records theme, size, language, name length,
                                    // bounds and the snapshot check for diagnosis.
                                    if (fits)
                                        continue;

                                    throw new InvalidOperationException(string.Concat(new[]
                                    {
                                        "Report template name or source is clipped, modified or causes a premature load: ",
                                        theme,
                                        ", ",
                                        size.ToString(),
                                        "; English=",
                                        english.ToString(),
                                        "; NameLength=",
                                        templateName.Length.ToString(),
                                        "; Details=",
                                        details.Bounds.ToString(),
                                        "; LastLineBottom=",
                                        (lastLineTop + lineHeight).ToString(),
                                        "; Context=",
                                        context.Bounds.ToString(),
                                        "; Grid=",
                                        grid.Bounds.ToString(),
                                        "; Status=",
                                        Require<Label>(form, "operationalReportStatus").Bounds.ToString(),
                                        "; TextAlign=",
                                        details.TextAlign.ToString(),
                                        "; SameSnapshot=",
                                        (tableBefore == currentTableField.GetValue(form)).ToString()
                                    }));
                                }
                            }

                            // Going back to index 0 must hide the context panel and empty both the
                            // details text and the combo box's accessible description.
                            templates.SelectedIndex = 0;
                            if (Require<AntdUI.Panel>(form, "operationalReportTemplateContext").Visible
                                || Require<TextBox>(form, "operationalReportTemplateDetails").Text.Length != 0
                                || templates.AccessibleDescription.Length != 0)
                            {
                                throw new InvalidOperationException("Report template details remain visible after clearing the selection.");
                            }
                        }
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (Form themeForm = new Form())
                {
                    UiTheme.Apply(themeForm);
                }
            }
        }

        /// <summary>
        /// Checks that report operation messages and child dialogs follow the explicitly chosen
        /// language, and that a template name with format braces survives language toggles and
        /// confirmation formatting. It also checks that applying a saved template's fields sets
        /// source, dates, search and print options without starting a report load.
        /// </summary>
        private static void VerifyReportDialogLanguageAndTemplateFields()
        {
            const BindingFlags NonPublicInstance = BindingFlags.Instance | BindingFlags.NonPublic;
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    using (Form themeForm = new Form())
                    {
                        UiTheme.Apply(themeForm);
                    }

                    foreach (bool english in new[] { false, true })
                    {
                        // The form and both dialogs are created per language and disposed
                        // together; each dialog receives the language flag directly instead of
                        // reading it from the form.
                        using (OperationalReportBuilderForm form = new OperationalReportBuilderForm(true, null, null))
                        using (ReportTemplateNameDialog nameDialog = new ReportTemplateNameDialog(english ? "Daily performance" : "الأداء اليومي", english))
                        using (ReportColumnLayoutDialog columnDialog = new ReportColumnLayoutDialog(new[]
                        {
                            new DataGridViewTextBoxColumn { Name = "MedName", HeaderText = english ? "Medicine" : "الصنف", Visible = true },
                            new DataGridViewTextBoxColumn { Name = "Quantity", HeaderText = english ? "Quantity" : "الكمية", Visible = true }
                        }, english))
                        {
                            form.ApplyPresentation(english);
                            Type formType = typeof(OperationalReportBuilderForm);
                            // FormatReportMessage is invoked by reflection with an Arabic message
                            // and an argument array, and returns the text for the form's current
                            // language.
                            MethodInfo formatMessage = formType.GetMethod("FormatReportMessage", NonPublicInstance);

                            foreach (string message in new[]
                            {
                                "تعذر حفظ القالب. تحقق من الاسم والفترة.",
                                "تم حفظ القالب لهذا المستخدم؛ يشمل الفلاتر وخيارات العرض فقط.",
                                "اختر قالباً محفوظاً أولاً.",
                                "مصدر هذا القالب لم يعد متاحاً.",
                                "تعذر حذف القالب.",
                                "تم حذف القالب المحلي؛ لم تتغير بيانات النظام.",
                                "اعرض نتيجة التقرير أولاً.",
                                "لا توجد نتائج لتصديرها.",
                                "تعذر تأكيد تصدير التقرير؛ تحقق من الملف والمسار قبل إعادة المحاولة.",
                                "تعذر فتح معاينة الطباعة."
                            })
                            {
                                string formatted = (string)formatMessage.Invoke(form, new object[] { message, new object[0] });
                                // In English every listed message must come back changed, meaning
                                // translated; in Arabic it must come back unchanged. A message
                                // with no English translation therefore fails here.
                                if (english && formatted == message || !english && formatted != message)
                                    throw new InvalidOperationException("A report operation message did not follow the report language.");
                            }

                            // Both dialogs must share the direction set by the flag, and their
                            // window titles must match the exact strings for that language.
                            if (nameDialog.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes)
                                || columnDialog.RightToLeft != nameDialog.RightToLeft
                                || nameDialog.Text != (english ? "Save report template" : "حفظ قالب التقرير")
                                || columnDialog.Text != (english ? "Customize report columns" : "تخصيص أعمدة التقرير"))
                            {
                                throw new InvalidOperationException("Report child dialogs did not follow the explicitly selected language.");
                            }

                            string mixedName = "مُراجعة {0} — Pharmacy 500 mg";
                            // The mixed name is typed into the box, and presentation is switched
                            // to the other language and back; the box must still hold the exact
                            // typed text.
                            Require<TextBox>(nameDialog, "reportTemplateName").Text = mixedName;
                            nameDialog.ApplyPresentation(!english);
                            nameDialog.ApplyPresentation(english);
                            if (Require<TextBox>(nameDialog, "reportTemplateName").Text != mixedName)
                                throw new InvalidOperationException("Report naming dialog changed the user's mixed template name.");

                            // The mixed name with its literal {0} is passed as a format argument.
                            // It must appear unchanged in the result, and the result must start
                            // with the delete prompt in the current language, compared ordinally.
                            string confirmation = (string)formatMessage.Invoke(form, new object[] { "حذف القالب «{0}»؟ لن يؤثر ذلك على بيانات قاعدة البيانات.", new object[] { mixedName } });
                            if (!confirmation.Contains(mixedName) || !confirmation.StartsWith(english ? "Delete template" : "حذف القالب", StringComparison.Ordinal))
                                throw new InvalidOperationException("Report confirmation did not translate or preserve a template name containing format braces.");

                            // ShowPreviewData fills currentTable, so the table reference and the
                            // reportLoadGeneration counter can be captured as a baseline for the
                            // template-apply check.
                            formType.GetMethod("ShowPreviewData", NonPublicInstance).Invoke(form, null);
                            FieldInfo currentTableField = formType.GetField("currentTable", NonPublicInstance);
                            FieldInfo loadGenerationField = formType.GetField("reportLoadGeneration", NonPublicInstance);
                            object tableBefore = currentTableField.GetValue(form);
                            int generationBefore = (int)loadGenerationField.GetValue(form);

                            // The template sets every field the check reads back, including
                            // landscape, compact print settings with the logo shown.
                            OperationalReportTemplate template = new OperationalReportTemplate
                            {
                                SourceKey = "PurchaseLines",
                                FromDate = new DateTime(2026, 9, 1),
                                ToDate = new DateTime(2026, 9, 30),
                                SearchText = "باراسيتامول 500 mg",
                                VisibleColumns = new System.Collections.Generic.List<string> { "الصنف", "الكمية" },
                                ColumnOrder = new System.Collections.Generic.List<string> { "الكمية", "الصنف" },
                                HasPrintSettings = true,
                                PrintOrientation = "Landscape",
                                PrintDensity = "Compact",
                                PrintCompanyName = true,
                                PrintLogo = true
                            };
                            // The source index comes from the catalog's order of sources.
                            // FindIndex returns -1 if no source has the PurchaseLines key.
                            int sourceIndex = OperationalReportCatalog.GetSources().ToList().FindIndex(item => item.Key == template.SourceKey);
                            // ApplyTemplateFields receives the template and the matching source
                            // index, the same pair the check below compares against the source
                            // picker.
                            formType.GetMethod("ApplyTemplateFields", NonPublicInstance).Invoke(form, new object[] { template, sourceIndex });
                            AntdUI.Select source = Require<AntdUI.Select>(form, "operationalReportSource");
                            ReportPrintOptions printOptions = (ReportPrintOptions)formType.GetField("currentPrintOptions", NonPublicInstance).GetValue(form);

                            // The fields are applied when the picked source, both dates and the
                            // search text match the template, the table reference and load
                            // generation are unchanged, applyingPresentation is false again
                            // afterwards, and the print options are landscape, compact and showing
                            // the logo.
                            bool applied = ((OperationalReportSource)source.Items[source.SelectedIndex]).Key == template.SourceKey
                                && Require<AntdUI.DatePicker>(form, "operationalReportFrom").Value == template.FromDate
                                && Require<AntdUI.DatePicker>(form, "operationalReportTo").Value == template.ToDate
                                && Require<TextBox>(form, "operationalReportSearch").Text == template.SearchText
                                && tableBefore == currentTableField.GetValue(form)
                                && (int)loadGenerationField.GetValue(form) == generationBefore
                                && !(bool)formType.GetField("applyingPresentation", NonPublicInstance).GetValue(form)
                                && printOptions.Orientation == ReportPageOrientation.Landscape
                                && printOptions.Density == ReportDensity.Compact
                                && printOptions.ShowLogo;
                            if (!applied)
                                throw new InvalidOperationException("Template fields started an early report load or lost their date, search or print settings.");
                        }
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (Form themeForm = new Form())
                {
                    UiTheme.Apply(themeForm);
                }
            }
        }

        /// <summary>
        /// Checks that each report source's short picker title fits its select box, while the full
        /// title stays in the accessible description and in a subtitle that is tall enough. It also
        /// checks that the legacy Excel export source shows its undated label, fits, and disables
        /// the From date picker.
        /// </summary>
        private static void VerifyReportSourceTitles()
        {
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    using (Form themeForm = new Form())
                    {
                        UiTheme.Apply(themeForm);
                    }

                    using (OperationalReportBuilderForm form = new OperationalReportBuilderForm(true, null, null))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        // Showing the form off-screen creates its handles so DoEvents and text
                        // measurements below run against a laid-out form.
                        form.Show();

                        foreach (bool english in new[] { false, true, false })
                        {
                            form.ApplyPresentation(english);
                            foreach (Size size in new[] { new Size(760, 560), new Size(1366, 768) })
                            {
                                Prepare(form, size);
                                AntdUI.Select source = Require<AntdUI.Select>(form, "operationalReportSource");
                                Label subtitle = Require<Label>(form, "operationalReportSubtitle");
                                // Every source in the picker is tried in turn at each language and
                                // size.
                                for (int index = 0; index < source.Items.Count; index++)
                                {
                                    source.SelectedIndex = index;
                                    // DoEvents lets pending window messages run after the
                                    // selection changes, so the subtitle and picker text have
                                    // updated before they are measured.
                                    Application.DoEvents();
                                    OperationalReportSource sourceItem = (OperationalReportSource)source.Items[index];
                                    // The picker text needs its measured width plus 40 px of
                                    // slack. For example, text 180 px wide needs a client width of
                                    // at least 220.
                                    int requiredWidth = TextRenderer.MeasureText(source.Text, source.Font).Width + 40;
                                    // Math.Max keeps the measuring width at least 1 px in case the
                                    // subtitle is collapsed to zero width.
                                    int subtitleHeight = TextRenderer.MeasureText(subtitle.Text, subtitle.Font, new Size(Math.Max(1, subtitle.ClientSize.Width), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                                    // The picker shows the short PickerTitle, while the accessible
                                    // description and the subtitle carry the full Title, and the
                                    // grid still keeps 80 px.
                                    if (source.Text == sourceItem.PickerTitle
                                        && requiredWidth <= source.ClientSize.Width
                                        && source.AccessibleDescription == sourceItem.Title
                                        && subtitle.Text.Contains(sourceItem.Title)
                                        && subtitle.ClientSize.Height >= subtitleHeight
                                        && Require<DataGridView>(form, "operationalReportGrid").Height >= 80)
                                    {
                                        continue;
                                    }

                                    throw new InvalidOperationException("Report source title or full context does not fit: " + sourceItem.Key + ", " + theme + ", " + size.ToString() + ", required=" + requiredWidth.ToString() + ", available=" + source.ClientSize.Width.ToString());
                                }
                            }
                        }
                    }

                    using (ExcelDataTransferForm transferForm = new ExcelDataTransferForm(true))
                    {
                        // The legacy source is found by key in the export service's source order,
                        // and that index is selected on every language pass.
                        int legacyIndex = ExcelDataExportService.GetSources().ToList().FindIndex(item => item.Key == "LegacySalesLines");
                        foreach (bool english in new[] { false, true, false })
                        {
                            transferForm.ApplyPresentation(english);
                            // The transfer form is checked at a single 520x470 size in each
                            // language.
                            Prepare(transferForm, new Size(520, 470));
                            AntdUI.Select source = Require<AntdUI.Select>(transferForm, "excelTransferSource");
                            source.SelectedIndex = legacyIndex;
                            string expectedTitle = english ? "Legacy sales (undated)" : "البيع القديم (بلا تاريخ)";
                            // The expected description is the legacy sheet name, translated only
                            // for English.
                            string expectedDescription = english
                                ? UiLanguageCatalog.Translate(ExcelDataExportService.GetSheetName("LegacySalesLines"))
                                : ExcelDataExportService.GetSheetName("LegacySalesLines");
                            // Each pass needs the exact undated label for the language, room for
                            // it plus 40 px, the sheet-name description, and a disabled From date
                            // picker, since this source has no dates.
                            if (source.Text == expectedTitle
                                && TextRenderer.MeasureText(source.Text, source.Font).Width + 40 <= source.ClientSize.Width
                                && source.AccessibleDescription == expectedDescription
                                && !Require<AntdUI.DatePicker>(transferForm, "excelTransferFrom").Enabled)
                            {
                                continue;
                            }

                            throw new InvalidOperationException("Legacy Excel source hides its undated meaning or does not fit.");
                        }
                    }
                }
            }
            finally
            {
                // The saved theme is restored and applied again through a disposable form, even
                // when a check above threw.
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (Form themeForm = new Form())
                {
                    UiTheme.Apply(themeForm);
                }
            }
        }
    }
}
