/*
 * Tracks one save attempt through its phases on a single source, so callers can tell which actions
 * are allowed and what follows each repository answer. Begin methods check the phase, the source
 * string and the owner, then move to Submitting or Resolving. Observe methods take the answer and
 * pick the next phase. Once any answer has been unknown, HasUnknownHistory is set and no shown
 * member clears it. From then on, the attempt can only be discarded after reaching Accepted or
 * Canceled.
 */
using System;
namespace PharmacyManagement.Application
{ public sealed class CustomerMasterWriteAttempt
 { public CustomerMasterWriteRequest Request { get; } public string SourceIdentity { get; }
   public CustomerMasterWritePhase Phase { get; private set; } public CustomerMasterWriteReceipt Receipt { get; private set; }
   public bool HasUnknownHistory { get; private set; }
   public bool CanDiscard{get{return ((Phase==CustomerMasterWritePhase.Ready&&!HasUnknownHistory)||Phase==CustomerMasterWritePhase.Accepted||Phase==CustomerMasterWritePhase.Canceled);}}
   /// <summary>
   /// Remembers the phase before resolving, so a failed or untrusted resolve returns there instead
   /// of losing the Unknown or Conflict state.
   /// </summary>
   private CustomerMasterWritePhase resolvingFrom;
   public CustomerMasterWriteAttempt(CustomerMasterWriteRequest request,string sourceIdentity){Request=request??throw new ArgumentNullException(nameof(request));if(string.IsNullOrWhiteSpace(sourceIdentity))throw new ArgumentException("مصدر المحاولة مطلوب.");SourceIdentity=sourceIdentity;Phase=CustomerMasterWritePhase.Ready;}
   /// <summary>
   /// The source must match exactly, including letter case.
   /// </summary>
   private void Context(string source,OperationActor actor,bool originalRole=true){if(!string.Equals(SourceIdentity,source,StringComparison.Ordinal)||!Request.MatchesOwner(actor,originalRole))throw new UnauthorizedAccessException("لا يمكن استخدام المحاولة في مصدر أو مستخدم آخر.");}
   private void Require(CustomerMasterWritePhase phase){if(Phase!=phase)throw new InvalidOperationException("حالة محاولة حفظ العميل لا تسمح بالإجراء.");}
   /// <summary>
   /// The editor contents must still equal the request, so edits made after the request was built
   /// cannot be saved under the old request id.
   /// </summary>
   public void BeginSubmit(string source,OperationActor actor,SalesCustomer editor){Require(CustomerMasterWritePhase.Ready);Context(source,actor);if(!Request.MatchesEditor(editor))throw new CustomerMasterWriteContentConflictException();Phase=CustomerMasterWritePhase.Submitting;}
   /// <summary>
   /// Allowed from any settled phase, including Accepted; it reuses Submitting so the same Observe
   /// methods handle the answer.
   /// </summary>
   public void BeginCancel(string source,OperationActor actor){if(Phase==CustomerMasterWritePhase.Submitting||Phase==CustomerMasterWritePhase.Resolving)throw new InvalidOperationException("انتظر انتهاء إجراء المحاولة.");Context(source,actor,false);Phase=CustomerMasterWritePhase.Submitting;}
   /// <summary>
   /// A rejection returns to Ready only if no earlier answer was unknown; otherwise an earlier
   /// write may still exist, so the phase stays Unknown.
   /// </summary>
   public void ObserveRejected(){Require(CustomerMasterWritePhase.Submitting);Phase=HasUnknownHistory?CustomerMasterWritePhase.Unknown:CustomerMasterWritePhase.Ready;}
   public void ObserveUnknown(){Require(CustomerMasterWritePhase.Submitting);HasUnknownHistory=true;Phase=CustomerMasterWritePhase.Unknown;}
   /// <summary>
   /// A missing or foreign receipt marks the history unknown and sets Unknown before throwing, so a
   /// caller that catches sees the right phase. A content mismatch takes precedence over the
   /// outcome and gives Conflict.
   /// </summary>
   public void ObserveReceipt(CustomerMasterWriteReceipt receipt){Require(CustomerMasterWritePhase.Submitting);if(receipt==null||receipt.RequestId!=Request.RequestId){HasUnknownHistory=true;Phase=CustomerMasterWritePhase.Unknown;throw new InvalidOperationException("إثبات المحاولة مفقود أو مختلف.");}Receipt=receipt;Phase=!receipt.ExpectedContentMatches?CustomerMasterWritePhase.Conflict:receipt.Outcome==CustomerMasterWriteOutcome.Committed?CustomerMasterWritePhase.Accepted:CustomerMasterWritePhase.Canceled;}
   /// <summary>
   /// Resolving is allowed from Unknown, from Conflict, or from Ready after an earlier unknown
   /// answer, such as Ready reached by a not-found resolve.
   /// </summary>
   public void BeginResolve(string source,OperationActor actor){if(Phase!=CustomerMasterWritePhase.Unknown&&Phase!=CustomerMasterWritePhase.Conflict&&(Phase!=CustomerMasterWritePhase.Ready||!HasUnknownHistory))throw new InvalidOperationException("لا توجد نتيجة مجهولة للتحقق منها.");Context(source,actor,false);resolvingFrom=Phase;Phase=CustomerMasterWritePhase.Resolving;}
   public void ResolutionFailed(){Require(CustomerMasterWritePhase.Resolving);Phase=resolvingFrom;}
   /// <summary>
   /// Not found returns to Ready with Receipt set to null; a found receipt maps to a phase as in
   /// ObserveReceipt. An untrusted status restores the earlier phase before throwing.
   /// </summary>
   public void ObserveStatus(CustomerMasterWriteStatus status){Require(CustomerMasterWritePhase.Resolving);if(status==null||(status.IsFound&&status.Receipt.RequestId!=Request.RequestId)){Phase=resolvingFrom;throw new InvalidOperationException("حالة المحاولة غير موثوقة.");}Receipt=status.Receipt;Phase=!status.IsFound?CustomerMasterWritePhase.Ready:!status.Receipt.ExpectedContentMatches?CustomerMasterWritePhase.Conflict:status.IsCommitted?CustomerMasterWritePhase.Accepted:CustomerMasterWritePhase.Canceled;}
 }
}
