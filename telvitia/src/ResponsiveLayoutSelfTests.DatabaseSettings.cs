/*
 * Checks the database settings window and its new-database confirmation dialog across several
 * client sizes and both interface languages, throwing InvalidOperationException at the first
 * failed check. VerifyDatabaseSettingsLayoutCases is the entry point: it runs
 * VerifyDatabaseSharedActions first, then its own size loop, then
 * VerifyDatabaseCreationConfirmationLayout. Every window is shown at (-20000, -20000) so it gets a
 * real handle and layout while staying off-screen. The two helper methods also cycle the shared
 * Properties.Setings.Default.ThemeMode through Light and Dark and restore it in a finally block,
 * so the entry method's own loop runs under whatever theme was set on entry.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using TAlignMini = AntdUI.TAlignMini;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
        /// <summary>
        /// Builds one settings form per language and checks header, body, footer, text direction,
        /// captions and control overlap at seven client sizes.
        /// </summary>
        private static void VerifyDatabaseSettingsLayoutCases()
        {
            // Runs before the loop below; because it restores ThemeMode afterwards, the size
            // checks here are not tied to Light or Dark.
            VerifyDatabaseSharedActions();
            foreach (bool english in new[] { false, true })
            {
                using DatabaseSettingsForm form = new(true, english);
                // Captured before any resize, so the check inside the loop can detect a form that
                // rewrites its own minimum while it lays out.
                Size editorMinimum = form.MinimumSize;
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                // Pumps pending messages so handle creation and the first layout pass finish
                // before anything is measured.
                Application.DoEvents();
                // The first entry turns the outer minimum into a client size by subtracting the
                // frame: with a 700x600 minimum and a form 16 wider and 39 taller than its client
                // area, it becomes 684x561.
                Size[] clientSizes =
                {
                    new(editorMinimum.Width - (form.Width - form.ClientSize.Width), editorMinimum.Height - (form.Height - form.ClientSize.Height)),
                    new(360, 320),
                    new(360, 570),
                    new(640, 570),
                    new(760, 570),
                    new(1024, 680),
                    new(1920, 1080)
                };
                foreach (Size client in clientSizes)
                {
                    OwnedTestWindowViewport.Resize(form, client);
                    if (form.MinimumSize != editorMinimum)
                        throw new InvalidOperationException("Database settings fixture changed its declared minimum.");
                    // Written before the checks that follow, so a PASS line records the viewport
                    // reached, not that every check at that size succeeded.
                    Console.WriteLine("PASS database settings native viewport: theme=" + Properties.Setings.Default.ThemeMode + "; english=" + english + "; client=" + client + "; minimum=" + editorMinimum);
                    AntdUI.Panel body = Require<AntdUI.Panel>(form, "databaseSettingsBody");
                    Panel footer = Require<Panel>(form, "databaseSettingsFooter");
                    Panel header = Require<Panel>(form, "databaseSettingsHeader");
                    Label title = Require<Label>(form, "databaseSettingsTitle");
                    Label subtitle = Require<Label>(form, "databaseSettingsSubtitle");
                    Rectangle titleBounds = title.Bounds;
                    // The subtitle must be at least as tall as its word-wrapped text at its
                    // current width; the int.MaxValue height lets the measurement grow freely, and
                    // NoPrefix stops an ampersand from being read as a mnemonic. Accessible names
                    // must equal the visible text.
                    if (titleBounds.IntersectsWith(subtitle.Bounds)
                        || subtitle.Height < TextRenderer.MeasureText(subtitle.Text, subtitle.Font, new Size(subtitle.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height
                        || title.AccessibleName != title.Text
                        || subtitle.AccessibleName != subtitle.Text)
                    {
                        throw new InvalidOperationException("Database settings title/hint are clipped or overlapping at " + client);
                    }
                    // Header docked top, footer docked bottom and body filling the rest with
                    // scrolling. The header must end above the body, and the body above the
                    // footer. The footer must be at least 62 px tall, and the subtitle must fit
                    // inside the header.
                    if (body.Dock != DockStyle.Fill
                        || !body.AutoScroll
                        || header.Dock != DockStyle.Top
                        || header.Bottom > body.Top
                        || footer.Dock != DockStyle.Bottom
                        || footer.Bottom > form.ClientSize.Height
                        || body.Bottom > footer.Top
                        || footer.Height < 62
                        || subtitle.Bottom > header.ClientSize.Height)
                    {
                        throw new InvalidOperationException("Database settings body/footer overlap at " + client + ".");
                    }
                    // Heading alignment follows the language, left for English and right for
                    // Arabic, and the title must be the exact translated literal.
                    if (title.TextAlign != (english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight)
                        || subtitle.TextAlign != (english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight)
                        || (english && title.Text != "Connection settings")
                        || (!english && title.Text != "إعدادات الاتصال"))
                    {
                        throw new InvalidOperationException("Database settings heading direction or translation failed at " + client + ".");
                    }
                    if (Require<AntdUI.Button>(form, "databaseSaveConnection").Text != (english ? "Save" : "حفظ")
                        || Require<AntdUI.Button>(form, "databaseFindServers").Text != (english ? "Search" : "بحث")
                        || Require<AntdUI.Button>(form, "databaseClose").Text != (english ? "Close" : "إغلاق"))
                    {
                        throw new InvalidOperationException("Database settings visible action language failed at " + client + ".");
                    }
                    // Each listed operation must be disabled on a form built with true as its
                    // first argument; the Close button is left out because it is not checked here.
                    foreach (string actionName in new[] { "databaseFindServers", "databaseLoadCatalogs", "databaseTestConnection", "databaseSaveConnection", "databaseSaveAppearance" })
                    {
                        if (Require<AntdUI.Button>(form, actionName).Enabled)
                            throw new InvalidOperationException("Database settings preview can execute: " + actionName);
                    }
                    // Only horizontal fit is enforced for body children, since the body scrolls
                    // vertically.
                    foreach (Control control in body.Controls)
                    {
                        if (control.Left < 0 || control.Right > body.ClientSize.Width)
                            throw new InvalidOperationException("Database settings field exceeds width " + client + ": " + control.GetType().Name);
                        // Overlap is checked only among combo boxes and the databaseSaveAppearance
                        // button; labels and other children skip the inner loop. Each pair is
                        // visited twice, which does not change the outcome.
                        if (control is not ComboBox && control.Name != "databaseSaveAppearance")
                            continue;
                        foreach (Control other in body.Controls)
                        {
                            if (ReferenceEquals(control, other)
                                || (other is not ComboBox && other.Name != "databaseSaveAppearance")
                                || !control.Bounds.IntersectsWith(other.Bounds))
                            {
                                continue;
                            }
                            throw new InvalidOperationException("Database settings inputs overlap at " + client);
                        }
                    }
                    // Footer actions must lie wholly inside the footer, be at least 44 px tall and
                    // not overlap one another.
                    foreach (Control action in footer.Controls)
                    {
                        if (action.Left < 0 || action.Right > footer.ClientSize.Width || action.Top < 0 || action.Bottom > footer.ClientSize.Height || action.Height < 44)
                            throw new InvalidOperationException("Database settings action clipped at " + client + ": " + action.Name);
                        foreach (Control other in footer.Controls)
                        {
                            if (!ReferenceEquals(action, other) && action.Bounds.IntersectsWith(other.Bounds))
                                throw new InvalidOperationException("Database settings actions overlap at " + client);
                        }
                    }
                }
            }

            VerifyDatabaseCreationConfirmationLayout();
        }

        /// <summary>
        /// For each theme and language, opens the confirmation dialog for a fixed server and
        /// database name. It checks layout at three sizes and that creation is gated on typing the
        /// exact database name.
        /// </summary>
        private static void VerifyDatabaseCreationConfirmationLayout()
        {
            // Saved so the finally block can put the setting back even when a check throws.
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    // The temporary form only gives UiTheme.Apply an argument and is disposed at
                    // once, so only what Apply changes outside that form carries over to the forms
                    // built next.
                    using (Form themeOwner = new())
                        UiTheme.Apply(themeOwner);
                    foreach (bool english in new[] { false, true })
                    {
                        using DatabaseSettingsForm settings = new(true, english);
                        using Form form = settings.CreateNewDatabaseConfirmation("preview-server\\INSTANCE", "PreviewDb");
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        // Computed after Show so the frame thickness is known; it converts the
                        // dialog's outer minimum into a client size, as in the settings loop.
                        Size minimum = new(form.MinimumSize.Width - (form.Width - form.ClientSize.Width), form.MinimumSize.Height - (form.Height - form.ClientSize.Height));
                        foreach (Size client in new[] { minimum, new Size(360, 320), new Size(560, 380) })
                        {
                            Prepare(form, client);
                            AntdUI.Panel body = Require<AntdUI.Panel>(form, "databaseCreationBody");
                            Panel viewport = Require<Panel>(form, "databaseCreationViewport");
                            Panel footer = Require<Panel>(form, "databaseCreationFooter");
                            Label title = Require<Label>(form, "databaseCreationTitle");
                            Label message = Require<Label>(form, "databaseCreationMessage");
                            Label instruction = Require<Label>(form, "databaseCreationInstruction");
                            AntdUI.Input input = Require<AntdUI.Input>(form, "databaseCreationName");
                            AntdUI.Button accept = Require<AntdUI.Button>(form, "databaseCreationConfirm");
                            AntdUI.Button cancel = Require<AntdUI.Button>(form, "databaseCreationCancel");
                            // Arabic needs RightToLeft.Yes with mirrored layout and English needs
                            // RightToLeft.No without it. Title, message, instruction and input
                            // must not overlap, and the input must fit the body width and be at
                            // least 44 px tall. AutoScrollMinSize must reserve 16 px below the
                            // input. There must be no horizontal scrollbar, and an input reaching
                            // below the viewport requires a visible vertical scrollbar.
                            if (form.RightToLeft != (english ? RightToLeft.No : RightToLeft.Yes)
                                || form.RightToLeftLayout == english
                                || !viewport.AutoScroll
                                || viewport.Bottom > footer.Top
                                || title.Bounds.IntersectsWith(message.Bounds)
                                || message.Bounds.IntersectsWith(instruction.Bounds)
                                || instruction.Bounds.IntersectsWith(input.Bounds)
                                || input.Left < 0 || input.Right > body.ClientSize.Width
                                || input.Height < 44
                                || viewport.AutoScrollMinSize.Height < input.Bottom + 16
                                || viewport.HorizontalScroll.Visible
                                || body.Width > viewport.ClientSize.Width
                                || (input.Bottom > viewport.ClientSize.Height && !viewport.VerticalScroll.Visible)
                                || accept.Bounds.IntersectsWith(cancel.Bounds))
                            {
                                throw new InvalidOperationException("Database creation confirmation overlaps or loses direction at " + client + ".");
                            }
                            // Both buttons must fit in the footer, be at least 44 px tall and have
                            // their icon on the leading side for the language.
                            foreach (AntdUI.Button action in new[] { accept, cancel })
                            {
                                if (action.Height < 44
                                    || action.Left < 0 || action.Right > footer.ClientSize.Width
                                    || action.Top < 0 || action.Bottom > footer.ClientSize.Height
                                    || action.IconPosition != (english ? TAlignMini.Left : TAlignMini.Right))
                                {
                                    throw new InvalidOperationException("Database creation action is clipped at " + client + ".");
                                }
                            }
                            // The message must open with the translated server prefix and contain
                            // both names. Enter and Escape must map to confirm and cancel.
                            if (form.Text != (english ? "Confirm new database creation" : "تأكيد إنشاء قاعدة جديدة")
                                || !message.Text.Contains("preview-server\\INSTANCE") || !message.Text.Contains("PreviewDb")
                                || (english ? !message.Text.StartsWith("Server: ") : !message.Text.StartsWith("الخادم: "))
                                || form.AcceptButton != accept || form.CancelButton != cancel)
                            {
                                throw new InvalidOperationException("Database creation text or keyboard action is incorrect at " + client + ".");
                            }
                            // A different name must leave creation disabled and the exact name
                            // must enable it. Clearing the box afterwards lets the next size start
                            // from an empty input.
                            input.Text = "OtherDb";
                            if (accept.Enabled)
                                throw new InvalidOperationException("Wrong database name enabled creation.");
                            input.Text = "PreviewDb";
                            if (!accept.Enabled)
                                throw new InvalidOperationException("Matching database name did not enable creation.");
                            input.Text = string.Empty;
                        }
                        // Closed explicitly before the using declaration disposes it at the end of
                        // the iteration.
                        form.Close();
                    }
                }
            }
            finally
            {
                // Restores the saved theme and reapplies it through another throwaway form, as at
                // the start of each theme pass.
                Properties.Setings.Default.ThemeMode = originalTheme;
                using Form restoredOwner = new();
                UiTheme.Apply(restoredOwner);
            }
        }

        /// <summary>
        /// For each theme and language, checks the shared button style, the caption column side and
        /// that connection values survive resizing. It then drives the private busy state and click
        /// handlers through reflection.
        /// </summary>
        private static void VerifyDatabaseSharedActions()
        {
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    using (Form themeOwner = new())
                        UiTheme.Apply(themeOwner);
                    foreach (bool english in new[] { false, true })
                    {
                        using DatabaseSettingsForm form = new(true, english);
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-20000, -20000);
                        form.Show();
                        // Sets the outer size to the declared minimum, so the first entry of
                        // clientSizes below is the smallest client area the form allows.
                        OwnedTestWindowViewport.ResizeOuter(form, form.MinimumSize);
                        ComboBox server = Require<ComboBox>(form, "databaseServer");
                        ComboBox catalog = Require<ComboBox>(form, "databaseCatalog");
                        // Typed before any resize so the later check can prove that relayout
                        // leaves the connection values untouched.
                        server.Text = @"preview-server\INSTANCE";
                        catalog.Text = "PreviewDb";
                        Size[] clientSizes =
                        {
                            form.ClientSize,
                            new(360, 320), new(640, 570), new(760, 570), new(1024, 680)
                        };
                        foreach (Size client in clientSizes)
                        {
                            Prepare(form, client);
                            Size content = Require<AntdUI.Panel>(form, "databaseSettingsBody").ClientSize;
                            // Runs only when the body, less a vertical scrollbar, is at least 720
                            // px wide. A 1008 px body leaves 991 and is checked, while a 640 px
                            // client falls below and is skipped. In English the caption must end
                            // left of the server box; in Arabic the box must end left of the
                            // caption.
                            if (content.Width - SystemInformation.VerticalScrollBarWidth >= 720)
                            {
                                Label serverLabel = Require<Label>(form, "databaseServerLabel");
                                bool captionMisplaced = english ? serverLabel.Right > server.Left : server.Right > serverLabel.Left;
                                if (captionMisplaced)
                                    throw new InvalidOperationException("Database caption column does not follow interface language.");
                            }
                            foreach (string actionName in new[] { "databaseFindServers", "databaseLoadCatalogs", "databaseTestConnection", "databaseSaveConnection", "databaseSaveAppearance", "databaseClose" })
                            {
                                AntdUI.Button action = Require<AntdUI.Button>(form, actionName);
                                // Every action must be 44 px tall with a 1 px primary-coloured
                                // border, a radius from DesktopDesignTokens.ActionRadius for that
                                // height, a non-blank SVG icon on the language's leading side and
                                // bounds inside its parent. databaseSaveAppearance is exempt from
                                // the containment test.
                                bool actionIsStyled = action.Height == 44
                                    && action.BorderWidth == 1
                                    && action.DefaultBorderColor == UiTheme.Primary
                                    && action.Radius == DesktopDesignTokens.ActionRadius(action.Height)
                                    && !string.IsNullOrWhiteSpace(action.IconSvg)
                                    && action.IconPosition == (english ? TAlignMini.Left : TAlignMini.Right)
                                    && (actionName == "databaseSaveAppearance" || action.Parent.ClientRectangle.Contains(action.Bounds));
                                if (!actionIsStyled)
                                    throw new InvalidOperationException("Database action lost shared style or is clipped: " + actionName + " " + client);
                            }
                            // Both combo boxes stay left-to-right in either language, and the
                            // dialog's accept and cancel buttons must still be these exact
                            // instances.
                            if (server.Text != @"preview-server\INSTANCE" || catalog.Text != "PreviewDb"
                                || server.RightToLeft != RightToLeft.No || catalog.RightToLeft != RightToLeft.No
                                || !ReferenceEquals(form.AcceptButton, Require<AntdUI.Button>(form, "databaseSaveConnection"))
                                || !ReferenceEquals(form.CancelButton, Require<AntdUI.Button>(form, "databaseClose")))
                            {
                                throw new InvalidOperationException("Database layout changed connection values or dialog contract.");
                            }
                        }

                        // SetBusy, OnFormClosing and the click handlers are non-public instance
                        // members, so they are reached through reflection.
                        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                        System.Reflection.MethodInfo setBusy = typeof(DatabaseSettingsForm).GetMethod("SetBusy", flags)!;
                        // While this busy state is set, the Close button must be disabled.
                        setBusy.Invoke(form, new object[] { true, "Long status message: wait for the current operation to finish before closing this window.", true });
                        if (Require<AntdUI.Button>(form, "databaseClose").Enabled)
                            throw new InvalidOperationException("Database write state did not disable closing.");
                        // Calls OnFormClosing directly with a user-initiated close; the busy form
                        // must answer by setting Cancel.
                        FormClosingEventArgs closing = new(CloseReason.UserClosing, false);
                        typeof(DatabaseSettingsForm).GetMethod("OnFormClosing", flags)!.Invoke(form, new object[] { closing });
                        if (!closing.Cancel)
                            throw new InvalidOperationException("Database write state did not reject window closure.");
                        // Clearing the busy state must not re-enable any operation on this form.
                        setBusy.Invoke(form, new object[] { false, null!, false });
                        foreach (string actionName in new[] { "databaseFindServers", "databaseLoadCatalogs", "databaseTestConnection", "databaseSaveConnection", "databaseSaveAppearance" })
                        {
                            if (Require<AntdUI.Button>(form, actionName).Enabled)
                                throw new InvalidOperationException("Database preview re-enabled operations after busy state.");
                        }

                        // Each handler is invoked with a null sender. An exception thrown
                        // synchronously comes back wrapped in TargetInvocationException and ends
                        // the run.
                        foreach (string methodName in new[] { "FindServers_Click", "LoadDatabases_Click", "TestConnection_Click", "Save_Click", "SaveAppearance_Click" })
                        {
                            typeof(DatabaseSettingsForm).GetMethod(methodName, flags)!
                                .Invoke(form, new object?[] { null, EventArgs.Empty });
                        }
                    }
                }
            }
            finally
            {
                // Restores the theme saved on entry, as in the confirmation test, so later tests
                // see the original setting.
                Properties.Setings.Default.ThemeMode = originalTheme;
                using Form restoredOwner = new();
                UiTheme.Apply(restoredOwner);
            }
        }
}
