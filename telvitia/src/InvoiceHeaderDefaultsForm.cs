/*
 * Builds a dialog where the user picks, separately for sales and purchase invoices, which of seven
 * organisation identity items appear in the invoice header by default. The constructor builds a
 * header, a scrollable card with two checkbox groups, a status label and an action bar.
 * LoadDefaults then fills the checkboxes from InvoiceHeaderDefaultsStore and records a baseline
 * state string. Saving writes both option sets back and moves the baseline. Closing compares the
 * live checkbox state with that baseline and may ask before discarding changes. All text is
 * written in Arabic and passed through Present, and ApplyPresentation and LayoutResponsiveScreen
 * reapply text, direction and sizes after construction and on resize.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class InvoiceHeaderDefaultsForm : Form
    {
        /// <summary>
        /// The index order of these seven labels is shared by BuildGroup, Apply and Read: index 0
        /// maps to ShowCompanyName and index 6 to ShowWebsite. Reordering them here alone would
        /// bind stored flags to the wrong checkboxes.
        /// </summary>
        private static readonly string[] IdentityLabels =
            { "اسم المنشأة", "الشعار", "الرقم الضريبي", "السجل التجاري", "الجوال", "العنوان", "الموقع" };

        private readonly Label titleLabel;
        private readonly Label subtitleLabel;
        /// <summary>
        /// Filled by BuildGroup with one checkbox per identity label; these two arrays are the only
        /// input to Read and StateKey.
        /// </summary>
        private readonly CheckBox[] sales = new CheckBox[IdentityLabels.Length];
        private readonly CheckBox[] purchase = new CheckBox[IdentityLabels.Length];
        private readonly AntdUI.Button saveButton = DesktopComponents.Action(
            "saveInvoiceHeaderDefaults", "حفظ الإعدادات", AppIcon.Save, false);
        private readonly AntdUI.Button closeButton = DesktopComponents.Action(
            "closeInvoiceHeaderDefaults", "إغلاق", AppIcon.Close, false);
        private readonly Label status = new Label { Name = "invoiceHeaderDefaultsStatus" };
        /// <summary>
        /// Fixed at construction; it drives Present, text alignment, RightToLeft and which side the
        /// footer buttons start from.
        /// </summary>
        private readonly bool leftToRight;
        /// <summary>
        /// Optional caller-supplied confirmation for discarding edits; when it is null, the closing
        /// handler falls back to UnsavedChangesDialog.
        /// </summary>
        private readonly Func<bool> confirmDiscardUnsaved;
        private AntdUI.Panel body;
        private System.Windows.Forms.Panel bodyScrollHost;
        private System.Windows.Forms.Panel actions;
        /// <summary>
        /// Set only at the end of the constructor, so RestoreInvoiceHeaderDefaultsPresentation does
        /// nothing while the form is still being built.
        /// </summary>
        private bool invoiceHeaderPresentationReady;
        /// <summary>
        /// Reentrancy guard: LayoutActions sets it while it moves and resizes buttons, so a nested
        /// Resize cannot start a second pass, and FitInvoiceHeaderStatus skips its work meanwhile.
        /// </summary>
        private bool layingOutInvoiceHeader;
        /// <summary>
        /// The status message is kept in its Arabic source form, with its success flag, so
        /// RestoreInvoiceHeaderStatus can present it again after a direction or theme change.
        /// </summary>
        private string statusMessageAr = string.Empty;
        private bool? statusSuccess;
        /// <summary>
        /// StateKey snapshot taken after loading and after each successful save; HasUnsavedChanges
        /// compares the live state against it.
        /// </summary>
        private string baseline;

        internal InvoiceHeaderDefaultsForm(bool leftToRight, Func<bool> confirmDiscardUnsaved = null)
        {
            this.leftToRight = leftToRight;
            this.confirmDiscardUnsaved = confirmDiscardUnsaved;
            Text = Present("إعدادات ترويسة الفواتير");
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(760, 620);
            MinimumSize = new Size(360, 420);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            // Both properties are set so that control placement, not just text, is mirrored for
            // right-to-left.
            RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !leftToRight;
            var header = new Panel
            {
                Name = "invoiceHeaderDefaultsHeader",
                Dock = DockStyle.Top,
                Height = 92,
                Padding = new Padding(22, 12, 22, 10)
            };
            titleLabel = new Label
            {
                Name = "invoiceHeaderDefaultsTitle",
                Dock = DockStyle.Top,
                Height = 38,
                Text = Text,
                TextAlign = ReadingAlignment(),
                Font = AppFonts.Create(16F, FontStyle.Bold)
            };
            subtitleLabel = new Label
            {
                Name = "invoiceHeaderDefaultsSubtitle",
                Dock = DockStyle.Fill,
                Text = Present("اختر بيانات المنشأة الافتراضية لكل نوع من الفواتير."),
                TextAlign = ReadingAlignment()
            };
            // Docking runs from the last-added control first, so the title claims the top strip
            // and the subtitle fills what remains of the header.
            header.Controls.Add(subtitleLabel);
            header.Controls.Add(titleLabel);

            body = DesktopComponents.Card("invoiceHeaderDefaultsBody");
            body.Dock = DockStyle.Fill;
            // At this point scrolling is handled by bodyScrollHost nested inside the card, whose
            // AutoScrollMinSize is set in LayoutResponsiveScreen.
            body.AutoScroll = false;
            body.Padding = new Padding(22, 14, 22, 10);
            bodyScrollHost = new System.Windows.Forms.Panel
            {
                Name = "invoiceHeaderDefaultsScrollHost",
                Dock = DockStyle.Fill,
                AutoScroll = true,
                AutoScrollMargin = new Size(8, 8),
                BackColor = UiTheme.Surface
            };
            body.Controls.Add(bodyScrollHost);
            var groups = new TableLayoutPanel
            {
                Name = "invoiceHeaderDefaultsGroups",
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 2,
                RightToLeft = ReadingDirection()
            };
            groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            groups.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            groups.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The sales group goes in row 0 and the purchase group in row 1 of the single-column
            // table.
            groups.Controls.Add(BuildGroup("sales", Present("فواتير البيع"),
                Present("تُستخدم عند معاينة أو طباعة فاتورة بيع، ويمكن تعديلها للفاتورة الواحدة."), sales), 0, 0);
            groups.Controls.Add(BuildGroup("purchase", Present("فواتير الشراء"),
                Present("تُستخدم عند معاينة أو طباعة فاتورة شراء، ويمكن تعديلها للفاتورة الواحدة."), purchase), 0, 1);
            bodyScrollHost.Controls.Add(groups);

            actions = new Panel
            {
                Name = "invoiceHeaderDefaultsActions",
                Dock = DockStyle.Bottom,
                Height = 66,
                BackColor = UiTheme.Background
            };
            saveButton.Size = new Size(150, 44);
            saveButton.Text = Present("حفظ الإعدادات");
            saveButton.AccessibleName = Present("حفظ إعدادات ترويسة الفواتير");
            // The dialog closes with OK only when the save succeeds; on failure it stays open and
            // shows the error status instead.
            saveButton.Click += (_, __) =>
            {
                if (SaveDefaults())
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
            closeButton.Size = new Size(112, 44);
            closeButton.Text = Present("إغلاق");
            closeButton.AccessibleName = Present("إغلاق إعدادات ترويسة الفواتير");
            // Gives Cancel as the result when the dialog is closed through CancelButton, for
            // example with Escape.
            closeButton.DialogResult = DialogResult.Cancel;
            closeButton.Click += (_, __) => Close();
            actions.Controls.Add(saveButton);
            actions.Controls.Add(closeButton);
            actions.Resize += (_, __) => LayoutActions(actions);

            status.Dock = DockStyle.Bottom;
            // Starting height in DPI-scaled pixels; FitInvoiceHeaderStatus grows it when a message
            // wraps onto more lines.
            status.Height = Scale(38);
            status.Padding = new Padding(Scale(22), Scale(4), Scale(22), Scale(4));
            status.AutoEllipsis = false;
            // With mnemonics off, an ampersand in a status message is drawn as a literal
            // character.
            status.UseMnemonic = false;
            status.Font = AppFonts.Create(9F);
            status.TextAlign = ReadingAlignment();
            // Any text or font change recomputes the label height, so a longer message is never
            // clipped.
            status.TextChanged += (_, __) => FitInvoiceHeaderStatus();
            status.FontChanged += (_, __) => FitInvoiceHeaderStatus();
            Resize += (_, __) => LayoutResponsiveScreen();
            // Because the last-added control docks first, header takes the top, actions the
            // bottom, status sits just above actions, and body fills the rest.
            Controls.Add(body);
            Controls.Add(status);
            Controls.Add(actions);
            Controls.Add(header);
            header.TabIndex = 0;
            body.TabIndex = 1;
            status.TabIndex = 2;
            actions.TabIndex = 3;
            header.TabStop = body.TabStop = status.TabStop = actions.TabStop = false;
            UiTheme.ApplyDialogHeader(header, titleLabel, subtitleLabel);
            AntdThemeAdapter.Apply(body);
            UiTheme.Apply(this);
            // Presentation runs before LoadDefaults, so the first status and the baseline are
            // recorded against fully built and themed controls.
            ApplyPresentation();
            LoadDefaults();
            // Enter triggers the save button and Escape the close button.
            AcceptButton = saveButton;
            CancelButton = closeButton;
            FormClosing += (_, e) =>
            {
                // No prompt is shown when nothing changed or when no session is authenticated.
                // After a successful save the baseline equals the live state, so closing with OK
                // passes straight through.
                if (!HasUnsavedChanges() || !SessionContext.IsAuthenticated)
                    return;
                bool proceed = confirmDiscardUnsaved != null
                    ? confirmDiscardUnsaved()
                    : UnsavedChangesDialog.ConfirmDiscard(this, leftToRight);
                // Cancelling the close event keeps the dialog open with the user's edits intact.
                if (!proceed)
                    e.Cancel = true;
            };
            invoiceHeaderPresentationReady = true;
            LayoutResponsiveScreen();
        }

        /// <summary>
        /// Re-applies text, theme and layout from outside the form; the guard makes it a no-op
        /// before construction finishes or once the form is being disposed.
        /// </summary>
        internal void RestoreInvoiceHeaderDefaultsPresentation()
        {
            if (!invoiceHeaderPresentationReady || IsDisposed || Disposing)
                return;
            AutoScroll = false;
            ApplyPresentation();
            LayoutResponsiveScreen();
        }

        /// <summary>
        /// Re-sets every visible string through Present, refreshes icons, direction and theme,
        /// restores the stored status message, then relays the buttons. The header panel is located
        /// by its Name because the constructor keeps it only in a local variable.
        /// </summary>
        private void ApplyPresentation()
        {
            if (IsDisposed || Disposing || titleLabel == null || subtitleLabel == null)
                return;
            AutoScroll = false;
            Text = Present("إعدادات ترويسة الفواتير");
            titleLabel.Text = Text;
            titleLabel.AccessibleName = Text;
            subtitleLabel.Text = Present("اختر بيانات المنشأة الافتراضية لكل نوع من الفواتير.");
            subtitleLabel.AccessibleName = subtitleLabel.Text;
            ApplyGroupPresentation("sales", "فواتير البيع",
                "تُستخدم عند معاينة أو طباعة فاتورة بيع، ويمكن تعديلها للفاتورة الواحدة.", sales);
            ApplyGroupPresentation("purchase", "فواتير الشراء",
                "تُستخدم عند معاينة أو طباعة فاتورة شراء، ويمكن تعديلها للفاتورة الواحدة.", purchase);
            saveButton.Text = Present("حفظ الإعدادات");
            saveButton.AccessibleName = Present("حفظ إعدادات ترويسة الفواتير");
            closeButton.Text = Present("إغلاق");
            closeButton.AccessibleName = Present("إغلاق إعدادات ترويسة الفواتير");
            ConfigureInvoiceHeaderAction(saveButton, AppIcon.Save);
            ConfigureInvoiceHeaderAction(closeButton, AppIcon.Close);
            UiDirection.Apply(this, leftToRight);
            var header = Controls.Find("invoiceHeaderDefaultsHeader", true)
                .OfType<Panel>().FirstOrDefault();
            if (header != null)
                UiTheme.ApplyDialogHeader(header, titleLabel, subtitleLabel);
            if (body != null)
            {
                body.AutoScroll = true;
                AntdThemeAdapter.Apply(body);
            }
            if (actions != null)
                actions.BackColor = UiTheme.Background;
            UiTheme.ApplyStatusStripPresentation(this, leftToRight);
            RestoreInvoiceHeaderStatus();
            if (actions != null)
                LayoutActions(actions);
        }

        /// <summary>
        /// Finds the group's labels by the names BuildGroup gave them; for key "sales", the title
        /// is "invoiceHeaderDefaultssalesTitle". A label that is not found is skipped. Each
        /// checkbox's accessible name joins the group title and the item text, so screen readers
        /// can tell sales items from purchase items.
        /// </summary>
        private void ApplyGroupPresentation(string key, string titleAr, string descriptionAr, CheckBox[] choices)
        {
            string title = Present(titleAr);
            var titleLabel = Controls.Find("invoiceHeaderDefaults" + key + "Title", true)
                .OfType<Label>().FirstOrDefault();
            var descriptionLabel = Controls.Find("invoiceHeaderDefaults" + key + "Description", true)
                .OfType<Label>().FirstOrDefault();
            if (titleLabel != null)
            {
                titleLabel.Text = title;
                titleLabel.TextAlign = ReadingAlignment();
                titleLabel.AccessibleName = titleLabel.Text;
            }
            if (descriptionLabel != null)
            {
                descriptionLabel.Text = Present(descriptionAr);
                descriptionLabel.TextAlign = ReadingAlignment();
                descriptionLabel.AccessibleName = descriptionLabel.Text;
            }
            for (int index = 0; index < choices.Length; index++)
            {
                CheckBox choice = choices[index];
                choice.Text = Present(IdentityLabels[index]);
                choice.TextAlign = ReadingAlignment();
                choice.AccessibleName = title + " — " + choice.Text;
            }
        }

        private void ConfigureInvoiceHeaderAction(AntdUI.Button button, AppIcon icon)
        {
            // The icon is placed on the reading-start side, and its SVG is requested with the
            // direction flag.
            button.IconSvg = OutlinedIcons.Svg(icon, !leftToRight);
            button.IconSize = new Size(Scale(18), Scale(18));
            button.IconPosition = leftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            button.RightToLeft = ReadingDirection();
            DesktopComponents.StyleOutlinedFooterAction(button);
        }

        /// <summary>
        /// Converts a 96-dpi logical size to device pixels for this control; at 144 dpi, Scale(22)
        /// = round(22 × 144 / 96) = 33.
        /// </summary>
        private int Scale(int logical)
        {
            return (int)Math.Round(logical * ControlDpi.Of(this) / 96F);
        }

        /// <summary>
        /// Builds one group card holding a two-column table. Row 0 is the title and row 1 the
        /// description, each spanning both columns. Rows 2 to 5 hold the checkboxes, two per row,
        /// and each new checkbox is stored in target at the same index as its label.
        /// </summary>
        private AntdUI.Panel BuildGroup(string key, string title, string description, CheckBox[] target)
        {
            var card = DesktopComponents.Card("invoiceHeaderDefaults" + key);
            card.AutoSize = true;
            card.Dock = DockStyle.Top;
            card.Margin = new Padding(0, 0, 0, 12);
            var table = new TableLayoutPanel
            {
                Name = "invoiceHeaderDefaults" + key + "Content",
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 6,
                RightToLeft = ReadingDirection(),
                BackColor = UiTheme.Surface,
                Padding = new Padding(14, 10, 14, 12)
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // Heights are 30 for the title, 38 for the description and 38 for each of the four
            // checkbox rows, six rows in all to match RowCount.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            for (int rowIndex = 0; rowIndex < 4; rowIndex++)
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            var titleLabel = new Label
            {
                Name = "invoiceHeaderDefaults" + key + "Title",
                Dock = DockStyle.Fill,
                Text = title,
                Font = AppFonts.Create(11F, FontStyle.Bold),
                TextAlign = ReadingAlignment()
            };
            var descriptionLabel = new Label
            {
                Name = "invoiceHeaderDefaults" + key + "Description",
                Dock = DockStyle.Fill,
                Text = description,
                Font = AppFonts.Create(9F),
                ForeColor = UiTheme.MutedText,
                TextAlign = ReadingAlignment(),
                AutoEllipsis = true
            };
            table.Controls.Add(titleLabel, 0, 0);
            table.SetColumnSpan(titleLabel, 2);
            table.Controls.Add(descriptionLabel, 0, 1);
            table.SetColumnSpan(descriptionLabel, 2);
            for (int index = 0; index < IdentityLabels.Length; index++)
            {
                var choice = new CheckBox
                {
                    Name = key + "InvoiceHeader" + IdentityLabels[index].Replace(" ", string.Empty),
                    Text = Present(IdentityLabels[index]),
                    AutoSize = false,
                    AutoEllipsis = true,
                    Dock = DockStyle.Fill,
                    TextAlign = ReadingAlignment(),
                    Margin = new Padding(8, 4, 8, 4),
                    AccessibleName = title + " — " + Present(IdentityLabels[index])
                };
                target[index] = choice;
                // Row is 2 + index / 2, and the column alternates, flipped when right-to-left.
                // Index 5 lands in row 4, column 1 left-to-right or column 0 otherwise. Index 6 is
                // alone in row 5.
                table.Controls.Add(choice, leftToRight ? index % 2 : 1 - (index % 2), 2 + index / 2);
            }
            card.Controls.Add(table);
            return card;
        }

        private void LoadDefaults()
        {
            // The false argument fills the sales group and true fills the purchase group.
            Apply(sales, InvoiceHeaderDefaultsStore.Load(false));
            Apply(purchase, InvoiceHeaderDefaultsStore.Load(true));
            // The baseline is taken after both groups are filled, so a freshly loaded dialog
            // reports no unsaved changes.
            baseline = StateKey();
            SetInvoiceHeaderStatus(string.Empty);
        }

        private void SetInvoiceHeaderStatus(string arabicText, bool? success = null)
        {
            // A null message is stored as empty, so Present and SetStatus never receive null.
            statusMessageAr = arabicText ?? string.Empty;
            statusSuccess = success;
            RestoreInvoiceHeaderStatus();
        }

        private void RestoreInvoiceHeaderStatus()
        {
            if (status == null)
                return;
            UiTheme.SetStatus(status, Present(statusMessageAr), statusSuccess);
            status.AccessibleName = status.Text;
            status.TextAlign = ReadingAlignment();
            FitInvoiceHeaderStatus();
        }

        private void Apply(CheckBox[] choices, ReportPrintOptions options)
        {
            // The flags are listed in the same order as IdentityLabels, so each values[index]
            // lands on the matching checkbox.
            bool[] values = {
                options.ShowCompanyName, options.ShowLogo, options.ShowTaxNumber, options.ShowCommercialRegistration,
                options.ShowMobile, options.ShowAddress, options.ShowWebsite
            };
            for (int index = 0; index < choices.Length; index++)
                choices[index].Checked = values[index];
        }

        internal ReportPrintOptions ReadSales() { return Read(sales); }
        internal ReportPrintOptions ReadPurchase() { return Read(purchase); }
        /// <summary>
        /// Orientation and Density are always fixed to Portrait and Standard; only the seven
        /// identity flags come from the checkboxes.
        /// </summary>
        private static ReportPrintOptions Read(CheckBox[] choices)
        {
            return new ReportPrintOptions
            {
                Orientation = ReportPageOrientation.Portrait,
                Density = ReportDensity.Standard,
                ShowCompanyName = choices[0].Checked,
                ShowLogo = choices[1].Checked,
                ShowTaxNumber = choices[2].Checked,
                ShowCommercialRegistration = choices[3].Checked,
                ShowMobile = choices[4].Checked,
                ShowAddress = choices[5].Checked,
                ShowWebsite = choices[6].Checked
            };
        }

        /// <summary>
        /// Writes both groups in one call. The baseline moves only on success, so after a failure
        /// the edits still count as unsaved and closing will still prompt. Any exception is logged
        /// and turned into a false result with an error status.
        /// </summary>
        internal bool SaveDefaults()
        {
            try
            {
                InvoiceHeaderDefaultsStore.Save(ReadSales(), ReadPurchase());
                baseline = StateKey();
                SetInvoiceHeaderStatus("تم حفظ إعدادات ترويسة الفواتير.", true);
                return true;
            }
            catch (Exception exception)
            {
                AppDiagnostics.Log("InvoiceHeaderDefaultsSave", exception);
                SetInvoiceHeaderStatus("تعذر حفظ إعدادات الترويسة. لم تتغير القيم المحفوظة.", false);
                return false;
            }
        }

        internal bool HasUnsavedChanges()
        {
            // An exact ordinal comparison of the two state strings; any checkbox differing from
            // its loaded or saved value makes this true.
            return !string.Equals(baseline, StateKey(), StringComparison.Ordinal);
        }

        private string StateKey()
        {
            // Fourteen 0/1 flags, sales first then purchase, joined with bars. With everything
            // checked except the purchase logo, the result is "1|1|1|1|1|1|1|1|0|1|1|1|1|1".
            return string.Join("|", sales.Concat(purchase).Select(choice => choice.Checked ? "1" : "0"));
        }

        /// <summary>
        /// Measures each button, wraps the buttons into rows that fit the panel width, places each
        /// row from the reading-start edge, then grows the panel height to hold all rows.
        /// </summary>
        private void LayoutActions(Panel actions)
        {
            if (actions == null || layingOutInvoiceHeader)
                return;
            layingOutInvoiceHeader = true;
            try
            {
                // Bounds are computed explicitly in unmirrored pixel coordinates; the
                // right-to-left placement comes from the x arithmetic below.
                actions.RightToLeft = RightToLeft.No;
                AntdUI.Button[] buttons = { saveButton, closeButton };
                int inset = Scale(22);
                int top = Scale(11);
                int horizontalGap = Scale(8);
                int verticalGap = Scale(8);
                int availableWidth = Math.Max(1, actions.ClientSize.Width - inset * 2);
                int[] widths = new int[buttons.Length];
                int rowHeight = Scale(44);
                for (int index = 0; index < buttons.Length; index++)
                {
                    AntdUI.Button button = buttons[index];
                    // Clearing MinimumSize lets a button shrink below a size set by an earlier
                    // pass.
                    button.MinimumSize = Size.Empty;
                    Size textSize = TextRenderer.MeasureText(button.Text ?? string.Empty, button.Font,
                        Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    int minimum = Scale(index == 0 ? 150 : 112);
                    // Width is text plus icon plus 40 scaled pixels, but never less than 150 for
                    // save or 112 for close. At 96 dpi, a 90-pixel text with an 18-pixel icon
                    // gives 148, so save uses 150.
                    widths[index] = Math.Max(minimum, textSize.Width + button.IconSize.Width + Scale(40));
                    rowHeight = Math.Max(rowHeight, Math.Max(button.Font.Height, textSize.Height) + Scale(16));
                    rowHeight = Math.Max(rowHeight, button.IconSize.Height + Scale(16));
                }
                var rows = new System.Collections.Generic.List<int[]>();
                var currentRow = new System.Collections.Generic.List<int>();
                int currentWidth = 0;
                for (int index = 0; index < buttons.Length; index++)
                {
                    // A button is clamped to the available width so it can never overflow. A
                    // button starts a new row when it would push the current row past the limit.
                    // At 96 dpi, a 300-pixel panel leaves 256; 150 + 8 + 112 = 270, so close wraps
                    // onto a second row.
                    int width = Math.Min(widths[index], availableWidth);
                    int nextWidth = currentRow.Count == 0 ? width : currentWidth + horizontalGap + width;
                    if (currentRow.Count > 0 && nextWidth > availableWidth)
                    {
                        rows.Add(currentRow.ToArray());
                        currentRow.Clear();
                        currentWidth = 0;
                    }
                    currentRow.Add(index);
                    currentWidth += width + (currentRow.Count > 1 ? horizontalGap : 0);
                }
                if (currentRow.Count > 0)
                    rows.Add(currentRow.ToArray());
                int y = top;
                foreach (int[] row in rows)
                {
                    // Left-to-right starts at the left inset and moves right; otherwise x starts
                    // at the right inset and each button's left edge is x minus its width.
                    int x = leftToRight ? inset : actions.ClientSize.Width - inset;
                    foreach (int index in row)
                    {
                        AntdUI.Button button = buttons[index];
                        int width = Math.Min(widths[index], availableWidth);
                        button.Bounds = new Rectangle(leftToRight ? x : x - width, y, width, rowHeight);
                        DesktopComponents.StyleOutlinedFooterAction(button);
                        x += (leftToRight ? 1 : -1) * (width + horizontalGap);
                    }
                    y += rowHeight + verticalGap;
                }
                // With two rows of height 44 at 96 dpi, the height is max(66, 11 × 2 + 88 + 8) =
                // 118.
                actions.Height = Math.Max(Scale(66), top * 2 + rows.Count * rowHeight
                    + Math.Max(0, rows.Count - 1) * verticalGap);
            }
            finally
            {
                layingOutInvoiceHeader = false;
            }
        }

        /// <summary>
        /// Measures the wrapped status text at the form width minus padding and sets the height to
        /// that plus padding plus 8 scaled pixels, never below 38 scaled. It is skipped while
        /// buttons are being laid out or before the label has a parent.
        /// </summary>
        private void FitInvoiceHeaderStatus()
        {
            if (layingOutInvoiceHeader || status.Parent == null || ClientSize.Width <= 0)
                return;
            int contentWidth = Math.Max(1, ClientSize.Width - status.Padding.Horizontal);
            int measured = TextRenderer.MeasureText(status.Text ?? string.Empty, status.Font,
                new Size(contentWidth, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            status.Height = Math.Max(Scale(38), measured + status.Padding.Vertical + Scale(8));
            status.TextAlign = ReadingAlignment();
        }

        /// <summary>
        /// Status and action heights are settled first, so the docked body gets the remaining
        /// space. The scroll host's minimum scroll size is then set to the bottom of the groups
        /// table, so it scrolls only when the groups are taller than the visible area.
        /// </summary>
        private void LayoutResponsiveScreen()
        {
            if (body == null || bodyScrollHost == null || actions == null || ClientSize.Width <= 0)
                return;
            FitInvoiceHeaderStatus();
            LayoutActions(actions);
            var header = Controls.Find("invoiceHeaderDefaultsHeader", true)
                .OfType<System.Windows.Forms.Panel>().FirstOrDefault();
            if (header != null)
                ScreenChrome.Relayout(header);
            var groups = Controls.Find("invoiceHeaderDefaultsGroups", true)
                .OfType<TableLayoutPanel>().FirstOrDefault();
            if (groups != null)
            {
                body.RightToLeft = RightToLeft.No;
                groups.PerformLayout();
                bodyScrollHost.AutoScrollMinSize = new Size(0, Math.Max(0, groups.Bottom
                    + bodyScrollHost.Padding.Bottom));
            }
            body.PerformLayout();
        }

        private string Present(string arabicText)
        {
            // Arabic is the source text; it is translated only when the form runs left to right.
            return leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        private ContentAlignment ReadingAlignment()
        {
            return leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
        }

        private RightToLeft ReadingDirection()
        {
            return leftToRight ? RightToLeft.No : RightToLeft.Yes;
        }
    }
}
