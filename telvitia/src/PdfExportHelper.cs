/*
 * Saves a PrintDocument as a PDF by printing it to the Windows PDF printer into a temporary file
 * beside the chosen target, waiting until that file looks complete, and only then moving it over
 * the target. The entry points check that the printer is installed, ask for a path with a save
 * dialog, and hand a print callback to WritePdfCompleteFileAsync. The isCurrent callback is
 * checked through ReportPreviewLifetime.ContextCurrent before and after each modal or awaited
 * step, so a caller that is no longer current gets false. User-facing texts are written in Arabic
 * and translated only for left-to-right output.
 */
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static class PdfExportHelper
    {
        /// <summary>
        /// Printer queue name, matched ignoring case against the installed printers and set as the
        /// target printer in PrintReportPdf.
        /// </summary>
        private const string PdfPrinterName = "Microsoft Print to PDF";

        /// <summary>
        /// Takes the text direction from the active UI language, so English gives translated
        /// left-to-right texts; the dialog opens in invoice mode.
        /// </summary>
        public static Task<bool> SaveAsPdfAsync(PrintDocument document, string defaultFileName, IWin32Window owner, Func<bool> isCurrent = null)
        {
            return SaveAsPdfAsync(document, defaultFileName, owner, UiLanguageCatalog.IsEnglishActive, isCurrent);
        }

        /// <summary>
        /// Invoice flavour of the save flow. Returns false when the printer is missing, the dialog
        /// is cancelled, the context stops being current or the write step returns false; a null
        /// document throws only after the first context check passes.
        /// </summary>
        internal static async Task<bool> SaveAsPdfAsync(PrintDocument document, string defaultFileName, IWin32Window owner, bool leftToRight, Func<bool> isCurrent = null)
        {
            if (!ReportPreviewLifetime.ContextCurrent(isCurrent))
                return false;
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            // Checked before the dialog so no path is asked for when nothing can print to it; the
            // notice tells the user how to enable the printer.
            if (!PrinterSettings.InstalledPrinters.Cast<string>().Any(p => string.Equals(p, PdfPrinterName, StringComparison.OrdinalIgnoreCase)))
            {
                ShowPdfNotice(owner, PdfPrinterUnavailableMessage(leftToRight), leftToRight);
                return false;
            }

            using (var dialog = CreatePdfSaveDialog(defaultFileName, true, leftToRight))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                    return false;
                // The modal dialog can outlast the owning context, so currency is checked again
                // before anything is printed.
                if (!ReportPreviewLifetime.ContextCurrent(isCurrent))
                    return false;

                // The lambda receives the temporary path the printer writes to; the print job is
                // named after the chosen file without its extension, so out\inv-7.pdf gives inv-7.
                if (!await WritePdfCompleteFileAsync(dialog.FileName,
                        temporary => PrintReportPdf(document, temporary, Path.GetFileNameWithoutExtension(dialog.FileName)),
                        isCurrent, 30000, leftToRight))
                    return false;

                // When the write step returned true the file is already in place; this check only
                // changes what the caller is told.
                if (!ReportPreviewLifetime.ContextCurrent(isCurrent))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Same flow as SaveAsPdfAsync, but the dialog is in report mode, so a blank default name
        /// becomes report.pdf instead of invoice.pdf.
        /// </summary>
        internal static async Task<bool> SaveReportAsPdfAsync(PrintDocument document, string defaultFileName, IWin32Window owner, bool leftToRight, Func<bool> isCurrent)
        {
            if (!ReportPreviewLifetime.ContextCurrent(isCurrent))
                return false;
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            if (!PrinterSettings.InstalledPrinters.Cast<string>().Any(p => string.Equals(p, PdfPrinterName, StringComparison.OrdinalIgnoreCase)))
            {
                ShowPdfNotice(owner, PdfPrinterUnavailableMessage(leftToRight), leftToRight);
                return false;
            }

            using (var dialog = CreatePdfSaveDialog(defaultFileName, false, leftToRight))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK || !ReportPreviewLifetime.ContextCurrent(isCurrent))
                    return false;

                if (!await WritePdfCompleteFileAsync(dialog.FileName,
                        temporary => PrintReportPdf(document, temporary, Path.GetFileNameWithoutExtension(dialog.FileName)),
                        isCurrent, 30000, leftToRight)
                    || !ReportPreviewLifetime.ContextCurrent(isCurrent))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// invoice picks the title. For reports a blank name is replaced by report.pdf before
        /// sanitizing, while a blank invoice name falls through to the invoice.pdf of
        /// SanitizeFileName. OverwritePrompt makes the user confirm an existing target, which the
        /// write step then replaces.
        /// </summary>
        internal static SaveFileDialog CreatePdfSaveDialog(string defaultFileName, bool invoice, bool leftToRight)
        {
            return new SaveFileDialog
            {
                Title = PresentPdf(invoice ? "حفظ الفاتورة PDF" : "حفظ التقرير PDF", leftToRight),
                Filter = PresentPdf("ملف PDF (*.pdf)|*.pdf", leftToRight),
                DefaultExt = "pdf",
                AddExtension = true,
                FileName = SanitizeFileName(!invoice && string.IsNullOrWhiteSpace(defaultFileName) ? "report.pdf" : defaultFileName),
                OverwritePrompt = true
            };
        }

        internal static string PdfPrinterUnavailableMessage(bool leftToRight)
        {
            return PresentPdf("لا يمكن حفظ PDF لأن طابعة Microsoft Print to PDF غير مفعلة في ويندوز.\nفعّلها من ميزات ويندوز أو اختر طباعة A4 ثم اختر طابعة PDF يدوياً.", leftToRight);
        }

        internal static string PdfSavedMessage(bool leftToRight)
        {
            return PresentPdf("تم حفظ ملف PDF بنجاح.", leftToRight);
        }

        private static void ShowPdfNotice(IWin32Window owner, string message, bool leftToRight)
        {
            AppNotifications.Show(owner, message, PresentPdf("حفظ PDF", leftToRight), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, leftToRight);
        }

        /// <summary>
        /// Page settings are cloned first so paper size, orientation and margins survive replacing
        /// PrinterSettings, and the clone is bound to the new printer settings before being set
        /// back. StandardPrintController prints without a status dialog. The output file is not
        /// assumed ready when Print returns; WritePdfCompleteFileAsync polls it.
        /// </summary>
        internal static void PrintReportPdf(PrintDocument document, string output, string documentName)
        {
            var pageSettings = (PageSettings)document.DefaultPageSettings.Clone();
            document.PrinterSettings = new PrinterSettings
            {
                PrinterName = PdfPrinterName,
                PrintToFile = true,
                PrintFileName = output
            };
            pageSettings.PrinterSettings = document.PrinterSettings;
            document.DefaultPageSettings = pageSettings;
            document.PrintController = new StandardPrintController();
            document.DocumentName = documentName;
            document.Print();
        }

        /// <summary>
        /// Runs writePdf into a temporary file and moves it onto target only after
        /// TryOpenCompletePdf accepts it, so a failed or partial print does not replace an existing
        /// file. Returns false when the context stops being current; throws for a null callback, a
        /// non-positive timeout, a path without a .pdf extension, or when no complete file appears
        /// in time.
        /// </summary>
        internal static async Task<bool> WritePdfCompleteFileAsync(string target, Action<string> writePdf, Func<bool> isCurrent = null, int completionTimeoutMilliseconds = 30000, bool leftToRight = false)
        {
            if (!ReportPreviewLifetime.ContextCurrent(isCurrent))
                return false;
            if (writePdf == null)
                throw new ArgumentNullException(nameof(writePdf));
            if (completionTimeoutMilliseconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(completionTimeoutMilliseconds));
            if (string.IsNullOrWhiteSpace(target) || !string.Equals(Path.GetExtension(target), ".pdf", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(PresentPdf("اختر ملف PDF بامتداد pdf.", leftToRight), nameof(target));

            string fullTarget = Path.GetFullPath(target);
            // Kept in the target's directory so the final move or File.Replace stays on one
            // volume; the GUID gives each call its own name.
            string temporary = Path.Combine(Path.GetDirectoryName(fullTarget), ".pharmacy-pdf-" + Guid.NewGuid().ToString("N") + ".pdf");
            // Set just before printing so the finally block deletes only a temporary file this
            // call could have produced, not one that was already there.
            bool generationStarted = false;
            try
            {
                if (File.Exists(temporary))
                    throw new IOException("Temporary PDF path already exists.");
                if (!ReportPreviewLifetime.ContextCurrent(isCurrent))
                    return false;

                generationStarted = true;
                writePdf(temporary);

                var wait = Stopwatch.StartNew();
                bool revoked = false;
                IOException sharingError = null;
                while (true)
                {
                    // Once the context is seen as not current, revoked stays true; polling goes
                    // on, and the file is deleted once complete or false is returned at the
                    // timeout.
                    revoked = revoked || !ReportPreviewLifetime.ContextCurrent(isCurrent);
                    // The returned stream stays open while committing, holding off other writers;
                    // it shares Delete so File.Move can still rename the file.
                    using (var completed = TryOpenCompletePdf(temporary))
                    {
                        if (completed != null)
                        {
                            revoked = revoked || !ReportPreviewLifetime.ContextCurrent(isCurrent);
                            try
                            {
                                if (revoked)
                                {
                                    File.Delete(temporary);
                                    return false;
                                }

                                IDisposable commit;
                                try
                                {
                                    // The gate's disposable is held across the move or replace; an
                                    // UnauthorizedAccessException from it means no commit, so the
                                    // temporary file is removed.
                                    commit = SessionCommitGate.Commit(() => ReportPreviewLifetime.ContextCurrent(isCurrent));
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    File.Delete(temporary);
                                    return false;
                                }

                                using (commit)
                                {
                                    if (File.Exists(fullTarget))
                                    {
                                        // File.Replace needs the temporary file closed, unlike the
                                        // Move branch; the null backup path keeps no copy of the
                                        // old target.
                                        completed.Dispose();
                                        File.Replace(temporary, fullTarget, null);
                                    }
                                    else
                                    {
                                        File.Move(temporary, fullTarget);
                                    }
                                }
                                return true;
                            }
                            catch (IOException ex) when (IsSharingConflict(ex))
                            {
                                sharingError = ex;
                            }
                        }
                    }

                    // At the deadline a revoked context returns false quietly, a remembered
                    // sharing error is rethrown, and otherwise an IOException says the previous
                    // file was not replaced.
                    if (wait.ElapsedMilliseconds >= completionTimeoutMilliseconds)
                    {
                        if (revoked)
                            return false;
                        if (sharingError != null)
                            throw sharingError;
                        throw new IOException(PresentPdf("تعذر تأكيد اكتمال ملف PDF؛ لم يُستبدل الملف السابق.", leftToRight));
                    }

                    // Waits at most 100 ms, at least 1 ms, and not past the deadline: with a 30000
                    // ms timeout and 29950 ms elapsed it waits 50 ms.
                    await Task.Delay(Math.Min(100, Math.Max(1, completionTimeoutMilliseconds - (int)wait.ElapsedMilliseconds)));
                }
            }
            finally
            {
                // Cleanup failures are logged, not thrown, so they do not replace the method's
                // result or its exception.
                try
                {
                    if (generationStarted && File.Exists(temporary))
                        File.Delete(temporary);
                }
                catch (IOException ex)
                {
                    AppDiagnostics.Log("ReportPdfTemporaryCleanup", ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    AppDiagnostics.Log("ReportPdfTemporaryCleanup", ex);
                }
            }
        }

        /// <summary>
        /// Returns an open read stream when the file starts with the PDF header and its last 1024
        /// bytes or fewer, trimmed of trailing whitespace and NULs, end with %%EOF; otherwise null.
        /// Any IOException, such as the printer still holding the file, also gives null, so the
        /// caller keeps polling.
        /// </summary>
        private static FileStream TryOpenCompletePdf(string path)
        {
            FileStream stream = null;
            try
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                // leaveOpen is true so disposing the reader leaves the stream usable for the
                // caller.
                using (var reader = new BinaryReader(stream, Encoding.ASCII, true))
                {
                    if (stream.Length < 11L || Encoding.ASCII.GetString(reader.ReadBytes(5)) != "%PDF-")
                        return null;

                    // A 600-byte file is read whole as its tail; larger files only give their last
                    // 1024 bytes.
                    int tailLength = (int)Math.Min(1024L, stream.Length);
                    stream.Seek(-tailLength, SeekOrigin.End);
                    if (!Encoding.ASCII.GetString(reader.ReadBytes(tailLength)).TrimEnd('\r', '\n', ' ', '\t', '\0').EndsWith("%%EOF", StringComparison.Ordinal))
                        return null;

                    // Ownership moves to the caller: clearing stream stops the finally block from
                    // disposing the returned stream.
                    var complete = stream;
                    stream = null;
                    return complete;
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            finally
            {
                stream?.Dispose();
            }
        }

        /// <summary>
        /// The Arabic text is the source; leftToRight selects its translation from
        /// UiLanguageCatalog.
        /// </summary>
        private static string PresentPdf(string value, bool leftToRight)
        {
            if (!leftToRight)
                return value;
            return UiLanguageCatalog.Translate(value);
        }

        /// <summary>
        /// The low 16 bits of HResult hold the Win32 error code; 32 and 33 are the sharing and lock
        /// violation codes.
        /// </summary>
        private static bool IsSharingConflict(IOException error)
        {
            int code = error.HResult & 0xFFFF;
            return code == 32 || code == 33;
        }

        /// <summary>
        /// Blank input becomes invoice.pdf. Each invalid character becomes a hyphen, and .pdf is
        /// appended unless present in any case: "Invoice: 12/5" gives "Invoice- 12-5.pdf", while
        /// "A.PDF" is kept as is.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            string result = string.IsNullOrWhiteSpace(fileName) ? "invoice.pdf" : fileName.Trim();
            // Windows' reserved name characters are added, since on Linux the set is only NUL and '/'.
            foreach (char invalid in Path.GetInvalidFileNameChars().Concat("\"<>|:*?\\"))
                result = result.Replace(invalid, '-');
            if (!result.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                return result + ".pdf";
            return result;
        }
    }
}
