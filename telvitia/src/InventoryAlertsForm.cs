/*
 * Lets the user set a low-stock quantity and a days-before-expiry window, loads the matching
 * inventory alerts into the inherited grid, and reads and saves those two limits for the user
 * through a preference session. Alert reads and preference loads or saves each keep their own
 * generation counter and cancellation source. Starting or abandoning an operation bumps the
 * counter, and an awaited result is applied only if the counter still matches and the form is
 * alive. A refresh first makes sure the saved limits are loaded and then reads alerts. Editing
 * either limit clears the shown results, and a user-session change drops both sessions, restores
 * the default limits and clears the grid.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using Button = AntdUI.Button;

namespace telvitia;

internal sealed class InventoryAlertsForm : InventoryDataForm
{
    /// <summary>
    /// Created lazily on the first real read and then reused; it is set to null when the user
    /// session changes, so the next read builds a new one.
    /// </summary>
    private InventoryAlertReadSession alertReadSession;
    /// <summary>
    /// Token source of the alert read in flight, or null when none runs; it is owned here and
    /// disposed only by CancelAlertRead.
    /// </summary>
    private CancellationTokenSource alertReadCancellation;
    /// <summary>
    /// Incremented on every cancel. A read captures it at start and drops its result if it changed,
    /// e.g. a read started at 4 sees 5 after a limit edit and returns silently.
    /// </summary>
    private int alertReadGeneration;
    /// <summary>
    /// One session serves both load and save of the limits; it is replaced on each fresh load and
    /// cleared on a user-session change.
    /// </summary>
    private InventoryAlertPreferenceSession alertPreferenceSession;
    private CancellationTokenSource alertPreferenceCancellation;
    private int alertPreferenceGeneration;
    /// <summary>
    /// True once limits were read, or once a read failed while the session was still current; save
    /// and refresh rely on it to skip a second read.
    /// </summary>
    private bool alertPreferencesLoaded;
    /// <summary>
    /// Busy flags: while either is set, a new load or save request returns early instead of
    /// waiting.
    /// </summary>
    private bool alertPreferencesLoading;
    private bool alertPreferencesSaving;
    /// <summary>
    /// Set when saved limits could not be restored; it is appended to the status after each alert
    /// load until a save succeeds.
    /// </summary>
    private string alertPreferenceLoadWarning;
    /// <summary>
    /// False for design previews, where no alert read, preference load or save reaches the
    /// database.
    /// </summary>
    private readonly bool loadData;

    /// <summary>
    /// Bumps the generation first, so any result still in flight counts as stale even when no
    /// source is held. The field is nulled before Cancel, so re-entry finds nothing to cancel
    /// twice.
    /// </summary>
    private void CancelAlertRead()
    {
        alertReadGeneration++;
        var cancellation = alertReadCancellation;
        alertReadCancellation = null;
        if (cancellation is null)
        {
            return;
        }

        cancellation.Cancel();
        cancellation.Dispose();
    }

    /// <summary>
    /// Print and export are found by control name anywhere in the form tree, which matches the
    /// footer actions added in InitializeComponent under those names.
    /// </summary>
    private void SetAlertOutputReady(bool ready)
    {
        foreach (var name in new[] { "inventoryAlertsPrint", "inventoryAlertsExport" })
        {
            foreach (Control control in Controls.Find(name, true))
            {
                control.Enabled = ready;
            }
        }
    }

    /// <summary>
    /// Binds an empty table, resets the four summary metrics to a dash and disables output, so
    /// stale rows cannot be printed or exported.
    /// </summary>
    private void ClearAlertResults()
    {
        SetAlertOutputReady(false);
        BindGrid(new DataTable(), null);
        SetSummary(Metric("عدد التنبيهات", "-"), Metric("منتهي", "-"), Metric("قريب الانتهاء", "-"), Metric("مخزون منخفض", "-"));
    }

    /// <summary>
    /// Runs on every text change of either limit; the guard keeps it from touching controls while
    /// the form tears down.
    /// </summary>
    private void InvalidateAlertResults()
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        CancelAlertRead();
        ClearAlertResults();
        UiTheme.SetStatus(StatusLabel, Present("تغيرت حدود التنبيه؛ اضغط تحديث لقراءة النتيجة الجديدة."));
    }

    /// <summary>
    /// Expiry days must lie in 0..3650. For example, 4000 is refused with focus moved to the field,
    /// while 0 is accepted and, per the status text, means today only.
    /// </summary>
    internal async Task RefreshAlertsAsync()
    {
        int stockLimit;
        int expiryLimit;
        try
        {
            // ParseNonNegativeInt reports bad input by throwing InvalidOperationException, whose
            // message goes straight to the status label.
            stockLimit = ParseNonNegativeInt(lowStockThreshold, "حد المخزون المنخفض");
            expiryLimit = ParseNonNegativeInt(expiringDays, "الأيام قبل الانتهاء");
        }
        catch (InvalidOperationException exception)
        {
            UiTheme.SetStatus(StatusLabel, exception.Message, false);
            return;
        }

        if (expiryLimit > 3650)
        {
            UiTheme.SetStatus(StatusLabel, Present("الأيام قبل الانتهاء يجب أن تكون بين 0 و3650 يومًا؛ الصفر يعني اليوم فقط."), false);
            expiringDays.Focus();
            return;
        }

        if (!loadData)
        {
            UiTheme.SetStatus(StatusLabel, Present("معاينة تنبيهات المخزون؛ لم تُقرأ قاعدة البيانات."));
            return;
        }

        // The previous read is cancelled before the new source is stored, so at most one source is
        // held; the generation is captured after that bump.
        CancelAlertRead();
        var generation = alertReadGeneration;
        var cancellation = new CancellationTokenSource();
        alertReadCancellation = cancellation;
        ClearAlertResults();
        UiTheme.SetStatus(StatusLabel, Present("جارٍ تحميل تنبيهات المخزون..."));
        try
        {
            var session = alertReadSession ??= ApplicationServices.CreateInventoryAlertReadSession();
            var result = await session.LoadAsync(stockLimit, expiryLimit, cancellation.Token);
            // The result is dropped if the form closed, or if another read or a limit edit bumped
            // the generation during the await.
            if (IsDisposed || Disposing || generation != alertReadGeneration)
            {
                return;
            }

            // The result is also dropped when the boxes no longer hold the limits the query used.
            if (ParseNonNegativeInt(lowStockThreshold, "حد المخزون المنخفض") != stockLimit ||
                ParseNonNegativeInt(expiringDays, "الأيام قبل الانتهاء") != expiryLimit)
            {
                return;
            }

            // The session's context check runs after the await and before any row is shown; the
            // same check is also handed to BindGrid.
            session.EnsureContext();
            var table = InventoryStockPresentation.ToTable(result);
            BindGrid(table, session.EnsureContext);
            HighlightRows();
            // Counts compare the alert-type column with the same three labels HighlightRows uses.
            // A row of any other type counts only in the total.
            SetSummary(
                Metric("عدد التنبيهات", table.Rows.Count.ToString("N0")),
                Metric("منتهي", CountByType(table, "منتهي").ToString("N0")),
                Metric("قريب الانتهاء", CountByType(table, "قريب الانتهاء").ToString("N0")),
                Metric("مخزون منخفض", CountByType(table, "مخزون منخفض").ToString("N0")));
            SetLoadedStatus(table, "تم تحميل تنبيهات المخزون.");
            if (alertPreferenceLoadWarning is not null)
            {
                UiTheme.SetStatus(StatusLabel, StatusLabel.Text + " " + Present(alertPreferenceLoadWarning));
            }

            // Print and export become available only when at least one alert row exists.
            SetAlertOutputReady(table.Rows.Count > 0);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Cancellation is swallowed silently. Other failures are shown only when this read is
            // still the current one.
            if (!IsDisposed && !Disposing && generation == alertReadGeneration)
            {
                UiTheme.ShowOperationIssue(this, Present("تحميل تنبيهات المخزون"), exception, leftToRight, StatusLabel);
            }
        }
    }

    /// <summary>
    /// Shared by load and save, so starting either one cancels the other, and its pending result is
    /// then discarded by the generation check.
    /// </summary>
    private void CancelAlertPreferenceOperation()
    {
        alertPreferenceGeneration++;
        var cancellation = alertPreferenceCancellation;
        alertPreferenceCancellation = null;
        if (cancellation is null)
        {
            return;
        }

        cancellation.Cancel();
        cancellation.Dispose();
    }

    /// <summary>
    /// Locks both limit inputs plus the refresh and save buttons while a preference load or save
    /// runs.
    /// </summary>
    private void EnableAlertPreferenceEditor(bool enabled)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        lowStockThreshold.Enabled = enabled;
        expiringDays.Enabled = enabled;
        foreach (var name in new[] { "inventoryAlertsRefresh", "inventoryAlertsSaveLimits" })
        {
            foreach (Control control in Controls.Find(name, true))
            {
                control.Enabled = enabled;
            }
        }
    }

    /// <summary>
    /// Resets every piece of preference state for a new user session. Pending work is cancelled,
    /// the flags are cleared and the session is dropped, so the next load builds one from the
    /// provider.
    /// </summary>
    private void InvalidateAlertPreferenceContext()
    {
        CancelAlertPreferenceOperation();
        alertPreferenceSession = null;
        alertPreferencesLoaded = false;
        alertPreferenceLoadWarning = null;
        alertPreferencesLoading = false;
        alertPreferencesSaving = false;
        if (IsDisposed || Disposing)
        {
            return;
        }

        // Default user-interface values are not user intent; reload them from
        // the newly authenticated database context before allowing a save.
        lowStockThreshold.Text = "10";
        expiringDays.Text = "30";
        EnableAlertPreferenceEditor(true);
    }

    /// <summary>
    /// Returns true when the limits are ready to use, and false when busy, cancelled, stale or
    /// failed. A preview form reports true without reading.
    /// </summary>
    internal async Task<bool> EnsureAlertPreferencesLoadedAsync()
    {
        // Design-only previews deliberately avoid database reads.
        if (!loadData)
        {
            return true;
        }

        // A busy state returns false rather than waiting, so a refresh or save clicked during a
        // load or save does nothing.
        if (alertPreferencesLoading || alertPreferencesSaving)
        {
            return false;
        }
        if (alertPreferencesLoaded)
        {
            // Only the session's context check is repeated here. Every path in this class that
            // sets the loaded flag stores a session first, which the null-forgiving operator
            // relies on.
            alertPreferenceSession!.EnsureContext();
            return true;
        }

        CancelAlertPreferenceOperation();
        var generation = alertPreferenceGeneration;
        var cancellation = new CancellationTokenSource();
        alertPreferenceCancellation = cancellation;
        alertPreferencesLoading = true;
        EnableAlertPreferenceEditor(false);
        UiTheme.SetStatus(StatusLabel, Present("جارٍ تحميل حدود التنبيه المحفوظة..."));
        try
        {
            // The session is stored before the await so the failure path can ask whether it is
            // still current.
            var session = AlertPreferenceSessionProvider();
            alertPreferenceSession = session;
            var preferences = await session.LoadAsync(cancellation.Token);
            if (IsDisposed || Disposing || generation != alertPreferenceGeneration)
            {
                return false;
            }

            session.EnsureContext();
            // Invariant culture keeps the digits parseable whatever the UI culture. Writing the
            // text also fires TextChanged, which clears any shown alert results.
            lowStockThreshold.Text = preferences.LowStock.ToString(CultureInfo.InvariantCulture);
            expiringDays.Text = preferences.ExpiryDays.ToString(CultureInfo.InvariantCulture);
            alertPreferencesLoaded = true;
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            if (IsDisposed || Disposing || generation != alertPreferenceGeneration)
            {
                return false;
            }

            // A failure while the session is still current falls back to the visible values as if
            // they were loaded. Otherwise the error is logged and shown, and false is returned.
            if (alertPreferenceSession is not null && alertPreferenceSession.IsCurrent)
            {
                // A transient read failure must not strand the screen; the
                // visible defaults may be reviewed and saved for this user.
                alertPreferenceLoadWarning = "تعذر استعادة الحدود المحفوظة؛ تُستخدم الحدود المعروضة. يمكنك تعديلها وحفظها.";
                alertPreferencesLoaded = true;
                UiTheme.SetStatus(StatusLabel, Present(alertPreferenceLoadWarning), false);
                return true;
            }

            UiTheme.SetStatus(StatusLabel, Present("تعذر تحميل حدود التنبيه المحفوظة: ") + AppDiagnostics.Log("InventoryReadOrPreference", exception), false);
            return false;
        }
        finally
        {
            // Only the still-current operation clears its flag and re-enables editing; a newer
            // operation that cancelled this one owns them instead.
            if (!IsDisposed && !Disposing && generation == alertPreferenceGeneration)
            {
                alertPreferencesLoading = false;
                EnableAlertPreferenceEditor(true);
            }
        }
    }

    /// <summary>
    /// The typed text is captured before loading, because a first load overwrites both boxes with
    /// the stored values.
    /// </summary>
    internal async Task SaveAlertPreferencesAsync()
    {
        if (!loadData || alertPreferencesLoading || alertPreferencesSaving || IsDisposed || Disposing)
        {
            return;
        }
        var wasLoaded = alertPreferencesLoaded;
        var editedStock = lowStockThreshold.Text;
        var editedExpiry = expiringDays.Text;
        if (!await EnsureAlertPreferencesLoadedAsync())
        {
            return;
        }

        // Values the user changed away from the defaults before the load stay the values saved.
        if (!wasLoaded)
        {
            // Example: before any load, the user types 5 over the default 10, and the load then
            // writes a stored 12; this restores 5. An untouched 10 leaves the stored 12 in place.
            if (editedStock != "10")
            {
                lowStockThreshold.Text = editedStock;
            }

            if (editedExpiry != "30")
            {
                expiringDays.Text = editedExpiry;
            }
        }

        int stockLimit;
        int expiryDaysLimit;
        try
        {
            stockLimit = ParseNonNegativeInt(lowStockThreshold, "حد المخزون المنخفض");
            expiryDaysLimit = ParseNonNegativeInt(expiringDays, "الأيام قبل الانتهاء");
        }
        catch (InvalidOperationException exception)
        {
            UiTheme.SetStatus(StatusLabel, exception.Message, false);
            return;
        }

        // Uses the same 0..3650 range as RefreshAlertsAsync, so a saved limit can always be used
        // for a read.
        if (expiryDaysLimit > 3650)
        {
            UiTheme.SetStatus(StatusLabel, Present("الأيام قبل الانتهاء يجب أن تكون بين 0 و3650 يومًا؛ الصفر يعني اليوم فقط."), false);
            expiringDays.Focus();
            return;
        }

        var preferences = new InventoryAlertPreferences(stockLimit, expiryDaysLimit);
        // The successful load guarantees a session here. Its context is checked before any busy
        // flag or token is set.
        var session = alertPreferenceSession!;
        session.EnsureContext();
        // Cancelling here also ends any preference operation still held, and the fresh generation
        // is captured for the checks after the await.
        CancelAlertPreferenceOperation();
        var generation = alertPreferenceGeneration;
        var cancellation = new CancellationTokenSource();
        alertPreferenceCancellation = cancellation;
        alertPreferencesSaving = true;
        EnableAlertPreferenceEditor(false);
        UiTheme.SetStatus(StatusLabel, Present("جارٍ حفظ حدود التنبيه..."));
        try
        {
            await session.SaveAsync(preferences, cancellation.Token);
            if (IsDisposed || Disposing || generation != alertPreferenceGeneration)
            {
                return;
            }

            session.EnsureContext();
            // A successful save clears the load warning, so later refreshes stop appending it.
            alertPreferenceLoadWarning = null;
            UiTheme.SetStatus(StatusLabel, Present("تم حفظ حدود التنبيه لهذا المستخدم وقاعدة البيانات."), true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (!IsDisposed && !Disposing && generation == alertPreferenceGeneration)
            {
                UiTheme.SetStatus(StatusLabel, Present("تعذر حفظ حدود التنبيه: ") + AppDiagnostics.Log("InventoryReadOrPreference", exception), false);
            }
        }
        finally
        {
            if (!IsDisposed && !Disposing && generation == alertPreferenceGeneration)
            {
                alertPreferencesSaving = false;
                EnableAlertPreferenceEditor(true);
            }
        }
    }

    /// <summary>
    /// Click handler for the save button. It catches everything, so no exception escapes this async
    /// void method.
    /// </summary>
    private async void SaveAlertPreferencesClicked()
    {
        try
        {
            await SaveAlertPreferencesAsync();
        }
        catch (Exception exception)
        {
            if (!IsDisposed && !Disposing)
            {
                UiTheme.SetStatus(StatusLabel, Present("تعذر حفظ حدود التنبيه: ") + AppDiagnostics.Log("InventoryReadOrPreference", exception), false);
            }
        }
    }

    /// <summary>
    /// The default provider hands the factory a delegate over Database.ConnectionString rather than
    /// a string value.
    /// </summary>
    internal Func<InventoryAlertPreferenceSession> AlertPreferenceSessionProvider =
        () => InventoryAlertPreferenceSessionFactory.Capture(() => Database.ConnectionString);

    /// <summary>
    /// Both inputs start at 10 and 30. InvalidateAlertPreferenceContext and the save merge compare
    /// against these same literals, so changing a default means changing all three places.
    /// </summary>
    private readonly AntdUI.Input lowStockThreshold = DesktopComponents.Input("inventoryAlertsLowStock", "حد المخزون المنخفض", "10");
    private readonly AntdUI.Input expiringDays = DesktopComponents.Input("inventoryAlertsExpiringDays", "الأيام قبل الانتهاء", "30");

    public InventoryAlertsForm()
        : this(true)
    {
    }

    /// <summary>
    /// When loadData is false, the preview flag reaches the base form and every read path here.
    /// </summary>
    internal InventoryAlertsForm(bool loadData)
        : base("تنبيهات المخزون", loadData)
    {
        this.loadData = loadData;
        InitializeComponent();
        // Any keystroke in either limit discards the shown alerts until the next refresh.
        lowStockThreshold.TextChanged += (_, _) => InvalidateAlertResults();
        expiringDays.TextChanged += (_, _) => InvalidateAlertResults();
        // Abandon provider-bound reads when the modeless form closes or
        // unregisters its user-interface session subscription.
        FormClosed += (_, _) =>
        {
            CancelAlertRead();
            CancelAlertPreferenceOperation();
        };
        Disposed += (_, _) =>
        {
            CancelAlertRead();
            CancelAlertPreferenceOperation();
        };
        // On a user-session change, live forms reset the preferences, the read session and the
        // results, so the previous user's limits and rows are not kept.
        UiSessionSubscription.Attach(this, () =>
            {
                if (!loadData)
                {
                    return;
                }

                InvalidateAlertPreferenceContext();
                CancelAlertRead();
                alertReadSession = null;
                ClearAlertResults();
                UiTheme.SetStatus(StatusLabel, Present("تغيرت جلسة المستخدم. أعد تحميل القائمة."), false);
            });
        ApplyPresentation(UiDirection.IsLeftToRight);
        SetEmptyGridHint(UiDirection.IsLeftToRight
            ? "Set the stock and expiry thresholds, then refresh. Zero expiry days restricts near-expiry alerts to today."
            : "حدد حدود المخزون والصلاحية، ثم اضغط تحديث. صفر يوم يقصر تنبيه قرب الانتهاء على اليوم الحالي.");
    }

    /// <summary>
    /// Can run again when the direction changes. It reapplies the inherited presentation, then the
    /// placeholders, and the accessible names follow the placeholders.
    /// </summary>
    internal void ApplyPresentation(bool useLeftToRight)
    {
        ApplyInventoryPresentation(useLeftToRight);
        lowStockThreshold.PlaceholderText = Present("حد المخزون المنخفض");
        lowStockThreshold.AccessibleName = lowStockThreshold.PlaceholderText;
        expiringDays.PlaceholderText = Present("الأيام قبل الانتهاء");
        expiringDays.AccessibleName = expiringDays.PlaceholderText;
        // User-entered thresholds remain plain integers in either direction.
        foreach (var input in new[] { lowStockThreshold, expiringDays })
        {
            input.RightToLeft = RightToLeft.No;
            input.TextAlign = HorizontalAlignment.Left;
        }
        SetEmptyGridHint(useLeftToRight
            ? "Set the stock and expiry thresholds, then refresh. Zero expiry days restricts near-expiry alerts to today."
            : "حدد حدود المخزون والصلاحية، ثم اضغط تحديث. صفر يوم يقصر تنبيه قرب الانتهاء على اليوم الحالي.");
    }

    /// <summary>
    /// Entry point for the refresh button and for Load. Alerts are read only after the limits are
    /// ready, so a busy or failed preference load skips the read.
    /// </summary>
    private async void RefreshData()
    {
        try
        {
            if (await EnsureAlertPreferencesLoadedAsync())
            {
                await RefreshAlertsAsync();
            }
        }
        catch (Exception exception)
        {
            UiTheme.SetStatus(StatusLabel, Present("تعذر تحميل التنبيهات: ") + AppDiagnostics.Log("InventoryReadOrPreference", exception), false);
        }
    }

    /// <summary>
    /// Counts rows whose alert-type cell, converted to a string, equals type exactly; a DBNull cell
    /// converts to empty and never matches.
    /// </summary>
    private int CountByType(DataTable table, string type)
    {
        var count = 0;
        foreach (DataRow row in table.Rows)
        {
            if (Convert.ToString(row["نوع التنبيه"]) == type)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Colors each grid row by its alert type; rows of any other type keep the default style.
    /// </summary>
    private void HighlightRows()
    {
        foreach (DataGridViewRow row in Grid.Rows)
        {
            var type = Convert.ToString(row.Cells["نوع التنبيه"].Value);
            if (type == "منتهي")
            {
                ApplyAlertRowStyle(row, UiTheme.Danger);
            }
            else if (type == "قريب الانتهاء")
            {
                ApplyAlertRowStyle(row, UiTheme.Warning);
            }
            else if (type == "مخزون منخفض")
            {
                ApplyAlertRowStyle(row, UiTheme.Secondary);
            }
        }
    }

    /// <summary>
    /// Blends the accent into the surface: 62% accent on dark surfaces (brightness below 0.5), 28%
    /// on light ones. Example: a white channel of 255 with an accent of 200 on a light theme gives
    /// (255*72 + 200*28)/100 = 239 by integer division.
    /// </summary>
    private static void ApplyAlertRowStyle(DataGridViewRow row, Color accent)
    {
        var surface = UiTheme.Surface;
        var intensity = surface.GetBrightness() < 0.5f ? 62 : 28;
        var remaining = 100 - intensity;
        var backColor = Color.FromArgb(
            ((surface.R * remaining) + (accent.R * intensity)) / 100,
            ((surface.G * remaining) + (accent.G * intensity)) / 100,
            ((surface.B * remaining) + (accent.B * intensity)) / 100);
        row.DefaultCellStyle.BackColor = backColor;
        row.DefaultCellStyle.ForeColor = UiTheme.Text;
        row.DefaultCellStyle.SelectionBackColor = UiTheme.Selection;
        row.DefaultCellStyle.SelectionForeColor = UiTheme.Text;
    }

    /// <summary>
    /// Builds the filter row with the two limit inputs and the save button, then a footer with
    /// refresh, print and export. The names given here are the ones Controls.Find looks for
    /// elsewhere. The text-change handlers are attached in the constructor after this runs.
    /// </summary>
    private void InitializeComponent()
    {
        AddFilter("حد المخزون المنخفض", lowStockThreshold, 170, 72);
        AddFilter("الأيام قبل الانتهاء", expiringDays, 170, 72);
        // User-entered thresholds are plain integers in either UI direction.
        foreach (var input in new[] { lowStockThreshold, expiringDays })
        {
            input.RightToLeft = RightToLeft.No;
            input.TextAlign = HorizontalAlignment.Left;
        }
        var saveButton = DesktopComponents.Action(
            "inventoryAlertsSaveLimits",
            UiLanguageCatalog.GetDisplayText("حفظ الحدود"),
            AppIcon.Save,
            primary: false);
        // The outlined footer class supplies the same light surface used by the
        // other footer actions while preserving this task's explicit control
        // identity, label, icon, and save operation.
        saveButton.Tag = "حفظ الحدود";
        DesktopComponents.StyleOutlinedFooterAction(saveButton);
        saveButton.Click += (_, _) => SaveAlertPreferencesClicked();
        AddFilter(string.Empty, saveButton, 140, 72);

        var footer = AddOutlinedActionFooter("inventoryAlertsFooter");
        AddOutlinedFooterAction(footer, "inventoryAlertsRefresh", "تحديث", AppIcon.Refresh, (_, _) => RefreshData());
        AddOutlinedFooterAction(footer, "inventoryAlertsPrint", "طباعة", AppIcon.Print, (_, _) => PreviewCurrentGrid());
        AddOutlinedFooterAction(footer, "inventoryAlertsExport", "تصدير Excel", AppIcon.Report, (_, _) => ExportCurrentGrid());
        // Modal data dialogs are normally shown after ShowDialog constructs the
        // form, so loading from Load keeps the expensive read off constructor paths.
        Load += (_, _) =>
        {
            if (loadData)
            {
                RefreshData();
            }
        };
    }
}
