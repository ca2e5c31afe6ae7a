/*
 * Defines the validated, immutable input and the result objects for saving a customer master
 * record. The request constructor trims and bounds each field and chooses create or update from
 * whether a customer id was given. It also records the user and role that own the attempt, so
 * later calls can be checked against them. A receipt describes what the store reports for one
 * request id, and a status wraps a receipt that may be absent. The three exceptions separate an
 * outcome that could not be confirmed, a rejection, and a request id already stored with different
 * content.
 */
using System;

namespace PharmacyManagement.Application
{
  public sealed class CustomerMasterWriteRequest
  {
    public Guid RequestId { get; }
    public CustomerMasterWriteKind Kind { get; }
    public string TargetCustomerId { get; }
    public string CustomerName { get; }
    public string PhoneNumber { get; }
    public string Address { get; }
    public string OwnerUser { get; }
    public string OwnerRole { get; }
    /// <summary>
    /// Null becomes empty and surrounding spaces are dropped before the length check, so "  Ali  "
    /// passes a 200 limit as "Ali". A required field that trims to empty, or any field over the
    /// limit, throws with the given field name.
    /// </summary>
    private static string Normalize(string text,int maximum,string name,bool required)
    {
      string value=(text??string.Empty).Trim(); if(value.Length>maximum||(required&&value.Length==0))throw new ArgumentException(name+" غير صالح."); return value;
    }
    public CustomerMasterWriteRequest(Guid requestId,SalesCustomer customer,OperationActor owner)
    {
      if(requestId==Guid.Empty)throw new ArgumentException("معرف محاولة حفظ العميل مطلوب.");
      if(customer==null)throw new ArgumentNullException(nameof(customer));
      // The id is optional here: a blank or whitespace id trims to an empty string rather than
      // throwing.
      RequestId=requestId;TargetCustomerId=Normalize(customer.CustomerId,50,"رقم العميل",false);
      if(TargetCustomerId=="0")throw new ArgumentException("لا يمكن تعديل سجل العميل العام.");
      // An empty id means a new record: " C17 " becomes "C17" and an Update, while "   " becomes
      // "" and a Create.
      Kind=TargetCustomerId.Length==0?CustomerMasterWriteKind.Create:CustomerMasterWriteKind.Update;
      CustomerName=Normalize(customer.CustomerName,200,"اسم العميل",true);
      PhoneNumber=Normalize(customer.PhoneNumber,50,"هاتف العميل",true);
      if(PhoneNumber=="000000000")throw new ArgumentException("الهاتف محجوز للعميل العام.");
      Address=Normalize(customer.Address,300,"عنوان العميل",false);
      // A null owner yields empty strings, which fail the required check, so every constructed
      // request has a non-empty owner user and role.
      OwnerUser=Normalize(owner?.UserName,200,"مستخدم المحاولة",true);OwnerRole=Normalize(owner?.UserRole,50,"دور مستخدم المحاولة",true);
    }
    /// <summary>
    /// Compares the editor's trimmed fields with the captured ones using ordinal string equality,
    /// so a change in letter case alone counts as different content.
    /// </summary>
    public bool MatchesEditor(SalesCustomer customer)
    { return customer!=null&&TargetCustomerId==(customer.CustomerId??string.Empty).Trim()&&CustomerName==(customer.CustomerName??string.Empty).Trim()&&PhoneNumber==(customer.PhoneNumber??string.Empty).Trim()&&Address==(customer.Address??string.Empty).Trim(); }
    /// <summary>
    /// User name and role compare case-insensitively after trimming; passing false skips the role,
    /// so the same user under another role still matches.
    /// </summary>
    public bool MatchesOwner(OperationActor actor,bool requireOriginalRole=true)
    { return actor!=null&&string.Equals(OwnerUser,(actor.UserName??string.Empty).Trim(),StringComparison.OrdinalIgnoreCase)&&(!requireOriginalRole||string.Equals(OwnerRole,(actor.UserRole??string.Empty).Trim(),StringComparison.OrdinalIgnoreCase)); }
    public SalesCustomer CopyCustomer()=>new SalesCustomer{CustomerId=TargetCustomerId,CustomerName=CustomerName,PhoneNumber=PhoneNumber,Address=Address};
  }
  public sealed class CustomerMasterWriteReceipt
  {
    public Guid RequestId { get; } public string CustomerId { get; }
    public int AuditId { get; }
    public DateTime CommittedAtUtc { get; }
    public bool ExpectedContentMatches { get; } public bool CurrentCustomerMatches { get; }
    public CustomerMasterWriteOutcome Outcome { get; }
    /// <summary>
    /// A Committed receipt needs a non-blank customer id of at most 50 characters that does not
    /// trim to "0". A Canceled receipt needs no id and cannot claim the current customer matches.
    /// The time is marked UTC without conversion, and a null id is stored as empty.
    /// </summary>
    public CustomerMasterWriteReceipt(Guid requestId,string customerId,int auditId,DateTime committedAtUtc,bool expectedContentMatches,bool currentCustomerMatches,CustomerMasterWriteOutcome outcome=CustomerMasterWriteOutcome.Committed)
    { if(requestId==Guid.Empty||auditId<=0||!Enum.IsDefined(typeof(CustomerMasterWriteOutcome),outcome)||(outcome==CustomerMasterWriteOutcome.Committed&&(string.IsNullOrWhiteSpace(customerId)||customerId.Length>50||customerId.Trim()=="0"))||(outcome==CustomerMasterWriteOutcome.Canceled&&(!string.IsNullOrEmpty(customerId)||currentCustomerMatches)))throw new ArgumentException("إثبات حفظ العميل غير صالح."); Outcome=outcome;RequestId=requestId;CustomerId=customerId??string.Empty;AuditId=auditId;CommittedAtUtc=DateTime.SpecifyKind(committedAtUtc,DateTimeKind.Utc);ExpectedContentMatches=expectedContentMatches;CurrentCustomerMatches=currentCustomerMatches; }
  }
  public sealed class CustomerMasterWriteStatus
  {
    public CustomerMasterWriteReceipt Receipt { get; }
    /// <summary>
    /// A null receipt means the store reported no record of the request.
    /// </summary>
    public bool IsFound { get { return Receipt!=null; } }
    public bool IsCommitted { get { return Receipt!=null&&Receipt.Outcome==CustomerMasterWriteOutcome.Committed; } }
    public bool IsCanceled { get { return Receipt!=null&&Receipt.Outcome==CustomerMasterWriteOutcome.Canceled; } }
    public CustomerMasterWriteStatus(CustomerMasterWriteReceipt receipt){Receipt=receipt;}
  }
  public sealed class CustomerMasterWriteOutcomeUnknownException:Exception
  { public Guid RequestId { get; } public CustomerMasterWriteOutcomeUnknownException(Guid requestId,Exception error):base("تعذر إثبات نتيجة حفظ العميل. تحقق من نفس المحاولة قبل إعادة الحفظ.",error){RequestId=requestId;} }
  public sealed class CustomerMasterWriteRejectedException:Exception
  { public CustomerMasterWriteRejectedException(string message,Exception error=null):base(message,error){} }
  public sealed class CustomerMasterWriteContentConflictException:Exception
  { public CustomerMasterWriteContentConflictException():base("رقم هذه المحاولة محفوظ بمحتوى مختلف. راجع النتيجة؛ لم تحفظ التعديلات الجديدة."){} }
}
