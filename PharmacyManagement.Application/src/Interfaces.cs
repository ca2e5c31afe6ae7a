/*
 * Declares the contracts between callers and data access for a pharmacy application, mostly as
 * pairs: a repository interface that takes requests directly, and a service interface over it that
 * often adds an OperationActor parameter. Posting of vouchers, journals and inventory, invoice
 * issue and cancellation, and reads for histories, reports, catalogs and dashboards all exchange
 * types from PharmacyManagement.Domain. A few repositories instead receive an Action callback,
 * demandAccess or authorizeCommit, so the caller can run a check inside the repository call.
 * Synchronous and asynchronous members often sit side by side, and an implementer must supply
 * every overload an interface lists.
 */
using System;
using System.Collections.Generic;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application;

/// <summary>
/// Because it inherits IVoucherPostRepository, an implementer must supply both Post overloads, and
/// a caller holding this type can call either one.
/// </summary>
public interface IIdempotentVoucherPostRepository : IVoucherPostRepository
{
    /// <summary>
    /// The extra leading Guid requestId is the only difference from the inherited overload's date,
    /// voucher and actor.
    /// </summary>
    VoucherPostResult Post(Guid requestId, DateTime date, PreparedVoucher voucher, OperationActor actor);
}

public interface IVoucherPostRepository
{
    /// <summary>
    /// IVoucherPostService.Post takes a VoucherPostRequest instead, so a service that calls this
    /// method has to derive the date and the PreparedVoucher from that request.
    /// </summary>
    VoucherPostResult Post(DateTime date, PreparedVoucher voucher, OperationActor actor);
}

public interface IJournalHistoryReadRepository
{
    /// <summary>
    /// Only the async form can be cancelled, through its token. Neither repository method receives
    /// an actor.
    /// </summary>
    IReadOnlyList<JournalHistoryRow> Load(JournalHistoryReadRequest request);
    System.Threading.Tasks.Task<IReadOnlyList<JournalHistoryRow>> LoadAsync(JournalHistoryReadRequest request, System.Threading.CancellationToken cancellationToken);
}

