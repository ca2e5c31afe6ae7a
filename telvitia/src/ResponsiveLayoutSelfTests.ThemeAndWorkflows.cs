/*
 * Self-checks for themed select frames, outlined footer buttons and several workflow forms. Each
 * check builds real WinForms and AntdUI controls, drives them through theme, language, size or
 * state changes, and throws InvalidOperationException at the first mismatch. Non-public members
 * such as SetBusy, ApplyLoadFailure and pendingRequest are reached through reflection to create
 * states that are hard to reach by clicking. Checks that change the persisted ThemeMode setting or
 * SessionContext restore them in finally blocks, so a failing check does not leave later checks
 * running in the wrong theme or session.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Infrastructure.SqlServer;
using Button = AntdUI.Button;
using Form = System.Windows.Forms.Form;
using Label = System.Windows.Forms.Label;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Wraps a NativeThemedSelect in a frame and cycles the theme, once with the select enabled and
    /// once disabled. After each pass the frame's styling, the selection and the disabled state of
    /// the frame's single AntdUI trigger button must all be unchanged.
    /// </summary>
    private static void VerifyNativeSelectFrameThemePersistence()
    {
        // The loop writes the user-level ThemeMode setting, so the starting value is kept for the
        // finally block to put back.
        var originalTheme = telvitia.Properties.Setings.Default.ThemeMode;
        try
        {
            // The stacked using blocks give each iteration a fresh host, select and frame, and
            // dispose all three before the next disabled-state case.
            foreach (var initiallyDisabled in new[] { false, true })
            using (var host = new Form())
            using (var sourceSelect = new NativeThemedSelect { Name = "persistedSelect", Enabled = initiallyDisabled, AccessibleName = "الحساب" })
            using (var frame = DesktopComponents.NativeSelectFrame(sourceSelect, "persistedSelectFrame", "الحساب"))
            {
                frame.Width = 280;
                host.Controls.Add(frame);
                // The item and selection are set after the frame already wraps the select, so the
                // checks below test the wrapped instance as it is changed later.
                sourceSelect.Items.Add("1000 - الصندوق Cash");
                sourceSelect.SelectedIndex = 0;
                // Single() also asserts structure: it throws if the frame holds zero or more than
                // one AntdUI Button.
                var trigger = frame.Controls.OfType<Button>().Single();
                if (trigger.Enabled != initiallyDisabled)
                    throw new InvalidOperationException("Native select dropdown ignores initial disabled state.");

                // Light is repeated at the end to prove that coming back from Dark restores light
                // values, not only that the first application works.
                foreach (var theme in new[] { "Light", "Dark", "Light" })
                {
                    telvitia.Properties.Setings.Default.ThemeMode = theme;
                    // Both Apply on the host and ApplyTo on the frame run on every pass. The
                    // expected colours are read from UiTheme.Surface afterwards, so they follow
                    // the theme just applied.
                    UiTheme.Apply(host);
                    UiTheme.ApplyTo(frame);
                    // The `is not { }` patterns also fail when Back or DefaultBack is null. The
                    // corner radius must equal ActionRadius of the frame's current height, with no
                    // shadow, no clipping Region on the select and no trigger border.
                    if (frame.Back is not { } back || back != UiTheme.Surface
                        || frame.BackColor != UiTheme.Surface
                        || frame.Radius != DesktopDesignTokens.ActionRadius(frame.Height)
                        || frame.Shadow != 0 || sourceSelect.Region != null
                        || trigger.BorderWidth != 0 || trigger.DefaultBack is not { } defaultBack
                        || defaultBack != UiTheme.Surface
                        || sourceSelect.BackColor != UiTheme.Surface
                        || trigger.Enabled != initiallyDisabled
                        || sourceSelect.Text != "1000 - الصندوق Cash"
                        || sourceSelect.SelectedIndex != 0 || sourceSelect.Items.Count != 1
                        || sourceSelect.Enabled != initiallyDisabled)
                    {
                        throw new InvalidOperationException($"Native select frame loses its field styling or selection after {theme}.");
                    }
                }
            }
        }
        finally
        {
            // The setting is restored and then applied through a throwaway form, so the palette is
            // reset even when a check above threw.
            telvitia.Properties.Setings.Default.ThemeMode = originalTheme;
            using var resetHost = new Form();
            UiTheme.Apply(resetHost);
        }
    }

    /// <summary>
    /// Draws the closed select to a bitmap for all eight combinations of theme, focus and enabled
    /// state, and for selected indexes 0, 1 and -1. In Dark mode the top strip must contain no
    /// near-white pixels, and drawing must never alter the selection or the mixed Arabic and Latin
    /// item text.
    /// </summary>
    private static void VerifyNativeSelectClosedFaceTheme()
    {
        var originalTheme = telvitia.Properties.Setings.Default.ThemeMode;
        try
        {
            // The top strip of the closed face, inside the rounded corners of
            // the enclosing field, must not keep a bright system border in dark mode.
            foreach (var theme in new[] { "Light", "Dark" })
            foreach (var focused in new[] { false, true })
            foreach (var enabled in new[] { false, true })
            using (var host = new Form())
            using (var select = new NativeThemedSelect())
            {
                // The theme is written before UiTheme.Apply so the host picks up the palette being
                // tested.
                telvitia.Properties.Setings.Default.ThemeMode = theme;
                UiTheme.Apply(host);
                select.Font = AppFonts.Create(10F);
                var firstDescription = "1100 - الصندوق Cash";
                var secondDescription = "2000 - الموردون Supplier";
                select.Items.Add(firstDescription);
                select.Items.Add(secondDescription);
                select.SelectedIndex = 0;
                using var frame = DesktopComponents.NativeSelectFrame(
                    select, "selectThemeFrame", "اختيار الحساب");
                frame.Width = 280;
                // Styling is applied with the focused flag before Enabled is set, so the disabled
                // case draws a select that was disabled after styling.
                DesktopComponents.StyleNativeSelectFrame(frame, select, focused);
                select.Enabled = enabled;
                frame.CreateControl();
                select.CreateControl();

                // Index -1 clears the selection, which is why its expected text is the empty
                // string.
                foreach (var selectedIndex in new[] { 0, 1, -1 })
                {
                    select.SelectedIndex = selectedIndex;
                    var expectedText = selectedIndex switch
                    {
                        0 => firstDescription,
                        1 => secondDescription,
                        _ => string.Empty
                    };
                    // The bitmap matches the select's own size, so DrawToBitmap covers the whole
                    // face.
                    using var bitmap = new Bitmap(select.Width, select.Height);
                    select.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                // Only the first four rows are scanned, and Math.Min keeps a select shorter than
                // four pixels in range. Columns start at 4 and stop four pixels before the right
                // edge to skip the rounded corners. A select 120 pixels wide scans x = 4 through
                // 115, which is 448 pixels.
                if (theme == "Dark")
                    for (var y = 0; y < Math.Min(4, bitmap.Height); y++)
                    {
                        for (var x = 4; x < bitmap.Width - 4; x++)
                        {
                            var pixel = bitmap.GetPixel(x, y);
                            // All three channels must exceed 200 to fail. A pixel of (230, 230,
                            // 230) throws, while (230, 180, 230) passes because its green channel
                            // is too low.
                            if (pixel.R > 200 && pixel.G > 200 && pixel.B > 200)
                                throw new InvalidOperationException(
                                    "Native select retains a bright system border in dark mode.");
                        }
                    }
                    // GetItemText on both items checks that drawing did not reorder or alter the
                    // two mixed-script descriptions.
                    if (select.Text != expectedText || select.SelectedIndex != selectedIndex
                        || select.Items.Count != 2
                        || select.GetItemText(select.Items[0]) != firstDescription
                        || select.GetItemText(select.Items[1]) != secondDescription)
                        throw new InvalidOperationException(
                            "Native select rendering changed its selection or mixed Arabic text.");
                }
            }
        }
        finally
        {
            telvitia.Properties.Setings.Default.ThemeMode = originalTheme;
            using var resetHost = new Form();
            UiTheme.Apply(resetHost);
        }
    }

    /// <summary>
    /// Creates three non-primary action buttons. Cancel and delete get the explicit outlined footer
    /// style, while dismiss does not. The test then checks that theme changes, text language swaps,
    /// resizing and re-running AntdThemeAdapter leave the expected type and colours in place.
    /// </summary>
    private static void VerifyOutlinedActionStylePersistence()
    {
        var originalTheme = telvitia.Properties.Setings.Default.ThemeMode;
        try
        {
            using var cancelAction = DesktopComponents.Action(
                "styleCancel", "إلغاء", AppIcon.Close, primary: false);
            using var deleteAction = DesktopComponents.Action(
                "styleDelete", "حذف", AppIcon.Delete, primary: false);
            using var dismissAction = DesktopComponents.Action(
                "styleDismiss", "Close", AppIcon.Close, primary: false);
            // The outlined style is applied only once, before the loops. That way the loops show
            // that later theme and adapter passes do not overwrite it; the second argument marks
            // delete as the destructive action.
            DesktopComponents.StyleOutlinedFooterAction(cancelAction, false);
            DesktopComponents.StyleOutlinedFooterAction(deleteAction, true);

            foreach (var theme in new[] { "Light", "Dark", "Light" })
            {
                telvitia.Properties.Setings.Default.ThemeMode = theme;
                // The host exists only to carry UiTheme.Apply and is disposed at once; the buttons
                // themselves are never parented.
                using (var host = new Form())
                    UiTheme.Apply(host);

                foreach (var english in new[] { false, true })
                {
                    cancelAction.Text = english ? "Cancel" : "إلغاء";
                    deleteAction.Text = english ? "Delete" : "حذف";

                    // The widths grow and then shrink, so a style lost in either direction of
                    // resize is caught.
                    foreach (var width in new[] { 144, 284, 168 })
                    {
                        deleteAction.Width = cancelAction.Width =
                            dismissAction.Width = width;
                        AntdThemeAdapter.Apply(cancelAction);
                        AntdThemeAdapter.Apply(deleteAction);
                        AntdThemeAdapter.Apply(dismissAction);

                        // All conditions true means continue to the next width; any single
                        // mismatch falls through to the throw below. Delete is expected to have a
                        // Danger foreground but a Primary border, and dismiss must match the
                        // outlined colours even though StyleOutlinedFooterAction was never called
                        // on it.
                        if (cancelAction.Type == TTypeMini.Default
                            && deleteAction.Type == TTypeMini.Default
                            && cancelAction.ForeColor == UiTheme.Primary
                            && deleteAction.ForeColor == UiTheme.Danger
                            && cancelAction.DefaultBack == UiTheme.Surface
                            && deleteAction.DefaultBack == UiTheme.Surface
                            && cancelAction.DefaultBorderColor == UiTheme.Primary
                            && deleteAction.DefaultBorderColor == UiTheme.Primary
                            && dismissAction.ForeColor == UiTheme.Primary
                            && dismissAction.DefaultBack == UiTheme.Surface
                            && dismissAction.DefaultBorderColor == UiTheme.Primary)
                        {
                            continue;
                        }

                        throw new InvalidOperationException(
                            "Explicit outlined action style was lost after resize, language or theme change.");
                    }
                }
            }
        }
        finally
        {
            telvitia.Properties.Setings.Default.ThemeMode = originalTheme;
            using var resetHost = new Form();
            UiTheme.Apply(resetHost);
        }
    }

    /// <summary>
    /// Runs the database settings form in Arabic and English. It checks the busy status text, the
    /// message shown when closing while busy, support and confirmation text, shared operation-issue
    /// messages, and that long status text is not clipped at a small and a large form size.
    /// </summary>
    private static void VerifyDatabaseWorkflowLanguage()
    {
        foreach (var english in new[] { false, true })
        using (var form = new DatabaseSettingsForm(true, english))
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var setBusy = typeof(DatabaseSettingsForm).GetMethod("SetBusy", flags)!;
            // The busy message is passed in Arabic even for the English form, so the check below
            // proves SetBusy presents it in the form's own language.
            setBusy.Invoke(form, new object[] { true, "جار اختبار الاتصال...", true });
            var status = Require<Label>(form, "databaseStatus");
            if (status.Text != (english ? "Testing connection..." : "جار اختبار الاتصال..."))
                throw new InvalidOperationException(
                    "Database workflow busy state does not follow the requested language.");

            // Cancel starts false; OnFormClosing is invoked directly, and while busy it must set
            // Cancel to true and show the localized wait message.
            var closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
            typeof(DatabaseSettingsForm).GetMethod("OnFormClosing", flags)!.Invoke(
                form, new object[] { closing });
            if (!closing.Cancel || status.Text != (english
                ? "Wait for the current operation to finish before closing this window."
                : "انتظر حتى تكتمل العملية الحالية ثم أغلق النافذة."))
            {
                throw new InvalidOperationException(
                    "Database write-state closing message does not follow the requested language.");
            }
            // Clears the busy state with a null message before the content checks.
            setBusy.Invoke(form, new object[] { false, null!, false });

            // The help text must not echo the exception message, so diagnostic detail stays out of
            // the UI.
            var help = form.PresentConnectionHelp(
                new InvalidOperationException("Private diagnostic detail"));
            // The confirmation must keep the server and database names verbatim, show the count 3
            // as "3/4", and leave no unformatted {0} placeholder.
            var confirmation = form.BuildConnectionChangeMessage(
                "preview-server\\INSTANCE", "PreviewDb", 3);
            if (help.Contains("Private diagnostic detail")
                || !confirmation.Contains("preview-server\\INSTANCE")
                || !confirmation.Contains("PreviewDb") || !confirmation.Contains("3/4")
                || confirmation.Contains("{0}"))
            {
                throw new InvalidOperationException(
                    "Database support or connection-confirmation content changed identifiers or exposed exception details.");
            }
            // In English the help must contain no character in the Arabic block U+0600–U+06FF. In
            // Arabic it must equal the help built with a null exception, so the passed exception
            // cannot change it.
            if (english
                ? help.Any(character => character is >= '\u0600' and <= '\u06FF')
                    || !confirmation.StartsWith("The following connection will become active:")
                : help != ConnectionSettingsService.BuildConnectionHelp(null)
                    || !confirmation.StartsWith("سيصبح الاتصال التالي هو اتصال التشغيل:"))
            {
                throw new InvalidOperationException(
                    "Database support or confirmation message does not follow the requested language.");
            }
            var issue = UiTheme.BuildOperationIssueMessage(
                english ? "save appearance" : "حفظ المظهر", "TEST-SUPPORT", english);
            if (!issue.Contains("TEST-SUPPORT")
                || (english ? !issue.StartsWith("Could not save appearance.")
                            : !issue.StartsWith("تعذر حفظ المظهر.")))
            {
                throw new InvalidOperationException(
                    "Shared operation-issue message lost its language or support code.");
            }
            // Passing an Arabic operation name with english set to true must still yield no Arabic
            // characters, which means the operation name itself is translated. GetMethod with a
            // type array searches public members only, so the (IWin32Window, string, Exception)
            // ShowOperationIssue overload must stay public.
            if (UiTheme.BuildOperationIssueMessage(
                    "حفظ المظهر", "TEST-SUPPORT", true).Any(
                        character => character is >= '\u0600' and <= '\u06FF')
                || typeof(UiTheme).GetMethod("ShowOperationIssue",
                    new[] { typeof(IWin32Window), typeof(string), typeof(Exception) }) == null)
            {
                throw new InvalidOperationException(
                    "Shared operation-issue compatibility or operation-name translation is incomplete.");
            }

            foreach (var size in new[] { new Size(360, 320), new Size(760, 570) })
            {
                Prepare(form, size);
                // The longer of the two texts per language is pushed into the status label to
                // stress wrapping.
                setBusy.Invoke(form, new object[] { true,
                    english ? help : confirmation, false });
                // MeasureText with the label's width and an unbounded height gives the wrapped
                // height the text needs; NoPrefix keeps '&' from being treated as a mnemonic.
                var required = TextRenderer.MeasureText(status.Text, status.Font,
                    new Size(status.Width, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                // The label must be at least that tall, and its accessible name must mirror the
                // visible text.
                if (status.Height < required || status.AccessibleName != status.Text)
                    throw new InvalidOperationException(
                        $"Database workflow message is clipped or inaccessible at {size}.");
                setBusy.Invoke(form, new object[] { false, null!, false });
            }
        }
    }

    /// <summary>
    /// Runs the commercial sales return form in both languages. It checks the in-progress
    /// submission state, how validation and technical failures are presented, the retry state after
    /// an uncertain outcome, and that Issue reports nothing was posted.
    /// </summary>
    private static void VerifyReturnWorkflowLanguage()
    {
        foreach (var english in new[] { false, true })
        using (var form = new CommercialSalesReturnForm(Guid.NewGuid(), true, english))
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var setSubmission = typeof(CommercialSalesReturnForm).GetMethod(
                "SetSubmissionInProgress", flags)!;
            var status = Require<Label>(form, "commercialReturnStatus");
            var issueButton = Require<Button>(form, "issueCommercialReturn");
            // While submitting, the issue button must be disabled but keep its approve label, and
            // the status must show the posting message.
            setSubmission.Invoke(form, new object[] { true });
            if (issueButton.Enabled || issueButton.Text != (english ? "Approve credit note" : "اعتماد الإشعار")
                || status.Text != (english ? "Posting return credit note..." : "جارٍ اعتماد إشعار المرتجع..."))
            {
                throw new InvalidOperationException(
                    "Commercial return submission state lost language or disabled action.");
            }

            // Each Arabic validation reason must appear verbatim in Arabic mode, while in English
            // the presented text must contain no Arabic characters.
            foreach (var validation in new[]
            {
                "صحح قيمة الخلية الحالية قبل الاعتماد.", "سبب المرتجع مطلوب.",
                "اختر طريقة استرداد صالحة.", "أدخل كمية مرتجع واحدة على الأقل.",
                "كمية المرتجع يجب أن تكون عدداً صحيحاً غير سالب. أدخل صفراً لاستبعاد الدفعة.",
                "كمية المرتجع تتجاوز المتاح للدفعة."
            })
            {
                var presented = form.BuildSubmissionFailureMessage(
                    new InvalidOperationException(validation), "TEST-SUPPORT");
                if (english
                    ? presented.Any(character => character is >= '\u0600' and <= '\u06FF')
                    : !presented.Contains(validation))
                    throw new InvalidOperationException(
                        "Commercial return validation lost its reason or language.");
            }
            // A generic exception must be reduced to a message that carries the support code but
            // not the exception's own text.
            var failure = form.BuildSubmissionFailureMessage(new Exception("Private SQL detail"), "TEST-SUPPORT");
            if (failure.Contains("Private SQL detail") || !failure.Contains("TEST-SUPPORT"))
                throw new InvalidOperationException(
                    "Commercial return failure exposed technical details or lost support code.");
            // Putting a request into the private pendingRequest field simulates a submission whose
            // outcome is unknown; ending the submission must then switch the form into retry mode.
            var request = new CommercialSalesReturnRequest { RequestId = "preview-request" };
            typeof(CommercialSalesReturnForm).GetField("pendingRequest", flags)!.SetValue(form, request);
            setSubmission.Invoke(form, new object[] { false });
            var lotGrid = Require<DataGridView>(form, "commercialReturnLotsGrid");
            // Retry mode expects an enabled button labeled for retrying the same request, a status
            // whose accessible name matches it, and a lot grid that stays enabled but read-only.
            // The field must still hold the same request instance, since != on object compares
            // references.
            if (!issueButton.Enabled
                || issueButton.Text != (english ? "Retry same request" : "إعادة نفس الطلب")
                || status.Text != (english
                    ? "Review the history or retry the same request without changes."
                    : "راجع السجل أو أعد نفس الطلب دون تعديل.")
                || status.AccessibilityObject.Name != status.Text || !lotGrid.Enabled
                || !lotGrid.ReadOnly
                || typeof(CommercialSalesReturnForm).GetField("pendingRequest", flags)!.GetValue(form) != request)
            {
                throw new InvalidOperationException(
                    "Commercial return retry state lost its language, accessible status, reviewable read-only lots or original request.");
            }
            // With a pending request, the same generic failure must now name the request id
            // alongside the support code.
            var uncertainOutcome = form.BuildSubmissionFailureMessage(
                new Exception("Private SQL detail"), "TEST-SUPPORT");
            if (!uncertainOutcome.Contains("preview-request") || !uncertainOutcome.Contains("TEST-SUPPORT")
                || uncertainOutcome.Contains("Private SQL detail")
                || (english && uncertainOutcome.Any(character => character is >= '\u0600' and <= '\u06FF')))
            {
                throw new InvalidOperationException(
                    "Commercial return uncertain outcome lost request identity or exposed technical details.");
            }
            // Issue is invoked with no arguments; the status must then say that nothing was
            // posted, in the form's language.
            typeof(CommercialSalesReturnForm).GetMethod("Issue", flags)!.Invoke(form, null);
            if (status.Text != (english ? "Preview only; no return credit note was posted." : "المعاينة للعرض فقط؛ لم يُعتمد إشعار مرتجع."))
                throw new InvalidOperationException(
                    "Commercial return preview status lost language or attempted posting.");
        }
    }

    /// <summary>
    /// Drives the period-close readiness form with reads that complete only when the test calls
    /// SetResult. It checks that a pending read clears old results and returns control to the
    /// caller. A result that arrives after a filter change, after a session change, or after the
    /// form is disposed must not be shown.
    /// </summary>
    public static void VerifyPeriodReadinessGuard()
    {
        // The TaskCompletionSource lets the test decide exactly when the read finishes, relative
        // to the filter change below.
        var source = new TaskCompletionSource<System.Data.DataTable>();
        var current = true;
        var session = new PeriodCloseReadinessForm.ReadSession(
            (_, _) => source.Task, () => current);
        using (var form = new PeriodCloseReadinessForm(false, () => session))
        {
            // Reading Handle creates the window before the asynchronous load starts.
            _ = form.Handle;
            var grid = Require<DataGridView>(form, "periodReadinessGrid");
            var from = Require<DatePicker>(form, "periodReadinessFromDate");
            var previous = new System.Data.DataTable();
            previous.Columns.Add("old");
            previous.Rows.Add("old");
            // Seeding the grid with an old table lets the test see whether starting a load clears
            // it.
            grid.DataSource = previous;
            var task = form.LoadReadinessAsync();
            // The read is still pending, so the grid must already be empty and the returned task
            // not yet complete.
            if (grid.DataSource != null || task.IsCompleted)
                throw new InvalidOperationException("Read did not clear old results or return control while pending.");

            // The from-date moves back one day while the read is outstanding, so the result
            // completed next belongs to the old filters.
            from.Value = from.Value.Value.AddDays(-1);
            var result = new System.Data.DataTable();
            result.Columns.Add("الحالة");
            result.Rows.Add("سليم");
            source.SetResult(result);
            CompleteUiTask(task);
            // The late result must be dropped, and the status must mention the filters.
            if (grid.DataSource != null)
                throw new InvalidOperationException("Changed filter displayed stale readiness results.");
            if (!Require<Label>(form, "periodReadinessStatus").Text.Contains("المرشحات"))
                throw new InvalidOperationException("Filter change did not update readiness status.");
        }

        try
        {
            // A session is started before the form loads, and a different session starts while its
            // read is pending. The completed result must then be discarded and the status must
            // mention the session.
            SessionContext.Start("readiness-test", "Manager", "fixture");
            var second = new TaskCompletionSource<System.Data.DataTable>();
            var secondSession = new PeriodCloseReadinessForm.ReadSession(
                (_, _) => second.Task, () => true);
            using (var form = new PeriodCloseReadinessForm(false, () => secondSession))
            {
                _ = form.Handle;
                var task = form.LoadReadinessAsync();
                SessionContext.Start("readiness-other", "Manager", "fixture");
                var staleVisibleResult = new System.Data.DataTable();
                staleVisibleResult.Columns.Add("الحالة");
                staleVisibleResult.Rows.Add("سليم");
                second.SetResult(staleVisibleResult);
                CompleteUiTask(task);
                if (Require<DataGridView>(form, "periodReadinessGrid").DataSource != null
                    || !Require<Label>(form, "periodReadinessStatus").Text.Contains("جلسة"))
                    throw new InvalidOperationException("Session change did not invalidate the pending readiness read.");
            }

            // A third form is disposed while its read is pending. The only check is that
            // completing the read afterwards reaches the next line without an exception.
            var third = new TaskCompletionSource<System.Data.DataTable>();
            var thirdSession = new PeriodCloseReadinessForm.ReadSession(
                (_, _) => third.Task, () => true);
            var disposedForm = new PeriodCloseReadinessForm(false, () => thirdSession);
            _ = disposedForm.Handle;
            var disposedTask = disposedForm.LoadReadinessAsync();
            disposedForm.Dispose();
            var lateResult = new System.Data.DataTable();
            lateResult.Columns.Add("الحالة");
            lateResult.Rows.Add("سليم");
            third.SetResult(lateResult);
            CompleteUiTask(disposedTask);
        }
        finally
        {
            // Clearing in finally keeps the test sessions from reaching later checks, even when
            // one of the scenarios threw.
            SessionContext.Clear();
        }
        Console.WriteLine("PASS readiness background return, filter and session invalidation, and disposal; no SQL.");
    }

    /// <summary>
    /// Runs the accounting and inventory integrity forms in both languages. A load failure must
    /// replace a success-style status while keeping earlier rows, survive language switches, leave
    /// refresh enabled, and use different wording when there are no earlier rows.
    /// </summary>
    private static void VerifyIntegrityFailureState()
    {
        foreach (var accounting in new[] { false, true })
        foreach (var english in new[] { false, true })
        {
            using Form form = accounting
                ? new AccountingIntegrityForm(true)
                : new InventoryIntegrityForm(true);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var type = form.GetType();
            // ApplyPresentation sets the form's language before it is shown.
            var applyPresentation = type.GetMethod("ApplyPresentation", BindingFlags.Instance | BindingFlags.NonPublic);
            applyPresentation!.Invoke(form, new object[] { english });
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            // The form is shown far off-screen so it gets real layout and handles without a
            // visible window.
            form.Location = new Point(-20000, -20000);
            form.Show();
            var grid = Require<DataGridView>(form, accounting
                ? "accountingIntegrityGrid" : "inventoryIntegrityGrid");
            var status = Require<Label>(form, accounting
                ? "accountingIntegrityStatus" : "inventoryIntegrityStatus");
            var originalDataSource = grid.DataSource;
            var originalRows = grid.Rows.Count;

            // A count status is set first so the failure below must visibly replace a
            // success-style message.
            type.GetMethod("SetCountStatus", flags)!.Invoke(form, new object[] {
                "توجد {0} حركات تحتاج مراجعة. لم تُعدّل أي كمية تلقائياً.", originalRows, true });
            // With a data source still present, the failure text must say the results are from an
            // earlier check, and the grid's source and row count must be untouched.
            type.GetMethod("ApplyLoadFailure", flags)!.Invoke(form, null);
            var expectedFailure = english
                ? "The check could not finish. Displayed results are from an earlier check; check the connection and run it again."
                : "تعذر إكمال الفحص. النتائج المعروضة سابقة؛ أعد الفحص بعد التحقق من الاتصال.";
            if (status.Text != expectedFailure || status.AccessibilityObject.Name != expectedFailure
                || originalDataSource != grid.DataSource || grid.Rows.Count != originalRows)
                throw new InvalidOperationException(
                    "Failed integrity check retained successful status or discarded previous rows.");

            // Switching the language away and back must reproduce the same failure text rather
            // than a default status.
            applyPresentation.Invoke(form, new object[] { !english });
            applyPresentation.Invoke(form, new object[] { english });
            var refresh = Require<Button>(form, accounting
                ? "refreshAccountingIntegrity" : "refreshInventoryIntegrity");
            if (status.Text != expectedFailure || !refresh.Enabled)
                throw new InvalidOperationException(
                    "Integrity failure state did not survive language changes or allow retry.");
            // With the data source cleared, the failure must use the variant that does not mention
            // earlier results.
            grid.DataSource = null;
            type.GetMethod("ApplyLoadFailure", flags)!.Invoke(form, null);
            if (status.Text != (english
                ? "The check could not finish. Check the connection, then retry."
                : "تعذر إكمال الفحص. تحقق من الاتصال ثم أعد المحاولة."))
                throw new InvalidOperationException(
                    "Empty integrity failure incorrectly described stale results.");
        }
    }

    /// <summary>
    /// Opens the report print options dialog in both languages, selects every identity field and
    /// compact density, and checks the options returned after Preview.
    /// </summary>
    private static void VerifyCreditNotePrintSelection()
    {
        // The tax number starts with zeros so the check can tell whether it was kept as text.
        var profile = new PharmacyProfile
        {
            NameAr = "صيدلية المهندس",
            NameEn = "Engineer Pharmacy",
            TaxNo = "000123",
            CommercialRegNo = "CR-001",
            Mobile = "777000000",
            Address = "عدن",
            Website = "pharmacy.example"
        };
        foreach (var english in new[] { false, true })
        {
            // The dialog starts with portrait options, which the check below expects at
            // orientation index 1.
            using var dialog = new ReportPrintOptionsDialog(
                profile, false,
                new ReportPrintOptions { Orientation = ReportPageOrientation.Portrait },
                english, false);
            dialog.ShowInTaskbar = false;
            dialog.StartPosition = FormStartPosition.Manual;
            dialog.Location = new Point(-20000, -20000);
            dialog.Show();
            // Right-to-left layout must follow the language flag passed to the dialog: Yes for
            // Arabic, No for English.
            if (dialog.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes)
                || Require<Select>(dialog, "reportPrintOrientation").SelectedIndex != 1)
                throw new InvalidOperationException(
                    "Credit note print options lost portrait default or explicit screen language.");

            Require<CheckBox>(dialog, "reportPrintTaxNumber").Checked = true;
            Require<CheckBox>(dialog, "reportPrintRegistration").Checked = true;
            Require<CheckBox>(dialog, "reportPrintMobile").Checked = true;
            Require<CheckBox>(dialog, "reportPrintAddress").Checked = true;
            Require<CheckBox>(dialog, "reportPrintWebsite").Checked = true;
            Require<Select>(dialog, "reportPrintDensity").SelectedIndex = 1;
            // Clicking Preview is what makes SelectedOptions non-null in this check; the
            // checkboxes and density index 1 are set before it.
            Require<Button>(dialog, "reportPrintPreview").PerformClick();
            var options = dialog.SelectedOptions;
            // Every field must match the profile exactly, including "000123" with its leading
            // zeros, and the company name must come from the profile name in the dialog's
            // language.
            if (options == null || options.Orientation != ReportPageOrientation.Portrait
                || options.Density != ReportDensity.Compact
                || !options.ShowTaxNumber || options.TaxNumber != "000123"
                || !options.ShowCommercialRegistration || options.CommercialRegistration != "CR-001"
                || !options.ShowMobile || options.Mobile != "777000000"
                || !options.ShowAddress || options.Address != "عدن"
                || !options.ShowWebsite || options.Website != "pharmacy.example"
                || options.CompanyName != (english ? "Engineer Pharmacy" : "صيدلية المهندس"))
            {
                throw new InvalidOperationException(
                    "Credit note print options lost selected identity fields, leading zeros or screen language.");
            }

            // Changing the returned options must leave both profile names as they were.
            options.CompanyName = "Changed snapshot";
            if (profile.NameAr != "صيدلية المهندس" || profile.NameEn != "Engineer Pharmacy")
                throw new InvalidOperationException("Print selection changed stored company identity.");
        }
    }
}
