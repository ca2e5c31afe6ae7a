/*
 * Runs a self-check of the accounting period form's layout, theming, bidirectional text and date
 * entry, and throws InvalidOperationException at the first expectation that fails. For each theme
 * it sets the saved ThemeMode, applies the theme through a throwaway form, and opens the real form
 * off-screen. For each reading direction it applies the presentation and resizes to the form's
 * minimum. It then walks four viewports, checking geometry, colours, accessibility and translated
 * grid values. After the viewports it exercises date typing and a create click. The finally block
 * puts back the original theme whether or not a check threw.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TextFormatFlags = System.Windows.Forms.TextFormatFlags;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Both loops run in full, so each check is exercised in Light and Dark, right-to-left and
        /// left-to-right: four passes of four viewports each.
        /// </summary>
        internal static void VerifyAccountingPeriodsLayout()
        {
            // Captured before any change so the finally block can restore the user's theme even
            // when a check throws partway through.
            string previousTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    // The throwaway form only triggers UiTheme.Apply after ThemeMode changes.
                    // Every later comparison against UiTheme.Background, Surface, Text or Primary
                    // is read after this call.
                    using (Form themedHost = new Form()) UiTheme.Apply(themedHost);
                    // A new form per theme means the controls are built under that theme rather
                    // than recoloured. Its preview behaviour is checked at the end of each
                    // direction pass through the status label.
                    using (var form = new AccountingPeriodManagementForm(true))
                    {
                        form.MaximizeBox = false;
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        // A location far outside any screen lets the form be shown and laid out
                        // for real without appearing in front of the user. Hiding it from the
                        // taskbar keeps it out of sight there too.
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        // False runs first, so the right-to-left layout is checked before
                        // switching to left-to-right on the same form instance.
                        foreach (bool leftToRight in new[] { false, true })
                        {
                            form.ApplyPresentation(leftToRight);

                            // Read before any resize or Prepare call, so the grid's direction must
                            // already match when ApplyPresentation returns, not only after a later
                            // layout pass.
                            DataGridView immediateGrid = Require<DataGridView>(form, "accountingPeriodsGrid");
                            if (immediateGrid.RightToLeft != (leftToRight ? RightToLeft.No : RightToLeft.Yes))
                                throw new InvalidOperationException("Accounting period grid direction is wrong immediately after presentation: " + leftToRight);

                            // The form is resized to its MinimumSize first, and the resulting
                            // ClientSize becomes the smallest viewport. The 760-wide case reuses
                            // that minimum height, so width and height are stressed separately.
                            OwnedTestWindowViewport.ResizeOuter(form, form.MinimumSize);
                            Size minimum = form.ClientSize;
                            foreach (Size viewport in new[] { minimum,
                                new Size(760, minimum.Height), new Size(1024, 650),
                                new Size(1366, 768) })
                            {
                                Prepare(form, viewport);
                                var header = Require<Panel>(form, "accountingPeriodsHeader");
                                var editor = Require<AntdUI.Panel>(form, "accountingPeriodsEditor");
                                var card = Require<AntdUI.Panel>(form, "accountingPeriodsGridCard");
                                var footer = Require<Panel>(form, "accountingPeriodsFooter");
                                var status = Require<Label>(form, "accountingPeriodsStatus");
                                var fields = Require<TableLayoutPanel>(form, "accountingPeriodsFields");
                                var from = Require<AntdUI.DatePicker>(fields, "periodFromDate");
                                var to = Require<AntdUI.DatePicker>(fields, "periodToDate");
                                var notes = Require<TextBox>(fields, "periodNotes");
                                var notesFrame = Require<AntdUI.Panel>(fields, "periodNotesFrame");
                                var actions = Require<FlowLayoutPanel>(form, "accountingPeriodsActions");
                                // The status strip must be absent in this form. visibleBottom
                                // therefore reduces to ClientSize.Height, and the footer must
                                // reach the client bottom exactly.
                                var statusBar = form.Controls["__UiStatusStrip"];
                                if (statusBar != null)
                                    throw new InvalidOperationException("Accounting period preview exposed the runtime connection status.");
                                int visibleBottom = form.ClientSize.Height - (statusBar == null ? 0 : statusBar.Height);
                                // This enforces a vertical stack with no gaps. The header starts
                                // at 0, the editor ends where the status label starts, the status
                                // label ends where the footer starts, and the footer ends at the
                                // client bottom. The card keeps at least 80 px and the editor 90
                                // px. Each input keeps the 44 px minimum, and neither fields nor
                                // actions may scroll sideways.
                                if (header.Top != 0 || header.BackColor != UiTheme.Background
                                    || footer.Bottom != visibleBottom || footer.BackColor != UiTheme.Background
                                    || actions.BackColor != UiTheme.Background
                                    || fields.BackColor != UiTheme.Surface
                                    || status.Bottom != footer.Top || editor.Bottom != status.Top
                                    || card.Height < 80 || editor.Height < 90
                                    || fields.HorizontalScroll.Visible || fields.RightToLeft != RightToLeft.No
                                    || from.Height < 44 || to.Height < 44 || notesFrame.Height < 44
                                    || from.Value == null || to.Value == null
                                    || from.Format != "yyyy/MM/dd" || to.Format != "yyyy/MM/dd"
                                    || actions.HorizontalScroll.Visible)
                                {
                                    throw new InvalidOperationException(
                                        "Accounting period layout lost a usable area at " + viewport + " in " + theme + ": header="
                                        + header.Bounds + ", editor=" + editor.Bounds + ", grid=" + card.Bounds + ", status="
                                        + status.Bounds + ", footer=" + footer.Bounds + ", bottom=" + visibleBottom + ".");
                                }
                                // Each input must sit fully inside its container at this viewport,
                                // and the notes editor inside its own frame.
                                RequireInside(fields, from, "accounting period from date " + viewport);
                                RequireInside(fields, to, "accounting period to date " + viewport);
                                RequireInside(fields, notesFrame, "accounting period notes frame " + viewport);
                                RequireInside(notesFrame, notes, "accounting period notes editor " + viewport);
                                // The vertical-centre test uses integer halves. With a frame
                                // client height of 44 (centre 22), notes at Top 10 and height 24
                                // give a centre of 22, which passes. Notes at Top 13 give a centre
                                // of 25, off by 3, which fails.
                                if (notes.MaxLength != 500
                                    || notesFrame.Shadow != 0 || editor.Radius != 12
                                    || card.Radius != 12 || editor.Shadow != 0 || card.Shadow != 0
                                    || Math.Abs((notes.Top + notes.Height / 2)
                                        - (notesFrame.ClientSize.Height / 2)) > 2)
                                {
                                    throw new InvalidOperationException(
                                        "Accounting period shared field or card geometry failed.");
                                }
                                if (viewport.Width < 900)
                                {
                                    // In compact widths each field must fill the column left after
                                    // removing 88 and 16 px. For example, a fields client width of
                                    // 600 requires every field to be at least 496 wide.
                                    int fieldColumn = fields.ClientSize.Width - 88 - 16;
                                    if (from.Width < fieldColumn || to.Width < fieldColumn || notesFrame.Width < fieldColumn)
                                    {
                                        throw new InvalidOperationException("Accounting period compact fields did not share the available width at "
                                            + viewport + ": fields=" + fields.ClientSize + ", from=" + from.Bounds
                                            + ", to=" + to.Bounds + ", notes=" + notes.Bounds + ".");
                                    }
                                }
                                // Only RightToLeft follows the language. TextAlign must stay Left
                                // in both directions, so the notes box is never given a separate
                                // right alignment.
                                if (notes.RightToLeft != (leftToRight ? RightToLeft.No : RightToLeft.Yes)
                                    || notes.TextAlign != HorizontalAlignment.Left)
                                {
                                    throw new InvalidOperationException(
                                        "Accounting period notes direction does not follow the display language at "
                                        + viewport + ".");
                                }
                                // Mixed Arabic and English text is assigned and a layout is
                                // forced. The ordinal comparison then fails on any character the
                                // control reorders, strips or normalises.
                                notes.Text = "September close — إقفال 2026";
                                form.PerformLayout();
                                if (!string.Equals(notes.Text, "September close — إقفال 2026", StringComparison.Ordinal))
                                {
                                    throw new InvalidOperationException(
                                        "Accounting period AntdUI notes changed mixed Arabic and English text.");
                                }
                                // Exactly three labels are expected in the fields table, each
                                // drawn in the theme's text colour on the surface colour of the
                                // current theme.
                                if (fields.Controls.OfType<Label>().Count() != 3
                                    || fields.Controls.OfType<Label>().Any(label =>
                                        label.ForeColor != UiTheme.Text || label.BackColor != UiTheme.Surface))
                                {
                                    throw new InvalidOperationException(
                                        "Accounting period field labels lost contrast at " + viewport + " in " + theme + ".");
                                }
                                // Each of the five actions must be a direct child of the actions
                                // flow panel and fit wholly inside its client area. Each must be
                                // at least 80 by 44 and drawn as an outlined default button with a
                                // 1 px Primary border on Surface. Each needs a non-blank
                                // accessible name.
                                foreach (string name in new[]
                                {
                                    "createAccountingPeriod", "closeAccountingPeriod", "checkPeriodReadiness",
                                    "refreshAccountingPeriods", "closeAccountingPeriodWindow"
                                })
                                {
                                    var action = Require<AntdUI.Button>(form, name);
                                    if (!ReferenceEquals(action.Parent, actions)
                                        || action.Width < 80 || action.Height < 44
                                        || action.DefaultBorderColor != UiTheme.Primary
                                        || action.DefaultBack != UiTheme.Surface
                                        || action.BorderWidth != 1f
                                        || action.Type != AntdUI.TTypeMini.Default
                                        || !actions.ClientRectangle.Contains(action.Bounds)
                                        || string.IsNullOrWhiteSpace(action.AccessibleName))
                                    {
                                        throw new InvalidOperationException(
                                            "Accounting period action lost its outlined accessible layout: "
                                            + name + " at " + viewport + ".");
                                    }
                                }
                                var create = Require<AntdUI.Button>(form, "createAccountingPeriod");
                                var cancel = Require<AntdUI.Button>(form, "closeAccountingPeriodWindow");
                                // Create must come before cancel in reading order. It passes by
                                // sitting on an earlier row. On the same row it must be left of
                                // cancel in left-to-right and right of it in right-to-left. A
                                // wrapped row with create below cancel fails.
                                if (create.Top > cancel.Top
                                    || (create.Top == cancel.Top
                                        && (leftToRight ? create.Left >= cancel.Left : create.Left <= cancel.Left)))
                                {
                                    throw new InvalidOperationException(
                                        "Accounting period actions are on the wrong reading edge at " + viewport + ".");
                                }
                                var title = Require<Label>(form, "accountingPeriodsTitle");
                                var help = Require<Label>(form, "accountingPeriodsHelp");
                                foreach (Label text in new[] { title, help })
                                {
                                    // The height is measured with word wrapping at the label's
                                    // current width and unlimited height. The label must be at
                                    // least that tall, so a wrapped heading is never cut off, and
                                    // its accessible name must match its visible text.
                                    int fullHeight = TextRenderer.MeasureText(text.Text, text.Font,
                                        new Size(text.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                                    if (text.Height < fullHeight || text.AccessibleName != text.Text)
                                        throw new InvalidOperationException("Accounting period heading is clipped or inaccessible.");
                                }
                                // Spot checks of the title, create button and help text confirm
                                // the form's strings and title alignment switched with the
                                // direction, not only the layout.
                                if (title.Text != (leftToRight ? "Accounting periods" : "إدارة الفترات المحاسبية")
                                    || title.TextAlign != (leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight)
                                    || create.Text != (leftToRight ? "Create open period" : "إنشاء فترة مفتوحة")
                                    || !help.Text.Contains(leftToRight ? "Closing blocks" : "الإقفال يمنع"))
                                {
                                    throw new InvalidOperationException("Accounting period heading or actions did not follow the display language.");
                                }
                                // The hidden id column and ReadOnly grid are checked here. The
                                // height check requires room for the header, one template row and
                                // a horizontal scrollbar, so the first row stays visible at every
                                // viewport.
                                DataGridView grid = Require<DataGridView>(form, "accountingPeriodsGrid");
                                if (!UiTheme.OwnsCustomGridColumns(grid)
                                    || grid.ColumnHeadersHeight < 60
                                    || grid.Columns["معرف الفترة"].Visible || !grid.ReadOnly
                                    || grid.Height < grid.ColumnHeadersHeight + grid.RowTemplate.Height
                                                   + SystemInformation.HorizontalScrollBarHeight)
                                {
                                    throw new InvalidOperationException(
                                        "Accounting period source grid lost identity protection or its first row: client=" + form.ClientSize
                                        + ", gridHeight=" + grid.Height + ", header=" + grid.ColumnHeadersHeight
                                        + ", row=" + grid.RowTemplate.Height + ", hiddenId="
                                        + !grid.Columns["معرف الفترة"].Visible + ", ownsColumns="
                                        + UiTheme.OwnsCustomGridColumns(grid) + ".");
                                }
                                // Exactly two rows are expected. The stored status cell must keep
                                // its Arabic source value in both directions, while only
                                // FormattedValue and the header text switch to English in
                                // left-to-right. The displayed translation must never be written
                                // back into the data.
                                if (!(grid.RightToLeft == (leftToRight ? RightToLeft.No : RightToLeft.Yes) && grid.Rows.Count == 2
                                    && Convert.ToString(grid.Rows[0].Cells["الحالة"].Value) == "مفتوحة"
                                    && Convert.ToString(grid.Rows[0].Cells["الحالة"].FormattedValue)
                                        == (leftToRight ? "Open" : "مفتوحة")
                                    && grid.Columns["الحالة"].HeaderText == (leftToRight ? "Status" : "الحالة")))
                                {
                                    throw new InvalidOperationException("Accounting period display translation changed saved status values: ltr="
                                        + leftToRight + ", rtl=" + grid.RightToLeft + ", rows=" + grid.Rows.Count
                                        + ", source=" + grid.Rows[0].Cells["الحالة"].Value
                                        + ", display=" + grid.Rows[0].Cells["الحالة"].FormattedValue
                                        + ", header=" + grid.Columns["الحالة"].HeaderText + ".");
                                }
                            }

                            // Exercise AntdUI's editor and strict date identity
                            // while preserving the design data.
                            var fromPicker = Require<AntdUI.DatePicker>(form, "periodFromDate");
                            // The design-time date is kept so the typing checks below can be
                            // undone before the create click.
                            var selectedFrom = fromPicker.Value;
                            fromPicker.Focus();
                            // Text is set before any focus change commits it. TryRead must
                            // therefore parse the visible text itself rather than rely on Value.
                            fromPicker.Text = "2026/09/23";
                            if (!AntdDateInput.TryRead(fromPicker, out DateTime typedFrom) || typedFrom != new DateTime(2026, 9, 23))
                                throw new InvalidOperationException(
                                    "Accounting period must read the visible date even before the picker commits its Value.");
                            // The text has valid digits and format but names a non-existent
                            // calendar day, so TryRead must reject it rather than roll it over.
                            fromPicker.Text = "2026/02/30";
                            if (AntdDateInput.TryRead(fromPicker, out _))
                                throw new InvalidOperationException("Accounting period accepted an impossible date.");
                            // The valid text is retyped and focus moves to the other picker.
                            // DoEvents lets the pending focus messages run, so the picker can
                            // commit its text into Value before the check.
                            fromPicker.Text = "2026/09/23";
                            Require<AntdUI.DatePicker>(form, "periodToDate").Focus();
                            Application.DoEvents();
                            if (fromPicker.Value != new DateTime(2026, 9, 23))
                                throw new InvalidOperationException(
                                    "Accounting period DatePicker text did not update its actual date value: text="
                                    + fromPicker.Text + ", value=" + fromPicker.Value + ".");
                            // Restoring the original value means the create click below acts on
                            // the form's own data, not on the typed test date.
                            fromPicker.Value = selectedFrom;
                            // The status label must mention preview in the current language after
                            // create is clicked, which shows the form reported a preview instead
                            // of saving.
                            Require<AntdUI.Button>(form, "createAccountingPeriod").PerformClick();
                            if (!Require<Label>(form, "accountingPeriodsStatus").Text.Contains(leftToRight ? "Preview" : "المعاينة"))
                                throw new InvalidOperationException("Accounting period preview attempted a write.");
                        }
                    }
                }
            }
            finally
            {
                // The saved theme is put back and applied through another throwaway form, so
                // UiTheme's colours match the user's setting again after the test.
                Properties.Setings.Default.ThemeMode = previousTheme;
                using (Form restored = new Form()) UiTheme.Apply(restored);
            }
        }
    }
}
