/*
 * Shows a DataTable as a paginated print preview, with optional report options, printing to the
 * default printer and saving as PDF. ShowWithOptions may load the pharmacy profile and ask the
 * options dialog for print settings, then hands off to Show. Show builds a PrintDocument, a
 * PrintPreviewDialog, an optional ReportPreviewLifetime and a TablePrintLayout.
 * ConfigureGuardedPrint routes BeginPrint and PrintPage to the layout and cancels whenever the
 * context is no longer current. ConfigurePdfAction replaces the dialog's stock print button with
 * print and PDF buttons, each rendering a separate copy of the layout. TablePrintLayout keeps
 * pagination state that BeginPrint resets: the column group, the next row and the page number.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Static entry points and helpers for the table print preview; all state lives in the
    /// TablePrintLayout and the dialog objects created per call.
    /// </summary>
    internal static class DataTablePrintPreview
    {
        /// <summary>
        /// Shortest form: no default options, the chosen options are discarded, and text direction
        /// follows the current UI setting.
        /// </summary>
        internal static bool ShowWithOptions(IWin32Window owner, string title, string subtitle, DataTable source)
        => ShowWithOptions(owner, title, subtitle, source, null, out _);

        /// <summary>
        /// Same as the full overload, with direction taken from UiDirection and no document details
        /// or context check.
        /// </summary>
        internal static bool ShowWithOptions(IWin32Window owner, string title, string subtitle,
            DataTable source, ReportPrintOptions defaults, out ReportPrintOptions selected)
        => ShowWithOptions(owner, title, subtitle, source, defaults, out selected,
            UiDirection.IsLeftToRight);

        /// <summary>
        /// Returns true only when the preview was actually shown. Selected is reported non-null
        /// only in that case, except where the options dialog itself sets it before refusing. An
        /// empty or missing table skips the options dialog and goes straight to Show, which reports
        /// that there is no data and returns false.
        /// </summary>
        internal static bool ShowWithOptions(IWin32Window owner, string title, string subtitle,
            DataTable source, ReportPrintOptions defaults, out ReportPrintOptions selected,
            bool leftToRight, string documentDetails = null, Func<bool> isCurrent = null)
        {
            // Cleared first so the early context-check exit leaves no stale options behind.
            selected = null;
            if (!ReportPreviewLifetime.ContextCurrent(isCurrent)) return false;
            // No rows or no columns means nothing to configure, so the options dialog is skipped
            // and Show's no-data path handles the notification.
            if (source == null || source.Rows.Count == 0 || source.Columns.Count == 0)
                return Show(owner, title, subtitle, source, defaults, leftToRight,
                    documentDetails, isCurrent);

            // A failed profile load is logged and a null profile is passed on, so the options
            // dialog still opens instead of aborting the report.
            PharmacyProfile profile = null;
            try { profile = PharmacyProfileService.Load(); }
            catch (Exception ex) { AppDiagnostics.Log("ReportPrintIdentityLoad", ex); }
            // A refusal from the options dialog, such as a cancel, ends the call with false before
            // any preview is built.
            if (!ReportPrintOptionsDialog.TryChoose(
                    owner, profile, defaults, out selected, leftToRight, isCurrent, false))
                return false;
            var displayed = Show(owner, title, subtitle, source, selected, leftToRight,
                documentDetails, isCurrent);
            // Options are only handed back to the caller when they were used for a preview that
            // stayed current.
            if (!displayed) selected = null;
            return displayed;
        }

        /// <summary>
        /// Public shorthand with no report options; the layout falls back to a default
        /// ReportPrintOptions.
        /// </summary>
        public static bool Show(IWin32Window owner, string title, string subtitle, DataTable source)
        => Show(owner, title, subtitle, source, null);

        /// <summary>
        /// Uses the current UI direction, with no document details and no context check.
        /// </summary>
        public static bool Show(IWin32Window owner, string title, string subtitle, DataTable source,
            ReportPrintOptions options)
        => Show(owner, title, subtitle, source, options, UiDirection.IsLeftToRight);

        /// <summary>
        /// Core routine. With a null isCurrent there is no lifetime object, and the preview always
        /// counts as kept once shown. With a non-null isCurrent, the result also depends on the
        /// lifetime still being usable after the modal dialog closes.
        /// </summary>
        internal static bool Show(IWin32Window owner, string title, string subtitle,
            DataTable source, ReportPrintOptions options, bool leftToRight,
            string documentDetails = null, Func<bool> isCurrent = null)
        {
            // Context gate before any UI is created, so a stale request opens nothing.
            if (!ReportPreviewLifetime.ContextCurrent(isCurrent)) return false;
            // In left-to-right mode the literal is passed through the language catalog. Otherwise
            // it is shown as written, a pattern used for every user-facing string in this file.
            if (source == null || source.Columns.Count == 0 || source.Rows.Count == 0)
            {
                AppNotifications.Show(
                    leftToRight
                        ? UiLanguageCatalog.Translate("لا توجد بيانات جاهزة للطباعة.")
                        : "لا توجد بيانات جاهزة للطباعة.",
                    leftToRight
                        ? UiLanguageCatalog.Translate("معاينة الطباعة")
                        : "معاينة الطباعة",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            // The four objects are disposed in reverse order (layout, lifetime, preview, document)
            // when the modal dialog returns or an early return fires. A null lifetime is allowed
            // by the using statement.
            using (PrintDocument documentToPrint = new PrintDocument())
            using (PrintPreviewDialog preview = new PrintPreviewDialog())
            using (ReportPreviewLifetime lifetime = isCurrent == null
                ? null : new ReportPreviewLifetime(preview, isCurrent))
            using (TablePrintLayout layout = new TablePrintLayout(
                title, subtitle, source, !leftToRight, options, documentDetails))
            {
                // The lifetime may already be stale when it is created, so nothing is configured
                // in that case.
                if (lifetime != null && !lifetime.CanUse) return false;
                DeviceSettings.ApplyPreferredPrinter(documentToPrint);
                // Orientation is decided from the total column count, internal columns included,
                // before any page is measured.
                documentToPrint.DefaultPageSettings.Landscape = ShouldUseLandscape(options, source.Columns.Count);
                documentToPrint.DocumentName = title;
                // Handlers are attached before the dialog receives the document, so its first
                // render already goes through the stale checks and the layout reset.
                ConfigureGuardedPrint(documentToPrint, layout, lifetime);
                preview.Document = documentToPrint;
                // Throws InvalidOperationException if the dialog has no ToolStrip, so a preview
                // without the replacement buttons is never shown.
                ConfigurePdfAction(preview, documentToPrint, layout, lifetime, leftToRight, isCurrent);
                preview.Text = (leftToRight
                    ? UiLanguageCatalog.Translate("معاينة الطباعة")
                    : "معاينة الطباعة") + " - " + title;
                // Bounds are set before the direction properties; ConfigurePreviewWindow may also
                // maximize the window.
                ConfigurePreviewWindow(preview, owner);
                preview.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
                preview.RightToLeftLayout = !leftToRight;
                // Rechecked just before the blocking ShowDialog, because the setup above can take
                // time.
                if (lifetime != null && !lifetime.CanUse) return false;
                preview.ShowDialog(owner);
                // A dispose/profile switch while a modal preview or print
                // operation is in progress is a cancellation, not a kept result.
                return lifetime == null || lifetime.CanUse;
            }
        }

        /// <summary>
        /// Options-dialog path with a context check, using the current UI direction and no document
        /// details.
        /// </summary>
        internal static bool ShowWithOptions(IWin32Window owner, string title, string subtitle,
            DataTable source, Func<bool> isCurrent)
        => ShowWithOptions(owner, title, subtitle, source, null, out _, UiDirection.IsLeftToRight,
            null, isCurrent);

        /// <summary>
        /// Wires one PrintDocument to one layout. This runs for both the preview document and each
        /// separate print or PDF job, so every rendering pass gets the same cancellation rules.
        /// </summary>
        internal static void ConfigureGuardedPrint(
            PrintDocument document, TablePrintLayout layout, ReportPreviewLifetime lifetime)
        {
            // BeginPrint runs once per rendering pass, such as the preview's initial render or an
            // output job.
            document.BeginPrint += (sender, args) =>
            {
                if (lifetime != null && !lifetime.CanUse)
                {
                    args.Cancel = true;
                    return;
                }
                // Without this reset, a second pass would continue from the previous pass's last
                // row and column group, producing an empty or truncated document.
                layout.Reset();
            };
            document.PrintPage += (sender, args) =>
            {
                // Checked before drawing, so a stale context stops the job without rendering the
                // page.
                if (lifetime != null && !lifetime.CanUse)
                {
                    args.Cancel = true;
                    args.HasMorePages = false;
                    return;
                }
                // The layout sets HasMorePages itself; the check after it can still override that
                // to stop the job.
                layout.PrintPage(sender, args);
                if (lifetime != null && !lifetime.CanUse)
                {
                    // Context went stale mid-page-build; do not hand a page with
                    // half-drawn identity/footer data to the OS spooler.
                    args.Cancel = true;
                    args.HasMorePages = false;
                }
            };
        }

        /// <summary>
        /// Builds the preview toolbar actions. Each button prints a fresh copy of the layout, so
        /// output never disturbs the pagination state of the page shown on screen. The current
        /// predicate and the busy flag are captured by the click handlers and shared between both
        /// buttons.
        /// </summary>
        internal static void ConfigurePdfAction(PrintPreviewDialog preview, PrintDocument previewDocument,
            TablePrintLayout layout, ReportPreviewLifetime lifetime, bool leftToRight, Func<bool> isCurrent)
        {
            // The toolbar is located as the first ToolStrip among the dialog's own controls; its
            // absence is treated as an error rather than silently skipped.
            ToolStrip toolbar = preview.Controls.OfType<ToolStrip>().FirstOrDefault()
                ?? throw new InvalidOperationException("Print preview toolbar is unavailable.");
            // The built-in print button is found by name, case-insensitively, and hidden rather
            // than removed.
            foreach (ToolStripItem item in toolbar.Items)
            {
                ToolStripButton candidate = item as ToolStripButton;
                if (candidate != null && string.Equals(
                    candidate.Name, "printToolStripButton", StringComparison.OrdinalIgnoreCase))
                {
                    // Do not leave a button that can print an out-of-context stale copy.
                    candidate.Visible = false;
                }
            }

            // The session revision is captured once, so any later session change makes current()
            // false for the rest of this dialog's life.
            long revision = SessionContext.CurrentSessionRevision;
            // A button action is allowed only while the dialog is alive, the session revision is
            // unchanged, and either the lifetime is usable or, with no lifetime, the plain context
            // check passes.
            Func<bool> current = () => !preview.IsDisposed && !preview.Disposing &&
                revision == SessionContext.CurrentSessionRevision &&
                (lifetime == null ? ReportPreviewLifetime.ContextCurrent(isCurrent) : lifetime.CanUse);
            string printLabel = leftToRight
                ? UiLanguageCatalog.Translate("طباعة") : "طباعة";
            string printHelp = leftToRight
                ? UiLanguageCatalog.Translate("الطباعة على الطابعة الافتراضية")
                : "الطباعة على الطابعة الافتراضية";
            string pdfLabel = leftToRight
                ? UiLanguageCatalog.Translate("حفظ PDF") : "حفظ PDF";
            string pdfHelp = leftToRight
                ? UiLanguageCatalog.Translate("حفظ نسخة PDF من التقرير المعروض")
                : "حفظ نسخة PDF من التقرير المعروض";
            // The primary flag gives the print button the darker theme colour, setting it apart
            // from the PDF button.
            ToolStripButton print = BuildPreviewAction(
                "reportPreviewPrintDefault", printLabel, printHelp, leftToRight, true);
            ToolStripButton pdf = BuildPreviewAction(
                "reportPreviewSavePdf", pdfLabel, pdfHelp, leftToRight, false);
            // One busy flag is shared by both buttons, so a print and a PDF save can never run at
            // the same time from this dialog.
            bool busy = false;
            // Busy disables both buttons. Clearing it re-enables them only if the context is still
            // current, so a stale dialog ends with both disabled.
            Action<bool> setBusy = value =>
            {
                busy = value;
                if (!print.IsDisposed) print.Enabled = !value && current();
                if (!pdf.IsDisposed) pdf.Enabled = !value && current();
            };

            // Async void event handler: every failure must be caught here, because nothing awaits
            // it.
            print.Click += async (sender, args) =>
            {
                // Re-entry guard: a click while busy or stale does nothing.
                if (busy || !current()) return;
                setBusy(true);
                print.Text = leftToRight ? UiLanguageCatalog.Translate("جارٍ الطباعة...") : "جارٍ الطباعة...";
                try
                {
                    // The job and a frozen layout copy are disposed together after the print
                    // returns. The copy has its own row and page counters, so the preview's layout
                    // is untouched.
                    using (PrintDocument job = new PrintDocument())
                    using (TablePrintLayout frozen = layout.CopyForOutput())
                    {
                        // The page settings are cloned from the preview document, so orientation
                        // matches what was shown; only the printer is swapped for the preferred
                        // one.
                        PageSettings pageSettings = (PageSettings)previewDocument.DefaultPageSettings.Clone();
                        DeviceSettings.ApplyPreferredPrinter(job);
                        pageSettings.PrinterSettings = job.PrinterSettings;
                        job.DefaultPageSettings = pageSettings;
                        ConfigureGuardedPrint(job, frozen, lifetime);
                        job.DocumentName = previewDocument.DocumentName;
                        // A StandardPrintController spools pages without showing a print status
                        // dialog of its own.
                        job.PrintController = new StandardPrintController();
                        string printer = job.PrinterSettings.PrinterName;
                        // With no printer name or invalid settings, the user is warned and the
                        // handler returns; the finally block still restores the button.
                        if (string.IsNullOrWhiteSpace(printer) || !job.PrinterSettings.IsValid)
                        {
                            AppNotifications.Show(preview,
                                leftToRight
                                    ? UiLanguageCatalog.Translate(
                                        "لا توجد طابعة افتراضية صالحة. استخدم حفظ PDF أو ثبّت طابعة.")
                                    : "لا توجد طابعة افتراضية صالحة. استخدم حفظ PDF أو ثبّت طابعة.",
                                leftToRight ? UiLanguageCatalog.Translate("الطباعة") : "الطباعة",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning,
                                MessageBoxDefaultButton.Button1, leftToRight);
                            return;
                        }
                        // Print runs on a thread-pool thread, so the PrintPage handlers and layout
                        // drawing for this job run off the UI thread, while the await resumes on
                        // the UI context.
                        await System.Threading.Tasks.Task.Run(() => job.Print());
                        // The event is logged only after Print returned without throwing.
                        AppDiagnostics.LogSafeEvent(
                            "PrintDefault",
                            "Document=" + previewDocument.DocumentName +
                            "; Printer=" + printer +
                            "; Result=Sent");
                    }
                }
                catch (InvalidPrinterException)
                {
                    // An invalid printer gets the same warning as the pre-check and is not logged.
                    // Every other exception is logged before a warning is shown.
                    ShowPrintFailure(preview, leftToRight,
                        "لا توجد طابعة افتراضية صالحة. استخدم حفظ PDF أو ثبّت طابعة.");
                }
                catch (Exception ex)
                {
                    AppDiagnostics.Log("ReportDefaultPrint", ex);
                    ShowPrintFailure(preview, leftToRight,
                        "تعذرت الطباعة على الطابعة الافتراضية. استخدم حفظ PDF أو تحقق من الطابعة.");
                }
                finally
                {
                    // The label is restored directly. setBusy(false) then recomputes enablement
                    // for both buttons from the current context.
                    if (!print.IsDisposed)
                    {
                        print.Text = printLabel;
                        print.Enabled = current();
                    }
                    setBusy(false);
                }
            };

            // Same pattern as the print button: guard, mark busy, render a frozen layout copy,
            // restore in finally.
            pdf.Click += async (sender, args) =>
            {
                if (busy || !current()) return;
                setBusy(true);
                pdf.Text = leftToRight ? UiLanguageCatalog.Translate("جارٍ حفظ PDF...") : "جارٍ حفظ PDF...";
                try
                {
                    using (PrintDocument job = new PrintDocument())
                    using (TablePrintLayout frozen = layout.CopyForOutput())
                    {
                        // Only the page settings are cloned; no printer is applied, because the
                        // job goes to the PDF helper.
                        job.DefaultPageSettings = (PageSettings)previewDocument.DefaultPageSettings.Clone();
                        ConfigureGuardedPrint(job, frozen, lifetime);
                        // The helper receives the same current predicate, so it can see context
                        // changes while it runs; the default file name is the document name plus
                        // ".pdf".
                        await PdfExportHelper.SaveReportAsPdfAsync(
                            job, previewDocument.DocumentName + ".pdf", preview,
                            leftToRight, current);
                    }
                }
                catch (Exception ex)
                {
                    // A failure is reported only while the context is still current; after a
                    // session change the error is dropped silently.
                    if (current())
                        AppNotifications.ShowFileOutputIssue(preview,
                            leftToRight ? UiLanguageCatalog.Translate("حفظ PDF") : "حفظ PDF",
                            ex, leftToRight);
                }
                finally
                {
                    if (!pdf.IsDisposed)
                    {
                        pdf.Text = pdfLabel;
                        pdf.Enabled = current();
                    }
                    setBusy(false);
                }
            };

            // The new buttons are appended after a separator, at the end of the existing toolbar.
            toolbar.Items.Add(new ToolStripSeparator());
            toolbar.Items.Add(print);
            toolbar.Items.Add(pdf);
        }

        /// <summary>
        /// Creates one text-only toolbar button. Each button owns its own font, which is disposed
        /// through the button's Disposed event.
        /// </summary>
        private static ToolStripButton BuildPreviewAction(
            string name, string text, string help, bool leftToRight, bool primary)
        {
            Font font = AppFonts.Create(9.5f, FontStyle.Bold);
            ToolStripButton action = new ToolStripButton(text)
            {
                Name = name,
                AccessibleName = text,
                AccessibleDescription = help,
                ToolTipText = help,
                AutoToolTip = false,
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font = font
            };
            action.BackColor = primary ? UiTheme.PrimaryDark : UiTheme.Primary;
            action.ForeColor = Color.White;
            action.Padding = new Padding(6, 0, 6, 0);
            action.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            // The font is tied to the button's lifetime, so it is released when the dialog
            // disposes its toolbar.
            action.Disposed += (sender, args) => font.Dispose();
            return action;
        }

        /// <summary>
        /// Warning box owned by the preview, with the title and message translated in left-to-right
        /// mode.
        /// </summary>
        private static void ShowPrintFailure(IWin32Window owner, bool leftToRight, string message)
        {
            AppNotifications.Show(owner,
                leftToRight ? UiLanguageCatalog.Translate(message) : message,
                leftToRight ? UiLanguageCatalog.Translate("الطباعة") : "الطباعة",
                MessageBoxButtons.OK, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1, leftToRight);
        }

        /// <summary>
        /// Centers a window of at most 1100 by 780 inside the working area, leaving a 16-pixel gap
        /// on each side when the area is smaller. Example: a 1920 by 1040 area at the origin gives
        /// 1100 by 780 at (410, 130); an 800 by 600 area gives 768 by 568 at (16, 16). Max(1, …)
        /// keeps tiny areas from yielding a zero or negative size.
        /// </summary>
        internal static Rectangle GetPreviewBounds(Rectangle workingArea)
        {
            int width = Math.Min(1100, Math.Max(1, workingArea.Width - 32));
            int height = Math.Min(780, Math.Max(1, workingArea.Height - 32));
            return new Rectangle(
                workingArea.Left + Math.Max(0, (workingArea.Width - width) / 2),
                workingArea.Top + Math.Max(0, (workingArea.Height - height) / 2),
                width,
                height);
        }

        /// <summary>
        /// Uses the owner's screen, or the screen under the cursor when there is no owner, so the
        /// preview opens on the monitor the user is working on.
        /// </summary>
        internal static void ConfigurePreviewWindow(PrintPreviewDialog preview, IWin32Window owner)
        {
            Screen screen = owner == null
                ? Screen.FromPoint(Cursor.Position)
                : Screen.FromHandle(owner.Handle);
            // Normal state and manual placement are required for the computed bounds to take
            // effect.
            preview.WindowState = FormWindowState.Normal;
            preview.StartPosition = FormStartPosition.Manual;
            preview.Bounds = GetPreviewBounds(screen.WorkingArea);
            // The maximize preference is applied after the bounds are set, so restoring the window
            // returns it to the computed centered size.
            if (ScreenModeSettings.LoadOpeningPreference())
                preview.WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Null options mean Automatic. Automatic chooses landscape for more than 5 columns, so 6
        /// columns give landscape and 5 give portrait; an explicit Portrait always returns false.
        /// </summary>
        internal static bool ShouldUseLandscape(ReportPrintOptions options, int columnCount)
        {
            ReportPageOrientation orientation = options == null
                ? ReportPageOrientation.Automatic
                : options.Orientation;
            return orientation == ReportPageOrientation.Landscape
                || (orientation == ReportPageOrientation.Automatic && columnCount > 5);
        }

        /// <summary>
        /// Draws one page per PrintPage call and keeps pagination state between calls. Columns are
        /// split into groups that fit the page width, and all rows are printed for one group before
        /// the next group starts. Reset must run before each rendering pass.
        /// </summary>
        internal sealed class TablePrintLayout : IDisposable
        {
            private readonly string title;
            private readonly string subtitle;
            private readonly string documentDetails;
            private readonly DataTable table;
            private readonly bool rightToLeft;
            private readonly ReportPrintOptions options;
            /// <summary>
            /// Built lazily on the first page of a pass from that page's margin width; cleared by
            /// Reset.
            /// </summary>
            private List<List<DataColumn>> columnGroups;
            /// <summary>
            /// Index into columnGroups for the page being drawn.
            /// </summary>
            private int currentColumnGroup;
            /// <summary>
            /// Index of the next table row to draw within the current column group.
            /// </summary>
            private int currentRow;
            private int pageNumber;
            /// <summary>
            /// Limits logo failures to one log entry per layout instance; Reset does not clear it.
            /// </summary>
            private bool logoIssueLogged;

            /// <summary>
            /// Heights measured on the most recently drawn page, exposed for inspection after
            /// rendering.
            /// </summary>
            internal int LastIdentityHeaderHeight { get; private set; }
            internal int LastDocumentDetailsHeight { get; private set; }
            /// <summary>
            /// Counts rows drawn across all column groups in the current pass, so a row appearing
            /// in two groups is counted twice.
            /// </summary>
            internal int RenderedRowCount { get; private set; }

            /// <summary>
            /// Takes private copies of the table and options, so later edits by the caller do not
            /// change the output. A blank title falls back to a default; null subtitle and details
            /// become empty strings.
            /// </summary>
            public TablePrintLayout(string title, string subtitle, DataTable source,
                bool? useRightToLeft = null, ReportPrintOptions options = null,
                string documentDetails = null)
            {
                this.title = string.IsNullOrWhiteSpace(title) ? "تقرير" : title;
                this.subtitle = subtitle ?? string.Empty;
                this.documentDetails = documentDetails ?? string.Empty;
                table = source.Copy();
                // A null direction flag falls back to the current UI direction.
                rightToLeft = useRightToLeft ?? !UiDirection.IsLeftToRight;
                this.options = options == null ? new ReportPrintOptions() : options.Copy();
            }

            /// <summary>
            /// Creates an independent layout with fresh pagination state. Its constructor copies
            /// the table again, so disposing either layout leaves the other's table intact.
            /// </summary>
            internal TablePrintLayout CopyForOutput()
            {
                return new TablePrintLayout(title, subtitle, table, rightToLeft, options, documentDetails);
            }

            internal bool IsRightToLeft { get { return rightToLeft; } }

            /// <summary>
            /// Returns to the first page of the first column group. Column groups are rebuilt on
            /// the next page, because the margin width may differ between passes.
            /// </summary>
            public void Reset()
            {
                columnGroups = null;
                currentColumnGroup = 0;
                currentRow = 0;
                pageNumber = 0;
                LastIdentityHeaderHeight = 0;
                LastDocumentDetailsHeight = 0;
                RenderedRowCount = 0;
            }

            /// <summary>
            /// Only the private table copy is owned here; options are not disposable.
            /// </summary>
            public void Dispose() => table.Dispose();

            /// <summary>
            /// Draws the company identity block at y and returns the height it consumed, or 0 when
            /// nothing is visible. It also throws when the block would leave no room for the rest
            /// of the page.
            /// </summary>
            private int DrawIdentityHeader(Graphics graphics, Rectangle bounds, int y, StringFormat format)
            {
                if (!options.HasVisibleIdentity) return 0;
                List<string> identityLines = new List<string>();
                List<string> registrationDetails = new List<string>();
                // Tax number and commercial registration share one line, separated by a vertical
                // bar. Each appears only when both its flag is set and the value is not blank.
                if (options.ShowTaxNumber && !string.IsNullOrWhiteSpace(options.TaxNumber))
                    registrationDetails.Add((rightToLeft ? "الرقم الضريبي: " : "Tax no.: ") + options.TaxNumber.Trim());
                if (options.ShowCommercialRegistration && !string.IsNullOrWhiteSpace(options.CommercialRegistration))
                    registrationDetails.Add((rightToLeft ? "السجل التجاري: " : "Registration: ") +
                        options.CommercialRegistration.Trim());
                if (registrationDetails.Count > 0)
                    identityLines.Add(string.Join("  |  ", registrationDetails));
                // Mobile and website form a second shared line; the address, if shown, gets its
                // own line.
                List<string> contactDetails = new List<string>();
                if (options.ShowMobile && !string.IsNullOrWhiteSpace(options.Mobile))
                    contactDetails.Add((rightToLeft ? "الجوال: " : "Mobile: ") + options.Mobile.Trim());
                if (options.ShowWebsite && !string.IsNullOrWhiteSpace(options.Website))
                    contactDetails.Add((rightToLeft ? "الموقع: " : "Website: ") + options.Website.Trim());
                if (contactDetails.Count > 0)
                    identityLines.Add(string.Join("  |  ", contactDetails));
                if (options.ShowAddress && !string.IsNullOrWhiteSpace(options.Address))
                    identityLines.Add(options.Address.Trim());

                // A logo reserves 66 units of width, beside the 56-unit image drawn in
                // DrawIdentityLogo.
                bool logo = options.ShowLogo && !string.IsNullOrWhiteSpace(options.LogoPath);
                int reserveWidth = logo ? 66 : 0;
                float textWidth = bounds.Width - reserveWidth;
                // Fewer than 80 units left for text is treated as unusable, whether or not a logo
                // is shown.
                if (textWidth < 80F)
                    throw new InvalidOperationException("عرض الصفحة لا يكفي لبيانات ترويسة التقرير.");
                using (Font companyFont = AppFonts.Create(11F, FontStyle.Bold))
                using (Font detailFont = AppFonts.Create(8F, FontStyle.Regular))
                using (StringFormat wrapped = new StringFormat(format)
                {
                    LineAlignment = StringAlignment.Near,
                    Trimming = StringTrimming.None
                })
                {
                    // The company name has a minimum height of 27 and each detail line a minimum
                    // of 18. Wrapped text grows beyond these minimums, because the format has no
                    // trimming.
                    int companyHeight = options.ShowCompanyName && !string.IsNullOrWhiteSpace(options.CompanyName)
                        ? MeasureIdentityLine(graphics, options.CompanyName.Trim(), companyFont, textWidth, wrapped, 27)
                        : 0;
                    int[] detailHeights = identityLines.Select(line =>
                        MeasureIdentityLine(graphics, line, detailFont, textWidth, wrapped, 18)).ToArray();
                    int contentHeight = companyHeight + detailHeights.Sum();
                    // Example: a company name of 27 plus two detail lines of 18 gives 63. With a
                    // logo, this becomes max(70, 63) + 10 = 80; without a logo it is 73.
                    int measuredHeight = Math.Max(logo ? 70 : 0, contentHeight) + 10;
                    if (measuredHeight + 32 + 24 + 26 + 24 + 28 > bounds.Height)
                        throw new InvalidOperationException(
                            "بيانات ترويسة التقرير أطول من مساحة الصفحة؛ اختر ورقًا أكبر أو قلل البيانات المعروضة.");
                    LastIdentityHeaderHeight = measuredHeight;

                    // In right-to-left mode the logo sits on the right, so text starts at the left
                    // margin; in left-to-right mode the text is shifted past the logo reserve.
                    RectangleF textBounds = new RectangleF(
                        rightToLeft ? bounds.Left : bounds.Left + reserveWidth,
                        y, textWidth, measuredHeight - 8);
                    int cursor = y;
                    if (companyHeight > 0)
                    {
                        graphics.DrawString(options.CompanyName.Trim(), companyFont, Brushes.Black,
                            new RectangleF(textBounds.Left, cursor, textBounds.Width, companyHeight), wrapped);
                        cursor += companyHeight;
                    }
                    for (int i = 0; i < identityLines.Count; i++)
                    {
                        int rowHeight = detailHeights[i];
                        graphics.DrawString(identityLines[i], detailFont, Brushes.DimGray,
                            new RectangleF(textBounds.Left, cursor, textBounds.Width, rowHeight), wrapped);
                        cursor += rowHeight;
                    }
                    // The logo is drawn after the text, 2 units inside its edge, at the right in
                    // right-to-left mode and at the left otherwise.
                    if (logo) DrawIdentityLogo(graphics, rightToLeft ? bounds.Right - 60 : bounds.Left + 2, y + 2);
                    // A light separator 3 units above the bottom of the block.
                    graphics.DrawLine(Pens.LightGray, bounds.Left, y + measuredHeight - 3,
                        bounds.Right, y + measuredHeight - 3);
                    return measuredHeight;
                }
            }

            /// <summary>
            /// Measures text wrapped to the given width inside a 10000-unit-high box, so the height
            /// is not capped. It adds 2 units of padding and returns at least the minimum.
            /// </summary>
            private static int MeasureIdentityLine(Graphics graphics, string text, Font font,
                float width, StringFormat format, int minimumHeight)
            {
                SizeF measured = graphics.MeasureString(text, font, new SizeF(width, 10000F), format);
                return Math.Max(minimumHeight, (int)Math.Ceiling(measured.Height) + 2);
            }

            /// <summary>
            /// Loads the logo file on each page and scales it to fit a 56 by 56 box, keeping its
            /// aspect ratio and centering it.
            /// </summary>
            private void DrawIdentityLogo(Graphics graphics, int x, int y)
            {
                try
                {
                    FileInfo info = new FileInfo(options.LogoPath);
                    // Missing files and files over 10 MiB are skipped silently, with no log entry.
                    if (!info.Exists || info.Length > 10485760L) return;
                    using (Image image = Image.FromFile(info.FullName))
                    {
                        // Example: a 200 by 100 image gives a scale of min(0.28, 0.56) = 0.28, so
                        // 56 by 28, drawn 14 units below the box top.
                        float scale = Math.Min(56F / image.Width, 56F / image.Height);
                        float width = image.Width * scale;
                        float height = image.Height * scale;
                        graphics.DrawImage(image, x + (56F - width) / 2F, y + (56F - height) / 2F, width, height);
                    }
                }
                catch (Exception ex) when (ex is IOException ||
                    ex is UnauthorizedAccessException || ex is ArgumentException ||
                    ex is OutOfMemoryException)
                {
                    // Only the listed exception types are swallowed; any other exception
                    // propagates out of PrintPage.
                    if (!logoIssueLogged)
                    {
                        AppDiagnostics.Log("ReportPrintLogo", ex);
                        logoIssueLogged = true;
                    }
                }
            }

            /// <summary>
            /// Draws the next page of the current column group, starting at currentRow. When the
            /// group's rows run out, it moves to the next group and restarts at row 0. Example: 3
            /// groups that each need 2 pages give 6 pages, labelled Part 1 to Part 3.
            /// </summary>
            public void PrintPage(object sender, PrintPageEventArgs e)
            {
                // A height of 134 is the minimum spacing for title, meta, header, one row and
                // footer; smaller areas throw before anything is drawn.
                if (e.MarginBounds.Width < 80 || e.MarginBounds.Height < 134)
                    throw new InvalidOperationException("مساحة الطباعة غير كافية. قلل الهوامش أو اختر ورقاً أكبر.");

                // Groups are fixed for the whole pass by the first page's width, so later pages
                // with other margins keep the same split.
                if (columnGroups == null)
                    columnGroups = BuildColumnGroups(e.MarginBounds.Width);

                List<DataColumn> visibleColumns = columnGroups[currentColumnGroup];
                // Incremented before drawing, so the first page is numbered 1.
                pageNumber++;
                using (Font titleFont = AppFonts.Create(14F, FontStyle.Bold))
                using (Font metaFont = AppFonts.Create(8.5F, FontStyle.Regular))
                using (Font headerFont = AppFonts.Create(options.Density == ReportDensity.Compact ? 7F : 8F, FontStyle.Bold))
                using (Font cellFont = AppFonts.Create(options.Density == ReportDensity.Compact ? 7F : 8F, FontStyle.Regular))
                using (StringFormat format = CreateTextFormat(rightToLeft))
                using (Pen cellPen = new Pen(Color.FromArgb(185, 185, 185)))
                {
                    int y = e.MarginBounds.Top;
                    // The identity header repeats on every page, not only the first.
                    y += DrawIdentityHeader(e.Graphics, e.MarginBounds, y, format);
                    e.Graphics.DrawString(title, titleFont, Brushes.Black, new RectangleF(e.MarginBounds.Left, y, e.MarginBounds.Width, 30), format);
                    y += 32;

                    string meta = subtitle;
                    // A part label is appended only when the columns had to be split into more
                    // than one group.
                    if (columnGroups.Count > 1)
                        meta = meta + (meta.Length == 0 ? string.Empty : " | ") +
                            (rightToLeft ? "جزء " : "Part ") + (currentColumnGroup + 1) +
                            (rightToLeft ? " من " : " of ") + columnGroups.Count;
                    e.Graphics.DrawString(meta, metaFont, Brushes.DimGray, new RectangleF(e.MarginBounds.Left, y, e.MarginBounds.Width, 20), format);
                    y += 24;
                    // Reset per page, so the property reflects only the page just drawn.
                    LastDocumentDetailsHeight = 0;
                    if (!string.IsNullOrWhiteSpace(documentDetails))
                    {
                        using (StringFormat detailsFormat = (StringFormat)format.Clone())
                        {
                            detailsFormat.LineAlignment = StringAlignment.Near;
                            detailsFormat.Trimming = StringTrimming.None;
                            LastDocumentDetailsHeight = (int)Math.Ceiling(e.Graphics.MeasureString(
                                documentDetails, metaFont, e.MarginBounds.Width, detailsFormat).Height) + 8;
                            // Details must leave at least 60 units above the footer reserve for
                            // the table header and a row.
                            if (y + LastDocumentDetailsHeight + 60 > e.MarginBounds.Bottom - 28)
                                throw new InvalidOperationException("مساحة الطباعة لا تكفي لتفاصيل المستند. اختر ورقاً أكبر أو قلل الهوامش.");
                            e.Graphics.DrawString(documentDetails, metaFont, Brushes.Black,
                                new RectangleF(e.MarginBounds.Left, y, e.MarginBounds.Width, LastDocumentDetailsHeight), detailsFormat);
                            y += LastDocumentDetailsHeight;
                        }
                    }

                    int[] widths = GetColumnWidths(visibleColumns, e.MarginBounds.Width);
                    int headerHeight = MeasureHeaderHeight(e.Graphics, visibleColumns, widths, headerFont, format, options.Density == ReportDensity.Compact ? 22 : 26);
                    int minimumRowHeight = options.Density == ReportDensity.Compact ? 20 : 24;
                    int footerReserve = 28;
                    int bottomLimit = e.MarginBounds.Bottom - footerReserve;
                    // Throws rather than emitting pages with no rows, which would otherwise repeat
                    // forever.
                    if (y + headerHeight + minimumRowHeight > bottomLimit)
                        throw new InvalidOperationException(rightToLeft ? "مساحة الطباعة لا تكفي لترويسة التقرير وصف واحد. اختر ورقاً أكبر أو قلل الهوامش." : "The printable area cannot fit the report header and one row. Choose larger paper or reduce margins.");
                    DrawHeader(e.Graphics, visibleColumns, widths, y, headerHeight, headerFont, format, cellPen, e.MarginBounds, rightToLeft);
                    y += headerHeight;

                    // Every page of a pass has the same header layout, so a row taller than this
                    // body space can never fit. The loop below throws in that case instead of
                    // producing endless empty pages.
                    int bodyLimit = bottomLimit - y;
                    while (currentRow < table.Rows.Count)
                    {
                        int rowHeight = MeasureRowHeight(e.Graphics, table.Rows[currentRow], visibleColumns, widths, cellFont, format, minimumRowHeight);
                        if (rowHeight > bodyLimit)
                            throw new InvalidOperationException(rightToLeft ? "مساحة الطباعة لا تكفي لصف كامل. اختر ورقاً أكبر أو قلل الهوامش." : "The printable area cannot fit a complete row. Choose larger paper or reduce margins.");
                        // A row that does not fit is left for the next page; currentRow still
                        // points at it.
                        if (y + rowHeight > bottomLimit) break;
                        DrawRow(e.Graphics, table.Rows[currentRow], visibleColumns, widths, y, rowHeight, cellFont, format, cellPen, e.MarginBounds, rightToLeft);
                        y += rowHeight;
                        currentRow++;
                        RenderedRowCount++;
                    }
                    e.Graphics.DrawString((rightToLeft ? "صفحة " : "Page ") + pageNumber,
                        metaFont, Brushes.DimGray,
                        new RectangleF(e.MarginBounds.Left, e.MarginBounds.Bottom - 20, e.MarginBounds.Width, 18), format);
                }

                // HasMorePages stays true until the last row of the last column group has been
                // drawn.
                if (currentRow < table.Rows.Count)
                {
                    e.HasMorePages = true;
                }
                else
                {
                    currentColumnGroup++;
                    if (currentColumnGroup < columnGroups.Count)
                    {
                        currentRow = 0;
                        e.HasMorePages = true;
                    }
                    else
                    {
                        e.HasMorePages = false;
                    }
                }
            }

            /// <summary>
            /// Splits the printable columns into page-width groups. Columns marked RepeatOnPrint
            /// are handled by BuildGroupsWithRepeatedColumns. Otherwise, columns are packed in
            /// table order, and the first printable column is repeated at the start of each later
            /// group. Example: page 500, widths A 100, B 200, C 200, D 150 give [A, B, C] at
            /// exactly 500, then [A, D].
            /// </summary>
            private List<List<DataColumn>> BuildColumnGroups(int pageWidth)
            {
                List<DataColumn> repeated = table.Columns.Cast<DataColumn>()
                    .Where(column => !IsInternalColumn(column.ColumnName) &&
                        Equals(column.ExtendedProperties["RepeatOnPrint"], true))
                    .ToList();
                if (repeated.Count > 0)
                    return BuildGroupsWithRepeatedColumns(pageWidth, repeated);

                List<List<DataColumn>> groups = new List<List<DataColumn>>();
                List<DataColumn> current = new List<DataColumn>();
                int currentWidth = 0;
                DataColumn repeatedColumn = table.Columns.Cast<DataColumn>()
                    .FirstOrDefault(column => !IsInternalColumn(column.ColumnName));
                foreach (DataColumn column in table.Columns)
                {
                    if (IsInternalColumn(column.ColumnName)) continue;
                    int estimatedWidth = EstimateColumnWidth(column);
                    // Count > 0 means a single column wider than the page still gets a group of
                    // its own instead of an empty group.
                    if (current.Count > 0 && currentWidth + estimatedWidth > pageWidth)
                    {
                        groups.Add(current);
                        current = new List<DataColumn>();
                        currentWidth = 0;
                        if (repeatedColumn != null && !ReferenceEquals(column, repeatedColumn))
                        {
                            current.Add(repeatedColumn);
                            currentWidth = EstimateColumnWidth(repeatedColumn);
                        }
                    }
                    current.Add(column);
                    currentWidth += estimatedWidth;
                }
                if (current.Count > 0) groups.Add(current);
                // If every column is internal, the first column is printed anyway, so PrintPage
                // always has at least one group to index.
                if (groups.Count == 0)
                    groups.Add(table.Columns.Cast<DataColumn>().Take(1).ToList());
                return groups;
            }

            /// <summary>
            /// Each group starts with all repeated columns in their table order, followed by as
            /// many other columns as fit. A break happens only once a group holds at least one
            /// non-repeated column, so repeated columns wider than the page are still printed.
            /// </summary>
            private List<List<DataColumn>> BuildGroupsWithRepeatedColumns(
                int pageWidth, List<DataColumn> repeated)
            {
                List<List<DataColumn>> groups = new List<List<DataColumn>>();
                List<DataColumn> current = new List<DataColumn>(repeated);
                int repeatedWidth = repeated.Sum(EstimateColumnWidth);
                int currentWidth = repeatedWidth;
                foreach (DataColumn column in table.Columns.Cast<DataColumn>()
                    .Where(column => !IsInternalColumn(column.ColumnName) && !repeated.Contains(column)))
                {
                    int estimatedWidth = EstimateColumnWidth(column);
                    if (current.Count > repeated.Count && currentWidth + estimatedWidth > pageWidth)
                    {
                        groups.Add(current);
                        current = new List<DataColumn>(repeated);
                        currentWidth = repeatedWidth;
                    }
                    current.Add(column);
                    currentWidth += estimatedWidth;
                }
                // When every printable column is repeated, this yields one group holding just the
                // repeated columns.
                if (current.Count > repeated.Count || groups.Count == 0) groups.Add(current);
                return groups;
            }

            /// <summary>
            /// Estimates width from the caption length and the longest of the first 40 cell texts:
            /// 22 plus 7 per character, clamped to 74..220. Examples: 10 characters gives 92; 2
            /// gives 36, raised to 74; 40 gives 302, capped at 220.
            /// </summary>
            private int EstimateColumnWidth(DataColumn column)
            {
                int sample = column.Caption.Length;
                int limit = Math.Min(table.Rows.Count, 40);
                for (int i = 0; i < limit; i++)
                    sample = Math.Max(sample, SafeCellValue(table.Rows[i][column]).Length);
                return Math.Max(74, Math.Min(220, 22 + sample * 7));
            }

            /// <summary>
            /// Columns with these three names, compared case-insensitively, are never printed.
            /// </summary>
            private static bool IsInternalColumn(string columnName)
            {
                return string.Equals(columnName, "CostCenterId", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(columnName, "إجراء", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(columnName, "Action", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Scales the estimated widths to the page width in proportion, giving the last column
            /// the remainder so rounding does not leave a gap. Every column is at least 40.
            /// Example: estimates 100 and 200 on a 600-unit page give 200, then 600 - 200 = 400.
            /// </summary>
            private int[] GetColumnWidths(List<DataColumn> columns, int pageWidth)
            {
                int[] widths = new int[columns.Count];
                int total = columns.Sum(EstimateColumnWidth);
                int available = Math.Max(1, pageWidth);
                int used = 0;
                for (int i = 0; i < columns.Count; i++)
                {
                    widths[i] = i == columns.Count - 1
                        ? Math.Max(40, available - used)
                        : Math.Max(40, (int)Math.Round(EstimateColumnWidth(columns[i]) * (double)available / total));
                    used += widths[i];
                }
                return widths;
            }

            /// <summary>
            /// Header height is the tallest wrapped caption plus 4 units of padding, and at least
            /// the density minimum. The checked cast raises OverflowException instead of wrapping
            /// on huge text.
            /// </summary>
            private static int MeasureHeaderHeight(Graphics graphics, List<DataColumn> columns,
                int[] widths, Font font, StringFormat format, int minimumHeight)
            {
                int height = minimumHeight;
                using (StringFormat headerFormat = new StringFormat(format)
                {
                    Trimming = StringTrimming.None
                })
                {
                    for (int i = 0; i < columns.Count; i++)
                    {
                        float measured = graphics.MeasureString(columns[i].Caption, font, Math.Max(1, widths[i] - 4), headerFormat).Height;
                        height = Math.Max(height, checked((int)Math.Ceiling(measured) + 4));
                    }
                }
                return height;
            }

            /// <summary>
            /// In right-to-left mode, x starts at the right margin and moves left before each cell
            /// is drawn; in left-to-right mode it moves right after each cell. Either way, the
            /// first column sits at the reading-start edge, and the layout matches DrawRow.
            /// </summary>
            private static void DrawHeader(Graphics graphics, List<DataColumn> columns, int[] widths,
                int y, int height, Font font, StringFormat format, Pen borderPen, Rectangle marginBounds, bool rightToLeft)
            {
                float x = rightToLeft ? marginBounds.Right : marginBounds.Left;
                for (int i = 0; i < columns.Count; i++)
                {
                    if (rightToLeft) x -= widths[i];
                    RectangleF bounds = new RectangleF(x, y, widths[i], height);
                    graphics.FillRectangle(Brushes.Gainsboro, bounds);
                    graphics.DrawRectangle(borderPen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
                    using (StringFormat headerFormat = new StringFormat(format)
                    {
                        Trimming = StringTrimming.None
                    })
                        graphics.DrawString(columns[i].Caption, font, Brushes.Black,
                            new RectangleF(bounds.X + 2, bounds.Y + 2,
                                Math.Max(1, bounds.Width - 4), Math.Max(1, bounds.Height - 4)),
                            headerFormat);
                    if (!rightToLeft) x += widths[i];
                }
            }

            /// <summary>
            /// Row height is the tallest wrapped cell text plus 4 units of padding, at least the
            /// density minimum, using the same text conversion and width inset as DrawRow.
            /// </summary>
            private static int MeasureRowHeight(Graphics graphics, DataRow row, List<DataColumn> columns,
                int[] widths, Font font, StringFormat format, int minimumHeight)
            {
                int height = minimumHeight;
                using (StringFormat rowFormat = new StringFormat(format)
                {
                    Trimming = StringTrimming.None
                })
                {
                    for (int i = 0; i < columns.Count; i++)
                    {
                        string value = SafeCellValue(row[columns[i]]);
                        float measured = graphics.MeasureString(value, font, Math.Max(1, widths[i] - 4), rowFormat).Height;
                        height = Math.Max(height, checked((int)Math.Ceiling(measured) + 4));
                    }
                }
                return height;
            }

            /// <summary>
            /// Draws the cell borders and text in the same column order and direction as
            /// DrawHeader.
            /// </summary>
            private static void DrawRow(Graphics graphics, DataRow row, List<DataColumn> columns, int[] widths,
                int y, int height, Font font, StringFormat format, Pen borderPen, Rectangle marginBounds, bool rightToLeft)
            {
                float x = rightToLeft ? marginBounds.Right : marginBounds.Left;
                for (int i = 0; i < columns.Count; i++)
                {
                    if (rightToLeft) x -= widths[i];
                    RectangleF bounds = new RectangleF(x, y, widths[i], height);
                    graphics.DrawRectangle(borderPen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
                    string value = SafeCellValue(row[columns[i]]);
                    using (StringFormat cellFormat = new StringFormat(format)
                    {
                        Trimming = StringTrimming.None
                    })
                    {
                        // Date cells drop the right-to-left flag, so the date text keeps its own
                        // order. In right-to-left mode, Far alignment keeps it against the right
                        // edge like the other cells.
                        if (row[columns[i]] is DateTime)
                        {
                            cellFormat.FormatFlags &= ~StringFormatFlags.DirectionRightToLeft;
                            cellFormat.Alignment = rightToLeft ? StringAlignment.Far : StringAlignment.Near;
                        }
                        graphics.DrawString(value, font, Brushes.Black,
                            new RectangleF(bounds.X + 2, bounds.Y + 2,
                                Math.Max(1, bounds.Width - 4), Math.Max(1, bounds.Height - 4)),
                            cellFormat);
                    }
                    if (!rightToLeft) x += widths[i];
                }
            }

            /// <summary>
            /// Base format: single-line centered text with an ellipsis. Callers that need full
            /// wrapping copy it and switch trimming off.
            /// </summary>
            private static StringFormat CreateTextFormat(bool rightToLeft)
            {
                return new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center,
                    FormatFlags = rightToLeft ? StringFormatFlags.DirectionRightToLeft : default(StringFormatFlags),
                    Trimming = StringTrimming.EllipsisCharacter
                };
            }

            /// <summary>
            /// Null and DBNull become empty, and dates go through ReportCsvWriter.DateText. Other
            /// values have each Environment.NewLine sequence replaced by a space and are trimmed,
            /// so measured and drawn text match.
            /// </summary>
            private static string SafeCellValue(object value)
            {
                if (value == null || value == DBNull.Value) return "";
                if (value is DateTime) return ReportCsvWriter.DateText((DateTime)value);
                return Convert.ToString(value).Replace(Environment.NewLine, " ").Trim();
            }
        }
    }
}
