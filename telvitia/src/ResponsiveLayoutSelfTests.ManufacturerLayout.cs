/*
 * Checks the responsive, bilingual and themed layout of the manufacturer screen and the customer
 * management popup, and throws InvalidOperationException at the first mismatch. Each check builds
 * a real form for every Light/Dark theme and Arabic/English pair, lays it out at several window
 * sizes and compares geometry, text direction, colours and shared styling against fixed
 * expectations. The manufacturer check measures the layout the form reaches on its own after a
 * resize, then invokes its private LayoutResponsiveScreen and checks the result again. Both checks
 * change the saved ThemeMode setting, so each keeps the original value and restores it in a
 * finally block, even when a check throws partway through.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using telvitia.Properties;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs 2 themes × 2 languages × 3 sizes, which is 12 layout passes over 4 separately built
        /// forms, and ends each form with one mixed-text round trip through the name box.
        /// </summary>
        private static void VerifyManufacturerResponsiveLayout()
        {
            // Kept so the finally block can put the user's theme setting back even when a check
            // fails partway through.
            string originalTheme = Setings.Default.ThemeMode;
            try
            {
                // The theme is changed and applied once to a throwaway host before any form is
                // built, so the theme values read later through UiTheme, such as Background, Text
                // and Primary, are read after the switch.
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = theme;
                    using (var themeHost = new Form()) UiTheme.Apply(themeHost);
                    // The Arabic pass (english == false) runs first. Each language gets a newly
                    // built form, which is disposed at the end of the using block.
                    foreach (bool english in new[] { false, true })
                    using (var form = new Manufacturer(true, english, null, false, null, null))
                    {
                        // The form is really shown, far off-screen and out of the taskbar, so that
                        // handles exist and layout runs without anything appearing on the desktop.
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        // A Sizable border with both the minimize and maximize boxes is required,
                        // and label8 must be hidden, since the standard chrome already provides
                        // the close button.
                        if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox
                            || Require<Control>(form, "label8").Visible)
                            throw new InvalidOperationException("Manufacturer window must use standard window chrome without a duplicate close button.");
                        // 760 is below the 1000-pixel threshold used below for compact rules,
                        // while 1024 and 1366 exercise the wide rules.
                        foreach (var size in new[]
                        {
                            new Size(760, 640), new Size(1024, 768),
                            new Size(1366, 768)
                        })
                        {
                            // DoEvents lets the pending resize and layout messages run, so the
                            // next check sees the form's natural layout before
                            // LayoutResponsiveScreen is forced.
                            Prepare(form, size);
                            Application.DoEvents();
                            var naturalGrid = Require<DataGridView>(form, "CompanyGV");
                            var naturalEditorCard = Require<AntdUI.Panel>(form, "manufacturerEditorCard");
                            // Only compact widths must already avoid overlap before the explicit
                            // layout call. The bounds are printed first so that the failing
                            // geometry is visible in the output.
                            if (size.Width < 1000 && naturalGrid.Bounds.IntersectsWith(naturalEditorCard.Bounds))
                            {
                                Console.WriteLine("Supplier natural resize overlap: grid=" + naturalGrid.Bounds
                                    + "; editor=" + naturalEditorCard.Bounds + "; size=" + size);
                                throw new InvalidOperationException("Supplier table overlaps editor before manual layout reset.");
                            }
                            // Calls the private layout method by reflection. If it is renamed or
                            // made static, GetMethod returns null and this line fails with a
                            // NullReferenceException rather than a descriptive message.
                            typeof(Manufacturer).GetMethod(
                                "LayoutResponsiveScreen",
                                System.Reflection.BindingFlags.Instance
                                | System.Reflection.BindingFlags.NonPublic).Invoke(form, null);
                            var header = Require<Panel>(form, "panel1");
                            var title = Require<Label>(form, "label2");
                            var content = Require<Panel>(form, "manufacturerContentHost");
                            var footer = Require<Panel>(form, "manufacturerActionBar");
                            var status = form.Controls["__UiStatusStrip"];
                            // The footer must end exactly where the status strip starts. For
                            // example, a client height of 600 with a 24-pixel strip gives 576;
                            // with no control named __UiStatusStrip, the value is the full client
                            // height.
                            int workspaceBottom = form.ClientSize.Height - (status?.Height ?? 0);
                            var grid = Require<DataGridView>(form, "CompanyGV");
                            var id = Require<Input>(form, "tb1");
                            var name = Require<TextBox>(form, "tb2");
                            var phone = Require<Input>(form, "tb3");
                            var address = Require<Input>(form, "tb4");
                            var printPreview = Require<AntdUI.Button>(footer, "button4");
                            var reset = Require<AntdUI.Button>(footer, "button2");
                            // All six footer actions, refreshManufacturers included, must lie
                            // inside the footer, be at least 44 pixels tall and put their icon on
                            // the leading side.
                            foreach (string actionName in new[]
                            {
                                "button4", "button3", "button1", "button5",
                                "refreshManufacturers", "button2"
                            })
                            {
                                var action = Require<AntdUI.Button>(footer, actionName);
                                RequireInside(footer, action, "Supplier footer " + actionName);
                                // Icons sit on the leading side of the text: left in English,
                                // right in Arabic. The corner radius must follow the shared formula
                                // for the button's current height.
                                if (action.Height < 44 || action.IconPosition != (english
                                    ? TAlignMini.Left
                                    : TAlignMini.Right)
                                    || action.Radius != DesktopDesignTokens.ActionRadius(action.Height))
                                    throw new InvalidOperationException("Supplier action shape or direction changed: " + actionName);
                            }
                            // Sorting by Left and comparing neighbours allows touching edges but
                            // no overlap. Buttons at 100–220 and 220–340 pass; 100–221 and 220–340
                            // fail.
                            var footerActions = footer.Controls.OfType<AntdUI.Button>()
                                .OrderBy(action => action.Left).ToArray();
                            for (int i = 1; i < footerActions.Length; i++)
                                if (footerActions[i - 1].Right > footerActions[i].Left)
                                    throw new InvalidOperationException("Supplier footer actions overlap.");
                            // The form title and header title must both carry the localized name.
                            // The header must span the full client width, be exactly 80 pixels
                            // high and show exactly two labels, with a non-empty subtitle and an
                            // icon. The footer must sit flush at workspaceBottom with the
                            // scrolling content directly above it, and panel2 must be hidden. The
                            // message dumps every compared value so one failure is enough to
                            // diagnose.
                            if (form.Text != (english ? "Manufacturers" : "الشركات المصنعة")
                                || title.Text != (english ? "Manufacturers" : "الشركات المصنعة")
                                || form.RightToLeft != (english
                                    ? RightToLeft.No
                                    : RightToLeft.Yes)
                                || (header.Width != form.ClientSize.Width
                                    || title.Right > header.ClientSize.Width)
                                || header.Height != 80
                                || header.Controls.OfType<Label>().Count(label => label.Visible) != 2
                                || ScreenChrome.SubtitleOf(header) == null
                                || string.IsNullOrWhiteSpace(ScreenChrome.SubtitleOf(header).Text)
                                || ScreenChrome.IconOf(header) == null
                                || header.BackColor != UiTheme.Background
                                || title.ForeColor != UiTheme.Text
                                || footer.Bottom != workspaceBottom || content.Bottom != footer.Top
                                || !content.AutoScroll || footer.BackColor != UiTheme.Background
                                || Require<Panel>(form, "panel2").Visible)
                                throw new InvalidOperationException(
                                    "Manufacturer bilingual shell failed at " + size +
                                    " in " + theme + ": english=" + english +
                                    ", formText=" + form.Text + ", title=" + title.Text +
                                    ", direction=" + form.RightToLeft +
                                    ", header=" + header.Bounds + "/" +
                                    header.BackColor +
                                    ", titleBounds=" + title.Bounds + "/" +
                                    title.ForeColor +
                                    ", visibleLabels=" + header.Controls.OfType<Label>()
                                        .Count(label => label.Visible) +
                                    ", content=" + content.Bounds +
                                    ", footer=" + footer.Bounds +
                                    ", workspaceBottom=" + workspaceBottom +
                                    ", autoScroll=" + content.AutoScroll +
                                    ", panel2Visible=" + Require<Panel>(form, "panel2").Visible + ".");
                            // Only horizontal containment is required, because the content host
                            // scrolls and fields may legitimately sit below its visible height.
                            RequireHorizontallyInside(content, grid, "manufacturer grid " + size);
                            RequireHorizontallyInside(content, id, "manufacturer id " + size);
                            RequireHorizontallyInside(content, name, "manufacturer name " + size);
                            RequireHorizontallyInside(content, phone, "manufacturer phone " + size);
                            RequireHorizontallyInside(content, address, "manufacturer address " + size);
                            // The ID and phone fields stay left-to-right in both languages, while
                            // name and address follow the UI language. Tab order must run id,
                            // name, phone, address as 0 to 3.
                            if (id.RightToLeft != RightToLeft.No || name.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes)
                                || phone.RightToLeft != RightToLeft.No || address.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes)
                                || id.TabIndex != 0 || name.TabIndex != 1 || phone.TabIndex != 2 || address.TabIndex != 3)
                                throw new InvalidOperationException(
                                    "Manufacturer field direction or keyboard order failed at " + size + ".");
                            // Colours are compared through ToArgb because Color equality also
                            // compares whether a colour is named, so Color.White would not equal
                            // an identical unnamed white. CompId must be display index 0 and
                            // CompAddress the last index in both languages, with the language only
                            // changing headers and name alignment.
                            if (grid.Rows.Count < 2 || grid.ScrollBars != ScrollBars.Both
                                || grid.ColumnHeadersDefaultCellStyle.SelectionForeColor.ToArgb()
                                    != Color.White.ToArgb()
                                || grid.ColumnHeadersDefaultCellStyle.SelectionBackColor.ToArgb()
                                    != UiTheme.Primary.ToArgb()
                                || grid.Columns["CompId"].HeaderText != (english ? "Company ID" : "رقم الشركة")
                                || grid.Columns["CompAddress"].HeaderText != (english ? "Address" : "العنوان")
                                || grid.Columns["CompId"].DisplayIndex != 0
                                || grid.Columns["CompAddress"].DisplayIndex != grid.Columns.Count - 1
                                || grid.Columns["CompName"].DefaultCellStyle.Alignment
                                    != (english ? DataGridViewContentAlignment.MiddleLeft
                                        : DataGridViewContentAlignment.MiddleRight))
                                throw new InvalidOperationException(
                                    "Manufacturer grid direction or preview data failed at " +
                                    size + " in " + theme + ": english=" + english +
                                    ", rows=" + grid.Rows.Count +
                                    ", scroll=" + grid.ScrollBars +
                                    ", idHeader=" + grid.Columns["CompId"].HeaderText +
                                    ", addressHeader=" + grid.Columns["CompAddress"].HeaderText +
                                    ", idIndex=" + grid.Columns["CompId"].DisplayIndex + "/0" +
                                    ", addressIndex=" + grid.Columns["CompAddress"].DisplayIndex +
                                    "/" + (grid.Columns.Count - 1) +
                                    ", nameAlignment=" + grid.Columns["CompName"].DefaultCellStyle.Alignment + ".");
                            // On wide layouts the editor must come first in reading order. Screen
                            // coordinates are used because the editor and grid need not share a
                            // parent: English requires the editor left of the grid, Arabic to its
                            // right.
                            if (size.Width >= 1000)
                            {
                                int editorX = id.PointToScreen(Point.Empty).X;
                                int gridX = grid.PointToScreen(Point.Empty).X;
                                bool editorVisuallyAtReadingStart = english ? editorX < gridX : editorX > gridX;
                                if (!editorVisuallyAtReadingStart)
                                    throw new InvalidOperationException(
                                        "Manufacturer editor is not on the leading side at " + size + ".");
                            }
                            // Compact layouts must keep a scroll range taller than the visible
                            // area. For example, a client height of 400 with AutoScrollMinSize
                            // height 400 fails.
                            if (size.Width < 1000 && content.AutoScrollMinSize.Height <= content.ClientSize.Height)
                                throw new InvalidOperationException(
                                    "Compact manufacturer layout must retain vertical scroll for its editor.");
                            // refreshManufacturers is left out of this list, so only these five
                            // actions must carry the shared border width, the Primary border
                            // colour, an SVG icon and an accessible name.
                            foreach (string actionName in new[]
                                { "button4", "button3", "button1", "button5", "button2" })
                            {
                                var action = Require<AntdUI.Button>(footer, actionName);
                                RequireInside(footer, action, "manufacturer footer action " + actionName);
                                if (action.Height < 44 || action.BorderWidth != 1
                                    || action.DefaultBorderColor != UiTheme.Primary
                                    || string.IsNullOrWhiteSpace(action.IconSvg)
                                    || string.IsNullOrWhiteSpace(action.AccessibleName))
                                    throw new InvalidOperationException(
                                        "Manufacturer action lost shared AntdUI treatment at " + size + ": " + actionName);
                            }
                            // Print preview must start disabled while reset stays enabled. Preview
                            // must also sit before reset in reading order: in English its Left is
                            // below reset's Left, in Arabic its Right is beyond reset's Right.
                            if (printPreview.Enabled || !reset.Enabled || (english
                                ? printPreview.Left >= reset.Left : printPreview.Right <= reset.Right))
                                throw new InvalidOperationException(
                                    "Manufacturer preview safety or action reading edge failed at " + size + ".");

                            // The editor card and the border inside its localized
                            // field must remain one shared visual boundary.
                            var editorCard = Require<AntdUI.Panel>(form, "manufacturerEditorCard");
                            // The name TextBox draws no border or Region of its own, so the
                            // 44-pixel tagged frame around it supplies the only outline. The
                            // header title must be at least as tall as its word-wrapped text
                            // measured at its current width.
                            var nameFrame = Require<AntdUI.Panel>(form, "manufacturerNameFrame");
                            if (editorCard.Radius != 12 || editorCard.Shadow != 0
                                || editorCard.Back != UiTheme.Surface
                                || nameFrame.Height != 44
                                || nameFrame.Tag != DesktopComponents.NativeTextFrameMarker
                                || nameFrame.Radius != DesktopDesignTokens.ActionRadius(nameFrame.Height)
                                || name.BorderStyle != BorderStyle.None || name.Region != null
                                || title.AccessibleName != title.Text
                                || title.Height < TextRenderer.MeasureText(title.Text, title.Font,
                                    new Size(title.Width, 1000),
                                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height)
                                throw new InvalidOperationException(
                                    "Manufacturer editor lost shared card, field shape or measured header; region=" + (name.Region != null) +
                                    "; cardRadius=" + editorCard.Radius +
                                    "; frameHeight=" + nameFrame.Height);
                            // The Tag checks compare by reference, since Tag is typed object. The
                            // 760×620 minimum is below every size tested above.
                            if (form.MinimumSize != new Size(760, 620)
                                || form.AutoScaleMode != AutoScaleMode.Dpi
                                || grid.Tag != UiTheme.PreserveLocalizedCustomGridColumns)
                                throw new InvalidOperationException("Manufacturer font scaling or grid ownership regressed.");

                            // The shared grid styling is applied again, with the Arabic
                            // empty-state text even in the English pass. The checks that follow
                            // prove it keeps the localized direction, column order and scrollbars
                            // set by the form.
                            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
                            Application.DoEvents();
                            if (grid.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes)
                                || grid.Columns["CompId"].DisplayIndex != 0
                                || grid.ScrollBars != ScrollBars.Both)
                                throw new InvalidOperationException(
                                    "Manufacturer grid lost its localized layout after shared styling.");
                            // The raw cell value and its formatted value must both equal the
                            // literal exactly, so display formatting must not rewrite the stored
                            // phone text.
                            if (Convert.ToString(grid.Rows[0].Cells["CompPhone"].Value) != "+967 1 234 567"
                                || Convert.ToString(grid.Rows[0].Cells["CompPhone"].FormattedValue)
                                    != "+967 1 234 567")
                                throw new InvalidOperationException(
                                    "Manufacturer phone rendering changed its underlying or formatted text.");
                            RequireInside(nameFrame, name, "Manufacturer centered name editor");
                            foreach (var control in new Control[] { id, nameFrame, phone, address })
                                RequireInside(editorCard, control, "Manufacturer field inside shared card");
                            // Overlap is checked only between the card and the grid, and only
                            // counts when they share a parent, as CompanyGVBoundsOverlap requires.
                            if (CompanyGVBoundsOverlap(editorCard, grid))
                                throw new InvalidOperationException(
                                    "Manufacturer card overlaps the table.");
                        }
                        // Runs once per form after all sizes: mixed Arabic and English text with
                        // an em dash must come back from the TextBox unchanged.
                        var nameInput = Require<TextBox>(form, "tb2");
                        const string mixedName = "الشركة الطبية — Pharma 500 mg";
                        nameInput.Text = mixedName;
                        if (nameInput.Text != mixedName)
                            throw new InvalidOperationException("Manufacturer name input changed mixed Arabic/English text.");
                    }
                }
            }
            finally
            {
                // The setting is restored and then applied to a throwaway host, so later checks
                // start from the original theme rather than the last one tested.
                Setings.Default.ThemeMode = originalTheme;
                using (var themeHost = new Form()) UiTheme.Apply(themeHost);
            }
        }

        /// <summary>
        /// Returns false whenever the parents differ, even if the controls overlap on screen,
        /// because Bounds are in each parent's own coordinates.
        /// </summary>
        private static bool CompanyGVBoundsOverlap(Control editor, Control grid)
        {
            // Bounds are only directly comparable when both controls share a parent.
            return editor.Parent == grid.Parent
                && editor.Bounds.IntersectsWith(grid.Bounds);
        }

        /// <summary>
        /// Covers 2 themes × 2 languages × selection mode on or off, which is 8 popups at 3 sizes
        /// each, 24 passes in all. Unlike the manufacturer check, the theme is applied to the popup
        /// itself at each size.
        /// </summary>
        private static void VerifyCustomerSharedSurfaces()
        {
            string originalTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                foreach (bool english in new[] { false, true })
                foreach (bool selectionMode in new[] { false, true })
                {
                    // The setting is changed before the popup is built, and UiTheme.Apply is
                    // called again on the popup at every size below.
                    Setings.Default.ThemeMode = theme;
                    using (var popup = new CustomerSupplierManagementForm(selectionMode, true, english, null))
                    {
                        // 760×590 and 960×640 are the narrower cases, 1366×768 the wide one.
                        foreach (var layoutSize in new[]
                        {
                            new Size(760, 590), new Size(960, 640), new Size(1366, 768)
                        })
                        {
                            // The order matters: size, then theme, then language presentation,
                            // then a forced layout, so every check below reads geometry after all
                            // three have taken effect.
                            Prepare(popup, layoutSize);
                            UiTheme.Apply(popup);
                            popup.ApplyPresentation(english);
                            popup.PerformLayout();
                            // The panel's own RightToLeft stays No, and direction is expressed
                            // only through FlowDirection. RightToLeft.Yes on a FlowLayoutPanel
                            // would mirror the flow a second time.
                            var compactActions = Require<FlowLayoutPanel>(popup, "customerEditorActions");
                            if (compactActions.RightToLeft != RightToLeft.No
                                || compactActions.FlowDirection != (english
                                    ? FlowDirection.LeftToRight : FlowDirection.RightToLeft))
                                throw new InvalidOperationException(
                                    "Customer actions must have one explicit physical reading direction.");
                            // Selection mode has only the choose and reload actions, while edit
                            // mode has four. Each action is checked against its own direct parent,
                            // not the popup.
                            foreach (string name in selectionMode
                                ? new[] { "chooseCustomer", "reloadCustomers" }
                                : new[] { "newCustomer", "saveCustomer", "openSupplierManagement", "reloadCustomers" })
                            {
                                var action = Require<AntdUI.Button>(popup, name);
                                RequireInside(action.Parent, action, "Customer action " + name);
                                if (action.Height < 44 || action.BorderWidth != 1
                                    || action.Radius != DesktopDesignTokens.ActionRadius(action.Height)
                                    || action.IconPosition != (english ? TAlignMini.Left : TAlignMini.Right))
                                {
                                    // The measured values are written out before throwing, so a
                                    // radius or icon mismatch can be read from the output.
                                    Console.WriteLine("Customer action mismatch: " + name
                                        + "; english=" + english
                                        + "; height=" + action.Height
                                        + "; border=" + action.BorderWidth
                                        + "; radius=" + action.Radius
                                        + "; expectedRadius=" + DesktopDesignTokens.ActionRadius(action.Height)
                                        + "; icon=" + action.IconPosition);
                                    throw new InvalidOperationException(
                                        "Customer action lost its shared shape or icon direction: " + name);
                                }
                            }
                            // A long localized subtitle needs the same wrap-aware
                            // footprint in Arabic and English; one measured line is
                            // insufficient on narrow parents.
                            foreach (string name in new[]
                            {
                                "customerManagementTitle", "customerManagementSubtitle"
                            })
                            {
                                // The label's height must cover its text word-wrapped at the
                                // label's current width, with 1000 as the height allowance. For
                                // example, a subtitle that wraps to two 20-pixel lines needs at
                                // least 40 pixels.
                                var label = Require<Label>(popup, name);
                                int requiredHeight = TextRenderer.MeasureText(label.Text, label.Font,
                                    new Size(label.Width, 1000),
                                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                                if (label.Height < requiredHeight || label.AccessibleName != label.Text)
                                    throw new InvalidOperationException(
                                        "Customer header clips or hides its accessible text: " + name);
                            }

                            // Search and editors must be wrapped by the same visual frame
                            // that the shared validation and theme code owns.
                            foreach (string frameName in selectionMode
                                ? new[] { "customerSearchFrame" }
                                : new[] { "customerSearchFrame", "customerNameFrame",
                                          "customerAddressFrame" })
                            {
                                var frame = Require<AntdUI.Panel>(popup, frameName);
                                // Single throws if the frame holds no TextBox or more than one, so
                                // a frame wrapping an extra native editor also fails here.
                                var editor = frame.Controls.OfType<TextBox>().Single();
                                if (frame.Tag != DesktopComponents.NativeTextFrameMarker
                                    || frame.Height < 44
                                    || frame.Radius != DesktopDesignTokens.ActionRadius(frame.Height)
                                    || frame.Shadow != 0
                                    || editor.BorderStyle != BorderStyle.None || editor.Region != null)
                                    throw new InvalidOperationException(
                                        "Customer native text fallback has a second border or inconsistent shared frame.");
                                RequireInside(frame, editor, "Customer text editor");
                                // A value is entered and characters 2 to 4 are selected, then the
                                // presentation is reapplied. Both the text and the selection must
                                // survive, so presentation refreshes must not rewrite editor
                                // state. The value stays in the editor for the later sizes.
                                const string value = "مُستَلزمات Pharma 500 mg";
                                editor.Text = value;
                                editor.Select(2, 3);
                                popup.ApplyPresentation(english);
                                if (editor.Text != value || editor.SelectionStart != 2 || editor.SelectionLength != 3)
                                    throw new InvalidOperationException(
                                        "Customer presentation changed the editor value or selection.");
                            }

                            if (!selectionMode)
                            {
                                var phone = Require<Input>(popup, "customerPhone");
                                // The geometry is logged before RequireInside runs, so a clipped
                                // phone input, for example Right 401 in a 400-wide field, is
                                // visible even when the failure propagates.
                                if (phone.Right > phone.Parent.ClientSize.Width
                                    || phone.Bottom > phone.Parent.ClientSize.Height)
                                {
                                    // Keep the resulting geometry observable before the
                                    // failure propagates.
                                    Console.WriteLine(
                                        "Customer phone clips: input=" + phone.Bounds +
                                        "; field=" + phone.Parent.ClientSize +
                                        "; form=" + layoutSize);
                                }
                                RequireInside(phone.Parent, phone, "Customer phone input");
                            }

                            var table = Require<AntdUI.Table>(popup, "customerMasterTable");
                            if (!selectionMode)
                            {
                                // In English the leading column is index 0, while in Arabic the
                                // code treats the last column as the leading one. Only the
                                // edit-mode table is checked.
                                var firstColumn = table.Columns[english ? 0 : table.Columns.Count - 1];
                                if (firstColumn.Key != "CustomerName")
                                    throw new InvalidOperationException(
                                        "Customer name column must lead from the language's reading edge.");
                            }
                        }
                    }
                }
                }
            }
            finally
            {
                // Only the setting is restored here; the theme is not applied again, unlike the
                // manufacturer check.
                Setings.Default.ThemeMode = originalTheme;
            }
        }
    }
}