public interface IJournalHistoryReadService
{
    /// <summary>
    /// The repository's Load has no OperationActor, so any use of the actor has to happen in the
    /// service layer before it delegates.
    /// </summary>
    IReadOnlyList<JournalHistoryRow> Load(JournalHistoryReadRequest request, OperationActor actor);
    /// <summary>
    /// This overload has no CancellationToken, so a call through it cannot be cancelled.
    /// Implementers must still supply it alongside the overload below.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<JournalHistoryRow>> LoadAsync(JournalHistoryReadRequest request, OperationActor actor);
    System.Threading.Tasks.Task<IReadOnlyList<JournalHistoryRow>> LoadAsync(JournalHistoryReadRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
}

public interface IInventoryStockReadService
{
    /// <summary>
    /// Async only, returning OperationalReportResult, the shared result type that many report
    /// interfaces in this file use.
    /// </summary>
    System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(InventoryStockReadRequest request, OperationActor actor, System.Threading.CancellationToken cancellation);
}

public interface IInventoryIntegritySessionReadService
{
    /// <summary>
    /// Takes no request object, only the actor and the cancellation token.
    /// </summary>
    System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(OperationActor actor, System.Threading.CancellationToken cancellation);
}

public interface IInventoryAlertSessionReadService
{
    /// <summary>
    /// Uses the same InventoryAlertRequest that IInventoryAlertRepository.Load takes.
    /// IInventoryAlertReadService.GetAlerts takes the thresholds as separate values instead.
    /// </summary>
    System.Threading.Tasks.Task<OperationalReportResult> GetAlertsAsync(InventoryAlertRequest request, OperationActor actor, System.Threading.CancellationToken cancellation);
}

/// <summary>
/// Mirrors ISalesHistoryRepository member for member. Neither interface has an actor or a token, so
/// calls can pass straight through.
/// </summary>
public interface ISalesHistoryService
{
    SalesHistoryPage Load(bool showLegacyInvoices);
    /// <summary>
    /// Lines come from three different keys: a customer id string, a legacy invoice reference
    /// string, and a Guid for commercial invoices.
    /// </summary>
    IReadOnlyList<SalesHistoryLine> LoadCustomerLines(string customerId);
    IReadOnlyList<SalesHistoryLine> LoadLegacyInvoiceLines(string invoiceReference);
    IReadOnlyList<SalesHistoryLine> LoadCommercialInvoiceLines(Guid invoiceId);
}

public interface ISalesHistoryRepository
{
    SalesHistoryPage Load(bool showLegacyInvoices);
    IReadOnlyList<SalesHistoryLine> LoadCustomerLines(string customerId);
    IReadOnlyList<SalesHistoryLine> LoadLegacyInvoiceLines(string invoiceReference);
    IReadOnlyList<SalesHistoryLine> LoadCommercialInvoiceLines(Guid invoiceId);
}

public interface IVoucherHistoryReadService
{
    /// <summary>
    /// Same layering as the journal history service: the repository below takes the request alone,
    /// and the service adds the actor.
    /// </summary>
    IReadOnlyList<VoucherDocumentSnapshot> Load(VoucherHistoryReadRequest request, OperationActor actor);
    System.Threading.Tasks.Task<IReadOnlyList<VoucherDocumentSnapshot>> LoadAsync(VoucherHistoryReadRequest request, OperationActor actor);
    /// <summary>
    /// Only this overload accepts a CancellationToken. The one above cannot be cancelled by its
    /// caller.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<VoucherDocumentSnapshot>> LoadAsync(VoucherHistoryReadRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
}

public interface IVoucherHistoryReadRepository
{
    IReadOnlyList<VoucherDocumentSnapshot> Load(VoucherHistoryReadRequest request);
    System.Threading.Tasks.Task<IReadOnlyList<VoucherDocumentSnapshot>> LoadAsync(VoucherHistoryReadRequest request, System.Threading.CancellationToken cancellationToken);
}

public interface IVoucherDocumentReadService
{
    /// <summary>
    /// The service is async only, while IVoucherDocumentReadRepository also has a synchronous Load,
    /// so a service built on it may use either.
    /// </summary>
    System.Threading.Tasks.Task<VoucherDocumentSnapshot> LoadAsync(VoucherDocumentReadRequest request, OperationActor actor);
    System.Threading.Tasks.Task<VoucherDocumentSnapshot> LoadAsync(VoucherDocumentReadRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
}

public interface IVoucherDocumentReadRepository
{
    VoucherDocumentSnapshot Load(VoucherDocumentReadRequest request);
    System.Threading.Tasks.Task<VoucherDocumentSnapshot> LoadAsync(VoucherDocumentReadRequest request, System.Threading.CancellationToken cancellationToken);
}

public interface IJournalDocumentReadService
{
    System.Threading.Tasks.Task<JournalDocumentSnapshot> LoadAsync(JournalDocumentReadRequest request, OperationActor actor);
    System.Threading.Tasks.Task<JournalDocumentSnapshot> LoadAsync(JournalDocumentReadRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
}

public interface IJournalDocumentReadRepository
{
    /// <summary>
    /// The repository again offers both forms, and only the async one takes a token.
    /// </summary>
    JournalDocumentSnapshot Load(JournalDocumentReadRequest request);
    System.Threading.Tasks.Task<JournalDocumentSnapshot> LoadAsync(JournalDocumentReadRequest request, System.Threading.CancellationToken cancellationToken);
}

public interface IJournalEditorLookupReadService
{
    /// <summary>
    /// Takes no request: the lookup snapshot depends only on what stands behind the implementation
    /// and on the actor.
    /// </summary>
    System.Threading.Tasks.Task<JournalEditorLookupSnapshot> LoadAsync(OperationActor actor, System.Threading.CancellationToken cancellationToken);
}

public interface IJournalEditorLookupReadRepository
{
    System.Threading.Tasks.Task<JournalEditorLookupSnapshot> LoadAsync(System.Threading.CancellationToken cancellationToken);
}

public interface IJournalPostService
{
    /// <summary>
    /// Service and repository Post have identical signatures. The actor reaches the repository
    /// itself for this write.
    /// </summary>
    JournalPostResult Post(JournalPostRequest request, OperationActor actor);
}

public interface IJournalPostRepository
{
    JournalPostResult Post(JournalPostRequest request, OperationActor actor);
}

public interface IJournalSubmissionStatusRepository
{
    /// <summary>
    /// This status lookup takes the actor at repository level, unlike the history and document read
    /// repositories above.
    /// </summary>
    System.Threading.Tasks.Task<JournalSubmissionStatus> FindAsync(JournalSubmissionStatusRequest request, OperationActor actor, System.Threading.CancellationToken token);
}

public interface IPurchaseInvoiceOperation
{
    /// <summary>
    /// Purchase and sales issue operations take one request object and no OperationActor parameter.
    /// Cancellation returns an Outcome type rather than a Result type.
    /// </summary>
    PurchaseInvoiceResult Issue(PurchaseInvoiceRequest request);
}

public interface IPurchaseInvoiceCancellationOperation
{
    PurchaseInvoiceCancellationOutcome Cancel(PurchaseInvoiceCancellationRequest request);
}

public interface ISalesInvoiceOperation
{
    SalesInvoiceIssueResult Issue(SalesInvoiceIssueRequest request);
}

public interface ISalesInvoiceCancellationOperation
{
    SalesInvoiceCancellationOutcome Cancel(SalesInvoiceCancellationRequest request);
}

public interface IVoucherPostService
{
    /// <summary>
    /// Takes a request object, where the repositories' Post takes a date and a PreparedVoucher
    /// separately.
    /// </summary>
    VoucherPostResult Post(VoucherPostRequest request, OperationActor actor);
}

public interface IManufacturerRepository
{
    IReadOnlyList<ManufacturerRecord> GetAll();
    /// <summary>
    /// Reads exist in sync and async forms, while the writes below are synchronous only and take
    /// the actor.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<ManufacturerRecord>> GetAllAsync(System.Threading.CancellationToken cancellationToken);
    void Create(ManufacturerRecord manufacturer, OperationActor actor);
    /// <summary>
    /// Update and Delete return a bool and Create returns nothing, so only the first two give the
    /// caller a success value. Delete is keyed by a companyId string.
    /// </summary>
    bool Update(ManufacturerRecord manufacturer, OperationActor actor);
    bool Delete(string companyId, OperationActor actor);
}

public interface ISalesCustomerRepository
{
    IReadOnlyList<SalesCustomer> GetAll();
    System.Threading.Tasks.Task<IReadOnlyList<SalesCustomer>> GetAllAsync(System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// Plain name and phone lists, alongside FindByName and FindByPhone below, which take the same
    /// kinds of string.
    /// </summary>
    IReadOnlyList<string> GetCustomerNames();
    IReadOnlyList<string> GetPhoneNumbers();
    SalesCustomer FindById(string customerId);
    SalesCustomer FindByName(string customerName);
    SalesCustomer FindByPhone(string phoneNumber);
    /// <summary>
    /// Create returns a string, the same type FindById accepts as customerId.
    /// </summary>
    string Create(SalesCustomer customer, OperationActor actor);
    bool Update(SalesCustomer customer, OperationActor actor);
}

public interface IEmployeeRepository
{
    IReadOnlyList<EmployeeRecord> GetAll();
    /// <summary>
    /// The repository takes EmployeeMutation while IEmployeeService takes EmployeeInput, so a
    /// service built on it has to map one to the other.
    /// </summary>
    void Create(EmployeeMutation employee, OperationActor actor);
    /// <summary>
    /// Update and Delete return a string rather than a bool, and the service versions return the
    /// same type.
    /// </summary>
    string Update(EmployeeMutation employee, OperationActor actor);
    string Delete(string employeeId, OperationActor actor);
}

public interface IEmployeePermissionRepository
{
    EmployeePermissionSnapshot GetByEmployeeId(string employeeId);
    EmployeePermissionSnapshot GetByUserName(string userName);
    /// <summary>
    /// overrides is a read-only view mapping string keys to bool values, applied for one employeeId
    /// with the actor.
    /// </summary>
    void Replace(string employeeId, IReadOnlyDictionary<string, bool> overrides, OperationActor actor);
}

public interface IManufacturerService
{
    /// <summary>
    /// The read is async only and needs the actor. The writes keep the repository's exact
    /// signatures.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<ManufacturerRecord>> GetAllAsync(OperationActor actor, System.Threading.CancellationToken cancellationToken);
    void Create(ManufacturerRecord manufacturer, OperationActor actor);
    bool Update(ManufacturerRecord manufacturer, OperationActor actor);
    bool Delete(string companyId, OperationActor actor);
}

public interface ISalesCustomerService
{
    System.Threading.Tasks.Task<IReadOnlyList<SalesCustomer>> GetAllAsync(OperationActor actor, System.Threading.CancellationToken cancellationToken);
    string Create(SalesCustomer customer, OperationActor actor);
    bool Update(SalesCustomer customer, OperationActor actor);
}

public interface IEmployeeService
{
    /// <summary>
    /// GetAll takes an actor here, which the repository's GetAll does not.
    /// </summary>
    IReadOnlyList<EmployeeRecord> GetAll(OperationActor actor);
    void Create(EmployeeInput employee, OperationActor actor);
    string Update(EmployeeInput employee, OperationActor actor);
    string Delete(string employeeId, OperationActor actor);
}

public interface IEmployeePermissionService
{
    EmployeePermissionSnapshot GetByEmployeeId(string employeeId);
    EmployeePermissionSnapshot GetByUserName(string userName);
    /// <summary>
    /// This takes IDictionary&lt;string, bool&gt;, but the repository wants
    /// IReadOnlyDictionary&lt;string, bool&gt;. IDictionary does not extend IReadOnlyDictionary, so
    /// passing it through needs a conversion unless the instance, such as a Dictionary, implements
    /// both.
    /// </summary>
    void Replace(string employeeId, IDictionary<string, bool> overrides, OperationActor actor);
}

public interface IOperationalReportRepository
{
    OperationalReportResult Load(OperationalReportRequest request);
}

/// <summary>
/// Extends the synchronous repository, so implementers supply both Load and LoadAsync. A caller
/// holding only the base type sees just Load.
/// </summary>
public interface IOperationalReportAsyncRepository : IOperationalReportRepository
{
    System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(OperationalReportRequest request, System.Threading.CancellationToken cancellationToken);
}

public interface IInventoryStockReadRepository
{
    System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(InventoryStockReadRequest request, System.Threading.CancellationToken cancellation);
}

public interface ICustomerReferenceReadService
{
    System.Threading.Tasks.Task<CustomerReferenceReadResult> ReadAsync(CustomerReferenceReadRequest request, OperationActor actor, System.Threading.CancellationToken token);
}

public interface ISalesCustomerCreditReadRepository
{
    /// <summary>
    /// The repository takes the request and token. The service below adds the actor between them.
    /// </summary>
    System.Threading.Tasks.Task<SalesCustomerCreditSnapshot> ReadAsync(SalesCustomerCreditReadRequest request, System.Threading.CancellationToken token);
}

public interface ISalesCustomerCreditReadService
{
    System.Threading.Tasks.Task<SalesCustomerCreditSnapshot> ReadAsync(SalesCustomerCreditReadRequest request, OperationActor actor, System.Threading.CancellationToken token);
}

public interface IOperationalReportReadService
{
    /// <summary>
    /// Takes the same request as IOperationalReportRepository.Load and no actor.
    /// IOperationalReportAsyncReadService adds both an actor and a token.
    /// </summary>
    OperationalReportResult Load(OperationalReportRequest request);
}

public interface IOperationalReportAsyncReadService
{
    System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(OperationalReportRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
}

/// <summary>
/// Members start at 1, so a zero value, such as that of an uninitialised field, names neither Sale
/// nor Purchase.
/// </summary>
public enum ImportedInvoiceKind
{
    Sale = 1,
    Purchase = 2
}

public interface IImportedInvoiceLookup
{
    /// <summary>
    /// kind is a plain string rather than ImportedInvoiceKind. A lookup is keyed by kind, source
    /// system and the invoice id in that system.
    /// </summary>
    ImportedInvoiceLookupResult Find(string kind, string sourceSystem, string sourceInvoiceId);
}

public interface IInvoiceImportApprovalService
{
    /// <summary>
    /// Approval works either on a candidate passed in directly or on a stored draft named by a
    /// Guid, the key type used by the draft repository's Get.
    /// </summary>
    InvoiceImportApprovalResult Approve(InvoiceImportCandidate candidate, OperationActor actor);
    InvoiceImportApprovalResult ApproveDraft(Guid draftId, OperationActor actor);
}

public interface IInvoiceImportDraftRepository
{
    /// <summary>
    /// createdBy is a string here, while IInvoiceImportDraftService.SaveBatch receives an
    /// OperationActor, so a service built on this supplies the string itself.
    /// </summary>
    IReadOnlyList<Guid> SaveBatch(IReadOnlyList<InvoiceImportCandidate> candidates, string createdBy);
    InvoiceImportDraftRecord Get(Guid draftId);
    /// <summary>
    /// Neither layer's ListRecent takes a count or a date bound.
    /// </summary>
    IReadOnlyList<InvoiceImportDraftSummary> ListRecent();
}

public interface IInvoiceImportDraftService
{
    IReadOnlyList<Guid> SaveBatch(IReadOnlyList<InvoiceImportCandidate> candidates, OperationActor actor);
    InvoiceImportDraftRecord Get(Guid draftId, OperationActor actor);
    IReadOnlyList<InvoiceImportDraftSummary> ListRecent(OperationActor actor);
}

public interface ISystemMonitorLogRepository
{
    /// <summary>
    /// take is the only input, and the repository declares no defaults for it.
    /// </summary>
    OperationalReportResult LoadAudit(int take);
    OperationalReportResult LoadInventoryMovements(int take);
}

public interface ISystemMonitorLogReadService
{
    /// <summary>
    /// Interface defaults apply by the static type at the call site. GetRecentAuditLogs() through
    /// this interface passes 100, and movements get 200. A call through an implementing class uses
    /// that class's own defaults, or needs an argument if it declares none.
    /// </summary>
    OperationalReportResult GetRecentAuditLogs(int take = 100);
    OperationalReportResult GetRecentInventoryMovements(int take = 200);
}

public interface IInventoryAlertRepository
{
    OperationalReportResult Load(InventoryAlertRequest request);
}

public interface IInventoryAlertReadService
{
    /// <summary>
    /// The thresholds arrive as separate ints plus an optional medicine list that is null by
    /// default. The repository takes one InventoryAlertRequest, so a service built on it must
    /// package these values.
    /// </summary>
    OperationalReportResult GetAlerts(
        int lowStockThreshold,
        int expiringWithinDays,
        IEnumerable<string> affectedMedicines = null);
}

public interface IInventoryIntegrityReadRepository
{
    /// <summary>
    /// Parameterless in both layers, and neither the repository nor the service takes an actor.
    /// </summary>
    OperationalReportResult Load();
}

public interface IInventoryIntegrityReadService
{
    OperationalReportResult Load();
}

public interface IInventoryOperationalReportRepository
{
    /// <summary>
    /// Turnover and movement summary each use their own request type and can be cancelled through
    /// the token.
    /// </summary>
    System.Threading.Tasks.Task<OperationalReportResult> LoadTurnoverAsync(InventoryTurnoverRequest request, System.Threading.CancellationToken cancellation);
    System.Threading.Tasks.Task<OperationalReportResult> LoadMovementSummaryAsync(InventoryMovementSummaryRequest request, System.Threading.CancellationToken cancellation);
}

public interface IInventoryInsightReadProvider
{
    System.Threading.Tasks.Task<IReadOnlyList<LowStockItem>> ListLowStockAsync(LowStockRequest request, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<IReadOnlyList<NearExpiryItem>> ListNearExpiryAsync(NearExpiryRequest request, System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// Only this read is keyed by an int branch alone. The two list methods take request objects.
    /// </summary>
    System.Threading.Tasks.Task<InventoryValueSummary> ReadValueAsync(int branch, System.Threading.CancellationToken cancellationToken);
}

public interface IInventoryInsightReadService
{
    /// <summary>
    /// Same three reads as the provider, each with an OperationActor inserted before the token.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<LowStockItem>> ListLowStockAsync(LowStockRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<IReadOnlyList<NearExpiryItem>> ListNearExpiryAsync(NearExpiryRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<InventoryValueSummary> ReadValueAsync(int branch, OperationActor actor, System.Threading.CancellationToken cancellationToken);
}

public interface IInventoryOperationalReportReadService
{
    System.Threading.Tasks.Task<OperationalReportResult> LoadTurnoverAsync(InventoryTurnoverRequest request, OperationActor actor, System.Threading.CancellationToken cancellation);
    System.Threading.Tasks.Task<OperationalReportResult> LoadMovementSummaryAsync(InventoryMovementSummaryRequest request, OperationActor actor, System.Threading.CancellationToken cancellation);
}

public interface IInventoryOperationReadRepository
{
    System.Threading.Tasks.Task<IReadOnlyList<InventoryMedicineLookupRow>> LoadMedicinesAsync(System.Threading.CancellationToken cancellation);
    /// <summary>
    /// The medicine lookup needs no request, while the snapshot needs an
    /// InventoryOperationReadRequest.
    /// </summary>
    System.Threading.Tasks.Task<InventoryOperationReadSnapshot> LoadSnapshotAsync(InventoryOperationReadRequest request, System.Threading.CancellationToken cancellation);
}

public interface IInventoryOperationReadService
{
    System.Threading.Tasks.Task<IReadOnlyList<InventoryMedicineLookupRow>> LoadMedicinesAsync(OperationActor actor, System.Threading.CancellationToken cancellation);
    System.Threading.Tasks.Task<InventoryOperationReadSnapshot> LoadSnapshotAsync(InventoryOperationReadRequest request, OperationActor actor, System.Threading.CancellationToken cancellation);
}

public interface IInventoryPostRepository
{
    /// <summary>
    /// Service and repository Post share one signature, so the actor reaches the repository for
    /// this write.
    /// </summary>
    InventoryPostResult Post(InventoryPostRequest request, OperationActor actor);
}

public interface IInventoryPostService
{
    InventoryPostResult Post(InventoryPostRequest request, OperationActor actor);
}

public interface IPurchaseWorkspaceRepository
{
    IReadOnlyList<PurchaseHistoryRecord> GetHistory();
    /// <summary>
    /// Lines are requested by purchaseId as a string.
    /// </summary>
    IReadOnlyList<PurchaseHistoryLine> GetHistoryLines(string purchaseId);
    IReadOnlyList<string> GetSupplierNames();
    /// <summary>
    /// supplierName is required here with no default.
    /// </summary>
    IReadOnlyList<string> GetMedicineNames(string supplierName);
    IReadOnlyList<PurchaseEmployeeChoice> GetEmployees();
    PurchaseMedicineSnapshot FindMedicine(string medicineName);
}

public interface IPurchaseWorkspaceService
{
    IReadOnlyList<PurchaseHistoryRecord> GetHistory();
    IReadOnlyList<PurchaseHistoryLine> GetHistoryLines(string purchaseId);
    IReadOnlyList<string> GetSupplierNames();
    /// <summary>
    /// Only this layer defaults supplierName to null. When a caller omits it, the service receives
    /// null.
    /// </summary>
    IReadOnlyList<string> GetMedicineNames(string supplierName = null);
    IReadOnlyList<PurchaseEmployeeChoice> GetEmployees();
    PurchaseMedicineSnapshot FindMedicine(string medicineName);
}

public interface IFrequentMedicineSuggestionRepository
{
    /// <summary>
    /// Returns search items for a caller-supplied list of canonical names, so the caller decides
    /// which names to ask for.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<MedicineSearchItem>> ReadNamedAsync(
        IReadOnlyList<string> canonicalNames,
        System.Threading.CancellationToken token);
}

public interface IPurchaseLookupReadRepository
{
    System.Threading.Tasks.Task<IReadOnlyList<string>> GetSuppliersAsync(System.Threading.CancellationToken token);
    System.Threading.Tasks.Task<IReadOnlyList<PurchaseEmployeeChoice>> GetEmployeesAsync(System.Threading.CancellationToken token);
}

public interface IPurchaseMedicineReadRepository
{
    /// <summary>
    /// Medicine names are narrowed by supplier. FindAsync below takes a single name.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<string>> GetNamesAsync(
        string supplier,
        System.Threading.CancellationToken token);

