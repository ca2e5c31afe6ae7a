/*
 * Validates the requests for commercial return history and for single return documents, and builds
 * immutable document snapshots. The service copies the caller's name and role once, then
 * authorizes that copy both before and after the awaited repository read. A result is only
 * returned if the permission predicate still accepts the same actor once the read finishes. A
 * loaded document must also match both identifiers from the request.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading; using System.Threading.Tasks;
namespace PharmacyManagement.Application
{
 /// <summary>
 /// Only the empty Guid is rejected. The request does not check that the invoice exists.
 /// </summary>
 public sealed class CommercialReturnHistoryReadRequest{public Guid OriginalInvoiceId{get;private set;}public CommercialReturnHistoryReadRequest(Guid invoiceId){if(invoiceId==Guid.Empty)throw new ArgumentException("Original invoice is required.","invoiceId");OriginalInvoiceId=invoiceId;}}
 /// <summary>
 /// If either identifier is empty, the request is rejected with one shared message.
 /// </summary>
 public sealed class CommercialReturnDocumentReadRequest{public Guid OriginalInvoiceId{get;private set;}public Guid ReturnId{get;private set;}public CommercialReturnDocumentReadRequest(Guid invoiceId,Guid returnId){if(invoiceId==Guid.Empty||returnId==Guid.Empty)throw new ArgumentException("Original invoice and return are required.");OriginalInvoiceId=invoiceId;ReturnId=returnId;}}
 public sealed class CommercialReturnDocumentLine{public string MedicineName{get;private set;}public decimal Quantity{get;private set;}public decimal GrossTotal{get;private set;}public decimal DiscountTotal{get;private set;}public decimal TaxRate{get;private set;}public decimal TaxTotal{get;private set;}public decimal NetTotal{get;private set;}public string UnitName{get;private set;}public decimal UnitPrice{get;private set;}public int PriceBaseQuantity{get;private set;}
  /// <summary>
  /// Supplies an empty unit name, a unit price of 0 and a price base quantity of 1. These defaults
  /// pass the checks in the full constructor.
  /// </summary>
  public CommercialReturnDocumentLine(string medicine,decimal quantity,decimal gross,decimal discount,decimal taxRate,decimal tax,decimal net):this(medicine,quantity,gross,discount,taxRate,tax,net,string.Empty,0m,1){}
  /// <summary>
  /// Only the unit price (not negative) and the price base quantity (positive) are checked, and
  /// both failures name "unitPrice". The other amounts are stored exactly as given, and a null unit
  /// name becomes empty.
  /// </summary>
  public CommercialReturnDocumentLine(string medicine,decimal quantity,decimal gross,decimal discount,decimal taxRate,decimal tax,decimal net,string unitName,decimal unitPrice,int priceBaseQuantity){if(unitPrice<0m||priceBaseQuantity<=0)throw new ArgumentOutOfRangeException("unitPrice","Invalid saved return price basis.");MedicineName=medicine;Quantity=quantity;GrossTotal=gross;DiscountTotal=discount;TaxRate=taxRate;TaxTotal=tax;NetTotal=net;UnitName=unitName??string.Empty;UnitPrice=unitPrice;PriceBaseQuantity=priceBaseQuantity;}}
 public sealed class CommercialReturnDocumentSnapshot{public Guid ReturnId{get;private set;}public Guid OriginalInvoiceId{get;private set;}public long ReturnInvoiceNumber{get;private set;}public long OriginalInvoiceNumber{get;private set;}public DateTime IssuedAtUtc{get;private set;}public string RefundMethod{get;private set;}public string ReturnReason{get;private set;}public string IssuedBy{get;private set;}public string CurrencyCode{get;private set;}public IReadOnlyList<CommercialReturnDocumentLine> Lines{get;private set;}
  /// <summary>
  /// The lines are copied to an array, so later changes to the caller's sequence do not reach
  /// Lines. An empty set of lines, or any null line, throws. The refund method, reason, user and
  /// currency are not checked and may be null.
  /// </summary>
  public CommercialReturnDocumentSnapshot(Guid returnId,Guid originalInvoiceId,long number,long originalNumber,DateTime issuedAtUtc,string refund,string reason,string user,string currency,IEnumerable<CommercialReturnDocumentLine> lines){if(returnId==Guid.Empty||originalInvoiceId==Guid.Empty||number<=0||originalNumber<=0)throw new ArgumentException("Issued document identity is required.");var copy=(lines??throw new ArgumentNullException("lines")).ToArray();if(copy.Length==0||copy.Any(line=>line==null))throw new ArgumentException("Issued document lines are required.");ReturnId=returnId;OriginalInvoiceId=originalInvoiceId;ReturnInvoiceNumber=number;OriginalInvoiceNumber=originalNumber;IssuedAtUtc=issuedAtUtc;RefundMethod=refund;ReturnReason=reason;IssuedBy=user;CurrencyCode=currency;Lines=Array.AsReadOnly(copy);}}
 public sealed class CommercialReturnReadService:ICommercialReturnReadService{private readonly ICommercialReturnReadRepository repository;private readonly Func<OperationActor,bool> allowed;public CommercialReturnReadService(ICommercialReturnReadRepository repository,Func<OperationActor,bool> allowed){this.repository=repository??throw new ArgumentNullException("repository");this.allowed=allowed??throw new ArgumentNullException("allowed");}
  /// <summary>
  /// Keeps only the name and role as they are at call time. A null actor gives both values as null,
  /// which Authorize rejects.
  /// </summary>
  private OperationActor Capture(OperationActor actor)=>new OperationActor{UserName=actor?.UserName,UserRole=actor?.UserRole};
  /// <summary>
  /// A blank name or role fails before the predicate is called.
  /// </summary>
  private void Authorize(OperationActor actor){if(string.IsNullOrWhiteSpace(actor.UserName)||string.IsNullOrWhiteSpace(actor.UserRole)||!allowed(actor))throw new UnauthorizedAccessException("تغيرت جلسة المستخدم؛ أعد تحميل التقرير.");}
  /// <summary>
  /// The order is: cancellation check, authorize, read, cancellation check, authorize again. A null
  /// history result is passed through unchanged.
  /// </summary>
  public async Task<OperationalReportResult> LoadHistoryAsync(CommercialReturnHistoryReadRequest request,OperationActor actor,CancellationToken cancellationToken){if(request==null)throw new ArgumentNullException("request");cancellationToken.ThrowIfCancellationRequested();var captured=Capture(actor);Authorize(captured);var result=await repository.LoadHistoryAsync(request,cancellationToken).ConfigureAwait(false);cancellationToken.ThrowIfCancellationRequested();Authorize(captured);return result;}
  /// <summary>
  /// A null document, or one whose return or invoice identifier differs from the request, throws
  /// instead of being returned.
  /// </summary>
  public async Task<CommercialReturnDocumentSnapshot> LoadDocumentAsync(CommercialReturnDocumentReadRequest request,OperationActor actor,CancellationToken cancellationToken){if(request==null)throw new ArgumentNullException("request");cancellationToken.ThrowIfCancellationRequested();var captured=Capture(actor);Authorize(captured);var result=await repository.LoadDocumentAsync(request,cancellationToken).ConfigureAwait(false);cancellationToken.ThrowIfCancellationRequested();Authorize(captured);if(result==null||result.ReturnId!=request.ReturnId||result.OriginalInvoiceId!=request.OriginalInvoiceId)throw new InvalidOperationException("إشعار المرتجع غير موجود أو لا يطابق الفاتورة الأصلية.");return result;}}
}
