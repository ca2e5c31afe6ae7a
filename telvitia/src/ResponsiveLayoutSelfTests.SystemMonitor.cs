/*
 * Runs three self-checks on the report column dialog, the report template name dialog and
 * SystemMonitorForm, under the Light and Dark theme settings and in English and Arabic. Each check
 * throws InvalidOperationException with diagnostic text at the first layout, colour, direction or
 * accessibility condition that fails. Each routine saves Properties.Setings.Default.ThemeMode,
 * changes it on every pass and restores it in a finally block, then re-applies the theme through a
 * throwaway Form. Windows are kept off the taskbar and out of sight, resized through Prepare to
 * several sizes, and their controls are looked up by name. VerifySystemMonitorLayoutAndTheme
 * starts by calling VerifySystemMonitorReloadPresentation, so any failure there ends the whole
 * monitor check. Reflection reaches non-public members of SystemMonitorForm.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks ReportColumnLayoutDialog and ReportTemplateNameDialog in both theme modes. For
        /// each mode it checks the footer and action layout at several sizes, then switches the
        /// presentation to English and back to Arabic and checks direction, titles, accessible
        /// names and status text each time.
        /// </summary>
        private static void VerifyReportSupportDialogsLayout()
        {
            // The current theme mode is saved before the loop so the finally block can put it
            // back, whichever check throws.
            string previousTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string themeMode in new[] { "Light", "Dark" })
                {
                    // The setting is changed first. The theme is then applied once through a
                    // parent form that is disposed at once, before any dialog of this pass is
                    // built, so the colours checked below belong to this mode.
                    Properties.Setings.Default.ThemeMode = themeMode;
                    using (var parent = new Form())
                    {
                        UiTheme.Apply(parent);
                    }

                    // Four columns, with Notes hidden. The check at the first resize expects four
                    // list items and exactly three checked, which matches the three columns whose
                    // Visible is true.
                    DataGridViewColumn[] columns = new DataGridViewColumn[]
                    {
                        new DataGridViewTextBoxColumn
                        {
                            Name = "Medicine",
                            HeaderText = "الصنف",
                            Visible = true
                        },
                        new DataGridViewTextBoxColumn
                        {
                            Name = "Quantity",
                            HeaderText = "الكمية",
                            Visible = true
                        },
                        new DataGridViewTextBoxColumn
                        {
                            Name = "Total",
                            HeaderText = "الإجمالي",
                            Visible = true
                        },
                        new DataGridViewTextBoxColumn
                        {
                            Name = "Notes",
                            HeaderText = "الملاحظات",
                            Visible = false
                        }
                    };

                    // This instance is the one that gets shown and resized. It is built without
                    // the second argument and is later switched between languages through
                    // ApplyPresentation.
                    using (var dialog = new ReportColumnLayoutDialog(columns))
                    {
                        // Keeping the dialog off the taskbar and placing it at (-20000, -20000)
                        // lets Show create and lay out a real window without it appearing on the
                        // visible desktop.
                        dialog.ShowInTaskbar = false;
                        dialog.StartPosition = FormStartPosition.Manual;
                        dialog.Location = new Point(-20000, -20000);
                        // A second dialog is built with the true argument and is never shown. It
                        // only confirms that English initialization gives an unmirrored window
                        // straight from the constructor, before any ApplyPresentation call.
                        using (var englishInitialization = new ReportColumnLayoutDialog(columns, true))
                        {
                            if (englishInitialization.RightToLeft != RightToLeft.No ||
                                englishInitialization.RightToLeftLayout)
                            {
                                throw new InvalidOperationException(
                                    "Report column dialog starts with a mirrored native window in English.");
                            }
                        }
                        // The dialog is shown before the size loop, so the layout checks run
                        // against a window that has been created.
                        dialog.Show();
                        // Three client sizes, from the compact 450x410 up to 760x620, each checked
                        // in turn.
                        Size[] sizes = new[]
                        {
                            new Size(450, 410),
                            new Size(560, 500),
                            new Size(760, 620)
                        };
                        foreach (Size size in sizes)
                        {
                            Prepare(dialog, size);
                            var columnsList = Require<CheckedListBox>(dialog, "reportColumns");
                            var columnsBody = Require<AntdUI.Panel>(dialog, "reportColumnsBody");
                            var moveActions = Require<FlowLayoutPanel>(dialog, "reportColumnMoveActions");
                            var footer = Require<FlowLayoutPanel>(dialog, "reportColumnActions");
                            // The conditions are: every column is listed with the visible ones
                            // checked; theme colours are on the list, move actions and footer; the
                            // footer sits flush with the client bottom; the body ends at or above
                            // the footer's top; the footer shows no horizontal scroll bar; both
                            // footer buttons lie inside the footer; and the move button is at
                            // least 44 pixels tall.
                            if (columnsList.Items.Count != 4 ||
                                columnsList.CheckedItems.Count != 3 ||
                                columnsList.BackColor != UiTheme.Surface ||
                                columnsList.ForeColor != UiTheme.Text ||
                                moveActions.BackColor != UiTheme.Surface ||
                                footer.BackColor != UiTheme.Background ||
                                footer.Bottom != dialog.ClientSize.Height ||
                                columnsBody.Bottom > footer.Top ||
                                footer.HorizontalScroll.Visible ||
                                !footer.ClientRectangle.Contains(Require<AntdUI.Button>(dialog, "applyReportColumns").Bounds) ||
                                !footer.ClientRectangle.Contains(Require<AntdUI.Button>(dialog, "cancelReportColumns").Bounds) ||
                                Require<AntdUI.Button>(dialog, "moveReportColumnUp").Height < 44)
                            {
                                // The message carries the measured counts, bounds and scroll
                                // state, so a failure at one size and theme can be diagnosed
                                // without rerunning.
                                throw new InvalidOperationException(
                                    "Report column dialog is clipped at " + size +
                                    " in " + themeMode + ". items=" + columnsList.Items.Count +
                                    ", checked=" + columnsList.CheckedItems.Count +
                                    ", footer=" + footer.Bounds +
                                    ", bodyClient=" + columnsBody.ClientRectangle +
                                    ", scroll=" + footer.HorizontalScroll.Visible +
                                    ", apply=" + Require<AntdUI.Button>(dialog, "applyReportColumns").Bounds +
                                    ", cancel=" + Require<AntdUI.Button>(dialog, "cancelReportColumns").Bounds +
                                    ", moveHeight=" + Require<AntdUI.Button>(dialog, "moveReportColumnUp").Height + ".");
                            }
                        }
                        // Switches the shown dialog to English. The layout is then prepared again
                        // at the smallest size, where reordering and clipping are most likely.
                        dialog.ApplyPresentation(true);
                        Prepare(dialog, new Size(450, 410));
                        FlowLayoutPanel englishFooter = Require<FlowLayoutPanel>(dialog, "reportColumnActions");
                        // English requires no mirroring, the English title, a left-to-right
                        // footer, English accessible names on the move and apply buttons, and the
                        // title text in the first status strip item.
                        if (dialog.RightToLeft != RightToLeft.No ||
                            dialog.RightToLeftLayout ||
                            dialog.Text != "Customize report columns" ||
                            englishFooter.FlowDirection != FlowDirection.LeftToRight ||
                            Require<AntdUI.Button>(dialog, "moveReportColumnUp").AccessibleName !=
                                "Move the selected column up" ||
                            Require<AntdUI.Button>(dialog, "applyReportColumns").AccessibleName !=
                                "Apply report column customization" ||
                            !Require<StatusStrip>(dialog, "__UiStatusStrip").Items[0].Text.Contains("Customize report columns"))
                        {
                            throw new InvalidOperationException(
                                "Report column dialog English direction or accessibility is inconsistent.");
                        }
                        // Switching back to Arabic must restore mirroring, a right-to-left footer,
                        // the Arabic cancel accessible name and the Arabic status text. This shows
                        // that the switch works both ways on the same instance.
                        dialog.ApplyPresentation(false);
                        if (dialog.RightToLeft != RightToLeft.Yes ||
                            !dialog.RightToLeftLayout ||
                            Require<FlowLayoutPanel>(dialog, "reportColumnActions").FlowDirection != FlowDirection.RightToLeft ||
                            Require<AntdUI.Button>(dialog, "cancelReportColumns").AccessibleName != "إلغاء تخصيص أعمدة التقرير" ||
                            !Require<StatusStrip>(dialog, "__UiStatusStrip").Items[0].Text.Contains("تخصيص أعمدة التقرير"))
                        {
                            throw new InvalidOperationException(
                                "Report column dialog did not restore Arabic direction.");
                        }
                    }

                    // The template dialog is opened with an initial Arabic name and placed
                    // off-screen in the same way as the column dialog.
                    using (var dialog = new ReportTemplateNameDialog("المبيعات اليومية"))
                    {
                        dialog.ShowInTaskbar = false;
                        dialog.StartPosition = FormStartPosition.Manual;
                        dialog.Location = new Point(-20000, -20000);
                        dialog.Show();
                        // MinimumSize is a window size, so the non-client border is subtracted to
                        // get the smallest client size. For example, if Width is 500 and
                        // ClientSize.Width is 484, the border is 16, and a minimum width of 400
                        // becomes a client width of 384.
                        Size minimumSize = new Size(
                            dialog.MinimumSize.Width - (dialog.Width - dialog.ClientSize.Width),
                            dialog.MinimumSize.Height - (dialog.Height - dialog.ClientSize.Height));
                        // The sizes are the smallest allowed client size, a 460-pixel width at
                        // that same height, and a roomier 620x320.
                        Size[] sizes = new[]
                        {
                            minimumSize,
                            new Size(460, minimumSize.Height),
                            new Size(620, 320)
                        };
                        foreach (Size size in sizes)
                        {
                            Prepare(dialog, size);
                            FlowLayoutPanel footer = Require<FlowLayoutPanel>(dialog, "reportTemplateActions");
                            // Find is used instead of Require for the two buttons, so that when
                            // either is missing the message can list every footer control with its
                            // name and type.
                            AntdUI.Button save = Find<AntdUI.Button>(dialog, "saveReportTemplate");
                            AntdUI.Button cancel = Find<AntdUI.Button>(dialog, "cancelReportTemplate");
                            if (save == null || cancel == null)
                            {
                                throw new InvalidOperationException(
                                    "Report template actions are missing after resize. Footer controls=" +
                                    string.Join(",", footer.Controls.Cast<Control>()
                                        .Select(control => control.Name + ":" + control.GetType().FullName)));
                            }
                            // The footer must use the surface colour, show no horizontal scroll
                            // bar and fully contain both buttons, and the name box must stay at
                            // least 240 pixels wide at every size.
                            if (footer.BackColor != UiTheme.Surface ||
                                footer.HorizontalScroll.Visible ||
                                !footer.ClientRectangle.Contains(save.Bounds) ||
                                !footer.ClientRectangle.Contains(cancel.Bounds) ||
                                Require<TextBox>(dialog, "reportTemplateName").Width < 240)
                            {
                                throw new InvalidOperationException(
                                    "Report template dialog is clipped at " + size +
                                    " in " + themeMode + ".");
                            }
                        }
                        // A mixed Arabic, Latin and digit name is typed before the language
                        // switch, so the checks can confirm that switching presentation leaves
                        // user input exactly as entered.
                        Require<TextBox>(dialog, "reportTemplateName").Text = "قالب Daily 500";
                        dialog.ApplyPresentation(true);
                        Prepare(dialog, minimumSize);
                        // In English the entered text must be unchanged and left aligned, the
                        // footer must flow left to right, and the title, save button name and
                        // status text must be English.
                        if (dialog.RightToLeft != RightToLeft.No ||
                            dialog.RightToLeftLayout ||
                            dialog.Text != "Save report template" ||
                            Require<TextBox>(dialog, "reportTemplateName").Text != "قالب Daily 500" ||
                            Require<TextBox>(dialog, "reportTemplateName").TextAlign != HorizontalAlignment.Left ||
                            Require<FlowLayoutPanel>(dialog, "reportTemplateActions").FlowDirection != FlowDirection.LeftToRight ||
                            Require<AntdUI.Button>(dialog, "saveReportTemplate").AccessibleName != "Save report template" ||
                            !Require<StatusStrip>(dialog, "__UiStatusStrip").Items[0].Text.Contains("Save report template"))
                        {
                            throw new InvalidOperationException(
                                "Report template English presentation changed the entered name or direction.");
                        }
                        dialog.ApplyPresentation(false);
                        // After returning to Arabic, the name box itself must be right to left
                        // while TextAlign stays Left, as in English. The entered text must still
                        // be unchanged and the footer must flow right to left.
                        if (dialog.RightToLeft != RightToLeft.Yes ||
                            !dialog.RightToLeftLayout ||
                            Require<TextBox>(dialog, "reportTemplateName").Text != "قالب Daily 500" ||
                            Require<TextBox>(dialog, "reportTemplateName").RightToLeft != RightToLeft.Yes ||
                            Require<TextBox>(dialog, "reportTemplateName").TextAlign != HorizontalAlignment.Left ||
                            Require<FlowLayoutPanel>(dialog, "reportTemplateActions").FlowDirection != FlowDirection.RightToLeft ||
                            !Require<StatusStrip>(dialog, "__UiStatusStrip").Items[0].Text.Contains("حفظ قالب التقرير"))
                        {
                            throw new InvalidOperationException(
                                "Report template dialog did not restore Arabic direction.");
                        }
                    }
                }
            }
            finally
            {
                // Restores the saved theme mode and re-applies it through a disposable form, so
                // later checks start from the theme that was active before this routine.
                Properties.Setings.Default.ThemeMode = previousTheme;
                using (var parent = new Form())
                {
                    UiTheme.Apply(parent);
                }
            }
        }
        /// <summary>
        /// Runs SystemMonitorForm through all four combinations of theme mode and language. It
        /// checks accessible page navigation, Ctrl+Tab wrapping, grid localization after a data
        /// reload, card styling, and responsive navigation and grid sizing.
        /// </summary>
        private static void VerifySystemMonitorReloadPresentation()
        {
            string previousTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                // Two theme modes times two languages gives four passes, each with a new form.
                foreach (string themeMode in new[] { "Light", "Dark" })
                    foreach (bool isEnglish in new[] { true, false })
                    {
                        // Here the form is built before the theme mode is set, and the theme is
                        // applied directly to the form. This differs from the dialog check, which
                        // applies the theme through a separate parent first.
                        using (var form = new SystemMonitorForm(true))
                        {
                            Properties.Setings.Default.ThemeMode = themeMode;
                            UiTheme.Apply(form);
                            form.ApplyPresentation(isEnglish);
                            form.ShowInTaskbar = false;
                            form.StartPosition = FormStartPosition.Manual;
                            // The form sits at an on-screen location but is fully transparent and
                            // minimized, so Show creates the window without it being seen.
                            form.Location = new Point(8, 8);
                            form.Opacity = 0D;
                            form.WindowState = FormWindowState.Minimized;
                            form.Show();
                            Prepare(form, new Size(760, 540));
                            var tabs = Require<TabControl>(form, "tabs");
                            var navigation = Require<FlowLayoutPanel>(form, "monitorNavigation");
                            // Each of the three page buttons, named monitorPageTab0 to
                            // monitorPageTab2, must report the PageTab role and be a tab stop.
                            // Triggering its accessibility default action must select the matching
                            // tab, the button's accessible name must equal that tab's text, and
                            // its description must mark it as the current tab in the active
                            // language.
                            for (int index = 0; index < 3; index++)
                            {
                                var item = Require<AntdUI.Button>(form, "monitorPageTab" + index);
                                if (item.AccessibilityObject.Role != AccessibleRole.PageTab ||
                                    !item.TabStop)
                                {
                                    throw new InvalidOperationException(
                                        "Monitor navigation must expose focusable page actions.");
                                }
                                item.AccessibilityObject.DoDefaultAction();
                                if (tabs.SelectedIndex != index ||
                                    item.AccessibleName != tabs.TabPages[index].Text ||
                                    !item.AccessibleDescription.Contains(isEnglish ? "Current tab" : "التبويب الحالي"))
                                {
                                    throw new InvalidOperationException(
                                        "Monitor accessible navigation selected the wrong page.");
                                }
                            }
                            // A message with code 0 and the form's handle is paired with the
                            // Ctrl+Tab key data. These are the two arguments passed to the
                            // non-public ProcessCmdKey through reflection.
                            object[] wrapMessage = new object[]
                            {
                                Message.Create(form.Handle, 0, IntPtr.Zero, IntPtr.Zero),
                                Keys.Tab | Keys.Control
                            };
                            var process = typeof(SystemMonitorForm).GetMethod(
                                "ProcessCmdKey",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            // The loop above ends with page 2 selected, so Ctrl+Tab must report
                            // the key as handled by returning true and wrap from page 2 to page 0.
                            if (!(bool)process.Invoke(form, wrapMessage) || tabs.SelectedIndex != 0)
                            {
                                throw new InvalidOperationException(
                                    "Monitor Ctrl+Tab must wrap to the first page.");
                            }
                            // Starting now from page 0, Ctrl+Shift+Tab must wrap backwards to page
                            // 2, the last page.
                            wrapMessage[1] = Keys.Tab | Keys.Shift | Keys.Control;
                            if (!(bool)process.Invoke(form, wrapMessage) || tabs.SelectedIndex != 2)
                            {
                                throw new InvalidOperationException(
                                    "Monitor Ctrl+Shift+Tab must wrap to the last page.");
                            }
                            // gridNames and localizers are parallel arrays. The grid at each index
                            // is paired with the non-public method that localizes it.
                            string[] gridNames = new[] { "alertsGrid", "auditGrid", "inventoryGrid" };
                            string[] localizers = new[]
                            {
                                "LocalizeAlertsGrid", "LocalizeAuditGrid", "LocalizeInventoryGrid"
                            };
                            for (int index = 0; index < gridNames.Length; index++)
                            {
                                // The tab that holds the grid is selected before its data is
                                // replaced.
                                tabs.SelectedIndex = index;
                                var grid = Require<DataGridView>(form, gridNames[index]);
                                // For index 0 the table has a string Type column and a Medicine
                                // column. For indexes 1 and 2 it has a DateTime Time column
                                // followed by Action or Direction. Each table gets one row whose
                                // second cell is the same mixed-script text.
                                var table = new DataTable();
                                table.Columns.Add(index == 0 ? "Type" : "Time",
                                    index == 0 ? typeof(string) : typeof(DateTime));
                                table.Columns.Add(index == 0 ? "Medicine" :
                                    index == 1 ? "Action" : "Direction", typeof(string));
                                table.Rows.Add(index == 0 ? "Critical" : (object)DateTime.Today,
                                    "باراسيتامول 500 mg");
                                grid.DataSource = table;
                                // The localizer is invoked with no arguments after the new
                                // DataSource is bound, to reproduce a reload followed by
                                // relocalization.
                                typeof(SystemMonitorForm).GetMethod(
                                    localizers[index],
                                    System.Reflection.BindingFlags.Instance |
                                    System.Reflection.BindingFlags.NonPublic).Invoke(form, null);
                                // The first column is moved to display position 1 before the
                                // shared grid styling is applied. The check below then confirms
                                // that the styling and localization keep this order.
                                grid.Columns[0].DisplayIndex = 1;
                                UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
                                // Pending window messages are processed so that the grid's layout
                                // and binding are complete before it is inspected.
                                Application.DoEvents();
                                // The grid's direction must match the language, the first header
                                // must be Type or Time in the active language, the moved column
                                // must still be at display index 1, and the mixed text must come
                                // back character for character.
                                if (grid.RightToLeft != (isEnglish ? RightToLeft.No : RightToLeft.Yes) ||
                                    grid.Columns[0].HeaderText != (index == 0 ?
                                        (isEnglish ? "Type" : "النوع") :
                                        (isEnglish ? "Time" : "الوقت")) ||
                                    grid.Columns[0].DisplayIndex != 1 ||
                                    (string)grid.Rows[0].Cells[1].Value != "باراسيتامول 500 mg")
                                {
                                    throw new InvalidOperationException(
                                        "Monitor reload lost language, column order, or exact mixed text: " + gridNames[index]);
                                }
                                // The grid's parent must be an AntdUI.Panel with a radius of 12
                                // and no shadow. The card found here is then used for the viewport
                                // check at each size.
                                var card = grid.Parent as AntdUI.Panel;
                                if (card == null || card.Radius != 12 || card.Shadow != 0)
                                    throw new InvalidOperationException(
                                        "Monitor data must use the shared AntdUI card.");
                                // Each grid is checked at three sizes, from just under 760x540 up
                                // to 1366x768.
                                foreach (Size size in new[] {
                                    new Size(744, 501), new Size(960, 640), new Size(1366, 768)
                                })
                                {
                                    Prepare(form, size);
                                    Application.DoEvents();
                                    // The foreach casts every navigation child to AntdUI.Button.
                                    // Each must lie inside the panel, be at least 44 pixels tall,
                                    // and be at least 24 pixels wider than its measured text.
                                    foreach (AntdUI.Button button in navigation.Controls)
                                    {
                                        if (!navigation.ClientRectangle.Contains(button.Bounds) ||
                                            button.Height < 44 ||
                                            button.Width < TextRenderer.MeasureText(button.Text, button.Font).Width + 24)
                                        {
                                            throw new InvalidOperationException(
                                                "Monitor navigation text or hit area is clipped.");
                                        }
                                    }
                                    var alertsTab = Require<AntdUI.Button>(form, "monitorPageTab0");
                                    var auditTab = Require<AntdUI.Button>(form, "monitorPageTab1");
                                    // In English the alerts tab must sit left of the audit tab,
                                    // and in Arabic right of it. An equal Left fails in both
                                    // languages.
                                    if (isEnglish
                                            ? alertsTab.Left >= auditTab.Left
                                            : alertsTab.Left <= auditTab.Left)
                                    {
                                        throw new InvalidOperationException(
                                            "Monitor navigation starts on the wrong language edge.");
                                    }
                                    // The grid is scrollable; it only needs sufficient visible
                                    // height, while its data card must remain fully visible at
                                    // each responsive width.
                                    if (grid.Height < 120 ||
                                        !card.ClientRectangle.Contains(grid.Bounds))
                                    {
                                        throw new InvalidOperationException(
                                            "Monitor data viewport is clipped: " + gridNames[index] +
                                            " at " + size + "; grid=" + grid.Bounds +
                                            "; card=" + card.ClientRectangle);
                                    }
                                }
                            }
                            // Clicking refresh on a form built with the true argument must leave
                            // the summary showing the preview text in the active language.
                            Require<AntdUI.Button>(form, "refreshButton").PerformClick();
                            if (!Require<Label>(form, "summaryLabel").Text.Contains(isEnglish ? "Preview only" : "المعاينة"))
                                throw new InvalidOperationException(
                                    "Monitor reload preview must remain isolated.");
                        }
                    }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = previousTheme;
                using (var parent = new Form())
                    UiTheme.Apply(parent);
            }
        }
        /// <summary>
        /// Checks SystemMonitorForm's header, tabs and footer theming at three sizes in both theme
        /// modes. It then checks the preview refresh, the English and Arabic direction and headers,
        /// the failed-refresh labels, which must survive a language switch, and the window chrome.
        /// </summary>
        private static void VerifySystemMonitorLayoutAndTheme()
        {
            // The reload and presentation checks run first and use their own save and restore of
            // the theme mode.
            VerifySystemMonitorReloadPresentation();
            string previousTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string themeMode in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    // Unlike the reload check, the theme is applied through a parent form before
                    // the monitor form is built.
                    using (var parent = new Form())
                        UiTheme.Apply(parent);
                    using (var form = new SystemMonitorForm(true))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        foreach (Size size in new[] {
                            new Size(760, 540), new Size(980, 620), new Size(1366, 768) })
                        {
                            Prepare(form, size);
                            var header = Require<Panel>(form, "header");
                            var footer = Require<Panel>(form, "systemMonitorFooter");
                            var monitorTabs = Require<TabControl>(form, "tabs");
                            var refresh = Require<AntdUI.Button>(form, "refreshButton");
                            var close = Require<AntdUI.Button>(form, "closeButton");
                            var title = Require<Label>(header, "titleLabel");
                            var subtitle = Require<Label>(header, "subtitleLabel");
                            // The preview form must have no control named __UiStatusStrip at any
                            // size.
                            if (form.Controls.Find("__UiStatusStrip", true).Length != 0)
                            {
                                throw new InvalidOperationException(
                                    "System monitor preview shows runtime database readiness.");
                            }
                            int height = form.ClientSize.Height;
                            // The tabs must be owner-drawn with surface-coloured pages. The header
                            // must be themed and at most 110 pixels tall, with the subtitle inside
                            // it. The footer must sit flush at the client bottom below the tabs.
                            // Both buttons must belong to the footer, lie inside it without
                            // overlapping, be at least 44 pixels tall, and use the default type
                            // with a 1-pixel primary border on a surface background.
                            if (monitorTabs.DrawMode != TabDrawMode.OwnerDrawFixed ||
                                monitorTabs.TabPages.Cast<TabPage>().Any(page => page.BackColor != UiTheme.Surface) ||
                                header.BackColor != UiTheme.Background ||
                                header.Height > 110 ||
                                subtitle.Bottom > header.ClientSize.Height ||
                                title.ForeColor != UiTheme.Text ||
                                subtitle.ForeColor != UiTheme.MutedText ||
                                footer.Bottom != height ||
                                footer.BackColor != UiTheme.Background ||
                                monitorTabs.Bottom > footer.Top ||
                                refresh.Parent != footer ||
                                close.Parent != footer ||
                                refresh.Bounds.IntersectsWith(close.Bounds) ||
                                !footer.ClientRectangle.Contains(refresh.Bounds) ||
                                !footer.ClientRectangle.Contains(close.Bounds) ||
                                refresh.Height < 44 || close.Height < 44 ||
                                refresh.DefaultBorderColor != UiTheme.Primary ||
                                close.DefaultBorderColor != UiTheme.Primary ||
                                refresh.BorderWidth != 1F || close.BorderWidth != 1F ||
                                refresh.Type != AntdUI.TTypeMini.Default ||
                                close.Type != AntdUI.TTypeMini.Default ||
                                refresh.DefaultBack != UiTheme.Surface ||
                                close.DefaultBack != UiTheme.Surface)
                            {
                                throw new InvalidOperationException(
                                    "System monitor theme or footer actions are invalid at " +
                                    size + " in " + themeMode + ".");
                            }
                            // The expected order of refresh and close follows
                            // UiDirection.IsLeftToRight. Refresh must come first on the reading
                            // edge, so it is left of close when left to right and right of it
                            // otherwise.
                            if (UiDirection.IsLeftToRight
                                    ? refresh.Left >= close.Left
                                    : refresh.Left <= close.Left)
                            {
                                throw new InvalidOperationException(
                                    "System monitor actions are on the wrong reading edge at " + size + ".");
                            }
                        }
                        // No ApplyPresentation has been called yet on this form, and the summary
                        // is expected to contain the Arabic preview text after a refresh.
                        Require<AntdUI.Button>(form, "refreshButton").PerformClick();
                        if (!Require<Label>(form, "summaryLabel").Text.Contains("المعاينة"))
                        {
                            throw new InvalidOperationException(
                                "System monitor preview attempted a database read.");
                        }
                        // An audit table with Time and Action columns is bound before the English
                        // switch, so the Action header can be checked for localization in both
                        // directions.
                        var auditTable = new DataTable();
                        auditTable.Columns.Add("Time", typeof(DateTime));
                        auditTable.Columns.Add("Action", typeof(string));
                        Require<DataGridView>(form, "auditGrid").DataSource = auditTable;
                        form.ApplyPresentation(true);
                        Prepare(form, new Size(760, 540));
                        var tabs = Require<TabControl>(form, "tabs");
                        // In English, neither the form nor the tabs may be mirrored, no status
                        // strip may appear, and the form title, audit tab title, preview summary
                        // and Action header must be English. Refresh must be left of close.
                        if (form.RightToLeft != RightToLeft.No ||
                            form.RightToLeftLayout ||
                            tabs.RightToLeft != RightToLeft.No ||
                            tabs.RightToLeftLayout ||
                            form.Controls.Find("__UiStatusStrip", true).Length != 0 ||
                            form.Text != "System monitoring" ||
                            tabs.TabPages[1].Text != "Audit log" ||
                            !Require<Label>(form, "summaryLabel").Text.Contains("Preview only") ||
                            Require<DataGridView>(form, "auditGrid").Columns["Action"].HeaderText != "Action" ||
                            Require<AntdUI.Button>(form, "refreshButton").Left >=
                                Require<AntdUI.Button>(form, "closeButton").Left)
                        {
                            throw new InvalidOperationException(
                                "System monitor English direction or data headers failed at 760x540.");
                        }
                        // MarkRefreshFailed is looked up by reflection, and a missing method is
                        // reported with its own message instead of a null reference error.
                        var markFailed = typeof(SystemMonitorForm).GetMethod(
                            "MarkRefreshFailed",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.NonPublic);
                        if (markFailed == null)
                            throw new InvalidOperationException(
                                "Monitor refresh failure state is missing.");
                        // After the failure is marked, the summary, audit and inventory labels
                        // must each show the English outdated text.
                        markFailed.Invoke(form, null);
                        if (!Require<Label>(form, "summaryLabel").Text.Contains("outdated") ||
                            !Require<Label>(form, "auditLabel").Text.Contains("outdated") ||
                            !Require<Label>(form, "inventoryLabel").Text.Contains("outdated"))
                            throw new InvalidOperationException(
                                "Monitor refresh failure is not visible in every English page.");
                        // Switching back to Arabic must mirror the form and tabs again and restore
                        // the Arabic headings. Refresh must now be right of close.
                        form.ApplyPresentation(false);
                        Prepare(form, new Size(760, 540));
                        if (form.RightToLeft != RightToLeft.Yes ||
                            !form.RightToLeftLayout ||
                            tabs.RightToLeft != RightToLeft.Yes ||
                            !tabs.RightToLeftLayout ||
                            form.Controls.Find("__UiStatusStrip", true).Length != 0 ||
                            tabs.TabPages[1].Text != "سجل التدقيق" ||
                            Require<DataGridView>(form, "auditGrid").Columns["Action"].HeaderText != "الإجراء" ||
                            Require<AntdUI.Button>(form, "refreshButton").Left <=
                                Require<AntdUI.Button>(form, "closeButton").Left)
                        {
                            throw new InvalidOperationException(
                                "System monitor did not restore Arabic direction and headings.");
                        }
                        // The failure state marked in English must still show, in its Arabic
                        // wording, on all three labels after the switch.
                        if (!Require<Label>(form, "summaryLabel").Text.Contains("قديمة") ||
                            !Require<Label>(form, "auditLabel").Text.Contains("قديمة") ||
                            !Require<Label>(form, "inventoryLabel").Text.Contains("قديمة"))
                            throw new InvalidOperationException(
                                "Monitor refresh failure was lost when restoring Arabic.");
                        // The monitor must stay a sizable window with the maximize and minimize
                        // boxes, and the tab control must have a non-blank accessible name.
                        if (form.FormBorderStyle != FormBorderStyle.Sizable ||
                            !form.MaximizeBox ||
                            !form.MinimizeBox ||
                            string.IsNullOrWhiteSpace(Require<TabControl>(form, "tabs").AccessibleName))
                        {
                            throw new InvalidOperationException(
                                "System monitor window chrome or accessibility metadata is incomplete.");
                        }
                    }
                }
            }
            finally
            {
                // Restores the saved theme mode and re-applies it through a disposable form, as
                // the other routines do.
                Properties.Setings.Default.ThemeMode = previousTheme;
                using (var parent = new Form())
                    UiTheme.Apply(parent);
            }
        }
    }
}
