/*
 * Test doubles and preview forms for the responsive layout self-tests. Preview subclasses build
 * real screens with their load-time work turned off, and some fill controls with fixed sample data
 * so a layout can be measured without live reads. Fake services hand back TaskCompletionSource
 * tasks and record each request and cancellation token, so a test decides when every read finishes
 * and can check what the screen asked for. Synchronous or unexpected members throw with a message
 * that names the call, which makes a wrong code path fail the test instead of passing quietly.
 * Counters such as Creates, Updates and Deletes record writes without persisting anything.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using Domain = PharmacyManagement.Domain;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        private sealed partial class DraftStatusService : IInvoiceImportDraftService
        {
            /// <summary>
            /// Returns the single record held in Record as a one-item summary list, unless FailList
            /// is set. Record and Record.Candidate must both be non-null before the first call,
            /// because every summary field is read from them.
            /// </summary>
            public IReadOnlyList<InvoiceImportDraftSummary> ListRecent(OperationActor actor)
            {
                // Setting FailList makes the list read fail after a write has already been
                // confirmed, so a test can check that a saved draft is not reported as lost.
                if (FailList) throw new InvalidOperationException("Simulated list failure after a confirmed write.");
                // The summary copies the status from Record.Status and the remaining fields from
                // Record.Candidate.
                return new[] { new InvoiceImportDraftSummary
                {
                    DraftId = Record.DraftId,
                    SourceSystem = Record.Candidate.SourceSystem,
                    SourceInvoiceId = Record.Candidate.SourceInvoiceId,
                    Kind = Record.Candidate.Kind,
                    InvoiceDate = Record.Candidate.InvoiceDate,
                    PartyName = Record.Candidate.PartyName,
                    Status = Record.Status
                }};
            }
        }
        /// <summary>
        /// Balance reader with two modes, chosen by Controlled at call time: immediate fixed
        /// answers, or pending tasks that the test completes one by one.
        /// </summary>
        private sealed class ControlledBalanceRead : IAccountBalanceReadService
        {
            /// <summary>
            /// Read on every call, so switching it part-way changes only later requests.
            /// </summary>
            internal bool Controlled;
            /// <summary>
            /// Filled only while Controlled is true. Requests grows on every call, so Pending[i]
            /// lines up with Requests[i] only if Controlled was set before the first load.
            /// </summary>
            internal readonly List<TaskCompletionSource<decimal>> Pending = new List<TaskCompletionSource<decimal>>();
            internal readonly List<AccountBalanceReadRequest> Requests = new List<AccountBalanceReadRequest>();
            internal readonly List<CancellationToken> Tokens = new List<CancellationToken>();
            /// <summary>
            /// Records the token and then delegates. Tokens therefore holds entries only for calls
            /// made through this overload, while Requests counts both overloads. The token is
            /// stored and never observed, so cancelling it leaves the task unfinished.
            /// </summary>
            public Task<decimal> LoadAsync(AccountBalanceReadRequest request, OperationActor actor, CancellationToken cancellationToken)
            { Tokens.Add(cancellationToken); return LoadAsync(request); }
            public Task<decimal> LoadAsync(AccountBalanceReadRequest request)
            {
                Requests.Add(request);
                // Uncontrolled mode answers at once with an already completed task of 2500, so the
                // screen never waits.
                if (!Controlled) return Task.FromResult(2500m);
                // Each controlled call gets its own source, so overlapping loads can be finished
                // out of order to test how stale replies are handled.
                TaskCompletionSource<decimal> pending = new TaskCompletionSource<decimal>();
                Pending.Add(pending);
                return pending.Task;
            }
        }
        /// <summary>
        /// Voucher reader whose outcome is set through fields before the call. Calls and
        /// RequestedId show how often it was asked and for which voucher.
        /// </summary>
        private sealed class MockVoucherDocumentRead : IVoucherDocumentReadService
        {
            internal int Calls;
            internal int RequestedId;
            internal VoucherDocumentSnapshot Snapshot;
            internal Exception Failure;
            /// <summary>
            /// Checked first: while set, every call returns this same task, whatever Failure or
            /// Snapshot hold.
            /// </summary>
            internal TaskCompletionSource<VoucherDocumentSnapshot> Pending;
            internal CancellationToken Token;
            /// <summary>
            /// Only this overload stores the token, so Token keeps its default value for calls made
            /// without one.
            /// </summary>
            public Task<VoucherDocumentSnapshot> LoadAsync(VoucherDocumentReadRequest request, OperationActor actor,
                CancellationToken cancellationToken)
            {
                Token = cancellationToken;
                return LoadAsync(request, actor);
            }
            public Task<VoucherDocumentSnapshot> LoadAsync(VoucherDocumentReadRequest request, OperationActor actor)
            {
                Calls++;
                RequestedId = request.VoucherId;
                // Outcome order is Pending, then Failure as a faulted task, then Snapshot. A null
                // Snapshot with neither of the others set gives a completed task whose result is
                // null.
                if (Pending != null) return Pending.Task;
                if (Failure != null) return Task.FromException<VoucherDocumentSnapshot>(Failure);
                return Task.FromResult(Snapshot);
            }
        }
        /// <summary>
        /// Describes one layout bench run: a display name, a factory that builds a fresh form for
        /// each run, and the client size to test at. The private setters keep it unchanged after
        /// construction.
        /// </summary>
        private sealed class BenchCase
        {
            internal BenchCase(string name, Func<Form> create, Size size)
            { Name = name; Create = create; Size = size; }
            internal string Name { get; private set; }
            internal Func<Form> Create { get; private set; }
            internal Size Size { get; private set; }
        }
        /// <summary>
        /// Login preview that calls the base constructor with false and skips load-time work.
        /// </summary>
        private sealed class LoginPreview : Login
        {
            public LoginPreview() : base(false) { }
            /// <summary>
            /// Not calling base.OnLoad means the Load event is never raised, so no handler wired to
            /// it runs during a layout measurement. The other empty OnLoad overrides below work the
            /// same way.
            /// </summary>
            protected override void OnLoad(EventArgs e) { }
        }
        /// <summary>
        /// Home preview with load, first-show and child-close refresh all turned off, so opening or
        /// closing child windows in a test triggers no reload.
        /// </summary>
        private sealed class HomePreview : Home
        {
            protected override void OnLoad(EventArgs e) { }
            protected override void OnShown(EventArgs e) { }
            protected override void RefreshAfterChildClosed() { }
        }
        /// <summary>
        /// Dashboard preview that gets its figures from the fixed read service and its customer
        /// grid from a local table.
        /// </summary>
        private sealed class DashboardPreview : Dashboard
        {
            public DashboardPreview() : this(false) { }
            internal DashboardPreview(bool fullScreen) : base(fullScreen,
                new DashboardPreviewReadService())
            {
                // The cashier selector is filled by a non-public Dashboard method found by name.
                // If that method is renamed or removed, GetMethod returns null and Invoke throws
                // NullReferenceException while the preview is being constructed.
                typeof(Dashboard)
                    .GetMethod("LoadCashiersIntoSelector", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(this, null);
                // Sample grid source. The columns must be added in this order, because Rows.Add
                // matches its values to columns by position: seven values per row for seven
                // columns.
                DataTable sampleCustomers = new DataTable();
                sampleCustomers.Columns.Add("CustomerId", typeof(string));
                sampleCustomers.Columns.Add("CustomerName", typeof(string));
                sampleCustomers.Columns.Add("CustomerAddress", typeof(string));
                sampleCustomers.Columns.Add("PhoneNumber", typeof(string));
                sampleCustomers.Columns.Add("TotalSpent", typeof(decimal));
                sampleCustomers.Columns.Add("InvoiceDate", typeof(DateTime));
                sampleCustomers.Columns.Add("EmployeeName", typeof(string));
                // The rows mix Arabic and Latin text and use both today and yesterday, so the
                // grid's right-to-left text and date formatting can both be seen.
                sampleCustomers.Rows.Add("INV-1001", "أحمد Ali", "صنعاء", "777123456", 1250.50m,
                    DateTime.Today, "سارة");
                sampleCustomers.Rows.Add("INV-1002", "Sample customer", "Aden", "733987654", 980m,
                    DateTime.Today.AddDays(-1), "أحمد Ali");
                // The grid found by Require under the name CustomerGV is bound straight to the
                // sample table, so no customer summaries are read for it.
                Require<DataGridView>(this, "CustomerGV").DataSource = sampleCustomers;
            }
            protected override void OnLoad(EventArgs e) { }
        }
        /// <summary>
        /// Fixed dashboard reads that ignore the cashier argument, so every cashier gives the same
        /// totals.
        /// </summary>
        private sealed class DashboardPreviewReadService : IDashboardReadService
        {
            /// <summary>
            /// The company count, employee count and sales total all return 11, which gives the
            /// metric cards the same width on every run.
            /// </summary>
            public int GetCompanyCount() { return 11; }
            public int GetEmployeeCount() { return 11; }
            public decimal GetSalesTotal(string cashierName) { return 11m; }
            /// <summary>
            /// These names match the cashier names used in the sample rows above, so the selector
            /// and the grid show the same people.
            /// </summary>
            public IReadOnlyList<string> GetCashierNames()
            {
                return new[] { "أحمد Ali", "سارة" };
            }
            public IReadOnlyList<DashboardCustomerSummary> GetCustomerSummaries(string cashierName)
            {
                return Array.Empty<DashboardCustomerSummary>();
            }
            public IReadOnlyList<DashboardSalesTrendPoint> GetRecentSalesTrend(string cashierName)
            {
                return Array.Empty<DashboardSalesTrendPoint>();
            }
        }
        /// <summary>
        /// Settings and billing previews only turn off load-time work and keep their default
        /// construction.
        /// </summary>
        private sealed class SettingsPreview : SettingsForm
        {
            protected override void OnLoad(EventArgs e) { }
        }
        private sealed class BillingPreview : Billing
        {
            protected override void OnLoad(EventArgs e) { }
        }
        /// <summary>
        /// The base receives true plus the language flag. The parameterless constructor selects
        /// false, so bench cases can build either language from a Func&lt;Form&gt;.
        /// </summary>
        private sealed class PurchasesPreview : Purchases
        {
            public PurchasesPreview() : this(false) { }
            public PurchasesPreview(bool english) : base(true, english) { }
            protected override void OnLoad(EventArgs e) { }
        }
        /// <summary>
        /// Unlike most previews, the medicine preview keeps its OnLoad, so its load logic runs
        /// during the bench.
        /// </summary>
        private sealed class MedicinePreview : Medicine
        {
            public MedicinePreview() : this(false) { }
            public MedicinePreview(bool english) : base(true, english) { }
        }
        /// <summary>
        /// The agent, manufacturer and company previews only pass true to their base constructors
        /// and keep their own OnLoad.
        /// </summary>
        private sealed class AgentPreview : Agent
        {
            public AgentPreview() : base(true) { }
        }
        private sealed class ManufacturerPreview : Manufacturer
        {
            public ManufacturerPreview() : base(true) { }
        }
        private sealed class PharmacyCompanyPreview : PharmacyCompanyForm
        {
            internal PharmacyCompanyPreview() : base(true) { }
        }
        /// <summary>
        /// Inventory data screen filled in code with one filter, one outlined footer action with an
        /// empty handler, and two summary metrics, so the shared layout has content to arrange.
        /// </summary>
        private sealed class InventoryDataPreview : InventoryDataForm
        {
            public InventoryDataPreview() : base("معاينة بيانات المخزون", true)
            {
                AddFilter("بحث", new TextBox { Name = "inventoryPreviewField" }, 180, 64);
                AddOutlinedFooterAction(AddOutlinedActionFooter("inventoryPreviewFooter"),
                    "inventoryPreviewAction", "تحديث", AppIcon.Refresh, delegate { });
                // The fixed values 12 and 2 give both summary cards some content of known length.
                SetSummary(Metric("إجمالي الأصناف", 12), Metric("تنبيه الصلاحية", 2));
            }
            protected override void OnLoad(EventArgs e) { }
        }
        /// <summary>
        /// Accounting data screen filled with two fields and a save button whose name the layout
        /// tests can search for.
        /// </summary>
        private sealed class AccountingDataPreview : AccountingDataForm
        {
            public AccountingDataPreview() : base("معاينة بيانات الحسابات")
            {
                AddField("اسم الحساب", new TextBox { Name = "accountingPreviewField" });
                AddField("المبلغ", DesktopComponents.Input("accountingPreviewAmount",
                    "المبلغ", ""));
                // The button is added straight into Editor.Controls rather than through a helper.
                var action = CreateActionButton("حفظ");
                action.Name = "accountingPreviewAction";
                Editor.Controls.Add(action);
                // BringToFront moves the button to the front of Editor's z-order, so it is laid
                // out above the fields added earlier.
                action.BringToFront();
            }
            protected override void OnLoad(EventArgs e) { }
        }
        private sealed class LegacyVoucherPreview : VoucherForm
        {
            public LegacyVoucherPreview(string voucherType) : base(voucherType, true) { }
            protected override void OnLoad(EventArgs e) { }
        }
        /// <summary>
        /// The base constructor receives "TrialBalance" and true. MinimumSize is cleared so the
        /// bench can shrink the form below the size the base sets.
        /// </summary>
        private sealed class AccountingReportsPreview : AccountingReportsForm
        {
            public AccountingReportsPreview() : base("TrialBalance", true)
            { MinimumSize = Size.Empty; }
            protected override void OnLoad(EventArgs e) { }
        }
        /// <summary>
        /// General ledger preview whose two selectors are filled by hand. Each item is added before
        /// SelectedIndex is set to 0, because setting an index on an empty ComboBox throws.
        /// </summary>
        private sealed class GeneralLedgerPreview : GeneralLedgerForm
        {
            public GeneralLedgerPreview()
            {
                // Require fetches each selector by its control name, so renaming either control
                // makes this constructor fail.
                ComboBox account = Require<ComboBox>(this, "generalLedgerAccount");
                account.Items.Add("1100 - الصندوق Cash");
                // The selectors are enabled explicitly so they are measured in their active state.
                account.SelectedIndex = 0; account.Enabled = true;
                ComboBox center = Require<ComboBox>(this, "generalLedgerCostCenter");
                center.Items.Add("الكل"); center.Items.Add("10 - الفرع الرئيسي");
                center.SelectedIndex = 0; center.Enabled = true;
            }
            protected override void OnLoad(EventArgs e) { }
        }
        /// <summary>
        /// Alert reader that records how many calls it got and the thresholds of the most recent
        /// request.
        /// </summary>
        private sealed class HomeAlertSessionFake : IInventoryAlertSessionReadService
        {
            internal int Calls; internal int Stock; internal int Days;
            /// <summary>
            /// A single shared source: every call returns the same task, and once the test sets a
            /// result, all later calls get that completed result at once.
            /// </summary>
            internal readonly TaskCompletionSource<OperationalReportResult> Reply =
                new TaskCompletionSource<OperationalReportResult>();
            /// <summary>
            /// Stock and Days hold only the latest request's values, so earlier requests are
            /// overwritten.
            /// </summary>
            public Task<OperationalReportResult> GetAlertsAsync(InventoryAlertRequest request,
                OperationActor actor, CancellationToken cancellation)
            { Calls++; Stock = request.LowStockThreshold; Days = request.ExpiringWithinDays; return Reply.Task; }
        }
        /// <summary>
        /// POS billing preview built with null medicine and search services and a fixed
        /// currency-text delegate.
        /// </summary>
        private sealed class NonActivatingBillingReadPreview : Billing
        {
            internal NonActivatingBillingReadPreview(bool english) : base(true, english,
                (IMedicineService)null, delegate() { return "ر.ي"; },
                (IMedicineSearchService)null) { }
            /// <summary>
            /// Returning true stops Show from activating the form, so the preview does not take
            /// focus from the window running the tests.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }
        }
        /// <summary>
        /// Currency reader where only the async snapshot is allowed. Each call adds a pending
        /// source and its token at matching indexes.
        /// </summary>
        private sealed class PendingPosCurrencyService : ICurrencyReadService
        {
            internal readonly List<TaskCompletionSource<CurrencyDisplaySnapshot>> Pending =
                new List<TaskCompletionSource<CurrencyDisplaySnapshot>>();
            internal readonly List<CancellationToken> Tokens = new List<CancellationToken>();
            public Task<CurrencyDisplaySnapshot> GetSystemCurrencySnapshotAsync(
                OperationActor actor, CancellationToken token)
            {
                TaskCompletionSource<CurrencyDisplaySnapshot> pending =
                    new TaskCompletionSource<CurrencyDisplaySnapshot>();
                Pending.Add(pending); Tokens.Add(token); return pending.Task;
            }
            /// <summary>
            /// Any synchronous currency read throws, with a message naming which read was used.
            /// </summary>
            public IReadOnlyList<CurrencyRecord> GetAll()
            { throw new Exception("POS synchronous currency list."); }
            public CurrencyRecord GetSystemCurrency()
            { throw new Exception("POS synchronous currency read."); }
            public string GetSystemCurrencyDisplay()
            { throw new Exception("POS synchronous currency display/fallback."); }
        }
        /// <summary>
        /// Quick search double: SearchAsync stays pending until the test completes it, and both
        /// barcode lookups throw.
        /// </summary>
        private sealed class PendingQuickSearchService : IMedicineSearchService
        {
            internal readonly List<TaskCompletionSource<IReadOnlyList<MedicineSearchItem>>> Pending =
                new List<TaskCompletionSource<IReadOnlyList<MedicineSearchItem>>>();
            internal readonly List<CancellationToken> Tokens = new List<CancellationToken>();
            public Task<IReadOnlyList<MedicineSearchItem>> SearchAsync(string query, OperationActor actor,
                CancellationToken token)
            {
                TaskCompletionSource<IReadOnlyList<MedicineSearchItem>> pending =
                    new TaskCompletionSource<IReadOnlyList<MedicineSearchItem>>();
                Pending.Add(pending); Tokens.Add(token); return pending.Task;
            }
            public MedicineMatch FindByBarcode(string barcode, OperationActor actor)
            { throw new Exception("Unexpected barcode."); }
            /// <summary>
            /// This method throws as soon as it is called rather than returning a faulted task, so
            /// the exception appears at the call site before any await.
            /// </summary>
            public Task<MedicineMatch> FindByBarcodeAsync(string barcode, OperationActor actor, CancellationToken token)
            { throw new Exception("Unexpected barcode."); }
        }
        /// <summary>
        /// Barcode lookup double whose lists Pending, Tokens, Values and Actors all grow together,
        /// one entry per call, so index i describes a single request.
        /// </summary>
        private sealed class PendingPosBarcodeService : IMedicineSearchService
        {
            internal readonly List<TaskCompletionSource<MedicineMatch>> Pending =
                new List<TaskCompletionSource<MedicineMatch>>();
            internal readonly List<CancellationToken> Tokens = new List<CancellationToken>();
            internal readonly List<string> Values = new List<string>();
            internal readonly List<OperationActor> Actors = new List<OperationActor>();
            public Task<MedicineMatch> FindByBarcodeAsync(string value, OperationActor actor, CancellationToken token)
            {
                TaskCompletionSource<MedicineMatch> pending = new TaskCompletionSource<MedicineMatch>();
                Pending.Add(pending); Tokens.Add(token); Values.Add(value);
                // The user name and role are copied into a new OperationActor when the call is
                // made, so a later change to the caller's actor object does not alter what the
                // test reads back.
                Actors.Add(new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole });
                return pending.Task;
            }
            public MedicineMatch FindByBarcode(string value, OperationActor actor)
            { throw new Exception("POS synchronous barcode read."); }
            public Task<IReadOnlyList<MedicineSearchItem>> SearchAsync(string value, OperationActor actor, CancellationToken token)
            { throw new Exception("Unexpected global search."); }
        }
        /// <summary>
        /// POS medicine double that allows only the name list and lookup by name. All other members
        /// throw, and the messages say which use is forbidden.
        /// </summary>
        private sealed class PendingPosMedicineService : IMedicineService
        {
            internal readonly List<TaskCompletionSource<IReadOnlyList<string>>> NameDirectories =
                new List<TaskCompletionSource<IReadOnlyList<string>>>();
            internal readonly List<CancellationToken> NameTokens = new List<CancellationToken>();
            internal readonly List<TaskCompletionSource<MedicineRecord>> Lookups =
                new List<TaskCompletionSource<MedicineRecord>>();
            internal readonly List<CancellationToken> LookupTokens = new List<CancellationToken>();
            /// <summary>
            /// The full directory read is rejected so that a test fails if the POS selector loads
            /// whole medicine records.
            /// </summary>
            public Task<IReadOnlyList<MedicineRecord>> GetAllAsync(OperationActor actor, CancellationToken token)
            { throw new Exception("POS must read only medicine names for its selector."); }
            /// <summary>
            /// Unlike the other pending methods here, this one awaits its source. The task it
            /// returns is a separate async-method task, but it finishes with the same result or
            /// exception.
            /// </summary>
            public async Task<IReadOnlyList<string>> GetNamesAsync(OperationActor actor, CancellationToken token)
            {
                TaskCompletionSource<IReadOnlyList<string>> pending =
                    new TaskCompletionSource<IReadOnlyList<string>>();
                NameDirectories.Add(pending); NameTokens.Add(token); return await pending.Task;
            }
            /// <summary>
            /// Lookups and LookupTokens line up by index, one entry per name lookup.
            /// </summary>
            public Task<MedicineRecord> FindByNameAsync(string name, OperationActor actor,
                CancellationToken token)
            {
                TaskCompletionSource<MedicineRecord> pending =
                    new TaskCompletionSource<MedicineRecord>();
                Lookups.Add(pending); LookupTokens.Add(token); return pending.Task;
            }
            public IReadOnlyList<MedicineRecord> GetAll(OperationActor actor)
            { throw new Exception("POS synchronous directory read."); }
            public IReadOnlyList<string> GetCompanyNames(OperationActor actor)
            { throw new Exception("Unexpected company read."); }
            public Task<IReadOnlyList<string>> GetCompanyNamesAsync(OperationActor actor, CancellationToken token)
            { throw new Exception("Unexpected company read."); }
            public string GenerateAvailableBarcode(string name, OperationActor actor)
            { throw new Exception("Unexpected barcode generation."); }
            public Task<string> GenerateAvailableBarcodeAsync(string name, OperationActor actor, CancellationToken token)
            { throw new Exception("Unexpected barcode generation."); }
            public MedicineRecord Create(MedicineRecord row, OperationActor actor)
            { throw new Exception("Unexpected medicine write."); }
            public Task<MedicineRecord> CreateAsync(MedicineRecord row, OperationActor actor)
            { throw new Exception("Unexpected medicine write."); }
            public bool Update(MedicineRecord row, OperationActor actor)
            { throw new Exception("Unexpected medicine write."); }
            public Task<bool> UpdateAsync(MedicineRecord row, OperationActor actor)
            { throw new Exception("Unexpected medicine write."); }
            public bool Delete(string name, OperationActor actor)
            { throw new Exception("Unexpected medicine write."); }
            public Task<bool> DeleteAsync(string name, OperationActor actor)
            { throw new Exception("Unexpected medicine write."); }
        }
        /// <summary>
        /// Medicine directory double: reads stay pending until the test completes them, and writes
        /// only count.
        /// </summary>
        private sealed class PendingMedicineService : IMedicineService
        {
            internal int Creates, Updates, Deletes;
            internal readonly List<CancellationToken> Tokens = new List<CancellationToken>();
            internal readonly List<CancellationToken> CompanyTokens = new List<CancellationToken>();
            internal readonly List<TaskCompletionSource<IReadOnlyList<MedicineRecord>>> Medicines =
                new List<TaskCompletionSource<IReadOnlyList<MedicineRecord>>>();
            internal readonly List<TaskCompletionSource<IReadOnlyList<string>>> Companies =
                new List<TaskCompletionSource<IReadOnlyList<string>>>();
            internal CancellationToken BarcodeToken;
            internal TaskCompletionSource<string> PendingBarcode;
            internal TaskCompletionSource<MedicineRecord> NextCreate;
            /// <summary>
            /// The synchronous reads throw, so a medicine form that does not use the async paths
            /// fails the test.
            /// </summary>
            public IReadOnlyList<MedicineRecord> GetAll(OperationActor actor)
            { throw new Exception("Medicine form uses synchronous directory read."); }
            public IReadOnlyList<string> GetCompanyNames(OperationActor actor)
            { throw new Exception("Medicine form uses synchronous company read."); }
            public Task<IReadOnlyList<MedicineRecord>> GetAllAsync(OperationActor actor, CancellationToken token)
            {
                TaskCompletionSource<IReadOnlyList<MedicineRecord>> pending =
                    new TaskCompletionSource<IReadOnlyList<MedicineRecord>>();
                Medicines.Add(pending); Tokens.Add(token); return pending.Task;
            }
            /// <summary>
            /// Names are built on top of GetAllAsync, so a names request also adds an entry to
            /// Medicines and Tokens. Completing that entry with records named A and B yields the
            /// list [A, B].
            /// </summary>
            public async Task<IReadOnlyList<string>> GetNamesAsync(OperationActor actor, CancellationToken token)
            {
                IReadOnlyList<MedicineRecord> rows = await GetAllAsync(actor, token);
                // A null directory result passes through as null names instead of throwing.
                if (rows == null) return null;
                List<string> names = new List<string>(rows.Count);
                foreach (MedicineRecord row in rows) names.Add(row.MedName);
                return names.AsReadOnly();
            }
            public Task<MedicineRecord> FindByNameAsync(string name, OperationActor actor,
                CancellationToken token)
            { throw new Exception("Unexpected selected lookup in medicine directory test."); }
            public Task<IReadOnlyList<string>> GetCompanyNamesAsync(OperationActor actor, CancellationToken token)
            {
                TaskCompletionSource<IReadOnlyList<string>> pending =
                    new TaskCompletionSource<IReadOnlyList<string>>();
                Companies.Add(pending); CompanyTokens.Add(token); return pending.Task;
            }
            /// <summary>
            /// Each call replaces PendingBarcode and BarcodeToken, so only the latest barcode
            /// request can be completed from the test.
            /// </summary>
            public Task<string> GenerateAvailableBarcodeAsync(string excluded, OperationActor actor,
                CancellationToken token)
            { BarcodeToken = token; PendingBarcode = new TaskCompletionSource<string>(); return PendingBarcode.Task; }
            public string GenerateAvailableBarcode(string excluded, OperationActor actor)
            { throw new Exception("Unexpected barcode request in directory test."); }
            /// <summary>
            /// The counter is increased before the result is chosen, so a create still pending
            /// through NextCreate is already counted.
            /// </summary>
            public Task<MedicineRecord> CreateAsync(MedicineRecord row, OperationActor actor)
            {
                Creates++;
                // Without NextCreate the row passed in is returned as if it had been saved.
                if (NextCreate != null) return NextCreate.Task;
                return Task.FromResult(row);
            }
            /// <summary>
            /// The async update and delete call the synchronous versions, so Updates and Deletes
            /// count calls made through either form.
            /// </summary>
            public Task<bool> UpdateAsync(MedicineRecord row, OperationActor actor)
            { return Task.FromResult(Update(row, actor)); }
            public Task<bool> DeleteAsync(string name, OperationActor actor)
            { return Task.FromResult(Delete(name, actor)); }
            public MedicineRecord Create(MedicineRecord value, OperationActor actor)
            { throw new Exception("Medicine screen uses synchronous save."); }
            public bool Update(MedicineRecord value, OperationActor actor)
            { Updates++; return true; }
            public bool Delete(string value, OperationActor actor)
            { Deletes++; return true; }
        }
        /// <summary>
        /// Manufacturer double whose list read stays pending, with Tokens and Pending at matching
        /// indexes.
        /// </summary>
        private sealed class PendingManufacturerService : IManufacturerService
        {
            internal readonly List<CancellationToken> Tokens = new List<CancellationToken>();
            internal readonly List<TaskCompletionSource<IReadOnlyList<ManufacturerRecord>>> Pending =
                new List<TaskCompletionSource<IReadOnlyList<ManufacturerRecord>>>();
            internal int Creates, Updates, Deletes;
            public Task<IReadOnlyList<ManufacturerRecord>> GetAllAsync(OperationActor actor, CancellationToken token)
            {
                TaskCompletionSource<IReadOnlyList<ManufacturerRecord>> pending =
                    new TaskCompletionSource<IReadOnlyList<ManufacturerRecord>>();
                Pending.Add(pending); Tokens.Add(token); return pending.Task;
            }
            /// <summary>
            /// Writes only increase their counters and report success, so no list changes unless
            /// the test completes a new read.
            /// </summary>
            public void Create(ManufacturerRecord value, OperationActor actor) { Creates++; }
            public bool Update(ManufacturerRecord value, OperationActor actor) { Updates++; return true; }
            public bool Delete(string value, OperationActor actor) { Deletes++; return true; }
        }
        private sealed partial class PendingCustomerService : CustomerRecoveryService
        {
            /// <summary>
            /// Overrides the customer list read so that each call adds a pending source to Pending
            /// and its token to Tokens, and the test completes each read by index.
            /// </summary>
            public override Task<IReadOnlyList<SalesCustomer>> GetAllAsync(OperationActor actor,
                CancellationToken token)
            {
                TaskCompletionSource<IReadOnlyList<SalesCustomer>> pending =
                    new TaskCompletionSource<IReadOnlyList<SalesCustomer>>();
                Pending.Add(pending);
                Tokens.Add(token);
                return pending.Task;
            }
        }
    }
}
