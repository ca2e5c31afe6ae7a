/*
 * Runs layout and language self-checks on the inventory stock, lot stock, movement summary and
 * turnover report forms, throwing InvalidOperationException at the first mismatch. Each form is
 * shown off-screen and laid out at two sizes through Prepare, and its named controls are looked up
 * with Require. It is then switched to English with ApplyPresentation(true), and its private
 * refresh or bind methods are called by reflection to check the preview status text and the grid
 * direction. Arabic is restored before the form is disposed. The turnover checks also call
 * InventoryService directly to confirm that out-of-range idle days and reversed date ranges are
 * refused.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia {
    internal static partial class ResponsiveLayoutSelfTests {
        private static void VerifyInventoryStockReportLayout() {
            using (var form = new InventoryStockReportForm(false, false, null)) {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // Manual placement far outside any monitor keeps the form out of sight, while Show
                // still gives it real handles and a live layout pass for the size checks.
                form.Location = new Point(-20000, -20000);
                form.Show();
                // Every layout rule must hold at both the compact 860x560 size and the wider
                // 1120x700 size, so a layout that only works when wide fails here.
                foreach (var size in new[] {
                    new Size(860, 560), new Size(1120, 700)
                }) {
                    Prepare(form, size);
                    var footer = Require<FlowLayoutPanel>(form, "inventoryStockFooter");
                    var search = Require<TextBox>(form, "inventoryStockSearch");
                    var searchFrame = Require<AntdUI.Panel>(form,
                        "inventoryStockSearchFrame");
                    var zero = Require<AntdUI.Checkbox>(form,
                        "inventoryStockIncludeZero");
                    var empty = Require<Label>(form, "__GridEmptyState");
                    // The footer must sit flush with the client bottom edge and hold four
                    // controls: the three action buttons checked below plus one more. The search
                    // frame must be at least 250x44 with a radius of ActionRadius(height). Because
                    // nothing is bound yet, the empty-state label must be visible, non-blank and
                    // inside its parent's width. Search direction follows the global UiDirection
                    // flag, but its text alignment stays Left either way.
                    if (footer.Bottom != form.ClientSize.Height
                        || footer.Controls.Count != 4
                        || !zero.Checked
                        || search.AccessibleRole != AccessibleRole.Text
                        || searchFrame.Width < 250 || searchFrame.Height < 44
                        || search.BorderStyle != BorderStyle.None
                        || searchFrame.Radius != DesktopDesignTokens.ActionRadius(
                            searchFrame.Height)
                        || !empty.Visible
                        || String.IsNullOrWhiteSpace(empty.Text)
                        || empty.Right > empty.Parent.ClientSize.Width
                        || search.RightToLeft != (UiDirection.IsLeftToRight
                            ? RightToLeft.No : RightToLeft.Yes)
                        || search.TextAlign != HorizontalAlignment.Left) {
                        throw new InvalidOperationException(
                            "Inventory stock filters or fixed footer are invalid at "
                            + size + ".");
                    }
                    // Each action must sit inside the footer's bounds and keep a touch height of
                    // at least 44 with the theme's Primary border color.
                    foreach (var name in new[] {
                        "inventoryStockRefresh", "inventoryStockPrint",
                        "inventoryStockExport"
                    }) {
                        var button = Require<AntdUI.Button>(footer, name);
                        RequireInside(footer, button, "inventory stock action " + name);
                        if (button.Height < 44 || !Equals(button.DefaultBorderColor,
                                UiTheme.Primary)) {
                            throw new InvalidOperationException(
                                "Inventory stock action lost its green 44px target: "
                                + name + ".");
                        }
                    }
                    // Mixed Arabic and Latin text is entered, and then the theme is reapplied to
                    // the frame. After that the frame must still be borderless and shadowless,
                    // keep its radius and Surface colors, and switch the box to right-to-left
                    // while keeping Left alignment.
                    search.Text = "باراسيتامول 500 mg";
                    UiTheme.ApplyTo(searchFrame);
                    if (search.BorderStyle != BorderStyle.None
                        || search.TextAlign != HorizontalAlignment.Left
                        || search.RightToLeft != RightToLeft.Yes
                        || searchFrame.Shadow != 0
                        || searchFrame.Radius != DesktopDesignTokens.ActionRadius(
                            searchFrame.Height)
                        || search.BackColor != UiTheme.Surface
                        || searchFrame.Back != UiTheme.Surface) {
                        throw new InvalidOperationException(
                            "Native search frame changed after theme reapplication.");
                    }
                    // The search text must round-trip unchanged, so nothing in the theming or
                    // direction handling may rewrite or reorder it.
                    if (search.Text != "باراسيتامول 500 mg") {
                        throw new InvalidOperationException(
                            "Inventory stock search changed mixed Arabic text.");
                    }
                }
                // Switches to English and lays out again at the compact size, so every check below
                // runs against the English presentation.
                form.ApplyPresentation(true);
                Prepare(form, new Size(860, 560));
                // The filter caption is found through its Tag, which holds the Arabic caption
                // while its Text changes with the language. Single throws if no label or more than
                // one label carries that Tag.
                var filterLabel = Require<FlowLayoutPanel>(form, "inventoryDataFilters")
                    .Controls.Cast<Control>()
                    .SelectMany(filter => filter.Controls.OfType<Label>())
                    .Single(label => Convert.ToString(label.Tag) == "بحث باسم الصنف / الباركود / الشركة");
                var actionFooter = Require<FlowLayoutPanel>(form, "inventoryStockFooter");
                var refreshButton = Require<AntdUI.Button>(actionFooter, "inventoryStockRefresh");
                var printButton = Require<AntdUI.Button>(actionFooter, "inventoryStockPrint");
                // In English the form must be unmirrored left-to-right with translated texts.
                // Refresh must come before Print from the left, and the filter caption must be
                // left-aligned.
                if (form.RightToLeft != RightToLeft.No || form.RightToLeftLayout
                    || form.Text != "Stock snapshot"
                    || Require<TextBox>(form, "inventoryStockSearch").AccessibleName != "Search by medicine, barcode, or company"
                    || Require<AntdUI.Checkbox>(form, "inventoryStockIncludeZero").Text != "Show zero balances"
                    || refreshButton.Text != "Refresh"
                    || refreshButton.Left >= printButton.Left
                    || filterLabel.Text != "Medicine / barcode / company"
                    || filterLabel.TextAlign != ContentAlignment.MiddleLeft)
                    throw new InvalidOperationException("Inventory stock English presentation or action order failed.");
                // RefreshData is private, so it is reached through reflection. If it were renamed,
                // GetMethod would return null and Invoke would throw a NullReferenceException
                // rather than this check's own message.
                typeof(InventoryStockReportForm).GetMethod("RefreshData", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, null);
                // After the refresh, the status label must report in English that no database data
                // was read, which means the refresh stayed in preview.
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains("no database data was read"))
                    throw new InvalidOperationException("Inventory stock preview reached SQL after switching to English.");
                // A one-row table with Arabic column names and an int column gives BindGrid real
                // data to bind. The Arabic value then shows whether binding keeps it intact under
                // the English direction.
                var table = new DataTable();
                table.Columns.Add("الصنف");
                table.Columns.Add("الكمية الحالية", typeof(int));
                table.Rows.Add("باراسيتامول 500 mg", 3);
                // BindGrid is looked up on InventoryDataForm and invoked on the stock form, which
                // works only because the form is an instance of that type. The second argument is
                // passed as null.
                typeof(InventoryDataForm).GetMethod("BindGrid",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form,
                        new object[] { table, null });
                var grid = Require<DataGridView>(form, "inventoryDataGrid");
                // Binding data must not flip the grid back to right-to-left. The failure message
                // records the actual direction, the row count and the first value, or "missing"
                // when no row exists, so the fault can be diagnosed.
                if (grid.RightToLeft != RightToLeft.No || grid.Rows.Count != 1
                    || Convert.ToString(grid.Rows[0].Cells[0].Value)
                        != "باراسيتامول 500 mg")
                    throw new InvalidOperationException(
                        "Inventory English table direction was lost when data was bound: rtl=" + grid.RightToLeft
                        + "; rows=" + grid.Rows.Count + "; value="
                        + (grid.Rows.Count > 0
                            ? Convert.ToString(grid.Rows[0].Cells[0].Value)
                            : "missing") + ".");
                // Returning to Arabic must restore the caption text from its Arabic form and
                // realign it to the right.
                form.ApplyPresentation(false);
                if (filterLabel.Text != "بحث باسم الصنف / الباركود / الشركة"
                    || filterLabel.TextAlign != ContentAlignment.MiddleRight)
                    throw new InvalidOperationException("Inventory stock Arabic filter caption did not restore RTL alignment.");
                // The same table is bound again under Arabic, and this time the grid must come out
                // right-to-left, so the direction comes from the current presentation and not from
                // the first bind.
                typeof(InventoryDataForm).GetMethod("BindGrid",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form,
                        new object[] { table, null });
                if (grid.RightToLeft != RightToLeft.Yes)
                    throw new InvalidOperationException("Inventory Arabic table direction was lost when data was bound.");
                form.ApplyPresentation(false);
            }
            // The lot variant repeats the off-screen setup. Its checks verify wording that differs
            // from the snapshot variant rather than repeating every footer rule.
            using (var form = new InventoryStockReportForm(true, false, null)) {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                foreach (var size in new[] {
                    new Size(860, 560), new Size(1120, 700)
                }) {
                    Prepare(form, size);
                    var zero = Require<AntdUI.Checkbox>(form,
                        "inventoryStockIncludeZero");
                    var search = Require<TextBox>(form, "inventoryStockSearch");
                    var searchFrame = Require<AntdUI.Panel>(form,
                        "inventoryStockSearchFrame");
                    var empty = Require<Label>(form, "__GridEmptyState");
                    // The Arabic lot title must differ from the snapshot's title. The checkbox
                    // text must equal the language catalog's display text for its Arabic key, and
                    // the empty-state text must mention lots, so the variant cannot silently reuse
                    // the snapshot wording.
                    if (form.Text != "جرد التشغيلات والصلاحيات"
                        || zero.Text != UiLanguageCatalog.GetDisplayText("إظهار التشغيلات الصفرية")
                        || !zero.Checked || searchFrame.Height < 44
                        || search.BorderStyle != BorderStyle.None
                        || !empty.Visible || !empty.Text.Contains("التشغيلات"))
                        throw new InvalidOperationException(
                            "Lot stock report is not distinct or responsive at " + size
                            + ".");
                }
                // In English, the lot report must carry its own title, checkbox text and
                // empty-state hint about lot balances.
                form.ApplyPresentation(true);
                Prepare(form, new Size(860, 560));
                if (form.Text != "Lot stock and expiry"
                    || Require<AntdUI.Checkbox>(form, "inventoryStockIncludeZero").Text
                        != "Show depleted lots"
                    || !Require<Label>(form, "__GridEmptyState").Text.Contains(
                        "lot balances"))
                    throw new InvalidOperationException(
                        "Lot stock English presentation is incomplete.");
            }
        }

        /// <summary>
        /// Applies the same pattern to InventoryMovementSummaryForm: Arabic layout at two sizes,
        /// then English wording and a preview refresh, and finally Arabic restored.
        /// </summary>
        private static void VerifyInventoryMovementSummaryLayout() {
            using (var form = new InventoryMovementSummaryForm(false)) {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                foreach (var size in new[] {
                    new Size(860, 560), new Size(1120, 700)
                }) {
                    Prepare(form, size);
                    var footer = Require<FlowLayoutPanel>(form,
                        "inventorySummaryFooter");
                    var search = Require<TextBox>(form, "inventorySummarySearch");
                    var searchFrame = Require<AntdUI.Panel>(form,
                        "inventorySummarySearchFrame");
                    var from = Require<AntdUI.DatePicker>(form,
                        "inventorySummaryFromDate");
                    var to = Require<AntdUI.DatePicker>(form,
                        "inventorySummaryToDate");
                    // The default range must run from exactly one month before today to today.
                    // AddMonths clamps the day, so on the 31st the expected start is the last day
                    // of the shorter previous month. Both date pickers stay left-to-right whatever
                    // the UI direction, and the search box must be at least 210 wide. The failure
                    // message lists every compared value.
                    if (footer.Bottom != form.ClientSize.Height
                        || footer.Controls.Count != 4
                        || search.RightToLeft != (UiDirection.IsLeftToRight
                            ? RightToLeft.No : RightToLeft.Yes)
                        || search.Width < 210
                        || searchFrame.Radius != DesktopDesignTokens.ActionRadius(
                            searchFrame.Height)
                        || from.Value == null
                        || from.Value.Value.Date != DateTime.Today.AddMonths(-1)
                        || to.Value == null || to.Value.Value.Date != DateTime.Today
                        || from.RightToLeft != RightToLeft.No
                        || to.RightToLeft != RightToLeft.No) {
                        throw new InvalidOperationException(
                            "Inventory movement summary filters or footer are invalid at "
                            + size + "; footerBottom=" + footer.Bottom
                            + "; formHeight=" + form.ClientSize.Height
                            + "; controls=" + footer.Controls.Count
                            + "; searchRtl=" + search.RightToLeft
                            + "; searchWidth=" + search.Width
                            + "; radius=" + searchFrame.Radius
                            + "; expectedRadius=" + DesktopDesignTokens.ActionRadius(
                                searchFrame.Height)
                            + "; from=" + from.Value + "; to=" + to.Value
                            + "; dateRtl=" + from.RightToLeft + "/"
                            + to.RightToLeft + ".");
                    }
                    foreach (var name in new[] {
                        "inventorySummaryRefresh", "inventorySummaryPrint",
                        "inventorySummaryExport"
                    }) {
                        var button = Require<AntdUI.Button>(footer, name);
                        RequireInside(footer, button, "inventory summary action " + name);
                        if (button.Height < 44 || !Equals(button.DefaultBorderColor,
                                UiTheme.Primary)) {
                            throw new InvalidOperationException(
                                "Inventory summary action lost its green 44px target: "
                                + name + ".");
                        }
                    }
                    // Only a text round-trip is checked here. Unlike the stock report, the theme
                    // is not reapplied to the search frame.
                    search.Text = "باراسيتامول 500 mg";
                    if (search.Text != "باراسيتامول 500 mg") {
                        throw new InvalidOperationException(
                            "Inventory movement summary search changed mixed text.");
                    }
                }
                form.ApplyPresentation(true);
                Prepare(form, new Size(860, 560));
                var actionFooter = Require<FlowLayoutPanel>(form, "inventorySummaryFooter");
                var refreshButton = Require<AntdUI.Button>(actionFooter,
                    "inventorySummaryRefresh");
                var printButton = Require<AntdUI.Button>(actionFooter,
                    "inventorySummaryPrint");
                // English requires an unmirrored form, translated accessible names for search and
                // the start date, and Refresh placed left of Print.
                if (form.RightToLeft != RightToLeft.No || form.RightToLeftLayout
                    || form.Text != "Item movement summary"
                    || Require<TextBox>(form, "inventorySummarySearch")
                        .AccessibleName != "Search medicines"
                    || Require<AntdUI.DatePicker>(form, "inventorySummaryFromDate")
                        .AccessibleName != "From date"
                    || refreshButton.Left >= printButton.Left)
                    throw new InvalidOperationException(
                        "Inventory movement summary English presentation failed.");
                // A refresh in English must stay in preview and report that no database data was
                // read.
                typeof(InventoryMovementSummaryForm).GetMethod("RefreshData", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains(
                    "no database data was read"))
                    throw new InvalidOperationException("Inventory movement summary preview reached SQL.");
                form.ApplyPresentation(false);
            }
        }

        /// <summary>
        /// Checks InventoryTurnoverForm defaults, footer and English wording, and then the
        /// idle-days bounds both through the form and in InventoryService itself.
        /// </summary>
        private static void VerifyInventoryTurnoverLayout() {
            using (var form = new InventoryTurnoverForm(false)) {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                foreach (var size in new[] {
                    new Size(860, 560), new Size(1120, 700)
                }) {
                    Prepare(form, size);
                    var footer = Require<FlowLayoutPanel>(form,
                        "inventoryTurnoverFooter");
                    var threshold = Require<AntdUI.Input>(form,
                        "inventoryTurnoverIdleDays");
                    var empty = Require<Label>(form, "__GridEmptyState");
                    var from = Require<AntdUI.DatePicker>(form,
                        "inventoryTurnoverFromDate");
                    var to = Require<AntdUI.DatePicker>(form,
                        "inventoryTurnoverToDate");
                    // The idle-days input must default to "60" and stay left-to-right, and the
                    // inputs and date pickers must be at least 44 tall. The default range runs
                    // from three months before today to today, and the empty state must be visible
                    // because no data is bound.
                    if (footer.Bottom != form.ClientSize.Height
                        || footer.Controls.Count != 4
                        || threshold.Text != "60"
                        || threshold.RightToLeft != RightToLeft.No
                        || !empty.Visible || threshold.Height < 44 || from.Height < 44
                        || to.Height < 44 || from.Value == null
                        || from.Value.Value.Date != DateTime.Today.AddMonths(-3)
                        || to.Value == null || to.Value.Value.Date != DateTime.Today
                        || from.RightToLeft != RightToLeft.No
                        || to.RightToLeft != RightToLeft.No) {
                        throw new InvalidOperationException(
                            "Inventory turnover defaults or fixed footer are invalid at "
                            + size + ".");
                    }
                    foreach (var name in new[] {
                        "inventoryTurnoverRefresh", "inventoryTurnoverPrint",
                        "inventoryTurnoverExport"
                    }) {
                        var button = Require<AntdUI.Button>(footer, name);
                        RequireInside(footer, button, "inventory turnover action " + name);
                        if (button.Height < 44 || !Equals(button.DefaultBorderColor,
                                UiTheme.Primary)) {
                            throw new InvalidOperationException(
                                "Inventory turnover action lost its green 44px target: "
                                + name + ".");
                        }
                    }
                }
                var thresholdInput = Require<AntdUI.Input>(form,
                    "inventoryTurnoverIdleDays");
                // Unlike the other reflection calls, a missing RefreshData is reported here with a
                // clear message before it is invoked three times below.
                var refreshMethod = typeof(InventoryTurnoverForm).GetMethod("RefreshData",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (refreshMethod == null)
                    throw new InvalidOperationException("Turnover refresh cannot be verified.");
                // 0 and 3651 lie just outside the accepted 1 to 3650 range. Each must produce the
                // Arabic range message in the status, which shows the value was refused before any
                // query and not clamped into range.
                foreach (var value in new[] { "0", "3651" }) {
                    thresholdInput.Text = value;
                    refreshMethod.Invoke(form, null);
                    if (!Require<Label>(form, "inventoryDataStatus").Text.Contains(
                            "بين 1 و3650"))
                        throw new InvalidOperationException(
                            "Turnover threshold " + value + " reached SQL or was silently changed.");
                }
                // A valid value of 60 must reach the Arabic "database was not read" preview
                // status, so the range check does not reject valid input.
                thresholdInput.Text = "60";
                refreshMethod.Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains(
                        "لم تُقرأ قاعدة البيانات"))
                    throw new InvalidOperationException(
                        "Inventory turnover preview reached SQL for a valid threshold.");
                form.ApplyPresentation(true);
                Prepare(form, new Size(860, 560));
                var actionFooter = Require<FlowLayoutPanel>(form,
                    "inventoryTurnoverFooter");
                var refreshButton = Require<AntdUI.Button>(actionFooter,
                    "inventoryTurnoverRefresh");
                var printButton = Require<AntdUI.Button>(actionFooter,
                    "inventoryTurnoverPrint");
                var title = Require<Label>(form, "inventoryDataTitle");
                // In English, the data title must mirror the form text and be left-aligned, and
                // the idle-days input must carry its translated accessible name.
                if (form.RightToLeft != RightToLeft.No || form.RightToLeftLayout
                    || form.Text != "Item turnover and inactivity"
                    || thresholdInput.AccessibleName != "Inactive days"
                    || title.TextAlign != ContentAlignment.MiddleLeft
                    || title.Text != form.Text
                    || refreshButton.Left >= printButton.Left)
                    throw new InvalidOperationException(
                        "Inventory turnover English presentation failed.");
                // The same preview refresh is repeated after the switch, and the status must now
                // be the English preview message.
                refreshMethod.Invoke(form, null);
                if (!Require<Label>(form, "inventoryDataStatus").Text.Contains(
                    "no database data was read"))
                    throw new InvalidOperationException(
                        "Inventory turnover English preview reached SQL.");
                form.ApplyPresentation(false);
            }
            // Applies the same bounds at the service level, independent of any form. Only
            // InvalidOperationException counts as a refusal, and any other exception escapes and
            // fails the whole run.
            foreach (var value in new[] { 0, 3651 }) {
                var rejected = false;
                try {
                    InventoryService.GetTurnoverReport(DateTime.Today, DateTime.Today,
                        value);
                } catch (InvalidOperationException) {
                    rejected = true;
                }
                if (!rejected)
                    throw new InvalidOperationException(
                        "Inventory turnover service accepts invalid idle days: " + value
                        + ".");
            }
            // A range whose end lies one day before its start must be refused with
            // InvalidOperationException. Swapping or adjusting the dates and returning a report
            // fails this check.
            var reversedRangeRejected = false;
            try {
                InventoryService.GetTurnoverReport(DateTime.Today,
                    DateTime.Today.AddDays(-1), 60);
            } catch (InvalidOperationException) {
                reversedRangeRejected = true;
            }
            if (!reversedRangeRejected)
                throw new InvalidOperationException(
                    "Inventory turnover service silently changes a reversed date range.");
        }
    }
}
