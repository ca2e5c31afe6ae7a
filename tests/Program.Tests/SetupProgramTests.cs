// The setup program (003): unpacks its embedded package and runs the install script.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Program.Tests
{
    public class SetupProgramTests
    {
        /// <summary>
        /// Starts the built setup program with installDir as its target, waits for it to end, and
        /// returns everything it printed, with standard output first and standard error after it.
        /// </summary>
        private static string Run(string installDir, out int exitCode)
        {
            // Walks up from the test's output folder, one parent at a time, until it reaches the
            // folder that holds Program.sln.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Program.sln"))) root = Path.GetDirectoryName(root);
            // A base directory such as ...\bin\Release\net48\ selects the Release build of the
            // setup; any other path selects Debug.
            string configuration = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
            string exe = Path.Combine(root, "SolrorioSetup", "bin", configuration, "net48", "SolrorioSetup.exe");
            bool mono = Environment.OSVersion.Platform == PlatformID.Unix;
            // On Unix the exe is run through mono, with its path quoted so that spaces in it
            // survive. UseShellExecute must be false for the output redirection and the
            // environment changes below to apply.
            var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (mono)
            {
                // powershell.exe is the stand-in in stubs/powershell, which hands on to pwsh (a dotnet global tool).
                string tools = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".dotnet", "tools");
                // Both folders come before the inherited PATH, so the powershell found under stubs
                // is used in place of any other. The ":" separator suits the Unix branch this is
                // in.
                info.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs", "powershell") + ":" + tools + ":" + Environment.GetEnvironmentVariable("PATH");
            }
            // The child process gets the install target through this environment variable.
            info.EnvironmentVariables["TELVITIA_INSTALL_DIR"] = installDir;
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        [Fact]
        public void SetupInstallsTheProgramAndReportsAFailedScript()
        {
            // A GUID in "N" format (32 hex digits, no hyphens) gives every run its own temp
            // folder.
            string target = Path.Combine(Path.GetTempPath(), "TelviTiaInstall-" + Guid.NewGuid().ToString("N"));
            try
            {
                string output = Run(target, out int exitCode);
                // The setup's output is the failure message, so a failed install shows what the
                // script printed.
                Assert.True(exitCode == 0, output);
                Assert.Contains("Setup finished with exit code 0.", output);
                Assert.True(File.Exists(Path.Combine(target, "telvitia.exe")));
                Assert.True(File.Exists(Path.Combine(target, "telvitia.exe.config")));

                // A target under /proc (or an invalid path on Windows) cannot be created: the script fails.
                output = Run(Environment.OSVersion.Platform == PlatformID.Unix ? "/proc/telvitia-denied" : "Z:\\<denied>", out exitCode);
                Assert.Equal(1, exitCode);
                Assert.Contains("Setup finished with exit code 1.", output);
            }
            finally
            {
                // The first run may have failed partway, so the folder is deleted only if it
                // exists, and recursively.
                if (Directory.Exists(target)) Directory.Delete(target, true);
            }
        }
    }
}
