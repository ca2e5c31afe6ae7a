/*
 * Drives the quick journal and opening entries forms through scripted scenarios and throws
 * InvalidOperationException at the first behavior or layout check that fails. The quick journal
 * read test runs once per theme on an offscreen preview form. It covers input parsing, history
 * reads whose completion order is set by hand through TaskCompletionSource, presentation after a
 * save, and a write that stays pending. The two layout tests size the forms to fixed viewports.
 * They then compare control bounds, heights, reading direction, captions and window chrome against
 * fixed expectations. Controls are looked up by name through Require.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Runs the full quick journal scenario for the Light theme and then the Dark theme. Each step
    /// builds on the state the earlier step left, so the order of the blocks below matters.
    /// </summary>
    private static void VerifyQuickJournalReadAndPresentation()
    {
        // The theme is a global setting, so the value saved here is restored in the finally block
        // even when a check throws.
        var previousTheme = telvitia.Properties.Setings.Default.ThemeMode;
        try
        {
            foreach (var theme in new[] { "Light", "Dark" })
            {
                telvitia.Properties.Setings.Default.ThemeMode = theme;
                // A fresh form is created for each theme and disposed by the using declaration at
                // the end of the iteration.
                using var form = new JournalEntriesQuickForm(previewMode: true);
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // The far negative location keeps the shown form out of view while it is still
                // created and laid out.
                form.Location = new Point(-20000, -20000);
                form.Show();
                // Processes queued window messages so the shown form has settled before its
                // controls are inspected.
                Application.DoEvents();
                var debit = Require<ComboBox>(form, "quickJournalDebitAccount");
                var credit = Require<ComboBox>(form, "quickJournalCreditAccount");
                var source = Require<AntdUI.Select>(form, "quickJournalSource");
                var amount = Require<AntdUI.Input>(form, "quickJournalAmount");
                var description = Require<TextBox>(form, "quickJournalDescription");
                var status = Require<Label>(form, "quickJournalStatus");
                var grid = Require<DataGridView>(form, "accountingDataGrid");
                var fromDate = Require<AntdUI.DatePicker>(form, "quickJournalFromDate");
                var toDate = Require<AntdUI.DatePicker>(form, "quickJournalToDate");
                var save = Require<AntdUI.Button>(form, "quickJournalSave");
                // Reads the private acceptedQuickJournalId field by reflection, because later
                // checks compare the id the form accepted with the id the test posted.
                var acceptedIdField = typeof(JournalEntriesQuickForm).GetField(
                    "acceptedQuickJournalId",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                // The lists are rebuilt so that index 0 gives two different accounts, while credit
                // index 1 repeats the debit account's code.
                debit.Items.Clear();
                credit.Items.Clear();
                debit.Items.Add("1100 - الصندوق Cash");
                credit.Items.Add("2000 - الموردون Supplier");
                credit.Items.Add("1100 - الصندوق Cash");
                // The chained assignment sets both selectors to index 0: debit 1100 and credit
                // 2000.
                debit.SelectedIndex = credit.SelectedIndex = 0;
                description.Text = "قيد مُتوازن Pharmacy 500 mg";
                amount.Text = "1250.50";
                // The parsed result must keep the decimal amount exactly and return only the
                // numeric codes in front of the mixed-script labels, 1100 and 2000.
                if (!form.TryReadQuickManualInput(out var parsedAmount, out var debitCode, out var creditCode) ||
                    parsedAmount != 1250.50m ||
                    debitCode != "1100" ||
                    creditCode != "2000")
                {
                    throw new InvalidOperationException("Quick journal native mixed selection changed the entered codes or amount.");
                }

                // Credit index 1 is also code 1100, so the read must reject a debit and credit
                // that are the same.
                credit.SelectedIndex = 1;
                if (form.TryReadQuickManualInput(out _, out _, out _))
                {
                    throw new InvalidOperationException("Quick journal accepted identical accounts.");
                }

                credit.SelectedIndex = 0;
                // Empty, negative, zero and non-numeric amounts must each make the read fail while
                // both accounts stay valid.
                foreach (var unsafeAmount in new[] { "", "-1", "0", "text" })
                {
                    amount.Text = unsafeAmount;
                    if (form.TryReadQuickManualInput(out _, out _, out _))
                    {
                        throw new InvalidOperationException("Invalid quick amount was accepted.");
                    }
                }

                // A valid amount is restored, because later steps save and lay out the form with
                // these inputs.
                amount.Text = "1250.50";
                // These are the filters in force when the first history read starts: from 1
                // September, source index 1.
                AntdDateInput.SetDate(fromDate, new DateTime(2026, 9, 1));
                AntdDateInput.SetDate(toDate, new DateTime(2026, 10, 1));
                source.SelectedIndex = 1;
                var oldLookup = new TaskCompletionSource<DataTable>();
                var recentLookup = new TaskCompletionSource<DataTable>();
                // Captures the request passed to the lookup, so the test can later check which
                // filter values the first read used.
                PharmacyManagement.Application.JournalHistoryReadRequest? oldRequest = null;
                // This read stays pending until oldLookup is completed further down.
                var oldRead = form.RefreshQuickJournalHistoryAsync(request =>
                {
                    oldRequest = request;
                    return oldLookup.Task;
                });
                // The filters change after the first read has started, and a second read begins.
                // The first request must still carry From = 1 September and SourceType "Manual",
                // which shows the request was taken when its read started.
                source.SelectedIndex = 2;
                AntdDateInput.SetDate(fromDate, new DateTime(2026, 9, 15));
                var recentRead = form.RefreshQuickJournalHistoryAsync(_ => recentLookup.Task);
                // One history row is projected into the table the grid should show. The checks
                // below expect eight columns, with a DateTime column and a decimal column for the
                // typed values.
                var rows = JournalHistoryTableProjection.Create(new[]
                {
                    new PharmacyManagement.Application.JournalHistoryRow(
                        72,
                        new DateTime(2026, 9, 29, 11, 12, 13),
                        "Manual",
                        "raw",
                        "صف محفوظ",
                        1250.50m,
                        1250.50m,
                        "qa"),
                });
                // The newer read finishes first and its rows are bound. The older read then fails,
                // and that failure must leave both the grid and the status text unchanged.
                recentLookup.SetResult(rows);
                CompleteUiTask(recentRead);
                var acceptedDisplayedStatus = status.Text;
                oldLookup.SetException(new InvalidOperationException("Controlled old read"));
                CompleteUiTask(oldRead);
                if (oldRequest!.From != new DateTime(2026, 9, 1) ||
                    oldRequest.SourceType != "Manual" ||
                    grid.DataSource != rows ||
                    status.Text != acceptedDisplayedStatus ||
                    rows.Columns.Count != 8 ||
                    rows.Columns["التاريخ"]!.DataType != typeof(DateTime) ||
                    rows.Columns["مدين"]!.DataType != typeof(decimal))
                {
                    throw new InvalidOperationException("Quick journal filter snapshot, generation, or projection is invalid.");
                }

                // A read is left pending, the from-date is made unparsable and a refresh is
                // requested. The lookup of that refresh must never run, since invalidDateReads
                // stays 0, and the status must mention the date.
                var invalidatedLookup = new TaskCompletionSource<DataTable>();
                var invalidatedRead = form.RefreshQuickJournalHistoryAsync(_ => invalidatedLookup.Task);
                fromDate.Text = "bad-date";
                var invalidDateReads = 0;
                CompleteUiTask(form.RefreshQuickJournalHistoryAsync(_ =>
                {
                    invalidDateReads++;
                    throw new InvalidOperationException("Invalid filter queried data.");
                }));

                var invalidatedStatus = status.Text;
                // Completing the read that was invalidated must not replace the rows still bound
                // or the date error shown in the status.
                invalidatedLookup.SetResult(new DataTable());
                CompleteUiTask(invalidatedRead);
                if (invalidDateReads != 0 ||
                    !invalidatedStatus.Contains("تاريخ") ||
                    grid.DataSource != rows ||
                    status.Text != invalidatedStatus)
                {
                    throw new InvalidOperationException("Invalid filters did not invalidate the old quick request before querying data.");
                }

                // A valid from-date is restored so the next steps run with good filters.
                AntdDateInput.SetDate(fromDate, new DateTime(2026, 9, 15));
                var capturedIdDuringAmountClearing = false;
                var accountingReads = 0;
                // Runs when the presentation clears the amount. It records whether id 73 was
                // already stored at that moment, then throws to simulate a failure during
                // clearing.
                EventHandler failClearingAmount = (_, _) =>
                {
                    capturedIdDuringAmountClearing = (int)acceptedIdField!.GetValue(form)! == 73;
                    throw new InvalidOperationException("Controlled clearing failure");
                };
                amount.TextChanged += failClearingAmount;
                try
                {
                    // Even though clearing fails, the expected result is this: no accounting read
                    // runs, the status names 73 with its warning phrase, the grid keeps its rows,
                    // and save stays disabled.
                    CompleteUiTask(form.CompleteSavedQuickJournalPresentationAsync(73, null, _ =>
                    {
                        accountingReads++;
                        return Task.FromResult(new DataTable());
                    }));
                }
                finally
                {
                    // The handler is removed in finally, so later clearing of the amount does not
                    // throw.
                    amount.TextChanged -= failClearingAmount;
                }

                if (!capturedIdDuringAmountClearing ||
                    accountingReads != 0 ||
                    !status.Text.Contains("73") ||
                    !status.Text.Contains("لا تعد حفظ") ||
                    grid.DataSource != rows ||
                    save.Enabled)
                {
                    throw new InvalidOperationException("Accepted quick journal was misreported after clearing failure.");
                }

                // A second presentation, with id 74 and no failing handler, must clear the amount
                // and description, store 74 and drop the warning phrase from the visible status.
                amount.Text = "2500";
                CompleteUiTask(form.CompleteSavedQuickJournalPresentationAsync(74, null, _ => Task.FromResult(rows)));
                if (amount.Text.Length != 0 ||
                    description.Text.Length != 0 ||
                    (int)acceptedIdField!.GetValue(form)! != 74 ||
                    status.Text.Contains("لا تعد حفظ"))
                {
                    throw new InvalidOperationException("Quick journal accepted cleanup did not recover.");
                }

                // A null table counts as a failed read. The grid keeps its rows, the status still
                // mentions 74, and the accessible description keeps the warning phrase.
                CompleteUiTask(form.RefreshQuickJournalHistoryAsync(_ => Task.FromResult<DataTable?>(null)));
                if (grid.DataSource != rows || !status.Text.Contains("74") || !status.AccessibleDescription.Contains("لا تعد حفظ"))
                {
                    throw new InvalidOperationException("Quick read failure discarded rows or acceptance status.");
                }

                // The description was cleared by the presentation above, so it is filled again to
                // check that layout leaves mixed-script text unchanged.
                description.Text = "قيد مُتوازن Pharmacy 500 mg";
                foreach (var viewport in new[] { new Size(760, 600), new Size(1120, 700) })
                {
                    OwnedTestWindowViewport.ResizeOuter(form, viewport);
                    form.PerformLayout();
                    form.ApplyQuickJournalLayout();
                    Application.DoEvents();
                    foreach (var fieldName in new[]
                    {
                        "quickJournalDebitAccount",
                        "quickJournalCreditAccount",
                        "quickJournalDescription",
                    })
                    {
                        // Each of these editors sits inside an AntdUI.Panel named after the field
                        // with "Frame" added. The frame must be 44 pixels high, rounded and
                        // without shadow, and must hold the whole editor inside its client area.
                        var frame = Require<AntdUI.Panel>(form, fieldName + "Frame");
                        // Find searches all nested children. Taking element zero expects at least
                        // one match.
                        var editor = frame.Controls.Find(fieldName, true)[0];
                        if (frame.Height != 44 ||
                            frame.Radius <= 0 ||
                            frame.Shadow != 0 ||
                            editor.Left < 0 ||
                            editor.Right > frame.ClientSize.Width ||
                            editor.Top < 0 ||
                            editor.Bottom > frame.ClientSize.Height)
                        {
                            throw new InvalidOperationException("Quick journal framed field clips its editor.");
                        }
                    }
                    if (description.Text != "قيد مُتوازن Pharmacy 500 mg" ||
                        debit.Text != "1100 - الصندوق Cash" ||
                        credit.Text != "2000 - الموردون Supplier")
                    {
                        throw new InvalidOperationException("Quick mixed input was changed by layout.");
                    }
                    // Measures the status text with word wrapping at the label's width. A height
                    // greater than the label's height means part of the warning is cut off.
                    if (TextRenderer.MeasureText(status.Text, status.Font, new Size(status.Width, int.MaxValue), TextFormatFlags.WordBreak).Height > status.Height)
                    {
                        throw new InvalidOperationException("Quick journal acceptance warning is clipped.");
                    }
                }

                // The posting task stays incomplete so the form remains in its pending-write state
                // for the next checks.
                var postingLookup = new TaskCompletionSource<int>();
                var posts = 0;
                var accepted = form.RunQuickJournalWriteAsync(() =>
                {
                    posts++;
                    return postingLookup.Task;
                }, _ => Task.FromResult(new DataTable()));
                var uiContinued = false;
                // The queued action can run during DoEvents only if the UI thread is not blocked
                // while the write is pending.
                form.BeginInvoke(new Action(() => uiContinued = true));
                Application.DoEvents();
                // A second write started during the pending one must return 0 at once without
                // calling its delegate, so posts stays 1. The editor, the grid and the action
                // panel must all be disabled.
                var duplicate = form.RunQuickJournalWriteAsync(() =>
                {
                    posts++;
                    return Task.FromResult(99);
                });
                var sourceEditor = Require<Panel>(form, "accountingDataEditor");
                var actions = Require<AntdUI.Panel>(form, "quickJournalActions");
                if (!uiContinued || accepted.IsCompleted || !duplicate.IsCompleted || duplicate.Result != 0 || posts != 1 || sourceEditor.Enabled || grid.Enabled || actions.Enabled)
                {
                    throw new InvalidOperationException("Quick journal pending write blocks dispatch or allows duplicate/editing.");
                }

                // Closing while the write is pending must keep the form open and visible, with a
                // status that asks the user to wait.
                form.Close();
                Application.DoEvents();
                if (form.IsDisposed || !form.Visible || !status.Text.Contains("انتظر"))
                {
                    throw new InvalidOperationException("Quick journal closes before its posting result.");
                }

                // Completing the post with 73 must return 73, store it as the accepted id and
                // enable the controls again. Save stays disabled.
                postingLookup.SetResult(73);
                CompleteUiTask(accepted);
                if (accepted.Result != 73 || (int)acceptedIdField!.GetValue(form)! != 73 || !sourceEditor.Enabled || !grid.Enabled || !actions.Enabled || save.Enabled)
                {
                    throw new InvalidOperationException("Quick journal acceptance did not restore prior preview state.");
                }

                // A failed post returns 0, keeps the earlier accepted id 73, enables the controls
                // again and shows the save-failure phrase.
                var failedPosting = new TaskCompletionSource<int>();
                var failed = form.RunQuickJournalWriteAsync(() => failedPosting.Task, null);
                failedPosting.SetException(new InvalidOperationException("Controlled posting failure"));
                CompleteUiTask(failed);
                if (failed.Result != 0 || (int)acceptedIdField!.GetValue(form)! != 73 || !sourceEditor.Enabled || !grid.Enabled || !actions.Enabled || save.Enabled || !status.Text.Contains("تعذر حفظ"))
                {
                    throw new InvalidOperationException("Failed quick journal changed acceptance or left controls disabled.");
                }

                // With no write pending, this Close goes ahead. A read that completes after it
                // must leave the status text unchanged.
                var closingLookup = new TaskCompletionSource<DataTable>();
                var closingRead = form.RefreshQuickJournalHistoryAsync(_ => closingLookup.Task);
                form.Close();
                var displayedStatus = status.Text;
                closingLookup.SetResult(new DataTable());
                CompleteUiTask(closingRead);
                if (status.Text != displayedStatus)
                {
                    throw new InvalidOperationException("Closed quick journal form was updated.");
                }
            }
        }
        finally
        {
            // Restores the theme that was in force before the test.
            telvitia.Properties.Setings.Default.ThemeMode = previousTheme;
        }
    }

    /// <summary>
    /// Checks the quick journal layout at three viewport sizes. It covers the date pickers, the
    /// action footer fixed below the editor and grid, the placement of the close button, reading
    /// direction and field captions.
    /// </summary>
    private static void VerifyJournalEntriesQuickLayout()
    {
        using var form = new JournalEntriesQuickForm(previewMode: true);
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(-20000, -20000);
        form.Show();
        foreach (var size in new[] { new Size(760, 600), new Size(860, 600), new Size(1120, 700) })
        {
            Prepare(form, size);
            form.ApplyQuickJournalLayout();
            var sourceEditor = Require<Panel>(form, "accountingDataEditor");
            _ = Require<Panel>(form, "accountingDataHeader");
            var sourceClose = Require<AntdUI.Button>(form, "accountingDataCloseButton");
            var sourceGrid = Require<DataGridView>(form, "accountingDataGrid");
            var debit = Require<ComboBox>(form, "quickJournalDebitAccount");
            var credit = Require<ComboBox>(form, "quickJournalCreditAccount");
            var source = Require<AntdUI.Select>(form, "quickJournalSource");
            var amount = Require<AntdUI.Input>(form, "quickJournalAmount");
            var description = Require<TextBox>(form, "quickJournalDescription");
            var save = Require<AntdUI.Button>(form, "quickJournalSave");
            var refresh = Require<AntdUI.Button>(form, "quickJournalRefresh");
            var actions = Require<AntdUI.Panel>(form, "quickJournalActions");
            var fromDate = Require<AntdUI.DatePicker>(form, "quickJournalFromDate");
            var toDate = Require<AntdUI.DatePicker>(form, "quickJournalToDate");
            // Both dates must parse, and all tall controls must be at least 44 pixels high. Save
            // and refresh must sit inside the action panel, which spans the full client width. The
            // editor and grid must both end exactly at the panel's top.
            if (!AntdDateInput.TryRead(fromDate, out _) ||
                !AntdDateInput.TryRead(toDate, out _) ||
                fromDate.Height < 44 ||
                toDate.Height < 44 ||
                save.Height < 44 ||
                refresh.Height < 44 ||
                save.Parent != actions ||
                refresh.Parent != actions ||
                actions.Left != 0 ||
                actions.Width != form.ClientSize.Width ||
                sourceEditor.Bottom != actions.Top ||
                sourceGrid.Bottom != actions.Top ||
                actions.Bottom > form.ClientSize.Height ||
                save.Bottom > actions.ClientSize.Height ||
                refresh.Bottom > actions.ClientSize.Height)
            {
                throw new InvalidOperationException($"Quick journal dates or sticky actions are inaccessible at {size}.");
            }

            RequireHorizontallyInside(form, sourceEditor, $"quick journal editor {size}");
            RequireHorizontallyInside(form, sourceGrid, $"quick journal grid {size}");
            // The form must not contain a control named __UiStatusStrip. The close button must sit
            // inside the action panel, bordered and in the primary color, with an accessible name
            // and no overlap with save or refresh.
            if (form.Controls["__UiStatusStrip"] != null ||
                sourceClose.Parent != actions ||
                sourceClose.Height < 44 ||
                sourceClose.Left < 0 ||
                sourceClose.Right > actions.ClientSize.Width ||
                sourceClose.Bottom > actions.ClientSize.Height ||
                sourceClose.Bounds.IntersectsWith(save.Bounds) ||
                sourceClose.Bounds.IntersectsWith(refresh.Bounds) ||
                sourceClose.BorderWidth != 1 ||
                sourceClose.ForeColor != UiTheme.Primary ||
                string.IsNullOrWhiteSpace(sourceClose.AccessibleName))
            {
                throw new InvalidOperationException($"Quick journal close action is inaccessible or overlaps footer actions at {size}.");
            }

            // Compares the screen X positions of the editor and the grid. In left-to-right mode
            // the editor must be strictly left of the grid; otherwise it must be strictly to its
            // right.
            var editorOffReadingEdge = UiDirection.IsLeftToRight
                ? sourceEditor.PointToScreen(Point.Empty).X >= sourceGrid.PointToScreen(Point.Empty).X
                : sourceEditor.PointToScreen(Point.Empty).X <= sourceGrid.PointToScreen(Point.Empty).X;
            if (editorOffReadingEdge)
            {
                throw new InvalidOperationException($"Quick journal editor is not on the language's reading edge at {size}.");
            }

            // The editor width must be between 250 and 360 inclusive, and the read-only grid must
            // hold exactly one row. The account and description fields must be right-to-left,
            // while the source and amount fields must be left-to-right.
            if (sourceEditor.Width < 250 ||
                sourceEditor.Width > 360 ||
                !sourceGrid.ReadOnly ||
                sourceGrid.Rows.Count != 1 ||
                debit.RightToLeft != RightToLeft.Yes ||
                credit.RightToLeft != RightToLeft.Yes ||
                source.RightToLeft != RightToLeft.No ||
                amount.RightToLeft != RightToLeft.No ||
                description.RightToLeft != RightToLeft.Yes ||
                save.AccessibleName != "حفظ القيد")
            {
                // The message reports only whether the save button's accessible name equals its
                // text and how long that name is, instead of the name itself.
                throw new InvalidOperationException(
                    $"Quick journal check failed at {size}: editorWidth={sourceEditor.Width}, " +
                    $"gridReadOnly={sourceGrid.ReadOnly}, rows={sourceGrid.Rows.Count}, " +
                    $"debitRTL={debit.RightToLeft}, creditRTL={credit.RightToLeft}, " +
                    $"sourceRTL={source.RightToLeft}, amountRTL={amount.RightToLeft}, " +
                    $"descriptionRTL={description.RightToLeft}, saveNameMatchesText={save.AccessibleName == save.Text}, " +
                    $"saveNameLength={(save.AccessibleName ?? string.Empty).Length}.");
            }

            RequireHorizontallyInside(sourceEditor, debit, $"quick journal debit selector {size}");
            RequireHorizontallyInside(sourceEditor, credit, $"quick journal credit selector {size}");
            RequireHorizontallyInside(sourceEditor, amount, $"quick journal amount {size}");
            RequireHorizontallyInside(sourceEditor, description, $"quick journal description {size}");
            // Each field is measured through its frame panel when it has one. That frame's parent
            // must be a Panel whose first Label ends at or above the field's top. The caption must
            // fit horizontally inside the editor, and the field must end within the editor's
            // height.
            foreach (var fieldControl in new Control[] { fromDate, toDate, debit, credit, source, amount, description })
            {
                var anchor = fieldControl.Parent is AntdUI.Panel parentPanel
                    ? parentPanel
                    : (Control)fieldControl;
                if (anchor.Parent is not Panel editor ||
                    editor.Controls.OfType<Label>().FirstOrDefault() is not { } caption ||
                    caption.Bottom > anchor.Top ||
                    anchor.Bottom > editor.ClientSize.Height ||
                    caption.Left < 0 ||
                    caption.Right > editor.ClientSize.Width)
                {
                    throw new InvalidOperationException(
                        $"Quick journal field caption overlaps or follows its input: {fieldControl.Name} at {size}.");
                }
            }
        }
    }

    /// <summary>
    /// Checks at two sizes that the opening entries header table and lines grid fit horizontally,
    /// that the title is kept, and that the lines grid is read-only. After the loop it checks for a
    /// sizable border with maximize and minimize boxes.
    /// </summary>
    private static void VerifyOpeningEntriesLayout()
    {
        using var form = new OpeningEntriesForm();
        foreach (var size in new[] { new Size(960, 600), new Size(1280, 760) })
        {
            Prepare(form, size);
            var header = Require<TableLayoutPanel>(form, "journalHeaderFields");
            var linesGrid = Require<DataGridView>(form, "journalLinesGrid");
            RequireHorizontallyInside(form, header, $"opening entry header {size}");
            RequireHorizontallyInside(form, linesGrid, $"opening entry grid {size}");
            if (form.Text != "القيود الإفتتاحية" || !linesGrid.ReadOnly)
            {
                throw new InvalidOperationException($"Opening entries lost their journal layout or readonly line grid at {size}.");
            }
        }
        if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox)
        {
            throw new InvalidOperationException("Opening entries must support standard window chrome.");
        }
    }
}
