/*
 * Runs self-checks that throw InvalidOperationException when the accessibility settings dialog,
 * the ledger date picker's Escape handling or a slice of layout checks behaves unexpectedly. The
 * accessibility check changes the shared Setings.Default values, drives real dialogs through Show,
 * DoEvents and PerformClick, and rereads stored values with Reload. A finally block then restores
 * the original theme and opening preference. RunAll and RunGroup both take their work from
 * BuildLayoutChecks and pass each key and value to RunLayoutCheck. RunGroup runs only one
 * contiguous slice, so the list can be split across several runs.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AntdUI;
using telvitia.Properties;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        private static void VerifyAccessibilitySettingsEntry()
        {
            // Captured before any change so the finally block can put both shared settings back
            // even when a check throws.
            var originalOpening = Setings.Default.OpenScreensMaximized;
            var originalTheme = Setings.Default.ThemeMode;
            try
            {
                // Forces the stored preference to maximized, so the first dialog must show
                // openMaximized checked and openCentered unchecked right after construction.
                Setings.Default.OpenScreensMaximized = true;
                using (var dialog = new AccessibilitySettingsForm())
                {
                    var maximized = dialog.Controls.Find("openMaximized", true).OfType<RadioButton>()
                        .FirstOrDefault();
                    var centered = dialog.Controls.Find("openCentered", true).OfType<RadioButton>()
                        .FirstOrDefault();
                    if (maximized == null || centered == null || !maximized.Checked || centered.Checked)
                        throw new InvalidOperationException("Accessibility settings must present the full-screen default as selected while retaining centered mode.");
                }

                // Only checks that a control named antdOpen_accessibility exists somewhere in the
                // form's control tree.
                using (var dialog = new SettingsForm(true, true, false))
                {
                    if (!dialog.Controls.Find("antdOpen_accessibility", true).Any())
                        throw new InvalidOperationException("The full settings experience must expose the default accessibility card.");
                }

                // Four passes, one for each theme with each opening choice, so both values are
                // written and read back under both themes.
                foreach (var mode in new[] { "Light", "Dark" })
                {
                    Setings.Default.ThemeMode = mode;
                    foreach (var selectedMaximized in new[] { false, true })
                    {
                        // Zero opacity, no taskbar entry and a far off-screen location keep the
                        // shown window out of sight while it still lays out and handles messages.
                        using (var dialog = new AccessibilitySettingsForm
                        {
                            ShowInTaskbar = false,
                            Opacity = 0,
                            StartPosition = FormStartPosition.Manual,
                            Location = new Point(-20000, -20000)
                        })
                        {
                            dialog.Show();
                            // Lets pending messages run so the size is recorded only after the
                            // form has been shown.
                            System.Windows.Forms.Application.DoEvents();
                            var openingSize = dialog.Size;
                            var maximized = Require<RadioButton>(dialog, "openMaximized");
                            var centered = Require<RadioButton>(dialog, "openCentered");
                            var status = Require<System.Windows.Forms.Label>(dialog, "accessibilityStatus");
                            if (status.AccessibleName != status.Text ||
                                status.AccessibleDescription != "حالة حفظ تسهيلات الاستخدام")
                                throw new InvalidOperationException("Accessibility settings initial guidance is not exposed to assistive technology.");
                            maximized.Checked = selectedMaximized;
                            centered.Checked = !selectedMaximized;
                            Require<AntdUI.Button>(dialog, "saveAccessibility").PerformClick();
                            System.Windows.Forms.Application.DoEvents();
                            // Reload rereads the stored values, so the comparison shows that Save
                            // persisted the choice rather than only changing the in-memory
                            // property.
                            Setings.Default.Reload();
                            if (ScreenModeSettings.LoadOpeningPreference() != selectedMaximized)
                                throw new InvalidOperationException("Accessibility Save action did not persist the selected mode.");
                            if (status.Text != "تم الحفظ؛ سيطبق الاختيار عند فتح الشاشة التالية." ||
                                status.AccessibleName != status.Text ||
                                status.ForeColor != UiTheme.SuccessText)
                                throw new InvalidOperationException("Accessibility Save result is not exposed consistently to assistive technology.");
                            if (maximized.Checked == centered.Checked)
                                throw new InvalidOperationException("Accessibility opening choices are not mutually exclusive.");
                            // The dialog must stay Normal at its opening size with no maximize
                            // box, even when the saved choice is maximized.
                            if (dialog.WindowState != FormWindowState.Normal ||
                                dialog.Size != openingSize || dialog.MaximizeBox)
                                throw new InvalidOperationException("Saving the opening preference resized or maximized its compact settings dialog.");

                            // Change the choice without saving it, then close without
                            // saving. The persisted value must remain the value written by Save.
                            maximized.Checked = !selectedMaximized;
                            centered.Checked = selectedMaximized;
                            Require<AntdUI.Button>(dialog, "closeAccessibility").PerformClick();
                            System.Windows.Forms.Application.DoEvents();
                            // If Close had saved, the reloaded preference would now be the
                            // opposite of selectedMaximized.
                            Setings.Default.Reload();
                            if (ScreenModeSettings.LoadOpeningPreference() != selectedMaximized)
                                throw new InvalidOperationException("Closing accessibility settings saved an unconfirmed selection.");
                        }
                    }
                }
            }
            finally
            {
                Setings.Default.ThemeMode = originalTheme;
                // A false result throws here; thrown from the finally block, it replaces any
                // exception already raised by a failed check.
                if (!ScreenModeSettings.TrySaveOpeningPreference(originalOpening))
                    throw new InvalidOperationException("Could not restore the preference after accessibility Save/Close verification.");
                Setings.Default.Reload();
            }
        }

        /// <summary>
        /// Calls the static helper twice on a standalone picker. With ExpandDrop true, it must
        /// return true and clear ExpandDrop. Called again with the popup closed, it must return
        /// false.
        /// </summary>
        internal static void VerifyLedgerDateEscapeOnly()
        {
            using (var datePicker = new AntdUI.DatePicker())
            {
                datePicker.ExpandDrop = true;
                if (!GeneralLedgerForm.CloseLedgerDatePickerPopup(datePicker) ||
                    datePicker.ExpandDrop)
                    throw new InvalidOperationException("Escape must close an open ledger date picker without closing its report screen.");
                if (GeneralLedgerForm.CloseLedgerDatePickerPopup(datePicker))
                    throw new InvalidOperationException("Escape must leave the report screen available after its date popup has closed.");
            }
        }

        /// <summary>
        /// Runs every check in BuildLayoutChecks order and, unlike RunGroup, prints no summary
        /// line.
        /// </summary>
        public static void RunAll()
        {
            foreach (var pair in BuildLayoutChecks())
                RunLayoutCheck(pair.Key, pair.Value);
        }

        public static void RunGroup(int groupIndex, int groupCount)
        {
            // A groupCount below 1 would also make the size calculation divide by zero.
            if (groupCount < 1)
                throw new ArgumentOutOfRangeException("groupCount");
            if (groupIndex < 0 || groupIndex >= groupCount)
                throw new ArgumentOutOfRangeException("groupIndex");

            var checks = BuildLayoutChecks();
            // Ceiling division gives every group the same slice size, so the last groups may be
            // shorter or empty. Example: 10 checks in 4 groups gives size 3, and the groups cover
            // indexes 0-2, 3-5, 6-8 and 9.
            var size = (checks.Count + groupCount - 1) / groupCount;
            var start = groupIndex * size;
            var end = Math.Min(checks.Count, start + size);
            for (var i = start; i < end; i++)
                RunLayoutCheck(checks[i].Key, checks[i].Value);
            // Math.Max keeps the reported count at zero for an empty trailing group. Example: with
            // 3 checks and 5 groups, group 4 has start 4 and end 3, so nothing runs and 0 is
            // printed instead of -1.
            Console.WriteLine("PASS layout group " + groupIndex + "/" + groupCount +
                "; checks=" + Math.Max(0, end - start) + "; total=" + checks.Count);
        }
    }
}
