/*
 * Self-tests for the cash box management form, the cash box save workflow, the Excel transfer form
 * and the owned test viewport. Each check throws InvalidOperationException with the offending
 * bounds or values, so the first failure stops the run and names its cause. The layout checks
 * build real forms in both languages at several client sizes, size them through Prepare, and find
 * named controls with Require, which searches the control tree depth-first. The theme and
 * window-opening settings are changed during the tests and put back in finally blocks. The nested
 * invoice draft services are in-memory test doubles.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs the recovery and save-completion checks first, then builds a fresh form for each of
        /// six combinations (two languages times three client sizes), so one combination's state
        /// cannot carry into the next.
        /// </summary>
        private static void VerifyCashBoxLayout()
        {
            VerifyCashBoxRecoveryPresentation();
            VerifyCashBoxSaveCompletion();

            // Exercise English/Arabic in compact, standard and enlarged windows.
            foreach (bool english in new[] { false, true })
            {
                // The sizes run from compact to enlarged. None of these widths reaches 810, so in
                // the scroll check below the editor height of at least 172 is what decides whether
                // a vertical scrollbar counts as a failure.
                foreach (Size clientSize in new[] { new Size(560, 500), new Size(760, 560), new Size(1024, 700) })
                {
                    // The using block disposes each form, and its handles, before the next
                    // combination starts.
                    using (var form = new CashBoxManagementForm(true, null))
                    {
                        form.ApplyPresentation(english);
                        // Prepare runs before Show, so the form is not yet visible and takes the
                        // branch that sets ClientSize directly and forces handle creation and
                        // layout.
                        Prepare(form, clientSize);
                        // The window is shown far off-screen so that real handles, docking and
                        // text measurement take effect without anything appearing on the visible
                        // desktop.
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        // Pumps pending window messages so the layout and resizing triggered by
                        // Show finish before any bounds are read.
                        Application.DoEvents();

                        var header = Require<Panel>(form, "cashBoxHeader");
                        var editor = Require<Panel>(form, "cashBoxEditor");
                        var body = Require<Panel>(form, "cashBoxBody");
                        var footer = Require<Panel>(form, "cashBoxFooter");
                        var fields = Require<FlowLayoutPanel>(form, "cashBoxFields");
                        var actions = Require<FlowLayoutPanel>(form, "cashBoxActions");
                        var code = Require<AntdUI.Input>(form, "cashBoxCode");
                        var name = Require<TextBox>(form, "cashBoxName");
                        var activeCard = Require<AntdUI.Panel>(form, "cashBoxActivePanel");
                        var subtitle = Require<Label>(form, "cashBoxSubtitle");
                        // Measures the subtitle wrapped to its current client width with unlimited
                        // height, which gives the height the full text needs. Math.Max keeps the
                        // width at least 1 when the label has collapsed to zero.
                        var subtitleExpectedHeight = TextRenderer.MeasureText(
                            subtitle.Text,
                            subtitle.Font,
                            new Size(Math.Max(1, subtitle.ClientSize.Width), int.MaxValue),
                            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                        // A label shorter than the measured wrapped height would cut off its last
                        // lines.
                        if (subtitle.Height < subtitleExpectedHeight)
                            throw new InvalidOperationException("Cashbox subtitle is clipped at " + clientSize + " English=" + english);
                        // A vertical scrollbar on the fields panel is allowed only in the compact
                        // case. Once the editor is 172 pixels or taller, the fields are expected
                        // to fit without scrolling.
                        if (fields.VerticalScroll.Visible && (clientSize.Width >= 810 || editor.Height >= 172))
                        {
                            throw new InvalidOperationException("Cashbox fields unnecessarily scroll at "
                                + clientSize + " English=" + english + "; editor=" + editor.Bounds
                                + "; fields=" + fields.ClientSize + "; blocks=" + string.Join("/", fields.Controls.Cast<Control>().Select(control => control.Bounds.ToString()).ToArray()));
                        }
                        // The steps below apply the presentation, set a name that mixes Arabic and
                        // Latin text, apply the theme, and then apply the presentation again. This
                        // checks that theming between two presentation passes does not reset the
                        // text box or its frame.
                        var fieldFrame = Require<AntdUI.Panel>(form, "cashBoxFrame_name");
                        form.ApplyPresentation(english);
                        name.Text = "الصندوق الرئيسي Main 01";
                        UiTheme.Apply(form);
                        form.ApplyPresentation(english);
                        Application.DoEvents();
                        form.PerformLayout();
                        // Controls[...] looks only at the form's direct children. The form must
                        // not gain a control named "__UiStatusStrip", and its own status label
                        // must still carry text.
                        if (form.Controls["__UiStatusStrip"] != null || string.IsNullOrWhiteSpace(Require<Label>(form, "cashBoxStatus").Text))
                            throw new InvalidOperationException("Cashbox operation status was replaced by a duplicate global strip.");
                        // The name box keeps right-to-left reading even in English, keeps Left
                        // alignment and has no native border. Its frame has no shadow and a radius
                        // derived from its own height by DesktopDesignTokens.ActionRadius.
                        if (name.Text != "الصندوق الرئيسي Main 01" || name.RightToLeft != RightToLeft.Yes
                            || name.TextAlign != HorizontalAlignment.Left || name.BorderStyle != BorderStyle.None
                            || fieldFrame.Shadow != 0 || fieldFrame.Radius != DesktopDesignTokens.ActionRadius(fieldFrame.Height))
                        {
                            throw new InvalidOperationException("Cashbox mixed Arabic name or native frame changed after theme application at " + clientSize
                                + " English=" + english + " text=" + name.Text + " rtl=" + name.RightToLeft
                                + " align=" + name.TextAlign + " border=" + name.BorderStyle + " radius=" + fieldFrame.Radius
                                + " height=" + fieldFrame.Height);
                        }
                        // Vertical centering uses integer division. For example, a frame client
                        // height of 44 and a preferred height of 23 give (44-23)/2 = 10, so Top
                        // must be exactly 10. Math.Max gives 0 when the box is taller than the
                        // frame. The box must also keep an 8-pixel inset from each side.
                        if (name.Top != Math.Max(0, (fieldFrame.ClientSize.Height - name.PreferredHeight) / 2)
                            || name.Left < 8 || name.Right > fieldFrame.ClientSize.Width - 8)
                            throw new InvalidOperationException("Cashbox name is not vertically centered inside its AntdUI frame.");
                        // The code input and the name frame must be at least 44 pixels tall, both
                        // inputs need accessible names, and the active card keeps a radius of 8.
                        if (code.Height < 44 || Require<AntdUI.Panel>(form, "cashBoxFrame_name").Height < 44
                            || String.IsNullOrWhiteSpace(code.AccessibleName)
                            || String.IsNullOrWhiteSpace(name.AccessibleName)
                            || activeCard.Radius != 8)
                            throw new InvalidOperationException("Cashbox inputs or active card lost the shared AntdUI design at " + clientSize);
                        // Header, editor, body and footer must stack top to bottom without
                        // overlapping. The body needs at least 45 pixels, and neither flow panel
                        // may scroll sideways.
                        if (header.Bottom > editor.Top || editor.Bottom > body.Top
                            || body.Bottom > footer.Top
                            || body.Height < 45
                            || fields.HorizontalScroll.Visible || actions.HorizontalScroll.Visible)
                        {
                            throw new InvalidOperationException("Cashbox shell overlaps or scrolls horizontally at " + clientSize + " English=" + english
                                + ": header=" + header.Bounds + " editor=" + editor.Bounds + " body=" + body.Bounds + " footer=" + footer.Bounds
                                + "; client=" + form.ClientSize + "; window=" + form.Bounds + "; state=" + form.WindowState);
                        }
                        var grid = Require<DataGridView>(form, "cashBoxGrid");
                        // Fields, actions and grid all follow the language: left-to-right for
                        // English, right-to-left for Arabic.
                        if (fields.FlowDirection != (english ? FlowDirection.LeftToRight : FlowDirection.RightToLeft)
                            || actions.FlowDirection != (english ? FlowDirection.LeftToRight : FlowDirection.RightToLeft)
                            || grid.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes))
                        {
                            throw new InvalidOperationException("Cashbox reading direction is incorrect at " + clientSize + " English=" + english
                                + " fields=" + fields.FlowDirection + " actions=" + actions.FlowDirection + " grid=" + grid.RightToLeft);
                        }
                        // The grid must fit its header, one full template row and a horizontal
                        // scrollbar. For example, with 48-pixel headers, 40-pixel rows and a
                        // 17-pixel scrollbar it needs at least 105 pixels of client height.
                        if (grid.ClientSize.Height < grid.ColumnHeadersHeight + grid.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight)
                        {
                            throw new InvalidOperationException("Cashbox compact layout must show its header and a complete data row at " + clientSize + " English=" + english + " grid=" + grid.ClientSize.Height);
                        }
                        if (grid.ColumnHeadersHeight < 48)
                            throw new InvalidOperationException("Cashbox two-line column headers may clip at " + clientSize);
                        // Compares the on-screen left edges of display columns 1 and 5. In English
                        // column 1 must sit left of column 5; in right-to-left mode it must sit to
                        // the right.
                        var codeColumnLeft = grid.GetColumnDisplayRectangle(1, false).Left;
                        var lastColumnLeft = grid.GetColumnDisplayRectangle(5, false).Left;
                        if ((english && codeColumnLeft >= lastColumnLeft) || (!english && codeColumnLeft <= lastColumnLeft))
                            throw new InvalidOperationException("Cashbox visible column order is incorrect at " + clientSize + " English=" + english + " RTL=" + grid.RightToLeft + " first=" + codeColumnLeft + " last=" + lastColumnLeft);
                        // Each field block must lie within the horizontal client range of the
                        // fields panel.
                        foreach (Control block in fields.Controls)
                        {
                            if (block.Left < 0 || block.Right > fields.ClientSize.Width)
                                throw new InvalidOperationException("Cashbox field overflows at " + clientSize + ": " + block.Bounds);
                        }
                        // Only AntdUI buttons are checked. Each must be at least 44 pixels tall,
                        // end inside the actions panel's client width and height, and have an
                        // accessible name.
                        foreach (AntdUI.Button button in actions.Controls.OfType<AntdUI.Button>())
                        {
                            if (button.Height < 44 || button.Right > actions.ClientSize.Width
                                || button.Bottom > actions.ClientSize.Height
                                || string.IsNullOrWhiteSpace(button.AccessibleName))
                                throw new InvalidOperationException("Cashbox action overflows or lacks access at " + clientSize + ": " + button.Name + " " + button.Bounds);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Puts the form into the state where a save was confirmed but the reload failed, in both
        /// the light and dark themes. It then switches languages and sizes, and requires the status
        /// to stay readable and accessible, the writing actions to stay disabled and Close to stay
        /// enabled.
        /// </summary>
        private static void VerifyCashBoxRecoveryPresentation()
        {
            // The theme setting is saved here and restored in finally, so later tests see the
            // original theme even if a check throws.
            var previousTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    using (var form = new CashBoxManagementForm(false, null))
                    {
                        // The theme is set after the form is built but before UiTheme.Apply, so
                        // the apply runs under the theme being tested.
                        Properties.Setings.Default.ThemeMode = theme;
                        UiTheme.Apply(form);
                        Prepare(form, new Size(560, 500));
                        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                        // Calls the private failure handler through reflection with a simulated
                        // IOException. Any exception thrown inside the handler arrives wrapped in
                        // TargetInvocationException.
                        typeof(CashBoxManagementForm).GetMethod("ApplyConfirmedReloadFailure", flags)
                            .Invoke(form, new object[] { new IOException("simulated refresh failure") });

                        // The sequence goes Arabic, English, then Arabic again, so the recovery
                        // message must survive a round trip and not only its first rendering.
                        foreach (bool english in new[] { false, true, false })
                        {
                            foreach (Size clientSize in new[] { new Size(560, 480), new Size(760, 560), new Size(1024, 700) })
                            {
                                form.ApplyPresentation(english);
                                Prepare(form, clientSize);
                                // For the 560-pixel case the window is then shrunk to its
                                // MinimumSize, so the smallest allowed window is tested rather
                                // than exactly 560 by 480.
                                if (clientSize.Width == 560)
                                    form.Size = form.MinimumSize;

                                var status = Require<Label>(form, "cashBoxStatus");
                                var grid = Require<DataGridView>(form, "cashBoxGrid");
                                var actions = Require<FlowLayoutPanel>(form, "cashBoxActions");
                                // Measures the wrapped status text at the label's width minus its
                                // horizontal padding. NoPrefix keeps any ampersand from being
                                // treated as a mnemonic marker.
                                var statusTextHeight = TextRenderer.MeasureText(
                                    status.Text,
                                    status.Font,
                                    new Size(Math.Max(1, status.ClientSize.Width - status.Padding.Horizontal), int.MaxValue),
                                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                                // The text must fit inside the padded client height and mention
                                // that the definitions were saved. The accessible name must mirror
                                // the text, with the StatusBar role. Save, Import and New must be
                                // disabled, Close enabled, and the grid must still show its header
                                // and one row.
                                if (statusTextHeight > status.ClientSize.Height - status.Padding.Vertical
                                    || !status.Text.Contains(english ? "were saved" : "حُفظت تعريفات")
                                    || status.AccessibleName != status.Text
                                    || status.AccessibleRole != AccessibleRole.StatusBar
                                    || Require<AntdUI.Button>(form, "cashBoxSave").Enabled
                                    || Require<AntdUI.Button>(form, "cashBoxImport").Enabled
                                    || Require<AntdUI.Button>(form, "cashBoxNew").Enabled
                                    || !Require<AntdUI.Button>(form, "cashBoxClose").Enabled
                                    || grid.ClientSize.Height < grid.ColumnHeadersHeight + grid.RowTemplate.Height)
                                {
                                    throw new InvalidOperationException("Cashbox recovery state is clipped or allows repeated writes at " + form.Size
                                        + "/" + english + "; status=" + status.Bounds + "; grid=" + grid.ClientSize);
                                }
                                // Each button must lie fully inside the actions client rectangle
                                // and be at least 36 pixels wider than its measured caption. For
                                // example, an 80-pixel caption needs a 116-pixel button.
                                foreach (AntdUI.Button button in actions.Controls.OfType<AntdUI.Button>())
                                {
                                    if (!actions.ClientRectangle.Contains(button.Bounds)
                                        || button.Width < TextRenderer.MeasureText(button.Text, button.Font).Width + 36
                                        || button.Height < 44)
                                        throw new InvalidOperationException("Cashbox recovery action is clipped: " + button.Name);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // After the setting is restored, UiTheme.Apply runs on a throwaway form, which is
                // disposed straight away.
                Properties.Setings.Default.ThemeMode = previousTheme;
                using (var tester = new Form())
                {
                    UiTheme.Apply(tester);
                }
            }
        }

        /// <summary>
        /// Drives CashBoxSaveWorkflow with stub delegates in three cases: the save and reload both
        /// succeed, the save succeeds but the reload fails, and the save fails.
        /// GetAwaiter().GetResult() blocks and rethrows the original exception without wrapping it
        /// in AggregateException.
        /// </summary>
        private static void VerifyCashBoxSaveCompletion()
        {
            // Only the reload stub in the third case increments this counter, so a nonzero value
            // means a reload ran after a failed save.
            var reloadCalls = 0;
            var expected = new[] { new CashBoxRecord { Code = "MAIN-1", Name = "الصندوق الرئيسي" } };
            var completed = CashBoxSaveWorkflow.ExecuteAsync(
                () => System.Threading.Tasks.Task.CompletedTask,
                () => System.Threading.Tasks.Task.FromResult<IReadOnlyList<CashBoxRecord>>(expected)).GetAwaiter().GetResult();
            // ReferenceEquals requires the workflow to hand back the exact list instance the
            // reload returned.
            if (completed.ReloadError != null || !ReferenceEquals(completed.Boxes, expected))
                throw new InvalidOperationException("Cashbox save completion lost the refreshed definitions.");
            var reloadFailed = CashBoxSaveWorkflow.ExecuteAsync(
                () => System.Threading.Tasks.Task.CompletedTask,
                () => System.Threading.Tasks.Task.FromException<IReadOnlyList<CashBoxRecord>>(new IOException("simulated refresh failure"))).GetAwaiter().GetResult();
            // A reload failure must come back as data, with the IOException in ReloadError and
            // Boxes null, rather than being thrown as if the save itself had failed.
            if (!(reloadFailed.ReloadError is IOException) || reloadFailed.Boxes != null)
                throw new InvalidOperationException("Cashbox post-save refresh failure was confused with a failed save.");
            var saveFailed = false;
            try
            {
                // The save stub fails. The exception must reach this catch, and the reload
                // delegate must never run.
                CashBoxSaveWorkflow.ExecuteAsync(
                    () => System.Threading.Tasks.Task.FromException(new InvalidOperationException("simulated save failure")),
                    () => { reloadCalls++; return System.Threading.Tasks.Task.FromResult<IReadOnlyList<CashBoxRecord>>(expected); })
                    .GetAwaiter().GetResult();
            }
            catch (InvalidOperationException) { saveFailed = true; }
            if (!saveFailed || reloadCalls != 0)
                throw new InvalidOperationException("Cashbox save failure must not trigger a list refresh or success message.");
        }

        /// <summary>
        /// For each theme, selects a date-range source, enters mixed-language search text and sets
        /// a formatted export status. It then checks that language switches translate the status
        /// while keeping the selection and search, that busy mode keeps inputs disabled, and that a
        /// failure message is translated.
        /// </summary>
        private static void VerifyExcelTransferOperationPresentation()
        {
            var previousTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    using (var form = new ExcelDataTransferForm(true))
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        UiTheme.Apply(form);
                        Prepare(form, new Size(720, 520));
                        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                        var source = Require<AntdUI.Select>(form, "excelTransferSource");
                        // Reads the private exportSources list through reflection to find the
                        // index of the first source whose UsesDateRange is true.
                        var sources = (IReadOnlyList<OperationalReportSource>)typeof(ExcelDataTransferForm).GetField("exportSources", flags).GetValue(form);
                        source.SelectedIndex = sources.ToList().FindIndex(item => item.UsesDateRange);
                        // Records the index so every later language switch can be checked for
                        // keeping the same selection.
                        var selectedIndex = source.SelectedIndex;
                        var search = Require<TextBox>(form, "excelTransferSearch");
                        search.Text = "باراسيتامول 500 mg";
                        // Passes a format template, a flag and the value 777. The expected status
                        // is the translated template with {0} replaced, for example "Exported 777
                        // rows to Excel."
                        typeof(ExcelDataTransferForm).GetMethod("SetStatusMessageWithValues", flags)
                            .Invoke(form, new object[] { "تم تصدير {0} صفًا إلى Excel.", true, new object[] { 777 } });

                        foreach (bool english in new[] { false, true, false })
                        {
                            form.ApplyPresentation(english);
                            // Each pass shrinks the window to its minimum size before the status
                            // and inputs are read.
                            form.Size = form.MinimumSize;
                            var status = Require<Label>(form, "excelTransferStatus");
                            if (status.Text != (english ? "Exported 777 rows to Excel." : "تم تصدير 777 صفًا إلى Excel.")
                                || status.AccessibleName != status.Text
                                || status.AccessibleRole != AccessibleRole.StatusBar
                                || source.SelectedIndex != selectedIndex
                                || search.Text != "باراسيتامول 500 mg")
                                throw new InvalidOperationException("Excel export result or selected source/search was lost when changing presentation.");
                        }

                        // Sets the private exportInProgress field and calls SetExportBusy(true)
                        // before switching languages. Each switch must leave source, search, both
                        // date pickers and Close disabled, and keep a "preparing data" progress
                        // text.
                        var exportInProgress = typeof(ExcelDataTransferForm).GetField("exportInProgress", flags);
                        var setExportBusy = typeof(ExcelDataTransferForm).GetMethod("SetExportBusy", flags);
                        exportInProgress.SetValue(form, true);
                        setExportBusy.Invoke(form, new object[] { true });
                        foreach (bool english in new[] { true, false })
                        {
                            form.ApplyPresentation(english);
                            if (source.Enabled || search.Enabled
                                || Require<AntdUI.DatePicker>(form, "excelTransferFrom").Enabled
                                || Require<AntdUI.DatePicker>(form, "excelTransferTo").Enabled
                                || Require<AntdUI.Button>(form, "excelTransferClose").Enabled
                                || !Require<Label>(form, "excelTransferStatus").Text.Contains(english ? "Preparing data" : "جارٍ تجهيز"))
                                throw new InvalidOperationException("Changing Excel presentation enabled a busy input or replaced its progress status.");
                        }

                        // Leaving the busy state must not enable Export or Import on this form.
                        exportInProgress.SetValue(form, false);
                        setExportBusy.Invoke(form, new object[] { false });
                        if (Require<AntdUI.Button>(form, "excelTransferExport").Enabled || Require<AntdUI.Button>(form, "excelTransferImport").Enabled)
                            throw new InvalidOperationException("Excel preview became writable after leaving busy state.");

                        // Sets an Arabic failure status with the flag false. After switching to
                        // English, the translated text must contain "Export could not be
                        // confirmed".
                        typeof(ExcelDataTransferForm).GetMethod("SetStatusMessage", flags)
                            .Invoke(form, new object[] { "تعذر تأكيد تصدير الملف؛ راجع الملف والمسار قبل إعادة المحاولة.", false });
                        form.ApplyPresentation(true);
                        if (!Require<Label>(form, "excelTransferStatus").Text.Contains("Export could not be confirmed"))
                            throw new InvalidOperationException("Excel failure message was lost during translation.");
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = previousTheme;
                using (var tester = new Form())
                {
                    UiTheme.Apply(tester);
                }
            }
        }

        /// <summary>
        /// A form that is already visible, has a handle and stays out of the taskbar is resized
        /// through OwnedTestWindowViewport and left there. Any other form gets its ClientSize set
        /// directly, then its handles created and its layout forced, so bounds are valid straight
        /// away.
        /// </summary>
        private static void Prepare(Form form, Size size)
        {
            if (form.Visible && form.IsHandleCreated && !form.ShowInTaskbar)
            {
                OwnedTestWindowViewport.Resize(form, size);
                return;
            }

            form.ClientSize = size;
            form.CreateControl();
            form.PerformLayout();
        }

        /// <summary>
        /// Turns a missing control into an immediate failure whose message includes the requested
        /// name, so the checks never work on null.
        /// </summary>
        private static T Require<T>(Control root, string name) where T : Control
        {
            var controls = Find<T>(root, name);
            if (controls == null)
                throw new InvalidOperationException("لم يُعثر على عنصر التخطيط: " + name);
            return controls;
        }

        /// <summary>
        /// Searches depth-first in pre-order, checking the root before its children in Controls
        /// order. The name match is ordinal and case-sensitive, and the type must match too, so a
        /// same-named control of another type is skipped and the search continues beneath it. The
        /// first match found is returned, or null when there is none.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            if (root == null)
                return null;
            if (string.Equals(root.Name, name, StringComparison.Ordinal) && root is T)
                return (T)root;
            foreach (Control child in root.Controls)
            {
                var found = Find<T>(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Works the same way as Find but matches on AccessibleName. The type is tested first, so
        /// controls of other types are passed over without comparing names.
        /// </summary>
        private static T FindControlByAccessibleName<T>(Control root, string accessibleName) where T : Control
        {
            if (root == null) return null;
            if (root is T && string.Equals(root.AccessibleName, accessibleName, StringComparison.Ordinal)) return (T)root;
            foreach (Control child in root.Controls)
            {
                var found = FindControlByAccessibleName<T>(child, accessibleName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Checks the horizontal axis first, then the vertical axis. The child's bounds are in the
        /// parent's client coordinates, so 0 to ClientSize.Height is the allowed range. The message
        /// tokens CONTROL_OUTSIDE_WIDTH and CONTROL_OUTSIDE_HEIGHT tell the two axes apart.
        /// </summary>
        private static void RequireInside(Control parent, Control child, string description)
        {
            RequireHorizontallyInside(parent, child, description);
            if (child.Top < 0 || child.Bottom > parent.ClientSize.Height)
            {
                throw new InvalidOperationException("CONTROL_OUTSIDE_HEIGHT name=" + child.Name + " type=" + child.GetType().Name + " bounds=" + child.Bounds + " parent=" + parent.Name + " parentSize=" + parent.ClientSize + " details=" + description);
            }
        }

        private static void RequireHorizontallyInside(Control parent, Control child, string description)
        {
            if (child.Left < 0 || child.Right > parent.ClientSize.Width)
            {
                throw new InvalidOperationException("CONTROL_OUTSIDE_WIDTH name=" + child.Name + " type=" + child.GetType().Name + " bounds=" + child.Bounds + " parent=" + parent.Name + " parentSize=" + parent.ClientSize + " details=" + description);
            }
        }

        /// <summary>
        /// Runs the three checks in order and prints PASS only when none of them has thrown.
        /// </summary>
        public static void VerifyCommercialReturnContract()
        {
            VerifyReturnWorkflowLanguage();
            VerifyReturnEditorSharedComponents();
            VerifyOwnedViewportAgainstOpeningPreference();
            Console.WriteLine("PASS commercial return contract: pending request stays reviewable and read-only with its language, accessible status and original request; owned viewport measurement survives the maximized opening preference.");
        }

        /// <summary>
        /// Confirms that OwnedTestWindowViewport.Resize wins over the "open screens maximized"
        /// preference. The form must end up at exactly the requested client size and in the Normal
        /// window state.
        /// </summary>
        private static void VerifyOwnedViewportAgainstOpeningPreference()
        {
            // If reading the setting throws, true is assumed, so the finally block writes true
            // back.
            bool previousPreference;
            try
            {
                previousPreference = Properties.Setings.Default.OpenScreensMaximized;
            }
            catch
            {
                previousPreference = true;
            }
            try
            {
                // Forces the maximized preference on, so InstallOpeningPreference has something to
                // override.
                Properties.Setings.Default.OpenScreensMaximized = true;
                foreach (var size in new[] { new Size(760, 640), new Size(1024, 768) })
                {
                    using (var form = new Form())
                    {
                        // The window is sizable, off-screen and kept out of the taskbar. That is
                        // the combination under which Prepare also hands resizing to the owned
                        // viewport.
                        form.FormBorderStyle = FormBorderStyle.Sizable;
                        form.MaximizeBox = true;
                        form.MinimizeBox = true;
                        form.MinimumSize = new Size(400, 300);
                        form.StartPosition = FormStartPosition.Manual;
                        form.ShowInTaskbar = false;
                        form.Location = new Point(-20000, -20000);
                        // The preference is installed before Show, so it can act when the window
                        // opens. Show and DoEvents then let that opening behaviour run before the
                        // resize is requested.
                        ScreenModeSettings.InstallOpeningPreference(form);
                        form.Show();
                        Application.DoEvents();
                        OwnedTestWindowViewport.Resize(form, size);
                        if (form.ClientSize != size || form.WindowState != FormWindowState.Normal)
                            throw new InvalidOperationException("Owned viewport did not keep the requested client size against the maximized opening preference.");
                    }
                }
            }
            finally
            {
                // Any exception from restoring the setting is ignored, so it cannot replace an
                // exception already propagating from the test body.
                try
                {
                    Properties.Setings.Default.OpenScreensMaximized = previousPreference;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A Form subclass with no members of its own; it behaves exactly like Form.
        /// </summary>
        private sealed class OpeningPreferenceProbeForm : Form
        {
        }

        /// <summary>
        /// An in-memory draft store. Each SaveBatch call is counted, each candidate gets a new Guid
        /// and a summary with Status "Draft", and the ids come back in batch order.
        /// </summary>
        private sealed class DraftSaveService : IInvoiceImportDraftService
        {
            /// <summary>
            /// Summaries are kept in save order. Get and ListRecent both read this list.
            /// </summary>
            readonly List<InvoiceImportDraftSummary> summaries = new List<InvoiceImportDraftSummary>();
            internal int SaveCalls;
            public IReadOnlyList<Guid> SaveBatch(IReadOnlyList<InvoiceImportCandidate> batch, OperationActor actor)
            {
                SaveCalls++;
                var ids = new List<Guid>();
                foreach (var candidate in batch)
                {
                    var id = Guid.NewGuid();
                    ids.Add(id);
                    summaries.Add(new InvoiceImportDraftSummary
                    {
                        DraftId = id,
                        SourceSystem = candidate.SourceSystem,
                        SourceInvoiceId = candidate.SourceInvoiceId,
                        Kind = candidate.Kind,
                        InvoiceDate = candidate.InvoiceDate,
                        PartyName = candidate.PartyName,
                        Status = "Draft"
                    });
                }
                return ids;
            }

            /// <summary>
            /// Searches the summaries linearly and returns null for an unknown id. The record it
            /// builds carries only the id and the status.
            /// </summary>
            public InvoiceImportDraftRecord Get(Guid id, OperationActor actor)
            {
                var summary = summaries.FirstOrDefault(item => item.DraftId == id);
                return summary == null ? null : new InvoiceImportDraftRecord
                {
                    DraftId = id,
                    Status = summary.Status
                };
            }

            /// <summary>
            /// ToArray hands back a snapshot, so later saves do not change a list the caller
            /// already holds.
            /// </summary>
            public IReadOnlyList<InvoiceImportDraftSummary> ListRecent(OperationActor actor)
            {
                return summaries.ToArray();
            }
        }

        private sealed partial class DraftStatusService : IInvoiceImportDraftService
        {
            /// <summary>
            /// Get returns this record for any id, so a test controls the status it sees by setting
            /// this field.
            /// </summary>
            internal InvoiceImportDraftRecord Record;
            internal int SaveCalls;
            internal bool FailList;
            /// <summary>
            /// The call count is incremented before the throw, so a test can still detect an
            /// attempted save after catching the exception.
            /// </summary>
            public IReadOnlyList<Guid> SaveBatch(IReadOnlyList<InvoiceImportCandidate> batch, OperationActor actor)
            {
                SaveCalls++;
                throw new InvalidOperationException("This status test must never save.");
            }

            public InvoiceImportDraftRecord Get(Guid id, OperationActor actor)
            {
                return Record;
            }
        }
    }
}
