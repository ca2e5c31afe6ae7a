/*
 * Lets a user with medicine-management permission view and edit one medicine's package units: the
 * base unit, how many base units each package holds, and its sale and purchase prices. When the
 * form is shown, it reads stock, default prices and the single system currency directly from SQL
 * Server. It then asks MedicineUnitCatalogService for any saved catalog and fills the grid. A save
 * builds a request from the grid and persists it in a local pending store before sending it,
 * clearing that record only once the service accepts or rejects it. The session identity captured
 * at construction is rechecked before each step, and a mismatch disables the editor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia;

/// <summary>
/// Modal editor whose DialogResult becomes OK only after a confirmed save in a session context that
/// still matches the one captured at construction.
/// </summary>
internal sealed class MedicineUnitCatalogEditor : Form
{
    /// <summary>
    /// Identity captured once from SessionContext; ContextCurrent compares these values against the
    /// live session so a change of user, role, employee or database stops the window instead of
    /// acting under a new identity.
    /// </summary>
    private readonly string medicine, connectionString, user, role, employee;
    private readonly long sessionRevision;
    private readonly bool leftToRight;
    /// <summary>
    /// When true, the form shows one fixed sample row, skips recovery, and never loads or saves.
    /// </summary>
    private readonly bool preview;
    /// <summary>
    /// Returns the English text for left-to-right layouts and the Arabic text otherwise; every
    /// visible string passes through it.
    /// </summary>
    private string T(string arabic, string english) => leftToRight ? english : arabic;
    internal MedicineUnitCatalogEditor(string medicine, bool leftToRight, bool preview = false) : this(medicine, leftToRight, preview, null) { }
    /// <summary>
    /// Built with CanManage as its permission callback, so the service applies the same context and
    /// permission checks as the form.
    /// </summary>
    private readonly MedicineUnitCatalogService service;
    /// <summary>
    /// Each row's Tag holds the unit's Guid, which the remove handler and BuildRequest cast back.
    /// </summary>
    private readonly DataGridView grid = new MedicineDataGridView
    {
        Name = "medicineUnitsGrid",
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        RowHeadersVisible = false
    };
    private readonly Label header = new()
    {
        Name = "medicineUnitEditorContext",
        Dock = DockStyle.Fill,
        AutoSize = false,
        Padding = new Padding(12),
        TextAlign = ContentAlignment.MiddleRight
    };
    private readonly Label pageTitle = new() { Name = "medicineUnitEditorTitle", Dock = DockStyle.None, AutoSize = false };
    private readonly Label pricingHint = new()
    {
        Name = "medicineUnitEditorSubtitle",
        Dock = DockStyle.None,
        Height = 24,
        AutoSize = false,
        Padding = new Padding(12, 3, 12, 3)
    };
    private readonly Label status = new() { Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(12) };
    /// <summary>
    /// Meaningful only before a catalog exists; its checked state becomes ConfirmInitialStockUnit
    /// in a first-save request.
    /// </summary>
    private readonly CheckBox confirm = new() { Name = "confirmExistingBaseStock", Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(12, 0, 12, 0) };
    private readonly AntdUI.Button add = DesktopComponents.Action("addMedicineUnit", "إضافة وحدة", AppIcon.Add, false);
    private readonly AntdUI.Button remove = DesktopComponents.Action("removeMedicineUnit", "حذف الوحدة", AppIcon.Delete, false);
    private readonly AntdUI.Button save = DesktopComponents.Action("saveMedicineUnits", "حفظ الوحدات", AppIcon.Confirm, false);
    private readonly AntdUI.Button reload = DesktopComponents.Action("reloadMedicineUnits", "إعادة تحميل", AppIcon.Refresh, false);
    private readonly AntdUI.Button close = DesktopComponents.Action("closeMedicineUnits", "إغلاق", AppIcon.Close, false);
    /// <summary>
    /// Cancelled on closing, disposal or context invalidation; LoadAsync and SaveAsync take its
    /// token before awaiting. A cancelled source stays cancelled for the rest of the form's life.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Starts at 0; Interlocked.Exchange lets only the first Disposed run cancel and dispose.
    /// </summary>
    private int lifetimeReleased;
    /// <summary>
    /// Null until a saved catalog is loaded; while null the base unit can be chosen freely, and
    /// once set its Revision becomes the request's ExpectedRevision.
    /// </summary>
    private MedicineUnitCatalogSnapshot snapshot;
    /// <summary>
    /// A request persisted locally but not yet resolved; while it is set the grid is read-only and
    /// Save becomes Verify, resending that same request.
    /// </summary>
    private MedicineUnitCatalogRequest pending;
    private MedicineUnitPendingStore pendingStore;
    /// <summary>
    /// Base-unit stock shown in the header and sent as ExpectedInitialStockQuantity on a first
    /// save.
    /// </summary>
    private int currentStock;
    private string currency;
    /// <summary>
    /// busy covers any load or save; saving covers only a save attempt; ready follows a successful
    /// load or restore; mustReload follows a conflict; recoveryBlocked is never reset once set.
    /// </summary>
    private bool busy, saving, ready, mustReload, recoveryBlocked;

    internal MedicineUnitCatalogEditor(string medicine, bool leftToRight, bool preview, string recoveryDirectory)
    {
        // The name keys the database query, the recovery record and the request, so a blank name
        // is refused.
        if (string.IsNullOrWhiteSpace(medicine)) throw new ArgumentException("اسم الصنف مطلوب.", nameof(medicine));
        this.medicine = medicine; this.leftToRight = leftToRight; this.preview = preview; user = SessionContext.CurrentUser; role = SessionContext.CurrentRole; employee = SessionContext.CurrentEmployeeId;
        sessionRevision = SessionContext.CurrentSessionRevision;
        // Copied once from a throwaway connection; the repository and ReadEditorInfoAsync open
        // their own connections from it, and ContextCurrent compares it to a fresh one.
        using (var snap = Database.CreateConnection()) connectionString = snap.ConnectionString;
        service = new MedicineUnitCatalogService(new SqlMedicineUnitCatalogRepository(() => new SqlConnection(connectionString)), CanManage);
        Name = "MedicineUnitCatalogEditor"; Text = T("وحدات الصنف", "Medicine units"); Size = new Size(820, 580); MinimumSize = new Size(700, 560);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(12)
        };
        // Five rows: header 74, confirm checkbox 48, grid takes the remainder, status 90, buttons
        // 58.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft
        };
        foreach (var b in new[] { save, add, remove, reload, close }) { b.Size = new Size(118, 42); b.Margin = new Padding(4); actions.Controls.Add(b); }
        pricingHint.Text = T("أسعار العبوات تُدار هنا؛ تعديلها لا يغيّر الفواتير السابقة.", "Manage package prices here; changes preserve previous invoices.");
        var headerHost = new Panel { Dock = DockStyle.Fill };
        headerHost.Controls.Add(header);
        var pageHeader = new Panel { Name = "medicineUnitEditorHeader", Dock = DockStyle.Top, Height = 80, BackColor = ScreenChrome.HeaderBackground };
        pageTitle.Text = Text;
        pageHeader.Controls.Add(pricingHint); pageHeader.Controls.Add(pageTitle);
        root.Controls.Add(headerHost, 0, 0); root.Controls.Add(confirm, 0, 1); root.Controls.Add(grid, 0, 2); root.Controls.Add(status, 0, 3); root.Controls.Add(actions, 0, 4);
        Controls.Add(root); Controls.Add(pageHeader); pageHeader.BringToFront();
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Base", HeaderText = T("أساسية", "Base"), FillWeight = 50 });
        grid.Columns.Add("Name", T("اسم الوحدة", "Unit name"));
        grid.Columns.Add("Factor", T("عدد الوحدات الأساسية", "Base units per package"));
        grid.Columns.Add("Selling", T("سعر البيع", "Sale price"));
        grid.Columns.Add("Buying", T("سعر الشراء", "Purchase price"));
        // Prices display with two decimals; BuildRequest parses the cell values back with the
        // current culture.
        foreach (var c in new[] { "Selling", "Buying" }) grid.Columns[c].DefaultCellStyle.Format = "N2";
        grid.Columns["Name"].FillWeight = 150; grid.Columns["Factor"].FillWeight = 110;
        confirm.Text = T("الرصيد الحالي محسوب بالحبة/الوحدة الأساسية المختارة", "The existing stock is counted in the selected pill/base unit");
        save.Text = T("حفظ الوحدات", "Save units");
        add.Text = T("إضافة وحدة", "Add unit");
        remove.Text = T("حذف الوحدة", "Remove unit");
        reload.Text = T("إعادة تحميل", "Reload");
        close.Text = T("إغلاق", "Close");
        UiTheme.Apply(this);
        BackColor = root.BackColor = actions.BackColor = headerHost.BackColor = confirm.BackColor = status.BackColor = UiTheme.Surface;
        confirm.ForeColor = status.ForeColor = UiTheme.Text;
        UiDirection.Apply(this, leftToRight);
        header.Font = AppFonts.Create(11, FontStyle.Bold);
        status.Font = AppFonts.Create(9);
        // A new unit gets a fresh Guid, empty name, factor 1, zero prices and is not the base.
        add.Click += (_, _) => AddRow(Guid.NewGuid(), "", 1, 0, 0, false);
        remove.Click += (_, _) =>
        {
            var row = grid.CurrentRow; if (row == null) return;
            // Removing the saved base unit would always make BuildRequest fail, because the base
            // id must match the snapshot.
            if (snapshot != null && (Guid)row.Tag == snapshot.BaseUnitId) { SetStatus(T("لا يمكن حذف الوحدة الأساسية المحفوظة.", "The saved base unit cannot be removed.")); return; }
            grid.Rows.Remove(row);
        };
        // Checkbox edits stay uncommitted until the cell loses focus; committing now raises
        // CellValueChanged on the click itself so the single-base rule applies immediately.
        grid.CurrentCellDirtyStateChanged += (_, _) => { if (grid.IsCurrentCellDirty && grid.CurrentCell?.OwningColumn.Name == "Base") grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        grid.CellValueChanged += (_, e) =>
        {
            // Applies only to a new catalog, since the Base column is read-only once one is
            // loaded. Ticking row 2 while row 0 is ticked sets row 0 to false; those false writes
            // re-enter this handler and do nothing.
            if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Base" || snapshot != null) return;
            if (Convert.ToBoolean(grid.Rows[e.RowIndex].Cells["Base"].Value ?? false))
                foreach (DataGridViewRow r in grid.Rows) if (r.Index != e.RowIndex) r.Cells["Base"].Value = false;
        };
        grid.DataError += (_, e) =>
        {
            // Suppresses the grid's default error dialog for unparsable input such as text in
            // Factor and shows a status hint instead.
            e.ThrowException = false;
            SetStatus(T("راجع قيمة الوحدة المدخلة.", "Review the entered unit value."));
        };
        save.Click += async (_, _) => await SaveAsync();
        reload.Click += async (_, _) => await LoadAsync();
        close.Click += (_, _) => Close();
        FormClosing += (_, e) =>
        {
            // Closing is refused only while a save attempt is in flight, so its outcome can still
            // be recorded in the pending store; any other close proceeds and cancels outstanding
            // work.
            if (busy && saving) { e.Cancel = true; SetStatus(T("انتظر انتهاء العملية الحالية.", "Wait for the current operation to finish.")); return; }
            if (!e.Cancel) lifetime.Cancel();
        };
        Disposed += (_, _) =>
        {
            // Ensures cancellation and disposal of the token source and pending store happen once.
            if (Interlocked.Exchange(ref lifetimeReleased, 1) == 0)
                try { lifetime.Cancel(); }
                finally { lifetime.Dispose(); pendingStore?.Dispose(); }
        };
        // Any session change notification disables the editor.
        UiSessionSubscription.Attach(this, () =>
        {
            if (IsDisposed || Disposing) return;
            InvalidateUnitEditorContext();
        });
        Activated += (_, _) =>
        {
            // Re-checks permission whenever the window regains focus, catching changes made while
            // it was inactive.
            if (!preview && !IsDisposed && !Disposing && !CanManage(Actor()))
                InvalidateUnitEditorContext();
        };
        if (!preview)
        {
            // Recovery runs before the first show, so a restored request is in place and LoadAsync
            // returns early, leaving the grid showing that request.
            InitializeRecovery(recoveryDirectory);
            Shown += async (_, _) => await LoadAsync();
        }
        else
        {
            // Preview data is fixed; ApplyState keeps save and reload disabled.
            currency = "YER"; currentStock = 40; ready = true;
            AddRow(Guid.NewGuid(), "حبة", 1, 2.50m, 1.25m, true);
            ApplyHeader();
        }
        ApplyState();
    }

    private bool ContextCurrent()
    {
        // True only when revision, authentication, user, role and employee all still match the
        // values captured at construction.
        if (sessionRevision != SessionContext.CurrentSessionRevision || !SessionContext.IsAuthenticated || user != SessionContext.CurrentUser || role != SessionContext.CurrentRole || employee != SessionContext.CurrentEmployeeId) return false;
        // The connection is created only to read its connection string, compared ordinally.
        using var current = Database.CreateConnection();
        return string.Equals(connectionString, current.ConnectionString, StringComparison.Ordinal);
    }
    /// <summary>
    /// Also requires the actor to carry the captured user and role and the ManageMedicines
    /// permission.
    /// </summary>
    private bool CanManage(OperationActor actor) => ContextCurrent() && actor != null && actor.UserName == user && actor.UserRole == role && PermissionService.CanOpen(AppPermission.ManageMedicines);
    private OperationActor Actor() => new() { UserName = user, UserRole = role };
    private void SetStatus(string text, string details = null)
    {
        if (IsDisposed || Disposing) return;
        status.Text = text;
        status.AccessibleName = text;
        // Details default to the text; callers pass the request id here so it is exposed to
        // accessibility tools.
        status.AccessibleDescription = details ?? text;
    }
    private void ApplyState()
    {
        // Editing needs an idle, loaded, unblocked form with no pending request; the confirm box
        // is editable only while no catalog exists.
        bool editable = !busy && ready && !mustReload && !recoveryBlocked && pending == null; grid.Enabled = editable; confirm.Enabled = editable && snapshot == null; add.Enabled = remove.Enabled = editable;
        // Save stays enabled with a pending request so it can act as Verify, while Reload is
        // disabled then because LoadAsync would refuse.
        save.Enabled = !preview && !busy && ready && !mustReload && !recoveryBlocked; reload.Enabled = !preview && !busy && pending == null && !recoveryBlocked; close.Enabled = !saving; save.Text = pending == null ? T("حفظ الوحدات", "Save units") : T("تحقق", "Verify");
        save.AccessibleName = save.Text;
    }
    private void InvalidateUnitEditorContext()
    {
        if (IsDisposed || Disposing) return;
        // Cancels outstanding work and clears the grid so stale data is not shown; recoveryBlocked
        // keeps the form disabled until it is reopened.
        lifetime.Cancel();
        ready = false; recoveryBlocked = true; grid.Visible = false; grid.Rows.Clear();
        header.Text = string.Empty; confirm.Checked = false; confirm.Visible = false;
        SetStatus(T("تغيرت الجلسة أو الصلاحية أو الاتصال. أغلق النافذة وأعد فتحها.", "The session, permission or connection changed. Close and reopen this window."));
        ApplyState();
    }
    private void InitializeRecovery(string directory)
    { try {
            // Restoring requires the same permission as saving; any failure here blocks the form
            // and shows a logged support code.
            if (!CanManage(Actor())) throw new UnauthorizedAccessException(T("صلاحية إدارة الأدوية مطلوبة لاستعادة الطلب.", "Medicine management permission is required to restore this request."));
            // The key combines connection string, user, role, employee and medicine, so a stored
            // request is restored only into the same context.
            string key = MedicineUnitPendingStore.CreateContextKey(connectionString, user, role, employee, medicine);
            pendingStore = new MedicineUnitPendingStore(directory ?? MedicineUnitPendingStore.DefaultDirectory, key, medicine);
            // With nothing stored, the form stays not ready and LoadAsync fills it on show.
            pending = pendingStore.Load(); if (pending == null) return;
            currency = pending.CurrencyCode; ready = true; grid.Rows.Clear();
            // Snapshot is still null here, so no restored row is locked.
            foreach (var unit in pending.Units) AddRow(unit.Id, unit.Name, unit.BaseUnitsPerUnit, unit.SellingPrice, unit.BuyingPrice, unit.Id == pending.BaseUnitId);
            confirm.Checked = pending.ConfirmInitialStockUnit; ApplyHeader();
            SetStatus(T("استُعيد طلب وحدات غير مؤكد. راجعه ثم اختر تحقق.", "An uncertain unit request was restored. Review it, then choose Verify."), pending.RequestId.ToString());
        } catch (Exception ex) {
            recoveryBlocked = true; ready = false; string code = AppDiagnostics.Log("MedicineUnitRecoveryOpen", ex);
            SetStatus(T("تعذر فتح سجل استعادة الوحدات. أغلق النافذة ثم أعد فتحها؛ إذا تكرر الأمر أرسل رمز الدعم: ", "Cannot open unit recovery. Close and reopen this window; if the issue persists, send this support code: ") + code);
        } }
    private bool ResolvePending(bool accepted)
    { try { pendingStore.Resolve(pending); pending = null; return true; } catch (Exception ex) {
            recoveryBlocked = true; ready = false; string code = AppDiagnostics.Log("MedicineUnitRecoveryResolve", ex);
            SetStatus((accepted ? T("تم حفظ الوحدات، لكن تعذر تأكيد تنظيف سجل الاستعادة. أعد فتح النافذة للتحقق من الطلب نفسه.", "Units were saved, but recovery cleanup could not be confirmed. Reopen to verify the same request.") : T("رفض الحفظ مؤكد، لكن تعذر تنظيف سجل الاستعادة. أغلق النافذة ثم أعد فتحها.", "The write was rejected, but recovery cleanup failed. Close and reopen this window.")) + " " + T("رمز الدعم: ", "Support code: ") + code, pending?.RequestId.ToString());
            return false; } }
    private void ApplyHeader()
    {
        // The confirm box is shown only when the pending request was a first catalog, marked by
        // ExpectedRevision 0.
        if (pending != null)
        { header.Text = medicine + Environment.NewLine + T("عملة الطلب: ", "Request currency: ") + pending.CurrencyCode + " | " + T("طلب غير مؤكد؛ اضغط تحقق.", "Unconfirmed request; choose Verify."); confirm.Visible = pending.ExpectedRevision == 0; return; }
        header.Text = medicine + Environment.NewLine + T("العملة: ", "Currency: ") + currency + " | " + T("الرصيد بالوحدة الأساسية: ", "Stock in base units: ") + currentStock;
        // Outside a pending request, the confirm box is shown only while no catalog is saved.
        confirm.Visible = snapshot == null;
    }
    private void AddRow(Guid id, string name, int factor, decimal selling, decimal buying, bool isBase)
    {
        // Values follow the column order Base, Name, Factor, Selling, Buying.
        int i = grid.Rows.Add(isBase, name, factor, selling, buying); grid.Rows[i].Tag = id;
        // Locks the saved base unit's Base and Factor cells, keeping it the base at its saved
        // factor.
        if (snapshot != null && id == snapshot.BaseUnitId) { grid.Rows[i].Cells["Base"].ReadOnly = true; grid.Rows[i].Cells["Factor"].ReadOnly = true; }
    }
    /// <summary>
    /// Returns (stock, buying price, selling price, system currency) after checking the schema and
    /// permission.
    /// </summary>
    private async Task<Tuple<int, decimal, decimal, string>> ReadEditorInfoAsync(CancellationToken token)
    { token.ThrowIfCancellationRequested(); if (!CanManage(Actor())) throw new UnauthorizedAccessException("صلاحية إدارة الأدوية مطلوبة.");
        using var conn = new SqlConnection(connectionString); await conn.OpenAsync(token);
        await MedicineUnitInvoiceBridge.RequireSchemaAsync(conn, null, token);
        using var cmd = new SqlCommand("SELECT MedQty,Bprice,Sprice FROM dbo.MedicineTb1 WHERE MedName=@m; SELECT CurrencyCode FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency=1;", conn); cmd.Parameters.Add("@m", SqlDbType.NVarChar, 200).Value = medicine;
        // Item1 is MedQty, Item2 Bprice, Item3 Sprice; no row for the medicine throws.
        using var r = await cmd.ExecuteReaderAsync(token); if (!await r.ReadAsync(token)) throw new InvalidOperationException("الصنف المحدد لم يعد موجودًا."); int stock=Convert.ToInt32(r[0]); decimal buy=Convert.ToDecimal(r[1]), sell=Convert.ToDecimal(r[2]);
        // A second row for the same name, or a missing currency result, is treated as
        // inconsistent.
        if (await r.ReadAsync(token) || !await r.NextResultAsync(token) || !await r.ReadAsync(token)) throw new InvalidOperationException("تعذر تحديد العملة أو الصنف بصورة متسقة.");
        // The currency code is trimmed; a blank code or a second system currency row throws.
        string code=Convert.ToString(r[0]).Trim(); if(string.IsNullOrWhiteSpace(code)||await r.ReadAsync(token)) throw new InvalidOperationException("حدد عملة نظام واحدة قبل إعداد الوحدات."); return Tuple.Create(stock,buy,sell,code);
    }
    private async Task LoadAsync()
    {
        // Returns without action while busy, pending, in preview, blocked or disposed.
        if (busy || pending != null || preview || recoveryBlocked || IsDisposed || Disposing) return;
        if (!CanManage(Actor())) { InvalidateUnitEditorContext(); return; }
        var token = lifetime.Token;
        busy = true; ready = false; ApplyState(); SetStatus(T("جارٍ التحقق من الوحدات والمخطط…", "Checking unit configuration and database schema…"));
        try
        {
            var info = await ReadEditorInfoAsync(token);
            var loaded = await service.GetAsync(medicine, Actor(), token); token.ThrowIfCancellationRequested();
            // After the awaits the context may have changed or the form closed; results are then
            // dropped silently.
            if (!ContextCurrent()||IsDisposed||Disposing) return;
            // A saved catalog must use the system currency (case-insensitive); otherwise loading
            // fails and the grid is left as it was.
            if (loaded != null && !string.Equals(loaded.CurrencyCode, info.Item4, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("عملة الوحدات المحفوظة تختلف عن عملة النظام؛ لا يمكن إعادة تسعيرها ضمنيًا.");
            // Stock comes from the catalog when one exists, else from MedQty.
            snapshot = loaded; currentStock = loaded?.CurrentBaseStockQuantity ?? info.Item1; currency = info.Item4; grid.Rows.Clear(); confirm.Checked = false;
            // Without a catalog, one suggested base row is offered at factor 1 with the medicine's
            // Sprice and Bprice.
            if (loaded == null) AddRow(Guid.NewGuid(), T("حبة", "Pill"), 1, info.Item3, info.Item2, true);
            else foreach (var u in loaded.Units) AddRow(u.Id, u.Name, u.BaseUnitsPerUnit, u.SellingPrice, u.BuyingPrice, u.Id == loaded.BaseUnitId);
            grid.Columns["Base"].ReadOnly = loaded != null;
            ready = true;
            mustReload = false;
            ApplyHeader(); SetStatus(T("اختر الوحدة الأساسية ذات المعامل 1. الأسعار ومعاملات التحويل الجديدة لا تغير الفواتير السابقة.", "Choose the base unit with factor1. New prices and conversions preserve previous invoices."));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { if (ContextCurrent()) UiTheme.ShowOperationIssue(this, T("تحميل وحدات الصنف", "Load medicine units"), ex, leftToRight, status); }
        finally { busy = false; if (!IsDisposed && !Disposing) ApplyState(); }
    }
    /// <summary>
    /// Reads the grid into a request, throwing InvalidOperationException with a user message on any
    /// invalid cell; SaveAsync shows that message as status. EndEdit commits the cell being edited
    /// first.
    /// </summary>
    internal MedicineUnitCatalogRequest BuildRequest(Guid requestId)
    {
        if (!grid.EndEdit()) throw new InvalidOperationException(T("صحح الخلية الحالية.", "Correct the current cell."));
        var units = new List<MedicineUnitInput>(); Guid baseId = Guid.Empty;
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            // Factors such as "0", "-2" or "1.5" are rejected.
            if (!int.TryParse(Convert.ToString(row.Cells["Factor"].Value), out var factor) || factor <= 0) throw new InvalidOperationException(T("معامل التحويل يجب أن يكون عددًا صحيحًا موجبًا.", "Conversion factor must be a positive whole number."));
            if (!decimal.TryParse(Convert.ToString(row.Cells["Selling"].Value), NumberStyles.Number, CultureInfo.CurrentCulture, out var selling) || !decimal.TryParse(Convert.ToString(row.Cells["Buying"].Value), NumberStyles.Number, CultureInfo.CurrentCulture, out var buying)) throw new InvalidOperationException(T("أدخل أسعارًا رقمية صحيحة.", "Enter valid numeric prices."));
            var id = (Guid)row.Tag; units.Add(new MedicineUnitInput { Id = id, Name = Convert.ToString(row.Cells["Name"].Value), BaseUnitsPerUnit = factor, SellingPrice = selling, BuyingPrice = buying });
            // A second ticked base throws; with none ticked baseId stays Guid.Empty for the checks
            // below.
            if (Convert.ToBoolean(row.Cells["Base"].Value ?? false)) { if (baseId != Guid.Empty) throw new InvalidOperationException("اختر وحدة أساسية واحدة."); baseId = id; }
        }
        // With a saved catalog the base must be the same unit id, so an unticked or different base
        // is refused.
        if (snapshot != null && baseId != snapshot.BaseUnitId) throw new InvalidOperationException("لا يمكن تغيير الوحدة الأساسية للمخزون بعد تهيئتها.");
        var request = new MedicineUnitCatalogRequest
        {
            RequestId = requestId,
            MedicineName = medicine,
            ExpectedRevision = snapshot?.Revision ?? 0,
            BaseUnitId = baseId,
            CurrencyCode = currency,
            ConfirmInitialStockUnit = snapshot == null && confirm.Checked,
            ExpectedInitialStockQuantity = snapshot == null ? currentStock : null,
            Units = units.AsReadOnly()
        };
        MedicineUnitCatalogValidation.Prepare(request);
        return request;
    }
    private async Task SaveAsync()
    {
        if (preview || busy || !ready || mustReload || recoveryBlocked || IsDisposed || Disposing) return;
        if (!CanManage(Actor())) { InvalidateUnitEditorContext(); return; }
        var token = lifetime.Token;
        MedicineUnitCatalogRequest request;
        // A pending request is resent unchanged with its RequestId, so Verify repeats the same
        // request rather than the grid contents.
        try { request = pending ?? BuildRequest(Guid.NewGuid()); } catch (Exception ex) { SetStatus(ex.Message); return; }
        if (IsDisposed || Disposing || token.IsCancellationRequested || !ContextCurrent()) return;
        // The request is persisted, then read back, so the request sent is the one stored; if
        // persisting fails, nothing is sent.
        try { pendingStore.Save(request); pending = pendingStore.Load(); }
        catch (Exception ex) { recoveryBlocked = true; ready = false; string code = AppDiagnostics.Log("MedicineUnitRecoverySave", ex); SetStatus(T("تعذر تأمين طلب الوحدات محليًا؛ لم يُرسل الحفظ. أعد فتح النافذة؛ إذا تكرر الأمر أرسل رمز الدعم: ", "Could not preserve the unit request locally; no write was sent. Reopen this window; if the issue persists, send this support code: ") + code); ApplyState(); return; }
        // attemptId is captured because ResolvePending clears pending.
        var attemptId = pending.RequestId; bool committed = false; saving = true; busy = true; ApplyState(); SetStatus(T("جارٍ التحقق وحفظ الوحدات…", "Verifying and saving units…"), attemptId.ToString());
        try
        {
            // committed is set right after the service returns so later failures are reported as
            // saved, not uncertain.
            await service.SaveAsync(pending, Actor(), token); committed = true; if (!ResolvePending(true)) return;
            if (!ContextCurrent())
            {
                ready = false;
                SetStatus(T("تأكد حفظ الطلب، وتغيرت الجلسة. أغلق النافذة.", "The request was saved; the session changed. Close this window."));
                return;
            }
            // busy is cleared before Close so FormClosing, which refuses only when busy and saving
            // are both set, lets the window close.
            busy = false; DialogResult = DialogResult.OK; Close();
        }
        catch (MedicineUnitCatalogConflictException ex) { if (ResolvePending(false)) { mustReload = true; SetStatus(ex.Message + T(" اضغط إعادة تحميل ثم راجع تعديلاتك.", " Reload and review your changes.")); } }
        catch (Exception ex) { string code = AppDiagnostics.Log("MedicineUnitSave", ex); if (committed) { ready = false; SetStatus(T("تم حفظ الوحدات، لكن تعذر تحديث النافذة. أغلقها وأعد فتحها. ", "The units were saved, but the window could not refresh. Close and reopen it. ") + T("رمز الدعم: ", "Support code: ") + code, attemptId.ToString()); } else SetStatus(T("نتيجة الحفظ غير مؤكدة. حُفظ الطلب محليًا؛ اضغط تحقق لإعادة الطلب نفسه. ", "The save outcome is unconfirmed. The request was preserved locally; choose Verify to retry the same request. ") + T("رمز الدعم: ", "Support code: ") + code, attemptId.ToString()); }
        finally { saving = false; busy = false; if (!IsDisposed && !Disposing) ApplyState(); }
    }
}
