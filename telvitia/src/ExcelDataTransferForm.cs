/*
 * Lets the user pick an export source, optional search text and a date range, then writes that
 * data to an .xlsx file on a background task, or opens the import screen that matches the chosen
 * source. The constructor builds the controls, fills the source list from
 * ExcelDataExportService.GetSources and wires the events. ApplyPresentation re-localizes every
 * text and rebuilds the list when the direction changes. Status text is stored as an Arabic key
 * with an optional suffix and format arguments, so PresentStatus can render it again in either
 * language, and each status change reruns LayoutCard. The exportInProgress flag blocks a second
 * export, import and closing while a file is being written.
 */
using PharmacyManagement.Application;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class ExcelDataTransferForm : Form
    {
        /// <summary>
        /// Names the import screen a source maps to; None marks an export-only source and keeps the
        /// import button disabled.
        /// </summary>
        internal enum ImportDestination
        {
            None,
            Medicines,
            Invoices,
            CashBoxes
        }

        /// <summary>
        /// Items are added in exportSources order, so SelectedIndex doubles as an index into
        /// exportSources; SelectedSource relies on that.
        /// </summary>
        private readonly AntdUI.Select source = DesktopComponents.Select(
            "excelTransferSource",
            "نوع البيانات");
        /// <summary>
        /// Assigned in the constructor rather than here because it wraps the search TextBox.
        /// </summary>
        private readonly AntdUI.Panel searchFrame;
        private readonly TextBox search = new TextBox
        {
            Name = "excelTransferSearch",
            BorderStyle = BorderStyle.None,
            AutoSize = false,
            MaxLength = 200
        };
        private readonly AntdUI.DatePicker fromDate = DesktopComponents.DatePicker(
            "excelTransferFrom",
            "من تاريخ",
            DateTime.Today.AddMonths(-1));
        private readonly AntdUI.DatePicker toDate = DesktopComponents.DatePicker(
            "excelTransferTo",
            "إلى تاريخ",
            DateTime.Today);
        private readonly AntdUI.Button export = DesktopComponents.Action(
            "excelTransferExport", "تصدير إكسل", AppIcon.Report, false);
        private readonly AntdUI.Button import = DesktopComponents.Action(
            "excelTransferImport", "فتح الاستيراد", AppIcon.Database, false);
        private readonly AntdUI.Button close = DesktopComponents.Action(
            "excelTransferClose", "إغلاق", AppIcon.Close, false);
        private readonly Label status = new Label { Name = "excelTransferStatus" };
        private readonly IReadOnlyList<OperationalReportSource> exportSources =
            ExcelDataExportService.GetSources();
        private readonly AntdUI.Panel card = DesktopComponents.Card("excelTransferCard");
        private readonly Panel footer = new Panel { Name = "excelTransferFooter" };
        /// <summary>
        /// In preview mode the export and import buttons stay disabled and the status says that no
        /// data is read and no file is created.
        /// </summary>
        private readonly bool previewMode;
        /// <summary>
        /// Set just before the background export starts and cleared in its finally block; Export,
        /// OpenImport, FormClosing and UpdateDateAvailability all check it.
        /// </summary>
        private bool exportInProgress;
        /// <summary>
        /// Re-entrancy guard for LayoutCard, whose size changes can raise Resize or SizeChanged
        /// while it is still running.
        /// </summary>
        private bool arrangingLayout;
        /// <summary>
        /// Decides whether Localize translates the Arabic source texts.
        /// </summary>
        private bool leftToRight;
        /// <summary>
        /// True while ApplyPresentation clears and refills the source list, so the
        /// SelectedIndexChanged handler does not run UpdateDateAvailability on the transient -1
        /// selection and overwrite the status.
        /// </summary>
        private bool rebuildingSources;
        /// <summary>
        /// The untranslated message; Localize is applied only when it is displayed, so a direction
        /// change shows the same message in the other language.
        /// </summary>
        private string statusArabic;
        /// <summary>
        /// Appended after the main message. Every SetStatusMessageWithValues call clears it, and
        /// only UpdateDateAvailability sets it.
        /// </summary>
        private string statusSuffix;
        /// <summary>
        /// Null is neutral, true is success and false is failure; the value is passed to
        /// UiTheme.SetStatus.
        /// </summary>
        private bool? statusSuccess;
        /// <summary>
        /// An empty array skips string.Format, so messages without arguments are shown as they are
        /// even if they contain braces.
        /// </summary>
        private object[] statusArguments = new object[0];

        /// <summary>
        /// The order of steps matters: leftToRight is read before BuildLayout because Localize uses
        /// it, and BuildLayout must run before any theming because ApplyVisualTheme looks up
        /// controls by name.
        /// </summary>
        internal ExcelDataTransferForm(bool previewMode = false)
        {
            this.previewMode = previewMode;
            this.leftToRight = UiDirection.IsLeftToRight;
            this.searchFrame = DesktopComponents.NativeTextFrame(
                search, "excelTransferSearchFrame");
            Name = "ExcelDataTransferForm";
            Text = Localize("مركز Excel");
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Size = new Size(800, 580);
            MinimumSize = new Size(520, 470);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;
            Font = AppFonts.Create(9.5F);
            // KeyPreview lets Escape reach the form even when a child control has focus; Close
            // still passes through FormClosing, so Escape during an export is refused.
            KeyDown += delegate(object sender, KeyEventArgs args)
            {
                if (args.KeyCode == Keys.Escape) Close();
            };
            BuildLayout();
            UiTheme.Apply(this);
            UiTheme.UseDedicatedStatus(this);
            ApplyVisualTheme();
            // While the user types, the direction is reapplied only when the box lacks focus, as
            // with programmatic text changes; it is applied again when focus leaves.
            search.TextChanged += delegate
            {
                if (!search.Focused) ApplyInputDirection();
            };
            search.Leave += delegate { ApplyInputDirection(); };
            foreach (OperationalReportSource item in exportSources)
                source.Items.Add(DisplayTitle(item));
            source.SelectedIndex = 0;
            // Both pickers get the same fixed minimum and maximum dates.
            fromDate.MinDate = new DateTime(1753, 1, 1);
            toDate.MinDate = new DateTime(1753, 1, 1);
            fromDate.MaxDate = new DateTime(9999, 12, 30);
            toDate.MaxDate = new DateTime(9999, 12, 30);
            // The handler is attached after the initial selection is made, so the first refresh is
            // called explicitly below.
            source.SelectedIndexChanged += delegate
            {
                if (!rebuildingSources) UpdateDateAvailability();
            };
            UpdateDateAvailability();
            if (previewMode)
            {
                export.Enabled = false;
                SetStatusMessage("معاينة التصدير؛ لم تُقرأ بيانات ولم يُنشأ ملف.");
            }
            // Layout runs on every resize and once more when the form is first shown.
            Resize += delegate { LayoutCard(); };
            // Localizes all texts for the current direction and performs the first full layout.
            ApplyPresentation(leftToRight);
            Shown += delegate { LayoutCard(); };
            // Cancels any close request during an export, including Escape and the title-bar
            // button; the close button itself is disabled while busy.
            FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                if (!exportInProgress) return;
                args.Cancel = true;
                SetStatusMessage("يجري حفظ ملف Excel؛ انتظر اكتمال العملية.");
            };
        }

        /// <summary>
        /// Arabic is the source language: text is translated only in left-to-right mode and
        /// returned unchanged otherwise.
        /// </summary>
        private string Localize(string arabicText)
        {
            return leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        /// <summary>
        /// Can be called again with the other direction; it rebuilds every visible and accessible
        /// text from its Arabic key.
        /// </summary>
        internal void ApplyPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            Text = Localize("مركز Excel");
            // Header controls are found by the names given in BuildLayout, so those names must
            // stay in step.
            Controls["excelTransferHeader"].Controls["excelTransferTitle"].Text = Text;
            Controls["excelTransferHeader"].Controls["excelTransferSubtitle"].Text =
                Localize("تصدير واستيراد بيانات Excel.");
            Controls["excelTransferHeader"].Controls["excelTransferSubtitle"].AccessibleDescription =
                Localize("اختر البيانات للتصدير أو افتح مسار استيرادها؛ قوالب الاستيراد مستقلة عن كشوف التصدير.");
            // The order must match the rows in BuildLayout, because each label is named
            // excelTransferLabel plus its row index.
            string[] labelTexts = { "نوع البيانات", "بحث اختياري", "من تاريخ", "إلى تاريخ" };
            TableLayoutPanel fields = (TableLayoutPanel)card.Controls["excelTransferFields"];
            for (int i = 0; i < labelTexts.Length; i++)
                fields.Controls["excelTransferLabel" + i].Text = Localize(labelTexts[i]);
            // Keeps the user's choice across the rebuild. For example, index 3 with ten sources
            // stays 3, while -1 or an out-of-range index falls back to 0.
            int selected = source.SelectedIndex;
            rebuildingSources = true;
            try
            {
                // The selection is cleared before Items.Clear so the list is never left pointing
                // at a removed item; rebuildingSources suppresses the change events this raises.
                source.SelectedIndex = -1;
                source.Items.Clear();
                foreach (OperationalReportSource item in exportSources)
                    source.Items.Add(Localize(DisplayTitle(item)));
                source.SelectedIndex = selected >= 0 && selected < exportSources.Count ? selected : 0;
            }
            finally { rebuildingSources = false; }
            source.AccessibleName = Localize("نوع البيانات");
            search.AccessibleName = Localize("بحث اختياري");
            fromDate.AccessibleName = Localize("من تاريخ");
            toDate.AccessibleName = Localize("إلى تاريخ");
            export.Text = Localize("تصدير إكسل");
            import.Text = Localize("فتح الاستيراد");
            import.AccessibleName = import.Text;
            close.Text = Localize("إغلاق");
            // Called again after UiDirection.Apply and the theme, so the search box ends with the
            // content direction given by leftToRight.
            ApplyInputDirection();
            // Passing false refreshes the enabled states and the accessible description without
            // replacing the current status, which PresentStatus then re-renders in the new
            // language.
            UpdateDateAvailability(false);
            UiDirection.Apply(this, leftToRight);
            ApplyVisualTheme();
            PresentStatus();
            ApplyInputDirection();
            LayoutCard();
        }

        /// <summary>
        /// Controls are added body, status, footer, header. WinForms docks the last-added control
        /// first, so the header takes the top, the footer takes the bottom, the status sits just
        /// above the footer and the body fills what is left.
        /// </summary>
        private void BuildLayout()
        {
            Panel header = new Panel { Name = "excelTransferHeader", Dock = DockStyle.Top, Height = 100, Padding = new Padding(24, 12, 24, 10) };
            Label title = new Label
            {
                Name = "excelTransferTitle",
                Dock = DockStyle.Top,
                Height = 38,
                Text = Localize("مركز Excel"),
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(16F, FontStyle.Bold)
            };
            Label subtitle = new Label
            {
                Name = "excelTransferSubtitle",
                Dock = DockStyle.Fill,
                Text = Localize("تصدير واستيراد بيانات Excel."),
                TextAlign = ContentAlignment.MiddleRight
            };
            // The subtitle is added first, so the Top-docked title claims its strip and the
            // Fill-docked subtitle takes the rest of the header.
            header.Controls.Add(subtitle);
            header.Controls.Add(title);
            AntdUI.Panel body = new AntdUI.Panel
            {
                Name = "excelTransferBody",
                Dock = DockStyle.Fill,
                Padding = new Padding(18, 12, 18, 12),
                AutoScroll = true,
                Radius = 0,
                Shadow = 0,
                BorderWidth = 0
            };
            // Starting size only; LayoutCard sets the real bounds from the DPI and the body width.
            card.Size = new Size(560, 220);
            card.Padding = new Padding(4);
            TableLayoutPanel fields = new TableLayoutPanel
            {
                Name = "excelTransferFields",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(16, 10, 16, 10)
            };
            // A fixed label column of 132 logical pixels, with the input column taking the rest;
            // LayoutCard rescales the first column and the row heights.
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 4; i++)
                fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            AddField(fields, "نوع البيانات", source, 0);
            AddField(fields, "بحث اختياري", searchFrame, 1);
            search.AccessibleName = Localize("بحث اختياري");
            AddField(fields, "من تاريخ", fromDate, 2);
            AddField(fields, "إلى تاريخ", toDate, 3);
            card.Controls.Add(fields);
            body.Controls.Add(card);
            // Clamps the input widths to the second column whenever the table is resized.
            fields.SizeChanged += delegate { LayoutFieldInputs(fields); };
            status.Dock = DockStyle.Bottom;
            status.Height = 52;
            status.Padding = new Padding(24, 8, 24, 8);
            status.TextAlign = ContentAlignment.MiddleRight;
            status.AccessibleName = Localize("حالة تصدير Excel");
            footer.Dock = DockStyle.Bottom;
            footer.Height = 68;
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Name = "excelTransferActions",
                Dock = DockStyle.Fill,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(20, 10, 20, 0)
            };
            export.Size = new Size(154, 44);
            // The handler awaits Export, so the UI thread stays responsive while the file is
            // written; Export catches its own failures.
            export.Click += async delegate { await Export(); };
            import.Size = new Size(146, 44);
            import.Click += delegate { OpenImport(); };
            close.Size = new Size(108, 44);
            close.Click += delegate { Close(); };
            actions.Controls.Add(export);
            actions.Controls.Add(import);
            actions.Controls.Add(close);
            footer.Controls.Add(actions);
            Controls.Add(body);
            Controls.Add(status);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Puts a label named after its row in column 0 and the input in column 1. Inputs are
        /// undocked and anchored so LayoutFieldInputs can set their width: 300 for the select, 190
        /// for the others.
        /// </summary>
        private void AddField(
            TableLayoutPanel fields,
            string text,
            Control input,
            int row)
        {
            fields.Controls.Add(new Label
            {
                Name = "excelTransferLabel" + row,
                Text = Localize(text),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight
            }, 0, row);
            input.Size = new Size(input is AntdUI.Select ? 300 : 190, 44);
            input.Margin = new Padding(6, 2, 6, 2);
            input.Dock = DockStyle.None;
            input.Anchor = AnchorStyles.Left;
            fields.Controls.Add(input, 1, row);
        }

        /// <summary>
        /// Reapplies theme colors to every part of the form; it runs from the constructor and again
        /// from each ApplyPresentation.
        /// </summary>
        private void ApplyVisualTheme()
        {
            Control header = Controls["excelTransferHeader"];
            Control body = Controls["excelTransferBody"];
            header.BackColor = UiTheme.Background;
            body.BackColor = UiTheme.Background;
            AntdUI.Panel formPanel = (AntdUI.Panel)body;
            formPanel.Back = UiTheme.Background;
            formPanel.Radius = 0;
            formPanel.Shadow = 0;
            formPanel.BorderWidth = 0F;
            foreach (Control child in header.Controls)
            {
                child.BackColor = UiTheme.Background;
                child.ForeColor = child.Name == "excelTransferTitle" ? UiTheme.Text : UiTheme.MutedText;
            }
            card.BackColor = UiTheme.Surface;
            TableLayoutPanel fields = (TableLayoutPanel)card.Controls["excelTransferFields"];
            fields.BackColor = UiTheme.Surface;
            foreach (Control control in fields.Controls)
                if (control is Label)
                {
                    control.BackColor = UiTheme.Surface;
                    control.ForeColor = control.Name == "excelTransferNote"
                        ? UiTheme.MutedText
                        : UiTheme.Text;
                }
            AntdThemeAdapter.Apply(card);
            card.Shadow = 0;
            AntdThemeAdapter.Apply(source);
            DesktopComponents.StyleNativeTextFrame(searchFrame, search);
            AntdThemeAdapter.Apply(fromDate);
            AntdThemeAdapter.Apply(toDate);
            status.BackColor = UiTheme.Background;
            status.ForeColor = UiTheme.MutedText;
            footer.BackColor = UiTheme.Background;
            FlowLayoutPanel actions = (FlowLayoutPanel)footer.Controls["excelTransferActions"];
            actions.BackColor = UiTheme.Background;
            // The panel's own RightToLeft is switched off, and FlowDirection alone sets the button
            // order: left to right in LTR mode, from the right edge in RTL mode.
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            DesktopComponents.StyleOutlinedFooterAction(export, false);
            DesktopComponents.StyleOutlinedFooterAction(import, false);
            DesktopComponents.StyleOutlinedFooterAction(close, false);
            ApplyInputDirection();
        }

        /// <summary>
        /// Each input's width is its scaled preferred width, capped by the second column minus
        /// margins. For example, a 250-pixel column at 96 DPI leaves 238 after the 12-pixel margin
        /// from AddField, so the select and search get 238 and the date pickers keep 190.
        /// </summary>
        private void LayoutFieldInputs(TableLayoutPanel fields)
        {
            int[] columns = fields.GetColumnWidths();
            // Does nothing until the table has computed a usable second column.
            if (columns.Length < 2 || columns[1] <= 0) return;
            int available = Math.Max(1, columns[1] - source.Margin.Horizontal);
            source.Width = Math.Min(Scale(300), available);
            searchFrame.Width = Math.Min(Scale(300), available);
            fromDate.Width = Math.Min(Scale(190), available);
            toDate.Width = Math.Min(Scale(190), available);
        }

        private void ApplyInputDirection()
        {
            UiDirection.ApplyContentDirection(search, leftToRight);
        }

        /// <summary>
        /// Sizes the status, the footer buttons and the footer height, then centers the card in the
        /// body, with every size scaled to the form's DPI.
        /// </summary>
        private void LayoutCard()
        {
            AntdUI.Panel body = Controls["excelTransferBody"] as AntdUI.Panel;
            // Skips re-entrant calls and calls made before the body has any width.
            if (arrangingLayout || body == null || body.ClientSize.Width <= 0) return;
            arrangingLayout = true;
            try
            {
                ScreenChrome.Relayout((Panel)Controls["excelTransferHeader"]);
                // The status grows to fit its word-wrapped text plus padding, but is never shorter
                // than 44 logical pixels.
                status.Height = Math.Max(
                    Scale(44),
                    MeasureHeight(status, Math.Max(1, ClientSize.Width - status.Padding.Horizontal)) +
                    status.Padding.Vertical);
                // Each button widens to fit its localized text plus 56 pixels, with its default
                // width as the minimum.
                export.Size = new Size(Math.Max(
                    Scale(154),
                    TextRenderer.MeasureText(export.Text, export.Font).Width + Scale(56)), Scale(44));
                import.Size = new Size(Math.Max(
                    Scale(146),
                    TextRenderer.MeasureText(import.Text, import.Font).Width + Scale(56)), Scale(44));
                close.Size = new Size(Math.Max(
                    Scale(108),
                    TextRenderer.MeasureText(close.Text, close.Font).Width + Scale(56)), Scale(44));
                // Simulates wrapping to count button rows. For example, with 300 pixels available
                // and widths of 160, 152 and 114 including margins, the second button would reach
                // 312, so it starts row 2 and the third fits beside it (266). The footer then
                // becomes max(68, 10 + 2 × 50 + 8) = 118.
                FlowLayoutPanel actions = (FlowLayoutPanel)footer.Controls["excelTransferActions"];
                int available = Math.Max(1, footer.ClientSize.Width - actions.Padding.Horizontal);
                int x = 0;
                int rows = 1;
                foreach (Control control in actions.Controls)
                {
                    int width = control.Width + control.Margin.Horizontal;
                    if (x > 0 && x + width > available)
                    {
                        rows++;
                        x = 0;
                    }
                    x += width;
                }
                actions.WrapContents = rows > 1;
                footer.Height = Math.Max(
                    Scale(68),
                    actions.Padding.Vertical + rows * (Scale(44) + Scale(6)) + Scale(8));
                // With the body's RightToLeft off, the card's X offset below counts from the left
                // edge in both directions.
                body.RightToLeft = RightToLeft.No;
                TableLayoutPanel fields = (TableLayoutPanel)card.Controls["excelTransferFields"];
                fields.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
                fields.ColumnStyles[0].Width = Scale(132);
                foreach (RowStyle style in fields.RowStyles) style.Height = Scale(48);
                foreach (Control input in new Control[] { source, searchFrame, fromDate, toDate })
                    input.Height = Scale(44);
                // The scrollbar width is reserved whether or not a scrollbar is showing.
                int bodyWidth = Math.Max(
                    1,
                    body.ClientSize.Width - body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
                int cardWidth = Math.Min(Scale(560), bodyWidth);
                // Four rows of 48 give 192, plus the table and card padding and both borders; at
                // 96 DPI with the padding above that is 192 + 20 + 8 plus the border.
                int cardHeight = Scale(192) + fields.Padding.Vertical +
                    card.Padding.Vertical + (int)Math.Ceiling(card.BorderWidth * 2F);
                // Centers the card horizontally. For example, a body width of 700 and a card width
                // of 560 give an X of 70.
                card.SetBounds(Math.Max(0, (bodyWidth - cardWidth) / 2), 0, cardWidth, cardHeight);
                // Forces the table to recompute its column widths before LayoutFieldInputs reads
                // them.
                fields.PerformLayout();
                LayoutFieldInputs(fields);
            }
            finally
            {
                arrangingLayout = false;
            }
        }

        /// <summary>
        /// Converts 96-DPI logical pixels to device pixels; at 144 DPI a value of 300 becomes 450.
        /// </summary>
        private int Scale(int logical)
        {
            return (int)Math.Round(logical * ControlDpi.Of(this) / 96F);
        }

        /// <summary>
        /// WordBreak wraps the text to the given width. NoPrefix keeps an ampersand literal,
        /// matching UseMnemonic = false on the status label.
        /// </summary>
        private static int MeasureHeight(Label label, int width)
        {
            return TextRenderer.MeasureText(
                label.Text,
                label.Font,
                new Size(width, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
        }

        /// <summary>
        /// Derives the date pickers' and import button's enabled states from the selected source.
        /// With updateMessage false the current status is kept.
        /// </summary>
        private void UpdateDateAvailability(bool updateMessage = true)
        {
            OperationalReportSource item = SelectedSource();
            // The accessible description carries the localized sheet name of the selected source.
            source.AccessibleDescription = item == null
                ? string.Empty
                : Localize(ExcelDataExportService.GetSheetName(item.Key));
            bool useRange = item != null && item.UsesDateRange;
            fromDate.Enabled = !exportInProgress && useRange;
            toDate.Enabled = !exportInProgress && useRange;
            ImportDestination destination = ImportDestinationForSource(item == null ? null : item.Key);
            import.Enabled = !previewMode && !exportInProgress && destination != ImportDestination.None;
            if (!previewMode && updateMessage)
            {
                // The CashBoxes key is tested before the destination checks, so it gets its own
                // text even though it maps to an import. Then come invoice and medicine sources,
                // CashLedger, and finally a generic note on the 2,000-row limit that depends on
                // whether a date range applies.
                string message = item != null && item.Key == "CashBoxes"
                    ? "تُصدّر تعريفات الصناديق وإسناد الكاشير فقط دون أرصدة مالية، ويمكن استيراد الملف من شاشة صناديق النقد."
                    : destination == ImportDestination.Invoices
                        ? "يفتح استيراد الفواتير شاشة واحدة للبيع والشراء؛ استخدم قالبها المستقل وراجع البيانات قبل الاعتماد."
                        : destination == ImportDestination.Medicines
                            ? "كشوف التصدير للتحليل؛ افتح الاستيراد لتنزيل قالب مستقل ومراجعة البيانات قبل الاعتماد."
                            : item != null && item.Key == "CashLedger"
                                ? "هذا كشف حساب النقد المشترك، ولا يحدد أرصدة كل كاشير. يُرفض التصدير عند 2,000 صف."
                                : useRange
                                    ? "يُرفض التصدير عند 2,000 صف؛ ضيّق الفترة أو استخدم البحث."
                                    : "يُرفض التصدير عند 2,000 صف؛ استخدم البحث لتضييق النتائج.";
                SetStatusMessage(message);
                // Set after SetStatusMessage because that call clears the suffix; export-only
                // sources get the extra note appended.
                statusSuffix = destination == ImportDestination.None
                    ? "هذا النوع للتصدير فقط؛ لا يوجد له استيراد مباشر."
                    : null;
                PresentStatus();
                LayoutCard();
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or the index falls outside exportSources.
        /// </summary>
        private OperationalReportSource SelectedSource()
        {
            int index = source.SelectedIndex;
            return index < 0 || index >= exportSources.Count ? null : exportSources[index];
        }

        /// <summary>
        /// LegacySalesLines shows its PickerTitle; every other source shows the sheet name from
        /// GetSheetName.
        /// </summary>
        private static string DisplayTitle(OperationalReportSource item)
        {
            return item.Key == "LegacySalesLines"
                ? item.PickerTitle
                : ExcelDataExportService.GetSheetName(item.Key);
        }

        /// <summary>
        /// A null or unknown key falls to None. For example, "LegacySalesLines" and "PurchaseLines"
        /// both map to Invoices.
        /// </summary>
        internal static ImportDestination ImportDestinationForSource(string sourceKey)
        {
            switch (sourceKey)
            {
                case "Medicines":
                    return ImportDestination.Medicines;
                case "SalesLines":
                case "LegacySalesLines":
                case "PurchaseLines":
                    return ImportDestination.Invoices;
                case "CashBoxes":
                    return ImportDestination.CashBoxes;
                default:
                    return ImportDestination.None;
            }
        }

        /// <summary>
        /// Refused in preview mode and during an export. The chosen screen is shown modally over
        /// this form and disposed when it closes.
        /// </summary>
        private void OpenImport()
        {
            if (previewMode || exportInProgress) return;
            // The same Settings permission check that gates export.
            if (!PermissionService.CanOpen(AppPermission.Settings))
            {
                SetStatusMessage("استيراد الإعدادات متاح للمدير فقط.", false);
                return;
            }
            switch (ImportDestinationForSource(SelectedSource() == null ? null : SelectedSource().Key))
            {
                case ImportDestination.Medicines:
                using (MedicineCatalogImportForm form = new MedicineCatalogImportForm())
                    form.ShowDialog(this);
                break;
                case ImportDestination.Invoices:
                using (InvoiceImportDraftForm form = new InvoiceImportDraftForm())
                    form.ShowDialog(this);
                break;
                case ImportDestination.CashBoxes:
                using (CashBoxManagementForm form = new CashBoxManagementForm())
                    form.ShowDialog(this);
                break;
                default:
                SetStatusMessage("هذا النوع للتصدير فقط؛ لا يوجد له استيراد مباشر.", false);
                break;
            }
        }

        /// <summary>
        /// Runs these checks in order: the guards, permission, export context, selected source,
        /// date range, search text and then the save dialog. The first check that fails sets a
        /// failure status and returns before anything is written.
        /// </summary>
        private async Task Export()
        {
            if (previewMode || exportInProgress) return;
            if (!PermissionService.CanOpen(AppPermission.Settings))
            {
                SetStatusMessage("تصدير الإعدادات متاح للمدير فقط.", false);
                return;
            }
            // An UnauthorizedAccessException while creating the context is reported with the same
            // message as a failed permission check.
            ExcelDataExportService.ExportContext context;
            try
            {
                context = new ExcelDataExportService.ExportContext();
            }
            catch (UnauthorizedAccessException)
            {
                SetStatusMessage("تصدير الإعدادات متاح للمدير فقط.", false);
                return;
            }
            OperationalReportSource item = SelectedSource();
            if (item == null)
            {
                SetStatusMessage("اختر نوع البيانات أولاً.", false);
                return;
            }
            // Sources without a date range still pass today's date for both ends.
            DateTime start = DateTime.Today;
            DateTime end = DateTime.Today;
            // Fails if either picker cannot be read or the start is after the end; a range
            // starting and ending on the same day is allowed.
            if (item.UsesDateRange && (!AntdDateInput.TryRead(fromDate, out start)
                || !AntdDateInput.TryRead(toDate, out end) || start > end))
            {
                SetStatusMessage("فترة التصدير غير صحيحة.", false);
                return;
            }
            string searchText;
            // If normalization throws, its message becomes the failure status and focus returns to
            // the search box.
            try { searchText = ReportSearchCriteria.Normalize(search.Text); }
            catch (InvalidOperationException exception)
            {
                SetStatusMessage(exception.Message, false);
                search.Focus();
                return;
            }
            // The suggested file name is the source key, a dash, today's date as yyyyMMdd and the
            // .xlsx extension.
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Title = Localize("تصدير بيانات Excel"),
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                AddExtension = true,
                FileName = item.Key + "-" + DateTime.Today.ToString("yyyyMMdd") + ".xlsx"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The key and path are copied into locals so the background task uses captured
                // values instead of reading controls off the UI thread.
                string sourceKey = item.Key;
                string target = dialog.FileName;
                // Set before the controls are disabled, so FormClosing and the guards already see
                // the busy state.
                exportInProgress = true;
                SetExportBusy(true);
                try
                {
                    // The service runs on a thread-pool thread and returns a row count; control
                    // comes back to the UI thread after the await.
                    int count = await Task.Run(() =>
                        ExcelDataExportService.Export(context, sourceKey, start, end, searchText, target));
                    // A count of 2000 or more is reported as a failure. The early return still
                    // runs the finally block, which clears the busy state.
                    if (count >= 2000)
                    {
                        SetStatusMessage("وصل المصدر إلى 2,000 صف؛ لم يُحفظ ملف جديد وبقي الملف السابق دون تغيير. ضيّق الفترة أو البحث.", false);
                        return;
                    }
                    SetStatusMessageWithValues("تم تصدير {0} صفًا إلى Excel.", true, count);
                }
                catch (Exception exception)
                {
                    // For the CashBoxes source, SQL error number 208 gets a specific message about
                    // a database migration instead of the generic failure and dialog.
                    if (item.Key == "CashBoxes")
                    {
                        SqlException sql = exception as SqlException;
                        if (sql != null && sql.Number == 208)
                        {
                            SetStatusMessage("تعريفات الصناديق تحتاج ترحيل قاعدة البيانات قبل تصديرها.", false);
                            return;
                        }
                    }
                    // Any other failure shows a status line and also the operation issue dialog
                    // with the exception.
                    SetStatusMessage("تعذر تأكيد تصدير الملف؛ راجع الملف والمسار قبل إعادة المحاولة.", false);
                    UiTheme.ShowOperationIssue(this, Localize("تصدير إكسل"), exception, leftToRight);
                }
                finally
                {
                    // Runs on success, on the row-limit return and on any exception, so the form
                    // is never left locked.
                    exportInProgress = false;
                    SetExportBusy(false);
                }
            }
        }

        /// <summary>
        /// Recomputes enabled states from the current selection. Clearing the busy state leaves the
        /// status alone, so the outcome message set by Export stays visible.
        /// </summary>
        private void SetExportBusy(bool busy)
        {
            source.Enabled = !busy;
            search.Enabled = !busy;
            fromDate.Enabled = !busy && SelectedSource() != null && SelectedSource().UsesDateRange;
            toDate.Enabled = !busy && SelectedSource() != null && SelectedSource().UsesDateRange;
            export.Enabled = !busy && !previewMode;
            import.Enabled = !busy && !previewMode
                && ImportDestinationForSource(SelectedSource() == null
                    ? null : SelectedSource().Key) != ImportDestination.None;
            close.Enabled = !busy;
            if (busy) SetStatusMessage("جارٍ تجهيز البيانات وحفظ ملف Excel...");
        }

        /// <summary>
        /// Convenience overload for messages without format arguments.
        /// </summary>
        private void SetStatusMessage(string arabic, bool? success = null)
        {
            SetStatusMessageWithValues(arabic, success);
        }

        /// <summary>
        /// Replaces the whole status state, including clearing any suffix, then renders it and
        /// relays out, since the new text can change the status height.
        /// </summary>
        private void SetStatusMessageWithValues(string arabic, bool? success, params object[] arguments)
        {
            statusArabic = arabic;
            statusSuffix = null;
            statusArguments = arguments;
            statusSuccess = success;
            PresentStatus();
            LayoutCard();
        }

        private void PresentStatus()
        {
            // The template is localized first and formatted afterwards, so the translation lookup
            // sees the raw {0} placeholder; for example, the export-count message with 150 gets
            // the number inserted into the translated text.
            string text = statusArguments.Length == 0
                ? Localize(statusArabic ?? string.Empty)
                : string.Format(Localize(statusArabic ?? string.Empty), statusArguments);
            if (statusSuffix != null) text += " " + Localize(statusSuffix);
            UiTheme.SetStatus(status, text, statusSuccess);
            status.AccessibleName = status.Text;
            status.AccessibleRole = AccessibleRole.StatusBar;
            // Ellipsis is off so the full text wraps, with LayoutCard growing the label to fit;
            // mnemonics are off so an ampersand is shown as typed.
            status.AutoEllipsis = false;
            status.UseMnemonic = false;
        }
    }
}
