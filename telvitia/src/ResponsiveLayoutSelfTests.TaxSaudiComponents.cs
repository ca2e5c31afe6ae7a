/*
 * Self-tests that build real forms off-screen, look up their controls by name through Require and
 * throw InvalidOperationException as soon as a layout, theme, accessibility or editing rule
 * breaks. The tax and Saudi settings checks loop over both theme modes and both languages, size
 * each form to several viewports through Prepare, and restore the saved theme mode in a finally
 * block so later tests are not left on the last theme tried. The report check drives a print
 * layout page by page on a bitmap-backed Graphics. The billing checks cover cart column fitting,
 * combo text that must survive resizing, and quantity text that must survive typing. Reflection
 * reaches Form.ProcessDialogKey, a private event handler and private fields.
 */
using AntdUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ListViewItem = System.Windows.Forms.ListViewItem;
using GroupBox = System.Windows.Forms.GroupBox;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using telvitia.Properties;
namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Runs the dialog-key checks first, then covers four combinations (Light and Dark, Arabic and
    /// English). Each combination builds a tax form, sets a draft, and checks it at three
    /// viewports, starting from the form's minimum size.
    /// </summary>
    internal static void VerifyTaxSharedShell()
    {
        VerifyTaxDialogActions();
        // Captured before the loop so the finally block can put it back even when a check throws
        // part way through.
        var originalTheme = Setings.Default.ThemeMode;
        try
        {
            foreach (var theme in new[] { "Light", "Dark" })
            {
                Setings.Default.ThemeMode = theme;
                // The new theme is applied to a throwaway owner form before any test form is
                // constructed, so every form below is built after that call.
                using (var owner = new Form())
                    UiTheme.Apply(owner);
                foreach (var english in new[] { false, true })
                {
                    using var form = new TaxSettingsForm(true, english);
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    // A far off-screen position keeps the window out of view while it still gets a
                    // handle and real layout passes.
                    form.Location = new Point(-20000, -20000);
                    form.MaximizeBox = false;
                    form.Show();
                    // Starting at MinimumSize makes the first viewport below (form.ClientSize) the
                    // tightest one, where clipping is most likely.
                    OwnedTestWindowViewport.ResizeOuter(form, form.MinimumSize);
                    var country = Require<ComboBox>(form, "cmbTaxCountry");
                    var enabled = Require<CheckBox>(form, "chkTaxEnabled");
                    var rate = Require<NumericUpDown>(form, "numTaxRate");
                    // Draft values: country index 1 with tax enabled at 15. Every later viewport
                    // and status check asserts these three values are unchanged, so a layout pass
                    // that rebinds or resets the editors fails here.
                    country.SelectedIndex = 1;
                    enabled.Checked = true;
                    rate.Value = 15M;
                    foreach (var viewport in new[] {
                        form.ClientSize, new Size(640, 500), new Size(1024, 680) })
                    {
                        Prepare(form, viewport);
                        foreach (var name in new[] { "taxSettingsHeader", "taxSettingsBody",
                            "taxSettingsCard", "taxSettingsFields", "taxCountryHost",
                            "taxCountryDropdownFrame", "taxEnabledRow", "taxRateFrame",
                            "taxSettingsFooter", "taxSettingsActions", "taxEnabledCaption" })
                        {
                            var control = Require<Control>(form, name);
                            // Every listed container needs an accessible name. In English mode any
                            // character in the Arabic Unicode block U+0600–U+06FF means that name
                            // was left untranslated.
                            if (string.IsNullOrWhiteSpace(control.AccessibleName)
                                || (english && control.AccessibleName.Any(c => c >= '\u0600' && c <= '\u06FF')))
                                throw new InvalidOperationException("Tax accessible name missing or in the wrong language: " + name);
                        }
                        var card = Require<AntdUI.Panel>(form, "taxSettingsCard");
                        var rateFrame = Require<AntdUI.Panel>(form, "taxRateFrame");
                        var status = Require<System.Windows.Forms.Label>(form, "taxSettingsStatus");
                        // The rate editor must sit directly in its frame, fit inside it and be
                        // vertically centred within 1 px. For example, with a frame client height
                        // of 44 and an editor height of 24, a Top of 10 gives 10*2+24 = 44. The
                        // frame's radius must equal ActionRadius of its own height, and the editor
                        // keeps the range 0–100 with 2 decimals.
                        if (!ReferenceEquals(rate.Parent, rateFrame) ||
                            rateFrame.Height < 44 || rateFrame.Shadow != 0 ||
                            rateFrame.Radius != DesktopDesignTokens.ActionRadius(rateFrame.Height) ||
                            rateFrame.Back != UiTheme.Surface ||
                            rate.BorderStyle != BorderStyle.None || rate.Region != null ||
                            !rateFrame.ClientRectangle.Contains(rate.Bounds) ||
                            Math.Abs(rate.Top * 2 + rate.Height - rateFrame.ClientSize.Height) > 1 ||
                            rate.Minimum != 0M || rate.Maximum != 100M || rate.DecimalPlaces != 2 ||
                            status.BorderStyle != BorderStyle.None || status.Region != null ||
                            status.BackColor != UiTheme.Surface)
                            throw new InvalidOperationException("Tax numeric frame or policy message lost its shared surface or native editing contract at " + viewport);
                        // NumericUpDown hosts child controls. Any TextBox child must also be
                        // borderless and surface-coloured, or a second border appears inside the
                        // frame.
                        foreach (var editor in rate.Controls.OfType<TextBox>())
                            if (editor.BorderStyle != BorderStyle.None ||
                                editor.Region != null || editor.BackColor != UiTheme.Surface)
                                throw new InvalidOperationException(
                                    "Tax numeric editor restored a second border inside its AntdUI frame.");
                        foreach (var label in new[] { "taxSettingsTitle", "taxSettingsSubtitle" })
                        {
                            var text = Require<System.Windows.Forms.Label>(form, label);
                            // Text is measured at the label's width with unbounded height and word
                            // wrapping. The label must be at least that tall, and its accessible
                            // name must mirror its text.
                            if (text.Height < TextRenderer.MeasureText(text.Text, text.Font,
                                new Size(text.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height ||
                                text.AccessibleName != text.Text)
                                throw new InvalidOperationException(
                                    "Tax heading clipped: " + label + "; text=" + text.Text +
                                    "; accessible=" + text.AccessibleName + "; bounds=" +
                                    text.Bounds + "; measured=" + TextRenderer.MeasureText(
                                        text.Text, text.Font, new Size(text.Width, int.MaxValue),
                                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak));
                        }
                        // Horizontal padding is removed so measuring uses the width actually left
                        // for text. Math.Max(1, …) keeps the width positive when padding is wider
                        // than the label.
                        var requiredStatus = TextRenderer.MeasureText(status.Text, status.Font,
                            new Size(Math.Max(1, status.Width - status.Padding.Horizontal), int.MaxValue),
                            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                        // Besides the card shape and draft values, the save button of this form
                        // (built with true as its first argument) must stay disabled, while
                        // AcceptButton and CancelButton must still be assigned.
                        if (card.Radius != 12 || card.Shadow != 0 ||
                            status.Height - status.Padding.Vertical < requiredStatus || status.AccessibleName != status.Text ||
                            country.SelectedIndex != 1 || !enabled.Checked || rate.Value != 15M ||
                            Require<AntdUI.Button>(form, "btnSaveTaxSettings").Enabled || form.AcceptButton == null || form.CancelButton == null)
                            throw new InvalidOperationException(
                                "Tax shared shell changed policy editing or clipped its explanation at " + viewport);
                        foreach (var message in new[] {
                            "جار تأكيد حفظ سياسة الضريبة؛ انتظر اكتمال العملية قبل الإغلاق.",
                            "تعذر التحميل. أغلق النافذة وأعد المحاولة بعد التحقق من الاتصال." })
                        {
                            // In English mode the message passes through
                            // UiLanguageCatalog.Translate, so the clipping check measures the text
                            // that is actually shown.
                            status.Text = english ? UiLanguageCatalog.Translate(message) : message;
                            // Layout is forced and pending messages are pumped before measuring.
                            // Without this, the status height could still reflect the previous,
                            // shorter text.
                            form.PerformLayout();
                            System.Windows.Forms.Application.DoEvents();
                            var requiredLongStatus = TextRenderer.MeasureText(
                                status.Text, status.Font,
                                new Size(Math.Max(1, status.Width - status.Padding.Horizontal), int.MaxValue),
                                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                            // Long messages must neither clip the status nor push the fields table
                            // outside the card's client area, and the draft must still hold.
                            if (status.Height - status.Padding.Vertical < requiredLongStatus ||
                                status.AccessibleName != status.Text ||
                                !card.ClientRectangle.Contains(
                                    Require<TableLayoutPanel>(form, "taxSettingsFields").Bounds) ||
                                country.SelectedIndex != 1 || !enabled.Checked ||
                                rate.Value != 15M)
                            {
                                throw new InvalidOperationException(
                                    "Tax long operation status clipped or changed draft at " + viewport);
                            }
                        }
                    }

                    // The two-decimal value 15.25 checks that re-theming the numeric editor and
                    // its children keeps the value and does not bring back a border or region.
                    rate.Value = 15.25M;
                    UiTheme.ApplyTo(rate);
                    foreach (var editor in rate.Controls.OfType<TextBox>())
                    {
                        UiTheme.ApplyTo(editor);
                        if (editor.BorderStyle != BorderStyle.None || editor.Region != null ||
                            editor.BackColor != UiTheme.Surface)
                            throw new InvalidOperationException(
                                "Tax numeric child theme refresh restored a second border.");
                    }
                    if (rate.Value != 15.25M || rate.BorderStyle != BorderStyle.None || rate.Region != null)
                        throw new InvalidOperationException(
                            "Tax numeric theme refresh changed its value or restored native clipping.");
                    // The rate is reset to 15, then country index 0 is selected. The checkbox and
                    // rate must both be disabled, the rate must keep 15 rather than be cleared,
                    // and the status text must mention 0%.
                    rate.Value = 15M;
                    country.SelectedIndex = 0;
                    if (enabled.Enabled || rate.Enabled || rate.Value != 15M ||
                        !Require<System.Windows.Forms.Label>(form, "taxSettingsStatus").Text.Contains("0%"))
                        throw new InvalidOperationException(
                            "Tax shell changed Yemen policy or discarded the configured rate.");
                }
            }
        }
        finally
        {
            // The saved mode is restored and reapplied through a throwaway form, the same way the
            // loop applied each test theme.
            Setings.Default.ThemeMode = originalTheme;
            using var owner = new Form();
            UiTheme.Apply(owner);
        }
    }

    /// <summary>
    /// Invokes the protected Form.ProcessDialogKey through reflection to simulate Enter and Escape
    /// without real keyboard input.
    /// </summary>
    private static void VerifyTaxDialogActions()
    {
        var processDialog = typeof(Form).GetMethod("ProcessDialogKey",
            BindingFlags.Instance | BindingFlags.NonPublic)!;
        using (var host = new Form { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
            Location = new Point(-20000, -20000) })
        {
            // A standalone shared action set as AcceptButton. The click counter must reach exactly
            // 1 after one Enter, which catches both a missed click and a doubled one.
            var save = DesktopComponents.Action("dialogSave", "Save", AppIcon.Save, false);
            var clicks = 0;
            save.Click += (_, _) => clicks++;
            host.Controls.Add(save);
            host.AcceptButton = save;
            host.Show();
            processDialog.Invoke(host, new object[] { Keys.Return });
            if (clicks != 1) throw new InvalidOperationException(
                "Shared AntdUI dialog action did not handle Enter exactly once.");
            // Once disabled, neither Enter nor the accessibility default action may raise Click,
            // so the counter must still be 1.
            save.Enabled = false;
            processDialog.Invoke(host, new object[] { Keys.Return });
            save.AccessibilityObject.DoDefaultAction();
            if (clicks != 1) throw new InvalidOperationException(
                "Disabled shared dialog action was activated.");
        }
        // The accept/cancel wiring and the cancel button's DialogResult are checked before the
        // form is shown.
        using var form = new TaxSettingsForm(true);
        var saveButton = Require<AntdUI.Button>(form, "btnSaveTaxSettings");
        var cancel = Require<AntdUI.Button>(form, "btnCancelTaxSettings");
        if (!ReferenceEquals(form.AcceptButton, saveButton) ||
            !ReferenceEquals(form.CancelButton, cancel) ||
            cancel.DialogResult != DialogResult.Cancel)
            throw new InvalidOperationException("Tax dialog lost its save/cancel button contract.");
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(-20000, -20000);
        form.Show();
        // With save disabled, Enter must leave the form open and must not set DialogResult.OK.
        processDialog.Invoke(form, new object[] { Keys.Return });
        if (form.IsDisposed || form.DialogResult == DialogResult.OK)
            throw new InvalidOperationException("Tax preview Enter must not save or close the form.");
        // Escape is routed to the CancelButton, whose DialogResult of Cancel must become the
        // form's result.
        processDialog.Invoke(form, new object[] { Keys.Escape });
        if (form.DialogResult != DialogResult.Cancel)
            throw new InvalidOperationException("Tax dialog Escape did not cancel.");
    }

    /// <summary>
    /// Mirrors the tax shell test for the Saudi commercial settings form: both themes, both
    /// languages, and viewports from the minimum size up to 1366×768.
    /// </summary>
    private static void VerifySaudiSharedComponents()
    {
        var originalTheme = Setings.Default.ThemeMode;
        try
        {
            foreach (var theme in new[] { "Light", "Dark" })
            {
                Setings.Default.ThemeMode = theme;
                using (var owner = new Form())
                    UiTheme.Apply(owner);
                foreach (var english in new[] { false, true })
                {
                    using var form = new SaudiCommercialSettingsForm(true, english);
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-20000, -20000);
                    ShowSettingsLayout(form);
                    OwnedTestWindowViewport.ResizeOuter(form, form.MinimumSize);
                    var reasonText = Require<TextBox>(form, "saudiCommercialReasonText");
                    // Mixed Arabic and Latin text with a 4-character selection starting at index
                    // 3. Every viewport re-checks the text, the selection start and the length, so
                    // a layout pass that rewrites the text or resets the caret fails.
                    reasonText.Text = "سبب تغيير Batch 500 mg";
                    reasonText.Select(3, 4);
                    foreach (var viewport in new[] {
                        form.ClientSize, new Size(960, 640), new Size(1366, 768) })
                    {
                        Prepare(form, viewport);
                        var reasonFrame = Require<AntdUI.Panel>(form, "saudiCommercialReasonFrame");
                        var card = Require<AntdUI.Panel>(form, "saudiCommercialCard");
                        var grid = Require<DataGridView>(form, "saudiFeaturesGrid");
                        // Containment is checked along the chain: editor inside frame, frame
                        // inside the visible reason panel.
                        RequireInside(reasonFrame, reasonText, "Saudi shared reason editor");
                        RequireInside(Require<System.Windows.Forms.Panel>(form, "saudiCommercialReasonPanel"),
                            reasonFrame, "Saudi visible reason frame");
                        var actions = Require<FlowLayoutPanel>(form, "saudiCommercialActions");
                        // Each action button must be at least 44 px tall and lie fully inside the
                        // FlowLayoutPanel's client area, or the short viewport has clipped it.
                        foreach (var action in actions.Controls.OfType<AntdUI.Button>())
                            if (action.Height < 44 ||
                                !actions.ClientRectangle.Contains(action.Bounds))
                            {
                                throw new InvalidOperationException(
                                    "Saudi short viewport clips an action at " + viewport +
                                    "/" + theme + "/" + english);
                            }
                        foreach (var textName in new[] { "saudiCommercialTitle", "saudiCommercialHint" })
                        {
                            var text = Require<System.Windows.Forms.Label>(form, textName);
                            if (text.Height < TextRenderer.MeasureText(text.Text, text.Font,
                                new Size(text.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height
                                || text.AccessibleName != text.Text)
                                throw new InvalidOperationException(
                                    "Saudi shared heading clipped: " + textName);
                        }
                        // The reason editor must be centred within 2 px of its frame. For example,
                        // with a frame client height of 44 and an editor height of 24, a Top of 10
                        // gives 10+12 = 22 against 22. The grid needs 5 explicit columns with
                        // FeatureKey hidden, headers at least 60 px, Description at least 220 px,
                        // both scroll bars, and enough height for the header, one row and a
                        // horizontal scroll bar. Save must stay disabled.
                        if (reasonFrame.Height < 44 || reasonFrame.Shadow != 0 ||
                            card.Radius != 12 || card.Shadow != 0 ||
                            reasonText.MaxLength != 500 ||
                            reasonText.Text != "سبب تغيير Batch 500 mg" ||
                            reasonText.SelectionStart != 3 || reasonText.SelectionLength != 4 ||
                            reasonText.RightToLeft != RightToLeft.Yes ||
                            reasonText.TextAlign != HorizontalAlignment.Left ||
                            Math.Abs((reasonText.Top + reasonText.Height / 2) - reasonFrame.ClientSize.Height / 2) > 2 ||
                            grid.AutoGenerateColumns || grid.Columns.Count != 5 ||
                            grid.Columns["FeatureKey"].Visible || !UiTheme.OwnsCustomGridColumns(grid)
                            || grid.ColumnHeadersHeight < 60 ||
                            grid.Columns["Description"].Width < 220 ||
                            grid.ScrollBars != ScrollBars.Both ||
                            Require<System.Windows.Forms.Label>(form, "saudiCommercialStatus").BorderStyle != BorderStyle.None ||
                            grid.Height < grid.ColumnHeadersHeight +
                                grid.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight ||
                            Require<AntdUI.Button>(form, "saveSaudiCommercialSettings").Enabled)
                        {
                            // The message records each checked value so a failure shows which rule
                            // broke at which viewport, theme and language.
                            throw new InvalidOperationException(
                                "Saudi shared components changed editing or preview safety at " +
                                viewport + "; theme=" + theme + "; english=" + english +
                                "; reasonSame=" + (reasonText.Text == "سبب تغيير Batch 500 mg") +
                                "; selection=" + reasonText.SelectionStart + "/" +
                                reasonText.SelectionLength + "; reasonRTL=" +
                                reasonText.RightToLeft + "; reasonBounds=" +
                                reasonText.Bounds + "; frame=" + reasonFrame.ClientRectangle +
                                "; frameHeight=" + reasonFrame.Height + "; gridHeight=" +
                                grid.Height + "; requiredGrid=" + (grid.ColumnHeadersHeight +
                                grid.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight) +
                                "; columns=" + grid.Columns.Count + "; header=" +
                                grid.ColumnHeadersHeight + "; description=" +
                                grid.Columns["Description"].Width + "; saveEnabled=" +
                                Require<AntdUI.Button>(form, "saveSaudiCommercialSettings").Enabled);
                        }
                    }
                }
            }
        }
        finally
        {
            Setings.Default.ThemeMode = originalTheme;
            using var owner = new Form();
            UiTheme.Apply(owner);
        }
    }

    /// <summary>
    /// Builds a day-label column plus 13 decimal columns over 80 rows, too wide and too long for a
    /// 900×600 margin area, so the layout has to split both across pages and into column groups.
    /// </summary>
    private static void VerifyReportPrintPagination()
    {
        using var table = new System.Data.DataTable();
        using var image = new Bitmap(1100, 800);
        using var g = Graphics.FromImage(image);
        table.Columns.Add("اليوم", typeof(string));
        for (var column = 1; column < 14; column++)
            table.Columns.Add("مؤشر يومي " + column, typeof(decimal));
        for (var day = 0; day < 80; day++)
        {
            var row = new object[14];
            row[0] = "2026-09-" + (day + 1);
            // Every numeric cell holds the same negative value, so all numeric columns need the
            // same width.
            for (var column = 1; column < 14; column++) row[column] = -40.25M;
            table.Rows.Add(row);
        }

        using var layout = new DataTablePrintPreview.TablePrintLayout(
            "الأداء اليومي", "فحص الصفحات", table);
        var firstJobPages = 0;
        // Two jobs with Reset between them stand in for preview followed by print. The second job
        // must produce the same page count, or state left by the first run is dropping pages.
        for (var job = 0; job < 2; job++)
        {
            layout.Reset();
            var pages = 0;
            while (true)
            {
                // Fresh event args are made for each page. PrintPage sets HasMorePages to decide
                // whether the loop continues.
                var args = new PrintPageEventArgs(g, new Rectangle(40, 40, 900, 600),
                    new Rectangle(0, 0, 1100, 800), new PageSettings());
                layout.PrintPage(null, args);
                // The 100-page cap turns a pagination loop that never ends into a test failure.
                if (++pages > 100)
                    throw new InvalidOperationException("Report print pagination did not terminate.");
                if (!args.HasMorePages) break;
            }
            if (pages <= 1) throw new InvalidOperationException(
                "Wide long report did not paginate.");
            if (job == 0) firstJobPages = pages;
            else if (pages != firstJobPages)
                throw new InvalidOperationException("Printing after preview lost pages.");
            // Reads the private columnGroups field. Every group must start with the day column so
            // each printed slice of columns can still be matched to its row.
            var groups = (System.Collections.Generic.List<System.Collections.Generic.List<System.Data.DataColumn>>)
                typeof(DataTablePrintPreview.TablePrintLayout).GetField("columnGroups",
                    BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(layout)!;
            foreach (var group in groups)
                if (group[0].ColumnName != "اليوم")
                    throw new InvalidOperationException(
                        "A printed column group lost its day identifier.");
        }
        layout.Reset();
        var rejectedUnfittableRow = false;
        try
        {
            // A 300×100 page is too small for a header and a row. The layout must throw
            // InvalidOperationException rather than emit pages that make no progress.
            layout.PrintPage(null, new PrintPageEventArgs(g, new Rectangle(0, 0, 300, 100),
                new Rectangle(0, 0, 300, 100), new PageSettings()));
        }
        catch (InvalidOperationException)
        {
            rejectedUnfittableRow = true;
        }
        if (!rejectedUnfittableRow)
            throw new InvalidOperationException(
                "Unprintable page must fail instead of generating endless pages.");

        // Checks that IsRightToLeft follows the constructor flag. Both layouts then print one page
        // through the same args object, which only needs to complete without throwing.
        using var rightToLeft = new DataTablePrintPreview.TablePrintLayout(
            "تقرير", "اختبار RTL", table, useRightToLeft: true);
        using var leftToRight = new DataTablePrintPreview.TablePrintLayout(
            "Report", "LTR test", table, useRightToLeft: false);
        if (!rightToLeft.IsRightToLeft || leftToRight.IsRightToLeft)
            throw new InvalidOperationException(
                "Printed report direction does not follow the requested language direction.");
        var directionArgs = new PrintPageEventArgs(g, new Rectangle(40, 40, 900, 600),
            new Rectangle(0, 0, 1100, 800), new PageSettings());
        rightToLeft.PrintPage(null, directionArgs);
        leftToRight.PrintPage(null, directionArgs);
    }

    /// <summary>
    /// For each language, shows a Billing form, selects a mixed-script item, and checks at four
    /// viewports that the visible cart columns fit the grid while the selection text stays
    /// unchanged.
    /// </summary>
    private static void VerifyBillingMixedSelectionAndColumns()
    {
        foreach (var english in new[] { false, true })
        {
        using var form = new Billing(true, english);
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(-20000, -20000);
        form.Show();
        var combo = Require<ComboBox>(form, "MediComboCb");
        combo.Items.Add("باراسيتامول 500 mg");
        combo.SelectedIndex = combo.Items.Count - 1;
        if (combo.Text != "باراسيتامول 500 mg" ||
            (string)combo.SelectedItem! != "باراسيتامول 500 mg")
            throw new InvalidOperationException("BILLING_MIXED_SELECTION_CHANGED");
        // These lookups discard their results and serve only as presence checks through Require.
        Require<AntdUI.Button>(form, "btnSavePdf");
        Require<AntdUI.Button>(form, "btnCancelSavedInvoice");
        Require<Checkbox>(form, "chkUseCustomerCredit");
        foreach (var viewport in new[] {
            new Size(960, 640), new Size(1024, 768), new Size(1366, 768), new Size(1920, 1080) })
        {
            Prepare(form, viewport);
            // Workspace layout is refreshed and messages are pumped so column widths are final
            // before they are summed.
            CommerceWorkspaceTheme.RefreshLayout(form);
            System.Windows.Forms.Application.DoEvents();
            var grid = Require<DataGridView>(form, "BillingGV");
            // The sum of visible column widths must not exceed the grid's client width, or some
            // column is cut off. The total and remove columns must stay visible.
            var requiredColumnWidth = grid.Columns.Cast<DataGridViewColumn>()
                .Where(column => column.Visible).Sum(column => column.Width);
            if (requiredColumnWidth > grid.ClientSize.Width ||
                !grid.Columns["TotalAmount"].Visible ||
                !grid.Columns["RemoveCartItem"].Visible)
                throw new InvalidOperationException("BILLING_CART_COLUMNS_CLIPPED size=" +
                    viewport + " columns=" + requiredColumnWidth + " width=" + grid.ClientSize.Width);
            if (combo.Text != "باراسيتامول 500 mg")
                throw new InvalidOperationException("BILLING_MIXED_SELECTION_CHANGED_ON_RESIZE");
        }
        }
    }

    /// <summary>
    /// Checks that typing into the quantity input never rewrites what the user entered, even when
    /// the value is invalid or larger than the available stock.
    /// </summary>
    private static void VerifyQuantityEditingPreservesInput()
    {
        using var form = new Billing();
        var combo = Require<ComboBox>(form, "MediComboCb");
        var text = Require<Input>(form, "txtQuantity");
        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
        var handler = typeof(Billing).GetMethod("MedicineSelectionChanged", flags)!;
        // A delegate built from the same target and method compares equal to the form's own
        // subscription, so -= detaches MedicineSelectionChanged and selecting the item below does
        // not run it.
        combo.SelectedIndexChanged -= (EventHandler)Delegate.CreateDelegate(
            typeof(EventHandler), form, handler);
        combo.Items.Add("صنف تحقق الكمية");
        combo.SelectedIndex = combo.Items.Count - 1;
        // Sets the private stock preview to 5, so some candidates exceed the available quantity.
        typeof(Billing).GetField("selectedStockPreview", flags)!.SetValue(form, 5);

        // Candidates cover empty, zero, values above the stock of 5, non-numeric text, 2147483648
        // (int.MaxValue + 1) and a valid 3. Each must read back exactly as typed.
        foreach (var candidate in new[] { "", "0", "12", "123", "abc", "2147483648", "3" })
        {
            text.Text = candidate;
            if (text.Text != candidate)
                throw new InvalidOperationException(
                    "Quantity editing unexpectedly replaced user input: " + candidate);
        }
    }
}
