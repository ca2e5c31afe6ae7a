/*
 * Runs layout self-tests on the commercial return editor, the return history and the quarantine
 * resolution forms. Each form is opened in preview mode far off-screen and resized through several
 * client sizes. Any difference in geometry, styling, localisation or held draft state throws
 * InvalidOperationException. The editor and quarantine checks cover every pairing of Light/Dark
 * ThemeMode with both presentation directions, writing the shared setting and restoring it in a
 * finally block. Private fields and methods are reached by reflection, so renaming them fails only
 * at run time.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs four passes: Light and Dark, each in Arabic and English presentation. Each pass
        /// plants a locked retry request and business date, resizes the form and checks that layout
        /// leaves draft values and that state untouched. It then checks the read-only review state,
        /// localised lot columns and disposition choices.
        /// </summary>
        private static void VerifyReturnEditorSharedComponents()
        {
            // Saved so the finally block can put the user's theme setting back even when a check
            // throws midway.
            string previousTheme = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        // The mode is written before the form is constructed, so each new form is
                        // created while that mode is in effect.
                        telvitia.Properties.Setings.Default.ThemeMode = mode;
                        using var form = new CommercialSalesReturnForm(Guid.NewGuid(), previewMode: true, presentationLeftToRight: english);
                        form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual;
                        // Show is still called so handles exist and layout runs, but the window
                        // sits far outside the visible desktop.
                        form.Location = new Point(-20000, -20000); form.Show();
                        var reason = Require<TextBox>(form, "commercialReturnReason");
                        var frame = Require<AntdUI.Panel>(form, "commercialReturnReasonFrame");
                        var card = Require<AntdUI.Panel>(form, "commercialReturnGridCard");
                        var grid = Require<DataGridView>(form, "commercialReturnLotsGrid");
                        var refund = Require<AntdUI.Select>(form, "commercialReturnRefund");
                        // GetField returns null if the private field is renamed; the
                        // null-forgiving operator then lets SetValue fail with
                        // NullReferenceException instead of a clear message.
                        var pending = typeof(CommercialSalesReturnForm).GetField("pendingRequest", BindingFlags.Instance | BindingFlags.NonPublic)!;
                        var lockedRequest = new CommercialSalesReturnRequest { RequestId = Guid.NewGuid().ToString("N") };
                        // GetValue returns object, so the later != comparisons with lockedRequest
                        // are reference comparisons and only this exact instance passes.
                        pending.SetValue(form, lockedRequest);
                        var pendingDate = typeof(CommercialSalesReturnForm).GetField("pendingBusinessDateUtc", BindingFlags.Instance | BindingFlags.NonPublic)!;
                        DateTime lockedBusinessDate = new(2026, 9, 30, 12, 0, 0, DateTimeKind.Utc);
                        // The date is boxed into the field and later unboxed and compared by
                        // value, including its Utc kind.
                        pendingDate.SetValue(form, lockedBusinessDate);
                        string expectedReason = reason.Text;
                        // MinimumSize covers the whole window, so the border and caption chrome is
                        // subtracted to get the smallest client area. Example: MinimumSize
                        // 1000x700 with a 1016x739 window whose client is 1000x700 gives chrome
                        // 16x39 and a floor of 984x661.
                        Size nativeDensityFloor = new(form.MinimumSize.Width - (form.Width - form.ClientSize.Width), form.MinimumSize.Height - (form.Height - form.ClientSize.Height));
                        foreach (Size size in new[] { nativeDensityFloor, new Size(960, 640), new Size(1366, 768) })
                        {
                            Prepare(form, size);
                            // Pending layout and paint messages are processed before bounds are
                            // read; without this the checks could see pre-resize geometry.
                            Application.DoEvents();
                            var editor = Require<TableLayoutPanel>(form, "commercialReturnEditor");
                            // The frame must be at least 44 px tall, flat, and have its radius
                            // derived from its current height. The reason box must sit inside the
                            // frame, borderless, with MaxLength 500 and right-to-left with left
                            // alignment in both languages. It must stay vertically centred within
                            // 2 px: frame client height 48 with a box 20 tall at Top 14 gives 24
                            // vs 24. grid.Rows[0] assumes preview mode supplies at least one row.
                            if (frame.Height < 44 || frame.Shadow != 0 || frame.Radius != DesktopDesignTokens.ActionRadius(frame.Height) || card.Radius != 12 || card.Shadow != 0 || !editor.ClientRectangle.Contains(frame.Bounds) || !frame.ClientRectangle.Contains(reason.Bounds) || Math.Abs(reason.Top + reason.Height / 2 - frame.ClientSize.Height / 2) > 2 || reason.BorderStyle != BorderStyle.None || reason.MaxLength != 500 || reason.Text != expectedReason || reason.RightToLeft != RightToLeft.Yes || reason.TextAlign != HorizontalAlignment.Left || refund.SelectedIndex != 0 || pending.GetValue(form) != lockedRequest || (DateTime)pendingDate.GetValue(form) != lockedBusinessDate || grid.Height < grid.ColumnHeadersHeight + grid.Rows[0].Height + 2 || grid.Columns.Cast<DataGridViewColumn>().Any(column => !column.ReadOnly))
                                throw new InvalidOperationException("Return editor layout changed draft values, retry request, or native field geometry.");
                        }
                        // With the locked request still planted, the form's submission-in-progress
                        // helper is invoked with false.
                        form.GetType().GetMethod("SetSubmissionInProgress", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, new object[] { false });
                        // After that call the pending request must be the same instance. The
                        // reason stays enabled but read-only so it can be reviewed; the refund
                        // select is disabled and the grid enabled but read-only.
                        if (!reason.Enabled || !reason.ReadOnly || refund.Enabled || !grid.Enabled || !grid.ReadOnly || pending.GetValue(form) != lockedRequest)
                            throw new InvalidOperationException("An uncertain return must keep its exact locked request, reviewable but read-only.");

                        // Clearing the pending request before rebinding keeps the column checks
                        // independent of the locked-request state.
                        pending.SetValue(form, null);
                        // The table mirrors the service shape: two Guid identifiers, Arabic-named
                        // text columns for item and lot, and decimal available and return
                        // quantities.
                        var actualSource = new DataTable();
                        actualSource.Columns.Add("LineId", typeof(Guid));
                        actualSource.Columns.Add("AllocationId", typeof(Guid));
                        actualSource.Columns.Add("الصنف");
                        actualSource.Columns.Add("الدفعة");
                        actualSource.Columns.Add("المتاح للإرجاع", typeof(decimal));
                        actualSource.Columns.Add("كمية المرتجع", typeof(decimal));
                        actualSource.Rows.Add(Guid.NewGuid(), Guid.NewGuid(), "باراسيتامول 500 mg", "B-2026-17", 12.5m, 1m);
                        grid.DataSource = actualSource; Application.DoEvents();
                        // Identifier columns must be hidden and headers must follow the
                        // presentation language. The bound 12.5 available quantity must survive
                        // unchanged; the lot column header is not checked.
                        if (grid.Columns["LineId"].Visible || grid.Columns["AllocationId"].Visible || grid.Columns["الصنف"].HeaderText != (english ? "Medicine" : "الصنف") || grid.Columns["المتاح للإرجاع"].HeaderText != (english ? "Available to return" : "المتاح للإرجاع") || grid.Columns["كمية المرتجع"].HeaderText != (english ? "Return quantity" : "كمية المرتجع") || (decimal)grid.Rows[0].Cells["المتاح للإرجاع"].Value != 12.5m)
                            throw new InvalidOperationException("Actual return lot columns must follow display language without changing quantities.");
                        // The private CreateDispositionChoices is invoked and its result cast
                        // directly to an array, so a different return type throws
                        // InvalidCastException.
                        var choices = (CommercialReturnChoice[])form.GetType().GetMethod("CreateDispositionChoices", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null)!;
                        // The indexed Where compares position by position, so choices must keep
                        // the catalogue order and codes. Only the labels are translated, and only
                        // for English.
                        if (choices.Length != CommercialReturnPresentation.Dispositions.Count || choices.Where((choice, index) => choice.Code != CommercialReturnPresentation.Dispositions[index].Code || choice.Label != (english ? UiLanguageCatalog.Translate(CommercialReturnPresentation.Dispositions[index].Label) : CommercialReturnPresentation.Dispositions[index].Label)).Any())
                            throw new InvalidOperationException("Localized return disposition choices must retain stored codes.");
                    }
                }
            }
            finally
            {
                telvitia.Properties.Setings.Default.ThemeMode = previousTheme;
                // After the saved mode is restored, UiTheme.Apply runs on a throwaway form that
                // the using declaration disposes when the block ends.
                using var reset = new Form(); UiTheme.Apply(reset);
            }
        }

        /// <summary>
        /// Only the language varies here, English first, so the theme setting is never written and
        /// needs no restore.
        /// </summary>
        private static void VerifyReturnHistorySourcePresentation()
        {
            foreach (bool english in new[] { true, false })
            {
                using var form = new CommercialSalesReturnHistoryForm(Guid.NewGuid(), previewMode: true, english);
                form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000); form.Show();
                var grid = Require<DataGridView>(form, "commercialReturnHistoryGrid");
                var source = new DataTable();
                // Columns use the Arabic service names: a Guid identifier, a DateTime approval
                // time, a decimal total and a stored refund-method code.
                source.Columns.Add("معرف المرتجع", typeof(Guid)); source.Columns.Add("رقم الإشعار");
                source.Columns.Add("رقم الفاتورة الأصلية"); source.Columns.Add("تاريخ الاعتماد UTC", typeof(DateTime));
                source.Columns.Add("السبب"); source.Columns.Add("الإجمالي", typeof(decimal));
                source.Columns.Add("طريقة الاسترداد");
                Guid id = Guid.NewGuid(); DateTime statUtc = new(2026, 9, 29, 10, 30, 0, DateTimeKind.Utc);
                source.Rows.Add(id, "CR-2026-0042", "INV-2026-0040", statUtc, "عبوة سليمة — Batch 500 mg", 1250.50m, "OriginalMethod");
                // Bound once before the resize loop, so every size checks the same row and the raw
                // values must survive each relayout.
                grid.DataSource = source;
                // Header translation is checked straight after binding, before any resize or
                // DoEvents.
                if (grid.Columns["رقم الإشعار"].HeaderText != (english ? "Credit note number" : "رقم الإشعار") || grid.Columns["رقم الفاتورة الأصلية"].HeaderText != (english ? "Original invoice number" : "رقم الفاتورة الأصلية") || grid.Columns["تاريخ الاعتماد UTC"].HeaderText != (english ? "Approved at (UTC)" : "تاريخ الاعتماد UTC"))
                    throw new InvalidOperationException("Return history must translate actual service column names in the selected language.");
                Size required = new(form.MinimumSize.Width - (form.Width - form.ClientSize.Width), form.MinimumSize.Height - (form.Height - form.ClientSize.Height));
                foreach (Size size in new[] { required, new(700, 500), new(1024, 680) })
                {
                    Prepare(form, size); Application.DoEvents();
                    var shell = Require<AntdUI.Panel>(form, "returnHistoryCard");
                    var title = Require<Label>(form, "returnHistoryTitle");
                    var subtitle = Require<Label>(form, "returnHistorySubtitle");
                    // Grid styling is reapplied on each pass, with the Arabic empty-state text,
                    // before headings are measured.
                    UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
                    // Text is measured word-wrapped at the label's current width with unbounded
                    // height; the result must fit the label's actual height or the heading is
                    // clipped.
                    int headerHeight = TextRenderer.MeasureText(title.Text, title.Font, new Size(title.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                    int subtitleHeight = TextRenderer.MeasureText(subtitle.Text, subtitle.Font, new Size(subtitle.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                    // The identifier column is hidden, and RightToLeft is cast to int, where No is
                    // 0 and Yes is 1. The header must be at least 60 px and the grid must fit
                    // header, first row and a horizontal scrollbar. The cell's raw value stays
                    // "OriginalMethod" while its FormattedValue is the localised label, and the
                    // preview button stays disabled.
                    if (shell.Radius != 12 || shell.Shadow != 0 || grid.Columns["معرف المرتجع"].Visible || (int)grid.RightToLeft != (english ? 0 : 1) || grid.Columns["تاريخ الاعتماد UTC"].DefaultCellStyle.Format != "yyyy-MM-dd HH:mm" || grid.ColumnHeadersHeight < 60 || (Guid)grid.Rows[0].Cells["معرف المرتجع"].Value != id || grid.Height < grid.ColumnHeadersHeight + grid.Rows[0].Height + SystemInformation.HorizontalScrollBarHeight + 2 || (DateTime)grid.Rows[0].Cells["تاريخ الاعتماد UTC"].Value != statUtc || (decimal)grid.Rows[0].Cells["الإجمالي"].Value != 1250.50m || (string)grid.Rows[0].Cells["طريقة الاسترداد"].Value != "OriginalMethod" || Convert.ToString(grid.Rows[0].Cells["طريقة الاسترداد"].FormattedValue) != (english ? "Cash (current original method)" : "نقداً (المسار الأصلي الحالي)") || (string)grid.Rows[0].Cells["السبب"].Value != "عبوة سليمة — Batch 500 mg" || headerHeight > title.Height || subtitleHeight > subtitle.Height || Require<AntdUI.Button>(form, "previewCommercialReturn").Enabled)
                        throw new InvalidOperationException("Return history presentation must preserve document values and readable headings.");
                }
            }
        }

        /// <summary>
        /// Runs the same four theme/language passes on the quarantine form. A review draft and a
        /// retry id are typed in, then four client sizes must leave that draft and the header
        /// readable. Editing the reason afterwards must clear the retry id.
        /// </summary>
        private static void VerifyQuarantineSharedComponents()
        {
            string previousTheme = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        telvitia.Properties.Setings.Default.ThemeMode = mode;
                        using var form = new QuarantineResolutionForm(previewMode: true, presentationLeftToRight: english);
                        form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000); form.Show();
                        var reason = Require<TextBox>(form, "quarantineResolutionReason");
                        var frame = Require<AntdUI.Panel>(form, "quarantineResolutionReasonFrame");
                        var sourceCard = Require<AntdUI.Panel>(form, "quarantineResolutionSourceCard");
                        var grid = Require<DataGridView>(form, "quarantineSourceGrid");
                        var quantity = Require<NumericUpDown>(form, "quarantineResolutionQuantity");
                        var choices = Require<ComboBox>(form, "quarantineResolutionChoice");
                        // Index 1 assumes the preview form offers at least two resolution choices;
                        // otherwise setting it throws ArgumentOutOfRangeException.
                        choices.SelectedIndex = 1;
                        reason.Text = "مراجعة دفعة BATCH-500 قبل اعتماد القرار";
                        var requestId = typeof(QuarantineResolutionForm).GetField("pendingRequestId", BindingFlags.Instance | BindingFlags.NonPublic)!;
                        requestId.SetValue(form, "same-review-request");
                        // The selected item and quantity are snapshotted so later checks can prove
                        // resizing changed neither; the item is compared by reference.
                        object? oldChoice = choices.SelectedItem;
                        decimal oldQuantity = quantity.Value;
                        Size nativeDensityFloor = new(form.MinimumSize.Width - (form.Width - form.ClientSize.Width), form.MinimumSize.Height - (form.Height - form.ClientSize.Height));
                        foreach (Size size in new[] { nativeDensityFloor, new Size(760, 640), new Size(1100, 680), new Size(1366, 768) })
                        {
                            Prepare(form, size);
                            Application.DoEvents();
                            var header = Require<Panel>(form, "quarantineResolutionHeader");
                            var title = Require<Label>(form, "quarantineResolutionTitle");
                            var help = Require<Label>(form, "quarantineResolutionHelp");
                            foreach (var text in new[] { title, help })
                            {
                                // Each label must lie inside the header and its wrapped text,
                                // measured at the label's client width, must fit its client
                                // height. The message carries size, mode and language to pinpoint
                                // the failing pass.
                                if (!header.ClientRectangle.Contains(text.Bounds) || TextRenderer.MeasureText(text.Text, text.Font, new Size(text.ClientSize.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height > text.ClientSize.Height)
                                    throw new InvalidOperationException($"Quarantine measured header clips its instruction at {size}/{mode}/{english}");
                            }
                            if (title.Bounds.IntersectsWith(help.Bounds)) throw new InvalidOperationException("Quarantine header title/instruction overlap.");
                            var editor = Require<TableLayoutPanel>(form, "quarantineResolutionEditor");
                            // Uses the cell style font, or the grid font when that is null, to
                            // measure a sample date for the expiry column's minimum width.
                            int widestDate = TextRenderer.MeasureText("2099-12-31", grid.DefaultCellStyle.Font ?? grid.Font).Width;
                            // The expiry column must fit the date plus horizontal cell padding
                            // plus 12 px: a 70 px date with 4 px padding each side needs 90. The
                            // approve button must stay disabled in preview mode.
                            if (reason.Text != "مراجعة دفعة BATCH-500 قبل اعتماد القرار" || quantity.Value != oldQuantity || !ReferenceEquals(choices.SelectedItem, oldChoice) || (string)requestId.GetValue(form)! != "same-review-request" || frame.Shadow != 0 || frame.Height < 44 || frame.Radius != DesktopDesignTokens.ActionRadius(frame.Height) || grid.Height < grid.ColumnHeadersHeight + grid.Rows[0].Height + SystemInformation.HorizontalScrollBarHeight + 2 || grid.Columns["الصلاحية"].DefaultCellStyle.Format != "yyyy-MM-dd"
                                || grid.Columns["الصلاحية"].Width < widestDate + grid.DefaultCellStyle.Padding.Horizontal + 12 || sourceCard.Shadow != 0 || sourceCard.Radius != 12 || !editor.ClientRectangle.Contains(frame.Bounds) || reason.Parent != frame || reason.BorderStyle != BorderStyle.None || reason.MaxLength != 500 || reason.RightToLeft != RightToLeft.Yes || reason.TextAlign != HorizontalAlignment.Left || Math.Abs(reason.Top + reason.Height / 2 - frame.ClientSize.Height / 2) > 2 || frame.ClientRectangle.Contains(reason.Bounds) == false || Require<AntdUI.Button>(form, "approveQuarantineResolution").Enabled)
                            {
                                // Recomputed only for the failure message, which lists each
                                // compared value so the failing condition can be read without a
                                // debugger.
                                int requiredSource = grid.ColumnHeadersHeight + grid.Rows[0].Height + SystemInformation.HorizontalScrollBarHeight + 2;
                                throw new InvalidOperationException($"Quarantine component layout lost review data, retry identity or native field geometry at {size}; theme={mode}; english={english}; reasonSame={reason.Text == "مراجعة دفعة BATCH-500 قبل اعتماد القرار"}; quantitySame={quantity.Value == oldQuantity}; choiceSame={ReferenceEquals(choices.SelectedItem, oldChoice)}; requestSame={(string)requestId.GetValue(form)! == "same-review-request"}; sourceHeight={grid.Height}; requiredSource={requiredSource}; frame={frame.Bounds}; editor={editor.ClientRectangle}; nativeReason={reason.Bounds}; frameClient={frame.ClientRectangle}; reasonRTL={reason.RightToLeft}; reasonAlign={reason.TextAlign}");
                            }
                        }
                        // Assigning new text after the resize loop counts as an edit of the
                        // reviewed draft.
                        reason.Text = "Review BATCH-500";
                        // The edit must clear the retry id to null. The direction must become No
                        // under English presentation and stay Yes under Arabic.
                        if (requestId.GetValue(form) != null || reason.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes))
                            throw new InvalidOperationException("Editing the quarantine reason must reset request identity and follow content direction.");
                    }
                }
            }
            finally
            {
                // Restores the saved theme whatever happened in the passes, then reapplies the
                // theme through a disposable form as the first method does.
                telvitia.Properties.Setings.Default.ThemeMode = previousTheme;
                using var reset = new Form(); UiTheme.Apply(reset);
            }
        }
    }
}
