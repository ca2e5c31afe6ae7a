/*
 * Edits one receipt or payment voucher in a Windows Forms window. It loads account options and the
 * system currency, checks the date, amount and account, hands a post request to a recovery object
 * that runs the write, and then reloads the voucher history grid. Each asynchronous step captures
 * a context check and a generation counter; a result that arrives after the counter moved is
 * dropped, and a lapsed context wipes the draft through InvalidateVoucherContext. The busy and
 * ready flags feed SetVoucherAvailability, which runs again after each state change. Captions and
 * direction are reapplied on show, activation, DPI change and after loads, in Arabic or English
 * per window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using Label = System.Windows.Forms.Label;

namespace telvitia
{
    public partial class VoucherForm : AccountingDataForm
    {
        /// <summary>
        /// Read for the window title (substrings "Payment" and "Multi"), the history query and
        /// every post request.
        /// </summary>
        private readonly string voucherType;
        /// <summary>
        /// Stays zero because nothing assigns it, so TryReadVoucherDate adds no time and a picked
        /// date is posted at midnight.
        /// </summary>
        private readonly TimeSpan voucherTimeOfDay = TimeSpan.Zero;
        private readonly DatePicker voucherDate;
        private readonly TextBox party;
        private readonly ComboBox account;
        private readonly Input amount;
        private readonly TextBox notes;
        private readonly Label voucherStatus;
        /// <summary>
        /// In preview the editor reads no options, opens no recovery and keeps the save button
        /// disabled.
        /// </summary>
        private readonly bool voucherPreview;
        /// <summary>
        /// Fixed at construction; every VoucherText call uses it to choose English over Arabic for
        /// this window only.
        /// </summary>
        private readonly bool voucherLeftToRight;
        /// <summary>
        /// The write-busy flag covers RunVoucherWriteAsync. The presentation-pending flag marks the
        /// refresh after a committed write so closing is allowed. The invalidating flag makes a
        /// nested reset return at once. The history-loading flag covers the grid read.
        /// </summary>
        private bool voucherWriteBusy, voucherPresentationPending, voucherOptionsReady, voucherInvalidating, voucherHistoryLoading;
        /// <summary>
        /// The load generation guards history reads and is also bumped by writes, resets and
        /// closing. The options generation guards option reads. acceptedVoucherId feeds status text
        /// and is cleared on reset. knownCommittedVoucherId is not cleared by a reset.
        /// </summary>
        private int voucherLoadGeneration, voucherOptionsGeneration, acceptedVoucherId, knownCommittedVoucherId;
        /// <summary>
        /// Context check that the editor's current options were loaded under. It is null before the
        /// first load and after a reset, and EnsureVoucherEditor treats null as lapsed.
        /// </summary>
        private Func<bool> voucherEditorCurrent;
        /// <summary>
        /// Trimmed, upper-case code from the last options load; null until then and after a reset.
        /// CreateVoucherRequest refuses to build a request without it.
        /// </summary>
        private string voucherSystemCurrencyCode;
        /// <summary>
        /// Each source belongs to the load that created it. That load disposes it, and clears this
        /// field only if the field still points to its own instance.
        /// </summary>
        private CancellationTokenSource voucherOptionsCancellation;
        private CancellationTokenSource voucherHistoryCancellation;
        /// <summary>
        /// Opened lazily for non-preview editors with post permission; released on reset, on close
        /// or when another recovery is attached.
        /// </summary>
        private VoucherEditorRecovery voucherRecovery;

        /// <summary>
        /// Public entry point: not a preview, and the window follows the application direction.
        /// </summary>
        public VoucherForm(string type) : this(type, false, null)
        {
        }

        /// <summary>
        /// Builds a short receipt or payment voucher editor for the given type. A preview shows the
        /// editor without reading options or saving; leftToRight overrides the application
        /// direction for this window only.
        /// </summary>
        internal VoucherForm(string type, bool preview, bool? leftToRight = null)
            : base(GetVoucherTitle(type))
        {
            voucherType = type;
            voucherPreview = preview;
            // A null override falls back to the application-wide direction read at construction.
            voucherLeftToRight = leftToRight ?? UiDirection.IsLeftToRight;
            voucherDate = DesktopComponents.DatePicker("legacyVoucherDate", "تاريخ السند", DateTime.Today);
            // These are the standard DateTimePicker bounds (MinimumDateTime is 1 January 1753), so
            // any value the picker accepts stays in that range.
            voucherDate.MinDate = new DateTime(1753, 1, 1);
            voucherDate.MaxDate = DateTimePicker.MaximumDateTime;
            party = CreateLegacyVoucherText("legacyVoucherParty", "الطرف");
            account = new ComboBox { Name = "legacyVoucherAccount", DropDownStyle = ComboBoxStyle.DropDownList, Font = AppFonts.Create(10F) };
            amount = DesktopComponents.Input("legacyVoucherAmount", "المبلغ");
            notes = CreateLegacyVoucherText("legacyVoucherNotes", "ملاحظات");
            voucherStatus = new Label();
            // Must run before ApplyVoucherPresentation. Presentation finds the footer and buttons
            // by name and returns early while voucherStatus has no parent.
            BuildEditor();
            // Added after the helper's own handler, so the window's direction is applied last on
            // each text change.
            party.TextChanged += OnVoucherTextChanged;
            notes.TextChanged += OnVoucherTextChanged;
            // Ctrl+C on the history goes through SelectedVoucherHistoryText only.
            Grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
            Grid.KeyDown += OnVoucherGridKeyDown;
            Grid.CellFormatting += OnVoucherGridCellFormatting;
            Grid.RightToLeftChanged += OnVoucherGridRightToLeftChanged;
            Shown += OnVoucherShown;
            Activated += OnVoucherActivated;
            ControlDpi.WhenChanged(this, OnVoucherPresentationChanged);
            FormClosing += OnVoucherFormClosing;
            FormClosed += OnVoucherFormClosed;
            // A logout or login elsewhere clears the draft of the old session at once.
            UiSessionSubscription.Attach(this, CheckVoucherContext);
            // A preview reads no options, so its editor is ready at once for the login it opened
            // under; a later logout or login still clears it through the context check.
            if (preview) { voucherEditorCurrent = CaptureVoucherContext(); voucherOptionsReady = true; }
            // Outside preview, voucherOptionsReady is still false here, so the editor starts
            // disabled until the Shown handler loads options.
            ApplyVoucherPresentation();
            SetVoucherAvailability();
        }

        /// <summary>
        /// The two-text overload picks a literal English text; the one-text overload translates the
        /// Arabic text through the catalog.
        /// </summary>
        private string VoucherText(string arabic, string english) => voucherLeftToRight ? english : arabic;
        private string VoucherText(string text) => voucherLeftToRight ? UiLanguageCatalog.Translate(text) : text;

        /// <summary>
        /// Outside preview the check is the history read session's IsCurrent. In preview without a
        /// login the check is constant true. With a login it compares the session revision captured
        /// now: revision 7 captured and 8 later makes the check false.
        /// </summary>
        private Func<bool> CaptureVoucherContext()
        {
            if (!voucherPreview)
            {
                var session = ApplicationServices.CreateVoucherHistoryReadSession();
                return () => session.IsCurrent;
            }
            if (!SessionContext.IsAuthenticated) return () => true;
            long revision = SessionContext.CurrentSessionRevision;
            return () => SessionContext.IsAuthenticated && SessionContext.CurrentSessionRevision == revision;
        }

        private bool VoucherContextCurrent(Func<bool> current)
        {
            // A null check or one that throws counts as lapsed, so callers need no try block of
            // their own.
            try { return current != null && current(); }
            catch { return false; }
        }

        /// <summary>
        /// Only requests cancellation; each load disposes its own source in its finally block.
        /// </summary>
        private void CancelVoucherReads()
        {
            foreach (var cancellation in new[] { voucherOptionsCancellation, voucherHistoryCancellation })
                if (cancellation != null && !cancellation.IsCancellationRequested) cancellation.Cancel();
        }

        /// <summary>
        /// Derives every control's enabled state from the flags, so it must be rerun after any flag
        /// changes. Save also needs post permission and a non-preview window. Refresh is blocked
        /// only by a write, so the user can reload after a lapsed context. The recovery lock is
        /// applied last and can only narrow the result.
        /// </summary>
        private void SetVoucherAvailability()
        {
            // Disposed forms must not be touched; callbacks from finished loads can arrive after
            // close.
            if (IsDisposed || Disposing) return;
            bool contextReady = voucherOptionsReady && VoucherContextCurrent(voucherEditorCurrent);
            Editor.Enabled = contextReady && !voucherWriteBusy;
            account.Enabled = contextReady && !voucherWriteBusy;
            Grid.Enabled = contextReady && !voucherWriteBusy && !voucherHistoryLoading;
            var save = Controls.Find("legacyVoucherSave", true).FirstOrDefault();
            if (save != null)
                save.Enabled = contextReady && !voucherPreview && !voucherWriteBusy
                    && !voucherHistoryLoading && PermissionService.CanExecute(AppOperation.PostCashVoucher);
            var refresh = Controls.Find("legacyVoucherRefresh", true).FirstOrDefault();
            if (refresh != null) refresh.Enabled = !voucherWriteBusy;
            ApplyVoucherRecoveryLock();
        }

        /// <summary>
        /// Returns the editor to an empty draft with no options. Bumping both generations makes any
        /// load still in flight throw its result away. The recovery is released, and the draft
        /// stays disabled until options are loaded again.
        /// </summary>
        private void InvalidateVoucherContext()
        {
            if (voucherInvalidating || IsDisposed) return;
            voucherInvalidating = true;
            try
            {
                voucherLoadGeneration++;
                voucherOptionsGeneration++;
                CancelVoucherReads();
                ReleaseVoucherRecovery();
                voucherOptionsReady = false;
                voucherSystemCurrencyCode = null;
                voucherEditorCurrent = null;
                acceptedVoucherId = 0;
                account.Items.Clear();
                account.Text = string.Empty;
                voucherDate.Value = DateTime.Today;
                party.Clear();
                amount.Text = string.Empty;
                notes.Clear();
                // Detaches the grid first, then the using block disposes the old table; a null
                // source is skipped by using.
                using (var table = Grid.DataSource as DataTable) Grid.DataSource = null;
                Grid.ClearSelection();
                SetVoucherAvailability();
                SetVoucherStatus(VoucherText("تغيرت جلسة السند أو صلاحيتها. حدّث الخيارات للبدء بمسودة فارغة."), true);
            }
            finally { voucherInvalidating = false; }
        }

        /// <summary>
        /// True only when options are loaded and their context is still current. On false the draft
        /// has already been reset, so callers must stop.
        /// </summary>
        private bool EnsureVoucherEditor()
        {
            if (IsDisposed || Disposing || voucherInvalidating) return false;
            if (voucherOptionsReady && VoucherContextCurrent(voucherEditorCurrent)) return true;
            InvalidateVoucherContext();
            return false;
        }

        /// <summary>
        /// Set as soon as a write returns a positive id, even if presentation fails or the context
        /// lapses afterwards.
        /// </summary>
        internal int KnownCommittedVoucherId => knownCommittedVoucherId;

        /// <summary>
        /// Builds one tab-separated line from the current row, in column index order. Values use
        /// the invariant culture and null or DBNull become empty; decimal 1500.5 gives "1500.5".
        /// Returns null while busy, while loading, with no editor context or on the new-row
        /// placeholder.
        /// </summary>
        internal string SelectedVoucherHistoryText()
        {
            if (voucherWriteBusy || voucherHistoryLoading || !EnsureVoucherEditor()) return null;
            var row = Grid.CurrentRow;
            if (row == null || row.IsNewRow) return null;
            return string.Join("\t", Grid.Columns.Cast<DataGridViewColumn>().OrderBy(column => column.Index).Select(column =>
            {
                object value = row.Cells[column.Index].Value;
                return value == null || value == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
            }));
        }

        /// <summary>
        /// Uses the application direction, not the window override; the window handler and
        /// ApplyVoucherPresentation correct it for this window.
        /// </summary>
        private static TextBox CreateLegacyVoucherText(string name, string caption)
        {
            var input = new TextBox
            {
                Name = name,
                AccessibleName = caption,
                Font = AppFonts.Create(10F),
                RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes,
                TextAlign = UiDirection.IsLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right
            };
            input.TextChanged += (sender, args) => UiDirection.ApplyContentDirection(input, UiDirection.IsLeftToRight);
            return input;
        }

        /// <summary>
        /// Returns false when the picker text cannot be read as a date, leaving date at whatever
        /// the reader set.
        /// </summary>
        internal bool TryReadVoucherDate(out DateTime date)
        {
            if (!AntdDateInput.TryRead(voucherDate, out date)) return false;
            date = date.Add(voucherTimeOfDay);
            return true;
        }

        /// <summary>
        /// After the load it checks cancellation first, then whether the session changed meanwhile.
        /// A changed session raises UnauthorizedAccessException, which reaches the general error
        /// path of LoadVoucherOptionsAsync.
        /// </summary>
        private static async Task<JournalEditorLookupSnapshot> ReadVoucherInitialAsync(CancellationToken token)
        {
            var session = ApplicationServices.CreateJournalEditorReadSession();
            var snapshot = await session.Service.LoadAsync(session.Actor, token);
            token.ThrowIfCancellationRequested();
            if (!session.IsCurrent) throw new UnauthorizedAccessException("تغيرت جلسة خيارات السند.");
            return snapshot;
        }

        /// <summary>
        /// With no delegates it reads a snapshot, opens recovery and refreshes history. initialRead
        /// replaces only the snapshot read. read supplies account texts alone and keeps the current
        /// currency code. Either delegate skips recovery and history. Returns true only when the
        /// options were applied.
        /// </summary>
        internal async Task<bool> LoadVoucherOptionsAsync(
            Func<CancellationToken, Task<IList<string>>> read = null,
            Func<CancellationToken, Task<JournalEditorLookupSnapshot>> initialRead = null)
        {
            if (voucherWriteBusy || IsDisposed) return false;
            // A draft from a lapsed session is wiped before new options arrive, so old inputs
            // never combine with a new login.
            if (voucherEditorCurrent != null && !VoucherContextCurrent(voucherEditorCurrent)) InvalidateVoucherContext();
            if (voucherOptionsCancellation != null && !voucherOptionsCancellation.IsCancellationRequested) voucherOptionsCancellation.Cancel();
            // Any later load or reset bumps this counter, which marks this run stale.
            int generation = ++voucherOptionsGeneration;
            var cancellation = new CancellationTokenSource();
            voucherOptionsCancellation = cancellation;
            Func<bool> current = CaptureVoucherContext();
            // The editor stays disabled for the whole read.
            voucherOptionsReady = false;
            SetVoucherAvailability();
            try
            {
                if (!VoucherContextCurrent(current))
                {
                    InvalidateVoucherContext();
                    return false;
                }
                // Starts from the current code so the read path, which has no snapshot, leaves the
                // currency unchanged.
                string systemCode = voucherSystemCurrencyCode;
                IList<string> accounts;
                if (read == null)
                {
                    var snapshot = await (initialRead == null ? ReadVoucherInitialAsync(cancellation.Token)
                        : initialRead(cancellation.Token));
                    if (snapshot == null) throw new InvalidOperationException("Voucher lookup source returned no snapshot.");
                    // Normalized so later comparisons ignore spacing and case; " usd " becomes
                    // "USD".
                    systemCode = snapshot.SystemCurrency.Code.Trim().ToUpperInvariant();
                    // Each item is "code - name", e.g. "1100 - Cash", which is the text matched
                    // when the selection is restored.
                    accounts = snapshot.Accounts
                        .Select(row => row.Code + " - " + row.Name)
                        .ToList();
                }
                else
                    accounts = await read(cancellation.Token);
                // A stale run returns quietly; the newer run or the reset owns the controls now.
                if (IsDisposed || generation != voucherOptionsGeneration) return false;
                cancellation.Token.ThrowIfCancellationRequested();
                if (!VoucherContextCurrent(current))
                {
                    InvalidateVoucherContext();
                    return false;
                }
                if (accounts == null) throw new InvalidOperationException("Voucher account source returned no result.");
                // Keeps the user's account if it is still offered. An empty choice takes the first
                // item. A choice that disappeared is cleared rather than silently replaced.
                string selected = account.Text;
                account.Items.Clear();
                foreach (string item in accounts) account.Items.Add(item);
                if (account.Items.Contains(selected)) account.SelectedItem = selected;
                else if (account.Items.Count > 0 && string.IsNullOrWhiteSpace(selected)) account.SelectedIndex = 0;
                else { account.SelectedIndex = -1; account.Text = string.Empty; }
                // A change is flagged only when an earlier code exists, an amount is typed and the
                // codes differ. The old code is then kept, so a draft of 50 typed under EGP is not
                // relabelled USD, and the status tells the user to start over.
                bool currencyChanged = !string.IsNullOrWhiteSpace(voucherSystemCurrencyCode)
                    && !string.IsNullOrWhiteSpace(amount.Text)
                    && !string.Equals(voucherSystemCurrencyCode, systemCode, StringComparison.OrdinalIgnoreCase);
                if (!currencyChanged) voucherSystemCurrencyCode = systemCode;
                amount.AccessibleDescription = VoucherText("المبلغ بعملة النظام: ") + voucherSystemCurrencyCode;
                ApplyVoucherPresentation();
                // The context is committed only after the options are applied, so
                // EnsureVoucherEditor cannot pass during a half-finished load.
                voucherEditorCurrent = current;
                voucherOptionsReady = true;
                SetVoucherAvailability();
                SetVoucherStatus(currencyChanged
                    ? VoucherText("تغيرت عملة النظام؛ بقيت المسودة بعملتها السابقة. افتح سندًا جديدًا وراجع المبلغ قبل الحفظ.")
                    : VoucherText("تم تحميل حسابات السند وعملته."), currencyChanged);
                // Recovery can restore a pending request into the fields, so it runs after the
                // accounts list exists and an account can be selected.
                if (!voucherPreview && read == null && initialRead == null) InitializeVoucherRecovery();
                if (read == null && initialRead == null) await RefreshVoucherHistoryAsync();
                ApplyVoucherRecoveryLock();
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception error)
            {
                // Errors from a stale run are ignored, and an error caused by a lapsed session
                // resets the draft instead of reporting.
                if (IsDisposed || generation != voucherOptionsGeneration) return false;
                if (!VoucherContextCurrent(current)) { InvalidateVoucherContext(); return false; }
                voucherOptionsReady = false;
                SetVoucherAvailability();
                SetVoucherStatus(VoucherText("تعذر تحميل حسابات السند. أعد التحديث."), true);
                if (!voucherPreview) UiTheme.ShowOperationIssue(this, "تحميل بيانات السند", error);
                return false;
            }
            finally
            {
                // A newer load may already have put its own source here; only this run's own
                // source is cleared.
                if (ReferenceEquals(voucherOptionsCancellation, cancellation)) voucherOptionsCancellation = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Case-insensitive substring checks, with receipt as the default: "multipayment" gives the
        /// multi payment title, and null gives the plain receipt title.
        /// </summary>
        private static string GetVoucherTitle(string type)
        {
            bool multi = type != null && type.IndexOf("Multi", StringComparison.OrdinalIgnoreCase) >= 0;
            if (type != null && type.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) >= 0)
                return multi ? "سند صرف متعدد" : "سند صرف";
            return multi ? "سند قبض متعدد" : "سند قبض";
        }

        /// <summary>
        /// Runs from the save click. The order is context check, recovery opening, retry of a
        /// pending operation, field checks, request building, Prepare, then the write through
        /// RunVoucherWriteAsync.
        /// </summary>
        private async void SaveVoucher()
        {
            if (voucherPreview || voucherWriteBusy || !EnsureVoucherEditor()) return;
            // Saving is refused when the recovery log cannot be opened; its method has already
            // shown the reason.
            if (!InitializeVoucherRecovery()) return;
            // A pending operation that cannot be corrected is resubmitted as it was recorded,
            // without rereading the fields.
            if (voucherRecovery != null && voucherRecovery.Operation.Pending != null && !voucherRecovery.Operation.CanCorrectRejected)
            {
                await RunVoucherWriteAsync(() => voucherRecovery.ExecuteAsync());
                return;
            }
            DateTime date;
            if (!TryReadVoucherDate(out date))
            {
                SetVoucherStatus(VoucherText("أدخل تاريخًا صحيحًا للسند بصيغة yyyy/MM/dd."), true);
                voucherDate.Focus();
                return;
            }
            decimal value;
            // Normalized digits are parsed with the current culture; zero, negative or unparsable
            // amounts are rejected and focus returns to the amount.
            if (!decimal.TryParse(NumericInputNormalizer.Normalize(amount.Text.Trim()), out value)
                || value <= 0)
            {
                SetVoucherStatus(VoucherText("أدخل مبلغًا موجبًا وصحيحًا."), true);
                amount.Focus();
                return;
            }
            string code = SelectedAccount(account);
            if (string.IsNullOrWhiteSpace(code))
            {
                SetVoucherStatus(VoucherText("اختر الحساب المقابل قبل حفظ السند."), true);
                account.Focus();
                return;
            }
            VoucherPostRequest request;
            try
            {
                // Throws when the currency code is missing or the context lapsed; both are
                // reported as an unavailable currency.
                request = CreateVoucherRequest(date, value, code);
            }
            catch (Exception error)
            {
                SetVoucherStatus(VoucherText("عملة السند غير متاحة؛ حدّث الخيارات قبل الحفظ."), true);
                if (!voucherPreview) UiTheme.ShowOperationIssue(this, "عملة السند", error);
                return;
            }
            try
            {
                // Prepare may reject the request; its message is shown and nothing is sent.
                voucherRecovery.Prepare(request, null);
            }
            catch (Exception error)
            {
                SetVoucherStatus(error.Message, true);
                return;
            }
            await RunVoucherWriteAsync(() => voucherRecovery.ExecuteAsync());
        }

        /// <summary>
        /// Builds the post request from the editor's party, notes and stored currency code, with
        /// the fixed arguments passed as shown. Throws when the context lapsed or no currency code
        /// is known.
        /// </summary>
        internal VoucherPostRequest CreateVoucherRequest(
            DateTime date,
            decimal value,
            string code)
        {
            if (!EnsureVoucherEditor() || string.IsNullOrWhiteSpace(voucherSystemCurrencyCode))
                throw new UnauthorizedAccessException("عملة مسودة السند غير متاحة أو جلستها تغيرت.");
            return new VoucherPostRequest(
                voucherType, date, party.Text, code, value, notes.Text, "1000", null, voucherSystemCurrencyCode);
        }

        /// <summary>
        /// Runs one write, then the saved-voucher presentation. The optional reads are passed on to
        /// the history refresh. Returns false when the write did not happen or failed, and true
        /// once an id is committed, even if the screen could not be refreshed.
        /// </summary>
        internal async Task<bool> RunVoucherWriteAsync(Func<Task<int>> write,
            Func<Task<DataTable>> read = null,
            Func<CancellationToken, Task<DataTable>> cancellableRead = null)
        {
            if (write == null) throw new ArgumentNullException("write");
            if (voucherWriteBusy || !EnsureVoucherEditor()) return false;
            // Captured before any await, so every later check refers to the session the write
            // started in.
            Func<bool> current = voucherEditorCurrent;
            voucherWriteBusy = true;
            // Bumping the history generation makes a grid read that finishes during the write
            // discard its table.
            voucherLoadGeneration++;
            try
            {
                CancelVoucherReads();
                SetVoucherAvailability();
                if (IsDisposed || Disposing) return false;
                SetVoucherStatus(VoucherText("جار حفظ السند؛ انتظر اكتمال العملية."), false);
                if (IsDisposed || Disposing) return false;
                if (!VoucherContextCurrent(current)) { InvalidateVoucherContext(); return false; }
                int id;
                try
                {
                    id = await write();
                    // A non-positive id is treated as a failed write, so it never reaches
                    // knownCommittedVoucherId.
                    if (id <= 0) throw new InvalidOperationException("Invalid accepted voucher id.");
                }
                catch (Exception error)
                {
                    if (IsDisposed) return false;
                    if (!VoucherContextCurrent(current)) { InvalidateVoucherContext(); return false; }
                    // A recovery message explains the state of the recorded operation, so it is
                    // shown in place of the generic error dialog.
                    if (!string.IsNullOrWhiteSpace(voucherRecovery?.Message))
                    {
                        SetVoucherStatus(voucherRecovery.Message, true);
                        if (!voucherPreview) AppDiagnostics.Log("VoucherRecoveryStatus", error);
                    }
                    else if (!voucherPreview && !VoucherEditorsOwnedQaSelfTests.QuietNotifications)
                        UiTheme.ShowOperationIssue(this, "حفظ السند", error, voucherStatus);
                    else SetVoucherStatus(VoucherText("تعذر حفظ السند. راجع بيانات السند والحسابات."), true);
                    return false;
                }
                // Recorded before the context check, so the committed id survives a reset that
                // follows.
                knownCommittedVoucherId = id;
                if (IsDisposed) return true;
                // The write is done, so the result is true even when the draft must be cleared.
                if (!VoucherContextCurrent(current)) { InvalidateVoucherContext(); return true; }
                // Marks the window as closable again while the history refreshes.
                voucherPresentationPending = true;
                try
                {
                    await CompleteSavedVoucherPresentationAsync(id, null, read, cancellableRead);
                }
                catch (Exception error)
                {
                    if (VoucherContextCurrent(current)) ShowVoucherPresentationIssue(id, "تحديث الشاشة", error);
                    else InvalidateVoucherContext();
                }
                return true;
            }
            finally
            {
                // Always clears the busy flags and rechecks the context, so a session change
                // during the write still resets the draft.
                voucherPresentationPending = false;
                voucherWriteBusy = false;
                if (!IsDisposed)
                {
                    if (!VoucherContextCurrent(current)) InvalidateVoucherContext();
                    SetVoucherAvailability();
                }
            }
        }

        /// <summary>
        /// Shows the saved id and clears the amount and notes, or calls clearEditor instead when
        /// one is given. Date, party and account stay for the next voucher. Then it reloads
        /// history, which reports the accepted id in its status.
        /// </summary>
        internal async Task CompleteSavedVoucherPresentationAsync(
            int savedId,
            Action clearEditor = null,
            Func<Task<DataTable>> read = null,
            Func<CancellationToken, Task<DataTable>> cancellableRead = null)
        {
            // Only positive ids are real commits; zero or less is a caller error.
            if (savedId <= 0) throw new ArgumentOutOfRangeException("savedId");
            knownCommittedVoucherId = savedId;
            if (!EnsureVoucherEditor()) return;
            Func<bool> current = voucherEditorCurrent;
            acceptedVoucherId = savedId;
            SetVoucherStatus(VoucherText("تم حفظ السند رقم ") + savedId + ".");
            try
            {
                if (clearEditor != null) clearEditor();
                else
                {
                    amount.Text = string.Empty;
                    notes.Clear();
                }
            }
            catch (Exception error)
            {
                if (VoucherContextCurrent(current)) ShowVoucherPresentationIssue(savedId, "تنظيف حقول الشاشة", error);
                else InvalidateVoucherContext();
                return;
            }
            if (!VoucherContextCurrent(current)) { InvalidateVoucherContext(); return; }
            await RefreshVoucherHistoryAsync(read, cancellableRead);
        }

        /// <summary>
        /// The base form's reload hook; async void, so the refresh handles its own failures.
        /// </summary>
        protected override async void LoadData()
        {
            await RefreshVoucherHistoryAsync();
        }

        /// <summary>
        /// Cancels any earlier read and takes a new generation. The read source is, in order of
        /// preference, cancellableRead, then read, then the workspace service for this voucher
        /// type. Only the latest read may set the grid or clear the loading flag. Each table it
        /// does not keep is disposed here.
        /// </summary>
        internal async Task RefreshVoucherHistoryAsync(
            Func<Task<DataTable>> read = null,
            Func<CancellationToken, Task<DataTable>> cancellableRead = null)
        {
            if (!EnsureVoucherEditor()) return;
            if (voucherHistoryCancellation != null
                && !voucherHistoryCancellation.IsCancellationRequested)
                voucherHistoryCancellation.Cancel();
            int generation = ++voucherLoadGeneration;
            Func<bool> current = voucherEditorCurrent;
            var localCancellation = new CancellationTokenSource();
            voucherHistoryCancellation = localCancellation;
            voucherHistoryLoading = true;
            SetVoucherAvailability();
            DataTable table = null;
            try
            {
                table = await (cancellableRead != null
                    ? cancellableRead(localCancellation.Token)
                    : read != null ? read()
                    : ReceiptVoucherWorkspaceService.LoadHistoryAsync(
                        voucherType, localCancellation.Token));
                // Stale or late results are disposed so they do not leak after a newer read or a
                // close.
                if (IsDisposed || generation != voucherLoadGeneration)
                {
                    table?.Dispose();
                    return;
                }
                localCancellation.Token.ThrowIfCancellationRequested();
                if (!VoucherContextCurrent(current))
                {
                    table?.Dispose();
                    InvalidateVoucherContext();
                    return;
                }
                // A null table is treated as an error, so the previous history stays visible.
                if (table == null) throw new InvalidOperationException("Voucher history source returned no result.");
                var oldSource = Grid.DataSource as DataTable;
                Grid.DataSource = table;
                // The old table is disposed only after the grid lets go of it, and never when the
                // source returned the same instance.
                if (!ReferenceEquals(oldSource, table)) oldSource?.Dispose();
                ApplyVoucherPresentation();
                SetVoucherStatus(acceptedVoucherId > 0
                    ? VoucherText("تم حفظ السند رقم ") + acceptedVoucherId + VoucherText(". تم تحديث السجل.")
                    : VoucherText("تم تحديث سجل السندات."));
            }
            catch (OperationCanceledException)
            {
                // Keeps a table the grid already shows; otherwise disposes it. A cancellation
                // caused by a lapsed session still resets the draft.
                if (IsDisposed || !ReferenceEquals(table, Grid.DataSource)) table?.Dispose();
                if (!IsDisposed && generation == voucherLoadGeneration
                    && !VoucherContextCurrent(current)) InvalidateVoucherContext();
            }
            catch (Exception error)
            {
                // Errors from a stale run are dropped; a current run reports them and keeps the
                // previous grid contents.
                if (IsDisposed || generation != voucherLoadGeneration) return;
                if (!VoucherContextCurrent(current))
                {
                    table?.Dispose();
                    InvalidateVoucherContext();
                    return;
                }
                ShowVoucherPresentationIssue(acceptedVoucherId, "تحديث السجل", error);
            }
            finally
            {
                // Only the run that still owns the field clears the loading flag, so a superseded
                // run cannot re-enable the grid early.
                if (ReferenceEquals(voucherHistoryCancellation, localCancellation))
                {
                    voucherHistoryCancellation = null;
                    voucherHistoryLoading = false;
                    SetVoucherAvailability();
                }
                localCancellation.Dispose();
            }
        }

        /// <summary>
        /// With a saved id the message warns against saving the same voucher again; without one it
        /// says the old history remains. In English the saved case uses one fixed sentence whatever
        /// the step. Outside preview the support code returned by the log call is appended to the
        /// accessible description.
        /// </summary>
        private void ShowVoucherPresentationIssue(int savedId, string step, Exception error)
        {
            SetVoucherStatus(savedId > 0
                ? VoucherText("تم حفظ السند رقم ") + savedId + VoucherText(". تعذر " + step + ". لا تعد حفظ السند نفسه.", ". Unable to refresh the view. Do not save this voucher again.")
                : VoucherText("تعذر " + step + ". بقي السجل السابق ظاهرًا؛ أعد محاولة التحديث.", "Unable to refresh. Previous history remains; retry the refresh."), true);
            if (!voucherPreview)
                voucherStatus.AccessibleDescription += " " + VoucherText("رمز الدعم: ") + AppDiagnostics.Log("LegacyVoucherPresentation", error);
        }

        /// <summary>
        /// The accessible description mirrors the text, which is why the issue method appends its
        /// support code after this call.
        /// </summary>
        private void SetVoucherStatus(string message, bool issue = false)
        {
            if (IsDisposed) return;
            voucherStatus.Text = message;
            voucherStatus.AccessibleDescription = message;
            voucherStatus.ForeColor = issue ? UiTheme.Danger : UiTheme.MutedText;
        }

        private void ApplyVoucherPresentation()
        {
            // Returns while the status label has no parent, i.e. before BuildEditor has placed it,
            // because the lookups below need the built footer.
            if (IsDisposed || voucherStatus.Parent == null) return;
            RightToLeft = voucherLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !voucherLeftToRight;
            Text = VoucherText(
                GetVoucherTitle(voucherType),
                voucherType.Contains("Payment") ? (voucherType.Contains("Multi") ? "Multi payment voucher" : "Payment voucher")
                    : (voucherType.Contains("Multi") ? "Multi receipt voucher" : "Receipt voucher"));
            var title = Controls.Find("accountingDataTitle", true).OfType<Label>().FirstOrDefault();
            if (title != null) { title.Text = Text; title.TextAlign = voucherLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight; }
            ApplyAccountingClosePresentation(voucherLeftToRight);
            voucherDate.AccessibleName = VoucherText("تاريخ السند");
            party.AccessibleName = VoucherText("الطرف");
            account.AccessibleName = VoucherText("الحساب المقابل");
            amount.AccessibleName = VoucherText("المبلغ");
            notes.AccessibleName = VoucherText("ملاحظات");
            // The amount stays left-to-right and right-aligned in both languages.
            amount.RightToLeft = RightToLeft.No;
            amount.TextAlign = HorizontalAlignment.Right;
            var footer = Controls.Find("legacyVoucherFooter", true).FirstOrDefault();
            var actions = Controls.Find("legacyVoucherActions", true).FirstOrDefault();
            if (footer != null) footer.BackColor = UiTheme.Surface;
            if (actions != null) { actions.BackColor = UiTheme.Surface; actions.RightToLeft = voucherLeftToRight ? RightToLeft.No : RightToLeft.Yes; }
            Editor.RightToLeft = RightToLeft.No;
            // Scroll height is the sum of the child heights plus the vertical padding: five rows
            // of 78 with 16 padding give 406.
            Editor.AutoScrollMinSize = new Size(0, Editor.Controls.Cast<Control>().Sum(c => c.Height) + Editor.Padding.Vertical);
            Grid.RightToLeft = voucherLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            // Maps Arabic column names to English headers; columns not listed keep their header.
            var names = new Dictionary<string, string>
            {
                { "رقم السند", "No." }, { "التاريخ", "Date" }, { "نوع السند", "Type" }, { "الطرف", "Party" },
                { "الحساب", "Account" }, { "المبلغ", "Amount" }, { "ملاحظات", "Notes" }, { "رقم القيد", "Journal" },
                { "المستخدم", "User" }
            };
            foreach (DataGridViewColumn column in Grid.Columns)
                if (names.ContainsKey(column.Name)) column.HeaderText = VoucherText(column.Name, names[column.Name]);
            voucherStatus.RightToLeft = RightToLeft.No;
            voucherStatus.TextAlign = voucherLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            voucherStatus.BackColor = UiTheme.Surface;
            foreach (var nativeText in new[] { party, notes })
            {
                if (nativeText.Parent is AntdUI.Panel borderedText)
                    DesktopComponents.StyleNativeTextFrame(borderedText, nativeText);
                UiDirection.ApplyContentDirection(nativeText, voucherLeftToRight);
            }
            if (account.Parent is AntdUI.Panel borderedAccount)
                DesktopComponents.StyleNativeSelectFrame(borderedAccount, account, voucherLeftToRight);
            // Each field label's caption comes from substrings of its name. A name that matches
            // none of Date, Party, Account or Amount gets the notes caption. The amount label adds
            // the currency, e.g. "(USD)".
            foreach (var label in Editor.Controls.Cast<Control>().SelectMany(control => control.Controls.OfType<Label>()))
            {
                label.RightToLeft = RightToLeft.No;
                label.TextAlign = voucherLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                string key = label.Name;
                label.Text = key.Contains("Date") ? VoucherText("التاريخ")
                    : key.Contains("Party") ? VoucherText("الطرف")
                    : key.Contains("Account") ? VoucherText("الحساب المقابل")
                    : key.Contains("Amount") ? VoucherText("المبلغ") : VoucherText("ملاحظات");
                if (key.Contains("Amount") && !string.IsNullOrWhiteSpace(voucherSystemCurrencyCode))
                    label.Text += " (" + voucherSystemCurrencyCode + ")";
            }
            // Texts and icon side are reset on each pass, so a change of direction moves the icon
            // to the trailing side.
            foreach (string name in new[] { "legacyVoucherSave", "legacyVoucherRefresh" })
            {
                var button = Controls.Find(name, true).OfType<AntdUI.Button>().FirstOrDefault();
                if (button != null)
                {
                    button.Text = button.AccessibleName = name == "legacyVoucherSave" ? VoucherText("حفظ السند") : VoucherText("تحديث");
                    button.IconPosition = voucherLeftToRight ? TAlignMini.Right : TAlignMini.Left;
                    DesktopComponents.StyleOutlinedFooterAction(button, false);
                }
            }
        }

        /// <summary>
        /// Adds the five fields, then a footer with four columns: close (120), status (fills the
        /// rest), refresh (128) and save (160).
        /// </summary>
        private void BuildEditor()
        {
            AddVoucherField("التاريخ", voucherDate);
            AddVoucherField("الطرف", party);
            AddVoucherField("الحساب المقابل", account);
            AddVoucherField("المبلغ", amount);
            AddVoucherField("ملاحظات", notes);
            var save = new AccessibleAntdButton
            {
                Name = "legacyVoucherSave", Text = "حفظ السند", AccessibleName = "حفظ السند",
                Anchor = AnchorStyles.None, Size = new Size(144, 44), Font = AppFonts.Create(10.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter,
                Enabled = !voucherPreview, Margin = new Padding(8),
                Cursor = Cursors.Hand,
                IconSvg = OutlinedIcons.Svg(AppIcon.Save, true),
                IconSize = new Size(18, 18),
                IconPosition = UiDirection.IsLeftToRight ? TAlignMini.Right : TAlignMini.Left
            };
            DesktopComponents.StyleOutlinedFooterAction(save, false);
            // SaveVoucher is async void and catches its own failures, so the click handler does
            // not await it.
            save.Click += (s, e) => SaveVoucher();
            voucherStatus.Name = "legacyVoucherStatus";
            voucherStatus.Dock = DockStyle.Fill;
            voucherStatus.Font = AppFonts.Create(10F);
            voucherStatus.ForeColor = UiTheme.Text;
            voucherStatus.BackColor = UiTheme.Surface;
            voucherStatus.TextAlign = UiDirection.IsLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            voucherStatus.Text = "أدخل بيانات السند ثم احفظه.";
            var actions = new TableLayoutPanel
            {
                Name = "legacyVoucherActions", Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1,
                BackColor = UiTheme.Surface, RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            AttachAccountingCloseAction(actions);
            var close = AccountingCloseAction;
            close.Size = new Size(104, 44);
            close.Anchor = AnchorStyles.None;
            close.Margin = new Padding(8);
            actions.Controls.Add(close, 0, 0);
            actions.Controls.Add(voucherStatus, 1, 0);
            var refresh = new AccessibleAntdButton
            {
                Name = "legacyVoucherRefresh", Text = "تحديث", AccessibleName = "تحديث",
                Font = AppFonts.Create(10.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter,
                IconSvg = OutlinedIcons.Svg(AppIcon.Refresh, true),
                IconSize = new Size(18, 18)
            };
            refresh.Size = new Size(112, 44);
            refresh.Anchor = AnchorStyles.None;
            refresh.Margin = new Padding(8);
            DesktopComponents.StyleOutlinedFooterAction(refresh, false);
            // Reloading options also reloads history, so this button is the single refresh path.
            refresh.Click += async (s, e) => await LoadVoucherOptionsAsync();
            actions.Controls.Add(refresh, 2, 0);
            actions.Controls.Add(save, 3, 0);
            var footer = new AntdUI.Panel
            {
                Name = "legacyVoucherFooter", Dock = DockStyle.Bottom, Height = 84, Padding = new Padding(16, 8, 16, 8),
                BackColor = UiTheme.Surface, Radius = 0, Shadow = 0
            };
            footer.Controls.Add(actions);
            Controls.Add(footer);
        }

        /// <summary>
        /// Wraps native text boxes and combo boxes in framed panels before adding them, then fixes
        /// the frame at 44 and its row at 78. AddField must have set the border's parent before the
        /// second height is set.
        /// </summary>
        private void AddVoucherField(string caption, Control input)
        {
            Control border = input;
            if (input is TextBox nativeText)
            {
                nativeText.Dock = DockStyle.None;
                nativeText.MinimumSize = Size.Empty;
                border = DesktopComponents.NativeTextFrame(nativeText, input.Name + "Frame", false);
            }
            else if (input is ComboBox nativeSelect)
            {
                nativeSelect.Dock = DockStyle.None;
                nativeSelect.MinimumSize = Size.Empty;
                border = DesktopComponents.NativeSelectFrame(
                    nativeSelect, input.Name + "Frame", caption, false, false);
            }
            AddField(caption, border);
            border.Height = 44;
            border.Parent.Height = 78;
        }

        /// <summary>
        /// Returns true when no recovery is needed (preview or no post permission) or one is
        /// already open. Returns false only when opening failed, which blocks saving. The delegate
        /// lets the recovery tell whether this window is still alive.
        /// </summary>
        private bool InitializeVoucherRecovery()
        {
            if (voucherPreview || !PermissionService.CanExecute(AppOperation.PostCashVoucher)
                || voucherRecovery != null) return true;
            try
            {
                voucherRecovery = VoucherEditorRecovery.OpenForEditor(
                    voucherType, () => !IsDisposed && !Disposing);
                RestoreVoucherRecovery();
                return true;
            }
            catch (Exception error)
            {
                SetVoucherStatus(VoucherText("تعذر فتح سجل استعادة السند؛ لم يرسل حفظ. أغلق الشاشة الأخرى للسند ثم أعد المحاولة.",
                    "Cannot open voucher recovery. Close the other voucher editor and retry."), true);
                UiTheme.ShowOperationIssue(this, "استعادة السند", error);
                return false;
            }
        }

        /// <summary>
        /// Safe to call repeatedly; the field is nulled so later code opens a fresh recovery.
        /// </summary>
        private void ReleaseVoucherRecovery()
        {
            voucherRecovery?.Dispose();
            voucherRecovery = null;
        }

        /// <summary>
        /// Copies a pending request back into the fields so a retry shows what will be sent.
        /// Amounts use "0.##", so 1250.50 shows as "1250.5".
        /// </summary>
        internal void RestoreVoucherRecovery()
        {
            var request = voucherRecovery?.Operation.Pending?.Request;
            if (request != null)
            {
                voucherDate.Value = request.Date;
                party.Text = request.PartyName ?? "";
                amount.Text = request.Amount.ToString("0.##");
                notes.Text = request.Notes ?? "";
                VoucherEditorRecovery.SelectAccount(account, request.AccountCode);
            }
            ApplyVoucherRecoveryLock();
        }

        /// <summary>
        /// Runs after every availability pass and can only tighten it. Editing needs a current
        /// context, loaded options, no write and an editable recovery. A mismatch disables save.
        /// With a lapsed context no recovery message is shown.
        /// </summary>
        internal void ApplyVoucherRecoveryLock()
        {
            if (voucherRecovery == null) return;
            bool contextValid = VoucherContextCurrent(voucherEditorCurrent);
            Editor.Enabled = account.Enabled = contextValid && voucherOptionsReady
                && !voucherWriteBusy && voucherRecovery.Editable;
            if (!contextValid) return;
            var save = Controls.Find("legacyVoucherSave", true).FirstOrDefault();
            if (save != null && voucherRecovery.Mismatch) save.Enabled = false;
            if (voucherRecovery.Message != null)
                SetVoucherStatus(voucherRecovery.Message, true);
        }

        /// <summary>
        /// Replaces the current recovery, disposing the old one, and loads its pending request into
        /// the editor.
        /// </summary>
        internal void AttachVoucherRecovery(VoucherEditorRecovery recovery)
        { ReleaseVoucherRecovery(); voucherRecovery = recovery; RestoreVoucherRecovery(); }

        /// <summary>
        /// Reapplies this window's direction after the shared helper handler has run.
        /// </summary>
        private void OnVoucherTextChanged(object sender, EventArgs args)
        {
            UiDirection.ApplyContentDirection((TextBox)sender, voucherLeftToRight);
        }

        /// <summary>
        /// Applies captions before loading, so the window shows correct texts while the options are
        /// read.
        /// </summary>
        private async void OnVoucherShown(object sender, EventArgs args)
        {
            ApplyVoucherPresentation();
            if (!voucherPreview) await LoadVoucherOptionsAsync();
        }

        /// <summary>
        /// Activation catches a session change that happened while the window was in the
        /// background.
        /// </summary>
        private void OnVoucherActivated(object sender, EventArgs args)
        {
            ApplyVoucherPresentation();
            if (voucherEditorCurrent != null && !VoucherContextCurrent(voucherEditorCurrent)) InvalidateVoucherContext();
        }

        /// <summary>
        /// Called by the session subscription; it does nothing until options have set a context
        /// check.
        /// </summary>
        private void CheckVoucherContext()
        {
            if (voucherEditorCurrent != null && !VoucherContextCurrent(voucherEditorCurrent)) InvalidateVoucherContext();
        }

        private void OnVoucherPresentationChanged(object sender, EventArgs args)
        {
            ApplyVoucherPresentation();
        }

        /// <summary>
        /// A user close during a write is refused until the recovery has recorded a pending or
        /// accepted operation, because that record makes the outcome recoverable. When closing goes
        /// ahead, both generations are bumped and reads cancelled, so late results are ignored.
        /// </summary>
        private void OnVoucherFormClosing(object sender, FormClosingEventArgs args)
        {
            if (voucherWriteBusy && !voucherPresentationPending && args.CloseReason == CloseReason.UserClosing)
            {
                if (voucherRecovery == null
                    || (voucherRecovery.Operation.Pending == null && voucherRecovery.Operation.Accepted == null))
                {
                    args.Cancel = true;
                    SetVoucherStatus(VoucherText("انتظر اكتمال حفظ السند قبل إغلاق النافذة."), false);
                }
            }
            if (!args.Cancel)
            {
                voucherLoadGeneration++;
                voucherOptionsGeneration++;
                CancelVoucherReads();
            }
        }

        /// <summary>
        /// Cancels again in case a read started after closing began, then releases the recovery's
        /// hold.
        /// </summary>
        private void OnVoucherFormClosed(object sender, EventArgs args)
        {
            CancelVoucherReads();
            ReleaseVoucherRecovery();
        }

        /// <summary>
        /// Keeps the grid in this window's direction when something else changes it.
        /// </summary>
        private void OnVoucherGridRightToLeftChanged(object sender, EventArgs args)
        {
            var direction = voucherLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            if (Grid.RightToLeft != direction) Grid.RightToLeft = direction;
        }

        /// <summary>
        /// Only in English windows, and only for the voucher type column; values outside the six
        /// known types are shown unchanged.
        /// </summary>
        private void OnVoucherGridCellFormatting(object sender, DataGridViewCellFormattingEventArgs args)
        {
            if (!voucherLeftToRight || args.ColumnIndex < 0 || Grid.Columns[args.ColumnIndex].Name != "نوع السند") return;
            switch (Convert.ToString(args.Value))
            {
                case "قبض داخلي": args.Value = "Internal receipt"; break;
                case "قبض خارجي": args.Value = "External receipt"; break;
                case "قبض متعدد": args.Value = "Multi receipt"; break;
                case "صرف داخلي": args.Value = "Internal payment"; break;
                case "صرف خارجي": args.Value = "External payment"; break;
                case "صرف متعدد": args.Value = "Multi payment"; break;
            }
        }

        /// <summary>
        /// Ctrl+C copies only the current row as tab-separated text; built-in grid copying is
        /// disabled in the constructor.
        /// </summary>
        private void OnVoucherGridKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Control && args.KeyCode == Keys.C)
            {
                args.Handled = true;
                args.SuppressKeyPress = true;
                string text = SelectedVoucherHistoryText();
                if (text != null) Clipboard.SetText(text);
            }
        }
    }

}
