/*
 * Self-tests for the home page that throw as soon as a check fails. They cover per-profile
 * workspace preferences (round-trip, backup and corrupt-file recovery), the workspace settings
 * dialog (reordering, draft keeping and layout), the header action buttons, and the alert cards
 * across themes, languages and window sizes. They also drive the asynchronous alert reads through
 * a fake session, checking stale replies, failure, empty results, session changes, dialog closing,
 * anonymous denial and dispose. Theme mode and SessionContext are process-wide, so the tests that
 * change them restore both in finally blocks.
 */
using AntdUI;
using PharmacyManagement.Application;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Each run gets its own GUID-named temp directory, so runs never share a settings file.
        /// Every profile in this test is stored in the one XML file at path and keyed by its
        /// profile name.
        /// </summary>
        private static void VerifyHomeWorkspacePreferences()
        {
            var directory = Path.Combine(
                Path.GetTempPath(),
                "pharmacy-home-workspace-" + Guid.NewGuid().ToString("N"));
            var path = Path.Combine(directory, "home-workspaces.xml");

            try
            {
                // This preference is reused later to re-save Preview A and as the initial state of
                // the settings dialog.
                var custom = new HomeWorkspacePreferences(
                    HomeWorkspaceMode.Custom,
                    new[] { "Sales", "Dashboard", "Inventory" });
                // Both profiles go into the same file, so the second save must keep the first
                // profile's entry.
                HomeWorkspacePreferencesStore.Save("Preview A", custom, path);
                HomeWorkspacePreferencesStore.Save(
                    "Preview B",
                    new HomeWorkspacePreferences(HomeWorkspaceMode.Basic, HomeWorkspaceModuleCatalog.BasicIds()),
                    path);

                // SequenceEqual checks the exact order Sales, Dashboard, Inventory, not just which
                // modules are present.
                var loadedA = HomeWorkspacePreferencesStore.Load("Preview A", path);
                if (loadedA.Mode != HomeWorkspaceMode.Custom ||
                    !loadedA.OrderedVisibleModuleIds.SequenceEqual(new[] { "Sales", "Dashboard", "Inventory" }))
                {
                    throw new InvalidOperationException("Home workspace custom order did not round-trip per user.");
                }

                // Preview B must still load as Basic, so saving one profile did not leak its mode
                // into the other.
                if (HomeWorkspacePreferencesStore.Load("Preview B", path).Mode != HomeWorkspaceMode.Basic)
                {
                    throw new InvalidOperationException("Home workspace profile isolation failed.");
                }

                // Missing settings preserve the established complete page.
                var missing = HomeWorkspacePreferencesStore.Load("Unknown", path);
                // A profile with no stored entry must come back in Full mode with every catalog
                // item visible. Its visible count has to equal Items.Count.
                if (missing.Mode != HomeWorkspaceMode.Full ||
                    missing.OrderedVisibleModuleIds.Count != HomeWorkspaceModuleCatalog.Items.Count)
                {
                    throw new InvalidOperationException("Home workspace upgrade default must preserve the full established navigation.");
                }

                // Saving over an existing file must leave a sibling copy whose name is the path
                // plus ".previous".
                HomeWorkspacePreferencesStore.Save("Preview A", custom, path);
                if (!File.Exists(path + ".previous"))
                {
                    throw new InvalidOperationException("Home workspace settings backup was not created.");
                }

                // The main file is overwritten with unterminated XML. Load must then fall back to
                // the ".previous" copy, which still holds Preview B as Basic.
                File.WriteAllText(path, "<HomeWorkspacePreferences><broken>");
                if (HomeWorkspacePreferencesStore.Load("Preview B", path).Mode != HomeWorkspaceMode.Basic)
                {
                    throw new InvalidOperationException("Home workspace settings did not recover the previous valid file.");
                }

                // Preview C is saved while the main file is still corrupt. A, B and C must all
                // load afterwards, so the save has to build on the recovered data rather than an
                // empty set.
                HomeWorkspacePreferencesStore.Save(
                    "Preview C",
                    new HomeWorkspacePreferences(HomeWorkspaceMode.Custom, new[] { "Medicines" }),
                    path);
                var recoveredA = HomeWorkspacePreferencesStore.Load("Preview A", path);
                var recoveredB = HomeWorkspacePreferencesStore.Load("Preview B", path);
                var recoveredC = HomeWorkspacePreferencesStore.Load("Preview C", path);
                if (recoveredA.Mode != HomeWorkspaceMode.Custom ||
                    recoveredB.Mode != HomeWorkspaceMode.Basic ||
                    !recoveredC.OrderedVisibleModuleIds.SequenceEqual(new[] { "Medicines" }))
                {
                    throw new InvalidOperationException("Home workspace recovery lost another user's profile during save.");
                }

                // The dialog checks run twice, with english false and then true. The two flags lay
                // out as mirror images, as the action-gap check below shows.
                foreach (var english in new[] { false, true })
                {
                    using (var dialog = new HomeWorkspaceSettingsForm(custom, english))
                    {
                        var list = Require<CheckedListBox>(dialog, "homeWorkspaceModuleList");
                        // The first item's text is captured before the move so it can be found at
                        // its new index.
                        var selectedModule = Convert.ToString(list.Items[0]);
                        list.SelectedIndex = 0;
                        // The private MoveSelected is invoked by reflection with a step of 1. The
                        // item at index 0 must land at index 1, stay selected and keep its checked
                        // state. This also means the first module of the custom order must start
                        // out checked.
                        typeof(HomeWorkspaceSettingsForm).GetMethod("MoveSelected", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(dialog, new object[] { 1 });
                        if (list.SelectedIndex != 1 ||
                            Convert.ToString(list.Items[1]) != selectedModule ||
                            !list.GetItemChecked(1))
                        {
                            throw new InvalidOperationException("Home workspace keyboard/button reordering did not preserve the selected module state.");
                        }
                        // Preview each preset, return to Custom and assert the
                        // complete module/check state is unchanged.
                        var draftNames = Enumerable.Range(0, list.Items.Count)
                            .Where(index => list.GetItemChecked(index))
                            .Select(index => Convert.ToString(list.Items[index]))
                            .ToArray();
                        // Each preset is selected and then Custom is selected again. The checked
                        // names and their order must equal draftNames exactly, so a preset preview
                        // may only be temporary.
                        foreach (var optionName in new[] { "homeWorkspaceFullOption", "homeWorkspaceBasicOption" })
                        {
                            Require<RadioButton>(dialog, optionName).Checked = true;
                            Require<RadioButton>(dialog, "homeWorkspaceCustomOption").Checked = true;
                            var draftAfterPreview = Enumerable.Range(0, list.Items.Count)
                                .Where(index => list.GetItemChecked(index))
                                .Select(index => Convert.ToString(list.Items[index]))
                                .ToArray();
                            if (!draftAfterPreview.SequenceEqual(draftNames))
                            {
                                throw new InvalidOperationException("Home workspace custom draft changed after previewing " + optionName + ".");
                            }
                        }

                        // Three sizes run from a near-square compact dialog to a wide one. Each
                        // runs through Prepare before its controls are looked up again and
                        // measured.
                        foreach (var size in new[]
                        {
                            new Size(520, 520),
                            new Size(680, 610),
                            new Size(900, 680)
                        })
                        {
                            Prepare(dialog, size);
                            var body = Require<AntdUI.Panel>(dialog, "homeWorkspaceBody");
                            var moduleList = Require<CheckedListBox>(dialog, "homeWorkspaceModuleList");
                            var actions = Require<System.Windows.Forms.Panel>(dialog, "homeWorkspaceListActions");
                            var save = Require<AccessibleAntdButton>(dialog, "homeWorkspaceSave");
                            var reset = Require<AccessibleAntdButton>(dialog, "homeWorkspaceReset");
                            var close = Require<AccessibleAntdButton>(dialog, "homeWorkspaceClose");
                            // A control named "__UiStatusStrip" must not exist on this dialog at
                            // all, not merely be hidden.
                            if (dialog.Controls["__UiStatusStrip"] != null)
                            {
                                throw new InvalidOperationException("Home workspace status strip covers the bottom of the module list.");
                            }
                            // In English the reorder-button panel must sit wholly left of the
                            // module list. Otherwise it must sit wholly right of the list, with no
                            // horizontal overlap.
                            var actionGapIsClear = english
                                ? actions.Right <= moduleList.Left
                                : actions.Left >= moduleList.Right;
                            // The minimums are a body 300 wide, a list 180 by 170, and buttons 44
                            // tall. Only the adjacent pairs save/reset and reset/close are tested
                            // for overlap.
                            if (body.Width < 300 ||
                                moduleList.Width < 180 ||
                                moduleList.Height < 170 ||
                                save.Height < 44 ||
                                reset.Height < 44 ||
                                close.Height < 44 ||
                                save.Bounds.IntersectsWith(reset.Bounds) ||
                                reset.Bounds.IntersectsWith(close.Bounds) ||
                                !actionGapIsClear)
                            {
                                throw new InvalidOperationException(
                                    "Home workspace editor is clipped or its actions overlap at " + size + ".");
                            }
                        }
                    }
                }
            }
            finally
            {
                // Cleanup errors are swallowed, because an exception thrown in finally would
                // replace any failure raised by the test body.
                try
                {
                    if (Directory.Exists(directory))
                    {
                        Directory.Delete(directory, recursive: true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// For each of the eight buttons, the single-line text width without padding plus 40 pixels
        /// must fit the client width. For example, a 120-pixel caption needs at least 160 pixels.
        /// Each button must also have an SVG icon, a tab stop and a 9.5 bold font, with its icon on
        /// the leading side: Left when RightToLeft is No, otherwise Right.
        /// </summary>
        private static void VerifyHomeActionCaptions(Form form)
        {
            foreach (var name in new[]
            {
                "dailyOperationsButton",
                "monitorButton",
                "screenModeButton",
                "layoutModeButton",
                "workspaceButton",
                "workspaceToggleButton",
                "addFirstMedicineButton",
                "openFirstPurchaseButton"
            })
            {
                var action = Require<AntdUI.Button>(form, name);
                var width = TextRenderer.MeasureText(action.Text, action.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                if (width + 40 > action.ClientSize.Width ||
                    string.IsNullOrWhiteSpace(action.IconSvg) ||
                    !action.TabStop ||
                    action.Font.Size != 9.5F ||
                    action.Font.Style != FontStyle.Bold ||
                    action.IconPosition != (form.RightToLeft == RightToLeft.No ? TAlignMini.Left : TAlignMini.Right))
                {
                    throw new InvalidOperationException(
                        "Home action caption/icon/identity does not fit: " + name +
                        " text=" + action.Text + " needed=" + (width + 40) + " bounds=" + action.Bounds);
                }
            }

            // The order checks use only the six toolbar buttons, listed in their logical order.
            // Note that workspaceToggleButton comes before workspaceButton.
            var toolbar = Require<System.Windows.Forms.Panel>(form, "homeHeaderToolbar");
            var actionNames = new[]
            {
                "dailyOperationsButton",
                "monitorButton",
                "screenModeButton",
                "layoutModeButton",
                "workspaceToggleButton",
                "workspaceButton"
            };
            var actions = actionNames.Select(name => Require<AntdUI.Button>(form, name)).ToArray();
            var leftToRight = form.RightToLeft == RightToLeft.No;
            // The first button's accessible name must be the English text for left-to-right forms
            // and the Arabic text otherwise.
            if (actions[0].AccessibleName != (leftToRight ? "Daily operations log" : "سجل العمليات اليومية"))
            {
                throw new InvalidOperationException("Home daily operations accessible name does not follow the current language.");
            }
            for (var index = 0; index < actions.Length; index++)
            {
                var action = actions[index];
                // Rows are found by exact Top equality. A button offset by one pixel would count
                // as a separate row.
                var row = actions.Where(other => other.Top == action.Top).ToArray();
                // Every button must be visible and end inside the toolbar's client area. The left
                // edge must also be non-negative.
                if (action.Left < 0 || action.Right > toolbar.ClientSize.Width || action.Bottom > toolbar.ClientSize.Height || !action.Visible)
                {
                    throw new InvalidOperationException("Home action lies outside the visible toolbar: " + actionNames[index]);
                }
                // A button that is first overall, or whose Top differs from the previous one,
                // starts a row. It must be the row's leading button: smallest Left in
                // left-to-right, largest Left in right-to-left.
                if (index == 0 || action.Top != actions[index - 1].Top)
                {
                    if (action.Left != (leftToRight
                        ? row.Min(other => other.Left)
                        : row.Max(other => other.Left)))
                    {
                        throw new InvalidOperationException("Home first action does not start at the language leading edge: " + actionNames[index]);
                    }
                }
                // Top may never decrease from one button to the next. Within a row, each button
                // must be strictly further from the leading edge. For example, in left-to-right a
                // predecessor at Left 10 requires Left greater than 10.
                if (index > 0)
                {
                    if (action.Top < actions[index - 1].Top ||
                        (action.Top == actions[index - 1].Top && (leftToRight ? action.Left <= actions[index - 1].Left : action.Left >= actions[index - 1].Left)))
                    {
                        throw new InvalidOperationException("Home actions lost their logical language order: " + actionNames[index]);
                    }
                }
                // Comparing each button only with the ones after it covers every pair exactly
                // once.
                if (actions.Skip(index + 1).Any(other => action.Bounds.IntersectsWith(other.Bounds)))
                {
                    throw new InvalidOperationException("Home header actions overlap: " + actionNames[index]);
                }
            }
        }

        /// <summary>
        /// This builds a fake alert report with six typed columns (string, string, decimal,
        /// DateTime, string, string). It holds count identical rows, so a count of 0 gives an empty
        /// result.
        /// </summary>
        private static OperationalReportResult HomeAlertRows(int count) => new OperationalReportResult(
            new[]
            {
                new OperationalReportColumn("نوع التنبيه", typeof(string)),
                new OperationalReportColumn("الصنف", typeof(string)),
                new OperationalReportColumn("الكمية", typeof(decimal)),
                new OperationalReportColumn("تاريخ الانتهاء", typeof(DateTime)),
                new OperationalReportColumn("الشركة", typeof(string)),
                new OperationalReportColumn("التفاصيل", typeof(string))
            },
            Enumerable.Range(0, count).Select(index => new object[]
            {
                "منتهي",
                "باراسيتامول 500 mg",
                1.250M,
                new DateTime(2026, 9, 1),
                "شركة",
                "تنبيه"
            }));

        /// <summary>
        /// Pumps the Windows message loop in 1 ms steps until the task finishes or 5 seconds pass.
        /// This lets continuations posted back to the UI thread run on a test thread that is
        /// otherwise blocked. GetResult then rethrows a faulted task's own exception instead of an
        /// AggregateException.
        /// </summary>
        private static void FinishHomeAlertRead(Task task)
        {
            var watch = Stopwatch.StartNew();
            while (!task.IsCompleted && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }
            if (!task.IsCompleted)
            {
                throw new InvalidOperationException("Home alert fixture timed out.");
            }
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// The form's full-screen flag is cleared through its private field, and the form is shown
        /// far off-screen without a taskbar entry. Three cards are built with counts 12, 25 and
        /// 9999, the last being the widest count. Each theme then runs two languages by four sizes,
        /// giving the 16 layouts reported at the end.
        /// </summary>
        private static void VerifyHomeAntdAlertCards()
        {
            var originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var themeMode in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    SessionContext.Start("card-preview", "Manager", null);
                    using (var form = new HomePreview())
                    {
                        typeof(Home).GetField("isFullScreen", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, false);
                        form.WindowState = FormWindowState.Normal;
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        // The strip and CreateAlertCard are private to Home and are reached by
                        // reflection. Each card takes a title, a count, an accent colour and a key
                        // string.
                        var strip = (FlowLayoutPanel)typeof(Home).GetField("alertStrip", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
                        var create = typeof(Home).GetMethod("CreateAlertCard", BindingFlags.Instance | BindingFlags.NonPublic)!;
                        strip.Controls.Add((Control)create.Invoke(form, new object[] { "أصناف منتهية", 12, UiTheme.Danger, "Expired" })!);
                        strip.Controls.Add((Control)create.Invoke(form, new object[] { "قرب الانتهاء", 25, UiTheme.Warning, "Expiring Soon" })!);
                        strip.Controls.Add((Control)create.Invoke(form, new object[] { "مخزون منخفض", 9999, UiTheme.Primary, "Low Stock" })!);
                        strip.Visible = true;
                        foreach (var english in new[] { false, true })
                        foreach (var hostSize in new[] { new Size(320, 640), new Size(760, 640), new Size(960, 640), new Size(1366, 768) })
                        {
                            // Prepare, ApplyPresentation and DoEvents run in that order so layout
                            // has settled before anything is measured. A ClientSize that differs
                            // from the requested size makes the fixture itself invalid.
                            Prepare(form, hostSize);
                            form.ApplyPresentation(english);
                            Application.DoEvents();
                            if (form.ClientSize != hostSize)
                            {
                                throw new Exception("Home card fixture size mismatch.");
                            }
                            foreach (Control control in strip.Controls)
                            {
                                // Every child of the strip must be an AccessibleAntdActionCard.
                                // Any other control fails the test rather than being skipped.
                                var card = control as AccessibleAntdActionCard;
                                if (card == null)
                                {
                                    throw new Exception("Home alert card is not AntdUI.");
                                }
                                var title = Require<System.Windows.Forms.Label>(card, "homeAlertCardTitle");
                                var count = Require<System.Windows.Forms.Label>(card, "homeAlertCardCount");
                                var titleWidth = TextRenderer.MeasureText(title.Text, title.Font).Width;
                                // Each card must have no shadow, radius 12, a 1-pixel border and
                                // the surface background. It must be a tab stop with the
                                // PushButton role and an accessible name of "title: count". It
                                // must stay inside the strip, its measured title and count must
                                // fit without overlapping, and the count must stay left-to-right.
                                // The title aligns and sits to the left of the count in English,
                                // and to the right otherwise.
                                if (card.Shadow != 0 ||
                                    card.Radius != 12 ||
                                    card.BorderWidth != 1F ||
                                    card.BackColor != UiTheme.Surface ||
                                    !card.TabStop ||
                                    card.AccessibilityObject.Role != AccessibleRole.PushButton ||
                                    card.Left < 0 ||
                                    card.Right > strip.ClientSize.Width ||
                                    card.Bottom > strip.ClientSize.Height ||
                                    title.Bounds.IntersectsWith(count.Bounds) ||
                                    titleWidth > title.Width ||
                                    TextRenderer.MeasureText(count.Text, count.Font).Width > count.Width ||
                                    count.RightToLeft != RightToLeft.No ||
                                    title.TextAlign != (english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight) ||
                                    (english ? title.Left >= count.Left : title.Left <= count.Left) ||
                                    card.AccessibleName != title.Text + ": " + count.Text)
                                {
                                    throw new Exception("Home alert card clipping/direction/style failure: " + themeMode + "/" + english + "/" + hostSize + "/" + card.Name);
                                }
                            }
                            // Only the row containing the first card is checked. Its first card
                            // must be leftmost in English and rightmost otherwise.
                            var first = strip.Controls[0];
                            var row = strip.Controls.Cast<Control>().Where(c => c.Top == first.Top).Select(c => c.Left);
                            if (first.Left != (english ? row.Min() : row.Max()))
                            {
                                throw new Exception("Home alert row starts at wrong language edge.");
                            }
                            // The nested loops visit every ordered pair, so each overlap is tested
                            // twice. ReferenceEquals skips comparing a card with itself.
                            foreach (Control first2 in strip.Controls)
                            {
                                foreach (Control second in strip.Controls)
                                {
                                    if (!ReferenceEquals(first2, second) && first2.Bounds.IntersectsWith(second.Bounds))
                                    {
                                        throw new Exception("Home alert cards overlap.");
                                    }
                                }
                            }
                        }
                        // A standalone card on the form checks activation. One default action
                        // while enabled raises Click once. The same action while disabled must
                        // not, so clicks must stay at 1.
                        using (var card = new AccessibleAntdActionCard { Size = new Size(100, 44), Location = new Point(10, 10) })
                        {
                            form.Controls.Add(card);
                            card.BringToFront();
                            int clicks = 0; card.Click += delegate { clicks++; };
                            card.AccessibilityObject.DoDefaultAction();
                            card.Enabled = false; card.AccessibilityObject.DoDefaultAction();
                            if (clicks != 1) throw new Exception("Action card accessibility does not respect disabled state.");
                            card.Enabled = true; card.Focus();
                            // The private ProcessCmdKey is invoked by reflection with an empty
                            // Message, once for Return and once for Space. Each call must report
                            // the key as handled and raise Click, bringing clicks to 3.
                            var method = typeof(AccessibleAntdActionCard).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!;
                            foreach (var key in new[] { Keys.Return, Keys.Space })
                            {
                                var args = new object[] { default(System.Windows.Forms.Message), key };
                                if (!(bool)method.Invoke(card, args)) throw new Exception("Action card keyboard command was not handled.");
                            }
                            if (clicks != 3) throw new Exception("Action card keyboard activation failed.");
                        }
                    }
                }
                Console.WriteLine("PASS AntdUI home alert cards: 16 actual size/theme/direction layouts; measured captions/counts, wrapping, no overlap, language leading edge and accessibility/Enter/Space/disabled actions; no SQL or native input.");
            }
            finally
            {
                // Clears the test session, then restores the saved theme mode and applies it
                // through a throwaway form that is disposed at once.
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (var form = new Form()) UiTheme.Apply(form);
            }
        }

        /// <summary>
        /// Runs every theme and language pair with a fresh session and form. pending records each
        /// fake session in creation order, so pending[i] is the i-th alert read. homeContextCurrent
        /// lets the test revoke the read context without changing the session.
        /// </summary>
        private static void VerifyHomeAlertDesktopReads()
        {
            var originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var themeMode in new[] { "Light", "Dark" })
                foreach (var english in new[] { false, true })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    SessionContext.Start("home-preview", "Manager", null);
                    var pending = new List<HomeAlertSessionFake>();
                    var homeContextCurrent = true;
                    using (var form = new HomePreview())
                    {
                        // Each read captures CurrentSessionRevision when it is created. Its
                        // context stays valid only while homeContextCurrent is true, a user is
                        // authenticated and the revision is unchanged.
                        form.HomeAlertSessionFactory = () =>
                        {
                            var revision = SessionContext.CurrentSessionRevision;
                            var session = new HomeAlertSessionFake();
                            pending.Add(session);
                            return new HomeOperationalAlertReadSession(new InventoryAlertReadSession(
                                session,
                                new OperationActor { UserName = "home-preview", UserRole = "Manager" },
                                () => homeContextCurrent && SessionContext.IsAuthenticated &&
                                      SessionContext.CurrentSessionRevision == revision));
                        };
                        typeof(Home).GetField("isFullScreen", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, false);
                        form.WindowState = FormWindowState.Normal;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.ShowInTaskbar = false;
                        form.Show();
                        Prepare(form, new Size(960, 640));
                        form.ApplyPresentation(english);
                        var strip = (FlowLayoutPanel)typeof(Home).GetField("alertStrip", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
                        // Constructing, showing, sizing and presenting the form must not create
                        // any read session before an explicit refresh.
                        if (pending.Count != 0)
                        {
                            throw new Exception("Home preview construction/show started a database read.");
                        }

                        // Loading is shown immediately.
                        var loading = form.RefreshHomeAlertsAsync();
                        // The returned task must still be pending, and exactly one status control
                        // must be in the strip.
                        if (loading.IsCompleted || strip.Controls.Find("homeAlertStatus", true).Length != 1)
                        {
                            throw new Exception("Home loading state missing.");
                        }
                        // A second refresh creates pending[1], which is answered first with one
                        // row. The older pending[0] is answered afterwards with three rows. A
                        // single card whose label reads "1" proves the older reply was discarded.
                        var latest = form.RefreshHomeAlertsAsync();
                        pending[1].Reply.SetResult(HomeAlertRows(1));
                        FinishHomeAlertRead(latest);
                        pending[0].Reply.SetResult(HomeAlertRows(3));
                        FinishHomeAlertRead(loading);
                        if (strip.Controls.Count != 1 || !strip.Controls[0].Controls.OfType<System.Windows.Forms.Label>().Any(l => l.Text == "1"))
                        {
                            throw new Exception("Late home reply replaced current cards.");
                        }

                        // Failure is visible and recovers; empty hides cards.
                        var failure = form.RefreshHomeAlertsAsync();
                        // The third read faults, and a status control must be shown instead of an
                        // empty strip that would look healthy.
                        pending[2].Reply.SetException(new InvalidOperationException("fixture failure"));
                        FinishHomeAlertRead(failure);
                        if (strip.Controls.Find("homeAlertStatus", true).Length != 1)
                        {
                            throw new Exception("Home failure was shown as healthy inventory.");
                        }
                        var empty = form.RefreshHomeAlertsAsync();
                        // A reply with zero rows must hide the strip and leave it with no
                        // controls.
                        pending[3].Reply.SetResult(HomeAlertRows(0));
                        FinishHomeAlertRead(empty);
                        if (strip.Visible || strip.Controls.Count != 0)
                        {
                            throw new Exception("Empty home alerts were not hidden.");
                        }

                        // Session change immediately blocks old data and late old reply cannot restore it.
                        var staleRead = form.RefreshHomeAlertsAsync();
                        // Starting another user's session must clear the strip synchronously,
                        // before pending[4] is answered.
                        SessionContext.Start("home-other", "Manager", null);
                        if (strip.Visible || strip.Controls.Count != 0)
                        {
                            throw new Exception("Home session change did not immediately clear cards.");
                        }
                        // The stale read's three rows arrive after the session changed and must
                        // not bring cards back.
                        pending[4].Reply.SetResult(HomeAlertRows(3));
                        FinishHomeAlertRead(staleRead);
                        if (strip.Controls.Count != 0)
                        {
                            throw new Exception("Old user alerts reappeared.");
                        }

                        // The owned details dialog closes when the session changes.
                        var opened = false;
                        var closed = false;
                        // The presenter shows the dialog owned by the form and then switches
                        // session while it is open. The dialog must already be hidden when Start
                        // returns.
                        form.HomeAlertDialogPresenter = dialog =>
                        {
                            dialog.Show(form);
                            opened = ReferenceEquals(dialog.Owner, form);
                            SessionContext.Start("home-next", "Manager", null);
                            closed = !dialog.Visible;
                        };
                        // Opening the details starts its own read as pending[5]. The dialog is
                        // presented only after that read is answered.
                        var popup = form.OpenHomeAlertDetailsAsync("Expired", UiTheme.Danger);
                        pending[5].Reply.SetResult(HomeAlertRows(1));
                        FinishHomeAlertRead(popup);
                        if (!opened || !closed)
                        {
                            throw new Exception("Home alert dialog retained previous session data.");
                        }

                        // The dialog closes itself once its context is revoked.
                        form.HomeAlertDialogPresenter = dialog =>
                        {
                            dialog.Show(form);
                            homeContextCurrent = false;
                            var timeout = Stopwatch.StartNew();
                            while (dialog.Visible && timeout.ElapsedMilliseconds < 2000)
                            {
                                Application.DoEvents();
                                Thread.Sleep(1);
                            }
                            if (dialog.Visible)
                            {
                                throw new Exception("Home dialog context timer did not close revoked context.");
                            }
                        };
                        var liveTimeoutPopup = form.OpenHomeAlertDetailsAsync("Expired", UiTheme.Danger);
                        // The newest session is addressed by count rather than a fixed index.
                        pending[pending.Count - 1].Reply.SetResult(HomeAlertRows(1));
                        FinishHomeAlertRead(liveTimeoutPopup);
                        homeContextCurrent = true;

                        // With no session, a refresh must finish without creating a read session
                        // and must leave the strip empty.
                        SessionContext.Clear();
                        var beforeAnonymous = pending.Count;
                        FinishHomeAlertRead(form.RefreshHomeAlertsAsync());
                        if (pending.Count != beforeAnonymous || strip.Controls.Count != 0)
                        {
                            throw new Exception("Anonymous home alerts reached the repository.");
                        }

                        // A reply arriving after Dispose completes without
                        // touching the disposed form.
                        SessionContext.Start("home-preview", "Manager", null);
                        // The form is disposed while its read is pending. The later reply must let
                        // the task complete without an exception.
                        var disposeCancelled = form.RefreshHomeAlertsAsync();
                        form.Dispose();
                        pending[pending.Count - 1].Reply.SetResult(HomeAlertRows(1));
                        FinishHomeAlertRead(disposeCancelled);
                    }
                }
                // Restoring the theme and clearing the session happen in finally, so a failing
                // iteration does not leave a changed theme or a live session behind.
                Console.WriteLine("PASS home async desktop: loading, late replies, failure/recovery/empty, session clear, owned dialog and periodic context close, anonymous denial and Dispose; both themes/directions; fake SQL boundary.");
            }
            finally
            {
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = originalTheme;
                using (var form = new Form()) UiTheme.Apply(form);
            }
        }
    }
}
