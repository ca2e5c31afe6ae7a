/*
 * Validates, authorizes and posts vouchers, with an optional request id that selects an idempotent
 * repository. PrepareRequest checks the date, calls VoucherPreparation.Prepare, and then enforces
 * length and amount limits. PrepareAuthorizedRequest runs it between two permission checks and
 * builds the trimmed actor copy that the repository receives. PostAsync demands a request id and
 * an async idempotent repository, while Post uses the plain repository when no id is given.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Domain;
namespace PharmacyManagement.Application
{
public sealed class VoucherPostRequest{
 public VoucherPostRequest(string type,DateTime date,string partyName,string accountCode,decimal amount,string notes,string cashAccountCode,int? costCenterId,string expectedSystemCurrencyCode=null) :
  this(type,date,partyName,accountCode,amount,notes,cashAccountCode,costCenterId,expectedSystemCurrencyCode,null){}
 /// <summary>
 /// Values are stored as given. A non-null RequestId sends Post and PostAsync to the idempotent
 /// repository interfaces.
 /// </summary>
 public VoucherPostRequest(string type,DateTime date,string partyName,string accountCode,decimal amount,string notes,string cashAccountCode,int? costCenterId,string expectedSystemCurrencyCode,Guid? requestId)
 {Type=type;Date=date;PartyName=partyName;AccountCode=accountCode;Amount=amount;
  Notes=notes;CashAccountCode=cashAccountCode;CostCenterId=costCenterId;ExpectedSystemCurrencyCode=expectedSystemCurrencyCode;RequestId=requestId;}
 public Guid? RequestId{get;}
 public string Type{get;}public DateTime Date{get;}public string PartyName{get;}public string AccountCode{get;}
 public decimal Amount{get;}public string Notes{get;}public string CashAccountCode{get;}public int? CostCenterId{get;}
 public string ExpectedSystemCurrencyCode{get;}
}
public sealed class VoucherPostResult{
 public VoucherPostResult(int voucherId,int journalEntryId):this(voucherId,journalEntryId,false){}
 public VoucherPostResult(int voucherId,int journalEntryId,bool alreadyPosted){VoucherId=voucherId;JournalEntryId=journalEntryId;AlreadyPosted=alreadyPosted;}
 public bool AlreadyPosted{get;}
public int VoucherId{get;}public int JournalEntryId{get;}
}
/// <summary>Authorized same-ID content conflict, without reading or changing the atomic result.</summary>
public sealed class VoucherAcceptedRequestConflictException:InvalidOperationException
{
/// <summary>
/// Carries the request id and the voucher and journal entry ids already recorded for it. Unlike the
/// journal conflict exception, its arguments are not validated.
/// </summary>
public VoucherAcceptedRequestConflictException(
Guid requestId,int voucherId,int journalEntryId):
base("السند معتمد سابقًا ببيانات مختلفة؛ لم تُعتمد التعديلات الحالية.")
{RequestId=requestId;VoucherId=voucherId;JournalEntryId=journalEntryId;}
public Guid RequestId{get;}
public int VoucherId{get;}
public int JournalEntryId{get;}
}
public sealed class VoucherPostService : IAsyncVoucherPostService,IVoucherPostService
{
private readonly IVoucherPostRepository repository;
private readonly Func<OperationActor,bool> canPost;
public VoucherPostService(IVoucherPostRepository repository,Func<OperationActor,bool> canPost)
{this.repository=repository??throw new ArgumentNullException(nameof(repository));
 this.canPost=canPost??throw new ArgumentNullException(nameof(canPost));}
private void Authorize(OperationActor actor)
{if(actor==null||string.IsNullOrWhiteSpace(actor.UserName)||string.IsNullOrWhiteSpace(actor.UserRole)||!canPost(actor))
 throw new UnauthorizedAccessException("لا تملك صلاحية اعتماد السندات المحاسبية.");}
/// <summary>
/// This only measures: the trimmed length is compared with max, null passes, and the value itself
/// is not changed.
/// </summary>
private static void Length(string value,int max,string field)
{ if(value!=null&&value.Trim().Length>max)throw new InvalidOperationException(field+" يتجاوز الحد المسموح."); }
public static PreparedVoucher PrepareRequest(VoucherPostRequest request)
{
if(request==null)throw new ArgumentNullException(nameof(request));
if(request.Date<new DateTime(1753,1,1)||request.Date>new DateTime(9999,12,31,23,59,59,997))throw new InvalidOperationException("تاريخ السند خارج نطاق التخزين المحاسبي.");
PreparedVoucher voucher=VoucherPreparation.Prepare(
request.Type,request.PartyName,request.AccountCode,request.CashAccountCode,request.Amount,request.Notes,request.CostCenterId,
request.ExpectedSystemCurrencyCode);
// These limits apply to the fields VoucherPreparation returned, measured after trimming.
Length(voucher.PartyName,200,"اسم الطرف");Length(voucher.AccountCode,20,"الحساب المقابل");Length(voucher.CashAccountCode,20,"حساب الصندوق");
Length(voucher.Notes,500,"ملاحظات السند");Length(voucher.Description,500,"بيان القيد");
// The ceiling allows 16 integer digits and two decimal places.
if(voucher.Amount>9999999999999999.99m)throw new InvalidOperationException("قيمة السند تتجاوز الحد المسموح.");
// A request with an id must also carry a non-empty Guid and a currency code on the prepared
// voucher, so both posting paths get these guarantees from preparation.
if(request.RequestId.HasValue&&(request.RequestId.Value==Guid.Empty||voucher.ExpectedSystemCurrencyCode==null))throw new InvalidOperationException("هوية السند أو لقطة عملته غير صالحة.");
return voucher;
}
/// <summary>
/// The raw actor is authorized before Trim is called on its name and role, so a null or blank value
/// throws UnauthorizedAccessException instead of NullReferenceException.
/// </summary>
private PreparedVoucher PrepareAuthorizedRequest(VoucherPostRequest request,OperationActor actor,out OperationActor snapshot)
{Authorize(actor);
 snapshot=new OperationActor{UserName=actor.UserName.Trim(),UserRole=actor.UserRole.Trim()};
 Length(snapshot.UserName,200,"المستخدم");Length(snapshot.UserRole,50,"الدور");
 PreparedVoucher voucher=PrepareRequest(request);
 // Revokes queued work before the uncancellable repository consumes the immutable snapshot.
 Authorize(snapshot);
 return voucher; }
/// <summary>Native asynchronous accounting submission, including write failure and token timing.</summary>
public async Task<VoucherPostResult> PostAsync(
VoucherPostRequest request,OperationActor actor,CancellationToken token)
{OperationActor snapshot;
 PreparedVoucher voucher=PrepareAuthorizedRequest(request,actor,out snapshot);
 token.ThrowIfCancellationRequested();
 // Preparation and authorization run before this check, so a request without an id fails those
 // first.
 if(!request.RequestId.HasValue)
  throw new InvalidOperationException(
  "Native async voucher posting requires a durable request identity.");
 IAsyncIdempotentVoucherPostRepository asynchronous=
  repository as IAsyncIdempotentVoucherPostRepository;
 if(asynchronous==null)
  throw new InvalidOperationException(
  "Voucher repository does not support native async posting; no write was sent.");
 // The request id and date come from the original request, and everything else comes from the
 // prepared voucher.
 VoucherPostResult result=await asynchronous.PostAsync(
 request.RequestId.Value,request.Date,voucher,snapshot,token)
 .ConfigureAwait(false);
 if(result==null||result.VoucherId<=0||result.JournalEntryId<=0)
  throw new InvalidOperationException("لم يُعد اعتماد السند معرفات صحيحة.");
 return result;
}
/// <summary>Synchronous compatibility. Existing native async callers must remain able to cancel.</summary>
public VoucherPostResult Post(VoucherPostRequest request,OperationActor actor)
{OperationActor snapshot;
 PreparedVoucher voucher=PrepareAuthorizedRequest(request,actor,out snapshot);
 VoucherPostResult result;
 // With an id, the idempotent repository is required and the call throws before any write if it is
 // missing. Without an id, the plain repository.Post is used.
 if(request.RequestId.HasValue)
 {if(request.RequestId.Value==Guid.Empty)throw new InvalidOperationException("معرف طلب السند غير صالح.");
  if(voucher.ExpectedSystemCurrencyCode==null)throw new InvalidOperationException("يتطلب طلب السند الثابت لقطة عملة المسودة.");
  IIdempotentVoucherPostRepository idempotent=repository as IIdempotentVoucherPostRepository;
  if(idempotent==null)throw new InvalidOperationException("مستودع السندات لا يدعم هوية الطلب الدائمة؛ لم يُرسل الحفظ.");
  result=idempotent.Post(request.RequestId.Value,request.Date,voucher,snapshot);
 }
 else result=repository.Post(request.Date,voucher,snapshot);
 // Both ids must be positive, otherwise the result counts as failure even though the repository
 // returned normally.
 if(result==null||result.VoucherId<=0||result.JournalEntryId<=0)throw new InvalidOperationException("لم يُعد اعتماد السند معرفات صحيحة.");
 return result;
}
}
}
