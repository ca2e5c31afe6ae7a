/*
 * Runs layout and language self-checks on the settings screens. Each screen is built in preview
 * mode, shown far outside the visible desktop, resized to fixed viewport sizes and then probed by
 * control name, and any broken rule throws InvalidOperationException with the failing geometry in
 * its message. The settings hub is checked first at a compact and a wide width, then switched
 * between English and Arabic presentation, then its section buttons are clicked to test the status
 * hint. Tax, employee-permission and Saudi compliance forms follow, each checked across several
 * sizes, for inert save actions, and for English left-to-right versus Arabic right-to-left output.
 * Protected members such as OnClick, SavePermissions, SaveChanges and ApplyReasonDirection are
 * reached through reflection, so the real handlers run without user input.
 */
using PharmacyManagement.Application;
using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Walks the settings screens in a fixed order. Each using block disposes its form before the
    /// next one starts, so no check sees another form's windows, and the first failing condition
    /// stops the whole run by throwing.
    /// </summary>
    private static void VerifySettingsCards()
    {
        // Builds the hub with two factory delegates. The tax route returns a real TaxSettingsForm
        // in the requested direction, and the other route returns a plain empty Form whatever
        // route and direction it receives, so opening a section needs no data.
        using (var localized = new SettingsForm(true, false, null,
                   direction => new TaxSettingsForm(true, direction),
                   (route, direction) => new Form(), false))
        {
            localized.ShowInTaskbar = false;
            localized.StartPosition = FormStartPosition.Manual;
            // Location is honoured only with the Manual start position set above. The far negative
            // point places the shown window outside the visible desktop while its handles and
            // layout still exist.
            localized.Location = new Point(-20000, -20000);
            ShowSettingsLayout(localized);
            // Pumps pending window messages so that handle creation and the first layout pass
            // finish before anything is measured.
            Application.DoEvents();
            // 360 exercises the compact layout and 760 the wide one, on either side of the 700
            // pixel split tested below. Height stays at 570, so only the width changes between
            // passes.
            foreach (var width in new[] { 360, 760 })
            {
                OwnedTestWindowViewport.Resize(localized, new Size(width, 570));
                // Forces layout to run now, because the bounds read below must reflect the new
                // size rather than a layout that is still pending.
                localized.PerformLayout();
                // The Controls indexer searches only immediate children, so panelBody, lblHint and
                // the status strip must sit directly on the form.
                var body = localized.Controls["panelBody"]!;
                var hint = localized.Controls["lblHint"]!;
                var status = localized.Controls["__UiStatusStrip"]!;
                // Vertical stacking rule: the body ends at or above the hint's top, and the hint
                // ends at or above the status strip's top. For example, a body bottom of 480, a
                // hint from 480 to 510 and a status top of 520 pass, but a body bottom of 490
                // fails.
                if (hint is null || status is null || body.Bottom > hint.Top || hint.Bottom > status.Top)
                    throw new InvalidOperationException(
                        $"Settings cards or hint overlap the fixed status bar at width {width}: body={body.Bounds} hint={hint?.Bounds.ToString() ?? "missing"} status={status?.Bounds.ToString() ?? "missing"}.");
                // Find may return null. When the card-flow host exists, the AntdUI navigation
                // layout is checked; otherwise the else branch checks plain Panel cards inside
                // panelBody.
                var antdHost = Find<ThemedCardFlowPanel>(localized, "antdSettingsCards");
                if (antdHost is not null)
                {
                    var navigation = Find<Panel>(localized, "settingsNavigationPanel");
                    var content = Find<Panel>(localized, "settingsContentPanel");
                    var navContainer = Find<Panel>(localized, "settingsNavigationShell");
                    // Compact shows a persistent scrolling section index above
                    // the editing area; the side list splits wider forms.
                    if (width < 700)
                    {
                        // Compact rules: navigation lies fully above content, content fits inside
                        // the shell's client height, and the index spans the shell's full client
                        // width. Wide rules: the two panels do not overlap and touch edge to edge,
                        // with the list at the start edge, which is left 0 in left-to-right or
                        // right at the shell's client width otherwise.
                        if (!navigation.Visible || !content.Visible ||
                            navigation.Bounds.Bottom > content.Top ||
                            content.Bounds.Bottom > navContainer.ClientSize.Height ||
                            navigation.Width != navContainer.ClientSize.Width)
                            throw new InvalidOperationException(
                                $"Compact settings must keep a scrolling section index above the editor without a back action.");
                    }
                    else if (!navigation.Visible || !content.Visible ||
                             navigation.Bounds.IntersectsWith(content.Bounds) ||
                             (UiDirection.IsLeftToRight
                                 ? navigation.Left != 0 || content.Left != navigation.Right
                                 : navigation.Right != navContainer.ClientSize.Width || content.Right != navigation.Left))
                        throw new InvalidOperationException(
                            $"Wide settings must show a persistent side list beside the section content at width {width}.");
                    // Cards are measured against the viewport's client width rather than the
                    // host's, so a card that would force horizontal scrolling is caught even when
                    // the host itself is wider.
                    if (antdHost.Cards.Any(card =>
                            card.Left < 0 || card.Right > antdHost.CardViewport.ClientSize.Width))
                        throw new InvalidOperationException(
                            $"AntdUI settings should scroll vertically without a horizontal bar at width {width}.");
                    var antdCards = antdHost.Cards;
                    // Exactly 13 cards must exist, and five of them are required by name. Any
                    // other count means a card is missing or an extra one is shown.
                    if (antdCards.Length != 13 ||
                        !antdCards.Any(card => card.Name == "antdCard_accessibility") ||
                        !antdCards.Any(card => card.Name == "antdCard_sales-shortcuts") ||
                        !antdCards.Any(card => card.Name == "antdCard_invoice-headers") ||
                        !antdCards.Any(card => card.Name == "antdCard_invoice-drafts") ||
                        !antdCards.Any(card => card.Name == "antdCard_cashboxes"))
                        throw new InvalidOperationException("AntdUI settings cards are missing or a QA card is exposed.");
                    // At 760 the list must end at the shell's right client edge, the same edge the
                    // right-to-left wide rule above requires.
                    if (width == 760 && navigation.Right != navContainer.ClientSize.Width)
                        throw new InvalidOperationException(
                            "Arabic settings navigation must remain on the right reading edge.");
                    for (var index = 0; index < antdCards.Length; index++)
                    {
                        var card = antdCards[index];
                        // A second width rule, checked against the host's own client width instead
                        // of the viewport's.
                        if (card.Left < 0 || card.Right > antdHost.ClientSize.Width)
                            throw new InvalidOperationException("AntdUI settings card exceeds available width.");
                        // Single() requires each card to hold exactly one table and the table
                        // exactly one AntdUI button. Zero or several makes Single itself throw, so
                        // the readable messages below are not reached.
                        var table = card.Controls.OfType<TableLayoutPanel>().Single();
                        var action = table.Controls.OfType<AntdUI.Button>().Single();
                        // Minimums: card at least 156 high, action at least 44 high, and a
                        // non-blank accessible name. The preview block later relies on that name
                        // when matching the hint text.
                        if (card.Height < 156 || action.Height < 44 || string.IsNullOrWhiteSpace(action.AccessibleName))
                            throw new InvalidOperationException(
                                $"AntdUI settings card lost readable sizing or access at width {width}: card={card.Bounds} action={action.Bounds} name={action.AccessibleName}.");
                        // The description comes from column 0, row 1 of the card's table, and the
                        // cast requires that cell to hold a Label.
                        var description = (Label)table.GetControlFromPosition(0, 1)!;
                        // Measures the text wrapped to the label's current client width with
                        // unlimited height, so the result is the height every line needs. Math.Max
                        // keeps the width constraint at least 1 when the label has collapsed to
                        // zero.
                        var textSize = TextRenderer.MeasureText(
                            description.Text, description.Font,
                            new Size(Math.Max(1, description.ClientSize.Width), int.MaxValue),
                            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                        // Example: a client height of 40 with text that wraps to three 17 pixel
                        // lines needs 51, which is more than 40, so the description counts as
                        // clipped.
                        if (textSize.Height > description.ClientSize.Height)
                            throw new InvalidOperationException(
                                $"AntdUI settings description is clipped at width {width}: {description.Text}");
                        // Each card is compared only with later cards, so every pair is tested
                        // once: 13 cards give 78 comparisons.
                        for (var later = index + 1; later < antdCards.Length; later++)
                            if (card.Bounds.IntersectsWith(antdCards[later].Bounds))
                                throw new InvalidOperationException("AntdUI settings cards overlap.");
                    }
                }
                else
                {
                    // Counts only Panel children of the body. Other controls there are ignored for
                    // both counting and overlap.
                    var cardCount = 0;
                    foreach (Control visual in body.Controls)
                    {
                        if (visual is not Panel card) continue;
                        cardCount++;
                        if (card.Left < 0 || card.Right > body.ClientSize.Width)
                            throw new InvalidOperationException("Settings card exceeds available width.");
                        // This compares each card with every other panel, so each pair is tested
                        // twice, which does not change the outcome.
                        foreach (Control other in body.Controls)
                            if (!ReferenceEquals(other, card) && other is Panel && card.Bounds.IntersectsWith(other.Bounds))
                                throw new InvalidOperationException("Settings cards overlap.");
                    }
                    // The plain-panel layout must hold exactly six cards.
                    if (cardCount != 6) throw new InvalidOperationException("Settings cards are missing or a QA card is exposed.");
                    var subtitle = Require<Label>(localized, "lblCardSubtitle");
                    // After padding, the wrapping area must be at least 120 wide and two font
                    // lines high. With a 17 pixel font the inner height must be 34 or more.
                    if (subtitle.ClientSize.Width - subtitle.Padding.Horizontal < 120 ||
                        subtitle.ClientSize.Height - subtitle.Padding.Vertical < subtitle.Font.Height * 2)
                        throw new InvalidOperationException($"Settings card text has no usable wrapping area at width {width}");
                }
            }

            // Restores the wide size before switching language, so the presentation checks run
            // against the two-sided layout.
            OwnedTestWindowViewport.Resize(localized, new Size(760, 570));
            localized.PerformLayout();
            var antdSettingsHost = Require<ThemedCardFlowPanel>(localized, "antdSettingsCards");

            // true selects English presentation, as the expected English title and left alignment
            // show. The host is laid out again so that ReadingColumns reflects the new language at
            // 760 width, where one column is expected.
            localized.ApplyPresentation(true);
            antdSettingsHost.PerformLayout();
            if (localized.Text != "Settings" ||
                Require<Label>(localized, "lblTitle").Text != "Settings" ||
                Require<Label>(localized, "lblSubtitle").Text != "General system settings" ||
                Require<Label>(localized, "lblTitle").TextAlign != ContentAlignment.MiddleLeft ||
                antdSettingsHost.ReadingColumns != 1 ||
                Require<AntdUI.Button>(localized, "antdOpen_basic").AccessibleName != "Pharmacy profile")
                throw new InvalidOperationException("English settings presentation or card order is incomplete.");
            // false switches back. The form text, the title, its right alignment and the first
            // button's accessible name must all return to their Arabic values.
            localized.ApplyPresentation(false);
            if (localized.Text != "الإعدادات" ||
                Require<Label>(localized, "lblTitle").Text != "الإعدادات" ||
                Require<Label>(localized, "lblTitle").TextAlign != ContentAlignment.MiddleRight ||
                Require<AntdUI.Button>(localized, "antdOpen_basic").AccessibleName != "بيانات الصيدلية")
                throw new InvalidOperationException("Arabic settings presentation was not restored.");
        }

        // A second hub is built with the two-argument constructor, and its section buttons are
        // clicked in turn.
        using (var preview = new SettingsForm(true, true))
        {
            preview.ShowInTaskbar = false;
            preview.StartPosition = FormStartPosition.Manual;
            preview.Location = new Point(-20000, -20000);
            ShowSettingsLayout(preview);
            Application.DoEvents();
            // Only the compact width is used, where the hint has the least room above the status
            // strip.
            OwnedTestWindowViewport.Resize(preview, new Size(360, 570));
            // OnClick is protected on Control, so it is fetched by reflection and invoked to raise
            // each button's Click handlers without mouse input.
            var onClick = typeof(Control).GetMethod("OnClick",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            var hint = Require<Label>(preview, "lblHint");
            var status = Require<StatusStrip>(preview, "__UiStatusStrip");
            // Seven sections are clicked in order. The same hint label is checked after each
            // click, so each click must put its own button's name into the hint.
            foreach (var section in new[] { "basic", "tax", "currency", "accessibility", "language", "devices", "compliance" })
            {
                var open = Require<AntdUI.Button>(preview, "antdOpen_" + section);
                onClick.Invoke(open, [EventArgs.Empty]);
                // After each click the hint must contain the clicked button's accessible name and
                // must still end above the status strip.
                if (!hint.Text.Contains(open.AccessibleName) || hint.Bottom > status.Top)
                    throw new InvalidOperationException($"Settings preview action obscures its status hint: {section}");
            }
        }

        VerifyTaxSharedShell();

        using (var form = new TaxSettingsForm(previewMode: true))
        {
            // The save button is read once and reused after the country changes below, so the
            // later checks see its live Enabled state.
            var save = Require<AntdUI.Button>(form, "btnSaveTaxSettings");
            // In preview the save button must start disabled.
            if (save.Enabled)
                throw new InvalidOperationException("Tax settings preview must not allow a database save.");
            // Invoking OnClick directly bypasses the Enabled state that would block a real click,
            // so the handler itself must leave the form open and its DialogResult not OK.
            typeof(Control).GetMethod("OnClick",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(save, [EventArgs.Empty]);
            if (form.IsDisposed || form.DialogResult == DialogResult.OK)
                throw new InvalidOperationException("Tax settings preview action must remain inert even when invoked directly.");

            // Three sizes, from a narrow dialog to a wide window. All controls are looked up again
            // at each size.
            foreach (var size in new[] { new Size(420, 390), new Size(640, 500), new Size(1024, 680) })
            {
                Prepare(form, size);
                var card = Require<AntdUI.Panel>(form, "taxSettingsCard");
                var header = Require<Panel>(form, "taxSettingsHeader");
                var subtitle = Require<Label>(header, "taxSettingsSubtitle");
                var body = Require<Panel>(form, "taxSettingsBody");
                var footer = Require<Panel>(form, "taxSettingsFooter");
                var fields = Require<TableLayoutPanel>(form, "taxSettingsFields");
                var countryLabel = Require<Label>(fields, "taxCountryLabel");
                var rateLabel = Require<Label>(fields, "taxRateLabel");
                var actions = Require<FlowLayoutPanel>(form, "taxSettingsActions");
                var enableRow = Require<Panel>(form, "taxEnabledRow");
                var enableCaption = Require<Label>(enableRow, "taxEnabledCaption");
                var status = Require<Label>(fields, "taxSettingsStatus");
                // One combined rule set: theme colours on the header, labels, footer and enable
                // row; a subtitle at least 24 high that ends above the header's bottom padding; a
                // card between 300 and 640 wide inside the body's padding; no horizontal scroll
                // bars; an auto-scrolling body that meets the footer; and a footer flush with the
                // form's bottom. At 1024 wide, for example, a 700 wide card fails even though it
                // fits. The message also dumps chrome ownership and subtitle details, so a failure
                // shows which header piece moved.
                if (header.BackColor != UiTheme.Background ||
                    Require<Label>(header, "taxSettingsTitle").ForeColor != UiTheme.Text ||
                    subtitle.ForeColor != UiTheme.MutedText || countryLabel.ForeColor != UiTheme.Text ||
                    rateLabel.ForeColor != UiTheme.Text || status.ForeColor != UiTheme.Text ||
                    subtitle.Height < 24 || subtitle.Bottom > header.ClientSize.Height - header.Padding.Bottom ||
                    card.Width < 300 || card.Width > 640 || card.Left < body.Padding.Left ||
                    card.Right > body.ClientSize.Width || body.HorizontalScroll.Visible ||
                    fields.HorizontalScroll.Visible || actions.HorizontalScroll.Visible ||
                    !body.AutoScroll || body.Bottom != footer.Top || footer.Bottom != form.ClientSize.Height ||
                    footer.BackColor != UiTheme.Background || status.Bottom > fields.ClientSize.Height ||
                    enableRow.BackColor != UiTheme.Surface || enableCaption.ForeColor != UiTheme.MutedText)
                    throw new InvalidOperationException(
                        $"Tax settings layout is not usable at {size}; header={header.Bounds}/{header.ClientSize}; subtitle={subtitle.Bounds}; chromeOwned={ScreenChrome.Owns(header)}; chromeSubtitle={ScreenChrome.SubtitleOf(header)?.Bounds}; sameSubtitle={ReferenceEquals(subtitle, ScreenChrome.SubtitleOf(header))}; subtitleDock={subtitle.Dock}; subtitleAuto={subtitle.AutoSize}; subtitleAnchor={subtitle.Anchor}; subtitleText={subtitle.Text}; subtitleVisible={subtitle.Visible}; icon={ScreenChrome.IconOf(header)?.Bounds}/{ScreenChrome.IconOf(header)?.Visible}; title={Require<Label>(header, "taxSettingsTitle").Bounds}; body={body.Bounds}; footer={footer.Bounds}; card={card.Bounds}; fields={fields.Bounds}; actions={actions.Bounds}; country={countryLabel.ForeColor}/{UiTheme.Text}; rate={rateLabel.ForeColor}/{UiTheme.Text}; status={status.ForeColor}/{UiTheme.Text}.");
                // Both actions must keep one style: height of 44 or more, a radius from
                // DesktopDesignTokens.ActionRadius for that height, a non-blank SVG icon, and a
                // one pixel border in the primary colour.
                foreach (var name in new[] { "btnSaveTaxSettings", "btnCancelTaxSettings" })
                {
                    var action = Require<AntdUI.Button>(form, name);
                    if (action.Height < 44 || action.Radius != DesktopDesignTokens.ActionRadius(action.Height) ||
                        string.IsNullOrWhiteSpace(action.IconSvg) || action.BorderWidth != 1 ||
                        action.DefaultBorderColor != UiTheme.Primary)
                        throw new InvalidOperationException($"Tax settings action lost its rounded responsive style: {name}");
                }
            }

            // The dropdown button drawn over the country combo is checked after the size loop, so
            // its position is read at the last size, 1024 by 680.
            var country = Require<ComboBox>(form, "cmbTaxCountry");
            var dropdown = Require<AntdUI.Button>(form, "taxCountryDropdown");
            // The button must share the field's parent, be at least 30 wide, lie within the field
            // vertically and sit one pixel in from the trailing edge. For a field whose right is
            // 400 and a 32 wide button in left-to-right, Left must be 367. Enabled must mirror the
            // field.
            if (!ReferenceEquals(dropdown.Parent, country.Parent) || dropdown.Width < 30 ||
                dropdown.Top < country.Top || dropdown.Bottom > country.Bottom ||
                dropdown.Left != (UiDirection.IsLeftToRight ? country.Right - dropdown.Width - 1 : country.Left + 1) ||
                dropdown.Enabled != country.Enabled)
                throw new InvalidOperationException("Tax country AntdUI dropdown does not follow the field or loading state.");

            var enabled = Require<CheckBox>(form, "chkTaxEnabled");
            var rate = Require<NumericUpDown>(form, "numTaxRate");
            // Index 1 is the Saudi entry, per the message. The enable checkbox becomes editable,
            // the rate stays off until tax is enabled, and save stays off throughout.
            country.SelectedIndex = 1;
            if (!enabled.Enabled || rate.Enabled || save.Enabled)
                throw new InvalidOperationException("Saudi preview must allow editing fields while keeping database save disabled.");
            // Clicking the caption label rather than the checkbox must check the checkbox, and
            // that in turn must enable the rate field.
            typeof(Control).GetMethod("OnClick",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(Require<Label>(form, "taxEnabledCaption"), [EventArgs.Empty]);
            if (!enabled.Checked || !rate.Enabled)
                throw new InvalidOperationException("Tax enable caption must make the percentage field available in the preview.");
            // Index 0, the Yemen entry per the message, disables all three controls, and the
            // status must show 0%, even though tax was just enabled for the previous country.
            country.SelectedIndex = 0;
            if (enabled.Enabled || rate.Enabled || save.Enabled ||
                !Require<Label>(form, "taxSettingsStatus").Text.Contains("0%"))
                throw new InvalidOperationException("Yemen tax controls must remain unavailable regardless of the saved rate.");
            // AcceptButton and CancelButton give the dialog its Enter and Escape key actions.
            if (form.AcceptButton is null || form.CancelButton is null)
                throw new InvalidOperationException("Tax settings keyboard actions are missing.");
            if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox)
                throw new InvalidOperationException("Tax settings window must support resize, maximize, and minimize.");
        }

        // A second tax form with left-to-right presentation checks the English texts, the first
        // combo item and the action flow direction.
        using (var form = new TaxSettingsForm(previewMode: true, presentationLeftToRight: true))
        {
            Prepare(form, new Size(640, 500));
            var title = Require<Label>(form, "taxSettingsTitle");
            var status = Require<Label>(form, "taxSettingsStatus");
            var country = Require<ComboBox>(form, "cmbTaxCountry");
            var actions = Require<FlowLayoutPanel>(form, "taxSettingsActions");
            if (form.Text != "Accounting and tax settings" ||
                title.Text != "Country and tax policy" ||
                title.TextAlign != ContentAlignment.MiddleLeft ||
                form.RightToLeft != RightToLeft.No ||
                country.Items[0].ToString() != "Yemen (YE)" ||
                country.RightToLeft != RightToLeft.No ||
                actions.FlowDirection != FlowDirection.LeftToRight ||
                !status.Text.StartsWith("Preview only", StringComparison.Ordinal))
                throw new InvalidOperationException("Tax settings English preview lost its LTR language contract.");
            // Choosing index 1 must change the status from the preview notice to the policy
            // explanation while save stays disabled.
            country.SelectedIndex = 1;
            if (!status.Text.StartsWith("Tax applies", StringComparison.Ordinal) ||
                Require<AntdUI.Button>(form, "btnSaveTaxSettings").Enabled)
                throw new InvalidOperationException("Tax settings English preview must explain the policy without enabling save.");
        }

        // Permission editor in preview mode for a fixed preview user. The form is shown so that
        // column widths and header measurements are real.
        using (var form = new EmployeeOperationPermissionsForm("preview", "مستخدم المعاينة", previewMode: true))
        {
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-20000, -20000);
            ShowSettingsLayout(form);
            foreach (var size in new[] { new Size(620, 500), new Size(960, 640), new Size(1366, 768) })
            {
                Prepare(form, size);
                var card = Require<AntdUI.Panel>(form, "permissionsCard");
                var header = Require<Panel>(form, "permissionsHeader");
                var body = Require<Panel>(form, "permissionsBody");
                var title = Require<Label>(form, "permissionsTitle");
                var grid = Require<DataGridView>(form, "employeeOperationPermissionsGrid");
                var actions = Require<FlowLayoutPanel>(form, "permissionsActions");
                var save = Require<AntdUI.Button>(form, "saveEmployeeOperationPermissions");
                var close = Require<AntdUI.Button>(form, "closeEmployeeOperationPermissions");
                // Structural rules: the header at the top, the body below it ending exactly at the
                // action row, and the action row as a direct child of the form flush with its
                // bottom, which keeps the buttons outside the body. Save must stay disabled in
                // preview, and both buttons keep the 44 pixel height and primary one pixel border.
                if (card.Width < 460 || grid.Height < 60 ||
                    actions.HorizontalScroll.Visible ||
                    header.Top != 0 || title.Bottom > header.Height ||
                    body.Top < header.Bottom || body.Bottom != actions.Top ||
                    actions.Bottom != form.ClientSize.Height ||
                    !ReferenceEquals(actions.Parent, form) ||
                    save.Height < 44 || close.Height < 44 ||
                    save.Enabled ||
                    save.BorderWidth != 1 || close.BorderWidth != 1 ||
                    save.DefaultBorderColor != UiTheme.Primary ||
                    close.DefaultBorderColor != UiTheme.Primary ||
                    header.BackColor != UiTheme.Background ||
                    actions.BackColor != UiTheme.Background)
                    throw new InvalidOperationException(
                        $"Employee permission settings layout is not usable at {size}: card={card.Bounds}, grid={grid.Bounds}, header={header.Bounds}, title={title.Bounds}, body={body.Bounds}, actions={actions.Bounds}, form={form.ClientSize}, save={save.Bounds}, close={close.Bounds}, borders={save.BorderWidth}/{close.BorderWidth}, colors={save.DefaultBorderColor}/{close.DefaultBorderColor}/{UiTheme.Primary}, scroll={actions.HorizontalScroll.Visible}.");
                // Save must come first from the reading edge: left of Close in left-to-right,
                // right of it otherwise.
                if (UiDirection.IsLeftToRight ? save.Left >= close.Left : save.Left <= close.Left)
                    throw new InvalidOperationException(
                        $"Permission actions are not ordered from the reading edge at {size}.");
                // The Arabic role heading plus 12 pixels of cell padding must fit its column, so a
                // heading measuring 40 needs a column at least 52 wide. The header style's font is
                // used when set, otherwise the grid's font.
                var roleHeader = grid.Columns["RoleDefault"].HeaderText;
                if (roleHeader != "الدور" ||
                    TextRenderer.MeasureText(roleHeader,
                        grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font).Width + 12 > grid.Columns["RoleDefault"].Width)
                    throw new InvalidOperationException(
                        $"Permission role heading is clipped at {size}.");
            }

            var permissionsGrid = Require<DataGridView>(form, "employeeOperationPermissionsGrid");
            var comboErrors = 0;
            // Counts any DataError the grid raises, for example when the combo column cannot match
            // a cell value, and suppresses the exception. A bad value then shows up later as a
            // nonzero count instead of an error dialog.
            DataGridViewDataErrorEventHandler countComboErrors = (_, args) =>
            {
                comboErrors++;
                args.ThrowException = false;
            };
            permissionsGrid.DataError += countComboErrors;
            // Stores the Arabic override code in the first row before switching to English, to
            // show that the stored value survives and only its display changes.
            permissionsGrid.Rows[0].Cells["Override"].Value = "سماح";
            // true switches to English. The action row must then flow left to right at every size,
            // with Save before Close and no horizontal scrolling.
            form.ApplyPresentation(true);
            foreach (var size in new[] { new Size(620, 500), new Size(960, 640), new Size(1366, 768) })
            {
                Prepare(form, size);
                var actions = Require<FlowLayoutPanel>(form, "permissionsActions");
                // The row is fixed-order: Save in the English start slot,
                // Close in the reading-end slot, with no clipping.
                if (actions.FlowDirection != FlowDirection.LeftToRight ||
                    Require<AntdUI.Button>(form, "saveEmployeeOperationPermissions").Left >=
                        Require<AntdUI.Button>(form, "closeEmployeeOperationPermissions").Left ||
                    actions.HorizontalScroll.Visible)
                    throw new InvalidOperationException(
                        $"Permission actions are not aligned to the English reading edge at {size}.");
            }
            // Back at 620 by 500 the English checks run: direction flags, column headers, a
            // minimum Operation width of 190, left alignment, a row tooltip, and no Operation
            // value with characters in the Arabic Unicode block U+0600 to U+06FF. The first row's
            // Value keeps the Arabic code while its FormattedValue reads Allow.
            Prepare(form, new Size(620, 500));
            if (form.RightToLeft != RightToLeft.No ||
                form.RightToLeftLayout ||
                form.Text != "Screen and operation permissions" ||
                !Require<Label>(form, "permissionsStatus").Text.Contains("Layout preview") ||
                permissionsGrid.Columns["Operation"].HeaderText != "Screen or operation" ||
                permissionsGrid.Columns["Override"].HeaderText != "Employee override" ||
                permissionsGrid.Columns["RoleDefault"].HeaderText != "Role" ||
                permissionsGrid.Columns["Operation"].Width < 190 ||
                permissionsGrid.Columns["Operation"].DefaultCellStyle.Alignment != DataGridViewContentAlignment.MiddleLeft ||
                permissionsGrid.Rows[4].Cells["Operation"].ToolTipText != "Screen: Customers and suppliers" ||
                !Convert.ToString(permissionsGrid.Rows[0].Cells["Operation"].Value).StartsWith("Screen: Dashboard", StringComparison.Ordinal) ||
                Convert.ToString(permissionsGrid.Rows[0].Cells["Override"].Value) != "سماح" ||
                Convert.ToString(permissionsGrid.Rows[0].Cells["Override"].FormattedValue) != "Allow" ||
                permissionsGrid.Rows.Cast<DataGridViewRow>().Any(row =>
                    Regex.IsMatch(Convert.ToString(row.Cells["Operation"].Value) ?? string.Empty, "[\u0600-\u06FF]")) ||
                comboErrors != 0 ||
                Require<FlowLayoutPanel>(form, "permissionsActions").HorizontalScroll.Visible ||
                Require<FlowLayoutPanel>(form, "permissionsActions").FlowDirection != FlowDirection.LeftToRight ||
                Require<AntdUI.Button>(form, "saveEmployeeOperationPermissions").Left >=
                    Require<AntdUI.Button>(form, "closeEmployeeOperationPermissions").Left)
                throw new InvalidOperationException(
                    "Permission editor English direction or stable override values failed.");

            // Returning to Arabic must set RightToLeft and RightToLeftLayout, right-align
            // Operation, and show the same stored code as both Value and FormattedValue, with the
            // DataError count still zero and the action row flowing right to left.
            form.ApplyPresentation(false);
            Prepare(form, new Size(620, 500));
            if (form.RightToLeft != RightToLeft.Yes ||
                !form.RightToLeftLayout ||
                permissionsGrid.Columns["Operation"].HeaderText != "الشاشة أو العملية" ||
                permissionsGrid.Columns["Operation"].DefaultCellStyle.Alignment != DataGridViewContentAlignment.MiddleRight ||
                !Require<Label>(form, "permissionsStatus").Text.Contains("معاينة تخطيط") ||
                Convert.ToString(permissionsGrid.Rows[0].Cells["Override"].Value) != "سماح" ||
                Convert.ToString(permissionsGrid.Rows[0].Cells["Override"].FormattedValue) != "سماح" ||
                comboErrors != 0 ||
                Require<FlowLayoutPanel>(form, "permissionsActions").FlowDirection != FlowDirection.RightToLeft)
                throw new InvalidOperationException(
                    "Permission editor did not restore Arabic display without changing override codes.");

            // Use the real save validator without persisting.
            typeof(EmployeeOperationPermissionsForm).GetMethod("SavePermissions",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(form, null);
            // The grid is looked up again after the save attempt instead of reusing the earlier
            // reference, so a replaced grid would also be checked.
            var gridAfterDenied = Require<DataGridView>(form, "employeeOperationPermissionsGrid");
            // Expected rows: one for each AppPermission whose "Screen." key is delegable, plus one
            // for each AppOperation value. For example, 10 delegable screens and 8 operations
            // require exactly 18 rows.
            var screenRows = Enum.GetValues(typeof(AppPermission)).OfType<AppPermission>()
                .Count(screen => EmployeeScreenPermissionKeys.IsDelegableKey("Screen." + screen));
            var expectedRows = screenRows + Enum.GetValues(typeof(AppOperation)).Length;
            // After the save attempt the form must stay open with its full fixture: the first cell
            // is a screen row, a named operation row is present, and two specific screen rows are
            // never listed.
            if (form.IsDisposed || gridAfterDenied.Rows.Count != expectedRows ||
                !Convert.ToString(gridAfterDenied.Rows[0].Cells[0].Value).Contains("شاشة") ||
                !gridAfterDenied.Rows.Cast<DataGridViewRow>().Any(row =>
                    Convert.ToString(row.Cells[0].Value) == "إدارة بيانات العملاء") ||
                gridAfterDenied.Rows.Cast<DataGridViewRow>().Any(row => Convert.ToString(row.Cells[0].Value)!.Contains("شاشة: الإعدادات") || Convert.ToString(row.Cells[0].Value)!.Contains("شاشة: الموظفون")))
                throw new InvalidOperationException("Permission layout preview must never persist or clear its fixture data.");
            if (form.FormBorderStyle != FormBorderStyle.Sizable ||
                !form.MaximizeBox || !form.MinimizeBox)
                throw new InvalidOperationException(
                    "Employee permission settings must support resize, maximize, and minimize.");
        }

        VerifySaudiSharedComponents();

        // Saudi compliance form in preview mode, checked at three sizes with the same header, body
        // and action-row structure as the permission editor.
        using (var form = new SaudiCommercialSettingsForm(previewMode: true))
        {
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-20000, -20000);
            ShowSettingsLayout(form);
            foreach (var size in new[]
            {
                new Size(620, 470),
                new Size(960, 640),
                new Size(1366, 768)
            })
            {
                Prepare(form, size);
                var header = Require<Panel>(form, "saudiCommercialHeader");
                var body = Require<Panel>(form, "saudiCommercialBody");
                var card = Require<AntdUI.Panel>(form, "saudiCommercialCard");
                var grid = Require<DataGridView>(form, "saudiFeaturesGrid");
                var reasonPanel = Require<Panel>(form, "saudiCommercialReasonPanel");
                // Only the reason text box's existence is required, so the lookup result is
                // discarded.
                _ = Require<TextBox>(form, "saudiCommercialReasonText");
                var reasonField = Require<AntdUI.Panel>(form, "saudiCommercialReasonFrame");
                var reasonLabel = Require<Label>(form, "saudiCommercialReasonLabel");
                var actions = Require<FlowLayoutPanel>(form, "saudiCommercialActions");
                var save = Require<AntdUI.Button>(form, "saveSaudiCommercialSettings");
                var close = Require<AntdUI.Button>(form, "closeSaudiCommercialSettings");
                // Besides the shared structure rules, the card's Back fill must equal the surface
                // colour while its BackColor equals the page background. ToArgb compares only the
                // colour value, because Color equality also compares whether a colour was created
                // by name. The reason frame must be at least 44 high and lie inside the reason
                // panel.
                if (card.Width < 460 || grid.Height < 60 ||
                    actions.HorizontalScroll.Visible ||
                    header.Top != 0 || body.Top < header.Bottom ||
                    body.Bottom != actions.Top || actions.Bottom != form.ClientSize.Height ||
                    !ReferenceEquals(actions.Parent, form) ||
                    header.BackColor != UiTheme.Background ||
                    actions.BackColor != UiTheme.Background ||
                    card.Back?.ToArgb() != UiTheme.Surface.ToArgb() ||
                    card.BackColor.ToArgb() != UiTheme.Background.ToArgb() ||
                    save.Enabled || save.Height < 44 || close.Height < 44 ||
                    save.BorderWidth != 1 || close.BorderWidth != 1 ||
                    save.DefaultBorderColor != UiTheme.Primary ||
                    close.DefaultBorderColor != UiTheme.Primary ||
                    reasonPanel.BackColor != UiTheme.Surface ||
                    reasonLabel.ForeColor != UiTheme.Text ||
                    reasonField.Height < 44 || reasonField.Bottom > reasonPanel.ClientSize.Height)
                    throw new InvalidOperationException(
                        $"Saudi commercial settings layout is not usable at {size}.");
                // The same reading-edge order as the permission editor: Save before Close from the
                // start edge.
                if (UiDirection.IsLeftToRight ? save.Left >= close.Left : save.Left <= close.Left)
                    throw new InvalidOperationException(
                        $"Saudi settings actions are not ordered from the reading edge at {size}.");
            }
            // SaveChanges has an event-handler signature, so it receives the form as sender and
            // EventArgs.Empty. In preview it must leave exactly the two fixture rows in place.
            typeof(SaudiCommercialSettingsForm).GetMethod("SaveChanges",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(form, [form, EventArgs.Empty]);
            if (Require<DataGridView>(form, "saudiFeaturesGrid").Rows.Count != 2)
                throw new InvalidOperationException("Saudi settings preview must retain fixture rows without saving.");
            var featuresGrid = Require<DataGridView>(form, "saudiFeaturesGrid");
            // Requested modes display their Arabic names, and each description cell carries its
            // full text as its tooltip. TryReadMode must accept an Arabic simulator name and the
            // English name Test, and must refuse Production.
            if (System.Convert.ToString(featuresGrid.Rows[0].Cells["RequestedMode"].Value) != "محاكاة" ||
                System.Convert.ToString(featuresGrid.Rows[1].Cells["RequestedMode"].Value) != "اختبار" ||
                featuresGrid.Rows[0].Cells["Description"].ToolTipText != System.Convert.ToString(
                    featuresGrid.Rows[0].Cells["Description"].Value) ||
                !SaudiCommercialSettingsForm.TryReadMode("محاكاة", out var simulator) ||
                simulator != SaudiFeatureMode.Simulator ||
                !SaudiCommercialSettingsForm.TryReadMode("Test", out var test) ||
                test != SaudiFeatureMode.Test ||
                SaudiCommercialSettingsForm.TryReadMode("Production", out _))
                throw new InvalidOperationException(
                    "Saudi feature choices must display Arabic and reject unsupported production mode.");
            // The window must stay resizable with both maximize and minimize boxes.
            if (form.FormBorderStyle != FormBorderStyle.Sizable ||
                !form.MaximizeBox || !form.MinimizeBox)
                throw new InvalidOperationException(
                    "Saudi commercial settings must support resize, maximize, and minimize.");
        }

        // English Saudi form: the title, hint, grid and actions must be left-to-right with English
        // texts, and save stays disabled.
        using (var englishForm = new SaudiCommercialSettingsForm(previewMode: true, presentationLeftToRight: true))
        {
            Prepare(englishForm, new Size(960, 640));
            var englishTitle = Require<Label>(englishForm, "saudiCommercialTitle");
            var englishHint = Require<Label>(englishForm, "saudiCommercialHint");
            var englishGrid = Require<DataGridView>(englishForm, "saudiFeaturesGrid");
            var reason = Require<TextBox>(englishForm, "saudiCommercialReasonText");
            var englishActions = Require<FlowLayoutPanel>(englishForm, "saudiCommercialActions");
            var englishSave = Require<AntdUI.Button>(englishForm, "saveSaudiCommercialSettings");
            var englishClose = Require<AntdUI.Button>(englishForm, "closeSaudiCommercialSettings");
            if (englishForm.Text != "Saudi compliance settings" ||
                englishTitle.Text != "Regulated features — Saudi Arabia" ||
                englishTitle.TextAlign != ContentAlignment.MiddleLeft ||
                englishHint.TextAlign != ContentAlignment.MiddleLeft ||
                englishForm.RightToLeft != RightToLeft.No ||
                englishForm.RightToLeftLayout ||
                englishGrid.RightToLeft != RightToLeft.No ||
                englishGrid.Columns["Feature"].HeaderText != "Feature" ||
                System.Convert.ToString(englishGrid.Rows[0].Cells["Feature"].Value) != "Simulation invoices" ||
                System.Convert.ToString(englishGrid.Rows[0].Cells["RequestedMode"].Value) != "Simulator" ||
                englishActions.FlowDirection != FlowDirection.LeftToRight ||
                englishSave.Enabled || englishClose.Text != "Close")
                throw new InvalidOperationException(
                    "Saudi compliance English preview lost its LTR language or no-save contract.");

            // A mixed Arabic reason reads right to left on the English screen,
            // and applying the direction must not disturb the operator's text selection.
            var applyReasonDirection = typeof(SaudiCommercialSettingsForm).GetMethod("ApplyReasonDirection",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            // Mixed text that starts with Arabic letters must switch the box to right-to-left,
            // keep TextAlign at Left and leave the text untouched.
            reason.Text = "اختبار الامتثال — Batch 500 mg";
            applyReasonDirection.Invoke(englishForm, null);
            if (reason.RightToLeft != RightToLeft.Yes ||
                reason.TextAlign != HorizontalAlignment.Left ||
                reason.Text != "اختبار الامتثال — Batch 500 mg")
                throw new InvalidOperationException(
                    "Saudi compliance mixed Arabic reason lost its content direction or value.");
            // Selects four characters starting at position 3 and then reapplies direction. Both
            // SelectionStart and SelectionLength must be unchanged afterwards.
            reason.Select(3, 4);
            applyReasonDirection.Invoke(englishForm, null);
            if (reason.SelectionStart != 3 || reason.SelectionLength != 4)
                throw new InvalidOperationException(
                    "Saudi compliance presentation reset the reason selection.");
            // Latin-only text must return the box to left-to-right, still with TextAlign at Left.
            reason.Text = "Audit reason 500 mg";
            applyReasonDirection.Invoke(englishForm, null);
            if (reason.RightToLeft != RightToLeft.No ||
                reason.TextAlign != HorizontalAlignment.Left)
                throw new InvalidOperationException(
                    "Saudi compliance English reason must return to LTR for Latin content.");
        }
    }
}
