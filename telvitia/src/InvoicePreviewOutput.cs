/*
 * Adds custom print and save-as-PDF buttons to a print preview dialog's toolbar and hides its
 * built-in print button, so that printing goes through code that can check the printer and report
 * failures. Configure finds the toolbar, builds both buttons with BuildAction and wires their
 * click handlers. The handlers share one busy flag and one PrintDocument. Each handler saves the
 * document's printer settings, page settings and print controller before it starts and puts them
 * back when it finishes. When leftToRight is set, every Arabic string passes through
 * UiLanguageCatalog.Translate; otherwise it is shown as written.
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
    /// <summary>
    /// Hardens the standard print preview toolbar without creating a second print path.
    /// The same PrintDocument is reused by the added print and PDF actions.
    /// </summary>
    internal static class InvoicePreviewOutput
    {
        internal static void Configure(
            PrintPreviewDialog preview,
            PrintDocument document,
            string defaultFileName,
            IWin32Window owner,
            bool leftToRight,
            Func<bool> isCurrent)
        {
            if (preview == null)
            {
                throw new ArgumentNullException(nameof(preview));
            }

            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // The toolbar is taken to be the first ToolStrip among the dialog's direct child
            // controls. Without it there is nowhere to add the buttons, so the method throws
            // instead of leaving a preview with no custom actions.
            ToolStrip toolbar = preview.Controls.OfType<ToolStrip>().FirstOrDefault();
            if (toolbar == null)
            {
                throw new InvalidOperationException("Print preview toolbar is unavailable.");
            }

            // The built-in print button is replaced by the action added below.
            foreach (object item in toolbar.Items)
            {
                // Only a ToolStripButton whose name matches case-insensitively is hidden, so other
                // toolbar items are kept. If no item matches, the built-in print button stays
                // visible next to the added one.
                ToolStripButton button = item as ToolStripButton;
                if (button != null
                    && string.Equals(button.Name, "printToolStripButton", StringComparison.OrdinalIgnoreCase))
                {
                    button.Visible = false;
                }
            }

            // The buttons stay active only while the preview is neither disposed nor disposing and
            // the caller's isCurrent returns true. A null isCurrent is treated as always true.
            Func<bool> current = () => !preview.IsDisposed
                && !preview.Disposing
                && (isCurrent == null || isCurrent());

            string printLabel = leftToRight
                ? UiLanguageCatalog.Translate("طباعة")
                : "طباعة";
            string printHelp = leftToRight
                ? UiLanguageCatalog.Translate("الطباعة على الطابعة الافتراضية")
                : "الطباعة على الطابعة الافتراضية";
            string pdfLabel = leftToRight
                ? UiLanguageCatalog.Translate("حفظ PDF")
                : "حفظ PDF";
            string pdfHelp = leftToRight
                ? UiLanguageCatalog.Translate("حفظ نسخة PDF من الفاتورة")
                : "حفظ نسخة PDF من الفاتورة";

            ToolStripButton print = BuildAction(
                "invoicePreviewPrintDefault",
                printLabel,
                printHelp,
                leftToRight,
                primary: true);
            ToolStripButton pdf = BuildAction(
                "invoicePreviewSavePdf",
                pdfLabel,
                pdfHelp,
                leftToRight,
                primary: false);
            // One flag covers both buttons, so a print and a PDF save can never run at the same
            // time on the shared document. Both click handlers check and set it on the UI thread
            // before their first await, which keeps a second click from getting past the check.
            bool busy = false;
            Action<bool> setBusy = value =>
            {
                busy = value;
                if (!print.IsDisposed)
                {
                    // A button is re-enabled only when the preview is still current, so a closed
                    // or stale preview does not get live buttons back.
                    print.Enabled = !value && current();
                }

                if (!pdf.IsDisposed)
                {
                    pdf.Enabled = !value && current();
                }
            };

            print.Click += async (sender, args) =>
            {
                if (busy || !current())
                {
                    return;
                }

                setBusy(true);
                print.Text = leftToRight
                    ? UiLanguageCatalog.Translate("جارٍ الطباعة...")
                    : "جارٍ الطباعة...";
                // Printing is asynchronous. Keep the document stable until the
                // background print task has completed, then restore its settings.
                PrinterSettings originalSettings = document.PrinterSettings;
                // These three references are restored in the finally block. The block also runs
                // after the early return at the printer check, so a missing printer still leaves
                // the document as it was found.
                PageSettings originalPage = document.DefaultPageSettings;
                PrintController originalController = document.PrintController;
                try
                {
                    DeviceSettings.ApplyPreferredPrinter(document);

                    // Changes go to a copy of the page settings, not the saved original. The copy
                    // is tied to the printer settings just applied, so the page setup follows the
                    // printer that will actually receive the job.
                    var cloned = (PageSettings)originalPage.Clone();
                    cloned.PrinterSettings = document.PrinterSettings;
                    document.DefaultPageSettings = cloned;

                    // Print through the standard controller so a real spooler job is sent.
                    document.PrintController = new StandardPrintController();
                    string printer = document.PrinterSettings.PrinterName;
                    // The printer is checked before the background task starts. A missing or
                    // invalid default printer then shows a warning that suggests saving a PDF,
                    // instead of raising an exception from inside Print.
                    if (string.IsNullOrWhiteSpace(printer) || !document.PrinterSettings.IsValid)
                    {
                        AppNotifications.Show(
                            preview,
                            leftToRight
                                ? UiLanguageCatalog.Translate("لا توجد طابعة افتراضية صالحة. استخدم حفظ PDF أو ثبّت طابعة.")
                                : "لا توجد طابعة افتراضية صالحة. استخدم حفظ PDF أو ثبّت طابعة.",
                            leftToRight
                                ? UiLanguageCatalog.Translate("الطباعة")
                                : "الطباعة",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1,
                            leftToRight);
                        return;
                    }

                    // Print runs on a thread-pool thread so the dialog stays responsive. The busy
                    // flag keeps the document from being touched by another action until this
                    // await completes.
                    await Task.Run(() => document.Print());
                    AppDiagnostics.LogSafeEvent(
                        "InvoicePrintDefault",
                        "Document=" + document.DocumentName
                            + "; Printer=" + printer + "; Result=Sent");
                }
                catch (InvalidPrinterException)
                {
                    ShowFailure(
                        preview,
                        leftToRight,
                        "لا توجد طابعة افتراضية صالحة. استخدم حفظ PDF أو ثبّت طابعة.");
                }
                catch (Exception exception)
                {
                    AppDiagnostics.Log("InvoicePrintDefault", exception);
                    ShowFailure(
                        preview,
                        leftToRight,
                        "تعذرت الطباعة على الطابعة الافتراضية. استخدم حفظ PDF أو تحقق من الطابعة.");
                }
                finally
                {
                    document.PrintController = originalController;
                    document.PrinterSettings = originalSettings;
                    document.DefaultPageSettings = originalPage;
                    if (!print.IsDisposed)
                    {
                        print.Text = printLabel;
                        // setBusy(false) on the next line sets Enabled again, with the busy flag
                        // cleared, for both buttons.
                        print.Enabled = current();
                    }

                    setBusy(false);
                }
            };

            pdf.Click += async (sender, args) =>
            {
                if (busy || !current())
                {
                    return;
                }

                setBusy(true);
                pdf.Text = leftToRight
                    ? UiLanguageCatalog.Translate("جارٍ حفظ PDF...")
                    : "جارٍ حفظ PDF...";
                PrinterSettings originalSettings = document.PrinterSettings;
                PageSettings originalPage = document.DefaultPageSettings;
                PrintController originalController = document.PrintController;
                try
                {
                    // The PDF helper receives the same document, so whatever it changes on the
                    // three saved properties is undone in finally. The preview is used as the
                    // owner when none is given. The current check is passed in so the helper can
                    // also see whether the preview is still current.
                    await PdfExportHelper.SaveAsPdfAsync(
                        document,
                        defaultFileName,
                        owner ?? preview,
                        leftToRight,
                        current);
                }
                catch (Exception exception)
                {
                    // The error is shown only while the preview is still current, so no message
                    // appears over a dialog that has closed while the save was running.
                    if (current())
                    {
                        AppNotifications.ShowFileOutputIssue(
                            preview,
                            leftToRight
                                ? UiLanguageCatalog.Translate("حفظ PDF")
                                : "حفظ PDF",
                            exception,
                            leftToRight);
                    }
                }
                finally
                {
                    document.PrintController = originalController;
                    document.PrinterSettings = originalSettings;
                    document.DefaultPageSettings = originalPage;
                    if (!pdf.IsDisposed)
                    {
                        pdf.Text = pdfLabel;
                        pdf.Enabled = current();
                    }

                    setBusy(false);
                }
            };

            // The separator and both buttons are appended after the existing items, so they appear
            // at the end of the toolbar.
            toolbar.Items.Add(new ToolStripSeparator());
            toolbar.Items.Add(print);
            toolbar.Items.Add(pdf);
        }

        private static ToolStripButton BuildAction(
            string name,
            string text,
            string help,
            bool leftToRight,
            bool primary)
        {
            // Each button gets its own font, which is disposed when the button is disposed, so
            // fonts do not leak when the preview closes.
            Font font = AppFonts.Create(9.5f, FontStyle.Bold);
            var button = new ToolStripButton(text)
            {
                Name = name,
                AccessibleName = text,
                AccessibleDescription = help,
                ToolTipText = help,
                AutoToolTip = false,
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font = font
            };
            // The primary action, print, uses the darker theme colour, which sets it apart from
            // the PDF button.
            button.BackColor = primary ? UiTheme.PrimaryDark : UiTheme.Primary;
            button.ForeColor = Color.White;
            button.Padding = new Padding(6, 0, 6, 0);
            button.RightToLeft = leftToRight
                ? RightToLeft.No
                : RightToLeft.Yes;
            button.Disposed += (sender, args) => font.Dispose();
            return button;
        }

        private static void ShowFailure(
            IWin32Window owner,
            bool leftToRight,
            string message)
        {
            // The message argument is an Arabic source string, translated here only for
            // left-to-right layouts. The dialog title is always the printing title, so both print
            // failure paths look the same.
            AppNotifications.Show(
                owner,
                leftToRight ? UiLanguageCatalog.Translate(message) : message,
                leftToRight
                    ? UiLanguageCatalog.Translate("الطباعة")
                    : "الطباعة",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1,
                leftToRight);
        }
    }
}
