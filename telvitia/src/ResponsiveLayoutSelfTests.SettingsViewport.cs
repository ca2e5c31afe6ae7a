/*
 * Self-tests for the settings form that throw InvalidOperationException at the first failed check
 * and print a PASS line to the console for each passing case. Each test loops over theme and
 * language combinations, builds a SettingsForm, shows it off-screen, resizes it with
 * OwnedTestWindowViewport.Resize, and inspects the ThemedCardFlowPanel named "antdSettingsCards".
 * The first test drives focus, keys, the mouse wheel and the scrollbar through the card viewport.
 * The second checks card geometry, text fit and text alignment. Both restore the saved ThemeMode
 * in a finally block and reapply the theme to a throwaway form.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Runs 2 themes × 2 languages, giving 4 forms, each at 3 client sizes, for the 12 cases
        /// reported at the end. Each case checks Tab order across the card actions, that each
        /// action scrolls into view, paging keys, the wheel, direct scrollbar values, and that the
        /// focused last action survives a compact resize.
        /// </summary>
        public static void VerifySettingsScrollNavigationOnly()
        {
            // Reflection needs these flags to reach the protected Control methods ProcessCmdKey
            // and OnMouseWheel further down.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Saved so the finally block can put the user's setting back even when a check throws.
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        using (SettingsForm form = new SettingsForm(true, true, english))
                        {
                            // The theme setting is assigned before UiTheme.Apply and
                            // ApplyPresentation run on this form.
                            Properties.Setings.Default.ThemeMode = theme;
                            UiTheme.Apply(form);
                            form.ApplyPresentation(english);
                            form.ShowInTaskbar = false;
                            form.StartPosition = FormStartPosition.Manual;
                            // With a manual start position, this far off-screen location keeps the
                            // form out of sight while it is still really shown, so handles, layout
                            // and focus all work.
                            form.Location = new Point(-20000, -20000);
                            form.Show();
                            // Pumps pending messages so that layout and handle creation finish
                            // before any geometry is read.
                            Application.DoEvents();
                            ThemedCardFlowPanel host = Require<ThemedCardFlowPanel>(form, "antdSettingsCards");
                            foreach (Size client in new[] { new Size(360, 360), new Size(760, 570), new Size(1366, 768) })
                            {
                                OwnedTestWindowViewport.Resize(form, client);
                                // Each size starts from the top, so scroll values measured later
                                // are relative to zero.
                                host.ResetScroll(); Application.DoEvents();
                                // The scrollbar must be visible even at 1366×768, so the cards
                                // must outgrow that viewport. It must match the theme background
                                // and must not be a Tab stop, or it would add an extra stop to the
                                // action sequence checked below.
                                if (host.YScroll == null || !host.YScroll.Visible || host.YScroll.BackColor != UiTheme.Background ||
                                    host.CardViewport.BackColor != UiTheme.Background || host.YScroll.TabStop)
                                    throw new InvalidOperationException("Settings AntdUI scrollbar lost theme/visibility or altered Tab sequence at " + client);
                                // Each card's first child must hold exactly one AntdUI.Button,
                                // because Single throws on zero or several. The array follows
                                // host.Cards order, which is the expected Tab order.
                                AntdUI.Button[] actions = host.Cards.Select(card => card.Controls[0].Controls.OfType<AntdUI.Button>().Single()).ToArray();
                                for (int i = 0; i < actions.Length; i++)
                                {
                                    // The first action is focused directly. Every later one is
                                    // reached with SelectNextControl (forward, Tab stops only,
                                    // nested, no wrap), so actions[i].Focused holding true proves
                                    // that Tab order matches card order.
                                    bool selected = i == 0 ? actions[0].Focus() : form.SelectNextControl(form.ActiveControl, true, true, true, false);
                                    Application.DoEvents();
                                    host.ScrollControlIntoView(actions[i]); Application.DoEvents();
                                    // Converts the action's top-left corner through screen
                                    // coordinates into viewport client coordinates, so containment
                                    // is tested in the viewport's own space.
                                    Rectangle bounds = new Rectangle(host.CardViewport.PointToClient(actions[i].PointToScreen(Point.Empty)), actions[i].Size);
                                    if (!selected || !actions[i].Focused || !host.CardViewport.ClientRectangle.Contains(bounds))
                                        throw new InvalidOperationException("Settings Tab focus/order or nested action scroll failed: "+actions[i].Name+" at "+client+"; bounds="+bounds+"; viewport="+host.CardViewport.ClientRectangle+"; focused="+selected+"/"+actions[i].Focused+"; scroll="+host.YScroll.Value);
                                }
                                // The key tests start from scroll 0 with the first action focused,
                                // so each movement below can be compared against a known start.
                                host.ResetScroll(); Application.DoEvents();
                                actions[0].Focus(); Application.DoEvents();
                                // Calls the protected ProcessCmdKey on the viewport by reflection
                                // with a WM_KEYDOWN (256) message, reproducing a key press without
                                // global keyboard input.
                                Action<Keys> key = keyData => {
                                    typeof(Control).GetMethod("ProcessCmdKey", flags).Invoke(host.CardViewport, new object[] {
                                        new Message { HWnd = host.CardViewport.Handle, Msg = 256, WParam = new IntPtr((int)keyData) }, keyData});
                                };
                                // Keys.Next is PageDown and must leave the value above zero.
                                // PageUp (Prior) must then go below that value. End must reach at
                                // least it, and Home must return exactly to 0.
                                key(Keys.Next); int pageDown = host.YScroll.Value;
                                if (pageDown <= 0) throw new InvalidOperationException("Settings PageDown did not move scroll.");
                                key(Keys.Prior); if (host.YScroll.Value >= pageDown) throw new InvalidOperationException("Settings PageUp did not move toward start.");
                                key(Keys.End); if (host.YScroll.Value < pageDown) throw new InvalidOperationException("Settings End did not reach final content.");
                                // The failure text adds the active control and its viewport
                                // bounds, because focus handling can pull the view away from the
                                // top.
                                key(Keys.Home); if (host.YScroll.Value != 0) throw new InvalidOperationException("Settings Home did not return to start. scroll="+host.YScroll.Value+"; focused="+form.ActiveControl?.Name+"; bounds="+new Rectangle(host.CardViewport.PointToClient(form.ActiveControl.PointToScreen(Point.Empty)), form.ActiveControl.Size));
                                // A delta of -120 is one wheel notch toward the end of the
                                // content, sent to the viewport's protected OnMouseWheel.
                                typeof(Control).GetMethod("OnMouseWheel", flags).Invoke(host.CardViewport, new object[] { new MouseEventArgs(MouseButtons.None, 0, 1, 1, -120) });
                                Application.DoEvents();
                                if (host.YScroll.Value <= 0) throw new InvalidOperationException("Settings viewport wheel did not scroll.");
                                // Asks the scrollbar for a position 100 past the wheel result,
                                // passed through YScroll.GetValue before assignment. The check
                                // expects the value to actually increase.
                                int wheelTop = host.YScroll.Value; host.YScroll.Value = host.YScroll.GetValue(wheelTop + 100); Application.DoEvents();
                                if (host.YScroll.Value <= wheelTop) throw new InvalidOperationException("Settings scrollbar value did not move content.");
                                // After paging and wheel movement, scrolling to the last action
                                // must still bring it fully inside the viewport.
                                host.ScrollControlIntoView(actions[actions.Length - 1]); Application.DoEvents();
                                Rectangle last = new Rectangle(host.CardViewport.PointToClient(actions[actions.Length - 1].PointToScreen(Point.Empty)), actions[actions.Length - 1].Size);
                                if (!host.CardViewport.ClientRectangle.Contains(last))
                                    throw new InvalidOperationException("Settings last nested action is not reachable after paging/wheel.");
                                // The last action is focused and the form shrunk to 360×360. It
                                // must stay focused and fully visible, so a resize must keep the
                                // focused control in view.
                                actions[actions.Length - 1].Focus(); Application.DoEvents();
                                OwnedTestWindowViewport.Resize(form, new Size(360, 360));
                                Rectangle compactLast = new Rectangle(host.CardViewport.PointToClient(actions[actions.Length - 1].PointToScreen(Point.Empty)),
                                    actions[actions.Length - 1].Size);
                                if (!actions[actions.Length - 1].Focused || !host.CardViewport.ClientRectangle.Contains(compactLast))
                                    throw new InvalidOperationException("Settings compact resize hides/losses focused final action.");
                                // Puts the form back at this case's size before the PASS line that
                                // names it.
                                OwnedTestWindowViewport.Resize(form, client);
                                Console.WriteLine("PASS settings scroll navigation: theme=" + theme + "; english=" + english + "; client=" +
                                    client + "; thirteen actual Tab targets, nested visibility, paging, wheel and scrollbar value; owned fixture only.");
                            }
                            // Closed explicitly, and then disposed by the using block.
                            form.Close();
                        }
                    }
                }
                Console.WriteLine("PASS settings 12 scroll/navigation cases; managed owned key/wheel events, no global keyboard/clipboard/SQL/DPI claim.");
            }
            finally
            {
                // Runs whether the loops pass or throw. The original theme is restored and applied
                // to a temporary form that is disposed straight away.
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (Form restore = new Form()) UiTheme.Apply(restore);
            }
        }

        /// <summary>
        /// Runs 2 themes × 2 languages × 2 text sizes, giving 8 forms, each at 6 client sizes, for
        /// 48 cases. Each case checks the minimum size, vertical stacking, the card count,
        /// horizontal fit, unclipped and correctly aligned text, action size, non-overlap, a single
        /// reading column, and reachability of the last card.
        /// </summary>
        public static void VerifySettingsNativeViewportOnly()
        {
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        foreach (bool enlargedText in new[] { false, true })
                        {
                            Properties.Setings.Default.ThemeMode = theme;
                            // Larger fonts simulate enlarged text. The using order disposes the
                            // form before the fonts its labels use.
                            using (Font titleText = AppFonts.Create(enlargedText ? 16.5f : 11f, FontStyle.Bold))
                            using (Font detailText = AppFonts.Create(enlargedText ? 14.25f : 9.5f))
                            using (SettingsForm form = new SettingsForm(true, true, english))
                            {
                                // Fonts are swapped in before ApplyPresentation and Show, so
                                // layout is computed with them. Labels whose names start with
                                // "antdTitle_" get the title font, and all others get the detail
                                // font.
                                foreach (Control fixtureCard in Require<ThemedCardFlowPanel>(form, "antdSettingsCards").Controls)
                                    foreach (Label text in fixtureCard.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Label>())
                                        text.Font = text.Name.StartsWith("antdTitle_", StringComparison.Ordinal) ? titleText : detailText;
                                form.ApplyPresentation(english);
                                form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual;
                                form.Location = new Point(-20000, -20000);
                                form.Show(); Application.DoEvents();
                                // Recorded after the first show; resizing the fixture must not
                                // change the form's minimum size.
                                Size minimumBefore = form.MinimumSize;
                                foreach (Size client in new[] { new Size(360, 360), new Size(360, 570), new Size(760, 570), new Size(1024, 768), new Size(1366, 768), new Size(1920, 1080) })
                            {
                                OwnedTestWindowViewport.Resize(form, client);
                                if (form.MinimumSize != minimumBefore) throw new InvalidOperationException("Settings fixture changed original minimum.");
                                // Resets scroll and forces layout so that geometry is read from
                                // the top, in a settled state, at this size.
                                ThemedCardFlowPanel host = Require<ThemedCardFlowPanel>(form, "antdSettingsCards"); host.ResetScroll();
                                host.PerformLayout(); Application.DoEvents();
                                Panel body = Require<Panel>(form, "panelBody"); Label hint = Require<Label>(form, "lblHint");
                                StatusStrip status = Require<StatusStrip>(form, "__UiStatusStrip");
                                // Body, hint and status strip must stack without overlapping. No
                                // card may extend past the viewport width, meaning no horizontal
                                // scrolling.
                                if (body.Bottom > hint.Top || hint.Bottom > status.Top || host.Cards.Any(card => card.Left < 0 || card.Right > host.CardViewport.ClientSize.Width))
                                    throw new InvalidOperationException("Settings native body/hint/status or horizontal scroll failed at " + client);
                                Control[] cards = host.Cards;
                                // Exactly 13 cards, including three named ones.
                                if (cards.Length != 13 ||
                                    !cards.Any(card => card.Name == "antdCard_accessibility") ||
                                    !cards.Any(card => card.Name == "antdCard_sales-shortcuts") ||
                                    !cards.Any(card => card.Name == "antdCard_invoice-headers"))
                                    throw new InvalidOperationException("Settings native card count changed.");
                                for (int i = 0; i < cards.Length; i++)
                                {
                                    Control card = cards[i];
                                    if (card.Left < 0 || card.Right > host.CardViewport.ClientSize.Width)
                                        throw new InvalidOperationException("Settings native card outside viewport: " + card.Name + " at " + client);
                                    TableLayoutPanel body2 = card.Controls.OfType<TableLayoutPanel>().Single();
                                    foreach (Label text in body2.Controls.OfType<Label>())
                                    {
                                        // Measures the wrapped text height in the label's inner
                                        // width, with an unbounded height so the full wrap is
                                        // counted. Math.Max(1, …) keeps the width positive when
                                        // padding exceeds the client width.
                                        int height = TextRenderer.MeasureText(text.Text, text.Font,
                                            new Size(Math.Max(1, text.ClientSize.Width - text.Padding.Horizontal), int.MaxValue),
                                            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                                        // The text is clipped if its wrapped height exceeds the
                                        // client height minus vertical padding.
                                        if (height > text.ClientSize.Height - text.Padding.Vertical)
                                            throw new InvalidOperationException("Settings native text clipped: " + text.Name + " at " + client + "; measured=" + height + "; available=" + text.ClientSize);
                                        // English text reads from the left and other text from the
                                        // right. Titles are centred vertically and detail text
                                        // sits at the top.
                                        if (text.TextAlign != (english
                                            ? (text.Name.StartsWith("antdTitle_", StringComparison.Ordinal) ? ContentAlignment.MiddleLeft : ContentAlignment.TopLeft)
                                            : (text.Name.StartsWith("antdTitle_", StringComparison.Ordinal) ? ContentAlignment.MiddleRight : ContentAlignment.TopRight)))
                                            throw new InvalidOperationException("Settings native text reading edge changed: " + text.Name);
                                    }
                                    AntdUI.Button action = body2.Controls.OfType<AntdUI.Button>().Single();
                                    // An action must be at least 44 pixels tall, lie fully inside
                                    // its card body and carry an accessible name.
                                    if (action.Height < 44 || !body2.ClientRectangle.Contains(action.Bounds) || string.IsNullOrWhiteSpace(action.AccessibleName))
                                        throw new InvalidOperationException("Settings native action clipped: " + card.Name + " at " + client);
                                    // Compares each card only with the cards after it, so every
                                    // pair is checked once: 78 pairs for 13 cards.
                                    for (int j = i + 1; j < cards.Length; j++)
                                        if (card.Bounds.IntersectsWith(cards[j].Bounds)) throw new InvalidOperationException("Settings native cards overlap at " + client);
                                }
                                // A single reading column keeps the cards in one top-to-bottom
                                // order.
                                if (host.ReadingColumns != 1) throw new InvalidOperationException("Settings native card reading order changed at " + client);
                                host.ScrollControlIntoView(cards[cards.Length - 1]); Application.DoEvents();
                                TableLayoutPanel lastBody = cards[cards.Length - 1].Controls.OfType<TableLayoutPanel>().Single();
                                // Takes the controls in column 0, rows 0 and 2, of the last card's
                                // table, which the failure text calls its title and action. Each
                                // must be fully visible after it is scrolled into view.
                                foreach (Control target in new[] { lastBody.GetControlFromPosition(0, 0), lastBody.GetControlFromPosition(0, 2) })
                                {
                                    host.ScrollControlIntoView(target); Application.DoEvents();
                                    Rectangle targetBounds = new Rectangle(host.CardViewport.PointToClient(target.PointToScreen(Point.Empty)), target.Size);
                                    if (!host.CardViewport.ClientRectangle.Contains(targetBounds))
                                        throw new InvalidOperationException(
                                            "Settings last native title/action is not reachable at " + client +
                                            "; target=" + target.Name + "; bounds=" + targetBounds + "; host=" +
                                            host.ClientRectangle);
                                }
                                Console.WriteLine("PASS settings native viewport: theme=" + theme + "; english=" + english +
                                    "; enlargedText=" + enlargedText + "; client=" + client + "; thirteen readable cards/last-card scroll/minimum preserved.");
                            }
                            form.Close();
                            }
                        }
                    }
                }
                // Summary after all 48 cases have passed.
                Console.WriteLine("PASS settings 48 native viewport cases (default and enlarged card text); preview-only actions, no SQL/native keyboard/DPI or physical printer claim.");
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (Form restore = new Form()) UiTheme.Apply(restore);
            }
        }

        /// <summary>
        /// Shows a form and pumps messages with the maximize box temporarily disabled. Forms that
        /// show in the taskbar are rejected.
        /// </summary>
        private static void ShowSettingsLayout(Form form)
        {
            if (form.ShowInTaskbar) throw new InvalidOperationException("Settings layout requires an owned test form.");
            bool originalMaximizeBox = form.MaximizeBox;
            // The finally block restores MaximizeBox even if Show throws, but skips it when the
            // form was disposed during showing, since the property can't be set then.
            try { form.MaximizeBox = false; form.Show(); Application.DoEvents(); }
            finally { if (!form.IsDisposed) form.MaximizeBox = originalMaximizeBox; }
        }
    }
}
