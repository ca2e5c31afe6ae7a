/*
 * Runs UI self-checks for the employee screen and renders preview images of the manufacturer,
 * medicine and billing screens. The employee check shows the window off-screen at desktop and
 * compact sizes. It then asserts header, editor, footer, field direction, role mapping, grid order
 * and outlined actions, throwing InvalidOperationException on the first mismatch. The preview
 * savers loop over Light/Dark themes and both languages and write images into a given directory.
 * Every routine changes the shared ThemeMode setting and puts the saved value back in a finally
 * block, so later checks start from the user's theme.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// First pass uses AgentPreview at 1024x768 and then 760x640. Second pass builds Agent in
        /// both themes, both languages and three sizes. Any broken layout or behaviour rule throws
        /// with the measured bounds in the message.
        /// </summary>
        private static void VerifyAgentAtCommonDesktopSize()
        {
            using(var form = new AgentPreview())
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // The far-negative location keeps the shown window out of view while Show still
                // runs real layout on it.
                form.Location = new Point(-20000, -20000);
                form.Show();
                // A hidden label8 is part of the contract: the sizable frame already supplies the
                // close box.
                if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox || Require<Control>(form, "label8").Visible)
                {
                    throw new InvalidOperationException("Employee window must use standard resize/minimize/maximize chrome without a duplicate close control.");
                }
                Prepare(form, new Size(1024, 768));
                form.PerformLayout();
                VerifyEmployeeHeader(form, new Size(1024, 768));

                var content = Require<AntdUI.Panel>(form, "employeeContentHost");
                var footer = Require<System.Windows.Forms.Panel>(form, "employeeActionBar");
                var status = form.Controls["__UiStatusStrip"];
                // The status strip may be missing; its height then counts as 0, so the footer must
                // sit flush with the client bottom. Content must end exactly where the footer
                // starts.
                if (footer.Bottom != form.ClientSize.Height - (status?.Height ?? 0) || content.Bottom != footer.Top || !content.AutoScroll)
                    throw new InvalidOperationException("Employee action bar overlaps the editor or status strip. footer=" + footer.Bounds + ", content=" + content.Bounds + ", status=" + (status?.Bounds.ToString() ?? "missing") + ", client=" + form.ClientSize + ".");
                var controlNames = new[] { "EmployeeGV", "tb1", "tb2", "tb3", "tb4", "tb5", "tb6", "roleCombo", "button1", "button2", "button3", "button4", "button5" };
                foreach (var name in controlNames)
                {
                    // Names with the "button" prefix live in the footer and are checked against
                    // it; for example "button3" is checked against the footer and "tb3" against
                    // the content host.
                    Control host = name.StartsWith("button", StringComparison.Ordinal) ? (Control)footer : content;
                    RequireHorizontallyInside(host, Require<Control>(host, name), "الموظفون/" + name);
                }
                foreach (var name in new[] { "button4", "button3", "button1", "button5", "button2" })
                {
                    var action = Require<AntdUI.Button>(footer, name);
                    RequireInside(footer, action, "إجراء الموظفين/" + name);
                    // BorderWidth must be exactly 1 and the border colour must equal
                    // UiTheme.Primary for all five footer actions.
                    if (action.BorderWidth != 1f || !Equals(action.DefaultBorderColor, UiTheme.Primary)) throw new InvalidOperationException("Employee action must use the shared green outline.");
                }

                var name1 = Require<global::AntdUI.Input>(form, "tb1");
                var name2 = Require<TextBox>(form, "tb2");
                var name3 = Require<global::AntdUI.Input>(form, "tb3");
                var name4 = Require<global::AntdUI.Input>(form, "tb4");
                var phone = Require<global::AntdUI.Input>(form, "tb5");
                var password = Require<TextBox>(form, "tb6");
                // tb2 is the only RTL field. tb1, tb3, tb4 and tb5 must stay LTR, and tb6 must
                // mask with '*'.
                if (name1.RightToLeft != RightToLeft.No || name2.RightToLeft != RightToLeft.Yes || name3.RightToLeft != RightToLeft.No || name4.RightToLeft != RightToLeft.No || phone.RightToLeft != RightToLeft.No || password.PasswordChar != '*')
                    throw new InvalidOperationException("Employee fields lost structured LTR, Arabic RTL, or password masking.");
                // Mixed Arabic, Latin and an em dash must read back unchanged, as must the ID and
                // phone values.
                name2.Text = "محمد أحمد — Admin"; name1.Text = "EMP-001"; phone.Text = "777123456";
                if (name2.Text != "محمد أحمد — Admin" || name1.Text != "EMP-001" || phone.Text != "777123456" || string.IsNullOrWhiteSpace(name2.AccessibleName))
                    throw new InvalidOperationException("Employee inputs lost mixed Arabic, ID, or phone values.");
                var role = Require<AntdUI.Select>(form, "roleCombo");
                // The default selection must be the stored code "Cashier" while the shown text is
                // the localized caption. The direction follows UiDirection.IsLeftToRight.
                if (!role.List || role.AccessibleRole != AccessibleRole.ComboBox || role.RightToLeft != (UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes) || role.BackColor != UiTheme.Surface || !string.Equals(role.SelectedValue?.ToString(), "Cashier", StringComparison.Ordinal) || !string.Equals(role.Text, UiLanguageCatalog.GetDisplayText("كاشير"), StringComparison.Ordinal))
                    throw new InvalidOperationException("Employee role selector lost AntdUI theme, direction, or default permission.");
                // The private role helpers are reached through reflection. A null lookup fails
                // with its own message before any call is made.
                var getRole = typeof(Agent).GetMethod("GetSelectedRole", BindingFlags.Instance | BindingFlags.NonPublic);
                var selectRole = typeof(Agent).GetMethod("SelectRole", BindingFlags.Instance | BindingFlags.NonPublic);
                if (getRole == null || selectRole == null) throw new InvalidOperationException("Employee role mapping contract is missing.");
                // "Manager" must come back as the same code. An unrecognised code must read back
                // as "Cashier".
                selectRole.Invoke(form, new object[] { "Manager" });
                if (!string.Equals(getRole.Invoke(form, null) as string, "Manager", StringComparison.Ordinal)) throw new InvalidOperationException("Employee editor changed the saved Manager permission code.");
                selectRole.Invoke(form, new object[] { "UnknownRole" });
                if (!string.Equals(getRole.Invoke(form, null) as string, "Cashier", StringComparison.Ordinal)) throw new InvalidOperationException("Unknown employee role did not safely fall back to Cashier.");

                Prepare(form, new Size(760, 640));
                // DoEvents drains queued messages so layout from the resize has run before bounds
                // are read. The first size used PerformLayout instead.
                Application.DoEvents();
                VerifyEmployeeHeader(form, new Size(760, 640));
                if (footer.Bottom != form.ClientSize.Height - (status?.Height ?? 0) || content.Bottom != footer.Top)
                    throw new InvalidOperationException("Employee footer moved out of the compact window.");
                foreach (var name in controlNames)
                {
                    Control host = name.StartsWith("button", StringComparison.Ordinal) ? (Control)footer : content;
                    RequireHorizontallyInside(host, Require<Control>(host, name), "الموظفون المضغوط/" + name);
                }
                // At the compact size roleCombo must extend below the content's visible height.
                // That proves fields overflow into a scrollable area instead of being squeezed.
                if (!content.AutoScroll || Require<Control>(content, "roleCombo").Bottom <= content.ClientSize.Height)
                    throw new InvalidOperationException("شاشة الموظفين المضغوطة لا توفر منطقة محرر قابلة للتمرير.");
            }

            // The user's theme is captured here and restored in the finally block, even when an
            // assertion throws.
            var originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var themeMode in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    // Applying the theme to a throwaway form picks up the new ThemeMode before
                    // each Agent is built.
                    using(var owner = new Form()) UiTheme.Apply(owner);
                    foreach (var english in new[] { false, true })
                    {
                        using(var form = new Agent(true, english))
                        {
                            form.ShowInTaskbar = false;
                            form.StartPosition = FormStartPosition.Manual;
                            form.Location = new Point(-20000, -20000);
                            form.Show();
                            foreach (var size in new[] { new Size(760, 640), new Size(960, 640), new Size(1366, 768) })
                            {
                                Prepare(form, size);
                                var content = Require<AntdUI.Panel>(form, "employeeContentHost");
                                var footer = Require<System.Windows.Forms.Panel>(form, "employeeActionBar");
                                var header = Require<System.Windows.Forms.Panel>(form, "panel1");
                                var title = Require<Label>(form, "label2");
                                var table = Require<DataGridView>(form, "EmployeeGV");
                                var add = Require<AntdUI.Button>(form, "button4");
                                var cancel = Require<AntdUI.Button>(form, "button2");
                                var name2 = Require<TextBox>(form, "tb2");
                                // One condition covers title text, form and name direction, both
                                // grid scrollbars, at least two sample rows, a disabled Add, 44 px
                                // minimum action height, theme colours and the content/footer
                                // seam.
                                if (form.Text != (english ? "Employees" : "الموظفون") ||
                                    title.Text != (english ? "Employees" : "الموظفون") ||
                                    form.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes) ||
                                    name2.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes) ||
                                    table.ScrollBars != ScrollBars.Both ||
                                    table.Rows.Count < 2 ||
                                    add.Enabled ||
                                    add.Height < 44 ||
                                    cancel.Height < 44 ||
                                    header.BackColor != UiTheme.Background ||
                                    title.ForeColor != UiTheme.Text ||
                                    content.Bottom != footer.Top ||
                                    footer.BackColor != UiTheme.Background)
                                    throw new InvalidOperationException("Employee bilingual preview is inconsistent at " + size + " in " + themeMode + ": formDirection=" + form.RightToLeft + ", nameDirection=" + name2.RightToLeft + ", gridDirection=" + table.RightToLeft + ", scrollBars=" + table.ScrollBars + ", rows=" + table.Rows.Count + ", add=" + add.Bounds + "/" + add.Enabled + ", close=" + cancel.Bounds + ", content=" + content.Bounds + ", footer=" + footer.Bounds + ", header=" + header.BackColor + ", title=" + title.ForeColor + ".");
                                // EmployeeId must be the first displayed column and PasswordStatus
                                // the last, whatever the language. Header and cell alignment
                                // follow the reading direction.
                                var columnFirstIndex = 0; var columnLastIndex = table.Columns.Count - 1;
                                if (table.Columns["EmployeeId"].DisplayIndex != columnFirstIndex || table.Columns["PasswordStatus"].DisplayIndex != columnLastIndex ||
                                    table.Columns["EmployeeId"].HeaderCell.Style.Alignment != (english ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight) ||
                                    table.Columns["UserName"].DefaultCellStyle.Alignment != (english ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight) ||
                                    table.Columns["PasswordStatus"].HeaderText != (english ? "Password status" : "حالة كلمة المرور"))
                                    throw new InvalidOperationException("Employee grid did not follow the physical reading order at " + size + " in " + themeMode + ": employeeIdIndex=" + table.Columns["EmployeeId"].DisplayIndex + "/" + columnFirstIndex + ", passwordIndex=" + table.Columns["PasswordStatus"].DisplayIndex + "/" + columnLastIndex + ", headerAlignment=" + table.Columns["EmployeeId"].HeaderCell.Style.Alignment + ", userAlignment=" + table.Columns["UserName"].DefaultCellStyle.Alignment + ", passwordHeader=" + table.Columns["PasswordStatus"].HeaderText + ".");
                                // In English, Add must sit left of Cancel. In Arabic, Add's right
                                // edge must lie beyond Cancel's, so actions start from the reading
                                // edge.
                                if (english ? add.Left >= cancel.Left : add.Right <= cancel.Right)
                                    throw new InvalidOperationException("Employee actions do not start from the reading edge at " + size + " in " + themeMode + ".");
                                var editorCard = Require<AntdUI.Panel>(form, "employeeEditorCard");
                                if (form.MinimumSize != new Size(760, 640) || form.AutoScaleMode != AutoScaleMode.Dpi || editorCard.Shadow != 0 || editorCard.Radius != 12 || editorCard.Back != UiTheme.Surface)
                                    throw new InvalidOperationException("Employee editor card or stable minimum size regressed.");
                                foreach (var frameName in new[] { "employeeNameFrame", "employeePasswordFrame" })
                                {
                                    var frame = Require<AntdUI.Panel>(form, frameName); var fieldHost = frame.Controls.OfType<TextBox>().Single();
                                    // Each native TextBox frame is 44 px tall and carries the
                                    // shared marker tag. Its radius comes from ActionRadius(44).
                                    // The inner box has no region and no border, so the frame
                                    // draws the only border.
                                    if (frame.Height != 44 || frame.Tag != DesktopComponents.NativeTextFrameMarker || frame.Radius != DesktopDesignTokens.ActionRadius(frame.Height) || fieldHost.Region != null || fieldHost.BorderStyle != BorderStyle.None)
                                        throw new InvalidOperationException("Employee native field lost its shared single-border frame.");
                                    RequireInside(frame, fieldHost, "Employee centered native field");
                                    RequireInside(editorCard, frame, "Employee field within card");
                                }
                                // The AntdUI fields share the 44 px height with the framed native
                                // fields and must lie inside the editor card.
                                foreach (var name in new[] { "tb1", "tb3", "tb4", "tb5", "roleCombo" })
                                {
                                    var field = Require<Control>(form, name); RequireInside(editorCard, field, "Employee AntdUI field within card");
                                    if (field.Height != 44) throw new InvalidOperationException("Employee field heights must be consistent.");
                                }
                                // A password and a selection of 3 characters starting at index 2
                                // are set first. The private LayoutResponsiveScreen is then called
                                // and direction is reapplied, to prove relayout keeps text,
                                // selection and masking.
                                var password = Require<TextBox>(form, "tb6"); password.Text = "qa-only-3";
                                name2.Text = "محمد أحمد — Admin"; name2.Select(2, 3);
                                typeof(Agent).GetMethod("LayoutResponsiveScreen", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                                UiDirection.Apply(form, english);
                                if (password.PasswordChar != '*' || password.RightToLeft != RightToLeft.No || password.Text != "qa-only-3" || name2.Text != "محمد أحمد — Admin" || name2.SelectionStart != 2 || name2.SelectionLength != 3)
                                    throw new InvalidOperationException("Employee resize changed password masking, input text or selection.");
                                foreach (var labelName in new[] { "label9", "roleLabel" })
                                {
                                    var label = Require<Label>(form, labelName);
                                    // The caption is measured with word wrap at the label's
                                    // current width. The label must be at least that tall, so
                                    // wrapped Arabic or English captions are not cut off.
                                    var measuredCaption = TextRenderer.MeasureText(label.Text, label.Font, new Size(label.Width, 1000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                                    if (label.Height < measuredCaption.Height) throw new InvalidOperationException("Employee field caption clips in a narrow editor.");
                                }
                                // The shared grid styling must keep the grid direction and leave
                                // the first row's phone value as stored.
                                UiTheme.ApplyDataGridQuality(table, "لا توجد بيانات حالياً"); Application.DoEvents();
                                if (table.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes) || Convert.ToString(table.Rows[0].Cells["Phone"].Value) != "+967 700 000 001")
                                    throw new InvalidOperationException("Employee shared grid formatting changed direction or phone data.");
                                foreach (DataGridViewColumn column in table.Columns)
                                {
                                    var fmt = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
                                    // Wrap width is the column width minus 16, floored at 30. A
                                    // 120 px column wraps at 104 and a 40 px column at 30. A
                                    // caption measuring 34 px tall needs a header height of at
                                    // least 46.
                                    var measured = TextRenderer.MeasureText(
                                        column.HeaderText,
                                        table.ColumnHeadersDefaultCellStyle.Font ?? table.Font,
                                        new Size(Math.Max(30, column.Width - 16), 1000), fmt);
                                    var minimum = measured.Height + 12;
                                    if (table.ColumnHeadersHeight < minimum)
                                        throw new InvalidOperationException("Employee column caption clips: " + column.Name);
                                }
                                // All five actions must keep the 1 px Primary outline and an
                                // accessible name, and lie fully inside the footer's client
                                // rectangle.
                                foreach (var button in new[] { add, Require<AntdUI.Button>(form,"button3"), Require<AntdUI.Button>(form,"button1"), Require<AntdUI.Button>(form,"button5"), cancel })
                                {
                                    if (button.BorderWidth != 1f || !Equals(button.DefaultBorderColor, UiTheme.Primary) || string.IsNullOrWhiteSpace(button.AccessibleName) || !footer.ClientRectangle.Contains(button.Bounds))
                                        throw new InvalidOperationException("Employee action lost its shared outlined treatment: " + button.Name);
                                }
                                name2.Clear(); password.Clear();
                            }
                        }
                    }
                }
            }
            finally
            {
                // Reapplying after restoring makes shared theme state match the user's setting
                // again.
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (var owner = new Form()) UiTheme.Apply(owner);
            }
        }

        /// <summary>
        /// Checks that the 80 px ribbon spans the client width and that label1 is hidden. The
        /// workspace title must sit inside the ribbon with the localized text. Exactly two labels
        /// may be visible, and the subtitle (with text) and icon must be found through
        /// ScreenChrome.
        /// </summary>
        private static void VerifyEmployeeHeader(Agent form, Size size)
        {
            var ribbon = Require<System.Windows.Forms.Panel>(form, "panel1");
            var title = Require<System.Windows.Forms.Label>(form, "label1");
            var workspace = Require<System.Windows.Forms.Label>(form, "label2");
            if (ribbon.Width != form.ClientSize.Width || ribbon.Height != 80 || title.Visible || workspace.Left < 0 || workspace.Right > ribbon.ClientSize.Width || workspace.Text != UiLanguageCatalog.GetDisplayText("الموظفون") || ribbon.Controls.OfType<Label>().Count(label => label.Visible) != 2 || ScreenChrome.SubtitleOf(ribbon) == null || string.IsNullOrWhiteSpace(ScreenChrome.SubtitleOf(ribbon).Text) || ScreenChrome.IconOf(ribbon) == null)
                throw new InvalidOperationException("Employee header is clipped or no longer spans the window at " + size + ".");
        }

        /// <summary>
        /// Writes four compact and four wide manufacturer previews, one per theme and language.
        /// Names follow the pattern "manufacturer-compact-arabic-light".
        /// </summary>
        public static void SaveManufacturerPreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            var original = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        // The theme is set and applied before each form is built, so each preview
                        // is constructed under the theme it is named after.
                        Properties.Setings.Default.ThemeMode = theme;
                        using (var owner = new Form()) UiTheme.Apply(owner);

                        // Each size gets a freshly constructed form. The compact render therefore
                        // cannot leave layout state behind for the wide one.
                        using (var compact = new Manufacturer(true, english, null, true, null, null))
                        {
                            SavePreview(compact, new Size(960, 640), directory, "manufacturer-compact-" + (english ? "english-" : "arabic-") + theme.ToLowerInvariant());
                        }
                        using (var wide = new Manufacturer(true, english, null, true, null, null))
                        {
                            SavePreview(wide, new Size(1366, 768), directory, "manufacturer-wide-" + (english ? "english-" : "arabic-") + theme.ToLowerInvariant());
                        }
                    }
                }
            }
            finally
            {
                // Only the stored setting is put back here.
                Properties.Setings.Default.ThemeMode = original;
            }
        }

        /// <summary>
        /// Same loop as the manufacturer previews: eight Medicine renders named
        /// "medicine-compact-english-dark" and so on.
        /// </summary>
        public static void SaveMedicinePreviews(string directory)
        {
            Directory.CreateDirectory(directory);
            var original = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        using (var owner = new Form()) UiTheme.Apply(owner);

                        using (var compact = new Medicine(true, english, null, null, null, null))
                        {
                            SavePreview(compact, new Size(960, 640), directory, "medicine-compact-" + (english ? "english-" : "arabic-") + theme.ToLowerInvariant());
                        }
                        using (var wide = new Medicine(true, english, null, null, null, null))
                        {
                            SavePreview(wide, new Size(1366, 768), directory, "medicine-wide-" + (english ? "english-" : "arabic-") + theme.ToLowerInvariant());
                        }
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = original;
            }
        }

        /// <summary>
        /// Renders 2 themes × 2 languages × 2 sizes = 8 billing images. With barcodeIssue set, each
        /// render also shows a duplicate-barcode status message and must prove it is unclipped. The
        /// file prefix becomes "billing-barcode-".
        /// </summary>
        public static void SaveBillingReadPreviews(string directory, bool barcodeIssue = false)
        {
            Directory.CreateDirectory(directory);
            var original = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    foreach (var size in new[] { new Size(960, 640), new Size(1366, 768) })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        using (var form = new NonActivatingBillingReadPreview(english))
                        {
                            form.ShowInTaskbar = false;
                            form.StartPosition = FormStartPosition.Manual;
                            form.Location = new Point(-20000, -20000);
                            form.Show();
                            form.WindowState = FormWindowState.Normal;
                            // Prepare and RefreshLayout run twice with DoEvents between them. The
                            // second pass lays out again after queued messages from the first have
                            // been handled.
                            Prepare(form, size);
                            CommerceWorkspaceTheme.RefreshLayout(form);
                            Application.DoEvents();
                            Prepare(form, size);
                            CommerceWorkspaceTheme.RefreshLayout(form);

                            if (barcodeIssue)
                            {
                                var status = Require<Label>(form, "lblStockStatus");
                                // Arabic uses the literal message. English passes the same message
                                // through UiLanguageCatalog.Translate.
                                UiTheme.SetStatus(status, english ? UiLanguageCatalog.Translate("الباركود مكرر. اختر الصنف بالاسم أو صححه في إدارة الأدوية.") : "الباركود مكرر. اختر الصنف بالاسم أو صححه في إدارة الأدوية.", false);
                                // The text is measured on one line with no padding. It must fit
                                // the label in both width and height, and the label must lie
                                // inside its parent's client area.
                                var native = TextRenderer.MeasureText(status.Text, status.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                                Console.WriteLine("Barcode status text=" + native + " available=" + status.Size + " visible=" + status.Visible + "");
                                if (!status.Visible || native.Width > status.Width || native.Height > status.Height || !status.Parent.ClientRectangle.Contains(status.Bounds))
                                    throw new Exception("Barcode recovery message is hidden or clipped at supported POS size.");
                            }
                            Console.WriteLine("POS render requested=" + size + " actualClient=" + form.ClientSize + " minimum=" + form.MinimumSize + " dpi=" + ControlDpi.Of(form) + "");
                            // At 96 DPI a minimum height above 700 px is rejected, since it means
                            // font autoscaling has outgrown the compact 960x640 size.
                            if (ControlDpi.Of(form) == 96 && form.MinimumSize.Height > 700)
                                throw new Exception("POS font autoscale inflates minimum height beyond the supported compact screen.");
                            using (var bitmap = new Bitmap(form.Width, form.Height))
                            {
                                form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                                var palette = new System.Collections.Generic.HashSet<int>();
                                // The bitmap is sampled every 10 px, skipping 30 px margins and
                                // the top 50 px. For a bitmap 960 px wide, x runs 30 to 920, which
                                // is 90 samples per row.
                                for (int y = 50; y < bitmap.Height - 30; y += 10)
                                for (int x = 30; x < bitmap.Width - 30; x += 10) palette.Add(bitmap.GetPixel(x, y).ToArgb());
                                // Fewer than 8 distinct sampled colours is treated as a blank
                                // render, and nothing is saved.
                                if (palette.Count < 8) throw new Exception("POS preview is blank; render is not accepted.");
                                // Names look like "billing-compact-english-dark.png". Width 960
                                // maps to compact and any other width to wide.
                                bitmap.Save(Path.Combine(directory, (barcodeIssue ? "billing-barcode-" : "billing-") + (size.Width == 960 ? "compact" : "wide") + "-" + (english ? "english" : "arabic") + "-" + theme.ToLowerInvariant() + ".png"));
                            }
                            form.Close();
                        }
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = original;
            }
            // The summary line is printed only after all eight renders passed and the theme was
            // restored.
            Console.WriteLine("PASS eight POS preview renders" + (barcodeIssue ? " with visible, unclipped barcode recovery status" : " with outlined refresh") + "; mock data/currency, no invoice commit or native interaction.");
        }
    }
}
