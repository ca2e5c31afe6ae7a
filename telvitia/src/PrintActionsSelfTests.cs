/*
 * Checks, without printing anything, that the report and invoice print previews replace the
 * framework's print-dialog button with their own default-printer and PDF buttons. For each case it
 * builds a real PrintPreviewDialog, lets DataTablePrintPreview.ConfigurePdfAction or
 * InvoicePreviewOutput.Configure change its toolbar, and shows the dialog off-screen. It then
 * looks the buttons up on the toolbar by name. A failed check throws InvalidOperationException
 * naming the problem, and the PASS line is printed only when every check passes. The report
 * preview is checked once in Arabic and once in English, and the invoice preview once in Arabic.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    internal static class PrintActionsSelfTests
    {
        internal static void Run()
        {
            // A one-column, one-row table is enough to give the report layout something to lay
            // out. Its single Arabic value checks that the layout accepts right-to-left text.
            var table = new DataTable();
            table.Columns.Add("item", typeof(string));
            table.Rows.Add("قيمة");
            // The Arabic run (false) and the English run (true) use the same checks and differ
            // only in the captions they expect.
            foreach (bool english in new[] { false, true })
            {
                // The document, the dialog and the layout are disposed at the end of each pass, so
                // the two language runs share no state.
                using (var document = new PrintDocument())
                using (PrintPreviewDialog dialog = new PrintPreviewDialog { Document = document })
                using (var layout = new DataTablePrintPreview.TablePrintLayout("تقرير", "فرع",
                    table, !english))
                {
                    // The null arguments leave the other hooks of ConfigurePdfAction unset, so the
                    // toolbar can be checked without extra services.
                    DataTablePrintPreview.ConfigurePdfAction(dialog, document, layout,
                        null, english, null);
                    dialog.ShowInTaskbar = false;
                    dialog.StartPosition = FormStartPosition.Manual;
                    // The dialog is placed far outside any normal desktop, so it is created and
                    // laid out for real but stays out of sight during the test.
                    dialog.Location = new Point(-20000, -20000);
                    dialog.Size = new Size(900, 600);
                    // DoEvents handles the window messages that Show queues, so the form's handle
                    // and toolbar exist before they are searched.
                    dialog.Show(); Application.DoEvents();
                    try
                    {
                        // Only the dialog's direct child controls are searched, and the first
                        // ToolStrip found is taken to be the preview toolbar.
                        ToolStrip toolbar = dialog.Controls.OfType<ToolStrip>().FirstOrDefault();
                        if (toolbar == null) { throw new InvalidOperationException("Preview toolbar is missing."); }
                        // The name is compared without regard to case. The check passes if this
                        // button is missing or hidden; it fails only if the button is still
                        // visible.
                        ToolStripButton framework = toolbar.Items.OfType<ToolStripButton>()
                            .FirstOrDefault(button => string.Equals(button.Name, "printToolStripButton",
                                StringComparison.OrdinalIgnoreCase));
                        if (framework != null && framework.Visible)
                        {
                            throw new InvalidOperationException("Framework print dialog button is still visible.");
                        }
                        ToolStripButton print = toolbar.Items.OfType<ToolStripButton>()
                            .FirstOrDefault(button => button.Name == "reportPreviewPrintDefault");
                        ToolStripButton pdf = toolbar.Items.OfType<ToolStripButton>()
                            .FirstOrDefault(button => button.Name == "reportPreviewSavePdf");
                        // Each custom button must exist, be visible, and have a non-blank
                        // accessible name and tooltip. A button with a caption but no accessible
                        // name fails here.
                        if (print == null || !print.Visible || string.IsNullOrWhiteSpace(print.AccessibleName)
                            || string.IsNullOrWhiteSpace(print.ToolTipText))
                        {
                            throw new InvalidOperationException("Default-printer action is missing or inaccessible.");
                        }
                        if (pdf == null || !pdf.Visible || string.IsNullOrWhiteSpace(pdf.AccessibleName)
                            || string.IsNullOrWhiteSpace(pdf.ToolTipText))
                        {
                            throw new InvalidOperationException("PDF action is missing or inaccessible.");
                        }
                        // Captions must match exactly. Extra whitespace or a change in wording
                        // fails the run for that language.
                        if (english && (print.Text != "Print" || pdf.Text != "Save PDF"))
                        {
                            throw new InvalidOperationException("English output action captions changed.");
                        }
                        if (!english && (print.Text != "طباعة" || pdf.Text != "حفظ PDF"))
                        {
                            throw new InvalidOperationException("Arabic output action captions changed.");
                        }
                    }
                    finally { dialog.Close(); }
                }
            }
            using (var invoiceDocument = new PrintDocument())
            {
                // The handler draws one line and sets HasMorePages to false, so the preview
                // renders exactly one page and never asks the printer for more.
                invoiceDocument.PrintPage += delegate(object sender, PrintPageEventArgs args)
                {
                    args.Graphics.DrawString("invoice", SystemFonts.DefaultFont, Brushes.Black, 8f, 8f);
                    args.HasMorePages = false;
                };
                using (PrintPreviewDialog dialog = new PrintPreviewDialog { Document = invoiceDocument })
                {
                    // Passing false as the fifth argument is what this test pairs with the Arabic
                    // captions checked further down.
                    InvoicePreviewOutput.Configure(dialog, invoiceDocument, "invoice.pdf", null, false, null);
                    dialog.ShowInTaskbar = false; dialog.StartPosition = FormStartPosition.Manual;
                    dialog.Location = new Point(-20000, -20000); dialog.Size = new Size(900, 600);
                    dialog.Show(); Application.DoEvents();
                    try
                    {
                        ToolStrip toolbar = dialog.Controls.OfType<ToolStrip>().FirstOrDefault();
                        if (toolbar == null) { throw new InvalidOperationException("Invoice preview toolbar is missing."); }
                        ToolStripButton framework = toolbar.Items.OfType<ToolStripButton>()
                            .FirstOrDefault(button => string.Equals(button.Name, "printToolStripButton",
                                StringComparison.OrdinalIgnoreCase));
                        if (framework != null && framework.Visible)
                        {
                            throw new InvalidOperationException("Invoice framework print dialog button is still visible.");
                        }
                        ToolStripButton print = toolbar.Items.OfType<ToolStripButton>()
                            .FirstOrDefault(button => button.Name == "invoicePreviewPrintDefault");
                        ToolStripButton pdf = toolbar.Items.OfType<ToolStripButton>()
                            .FirstOrDefault(button => button.Name == "invoicePreviewSavePdf");
                        // Unlike the report checks, the invoice checks look only at the accessible
                        // names, not the tooltip text.
                        if (print == null || !print.Visible || string.IsNullOrWhiteSpace(print.AccessibleName)
                            || pdf == null || !pdf.Visible || string.IsNullOrWhiteSpace(pdf.AccessibleName))
                        {
                            throw new InvalidOperationException("Invoice default-printer or PDF action is missing or inaccessible.");
                        }
                        // Only the Arabic captions are accepted for the invoice preview in this
                        // configuration.
                        if (print.Text != "طباعة" || pdf.Text != "حفظ PDF")
                        {
                            throw new InvalidOperationException("Invoice output action captions changed.");
                        }
                    }
                    finally { dialog.Close(); }
                }
            }
            // This line is reached only if neither the report loop nor the invoice block threw.
            Console.WriteLine("PASS report output actions: default-printer and PDF buttons present and accessible, framework print dialog hidden, invoice preview actions and Arabic/English captions preserved; no printing, spooling, SQL or dialogs.");
        }
    }
}
