/*
 * Unpacks a zip archive embedded as a manifest resource into a fresh temporary folder, then runs
 * the PowerShell install script it must contain and waits for it to finish. The script's exit code
 * is reduced to 0 or 1, any exception prints a message and yields 1, and the folder is deleted
 * afterwards either way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;

internal static class SolrorioSetup
{
    private static int Main()
    {
        // A new GUID for each run keeps separate runs from sharing or overwriting one extraction
        // folder.
        string tempRoot = Path.Combine(Path.GetTempPath(), "TelviTiaSetup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);
        try
        {
            Console.WriteLine("TelviTia 1.0.0 — Windows setup");
            using (Stream package = Assembly.GetExecutingAssembly().GetManifestResourceStream("oraxpackage"))
            {
                if (package == null)
                {
                    throw new InvalidOperationException("Embedded application package is missing.");
                }

                using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Read))
                {
                    archive.ExtractToDirectory(tempRoot);
                }
            }

            string script = Path.Combine(tempRoot, "Install-TelviTia.ps1");
            if (!File.Exists(script))
            {
                throw new FileNotFoundException("Install script missing from package.", script);
            }

            ProcessStartInfo info = new ProcessStartInfo(
                "powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"");
            info.UseShellExecute = false;
            info.CreateNoWindow = false;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                Console.WriteLine("Setup finished with exit code " + process.ExitCode + ".");
                // Any nonzero script code, such as 3, becomes 1, so callers see only success or
                // failure.
                return process.ExitCode == 0 ? 0 : 1;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Setup failed: " + ex.Message);
            return 1;
        }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so they cannot replace the return value already
                // chosen above.
                Directory.Delete(tempRoot, true);
            }
            catch
            {
            }
        }
    }
}