    System.Threading.Tasks.Task<PurchaseMedicineSnapshot> FindAsync(
        string name,
        System.Threading.CancellationToken token);
}

public interface IPurchaseInventoryModeProvider
{
    /// <summary>
    /// A synchronous provider and an async repository answer the same question. They are separate
    /// interfaces, so implementing one does not require the other.
    /// </summary>
    bool IsCommercialInventoryEnabled();
}

public interface IPurchaseInventoryModeReadRepository
{
    System.Threading.Tasks.Task<bool> IsCommercialInventoryEnabledAsync(System.Threading.CancellationToken token);
}

public interface IPurchaseDraftNumberRepository
{
    /// <summary>
    /// Async only, returning a long for the given PurchaseDraftNumberKind.
    /// </summary>
    System.Threading.Tasks.Task<long> ReserveAsync(PurchaseDraftNumberKind kind, System.Threading.CancellationToken token);
}

public interface IMedicineRepository
{
    IReadOnlyList<MedicineRecord> GetAll();
    System.Threading.Tasks.Task<IReadOnlyList<MedicineRecord>> GetAllAsync(
        System.Threading.CancellationToken cancellationToken);

    System.Threading.Tasks.Task<IReadOnlyList<string>> GetNamesAsync(
        System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<MedicineRecord> FindByNameAsync(
        string medicineName,
        System.Threading.CancellationToken cancellationToken);
    IReadOnlyList<string> GetCompanyNames();
    System.Threading.Tasks.Task<IReadOnlyList<string>> GetCompanyNamesAsync(
        System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// Besides the barcode, the check takes a medicine name to exclude.
    /// </summary>
    bool IsBarcodeAvailable(string barcode, string excludedMedicineName);
    System.Threading.Tasks.Task<bool> IsBarcodeAvailableAsync(
        string barcode,
        string excludedMedicineName,
        System.Threading.CancellationToken cancellationToken);
    void Create(MedicineRecord medicine, OperationActor actor);
    /// <summary>
    /// The async writes take no CancellationToken, so once started they cannot be cancelled through
    /// these signatures.
    /// </summary>
    System.Threading.Tasks.Task CreateAsync(MedicineRecord medicine, OperationActor actor);
    bool Update(MedicineRecord medicine, OperationActor actor);
    System.Threading.Tasks.Task<bool> UpdateAsync(MedicineRecord medicine, OperationActor actor);
    bool Delete(string medicineName, OperationActor actor);
    System.Threading.Tasks.Task<bool> DeleteAsync(string medicineName, OperationActor actor);
}

public interface IMedicineSearchRepository
{
    System.Threading.Tasks.Task<IReadOnlyList<MedicineSearchItem>> SearchAsync(
        string query,
        System.Threading.CancellationToken cancellationToken);

    MedicineMatch FindByBarcode(string barcode);

    System.Threading.Tasks.Task<MedicineMatch> FindByBarcodeAsync(
        string barcode,
        System.Threading.CancellationToken cancellationToken);
}

public interface IMedicineUnitCatalogRepository
{
    System.Threading.Tasks.Task<MedicineUnitCatalogSnapshot> GetAsync(
        string medicineName,
        System.Threading.CancellationToken cancellationToken);

    System.Threading.Tasks.Task<MedicineUnitCatalogSaveResult> SaveAsync(
        MedicineUnitCatalogWrite request,
        OperationActor actor,
        Action authorizeCommit,
        System.Threading.CancellationToken cancellationToken);
}

public interface IMedicineService
{
    IReadOnlyList<MedicineRecord> GetAll(OperationActor actor);
    System.Threading.Tasks.Task<IReadOnlyList<MedicineRecord>> GetAllAsync(
        OperationActor actor,
        System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<IReadOnlyList<string>> GetNamesAsync(
        OperationActor actor,
        System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<MedicineRecord> FindByNameAsync(
        string medicineName,
        OperationActor actor,
        System.Threading.CancellationToken cancellationToken);
    IReadOnlyList<string> GetCompanyNames(OperationActor actor);
    System.Threading.Tasks.Task<IReadOnlyList<string>> GetCompanyNamesAsync(
        OperationActor actor,
        System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// No member of IMedicineRepository generates a barcode; it only offers IsBarcodeAvailable with
    /// the same excludedMedicineName parameter. Generation therefore falls to this service's
    /// implementation.
    /// </summary>
    string GenerateAvailableBarcode(string excludedMedicineName, OperationActor actor);
    System.Threading.Tasks.Task<string> GenerateAvailableBarcodeAsync(
        string excludedMedicineName,
        OperationActor actor,
        System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// Create returns a MedicineRecord here, while the repository's Create is void, so the record
    /// handed back comes from the service layer.
    /// </summary>
    MedicineRecord Create(MedicineRecord medicine, OperationActor actor);
    System.Threading.Tasks.Task<MedicineRecord> CreateAsync(
        MedicineRecord medicine,
        OperationActor actor);
    bool Update(MedicineRecord medicine, OperationActor actor);
    System.Threading.Tasks.Task<bool> UpdateAsync(MedicineRecord medicine, OperationActor actor);
    bool Delete(string medicineName, OperationActor actor);
    System.Threading.Tasks.Task<bool> DeleteAsync(string medicineName, OperationActor actor);
}

public interface IMedicineSearchService
{
    System.Threading.Tasks.Task<IReadOnlyList<MedicineSearchItem>> SearchAsync(
        string query,
        OperationActor actor,
        System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// The synchronous barcode lookup takes no token. The async form below can be cancelled.
    /// </summary>
    MedicineMatch FindByBarcode(string barcode, OperationActor actor);
    System.Threading.Tasks.Task<MedicineMatch> FindByBarcodeAsync(
        string barcode,
        OperationActor actor,
        System.Threading.CancellationToken cancellationToken);
}

public interface IMedicineCatalogImportRepository
{
    /// <summary>
    /// Takes a batch of records and the actor, returning one MedicineCatalogImportResult for the
    /// whole list. The service has an identical signature.
    /// </summary>
    MedicineCatalogImportResult ImportNew(
        IReadOnlyList<MedicineRecord> medicines,
        OperationActor actor);
}

public interface IMedicineCatalogImportService
{
    MedicineCatalogImportResult ImportNew(
        IReadOnlyList<MedicineRecord> medicines,
        OperationActor actor);
}

public interface ILoginDirectoryRepository
{
    /// <summary>
    /// Loads login options with no actor, only a cancellation token.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<LoginUserOption>> LoadAsync(
        System.Threading.CancellationToken cancellationToken);
}

public interface ISolrorioCredentialRepository
{
    /// <summary>
    /// Takes the user name and password as plain strings and returns a SolrorioAccount.
    /// </summary>
    SolrorioAccount Authenticate(string userName, string password);
}

public interface IPasswordProtector
{
    /// <summary>
    /// Turns a password string into another string.
    /// </summary>
    string Protect(string password);
}

public interface ISolrorioAuthenticationService
{
    SolrorioLoginResult Authenticate(SolrorioLoginRequest request);
}

public interface IVoucherSubmissionStatusRepository
{
    /// <summary>
    /// Like the journal status lookup, this repository receives the actor directly.
    /// </summary>
    System.Threading.Tasks.Task<VoucherSubmissionStatus> FindAsync(
        VoucherSubmissionStatusRequest request,
        OperationActor actor,
        System.Threading.CancellationToken token);
}

public interface IDailyOperationsReadRepository
{
    /// <summary>
    /// demandAccess is an Action the caller hands to the repository so that a check can run within
    /// the repository call. Here it comes before the token, and the same holds in ReadLinesAsync.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<DailyOperationRecord>> LoadAsync(
        string kind,
        DateTime day,
        Action demandAccess,
        System.Threading.CancellationToken token);

    /// <summary>
    /// A document is addressed by a kind string plus a reference string, where LoadAsync above
    /// takes a kind and a day.
    /// </summary>
    System.Threading.Tasks.Task<DailyOperationDocument> ReadLinesAsync(
        string kind,
        string reference,
        Action demandAccess,
        System.Threading.CancellationToken token);
}

public interface IGeneralLedgerReadRepository
{
    System.Threading.Tasks.Task<GeneralLedgerReadResult> LoadAsync(
        GeneralLedgerReadRequest request,
        System.Threading.CancellationToken cancellationToken);
}

public interface IGeneralLedgerReadService
{
    /// <summary>
    /// The service adds the actor to the repository's request and token.
    /// </summary>
    System.Threading.Tasks.Task<GeneralLedgerReadResult> LoadAsync(
        GeneralLedgerReadRequest request,
        OperationActor actor,
        System.Threading.CancellationToken cancellationToken);
}

public interface IInvoiceIssuerReadRepository
{
    /// <summary>
    /// Loads the issuer profile with no request and no actor.
    /// </summary>
    System.Threading.Tasks.Task<InvoiceIssuerProfile> LoadAsync(
        System.Threading.CancellationToken cancellationToken);
}

public interface IItemCatalogReadProvider
{
    System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogBranch>> ListBranchesAsync(System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogGroup>> ListGroupsAsync(int branch, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogUnit>> ListUnitsAsync(int branch, System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// Items can be found by an ItemCatalogKey or by a branch and barcode pair.
    /// </summary>
    System.Threading.Tasks.Task<ItemCatalogItem> FindByKeyAsync(ItemCatalogKey key, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<ItemCatalogItem> FindByBarcodeAsync(int branch, string barcode, System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// SearchAsync and CountAsync share ItemCatalogSearchRequest, so a result list and its count
    /// can be requested with the same object.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogItem>> SearchAsync(ItemCatalogSearchRequest request, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<int> CountAsync(ItemCatalogSearchRequest request, System.Threading.CancellationToken cancellationToken);
}

public interface IItemCatalogReadService
{
    System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogBranch>> ListBranchesAsync(OperationActor actor, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogGroup>> ListGroupsAsync(int branch, OperationActor actor, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogUnit>> ListUnitsAsync(int branch, OperationActor actor, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<ItemCatalogItem> FindByKeyAsync(ItemCatalogKey key, OperationActor actor, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<ItemCatalogItem> FindByBarcodeAsync(int branch, string barcode, OperationActor actor, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<IReadOnlyList<ItemCatalogItem>> SearchAsync(ItemCatalogSearchRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<int> CountAsync(ItemCatalogSearchRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken);
}

public interface IInvoiceHistoryReadProvider
{
    System.Threading.Tasks.Task<IReadOnlyList<InvoiceHistoryEntry>> SearchAsync(
        InvoiceHistoryQuery query,
        System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// Lines need both a long procId and an int branch; procId alone is not enough to call it.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<InvoiceHistoryLine>> ListLinesAsync(
        long procId,
        int branch,
        System.Threading.CancellationToken cancellationToken);
}

public interface IInvoiceHistoryReadService
{
    System.Threading.Tasks.Task<IReadOnlyList<InvoiceHistoryEntry>> SearchAsync(
        InvoiceHistoryQuery query,
        OperationActor actor,
        System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<IReadOnlyList<InvoiceHistoryLine>> ListLinesAsync(
        long procId,
        int branch,
        OperationActor actor,
        System.Threading.CancellationToken cancellationToken);
}

public interface IDashboardFinancialReadRepository
{
    /// <summary>
    /// The range is given as two DateTime values, from and to, plus the demandAccess callback.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<DashboardFinancialFact>> ReadAsync(
        DateTime from,
        DateTime to,
        Action demandAccess,
        System.Threading.CancellationToken token);
}

public interface IDashboardFinancialReadService
{
    /// <summary>
    /// The service takes neither an actor nor a demandAccess callback, so a service built on the
    /// repository must supply the Action itself.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<DashboardFinancialFact>> ReadAsync(
        DateTime from,
        DateTime to,
        System.Threading.CancellationToken token);
}

public interface IDashboardReadRepository
{
    int GetCompanyCount();
    int GetEmployeeCount();
    /// <summary>
    /// The sales total, customer summaries and sales trend each take a cashierName string, the kind
    /// of value GetCashierNames returns.
    /// </summary>
    decimal GetSalesTotal(string cashierName);
    IReadOnlyList<string> GetCashierNames();
    IReadOnlyList<DashboardCustomerSummary> GetCustomerSummaries(string cashierName);
    IReadOnlyList<DashboardSalesTrendPoint> GetRecentSalesTrend(string cashierName);
}

public interface IDashboardReadService
{
    /// <summary>
    /// Mirrors IDashboardReadRepository member for member, with every call synchronous and no actor
    /// or token.
    /// </summary>
    int GetCompanyCount();
    int GetEmployeeCount();
    decimal GetSalesTotal(string cashierName);
    IReadOnlyList<string> GetCashierNames();
    IReadOnlyList<DashboardCustomerSummary> GetCustomerSummaries(string cashierName);
    IReadOnlyList<DashboardSalesTrendPoint> GetRecentSalesTrend(string cashierName);
}
