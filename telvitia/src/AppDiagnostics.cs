/*
 * Records failures and diagnostic events to daily log files and returns a support code that can be
 * shown to the user. ConfigureGlobalExceptionHandling hooks the WinForms UI-thread, AppDomain and
 * task-scheduler failure events. Those handlers and the public Log and LogSafeEvent methods all
 * end in WriteEntry. WriteEntry builds the code, prunes old files, appends the entry and traces
 * the code even when the file write fails. Exception payloads come from BuildSafeDiagnostic, which
 * records exception types, numeric codes and stack traces but never exception messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static class AppDiagnostics
    {
        private const string ProductFolderName = "PharmacyManagement";
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes; once the current day's file reaches this size,
        /// entries are written to files named after their own support code.
        /// </summary>
        private const long MaxLogFileBytes = 5L * 1024L * 1024L;
        private const int LogRetentionDays = 30;
        /// <summary>
        /// Upper bound on application-*.log files; TrimExpiredLogs leaves one slot free for the
        /// entry being written.
        /// </summary>
        private const int MaxLogFiles = 20;
        private static readonly object ExceptionHandlerSyncRoot = new object();

        /// <summary>
        /// Read and set only while holding ExceptionHandlerSyncRoot, so the handlers are attached
        /// at most once per process.
        /// </summary>
        private static bool exceptionHandlingConfigured;

        public static void ConfigureGlobalExceptionHandling()
        {
            lock (ExceptionHandlerSyncRoot)
            {
                if (exceptionHandlingConfigured)
                {
                    return;
                }

                // WinForms throws if this mode is set after a window handle exists, so this method
                // has to run before the first form is created. CatchException routes UI-thread
                // exceptions to ThreadException instead of ending the process.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += OnUiThreadException;
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
                exceptionHandlingConfigured = true;
            }
        }

        /// <summary>
        /// Because CatchException is set, the message loop keeps running after this handler
        /// returns, so the user is told the operation stopped and is given the support code to
        /// report.
        /// </summary>
        private static void OnUiThreadException(object sender, ThreadExceptionEventArgs eventArgs)
        {
            string correlationId = Log("UiThread", eventArgs.Exception);
            AppNotifications.Show(
                "حدث خطأ غير متوقع وتم إيقاف العملية الحالية بأمان. " +
                "النظام ما زال مفتوحاً ويمكنك حفظ عملك والمتابعة.\n\n" +
                "إذا تكرر الخطأ، أرسل رمز الدعم إلى مسؤول النظام: " + correlationId,
                "خطأ غير متوقع",
                MessageBoxButtons.OK,
                MessageBoxIcon.Hand);
        }

        /// <summary>
        /// ExceptionObject is not always an Exception; the "as" cast then yields null, and
        /// BuildSafeDiagnostic writes its placeholder text. This handler only logs and shows no
        /// dialog.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            Log("AppDomain", eventArgs.ExceptionObject as Exception);
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs eventArgs)
        {
            Log("Task", eventArgs.Exception);
            // Marks the exception as handled so the runtime's unobserved-task policy does not
            // escalate it after it has been logged.
            eventArgs.SetObserved();
        }

        internal static string Log(string category, Exception exception)
        {
            return WriteEntry(category, BuildSafeDiagnostic(exception), true);
        }

        /// <summary>
        /// Tabs and line breaks become spaces so that the event stays on one line of the entry.
        /// Text is cut to 500 characters. Null details become "Event=".
        /// </summary>
        internal static string LogSafeEvent(string category, string details)
        {
            string sanitized = (details ?? string.Empty)
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Replace('\t', ' ')
                .Trim();

            if (sanitized.Length > 500)
            {
                sanitized = sanitized.Substring(0, 500);
            }

            return WriteEntry(category, "Event=" + sanitized, false);
        }

        /// <summary>
        /// Returns the support code in every case, even if the directory, the pruning or the append
        /// throws; isFailure only chooses the Trace level.
        /// </summary>
        private static string WriteEntry(string category, string payload, bool isFailure)
        {
            // UTC timestamp to the second, then "-", then the first 8 hex characters of a new GUID
            // in upper case; the GUID part keeps codes made in the same second apart.
            string correlationId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
                "-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();

            try
            {
                string logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    ProductFolderName,
                    "logs");
                Directory.CreateDirectory(logDirectory);
                // Pruning runs before each write, so retention is enforced without a separate
                // scheduled task.
                TrimExpiredLogs(logDirectory);

                string fileName = "application-" + DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log";
                string logPath = Path.Combine(logDirectory, fileName);

                // The size is checked before appending, so one entry can push the daily file past
                // the limit. After that, every later entry that day goes to its own
                // application-<code>.log file.
                if (File.Exists(logPath) && new FileInfo(logPath).Length >= MaxLogFileBytes)
                {
                    logPath = Path.Combine(logDirectory, "application-" + correlationId + ".log");
                }

                // Each entry is a tab-separated header (ISO 8601 UTC time, support code, category
                // or "Unknown"), then the payload, then a blank line.
                File.AppendAllText(
                    logPath,
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\t" + correlationId + "\t" + (category ?? "Unknown") + Environment.NewLine +
                    (payload ?? string.Empty) + Environment.NewLine + Environment.NewLine);
            }
            catch
            {
                // Logging must never hide or replace the business workflow result.
            }

            if (isFailure)
            {
                Trace.TraceError("Unhandled application failure. SupportCode={0}; Category={1}", correlationId, category ?? "Unknown");
            }
            else
            {
                Trace.TraceInformation("Application diagnostic event. SupportCode={0}; Category={1}", correlationId, category ?? "Unknown");
            }

            return correlationId;
        }

        /// <summary>
        /// Walks at most 8 levels of InnerException (depth 0 to 7). Deeper levels get prefixes such
        /// as "Inner1." and "Inner2.", so the lines of each level can be told apart.
        /// </summary>
        private static string BuildSafeDiagnostic(Exception exception)
        {
            if (exception == null)
            {
                return "No exception payload was available.";
            }

            var lines = new List<string>();
            Exception current = exception;
            for (int depth = 0; current != null && depth < 8; current = current.InnerException, depth++)
            {
                string prefix = depth == 0 ? string.Empty : "Inner" + depth.ToString(CultureInfo.InvariantCulture) + ".";
                lines.Add(prefix + "ExceptionType=" + current.GetType().FullName);
                // X8 prints the two's-complement form, so an HResult of -1 appears as 0xFFFFFFFF.
                lines.Add(prefix + "HResult=0x" + current.HResult.ToString("X8", CultureInfo.InvariantCulture));

                SqlException sqlException = current as SqlException;
                if (sqlException != null)
                {
                    // One Number/State/Class triple per SqlError, with duplicates removed, e.g.
                    // "SqlErrorCodes=Number/State/Class:1205/51/13".
                    var errorIds = sqlException.Errors.Cast<SqlError>()
                        .Select(error => error.Number.ToString(CultureInfo.InvariantCulture) + "/" +
                            error.State.ToString(CultureInfo.InvariantCulture) + "/" +
                            error.Class.ToString(CultureInfo.InvariantCulture))
                        .Distinct();
                    lines.Add(prefix + "SqlErrorCodes=Number/State/Class:" + string.Join(",", errorIds));
                }

                Win32Exception win32Exception = current as Win32Exception;
                if (win32Exception != null)
                {
                    lines.Add(prefix + "NativeErrorCode=" + win32Exception.NativeErrorCode.ToString(CultureInfo.InvariantCulture));
                }

                // Exceptions that were never thrown have no stack trace; for them the StackTrace
                // lines are left out.
                if (!string.IsNullOrWhiteSpace(current.StackTrace))
                {
                    lines.Add(prefix + "StackTrace=");
                    lines.Add(current.StackTrace);
                }
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Two passes. The first deletes files last written more than LogRetentionDays ago. The
        /// second deletes the oldest survivors until at most MaxLogFiles - 1 remain. A file that
        /// cannot be deleted is skipped, so the cap can be briefly exceeded.
        /// </summary>
        private static void TrimExpiredLogs(string directory)
        {
            DateTime minimumRetainedDate = DateTime.UtcNow.AddDays(-LogRetentionDays);
            foreach (string file in Directory.GetFiles(directory, "application-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < minimumRetainedDate)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Another process may hold the log file; retention can retry later.
                }
            }

            string[] remainingFiles = Directory.GetFiles(directory, "application-*.log")
                .OrderBy(path => File.GetLastWriteTimeUtc(path))
                .ToArray();
            // With 25 files left and MaxLogFiles 20, the loop deletes indexes 0 to 5, the six
            // oldest, which leaves 19. With 19 or fewer files the bound is zero or negative and
            // nothing is deleted.
            for (int index = 0; index < remainingFiles.Length - MaxLogFiles + 1; index++)
            {
                try
                {
                    File.Delete(remainingFiles[index]);
                }
                catch
                {
                    // Another process may hold the log file; retention can retry later.
                }
            }
        }
    }
}
