/*
 * Prepares, authorizes and posts journal entries, and lets a caller ask later whether a submission
 * was recorded. Posting, queuing, comparing and status lookup all pass requests through
 * JournalPostService.PrepareRequest, so each works on the same trimmed, length-checked form.
 * Posting checks the caller's actor first and then a trimmed copy, and only the copy reaches the
 * repository. Pending requests and both exceptions accept only a Manual or OpeningEntry source
 * with a non-empty 32-hex-digit Guid id, which is the kind of id Create generates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Domain;
namespace PharmacyManagement.Application
{
public sealed class JournalPostRequest
{
public JournalPostRequest(DateTime date,string sourceType,string sourceId,string description,IEnumerable<JournalLineValues> lines) :
 this(date,sourceType,sourceId,description,lines,null){}
/// <summary>
/// Values are stored as given, and cleanup happens in JournalPostService.PrepareRequest. The lines
/// are copied into a new read-only list, so later changes to the caller's collection do not reach
/// the request.
/// </summary>
public JournalPostRequest(DateTime date,string sourceType,string sourceId,string description,IEnumerable<JournalLineValues> lines,string expectedSystemCurrencyCode)
{
Date=date;SourceType=sourceType;SourceId=sourceId;Description=description;ExpectedSystemCurrencyCode=expectedSystemCurrencyCode;
if(lines==null)throw new ArgumentNullException(nameof(lines));
Lines=new List<JournalLineValues>(lines).AsReadOnly();
}
public DateTime Date{get;}
public string SourceType{get;}
public string SourceId{get;}
public string Description{get;}
public IReadOnlyList<JournalLineValues> Lines{get;}
public string ExpectedSystemCurrencyCode{get;}
}
/// <summary>
/// Post and PostAsync reject any result whose Id is not positive.
/// </summary>
public sealed class JournalPostResult
{
public JournalPostResult(int id,bool alreadyPosted){Id=id;AlreadyPosted=alreadyPosted;}
public int Id{get;}
public bool AlreadyPosted{get;}
}
public sealed class JournalPostService : IAsyncJournalPostService,IJournalPostService
{
private readonly IJournalPostRepository repository;
private readonly Func<OperationActor,bool> canPost;
public JournalPostService(IJournalPostRepository repository,Func<OperationActor,bool> canPost)
{
this.repository=repository??throw new ArgumentNullException(nameof(repository));
this.canPost=canPost??throw new ArgumentNullException(nameof(canPost));
}
private void Authorize(OperationActor actor)
{
if(actor==null||string.IsNullOrWhiteSpace(actor.UserName)||string.IsNullOrWhiteSpace(actor.UserRole)||!canPost(actor))
throw new UnauthorizedAccessException("لا تملك صلاحية اعتماد القيود المحاسبية.");
}
/// <summary>
/// Null or whitespace-only text becomes null, and any other text is trimmed before its length is
/// checked. For example, "  ABC  " with max 3 returns "ABC", while with max 2 it throws.
/// </summary>
private static string Text(string text,int max,string field)
{
// Apply defaults/trimming before authority and database write.
string value=string.IsNullOrWhiteSpace(text)?null:text.Trim();
if(value!=null&&value.Length>max)throw new InvalidOperationException(field+" يتجاوز الحد المسموح.");
return value;
}
public static JournalPostRequest PrepareRequest(JournalPostRequest request)
{
// A null request or a date outside the fixed storage range is rejected before any line is touched.
if(request==null)throw new ArgumentNullException(nameof(request));if(request.Date<new DateTime(1753,1,1)||request.Date>new DateTime(9999,12,31,23,59,59,997))throw new InvalidOperationException("تاريخ القيد خارج نطاق التخزين المحاسبي.");
IReadOnlyList<JournalLineValues> cleanLines=JournalEntryPreparation.Prepare(request.Lines);
// The return values are discarded. These calls only throw on an account code over 20 or a line
// description over 500 trimmed characters, and the lines stay exactly as
// JournalEntryPreparation.Prepare returned them.
foreach(JournalLineValues line in cleanLines)
{
Text(line.AccountCode,20,"رقم الحساب");
Text(line.Description,500,"بيان السطر");
}
string expectedSystemCurrencyCode=null;
// A currency code is optional, but a supplied one must not be blank. It is trimmed, limited to 10
// characters and upper-cased, so " usd " becomes "USD".
if(request.ExpectedSystemCurrencyCode!=null)
{
expectedSystemCurrencyCode=Text(request.ExpectedSystemCurrencyCode,10,"عملة النظام للقيد");
if(expectedSystemCurrencyCode==null)throw new InvalidOperationException("لقطة عملة النظام للقيد فارغة.");
expectedSystemCurrencyCode=expectedSystemCurrencyCode.ToUpperInvariant();
}
// Source type, source id and description are trimmed and blank ones become null, and the lines are
// replaced by the prepared ones.
return new JournalPostRequest(request.Date,
Text(request.SourceType,50,"مصدر القيد"),
Text(request.SourceId,50,"معرف المصدر"),
Text(request.Description,500,"بيان القيد"),
cleanLines,
expectedSystemCurrencyCode);
}
/// <summary>
/// The caller's own actor is checked first. A copy of its trimmed name and role, at most 200 and 50
/// characters, is then built for the repository, and canPost must approve that copy too after
/// preparation.
/// </summary>
private JournalPostRequest PrepareAuthorizedRequest(JournalPostRequest request,OperationActor actor,out OperationActor authorized)
{
Authorize(actor);
// Authorization uses caller-owned storage; repository work uses this immutable copy after cleanup.
authorized=new OperationActor{UserName=Text(actor.UserName,200,"المستخدم"),UserRole=Text(actor.UserRole,50,"الدور")};
JournalPostRequest prepared=PrepareRequest(request);
// Revoke queued work before a cancellation-blind repository call can start.
Authorize(authorized);
return prepared;
}
/// <summary>Native asynchronous accounting submission, including write failure and token timing.</summary>
public async Task<JournalPostResult> PostAsync(JournalPostRequest request,OperationActor actor,CancellationToken token)
{
// Cancellation is checked before any work and again after the repository type check, so a
// cancelled token stops the call before the write starts.
token.ThrowIfCancellationRequested();
OperationActor authorized;
JournalPostRequest normalized=PrepareAuthorizedRequest(request,actor,out authorized);
// Only a repository that also implements IAsyncJournalPostRepository is used here; otherwise the
// method throws before any write.
IAsyncJournalPostRepository native=repository as IAsyncJournalPostRepository;
// Never bridge a non-cancellable repository from the service facade.
if(native==null)throw new InvalidOperationException("مستودع القيود لا يدعم الكتابة الأصلية غير المتزامنة؛ لم يُرسل الاعتماد.");
token.ThrowIfCancellationRequested();
JournalPostResult result=await native.PostAsync(normalized,authorized,token).ConfigureAwait(false);
// A null result or a non-positive Id counts as failure even when the repository call returned
// normally.
if(result==null||result.Id<=0)throw new InvalidOperationException("لم يُعد اعتماد القيد معرفًا صالحًا.");
return result;
}
public JournalPostResult Post(JournalPostRequest request,OperationActor actor)
{
OperationActor authorized;
JournalPostRequest normalized=PrepareAuthorizedRequest(request,actor,out authorized);
// The synchronous path calls the base repository directly and takes no cancellation token.
JournalPostResult result=repository.Post(normalized,authorized);
if(result==null||result.Id<=0)throw new InvalidOperationException("لم يُعد اعتماد القيد معرفًا صالحًا.");
return result;
}
}
/// <summary>Durable queue payload restored only from a prepared entry.</summary>
public sealed class JournalPendingRequest
{
/// <summary>
/// The constructor is private, so every instance comes from Restore and holds an already prepared
/// request.
/// </summary>
private JournalPendingRequest(JournalPostRequest request){Request=request;}
public JournalPostRequest Request{get;}
/// <summary>Prepares the form once; retries restore the returned clean payload.</summary>
public static JournalPendingRequest Create(DateTime date,string sourceType,string description,IEnumerable<JournalLineValues> lines)=>
Restore(new JournalPostRequest(date,sourceType,Guid.NewGuid().ToString("N"),description,lines));
/// <summary>Captures currency context only after deterministic form preparation has completed.</summary>
public static JournalPendingRequest Create(DateTime date,string sourceType,string description,IEnumerable<JournalLineValues> lines,string expectedSystemCurrencyCode)=>
Restore(new JournalPostRequest(date,sourceType,Guid.NewGuid().ToString("N"),description,lines,expectedSystemCurrencyCode));
/// <summary>
/// The request is prepared first, so a source type of " Manual " still passes after trimming. The
/// source id must parse as a non-empty Guid in "N" form. A Create call with any other source type
/// throws here.
/// </summary>
public static JournalPendingRequest Restore(JournalPostRequest request)
{
JournalPostRequest normalized=JournalPostService.PrepareRequest(request);
Guid identity;
if(!(normalized.SourceType=="Manual"||normalized.SourceType=="OpeningEntry")||
!Guid.TryParseExact(normalized.SourceId,"N",out identity)||
identity==Guid.Empty)
throw new InvalidOperationException("طلب استعادة القيد يجب أن يحمل نوعًا يدويًا أو افتتاحيًا ومعرّفًا ثابتًا صالحًا.");
return new JournalPendingRequest(normalized);
}
/// <summary>
/// The incoming request is prepared the same way, and then every field and each line pair, in
/// order, are compared. Lines in a different order count as different, while debits of 5.0 and 5.00
/// count as equal under decimal equality.
/// </summary>
public bool HasSameContent(JournalPostRequest request)
{
JournalPostRequest other=JournalPostService.PrepareRequest(request);
if(!(Request.Date==other.Date&&Request.SourceType==other.SourceType&&
Request.SourceId==other.SourceId&&Request.Description==other.Description&&
Request.ExpectedSystemCurrencyCode==other.ExpectedSystemCurrencyCode)||
Request.Lines.Count!=other.Lines.Count)return false;
for(int i=0;i<Request.Lines.Count;i++)
{
JournalLineValues left=Request.Lines[i],right=other.Lines[i];
if(left.AccountCode!=right.AccountCode||left.Debit!=right.Debit||
left.Credit!=right.Credit||left.Description!=right.Description||
left.CostCenterId!=right.CostCenterId)return false;
}
return true;
}
}
/// <summary>Account-independent request for an unknown durable accounting outcome.</summary>
public sealed class JournalSubmissionStatusRequest
{
public JournalSubmissionStatusRequest(string sourceType,string sourceId,
JournalPostRequest expectedRequest=null)
{
SourceType=sourceType;
SourceId=sourceId;
ExpectedRequest=expectedRequest;
}
public string SourceType{get;}
public string SourceId{get;}
public JournalPostRequest ExpectedRequest{get;}
}
/// <summary>Read-only submission state without accounting semantics.</summary>
public sealed class JournalSubmissionStatus
{
/// <summary>
/// A journalId of zero means nothing was posted, and contentMatches must then stay null. A negative
/// id throws.
/// </summary>
public JournalSubmissionStatus(int journalId,bool? contentMatches=null)
{
if(journalId<0)throw new ArgumentOutOfRangeException(nameof(journalId));
if(journalId==0&&contentMatches.HasValue)throw new ArgumentException("لا تقارن بيانات قيد غير معتمد.");
JournalId=journalId;
ContentMatches=contentMatches;
}
public int JournalId{get;}
public bool IsPosted=>JournalId>0;
/// <summary>Present only when an exact expected request identity was read back from the document.</summary>
public bool? ContentMatches{get;}
}
/// <summary>Authorized idempotency lookup after a submitter loses its outcome.</summary>
public sealed class JournalSubmissionStatusService
{
private readonly IJournalSubmissionStatusRepository repository;
private readonly Func<OperationActor,bool> canRead;
/// <summary>
/// A null canRead becomes a predicate returning false, so every lookup is refused.
/// </summary>
public JournalSubmissionStatusService(
IJournalSubmissionStatusRepository repository,Func<OperationActor,bool> canRead=null)
{
this.repository=repository??throw new ArgumentNullException(nameof(repository));
this.canRead=canRead??(actor=>false);
}
private void Authorize(OperationActor actor)
{
if(actor==null||string.IsNullOrWhiteSpace(actor.UserName)||
string.IsNullOrWhiteSpace(actor.UserRole)||!canRead(actor))
throw new UnauthorizedAccessException(
"لا تملك صلاحية التحقق من اعتماد القيد.");
}
/// <summary>
/// Both identity parts are trimmed, and each must be non-blank and at most 50 characters. An
/// expected request, when given, is prepared by JournalPostService.PrepareRequest and must carry
/// the same trimmed source type and id.
/// </summary>
public static JournalSubmissionStatusRequest PrepareRequest(
JournalSubmissionStatusRequest request)
{
if(request==null)throw new ArgumentNullException(nameof(request));
string sourceType=request.SourceType==null?null:request.SourceType.Trim();
string sourceId=request.SourceId==null?null:request.SourceId.Trim();
if(string.IsNullOrWhiteSpace(sourceType)||sourceType.Length>50||
string.IsNullOrWhiteSpace(sourceId)||sourceId.Length>50)
throw new InvalidOperationException(
"مصدر القيد ومعرّف طلبه مطلوبان ضمن حدود التخزين.");
JournalPostRequest expected=request.ExpectedRequest==null?null:
JournalPostService.PrepareRequest(request.ExpectedRequest);
if(expected!=null&&(expected.SourceType!=sourceType||expected.SourceId!=sourceId))
throw new InvalidOperationException("بيانات المقارنة لا تطابق هوية طلب القيد.");
return new JournalSubmissionStatusRequest(sourceType,sourceId,expected);
}
public async Task<JournalSubmissionStatus> FindAsync(
JournalSubmissionStatusRequest request,OperationActor actor,
CancellationToken token)
{
token.ThrowIfCancellationRequested();
Authorize(actor);
// Trim runs only after Authorize has shown both values are non-blank. The trimmed copy is what the
// repository receives and what the later checks judge.
OperationActor captured=new OperationActor{UserName=actor.UserName.Trim(),
UserRole=actor.UserRole.Trim()};
JournalSubmissionStatusRequest prepared=PrepareRequest(request);
Authorize(captured);
JournalSubmissionStatus result=await repository.FindAsync(
prepared,captured,token).ConfigureAwait(false);
// canRead is asked again after the await, so the status is returned only if the copied actor is
// still approved.
token.ThrowIfCancellationRequested();Authorize(captured);
if(result==null)throw new InvalidOperationException(
"لم تُعد قراءة حالة القيد نتيجة صالحة.");
// A comparison request cannot adopt a posted document whose content was not validated.
if(prepared.ExpectedRequest!=null&&result.IsPosted&&
!result.ContentMatches.HasValue)
throw new InvalidOperationException(
"لم تثبت قراءة القيد مطابقة بياناته للطلب الحالي.");
// A ContentMatches of false is returned rather than thrown, so callers must check it themselves.
return result;
}
}
/// <summary>Authorized same-ID content conflict, without reading or changing the atomic result.</summary>
public sealed class JournalAcceptedRequestConflictException : InvalidOperationException
{
/// <summary>
/// Only a positive journal id, a Manual or OpeningEntry source type and a non-empty "N"-format Guid
/// source id are accepted, which is the same identity Restore demands.
/// </summary>
public JournalAcceptedRequestConflictException(int journalId,string sourceType,string sourceId)
: base("معرّف القيد معتمد سابقًا ببيانات مختلفة؛ لم تعتمد التعديلات الحالية.")
{
Guid identity;
if(journalId<=0||(sourceType!="Manual"&&sourceType!="OpeningEntry")||!Guid.TryParseExact(sourceId,"N",out identity)||identity==Guid.Empty)
throw new ArgumentException("هوية نتيجة القيد المعتمد غير صالحة.");
JournalId=journalId;SourceType=sourceType;SourceId=sourceId;
}
public int JournalId{get;}
public string SourceType{get;}
public string SourceId{get;}
}

/// <summary>The exact attempt ended as reversed and must be resubmitted with its prepared payload.</summary>
public sealed class JournalPostRejectedException : InvalidOperationException
{
public string SourceType{get;}
public string SourceId{get;}
/// <summary>
/// The identity rule is the same as for the conflict exception, and a cause is also required. The
/// identity is checked first, so a bad identity with a null cause throws ArgumentException.
/// </summary>
public JournalPostRejectedException(string sourceType,string sourceId,Exception cause) :
 base("رُفض ترحيل هذه المحاولة وأُكد التراجع؛ صحح المسودة وأعدها بالمعرّف نفسه.",cause)
{Guid identity;
 if(!((sourceType=="Manual"||sourceType=="OpeningEntry")&&Guid.TryParseExact(sourceId,"N",out identity)&&identity!=Guid.Empty))throw new ArgumentException("هوية رفض القيد غير صالحة.");
 if(cause==null)throw new ArgumentNullException(nameof(cause));SourceType=sourceType;SourceId=sourceId;}
}
}
