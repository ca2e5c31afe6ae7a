/*
 * Validates and normalizes a general ledger query, holds the returned rows with their derived
 * totals, and guards the read with a permission check. The service copies the actor, authorizes,
 * reads from the repository, and then authorizes the same copy again. It rejects a null result.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading; using System.Threading.Tasks;
namespace PharmacyManagement.Application
{
 /// <summary>
 /// This is midnight of the day after ToDate. For example, ToDate 31 March gives 1 April 00:00, so
 /// a "less than" comparison still includes all of the last day.
 /// </summary>
 public sealed class GeneralLedgerReadRequest { public string AccountCode { get; } public DateTime FromDate { get; } public DateTime ToDate { get; } public DateTime ExclusiveEnd => ToDate.AddDays(1); public string SourceType { get; } public bool IncludePreviousBalance { get; } public bool IncludeOpeningEntries { get; } public int? CostCenterId { get; }
  /// <summary>
  /// The trimmed account code must be 1 to 20 characters. FromDate must be on or after 1753-01-01
  /// and not after ToDate. ToDate cannot fall on the maximum date, so ExclusiveEnd's AddDays(1)
  /// cannot overflow. Both dates lose their time part. A blank source type becomes null; otherwise
  /// it must match one of the nine names exactly, including case. A cost center of 0 is accepted
  /// and a negative one is not.
  /// </summary>
  public GeneralLedgerReadRequest(string accountCode,DateTime fromDate,DateTime toDate,string sourceType,bool includePreviousBalance,bool includeOpeningEntries,int? costCenterId){ if (string.IsNullOrWhiteSpace(accountCode)||accountCode.Trim().Length>20) throw new ArgumentException("رقم الحساب غير صالح.","accountCode"); if(fromDate.Date<new DateTime(1753,1,1)||fromDate.Date>toDate.Date||toDate.Date==DateTime.MaxValue.Date) throw new ArgumentException("فترة كشف الحساب غير صالحة."); string normalizedSource=string.IsNullOrWhiteSpace(sourceType)?null:sourceType.Trim(); if(normalizedSource!=null&&!new[]{"Manual","Voucher","SalesInvoice","PurchaseInvoice","OpeningEntry","SalesInvoiceCancellation","CommercialSalesReturn","PurchaseInvoiceCancellation","QuarantineDisposition"}.Contains(normalizedSource)) throw new ArgumentException("نوع مصدر القيد غير صالح.","sourceType"); if(costCenterId.HasValue&&costCenterId.Value<0) throw new ArgumentException("مركز التكلفة غير صالح.","costCenterId"); AccountCode=accountCode.Trim();FromDate=fromDate.Date;ToDate=toDate.Date;SourceType=normalizedSource;IncludePreviousBalance=includePreviousBalance;IncludeOpeningEntries=includeOpeningEntries;CostCenterId=costCenterId; }
 }
 public sealed class GeneralLedgerReadRow { public DateTime Date { get; } public int DocumentId { get; } public string SourceType { get; } public string SourceId { get; } public string CostCenterName { get; } public string Description { get; } public decimal? Debit { get; } public decimal? Credit { get; } public decimal Balance { get; } public GeneralLedgerReadRow(DateTime date,int documentId,string sourceType,string sourceId,string costCenterName,string description,decimal? debit,decimal? credit,decimal balance){Date=date;DocumentId=documentId;SourceType=sourceType;SourceId=sourceId;CostCenterName=costCenterName;Description=description;Debit=debit;Credit=credit;Balance=balance;} }
 public sealed class GeneralLedgerReadResult { public IReadOnlyList<GeneralLedgerReadRow> Rows { get; } public decimal PreviousBalance { get; } public decimal PeriodDebit { get; } public decimal PeriodCredit { get; } public decimal EndingBalance { get; }
  /// <summary>
  /// A null debit or credit adds 0. The ending balance is the last row's Balance, or the previous
  /// balance when there are no rows. For example, with previous 100 and row balances 150 and 120,
  /// the ending balance is 120. The row balances are not recomputed or checked.
  /// </summary>
  public GeneralLedgerReadResult(IEnumerable<GeneralLedgerReadRow> rows,decimal previousBalance){var list=(rows??throw new ArgumentNullException("rows")).ToList(); if(list.Any(row=>row==null)) throw new ArgumentException("صف كشف الحساب غير صالح.","rows");Rows=list.AsReadOnly();PreviousBalance=previousBalance;PeriodDebit=list.Sum(row=>row.Debit.GetValueOrDefault());PeriodCredit=list.Sum(row=>row.Credit.GetValueOrDefault());EndingBalance=list.Count==0?previousBalance:list[list.Count-1].Balance;}
 }
 /// <summary>
 /// Without a predicate, every read is refused.
 /// </summary>
 public sealed class GeneralLedgerReadService : IGeneralLedgerReadService { private readonly IGeneralLedgerReadRepository repository;private readonly Func<OperationActor,bool> canRead; public GeneralLedgerReadService(IGeneralLedgerReadRepository repository,Func<OperationActor,bool> canRead=null){this.repository=repository??throw new ArgumentNullException("repository");this.canRead=canRead??(_=>false);}
  /// <summary>
  /// A blank name or role fails before canRead is called.
  /// </summary>
  private void Authorize(OperationActor actor){if(String.IsNullOrWhiteSpace(actor.UserName)||String.IsNullOrWhiteSpace(actor.UserRole)||!canRead(actor))throw new UnauthorizedAccessException("لا تملك صلاحية قراءة الأستاذ العام.");}
  /// <summary>
  /// Authorization runs before the first cancellation check and again after the read. A null
  /// repository result throws.
  /// </summary>
  public async Task<GeneralLedgerReadResult> LoadAsync(GeneralLedgerReadRequest request,OperationActor actor,CancellationToken cancellationToken){ if(request==null)throw new ArgumentNullException("request"); var captured=new OperationActor{UserName=actor?.UserName,UserRole=actor?.UserRole};Authorize(captured);cancellationToken.ThrowIfCancellationRequested();var result=await repository.LoadAsync(request,cancellationToken).ConfigureAwait(false);cancellationToken.ThrowIfCancellationRequested();Authorize(captured);if(result==null)throw new InvalidOperationException("لم يعد مصدر الأستاذ العام نتيجة.");return result;}
 }
}
