/*
 * Shows a window of three read-only grids: stock alerts, the audit log and inventory movements,
 * loaded together as one snapshot from a read session. A refresh captures a connection-context
 * check, opens a session, loads the snapshot and binds its three tables. A shared generation
 * counter lets any later refresh, invalidation or disposal make an in-flight load drop its result.
 * A one-second timer checks the captured context and the session's access while data is shown.
 * Permission, session or context changes clear the grids and ask the user to refresh. The
 * TabControl's own headers are hidden behind a row of buttons, and every visible string is kept as
 * an Arabic key so it can be shown again in either layout direction.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;
using TabPage = System.Windows.Forms.TabPage;
using Timer = System.Windows.Forms.Timer;
using Message = System.Windows.Forms.Message;

namespace telvitia
{
    public class SystemMonitorForm : Form
    {
        /// <summary>
        /// Polls once a second while the form is live (never in preview) to check that the shown
        /// data still matches the connection and permissions.
        /// </summary>
        readonly Timer contextWatch = new Timer { Interval = 1000 };
        bool isRefreshing;
        /// <summary>
        /// Called at the start of each refresh; the delegate it returns reports whether the
        /// connection context captured then still holds.
        /// </summary>
        readonly Func<Func<bool>> profileContextFactory;
        /// <summary>
        /// Null when no read is active or after invalidation, which makes CheckReadContext do
        /// nothing.
        /// </summary>
        Func<bool> profileContext;
        ISystemMonitorReadSession readSession;
        /// <summary>
        /// Non-null only while an access check is running, so timer ticks never overlap two checks.
        /// </summary>
        CancellationTokenSource accessWatchCancellation;
        readonly Func<ISystemMonitorReadSession> sessionFactory;
        CancellationTokenSource refreshCancellation;
        /// <summary>
        /// Bumped by every refresh, invalidation and disposal; an async load or access check whose
        /// captured value no longer matches must not touch the UI.
        /// </summary>
        long refreshGeneration;
        /// <summary>
        /// Owned by the form once bound to the grids; it is disposed when cleared or when the form
        /// is disposed.
        /// </summary>
        SystemMonitorReadService.Snapshot displayedSnapshot;
        readonly bool previewMode;
        bool leftToRight;
        /// <summary>
        /// Each status is stored as its untranslated key plus an optional count, so
        /// ApplyPresentation can render it again after a language change.
        /// </summary>
        string summaryStatusArabic;
        string auditStatusArabic;
        string inventoryStatusArabic;
        int? summaryStatusCount;
        int? auditStatusCount;
        int? inventoryStatusCount;
        readonly FlowLayoutPanel navigation = new FlowLayoutPanel();
        readonly Panel pageViewport = new Panel();
        readonly AccessibleAntdButton[] navigationButtons = new AccessibleAntdButton[3];
        Panel header;
        Panel footer;
        Label titleLabel;
        Label subtitleLabel;
        Button refreshButton;
        Button closeButton;
        TabControl tabs;
        TabPage alertsPage;
        TabPage auditPage;
        TabPage inventoryPage;
        DataGridView alertsGrid;
        DataGridView auditGrid;
        DataGridView inventoryGrid;
        Label summaryLabel;
        Label auditLabel;
        Label inventoryLabel;

        public SystemMonitorForm() : this(false) { }

        internal SystemMonitorForm(bool previewMode)
            : this(previewMode, ApplicationServices.CreateSystemMonitorReadSession) { }

        internal SystemMonitorForm(bool previewMode, Func<ISystemMonitorReadSession> sessionFactory)
            : this(previewMode, sessionFactory, ApplicationServices.CaptureRuntimeConnectionContext) { }

        /// <summary>
        /// Both factories are required; previewMode suppresses every database read, the timer and
        /// the change subscriptions.
        /// </summary>
        internal SystemMonitorForm(bool previewMode, Func<ISystemMonitorReadSession> sessionFactory, Func<Func<bool>> profileContextFactory)
        {
            this.previewMode = previewMode;
            this.profileContextFactory = profileContextFactory ?? throw new ArgumentNullException(nameof(profileContextFactory));
            this.sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
            leftToRight = UiDirection.IsLeftToRight;
            InitializeComponent();
            UiTheme.Apply(this);
            if (previewMode)
            {
                UiTheme.RemoveStatusStrip(this);
            }
            Text = "مراقبة النظام";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 540);
            Size = new Size(1080, 680);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            BackColor = UiTheme.Background;
            Font = AppFonts.Create(10F);
            UiDirection.Apply(this);
            ConfigureGrid(alertsGrid);
            ConfigureGrid(auditGrid);
            ConfigureGrid(inventoryGrid);
            ConfigureStatusLabel(summaryLabel);
            ConfigureStatusLabel(auditLabel);
            ConfigureStatusLabel(inventoryLabel);
            InstallDataCard(alertsPage, alertsGrid, summaryLabel, "monitorAlertsCard");
            InstallDataCard(auditPage, auditGrid, auditLabel, "monitorAuditCard");
            InstallDataCard(inventoryPage, inventoryGrid, inventoryLabel, "monitorInventoryCard");
            BuildNavigation();
            refreshButton.AccessibleName = "تحديث بيانات مراقبة النظام";
            closeButton.AccessibleName = "إغلاق مراقبة النظام";
            tabs.AccessibleName = "تبويبات مراقبة النظام";
            tabs.AccessibleDescription = "تنبيهات المخزون وسجل التدقيق وحركات المخزون.";
            refreshButton.Click += (sender, args) => RefreshData();
            closeButton.Click += (sender, args) => Close();
            BuildFooter();
            ScreenChrome.Apply(this, header, titleLabel, subtitleLabel, 0, true, AppIcon.Dashboard);
            // Sets the final text for the current direction, so the Arabic strings set above are
            // what right-to-left mode shows.
            ApplyPresentation(leftToRight);
            if (!previewMode)
            {
                // The timer starts before the first refresh; its checks return early until a
                // snapshot and session exist.
                Load += (sender, args) => { contextWatch.Start(); RefreshData(); };
                // The context check runs first because it is synchronous; the access check awaits
                // the session and may then invalidate.
                contextWatch.Tick += async (sender, args) => { CheckReadContext(); await CheckReadAccessAsync(); };
                Activated += (sender, args) => CheckReadContext();
                // Unsubscribed in Dispose, because an event reached through the type would
                // otherwise keep this form referenced.
                PermissionService.CachedOverridesCleared += OnPermissionContextCleared;
                UiSessionSubscription.Attach(this, () => { InvalidateRead(); SetReadStatus(leftToRight ? "Session changed. Refresh to load current data." : "تغيرت الجلسة. حدّث لتحميل البيانات الحالية."); });
            }
            else
            {
                SetSummary("معاينة مراقبة النظام دون اتصال بقاعدة البيانات.");
                SetAudit("لا تُقرأ سجلات التدقيق في المعاينة.");
                SetInventory("لا تُقرأ حركات المخزون في المعاينة.");
            }
        }

        /// <summary>
        /// Can be raised off the UI thread, so it re-posts itself through BeginInvoke before
        /// touching controls.
        /// </summary>
        private void OnPermissionContextCleared(object sender, EventArgs args)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) { return; }
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)(() => OnPermissionContextCleared(sender, args))); }
                catch (InvalidOperationException) when (IsDisposed || Disposing || !IsHandleCreated) { }
                return;
            }
            InvalidateRead();
            SetReadStatus(leftToRight ? "Permissions changed. Refresh current data." : "تغيرت الصلاحيات. حدّث البيانات الحالية.");
        }

        /// <summary>
        /// Called on every timer tick and on activation; the captured delegate returns false when
        /// the connection changed.
        /// </summary>
        internal void CheckReadContext()
        {
            if (previewMode || IsDisposed || Disposing || profileContext is null) { return; }
            bool retained;
            try { retained = profileContext(); }
            catch { retained = false; }
            if (!retained)
            {
                InvalidateRead();
                SetReadStatus(leftToRight ? "Connection changed. Refresh current data." : "تغير الاتصال. حدّث البيانات الحالية.");
            }
        }

        /// <summary>
        /// Runs only with data on screen, a live session and no other check in flight; it asks the
        /// session to confirm access within two seconds.
        /// </summary>
        internal async Task CheckReadAccessAsync()
        {
            if (previewMode || IsDisposed || Disposing || displayedSnapshot is null || readSession is null || accessWatchCancellation is not null)
            {
                return;
            }
            // Captured so the outcome is applied only if no refresh or invalidation happened while
            // awaiting.
            long generation = refreshGeneration;
            var session = readSession;
            var cancellation = new CancellationTokenSource();
            cancellation.CancelAfter(TimeSpan.FromSeconds(2));
            accessWatchCancellation = cancellation;
            try { await session.EnsureAccessAsync(cancellation.Token); }
            catch (Exception)
            {
                if (!IsDisposed && !Disposing && generation == refreshGeneration && ReferenceEquals(session, readSession))
                {
                    InvalidateRead();
                    SetReadStatus(leftToRight ? "Access could not be verified. Refresh after checking permissions and connection." : "تعذر التحقق من الصلاحية. حدّث بعد مراجعة الصلاحيات والاتصال.");
                }
            }
            finally
            {
                // InvalidateRead or a new refresh may already have replaced the field; only this
                // call's own source is cleared.
                if (ReferenceEquals(accessWatchCancellation, cancellation)) { accessWatchCancellation = null; }
                cancellation.Dispose();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Invalidating on close cancels pending work and disposes the snapshot before the form
            // is torn down.
            InvalidateRead();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                accessWatchCancellation?.Cancel();
                accessWatchCancellation = null;
                readSession = null;
                contextWatch.Stop();
                contextWatch.Dispose();
                PermissionService.CachedOverridesCleared -= OnPermissionContextCleared;
                // Moving the generation on makes any pending load or access check skip its UI
                // updates after disposal.
                refreshGeneration++;
                refreshCancellation?.Cancel();
                refreshCancellation = null;
                displayedSnapshot?.Dispose();
                displayedSnapshot = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Right-to-left mode shows the Arabic key as it is; left-to-right mode looks up its
        /// translation.
        /// </summary>
        string Present(string arabicText) => leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;

        /// <summary>
        /// Re-applies direction and every visible string, then re-formats the stored statuses from
        /// their keys and counts.
        /// </summary>
        internal void ApplyPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            UiDirection.Apply(this, leftToRight);
            tabs.RightToLeftLayout = !leftToRight;
            Text = titleLabel.Text = Present("مراقبة النظام");
            subtitleLabel.Text = Present("تنبيهات المخزون وسجل التدقيق وحركات المخزون");
            alertsPage.Text = Present("تنبيهات المخزون");
            auditPage.Text = Present("سجل التدقيق");
            inventoryPage.Text = Present("حركات المخزون");
            refreshButton.Text = Present("تحديث");
            closeButton.Text = Present("إغلاق");
            refreshButton.AccessibleName = Present("تحديث بيانات مراقبة النظام");
            closeButton.AccessibleName = Present("إغلاق مراقبة النظام");
            tabs.AccessibleName = Present("تبويبات مراقبة النظام");
            tabs.AccessibleDescription = subtitleLabel.Text;
            UiTheme.ApplyStatusStripPresentation(this, leftToRight);
            LayoutHeaderText();
            LayoutFooterActions();
            LayoutNavigation();
            LocalizeAlertsGrid();
            LocalizeAuditGrid();
            LocalizeInventoryGrid();
            if (summaryStatusArabic != null) { summaryLabel.Text = FormatStatus(summaryStatusArabic, summaryStatusCount); }
            if (auditStatusArabic != null) { auditLabel.Text = FormatStatus(auditStatusArabic, auditStatusCount); }
            if (inventoryStatusArabic != null) { inventoryLabel.Text = FormatStatus(inventoryStatusArabic, inventoryStatusCount); }
        }

        /// <summary>
        /// The key is translated before formatting, so a translated string must keep the {0} slot;
        /// with count 5 the placeholder becomes 5, and with no count the text is used as is.
        /// </summary>
        string FormatStatus(string key, int? count)
        {
            return count is { } value ? string.Format(Present(key), value) : Present(key);
        }

        void SetSummary(string key, int? count = null)
        {
            summaryStatusArabic = key;
            summaryStatusCount = count;
            summaryLabel.Text = FormatStatus(key, count);
        }

        void SetAudit(string key, int? count = null)
        {
            auditStatusArabic = key;
            auditStatusCount = count;
            auditLabel.Text = FormatStatus(key, count);
        }

        void SetInventory(string key, int? count = null)
        {
            inventoryStatusArabic = key;
            inventoryStatusCount = count;
            inventoryLabel.Text = FormatStatus(key, count);
        }

        /// <summary>
        /// Marks each tab's status as failed without clearing the grids.
        /// </summary>
        void MarkRefreshFailed()
        {
            SetSummary("تعذر تحديث التنبيهات؛ قد تكون البيانات المعروضة قديمة.");
            SetAudit("تعذر تحديث سجل التدقيق؛ قد تكون البيانات المعروضة قديمة.");
            SetInventory("تعذر تحديث حركات المخزون؛ قد تكون البيانات المعروضة قديمة.");
        }

        /// <summary>
        /// Moves the TabControl into a viewport that hides its headers, and puts a wrapping row of
        /// buttons above it as the tab strip.
        /// </summary>
        void BuildNavigation()
        {
            var workspace = new Panel { Name = "monitorWorkspace", Dock = DockStyle.Fill, TabIndex = 1 };
            navigation.Name = "monitorNavigation";
            navigation.Dock = DockStyle.Top;
            navigation.TabIndex = 0;
            navigation.WrapContents = true;
            pageViewport.Name = "monitorPageViewport";
            pageViewport.Dock = DockStyle.Fill;
            pageViewport.TabIndex = 1;
            // The TabControl is re-parented, so it must leave the form's collection before joining
            // the viewport.
            Controls.Remove(tabs);
            tabs.Dock = DockStyle.None;
            tabs.TabStop = false;
            pageViewport.Controls.Add(tabs);
            workspace.Controls.Add(pageViewport);
            // Docking handles the last-added control first, so navigation takes the top strip
            // before the viewport fills the rest.
            workspace.Controls.Add(navigation);
            Controls.Add(workspace);
            // Index 0 makes the workspace dock last, so it fills the space that header and footer
            // leave.
            Controls.SetChildIndex(workspace, 0);
            for (int i = 0; i < navigationButtons.Length; i++)
            {
                // A per-iteration copy keeps each click handler tied to its own index instead of
                // the loop's final value.
                int target = i;
                navigationButtons[i] = new AccessibleAntdButton
                {
                    Name = "monitorPageTab" + i,
                    TabIndex = i,
                    AccessibleRole = AccessibleRole.PageTab,
                    Font = AppFonts.Create(10.5F, FontStyle.Bold),
                    BorderWidth = 1,
                    Cursor = Cursors.Hand,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                navigationButtons[i].Click += (sender, args) => tabs.SelectedIndex = target;
                navigation.Controls.Add(navigationButtons[i]);
            }
            tabs.SelectedIndexChanged += (sender, args) => LayoutNavigation();
            workspace.Resize += (sender, args) => LayoutNavigation();
            pageViewport.Resize += (sender, args) => LayoutPageViewport();
            LayoutNavigation();
        }

        /// <summary>
        /// Restyles the buttons from the current tab texts and selection, then sizes the strip and
        /// the viewport.
        /// </summary>
        void LayoutNavigation()
        {
            // Layout events can fire before the buttons are created; with no buttons there is
            // nothing to lay out.
            if (navigationButtons[0] is null) { return; }
            // Scales 8 and 44 logical pixels by DPI; at 144 DPI edge is 12, height is 66, and each
            // button gets its text width plus 48.
            int edge = (int)Math.Round(8f * ControlDpi.Of(this) / 96f);
            int height = (int)Math.Round(44f * ControlDpi.Of(this) / 96f);
            navigation.SuspendLayout();
            navigation.RightToLeft = RightToLeft.No;
            navigation.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            navigation.Padding = new Padding(edge * 2, edge / 2, edge * 2, edge / 2);
            navigation.BackColor = UiTheme.Background;
            navigation.AccessibleName = tabs.AccessibleName;
            for (int i = 0; i < navigationButtons.Length; i++)
            {
                var button = navigationButtons[i];
                bool current = tabs.SelectedIndex == i;
                button.Text = tabs.TabPages[i].Text;
                button.AccessibleName = button.Text;
                button.AccessibleDescription = current ? (leftToRight ? "Current tab" : "التبويب الحالي") : "";
                button.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
                button.Width = TextRenderer.MeasureText(button.Text, button.Font).Width + edge * 4;
                button.Height = height;
                button.Margin = new Padding(edge / 2);
                button.Radius = DesktopDesignTokens.ActionRadius(height);
                button.DefaultBack = current ? UiTheme.Selection : UiTheme.Surface;
                button.BackColor = button.DefaultBack.Value;
                button.ForeColor = UiTheme.Text;
                button.DefaultBorderColor = current ? UiTheme.Primary : UiTheme.Border;
                button.BackHover = UiTheme.Selection;
                button.ForeHover = UiTheme.Text;
            }
            navigation.ResumeLayout(true);
            // Height is taken from the wrapped preferred size at the current width, so the strip
            // grows when buttons wrap onto more rows.
            navigation.Height = navigation.GetPreferredSize(new Size(navigation.ClientSize.Width, 0)).Height;
            LayoutPageViewport();
        }

        /// <summary>
        /// Enlarges the TabControl past the viewport and shifts it so only the page area is visible
        /// and the headers are clipped off.
        /// </summary>
        void LayoutPageViewport()
        {
            // A zero-sized viewport (minimised or not yet laid out) would give meaningless bounds,
            // so nothing is done.
            if (pageViewport.ClientSize.Width < 1 || pageViewport.ClientSize.Height < 1) { return; }
            pageViewport.RightToLeft = RightToLeft.No;
            tabs.SetBounds(0, 0, pageViewport.ClientSize.Width, pageViewport.ClientSize.Height);
            var headerRect = tabs.DisplayRectangle;
            // For example, in an 800x500 viewport with a display rectangle at (4,33) whose bottom
            // is 496, extraHeight is 4 and the tabs get bounds (-4,-33,808,537), so the page area
            // lines up exactly with the viewport.
            int extraHeight = tabs.ClientSize.Height - headerRect.Bottom;
            tabs.SetBounds(-headerRect.Left, -headerRect.Top,
                pageViewport.ClientSize.Width + headerRect.Left * 2,
                pageViewport.ClientSize.Height + headerRect.Top + extraHeight);
        }

        /// <summary>
        /// Ctrl+Tab and Ctrl+Shift+Tab cycle pages, because the hidden headers can no longer take
        /// that key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Tab | Keys.Control) || keyData == (Keys.Tab | Keys.Shift | Keys.Control))
            {
                int direction = (keyData & Keys.Shift) != 0 ? -1 : 1;
                // Adding TabCount keeps the modulus non-negative: from index 0 backwards gives
                // (0-1+3)%3 = 2.
                tabs.SelectedIndex = (tabs.SelectedIndex + direction + tabs.TabCount) % tabs.TabCount;
                // Focus goes to the matching button, since the TabControl itself is not a tab
                // stop.
                navigationButtons[tabs.SelectedIndex].Focus();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Moves the grid and its status label out of the page into a themed card with DPI-scaled
        /// padding.
        /// </summary>
        static void InstallDataCard(TabPage page, DataGridView grid, Label status, string name)
        {
            page.Padding = new Padding((int)Math.Round(4f * ControlDpi.Of(page) / 96f));
            var card = DesktopComponents.Card(name);
            card.Dock = DockStyle.Fill;
            int cardPadding = (int)Math.Round(12f * ControlDpi.Of(page) / 96f);
            card.Padding = new Padding(cardPadding);
            page.Controls.Remove(grid);
            page.Controls.Remove(status);
            card.Controls.Add(grid);
            // The status is added after the grid, so its top docking is handled first and the grid
            // fills what remains.
            card.Controls.Add(status);
            page.Controls.Add(card);
            AntdThemeAdapter.Apply(card);

            // Sizes the label to its word-wrapped text; with an 800-pixel card, 24 of card padding
            // and 16 of label padding, the text wraps at 760 pixels.
            Action layoutStatus = () =>
            {
                int width = Math.Max(1, card.ClientSize.Width - card.Padding.Horizontal - status.Padding.Horizontal);
                status.Height = TextRenderer.MeasureText(
                    status.Text,
                    status.Font,
                    new Size(width, int.MaxValue),
                    TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + status.Padding.Vertical;
                status.AccessibleName = status.Text;
            };
            // Re-measured on resize and on text change, because either can change the number of
            // wrapped lines.
            card.Resize += (sender, args) => layoutStatus();
            status.TextChanged += (sender, args) => layoutStatus();
            layoutStatus();
        }

        void BuildFooter()
        {
            // Moving the shared status strip to the last index puts it at the back of the z-order,
            // so docking handles it before the footer.
            var fixedStrip = Controls["__UiStatusStrip"];
            if (fixedStrip is not null) { Controls.SetChildIndex(fixedStrip, Controls.Count - 1); }
            footer.BackColor = UiTheme.Background;
            header.BackColor = ScreenChrome.HeaderBackground;
            titleLabel.BackColor = ScreenChrome.HeaderBackground;
            titleLabel.ForeColor = UiTheme.Text;
            subtitleLabel.BackColor = UiTheme.Background;
            subtitleLabel.ForeColor = UiTheme.MutedText;
            UiDirection.Apply(footer);
            footer.Resize += (sender, args) => LayoutFooterActions();
            LayoutFooterActions();
        }

        /// <summary>
        /// Places refresh then close 24 pixels from the leading edge with 12 between; in a
        /// 1080-wide right-to-left footer, refresh (136) sits at 920 and close (118) at 790.
        /// </summary>
        void LayoutFooterActions()
        {
            int x = leftToRight ? 24 : footer.ClientSize.Width - 24 - refreshButton.Width;
            refreshButton.SetBounds(x, 10, refreshButton.Width, 44);
            x += leftToRight ? refreshButton.Width + 12 : -closeButton.Width - 12;
            closeButton.SetBounds(x, 10, closeButton.Width, 44);
            DesktopComponents.StyleOutlinedFooterAction(refreshButton);
            DesktopComponents.StyleOutlinedFooterAction(closeButton);
        }

        void LayoutHeaderText()
        {
            ScreenChrome.Relayout(header);
        }

        /// <summary>
        /// Makes each grid read-only, full-row-select and filled into its card; headers are named
        /// later, once columns exist.
        /// </summary>
        static void ConfigureGrid(DataGridView grid)
        {
            grid.Tag = UiTheme.PreserveLocalizedGridDirection;
            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات للمراجعة حالياً");
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.ReadOnly = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BackgroundColor = UiTheme.Surface;
            grid.BorderStyle = BorderStyle.None;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.SurfaceVariant;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = UiTheme.Text;
            grid.ColumnHeadersDefaultCellStyle.Font = AppFonts.Create(10F, FontStyle.Bold);
            grid.DefaultCellStyle.SelectionBackColor = UiTheme.Selection;
            grid.DefaultCellStyle.SelectionForeColor = UiTheme.Text;
            grid.AlternatingRowsDefaultCellStyle.BackColor = UiTheme.AlternateRow;
        }

        static void ConfigureStatusLabel(Label label)
        {
            label.Font = AppFonts.Create(10.5F, FontStyle.Bold);
            label.ForeColor = UiTheme.Text;
            label.BackColor = Color.Transparent;
            label.Padding = new Padding(8, 4, 8, 4);
            label.TextAlign = ContentAlignment.MiddleRight;
        }

        /// <summary>
        /// The grids are unbound before the snapshot is disposed, so none stays bound to its
        /// disposed tables.
        /// </summary>
        void ClearRows()
        {
            alertsGrid.DataSource = null;
            auditGrid.DataSource = null;
            inventoryGrid.DataSource = null;
            displayedSnapshot?.Dispose();
            displayedSnapshot = null;
        }

        void SetReadStatus(string message)
        {
            SetSummary(message);
            SetAudit(message);
            SetInventory(message);
        }

        /// <summary>
        /// Drops the session and the context check, cancels any load or access check, and
        /// re-enables refresh right away; a pending load then sees a newer generation and leaves
        /// the UI alone.
        /// </summary>
        void InvalidateRead()
        {
            profileContext = null;
            readSession = null;
            accessWatchCancellation?.Cancel();
            accessWatchCancellation = null;
            refreshGeneration++;
            refreshCancellation?.Cancel();
            refreshCancellation = null;
            isRefreshing = false;
            ClearRows();
            refreshButton.Enabled = true;
            UseWaitCursor = false;
        }

        /// <summary>
        /// Event handlers need a void method; awaiting keeps the continuation on the UI thread.
        /// </summary>
        async void RefreshData() { await RefreshDataAsync(); }

        internal async Task RefreshDataAsync()
        {
            if (previewMode)
            {
                SetSummary("المعاينة للعرض فقط؛ لم تُقرأ بيانات من قاعدة البيانات.");
                return;
            }
            // Only one load runs at a time; a click during a load is ignored until InvalidateRead
            // or completion clears isRefreshing.
            if (isRefreshing || IsDisposed || Disposing) { return; }
            // Claiming a new generation makes any earlier load or access check stale.
            long generation = ++refreshGeneration;
            accessWatchCancellation?.Cancel();
            accessWatchCancellation = null;
            readSession = null;
            var cancellation = new CancellationTokenSource();
            refreshCancellation = cancellation;
            isRefreshing = true;
            ClearRows();
            SetReadStatus(leftToRight ? "Loading current data..." : "جارٍ تحميل البيانات الحالية...");
            refreshButton.Enabled = false;
            UseWaitCursor = true;
            SystemMonitorReadService.Snapshot data = null;
            try
            {
                // The context check is captured before the session is created, so the timer
                // compares against the state this read began with.
                profileContext = profileContextFactory();
                var session = sessionFactory();
                readSession = session;
                // The context is checked before loading and again after, so data read across a
                // context change is rejected.
                session.EnsureContext();
                data = await session.LoadAsync(cancellation.Token);
                // A stale or disposed result is dropped here; finally disposes it because it never
                // reached displayedSnapshot.
                if (IsDisposed || Disposing || generation != refreshGeneration) { return; }
                // Completion is not authority. Keep cancellation effective until
                // and through the snapshot's final authorization revalidation.
                cancellation.Token.ThrowIfCancellationRequested();
                session.EnsureContext();
                // A snapshot missing any table goes to the general catch and shows the load error.
                if (data is null || data.Alerts is null || data.Audit is null || data.Movements is null)
                {
                    throw new InvalidOperationException("Incomplete monitor snapshot.");
                }
                // Columns are generated on binding, so localisation must follow it.
                alertsGrid.DataSource = data.Alerts;
                auditGrid.DataSource = data.Audit;
                inventoryGrid.DataSource = data.Movements;
                LocalizeAlertsGrid();
                LocalizeAuditGrid();
                LocalizeInventoryGrid();
                // Counts come from row counts; for example 3 alert rows put 3 into the translated
                // alert message.
                if (data.Alerts.Rows.Count == 0) { SetSummary("لا توجد تنبيهات مخزون أو انتهاء حالياً."); }
                else { SetSummary("{0} تنبيه يحتاج إلى مراجعة.", data.Alerts.Rows.Count); }
                if (data.Audit.Rows.Count == 0) { SetAudit("لا توجد سجلات تدقيق حتى الآن."); }
                else { SetAudit("عرض آخر {0} سجل تدقيق.", data.Audit.Rows.Count); }
                if (data.Movements.Rows.Count == 0) { SetInventory("لا توجد حركات مخزون مسجلة حتى الآن."); }
                else { SetInventory("عرض آخر {0} حركة مخزون.", data.Movements.Rows.Count); }
                // Ownership moves to the form; nulling the local stops finally from disposing the
                // bound snapshot.
                displayedSnapshot = data;
                data = null;
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed && !Disposing && generation == refreshGeneration)
                {
                    ClearRows();
                    SetReadStatus(leftToRight ? "Read cancelled. Refresh to try again." : "أُلغيت القراءة. حدّث لإعادة المحاولة.");
                }
            }
            catch (UnauthorizedAccessException)
            {
                if (!IsDisposed && !Disposing && generation == refreshGeneration)
                {
                    ClearRows();
                    SetReadStatus(leftToRight ? "Session or permission changed. Refresh after signing in." : "تغيرت الجلسة أو الصلاحية. حدّث بعد تسجيل الدخول.");
                }
            }
            catch (Exception)
            {
                if (!IsDisposed && !Disposing && generation == refreshGeneration)
                {
                    ClearRows();
                    SetReadStatus(leftToRight ? "Unable to load data. Check the connection and refresh." : "تعذر تحميل البيانات. تحقق من الاتصال ثم حدّث.");
                }
            }
            finally
            {
                data?.Dispose();
                cancellation.Dispose();
                // Only the current generation resets refresh state; after InvalidateRead or a
                // newer refresh, that state belongs to someone else.
                if (generation == refreshGeneration && !IsDisposed && !Disposing)
                {
                    refreshCancellation = null;
                    isRefreshing = false;
                    refreshButton.Enabled = true;
                    UseWaitCursor = false;
                }
            }
        }

        /// <summary>
        /// Columns exist only after binding, so each header is renamed only if present; it runs
        /// after binding and after each direction change.
        /// </summary>
        void LocalizeAlertsGrid()
        {
            alertsGrid.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            if (alertsGrid.Columns.Contains("Type")) { alertsGrid.Columns["Type"].HeaderText = Present("النوع"); }
            if (alertsGrid.Columns.Contains("Medicine")) { alertsGrid.Columns["Medicine"].HeaderText = Present("الصنف"); }
            if (alertsGrid.Columns.Contains("Quantity")) { alertsGrid.Columns["Quantity"].HeaderText = Present("الكمية"); }
            if (alertsGrid.Columns.Contains("Expiry")) { alertsGrid.Columns["Expiry"].HeaderText = Present("تاريخ الانتهاء"); alertsGrid.Columns["Expiry"].DefaultCellStyle.Format = "yyyy-MM-dd"; }
            if (alertsGrid.Columns.Contains("Company")) { alertsGrid.Columns["Company"].HeaderText = Present("الشركة"); }
            if (alertsGrid.Columns.Contains("Message")) { alertsGrid.Columns["Message"].HeaderText = Present("التنبيه"); }
        }

        void LocalizeAuditGrid()
        {
            auditGrid.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            if (auditGrid.Columns.Contains("Time")) { auditGrid.Columns["Time"].HeaderText = Present("الوقت"); auditGrid.Columns["Time"].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm"; }
            if (auditGrid.Columns.Contains("User")) { auditGrid.Columns["User"].HeaderText = Present("المستخدم"); }
            if (auditGrid.Columns.Contains("Role")) { auditGrid.Columns["Role"].HeaderText = Present("الصلاحية"); }
            if (auditGrid.Columns.Contains("Action")) { auditGrid.Columns["Action"].HeaderText = Present("الإجراء"); }
            if (auditGrid.Columns.Contains("Module")) { auditGrid.Columns["Module"].HeaderText = Present("الوحدة"); }
            if (auditGrid.Columns.Contains("Details")) { auditGrid.Columns["Details"].HeaderText = Present("التفاصيل"); }
        }

        /// <summary>
        /// Times show to the minute; the other columns only get translated headers.
        /// </summary>
        void LocalizeInventoryGrid()
        {
            inventoryGrid.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            if (inventoryGrid.Columns.Contains("Time")) { inventoryGrid.Columns["Time"].HeaderText = Present("الوقت"); inventoryGrid.Columns["Time"].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm"; }
            if (inventoryGrid.Columns.Contains("Medicine")) { inventoryGrid.Columns["Medicine"].HeaderText = Present("الصنف"); }
            if (inventoryGrid.Columns.Contains("Direction")) { inventoryGrid.Columns["Direction"].HeaderText = Present("الاتجاه"); }
            if (inventoryGrid.Columns.Contains("Delta")) { inventoryGrid.Columns["Delta"].HeaderText = Present("التغير"); }
            if (inventoryGrid.Columns.Contains("Before")) { inventoryGrid.Columns["Before"].HeaderText = Present("قبل"); }
            if (inventoryGrid.Columns.Contains("After")) { inventoryGrid.Columns["After"].HeaderText = Present("بعد"); }
            if (inventoryGrid.Columns.Contains("Source")) { inventoryGrid.Columns["Source"].HeaderText = Present("المصدر"); }
            if (inventoryGrid.Columns.Contains("SourceId")) { inventoryGrid.Columns["SourceId"].HeaderText = Present("رقم المصدر"); }
            if (inventoryGrid.Columns.Contains("UnitCost")) { inventoryGrid.Columns["UnitCost"].HeaderText = Present("تكلفة الوحدة"); }
            if (inventoryGrid.Columns.Contains("UnitPrice")) { inventoryGrid.Columns["UnitPrice"].HeaderText = Present("سعر الوحدة"); }
            if (inventoryGrid.Columns.Contains("User")) { inventoryGrid.Columns["User"].HeaderText = Present("المستخدم"); }
            if (inventoryGrid.Columns.Contains("Notes")) { inventoryGrid.Columns["Notes"].HeaderText = Present("ملاحظات"); }
        }

        /// <summary>
        /// Builds the controls in a fixed right-to-left layout; the constructor then re-themes,
        /// reparents and lays them out again.
        /// </summary>
        private void InitializeComponent()
        {
            header = new Panel();
            footer = new Panel();
            titleLabel = new Label();
            subtitleLabel = new Label();
            refreshButton = DesktopComponents.Action("refreshButton", "تحديث", AppIcon.Refresh);
            closeButton = DesktopComponents.Action("closeButton", "إغلاق", AppIcon.Close);
            tabs = new TabControl();
            alertsPage = new TabPage();
            auditPage = new TabPage();
            inventoryPage = new TabPage();
            alertsGrid = new DataGridView();
            auditGrid = new DataGridView();
            inventoryGrid = new DataGridView();
            summaryLabel = new Label();
            auditLabel = new Label();
            inventoryLabel = new Label();
            header.SuspendLayout();
            footer.SuspendLayout();
            tabs.SuspendLayout();
            alertsPage.SuspendLayout();
            auditPage.SuspendLayout();
            inventoryPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)alertsGrid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)auditGrid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)inventoryGrid).BeginInit();
            SuspendLayout();
            header.BackColor = UiTheme.Background;
            header.Controls.Add(subtitleLabel);
            header.Controls.Add(titleLabel);
            header.Dock = DockStyle.Top;
            header.Location = new Point(0, 0);
            header.Name = "header";
            header.Size = new Size(1080, 86);
            header.TabIndex = 0;
            footer.BackColor = UiTheme.Background;
            footer.Controls.Add(refreshButton);
            footer.Controls.Add(closeButton);
            footer.Dock = DockStyle.Bottom;
            footer.Height = 64;
            footer.Name = "systemMonitorFooter";
            footer.TabIndex = 2;
            titleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            titleLabel.Font = AppFonts.Create(20F, FontStyle.Bold);
            titleLabel.ForeColor = UiTheme.Text;
            titleLabel.Location = new Point(24, 14);
            titleLabel.Name = "titleLabel";
            titleLabel.RightToLeft = RightToLeft.Yes;
            titleLabel.Size = new Size(760, 34);
            titleLabel.TabIndex = 0;
            titleLabel.Text = "مراقبة النظام";
            titleLabel.TextAlign = ContentAlignment.MiddleRight;
            subtitleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            subtitleLabel.Font = AppFonts.Create(10.5F);
            subtitleLabel.ForeColor = UiTheme.MutedText;
            subtitleLabel.Location = new Point(24, 52);
            subtitleLabel.Name = "subtitleLabel";
            subtitleLabel.RightToLeft = RightToLeft.Yes;
            subtitleLabel.Size = new Size(760, 22);
            subtitleLabel.TabIndex = 1;
            subtitleLabel.Text = "تنبيهات المخزون وسجل التدقيق وحركات المخزون";
            subtitleLabel.TextAlign = ContentAlignment.MiddleRight;
            refreshButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            refreshButton.Cursor = Cursors.Hand;
            refreshButton.Font = AppFonts.Create(10F, FontStyle.Bold);
            refreshButton.Location = new Point(790, 24);
            refreshButton.Name = "refreshButton";
            refreshButton.Size = new Size(136, 44);
            refreshButton.TabIndex = 2;
            refreshButton.Text = "تحديث";
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            closeButton.Cursor = Cursors.Hand;
            closeButton.Font = AppFonts.Create(10F, FontStyle.Bold);
            closeButton.Location = new Point(920, 24);
            closeButton.Name = "closeButton";
            closeButton.Size = new Size(118, 44);
            closeButton.TabIndex = 3;
            closeButton.Text = "إغلاق";
            tabs.Controls.Add(alertsPage);
            tabs.Controls.Add(auditPage);
            tabs.Controls.Add(inventoryPage);
            tabs.Dock = DockStyle.Fill;
            tabs.Location = new Point(0, 86);
            tabs.Name = "tabs";
            tabs.Padding = new Point(18, 8);
            tabs.RightToLeft = RightToLeft.Yes;
            tabs.RightToLeftLayout = true;
            tabs.SelectedIndex = 0;
            tabs.Size = new Size(1080, 594);
            tabs.TabIndex = 1;
            alertsPage.BackColor = Color.White;
            alertsPage.Controls.Add(alertsGrid);
            alertsPage.Controls.Add(summaryLabel);
            alertsPage.Location = new Point(4, 33);
            alertsPage.Name = "alertsPage";
            alertsPage.Padding = new Padding(12);
            alertsPage.Size = new Size(1072, 557);
            alertsPage.TabIndex = 0;
            alertsPage.Text = "تنبيهات المخزون";
            auditPage.BackColor = Color.White;
            auditPage.Controls.Add(auditGrid);
            auditPage.Controls.Add(auditLabel);
            auditPage.Location = new Point(4, 33);
            auditPage.Name = "auditPage";
            auditPage.Padding = new Padding(12);
            auditPage.Size = new Size(1072, 557);
            auditPage.TabIndex = 1;
            auditPage.Text = "سجل التدقيق";
            inventoryPage.BackColor = Color.White;
            inventoryPage.Controls.Add(inventoryGrid);
            inventoryPage.Controls.Add(inventoryLabel);
            inventoryPage.Location = new Point(4, 33);
            inventoryPage.Name = "inventoryPage";
            inventoryPage.Padding = new Padding(12);
            inventoryPage.Size = new Size(1072, 557);
            inventoryPage.TabIndex = 2;
            inventoryPage.Text = "حركات المخزون";
            alertsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            alertsGrid.Dock = DockStyle.Fill;
            alertsGrid.Location = new Point(12, 60);
            alertsGrid.Name = "alertsGrid";
            alertsGrid.Size = new Size(1048, 485);
            alertsGrid.TabIndex = 1;
            auditGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            auditGrid.Dock = DockStyle.Fill;
            auditGrid.Location = new Point(12, 60);
            auditGrid.Name = "auditGrid";
            auditGrid.Size = new Size(1048, 485);
            auditGrid.TabIndex = 1;
            inventoryGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            inventoryGrid.Dock = DockStyle.Fill;
            inventoryGrid.Location = new Point(12, 60);
            inventoryGrid.Name = "inventoryGrid";
            inventoryGrid.Size = new Size(1048, 485);
            inventoryGrid.TabIndex = 1;
            summaryLabel.Dock = DockStyle.Top;
            summaryLabel.Location = new Point(12, 12);
            summaryLabel.Name = "summaryLabel";
            summaryLabel.Padding = new Padding(14, 12, 14, 6);
            summaryLabel.Size = new Size(1048, 48);
            summaryLabel.TabIndex = 0;
            auditLabel.Dock = DockStyle.Top;
            auditLabel.Location = new Point(12, 12);
            auditLabel.Name = "auditLabel";
            auditLabel.Padding = new Padding(14, 12, 14, 6);
            auditLabel.Size = new Size(1048, 48);
            auditLabel.TabIndex = 0;
            inventoryLabel.Dock = DockStyle.Top;
            inventoryLabel.Location = new Point(12, 12);
            inventoryLabel.Name = "inventoryLabel";
            inventoryLabel.Padding = new Padding(14, 12, 14, 6);
            inventoryLabel.Size = new Size(1048, 48);
            inventoryLabel.TabIndex = 0;
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(245, 247, 246);
            ClientSize = new Size(1080, 680);
            Controls.Add(tabs);
            Controls.Add(footer);
            Controls.Add(header);
            MinimumSize = new Size(760, 540);
            Name = "SystemMonitorForm";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = "مراقبة النظام";
            header.ResumeLayout(false);
            footer.ResumeLayout(false);
            tabs.ResumeLayout(false);
            alertsPage.ResumeLayout(false);
            auditPage.ResumeLayout(false);
            inventoryPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)alertsGrid).EndInit();
            ((System.ComponentModel.ISupportInitialize)auditGrid).EndInit();
            ((System.ComponentModel.ISupportInitialize)inventoryGrid).EndInit();
            ResumeLayout(false);
        }
    }
}
