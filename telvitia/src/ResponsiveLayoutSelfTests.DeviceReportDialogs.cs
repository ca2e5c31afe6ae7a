/*
 * Checks the device settings, bootstrap manager, report template name and report column layout
 * dialogs at several window sizes and in both interface languages, then checks that appearance
 * preferences survive a settings reload. Each check builds a form, sizes it through Prepare,
 * fetches named controls with Require, and compares bounds, alignment, colours, texts and button
 * state against fixed values. It throws InvalidOperationException at the first rule that fails.
 * The report dialogs also run in Light and Dark. Those checks write the persisted ThemeMode, and
 * the appearance check saves the settings store and reinitialises AppFonts. Every such method
 * captures the original values first and writes them back in finally, so a failed check still
 * leaves the stored preferences restored.
 */
using telvitia.Properties;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs the device settings form in Arabic and then English at three sizes. At each size it
        /// checks the heading language and alignment, the three preference combo boxes and their
        /// dropdown buttons, the card body and its width cap, and the header, body and footer
        /// stack. It also checks theme colours, footer action style and order, and that the paper
        /// choices are localised.
        /// </summary>
        private static void VerifyDeviceSettingsLayout()
        {
            // false is the Arabic interface and true is English, so Arabic is always checked
            // first; the index only walks this two-item array.
            bool[] languages = { false, true };
            for (int languageIndex = 0; languageIndex < languages.Length; languageIndex++)
            {
                bool english = languages[languageIndex];
                // The form is disposed at the end of each language pass, so every language starts
                // from a freshly built form rather than one already resized by the previous pass.
                using (DeviceSettingsForm form = new DeviceSettingsForm(true, english, null))
                {
                    // Accept and Cancel are checked once per language, before resizing, since they
                    // do not depend on window size.
                    if (!ReferenceEquals(form.AcceptButton, Require<AntdUI.Button>(form, "saveDeviceSettings")) ||
                        !ReferenceEquals(form.CancelButton, Require<AntdUI.Button>(form, "closeDeviceSettings")))
                    {
                        throw new InvalidOperationException("Device settings must use shared Accept/Cancel actions.");
                    }

                    // Sizes run from a narrow window to a wide one so the layout is checked at
                    // both extremes and a middle width.
                    Size[] sizes =
                    {
                        new Size(480, 440),
                        new Size(640, 520),
                        new Size(1024, 700),
                    };
                    // Prepare is called before any bounds are read, so every check below sees the
                    // layout for this size rather than the previous one.
                    foreach (Size size in sizes)
                    {
                        Prepare(form, size);
                        Label formTitle = Require<Label>(form, "deviceSettingsTitle");
                        Label formSubtitle = Require<Label>(form, "deviceSettingsSubtitle");
                        // The window caption and the heading must both carry the language's text.
                        // The subtitle alignment is compared with the title's instead of a fixed
                        // value, so both always share one reading edge.
                        if (form.Text != (english ? "Device center" : "مركز الأجهزة") ||
                            formTitle.Text != (english ? "Device center" : "مركز الأجهزة") ||
                            formTitle.TextAlign != (english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight) ||
                            formSubtitle.TextAlign != formTitle.TextAlign)
                        {
                            throw new InvalidOperationException("Device settings heading language or direction failed at " + size + ".");
                        }

                        // Each preference combo box is paired with a button whose name is the
                        // combo name followed by "Dropdown", and both must be present.
                        foreach (string comboName in new[] { "preferredPrinter", "receiptPaperFormat", "invoicePrintFormat" })
                        {
                            ComboBox combo = Require<ComboBox>(form, comboName);
                            AntdUI.Button dropdown = Require<AntdUI.Button>(form, comboName + "Dropdown");
                            // A field narrower than 200 or shorter than 30 pixels fails, as does
                            // one with blank text or no accessible name. The message includes the
                            // combo and host bounds to show where it was laid out.
                            if (combo.Height < 30 ||
                                combo.Width < 200 ||
                                string.IsNullOrWhiteSpace(combo.Text) ||
                                string.IsNullOrWhiteSpace(combo.AccessibleName))
                            {
                                throw new InvalidOperationException("Device preference field is not usable: " +
                                    comboName + " bounds=" + combo.Bounds + " host=" + combo.Parent.Bounds + " text=" + combo.Text);
                            }
                            // The dropdown must share the combo's parent, lie inside its bounds,
                            // be at least 30 wide, and sit 1 pixel in from the trailing edge. For
                            // example, with combo Left 10, Right 310 and dropdown Width 32,
                            // English expects Left 277, ending at 309, and Arabic expects Left 11.
                            if (ReferenceEquals(combo.Parent, dropdown.Parent) &&
                                dropdown.Width >= 30 &&
                                dropdown.Top >= combo.Top &&
                                dropdown.Bottom <= combo.Bottom &&
                                dropdown.Left >= combo.Left &&
                                dropdown.Right <= combo.Right &&
                                dropdown.Left == (english ? combo.Right - dropdown.Width - 1 : combo.Left + 1))
                            {
                                // The throw below is reached only when any one of the alignment
                                // conditions fails; a fully aligned dropdown skips straight to the
                                // next combo.
                                continue;
                            }
                            throw new InvalidOperationException("Device preference dropdown is not aligned to the reading edge: " + comboName);
                        }

                        // The footer is the panel named deviceSettingsActions, and the field table
                        // is looked up under the body rather than the whole form.
                        Panel footer = Require<Panel>(form, "deviceSettingsActions");
                        AntdUI.Panel body = Require<AntdUI.Panel>(form, "deviceSettingsBody");
                        TableLayoutPanel fields = Require<TableLayoutPanel>(body, "deviceSettingsFields");
                        // The body itself stays left-to-right while the fields cap at 760 pixels,
                        // so wide windows do not stretch inputs beyond a readable width.
                        if (body.Radius != 12 ||
                            body.Shadow != 0 ||
                            fields.Width > 760 ||
                            body.RightToLeft != RightToLeft.No ||
                            fields.Left < 0)
                        {
                            throw new InvalidOperationException("Device settings lost its shared card or readable field width.");
                        }
                        // The header is fetched only here, because the stacking rules below are
                        // the first to need it.
                        Panel header = Require<Panel>(form, "deviceSettingsHeader");
                        // Header, body and footer must stack with no gaps, and the footer must end
                        // at the client bottom so only the body scrolls.
                        if (!body.AutoScroll ||
                            !ReferenceEquals(fields.Parent, body) ||
                            !fields.AutoSize ||
                            body.Top != header.Bottom ||
                            body.Bottom != footer.Top ||
                            footer.Bottom != form.ClientSize.Height ||
                            footer.BackColor.ToArgb() != UiTheme.Background.ToArgb())
                        {
                            throw new InvalidOperationException("Device settings must keep a scrollable body above the fixed footer at " + size + ".");
                        }
                        // The header and the body's own BackColor use Background, while the card
                        // fill (Back), the fields table, the printer label and the printer host
                        // use Surface. Colours are compared through ToArgb because Color equality
                        // also compares names, so a named and an unnamed colour with the same
                        // channels would differ. The transparent title lets the header colour show
                        // through.
                        if (header.BackColor.ToArgb() != UiTheme.Background.ToArgb() ||
                            formTitle.BackColor != Color.Transparent ||
                            !body.Back.HasValue ||
                            body.Back.Value.ToArgb() != UiTheme.Surface.ToArgb() ||
                            body.BackColor.ToArgb() != UiTheme.Background.ToArgb() ||
                            fields.BackColor.ToArgb() != UiTheme.Surface.ToArgb() ||
                            Require<Label>(form, "devicePrinterLabel").BackColor.ToArgb() != UiTheme.Surface.ToArgb() ||
                            Require<Panel>(form, "preferredPrinterHost").BackColor.ToArgb() != UiTheme.Surface.ToArgb())
                        {
                            throw new InvalidOperationException("Device settings neutral header/body theme failed at " + size + ".");
                        }
                        // Every footer action must pass the RequireInside placement check against
                        // the footer. It must also be at least 44 pixels tall, carry a 1-pixel
                        // Primary border and an SVG icon, and have an accessible name.
                        foreach (string actionName in new[] { "saveDeviceSettings", "checkPreferredPrinter", "closeDeviceSettings" })
                        {
                            AntdUI.Button action = Require<AntdUI.Button>(footer, actionName);
                            RequireInside(footer, action, "device footer action " + actionName + " " + size);
                            if (action.Height < 44 ||
                                action.BorderWidth != 1f ||
                                action.DefaultBorderColor != UiTheme.Primary ||
                                string.IsNullOrWhiteSpace(action.IconSvg) ||
                                string.IsNullOrWhiteSpace(action.AccessibleName))
                            {
                                throw new InvalidOperationException("Device setting action lost its accessible green AntdUI outline: " + actionName);
                            }
                        }
                        AntdUI.Button save = Require<AntdUI.Button>(footer, "saveDeviceSettings");
                        AntdUI.Button close = Require<AntdUI.Button>(footer, "closeDeviceSettings");
                        // Order is judged by Left alone. In English, save must start left of
                        // close, for example save.Left 20 and close.Left 200 passes. In Arabic,
                        // save must start right of close, so the same positions fail.
                        if (save.Text != (english ? "Save settings" : "حفظ الإعدادات") ||
                            close.Text != (english ? "Close" : "إغلاق") ||
                            (english ? save.Left >= close.Left : save.Left <= close.Left))
                        {
                            throw new InvalidOperationException("Device footer actions start on the wrong reading edge at " + size + ".");
                        }
                        // Paper choices must be localised as a whole; finding a phrase from the
                        // other language means strings were mixed.
                        if (Enumerable.Cast<object>(Require<ComboBox>(form, "receiptPaperFormat").Items)
                            .Any(delegate (object item) { return english ? item.ToString().Contains("المقاس") : item.ToString().Contains("default size"); }))
                        {
                            throw new InvalidOperationException("Device paper choices mixed interface languages at " + size + ".");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the bootstrap manager form in Arabic at three sizes for card, text frame and
        /// action wiring, then checks an English preview at one size for text, disabled creation
        /// and action direction.
        /// </summary>
        private static void VerifyBootstrapManagerLayout()
        {
            // A second constructor flag of false gives the Arabic form; the English preview
            // further down passes true.
            using (BootstrapManagerForm form = new BootstrapManagerForm(true, false))
            {
                // The form is shown off-screen and kept out of the taskbar so real layout runs
                // without a visible window.
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                // The sizes run from a narrow 480-pixel window to a 1366 by 768 desktop, so the
                // 820-pixel card cap below is exercised at the wide end.
                Size[] sizes = { new Size(480, 500), new Size(720, 650), new Size(1366, 768) };
                foreach (Size size in sizes)
                {
                    Prepare(form, size);
                    // The content panel is only required to be present; the lookup result is not
                    // kept.
                    AntdUI.Panel fields = Require<AntdUI.Panel>(form, "bootstrapManagerFields");
                    Require<AntdUI.Panel>(form, "bootstrapManagerContent");
                    // The fields card must keep radius 12 and a 1-pixel border, and must stay at
                    // or below 820 pixels wide even when the window is 1366 wide.
                    if (fields.Radius != 12 || fields.BorderWidth != 1f || fields.Width > 820)
                    {
                        throw new InvalidOperationException("Bootstrap manager fields are missing their rounded responsive card.");
                    }
                    // All seven entry fields, including both password fields, must pass the same
                    // frame and size rules at every size.
                    foreach (string name in new[] { "bootstrapEmployeeId", "bootstrapEmployeeName", "bootstrapEmployeeAge", "bootstrapEmployeeSalary", "bootstrapEmployeePhone", "bootstrapPassword", "bootstrapConfirmPassword" })
                    {
                        TextBox textBox = Require<TextBox>(form, name);
                        // The as cast yields null when the parent is not an AntdUI panel, and the
                        // null test comes first in the condition, so no frame member is read in
                        // that case.
                        AntdUI.Panel frame = textBox.Parent as AntdUI.Panel;
                        // Each native TextBox must sit borderless inside a 44-pixel marked frame
                        // that draws the shared outline; a region on the editor itself would clip
                        // it.
                        if (frame == null ||
                            frame.Height != 44 ||
                            frame.Tag != DesktopComponents.NativeTextFrameMarker ||
                            textBox.BorderStyle != BorderStyle.None ||
                            textBox.Region != null ||
                            string.IsNullOrWhiteSpace(textBox.AccessibleName) ||
                            fields.Shadow != 0)
                        {
                            throw new InvalidOperationException("Bootstrap shared text frame failed: " + name);
                        }
                        RequireInside(frame, textBox, "bootstrap native editor " + name);
                        // An editor shorter than 18 or narrower than 120 pixels fails, and a
                        // negative Right or Bottom means it was laid out fully off its frame.
                        if (textBox.Height < 18 || textBox.Width < 120 || textBox.Right < 0 || textBox.Bottom < 0)
                        {
                            throw new InvalidOperationException("Bootstrap manager input is not usable: " + name);
                        }
                    }
                    // The Cancel button must also carry DialogResult.Cancel, so Esc or a click
                    // dismisses the dialog with Cancel even without a click handler.
                    if (!ReferenceEquals(form.AcceptButton, Require<AntdUI.Button>(form, "createBootstrapManager")) ||
                        !ReferenceEquals(form.CancelButton, Require<AntdUI.Button>(form, "cancelBootstrapManager")) ||
                        form.CancelButton.DialogResult != DialogResult.Cancel)
                    {
                        throw new InvalidOperationException("Bootstrap dialog actions are not connected.");
                    }
                    // Both dialog buttons must keep an SVG icon, a height of at least 44 pixels
                    // and a 1-pixel outline at every size.
                    foreach (string actionName in new[] { "createBootstrapManager", "cancelBootstrapManager" })
                    {
                        AntdUI.Button action = Require<AntdUI.Button>(form, actionName);
                        if (string.IsNullOrWhiteSpace(action.IconSvg) ||
                            action.Height < 44 ||
                            action.BorderWidth != 1f)
                        {
                            throw new InvalidOperationException("Bootstrap manager action lost its outlined treatment: " + actionName);
                        }
                    }
                }
            }

            // The English preview is built with the second flag set; its create action must be
            // disabled so the preview cannot persist a manager.
            using (BootstrapManagerForm form = new BootstrapManagerForm(true, true))
            {
                // The English preview is only laid out through Prepare at one mid size; it is not
                // shown off-screen like the Arabic pass.
                Prepare(form, new Size(720, 650));
                if (form.Text != "Initial manager setup" ||
                    Require<Label>(form, "bootstrapManagerTitle").Text != "Create the system's first manager" ||
                    Require<AntdUI.Button>(form, "createBootstrapManager").Text != "Create manager" ||
                    Require<AntdUI.Button>(form, "createBootstrapManager").Enabled)
                {
                    throw new InvalidOperationException("Bootstrap manager English preview is incomplete or permits persistence.");
                }
                // In this English preview the create button's icon must sit on the right, and the
                // action row must flow left to right.
                if (Require<AntdUI.Button>(form, "createBootstrapManager").IconPosition != AntdUI.TAlignMini.Right ||
                    Require<FlowLayoutPanel>(form, "bootstrapManagerActions").FlowDirection != FlowDirection.LeftToRight)
                {
                    throw new InvalidOperationException("Bootstrap manager English actions start on the wrong reading edge.");
                }
            }
        }

        /// <summary>
        /// For each theme and language, builds the report template name dialog and checks it at two
        /// sizes. It checks the framed name field's geometry and direction, the footer actions, and
        /// that the field's direction follows typed content. The stored theme is restored in
        /// finally.
        /// </summary>
        private static void VerifyReportTemplateDialogLayout()
        {
            // The theme is a persisted user setting mutated per iteration; capturing it here and
            // restoring in finally keeps a failed check from leaving the real preference changed.
            string originalTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        // The dialog is built with a mixed Arabic and Latin name. The field text
                        // is replaced before any check, so the results do not depend on this
                        // initial value.
                        using (ReportTemplateNameDialog form = new ReportTemplateNameDialog("تقرير المبيعات Sales 2026"))
                        {
                            // The theme is set before UiTheme.Apply so the dialog picks up this
                            // iteration's palette; setting it after Apply would test the previous
                            // theme's colours.
                            Setings.Default.ThemeMode = theme;
                            UiTheme.Apply(form);
                            // Presentation is applied after theming so language-driven direction
                            // and text are not overwritten by the theme pass.
                            form.ApplyPresentation(english);

                            // Two sizes cover a compact dialog and a wider one; each is prepared
                            // before the controls are fetched.
                            foreach (Size size in new[] { new Size(400, 300), new Size(620, 360) })
                            {
                                Prepare(form, size);
                                TextBox nameInput = Require<TextBox>(form, "reportTemplateName");
                                AntdUI.Panel nameFrame = Require<AntdUI.Panel>(form, "reportTemplateNameFrame");
                                AntdUI.Panel body = Require<AntdUI.Panel>(form, "reportTemplateBody");
                                FlowLayoutPanel footer = Require<FlowLayoutPanel>(form, "reportTemplateActions");
                                // Mixed Arabic and Latin text is typed in to confirm the field
                                // stays right-to-left while Arabic is present, regardless of
                                // interface language.
                                nameInput.Text = "قالب Sales 01";
                                // The field frame must sit inside the body, which ends at or above
                                // the footer, and be at least 44 tall with the action radius for
                                // its height. The editor must be borderless, at least 180 wide,
                                // limited to 60 characters and vertically centred. For example, a
                                // 44-pixel frame client with PreferredHeight 23 expects Top (44 -
                                // 23) / 2 = 10 by integer division. Math.Max keeps Top at 0 when
                                // the editor is taller than the frame.
                                if (body.Bottom > footer.Top ||
                                    !ReferenceEquals(footer.Parent, form) ||
                                    !body.ClientRectangle.Contains(nameFrame.Bounds) ||
                                    nameFrame.Height < 44 ||
                                    nameInput.Width < 180 ||
                                    nameInput.MaxLength != 60 ||
                                    nameInput.BorderStyle != BorderStyle.None ||
                                    nameInput.RightToLeft != RightToLeft.Yes ||
                                    nameInput.TextAlign != HorizontalAlignment.Left ||
                                    nameInput.Text != "قالب Sales 01" ||
                                    nameFrame.Radius != DesktopDesignTokens.ActionRadius(nameFrame.Height) ||
                                    nameInput.Top != Math.Max(0, (nameFrame.ClientSize.Height - nameInput.PreferredHeight) / 2) ||
                                    body.Radius != 12 ||
                                    body.Shadow != 0 ||
                                    nameFrame.Shadow != 0)
                                {
                                    throw new InvalidOperationException("Report template dialog overlaps or loses its shared Arabic field at " + size + " English=" + english);
                                }
                                // Both actions must lie within the footer's client rectangle,
                                // carry an icon, an accessible name and at least a 1-pixel border,
                                // and be at least 44 pixels tall.
                                foreach (string actionName in new[] { "saveReportTemplate", "cancelReportTemplate" })
                                {
                                    AntdUI.Button action = Require<AntdUI.Button>(form, actionName);
                                    if (string.IsNullOrWhiteSpace(action.IconSvg) ||
                                        action.BorderWidth < 1f ||
                                        action.Height < 44 ||
                                        string.IsNullOrWhiteSpace(action.AccessibleName) ||
                                        !footer.ClientRectangle.Contains(action.Bounds))
                                    {
                                        throw new InvalidOperationException("Report template action lost its accessible outlined treatment: " + actionName);
                                    }
                                }
                                // Replacing the text with Latin-only content checks that direction
                                // follows the typed content: in English it must switch back to
                                // left-to-right.
                                nameInput.Text = "Sales 01";
                                // Only English has an expectation for Latin-only text; the Arabic
                                // pass accepts whatever direction the field chooses here.
                                if (english && nameInput.RightToLeft != RightToLeft.No)
                                {
                                    throw new InvalidOperationException("English template name did not restore LTR.");
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Only the stored ThemeMode value is written back here.
                Setings.Default.ThemeMode = originalTheme;
            }
        }

        /// <summary>
        /// For each theme and language, builds a column layout dialog from a two-column grid with
        /// the second column hidden. It checks list, body, footer and action layout at two sizes,
        /// then drives the move, show-all and apply buttons to check order, checked state, boundary
        /// disabling and the dialog result.
        /// </summary>
        private static void VerifyReportColumnLayoutDialog()
        {
            string originalTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        // The grid is never shown; it only supplies the two columns the dialog is
                        // built from.
                        using (DataGridView source = new DataGridView())
                        {
                            Setings.Default.ThemeMode = theme;
                            // A throwaway form is themed only so the theme state set just above is
                            // in effect before the dialog is built from the columns.
                            using (Form accessibleDescriptionOwner = new Form()) { UiTheme.Apply(accessibleDescriptionOwner); }
                            // The first column's header text is the value later checks expect the
                            // moved list item's ToString to return.
                            source.Columns.Add("medicine", "الصنف");
                            source.Columns.Add("quantity", "الكمية");
                            // One column is hidden so the dialog starts with exactly one checked
                            // item; the move checks below rely on item 0 checked and item 1
                            // unchecked.
                            source.Columns[1].Visible = false;
                            // The dialog receives the grid columns as a DataGridViewColumn
                            // sequence, so each list item comes from one column.
                            using (ReportColumnLayoutDialog form = new ReportColumnLayoutDialog(source.Columns.Cast<DataGridViewColumn>()))
                            {
                                form.ShowInTaskbar = false;
                                form.StartPosition = FormStartPosition.Manual;
                                form.Location = new Point(-20000, -20000);
                                // The dialog is shown off-screen so handles and layout exist
                                // without appearing on the desktop or taskbar.
                                form.Show();
                                // Presentation is applied after Show, so language direction is set
                                // on a form whose handles already exist.
                                form.ApplyPresentation(english);
                                foreach (Size size in new[] { new Size(450, 410), new Size(720, 640) })
                                {
                                    Prepare(form, size);
                                    // Pumping messages lets deferred layout and region updates
                                    // finish before bounds and the rounded list region are read.
                                    Application.DoEvents();
                                    CheckedListBox columns = Require<CheckedListBox>(form, "reportColumns");
                                    AntdUI.Panel body = Require<AntdUI.Panel>(form, "reportColumnsBody");
                                    FlowLayoutPanel footer = Require<FlowLayoutPanel>(form, "reportColumnActions");
                                    Label subtitle = Require<Label>(form, "reportColumnsSubtitle");
                                    // The list must have a rounded region, exactly two items, a
                                    // width of at least 180, and lie inside the body. Its
                                    // direction must follow the language. The footer must be a
                                    // direct child of the form below the body, with no horizontal
                                    // scroll bar. The subtitle's word-wrapped height must fit its
                                    // client height: text measuring 40 pixels tall in a 36-pixel
                                    // subtitle fails.
                                    if (columns.Region == null ||
                                        body.Radius != 12 ||
                                        body.Shadow != 0 ||
                                        columns.Width < 180 ||
                                        columns.Items.Count != 2 ||
                                        !body.ClientRectangle.Contains(columns.Bounds) ||
                                        !ReferenceEquals(footer.Parent, form) ||
                                        body.Bottom > footer.Top ||
                                        footer.HorizontalScroll.Visible ||
                                        (columns.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes)) ||
                                        TextRenderer.MeasureText(subtitle.Text, subtitle.Font, new Size(subtitle.ClientSize.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height > subtitle.ClientSize.Height)
                                    {
                                        throw new InvalidOperationException("Report column layout is not usable at " + size + " in " + theme + ".");
                                    }
                                    foreach (string actionName in new[] { "moveReportColumnUp", "moveReportColumnDown", "showAllReportColumns", "applyReportColumns", "cancelReportColumns" })
                                    {
                                        AntdUI.Button action = Require<AntdUI.Button>(form, actionName);
                                        // Each action must fit in its parent. Its measured text
                                        // plus 52 pixels must not exceed its width: a caption 80
                                        // pixels wide needs a button at least 132 wide.
                                        if (action.BorderWidth < 1f ||
                                            action.Height < 44 ||
                                            string.IsNullOrWhiteSpace(action.AccessibleName) ||
                                            string.IsNullOrWhiteSpace(action.IconSvg) ||
                                            !action.Parent.ClientRectangle.Contains(action.Bounds) ||
                                            TextRenderer.MeasureText(action.Text, action.Font).Width + 52 > action.Width)
                                        {
                                            throw new InvalidOperationException("Report column action is clipped or loses its accessible outlined treatment: " + actionName);
                                        }
                                    }
                                }
                                // The list is fetched again after the size loop; the behaviour
                                // checks below all run at the last, larger size.
                                CheckedListBox selectedColumns = Require<CheckedListBox>(form, "reportColumns");
                                // Selecting the first item makes moving down land on the last
                                // index, so the down action must then be disabled at the lower
                                // boundary.
                                selectedColumns.SelectedIndex = 0;
                                // PerformClick goes through the button's normal click path, so the
                                // handler, not the test, moves the item.
                                Require<AntdUI.Button>(form, "moveReportColumnDown").PerformClick();
                                // The checked state must travel with the item: the checked column
                                // moves to index 1 and the unchecked one takes index 0.
                                if (selectedColumns.SelectedIndex != 1 ||
                                    selectedColumns.Items[1].ToString() != "الصنف" ||
                                    !selectedColumns.GetItemChecked(1) ||
                                    selectedColumns.GetItemChecked(0) ||
                                    Require<AntdUI.Button>(form, "moveReportColumnDown").Enabled)
                                {
                                    throw new InvalidOperationException("Moving a column must preserve its visibility and disable the lower boundary.");
                                }
                                // Moving back up must return the checked column to index 0 with
                                // the selection following it. The up action must then be disabled
                                // because the item is at the top.
                                Require<AntdUI.Button>(form, "moveReportColumnUp").PerformClick();
                                if (selectedColumns.SelectedIndex != 0 ||
                                    selectedColumns.Items[0].ToString() != "الصنف" ||
                                    !selectedColumns.GetItemChecked(0) ||
                                    Require<AntdUI.Button>(form, "moveReportColumnUp").Enabled)
                                {
                                    throw new InvalidOperationException("Moving a column back must restore order and disable the upper boundary.");
                                }
                                // Show-all must check both items, including the column that
                                // started hidden.
                                Require<AntdUI.Button>(form, "showAllReportColumns").PerformClick();
                                if (selectedColumns.CheckedItems.Count != 2)
                                {
                                    throw new InvalidOperationException("Show all report columns must select every field.");
                                }
                                // Apply is checked last, after show-all, so the selection is known
                                // to be non-empty when OK is expected.
                                Require<AntdUI.Button>(form, "applyReportColumns").PerformClick();
                                // Only the DialogResult is read; the form is not closed here and
                                // is disposed by its using block.
                                if (form.DialogResult != DialogResult.OK)
                                {
                                    throw new InvalidOperationException("Applying a valid column selection must return OK.");
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = originalTheme;
            }
        }


        /// <summary>
        /// Saves each theme mode with a fixed font, reloads the settings and checks both values
        /// read back. It then stores an unavailable font name and checks it is kept unchanged while
        /// AppFonts falls back to the packaged family. Finally it restores, saves and verifies the
        /// original preferences.
        /// </summary>
        public static void VerifyAppearancePersistence()
        {
            // Both appearance settings are captured so the finally block can write them back and
            // save, since these checks persist changes to disk.
            string originalMode = Setings.Default.ThemeMode;
            string originalFont = Setings.Default.UiFontFamily;
            try
            {
                // System is included alongside Dark and Light, so all three stored mode values
                // must round-trip.
                foreach (string mode in new[] { "Dark", "Light", "System" })
                {
                    // The same font name is saved with every mode, so a failure in the read-back
                    // below is caused by the mode or by losing the font.
                    UiTheme.SaveAppearance(mode, "IBM Plex Sans Arabic");
                    // The mode is saved through both calls so each persistence path is exercised
                    // before the reload.
                    UiTheme.SaveMode(mode);
                    // Reload discards in-memory values so the read-back proves the value was
                    // actually saved.
                    Setings.Default.Reload();
                    // Both the mode and the font family must match after the reload; either
                    // mismatch fails the whole check.
                    if (UiTheme.LoadMode() != mode || UiTheme.LoadFontFamily() != "IBM Plex Sans Arabic")
                    {
                        throw new InvalidOperationException("Appearance did not survive settings reload.");
                    }
                }
                // An unavailable font name must be stored unchanged; falling back is the
                // renderer's job, not the settings'.
                UiTheme.SaveAppearance("Light", "__Missing_Pharmacy_Font__");
                // The reload again discards in-memory values, so the read-back reflects what
                // SaveAppearance actually stored.
                Setings.Default.Reload();
                if (UiTheme.LoadFontFamily() != "__Missing_Pharmacy_Font__")
                {
                    throw new InvalidOperationException("Missing font preference was lost instead of falling back at rendering.");
                }
                // Fonts are initialised from the missing family, so creation must fall back to the
                // packaged IBM Plex Sans Arabic.
                AppFonts.Initialize(UiTheme.LoadFontFamily());
                // A 10-point font is created and disposed by its using block; only its family name
                // is inspected.
                using (Font font = AppFonts.Create(10f))
                {
                    if (font.FontFamily.Name != "IBM Plex Sans Arabic")
                    {
                        throw new InvalidOperationException("Packaged IBM fallback was not used.");
                    }
                }
            }
            finally
            {
                // Both captured values are written back before Save, so even a failed check leaves
                // the original preferences on disk.
                Setings.Default.ThemeMode = originalMode;
                Setings.Default.UiFontFamily = originalFont;
                // Saving and reloading restores the stored preferences, and fonts are
                // reinitialised so later checks do not run with the test font.
                Setings.Default.Save();
                Setings.Default.Reload();
                AppFonts.Initialize(UiTheme.LoadFontFamily());
            }
            // This comparison runs after finally, so it only runs when every check above passed,
            // and confirms the restore succeeded.
            if (Setings.Default.ThemeMode != originalMode || Setings.Default.UiFontFamily != originalFont)
            {
                throw new InvalidOperationException("Original appearance preferences were not restored.");
            }
            // This message is printed only after every check has passed and the restored values
            // were confirmed.
            Console.WriteLine("Appearance persistence and missing-font fallback passed; original preferences restored.");
        }
    }
}
