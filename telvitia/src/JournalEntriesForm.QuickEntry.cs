/*
 * Shows journal history for a date range and source, and lets the user post a two-line, balanced
 * manual entry. Account lookups and history reads run asynchronously. Each read is guarded by a
 * generation counter, a cancellation source and a validity callback taken from a read session, so
 * stale results are dropped and a changed session clears the form through InvalidateQuickContext.
 * Saving goes through a JournalOperationRecovery backed by a pending store on disk:
 * SaveQuickEntryAsync prepares or corrects the request, then RunQuickJournalWriteAsync locks the
 * UI, executes it and refreshes history. ApplyQuickRecoveryLock decides which inputs stay editable
 * from the pending and accepted state.
 */
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;
using Drawing = System.Drawing;
using SuggestionEventArgs = AntdUI.IntEventArgs;

namespace telvitia
{
    /// <summary>Quick-entry and history module for journal entries.</summary>
    public class JournalEntriesQuickForm : AccountingDataForm
    {
        private readonly AntdUI.DatePicker fromDate;
        private readonly AntdUI.DatePicker toDate;
        private readonly AntdUI.Panel quickActions;
        private readonly Label quickStatus;
        private readonly AntdUI.Select source;
        private readonly ComboBox debitAccount;
        private readonly ComboBox creditAccount;
        private readonly AntdUI.Input amount;
        private readonly TextBox description;
        /// <summary>
        /// Incremented by every history read, filter change, write, close and invalidation. A
        /// history read binds its table only while its captured value still matches, so any later
        /// increment discards that read's result.
        /// </summary>
        private int quickLoadGeneration;
        /// <summary>
        /// Plays the same role as quickLoadGeneration for account lookups:
        /// LoadQuickJournalAccountsAsync captures it and drops its result once the counter has
        /// moved on.
        /// </summary>
        private int quickLookupGeneration;
        /// <summary>
        /// Id of the last accepted entry. While positive it is put in front of status messages.
        /// NewQuickDraft and InvalidateQuickContext reset it to 0.
        /// </summary>
        private int acceptedQuickJournalId;
        /// <summary>
        /// True while RunQuickJournalWriteAsync runs. It blocks a second save, the New action, row
        /// copying and a close started by the user.
        /// </summary>
        private bool quickWriteBusy;
        /// <summary>
        /// When true, CaptureQuickContext returns callbacks that always report current, Save stays
        /// disabled and PopulatePreviewData fills the form.
        /// </summary>
        private readonly bool previewMode;
        /// <summary>
        /// Optional replacement for session creation in CaptureQuickContext. It receives true for
        /// history and false for lookups, and returns the validity callback.
        /// </summary>
        private readonly Func<bool, Func<bool>> quickContextFactory;
        private readonly Action<string> quickCopySelected;
        /// <summary>
        /// Validity callbacks of the contexts under which the editor options and the displayed
        /// history were loaded. Null means nothing has been accepted under any context yet.
        /// </summary>
        private Func<bool> quickEditorCurrent;
        private Func<bool> quickHistoryCurrent;
        /// <summary>
        /// Set once account options are applied under a valid context. EnsureQuickEditor and
        /// ApplyQuickRecoveryLock treat false as having no usable editor.
        /// </summary>
        private bool quickOptionsReady;
        /// <summary>
        /// Re-entrancy guard for InvalidateQuickContext, whose control changes and status updates
        /// could otherwise call back into it.
        /// </summary>
        private bool quickInvalidating;
        private CancellationTokenSource quickHistoryCancellation;
        private CancellationTokenSource quickLookupCancellation;
        /// <summary>
        /// Filters of the history read now in the grid. Row copying is allowed only while the date
        /// and source controls still equal them.
        /// </summary>
        private JournalHistoryReadRequest quickAcceptedFilters;
        private bool quickLeftToRight;
        /// <summary>
        /// Re-entrancy guard for LayoutQuickJournalActions. Setting the panel height raises Resize,
        /// whose handler calls the layout again.
        /// </summary>
        private bool quickStatusLayout;
        private readonly Dictionary<Label, string> quickFieldCaptions;
        private JournalOperationRecovery quickRecovery;
        /// <summary>
        /// Currency code stamped on each prepared request. It comes from the lookup table on a
        /// fresh editor, or from a restored pending request.
        /// </summary>
        private string quickSystemCurrencyCode;
        private CancellationTokenSource quickRecoveryCancellation;
        /// <summary>
        /// Set when the recovery reports an accepted entry whose content differs from the request.
        /// It locks editing and saving until New is chosen.
        /// </summary>
        private bool quickAcceptedReview;

        /// <summary>
        /// Picks the English text when the form is left-to-right and the Arabic text otherwise, so
        /// every message follows the last ApplyQuickPresentation call.
        /// </summary>
        private string QuickText(string arabic, string english) => quickLeftToRight ? english : arabic;

        internal void ApplyQuickPresentation(bool english)
        {
            quickLeftToRight = english;
            UiDirection.Apply(this, english);
            this.Text = QuickText("القيود اليومية السريعة", "Quick journal entries");
            // The host title label is found by name anywhere in the control tree and given the
            // same text as the window.
            if (Controls.Find("accountingDataTitle", true).OfType<Label>().FirstOrDefault() is Label quickTitle) quickTitle.Text = this.Text;
            ApplyAccountingClosePresentation(english);
            foreach (var item in quickFieldCaptions) item.Key.ForeColor = UiTheme.Text;
            foreach (var item in Editor.Controls.OfType<Label>()) item.ForeColor = UiTheme.MutedText;
            // Captions are always rebuilt from the Arabic originals stored in quickFieldCaptions,
            // so switching languages repeatedly never translates a caption that is already
            // translated. Three captions have fixed English text; the others go through
            // UiLanguageCatalog.Translate.
            foreach (var item in quickFieldCaptions) item.Key.Text = english
                ? item.Value == "حساب مدين" ? "Debit account" : item.Value == "حساب دائن" ? "Credit account" : item.Value == "المبلغ" ? "Amount" : UiLanguageCatalog.Translate(item.Value)
                : item.Value;
            if (quickActions.Controls["quickJournalSave"] is Button quickSave) { quickSave.Text = QuickText("حفظ القيد", "Save entry"); quickSave.AccessibleName = quickSave.Text; }
            if (quickActions.Controls["quickJournalRefresh"] is Button quickRefresh) { quickRefresh.Text = QuickText("تحديث", "Refresh"); quickRefresh.AccessibleName = quickRefresh.Text; }
            if (quickActions.Controls["quickJournalNew"] is Button quickNew) { quickNew.Text = QuickText("جديد", "New"); quickNew.AccessibleName = quickNew.Text; }
            // The separator label is matched by either of its two texts, so it is found whichever
            // language was applied last.
            foreach (var label in Editor.Controls.OfType<Label>().Where(label => label.Text == "إضافة قيد يدوي سريع" || label.Text == "Add a quick manual entry")) label.Text = QuickText("إضافة قيد يدوي سريع", "Add a quick manual entry");
            ApplyQuickHistoryHeadings();
            // The source select holds invariant source-type names, so it stays left-to-right and
            // left-aligned in both languages.
            source.RightToLeft = RightToLeft.No;
            source.TextAlign = HorizontalAlignment.Left;
            UiDirection.ApplyContentDirection(description, english);
            quickStatus.TextAlign = english ? Drawing.ContentAlignment.MiddleLeft : Drawing.ContentAlignment.MiddleRight;
            // Translated captions and status text change the needed sizes, so the action row is
            // positioned again.
            LayoutQuickJournalActions();
        }

        /// <summary>
        /// Returns a callback that tells whether the session used for a read is still valid. An
        /// injected factory takes precedence, and preview reports valid forever. Otherwise a new
        /// accounting read session is created, and the callback checks its history flag or its
        /// lookup flag depending on the argument.
        /// </summary>
        private Func<bool> CaptureQuickContext(bool history)
        {
            if (quickContextFactory != null) return quickContextFactory(history);
            if (previewMode) return () => true;
            var context = ApplicationServices.CreateAccountingReadSession();
            return history ? () => context.IsHistoryCurrent : () => context.IsLookupCurrent;
        }

