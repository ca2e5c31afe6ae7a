/*
 * Self-checks for two spreadsheet import screens: the medicine catalog import form and its issues
 * list, and the invoice import draft form. VerifyMedicineCatalogImportLayout first runs the
 * catalog file pipeline and status persistence checks. It then builds the catalog preview in Light
 * and Dark themes, resizes it through several viewports, toggles busy state, and switches between
 * English and Arabic. Finally it feeds a parsed table with rejected rows to the preview and to the
 * issues form. The file pipeline checks write real XLSX files to the temp folder and drive the
 * forms' async loaders by pumping the message loop. Each failed expectation throws
 * InvalidOperationException; finally blocks delete temp files and restore the theme setting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PharmacyManagement.Application;
namespace telvitia;
internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// For each language, shrinks the invoice draft form to its MinimumSize and pushes two long
    /// status messages through the private SetStatus. Fails if the wrapped text needs more height
    /// than the status label offers, the label ellipsizes, or its AccessibleName differs. It also
    /// fails if the grid drops below 120 px, the footer leaves the bottom edge, a visible footer
    /// control is cut off, or the save button is enabled.
    /// </summary>
    private static void VerifyInvoiceImportStatusAtMinimum(InvoiceImportDraftForm form)
    {
        foreach (var english in new[] { false, true })
        {
            // Presentation is applied before MinimumSize is read, so the minimum tested is
            // whatever the chosen language leaves in place.
            form.ApplyPresentation(english);
            form.Size = form.MinimumSize;
            var messages = english ? new[] { "Approval result is uncertain. Check draft status and invoice history before retrying.", "Template saved. Dates: yyyy-MM-dd. IDs and barcodes retain zeros." } : new[] { "تعذر تأكيد نتيجة الاعتماد؛ راجع حالة المسودة والفاتورة قبل إعادة المحاولة.", "حُفظ القالب. التواريخ yyyy-MM-dd؛ أصفار المعرّفات والباركود محفوظة." };
            foreach (var message in messages)
            {
                // SetStatus is non-public and reached by reflection; if it is renamed, GetMethod
                // returns null and the null-forgiving Invoke fails with NullReferenceException
                // rather than a clear message.
                typeof(InvoiceImportDraftForm).GetMethod("SetStatus", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [message, false]);
                form.PerformLayout();
                // Lets queued layout and paint messages run so the label's ClientSize is current
                // before measuring.
                Application.DoEvents();
                var status = Require<Label>(form, "invoiceDraftStatus");
                // Measures the height the text needs when wrapped to the label's inner width, with
                // height unbounded. Max(1, …) keeps the width positive if padding exceeds the
                // client width. NoPrefix stops '&' being read as a mnemonic marker. Example: 300
                // px client width minus 16 px of horizontal padding gives a 284 px wrap width.
                var required = TextRenderer.MeasureText(status.Text, status.Font, new Size(Math.Max(1, status.ClientSize.Width - status.Padding.Horizontal), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                var grid = Require<DataGridView>(form, "invoiceDraftGrid");
                var footer = Require<FlowLayoutPanel>(form, "invoiceDraftFooter");
                if (status.AutoEllipsis
                    || status.AccessibleName != message
                    || required > status.ClientSize.Height - status.Padding.Vertical
                    || grid.Height < 120
                    || footer.Bottom != form.ClientSize.Height
                    || footer.Controls.Cast<Control>().Where(control => control.Visible).Any(control => !footer.ClientRectangle.Contains(control.Bounds))
                    || Require<AntdUI.Button>(form, "invoiceDraftSave").Enabled)
                {
                    throw new InvalidOperationException("Invoice import status or actions clip at the real minimum window in " + (english ? "English" : "Arabic") + ".");
                }
            }
        }
    }

    private static void VerifyMedicineCatalogImportLayout()
    {
        VerifyMedicineCatalogFilePipeline();
        VerifyCatalogImportStatusPersistence();
        // Saved so the finally block can put the user's theme back even when a check throws.
        var originalTheme = Properties.Setings.Default.ThemeMode;
        try
        {
            foreach (var mode in new[] { "Light", "Dark" })
            {
                Properties.Setings.Default.ThemeMode = mode;
                // A throwaway form runs UiTheme.Apply right after ThemeMode changes and before the
                // import form exists; the finally block repeats this step after restoring the
                // setting.
                using (var _ = new Form())
                {
                    UiTheme.Apply(_);
                }
                using var form = new MedicineCatalogImportForm(true);
                // With true passed to the constructor, the form must carry no "__UiStatusStrip"
                // control.
                if (form.Controls["__UiStatusStrip"] != null)
                {
                    throw new InvalidOperationException("Medicine catalog preview must not display a database-ready status strip without a database session.");
                }
                // Every size, from 640x480 up to 1366x768, must pass the same layout and state
                // checks on the one form instance.
                foreach (var size in new[] { new Size(640, 480), new Size(720, 520), new Size(1024, 720), new Size(1366, 768) })
                {
                    Prepare(form, size);
                    var header = Require<Panel>(form, "catalogImportHeader");
                    var footer = Require<FlowLayoutPanel>(form, "catalogImportFooter");
                    var grid = Require<DataGridView>(form, "catalogImportGrid");
                    var approve = Require<AntdUI.Button>(form, "catalogImportApprove");
                    // With nothing loaded, the header must sit at the top, the footer must end
                    // flush at the bottom with no horizontal scroll, and every footer control must
                    // lie inside it. The errors and approve buttons must be disabled, approve must
                    // use the theme's primary border, and the grid must be read-only with exactly
                    // one row and no row deletion.
                    if (header.Top != 0 || footer.Bottom != form.ClientSize.Height || footer.HorizontalScroll.Visible ||
                        footer.Controls.Cast<Control>().Any(control => !footer.ClientRectangle.Contains(control.Bounds)) ||
                        Require<AntdUI.Button>(form, "catalogImportErrors").Enabled || approve.Enabled || approve.DefaultBorderColor != UiTheme.Primary ||
                        !grid.ReadOnly || grid.Rows.Count != 1 || grid.AllowUserToDeleteRows)
                    {
                        throw new InvalidOperationException($"Production medicine import preview is clipped at {size} in {mode}.");
                    }
                    // Prepare must produce exactly the requested client size, and the grid must
                    // keep at least 120 px of height and 52 px of header height.
                    if (form.ClientSize != size || grid.Height < 120 || grid.ColumnHeadersHeight < 52)
                    {
                        throw new InvalidOperationException("Catalog import cannot adapt to the requested viewport " + size);
                    }
                    foreach (var action in footer.Controls.OfType<AntdUI.Button>())
                    {
                        // Each caption needs 36 px beyond its measured text width; a caption
                        // measuring 80 px requires a button at least 116 px wide.
                        if (action.Width < TextRenderer.MeasureText(action.Text, action.Font).Width + 36)
                        {
                            throw new InvalidOperationException("Catalog import action caption clips: " + action.Name + " at " + size);
                        }
                    }
                }
                // Busy state must disable both close and approve. After busy is cleared, close
                // must come back but approve must stay off, since no valid preview is loaded.
                typeof(MedicineCatalogImportForm).GetMethod("SetBusy", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [true]);
                if (Require<AntdUI.Button>(form, "catalogImportClose").Enabled || Require<AntdUI.Button>(form, "catalogImportApprove").Enabled)
                {
                    throw new InvalidOperationException("Medicine import allows closing or approval during an operation.");
                }
                typeof(MedicineCatalogImportForm).GetMethod("SetBusy", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [false]);
                if (!Require<AntdUI.Button>(form, "catalogImportClose").Enabled || Require<AntdUI.Button>(form, "catalogImportApprove").Enabled)
                {
                    throw new InvalidOperationException("Medicine import preview did not restore its safe control state.");
                }
                // Switches the same form to English and checks that direction, title, placeholder
                // file label, footer flow, column header and status text all switch to
                // left-to-right English.
                form.ApplyPresentation(true);
                Prepare(form, new Size(720, 520));
                var englishGrid = Require<DataGridView>(form, "catalogImportGrid");
                var englishFooter = Require<FlowLayoutPanel>(form, "catalogImportFooter");
                if (form.RightToLeft != RightToLeft.No
                    || form.RightToLeftLayout
                    || form.Text != "Import medicine definitions from Excel"
                    || Require<Label>(form, "catalogImportTitle").TextAlign != ContentAlignment.MiddleLeft
                    || Require<Label>(form, "catalogImportFileName").Text != "No file selected."
                    || Require<Label>(form, "catalogImportFileName").AccessibleName != "No file selected."
                    || englishFooter.FlowDirection != FlowDirection.LeftToRight
                    || englishFooter.HorizontalScroll.Visible
                    || !englishFooter.ClientRectangle.Contains(Require<AntdUI.Button>(form, "catalogImportApprove").Bounds)
                    || englishGrid.RightToLeft != RightToLeft.No
                    || englishGrid.Columns[0].HeaderText != "Medicine name"
                    || !Require<Label>(form, "catalogImportStatus").Text.Contains("Visual preview"))
                {
                    throw new InvalidOperationException("Medicine import English shell or LTR layout is inconsistent.");
                }
                // English is checked at three sizes; 1366x768 is covered only by the earlier pass.
                foreach (var size in new[] { new Size(640, 480), new Size(720, 520), new Size(1024, 720) })
                {
                    Prepare(form, size);
                    if (form.ClientSize != size || englishGrid.Height < 120 || englishGrid.ColumnHeadersHeight < 52 || englishFooter.HorizontalScroll.Visible ||
                        englishFooter.Controls.Cast<Control>().Any(control => !englishFooter.ClientRectangle.Contains(control.Bounds)))
                    {
                        throw new InvalidOperationException("English catalog import clips at " + size);
                    }
                    foreach (var action in englishFooter.Controls.OfType<AntdUI.Button>())
                    {
                        if (action.Width < TextRenderer.MeasureText(action.Text, action.Font).Width + 36)
                        {
                            throw new InvalidOperationException("English catalog action caption clips: " + action.Name);
                        }
                    }
                }
                // Switching back must restore right-to-left layout, the Arabic title, footer flow
                // and the first column header.
                form.ApplyPresentation(false);
                Prepare(form, new Size(720, 520));
                if (form.RightToLeft != RightToLeft.Yes || !form.RightToLeftLayout || form.Text != "استيراد ملف إكسل لتعريفات الأصناف" ||
                    Require<FlowLayoutPanel>(form, "catalogImportFooter").FlowDirection != FlowDirection.RightToLeft ||
                    Require<DataGridView>(form, "catalogImportGrid").Columns[0].HeaderText != "اسم الدواء")
                {
                    throw new InvalidOperationException("Medicine import did not restore Arabic RTL presentation.");
                }
                // Builds three rows that each break one rule: the third value is 0, the name is
                // empty, and the two dates are reversed so the first is later. Parse must report
                // all three issues. The third issue carries RowNumber 4, so data rows are numbered
                // from 2, the row after the header, and table index 2 maps to row 4.
                var rejectedTable = MedicineCatalogWorkbook.CreateTemplate();
                rejectedTable.Rows.Add("باراسيتامول 500 mg", "6281234567890", "0", "15", "2026-01-01", "2027-01-01", "شركة الدواء");
                rejectedTable.Rows.Add("", "6281234567891", "10", "15", "2026-01-01", "2027-01-01", "شركة الدواء");
                rejectedTable.Rows.Add("صنف ثالث", "6281234567892", "10", "15", "2027-01-01", "2026-01-01", "شركة الدواء");
                var rejectedPreview = MedicineCatalogWorkbook.Parse(rejectedTable);
                if (rejectedPreview.Issues.Count != 3 || rejectedPreview.Issues[2].RowNumber != 4)
                {
                    throw new InvalidOperationException("Medicine import did not retain all rejected rows.");
                }
                form.ApplyPresentation(true);
                // A preview containing issues must show the row 2 price error in the status, keep
                // approval disabled, and enable the errors button.
                form.ShowPreview(rejectedPreview);
                if (!Require<Label>(form, "catalogImportStatus").Text.Contains("Row 2: Purchase and sale prices")
                    || Require<AntdUI.Button>(form, "catalogImportApprove").Enabled
                    || !Require<AntdUI.Button>(form, "catalogImportErrors").Enabled)
                {
                    throw new InvalidOperationException("English import preview did not show its typed row error safely.");
                }
                // The English issues form must list one grid row per issue and use English headers
                // and close caption. Its cell text must equal FormatMessage(true), so the form and
                // the issue type agree on wording. The third row must show "4".
                using (var issues = new MedicineCatalogIssuesForm(rejectedPreview.Issues, true))
                {
                    Prepare(issues, new Size(560, 420));
                    var table = Require<DataGridView>(issues, "catalogIssuesGrid");
                    if (issues.RightToLeft != RightToLeft.No
                        || table.RowCount != rejectedPreview.Issues.Count
                        || table.Columns[0].HeaderText != "Row"
                        || table.Columns[1].HeaderText != "Issue"
                        || !Require<StatusStrip>(issues, "__UiStatusStrip").Items[0].Text.Contains("File validation errors")
                        || Convert.ToString(table.Rows[0].Cells[1].Value) != rejectedPreview.Issues[0].FormatMessage(true)
                        || Convert.ToString(table.Rows[2].Cells[0].Value) != "4"
                        || Convert.ToString(table.Rows[2].Cells[1].Value) != rejectedPreview.Issues[2].FormatMessage(true)
                        || Require<AntdUI.Button>(issues, "catalogIssuesClose").Text != "Close"
                        || !Require<FlowLayoutPanel>(issues, "catalogIssuesFooter").ClientRectangle.Contains(Require<AntdUI.Button>(issues, "catalogIssuesClose").Bounds))
                    {
                        throw new InvalidOperationException("English medicine import issue list is incomplete or clipped.");
                    }
                }
                // The same rejected preview, shown again after switching back to Arabic, must
                // render the Arabic form of the row 2 error with the same button states.
                form.ApplyPresentation(false);
                form.ShowPreview(rejectedPreview);
                if (!Require<Label>(form, "catalogImportStatus").Text.Contains("السطر 2: سعر الشراء والبيع") || Require<AntdUI.Button>(form, "catalogImportApprove").Enabled || !Require<AntdUI.Button>(form, "catalogImportErrors").Enabled)
                {
                    throw new InvalidOperationException("Arabic import preview did not restore its typed row error safely.");
                }
                // Mirrors the English issues check with FormatMessage(false), right-to-left layout
                // and Arabic captions.
                using (var issues = new MedicineCatalogIssuesForm(rejectedPreview.Issues, false))
                {
                    Prepare(issues, new Size(560, 420));
                    var table = Require<DataGridView>(issues, "catalogIssuesGrid");
                    if (issues.RightToLeft != RightToLeft.Yes
                        || table.RowCount != rejectedPreview.Issues.Count
                        || table.Columns[0].HeaderText != "الصف"
                        || table.Columns[1].HeaderText != "المشكلة"
                        || !Require<StatusStrip>(issues, "__UiStatusStrip").Items[0].Text.Contains("تفاصيل أخطاء الملف")
                        || Convert.ToString(table.Rows[0].Cells[1].Value) != rejectedPreview.Issues[0].FormatMessage(false)
                        || Convert.ToString(table.Rows[2].Cells[0].Value) != "4"
                        || Convert.ToString(table.Rows[2].Cells[1].Value) != rejectedPreview.Issues[2].FormatMessage(false)
                        || Require<AntdUI.Button>(issues, "catalogIssuesClose").Text != "إغلاق"
                        || !Require<FlowLayoutPanel>(issues, "catalogIssuesFooter").ClientRectangle.Contains(Require<AntdUI.Button>(issues, "catalogIssuesClose").Bounds))
                    {
                        throw new InvalidOperationException("Arabic medicine import issue list is incomplete or clipped.");
                    }
                }
            }
        }
        finally
        {
            // Restores the saved theme and reapplies it through a throwaway form, the same step
            // used when switching modes.
            Properties.Setings.Default.ThemeMode = originalTheme;
            using (var _ = new Form())
            {
                UiTheme.Apply(_);
            }
        }
    }

    /// <summary>
    /// Writes one valid and one invalid catalog workbook to temp files and loads both, in turn,
    /// into the same form. The valid file must fill the grid with its row and leave the errors
    /// button off. The invalid file, whose third value is 0, must still show one row but enable
    /// errors and block approval.
    /// </summary>
    private static void VerifyMedicineCatalogFilePipeline()
    {
        // A GUID in "N" format (32 hex digits, no hyphens) keeps the names unique;
        // FileMode.CreateNew would throw if a file with that name already existed.
        var validPath = Path.Combine(Path.GetTempPath(), "pharmacy-catalog-form-" + Guid.NewGuid().ToString("N") + ".xlsx");
        var invalidPath = Path.Combine(Path.GetTempPath(), "pharmacy-catalog-errors-" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            using (var valid = MedicineCatalogWorkbook.CreateTemplate())
            {
                // Dates are relative to today, yesterday and one year ahead, so the row's date
                // range stays valid whenever the check runs.
                valid.Rows.Add("باراسيتامول 500 mg", "QA-CATALOG-000123", "10", "15", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"), "شركة اختبار");
                using (var stream = new FileStream(validPath, FileMode.CreateNew, FileAccess.Write))
                {
                    ExcelWorkbookWriter.Write(valid, valid.TableName, stream);
                }
            }
            using (var invalid = MedicineCatalogWorkbook.CreateTemplate())
            {
                invalid.Rows.Add("باراسيتامول 500 mg", "QA-CATALOG-000124", "0", "15", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"), "شركة اختبار");
                using (var stream = new FileStream(invalidPath, FileMode.CreateNew, FileAccess.Write))
                {
                    ExcelWorkbookWriter.Write(invalid, invalid.TableName, stream);
                }
            }
            using (var form = new MedicineCatalogImportForm(false))
            {
                Prepare(form, new Size(900, 650));
                CompleteCatalogFileRead(form, validPath);
                var grid = Require<DataGridView>(form, "catalogImportGrid");
                // The cell is looked up by the Arabic column name because this form never had the
                // English presentation applied.
                if (grid.Rows.Count != 1
                    || Convert.ToString(grid.Rows[0].Cells["اسم الدواء"].Value) != "باراسيتامول 500 mg"
                    || Require<AntdUI.Button>(form, "catalogImportErrors").Enabled)
                {
                    throw new InvalidOperationException("The real XLSX medicine file did not reach the form preview.");
                }
                CompleteCatalogFileRead(form, invalidPath);
                if (grid.Rows.Count != 1
                    || !Require<AntdUI.Button>(form, "catalogImportErrors").Enabled
                    || Require<AntdUI.Button>(form, "catalogImportApprove").Enabled)
                {
                    throw new InvalidOperationException("The real XLSX validation error was not shown or approval remained enabled.");
                }
            }
            Console.WriteLine("PASS: actual catalog XLSX file reaches the form preview; invalid price appears in the reviewable error state with approval blocked; no import invoked.");
        }
        finally
        {
            // Each file is checked separately because a failure while writing the first leaves the
            // second uncreated.
            if (File.Exists(validPath))
            {
                File.Delete(validPath);
            }
            if (File.Exists(invalidPath))
            {
                File.Delete(invalidPath);
            }
        }
    }

    /// <summary>
    /// Starts LoadFileAsync and pumps the message loop until the task finishes, at most 5 seconds.
    /// Blocking with Wait would deadlock if the load resumes on the UI synchronization context,
    /// since that context runs on this thread. Thread.Sleep(1) keeps the loop from spinning at full
    /// CPU. GetResult rethrows the load's own exception rather than an AggregateException.
    /// </summary>
    private static void CompleteCatalogFileRead(MedicineCatalogImportForm form, string path)
    {
        var read = form.LoadFileAsync(path);
        var timeout = System.Diagnostics.Stopwatch.StartNew();
        while (!read.IsCompleted && timeout.ElapsedMilliseconds < 5000)
        {
            Application.DoEvents();
            Thread.Sleep(1);
        }
        if (!read.IsCompleted)
        {
            throw new InvalidOperationException("Catalog file preview timed out.");
        }
        read.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Writes one invoice row to a temp XLSX and loads it into a fresh form in each import mode.
    /// Each load must yield one grid row and one candidate, read from the private "candidates"
    /// field. The candidate must carry the source invoice ID and the barcode "000123" with its
    /// leading zeros, and the status must show the mode's own phrase. A form backed by
    /// DraftSaveService then loads and saves the file. It must call the service once, clear
    /// candidates, and report the latest single draft.
    /// </summary>
    private static void VerifyInvoiceImportFilePipeline()
    {
        var path = Path.Combine(Path.GetTempPath(), "pharmacy-invoice-form-" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            using (var valid = InvoiceImportWorkbook.CreateTemplate(false))
            {
                // The barcode "000123" and the all-zero value are passed as text so the check on
                // Lines[0].Barcode shows whether leading zeros survive the write and read.
                valid.Rows.Add("بيع", "XLSX-UI-001", "1", DateTime.Today.ToString("yyyy-MM-dd"), "عميل اختبار", "YER",
                    "باراسيتامول 500 mg", "000123", "1.25", "12.50", "C-001", "000000000", "0", "0", "شامل", "فحص ملف فعلي",
                    "", "", "", "", "", "نقدي");
                // This using declaration disposes the stream when the enclosing block ends, so the
                // file is closed before any form reads it.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                ExcelWorkbookWriter.Write(valid, valid.TableName, stream);
            }
            // When oneApproval is true, SelectImportMode(false) is invoked before loading, and the
            // status must then contain the other mode's phrase.
            foreach (var oneApproval in new[] { false, true })
            {
                using var form = new InvoiceImportDraftForm(false, new DraftStatusService());
                Prepare(form, new Size(900, 650));
                Require<TextBox>(form, "invoiceDraftSystemInput").Text = "QA-XLSX-UI";
                if (oneApproval)
                {
                    typeof(InvoiceImportDraftForm).GetMethod("SelectImportMode", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [false]);
                }
                CompleteImportRead(form, "LoadFileAsync", path);
                var grid = Require<DataGridView>(form, "invoiceDraftGrid");
                // The field is read by reflection and cast to a nullable list, so a missing or
                // null value fails the check instead of throwing.
                var candidates = (IReadOnlyList<InvoiceImportCandidate>?)typeof(InvoiceImportDraftForm).GetField("candidates", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);
                if (grid.Rows.Count != 1
                    || candidates is null || candidates.Count != 1
                    || candidates[0].SourceInvoiceId != "XLSX-UI-001"
                    || candidates[0].Lines[0].Barcode != "000123"
                    || !Require<Label>(form, "invoiceDraftStatus").Text.Contains(oneApproval ? "مسودات فقط" : "لاعتمادها فورًا"))
                {
                    throw new InvalidOperationException("The invoice form did not preview the real XLSX in the selected mode.");
                }
            }
            var save = new DraftSaveService();
            using var saveForm = new InvoiceImportDraftForm(false, save);
            Prepare(saveForm, new Size(900, 650));
            Require<TextBox>(saveForm, "invoiceDraftSystemInput").Text = "QA-XLSX-UI";
            typeof(InvoiceImportDraftForm).GetMethod("SelectImportMode", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(saveForm, [false]);
            CompleteImportRead(saveForm, "LoadFileAsync", path);
            // Runs the private SaveAsync the same way as the load, with no path argument.
            CompleteImportRead(saveForm, "SaveAsync");
            // After saving, SaveCalls must be exactly 1 and candidates must be null while the grid
            // still shows one row. The status may be in either language, since both phrasings are
            // accepted.
            if (save.SaveCalls != 1
                || typeof(InvoiceImportDraftForm).GetField("candidates", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(saveForm) != null
                || Require<DataGridView>(saveForm, "invoiceDraftGrid").Rows.Count != 1
                || (!Require<Label>(saveForm, "invoiceDraftStatus").Text.Contains("Latest 1 drafts") && !Require<Label>(saveForm, "invoiceDraftStatus").Text.Contains("أحدث 1 مسودة")))
            {
                // The message includes the call count, whether candidates were cleared, the row
                // count, the status text and the private "view" field, so a failure can be
                // diagnosed from the message alone.
                throw new InvalidOperationException("The invoice form did not save the selected XLSX candidate as one review draft. SaveCalls=" + save.SaveCalls + "; candidatesCleared=" + (typeof(InvoiceImportDraftForm).GetField("candidates", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(saveForm) == null) + "; rows=" + Require<DataGridView>(saveForm, "invoiceDraftGrid").Rows.Count + "; status=" + Require<Label>(saveForm, "invoiceDraftStatus").Text + "; view=" + typeof(InvoiceImportDraftForm).GetField("view", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(saveForm));
            }
            Console.WriteLine("PASS: actual invoice XLSX file reaches the form in direct/draft modes; draft save orchestration calls the service once; no SQL or approval invoked.");
        }
        finally
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
