/*
 * Posts one inventory movement (opening stock, adjustment, receipt or issue) for one medicine and
 * shows its balance and recent movements. Form load captures a posting session, reads the medicine
 * list, then opens a per-user pending-request store keyed by the session context and posting kind,
 * and restores any stored unconfirmed request into the inputs. Every read carries a generation
 * number and cancellation token, so only the newest read may update the screen. Saving binds the
 * request to any pending one, persists it to the store, posts it, then resolves the store entry,
 * clears the inputs and rereads the balance. A user-session change disables all paths until the
 * window is reopened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia;

internal sealed partial class InventoryOperationForm : InventoryDataForm
{
    /// <summary>
    /// Token source of the read in flight. CancelInventoryRead cancels and disposes it; each new
    /// read installs its own.
    /// </summary>
    private CancellationTokenSource? inventoryReadCancellation;
    /// <summary>
    /// Incremented by every CancelInventoryRead. An awaited read compares its captured value with
    /// this one and drops its result if they differ.
    /// </summary>
    private int inventoryReadGeneration;
    /// <summary>
    /// True only after a snapshot for the current selection has been applied. While async reads are
    /// on, the preview and save wait for it.
    /// </summary>
    private bool inventoryReadReady;
    /// <summary>
    /// Set once the initial load starts. Until then, preview and save do not wait for
    /// inventoryReadReady.
    /// </summary>
    private bool inventoryAsyncReads;
    /// <summary>
    /// Set only by AttachInventoryRecovery and disposed with the form. A null value with loadData
    /// set blocks posting.
    /// </summary>
    private InventoryPendingStore? pendingInventoryStore;
    /// <summary>
    /// Once set, commit stays disabled. Nothing in this class clears it.
    /// </summary>
    private bool inventoryRecoveryUnavailable;
    private readonly InventoryOperationMode mode;
    private readonly bool loadData;
    private readonly ComboBox medicine;
    /// <summary>
    /// Set around programmatic selection changes so SelectedIndexChanged does not start a snapshot
    /// refresh.
    /// </summary>
    private bool bindingMedicine;
    private readonly Label currentQuantity;
    private readonly AntdUI.Input quantity;
    private readonly AntdUI.Input unitAmount;
    private readonly TextBox notes;
    private readonly Label preview;
    private readonly AntdUI.Panel currentQuantityFrame;
    private readonly AntdUI.Panel previewFrame;
    private readonly AntdUI.Panel notesFrame;
    /// <summary>
    /// Balance from the last applied snapshot. It is 0 whenever no snapshot is shown, and it drives
    /// the preview, the issue check and the confirmation dialog.
    /// </summary>
    private int currentValue;
    /// <summary>
    /// True while RunInventoryWriteWithRefreshAsync is active. It blocks a second write and user
    /// closing.
    /// </summary>
    private bool inventoryWriteBusy;
    /// <summary>
    /// Set only by HandleDataSessionEnded and never cleared, so every read and write entry point
    /// returns early afterwards.
    /// </summary>
    private bool inventorySessionInvalidated;
    /// <summary>
    /// Set when a write completes and cleared once prepareNewDraft succeeds. If prepareNewDraft
    /// throws, it stays set and later commits report the movement as already saved.
    /// </summary>
    private bool acceptedInventoryDraft;
    /// <summary>
    /// Request whose outcome is unconfirmed. It is restored from the store or bound at save, and
    /// cleared when resolved or confirmed rejected. While set, only identical content may be
    /// posted.
    /// </summary>
    private InventoryPostRequest? pendingInventoryRequest;
    /// <summary>
    /// Session captured at load. Its ContextKey must match the store's before a post.
    /// </summary>
    private InventoryPostingSession? pendingInventorySession;
    private readonly ToolTip inventoryStatusDetails;

    /// <summary>
    /// Bumps the generation before cancelling. A read that has already finished awaiting is
    /// therefore rejected by the generation check even if it never observes the token.
    /// </summary>
    private void CancelInventoryRead()
    {
        inventoryReadGeneration++;
        CancellationTokenSource? source = inventoryReadCancellation;
        inventoryReadCancellation = null;
        if (source is not null)
        {
            source.Cancel();
            source.Dispose();
        }
    }

    /// <summary>
    /// Initial load. It reads medicines, binds them, attaches recovery, then reads the snapshot.
    /// When recovery cannot open, no snapshot is read, so inventoryReadReady stays false and commit
    /// stays disabled.
    /// </summary>
    private async Task LoadInventoryOperationAsync()
    {
        if (inventorySessionInvalidated)
        {
            return;
        }
        inventoryAsyncReads = true;
        inventoryReadReady = false;
        SetInventoryCommitEnabled(false);
        try
        {
            // The session is captured before the read starts, so medicines, store and snapshot all
            // share one context.
            pendingInventorySession = InventoryPostingDesktopService.CaptureSession();
            CancelInventoryRead();
            CancellationTokenSource cancellation = new();
            inventoryReadCancellation = cancellation;
            // Captured after CancelInventoryRead bumped the counter, so any later cancel makes
            // this read stale.
            int generation = inventoryReadGeneration;
            IReadOnlyList<InventoryMedicineLookupRow> medicines = await pendingInventorySession.LoadMedicinesAsync(cancellation.Token);
            if (IsDisposed || Disposing || generation != inventoryReadGeneration)
            {
                return;
            }
            pendingInventorySession.EnsureContext();
            DataTable medicineTable = new();
            medicineTable.Columns.Add("MedName", typeof(string));
            medicineTable.Columns.Add("DisplayName", typeof(string));
            medicineTable.Columns.Add("MedQty", typeof(int));
            foreach (InventoryMedicineLookupRow medicineRow in medicines)
            {
                // Null names become DBNull so the typed string columns accept them. The quantity
                // goes into the int column unchanged.
                medicineTable.Rows.Add(medicineRow.Name ?? (object)DBNull.Value, medicineRow.DisplayName ?? (object)DBNull.Value, medicineRow.Quantity);
            }
            // Binding runs under bindingMedicine, so the selection set by binding does not start
            // its own refresh. The explicit refresh below covers it.
            SetMedicineOptions(medicineTable);
            // May restore a pending request and select its medicine before the snapshot is read.
            InitializeInventoryRecovery(pendingInventorySession);
            if (!inventoryRecoveryUnavailable)
            {
                // With propagateFailure false, read errors end up in the status label instead of
                // escaping this method.
                await RefreshInventorySnapshotAsync(propagateFailure: false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures after disposal or session end are dropped. Any other failure marks recovery
            // unavailable, which keeps commit disabled.
            if (IsDisposed || Disposing || inventorySessionInvalidated)
            {
                return;
            }
            inventoryRecoveryUnavailable = true;
            SetInventoryCommitEnabled(false);
            SetInventoryIssueStatus("تعذر تحميل بيانات الحركة؛ الاعتماد غير متاح.", ex, success: false);
        }
    }

    /// <summary>
    /// Rereads the balance and movements for the selected medicine. When propagateFailure is true
    /// (post-save refresh), errors and cancellation are rethrown for the caller to report.
    /// Otherwise they are shown in the status or ignored.
    /// </summary>
    internal async Task RefreshInventorySnapshotAsync(bool propagateFailure)
    {
        if (inventorySessionInvalidated)
        {
            return;
        }
        // Cancels the previous read and resets every balance display before awaiting, so a stale
        // balance never shows beside a new selection.
        CancelInventoryRead();
        int generation = inventoryReadGeneration;
        CancellationTokenSource cancellation = new();
        inventoryReadCancellation = cancellation;
        string? selected = SelectedMedicine();
        inventoryReadReady = false;
        SetInventoryCommitEnabled(false);
        currentQuantity.Text = "-";
        preview.Text = "-";
        BindGrid(new DataTable(), null);
        currentValue = 0;
        SetSummary(Metric("آخر الحركات", "-"), Metric("الرصيد الحالي", "-"));
        // An empty selection leaves the reset placeholders and commit disabled.
        if (string.IsNullOrWhiteSpace(selected))
        {
            return;
        }
        try
        {
            InventoryPostingSession session = pendingInventorySession
                ?? throw new InvalidOperationException("سياق قراءة المخزون غير جاهز.");
            // The movement window runs from three months before today up to today, both taken from
            // the local clock.
            InventoryOperationReadSnapshot snapshot = await session.LoadSnapshotAsync(
                new InventoryOperationReadRequest(selected, DateTime.Today.AddMonths(-3), DateTime.Today),
                cancellation.Token);
            // Drops the result if a newer read started or the selection changed while awaiting.
            if (IsDisposed || Disposing || generation != inventoryReadGeneration || selected != SelectedMedicine())
            {
                return;
            }
            session.EnsureContext();
            DataTable table = InventoryMovementTable(snapshot);
            currentValue = snapshot.CurrentQuantity;
            currentQuantity.Text = currentValue.ToString("N0");
            BindGrid(table, session.EnsureContext);
            SetSummary(Metric("آخر الحركات", table.Rows.Count.ToString("N0")), Metric("الرصيد الحالي", currentValue.ToString("N0")));
            inventoryReadReady = true;
            UpdatePreview();
            // Only a neutral status is set here, so a restored-request or write message is not
            // overwritten.
            if (pendingInventoryRequest is null && !inventoryWriteBusy)
            {
                SetInventoryRecoveryStatus("تم تحميل الرصيد والحركات؛ راجع التفاصيل قبل الاعتماد.", string.Empty, success: null);
            }
            // With a queued request for medicine A, selecting B keeps commit disabled until A is
            // selected again.
            bool selectionMatchesQueuedDraft = pendingInventoryRequest is null || pendingInventoryRequest.MedicineName == selected;
            SetInventoryCommitEnabled(!inventoryWriteBusy && !acceptedInventoryDraft && !inventoryRecoveryUnavailable && selectionMatchesQueuedDraft);
        }
        catch (OperationCanceledException)
        {
            if (propagateFailure)
            {
                throw;
            }
            // Either this request was replaced or the child surface is closing.
        }
        catch (Exception ex)
        {
            // A stale read's failure is dropped even when propagation was requested.
            if (IsDisposed || Disposing || generation != inventoryReadGeneration)
            {
                return;
            }
            if (propagateFailure)
            {
                throw;
            }
            SetInventoryIssueStatus("تعذر قراءة الرصيد والحركات؛ الاعتماد غير متاح.", ex, success: false);
        }
    }

    internal static DataTable InventoryMovementTable(InventoryOperationReadSnapshot snapshot)
        => InventoryMovementPresentation.ToTable(snapshot);

    /// <summary>
    /// Any mode not listed maps to Issue. The result tags the pending store so a store of another
    /// kind is refused.
    /// </summary>
    private InventoryPostKind PostingKind => mode switch
    {
        InventoryOperationMode.OpeningStock => InventoryPostKind.OpeningStock,
        InventoryOperationMode.Adjustment => InventoryPostKind.Adjustment,
        InventoryOperationMode.Receipt => InventoryPostKind.Receipt,
        _ => InventoryPostKind.Issue,
    };

    /// <summary>
    /// Opens the store under LocalApplicationData/PharmacyManagement/PendingInventory for this
    /// context and kind. The local is nulled after a successful attach, so the finally block
    /// disposes the store only when attaching failed.
    /// </summary>
    private void InitializeInventoryRecovery(InventoryPostingSession session)
    {
        InventoryPendingStore? store = null;
        try
        {
            session.EnsureContext();
            store = new InventoryPendingStore(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "PendingInventory"),
                session.ContextKey,
                PostingKind);
            AttachInventoryRecovery(store, session);
            store = null;
        }
        catch (Exception ex)
        {
            inventoryRecoveryUnavailable = true;
            SetInventoryIssueStatus("تعذر فتح استعادة الحركة؛ الاعتماد غير متاح.", ex, success: false);
            SetInventoryCommitEnabled(false);
        }
        finally
        {
            store?.Dispose();
        }
    }

    /// <summary>
    /// Attaches the store once per form and rejects a store whose context key or kind differs from
    /// the session and form. The record is loaded before the fields are assigned, so a failing Load
    /// leaves the store owned by the caller. A found record is written back into the inputs.
    /// Setting the quantity text raises TextChanged, which redraws the preview.
    /// </summary>
    internal void AttachInventoryRecovery(InventoryPendingStore store, InventoryPostingSession session)
    {
        if (store is null || session is null)
        {
            throw new ArgumentNullException();
        }
        if (pendingInventoryStore is not null || store.ContextKey != session.ContextKey || store.Kind != PostingKind)
        {
            throw new InvalidOperationException("سياق استعادة الحركة لا يطابق النافذة.");
        }
        session.EnsureContext();
        InventoryPostRequest? record = store.Load();
        pendingInventoryStore = store;
        pendingInventorySession = session;
        // Reads the field when disposal happens, so whatever store is attached then gets disposed.
        Disposed += (_, _) => pendingInventoryStore?.Dispose();
        if (record is null)
        {
            return;
        }
        pendingInventoryRequest = record;
        bindingMedicine = true;
        try
        {
            medicine.SelectedValue = record.MedicineName;
        }
        finally
        {
            bindingMedicine = false;
        }
        quantity.Text = record.Quantity.ToString(System.Globalization.CultureInfo.CurrentCulture);
        unitAmount.Text = record.UnitAmount?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        notes.Text = record.Notes;
        // The restored medicine can be missing from the bound list, leaving a different selection.
        // Commit is then disabled and the details show the stored name and source id.
        if (!string.Equals(SelectedMedicine(), record.MedicineName, StringComparison.Ordinal))
        {
            SetInventoryCommitEnabled(false);
            SetInventoryRecoveryStatus(
                "الصنف المستعاد غير متاح؛ راجع الحركة قبل الاعتماد.",
                $"{record.MedicineName}{Environment.NewLine}{record.SourceId}",
                success: false);
            return;
        }
        UpdatePreview();
        SetInventoryRecoveryStatus("استعيد طلب غير مؤكد؛ راجع التفاصيل ثم اعتمد للتأكيد.", record.SourceId, success: null);
    }

    /// <summary>
    /// Looks the button up by name anywhere in the control tree. If the button is absent, nothing
    /// changes.
    /// </summary>
    private void SetInventoryCommitEnabled(bool enabled)
    {
        Control? commit = Controls.Find("inventoryOperationCommit", true).FirstOrDefault();
        if (commit is not null)
        {
            commit.Enabled = enabled;
        }
    }

    /// <summary>
    /// Logs the error to get a support code. It builds the details from the message, optional
    /// guidance, a movement reference and the support code, then sets the label, tooltip and
    /// accessible description. The reference is the given sourceId, or the pending request's id
    /// when none is given.
    /// </summary>
    private void SetInventoryIssueStatus(string message, Exception error, bool? success, string? sourceId = null, string? guidance = null)
    {
        string supportCode = AppDiagnostics.Log("InventoryOperationIssue", error);
        string presentedMessage = Present(message);
        string detail = presentedMessage;
        if (!string.IsNullOrEmpty(guidance))
        {
            detail += Environment.NewLine + guidance;
        }
        string? reference = sourceId;
        if (reference is null)
        {
            reference = pendingInventoryRequest?.SourceId;
        }
        if (!string.IsNullOrEmpty(reference))
        {
            detail += $"{Environment.NewLine}{Present("مرجع الحركة")}: {reference}";
        }
        detail += $"{Environment.NewLine}{Environment.NewLine}{Present("رمز الدعم")}: {supportCode}";
        SetInventoryRecoveryStatus(presentedMessage, detail, success);
    }

    /// <summary>
    /// The detail string is also the accessible description, which ShowInventoryWriteIssue and
    /// SaveOperation read back as message text.
    /// </summary>
    private void SetInventoryRecoveryStatus(string message, string detail, bool? success)
    {
        UiTheme.SetStatus(StatusLabel, Present(message), success);
        inventoryStatusDetails.SetToolTip(StatusLabel, detail);
        StatusLabel.AccessibleDescription = detail;
    }

    /// <summary>
    /// The store entry is resolved before the inputs are cleared. If Resolve throws, the inputs and
    /// pending request survive. The medicine selection is kept.
    /// </summary>
    private void PrepareNextInventoryDraft(InventoryPostRequest request)
    {
        pendingInventoryStore?.Resolve(request.SourceId);
        quantity.Clear();
        unitAmount.Clear();
        notes.Clear();
        pendingInventoryRequest = null;
        // Without a store, the session is dropped so the next post captures a fresh one.
        if (pendingInventoryStore is null)
        {
            pendingInventorySession = null;
        }
    }

    /// <summary>
    /// Normal entry point. The form reads and posts data.
    /// </summary>
    public InventoryOperationForm(InventoryOperationMode mode) : this(mode, true) { }

    /// <summary>
    /// Builds one operation screen. Without loadData it is a preview that reads and posts nothing.
    /// </summary>
    internal InventoryOperationForm(InventoryOperationMode mode, bool loadData)
        : base(GetTitle(mode), loadData)
    {
        // All controls exist before InitializeComponent lays them out and wires their events.
        // ApplyPresentation then runs last over the finished layout.
        this.mode = mode;
        this.loadData = loadData;
        medicine = new ComboBox { Name = "inventoryOperationMedicine", DropDownStyle = ComboBoxStyle.DropDownList };
        currentQuantity = new Label { Name = "inventoryOperationBalance", Text = "-" };
        currentQuantityFrame = DesktopComponents.ReadOnlyLabelFrame(currentQuantity, "inventoryOperationBalanceFrame");
        quantity = DesktopComponents.Input("inventoryOperationQuantity", GetQuantityCaption(mode));
        unitAmount = DesktopComponents.Input("inventoryOperationUnitAmount", mode == InventoryOperationMode.Receipt ? "تكلفة الوحدة" : "سعر الوحدة");
        notes = new TextBox { Name = "inventoryOperationNotes", Multiline = true, WordWrap = true, AcceptsReturn = true };
        notesFrame = DesktopComponents.NativeTextFrame(notes, "inventoryOperationNotesFrame", true);
        preview = new Label { Name = "inventoryOperationPreview", Text = "-" };
        previewFrame = DesktopComponents.ReadOnlyLabelFrame(preview, "inventoryOperationPreviewFrame");
        inventoryStatusDetails = new ToolTip();
        InitializeComponent(mode);
        FormClosing += HandleInventoryFormClosing;
        FormClosed += HandleInventoryFormClosed;
        // A user-session change ends every read and write path of this window.
        UiSessionSubscription.Attach(this, HandleDataSessionEnded);
        ApplyPresentation(UiDirection.IsLeftToRight);
    }

    /// <summary>
    /// Re-renders captions and directions. After ApplyInventoryPresentation it reads the
    /// leftToRight member, not the parameter. It ends with UpdatePreview so the preview text
    /// follows the new direction.
    /// </summary>
    internal void ApplyPresentation(bool useLeftToRight)
    {
        ApplyInventoryPresentation(useLeftToRight);
        medicine.AccessibleName = Present("الصنف");
        medicine.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
        quantity.AccessibleName = Present(GetQuantityCaption(mode));
        unitAmount.AccessibleName = Present(mode == InventoryOperationMode.Receipt ? "تكلفة الوحدة" : "سعر الوحدة");
        notes.AccessibleName = Present("سبب الحركة أو مرجعها");
        notes.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
        UiDirection.ApplyContentDirection(notes, leftToRight);
        DesktopComponents.StyleNativeTextFrame(notesFrame, notes);
        notesFrame.BackColor = Color.Transparent;
        DesktopComponents.StyleReadOnlyLabelFrame(currentQuantityFrame, currentQuantity);
        DesktopComponents.StyleReadOnlyLabelFrame(previewFrame, preview);
        if (Controls.Find("inventoryOperationCommit", true).FirstOrDefault() is AntdUI.Button commit)
        {
            commit.Text = Present("اعتماد الحركة");
            commit.AccessibleName = commit.Text;
            commit.IconPosition = leftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
        }
        SetEmptyGridHint(Present("اختر الصنف وأدخل تفاصيل الحركة ثم اعتمدها لعرض أحدث الحركات."));
        UpdatePreview();
    }

    /// <summary>
    /// Any mode not listed gets the adjustment title.
    /// </summary>
    private static string GetTitle(InventoryOperationMode mode) => mode switch
    {
        InventoryOperationMode.OpeningStock => "مخزون أول المدة",
        InventoryOperationMode.Receipt => "التوريد المخزني",
        InventoryOperationMode.Issue => "الصرف المخزني",
        _ => "تسوية المخزون"
    };

    private static string GetQuantityCaption(InventoryOperationMode mode) => mode switch
    {
        InventoryOperationMode.OpeningStock => "رصيد أول المدة",
        InventoryOperationMode.Adjustment => "الكمية الفعلية",
        InventoryOperationMode.Receipt => "كمية التوريد",
        InventoryOperationMode.Issue => "كمية الصرف",
        _ => "الكمية"
    };

    /// <summary>
    /// The flag is cleared in finally, so a failing bind cannot leave selection refreshes
    /// suppressed.
    /// </summary>
    private void SetMedicineOptions(DataTable medicines)
    {
        bindingMedicine = true;
        try
        {
            InventoryMedicineSelection.Bind(medicine, medicines);
        }
        finally
        {
            bindingMedicine = false;
        }
    }

    private string? SelectedMedicine() => InventoryMedicineSelection.SelectedName(medicine);

    /// <summary>
    /// Opening stock and adjustment set an absolute balance, so 0 is valid. Receipts and issues are
    /// amounts moved, so they must be positive. For example, Adjustment 0 passes and Issue 0 fails.
    /// </summary>
    internal static bool IsLocallyValidQuantity(InventoryOperationMode mode, int value)
        => mode is InventoryOperationMode.OpeningStock or InventoryOperationMode.Adjustment
            ? value >= 0
            : value > 0;

    /// <summary>
    /// Shows the predicted balance. The quantity is validated locally first, then
    /// InventoryQuantityCalculator receives either an absolute target (set modes) or a signed
    /// delta. For example, an issue of 4 passes -4 as the delta. Calculator errors show their own
    /// message.
    /// </summary>
    private void UpdatePreview()
    {
        // Until the snapshot arrives, currentValue is not the real balance, so no prediction is
        // shown.
        if (inventoryAsyncReads && !inventoryReadReady)
        {
            preview.Text = "-";
            return;
        }
        if (!int.TryParse(quantity.Text.Trim(), out int entered))
        {
            UiTheme.SetStatus(preview, Present("أدخل كمية صحيحة."));
            return;
        }
        if (!IsLocallyValidQuantity(mode, entered))
        {
            UiTheme.SetStatus(
                preview,
                mode is InventoryOperationMode.OpeningStock or InventoryOperationMode.Adjustment
                    ? Present("الرصيد المحدد لا يمكن أن يكون أقل من صفر.")
                    : Present("كمية التوريد أو الصرف يجب أن تكون أكبر من صفر."),
                success: false);
            return;
        }
        try
        {
            InventoryQuantityChange change = InventoryQuantityCalculator.Calculate(
                currentValue,
                mode is InventoryOperationMode.OpeningStock or InventoryOperationMode.Adjustment ? entered : null,
                mode is InventoryOperationMode.OpeningStock or InventoryOperationMode.Adjustment ? null : mode == InventoryOperationMode.Receipt ? entered : -entered);
            UiTheme.SetStatus(preview, string.Format(Present("بعد العملية: {0:N0} | الفرق: {1:N0}"), change.After, change.Delta), success: true);
        }
        catch (InventoryQuantityException ex)
        {
            UiTheme.SetStatus(preview, Present(ex.Message), success: false);
        }
    }

    /// <summary>
    /// Click handler. Being async void, it catches every exception itself. Gates run in order:
    /// session, busy or accepted, preview mode, read readiness, recovery, then permission. Only
    /// after all of them are inputs parsed.
    /// </summary>
    private async void SaveOperation()
    {
        if (inventorySessionInvalidated)
        {
            return;
        }
        if (inventoryWriteBusy || acceptedInventoryDraft)
        {
            if (acceptedInventoryDraft)
            {
                UiTheme.SetStatus(StatusLabel, Present("هذه الحركة محفوظة بالفعل؛ أغلق النافذة وافتح حركة جديدة."));
            }
            return;
        }
        if (!loadData)
        {
            UiTheme.SetStatus(StatusLabel, Present("معاينة عملية المخزون؛ لم تُحفظ بيانات ولم تُقرأ قاعدة البيانات."));
            return;
        }
        if (inventoryAsyncReads && !inventoryReadReady)
        {
            return;
        }
        if (inventoryRecoveryUnavailable)
        {
            SetInventoryRecoveryStatus(
                "تعذر فتح استعادة الحركة؛ الاعتماد غير متاح.",
                StatusLabel.AccessibleDescription,
                success: false);
            return;
        }
        if (!PermissionService.EnsureAllowed(AppOperation.PostInventoryOperation, this))
        {
            return;
        }
        try
        {
            string? selectedMedicine = SelectedMedicine();
            int entered = ParseInt(quantity, Present(GetQuantityCaption(mode)));
            if (!ValidateBeforeSave(selectedMedicine, entered))
            {
                return;
            }
            decimal? unitValue = ParseOptionalMoney(unitAmount, Present(mode == InventoryOperationMode.Receipt ? "تكلفة الوحدة" : "سعر الوحدة"));
            // The set-balance dialog appears only for a new request. Retrying a restored request
            // skips it.
            if (pendingInventoryRequest is null && mode is InventoryOperationMode.OpeningStock or InventoryOperationMode.Adjustment && !ConfirmSetBalance(selectedMedicine, entered))
            {
                UiTheme.SetStatus(StatusLabel, Present("تم إلغاء العملية قبل تعديل الرصيد."));
                return;
            }
            // Each new attempt gets a fresh source id of "INV-" plus 32 hex digits. When a
            // matching pending request exists, the bind below returns that one instead, so a retry
            // keeps the original id.
            InventoryPostRequest request = new(
                mode switch
                {
                    InventoryOperationMode.OpeningStock => InventoryPostKind.OpeningStock,
                    InventoryOperationMode.Adjustment => InventoryPostKind.Adjustment,
                    InventoryOperationMode.Receipt => InventoryPostKind.Receipt,
                    _ => InventoryPostKind.Issue
                },
                "INV-" + Guid.NewGuid().ToString("N"),
                selectedMedicine!,
                entered,
                unitValue,
                notes.Text);
            request = BindInventorySubmission(request);
            // Post, then clear the draft, then reread with errors rethrown, so a failed refresh is
            // reported as saved-but-not-refreshed.
            await RunInventoryWriteWithRefreshAsync(
                () => PostInventorySubmissionAsync(request),
                () => PrepareNextInventoryDraft(request),
                () => RefreshInventorySnapshotAsync(propagateFailure: true));
        }
        catch (Exception ex)
        {
            if (inventorySessionInvalidated || IsDisposed || Disposing)
            {
                return;
            }
            ShowInventoryWriteIssue(ex);
        }
    }

    /// <summary>
    /// Writes the request to the store before posting. A crash or unconfirmed outcome therefore
    /// leaves a record to restore. In preview mode no store is required.
    /// </summary>
    internal Task<InventoryPostResult> PostInventorySubmissionAsync(InventoryPostRequest request)
    {
        if (inventorySessionInvalidated)
        {
            throw new InvalidOperationException("تغيرت جلسة الحركة؛ أعد فتحها قبل الاعتماد.");
        }
        pendingInventorySession ??= InventoryPostingDesktopService.CaptureSession();
        pendingInventorySession.EnsureContext();
        if (loadData && pendingInventoryStore is null)
        {
            throw new InvalidOperationException("استعادة الحركة غير جاهزة؛ لم ترسل محاولة حفظ.");
        }
        if (pendingInventoryStore is not null && pendingInventoryStore.ContextKey != pendingInventorySession.ContextKey)
        {
            throw new InvalidOperationException("سياق ملف الحركة مختلف.");
        }
        pendingInventoryStore?.Save(request);
        return pendingInventorySession.PostAsync(request);
    }

    /// <summary>
    /// Only InventoryPostNotCommittedException for the pending request's source id counts as a
    /// confirmed rejection. Its store entry is resolved and the pending request cleared. Any other
    /// error keeps the pending request, and the message asks for a retry with the same data.
    /// </summary>
    internal void HandleInventoryWriteIssue(Exception ex)
    {
        string? sourceId = pendingInventoryRequest?.SourceId;
        bool notCommitted = false;
        if (ex is InventoryPostNotCommittedException confirmationMiss
            && pendingInventoryRequest is not null
            && string.Equals(confirmationMiss.SourceId, pendingInventoryRequest.SourceId, StringComparison.Ordinal))
        {
            try
            {
                pendingInventoryStore?.Resolve(confirmationMiss.SourceId);
            }
            catch (Exception markerEx)
            {
                // If resolving fails, the original rejection is logged here and the resolve error
                // is reported. The pending request stays set.
                AppDiagnostics.Log("InventoryConfirmedRejection", ex);
                SetInventoryIssueStatus(
                    "رفض الحفظ مؤكد؛ تعذر تحديث ملف الاستعادة.",
                    markerEx,
                    success: false,
                    sourceId: sourceId);
                return;
            }
            pendingInventoryRequest = null;
            notCommitted = true;
            if (pendingInventoryStore is null)
            {
                pendingInventorySession = null;
            }
        }

        string? inputIssue = InventoryInputIssue(ex);
        // Order of messages: a pending request still set means retry unchanged. A confirmed
        // rejection or recognised input error means not saved, with its reason. Anything else is
        // the generic check-status message.
        string message = pendingInventoryRequest is not null
            ? Present("تعذر تأكيد الحفظ؛ أعد المحاولة بنفس بيانات الحركة.")
            : notCommitted || inputIssue is not null
                ? string.Format(Present("لم يتم الحفظ: {0}"), inputIssue ?? Present("راجع بيانات الحركة أو الفترة المحاسبية ثم أعد المحاولة."))
                : Present("تعذر إكمال عملية المخزون؛ راجع حالة الحركة قبل إعادة المحاولة.");
        string? guidance = pendingInventoryRequest is null ? null : inputIssue;
        SetInventoryIssueStatus(message, ex, success: false, sourceId, guidance);
    }

    private void ShowInventoryWriteIssue(Exception error)
    {
        HandleInventoryWriteIssue(error);
        AppNotifications.Show(this, StatusLabel.AccessibleDescription!, Present("تنفيذ عملية المخزون"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, leftToRight);
    }

    /// <summary>
    /// Maps an error to a user-facing input issue only when its message exactly matches a known
    /// text, raw or presented. Both forms return the presented text. Other exception types and
    /// unmatched messages give null, so arbitrary messages are not shown as input problems.
    /// </summary>
    private string? InventoryInputIssue(Exception error)
    {
        if (error is not InvalidOperationException and not UnauthorizedAccessException)
        {
            return null;
        }
        foreach (string localized in new[]
        {
            "نوع حركة المخزون غير صالح.",
            "مخزون أول المدة لا يمكن أن يكون أقل من صفر.",
            "الكمية الفعلية لا يمكن أن تكون أقل من صفر.",
            "كمية التوريد يجب أن تكون أكبر من صفر.",
            "كمية الصرف يجب أن تكون أكبر من صفر.",
            "مبلغ الوحدة غير صالح أو يتجاوز حد التخزين.",
            "مرجع الحركة مطلوب.",
            "مرجع الحركة يتجاوز حد التخزين.",
            "اختر الصنف أولاً.",
            "اسم الصنف يتجاوز حد التخزين.",
            "أدخل سبب الحركة أو مرجعها قبل الاعتماد.",
            "سبب الحركة يجب ألا يتجاوز 500 حرف.",
            "مرجع حركة المخزون غير صالح.",
            "لا يمكن تنفيذ العملية لأن الرصيد سيصبح أقل من صفر.",
            "الرصيد الناتج يتجاوز حد تخزين الكمية.",
            "فرق حركة المخزون يتجاوز حد تخزين الكمية.",
            "لا تملك صلاحية تنفيذ حركة المخزون.",
            "نتيجة الحركة السابقة غير مؤكدة؛ استعد بياناتها وأعد المحاولة قبل اعتماد حركة مختلفة.",
            "تغيرت جلسة الحركة؛ أعد فتحها قبل الاعتماد.",
            "استعادة الحركة غير جاهزة؛ لم ترسل محاولة حفظ.",
            "سياق ملف الحركة مختلف.",
            "يوجد طلب غير مؤكد؛ لا يمكن استبداله بحركة أخرى.",
            "مرجع الحركة مستخدم لبيانات مختلفة أو سجل غير متسق؛ راجع الحركة المحفوظة.",
            "سجل حركة المخزون غير متسق؛ لا يمكن تأكيد إعادة الطلب.",
            "سجل اعتماد حركة المخزون غير متسق؛ لا يمكن تأكيد إعادة الطلب.",
            "تعذر تأكيد حركة المخزون الآن؛ أعد محاولة الطلب نفسه.",
            "تعذر تحديث رصيد الصنف.",
            "وضع البيع التجاري مطلوب؛ لا يمكن إجراء تسوية أو توريد أو صرف يدوي على الرصيد المجمع. استخدم عملية دفعات موثقة حتى لا تنفصل كمية الصنف عن التشغيلة.",
        })
        {
            if (string.Equals(error.Message, localized, StringComparison.Ordinal) || string.Equals(error.Message, Present(localized), StringComparison.Ordinal))
            {
                return Present(localized);
            }
        }
        // Field messages are matched both as the raw format filled with the raw caption and as the
        // presented format with the presented caption.
        foreach (string field in new[] { GetQuantityCaption(mode), "تكلفة الوحدة", "سعر الوحدة" })
        {
            foreach (string format in new[]
            {
                "أدخل قيمة صحيحة في حقل {0}.",
                "أدخل قيمة مالية صحيحة في حقل {0}.",
                "يجب ألا تكون قيمة {0} سالبة.",
            })
            {
                string rendered = string.Format(Present(format), Present(field));
                if (string.Equals(error.Message, string.Format(format, field), StringComparison.Ordinal) || string.Equals(error.Message, rendered, StringComparison.Ordinal))
                {
                    return rendered;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The candidate is normalised first, so the comparison and the stored request use the prepared
    /// form. A different request while one is pending throws. A matching one returns the pending
    /// request unchanged.
    /// </summary>
    internal InventoryPostRequest BindInventorySubmission(InventoryPostRequest candidate)
    {
        candidate = InventoryPostService.PrepareRequest(candidate);
        if (pendingInventoryRequest is not null && !pendingInventoryRequest.HasSameContent(candidate))
        {
            throw new InvalidOperationException("نتيجة الحركة السابقة غير مؤكدة؛ استعد بياناتها وأعد المحاولة قبل اعتماد حركة مختلفة.");
        }
        pendingInventoryRequest ??= candidate;
        return pendingInventoryRequest;
    }

    /// <summary>
    /// Synchronous wrapper. With a synchronous write and refresh, every awaited task is already
    /// complete, so the async path finishes without yielding before GetResult.
    /// </summary>
    internal bool RunInventoryWrite(Action write, Action prepareNewDraft, Action refresh)
        => RunInventoryWriteAsync(
            () =>
            {
                write();
                return Task.CompletedTask;
            },
            prepareNewDraft,
            refresh).GetAwaiter().GetResult();

    internal Task<bool> RunInventoryWriteAsync(Func<Task> write, Action prepareNewDraft, Action refresh)
        => RunInventoryWriteWithRefreshAsync(
            write,
            prepareNewDraft,
            () =>
            {
                refresh();
                return Task.CompletedTask;
            });

    /// <summary>
    /// Runs one write with the filter, grid and commit disabled, then restores their earlier
    /// states. It returns false if the write never started. It returns true once the write
    /// completed, even if clearing or refreshing failed afterwards. Exceptions from write propagate
    /// to the caller with acceptedInventoryDraft unset.
    /// </summary>
    internal async Task<bool> RunInventoryWriteWithRefreshAsync(Func<Task> write, Action prepareNewDraft, Func<Task> refresh)
    {
        if (inventorySessionInvalidated || IsDisposed || Disposing)
        {
            return false;
        }
        if (inventoryWriteBusy || acceptedInventoryDraft)
        {
            if (acceptedInventoryDraft)
            {
                UiTheme.SetStatus(StatusLabel, Present("هذه الحركة محفوظة بالفعل؛ أغلق النافذة وافتح حركة جديدة."));
            }
            return false;
        }
        Control? commit = Controls.Find("inventoryOperationCommit", true).FirstOrDefault();
        // Captured before the write because prepareNewDraft clears the pending request, and the
        // refresh-failure message still needs its id.
        string? requestedSourceId = pendingInventoryRequest?.SourceId;
        bool filterEnabled = FilterPanel.Enabled;
        bool gridEnabled = Grid.Enabled;
        bool commitEnabled = commit?.Enabled ?? true;
        inventoryWriteBusy = true;
        try
        {
            FilterPanel.Enabled = false;
            // Setting Enabled can raise events. Each re-check stops the write before it is sent if
            // the session ended or the form was disposed meanwhile.
            if (inventorySessionInvalidated || IsDisposed || Disposing)
            {
                return false;
            }
            Grid.Enabled = false;
            if (inventorySessionInvalidated || IsDisposed || Disposing)
            {
                return false;
            }
            if (commit is not null)
            {
                commit.Enabled = false;
            }
            if (inventorySessionInvalidated || IsDisposed || Disposing)
            {
                return false;
            }

            await write();

            // Set right after a successful write, so any later failure still blocks a second post
            // of the same draft.
            acceptedInventoryDraft = true;
            if (inventorySessionInvalidated || IsDisposed || Disposing)
            {
                return true;
            }
            try
            {
                prepareNewDraft();
                acceptedInventoryDraft = false;
                pendingInventorySession?.EnsureContext();
                await refresh();
                if (inventorySessionInvalidated || IsDisposed || Disposing)
                {
                    return true;
                }
                inventoryStatusDetails.SetToolTip(StatusLabel, null);
                StatusLabel.AccessibleDescription = string.Empty;
                UiTheme.SetStatus(StatusLabel, Present("تم حفظ العملية وتحديث الرصيد."), success: true);
            }
            catch (Exception ex)
            {
                if (inventorySessionInvalidated || IsDisposed || Disposing)
                {
                    return true;
                }
                SetInventoryIssueStatus(
                    "تم حفظ حركة المخزون، لكن تعذر تحديث العرض. لا تعِد اعتماد الحركة.",
                    ex,
                    success: null,
                    sourceId: requestedSourceId);
            }
            return true;
        }
        finally
        {
            inventoryWriteBusy = false;
            if (!IsDisposed && !Disposing && !FilterPanel.IsDisposed)
            {
                FilterPanel.Enabled = filterEnabled && !inventorySessionInvalidated;
            }
            if (!IsDisposed && !Disposing && !Grid.IsDisposed)
            {
                Grid.Enabled = gridEnabled && !inventorySessionInvalidated;
            }
            if (!IsDisposed && !Disposing && commit is not null && !commit.IsDisposed)
            {
                // Commit comes back only if it was enabled before, reads are ready, and recovery
                // is available.
                commit.Enabled = commitEnabled && !inventorySessionInvalidated && (!inventoryAsyncReads || inventoryReadReady) && !inventoryRecoveryUnavailable;
            }
        }
    }

    /// <summary>
    /// Checks are ordered medicine, notes, quantity, then stock. Only the first failure is shown.
    /// </summary>
    private bool ValidateBeforeSave(string? selectedMedicine, int enteredQuantity)
    {
        if (string.IsNullOrWhiteSpace(selectedMedicine))
        {
            UiTheme.SetStatus(StatusLabel, Present("اختر صنفًا قبل اعتماد حركة المخزون."), success: false);
            return false;
        }
        if (string.IsNullOrWhiteSpace(notes.Text))
        {
            UiTheme.SetStatus(StatusLabel, Present("أدخل سبب الحركة أو مرجعها قبل الاعتماد."), success: false);
            return false;
        }
        if (!IsLocallyValidQuantity(mode, enteredQuantity))
        {
            UiTheme.SetStatus(
                StatusLabel,
                mode is InventoryOperationMode.OpeningStock or InventoryOperationMode.Adjustment
                    ? Present("الرصيد المحدد لا يمكن أن يكون أقل من صفر.")
                    : Present("كمية التوريد أو الصرف يجب أن تكون أكبر من صفر."),
                success: false);
            return false;
        }
        // A retained request must be retried unchanged even if a local refresh fails.
        if (pendingInventoryRequest is null && mode == InventoryOperationMode.Issue && enteredQuantity > currentValue)
        {
            UiTheme.SetStatus(StatusLabel, Present("الرصيد المتاح لا يكفي للصرف. تحقق من الكمية أو حدّث الرصيد."), success: false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The difference is final minus current. For example, a balance of 40 adjusted to 35 shows -5.
    /// Only Yes posts. The dialog language follows leftToRight.
    /// </summary>
    private bool ConfirmSetBalance(string? medicineName, int finalQuantity)
    {
        int change = finalQuantity - currentValue;
        string operation = Present(mode == InventoryOperationMode.OpeningStock ? "رصيد أول المدة" : "تسوية المخزون");
        string medicine = string.IsNullOrWhiteSpace(medicineName) ? (leftToRight ? "Not specified" : "غير محدد") : medicineName!;
        string text = leftToRight
            ? $"{operation} will set the medicine balance to a specific value."
                + Environment.NewLine + Environment.NewLine
                + $"Medicine: {medicine}" + Environment.NewLine
                + $"Current balance: {currentValue:N0}" + Environment.NewLine
                + $"Balance after movement: {finalQuantity:N0}" + Environment.NewLine
                + $"Difference: {change:N0}" + Environment.NewLine
                + Environment.NewLine + "Post this movement?"
            : $"{operation} سيضبط رصيد الصنف إلى قيمة محددة."
                + Environment.NewLine + Environment.NewLine
                + $"الصنف: {medicine}" + Environment.NewLine
                + $"الرصيد الحالي: {currentValue:N0}" + Environment.NewLine
                + $"الرصيد بعد العملية: {finalQuantity:N0}" + Environment.NewLine
                + $"الفرق: {change:N0}" + Environment.NewLine
                + Environment.NewLine + "هل تريد اعتماد الحركة؟";
        return AppNotifications.Show(text, operation, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    /// <summary>
    /// Lays out the filter fields, adding the unit-amount field only for receipts and issues, and
    /// caps notes at 500 characters. It wires quantity edits to the preview and selection changes
    /// to a snapshot refresh, skipped in preview mode or while binding. Form load starts the
    /// initial read, and disposal cancels any read in flight.
    /// </summary>
    private void InitializeComponent(InventoryOperationMode mode)
    {
        FilterPanel.Height = 182;
        currentQuantity.BorderStyle = BorderStyle.None;
        currentQuantity.TextAlign = ContentAlignment.MiddleCenter;
        currentQuantity.Font = AppFonts.Create(11F, FontStyle.Bold);
        preview.BorderStyle = BorderStyle.None;
        preview.TextAlign = ContentAlignment.MiddleCenter;
        preview.Font = AppFonts.Create(10F, FontStyle.Bold);

        AddFilter("الصنف", medicine, 300, 64);
        medicine.AccessibleName = "الصنف";
        medicine.AccessibleRole = AccessibleRole.ComboBox;
        medicine.RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        DesktopComponents.AddComboBoxDropdown(medicine, "inventoryOperationMedicineDropdown", "فتح قائمة أصناف المخزون");
        AddFilter("الرصيد الحالي", currentQuantityFrame, 150, 64);
        AddFilter(GetQuantityCaption(mode), quantity, 150, 64);
        if (mode is InventoryOperationMode.Receipt or InventoryOperationMode.Issue)
        {
            AddFilter(mode == InventoryOperationMode.Receipt ? "تكلفة الوحدة" : "سعر الوحدة", unitAmount, 150, 64);
        }
        AddFilter("المعاينة", previewFrame, 260, 64);
        notes.MaxLength = 500;
        AddFilter("سبب الحركة أو مرجعها (إلزامي)", notesFrame, 310, 104);

        ConfigureOperationInput(quantity, GetQuantityCaption(mode), arabic: false);
        ConfigureOperationInput(unitAmount, mode == InventoryOperationMode.Receipt ? "تكلفة الوحدة" : "سعر الوحدة", arabic: false);
        notes.AccessibleName = "سبب الحركة أو مرجعها";
        notes.AccessibleRole = AccessibleRole.Text;
        notes.RightToLeft = RightToLeft.Yes;
        notes.TextAlign = HorizontalAlignment.Right;
        notes.Font = AppFonts.Create(9.5F);
        notes.TextChanged += (_, _) => UiDirection.ApplyContentDirection(notes, leftToRight);

        FlowLayoutPanel footer = AddOutlinedActionFooter("inventoryOperationFooter");
        AntdUI.Button save = DesktopComponents.Action("inventoryOperationCommit", "اعتماد الحركة", AppIcon.Save);
        save.Size = new Size(148, 44);
        save.Margin = new Padding(6, 2, 6, 2);
        DesktopComponents.StyleOutlinedFooterAction(save, destructive: false);
        save.Click += (_, _) => SaveOperation();
        footer.Controls.Add(save);
        save.Tag = "اعتماد الحركة";

        Disposed += (_, _) => CancelInventoryRead();
        quantity.TextChanged += (_, _) => UpdatePreview();
        medicine.SelectedIndexChanged += async (_, _) =>
        {
            if (!loadData || bindingMedicine)
            {
                return;
            }
            await RefreshInventorySnapshotAsync(propagateFailure: false);
        };
        Load += async (_, _) =>
        {
            if (!loadData)
            {
                return;
            }
            await LoadInventoryOperationAsync();
        };
    }

    /// <summary>
    /// Multiline inputs get a fixed radius of 8. Single-line ones take a radius derived from their
    /// height.
    /// </summary>
    private static void ConfigureOperationInput(AntdUI.Input input, string accessibleName, bool arabic)
    {
        input.AccessibleName = accessibleName;
        input.AccessibleRole = AccessibleRole.Text;
        input.RightToLeft = arabic ? RightToLeft.Yes : RightToLeft.No;
        input.TextAlign = arabic ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        input.Font = AppFonts.Create(9.5F);
        input.Radius = input.Multiline ? 8 : DesktopDesignTokens.ActionRadius(input.Height);
        AntdThemeAdapter.Apply(input);
    }

    /// <summary>
    /// Preview forms ignore session changes. The invalidation flag is set first so awaited reads
    /// and writes stop. The pending request and store are left untouched, so reopening the window
    /// can restore the unconfirmed request.
    /// </summary>
    private void HandleDataSessionEnded()
    {
        if (!loadData)
        {
            return;
        }
        inventorySessionInvalidated = true;
        CancelInventoryRead();
        inventoryReadReady = false;
        bindingMedicine = true;
        try
        {
            medicine.DataSource = null;
            medicine.Items.Clear();
            medicine.SelectedIndex = -1;
        }
        finally
        {
            bindingMedicine = false;
        }
        quantity.Clear();
        unitAmount.Clear();
        notes.Clear();
        currentValue = 0;
        currentQuantity.Text = "-";
        preview.Text = "-";
        BindGrid(new DataTable(), null);
        SetSummary(Metric("آخر الحركات", "-"), Metric("الرصيد الحالي", "-"));
        FilterPanel.Enabled = false;
        Grid.Enabled = false;
        SetInventoryCommitEnabled(false);
        SetInventoryRecoveryStatus(
            "تغيرت جلسة المستخدم؛ أغلق الحركة وافتحها مجددًا لمراجعة الطلب غير المؤكد.",
            string.Empty,
            success: false);
    }

    /// <summary>
    /// The tooltip component is not in the control tree, so it is disposed here.
    /// </summary>
    private void HandleInventoryFormClosed(object? sender, FormClosedEventArgs args)
    {
        inventoryStatusDetails.Dispose();
    }

    /// <summary>
    /// Only user closes are cancelled during a write. Other close reasons proceed.
    /// </summary>
    private void HandleInventoryFormClosing(object? sender, FormClosingEventArgs args)
    {
        // Keep the original attempt visible until that attempt is resolved.
        if (inventoryWriteBusy && args.CloseReason == CloseReason.UserClosing)
        {
            args.Cancel = true;
        }
    }
}
