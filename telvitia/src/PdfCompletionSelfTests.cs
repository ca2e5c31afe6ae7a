/*
 * Checks PdfExportHelper's save-dialog setup and language-specific messages, then its
 * completion-gated writer WritePdfCompleteFileAsync against real files. The file tests replace or
 * create targets, wait while a producer still holds a writable handle or the destination is
 * locked, give up on revocation or timeout, and leave no temporary files. RunAsync writes plain
 * marker bytes, while RunPrinterAsync drives the installed Microsoft Print to PDF printer. Each
 * run creates its own GUID-named directory under a fixed work path, prints that path and does not
 * delete it afterwards. Check turns any false condition into an InvalidOperationException.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static class PdfCompletionSelfTests
    {
        internal static void VerifyPresentation()
        {
            int failures = 0;
            foreach (bool invoice in new[] { true, false })
            foreach (bool english in new[] { false, true })
            {
                // "Sales:1001" is expected to become the file name "Sales-1001.pdf": the colon is
                // replaced by a hyphen and the extension is added.
                using (var dialog = PdfExportHelper.CreatePdfSaveDialog("Sales:1001", invoice, english))
                {
                    string expectedTitle = invoice ? (english ? "Save invoice as PDF" : "حفظ الفاتورة PDF") : (english ? "Save report as PDF" : "حفظ التقرير PDF");
                    string expectedFilter = english ? "PDF file (*.pdf)|*.pdf" : "ملف PDF (*.pdf)|*.pdf";
                    bool passed = dialog.Title == expectedTitle && dialog.Filter == expectedFilter && dialog.FileName == "Sales-1001.pdf" &&
                        dialog.DefaultExt == "pdf" && dialog.AddExtension && dialog.OverwritePrompt;
                    Console.WriteLine($"PDF save presentation: invoice={invoice}; english={english}; pass={passed}");
                    if (!passed) failures++;
                }
            }
            // The four cases are invoice or report, each in Arabic and in English.
            if (failures > 0) throw new InvalidOperationException($"PDF save presentation failed in {failures} of four language/document cases.");
            Check(PdfExportHelper.PdfSavedMessage(true) == "The PDF file was saved successfully." &&
                PdfExportHelper.PdfSavedMessage(false) == "تم حفظ ملف PDF بنجاح.", "PDF success feedback lost its explicit language.");
            Check(PdfExportHelper.PdfPrinterUnavailableMessage(true) ==
                "Microsoft Print to PDF is unavailable. Enable it in Windows features, or use A4 printing and select a PDF printer." &&
                PdfExportHelper.PdfPrinterUnavailableMessage(false).StartsWith("لا يمكن حفظ PDF لأن طابعة Microsoft Print to PDF"),
                "PDF unavailable-printer feedback lost its explicit language.");
            // With no name given, the default file name depends only on the document kind; the two
            // cases also cover both languages.
            using (var invoice = PdfExportHelper.CreatePdfSaveDialog(null, true, false))
            using (var report = PdfExportHelper.CreatePdfSaveDialog(null, false, true))
                Check(invoice.FileName == "invoice.pdf" && report.FileName == "report.pdf", "Default invoice/report filenames changed.");
            Console.WriteLine("PASS PDF save presentation: four invoice/report language cases; title/filter, explicit-language feedback, extension and filename protection; no dialogs shown, no files, SQL or desktop input.");
        }

        internal static async Task RunPrinterAsync()
        {
            // Fails before any directory is created if the PDF printer is not installed.
            if (!PrinterSettings.InstalledPrinters.Cast<string>().Any(name =>
                string.Equals(name, "Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Microsoft Print to PDF is unavailable; real printer verification cannot pass.");
            // The GUID makes the directory new for each run; the Exists check refuses to reuse one
            // anyway.
            string directory = Path.Combine(@"C:\PharmacyQA\work", "pdf-printer-completion-" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(directory)) throw new IOException("Fresh PDF printer fixture already exists.");
            Directory.CreateDirectory(directory);
            Console.WriteLine("PDF_PRINTER_OUTPUT=" + directory);
            string target = Path.Combine(directory, "new.pdf");
            string replacement = Path.Combine(directory, "replaced.pdf");
            await Print(target, "QA NEW PDF COMPLETION");
            // Copying the first print makes the second target an existing file, so the second
            // print tests overwriting; the captions differ, so changed bytes prove the file was
            // replaced.
            File.Copy(target, replacement);
            byte[] before = File.ReadAllBytes(replacement);
            await Print(replacement, "QA REPLACEMENT PDF COMPLETION");
            Check(!File.ReadAllBytes(replacement).SequenceEqual(before), "Real printer replacement retained the first document.");
            // The writer's temporary files match this pattern in the target directory; none may
            // remain after a commit.
            Check(!Directory.GetFiles(directory, ".pharmacy-pdf-*.pdf").Any(), "Real printer verification left temporary output.");
            Console.WriteLine("PASS real Windows PDF completion: new and existing target; no SQL, authentication or UI input; reader/render validation separate.");
        }

        private static async Task Print(string target, string caption)
        {
            using (var document = new PrintDocument())
            using (var font = new Font("Arial", 14))
            {
                // Prints a single page with the caption at the top-left corner of the margins.
                document.PrintPage += (_, args) =>
                {
                    args.Graphics.DrawString(caption, font, Brushes.Black, args.MarginBounds.Left, args.MarginBounds.Top);
                    args.HasMorePages = false;
                };
                // A false result means the helper did not commit the printed output to the target.
                Check(await PdfExportHelper.WritePdfCompleteFileAsync(target,
                    path => PdfExportHelper.PrintReportPdf(document, path, caption)), "Real PDF printer output was not committed.");
            }
        }

        /// <summary>
        /// Marker fixtures: First is a minimal PDF header ending in %%EOF, Last is a tail that the
        /// active-producer test appends, and Previous is written to a target beforehand so that
        /// finding it intact shows the target was not replaced.
        /// </summary>
        private static readonly byte[] First = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\nfirst segment\n%%EOF\n");
        private static readonly byte[] Last = System.Text.Encoding.ASCII.GetBytes("last segment\n%%EOF\n");
        private static readonly byte[] Previous = System.Text.Encoding.ASCII.GetBytes("previous user report");

        internal static async Task RunAsync()
        {
            string directory = Path.Combine(@"C:\PharmacyQA\work", "pdf-completion-" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(directory)) throw new IOException("Fresh PDF fixture already exists.");
            Directory.CreateDirectory(directory);
            Console.WriteLine("Owned PDF completion fixtures: " + directory);

            // Covers both a destination that already holds Previous and one that does not yet
            // exist.
            await VerifyActiveProducer(directory, existing: true);
            await VerifyActiveProducer(directory, existing: false);
            string target = Path.Combine(directory, "replace.pdf");
            File.WriteAllBytes(target, Previous);
            Check(await PdfExportHelper.WritePdfCompleteFileAsync(target, path => File.WriteAllBytes(path, First)),
                "Complete PDF did not replace prior file.");
            Check(File.ReadAllBytes(target).SequenceEqual(First), "Replacement changed complete bytes.");
            Check(await PdfExportHelper.WritePdfCompleteFileAsync(Path.Combine(directory, "new.pdf"),
                path => File.WriteAllBytes(path, First)), "New completed PDF was not committed.");

            await VerifyLockedDestination(directory);
            await VerifyRevokedDestination(directory);

            target = Path.Combine(directory, "timeout.pdf");
            File.WriteAllBytes(target, Previous);
            bool timedOut = false;
            // The content has no %%EOF end marker, and the completion timeout is 80 ms; the test
            // expects an IOException and the previous bytes still in place.
            try { await PdfExportHelper.WritePdfCompleteFileAsync(target, path => File.WriteAllText(path, "%PDF-1.4\nincomplete"), null, 80); }
            catch (IOException) { timedOut = true; }
            Check(timedOut && File.ReadAllBytes(target).SequenceEqual(Previous), "Incomplete PDF timeout replaced previous report.");
            bool wrote = false;
            // The revocation callback returns false from the start, so the export must return
            // false without ever running the producer.
            Check(!await PdfExportHelper.WritePdfCompleteFileAsync(target, _ => wrote = true, () => false) && !wrote,
                "Initial revocation invoked producer.");
            Check(!Directory.GetFiles(directory, ".pharmacy-pdf-*.pdf").Any(), "Completed fixture left temporary PDF files.");
            Console.WriteLine("PASS PDF completion: active writable producer, exact replacement/new bytes, locked destination retry, revocation, incomplete timeout and cleanup; marker-only fixtures, no printer/UI/SQL.");
        }

        private static async Task VerifyActiveProducer(string directory, bool existing)
        {
            // Each mode gets its own file so the two runs cannot affect each other.
            string target = Path.Combine(directory, existing ? "active-producer-replace.pdf" : "active-producer-new.pdf");
            if (existing) File.WriteAllBytes(target, Previous);
            FileStream producer = null;
            try
            {
                // The producer opens with CreateNew and shares ReadWrite and Delete, so the helper
                // can inspect the file while the handle stays open; the handle is kept so more
                // bytes can be written after the call returns.
                var export = PdfExportHelper.WritePdfCompleteFileAsync(target, path =>
                {
                    producer = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete);
                    producer.Write(First, 0, First.Length);
                    producer.Flush(true);
                }, completionTimeoutMilliseconds: 10000);
                // Sampled while the writable handle is still open; the test requires the export to
                // be unfinished at this point.
                bool finishedWhileWriting = export.IsCompleted;
                bool previousPreserved = existing
                    ? File.ReadAllBytes(target).SequenceEqual(Previous)
                    : !File.Exists(target);
                // Appending Last after the early sample means a target holding exactly First
                // followed by Last proves the helper waited for the handle to close before
                // committing.
                producer.Write(Last, 0, Last.Length);
                producer.Flush(true);
                producer.Dispose();
                producer = null;
                bool saved = await export;
                Console.WriteLine($"Active producer: existing={existing}; finishedBeforeClose={finishedWhileWriting}; previousPreserved={previousPreserved}; savedAfterClose={saved}");
                Check(!finishedWhileWriting && previousPreserved, "PDF was committed while a writable producer handle remained open.");
                Check(saved && File.ReadAllBytes(target).SequenceEqual(First.Concat(Last)), "PDF did not retain the producer's final bytes after close.");
            }
            finally { producer?.Dispose(); }
        }

        private static async Task VerifyLockedDestination(string directory)
        {
            string target = Path.Combine(directory, "locked.pdf");
            File.WriteAllBytes(target, Previous);
            Task<bool> export;
            // A handle that shares only reading blocks writing to the destination, so the export
            // must keep waiting until this using block releases it, within the 10-second timeout.
            using (new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                export = PdfExportHelper.WritePdfCompleteFileAsync(target,
                    path => File.WriteAllBytes(path, First), completionTimeoutMilliseconds: 10000);
                Check(!export.IsCompleted && File.ReadAllBytes(target).SequenceEqual(Previous),
                    "Locked destination was overwritten or completed early.");
            }
            Check(await export && File.ReadAllBytes(target).SequenceEqual(First), "PDF did not recover after destination unlock.");
        }

        private static async Task VerifyRevokedDestination(string directory)
        {
            string target = Path.Combine(directory, "revoked.pdf");
            File.WriteAllBytes(target, Previous);
            // Read by the revocation callback; switching it to false while the destination is
            // still locked must make the export return false and keep Previous.
            bool current = true;
            Task<bool> export;
            using (new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                export = PdfExportHelper.WritePdfCompleteFileAsync(target,
                    path => File.WriteAllBytes(path, First), () => current, 10000);
                Check(!export.IsCompleted, "Revocation fixture did not enter destination retry.");
                current = false;
            }
            Check(!await export && File.ReadAllBytes(target).SequenceEqual(Previous), "Revoked PDF export replaced the previous report.");
        }

        /// <summary>
        /// Used by every test here to turn a false condition into an InvalidOperationException
        /// carrying the given message.
        /// </summary>
        private static void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
