/*
 * Checks the general ledger form and the accounting home form at several window sizes, and throws
 * InvalidOperationException at the first rule a layout breaks. Controls are found by name through
 * Require. The ledger test measures bounds, theme colours, reading direction and control counts,
 * then calls private GeneralLedgerForm members through reflection to check how selected items map
 * to identifiers, how dates are validated, how loads are invalidated and how printing behaves with
 * no rows. The accounting home test runs once per theme mode and switches the language back and
 * forth. A finally block puts back the saved theme setting.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using telvitia.Properties;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// The same form instance is resized three times, so every check below tests how the layout
    /// responds to a resize, not just the layout it was built with.
    /// </summary>
    private static void VerifyGeneralLedgerLayout()
    {
        using (var ledger = new GeneralLedgerForm())
        {
            // The 960 width matches the MinimumSize limit checked at the end. If the minimum grew
            // past 960, a user could not reach that case.
            foreach (var clientSize in new[]
                     {
                         new Size(760, 600),
                         new Size(960, 600),
                         new Size(1280, 760)
                     })
            {
                // Every control is looked up again after Prepare for each size. The checks
                // therefore run against whatever controls carry these names at that moment.
                Prepare(ledger, clientSize);
                var top = Require<Panel>(ledger, "generalLedgerTop");
                var header = Require<Panel>(ledger, "generalLedgerHeader");
                var title = Require<Label>(header, "generalLedgerTitle");
                var footer = Require<Panel>(ledger, "generalLedgerActionsHost");
                var filters = Require<TableLayoutPanel>(ledger, "generalLedgerFilters");
                var actions = Require<FlowLayoutPanel>(ledger, "generalLedgerActions");
                var summary = Require<FlowLayoutPanel>(ledger, "generalLedgerSummary");
                var grid = Require<DataGridView>(ledger, "generalLedgerGrid");
                var status = Require<Label>(ledger, "generalLedgerStatus");
                var account = Require<ComboBox>(ledger, "generalLedgerAccount");
                var sortBy = Require<Select>(ledger, "generalLedgerSortBy");
                var sourceType = Require<Select>(ledger, "generalLedgerDocumentType");
                var fromDate = Require<DatePicker>(ledger, "generalLedgerFromDate");
                var toDate = Require<DatePicker>(ledger, "generalLedgerToDate");
                // Each label ends with Size.ToString(), so a failure reads, for example, "general
                // ledger grid {Width=760, Height=600}".
                RequireHorizontallyInside(ledger, top, "general ledger top " + clientSize);
                RequireHorizontallyInside(ledger, footer, "general ledger footer " + clientSize);
                RequireHorizontallyInside(ledger, filters, "general ledger filters " + clientSize);
                RequireHorizontallyInside(ledger, actions, "general ledger actions " + clientSize);
                RequireHorizontallyInside(ledger, summary, "general ledger summary " + clientSize);
                RequireHorizontallyInside(ledger, grid, "general ledger grid " + clientSize);
                // Combines the structural rules: four filter columns, at least 176 px of filters,
                // exactly four actions, a summary at least 108 px high, a read-only grid, a footer
                // docked flush with the client bottom that holds the actions, a grid ending above
                // the footer, an 80 px header with the title at top 4, no duplicate title label in
                // the top panel, and a left-to-right account box.
                if (filters.ColumnCount != 4 || filters.Height < 176 ||
                    actions.Controls.Count != 4 || summary.Height < 108 ||
                    !grid.ReadOnly || footer.Dock != DockStyle.Bottom ||
                    footer.Bottom != ledger.ClientSize.Height || actions.Parent != footer ||
                    grid.Bottom > footer.Top || header.Height != 80 ||
                    title.Text != "حركة حساب خلال فترة" || title.Parent != header ||
                    title.Top != 4 ||
                    top.Controls.OfType<Label>()
                       .Any(label => label.Text == "حركة حساب خلال فترة") ||
                    string.IsNullOrWhiteSpace(status.Name) ||
                    account.RightToLeft != RightToLeft.No)
                {
                    // The message reports only some of the tested values. If every reported value
                    // looks right, the failure lies in one of the unreported conditions, such as
                    // footer placement or the title.
                    throw new InvalidOperationException(
                        "General ledger layout or RTL input policy is invalid at " +
                        clientSize + ": columns=" + filters.ColumnCount +
                        ", filtersHeight=" + filters.Height +
                        ", actions=" + actions.Controls.Count +
                        ", summaryHeight=" + summary.Height +
                        ", gridReadOnly=" + grid.ReadOnly +
                        ", status=" + status.Name +
                        ", accountRTL=" + account.RightToLeft + ".");
                }
                // Controls.Find with true searches the whole control tree, so the currency control
                // must not exist anywhere. Captions are checked only on labels inside Panels that
                // sit directly in the filter table.
                if (ledger.Controls.Find("generalLedgerCurrency", true).Length != 0 ||
                    filters.Controls
                        .OfType<Panel>()
                        .SelectMany(panel => panel.Controls.OfType<Label>())
                        .Any(label => label.Text == "الفرع" || label.Text == "العملة" ||
                                      label.Text == "نوع الطباعة"))
                {
                    throw new InvalidOperationException(
                        "General ledger shows filters that do not affect its query at " +
                        clientSize + ".");
                }
                // The 400 px cap on the top area and the 100 px floor on the grid are tested at
                // every size, including the 600 px high ones.
                if (top.Height > 400 || grid.Height < 100 ||
                    summary.HorizontalScroll.Visible ||
                    ledger.Controls.Find("generalLedgerModes", true).Length != 0)
                {
                    throw new InvalidOperationException(
                        "General ledger leaves too little room for data or shows nonfunctional modes at " +
                        clientSize + ".");
                }
                // Color equality compares more than ARGB values, so a known colour and an ARGB
                // colour with the same channels are treated as different. The theme values must be
                // assigned as they are.
                if (top.BackColor != UiTheme.Surface || filters.BackColor != UiTheme.Surface ||
                    summary.BackColor != UiTheme.SurfaceVariant ||
                    Require<Checkbox>(ledger, "generalLedgerIncludeOpening").ForeColor != UiTheme.Text ||
                    Require<Checkbox>(ledger, "generalLedgerIncludePrevious").ForeColor != UiTheme.Text)
                {
                    throw new InvalidOperationException(
                        "General ledger filter and summary surfaces do not follow the theme at " +
                        clientSize + ".");
                }
                // Only AntdUI panels in the summary are examined, and each needs at least one bold
                // label in the theme text colour. A panel must also fit inside the summary's
                // client width, because horizontal scrolling is rejected.
                foreach (var summaryPanel in summary.Controls.OfType<global::AntdUI.Panel>())
                {
                    if (!summaryPanel.Controls.OfType<Label>()
                        .Any(label => label.Font.Bold && label.ForeColor == UiTheme.Text))
                    {
                        throw new InvalidOperationException(
                            "General ledger summary title is unreadable in the current theme at " +
                            clientSize + ".");
                    }
                    if (summaryPanel.Left < 0 || summaryPanel.Right > summary.ClientSize.Width)
                    {
                        throw new InvalidOperationException(
                            "General ledger summary requires horizontal scrolling at " +
                            clientSize + ".");
                    }
                }
                // 44 px is the minimum height used for every interactive control in these tests.
                // The dates must start non-null, because the empty-date case later clears one of
                // them on purpose.
                if (fromDate.Height < 44 || toDate.Height < 44 ||
                    fromDate.RightToLeft != RightToLeft.No || toDate.RightToLeft != RightToLeft.No ||
                    fromDate.Value is null || toDate.Value is null)
                {
                    throw new InvalidOperationException(
                        "General ledger date fields lost their accessible AntdUI layout at " +
                        clientSize + ".");
                }
                // The sort selector has two entries and the source selector six, and both must
                // default to the first. Index 3 of the source list is later expected to map to
                // "SalesInvoice".
                if (sortBy.Height < 44 || sourceType.Height < 44 ||
                    sortBy.Items.Count != 2 || sourceType.Items.Count != 6 ||
                    sortBy.SelectedIndex != 0 || sourceType.SelectedIndex != 0)
                {
                    throw new InvalidOperationException(
                        "General ledger sort and source selectors lost their AntdUI defaults at " +
                        clientSize + ".");
                }
                // The expected order follows UiDirection.IsLeftToRight rather than the form's own
                // RightToLeft value.
                if (actions.FlowDirection != (UiDirection.IsLeftToRight
                        ? FlowDirection.LeftToRight
                        : FlowDirection.RightToLeft))
                {
                    throw new InvalidOperationException(
                        "General ledger actions are not ordered from the reading edge at " +
                        clientSize + ".");
                }
                // A child that is not an AntdUI button becomes null through the as cast. The
                // message then reports -1, Color.Empty and an empty name, and the throw stops
                // RequireInside from ever receiving null.
                foreach (Control control in actions.Controls)
                {
                    var action = control as global::AntdUI.Button;
                    if (action is null ||
                        action.Height < 44 || action.BorderWidth != 1 ||
                        action.DefaultBorderColor != UiTheme.Primary ||
                        string.IsNullOrWhiteSpace(action.IconSvg) ||
                        string.IsNullOrWhiteSpace(action.AccessibleName))
                    {
                        throw new InvalidOperationException(
                            "General ledger action lost its accessible outlined style at " +
                            clientSize + ": type=" + control.GetType().Name +
                            ", height=" + (action is null ? -1 : action.Height) +
                            ", border=" + (action is null ? -1 : action.BorderWidth) +
                            ", color=" + (action is null ? System.Drawing.Color.Empty : action.DefaultBorderColor) +
                            ", icon=" + (action is not null && !string.IsNullOrWhiteSpace(action.IconSvg)) +
                            ", name=" + (action is null ? string.Empty : action.AccessibleName) + ".");
                    }
                    RequireInside(actions, action, "general ledger action " + clientSize);
                }
            }

            // After the loop the form is left at 1280×760. The controls are looked up once more
            // for the behaviour checks.
            var ledgerFromDate = Require<DatePicker>(ledger, "generalLedgerFromDate");
            var ledgerToDate = Require<DatePicker>(ledger, "generalLedgerToDate");
            var ledgerSourceType = Require<Select>(ledger, "generalLedgerDocumentType");
            var ledgerAccount = Require<ComboBox>(ledger, "generalLedgerAccount");
            var costCenter = Require<ComboBox>(ledger, "generalLedgerCostCenter");
            // With the item "1100 - …" selected, SelectedAccount must return just "1100", the text
            // before the separator.
            ledgerAccount.Items.Add("1100 - الصندوق Cash");
            ledgerAccount.SelectedIndex = 0;
            costCenter.Items.Add("الكل");
            costCenter.Items.Add("بدون مركز تكلفة");
            costCenter.Items.Add("10 - الفرع الرئيسي");
            // Index 2 is the item beginning "10 - ", so SelectedLedgerCostCenterId must return the
            // number 10 and not the first two "all" or "none" entries.
            costCenter.SelectedIndex = 2;
            // Private members are found by exact name. Renaming one makes GetMethod return null,
            // and the test reports that as unavailable instead of throwing a null reference.
            var selectedAccountMethod = typeof(GeneralLedgerForm)
                .GetMethod("SelectedAccount", BindingFlags.Instance | BindingFlags.NonPublic);
            var selectedCostCenterMethod = typeof(GeneralLedgerForm)
                .GetMethod("SelectedLedgerCostCenterId", BindingFlags.Instance | BindingFlags.NonPublic);
            // The casts require SelectedAccount to return string and SelectedLedgerCostCenterId to
            // return int?. Any other return type throws InvalidCastException.
            if (selectedAccountMethod == null || selectedCostCenterMethod == null ||
                !string.Equals((string)selectedAccountMethod.Invoke(ledger, null), "1100", StringComparison.Ordinal) ||
                ((int?)selectedCostCenterMethod.Invoke(ledger, null)) != 10)
            {
                throw new InvalidOperationException(
                    "General ledger selectors changed account or cost-center identifiers.");
            }
            var selectedSourceType = typeof(GeneralLedgerForm)
                .GetMethod("SelectedLedgerSourceType", BindingFlags.Instance | BindingFlags.NonPublic);
            if (selectedSourceType == null)
            {
                throw new InvalidOperationException("General ledger source mapping is unavailable.");
            }
            // The query code must come from the item's position, not its localized caption. The
            // ordinal comparison needs an exact "SalesInvoice".
            ledgerSourceType.SelectedIndex = 3;
            if (!string.Equals((string)selectedSourceType.Invoke(ledger, null),
                    "SalesInvoice", System.StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Localized ledger source text changed the query code.");
            }
            // The source filter goes back to the first entry so the later load and print checks
            // run without the source filter set.
            ledgerSourceType.SelectedIndex = 0;
            var ledgerStatus = Require<Label>(ledger, "generalLedgerStatus");
            var tryGetDateRangeMethod = typeof(GeneralLedgerForm)
                .GetMethod("TryGetDateRange", BindingFlags.Instance | BindingFlags.NonPublic);
            if (tryGetDateRangeMethod == null)
            {
                throw new InvalidOperationException("General ledger date validation is unavailable.");
            }
            // TryGetDateRange is given two DateTime arguments as placeholders, and their values
            // after the call are never read. Only the bool result and the status text count.
            ledgerFromDate.Value = null;
            // With the from date cleared, validation must fail and the status must show the Arabic
            // prompt for choosing a date.
            if ((bool)tryGetDateRangeMethod.Invoke(ledger, new object[] { DateTime.MinValue, DateTime.MinValue }) ||
                !ledgerStatus.Text.Contains("اختر تاريخ"))
            {
                throw new InvalidOperationException("General ledger accepted an empty date.");
            }
            var loadDataAsyncMethod = typeof(GeneralLedgerForm)
                .GetMethod("LoadDataAsync", BindingFlags.Instance | BindingFlags.NonPublic);
            var loadGenerationField = typeof(GeneralLedgerForm)
                .GetField("ledgerLoadGeneration", BindingFlags.Instance | BindingFlags.NonPublic);
            if (loadDataAsyncMethod == null || loadGenerationField == null)
            {
                throw new InvalidOperationException(
                    "General ledger request invalidation is unavailable.");
            }
            // The generation counter is read first. LoadDataAsync is then run to completion
            // synchronously through GetResult, and the counter must rise by exactly one even
            // though the dates are invalid. That bump is what the error message calls invalidating
            // the previous request.
            int loadGenerationBefore = (int)loadGenerationField.GetValue(ledger)!;
            ((Task)loadDataAsyncMethod.Invoke(ledger, null)!).GetAwaiter().GetResult();
            if ((int)loadGenerationField.GetValue(ledger)! != loadGenerationBefore + 1)
            {
                throw new InvalidOperationException(
                    "Invalid ledger filters did not invalidate the previous request.");
            }
            // The from date is set one day after the to date. Validation must reject this inverted
            // range and name the start date in the status.
            ledgerFromDate.Value = new DateTime(2026, 9, 2);
            ledgerToDate.Value = new DateTime(2026, 9, 1);
            if ((bool)tryGetDateRangeMethod.Invoke(ledger, new object[] { DateTime.MinValue, DateTime.MinValue }) ||
                !ledgerStatus.Text.Contains("تاريخ البداية"))
            {
                throw new InvalidOperationException("General ledger accepted an inverted date range.");
            }
            // Moving the to date past the from date makes the range valid, but no rows have been
            // loaded. PrintReport must then refuse and show the no-movements message instead of
            // printing.
            ledgerToDate.Value = new DateTime(2026, 9, 3);
            var printMethod = typeof(GeneralLedgerForm)
                .GetMethod("PrintReport", BindingFlags.Instance | BindingFlags.NonPublic);
            if (printMethod == null)
            {
                throw new InvalidOperationException("General ledger print action is unavailable.");
            }
            printMethod.Invoke(ledger, null);
            if (!ledgerStatus.Text.Contains("لا توجد حركات"))
            {
                throw new InvalidOperationException(
                    "General ledger attempted to print without loaded rows.");
            }
            // A sizable window with minimize and maximize boxes and a minimum width of at most 960
            // lets users reach the compact sizes tested above.
            if (ledger.FormBorderStyle != FormBorderStyle.Sizable ||
                !ledger.MaximizeBox || !ledger.MinimizeBox ||
                ledger.MinimumSize.Width > 960)
            {
                throw new InvalidOperationException(
                    "General ledger must support compact desktop widths with standard window chrome.");
            }
        }
    }

    /// <summary>
    /// Each form is built after the theme mode is set, so each pass checks a form created under
    /// that mode. The global setting is changed during the test and restored afterwards.
    /// </summary>
    private static void VerifyAccountingHomePresentation()
    {
        // The saved value is put back in finally, even if a check throws.
        string original = Setings.Default.ThemeMode;
        try
        {
            foreach (string mode in new[] { "Light", "Dark" })
            {
                Setings.Default.ThemeMode = mode;
                using (var form = new AccountingHomeForm())
                {
                    // The form is shown far off screen and without a taskbar entry, so its handles
                    // and layout exist without a visible window.
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-20000, -20000);
                    form.Show();
                    var footer = Require<FlowLayoutPanel>(form, "accountingHomeFooter");
                    var closeButton = Require<AntdUI.Button>(form, "closeButton");
                    var navigation = Require<FlowLayoutPanel>(form, "tabs");
                    var title = Require<Label>(form, "titleLabel");
                    var grid = Require<TableLayoutPanel>(form, "tileGrid");
                    // Three sizes times three pages times three language passes gives 27 checks
                    // per theme mode, 54 in all.
                    foreach (var size in new[] { new Size(760, 640), new Size(1024, 768), new Size(1366, 768) })
                    {
                        foreach (int page in new[] { 1, 2, 3 })
                        {
                            Prepare(form, size);
                            Application.DoEvents();
                            // The tab is activated through its accessibility object, which runs
                            // the same default action that assistive technology triggers. DoEvents
                            // before and after flushes pending layout and click messages.
                            Require<AntdUI.Button>(form, "accountingPageTab" + page)
                                .AccessibilityObject.DoDefaultAction();
                            Application.DoEvents();
                            // The private activePage field must equal the page number 1, 2 or 3. A
                            // renamed field makes the null-forgiving GetField throw
                            // NullReferenceException.
                            if ((int)typeof(AccountingHomeForm).GetField("activePage",
                                        BindingFlags.Instance | BindingFlags.NonPublic)!
                                    .GetValue(form) != page)
                            {
                                throw new InvalidOperationException(
                                    "Accounting home invocation did not select the requested page.");
                            }
                            // Tiles, tabs, grid cells and tab indices are captured before the
                            // language switches. The dictionaries are keyed by control reference,
                            // so a control recreated with the same content fails the Contains and
                            // lookup checks.
                            var tiles = grid.Controls.Cast<Control>().ToArray();
                            var navigationControls = navigation.Controls.Cast<Control>().ToArray();
                            var stableCells = tiles.ToDictionary(
                                tile => tile, tile => grid.GetPositionFromControl(tile));
                            var stableTabOrder = navigationControls.ToDictionary(
                                tab => tab, tab => tab.TabIndex);
                            // Captions are read from a Title property on each tile's Tag through
                            // reflection. A missing Tag or property throws NullReferenceException
                            // instead of a descriptive error.
                            var captions = tiles.Select(tile =>
                                tile.Tag!.GetType().GetProperty("Title")!.GetValue(tile.Tag)!
                                    .ToString()!).ToArray();
                            // Arabic, then English, then Arabic again checks that switching back
                            // restores everything, not just that one switch works.
                            foreach (bool english in new[] { false, true, false })
                            {
                                form.ApplyPresentation(english);
                                Application.DoEvents();
                                // Counts, cells and tab indices must match the snapshot exactly
                                // after every switch.
                                if (grid.Controls.Count != tiles.Length ||
                                    navigation.Controls.Count != navigationControls.Length ||
                                    tiles.Any(tile => !grid.Controls.Contains(tile) ||
                                                      grid.GetPositionFromControl(tile) != stableCells[tile]) ||
                                    navigationControls.Any(tab => !navigation.Controls.Contains(tab) ||
                                                                  tab.TabIndex != stableTabOrder[tab]))
                                {
                                    throw new InvalidOperationException(
                                        "Accounting language change recreated navigation controls or changed their semantic positions/tab order.");
                                }
                                // Arabic expects RightToLeft.Yes, a MiddleRight title and
                                // right-to-left flow. English expects the opposite, with the title
                                // translated from the Arabic source through UiLanguageCatalog.
                                if (form.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes) ||
                                    grid.RightToLeft != form.RightToLeft ||
                                    title.TextAlign != (english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight) ||
                                    navigation.FlowDirection != (english ? FlowDirection.LeftToRight : FlowDirection.RightToLeft) ||
                                    footer.FlowDirection != navigation.FlowDirection ||
                                    title.Text != (english ? UiLanguageCatalog.Translate("نظام الحسابات") : "نظام الحسابات"))
                                {
                                    throw new InvalidOperationException(
                                        "Accounting center direction/title/navigation does not follow its language.");
                                }
                                // The close button's Bounds are in the footer's coordinates
                                // because its parent is the footer, so comparing them to
                                // footer.ClientRectangle checks that nothing is clipped.
                                if (closeButton.Parent != footer || closeButton.Height < 44 ||
                                    closeButton.BorderWidth != 1 || string.IsNullOrWhiteSpace(closeButton.IconSvg) ||
                                    closeButton.Text != (english ? UiLanguageCatalog.Translate("إغلاق") : "إغلاق") ||
                                    !footer.ClientRectangle.Contains(closeButton.Bounds) || footer.Top < title.Parent.Bottom ||
                                    grid.Bottom > footer.Top || footer.BackColor != UiTheme.Surface)
                                {
                                    throw new InvalidOperationException(
                                        "Accounting center footer is clipped or inconsistent with the design system.");
                                }
                                // The cast requires every tile to be an AntdUI button. Any other
                                // control throws InvalidCastException.
                                for (int index = 0; index < tiles.Length; index++)
                                {
                                    var tile = (global::AntdUI.Button)tiles[index];
                                    string expectedTitle = english
                                        ? UiLanguageCatalog.Translate(captions[index])
                                        : captions[index];
                                    // The tile text only needs to start with the expected title,
                                    // so extra text after it is allowed. The accessible name must
                                    // match the title exactly.
                                    if (tile.AccessibleName != expectedTitle ||
                                        !tile.Text.StartsWith(expectedTitle, StringComparison.Ordinal) ||
                                        string.IsNullOrWhiteSpace(tile.IconSvg) ||
                                        tile.Right > grid.ClientSize.Width || tile.Height < 44)
                                    {
                                        throw new InvalidOperationException(
                                            "Accounting center tile caption/icon does not follow language or fit its grid.");
                                    }
                                    // A tile below the visible grid height is allowed only while
                                    // the vertical scrollbar is visible.
                                    if (tile.Bottom > grid.ClientSize.Height && !grid.VerticalScroll.Visible)
                                    {
                                        throw new InvalidOperationException(
                                            "Accounting center tiles overflow without vertical scrolling.");
                                    }
                                }
                                // After scrolling to the last tile, its whole bounds must sit
                                // inside the grid's client rectangle. This proves the end of the
                                // grid can be reached.
                                grid.ScrollControlIntoView(tiles[tiles.Length - 1]);
                                Application.DoEvents();
                                if (!grid.ClientRectangle.Contains(tiles[tiles.Length - 1].Bounds))
                                {
                                    throw new InvalidOperationException(
                                        "The final accounting center tile is not reachable through scrolling.");
                                }
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            // After the setting is restored, UiTheme.Apply runs on a temporary form, which is
            // disposed when the finally block ends.
            Setings.Default.ThemeMode = original;
            using var restoringForm = new Form();
            UiTheme.Apply(restoringForm);
        }
    }
}
