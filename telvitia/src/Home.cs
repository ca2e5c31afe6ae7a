/*
 * The main window of the application. It shows a header toolbar of actions, a grid of module tiles
 * that depend on permissions, a strip of stock-alert counts and a getting-started panel. The
 * constructor builds every part in a fixed order. Sizes start as logical 96-DPI values, and the
 * Layout methods scale them and position the controls again whenever size, direction or
 * preferences change. Alert counts load asynchronously through HomeAlertSessionFactory, and
 * generation counters with cancellation sources make sure a finished load from an older request is
 * dropped. A tile click goes through ExecuteHomeTileCommand, which checks permission and then
 * opens a child form modally while Home is hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    public class Home : Form
    {
        /// <summary>
        /// When set, OpenHomeAlertDetailsAsync passes the details dialog here instead of calling
        /// ShowDialog. The dialog sits inside a using block, so it is disposed as soon as this
        /// delegate returns, and the delegate must finish with it synchronously.
        /// </summary>
        internal Action<Form> HomeAlertDialogPresenter;
        /// <summary>
        /// Owns the token for the summary alert load in flight. A finished load disposes it only if
        /// the field still points to it, because a newer request may already have replaced it.
        /// </summary>
        private CancellationTokenSource homeAlertCancellation;
        private CancellationTokenSource homeDetailCancellation;
        /// <summary>
        /// Incremented on every cancellation or new request. A load records the value when it
        /// starts, and after each await it compares that value with the field; if they differ, the
        /// result is discarded.
        /// </summary>
        private int homeAlertGeneration;
        private int homeDetailGeneration;
        /// <summary>
        /// Holds the details dialog while it is open, so that CancelHomeAlertReads can close it
        /// when the session is invalidated.
        /// </summary>
        private Form activeHomeAlertDialog;
        /// <summary>
        /// Logical height at 96 DPI, always passed through Scale. It is the minimum height
        /// LayoutHomeAlertCards gives the strip, and LayoutHomeTiles uses it to reserve space above
        /// the tiles.
        /// </summary>
        private const int AlertStripHeight = 74;
        /// <summary>
        /// Logical minimum height of the getting-started panel. LayoutHomeHeaderActions also reuses
        /// this value (112) as the minimum width of a header action button.
        /// </summary>
        private const int GettingStartedPanelHeight = 112;
        private FlowLayoutPanel alertStrip;
        private Panel gettingStartedPanel;
        private Label gettingStartedTitle;
        private Label gettingStartedDescription;
        private AntdUI.Button addFirstMedicineButton;
        private AntdUI.Button openFirstPurchaseButton;
        private AntdUI.Button screenModeButton;
        private AntdUI.Button layoutModeButton;
        private AntdUI.Button workspaceButton;
        private AntdUI.Button workspaceToggleButton;
        private HomeSessionHeader sessionLabel;
        private AntdUI.Button monitorButton;
        private AntdUI.Button dailyOperationsButton;
        private Panel homeHeaderToolbar;
        private AntdUI.Button accountingTile;
        private Label accountingLabel;
        private AntdUI.Button inventoryTile;
        private Label inventoryLabel;
        private bool isFullScreen;
        /// <summary>
        /// True while ScreenModeSettings.Apply runs. The form's Resize handler checks it and skips
        /// layout during the mode switch.
        /// </summary>
        private bool isApplyingScreenMode;
        /// <summary>
        /// Reentrancy guard. Setting tile bounds and strip heights raises SizeChanged handlers that
        /// call LayoutHomeTiles again; this flag turns those nested calls into no-ops.
        /// </summary>
        private bool isApplyingHomeLayout;
        private bool isRefreshingGettingStarted;
        private bool presentationLeftToRight;
        /// <summary>
        /// Becomes true once ApplyHomeVisualPolish has built and labelled all tiles.
        /// RestoreHomePresentation and RestoreHomeModuleAppearance do nothing until then.
        /// </summary>
        private bool homeModuleCardsReady;
        private bool solrorioCatalogAvailable;
        /// <summary>
        /// Set only while a tile's OpenAction runs. ShowChild then captures this tile as the
        /// control to refocus when the child closes, even if the user clicked the tile's label.
        /// </summary>
        private Control lastInvokedHomeTile;
        private IContainer components;
        private Panel panel1;
        private Label label2;
        private Label label1;
        private Label label3;
        private AntdUI.Button pictureBox1;
        private Label label4;
        private AntdUI.Button pictureBox2;
        private Label label5;
        private AntdUI.Button pictureBox3;
        private Label label6;
        private AntdUI.Button pictureBox4;
        private AntdUI.Button pictureBox5;
        private AntdUI.Button DashBoard;
        private Label label7;
        private Panel panelContent;
        private AntdUI.Button butSetings;
        private Label label8;
        private AntdUI.Button pictureBox6;
        private Label label9;

        /// <summary>
        /// Increments both generations before cancelling anything, so a load that resumes
        /// concurrently already sees a mismatch. It also nulls the fields before Cancel and
        /// Dispose, which makes the ReferenceEquals checks in the loaders' finally blocks fail, so
        /// a source is not disposed twice.
        /// </summary>
        private void CancelHomeAlertReads()
        {
            homeAlertGeneration++;
            homeDetailGeneration++;
            CancellationTokenSource previousAlertCancellation = homeAlertCancellation;
            homeAlertCancellation = null;
            CancellationTokenSource previousDetailCancellation = homeDetailCancellation;
            homeDetailCancellation = null;
            if (previousAlertCancellation != null)
            {
                previousAlertCancellation.Cancel();
                previousAlertCancellation.Dispose();
            }
            if (previousDetailCancellation != null)
            {
                previousDetailCancellation.Cancel();
                previousDetailCancellation.Dispose();
            }
            // An open details dialog belongs to the read being cancelled, so it is closed along
            // with it.
            if (activeHomeAlertDialog != null && !activeHomeAlertDialog.IsDisposed)
                activeHomeAlertDialog.Close();
        }

        /// <summary>
        /// May be called from a background continuation. When the handle exists and the caller is
        /// off the UI thread, it reposts itself with BeginInvoke and swallows the exceptions
        /// BeginInvoke throws once the form is disposed or has no handle.
        /// </summary>
        private void ClearHomeAlertCards()
        {
            if (IsHandleCreated && InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(ClearHomeAlertCards));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }

            // The array snapshot is needed because disposing a child control removes it from
            // alertStrip.Controls, which would change the collection during the loop.
            foreach (Control control in alertStrip.Controls.Cast<Control>().ToArray())
                control.Dispose();
            alertStrip.Controls.Clear();
            alertStrip.Visible = false;
            // Hiding the strip changes the height LayoutHomeTiles reserves above the tiles, so
            // both layouts run again.
            LayoutHomeAlertCards();
            LayoutHomeTiles();
        }

        /// <summary>
        /// Runs when UiSessionSubscription reports a session change, and from the details dialog's
        /// timer. Cancellation happens unconditionally, but the UI work is skipped once the form is
        /// being disposed.
        /// </summary>
        private void InvalidateHomeAlertReads()
        {
            CancelHomeAlertReads();
            if (!IsDisposed && !Disposing)
            {
                ClearHomeAlertCards();
                UpdateSessionHeader();
            }
        }

        /// <summary>
        /// Replaces the strip contents with a single status label. Tag keeps the untranslated text
        /// so that LayoutHomeAlertCards can run Present again after the direction changes.
        /// </summary>
        private void ShowHomeAlertStatus(string text)
        {
            if (IsHandleCreated && InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(() => ShowHomeAlertStatus(text)));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }

            ClearHomeAlertCards();
            alertStrip.Visible = true;
            alertStrip.Controls.Add(new Label
            {
                Name = "homeAlertStatus",
                Tag = text,
                Text = Present(text),
                AccessibleName = Present(text),
                AutoSize = false,
                Width = 280,
                Height = 44,
                TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight,
                ForeColor = UiTheme.MutedText,
                Font = AppFonts.Create(10f),
                Margin = Padding.Empty
            });
            LayoutHomeAlertCards();
            LayoutHomeTiles();
        }

        /// <summary>
        /// Returns to the UI thread after a background await. It returns false when the form is
        /// disposed or BeginInvoke fails, and callers then abandon their result. It returns true
        /// right away when already on the UI thread or when no handle exists yet.
        /// </summary>
        private async Task<bool> HopToUiAsync()
        {
            if (IsDisposed || Disposing)
                return false;
            if (!IsHandleCreated || !InvokeRequired)
                return true;

            // The TaskCompletionSource completes inside the posted delegate, so awaiting it
            // resumes only after the UI message loop has processed the post.
            var hop = new TaskCompletionSource<bool>();
            try
            {
                BeginInvoke(new Action(() => hop.TrySetResult(true)));
            }
            catch (ObjectDisposedException)
            {
                hop.TrySetResult(false);
            }
            catch (InvalidOperationException)
            {
                hop.TrySetResult(false);
            }
            return await hop.Task;
        }

        /// <summary>
        /// Fire-and-forget wrapper, so that event handlers and void callers can start a refresh.
        /// </summary>
        private async void RefreshAlertStrip()
        {
            await RefreshHomeAlertsAsync();
        }

        /// <summary>
        /// Cancels earlier reads and clears the strip, then loads alert rows for a new generation.
        /// Only after returning to the UI thread, confirming the generation is still current and
        /// re-checking the session and permission does it show one card per alert type that has
        /// rows.
        /// </summary>
        internal async Task RefreshHomeAlertsAsync()
        {
            if (IsDisposed || Disposing || alertStrip == null) return;
            CancelHomeAlertReads();
            ClearHomeAlertCards();
            // The strip is already cleared at this point, so a user without the monitor permission
            // sees no alerts and no loading message.
            if (!PermissionService.CanOpen(AppPermission.SystemMonitor)) return;

            // CancelHomeAlertReads has just incremented homeAlertGeneration, so this snapshot
            // identifies this request alone.
            int generation = homeAlertGeneration;
            var cancellation = new CancellationTokenSource();
            homeAlertCancellation = cancellation;
            ShowHomeAlertStatus("جارٍ تحميل تنبيهات المخزون...");
            try
            {
                HomeOperationalAlertReadSession session = HomeAlertSessionFactory();
                using (DataTable alerts = await session.LoadAsync(cancellation.Token))
                {
                    if (!await HopToUiAsync())
                        return;
                    // Any request started during the await increments the generation; a mismatch
                    // here means a newer load owns the strip.
                    if (IsDisposed || Disposing || generation != homeAlertGeneration)
                        return;
                    session.EnsureContext();
                    // Permission is checked again after the load, because the await gives the
                    // session time to change.
                    if (!PermissionService.CanOpen(AppPermission.SystemMonitor))
                    {
                        ClearHomeAlertCards();
                        return;
                    }

            ClearHomeAlertCards();
            // DataTable.Select counts rows per exact Type value, and rows with other Type values
            // are ignored. For example, 2 Expired rows, 0 Expiring Soon and 5 Low Stock give two
            // cards, red with 2 and primary-coloured with 5.
            int expiredCount = alerts.Select("[Type] = 'Expired'").Length;
            int expiringCount = alerts.Select("[Type] = 'Expiring Soon'").Length;
            int lowStockCount = alerts.Select("[Type] = 'Low Stock'").Length;
            // With no alerts, the strip stays hidden because it was cleared just above.
            if (expiredCount + expiringCount + lowStockCount == 0) return;

            alertStrip.Visible = true;
            alertStrip.Height = AlertStripHeight;
            if (expiredCount > 0) alertStrip.Controls.Add(CreateAlertCard("أصناف منتهية", expiredCount, UiTheme.Danger, "Expired"));
            if (expiringCount > 0) alertStrip.Controls.Add(CreateAlertCard("قرب الانتهاء", expiringCount, UiTheme.Warning, "Expiring Soon"));
            if (lowStockCount > 0) alertStrip.Controls.Add(CreateAlertCard("مخزون منخفض", lowStockCount, UiTheme.Primary, "Low Stock"));
            LayoutHomeAlertCards();
            LayoutHomeTiles();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Failures of a superseded request are ignored, since a newer request reports its
                // own outcome.
                if (!IsDisposed && !Disposing && generation == homeAlertGeneration)
                {
                    AppDiagnostics.Log("HomeAlerts", ex);
                    if (!PermissionService.CanOpen(AppPermission.SystemMonitor))
                        ClearHomeAlertCards();
                    else
                        ShowHomeAlertStatus("تعذر تحميل التنبيهات؛ أعد فتح مراقبة النظام أو حاول مجددًا.");
                }
            }
            finally
            {
                // Disposes the source only if no newer request or cancellation has taken ownership
                // of the field.
                if (ReferenceEquals(homeAlertCancellation, cancellation))
                {
                    homeAlertCancellation = null;
                    cancellation.Dispose();
                }
            }
        }

        /// <summary>
        /// Async void bridge for the alert card click handler.
        /// </summary>
        private async void OpenAlertDetails(string alertType, string title, Color accent)
        {
            await OpenHomeAlertDetailsAsync(alertType, accent);
        }

        /// <summary>
        /// Reloads every alert, keeps only the rows of the requested type, and shows them in a
        /// modal dialog watched by a timer. When the dialog closes, and this request is still the
        /// latest, it refreshes the summary strip.
        /// </summary>
        internal async Task OpenHomeAlertDetailsAsync(string alertType, Color accent)
        {
            if (IsDisposed || Disposing ||
                !PermissionService.CanOpen(AppPermission.SystemMonitor))
                return;
            // Limiting alertType to these three literals also fixes the filter expression built
            // below to one of three known strings.
            if (alertType != "Expired" && alertType != "Expiring Soon" && alertType != "Low Stock")
                return;

            // Only the previous details read is cancelled here; the summary load keeps running.
            // The previous call's finally sees the replaced field and skips its own Dispose.
            CancellationTokenSource previousDetailCancellation = homeDetailCancellation;
            if (previousDetailCancellation != null)
            {
                previousDetailCancellation.Cancel();
                previousDetailCancellation.Dispose();
            }
            int generation = ++homeDetailGeneration;
            var cancellation = new CancellationTokenSource();
            homeDetailCancellation = cancellation;
            try
            {
                Exception loadError = null;
                try
                {
                    HomeOperationalAlertReadSession session = HomeAlertSessionFactory();
                    // Clone copies the schema only, so filtered starts empty and ImportRow copies
                    // in the matching rows with their values.
                    using (DataTable allAlerts = await session.LoadAsync(cancellation.Token))
                    using (DataTable filtered = allAlerts.Clone())
                    {
                        if (!await HopToUiAsync())
                            return;
                        if (IsDisposed || Disposing || generation != homeDetailGeneration)
                            return;
                        session.EnsureContext();
                        if (!PermissionService.CanOpen(AppPermission.SystemMonitor))
                            return;
                        DataRow[] rows = allAlerts.Select("[Type] = '" + alertType + "'");
                        for (int i = 0; i < rows.Length; i++)
                            filtered.ImportRow(rows[i]);

                        // The dialog binds to filtered. The using blocks are nested so the dialog
                        // is disposed before the table it displays.
                        using (Form dialog = CreateAlertDetailsDialog(
                            alertType,
                            filtered,
                            accent,
                            Screen.FromControl(this).WorkingArea.Size))
                        using (var sessionTimer = new System.Windows.Forms.Timer { Interval = 250 })
                        {
                            activeHomeAlertDialog = dialog;
                            try
                            {
                                session.EnsureContext();
                                sessionTimer.Tick += (sender, args) =>
                                {
                                    if (dialog.IsDisposed || !dialog.Visible)
                                        return;
                                    try
                                    {
                                        session.EnsureContext();
                                        if (!PermissionService.CanOpen(AppPermission.SystemMonitor))
                                            InvalidateHomeAlertReads();
                                    }
                                    catch (InvalidOperationException)
                                    {
                                        InvalidateHomeAlertReads();
                                    }
                                };
                                sessionTimer.Start();
                                ScreenModeSettings.ApplyOpeningPreference(dialog, this);
                                if (HomeAlertDialogPresenter != null)
                                    HomeAlertDialogPresenter(dialog);
                                else
                                    dialog.ShowDialog(this);
                            }
                            finally { if (ReferenceEquals(activeHomeAlertDialog, dialog)) activeHomeAlertDialog = null; }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // The error is kept and reported after the using blocks have disposed the
                    // tables, dialog and timer, and after a hop back to the UI thread.
                    loadError = ex;
                }

                if (loadError != null)
                {
                    if (!await HopToUiAsync())
                        return;
                    if (!IsDisposed && !Disposing && generation == homeDetailGeneration &&
                        PermissionService.CanOpen(AppPermission.SystemMonitor))
                        UiTheme.ShowOperationIssue(this, "عرض تفاصيل التنبيه", loadError, presentationLeftToRight);
                }
            }
            finally
            {
                if (ReferenceEquals(homeDetailCancellation, cancellation))
                {
                    homeDetailCancellation = null;
                    cancellation.Dispose();
                }
            }
            // Counts may have changed while the dialog was open, so the summary reloads. It is
            // skipped when a newer details request took over, because that request refreshes when
            // it finishes.
            if (!IsDisposed && !Disposing && generation == homeDetailGeneration)
                await RefreshHomeAlertsAsync();
        }

        /// <summary>
        /// Replaceable factory for the read session; each load and each details request creates a
        /// fresh session from it.
        /// </summary>
        internal Func<HomeOperationalAlertReadSession> HomeAlertSessionFactory =
            ApplicationServices.CreateHomeOperationalAlertReadSession;
        /// <summary>
        /// Logical restore size at 96 DPI, scaled by GetNormalRestoreSize when leaving full screen.
        /// </summary>
        private readonly Size normalWindowSize = new Size(1463, 774);
        private bool isWorkCenterMode = true;
        /// <summary>
        /// The active tile selection. expandedWorkspacePreferences remembers the last non-Basic
        /// selection so ToggleWorkspaceDensity can switch back to it.
        /// </summary>
        private HomeWorkspacePreferences workspacePreferences =
            new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds());
        private HomeWorkspacePreferences expandedWorkspacePreferences =
            new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds());
        private readonly ToolTip homeToolTip = new ToolTip();

        /// <summary>
        /// The build order matters. BuildHomeHeaderToolbar moves controls made by the earlier Build
        /// calls, so it must follow them, and ApplyHomeVisualPolish creates the accounting and
        /// inventory tiles and binds commands before ApplySavedWorkspacePreferences lays out the
        /// tiles.
        /// </summary>
        public Home()
        {
            // Read before InitializeComponent, because the Build methods call Present and
            // direction-dependent styling.
            presentationLeftToRight = UiDirection.IsLeftToRight;
            InitializeComponent();
            UiTheme.Apply(this);
            KeyPreview = true;
            KeyDown += Home_KeyDown;
            // Skipped during ApplyCurrentScreenMode, which runs its own layout once the window
            // state has settled.
            Resize += (sender, args) =>
            {
                if (isApplyingScreenMode)
                    return;
                LayoutHomeHeaderActions();
                LayoutHomeAlertCards();
                LayoutHomeTiles();
            };
            BuildHomeScreenModeControl();
            BuildHomeLayoutModeControl();
            BuildHomeWorkspaceControl();
            BuildHomeWorkspaceToggleControl();
            BuildOperationalHeader();
            BuildHomeHeaderToolbar();
            panel1.Resize += (sender, args) => LayoutHomeHeaderActions();
            panelContent.SizeChanged += (sender, args) => LayoutHomeTiles();
            panelContent.VisibleChanged += (sender, args) =>
            {
                if (panelContent.Visible)
                    LayoutHomeTiles();
            };
            BuildAlertStrip();
            BuildGettingStartedPanel();
            ApplyHomeVisualPolish();
            ApplySavedHomeLayout();
            ApplySavedWorkspacePreferences();
            ApplyInitialScreenMode();
            ApplyPresentation(presentationLeftToRight);
            // Database-backed checks wait until the window is visible, so construction does not
            // block on them.
            Shown += (sender, args) =>
            {
                RefreshGettingStartedPanelAsync();
                RefreshAlertStrip();
                RefreshSolrorioCatalogAvailabilityAsync();
            };
            UiSessionSubscription.Attach(this, InvalidateHomeAlertReads);
            // Stops pending alert reads and closes any open details dialog when the form goes
            // away.
            Disposed += (sender, args) => { CancelHomeAlertReads(); homeToolTip.Dispose(); };
            // Re-reads the session and permissions every time the window regains focus, for
            // example after a child form closes.
            Activated += (sender, args) =>
            {
                UpdateSessionHeader();
                if (SessionContext.IsAuthenticated)
                    ApplyHomeAccessRules();
            };
        }

        private int Scale(int logicalValue)
        {
            return ScaleForDpi(logicalValue, ControlDpi.Of(this));
        }

        private Size Scale(Size logicalSize)
        {
            return new Size(Scale(logicalSize.Width), Scale(logicalSize.Height));
        }

        /// <summary>
        /// DPI values below 96 are treated as 96, and the result is at least 1. For example, 130 at
        /// 144 DPI gives 195, at 120 DPI gives 162.5, which Math.Round takes to the even value 162,
        /// and 0 gives 1.
        /// </summary>
        private static int ScaleForDpi(int logicalValue, int deviceDpi)
        {
            return Math.Max(1, (int)Math.Round(logicalValue * Math.Max(96, deviceDpi) / 96d));
        }

        private Size GetNormalRestoreSize() => Scale(normalWindowSize);

        /// <summary>
        /// Source strings are Arabic. In left-to-right mode they go through the translation
        /// catalog, and in right-to-left mode they are returned unchanged.
        /// </summary>
        private string Present(string arabicText)
        {
            return presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        /// <summary>
        /// Texts and icons are updated before the Layout calls at the end, because those calls
        /// measure the current text to size buttons, labels and cards.
        /// </summary>
        internal void ApplyPresentation(bool leftToRight)
        {
            presentationLeftToRight = leftToRight;
            UiDirection.Apply(this, leftToRight);
            Text = "TelviTia - " + Present("الرئيسية");
            if (sessionLabel != null)
                UpdateSessionHeader();
            if (dailyOperationsButton != null)
                dailyOperationsButton.AccessibleName = Present("سجل العمليات اليومية");
            if (monitorButton != null)
                monitorButton.AccessibleName = Present("مراقبة النظام");
            if (screenModeButton != null)
                screenModeButton.AccessibleName = Present("تبديل وضع الشاشة");
            if (layoutModeButton != null)
                layoutModeButton.AccessibleName = Present("تبديل تخطيط الصفحة الرئيسية");
            if (workspaceButton != null)
                workspaceButton.AccessibleName = Present("تخصيص مساحة العمل");
            if (workspaceToggleButton != null)
                workspaceToggleButton.AccessibleName = Present("تبديل كثافة مساحة العمل");
            ApplyGettingStartedPresentation();
            ApplyHomeVisualPolish();
            UpdateLayoutModeButtonText();
            UpdateWorkspaceButtonText();
            UpdateWorkspaceToggleButtonText();
            UpdateScreenModeButtonText();
            // Header buttons are restyled so the icon side follows the new direction.
            foreach (AntdUI.Button action in new[]
            {
                screenModeButton, layoutModeButton, workspaceButton, workspaceToggleButton,
                monitorButton, dailyOperationsButton, addFirstMedicineButton, openFirstPurchaseButton
            })
                ApplyHeaderActionStyle(action);
            LayoutHomeHeaderActions();
            LayoutHomeAlertCards();
            LayoutHomeTiles(leftToRight);
        }

        private void LayoutHomeTiles()
        {
            LayoutHomeTiles(presentationLeftToRight);
        }

        /// <summary>
        /// Breakpoints are compared in logical pixels, then sizes are scaled back. Example at 96
        /// DPI with clientWidth 1920 and a 17-pixel scrollbar: margin 72, available 1759, 3
        /// columns, gap 36, tileWidth 420 (capped), tileHeight min(172, 176) = 172, content 1332,
        /// left (1920-1332)/2 = 294.
        /// </summary>
        private void LayoutHomeTiles(bool leftToRight)
        {
            if (panelContent == null || panelContent.IsDisposed || isApplyingHomeLayout)
                return;

            isApplyingHomeLayout = true;
            try
            {
            TileLayoutItem[] groups = GetHomeTileLayoutItems();
            int visibleGroupCount = groups.Count(item => item.Icon != null && item.Label != null && item.Icon.Visible);
            // When every tile is hidden, nothing is positioned; the finally still clears the guard
            // flag.
            if (visibleGroupCount == 0)
                return;
            int clientWidth = Math.Max(1, panelContent.ClientRectangle.Width);
            double scaleFactor = Math.Max(96, ControlDpi.Of(this)) / 96d;
            int logicalClientWidth = Math.Max(1, (int)Math.Round(clientWidth / scaleFactor));
            int logicalVerticalScrollbarWidth = Math.Max(0, (int)Math.Round(SystemInformation.VerticalScrollBarWidth / scaleFactor));
            int horizontalMargin = logicalClientWidth >= 1200 ? 72 : logicalClientWidth >= 620 ? 44 : 20;
            int availableWidth = Math.Max(1, logicalClientWidth - horizontalMargin * 2 - logicalVerticalScrollbarWidth);
            int columns = availableWidth >= 900 ? 3 : availableWidth >= 620 ? 2 : 1;
            int horizontalGap = columns == 1 ? 0 : Scale(availableWidth >= 900 ? 36 : 24);
            int verticalGap = Scale(availableWidth >= 900 ? 24 : 22);
            int layoutWidth = Scale(availableWidth);
            // Tile width is the per-column share, at least 220 and at most 420 logical pixels, and
            // never wider than the whole layout width.
            int tileWidth = Math.Min(Scale(420), Math.Max(1, Math.Min(layoutWidth, Math.Max(Scale(220), (layoutWidth - horizontalGap * (columns - 1)) / columns))));
            int tileHeight = Math.Max(Scale(118), Math.Min(Scale(172), tileWidth * 42 / 100));
            bool uniformWorkCenter = isWorkCenterMode && columns == 3;
            // In work-center mode with 3 columns, the first row gets taller tiles: tileHeight plus
            // 28, capped at 208. With tileHeight 172 that gives 200.
            int firstRowTileHeight = uniformWorkCenter ? Math.Min(Scale(208), Math.Max(tileHeight, tileHeight + Scale(28))) : tileHeight;
            int labelHeight = Math.Max(Scale(32), groups.Max(item =>
                item.Label == null ? 0 : TextRenderer.MeasureText(item.Label.Text, item.Label.Font).Height) + Scale(8));
            int groupHeight = tileHeight + labelHeight + verticalGap;
            int contentWidth = tileWidth * columns + horizontalGap * (columns - 1);
            int left = Math.Max(Scale(horizontalMargin), (clientWidth - contentWidth) / 2);
            // The getting-started panel's height must be current before it feeds the top offset
            // below.
            LayoutGettingStartedPanel();
            int alertHeight = alertStrip != null && alertStrip.Visible
                ? Math.Max(Scale(AlertStripHeight), alertStrip.Height) : 0;
            int gettingStartedHeight = gettingStartedPanel != null && gettingStartedPanel.Visible
                ? Math.Max(Scale(GettingStartedPanelHeight), gettingStartedPanel.Height) : 0;
            int top = alertHeight + gettingStartedHeight + Scale(28);
            int actualRowCount = (int)Math.Ceiling(visibleGroupCount / (double)columns);
            // In grid mode with 3 columns, tiles shrink so all rows fit without scrolling, but not
            // below 118. With client height 600, top 28, 3 rows, label 40 and gap 24:
            // (600-28-20)/3-40-24 = 120, so tileHeight becomes 120.
            if (!uniformWorkCenter && columns == 3)
            {
                int fittedHeight = (panelContent.ClientSize.Height - top - Scale(20)) / actualRowCount - labelHeight - verticalGap;
                if (fittedHeight >= Scale(118))
                {
                    tileHeight = Math.Min(tileHeight, fittedHeight);
                    firstRowTileHeight = tileHeight;
                    groupHeight = tileHeight + labelHeight + verticalGap;
                }
            }

            int index = 0;
            panelContent.SuspendLayout();
            try
            {
                foreach (TileLayoutItem group in groups)
                {
                    if (group.Icon == null || group.Label == null || !group.Icon.Visible)
                        continue;
                    int column = index % columns;
                    int row = index / columns;
                    // In right-to-left mode the columns are mirrored, so index 0 lands in the
                    // rightmost column.
                    int displayedColumn = leftToRight ? column : columns - 1 - column;
                    int tileLeft = left + displayedColumn * (tileWidth + horizontalGap);
                    // AutoScrollPosition.Y is zero or negative when the panel is scrolled. Adding
                    // it converts content coordinates to client coordinates so tiles keep their
                    // place while scrolled.
                    int groupTop = panelContent.AutoScrollPosition.Y + top + (uniformWorkCenter && row > 0
                        ? firstRowTileHeight + labelHeight + verticalGap + (row - 1) * groupHeight
                        : row * groupHeight);
                    int currentTileHeight = uniformWorkCenter && row == 0 ? firstRowTileHeight : tileHeight;

                    group.Icon.Bounds = new Rectangle(
                        tileLeft,
                        groupTop,
                        tileWidth,
                        currentTileHeight);
                    StyleHomeModuleCard(group.Icon);

                    // The label is 16 wider than the tile, 8 on each side, and the font shrinks
                    // until the text fits that width.
                    FitHomeTileLabelFont(group.Label, tileWidth + Scale(16));
                    group.Label.Bounds = new Rectangle(
                        tileLeft - Scale(8),
                        groupTop + currentTileHeight + Scale(7),
                        tileWidth + Scale(16),
                        labelHeight);
                    group.Label.TextAlign = ContentAlignment.MiddleCenter;
                    group.Label.AutoEllipsis = true;
                    group.Icon.BringToFront();
                    group.Label.BringToFront();

                    index++;
                }

                int rowCount = (int)Math.Ceiling(visibleGroupCount / (double)columns);
                int minimumScrollHeight = top + (uniformWorkCenter
                    ? firstRowTileHeight + labelHeight + verticalGap + Math.Max(0, rowCount - 1) * groupHeight
                    : rowCount * groupHeight) + Scale(20);
                // A width of 0 prevents horizontal scrolling. When the content fits, the scroll
                // position resets so tiles do not stay offset from an earlier, taller layout.
                panelContent.AutoScrollMinSize = new Size(0, minimumScrollHeight);
                if (minimumScrollHeight <= panelContent.ClientSize.Height)
                    panelContent.AutoScrollPosition = Point.Empty;
                // Access rules run after StyleHomeModuleCard, so the permission colours and
                // cursors are the values left on the tiles.
                ApplyHomeAccessRules();
                // Both strips are docked at the top of panelContent; bringing them to front keeps
                // them above the repositioned tiles.
                if (alertStrip != null && alertStrip.Visible)
                    alertStrip.BringToFront();
                if (gettingStartedPanel != null && gettingStartedPanel.Visible)
                    gettingStartedPanel.BringToFront();
            }
            finally
            {
                panelContent.ResumeLayout();
            }
            }
            finally
            {
                isApplyingHomeLayout = false;
            }
        }

        /// <summary>
        /// Returns the visible tiles in display order and, as a side effect, sets Visible on every
        /// tile and label. Work-center order starts with Sales, grid order with Dashboard. Custom
        /// mode follows the saved id order, skips ids with no tile and matches ids
        /// case-insensitively; Full and Basic keep the array order.
        /// </summary>
        private TileLayoutItem[] GetHomeTileLayoutItems()
        {
            TileLayoutItem[] groups = isWorkCenterMode
                ? new[]
                {
                    new TileLayoutItem("Sales", pictureBox4, label6), new TileLayoutItem("Purchases", pictureBox6, label9),
                    new TileLayoutItem("Dashboard", DashBoard, label7), new TileLayoutItem("Inventory", inventoryTile, inventoryLabel),
                    new TileLayoutItem("Medicines", pictureBox1, label3), new TileLayoutItem("CustomersSuppliers", pictureBox3, label5),
                    new TileLayoutItem("Accounting", accountingTile, accountingLabel), new TileLayoutItem("Employees", pictureBox2, label4),
                    new TileLayoutItem("Settings", butSetings, label8)
                }
                : new[]
            {
                new TileLayoutItem("Dashboard", DashBoard, label7), new TileLayoutItem("Sales", pictureBox4, label6),
                new TileLayoutItem("Purchases", pictureBox6, label9), new TileLayoutItem("Inventory", inventoryTile, inventoryLabel),
                new TileLayoutItem("Medicines", pictureBox1, label3), new TileLayoutItem("CustomersSuppliers", pictureBox3, label5),
                new TileLayoutItem("Accounting", accountingTile, accountingLabel), new TileLayoutItem("Employees", pictureBox2, label4),
                new TileLayoutItem("Settings", butSetings, label8)
            };
            IEnumerable<string> visibleIds;
            if (workspacePreferences == null || workspacePreferences.Mode == HomeWorkspaceMode.Full)
                visibleIds = groups.Select(item => item.Id);
            else if (workspacePreferences.Mode == HomeWorkspaceMode.Basic)
                visibleIds = HomeWorkspaceModuleCatalog.BasicIds();
            else
                visibleIds = workspacePreferences.OrderedVisibleModuleIds;
            HashSet<string> visible = new HashSet<string>(visibleIds, StringComparer.OrdinalIgnoreCase);
            foreach (TileLayoutItem item in groups)
            {
                bool itemVisible = visible.Contains(item.Id);
                if (item.Icon != null) item.Icon.Visible = itemVisible;
                if (item.Label != null) item.Label.Visible = itemVisible;
            }
            if (workspacePreferences != null && workspacePreferences.Mode == HomeWorkspaceMode.Custom)
            {
                Dictionary<string, TileLayoutItem> byId = groups.ToDictionary(
                    item => item.Id, StringComparer.OrdinalIgnoreCase);
                return workspacePreferences.OrderedVisibleModuleIds
                    .Where(byId.ContainsKey)
                    .Select(id => byId[id])
                    .ToArray();
            }
            return groups.Where(item => visible.Contains(item.Id)).ToArray();
        }

        /// <summary>
        /// Pairs a module id from the workspace catalog with its tile button and caption label.
        /// </summary>
        private sealed class TileLayoutItem
        {
            public TileLayoutItem(string id, AntdUI.Button icon, Label label)
            {
                Id = id;
                Icon = icon;
                Label = label;
            }
            public string Id { get; private set; }
            public AntdUI.Button Icon { get; private set; }
            public Label Label { get; private set; }
        }

        /// <summary>
        /// One entry per bound tile. It lets ApplyHomeAccessRules re-evaluate permissions and lets
        /// ResolveHomeTileFocusTarget map a command back to its icon.
        /// </summary>
        private sealed class HomeTileAccess
        {
            public HomeTileAccess(Control icon, Label label, AppPermission permission, string title)
            {
                Icon = icon;
                Label = label;
                Permission = permission;
                Title = title;
            }
            public Control Icon { get; private set; }
            public Label Label { get; private set; }
            public AppPermission Permission { get; private set; }
            public string Title { get; private set; }
        }

        /// <summary>
        /// Stored as Tag on both the tile and its label, so either click resolves to the same
        /// instance. ResolveHomeTileFocusTarget relies on that reference identity.
        /// </summary>
        private sealed class HomeTileCommand
        {
            public HomeTileCommand(AppPermission permission, string title, Action openAction)
            {
                Permission = permission;
                Title = title;
                OpenAction = openAction;
            }
            public AppPermission Permission { get; private set; }
            public string Title { get; private set; }
            public Action OpenAction { get; private set; }
        }


        private void BuildHomeScreenModeControl()
        {
            // The Name set below selects the icon in ApplyHeaderActionStyle. Size and position are
            // provisional: BuildHomeHeaderToolbar moves the button into the toolbar, and
            // LayoutHomeHeaderActions sets its bounds.
            screenModeButton = new AccessibleAntdButton();
            screenModeButton.Name = "screenModeButton";
            screenModeButton.Cursor = Cursors.Hand;
            screenModeButton.Size = Scale(new Size(130, 44));
            screenModeButton.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            screenModeButton.BackColor = UiTheme.SurfaceVariant;
            screenModeButton.ForeColor = UiTheme.Text;
            screenModeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            screenModeButton.AccessibleName = "تبديل وضع الشاشة";
            ApplyHeaderActionStyle(screenModeButton);
            screenModeButton.Click += (sender, args) => ToggleScreenMode();

            panel1.Controls.Add(screenModeButton);
            screenModeButton.BringToFront();
        }

        private void BuildHomeLayoutModeControl()
        {
            layoutModeButton = new AccessibleAntdButton();
            layoutModeButton.Name = "layoutModeButton";
            layoutModeButton.Cursor = Cursors.Hand;
            layoutModeButton.Size = Scale(new Size(132, 44));
            layoutModeButton.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            layoutModeButton.BackColor = UiTheme.SurfaceVariant;
            layoutModeButton.ForeColor = UiTheme.Text;
            layoutModeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            layoutModeButton.AccessibleName = "تبديل تخطيط الصفحة الرئيسية";
            ApplyHeaderActionStyle(layoutModeButton);
            layoutModeButton.Click += (sender, args) => ToggleHomeLayout();
            panel1.Controls.Add(layoutModeButton);
            layoutModeButton.BringToFront();
        }

        private void BuildHomeWorkspaceControl()
        {
            workspaceButton = new AccessibleAntdButton();
            workspaceButton.Name = "workspaceButton";
            workspaceButton.Cursor = Cursors.Hand;
            workspaceButton.Size = Scale(new Size(132, 44));
            workspaceButton.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            workspaceButton.BackColor = UiTheme.SurfaceVariant;
            workspaceButton.ForeColor = UiTheme.Text;
            workspaceButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            workspaceButton.AccessibleName = "تخصيص مساحة العمل";
            ApplyHeaderActionStyle(workspaceButton);
            workspaceButton.Click += (sender, args) => OpenWorkspaceSettings();
            panel1.Controls.Add(workspaceButton);
            workspaceButton.BringToFront();
        }

        private void BuildHomeWorkspaceToggleControl()
        {
            workspaceToggleButton = new AccessibleAntdButton();
            workspaceToggleButton.Name = "workspaceToggleButton";
            workspaceToggleButton.Cursor = Cursors.Hand;
            workspaceToggleButton.Size = Scale(new Size(132, 44));
            workspaceToggleButton.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            workspaceToggleButton.BackColor = UiTheme.SurfaceVariant;
            workspaceToggleButton.ForeColor = UiTheme.Text;
            workspaceToggleButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            workspaceToggleButton.AccessibleName = "تبديل كثافة مساحة العمل";
            ApplyHeaderActionStyle(workspaceToggleButton);
            workspaceToggleButton.Click += (sender, args) => ToggleWorkspaceDensity();
            panel1.Controls.Add(workspaceToggleButton);
            workspaceToggleButton.BringToFront();
        }

        /// <summary>
        /// Any saved value other than Grid, compared case-insensitively and including null or
        /// empty, selects work-center mode.
        /// </summary>
        private void ApplySavedHomeLayout()
        {
            string savedLayoutMode = Properties.Setings.Default.HomeLayoutMode;
            isWorkCenterMode = !string.Equals(savedLayoutMode, "Grid", StringComparison.OrdinalIgnoreCase);
            UpdateLayoutModeButtonText();
        }

        /// <summary>
        /// Preferences are stored per user. If the saved mode is Basic, there is no expanded
        /// selection to return to, so the density toggle falls back to Full with all modules.
        /// </summary>
        private void ApplySavedWorkspacePreferences()
        {
            workspacePreferences = HomeWorkspacePreferencesStore.Load(SessionContext.CurrentUser);
            expandedWorkspacePreferences = workspacePreferences.Mode == HomeWorkspaceMode.Basic
                ? new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds())
                : workspacePreferences.Clone();
            UpdateWorkspaceButtonText();
            UpdateWorkspaceToggleButtonText();
            if (panelContent != null)
                panelContent.AutoScrollPosition = Point.Empty;
            LayoutHomeTiles();
        }

        /// <summary>
        /// Applies a selection without saving it. The argument is cloned so later edits by the
        /// caller do not leak in, null means Full, and a Basic preview keeps the previous expanded
        /// selection.
        /// </summary>
        internal void ApplyWorkspacePreferencesForPreview(HomeWorkspacePreferences preferences)
        {
            workspacePreferences = preferences == null
                ? new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds())
                : preferences.Clone();
            if (workspacePreferences.Mode != HomeWorkspaceMode.Basic)
                expandedWorkspacePreferences = workspacePreferences.Clone();
            UpdateWorkspaceButtonText();
            UpdateWorkspaceToggleButtonText();
            LayoutHomeTiles();
        }

        /// <summary>
        /// Saves first. If Save throws, the in-memory preferences stay unchanged and the user sees
        /// the error, so the screen never shows an unsaved choice as if it were saved.
        /// </summary>
        private void OpenWorkspaceSettings()
        {
            using (var dialog = new HomeWorkspaceSettingsForm(workspacePreferences, presentationLeftToRight))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    HomeWorkspacePreferencesStore.Save(SessionContext.CurrentUser, dialog.SelectedPreferences);
                    workspacePreferences = dialog.SelectedPreferences.Clone();
                    if (workspacePreferences.Mode != HomeWorkspaceMode.Basic)
                        expandedWorkspacePreferences = workspacePreferences.Clone();
                    UpdateWorkspaceButtonText();
                    UpdateWorkspaceToggleButtonText();
                    LayoutHomeTiles();
                }
                catch (Exception exception)
                {
                    UiTheme.ShowOperationIssue(this, Present("حفظ تخصيص مساحة العمل"), exception);
                }
            }
        }

        private void UpdateWorkspaceButtonText()
        {
            if (workspaceButton == null) return;
            // Null preferences count as Full here and in the other text helpers.
            HomeWorkspaceMode current = workspacePreferences == null
                ? HomeWorkspaceMode.Full
                : workspacePreferences.Mode;
            string arabicMode = current == HomeWorkspaceMode.Custom
                ? "مخصص"
                : current == HomeWorkspaceMode.Basic ? "أساسي" : "كامل";
            workspaceButton.Text = Present("المساحة: ") + Present(arabicMode);
            workspaceButton.AccessibleDescription = (presentationLeftToRight
                ? "Choose the visible home modules and their order. Current mode: "
                    + Present(arabicMode) + "."
                : "اختيار الأقسام الظاهرة وترتيبها. الوضع الحالي: " + arabicMode + ".")
                + " " + Present("اختصار: Ctrl+Shift+H");
            homeToolTip.SetToolTip(workspaceButton, workspaceButton.AccessibleDescription);
        }

        /// <summary>
        /// Switches between Basic and the remembered expanded selection without saving. For
        /// example, from Custom it stores a clone of Custom, shows Basic, and the next toggle
        /// restores that Custom clone.
        /// </summary>
        private void ToggleWorkspaceDensity()
        {
            if (workspacePreferences != null && workspacePreferences.Mode == HomeWorkspaceMode.Basic)
            {
                workspacePreferences = (expandedWorkspacePreferences ??
                    new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds())).Clone();
            }
            else
            {
                expandedWorkspacePreferences = (workspacePreferences ??
                    new HomeWorkspacePreferences(HomeWorkspaceMode.Full, HomeWorkspaceModuleCatalog.AllIds())).Clone();
                workspacePreferences = new HomeWorkspacePreferences(
                    HomeWorkspaceMode.Basic, HomeWorkspaceModuleCatalog.BasicIds());
            }
            UpdateWorkspaceButtonText();
            UpdateWorkspaceToggleButtonText();
            // The scroll position resets because the number of rows changes and an old offset
            // could point past the content.
            if (panelContent != null)
                panelContent.AutoScrollPosition = Point.Empty;
            LayoutHomeTiles();
        }

        private void UpdateWorkspaceToggleButtonText()
        {
            if (workspaceToggleButton == null) return;
            // True while Basic is shown, so the button offers to expand.
            bool showingExpandedWorkspace = workspacePreferences != null &&
                workspacePreferences.Mode == HomeWorkspaceMode.Basic;
            workspaceToggleButton.Text = Present(showingExpandedWorkspace ? "توسيع الأقسام" : "اختصار الأقسام");
            workspaceToggleButton.AccessibleName = Present(showingExpandedWorkspace ? "توسيع الأقسام" : "اختصار الأقسام");
            workspaceToggleButton.AccessibleDescription = (presentationLeftToRight
                ? showingExpandedWorkspace
                    ? "Restore the previous expanded workspace for this session."
                    : "Temporarily show the essential daily modules only."
                : showingExpandedWorkspace
                    ? "استعادة مساحة العمل الموسعة السابقة لهذه الجلسة."
                    : "عرض الأقسام اليومية الأساسية مؤقتًا فقط.")
                + " " + Present("اختصار: Ctrl+Shift+M");
            ApplyHeaderActionStyle(workspaceToggleButton);
            homeToolTip.SetToolTip(workspaceToggleButton, workspaceToggleButton.AccessibleDescription);
        }

        /// <summary>
        /// The mode flips before saving. If saving fails, the new layout still applies for this
        /// session and a warning explains that the choice was not stored.
        /// </summary>
        private void ToggleHomeLayout()
        {
            isWorkCenterMode = !isWorkCenterMode;
            try
            {
                Properties.Setings.Default.HomeLayoutMode = isWorkCenterMode ? "WorkCenter" : "Grid";
                Properties.Setings.Default.Save();
            }
            catch (Exception exception)
            {
                AppDiagnostics.Log("HomeLayoutPreference", exception);
                AppNotifications.Show(this,
                    "تم تبديل العرض لهذه الجلسة، لكن تعذر حفظ التفضيل.",
                    "الصفحة الرئيسية", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            UpdateLayoutModeButtonText();
            LayoutHomeTiles();
        }

        private void UpdateLayoutModeButtonText()
        {
            if (layoutModeButton == null) return;
            // The caption names the mode the click switches to, not the current one.
            layoutModeButton.Text = Present(isWorkCenterMode ? "العرض الشبكي" : "مركز العمل");
            layoutModeButton.AccessibleDescription = presentationLeftToRight
                ? (isWorkCenterMode
                    ? "Switch the home page to an equal grid."
                    : "Switch the home page to a work center focused on sales, purchases, and monitoring.")
                : (isWorkCenterMode
                    ? "تغيير الصفحة الرئيسية إلى العرض الشبكي المتساوي."
                    : "تغيير الصفحة الرئيسية إلى مركز عمل يبرز المبيعات والمشتريات والمتابعة.");
            homeToolTip.SetToolTip(layoutModeButton, layoutModeButton.AccessibleDescription);
        }

        /// <summary>
        /// Home opens in full screen regardless of any earlier choice; the F11 key and the toolbar
        /// button switch modes.
        /// </summary>
        private void ApplyInitialScreenMode()
        {
            isFullScreen = true;
            ApplyCurrentScreenMode();
        }

        private void ApplyCurrentScreenMode()
        {
            isApplyingScreenMode = true;
            try
            {
                ScreenModeSettings.Apply(this, isFullScreen, GetNormalRestoreSize());
                // The form's own scrolling stays off; scrolling happens inside panelContent.
                AutoScroll = false;
            }
            finally
            {
                isApplyingScreenMode = false;
            }
            UpdateScreenModeButtonText();
            LayoutHomeHeaderActions();
            LayoutHomeTiles();
        }

        private void ToggleScreenMode()
        {
            isFullScreen = !isFullScreen;
            ApplyCurrentScreenMode();
        }

        private void UpdateScreenModeButtonText()
        {
            if (screenModeButton == null)
                return;

            screenModeButton.Text = Present(isFullScreen ? "وضع عادي" : "ملء الشاشة");
            // Restyled after the text changes because the icon depends on isFullScreen.
            ApplyHeaderActionStyle(screenModeButton);
            screenModeButton.AccessibleDescription =
                (presentationLeftToRight
                    ? (isFullScreen ? "Restore the home window." : "Show the home window in full screen.")
                    : (isFullScreen
                    ? "استعادة نافذة الصفحة الرئيسية إلى حجمها العادي."
                    : "تكبير نافذة الصفحة الرئيسية إلى ملء الشاشة.")) +
                " " + Present("اختصار: F11");
            homeToolTip.SetToolTip(screenModeButton, screenModeButton.AccessibleDescription);
        }

        /// <summary>
        /// Moves the header actions, session label and logout button out of panel1 into a new
        /// docked toolbar. Windows Forms docks controls in reverse child order, so these indexes
        /// dock panel1 first at the top, the toolbar below it, and panelContent filling the rest.
        /// </summary>
        private void BuildHomeHeaderToolbar()
        {
            homeHeaderToolbar = new Panel { Name = "homeHeaderToolbar", Dock = DockStyle.Top,
                Height = Scale(60), BackColor = UiTheme.Surface, AutoScroll = true };
            Controls.Add(homeHeaderToolbar);
            foreach (Control actionOrIdentity in new Control[]
            {
                dailyOperationsButton, monitorButton, screenModeButton, layoutModeButton,
                workspaceToggleButton, workspaceButton, sessionLabel, pictureBox5
            })
            {
                // Controls that were not built, or have no parent, are left where they are.
                if (actionOrIdentity != null && actionOrIdentity.Parent != null)
                {
                    actionOrIdentity.Parent.Controls.Remove(actionOrIdentity);
                    homeHeaderToolbar.Controls.Add(actionOrIdentity);
                }
            }
            Controls.SetChildIndex(panelContent, 0);
            Controls.SetChildIndex(homeHeaderToolbar, 1);
            Controls.SetChildIndex(panel1, 2);
            homeHeaderToolbar.Resize += (sender, args) => LayoutHomeHeaderActions();
        }

        /// <summary>
        /// Arranges the six header actions in a wrapping grid and grows the toolbar to fit. Example
        /// at 96 DPI with toolbar width 1000: compact, working width 976, button width 112 if no
        /// text exceeds it, columns min(6, 984/120 = 8) = 6, one row, toolbar height 8+44+12 = 64.
        /// </summary>
        private void LayoutHomeHeaderActions()
        {
            if (panel1 == null || homeHeaderToolbar == null)
                return;

            Panel toolbar = homeHeaderToolbar;
            bool compact = toolbar.Width < Scale(1260);
            if (dailyOperationsButton != null)
                dailyOperationsButton.Text = presentationLeftToRight
                    ? (compact ? "Operations" : "Daily operations")
                    : (compact ? "العمليات" : "عمليات اليوم");
            AntdUI.Button[] actions =
            {
                dailyOperationsButton, monitorButton, screenModeButton, layoutModeButton,
                workspaceToggleButton, workspaceButton
            };
            // During construction this runs before every button exists; nothing is laid out until
            // all six are present.
            if (actions.Any(action => action == null))
                return;

            // Below 1260 logical pixels, short captions are used. The wide branch calls the Update
            // methods to restore the full captions and tooltips.
            if (compact)
            {
                monitorButton.Text = Present("مراقبة");
                screenModeButton.Text = Present(isFullScreen ? "عادي" : "كامل");
                layoutModeButton.Text = Present("تخطيط");
                workspaceButton.Text = Present("تخصيص");
                workspaceToggleButton.Text = Present(
                    workspacePreferences != null && workspacePreferences.Mode == HomeWorkspaceMode.Basic
                        ? "توسيع"
                        : "اختصار");
            }
            else
            {
                monitorButton.Text = Present("مراقبة النظام");
                UpdateScreenModeButtonText();
                UpdateLayoutModeButtonText();
                UpdateWorkspaceButtonText();
                UpdateWorkspaceToggleButtonText();
            }

            int gap = Scale(8);
            int rightMargin = Scale(12);
            int workingWidth = Math.Max(1,
                toolbar.ClientSize.Width - rightMargin * 2);
            int minimumActionWidth = Scale(GettingStartedPanelHeight);
            int maximumActionWidth = Math.Max(minimumActionWidth, actions.Max(action =>
                TextRenderer.MeasureText(action.Text, action.Font, Size.Empty,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Scale(40)));
            int columns = Math.Min(actions.Length, Math.Max(1, (workingWidth + gap) / (maximumActionWidth + gap)));
            int actionWidth = Math.Min(maximumActionWidth,
                Math.Max(1, (workingWidth - (columns - 1) * gap) / columns));
            int rows = (actions.Length + columns - 1) / columns;
            // In the wide layout the buttons start lower, leaving the top band for the session
            // label; in compact mode that label is hidden.
            int actionTop = compact || sessionLabel == null ? Scale(8) : Scale(48);
            int actionHeight = Scale(44);
            toolbar.Height = actionTop + rows * actionHeight + (rows - 1) * gap + Scale(12);
            for (int index = 0; index < actions.Length; index++)
            {
                Control action = actions[index];
                int column = index % columns;
                int row = index / columns;
                // Right-to-left layout fills columns from the right edge, mirroring the
                // left-to-right order.
                int left = presentationLeftToRight
                    ? rightMargin + column * (actionWidth + gap)
                    : toolbar.ClientSize.Width - rightMargin - actionWidth - column * (actionWidth + gap);
                action.Bounds = new Rectangle(left,
                    actionTop + row * (actionHeight + gap), actionWidth, actionHeight);
                action.BringToFront();
            }
            if (pictureBox5 != null)
                pictureBox5.Bounds = new Rectangle(
                    presentationLeftToRight ? Math.Max(Scale(12), toolbar.Width - Scale(58)) : Scale(12),
                    Scale(4), Scale(44), Scale(44));
            if (sessionLabel != null)
            {
                sessionLabel.Visible = !compact;
                int identityWidth = Math.Min(Scale(360), Math.Max(Scale(220), toolbar.Width - Scale(140)));
                sessionLabel.Bounds = new Rectangle(
                    presentationLeftToRight ? Scale(24) : toolbar.Width - identityWidth - Scale(24),
                    Scale(4), identityWidth, Scale(40));
            }
            ScreenChrome.Relayout(panel1);
        }

        /// <summary>
        /// KeyPreview is on, so these shortcuts reach the form before the focused control. Escape
        /// moves focus to the logout button, and SuppressKeyPress keeps the key from reaching any
        /// other handler.
        /// </summary>
        private void Home_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11)
            {
                ToggleScreenMode();
                e.Handled = true;
            }
            else if (e.Control && e.Shift && e.KeyCode == Keys.H)
            {
                OpenWorkspaceSettings();
                e.Handled = true;
            }
            else if (e.Control && e.Shift && e.KeyCode == Keys.M)
            {
                ToggleWorkspaceDensity();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                FocusHomeLogout();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void FocusHomeLogout()
        {
            if (pictureBox5 != null && !pictureBox5.IsDisposed && pictureBox5.CanFocus)
                pictureBox5.Focus();
        }

        /// <summary>
        /// The monitor button stays enabled without permission so a click still reaches
        /// OpenHomeModule, which shows the access-denied notice and records it; the cursor alone
        /// signals the restriction.
        /// </summary>
        private void BuildOperationalHeader()
        {
            sessionLabel = new HomeSessionHeader();
            sessionLabel.DatabaseSettingsRequested += (sender, args) => OpenConnectionSettingsFromHeader();
            sessionLabel.CatalogRequested += (sender, args) => OpenSolrorioCatalogFromHeader();
            UpdateSessionHeader();

            monitorButton = new AccessibleAntdButton();
            monitorButton.Name = "monitorButton";
            monitorButton.Text = "مراقبة النظام";
            monitorButton.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            monitorButton.BackColor = UiTheme.SurfaceVariant;
            monitorButton.ForeColor = UiTheme.Text;
            monitorButton.Cursor = Cursors.Hand;
            monitorButton.AccessibleName = "مراقبة النظام";
            ApplyHeaderActionStyle(monitorButton);
            monitorButton.Click += (sender, args) => OpenHomeModule(
                AppPermission.SystemMonitor,
                () => new SystemMonitorForm());
            monitorButton.Enabled = true;
            monitorButton.Cursor = PermissionService.CanOpen(AppPermission.SystemMonitor)
                ? Cursors.Hand : Cursors.No;

            panel1.Controls.Add(sessionLabel);
            panel1.Controls.Add(monitorButton);

            dailyOperationsButton = new AccessibleAntdButton();
            dailyOperationsButton.Name = "dailyOperationsButton";
            dailyOperationsButton.Text = Present("عمليات اليوم");
            dailyOperationsButton.AccessibleName = Present("سجل العمليات اليومية");
            dailyOperationsButton.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            dailyOperationsButton.Cursor = Cursors.Hand;
            ApplyHeaderActionStyle(dailyOperationsButton);
            // Daily operations checks only that a session exists before opening.
            dailyOperationsButton.Click += (s, e) => { if (!SessionContext.IsAuthenticated) return; ShowChild(new DailyOperationsForm()); };
            panel1.Controls.Add(dailyOperationsButton);
            LayoutHomeHeaderActions();
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription no matter how often
        /// this runs. The font is replaced only when size or style differ, and names not listed in
        /// the switch keep their current icon.
        /// </summary>
        private void ApplyHeaderActionStyle(AntdUI.Button action)
        {
            if (action == null) return;
            action.SizeChanged -= HomeActionSizeChanged;
            action.SizeChanged += HomeActionSizeChanged;
            DesktopComponents.StyleOutlinedFooterAction(action, false);
            if (action.Font.Size != 9.5f || action.Font.Style != FontStyle.Bold)
                action.Font = AppFonts.Create(9.5f, FontStyle.Bold);
            action.Cursor = action.Enabled ? Cursors.Hand : Cursors.No;
            action.IconSize = ReferenceEquals(action, pictureBox5)
                ? Scale(new Size(24, 24)) : Scale(new Size(16, 16));
            action.IconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            switch (action.Name)
            {
                case "pictureBox5": action.IconSvg = OutlinedIcons.Svg(AppIcon.Logout); break;
                case "screenModeButton": action.IconSvg = OutlinedIcons.Svg(isFullScreen ? AppIcon.FullscreenExit : AppIcon.Fullscreen); break;
                case "layoutModeButton": action.IconSvg = OutlinedIcons.Svg(AppIcon.Dashboard); break;
                case "workspaceButton": action.IconSvg = OutlinedIcons.Svg(AppIcon.Settings); break;
                case "workspaceToggleButton": action.IconSvg = workspacePreferences != null && workspacePreferences.Mode == HomeWorkspaceMode.Basic ? OutlinedIcons.Down() : OutlinedIcons.Up(); break;
                case "dailyOperationsButton":
                case "monitorButton": action.IconSvg = OutlinedIcons.Svg(AppIcon.Report); break;
                case "addFirstMedicineButton": action.IconSvg = OutlinedIcons.Svg(AppIcon.Add); break;
                case "openFirstPurchaseButton": action.IconSvg = OutlinedIcons.Svg(AppIcon.Sale); break;
            }
        }
        private void HomeActionSizeChanged(object sender, EventArgs e)
        {
            ApplyHeaderActionStyle(sender as AntdUI.Button);
        }


        /// <summary>
        /// A failed database-name lookup is logged and the header shows without a name instead of
        /// throwing.
        /// </summary>
        private void UpdateSessionHeader()
        {
            if (sessionLabel == null || sessionLabel.IsDisposed || IsDisposed || Disposing)
                return;
            string databaseName = null;
            try
            {
                databaseName = HomeWorkspaceService.GetCurrentDatabaseName();
            }
            catch (Exception exception)
            {
                AppDiagnostics.Log("HomeConnectionIndicator", exception);
            }
            sessionLabel.SetDetails(SessionContext.CurrentUser, databaseName, presentationLeftToRight,
                true, true, solrorioCatalogAvailable);
            homeToolTip.SetToolTip(sessionLabel, sessionLabel.Text);
            label1.AccessibleDescription = sessionLabel.Text;
            homeToolTip.SetToolTip(label1, sessionLabel.Text);
            // Each child of the header gets a tooltip showing its own text, so text truncated
            // inside the header can still be read in full.
            foreach (Control child in sessionLabel.Controls)
            {
                homeToolTip.SetToolTip(child, child.Text);
            }
        }

        /// <summary>
        /// If the database change leaves no authenticated session, Home closes instead of running
        /// against the old context.
        /// </summary>
        private void OpenConnectionSettingsFromHeader()
        {
            DatabaseSettingsLauncher.Open(this);
            if (!SessionContext.IsAuthenticated)
            {
                Close();
                return;
            }
            UpdateSessionHeader();
        }

        /// <summary>
        /// The catalog link appears only when the connected catalog is the Solrorio kind and the
        /// user can manage medicines. Any detection error hides the link.
        /// </summary>
        private async void RefreshSolrorioCatalogAvailabilityAsync()
        {
            if (!SessionContext.IsAuthenticated)
                return;
            try
            {
                DatabaseCatalogKind kind = await ApplicationServices.DetectCatalogKindAsync();
                // The awaited call resumes on the UI thread, as this async void method starts from
                // the Shown handler, so the header can be updated directly.
                solrorioCatalogAvailable = kind == DatabaseCatalogKind.SolrorioLite &&
                    PermissionService.CanOpen(AppPermission.ManageMedicines);
                UpdateSessionHeader();
            }
            catch (Exception exception)
            {
                solrorioCatalogAvailable = false;
                AppDiagnostics.Log("HomeSolrorioCatalogAvailability", exception);
                UpdateSessionHeader();
            }
        }

        private void OpenSolrorioCatalogFromHeader()
        {
            if (!solrorioCatalogAvailable)
                return;
            using (var catalogForm = new SolrorioCatalogForm())
                catalogForm.ShowDialog(this);
        }

        /// <summary>
        /// The panel is created hidden inside panelContent and shown only when
        /// RefreshGettingStartedPanelAsync finds a new installation. Its buttons open modules
        /// through OpenHomeModule, which checks permission again.
        /// </summary>
        private void BuildGettingStartedPanel()
        {
            gettingStartedPanel = new Panel
            {
                Name = "gettingStartedPanel",
                Dock = DockStyle.Top,
                Height = Scale(GettingStartedPanelHeight),
                BackColor = UiTheme.Surface,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                RightToLeft = RightToLeft.Yes,
                AccessibleName = "إرشاد بدء تشغيل النظام"
            };
            gettingStartedTitle = new Label
            {
                Text = "ابدأ بتجهيز بيانات الصيدلية",
                Font = AppFonts.Create(11f, FontStyle.Bold),
                ForeColor = UiTheme.PrimaryDark,
                TextAlign = ContentAlignment.MiddleRight,
                AccessibleName = "عنوان إرشاد البدء"
            };
            gettingStartedDescription = new Label
            {
                Text = "لا توجد أصناف أو عمليات مسجلة بعد. أضف الصنف الأول، ثم سجّل أول فاتورة مشتريات لتحديث المخزون.",
                Font = AppFonts.Create(9.25f),
                ForeColor = UiTheme.MutedText,
                TextAlign = ContentAlignment.MiddleRight,
                AccessibleName = "وصف خطوات بدء التشغيل"
            };
            addFirstMedicineButton = new AccessibleAntdButton();
            addFirstMedicineButton.Name = "addFirstMedicineButton";
            addFirstMedicineButton.Text = "إضافة الصنف الأول";
            addFirstMedicineButton.AccessibleName = "إضافة الصنف الأول";
            addFirstMedicineButton.AccessibleDescription = "يفتح شاشة الأدوية لإضافة أول صنف في قاعدة جديدة.";
            ApplyHeaderActionStyle(addFirstMedicineButton);
            addFirstMedicineButton.Click += (sender, args) => OpenHomeModule(
                AppPermission.ManageMedicines, () => new Medicine());
            openFirstPurchaseButton = new AccessibleAntdButton();
            openFirstPurchaseButton.Name = "openFirstPurchaseButton";
            openFirstPurchaseButton.Text = "فتح المشتريات";
            openFirstPurchaseButton.AccessibleName = "فتح المشتريات";
            openFirstPurchaseButton.AccessibleDescription =
                "يفتح شاشة المشتريات لإضافة مخزون بعد تجهيز الأصناف.";
            ApplyHeaderActionStyle(openFirstPurchaseButton);
            openFirstPurchaseButton.Click += (sender, args) => OpenHomeModule(
                AppPermission.Purchases, () => new Purchases());

            gettingStartedPanel.Controls.Add(gettingStartedTitle);
            gettingStartedPanel.Controls.Add(gettingStartedDescription);
            gettingStartedPanel.Controls.Add(addFirstMedicineButton);
            gettingStartedPanel.Controls.Add(openFirstPurchaseButton);
            panelContent.Controls.Add(gettingStartedPanel);
            gettingStartedPanel.BringToFront();
            LayoutGettingStartedPanel();
        }

        private void ApplyGettingStartedPresentation()
        {
            if (gettingStartedPanel == null) return;
            gettingStartedPanel.AccessibleName = Present("إرشاد بدء تشغيل النظام");
            gettingStartedTitle.Text = Present("ابدأ بتجهيز بيانات الصيدلية");
            gettingStartedTitle.AccessibleName = Present("عنوان إرشاد البدء");
            gettingStartedDescription.Text = Present(
                "لا توجد أصناف أو عمليات مسجلة بعد. أضف الصنف الأول، ثم سجّل أول فاتورة مشتريات لتحديث المخزون.");
            gettingStartedDescription.AccessibleName = Present("وصف خطوات بدء التشغيل");
            addFirstMedicineButton.Text = Present("إضافة الصنف الأول");
            addFirstMedicineButton.AccessibleName = addFirstMedicineButton.Text;
            addFirstMedicineButton.AccessibleDescription = presentationLeftToRight
                ? "Open medicines to add the first item to a new database."
                : "يفتح شاشة الأدوية لإضافة أول صنف في قاعدة جديدة.";
            openFirstPurchaseButton.Text = Present("فتح المشتريات");
            openFirstPurchaseButton.AccessibleName = openFirstPurchaseButton.Text;
            openFirstPurchaseButton.AccessibleDescription = presentationLeftToRight
                ? "Open purchases to add stock after preparing medicines."
                : "يفتح شاشة المشتريات لإضافة مخزون بعد تجهيز الأصناف.";
            gettingStartedTitle.TextAlign = presentationLeftToRight
                ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            gettingStartedDescription.TextAlign = presentationLeftToRight
                ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            LayoutGettingStartedPanel();
        }

        /// <summary>
        /// Reads the startup state on the thread pool. A call made while one is still running
        /// returns at once without refreshing, and any failure hides the panel. The finally lays
        /// out the tiles again because the panel's visibility changes their top offset.
        /// </summary>
        private async void RefreshGettingStartedPanelAsync()
        {
            if (isRefreshingGettingStarted || gettingStartedPanel == null || IsDisposed) return;
            isRefreshingGettingStarted = true;
            try
            {
                DatabaseStartupState startupState = await Task.Run(() => HomeWorkspaceService.GetStartupState());
                if (IsDisposed) return;
                gettingStartedPanel.Visible = startupState.IsNewInstallation;
                UpdateGettingStartedActions();
            }
            catch (Exception exception)
            {
                AppDiagnostics.Log("HomeGettingStarted", exception);
                gettingStartedPanel.Visible = false;
            }
            finally
            {
                isRefreshingGettingStarted = false;
                if (!IsDisposed)
                    LayoutHomeTiles();
            }
        }

        /// <summary>
        /// Unlike module tiles, these buttons are actually disabled when the user lacks the
        /// permission.
        /// </summary>
        private void UpdateGettingStartedActions()
        {
            if (addFirstMedicineButton != null)
            {
                bool allowed = PermissionService.CanOpen(AppPermission.ManageMedicines);
                addFirstMedicineButton.Enabled = allowed;
                addFirstMedicineButton.Cursor = allowed ? Cursors.Hand : Cursors.No;
            }
            if (openFirstPurchaseButton != null)
            {
                bool allowed = PermissionService.CanOpen(AppPermission.Purchases);
                openFirstPurchaseButton.Enabled = allowed;
                openFirstPurchaseButton.Cursor = allowed ? Cursors.Hand : Cursors.No;
            }
        }

        /// <summary>
        /// Chooses one of three arrangements by width: wide (at least 680 logical) puts the text on
        /// one side and both buttons side by side; narrow puts the buttons in a row below the text;
        /// below 420 stacks them. Example at 96 DPI with width 500: narrow, padding 16, content
        /// 468, buttons max(128, 228) = 228 wide.
        /// </summary>
        private void LayoutGettingStartedPanel()
        {
            if (gettingStartedPanel == null || gettingStartedPanel.IsDisposed) return;

            int width = Math.Max(1, gettingStartedPanel.ClientSize.Width);
            bool narrow = width < Scale(680);
            int horizontalPadding = Scale(narrow ? 16 : 28);
            int contentWidth = Math.Max(1, width - horizontalPadding * 2);
            int gap = Scale(12);
            bool stackedButtons = narrow && width < Scale(420);
            int buttonWidth = contentWidth;
            if (!stackedButtons)
                buttonWidth = narrow ? Math.Max(Scale(128), (contentWidth - gap) / 2) : Scale(164);

            // The wide layout reserves 360 logical pixels beside the text: two 164-wide buttons,
            // the 12 gap and some slack.
            int textWidth = narrow ? contentWidth : Math.Max(1, contentWidth - Scale(360));
            int topPadding = Scale(12);
            int titleHeight = Math.Max(Scale(28),
                MeasureWrappedTextHeight(gettingStartedTitle, textWidth) + Scale(4));
            int descriptionTop = topPadding + titleHeight + Scale(3);
            int descriptionHeight = Math.Max(Scale(narrow ? 38 : 44),
                MeasureWrappedTextHeight(gettingStartedDescription, textWidth) + Scale(6));
            int textBottom = descriptionTop + descriptionHeight;
            int buttonHeight = Math.Max(Scale(narrow ? 44 : 44),
                Math.Max(
                    MeasureWrappedTextHeight(addFirstMedicineButton, Math.Max(1, buttonWidth - Scale(48))),
                    MeasureWrappedTextHeight(openFirstPurchaseButton, Math.Max(1, buttonWidth - Scale(48)))) + Scale(12));

            gettingStartedTitle.Bounds = new Rectangle(
                horizontalPadding, topPadding, textWidth, titleHeight);
            gettingStartedDescription.Bounds = new Rectangle(
                horizontalPadding, descriptionTop, textWidth, descriptionHeight);

            int requiredHeight;
            if (stackedButtons)
            {
                int buttonTop = textBottom + Scale(12);
                int secondButtonTop = buttonTop + buttonHeight + Scale(8);
                addFirstMedicineButton.Bounds = new Rectangle(
                    horizontalPadding, buttonTop, contentWidth, buttonHeight);
                openFirstPurchaseButton.Bounds = new Rectangle(
                    horizontalPadding, secondButtonTop, contentWidth, buttonHeight);
                requiredHeight = Math.Max(Scale(202), secondButtonTop + buttonHeight + Scale(12));
            }
            else if (narrow)
            {
                int buttonTop = textBottom + Scale(12);
                addFirstMedicineButton.Bounds = new Rectangle(
                    width - horizontalPadding - buttonWidth, buttonTop, buttonWidth, buttonHeight);
                openFirstPurchaseButton.Bounds = new Rectangle(
                    horizontalPadding, buttonTop, buttonWidth, buttonHeight);
                requiredHeight = Math.Max(Scale(156), buttonTop + buttonHeight + Scale(12));
            }
            else
            {
                int buttonTop = Scale(34);
                addFirstMedicineButton.Bounds = new Rectangle(
                    width - horizontalPadding - buttonWidth, buttonTop, buttonWidth, buttonHeight);
                openFirstPurchaseButton.Bounds = new Rectangle(
                    width - horizontalPadding - buttonWidth * 2 - gap, buttonTop, buttonWidth, buttonHeight);
                requiredHeight = Math.Max(Scale(GettingStartedPanelHeight),
                    Math.Max(buttonTop + buttonHeight, textBottom) + Scale(12));
            }
            // The height depends on the wrapped text and the chosen arrangement; LayoutHomeTiles
            // reads it to place the tiles below the panel.
            gettingStartedPanel.Height = requiredHeight;
        }

        /// <summary>
        /// Measures at a fixed width with unlimited height and word wrapping, adding the
        /// right-to-left flag in right-to-left mode so wrapping matches what is drawn.
        /// </summary>
        private int MeasureWrappedTextHeight(Control control, int width)
        {
            TextFormatFlags flags = TextFormatFlags.WordBreak;
            if (!presentationLeftToRight)
                flags |= TextFormatFlags.RightToLeft;
            return TextRenderer.MeasureText(control.Text, control.Font,
                new Size(Math.Max(1, width), int.MaxValue), flags).Height;
        }

        private void BuildAlertStrip()
        {
            // These settings are provisional; LayoutHomeAlertCards sets padding, flow direction,
            // wrapping and AutoScroll again on every pass.
            alertStrip = new FlowLayoutPanel
            {
                Height = Scale(76),
                Dock = DockStyle.Top,
                BackColor = UiTheme.Background,
                Padding = new Padding(Scale(32), Scale(12), Scale(32), Scale(10)),
                FlowDirection = FlowDirection.RightToLeft,
                RightToLeft = RightToLeft.No,
                WrapContents = false,
                AutoScroll = true
            };
            panelContent.Controls.Add(alertStrip);
            alertStrip.BringToFront();
            alertStrip.Visible = false;
            alertStrip.SizeChanged += (sender, args) =>
            {
                LayoutHomeAlertCards();
                LayoutHomeTiles();
            };
        }

        /// <summary>
        /// Tag keeps the untranslated title and the Name suffix keeps the alert type, so
        /// LayoutHomeAlertCards can translate the title again and pick the count colour after a
        /// direction change.
        /// </summary>
        private Control CreateAlertCard(string title, int count, Color accent, string alertType)
        {
            AccessibleAntdActionCard card = new AccessibleAntdActionCard
            {
                Name = "homeAlertCard_" + alertType,
                Width = Scale(248),
                Height = Scale(56),
                Radius = 12,
                Shadow = 0,
                BorderWidth = 1,
                BorderColor = UiTheme.Border,
                BackColor = UiTheme.Surface,
                Margin = new Padding(0, 0, Scale(8), Scale(8)),
                Cursor = Cursors.Hand,
                AccessibleName = Present(title) + ": " + count,
                Tag = title,
                RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes
            };

            Label countLabel = new Label
            {
                Name = "homeAlertCardCount",
                Text = count.ToString(),
                AutoSize = false,
                Font = AppFonts.Create(16f, FontStyle.Bold),
                ForeColor = accent,
                BackColor = UiTheme.Surface,
                TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.No
            };
            Label titleLabel = new Label
            {
                Name = "homeAlertCardTitle",
                Text = Present(title),
                AutoSize = false,
                Font = AppFonts.Create(10f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                BackColor = UiTheme.Surface,
                TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
            };
            card.Controls.Add(titleLabel);
            card.Controls.Add(countLabel);
            // In left-to-right mode the count sits at the right edge and the title fills the rest;
            // in right-to-left mode the count is at the left. The count is at least 44 logical
            // pixels wide.
            Action layoutCard = () =>
            {
                int countWidth = Math.Max(Scale(44),
                    TextRenderer.MeasureText(countLabel.Text, countLabel.Font).Width + Scale(12));
                int indent = Scale(12);
                int gap = Scale(8);
                if (presentationLeftToRight)
                {
                    countLabel.SetBounds(card.Width - indent - countWidth, Scale(8), countWidth, card.Height - Scale(16));
                    titleLabel.SetBounds(indent, Scale(8), Math.Max(1,
                        card.Width - indent * 2 - countWidth - gap), card.Height - Scale(16));
                }
                else
                {
                    countLabel.SetBounds(indent, Scale(8), countWidth, card.Height - Scale(16));
                    titleLabel.SetBounds(indent + countWidth + gap, Scale(8), Math.Max(1,
                        card.Width - indent * 2 - countWidth - gap), card.Height - Scale(16));
                }
            };
            card.SizeChanged += (sender, args) => layoutCard();
            card.Layout += (sender, args) => layoutCard();
            layoutCard();

            // An empty alert type opens the system monitor; a specific type opens the filtered
            // details dialog.
            EventHandler clickAction = (sender, args) =>
            {
                if (string.IsNullOrWhiteSpace(alertType))
                    OpenSystemMonitor();
                else
                    OpenAlertDetails(alertType, title, accent);
            };
            card.Click += clickAction;
            titleLabel.Click += (sender, args) => card.PerformAction();
            countLabel.Click += (sender, args) => card.PerformAction();
            return card;
        }

        /// <summary>
        /// Re-localizes and sizes every card or status label, then replays the FlowLayoutPanel
        /// wrapping to find the strip height. Example: available 600 and cards 256 wide including
        /// margin give two on the first row (512) and a third on a new row; two rows of 64 plus 16
        /// padding make the height 144.
        /// </summary>
        private void LayoutHomeAlertCards()
        {
            if (alertStrip == null || alertStrip.IsDisposed) return;

            alertStrip.SuspendLayout();
            try
            {
                alertStrip.Padding = new Padding(Scale(12), Scale(8), Scale(12), Scale(8));
                alertStrip.FlowDirection = presentationLeftToRight
                    ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
                alertStrip.RightToLeft = RightToLeft.No;
                alertStrip.WrapContents = true;
                alertStrip.AutoScroll = false;
                int availableWidth = Math.Max(1,
                    alertStrip.ClientSize.Width - alertStrip.Padding.Horizontal);
                int rowCount = 1;
                int rowWidth = 0;
                int rowHeight = 0;
                int totalHeight = 0;
                foreach (Control item in alertStrip.Controls)
                {
                    AccessibleAntdActionCard card = item as AccessibleAntdActionCard;
                    if (card != null)
                    {
                        Label title = (Label)card.Controls["homeAlertCardTitle"];
                        Label count = (Label)card.Controls["homeAlertCardCount"];
                        title.Text = Present((string)card.Tag);
                        count.RightToLeft = RightToLeft.No;
                        title.ForeColor = UiTheme.Text;
                        title.BackColor = UiTheme.Surface;
                        count.BackColor = UiTheme.Surface;
                        // The colour comes from the alert type at the end of the card Name set in
                        // CreateAlertCard.
                        count.ForeColor = card.Name.EndsWith("Expired")
                            ? UiTheme.Danger
                            : card.Name.EndsWith("Expiring Soon")
                            ? UiTheme.Warning
                            : UiTheme.Primary;
                        card.BackColor = UiTheme.Surface;
                        card.Shadow = 0;
                        card.BorderColor = card.Focused ? UiTheme.Primary : UiTheme.Border;
                        title.TextAlign = presentationLeftToRight
                            ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                        card.AccessibleName = title.Text + ": " + count.Text;
                        card.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
                        int measuredWidth = TextRenderer.MeasureText(title.Text, title.Font).Width +
                            Math.Max(Scale(44), TextRenderer.MeasureText(count.Text, count.Font).Width + Scale(12)) +
                            Scale(32);
                        // Card width follows its content, at least 180 logical pixels but never
                        // wider than the row.
                        card.Width = Math.Min(Math.Max(Scale(180), measuredWidth),
                            Math.Max(1, availableWidth - card.Margin.Horizontal));
                        card.PerformLayout();
                    }
                    else
                    {
                        Label status = item as Label;
                        if (status != null)
                        {
                            if (status.Tag is string)
                                status.Text = Present((string)status.Tag);
                            status.ForeColor = UiTheme.MutedText;
                            status.BackColor = UiTheme.Background;
                            status.TextAlign = presentationLeftToRight
                                ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                        }
                        // A non-card item such as the status label spans the whole row and grows
                        // with its wrapped text.
                        item.Width = availableWidth;
                        item.Height = Math.Max(Scale(44), TextRenderer.MeasureText(
                            item.Text, item.Font, new Size(availableWidth, int.MaxValue),
                            TextFormatFlags.WordBreak).Height + Scale(8));
                    }

                    int outerWidth = item.Width + item.Margin.Horizontal;
                    if (rowWidth > 0 && rowWidth + outerWidth > availableWidth)
                    {
                        totalHeight += rowHeight;
                        rowCount++;
                        rowWidth = 0;
                        rowHeight = 0;
                    }
                    rowWidth += outerWidth;
                    rowHeight = Math.Max(rowHeight, item.Height + item.Margin.Vertical);
                }

                totalHeight += rowHeight;
                alertStrip.Height = Math.Max(Scale(AlertStripHeight),
                    alertStrip.Padding.Vertical + totalHeight);
            }
            finally
            {
                alertStrip.ResumeLayout(true);
            }
        }

        /// <summary>
        /// The caller owns the returned dialog and disposes it. The grid binds to rows directly, so
        /// the table must outlive the dialog.
        /// </summary>
        internal Form CreateAlertDetailsDialog(
            string alertType,
            DataTable rows,
            Color accent,
            Size availableSize)
        {
            if (rows == null)
                throw new ArgumentNullException("rows");
            Form dialog = new Form
            {
                Name = "homeAlertDetails",
                Text = Present(GetAlertArabicTitle(alertType)),
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96f, 96f),
                Font = AppFonts.Create(10f),
                MinimizeBox = false,
                MaximizeBox = true,
                FormBorderStyle = FormBorderStyle.Sizable,
                ClientSize = new Size(
                    Math.Min(Scale(800), Math.Max(Scale(320), availableSize.Width - Scale(48))),
                    Math.Min(Scale(480), Math.Max(Scale(240), availableSize.Height - Scale(96))))
            };

            TableLayoutPanel root = new TableLayoutPanel
            {
                Name = "alertDetailsLayout",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(Scale(12)),
                Margin = Padding.Empty
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Three rows: a fixed-height header with title and count, the grid filling the middle,
            // and a fixed footer for the close button.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Scale(96)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Scale(60)));

            AntdUI.Panel header = DesktopComponents.Card("alertDetailsHeader");
            header.Dock = DockStyle.Fill;
            header.Margin = new Padding(0, 0, 0, Scale(12));
            header.Padding = new Padding(Scale(12));
            header.Shadow = 0;
            TableLayoutPanel headings = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            headings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Scale(64)));
            Label title = new Label
            {
                Name = "alertDetailsTitle",
                Text = dialog.Text,
                AccessibleName = dialog.Text,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                AutoSize = false,
                Font = AppFonts.Create(12f, FontStyle.Bold),
                TextAlign = presentationLeftToRight
                    ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
            };
            Label countLabel = new Label
            {
                Name = "alertDetailsCount",
                Text = rows.Rows.Count.ToString(),
                AccessibleName = Present("عدد التنبيهات") + ": " + rows.Rows.Count.ToString(),
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                AutoSize = false,
                Font = AppFonts.Create(20f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            headings.Controls.Add(title, 0, 0);
            headings.Controls.Add(countLabel, 1, 0);
            header.Controls.Add(headings);

            DataGridView grid = new DataGridView
            {
                Name = "alertDetailsGrid",
                Tag = UiTheme.PreserveLocalizedCustomGridColumns,
                AutoGenerateColumns = true,
                Dock = DockStyle.Fill,
                DataSource = rows,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                Margin = Padding.Empty,
                AccessibleName = dialog.Text,
                TabIndex = 0
            };
            // Only the displayed value of the Type column is translated; the data keeps the
            // original strings, and unknown values fall through unformatted.
            grid.CellFormatting += (sender, args) =>
            {
                if (args.RowIndex < 0 || args.ColumnIndex < 0)
                    return;
                if (grid.Columns[args.ColumnIndex].Name != "Type")
                    return;
                switch (Convert.ToString(args.Value))
                {
                    case "Expired": args.Value = Present("منتهي"); break;
                    case "Expiring Soon": args.Value = Present("قريب الانتهاء"); break;
                    case "Low Stock": args.Value = Present("مخزون منخفض"); break;
                    default: return;
                }
                args.FormattingApplied = true;
            };

            Panel footer = new Panel
            {
                Name = "alertDetailsFooter",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            AntdUI.Button closeButton = DesktopComponents.Action(
                "alertDetailsClose",
                Present("إغلاق"),
                AppIcon.Close,
                false);
            closeButton.Font = AppFonts.Create(10f, FontStyle.Bold);
            closeButton.IconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            closeButton.IconSize = Scale(new Size(20, 20));
            // The close button is both AcceptButton and CancelButton, so Enter and Escape close
            // the dialog.
            closeButton.DialogResult = DialogResult.Cancel;
            closeButton.TabIndex = 1;
            closeButton.Click += (sender, args) => dialog.Close();
            footer.Controls.Add(closeButton);
            // The button sits on the leading edge: left in left-to-right mode, right in
            // right-to-left mode.
            footer.SizeChanged += (sender, args) =>
            {
                int buttonWidth = Math.Min(
                    Math.Max(Scale(120), TextRenderer.MeasureText(closeButton.Text, closeButton.Font).Width + Scale(48)),
                    Math.Max(1, footer.ClientSize.Width));
                closeButton.SetBounds(
                    presentationLeftToRight ? 0 : footer.ClientSize.Width - buttonWidth,
                    Scale(8),
                    buttonWidth,
                    Scale(44));
            };

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(grid, 0, 1);
            root.Controls.Add(footer, 0, 2);
            dialog.Controls.Add(root);
            dialog.AcceptButton = closeButton;
            dialog.CancelButton = closeButton;

            UiTheme.Apply(dialog);
            UiDirection.Apply(dialog, presentationLeftToRight);
            // Text, colours and icon placement are set again after UiTheme.Apply and
            // UiDirection.Apply, so these values take effect last.
            dialog.Text = Present(GetAlertArabicTitle(alertType));
            title.Text = dialog.Text;
            title.AccessibleName = dialog.Text;
            closeButton.Text = Present("إغلاق");
            closeButton.AccessibleName = closeButton.Text;
            root.BackColor = UiTheme.Background;
            headings.BackColor = UiTheme.Surface;
            footer.BackColor = UiTheme.Background;
            header.BackColor = UiTheme.Surface;
            title.ForeColor = UiTheme.Text;
            countLabel.ForeColor = accent;
            countLabel.RightToLeft = RightToLeft.No;
            closeButton.IconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            DesktopComponents.StyleOutlinedFooterAction(closeButton, false);
            // Below 320 pixels of client height, the header and padding shrink to leave room for
            // the grid. The count column widens to fit the count text.
            Action layoutShell = () =>
            {
                bool compact = dialog.ClientSize.Height < Scale(320);
                root.Padding = new Padding(Scale(compact ? 8 : 12));
                root.RowStyles[0].Height = Scale(compact ? 56 : 96);
                root.RowStyles[2].Height = Scale(60);
                header.Padding = new Padding(Scale(compact ? 8 : 12));
                header.Margin = new Padding(0, 0, 0, Scale(compact ? 8 : 12));
                headings.ColumnStyles[1].Width = Math.Max(Scale(64),
                    TextRenderer.MeasureText(countLabel.Text, countLabel.Font).Width + Scale(24));
            };
            dialog.ClientSizeChanged += (sender, args) => layoutShell();
            layoutShell();
            // Columns exist only after binding completes, so headers and widths are applied on
            // DataBindingComplete and again on Shown. Medicine and Message columns get 200 logical
            // pixels, the others 120.
            Action configureGrid = () =>
            {
                LocalizeAlertGrid(grid);
                grid.RowTemplate.Height = Math.Max(Scale(34), grid.Font.Height + Scale(8));
                foreach (DataGridViewRow row in grid.Rows)
                    row.Height = Math.Max(row.Height, grid.RowTemplate.Height);
                grid.ColumnHeadersHeight = Math.Max(Scale(40), grid.Font.Height + Scale(8));
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    column.Width = Scale(column.Name == "Medicine" || column.Name == "Message" ? 200 : 120);
                    column.MinimumWidth = Scale(70);
                }
            };
            grid.DataBindingComplete += (sender, args) => configureGrid();
            dialog.Shown += (sender, args) => configureGrid();
            return dialog;
        }

        /// <summary>
        /// Types outside the three known values get a generic details title.
        /// </summary>
        private string GetAlertArabicTitle(string alertType)
        {
            switch (alertType)
            {
                case "Expired": return "الأصناف المنتهية";
                case "Expiring Soon": return "الأصناف قرب الانتهاء";
                case "Low Stock": return "الأصناف منخفضة المخزون";
                default: return "تفاصيل التنبيه";
            }
        }

        /// <summary>
        /// Each column is renamed only if the bound table has it, so a missing column is skipped.
        /// </summary>
        private void LocalizeAlertGrid(DataGridView grid)
        {
            if (grid.Columns.Contains("Type")) grid.Columns["Type"].HeaderText = Present("النوع");
            if (grid.Columns.Contains("Medicine")) grid.Columns["Medicine"].HeaderText = Present("الصنف");
            if (grid.Columns.Contains("Quantity")) grid.Columns["Quantity"].HeaderText = Present("الكمية");
            if (grid.Columns.Contains("Expiry"))
            {
                grid.Columns["Expiry"].HeaderText = Present("تاريخ الانتهاء");
                grid.Columns["Expiry"].DefaultCellStyle.Format = "yyyy-MM-dd";
            }
            if (grid.Columns.Contains("Company")) grid.Columns["Company"].HeaderText = Present("الشركة");
            if (grid.Columns.Contains("Message")) grid.Columns["Message"].HeaderText = Present("التنبيه");
        }

        /// <summary>
        /// Runs from the constructor and from every ApplyPresentation. The extra tiles are created
        /// only once, and homeModuleCardsReady is set before RestoreHomeModuleAppearance, which
        /// checks it. Commands are rebound afterwards so their titles use the current language.
        /// </summary>
        private void ApplyHomeVisualPolish()
        {
            panelContent.BackColor = UiTheme.Background;
            panel1.BackColor = ScreenChrome.HeaderBackground;
            ApplyHomeLogoutAppearance();
            if (alertStrip != null)
                alertStrip.BackColor = UiTheme.Background;

            label1.Text = Present("الرئيسية");
            label1.AutoSize = false;
            label1.ForeColor = UiTheme.Text;
            label2.Text = Present("مساحة العمل اليومية");
            label2.AutoSize = false;
            label2.ForeColor = UiTheme.MutedText;
            ScreenChrome.Relayout(panel1);
            LayoutHomeHeaderActions();
            ConfigureHomeTile("DashBoard", label7, "لوحة التحكم");
            ConfigureHomeTile("pictureBox6", label9, "المشتريات");
            ConfigureHomeTile("pictureBox4", label6, "المبيعات");
            ConfigureHomeTile("butSetings", label8, "الإعدادات");
            ConfigureHomeTile("pictureBox2", label4, "الموظفون");
            ConfigureHomeTile("pictureBox1", label3, "الأدوية");
            ConfigureHomeTile("pictureBox3", label5, "العملاء والموردون");
            BuildAccountingTile();
            BuildInventoryTile();
            homeModuleCardsReady = true;
            RestoreHomeModuleAppearance();
            ApplyHomeLogoutAppearance();
            LayoutHomeTiles();
            ConfigureHomeTileAccessRules();
            ApplyHomeAccessRules();
        }

        /// <summary>
        /// The location is replaced by LayoutHomeTiles. The click reaches HomeTileIcon_Click, which
        /// reads the command that BindHomeTile stores in Tag.
        /// </summary>
        private void BuildAccountingTile()
        {
            if (accountingTile == null)
            {
                accountingTile = new AccessibleAntdButton();
                accountingTile.Name = "AccountingTile";
                accountingTile.Size = Scale(new Size(300, 160));
                accountingTile.Location = new Point(Scale(578), Scale(555));
                accountingTile.Cursor = Cursors.Hand;
                accountingTile.Click += HomeTileIcon_Click;
                panelContent.Controls.Add(accountingTile);
            }

            if (accountingLabel == null)
            {
                accountingLabel = new Label { Name = "AccountingLabel", BackColor = Color.Transparent,
                    Cursor = Cursors.Hand };
                panelContent.Controls.Add(accountingLabel);
            }

            ConfigureHomeTile("AccountingTile", accountingLabel, "المحاسبة");
        }


        private void BuildInventoryTile()
        {
            if (inventoryTile == null)
            {
                inventoryTile = new AccessibleAntdButton();
                inventoryTile.Name = "InventoryTile";
                inventoryTile.Size = Scale(new Size(300, 160));
                inventoryTile.Location = new Point(Scale(228), Scale(555));
                inventoryTile.Cursor = Cursors.Hand;
                inventoryTile.Click += HomeTileIcon_Click;
                panelContent.Controls.Add(inventoryTile);
            }

            if (inventoryLabel == null)
            {
                inventoryLabel = new Label { Name = "InventoryLabel", BackColor = Color.Transparent,
                    Cursor = Cursors.Hand };
                panelContent.Controls.Add(inventoryLabel);
            }

            ConfigureHomeTile("InventoryTile", inventoryLabel, "المخزون");
        }

        /// <summary>
        /// The icon comes from GetHomeModuleIcon by the button Name, so an unlisted name throws
        /// here.
        /// </summary>
        private void StyleHomeModuleCard(AntdUI.Button button)
        {
            if (button == null) return;
            DesktopComponents.StyleNavigationIconCard(
                button, GetHomeModuleIcon(button.Name), presentationLeftToRight);
            button.IconSize = Scale(button.IconSize);
        }

        /// <summary>
        /// Does nothing until the tiles are built; afterwards it re-applies the current direction
        /// in full.
        /// </summary>
        internal void RestoreHomePresentation()
        {
            if (!homeModuleCardsReady || IsDisposed || Disposing) return;
            AutoScroll = false;
            ApplyPresentation(presentationLeftToRight);
        }

        internal void RestoreHomeModuleAppearance()
        {
            if (!homeModuleCardsReady || IsDisposed || Disposing) return;
            foreach (AntdUI.Button button in new[] { DashBoard, pictureBox6, pictureBox4, butSetings,
                pictureBox2, pictureBox1, pictureBox3, inventoryTile, accountingTile })
            {
                if (button == null)
                    continue;
                StyleHomeModuleCard(button);
                // A tile with TabStop off was denied by ApplyHomeTileAccessState, so it stays
                // muted after restyling.
                if (!button.TabStop)
                    button.ForeColor = button.ForeHover = UiTheme.MutedText;
            }
            foreach (HomeTileAccess item in homeTileAccessItems)
            {
                item.Label.ForeColor = item.Icon.TabStop
                    ? UiTheme.Text
                    : UiTheme.MutedText;
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any unlisted name; a new tile needs a case here
        /// before StyleHomeModuleCard runs on it.
        /// </summary>
        private static AppIcon GetHomeModuleIcon(string name)
        {
            switch (name)
            {
                case "DashBoard": return AppIcon.Dashboard;
                case "pictureBox6": return AppIcon.Report;
                case "pictureBox4": return AppIcon.Sale;
                case "butSetings": return AppIcon.Settings;
                case "pictureBox2": return AppIcon.User;
                case "pictureBox1": return AppIcon.Medicine;
                case "pictureBox3": return AppIcon.User;
                case "AccountingTile": return AppIcon.Currency;
                case "InventoryTile": return AppIcon.Database;
                default: throw new ArgumentOutOfRangeException("name", name,
                    "Unknown home module icon");
            }
        }

        /// <summary>
        /// The button shows only an icon, so the accessible name and tooltip carry its meaning.
        /// </summary>
        private void ApplyHomeLogoutAppearance()
        {
            if (pictureBox5 == null || pictureBox5.IsDisposed) return;
            ApplyHeaderActionStyle(pictureBox5);
            pictureBox5.Text = string.Empty;
            pictureBox5.IconSvg = OutlinedIcons.Svg(AppIcon.Logout);
            pictureBox5.IconSize = Scale(new Size(24, 24));
            pictureBox5.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            pictureBox5.AccessibleName = Present("تسجيل الخروج");
            pictureBox5.AccessibleDescription = pictureBox5.AccessibleName;
            pictureBox5.AccessibleRole = AccessibleRole.PushButton;
            pictureBox5.TabStop = true;
            homeToolTip.SetToolTip(pictureBox5, pictureBox5.AccessibleName);
        }

        private void ConfigureHomeTile(string sourceName, Label titleLabel, string title)
        {
            // Searches only the direct children of panelContent (false), where every tile lives.
            Control[] sources = panelContent.Controls.Find(sourceName, false);
            ConfigureHomeTileLabel(titleLabel, sources.Length > 0 ? sources[0] : null, title);
        }

        private readonly List<HomeTileAccess> homeTileAccessItems = new List<HomeTileAccess>();
        /// <summary>
        /// Clears the list and rebinds from scratch, so repeated calls do not add duplicate
        /// entries. Each label's current text becomes the command title.
        /// </summary>
        private void ConfigureHomeTileAccessRules()
        {
            homeTileAccessItems.Clear();
            BindHomeTile(DashBoard, label7, AppPermission.ViewDashboard, () =>
                OpenHomeModule(AppPermission.ViewDashboard,
                    () => new Dashboard(ScreenModeSettings.LoadOpeningPreference())));
            BindHomeTile(pictureBox6, label9, AppPermission.Purchases, () =>
                OpenHomeModule(AppPermission.Purchases, () => new Purchases()));
            BindHomeTile(pictureBox4, label6, AppPermission.Sales, () =>
                OpenHomeModule(AppPermission.Sales, () => new Billing()));
            BindHomeTile(butSetings, label8, AppPermission.Settings, OpenSettingsDialog);
            BindHomeTile(pictureBox2, label4, AppPermission.ManageEmployees, () =>
                OpenHomeModule(AppPermission.ManageEmployees, () => new Agent()));
            BindHomeTile(pictureBox1, label3, AppPermission.ManageMedicines, () =>
                OpenHomeModule(AppPermission.ManageMedicines, () => new Medicine()));
            BindHomeTile(pictureBox3, label5, AppPermission.ManageManufacturers, () =>
                OpenHomeModule(AppPermission.ManageManufacturers, () => new CustomerSupplierManagementForm()));
            BindHomeTile(inventoryTile, inventoryLabel, AppPermission.Inventory, () =>
                OpenHomeModule(AppPermission.Inventory, () => new InventoryHomeForm()));
            BindHomeTile(accountingTile, accountingLabel, AppPermission.Accounting, () =>
                OpenHomeModule(AppPermission.Accounting, () => new AccountingHomeForm()));
        }

        /// <summary>
        /// Subscriptions are removed before being added, so rebinding leaves one handler per
        /// control. Missing controls are skipped and get no access entry.
        /// </summary>
        private void BindHomeTile(Control icon, Label label, AppPermission permission, Action openAction)
        {
            if (icon == null || label == null)
                return;

            string title = label.Text;
            HomeTileCommand command = new HomeTileCommand(permission, title, openAction);
            icon.Tag = command;
            label.Tag = command;
            icon.AccessibleName = title;
            string openText = presentationLeftToRight ? "Open " + title : "فتح " + title;
            icon.AccessibleDescription = openText;
            icon.AccessibleRole = AccessibleRole.PushButton;
            icon.TabStop = true;
            icon.GotFocus -= HomeModuleFocusChanged;
            icon.GotFocus += HomeModuleFocusChanged;
            icon.LostFocus -= HomeModuleFocusChanged;
            icon.LostFocus += HomeModuleFocusChanged;

            label.AccessibleName = title;
            label.AccessibleDescription = openText;
            label.Click -= HomeTileLabel_Click;
            label.Click += HomeTileLabel_Click;
            homeTileAccessItems.Add(new HomeTileAccess(icon, label, permission, title));
        }

        private void ApplyHomeAccessRules()
        {
            if (homeTileAccessItems.Count == 0)
                return;
            foreach (HomeTileAccess item in homeTileAccessItems)
            {
                bool allowed = PermissionService.CanOpen(item.Permission);
                ApplyHomeTileAccessState(item.Icon, item.Label, item.Title, allowed);
            }
        }

        /// <summary>
        /// Denied tiles stay enabled so a click still reaches ExecuteHomeTileCommand, which shows
        /// and records the denial. TabStop off removes them from keyboard navigation.
        /// </summary>
        private void ApplyHomeTileAccessState(Control icon, Label label, string title, bool allowed)
        {
            string description = presentationLeftToRight
                ? (allowed ? "Open " + title : "You do not have permission to open " + title)
                : (allowed ? "فتح " + title : "لا تملك صلاحية فتح " + title);
            icon.Enabled = true;
            icon.Cursor = allowed ? Cursors.Hand : Cursors.No;
            icon.TabStop = allowed;
            AntdUI.Button buttonIcon = icon as AntdUI.Button;
            if (buttonIcon != null)
            {
                buttonIcon.ForeColor = buttonIcon.ForeHover = allowed ? UiTheme.Primary : UiTheme.MutedText;
            }
            icon.AccessibleDescription = description;
            homeToolTip.SetToolTip(icon, description);
            label.Enabled = true;
            label.Cursor = allowed ? Cursors.Hand : Cursors.No;
            label.ForeColor = allowed ? UiTheme.Text : Color.FromArgb(140, 150, 148);
            label.AccessibleDescription = description;
            homeToolTip.SetToolTip(label, description);
        }

        private void HomeModuleFocusChanged(object sender, EventArgs e)
        {
            AntdUI.Button button = sender as AntdUI.Button;
            if (button != null)
                button.DefaultBorderColor = button.Focused ? UiTheme.Primary : UiTheme.Border;
        }

        private void HomeTileLabel_Click(object sender, EventArgs e)
        {
            ExecuteHomeTileCommand(sender as Control);
        }

        private void HomeTileIcon_Click(object sender, EventArgs e)
        {
            ExecuteHomeTileCommand(sender as Control);
        }

        /// <summary>
        /// Permission is checked again at click time, since it may have changed after the last
        /// ApplyHomeAccessRules. lastInvokedHomeTile is set only for the duration of OpenAction and
        /// cleared in a finally block.
        /// </summary>
        private void ExecuteHomeTileCommand(Control source)
        {
            HomeTileCommand command = source == null ? null : source.Tag as HomeTileCommand;
            if (command == null)
                return;
            if (!PermissionService.CanOpen(command.Permission))
            {
                ShowAccessDenied(command);
                return;
            }
            if (command.OpenAction != null)
            {
                lastInvokedHomeTile = ResolveHomeTileFocusTarget(source);
                try { command.OpenAction(); }
                finally { lastInvokedHomeTile = null; }
            }
        }

        /// <summary>
        /// Checks permission itself because it is also called directly (monitor button,
        /// getting-started buttons), not only through tile commands. It logs how long the form took
        /// to build, then shows it.
        /// </summary>
        private void OpenHomeModule(AppPermission permission, Func<Form> createForm)
        {
            string title = PermissionService.GetArabicName(permission);
            if (!PermissionService.CanOpen(permission))
            {
                ShowAccessDenied(new HomeTileCommand(permission, title, null));
                return;
            }

            Stopwatch creationClock = Stopwatch.StartNew();
            Form childForm = createForm();
            PerfTrace.Log("open-build", childForm == null ? title : childForm.GetType().Name,
                creationClock.Elapsed.TotalMilliseconds);
            ShowChild(childForm);
        }

        /// <summary>
        /// Settings opens modally over Home without hiding it, unlike the modules shown through
        /// ShowChild.
        /// </summary>
        private void OpenSettingsDialog()
        {
            if (!PermissionService.CanOpen(AppPermission.Settings))
            {
                ShowAccessDenied(new HomeTileCommand(
                    AppPermission.Settings,
                    PermissionService.GetArabicName(AppPermission.Settings),
                    null));
                return;
            }
            using (SettingsForm settings = new SettingsForm())
            {
                ScreenModeSettings.ApplyOpeningPreference(settings, this);
                settings.ShowDialog(this);
            }
        }

        /// <summary>
        /// Shows the denial to the user and writes an audit record naming the permission.
        /// </summary>
        private void ShowAccessDenied(HomeTileCommand command)
        {
            AppNotifications.Show("لا تملك صلاحية فتح " + command.Title + ".",
                "الصلاحيات", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            HomeWorkspaceService.RecordSecurityAudit("AccessDenied", "Permissions",
                "Denied module: " + command.Permission);
        }

        /// <summary>
        /// Tries bold sizes from 12.5 down in steps of 0.5 until the text fits. The loop stops
        /// before testing 8.5, so the smallest font applied is 9, and AutoEllipsis trims text that
        /// still overflows.
        /// </summary>
        private static void FitHomeTileLabelFont(Label label, int availableWidth)
        {
            if (label == null || availableWidth <= 0)
                return;

            float fontSize = 12.5f;
            Font candidate = label.Font;
            while (fontSize > 8.5f)
            {
                candidate = AppFonts.Create(fontSize, FontStyle.Bold);
                if (TextRenderer.MeasureText(label.Text ?? string.Empty, candidate).Width <= availableWidth)
                    break;
                fontSize -= 0.5f;
            }
            if (label.Font.Size != fontSize || label.Font.Style != FontStyle.Bold)
                label.Font = candidate;
        }

        /// <summary>
        /// Position and size here are relative to the tile; LayoutHomeTiles replaces them later.
        /// </summary>
        private void ConfigureHomeTileLabel(Label label, Control tile, string title)
        {
            if (label == null) return;

            label.Text = Present(title);
            label.AutoSize = false;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Font = AppFonts.Create(12.5f, FontStyle.Bold);
            label.ForeColor = UiTheme.Text;
            label.BackColor = Color.Transparent;
            label.Cursor = Cursors.Hand;
            label.AccessibleRole = AccessibleRole.PushButton;
            label.AccessibleName = label.Text;
            homeToolTip.SetToolTip(label, presentationLeftToRight ? "Open " + label.Text : "فتح " + label.Text);
            if (tile == null)
                return;

            label.Width = tile.Width + Scale(24);
            label.Height = Math.Max(Scale(40), TextRenderer.MeasureText(label.Text, label.Font).Height + Scale(12));
            label.Left = tile.Left - Scale(12);
            label.Top = tile.Bottom + Scale(10);
        }

        /// <summary>
        /// Alert counts reload after the monitor closes, since it may change the data behind them.
        /// </summary>
        private void OpenSystemMonitor()
        {
            if (!PermissionService.CanOpen(AppPermission.SystemMonitor))
            {
                ShowAccessDenied(new HomeTileCommand(
                    AppPermission.SystemMonitor,
                    PermissionService.GetArabicName(AppPermission.SystemMonitor),
                    null));
                return;
            }
            using (SystemMonitorForm monitor = new SystemMonitorForm())
                monitor.ShowDialog(this);
            RefreshAlertStrip();
        }

        /// <summary>
        /// These click handlers pass the specific control instead of sender, so the command in that
        /// control's Tag is the one used.
        /// </summary>
        private void pictureBox1_Click(object sender, EventArgs e)
        {
            ExecuteHomeTileCommand(pictureBox1);
        }

        private void pictureBox3_Click(object sender, EventArgs e)
        {
            ExecuteHomeTileCommand(pictureBox3);
        }

        private void pictureBox2_Click(object sender, EventArgs e)
        {
            ExecuteHomeTileCommand(pictureBox2);
        }

        private void pictureBox4_Click(object sender, EventArgs e)
        {
            ExecuteHomeTileCommand(pictureBox4);
        }

        private void pictureBox6_Click(object sender, EventArgs e)
        {
            ExecuteHomeTileCommand(pictureBox6);
        }

        /// <summary>
        /// Records the logout in the audit log, then closes Home.
        /// </summary>
        private void pictureBox5_Click(object sender, EventArgs e)
        {
            HomeWorkspaceService.RecordSecurityAudit("Logout", "Security", "User signed out.");
            Close();
        }

        private void DashBoard_Click(object sender, EventArgs e)
        {
            ExecuteHomeTileCommand(DashBoard);
        }

        /// <summary>
        /// Captures focus, hides Home and shows the child modally, disposing it afterwards. The
        /// finally shows Home and restores focus even if the child throws. A Shown handler logs the
        /// time from here until the child is visible.
        /// </summary>
        private void ShowChild(Form childForm)
        {
            Control homeFocusTarget = CaptureHomeFocusTarget();
            Hide();
            string childName = childForm == null ? "null" : childForm.GetType().Name;
            Stopwatch shownClock = Stopwatch.StartNew();
            if (childForm != null)
                childForm.Shown += (a, b) => PerfTrace.Log("open-shown", childName,
                    shownClock.Elapsed.TotalMilliseconds);
            try
            {
                using (childForm)
                {
                    ScreenModeSettings.ApplyOpeningPreference(childForm, this);
                    childForm.ShowDialog(this);
                }
                if (!IsDisposed)
                    RefreshAfterChildClosed();
            }
            finally
            {
                if (!IsDisposed && !Disposing) Show();
                RestoreHomeFocusTarget(homeFocusTarget);
            }
        }

        /// <summary>
        /// Virtual, so a derived form can change what refreshes after a child closes.
        /// </summary>
        protected virtual void RefreshAfterChildClosed()
        {
            RefreshAlertStrip();
            RefreshGettingStartedPanelAsync();
        }

        /// <summary>
        /// A label's command maps back to its tile icon, so focus returns to the focusable tile
        /// rather than the label.
        /// </summary>
        private Control ResolveHomeTileFocusTarget(Control source)
        {
            if (source == null)
                return null;

            HomeTileCommand command = source.Tag as HomeTileCommand;
            if (command != null)
            {
                foreach (HomeTileAccess item in homeTileAccessItems)
                {
                    if (item.Icon.Tag == command)
                        return item.Icon;
                }
            }
            return source;
        }

        /// <summary>
        /// Walks down the ContainsFocus chain to the focused control, falling back to ActiveControl
        /// or the form itself.
        /// </summary>
        internal Control CaptureHomeFocusTarget()
        {
            if (lastInvokedHomeTile != null && !lastInvokedHomeTile.IsDisposed)
                return lastInvokedHomeTile;

            Control current = this;
            while (true)
            {
                Control containing = null;
                foreach (Control child in current.Controls)
                {
                    if (child.Focused)
                        return child;
                    if (child.ContainsFocus)
                    {
                        containing = child;
                        break;
                    }
                }
                if (containing == null)
                    return current != this ? current : (ActiveControl ?? this);
                current = containing;
            }
        }

        /// <summary>
        /// Skips targets that were disposed or cannot take focus, for example a tile hidden while
        /// the child was open.
        /// </summary>
        internal void RestoreHomeFocusTarget(Control target)
        {
            if (IsDisposed || Disposing || target == null || target.IsDisposed || !target.CanFocus)
                return;
            target.Focus();
        }

        private void butSetings_Click(object sender, EventArgs e)
        {
            ExecuteHomeTileCommand(butSetings);
        }

        /// <summary>
        /// Fills the content area with a vertical gradient from the theme background to the surface
        /// colour.
        /// </summary>
        private void panelContent_Paint(object sender, PaintEventArgs e)
        {
            Rectangle bounds = panelContent.ClientRectangle;
            using (System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                bounds, UiTheme.Background, UiTheme.Surface, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(brush, bounds);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Positions, sizes and texts here are starting values: the layout methods replace the
        /// bounds, and ConfigureHomeTileLabel replaces the captions. Tiles start with TabStop off
        /// until BindHomeTile and the access rules set it.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.pictureBox5 = new telvitia.AccessibleAntdButton();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.panelContent = new System.Windows.Forms.Panel();
            this.butSetings = new telvitia.AccessibleAntdButton();
            this.DashBoard = new telvitia.AccessibleAntdButton();
            this.pictureBox6 = new telvitia.AccessibleAntdButton();
            this.label9 = new System.Windows.Forms.Label();
            this.pictureBox4 = new telvitia.AccessibleAntdButton();
            this.pictureBox3 = new telvitia.AccessibleAntdButton();
            this.pictureBox2 = new telvitia.AccessibleAntdButton();
            this.pictureBox1 = new telvitia.AccessibleAntdButton();
            this.panel1.SuspendLayout();
            this.panelContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(33)))), ((int)(((byte)(105)))), ((int)(((byte)(92)))));
            this.panel1.Controls.Add(this.pictureBox5);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 9.25F);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1463, 88);
            this.panel1.TabIndex = 0;
            // 
            // pictureBox5
            // 
            this.pictureBox5.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.pictureBox5.Location = new System.Drawing.Point(1356, 21);
            this.pictureBox5.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pictureBox5.Name = "pictureBox5";
            this.pictureBox5.Size = new System.Drawing.Size(75, 54);
            this.pictureBox5.TabIndex = 9;
            this.pictureBox5.TabStop = true;
            this.pictureBox5.Click += new System.EventHandler(this.pictureBox5_Click);
            // 
            // label2
            // 
            this.label2.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 11.25F);
            this.label2.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label2.Location = new System.Drawing.Point(699, 57);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(71, 32);
            this.label2.TabIndex = 2;
            this.label2.Text = "الرئيسية";
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 18F, System.Drawing.FontStyle.Bold);
            this.label1.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label1.Location = new System.Drawing.Point(539, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(253, 52);
            this.label1.TabIndex = 1;
            this.label1.Text = "نظام إدارة الصيدلية";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.BackColor = System.Drawing.Color.Transparent;
            this.label3.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 22.2F, System.Drawing.FontStyle.Bold);
            this.label3.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            this.label3.Location = new System.Drawing.Point(772, 478);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(124, 64);
            this.label3.TabIndex = 1;
            this.label3.Text = "الأدوية";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.BackColor = System.Drawing.Color.Transparent;
            this.label4.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 22.2F, System.Drawing.FontStyle.Bold);
            this.label4.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            this.label4.Location = new System.Drawing.Point(425, 478);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(175, 64);
            this.label4.TabIndex = 3;
            this.label4.Text = "الموظفون";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.BackColor = System.Drawing.Color.Transparent;
            this.label5.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 22.2F, System.Drawing.FontStyle.Bold);
            this.label5.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            this.label5.Location = new System.Drawing.Point(1100, 478);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(146, 64);
            this.label5.TabIndex = 5;
            this.label5.Text = "الشركات";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.BackColor = System.Drawing.Color.Transparent;
            this.label6.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 22.2F, System.Drawing.FontStyle.Bold);
            this.label6.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            this.label6.Location = new System.Drawing.Point(1165, 205);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(156, 64);
            this.label6.TabIndex = 7;
            this.label6.Text = "المبيعات";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.BackColor = System.Drawing.Color.Transparent;
            this.label7.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 22.2F, System.Drawing.FontStyle.Bold);
            this.label7.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            this.label7.Location = new System.Drawing.Point(100, 205);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(211, 64);
            this.label7.TabIndex = 11;
            this.label7.Text = "لوحة التحكم";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.BackColor = System.Drawing.Color.Transparent;
            this.label8.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 22.2F, System.Drawing.FontStyle.Bold);
            this.label8.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            this.label8.Location = new System.Drawing.Point(110, 478);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(169, 64);
            this.label8.TabIndex = 13;
            this.label8.Text = "الإعدادات";
            // 
            // panelContent
            // 
            this.panelContent.AutoScroll = true;
            this.panelContent.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(244)))), ((int)(((byte)(249)))), ((int)(((byte)(246)))));
            this.panelContent.Controls.Add(this.butSetings);
            this.panelContent.Controls.Add(this.label8);
            this.panelContent.Controls.Add(this.label7);
            this.panelContent.Controls.Add(this.DashBoard);
            this.panelContent.Controls.Add(this.pictureBox6);
            this.panelContent.Controls.Add(this.label9);
            this.panelContent.Controls.Add(this.pictureBox4);
            this.panelContent.Controls.Add(this.label6);
            this.panelContent.Controls.Add(this.pictureBox3);
            this.panelContent.Controls.Add(this.label5);
            this.panelContent.Controls.Add(this.pictureBox2);
            this.panelContent.Controls.Add(this.label4);
            this.panelContent.Controls.Add(this.pictureBox1);
            this.panelContent.Controls.Add(this.label3);
            this.panelContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelContent.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 9.25F);
            this.panelContent.ImeMode = System.Windows.Forms.ImeMode.On;
            this.panelContent.Location = new System.Drawing.Point(0, 88);
            this.panelContent.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new System.Drawing.Size(1463, 735);
            this.panelContent.TabIndex = 12;
            this.panelContent.Paint += new System.Windows.Forms.PaintEventHandler(this.panelContent_Paint);
            // 
            // butSetings
            // 
            this.butSetings.Location = new System.Drawing.Point(88, 318);
            this.butSetings.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.butSetings.Name = "butSetings";
            this.butSetings.Size = new System.Drawing.Size(230, 130);
            this.butSetings.TabIndex = 12;
            this.butSetings.TabStop = false;
            this.butSetings.Click += new System.EventHandler(this.butSetings_Click);
            // 
            // DashBoard
            // 
            this.DashBoard.Location = new System.Drawing.Point(74, 35);
            this.DashBoard.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.DashBoard.Name = "DashBoard";
            this.DashBoard.Size = new System.Drawing.Size(300, 160);
            this.DashBoard.TabIndex = 10;
            this.DashBoard.TabStop = false;
            this.DashBoard.Click += new System.EventHandler(this.DashBoard_Click);
            // 
            // pictureBox6
            // 
            this.pictureBox6.Location = new System.Drawing.Point(578, 35);
            this.pictureBox6.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pictureBox6.Name = "pictureBox6";
            this.pictureBox6.Size = new System.Drawing.Size(300, 160);
            this.pictureBox6.TabIndex = 14;
            this.pictureBox6.TabStop = false;
            this.pictureBox6.Click += new System.EventHandler(this.pictureBox6_Click);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.BackColor = System.Drawing.Color.Transparent;
            this.label9.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 22.2F, System.Drawing.FontStyle.Bold);
            this.label9.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            this.label9.Location = new System.Drawing.Point(610, 205);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(182, 64);
            this.label9.TabIndex = 15;
            this.label9.Text = "المشتريات";
            // 
            // pictureBox4
            // 
            this.pictureBox4.Location = new System.Drawing.Point(1080, 35);
            this.pictureBox4.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.Size = new System.Drawing.Size(300, 160);
            this.pictureBox4.TabIndex = 8;
            this.pictureBox4.TabStop = false;
            this.pictureBox4.Click += new System.EventHandler(this.pictureBox4_Click);
            // 
            // pictureBox3
            // 
            this.pictureBox3.Location = new System.Drawing.Point(1110, 318);
            this.pictureBox3.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(230, 130);
            this.pictureBox3.TabIndex = 6;
            this.pictureBox3.TabStop = false;
            this.pictureBox3.Click += new System.EventHandler(this.pictureBox3_Click);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Location = new System.Drawing.Point(430, 318);
            this.pictureBox2.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(230, 130);
            this.pictureBox2.TabIndex = 4;
            this.pictureBox2.TabStop = false;
            this.pictureBox2.Click += new System.EventHandler(this.pictureBox2_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(772, 318);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(230, 130);
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            // 
            // Home
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 26F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1463, 823);
            this.Controls.Add(this.panelContent);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("IBM Plex Sans Arabic", 9.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.Name = "Home";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "الرئيسية";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panelContent.ResumeLayout(false);
            this.panelContent.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
