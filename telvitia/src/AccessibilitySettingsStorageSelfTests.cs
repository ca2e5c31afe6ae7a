/*
 * Runs self-tests that drive the accessibility settings form against a freshly created per-user
 * settings file. Each test locks that file to force a save failure, then releases it to confirm
 * that a retry persists the choice. Both entry points first call RequireFreshOwnedCopy, then save
 * the inverse of the stored opening preference so the file gets created, and record that a restore
 * is owed. Each then loops over two themes and two desired modes, giving four cases, and its
 * finally block puts back the original theme and preference. ScreenModeSettings and
 * Properties.Setings.Default are shared state across all steps, so Reload is called before values
 * are read back.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    internal static class AccessibilitySettingsStorageSelfTests
    {
        /// <summary>
        /// Feeds Enter and Escape to the form through its dialog-key handling instead of clicking
        /// buttons, using a preview subclass that never takes activation. Any failed Check throws
        /// InvalidOperationException, which skips the remaining cases but still runs the finally
        /// restore.
        /// </summary>
        internal static void VerifyKeyboard(string token)
        {
            string path = RequireFreshOwnedCopy(token);
            bool originalPreference = ScreenModeSettings.LoadOpeningPreference();
            string originalTheme = Properties.Setings.Default.ThemeMode;
            // Becomes true only after the first save succeeds, so the finally block never tries to
            // restore into a settings file that was never written.
            bool saved = false;
            int cases = 0;

            try
            {
                // Saving the inverse of the current preference forces the fresh user.config to be
                // created, so the later ReadAllBytes calls on path have a file to read.
                Check(ScreenModeSettings.TrySaveOpeningPreference(!originalPreference),
                    "Could not initialize owned keyboard settings.");
                saved = true;
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool desired in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        // The baseline is the opposite of the desired value, so only a real save
                        // can change it. For example, desired=true stores false first, and true is
                        // expected only after the retry.
                        Check(ScreenModeSettings.TrySaveOpeningPreference(!desired),
                            "Could not prepare owned keyboard baseline.");
                        // Snapshot of the file before the locked attempt. It is compared once the
                        // lock is released, to prove the failed save left every byte unchanged.
                        byte[] original = System.IO.File.ReadAllBytes(path);
                        using (KeyboardPreview preview = new KeyboardPreview())
                        {
                            preview.Show();
                            // DoEvents lets the shown form process its pending messages before its
                            // controls are looked up by name.
                            Application.DoEvents();
                            Find<RadioButton>(preview, "openMaximized").Checked = desired;
                            Find<RadioButton>(preview, "openCentered").Checked = !desired;
                            Check(!preview.ContainsFocus && !preview.ActivatedDuringTest,
                                "Keyboard fixture activated the desktop window.");
                            // Opening for read with FileShare.None stops any other handle,
                            // including the settings write, from opening the file until this using
                            // block ends.
                            using (System.IO.FileStream locked = new System.IO.FileStream(
                                path,
                                System.IO.FileMode.Open,
                                System.IO.FileAccess.Read,
                                System.IO.FileShare.None))
                            {
                                // The reflected ProcessDialogKey returns true when the form
                                // handled the key. Enter must count as handled even though the
                                // write underneath fails.
                                Check(ProcessDialogKey(preview, Keys.Return),
                                    "Enter was not consumed while saving the locked owned file.");
                                // While the file is locked, the stored preference must still be
                                // the baseline, the form must stay open with the pending radio
                                // choice intact, and the status label must show the failure text.
                                Check(ScreenModeSettings.LoadOpeningPreference() == !desired
                                        && !preview.IsDisposed
                                        && Find<RadioButton>(preview, "openMaximized").Checked
                                            == desired
                                        && Find<Label>(preview, "accessibilityStatus").Text == "تعذر تأكيد حفظ الإعداد؛ حاول مرة أخرى.",
                                    "Keyboard save failure lost the pending choice, changed memory or lacked feedback.");
                            }
                            Check(original.SequenceEqual(System.IO.File.ReadAllBytes(path)),
                                "Keyboard failed save modified existing bytes.");
                            // This second Enter, after the lock is released, is the retry. Reload
                            // follows so the settings are re-read before the next
                            // LoadOpeningPreference call.
                            bool handled = ProcessDialogKey(preview, Keys.Return);
                            Properties.Setings.Default.Reload();
                            Console.WriteLine("Accessibility Enter: theme=" + theme
                                + "; desired=" + desired + "; handled=" + handled
                                + "; saved=" + ScreenModeSettings.LoadOpeningPreference()
                                + "; disposed=" + preview.IsDisposed);
                            Check(handled && ScreenModeSettings.LoadOpeningPreference() == desired
                                    && !preview.IsDisposed,
                                "Enter did not persist the pending opening preference and keep the settings form open.");
                            Check(Find<Label>(preview, "accessibilityStatus").Text == "تم الحفظ؛ سيطبق الاختيار عند فتح الشاشة التالية.",
                                "Keyboard save lost success feedback.");
                            Check(!preview.ContainsFocus && !preview.ActivatedDuringTest,
                                "Keyboard save activated the test window.");
                        }
                        // A second preview tests Escape. Its radio buttons are set opposite to the
                        // now-stored value, so any accidental save would show up in both the
                        // preference and the file bytes.
                        using (KeyboardPreview preview = new KeyboardPreview())
                        {
                            preview.Show();
                            Application.DoEvents();
                            Find<RadioButton>(preview, "openMaximized").Checked = !desired;
                            Find<RadioButton>(preview, "openCentered").Checked = desired;
                            original = System.IO.File.ReadAllBytes(path);
                            Check(ProcessDialogKey(preview, Keys.Escape),
                                "Escape was not consumed by the close action.");
                            Properties.Setings.Default.Reload();
                            // Escape must dispose the form without activating it, and neither the
                            // stored preference nor the file bytes may change.
                            Check(preview.IsDisposed && !preview.ActivatedDuringTest
                                    && ScreenModeSettings.LoadOpeningPreference() == desired
                                    && original.SequenceEqual(System.IO.File.ReadAllBytes(path)),
                                "Escape saved a pending choice or failed to close the hidden settings form.");
                        }
                        cases++;
                    }
                }
            }
            finally
            {
                // This restore runs even after a failed Check. If the restore Check itself throws
                // here, its exception replaces the one that ended the try block.
                if (saved)
                {
                    Properties.Setings.Default.ThemeMode = originalTheme;
                    Check(ScreenModeSettings.TrySaveOpeningPreference(originalPreference),
                        "Could not restore owned keyboard defaults.");
                    Properties.Setings.Default.Reload();
                    Check(ScreenModeSettings.LoadOpeningPreference() == originalPreference
                            && Properties.Setings.Default.ThemeMode == originalTheme,
                        "Owned keyboard defaults were not restored.");
                }
            }
            Console.WriteLine("PASS accessibility keyboard: " + cases
                + " theme/mode cases; Enter file-lock failure/retry persists and stays open; Escape closes "
                + "without saving; non-activating transparent owned preview, no desktop input or SQL. SettingsPath="
                + path);
        }

        /// <summary>
        /// Settings form subclass kept out of sight: no taskbar entry, zero opacity, placed at
        /// -20000,-20000 and shown without activation. ActivatedDuringTest records whether the
        /// window was activated anyway, and the checks treat that as a failure.
        /// </summary>
        private sealed class KeyboardPreview : AccessibilitySettingsForm
        {
            internal bool ActivatedDuringTest { get; private set; }

            internal KeyboardPreview()
            {
                ShowInTaskbar = false;
                Opacity = 0;
                StartPosition = FormStartPosition.Manual;
                Location = new System.Drawing.Point(-20000, -20000);
            }

            /// <summary>
            /// Returning true makes Show display the window without taking activation from the
            /// current foreground window.
            /// </summary>
            protected override bool ShowWithoutActivation
            {
                get { return true; }
            }

            protected override void OnActivated(EventArgs args)
            {
                // Set before the base call so the flag is recorded even if a handler further down
                // throws.
                ActivatedDuringTest = true;
                base.OnActivated(args);
            }
        }

        /// <summary>
        /// Calls the protected Form.ProcessDialogKey through reflection so a key reaches the form's
        /// dialog-key handling without sending real keyboard input. The unboxed bool is the handled
        /// flag.
        /// </summary>
        private static bool ProcessDialogKey(Form form, Keys key)
        {
            return (bool)typeof(Form).GetMethod(
                "ProcessDialogKey",
                System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { key });
        }

        /// <summary>
        /// Runs the same four-case failure-and-retry flow as VerifyKeyboard, but through the save
        /// button's PerformClick on a plain AccessibilitySettingsForm. It also checks the status
        /// label's accessible name and colour, and that the retry controls stay enabled. Per-case
        /// details are gathered, printed after the defaults are restored, and written to an
        /// evidence file beside the executable.
        /// </summary>
        internal static void VerifySaveFileLock(string token)
        {
            string path = RequireFreshOwnedCopy(token);
            bool originalPreference = ScreenModeSettings.LoadOpeningPreference();
            string originalTheme = Properties.Setings.Default.ThemeMode;
            bool saved = false;
            List<string> cases = new List<string>();
            try
            {
                Check(ScreenModeSettings.TrySaveOpeningPreference(!originalPreference),
                    "Could not initialize the owned settings file.");
                saved = true;
                // The provider must have written exactly the path that RequireFreshOwnedCopy
                // resolved, otherwise the lock below would target the wrong file.
                Check(System.IO.File.Exists(path), "The owned settings provider did not create the expected file.");

                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool desired in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        Check(ScreenModeSettings.TrySaveOpeningPreference(!desired),
                            "Could not prepare the owned save baseline.");
                        byte[] original = System.IO.File.ReadAllBytes(path);
                        using (AccessibilitySettingsForm form = new AccessibilitySettingsForm())
                        {
                            // The same invisible off-screen placement as KeyboardPreview, applied
                            // from outside because this is the unmodified form class.
                            form.ShowInTaskbar = false;
                            form.Opacity = 0;
                            form.StartPosition = FormStartPosition.Manual;
                            form.Location = new System.Drawing.Point(-20000, -20000);
                            form.Show();
                            Application.DoEvents();
                            RadioButton maximized = Find<RadioButton>(form, "openMaximized");
                            RadioButton centered = Find<RadioButton>(form, "openCentered");
                            AntdUI.Button save = Find<AntdUI.Button>(form, "saveAccessibility");
                            Label status = Find<Label>(form, "accessibilityStatus");
                            maximized.Checked = desired;
                            centered.Checked = !desired;

                            using (System.IO.FileStream locked = new System.IO.FileStream(
                                path,
                                System.IO.FileMode.Open,
                                System.IO.FileAccess.Read,
                                System.IO.FileShare.None))
                            {
                                save.PerformClick();
                                Application.DoEvents();
                                // The failed click must leave the stored preference at the
                                // baseline value, !desired.
                                Check(ScreenModeSettings.LoadOpeningPreference() == !desired,
                                    "Failed save changed the in-memory opening preference.");
                                // AccessibleName must mirror the visible text so a screen reader
                                // announces the same error, and the text must use the theme's
                                // danger colour.
                                Check(status.Text == "تعذر تأكيد حفظ الإعداد؛ حاول مرة أخرى."
                                        && status.AccessibleName == status.Text
                                        && status.ForeColor == UiTheme.Danger,
                                    "Real settings write failure was not presented as an accessible error.");
                                // The form must stay visible, with save and both radio buttons
                                // enabled and still holding the pending choice, so the user can
                                // retry without re-entering it.
                                Check(!form.IsDisposed && form.Visible && save.Enabled
                                        && maximized.Enabled && centered.Enabled
                                        && maximized.Checked == desired && centered.Checked != desired,
                                    "Failed save closed the dialog, disabled retry or lost the pending choice.");
                            }
                            Check(original.SequenceEqual(System.IO.File.ReadAllBytes(path)),
                                "Failed settings save modified the existing file bytes.");
                            Check(ScreenModeSettings.LoadOpeningPreference() == !desired,
                                "Failed settings save changed memory after releasing the file lock.");
                            // The retry is done on the same form instance, without reopening it,
                            // to prove the pending choice survives the failure.
                            save.PerformClick();
                            Application.DoEvents();
                            Properties.Setings.Default.Reload();
                            Check(ScreenModeSettings.LoadOpeningPreference() == desired,
                                "Save did not recover after releasing the settings file lock.");
                            Check(status.Text == "تم الحفظ؛ سيطبق الاختيار عند فتح الشاشة التالية."
                                    && status.AccessibleName == status.Text
                                    && status.ForeColor == UiTheme.SuccessText
                                    && !form.IsDisposed,
                                "Recovered settings save lost its accessible success feedback.");
                            // Records the SHA-256 of the pre-failure bytes. A typical line reads
                            // "Light/centered: failure retained file SHA256=" followed by 64 hex
                            // digits.
                            cases.Add(theme + "/" + (desired ? "maximized" : "centered")
                                + ": failure retained file SHA256=" + Hash(original)
                                + "; pending choice retained; retry without reload persisted.");
                            // Closes through the form's own close button. The enclosing using
                            // block disposes the form either way.
                            Find<AntdUI.Button>(form, "closeAccessibility").PerformClick();
                            Application.DoEvents();
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // The full exception goes to standard error, then is rethrown so the caller still
                // sees the failure. The finally restore still runs.
                Console.Error.WriteLine("Owned accessibility save-failure verification failed: " + error);
                throw;
            }
            finally
            {
                if (saved)
                {
                    Properties.Setings.Default.ThemeMode = originalTheme;
                    Check(ScreenModeSettings.TrySaveOpeningPreference(originalPreference),
                        "Could not restore the owned test defaults.");
                    Properties.Setings.Default.Reload();
                    Check(ScreenModeSettings.LoadOpeningPreference() == originalPreference
                            && Properties.Setings.Default.ThemeMode == originalTheme,
                        "Owned test defaults were not restored.");
                }
            }
            Console.WriteLine("Owned settings path: " + path);
            foreach (string detail in cases)
            {
                Console.WriteLine("PASS " + detail);
            }
            Console.WriteLine("PASS accessibility settings real file-lock failure/retry: four UI cases, retained bytes and memory, no existing user config modified; owned defaults restored; no SQL.");

            // Reached only when every case passed, because any failed Check throws before this
            // point.
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(Application.StartupPath, "save-file-lock-evidence.txt"),
                "SettingsPath=" + path + Environment.NewLine + string.Join(Environment.NewLine, cases)
                    + Environment.NewLine + "OwnedDefaultsRestored=True; ExistingUserConfigModified=False; SqlWrites=0.");
        }

        /// <summary>
        /// Refuses to run unless the token parses as a hyphen-free 32-digit GUID ("N" format) and
        /// the startup folder equals a fixed C-drive QA work folder named
        /// "accessibility-save-lock-" plus that token. The forced build profile must also report a
        /// test environment. Each refusal throws UnauthorizedAccessException.
        /// </summary>
        private static string RequireFreshOwnedCopy(string token)
        {
            Guid nonce;
            if (!Guid.TryParseExact(token, "N", out nonce))
            {
                throw new UnauthorizedAccessException("A fresh owned-copy token is required.");
            }
            string expectedRoot = System.IO.Path.Combine(
                @"C:\PharmacyQA\work",
                "accessibility-save-lock-" + token);
            // TrimEnd removes a trailing separator so a startup path ending in a backslash still
            // matches. The comparison ignores case.
            if (!String.Equals(System.IO.Path.GetFullPath(Application.StartupPath)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar), expectedRoot,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Settings file-lock verification requires a dedicated C-drive owned copy.");
            }
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced
                    || !Database.GetConnectionProfile().IsTestEnvironment)
            {
                throw new UnauthorizedAccessException("The owned copy must retain the pinned QA build profile.");
            }
            // PerUserRoamingAndLocal resolves this executable's local per-user user.config. It
            // must sit under LocalApplicationData on C:, contain "_Url_", be named user.config and
            // not yet exist, so the tests only ever lock a file they created.
            string path = System.IO.Path.GetFullPath(ConfigurationManager.OpenExeConfiguration(
                ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
            // The appended separator makes the prefix check match whole folder names, so a sibling
            // folder that merely starts with the same text is rejected.
            string localRoot = System.IO.Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
                .TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            if (!path.StartsWith(localRoot, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(System.IO.Path.GetPathRoot(path), "C:\\", StringComparison.OrdinalIgnoreCase)
                || path.IndexOf("_Url_", StringComparison.OrdinalIgnoreCase) < 0
                || !String.Equals(System.IO.Path.GetFileName(path), "user.config", StringComparison.OrdinalIgnoreCase)
                || System.IO.File.Exists(path))
            {
                throw new UnauthorizedAccessException("Verification requires a fresh URL-scoped C-drive user.config; existing files are never locked.");
            }
            return path;
        }

        private static string Hash(byte[] bytes)
        {
            // Yields the digest as 64 uppercase hex characters with the dashes from BitConverter
            // removed.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", String.Empty);
            }
        }

        private static T Find<T>(Control form, string name) where T : Control
        {
            // Searches the whole control tree by name. Single throws if no control, or more than
            // one control, of type T has that name, so a renamed or duplicated control fails the
            // test.
            return form.Controls.Find(name, true).OfType<T>().Single();
        }

        private static void Check(bool condition, string message)
        {
            // Every verification step reports failure by throwing, which aborts the current test
            // and leaves cleanup to its finally block.
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
