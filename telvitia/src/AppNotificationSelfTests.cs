/*
 * Runs a console-reported self-test suite for the application's themed notification dialogs and
 * related editor prompts, driving real WinForms windows parked off-screen and invisible. Run calls
 * each Verify method in a fixed order, counting every Assert call in a shared static counter, and
 * restores the theme and maximize settings it changes. Checks that need to answer a blocking
 * prompt start a 10 ms timer first; the timer looks through Application.OpenForms for the dialog,
 * inspects it, clicks an action and stops itself. If nothing appears within 200 ticks (about two
 * seconds), it closes the active form so the blocking call can return. Any failed check throws
 * InvalidOperationException, which Run logs to standard error and rethrows.
 */
using telvitia.Properties;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Button = AntdUI.Button;
using Select = AntdUI.Select;
using Timer = System.Windows.Forms.Timer;

namespace telvitia
{
    /// <summary>
    /// Holds no per-run state except the assertion counter, so its methods are meant to be called
    /// from the UI thread through Run, one at a time.
    /// </summary>
    internal static class AppNotificationSelfTests
    {
        /// <summary>
        /// Incremented by every Assert call and reported in Run's final PASS line; Run resets it so
        /// repeated runs report only their own count.
        /// </summary>
        private static int assertions;

        /// <summary>
        /// Runs all notification checks in sequence and stops at the first failure, printing BEGIN
        /// markers so a failing section can be found in the console output.
        /// </summary>
        internal static void Run()
        {
            assertions = 0;
            // Several checks overwrite the persisted theme setting, so the user's values are
            // captured here and put back in the finally block even when a check throws.
            string originalTheme = Setings.Default.ThemeMode;
            bool originalMaximized = Setings.Default.OpenScreensMaximized;
            try
            {
                Console.WriteLine("BEGIN notification button results");
                // The button-result check runs first because later helpers rely on the
                // notificationXxx button naming it confirms.
                VerifyButtonResultsAndDismissal();
                Console.WriteLine("BEGIN notification owner language");
                VerifyReportContainerAccessibility();
                VerifyReportValidationOwnerLanguage();
                VerifyReadinessAccessibility();
                // This readiness layout check lives in another self-test class but is sequenced
                // here, between the readiness accessibility and owner-language checks.
                ResponsiveLayoutSelfTests.VerifyPeriodReadinessPresentation();
                Console.WriteLine("PASS focused readiness field/header/footer/detail layout checks; no SQL.");
                VerifyReadinessOwnerLanguage();
                // The owner-language check has no theme loop of its own, so it runs once under
                // each theme here.
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = theme;
                    VerifyDefaultOwnerLanguage();
                }
                Console.WriteLine("BEGIN notification delete default");
                VerifyDeleteConfirmationDefaultsToNo();
                Console.WriteLine("BEGIN notification theme, direction and long text");
                VerifyThemeDirectionAndLongMessage();
                VerifySupportCodeRecognition();
                Console.WriteLine("BEGIN notification copy");
                VerifyCopyDetailsWithoutClipboardSideEffects();
                VerifyNotificationActionSizing();
                VerifyCancellationValidationLanguage();
                Console.WriteLine("BEGIN notification disposed owner");
                VerifyDisposedOwnerDismissal();
                VerifyDisposedChildOwnerDismissal();
                VerifyLiveChildOwnerAndClosingResult();
                VerifyOperationFailureGuidance();
                Console.WriteLine("BEGIN unsaved changes owner lifetime and choices");
                VerifyUnsavedChangesOwnerLifetime();
                VerifyUnsavedChangesChoices();
            }
            catch (Exception ex)
            {
                // The full exception, including its stack and any inner callback failure, is
                // written to standard error before being rethrown, so a console host sees both the
                // log line and the failure.
                Console.Error.WriteLine("App notification verification failed: " + ex);
                throw;
            }
            finally
            {
                // Restoring inside finally means a failed run still leaves the theme and maximize
                // settings as they were before the tests.
                Setings.Default.ThemeMode = originalTheme;
                Setings.Default.OpenScreensMaximized = originalMaximized;
            }
            // This line is reached only when every check passed; the count lets a reader see that
            // the expected number of assertions actually ran.
            Console.WriteLine("PASS app notifications: result buttons, safe dismissal, delete default, theme/direction, long text, copy, owner lifetime and unsaved changes; assertions=" + assertions + ".");
        }

