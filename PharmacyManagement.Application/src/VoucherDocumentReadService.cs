/*
 * Loads a stored voucher as a printable snapshot and checks permission before and after the
 * repository read. The request refuses non-positive ids, and the snapshot replaces null text with
 * empty strings. The service rejects a missing snapshot or one whose id differs from the requested
 * id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace PharmacyManagement.Application
{
public sealed class VoucherDocumentReadRequest
{
public VoucherDocumentReadRequest(int voucherId)
{
if(voucherId<=0)throw new ArgumentOutOfRangeException(nameof(voucherId));
VoucherId=voucherId;
}
public int VoucherId{get;}
}
/// <summary>Application-owned printable snapshot of a posted voucher.</summary>
public sealed class VoucherDocumentSnapshot
{
public VoucherDocumentSnapshot(int voucherId,DateTime date,string type,string partyName,string accountCode,decimal amount,string notes,int? journalEntryId,string createdBy) :
 this(voucherId,date,type,partyName,accountCode,amount,notes,journalEntryId,createdBy,null){}
/// <summary>
/// Null text fields become empty strings. The currency code may be null, but a supplied one must be
/// non-blank and at most 10 characters after trimming, and it is stored trimmed and upper-cased.
/// </summary>
public VoucherDocumentSnapshot(int voucherId,DateTime date,string type,string partyName,string accountCode,decimal amount,string notes,int? journalEntryId,string createdBy,string systemCurrencyCode)
{
if(voucherId<=0)throw new ArgumentOutOfRangeException(nameof(voucherId));
if(systemCurrencyCode!=null&&(string.IsNullOrWhiteSpace(systemCurrencyCode)||systemCurrencyCode.Trim().Length>10))throw new ArgumentException("عملة القيد المحفوظ غير صالحة.",nameof(systemCurrencyCode));
SystemCurrencyCode=systemCurrencyCode==null?null:systemCurrencyCode.Trim().ToUpperInvariant();
VoucherId=voucherId;Date=date;Type=type??string.Empty;PartyName=partyName??string.Empty;AccountCode=accountCode??string.Empty;
Amount=amount;Notes=notes??string.Empty;JournalEntryId=journalEntryId;CreatedBy=createdBy??string.Empty;
}
public int VoucherId{get;}public DateTime Date{get;}public string Type{get;}public string PartyName{get;}public string AccountCode{get;}
public decimal Amount{get;}public string Notes{get;}public int? JournalEntryId{get;}public string CreatedBy{get;}
public string SystemCurrencyCode{get;}
}
public sealed class VoucherDocumentReadService : IVoucherDocumentReadService
{
private readonly IVoucherDocumentReadRepository repository;
private readonly Func<OperationActor,bool> canRead;
public VoucherDocumentReadService(IVoucherDocumentReadRepository repository,Func<OperationActor,bool> canRead)
{
this.repository=repository??throw new ArgumentNullException(nameof(repository));
this.canRead=canRead??throw new ArgumentNullException(nameof(canRead));
}
private void Authorize(OperationActor actor)
{ if(actor==null||string.IsNullOrWhiteSpace(actor.UserName)||string.IsNullOrWhiteSpace(actor.UserRole)||!canRead(actor))
throw new UnauthorizedAccessException("لا تملك صلاحية قراءة السند المحاسبي."); }
/// <summary>Anonymous requests fail closed before repository access.</summary>
public Task<VoucherDocumentSnapshot> LoadAsync(VoucherDocumentReadRequest request,OperationActor actor)=>LoadAsync(request,actor,CancellationToken.None);
/// <summary>
/// The actor is copied and authorized even before the null request check, so an unauthorized caller
/// gets UnauthorizedAccessException whatever the request. The same copy is judged again after the
/// read, and cancellation is checked on both sides of the read.
/// </summary>
public async Task<VoucherDocumentSnapshot> LoadAsync(VoucherDocumentReadRequest request,OperationActor actor,CancellationToken cancellationToken)
{ OperationActor snapshot=actor==null?null:new OperationActor{UserName=actor.UserName,UserRole=actor.UserRole};Authorize(snapshot);
 if(request==null)throw new ArgumentNullException(nameof(request)); cancellationToken.ThrowIfCancellationRequested();
 VoucherDocumentSnapshot result=await repository.LoadAsync(request,cancellationToken).ConfigureAwait(false); cancellationToken.ThrowIfCancellationRequested();Authorize(snapshot);
 if(result==null)throw new InvalidOperationException("السند المحفوظ غير موجود؛ لم تُنشأ معاينة طباعة.");
 // Comparing ids means a different voucher returned by the repository cannot be printed under the
 // requested one.
 if(result.VoucherId!=request.VoucherId)throw new InvalidOperationException("هوية السند المقروء لا تطابق طلب الطباعة.");
 return result; }
}
}
