/*
 * Reads the vouchers in a day range, optionally narrowed by type, behind a permission check. The
 * request reduces both dates to whole days and works out an exclusive end. The service copies and
 * authorizes the actor, calls the repository, checks permission again and returns a read-only copy
 * of the rows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace PharmacyManagement.Application
{
public sealed class VoucherHistoryReadRequest
{
/// <summary>
/// Both bounds keep only their date part, to must not fall before from, and a null type becomes
/// empty. When To is the last day DateTime can hold, AddDays(1) would throw, so ExclusiveEnd is
/// null; otherwise it is midnight of the following day.
/// </summary>
public VoucherHistoryReadRequest(DateTime from,DateTime to,string type)
{
if(from.Date<new DateTime(1753,1,1)||to.Date<from.Date)throw new ArgumentException("Invalid voucher history date range.");
Type=(type??string.Empty).Trim();
if(Type.Length>50)throw new ArgumentException("Voucher type exceeds its storage limit.");
From=from.Date;
To=to.Date;
ExclusiveEnd=To==DateTime.MaxValue.Date?(DateTime?)null:To.AddDays(1);
}
public DateTime From{get;}
public DateTime To{get;}
public DateTime? ExclusiveEnd{get;}
public string Type{get;}
}
/// <summary>Authorized, immutable read boundary for the voucher ledger.</summary>
public sealed class VoucherHistoryReadService : IVoucherHistoryReadService
{
private readonly IVoucherHistoryReadRepository repository;
private readonly Func<OperationActor,bool> canRead;
public VoucherHistoryReadService(IVoucherHistoryReadRepository repository,Func<OperationActor,bool> canRead)
{
this.repository=repository??throw new ArgumentNullException(nameof(repository));
this.canRead=canRead??throw new ArgumentNullException(nameof(canRead));
}
private void Authorize(OperationActor actor)
{ if(actor==null||string.IsNullOrWhiteSpace(actor.UserName)||!canRead(actor))
throw new UnauthorizedAccessException("لا تملك صلاحية قراءة سجل السندات."); }
private OperationActor CaptureActor(OperationActor actor)
{
OperationActor snapshot=actor==null?null:new OperationActor{UserName=actor.UserName,UserRole=actor.UserRole};
Authorize(snapshot);
return snapshot;
}
/// <summary>
/// The synchronous path checks the copied actor before and after repository.Load. LoadAsync checks
/// it once in CaptureActor and once after the await.
/// </summary>
private IReadOnlyList<VoucherDocumentSnapshot> LoadCaptured(VoucherHistoryReadRequest request,OperationActor snapshot)
{
Authorize(snapshot);
IReadOnlyList<VoucherDocumentSnapshot> rows=repository.Load(request);
Authorize(snapshot);
if(rows==null)throw new InvalidOperationException("Voucher history source returned no result.");
// Copying into a new list means later changes to the repository's list do not reach callers.
return new List<VoucherDocumentSnapshot>(rows).AsReadOnly();
}
public IReadOnlyList<VoucherDocumentSnapshot> Load(VoucherHistoryReadRequest request,OperationActor actor)
{
OperationActor snapshot=CaptureActor(actor);
if(request==null)throw new ArgumentNullException(nameof(request));
return LoadCaptured(request,snapshot);
}
public Task<IReadOnlyList<VoucherDocumentSnapshot>> LoadAsync(VoucherHistoryReadRequest request,OperationActor actor)=>LoadAsync(request,actor,CancellationToken.None);
public async Task<IReadOnlyList<VoucherDocumentSnapshot>> LoadAsync(VoucherHistoryReadRequest request,OperationActor actor,CancellationToken cancellationToken)
{
OperationActor snapshot=CaptureActor(actor);
if(request==null)throw new ArgumentNullException(nameof(request));
cancellationToken.ThrowIfCancellationRequested();
IReadOnlyList<VoucherDocumentSnapshot> rows=await repository.LoadAsync(request,cancellationToken).ConfigureAwait(false);
cancellationToken.ThrowIfCancellationRequested();
Authorize(snapshot);
if(rows==null)throw new InvalidOperationException("Voucher history source returned no result.");
return new List<VoucherDocumentSnapshot>(rows).AsReadOnly();
}
}
}
