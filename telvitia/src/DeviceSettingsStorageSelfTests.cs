/*
 * Checks that a device-settings save which cannot write the per-user configuration file leaves the
 * in-memory settings and the file bytes unchanged, and that the same save succeeds once the file
 * is free. VerifyFileLock first calls RequireFreshOwnedCopy, which refuses to run unless the
 * process starts from a token-named QA folder, uses the pinned test profile, and has no
 * user.config yet. It then runs four paper/invoice pairs against the shared Setings.Default
 * instance. Its finally block restores the values captured at entry.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using telvitia.Properties;

namespace telvitia
{
    internal static class DeviceSettingsStorageSelfTests
    {
        internal static void VerifyFileLock(string token)
        {
            // This must run before any Save, because its File.Exists guard has to see the
            // configuration file before this method creates it.
            string path = RequireFreshOwnedCopy(token);
            Setings settings = Setings.Default;
            // The original values are captured so the finally block can put them back even when a
            // Check throws partway through the loop.
            string oldPrinter = settings.PreferredPrinterName;
            string oldReceipt = settings.ReceiptPaperFormat;
            string oldInvoice = settings.InvoicePrintFormat;
            // changed becomes true after the first Save, so a refusal before any write triggers no
            // restoring Save. failures counts locked-save violations without stopping the loop, so
            // all four cases are reported.
            bool changed = false;
            int cases = 0, failures = 0;

            try
            {
                // Two receipt widths times two invoice formats give four cases.
                foreach (string receipt in new[] { "58mm", "80mm" })
                    foreach (string invoice in new[] { "A4", "Receipt" })
                    {
                        // The in-memory values are set to the opposite of the target pair. For
                        // example, receipt 58mm with invoice A4 stores 80mm and Receipt, so a save
                        // that leaked its arguments into memory shows up in memoryPreserved.
                        string memoryReceipt = receipt == "58mm" ? "80mm" : "58mm";
                        string memoryInvoice = invoice == "A4" ? "Receipt" : "A4";
                        // The surrounding spaces make the later equality check also catch any
                        // trimming or normalising of the remembered printer name.
                        settings.PreferredPrinterName = "  QA remembered printer  ";
                        settings.ReceiptPaperFormat = memoryReceipt;
                        settings.InvoicePrintFormat = memoryInvoice;
                        // This Save writes the baseline user.config whose bytes are snapshotted
                        // below; on the first pass it also creates the file.
                        settings.Save();
                        changed = true;
                        Check(File.Exists(path), "Owned settings provider did not create the expected file.");
                        byte[] before = File.ReadAllBytes(path);
                        bool saved;
                        bool memoryPreserved;
                        // A handle with FileShare.None makes every other open of the file fail
                        // while it lives, so DeviceSettings.Save is expected to return false
                        // inside this block.
                        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            // An empty printer name with the target formats is the pending choice;
                            // the retry below must persist exactly these three values.
                            saved = DeviceSettings.Save(string.Empty, receipt, invoice);
                            memoryPreserved = settings.PreferredPrinterName == "  QA remembered printer  "
                                && settings.ReceiptPaperFormat == memoryReceipt
                                && settings.InvoicePrintFormat == memoryInvoice;
                        }
                        // This compares the file after the handle is closed against the snapshot
                        // taken before locking.
                        bool bytesPreserved = before.SequenceEqual(File.ReadAllBytes(path));
                        Console.WriteLine("Device save failure: receipt=" + receipt
                            + "; invoice=" + invoice + "; saved=" + saved
                            + "; memoryPreserved=" + memoryPreserved
                            + "; bytesPreserved=" + bytesPreserved);
                        // A reported success, changed memory or changed bytes each count this case
                        // as one failure.
                        if (saved || !memoryPreserved || !bytesPreserved) failures++;
                        // The same call repeated once the lock is released must now succeed; this
                        // Check throws at once instead of counting.
                        Check(DeviceSettings.Save(string.Empty, receipt, invoice),
                            "Device save did not retry after owned lock release.");
                        // Reload rereads the file, so the comparison proves what was persisted
                        // rather than what is held in memory.
                        settings.Reload();
                        Check(settings.PreferredPrinterName == string.Empty
                            && settings.ReceiptPaperFormat == receipt
                            && settings.InvoicePrintFormat == invoice,
                            "Device retry did not persist the exact pending choices.");
                        cases++;
                    }
            }
            finally
            {
                // This restores the values seen at entry, saves, reloads and verifies them, and it
                // runs even when a Check inside the loop threw.
                if (changed)
                {
                    settings.PreferredPrinterName = oldPrinter;
                    settings.ReceiptPaperFormat = oldReceipt;
                    settings.InvoicePrintFormat = oldInvoice;
                    settings.Save();
                    settings.Reload();
                    Check(settings.PreferredPrinterName == oldPrinter
                        && settings.ReceiptPaperFormat == oldReceipt
                        && settings.InvoicePrintFormat == oldInvoice,
                        "Owned device settings defaults were not restored.");
                }
            }
            // Failures are reported only after the restore, together with the case count, for
            // example 1 of 4.
            if (failures > 0) throw new InvalidOperationException("Device save failure changed memory or disk in " + failures + " of " + cases + " cases.");
            Console.WriteLine("PASS device settings file-lock failure: " + cases
                + " paper/invoice cases; all three raw preferences and prior file bytes retained; retry persisted; owned defaults restored; no UI, printer job, SQL or existing user config modified. SettingsPath=" + path);
        }

        /// <summary>
        /// Returns the user.config path only when every guard passes, and throws
        /// UnauthorizedAccessException otherwise.
        /// </summary>
        private static string RequireFreshOwnedCopy(string token)
        {
            Guid guid;
            // The token must parse as a GUID in the 32-digit N format; it also names the expected
            // startup folder.
            if (!Guid.TryParseExact(token, "N", out guid)) throw new UnauthorizedAccessException("Owned device-settings token required.");
            string expected = Path.Combine(@"C:\PharmacyQA\work", "device-settings-save-lock-" + token);
            // The startup folder, with any trailing separator trimmed, must match the token-named
            // work folder, ignoring case.
            if (!string.Equals(Path.GetFullPath(Application.StartupPath).TrimEnd(Path.DirectorySeparatorChar),
                expected, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Device settings lock verifier requires a fresh owned C copy.");
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced
                || !Database.GetConnectionProfile().IsTestEnvironment)
                throw new UnauthorizedAccessException("Device settings lock verifier requires the pinned QA profile.");
            // PerUserRoamingAndLocal yields the local per-user configuration file used by
            // user-scoped settings.
            string path = Path.GetFullPath(ConfigurationManager.OpenExeConfiguration(
                ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
            string localRoot = Path.GetFullPath(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData)).TrimEnd(Path.DirectorySeparatorChar);
            // The path must sit under the local application data folder on drive C, contain the
            // _Url_ segment, be named user.config and not exist yet. That way every byte the test
            // writes and later restores belongs to this run.
            if (!path.StartsWith(localRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetPathRoot(path), @"C:\", StringComparison.OrdinalIgnoreCase)
                || path.IndexOf("_Url_", StringComparison.OrdinalIgnoreCase) < 0
                || !string.Equals(Path.GetFileName(path), "user.config", StringComparison.OrdinalIgnoreCase)
                || File.Exists(path))
                throw new UnauthorizedAccessException("Device settings verification refuses an existing or unowned user.config.");
            return path;
        }
        private static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    }
}
