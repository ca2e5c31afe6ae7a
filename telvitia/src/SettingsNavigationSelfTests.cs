/*
 * Drives real settings forms off-screen through every theme and language pairing and checks, by
 * assertion, how they route, lay out, report failures and guard unsaved edits. Run refuses to
 * start inside a signed-in session, then loops over the four pairings and calls the same verifiers
 * in a fixed order. The session-dependent verifiers start and clear SessionContext themselves.
 * Each builds a form with injected factories, loaders or confirm callbacks, shows it invisibly
 * through Prepare, and reaches its non-public handlers by reflection through Invoke. Assert and
 * the verifiers update the shared assertions and cases counters. A finally block restores the
 * theme and clears the session even when a check throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Runtime contract for settings sections opened from the settings owner.
    /// </summary>
    internal static class SettingsNavigationSelfTests
    {
        /// <summary>
        /// Each entry pairs the route key that SettingsForm hands to the injected non-tax factory
        /// with the non-public owner method that opens it. VerifyRoute asserts the factory sees
        /// route[0] after route[1] is invoked. Tax is absent because it goes through the separate
        /// tax factory.
        /// </summary>
        private static readonly string[][] Routes =
        {
            new[] { "basic", "OpenBasicData" },
            new[] { "currency", "OpenCurrencySettings" },
            new[] { "compliance", "OpenSaudiComplianceSettings" },
            new[] { "accessibility", "OpenAccessibilitySettings" },
            new[] { "language", "OpenLanguageSettings" },
            new[] { "devices", "OpenDeviceSettings" },
            new[] { "invoice-headers", "OpenInvoiceHeaders" },
            new[] { "sales-shortcuts", "OpenSalesShortcuts" },
            new[] { "excel", "OpenExcelDataTransfer" },
            new[] { "excel-import", "OpenMedicineCatalogImport" },
            new[] { "invoice-drafts", "OpenInvoiceImportDrafts" },
            new[] { "cashboxes", "OpenCashBoxes" }
        };

        /// <summary>
        /// Assert raises assertions on every check, and the verifiers raise cases once per finished
        /// scenario. Both are reset at the start of Run and read only for the summary line.
        /// </summary>
        private static int assertions, cases;

        /// <summary>
        /// Four passes run: Light and Dark, each with english false and then true. The first
        /// failing Assert throws InvalidOperationException out of Run, after the finally block has
        /// run, and the PASS line is then never printed.
        /// </summary>
        internal static void Run()
        {
            // The verifiers start and clear SessionContext at will, and the finally block clears
            // it too, so running from a signed-in session would end that session. It is refused up
            // front instead.
            if(SessionContext.IsAuthenticated) throw new InvalidOperationException("Owned navigation verification requires an empty session.");
            // The loop overwrites the stored theme, so the user's value is kept here for the
            // finally block to put back.
            string originalTheme = Properties.Setings.Default.ThemeMode;
            assertions = cases = 0;
            try
            {
                // Pass order is Light/Arabic, Light/English, Dark/Arabic, Dark/English. The
                // english flag is passed into every form as its presentation language.
                foreach(string theme in new[] { "Light", "Dark" })
                    foreach(bool english in new[] { false, true })
                    {
                        // The theme is written before this pass creates any of its forms.
                        Properties.Setings.Default.ThemeMode = theme;
                        VerifyNotificationOwners(english);
                        foreach(string[] route in Routes) VerifyRoute(route, english);
                        VerifyPreview(english);
                        VerifyEmbeddedNavigation(english);
                        VerifyEmbeddedEditorViewports(english);
                        VerifyInitialSection(english);
                        VerifyAccessibility(english);
                        VerifyUnsavedCloseGuards(english);
                    }
            }
            finally { SessionContext.Clear(); Properties.Setings.Default.ThemeMode = originalTheme; }
            // Counts are cumulative over all four passes and reflect only a fully passing run.
            Console.WriteLine("PASS settings navigation: cases=" + cases + "; assertions=" + assertions +
                "; all twelve non-tax routes; owned modal handlers and injected factories; real embedded tax editor at 360x360/360x520/760x570 with adaptive navigation, child minimum scrolling and hidden page headers; " +
                "unsaved-close guards (dirty prompt, clean silent, explicit discard, session-loss silent, preview exempt) with keep-editing dialog defaults; no SQL, persistence or desktop input.");
        }

        /// <summary>
        /// For one route, the same owner is driven through four scenarios with one factory closure,
        /// then a fresh owner checks that an expired session never reaches the factory. The factory
        /// counts calls, checks the route key and language, and throws in the "failure" phase. In
        /// every other phase it returns an invisible child that runs the phase's action after it is
        /// shown and then closes itself, so the owner's open call returns with no user input.
        /// </summary>
        private static void VerifyRoute(string[] route, bool english)
        {
            // A fresh session is needed because the "session" scenario, and the block after the
            // loop, clear it.
            SessionContext.Start("QA_SETTINGS_NAV", "Manager");
            int opens = 0;
            // phase is shared by the loop below, the factory and the child's deferred callback.
            // Each scenario sets it before invoking the route.
            string phase = "cancel";
            // Exceptions inside the deferred callback run on the message loop and would not reach
            // this method. They are stored here and rethrown after the route call returns.
            Exception callbackFailure = null;
            // The factory closure exists before the SettingsForm does, so the owner is filled in
            // after construction for the reentry callback to use.
            SettingsForm owner = null;
            Func<string, bool, Form> factory = (key, direction) =>
            {
                opens++;
                // The factory's second argument is compared with the english flag the owner was
                // built with.
                Assert(key == route[0] && direction == english, "Navigation changed route or presentation language.");
                // The marker text in this message lets the failure scenario prove the owner's
                // notice does not repeat exception text. The check that no message contains it
                // comes later.
                if(phase == "failure") throw new InvalidOperationException("QA secret settings factory");
                // Zero opacity, a far negative manual location and no taskbar entry keep the
                // fixture out of sight during the run.
                Form child = new Form { Text = "Owned navigation fixture", ShowInTaskbar = false, Opacity = 0, StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000) };
                // BeginInvoke defers the phase's work until the Shown handler has returned, so the
                // child is fully shown before reentry commands or session loss arrive.
                child.Shown += (_, __) => child.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // During reentry the phase is switched to "cancel", so a second factory
                        // call would open normally. The later opens == 1 check then proves no
                        // second call happened. The tax command must also be blocked, since the
                        // tax factory for this owner throws. The phase is restored afterwards so
                        // the loop still sees "reentry".
                        if(phase == "reentry")
                        {
                            phase = "cancel";
                            // The owner method is invoked again while the first child is still
                            // open.
                            Invoke(owner, route[1]);         // A second command while the first child is open must not create a second window.
                            Invoke(owner, "OpenTaxSettings");
                            phase = "reentry";
                        }
                        // Clearing the session while the child is open makes the owner face
                        // session loss when the child returns. The loop then expects it disposed
                        // and silent.
                        if(phase == "session") SessionContext.Clear();
                    }
                    catch(Exception error) { callbackFailure = error; }
                    finally { child.Close(); }
                }));
                // The owner receives the child and shows it.
                return child;
            };
            // The tax factory throws, so any tax navigation reached during these scenarios
            // surfaces as a test failure.
            using(SettingsForm form = new SettingsForm(true, false, english, _ => throw new InvalidOperationException("Tax navigation must be blocked while another settings dialog is open."), factory, false))
            {
                owner = form;
                Prepare(form);
                // Geometry and window state are captured once, so every non-session scenario can
                // prove the owner came back unchanged.
                Rectangle bounds = form.Bounds; FormWindowState state = form.WindowState;
                // "session" must stay last because it disposes the owner, and later scenarios
                // would otherwise use a disposed form.
                foreach(string scenario in new[] { "cancel", "failure", "reentry", "session" })
                {
                    // The per-scenario state is reset so counts and stored failures never carry
                    // over from the previous scenario.
                    phase = scenario; opens = 0; callbackFailure = null;
                    // Capture runs the command and returns the notices raised during it, which the
                    // asserts below count and inspect.
                    List<string> messages = WorkspaceWriteFollowUpSelfTests.Capture(() => Invoke(form, route[1]), true, false);
                    if(callbackFailure != null) throw new InvalidOperationException("Owned navigation callback failed.", callbackFailure);
                    // One factory call is expected in every scenario. In "failure" the counter is
                    // raised before the throw, and in "reentry" the nested commands must not add a
                    // call.
                    Assert(opens == 1, "Navigation opened duplicate dialogs or failed to reset its guard.");
                    // Session loss must both dispose the owner and suppress any result notice.
                    if(scenario == "session") Assert(form.IsDisposed && messages.Count == 0, "Session loss must close the settings owner without a result notice.");
                    else
                    {
                        // The owner must be re-enabled and keep its bounds and window state after
                        // the child closes, including when the factory threw.
                        Assert(!form.IsDisposed && form.Enabled && form.Bounds == bounds && form.WindowState == state, "Navigation did not restore its owner geometry and enabled state.");
                        // Expected notice counts are 1 for "failure" and 0 for "cancel" and
                        // "reentry". No notice may carry the factory's exception text.
                        Assert(messages.Count == (scenario == "failure" ? 1 : 0) && messages.All(message => !message.Contains("QA secret")), "Navigation must show one safe opening failure and no notices for normal cancellation/reentry.");
                    }
                    cases++;
                }
            }

            // A second owner is shown while the session is active, and the session is then
            // cleared, so the command meets an already expired session.
            SessionContext.Start("QA_SETTINGS_NAV", "Manager");
            opens = 0;
            using(SettingsForm form = new SettingsForm(true, false, english, _ => throw new InvalidOperationException("Expired session must not open tax."), factory, false))
            {
                owner = form;
                Prepare(form);
                SessionContext.Clear();
                List<string> messages = WorkspaceWriteFollowUpSelfTests.Capture(() => Invoke(form, route[1]), true, false);
                // opens == 0 shows the session check runs before the factory. The owner must also
                // close itself without a notice.
                Assert(opens == 0 && form.IsDisposed && messages.Count == 0, "Expired session reached a settings factory.");
                cases++;
            }
        }

        /// <summary>
        /// The form here is built with its second flag set. Both factories count and throw, so
        /// reaching either one during any route breaks the opens == 0 check.
        /// </summary>
        private static void VerifyPreview(bool english)
        {
            SessionContext.Start("QA_SETTINGS_NAV", "Manager");
            int opens = 0;
            using(SettingsForm form = new SettingsForm(true, true, english, _ => { opens++; throw new InvalidOperationException("Preview reached tax."); },
                (_, __) => { opens++; throw new InvalidOperationException("Preview reached factory."); }, false))
            {
                Prepare(form);
                // opens accumulates across routes, so the first route that reaches a factory fails
                // its own check and every later one.
                foreach(string[] route in Routes)
                {
                    List<string> messages = WorkspaceWriteFollowUpSelfTests.Capture(() => Invoke(form, route[1]), true, false);
                    Assert(opens == 0 && messages.Count == 0 && !form.IsDisposed, "Preview opened a real settings path.");
                    cases++;
                }
                form.Close();
            }
        }

        /// <summary>
        /// Uses the real TaxSettingsForm for tax and a recording factory that returns an empty Form
        /// for other routes. The test first checks the welcome card's text and centering at
        /// 900x620. It then switches sections and checks which side the navigation sits on. Finally
        /// it repeats the open and close flow at the compact 360x520 size.
        /// </summary>
        private static void VerifyEmbeddedNavigation(bool english)
        {
            SessionContext.Start("QA_SETTINGS_NAV", "Manager");
            List<string> opened = new List<string>();
            Form owner = null;
            using(SettingsForm form = new SettingsForm(true, false, english,
                direction => new TaxSettingsForm(true, direction),
                (route, direction) => { opened.Add(route); Assert(direction == english, "Embedded settings lost the owner presentation direction."); return new Form { Text = "Owned embedded section", ShowInTaskbar = false }; },
                false))
            {
                owner = form; Prepare(owner);
                // 900x620 is a wide layout, where navigation and content sit side by side.
                OwnedTestWindowViewport.ResizeOuter(owner, new Size(900, 620));
                Panel navigation = Single<Panel>(owner, "settingsNavigationPanel");
                Panel content = Single<Panel>(owner, "settingsContentPanel");
                Panel navigationShell = Single<Panel>(owner, "settingsNavigationShell");
                Panel welcome = Single<Panel>(owner, "settingsWelcome");
                AntdUI.Panel welcomeCard = Single<AntdUI.Panel>(owner, "settingsWelcomeCard");
                Label welcomeTitle = Single<Label>(owner, "settingsWelcomeTitle");
                Label welcomeDescription = Single<Label>(owner, "settingsWelcomeDescription");
                Label welcomeHint = Single<Label>(owner, "settingsWelcomeHint");
                TableLayoutPanel welcomeContent = Single<TableLayoutPanel>(owner, "settingsWelcomeContent");
                // The welcome texts are compared against the literal strings for the owner's
                // language before any section is opened.
                Assert(content.Controls.Contains(welcome) && welcome.Visible && welcomeCard.Visible &&
                    welcomeTitle.Text == (english ? "Pharmacy settings" : "مركز إعدادات الصيدلية") &&
                    welcomeDescription.Text == (english ? "Choose a section from the side menu to view its options here." : "اختر قسمًا من القائمة الجانبية، وستظهر خياراته هنا.") &&
                    welcomeHint.Text == (english ? "Section options appear here when selected." : "ستظهر خيارات القسم هنا عند اختياره."),
                    "The settings landing area must guide the user in the owner's language before a section is selected.");
                // Centering is checked with integer division: a host 600 wide and a card 400 wide
                // require Left == 100. The inner table must not be mirrored in either language,
                // and all three labels must be centered.
                Assert(welcomeCard.Bounds.Width <= welcome.ClientSize.Width && welcomeCard.Bounds.Height <= welcome.ClientSize.Height &&
                    welcomeCard.Left == (welcome.ClientSize.Width - welcomeCard.Width) / 2 &&
                    welcomeCard.Top == (welcome.ClientSize.Height - welcomeCard.Height) / 2 &&
                    welcomeContent.RightToLeft == RightToLeft.No && welcomeTitle.TextAlign == ContentAlignment.MiddleCenter &&
                    welcomeDescription.TextAlign == ContentAlignment.MiddleCenter && welcomeHint.TextAlign == ContentAlignment.MiddleCenter,
                    "The settings welcome card must remain centered and within its content area. host=" + welcome.ClientSize + "; card=" + welcomeCard.Bounds +
                    "; content=" + welcomeContent.Bounds + "; contentRtl=" + welcomeContent.RightToLeft +
                    "; align=" + welcomeTitle.TextAlign + "/" + welcomeDescription.TextAlign + "/" + welcomeHint.TextAlign);

                // Application.DoEvents lets pending layout and posted work finish before the
                // asserts read bounds and visibility.
                Invoke(owner, "OpenBasicDataEmbedded");
                Application.DoEvents();
                Assert(!content.Controls.Contains(welcome), "Opening a section must replace the welcome card with the selected settings.");
                Assert(navigation.Visible && content.Visible && opened.SequenceEqual(new[] { "basic" }), "Wide settings navigation must stay visible beside its selected section.");
                // In English the navigation touches the left edge (Left == 0). In Arabic its right
                // edge must equal the shell's client width.
                Assert(english ? navigation.Left == 0 : navigation.Right == navigationShell.ClientSize.Width, "Settings navigation must follow the application reading edge.");
                // Tax goes through the tax factory, so the recorded route list must stay at just
                // "basic".
                Invoke(owner, "OpenTaxSettingsEmbedded");
                Application.DoEvents();
                Assert(navigation.Visible && content.Visible && opened.SequenceEqual(new[] { "basic" }), "Tax settings must open in the shared content area without hiding the section index.");
                Invoke(owner, "OpenCurrencyEmbedded");
                Application.DoEvents();
                Assert(opened.SequenceEqual(new[] { "basic", "currency" }) && navigation.Visible && content.Visible, "Selecting another settings section must switch content without hiding the navigation.");
                // Closing the section should return the content area to the welcome card while the
                // owner stays open.
                Invoke(owner, "CloseEmbeddedSection");
                Assert(navigation.Visible && content.Controls.Contains(welcome) && welcome.Visible && !owner.IsDisposed, "Returning from settings must restore the section index and helpful welcome card.");
                // A width of 360 switches the owner to its compact layout.
                OwnedTestWindowViewport.ResizeOuter(owner, new Size(360, 520));
                Invoke(owner, "OpenDevicesEmbedded");
                Application.DoEvents();
                Assert(navigation.Visible && content.Visible, "Compact settings must keep the section index visible beside the selected editor without a back action.");
                // No content control may carry the back-action accessible name in the owner's
                // language, and no control named lblClose may exist anywhere.
                Assert(!content.Controls.Cast<Control>().Any(control => control.AccessibleName == (english ? "Back to sections" : "الرجوع إلى الأقسام")) && owner.Controls.Find("lblClose", true).Length == 0, "Settings must not expose the removed back or custom close actions.");
                Invoke(owner, "CloseEmbeddedSection");
                Assert(navigation.Visible && content.Visible && content.Controls.Contains(welcome) && welcome.Visible && !owner.IsDisposed, "Compact settings must retain navigation and restore the welcome content without hiding either pane.");
                cases++;
            }
            SessionContext.Clear();
        }

        /// <summary>
        /// Opens the real TaxSettingsForm in embedded mode and resizes the owner through three
        /// sizes. At each size it checks the pane layout, scrolling on both the host and the
        /// container, hidden page headers, and the child's minimum size. The same checks must
        /// survive a theme re-apply and a presentation restore. Finally it checks that the child's
        /// footer button and country combo can be reached by scrolling. The non-tax factory throws,
        /// so only tax may open.
        /// </summary>
        private static void VerifyEmbeddedEditorViewports(bool english)
        {
            SessionContext.Start("QA_SETTINGS_NAV", "Manager");
            TaxSettingsForm embedded = null;
            // The tax factory stores the instance it creates, so the test can inspect the real
            // embedded editor.
            using(SettingsForm form = new SettingsForm(true, false, english, direction => embedded = new TaxSettingsForm(true, direction),
                (route, direction) => throw new InvalidOperationException("Embedded viewport test reached a non-tax factory."), false))
            {
                Prepare(form);
                Invoke(form, "OpenTaxSettingsEmbedded");
                Application.DoEvents();
                Assert(embedded != null && !embedded.IsDisposed && embedded.Visible, "The real embedded tax editor did not open.");
                Panel navigation = Single<Panel>(form, "settingsNavigationPanel");
                Panel content = Single<Panel>(form, "settingsContentPanel");
                Panel navigationShell = Single<Panel>(form, "settingsNavigationShell");
                // The embedded child's container is taken as the only Panel inside the content
                // host. Single throws if there are none or several.
                Panel childContainer = (Panel)content.Controls.Cast<Control>().Single(control => control is Panel);
                ComboBox combo = Single<ComboBox>(embedded, "cmbTaxCountry");
                AntdUI.Button footerAction = Single<AntdUI.Button>(embedded, "btnCancelTaxSettings");
                // -1 means no compact height has been recorded yet. The first compact size records
                // it, and the next must exceed it.
                int compactNavigationHeight = -1;
                // The first two widths are below the 700 compact threshold used further down and
                // grow only in height. The last size is wide.
                Size[] sizes = { new Size(360, 360), new Size(360, 520), new Size(760, 570) };
                foreach(Size size in sizes)
                {
                    OwnedTestWindowViewport.ResizeOuter(form, size); Application.DoEvents();
                    Assert(embedded != null && !embedded.IsDisposed && embedded.Visible && content.Controls.Contains(childContainer),
                        "The real embedded editor disappeared at " + size + ".");
                    // 100 pixels is the least content height treated as usable at every tested
                    // size.
                    Assert(content.Height >= 100, "Compact navigation collapsed the embedded editor to an unusable height at " + size +
                        "; navigation=" + navigation.Bounds + "; content=" + content.Bounds + "; shell=" + navigationShell.Bounds);
                    Assert(navigation.Visible && content.Visible && content.Bounds.Bottom <= navigationShell.ClientSize.Height,
                        "Embedded navigation and editor leave the settings shell at " + size + ".");
                    Assert(content.AutoScroll && childContainer.AutoScroll,
                        "Both the settings content host and embedded container must scroll at " + size + "; contentAutoScroll=" +
                        content.AutoScroll + "; containerAutoScroll=" + childContainer.AutoScroll);
                    Assert(embedded.Width >= embedded.MinimumSize.Width && embedded.Height >= embedded.MinimumSize.Height,
                        "The embedded child was clipped below its own minimum at " + size + "; child=" + embedded.Bounds + "; minimum=" + embedded.MinimumSize);
                    // At least one page header must exist, so the "all hidden" check cannot pass
                    // on an empty set.
                    Panel[] headers = ScreenChrome.PageHeaders(embedded).ToArray();
                    Assert(headers.Length > 0 && headers.All(header => !header.Visible),
                        "An embedded settings child exposed its standalone page header at " + size + ".");
                    // Re-applying the theme and then restoring the settings presentation mimics a
                    // presentation refresh. The checks after it repeat the embedded-mode
                    // expectations.
                    UiTheme.Apply(form);
                    form.RestoreSettingsPresentation();        // It must not undo embedded mode.
                    Application.DoEvents();
                    Assert(ScreenChrome.PageHeaders(embedded).All(header => !header.Visible) &&
                        content.Height >= 100 && content.AutoScroll && childContainer.AutoScroll &&
                        embedded.Width >= embedded.MinimumSize.Width && embedded.Height >= embedded.MinimumSize.Height,
                        "Restoring settings presentation revealed a child header, clipped its minimum, collapsed the editor or disabled scrolling at " + size + ".");
                    // Sizes narrower than 700 take the compact checks; the rest take the
                    // side-by-side checks.
                    if(size.Width < 700)
                    {
                        // In compact mode the navigation spans the full shell width, is at least
                        // 60 high, stays shorter than the shell, and ends above the content.
                        Assert(navigation.Height >= 60 && navigation.Height < navigationShell.ClientSize.Height && navigation.Width == navigationShell.ClientSize.Width &&
                            navigation.Bounds.Bottom <= content.Top, "Compact navigation must retain a scrollable action row and leave editor space at " + size + "; navigation=" + navigation.Bounds + "; shell=" + navigationShell.ClientSize);
                        if(compactNavigationHeight >= 0) Assert(navigation.Height > compactNavigationHeight,
                            "Compact navigation height must adapt to the additional available height at " + size + "; previous=" + compactNavigationHeight + "; current=" + navigation.Height);
                        else compactNavigationHeight = navigation.Height;
                    }
                    else
                        // A wide settings form may show its index and editor simultaneously, without hiding either.
                        Assert(!navigation.Bounds.IntersectsWith(content.Bounds) &&
                            (english ? navigation.Left == 0 && content.Left == navigation.Right
                                     : navigation.Right == navigationShell.ClientSize.Width && content.Right == navigation.Left),
                            "Wide embedded navigation moved away from the owner's reading edge at " + size + ".");
                    // A scroll bar is required only in a direction where the child's minimum size
                    // exceeds the container's viewport.
                    if(embedded.MinimumSize.Width > childContainer.ClientSize.Width)
                        Assert(childContainer.HorizontalScroll.Visible, "The embedded minimum width is clipped without horizontal scrolling at " + size + "; childMinimum=" + embedded.MinimumSize + "; viewport=" + childContainer.ClientSize);
                    if(embedded.MinimumSize.Height > childContainer.ClientSize.Height)
                        Assert(childContainer.VerticalScroll.Visible, "The embedded minimum height is clipped without vertical scrolling at " + size + "; childMinimum=" + embedded.MinimumSize + "; viewport=" + childContainer.ClientSize);

                    // The footer button is scrolled into view, and its screen origin is then
                    // converted to container client coordinates to test containment.
                    childContainer.ScrollControlIntoView(footerAction); Application.DoEvents();
                    Rectangle actionBounds = new Rectangle(childContainer.PointToClient(footerAction.PointToScreen(Point.Empty)), footerAction.Size);
                    Assert(childContainer.ClientRectangle.Contains(actionBounds), "The real embedded footer action is not reachable through container scrolling at " + size + "; action=" + actionBounds + "; viewport=" + childContainer.ClientRectangle + "; scroll=" + childContainer.AutoScrollPosition);
                    childContainer.ScrollControlIntoView(combo); Application.DoEvents();
                    Rectangle fieldBounds = new Rectangle(childContainer.PointToClient(combo.PointToScreen(Point.Empty)), combo.Size);
                    // Only the part of the combo inside the viewport counts. For a combo 300 wide
                    // in a viewport 200 wide, at least min(300, 200) / 2 = 100 pixels must be
                    // visible, and the combo must take focus.
                    Rectangle visibleField = fieldBounds; visibleField.Intersect(childContainer.ClientRectangle); combo.Focus(); Application.DoEvents();
                    Assert(combo.Focused && visibleField.Width >= Math.Min(combo.Width, childContainer.ClientSize.Width) / 2,
                        "The real embedded editor field is not usable through container scrolling at " + size + "; field=" + fieldBounds + "; visible=" + visibleField + "; viewport=" + childContainer.ClientRectangle + "; scroll=" + childContainer.AutoScrollPosition);
                    Console.WriteLine("PASS embedded settings viewport: english=" + english + "; outer=" + size + "; client=" + form.ClientSize + "; navigation=" + navigation.Bounds + "; content=" + content.Bounds + "; child=" + embedded.Bounds + "; childMinimum=" + embedded.MinimumSize + "; scroll=" + childContainer.AutoScrollPosition);
                    cases++;
                }
                // Closing the section must dispose the embedded editor and put the welcome panel
                // back into the content host.
                Invoke(form, "CloseEmbeddedSection"); Assert(embedded.IsDisposed && content.Controls.Contains(Single<Control>(form, "settingsWelcome")), "Closing the real embedded editor must dispose it and restore the welcome content.");
            }
            SessionContext.Clear();
        }

        /// <summary>
        /// The form here is built with its last flag true, and the first assertion expects it to
        /// open "basic" as soon as it is shown. The returned section cancels its own closing while
        /// allowClose is false. That lets the test check that a refused close blocks switching to
        /// another section.
        /// </summary>
        private static void VerifyInitialSection(bool english)
        {
            SessionContext.Start("QA_SETTINGS_NAV", "Manager");
            List<string> opened = new List<string>();
            Form section = null;
            bool allowClose = false;
            using(SettingsForm form = new SettingsForm(true, false, english, direction => new TaxSettingsForm(true, direction),
                (route, direction) =>
                {
                    opened.Add(route);
                    section = new Form { ShowInTaskbar = false };
                    section.FormClosing += (_, args) => { if(!allowClose) args.Cancel = true; };
                    return section;
                }, true))
            {
                Prepare(form);
                // Prepare shows the owner, so by now the factory must have been called once with
                // "basic" and its section must be visible.
                Assert(opened.SequenceEqual(new[] { "basic" }) && section != null && section.Visible, "Settings must open its first section when shown.");
                Invoke(form, "OpenCurrencyEmbedded");
                // The close was refused, so no new factory call may happen and the old section
                // must stay alive.
                Assert(opened.SequenceEqual(new[] { "basic" }) && !section.IsDisposed, "A section that refuses to close must not be replaced.");
                allowClose = true;
                Invoke(form, "OpenCurrencyEmbedded");
                Assert(opened.SequenceEqual(new[] { "basic", "currency" }), "Settings must switch sections after the previous section closes.");
                form.Close(); cases++;
            }
            SessionContext.Clear();
        }

        /// <summary>
        /// Builds five settings forms, each with its first flag true and the language flag. Each
        /// one raises an operation issue whose exception text must not appear, and whose operation
        /// name must show in the form's language. The company form is also checked through its help
        /// handler.
        /// </summary>
        private static void VerifyNotificationOwners(bool english)
        {
            foreach(string owner in new[] { "company", "language", "devices", "shortcuts", "accessibility" })
            {
                Form form;
                switch(owner)
                {
                    case "company": form = new PharmacyCompanyForm(true, english); break;
                    case "language": form = new LanguageSettingsForm(true, english); break;
                    case "devices": form = new DeviceSettingsForm(true, english); break;
                    // The shortcut store is pointed at a subfolder of the application base
                    // directory.
                    case "shortcuts": form = new SalesShortcutSettingsForm(new SalesShortcutProfileStore(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "owned-shortcut-preview")), true, english); break;
                    default: form = new AccessibilitySettingsForm(true, english); break;
                }
                using(form)
                {
                    Prepare(form);
                    List<string> messages = WorkspaceWriteFollowUpSelfTests.Capture(() =>
                        UiTheme.ShowOperationIssue(form, "فتح إعدادات النظام", new InvalidOperationException("QA secret owner language")), true, false);
                    // Exactly one notice is expected. It must omit the exception text, and it must
                    // contain the operation name as given in Arabic mode or the expected English
                    // text in English mode.
                    Assert(messages.Count == 1 && !messages[0].Contains("QA secret") && messages[0].Contains(english ? "Open system settings" : "فتح إعدادات النظام"), "Settings notification did not inherit its actual preview owner language: " + owner);
                    if(owner == "company")
                    {
                        // The help handler is invoked by reflection with a null sender and
                        // EventArgs.Empty.
                        List<string> help = WorkspaceWriteFollowUpSelfTests.Capture(() => form.GetType().GetMethod("btnHelp_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty }), true, false);
                        Assert(help.Count == 1 && help[0].Contains(english ? "Enter the business details" : "أدخل بيانات الشركة"), "Actual company help did not retain its explicit owner presentation.");
                        cases++;
                    }
                    // Each form adds one case, and the company form adds one more for its help
                    // check.
                    form.Close(); cases++;
                }
            }
        }

        /// <summary>
        /// Injects a save callback that counts writes, records the submitted value, and succeeds,
        /// returns false or throws depending on outcome. The test checks titles, reading direction
        /// and the button contract, then drives save at three sizes and checks the status wording
        /// and that it is not clipped. Guided forms must never write.
        /// </summary>
        private static void VerifyAccessibility(bool english)
        {
            // The stored preference is read up front so the end of each form's run can prove the
            // injected callback kept the real setting unchanged.
            bool original = ScreenModeSettings.LoadOpeningPreference();
            foreach(bool guided in new[] { false, true })
            {
                // The counters are per form. outcome is read by the callback at save time, so the
                // loop below changes its behaviour between clicks.
                int writes = 0; bool submitted = false; string outcome = "success";
                using(AccessibilitySettingsForm form = new AccessibilitySettingsForm(guided, english, value =>
                {
                    writes++; submitted = value;
                    if(outcome == "throw") throw new InvalidOperationException("QA secret opening preference");
                    return outcome == "success";
                }))
                {
                Prepare(form);
                FlowLayoutPanel body = Single<FlowLayoutPanel>(form, "accessibilityBody");
                Label status = Single<Label>(form, "accessibilityStatus");
                AntdUI.Button save = Single<AntdUI.Button>(form, "saveAccessibility");
                RadioButton openCentered = Single<RadioButton>(form, "openCentered");
                RadioButton openMaximized = Single<RadioButton>(form, "openMaximized");
                Assert(form.Text == (english ? "Default accessibility" : "تسهيلات الاستخدام الافتراضية") && form.RightToLeft == (english ? RightToLeft.No : RightToLeft.Yes) &&
                    openCentered.Text == (english ? "Open centered" : "فتح في وسط الصفحة") && openMaximized.Text == (english ? "Open maximized" : "فتح كامل"),
                    "Accessibility presentation must inherit the owner without enabling English globally.");
                // Save must be the accept button and must be enabled only when the form is not
                // guided.
                Assert(ReferenceEquals(form.AcceptButton, save) && form.CancelButton != null && save.Enabled == !guided,
                    "Accessibility preview/dialog button contract changed.");
                foreach(Size size in new[] { new Size(360, 300), new Size(640, 420), new Size(1024, 680) })
                {
                    OwnedTestWindowViewport.ResizeOuter(form, size);
                    // A guided form gets a single "preview" pass that must not write. Otherwise
                    // "success" returns true, "failure" returns false and "throw" raises inside
                    // the callback.
                    foreach(string scenario in guided ? new[] { "preview" } : new[] { "success", "failure", "throw" })
                    {
                        outcome = scenario; int before = writes;
                        // Only "success" selects maximized; the other scenarios select centered.
                        // This way the submitted value changes between scenarios and can be
                        // checked.
                        openMaximized.Checked = scenario == "success"; openCentered.Checked = !openMaximized.Checked;
                        save.PerformClick(); Application.DoEvents();
                        Assert(openCentered.Checked != openMaximized.Checked, "Opening preference options must remain mutually exclusive.");
                        if(guided) Assert(writes == 0, "Accessibility preview saved an opening preference.");
                        else
                        {
                            Assert(writes == before + 1 && submitted == openMaximized.Checked, "Accessibility save did not submit its selected mode once.");
                            // "failure" and "throw" share one status message. In English the
                            // expected text is the catalog translation of the Arabic one.
                            string expected = scenario == "success" ? "تم الحفظ؛ سيطبق الاختيار عند فتح الشاشة التالية." : "تعذر تأكيد حفظ الإعداد؛ حاول مرة أخرى.";
                            Assert(status.Text == (english ? UiLanguageCatalog.Translate(expected) : expected), "Accessibility save outcome lost its presentation language.");
                        }
                        Assert(status.AccessibleName == status.Text && !status.Text.Contains("QA secret") && openCentered.AccessibleName == openCentered.Text && openMaximized.AccessibleName == openMaximized.Text, "Accessibility status/options must expose complete safe accessible text.");
                        // The needed height is measured with word wrapping at the label's inner
                        // width. Math.Max(1, …) keeps that width positive when the padding is as
                        // wide as the label.
                        int requiredHeight = TextRenderer.MeasureText(status.Text, status.Font, new Size(Math.Max(1, status.Width - status.Padding.Horizontal), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
                        Assert(status.Height >= requiredHeight && status.Width <= body.ClientSize.Width - body.Padding.Horizontal, "Accessibility operation status clips at the tested size.");
                        cases++;
                    }
                }
                // This check runs after every size and scenario, so any real write made along the
                // way would show here.
                Assert(ScreenModeSettings.LoadOpeningPreference() == original, "Owned accessibility test changed the stored preference.");
                form.Close();
                }
            }
        }

        /// <summary>
        /// A session is held for the tax, device and currency guards and the dialog check, and is
        /// cleared even when one of them throws.
        /// </summary>
        private static void VerifyUnsavedCloseGuards(bool english)
        {
            SessionContext.Start("QA_SETTINGS_GUARD", "Manager");
            try
            {
                VerifyTaxDirtyCloseGuard(english);
                VerifyDeviceDirtyCloseGuard(english);
                VerifyCurrencyDirtyCloseGuard(english);
                VerifyUnsavedDialogContract(english);
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>
        /// The loader yields a policy with rate 15 and the saver does nothing. confirm counts
        /// prompts and returns discard, so false means keep editing and true means discard.
        /// </summary>
        private static void VerifyTaxDirtyCloseGuard(bool english)
        {
            int prompts = 0; bool discard = false;
            Func<bool> confirm = () => { prompts++; return discard; };
            Func<Task<TaxPolicy>> loader = () => Task.FromResult(new TaxPolicy("SA", true, 15m));
            Func<decimal, bool, string, Task> saver = (_, __, ___) => Task.FromResult(true);
            using(TaxSettingsForm form = new TaxSettingsForm(false, english, loader, saver, confirm))
            {
                Prepare(form);
                NumericUpDown rate = Single<NumericUpDown>(form, "numTaxRate");
                // The private loaded flag confirms the form finished loading the policy before
                // edits begin.
                Assert(rate.Value == 15m && (bool)Field(form, "loaded").GetValue(form), "Tax guard fixture did not load its policy.");
                // Setting the rate to 20 makes the form dirty. With discard false, the prompt must
                // keep the form open.
                rate.Value = 20m;
                form.Close();
                Assert(prompts == 1 && !form.IsDisposed, "Dirty tax settings must ask before closing and stay open while editing continues.");
                // Returning the rate to its loaded value of 15 must count as clean, so the second
                // close closes without a prompt.
                rate.Value = 15m;
                form.Close();
                Assert(prompts == 1 && form.IsDisposed, "Clean tax settings must close without a prompt.");
            }
            prompts = 0; discard = true;
            using(TaxSettingsForm form = new TaxSettingsForm(false, english, loader, saver, confirm))
            {
                Prepare(form);
                Single<NumericUpDown>(form, "numTaxRate").Value = 20m;
                form.Close();
                Assert(prompts == 1 && form.IsDisposed, "Explicit discard must close dirty tax settings.");
            }
            prompts = 0; discard = false;
            using(TaxSettingsForm form = new TaxSettingsForm(false, english, loader, saver, confirm))
            {
                Prepare(form);
                Single<NumericUpDown>(form, "numTaxRate").Value = 20m;
                // With the session gone, closing a dirty editor must skip the prompt. The session
                // is restarted at once because the remaining guards need it.
                SessionContext.Clear();
                form.Close();
                Assert(prompts == 0 && form.IsDisposed, "Session loss must close a dirty editor without a dead keep-editing prompt.");
                SessionContext.Start("QA_SETTINGS_GUARD", "Manager");
            }
            prompts = 0;
            // The form here is built with its first flag true and no injected callbacks, and it
            // must close without raising the guard.
            using(TaxSettingsForm form = new TaxSettingsForm(true, english))
            {
                Prepare(form);
                form.Close();
                Assert(prompts == 0 && form.IsDisposed, "Preview tax settings must never raise the unsaved guard.");
            }
            cases++;
        }

        /// <summary>
        /// Uses the same counting confirm as the tax guard, and makes the form dirty by toggling
        /// the receipt paper format.
        /// </summary>
        private static void VerifyDeviceDirtyCloseGuard(bool english)
        {
            int prompts = 0; bool discard = false;
            Func<bool> confirm = () => { prompts++; return discard; };
            using(DeviceSettingsForm form = new DeviceSettingsForm(false, english, confirm))
            {
                Prepare(form);
                ComboBox format = Single<ComboBox>(form, "receiptPaperFormat");
                // The toggle picks index 1 when the current index is 0 and index 0 otherwise; for
                // example, 2 becomes 0. The original index is kept to undo the change later.
                int original = format.SelectedIndex; format.SelectedIndex = original == 0 ? 1 : 0;
                form.Close();
                Assert(prompts == 1 && !form.IsDisposed, "Dirty device settings must ask before closing.");
                format.SelectedIndex = original;
                form.Close();
                Assert(prompts == 1 && form.IsDisposed, "Clean device settings must close without a prompt.");
            }
            prompts = 0; discard = true;
            using(DeviceSettingsForm form = new DeviceSettingsForm(false, english, confirm))
            {
                Prepare(form);
                ComboBox format = Single<ComboBox>(form, "receiptPaperFormat");
                format.SelectedIndex = format.SelectedIndex == 0 ? 1 : 0;
                form.Close();
                Assert(prompts == 1 && form.IsDisposed, "Explicit discard must close dirty device settings.");
            }
            prompts = 0; discard = false;
            // With its first flag true the form must not prompt even though a confirm callback is
            // supplied and the format changed.
            using(DeviceSettingsForm form = new DeviceSettingsForm(true, english, confirm))
            {
                Prepare(form);
                ComboBox format = Single<ComboBox>(form, "receiptPaperFormat");
                format.SelectedIndex = format.SelectedIndex == 0 ? 1 : 0;
                form.Close();
                Assert(prompts == 0 && form.IsDisposed, "Preview device settings must never raise the unsaved guard.");
            }
            cases++;
        }

        /// <summary>
        /// Binds an in-memory one-row currency table and a matching detail record in place of real
        /// data. Editing the name makes the draft dirty, and the test checks both keep-editing and
        /// discard closing.
        /// </summary>
        private static void VerifyCurrencyDirtyCloseGuard(bool english)
        {
            int prompts = 0; bool discard = false;
            Func<bool> confirm = () => { prompts++; return discard; };
            Func<DataTable> loader = () =>
            {
                DataTable dataTable = new DataTable();
                // The columns are built with these Arabic headers and types for the form to bind.
                dataTable.Columns.Add("الرقم", typeof(int)); dataTable.Columns.Add("الدولة"); dataTable.Columns.Add("العملة");
                dataTable.Columns.Add("الرمز"); dataTable.Columns.Add("الاختصار"); dataTable.Columns.Add("عملة النظام", typeof(bool));
                dataTable.Rows.Add(7, "اليمن", "الريال اليمني", "YER", "ر.ي", true);
                return dataTable;
            };
            Func<CurrencyInfo> detailLoader = () => new CurrencyInfo { CurrencyId = 7, CurrencyCode = "YER", CurrencyNameAr = "الريال اليمني", CurrencySymbol = "ر.ي", IsSystemCurrency = true };
            using(CurrencySettingsForm form = new CurrencySettingsForm(false, english, loader, detailLoader,
                _ => { }, _ => { }, _ => { }, confirm))
            {
                Prepare(form);
                // The grid is read from a private field, and the count check below confirms the
                // fixture row was bound.
                DataGridView grid = (DataGridView)Field(form, "gridCurrencies").GetValue(form);
                Assert(grid.Rows.Count == 1, "Currency guard fixture must bind its single row.");
                grid.Rows[0].Selected = true;
                // The selection handler is called directly after selecting the row, so the editor
                // fields are filled before the name is edited.
                form.GetType().GetMethod("gridCurrencies_SelectionChanged", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { grid, EventArgs.Empty });
                Control name = (Control)Field(form, "txtCurrencyName").GetValue(form);
                string original = name.Text; Assert(original.Length > 0, "Currency guard fixture did not populate its editor.");
                name.Text = original + " X";
                form.Close();
                Assert(prompts == 1 && !form.IsDisposed, "Dirty currency draft must ask before closing.");
                name.Text = original;
                form.Close();
                Assert(prompts == 1 && form.IsDisposed, "Clean currency editor must close without a prompt.");
            }
            prompts = 0; discard = true;
            using(CurrencySettingsForm form = new CurrencySettingsForm(false, english, loader, detailLoader,
                _ => { }, _ => { }, _ => { }, confirm))
            {
                Prepare(form);
                // Here the name is edited without first selecting the row, and only the prompt and
                // discard outcome are asserted.
                Control name = (Control)Field(form, "txtCurrencyName").GetValue(form); name.Text += " X";
                form.Close();
                Assert(prompts == 1 && form.IsDisposed, "Explicit discard must close a dirty currency draft.");
            }
            cases++;
        }

        /// <summary>
        /// The dialog's defaults must favour keeping edits. Enter, Esc and the initial focus all
        /// land on keep, which reports Cancel, while only the discard button reports OK.
        /// </summary>
        private static void VerifyUnsavedDialogContract(bool english)
        {
            using(UnsavedChangesDialog dialog = new UnsavedChangesDialog(english))
            {
                AntdUI.Button keep = Single<AntdUI.Button>(dialog, "keepEditing");
                AntdUI.Button discard = Single<AntdUI.Button>(dialog, "discardChanges");
                Assert(ReferenceEquals(dialog.AcceptButton, keep) && ReferenceEquals(dialog.CancelButton, keep) && ReferenceEquals(dialog.ActiveControl, keep) &&
                    keep.DialogResult == DialogResult.Cancel && discard.DialogResult == DialogResult.OK,
                    "Unsaved-changes dialog must keep editing on Enter/Esc and discard only on the explicit action.");
                // The dialog is shown without blocking. Clicking keep must set its DialogResult to
                // Cancel.
                Prepare(dialog); keep.PerformClick(); Assert(dialog.DialogResult == DialogResult.Cancel, "Keep-editing action must report Cancel.");
            }
            cases++;
        }

        /// <summary>
        /// Gets a form ready for testing with no visible window: no taskbar entry, zero opacity, no
        /// maximize box and a far off-screen manual position. It is shown without blocking, and
        /// DoEvents lets its show-time handlers run before the caller asserts.
        /// </summary>
        private static void Prepare(Form form)
        {
            form.ShowInTaskbar = false; form.Opacity = 0; form.MaximizeBox = false;
            form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000);
            form.Show(); Application.DoEvents();
        }

        /// <summary>
        /// Searches the whole control tree below root for the given name and keeps matches of type
        /// T. Single throws when there are none or several, so a renamed or duplicated control
        /// fails loudly.
        /// </summary>
        private static T Single<T>(Control root, string name) { return root.Controls.Find(name, true).OfType<T>().Single(); }

        /// <summary>
        /// Returns the private instance field by name, or null when none exists.
        /// </summary>
        private static FieldInfo Field(Form form, string name) { return form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic); }

        /// <summary>
        /// Calls a non-public instance method on the form by name, throwing MissingMethodException
        /// when none exists.
        /// </summary>
        private static void Invoke(Form form, string method)
        {
            MethodInfo info = form.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            if(info == null) throw new MissingMethodException(form.GetType().FullName, method);
            // Methods that take parameters are called as event handlers with a null sender and
            // EventArgs.Empty.
            object[] arguments = info.GetParameters().Length == 0 ? null : new object[] { null, EventArgs.Empty };
            // The reflection wrapper is removed so the caller sees the handler's own exception and
            // message.
            try { info.Invoke(form, arguments); }
            catch(TargetInvocationException error) { throw error.InnerException ?? error; }
        }

        /// <summary>
        /// The count rises before the check, so a failing assertion is counted too before its
        /// message is thrown as InvalidOperationException.
        /// </summary>
        private static void Assert(bool condition, string message) { assertions++; if(!condition) throw new InvalidOperationException(message); }
    }
}