        /// <summary>
        /// A null callback counts as not current, so a context that was never captured blocks
        /// copying, saving and drafting.
        /// </summary>
        private bool IsQuickCurrent(Func<bool> current) => (current?.Invoke()).GetValueOrDefault();

        /// <summary>
        /// Always cancels the in-flight history read; the account lookup is cancelled only when
        /// lookups is true. A source that was already cancelled is left alone.
        /// </summary>
        private void CancelQuickReads(bool lookups)
        {
            var history = quickHistoryCancellation;
            if (history != null && !history.IsCancellationRequested) history.Cancel();
            if (!lookups) return;
            var lookup = quickLookupCancellation;
            if (lookup != null && !lookup.IsCancellationRequested) lookup.Cancel();
        }

        /// <summary>
        /// Drops everything loaded under an old session. Both generations move on so in-flight
        /// reads discard their results, recovery is released, the grid table is unbound and
        /// disposed, and the editor is emptied and disabled. Save stays off until a lookup succeeds
        /// again. The method returns at once when it is already running or the form is disposed.
        /// </summary>
        private void InvalidateQuickContext()
        {
            if (quickInvalidating || this.IsDisposed) return;
            quickInvalidating = true;
            try
            {
                quickLoadGeneration++;
                quickLookupGeneration++;
                CancelQuickReads(true);
                ReleaseQuickRecovery();
                quickAcceptedReview = false;
                quickOptionsReady = false;
                quickEditorCurrent = quickHistoryCurrent = null;
                quickAcceptedFilters = null;
                acceptedQuickJournalId = 0;
                // The grid is unbound before the table is disposed, so it never renders a disposed
                // table.
                if (Grid.DataSource is DataTable table) { Grid.DataSource = null; table.Dispose(); }
                debitAccount.Items.Clear();
                creditAccount.Items.Clear();
                debitAccount.Text = creditAccount.Text = string.Empty;
                amount.Text = string.Empty;
                description.Clear();
                // The inputs stay disabled until LoadQuickJournalAccountsAsync enables them again.
                debitAccount.Enabled = creditAccount.Enabled = amount.Enabled = description.Enabled = false;
                var save = quickActions.Controls["quickJournalSave"];
                if (save != null) save.Enabled = false;
                SetQuickJournalStatus(QuickText(
                    "تغيرت جلسة القيود أو صلاحيتها. حدّث الحسابات والسجل قبل المتابعة.",
                    "The journal session or permission changed. Refresh accounts and history before continuing."));
            }
            finally { quickInvalidating = false; }
        }

        private bool EnsureQuickEditor()
        {
            if (IsDisposed || quickInvalidating) return false;
            // Returns true only when options are loaded and the editor context is still valid.
            // Otherwise it clears the form and returns false, so callers just stop.
            if (quickOptionsReady && IsQuickCurrent(quickEditorCurrent)) return true;
            InvalidateQuickContext();
            return false;
        }

        /// <summary>Tab-delimited copy of only the coherent quick-journal row.</summary>
        internal string SelectedQuickHistoryText()
        {
            // Copying is refused during a write. A row is returned only while the history context
            // is current and the date and source controls still match the filters of the displayed
            // read, so the copied text belongs to the rows on screen.
            if (IsDisposed || quickWriteBusy) return null;
            if (!IsQuickCurrent(quickHistoryCurrent)) { InvalidateQuickContext(); return null; }
            // Unreadable dates, a missing accepted read or any differing filter returns null
            // without a message. Source text is trimmed before the comparison.
            if (quickAcceptedFilters == null
                || !AntdDateInput.TryRead(fromDate, out var from) || !AntdDateInput.TryRead(toDate, out var to)
                || from.Date != quickAcceptedFilters.From.Date
                || to.Date != quickAcceptedFilters.To.Date
                || (source.Text ?? string.Empty).Trim() != quickAcceptedFilters.SourceType) return null;
            var row = Grid.CurrentRow;
            if (row == null || row.IsNewRow) return null;
            // Cells are joined with tabs in column index order. Null and DBNull become empty,
            // DateTime uses a fixed invariant pattern, and other values use invariant conversion;
            // for example, values 12, null and 1250.5 give "12", an empty field and "1250.5"
            // separated by tabs.
            return string.Join("\t", Grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.Index)
                .Select(c => row.Cells[c.Index].Value is null || row.Cells[c.Index].Value == DBNull.Value ? string.Empty
                    : row.Cells[c.Index].Value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : Convert.ToString(row.Cells[c.Index].Value, CultureInfo.InvariantCulture)));
        }

        private void QuickFiltersChanged()
        {
            // A filter edit cancels only the history read, so lookups keep running. The old rows
            // stay visible, but copying is refused until a refresh accepts the new filters.
            if (IsDisposed || quickInvalidating) return;
            quickLoadGeneration++; CancelQuickReads(false);
            // During a write the saving message is kept rather than replaced.
            if (!quickWriteBusy) SetQuickJournalStatus(QuickText(
                "تغيرت مرشحات السجل. اضغط تحديث؛ العرض السابق يخص آخر قراءة.",
                "History filters changed. Refresh; the displayed rows belong to the previous read."));
        }

