/*
 * Self-checks for the CSV import form and the invoice import draft form. Each check sets the saved
 * ThemeMode to Light and then Dark, builds a form, and sizes it through several sizes with
 * Prepare. It looks up named controls with Require and throws InvalidOperationException at the
 * first layout, accessibility or state mismatch. Private async form steps are reached by
 * reflection and run to completion by CompleteImportRead, which pumps the message loop while it
 * waits. Every check restores the original ThemeMode in a finally block, and
 * VerifyInvoiceImportDraftLayout runs the other invoice checks before its own.
 */
using AntdUI;
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;
using Select = AntdUI.Select;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks the CSV import form in both theme modes at four sizes, from a small 640x480 up to
        /// 1366x768. It then checks that changing the import kind clears the preview and that the
        /// window can be resized, maximized and minimized.
        /// </summary>
        private static void VerifyQaCsvImportLayout()
        {
            // The user's saved mode is captured so the finally block can put it back, even when a
            // check throws partway through the loop.
            var originalMode = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var mode in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = mode;
                    // The theme is applied once to a throwaway host right after the mode changes,
                    // so the form under test is only built after the new mode has been applied.
                    using (var host = new Form()) UiTheme.Apply(host);
                    // One form per mode is reused across all four sizes, so its layout has to
                    // recompute on each resize and not only at construction.
                    using var form = new QaCsvImportForm(true);
                    // The sizes run from smallest to largest; 640x480 is the tightest case for the
                    // action row and the filter card.
                    foreach (var size in new[]
                    {
                        new Size(640, 480), new Size(720, 520), new Size(1024, 720), new Size(1366, 768)
                    })
                    {
                        Prepare(form, size);
                        var header = Require<Panel>(form, "csvImportHeader");
                        var actions = Require<FlowLayoutPanel>(form, "csvImportActions");
                        var grid = Require<DataGridView>(form, "qaCsvPreviewGrid");
                        var execute = Require<Button>(form, "executeCsvImport");
                        var kind = Require<Select>(form, "csvImportKind");
                        var kindCard = Require<Panel>(form, "csvImportFilter");
                        var kindLabel = Require<Label>(form, "csvImportKindLabel");
                        // The header must sit flush at the top and the action row flush at the
                        // bottom. The action row may not scroll horizontally, and the execute
                        // button must lie wholly inside it, carry the primary border colour and
                        // start disabled. The grid must be read-only with one preview row, and the
                        // kind select must have exactly two items. The select must end left of its
                        // label, and the label must end within 26 px of the card's right edge.
                        if (header.Top != 0 || actions.Bottom != form.ClientSize.Height
                            || actions.HorizontalScroll.Visible || !grid.ReadOnly
                            || grid.AllowUserToDeleteRows
                            || !actions.ClientRectangle.Contains(execute.Bounds)
                            || execute.DefaultBorderColor != UiTheme.Primary || execute.Enabled
                            || kind.Items.Count != 2 || grid.Rows.Count != 1
                            || kind.Right >= kindLabel.Left
                            || kindCard.ClientSize.Width - kindLabel.Right > 26
                            || string.IsNullOrWhiteSpace(grid.AccessibleName))
                        {
                            throw new InvalidOperationException("Excel import layout or accessibility is invalid at "
                                + size + " in " + mode + ".");
                        }
                    }
                    // This runs after the size loop on the same form, which still holds its
                    // one-row preview. Choosing index 0 must empty the grid and disable execute
                    // again.
                    Require<Select>(form, "csvImportKind").SelectedIndex = 0;
                    if (Require<DataGridView>(form, "qaCsvPreviewGrid").Rows.Count != 0
                        || Require<Button>(form, "executeCsvImport").Enabled)
                    {
                        throw new InvalidOperationException("Changing the import category retained a stale preview.");
                    }
                    // The border and box checks are per mode because a new form is built for each
                    // mode.
                    if (form.FormBorderStyle != FormBorderStyle.Sizable
                        || !form.MaximizeBox || !form.MinimizeBox)
                    {
                        throw new InvalidOperationException(
                            "Import window must support resize, maximize, and minimize.");
                    }
                }
            }
            finally
            {
                // Restoring the setting alone is not enough: the theme is re-applied through a
                // fresh host so later checks start from the user's mode.
                Properties.Setings.Default.ThemeMode = originalMode;
                using var restoreHost = new Form();
                UiTheme.Apply(restoreHost);
            }
        }

        /// <summary>
        /// Checks that the mode explanation label never clips, for every combination of theme,
        /// language and import mode. That is 8 combinations, each at four sizes, for 32
        /// measurements in all.
        /// </summary>
        private static void VerifyInvoiceImportHintLayout()
        {
            var originalMode = Properties.Setings.Default.ThemeMode;
            try
            {
                // The nested loops give Light/Dark × Arabic/English × draft/direct. The direct
                // flag picks which preview mode setter runs before measuring.
                foreach (var mode in new[] { "Light", "Dark" })
                    foreach (var english in new[] { false, true })
                        foreach (var direct in new[] { false, true })
                        {
                            Properties.Setings.Default.ThemeMode = mode;
                            using (var host = new Form()) UiTheme.Apply(host);
                            using var form = new InvoiceImportDraftForm(true);
                            form.ApplyPresentation(english);
                            if (direct) form.SetPreviewDirectMode();
                            else form.SetPreviewDraftMode();
                            // A status strip named __UiStatusStrip must not be present on a
                            // preview form, because there is no database session behind it.
                            if (form.Controls["__UiStatusStrip"] != null)
                                throw new InvalidOperationException(
                                    "Invoice import preview must not display a database-ready status strip "
                                    + "without a database session.");
                            // The first entry turns the form's MinimumSize into client dimensions
                            // by subtracting the border and caption thickness (Width −
                            // ClientSize.Width, and the same for height). This tests the smallest
                            // size the user can reach.
                            var widths = new[]
                            {
                                new Size(
                                    form.MinimumSize.Width - (form.Width - form.ClientSize.Width),
                                    form.MinimumSize.Height - (form.Height - form.ClientSize.Height)),
                                new Size(660, 500), new Size(900, 650), new Size(1200, 800)
                            };
                            foreach (var size in widths)
                            {
                                Prepare(form, size);
                                var hint = Require<Label>(form, "invoiceDraftHint");
                                // MeasureText with the label's width and an unbounded height, plus
                                // WordBreak, returns the height the wrapped text needs. NoPrefix
                                // stops an ampersand from being read as a mnemonic and changing
                                // the measurement.
                                var required = TextRenderer.MeasureText(
                                    hint.Text, hint.Font,
                                    new Size(hint.ClientSize.Width, int.MaxValue),
                                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
                                // For example, three wrapped lines of 20 px need 60 px. A label
                                // only 50 px tall fails here and reports both numbers.
                                if (required > hint.ClientSize.Height)
                                {
                                    throw new InvalidOperationException(
                                        "Invoice import mode explanation is clipped: "
                                        + (english ? "English" : "Arabic") + "/" + direct + "/" + size
                                        + "; required=" + required
                                        + "; available=" + hint.ClientSize.Height);
                                }
                                // Direction is carried by TextAlign and not by RightToLeft, which
                                // stays No in both languages: English aligns MiddleLeft and Arabic
                                // aligns MiddleRight. The selected mode button is identified only
                                // through its AccessibleDescription, in the active language. Save
                                // must stay disabled in preview.
                                if (hint.AccessibleName != hint.Text
                                    || hint.RightToLeft != RightToLeft.No
                                    || hint.TextAlign != (english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight)
                                    || Require<Label>(form, "invoiceDraftTitle").RightToLeft != RightToLeft.No
                                    || Require<Label>(form, "invoiceDraftTitle").TextAlign
                                        != (english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight)
                                    || Require<DataGridView>(form, "invoiceDraftGrid").Height < 120
                                    || Require<Button>(form, "invoiceDraftSave").Enabled
                                    || Require<Button>(form, direct
                                        ? "invoiceDraftApproveMode" : "invoiceDraftReviewMode")
                                        .AccessibleDescription != (english ? "Selected mode" : "الخيار المحدد"))
                                {
                                    throw new InvalidOperationException(
                                        "Invoice import explanation lost its full accessible text, "
                                        + "selected mode or safe preview boundary.");
                                }
                            }
                        }
            }
            finally
            {
                // Unlike the other checks, this one restores only the setting and does not
                // re-apply the theme.
                Properties.Setings.Default.ThemeMode = originalMode;
            }
        }

        /// <summary>
        /// Main invoice import check. It first runs the status, hint and file pipeline checks, and
        /// any of them throwing stops the rest. It then walks the preview list, a line review and
        /// the English presentation, and checks both import modes.
        /// </summary>
        private static void VerifyInvoiceImportDraftLayout()
        {
            VerifyConfirmedImportRefreshFailure();
            VerifyImportedDraftPostingStatus();
            VerifyInvoiceImportHintLayout();
            VerifyInvoiceImportFilePipeline();
            // This capture is separate from the ones inside the sub-checks called above, which
            // have already restored the mode by this point.
            var originalMode = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var mode in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = mode;
                    using (var host = new Form()) UiTheme.Apply(host);
                    using var form = new InvoiceImportDraftForm(true);
                    // A new form opens in the default Arabic presentation, so the Arabic
                    // selected-mode text is expected on the approve button only.
                    if (Require<Button>(form, "invoiceDraftApproveMode").AccessibleDescription
                            != "الخيار المحدد"
                        || Require<Button>(form, "invoiceDraftReviewMode").AccessibleDescription
                            == "الخيار المحدد")
                        throw new InvalidOperationException(
                            "Invoice import must start in direct approval mode.");
                    // The three sizes match the fixed sizes of the hint check, without the
                    // minimum-size entry.
                    foreach (var size in new[] { new Size(660, 500), new Size(900, 650), new Size(1200, 800) })
                    {
                        Prepare(form, size);
                        var header = Require<Panel>(form, "invoiceDraftHeader");
                        var footer = Require<FlowLayoutPanel>(form, "invoiceDraftFooter");
                        var grid = Require<DataGridView>(form, "invoiceDraftGrid");
                        var systemInput = Require<TextBox>(form, "invoiceDraftSystemInput");
                        var save = Require<Button>(form, "invoiceDraftSave");
                        var approveMode = Require<Button>(form, "invoiceDraftApproveMode");
                        var reviewMode = Require<Button>(form, "invoiceDraftReviewMode");
                        // Mode buttons must be at least 44 px tall and at least 36 px wider than
                        // their single-line text. For example, text measuring 120 px needs a
                        // button at least 156 px wide.
                        if (approveMode.Height < 44 || reviewMode.Height < 44
                            || approveMode.Width < TextRenderer.MeasureText(
                                   approveMode.Text, approveMode.Font).Width + 36
                            || reviewMode.Width < TextRenderer.MeasureText(
                                   reviewMode.Text, reviewMode.Font).Width + 36)
                        {
                            throw new InvalidOperationException(
                                "Invoice import mode choices clip at "
                                + size + " in " + mode + ".");
                        }
                        // Only visible footer controls are tested for containment, so hidden
                        // buttons cannot fail the check. The system input must still show its
                        // Legacy default, and its frame must be at least 44 px tall.
                        if (header.Top != 0
                            || footer.Bottom != form.ClientSize.Height
                            || footer.Controls.Cast<Control>().Where(control => control.Visible)
                                .Any(control => !footer.ClientRectangle.Contains(control.Bounds))
                            || grid.Height < 120
                            || grid.Rows.Count != 1
                            || !grid.ReadOnly
                            || systemInput.Text != "Legacy"
                            || Require<AntdUI.Panel>(form, "invoiceDraftSystemFrame").Height < 44
                            || systemInput.Width < 160
                            || save.Enabled || save.Height < 44)
                        {
                            throw new InvalidOperationException(
                                "Invoice draft preview clips or allows save at "
                                + size + " in " + mode + ".");
                        }
                        // OpenCandidate works on the selected row, so the single preview row is
                        // selected before it is invoked by reflection.
                        grid.Rows[0].Selected = true;
                        typeof(InvoiceImportDraftForm)
                            .GetMethod("OpenCandidate", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null);
                        // Prepare runs again because the line review swaps the content shown, and
                        // it is measured at the same size.
                        Prepare(form, size);
                        // In line review, the input host must be exactly 72 px tall and the grid
                        // must switch to 10 columns. The metadata box must mention the C-001
                        // sample and be right-aligned in the Arabic presentation.
                        if (Require<Panel>(form, "invoiceDraftInputHost").Height != 72
                            || !Require<TextBox>(form, "invoiceDraftMetadata").Text.Contains("C-001")
                            || Require<TextBox>(form, "invoiceDraftMetadata").TextAlign != HorizontalAlignment.Right
                            || grid.Height < 120 || grid.Columns.Count != 10
                            || footer.Controls.Cast<Control>().Where(control => control.Visible)
                                .Any(control => !footer.ClientRectangle.Contains(control.Bounds)))
                        {
                            throw new InvalidOperationException(
                                "Invoice line review clips or omits metadata at "
                                + size + " in " + mode + ".");
                        }
                        // ShowNew returns to the candidate list so that the next size starts from
                        // the same state. The list checks above expect one row and the Legacy
                        // input.
                        typeof(InvoiceImportDraftForm)
                            .GetMethod("ShowNew", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null);
                    }
                    // The remaining checks switch to English and use only the compact 660x500
                    // size.
                    form.ApplyPresentation(true);
                    Prepare(form, new Size(660, 500));
                    if (form.RightToLeft != RightToLeft.No || form.RightToLeftLayout
                        || Require<Label>(form, "invoiceDraftTitle").Text
                            != "Import and review Excel invoices"
                        || Require<Label>(form, "invoiceDraftSystemLabel").Text != "Source system"
                        || Require<TextBox>(form, "invoiceDraftSystemInput").RightToLeft != RightToLeft.No
                        || Require<TextBox>(form, "invoiceDraftMetadata").TextAlign != HorizontalAlignment.Left
                        || Require<FlowLayoutPanel>(form, "invoiceDraftFooter").FlowDirection != FlowDirection.LeftToRight
                        || Require<DataGridView>(form, "invoiceDraftGrid").Columns[0].HeaderText != "Kind")
                        throw new InvalidOperationException(
                            "Invoice draft English presentation lost LTR or labels.");
                    var englishGrid = Require<DataGridView>(form, "invoiceDraftGrid");
                    var supplierColumn = englishGrid.Columns[3];
                    // The supplier/customer header, column index 3, is measured with word wrap at
                    // the column width less 8 px, kept at least 1. The header row must be at least
                    // that tall.
                    var requiredParty = TextRenderer.MeasureText(supplierColumn.HeaderText,
                        englishGrid.ColumnHeadersDefaultCellStyle.Font,
                        new Size(Math.Max(1, supplierColumn.Width - 8), int.MaxValue),
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                    if (englishGrid.ColumnHeadersHeight < requiredParty)
                        throw new InvalidOperationException("Invoice import customer/supplier header clips in the compact English interface.");
                    var source = Require<TextBox>(form, "invoiceDraftSystemInput");
                    var sourceFrame = Require<AntdUI.Panel>(form, "invoiceDraftSystemFrame");
                    // Mixed text that starts in Arabic must keep right-to-left input direction
                    // even after the theme and the presentation are applied again.
                    source.Text = "نظام Pharma 01";
                    UiTheme.Apply(form);
                    form.ApplyPresentation(true);
                    // The text box is borderless inside its shared frame. The frame radius must
                    // match DesktopDesignTokens.ActionRadius for the frame height, with no shadow.
                    // The box must be centred vertically: a 44 px frame and a 23 px preferred
                    // height give a Top of 10.
                    if (source.Text != "نظام Pharma 01" || source.RightToLeft != RightToLeft.Yes
                        || source.TextAlign != HorizontalAlignment.Left || source.BorderStyle != BorderStyle.None
                        || sourceFrame.Radius != DesktopDesignTokens.ActionRadius(sourceFrame.Height)
                        || sourceFrame.Shadow != 0
                        || source.Top != Math.Max(0, (sourceFrame.ClientSize.Height - source.PreferredHeight) / 2))
                        throw new InvalidOperationException(
                            "Invoice source mixed Arabic input lost its direction, shared frame or centering after theme application.");
                    // The check follows straight after the assignment, so changing the text alone
                    // must bring direction back to LTR without re-applying the theme.
                    source.Text = "Legacy";
                    if (source.RightToLeft != RightToLeft.No)
                        throw new InvalidOperationException(
                            "Invoice source Latin text did not restore LTR in the English interface.");
                    // Passing false picks the optional draft mode. The review button must then be
                    // marked selected and enabled, and the save button must read Save drafts.
                    typeof(InvoiceImportDraftForm)
                        .GetMethod("SelectImportMode", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { false });
                    Prepare(form, new Size(660, 500));
                    if (Require<Button>(form, "invoiceDraftReviewMode").AccessibleDescription
                            != "Selected mode"
                        || Require<Button>(form, "invoiceDraftSave").Text
                            != "Save drafts"
                        || !Require<Button>(form, "invoiceDraftReviewMode").Enabled)
                        throw new InvalidOperationException(
                            "Optional draft mode is unavailable. Selected="
                                + Require<Button>(form, "invoiceDraftReviewMode").AccessibleDescription
                                + "; Action=" + Require<Button>(form, "invoiceDraftSave").Text
                                + "; Enabled="
                                + Require<Button>(form, "invoiceDraftReviewMode").Enabled);
                    // Passing true returns to direct mode. The hint must mention stock and
                    // accounts, save must stay disabled in preview, and the footer must still fit
                    // at 660x500.
                    typeof(InvoiceImportDraftForm)
                        .GetMethod("SelectImportMode", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { true });
                    Prepare(form, new Size(660, 500));
                    if (Require<Button>(form, "invoiceDraftApproveMode").AccessibleDescription != "Selected mode"
                        || !Require<Label>(form, "invoiceDraftHint").Text.Contains("stock and accounts")
                        || Require<Button>(form, "invoiceDraftSave").Enabled
                        || Require<FlowLayoutPanel>(form, "invoiceDraftFooter").Controls.Cast<Control>()
                            .Where(control => control.Visible).Any(control =>
                            !Require<FlowLayoutPanel>(form, "invoiceDraftFooter").ClientRectangle.Contains(control.Bounds)))
                        throw new InvalidOperationException(
                            "Direct invoice preview mode is clipped or writable at 660x500.");
                    // The minimum-size status check gets the same form, now in English and direct
                    // mode.
                    VerifyInvoiceImportStatusAtMinimum(form);
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalMode;
                using var restoreHost = new Form();
                UiTheme.Apply(restoreHost);
            }
        }

        /// <summary>
        /// Invokes a private async method of the form by name and blocks until its Task finishes,
        /// for up to 5 seconds. If the name is not found, GetMethod returns null and Invoke throws.
        /// A method that does not return a Task fails at the cast.
        /// </summary>
        private static void CompleteImportRead(InvoiceImportDraftForm form, string method, params object[] arguments)
        {
            var read = (Task)typeof(InvoiceImportDraftForm)
                .GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, arguments);
            // Awaits inside the form may resume through this thread's message queue. The loop
            // therefore pumps with DoEvents instead of blocking on the task, which could otherwise
            // never finish.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (!read.IsCompleted && timer.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }
            // A task still running after 5000 ms is reported as a timeout, not waited on further.
            if (!read.IsCompleted) throw new InvalidOperationException("Invoice status test timed out.");
            // GetResult rethrows a fault from the form step as its own exception, not wrapped in
            // an AggregateException.
            read.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Checks that after a confirmed save or approval, a failed list refresh keeps the success
        /// message and the support code. The draft must not be approvable a second time, even when
        /// a later refresh reports it as Draft again.
        /// </summary>
        private static void VerifyConfirmedImportRefreshFailure()
        {
            var originalMode = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var mode in new[] { "Light", "Dark" })
                    foreach (var approve in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = mode;
                        PharmacyManagement.Application.InvoiceImportCandidate candidate;
                        // A form built with the true flag holds sample candidates in its private
                        // candidates field. The first one becomes the service's record, which
                        // relies on that list being non-empty.
                        using (var bootstrap = new InvoiceImportDraftForm(true))
                            candidate = ((System.Collections.Generic.IReadOnlyList<
                                PharmacyManagement.Application.InvoiceImportCandidate>)
                                typeof(InvoiceImportDraftForm).GetField(
                                    "candidates", BindingFlags.Instance | BindingFlags.NonPublic)
                                    .GetValue(bootstrap))[0];
                        var service = new DraftStatusService
                        {
                            Record = new PharmacyManagement.Application.InvoiceImportDraftRecord
                            {
                                DraftId = Guid.NewGuid(),
                                Candidate = candidate,
                                Status = "Draft"
                            }
                        };
                        // This form is built with false and the service, so its lists and records
                        // come from DraftStatusService and not from the sample data.
                        using var form = new InvoiceImportDraftForm(false, service);
                        Prepare(form, new Size(660, 500));
                        // The list is loaded and the first draft opened before FailList is set, so
                        // only the refresh after the write runs with it on.
                        CompleteImportRead(form, "ShowSavedAsync");
                        var grid = Require<DataGridView>(form, "invoiceDraftGrid");
                        grid.Rows[0].Selected = true;
                        CompleteImportRead(form, "OpenSelectedAsync");
                        service.FailList = true;
                        var refreshed = new PharmacyManagement.Application.OperationActor
                        {
                            UserName = "test", UserRole = "Admin"
                        };
                        // The approve branch passes a posted reference of 000321 together with the
                        // draft id. The save branch reports 3 saved drafts. Both pass a
                        // replacement actor.
                        if (approve)
                            CompleteImportRead(form, "RefreshAfterConfirmedWriteAsync",
                                null, "000321", service.Record.DraftId, refreshed);
                        else
                            CompleteImportRead(form, "ShowSavedAfterSaveAsync", 3, refreshed);
                        // Switching Arabic, then English, then back to Arabic checks that the
                        // status and labels are rebuilt in each language, not left over from the
                        // previous one.
                        foreach (var english in new[] { false, true, false })
                        {
                            form.ApplyPresentation(english);
                            // Each language is checked at the minimum window size, the tightest
                            // space for the wrapped status text.
                            form.Size = form.MinimumSize;
                            var status = Require<Label>(form, "invoiceDraftStatus");
                            var expected = approve
                                ? (english ? "Draft approved as 000321" : "اعتُمدت المسودة برقم 000321")
                                : (english ? "Saved 3 drafts" : "حُفظت 3 مسودة");
                            // The status must carry the success text and a support code, and its
                            // AccessibleName must match it exactly. SaveCalls must stay 0, save
                            // must be hidden and refresh must stay enabled.
                            if (!status.Text.Contains(expected)
                                || !status.Text.Contains(english ? "Support code:" : "رمز الدعم:")
                                || status.AccessibleName != status.Text
                                || service.SaveCalls != 0
                                || Require<Button>(form, "invoiceDraftSave").Visible
                                || !Require<Button>(form, "invoiceDraftRefresh").Enabled)
                                throw new InvalidOperationException(
                                    "Confirmed import success was lost after refresh failure.");
                            // The saved-list grid header and the hint must match the current
                            // language, which catches labels left over from another view.
                            if (grid.Columns["Kind"].HeaderText != (english ? "Kind" : "النوع")
                                || !Require<Label>(form, "invoiceDraftHint").Text.Contains(
                                    english ? "document's status" : "حالة كل مستند"))
                                throw new InvalidOperationException(
                                    "The failed-refresh saved list retains another view's labels.");
                            // Padding is removed from both the width and the height before
                            // comparing. Math.Max(1, …) keeps the measuring width positive when
                            // the padding is wider than the label.
                            var required = TextRenderer.MeasureText(status.Text, status.Font,
                                new Size(Math.Max(1, status.ClientSize.Width - status.Padding.Horizontal), int.MaxValue),
                                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
                            if (required > status.ClientSize.Height - status.Padding.Vertical)
                                throw new InvalidOperationException("Confirmed import refresh message is clipped.");
                        }
                        if (approve)
                        {
                            // Right after the failed refresh, selecting the confirmed draft must
                            // not enable approve.
                            grid.Rows[0].Selected = true;
                            if (Require<Button>(form, "invoiceDraftApprove").Enabled)
                                throw new InvalidOperationException(
                                    "Confirmed draft can be approved twice after refresh failure.");
                            // The service now lists successfully but reports the record as Draft
                            // again. The form must go on treating the draft as confirmed.
                            service.FailList = false;
                            service.Record.Status = "Draft";
                            CompleteImportRead(form, "ShowSavedAsync");
                            grid.Rows[0].Selected = true;
                            if (Require<Button>(form, "invoiceDraftApprove").Enabled)
                                throw new InvalidOperationException("A stale refresh enabled a confirmed draft.");
                            // Reopening the draft must still show reference 000321 and keep
                            // approve disabled.
                            CompleteImportRead(form, "OpenSelectedAsync");
                            if (!Require<Label>(form, "invoiceDraftStatus").Text.Contains("000321")
                                || Require<Button>(form, "invoiceDraftApprove").Enabled)
                                throw new InvalidOperationException("Reopening a confirmed draft lost its posting snapshot.");
                        }
                    }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalMode;
                using var restoreHost = new Form();
                UiTheme.Apply(restoreHost);
            }
        }

        /// <summary>
        /// Checks that an opened imported draft describes its posting state for each of Draft,
        /// Approved and Unknown in both languages. Only Draft may enable approve.
        /// </summary>
        private static void VerifyImportedDraftPostingStatus()
        {
            var originalMode = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var mode in new[] { "Light", "Dark" })
                    foreach (var status in new[] { "Draft", "Approved", "Unknown" })
                    {
                        Properties.Setings.Default.ThemeMode = mode;
                        PharmacyManagement.Application.InvoiceImportCandidate candidate;
                        using (var bootstrap = new InvoiceImportDraftForm(true))
                            candidate = ((System.Collections.Generic.IReadOnlyList<
                                PharmacyManagement.Application.InvoiceImportCandidate>)
                                typeof(InvoiceImportDraftForm).GetField(
                                    "candidates", BindingFlags.Instance | BindingFlags.NonPublic)
                                    .GetValue(bootstrap))[0];
                        // ApprovedReference is set for every status, but only the Approved case
                        // must show 000123 in the status text.
                        var service = new DraftStatusService
                        {
                            Record = new PharmacyManagement.Application.InvoiceImportDraftRecord
                            {
                                DraftId = Guid.NewGuid(),
                                Candidate = candidate,
                                Status = status,
                                ApprovedReference = "000123"
                            }
                        };
                        // The form is loaded from the service, then the first row is selected and
                        // opened, as in the refresh-failure check.
                        using var form = new InvoiceImportDraftForm(false, service);
                        Prepare(form, new Size(660, 500));
                        CompleteImportRead(form, "ShowSavedAsync");
                        var grid = Require<DataGridView>(form, "invoiceDraftGrid");
                        grid.Rows[0].Selected = true;
                        CompleteImportRead(form, "OpenSelectedAsync");
                        foreach (var english in new[] { false, true, false })
                        {
                            form.ApplyPresentation(english);
                            form.Size = form.MinimumSize;
                            var label = Require<Label>(form, "invoiceDraftStatus");
                            // Each status maps to its own expected phrase: Draft states that
                            // nothing was posted, Approved states that stock and journal were
                            // posted, and any other value is reported as unknown.
                            var expected = status == "Draft"
                                ? (english ? "no stock or journal posting" : "لا توجد حركة مخزون")
                                : status == "Approved"
                                    ? (english ? "stock and journal were posted" : "أُثبت أثرها")
                                    : (english ? "status is unknown" : "حالة المسودة غير معروفة");
                            // Approve must be enabled exactly when the status is Draft. The
                            // metadata must show the candidate's SourceInvoiceId, and the grid
                            // must have one row per candidate line. SaveCalls must stay 0.
                            if (!label.Text.Contains(expected)
                                || label.AccessibleName != label.Text
                                || (status == "Approved" && !label.Text.Contains("000123"))
                                || Require<Button>(form, "invoiceDraftApprove").Enabled
                                    != (status == "Draft")
                                || !Require<TextBox>(form, "invoiceDraftMetadata").Text
                                    .Contains(candidate.SourceInvoiceId)
                                || grid.Rows.Count != candidate.Lines.Count
                                || service.SaveCalls != 0)
                                throw new InvalidOperationException(
                                    "Imported draft status misrepresents its posting state: "
                                        + status + "/" + english);
                            // As in the refresh-failure check, the wrapped status height must fit
                            // inside the label's client height less its vertical padding at the
                            // minimum window size.
                            var required = TextRenderer.MeasureText(
                                label.Text, label.Font,
                                new Size(Math.Max(1, label.ClientSize.Width - label.Padding.Horizontal), int.MaxValue),
                                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
                            if (required > label.ClientSize.Height - label.Padding.Vertical)
                                throw new InvalidOperationException(
                                    "Imported document status is clipped at the minimum window size.");
                        }
                    }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalMode;
                using var restoreHost = new Form();
                UiTheme.Apply(restoreHost);
            }
        }
    }
}
