/*
 * Shows the approved return notes linked to one original invoice in a read-only grid, and opens a
 * print preview of the selected note's saved document. Reads go through a
 * CommercialReturnReadSession made by the factory: LoadHistoryAsync fills the grid and keeps that
 * session, and OpenReturnPreviewAsync reuses it to load one document snapshot. Each kind of read
 * has its own CancellationTokenSource and generation counter, so a newer read, closing the form, a
 * user-session change or a database change makes older results be dropped. Preview mode fills a
 * fixed sample row and never opens a session. Arabic text is the source of every label and is
 * passed through Present for left-to-right display.
 */
using System;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class CommercialSalesReturnHistoryForm : Form
    {
        private readonly Guid originalInvoiceId;
        /// <summary>
        /// Connection string captured at construction. Every read compares it ordinally with the
        /// current Database.ConnectionString and abandons its work once they differ, so rows read
        /// from one database are not bound while another is active.
        /// </summary>
        private readonly string invoiceConnection;
        /// <summary>
        /// Produces a fresh read session for each history load. Callers can pass their own through
        /// the four-argument constructor; otherwise
        /// ApplicationServices.CreateCommercialReturnReadSession is used.
        /// </summary>
        private readonly Func<CommercialReturnReadSession> sessionFactory;
        private readonly DataGridView grid = new();
        private readonly AntdUI.Button preview = DesktopComponents.Action("previewCommercialReturn", "معاينة وطباعة", AppIcon.Print, false);
        private readonly AntdUI.Button refresh = DesktopComponents.Action("refreshCommercialReturnHistory", "تحديث", AppIcon.Refresh, false);
        private readonly AntdUI.Button close = DesktopComponents.Action("closeCommercialReturnHistory", "إغلاق", AppIcon.Close, false);
        private readonly Label status = new();
        private readonly Panel header = new() { Name = "returnHistoryHeader" };
        private readonly Panel body = new() { Name = "returnHistoryBody" };
        private readonly AntdUI.Panel card = DesktopComponents.Card("returnHistoryCard");
        private readonly Panel footer = new() { Name = "returnHistoryFooter" };
        private readonly FlowLayoutPanel actions = new() { Name = "returnHistoryActions" };
        private readonly Label sectionHeading = new() { Name = "returnHistorySectionHeading", Text = "الإشعارات الدائنة المعتمدة" };
        private readonly Label title = new() { Name = "returnHistoryTitle" };
        private readonly Label subtitle = new() { Name = "returnHistorySubtitle" };
        /// <summary>
        /// Session whose history is bound to the grid. It is set only after a successful load and
        /// cleared by ClearHistoryResults, and document reads and the preview button state both
        /// depend on it.
        /// </summary>
        private CommercialReturnReadSession? loadedSession;
        /// <summary>
        /// Token source of the in-flight history read, or null. Each new read replaces it, and
        /// CancelHistoryRead cancels and disposes it.
        /// </summary>
        private CancellationTokenSource? historyCancellation;
        private CancellationTokenSource? documentCancellation;
        /// <summary>
        /// Bumped by CancelHistoryRead. A load records the value after its own cancel and discards
        /// its result if the counter has moved while it awaited. Example: load A bumps the counter
        /// to 1 and captures 1, then a refresh bumps it to 2, so A's late result fails the
        /// generation check and returns false.
        /// </summary>
        private int historyGeneration;
        /// <summary>
        /// Same scheme as historyGeneration, bumped by CancelDocumentRead; it also decides which
        /// document read may reset documentLoading and the preview button.
        /// </summary>
        private int documentGeneration;
        /// <summary>
        /// True while a document read is pending. It blocks a second preview from starting and lets
        /// a selection change cancel the pending read.
        /// </summary>
        private bool documentLoading;
        private readonly bool previewMode;
        private readonly bool presentationLeftToRight;

        /// <summary>
        /// Opens in live mode, with left-to-right presentation taken from the active UI language.
        /// </summary>
        internal CommercialSalesReturnHistoryForm(Guid originalInvoiceId)
            : this(originalInvoiceId, false, UiLanguageCatalog.IsEnglishActive)
        {
        }

        internal CommercialSalesReturnHistoryForm(Guid originalInvoiceId, bool previewMode)
            : this(originalInvoiceId, previewMode, UiLanguageCatalog.IsEnglishActive)
        {
        }

        /// <summary>
        /// The database connection string is captured here, before any read, so later reads can
        /// detect a switch of database.
        /// </summary>
        internal CommercialSalesReturnHistoryForm(
            Guid originalInvoiceId,
            bool previewMode,
            bool presentationLeftToRight,
            Func<CommercialReturnReadSession>? sessionFactory = null)
        {
            this.originalInvoiceId = originalInvoiceId;
            invoiceConnection = Database.ConnectionString;
            this.sessionFactory = sessionFactory ?? ApplicationServices.CreateCommercialReturnReadSession;
            this.previewMode = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
            Text = Present("سجل إشعارات المرتجع");
            Name = nameof(CommercialSalesReturnHistoryForm);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(700, 500);
            Size = new Size(1080, 650);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = AppFonts.Create(9.5f);
            // Controls must exist before theming. ApplyPresentation runs after BuildLayout and
            // theming, so its texts and alignments replace the right-aligned defaults set earlier.
            BuildLayout();
            UiTheme.Apply(this);
            ApplyVisualTheme();
            ApplyPresentation();
            // Re-applied after every rebind and resize because binding a new DataTable generates
            // new columns, whose headers, visibility and formats would otherwise stay at their
            // defaults.
            grid.DataBindingComplete += (_, _) => ApplyGridDirection();
            grid.SizeChanged += (_, _) => ApplyGridDirection();
            header.Resize += (_, _) => LayoutHeader();
            LayoutHeader();
            // Closing cancels both reads and releases the bound table, so late continuations find
            // advanced generations and discard their results.
            FormClosed += (_, _) =>
            {
                CancelHistoryRead();
                CancelDocumentRead();
                ClearHistoryResults();
            };
            // Changing rows while a document is loading cancels that load, because its result
            // would belong to the previous row. The cancel bumps documentGeneration, so the
            // pending read's finally block no longer touches the button, and the button is
            // re-enabled here only if the session is still current and a return id is selected.
            grid.SelectionChanged += (_, _) =>
            {
                if (documentLoading)
                {
                    CancelDocumentRead();
                    preview.Enabled = loadedSession is not null
                        && ReportPreviewLifetime.ContextCurrent(() => loadedSession.IsCurrent)
                        && SelectedReturnId() is not null;
                }
            };
            // On a user-session change notification, any loaded or pending work is discarded and
            // the user is asked to reload. Nothing happens when the form holds no session and no
            // read is running.
            UiSessionSubscription.Attach(this, () =>
            {
                if (loadedSession is not null || historyCancellation is not null || documentCancellation is not null)
                {
                    CancelHistoryRead();
                    CancelDocumentRead();
                    ClearHistoryResults();
                    UiTheme.SetStatus(status, Present("تغيرت جلسة المستخدم؛ أعد تحميل التقرير."), false);
                }
            });
            // Re-checks the session each time the form is activated, because it may have stopped
            // being current while another window had focus. This check runs only when a session is
            // loaded.
            Activated += (_, _) =>
            {
                if (loadedSession is not null
                    && !ReportPreviewLifetime.ContextCurrent(() => loadedSession.IsCurrent))
                {
                    CancelHistoryRead();
                    CancelDocumentRead();
                    ClearHistoryResults();
                    UiTheme.SetStatus(status, Present("تغيرت جلسة المستخدم؛ أعد تحميل التقرير."), false);
                }
            };
            // Live mode reads the history on Load; preview mode fills sample data at once and
            // never opens a session.
            if (!previewMode)
            {
                Load += (_, _) => LoadHistory();
            }
            else
            {
                PopulatePreviewData();
            }
        }

        /// <summary>
        /// Arabic strings are the source text and are translated only for left-to-right
        /// presentation, so callers always pass the Arabic form.
        /// </summary>
        private string Present(string arabicText) => presentationLeftToRight
            ? UiLanguageCatalog.Translate(arabicText)
            : arabicText;

        private void BuildLayout()
        {
            header.Dock = DockStyle.Top;
            header.Height = 96;
            header.Padding = new Padding(22, 12, 22, 10);
            title.Text = Present("سجل إشعارات المرتجع");
            title.Dock = DockStyle.Top;
            title.Height = 34;
            title.TextAlign = ContentAlignment.MiddleRight;
            title.Font = AppFonts.Create(16, FontStyle.Bold);
            subtitle.Text = Present("الإشعارات الدائنة المعتمدة");
            subtitle.AccessibleDescription = Present("الإشعارات الدائنة المعتمدة المرتبطة بالفاتورة المحددة، مع معاينة وطباعة من بيانات المستند المحفوظ.");
            subtitle.Dock = DockStyle.Fill;
            subtitle.TextAlign = ContentAlignment.MiddleRight;
            header.Controls.Add(subtitle);
            header.Controls.Add(title);

            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(18);
            card.Dock = DockStyle.Fill;
            card.Padding = new Padding(14);

            grid.Name = "commercialReturnHistoryGrid";
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            grid.RowHeadersVisible = false;
            grid.RightToLeft = RightToLeft.Yes;
            grid.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
            grid.AccessibleName = Present("سجل إشعارات المرتجع المعتمدة");
            grid.DoubleClick += (_, _) => PreviewSelected();
            // Only the column with the Arabic refund-method name is reformatted, and the index
            // guard skips negative column indices. The raw value is turned into display text by
            // RefundMethodDisplay and then translated; the null-forgiving operator assumes that
            // call returns text.
            grid.CellFormatting += (_, args) =>
            {
                if (args.ColumnIndex >= 0
                    && grid.Columns[args.ColumnIndex].Name == "طريقة الاسترداد"
                    && args.Value is not null)
                {
                    args.Value = Present(CommercialReturnPresentation.RefundMethodDisplay(Convert.ToString(args.Value))!);
                    args.FormattingApplied = true;
                }
            };

            status.Name = "returnHistoryStatus";
            status.Dock = DockStyle.Bottom;
            status.Height = 38;
            status.Padding = new Padding(8, 0, 8, 0);
            status.TextAlign = ContentAlignment.MiddleRight;
            status.AccessibleRole = AccessibleRole.StatusBar;
            footer.Dock = DockStyle.Bottom;
            footer.Height = 64;
            actions.Dock = DockStyle.Fill;
            actions.Padding = new Padding(18, 10, 18, 0);
            actions.WrapContents = false;
            actions.AutoScroll = false;
            // The preview button starts disabled and is enabled only after a load that returned
            // rows.
            preview.Size = new Size(164, 44);
            preview.Enabled = false;
            preview.AccessibleName = "معاينة وطباعة إشعار المرتجع";
            preview.Click += (_, _) => PreviewSelected();
            refresh.Size = new Size(112, 44);
            refresh.Enabled = !previewMode;
            // Refresh awaits the full load; LoadHistoryAsync itself cancels any earlier history
            // and document reads before starting.
            refresh.Click += async (_, _) => await LoadHistoryAsync();
            close.Size = new Size(110, 44);
            close.AccessibleName = "إغلاق سجل إشعارات المرتجع";
            close.Click += (_, _) => Close();
            actions.Controls.Add(preview);
            actions.Controls.Add(refresh);
            actions.Controls.Add(close);
            footer.Controls.Add(actions);

            // Docking runs from the last-added control backwards, so the grid is added first to
            // fill whatever space the status bar and heading leave. The form's body, footer and
            // header below follow the same order.
            card.Controls.Add(grid);
            card.Controls.Add(status);
            sectionHeading.Dock = DockStyle.Top;
            sectionHeading.Height = 34;
            sectionHeading.Font = AppFonts.Create(10.5F, FontStyle.Bold);
            sectionHeading.TextAlign = ContentAlignment.MiddleRight;
            sectionHeading.AccessibleName = "قسم الإشعارات الدائنة المعتمدة";
            card.Controls.Add(sectionHeading);
            body.Controls.Add(card);
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Moves the status strip named __UiStatusStrip, if one is present, to the end of the
        /// Controls collection so it docks before the other controls, then colours each area. The
        /// name lookups and casts on the header labels rely on BuildLayout having added both
        /// labels.
        /// </summary>
        private void ApplyVisualTheme()
        {
            var statusStrip = Controls["__UiStatusStrip"];
            if (statusStrip is not null) Controls.SetChildIndex(statusStrip, Controls.Count - 1);
            header.BackColor = UiTheme.Background;
            var titleLabel = (Label)header.Controls["returnHistoryTitle"]!;
            var subtitleLabel = (Label)header.Controls["returnHistorySubtitle"]!;
            titleLabel.BackColor = UiTheme.Background;
            titleLabel.ForeColor = UiTheme.Text;
            subtitleLabel.BackColor = UiTheme.Background;
            subtitleLabel.ForeColor = UiTheme.MutedText;
            body.BackColor = UiTheme.Background;
            card.BackColor = UiTheme.Surface;
            sectionHeading.BackColor = UiTheme.Surface;
            sectionHeading.ForeColor = UiTheme.Text;
            status.BackColor = UiTheme.Surface;
            status.ForeColor = UiTheme.MutedText;
            footer.BackColor = UiTheme.Background;
            actions.BackColor = UiTheme.Background;
            UiTheme.ApplyDataGridQuality(grid, Present("لا توجد إشعارات مرتجع معتمدة لهذه الفاتورة"));
            AntdThemeAdapter.Apply(card);
            UiDirection.Apply(actions);
            // With RightToLeft forced off, button order depends on FlowDirection alone.
            // ApplyPresentation later sets the flow again from presentationLeftToRight.
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = UiDirection.IsLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            DesktopComponents.StyleOutlinedFooterAction(preview);
            DesktopComponents.StyleOutlinedFooterAction(refresh);
            DesktopComponents.StyleOutlinedFooterAction(close);
        }

        /// <summary>
        /// Sets every visible and accessible text from its Arabic source through Present, and
        /// aligns the labels, grid and action row to the chosen direction. It is the last layout
        /// step in the constructor.
        /// </summary>
        private void ApplyPresentation()
        {
            Text = Present("سجل إشعارات المرتجع");
            title.Text = Text;
            subtitle.Text = Present("الإشعارات الدائنة المعتمدة");
            subtitle.AccessibleDescription = Present("الإشعارات الدائنة المعتمدة المرتبطة بالفاتورة المحددة، مع معاينة وطباعة من بيانات المستند المحفوظ.");
            sectionHeading.Text = Present("الإشعارات الدائنة المعتمدة");
            sectionHeading.AccessibleName = sectionHeading.Text;
            grid.AccessibleName = Present("سجل إشعارات المرتجع المعتمدة");
            status.AccessibleName = null;
            preview.Text = Present("معاينة وطباعة");
            preview.AccessibleName = Present("معاينة وطباعة إشعار المرتجع");
            refresh.Text = Present("تحديث");
            // The accessible name joins the refresh text and the form title with " - ", so a
            // screen reader can tell this refresh apart from refresh buttons on other forms.
            refresh.AccessibleName = $"{refresh.Text} - {Text}";
            refresh.AccessibleDescription = presentationLeftToRight
                ? "Reload approved notes for this invoice."
                : "إعادة قراءة الإشعارات المعتمدة لهذه الفاتورة.";
            close.Text = Present("إغلاق");
            close.AccessibleName = Present("إغلاق سجل إشعارات المرتجع");
            UiDirection.Apply(this, presentationLeftToRight);
            UiTheme.ApplyStatusStripPresentation(this, presentationLeftToRight);
            ApplyGridDirection();
            foreach (var label in new[] { title, subtitle, sectionHeading, status })
            {
                label.TextAlign = presentationLeftToRight
                    ? ContentAlignment.MiddleLeft
                    : ContentAlignment.MiddleRight;
            }
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = presentationLeftToRight
                ? FlowDirection.LeftToRight
                : FlowDirection.RightToLeft;
        }

        /// <summary>
        /// Column headers are rebuilt from the column names on every call. English names from the
        /// preview table are first mapped to their Arabic headers, and any other name, such as the
        /// Arabic columns of loaded history, is used as its own source text. The return id column
        /// is hidden, and the column named with the UTC approval date gets a date-and-time format.
        /// </summary>
        private void ApplyGridDirection()
        {
            grid.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            grid.ColumnHeadersDefaultCellStyle.Alignment = presentationLeftToRight
                ? DataGridViewContentAlignment.MiddleLeft
                : DataGridViewContentAlignment.MiddleRight;
            grid.DefaultCellStyle.Alignment = presentationLeftToRight
                ? DataGridViewContentAlignment.MiddleLeft
                : DataGridViewContentAlignment.MiddleRight;
            // Header height is fixed at 60 pixels with resizing disabled, so rebinding does not
            // auto-size it.
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 60;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                var original = column.Name switch
                {
                    "Number" => "رقم الإشعار",
                    "Date" => "التاريخ",
                    "Reason" => "سبب المرتجع",
                    "Refund" => "طريقة الاسترداد",
                    "Total" => "الإجمالي",
                    _ => column.Name
                };
                column.HeaderText = Present(original);
                if (column.Name == "معرف المرتجع")
                {
                    column.Visible = false;
                }

                if (column.Name == "تاريخ الاعتماد UTC")
                {
                    column.DefaultCellStyle.Format = "yyyy-MM-dd HH:mm";
                }
            }
        }

        private void LayoutHeader() => ScreenChrome.Relayout(header);

        /// <summary>
        /// Builds a one-row sample table with English column names. The loop sets headers by
        /// position and stops at the smaller of the column count and the five headers;
        /// ApplyGridDirection then maps the same names again. The preview button stays disabled
        /// because the table has no id column.
        /// </summary>
        private void PopulatePreviewData()
        {
            var table = new DataTable();
            table.Columns.Add("Number", typeof(string));
            table.Columns.Add("Date", typeof(string));
            table.Columns.Add("Reason", typeof(string));
            table.Columns.Add("Refund", typeof(string));
            table.Columns.Add("Total", typeof(string));
            table.Rows.Add("CR-2026-0042", "2026/09/29 10:30", "عبوة سليمة — Batch 500 mg", Present("نقداً (المسار الأصلي الحالي)"), "1,250.50 YER");
            grid.DataSource = table;
            var headers = new[] { "رقم الإشعار", "التاريخ", "سبب المرتجع", "طريقة الاسترداد", "الإجمالي" };
            for (var index = 0; index < grid.Columns.Count && index < headers.Length; index++)
            {
                grid.Columns[index].HeaderText = Present(headers[index]);
            }
            preview.Enabled = false;
            status.Text = Present("معاينة السجل دون اتصال بقاعدة البيانات أو طباعة.");
            ApplyGridDirection();
        }

        private void CancelHistoryRead()
        {
            // Incrementing first invalidates any running load even when no token source exists.
            // The field is nulled before Cancel and Dispose so it never refers to a disposed
            // source.
            historyGeneration++;
            var previous = historyCancellation;
            historyCancellation = null;
            if (previous is not null)
            {
                previous.Cancel();
                previous.Dispose();
            }
        }

        private void CancelDocumentRead()
        {
            documentGeneration++;
            // Clearing documentLoading here lets a new preview start at once, even before the
            // cancelled read has unwound.
            documentLoading = false;
            var previous = documentCancellation;
            documentCancellation = null;
            if (previous is not null)
            {
                previous.Cancel();
                previous.Dispose();
            }
        }

        private void ClearHistoryResults()
        {
            // Detaches the table before disposing it, so the grid is never bound to a disposed
            // DataTable. Dropping the session also makes contexts captured for earlier previews
            // fail their session check.
            var table = grid.DataSource as DataTable;
            grid.DataSource = null;
            table?.Dispose();
            loadedSession = null;
            preview.Enabled = false;
        }

        /// <summary>
        /// Awaits the task so the Load event can use a void handler.
        /// </summary>
        private async void LoadHistory() => await LoadHistoryAsync();

        /// <summary>
        /// Returns true only when rows from the current database and session were bound. Order:
        /// check the mode and disposal, reject a changed database, cancel both reads, capture the
        /// generation, clear old results, then read.
        /// </summary>
        internal async Task<bool> LoadHistoryAsync()
        {
            if (previewMode)
            {
                status.Text = Present("المعاينة للعرض فقط؛ لم يُقرأ سجل المرتجعات.");
                return false;
            }

            if (IsDisposed || Disposing)
            {
                return false;
            }
            // Once the database has changed, refresh is disabled for good: nothing in this class
            // enables it again, so the user must reopen the history.
            if (!string.Equals(invoiceConnection, Database.ConnectionString, StringComparison.Ordinal))
            {
                CancelHistoryRead();
                CancelDocumentRead();
                ClearHistoryResults();
                refresh.Enabled = false;
                UiTheme.SetStatus(
                    status,
                    presentationLeftToRight
                        ? "The database changed. Reopen the history from the current invoice."
                        : "تغيرت قاعدة البيانات؛ أعد فتح السجل من الفاتورة الحالية.",
                    false);
                return false;
            }

            CancelHistoryRead();
            CancelDocumentRead();
            // The generation is captured after the cancel that bumps it, so this load owns the
            // current value until another cancel.
            var generation = historyGeneration;
            ClearHistoryResults();
            var cancellation = historyCancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            CommercialReturnReadSession? session = null;
            try
            {
                session = sessionFactory();
                // The session context and the database are checked before the read and again
                // before binding, because either can change while the read awaits.
                session.EnsureContext();
                if (!string.Equals(invoiceConnection, Database.ConnectionString, StringComparison.Ordinal))
                {
                    throw new UnauthorizedAccessException("Invoice database changed before read.");
                }
                var result = await session.LoadHistoryAsync(
                    new PharmacyManagement.Application.CommercialReturnHistoryReadRequest(
                        originalInvoiceId), token);
                // Cancellation seen after the await becomes OperationCanceledException, which
                // returns false without touching the status.
                token.ThrowIfCancellationRequested();
                // A closed form or a newer load takes precedence; this result is dropped without
                // any error.
                if (IsDisposed || Disposing || generation != historyGeneration)
                {
                    return false;
                }
                session.EnsureContext();
                if (!string.Equals(invoiceConnection, Database.ConnectionString, StringComparison.Ordinal))
                {
                    throw new UnauthorizedAccessException("Invoice database changed before delivery.");
                }
                // The new table is bound only now, and loadedSession is set right after, so
                // CaptureReturnPreviewContext always compares a table and session that were
                // published together.
                grid.DataSource = OperationalReportCatalog.ToDataTable(result);
                loadedSession = session;
                if (grid.Columns.Contains("معرف المرتجع"))
                {
                    grid.Columns["معرف المرتجع"].Visible = false;
                }
                UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
                ApplyGridDirection();
                ApplyLoadedHistoryState(grid.Rows.Count > 0);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception exception)
            {
                // Failures from a stale load are ignored. Otherwise the generic failure status is
                // shown, then replaced by the session-change message if the session is no longer
                // current, or else the logged diagnostic is appended to the status accessible
                // description.
                if (IsDisposed || Disposing || generation != historyGeneration)
                {
                    return false;
                }
                ApplyHistoryLoadFailure();
                if (session is not null && !ReportPreviewLifetime.ContextCurrent(() => session.IsCurrent))
                {
                    UiTheme.SetStatus(
                        status,
                        Present("تغيرت جلسة المستخدم؛ أعد تحميل التقرير."),
                        false);
                }
                else
                {
                    status.AccessibleDescription =
                        $"{status.Text} {AppDiagnostics.Log("CommercialReturnHistoryRead", exception)}";
                }
                return false;
            }
            finally
            {
                // The field is cleared only if it still points at this load's source, since a
                // newer load may already have replaced it; this source is disposed either way.
                if (ReferenceEquals(historyCancellation, cancellation))
                {
                    historyCancellation = null;
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Returns the Guid in the hidden id column of the current row. It returns null when there
        /// is no current row, no such column (as with preview data), or a cell that does not parse;
        /// a DBNull cell, for example, becomes an empty string and fails parsing.
        /// </summary>
        private Guid? SelectedReturnId()
        {
            return grid.CurrentRow is not null
                && grid.Columns.Contains("معرف المرتجع")
                && Guid.TryParse(
                    Convert.ToString(grid.CurrentRow.Cells["معرف المرتجع"].Value),
                    out var id)
                    ? id
                    : null;
        }

        /// <summary>
        /// Snapshots the session and the bound table now and returns a predicate to recheck later.
        /// It holds only while the form is alive, the database is unchanged, the same session and
        /// table are still bound, the session is current and the same return stays selected, so any
        /// refresh, row change, close or session switch makes it false.
        /// </summary>
        internal Func<bool> CaptureReturnPreviewContext(Guid returnId)
        {
            var session = loadedSession;
            var table = grid.DataSource;
            return () => !IsDisposed
                && !Disposing
                && string.Equals(invoiceConnection, Database.ConnectionString, StringComparison.Ordinal)
                && session is not null
                && ReferenceEquals(session, loadedSession)
                && ReferenceEquals(table, grid.DataSource)
                && session.IsCurrent
                && SelectedReturnId() == returnId;
        }

        /// <summary>
        /// Double-click and the button both land here, so a disabled button blocks double-click
        /// too. Preview mode is let through, and OpenReturnPreviewAsync then only reports that
        /// nothing opens.
        /// </summary>
        private async void PreviewSelected()
        {
            if (!preview.Enabled && !previewMode)
            {
                return;
            }

            await OpenReturnPreviewAsync();
        }

        /// <summary>
        /// present lets a caller replace the built-in print preview. It receives the snapshot and
        /// the context predicate and returns whether anything was shown.
        /// </summary>
        internal async Task<bool> OpenReturnPreviewAsync(
            Func<PharmacyManagement.Application.CommercialReturnDocumentSnapshot, Func<bool>, bool>? present = null)
        {
            if (previewMode)
            {
                status.Text = Present("المعاينة للعرض فقط؛ لم يُفتح مستند للطباعة.");
                return false;
            }

            if (IsDisposed || Disposing || documentLoading)
            {
                return false;
            }
            var returnId = SelectedReturnId();
            if (returnId is null)
            {
                return false;
            }
            var context = CaptureReturnPreviewContext(returnId.Value);
            if (!ReportPreviewLifetime.ContextCurrent(context))
            {
                preview.Enabled = false;
                UiTheme.SetStatus(status, Present("تغيرت جلسة المستخدم؛ أعد تحميل التقرير."), false);
                return false;
            }
            // Not null here, because the context check above requires loadedSession to be the
            // captured, non-null session.
            var session = loadedSession!;

            // Cancels before capturing the generation, as LoadHistoryAsync does. The button stays
            // disabled until the finally block decides its state.
            CancelDocumentRead();
            var generation = documentGeneration;
            var cancellation = documentCancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            documentLoading = true;
            preview.Enabled = false;
            try
            {
                var snapshot = await session.LoadDocumentAsync(
                    new PharmacyManagement.Application.CommercialReturnDocumentReadRequest(originalInvoiceId, returnId.Value),
                    token);
                token.ThrowIfCancellationRequested();
                if (IsDisposed || Disposing || generation != documentGeneration || !ReportPreviewLifetime.ContextCurrent(context))
                {
                    return false;
                }
                // The snapshot must match both the requested return and this invoice. A null or
                // mismatched snapshot is reported through the generic failure status in the catch
                // block.
                if (snapshot is null || snapshot.ReturnId != returnId.Value || snapshot.OriginalInvoiceId != originalInvoiceId)
                {
                    throw new InvalidOperationException("إشعار المرتجع غير موجود أو لا يطابق الفاتورة الأصلية.");
                }

                bool shown;
                if (present is not null)
                {
                    shown = present(snapshot, context);
                }
                else
                {
                    var document = CommercialReturnDesktopPresentation.ToPrintDocument(snapshot);
                    // The item table is disposed when this else block ends, after ShowWithOptions
                    // has returned.
                    using var table = CommercialReturnPrintData.BuildItemTable(
                        document.Header,
                        document.Lines,
                        presentationLeftToRight);
                    shown = DataTablePrintPreview.ShowWithOptions(
                        this,
                        Present("إشعار دائن"),
                        CommercialReturnPrintData.BuildSubtitle(document.Header, presentationLeftToRight),
                        table,
                        new ReportPrintOptions { Orientation = ReportPageOrientation.Portrait },
                        out _,
                        presentationLeftToRight,
                        CommercialReturnPrintData.BuildDocumentDetails(
                            document.Header,
                            presentationLeftToRight),
                        context);
                }
                // A preview counts as shown only if the context still holds after the presenter
                // returns.
                return shown && ReportPreviewLifetime.ContextCurrent(context);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception exception)
            {
                // Errors from a read that was superseded, or whose context no longer holds, are
                // dropped silently; only a current failure updates the status and logs the
                // exception.
                if (IsDisposed || Disposing
                    || generation != documentGeneration
                    || !ReportPreviewLifetime.ContextCurrent(context))
                {
                    return false;
                }
                UiTheme.SetStatus(status, Present("تعذر فتح معاينة الإشعار. يمكنك إعادة المحاولة."), false);
                status.AccessibleDescription =
                    $"{status.Text} {AppDiagnostics.Log("CommercialReturnDocumentRead", exception)}";
                return false;
            }
            finally
            {
                if (ReferenceEquals(documentCancellation, cancellation))
                {
                    documentCancellation = null;
                }
                cancellation.Dispose();
                // Only the read that still owns the current generation resets documentLoading and
                // the button. A superseded read leaves them to the code that cancelled it, such as
                // the selection handler, which has already set the button itself.
                if (generation == documentGeneration)
                {
                    documentLoading = false;
                }
                if (!IsDisposed && !Disposing && generation == documentGeneration)
                {
                    // The button is re-enabled only while the captured context still holds, so
                    // after a refresh, row change or session change it stays as that change left
                    // it.
                    preview.Enabled = ReportPreviewLifetime.ContextCurrent(context);
                }
            }
        }

        /// <summary>
        /// The status tone is true when rows exist and null for an empty result; false is kept for
        /// failures and session or database changes.
        /// </summary>
        private void ApplyLoadedHistoryState(bool hasRows)
        {
            preview.Enabled = hasRows && !previewMode;
            UiTheme.SetStatus(
                status,
                hasRows
                    ? Present("حدد إشعارًا ثم اختر المعاينة أو انقر مرتين.")
                    : Present("لا توجد إشعارات مرتجع معتمدة لهذه الفاتورة."),
                hasRows ? true : null);
        }

        /// <summary>
        /// Runs only for a history failure that is not stale. The caller may overwrite its text
        /// right away with the session-change message.
        /// </summary>
        private void ApplyHistoryLoadFailure()
        {
            preview.Enabled = false;
            UiTheme.SetStatus(
                status,
                Present("تعذر تحميل سجل الإشعارات. تحقق من الاتصال ثم أعد فتح الشاشة."),
                false);
        }
    }
}
