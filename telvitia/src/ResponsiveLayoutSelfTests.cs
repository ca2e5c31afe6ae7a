/*
 * Self-tests for pharmacy forms, run in hidden or transparent windows and against preview or probe
 * services, with no SQL. The notification checks loop over both themes and both text directions.
 * In each case they plant stale results, a live CancellationTokenSource and a read session into a
 * form's private fields by reflection, then call SessionContext.Start again and require that the
 * form has cancelled the token and dropped all of it; disposal must cancel a second planted token.
 * Other members group checks, drive window-state changes through the shared opening preference,
 * and restart the executable to confirm that preference persists.
 */
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// SendMessageW imported under this name; the parameters take a can-undo flag as wParam and
        /// the text as lParam, and CharSet.Unicode marshals the string as UTF-16 to match the W
        /// entry point.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr ReplaceVoucherSelection(IntPtr handle, uint message, IntPtr canUndo, string text);
        /// <summary>
        /// Creates a memory device context so a font can be selected into it without any window.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        /// <summary>
        /// Returns the object previously selected into the DC, which has to be selected back before
        /// the DC is deleted.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
        /// <summary>
        /// Copies up to count characters of the face name of the font currently selected in the DC
        /// into the buffer.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetTextFace(IntPtr dc, int count, StringBuilder name);
        /// <summary>
        /// Releases a GDI object such as an HFONT; the object must no longer be selected into a
        /// live DC.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr value);
        /// <summary>
        /// Releases the DC made by CreateCompatibleDC.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);
        // Mono has neither SendMessageW nor these gdi32 calls; there the selection is replaced
        // through the text box's SelectedText and the face is read from a bitmap's Graphics.
        private static readonly bool NativeReplace = NativeEntryPoint.Exists(typeof(ResponsiveLayoutSelfTests), nameof(ReplaceVoucherSelection));
        /// <summary>
        /// One probe stands for the whole gdi32 group: if CreateCompatibleDC resolves, the other
        /// four calls above are assumed to resolve as well.
        /// </summary>
        private static readonly bool NativeFace = NativeEntryPoint.Exists(typeof(ResponsiveLayoutSelfTests), nameof(CreateCompatibleDC));
        /// <summary>
        /// LOGFONT as Font.ToLogFont fills it; Auto matches the face name's encoding on each platform.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private sealed class LogFont
        {
            /// <summary>
            /// Field order and widths follow the Win32 LOGFONT layout, so sequential marshaling
            /// lines each field up with the native struct.
            /// </summary>
            internal int Height, Width, Escapement, Orientation, Weight;
            internal byte Italic, Underline, StrikeOut, CharacterSet, OutPrecision, ClipPrecision, Quality, PitchAndFamily;
            /// <summary>
            /// 32 characters is the fixed face-name buffer of LOGFONT, terminator included, so
            /// longer names are cut off.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string FaceName = "";
        }
        /// <summary>
        /// Checks that a session notification empties the integrity form at once, and that disposal
        /// cancels any pending read.
        /// </summary>
        public static void VerifyInventoryIntegrityNotificationOnly()
        {
            // The theme setting is changed for every case, so the original value is captured here
            // and put back in the finally block, even if a case throws.
            string savedTheme = Properties.Setings.Default.ThemeMode;
            // The planted fields are private instance members, so every field lookup below uses
            // these flags.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                // Two themes times two directions gives four cases, each with a fresh form.
                foreach (string themeMode in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    // The first Start gives the form a session to build under; a second Start
                    // further down is the event under test.
                    SessionContext.Start("integrity-notification", "Manager", "fixture");
                    using (InventoryIntegrityForm form = new InventoryIntegrityForm(false))
                    {
                        // Public is added to the flags, so the lookup finds ApplyPresentation
                        // whatever its visibility.
                        MethodInfo apply = typeof(InventoryIntegrityForm).GetMethod("ApplyPresentation", flags | BindingFlags.Public);
                        apply.Invoke(form, new object[] { english });
                        Prepare(form, new Size(960, 640));
                        // Reading Handle creates the native window without showing it, so the form
                        // behaves as if live while it stays hidden.
                        IntPtr handle = form.Handle;
                        DataGridView grid = Require<DataGridView>(form, "inventoryIntegrityGrid");
                        MethodInfo createIssues = typeof(InventoryIntegrityForm).GetMethod(
                            "CreatePreviewIssues", BindingFlags.Static | BindingFlags.NonPublic);
                        // The static preview issues fill the grid, so a later null DataSource
                        // proves the notification cleared it.
                        grid.DataSource = createIssues.Invoke(null, null);
                        // The token is copied out before the source is planted, so cancellation
                        // can still be observed if the form disposes or replaces the source.
                        CancellationTokenSource oldCts = new CancellationTokenSource();
                        CancellationToken oldToken = oldCts.Token;
                        typeof(InventoryIntegrityForm).GetField("readCancellation", flags).SetValue(form, oldCts);
                        // A read session over a probe service, whose delegates all return true,
                        // stands in for an open read so its removal can be checked.
                        InventoryIntegrityReadSession oldSession = new InventoryIntegrityReadSession(
                            new InventoryIntegrityReadService(new InventoryIntegrityReadProbe(), actor => true),
                            new OperationActor { UserName = "fixture", UserRole = "Manager" }, () => true);
                        typeof(InventoryIntegrityForm).GetField("readSession", flags).SetValue(form, oldSession);
                        // Starting the session again while the form is open is the trigger. The
                        // check after it expects the old token cancelled, the grid unbound and the
                        // readSession field null.
                        SessionContext.Start("integrity-notification", "Manager", "fixture");
                        if (!oldToken.IsCancellationRequested || grid.DataSource != null ||
                            typeof(InventoryIntegrityForm).GetField("readSession", flags).GetValue(form) != null)
                        {
                            throw new Exception("Integrity notification retained results, read session or pending request.");
                        }
                        // A second source is planted after the notification to check that
                        // disposal, not the earlier notification, does the cancelling.
                        CancellationTokenSource newCts = new CancellationTokenSource();
                        CancellationToken newToken = newCts.Token;
                        typeof(InventoryIntegrityForm).GetField("readCancellation", flags).SetValue(form, newCts);
                        // Disposed explicitly so the token can be checked inside the using block.
                        form.Dispose();
                        if (!newToken.IsCancellationRequested) throw new Exception("Integrity disposal retained pending request.");
                    }
                }
            }
            finally
            {
                // The session and theme are reset even on failure, so later tests start from the
                // saved state.
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = savedTheme;
            }
            Console.WriteLine("PASS inventory integrity immediate session result clear/read cancellation/fresh session/disposal; both themes/directions; no SQL/native keys.");
        }
        /// <summary>
        /// Same notification and disposal protocol as the integrity check, but applied to the
        /// alerts form. Here the check also requires that the print and export buttons are
        /// disabled.
        /// </summary>
        public static void VerifyInventoryAlertNotificationOnly()
        {
            string savedTheme = Properties.Setings.Default.ThemeMode;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                foreach (string themeMode in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    SessionContext.Start("alert-notification", "Manager", "fixture");
                    using (InventoryAlertsForm form = new InventoryAlertsForm(true))
                    {
                        form.ApplyPresentation(english);
                        Prepare(form, new Size(960, 640));
                        IntPtr handle = form.Handle;
                        // A one-column, one-row table of stale content; any row left after the
                        // notification makes the test fail.
                        DataTable oldReport = new DataTable();
                        oldReport.Columns.Add("الصنف");
                        oldReport.Rows.Add("بيانات قديمة");
                        // BindGrid lives on the InventoryDataForm base class, so it is looked up
                        // there and invoked on the derived form with the table and a null second
                        // argument.
                        typeof(InventoryDataForm).GetMethod("BindGrid", flags).Invoke(form, new object[] { oldReport, null });
                        CancellationTokenSource oldCts = new CancellationTokenSource();
                        CancellationToken oldToken = oldCts.Token;
                        typeof(InventoryAlertsForm).GetField("alertReadCancellation", flags).SetValue(form, oldCts);
                        // The alert session wraps an async read probe and allows every actor, so
                        // no database is touched.
                        InventoryAlertReadSession oldSession = new InventoryAlertReadSession(
                            new InventoryAlertReadService(new InventoryAlertAsyncReadProbe(), actor => true),
                            new OperationActor { UserName = "fixture", UserRole = "Manager" }, () => true);
                        typeof(InventoryAlertsForm).GetField("alertReadSession", flags).SetValue(form, oldSession);
                        // Restart of the session under test; the form must react before control
                        // returns here.
                        SessionContext.Start("alert-notification", "Manager", "fixture");
                        // currentTable is read back from the base class, because the notification
                        // is expected to leave an empty table rather than a null one, and Rows is
                        // read without a null check.
                        DataTable remaining = (DataTable)typeof(InventoryDataForm).GetField("currentTable", flags).GetValue(form);
                        // Any one of the stale report rows, an uncancelled token, a remaining
                        // session or an enabled print or export button fails the case.
                        if (!oldToken.IsCancellationRequested || remaining.Rows.Count != 0 ||
                            typeof(InventoryAlertsForm).GetField("alertReadSession", flags).GetValue(form) != null ||
                            Require<AntdUI.Button>(form, "inventoryAlertsPrint").Enabled ||
                            Require<AntdUI.Button>(form, "inventoryAlertsExport").Enabled)
                        {
                            throw new Exception("Alert notification retained report, output action, read session or pending request.");
                        }
                        // The new token must be cancelled by Dispose alone.
                        CancellationTokenSource newCts = new CancellationTokenSource();
                        CancellationToken newToken = newCts.Token;
                        typeof(InventoryAlertsForm).GetField("alertReadCancellation", flags).SetValue(form, newCts);
                        form.Dispose();
                        if (!newToken.IsCancellationRequested) throw new Exception("Alert disposal retained request.");
                    }
                }
            }
            finally
            {
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = savedTheme;
            }
            Console.WriteLine("PASS inventory alert immediate result/output clear, read cancellation/session reset/disposal; both themes/directions; no SQL/native keys.");
        }
        /// <summary>
        /// Same protocol for the movement form, plus a check that the medicine list is emptied by
        /// the notification.
        /// </summary>
        public static void VerifyInventoryMovementNotificationOnly()
        {
            string savedTheme = Properties.Setings.Default.ThemeMode;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                foreach (string themeMode in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    // This check reuses the session name of the alert check; only the repeated
                    // Start matters here.
                    SessionContext.Start("alert-notification", "Manager", "fixture");
                    using (InventoryMovementForm form = new InventoryMovementForm(true))
                    {
                        form.ApplyPresentation(english);
                        Prepare(form, new Size(960, 640));
                        IntPtr handle = form.Handle;
                        DataTable oldReport = new DataTable();
                        oldReport.Columns.Add("الصنف");
                        oldReport.Rows.Add("بيانات قديمة");
                        typeof(InventoryDataForm).GetMethod("BindGrid", flags).Invoke(form, new object[] { oldReport, null });
                        CancellationTokenSource oldCts = new CancellationTokenSource();
                        CancellationToken oldToken = oldCts.Token;
                        typeof(InventoryMovementForm).GetField("movementCancellation", flags).SetValue(form, oldCts);
                        // The posting session takes a context probe, the fixture actor, an
                        // always-true delegate and a null fourth argument.
                        InventoryPostingSession oldSession = new InventoryPostingSession(
                            new InventoryContextProbe(), new OperationActor { UserName = "fixture", UserRole = "Manager" }, () => true, null);
                        typeof(InventoryMovementForm).GetField("movementSession", flags).SetValue(form, oldSession);
                        // A leftover combo item is planted so the check below can require
                        // Items.Count to fall back to 0.
                        Require<ComboBox>(form, "inventoryMovementMedicine").Items.Add("Previous medicine");
                        SessionContext.Start("alert-notification", "Manager", "fixture");
                        DataTable remaining = (DataTable)typeof(InventoryDataForm).GetField("currentTable", flags).GetValue(form);
                        // The combo count comes first, so a retained medicine list fails the case
                        // before the other conditions are read.
                        if (Require<ComboBox>(form, "inventoryMovementMedicine").Items.Count != 0 || !oldToken.IsCancellationRequested ||
                            remaining.Rows.Count != 0 ||
                            typeof(InventoryMovementForm).GetField("movementSession", flags).GetValue(form) != null ||
                            Require<AntdUI.Button>(form, "inventoryMovementPrint").Enabled ||
                            Require<AntdUI.Button>(form, "inventoryMovementExport").Enabled)
                        {
                            throw new Exception("Movement notification retained report, output action, read session or pending request.");
                        }
                        CancellationTokenSource newCts = new CancellationTokenSource();
                        CancellationToken newToken = newCts.Token;
                        typeof(InventoryMovementForm).GetField("movementCancellation", flags).SetValue(form, newCts);
                        form.Dispose();
                        // Disposal must cancel the source planted after the notification.
                        if (!newToken.IsCancellationRequested) throw new Exception("Movement disposal retained request.");
                    }
                }
            }
            finally
            {
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = savedTheme;
            }
            Console.WriteLine("PASS inventory movement immediate result/output clear, read cancellation/session reset/disposal; both themes/directions; no SQL/native keys.");
        }
        /// <summary>
        /// Runs the notification protocol for the summary and turnover forms, which share
        /// InventoryDataForm. The field and control names are built from a prefix chosen per form.
        /// </summary>
        public static void VerifyInventoryReportNotificationOnly()
        {
            string savedTheme = Properties.Setings.Default.ThemeMode;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                foreach (string themeMode in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                foreach (bool summary in new[] { true, false })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    SessionContext.Start("report-notification", "Manager", "fixture");
                    // The cast on the first branch gives the conditional a common type,
                    // InventoryDataForm, so one using block serves both forms.
                    using (InventoryDataForm form = summary
                               ? (InventoryDataForm)new InventoryMovementSummaryForm(true)
                               : new InventoryTurnoverForm(true))
                    {
                        Type formType = form.GetType();
                        // The prefix selects per-form private fields: for the summary form, scope
                        // + "ReadCancellation" resolves to "summaryReadCancellation"; for
                        // turnover, to "turnoverReadCancellation".
                        string scope = summary ? "summary" : "turnover";
                        // ApplyPresentation is looked up on the concrete type, since each form
                        // declares its own.
                        formType.GetMethod("ApplyPresentation", flags | BindingFlags.Public).Invoke(form, new object[] { english });
                        Prepare(form, new Size(960, 640));
                        IntPtr handle = form.Handle;
                        DataTable oldReport = new DataTable();
                        oldReport.Columns.Add("الصنف");
                        oldReport.Rows.Add("بيانات قديمة");
                        typeof(InventoryDataForm).GetMethod("BindGrid", flags).Invoke(form, new object[] { oldReport, null });
                        CancellationTokenSource oldCts = new CancellationTokenSource();
                        CancellationToken oldToken = oldCts.Token;
                        formType.GetField(scope + "ReadCancellation", flags).SetValue(form, oldCts);
                        // Both forms take the same operational-report session type, so one
                        // construction serves either branch.
                        InventoryOperationalReportReadSession oldSession = new InventoryOperationalReportReadSession(
                            new InventoryOperationalReportReadService(new InventoryOperationalReportReadProbe(), actor => true),
                            new OperationActor { UserName = "fixture", UserRole = "Manager" }, () => true);
                        formType.GetField(scope + "ReadSession", flags).SetValue(form, oldSession);
                        SessionContext.Start("report-notification", "Manager", "fixture");
                        DataTable remaining = (DataTable)typeof(InventoryDataForm).GetField("currentTable", flags).GetValue(form);
                        // Button names use a longer prefix than the fields: the summary form's
                        // print button is "inventorySummaryPrint" and its export button
                        // "inventorySummaryExport".
                        string outputScope = summary ? "inventorySummary" : "inventoryTurnover";
                        if (!oldToken.IsCancellationRequested || remaining.Rows.Count != 0 ||
                            formType.GetField(scope + "ReadSession", flags).GetValue(form) != null ||
                            Require<AntdUI.Button>(form, outputScope + "Print").Enabled ||
                            Require<AntdUI.Button>(form, outputScope + "Export").Enabled)
                        {
                            // The scope is added to the message to show which of the two forms
                            // failed.
                            throw new Exception("Inventory report notification retained results, output or request: " + scope);
                        }
                        CancellationTokenSource newCts = new CancellationTokenSource();
                        CancellationToken newToken = newCts.Token;
                        formType.GetField(scope + "ReadCancellation", flags).SetValue(form, newCts);
                        form.Dispose();
                        if (!newToken.IsCancellationRequested)
                        {
                            throw new Exception("Inventory report disposal retained request: " + scope);
                        }
                    }
                }
            }
            finally
            {
                SessionContext.Clear();
                Properties.Setings.Default.ThemeMode = savedTheme;
            }
            Console.WriteLine("PASS inventory summary/turnover immediate results/output clear, cancellation/session reset/disposal; both themes/directions; no SQL/native keys.");
        }
        /// <summary>
        /// Runs three settings checks by name through RunLayoutCheck, in this order.
        /// </summary>
        public static void VerifySettingsCardsOnly()
        {
            RunLayoutCheck("VerifySettingsCards", VerifySettingsCards);
            RunLayoutCheck("VerifySettingsNativeViewportOnly", VerifySettingsNativeViewportOnly);
            RunLayoutCheck("VerifySettingsScrollNavigationOnly", VerifySettingsScrollNavigationOnly);
        }
        /// <summary>
        /// Chart checks in order: session context, then refresh and accepted presentation, then
        /// layout, then the accounting home screen.
        /// </summary>
        public static void VerifyChartSessionOnly()
        {
            VerifyChartSessionContext();
            VerifyChartRefreshAndAcceptedPresentation();
            VerifyChartOfAccountsLayout();
            VerifyAccountingHomePresentation();
        }
        /// <summary>
        /// Quick-journal checks: session context, then read and presentation, then layout.
        /// </summary>
        public static void VerifyQuickJournalSessionOnly()
        {
            VerifyQuickJournalSessionContext();
            VerifyQuickJournalReadAndPresentation();
            VerifyJournalEntriesQuickLayout();
        }
        /// <summary>
        /// Groups the window-chrome, accessibility-entry and restart-persistence checks of the
        /// opening preference.
        /// </summary>
        internal static void VerifyOpeningPreferenceOnly()
        {
            VerifyWindowChromePolicy();
            VerifyAccessibilitySettingsEntry();
            VerifyOpeningPreferencePersistsAcrossRestart();
        }
        /// <summary>
        /// Groups the shown-form integration check with the business and compact opening matrices.
        /// </summary>
        internal static void VerifyOpeningPreferenceShownOnly()
        {
            VerifyOpeningPreferenceShownIntegration();
            VerifyBusinessOpeningMatrix();
            VerifyCompactOpeningMatrix();
        }
        /// <summary>
        /// Checks that Delete pressed on the hidden dashboard's invoice history leaves both the
        /// grid and its DataTable unchanged. Failures are counted across all four theme and
        /// direction cases and reported together.
        /// </summary>
        internal static void VerifyDashboardHistoryReadOnlyOnly()
        {
            string savedTheme = Properties.Setings.Default.ThemeMode;
            int cases = 0;
            int failures = 0;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    using (DashboardPreview form = new DashboardPreview())
                    {
                        form.ApplyPresentation(english);
                        DataGridView grid = Require<DataGridView>(form, "CustomerGV");
                        // The preview form is expected to bind a DataTable; the cast fails if it
                        // binds anything else.
                        DataTable source = (DataTable)grid.DataSource;
                        // ItemArray returns a new array on each call, so this keeps a snapshot of
                        // every row's values to compare after the key press.
                        object[][] expectedRows = source.Rows.Cast<DataRow>().Select(row => row.ItemArray).ToArray();
                        // A form that is never shown has no binding context of its own, so one is
                        // set on form and grid to let the grid build rows from its DataSource.
                        form.BindingContext = new BindingContext();
                        grid.BindingContext = form.BindingContext;
                        IntPtr handle = grid.Handle;
                        // The fixture must give exactly two invoices on a form that is still
                        // hidden; anything else is a broken setup, not a protection failure.
                        if (form.Visible || expectedRows.Length != 2 || grid.Rows.Count != 2)
                        {
                            throw new InvalidOperationException("Hidden dashboard history fixture did not bind two invoices.");
                        }
                        grid.ClearSelection();
                        // A current cell and a selected first row give Delete a target, as a
                        // user's selection would.
                        grid.CurrentCell = grid.Rows[0].Cells[0];
                        grid.Rows[0].Selected = true;
                        // The grid's protected key handler is invoked by reflection with a Delete
                        // key, which drives the grid's own delete path without desktop input. The
                        // handled result is only logged.
                        bool handled = (bool)typeof(DataGridView).GetMethod(
                            "ProcessDataGridViewKey", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(grid, new object[] { new KeyEventArgs(Keys.Delete) });
                        Console.WriteLine("Dashboard history Delete: theme=" + theme
                                          + "; english=" + english
                                          + "; gridRows=" + grid.Rows.Count
                                          + "; sourceRows=" + source.Rows.Count
                                          + "; allowDelete=" + grid.AllowUserToDeleteRows
                                          + "; handled=" + handled);
                        // Protection means the grid is read-only and refuses adds and deletes,
                        // both row counts still match the snapshot, and the form never became
                        // visible.
                        bool valuesUnchanged = grid.ReadOnly
                                               && !grid.AllowUserToAddRows
                                               && !grid.AllowUserToDeleteRows
                                               && source.Rows.Count == expectedRows.Length
                                               && grid.Rows.Count == expectedRows.Length
                                               && !form.Visible;
                        for (int i = 0; valuesUnchanged && i < source.Rows.Count; i++)
                        {
                            // RowState is tested first because reading ItemArray of a deleted row
                            // throws; && skips that read once a deletion is found.
                            valuesUnchanged &= source.Rows[i].RowState != DataRowState.Deleted
                                               && ((object[])source.Rows[i].ItemArray).SequenceEqual(expectedRows[i]);
                        }
                        // A failing case is counted rather than thrown, so every case still runs
                        // and is logged.
                        if (!valuesUnchanged) failures++;
                        cases++;
                    }
                }
                // With all four cases run, a failure message reads, for example, "in 1 of 4
                // cases".
                if (failures > 0)
                {
                    throw new InvalidOperationException("Dashboard history Delete changed local invoice rows in "
                                                        + failures + " of " + cases + " cases.");
                }
                Console.WriteLine("PASS dashboard history row protection: " + cases
                                  + " theme/direction cases; every invoice value retained; hidden preview, no SQL or desktop input.");
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = savedTheme;
                // UiTheme.Apply runs on a throwaway form after the saved theme is restored.
                using (Form owner = new Form()) UiTheme.Apply(owner);
            }
        }
        /// <summary>
        /// Checks that the dashboard opens in the preferred state and that later user actions and
        /// language or theme refreshes keep that state. Eight cases cover two themes, two
        /// directions and both opening modes.
        /// </summary>
        internal static void VerifyDashboardOpeningOnly()
        {
            bool savedMaximized = Properties.Setings.Default.OpenScreensMaximized;
            string savedTheme = Properties.Setings.Default.ThemeMode;
            int cases = 0;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                foreach (bool maximizeOpening in new[] { false, true })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    Properties.Setings.Default.OpenScreensMaximized = maximizeOpening;
                    // A real Show is needed for real window states; zero opacity and no taskbar
                    // entry keep the window out of sight.
                    using (DashboardPreview form = new DashboardPreview(maximizeOpening)
                    {
                        ShowInTaskbar = false,
                        Opacity = 0
                    })
                    {
                        form.ApplyPresentation(english);
                        form.Show();
                        // DoEvents lets the show and state-change messages run before WindowState
                        // is read.
                        Application.DoEvents();
                        FormWindowState expected = maximizeOpening
                            ? FormWindowState.Maximized
                            : FormWindowState.Normal;
                        if (form.WindowState != expected)
                        {
                            throw new InvalidOperationException("Dashboard did not use its selected opening mode.");
                        }
                        // Acts as the user's Restore: the opening preference must not maximize the
                        // form again.
                        form.WindowState = FormWindowState.Normal;
                        Application.DoEvents();
                        Console.WriteLine("Dashboard restore: theme=" + theme + "; english=" + english
                            + "; openingMaximized=" + maximizeOpening
                            + "; actual=" + form.WindowState);
                        if (form.WindowState != FormWindowState.Normal)
                        {
                            throw new InvalidOperationException("Dashboard opening preference overrode the user's Restore action.");
                        }
                        // Restored bounds are kept as the reference for every later geometry check
                        // in this case.
                        Rectangle normalBounds = form.Bounds;
                        // Flipping direction and reapplying the theme must leave both state and
                        // bounds as they were.
                        form.ApplyPresentation(!english);
                        Application.DoEvents();
                        UiTheme.Apply(form);
                        Application.DoEvents();
                        Console.WriteLine("Dashboard refreshed: state=" + form.WindowState
                            + "; bounds=" + form.Bounds
                            + "; normal=" + normalBounds);
                        if (form.WindowState != FormWindowState.Normal || form.Bounds != normalBounds)
                            throw new InvalidOperationException("Dashboard language/theme layout changed the restored window geometry.");

                        // Manual maximize and minimize must each survive, the first through a
                        // presentation refresh.
                        form.WindowState = FormWindowState.Maximized;
                        Application.DoEvents();
                        form.ApplyPresentation(english);
                        Application.DoEvents();
                        if (form.WindowState != FormWindowState.Maximized)
                            throw new InvalidOperationException("Dashboard layout undid manual maximization.");

                        form.WindowState = FormWindowState.Minimized;
                        Application.DoEvents();
                        if (form.WindowState != FormWindowState.Minimized)
                            throw new InvalidOperationException("Dashboard layout undid manual minimization.");

                        // Restoring after those changes must bring back the exact bounds captured
                        // at the first restore.
                        form.WindowState = FormWindowState.Normal;
                        Application.DoEvents();
                        if (form.WindowState != FormWindowState.Normal || form.Bounds != normalBounds)
                            throw new InvalidOperationException("Dashboard lost its normal bounds after manual window-state changes.");
                        // Window actions must not rebind the history: two rows, with the first
                        // CustomerId still "INV-1001".
                        DataGridView invoiceHistory = Require<DataGridView>(form, "CustomerGV");
                        if (invoiceHistory.Rows.Count != 2
                            || Convert.ToString(invoiceHistory.Rows[0].Cells["CustomerId"].Value) != "INV-1001")
                            throw new InvalidOperationException("Dashboard window actions changed its invoice content.");
                        cases++;
                    }
                }
                // With no failures, cases is 8 here.
                Console.WriteLine("PASS dashboard opening: " + cases
                                  + " theme/direction/mode cases; initial state, Restore, manual maximize/minimize, theme/language refresh, normal bounds and invoice content; preview services only, no SQL.");
            }
            finally
            {
                Properties.Setings.Default.OpenScreensMaximized = savedMaximized;
                Properties.Setings.Default.ThemeMode = savedTheme;
                using (Form owner = new Form()) UiTheme.Apply(owner);
            }
        }

        /// <summary>
        /// Checks that the database settings form opens in the preferred state, and that its
        /// post-open fit keeps the bounds the form returns to on restore.
        /// </summary>
        internal static void VerifyDatabaseOpeningOnly()
        {
            bool savedMaximized = Properties.Setings.Default.OpenScreensMaximized;
            string savedTheme = Properties.Setings.Default.ThemeMode;
            int cases = 0;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                foreach (bool maximizeOpening in new[] { true, false })
                {
                    Properties.Setings.Default.ThemeMode = theme;
                    Properties.Setings.Default.OpenScreensMaximized = maximizeOpening;
                    using (DatabaseSettingsForm form = new DatabaseSettingsForm(true, english)
                    {
                        ShowInTaskbar = false,
                        Opacity = 0
                    })
                    {
                        form.Show();
                        Application.DoEvents();
                        FormWindowState expected = maximizeOpening
                            ? FormWindowState.Maximized
                            : FormWindowState.Normal;
                        if (form.WindowState != expected)
                            throw new InvalidOperationException(
                                "Database settings ignored its selected opening state.");
                        // When the form opens maximized, Bounds covers the working area, so the
                        // normal geometry is taken from RestoreBounds; otherwise the current
                        // Bounds are the normal geometry.
                        Rectangle expectedBounds = maximizeOpening
                            ? form.RestoreBounds
                            : form.Bounds;

                        // The fit runs after the form is shown and must leave both the window
                        // state and the recorded normal geometry as they were.
                        form.FitOpeningToWorkingArea();
                        Application.DoEvents();
                        Console.WriteLine("Database opening: theme=" + theme
                                          + "; english=" + english
                                          + "; maximize=" + maximizeOpening
                                          + "; state=" + form.WindowState
                                          + "; restore=" + form.RestoreBounds
                                          + "; expected=" + expectedBounds);
                        // The geometry compared is chosen the same way as expectedBounds, so each
                        // mode is checked against the value it recorded.
                        if (form.WindowState != expected
                            || (maximizeOpening ? form.RestoreBounds
                                                : form.Bounds) != expectedBounds)
                            throw new InvalidOperationException(
                                "Database settings post-open fitting overwrote normal or restore geometry.");

                        // After Restore, the live bounds must equal the recorded normal geometry
                        // in both modes.
                        form.WindowState = FormWindowState.Normal;
                        Application.DoEvents();
                        if (form.Bounds != expectedBounds)
                            throw new InvalidOperationException(
                                "Database settings did not restore to its initial centered size.");
                        // A second fit in the normal state must be idempotent.
                        form.FitOpeningToWorkingArea();
                        Application.DoEvents();
                        if (form.WindowState != FormWindowState.Normal
                            || form.Bounds != expectedBounds)
                            throw new InvalidOperationException(
                                "Database settings fitting was not stable after Restore.");
                        cases++;
                    }
                }
                Console.WriteLine("PASS database settings opening: " + cases
                                  + " theme/direction/mode cases; shared opening policy, post-open fit and normal restore bounds; preview geometry only, no SQL or administrator acceptance.");
            }
            finally
            {
                Properties.Setings.Default.OpenScreensMaximized = savedMaximized;
                Properties.Setings.Default.ThemeMode = savedTheme;
                using (Form owner = new Form()) UiTheme.Apply(owner);
            }
        }

        internal static void VerifyPermissionSearchOnly()
        {
            VerifyPermissionSearch();
        }

        /// <summary>
        /// Saves each preference value, reloads settings in this process, and then checks it in a
        /// fresh process, so an in-memory copy cannot pass the test.
        /// </summary>
        private static void VerifyOpeningPreferencePersistsAcrossRestart()
        {
            // The value loaded at start is put back in the finally block.
            bool original = ScreenModeSettings.LoadOpeningPreference();
            try
            {
                foreach (bool candidate in new[] { false, true })
                {
                    if (!ScreenModeSettings.TrySaveOpeningPreference(candidate))
                        throw new InvalidOperationException(
                            "Could not save the opening preference for restart verification.");
                    // Reload rereads the stored settings, discarding any in-memory value.
                    Properties.Setings.Default.Reload();
                    if (ScreenModeSettings.LoadOpeningPreference() != candidate)
                        throw new InvalidOperationException(
                            "The opening preference did not survive Settings.Reload().");

                    // Starts this executable again with the verifier flag; bool.ToString makes the
                    // argument end in "True" or "False".
                    ProcessStartInfo info = new ProcessStartInfo
                    {
                        FileName = Application.ExecutablePath,
                        Arguments = "--verify-opening-preference-state " + candidate,
                        WorkingDirectory = Application.StartupPath,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (Process process = Process.Start(info))
                    {
                        if (process == null)
                            throw new InvalidOperationException(
                                "Could not start the isolated preference restart verifier.");
                        // Waits up to 15 seconds. On timeout the child is killed and given 5 more
                        // seconds, and kill errors are ignored so the timeout itself is what gets
                        // reported.
                        if (!process.WaitForExit(15000))
                        {
                            try { process.Kill(); process.WaitForExit(5000); } catch { }
                            throw new TimeoutException(
                                "The opening preference restart verifier did not exit in time.");
                        }
                        // The child reports success with exit code 0; any other code means it
                        // loaded a different preference.
                        if (process.ExitCode != 0)
                            throw new InvalidOperationException(
                                "The opening preference was not loaded after process restart.");
                    }
                }
            }
            finally
            {
                // The restore failures throw from the finally block, even when the try block has
                // already thrown, and then take the place of that exception.
                if (!ScreenModeSettings.TrySaveOpeningPreference(original))
                    throw new InvalidOperationException(
                        "Could not restore the original opening preference after verification.");
                Properties.Setings.Default.Reload();
                if (ScreenModeSettings.LoadOpeningPreference() != original)
                    throw new InvalidOperationException(
                        "The original opening preference was not restored after verification.");
            }
        }
    }
}