        private void QuickHistoryKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C on the grid is handled here, because grid clipboard copying is disabled in
            // the constructor. The key is suppressed even when no text is produced, so nothing
            // else copies it.
            if (!e.Control || e.KeyCode != Keys.C) return;
            e.Handled = true; e.SuppressKeyPress = true;
            var text = SelectedQuickHistoryText();
            if (text != null) quickCopySelected(text);
        }

        /// <summary>
        /// Refresh button handler. History reloads only after the account lookup succeeds, so a
        /// failed or stale lookup leaves the grid untouched.
        /// </summary>
        private async void ReloadQuickWorkspace()
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, where the controls are
            // touched.
            if (await LoadQuickJournalAccountsAsync().ConfigureAwait(true))
            await RefreshQuickJournalHistoryAsync().ConfigureAwait(true);
        }

        private static AntdUI.Input CreateQuickAmountInput()
        {
            // The amount field stays left-to-right and right-aligned in both languages, so
            // numerals line up the same way.
            var input = DesktopComponents.Input("quickJournalAmount", "المبلغ", "");
            input.RightToLeft = RightToLeft.No;
            input.TextAlign = HorizontalAlignment.Right;
            return input;
        }

        public JournalEntriesQuickForm() : this(previewMode: false) { }

        /// <summary>Preview uses immutable placeholder data and performs no service, file, or printing operation.</summary>
        internal JournalEntriesQuickForm(bool previewMode, Func<bool, Func<bool>> contextFactory = null,
            Action<string> copySelected = null) : base("القيود اليومية")
        {
        // Both pickers start at today; later in the constructor the start date moves back one
        // month.
        fromDate = DesktopComponents.DatePicker("quickJournalFromDate", "من تاريخ", DateTime.Today); toDate = DesktopComponents.DatePicker("quickJournalToDate", "إلى تاريخ", DateTime.Today);
        quickActions = new AntdUI.Panel { Name = "quickJournalActions", Dock = DockStyle.Bottom, Height = 112, Radius = 0, Shadow = 0 };
        quickStatus = new Label { Name = "quickJournalStatus", Font = AppFonts.Create(10F), RightToLeft = RightToLeft.No };
        source = DesktopComponents.Select("quickJournalSource", "مصدر القيد");
        debitAccount = new NativeThemedSelect { Name = "quickJournalDebitAccount", AccessibleName = "الحساب المدين", Font = AppFonts.Create(10F) };
        creditAccount = new NativeThemedSelect { Name = "quickJournalCreditAccount", AccessibleName = "الحساب الدائن", Font = AppFonts.Create(10F) };
        amount = CreateQuickAmountInput();
        description = new TextBox { Name = "quickJournalDescription", AccessibleName = "بيان القيد", Font = AppFonts.Create(10F) };
        quickLeftToRight = UiDirection.IsLeftToRight;
        quickFieldCaptions = new Dictionary<Label, string>();
        // The description direction is applied again on every text change, using the current
        // language.
        description.TextChanged += (sender, args) => UiDirection.ApplyContentDirection(description, quickLeftToRight);
        // Both pickers are limited to the native picker range: the lower bound equals
        // DateTimePicker.MinimumDateTime, and the upper bound is its MaximumDateTime.
        fromDate.MinDate = toDate.MinDate = new DateTime(1753, 1, 1);
        fromDate.MaxDate = toDate.MaxDate = DateTimePicker.MaximumDateTime;
        this.previewMode = previewMode;
        quickContextFactory = contextFactory;
        // Without an injected copier, copied rows go to the system clipboard.
        quickCopySelected = copySelected ?? new Action<string>(Clipboard.SetText);
        // The host's generic stale-data banner is not meaningful in a static preview.
        if (previewMode && Controls["__UiStatusStrip"] is Control previewStatus)
        {
            Controls.Remove(previewStatus);
            previewStatus.Dispose();
        }
        MinimumSize = new Drawing.Size(760, 600);Size = new Drawing.Size(1120, 700);
        fromDate.Value = DateTime.Today.AddMonths(-1); toDate.Value = DateTime.Today;
        // Source options are fixed invariant names. The empty first entry is selected by default
        // and is sent as the source type as it stands.
        source.Items.Add(""); source.Items.Add("Manual"); source.Items.Add("SalesInvoice"); source.Items.Add("PurchaseInvoice"); source.Items.Add("OpeningEntry"); source.Items.Add("Voucher"); source.SelectedIndex = 0;
        source.RightToLeft = RightToLeft.No;
        source.TextAlign = HorizontalAlignment.Left;
// BuildEditor adds the fields to the editor and the buttons to quickActions, so the panel has to
// exist before this call.
BuildEditor();
        // Captions are captured right after BuildEditor, while they still hold the Arabic text
        // that ApplyQuickPresentation translates from.
        foreach (var field in Editor.Controls.OfType<Panel>().SelectMany(field => field.Controls.OfType<Label>())) quickFieldCaptions[field] = field.Text;
        quickActions.BackColor = UiTheme.Surface;
        quickStatus.ForeColor = UiTheme.Text;
        quickStatus.BackColor = UiTheme.Surface;
        quickStatus.TextAlign = UiDirection.IsLeftToRight
            ? Drawing.ContentAlignment.MiddleLeft : Drawing.ContentAlignment.MiddleRight;
        quickStatus.Text = QuickText(
            "اختر نطاق السجل، أو أدخل قيدًا يدويًا متوازنًا.",
            "Choose a history range or enter a balanced manual entry.");
        quickActions.Controls.Add(quickStatus);
        // The close action must be attached before layout, because LayoutQuickJournalActions
        // measures and places AccountingCloseAction.
        AttachAccountingCloseAction(quickActions);
        quickActions.Resize += (sender, args) => LayoutQuickJournalActions();
        Controls.Add(quickActions);
        // SendToBack puts the bottom-docked panel first in docking order, so it claims the bottom
        // edge before the other docked controls.
        quickActions.SendToBack();
        LayoutQuickJournalActions();
        debitAccount.Name = "quickJournalDebitAccount"; creditAccount.Name = "quickJournalCreditAccount";
        // The account pickers stay disabled until a lookup fills them.
        debitAccount.Enabled = creditAccount.Enabled = false;
        Resize += (sender, args) => ApplyQuickJournalLayout();
        // Preview fills static rows at once. Otherwise the first account lookup and history read
        // start when the form loads.
        if (previewMode) PopulatePreviewData(); else Load += async (sender, args) => await LoadInitialDataAsync().ConfigureAwait(true);
        FormClosing += (sender, args) =>
        {
            // A close started by the user is refused during a write, unless the recovery already
            // holds a pending request or an accepted id whose outcome can be checked later. Other
            // close reasons are never blocked.
            if (quickWriteBusy && args.CloseReason == CloseReason.UserClosing
                && (quickRecovery == null || quickRecovery.Pending == null && quickRecovery.AcceptedId <= 0))
            { args.Cancel = true; SetQuickJournalStatus(QuickText("انتظر اكتمال حفظ القيد قبل إغلاق النافذة.", "Wait for the journal entry to finish before closing.")); }
        };
        // Moving both generations on after close makes any read that completes later discard its
        // result.
        FormClosed += (sender, args) => { quickLoadGeneration++; quickLookupGeneration++; };
        // Reads are cancelled only when no earlier handler cancelled the close, so a refused close
        // keeps the form working.
        FormClosing += (sender, args) => { if (!args.Cancel) { quickLoadGeneration++; quickLookupGeneration++; CancelQuickReads(true); } };
        // Disposal also cancels and disposes the recovery, including a running recovery execution.
        this.Disposed += (sender, args) => { quickLoadGeneration++; quickLookupGeneration++; CancelQuickReads(true); ReleaseQuickRecovery(); };
        this.Activated += (sender, args) =>
        {
            // && binds tighter than ||, so only a context that was captured and has since expired
            // clears the form. A context never captured is ignored.
            if (quickEditorCurrent != null && !IsQuickCurrent(quickEditorCurrent) || quickHistoryCurrent != null && !IsQuickCurrent(quickHistoryCurrent)) InvalidateQuickContext();
        };
        // quickInvalidating blocks every re-entrant path.
        UiSessionSubscription.Attach(this, () =>
        {
            if (quickEditorCurrent != null && !IsQuickCurrent(quickEditorCurrent) || quickHistoryCurrent != null && !IsQuickCurrent(quickHistoryCurrent)) InvalidateQuickContext();
        });
        // Built-in grid copying is disabled, so Ctrl+C always goes through the filter and context
        // checks in SelectedQuickHistoryText.
        Grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
        Grid.KeyDown += QuickHistoryKeyDown;
        Grid.DataBindingComplete += (sender, args) => ApplyQuickHistoryHeadings();
        fromDate.ValueChanged += (sender, args) => QuickFiltersChanged();
        toDate.ValueChanged += (sender, args) => QuickFiltersChanged();
        source.SelectedIndexChanged += (sender, args) => QuickFiltersChanged();
        // The status height follows the wrapped text, so any text or font change reflows the
        // action panel.
        quickStatus.TextChanged += (sender, args) => LayoutQuickJournalActions();
        quickStatus.FontChanged += (sender, args) => LayoutQuickJournalActions();
        ApplyQuickJournalLayout();
        ApplyQuickPresentation(quickLeftToRight);
        }

        internal void ApplyQuickJournalLayout()
        {
            if (Editor == null || IsDisposed) return;
            // The editor gets a third of the client width, kept between 260 and 360; for example,
            // a client width of 900 gives 300, and 1200 gives 360.
            Editor.Width = Math.Max(260, Math.Min(360, ClientSize.Width / 3));
            LayoutQuickJournalActions();
        }

        /// <summary>
        /// Preview forms are shown without taking focus from the window that opened them.
        /// </summary>
        protected override bool ShowWithoutActivation => previewMode || base.ShowWithoutActivation;

        protected override void OnLoad(EventArgs e)
        {
            // Outside preview the base OnLoad raises Load, which starts the initial data load.
            if (!previewMode)
            {
                base.OnLoad(e);
                return;
            }

            // Preview skips base.OnLoad, so the Load event is never raised; it only lays out the
            // form.
            LayoutAccountingDataForm();
            ApplyQuickJournalLayout();
        }

        private void LayoutQuickJournalActions()
        {
            // Sizes the status label to its wrapped text and grows the panel to fit it, then
            // places Save, New, Refresh and Close from the leading edge, 12 apart and 54 above the
            // panel bottom. For example, a measured text height of 76 gives a status height of 80
            // and a panel height of 148.
            if (quickStatusLayout || IsDisposed) return;
            var save = quickActions.Controls["quickJournalSave"] as AntdUI.Button;
            var refresh = quickActions.Controls["quickJournalRefresh"] as AntdUI.Button;
            // Returns early until BuildEditor has added the buttons; the constructor calls the
            // layout again afterwards.
            if (save == null || refresh == null) return;
            quickStatusLayout = true;
            try
            {
                // The status spans the panel width minus 22 on each side, with at least 1 so the
                // measurement never gets a zero width.
                var statusWidth = Math.Max(1, quickActions.ClientSize.Width - 44);
                var statusHeight = Math.Max(44, TextRenderer.MeasureText(quickStatus.Text, quickStatus.Font, new Drawing.Size(statusWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 4);
                var preferredHeight = Math.Max(112, statusHeight + 68);
                // Changing Height raises Resize, which calls this method again; quickStatusLayout
                // stops that nested call.
                if (quickActions.Height != preferredHeight) quickActions.Height = preferredHeight;
                quickStatus.SetBounds(22, 6, statusWidth, statusHeight);
                // Right-to-left places Save at the right edge and each later button to its left;
                // left-to-right mirrors this from the left edge.
                save.SetBounds(quickLeftToRight ? 22 : quickActions.ClientSize.Width - 22 - save.Width,
                    quickActions.Height - 54, save.Width, 44);
                if (quickActions.Controls["quickJournalNew"] is AntdUI.Button fresh)
                { fresh.SetBounds(quickLeftToRight ? save.Right + 12 : save.Left - 12 - fresh.Width, quickActions.Height - 54, fresh.Width, 44); }
                // Refresh follows New when New exists, otherwise it follows Save.
                var previous = quickActions.Controls["quickJournalNew"] as Control ?? save;
                refresh.SetBounds(quickLeftToRight ? previous.Right + 12 : previous.Left - 12 - refresh.Width, quickActions.Height - 54, refresh.Width, 44);
                var close = AccountingCloseAction;
                // Close is as wide as its text plus 48, and never narrower than 104.
                var closeWidth = Math.Max(104, TextRenderer.MeasureText(close.Text, close.Font).Width + 48);
                close.SetBounds(quickLeftToRight ? refresh.Right + 12 : refresh.Left - 12 - closeWidth,
                    quickActions.Height - 54, closeWidth, 44);
            }
            finally { quickStatusLayout = false; }
        }

        private void PopulatePreviewData()
        {
            // One account on each side is enough to show the editor filled and enabled.
            debitAccount.Items.Add("1000 - الصندوق"); debitAccount.SelectedIndex = 0; creditAccount.Items.Add("2000 - الموردون"); creditAccount.SelectedIndex = 0;
            debitAccount.Enabled = creditAccount.Enabled = true;
            // The debit and credit columns are typed as decimal so the sample amounts bind as
            // numbers. The other columns stay strings, including the formatted date.
            var table = new DataTable(); foreach (var caption in new[] { "رقم القيد", "التاريخ", "المصدر", "مدين", "دائن", "البيان" }) table.Columns.Add(caption); table.Columns[3].DataType = typeof(decimal); table.Columns[4].DataType = typeof(decimal); table.Rows.Add("JV-PREVIEW-01", DateTime.Today.ToString("yyyy/MM/dd"), "Manual", 1250.50m, 1250.50m, "قيد متوازن توضيحي");
            Grid.DataSource = table;
            // Marking options ready and capturing contexts lets the preview pass
            // EnsureQuickEditor, because preview contexts always report current.
            quickOptionsReady = true;
            quickEditorCurrent = CaptureQuickContext(history: false);
            quickHistoryCurrent = CaptureQuickContext(history: true);
        }

        private void AddAntdQuickAction(string name, string text, AppIcon icon, Action action)
        {
            // Save is recognized by its Arabic caption, which makes it the primary button and
            // gives it a width of 160 instead of 132.
            var button = DesktopComponents.Action(name, text, icon, text == "حفظ القيد");
            button.Size = new System.Drawing.Size(text == "حفظ القيد" ? 160 : 132, 44);
            button.AccessibleDescription = "إجراء في شاشة القيود اليومية السريعة";
            DesktopComponents.StyleOutlinedFooterAction(button, false);
            // Save also needs permission to post and is never enabled in preview.
            if (name == "quickJournalSave") button.Enabled = !previewMode && PermissionService.CanExecute(AppOperation.PostAccountingEntry);
            button.Click += (sender, args) => action();
            quickActions.Controls.Add(button);
        }
        private async Task LoadInitialDataAsync()
        {
            // Awaitable form of ReloadQuickWorkspace for the Load event: history is read only
            // after the accounts load.
            if (await LoadQuickJournalAccountsAsync().ConfigureAwait(true))
            await RefreshQuickJournalHistoryAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Fills both account pickers. An older lookup is cancelled, and a new generation and
        /// lookup context are captured. After the await, the result is dropped if the form is
        /// disposed, a newer lookup started or the context expired. Selections are kept only when
        /// the editor was already valid; otherwise both pickers take the first account and the
        /// amount and description are cleared. Recovery is then opened, any pending request is
        /// restored, and Save is enabled again. Returns true only when the options were applied.
        /// </summary>
        internal async Task<bool> LoadQuickJournalAccountsAsync(
            Func<CancellationToken, Task<DataTable>> read = null)
        {
            // An expired editor context is cleared first, so preserveSelection later sees no valid
            // editor and does not keep stale picks.
            if (quickEditorCurrent != null && !IsQuickCurrent(quickEditorCurrent)) InvalidateQuickContext();
            var previous = quickLookupCancellation; if (previous != null && !previous.IsCancellationRequested) previous.Cancel();
            var cancellation = new CancellationTokenSource();
            quickLookupCancellation = cancellation; int generation = ++quickLookupGeneration; Func<bool> current = null;
            try
            {
                current = CaptureQuickContext(history: false);
                if (!IsQuickCurrent(current)) { InvalidateQuickContext(); return false; }
                // The table is disposed when the block ends. Only the item strings built from its
                // rows are kept.
                using (DataTable table = await (read == null ? JournalEntryLookupService.LoadQuickAccountsAsync(cancellation.Token)
                    : read(cancellation.Token)).ConfigureAwait(true))
                {
                    if (IsDisposed || generation != quickLookupGeneration || cancellation.IsCancellationRequested) return false;
                    if (!IsQuickCurrent(current)) { InvalidateQuickContext(); return false; }
                    // A null table is treated as an error and goes to the catch block, where it
                    // produces a failure message.
                    if (table == null) throw new InvalidOperationException("لم ترجع خيارات الحسابات بيانات صالحة.");
                    // Items are built as code, space, dash, space, name; for example, code 1000
                    // with name Cash gives "1000 - Cash". SelectPendingQuickAccount relies on this
                    // prefix form.
                    var accountItems = table.Rows.Cast<DataRow>()
                        .Select(row => Convert.ToString(row["AccountCode"]) + " - " + Convert.ToString(row["AccountName"])).ToArray();
                    var debitText = debitAccount.Text;
                    var creditText = creditAccount.Text;
                    // Picks are kept only when an earlier load is still valid. For example, a
                    // debit pick of "1000 - Cash" that is still listed is selected again; if it is
                    // gone, the index is -1 and the text is cleared.
                    var preserveSelection = quickOptionsReady && IsQuickCurrent(quickEditorCurrent);
                    foreach (var field in new[] { debitAccount, creditAccount })
                    {
                        field.Items.Clear();
                        field.Items.AddRange(accountItems);
                        var previousText = field == debitAccount ? debitText : creditText;
                        var previousIndex = preserveSelection ? Array.IndexOf(accountItems, previousText) : -1;
                        // A fresh editor with a non-empty list selects the first account. A
                        // preserved editor without a match selects nothing.
                        field.SelectedIndex = previousIndex >= 0 ? previousIndex : !preserveSelection && field.Items.Count > 0 ? 0 : -1;
                        if (field.SelectedIndex < 0) field.Text = string.Empty;
                        field.Enabled = true;
                    }
                    if (!preserveSelection)
                    {
                        // The currency comes from the table's extended properties only on a fresh
                        // editor, so a refresh never changes the currency of a draft in progress.
                        quickSystemCurrencyCode = table.ExtendedProperties["SystemCurrencyCode"] as string;
                        amount.Text = string.Empty; description.Clear();
                    }
                    quickOptionsReady = true;
                    quickEditorCurrent = current;
                    amount.Enabled = description.Enabled = true;
                    // If recovery cannot be opened, the options stay listed but are marked not
                    // ready, so the lock disables editing and the method returns false.
                    if (!InitializeQuickRecovery())
                    {
                        quickOptionsReady = false;
                        ApplyQuickRecoveryLock();
                        return false;
                    }
                    // InitializeQuickRecovery restores only when it creates the recovery. This
                    // call reapplies a pending request to the refilled pickers when recovery
                    // already existed.
                    if (quickRecovery != null && quickRecovery.Pending != null) RestoreQuickPending();
                    ApplyQuickRecoveryLock();
                    // Only editor options enable Save; preserve its write lock.
                    if (quickActions.Controls["quickJournalSave"] is Control save)
                        save.Enabled = !previewMode && !quickWriteBusy && PermissionService.CanExecute(AppOperation.PostAccountingEntry);
                }
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex)
            {
                // Errors from a superseded lookup, or from one that finished after disposal, are
                // ignored.
                if (IsDisposed || generation != quickLookupGeneration) return false;
                if (!IsQuickCurrent(current)) InvalidateQuickContext();
                else
                {
                    SetQuickJournalStatus(QuickText(
                        "تعذر تحميل الحسابات. أعد التحديث؛ بقي المحرر السابق إذا كانت جلسته صالحة.",
                        "Could not load accounts. Refresh again; the previous editor remains while its session is valid."));
                    // Static preview must never emit visible diagnostics references.
                    if (!previewMode) quickStatus.AccessibleDescription += " رمز الدعم: " + AppDiagnostics.Log("QuickJournalLookups", ex);
                }
                return false;
            }
            finally
            {
                // Leave a newer lookup's handle installed.
                if (ReferenceEquals(quickLookupCancellation, cancellation)) quickLookupCancellation = null;
                cancellation.Dispose();
            }
        }
        /// <summary>
        /// Save button handler; it is async void so the click event can start the awaited save.
        /// </summary>
        private async void SaveManualEntry() => await SaveQuickEntryAsync().ConfigureAwait(true);

        /// <summary>
        /// Runs one write with the editor, grid and actions disabled. Re-entry and a stale editor
        /// are rejected. All reads are cancelled, and the history generation moves on so no older
        /// read lands during the write. The editor context is checked before and after the write.
        /// Returns the accepted id, or 0 when nothing was accepted; a positive id is still returned
        /// when the context expired afterwards, with the form cleared instead of showing it.
        /// </summary>
        internal async Task<int> RunQuickJournalWriteAsync(Func<Task<int>> write,
            Func<JournalHistoryReadRequest, Task<DataTable>> read = null)
        {
            if (write == null) throw new ArgumentNullException(nameof(write));
            if (quickWriteBusy || !EnsureQuickEditor()) return 0;
            var writeContext = quickEditorCurrent;
            CancelQuickReads(true);
            // The enabled states are saved so the finally block restores exactly what was there,
            // instead of enabling everything.
            bool editorEnabled = Editor.Enabled, gridEnabled = Grid.Enabled, actionsEnabled = quickActions.Enabled;
            quickWriteBusy = true;
            quickLoadGeneration++;
            try
            {
                foreach (var control in new Control[] { Editor, Grid, quickActions })
                {
                    // Disposal is checked before each control is disabled, and the method returns
                    // 0 if the form has gone.
                    if (IsDisposed || Disposing) return 0;
                    control.Enabled = false;
                }
                SetQuickJournalStatus(QuickText("جار حفظ القيد؛ انتظر اكتمال العملية.", "Saving the journal entry; wait for completion."));
                if (IsDisposed || Disposing) return 0;
                if (!IsQuickCurrent(writeContext)) { InvalidateQuickContext(); return 0; }
                int acceptedId;
                // A non-positive id counts as a failure and goes through the same error handling
                // as an exception.
                try { acceptedId = await write().ConfigureAwait(true); if (acceptedId <= 0) throw new InvalidOperationException("لم ترجع عملية الحفظ رقم قيد صالحًا."); }
                catch (Exception ex)
                {
                    if (!IsQuickCurrent(writeContext)) InvalidateQuickContext();
                    else if (!IsDisposed && !Disposing)
                    {
                        // While recovery still holds the request, the message says either that a
                        // rolled-back attempt can be corrected or that the outcome is uncertain
                        // and Save will check again. The raw error is only logged.
                        if (quickRecovery != null && (quickRecovery.CanCorrectRejected || quickRecovery.Pending != null))
                        {
                            SetQuickJournalStatus(quickRecovery.CanCorrectRejected
                                ? QuickText(
                                    "رفضت المحاولة وأُكد التراجع؛ صحح المسودة واحفظ بالمعرّف والتاريخ نفسيهما.",
                                    "The attempt was rejected and rolled back. Correct the draft and save with its original identity and date.")
                                : QuickText(
                                    "نتيجة الاعتماد غير مؤكدة. احتُفظ بالطلب؛ اختر حفظ للتحقق وإعادة الطلب نفسه.",
                                    "Acceptance is uncertain. The request was retained; Save checks and retries the same request."));
                            if (!previewMode) AppDiagnostics.Log("QuickJournalRecoveryStatus", ex);
                        }
                        else if (previewMode) SetQuickJournalStatus(QuickText(
                            "تعذر حفظ القيد. راجع البيانات ثم أعد المحاولة.",
                            "Could not save the journal entry. Check the data and retry."));
                        else UiTheme.ShowOperationIssue(this, "حفظ القيد السريع", ex, quickStatus);
                    }
                    return 0;
                }
                // If the session expired during the write, the id is still returned, but the form
                // is cleared instead of showing the saved entry.
                if (!IsQuickCurrent(writeContext)) { InvalidateQuickContext(); return acceptedId; }
                acceptedQuickJournalId = acceptedId;
                // When the accepted content differs from the request, the form enters review mode.
                // The refresh and editor clearing are skipped, so the current edits remain
                // visible.
                if (quickRecovery != null && !quickRecovery.AcceptedContentMatchesRequest)
                {
                    quickAcceptedReview = true;
                    SetQuickJournalStatus(QuickText("القيد رقم ", "Entry ") + acceptedId + QuickText(
                        " معتمد ببيانات مختلفة؛ لم تعتمد التعديلات الحالية. راجع القيد المحفوظ واختر جديد.",
                        " was accepted with different data; these edits were not accepted. Review the saved entry and choose New."));
                    return acceptedId;
                }
                // Presentation failures after acceptance are reported with the saved id and a
                // warning not to save again. They do not change the returned id.
                try { await CompleteSavedQuickJournalPresentationAsync(acceptedId, read: read).ConfigureAwait(true); }
                catch (Exception ex)
                {
                    if (!IsDisposed && !Disposing) ShowQuickJournalPresentationIssue(ex, QuickText("تحديث الشاشة", "refreshing the screen"));
                }
                // A recovery cleanup error still counts as acceptance. The user is told that New
                // retries the cleanup without posting again.
                if (quickRecovery != null && quickRecovery.CleanupError != null)
                {
                    SetQuickJournalStatus(QuickText(
                        "القيد معتمد؛ تعذر تنظيف سجل الاستعادة. اختر جديد لإعادة التنظيف دون ترحيل آخر.",
                        "The entry is accepted; recovery cleanup failed. Choose New to retry cleanup without posting again."));
                    if (!previewMode) AppDiagnostics.Log("QuickJournalRecoveryCleanup", quickRecovery.CleanupError);
                }
                return acceptedId;
            }
            finally
            {
                // The busy flag is cleared first, so the recovery lock computed below sees the
                // form as idle.
                quickWriteBusy = false;
                if (!IsDisposed && !Disposing)
                {
                    Editor.Enabled = editorEnabled; Grid.Enabled = gridEnabled; quickActions.Enabled = actionsEnabled;
                    // An expired context clears the form. Otherwise the lock is applied again from
                    // the recovery's latest state.
                    if (!IsQuickCurrent(writeContext)) InvalidateQuickContext();
                    else if (quickRecovery != null) ApplyQuickRecoveryLock();
                }
            }
        }

        // Shared by the Save handler.
        internal bool TryReadQuickManualInput(out decimal value, out string debitCode, out string creditCode)
        {
            // The outputs start at zero and empty, so they are defined on every false return.
            value = 0;
            debitCode = creditCode = string.Empty;
            if (!EnsureQuickEditor()) return false;
            debitCode = SelectedAccount(debitAccount);
            creditCode = SelectedAccount(creditAccount);
            // Amount text is normalized, then parsed with the current culture. Unparsable text,
            // zero and negative values are rejected; for example, "0" parses but fails the value
            // <= 0 check.
            if (!decimal.TryParse(NumericInputNormalizer.Normalize(amount.Text.Trim()), out value) || value <= 0)
            {
                SetQuickJournalStatus(QuickText("أدخل مبلغًا موجبًا وصحيحًا قبل حفظ القيد.", "Enter a valid positive amount before saving."));
                if (!previewMode) amount.Focus();
                return false;
            }
            // Checks run in this order: amount, presence of both accounts, then different
            // accounts. Only the first problem is reported.
            if (string.IsNullOrWhiteSpace(debitCode) || string.IsNullOrWhiteSpace(creditCode))
            {
                SetQuickJournalStatus(QuickText(
                    "اختر الحساب المدين والحساب الدائن قبل حفظ القيد.",
                    "Choose both debit and credit accounts before saving."));
                return false;
            }
            // Codes are compared ignoring case, so codes that differ only in letter case count as
            // the same account.
            if (string.Equals(debitCode, creditCode, StringComparison.OrdinalIgnoreCase))
            {
                SetQuickJournalStatus(QuickText(
                    "اختر حسابين مختلفين للمدين والدائن قبل حفظ القيد.",
                    "Choose different debit and credit accounts before saving."));
                if (!previewMode) creditAccount.Focus();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records the saved id, announces it, and clears the amount and description (or runs an
        /// injected clearEditor) before reloading history. Account picks are kept. The id is stored
        /// before the disposal check, so later status messages still carry it.
        /// </summary>
        internal async Task CompleteSavedQuickJournalPresentationAsync(int savedId, Action clearEditor = null,
            Func<JournalHistoryReadRequest, Task<DataTable>> read = null)
        {
            // Only positive ids count as saved entries.
            if (savedId <= 0) throw new ArgumentOutOfRangeException(nameof(savedId));
            acceptedQuickJournalId = savedId;
            if (IsDisposed) return;
            SetQuickJournalStatus(QuickText("تم حفظ القيد رقم ", "Journal entry saved: ") + savedId + ".");
            try
            {
                if (clearEditor != null) clearEditor();
                else
                {
                    amount.Text = string.Empty;
                    description.Clear();
                }
            }
            catch (Exception ex)
            {
                // A clearing failure is reported with the saved id, and the history refresh is
                // skipped.
                ShowQuickJournalPresentationIssue(ex, QuickText("تنظيف حقول الشاشة", "clearing the editor"));
                return;
            }
            await RefreshQuickJournalHistoryAsync(read).ConfigureAwait(true);
        }

        protected override async void LoadData()
        {
            // A reload requested by the host refreshes history only; preview keeps its static
            // rows.
            if (!previewMode) await RefreshQuickJournalHistoryAsync().ConfigureAwait(true);
        }
        /// <summary>
        /// Reads history for the current date range and source and binds it to the grid. The read
        /// source is chosen in this order: an injected cancellable read, an injected plain read,
        /// then the service with the cancellation token. Only a successful bind updates
        /// quickHistoryCurrent and quickAcceptedFilters. The previous grid table is disposed only
        /// after the new one is bound.
        /// </summary>
        internal async Task RefreshQuickJournalHistoryAsync(
            Func<JournalHistoryReadRequest, Task<DataTable>> read = null,
            Func<JournalHistoryReadRequest, CancellationToken, Task<DataTable>> cancellableRead = null)
        {
            // Expired editor or history contexts clear the form before the read starts.
            if (quickEditorCurrent != null && !IsQuickCurrent(quickEditorCurrent) || quickHistoryCurrent != null && !IsQuickCurrent(quickHistoryCurrent)) InvalidateQuickContext();
            CancelQuickReads(false);
            var cancellation = new CancellationTokenSource();
            quickHistoryCancellation = cancellation;
            int generation = ++quickLoadGeneration;
            Func<bool> current = null;
            DataTable loadedTable = null;
            JournalHistoryReadRequest filters = null;
            try
            {
                current = CaptureQuickContext(history: true);
                if (!IsQuickCurrent(current)) { InvalidateQuickContext(); return; }
                // Invalid or reversed dates stop the refresh with a message and keep the
                // saved-entry prefix when an entry was accepted; for example, a start after the
                // end sends no read.
                if (!AntdDateInput.TryRead(fromDate, out var from) || !AntdDateInput.TryRead(toDate, out var to) || from > to)
                { SetQuickJournalStatus((acceptedQuickJournalId > 0 ? QuickText("تم حفظ القيد رقم ", "Journal entry saved: ") + acceptedQuickJournalId + ". " : "") + QuickText("اختر تاريخ بداية ونهاية صحيحين لتحديث السجل.", "Choose a valid start and end date to refresh history.")); return; }
                // The filters are captured before the await, so the accepted filters describe this
                // read and not later edits.
                filters = new JournalHistoryReadRequest(from, to, source.Text);
                DataTable table = await (cancellableRead != null
                    ? cancellableRead(filters, cancellation.Token)
                    : read != null ? read(filters)
                    : JournalEntriesQuickReadService.LoadAsync(filters, cancellation.Token))
                    .ConfigureAwait(true);
                loadedTable = table;
                // A result from a disposed form, a superseded generation or a cancelled read is
                // disposed without being shown.
                if (IsDisposed || generation != quickLoadGeneration || cancellation.IsCancellationRequested)
                {
                    loadedTable?.Dispose();
                    return;
                }
                if (!IsQuickCurrent(current))
                {
                    loadedTable?.Dispose();
                    InvalidateQuickContext();
                    return;
                }
                if (table == null) throw new InvalidOperationException("لم تُرجع قراءة سجل القيود بيانات صالحة.");
                var previousGridTable = Grid.DataSource as DataTable;
                Grid.DataSource = table;
                quickHistoryCurrent = current;
                quickAcceptedFilters = filters;
                // The old table is disposed only after the grid switches, and not when the read
                // returned the same instance.
                if (!ReferenceEquals(previousGridTable, table)) previousGridTable?.Dispose();
                var status = table.Rows.Count == 0
                    ? QuickText("لا توجد قيود في النطاق المحدد.", "No journal entries in the selected range.")
                    : QuickText("تم تحديث سجل القيود.", "Journal history refreshed.");
                // The saved-entry prefix keeps the last accepted id visible across refreshes.
                SetQuickJournalStatus((acceptedQuickJournalId > 0 ? QuickText("تم حفظ القيد رقم ", "Journal entry saved: ") + acceptedQuickJournalId + ". " : string.Empty) + status);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // Failures of a superseded read produce no message.
                if (IsDisposed || generation != quickLoadGeneration) return;
                // A table that was loaded but never bound is disposed here.
                if (loadedTable != null && !ReferenceEquals(loadedTable, Grid.DataSource)) loadedTable.Dispose();
                if (!IsQuickCurrent(current)) InvalidateQuickContext();
                else ShowQuickJournalPresentationIssue(ex, QuickText("تحديث السجل", "refreshing history"));
            }
            finally
            {
                // Keep a newer in-flight handle installed.
                if (ReferenceEquals(quickHistoryCancellation, cancellation))
                    quickHistoryCancellation = null;
                cancellation.Dispose();
            }
        }

        private void SetQuickJournalStatus(string text)
        {
            // Setting the text also triggers the status relayout through the TextChanged handler.
            if (IsDisposed) return;
            quickStatus.Text = text;
            // The accessible description is replaced here, which also drops any support code
            // appended earlier.
            quickStatus.AccessibleDescription = text;
        }

        private void ShowQuickJournalPresentationIssue(Exception error, string step)
        {
            if (IsDisposed) return;
            // After acceptance, the message warns against saving the same entry again. Before
            // acceptance, it says the previous history remains visible.
            SetQuickJournalStatus(acceptedQuickJournalId > 0
                ? QuickText("تم حفظ القيد رقم ", "Journal entry saved: ") + acceptedQuickJournalId + QuickText(". تعذر ", ". Could not complete ") + step + QuickText(". لا تعد حفظ القيد نفسه.", ". Do not save the same entry again.")
                : QuickText("تعذر ", "Could not complete ") + step + QuickText(". بقي السجل السابق ظاهرًا؛ أعد محاولة التحديث.", ". The previous history remains; retry refresh."));
            // Outside preview, the logged support code is appended only to the accessible
            // description and is not shown in the visible text.
            if (!previewMode) quickStatus.AccessibleDescription += " رمز الدعم: " + AppDiagnostics.Log("QuickJournalPresentation", error);
        }

        private void BuildEditor()
        {
            // Fields appear in call order. Refresh, Save and New are placed by AddAntdQuickAction
            // into the bottom action panel, not into the editor.
            AddQuickField("من تاريخ", fromDate);
            AddQuickField("إلى تاريخ", toDate);
            AddQuickField("المصدر", source);
            AddAntdQuickAction("quickJournalRefresh", "تحديث", AppIcon.Refresh, ReloadQuickWorkspace);
            AddSeparator("إضافة قيد يدوي سريع");
            AddQuickField("حساب مدين", debitAccount);
            AddQuickField("حساب دائن", creditAccount);
            AddQuickField("المبلغ", amount);
            AddQuickField("البيان", description);
            AddAntdQuickAction("quickJournalSave", "حفظ القيد", AppIcon.Save, SaveManualEntry);
            AddAntdQuickAction("quickJournalNew", "جديد", AppIcon.Add, NewQuickDraft);
        }

        private void AddQuickField(string caption, Control input)
        {
            // Text boxes and combo boxes are undocked and wrapped in native frames named after the
            // input. Other inputs are added directly.
            Control frame = input;
            if (input is TextBox textBox)
            {
                textBox.Dock = DockStyle.None; textBox.MinimumSize = Drawing.Size.Empty;
                frame = DesktopComponents.NativeTextFrame(textBox, input.Name + "Frame", false);
            }
            else if (input is ComboBox comboBox)
            {
                comboBox.Dock = DockStyle.None; comboBox.MinimumSize = Drawing.Size.Empty;
                frame = DesktopComponents.NativeSelectFrame(comboBox, input.Name + "Frame", caption, false, false);
            }
            AddField(caption, frame);
        }

        // AutoGenerateColumns: use bilingual DataPropertyName/Name (transform-safe).
        private void ApplyQuickHistoryHeadings()
        {
            Grid.Tag = UiTheme.PreserveLocalizedGridDirection;
            // Grid direction follows the current language each time headings are applied.
            Grid.RightToLeft = quickLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            foreach (DataGridViewColumn column in Grid.Columns)
            {
                // Columns are matched by data property name, falling back to Name, so translation
                // always starts from the Arabic data column names whatever HeaderText currently
                // shows. Columns with other names keep their header.
                string key = string.IsNullOrEmpty(column.DataPropertyName) ? column.Name : column.DataPropertyName;
                switch (key)
                {
                    case "رقم القيد": column.HeaderText = QuickText(key, "Entry no."); break;
                    case "التاريخ": column.HeaderText = QuickText(key, "Date"); break;
                    case "المصدر": column.HeaderText = QuickText(key, "Source"); break;
                    case "مدين": column.HeaderText = QuickText(key, "Debit"); break;
                    case "دائن": column.HeaderText = QuickText(key, "Credit"); break;
                    case "البيان": column.HeaderText = QuickText(key, "Description"); break;
                }
            }
        }

        private void ReleaseQuickRecovery()
        {
            // A running recovery execution is cancelled before the recovery is disposed;
            // ExecuteQuickRecoveryAsync disposes its own token source.
            quickRecoveryCancellation?.Cancel();
            quickRecovery?.Dispose();
            quickRecovery = null;
        }

        private bool InitializeQuickRecovery()
        {
            // Opens recovery once per context; preview and an existing recovery return true at
            // once. Otherwise it creates a submission-status reader and a post writer, requires
            // native asynchronous posting and both sessions to be current, and opens a pending
            // store in local application data, keyed by the reader's context and the Manual
            // source. Posting and status checks stay valid only while both sessions are current.
            // Any failure disposes what was created and returns false.
            if (previewMode || quickRecovery != null) return true;
            JournalPendingStore store = null;
            try
            {
                var reader = ApplicationServices.CreateJournalSubmissionStatusSession();
                var writer = ApplicationServices.CreateJournalPostSessionForEditor(() => !IsDisposed && !Disposing);
                var native = writer.Service as IAsyncJournalPostService;
                // A writer without native asynchronous posting is refused before any store is
                // opened, so nothing is sent.
                if (native == null) throw new InvalidOperationException("لا تتوفر كتابة القيود الأصلية غير المتزامنة؛ لم يرسل الحفظ.");
                if (!reader.IsCurrent || !writer.IsCurrent) throw new UnauthorizedAccessException("لا تملك صلاحية استعادة القيد.");
                store = new JournalPendingStore(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "pending-journals", "quick"),
                    reader.ContextKey, "Manual");
                quickRecovery = new JournalOperationRecovery(store,
                    () => reader.IsCurrent && writer.IsCurrent,
                    async (JournalPostRequest request, CancellationToken token) =>
                    {
                        // A request without a currency code is refused before posting, and the
                        // request is kept.
                        if (request.ExpectedSystemCurrencyCode == null)
                            throw new InvalidOperationException("هذا طلب قيد سريع قديم بلا عملة موثقة؛ لم يرسل حفظ. احتفظ به وراجع عملته.");
                        return (await native.PostAsync(request, writer.Actor, token).ConfigureAwait(false)).Id;
                    },
                    (JournalSubmissionStatusRequest request, CancellationToken token) => reader.Service.FindAsync(request, reader.Actor, token));
                // The recovery now owns the store, so the local is cleared to keep the catch block
                // from disposing it.
                store = null;
                // A request found in the store is loaded into the editor. A request that fails
                // validation throws into the catch block, so recovery is not opened.
                if (quickRecovery.Pending != null) RestoreQuickPending();
                ApplyQuickRecoveryLock();
                return true;
            }
            catch (Exception ex)
            {
                store?.Dispose();
                ReleaseQuickRecovery();
                SetQuickJournalStatus(QuickText(
                    "تعذر فتح سجل استعادة القيد السريع. لم يُرسل حفظ؛ أغلق النافذة الأخرى إن كانت تستخدم المسودة نفسها.",
                    "Could not open quick journal recovery. Nothing was sent; close another window using the same draft."));
                if (!previewMode && !IsDisposed && !Disposing) UiTheme.ShowOperationIssue(this, "استعادة القيد السريع", ex);
                return false;
            }
        }

        private void RestoreQuickPending()
        {
            // Loads a pending request into the editor. The request must be something this form
            // could produce: Manual source, exactly two lines, a positive debit on the first line,
            // an equal credit on the second, no cost centers, and each line's description equal to
            // the request's. Otherwise it throws before any field changes; the currency code is
            // copied first. For example, lines (1000, debit 50) and (2000, credit 50) pass.
            var request = quickRecovery.Pending.Request;
            quickSystemCurrencyCode = request.ExpectedSystemCurrencyCode;
            if (request.SourceType != "Manual" || request.Lines.Count != 2
                || request.Lines[0].Debit <= 0 || request.Lines[0].Credit != 0
                || request.Lines[1].Credit != request.Lines[0].Debit || request.Lines[1].Debit != 0
                || request.Lines.Any(line => line.CostCenterId.HasValue || line.Description != request.Description))
                throw new InvalidOperationException("الطلب المحفوظ لا يطابق حقول القيد السريع؛ لم تُغيّر بياناته ولم يُرسل حفظ.");
            SelectPendingQuickAccount(debitAccount, request.Lines[0].AccountCode);
            SelectPendingQuickAccount(creditAccount, request.Lines[1].AccountCode);
            // The amount is written in the current culture, which is also the culture used to
            // parse it when saving.
            amount.Text = request.Lines[0].Debit.ToString(CultureInfo.CurrentCulture);
            description.Text = request.Description ?? string.Empty;
            SetQuickJournalStatus(QuickText(
                "استُعيد طلب القيد السريع دون إرساله. اختر حفظ للتحقق من اعتماده أو إعادة الطلب نفسه.",
                "The quick journal request was restored without sending it. Save checks acceptance or retries the same request."));
        }

        private static void SelectPendingQuickAccount(ComboBox field, string code)
        {
            // Selects the first item that starts with the code followed by " - ". Without a match
            // the selection is cleared and the raw code is shown. For example, code 10 does not
            // match "1000 - Cash", because the separator must follow the code directly.
            var match = field.Items.Cast<object>().Select(item => Convert.ToString(item))
                .FirstOrDefault(item => item.StartsWith(code + " - ", StringComparison.Ordinal));
            var index = match == null ? -1 : field.Items.IndexOf(match);
            field.SelectedIndex = index;
            if (index < 0) field.Text = code;
        }

        private void ApplyQuickRecoveryLock()
        {
            if (IsDisposed || Disposing) return;
            // Fields are editable unless the form is in review mode or holds a pending request
            // that cannot be corrected. In that case the account pickers are disabled, while
            // amount and description stay enabled but read-only. Everything is off until options
            // are ready and while a write runs.
            var editable = !quickAcceptedReview && (quickRecovery == null || quickRecovery.Pending == null || quickRecovery.CanCorrectRejected);
            Editor.Enabled = quickOptionsReady && !quickWriteBusy;
            debitAccount.Enabled = creditAccount.Enabled = quickOptionsReady && editable && !quickWriteBusy;
            amount.Enabled = description.Enabled = quickOptionsReady && !quickWriteBusy;
            amount.ReadOnly = description.ReadOnly = !editable;
            var fresh = quickActions.Controls["quickJournalNew"];
            // New stays available when nothing is pending, when the pending request can be
            // corrected, or when it was already accepted and only cleanup remains.
            if (fresh != null)
                fresh.Enabled = quickOptionsReady && !quickWriteBusy
                    && (quickRecovery == null || quickRecovery.Pending == null || quickRecovery.CanCorrectRejected || quickRecovery.AcceptedId > 0);
        }

        private void NewQuickDraft()
        {
            // With an accepted pending request, cleanup is retried first. If a request is still
            // pending and cannot be corrected, the draft is kept and the user is told to Save.
            // Otherwise the amount, description, review flag and saved id are cleared, and the
            // account picks stay.
            if (quickWriteBusy || !EnsureQuickEditor()) return;
            if (quickRecovery != null && quickRecovery.Pending != null)
            {
                // Successful cleanup clears Pending, which lets the draft reset continue below.
                if (quickRecovery.AcceptedId > 0) quickRecovery.RetryAcceptedCleanup();
                if (quickRecovery.Pending != null && !quickRecovery.CanCorrectRejected)
                {
                    SetQuickJournalStatus(QuickText(
                        "احتُفظ بالطلب. اختر حفظ للتحقق من اعتماده؛ لا تنشئ قيدًا بديلًا.",
                        "The request was retained. Save checks acceptance; do not create a replacement entry."));
                    return;
                }
            }
            quickAcceptedReview = false;
            amount.Text = string.Empty;
            description.Clear();
            acceptedQuickJournalId = 0;
            SetQuickJournalStatus(quickRecovery != null && quickRecovery.CanCorrectRejected
                ? QuickText("صحح الطلب المرفوض؛ سيبقى معرّفه وتاريخه الأصليان.", "Correct the rejected request; its original identity and date are retained.")
                : QuickText("تم تجهيز قيد جديد.", "Ready for a new journal entry."));
            ApplyQuickRecoveryLock();
        }

        private async Task<int> ExecuteQuickRecoveryAsync(JournalOperationRecovery recovery)
        {
            // The token source is published so ReleaseQuickRecovery can cancel a running
            // execution. The finally block clears the field only if it still holds this source.
            var cancellation = new CancellationTokenSource();
            quickRecoveryCancellation = cancellation;
            try
            {
                return await recovery.ExecuteAsync(cancellation.Token).ConfigureAwait(true);
            }
            finally
            {
                if (ReferenceEquals(quickRecoveryCancellation, cancellation)) quickRecoveryCancellation = null;
                cancellation.Dispose();
            }
        }

        private async Task<int> SaveQuickEntryAsync()
        {
            // After the editor, preview, busy, review and permission checks, recovery is opened.
            // An accepted id with a pending request only retries cleanup and returns that id
            // without posting. With nothing pending, a new request dated now is prepared. A
            // correctable rejected request is rebuilt with its original date and source id. An
            // uncertain pending request is sent unchanged.
            if (!EnsureQuickEditor() || previewMode || quickWriteBusy) return 0;
            if (quickAcceptedReview)
            {
                SetQuickJournalStatus(QuickText(
                    "القيد معتمد ببيانات مختلفة؛ راجع القيد المحفوظ واختر جديد للمتابعة.",
                    "The entry was accepted with different data. Review the saved entry and choose New to continue."));
                return 0;
            }
            if (!PermissionService.EnsureAllowed(AppOperation.PostAccountingEntry, this)) return 0;
            try
            {
                if (!InitializeQuickRecovery()) return 0;
                if (quickRecovery.AcceptedId > 0 && quickRecovery.Pending != null)
                {
                    quickRecovery.RetryAcceptedCleanup();
                    ApplyQuickRecoveryLock();
                    SetQuickJournalStatus(QuickText(
                        "القيد معتمد؛ لم يُرسل ترحيل آخر. اختر جديد بعد تنظيف سجل الاستعادة.",
                        "The entry is accepted; no new posting was sent. Choose New after recovery cleanup."));
                    return quickRecovery.AcceptedId;
                }
                if (quickRecovery.Pending == null || quickRecovery.CanCorrectRejected)
                {
                    if (!TryReadQuickManualInput(out var value, out var debitCode, out var creditCode)) return 0;
                    var text = description.Text;
                    // The debit account gets the amount as a debit and the credit account gets it
                    // as a credit, both with the description and no cost center. For example, 250
                    // from 1000 to 2000 gives (1000, 250, 0) and (2000, 0, 250), which matches
                    // what RestoreQuickPending accepts.
                    var lines = new[]
                    {
                        new JournalLineValues(debitCode, value, 0m, text, null),
                        new JournalLineValues(creditCode, 0m, value, text, null)
                    };
                    if (quickRecovery.CanCorrectRejected)
                        quickRecovery.CorrectRejected(JournalPendingRequest.Restore(new JournalPostRequest(
                            quickRecovery.Pending.Request.Date, "Manual", quickRecovery.Pending.Request.SourceId, text, lines, quickSystemCurrencyCode)));
                    else
                        quickRecovery.Prepare(JournalPendingRequest.Create(DateTime.Now, "Manual", text, lines, quickSystemCurrencyCode));
                }
                ApplyQuickRecoveryLock();
                // The recovery is captured in a local, so the write executes the instance prepared
                // here even if the field is released meanwhile.
                var recovery = quickRecovery;
                return await RunQuickJournalWriteAsync(() => ExecuteQuickRecoveryAsync(recovery)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Errors while preparing are reported here and return 0. Errors from the write
                // itself are handled inside RunQuickJournalWriteAsync.
                if (!IsDisposed && !Disposing) UiTheme.ShowOperationIssue(this, "التحقق من القيد السريع", ex);
                return 0;
            }
        }
    }
}
