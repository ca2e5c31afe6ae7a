/*
 * Self-checks for the journal entries form that build a real form, show it off-screen, drive its
 * responsive layout at several client sizes and throw InvalidOperationException at the first
 * broken rule, with a message naming the size and measured values. The first method reuses one
 * form across four sizes to check region bounds, editor heights, text direction, toolbar buttons,
 * balanced preview totals and compact navigation. It then calls private date validation and save
 * methods through reflection and checks the window chrome. The second method repeats viewport
 * checks for every theme, entry kind, direction and size, then tests grid double-click removal and
 * the outer minimum size. It restores the saved theme setting afterwards.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Runs the mixed-text and context-value suites first, then one shared form is laid out at each
    /// size in turn, so anything left by an earlier size carries into the next one.
    /// </summary>
    private static void VerifyJournalEntriesLayout()
    {
        JournalMixedTextSelfTests.Verify();
        JournalContextValueSelfTests.Verify();
        // The using declaration disposes the form when the method ends, including when a check
        // throws.
        using var form = new JournalEntriesForm("معاينة القيد اليومي", "Manual", true);
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.Manual;
        // The far negative location keeps the shown window out of view, while Show creates real
        // window handles so sizes come from an actual layout pass.
        form.Location = new Point(-20000, -20000);
        form.Show();

        // Three of these widths fall below the 1120 compact threshold used further down; only 1280
        // exercises the wide layout.
        foreach (var size in new[]
        {
            new Size(760, 600),
            new Size(960, 600),
            new Size(1024, 650),
            new Size(1280, 760)
        })
        {
            // Prepare runs with the target size before ApplyResponsiveLayout, and every lookup
            // below happens after both, so the values read belong to the current size.
            Prepare(form, size);
            form.ApplyResponsiveLayout();

            var header = Require<TableLayoutPanel>(form, "journalHeaderFields");
            var lineFields = Require<TableLayoutPanel>(form, "journalLineFields");
            var toolbar = Require<Panel>(form, "journalToolbar");
            var footer = Require<Panel>(form, "journalFooterInfo");
            var totals = Require<Label>(form, "journalTotals");
            var titleBar = Require<Panel>(form, "journalTitleBar");
            var title = Require<Label>(form, "journalScreenTitle");
            var grid = Require<DataGridView>(form, "journalLinesGrid");
            var account = Require<ComboBox>(form, "journalAccount");
            var currency = Require<AntdUI.Select>(form, "journalCurrency");
            var branch = Require<ComboBox>(form, "journalBranch");
            var status = Require<TextBox>(form, "journalEntryStatus");
            var costCenter = Require<ComboBox>(form, "journalCostCenter");
            var number = Require<TextBox>(form, "journalEntryNumber");
            var date = Require<AntdUI.DatePicker>(form, "journalEntryDate");
            var debit = Require<AntdUI.Input>(form, "journalDebit");
            var credit = Require<AntdUI.Input>(form, "journalCredit");
            var exchangeRate = Require<AntdUI.Input>(form, "journalExchangeRate");
            var lineDate = Require<AntdUI.Input>(form, "journalLineDate");
            var description = Require<TextBox>(form, "journalHeaderDescription");
            var addLine = Require<AntdUI.Button>(form, "postJournalLine");
            // Several editors are checked through Parent or Parent.Parent, so the 44 px rule
            // applies to the container that draws the visible box rather than the inner control.
            foreach (Control field in new Control[]
            {
                account.Parent, currency, branch.Parent.Parent, status.Parent,
                costCenter.Parent.Parent, number.Parent, date, debit, credit,
                exchangeRate, lineDate, description.Parent
            })
            {
                // For example, an editor container that measures 40 at 760x600 throws with its
                // Name and the size.
                if (field.Height < 44)
                {
                    throw new InvalidOperationException(
                        "Journal editor below shared input height: " + field.Name +
                        "=" + field.Height + " at " + size);
                }
            }
            var primary = Require<FlowLayoutPanel>(form, "journalPrimaryActions");
            var secondary = Require<FlowLayoutPanel>(form, "journalSecondaryActions");
            // Only the horizontal extent is checked here; vertical overflow of these regions is
            // handled through scrolling in the viewport method.
            RequireHorizontallyInside(form, header, "journal header " + size);
            RequireHorizontallyInside(form, lineFields, "journal line fields " + size);
            RequireHorizontallyInside(form, toolbar, "journal toolbar " + size);
            RequireHorizontallyInside(form, grid, "journal lines " + size);
            // 760, 960 and 1024 give compact = true; 1280 gives false.
            bool compact = size.Width < 1120;
            // One combined condition with an empty true branch: compact layouts need a header of
            // at least 120 and line fields of at least 210, plus a grid of at least 80, while wide
            // layouts need 130 and 160. Text editors must be right-to-left and numeric, date and
            // currency editors left-to-right. The message below echoes only some of these values;
            // title, colour, status text and number text are not reported, so a failure showing
            // plausible numbers points at those conditions.
            if (titleBar.Top == 0 && title.Text == form.Text &&
                toolbar.Dock == DockStyle.Bottom && toolbar.Bottom == form.ClientSize.Height &&
                toolbar.BackColor == UiTheme.Surface && footer.BackColor == UiTheme.Surface &&
                totals.ForeColor == UiTheme.Text && header.Height >= (compact ? 120 : 130) &&
                lineFields.Height >= (compact ? 210 : 160) && (!compact || grid.Height >= 80) &&
                toolbar.Height >= 60 &&
                grid.ReadOnly &&
                account.RightToLeft == RightToLeft.Yes &&
                branch.RightToLeft == RightToLeft.Yes &&
                status.RightToLeft == RightToLeft.Yes && status.ReadOnly &&
                status.Text == "يُعتمد عند الحفظ" &&
                costCenter.RightToLeft == RightToLeft.Yes &&
                account.Items.Count == 2 && currency.Items.Count == 2 &&
                account.SelectedIndex >= 0 && currency.SelectedIndex >= 0 &&
                date.Height >= 44 && date.RightToLeft == RightToLeft.No &&
                date.AccessibleName == "تاريخ القيد" &&
                date.Value.HasValue &&
                number.RightToLeft == RightToLeft.Yes &&
                number.Text == "تلقائي عند الحفظ" &&
                debit.RightToLeft == RightToLeft.No &&
                credit.RightToLeft == RightToLeft.No &&
                exchangeRate.RightToLeft == RightToLeft.No &&
                lineDate.RightToLeft == RightToLeft.No &&
                currency.RightToLeft == RightToLeft.No &&
                description.RightToLeft == RightToLeft.Yes &&
                addLine.AccessibleName == "تنزيل سطر القيد" && grid.Rows.Count == 2 &&
                form.MinimumSize.Width <= 760 && form.MinimumSize.Height <= 600)
            {
            }
            else
            {
                throw new InvalidOperationException(
                    "Journal entries check failed at " + size +
                    ": headerHeight=" + header.Height +
                    ", lineFieldsHeight=" + lineFields.Height +
                    ", gridHeight=" + grid.Height +
                    ", toolbarHeight=" + toolbar.Height +
                    ", gridReadOnly=" + grid.ReadOnly +
                    ", accountRTL=" + account.RightToLeft +
                    ", currencyRTL=" + currency.RightToLeft +
                    ", branchRTL=" + branch.RightToLeft +
                    ", statusRTL=" + status.RightToLeft +
                    ", costCenterRTL=" + costCenter.RightToLeft +
                    ", accountItems=" + account.Items.Count +
                    ", currencyItems=" + currency.Items.Count +
                    ", accountSelected=" + account.SelectedIndex +
                    ", currencySelected=" + currency.SelectedIndex +
                    ", debitRTL=" + debit.RightToLeft +
                    ", creditRTL=" + credit.RightToLeft +
                    ", exchangeRTL=" + exchangeRate.RightToLeft +
                    ", lineDateRTL=" + lineDate.RightToLeft +
                    ", descriptionRTL=" + description.RightToLeft +
                    ", addNameMatchesText=" + (addLine.AccessibleName == addLine.Text) +
                    ", addName='" + addLine.AccessibleName +
                    "', addText='" + addLine.Text +
                    "', rows=" + grid.Rows.Count +
                    ", min=" + form.MinimumSize + ".");
            }
            // Every primary button is checked, visible or not, for bounds inside its panel, a
            // 44x44 minimum, a 1px border and the theme primary colour.
            foreach (var button in primary.Controls.OfType<AntdUI.Button>())
            {
                RequireInside(primary, button, "journal primary action " + size);
                if (button.Width < 44 ||
                    button.Height < 44 ||
                    button.BorderWidth != 1F ||
                    button.DefaultBorderColor != UiTheme.Primary)
                {
                    throw new InvalidOperationException(
                        "Journal primary action lost the green 44px outline at " + size + ".");
                }
            }
            // Only visible secondary buttons are checked, because compact layouts hide some of
            // them.
            foreach (var button in secondary.Controls.OfType<AntdUI.Button>().Where(button => button.Visible))
            {
                RequireInside(secondary, button, "journal secondary action " + size);
                if (button.Width < 44 ||
                    button.Height < 44 ||
                    button.BorderWidth != 1F ||
                    button.DefaultBorderColor != UiTheme.Primary)
                {
                    throw new InvalidOperationException(
                        "Journal secondary action lost the green 44px outline at " + size + ".");
                }
            }
            // Sums the local debit and credit columns over every grid row; Convert.ToDecimal turns
            // a null cell into 0. For example, rows 100/0 and 0/100 give 100 on both sides and
            // pass.
            decimal debitTotal = 0, creditTotal = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                debitTotal += Convert.ToDecimal(row.Cells["مدين محلي"].Value);
                creditTotal += Convert.ToDecimal(row.Cells["دائن محلي"].Value);
            }
            if (debitTotal != creditTotal)
            {
                throw new InvalidOperationException(
                    "The in-memory journal preview must remain balanced at " + size + ".");
            }
            // Uses the same 1120 threshold as compact. Any visible first-line, last-line or
            // new-entry button throws, and so does a missing visible previous-line or next-line
            // button.
            if (size.Width < 1120)
            {
                if (secondary.Controls.OfType<AntdUI.Button>().Any(button =>
                        button.Visible && (button.AccessibleName == "السطر الأول" ||
                                           button.AccessibleName == "السطر الأخير" ||
                                           button.AccessibleName == "بدء قيد جديد")) ||
                    !secondary.Controls.OfType<AntdUI.Button>().Any(button =>
                        button.Visible && button.AccessibleName == "السطر السابق") ||
                    !secondary.Controls.OfType<AntdUI.Button>().Any(button =>
                        button.Visible && button.AccessibleName == "السطر التالي"))
                {
                    throw new InvalidOperationException(
                        "Compact journal toolbar must preserve visible adjacent navigation and avoid duplicate actions.");
                }
            }
        }

        // An entry with an empty accounting date must not be accepted.
        var entryDate = Require<AntdUI.DatePicker>(form, "journalEntryDate");
        // The status label is where the date and save checks below expect their message text to
        // appear.
        var journalStatus = Require<Label>(form, "journalStatus");
        // Looks up a private instance method by name; a null result throws a clear error instead
        // of failing later with a null dereference.
        var localDateMethod = typeof(JournalEntriesForm).GetMethod(
            "TryGetJournalDate", BindingFlags.NonPublic | BindingFlags.Instance);
        if (localDateMethod is null)
        {
            throw new InvalidOperationException("Journal date validation is unavailable.");
        }
        // With the date cleared, the method must return false and write the expected prompt into
        // the status label.
        entryDate.Value = null;
        // The array's single element stands for the method's out argument: reflection copies the
        // written value back into the array, so MinValue is only the starting value.
        object[] emptyDateInvocation = { DateTime.MinValue };
        if ((bool)localDateMethod.Invoke(form, emptyDateInvocation) ||
            !journalStatus.Text.Contains("اختر تاريخ"))
        {
            throw new InvalidOperationException("Journal accepted an empty accounting date.");
        }
        // With a fixed date chosen, the method must return true and hand back exactly that value,
        // time part included, through the array element.
        entryDate.Value = new DateTime(2026, 9, 24);
        object[] chosenDateInvocation = { DateTime.MinValue };
        if (!(bool)localDateMethod.Invoke(form, chosenDateInvocation) ||
            (DateTime)chosenDateInvocation[0] != new DateTime(2026, 9, 24))
        {
            throw new InvalidOperationException("Journal changed the selected accounting date.");
        }

        // The async save is run to completion with GetResult and must return 0 and leave the
        // preview-only message. A null lookup short-circuits before the invoke.
        var saveMethod = typeof(JournalEntriesForm).GetMethod(
            "SaveEntryAsync", BindingFlags.NonPublic | BindingFlags.Instance);
        if (saveMethod is null ||
            ((Task<int>)saveMethod.Invoke(form, new object[] { false }))
                .GetAwaiter().GetResult() != 0 ||
            !journalStatus.Text.Contains("المعاينة للعرض فقط"))
        {
            throw new InvalidOperationException(
                "Journal preview allowed a persistent accounting entry.");
        }

        // Checked once after the size loop, since border style and boxes do not depend on size.
        if (form.FormBorderStyle != FormBorderStyle.Sizable ||
            !form.MaximizeBox || !form.MinimizeBox)
        {
            throw new InvalidOperationException(
                "Journal entries must support resize, maximize, and minimize.");
        }
    }


    /// <summary>
    /// Builds four forms, one per theme and entry kind, and lays each out in two directions at four
    /// sizes, giving eight layout passes per form and 32 in total.
    /// </summary>
    private static void VerifyJournalEditorViewport()
    {
        // The theme setting is shared application state, so the current value is saved before the
        // loops change it.
        string savedTheme = telvitia.Properties.Setings.Default.ThemeMode;
        try
        {
            foreach (string theme in new[] { "Light", "Dark" })
            {
                foreach (string kind in new[] { "Manual", "OpeningEntry" })
                {
                    // The theme is set before each form is built, and each form is disposed at the
                    // end of its kind iteration.
                    telvitia.Properties.Setings.Default.ThemeMode = theme;
                    using var form = new JournalEntriesForm("معاينة تأقلم القيد", kind, true);
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-20000, -20000);
                    form.Show();
                    // DoEvents processes queued messages so pending layout finishes before
                    // controls are looked up and measured.
                    Application.DoEvents();
                    var viewport = Require<PhysicalScrollViewport>(form, "journalEditorViewport");
                    var grid = Require<DataGridView>(form, "journalLinesGrid");
                    var addLine = Require<AntdUI.Button>(form, "postJournalLine");

                    foreach (bool leftToRight in new[] { false, true })
                    {
                        foreach (var size in new[]
                        {
                            new Size(760, 600),
                            new Size(960, 640),
                            new Size(1366, 768),
                            new Size(1920, 1080)
                        })
                        {
                            // Direction is reapplied on every pass, followed by Prepare, layout
                            // and DoEvents, so each size is measured in the intended direction.
                            UiDirection.Apply(form, leftToRight);
                            Prepare(form, size);
                            form.ApplyResponsiveLayout();
                            Application.DoEvents();
                            // The viewport must stay left-to-right even when the form is
                            // right-to-left, must never show a horizontal scrollbar, and must keep
                            // the grid at 128 or taller and the add button 44 or taller and 180 or
                            // narrower.
                            if (viewport.RightToLeft != RightToLeft.No ||
                                viewport.HorizontalScroll.Visible ||
                                grid.Height < 128 ||
                                addLine.Height < 44 || addLine.Width > 180)
                            {
                                throw new InvalidOperationException(
                                    "Journal viewport/action size invalid at " + size +
                                    "; grid=" + grid.Height +
                                    "; scroll=" + viewport.HorizontalScroll.Visible +
                                    "; action=" + addLine.Size);
                            }

                            // Fifteen editors; names ending in Frame refer to containers, while
                            // the others refer to the editor control itself.
                            foreach (var name in new[]
                            {
                                "journalBranchFrame", "journalEntryNumberFrame",
                                "journalEntryDate", "journalEntryStatusFrame",
                                "journalHeaderDescriptionFrame", "journalAccountFrame",
                                "journalReferenceNumber", "journalCostCenterFrame",
                                "journalDebit", "journalCredit",
                                "journalExchangeRate", "journalCurrency",
                                "journalLocalValue", "journalLineDate",
                                "journalLineDescriptionFrame"
                            })
                            {
                                var field = Require<Control>(form, name);
                                if (field.Height < 44)
                                {
                                    throw new InvalidOperationException(
                                        "Journal field height lost at " + size + ": " + name);
                                }
                                // After the bounds check, the parent must hold exactly one Label,
                                // since Single throws on none or several, and that label's bottom
                                // must be at or above the field's top.
                                RequireInside(field.Parent, field, "journal 44px editor " + name);
                                // The separated caption must remain above, not
                                // overlap, the interactive field.
                                if (field.Parent!.Controls.OfType<Label>().Single().Bottom > field.Top)
                                {
                                    throw new InvalidOperationException(
                                        "Journal caption overlaps editor " + name);
                                }
                                // Scrolls the whole captioned group into view, then maps the
                                // field's screen origin into viewport client coordinates and
                                // requires the full rectangle to lie inside the visible client
                                // area.
                                viewport.ScrollControlIntoView(field.Parent!);
                                Application.DoEvents();
                                var fieldRectangle = new Rectangle(
                                    viewport.PointToClient(field.PointToScreen(Point.Empty)),
                                    field.Size);
                                if (!viewport.ClientRectangle.Contains(fieldRectangle))
                                {
                                    throw new InvalidOperationException(
                                        "Journal field cannot scroll into view " + name +
                                        " at " + size + "; visible=" + fieldRectangle +
                                        "; viewport=" + viewport.ClientRectangle);
                                }
                            }

                            // The add-line button gets the same scroll-into-view and containment
                            // check as the fields.
                            viewport.ScrollControlIntoView(addLine);
                            Application.DoEvents();
                            var addLineRectangle = new Rectangle(
                                viewport.PointToClient(addLine.PointToScreen(Point.Empty)),
                                addLine.Size);
                            if (!viewport.ClientRectangle.Contains(addLineRectangle))
                            {
                                throw new InvalidOperationException(
                                    "Journal add action cannot scroll into view.");
                            }
                            // One PASS line is printed for each theme, kind, direction and size
                            // that passed.
                            Console.WriteLine(
                                "PASS journal viewport; Theme=" + theme +
                                "; Kind=" + kind +
                                "; LTR=" + leftToRight +
                                "; Requested=" + size +
                                "; ActualClient=" + form.ClientSize +
                                "; Grid=" + grid.Height);

                            // Both footer labels must sit inside their parent and their wrapped
                            // text must fit their height.
                            foreach (Label footerText in new Label[]
                            {
                                Require<Label>(form, "journalTotals"),
                                Require<Label>(form, "journalStatus")
                            })
                            {
                                RequireInside(footerText.Parent, footerText,
                                    "journal footer text " + size);
                                // The wrap width is the label width minus horizontal padding, held
                                // at no less than 1 so a collapsed label still measures. A
                                // measured height above the label's height counts as clipping.
                                var measured = TextRenderer.MeasureText(
                                    footerText.Text, footerText.Font,
                                    new Size(Math.Max(1, footerText.Width -
                                        footerText.Padding.Horizontal), int.MaxValue),
                                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                                // Left-to-right expects MiddleLeft and right-to-left expects
                                // MiddleRight, so the text starts on the reading edge.
                                if (measured.Height > footerText.Height ||
                                    footerText.TextAlign != (leftToRight
                                        ? ContentAlignment.MiddleLeft
                                        : ContentAlignment.MiddleRight))
                                {
                                    throw new InvalidOperationException(
                                        "Journal footer text clips or starts on wrong edge at " + size);
                                }
                            }

                            var accountCombo = Require<ComboBox>(form, "journalAccount");
                            var accountBorder = Require<AntdUI.Panel>(form, "journalAccountFrame");
                            // Tag is typed object, so != compares references and the frame must
                            // carry that exact marker instance. The cost-centre column must stay
                            // hidden and the action column must keep its expected header text.
                            if (accountCombo.Text != "1000 - الصندوق" ||
                                accountBorder.Tag != DesktopComponents.NativeSelectFrameMarker ||
                                accountBorder.Shadow != 0 ||
                                grid.Columns["CostCenterId"].Visible ||
                                grid.Columns["Action"].HeaderText != "الإجراء")
                            {
                                throw new InvalidOperationException(
                                    "Journal native account or hidden/localized grid presentation changed.");
                            }

                            // The save toolbar must not move with the document.
                            viewport.AutoScrollPosition = Point.Empty;
                            // After scrolling back to the origin, the toolbar must be a direct
                            // child of the form and end flush with the client bottom, so editor
                            // scrolling cannot move it.
                            var saveToolbar = Require<Panel>(form, "journalToolbar");
                            if (saveToolbar.Bottom != form.ClientSize.Height ||
                                saveToolbar.Parent != form)
                            {
                                throw new InvalidOperationException(
                                    "Journal save toolbar scrolled with editor.");
                            }
                        }
                    }

                    // The row count is captured after all layout passes, and each double-click
                    // below is compared against it.
                    int rowCount = grid.Rows.Count;
                    // The protected handler is invoked through reflection to simulate a
                    // double-click without mouse input.
                    var doubleClick = typeof(DataGridView).GetMethod(
                        "OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
                    // Making the account cell of row 0 current means each simulated double-click
                    // acts on a selected line.
                    grid.CurrentCell = grid.Rows[0].Cells["رقم الحساب"];
                    doubleClick.Invoke(grid, new object[]
                    {
                        new DataGridViewCellEventArgs(grid.Columns["رقم الحساب"].Index, 0)
                    });
                    // A double-click on an ordinary detail cell must leave the row count
                    // unchanged.
                    if (grid.Rows.Count != rowCount)
                    {
                        throw new InvalidOperationException("Double-clicking journal details deleted a line.");
                    }
                    doubleClick.Invoke(grid, new object[]
                    {
                        new DataGridViewCellEventArgs(grid.Columns["Action"].Index, -1)
                    });
                    // A header double-click, with row index -1 on the action column, must also
                    // leave the count unchanged.
                    if (grid.Rows.Count != rowCount)
                    {
                        throw new InvalidOperationException("Double-clicking journal header deleted a line.");
                    }
                    // An explicit action cell is the only remove gesture.
                    doubleClick.Invoke(grid, new object[]
                    {
                        new DataGridViewCellEventArgs(grid.Columns["Action"].Index, 0)
                    });
                    // Only the action cell on row 0 removes a line, so the count must drop by
                    // exactly one. This call runs last so the two earlier checks compare against
                    // an unchanged count.
                    if (grid.Rows.Count != rowCount - 1)
                    {
                        throw new InvalidOperationException(
                            "Explicit journal action no longer removes its selected line.");
                    }

                    // Resize the form to its outer minimum size and recheck the grid.
                    OwnedTestWindowViewport.ResizeOuter(form, form.MinimumSize);
                    // The resize to the outer MinimumSize is followed by a fresh layout and
                    // DoEvents before the scrollbar and grid height are checked.
                    form.ApplyResponsiveLayout();
                    Application.DoEvents();
                    if (viewport.HorizontalScroll.Visible || grid.Height < 128)
                    {
                        throw new InvalidOperationException(
                            "Journal outer MinimumSize hides the grid or causes horizontal scrolling.");
                    }
                }
            }
        }
        finally
        {
            // Runs even when a check throws, so a failed run does not leave the last tested theme
            // stored in settings.
            telvitia.Properties.Setings.Default.ThemeMode = savedTheme;
        }
    }
}
