/*
 * Self-tests for the home screen's alerts and header. They throw InvalidOperationException on the
 * first broken expectation and print a PASS line when a whole check succeeds. The first check maps
 * a raw six-column alert report into an English-keyed table. It then drives the alert read session
 * through success, cancellation, a stale context and a context that is invalid from the start. The
 * other two checks build real forms off screen and assert on layout, text, direction, theme
 * colours and visibility, using the Prepare and Require helpers. Both change the shared ThemeMode
 * setting and re-apply UiTheme, then restore them in finally blocks so later tests start from the
 * original theme.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Checks two things with one report result: the presentation mapping and the read guard.
        /// The result is built once and reused as the reply in every guard scenario, so the mapping
        /// check and the load check see identical data.
        /// </summary>
        private static void VerifyHomeAlertReadFoundation()
        {
            using (DataTable source = new DataTable())
            {
                // The source schema uses Arabic column names and mixes string, decimal and
                // DateTime columns. This lets the mapping check confirm both renaming and type
                // preservation.
                source.Columns.Add("نوع التنبيه");
                source.Columns.Add("الصنف");
                source.Columns.Add("الكمية", typeof(decimal));
                source.Columns.Add("تاريخ الانتهاء", typeof(DateTime));
                source.Columns.Add("الشركة");
                source.Columns.Add("التفاصيل");
                // Rows are added as low stock, expiring, expired. The mapped table is expected to
                // list them in the opposite order, so the low-stock row, with a null expiry and
                // null company, must end up last as Rows[2].
                source.Rows.Add("مخزون منخفض", "دواء Z", 0.125M, DBNull.Value,
                    DBNull.Value, "low");
                source.Rows.Add("قريب الانتهاء", "دواء B", 1.250M,
                    new DateTime(2026, 10, 8), "شركة", "soon");
                source.Rows.Add("منتهي", "دواء A 500 mg", 2.005M,
                    new DateTime(2026, 9, 1), "شركة", "expired");
                // Wraps the DataTable as a report result. Each column becomes a name plus CLR
                // type, and each row becomes its ItemArray, so DBNull values pass through
                // unchanged.
                OperationalReportResult result = new OperationalReportResult(
                    source.Columns.Cast<DataColumn>().Select(column =>
                        new OperationalReportColumn(column.ColumnName,
                            column.DataType)),
                    source.Rows.Cast<DataRow>().Select(row => row.ItemArray));

                // The mapped table is disposed after the check; the source table stays alive
                // because the session scenarios below reuse the same result.
                using (DataTable mapped = HomeOperationalAlertPresentation
                    .ToTable(result))
                {
                    // A single condition covers the contract. It checks the exact English column
                    // names and their order, the decimal and DateTime types, the row order by
                    // Type, the unrounded quantity of the first row, the DBNull expiry of the last
                    // row, and that the source's first column name and first cell were not altered
                    // by mapping.
                    if (!mapped.Columns.Cast<DataColumn>()
                            .Select(c => c.ColumnName).SequenceEqual(new[]
                            {
                                "Type", "Medicine", "Quantity", "Expiry",
                                "Company", "Message"
                            })
                        || mapped.Columns["Quantity"].DataType != typeof(decimal)
                        || mapped.Columns["Expiry"].DataType != typeof(DateTime)
                        || !mapped.Rows.Cast<DataRow>().Select(r => (string)r["Type"])
                            .SequenceEqual(new[]
                            {
                                "Expired", "Expiring Soon", "Low Stock"
                            })
                        || (decimal)mapped.Rows[0]["Quantity"] != 2.005M
                        || mapped.Rows[2]["Expiry"] != DBNull.Value
                        || source.Columns[0].ColumnName != "نوع التنبيه"
                        || (string)source.Rows[0][0] != "مخزون منخفض")
                    {
                        // The message names every property checked above, since a single failed
                        // comparison cannot be told apart from the others.
                        throw new InvalidOperationException(
                            "Home alert mapping changed raw values, schema, order or source.");
                    }
                }

                // Each state runs a fresh fake and session. "success" expects the rows back,
                // "cancel" cancels the token, "stale" invalidates the context after the request is
                // made, and "before" starts with an invalid context.
                foreach (string state in new[] {
                    "success", "cancel", "stale", "before" })
                {
                    // The fake records how many repository calls it received and the stock and day
                    // arguments of the call, and exposes the reply the test completes by hand.
                    HomeAlertSessionFake fake =
                        new HomeAlertSessionFake();
                    // The delegate below captures this local rather than a copy. Changing current
                    // later makes the session's context check fail from then on; "before" is false
                    // from the start.
                    bool current = state != "before";
                    // The inventory session gets the fake, a manager actor and the context
                    // delegate, and the home session wraps it to return the mapped table.
                    HomeOperationalAlertReadSession session =
                        new HomeOperationalAlertReadSession(
                            new InventoryAlertReadSession(fake,
                                new PharmacyManagement.Application.OperationActor
                                { UserName = "preview", UserRole = "Manager" },
                                delegate { return current; }));
                    using (CancellationTokenSource cancellation =
                        new CancellationTokenSource())
                    {
                        // The load is started but not awaited, so the test can inspect the fake
                        // and change cancellation or context state while the reply is still
                        // outstanding.
                        Task<DataTable> pending = session.LoadAsync(
                            cancellation.Token);
                        // Skipped for "before" because a context that is invalid from the start
                        // must not reach the repository, so no call arguments exist to compare.
                        if (state != "before")
                        {
                            // Expects exactly one call with a stock threshold of 10 and a day
                            // window of 30 as the default alert policy.
                            if (fake.Calls != 1 || fake.Stock != 10
                                || fake.Days != 30)
                            {
                                throw new InvalidOperationException(
                                    "Home alert policy defaults changed.");
                            }
                        }
                        // Cancellation and staleness are applied after the request was issued but
                        // before the reply arrives. The guard therefore has to re-check state when
                        // the reply comes back, not only before the call.
                        if (state == "cancel") cancellation.Cancel();
                        if (state == "stale") current = false;
                        // The reply is completed in every state, including "before", so any
                        // rejection observed comes from the guard rather than from a missing
                        // reply.
                        fake.Reply.SetResult(result);
                        bool rejected = false;
                        try
                        {
                            // GetAwaiter().GetResult() rethrows the original exception instead of
                            // an AggregateException, which lets the typed catch clauses below
                            // match it.
                            using (DataTable loaded = pending.GetAwaiter()
                                .GetResult())
                            {
                                // A plain Exception is not caught by either clause, so a short
                                // result escapes and fails the whole test run.
                                if (loaded.Rows.Count != 3) throw new Exception(
                                    "Missing rows.");
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancellation counts as correct rejection only in the "cancel"
                            // state. In any other state rejected stays false and the check below
                            // fails.
                            rejected = state == "cancel";
                        }
                        catch (InvalidOperationException)
                        {
                            // A stale or invalid context must surface as
                            // InvalidOperationException; the same exception in "success" or
                            // "cancel" leaves rejected false.
                            rejected = state == "stale" || state == "before";
                        }
                        // && binds tighter than ||, so this reads as three separate failures. A
                        // success that was rejected fails, a non-success that was accepted fails,
                        // and "before" with any repository call fails. For example, "stale" passes
                        // only if it threw InvalidOperationException.
                        if (state == "success" && rejected
                            || state != "success" && !rejected
                            || state == "before" && fake.Calls != 0)
                        {
                            throw new InvalidOperationException(
                                "Home alert read guard failed: " + state);
                        }
                    }
                }
            }
            // Printed only after all four states passed, because every failure above throws.
            Console.WriteLine("PASS home alert foundation: six-column raw " +
                "mapping, decimals/null/date, source preserved, stable policy " +
                "10/30, canceled/stale results rejected, invalid context makes " +
                "no repository call.");
        }

        /// <summary>
        /// Builds the alert details dialog for 2 themes × 2 languages × 3 alert types × 3 client
        /// sizes, which gives the 36 cases reported at the end. Each case asserts layout,
        /// direction, button setup, grid settings and that the bound table is unchanged, then
        /// closes the dialog through its button.
        /// </summary>
        private static void VerifyHomeAlertDetails()
        {
            // Saved so the finally block can put the user's theme back even when an assertion
            // throws mid-loop.
            string previous = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = mode;
                    // The theme is re-applied on a throwaway form after each mode switch, before
                    // the preview host and dialogs are created. The colours compared below then
                    // belong to the current mode.
                    using (Form seed = new Form()) UiTheme.Apply(seed);
                    // One preview host per theme serves all languages, types and sizes;
                    // ApplyPresentation switches its language in place.
                    using (HomePreview host = new HomePreview())
                    {
                        foreach (bool english in new[] { false, true })
                        {
                            host.ApplyPresentation(english);
                            foreach (string type in new[] {
                                "Expired", "Expiring Soon", "Low Stock" })
                            {
                                foreach (Size size in new[] {
                                    new Size(320, 240), new Size(640, 480),
                                    new Size(960, 640) })
                                {
                                    // A fresh one-row table per case, because the grid is expected
                                    // to bind to this exact instance and its cells are compared
                                    // after the dialog is built.
                                    DataTable table = new DataTable();
                                    table.Columns.Add("Type");
                                    table.Columns.Add("Medicine");
                                    table.Columns.Add("Quantity",
                                        typeof(decimal));
                                    table.Columns.Add("Expiry",
                                        typeof(DateTime));
                                    table.Columns.Add("Company");
                                    table.Columns.Add("Message");
                                    table.Rows.Add(type,
                                        "باراسيتامول 500 mg", 1.250M,
                                        new DateTime(2026, 10, 4),
                                        "شركة الاختبار", "تنبيه تجريبي");
                                    // The dialog is requested at 1200×900, then resized by Prepare
                                    // to the case size. This exercises the dialog at sizes smaller
                                    // than its requested size.
                                    using (Form dialog = host
                                        .CreateAlertDetailsDialog(type, table,
                                            UiTheme.Warning,
                                            new Size(1200, 900)))
                                    {
                                        dialog.StartPosition = FormStartPosition
                                            .Manual;
                                        // Manual placement far off screen lets the form be shown,
                                        // so handles and real layout exist, without appearing on
                                        // the visible desktop.
                                        dialog.Location = new Point(-20000,
                                            -20000);
                                        dialog.Show();
                                        Prepare(dialog, size);
                                        // Guards the fixture itself: if the client size could not
                                        // be set, the layout assertions below would be measuring
                                        // the wrong case.
                                        if (dialog.ClientSize != size)
                                        {
                                            throw new InvalidOperationException(
                                                "Alert fixture size mismatch.");
                                        }
                                        // Each named control must exist; Require is used so a
                                        // missing name fails here rather than as a null
                                        // dereference later.
                                        AntdUI.Button close =
                                            Require<AntdUI.Button>(dialog,
                                                "alertDetailsClose");
                                        AntdUI.Panel header =
                                            Require<AntdUI.Panel>(dialog,
                                                "alertDetailsHeader");
                                        DataGridView grid =
                                            Require<DataGridView>(dialog,
                                                "alertDetailsGrid");
                                        Panel footer = Require<Panel>(dialog,
                                            "alertDetailsFooter");
                                        Label title = Require<Label>(dialog,
                                            "alertDetailsTitle");
                                        Label count = Require<Label>(dialog,
                                            "alertDetailsCount");
                                        // Expectations for the dialog frame: hidden from the
                                        // taskbar, maximizable, no owner. Direction must follow
                                        // language, and the close button must serve as both accept
                                        // and cancel button. The close button's icon position is
                                        // compared as a raw number that differs between languages.
                                        // Its colour, border, icon, tab stop and 44-pixel height
                                        // are checked, and it must fit inside the footer. The
                                        // title and count labels must not overlap, and the count
                                        // must show 1 for the single row. The grid must be
                                        // read-only, with no add row, a wide enough Medicine
                                        // column, a localized header and yyyy-MM-dd expiry
                                        // formatting. It must be bound to this table with raw
                                        // values intact.
                                        if (dialog.ShowInTaskbar
                                            || !dialog.MaximizeBox
                                            || dialog.Owner != null
                                            || dialog.RightToLeft !=
                                                (english ? RightToLeft.No
                                                    : RightToLeft.Yes)
                                            || dialog.AcceptButton != close
                                            || dialog.CancelButton != close
                                            || close.Text != (english
                                                ? "Close" : "إغلاق")
                                            || (int)close.IconPosition !=
                                                (english ? 40 : 20)
                                            || close.ForeColor != UiTheme.Primary
                                            || close.BorderWidth != 1F
                                            || String.IsNullOrEmpty(close.IconSvg)
                                            || !close.TabStop || close.Height != 44
                                            || close.Left < 0
                                            || close.Right > footer.ClientSize.Width
                                            || close.Bottom > footer.ClientSize.Height
                                            || title.Bounds.IntersectsWith(count.Bounds)
                                            || title.Width < 100
                                            || title.Text != dialog.Text
                                            || count.Text != "1"
                                            || header.Shadow != 0
                                            || header.BackColor != UiTheme.Surface
                                            || grid.ClientSize.Height < 100
                                            || !grid.ReadOnly
                                            || grid.AllowUserToAddRows
                                            || grid.Columns["Medicine"].Width < 120
                                            || grid.Columns["Medicine"].HeaderText
                                                != (english ? "Medicine" : "الصنف")
                                            || grid.Columns["Expiry"]
                                                .DefaultCellStyle.Format
                                                != "yyyy-MM-dd"
                                            || grid.DataSource != table
                                            || table.Rows[0]["Medicine"].ToString()
                                                != "باراسيتامول 500 mg"
                                            || (decimal)table.Rows[0]["Quantity"]
                                                != 1.250M)
                                        {
                                            // The message dumps every compared value for the
                                            // failing case, since the condition does not say which
                                            // clause tripped.
                                            throw new InvalidOperationException(
                                                "Home alert layout/data contract failed: "
                                                + mode + "/" + english + "/" + type
                                                + "/" + size + "; close=" + close
                                                    .Bounds + "; footer=" + footer
                                                    .ClientSize + "; title=" + title
                                                    .Bounds + "; count=" + count
                                                    .Bounds + "; grid=" + grid
                                                    .ClientSize + "; text=" + close.Text
                                                + "; dir=" + dialog.RightToLeft
                                                + "; header=" + header.BackColor
                                                + "; icon=" + close.IconPosition
                                                + "; gridtitle=" + grid.Columns[
                                                    "Medicine"].HeaderText
                                                + "; max=" + dialog.MaximizeBox
                                                + "; task=" + dialog.ShowInTaskbar
                                                + "; owner=" + (dialog.Owner != null)
                                                + "; accept=" + (dialog.AcceptButton == close)
                                                + "; cancel=" + (dialog.CancelButton == close)
                                                + "; fore=" + close.ForeColor + "/"
                                                + UiTheme.Primary + "; border=" + close.BorderWidth
                                                + "; shadow=" + header.Shadow
                                                + "; rows=" + grid.ReadOnly + "/" + grid.AllowUserToAddRows
                                                + "; col=" + grid.Columns["Medicine"].Width
                                                + "; format=" + grid.Columns["Expiry"].DefaultCellStyle.Format);
                                        }
                                        // Closes through the accessibility default action, the
                                        // same path a screen reader or keyboard user takes, rather
                                        // than calling Close directly.
                                        close.AccessibilityObject.DoDefaultAction();
                                        // Pumps pending messages so the click handler and the
                                        // resulting close have run before visibility is checked.
                                        Application.DoEvents();
                                        if (dialog.Visible)
                                        {
                                            throw new InvalidOperationException(
                                                "Home alert close action did not close the dialog.");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The printed count matches 2 × 2 × 3 × 3 iterations; a PASS line appears only if
                // none of them threw.
                Console.WriteLine("PASS home alert dialog: 36 theme/direction/" +
                    "type/size cases; close action, raw rows and native read-only grid; no SQL.");
            }
            finally
            {
                // Restores the saved mode and re-applies the theme so that controls built by later
                // tests use the original colours.
                Properties.Setings.Default.ThemeMode = previous;
                using (Form seed = new Form()) UiTheme.Apply(seed);
            }
        }
        /// <summary>
        /// Shows a real Home preview for each theme with a manager session. It checks header button
        /// styling, then the header layout across two languages and four viewport sizes. It then
        /// checks Arabic and English captions, the visibility rules of the basic, custom and
        /// quick-collapsed workspaces, and the left-to-right order of the first tile row for each
        /// language.
        /// </summary>
        private static void VerifyHomeHeaderActions()
        {
            string previous = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    Properties.Setings.Default.ThemeMode = mode;
                    using (Form seed = new Form()) UiTheme.Apply(seed);
                    // Home expects an active session; it is started per theme and cleared in the
                    // inner finally so a failing theme does not leave a session behind.
                    SessionContext.Start("Preview", "Manager", null);
                    try
                    {
                        using (HomePreview host = new HomePreview())
                        {
                            // The private full-screen flag is cleared through reflection before
                            // the window state is forced to Normal, so that Prepare can set
                            // explicit client sizes below.
                            FieldInfo isFullScreen = typeof(Home).GetField(
                                "isFullScreen",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                            isFullScreen.SetValue(host, false);
                            host.WindowState = FormWindowState.Normal;
                            host.ShowInTaskbar = false;
                            host.StartPosition = FormStartPosition.Manual;
                            host.Location = new Point(-20000, -20000);
                            host.Show();
                            Prepare(host, new Size(960, 640));
                            Panel topPanel = Require<Panel>(host, "panel1");
                            Panel toolbar = Require<Panel>(host,
                                "homeHeaderToolbar");

                            // All five toolbar actions must share the same treatment. That means a
                            // radius derived from height, a one-pixel border, an icon, surface
                            // background and primary foreground, an accessible name, a position
                            // inside the toolbar and a height of at least 44.
                            foreach (string name in new[] {
                                "screenModeButton", "layoutModeButton",
                                "workspaceToggleButton", "workspaceButton",
                                "monitorButton"
                            })
                            {
                                AntdUI.Button action = Require<AntdUI.Button>(toolbar, name);
                                // The expected radius is computed from the button height converted
                                // to 96-DPI units. Math.Max keeps the divisor at 96 or more, so a
                                // display below 96 DPI is not scaled up. Example: a 55-pixel
                                // button at 120 DPI gives round(55 × 96 / 120) = 44, and
                                // ActionRadius(44) is expected.
                                if (action.Radius != DesktopDesignTokens
                                        .ActionRadius((int)Math.Round(
                                            action.Height * 96D /
                                            Math.Max(96,
                                                ControlDpi.Of(action))))
                                    || action.BorderWidth != 1F
                                    || String.IsNullOrWhiteSpace(action.IconSvg)
                                    || action.DefaultBack != UiTheme.Surface
                                    || action.ForeColor != UiTheme.Primary
                                    || String.IsNullOrWhiteSpace(
                                        action.AccessibleName)
                                    || action.Right > toolbar.ClientSize.Width
                                    || action.Left < 0
                                    || action.Height < 44)
                                {
                                    // The message repeats the expected-radius calculation so the
                                    // actual and expected values appear side by side.
                                    throw new InvalidOperationException(
                                        "Home header action lost its rounded, accessible theme treatment: "
                                        + name + " in " + mode
                                        + "; radius=" + action.Radius + "/"
                                        + DesktopDesignTokens.ActionRadius((int)Math.Round(
                                            action.Height * 96D /
                                            Math.Max(96,
                                                ControlDpi.Of(action))))
                                        + "; border=" + action.BorderWidth
                                        + "; icon=" + String.IsNullOrWhiteSpace(
                                            action.IconSvg)
                                        + "; back=" + action.DefaultBack
                                        + "; fore=" + action.ForeColor
                                        + "; name=" + action.AccessibleName
                                        + "; bounds=" + action.Bounds
                                        + "; toolbar=" + toolbar.ClientSize);
                                }
                            }

                            // The language loop is outside the size loop, so each language is
                            // tested at all four viewports from 360 to 1366 pixels wide.
                            foreach (bool viewportArabic in new[] {
                                false, true
                            })
                            {
                                foreach (Size viewportSize in new[] {
                                    new Size(360, 640), new Size(760, 640),
                                    new Size(960, 640), new Size(1366, 768)
                                })
                                {
                                    // The presentation is re-applied before each resize so that
                                    // direction and caption lengths are in effect when Prepare
                                    // lays out the header.
                                    host.ApplyPresentation(viewportArabic);
                                    Prepare(host, viewportSize);
                                    // Fails fast if the form could not reach the requested size,
                                    // since the overlap checks would otherwise be testing a
                                    // different layout.
                                    if (host.ClientSize != viewportSize)
                                    {
                                        throw new InvalidOperationException(
                                            "Home actual size differs: requested="
                                            + viewportSize + " actual="
                                            + host.ClientSize);
                                    }
                                    // Caption and logout-header checks from other self-tests run
                                    // at every viewport and language here, so they are covered
                                    // under both themes.
                                    VerifyHomeActionCaptions(host);
                                    HomeModuleAntdSelfTests.VerifyLogoutHeader(
                                        host, viewportArabic);
                                    // The buttons are fetched again per iteration so the checks
                                    // use whatever controls the toolbar holds after this layout
                                    // pass.
                                    AntdUI.Button monitor = Require<AntdUI.Button>(toolbar,
                                        "monitorButton");
                                    AntdUI.Button screen = Require<AntdUI.Button>(toolbar,
                                        "screenModeButton");
                                    AntdUI.Button layout = Require<AntdUI.Button>(toolbar,
                                        "layoutModeButton");
                                    AntdUI.Button workspaceToggle = Require<AntdUI.Button>(
                                        toolbar, "workspaceToggleButton");
                                    AntdUI.Button workspace = Require<AntdUI.Button>(toolbar,
                                        "workspaceButton");
                                    Label homeLabel = Require<Label>(topPanel,
                                        "label1");
                                    Label breadcrumb = Require<Label>(topPanel,
                                        "label2");
                                    // Monitoring must stay visible and inside the toolbar, and the
                                    // header must keep a fixed 80-pixel height with the title
                                    // inside it. Adjacent actions in the chain monitor, screen,
                                    // layout, toggle, workspace must not overlap, and the end
                                    // buttons must not extend below the toolbar.
                                    if (!monitor.Visible || monitor.Left < 0
                                        || workspace.Right
                                            > toolbar.ClientSize.Width
                                        || topPanel.Height != 80
                                        || homeLabel.Right
                                            > topPanel.ClientSize.Width
                                        || monitor.Bounds.IntersectsWith(
                                            screen.Bounds)
                                        || screen.Bounds.IntersectsWith(
                                            layout.Bounds)
                                        || layout.Bounds.IntersectsWith(
                                            workspaceToggle.Bounds)
                                        || workspaceToggle.Bounds.IntersectsWith(
                                            workspace.Bounds)
                                        || monitor.Bottom > toolbar.Height
                                        || workspace.Bottom > toolbar.Height)
                                    {
                                        throw new InvalidOperationException(
                                            "Home header actions overlap or hide monitoring at "
                                            + viewportSize + " in " + mode
                                            + ": header=" + topPanel.Bounds
                                            + ", monitor=" + monitor.Bounds + "/"
                                            + monitor.Visible + ", screen="
                                            + screen.Bounds + ", layout="
                                            + layout.Bounds + ", workspace="
                                            + workspace.Bounds + ", title="
                                            + homeLabel.Bounds + ".");
                                    }
                                }
                            }

                            // false selects Arabic: window title, header labels, the sales tile
                            // label and right-to-left direction are all checked in one condition.
                            host.ApplyPresentation(false);
                            if (host.Text != "TelviTia - الرئيسية"
                                || Require<Label>(topPanel, "label1").Text
                                    != "الرئيسية"
                                || Require<Label>(topPanel, "label2").Text
                                    != "مساحة العمل اليومية"
                                || Require<Label>(host, "label6").Text != "المبيعات"
                                || host.RightToLeft != RightToLeft.Yes)
                            {
                                throw new InvalidOperationException(
                                    "Home Arabic presentation contract is incomplete in " + mode + ".");
                            }
                            // true selects English; the same four texts and left-to-right
                            // direction must switch together.
                            host.ApplyPresentation(true);
                            if (host.Text != "TelviTia - Home"
                                || Require<Label>(topPanel, "label1").Text
                                    != "Home"
                                || Require<Label>(topPanel, "label2").Text
                                    != "Daily workspace"
                                || Require<Label>(host, "label6").Text
                                    != "Sales"
                                || host.RightToLeft != RightToLeft.No)
                            {
                                throw new InvalidOperationException(
                                    "Home English presentation contract is incomplete in " + mode + ".");
                            }
                            // The basic workspace uses the catalog's basic module ids. Afterwards
                            // pictureBox4 and pictureBox1 must be visible while pictureBox2 and
                            // butSetings must be hidden.
                            host.ApplyWorkspacePreferencesForPreview(
                                new HomeWorkspacePreferences(
                                    HomeWorkspaceMode.Basic,
                                    HomeWorkspaceModuleCatalog.BasicIds()));
                            // Prepare runs after each workspace change so visibility is read after
                            // a full layout pass at a known size.
                            Prepare(host, new Size(960, 640));
                            if (!Require<AntdUI.Button>(host, "pictureBox4").Visible
                                || !Require<AntdUI.Button>(host, "pictureBox1").Visible
                                || Require<AntdUI.Button>(host, "pictureBox2").Visible
                                || Require<AntdUI.Button>(host,
                                    "butSetings").Visible)
                            {
                                throw new InvalidOperationException(
                                    "Home basic workspace did not keep only the daily operational modules.");
                            }

                            // The custom set is given by module id strings; AccountingTile and
                            // pictureBox4 must show and DashBoard must stay hidden.
                            host.ApplyWorkspacePreferencesForPreview(
                                new HomeWorkspacePreferences(
                                    HomeWorkspaceMode.Custom,
                                    new[] { "Accounting", "Sales" }));
                            Prepare(host, new Size(960, 640));
                            if (!Require<AntdUI.Button>(host, "AccountingTile").Visible
                                || !Require<AntdUI.Button>(host, "pictureBox4").Visible
                                || Require<AntdUI.Button>(host, "DashBoard").Visible)
                            {
                                throw new InvalidOperationException(
                                    "Home custom workspace visibility was not applied by semantic module id.");
                            }

                            // The toggle is pressed twice through its accessibility action. The
                            // first press must collapse to the essential daily tiles and hide
                            // AccountingTile and butSetings; the second must bring back the custom
                            // set from above.
                            Control quickHost = (Control)Require<AntdUI.Button>(
                                toolbar, "workspaceToggleButton");
                            quickHost.AccessibilityObject.DoDefaultAction();
                            Prepare(host, new Size(960, 640));
                            if (!Require<AntdUI.Button>(host, "pictureBox4").Visible
                                || !Require<AntdUI.Button>(host, "pictureBox1").Visible
                                || Require<AntdUI.Button>(host, "AccountingTile").Visible
                                || Require<AntdUI.Button>(host, "butSetings").Visible)
                            {
                                throw new InvalidOperationException(
                                    "Home quick collapse did not show only essential daily modules.");
                            }
                            // The second press must restore exactly the custom workspace that was
                            // active before the collapse, not the full or basic set.
                            quickHost.AccessibilityObject.DoDefaultAction();
                            Prepare(host, new Size(960, 640));
                            if (!Require<AntdUI.Button>(host, "AccountingTile").Visible
                                || !Require<AntdUI.Button>(host, "pictureBox4").Visible
                                || Require<AntdUI.Button>(host, "DashBoard").Visible)
                            {
                                throw new InvalidOperationException(
                                    "Home quick expand did not restore the previous custom workspace.");
                            }

                            // Full mode with every catalog id keeps DashBoard, pictureBox4 and
                            // pictureBox6 available for the tile-order checks below.
                            host.ApplyWorkspacePreferencesForPreview(
                                new HomeWorkspacePreferences(
                                    HomeWorkspaceMode.Full,
                                    HomeWorkspaceModuleCatalog.AllIds()));
                            // The work-center flag and the tile layout method are private. They
                            // are looked up by name and parameter signature, and a missing one is
                            // reported explicitly instead of failing later.
                            FieldInfo modeField = typeof(Home).GetField(
                                "isWorkCenterMode",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                            MethodInfo layoutHome = typeof(Home).GetMethod(
                                "LayoutHomeTiles",
                                BindingFlags.Instance | BindingFlags.NonPublic,
                                null, new[] { typeof(bool) }, null);
                            if (modeField == null || layoutHome == null)
                            {
                                throw new InvalidOperationException(
                                    "Home tile layout direction hook is unavailable.");
                            }
                            // Work-center mode is switched off so the ordinary home tile layout is
                            // the one laid out and measured.
                            modeField.SetValue(host, false);

                            // At 960 pixels only the first two tiles are compared. The third
                            // tile's position is checked only when the width is 1200 or more,
                            // which here means 1366.
                            foreach (Size viewportSize in new[] {
                                new Size(960, 640),
                                new Size(1366, 768)
                            })
                            {
                                Prepare(host, viewportSize);
                                AntdUI.Button first = Require<AntdUI.Button>(host,
                                    "DashBoard");
                                AntdUI.Button second = Require<AntdUI.Button>(
                                    host, "pictureBox4");
                                AntdUI.Button third = Require<AntdUI.Button>(
                                    host, "pictureBox6");
                                // Arabic presentation is applied and the layout is re-run with
                                // false, which matches the language flag passed to
                                // ApplyPresentation. The logical first tile must then sit to the
                                // right of the second, giving a larger Left.
                                host.ApplyPresentation(false);
                                layoutHome.Invoke(host, new object[] { false });
                                if (first.Left <= second.Left
                                    || (viewportSize.Width >= 1200
                                        && second.Left <= third.Left))
                                {
                                    throw new InvalidOperationException(
                                        "Home Arabic first-row logical order is not RTL at "
                                        + viewportSize + ".");
                                }
                                // Re-laid out for English with true; the order must flip so each
                                // logical tile sits to the left of the next one.
                                host.ApplyPresentation(true);
                                layoutHome.Invoke(host, new object[] { true });
                                if (first.Left >= second.Left
                                    || (viewportSize.Width >= 1200
                                        && second.Left >= third.Left))
                                {
                                    throw new InvalidOperationException(
                                        "Home English first-row logical order is not LTR at "
                                        + viewportSize + ".");
                                }
                            }
                        }
                    }
                    finally { SessionContext.Clear(); }
                }
            }
            finally
            {
                // Restores the theme captured at the start and re-applies it, whether the loop
                // finished or threw.
                Properties.Setings.Default.ThemeMode = previous;
                using (Form seed = new Form()) UiTheme.Apply(seed);
            }
        }
    }
}
