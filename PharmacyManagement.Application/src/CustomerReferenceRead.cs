/*
 * Reads customer reference data through a repository after checking the trimmed actor against a
 * read policy. The policy is checked again once the data arrives, so a permission lost during the
 * read still blocks the result. The returned result must be of the requested kind and is copied
 * into a new result object.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace PharmacyManagement.Application
{ public sealed class CustomerReferenceReadService : ICustomerReferenceReadService
 { private readonly ICustomerReferenceReadRepository repository;
   private readonly Func<OperationActor,bool> canRead;
   public CustomerReferenceReadService(ICustomerReferenceReadRepository repository,Func<OperationActor,bool> canRead)
   { this.repository=repository??throw new ArgumentNullException(nameof(repository)); this.canRead=canRead??throw new ArgumentNullException(nameof(canRead)); }
   /// <summary>
   /// Only emptiness is checked here, not length.
   /// </summary>
   private void Authorize(OperationActor actor) { if (actor.UserName.Length==0||actor.UserRole.Length==0||!canRead(actor)) throw new UnauthorizedAccessException("لا تملك صلاحية قراءة بيانات العملاء."); }
   public Task<CustomerReferenceReadResult> ReadAsync(CustomerReferenceReadRequest request,OperationActor actor,CancellationToken token)
   { var captured=new OperationActor{UserName=(actor?.UserName??string.Empty).Trim(),UserRole=(actor?.UserRole??string.Empty).Trim()}; Authorize(captured); token.ThrowIfCancellationRequested();
     // An empty lookup value returns an empty list with no customer and never reaches the
     // repository.
     if(request==null) throw new ArgumentNullException(nameof(request)); if(request.IsLookup&&request.Value.Length==0) return Task.FromResult(new CustomerReferenceReadResult(request.Kind,new string[0],null)); return ReadAuthorizedAsync(request,captured,token); }
   private async Task<CustomerReferenceReadResult> ReadAuthorizedAsync(CustomerReferenceReadRequest request,OperationActor actor,CancellationToken token)
   { var result=await repository.ReadAsync(request,token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); Authorize(actor); if(result==null||result.Kind!=request.Kind) throw new InvalidOperationException("لم يرجع مصدر العملاء نتيجة مطابقة للطلب."); return new CustomerReferenceReadResult(result.Kind,result.Values,result.Customer); }
 }
}
