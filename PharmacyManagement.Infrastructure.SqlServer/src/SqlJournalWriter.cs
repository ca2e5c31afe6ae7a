/*
 * Posts double-entry journal entries to SQL Server inside a caller-supplied transaction.
 * SqlJournalWriter prepares the lines, returns the existing entry when one already exists for the
 * same source, checks the system currency, the business period and the account codes, and then
 * inserts the header and one row per line. CreateSalesDocument works out the currency of a sales
 * document from the stored invoice, credit note, original journal or legacy unit snapshots and
 * stamps it on the new header. SqlJournalPostRepository owns the connection and transaction around
 * that write, adds an audit row for new entries, and maps failures before and after commit to
 * distinct exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
namespace PharmacyManagement.Infrastructure.SqlServer { public static class SqlJournalWriter {
/// <summary>
/// Blocking wrapper that posts without a currency check and without a cancellation token.
/// </summary>
public static JournalPostResult Create(SqlConnection connection, SqlTransaction transaction, DateTime entryDate, string sourceType, string sourceId, string description, string createdBy, IEnumerable<JournalLineValues> lines) { return CreateAsync(connection,transaction,entryDate,sourceType,sourceId,description,createdBy,lines,CancellationToken.None).GetAwaiter().GetResult(); }
public static async Task<JournalPostResult> CreateAsync(SqlConnection connection, SqlTransaction transaction, DateTime entryDate, string sourceType, string sourceId, string description, string createdBy, IEnumerable<JournalLineValues> lines, CancellationToken token) { return await CreateWithCurrencyAsync(connection,transaction,entryDate,sourceType,sourceId,description,createdBy,lines,null,token).ConfigureAwait(false); }
/// <summary>
/// Expects the transaction to belong to the connection. The lookups below use UPDLOCK/HOLDLOCK, so
/// the source row and the currency settings stay locked until the caller commits or rolls back.
/// </summary>
public static async Task<JournalPostResult> CreateWithCurrencyAsync(SqlConnection connection, SqlTransaction transaction, DateTime entryDate, string sourceType, string sourceId, string description, string createdBy, IEnumerable<JournalLineValues> lines, string expectedSystemCurrencyCode, CancellationToken token, bool validateCurrentSettings = true) {
token.ThrowIfCancellationRequested();
// Lines are prepared before the duplicate check, so invalid lines throw even when the source was
// already posted.
IReadOnlyList<JournalLineValues> cleanLines=JournalEntryPreparation.Prepare(lines);
// The duplicate lookup runs only when both sourceType and sourceId are non-blank. Manual entries
// with a blank source always insert a new header.
int existingJournalEntryId=string.IsNullOrWhiteSpace(sourceType)||string.IsNullOrWhiteSpace(sourceId)?0:await GetJournalEntryIdBySourceAsync(connection,transaction,sourceType,sourceId,token).ConfigureAwait(false);
// Returns the existing id with AlreadyPosted set and does not compare the lines. Callers that need
// a comparison do it themselves, as PostInTransactionAsync does.
if(existingJournalEntryId>0) {return new JournalPostResult(existingJournalEntryId,true);}
// TABLOCK plus HOLDLOCK keeps the settings table locked until the end of the transaction. The
// stored currency therefore cannot change between this check and the insert.
if(expectedSystemCurrencyCode!=null&&validateCurrentSettings) { using(SqlCommand curCommand=new SqlCommand("SELECT CurrencyCode FROM dbo.CurrencySettingsTb WITH (TABLOCK, HOLDLOCK) WHERE IsSystemCurrency=1",connection,transaction)) using(SqlDataReader curReader=await curCommand.ExecuteReaderAsync(token).ConfigureAwait(false))
{ if(!(await curReader.ReadAsync(token).ConfigureAwait(false)&&!curReader.IsDBNull(0)&&string.Equals(curReader.GetString(0).Trim(),expectedSystemCurrencyCode,StringComparison.OrdinalIgnoreCase))||await curReader.ReadAsync(token).ConfigureAwait(false)) throw new InvalidOperationException("تغيرت عملة النظام أو تعذر تحديدها؛ لم يعتمد القيد. احتفظ بالمسودة وراجع عملتها قبل الحفظ."); }}
// The period check comes after the currency check and before any insert, so a closed date leaves
// nothing written.
await SqlBusinessPeriodPolicy.EnsureBusinessDateOpenAsync(connection,transaction,entryDate,token).ConfigureAwait(false);
HashSet<string> missingAccounts=await LoadMissingAccountCodesAsync(connection,transaction,cleanLines,token).ConfigureAwait(false);
// All missing codes are loaded in one pass. Only the first one, in line order, is reported.
string accountError=FirstMissingAccountError(missingAccounts,cleanLines); if(accountError!=null) throw new InvalidOperationException(accountError);
// When no currency is expected, the SystemCurrencyCode column is not written at all.
// CreateSalesDocument fills it in afterwards with an UPDATE.
string headerSql=expectedSystemCurrencyCode==null?@"INSERT INTO dbo.JournalEntriesTb (EntryDate, SourceType, SourceId, Description, CreatedBy)
OUTPUT INSERTED.JournalEntryId VALUES (@EntryDate, @SourceType, @SourceId, @Description, @CreatedBy);":
@"INSERT INTO dbo.JournalEntriesTb (EntryDate, SourceType, SourceId, Description, CreatedBy, SystemCurrencyCode)
OUTPUT INSERTED.JournalEntryId VALUES (@EntryDate, @SourceType, @SourceId, @Description, @CreatedBy, @SystemCurrencyCode);";
int journalEntryId;
using(SqlCommand command=new SqlCommand(headerSql,connection,transaction)) {command.Parameters.Add("@EntryDate",SqlDbType.DateTime).Value=entryDate;command.Parameters.Add("@SourceType",SqlDbType.NVarChar,50).Value=ToDbValue(sourceType);
command.Parameters.Add("@SourceId",SqlDbType.NVarChar,50).Value=ToDbValue(sourceId);command.Parameters.Add("@Description",SqlDbType.NVarChar,500).Value=ToDbValue(description);command.Parameters.Add("@CreatedBy",SqlDbType.NVarChar,200).Value=ToDbValue(createdBy); if(expectedSystemCurrencyCode!=null) command.Parameters.Add("@SystemCurrencyCode",SqlDbType.NVarChar,10).Value=expectedSystemCurrencyCode;
// OUTPUT INSERTED.JournalEntryId returns the new identity, and ExecuteScalar reads it as the
// single value.
journalEntryId=Convert.ToInt32(await command.ExecuteScalarAsync(token).ConfigureAwait(false)); }
// Each line uses a new command and a separate round trip, and every line references the header id
// inserted above.
foreach(JournalLineValues line in cleanLines) using(SqlCommand command=new SqlCommand(@"
INSERT INTO dbo.JournalEntryLinesTb (JournalEntryId, AccountCode, Debit, Credit, LineDescription, CostCenterId)
VALUES (@JournalEntryId, @AccountCode, @Debit, @Credit, @LineDescription, @CostCenterId);",connection,transaction)) {command.Parameters.Add("@JournalEntryId",SqlDbType.Int).Value=journalEntryId;command.Parameters.Add("@AccountCode",SqlDbType.NVarChar,20).Value=line.AccountCode;
command.Parameters.Add("@Debit",SqlDbType.Decimal).Value=line.Debit;command.Parameters.Add("@Credit",SqlDbType.Decimal).Value=line.Credit;command.Parameters.Add("@LineDescription",SqlDbType.NVarChar,500).Value=ToDbValue(line.Description);command.Parameters.Add("@CostCenterId",SqlDbType.Int).Value=line.CostCenterId.HasValue?(object)line.CostCenterId.Value:DBNull.Value;await command.ExecuteNonQueryAsync(token).ConfigureAwait(false); }
return new JournalPostResult(journalEntryId,false);
}
/// <summary>
/// Passes validateCurrentSettings=false, so a stored code from an older document is written even if
/// the current system currency differs. A blank code falls back to Create, which writes no
/// currency.
/// </summary>
public static JournalPostResult CreateHistoricalCurrency(SqlConnection connection, SqlTransaction transaction, DateTime entryDate, string sourceType, string sourceId, string description, string createdBy, IEnumerable<JournalLineValues> lines, string systemCurrencyCode) {
 return string.IsNullOrWhiteSpace(systemCurrencyCode)?Create(connection,transaction,entryDate,sourceType,sourceId,description,createdBy,lines):CreateWithCurrencyAsync(connection,transaction,entryDate,sourceType,sourceId,description,createdBy,lines,systemCurrencyCode,CancellationToken.None,false).GetAwaiter().GetResult(); }
/// <summary>
/// Only the three sales source types are accepted. The currency comes from stored data, and
/// expectedCurrentCurrencyCode only guards against a draft that no longer matches.
/// </summary>
public static JournalPostResult CreateSalesDocument(SqlConnection connection,SqlTransaction transaction,DateTime entryDate,string sourceType,string sourceId,string description,string createdBy,IEnumerable<JournalLineValues> lines,string expectedCurrentCurrencyCode=null){
// The currency queries and the UPDATE must run on the same transaction as the header insert, hence
// the ReferenceEquals check.
if(connection==null||transaction==null||!ReferenceEquals(transaction.Connection,connection))throw new ArgumentException("اتصال ومعاملة SQL مطلوبان لحفظ عملة المستند.");
if(sourceType!="SalesInvoice"&&sourceType!="SalesInvoiceCancellation"&&sourceType!="CommercialSalesReturn")throw new ArgumentException("مصدر المستند غير مسموح لحفظ عملة البيع.","sourceType");
if(string.IsNullOrWhiteSpace(sourceId))throw new ArgumentException("مرجع المستند مطلوب.","sourceId");
// This duplicate check runs before any currency work, so a repost of an existing source returns
// early and never reads or locks the document tables.
IReadOnlyList<JournalLineValues>cleanLines=JournalEntryPreparation.Prepare(lines);int existing=GetJournalEntryIdBySource(connection,transaction,sourceType,sourceId);
if(existing>0)return new JournalPostResult(existing,true);
string canonical;bool sourceFound;JournalPostResult result;
if(sourceType=="SalesInvoice"){
 // found stays false when sourceId is not a Guid, when the invoice columns are absent, or when no
 // row exists. In each of those cases the invoice is treated as new.
 canonical=ReadSalesDocumentCurrency(connection,transaction,sourceId,"Sale",out sourceFound);
 if(!sourceFound){
  // Exactly one system-currency row with a usable code is required. A second row or a blank code
  // throws.
  using(var curCommand=new SqlCommand("SELECT CurrencyCode FROM dbo.CurrencySettingsTb WITH (TABLOCK,HOLDLOCK) WHERE IsSystemCurrency=1",connection,transaction))using(var curReader=curCommand.ExecuteReader()){ if(!curReader.Read())throw new InvalidOperationException("تعذر تحديد عملة البيع الجديدة.");canonical=NormalizeSalesCurrency(curReader.IsDBNull(0)?null:curReader.GetString(0));if(canonical==null||curReader.Read())throw new InvalidOperationException("تعذر تحديد عملة بيع واحدة صالحة.");}
  // Both sides are normalized, so a draft code of " usd " matches a stored "USD".
  if(expectedCurrentCurrencyCode!=null&&!string.Equals(canonical,NormalizeSalesCurrency(expectedCurrentCurrencyCode),StringComparison.Ordinal))throw new InvalidOperationException("تغيرت عملة مسودة البيع؛ لم تحفظ الفاتورة. افتح مسودة بالعملة الصحيحة.");
  // The settings table is read again inside CreateWithCurrencyAsync with validation on. The header
  // is then inserted with the canonical code directly, and the UPDATE path below is skipped.
  return CreateWithCurrencyAsync(connection,transaction,entryDate,sourceType,sourceId,description,createdBy,cleanLines,canonical,CancellationToken.None,true).GetAwaiter().GetResult();
 }
 // A stored invoice falls through to Create plus UPDATE, using the invoice's own currency rather
 // than the current setting.
 if(expectedCurrentCurrencyCode!=null&&!string.Equals(canonical,NormalizeSalesCurrency(expectedCurrentCurrencyCode),StringComparison.Ordinal))throw new InvalidOperationException("عملة المستند التجاري لا تطابق عملة مسودة البيع.");
}else if(sourceType=="CommercialSalesReturn"){
 canonical=ReadSalesDocumentCurrency(connection,transaction,sourceId,"CreditNote",out sourceFound);
 // Unlike a sales invoice, a return has no fallback to the current currency. The credit note must
 // already be saved.
 if(!sourceFound)throw new InvalidOperationException("إشعار المرتجع المحفوظ مطلوب لحفظ عملة قيده.");
}else{
 // For a cancellation, the three sources are merged: the original journal, the invoice header and
 // the legacy unit snapshots. Any two that are non-null and differ throw. If all three are null,
 // canonical is null and no currency is written.
 string original=ReadOriginalSalesJournalCurrency(connection,transaction,sourceId);
 string header=ReadSalesDocumentCurrency(connection,transaction,sourceId,"Sale",out sourceFound);
 string unit=ReadLegacySalesUnitCurrency(connection,transaction,sourceId);
 canonical=MergeSalesCurrency(MergeSalesCurrency(original,header),unit);
}
result=Create(connection,transaction,entryDate,sourceType,sourceId,description,createdBy,cleanLines);
// The IS NULL guard together with the one-row check makes the write fail if the header already
// carries a currency or is not found. The exception then forces the caller to roll back.
if(canonical!=null){using(var write=new SqlCommand("UPDATE dbo.JournalEntriesTb SET SystemCurrencyCode=@Currency\r\nWHERE JournalEntryId=@Id AND SystemCurrencyCode IS NULL;",connection,transaction)){write.Parameters.Add("@Currency",SqlDbType.NVarChar,10).Value=canonical;write.Parameters.Add("@Id",SqlDbType.Int).Value=result.Id;if(write.ExecuteNonQuery()!=1)throw new InvalidOperationException("تعذر حفظ عملة القيد الجديد؛ يجب التراجع عن المستند.");}}
return result;
}
/// <summary>
/// Trims and upper-cases, so " eur " becomes "EUR". A blank value becomes null. Anything longer
/// than 10 characters throws, because the code would not fit the NVarChar(10) column.
/// </summary>
private static string NormalizeSalesCurrency(string value){if(string.IsNullOrWhiteSpace(value))return null;value=value.Trim().ToUpperInvariant();if(value.Length>10)throw new InvalidOperationException("عملة المستند المحفوظ غير صالحة.");return value;}
/// <summary>
/// A null value defers to the other side: ("USD", null) gives "USD", (null, null) gives null, and
/// ("USD", "EUR") throws.
/// </summary>
private static string MergeSalesCurrency(string first,string second){if(first!=null&&second!=null&&first!=second)throw new InvalidOperationException("تعارضت عملة القيد مع المستند الأصلي؛ أوقف العكس وراجع البيانات.");return first??second;}
private static string ReadSalesDocumentCurrency(SqlConnection connection,SqlTransaction transaction,string sourceId,string expectedType,out bool found){
// Returns null with found=false instead of throwing when the id is not a Guid.
found=false;Guid id;if(!Guid.TryParse(sourceId,out id))return null;
// Returns null with found=false on schemas that lack the CurrencyCode or InvoiceType columns.
using(var check=new SqlCommand("SELECT CASE WHEN COL_LENGTH(N'dbo.SalesInvoicesTb',N'CurrencyCode') IS NOT NULL AND COL_LENGTH(N'dbo.SalesInvoicesTb',N'InvoiceType') IS NOT NULL THEN 1 ELSE 0 END",connection,transaction))if(Convert.ToInt32(check.ExecuteScalar())==0)return null;
// The self-join fetches the original invoice of a credit note in the same locked read. For other
// rows, o.* is NULL.
using(var command=new SqlCommand(@"SELECT h.InvoiceType,h.CurrencyCode,o.InvoiceType,o.CurrencyCode
FROM dbo.SalesInvoicesTb h WITH (UPDLOCK,HOLDLOCK)
LEFT JOIN dbo.SalesInvoicesTb o WITH (UPDLOCK,HOLDLOCK) ON o.InvoiceId=h.OriginalInvoiceId
WHERE h.InvoiceId=@Id;",connection,transaction)){command.Parameters.Add("@Id",SqlDbType.UniqueIdentifier).Value=id;using(var reader=command.ExecuteReader()){if(!reader.Read())return null;found=true;
 // A row whose InvoiceType differs from expectedType throws instead of being ignored, so a credit
 // note id cannot be posted as a SalesInvoice.
 if(Convert.ToString(reader[0])!=expectedType)throw new InvalidOperationException("نوع المستند المحفوظ لا يطابق مصدر القيد.");
 string currency=NormalizeSalesCurrency(Convert.ToString(reader[1]));if(currency==null)throw new InvalidOperationException("عملة المستند التجاري المحفوظ مفقودة؛ لم يعتمد القيد.");
 // When no original invoice exists, reader[2] is DBNull and Convert.ToString yields an empty
 // string, which fails the "Sale" test and throws.
 if(expectedType=="CreditNote"&&(Convert.ToString(reader[2])!="Sale"||NormalizeSalesCurrency(Convert.ToString(reader[3]))!=currency))throw new InvalidOperationException("عملة إشعار المرتجع لا تطابق الفاتورة الأصلية.");return currency;}}
}
private static string ReadOriginalSalesJournalCurrency(SqlConnection connection,SqlTransaction transaction,string sourceId){
bool journalHasCurrency;
// On older schemas without SystemCurrencyCode, the query selects a typed NULL. The one-journal
// check still runs and the result is null.
using(var check=new SqlCommand("SELECT CASE WHEN COL_LENGTH(N'dbo.JournalEntriesTb',N'SystemCurrencyCode') IS NULL THEN 0 ELSE 1 END",connection,transaction))journalHasCurrency=Convert.ToInt32(check.ExecuteScalar())==1;
// Exactly one SalesInvoice journal must exist for the id. Zero or several throw, and a stored
// blank code normalizes to null.
using(var command=new SqlCommand("SELECT "+(journalHasCurrency?"SystemCurrencyCode":"CAST(NULL AS nvarchar(10))")+" FROM dbo.JournalEntriesTb WITH (UPDLOCK,HOLDLOCK) WHERE SourceType=N'SalesInvoice' AND SourceId=@Source;",connection,transaction)){command.Parameters.Add("@Source",SqlDbType.NVarChar,50).Value=sourceId;using(var reader=command.ExecuteReader()){if(!reader.Read())throw new InvalidOperationException("قيد البيع الأصلي مطلوب قبل الإلغاء.");string currency=NormalizeSalesCurrency(Convert.ToString(reader[0]));if(reader.Read())throw new InvalidOperationException("أكثر من قيد أصلي لنفس الفاتورة؛ أوقف الإلغاء وراجع البيانات.");return currency;}}}
/// <summary>
/// Returns null unless all three legacy tables and the BillsTb1.UnitSnapshotRequired column exist.
/// </summary>
private static string ReadLegacySalesUnitCurrency(SqlConnection connection,SqlTransaction transaction,string sourceId){using(var check=new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(N'dbo.LegacySalesInvoiceHeadersTb',N'U') IS NOT NULL
AND OBJECT_ID(N'dbo.LegacySalesInvoiceLinesTb',N'U') IS NOT NULL AND OBJECT_ID(N'dbo.InvoiceUnitSnapshotsTb',N'U') IS NOT NULL
AND COL_LENGTH(N'dbo.BillsTb1',N'UnitSnapshotRequired') IS NOT NULL THEN 1 ELSE 0 END",connection,transaction))if(Convert.ToInt32(check.ExecuteScalar())==0)return null;
// Returns a code only if the invoice has at least one line and every joined line has a required,
// matching snapshot with a non-blank currency, and all currencies agree after trim and upper-case.
// For example, three valid lines with "usd", "USD " and " Usd" give "USD", while two valid lines
// out of three give NULL. An unknown reference aggregates zero rows, and the resulting NULL
// normalizes to null.
using(var command=new SqlCommand(@"SELECT CASE WHEN COUNT_BIG(l.BillId)>0
AND COUNT_BIG(l.BillId)=SUM(CASE WHEN b.UnitSnapshotRequired=1 AND u.LineKey IS NOT NULL AND u.MedName=b.MedName
 AND u.BaseQuantity=b.Quantity AND u.UnitPrice=b.Sprice AND u.EnteredQuantity*u.BaseUnitsPerUnit=u.BaseQuantity
 AND NULLIF(LTRIM(RTRIM(u.CurrencyCode)),N'') IS NOT NULL THEN CAST(1 AS bigint) ELSE 0 END)
AND MIN(NULLIF(UPPER(LTRIM(RTRIM(u.CurrencyCode))),N''))=MAX(NULLIF(UPPER(LTRIM(RTRIM(u.CurrencyCode))),N''))
THEN MIN(NULLIF(UPPER(LTRIM(RTRIM(u.CurrencyCode))),N'')) END
FROM dbo.LegacySalesInvoiceHeadersTb h WITH (UPDLOCK,HOLDLOCK)
LEFT JOIN dbo.LegacySalesInvoiceLinesTb l WITH (UPDLOCK,HOLDLOCK) ON l.InvoiceReference=h.InvoiceReference
LEFT JOIN dbo.BillsTb1 b WITH (UPDLOCK,HOLDLOCK) ON b.BillId=l.BillId
LEFT JOIN dbo.InvoiceUnitSnapshotsTb u WITH (UPDLOCK,HOLDLOCK) ON u.DocumentKind=N'Sale' AND u.LineKey=b.BillId
WHERE h.InvoiceReference=@Source;",connection,transaction)){command.Parameters.Add("@Source",SqlDbType.NVarChar,100).Value=sourceId;return NormalizeSalesCurrency(Convert.ToString(command.ExecuteScalar()));}}
public static int GetJournalEntryIdBySource(SqlConnection connection,SqlTransaction transaction,string sourceType,string sourceId) { return GetJournalEntryIdBySourceAsync(connection,transaction,sourceType,sourceId,CancellationToken.None).GetAwaiter().GetResult(); }
/// <summary>
/// TOP 1 under UPDLOCK/HOLDLOCK keeps the source key range locked until the transaction ends. A
/// concurrent poster for the same source waits and then sees the committed row. The method returns
/// 0 when no row exists.
/// </summary>
public static async Task<int> GetJournalEntryIdBySourceAsync(SqlConnection connection, SqlTransaction transaction, string sourceType, string sourceId, CancellationToken token) { using(SqlCommand command=new SqlCommand(@"
SELECT TOP 1 JournalEntryId
FROM dbo.JournalEntriesTb WITH (UPDLOCK, HOLDLOCK)
WHERE SourceType = @SourceType AND SourceId = @SourceId",connection,transaction)) {command.Parameters.Add("@SourceType",SqlDbType.NVarChar,50).Value=sourceType;command.Parameters.Add("@SourceId",SqlDbType.NVarChar,50).Value=sourceId;object result=await command.ExecuteScalarAsync(token).ConfigureAwait(false);return result==null||result==DBNull.Value?0:Convert.ToInt32(result);} }
/// <summary>
/// Matching is ordinal and follows line order, and null lines or codes are skipped. For example,
/// missing {"4100"} with line codes "1100" and "4100" yields the message for 4100. The method
/// returns null when nothing is missing.
/// </summary>
public static string FirstMissingAccountError(IEnumerable<string> missingAccountCodes,IEnumerable<JournalLineValues> preparedLines)
{ if(missingAccountCodes==null) throw new ArgumentNullException("missingAccountCodes"); if(preparedLines==null) throw new ArgumentNullException("preparedLines"); HashSet<string> missing=new HashSet<string>(missingAccountCodes,StringComparer.Ordinal); foreach(JournalLineValues line in preparedLines) { if(line==null||line.AccountCode==null) continue; if(missing.Contains(line.AccountCode)) return "الحساب غير موجود أو غير مفعل: "+line.AccountCode; } return null; }
/// <summary>
/// Distinct codes are checked in batches of at most 800 parameters, which stays under SQL Server's
/// per-command parameter limit: 1,700 codes give batches of 800, 800 and 100. Each batch is a
/// VALUES table that returns the codes with no active account.
/// </summary>
private static async Task<HashSet<string>> LoadMissingAccountCodesAsync(SqlConnection connection,SqlTransaction transaction,IReadOnlyList<JournalLineValues> cleanLines,CancellationToken token)
{ List<string> codes=new List<string>(); HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal); foreach(JournalLineValues line in cleanLines) if(line!=null&&line.AccountCode!=null&&seen.Add(line.AccountCode)) codes.Add(line.AccountCode); HashSet<string> missing=new HashSet<string>(StringComparer.Ordinal); for(int start=0;start<codes.Count;start+=800) { int count=Math.Min(800,codes.Count-start); List<string> values=new List<string>(count); using(SqlCommand command=new SqlCommand(string.Empty,connection,transaction)) { command.CommandTimeout=30; for(int i=0;i<count;i++) { string parameter="@Code"+i.ToString(System.Globalization.CultureInfo.InvariantCulture); values.Add("("+parameter+")"); command.Parameters.Add(parameter,SqlDbType.NVarChar,20).Value=codes[start+i]; } command.CommandText="SELECT q.AccountCode FROM (VALUES"+string.Join(",",values)+") AS q(AccountCode) WHERE NOT EXISTS (SELECT 1 FROM dbo.AccountsTb a WHERE a.AccountCode = q.AccountCode AND a.IsActive = 1)"; using(SqlDataReader reader=await command.ExecuteReaderAsync(token).ConfigureAwait(false)) while(await reader.ReadAsync(token).ConfigureAwait(false)) missing.Add(reader.GetString(0)); } } return missing; }
/// <summary>
/// Whitespace-only strings are stored as NULL, and other values are trimmed before storage.
/// </summary>
private static object ToDbValue(string value){return string.IsNullOrWhiteSpace(value)?(object)DBNull.Value:value.Trim();}
}
public sealed class SqlJournalPostRepository:IAsyncJournalPostRepository,IJournalPostRepository {
 /// <summary>
 /// contextCurrent is re-checked before the connection opens and, when enterCommit is null, again
 /// just before commit. enterCommit, when supplied, returns a scope that is held across the commit,
 /// and the predicate is then not re-checked there.
 /// </summary>
 private readonly Func<SqlConnection> connectionFactory;private readonly Func<bool> contextCurrent;private readonly Func<IDisposable> enterCommit;
 /// <summary>
 /// With no predicate given, the context is always treated as current.
 /// </summary>
 public SqlJournalPostRepository(Func<SqlConnection> connectionFactory):this(connectionFactory,()=>true){}
 public SqlJournalPostRepository(Func<SqlConnection> connectionFactory,Func<bool> contextCurrent):this(connectionFactory,contextCurrent,null){}
 public SqlJournalPostRepository(Func<SqlConnection> connectionFactory,Func<bool> contextCurrent,Func<IDisposable> enterCommit){this.connectionFactory=connectionFactory??throw new ArgumentNullException("connectionFactory");this.contextCurrent=contextCurrent??throw new ArgumentNullException("contextCurrent");this.enterCommit=enterCommit;}
 private void EnsureCurrent(){if(!contextCurrent())throw new UnauthorizedAccessException("تغيرت جلسة القيد أو مصدره أو صلاحيته قبل الاعتماد.");}
 public JournalPostResult Post(JournalPostRequest request,OperationActor actor){return PostAsync(request,actor,CancellationToken.None).GetAwaiter().GetResult();}
 /// <summary>
 /// Rollback failures are swallowed. Errors are then mapped as follows: cancellation before commit
 /// becomes OperationCanceledException; any other pre-commit failure on a manual-identity request,
 /// after a confirmed rollback, becomes JournalPostRejectedException; a failure once Commit was
 /// entered becomes WriteOutcomeUnknownException, because the commit may already have applied.
 /// Everything else is rethrown unchanged.
 /// </summary>
 public async Task<JournalPostResult> PostAsync(JournalPostRequest request,OperationActor actor,CancellationToken token){token.ThrowIfCancellationRequested();if(request==null)throw new ArgumentNullException("request");if(actor==null)throw new ArgumentNullException("actor");using(SqlConnection connection=connectionFactory()){EnsureCurrent();await connection.OpenAsync(token).ConfigureAwait(false);using(SqlTransaction transaction=connection.BeginTransaction()){bool commitStarted=false;try{JournalPostResult result=await PostInTransactionAsync(connection,transaction,request,actor,token).ConfigureAwait(false);token.ThrowIfCancellationRequested();using(enterCommit==null?null:enterCommit()){token.ThrowIfCancellationRequested();if(enterCommit==null)EnsureCurrent();commitStarted=true;transaction.Commit();}return result;}catch(Exception error){bool rollbackConfirmed=false;try{transaction.Rollback();rollbackConfirmed=true;}catch{}if(!commitStarted&&token.IsCancellationRequested&&(error is SqlException||error is OperationCanceledException))throw new OperationCanceledException("Journal write cancelled before commit.",error,token);if(!commitStarted&&rollbackConfirmed&&!token.IsCancellationRequested&&!(error is OperationCanceledException)&&SqlJournalRequestComparison.IsManualIdentity(request)&&!(error is JournalAcceptedRequestConflictException)&&!(error is UnauthorizedAccessException))throw new JournalPostRejectedException(request.SourceType,request.SourceId,error);if(commitStarted)throw new WriteOutcomeUnknownException(Guid.Empty,error);throw;}}}}
 public static JournalPostResult PostInTransaction(SqlConnection connection,SqlTransaction transaction,JournalPostRequest request,OperationActor actor){return PostInTransactionAsync(connection,transaction,request,actor,CancellationToken.None).GetAwaiter().GetResult();}
 /// <summary>
 /// Runs inside the caller's transaction and leaves commit and rollback to the caller.
 /// </summary>
 public static async Task<JournalPostResult> PostInTransactionAsync(SqlConnection connection,SqlTransaction transaction,JournalPostRequest request,OperationActor actor,CancellationToken token){token.ThrowIfCancellationRequested();if(request==null)throw new ArgumentNullException("request");if(actor==null)throw new ArgumentNullException("actor");
 // Uses the default validateCurrentSettings=true, so a non-null ExpectedSystemCurrencyCode is
 // checked against the locked settings row.
 JournalPostResult result=await SqlJournalWriter.CreateWithCurrencyAsync(connection,transaction,request.Date,request.SourceType,request.SourceId,request.Description,actor.UserName,request.Lines,request.ExpectedSystemCurrencyCode,token).ConfigureAwait(false);
 // A repost returns the existing id only when the stored entry matches the request. A differing
 // repost of a manual-identity request throws instead of being treated as the same entry.
 if(result.AlreadyPosted&&SqlJournalRequestComparison.IsManualIdentity(request)&&!(await SqlJournalRequestComparison.ExistingMatchesAsync(connection,transaction,request,actor,result.Id,token).ConfigureAwait(false)))throw new JournalAcceptedRequestConflictException(result.Id,request.SourceType,request.SourceId);
 // Audit rows are written only for newly inserted entries, so reposts leave no second record. A
 // blank source type is logged as "Manual".
 if(!result.AlreadyPosted){using(SqlCommand command=new SqlCommand(@"INSERT INTO dbo.AuditLogTb (UserName, UserRole, ActionName, EntityName, Details)
VALUES (@UserName, @UserRole, N'JournalEntryCreated', N'Accounting', @Details)",connection,transaction)){command.Parameters.Add("@UserName",SqlDbType.NVarChar,200).Value=actor.UserName;command.Parameters.Add("@UserRole",SqlDbType.NVarChar,50).Value=actor.UserRole;command.Parameters.Add("@Details",SqlDbType.NVarChar,1000).Value="تم إنشاء قيد محاسبي. رقم القيد: "+result.Id+"؛ المصدر: "+(string.IsNullOrWhiteSpace(request.SourceType)?"Manual":request.SourceType.Trim())+".";await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);}}
 return result;}
}}