        /// <summary>
        /// Checks every MessageBoxButtons set: each visible action must return its own
        /// DialogResult, closing the window must return the dismiss result that
        /// AppNotifications.DismissResult reports, and Escape on Yes/No must choose No.
        /// </summary>
        private static void VerifyButtonResultsAndDismissal()
        {
            // Each row pairs a button set with its results in button order. DefaultFor uses that
            // order to turn a result into Button1, Button2 or Button3.
            foreach (var row in new[]
            {
                new { Buttons = MessageBoxButtons.OK, Results = new[] { DialogResult.OK } },
                new { Buttons = MessageBoxButtons.OKCancel, Results = new[] { DialogResult.OK, DialogResult.Cancel } },
                new { Buttons = MessageBoxButtons.YesNo, Results = new[] { DialogResult.Yes, DialogResult.No } },
                new { Buttons = MessageBoxButtons.YesNoCancel, Results = new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel } },
                new { Buttons = MessageBoxButtons.RetryCancel, Results = new[] { DialogResult.Retry, DialogResult.Cancel } },
                new { Buttons = MessageBoxButtons.AbortRetryIgnore, Results = new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore } }
            })
            {
                // The expected dismiss value comes from the production helper, not from a
                // hard-coded table, so the test checks that closing the form and that helper
                // agree.
                DialogResult dismiss = AppNotifications.DismissResult(row.Buttons);
                foreach (DialogResult expected in row.Results)
                {
                    // The clicked action is also made the default button, so each result is tested
                    // while it is the focused default. For example, expecting Cancel in OKCancel
                    // selects Button2.
                    DialogResult actual = Show(CreateDialog(
                        "رسالة اختبار", "اختبار الإشعار", row.Buttons,
                        MessageBoxIcon.Information,
                        DefaultFor(row.Results, expected), false), delegate(AppNotificationForm shown)
                    {
                        // The lookup name is built from the enum name, for example
                        // "notificationRetry". Find throws unless exactly one control of that name
                        // exists.
                        Find<Button>(shown, "notification" + expected).PerformClick();
                    });
                    Assert(actual == expected, row.Buttons + " action " + expected + " returned " + actual + ".");
                }

                // Closing through Form.Close with no button pressed must report the same value as
                // the dismiss helper, so a user who closes the window never gets a positive action
                // by accident.
                DialogResult closed = Show(CreateDialog("رسالة اختبار", "اختبار الإغلاق", row.Buttons,
                    MessageBoxIcon.Warning, DefaultFor(row.Results, row.Results[0]), false),
                    delegate(AppNotificationForm shown) { shown.Close(); });
                Assert(closed == dismiss, row.Buttons + " window close must dismiss as " + dismiss + ", got " + closed + ".");
            }

            // Button2 is No in YesNo, so the default is already the safe choice. The assertions
            // then check that CancelButton, which Escape triggers, also points at No.
            Assert(Show(CreateDialog("رسالة اختبار", "اختبار Escape", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, false),
                delegate(AppNotificationForm shown)
                {
                    Assert(shown.CancelButton != null && ((Control)shown.CancelButton).Name == "notificationNo",
                        "Escape/cancel must map to the safe No action for a Yes/No confirmation.");
                    shown.CancelButton.PerformClick();
                }) == DialogResult.No, "Escape/cancel selected Yes in a delete-style confirmation.");
        }

        /// <summary>
        /// Yields every control under parent depth-first, each parent before its own children,
        /// without including parent itself. Enumeration is lazy, so controls added during iteration
        /// may or may not be seen.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control nested in Descendants(child)) yield return nested;
            }
        }

        /// <summary>
        /// Builds the three report editors with raw user values set, then switches language back
        /// and forth. Each named layout container must get the right accessible name in the current
        /// language, and the user's values must survive every switch.
        /// </summary>
        private static void VerifyReportContainerAccessibility()
        {
            foreach (string theme in new[] { "Light", "Dark" })
            {
                Setings.Default.ThemeMode = theme;
                // The sample text contains "{0}" on purpose, so any string.Format applied to user
                // input while relabelling would change it and fail the later comparison.
                using (var template = new ReportTemplateNameDialog("QA {0} حفظ", false))
                using (var columns = new ReportColumnLayoutDialog(new[]
                {
                    new DataGridViewTextBoxColumn { Name = "qa", HeaderText = "QA {0}" }
                }, false))
                using (var print = new ReportPrintOptionsDialog(new PharmacyProfile(), true, null, false, false))
                {
                    // Single() fails loudly if the named control is missing or duplicated, which
                    // keeps the retention checks below from silently testing the wrong control.
                    var nativeTemplate = template.Controls.Find("reportTemplateName", true).OfType<TextBox>().Single();
                    nativeTemplate.Text = "QA {0} حفظ";
                    var nativeColumns = columns.Controls.Find("reportColumns", true).OfType<CheckedListBox>().Single();
                    // Unchecking the only column and picking orientation index 2 give non-default
                    // states that a rebuild on language change would reset, so they can be
                    // detected.
                    nativeColumns.SetItemChecked(0, false);
                    var nativeOrientation = print.Controls.Find("reportPrintOrientation", true).OfType<Select>().Single();
                    nativeOrientation.SelectedIndex = 2;

                    // The sequence Arabic, English, Arabic, English checks that switching is
                    // repeatable and does not pile up or lose text over more than one round.
                    foreach (bool english in new[] { false, true, false, true })
                    {
                        template.ApplyPresentation(english);
                        columns.ApplyPresentation(english);
                        print.ApplyPresentation(english);
                        foreach (Form dialog in new Form[] { template, columns, print })
                        {
                            // Only the thirteen named containers are checked. Other controls
                            // inside the dialogs are skipped by this filter.
                            foreach (Control container in Descendants(dialog).Where(c => new[]
                            {
                                "reportTemplateHeader", "reportTemplateBody", "reportTemplateNameFrame", "reportTemplateActions",
                                "reportColumnsHeader", "reportColumnsBody", "reportColumnMoveActions", "reportColumnActions",
                                "reportPrintHeader", "reportPrintBody", "reportPrintSelectors", "reportPrintIdentity", "reportPrintFooter"
                            }.Contains(c.Name)))
                            {
                                // The expected Arabic name is chosen by prefix and then by exact
                                // name. reportTemplateHeader and reportTemplateActions have their
                                // own names, and reportTemplateBody and reportTemplateNameFrame
                                // share the third. The "reportColumn" prefix also matches
                                // "reportColumnsHeader". Any reportPrint name other than Identity,
                                // Selectors and Footer, such as reportPrintHeader or
                                // reportPrintBody, falls to the last branch.
                                string arabic = container.Name.StartsWith("reportTemplate") ?
                                    (container.Name == "reportTemplateHeader" ? "حفظ قالب التقرير" :
                                     container.Name == "reportTemplateActions" ? "إجراءات التقرير" : "اسم قالب التقرير") :
                                    container.Name.StartsWith("reportColumn") ?
                                    (container.Name == "reportColumnsHeader" ? "تخصيص أعمدة التقرير" :
                                     container.Name == "reportColumnActions" ? "إجراءات التقرير" : "ترتيب الأعمدة الظاهرة") :
                                    (container.Name == "reportPrintIdentity" ? "بيانات المنشأة في الترويسة" :
                                     container.Name == "reportPrintSelectors" ? "اتجاه الصفحة وكثافة الصفوف" :
                                     container.Name == "reportPrintFooter" ? "إجراءات التقرير" : "خيارات طباعة التقرير");
                                // The English expectation is produced by the catalog's own
                                // Translate call on the Arabic text, so this checks that the
                                // translation is applied and not the wording of each English
                                // string.
                                Assert(container.AccessibleName == (english ? UiLanguageCatalog.Translate(arabic) : arabic),
                                    "Report container accessibility must describe its purpose in the current language: " + container.Name);
                            }
                        }
                        // The retention checks run after every language switch, not only at the
                        // end, so a reset followed by a later restore would still be caught.
                        Assert(nativeTemplate.Text == "QA {0} حفظ" && nativeColumns.CheckedIndices.Count == 0 &&
                            nativeColumns.Items[0].ToString() == "QA {0}", "Relabeling containers must retain raw input and column choice.");
                        Assert(nativeOrientation.SelectedIndex == 2, "Relabeling print containers must retain orientation choice.");
                    }
                }
            }
        }

        /// <summary>
        /// For every theme, language and editor (template name or column layout), submits invalid
        /// input. The validation notification must use the editor's language for direction and OK
        /// text, show the expected message with the editor's title, and leave the editor open.
        /// </summary>
        private static void VerifyReportValidationOwnerLanguage()
        {
            foreach (string theme in new[] { "Light", "Dark" })
            {
                foreach (bool english in new[] { false, true })
                {
                    foreach (bool template in new[] { false, true })
                    {
                        Setings.Default.ThemeMode = theme;
                        // The editor is built with the language under test. The English flag
                        // belongs to this form only, and the last assertion checks that global
                        // English stays unavailable.
                        Form owner = template ? (Form)new ReportTemplateNameDialog("QA {0} حفظ", english)
                            : new ReportColumnLayoutDialog(new[]
                            {
                                new DataGridViewTextBoxColumn { Name = "qa", HeaderText = "QA {0}" }
                            }, english);
                        using (owner)
                        using (var timer = new Timer { Interval = 10 })
                        {
                            // The owner is shown hidden and off-screen because the notification is
                            // looked up through Application.OpenForms and needs a real, shown
                            // owner window.
                            owner.ShowInTaskbar = false;
                            owner.Opacity = 0;
                            owner.StartPosition = FormStartPosition.Manual;
                            owner.Location = new Point(-20000, -20000);
                            owner.Show();
                            Application.DoEvents();
                            // The column editor becomes invalid only when no column stays checked,
                            // so every item is unchecked. The template editor is left with the
                            // state it was built with.
                            if (!template)
                            {
                                CheckedListBox columns = owner.Controls.Find("reportColumns", true).OfType<CheckedListBox>().Single();
                                for (int item = 0; item < columns.Items.Count; item++) columns.SetItemChecked(item, false);
                            }
                            bool found = false;
                            string failure = null;
                            int ticks = 0;
                            // Runs inside the message loop that keeps going while the save or
                            // apply click waits on its notification. It records the first problem
                            // in failure and always answers the notification so the click can
                            // return.
                            timer.Tick += delegate
                            {
                                AppNotificationForm notification = Application.OpenForms.OfType<AppNotificationForm>().FirstOrDefault();
                                if (notification != null)
                                {
                                    timer.Stop();
                                    found = true;
                                    Button ok = notification.Controls.Find("notificationOK", true).OfType<Button>().SingleOrDefault();
                                    // Arabic presentation is expected to be right-to-left and
                                    // English left-to-right, and the OK caption must match the
                                    // same language.
                                    if (notification.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes) ||
                                        ok == null || ok.Text != (english ? "OK" : "موافق"))
                                        failure = "Report validation notification buttons/direction must match owner language.";
                                    string expected = template
                                        ? (english ? "Enter a template name." : "أدخل اسمًا للقالب.")
                                        : (english ? "At least one column must remain visible." : "يجب إظهار عمود واحد على الأقل.");
                                    Control message = notification.Controls.Find("notificationMessage", true).Single();
                                    if (message.Text != expected || notification.Text != owner.Text)
                                        failure = "Report validation message or title changed.";
                                    // If the OK button is missing, the notification is closed
                                    // directly so the blocked click does not hang the run.
                                    if (ok != null) ok.PerformClick(); else notification.Close();
                                    return;
                                }
                                // With a 10 ms interval, 200 ticks give the notification about two
                                // seconds to appear before the check gives up and closes the
                                // active form.
                                if (++ticks > 200)
                                {
                                    timer.Stop();
                                    failure = "Report validation notification not observed.";
                                    Form.ActiveForm?.Close();
                                }
                            };
                            timer.Start();
                            // This click blocks until the timer answers the notification, which is
                            // why the timer is started just before it and stopped right after.
                            owner.Controls.Find(template ? "saveReportTemplate" : "applyReportColumns", true)
                                .OfType<Button>().Single().PerformClick();
                            timer.Stop();
                            Assert(found && failure == null, failure ?? "Report validation not observed.");
                            // A rejected submit must not close the editor or set its DialogResult
                            // to OK.
                            Assert(!owner.IsDisposed && owner.DialogResult != DialogResult.OK,
                                "Invalid report input must keep its editor open.");
                            Assert(!UiLanguageSettings.IsEnglishAvailable, "Report validation must not enable global English.");
                            owner.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks that the readiness form's four layout containers keep fixed, localized accessible
        /// names in both languages, and that the status element's accessible name always matches
        /// its visible text, before and after a refresh.
        /// </summary>
        private static void VerifyReadinessAccessibility()
        {
            foreach (string theme in new[] { "Light", "Dark" })
            {
                Setings.Default.ThemeMode = theme;
                using (var form = new PeriodCloseReadinessForm(true))
                {
                    foreach (bool english in new[] { false, true, false, true })
                    {
                        form.ApplyPresentation(english);
                        // Kept in a delegate so the same checks run before and after the refresh.
                        // The refresh can change the status text, and the container names must not
                        // change with it.
                        Action verify = delegate
                        {
                            foreach (string[] expected in new[]
                            {
                                new [] { "periodReadinessHeader", "Period-close readiness", "جاهزية إقفال الفترة" },
                                new [] { "periodReadinessFilters", "Readiness date range", "نطاق تاريخ فحص الجاهزية" },
                                new [] { "periodReadinessActions", "Readiness check actions", "إجراءات فحص الجاهزية" },
                                new [] { "periodReadinessGridCard", "Period-close readiness results", "نتائج فحص جاهزية الإقفال" }
                            })
                            {
                                // Index 1 of each row holds the English name and index 2 the
                                // Arabic one, chosen by the current english flag.
                                Assert(form.Controls.Find(expected[0], true).Single().AccessibleName == expected[english ? 1 : 2],
                                    "Readiness container must keep a meaningful localized name independent of status: " + expected[0]);
                            }
                            Control status = form.Controls.Find("periodReadinessStatus", true).Single();
                            // An empty status would pass the equality check on its own, so a
                            // non-empty status is required as well.
                            Assert(status.AccessibleName == status.Text && !string.IsNullOrEmpty(status.Text),
                                "Readiness status must expose its actual current message.");
                        };
                        verify();
                        // The refresh runs in the shown language. The second verify call then
                        // checks that changing status text did not leak into the container names.
                        form.Controls.Find("refreshPeriodReadiness", true).OfType<Button>().Single().PerformClick();
                        verify();
                        Assert(!UiLanguageSettings.IsEnglishAvailable, "Accessibility must not enable incomplete English.");
                    }
                }
            }
        }

        /// <summary>
        /// Opens the readiness child from the accounting-period screen in each theme and language.
        /// The child must take its owner's language for its title, for notification direction and
        /// for controls added to it later.
        /// </summary>
        private static void VerifyReadinessOwnerLanguage()
        {
            foreach (string theme in new[] { "Light", "Dark" })
            {
                foreach (bool english in new[] { false, true })
                {
                    Setings.Default.ThemeMode = theme;
                    using (var owner = new AccountingPeriodManagementForm(true))
                    using (var timer = new Timer { Interval = 10 })
                    {
                        // The language is applied before Show, so the child opened by the button
                        // click can only get the language from this owner.
                        owner.ApplyPresentation(english);
                        owner.StartPosition = FormStartPosition.Manual;
                        owner.Location = new Point(-20000, -20000);
                        owner.ShowInTaskbar = false;
                        owner.Opacity = 0;
                        // Turning off the maximize box keeps this hidden test window from being
                        // maximized by the OpenScreensMaximized preference that Run saves and
                        // restores.
                        owner.MaximizeBox = false;
                        owner.Show();
                        Application.DoEvents();
                        bool observed = false;
                        string failure = null;
                        int ticks = 0;
                        timer.Tick += delegate
                        {
                            // The readiness window is found by type among open forms, so another
                            // open readiness form would make this check pick up the wrong window.
                            PeriodCloseReadinessForm readiness = Application.OpenForms.OfType<PeriodCloseReadinessForm>().FirstOrDefault();
                            if (readiness != null)
                            {
                                timer.Stop();
                                observed = true;
                                if (readiness.Text != (english ? "Period-close readiness" : "جاهزية إقفال الفترة"))
                                    failure = "Readiness child must inherit its accounting period owner's language.";
                                // ResolvePresentationDirection returns true for English. It is
                                // compared directly with the english flag under test.
                                if (AppNotifications.ResolvePresentationDirection(readiness) != english)
                                    failure = "Readiness notification must inherit the explicit child language.";
                                // A label added after the window opened checks that a child
                                // control gets its language from the form it sits on and not only
                                // from settings made when the form was built.
                                Label child = new Label();
                                readiness.Controls.Add(child);
                                if (AppNotifications.ResolvePresentationDirection(child) != english)
                                    failure = "Readiness child controls must preserve notification language.";
                                // Closing the readiness window ends the blocking click below. The
                                // added label goes away with the form's controls.
                                readiness.Close();
                                return;
                            }
                            if (++ticks > 200)
                            {
                                timer.Stop();
                                failure = "Readiness dialog did not open.";
                                owner.Close();
                            }
                        };
                        timer.Start();
                        // The click blocks while the readiness window is open, so the timer must
                        // already be running.
                        owner.Controls.Find("checkPeriodReadiness", true).OfType<Button>().Single().PerformClick();
                        timer.Stop();
                        Assert(observed && failure == null, failure ?? "Readiness dialog not observed.");
                        Assert(!UiLanguageSettings.IsEnglishAvailable, "Readiness presentation must not enable global English.");
                        owner.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Checks six commerce and settings owners in both languages. Their delete confirmation
        /// must follow the owner's language and still default to No. It then checks fallback cases:
        /// a plain LTR form, a control hosted on an English owner, and a receipt form switched
        /// between languages.
        /// </summary>
        private static void VerifyDefaultOwnerLanguage()
        {
            foreach (bool english in new[] { false, true })
            {
                // Each owner is created in the foreach header and released by the using after its
                // check. None of them is shown, so this also checks that an owner that was never
                // shown still works.
                foreach (Form owner in new Form[] { new BillingUiAutomationPreview(english), new PurchasesUiAutomationPreview(english),
                    new CurrencySettingsForm(true, english), new TaxSettingsForm(true, english), new SaudiCommercialSettingsForm(true, english), new DatabaseSettingsForm(true, english) })
                using (owner)
                using (var timer = new Timer { Interval = 10 })
                {
                    bool found = false;
                    string failure = null;
                    int ticks = 0;
                    timer.Tick += delegate
                    {
                        ticks++;
                        var candidate = Application.OpenForms.OfType<AppNotificationForm>().FirstOrDefault();
                        if (candidate != null)
                        {
                            timer.Stop();
                            found = true;
                            if (candidate.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes))
                                failure = "Default notification language did not follow its explicit commerce owner.";
                            // The No button is checked here because in a delete confirmation it is
                            // both the safe answer and the default. Its caption shows which
                            // language was used.
                            Button confirm = candidate.Controls.Find("notificationNo", true).OfType<Button>().FirstOrDefault();
                            if (confirm == null || confirm.Text != (english ? "No" : "لا"))
                                failure = "Default confirmation action language differs from its owner: " + owner.GetType().Name +
                                    "/english=" + english + "/actual=" + (confirm != null ? confirm.Text : null);
                            // The test fails if the language choice moves the Enter default away
                            // from No.
                            if (candidate.AcceptButton == null || ((Control)candidate.AcceptButton).Name != "notificationNo")
                                failure = "Owner language changed the safe delete default.";
                            // Clicking No, or closing the window if No is missing, makes
                            // ConfirmDelete return without approval, which the assertion after the
                            // call depends on.
                            if (confirm != null) confirm.PerformClick(); else candidate.Close();
                        }
                        else if (ticks >= 200)
                        {
                            timer.Stop();
                            failure = "No owned notification was created.";
                            Form.ActiveForm?.Close();
                        }
                    };
                    timer.Start();
                    // Checks that the owner's explicit language is detected even before any
                    // notification is shown.
                    Assert(AppNotifications.ResolvePresentationDirection(owner) == english,
                        "Explicit settings/commerce owner language must be resolved: " + owner.GetType().Name);
                    // The message includes "{0}" and Arabic text to check that raw text passes
                    // through unchanged. The return value must be false because the timer always
                    // answers No.
                    bool approved = AppNotifications.ConfirmDelete(owner, "QA raw {0} / حفظ", "QA owner language");
                    timer.Stop();
                    Assert(found && failure == null, failure ?? "Owned notification was not observed.");
                    Assert(!approved, "Language selection must not approve deletion.");
                }
            }

            // A form whose only sign of language is RightToLeft.No must not be treated as English.
            // Direction alone does not choose the notification language.
            Form generic = new Form { RightToLeft = RightToLeft.No };
            using (generic)
            {
                Assert(!AppNotifications.ResolvePresentationDirection(generic),
                    "A generic LTR form must not bypass the global language setting.");
                Assert(AppNotifications.DefaultCaption(generic) == "نظام إدارة الصيدليات",
                    "Generic notifications must keep the current default caption language.");
            }
            // A label that is not itself a form must take its language from the English form that
            // hosts it.
            using (BillingUiAutomationPreview english = new BillingUiAutomationPreview(true))
            {
                Label child = new Label();
                english.Controls.Add(child);
                Assert(AppNotifications.ResolvePresentationDirection(child),
                    "A child owner must resolve its screen presentation.");
                Assert(AppNotifications.DefaultCaption(english) == "Pharmacy management",
                    "Default title must follow the explicit owner language.");
            }
            using (ReceiptVoucherForm receipt = new ReceiptVoucherForm("Receipt", true))
            {
                // The receipt form is switched both ways on one instance, so the language must be
                // worked out on each call and not fixed from the first call.
                receipt.ApplyReceiptCurrencyPresentation(true);
                Assert(AppNotifications.ResolvePresentationDirection(receipt), "Receipt notification must follow explicit English presentation.");
                receipt.ApplyReceiptCurrencyPresentation(false);
                Assert(!AppNotifications.ResolvePresentationDirection(receipt), "Receipt notification must follow explicit Arabic presentation.");
            }
            // Both the availability flag and the active flag are checked, so no owner-level
            // language call switched the whole application to English.
            Assert(!UiLanguageSettings.IsEnglishAvailable && !UiLanguageCatalog.IsEnglishActive,
                "Owner presentation must not enable the incomplete global English option.");
        }

        /// <summary>
        /// Opens the shared delete confirmation on a plain owner and checks that Enter and Escape
        /// both map to No, and that answering with the default is not taken as approval.
        /// </summary>
        private static void VerifyDeleteConfirmationDefaultsToNo()
        {
            using (Form owner = CreateOwner())
            using (var timer = new Timer { Interval = 10 })
            {
                owner.Show();
                Application.DoEvents();
                bool found = false;
                string failure = null;
                int ticks = 0;
                timer.Tick += delegate
                {
                    ticks++;
                    var notification = Application.OpenForms.OfType<AppNotificationForm>().FirstOrDefault();
                    if (notification != null)
                    {
                        timer.Stop();
                        found = true;
                        // Two separate checks are made because each key can be mapped on its own.
                        // The second failure overwrites the first if both happen.
                        if (notification.AcceptButton == null || ((Control)notification.AcceptButton).Name != "notificationNo")
                            failure = "Delete confirmation Enter/default action must be No.";
                        if (notification.CancelButton == null || ((Control)notification.CancelButton).Name != "notificationNo")
                            failure = "Delete confirmation Escape action must be No.";
                        Button no = notification.Controls.Find("notificationNo", true).OfType<Button>().FirstOrDefault();
                        if (no != null) no.PerformClick(); else notification.Close();
                    }
                    else if (ticks >= 200)
                    {
                        timer.Stop();
                        failure = "The shared delete confirmation did not create its themed notification form.";
                        Form.ActiveForm?.Close();
                    }
                };
                timer.Start();
                bool result = AppNotifications.ConfirmDelete(owner, "هل تريد حذف هذا السجل؟", "تأكيد الحذف");
                timer.Stop();
                // found and failure are asserted separately so a missing dialog and a wrong
                // mapping produce different messages.
                Assert(found, failure ?? "The shared delete confirmation was not observed.");
                Assert(failure == null, failure ?? string.Empty);
                Assert(!result, "The delete confirmation default was interpreted as approval.");
                owner.Close();
            }
        }

        /// <summary>
        /// Shows a 120-line warning in each theme and direction. It checks mirroring, action flow,
        /// theme colours, scrolling, that no text is cut off, a height cap of 480 pixels, and that
        /// an explicit Cancel default is kept.
        /// </summary>
        private static void VerifyThemeDirectionAndLongMessage()
        {
            // About 120 long lines are far more than fit in the compact dialog, so the text can
            // only fit if its area scrolls.
            string longMessage = string.Join(Environment.NewLine, Enumerable.Range(1, 120)
                .Select(index => "تفصيل تشخيصي طويل رقم " + index + " مع وصف واضح للحالة والإجراء المقترح."));

            foreach (string theme in new[] { "Light", "Dark" })
            {
                foreach (bool leftToRight in new[] { false, true })
                {
                    Setings.Default.ThemeMode = theme;
                    // Button2 of OKCancel is Cancel, so the dialog's AcceptButton is expected to
                    // be the Cancel action.
                    AppNotificationForm dialog = CreateDialog(longMessage, "تنبيه", MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, leftToRight);
                    bool inspected = false;
                    DialogResult result = Show(dialog, delegate(AppNotificationForm shown)
                    {
                        FlowLayoutPanel actions = Find<FlowLayoutPanel>(shown, "notificationActions");
                        Label severity = Find<Label>(shown, "notificationSeverity");
                        Label message = Find<Label>(shown, "notificationMessage");
                        // The message is expected to sit directly in a Panel. If the layout puts
                        // another container between them, the cast gives null and the scroll
                        // assertion fails.
                        Panel scrollArea = message.Parent as Panel;

                        Assert(shown.RightToLeft == (leftToRight ? RightToLeft.No : RightToLeft.Yes), "Notification form direction is incorrect.");
                        // RightToLeftLayout mirrors the whole form only for right-to-left text, so
                        // it must be the opposite of the leftToRight flag.
                        Assert(shown.RightToLeftLayout == !leftToRight, "Notification form layout mirroring is incorrect.");
                        Assert(actions.FlowDirection == (leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft), "Notification action flow is incorrect.");
                        Assert(severity.BackColor == UiTheme.WarningSurface, "Warning severity does not use the shared warning surface.");
                        Assert(shown.BackColor == UiTheme.Background, "Notification form does not use the application surface.");
                        Assert(scrollArea != null && scrollArea.AutoScroll, "Long notification content must remain scrollable.");
                        // Comparing the full text and checking that AutoEllipsis is off makes sure
                        // the whole message is shown and never shortened with an ellipsis.
                        Assert(message.Text == longMessage && !message.AutoEllipsis,
                            "Long notification text was truncated.");
                        Assert(shown.ClientSize.Height <= 480, "Long notification exceeds its designed compact height.");
                        Assert(shown.AcceptButton != null && ((Control)shown.AcceptButton).Name == "notificationCancel",
                            "Explicit default Cancel action was not preserved.");
                        inspected = true;
                        Find<Button>(shown, "notificationCancel").PerformClick();
                    });

                    Assert(inspected, "The themed notification was not shown for inspection.");
                    Assert(result == DialogResult.Cancel, "Long warning notification did not return its selected Cancel result.");
                }
            }
        }

        /// <summary>
        /// Checks that a message ending with a support code shows the body and the code separately,
        /// that Copy details writes the caption and the full original message, and that a failed
        /// clipboard write is reported on the same button without closing or confirming the dialog.
        /// </summary>
        private static void VerifyCopyDetailsWithoutClipboardSideEffects()
        {
            AppNotificationForm dialog = CreateDialog("تعذر إكمال العملية.\n\nرمز الدعم: 20261017-123456-a1b2c3d4", "تعذر الإكمال",
                MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, false);
            string copied = null;
            // The private copyTextWriter field is replaced by reflection so copying goes to a
            // local variable and leaves the system clipboard alone. If that field is renamed,
            // GetField returns null and this line throws NullReferenceException.
            typeof(AppNotificationForm).GetField("copyTextWriter", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(dialog, (Action<string>)(value => copied = value));

            Assert(Show(dialog, delegate(AppNotificationForm shown)
            {
                Label body = Find<Label>(shown, "notificationMessage");
                Label supportCode = Find<Label>(shown, "notificationSupportCode");
                // Newlines in the body are shown as <NL> in the failure text, so leftover
                // separator lines can be seen in the console.
                Assert(body.Text == "تعذر إكمال العملية.", "Support code was not separated from the readable message body; body=" + body.Text.Replace(Environment.NewLine, "<NL>") + "; code=" + supportCode.Text + ".");
                Assert(supportCode.Text == "20261017-123456-a1b2c3d4", "Support code display was altered.");
                // Only one copy action is allowed. The support code is copied as part of the full
                // message, not by a separate button.
                Assert(shown.Controls.Find("notificationCopySupportCode", true).Length == 0, "A second copy button duplicated the full-message copy action.");

                copied = null;
                Button copy = Find<Button>(shown, "notificationCopy");
                // The private CopyToClipboard method is called directly with the copy button and
                // the production BuildCopyText output, so the test does not depend on how a click
                // is routed.
                typeof(AppNotificationForm).GetMethod("CopyToClipboard", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(shown, new object[] { copy, shown.BuildCopyText() });
                // The expected text is the caption, a blank line, then the original message
                // unchanged. The message keeps its original "\n\n" and code line, while the join
                // uses Environment.NewLine.
                Assert(copied == "تعذر الإكمال" + Environment.NewLine + Environment.NewLine + "تعذر إكمال العملية.\n\nرمز الدعم: 20261017-123456-a1b2c3d4",
                    "Copy-details did not preserve the full original message.");
                Assert(!shown.IsDisposed, "Copying details closed the notification.");
                Assert(copy.DialogResult == DialogResult.None, "Copy-details can be interpreted as a confirmation action.");

                // A writer that throws ThreadStateException stands in for a clipboard call that
                // fails on the current thread. The dialog must handle it and stay open.
                typeof(AppNotificationForm).GetField("copyTextWriter", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(shown, (Action<string>)(value => { throw new ThreadStateException(); }));
                typeof(AppNotificationForm).GetMethod("CopyToClipboard", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(shown, new object[] { copy, shown.BuildCopyText() });
                // After the failure, the accessible name still describes the action and the
                // failure shows only in the description and the visible caption.
                Assert(copy.AccessibleName == "نسخ التفاصيل" && copy.AccessibleDescription == "تعذر النسخ", "Copy details must retain its purpose and expose failure separately.");
                Assert(copy.Text == "تعذر النسخ", "Clipboard failure was not shown on the existing action.");
                Assert(!shown.IsDisposed && copy.DialogResult == DialogResult.None, "Clipboard failure closed or confirmed the notification.");

                Find<Button>(shown, "notificationOK").PerformClick();
            }) == DialogResult.OK, "Copying details changed the action result.");

            // A short informational message with no support code is expected to have no copy
            // action at all.
            using (AppNotificationForm routine = CreateDialog("تم الحفظ.", "نجاح", MessageBoxButtons.OK,
                MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, false))
            {
                Assert(routine.Controls.Find("notificationCopy", true).Length == 0,
                    "A short routine message must not show a redundant copy action.");
            }
        }

        /// <summary>
        /// For each direction, enlarges the fonts of the Abort/Retry/Ignore actions. It then checks
        /// at 360, 680 and back to 360 pixels wide that each action is wider than its text and
        /// stays inside the footer.
        /// </summary>
        private static void VerifyNotificationActionSizing()
        {
            // The one larger font is shared by the action buttons for this pass and disposed after
            // the dialog is closed.
            foreach (bool english in new[] { false, true })
            using (Font largerFont = AppFonts.Create(14))
            {
                Show(CreateDialog("QA\n\nSupport code: 20261018-123456-a1b2c3d4", "QA",
                    MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1, english), delegate(AppNotificationForm shown)
                {
                    FlowLayoutPanel actions = Find<FlowLayoutPanel>(shown, "notificationActions");
                    foreach (Control action in actions.Controls) action.Font = largerFont;
                    // Going narrow, wide and narrow again checks that the footer can grow and
                    // shrink back, not just lay out once.
                    foreach (int width in new[] { 360, 680, 360 })
                    {
                        shown.ClientSize = new Size(width, 400);
                        shown.PerformLayout();
                        actions.PerformLayout();
                        foreach (Control action in actions.Controls)
                        {
                            // The text is measured without padding on a single line, so the
                            // required 32 pixels is extra room on top of the bare text width.
                            int minimumWidth = TextRenderer.MeasureText(action.Text, action.Font,
                                Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
                            Assert(action.Width >= minimumWidth + 32,
                                "Notification action clips enlarged text: " + action.Name);
                            Assert(actions.ClientRectangle.Contains(action.Bounds),
                                "Notification footer action is outside the viewport: " + action.Name);
                        }
                    }
                    Find<Button>(shown, "notificationAbort").PerformClick();
                });
            }
        }

        /// <summary>
        /// Checks that validation messages keep raw names and braces in both languages. Purchase
        /// cancellation input is checked before any database connection is requested. The legacy
        /// sale service's Arabic empty-lines message is turned into English only for an English
        /// owner.
        /// </summary>
        private static void VerifyCancellationValidationLanguage()
        {
            // The format string's {0} is filled once. The argument's own "{0}" must stay as
            // literal text in both the Arabic Message and the English DisplayMessage.
            var validation = new UiValidationException("تعذر إعادة المخزون للدواء: {0}", "QA-{0}-شركة Save");
            Assert(validation.Message == "تعذر إعادة المخزون للدواء: QA-{0}-شركة Save" &&
                validation.DisplayMessage(true) == "Could not restore stock for medicine: QA-{0}-شركة Save",
                "Localized validation must preserve raw names and braces in both languages.");

            bool databaseTouched = false;
            // This connection factory records that it was called and then throws. Any database
            // access would be caught either by the flag or by an unexpected exception escaping the
            // test.
            Func<System.Data.SqlClient.SqlConnection> touchedConnection = delegate
            {
                databaseTouched = true;
                throw new InvalidOperationException("Unexpected database access");
            };
            // The second argument always returns true. Every request below is rejected before it
            // would matter.
            var operation = new PurchaseInvoiceCancellationOperation(touchedConnection, () => true);
            UiValidationException purchaseValidation = null;
            try
            {
                // A 501-character reason is one over the limit of 500 named in the expected
                // message. The id and actor are valid, so only the reason can cause the rejection.
                operation.Cancel(new PharmacyManagement.Application.PurchaseInvoiceCancellationRequest
                {
                    PurchaseId = "QA", ActorName = "QA", Reason = new string('x', 501)
                });
            }
            catch (UiValidationException exception)
            {
                purchaseValidation = exception;
            }
            Assert(!databaseTouched && purchaseValidation != null && purchaseValidation.DisplayMessage(true) == "The cancellation reason exceeds the allowed length (500).",
                "Purchase validation must localize before any database access.");

            // Each row has one invalid field and one valid field: an empty id, a 51-character id
            // (limit 50), an empty actor, or a 201-character actor (limit 200). The English text
            // shows which check fired.
            foreach (var missing in new[]
            {
                new { Id = "", Actor = "QA", Expected = "A purchase invoice number is required." },
                new { Id = new string('x', 51), Actor = "QA", Expected = "The purchase invoice number exceeds the allowed length (50)." },
                new { Id = "QA", Actor = "", Expected = "A cancellation actor is required." },
                new { Id = "QA", Actor = new string('x', 201), Expected = "The cancellation actor exceeds the allowed length (200)." }
            })
            {
                UiValidationException actual = null;
                try
                {
                    operation.Cancel(new PharmacyManagement.Application.PurchaseInvoiceCancellationRequest
                    {
                        PurchaseId = missing.Id,
                        ActorName = missing.Actor
                    });
                }
                catch (UiValidationException exception)
                {
                    actual = exception;
                }
                // databaseTouched stays false across all five requests, so one unexpected
                // connection fails every later check as well.
                Assert(!databaseTouched && actual != null && actual.DisplayMessage(true) == missing.Expected,
                    "Required field validation must retain its boundary and translate before database access.");
            }

            Exception sales = null;
            // A session is started only for the legacy sale call and cleared in finally, so other
            // checks do not see a signed-in session.
            SessionContext.Start("QA", "Manager", null);
            // An empty item array must be rejected with InvalidOperationException. Any other
            // exception type escapes and fails the run.
            try { SalesInvoiceCancellationService.CancelCurrentLegacySale(new string[0], "QA", "QA"); }
            catch (InvalidOperationException exception) { sales = exception; }
            finally { SessionContext.Clear(); }
            Assert(sales != null && sales.Message == "لا توجد بنود فاتورة معتمدة لإلغائها.",
                "Empty invoice validation must preserve the Arabic service contract before any database access.");

            foreach (bool english in new[] { false, true })
            using (var owner = new BillingUiAutomationPreview(english))
            using (var timer = new Timer { Interval = 10 })
            {
                string body = null;
                int ticks = 0;
                timer.Tick += delegate
                {
                    var candidate = Application.OpenForms.OfType<AppNotificationForm>().FirstOrDefault();
                    if (candidate != null)
                    {
                        timer.Stop();
                        body = Find<Label>(candidate, "notificationMessage").Text;
                        Find<Button>(candidate, "notificationOK").PerformClick();
                    }
                    else if (++ticks >= 200)
                    {
                        timer.Stop();
                        Form.ActiveForm?.Close();
                    }
                };
                timer.Start();
                // The captured Arabic exception is passed with the explicit-validation flag set,
                // so its text is shown to the user and translated only when the owner is English.
                UiTheme.ShowOperationFailure(owner, "إلغاء الفاتورة", sales, true, null);
                timer.Stop();
                Assert(body == (english ? "There are no posted invoice lines to cancel." : sales.Message),
                    "Cancellation validation must follow the owner's presentation language.");
            }
        }

        /// <summary>
        /// Checks support-code splitting on three messages. Only the English message whose last
        /// line is a well-formed code is split; the other two must be shown unchanged as one body.
        /// </summary>
        private static void VerifySupportCodeRecognition()
        {
            foreach (string sample in new[]
            {
                "رفضت العملية.\n\nرمز الدعم: 20260230-123456-a1b2c3d4",
                "رفضت العملية.\n\nرمز الدعم: 20261017-123456-a1b2c3d4\nمرجع العملية: SALE-2026-17",
                "Operation failed.\n\nSupport code: 20261017-123456-a1b2c3d4"
            })
            {
                // The language is chosen from the sample's opening word, so the English sample
                // also gets English captions.
                bool english = sample.StartsWith("Operation", StringComparison.Ordinal);
                using (AppNotificationForm dialog = new AppNotificationForm(sample, english ? "Error" : "خطأ",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, english))
                {
                    Label body = Find<Label>(dialog, "notificationMessage");
                    Control[] code = dialog.Controls.Find("notificationSupportCode", true);
                    // Of the three samples, only the English one contains this text. The second
                    // sample has another line after its code, and the first is expected not to
                    // match.
                    if (sample.Contains("Support code: 20261017"))
                    {
                        Assert(code.Length == 1, "Valid English support code was not detected.");
                        Assert(body.Text == "Operation failed.", "English support label remained in the message body.");
                    }
                    else
                    {
                        Assert(code.Length == 0, "Malformed or non-terminal support text was split from the business message.");
                        Assert(body.Text == sample, "Malformed or trailing support text was altered.");
                    }
                }
            }
        }

        /// <summary>
        /// A disposed owner must return the dismiss result at once without showing anything. For
        /// YesNo that is No.
        /// </summary>
        private static void VerifyDisposedOwnerDismissal()
        {
            Form disposedOwner = new Form();
            disposedOwner.Dispose();

            Assert(AppNotifications.Show(disposedOwner, "رسالة اختبار", "اختبار المالك المتخلص منه",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No,
                "A disposed owner must return a safe dismiss result without showing a dialog.");
        }

        /// <summary>
        /// Runs twelve cases: the owner is a child button whose form or itself is disposed first,
        /// across all six button sets. The call must not throw or show a dialog, and must return
        /// the dismiss result for those buttons.
        /// </summary>
        private static void VerifyDisposedChildOwnerDismissal()
        {
            foreach (bool disposeParentFirst in new[] { false, true })
            foreach (MessageBoxButtons buttons in new[]
            {
                MessageBoxButtons.OK, MessageBoxButtons.OKCancel, MessageBoxButtons.YesNo,
                MessageBoxButtons.YesNoCancel, MessageBoxButtons.RetryCancel, MessageBoxButtons.AbortRetryIgnore
            })
            {
                using (Form parent = CreateOwner())
                using (System.Windows.Forms.Button child = new System.Windows.Forms.Button())
                using (var timer = new Timer { Interval = 10 })
                {
                    parent.Controls.Add(child);
                    // Disposing the parent form also disposes its child controls, so both branches
                    // leave the child disposed and differ only in how it got there.
                    if (disposeParentFirst) parent.Dispose(); else child.Dispose();
                    bool shown = false;
                    // This timer has no timeout because no dialog should appear. It only records a
                    // dialog and closes it, so a wrong result fails the assertion without hanging.
                    timer.Tick += delegate
                    {
                        var dialog = Application.OpenForms.OfType<AppNotificationForm>().FirstOrDefault();
                        if (dialog == null) return;
                        shown = true;
                        dialog.Close();
                    };
                    DialogResult result = DialogResult.None;
                    Exception failure = null;
                    try
                    {
                        timer.Start();
                        // The later using blocks dispose the parent and child again.
                        // Component.Dispose can be called more than once.
                        result = AppNotifications.Show(child, "QA disposed child", "QA owner lifetime", buttons, MessageBoxIcon.Warning);
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }
                    finally
                    {
                        timer.Stop();
                    }
                    Assert(failure == null, "Disposed child owner must dismiss without a dialog or exception: parent=" + disposeParentFirst + "/" + (failure != null ? failure.GetType().Name : null));
                    Assert(!shown && result == AppNotifications.DismissResult(buttons),
                        "A disposed child owner must dismiss before constructing a dialog: parent=" + disposeParentFirst + "/" + buttons);
                }
            }
        }

        /// <summary>
        /// Confirms delete through a live child control in three ways: answering No, disposing the
        /// owner while the notification is closing after Yes, and disposing it after the
        /// notification is disposed. In every case the notification must be owned by the child's
        /// form, nothing may throw, and the result must not be approval.
        /// </summary>
        private static void VerifyLiveChildOwnerAndClosingResult()
        {
            foreach (int closeStage in new[] { 0, 1, 2 })
            {
                using (Form owner = CreateOwner())
                using (System.Windows.Forms.Button child = new System.Windows.Forms.Button())
                using (var timer = new Timer { Interval = 10 })
                {
                    owner.Controls.Add(child);
                    bool found = false;
                    bool correctOwner = false;
                    FormClosingEventHandler closing = null;
                    EventHandler disposed = null;
                    Exception failure = null;
                    int ticks = 0;
                    timer.Tick += delegate
                    {
                        var notification = Application.OpenForms.OfType<AppNotificationForm>().FirstOrDefault();
                        if (notification != null)
                        {
                            timer.Stop();
                            found = true;
                            // The owner must be the form that holds the child button, not the
                            // button itself and not null.
                            correctOwner = ReferenceEquals(notification.Owner, owner);
                            try
                            {
                                if (closeStage > 0)
                                {
                                    // The handler is created once and stored, so the same delegate
                                    // is attached on the notification's closing or disposed event.
                                    // Disposing the owner there models the editor going away while
                                    // the notification ends.
                                    if (closeStage == 1)
                                        notification.FormClosing += closing ?? (closing = delegate { owner.Dispose(); });
                                    else
                                        notification.Disposed += disposed ?? (disposed = delegate { owner.Dispose(); });
                                    Find<Button>(notification, "notificationYes").PerformClick();
                                }
                                else
                                {
                                    Find<Button>(notification, "notificationNo").PerformClick();
                                }
                            }
                            catch (Exception exception)
                            {
                                failure = exception;
                                // If a check throws, the notification is still closed so the
                                // blocking ConfirmDelete call returns and the failure can be
                                // reported.
                                if (!notification.IsDisposed) notification.Close();
                            }
                        }
                        else if (++ticks >= 200)
                        {
                            timer.Stop();
                            failure = new TimeoutException("No child-owned notification appeared.");
                            Form.ActiveForm?.Close();
                        }
                    };
                    timer.Start();
                    bool result = AppNotifications.ConfirmDelete(child, "QA child owner result", "QA owner lifetime");
                    timer.Stop();
                    Assert(found && correctOwner && failure == null, "Child notification must belong to its form: closing=" + closeStage + "/" + (failure != null ? failure.GetType().Name : null));
                    // This includes the stages where Yes was clicked. Once the owner is disposed
                    // during closing, the confirmation must still return false.
                    Assert(!result, "A closed owner or the selected No action must never become approval: stage=" + closeStage);
                }
            }
        }

        /// <summary>
        /// Checks the guidance texts that BuildOperationIssueMessage produces for reads and writes.
        /// It then shows operation failures in both owner languages: validation text passes through
        /// verbatim, ordinary exceptions get guidance and a support code without their technical
        /// text, and validation text naming SQL is hidden.
        /// </summary>
        private static void VerifyOperationFailureGuidance()
        {
            // The same builder gets a read operation and a save operation. Read text must only
            // offer a retry, and save text must add the record-review advice.
            string generic = UiTheme.BuildOperationIssueMessage("تحميل التقرير", "TEST-SUPPORT", false);
            string write = UiTheme.BuildOperationIssueMessage("حفظ الفاتورة", "TEST-SUPPORT", false);
            Assert(generic.Contains("أعد المحاولة") && !generic.Contains("راجع السجل") &&
                   !generic.Contains("التفاصيل التقنية"), "Read failures must use concise retry guidance without save-specific advice.");
            Assert(write.Contains("راجع السجل قبل إعادة المحاولة") && !write.Contains("التفاصيل التقنية"),
                "Write failures must use concise record-review guidance without technical commentary.");

            foreach (bool english in new[] { false, true })
            foreach (bool explicitValidation in new[] { false, true })
            using (BillingUiAutomationPreview owner = new BillingUiAutomationPreview(english))
            using (var timer = new Timer { Interval = 10 })
            {
                // The operation text contains "{0}", so the test can confirm it reaches the
                // message without being formatted.
                string operation = english ? "save QA item {0}" : "حفظ سجل QA {0}";
                string body = null;
                string copied = null;
                string action = null;
                int ticks = 0;
                timer.Tick += delegate
                {
                    var dialog = Application.OpenForms.OfType<AppNotificationForm>().FirstOrDefault();
                    if (dialog != null)
                    {
                        timer.Stop();
                        body = Find<Label>(dialog, "notificationMessage").Text;
                        copied = dialog.BuildCopyText();
                        Button ok = Find<Button>(dialog, "notificationOK");
                        action = ok.Text;
                        ok.PerformClick();
                    }
                    else if (++ticks >= 200)
                    {
                        timer.Stop();
                        Form.ActiveForm?.Close();
                    }
                };
                timer.Start();
                // Each language gets both kinds of failure: an explicit validation message with
                // braces and Arabic text, and an IOException whose text must stay out of the
                // notification.
                Exception failure = explicitValidation
                    ? new InvalidOperationException("QA_USER_VALUE {0} اسم")
                    : new IOException("QA_TECHNICAL_DETAIL_ONLY_IN_LOG");
                UiTheme.ShowOperationFailure(owner, operation, failure, explicitValidation, null);
                timer.Stop();
                Assert(body != null && action == (english ? "OK" : "موافق"), "Failure guidance and action must follow the explicit owner language.");
                if (explicitValidation)
                {
                    Assert(body == "QA_USER_VALUE {0} اسم", "Explicit non-SQL validation text must remain verbatim, including braces and names.");
                }
                else
                {
                    // Generic guidance must not claim that unfinished changes were rolled back,
                    // because nothing in the exception says whether they were.
                    Assert(body.Contains(english ? "Review the record before trying again" : "راجع السجل قبل إعادة المحاولة") &&
                           !body.Contains("لم يتم اعتماد أي تغيير غير مكتمل"),
                           "A generic failure must not infer rollback from an exception.");
                    // The copy text must include the support-code label in the owner's language
                    // and must not include the exception's message.
                    Assert(body.Contains(operation) && copied.Contains(english ? "support code" : "رمز الدعم") &&
                           !copied.Contains("QA_TECHNICAL_DETAIL_ONLY_IN_LOG"),
                           "Failure guidance lost its operation value, support code or technical-detail boundary.");
                }
            }

            foreach (bool english in new[] { false, true })
            using (BillingUiAutomationPreview owner = new BillingUiAutomationPreview(english))
            using (var timer = new Timer { Interval = 10 })
            {
                string body = null;
                string copied = null;
                int ticks = 0;
                timer.Tick += delegate
                {
                    var dialog = Application.OpenForms.OfType<AppNotificationForm>().FirstOrDefault();
                    if (dialog != null)
                    {
                        timer.Stop();
                        body = Find<Label>(dialog, "notificationMessage").Text;
                        copied = dialog.BuildCopyText();
                        Find<Button>(dialog, "notificationOK").PerformClick();
                    }
                    else if (++ticks >= 200)
                    {
                        timer.Stop();
                        Form.ActiveForm?.Close();
                    }
                };
                timer.Start();
                // The exception is flagged as validation, but because its text mentions SQL Server
                // it must still be kept out of the notification body, and a support code must be
                // given.
                UiTheme.ShowOperationFailure(owner, english ? "save QA item" : "حفظ سجل QA",
                    new InvalidOperationException("SQL Server technical detail only in log"), true, null);
                timer.Stop();
                Assert(body != null && !body.Contains("SQL Server") && !body.Contains("SQL"), "Technical InvalidOperationException text must stay in the diagnostic log.");
                Assert(copied != null && copied.Contains(english ? "support code" : "رمز الدعم"), "A hidden technical failure must still provide a support code.");
            }
        }

        /// <summary>
        /// Checks all four combinations of changedState and ownerExists with an owner that is
        /// always disposed. ConfirmDiscard must not throw, must not show the dialog, and must
        /// return false.
        /// </summary>
        private static void VerifyUnsavedChangesOwnerLifetime()
        {
            foreach (bool changedState in new[] { false, true })
            foreach (bool ownerExists in new[] { false, true })
            {
                using (Form owner = CreateOwner())
                using (var timer = new Timer { Interval = 10 })
                {
                    // The owner is disposed before use, so the non-null branch always passes a
                    // disposed form.
                    owner.Dispose();
                    bool shown = false;
                    timer.Tick += delegate
                    {
                        var dialog = Application.OpenForms.OfType<UnsavedChangesDialog>().FirstOrDefault();
                        if (dialog == null) return;
                        shown = true;
                        dialog.Close();
                    };
                    bool approved = false;
                    Exception failure = null;
                    try
                    {
                        timer.Start();
                        // When ownerExists is true the call receives null, otherwise the disposed
                        // owner. The second argument takes changedState in this check.
                        approved = UnsavedChangesDialog.ConfirmDiscard(ownerExists ? null : owner, changedState);
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }
                    finally
                    {
                        timer.Stop();
                    }
                    Assert(failure == null && !shown && !approved,
                        "An absent/disposed unsaved-changes owner must keep editing without showing a dialog: missing=" + ownerExists + "/" + (failure != null ? failure.GetType().Name : null));
                }
            }
        }

        /// <summary>
        /// Runs 28 cases (two themes, two languages, seven choices) of the unsaved-changes dialog.
        /// It checks ownership, the safe Enter and Escape defaults, captions, direction, accessible
        /// text, chrome and action layout. Only an explicit Discard on a live owner may approve.
        /// </summary>
        private static void VerifyUnsavedChangesChoices()
        {
            foreach (string theme in new[] { "Light", "Dark" })
            foreach (bool english in new[] { false, true })
            foreach (string choice in new[] { "keep", "discard", "close", "enter", "escape", "ownerClosing", "ownerDisposed" })
            {
                using (Form owner = CreateOwner())
                using (var timer = new Timer { Interval = 10 })
                {
                    Setings.Default.ThemeMode = theme;
                    bool found = false;
                    Exception failure = null;
                    bool approved = false;
                    int ticks = 0;
                    FormClosingEventHandler ownerClosing = null;
                    EventHandler ownerDisposed = null;
                    timer.Tick += delegate
                    {
                        var dialog = Application.OpenForms.OfType<UnsavedChangesDialog>().FirstOrDefault();
                        if (dialog == null)
                        {
                            if (++ticks >= 200)
                            {
                                timer.Stop();
                                failure = new TimeoutException("No unsaved-changes dialog appeared.");
                                Form.ActiveForm?.Close();
                            }
                            return;
                        }
                        timer.Stop();
                        found = true;
                        try
                        {
                            Button keep = Find<Button>(dialog, "keepEditing");
                            Button discard = Find<Button>(dialog, "discardChanges");
                            FlowLayoutPanel actions = Find<FlowLayoutPanel>(dialog, "unsavedChangesActions");
                            Label message = Find<Label>(dialog, "unsavedChangesMessage");
                            // Enter and Escape both map to Keep editing, so neither key alone can
                            // discard changes.
                            Assert(ReferenceEquals(dialog.Owner, owner) && ReferenceEquals(dialog.AcceptButton, keep) && ReferenceEquals(dialog.CancelButton, keep),
                                "Unsaved changes must keep its owner and safe Enter/Escape actions.");
                            Assert((dialog.RightToLeft == (english ? RightToLeft.No : RightToLeft.Yes)) &&
                                keep.Text == (english ? "Keep editing" : "متابعة التحرير") && discard.Text == (english ? "Discard changes" : "تجاهل التعديلات") &&
                                dialog.Text == (english ? "Unsaved changes" : "تعديلات غير محفوظة"), "Unsaved changes captions or direction differ from the selected language.");
                            Assert(message.AccessibleName == message.Text && !message.AutoEllipsis && actions.BackColor == UiTheme.Background && !dialog.MaximizeBox && !dialog.MinimizeBox,
                                "Unsaved changes must retain full accessible text and compact themed chrome.");
                            // Resizing to 430×280, 640×360 and back checks that the two actions
                            // stay inside the footer and never overlap at either size.
                            foreach (Size size in new[] { new Size(430, 280), new Size(640, 360), new Size(430, 280) })
                            {
                                dialog.ClientSize = size;
                                dialog.PerformLayout();
                                actions.PerformLayout();
                                Assert(actions.ClientRectangle.Contains(keep.Bounds) && actions.ClientRectangle.Contains(discard.Bounds) && !keep.Bounds.IntersectsWith(discard.Bounds),
                                    "Unsaved changes actions overlap or leave the actual viewport.");
                            }

                            // keep, enter and escape must return false. close falls to the default
                            // branch and closes the window without choosing. ownerClosing and
                            // ownerDisposed click Discard but dispose the owner while the dialog
                            // ends, which must cancel the approval.
                            switch (choice)
                            {
                                case "keep": keep.PerformClick(); break;
                                case "discard": discard.PerformClick(); break;
                                case "enter": dialog.AcceptButton.PerformClick(); break;
                                case "escape": dialog.CancelButton.PerformClick(); break;
                                case "ownerClosing":
                                    // As in the delete-confirmation check, the handler is created
                                    // once and stored before it is attached.
                                    dialog.FormClosing += ownerClosing ?? (ownerClosing = delegate { owner.Dispose(); });
                                    discard.PerformClick();
                                    break;
                                case "ownerDisposed":
                                    dialog.Disposed += ownerDisposed ?? (ownerDisposed = delegate { owner.Dispose(); });
                                    discard.PerformClick();
                                    break;
                                default: dialog.Close(); break;
                            }
                        }
                        catch (Exception exception)
                        {
                            failure = exception;
                            // The dialog is closed after a failed check so ConfirmDiscard returns
                            // and the error is reported instead of hanging.
                            if (!dialog.IsDisposed) dialog.Close();
                        }
                    };
                    try
                    {
                        timer.Start();
                        approved = UnsavedChangesDialog.ConfirmDiscard(owner, english);
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }
                    finally
                    {
                        timer.Stop();
                    }
                    Assert(found && failure == null, "Unsaved changes callback failed: " + theme + "/" + english + "/" + choice + "/" + (failure != null ? failure.Message : null));
                    // approved must be true for the discard choice and false for all six others.
                    Assert(approved == (choice == "discard"), "Only explicit discard in a live editor may approve: " + choice);
                }
            }
            Assert(!UiLanguageSettings.IsEnglishAvailable, "Unsaved changes translation must not enable the global English option.");
        }

        /// <summary>
        /// Builds a notification with the given settings, parked off-screen, invisible and hidden
        /// from the taskbar, so a test can show it without a visible window.
        /// </summary>
        private static AppNotificationForm CreateDialog(string message, string caption, MessageBoxButtons buttons,
            MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, bool leftToRight)
        {
            return new AppNotificationForm(message, caption, buttons, icon, defaultButton, leftToRight)
            {
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-20000, -20000),
                ShowInTaskbar = false,
                Opacity = 0
            };
        }

        /// <summary>
        /// Shows the dialog without blocking, owned by a throwaway off-screen form, and runs
        /// onShown from the Shown event. It returns the DialogResult left after the callback and
        /// reports any callback failure as InvalidOperationException. The using blocks dispose the
        /// dialog and the owner in every case.
        /// </summary>
        private static DialogResult Show(AppNotificationForm dialog, Action<AppNotificationForm> onShown)
        {
            using (dialog)
            using (Form owner = CreateOwner())
            {
                owner.Show();
                // Processing pending messages after Show lets the owner finish appearing before it
                // owns the dialog.
                Application.DoEvents();
                bool shown = false;
                Exception callbackFailure = null;
                // A failure inside the callback is stored, not thrown, because an exception raised
                // in a WinForms event would come out of DoEvents. The dialog is closed so clean-up
                // can go on.
                dialog.Shown += delegate
                {
                    shown = true;
                    try { onShown(dialog); }
                    catch (Exception exception)
                    {
                        callbackFailure = exception;
                        if (!dialog.IsDisposed) dialog.Close();
                    }
                };
                dialog.Show(owner);
                // Shown is raised through the message queue, so without this DoEvents call the
                // callback would not have run yet and the check below would always throw.
                Application.DoEvents();
                if (!shown) throw new InvalidOperationException("Notification test form did not reach Shown.");

                // The result is read before closing because Close may change DialogResult. A
                // callback that clicked no action leaves whatever value the form already held.
                DialogResult result = dialog.DialogResult;
                if (!dialog.IsDisposed) dialog.Close();
                Application.DoEvents();
                owner.Close();
                if (callbackFailure != null)
                    throw new InvalidOperationException("Notification UI assertion failed: " + callbackFailure.Message, callbackFailure);
                return result;
            }
        }

        /// <summary>
        /// Returns a new small form, parked off-screen, invisible and hidden from the taskbar, for
        /// use as a notification owner. Callers show and dispose it.
        /// </summary>
        private static Form CreateOwner()
        {
            return new Form
            {
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-20000, -20000),
                Size = new Size(320, 220),
                ShowInTaskbar = false,
                Opacity = 0
            };
        }

        /// <summary>
        /// Searches all descendants of root for controls named name of type T and requires exactly
        /// one. Zero or several matches throw with the count found.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            T[] found = root.Controls.Find(name, true).OfType<T>().ToArray();
            if (found.Length != 1)
                throw new InvalidOperationException("Expected one notification control " + name + ", found " + found.Length + ".");
            return found[0];
        }

        /// <summary>
        /// Turns a result into a default-button value from its position: MessageBoxDefaultButton
        /// uses 0, 0x100 and 0x200 for buttons one to three. For example, No in { Yes, No } is at
        /// index 1, giving 0x100, which is Button2. A result not in the array gives index -1 and an
        /// invalid enum value.
        /// </summary>
        private static MessageBoxDefaultButton DefaultFor(DialogResult[] results, DialogResult result)
        {
            return (MessageBoxDefaultButton)(Array.IndexOf(results, result) * 0x100);
        }

        /// <summary>
        /// Every call counts toward the reported total, including nested checks run inside timer
        /// callbacks, and throws InvalidOperationException with the message when the condition is
        /// false.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            assertions++;
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
