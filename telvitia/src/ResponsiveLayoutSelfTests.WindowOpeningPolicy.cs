/*
 * Self-checks that drive real forms and the shared window helpers, failing by throwing
 * InvalidOperationException with a message that names the broken expectation. The return-history
 * and quarantine checks reach private methods and fields through reflection, then compare status
 * labels, button states and editor values with exact expected text. The window checks cover
 * UiTheme.Apply, ScreenModeSettings.Apply and ApplyOpeningPreference, first on bare forms and then
 * on shown compact dialogs and business screens, comparing window state and bounds with centered
 * geometry computed from the working area of the monitor under the cursor. The user settings
 * OpenScreensMaximized and ThemeMode, and the SessionContext user, are changed during a run and
 * put back in finally blocks. VerifyWindowChromePolicy ends by calling
 * VerifyOpeningPreferenceShownIntegration, which in turn calls
 * VerifyWorkspaceRestoreShownIntegration.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Focused layout contracts only; this class performs no SQL or posting work.
    /// </summary>
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// The first pass runs the load, preview, loaded, empty and failure steps in both languages
        /// and compares the status label with the exact message after each one. The second pass
        /// binds a one-row grid, lets a successful load enable preview, then forces a failure and
        /// checks that preview is disabled again while the old row stays on screen.
        /// </summary>
        private static void VerifyReturnHistoryWorkflowLanguage()
        {
            // The same flag goes to the constructor as its third argument and chooses between the
            // English and the Arabic expected text in every comparison below.
            foreach (bool english in new[] { true, false })
            {
                using (var form = new CommercialSalesReturnHistoryForm(Guid.NewGuid(), true, english))
                {
                    // The members are private instance methods, so both flags are needed. If a
                    // member is renamed, GetMethod returns null and the following Invoke throws
                    // NullReferenceException rather than one of the messages below.
                    BindingFlags own = BindingFlags.Instance | BindingFlags.NonPublic;
                    var status = Require<Label>(form, "returnHistoryStatus");
                    // After LoadHistory the label must hold the preview-only message, and its
                    // accessible name must equal its text so that assistive tools announce the
                    // same message.
                    typeof(CommercialSalesReturnHistoryForm).GetMethod("LoadHistory", own).Invoke(form, null);
                    if (status.Text != (english
                            ? "Preview only; return history was not loaded."
                            : "المعاينة للعرض فقط؛ لم يُقرأ سجل المرتجعات.")
                        || status.AccessibilityObject.Name != status.Text)
                    {
                        throw new InvalidOperationException("Return history loading status must follow the screen language and expose its current text.");
                    }

                    // Runs with no selected row, and the label must switch to the message saying
                    // that no document was opened.
                    typeof(CommercialSalesReturnHistoryForm).GetMethod("PreviewSelected", own).Invoke(form, null);
                    if (status.Text != (english
                            ? "Preview only; no document was opened for printing."
                            : "المعاينة للعرض فقط؛ لم يُفتح مستند للطباعة."))
                    {
                        throw new InvalidOperationException("Return history preview status lost the screen language.");
                    }

                    // The argument says whether rows were loaded: true must give the
                    // select-and-preview hint, and false, at the next call, must give the
                    // no-credit-notes message.
                    typeof(CommercialSalesReturnHistoryForm).GetMethod("ApplyLoadedHistoryState", own).Invoke(form, new object[] { true });
                    if (status.Text != (english
                            ? "Select a credit note, then choose preview or double-click."
                            : "حدد إشعارًا ثم اختر المعاينة أو انقر مرتين."))
                    {
                        throw new InvalidOperationException("Return history loaded state lost the screen language.");
                    }

                    typeof(CommercialSalesReturnHistoryForm).GetMethod("ApplyLoadedHistoryState", own).Invoke(form, new object[] { false });
                    if (status.Text != (english
                            ? "No approved return credit notes for this invoice."
                            : "لا توجد إشعارات مرتجع معتمدة لهذه الفاتورة."))
                    {
                        throw new InvalidOperationException("Return history empty state lost the screen language.");
                    }

                    // After a failure the preview button must be disabled, the accessible name
                    // must still match the label, and the text must ask the user to reopen the
                    // screen.
                    typeof(CommercialSalesReturnHistoryForm).GetMethod("ApplyHistoryLoadFailure", own).Invoke(form, null);
                    if (Require<AntdUI.Button>(form, "previewCommercialReturn").Enabled
                        || status.AccessibilityObject.Name != status.Text
                        || status.Text != (english
                            ? "Could not load credit note history. Check the connection, then reopen this screen."
                            : "تعذر تحميل سجل الإشعارات. تحقق من الاتصال ثم أعد فتح الشاشة."))
                    {
                        throw new InvalidOperationException("Return history failed load retained successful status or preview access.");
                    }
                }
            }

            // Passing false as the second argument yields a form whose grid can take rows
            // directly, so the success-then-failure sequence can be run on real data.
            using (var form = new CommercialSalesReturnHistoryForm(Guid.NewGuid(), false, true))
            {
                BindingFlags own = BindingFlags.Instance | BindingFlags.NonPublic;
                var grid = Require<DataGridView>(form, "commercialReturnHistoryGrid");
                // The form is never shown, so the grid gets its own binding context. Without one,
                // setting DataSource does not create rows and Rows[0] would throw.
                grid.BindingContext = new BindingContext();
                var rows = new DataTable();
                rows.Columns.Add("Number");
                rows.Rows.Add("Old note");
                grid.DataSource = rows;
                // Selecting the only row gives the form a current row, so the success state below
                // has something to preview.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                typeof(CommercialSalesReturnHistoryForm).GetMethod("ApplyLoadedHistoryState", own).Invoke(form, new object[] { true });
                if (!Require<AntdUI.Button>(form, "previewCommercialReturn").Enabled)
                {
                    throw new InvalidOperationException("Return history loaded rows did not enable preview.");
                }
                // Order matters: the failure comes after a successful load, and PreviewSelected
                // runs after it. The row must still read "Old note" and the button must stay
                // disabled, so the stale row stays visible but cannot be opened.
                typeof(CommercialSalesReturnHistoryForm).GetMethod("ApplyHistoryLoadFailure", own).Invoke(form, null);
                typeof(CommercialSalesReturnHistoryForm).GetMethod("PreviewSelected", own).Invoke(form, null);
                if (Convert.ToString(grid.Rows[0].Cells[0].Value) != "Old note"
                    || Require<AntdUI.Button>(form, "previewCommercialReturn").Enabled)
                {
                    throw new InvalidOperationException("Return history failed refresh allowed stale document access.");
                }
            }
        }

        /// <summary>
        /// Runs twice, once for each value of the form's second constructor flag. Each pass sets up
        /// a partial correction with a pending request id, checks that a normal completion keeps
        /// it, checks that a confirmed save with a failed refresh locks approval, and checks that
        /// editing the quantity clears the id.
        /// </summary>
        private static void VerifyQuarantineRetryPreservesInput()
        {
            // The current session is saved here and restored in the finally block, because Start
            // below replaces it for the whole run.
            string savedUser = SessionContext.CurrentUser;
            string savedRole = SessionContext.CurrentRole;
            string savedEmployee = SessionContext.CurrentEmployeeId;
            bool wasAuthenticated = SessionContext.IsAuthenticated;
            try
            {
                SessionContext.Start("Preview", "Manager");
                // The flag is the form's second constructor argument. Its only visible effect here
                // is the expected status language at the second check: true expects English text,
                // false expects Arabic text.
                foreach (bool postFailure in new[] { false, true })
                {
                    using (var form = new QuarantineResolutionForm(false, postFailure))
                    {
                        // CreateControl builds the window handles without showing the form, before
                        // the preview rows are loaded into the grid.
                        form.CreateControl();
                        BindingFlags own = BindingFlags.Instance | BindingFlags.NonPublic;
                        typeof(QuarantineResolutionForm).GetMethod("PopulatePreviewData", own).Invoke(form, null);
                        var grid = Require<DataGridView>(form, "quarantineSourceGrid");
                        // The grid needs a binding context before CurrentCell can point at its
                        // first row, because the form is not shown.
                        grid.BindingContext = new BindingContext();
                        grid.CurrentCell = grid.Rows[0].Cells["الصنف"];
                        var quantity = Require<NumericUpDown>(form, "quarantineResolutionQuantity");
                        var reason = Require<TextBox>(form, "quarantineResolutionReason");
                        // The FieldInfo is kept so the same field can be written now and read
                        // after each step below.
                        var pending = typeof(QuarantineResolutionForm).GetField("pendingRequestId", own);
                        quantity.Value = 3;
                        reason.Text = "Review partial quantity";
                        // Setting hasCurrentSnapshot and pendingRequestId directly puts the form
                        // into the state of a loaded snapshot with one request in flight, without
                        // a real submission.
                        typeof(QuarantineResolutionForm).GetField("hasCurrentSnapshot", own).SetValue(form, true);
                        pending.SetValue(form, "same-partial-request");

                        // A completed write must not reset an existing correction before a
                        // later ordinary failure. The same request identifier authorizes a retry.
                        typeof(QuarantineResolutionForm).GetMethod("FinishSubmission", own).Invoke(form, null);
                        // A normal FinishSubmission must keep quantity 3, the reason text and the
                        // same request id, and must leave approval enabled so that the same
                        // request can be retried.
                        bool preservedBeforeError = quantity.Value == 3
                            && reason.Text == "Review partial quantity"
                            && (string)pending.GetValue(form) == "same-partial-request"
                            && Require<AntdUI.Button>(form, "approveQuarantineResolution").Enabled;
                        // The message includes the quantity, the request id, the approval state
                        // and whether a row is current, so a failure shows which part changed.
                        if (!preservedBeforeError)
                            throw new InvalidOperationException("Quarantine retry completion changed the partial quantity or discarded the original request: quantity=" + quantity.Value + "; request=" + pending.GetValue(form) + "; approval=" + Require<AntdUI.Button>(form, "approveQuarantineResolution").Enabled + "; row=" + (grid.CurrentRow != null));

                        // If the write was confirmed but result retrieval failed, prevent the
                        // same request from being submitted again. Reopening reloads the
                        // backend-current state.
                        typeof(QuarantineResolutionForm).GetMethod("MarkSnapshotUnavailable", own).Invoke(form, new object[] { true });
                        typeof(QuarantineResolutionForm).GetMethod("FinishSubmission", own).Invoke(form, null);
                        var status = Require<Label>(form, "quarantineResolutionStatus");
                        // Approval must now be disabled, the quantity must still be 3, the
                        // accessible name must match the label, and the text must be the
                        // confirmed-but-not-refreshed message in the language chosen by the flag.
                        if (Require<AntdUI.Button>(form, "approveQuarantineResolution").Enabled
                            || quantity.Value != 3
                            || status.AccessibilityObject.Name != status.Text
                            || status.Text != (postFailure
                                ? "Decision posted, but the list could not be refreshed. Reopen this screen before another decision."
                                : "تم اعتماد القرار، لكن تعذر تحديث القائمة. أعد فتح الشاشة قبل قرار جديد."))
                            throw new InvalidOperationException("Quarantine completion re-enabled a stale snapshot or hid the confirmed-save refresh failure.");

                        // A material editor change starts a fresh authorization identity
                        // for the new decision.
                        quantity.Value = 2;
                        // The quantity change from 3 to 2 must clear pendingRequestId. A leftover
                        // id would let the old authorization cover a different decision.
                        if (pending.GetValue(form) != null)
                        {
                            throw new InvalidOperationException("Changed quarantine quantity retained an old request identifier.");
                        }

                    }
                }
            }
            finally
            {
                // If nobody was signed in before the test, the session is cleared rather than
                // restarted with the saved, possibly empty, values.
                if (wasAuthenticated)
                    SessionContext.Start(savedUser, savedRole, savedEmployee);
                else
                    SessionContext.Clear();
            }
        }

        /// <summary>Run only the localized Billing layout contract from a hidden test host.</summary>
        internal static void VerifyBillingLayoutOnly()
        {
            // Runs only the compact Billing check and prints a pass line if it returns without
            // throwing.
            VerifyBillingAtCompactSize();
            Console.WriteLine("Billing responsive layout checks passed.");
        }

        /// <summary>Run only the manufacturer responsive layout contract from a hidden test host.</summary>
        internal static void VerifyManufacturerLayoutOnly()
        {
            // Only InvalidOperationException is logged to standard error. The bare throw rethrows
            // it with its stack trace, and other exception types pass through without the log
            // line.
            try
            {
                VerifyManufacturerResponsiveLayout();
                Console.WriteLine("Manufacturer responsive layout checks passed.");
            }
            catch (InvalidOperationException exception)
            {
                Console.Error.WriteLine("Manufacturer layout verification: " + exception.Message);
                throw;
            }
        }

        /// <summary>
        /// Confirm that new profiles open screens maximized by default, that themed
        /// dialogs keep their owner and placement without a caption icon, that the
        /// main workspace keeps standard resize chrome, and that the opening
        /// preference centers or maximizes a screen on the active monitor.
        /// </summary>
        private static void VerifyWindowChromePolicy()
        {
            // The check reads the setting's declared DefaultValue, not its current value, so a
            // saved user preference cannot hide a wrong default. A missing property, a value that
            // does not parse as a bool, or false all fail.
            var openMaximized = global::telvitia.Properties.Setings.Default.Properties["OpenScreensMaximized"];
            if (openMaximized == null || !bool.TryParse(Convert.ToString(openMaximized.DefaultValue), out bool defaultIsMaximized)
                || !defaultIsMaximized)
            {
                throw new InvalidOperationException("New user profiles must default to opening screens maximized.");
            }

            using (var owner = new Form())
            using (var dialog = new Form { Owner = owner, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false })
            {
                // UiTheme.Apply must not move an owned dialog: CenterParent, the owner link and
                // the hidden taskbar entry must all survive, and the caption icon must be off.
                UiTheme.Apply(dialog);
                if (dialog.StartPosition != FormStartPosition.CenterParent || dialog.ShowIcon
                    || dialog.ShowInTaskbar || !ReferenceEquals(dialog.Owner, owner))
                {
                    throw new InvalidOperationException("Themed dialogs must retain ownership and parent-centered placement without a legacy caption icon.");
                }
            }
            using (var manual = new Form
            {
                StartPosition = FormStartPosition.Manual,
                Location = new Point(100, 120)
            })
            {
                // A form placed at (100, 120) with Manual start position must keep both after
                // theming, while the icon is still removed.
                UiTheme.Apply(manual);
                if (manual.StartPosition != FormStartPosition.Manual || manual.Location != new Point(100, 120) || manual.ShowIcon)
                {
                    throw new InvalidOperationException("Theme application must preserve an explicit window location.");
                }
            }

            using (var workspace = new Form { Size = new Size(960, 640), MinimumSize = new Size(640, 480) })
            {
                // The same form and restore size are used for both calls. False must leave it
                // Normal, true must make it Maximized, and both must keep the sizable border with
                // minimize and maximize boxes.
                ScreenModeSettings.Apply(workspace, false, new Size(960, 640));
                if (workspace.FormBorderStyle != FormBorderStyle.Sizable || !workspace.MaximizeBox
                    || !workspace.MinimizeBox || workspace.ShowIcon || workspace.WindowState != FormWindowState.Normal)
                {
                    throw new InvalidOperationException("Main workspace must keep standard resize/minimize/maximize chrome.");
                }
                ScreenModeSettings.Apply(workspace, true, new Size(960, 640));
                if (workspace.FormBorderStyle != FormBorderStyle.Sizable || !workspace.MaximizeBox
                    || !workspace.MinimizeBox || workspace.ShowIcon || workspace.WindowState != FormWindowState.Maximized)
                {
                    throw new InvalidOperationException("Full-screen preference must use the accessible maximized window state.");
                }
            }

            // The test writes the live preference, so the saved value is put back in the finally
            // block, even on failure.
            bool previousPreference = global::telvitia.Properties.Setings.Default.OpenScreensMaximized;
            try
            {
                // The active monitor is the one under the mouse cursor, and its working area
                // leaves out the taskbar.
                Rectangle availableArea = Screen.FromPoint(Cursor.Position).WorkingArea;
                using (var popup = new Form { Size = new Size(640, 420), MinimumSize = new Size(360, 300) })
                {
                    global::telvitia.Properties.Setings.Default.OpenScreensMaximized = false;
                    ScreenModeSettings.ApplyOpeningPreference(popup, null);
                    // Size is capped at the working area minus a 48-pixel margin and then raised
                    // to the form's minimum. Example: on a 1920×1040 area, the width is min(640,
                    // 1872) = 640 and the height min(420, 992) = 420. The left edge is (1920 −
                    // 640) / 2 = 640 and the top is (1040 − 420) / 2 = 310, both added to the
                    // area's origin.
                    int expectedWidth = Math.Min(640, Math.Max(1, availableArea.Width - 48));
                    int expectedHeight = Math.Min(420, Math.Max(1, availableArea.Height - 48));
                    int previewWidth = Math.Max(popup.MinimumSize.Width, expectedWidth);
                    int previewHeight = Math.Max(popup.MinimumSize.Height, expectedHeight);
                    // Math.Max(0, …) keeps the window from starting before the area's left or top
                    // edge when the minimum size is wider than the monitor.
                    int expectedLeft = availableArea.Left + Math.Max(0, (availableArea.Width - previewWidth) / 2);
                    int expectedTop = availableArea.Top + Math.Max(0, (availableArea.Height - previewHeight) / 2);
                    if (popup.WindowState != FormWindowState.Normal || popup.Width != previewWidth
                        || popup.Height != previewHeight || popup.Left != expectedLeft || popup.Top != expectedTop)
                    {
                        throw new InvalidOperationException("Default opening preference must center a resizable screen within the active monitor working area.");
                    }

                    global::telvitia.Properties.Setings.Default.OpenScreensMaximized = true;
                    // Applying the preference again to the same popup must switch it to Maximized.
                    // Only the state is checked here, not the bounds.
                    ScreenModeSettings.ApplyOpeningPreference(popup, null);
                    if (popup.WindowState != FormWindowState.Maximized)
                    {
                        throw new InvalidOperationException("Full opening preference must maximize the screen without covering the taskbar.");
                    }
                }
            }
            finally
            {
                global::telvitia.Properties.Setings.Default.OpenScreensMaximized = previousPreference;
            }

            // Continues with the same policy on shown forms, which also runs the workspace restore
            // check.
            VerifyOpeningPreferenceShownIntegration();

        }

        /// <summary>
        /// Verify the actually visible compact dialogs for every remembered opening
        /// mode and theme. Modal dialogs run on a native message pump and close
        /// automatically; no business action or database write is performed.
        /// </summary>
        private static void VerifyCompactOpeningMatrix()
        {
            // Two themes by two opening preferences by six dialogs gives 24 modal cases, and the
            // count is printed at the end. Both settings are restored in the finally block.
            bool previousMaximized = global::telvitia.Properties.Setings.Default.OpenScreensMaximized;
            string previousTheme = global::telvitia.Properties.Setings.Default.ThemeMode;
            int tested = 0;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                foreach (bool maximized in new[] { false, true })
                {
                    global::telvitia.Properties.Setings.Default.ThemeMode = theme;
                    global::telvitia.Properties.Setings.Default.OpenScreensMaximized = maximized;
                    using (var owner = new AccountingPeriodManagementForm(true))
                    {
                        owner.ShowInTaskbar = false;
                        // Opacity 0 keeps the owner invisible while it is still really shown.
                        // DoEvents lets its show and layout messages run before its bounds are
                        // captured.
                        owner.Opacity = 0;
                        owner.Show();
                        Application.DoEvents();
                        // Owner bounds and state are captured once and compared after every dialog
                        // closes, so a dialog that moves or resizes its owner is caught.
                        Rectangle ownerBounds = owner.Bounds;
                        FormWindowState ownerState = owner.WindowState;
                        // Indexes 0 to 4 pick one dialog each, and index 5 falls through to the
                        // notification form. The constructors' trailing true arguments are passed
                        // as given.
                        for (int dialogIndex = 0; dialogIndex < 6; dialogIndex++)
                        {
                            Form dialog;
                            bool observed = false;
                            string failure = null;
                            if (dialogIndex == 0)
                                dialog = new AccessibilitySettingsForm();
                            else if (dialogIndex == 1)
                                dialog = new ReportTemplateNameDialog(@"QA {0} تقرير", true);
                            else if (dialogIndex == 2)
                                dialog = new ReportColumnLayoutDialog(new[] { new DataGridViewTextBoxColumn { Name = "qa", HeaderText = "QA" } }, true);
                            else if (dialogIndex == 3)
                                dialog = new ReportPrintOptionsDialog(new PharmacyProfile(), true, null, true);
                            else if (dialogIndex == 4)
                                dialog = new UnsavedChangesDialog(true);
                            else
                                dialog = new AppNotificationForm("QA compact", "QA", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, true);

                            using (dialog)
                            {
                                // The size before showing is the dialog's own layout size. The
                                // check inside the handler allows it to grow by at most 4 pixels
                                // beyond this size or its minimum, whichever is larger.
                                Size normalSize = dialog.Size;
                                dialog.ShowInTaskbar = false;
                                dialog.Opacity = 0;
                                // The check is posted with BeginInvoke, so it runs on the modal
                                // message loop after the Shown handlers finish and before Close
                                // takes effect. Close then ends ShowDialog.
                                dialog.Shown += delegate
                                {
                                    // Inspect before any explicit Close() has animated
                                    // the window or retired it from the owner chain.
                                    dialog.BeginInvoke(new Action(delegate
                                    {
                                        observed = true;
                                        if (dialog.WindowState != FormWindowState.Normal)
                                            failure = "Compact dialog maximized: " + dialog.GetType().Name;
                                        // Example: normal size 400×300 with minimum 360×300 allows
                                        // at most 404 pixels wide and 304 high. A dialog that
                                        // opened maximized or stretched would exceed these limits.
                                        if (dialog.Width > Math.Max(normalSize.Width, dialog.MinimumSize.Width) + 4
                                            || dialog.Height > Math.Max(normalSize.Height, dialog.MinimumSize.Height) + 4)
                                            failure = "Compact dialog expanded beyond its own layout: " + dialog.GetType().Name;
                                        dialog.Close();
                                    }));
                                };
                                // ShowDialog blocks until the posted Close runs. The observed flag
                                // then proves that the check actually ran, not just that the
                                // dialog closed.
                                dialog.ShowDialog(owner);
                                Application.DoEvents();
                                if (!observed || failure != null)
                                    throw new InvalidOperationException(failure ?? "Compact dialog not observed.");
                                if (owner.WindowState != ownerState || owner.Bounds != ownerBounds)
                                    throw new InvalidOperationException("Closing compact dialog changed its owner's geometry: " + dialog.GetType().Name);
                                tested++;
                            }
                        }

                        // The owner is closed explicitly and the queue pumped, so the next theme
                        // and preference pass starts with no leftover window.
                        owner.Close();
                        Application.DoEvents();
                    }
                }
            }
            finally
            {
                global::telvitia.Properties.Setings.Default.OpenScreensMaximized = previousMaximized;
                global::telvitia.Properties.Setings.Default.ThemeMode = previousTheme;
            }

            Console.WriteLine("PASS compact opening matrix: " + tested + " modal cases; six real compact dialogs, both themes/preferences; owner geometry retained; no SQL or Save actions.");
        }

        /// <summary>
        /// Verify business/workspace windows in the real Forms.</summary>
        private static void VerifyBusinessOpeningMatrix()
        {
            // Two themes by two languages by two preferences by five screens gives 40 shown cases.
            // Both settings are restored in the finally block.
            bool previousMaximized = global::telvitia.Properties.Setings.Default.OpenScreensMaximized;
            string previousTheme = global::telvitia.Properties.Setings.Default.ThemeMode;
            int tested = 0;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                foreach (bool maximized in new[] { false, true })
                foreach (int screenIndex in new[] { 0, 1, 2, 3, 4 })
                {
                    global::telvitia.Properties.Setings.Default.ThemeMode = theme;
                    global::telvitia.Properties.Setings.Default.OpenScreensMaximized = maximized;
                    Form screen;
                    // Four screens take their language through ApplyPresentation after
                    // construction. CurrencySettingsForm takes it as a constructor argument.
                    if (screenIndex == 0)
                    {
                        var accounting = new AccountingPeriodManagementForm(true);
                        accounting.ApplyPresentation(english);
                        screen = accounting;
                    }
                    else if (screenIndex == 1)
                    {
                        var closeReadiness = new PeriodCloseReadinessForm(true);
                        closeReadiness.ApplyPresentation(english);
                        screen = closeReadiness;
                    }
                    else if (screenIndex == 2)
                    {
                        var ingredientManager = new ActiveIngredientManagementForm(true);
                        ingredientManager.ApplyPresentation(english);
                        screen = ingredientManager;
                    }
                    else if (screenIndex == 3)
                    {
                        var integrity = new InventoryIntegrityForm(true);
                        integrity.ApplyPresentation(english);
                        screen = integrity;
                    }
                    else
                    {
                        screen = new CurrencySettingsForm(true, english);
                    }
                    using (screen)
                    {
                        // Size and minimum are read before Show, because the opening policy may
                        // change the bounds on Show and the expected restore bounds come from
                        // these values.
                        Size normalSize = screen.Size;
                        Size normalMinimum = screen.MinimumSize;
                        screen.ShowInTaskbar = false;
                        screen.Opacity = 0;
                        screen.Show();
                        Application.DoEvents();
                        // The working area is taken from the monitor the screen actually opened
                        // on, not from the cursor.
                        Rectangle workingArea = Screen.FromControl(screen).WorkingArea;
                        if (screen.WindowState != (maximized ? FormWindowState.Maximized : FormWindowState.Normal))
                            throw new InvalidOperationException("Business opening preference ignored: " + screen.GetType().Name);
                        // A maximized screen is set back to Normal so that its restore bounds can
                        // be compared with the centered rectangle.
                        if (maximized)
                        {
                            screen.WindowState = FormWindowState.Normal;
                            Application.DoEvents();
                        }
                        // Example: a 1100×700 screen on a 1366×728 area gets width min(1100, 1318)
                        // = 1100 and height min(700, 680) = 680, each raised to the screen's
                        // minimum. It is placed at left (1366 − 1100) / 2 = 133 and top (728 −
                        // 680) / 2 = 24 from the area's origin.
                        int expectedWidth = Math.Max(normalMinimum.Width, Math.Min(normalSize.Width, Math.Max(1, workingArea.Width - 48)));
                        int expectedHeight = Math.Max(normalMinimum.Height, Math.Min(normalSize.Height, Math.Max(1, workingArea.Height - 48)));
                        Rectangle expected = new Rectangle(
                            workingArea.Left + Math.Max(0, (workingArea.Width - expectedWidth) / 2),
                            workingArea.Top + Math.Max(0, (workingArea.Height - expectedHeight) / 2),
                            expectedWidth, expectedHeight);
                        if (screen.Bounds != expected)
                            throw new InvalidOperationException("Business screen lost centered restore bounds: " + screen.GetType().Name + "; theme=" + theme + "; english=" + english + "; maximize=" + maximized + "; expected=" + expected + "; actual=" + screen.Bounds);
                        // The opening policy must not change the minimum size, remove the maximize
                        // box or fix the border.
                        if (screen.MinimumSize != normalMinimum || !screen.MaximizeBox || screen.FormBorderStyle != FormBorderStyle.Sizable)
                            throw new InvalidOperationException("Opening policy changed the screen's window contract.");
                        screen.Close();
                        Application.DoEvents();
                        tested++;
                    }
                }
            }
            finally
            {
                global::telvitia.Properties.Setings.Default.OpenScreensMaximized = previousMaximized;
                global::telvitia.Properties.Setings.Default.ThemeMode = previousTheme;
            }
            Console.WriteLine("PASS business opening matrix: " + tested + " cases; five real preview screens, centered/maximized/restore, both languages/themes; no SQL or persisted setting changes.");
        }

        /// <summary>Exercise the real shown-Form path in a compact owned host.</summary>
        private static void VerifyOpeningPreferenceShownIntegration()
        {
            // Covers four combinations: each preference value, with ApplyOpeningPreference called
            // either before the handle exists or only through the normal show path.
            bool previousPreference = global::telvitia.Properties.Setings.Default.OpenScreensMaximized;
            try
            {
                foreach (bool maximizeRequested in new[] { false, true })
                foreach (bool preApplyBeforeFirstShow in new[] { false, true })
                {
                    global::telvitia.Properties.Setings.Default.OpenScreensMaximized = maximizeRequested;
                    Rectangle availableArea = Screen.FromPoint(Cursor.Position).WorkingArea;
                    // The fixture starts at a manual position 24 pixels inside the area, so it
                    // passes the centering checks only if the policy actually moved it.
                    using (var owner = new Form
                    {
                        StartPosition = FormStartPosition.Manual,
                        Location = new Point(availableArea.Left + 24, availableArea.Top + 24),
                        Size = new Size(640, 420),
                        MinimumSize = new Size(360, 300),
                        ShowInTaskbar = false,
                        Opacity = 0
                    })
                    {
                        UiTheme.Apply(owner);
                        if (preApplyBeforeFirstShow)
                            ScreenModeSettings.ApplyOpeningPreference(owner, null);
                        // Reading Handle creates the native window without showing it, so the
                        // geometry can be checked before the form becomes visible.
                        _ = owner.Handle;
                        Application.DoEvents();
                        // Theming or the opening preference must leave Opacity at 0. A fade
                        // animation would make the fixture visible.
                        if (owner.Opacity != 0)
                            throw new InvalidOperationException("Owned opening fixtures must remain invisible and must not start a fade animation.");
                        int intrinsicWidth = Math.Max(owner.MinimumSize.Width, Math.Min(640, Math.Max(1, availableArea.Width - 48)));
                        int intrinsicHeight = Math.Max(owner.MinimumSize.Height, Math.Min(420, Math.Max(1, availableArea.Height - 48)));
                        // Before Show, a form that is not maximized must already have centered
                        // bounds. A form that is already maximized skips this check, and its
                        // restore bounds are checked after Show.
                        if (owner.WindowState != FormWindowState.Maximized
                            && (owner.Width != intrinsicWidth || owner.Height != intrinsicHeight
                                || owner.Left != availableArea.Left + Math.Max(0, (availableArea.Width - intrinsicWidth) / 2)
                                || owner.Top != availableArea.Top + Math.Max(0, (availableArea.Height - intrinsicHeight) / 2)))
                        {
                            throw new InvalidOperationException("Opening geometry was not centered before the business form became visible; maximize=" + maximizeRequested + "; preapply=" + preApplyBeforeFirstShow + "; state=" + owner.WindowState + "; bounds=" + owner.Bounds + "; area=" + availableArea + ".");
                        }

                        owner.Show();
                        Application.DoEvents();
                        // Pass 0 checks the state left by Show. Pass 1 applies the preference
                        // again to the shown form and must give the same result, so repeated
                        // application is checked.
                        for (int application = 0; application < 2; application++)
                        {
                            if (application > 0)
                            {
                                ScreenModeSettings.ApplyOpeningPreference(owner, null);
                                Application.DoEvents();
                            }
                            // With the full preference the form must be maximized after Show. It
                            // is then restored to Normal so the centered restore bounds can be
                            // compared.
                            if (maximizeRequested)
                            {
                                if (owner.WindowState != FormWindowState.Maximized)
                                    throw new InvalidOperationException("UiTheme did not apply the full-screen opening preference when the business form was shown.");
                                owner.WindowState = FormWindowState.Normal;
                                Application.DoEvents();
                            }
                            int expectedWidth = Math.Max(owner.MinimumSize.Width, Math.Min(640, Math.Max(1, availableArea.Width - 48)));
                            int expectedHeight = Math.Max(owner.MinimumSize.Height, Math.Min(420, Math.Max(1, availableArea.Height - 48)));
                            int expectedLeft = availableArea.Left + Math.Max(0, (availableArea.Width - expectedWidth) / 2);
                            int expectedTop = availableArea.Top + Math.Max(0, (availableArea.Height - expectedHeight) / 2);
                            if (owner.WindowState != FormWindowState.Normal || owner.Width != expectedWidth || owner.Height != expectedHeight
                                || owner.Left != expectedLeft || owner.Top != expectedTop)
                            {
                                throw new InvalidOperationException("Opening preference lost centered normal/restore bounds: maximize=" + maximizeRequested + "; preapply=" + preApplyBeforeFirstShow + "; application=" + application + "; actual=" + owner.Bounds + "; expected=" + new Rectangle(expectedLeft, expectedTop, expectedWidth, expectedHeight) + ".");
                            }
                        }
                        owner.Close();
                        Application.DoEvents();
                    }
                }

                // Runs inside the try block, so the preference is restored even if the workspace
                // check throws.
                VerifyWorkspaceRestoreShownIntegration();
            }
            finally
            {
                global::telvitia.Properties.Setings.Default.OpenScreensMaximized = previousPreference;
            }
        }

        /// <summary>
        /// Exercise the real main-workspace Form restore path. This close/reopen
        /// branch intentionally bypasses Form2's full construction, login, and
        /// database-settings side effects while retaining the production window
        /// chrome and active-monitor policy.
        /// </summary>
        private static void VerifyWorkspaceRestoreShownIntegration()
        {
            // Uses a plain form sized like the workspace so that ScreenModeSettings.Apply can be
            // checked on a shown window, with two cycles for each preference value.
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Size restoreSize = new Size(640, 420);
            using (var workspace = new Form
            {
                StartPosition = FormStartPosition.Manual,
                Location = new Point(area.Left + 24, area.Top + 24),
                Size = restoreSize,
                MinimumSize = new Size(360, 300),
                ShowInTaskbar = false,
                Opacity = 0
            })
            {
                workspace.Show();
                Application.DoEvents();
                foreach (bool preference in new[] { false, true })
                for (int restoreCycle = 0; restoreCycle < 2; restoreCycle++)
                {
                    // Passing restoreSize supplies the normal size that Apply restores to. Running
                    // each preference twice catches drift from repeated application.
                    ScreenModeSettings.Apply(workspace, preference, restoreSize);
                    Application.DoEvents();
                    if (preference)
                    {
                        if (workspace.WindowState != FormWindowState.Maximized)
                            throw new InvalidOperationException("Main workspace did not maximize.");
                        workspace.WindowState = FormWindowState.Normal;
                        Application.DoEvents();
                    }
                    // The width floor is 360 and the height floor is 420. Example on a 1920×1040
                    // area: width min(640, 1872) = 640, height min(420, 992) = 420, left edge
                    // (1920 − 640) / 2 = 640 and top (1040 − 420) / 2 = 310.
                    int expectedWidth = Math.Min(restoreSize.Width, Math.Max(360, area.Width - 48));
                    int expectedHeight = Math.Min(restoreSize.Height, Math.Max(420, area.Height - 48));
                    Rectangle expected = new Rectangle(
                        area.Left + Math.Max(0, (area.Width - expectedWidth) / 2),
                        area.Top + Math.Max(0, (area.Height - expectedHeight) / 2),
                        expectedWidth,
                        expectedHeight);
                    if (workspace.WindowState != FormWindowState.Normal || workspace.Bounds != expected)
                        throw new InvalidOperationException("Main workspace lost normal restore bounds: actual=" + workspace.Bounds + "; expected=" + expected + ".");
                }
                workspace.Close();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Apply the complete runtime theme to themable dialogs constructed after
        /// application startup.
        /// </summary>
        private static void VerifyThemeCoverage()
        {
            // The theme is forced to Dark, three secondary forms are built without showing them,
            // and their surfaces are checked against the dark palette. The theme setting is
            // restored in the finally block.
            string previous = global::telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                global::telvitia.Properties.Setings.Default.ThemeMode = "Dark";
                // Construct several secondary UI styles in their real pre-Show phase.
                using (var backup = new BootstrapManagerForm())
                using (var permissions = new EmployeeOperationPermissionsForm("1", "Preview"))
                using (var saudiSettings = new SaudiCommercialSettingsForm())
                {
                    // A white back color on any of the three forms means its constructor did not
                    // use the active palette.
                    if (backup.BackColor == Color.White || permissions.BackColor == Color.White
                        || saudiSettings.BackColor == Color.White)
                        throw new InvalidOperationException("A settings/security dialog bypasses the dark theme palette.");
                    var features = Require<DataGridView>(saudiSettings, "saudiFeaturesGrid");
                    // The features grid background must equal UiTheme.Surface exactly, compared
                    // while the dark mode is set.
                    if (features.BackgroundColor != UiTheme.Surface)
                        throw new InvalidOperationException("Saudi settings grid bypasses the active theme palette.");
                }
            }
            finally
            {
                global::telvitia.Properties.Setings.Default.ThemeMode = previous;
                // After the setting is restored, UiTheme is applied once to a throwaway form, so
                // theming runs again under the previous mode before later checks.
                using (var restore = new Form()) UiTheme.Apply(restore);
            }
        }

        /// <summary>Apply the shared modern action and surface radius policy.</summary>
        private static void VerifyRoundedShapePolicy()
        {
            // The top-left pixel (0, 0) must fall outside the region, which shows that a rounded
            // corner was cut on both the button and the card.
            using (var button = new Button { Size = new Size(140, 40) })
            using (var card = new Panel { Size = new Size(320, 160) })
            {
                WinFormsShapeAdapter.ApplyAction(button);
                WinFormsShapeAdapter.ApplyCard(card);
                if (button.Region == null || card.Region == null
                    || button.Region.IsVisible(0, 0) || card.Region.IsVisible(0, 0))
                    throw new InvalidOperationException("Rounded action/card policy was not applied.");
                // Changing the height from 40 to 52 must leave a non-null region that still
                // excludes the corner pixel.
                button.Height = 52;
                if (button.Region == null || button.Region.IsVisible(0, 0))
                    throw new InvalidOperationException("Rounded action radius was not refreshed after resize.");
            }
        }
    }
}
