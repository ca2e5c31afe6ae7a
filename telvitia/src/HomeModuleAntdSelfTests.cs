/*
 * Runs a self-test suite over the home screen and its nearby UI: module cards, logout button,
 * session header, getting-started panel, alert details dialog and the medicine editor's
 * unsaved-close guard. Any failed expectation goes through Check and throws
 * InvalidOperationException. Run saves the ThemeMode setting, then builds a preview Home for each
 * theme and language, shows it off-screen with ShowOwned, resizes it with ResizeOwned and asserts
 * layout, theme, accessibility and activation. SavePreviews renders the same preview forms to PNG
 * files. Private members of Home, AccessibleAntdButton, Medicine and Control are reached by
 * reflection, and every swapped Tag or click handler is put back in a finally block. Geometry
 * expectations are written in 96-DPI units and scaled with ScaleForTest.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Every field is static readonly, but the methods change the shared ThemeMode setting and
    /// SessionContext. Run and SavePreviews restore both in their finally blocks, so a failed check
    /// does not leave the next run with a changed theme or a live session.
    /// </summary>
    internal static class HomeModuleAntdSelfTests
    {
        /// <summary>
        /// Control names of the nine module cards, in the same index order as Labels and Titles.
        /// Indices 6 and 1 are the two cards that Run expects to stay visible under the custom
        /// Accounting/Sales workspace.
        /// </summary>
        private static readonly string[] Names = { "DashBoard", "pictureBox4", "pictureBox6", "InventoryTile", "pictureBox1", "pictureBox3", "AccountingTile", "pictureBox2", "butSetings" };
        /// <summary>
        /// Caption label for each card, matched by index to Names, so Labels[i] is the caption
        /// drawn under the card Names[i].
        /// </summary>
        private static readonly string[] Labels = { "label7", "label6", "label9", "InventoryLabel", "label3", "label5", "AccountingLabel", "label4", "label8" };
        /// <summary>
        /// Arabic caption for each card, by the same index. The English caption expected for a card
        /// is UiLanguageCatalog.Translate of this entry.
        /// </summary>
        private static readonly string[] Titles = { "لوحة التحكم", "المبيعات", "المشتريات", "المخزون", "الأدوية", "العملاء والموردون", "المحاسبة", "الموظفون", "الإعدادات" };
        /// <summary>
        /// Used by every reflective lookup of a private instance field, method or property in this
        /// class.
        /// </summary>
        private static readonly BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Drives the full suite. Any failure throws out of Run, but the finally block still puts
        /// back the theme and clears the session.
        /// </summary>
        internal static void Run()
        {
            // Read before any form is themed, so the finally block can write back the value the
            // user had.
            string previousTheme = telvitia.Properties.Setings.Default.ThemeMode;
            VerifySessionHeaderValues();
            // scenarios counts resized layouts: 2 themes × 2 languages × 5 sizes = 20. activations
            // adds three successful activations per card, so 9 cards × 3 × 4 passes = 108.
            int scenarios = 0, activations = 0;
            try
            {
                VerifyHomeDpiScaling();
                VerifyGettingStartedLongText();
                VerifyAlertDetailsLongCount();
                // Four passes in all. Each pass gets a new Home, which the using block disposes.
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        Console.WriteLine("HM-PHASE create " + theme + "/english=" + english);
                        using (Home form = ResponsiveLayoutSelfTests.CreateHomeUiPreview())
                        {
                            // The theme setting is written first, then applied to this form.
                            // ApplyPresentation then switches captions and direction to the chosen
                            // language.
                            telvitia.Properties.Setings.Default.ThemeMode = theme; UiTheme.Apply(form);
                            form.ApplyPresentation(english);
                            // Only the Light theme is required to have AntdUI shadows disabled. In
                            // Dark the condition is true at once, so nothing is checked.
                            Check(theme != "Light" || !AntdUI.Config.ShadowEnabled, "Light theme retains library shadows");
                            Console.WriteLine("HM-PHASE show " + theme + "/english=" + english);
                            ShowOwned(form);
                            // Card references are taken once, after the form is shown. Later Find
                            // calls must return the same instances, which proves resizing does not
                            // rebuild the cards.
                            var cards = Names.Select(name => Find<AntdUI.Button>(form, name)).ToArray();
                            // Goes from a very narrow 240-wide viewport up to 1920×1080, and
                            // covers both the compact and the wide column rules.
                            foreach (Size size in new[] { new Size(240, 480), new Size(760, 600), new Size(960, 640), new Size(1366, 768), new Size(1920, 1080) })
                            {
                                Console.WriteLine("HM-PHASE resize " + theme + "/english=" + english + "/" + size.Width + "x" + size.Height);
                                ResizeOwned(form, size);
                                // Expected cards in the first row. At 240 this is 1, at 760 and
                                // 960 it is 2, and at 1366 and 1920 it is 3. The count is the
                                // number of visible cards whose Top equals cards[0].Top.
                                int compactColumns = size.Width <= 240 ? 1 : size.Width < 1200 ? 2 : 3;
                                Check(cards.Count(card => card.Visible && card.Top == cards[0].Top) == compactColumns,
                                    "Smart home grid changed its compact/wide column fit at " + size);
                                // Whatever the width, the grid must wrap inside panelContent and
                                // never show a horizontal scrollbar.
                                Check(!Find<Panel>(form, "panelContent").HorizontalScroll.Visible,
                                    "Home grid created horizontal scrolling at " + size);
                                for (int i = 0; i < cards.Length; i++)
                                {
                                    AntdUI.Button card = cards[i];
                                    Label label = Find<Label>(form, Labels[i]);
                                    string expected = english ? UiLanguageCatalog.Translate(Titles[i]) : Titles[i];
                                    // In English no character of the expected title may fall in
                                    // the Arabic block U+0600–U+06FF. One such character means
                                    // Translate gave back Arabic text.
                                    Check(!english || !expected.Any(character => character >= '\u0600' && character <= '\u06ff'), "Untranslated static module title: " + expected);
                                    Check(ReferenceEquals(card, Find<AntdUI.Button>(form, Names[i])), "Module card replaced during resize");
                                    // A card shows only an SVG icon and has empty Text. Its
                                    // caption lives in the matching label, so a card with text or
                                    // no SVG fails.
                                    Check(card is AccessibleAntdButton && string.IsNullOrEmpty(card.Text) && !string.IsNullOrWhiteSpace(card.IconSvg), "Module retained bitmap/legacy navigation control: " + card.Name + "/" + card.GetType().Name + "/text=" + card.Text + "/svg=" + (card.IconSvg == null ? 0 : card.IconSvg.Length));
                                    // Radius 12 and border width 1 are compared unscaled, so these
                                    // values must not change with DPI.
                                    Check(card.DefaultBack == UiTheme.Surface && card.ForeColor == UiTheme.Primary && card.Radius == 12 && card.BorderWidth == 1F, "Module card theme/radius lost");
                                    // The icon must be square and leave at least 16 logical pixels
                                    // of height free. At 144 DPI that margin is 24, so a 100-pixel
                                    // card allows an icon of at most 76.
                                    Check(card.IconSize.Width == card.IconSize.Height && card.IconSize.Height <= card.Height - ScaleForTest(card, 16), "Module icon does not fit its card");
                                    // The caption label, the accessible name and the expected
                                    // title must all be the same string. The card must also be a
                                    // tab stop with the push-button role.
                                    Check(label.Text == expected && card.AccessibleName == expected && card.AccessibilityObject.Role == AccessibleRole.PushButton && card.TabStop, "Module caption/accessibility lost");
                                    // The RightToLeft cast is 0 (No) in English and 1 (Yes) in
                                    // Arabic.
                                    Check((int)card.RightToLeft == (english ? 0 : 1) && label.TextAlign == ContentAlignment.MiddleCenter, "Module language/centering lost");
                                    // Hidden cards are not skipped here. Every card must lie
                                    // inside its parent's client width, its label must start at or
                                    // below the card's bottom, and the label must be at least as
                                    // wide as its caption measured on one line.
                                    bool fits = card.Left >= 0 && card.Right <= card.Parent.ClientSize.Width
                                        && label.Top >= card.Bottom && label.Width >= TextRenderer.MeasureText(label.Text, label.Font).Width;
                                    Check(fits, "Module layout/caption overlaps at " + theme + "/english=" + english + "/" + size + "/visible=" + card.Visible + ": " + card.Name + "/card=" + card.Bounds + "/parent=" + card.Parent.ClientSize + "/label=" + label.Bounds + "/measured=" + TextRenderer.MeasureText(label.Text, label.Font).Width);
                                }
                                // The logout and session header geometry is checked again at every
                                // viewport size.
                                VerifyLogoutHeader(form, english);
                                scenarios++;
                            }
                            // Runs once per form, after the size loop. It leaves a fresh "Preview"
                            // session active.
                            VerifySessionHeaderContext(form, english);
                            // Limits the workspace to two modules. The form is then resized,
                            // re-themed and resized again, so neither a theme change nor a
                            // relayout may reveal a hidden card.
                            form.ApplyWorkspacePreferencesForPreview(new HomeWorkspacePreferences(HomeWorkspaceMode.Custom, new[] { "Accounting", "Sales" }));
                            ResizeOwned(form, new Size(1366, 768));
                            UiTheme.Apply(form);
                            ResizeOwned(form, new Size(960, 640));
                            // cards[6] and cards[1] must be visible and the other seven hidden.
                            Check(cards[6].Visible && cards[1].Visible && cards.Where((card, index) => index != 6 && index != 1).All(card => !card.Visible),
                                "Retheme/resize revealed hidden module");
                            // Accounting is listed first, so in English it sits left of Sales. In
                            // Arabic the row is mirrored and it sits to the right.
                            Check(english ? cards[6].Left < cards[1].Left : cards[6].Left > cards[1].Left, "Custom ordering lost during theme/resize");
                            // Re-theming must leave every caption and accessible name in the
                            // language set earlier, hidden cards included.
                            for (int i = 0; i < cards.Length; i++)
                                Check(cards[i].AccessibleName == (english ? UiLanguageCatalog.Translate(Titles[i]) : Titles[i])
                                    && Find<Label>(form, Labels[i]).Text == cards[i].AccessibleName,
                                    "Retheme changed retained module language");
                            // Goes back to the full workspace with all module ids, so all nine
                            // cards can be activated in the loop below.
                            form.ApplyWorkspacePreferencesForPreview(new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds()));
                            ResizeOwned(form, new Size(1366, 768));
                            foreach (AntdUI.Button card in cards)
                            {
                                // The card's Tag holds its action object. A copy is built with the
                                // same Permission and Title but a counting Action, so the real
                                // module never opens, and the finally block restores the original.
                                object originalAction = card.Tag;
                                int clicks = 0;
                                Type actionType = originalAction.GetType();
                                object permission = actionType.GetProperty("Permission").GetValue(originalAction, null);
                                object cardTitle = actionType.GetProperty("Title").GetValue(originalAction, null);
                                // Needs the action type to have a public constructor taking
                                // permission, title and an Action, in that order.
                                card.Tag = Activator.CreateInstance(actionType, permission, cardTitle, new Action(() => clicks++));
                                try
                                {
                                    // Each route must add exactly one click: accessibility gives
                                    // 1, Space gives 2, Enter gives 3, and a disabled card leaves
                                    // it at 3.
                                    card.AccessibilityObject.DoDefaultAction();
                                    Check(clicks == 1, "Module accessibility invoked twice or did not invoke");
                                    var keyEvent = new KeyEventArgs(Keys.Space);
                                    // OnKeyDown is called directly with Space. It must set Handled
                                    // and SuppressKeyPress, so the following key press cannot fire
                                    // the action a second time.
                                    typeof(AccessibleAntdButton).GetMethod("OnKeyDown", PrivateInstance).Invoke(card, new object[] { keyEvent });
                                    Check(clicks == 2 && keyEvent.Handled && keyEvent.SuppressKeyPress, "Module Space activation was duplicated");
                                    // DoEvents lets the focus change be processed before the
                                    // focused border color is read.
                                    card.Focus();
                                    Application.DoEvents();
                                    Check(card.Focused && card.DefaultBorderColor == UiTheme.Primary, "Module keyboard focus is not visible");
                                    // The Message argument is a default value. ProcessCmdKey must
                                    // return true, meaning Enter was handled, and fire the action
                                    // once.
                                    var commandArguments = new object[] { default(Message), Keys.Enter };
                                    Check((bool)typeof(AccessibleAntdButton).GetMethod("ProcessCmdKey", PrivateInstance).Invoke(card, commandArguments) && clicks == 3,
                                        "Module Enter activation was duplicated");
                                    // While disabled, the accessibility default action must not
                                    // reach the Tag action. The card is enabled again before the
                                    // next card.
                                    card.Enabled = false;
                                    card.AccessibilityObject.DoDefaultAction();
                                    Check(clicks == 3, "Disabled module invoked an action");
                                    card.Enabled = true;
                                    // clicks is 3 here, because every earlier check passed.
                                    activations += clicks;
                                }
                                finally { card.Tag = originalAction; }
                            }
                            VerifyLogoutActivation(form);
                            // The accessible objects are kept before Close. Closing a shown
                            // modeless form disposes it and all its controls.
                            AccessibleObject[] accessibility = cards.Select(card => card.AccessibilityObject).ToArray();
                            form.Close();
                            Check(cards.All(card => card.IsDisposed), "Closed home retains live module controls");
                            // Invoking the default action on controls that are already disposed
                            // must not throw, because any exception here would end Run.
                            foreach (AccessibleObject accessible in accessibility) accessible.DoDefaultAction();
                        }
                    }
                }
                // Keyboard and unsaved-close checks run once in Arabic and once in English, each
                // on new forms.
                foreach (bool dirtyEnglish in new[] { false, true })
                {
                    Console.WriteLine("HM-PHASE keyboard/dirty english=" + dirtyEnglish);
                    VerifyHomeKeyboardPaths(dirtyEnglish);
                    VerifyMedicineDirtyCloseGuard(dirtyEnglish);
                }
                Console.WriteLine("PASS home modules: " + scenarios + " actual-size layouts, nine persistent AntdUI/SVG cards, retained captions/theme/custom visibility/order, " + activations + " isolated access/Space/Enter actions and disabled/focus guards, plus compact/wide grid fit, measured long getting-started text, long alert counts, software DPI geometry, ShowChild/Escape focus paths and the medicine unsaved-close guard; no SQL/global keys/real-DPI acceptance.");
            }
            finally
            {
                telvitia.Properties.Setings.Default.ThemeMode = previousTheme;
                SessionContext.Clear();
                // A throwaway form goes through UiTheme.Apply with the restored setting and is
                // disposed at once.
                using (Form restore = new Form()) UiTheme.Apply(restore);
            }
        }

        /// <summary>
        /// Writes 2 themes × 2 languages × 2 sizes = 8 PNG files, for example
        /// home-modules-Dark-LTR-1366.png. The directory is not created here, and files with the
        /// same name are overwritten.
        /// </summary>
        internal static void SavePreviews(string directory)
        {
            string previousTheme = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                foreach (Size size in new[] { new Size(760, 600), new Size(1366, 768) })
                    using (Home form = ResponsiveLayoutSelfTests.CreateHomeUiPreview())
                    {
                        telvitia.Properties.Setings.Default.ThemeMode = theme; UiTheme.Apply(form);
                        form.ApplyPresentation(english);
                        ShowOwned(form);
                        ResizeOwned(form, size);
                        // The bitmap covers the whole window, border and title bar included, so
                        // VerifyCapturedSessionLines offsets client positions by that frame.
                        using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                            HomeSessionHeader header = Find<HomeSessionHeader>(form, "homeSessionHeader");
                            // The session lines are checked in the saved image only when the
                            // header is shown at this size.
                            if (header.Visible)
                                VerifyCapturedSessionLines(form, header, header.Controls.OfType<BusinessValueLabel>().ToArray(), bitmap);
                            bitmap.Save(Path.Combine(directory, "home-modules-" + theme + "-" + (english ? "LTR" : "RTL") + "-" + size.Width + ".png"));
                        }
                        form.Close();
                    }
                Console.WriteLine("PASS eight software home module previews; no SQL/global keys.");
            }
            finally
            {
                telvitia.Properties.Setings.Default.ThemeMode = previousTheme;
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Called from Run at every viewport size. Checks the logout button's icon, accessibility,
        /// placement and theme, and that it does not overlap the title, the subtitle or the session
        /// header.
        /// </summary>
        internal static void VerifyLogoutHeader(Home form, bool english)
        {
            AntdUI.Button logout = Find<AntdUI.Button>(form, "pictureBox5");
            Panel toolbar = Find<Panel>(form, "homeHeaderToolbar");
            Label title = Find<Label>(form, "label1"), subtitle = Find<Label>(form, "label2");
            HomeSessionHeader sessionHeader = Find<HomeSessionHeader>(form, "homeSessionHeader");
            // The icon must be exactly the outlined logout SVG from OutlinedIcons, at 24×24
            // logical pixels scaled to the control's DPI.
            Check(logout is AccessibleAntdButton && string.IsNullOrEmpty(logout.Text) && logout.IconSvg == OutlinedIcons.Svg(AppIcon.Logout, false)
                && logout.IconSize == ScaleForTest(logout, new Size(24, 24)), "Home logout retained a bitmap or lost its semantic SVG");
            Check(logout.AccessibleName == (english ? "Sign out" : "تسجيل الخروج") && logout.AccessibleDescription == logout.AccessibleName
                && logout.TabStop && logout.AccessibilityObject.Role == AccessibleRole.PushButton, "Logout accessibility/language lost");
            // In English the button sits 58 logical pixels from the toolbar's right edge (44 wide
            // plus a 14 margin); in Arabic it sits 12 from the left. For example, a 1300-wide
            // toolbar at 96 DPI gives Left 1242.
            Check((int)logout.RightToLeft == (english ? 0 : 1) && (english
                ? logout.Left == toolbar.ClientSize.Width - ScaleForTest(logout, 58) : logout.Left == ScaleForTest(logout, 12))
                && toolbar.ClientRectangle.Contains(logout.Bounds) && logout.Size == ScaleForTest(logout, new Size(44, 44)), "Logout direction/viewport lost");
            // The radius is found from the height taken back to 96-DPI units. At 144 DPI a
            // 66-pixel button gives 66 × 96 / 144 = 44, which goes to ActionRadius. DPI below 96
            // counts as 96.
            Check(logout.DefaultBack == UiTheme.Surface && logout.ForeColor == UiTheme.Primary
                && logout.BorderWidth == 1F && logout.Radius == DesktopDesignTokens.ActionRadius((int)Math.Round(logout.Height * 96D / Math.Max(96, ControlDpi.Of(logout)))), "Logout theme/radius lost");
            // Screen coordinates are compared because the logout button and the title labels can
            // have different parents.
            Rectangle logoutBounds = new Rectangle(logout.PointToScreen(Point.Empty), logout.Size);
            Rectangle titleBounds = new Rectangle(title.PointToScreen(Point.Empty), title.Size), subtitleBounds = new Rectangle(subtitle.PointToScreen(Point.Empty), subtitle.Size);
            Check(!logoutBounds.IntersectsWith(titleBounds) && !logoutBounds.IntersectsWith(subtitleBounds), "Logout overlaps home title");
            if (sessionHeader.Visible)
            {
                Rectangle sessionBounds = new Rectangle(sessionHeader.PointToScreen(Point.Empty), sessionHeader.Size);
                // The session header sits 24 logical pixels from the leading edge: the left in
                // English, the right edge of the toolbar in Arabic. It must be 40 logical pixels
                // high and overlap neither the logout button nor the titles.
                Check(!sessionBounds.IntersectsWith(logoutBounds) && !sessionBounds.IntersectsWith(titleBounds)
                    && !sessionBounds.IntersectsWith(subtitleBounds)
                    && sessionHeader.Left == (english ? ScaleForTest(sessionHeader, 24) : toolbar.Width - sessionHeader.Width - ScaleForTest(sessionHeader, 24))
                    && sessionHeader.Height == ScaleForTest(sessionHeader, 40), "Session header direction/overlap lost");
            }
        }

        private static void VerifyRenderedSessionLines(Home form, HomeSessionHeader header, BusinessValueLabel[] lines)
        {
            using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                VerifyCapturedSessionLines(form, header, lines, bitmap);
            }
        }

        /// <summary>
        /// Maps each value label from header coordinates to bitmap pixels and needs more than three
        /// near-white pixels inside it. This takes light text on a darker header as readable.
        /// </summary>
        private static void VerifyCapturedSessionLines(Home form, HomeSessionHeader header, BusinessValueLabel[] lines, Bitmap bitmap)
        {
            // Half the width difference is one side border. For example, a 1382-wide window with a
            // 1366 client area gives 8.
            int borderWidth = (form.Width - form.ClientSize.Width) / 2;
            // The height difference minus one border leaves the title bar plus the top border,
            // which is the client area's vertical offset. For example, 807 − 768 − 8 = 31.
            int titleBarHeight = form.Height - form.ClientSize.Height - borderWidth;
            foreach (BusinessValueLabel line in lines)
            {
                // Only the header's parent offset is added. This gives client coordinates only
                // when that parent sits directly in the form's client area.
                int left = borderWidth + header.Parent.Left + header.Left + line.Left;
                int top = titleBarHeight + header.Parent.Top + header.Top + line.Top;
                int visiblePixels = 0;
                for (int y = top; y < top + line.Height; y++)
                    for (int x = left; x < left + line.Width; x++)
                    {
                        Color pixel = bitmap.GetPixel(x, y);
                        // A pixel counts only when all three channels are above 220. Dark or
                        // colored text is not counted.
                        if (pixel.R > 220 && pixel.G > 220 && pixel.B > 220) visiblePixels++;
                    }
                Check(visiblePixels > 3, "Full saved home image has no readable text: " + line.Name + "/" + line.Text);
            }
        }

        /// <summary>
        /// ScaleForDpi must return value × dpi / 96: 44 at 96, 66 at 144 and 88 at 192. The restore
        /// size must equal 1463×774 logical pixels scaled to this form's DPI.
        /// </summary>
        private static void VerifyHomeDpiScaling()
        {
            MethodInfo scale = typeof(Home).GetMethod("ScaleForDpi", BindingFlags.Static | BindingFlags.NonPublic);
            Check(scale != null && (int)scale.Invoke(null, new object[] { 44, 96 }) == 44
                && (int)scale.Invoke(null, new object[] { 44, 144 }) == 66
                && (int)scale.Invoke(null, new object[] { 44, 192 }) == 88,
                "Home logical geometry does not scale by DeviceDpi/96");
            using (Home form = ResponsiveLayoutSelfTests.CreateHomeUiPreview())
            {
                MethodInfo getSize = typeof(Home).GetMethod("GetNormalRestoreSize", PrivateInstance);
                Check(getSize != null && (Size)getSize.Invoke(form, null) == ScaleForTest(form, new Size(1463, 774)),
                    "Home normal restore size does not use the active DeviceDpi");
            }
            Console.WriteLine("PASS home DPI geometry: 96/144/192 scaling and normal restore-size contract.");
        }

        /// <summary>
        /// Fills the getting-started panel with long English text. At each size it calls
        /// LayoutGettingStartedPanel, then checks the measured wrapped heights against the real
        /// bounds.
        /// </summary>
        private static void VerifyGettingStartedLongText()
        {
            using (Home form = ResponsiveLayoutSelfTests.CreateHomeUiPreview())
            {
                form.ApplyPresentation(true);
                ShowOwned(form);
                BindingFlags flags = PrivateInstance;
                Panel panel = Find<Panel>(form, "gettingStartedPanel");
                Label title = (Label)typeof(Home).GetField("gettingStartedTitle", flags).GetValue(form);
                Label description = (Label)typeof(Home).GetField("gettingStartedDescription", flags).GetValue(form);
                AntdUI.Button addFirst = Find<AntdUI.Button>(form, "addFirstMedicineButton");
                AntdUI.Button openFirst = Find<AntdUI.Button>(form, "openFirstPurchaseButton");
                MethodInfo layout = typeof(Home).GetMethod("LayoutGettingStartedPanel", flags);
                Check(layout != null, "Getting-started measurement hook is unavailable");
                // The panel is forced visible, so the layout hook measures it even when the
                // preview data would hide it.
                panel.Visible = true;
                description.Text = "A long getting-started explanation must wrap instead of being clipped: add the first medicine, verify its barcode and unit, then open purchases to receive stock and confirm that the inventory and daily dashboard both reflect the new transaction.";
                addFirst.Text = "Add the first medicine after verifying its long product caption and barcode";
                openFirst.Text = "Open purchases and receive the opening stock for this pharmacy";
                foreach (Size size in new[] { new Size(240, 480), new Size(760, 600), new Size(1366, 768) })
                {
                    ResizeOwned(form, size);
                    layout.Invoke(form, null);
                    // Measured with WordBreak at the label's current width. Math.Max(1, ...) keeps
                    // the width positive when the label has collapsed to zero.
                    int descriptionHeight = TextRenderer.MeasureText(description.Text, description.Font, new Size(Math.Max(1, description.Width), int.MaxValue), TextFormatFlags.WordBreak).Height;
                    Check(description.Height >= descriptionHeight, "Getting-started description is clipped at " + size + ": bounds=" + description.Bounds + "/measured=" + descriptionHeight);
                    // Each button's text width is its width minus 48 logical pixels. The taller of
                    // the two wrapped captions plus 12 logical pixels is the minimum height for
                    // both buttons.
                    int requiredActionHeight = Math.Max(
                        TextRenderer.MeasureText(addFirst.Text, addFirst.Font, new Size(Math.Max(1, addFirst.Width - ScaleForTest(addFirst, 48)), int.MaxValue), TextFormatFlags.WordBreak).Height,
                        TextRenderer.MeasureText(openFirst.Text, openFirst.Font, new Size(Math.Max(1, openFirst.Width - ScaleForTest(openFirst, 48)), int.MaxValue), TextFormatFlags.WordBreak).Height) + ScaleForTest(addFirst, 12);
                    Check(addFirst.Height >= requiredActionHeight && openFirst.Height >= requiredActionHeight,
                        "Getting-started action height does not fit its measured caption at " + size);
                    Check(title.Bottom <= description.Top && !description.Bounds.IntersectsWith(addFirst.Bounds)
                        && !description.Bounds.IntersectsWith(openFirst.Bounds) && !addFirst.Bounds.IntersectsWith(openFirst.Bounds),
                        "Getting-started text overlaps its actions at " + size);
                    Check(panel.ClientRectangle.Contains(title.Bounds) && panel.ClientRectangle.Contains(description.Bounds)
                        && panel.ClientRectangle.Contains(addFirst.Bounds) && panel.ClientRectangle.Contains(openFirst.Bounds),
                        "Getting-started content leaves its measured panel at " + size);
                    // The panel must reach 12 logical pixels past its lowest child, so wrapped
                    // text pushes the panel's height up.
                    int requiredPanelBottom = Math.Max(description.Bottom, Math.Max(addFirst.Bottom, openFirst.Bottom));
                    Check(panel.Height >= requiredPanelBottom + ScaleForTest(panel, 12),
                        "Getting-started panel did not grow for wrapped text/actions at " + size);
                }
                form.Close();
            }
            Console.WriteLine("PASS getting-started long text: measured wrapping/action heights at narrow, compact and wide viewports.");
        }

        /// <summary>
        /// Builds an alert details dialog with one long row and a ten-digit count. At a compact and
        /// a wide client size it checks the count width, title overlap, touch-target sizes and
        /// header row height.
        /// </summary>
        private static void VerifyAlertDetailsLongCount()
        {
            using (Home form = ResponsiveLayoutSelfTests.CreateHomeUiPreview())
            {
                form.ApplyPresentation(true);
                DataTable alerts = new DataTable();
                // Column names and types are the ones the dialog's grid reads. The test looks up
                // the Medicine column by that name.
                alerts.Columns.Add("Type"); alerts.Columns.Add("Medicine"); alerts.Columns.Add("Quantity", typeof(decimal));
                alerts.Columns.Add("Expiry", typeof(DateTime)); alerts.Columns.Add("Company"); alerts.Columns.Add("Message");
                // One row makes sure grid.Rows[0] exists for the row height check.
                alerts.Rows.Add("Low Stock", "A long medicine caption that must remain available in the read-only alert grid", 1m, new DateTime(2026, 12, 1), "Preview company", "A long alert message");
                using (Form dialog = form.CreateAlertDetailsDialog("Low Stock", alerts, UiTheme.Warning, new Size(1200, 900)))
                {
                    Label count = Find<Label>(dialog, "alertDetailsCount");
                    count.Text = "1234567890";
                    // Shown at −20000, −20000 so it is created and laid out without showing on
                    // screen.
                    dialog.StartPosition = FormStartPosition.Manual; dialog.Location = new Point(-20000, -20000); dialog.Show();
                    foreach (Size clientSize in new[] { new Size(320, 240), new Size(960, 640) })
                    {
                        OwnedTestWindowViewport.Resize(dialog, clientSize); Application.DoEvents();
                        Label title = Find<Label>(dialog, "alertDetailsTitle");
                        AntdUI.Button close = Find<AntdUI.Button>(dialog, "alertDetailsClose");
                        DataGridView grid = Find<DataGridView>(dialog, "alertDetailsGrid");
                        TableLayoutPanel layout = Find<TableLayoutPanel>(dialog, "alertDetailsLayout");
                        int measuredCountWidth = TextRenderer.MeasureText(count.Text, count.Font).Width;
                        Check(count.Width >= measuredCountWidth + ScaleForTest(count, 12), "Alert count column clips a long count at " + clientSize + ": width=" + count.Width + "/measured=" + measuredCountWidth);
                        Check(!title.Bounds.IntersectsWith(count.Bounds) && title.Width >= 1, "Alert title/count overlap at " + clientSize);
                        Check(close.Height >= ScaleForTest(close, 44) && grid.RowTemplate.Height >= ScaleForTest(grid, 34)
                            && grid.Rows.Count > 0 && grid.Rows[0].Height >= ScaleForTest(grid, 34)
                            && grid.Columns["Medicine"].Width >= ScaleForTest(grid, 200),
                            "Alert detail actions/rows/columns are not DPI-safe at " + clientSize);
                        // The header row must be at least 56 logical pixels when the client height
                        // is under 320 scaled, and 96 otherwise. At 96 DPI, 320×240 needs 56 and
                        // 960×640 needs 96.
                        int headerHeight = ScaleForTest(layout, clientSize.Height < ScaleForTest(layout, 320) ? 56 : 96);
                        Check(layout.RowStyles[0].Height >= headerHeight, "Alert detail header row is clipped at " + clientSize);
                    }
                    dialog.Close();
                }
            }
            Console.WriteLine("PASS alert details: long count width and DPI-scaled header/action/grid geometry at compact and wide sizes.");
        }

        /// <summary>
        /// Checks a standalone HomeSessionHeader in Arabic, English, then Arabic again, with a new
        /// header each pass. It asserts raw values, caption protection, one-line layout, the
        /// unavailable-database text and the two optional buttons.
        /// </summary>
        private static void VerifySessionHeaderValues()
        {
            foreach (bool english in new[] { false, true, false })
            {
                using (HomeSessionHeader sessionHeader = new HomeSessionHeader { Size = new Size(360, 60) })
                {
                    // Mixes Arabic, Latin, punctuation and 100 'W' characters, so the user cell
                    // overflows and right-to-left and left-to-right text are combined.
                    string rawIdentity = "اسم مستخدم طويل جدًا Pharma & Sons 500 mg A:B " + new string('W', 100);
                    // The fifth argument set to true turns the database settings button on, and
                    // the sixth turns the catalog button on.
                    sessionHeader.SetDetails(rawIdentity, "قاعدة: Pharmacy_qa", english, true, false, false);
                    BusinessValueLabel user = Find<BusinessValueLabel>(sessionHeader, "homeSessionUser"), database = Find<BusinessValueLabel>(sessionHeader, "homeSessionDatabase");
                    // The values are kept before UiLanguageCatalog.Apply runs, so the next check
                    // can show that translating captions left the user and database text as they
                    // were.
                    string[] expectedValues = new[] { user.Text, database.Text };
                    Check(user.Text == (english ? "User: " : "المستخدم: ") + rawIdentity && database.Text == (english ? "Database: " : "قاعدة البيانات: ") + "قاعدة: Pharmacy_qa", "Session row changed raw identity/database text");
                    Check(sessionHeader.Controls.OfType<BusinessValueLabel>().All(cell => cell.Name != "homeSessionRole")
                        && sessionHeader.Text.IndexOf(english ? "Role" : "الصلاحية", StringComparison.Ordinal) < 0,
                        "Session row must not repeat the role on every screen; it belongs to the permissions screen");
                    UiLanguageCatalog.Apply(sessionHeader);
                    Check(expectedValues.SequenceEqual(new[] { user.Text, database.Text }), "Caption translation rewrote session values");
                    // Details are set again before the geometry checks, so layout is measured on
                    // the restored state.
                    sessionHeader.SetDetails(rawIdentity, "قاعدة: Pharmacy_qa", english, true, false, false);
                    Check(!user.Bounds.IntersectsWith(database.Bounds) && database.Bottom <= sessionHeader.ClientSize.Height
                        && sessionHeader.AccessibleDescription.Contains(rawIdentity),
                        "Long session name consumed the database cell or lost the accessible full text");
                    Check(user.Top == database.Top && user.Height == database.Height, "Session row cells are not on one line");
                    // A null database name must show the unavailable text instead of an empty
                    // value.
                    sessionHeader.SetDetails(rawIdentity, null, english, true, false, false);
                    Check(database.Text.EndsWith(english ? "Unavailable" : "غير متاحة", StringComparison.Ordinal), "Missing database name claims a connected database");
                    int settingsRequests = 0;
                    // The handler is attached once, so a count of exactly 1 after PerformClick
                    // means one request per click.
                    sessionHeader.DatabaseSettingsRequested += delegate { settingsRequests++; };
                    sessionHeader.SetDetails(rawIdentity, "قاعدة: Pharmacy_qa", english, true, true, false);
                    AntdUI.Button settings = Find<AntdUI.Button>(sessionHeader, "homeDatabaseSettingsButton");
                    Check(sessionHeader.ShowsDatabaseSettings && settings.AccessibleName == (english ? "Connection settings" : "إعدادات الاتصال"), "Home database gear is hidden or has no accessible name");
                    Check(!settings.Bounds.IntersectsWith(user.Bounds) && !settings.Bounds.IntersectsWith(database.Bounds), "Home database gear overlaps the user or database cell");
                    settings.PerformClick();
                    Check(settingsRequests == 1, "Home database gear did not request connection settings");
                    // Setting the details again with the settings flag false must hide the button.
                    sessionHeader.SetDetails(rawIdentity, "قاعدة: Pharmacy_qa", english, true, false, false);
                    Check(!sessionHeader.ShowsDatabaseSettings, "Connection settings gear must appear on the home screen only");
                    int catalogRequests = 0;
                    sessionHeader.CatalogRequested += delegate { catalogRequests++; };
                    // Both flags are true here, so the catalog button must fit beside the settings
                    // button and both value cells.
                    sessionHeader.SetDetails(rawIdentity, "قاعدة: Pharmacy_qa", english, true, true, true);
                    AntdUI.Button catalog = Find<AntdUI.Button>(sessionHeader, "homeSolrorioCatalogButton");
                    Check(sessionHeader.ShowsCatalog && catalog.AccessibleName == (english ? "Item catalog" : "كتالوج الأصناف"), "Solrorio catalog button is hidden or has no accessible name");
                    Check(!catalog.Bounds.IntersectsWith(user.Bounds) && !catalog.Bounds.IntersectsWith(database.Bounds) && !catalog.Bounds.IntersectsWith(settings.Bounds), "Solrorio catalog button overlaps another header cell");
                    catalog.PerformClick();
                    Check(catalogRequests == 1, "Solrorio catalog button did not request the catalog");
                    // With the catalog flag off the catalog button must be hidden again, while the
                    // settings button stays on.
                    sessionHeader.SetDetails(rawIdentity, "قاعدة: Pharmacy_qa", english, true, true, false);
                    Check(!sessionHeader.ShowsCatalog, "Solrorio catalog button must appear only when the catalog is available");
                }
            }
            Console.WriteLine("PASS typed session row: one line, raw user/database values, caption protection, accessible full text, home-only settings gear and catalog action, unavailable database state.");
        }

        /// <summary>
        /// SessionContext.Start runs on a worker thread, so the header must be updated by a call
        /// marshalled back to the UI thread. The loop pumps messages until the user label ends with
        /// the new identity, and gives up after five seconds.
        /// </summary>
        private static void VerifySessionHeaderContext(Home form, bool english)
        {
            HomeSessionHeader header = Find<HomeSessionHeader>(form, "homeSessionHeader");
            string identity = "حساب Pharma & Sons A:B";
            System.Threading.Tasks.Task started = System.Threading.Tasks.Task.Run(() => SessionContext.Start(identity, "Manager", null));
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!started.IsCompleted || !Find<BusinessValueLabel>(header, "homeSessionUser").Text.EndsWith(identity, StringComparison.Ordinal))
            {
                if (DateTime.UtcNow > deadline) throw new InvalidOperationException("Session header did not follow the marshalled context update");
                Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }
            // Passes on any exception thrown by Start on the worker thread.
            started.GetAwaiter().GetResult();
            Check(Find<BusinessValueLabel>(header, "homeSessionDatabase").Text.StartsWith(english ? "Database: " : "قاعدة البيانات: ", StringComparison.Ordinal), "Session row lost the database value during context update");
            // After Clear the user label must hold only its prefix, with no identity left over
            // from the earlier session.
            SessionContext.Clear();
            Application.DoEvents();
            Check(Find<BusinessValueLabel>(header, "homeSessionUser").Text == (english ? "User: " : "المستخدم: "), "Signed-out home retains the previous identity");
            // Leaves a "Preview" session running, so later checks on this form still have a
            // signed-in header.
            SessionContext.Start("Preview", "Manager", null);
            Application.DoEvents();
        }

        private static void VerifyLogoutActivation(Home form)
        {
            AntdUI.Button logout = Find<AntdUI.Button>(form, "pictureBox5");
            // The logout click handler is stored in Component.Events under Control's private
            // EventClick key. It is taken out there so the real sign-out never runs, and a counter
            // handler stands in for it. Mono's WinForms names that key ClickEvent.
            EventHandlerList events = (EventHandlerList)typeof(Component).GetProperty("Events", PrivateInstance).GetValue(logout, null);
            object key = (typeof(Control).GetField("EventClick", BindingFlags.Static | BindingFlags.NonPublic) ?? typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic)).GetValue(null);
            // events[key] is the combined click delegate. It is removed so only the counter runs,
            // and the finally block adds it back.
            Delegate original = events[key]; int calls = 0;
            EventHandler handler = delegate { calls++; };
            events.RemoveHandler(key, original);
            logout.Click += handler;
            try
            {
                // Uses the same counting rules as the module cards: 1 after accessibility, 2 after
                // Space, 3 after Enter, and still 3 while disabled.
                logout.AccessibilityObject.DoDefaultAction();
                Check(calls == 1, "Logout accessibility activation duplicated");
                logout.Focus(); Application.DoEvents();
                Check(logout.Focused, "Logout cannot receive keyboard focus");
                KeyEventArgs keyDown = new KeyEventArgs(Keys.Space);
                typeof(AccessibleAntdButton).GetMethod("OnKeyDown", PrivateInstance).Invoke(logout, new object[] { keyDown });
                Check(calls == 2 && keyDown.Handled && keyDown.SuppressKeyPress, "Logout Space activation duplicated");
                object[] command = new object[] { default(Message), Keys.Enter };
                Check((bool)typeof(AccessibleAntdButton).GetMethod("ProcessCmdKey", PrivateInstance).Invoke(logout, command) && calls == 3, "Logout Enter activation duplicated");
                logout.Enabled = false;
                logout.AccessibilityObject.DoDefaultAction();
                Check(calls == 3, "Disabled logout invoked its action");
            }
            finally
            {
                // The button is enabled again before the real handler comes back, so the form is
                // left as it was found.
                logout.Enabled = true;
                logout.Click -= handler; events.AddHandler(key, original);
            }
        }

        /// <summary>
        /// Builds a Home and checks two keyboard routes. Opening a child through ShowChild, from
        /// the tile or its label, must bring focus back to the tile. Escape must move focus to
        /// logout without clicking it.
        /// </summary>
        private static void VerifyHomeKeyboardPaths(bool english)
        {
            using (Home form = ResponsiveLayoutSelfTests.CreateHomeUiPreview())
            {
                form.ApplyPresentation(english);
                ShowOwned(form);
                SessionContext.Start("QA_UX_KEYS", "Manager", null);
                try
                {
                    AntdUI.Button tile = Find<AntdUI.Button>(form, "pictureBox1");
                    Label label = Find<Label>(form, "label3");
                    object originalTileAction = tile.Tag;
                    object originalLabelAction = label.Tag;
                    Type accessibleType = originalTileAction.GetType();
                    object permission = accessibleType.GetProperty("Permission").GetValue(originalTileAction, null);
                    object title = accessibleType.GetProperty("Title").GetValue(originalTileAction, null);
                    int opened = 0;
                    Func<Form> fixtureFactory = () =>
                    {
                        // Each fixture child is an invisible off-screen form. Its Shown handler
                        // closes it, so ShowChild returns without user input.
                        Form child = new Form { ShowInTaskbar = false, Opacity = 0, StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000) };
                        child.Shown += delegate
                        {
                            // BeginInvoke puts the count and Close after the Shown event, so the
                            // child closes once it is fully shown.
                            child.BeginInvoke((MethodInvoker)delegate { opened++; child.Close(); });
                        };
                        return child;
                    };
                    MethodInfo showChild = typeof(Home).GetMethod("ShowChild", PrivateInstance);
                    try
                    {
                        // The tile's action now calls Home.ShowChild with a new fixture form. This
                        // takes the real child-opening path without opening a real module.
                        tile.Tag = Activator.CreateInstance(accessibleType, permission, title, new Action(() => showChild.Invoke(form, new object[] { fixtureFactory() })));
                        tile.Focus(); Application.DoEvents();
                        tile.AccessibilityObject.DoDefaultAction();
                        Check(opened == 1 && !form.IsDisposed && form.Visible && tile.Focused,
                            "ShowChild did not re-show Home and restore keyboard focus to the invoking tile button");
                        // Label-driven navigation must resolve the same tile button.
                        label.Tag = tile.Tag;
                        typeof(Home).GetMethod("HomeTileLabel_Click", PrivateInstance).Invoke(form, new object[] { label, EventArgs.Empty });
                        Check(opened == 2 && tile.Focused, "Label-driven child opening did not resolve and restore focus to its tile button");
                    }
                    finally { tile.Tag = originalTileAction; label.Tag = originalLabelAction; }
                    AntdUI.Button logout = Find<AntdUI.Button>(form, "pictureBox5");
                    EventHandlerList events = (EventHandlerList)typeof(Component).GetProperty("Events", PrivateInstance).GetValue(logout, null);
                    object clickKey = (typeof(Control).GetField("EventClick", BindingFlags.Static | BindingFlags.NonPublic) ?? typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic)).GetValue(null);
                    Delegate originalClick = events[clickKey];
                    int logoutCalls = 0;
                    EventHandler countClicks = delegate { logoutCalls++; };
                    events.RemoveHandler(clickKey, originalClick);
                    logout.Click += countClicks;
                    try
                    {
                        tile.Focus(); Application.DoEvents();
                        Check(tile.Focused, "Home keyboard fixture could not focus its tile");
                        KeyEventArgs escape = new KeyEventArgs(Keys.Escape);
                        // Home_KeyDown is called directly with Escape. It must mark the key
                        // handled, focus logout, leave the click count at 0 and leave Home open.
                        typeof(Home).GetMethod("Home_KeyDown", PrivateInstance).Invoke(form, new object[] { form, escape });
                        Check(escape.Handled && escape.SuppressKeyPress && logout.Focused && logoutCalls == 0 && !form.IsDisposed,
                            "Escape on Home must focus the logout control without activating it or closing Home");
                    }
                    finally { logout.Click -= countClicks; events.AddHandler(clickKey, originalClick); }
                }
                finally { SessionContext.Clear(); }
                form.Close();
            }
            Console.WriteLine("PASS home keyboard paths: " + (english ? "LTR" : "RTL") + "; ShowChild restored focus to the invoking tile (icon and label routes) after the modal child closed, Escape focused logout without activation; no SQL-backed assertions, no desktop input.");
        }

        /// <summary>
        /// Checks the Medicine editor's unsaved-close guard in one language. confirm counts prompts
        /// and returns discard, so each case sets both counters before it starts.
        /// </summary>
        private static void VerifyMedicineDirtyCloseGuard(bool english)
        {
            SessionContext.Start("QA_UX_MED", "Manager", null);
            try
            {
                int prompts = 0; bool discard = false;
                Func<bool> confirm = () => { prompts++; return discard; };
                Func<Medicine> createEditor = () =>
                {
                    // The stub service returns empty data, so the editor opens with no database.
                    // The first argument, false, gives the editable mode that the guard applies
                    // to.
                    Medicine editor = new Medicine(false, english, new StubMedicineService(), () => true, _ => { }, confirm)
                    {
                        ShowInTaskbar = false, Opacity = 0, StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000)
                    };
                    editor.Show();
                    Application.DoEvents();
                    return editor;
                };
                using (Medicine editor = createEditor())
                {
                    Control nameBox = Find<Control>(editor, "MedicineTb");
                    // Typing into the name box makes the editor dirty, so Close must prompt.
                    // Declining (discard is false) keeps it open.
                    nameBox.Text = "مسودة غير محفوظة";
                    editor.Close();
                    Check(prompts == 1 && !editor.IsDisposed, "Dirty medicine editor closed without asking, or closed on a declined discard");
                    // Clearing the name box makes the editor clean again, so the second Close
                    // passes without a prompt and prompts stays at 1.
                    nameBox.Text = string.Empty;
                    editor.Close();
                    Check(prompts == 1 && editor.IsDisposed, "Clean medicine editor must close without a prompt");
                }
                // Explicit discard still closes a dirty editor.
                prompts = 0; discard = true;
                using (Medicine editor = createEditor())
                {
                    Find<Control>(editor, "MedicineTb").Text = "مسودة غير محفوظة";
                    editor.Close();
                    Check(prompts == 1 && editor.IsDisposed, "Explicit discard must close the dirty medicine editor");
                }
                // The screen's own back action must ask too: declining keeps the draft.
                MethodInfo clearAction = typeof(Medicine).GetMethod("button2_Click", PrivateInstance);
                prompts = 0; discard = false;
                using (Medicine editor = createEditor())
                {
                    Control nameBox = Find<Control>(editor, "MedicineTb");
                    nameBox.Text = "مسودة غير محفوظة";
                    // button2_Click is called with a null sender. Declining must keep the typed
                    // draft and leave the editor open.
                    clearAction.Invoke(editor, new object[] { null, EventArgs.Empty });
                    Check(prompts == 1 && !editor.IsDisposed && nameBox.Text == "مسودة غير محفوظة",
                        "Back must ask before clearing and must keep the draft while editing continues");
                    // The same editor now gets discard true, so the second call prompts again (2
                    // in total) and closes it.
                    discard = true;
                    clearAction.Invoke(editor, new object[] { null, EventArgs.Empty });
                    Check(prompts == 2 && editor.IsDisposed, "Back must clear and close only after an explicit discard");
                }
                // Read-only preview is exempt from the guard.
                prompts = 0; discard = false;
                // The first argument, true, gives preview mode. Editing the text there must close
                // with no prompt at all.
                using (Medicine editor = new Medicine(true, english, new StubMedicineService(), () => true, _ => { }, confirm)
                {
                    ShowInTaskbar = false, Opacity = 0, StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000)
                })
                {
                    editor.Show(); Application.DoEvents();
                    Find<Control>(editor, "MedicineTb").Text = "بيانات معاينة";
                    editor.Close();
                    Check(prompts == 0 && editor.IsDisposed, "Preview medicine screen must never raise the unsaved guard");
                }
            }
            finally { SessionContext.Clear(); }
            Console.WriteLine("PASS medicine unsaved-close guard: " + (english ? "LTR" : "RTL") + "; prompt on dirty, silent on clean, explicit discard required, back keeps the draft on decline, preview exempt; no SQL-backed assertions, no desktop input.");
        }

        /// <summary>
        /// Resets Home's private isFullScreen field and the size limits, so ResizeOwned can reach
        /// sizes as small as 240×480. The form is shown off-screen and out of the taskbar.
        /// </summary>
        private static void ShowOwned(Home form)
        {
            typeof(Home).GetField("isFullScreen", PrivateInstance).SetValue(form, false); form.WindowState = FormWindowState.Normal;
            form.MinimumSize = Size.Empty; form.MaximumSize = Size.Empty; form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000); form.Show();
            // WindowState is set to Normal again after the first message pump, in case showing the
            // form changed it.
            Application.DoEvents(); form.WindowState = FormWindowState.Normal; Application.DoEvents();
        }

        /// <summary>
        /// After the resize the client area must match exactly. The window frame may add at most 48
        /// pixels of width and 80 of height, and the form must stay Normal.
        /// </summary>
        private static void ResizeOwned(Home form, Size size)
        {
            OwnedTestWindowViewport.Resize(form, size);
            Check(form.ClientSize == size && form.WindowState == FormWindowState.Normal && form.Width >= size.Width && form.Height >= size.Height && form.Width <= size.Width + 48 && form.Height <= size.Height + 80, "Home test actual window/client size differs");
        }

        /// <summary>
        /// Searches all descendants. Single throws when no control, or more than one, has the name,
        /// so a duplicate name fails the test too.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        /// <summary>
        /// Turns a 96-DPI value into pixels. For example, 44 at 144 DPI gives 66, DPI below 96
        /// counts as 96, and the result is never below 1, so 0 becomes 1.
        /// </summary>
        private static int ScaleForTest(Control control, int logicalValue)
        {
            return Math.Max(1, (int)Math.Round(logicalValue * Math.Max(96, ControlDpi.Of(control)) / 96D));
        }

        private static Size ScaleForTest(Control control, Size logicalSize)
        {
            return new Size(ScaleForTest(control, logicalSize.Width), ScaleForTest(control, logicalSize.Height));
        }

        /// <summary>
        /// Every check throws InvalidOperationException with its message, which ends the running
        /// test at the first failure.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Implements IMedicineService with no I/O for the editor tests. Lists are empty, lookups
        /// by name return null, barcode generation gives a fixed string, Create returns its input,
        /// and Update and Delete report true.
        /// </summary>
        private sealed class StubMedicineService : PharmacyManagement.Application.IMedicineService
        {
            private static readonly IReadOnlyList<PharmacyManagement.Application.MedicineRecord> NoRows = new PharmacyManagement.Application.MedicineRecord[0];
            private static readonly IReadOnlyList<string> NoNames = new string[0];
            public IReadOnlyList<PharmacyManagement.Application.MedicineRecord> GetAll(PharmacyManagement.Application.OperationActor actor) { return NoRows; }
            public System.Threading.Tasks.Task<IReadOnlyList<PharmacyManagement.Application.MedicineRecord>> GetAllAsync(PharmacyManagement.Application.OperationActor actor, System.Threading.CancellationToken token) { return System.Threading.Tasks.Task.FromResult(NoRows); }
            public System.Threading.Tasks.Task<IReadOnlyList<string>> GetNamesAsync(PharmacyManagement.Application.OperationActor actor, System.Threading.CancellationToken token) { return System.Threading.Tasks.Task.FromResult(NoNames); }
            public System.Threading.Tasks.Task<PharmacyManagement.Application.MedicineRecord> FindByNameAsync(string medicineName, PharmacyManagement.Application.OperationActor actor, System.Threading.CancellationToken token) { return System.Threading.Tasks.Task.FromResult((PharmacyManagement.Application.MedicineRecord)null); }
            public IReadOnlyList<string> GetCompanyNames(PharmacyManagement.Application.OperationActor actor) { return NoNames; }
            public System.Threading.Tasks.Task<IReadOnlyList<string>> GetCompanyNamesAsync(PharmacyManagement.Application.OperationActor actor, System.Threading.CancellationToken token) { return System.Threading.Tasks.Task.FromResult(NoNames); }
            public string GenerateAvailableBarcode(string excludedMedicineName, PharmacyManagement.Application.OperationActor actor) { return "0000000000000"; }
            public System.Threading.Tasks.Task<string> GenerateAvailableBarcodeAsync(string excludedMedicineName, PharmacyManagement.Application.OperationActor actor, System.Threading.CancellationToken token) { return System.Threading.Tasks.Task.FromResult("0000000000000"); }
            public PharmacyManagement.Application.MedicineRecord Create(PharmacyManagement.Application.MedicineRecord medicine, PharmacyManagement.Application.OperationActor actor) { return medicine; }
            public System.Threading.Tasks.Task<PharmacyManagement.Application.MedicineRecord> CreateAsync(PharmacyManagement.Application.MedicineRecord medicine, PharmacyManagement.Application.OperationActor actor) { return System.Threading.Tasks.Task.FromResult(medicine); }
            public bool Update(PharmacyManagement.Application.MedicineRecord medicine, PharmacyManagement.Application.OperationActor actor) { return true; }
            public System.Threading.Tasks.Task<bool> UpdateAsync(PharmacyManagement.Application.MedicineRecord medicine, PharmacyManagement.Application.OperationActor actor) { return System.Threading.Tasks.Task.FromResult(true); }
            public bool Delete(string medicineName, PharmacyManagement.Application.OperationActor actor) { return true; }
            public System.Threading.Tasks.Task<bool> DeleteAsync(string medicineName, PharmacyManagement.Application.OperationActor actor) { return System.Threading.Tasks.Task.FromResult(true); }
        }
    }
}
