/*
 * Loads an operational stock report from a repository behind a read predicate, in this order:
 * cancellation, request null check, actor shape check, policy check on a name-and-role copy,
 * repository call, then cancellation and policy again on that same copy. A null result throws; any
 * other result is returned unchanged, without copying.
 */
using System;using System.Threading;using System.Threading.Tasks;
namespace PharmacyManagement.Application;
public sealed class InventoryStockReadService:IInventoryStockReadService{
private readonly IInventoryStockReadRepository repository;
private readonly Func<OperationActor, bool> canRead;
public InventoryStockReadService(IInventoryStockReadRepository repository,Func<OperationActor, bool> canRead){
this.repository=repository ?? throw new ArgumentNullException(nameof(repository));this.canRead=canRead ?? throw new ArgumentNullException(nameof(canRead));
}
public async Task<OperationalReportResult> LoadAsync(InventoryStockReadRequest request,OperationActor actor,CancellationToken cancellation){
cancellation.ThrowIfCancellationRequested();if(request==null)throw new ArgumentNullException(nameof(request));
// The name must be non-blank and at most 200 characters, and the role non-blank and at most 50,
// before the predicate is consulted.
if(actor==null||string.IsNullOrWhiteSpace(actor.UserName)||string.IsNullOrWhiteSpace(actor.UserRole)||actor.UserName.Length>200||actor.UserRole.Length>50)throw new UnauthorizedAccessException("لا تملك صلاحية قراءة المخزون.");
var captured=new OperationActor{UserName=actor.UserName,UserRole=actor.UserRole};if(!canRead(captured))throw new UnauthorizedAccessException("لا تملك صلاحية قراءة المخزون.");
var result=await repository.LoadAsync(request,cancellation).ConfigureAwait(false);cancellation.ThrowIfCancellationRequested();
// Re-asks the predicate about the same copy after the read, so access withdrawn during the call
// discards the result.
if(!canRead(captured))throw new UnauthorizedAccessException("تغيرت صلاحية قراءة المخزون أثناء الطلب.");
if(result==null)throw new InvalidOperationException("لم يرجع مصدر المخزون نتيجة.");return result;
}
}
