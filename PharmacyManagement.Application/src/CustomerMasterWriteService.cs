/*
 * Runs submit, cancel and resolve calls for a customer save request through a repository. The
 * caller's policy and ownership of the request are checked before the call, inside it through a
 * callback, and again after it returns. The actor is trimmed into a fresh copy once, and that copy
 * serves every check of one call. Submitting needs the user's original role, while cancel and
 * resolve only need the same user. Failures that leave the result unclear become an
 * outcome-unknown error tied to the request id, which ResolveAsync can then settle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace PharmacyManagement.Application
{ public sealed class CustomerMasterWriteService : ICustomerMasterWriteService
 { private readonly ICustomerMasterWriteRepository repository;private readonly Func<OperationActor,bool> canSubmit,canResolve;
   /// <summary>
   /// Missing policies default to denying everyone, so a service built without them rejects every
   /// call.
   /// </summary>
   public CustomerMasterWriteService(ICustomerMasterWriteRepository repository,Func<OperationActor,bool> canSubmit=null,Func<OperationActor,bool> canResolve=null){this.repository=repository??throw new ArgumentNullException(nameof(repository));this.canSubmit=canSubmit??(a=>false);this.canResolve=canResolve??(a=>false);}
   /// <summary>
   /// Copying detaches later checks from changes the caller makes to its own actor object.
   /// </summary>
   private static OperationActor Capture(OperationActor actor)=>new OperationActor{UserName=(actor?.UserName??string.Empty).Trim(),UserRole=(actor?.UserRole??string.Empty).Trim()};
   /// <summary>
   /// After trimming, the name must be 1 to 200 characters and the role 1 to 50, and both must pass
   /// the policy before the request is checked for null and ownership.
   /// </summary>
   private void Authorize(CustomerMasterWriteRequest request,OperationActor actor,Func<OperationActor,bool> policy,bool originalRole=true){if(actor.UserName.Length==0||actor.UserName.Length>200||actor.UserRole.Length==0||actor.UserRole.Length>50||!policy(actor))throw new UnauthorizedAccessException("لا تملك صلاحية حفظ العميل أو التحقق من محاولته.");if(request==null)throw new ArgumentNullException(nameof(request));if(!request.MatchesOwner(actor,originalRole))throw new UnauthorizedAccessException("المحاولة لا تخص مستخدم العملية ودوره.");}
   public Task<CustomerMasterWriteReceipt> SubmitAsync(CustomerMasterWriteRequest request,OperationActor actor,CancellationToken token){var captured=Capture(actor);Authorize(request,captured,canSubmit);token.ThrowIfCancellationRequested();return SubmitAuthorizedAsync(request,captured,token);}
   /// <summary>
   /// Cancel is gated by the submit policy but ignores the role, so the owner can still cancel
   /// after their role changes.
   /// </summary>
   public Task<CustomerMasterWriteReceipt> CancelAsync(CustomerMasterWriteRequest request,OperationActor actor,CancellationToken token){var captured=Capture(actor);Authorize(request,captured,canSubmit,false);token.ThrowIfCancellationRequested();return FinalizeAuthorizedAsync(request,captured,token,true);}
   private Task<CustomerMasterWriteReceipt> SubmitAuthorizedAsync(CustomerMasterWriteRequest request,OperationActor actor,CancellationToken token)=>FinalizeAuthorizedAsync(request,actor,token,false);
   private async Task<CustomerMasterWriteReceipt> FinalizeAuthorizedAsync(CustomerMasterWriteRequest request,OperationActor actor,CancellationToken token,bool cancel)
   {CustomerMasterWriteReceipt receipt;try{Action authorize=()=>Authorize(request,actor,canSubmit,!cancel);receipt=await(cancel?repository.CancelAsync(request,actor,authorize,token):repository.SubmitAsync(request,actor,authorize,token)).ConfigureAwait(false);}catch(CustomerMasterWriteRejectedException){throw;}catch(CustomerMasterWriteOutcomeUnknownException){throw;}catch(UnauthorizedAccessException){throw;}catch(Exception error){throw new CustomerMasterWriteOutcomeUnknownException(request.RequestId,error);}if(receipt==null||receipt.RequestId!=request.RequestId)throw new CustomerMasterWriteOutcomeUnknownException(request.RequestId,new InvalidOperationException("المصدر لم يرجع إثباتًا مطابقًا للمحاولة."));try{Authorize(request,actor,canSubmit,!cancel);}catch(Exception error){throw new CustomerMasterWriteOutcomeUnknownException(request.RequestId,error);}if(!receipt.ExpectedContentMatches)throw new CustomerMasterWriteContentConflictException();return receipt;}
   public Task<CustomerMasterWriteStatus> ResolveAsync(CustomerMasterWriteRequest request,OperationActor actor,CancellationToken token){var captured=Capture(actor);Authorize(request,captured,canResolve,false);token.ThrowIfCancellationRequested();return ResolveAuthorizedAsync(request,captured,token);}
   /// <summary>
   /// Unlike submit, errors here are not wrapped. A status with no receipt is a valid answer
   /// meaning nothing was stored; only null, or a receipt for a different request id, is refused.
   /// </summary>
   private async Task<CustomerMasterWriteStatus> ResolveAuthorizedAsync(CustomerMasterWriteRequest request,OperationActor actor,CancellationToken token){var status=await repository.ResolveAsync(request,actor,token).ConfigureAwait(false);token.ThrowIfCancellationRequested();Authorize(request,actor,canResolve,false);if(status==null||(status.IsFound&&status.Receipt.RequestId!=request.RequestId))throw new InvalidOperationException("المصدر لم يرجع حالة موثوقة للمحاولة.");return status;}
 }
}
