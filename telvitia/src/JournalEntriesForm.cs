/*
 * Provides a right-to-left Windows Forms editor where a user builds a journal entry line by line
 * and posts it once the draft has at least two lines. On load, LoadInitialLookupsAsync fills the
 * account, currency and cost-center selectors and stores a context delegate in
 * journalEditorCurrent; almost every action first checks that delegate through
 * EnsureJournalEditor, and InvalidateJournalContext wipes the editor when the check fails. Lines
 * live in a DataTable bound to a read-only grid; AddLine checks amounts and converts them to local
 * values, and SaveEntryAsync turns the table into a request held by a recovery object.
 * RunJournalWriteAsync disables the form, awaits the post, then resets or locks the draft and can
 * open a print preview. A generation counter and cancellation sources make stale async results
 * drop out after a reload, close or dispose.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    public class JournalEntriesForm : Form
    {
        private readonly string formTitle;
        /// <summary>
        /// Source type passed into every prepared request and into the key of the local pending
        /// store, so drafts of different source types keep separate recovery records.
        /// </summary>
        private readonly string entrySourceType;
        /// <summary>
        /// In preview mode the form shows sample rows and does not load lookups, create a recovery
        /// store, save or read print data.
        /// </summary>
        private readonly bool previewMode;
        /// <summary>
        /// Counter that gives every toolbar button a distinct control name such as
        /// "journalAction1", "journalAction2".
        /// </summary>
        private int journalActionId;
        /// <summary>
        /// Incremented by each lookup load, invalidation, close and dispose; a load captures its
        /// own value and discards its result after the await if the counter has moved on.
        /// </summary>
        private int lookupLoadGeneration;
        /// <summary>
        /// True for the whole of RunJournalWriteAsync. Add, remove, move, new, copy and save all
        /// return early while it is set, and the first FormClosing handler uses it to refuse a user
        /// close.
        /// </summary>
        private bool journalWriteBusy;
        /// <summary>
        /// Set after a write returns an id. SaveEntryAsync and RunJournalWriteAsync refuse to post
        /// again while it is true, which stops a second post of the same draft.
        /// </summary>
        private bool journalDraftAccepted;
        /// <summary>
        /// Id returned by the last successful write; shown in the message telling the user to
        /// choose New instead of saving again.
        /// </summary>
        private int acceptedJournalId;
        /// <summary>
        /// Reentrancy guard: FitJournalStatus resizes labels and their parent, and those resize
        /// events call it again.
        /// </summary>
        private bool journalStatusSizing;
        /// <summary>
        /// Last client size and direction as "WxH|dir". ApplyResponsiveLayout skips its work when
        /// the key has not changed.
        /// </summary>
        private string journalLayoutKey;
        /// <summary>
        /// Keeps at most one deferred status re-fit queued on the message loop at a time.
        /// </summary>
        private bool journalStatusLayoutPending;
        /// <summary>
        /// Reentrancy guard: setting the viewport height raises the form's Layout event, and that
        /// event calls FitJournalEditorViewport again.
        /// </summary>
        private bool journalViewportSizing;
        /// <summary>
        /// Delegate that reports whether the session captured at load time is still valid. Null
        /// means there is no usable editor. Its reference identity also ties print previews to the
        /// load that produced it.
        /// </summary>
        private Func<bool> journalEditorCurrent;
        /// <summary>
        /// True only after a lookup load (or the preview sample) has filled the selectors;
        /// EnsureJournalEditor needs it together with a current context.
        /// </summary>
        private bool journalOptionsReady;
        /// <summary>
        /// Guard that stops InvalidateJournalContext from running again while it is already
        /// running. EnsureJournalEditor also returns false while it is set.
        /// </summary>
        private bool journalInvalidating;
        /// <summary>
        /// Cancellation source of the running lookup load. The load's finally block clears it only
        /// if no newer load has replaced it.
        /// </summary>
        private CancellationTokenSource journalLookupCancellation;
        private CancellationTokenSource journalPrintCancellation;
        /// <summary>
        /// True while RunJournalWriteAsync reads the saved document for printing; during that step
        /// a user close is allowed, and the close cancels the read.
        /// </summary>
        private bool journalPrintPending;
        /// <summary>
        /// Trimmed upper-case system currency from the last fresh lookup load, or the currency
        /// recorded in a restored pending request. It is sent with each request.
        /// </summary>
        private string journalSystemCurrencyCode;
        /// <summary>
        /// Created lazily by InitializeJournalRecovery and owned by this form.
        /// ReleaseJournalRecovery disposes it and sets it to null on invalidation and on dispose.
        /// </summary>
        private JournalOperationRecovery journalRecovery;
        /// <summary>
        /// Token source of the recovery execution in progress, so ReleaseJournalRecovery can cancel
        /// it.
        /// </summary>
        private CancellationTokenSource journalRecoveryReadCancellation;

        /// <summary>
        /// Source strings are Arabic, so they are passed through the catalog only when the form
        /// runs left-to-right; in right-to-left mode the text is used as is.
        /// </summary>
        private string JournalText(string text) => RightToLeft == RightToLeft.No ? UiLanguageCatalog.Translate(text) : text;
        private string JournalFormat(string template, params object[] values) => UiLanguageCatalog.Format(RightToLeft == RightToLeft.No, template, values);

        /// <summary>
        /// Copies the field into a local first so the same instance is checked and cancelled; a
        /// source that was already cancelled is left alone.
        /// </summary>
        private void CancelJournalPrint()
        {
            var cancellation = journalPrintCancellation;
            if (cancellation != null && !cancellation.IsCancellationRequested) cancellation.Cancel();
        }

        /// <summary>
        /// Outside preview, validity comes from a new accounting read session's IsLookupCurrent. In
        /// preview, a signed-out user gets a delegate that always returns true, and a signed-in
        /// user gets one bound to the session revision at capture, so a sign-out or a new sign-in
        /// makes it false.
        /// </summary>
        private Func<bool> CaptureJournalEditorContext()
        {
            if (!previewMode)
            {
                AccountingReadSession session = ApplicationServices.CreateAccountingReadSession();
                return () => session.IsLookupCurrent;
            }
            if (!SessionContext.IsAuthenticated) return () => true;
            long revision = SessionContext.CurrentSessionRevision;
            return () => SessionContext.IsAuthenticated && SessionContext.CurrentSessionRevision == revision;
        }
        /// <summary>
        /// Result is passed to the print preview as its isCurrent check. It turns false once the
        /// form is disposed, once journalEditorCurrent is replaced by a different delegate
        /// (compared by reference), once the editor context fails, or once the document read
        /// session lapses; preview mode has no read session, so only the other checks apply.
        /// </summary>
        internal Func<bool> CreateJournalPrintContext(Func<bool> editorContext)
        {
            JournalDocumentReadSession session = previewMode ? null : ApplicationServices.CreateJournalDocumentReadSession();
            return () => !IsDisposed && !Disposing && ReferenceEquals(editorContext, journalEditorCurrent) &&
                JournalContextCurrent(editorContext) && (session == null || session.IsCurrent);
        }
        /// <summary>
        /// A null delegate, or one that throws, counts as not current, so callers never need their
        /// own exception handling around the check.
        /// </summary>
        private bool JournalContextCurrent(Func<bool> current)
        {
            try { return current != null && current(); }
            catch { return false; }
        }
        private void CancelJournalLookup()
        {
            var cancellation = journalLookupCancellation;
            if (cancellation != null && !cancellation.IsCancellationRequested) cancellation.Cancel();
        }
        /// <summary>
        /// Tears the editor down to an empty, disabled state after a session change. The order
        /// matters: bumping the generation and cancelling first makes any in-flight load or print
        /// discard its result. Releasing recovery before ResetJournalDraft makes HasPendingJournal
        /// return false, so the draft is actually cleared instead of kept for a pending request.
        /// The selectors are emptied so no option from the old session can be chosen, and the user
        /// must choose New to reload.
        /// </summary>
        private void InvalidateJournalContext()
        {
            if (journalInvalidating || IsDisposed) return;
            journalInvalidating = true;
            try
            {
                lookupLoadGeneration++; CancelJournalLookup(); CancelJournalPrint();
                ReleaseJournalRecovery();
                journalOptionsReady = false; journalEditorCurrent = null; ResetJournalDraft();
                // A rejected or expired submission in the old actor must not become
                // a retry target for a newly authenticated user.
                acceptedJournalId = 0; journalDraftAccepted = false;
                account.Items.Clear(); account.Text = string.Empty;
                currency.SelectedIndex = -1; currency.Items.Clear(); currency.Text = string.Empty;
                costCenter.Items.Clear(); costCenter.Text = string.Empty;
                journalEditorViewport.Enabled = false; linesGrid.Enabled = false;
                SetJournalStatus("تغيرت جلسة القيد أو صلاحيتها. اختر جديد لإعادة تحميل الخيارات بمسودة فارغة.");
            }
            finally { journalInvalidating = false; }
        }
        /// <summary>
        /// Returns true only when options are loaded and the captured context still holds.
        /// Otherwise it invalidates and returns false, so a caller that gets false finds the editor
        /// already cleared. It returns false without invalidating during disposal or while an
        /// invalidation is running.
        /// </summary>
        private bool EnsureJournalEditor()
        {
            if (IsDisposed || Disposing || journalInvalidating) return false;
            if (journalOptionsReady && JournalContextCurrent(journalEditorCurrent)) return true;
            InvalidateJournalContext();
            return false;
        }
        /// <summary>
        /// Builds the text for Ctrl+C, because the grid's own clipboard copy is disabled. Cells of
        /// the current row are joined by tabs in column index order, hidden columns included, using
        /// the invariant culture, with null or DBNull as empty text; a decimal 1250.50 becomes
        /// "1250.50". Returns null while a write runs, when the editor is invalid, or when there is
        /// no current row.
        /// </summary>
        internal string? SelectedJournalDraftText()
        {
            if (journalWriteBusy || !EnsureJournalEditor()) return null;
            var row = linesGrid.CurrentRow;
            if (row == null || row.IsNewRow) return null;
            return string.Join("\t", linesGrid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.Index).Select(c =>
                row.Cells[c.Index].Value is null or DBNull ? string.Empty : Convert.ToString(row.Cells[c.Index].Value, CultureInfo.InvariantCulture)!));
        }
        /// <summary>
        /// Fire-and-forget reload used by New when the editor is invalid. LoadInitialLookupsAsync
        /// catches its own exceptions and reports failures through the status line.
        /// </summary>
        private async void ReloadJournalEditor() => await LoadInitialLookupsAsync();
        /// <summary>
        /// Numeric and code inputs get a left-to-right reading order inside the right-to-left form,
        /// with text aligned to the right.
        /// </summary>
        private static AntdUI.Input CreateLtrJournalInput(string name, string accessibleName)
        {
            var input = DesktopComponents.Input(name, accessibleName);
            input.RightToLeft = RightToLeft.No;
            input.TextAlign = HorizontalAlignment.Right;
            return input;
        }
        /// <summary>
        /// Select variant of the left-to-right input, with text aligned to the left.
        /// </summary>
        private static AntdUI.Select CreateLtrJournalSelect(string name, string accessibleName)
        {
            var select = DesktopComponents.Select(name, accessibleName);
            select.RightToLeft = RightToLeft.No;
            select.TextAlign = HorizontalAlignment.Left;
            return select;
        }

        /// <summary>
        /// Default entry point: manual source type with the default title, not in preview mode.
        /// </summary>
        public JournalEntriesForm() : this("القيود اليومية", "Manual")
        {
        }

        /// <summary>
        /// Public constructor for non-preview use; only the internal overload below can turn
        /// preview mode on.
        /// </summary>
        public JournalEntriesForm(string title, string sourceType) : this(title, sourceType, false)
        {
        }

        private readonly AntdUI.DatePicker entryDate = DesktopComponents.DatePicker("journalEntryDate", "تاريخ القيد", DateTime.Today);
        private readonly TextBox entryNo = new TextBox { Name = "journalEntryNumber", AccessibleName = "رقم القيد", ReadOnly = true };
        /// <summary>
        /// Holds a single fixed branch item that InitializeComponent adds; no lookup refills it.
        /// </summary>
        private readonly ComboBox branch = new NativeThemedSelect { Name = "journalBranch", AccessibleName = "الفرع", DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Constructed and filled in InitializeComponent but never placed on the form.
        /// </summary>
        private readonly AntdUI.Select attachmentType = DesktopComponents.Select("journalAttachmentType", "نوع المرفق");
        private readonly AntdUI.Input attachmentNo = CreateLtrJournalInput("journalAttachmentNumber", "رقم المرفق");
        private readonly TextBox entryStatus = new TextBox { Name = "journalEntryStatus", AccessibleName = "حالة القيد", ReadOnly = true };
        /// <summary>
        /// When checked, AddLine keeps the line description after adding a row, so the next line
        /// reuses it.
        /// </summary>
        private readonly CheckBox repeatDescription = new CheckBox { Text = "تكرار البيان" };
        private readonly TextBox headerDescription = new TextBox { Name = "journalHeaderDescription", AccessibleName = "بيان القيد" };
        private readonly AntdUI.Input referenceNo = CreateLtrJournalInput("journalReferenceNumber", "رقم المرجع");
        private readonly ComboBox costCenter = new NativeThemedSelect { Name = "journalCostCenter", AccessibleName = "مركز التكلفة", DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Items have the form "code - name"; SelectedAccount keeps only the text before the first
        /// " - " separator.
        /// </summary>
        private readonly ComboBox account = new NativeThemedSelect { Name = "journalAccount", AccessibleName = "رقم الحساب", Font = AppFonts.Create(10f), DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly AntdUI.Input debit = CreateLtrJournalInput("journalDebit", "المدين");
        private readonly AntdUI.Input credit = CreateLtrJournalInput("journalCredit", "الدائن");
        private readonly AntdUI.Input lineDate = CreateLtrJournalInput("journalLineDate", "تاريخ السطر");
        /// <summary>
        /// Parsed with the current culture when a line is added. A value that does not parse, or is
        /// zero or less, blocks the line.
        /// </summary>
        private readonly AntdUI.Input exchangeRate = CreateLtrJournalInput("journalExchangeRate", "سعر التحويل");
        /// <summary>
        /// Read-only preview of the local amount, recomputed by UpdateLocalValue whenever an
        /// amount, the rate or the currency changes.
        /// </summary>
        private readonly AntdUI.Input localValue = CreateLtrJournalInput("journalLocalValue", "القيمة بالعملة المحلية");
        private readonly AntdUI.Select currency = CreateLtrJournalSelect("journalCurrency", "العملة");
        private readonly TextBox lineDescription = new TextBox { Name = "journalLineDescription", AccessibleName = "بيان السطر" };
        private readonly PhysicalScrollViewport journalEditorViewport = new PhysicalScrollViewport
        {
            Name = "journalEditorViewport",
            Dock = DockStyle.Top,
            AutoScroll = true,
            Tag = "UiSurface",
            // Keep the physical control width at viewport width while surfacing
            // hidden vertical content. Otherwise negative descendant coordinates
            // make the logical controls visually occupy both RTL/LTR directions.
            AutoScrollMargin = Size.Empty
        };
        /// <summary>
        /// Bound to the lines table in InitializeComponent; read-only, and new rows cannot be added
        /// in the grid.
        /// </summary>
        private readonly DataGridView linesGrid = new DataGridView();
        private readonly Label totalsLabel = new Label();
        private readonly Label statusLabel = new Label();
        /// <summary>
        /// Column order set by InitializeLineTable is the positional order that every Rows.Add call
        /// in this form follows.
        /// </summary>
        private readonly DataTable lines = new DataTable();

        /// <summary>
        /// Builds the form in a fixed order: line table, controls, theme, layout and event wiring.
        /// The stopwatch times each stage for the performance trace. Preview mode fills sample data
        /// at once, while the normal path loads lookups in the Load event.
        /// </summary>
        internal JournalEntriesForm(string title, string sourceType, bool previewMode)
        {
            formTitle = string.IsNullOrWhiteSpace(title) ? "القيود اليومية" : title;
            entrySourceType = string.IsNullOrWhiteSpace(sourceType) ? "Manual" : sourceType;
            this.previewMode = previewMode;
            Text = formTitle;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true; MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1100, 720);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;
            var stopwatch = Stopwatch.StartNew();
            InitializeLineTable();
            PerfTrace.Log("je-lineTable", formTitle, stopwatch.Elapsed.TotalMilliseconds);
            stopwatch.Restart();
            InitializeComponent();
            PerfTrace.Log("je-initComponent", formTitle, stopwatch.Elapsed.TotalMilliseconds);
            stopwatch.Restart();
            account.Name = "journalAccount";
            currency.Name = "journalCurrency";
            entryNo.Name = "journalEntryNumber";
            UiTheme.Apply(this);
            // Reapplies the content direction of each free-text field and selector whenever its
            // text changes, so mixed Arabic and Latin content lines up correctly.
            foreach (var description in new[] { headerDescription, lineDescription, entryNo, entryStatus })
                description.TextChanged += (_, _) => UiDirection.ApplyContentDirection(description, RightToLeft == RightToLeft.No);
            foreach (var selector in new[] { branch, costCenter })
                selector.TextChanged += (_, _) => UiDirection.ApplyContentDirection(selector, RightToLeft == RightToLeft.No);
            ApplyJournalToolbarTheme();
            var topBar = Controls.Find("journalTitleBar", true).OfType<Panel>().FirstOrDefault();
            var titleLabel = Controls.Find("journalScreenTitle", true).OfType<Label>().FirstOrDefault();
            if (topBar != null)
                // The grid, totals, and toolbar occupy most of this form. One
                // global chrome strip removes their duplicate headers without
                // compressing the primary workspace into panes below 1280px.
                ScreenChrome.Apply(this, topBar, titleLabel, null, 0, false, AppIcon.Report, "إنشاء ومراجعة القيود المحاسبية", "Create and review journal entries");
            PerfTrace.Log("je-toolbar", formTitle, stopwatch.Elapsed.TotalMilliseconds);
            stopwatch.Restart();
            linesGrid.BackgroundColor = UiTheme.Surface;
            linesGrid.GridColor = UiTheme.Border;
            // Fits the initial size to the screen before the first layout pass; it runs again on
            // Load, when the final screen is known.
            FitToWorkingArea();
            // Starts from a blank draft. Recovery is still null here, so HasPendingJournal cannot
            // block the reset.
            ResetJournalDraft();
            if (previewMode)
                PopulatePreviewData();
            else
                Load += async (_, _) => { FitToWorkingArea(); await LoadInitialLookupsAsync(); };
            // Resize and Load re-run the responsive layout. Layout only refits the scrolling
            // editor height, to avoid a full re-layout on every layout pass.
            Resize += (_, _) => ApplyResponsiveLayout();
            Layout += (_, _) => FitJournalEditorViewport();
            Load += (_, _) => ApplyResponsiveLayout();
            ApplyResponsiveLayout();
            // Vetoes a user close while a write is running. A close is still allowed during the
            // print read, and when recovery holds a pending request or an accepted id, because
            // those states are kept and can be restored on the next open.
            FormClosing += (_, e) =>
            {
                if (journalWriteBusy && !journalPrintPending && e.CloseReason == CloseReason.UserClosing
                    // A rejected submission may be corrected in this model, and
                    // an accepted cleanup-only state may be retried safely.
                    && (journalRecovery == null || (journalRecovery.Pending == null && journalRecovery.AcceptedId <= 0)))
                {
                    e.Cancel = true;
                    SetJournalStatus("انتظر اكتمال عملية القيد قبل إغلاق النافذة.");
                }
            };
            // Re-fit independently of the form's resize events. The footer can
            // become properly visible only after Windows has finished changing
            // the owned panel; event-time measurement alone can use a stale
            // width during restoration and leave exactly the text space that
            // corrected positions cannot repair.
            statusLabel.UseMnemonic = false;
            statusLabel.TextChanged += (_, _) => FitJournalStatus();
            statusLabel.SizeChanged += (_, _) => ScheduleJournalStatusLayout();
            statusLabel.FontChanged += (_, _) => FitJournalStatus();
            totalsLabel.TextChanged += (_, _) => FitJournalStatus();
            totalsLabel.FontChanged += (_, _) => FitJournalStatus();
            FitJournalStatus();
            // A closed window is gone even if its session becomes authorized
            // again. Direct Close transitions go through FormClosing, but parent
            // teardown can reach Disposed directly; tear down both boundaries.
            FormClosed += (_, _) => lookupLoadGeneration++;
            // Subscribed after the veto handler, so it runs second and checks e.Cancel. A close
            // that was refused keeps its lookup and print work alive.
            FormClosing += (_, e) =>
            {
                if (!e.Cancel)
                {
                    lookupLoadGeneration++;
                    CancelJournalLookup();
                    CancelJournalPrint();
                }
            };
            // Disposal can happen without FormClosing (the existing comment above explains why),
            // so it repeats the stop sequence and also releases the recovery store.
            Disposed += (_, _) =>
            {
                lookupLoadGeneration++;
                CancelJournalLookup();
                CancelJournalPrint();
                ReleaseJournalRecovery();
            };
            // Activation and session notifications recheck the captured context; a stale context
            // clears the editor before the user can act on it.
            Activated += (_, _) => { if (journalEditorCurrent != null && !JournalContextCurrent(journalEditorCurrent)) InvalidateJournalContext(); };
            UiSessionSubscription.Attach(this, () => { if (journalEditorCurrent != null && !JournalContextCurrent(journalEditorCurrent)) InvalidateJournalContext(); });
            // The grid's built-in copy is turned off so Ctrl+C goes through
            // SelectedJournalDraftText, which applies the busy and session checks.
            linesGrid.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
            linesGrid.KeyDown += (_, e) =>
            {
                if (e.Control && e.KeyCode == Keys.C)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    var text = SelectedJournalDraftText();
                    if (text != null) Clipboard.SetText(text);
                }
            };
            // Escape goes through Close, so the FormClosing veto still applies during a write.
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        /// <summary>
        /// The working area sets the upper bound and the minimum is capped to fit inside it. For a
        /// 1280x728 working area: minimum 760x600, and the size becomes min(max(1100,760),1280) by
        /// min(max(720,600),728), which is 1100x720. On a 700px-high area the minimum height drops
        /// to 600 and the height clamps to 700.
        /// </summary>
        private void FitToWorkingArea()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // MaximumSize is a hard constraint applied after any requested
            // size. Keep both border directions visible on 768px laptops too,
            // where a 1280x700 workspace leaves no room for a 600px minimum.
            MaximumSize = work.Size;
            MinimumSize = new Size(Math.Min(760, work.Width), Math.Min(600, work.Height));
            Size = new Size(Math.Min(Math.Max(Width, MinimumSize.Width), work.Width), Math.Min(Math.Max(Height, MinimumSize.Height), work.Height));
        }
        /// <summary>
        /// Rearranges fields and toolbar buttons for the current width. Below 1120px of client
        /// width the compact arrangement is used; otherwise the desktop one is. The layout key, for
        /// example "1084x681|rtl", makes repeated events with the same size and direction return
        /// early.
        /// </summary>
        internal void ApplyResponsiveLayout()
        {
            if (IsDisposed || Disposing) return;
            // Compare client size and direction so repeated same-size events
            // do not rewrite each field's width/alignment.
            string nextLayoutKey = string.Concat(ClientSize.Width.ToString(CultureInfo.InvariantCulture), "x",
                ClientSize.Height.ToString(CultureInfo.InvariantCulture), "|",
                RightToLeft == RightToLeft.Yes ? "rtl" : "ltr");
            if (string.Equals(journalLayoutKey, nextLayoutKey, StringComparison.Ordinal)) return;
            journalLayoutKey = nextLayoutKey;
            var primary = Controls.Find("journalPrimaryActions", true).OfType<FlowLayoutPanel>().FirstOrDefault();
            var secondary = Controls.Find("journalSecondaryActions", true).OfType<FlowLayoutPanel>().FirstOrDefault();
            var header = Controls.Find("journalHeaderFields", true).OfType<TableLayoutPanel>().FirstOrDefault();
            var lineFields = Controls.Find("journalLineFields", true).OfType<TableLayoutPanel>().FirstOrDefault();
            // Returns quietly before InitializeComponent has created the named panels. The key is
            // already stored at this point, so a later call with the same size also returns early.
            if (primary == null || secondary == null || header == null || lineFields == null) return;
            bool compact = ClientSize.Width < 1120;
            // Layout is suspended on all four panels so the many cell and width changes cause a
            // single re-layout when they resume.
            primary.SuspendLayout(); secondary.SuspendLayout(); header.SuspendLayout(); lineFields.SuspendLayout();
            var addLine = lineFields.Controls.Find("postJournalLine", true).OfType<AntdUI.Button>().FirstOrDefault();
            if (compact) ConfigureCompactJournalFields(header, lineFields, addLine);
            else ConfigureDesktopJournalFields(header, lineFields, addLine);
            primary!.Width = compact ? 330 : 430;
            foreach (var button in primary.Controls.OfType<AntdUI.Button>())
            {
                // Buttons are matched by their accessible name, which CreateToolbarButton sets
                // from the name or label passed in BuildJournalToolbar; renaming those strings
                // breaks this sizing.
                if (button.AccessibleName == "إنشاء قيد جديد") button.Width = compact ? 84 : 116;
                else if (button.AccessibleName == "حفظ القيد") button.Width = compact ? 88 : 120;
                else if (button.AccessibleName == "حفظ القيد وطباعته") button.Width = compact ? 120 : 150;
            }
            foreach (var button in secondary.Controls.OfType<AntdUI.Button>())
            {
                string accessible = button.AccessibleName ?? string.Empty;
                // Compact mode hides the first-line, last-line and second New buttons; every other
                // secondary button stays visible.
                button.Visible = !compact || (accessible != "السطر الأول" && accessible != "السطر الأخير" && accessible != "بدء قيد جديد");
                // Keep RTL and LTR layouts within the focused editor's compact secondary bar.
                if (compact)
                {
                    if (accessible == "خروج") button.Width = 78;
                    else if (accessible == "حذف السطر") button.Width = 96;
                    else if (accessible == "بحث") button.Width = 72;
                    else if (accessible == "السطر السابق" || accessible == "السطر التالي") button.Width = 44;
                }
            }
            header.ResumeLayout(true); lineFields.ResumeLayout(true);
            primary.ResumeLayout(true); secondary.ResumeLayout(true);
            ApplyJournalToolbarTheme();
            // The account selector's frame is restyled after each layout change so its border
            // follows the current direction.
            if (account.Parent is AntdUI.Panel accountSelect) DesktopComponents.StyleNativeSelectFrame(accountSelect, account, RightToLeft == RightToLeft.No);
            ApplyJournalGridPresentation();
            FitJournalStatus();
            FitJournalEditorViewport();
        }
        /// <summary>
        /// Sets the scrolling editor height to the smaller of its content height and the space left
        /// after the title bar, toolbar, footer and a 128px reserve for the grid, but never below
        /// 80px. AutoScrollMinSize keeps the rest scrollable. Example, compact mode at client
        /// height 681: content is 172+302=474, available is 681-80-72-28-128=373, so the viewport
        /// is 373px high and scrolls.
        /// </summary>
        private void FitJournalEditorViewport()
        {
            if (journalViewportSizing || IsDisposed || journalEditorViewport.Parent == null) return;
            var header = Controls.Find("journalHeaderFields", true).OfType<TableLayoutPanel>().FirstOrDefault();
            var lineFields = Controls.Find("journalLineFields", true).OfType<TableLayoutPanel>().FirstOrDefault();
            var titleBar = Controls.Find("journalTitleBar", true).FirstOrDefault();
            var toolbar = Controls.Find("journalToolbar", true).FirstOrDefault();
            var footerInfo = Controls.Find("journalFooterInfo", true).FirstOrDefault();
            if (header == null || lineFields == null || titleBar == null || toolbar == null || footerInfo == null) return;
            journalViewportSizing = true;
            try
            {
                // Uses the heights ConfigureJournalGrid set: 130+172 on desktop and 172+302 in
                // compact mode.
                int contentHeight = header.Height + lineFields.Height;
                int availableHeight = ClientSize.Height - titleBar.Height - toolbar.Height - footerInfo.Height - 128;
                journalEditorViewport.AutoScrollMinSize = new Size(0, contentHeight);
                journalEditorViewport.Height = Math.Min(contentHeight, Math.Max(80, availableHeight));
            }
            finally { journalViewportSizing = false; }
        }
        /// <summary>
        /// Compact arrangement: a 3x2 header grid and a 4x4 line grid, where the last 52px row
        /// holds the add button across all four columns. The number of Parent steps for each
        /// control matches how deeply CreateFieldBox and its native frames wrap it, so each call
        /// moves the box that actually sits in the table.
        /// </summary>
        private void ConfigureCompactJournalFields(TableLayoutPanel header, TableLayoutPanel lineFields, AntdUI.Button? addLine)
        {
            ConfigureJournalGrid(header, 3, 2, 172, 78, 0);
            ConfigureJournalGrid(lineFields, 4, 4, 302, 78, 10);
            lineFields.RowStyles[3].Height = 52F;
            Place(header, branch.Parent!.Parent!.Parent, 0, 0);
            Place(header, entryNo.Parent!.Parent, 1, 0);
            Place(header, entryDate.Parent, 2, 0);
            Place(header, entryStatus.Parent!.Parent, 0, 1);
            Place(header, repeatDescription, 1, 1);
            Place(header, headerDescription.Parent!.Parent, 2, 1);
            Place(lineFields, account.Parent!.Parent, 0, 0, 2);
            Place(lineFields, referenceNo.Parent, 2, 0);
            Place(lineFields, costCenter.Parent!.Parent!.Parent, 3, 0);
            Place(lineFields, debit.Parent, 0, 1);
            Place(lineFields, credit.Parent, 1, 1);
            Place(lineFields, exchangeRate.Parent, 2, 1);
            Place(lineFields, currency.Parent, 3, 1);
            Place(lineFields, localValue.Parent, 0, 2);
            Place(lineFields, lineDate.Parent, 1, 2);
            Place(lineFields, lineDescription.Parent!.Parent, 2, 2, 2);
            if (addLine != null) Place(lineFields, addLine, 0, 3, 4);
        }
        /// <summary>
        /// Desktop arrangement, the same 6x2 grid that InitializeComponent builds; the header's
        /// second row is shortened to 36px because it holds only the checkbox.
        /// </summary>
        private void ConfigureDesktopJournalFields(TableLayoutPanel header, TableLayoutPanel lineFields, AntdUI.Button? addLine)
        {
            ConfigureJournalGrid(header, 6, 2, 130, 78, 14);
            header.RowStyles[1].Height = 36F;
            ConfigureJournalGrid(lineFields, 6, 2, 172, 78, 14);
            Place(header, branch.Parent!.Parent!.Parent, 0, 0);
            Place(header, entryNo.Parent!.Parent, 1, 0);
            Place(header, entryDate.Parent, 2, 0);
            Place(header, entryStatus.Parent!.Parent, 3, 0);
            Place(header, headerDescription.Parent!.Parent, 4, 0, 2);
            Place(header, repeatDescription, 0, 1);
            Place(lineFields, referenceNo.Parent, 5, 0);
            Place(lineFields, costCenter.Parent!.Parent!.Parent, 4, 0);
            Place(lineFields, credit.Parent, 3, 0);
            Place(lineFields, debit.Parent, 2, 0);
            Place(lineFields, account.Parent!.Parent, 0, 0, 2);
            Place(lineFields, addLine, 5, 1);
            Place(lineFields, lineDate.Parent, 4, 1);
            Place(lineFields, localValue.Parent, 3, 1);
            Place(lineFields, exchangeRate.Parent, 2, 1);
            Place(lineFields, currency.Parent, 1, 1);
            Place(lineFields, lineDescription.Parent!.Parent, 0, 1);
        }
        /// <summary>
        /// Rebuilds all column and row styles: equal percentage columns (6 columns give 16.67%
        /// each) and fixed-height rows.
        /// </summary>
        private static void ConfigureJournalGrid(TableLayoutPanel panel, int columns, int rows, int height, int rowHeight, int horizontalPadding)
        {
            panel.ColumnCount = columns; panel.RowCount = rows; panel.Height = height;
            panel.Padding = new Padding(horizontalPadding, 8, horizontalPadding, 8);
            panel.ColumnStyles.Clear(); panel.RowStyles.Clear();
            for (int i = 0; i < columns; i++) panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
            for (int i = 0; i < rows; i++) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
        }
        /// <summary>
        /// Always sets the span, defaulting to 1, so a control moved out of a wide cell does not
        /// keep its old span. A missing control, such as an add button that was not found, is
        /// skipped.
        /// </summary>
        private static void Place(TableLayoutPanel panel, Control? control, int column, int row, int columnSpan = 1)
        {
            if (control == null) return;
            panel.SetCellPosition(control, new TableLayoutPanelCellPosition(column, row));
            panel.SetColumnSpan(control, columnSpan);
        }
        /// <summary>
        /// Fills two balanced sample lines of 1250.50 in the column order of the line table, and
        /// marks options ready with a captured context so preview interactions pass
        /// EnsureJournalEditor.
        /// </summary>
        private void PopulatePreviewData()
        {
            account.Items.Add("1000 - الصندوق"); account.Items.Add("2000 - الموردون"); account.SelectedIndex = 0;
            currency.Items.Add("RS"); currency.Items.Add("USD"); currency.SelectedIndex = 0;
            lines.Rows.Add("1000", "الصندوق", 1250.50m, 0m, 1250.50m, 0m, "RS", 1m, "بدون", DBNull.Value, "REF-01", DateTime.Today.ToString("yyyy/MM/dd"), "إيداع نقدي توضيحي", "حذف");
            lines.Rows.Add("2000", "الموردون", 0m, 1250.50m, 0m, 1250.50m, "RS", 1m, "بدون", DBNull.Value, "REF-01", DateTime.Today.ToString("yyyy/MM/dd"), "إيداع نقدي توضيحي", "حذف");
            UpdateTotals();
            statusLabel.Text = JournalText("بيانات توضيحية للعرض فقط.");
            journalOptionsReady = true; journalEditorCurrent = CaptureJournalEditorContext();
        }

        /// <summary>
        /// The amount and rate columns are typed decimal so totals and conversions read numbers;
        /// CostCenterId is an int that holds DBNull when no cost center is chosen and is hidden in
        /// the grid. The Action column carries the text shown for deletion, and double-clicking it
        /// removes the row.
        /// </summary>
        private void InitializeLineTable()
        {
            lines.Columns.Add("رقم الحساب");
            lines.Columns.Add("الحساب");
            lines.Columns.Add("مدين", typeof(decimal));
            lines.Columns.Add("دائن", typeof(decimal));
            lines.Columns.Add("مدين محلي", typeof(decimal));
            lines.Columns.Add("دائن محلي", typeof(decimal));
            lines.Columns.Add("العملة");
            lines.Columns.Add("سعر التحويل", typeof(decimal));
            lines.Columns.Add("مركز التكلفة");
            lines.Columns.Add("CostCenterId", typeof(int));
            lines.Columns.Add("رقم المرجع");
            lines.Columns.Add("التاريخ");
            lines.Columns.Add("البيان");
            lines.Columns.Add("Action");
        }

        /// <summary>
        /// The primary panel, docked right, holds new, save and save-and-print; the remaining width
        /// holds exit, delete, search and navigation. Accessible names given here are the keys
        /// ApplyResponsiveLayout uses to resize or hide buttons.
        /// </summary>
        private Control BuildJournalToolbar()
        {
            var bar = new Panel { Name = "journalToolbar", Dock = DockStyle.Bottom, Height = 72, Tag = "UiSurface", BackColor = UiTheme.Surface };
            var right = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 430, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6, 10, 8, 8), BackColor = Color.Transparent };
            right.Name = "journalPrimaryActions";
            right.Controls.Add(CreateToolbarButton("جديد", AppIcon.Add, NewEntry, 116, UiTheme.Primary, "إنشاء قيد جديد"));
            right.Controls.Add(CreateToolbarButton("حفظ", AppIcon.Save, async () => await SaveEntryAsync(false), 120, UiTheme.Primary, "حفظ القيد"));
            right.Controls.Add(CreateToolbarButton("حفظ وطباعة", AppIcon.Print, async () => await SaveEntryAsync(true), 150, UiTheme.Secondary, "حفظ القيد وطباعته"));
            var left = new FlowLayoutPanel { Name = "journalSecondaryActions", Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(8, 10, 6, 8), BackColor = Color.Transparent };
            left.Controls.Add(CreateToolbarButton("خروج", AppIcon.Close, Close, 104, UiTheme.Danger));
            left.Controls.Add(CreateToolbarButton("حذف السطر", AppIcon.Delete, RemoveSelectedLine, 96, UiTheme.Primary));
            left.Controls.Add(CreateToolbarButton("بحث", AppIcon.Search, () => linesGrid.Focus(), 88, UiTheme.Primary));
            left.Controls.Add(CreateToolbarButton(string.Empty, AppIcon.Back, () => MoveSelection(true, true), 44, UiTheme.PrimaryDark, "السطر الأول"));
            left.Controls.Add(CreateToolbarButton(string.Empty, AppIcon.Back, () => MoveSelection(false, true), 44, UiTheme.PrimaryDark, "السطر السابق"));
            left.Controls.Add(CreateToolbarButton(string.Empty, AppIcon.Forward, () => MoveSelection(false, false), 44, UiTheme.PrimaryDark, "السطر التالي"));
            left.Controls.Add(CreateToolbarButton(string.Empty, AppIcon.Forward, () => MoveSelection(true, false), 44, UiTheme.PrimaryDark, "السطر الأخير"));
            left.Controls.Add(CreateToolbarButton("جديد", AppIcon.Refresh, NewEntry, 72, UiTheme.PrimaryDark, "بدء قيد جديد"));
            bar.Controls.Add(left);
            bar.Controls.Add(right);
            return bar;
        }

        /// <summary>
        /// Reapplies surface colours and the outlined button style after theme or layout changes;
        /// it does nothing until the toolbar exists.
        /// </summary>
        private void ApplyJournalToolbarTheme()
        {
            var bar = Controls.Find("journalToolbar", true).OfType<Panel>().FirstOrDefault();
            if (bar == null) return;
            bar.BackColor = UiTheme.Surface;
            foreach (var container in bar.Controls.OfType<FlowLayoutPanel>())
            {
                container.BackColor = UiTheme.Surface;
                foreach (var button in container.Controls.OfType<AntdUI.Button>())
                    DesktopComponents.StyleOutlinedFooterAction(button);
            }
        }

        /// <summary>
        /// The accessible name falls back to the visible text, which matters for the icon-only
        /// navigation buttons that pass empty text. Async save lambdas passed as Action run
        /// fire-and-forget from the click handler.
        /// </summary>
        private AntdUI.Button CreateToolbarButton(string text, AppIcon icon, Action action, int width, Color backColor, string? accessibleName = null)
        {
            string label = string.IsNullOrWhiteSpace(accessibleName) ? text : accessibleName;
            var button = DesktopComponents.Action("journalAction" + ++journalActionId, text, icon, backColor == UiTheme.Primary);
            button.Width = width; button.Height = 46; button.Margin = new Padding(3); button.Font = AppFonts.Create(9.5F, FontStyle.Bold);
            button.UseMnemonic = false; button.AccessibleName = label; button.AccessibleDescription = "إجراء القيد اليومي";
            AntdThemeAdapter.Apply(button);
            button.Click += (_, _) => action();
            return button;
        }

        /// <summary>
        /// Loads accounts, currencies and cost centers, from an injected reader or the lookup
        /// service. A first load (not retained) resets the draft and records the system currency. A
        /// reload over already-loaded options (retained) tries to keep the previous selections and
        /// never discards the draft. Returns true only when the options are applied and, for the
        /// default reader, recovery is open.
        /// </summary>
        internal async Task<bool> LoadInitialLookupsAsync(Func<CancellationToken, Task<JournalEntryLookupSnapshot>>? read = null)
        {
            // A stale context is cleared before loading, so a reload after a session change starts
            // from an empty editor.
            if (journalEditorCurrent != null && !JournalContextCurrent(journalEditorCurrent)) InvalidateJournalContext();
            CancelJournalLookup();
            // This load's generation; any later load, invalidation, close or dispose increments
            // the counter and makes this one discard its result.
            int generation = ++lookupLoadGeneration;
            using var cancellation = new CancellationTokenSource();
            journalLookupCancellation = cancellation;
            Func<bool>? current = null;
            // A failed refresh can retain its own disabled controls while the
            // previous same-session load is still running. Do not let that
            // older async generation immediately re-enable fresh controls.
            bool retained = journalOptionsReady;
            // Previous selections are captured before the await; a retained reload restores them
            // by matching the text against the new item lists.
            string oldAccount = account.Text, oldCurrency = currency.Text, oldCenter = costCenter.Text;
            account.Enabled = currency.Enabled = false;
            SetJournalStatus("جار تحميل الحسابات والعملات...");
            try
            {
                current = CaptureJournalEditorContext();
                // If the context is already stale at capture, the editor is cleared without
                // reading anything.
                if (!JournalContextCurrent(current)) { InvalidateJournalContext(); return false; }
                var options = await (read != null ? read(cancellation.Token) : JournalEntryLookupService.LoadAsync(cancellation.Token));
                // The close-time sequence stop, not Disposing, is the lifetime
                // boundary for even a non-cancellable injected callback.
                if (IsDisposed || generation != lookupLoadGeneration || cancellation.IsCancellationRequested) return false;
                if (!JournalContextCurrent(current)) { InvalidateJournalContext(); return false; }
                if (options == null)
                    throw new InvalidOperationException("لم ترجع خيارات القيد بيانات صالحة.");
                // Never preselect or replay a stale drop-down row under a fresh generation.
                account.Items.Clear();
                foreach (string item in options.Accounts) account.Items.Add(item);
                // Retained: the old account if it is still listed, otherwise -1 and empty text.
                // Fresh: the first account, or none if the list is empty. For example, an old
                // "1000 - X" missing from the new list gives index -1.
                account.SelectedIndex = retained ? account.Items.IndexOf(oldAccount) : account.Items.Count > 0 ? 0 : -1;
                if (account.SelectedIndex < 0) account.Text = string.Empty;
                // Selection is cleared before the items, and duplicate currency codes are added
                // only once.
                currency.SelectedIndex = -1; currency.Items.Clear();
                foreach (string item in options.Currencies)
                    if (!currency.Items.Contains(item)) currency.Items.Add(item);
                // The system currency must be one of the listed currencies; otherwise the load
                // fails with the configuration exception handled below.
                if (string.IsNullOrWhiteSpace(options.SystemCurrencyCode) ||
                    !currency.Items.Contains(options.SystemCurrencyCode))
                    throw new CurrencySnapshotUnavailableException();
                currency.SelectedIndex = retained ? currency.Items.IndexOf(oldCurrency)
                    : currency.Items.IndexOf(options.SystemCurrencyCode!);
                // A newly activated editor must not initialize its hidden state
                // with an arbitrary currency. Do not invent RS as a fallback;
                // that could persist a false legal valuation if no active system
                // currency is available. Retained controls are the sole exception,
                // so a refresh failure keeps the active editor's existing state.
                if (!retained && currency.SelectedIndex < 0)
                    throw new CurrencySnapshotUnavailableException();
                if (currency.SelectedIndex < 0) currency.Text = string.Empty;
                // "بدون" (none) is always inserted at index 0, so a fresh load selects no cost
                // center and SelectedCostCenterId returns null for it.
                costCenter.SelectedIndex = -1; costCenter.Items.Clear(); costCenter.Items.Add("بدون");
                foreach (string item in options.CostCenters) costCenter.Items.Add(item);
                costCenter.SelectedIndex = retained ? costCenter.Items.IndexOf(oldCenter) : 0;
                if (costCenter.SelectedIndex < 0) costCenter.Text = string.Empty;
                // Reloading retained options is not a new contract: never discard
                // a dirty editor solely because a field could not be resynchronized.
                if (!retained)
                {
                    // Stored trimmed and upper-case; this is the currency that later requests
                    // record as their expected system currency.
                    journalSystemCurrencyCode = options.SystemCurrencyCode.Trim().ToUpperInvariant();
                    ResetJournalDraft();
                }
                journalOptionsReady = true;
                journalEditorCurrent = current;
                account.Enabled = currency.Enabled = journalEditorViewport.Enabled = linesGrid.Enabled = true;
                SetJournalStatus("تم تحميل خيارات القيد.");
                // Recovery is opened only for real service reads. An injected reader skips it, and
                // if opening fails the editor stays enabled but this call returns false.
                if (!previewMode && read == null && !InitializeJournalRecovery()) return false;
                ApplyJournalRecoveryLock();
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex)
            {
                // A failure from a superseded load, or after disposal, is ignored so it cannot
                // overwrite the newer state.
                if (IsDisposed || generation != lookupLoadGeneration) return false;
                if (ex is CurrencySnapshotUnavailableException)
                {
                    // A missing system-currency snapshot is an authenticated
                    // configuration boundary, not a transient lookup outage.
                    // Clear and disable the shared controls so an old successful
                    // session cannot be selected, edited, or saved behind this
                    // failure screen.
                    InvalidateJournalContext();
                    SetJournalStatus(ex.Message);
                }
                else if (!JournalContextCurrent(current)) InvalidateJournalContext();
                else
                {
                    // After a failed reload the selectors stay enabled only if they held options
                    // before; the support code from the diagnostics log is appended to the
                    // accessible description.
                    account.Enabled = currency.Enabled = retained;
                    SetJournalStatus("تعذر تحميل خيارات القيد. اختر جديد لإعادة المحاولة؛ لا تستخدم خيارات جلسة سابقة.");
                    if (!previewMode) statusLabel.AccessibleDescription += " رمز الدعم: " + AppDiagnostics.Log("JournalEditorLookups", ex);
                }
                return false;
            }
            finally { if (ReferenceEquals(journalLookupCancellation, cancellation)) journalLookupCancellation = null; }
        }

        /// <summary>
        /// When the editor is invalid, New reloads the lookups instead of resetting. An accepted id
        /// whose local cleanup failed gets another cleanup attempt first. An unconfirmed pending
        /// request still blocks the reset, and HasPendingJournal reports why.
        /// </summary>
        private void NewEntry()
        {
            if (journalWriteBusy) return;
            if (!EnsureJournalEditor()) { ReloadJournalEditor(); return; }
            // Explicit New is the corrected-start transition for a recovered
            // rejection. Only an accepted cleanup failure remains blocked.
            if (journalRecovery?.AcceptedId > 0) journalRecovery.RetryAcceptedCleanup();
            if (HasPendingJournal()) return;
            ResetJournalDraft();
            ApplyJournalRecoveryLock();
        }

        /// <summary>
        /// Clears the line table and the per-line inputs and resets the date, rate and line date.
        /// Account, currency and cost-center selections are left as they are. It does nothing while
        /// an unconfirmed pending request exists, so a recoverable request is never overwritten.
        /// </summary>
        private void ResetJournalDraft()
        {
            if (HasPendingJournal()) return;
            lines.Rows.Clear();
            entryNo.Text = GetNextJournalEntryNumberText();
            entryDate.Value = DateTime.Today;
            attachmentNo.Clear();
            headerDescription.Clear(); referenceNo.Clear(); debit.Clear(); credit.Clear(); lineDescription.Clear();
            exchangeRate.Text = "1"; lineDate.Text = DateTime.Today.ToString("yyyy/MM/dd");
            UpdateTotals(); statusLabel.Text = journalRecovery?.CanCorrectRejected == true
                ? "تم مسح الحقول لتصحيح الطلب المرفوض؛ سيُحفظ التصحيح بالمعرّف نفسه."
                : "تم تجهيز قيد جديد.";
            journalDraftAccepted = false;
        }

        /// <summary>
        /// Always returns placeholder text; the real number is the id the write returns.
        /// </summary>
        private string GetNextJournalEntryNumberText()
        {
            return "تلقائي عند الحفظ";
        }

        /// <summary>
        /// Validates one line and appends it to the table. The entry must be exactly one positive
        /// side: debit 100 with credit empty passes; both empty, or debit 50 with credit 50, shows
        /// a message. The rate must parse as a positive value. The description falls back to the
        /// header description, and amounts are converted to local values before the row is added.
        /// </summary>
        private void AddLine()
        {
            if (journalWriteBusy || !EnsureJournalEditor() || HasPendingJournal()) return;
            if (!TryParseJournalAmount(debit, "المدين", out decimal debitValue) || !TryParseJournalAmount(credit, "الدائن", out decimal creditValue))
                return;
            // A valid row needs one positive journal side.
            if (debitValue <= 0 && creditValue <= 0 || debitValue > 0 && creditValue > 0)
            { AppNotifications.Show(JournalText("أدخل مبلغًا في المدين أو الدائن فقط."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string accountCode = SelectedAccount(account);
            if (string.IsNullOrWhiteSpace(accountCode)) { AppNotifications.Show(JournalText("اختر الحساب."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!decimal.TryParse(exchangeRate.Text.Trim(), out decimal rate) || rate <= 0)
            {
                AppNotifications.Show(JournalText("أدخل سعر تحويل موجبًا وصحيحًا."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                exchangeRate.Focus();
                return;
            }
            // Converts both sides and checks the whole draft including the new line; on failure
            // the status line shows the reason and no row is added.
            if (!TryCalculateJournalLine(debitValue, creditValue, rate, out decimal debitLocal, out decimal creditLocal)) return;
            string description = string.IsNullOrWhiteSpace(lineDescription.Text) ? headerDescription.Text : lineDescription.Text;
            int? costCenterId = SelectedCostCenterId();
            // Values follow the column order of InitializeLineTable; a missing cost center is
            // stored as DBNull so the row reads as null when the request is built.
            lines.Rows.Add(accountCode, account.Text, debitValue, creditValue,
                debitLocal, creditLocal, currency.Text, rate,
                costCenter.Text, costCenterId.HasValue ? (object)costCenterId.Value : DBNull.Value, referenceNo.Text, lineDate.Text, description, "حذف");
            // Debit and credit are cleared after every added line; the line description is cleared
            // only when repeat is unchecked.
            if (!repeatDescription.Checked) lineDescription.Clear();
            debit.Clear(); credit.Clear(); localValue.Text = "0"; UpdateTotals();
        }


        /// <summary>
        /// An empty field is a valid zero. Text that does not parse (current culture) or is
        /// negative shows a message with the field name, moves focus there, and returns false.
        /// </summary>
        private bool TryParseJournalAmount(Control field, string fieldName, out decimal value)
        {
            string text = (field.Text ?? string.Empty).Trim();
            if (text.Length == 0) { value = 0m; return true; }
            if (!decimal.TryParse(text, out value) || value < 0)
            {
                AppNotifications.Show(JournalFormat("أدخل قيمة موجبة وصحيحة في حقل {0}.", JournalText(fieldName)), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                field.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks, in order: not busy, a valid editor, no accepted draft, not preview, and posting
        /// permission. With no pending request, or a rejected one being corrected, it builds a
        /// request from the table's local amounts; otherwise it re-sends the existing pending
        /// request unchanged, ignoring the current draft. Any error while preparing is shown and
        /// returns 0 before a write starts.
        /// </summary>
        private async Task<int> SaveEntryAsync(bool printAfterSave)
        {
            if (journalWriteBusy || !EnsureJournalEditor()) return 0;
            if (journalDraftAccepted)
            {
                SetJournalStatus("القيد رقم " + acceptedJournalId.ToString(CultureInfo.InvariantCulture) + " معتمد؛ اختر جديد بدل إعادة حفظه.");
                return 0;
            }
            if (previewMode) { SetJournalStatus("المعاينة للعرض فقط؛ لا يمكن حفظ قيد تجريبي."); return 0; }
            if (!PermissionService.EnsureAllowed(AppOperation.PostAccountingEntry, this)) return 0;
            Func<Task<int>> operation;
            try
            {
                // Recovery must be open before anything is prepared, because the pending store
                // decides whether this is a new request, a correction or a retry.
                if (!InitializeJournalRecovery()) return 0;
                if (journalRecovery!.Pending == null || journalRecovery.CanCorrectRejected)
                {
                    if (!TryGetJournalDate(out DateTime documentDate)) return 0;
                    // A draft needs at least two lines; balance is not checked here and is left to
                    // the preparation and posting layers.
                    if (lines.Rows.Count < 2)
                    { AppNotifications.Show(this, "أضف سطرين على الأقل للقيد.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return 0; }
                    var prepared = new List<JournalLineValues>();
                    foreach (DataRow row in lines.Rows)
                        prepared.Add(new JournalLineValues(
                            Convert.ToString(row["رقم الحساب"])!,
                            Convert.ToDecimal(row["مدين محلي"]),
                            Convert.ToDecimal(row["دائن محلي"]),
                            Convert.ToString(row["البيان"]),
                            row.IsNull("CostCenterId") ? null : (int?)Convert.ToInt32(row["CostCenterId"])));
                    if (journalRecovery.CanCorrectRejected)
                    {
                        // A correction keeps the rejected request's source identity.
                        var baseline = journalRecovery.Pending!.Request;
                        var replacement = new JournalPostRequest(documentDate, entrySourceType, baseline.SourceId,
                            headerDescription.Text, prepared, journalSystemCurrencyCode);
                        journalRecovery.CorrectRejected(JournalPendingRequest.Restore(replacement));
                    }
                    else journalRecovery.Prepare(JournalPendingRequest.Create(documentDate, entrySourceType,
                        headerDescription.Text, prepared, journalSystemCurrencyCode));
                }
                // Locks the editor as soon as a pending request exists, then captures the recovery
                // instance so the write uses the same instance even if the field changes later.
                ApplyJournalRecoveryLock();
                var recovery = journalRecovery;
                operation = () => ExecuteJournalRecoveryAsync(recovery);
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationIssue(this, "التحقق من القيد", ex);
                return 0;
            }
            return await RunJournalWriteAsync(operation, printAfterSave);
        }

        /// <summary>
        /// Defers the status re-fit with BeginInvoke until Windows has finished resizing the
        /// footer. The pending flag merges repeated size events into a single queued call. Nothing
        /// is queued before the window handle exists.
        /// </summary>
        private void ScheduleJournalStatusLayout()
        {
            if (journalStatusLayoutPending || IsDisposed || !IsHandleCreated) return;
            journalStatusLayoutPending = true;
            BeginInvoke(new Action(() =>
            {
                journalStatusLayoutPending = false;
                if (IsDisposed || statusLabel.Parent == null) return;
                FitJournalStatus();
                statusLabel.Parent.PerformLayout();
            }));
        }

        /// <summary>
        /// Decides whether the totals sit beside the status message or take their own row, then
        /// sizes the footer to fit the wrapped text. Example: width 1300 and totals text 600px wide
        /// give total=616; since 616 is not more than 1300-240, they sit side by side and the
        /// status text gets 684px. Any width below 1120 stacks them. Each row is at least 28px
        /// high.
        /// </summary>
        private void FitJournalStatus()
        {
            if (journalStatusSizing || IsDisposed || statusLabel.Parent == null || statusLabel.Parent.ClientSize.Width <= 0) return;
            journalStatusSizing = true;
            try
            {
                const TextFormatFlags normal = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
                int width = statusLabel.Parent.ClientSize.Width;
                // These labels represent Arabic text. Windows RTL reading also
                // mirrors the two sides; applying Right/Left directly makes the
                // message hug the opposite edge and then get cut off.
                bool leftToRight = RightToLeft == RightToLeft.No;
                statusLabel.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                totalsLabel.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                int total = TextRenderer.MeasureText(totalsLabel.Text, totalsLabel.Font, Size.Empty, TextFormatFlags.NoPrefix).Width + 16;
                // If the totals do not fit beside the message, let them own one
                // row instead of projecting either label outside the workspace.
                bool stacked = width < 1120 || total > width - 240;
                totalsLabel.Dock = stacked ? DockStyle.Top : leftToRight ? DockStyle.Left : DockStyle.Right;
                totalsLabel.Width = stacked ? width : total;
                int totalsTextWidth = Math.Max(1, (stacked ? width : total) - totalsLabel.Padding.Horizontal);
                int totalsHeight = TextRenderer.MeasureText(totalsLabel.Text, totalsLabel.Font, new Size(totalsTextWidth, int.MaxValue), normal).Height + 8;
                int statusTextWidth = Math.Max(1, (stacked ? width : (width - total)) - statusLabel.Padding.Horizontal);
                int statusHeight = TextRenderer.MeasureText(statusLabel.Text, statusLabel.Font, new Size(statusTextWidth, int.MaxValue), normal).Height + 8;
                totalsLabel.Height = Math.Max(28, totalsHeight);
                statusLabel.Parent.Height = stacked ? totalsLabel.Height + Math.Max(28, statusHeight) : Math.Max(28, Math.Max(totalsHeight, statusHeight));
            }
            finally { journalStatusSizing = false; }
        }
        private void ApplyJournalGridPresentation()
        {
            if (linesGrid.Columns.Contains("CostCenterId")) linesGrid.Columns["CostCenterId"]!.Visible = false;
            if (linesGrid.Columns.Contains("Action")) linesGrid.Columns["Action"]!.HeaderText = UiDirection.IsLeftToRight ? "Action" : "الإجراء";
        }
        /// <summary>
        /// Sets the visible text and the accessible description together, which also replaces any
        /// support code appended earlier. It does nothing during or after disposal.
        /// </summary>
        private void SetJournalStatus(string message)
        {
            if (!IsDisposed && !Disposing)
            {
                statusLabel.Text = message;
                statusLabel.AccessibleDescription = message;
            }
        }

        /// <summary>
        /// Runs a write with the form disabled and handles every outcome. The optional delegates
        /// replace the document read, the editor reset and the printing for custom callers. Returns
        /// the accepted id, or 0 when nothing was accepted. Once an id exists it is always
        /// returned, even if later steps fail, so callers never retry an accepted post.
        /// </summary>
        internal async Task<int> RunJournalWriteAsync(Func<Task<int>> write, bool printAfterSave, Func<int, Task<JournalDocumentSnapshot>>? read = null, Action? clearEditor = null, Action<JournalDocumentSnapshot>? print = null, Func<int, CancellationToken, Task<JournalDocumentSnapshot>>? cancellableRead = null)
        {
            if (write == null) throw new ArgumentNullException(nameof(write));
            if (journalWriteBusy || journalDraftAccepted || !EnsureJournalEditor()) return 0;
            var writeContext = journalEditorCurrent;
            CancelJournalLookup();
            CancellationTokenSource? printCancellation = null;
            // Records the Enabled state of each top-level control except the title bar and the
            // footer, so the finally block can restore exactly the previous states.
            var states = Controls.Cast<Control>()
                .Where(control => control.Name != "journalTitleBar" && control.Name != "journalFooterInfo" && control != statusLabel)
                .ToDictionary(control => control, control => control.Enabled);
            journalWriteBusy = true;
            try
            {
                foreach (var control in states.Keys)
                {
                    // An owner can close this form before the first statement
                    // runs; a disabled, disposed control wrapper is not writable.
                    if (IsDisposed || Disposing) return 0;
                    control.Enabled = false;
                }
                SetJournalStatus("جار حفظ القيد؛ انتظر اكتمال العملية.");
                if (IsDisposed || Disposing) return 0;
                // The context is checked again after the status update and before any data is
                // sent.
                if (!JournalContextCurrent(writeContext)) { InvalidateJournalContext(); return 0; }
                int id;
                try
                {
                    id = await write();
                    if (id <= 0) throw new InvalidOperationException("لم ترجع عملية الحفظ رقم قيد صالحًا.");
                }
                catch (Exception ex)
                {
                    if (!JournalContextCurrent(writeContext))
                    { InvalidateJournalContext(); return 0; }
                    // When recovery holds the request, the message tells the user to correct it
                    // (after a confirmed rejection) or to save again (uncertain outcome); no
                    // generic error dialog is shown.
                    if (journalRecovery != null && (journalRecovery.CanCorrectRejected || journalRecovery.Pending != null))
                    {
                        SetJournalStatus(journalRecovery.CanCorrectRejected
                            ? "رفضت المحاولة وأُكد التراجع. صحح المسودة ثم احفظ بالمعرّف نفسه؛ لا تنشئ قيدًا بديلًا للطلب."
                            : "لم يتأكد اعتماد القيد. احتُفظ بالطلب دون تغيير؛ اختر حفظ للتحقق وإعادة الطلب نفسه، أو أغلق لاستعادته لاحقًا.");
                        if (!previewMode) AppDiagnostics.Log("JournalRecoveryStatus", ex);
                    }
                    else if (!previewMode && !IsDisposed && !Disposing) UiTheme.ShowOperationIssue(this, "حفظ القيد", ex, statusLabel);
                    else SetJournalStatus("تعذر حفظ القيد. راجع البيانات ثم أعد المحاولة.");
                    return 0;
                }
                // A session change after acceptance still returns the id, but clears the editor
                // instead of showing success in the new session.
                if (!JournalContextCurrent(writeContext))
                { InvalidateJournalContext(); return id; }
                acceptedJournalId = id;
                journalDraftAccepted = true;
                // A different pre-existing client can accept our idempotency key with
                // different data; never clear the editor or promise that the edited
                // document is what printing will read.
                bool acceptedMatchesContent = journalRecovery == null || journalRecovery.AcceptedContentMatchesRequest;
                string message = acceptedMatchesContent ? ("تم حفظ القيد رقم " + id.ToString(CultureInfo.InvariantCulture) + ".") : ("القيد رقم " + id.ToString(CultureInfo.InvariantCulture) + " معتمد سابقًا ببيانات مختلفة؛ لم تعتمد التعديلات الحالية. راجع القيد المحفوظ، واختر جديد عند الحاجة.");
                if (journalRecovery?.CleanupError != null)
                {
                    message += " تعذر تنظيف سجل الاستعادة المحلي؛ القيد معتمد. اختر جديد لإعادة التنظيف دون إعادة الترحيل.";
                    if (!previewMode) AppDiagnostics.Log("JournalRecoveryCleanup", journalRecovery.CleanupError);
                }
                // The database mutation has committed. If local draft
                // preparation fails, report the accepted number and do not keep
                // the idempotent Save command enabled for a duplicate retry.
                if (IsDisposed || Disposing) return id;
                try
                {
                    if (acceptedMatchesContent)
                    {
                        // For a custom editor, the same callback owns baseline
                        // assignment. Falling back to the generic draft reset
                        // would overwrite with controls the editor just cleared.
                        if (clearEditor != null) clearEditor();
                        else ResetJournalDraft();
                    }
                    // Stays accepted when the stored content differs from the request, or when
                    // local cleanup failed and the pending record remains. Example: normal success
                    // gives a null pending record, ResetJournalDraft clears the flag, and this
                    // line computes false; after a cleanup failure the reset is skipped by
                    // HasPendingJournal and this line computes true.
                    journalDraftAccepted = !acceptedMatchesContent || (journalRecovery?.Pending != null && journalRecovery.AcceptedId > 0);
                }
                catch (Exception ex)
                {
                    message += " تعذر تجهيز قيد جديد؛ لا تعِد الحفظ. اختر جديد للمحاولة.";
                    if (!previewMode) AppDiagnostics.Log("JournalAcceptedEditor", ex);
                }
                if (IsDisposed || Disposing) return id;
                if (printAfterSave)
                {
                    if (!JournalContextCurrent(writeContext))
                    { InvalidateJournalContext(); return id; }
                    try
                    {
                        // The print read gets its own token, stored in journalPrintCancellation so
                        // a close or invalidation can cancel it; journalPrintPending lets the user
                        // close the form during this step.
                        printCancellation = new CancellationTokenSource();
                        journalPrintCancellation = printCancellation;
                        journalPrintPending = true;
                        CancellationToken printToken = printCancellation.Token;
                        // Read precedence: the cancellable injected read, then the default service
                        // when no plain read is given, otherwise the plain read, which receives no
                        // token.
                        JournalDocumentSnapshot snapshot = await (cancellableRead != null ? cancellableRead(id, printToken) : read == null ? JournalDocumentDesktopService.ReadAsync(id, printToken) : read(id));
                        printToken.ThrowIfCancellationRequested();
                        // CancellationToken is advisory for injected reads. Never
                        // display another header under this accepted success.
                        if (snapshot == null || snapshot.Id != id) throw new InvalidOperationException("القيد المقروء لا يطابق القيد المقبول.");
                        // The preview is opened only if the form still exists and the write
                        // context is still current after the read.
                        if (IsDisposed || Disposing) return id;
                        if (!JournalContextCurrent(writeContext)) { InvalidateJournalContext(); return id; }
                        if (print != null) print(snapshot);
                        else if (!previewMode)
                        {
                            bool leftToRight = UiDirection.IsLeftToRight;
                            using var table = JournalDocumentDesktopService.PrintLines(snapshot, leftToRight);
                            // The preview keeps a validity check from CreateJournalPrintContext,
                            // so it stops treating itself as current once this form or its session
                            // changes.
                            DataTablePrintPreview.Show(this, JournalDocumentDesktopService.PrintTitle(snapshot, leftToRight), JournalDocumentDesktopService.PrintSubtitle(snapshot, leftToRight), table, null, leftToRight, isCurrent: CreateJournalPrintContext(writeContext));
                        }
                        message += " انتهت خطوة معاينة الطباعة.";
                    }
                    catch (OperationCanceledException) { message += " أُلغيت قراءة المعاينة؛ القيد محفوظ ولا يحتاج إعادة حفظ."; }
                    catch (Exception ex)
                    {
                        message += " تعذر فتح معاينة القيد المحفوظ؛ لا تعِد الحفظ.";
                        if (!previewMode) AppDiagnostics.Log("JournalAcceptedPrint", ex);
                    }
                }
                if (!JournalContextCurrent(writeContext)) { InvalidateJournalContext(); return id; }
                SetJournalStatus(message);
                return id;
            }
            finally
            {
                // Clears the print state, restores the saved Enabled states (skipping children
                // disposed during a close), then either invalidates or reapplies the recovery
                // lock, which may disable the editor and grid again.
                journalPrintPending = false;
                if (ReferenceEquals(journalPrintCancellation, printCancellation)) journalPrintCancellation = null;
                printCancellation?.Dispose();
                journalWriteBusy = false;
                if (!IsDisposed && !Disposing)
                    foreach (var state in states)
                        // A child may be disposed synchronously when the form is closed during save.
                        if (!state.Key.IsDisposed) state.Key.Enabled = state.Value;
                if (!IsDisposed && !Disposing && !JournalContextCurrent(writeContext))
                    InvalidateJournalContext();
                else ApplyJournalRecoveryLock();
            }
        }
        /// <summary>
        /// On an unreadable date the status line explains the problem and focus moves to the date
        /// picker.
        /// </summary>
        private bool TryGetJournalDate(out DateTime documentDate)
        {
            if (!AntdDateInput.TryRead(entryDate, out documentDate))
            {
                statusLabel.Text = JournalText("اختر تاريخ قيد صحيحًا قبل الحفظ.");
                entryDate.Focus();
                return false;
            }
            return true;
        }

        private void RemoveSelectedLine()
        {
            // Blocked while a write runs, when the editor is invalid, or while an unconfirmed
            // pending request is locked.
            if (journalWriteBusy || !EnsureJournalEditor() || HasPendingJournal()) return;
            // The bound row behind the current grid row is removed, so sorting the grid does not
            // change which table row is deleted.
            if (linesGrid.CurrentRow == null || linesGrid.CurrentRow.Index < 0 || !(linesGrid.CurrentRow.DataBoundItem is DataRowView view)) return;
            lines.Rows.Remove(view.Row);
            UpdateTotals();
        }

        /// <summary>
        /// edge selects the first or last row; otherwise the current row moves by one and is
        /// clamped to the row range. With 5 rows and row 4 current, next stays on 4, and previous
        /// from row 0 stays on 0. No current cell counts as row 0.
        /// </summary>
        private void MoveSelection(bool edge, bool backwards)
        {
            if (journalWriteBusy || !EnsureJournalEditor()) return;
            if (linesGrid.Rows.Count == 0) return;
            int index = linesGrid.CurrentCell == null ? 0 : linesGrid.CurrentCell.RowIndex;
            index = edge ? (backwards ? 0 : linesGrid.Rows.Count - 1) : Math.Max(0, Math.Min(linesGrid.Rows.Count - 1, index + (backwards ? -1 : 1)));
            linesGrid.CurrentCell = linesGrid.Rows[index].Cells[0];
            linesGrid.Rows[index].Selected = true;
        }

        /// <summary>
        /// Converts both sides with the shared rounding, validates them as a line, and then sums
        /// the existing rows plus the new line so an overflow is found before the row is added.
        /// Only amount exceptions are caught and shown; the outputs stay zero when it fails.
        /// </summary>
        internal bool TryCalculateJournalLine(decimal debitValue, decimal creditValue, decimal rate, out decimal debitLocal, out decimal creditLocal)
        {
            debitLocal = creditLocal = 0m;
            try
            {
                decimal localDebit = JournalAmountCalculator.ToLocal(debitValue, rate);
                decimal localCredit = JournalAmountCalculator.ToLocal(creditValue, rate);
                JournalEntryPreparation.ValidateLineAmounts(localDebit, localCredit);
                // Checking the complete draft after adding this one catches
                // overflow before the line is accepted.
                JournalAmountCalculator.Sum(JournalAmountLines().Concat(new[] { new JournalLineValues(null, localDebit, localCredit, null, null) }));
                debitLocal = localDebit;
                creditLocal = localCredit;
                return true;
            }
            catch (JournalAmountException ex)
            {
                SetJournalStatus(ex.Message);
                exchangeRate.Focus();
                return false;
            }
        }

        /// <summary>
        /// Projects rows into line values using the local amount columns; the cost center is left
        /// null because only the sums use this sequence.
        /// </summary>
        private IEnumerable<JournalLineValues> JournalAmountLines()
        {
            return lines.Rows.Cast<DataRow>().Select(row => new JournalLineValues(Convert.ToString(row["رقم الحساب"])!, Convert.ToDecimal(row["مدين محلي"]), Convert.ToDecimal(row["دائن محلي"]), Convert.ToString(row["البيان"]), null));
        }

        /// <summary>
        /// Blank amounts count as zero, but the rate is not defaulted, so an empty rate shows "—".
        /// A valid preview is formatted with up to two decimals, for example 12.5 shows as "12.5".
        /// Calculator errors show "—" with the reason in the accessible description.
        /// </summary>
        private void UpdateLocalValue()
        {
            string debitText = (debit.Text ?? string.Empty).Trim();
            string creditText = (credit.Text ?? string.Empty).Trim();
            if (!decimal.TryParse(debitText.Length == 0 ? "0" : debitText, out decimal debitValue) ||
                !decimal.TryParse(creditText.Length == 0 ? "0" : creditText, out decimal creditValue) ||
                !decimal.TryParse(exchangeRate.Text, out decimal rate))
            { localValue.Text = "—"; localValue.AccessibleDescription = "أدخل مبلغًا وسعر تحويل صحيحين لعرض القيمة المحلية."; return; }
            try
            {
                decimal preview = JournalAmountCalculator.Preview(debitValue, creditValue, rate);
                localValue.Text = preview.ToString("0.##");
                localValue.AccessibleDescription = "القيمة المحلية بنفس تقريب سطر القيد.";
            }
            catch (JournalAmountException ex) { localValue.Text = "—"; localValue.AccessibleDescription = ex.Message; }
        }

        /// <summary>
        /// Totals are formatted with two decimals and the difference between the sides; a sum error
        /// replaces the totals with a message and puts the reason in the status line.
        /// </summary>
        private void UpdateTotals()
        {
            try
            {
                var totals = JournalAmountCalculator.Sum(JournalAmountLines());
                totalsLabel.Text = JournalFormat("إجمالي المدين: {0:N2}    إجمالي الدائن: {1:N2}    الفرق: {2:N2}", totals.Debit, totals.Credit, totals.Difference);
            }
            catch (JournalAmountException ex) { totalsLabel.Text = JournalText("تعذر حساب الإجمالي؛ راجع مبالغ السطور."); SetJournalStatus(ex.Message); }
        }

        /// <summary>
        /// "1000 - الصندوق" gives "1000". Text without the separator, or with it at position 0, is
        /// returned whole after trimming.
        /// </summary>
        private string SelectedAccount(Control combo)
        {
            string value = combo.Text;
            int separator = value.IndexOf(" - ", StringComparison.Ordinal);
            return separator <= 0 ? value.Trim() : value.Substring(0, separator).Trim();
        }

        /// <summary>
        /// "12 - name" gives 12. Text without a numeric prefix before " - ", such as the none item,
        /// gives null.
        /// </summary>
        private int? SelectedCostCenterId()
        {
            string value = costCenter.Text;
            int separator = value.IndexOf(" - ", StringComparison.Ordinal);
            if (separator > 0 && int.TryParse(value.Substring(0, separator), out int id)) return id;
            return null;
        }

        private void AddCell(TableLayoutPanel panel, string label, Control control, int col, int row)
        {
            // Per-cell boxes move with their own column in RTL mode.
            panel.Controls.Add(CreateFieldBox(label, control), col, row);
        }

        /// <summary>
        /// Same as AddCell, but the wrapper box spans several columns.
        /// </summary>
        private void AddWideCell(TableLayoutPanel panel, string label, Control control, int col, int row, int span)
        {
            var wrapper = CreateFieldBox(label, control);
            panel.Controls.Add(wrapper, col, row);
            panel.SetColumnSpan(wrapper, span);
        }

        /// <summary>
        /// Native text boxes and combo boxes are first wrapped in themed frames. The 44px input
        /// docked at the bottom plus the 22px label docked at the top fill the 66px rows. Entering
        /// the field scrolls its box into view inside the editor viewport; for a combo box the
        /// handler goes on the combo itself, because the local variable now points to the frame.
        /// </summary>
        private Panel CreateFieldBox(string label, Control control)
        {
            if (control is TextBox text) control = DesktopComponents.NativeTextFrame(text, text.Name + "Frame", false);
            var combo = control as ComboBox;
            if (combo != null) control = DesktopComponents.NativeSelectFrame(combo, combo.Name + "Frame", combo.AccessibleName, combo != account, false);
            control.Dock = DockStyle.Bottom;
            control.Height = 44;
            control.Font = AppFonts.Create(10F, FontStyle.Regular);
            var box = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 2, 4, 2), Tag = "UiSurface" };
            var lab = new Label { Text = label, Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.PrimaryDark, Font = AppFonts.Create(8.5F, FontStyle.Bold) };
            box.Controls.Add(control);
            box.Controls.Add(lab);
            (combo ?? control).Enter += (_, _) => journalEditorViewport.ScrollControlIntoView(box);
            return box;
        }

        /// <summary>
        /// Builds the title bar, the header and line field grids, the bound grid, the footer and
        /// the toolbar, and adds them in a fixed order. Docked controls are laid out in reverse
        /// order of addition, so the grid, which is added first, fills whatever space the docked
        /// bars leave. Debit, credit, rate and currency changes refresh the local value preview.
        /// </summary>
        private void InitializeComponent()
        {
            var titleBar = new Panel { Name = "journalTitleBar", Dock = DockStyle.Top, Height = 80, Tag = "UiSurface", BackColor = ScreenChrome.HeaderBackground };
            var titleLabel = new Label { Name = "journalScreenTitle", Text = formTitle, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = AppFonts.Create(16F, FontStyle.Bold), ForeColor = UiTheme.PrimaryDark };
            titleBar.Controls.Add(titleLabel);

            var topFields = new TableLayoutPanel { Dock = DockStyle.Top, Height = 154, ColumnCount = 6, RowCount = 2, Padding = new Padding(14, 8, 14, 8), Name = "journalHeaderFields", Tag = "UiSurface", BackColor = UiTheme.Surface };
            for (int i = 0; i < 6; i++) topFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666F));
            // 66px row = 44px focused input frame + 22px compact label.
            topFields.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
            topFields.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
            branch.Items.Add("الفرع الرئيسي"); branch.SelectedIndex = 0;
            attachmentType.Items.Add("دفتر قيد يومية"); attachmentType.Items.Add("مرفق عام"); attachmentType.Items.Add("بدون"); attachmentType.SelectedIndex = 0;
            entryStatus.ReadOnly = true;
            entryStatus.Text = "يُعتمد عند الحفظ";
            entryStatus.AccessibleDescription = "حفظ القيد يعتمد العملية؛ هذه الشاشة لا تحفظ مسودة محاسبية مستقلة.";
            entryNo.ReadOnly = true; headerDescription.Text = string.Empty;
            AddCell(topFields, "الفرع", branch, 0, 0);
            AddCell(topFields, "رقم القيد", entryNo, 1, 0);
            AddCell(topFields, "تاريخ القيد", entryDate, 2, 0);
            AddCell(topFields, "حالة القيد", entryStatus, 3, 0);
            AddWideCell(topFields, "البيان", headerDescription, 4, 0, 2);
            topFields.Controls.Add(repeatDescription, 0, 1);

            /* Attachment controls remain constructed for the complete
               journal business model, but this workspace does not render
               its type/number pair. */

            var lineFields = new TableLayoutPanel { Dock = DockStyle.Top, Height = 170, ColumnCount = 6, RowCount = 2, Padding = new Padding(14, 10, 14, 10), Name = "journalLineFields", Tag = "UiSurface", BackColor = UiTheme.Surface };
            // Both line rows use the same label+input height.
            for (int i = 0; i < 6; i++) lineFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666F));
            lineFields.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            lineFields.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            costCenter.Items.Add("بدون"); costCenter.SelectedIndex = 0;
            exchangeRate.Text = "1";
            localValue.ReadOnly = true;
            lineDate.Text = DateTime.Today.ToString("yyyy/MM/dd");
            AddCell(lineFields, "رقم المرجع", referenceNo, 5, 0);
            AddCell(lineFields, "مركز التكلفة", costCenter, 4, 0);
            AddCell(lineFields, "دائن", credit, 3, 0);
            AddCell(lineFields, "مدين", debit, 2, 0);
            AddWideCell(lineFields, "رقم الحساب", account, 0, 0, 2);
            var add = DesktopComponents.Action("postJournalLine", "تنزيل", AppIcon.Add, true);
            add.Dock = DockStyle.None; add.Anchor = AnchorStyles.None; add.Margin = new Padding(6, 4, 6, 4);
            add.AccessibleName = "تنزيل سطر القيد";
            add.AccessibleDescription = "إضافة السطر الحالي إلى القيد";
            add.Click += (s, e) => AddLine();
            lineFields.Controls.Add(add, 5, 1);
            AddCell(lineFields, "التاريخ", lineDate, 4, 1);
            AddCell(lineFields, "القيمة محلي", localValue, 3, 1);
            AddCell(lineFields, "سعر التحويل", exchangeRate, 2, 1);
            AddCell(lineFields, "العملة", currency, 1, 1);
            AddWideCell(lineFields, "البيان", lineDescription, 0, 1, 1);

            linesGrid.Dock = DockStyle.Fill; linesGrid.DataSource = lines; linesGrid.AllowUserToAddRows = false; linesGrid.ReadOnly = true; linesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            linesGrid.Name = "journalLinesGrid";
            linesGrid.BackgroundColor = UiTheme.Surface; linesGrid.EnableHeadersVisualStyles = false;
            linesGrid.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.PrimaryDark;
            linesGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            linesGrid.ColumnHeadersDefaultCellStyle.Font = AppFonts.Create(9F, FontStyle.Bold);
            linesGrid.DataBindingComplete += (_, _) => ApplyJournalGridPresentation();
            linesGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && linesGrid.Columns[e.ColumnIndex].Name == "Action") RemoveSelectedLine(); };
            UiTheme.ApplyDataGridQuality(linesGrid, "لا توجد بيانات حالياً");
            var footerInfo = new Panel { Name = "journalFooterInfo", Dock = DockStyle.Bottom, Height = 28, Tag = "UiSurface", BackColor = UiTheme.Surface };
            totalsLabel.Dock = DockStyle.Right;
            totalsLabel.Name = "journalTotals";
            totalsLabel.Width = 520;
            totalsLabel.TextAlign = ContentAlignment.MiddleRight;
            totalsLabel.Font = AppFonts.Create(10F, FontStyle.Bold);
            totalsLabel.ForeColor = UiTheme.Text;
            totalsLabel.Padding = new Padding(8, 0, 8, 0);
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.Name = "journalStatus";
            statusLabel.TextAlign = ContentAlignment.MiddleRight;
            statusLabel.ForeColor = UiTheme.MutedText;
            statusLabel.Padding = new Padding(8, 0, 8, 0);
            footerInfo.Controls.Add(statusLabel);
            footerInfo.Controls.Add(totalsLabel);

            Controls.Add(linesGrid);
            Controls.Add(footerInfo);
            journalEditorViewport.Controls.Add(lineFields);
            journalEditorViewport.Controls.Add(topFields);
            Controls.Add(journalEditorViewport);
            Controls.Add(titleBar);
            Controls.Add(BuildJournalToolbar());
            debit.TextChanged += (_, _) => UpdateLocalValue();
            credit.TextChanged += (_, _) => UpdateLocalValue();
            exchangeRate.TextChanged += (_, _) => UpdateLocalValue();
            currency.SelectedIndexChanged += (_, _) => UpdateLocalValue();
        }

        /// <summary>
        /// Cancels any recovery execution still running before disposing the recovery; the token
        /// source itself is disposed by the finally block of ExecuteJournalRecoveryAsync.
        /// </summary>
        private void ReleaseJournalRecovery()
        {
            journalRecoveryReadCancellation?.Cancel();
            journalRecovery?.Dispose();
            journalRecovery = null;
        }

        /// <summary>
        /// Opens the recovery once per editor lifetime. It needs an asynchronous post service and
        /// current status and post sessions. The pending store lives under local application data
        /// and is keyed by context and source type. The recovery gets a currency guard before
        /// posting and a lookup used to confirm earlier submissions. A request restored from the
        /// store is shown in the editor at once.
        /// </summary>
        private bool InitializeJournalRecovery()
        {
            // A preview session is outside the real accounting recovery/session contract.
            if (previewMode) return true;
            if (journalRecovery != null) return true;
            JournalPendingStore? store = null;
            try
            {
                var contextSession = ApplicationServices.CreateJournalSubmissionStatusSession();
                var postSession = ApplicationServices.CreateJournalPostSessionForEditor(() => !IsDisposed && !Disposing);
                if (postSession.Service is not IAsyncJournalPostService serviceNative)
                    throw new InvalidOperationException("لا تتوفر كتابة القيود الأصلية غير المتزامنة؛ لم يرسل الحفظ.");
                if (!contextSession.IsCurrent || !postSession.IsCurrent)
                    throw new UnauthorizedAccessException("لا تملك صلاحية استعادة القيد.");
                string sessionRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "pending-journals");
                store = new JournalPendingStore(sessionRoot, contextSession.ContextKey, entrySourceType);
                journalRecovery = new JournalOperationRecovery(
                    store,
                    () => contextSession.IsCurrent && postSession.IsCurrent,
                    async (request, token) =>
                    {
                        // A restored request without a recorded system currency
                        // is never sent.
                        if (request.ExpectedSystemCurrencyCode == null)
                            throw new InvalidOperationException("هذا طلب استعادة قديم بلا عملة موثقة؛ لم يرسل حفظ. احتفظ به وراجع عملته قبل إعادة الترحيل.");
                        return (await serviceNative.PostAsync(request, postSession.Actor, token).ConfigureAwait(false)).Id;
                    },
                    (request, token) => contextSession.Service.FindAsync(request, contextSession.Actor, token));
                // Ownership of the store has passed to the recovery, so nulling the local keeps
                // the catch block from disposing it a second time.
                store = null;
                if (journalRecovery.Pending != null) RestoreJournalPendingPresentation();
                ApplyJournalRecoveryLock();
                return true;
            }
            catch (Exception ex)
            {
                // On any failure the half-built store and recovery are released, so no save is
                // sent and the next call tries again from scratch.
                store?.Dispose(); ReleaseJournalRecovery();
                SetJournalStatus("تعذر فتح سجل استعادة القيد. لم يُرسل طلب حفظ؛ أغلق النافذة الأخرى إن كانت تستخدم الطلب نفسه.");
                if (!IsDisposed && !Disposing)
                    UiTheme.ShowOperationIssue(this, "استعادة القيد", ex);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the grid from the stored request. The request holds local amounts, so they fill
        /// both the original and local columns with rate 1. The account label is looked up by its
        /// "code - " prefix, falling back to the bare code; the cost center shows as its id, and
        /// the reference number is left blank.
        /// </summary>
        private void RestoreJournalPendingPresentation()
        {
            var request = journalRecovery!.Pending!.Request;
            journalSystemCurrencyCode = request.ExpectedSystemCurrencyCode;
            lines.Rows.Clear();
            entryDate.Value = request.Date;
            headerDescription.Text = request.Description ?? string.Empty;
            foreach (var line in request.Lines)
            {
                string displayAccount = account.Items.Cast<object>().Select(Convert.ToString).FirstOrDefault(item => item != null && item.StartsWith(line.AccountCode + " - ", StringComparison.Ordinal)) ?? line.AccountCode;
                string costCenterText = line.CostCenterId.HasValue ? line.CostCenterId.Value.ToString(CultureInfo.InvariantCulture) : "بدون";
                lines.Rows.Add(line.AccountCode, displayAccount, line.Debit, line.Credit,
                    line.Debit, line.Credit, request.ExpectedSystemCurrencyCode ?? "غير موثقة", 1m,
                    costCenterText, line.CostCenterId.HasValue ? (object)line.CostCenterId.Value : DBNull.Value,
                    string.Empty, request.Date.ToString("yyyy/MM/dd"), line.Description ?? string.Empty, "حذف");
            }
            UpdateTotals();
            SetJournalStatus("استُعيد قيد غير مؤكد. راجعه ثم اختر حفظ للتحقق من اعتماده أو إعادة الطلب نفسه؛ لا تنشئ قيدًا بديلًا.");
        }

        /// <summary>
        /// Each execution gets its own token so ReleaseJournalRecovery can cancel it; the shared
        /// field is cleared only if no newer execution replaced it.
        /// </summary>
        private async Task<int> ExecuteJournalRecoveryAsync(JournalOperationRecovery recovery)
        {
            var cancellation = new CancellationTokenSource();
            journalRecoveryReadCancellation = cancellation;
            try { return await recovery.ExecuteAsync(cancellation.Token); }
            finally { if (ReferenceEquals(journalRecoveryReadCancellation, cancellation)) journalRecoveryReadCancellation = null; cancellation.Dispose(); }
        }

        /// <summary>
        /// The editor and grid are editable only when there is no unconfirmed pending request (a
        /// rejected one can be corrected) and any accepted draft matches its request, and only when
        /// options are loaded. For example, a pending request that is neither rejected nor accepted
        /// disables both.
        /// </summary>
        private void ApplyJournalRecoveryLock()
        {
            if (IsDisposed || Disposing) return;
            bool editable = (journalRecovery?.Pending == null || journalRecovery.CanCorrectRejected)
                && (!journalDraftAccepted || journalRecovery == null || journalRecovery.AcceptedContentMatchesRequest);
            journalEditorViewport.Enabled = linesGrid.Enabled = editable && journalOptionsReady;
        }

        /// <summary>
        /// Returns true when an unconfirmed request or an accepted-but-not-cleaned record exists,
        /// and sets a status line telling the user how to continue; callers simply return when it
        /// is true.
        /// </summary>
        private bool HasPendingJournal()
        {
            if (journalRecovery?.Pending == null || journalRecovery.CanCorrectRejected) return false;
            SetJournalStatus(journalRecovery.AcceptedId > 0
                ? "القيد رقم " + journalRecovery.AcceptedId.ToString(CultureInfo.InvariantCulture) + " معتمد؛ تعذر تنظيف سجل الاستعادة المحلي. اختر جديد لإعادة التنظيف دون ترحيل آخر."
                : "يوجد طلب قيد غير مؤكد. اختر حفظ للتحقق وإعادة الطلب نفسه؛ الإغلاق يحتفظ به للاستعادة.");
            return true;
        }
    }
}
