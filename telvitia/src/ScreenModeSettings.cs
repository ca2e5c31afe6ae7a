/*
 * Controls how forms open. InstallOpeningPreference hooks a form so that ApplyOpeningPreference
 * runs once its handle exists and again when it is shown, centring the form on the right display's
 * working area and maximizing it if the stored preference says so; a short opacity fade then
 * plays. Per-form state lives in a ConditionalWeakTable, so it does not keep closed forms alive,
 * and a form already in the table is not hooked again. The same settings object stores the
 * full-screen flag that Apply uses for top-level windows. GetWorkingArea picks the display from an
 * explicit source control, then the form, then the active form, then the cursor's screen.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace telvitia
{
    internal static class ScreenModeSettings
    {
        /// <summary>
        /// Applied records that the preference has run for this form; FadeTimer is set only while a
        /// fade is running, which blocks a second fade.
        /// </summary>
        private sealed class OpeningState
        {
            internal bool Applied;
            internal System.Windows.Forms.Timer FadeTimer;
        }

        private static readonly ConditionalWeakTable<Form, OpeningState>
            OpeningPolicy = new ConditionalWeakTable<Form, OpeningState>();

        private const string FullScreenKey = "UseFullScreen";

        internal static bool LoadOpeningPreference()
        {
            try
            {
                // Any failure reading settings defaults to maximized.
                return Properties.Setings.Default.OpenScreensMaximized;
            }
            catch
            {
                return true;
            }
        }

        internal static bool TrySaveOpeningPreference(bool maximized)
        {
            // Captures the old value first, so a failed Save does not leave the new value in
            // memory for later reads.
            bool previous = LoadOpeningPreference();
            try
            {
                Properties.Setings.Default.OpenScreensMaximized = maximized;
                Properties.Setings.Default.Save();
                return true;
            }
            catch
            {
                try
                {
                    Properties.Setings.Default.OpenScreensMaximized = previous;
                }
                catch
                {
                }
                return false;
            }
        }

        internal static void InstallOpeningPreference(Form form)
        {
            // Home and Login are never hooked, and a form already in the table is not hooked a
            // second time.
            if (form == null || form is Home || form is Login
                || OpeningPolicy.TryGetValue(form, out _))
            {
                return;
            }
            OpeningState state = new OpeningState();
            OpeningPolicy.Add(form, state);
            // Applies early, before the form is shown, but only if nothing has applied the
            // preference yet.
            form.HandleCreated += (sender, args) =>
            {
                if (!state.Applied && CanApplyOpeningPreference(form))
                {
                    ApplyOpeningPreference(form, form.Owner);
                    state.Applied = true;
                }
            };
            // Shown applies again whenever the form qualifies at that moment, so a form that only
            // qualifies after handle creation is still handled. The fade runs only if the
            // preference was applied at some point, here or through a direct
            // ApplyOpeningPreference call.
            form.Shown += (sender, args) =>
            {
                if (CanApplyOpeningPreference(form))
                {
                    ApplyOpeningPreference(form, form.Owner);
                    state.Applied = true;
                }
                if (state.Applied)
                {
                    StartOpeningFade(form, state);
                }
            };
        }

        private static bool CanApplyOpeningPreference(Form form)
        {
            // Application-local screens and the listed shared screens may be
            // resized on opening; report dialogs and nested forms are left alone.
            bool applicationScreen = form.GetType().Assembly == typeof(ScreenModeSettings).Assembly
                || form is InventoryDataForm
                || form is CommercialSalesReturnForm
                || form is CommercialSalesReturnHistoryForm
                || form is InventoryIntegrityForm
                || form is MedicineCatalogImportForm
                || form is AccountingIntegrityForm
                || form is AccountingPeriodManagementForm
                || form is PeriodCloseReadinessForm
                || form is ActiveIngredientManagementForm
                || form is CustomerSupplierManagementForm
                || form is EmployeeOperationPermissionsForm
                || form is ExcelDataTransferForm
                || form is InvoiceImportDraftForm
                || form is QuarantineResolutionForm
                || form is SystemMonitorForm
                || form is CashBoxManagementForm
                || form is BootstrapManagerForm
                || form is MedicineUnitCatalogEditor
                || form is AccountingDataForm
                || form is PharmacyCompanyForm
                || form is QaCsvImportForm;
            bool reportWrapper = form is ReportPrintOptionsDialog
                || form is ReportColumnLayoutDialog
                || form is ReportTemplateNameDialog;
            // A form qualifies only if it is top-level, sizable and has a maximize box, and it
            // either does not open centred on its parent or is one of the application screens
            // above; a CenterParent dialog from this assembly therefore still qualifies.
            return form.Parent == null && !reportWrapper
                && (form.StartPosition != FormStartPosition.CenterParent
                    || applicationScreen)
                && form.FormBorderStyle == FormBorderStyle.Sizable
                && form.MaximizeBox;
        }

        internal static void ApplyOpeningPreference(Form form, Control owner)
        {
            if (form == null)
            {
                return;
            }
            // Marks the form applied even when called directly, which lets the Shown handler start
            // the fade.
            if (OpeningPolicy.TryGetValue(form, out OpeningState state))
            {
                state.Applied = true;
            }
            // A maximized form still carries its restorable geometry; use it
            // when present, otherwise the current size.
            Size restoreSize = form.WindowState != FormWindowState.Normal
                && !form.RestoreBounds.IsEmpty
                    ? form.RestoreBounds.Size
                    : form.Size;
            var target = GetWorkingArea(form, owner);
            form.SuspendLayout();
            try
            {
                form.WindowState = FormWindowState.Normal;
                form.StartPosition = FormStartPosition.Manual;
                // Size is clamped to the working area less a 48-pixel margin and never below 1.
                // For example, a 2000x900 form on a 1920x1040 area becomes 1872x900 at offset (24,
                // 70).
                int width = Math.Min(
                    restoreSize.Width,
                    Math.Max(1, target.Width - 48));
                int height = Math.Min(
                    restoreSize.Height,
                    Math.Max(1, target.Height - 48));
                form.Bounds = new Rectangle(
                    target.Left + Math.Max(0, (target.Width - width) / 2),
                    target.Top + Math.Max(0, (target.Height - height) / 2),
                    width,
                    height);
                // Recentres from the size the form actually took after Bounds, which can differ
                // from the requested size when the form enforces its own size limits.
                form.Location = new Point(
                    target.Left
                    + Math.Max(0, (target.Width - form.Width) / 2),
                    target.Top
                    + Math.Max(0, (target.Height - form.Height) / 2));
                // Maximize comes last, after the normal bounds are set, so restoring returns to
                // the centred rectangle.
                if (LoadOpeningPreference())
                {
                    form.WindowState = FormWindowState.Maximized;
                }
            }
            finally
            {
                form.ResumeLayout(performLayout: true);
            }
        }

        private static void StartOpeningFade(Form form, OpeningState state)
        {
            // Skips a fade that is already running, a hidden or disposed form, a form that no
            // longer qualifies, a form kept partly transparent, and a form parked far off-screen
            // or outside the working area.
            if (state.FadeTimer != null || form.IsDisposed || !form.Visible
                || !CanApplyOpeningPreference(form))
            {
                return;
            }
            double target = form.Opacity;
            if (target < 0.99 || form.Location.X < -1000
                || form.Location.Y < -1000)
            {
                return;
            }
            var workingArea = GetWorkingArea(form, form.Owner);
            if (!workingArea.IntersectsWith(form.Bounds))
            {
                return;
            }
            // Starts at most 0.12 below the target and never under 0.82, then eases out over four
            // 35 ms ticks as 1-(1-p)^2. For a target of 1.0 the opacity goes 0.88, 0.9325, 0.97,
            // 0.9925, 1.0.
            double start = Math.Max(0.82, target - 0.12);
            int step = 0;
            var timer = new System.Windows.Forms.Timer { Interval = 35 };
            FormClosedEventHandler closed = null;
            // Runs after the final tick, after an early stop or on FormClosed. It clears the
            // shared state only if this timer still owns it, detaches the close handler and
            // restores the target opacity on a live form.
            Action cleanup = () =>
            {
                timer.Stop();
                timer.Dispose();
                if (ReferenceEquals(state.FadeTimer, timer))
                {
                    state.FadeTimer = null;
                }
                form.FormClosed -= closed;
                if (!form.IsDisposed)
                {
                    form.Opacity = target;
                }
            };
            // closed is declared as null first so cleanup can unsubscribe the very handler that
            // calls it.
            closed = (sender, args) => cleanup();
            timer.Tick += (sender, args) =>
            {
                if (form.IsDisposed || !form.Visible || step >= 4)
                {
                    cleanup();
                    return;
                }
                double progress = ++step / 4.0;
                double eased = 1 - (1 - progress) * (1 - progress);
                form.Opacity = start + (target - start) * eased;
                if (step >= 4)
                {
                    cleanup();
                }
            };
            state.FadeTimer = timer;
            form.FormClosed += closed;
            form.Opacity = start;
            timer.Start();
        }

        public static bool IsFullScreenEnabled()
        {
            try
            {
                return Properties.Setings.Default.UseFullScreen;
            }
            catch
            {
                // When the settings object fails, falls back to the UseFullScreen app setting, and
                // to true when that setting is missing or not a boolean.
                return bool.TryParse(
                    ConfigurationManager.AppSettings[FullScreenKey],
                    out bool enabled) ? enabled : true;
            }
        }

        public static void SaveFullScreen(bool enabled)
        {
            try
            {
                // Save failures are ignored, and the caller receives no result.
                Properties.Setings.Default.UseFullScreen = enabled;
                Properties.Setings.Default.Save();
            }
            catch
            {
            }
        }

        public static void Apply(Form form, bool fullScreen, Size normalSize)
        {
            Apply(form, fullScreen, normalSize, null);
        }

        /// <summary>
        /// Unlike ApplyOpeningPreference, this also forces a sizable border with maximize and
        /// minimize boxes, hides the icon and turns on AutoScroll.
        /// </summary>
        public static void Apply(
            Form form,
            bool fullScreen,
            Size normalSize,
            Control screenSource)
        {
            if (form == null)
            {
                return;
            }

            // Center on the same display as the screen source, even before
            // the form has been shown (login -> Home).
            Rectangle target = GetWorkingArea(form, screenSource);
            // Suppress transient layout while the state and final bounds
            // change.
            form.SuspendLayout();
            try
            {
                form.WindowState = FormWindowState.Normal;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.StartPosition = FormStartPosition.Manual;
                form.ShowIcon = false;
                form.MaximizeBox = true;
                form.MinimizeBox = true;
                form.AutoScroll = true;

                // Normal size is clamped to the working area less 48 pixels but never below
                // 360x420. On a 300-pixel-wide area the width stays 360 and the left offset clamps
                // to 0, so the form starts at the area's left edge and runs past its right edge.
                int width = Math.Min(
                    normalSize.Width,
                    Math.Max(360, target.Width - 48));
                int height = Math.Min(
                    normalSize.Height,
                    Math.Max(420, target.Height - 48));
                var normalBounds = new Rectangle(
                    target.Left + Math.Max(0, (target.Width - width) / 2),
                    target.Top + Math.Max(0, (target.Height - height) / 2),
                    width,
                    height);
                // Always refresh the normal bounds on the current display
                // before a requested maximize, so restoring returns to the
                // same screen.
                if (form.Bounds != normalBounds)
                {
                    form.Bounds = normalBounds;
                }
                if (fullScreen)
                {
                    form.WindowState = FormWindowState.Maximized;
                }
            }
            finally { form.ResumeLayout(performLayout: true); }
        }

        private static Rectangle GetWorkingArea(Form form, Control screenSource)
        {
            // Candidates are tried in order: the explicit source, the form once its handle exists,
            // then the active form. Null, disposed and handle-less candidates are skipped.
            foreach (Control candidate in new Control[]
            {
                screenSource,
                (form != null && form.IsHandleCreated) ? form : null,
                Form.ActiveForm
            })
            {
                if (candidate == null || candidate.IsDisposed
                    || candidate.Disposing || !candidate.IsHandleCreated)
                {
                    continue;
                }

                try
                {
                    return Screen.FromControl(candidate).WorkingArea;
                }
                catch (Win32Exception)
                {
                    // Try the next candidate.
                }
                catch (InvalidOperationException)
                {
                    // Try the next candidate.
                }
            }

            // Fall back to the monitor under the mouse, then the primary
            // display.
            var cursorScreen = Screen.FromPoint(Cursor.Position);
            return cursorScreen?.WorkingArea ?? Screen.PrimaryScreen.WorkingArea;
        }
    }
}
