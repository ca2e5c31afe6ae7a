/*
 * A dialog for choosing this station's preferred printer, cashier receipt paper size and default
 * invoice format. The constructor builds every control first, then applies theme, direction and
 * display language. It then fills the selectors from DeviceSettings and records the loaded
 * selections as a baseline string. Saving writes all three values through DeviceSettings and
 * resets that baseline. Any close path runs FormClosing, which compares the current selections
 * with the baseline and may ask before discarding changes. Preview mode disables saving, and
 * LayoutContent re-sizes the field column whenever the form resizes or the printer status text
 * changes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class DeviceSettingsForm : Form
    {
        /// <summary>
        /// Each selector's Name is reused as the prefix for its dropdown helper and its host panel,
        /// and ApplyNeutralSurface finds the hosts by these names.
        /// </summary>
        private readonly ComboBox printer = new ComboBox { Name = "preferredPrinter" };
        private readonly ComboBox receiptPaper = new ComboBox { Name = "receiptPaperFormat" };
        private readonly ComboBox invoicePaper = new ComboBox { Name = "invoicePrintFormat" };
        private readonly Label printerStatus = new Label { Name = "printerStatus" };
        private readonly AntdUI.Button saveButton = new AccessibleAntdButton { Name = "saveDeviceSettings" };
        private readonly AntdUI.Button checkPrinterButton = new AccessibleAntdButton { Name = "checkPreferredPrinter" };
        private readonly AntdUI.Button closeButton = new AccessibleAntdButton { Name = "closeDeviceSettings" };
        /// <summary>
        /// When true, Save does nothing and is disabled, and closing never asks about unsaved
        /// changes.
        /// </summary>
        private readonly bool previewOnly;
        /// <summary>
        /// Picks translated text and left alignment when true; otherwise the Arabic source strings
        /// are shown right-aligned.
        /// </summary>
        private readonly bool leftToRight;
        /// <summary>
        /// Optional replacement for UnsavedChangesDialog when confirming a discard; when null the
        /// standard dialog is shown.
        /// </summary>
        private readonly Func<bool> confirmDiscardUnsaved;
        /// <summary>
        /// Pipe-joined selection key captured after loading and after a successful save;
        /// HasUnsavedPreferences compares against it.
        /// </summary>
        private string preferencesBaseline = string.Empty;
        /// <summary>
        /// These labels are assigned in BuildLayout; LayoutContent treats a null titleLabel as
        /// "layout not built yet" and returns early.
        /// </summary>
        private Label titleLabel = null!;
        private Label subtitleLabel = null!;
        private Label printerLabel = null!;
        private Label receiptPaperLabel = null!;
        private Label invoicePaperLabel = null!;
        private Label barcodeInfo = null!;
        /// <summary>
        /// Re-entrancy guard, because LayoutContent changes sizes that can raise Resize and call it
        /// again.
        /// </summary>
        private bool arrangingContent;

        internal bool PresentationLeftToRight => leftToRight;

        /// <summary>
        /// Follows the active UI language, so English gives left-to-right text and anything else
        /// gives right-to-left.
        /// </summary>
        internal DeviceSettingsForm()
            : this(false, UiLanguageCatalog.IsEnglishActive)
        {
        }

        /// <summary>
        /// Always presents right-to-left with untranslated text.
        /// </summary>
        internal DeviceSettingsForm(bool previewOnly)
            : this(previewOnly, false)
        {
        }

        internal DeviceSettingsForm(bool previewOnly, bool leftToRight, Func<bool>? confirmDiscardUnsaved = null)
        {
            this.previewOnly = previewOnly;
            this.leftToRight = leftToRight;
            this.confirmDiscardUnsaved = confirmDiscardUnsaved;
            Text = Present("مركز الأجهزة");
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(610, 470);
            MinimumSize = new Size(480, 440);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !leftToRight;
            // BuildLayout must run before ApplyDisplayLanguage and ApplyNeutralSurface, because
            // both dereference the labels it creates.
            BuildLayout();
            UiTheme.Apply(this);
            UiDirection.Apply(this, leftToRight);
            ApplyDisplayLanguage();
            ApplyNeutralSurface();
            // In preview the direct child named "__UiStatusStrip", if present, is disposed so the
            // preview has no status strip.
            if (previewOnly)
            {
                Control? status = Controls["__UiStatusStrip"];
                status?.Dispose();
            }
            // Runs after BuildLayout and ApplyDisplayLanguage so each dropdown helper's accessible
            // name is built from the selector's final AccessibleName.
            foreach (ComboBox selector in new[] { printer, receiptPaper, invoicePaper })
            {
                DesktopComponents.AddComboBoxDropdown(
                    selector,
                    selector.Name + "Dropdown",
                    selector.AccessibleName + " - " + Present("فتح القائمة"));
            }
            // Controls.Find searches recursively, so the footer panel is found even though it is a
            // direct child here.
            Panel? actions = Controls.Find("deviceSettingsActions", true).OfType<Panel>().FirstOrDefault();
            if (actions != null)
            {
                actions.BackColor = UiTheme.Background;
            }
            // Footer styling is applied again after the theme and direction passes above.
            foreach (AntdUI.Button action in new[] { saveButton, checkPrinterButton, closeButton })
            {
                DesktopComponents.StyleOutlinedFooterAction(action);
            }
            // Places the footer buttons again now that the theme and direction passes have run.
            ConfigureActionDirection();
            // Loads before ApplyPreviewMode so the preview message replaces whatever status the
            // load wrote.
            LoadPreferences();
            ApplyPreviewMode();
            // Enter triggers Save and Esc triggers Close; both paths end in Close and therefore in
            // the FormClosing check below.
            AcceptButton = saveButton;
            CancelButton = closeButton;
            closeButton.DialogResult = DialogResult.Cancel;
            // Cancelling here keeps the dialog open for every close path: the close button, Esc,
            // the window's close box and Save.
            FormClosing += (_, args) =>
            {
                if (!ConfirmDiscardUnsavedPreferences())
                {
                    args.Cancel = true;
                }
            };
            // Keeps the field column width and label heights in step with the form size.
            Resize += (_, _) => LayoutContent();
            LayoutContent();
        }

        /// <summary>
        /// Creates the header, scrolling body and footer. Docking is processed from the last-added
        /// control back, so adding header last puts it at the top first, actions claims the bottom,
        /// and body fills what is left.
        /// </summary>
        private void BuildLayout()
        {
            Panel header = new Panel
            {
                Name = "deviceSettingsHeader",
                Tag = "UiSurface",
                Dock = DockStyle.Top,
                Height = 92,
                Padding = new Padding(22, 12, 22, 10)
            };
            titleLabel = new Label
            {
                Name = "deviceSettingsTitle",
                Dock = DockStyle.Top,
                Height = 38,
                Text = Present("مركز الأجهزة"),
                TextAlign = ReadingAlignment(),
                Font = AppFonts.Create(16F, FontStyle.Bold)
            };
            subtitleLabel = new Label
            {
                Name = "deviceSettingsSubtitle",
                Dock = DockStyle.Fill,
                Text = Present("اضبط الطابعة ومقاس الفاتورة لهذه المحطة."),
                TextAlign = ReadingAlignment()
            };
            // subtitle is added first and title last, so the title docks at the top and the
            // subtitle fills the rest of the header.
            header.Controls.Add(subtitleLabel);
            header.Controls.Add(titleLabel);

            AntdUI.Panel body = DesktopComponents.Card("deviceSettingsBody");
            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(26, 16, 26, 12);
            body.AutoScroll = true;
            body.BackColor = UiTheme.Surface;
            TableLayoutPanel fields = new TableLayoutPanel
            {
                Name = "deviceSettingsFields",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoScroll = false,
                ColumnCount = 1,
                RowCount = 8
            };
            // One auto-size row per control placed below, at rows 0 to 7.
            for (int index = 0; index < 8; index++)
            {
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            printerLabel = CreateLabel("devicePrinterLabel", Present("الطابعة المفضلة"));
            printer.DropDownStyle = ComboBoxStyle.DropDownList;
            printer.AccessibleName = Present("اختيار الطابعة المفضلة");
            printerStatus.Height = 48;
            printerStatus.Dock = DockStyle.Top;
            printerStatus.TextAlign = ReadingAlignment();
            printerStatus.AccessibleName = Present("حالة الطابعة");
            receiptPaperLabel = CreateLabel("deviceReceiptPaperLabel", Present("مقاس إيصال الكاشير"));
            receiptPaper.DropDownStyle = ComboBoxStyle.DropDownList;
            receiptPaper.AccessibleName = Present("اختيار مقاس إيصال الكاشير");
            invoicePaperLabel = CreateLabel("deviceInvoicePaperLabel", Present("المقاس الافتراضي لفاتورة البيع والشراء"));
            invoicePaper.DropDownStyle = ComboBoxStyle.DropDownList;
            invoicePaper.AccessibleName = Present("اختيار مقاس فاتورة البيع والشراء");
            // Fixed 64-pixel starting height; LayoutContent later grows it to fit wrapped text
            // plus its padding.
            barcodeInfo = new Label
            {
                Name = "deviceBarcodeInfo",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 64,
                Padding = new Padding(8, 8, 8, 6),
                Text = Present("قارئ الباركود USB/HID: امسح الرمز ثم اضغط Enter."),
                TextAlign = ReadingAlignment(),
                AccessibleName = Present("معلومة قارئ الباركود")
            };
            Panel actions = new Panel
            {
                Name = "deviceSettingsActions",
                Dock = DockStyle.Bottom,
                Height = 66,
                BackColor = UiTheme.Background
            };
            // Button widths are fixed, and LayoutActions uses them to compute each position.
            saveButton.Size = new Size(132, 44);
            saveButton.Text = Present("حفظ الإعدادات");
            saveButton.AccessibleName = Present("حفظ إعدادات الأجهزة");
            saveButton.IconSvg = OutlinedIcons.Svg(AppIcon.Save, true);
            saveButton.IconSize = new Size(18, 18);
            saveButton.Click += SaveButton_Click;
            checkPrinterButton.Size = new Size(150, 44);
            checkPrinterButton.Text = Present("فحص الطابعة");
            checkPrinterButton.AccessibleName = Present("فحص توفر الطابعة المختارة");
            checkPrinterButton.AccessibleDescription = Present("يتحقق من توفر الطابعة محلياً دون إرسال مهمة طباعة.");
            checkPrinterButton.IconSvg = OutlinedIcons.Svg(AppIcon.Print, true);
            checkPrinterButton.IconSize = new Size(18, 18);
            checkPrinterButton.Click += CheckPrinterButton_Click;
            closeButton.Size = new Size(112, 44);
            closeButton.Text = Present("إغلاق");
            closeButton.AccessibleName = Present("إغلاق مركز الأجهزة");
            closeButton.IconSvg = OutlinedIcons.Svg(AppIcon.Close, true);
            closeButton.IconSize = new Size(18, 18);
            // Sets Cancel before closing; FormClosing may still cancel the close if unsaved
            // changes are not discarded.
            closeButton.Click += (_, _) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            // This add order fixes the order LayoutActions places them in: save, check printer,
            // close.
            actions.Controls.Add(saveButton);
            actions.Controls.Add(checkPrinterButton);
            actions.Controls.Add(closeButton);
            fields.Controls.Add(printerLabel, 0, 0);
            fields.Controls.Add(CreateSelectorHost(printer), 0, 1);
            fields.Controls.Add(printerStatus, 0, 2);
            fields.Controls.Add(receiptPaperLabel, 0, 3);
            fields.Controls.Add(CreateSelectorHost(receiptPaper), 0, 4);
            fields.Controls.Add(invoicePaperLabel, 0, 5);
            fields.Controls.Add(CreateSelectorHost(invoicePaper), 0, 6);
            fields.Controls.Add(barcodeInfo, 0, 7);
            body.Controls.Add(fields);
            Controls.Add(body);
            Controls.Add(actions);
            Controls.Add(header);
            UiTheme.ApplyDialogHeader(header, titleLabel, subtitleLabel);
            AntdThemeAdapter.Apply(body);
            foreach (AntdUI.Button action in new[] { saveButton, checkPrinterButton, closeButton })
            {
                DesktopComponents.StyleOutlinedFooterAction(action);
            }
            actions.Resize += (_, _) => LayoutActions(actions);
            KeyPreview = true;
            LayoutActions(actions);
        }

        /// <summary>
        /// Lays the three buttons out in add order with an 8-pixel gap, 22 pixels from one edge and
        /// 11 from the top. LTR: save at x=22, check at 162, close at 320. RTL in a 610-wide panel:
        /// save at 588-132=456, check at 448-150=298, close at 290-112=178. Any other button count
        /// leaves positions untouched.
        /// </summary>
        private void LayoutActions(Panel actions)
        {
            // Buttons are always LTR-anchored in both modes so active-language text
            // can never affect action identity, order, focus, or clicked activation.
            actions.RightToLeft = RightToLeft.No;
            AntdUI.Button[] buttons = actions.Controls.OfType<AntdUI.Button>().ToArray();
            if (buttons.Length != 3)
            {
                return;
            }
            int right = leftToRight ? 22 : actions.ClientSize.Width - 22;
            foreach (AntdUI.Button button in buttons)
            {
                button.Location = new Point(
                    leftToRight ? right : right - button.Width,
                    11);
                right += leftToRight ? button.Width + 8 : -button.Width - 8;
            }
        }

        /// <summary>
        /// Starts auto-sized; LayoutContent later turns AutoSize off and sets a measured height.
        /// </summary>
        private Label CreateLabel(string name, string text)
        {
            return new Label
            {
                Name = name,
                AutoSize = true,
                Height = 28,
                Text = text,
                TextAlign = ReadingAlignment(),
                Font = AppFonts.Create(9.5F, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Wraps a selector in a 48-pixel top-docked panel and keeps the combo at y=2, 44 tall and
        /// as wide as the host, re-applying that on every host resize.
        /// </summary>
        private static Panel CreateSelectorHost(ComboBox selector)
        {
            Panel host = new Panel
            {
                Name = selector.Name + "Host",
                Height = 48,
                Dock = DockStyle.Top,
                Margin = new Padding(0)
            };
            host.Controls.Add(selector);
            Action layout = () => selector.SetBounds(0, 2, host.ClientSize.Width, 44);
            host.Resize += (_, _) => layout();
            layout();
            return host;
        }

        /// <summary>
        /// Fills the printer list with an empty-valued first entry followed by each installed
        /// printer, then selects the saved printer by a case-insensitive name match. When a saved
        /// name is not installed, for example a printer that has since been removed, FindIndex
        /// gives -1, index 0 is selected and a failure status is shown. The paper selectors are
        /// index-mapped: a saved "58mm" selects index 1 and any other value selects 80mm, and a
        /// receipt invoice format selects index 1 and anything else A4.
        /// </summary>
        private void LoadPreferences()
        {
            printer.Items.Clear();
            printer.Items.Add(new DeviceChoice(Present("استخدام طابعة Windows الافتراضية"), string.Empty));
            foreach (string installedPrinter in DeviceSettings.GetInstalledPrinters())
            {
                printer.Items.Add(new DeviceChoice(installedPrinter, installedPrinter));
            }
            string preferredPrinter = DeviceSettings.LoadPreferredPrinter();
            int selectedIndex = printer.Items.Cast<DeviceChoice>().ToList()
                .FindIndex(choice => string.Equals(choice.Value, preferredPrinter, StringComparison.OrdinalIgnoreCase));
            printer.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
            if (selectedIndex < 0 && !string.IsNullOrEmpty(preferredPrinter))
            {
                SetPrinterStatus(Present("الطابعة المحفوظة غير متصلة الآن؛ سيستخدم النظام طابعة Windows الافتراضية."), false);
            }
            else
            {
                SetPrinterStatus(string.IsNullOrEmpty(preferredPrinter)
                    ? Present("سيُستخدم اختيار Windows الافتراضي.")
                    : Present("الطابعة المحفوظة متاحة لهذه المحطة."), true);
            }

            receiptPaper.Items.Clear();
            receiptPaper.Items.Add(new DeviceChoice(Present("80mm — المقاس الافتراضي"), "80mm"));
            receiptPaper.Items.Add(new DeviceChoice(Present("58mm — للطابعات الصغيرة"), "58mm"));
            invoicePaper.Items.Clear();
            invoicePaper.Items.Add(new DeviceChoice(Present("A4 — فاتورة تفصيلية"), "A4"));
            invoicePaper.Items.Add(new DeviceChoice(Present("إيصال حراري — حسب مقاس الإيصال"), "Receipt"));
            receiptPaper.SelectedIndex = string.Equals(DeviceSettings.LoadReceiptPaperFormat(), "58mm", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            invoicePaper.SelectedIndex = DeviceSettings.IsReceiptInvoiceFormat() ? 1 : 0;
            // Taken after all three selections are set, so a freshly opened dialog reports no
            // unsaved changes.
            ResetPreferenceBaseline();
        }

        /// <summary>
        /// Refuses to save if any selector holds no DeviceChoice or if DeviceSettings.Save reports
        /// failure; it then warns and keeps the dialog open with its baseline unchanged.
        /// </summary>
        private void SaveButton_Click(object? sender, EventArgs e)
        {
            if (previewOnly)
            {
                return;
            }
            if (printer.SelectedItem is not DeviceChoice printerChoice ||
                receiptPaper.SelectedItem is not DeviceChoice receiptChoice ||
                invoicePaper.SelectedItem is not DeviceChoice invoiceChoice ||
                !DeviceSettings.Save(printerChoice.Value, receiptChoice.Value, invoiceChoice.Value))
            {
                AppNotifications.Show(
                    this,
                    Present("تعذر حفظ إعدادات هذه المحطة. تحقق من صلاحية الوصول إلى إعدادات المستخدم ثم أعد المحاولة."),
                    Present("مركز الأجهزة"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    leftToRight);
                return;
            }
            // The baseline is reset before Close so FormClosing sees no unsaved changes and closes
            // without asking.
            ResetPreferenceBaseline();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Has three outcomes. With no selection it shows a failure. The empty-valued entry gets a
        /// neutral status and no check is run. A named printer is checked with
        /// DeviceSettings.IsReadyForPrinting, which sets a success or failure status.
        /// </summary>
        private void CheckPrinterButton_Click(object? sender, EventArgs e)
        {
            if (printer.SelectedItem is not DeviceChoice selected)
            {
                printerStatus.Text = Present("اختر طابعة أولاً ثم أعد الفحص.");
                UiTheme.SetStatus(printerStatus, printerStatus.Text, false);
                return;
            }
            if (string.IsNullOrEmpty(selected.Value))
            {
                printerStatus.Text = Present("اختيار Windows الافتراضي لا يمكن التحقق منه مسبقاً؛ سيختاره Windows عند الطباعة.");
                UiTheme.SetStatus(printerStatus, printerStatus.Text, null);
                return;
            }
            bool ready = DeviceSettings.IsReadyForPrinting(selected.Value);
            SetPrinterStatus(
                ready
                    ? Present("الطابعة المختارة متاحة وجاهزة للاستخدام من هذه المحطة. لم تُرسل أي طباعة تجريبية.")
                    : Present("تعذر التحقق من الطابعة المختارة. تأكد من اتصالها ومن تعريف Windows ثم حدّث القائمة."),
                ready);
        }

        /// <summary>
        /// Finds the footer recursively and re-runs LayoutActions on it when it exists.
        /// </summary>
        private void ConfigureActionDirection()
        {
            Panel? actions = Controls.Find("deviceSettingsActions", true).OfType<Panel>().FirstOrDefault();
            if (actions != null)
            {
                LayoutActions(actions);
            }
        }

        /// <summary>
        /// Disables Save and replaces the load status with a neutral preview message; outside
        /// preview it changes nothing.
        /// </summary>
        private void ApplyPreviewMode()
        {
            if (!previewOnly)
            {
                return;
            }
            saveButton.Enabled = false;
            saveButton.AccessibleDescription = Present("الحفظ معطل في المعاينة؛ لا تتغير تفضيلات هذه المحطة.");
            SetPrinterStatus(Present("معاينة فقط: الحفظ معطّل."), null);
        }

        /// <summary>
        /// A null message becomes empty text. isSuccess null gives a neutral status tone. The
        /// message is copied into the accessible name and the layout is re-run, because a longer
        /// message needs a taller label.
        /// </summary>
        private void SetPrinterStatus(string message, bool? isSuccess)
        {
            printerStatus.Text = message ?? string.Empty;
            printerStatus.AccessibleName = Present("حالة الطابعة") + ": " + printerStatus.Text;
            UiTheme.SetStatus(printerStatus, printerStatus.Text, isSuccess);
            LayoutContent();
        }

        /// <summary>
        /// Centres a field column of at most 760 pixels inside the body. Usable width is body width
        /// minus padding, scrollbar width and twice the border, never below 200. Example: 610 - 52
        /// - 17 - 2 = 539, so the column is 539 wide at x=0; with 900 usable it is 760 wide at
        /// x=(900-760)/2=70.
        /// </summary>
        private void LayoutContent()
        {
            if (arrangingContent || titleLabel == null)
            {
                return;
            }
            arrangingContent = true;
            try
            {
                Panel? header = Controls.Find("deviceSettingsHeader", true).OfType<Panel>().FirstOrDefault();
                AntdUI.Panel? body = Controls.Find("deviceSettingsBody", true).OfType<AntdUI.Panel>().FirstOrDefault();
                TableLayoutPanel? fields = Controls.Find("deviceSettingsFields", true).OfType<TableLayoutPanel>().FirstOrDefault();
                if (header == null || body == null || fields == null)
                {
                    return;
                }
                // Direction is a display-only policy.  Never reverse hit-testing or
                // virtual-control ordering for language; clicks and focus remain physical.
                body.RightToLeft = RightToLeft.No;
                ScreenChrome.Relayout(header);
                int usableWidth = Math.Max(
                    200,
                    body.ClientSize.Width - body.Padding.Horizontal -
                    SystemInformation.VerticalScrollBarWidth -
                    (int)Math.Ceiling(body.BorderWidth * 2F));
                int contentWidth = Math.Min(760, usableWidth);
                // Docking is dropped so the explicit width and centred location below take effect.
                fields.Dock = DockStyle.None;
                fields.RightToLeft = RightToLeft.No;
                fields.Width = contentWidth;
                foreach (Label label in new[] { printerLabel, receiptPaperLabel, invoicePaperLabel })
                {
                    label.AutoSize = false;
                    label.Dock = DockStyle.Top;
                    // Each label is at least 30 pixels tall, or taller when its text wraps at the
                    // column width.
                    label.Height = Math.Max(30, MeasureHeight(label, contentWidth));
                }
                printerStatus.Height = Math.Max(48, MeasureHeight(printerStatus, contentWidth));
                // Padding is removed from the wrap width and added back to the height, with a
                // 64-pixel floor.
                barcodeInfo.Height = Math.Max(
                    64,
                    MeasureHeight(barcodeInfo, contentWidth - barcodeInfo.Padding.Horizontal) +
                    barcodeInfo.Padding.Vertical);
                // The table is sized to its preferred height at the new width, after every row's
                // height has been updated.
                fields.Height = fields.GetPreferredSize(new Size(contentWidth, 0)).Height;
                fields.Location = new Point(Math.Max(0, (usableWidth - contentWidth) / 2), 0);
                fields.PerformLayout();
            }
            finally
            {
                arrangingContent = false;
            }
        }

        /// <summary>
        /// Measures word-wrapped text at the given width, never less than 80, within a 1000-pixel
        /// bound, and adds 6 pixels. NoPrefix keeps '&amp;' from being read as a mnemonic marker.
        /// </summary>
        private static int MeasureHeight(Label label, int width)
        {
            return TextRenderer.MeasureText(
                label.Text,
                label.Font,
                new Size(Math.Max(80, width), 1000),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 6;
        }

        /// <summary>
        /// The Arabic text is the lookup key; it is translated only in left-to-right mode.
        /// </summary>
        private string Present(string arabic)
        {
            return leftToRight
                ? UiLanguageCatalog.Translate(arabic)
                : arabic;
        }

        private ContentAlignment ReadingAlignment()
        {
            return leftToRight
                ? ContentAlignment.MiddleLeft
                : ContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Re-applies the same strings BuildLayout set, using the current direction. The three
        /// field labels are not re-aligned here; CreateLabel set their alignment.
        /// </summary>
        private void ApplyDisplayLanguage()
        {
            Text = Present("مركز الأجهزة");
            titleLabel.Text = Present("مركز الأجهزة");
            subtitleLabel.Text = Present("اضبط الطابعة ومقاس الفاتورة لهذه المحطة.");
            printerLabel.Text = Present("الطابعة المفضلة");
            receiptPaperLabel.Text = Present("مقاس إيصال الكاشير");
            invoicePaperLabel.Text = Present("المقاس الافتراضي لفاتورة البيع والشراء");
            barcodeInfo.Text = Present("قارئ الباركود USB/HID: امسح الرمز ثم اضغط Enter.");
            saveButton.Text = Present("حفظ الإعدادات");
            checkPrinterButton.Text = Present("فحص الطابعة");
            closeButton.Text = Present("إغلاق");
            titleLabel.TextAlign = subtitleLabel.TextAlign = printerStatus.TextAlign = barcodeInfo.TextAlign = ReadingAlignment();
            printer.AccessibleName = Present("اختيار الطابعة المفضلة");
            receiptPaper.AccessibleName = Present("اختيار مقاس إيصال الكاشير");
            invoicePaper.AccessibleName = Present("اختيار مقاس فاتورة البيع والشراء");
            saveButton.AccessibleName = Present("حفظ إعدادات الأجهزة");
            checkPrinterButton.AccessibleName = Present("فحص توفر الطابعة المختارة");
            checkPrinterButton.AccessibleDescription = Present("يتحقق من توفر الطابعة محلياً دون إرسال مهمة طباعة.");
            closeButton.AccessibleName = Present("إغلاق مركز الأجهزة");
            barcodeInfo.AccessibleName = Present("معلومة قارئ الباركود");
        }

        /// <summary>
        /// Header and title use the background colour; body, fields, labels and selector hosts use
        /// the surface colour. printerStatus keeps the foreground that UiTheme.SetStatus gives it.
        /// </summary>
        private void ApplyNeutralSurface()
        {
            Panel? header = Controls.Find("deviceSettingsHeader", true).OfType<Panel>().FirstOrDefault();
            AntdUI.Panel? body = Controls.Find("deviceSettingsBody", true).OfType<AntdUI.Panel>().FirstOrDefault();
            TableLayoutPanel? fields = Controls.Find("deviceSettingsFields", true).OfType<TableLayoutPanel>().FirstOrDefault();
            if (header != null)
            {
                header.BackColor = UiTheme.Background;
            }
            if (body != null)
            {
                body.BackColor = UiTheme.Surface;
                AntdThemeAdapter.Apply(body);
            }
            if (fields != null)
            {
                fields.BackColor = UiTheme.Surface;
            }
            titleLabel.BackColor = UiTheme.Background;
            titleLabel.ForeColor = UiTheme.Text;
            subtitleLabel.BackColor = UiTheme.Background;
            subtitleLabel.ForeColor = UiTheme.MutedText;
            foreach (Label label in new[] { printerLabel, receiptPaperLabel, invoicePaperLabel, printerStatus, barcodeInfo })
            {
                label.BackColor = UiTheme.Surface;
                if (label != printerStatus)
                {
                    label.ForeColor = label == barcodeInfo ? UiTheme.MutedText : UiTheme.Text;
                }
            }
            // Hosts are found by the "Host" suffix names that CreateSelectorHost builds from each
            // selector's Name.
            foreach (Panel host in Controls.Find("preferredPrinterHost", true).OfType<Panel>()
                .Concat(Controls.Find("receiptPaperFormatHost", true).OfType<Panel>())
                .Concat(Controls.Find("invoicePrintFormatHost", true).OfType<Panel>()))
            {
                host.BackColor = UiTheme.Surface;
            }
        }

        /// <summary>
        /// Joins the three selected values with '|', using empty text for a missing selection. For
        /// example, a printer named Office with 58mm and Receipt gives "Office|58mm|Receipt".
        /// </summary>
        private string ReadPreferenceStateKey()
        {
            DeviceChoice? printChoice = printer.SelectedItem as DeviceChoice;
            DeviceChoice? receiptChoice = receiptPaper.SelectedItem as DeviceChoice;
            DeviceChoice? invoiceChoice = invoicePaper.SelectedItem as DeviceChoice;
            string printerValue = printChoice == null ? string.Empty : printChoice.Value;
            string receiptValue = receiptChoice == null ? string.Empty : receiptChoice.Value;
            string invoiceValue = invoiceChoice == null ? string.Empty : invoiceChoice.Value;
            return printerValue + "|" + receiptValue + "|" + invoiceValue;
        }

        private void ResetPreferenceBaseline()
        {
            preferencesBaseline = ReadPreferenceStateKey();
        }

        /// <summary>
        /// Ordinal comparison, so even a change in letter case of the printer value counts as
        /// unsaved.
        /// </summary>
        internal bool HasUnsavedPreferences()
        {
            return !string.Equals(preferencesBaseline, ReadPreferenceStateKey(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Closing is allowed without asking in preview, when nothing changed, or when no session
        /// is authenticated. Otherwise the injected callback, or the standard dialog, decides;
        /// false cancels the close.
        /// </summary>
        private bool ConfirmDiscardUnsavedPreferences()
        {
            if (previewOnly || !HasUnsavedPreferences()) return true;
            if (!SessionContext.IsAuthenticated) return true;
            return confirmDiscardUnsaved == null
                ? UnsavedChangesDialog.ConfirmDiscard(this, leftToRight)
                : confirmDiscardUnsaved();
        }

        /// <summary>
        /// Pairs the shown text with the stored value. ToString returns the text so the ComboBox
        /// shows it, while Value holds what is saved and compared.
        /// </summary>
        private sealed class DeviceChoice
        {
            internal DeviceChoice(string text, string value)
            {
                Text = text;
                Value = value;
            }

            internal string Value { get; }
            public override string ToString() { return Text; }
            private string Text { get; }
        }
    }
}
