/*
 * Runs layout and presentation self-checks over several commercial screens and throws
 * InvalidOperationException at the first broken rule, with the size, theme and bounds in the
 * message. VerifyNewCommercialForms first calls three shared-component checks, then checks the
 * active ingredient form at four sizes. It then runs the sales return, return history and
 * quarantine forms, each in Light and Dark theme, both in the default direction and in an English
 * left-to-right presentation. Each themed block saves the ThemeMode setting and restores it in a
 * finally block, so a failed check does not leave the setting changed. It ends by laying out the
 * accounting period form at its minimum size.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Any failure here surfaces as an exception rather than a return value, so the caller
        /// learns only of the first broken rule.
        /// </summary>
        private static void VerifyNewCommercialForms()
        {
            // These three shared checks run before any form here is built, so a failure in them
            // stops the run before the themed blocks change the ThemeMode setting.
            VerifyQuarantineSharedComponents();
            VerifyReturnHistorySourcePresentation();
            VerifyReturnEditorSharedComponents();
            // The active ingredient form is built with false and never shown, so its checks run on
            // the layout Prepare produces for each size, under whatever theme is current before
            // any theme change below.
            using (var form = new ActiveIngredientManagementForm(false))
            {
                // Widths go from 760 to 1366, and even the narrowest must fit every section card
                // at 600 pixels or wider with no horizontal scrollbar on the sections table.
                foreach (var size in new[] { new Size(760, 640), new Size(960, 640), new Size(1024, 768), new Size(1366, 768) })
                {
                    Prepare(form, size);
                    var sections = Require<TableLayoutPanel>(form, "activeIngredientSections");
                    if (sections.HorizontalScroll.Visible)
                    {
                        throw new InvalidOperationException("Active ingredient screen shows unnecessary horizontal scrolling at " + size + ".");
                    }
                    foreach (var cardName in new[] { "ingredientDefinitionGroup", "ingredientEvidenceGroup", "ingredientMappingGroup" })
                    {
                        var card = Require<AntdUI.Panel>(form, cardName);
                        // A card narrower than 600 or with a corner radius below 8 fails. Both
                        // limits apply at every size, so extra card padding at 760 width is the
                        // likely trigger.
                        if (card.Width < 600 || card.Radius < 8)
                        {
                            throw new InvalidOperationException("Ingredient section lost usable rounded width at " + size + ": " + cardName);
                        }
                    }
                    foreach (var gridName in new[] { "activeIngredientsGrid", "activeIngredientEvidenceGrid", "activeIngredientMappingsGrid" })
                    {
                        var grid = Require<DataGridView>(form, gridName);
                        // Each grid must be at least 50 pixels tall, read-only and must not allow
                        // row deletion; if any of these fails, the message names the grid.
                        if (grid.Height < 50 || !grid.ReadOnly || grid.AllowUserToDeleteRows)
                        {
                            throw new InvalidOperationException("Ingredient grid is not safely usable at " + size + ": " + gridName);
                        }
                    }
                }
            }

            // The current ThemeMode is saved before the loop writes Light and Dark into it, and
            // the finally block puts it back even when a check throws.
            var originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    // UiTheme.Apply runs on a throwaway form right after the mode changes. This
                    // way UiTheme has been through the new mode before the return form is built
                    // and its colors are compared against UiTheme.Background, Surface, Text and
                    // Primary.
                    using (var probe = new Form())
                    {
                        UiTheme.Apply(probe);
                    }

                    // The form is built with a new random Guid and true. The checks below expect
                    // the issue button to be disabled and, after Issue runs, a status that carries
                    // the preview text rather than an approval.
                    using (var form = new CommercialSalesReturnForm(Guid.NewGuid(), true))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        // A manual start at -20000,-20000 together with ShowInTaskbar false lets
                        // Show create the window and its handles, so real layout takes place while
                        // the window stays off every screen and out of the taskbar.
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        foreach (var size in new[] { new Size(760, 560), new Size(1024, 680), new Size(1366, 768) })
                        {
                            Prepare(form, size);
                            var header = Require<Panel>(form, "commercialReturnHeader");
                            var gridCard = Require<AntdUI.Panel>(form, "commercialReturnGridCard");
                            var gridHeading = Require<Label>(form, "commercialReturnGridHeading");
                            var status = Require<Label>(form, "commercialReturnStatus");
                            var grid = Require<DataGridView>(form, "commercialReturnLotsGrid");
                            var editor = Require<TableLayoutPanel>(form, "commercialReturnEditor");
                            var footer = Require<Panel>(form, "commercialReturnFooter");
                            var actions = Require<FlowLayoutPanel>(form, "commercialReturnActions");
                            var issue = Require<AntdUI.Button>(form, "issueCommercialReturn");
                            var openHistory = Require<AntdUI.Button>(form, "commercialReturnHistory");
                            var quarantine = Require<AntdUI.Button>(form, "commercialReturnQuarantine");
                            var cancel = Require<AntdUI.Button>(form, "cancelCommercialReturn");
                            // The status strip is optional: when no control is named
                            // __UiStatusStrip, the content area runs to the full client height.
                            // For example, a client height of 560 with a 24-pixel strip gives
                            // contentBottom 536, and the footer must end exactly there.
                            var strip = form.Controls["__UiStatusStrip"];
                            var contentBottom = form.ClientSize.Height - (strip == null ? 0 : strip.Height);

                            // The sections must stack with no gaps or overlaps: the header at the
                            // top, the editor ending exactly where the grid card starts, the card
                            // ending where the status starts, and the status ending where the
                            // footer starts. The footer must end at contentBottom. The same
                            // condition also checks theme colors, the heading text, that no
                            // horizontal scrollbar shows, and that issuing is disabled.
                            if (grid.AllowUserToDeleteRows || gridCard.Height < 180 || grid.Height < 120 ||
                                header.Top != 0 || header.BackColor != UiTheme.Background ||
                                editor.Bottom != gridCard.Top || editor.BackColor != UiTheme.Surface ||
                                gridHeading.Text != "دفعات الفاتورة المتاحة للإرجاع" || gridHeading.ForeColor != UiTheme.Text ||
                                gridHeading.Bottom > grid.Top || gridCard.Bottom != status.Top ||
                                footer.Bottom != contentBottom || footer.BackColor != UiTheme.Background ||
                                status.Bottom != footer.Top || actions.BackColor != UiTheme.Background ||
                                editor.HorizontalScroll.Visible || actions.HorizontalScroll.Visible ||
                                issue.Enabled)
                            {
                                throw new InvalidOperationException(
                                    "Commercial return layout or source protection is invalid at " + size + " in " + theme +
                                    ": header=" + header.Bounds + ", editor=" + editor.Bounds +
                                    ", card=" + gridCard.Bounds + ", status=" + status.Bounds +
                                    ", footer=" + footer.Bounds + ".");
                            }

                            // All four actions must sit directly in the actions flow panel and be
                            // at least 44 pixels tall. Each must use a 1-pixel Primary border on a
                            // Surface background, fit fully inside the panel's client area, and
                            // carry an accessible name.
                            foreach (var action in new[] { issue, openHistory, quarantine, cancel })
                            {
                                if (!ReferenceEquals(action.Parent, actions) || action.Height < 44 ||
                                    action.BorderWidth != 1f || action.DefaultBorderColor != UiTheme.Primary ||
                                    action.DefaultBack != UiTheme.Surface ||
                                    !actions.ClientRectangle.Contains(action.Bounds) ||
                                    string.IsNullOrWhiteSpace(action.AccessibleName))
                                {
                                    throw new InvalidOperationException("Commercial return action lost accessible outlined layout: " + action.Name);
                                }
                            }

                            // The issue button must lead in reading order: in left-to-right it
                            // must be left of cancel, and in right-to-left it must be right of it.
                            // Equal Left values fail in both directions.
                            if (UiDirection.IsLeftToRight ? issue.Left >= cancel.Left : issue.Left <= cancel.Left)
                            {
                                throw new InvalidOperationException("Commercial return actions are on the wrong reading edge at " + size + ".");
                            }

                            var refund = Require<AntdUI.Select>(form, "commercialReturnRefund");
                            var reason = Require<TextBox>(form, "commercialReturnReason");
                            // The refund select must list exactly as many items as
                            // CommercialReturnPresentation.RefundMethods and start on index 0. Its
                            // first item must show the first method's Label, so the displayed
                            // choices line up with the method list by position.
                            if (refund.Items.Count != CommercialReturnPresentation.RefundMethods.Count ||
                                refund.SelectedIndex != 0 ||
                                Convert.ToString(refund.Items[0]) != CommercialReturnPresentation.RefundMethods[0].Label)
                            {
                                throw new InvalidOperationException("Commercial return refund choices lost their stored-code mapping.");
                            }
                            // Single throws if the editor has no label with this text or more than
                            // one. Renaming or duplicating the refund label therefore fails here
                            // with a different exception than the layout checks.
                            var refundLabel = editor.Controls.OfType<Label>().Single(label => label.Text == "طريقة الاسترداد");
                            // The gap is measured from the label toward the field in the reading
                            // direction. In right-to-left, a label whose Left is 500 and a select
                            // whose Right is 490 give a gap of 10, which is within the allowed 0
                            // to 24. A negative gap means the two overlap.
                            int fieldGap = UiDirection.IsLeftToRight
                                ? refund.Left - refundLabel.Right
                                : refundLabel.Left - refund.Right;
                            // At every size, the refund select must stay between 200 and 280
                            // pixels wide and the reason box at least 350. The fields must neither
                            // stretch with wide windows nor shrink below their content.
                            if (refund.Width < 200 || refund.Width > 280 || reason.Width < 350 ||
                                fieldGap < 0 || fieldGap > 24)
                            {
                                throw new InvalidOperationException("Commercial return fields are not sized to their content at " + size + ".");
                            }
                        }

                        // Issue is non-public and is called through reflection after the size
                        // loop, with the form left at the last size, 1366 by 768. If the method is
                        // renamed, GetMethod returns null and the call fails with
                        // NullReferenceException. An exception thrown inside Issue reaches the
                        // caller wrapped in TargetInvocationException.
                        typeof(CommercialSalesReturnForm).GetMethod("Issue", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                        if (!Require<Label>(form, "commercialReturnStatus").Text.Contains("المعاينة"))
                        {
                            throw new InvalidOperationException("Commercial return preview attempted approval.");
                        }
                        // A sizable border with both maximize and minimize boxes is required; this
                        // is checked once, after the size loop.
                        if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox)
                        {
                            throw new InvalidOperationException("Commercial return window must support window controls.");
                        }
                    }

                    // The return form is rebuilt with presentationLeftToRight true, and every
                    // direction-dependent element must flip. That means no right-to-left on the
                    // form or grid, no mirrored layout, English texts, a left-aligned title, and
                    // actions flowing left to right.
                    using (var englishForm = new CommercialSalesReturnForm(Guid.NewGuid(), true, presentationLeftToRight: true))
                    {
                        englishForm.ShowInTaskbar = false;
                        englishForm.StartPosition = FormStartPosition.Manual;
                        englishForm.Location = new Point(-20000, -20000);
                        englishForm.Show();
                        foreach (var size in new[] { new Size(760, 560), new Size(1366, 768) })
                        {
                            Prepare(englishForm, size);
                            // Unlike the default-direction check, issue must be left of cancel
                            // here without consulting UiDirection, because this form was asked for
                            // a left-to-right presentation directly.
                            if (englishForm.RightToLeft != RightToLeft.No ||
                                englishForm.RightToLeftLayout ||
                                englishForm.Text != "Commercial sales return" ||
                                Require<Label>(englishForm, "commercialReturnTitle").TextAlign != ContentAlignment.MiddleLeft ||
                                Require<Label>(englishForm, "commercialReturnReasonLabel").Text != "Return reason" ||
                                Require<Label>(englishForm, "commercialReturnRefundLabel").Text != "Refund method" ||
                                Require<Label>(englishForm, "commercialReturnGridHeading").Text != "Invoice lots available for return" ||
                                Require<DataGridView>(englishForm, "commercialReturnLotsGrid").RightToLeft != RightToLeft.No ||
                                Require<FlowLayoutPanel>(englishForm, "commercialReturnActions").FlowDirection != FlowDirection.LeftToRight ||
                                Require<AntdUI.Button>(englishForm, "issueCommercialReturn").Left >= Require<AntdUI.Button>(englishForm, "cancelCommercialReturn").Left)
                            {
                                // Each control is fetched again inside the message, so a failure
                                // reports all the compared values together, whichever one failed.
                                throw new InvalidOperationException(
                                    "Commercial return English presentation failed at " + size + " in " + theme +
                                    ": rtl=" + englishForm.RightToLeft + ", rtlLayout=" + englishForm.RightToLeftLayout +
                                    ", title='" + englishForm.Text + "', titleAlign=" +
                                    Require<Label>(englishForm, "commercialReturnTitle").TextAlign +
                                    ", reason='" + Require<Label>(englishForm, "commercialReturnReasonLabel").Text +
                                    "', refund='" + Require<Label>(englishForm, "commercialReturnRefundLabel").Text +
                                    "', heading='" + Require<Label>(englishForm, "commercialReturnGridHeading").Text +
                                    "', gridRtl=" + Require<DataGridView>(englishForm, "commercialReturnLotsGrid").RightToLeft +
                                    ", flow=" + Require<FlowLayoutPanel>(englishForm, "commercialReturnActions").FlowDirection +
                                    ", issueLeft=" + Require<AntdUI.Button>(englishForm, "issueCommercialReturn").Left +
                                    ", cancelLeft=" + Require<AntdUI.Button>(englishForm, "cancelCommercialReturn").Left + ".");
                            }
                            // The preview data in this form must load exactly two lot rows while
                            // issuing stays disabled; any other row count fails.
                            if (Require<DataGridView>(englishForm, "commercialReturnLotsGrid").Rows.Count != 2 ||
                                Require<AntdUI.Button>(englishForm, "issueCommercialReturn").Enabled)
                            {
                                throw new InvalidOperationException("Commercial return English preview fixture is unsafe or incomplete.");
                            }
                        }
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (var probe = new Form())
                {
                    UiTheme.Apply(probe);
                }
            }

            // The history block saves and restores ThemeMode on its own, so it starts from
            // whatever the setting was after the previous finally block.
            var originalHistoryTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    using (var probe = new Form())
                    {
                        UiTheme.Apply(probe);
                    }
                    using (var form = new CommercialSalesReturnHistoryForm(Guid.NewGuid(), true))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        // The smallest size here is 700 by 500, narrower than the return form's
                        // 760, yet the card must still be at least 520 wide.
                        foreach (var size in new[] { new Size(700, 500), new Size(1024, 680), new Size(1366, 768) })
                        {
                            Prepare(form, size);
                            var header = Require<Panel>(form, "returnHistoryHeader");
                            var card = Require<AntdUI.Panel>(form, "returnHistoryCard");
                            var footer = Require<Panel>(form, "returnHistoryFooter");
                            var heading = Require<Label>(form, "returnHistorySectionHeading");
                            var status = Require<Label>(form, "returnHistoryStatus");
                            var grid = Require<DataGridView>(form, "commercialReturnHistoryGrid");
                            var actions = Require<FlowLayoutPanel>(form, "returnHistoryActions");
                            var preview = Require<AntdUI.Button>(form, "previewCommercialReturn");
                            var close = Require<AntdUI.Button>(form, "closeCommercialReturnHistory");
                            var strip = form.Controls["__UiStatusStrip"];
                            var contentBottom = form.ClientSize.Height - (strip == null ? 0 : strip.Height);
                            // Unlike the return form, the history layout requires only that the
                            // heading ends above the grid and the status starts at or below the
                            // grid's bottom, not exact adjacency. The footer must still end at
                            // contentBottom. Preview must be disabled, and both buttons must meet
                            // the same outlined, 44-pixel, inside-panel rules as the return
                            // actions.
                            if (!grid.ReadOnly || grid.AllowUserToDeleteRows || card.Width < 520 || grid.Height < 100 ||
                                header.Top != 0 || header.BackColor != UiTheme.Background ||
                                heading.Text != "الإشعارات الدائنة المعتمدة" || heading.ForeColor != UiTheme.Text ||
                                heading.Bottom > grid.Top || status.Top < grid.Bottom ||
                                footer.Bottom != contentBottom || footer.BackColor != UiTheme.Background ||
                                actions.BackColor != UiTheme.Background || actions.HorizontalScroll.Visible ||
                                preview.Enabled ||
                                !ReferenceEquals(preview.Parent, actions) || !ReferenceEquals(close.Parent, actions) ||
                                preview.Height < 44 || close.Height < 44 ||
                                preview.BorderWidth != 1f || close.BorderWidth != 1f ||
                                preview.DefaultBorderColor != UiTheme.Primary || close.DefaultBorderColor != UiTheme.Primary ||
                                preview.DefaultBack != UiTheme.Surface || close.DefaultBack != UiTheme.Surface ||
                                !actions.ClientRectangle.Contains(preview.Bounds) || !actions.ClientRectangle.Contains(close.Bounds))
                            {
                                throw new InvalidOperationException(
                                    "Commercial return history layout or source protection is invalid at " + size + " in " + theme +
                                    ": header=" + header.Bounds + ", card=" + card.Bounds + ", grid=" + grid.Bounds +
                                    ", footer=" + footer.Bounds + ".");
                            }
                            if (UiDirection.IsLeftToRight ? preview.Left >= close.Left : preview.Left <= close.Left)
                            {
                                throw new InvalidOperationException("Return history actions are on the wrong reading edge at " + size + ".");
                            }
                        }

                        // PreviewSelected runs without this code choosing any row. The status must
                        // then contain the preview text; anything else is treated as an attempt to
                        // read a print document.
                        typeof(CommercialSalesReturnHistoryForm).GetMethod("PreviewSelected", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                        if (!Require<Label>(form, "returnHistoryStatus").Text.Contains("المعاينة"))
                        {
                            throw new InvalidOperationException("Return history preview attempted a print-document read.");
                        }
                        if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox)
                        {
                            throw new InvalidOperationException("Commercial return history must support window controls.");
                        }
                    }

                    // In the English history form, besides direction and texts, the grid must hold
                    // exactly one row and preview must stay disabled.
                    using (var englishForm = new CommercialSalesReturnHistoryForm(Guid.NewGuid(), true, presentationLeftToRight: true))
                    {
                        englishForm.ShowInTaskbar = false;
                        englishForm.StartPosition = FormStartPosition.Manual;
                        englishForm.Location = new Point(-20000, -20000);
                        englishForm.Show();
                        foreach (var size in new[] { new Size(700, 500), new Size(1080, 650) })
                        {
                            Prepare(englishForm, size);
                            var title = Require<Label>(englishForm, "returnHistoryTitle");
                            var heading = Require<Label>(englishForm, "returnHistorySectionHeading");
                            var grid = Require<DataGridView>(englishForm, "commercialReturnHistoryGrid");
                            var actions = Require<FlowLayoutPanel>(englishForm, "returnHistoryActions");
                            var previewButton = Require<AntdUI.Button>(englishForm, "previewCommercialReturn");
                            var closeButton = Require<AntdUI.Button>(englishForm, "closeCommercialReturnHistory");
                            // Both title and heading must be left-aligned, and at the wider 1080
                            // by 650 size preview must still sit left of close.
                            if (englishForm.RightToLeft != RightToLeft.No ||
                                englishForm.RightToLeftLayout ||
                                englishForm.Text != "Sales return credit notes" ||
                                title.Text != "Sales return credit notes" ||
                                title.TextAlign != ContentAlignment.MiddleLeft ||
                                heading.Text != "Approved credit notes" ||
                                heading.TextAlign != ContentAlignment.MiddleLeft ||
                                grid.RightToLeft != RightToLeft.No ||
                                grid.Rows.Count != 1 ||
                                actions.FlowDirection != FlowDirection.LeftToRight ||
                                previewButton.Left >= closeButton.Left ||
                                previewButton.Enabled)
                            {
                                throw new InvalidOperationException(
                                    "Commercial return history English presentation failed at " + size + " in " + theme +
                                    ": rtl=" + englishForm.RightToLeft + ", title='" + englishForm.Text +
                                    "', heading='" + heading.Text + "', gridRtl=" + grid.RightToLeft +
                                    ", rows=" + grid.Rows.Count + ", flow=" + actions.FlowDirection +
                                    ", previewLeft=" + previewButton.Left + ", closeLeft=" + closeButton.Left + ".");
                            }
                        }
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalHistoryTheme;
                using (var probe = new Form())
                {
                    UiTheme.Apply(probe);
                }
            }

            // This third themed block covers the quarantine form, with its own saved setting and
            // finally block.
            var originalQuarantineTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    using (var probe = new Form())
                    {
                        UiTheme.Apply(probe);
                    }
                    // QuarantineResolutionForm takes only the flag. Its approve button must stay
                    // disabled, and Approve must leave a preview status.
                    using (var form = new QuarantineResolutionForm(true))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        foreach (var size in new[] { new Size(760, 560), new Size(1024, 680), new Size(1366, 768) })
                        {
                            Prepare(form, size);
                            var header = Require<Panel>(form, "quarantineResolutionHeader");
                            var card = Require<AntdUI.Panel>(form, "quarantineResolutionSourceCard");
                            var heading = Require<Label>(form, "quarantineResolutionSourceHeading");
                            var footer = Require<Panel>(form, "quarantineResolutionFooter");
                            var status = Require<Label>(form, "quarantineResolutionStatus");
                            var grid = Require<DataGridView>(form, "quarantineSourceGrid");
                            var editor = Require<TableLayoutPanel>(form, "quarantineResolutionEditor");
                            var actions = Require<FlowLayoutPanel>(form, "quarantineResolutionActions");
                            var approve = Require<AntdUI.Button>(form, "approveQuarantineResolution");
                            var close = Require<AntdUI.Button>(form, "closeQuarantineResolution");
                            var strip = form.Controls["__UiStatusStrip"];
                            var contentBottom = form.ClientSize.Height - (strip == null ? 0 : strip.Height);
                            // Here the editor sits directly above the status, and the status
                            // directly above the footer. The editor must hold exactly three
                            // labels, all in the theme's Text color, so adding a label to the
                            // editor breaks this check.
                            if (!grid.ReadOnly || grid.AllowUserToDeleteRows || card.Height < 120 ||
                                grid.Height < 90 || heading.Text != "الدفعات المحجورة المعلقة" || heading.ForeColor != UiTheme.Text ||
                                heading.Bottom > grid.Top || header.Top != 0 || header.BackColor != UiTheme.Background ||
                                footer.Bottom != contentBottom || footer.BackColor != UiTheme.Background ||
                                status.Bottom != footer.Top || editor.Bottom != status.Top || editor.BackColor != UiTheme.Surface ||
                                actions.BackColor != UiTheme.Background || editor.HorizontalScroll.Visible ||
                                actions.HorizontalScroll.Visible || editor.Controls.OfType<Label>().Count() != 3 ||
                                editor.Controls.OfType<Label>().Any(label => label.ForeColor != UiTheme.Text) ||
                                approve.Enabled || !ReferenceEquals(approve.Parent, actions) || !ReferenceEquals(close.Parent, actions) ||
                                approve.Height < 44 || close.Height < 44 ||
                                approve.BorderWidth != 1f || close.BorderWidth != 1f ||
                                approve.DefaultBorderColor != UiTheme.Primary || close.DefaultBorderColor != UiTheme.Primary ||
                                approve.DefaultBack != UiTheme.Surface || close.DefaultBack != UiTheme.Surface ||
                                !actions.ClientRectangle.Contains(approve.Bounds) || !actions.ClientRectangle.Contains(close.Bounds))
                            {
                                throw new InvalidOperationException(
                                    "Quarantine layout or source protection is invalid at " + size + " in " + theme +
                                    ": header=" + header.Bounds + ", grid=" + card.Bounds + ", editor=" + editor.Bounds +
                                    ", status=" + status.Bounds + ", footer=" + footer.Bounds + ".");
                            }
                            if (UiDirection.IsLeftToRight ? approve.Left >= close.Left : approve.Left <= close.Left)
                            {
                                throw new InvalidOperationException("Quarantine actions are on the wrong reading edge at " + size + ".");
                            }
                            // The compact field checks run only below 900 pixels wide, which among
                            // these sizes means only 760 by 560.
                            if (size.Width < 900)
                            {
                                var choice = Require<ComboBox>(form, "quarantineResolutionChoice");
                                var quantity = Require<NumericUpDown>(form, "quarantineResolutionQuantity");
                                var reason = Require<TextBox>(form, "quarantineResolutionReason");
                                var choiceLabel = editor.Controls.OfType<Label>().Single(label => label.Text == "القرار");
                                var quantityLabel = editor.Controls.OfType<Label>().Single(label => label.Text == "الكمية");
                                // Both gaps follow the same direction rule as the refund field:
                                // measured from label edge to field edge in reading order, each
                                // between 0 and 24 pixels.
                                int firstGap = UiDirection.IsLeftToRight
                                    ? choice.Left - choiceLabel.Right
                                    : choiceLabel.Left - choice.Right;
                                int secondGap = UiDirection.IsLeftToRight
                                    ? quantity.Left - quantityLabel.Right
                                    : quantityLabel.Left - quantity.Right;
                                // Besides the width bounds (choice 200 to 300, quantity 120 to
                                // 170, reason at least 350), the choice and quantity fields must
                                // not extend past the editor's client width.
                                if (choice.Width < 200 || choice.Width > 300 || quantity.Width < 120 ||
                                    quantity.Width > 170 || reason.Width < 350 ||
                                    choice.Right > editor.ClientSize.Width || quantity.Right > editor.ClientSize.Width ||
                                    firstGap < 0 || firstGap > 24 || secondGap < 0 || secondGap > 24)
                                {
                                    throw new InvalidOperationException("Quarantine compact fields are not sized to their content at " + size + ".");
                                }
                            }
                        }

                        typeof(QuarantineResolutionForm).GetMethod("Approve", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                        if (!Require<Label>(form, "quarantineResolutionStatus").Text.Contains("المعاينة"))
                        {
                            throw new InvalidOperationException("Quarantine preview attempted an approval.");
                        }
                        if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox)
                        {
                            throw new InvalidOperationException("Quarantine resolution must support window controls.");
                        }
                    }

                    using (var englishForm = new QuarantineResolutionForm(true, presentationLeftToRight: true))
                    {
                        englishForm.ShowInTaskbar = false;
                        englishForm.StartPosition = FormStartPosition.Manual;
                        englishForm.Location = new Point(-20000, -20000);
                        englishForm.Show();
                        foreach (var size in new[] { new Size(760, 560), new Size(1100, 680) })
                        {
                            Prepare(englishForm, size);
                            var title = Require<Label>(englishForm, "quarantineResolutionTitle");
                            var heading = Require<Label>(englishForm, "quarantineResolutionSourceHeading");
                            var grid = Require<DataGridView>(englishForm, "quarantineSourceGrid");
                            var editor = Require<TableLayoutPanel>(englishForm, "quarantineResolutionEditor");
                            var actions = Require<FlowLayoutPanel>(englishForm, "quarantineResolutionActions");
                            var approve = Require<AntdUI.Button>(englishForm, "approveQuarantineResolution");
                            var close = Require<AntdUI.Button>(englishForm, "closeQuarantineResolution");
                            var reason = Require<TextBox>(englishForm, "quarantineResolutionReason");
                            if (englishForm.RightToLeft != RightToLeft.No ||
                                englishForm.RightToLeftLayout ||
                                englishForm.Text != "Quarantined stock" ||
                                title.Text != "Quarantined stock" ||
                                title.TextAlign != ContentAlignment.MiddleLeft ||
                                heading.Text != "Pending quarantined lots" ||
                                heading.TextAlign != ContentAlignment.MiddleLeft ||
                                grid.RightToLeft != RightToLeft.No ||
                                grid.Rows.Count != 1 ||
                                grid.Columns["الإشعار"].HeaderText != "Credit note" ||
                                grid.Columns["الصلاحية"].HeaderText != "Expiry" ||
                                grid.ColumnHeadersDefaultCellStyle.SelectionForeColor.ToArgb() !=
                                    System.Drawing.Color.White.ToArgb() ||
                                actions.FlowDirection != FlowDirection.LeftToRight || approve.Left >= close.Left ||
                                approve.Enabled || editor.Controls.OfType<Label>().Any(
                                    label => label.TextAlign != ContentAlignment.MiddleLeft))
                            {
                                throw new InvalidOperationException(
                                    "Quarantine English presentation failed at " + size + " in " + theme +
                                    ": rtl=" + englishForm.RightToLeft + ", title='" + englishForm.Text +
                                    "', heading='" + heading.Text + "', gridRtl=" + grid.RightToLeft +
                                    ", rows=" + grid.Rows.Count + ", flow=" + actions.FlowDirection +
                                    ", approveLeft=" + approve.Left + ", closeLeft=" + close.Left + ".");
                            }
                            // Writing mixed Arabic and English text into the reason box and
                            // reading it back checks that the box keeps the exact string, dash
                            // included, in left-to-right presentation.
                            reason.Text = "فحص العبوة — Batch 500 mg";
                            if (reason.Text != "فحص العبوة — Batch 500 mg")
                            {
                                throw new InvalidOperationException("Quarantine reason did not preserve mixed Arabic and English text.");
                            }
                        }

                        // In the English form the status must contain the English preview phrase,
                        // so the status text has to follow the presentation language.
                        typeof(QuarantineResolutionForm).GetMethod("Approve", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(englishForm, null);
                        if (!Require<Label>(englishForm, "quarantineResolutionStatus").Text.Contains("Preview only"))
                        {
                            throw new InvalidOperationException("Quarantine English preview attempted an approval.");
                        }
                    }
                }
            }
            finally
            {
                // Restoring the setting and running UiTheme.Apply again leaves later checks with
                // the theme the run started with.
                Properties.Setings.Default.ThemeMode = originalQuarantineTheme;
                using (var probe = new Form())
                {
                    UiTheme.Apply(probe);
                }
            }

            // No condition is checked here: the accounting period form passes as long as
            // construction, sizing to its MinimumSize and PerformLayout all complete without
            // throwing.
            using (var form = new AccountingPeriodManagementForm())
            {
                form.Size = form.MinimumSize;
                form.PerformLayout();
            }
        }
    }
}
