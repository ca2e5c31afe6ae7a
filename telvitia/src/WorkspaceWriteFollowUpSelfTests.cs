/*
 * Drives the real settings, tax, Saudi feature, currency, accounting-period and active-ingredient
 * forms through their write, refresh and follow-up paths. Persistence is replaced by delegate and
 * interface fakes, so each case can count reads and writes and make a chosen read, write, binding
 * or display step fail. Run repeats every scenario under both theme modes, both presentation
 * languages and the ar-SA culture, restarting the shared SessionContext whenever a case has
 * cleared it, and restores theme, culture and session at the end. Each Verify method shows its
 * form off screen, reaches private fields and handlers by reflection, and wraps the triggering
 * call in Capture, which answers notification dialogs and returns the informational texts they
 * showed. Assert counts every check into a static total that Run prints with the case count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using telvitia.Properties;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;

namespace telvitia
{
    /// <summary>
    /// Holds the fixture identities, the failure marker and the two static counters that Run resets
    /// and reports. Every helper is static and works on forms created on the calling thread, so all
    /// cases share one message loop and one SessionContext.
    /// </summary>
    internal static class WorkspaceWriteFollowUpSelfTests
    {
        /// <summary>
        /// Message carried by the IOException that State and the bind hooks throw. Verify and
        /// VerifyPeriodRefresh assert that it appears neither in any status text seen nor in any
        /// collected notice, so a path that surfaced a raw exception message to the user would fail
        /// those checks.
        /// </summary>
        private const string Technical = "QA_WORKSPACE_DETAIL_ONLY_IN_LOG";
        /// <summary>
        /// Id is the row present before any write and the target of close, toggle and mapping
        /// requests. CreatedId is what the create delegates return and what a reload shows after a
        /// completed create. EvidenceId is the only evidence record. Follow-up notices are checked
        /// to contain the matching identity's ToString text.
        /// </summary>
        private static readonly Guid Id = new Guid("11111111-1111-1111-1111-111111111111");
        private static readonly Guid CreatedId = new Guid("22222222-2222-2222-2222-222222222222");
        private static readonly Guid EvidenceId = new Guid("33333333-3333-3333-3333-333333333333");
        /// <summary>
        /// Assert increments assertions on every check, passing or failing; Run zeroes both
        /// counters before the first case and prints them only after every group has passed.
        /// </summary>
        private static int assertions;
        private static int cases;

        /// <summary>
        /// Precondition: no session may be active on entry, because this method owns the session
        /// and clears it in finally whatever happens; it throws before changing anything otherwise.
        /// Theme and culture are read first so finally can put them back even when a case throws.
        /// With the loop sizes below the total comes to 408 cases: 32 + 28 + 64 + 8 + 32 + 16 + 88
        /// + 140.
        /// </summary>
        internal static void Run()
        {
            var theme = Setings.Default.ThemeMode;
            var culture = Thread.CurrentThread.CurrentCulture;
            if (SessionContext.IsAuthenticated)
            {
                throw new InvalidOperationException("Owned test needs an empty initial session.");
            }

            assertions = 0;
            cases = 0;
            // Every case runs as this user name and role; IngredientService.Submit checks that the
            // actor it receives carries exactly these two values, so the session started here is
            // part of the fixture.
            SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
            try
            {
                // ar-SA's default calendar is not Gregorian, so the period checks that grid text
                // and close confirmations still show the Gregorian year are only meaningful under
                // this culture. The culture is set once for all groups and restored in finally.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("ar-SA");
                // 8 scenarios × 2 languages × 2 themes = 32 cases. A scenario such as
                // permissionLost ends the session inside the fake save, so the check below starts
                // it again before the next case instead of letting later cases run
                // unauthenticated.
                foreach (var themeMode in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        foreach (var scenario in new[] { "success", "cancel", "unconfirmed", "factoryFailure", "hintFailure", "permissionLost", "preview", "reentry" })
                        {
                            if (!SessionContext.IsAuthenticated)
                            {
                                SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
                            }
                            Setings.Default.ThemeMode = themeMode;
                            VerifySettingsTaxResult(scenario, english);
                            cases++;
                        }
                    }
                }

                // 7 scenarios × 2 × 2 = 28 cases that save through the tax dialog directly rather
                // than from the settings parent.
                foreach (var themeMode in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        foreach (var scenario in new[] { "success", "cancelClose", "writeFailure", "recoveryFailure", "permissionLost", "permissionBeforeSave", "preview" })
                        {
                            if (!SessionContext.IsAuthenticated)
                            {
                                SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
                            }
                            Setings.Default.ThemeMode = themeMode;
                            VerifyTaxSettingsFollowUp(scenario, english);
                            cases++;
                        }
                    }
                }

                // 2 phases × 4 endings × 2 × 2 = 64 cases in which the tax read or save is held
                // pending and then completes normally, fails, or completes after the session ended
                // or the form was disposed.
                foreach (var themeMode in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        foreach (var phase in new[] { "read", "write" })
                        {
                            foreach (var ending in new[] { "success", "failure", "session", "dispose" })
                            {
                                if (!SessionContext.IsAuthenticated)
                                {
                                    SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
                                }
                                Setings.Default.ThemeMode = themeMode;
                                VerifyTaxSettingsLifetime(phase, ending, english);
                                cases++;
                            }
                        }
                    }
                }

                // 2 cancel values × 2 × 2 = 8 modal cases, with and without a refused close after
                // the save returns.
                foreach (var themeMode in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        foreach (var cancel in new[] { false, true })
                        {
                            if (!SessionContext.IsAuthenticated)
                            {
                                SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
                            }
                            Setings.Default.ThemeMode = themeMode;
                            VerifyTaxModalSave(english, cancel);
                            cases++;
                        }
                    }
                }

                // 8 scenarios × 2 × 2 = 32 Saudi feature cases.
                foreach (var themeMode in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        foreach (var scenario in new[] { "readFailure", "bindFailure", "uiFailure", "success", "writeFailure", "noChange", "permissionLost", "preview" })
                        {
                            if (!SessionContext.IsAuthenticated)
                            {
                                SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
                            }
                            Setings.Default.ThemeMode = themeMode;
                            VerifySaudiSettingsFollowUp(scenario, english);
                            cases++;
                        }
                    }
                }

                // No session check is needed here: the two refresh methods clear the session only
                // in their non-preview paths and start it again before returning. Four calls per
                // theme and language pair give 16 cases.
                foreach (var themeMode in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        Setings.Default.ThemeMode = themeMode;
                        VerifyCurrencyRefresh(english, false);
                        cases++;
                        VerifyCurrencyRefresh(english, true);
                        cases++;
                        VerifyPeriodRefresh(english, false);
                        cases++;
                        VerifyPeriodRefresh(english, true);
                        cases++;
                    }
                }

                foreach (var themeMode in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        // Each operation names the private click handler VerifyCurrencyFollowUp
                        // invokes. dismiss is run only with Delete; Save and System take the other
                        // seven scenarios, so one pair gives 7 + 8 + 7 = 22 cases and the group
                        // 88.
                        foreach (var operation in new[] { "Save", "Delete", "System" })
                        {
                            foreach (var scenario in new[] { "empty", "readFailure", "systemFailure", "bindFailure", "success", "writeFailure", "dismiss", "permissionLost" })
                            {
                                if (operation != "Delete" && scenario == "dismiss")
                                {
                                    continue;
                                }
                                if (!SessionContext.IsAuthenticated)
                                {
                                    SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
                                }
                                Setings.Default.ThemeMode = themeMode;
                                VerifyCurrencyFollowUp(operation, scenario, english);
                                cases++;
                            }
                        }
                    }
                }
                // These two layout checks run once, outside the theme and language loops, with the
                // session and ar-SA culture still set by this method.
                ResponsiveLayoutSelfTests.VerifyAccountingPeriodsLayout();
                ResponsiveLayoutSelfTests.VerifyCurrencySettingsLayout();
                Console.WriteLine("PASS focused currency fields/footer/refresh layout checks; no SQL.");
                Console.WriteLine("PASS existing accounting period responsive fields/footer/preview checks with refresh.");

                foreach (var themeMode in new[] { "Light", "Dark" })
                {
                    foreach (var english in new[] { false, true })
                    {
                        // Each operation is also the name of the private form method Verify
                        // invokes. readFailure, bindFailure, success and writeFailure run for all
                        // seven; the filters below keep dismiss for CloseSelected and
                        // DeactivateSelectedEvidence, invalidDate for CreatePeriod, AddIngredient
                        // and AddEvidence, and permissionLost for AddIngredient and
                        // ToggleSelectedIngredient. That is 28 + 2 + 3 + 2 = 35 per pair, 140 in
                        // all.
                        foreach (var operation in new[] { "CreatePeriod", "CloseSelected", "AddIngredient", "AddEvidence", "DeactivateSelectedEvidence", "ToggleSelectedIngredient", "SaveMapping" })
                        {
                            foreach (var scenario in new[] { "readFailure", "bindFailure", "success", "writeFailure", "dismiss", "invalidDate", "permissionLost" })
                            {
                                if (scenario == "dismiss" && operation != "CloseSelected" && operation != "DeactivateSelectedEvidence")
                                {
                                    continue;
                                }
                                if (scenario == "invalidDate" && operation != "CreatePeriod" && operation != "AddIngredient" && operation != "AddEvidence")
                                {
                                    continue;
                                }
                                if (scenario == "permissionLost" && operation != "AddIngredient" && operation != "ToggleSelectedIngredient")
                                {
                                    continue;
                                }
                                if (!SessionContext.IsAuthenticated)
                                {
                                    SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
                                }
                                Setings.Default.ThemeMode = themeMode;
                                Verify(operation, scenario, english);
                                cases++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception and rethrows, so the caller still sees the failure; the
                // summary line after the try is reached only when no case threw.
                Console.Error.WriteLine("Workspace write follow-up verification failed: " + ex);
                throw;
            }
            finally
            {
                // Runs whether the cases passed or not: the session a case may have left running
                // is cleared, and the saved theme and culture are put back, so a failing run does
                // not leave the process in the test's state.
                SessionContext.Clear();
                Setings.Default.ThemeMode = theme;
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Console.WriteLine("PASS workspace write follow-up: cases=" + cases + "; assertions=" + assertions + "; real form handlers and application fakes; ar-SA, both themes/languages; no SQL or desktop input.");
        }

        /// <summary>
        /// Opens the tax dialog from SettingsForm through its private OpenTaxSettings handler, with
        /// a factory that builds a real TaxSettingsForm around counting fakes, then checks what the
        /// parent shows afterwards. The child is scripted from its Shown event, so the script runs
        /// inside whatever dialog loop the parent uses. opens counts factory calls, reads and
        /// writes count the child's load and save delegates, hintFault lets the hintFailure hook
        /// throw only once, and childFailure carries a script exception back out.
        /// </summary>
        private static void VerifySettingsTaxResult(string scenario, bool english)
        {
            int opens = 0;
            int reads = 0;
            int writes = 0;
            bool hintFault = true;
            Exception childFailure = null;
            SettingsForm owner = null;
            // owner is assigned by the using statement below before open is ever called; the
            // closure reads the variable, not its value at creation, so it reaches the constructed
            // form. The reentry scenario calls this same delegate from inside the save.
            Action open = delegate
            {
                owner.GetType().GetMethod("OpenTaxSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, new object[] { null, EventArgs.Empty });
            };
            // The bool the parent passes must equal the english flag the parent was built with, so
            // the dialog opens in the parent's presentation language. factoryFailure throws after
            // opens is counted, before any dialog exists.
            Func<bool, TaxSettingsForm> factory = delegate (bool direction)
            {
                opens++;
                Assert(direction == english, "Tax dialog must inherit the settings presentation language.");
                if (scenario == "factoryFailure")
                {
                    throw new InvalidOperationException("QA secret tax factory");
                }
                var child = new TaxSettingsForm(false, direction,
                    delegate
                    {
                        reads++;
                        // The child always loads country SA, enabled, rate 15; the save delegate
                        // then expects rate 15.25 and country OTHER, which only the scripted edits
                        // below produce, so the check proves the parent's result comes from the
                        // submitted values.
                        return Task.FromResult(new TaxPolicy("SA", true, 15m));
                    },
                    delegate (decimal rate, bool enabled, string country)
                    {
                        writes++;
                        Assert(rate == 15.25m && enabled && country == "OTHER", "Settings result changed raw saved tax request.");
                        // permissionLost ends the session while the save is running, and reentry
                        // calls the parent's open handler from inside the save; the later opens ==
                        // 1 check requires the parent to ignore that nested request instead of
                        // opening a second dialog.
                        if (scenario == "permissionLost")
                        {
                            SessionContext.Clear();
                        }
                        if (scenario == "reentry")
                        {
                            open();
                        }
                        return Task.CompletedTask;
                    });
                child.ShowInTaskbar = false;
                child.Opacity = 0;
                child.MaximizeBox = false;
                child.Shown += delegate
                {
                    // BeginInvoke queues the script to run after the Shown handler returns, so the
                    // dialog is already displayed and inside its message loop when the controls
                    // are changed and Save is clicked.
                    child.BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            // cancel closes with no result; unconfirmed returns OK without any
                            // save having happened, and the parent must not treat that as a saved
                            // result.
                            if (scenario == "cancel")
                            {
                                child.Close();
                                return;
                            }
                            if (scenario == "unconfirmed")
                            {
                                child.DialogResult = DialogResult.OK;
                                child.Close();
                                return;
                            }
                            // The save assertion requires this list position to yield country
                            // OTHER and the rate 15.25; PerformClick then runs the real save
                            // handler.
                            child.Controls.Find("cmbTaxCountry", true).OfType<ComboBox>().Single().SelectedIndex = 2;
                            child.Controls.Find("numTaxRate", true).OfType<NumericUpDown>().Single().Value = 15.25m;
                            child.Controls.Find("btnSaveTaxSettings", true).OfType<Button>().Single().PerformClick();
                        }
                        catch (Exception ex)
                        {
                            // A failing script is kept for rethrow after the parent returns, and
                            // the child is closed so its dialog loop ends instead of leaving the
                            // test waiting.
                            childFailure = ex;
                            child.Close();
                        }
                    }));
                };
                return child;
            };
            // preview is passed as the second argument so that preview cases build the parent in
            // the state in which, per the preview assertion, no factory call, read or write may
            // happen.
            using (owner = new SettingsForm(true, scenario == "preview", english, factory))
            {
                owner.ShowInTaskbar = false;
                owner.Opacity = 0;
                owner.MaximizeBox = false;
                owner.StartPosition = FormStartPosition.Manual;
                // Far off screen, transparent, without taskbar entry or maximize, so showing a
                // real form needs no desktop interaction; every Verify method uses the same setup.
                owner.Location = new Point(-20000, -20000);
                owner.Show();
                Application.DoEvents();
                OwnedTestWindowViewport.Resize(owner, new Size(640, 500));
                // Text, bounds and window state are recorded before the dialog opens so the
                // assertions can show that the dialog changed the hint only when a save was
                // confirmed and left the parent's geometry as it was.
                var hint = (Label)Field(owner, "lblHint").GetValue(owner);
                var original = hint.Text;
                var bounds = owner.Bounds;
                var state = owner.WindowState;
                // Throws on the first hint change after a write, so the parent's display of the
                // result fails after the save has already returned; clearing hintFault first keeps
                // the later presentation refresh from throwing again.
                hint.TextChanged += delegate
                {
                    if (scenario == "hintFailure" && writes > 0 && hintFault)
                    {
                        hintFault = false;
                        throw new InvalidOperationException("QA secret saved tax hint");
                    }
                };
                // Approves any confirmation and skips the date check, since no period dates appear
                // here; captured holds only informational notices.
                var captured = Capture(open, true, false);
                // Rethrown before any assertion so a broken child script is reported as such
                // rather than as a misleading count or text mismatch.
                if (childFailure != null)
                {
                    throw new InvalidOperationException("Owned settings child failed.", childFailure);
                }
                if (scenario == "preview")
                {
                    Assert(opens == 0 && reads == 0 && writes == 0 && captured.Count == 0, "Settings preview opened a real tax workflow.");
                    return;
                }
                Assert(opens == 1, "Settings tax navigation must not open duplicate dialogs.");
                // Losing the session inside the save must close the parent with no notice, after
                // exactly one read and one write.
                if (scenario == "permissionLost")
                {
                    Assert(owner.IsDisposed && captured.Count == 0 && reads == 1 && writes == 1, "Settings session loss after modal return must close without result updates.");
                    return;
                }
                // For the remaining scenarios the parent must still be open, enabled, and at the
                // recorded bounds and window state.
                Assert(!owner.IsDisposed && owner.Enabled && owner.Bounds == bounds && owner.WindowState == state, "Settings tax dialog changed owner geometry or did not restore it.");
                if (scenario == "cancel")
                {
                    Assert(writes == 0 && captured.Count == 0 && hint.Text == original, "Cancelled tax dialog changed parent hint.");
                }
                else if (scenario == "factoryFailure" || scenario == "unconfirmed")
                {
                    // factoryFailure throws before any dialog exists and unconfirmed ends with OK
                    // but no write; in both the parent shows exactly one notice, leaves the hint
                    // as it was, and keeps the QA secret marker out of that notice.
                    Assert(writes == 0 && captured.Count == 1 && hint.Text == original && !captured[0].Contains("QA secret"), "Unconfirmed tax dialog must not claim a saved parent result.");
                }
                else
                {
                    // success, hintFailure and reentry end here. expected is the confirmed-result
                    // sentence in the active language, naming the raw country code OTHER, and it
                    // must appear both as the hint text and as its accessible name.
                    var expected = english ? "Tax policy saved. Country: OTHER; applies to new invoices." : "تم حفظ سياسة الضريبة. البلد: OTHER؛ تطبق على الفواتير الجديدة.";
                    Assert(reads == 1 && writes == 1 && hint.Text == expected && hint.AccessibleName == expected, "Settings tax result must use the confirmed country and presentation language, including accessibility.");
                    // Only hintFailure adds a notice; success and reentry must end with the hint
                    // alone.
                    Assert(captured.Count == (scenario == "hintFailure" ? 1 : 0)
                        && captured.All(notice => !notice.Contains("QA secret")), "Settings follow-up outcome must be singular and nontechnical.");
                    if (scenario == "hintFailure")
                    {
                        // The notice must say the display failed while still naming the saved
                        // country, so the user learns the save itself went through.
                        Assert(captured[0].Contains(english ? "display" : "العرض") && captured[0].Contains("OTHER"), "Saved settings hint failure must preserve the completed outcome and raw reference.");
                    }
                    // Switching language away and back must rebuild the hint from the stored
                    // result, not from another service call, so reads and writes stay at 1 and the
                    // text matches expected again.
                    owner.ApplyPresentation(!english);
                    owner.ApplyPresentation(english);
                    Assert(hint.Text == expected && hint.AccessibleName == expected && writes == 1 && reads == 1, "Settings presentation refresh lost the confirmed tax result or repeated a service call.");
                    // Height the hint needs when word-wrapped at its inner width; Math.Max keeps
                    // the proposed width at least 1 if padding exceeds the label width. The
                    // label's inner height must be at least this, or the sentence is clipped at
                    // the compact 640-pixel width.
                    var needed = TextRenderer.MeasureText(hint.Text, hint.Font, new Size(Math.Max(1, hint.Width - hint.Padding.Horizontal), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                    Assert(hint.Height - hint.Padding.Vertical >= needed, "Confirmed settings result clipped at compact width.");
                }
                owner.Close();
            }
        }

        /// <summary>
        /// Calls TaxSettingsForm's private SaveSettings directly and checks what follows a save:
        /// closing, reloading after a failure, or closing when the session has ended. completed
        /// marks a returned write and switches the loaded rate from 15 to 15.25; fault lets the
        /// cancelClose hook refuse closes until the test turns it off.
        /// </summary>
        private static void VerifyTaxSettingsFollowUp(string scenario, bool english)
        {
            int reads = 0;
            int writes = 0;
            bool completed = false;
            bool fault = true;
            Func<Task<TaxPolicy>> load = delegate
            {
                reads++;
                // Only the second and later reads fail, so the initial load succeeds and only the
                // recovery read after a failed save hits the fault.
                if (reads > 1 && scenario == "recoveryFailure")
                {
                    throw new InvalidOperationException("QA secret tax recovery");
                }
                return Task.FromResult(new TaxPolicy("SA", true, completed ? 15.25m : 15m));
            };
            Func<decimal, bool, string, Task> save = delegate (decimal rate, bool enabled, string country)
            {
                writes++;
                // The form loads SA and the test edits only the rate, so the saved country must
                // still be SA. Both failure scenarios fail the write; recoveryFailure also fails
                // the read that follows it.
                Assert(rate == 15.25m && enabled && country == "SA", "Tax save changed submitted rate, enablement or raw country.");
                if (scenario == "writeFailure" || scenario == "recoveryFailure")
                {
                    throw new InvalidOperationException("QA secret tax save");
                }
                completed = true;
                if (scenario == "permissionLost")
                {
                    SessionContext.Clear();
                }
                return Task.CompletedTask;
            };
            using (var form = new TaxSettingsForm(scenario == "preview", english, load, save))
            {
                form.ShowInTaskbar = false;
                form.Opacity = 0;
                form.MaximizeBox = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                Application.DoEvents();
                form.Controls.Find("numTaxRate", true).OfType<NumericUpDown>().Single().Value = 15.25m;
                // Refuses closes once the save has returned, so the form must report the completed
                // save while it cannot close.
                form.FormClosing += delegate (object sender, FormClosingEventArgs args)
                {
                    if (completed && fault && scenario == "cancelClose")
                    {
                        args.Cancel = true;
                    }
                };
                // Ends the session after the load but before the submit; the form must then close
                // without calling the save delegate.
                if (scenario == "permissionBeforeSave")
                {
                    SessionContext.Clear();
                }
                Action submit = delegate
                {
                    // Invoking the private handler with a null sender does not go through the
                    // button, so a disabled Save button does not stop it; later calls therefore
                    // test the handler's own guard against repeat submission.
                    typeof(TaxSettingsForm).GetMethod("SaveSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                };
                var captured = Capture(submit, true, false);
                if (scenario == "preview")
                {
                    Assert(reads == 0 && writes == 0 && captured.Count == 0, "Tax preview touched persistence.");
                    return;
                }
                if (scenario == "permissionBeforeSave")
                {
                    // reads == 1 is the initial load; the expired session must stop the form
                    // before any write.
                    Assert(reads == 1 && writes == 0 && captured.Count == 0 && form.IsDisposed, "Expired tax session must close before submitting.");
                    return;
                }
                Assert(writes == 1, "Tax save must submit once.");
                if (scenario == "cancelClose")
                {
                    Console.WriteLine("Tax follow-up: " + scenario + "/" + english + "; reads=" + reads + "; notices=" + captured.Count + "; result=" + form.DialogResult + "; disposed=" + form.IsDisposed + "; text=" + string.Join(" | ", captured));
                    // The single notice must mention the display and the saved country SA, without
                    // the marker text, and reads stays at 1, so no reload happened after the save.
                    Assert(reads == 1 && captured.Count == 1
                        && captured[0].Contains(english ? "display" : "العرض")
                        && captured[0].Contains("SA")
                        && !captured[0].Contains("QA secret"), "Returned tax save must distinguish close failure and avoid reload/repeated submission.");
                    // While the refused form stays open, Save must be disabled and the dialog
                    // result must not already read OK.
                    Assert(form.Controls.Find("btnSaveTaxSettings", true).Single().Enabled == false && form.DialogResult != DialogResult.OK, "Failed tax close must not expose save or a completed dialog result while still open.");
                    var repeated = Capture(submit, true, false);
                    Assert(writes == 1 && repeated.Count == 0, "Tax close failure repeated a returned save.");
                    // Turning fault off lets this Close succeed before the using block disposes
                    // the form.
                    fault = false;
                    form.Close();
                    return;
                }
                if (scenario == "permissionLost")
                {
                    Assert(reads == 1 && captured.Count == 0 && form.IsDisposed, "Late tax permission loss must close without rereading or success.");
                    return;
                }
                if (scenario == "success")
                {
                    Assert(form.IsDisposed && reads == 1 && captured.Count == 0, "Successful tax save must close once without reload.");
                    return;
                }
                // Left are writeFailure and recoveryFailure: the write threw, so completed stays
                // false, the form reloads once (reads 2) and shows one notice without the marker
                // text.
                Assert(!completed && reads == 2 && captured.Count == 1
                    && captured.All(notice => !notice.Contains("QA secret")), "Tax write exception must retain existing receipt recovery and safe notices.");
                if (scenario == "recoveryFailure")
                {
                    var status = form.Controls.Find("taxSettingsStatus", true).OfType<Label>().Single();
                    Assert(status.Text.Contains(english ? "Support code" : "رمز الدعم") && status.AccessibleName == status.Text && !status.Text.Contains("QA secret"), "Tax recovery failure must remain visible and accessible without technical details.");
                }
                // Save is usable again after writeFailure, whose reload succeeded, but not after
                // recoveryFailure, where the form has no current data.
                Assert(form.Controls.Find("btnSaveTaxSettings", true).Single().Enabled == (scenario != "recoveryFailure"), "Tax save availability must follow recovery load outcome.");
                form.Close();
            }
        }

        /// <summary>
        /// Holds a tax read or save open with an uncompleted TaskCompletionSource, then checks the
        /// form while busy and after the task finally completes: normally, with an error, after the
        /// session ended, or after the form was disposed. In the read phase load returns the
        /// pending readGate and no save can start; in the write phase load completes at once and
        /// save returns the pending writeGate.
        /// </summary>
        private static void VerifyTaxSettingsLifetime(string phase, string ending, bool english)
        {
            int reads = 0;
            int writes = 0;
            var readGate = new TaskCompletionSource<TaxPolicy>();
            var writeGate = new TaskCompletionSource<bool>();
            Func<Task<TaxPolicy>> load = delegate
            {
                reads++;
                return phase == "read" ? readGate.Task : Task.FromResult(new TaxPolicy("SA", true, 15m));
            };
            Func<decimal, bool, string, Task> save = delegate (decimal rate, bool enabled, string country)
            {
                writes++;
                Assert(rate == 15.25m && enabled && country == "SA", "Pending tax save changed captured request.");
                return writeGate.Task;
            };
            using (var form = new TaxSettingsForm(false, english, load, save))
            {
                form.ShowInTaskbar = false;
                form.Opacity = 0;
                form.MaximizeBox = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                Application.DoEvents();
                Action submit = delegate
                {
                    typeof(TaxSettingsForm).GetMethod("SaveSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                };
                // With the save pending, Close must be refused and the status must ask the user to
                // wait, with the same full text as its accessible name.
                if (phase == "write")
                {
                    form.Controls.Find("numTaxRate", true).OfType<NumericUpDown>().Single().Value = 15.25m;
                    submit();
                    form.Close();
                    var blocked = form.Controls.Find("taxSettingsStatus", true).OfType<Label>().Single();
                    Assert(!form.IsDisposed && blocked.Text.Contains(english ? "wait" : "انتظر") && blocked.AccessibleName == blocked.Text, "Pending tax save must block close with a full accessible wait message.");
                }
                // busy is the form's private flag; neither gate has completed yet, so it must
                // still be set and Save disabled.
                Assert((bool)Field(form, "busy").GetValue(form) && form.Controls.Find("btnSaveTaxSettings", true).Single().Enabled == false, "Pending tax operation must keep Save disabled.");
                // A second submit while busy must not reach the delegate: writes stays 1 in the
                // write phase and 0 in the read phase.
                submit();
                Assert(writes == (phase == "write" ? 1 : 0), "Pending tax callback submitted again.");
                // session and dispose endings happen before the gate completes, so the form's
                // continuation meets an unauthorized or disposed form.
                if (ending == "session")
                {
                    SessionContext.Clear();
                }
                if (ending == "dispose")
                {
                    form.Dispose();
                }
                var captured = Capture(delegate
                {
                    if (phase == "read")
                    {
                        if (ending == "failure")
                        {
                            readGate.SetException(new InvalidOperationException("QA secret delayed tax read"));
                        }
                        else
                        {
                            readGate.SetResult(new TaxPolicy("SA", true, 15m));
                        }
                    }
                    else if (ending == "failure")
                    {
                        writeGate.SetException(new InvalidOperationException("QA secret delayed tax save"));
                    }
                    else
                    {
                        writeGate.SetResult(true);
                    }
                    // Completing the gate lets the form's continuation run once messages are
                    // pumped; the loop pumps until the form is disposed or no longer busy, and the
                    // five-second limit turns a continuation that never finishes into a
                    // TimeoutException instead of a hang.
                    var watch = Stopwatch.StartNew();
                    while (!form.IsDisposed && (bool)Field(form, "busy").GetValue(form))
                    {
                        Application.DoEvents();
                        if (watch.ElapsedMilliseconds > 5000)
                        {
                            throw new TimeoutException("Owned pending tax operation did not settle.");
                        }
                    }
                }, true, false);
                // A late result after session loss or disposal must do nothing: the form stays
                // disposed, one read in total and no notice.
                if (ending == "session" || ending == "dispose")
                {
                    Assert(form.IsDisposed && reads == 1 && captured.Count == 0, "Late tax result must not populate a disposed or unauthorized window or trigger another read/notice.");
                    return;
                }
                if (ending == "failure")
                {
                    // A failed write leads to one notice and a recovery read (reads 2); a failed
                    // initial read shows no notice and is reported through the status label
                    // instead.
                    Assert((phase == "write" ? captured.Count == 1 : captured.Count == 0)
                        && captured.All(notice => !notice.Contains("QA secret"))
                        && reads == (phase == "write" ? 2 : 1), "Delayed tax failure must show one safe notice and preserve receipt recovery.");
                    if (phase == "read")
                    {
                        var status = form.Controls.Find("taxSettingsStatus", true).OfType<Label>().Single();
                        Assert(status.Text.Contains(english ? "Support code" : "رمز الدعم") && status.AccessibleName == status.Text && !status.Text.Contains("QA secret"), "Delayed tax read failure must remain visible and accessible without technical details.");
                    }
                    // Save is enabled only after the write failure, whose recovery read succeeded;
                    // after a failed initial read there is no data to save.
                    Assert(form.Controls.Find("btnSaveTaxSettings", true).Single().Enabled == (phase == "write"), "Delayed tax failure must follow recovered load state.");
                    form.Close();
                    return;
                }
                if (phase == "write")
                {
                    Assert(form.IsDisposed && reads == 1 && captured.Count == 0, "Delayed returned tax save must close without rereading.");
                    return;
                }
                // loaded is the form's private flag for a completed read; after a successful
                // delayed read the form must stay open and show no notice.
                Assert(!form.IsDisposed && (bool)Field(form, "loaded").GetValue(form) && captured.Count == 0, "Current delayed tax read must populate and enable the window.");
                form.Close();
            }
        }

        /// <summary>
        /// Runs TaxSettingsForm through ShowDialog with an owner to check the result the modal loop
        /// returns. With cancel set, fault starts true so the FormClosing hook refuses the first
        /// close after the write; the script checks the form is still open and then allows the
        /// close, which ends the loop with Cancel. Without cancel the save alone must end the loop
        /// with OK.
        /// </summary>
        private static void VerifyTaxModalSave(bool english, bool cancel)
        {
            int reads = 0;
            int writes = 0;
            bool fault = cancel;
            Exception callbackFailure = null;
            DialogResult result = DialogResult.None;
            // A plain Form is the owner so the later Enabled check shows that the modal loop
            // released it.
            using (var owner = new Form { ShowInTaskbar = false, Opacity = 0, StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000) })
            using (var form = new TaxSettingsForm(false, english,
                delegate { reads++; return Task.FromResult(new TaxPolicy("SA", true, 15m)); },
                delegate (decimal rate, bool enabled, string country)
                {
                    writes++;
                    return Task.CompletedTask;
                }))
            {
                owner.Show();
                form.ShowInTaskbar = false;
                form.Opacity = 0;
                form.MaximizeBox = false;
                form.FormClosing += delegate (object sender, FormClosingEventArgs args)
                {
                    if (writes > 0 && fault && cancel)
                    {
                        args.Cancel = true;
                    }
                };
                form.Shown += delegate
                {
                    // Queued from Shown so the script runs inside the modal loop after the dialog
                    // is displayed.
                    form.BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            form.Controls.Find("numTaxRate", true).OfType<NumericUpDown>().Single().Value = 15.25m;
                            form.Controls.Find("btnSaveTaxSettings", true).OfType<Button>().Single().PerformClick();
                            // The check runs right after the click, so a successful save must set
                            // DialogResult to OK before the loop ends, not later.
                            if (!cancel && form.DialogResult != DialogResult.OK)
                            {
                                throw new InvalidOperationException("Successful modal tax save did not preserve OK for the modal loop.");
                            }
                            if (cancel)
                            {
                                // After the refused close the dialog must still be visible, have
                                // no result yet and keep Save disabled; clearing fault then lets
                                // Close end the loop.
                                Assert(form.Visible && form.DialogResult == DialogResult.None && form.Controls.Find("btnSaveTaxSettings", true).Single().Enabled == false, "Cancelled modal tax close must remain open without repeat-save or success result.");
                                fault = false;
                                form.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is kept for after ShowDialog returns; fault is cleared so
                            // this close is not refused and the modal loop can end.
                            callbackFailure = ex;
                            fault = false;
                            form.Close();
                        }
                    }));
                };
                var captured = Capture(delegate
                {
                    result = form.ShowDialog(owner);
                }, true, false);
                if (callbackFailure != null)
                {
                    throw new InvalidOperationException("Owned modal tax callback failed.", callbackFailure);
                }
                // Cancel flow: one notice and result Cancel; normal flow: no notice and OK; both
                // read and write exactly once.
                Assert(reads == 1 && writes == 1 && captured.Count == (cancel ? 1 : 0) && result == (cancel ? DialogResult.Cancel : DialogResult.OK), "Tax modal save result, notice count or read/write count changed.");
                Assert(owner.Enabled && !owner.IsDisposed, "Tax modal return did not restore its owner.");
                owner.Close();
            }
        }

        /// <summary>
        /// Saves one feature mode change through SaudiCommercialSettingsForm's private SaveChanges
        /// and checks the follow-up. completed switches the loaded mode from Disabled to Simulator
        /// and arms the fault hooks, so they strike only after the write; fault is cleared before
        /// the recovery form is opened.
        /// </summary>
        private static void VerifySaudiSettingsFollowUp(string scenario, bool english)
        {
            bool completed = false;
            bool fault = true;
            int reads = 0;
            int writes = 0;
            Func<IReadOnlyList<SaudiCommercialFeature>> load = delegate
            {
                reads++;
                // readFailure fails only reads after a completed write, so the initial load
                // succeeds and the reload after the save fails.
                if (completed && fault && scenario == "readFailure")
                {
                    throw new InvalidOperationException("QA secret feature read");
                }
                // The key and the reason contain braces, and the save assertion compares them
                // exactly, so the raw text must reach the delegate without any formatting step
                // applied.
                return new[] { new SaudiCommercialFeature("QA-{0}", "QA feature", "QA description") { Mode = completed ? SaudiFeatureMode.Simulator : SaudiFeatureMode.Disabled } };
            };
            Action<IReadOnlyDictionary<string, SaudiFeatureMode>, string> save = delegate (IReadOnlyDictionary<string, SaudiFeatureMode> changes, string reason)
            {
                writes++;
                Assert(changes.Count == 1 && changes["QA-{0}"] == SaudiFeatureMode.Simulator && reason == "QA {0} سبب", "Feature save changed raw key, mode or audit reason.");
                if (scenario == "writeFailure")
                {
                    throw new InvalidOperationException("QA secret feature write");
                }
                completed = true;
                if (scenario == "permissionLost")
                {
                    SessionContext.Clear();
                }
            };
            using (var form = new SaudiCommercialSettingsForm(scenario == "preview", english, load, save))
            {
                form.ShowInTaskbar = false;
                form.Opacity = 0;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.MaximizeBox = false;
                form.Show();
                Application.DoEvents();
                var grid = (DataGridView)Field(form, "grid").GetValue(form);
                foreach (var containerName in new[] { "saudiCommercialHeader", "saudiCommercialBody", "saudiCommercialCard", "saudiCommercialReasonPanel", "saudiCommercialReasonFrame", "saudiCommercialActions" })
                {
                    var container = form.Controls.Find(containerName, true).Single();
                    // In English, accessible names must not contain characters from the
                    // U+0600–U+06FF block; in Arabic they are only checked to be non-blank.
                    Assert(!string.IsNullOrWhiteSpace(container.AccessibleName) && (!english || !container.AccessibleName.Any(c => c >= '\u0600' && c <= '\u06ff')), "Feature container needs an explicit accessible name in the presentation language: " + containerName);
                }
                Assert(grid.Columns["Description"].DefaultCellStyle.WrapMode == DataGridViewTriState.True && grid.AutoSizeRowsMode == DataGridViewAutoSizeRowsMode.AllCells, "Feature descriptions must wrap and grow rows rather than truncate.");
                var reason = (TextBox)Field(form, "reasonText").GetValue(form);
                reason.Text = "QA {0} سبب";
                if (scenario != "noChange")
                {
                    // The cell takes the displayed mode name in the current language; the save
                    // must still receive the enum value Simulator for the raw key. noChange leaves
                    // the grid untouched, so nothing should be saved.
                    grid.Rows[0].Cells["RequestedMode"].Value = english ? "Simulator" : "محاكاة";
                }
                // bindFailure throws when rows are added after the write returned, which happens
                // during the reload after the save.
                grid.RowsAdded += delegate
                {
                    if (completed && fault && scenario == "bindFailure")
                    {
                        throw new InvalidOperationException("QA secret feature binding");
                    }
                };
                // uiFailure throws when the reason box is emptied after a completed save, which
                // the successful path does to clear the submitted reason.
                reason.TextChanged += delegate
                {
                    if (completed && fault && scenario == "uiFailure" && reason.Text.Length == 0)
                    {
                        throw new InvalidOperationException("QA secret reason presentation");
                    }
                };
                Action submit = delegate
                {
                    form.GetType().GetMethod("SaveChanges", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                };
                var captured = Capture(submit, true, false);
                if (scenario == "preview")
                {
                    Assert(reads == 0 && writes == 0 && captured.Count == 0, "Feature preview must not read or save.");
                    return;
                }
                if (scenario == "noChange")
                {
                    Assert(writes == 0 && captured.Count == 0, "Unchanged feature settings must not save.");
                    return;
                }
                Assert(writes == 1, "Feature action must submit once.");
                if (scenario == "permissionLost")
                {
                    Assert(reads == 1 && captured.Count == 0 && form.IsDisposed, "Feature session loss after write must close without rereading or success.");
                    return;
                }
                // Every remaining scenario, success included, ends with exactly one notice without
                // the marker text.
                Assert(captured.Count == 1 && !captured[0].Contains("QA secret"), "Feature outcome must be singular and avoid technical details.");
                if (scenario == "readFailure" || scenario == "bindFailure" || scenario == "uiFailure")
                {
                    // After a failed reload, binding or reason update, the notice must mention the
                    // display and keep the raw key, because the save itself went through.
                    Assert(completed && captured[0].Contains(english ? "display" : "العرض") && captured[0].Contains("QA-{0}"), "Returned feature save must distinguish follow-up failure and retain raw key reference.");
                    // saveButton and grid are private fields; both must be disabled so the stale
                    // list cannot be edited or saved again, and a direct handler call must not
                    // write.
                    Assert(((Control)Field(form, "saveButton").GetValue(form)).Enabled == false && grid.Enabled == false, "Stale feature controls must prevent edits and resubmission.");
                    var repeated = Capture(submit, true, false);
                    Assert(writes == 1 && repeated.Count == 0, "Stale feature settings handler repeated a returned save.");
                    form.Close();
                    // fault is cleared after the stale form closes, so the reopened form loads
                    // successfully; it shows Simulator, matching the earlier save, so invoking
                    // SaveChanges there must neither write nor notify.
                    fault = false;
                    using (var reopened = new SaudiCommercialSettingsForm(false, english, load, save))
                    {
                        reopened.ShowInTaskbar = false;
                        reopened.Opacity = 0;
                        reopened.MaximizeBox = false;
                        reopened.Show();
                        Application.DoEvents();
                        Assert(((Control)Field(reopened, "saveButton").GetValue(reopened)).Enabled, "Feature read recovery must restore actions after reopen.");
                        var recovered = Capture(delegate
                        {
                            reopened.GetType().GetMethod("SaveChanges", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(reopened, new object[] { null, EventArgs.Empty });
                        }, true, false);
                        Assert(writes == 1 && recovered.Count == 0, "Reopened current feature modes must not repeat the save.");
                        reopened.Close();
                        return;
                    }
                }
                if (scenario == "writeFailure")
                {
                    // A rejected write keeps the reason text and skips the reload (reads 1); a
                    // successful one reloads once (reads 2) and clears the reason.
                    Assert(!completed && reads == 1 && reason.Text == "QA {0} سبب", "Rejected feature write must retain reason and avoid success/reload.");
                }
                else
                {
                    Assert(completed && reads == 2 && reason.Text.Length == 0, "Successful feature save must reload once and clear its submitted reason.");
                }
                form.Close();
            }
        }

        /// <summary>
        /// Exercises CurrencySettingsForm's Refresh button and F5 with an unsaved draft in the
        /// editor. Every write delegate counts the attempt and throws, so the form must reach none
        /// of them. shape picks the table returned (0 both rows, 1 only row 8, 2 empty),
        /// serverSystem sets row 7's system flag, and readFault makes reads throw.
        /// </summary>
        private static void VerifyCurrencyRefresh(bool english, bool preview)
        {
            int reads = 0;
            int systemReads = 0;
            int writes = 0;
            int shape = 0;
            bool readFault = false;
            bool serverSystem = false;
            Func<DataTable> load = delegate
            {
                reads++;
                if (readFault)
                {
                    throw new InvalidOperationException("QA refresh secret");
                }
                var table = new DataTable();
                table.Columns.Add("الرقم", typeof(int));
                table.Columns.Add("الدولة");
                table.Columns.Add("العملة");
                table.Columns.Add("الرمز");
                table.Columns.Add("الاختصار");
                table.Columns.Add("عملة النظام", typeof(bool));
                // Row order depends on the read count: the first read returns 7 then 8, later
                // reads 8 then 7, so a selection kept by row position would land on the wrong
                // record after refresh.
                if (shape != 2 && reads > 1)
                {
                    table.Rows.Add(8, "Other", "Other", "OTH", "O", false);
                }
                if (shape == 0)
                {
                    table.Rows.Add(7, "QA", "Saved", "SAV", "S", serverSystem);
                }
                if (shape != 2 && reads == 1)
                {
                    table.Rows.Add(8, "Other", "Other", "OTH", "O", false);
                }
                return table;
            };
            using (var form = new CurrencySettingsForm(preview, english, load,
                delegate
                {
                    systemReads++;
                    return new CurrencyInfo { CurrencyCode = "SYS", CurrencyNameAr = "QA" };
                },
                delegate (CurrencyInfo row)
                {
                    writes++;
                    throw new InvalidOperationException("Refresh must not save.");
                },
                delegate (int id)
                {
                    writes++;
                    throw new InvalidOperationException("Refresh must not delete.");
                },
                delegate (int id)
                {
                    writes++;
                    throw new InvalidOperationException("Refresh must not set currency.");
                }))
            {
                form.ShowInTaskbar = false;
                form.Opacity = 0;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.MaximizeBox = false;
                form.Show();
                Application.DoEvents();
                var refresh = form.Controls.Find("refreshCurrencies", true).OfType<Button>().SingleOrDefault();
                Assert(refresh != null, "Currency window needs a direct Refresh action.");
                // assertDraft checks after each refresh that these four editor fields still hold
                // the draft texts rather than the reloaded record.
                var fields = new[] { "txtCountry", "txtCurrencyName", "txtCurrencyCode", "txtCurrencySymbol" };
                var draft = new[] { "Draft {0}", "مسودة", "QAX", "ر" };
                Action setDraft = delegate
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        SetText(form, fields[i], draft[i]);
                    }
                    ((CheckBox)Field(form, "chkSystemCurrency").GetValue(form)).Checked = false;
                };
                Action assertDraft = delegate
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        Assert(((Control)Field(form, fields[i]).GetValue(form)).Text == draft[i], "Currency refresh changed raw draft fields.");
                    }
                };
                setDraft();
                // Identity held before the refresh; with the rows reordered it must come back
                // unchanged.
                int selected = (int)Field(form, "selectedCurrencyId").GetValue(form);
                refresh.PerformClick();
                assertDraft();
                // reads and systemReads of 2 are the initial load plus one refresh; preview reads
                // nothing at all.
                Assert(writes == 0 && reads == (preview ? 0 : 2) && systemReads == (preview ? 0 : 2), "Refresh must only read once; preview must read nothing.");
                Assert((int)Field(form, "selectedCurrencyId").GetValue(form) == selected, "Refresh must preserve selected identity despite row reorder.");
                // Calls the protected Control.OnKeyDown with F5 directly, reaching the form's key
                // handling without desktop input.
                Action keyboard = delegate
                {
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { new KeyEventArgs(Keys.F5) });
                };
                if (preview)
                {
                    keyboard();
                    assertDraft();
                    Assert(reads == 0 && writes == 0, "Preview F5 touched persistence.");
                    return;
                }
                // Reloads with row 7 marked as the system currency while the draft's checkbox
                // stays unchecked: delete must follow the reloaded server value, and a direct
                // handler call must show one notice without deleting.
                serverSystem = true;
                refresh.PerformClick();
                assertDraft();
                Assert(((Control)Field(form, "btnDelete").GetValue(form)).Enabled == false, "Fresh server system-currency state must prevent deletion despite unchecked draft.");
                var protectedDelete = Capture(delegate
                {
                    form.GetType().GetMethod("btnDelete_Click", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { null, EventArgs.Empty });
                }, true, false);
                Assert(writes == 0 && protectedDelete.Count == 1, "Direct deletion must respect fresh server system-currency state.");
                serverSystem = false;
                // shape 1 drops row 7: the refresh shows one notice, resets selectedCurrencyId to
                // 0 and disables Save, so the draft can neither update a record that no longer
                // exists nor be saved as a new one. The direct btnSave_Click call checks the
                // handler itself.
                shape = 1;
                var missing = Capture(delegate
                {
                    refresh.PerformClick();
                }, true, false);
                assertDraft();
                Assert(missing.Count == 1 && (int)Field(form, "selectedCurrencyId").GetValue(form) == 0 && ((Control)Field(form, "btnSave").GetValue(form)).Enabled == false, "Missing record must preserve draft but block implicit create or stale update.");
                form.GetType().GetMethod("btnSave_Click", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { null, EventArgs.Empty });
                Assert(writes == 0, "Missing-record draft was silently resubmitted.");
                // After ClearEditor the same draft is an explicit new record, so refresh keeps
                // identity 0 and leaves Save enabled.
                Invoke(form, "ClearEditor");
                setDraft();
                refresh.PerformClick();
                assertDraft();
                Assert((int)Field(form, "selectedCurrencyId").GetValue(form) == 0 && ((Control)Field(form, "btnSave").GetValue(form)).Enabled, "Explicit new draft must stay new across refresh.");
                // Restores both rows and selects row 7 through the real selection handler, then
                // fails the next refresh: the notice must be the load-failure text without the
                // save-related warning or the exception message, Refresh stays usable and Save is
                // blocked.
                shape = 0;
                refresh.PerformClick();
                var grid = (DataGridView)Field(form, "gridCurrencies").GetValue(form);
                grid.ClearSelection();
                grid.Rows.Cast<DataGridViewRow>().Single(row => Convert.ToInt32(row.Cells["الرقم"].Value) == 7).Selected = true;
                form.GetType().GetMethod("gridCurrencies_SelectionChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { grid, EventArgs.Empty });
                setDraft();
                readFault = true;
                var notices = Capture(delegate
                {
                    refresh.PerformClick();
                }, true, false);
                assertDraft();
                Assert(notices.Count == 1 && ((IControl)refresh).Enabled && ((Control)Field(form, "btnSave").GetValue(form)).Enabled == false, "Failed refresh must remain retryable with stale writes blocked.");
                Assert(!notices[0].Contains("QA refresh secret")
                    && notices[0].Contains(english ? "Currencies could not be loaded" : "تعذر تحميل العملات")
                    && !notices[0].Contains(english ? "If the operation involves saving" : "إذا كانت العملية تتضمن حفظاً"), "A read failure must show safe, relevant retry guidance without save warnings.");
                // F5 takes the same path as Refresh: the draft stays, Save is enabled again and
                // identity 7 is restored.
                readFault = false;
                keyboard();
                assertDraft();
                Assert(((Control)Field(form, "btnSave").GetValue(form)).Enabled && (int)Field(form, "selectedCurrencyId").GetValue(form) == 7, "F5 must recover through the same draft-preserving path.");
                // An empty reload while a record is selected keeps the draft and blocks Save
                // rather than saving the draft as new.
                shape = 2;
                Capture(delegate
                {
                    refresh.PerformClick();
                }, true, false);
                assertDraft();
                Assert(grid.Rows.Count == 0 && ((Control)Field(form, "btnSave").GetValue(form)).Enabled == false, "Empty refresh of existing record must keep draft without implicit creation.");
                // dispatches fixes the read count so the F5 after the session ends can be shown to
                // read nothing; the form must close, and the session is restarted for the
                // following cases.
                int dispatches = reads;
                SessionContext.Clear();
                keyboard();
                Assert(form.IsDisposed && reads == dispatches && writes == 0, "Expired session refresh must close without reads or writes.");
                SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
            }
        }

        /// <summary>
        /// Runs one currency write (save, delete or set-system) through its private click handler
        /// and checks the reload that follows. The three write delegates each assert they got row 7
        /// and share submit, which counts the write, fails it in writeFailure, marks completion and
        /// ends the session in permissionLost. completed arms the read, system-read and binding
        /// faults so they strike only the reload; faultEnabled turns them off for the reopened
        /// form.
        /// </summary>
        private static void VerifyCurrencyFollowUp(string operation, string scenario, bool english)
        {
            bool completed = false;
            bool faultEnabled = true;
            int reads = 0;
            int systemReads = 0;
            int writes = 0;
            Func<DataTable> load = delegate
            {
                reads++;
                if (completed && faultEnabled && scenario == "readFailure")
                {
                    throw new InvalidOperationException("QA secret connection failure");
                }
                var table = new DataTable();
                table.Columns.Add("الرقم", typeof(int));
                table.Columns.Add("الدولة");
                table.Columns.Add("العملة");
                table.Columns.Add("الرمز");
                table.Columns.Add("الاختصار");
                table.Columns.Add("عملة النظام", typeof(bool));
                // In empty, the reload after the write returns no rows and the system currency
                // read returns a blank CurrencyInfo.
                if (!completed || scenario != "empty")
                {
                    table.Rows.Add(7, "QA {0}", "Save", "QAX", "ر", false);
                }
                return table;
            };
            Func<CurrencyInfo> systemLoad = delegate
            {
                systemReads++;
                if (completed && faultEnabled && scenario == "systemFailure")
                {
                    throw new InvalidOperationException("QA secret system read failure");
                }
                return completed && scenario == "empty"
                    ? new CurrencyInfo()
                    : new CurrencyInfo { CurrencyId = 7, CurrencyCode = "QAX", CurrencyNameAr = "Save", CurrencySymbol = "ر" };
            };
            Action submit = delegate
            {
                writes++;
                if (scenario == "writeFailure")
                {
                    throw new InvalidOperationException("QA secret write failure");
                }
                completed = true;
                if (scenario == "permissionLost")
                {
                    SessionContext.Clear();
                }
            };
            using (var form = new CurrencySettingsForm(false, english, load, systemLoad,
                delegate (CurrencyInfo row)
                {
                    Assert(row.CurrencyId == 7 && row.CountryNameAr == "QA {0}" && row.CurrencyCode == "QAX", "Currency save changed raw identity or input.");
                    submit();
                },
                delegate (int id)
                {
                    Assert(id == 7, "Currency delete changed identity.");
                    submit();
                },
                delegate (int id)
                {
                    Assert(id == 7, "Currency system selection changed identity.");
                    submit();
                }))
            {
                form.ShowInTaskbar = false;
                form.Opacity = 0;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.MaximizeBox = false;
                form.Show();
                Application.DoEvents();
                var grid = (DataGridView)Field(form, "gridCurrencies").GetValue(form);
                // bindFailure throws when the grid finishes binding after the write, i.e. during
                // the post-save reload.
                grid.DataBindingComplete += delegate
                {
                    if (completed && faultEnabled && scenario == "bindFailure")
                    {
                        throw new InvalidOperationException("QA secret binding failure");
                    }
                };
                // Selecting the only row and calling the selection handler loads row 7 into the
                // editor, so each write carries identity 7.
                grid.Rows[0].Selected = true;
                form.GetType().GetMethod("gridCurrencies_SelectionChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { grid, EventArgs.Empty });
                string handler = operation == "Save" ? "btnSave_Click" : operation == "Delete" ? "btnDelete_Click" : "btnSetSystem_Click";
                Action clickCurrency = delegate
                {
                    form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { null, EventArgs.Empty });
                };
                // dismiss answers No to the confirmation; every other scenario answers Yes.
                var currencyNotices = Capture(clickCurrency, scenario != "dismiss", false);
                if (scenario == "dismiss")
                {
                    Assert(writes == 0 && currencyNotices.Count == 0, "Dismissing currency deletion must not write or report completion.");
                    return;
                }
                Assert(writes == 1, "Currency action must write once.");
                if (scenario == "permissionLost")
                {
                    // reads and systemReads of 1 are the initial load only; after the session ends
                    // the form must close without reloading or reporting success.
                    Assert(reads == 1 && systemReads == 1 && currencyNotices.Count == 0 && form.IsDisposed, "Currency post-write session loss must close without reading or showing success.");
                    return;
                }
                // One notice only, so a failed reload must not add a load error next to a success
                // message.
                Assert(currencyNotices.Count == 1, "Currency result must show a single outcome, not load error plus success.");
                Assert(!currencyNotices[0].Contains("QA secret"), "Currency notification leaked technical failure details.");
                if (scenario == "readFailure" || scenario == "systemFailure" || scenario == "bindFailure")
                {
                    // The notice must mention the display because the write completed; then all
                    // three write buttons must be disabled.
                    Assert(completed && currencyNotices[0].Contains(english ? "display" : "العرض"), "Completed currency write must distinguish display refresh failure.");
                    foreach (var button in new[] { "btnSave", "btnDelete", "btnSetSystem" })
                    {
                        Assert(((Control)Field(form, button).GetValue(form)).Enabled == false, "Stale currencies must disable further writes.");
                    }
                    // After ClearEditor each of the three handlers is called directly; writes
                    // stays 1 and no notice appears, so the stale lock does not depend on the
                    // editor contents or on the buttons' Enabled state.
                    Invoke(form, "ClearEditor");
                    string[] handlers = { "btnSave_Click", "btnDelete_Click", "btnSetSystem_Click" };
                    for (int currencyHandler = 0; currencyHandler < handlers.Length; currencyHandler++)
                    {
                        string staleHandler = handlers[currencyHandler];
                        var repeated = Capture(delegate
                        {
                            form.GetType().GetMethod(staleHandler, BindingFlags.Instance | BindingFlags.NonPublic)
                                .Invoke(form, new object[] { null, EventArgs.Empty });
                        }, true, false);
                        Assert(writes == 1 && repeated.Count == 0, "A stale currency handler must not repeat a completed write, even after clearing the editor.");
                    }
                    form.Close();
                    // The reopened form uses write delegates that throw, and faults are off, so it
                    // must load, enable Save and leave writes at 1.
                    faultEnabled = false;
                    using (var reopened = new CurrencySettingsForm(false, english, load, systemLoad,
                        delegate (CurrencyInfo row)
                        {
                            throw new InvalidOperationException("Reopening must not save.");
                        },
                        delegate (int id)
                        {
                            throw new InvalidOperationException("Reopening must not delete.");
                        },
                        delegate (int id)
                        {
                            throw new InvalidOperationException("Reopening must not change the system currency.");
                        }))
                    {
                        reopened.ShowInTaskbar = false;
                        reopened.Opacity = 0;
                        reopened.MaximizeBox = false;
                        reopened.StartPosition = FormStartPosition.Manual;
                        reopened.Location = new Point(-20000, -20000);
                        reopened.Show();
                        Application.DoEvents();
                        Assert(writes == 1 && ((Control)Field(reopened, "btnSave").GetValue(reopened)).Enabled, "Reopening after read recovery must restore actions without repeating the write.");
                        reopened.Close();
                    }
                }
                else if (scenario == "writeFailure")
                {
                    Assert(!completed && reads == 1, "Failed currency write must not refresh or report completion.");
                }
                else
                {
                    // A plain successful write reloads both the list and the system currency once
                    // more (2 each).
                    Assert(completed && reads == 2 && systemReads == 2, "Successful currency action must refresh both views once.");
                }
                // In empty the editor must drop the old identity and fields and disable delete and
                // set-system; calling the handler again shows one validation notice and writes
                // nothing.
                if (scenario == "empty")
                {
                    Assert(grid.Rows.Count == 0 && (int)Field(form, "selectedCurrencyId").GetValue(form) == 0, "An empty currency list must discard the previous editor identity.");
                    foreach (var fieldName in new[] { "txtCountry", "txtCurrencyName", "txtCurrencyCode", "txtCurrencySymbol" })
                    {
                        Assert(string.IsNullOrEmpty(((Control)Field(form, fieldName).GetValue(form)).Text), "An empty currency list must clear previous record fields.");
                    }
                    Assert(((Control)Field(form, "btnDelete").GetValue(form)).Enabled == false && ((Control)Field(form, "btnSetSystem").GetValue(form)).Enabled == false, "An empty currency list must disable selected-record actions.");
                    var emptyHandler = Capture(clickCurrency, true, false);
                    Assert(writes == 1 && emptyHandler.Count == 1, "Empty-list editor must validate instead of resubmitting the previous currency.");
                }
                form.Close();
            }
        }
        /// <summary>
        /// Covers accounting-period create and close and the active-ingredient operations with one
        /// State object shared by the delegates or IngredientService, so reads and writes are
        /// counted the same way in both forms. operation is also the name of the private
        /// parameterless method invoked on the form, and period chooses which form is built.
        /// </summary>
        private static void Verify(string operation, string scenario, bool english)
        {
            bool period = operation == "CreatePeriod" || operation == "CloseSelected";
            var state = new State { Operation = operation, Scenario = scenario };
            Func<DataTable> periodLoad = delegate
            {
                state.Read();
                var table = new DataTable();
                table.Columns.Add("معرف الفترة", typeof(Guid));
                table.Columns.Add("من", typeof(DateTime));
                table.Columns.Add("إلى", typeof(DateTime));
                table.Columns.Add("الحالة");
                table.Columns.Add("وقت الإقفال", typeof(DateTime));
                table.Columns.Add("أقفلها");
                table.Columns.Add("ملاحظات");
                // After a completed create the reload shows CreatedId in place of Id, and after a
                // completed close the status column takes its other value, so reload and re-entry
                // checks can tell the written state apart.
                table.Rows.Add(state.Completed && operation == "CreatePeriod" ? CreatedId : Id, new DateTime(2026, 1, 1),
                    new DateTime(2026, 12, 31), state.Completed && operation == "CloseSelected" ? "مقفلة" : "مفتوحة", DBNull.Value, "", "QA");
                return table;
            };
            Form form = period
                ? (Form)new AccountingPeriodManagementForm(false, periodLoad,
                    delegate (DateTime from, DateTime to, string note)
                    {
                        Assert(from == new DateTime(2026, 1, 1) && to == new DateTime(2026, 12, 31) && note == "QA notes {0}", "Period request changed dates or raw notes.");
                        state.Write();
                        return CreatedId;
                    },
                    delegate (Guid id, string note)
                    {
                        Assert(id == Id && note == "QA notes {0}", "Period close changed identity or raw notes.");
                        state.Write();
                    })
                : new ActiveIngredientManagementForm(false, new IngredientService(state));
            using (form)
            {
            // ApplyPresentation is called before Show so the form is first displayed in the chosen
            // language.
            if (period)
            {
                ((AccountingPeriodManagementForm)form).ApplyPresentation(english);
            }
            else
            {
                ((ActiveIngredientManagementForm)form).ApplyPresentation(english);
            }
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-20000, -20000);
            form.ShowInTaskbar = false;
            form.Opacity = 0;
            form.MaximizeBox = false;
            form.Show();
            Application.DoEvents();
            var gridName = period ? "grid" : "ingredients";
            var grid = (DataGridView)Field(form, gridName).GetValue(form);
            Assert(grid.Rows.Count > 0, "Workspace fixture must bind a real row.");
            // DataGridView refuses an invisible cell as current cell, so the first visible cell of
            // row 0 is used.
            grid.CurrentCell = grid.Rows[0].Cells.Cast<DataGridViewCell>().First(c => c.Visible);
            grid.Rows[0].Selected = true;
            if (period)
            {
                // These draft values match exactly what the create and close delegates and
                // IngredientService assert.
                AntdDateInput.SetDate((DatePicker)Field(form, "fromDate").GetValue(form), new DateTime(2026, 1, 1));
                AntdDateInput.SetDate((DatePicker)Field(form, "toDate").GetValue(form), new DateTime(2026, 12, 31));
                ((TextBox)Field(form, "notes").GetValue(form)).Text = "QA notes {0}";
            }
            else
            {
                SetText(form, "arabicName", "QA-{0}-شركة");
                SetText(form, "latinName", "Save");
                SetText(form, "sourceTitle", "QA source {0}");
                SetText(form, "publisher", "QA publisher");
                SetText(form, "sourceUrl", "https://example.invalid/qa");
                SetText(form, "strength", "5");
                SetText(form, "strengthUnit", "mg");
            }
            // For periods the end date is moved before the start; for ingredients the retrieval
            // date is cleared and given unparseable text.
            if (scenario == "invalidDate")
            {
                if (period)
                {
                    AntdDateInput.SetDate((DatePicker)Field(form, "toDate").GetValue(form), new DateTime(2025, 12, 31));
                }
                else
                {
                    var retrievedOn = (DatePicker)Field(form, "retrievedOn").GetValue(form);
                    retrievedOn.Value = null;
                    retrievedOn.Text = "QA-invalid-date";
                }
            }
            if (period)
            {
                // The formatted cell must show the Gregorian year even though ar-SA defaults to
                // another calendar.
                Assert(Convert.ToString(grid.Rows[0].Cells["من"].FormattedValue).Contains("2026"), "ar-SA grid dates must remain Gregorian.");
            }
            Control status = (Control)Field(form, "status").GetValue(form);
            // Records every status text, not just the last, so a marker shown briefly and then
            // overwritten is still caught.
            var seenStatus = new List<string>();
            status.TextChanged += delegate { seenStatus.Add(status.Text); };
            // Throws only once State.Completed is set, so the initial bind succeeds and only the
            // post-write bind fails.
            EventHandler throwOnBind = delegate
            {
                if (state.Completed)
                {
                    throw new IOException(Technical);
                }
            };
            if (scenario == "bindFailure")
            {
                grid.DataSourceChanged += throwOnBind;
            }
            // dismiss answers No; CloseSelected also has its confirmation checked for Gregorian
            // dates.
            var captured = Capture(delegate { Invoke(form, operation); }, scenario != "dismiss", operation == "CloseSelected");
            Console.WriteLine("Workspace: " + operation + "/" + scenario + "/" + english + "; writes=" + state.Writes + "; notices=" + captured.Count);
            Assert(!seenStatus.Any(text => text.Contains(Technical)) && captured.All(text => !text.Contains(Technical)), "Technical read/write failure leaked into workspace text.");
            if (scenario == "permissionLost")
            {
                // ReadsAtWrite is the read count when the write returned; equality shows that no
                // reload was attempted after the session ended.
                Assert(state.Writes == 1 && state.Completed && state.Reads == state.ReadsAtWrite, "A revoked session must not reload workspace data after the write returns.");
                Assert(form.IsDisposed || !form.Visible, "Revoked ingredient workspace must close as before.");
                return;
            }
            else if (scenario == "readFailure" || scenario == "bindFailure")
            {
                // Both scenarios fail after the write completed, so the one notice must tell the
                // user not to repeat the operation.
                Assert(state.Writes == 1 && state.Completed && captured.Count == 1 && captured[0].Contains(english ? "Do not repeat the operation" : "لا تكرر العملية"), "Completed save needs one explicit follow-up, not a generic failure or overwritten success.");
                // The notice must name the record the write touched: CreatedId for creates,
                // EvidenceId for the two evidence operations, Id otherwise; for example
                // ToggleSelectedIngredient expects Id.
                Guid result = operation == "CreatePeriod" || operation == "AddIngredient"
                    ? CreatedId
                    : operation == "AddEvidence" || operation == "DeactivateSelectedEvidence" ? EvidenceId : Id;
                Assert(captured[0].Contains(result.ToString()), "Follow-up must retain the completed record identity.");
                // Repaints the actions as a selection change would; the create or add button must
                // stay disabled while the data is stale, and a direct re-entry must not write.
                Invoke(form, period ? "UpdateActions" : "IngredientSelectionChanged");
                Assert(form.Controls.Find(period ? "createAccountingPeriod" : "activeIngredientAdd", true).Single().Enabled == false, "Stale workspace actions must remain disabled after selection repaint.");
                Capture(delegate { Invoke(form, operation); }, true, false);
                Assert(state.Writes == 1, "Stale direct re-entry must not repeat a write.");
                // Clearing FailReads and removing the bind hook lets the reload succeed; periods
                // reload through the Refresh button and ingredients through InitializeData, after
                // which editing must be enabled again.
                state.FailReads = false;
                grid.DataSourceChanged -= throwOnBind;
                if (period)
                {
                    form.Controls.Find("refreshAccountingPeriods", true).OfType<Button>().Single().PerformClick();
                }
                else
                {
                    Invoke(form, "InitializeData");
                }
                Assert(form.Controls.Find(period ? "createAccountingPeriod" : "activeIngredientAdd", true).Single().Enabled, "Successful reload must restore workspace editing.");
            }
            else if (scenario == "writeFailure")
            {
                Assert(state.Writes == 1 && !state.Completed && captured.Count == 1 && !captured[0].Contains("Do not repeat the operation"), "Unreturned write must not claim completion.");
                // The editor field checked depends on the operation: notes for periods, strength
                // for SaveMapping, the source title otherwise; each must keep the value typed
                // above.
                Assert(((Control)Field(form, period ? "notes" : operation == "SaveMapping" ? "strength" : "sourceTitle").GetValue(form)).Text == (period ? "QA notes {0}" : operation == "SaveMapping" ? "5" : "QA source {0}"), "Rejected write must not clear the editor.");
            }
            else if (scenario == "invalidDate")
            {
                // Validation must stop the write and show date wording inline, with no notice
                // dialog.
                Assert(state.Writes == 0 && captured.Count == 0 && status.Text.Contains(english ? (period ? "start" : "date") : (period ? "تاريخ" : "تاريخ")), "Invalid dates must retain inline validation and prevent any write.");
            }
            else if (scenario == "dismiss")
            {
                Assert(state.Writes == 0 && !state.Completed, "Dismissed confirmation must not submit a write.");
            }
            else
            {
                Assert(state.Writes == 1 && state.Completed && captured.Count == 0, "Ordinary successful save should keep its inline success status.");
            }
            // With the session ended, create must be disabled while the readiness check stays
            // enabled; the session is started again and the actions are repainted.
            if (period && scenario == "success")
            {
                SessionContext.Clear();
                Invoke(form, "UpdateActions");
                Assert(form.Controls.Find("createAccountingPeriod", true).Single().Enabled == false
                    && form.Controls.Find("checkPeriodReadiness", true).Single().Enabled, "Read-only readiness must retain its existing availability independently of write permission.");
                SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
                Invoke(form, "UpdateActions");
            }
            // Once a close has completed, the reload shows the period as closed, so a direct
            // second call must not write and must add no notice.
            if (operation == "CloseSelected" && state.Completed)
            {
                var repeated = Capture(delegate { Invoke(form, operation); }, true, true);
                Assert(state.Writes == 1 && repeated.Count == 0, "A reloaded closed period must reject direct close re-entry before submitting.");
            }
            // Checked for every scenario that keeps the form open.
            Assert(status.AccessibleName == status.Text, "Workspace status must expose its full current text to accessibility.");
            form.Close();
            }
        }

        /// <summary>
        /// Tests the accounting-period Refresh button and F5 with a draft in the editor, then
        /// checks the footer layout across resizes. Both write delegates count and throw. shape
        /// picks the rows returned: 0 or 1 both periods, 2 only CreatedId, 3 none; fail makes reads
        /// throw the marker IOException.
        /// </summary>
        private static void VerifyPeriodRefresh(bool english, bool preview)
        {
            int reads = 0;
            int writes = 0;
            int shape = 0;
            bool fail = false;
            Func<DataTable> load = delegate
            {
                reads++;
                if (fail)
                {
                    throw new IOException(Technical);
                }
                var table = new DataTable();
                table.Columns.Add("معرف الفترة", typeof(Guid));
                table.Columns.Add("من", typeof(DateTime));
                table.Columns.Add("إلى", typeof(DateTime));
                table.Columns.Add("الحالة");
                table.Columns.Add("وقت الإقفال", typeof(DateTime));
                table.Columns.Add("أقفلها");
                table.Columns.Add("ملاحظات");
                // For shapes below 2 the order flips with each read: odd reads give CreatedId then
                // Id, even reads Id then CreatedId. So row 1 is Id after the first read and row 0
                // after the refresh, and a selection kept by position would be wrong.
                if (shape < 2 && reads % 2 == 0)
                {
                    table.Rows.Add(Id, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31), "مفتوحة", DBNull.Value, "", "QA");
                }
                if (shape != 3)
                {
                    table.Rows.Add(CreatedId, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), "مفتوحة", DBNull.Value, "", "QA");
                }
                if (shape < 2 && reads % 2 != 0)
                {
                    table.Rows.Add(Id, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31), "مفتوحة", DBNull.Value, "", "QA");
                }
                return table;
            };
            // A 14-point font from AppFonts is applied to the action buttons further down to test
            // the footer with wider text; it is disposed after the form.
            using (var solrorioFont = AppFonts.Create(14f))
            using (var form = new AccountingPeriodManagementForm(preview, load,
                delegate (DateTime from, DateTime to, string note)
                {
                    writes++;
                    throw new InvalidOperationException("Refresh submitted a create.");
                },
                delegate (Guid id, string note)
                {
                    writes++;
                    throw new InvalidOperationException("Refresh submitted a close.");
                }))
            {
                form.ApplyPresentation(english);
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.ShowInTaskbar = false;
                form.Opacity = 0;
                form.MaximizeBox = false;
                form.Show();
                Application.DoEvents();
                var refresh = form.Controls.Find("refreshAccountingPeriods", true).OfType<Button>().SingleOrDefault();
                Assert(refresh != null, "Accounting periods needs a direct Refresh action.");
                Assert(refresh.Text == (english ? "Refresh" : "تحديث") && !string.IsNullOrWhiteSpace(refresh.AccessibleDescription), "Refresh caption and accessible recovery instruction must follow the selected language.");
                // Each triple is the private field name followed by the expected English and
                // Arabic accessible names.
                foreach (var accessibleName in new[] { new[] { "gridCard", "Accounting period list", "قائمة الفترات المحاسبية" }, new[] { "editorCard", "Accounting period details", "بيانات الفترة المحاسبية" }, new[] { "editorFields", "Accounting period details", "بيانات الفترة المحاسبية" }, new[] { "notesFrame", "Period notes", "ملاحظات الفترة" }, new[] { "footer", "Accounting period actions", "إجراءات الفترات المحاسبية" }, new[] { "actions", "Accounting period actions", "إجراءات الفترات المحاسبية" } })
                {
                    Assert(((Control)Field(form, accessibleName[0]).GetValue(form)).AccessibleName == accessibleName[english ? 1 : 2], "Container accessibility must describe its purpose independently of nearby labels or status.");
                }
                var grid = (DataGridView)Field(form, "grid").GetValue(form);
                var from = (DatePicker)Field(form, "fromDate").GetValue(form);
                var to = (DatePicker)Field(form, "toDate").GetValue(form);
                var notes = (TextBox)Field(form, "notes").GetValue(form);
                AntdDateInput.SetDate(from, new DateTime(2025, 2, 3));
                AntdDateInput.SetDate(to, new DateTime(2027, 4, 5));
                notes.Text = "QA draft {0} ملاحظات Save";
                // On the first read row 1 is Id; it stays selected by identity across the refresh
                // below.
                if (!preview)
                {
                    grid.CurrentCell = grid.Rows[1].Cells["من"];
                    grid.Rows[1].Selected = true;
                }
                refresh.PerformClick();
                // reads 2 is the initial load plus this refresh; preview reads nothing.
                Assert(writes == 0 && reads == (preview ? 0 : 2), "Refresh must read once and must never submit a write; preview must read nothing.");
                Assert(notes.Text == "QA draft {0} ملاحظات Save"
                    && from.Value == new DateTime(2025, 2, 3)
                    && to.Value == new DateTime(2027, 4, 5), "Refresh must preserve raw notes and date drafts.");
                if (!preview)
                {
                    Assert((Guid)grid.CurrentRow.Cells["معرف الفترة"].Value == Id, "Refresh must preserve the selected period by identity.");
                    fail = true;
                    var failed = Capture(delegate { refresh.PerformClick(); }, true, false);
                    // A failed refresh shows one notice without the marker text, keeps Refresh
                    // enabled and disables create.
                    Assert(failed.Count == 1 && !failed[0].Contains(Technical) && ((IControl)refresh).Enabled && form.Controls.Find("createAccountingPeriod", true).Single().Enabled == false, "Failed refresh must allow retry without enabling stale writes or exposing diagnostics.");
                    fail = false;
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { new KeyEventArgs(Keys.F5) });
                    // reads 4 counts the initial load, the first refresh, the failed refresh and
                    // this F5.
                    Assert(reads == 4 && writes == 0 && form.Controls.Find("createAccountingPeriod", true).Single().Enabled, "F5 must recover stale data through the same read-only action.");
                    shape = 2;
                    refresh.PerformClick();
                    // shape 2 removes Id, so the selection must fall back to the remaining
                    // CreatedId row.
                    Assert((Guid)grid.CurrentRow.Cells["معرف الفترة"].Value == CreatedId, "Missing selected record must fall back to a current row.");
                    shape = 3;
                    refresh.PerformClick();
                    Assert(grid.Rows.Count == 0 && form.Controls.Find("closeAccountingPeriod", true).Single().Enabled == false, "Empty refresh must remove stale selection and disable period close.");
                }
                var actions = (FlowLayoutPanel)Field(form, "actions").GetValue(form);
                foreach (Control action in actions.Controls)
                {
                    action.Font = solrorioFont;
                }
                // Compact, wide and back to compact; after each layout every action must lie
                // within the panel, be at least its single-line text width plus 32 pixels wide,
                // and not overlap any other action.
                foreach (var size in new[] { new Size(760, 640), new Size(1240, 760), new Size(760, 640) })
                {
                    form.ClientSize = size;
                    form.PerformLayout();
                    actions.PerformLayout();
                    Application.DoEvents();
                    foreach (Control action in actions.Controls)
                    {
                        int requiredTextWidth = TextRenderer.MeasureText(action.Text, action.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                        Assert(actions.ClientRectangle.Contains(action.Bounds) && action.Width >= requiredTextWidth + 32,
                            "Refresh footer bounds: " + action.Name + "; frame=" + form.ClientSize + "; panel=" + actions.ClientRectangle + "; parent=" + actions.Parent.Bounds + "; parentClient=" + actions.Parent.ClientSize + "; parentPadding=" + actions.Parent.Padding + "; dock=" + actions.Dock + "; max=" + actions.MaximumSize + "; height=" + actions.Height + "; type=" + actions.GetType().Name + "; action=" + action.Bounds + "; textWidth=" + requiredTextWidth + "; margin=" + action.Margin + "; padding=" + actions.Padding + "; english=" + english);
                        Assert(!actions.Controls.Cast<Control>().Any(other => !ReferenceEquals(other, action) && other.Bounds.IntersectsWith(action.Bounds)),
                            "Period footer actions must not overlap after compact/wide/compact resize.");
                    }
                }
                Assert(notes.Text == "QA draft {0} ملاحظات Save", "Layout must preserve draft notes.");
                if (!preview)
                {
                    // dispatches fixes the read count so the F5 after the session ends can be
                    // shown to read nothing; the session is restarted and the method returns
                    // because the form is already disposed.
                    int dispatches = reads;
                    SessionContext.Clear();
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { new KeyEventArgs(Keys.F5) });
                    Assert(reads == dispatches && form.IsDisposed, "Refresh after session end must close without another data read.");
                    SessionContext.Start("QA_WORKSPACE_UI", "Manager", null);
                    return;
                }
                form.Close();
            }
        }

        /// <summary>
        /// Runs action while a 10 ms Windows Forms timer answers AppNotificationForm dialogs, and
        /// returns the copy text of each informational notice. Confirmations are answered Yes or No
        /// per approve and are not added to the list, so returned counts cover informational
        /// notices only. The timer ticks only while messages are pumped, which happens inside the
        /// modal loops and DoEvents calls the action triggers.
        /// </summary>
        internal static List<string> Capture(Action action, bool approve, bool checkDate)
        {
            var messages = new List<string>();
            Exception failure = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 10 })
            {
                timer.Tick += delegate
                {
                    var owned = Application.OpenForms.OfType<AppNotificationForm>().FirstOrDefault();
                    if (owned == null)
                    {
                        return;
                    }
                    try
                    {
                        // A dialog with a notificationYes button is a confirmation; any other
                        // dialog is an informational notice closed with its OK button.
                        if (owned.Controls.Find("notificationYes", true).Length > 0)
                        {
                            if (checkDate)
                            {
                                // The close confirmation must show the fixture period's dates in
                                // Gregorian form under ar-SA.
                                Assert(owned.BuildCopyText().Contains("2026/01/01") && owned.BuildCopyText().Contains("2026/12/31"), "ar-SA close confirmation must show Gregorian dates.");
                            }
                            owned.Controls.Find(approve ? "notificationYes" : "notificationNo", true).OfType<Button>().Single().PerformClick();
                        }
                        else
                        {
                            messages.Add(owned.BuildCopyText());
                            owned.Controls.Find("notificationOK", true).OfType<Button>().Single().PerformClick();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is stored and the dialog closed so the blocked action can
                        // return; it is rethrown after the action ends.
                        failure = ex;
                        owned.Close();
                    }
                };
                timer.Start();
                try
                {
                    action();
                }
                finally
                {
                    // Stopped in finally so a throwing action does not leave the timer answering
                    // dialogs in later cases.
                    timer.Stop();
                }
            }
            if (failure != null)
            {
                throw new InvalidOperationException("Owned workspace dialog failed.", failure);
            }
            return messages;
        }

        /// <summary>
        /// Looks up a private instance field on the form's runtime type; GetField returns null for
        /// an unknown name, so the caller's GetValue then throws.
        /// </summary>
        private static FieldInfo Field(Form form, string name)
        {
            return form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        private static void SetText(Form form, string name, string text)
        {
            ((Control)Field(form, name).GetValue(form)).Text = text;
        }

        /// <summary>
        /// Calls a private parameterless method by name and rethrows the inner exception of the
        /// reflection wrapper, so assertion messages and fake failures surface unchanged.
        /// </summary>
        private static void Invoke(Form form, string name)
        {
            try
            {
                form.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// Counts every check, then throws with the message when it fails; one failed check ends
        /// the whole run through Run's catch.
        /// </summary>
        private static void Assert(bool value, string message)
        {
            assertions++;
            if (!value)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Shared call record for the period delegates and IngredientService: counts reads and
        /// writes, marks a completed write and injects the scenario's failure.
        /// </summary>
        private sealed class State
        {
            internal string Operation;
            internal string Scenario;
            internal bool Completed;
            internal int Writes;
            internal int Reads;
            internal int ReadsAtWrite;
            /// <summary>
            /// Starts true so readFailure fails every read after the write; Verify clears it to let
            /// the recovery reload succeed.
            /// </summary>
            internal bool FailReads = true;

            /// <summary>
            /// Counts first, then fails only after a completed write in readFailure, so the initial
            /// load always succeeds.
            /// </summary>
            internal void Read()
            {
                Reads++;
                if (Completed && FailReads && Scenario == "readFailure")
                {
                    throw new IOException(Technical);
                }
            }

            /// <summary>
            /// In writeFailure the write throws before Completed is set, so nothing counts as
            /// saved. Otherwise ReadsAtWrite records the read count when the write returned, and
            /// permissionLost then ends the session so the form must stop before reloading.
            /// </summary>
            internal void Write()
            {
                Writes++;
                if (Scenario == "writeFailure")
                {
                    throw new IOException(Technical);
                }
                Completed = true;
                ReadsAtWrite = Reads;
                if (Scenario == "permissionLost")
                {
                    SessionContext.Clear();
                }
            }
        }

        /// <summary>
        /// Fake ingredient service backed by State; every read method counts one read, and every
        /// write method asserts the exact raw request before going through Submit.
        /// </summary>
        private sealed class IngredientService : IActiveIngredientService
        {
            private readonly State state;
            internal IngredientService(State state)
            {
                this.state = state;
            }

            /// <summary>
            /// After a completed AddIngredient the list shows CreatedId instead of Id, so the
            /// follow-up notice and reload can be told apart.
            /// </summary>
            public IReadOnlyList<ActiveIngredientSummary> GetIngredients()
            {
                state.Read();
                return new[] { new ActiveIngredientSummary { ActiveIngredientId = state.Completed && state.Operation == "AddIngredient" ? CreatedId : Id, ArabicName = "QA", LatinName = "QA", IsActive = true } };
            }

            public IReadOnlyList<string> GetMedicineNames()
            {
                state.Read();
                return new[] { "QA medicine" };
            }

            /// <summary>
            /// Always returns one active evidence record with EvidenceId, whatever ingredient is
            /// asked for.
            /// </summary>
            public IReadOnlyList<ActiveIngredientEvidenceRecord> GetEvidence(Guid id)
            {
                state.Read();
                return new[] { new ActiveIngredientEvidenceRecord { EvidenceId = EvidenceId, SourceTitle = "QA evidence", Publisher = "QA", IsActive = true } };
            }

            public IReadOnlyList<ActiveIngredientMappingRecord> GetMappings(Guid id)
            {
                const decimal strength = 5m;
                state.Read();
                return new[] { new ActiveIngredientMappingRecord { MedicineName = "QA medicine", StrengthValue = strength, StrengthUnit = "mg" } };
            }

            /// <summary>
            /// The actor must carry the user name and role Run starts the session with; then the
            /// write is counted through State.
            /// </summary>
            private void Submit(OperationActor actor)
            {
                Assert(actor.UserName == "QA_WORKSPACE_UI" && actor.UserRole == "Manager", "Ingredient actor contract changed.");
                state.Write();
            }

            public Guid CreateIngredientWithEvidence(string arabic, string latin, ActiveIngredientEvidenceInput evidence, OperationActor actor)
            {
                Assert(arabic == "QA-{0}-شركة" && latin == "Save" && evidence.SourceTitle == "QA source {0}", "Ingredient request changed raw names/reference.");
                Submit(actor);
                return CreatedId;
            }

            public Guid AddEvidence(Guid id, ActiveIngredientEvidenceInput evidence, OperationActor actor)
            {
                Assert(id == Id && evidence.SourceTitle == "QA source {0}", "Evidence request changed raw identity/reference.");
                Submit(actor);
                return EvidenceId;
            }

            public void DeactivateEvidence(Guid id, OperationActor actor)
            {
                Assert(id == EvidenceId, "Evidence deactivation changed identity.");
                Submit(actor);
            }

            public void ToggleIngredient(Guid id, OperationActor actor)
            {
                Assert(id == Id, "Ingredient toggle changed identity.");
                Submit(actor);
            }

            public void SaveMapping(Guid id, string medicine, string strength, string unit, bool primary, OperationActor actor)
            {
                Assert(id == Id && medicine == "QA medicine" && strength == "5" && unit == "mg", "Mapping request changed raw data.");
                Submit(actor);
            }
        }
    }
}
