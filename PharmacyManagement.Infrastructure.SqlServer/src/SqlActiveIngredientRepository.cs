/*
 * Reads and changes active ingredients, their cited evidence sources and their links to medicines
 * in SQL Server, writing an audit row alongside every change. The read methods each open a fresh
 * connection from the factory and run one plain query. Every write opens its own connection and a
 * serializable transaction, makes its changes, adds the audit row through InsertAudit, and commits
 * while holding the guard returned by the optional commit gate. Any exception, including a refused
 * guard, rolls the whole transaction back and is rethrown, so the change and its audit row are
 * saved together or not at all.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PharmacyManagement.Application;
namespace PharmacyManagement.Infrastructure.SqlServer {
 public sealed class SqlActiveIngredientRepository:IActiveIngredientRepository {
  /// <summary>
  /// Called once per public method, and the connection it returns is disposed when that method
  /// ends; the constructor rejects a null factory.
  /// </summary>
  private readonly Func<SqlConnection> connectionFactory;
  /// <summary>
  /// Optional; when null, commits go ahead with no guard, and when it returns null for an actor,
  /// AuthorizeCommit refuses the commit.
  /// </summary>
  private readonly Func<OperationActor,IDisposable> commitGate;
  public SqlActiveIngredientRepository(Func<SqlConnection> connectionFactory,Func<OperationActor,IDisposable> commitGate=null){this.connectionFactory=connectionFactory??throw new ArgumentNullException("connectionFactory");this.commitGate=commitGate;}
  /// <summary>
  /// COUNT DISTINCT is needed because the two LEFT JOINs multiply rows: an ingredient with 3
  /// mappings and 2 evidence rows yields 6 joined rows, and the distinct counts give back 3 and 2.
  /// An ingredient with neither gets 0 and 0, since COUNT skips the NULLs from the outer joins.
  /// Active ingredients are listed first, then by Arabic name.
  /// </summary>
  public IReadOnlyList<ActiveIngredientSummary> GetIngredients(OperationActor actor){var r=new List<ActiveIngredientSummary>();using(var c=connectionFactory()){using(var cmd=c.CreateCommand()){cmd.CommandText=@"SELECT ai.ActiveIngredientId, ai.ArabicName, ai.LatinName, ai.IsActive,
COUNT(DISTINCT mai.MedName) AS LinkedMedicineCount,
COUNT(DISTINCT CASE WHEN ev.IsActive=1 THEN ev.EvidenceId END) AS ActiveEvidenceCount
FROM dbo.ActiveIngredientsTb ai
LEFT JOIN dbo.MedicineActiveIngredientsTb mai ON mai.ActiveIngredientId=ai.ActiveIngredientId
LEFT JOIN dbo.ActiveIngredientEvidenceTb ev ON ev.ActiveIngredientId=ai.ActiveIngredientId
GROUP BY ai.ActiveIngredientId,ai.ArabicName,ai.LatinName,ai.IsActive
ORDER BY ai.IsActive DESC,ai.ArabicName;";c.Open();using(var d=cmd.ExecuteReader())while(d.Read())r.Add(new ActiveIngredientSummary{ActiveIngredientId=d.GetGuid(d.GetOrdinal("ActiveIngredientId")),ArabicName=Convert.ToString(d["ArabicName"]),LatinName=Convert.ToString(d["LatinName"]),IsActive=Convert.ToBoolean(d["IsActive"]),LinkedMedicineCount=Convert.ToInt32(d["LinkedMedicineCount"]),ActiveEvidenceCount=Convert.ToInt32(d["ActiveEvidenceCount"])});}}return r;}
  /// <summary>
  /// Names that are NULL, empty or only spaces are left out, so every returned string has visible
  /// text.
  /// </summary>
  public IReadOnlyList<string> GetMedicineNames(OperationActor actor){var names=new List<string>();using(var c=connectionFactory()){using(var cmd=c.CreateCommand()){cmd.CommandText=@"SELECT MedName FROM dbo.MedicineTb1
WHERE MedName IS NOT NULL AND LEN(LTRIM(RTRIM(MedName)))>0 ORDER BY MedName;";c.Open();using(var d=cmd.ExecuteReader())while(d.Read())names.Add(Convert.ToString(d[0]));}}return names;}
  /// <summary>
  /// Active sources come first, newest first within each group. A NULL RetrievedOn becomes null,
  /// while NULL text columns such as Publisher or DeactivatedBy come back as empty strings through
  /// Convert.ToString.
  /// </summary>
  public IReadOnlyList<ActiveIngredientEvidenceRecord> GetEvidence(Guid ingredientId,OperationActor actor){var r=new List<ActiveIngredientEvidenceRecord>();using(var c=connectionFactory()){using(var cmd=c.CreateCommand()){cmd.CommandText=@"SELECT EvidenceId,SourceTitle,Publisher,SourceUrl,RetrievedOn,IsActive,
CreatedBy,CreatedAtUtc,DeactivatedBy
FROM dbo.ActiveIngredientEvidenceTb
WHERE ActiveIngredientId=@Id ORDER BY IsActive DESC,CreatedAtUtc DESC;";cmd.Parameters.Add("@Id",SqlDbType.UniqueIdentifier).Value=ingredientId;c.Open();using(var d=cmd.ExecuteReader())while(d.Read())r.Add(new ActiveIngredientEvidenceRecord{EvidenceId=d.GetGuid(d.GetOrdinal("EvidenceId")),SourceTitle=Convert.ToString(d["SourceTitle"]),Publisher=Convert.ToString(d["Publisher"]),SourceUrl=Convert.ToString(d["SourceUrl"]),RetrievedOn=d["RetrievedOn"]==DBNull.Value?(DateTime?)null:Convert.ToDateTime(d["RetrievedOn"]),IsActive=Convert.ToBoolean(d["IsActive"]),CreatedBy=Convert.ToString(d["CreatedBy"]),CreatedAtUtc=Convert.ToDateTime(d["CreatedAtUtc"]),DeactivatedBy=Convert.ToString(d["DeactivatedBy"])});}}return r;}
  /// <summary>
  /// The primary link comes first, then links by medicine name; a NULL strength becomes null, and a
  /// NULL unit becomes an empty string.
  /// </summary>
  public IReadOnlyList<ActiveIngredientMappingRecord> GetMappings(Guid ingredientId,OperationActor actor){var r=new List<ActiveIngredientMappingRecord>();using(var c=connectionFactory()){using(var cmd=c.CreateCommand()){cmd.CommandText=@"SELECT MedName,StrengthValue,StrengthUnit,IsPrimary,CreatedAtUtc
FROM dbo.MedicineActiveIngredientsTb
WHERE ActiveIngredientId=@Id ORDER BY IsPrimary DESC,MedName;";cmd.Parameters.Add("@Id",SqlDbType.UniqueIdentifier).Value=ingredientId;c.Open();using(var d=cmd.ExecuteReader())while(d.Read())r.Add(new ActiveIngredientMappingRecord{MedicineName=Convert.ToString(d["MedName"]),StrengthValue=d["StrengthValue"]==DBNull.Value?(decimal?)null:Convert.ToDecimal(d["StrengthValue"]),StrengthUnit=Convert.ToString(d["StrengthUnit"]),IsPrimary=Convert.ToBoolean(d["IsPrimary"]),CreatedAtUtc=Convert.ToDateTime(d["CreatedAtUtc"])});}}return r;}
  /// <summary>
  /// UPDLOCK with HOLDLOCK under serializable isolation keeps a lock on the checked name range
  /// until commit. A second create with the same Arabic name therefore waits and then sees the
  /// first row, instead of both passing the check.
  /// </summary>
  public Guid CreateWithEvidence(ActiveIngredientDefinition definition,ActiveIngredientEvidenceInput evidence,OperationActor actor){var id=Guid.NewGuid();using(var c=connectionFactory()){c.Open();using(var tx=c.BeginTransaction(IsolationLevel.Serializable)){try{using(var dup=new SqlCommand(@"SELECT COUNT(1) FROM dbo.ActiveIngredientsTb WITH(UPDLOCK,HOLDLOCK)
WHERE ArabicName=@ArabicName;",c,tx)){dup.Parameters.Add("@ArabicName",SqlDbType.NVarChar,200).Value=definition.ArabicName;if(Convert.ToInt32(dup.ExecuteScalar())>0)throw new InvalidOperationException("توجد مادة فعالة بالاسم العربي نفسه.");}
// An empty Latin name is stored as NULL rather than as an empty string.
using(var cmd=new SqlCommand(@"INSERT dbo.ActiveIngredientsTb
(ActiveIngredientId,ArabicName,LatinName,IsActive) VALUES(@Id,@Arabic,@Latin,1);",c,tx)){cmd.Parameters.Add("@Id",SqlDbType.UniqueIdentifier).Value=id;cmd.Parameters.Add("@Arabic",SqlDbType.NVarChar,200).Value=definition.ArabicName;cmd.Parameters.Add("@Latin",SqlDbType.NVarChar,200).Value=definition.LatinName.Length==0?(object)DBNull.Value:definition.LatinName;cmd.ExecuteNonQuery();}
// The evidence row is inserted with the new id inside the same transaction, so a failure in
// evidence validation leaves no ingredient behind.
AddEvidenceInTransaction(c,tx,id,evidence,actor.UserName);InsertAudit(c,tx,actor,"ActiveIngredientCreated","ActiveIngredient","أضيفت مادة فعالة مع مصدر موثق: "+definition.ArabicName+".");using(AuthorizeCommit(actor)){tx.Commit();}return id;}catch{tx.Rollback();throw;}}}}
  /// <summary>
  /// The existence check locks the ingredient row before the evidence insert, so the ingredient
  /// cannot disappear before commit; the returned id is that of the new evidence row.
  /// </summary>
  public Guid AddEvidence(Guid ingredientId,ActiveIngredientEvidenceInput evidence,OperationActor actor){using(var c=connectionFactory()){c.Open();using(var tx=c.BeginTransaction(IsolationLevel.Serializable)){try{EnsureIngredientExists(c,tx,ingredientId);var id=AddEvidenceInTransaction(c,tx,ingredientId,evidence,actor.UserName);InsertAudit(c,tx,actor,"ActiveIngredientEvidenceAdded","ActiveIngredient","أضيف مصدر موثق للمادة: "+ingredientId.ToString("D")+".");using(AuthorizeCommit(actor)){tx.Commit();}return id;}catch{tx.Rollback();throw;}}}}
  /// <summary>
  /// The IsActive=1 condition makes a second deactivation affect zero rows. Zero rows, whether from
  /// an already inactive or a missing id, throws and rolls back, so no audit row is written for it.
  /// </summary>
  public void DeactivateEvidence(Guid evidenceId,OperationActor actor){using(var c=connectionFactory()){c.Open();using(var tx=c.BeginTransaction(IsolationLevel.Serializable)){try{using(var cmd=new SqlCommand(@"UPDATE dbo.ActiveIngredientEvidenceTb
SET IsActive=0,DeactivatedAtUtc=SYSUTCDATETIME(),DeactivatedBy=@By
WHERE EvidenceId=@Id AND IsActive=1;",c,tx)){cmd.Parameters.Add("@Id",SqlDbType.UniqueIdentifier).Value=evidenceId;cmd.Parameters.Add("@By",SqlDbType.NVarChar,200).Value=actor.UserName;if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("المصدر معطل مسبقًا أو تغير بواسطة مستخدم آخر.");}
InsertAudit(c,tx,actor,"ActiveIngredientEvidenceDeactivated","ActiveIngredient","عُطل مصدر المادة الفعالة: "+evidenceId.ToString("D")+".");using(AuthorizeCommit(actor)){tx.Commit();}}catch{tx.Rollback();throw;}}}}
  /// <summary>
  /// Each call flips the flag in place: an active ingredient becomes inactive and the reverse. An
  /// unknown id affects zero rows and throws.
  /// </summary>
  public void ToggleIngredient(Guid ingredientId,OperationActor actor){using(var c=connectionFactory()){c.Open();using(var tx=c.BeginTransaction(IsolationLevel.Serializable)){try{using(var cmd=new SqlCommand(@"UPDATE dbo.ActiveIngredientsTb
SET IsActive=CASE WHEN IsActive=1 THEN 0 ELSE 1 END WHERE ActiveIngredientId=@Id;",c,tx)){cmd.Parameters.Add("@Id",SqlDbType.UniqueIdentifier).Value=ingredientId;if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("تعذر تغيير حالة المادة الفعالة.");}
InsertAudit(c,tx,actor,"ActiveIngredientToggled","ActiveIngredient","تغيرت حالة مادة فعالة بالمعرف: "+ingredientId.ToString("D")+".");using(AuthorizeCommit(actor)){tx.Commit();}}catch{tx.Rollback();throw;}}}}
  /// <summary>
  /// The ingredient must exist and stays locked, but the medicine name is passed through as given.
  /// </summary>
  public void SaveMapping(ActiveIngredientMappingInput mapping,OperationActor actor){using(var c=connectionFactory()){c.Open();using(var tx=c.BeginTransaction(IsolationLevel.Serializable)){try{EnsureIngredientExists(c,tx,mapping.ActiveIngredientId);
// When the mapping is primary, every link of that medicine loses its primary flag first, this pair
// included, and the upsert then sets it back. This leaves this link as the only primary one for
// the medicine. The locked EXISTS check decides between update and insert without another writer
// slipping in between.
using(var cmd=new SqlCommand(@"IF @IsPrimary=1
 UPDATE dbo.MedicineActiveIngredientsTb SET IsPrimary=0 WHERE MedName=@MedName;
IF EXISTS(SELECT 1 FROM dbo.MedicineActiveIngredientsTb WITH(UPDLOCK,HOLDLOCK)
 WHERE MedName=@MedName AND ActiveIngredientId=@IngredientId)
 UPDATE dbo.MedicineActiveIngredientsTb SET StrengthValue=@Strength,StrengthUnit=@Unit,IsPrimary=@IsPrimary
 WHERE MedName=@MedName AND ActiveIngredientId=@IngredientId;
ELSE INSERT dbo.MedicineActiveIngredientsTb(MedName,ActiveIngredientId,StrengthValue,StrengthUnit,IsPrimary)
 VALUES(@MedName,@IngredientId,@Strength,@Unit,@IsPrimary);",c,tx)){cmd.Parameters.Add("@MedName",SqlDbType.NVarChar,200).Value=mapping.MedicineName;cmd.Parameters.Add("@IngredientId",SqlDbType.UniqueIdentifier).Value=mapping.ActiveIngredientId;
// The strength is sent as decimal(18,3), or NULL when none is given.
var s=cmd.Parameters.Add("@Strength",SqlDbType.Decimal);s.Precision=18;s.Scale=3;s.Value=mapping.StrengthValue.HasValue?(object)mapping.StrengthValue.Value:DBNull.Value;
// The unit is stored only when a strength is present; without a strength it is NULL even if a unit
// was supplied.
cmd.Parameters.Add("@Unit",SqlDbType.NVarChar,30).Value=mapping.StrengthValue.HasValue?(object)mapping.StrengthUnit:DBNull.Value;cmd.Parameters.Add("@IsPrimary",SqlDbType.Bit).Value=mapping.IsPrimary;cmd.ExecuteNonQuery();}
InsertAudit(c,tx,actor,"MedicineActiveIngredientSaved","Medicine","ربطت مادة فعالة بالصنف: "+mapping.MedicineName+".");using(AuthorizeCommit(actor)){tx.Commit();}}catch{tx.Rollback();throw;}}}}
  /// <summary>
  /// A null return when there is no gate is allowed, because a using block accepts null. The
  /// returned guard stays in place until Commit returns and is then disposed.
  /// </summary>
  private IDisposable AuthorizeCommit(OperationActor actor){if(commitGate==null)return null;var guard=commitGate(actor);if(guard==null)throw new UnauthorizedAccessException("تغيرت الجلسة أو الصلاحية قبل اعتماد التغيير.");return guard;}
  /// <summary>
  /// This method runs inside the connection and transaction the caller passes and never commits or
  /// rolls back itself. The title is required and the other fields are optional, each passing
  /// through the validator before any SQL runs. The creator name is trimmed and must be 1 to 200
  /// characters.
  /// </summary>
  public static Guid AddEvidenceInTransaction(SqlConnection connection,SqlTransaction transaction,Guid ingredientId,ActiveIngredientEvidenceInput evidence,string createdBy){if(connection==null||transaction==null||ingredientId==Guid.Empty)throw new ArgumentException("بيانات حفظ المصدر غير مكتملة.");var title=ActiveIngredientInputValidator.RequiredEvidenceTitle(evidence?.SourceTitle);var publisher=ActiveIngredientInputValidator.OptionalPublisher(evidence?.Publisher);var url=ActiveIngredientInputValidator.OptionalEvidenceUrl(evidence?.SourceUrl);var retrieved=ActiveIngredientInputValidator.OptionalRetrievedOn(evidence?.RetrievedOn);var owner=(createdBy??string.Empty).Trim();if(owner.Length==0||owner.Length>200)throw new InvalidOperationException("هوية المستخدم المسجل مطلوبة لحفظ المصدر.");var id=Guid.NewGuid();
// Empty publisher and URL are stored as NULL. The retrieval date keeps only its date part, and the
// fingerprint is built from the same normalized values.
using(var cmd=new SqlCommand(@"INSERT dbo.ActiveIngredientEvidenceTb
(EvidenceId,ActiveIngredientId,SourceTitle,Publisher,SourceUrl,RetrievedOn,SourceFingerprint,IsActive,CreatedBy)
VALUES(@EvidenceId,@IngredientId,@Title,@Publisher,@Url,@RetrievedOn,@Fingerprint,1,@CreatedBy);",connection,transaction)){cmd.Parameters.Add("@EvidenceId",SqlDbType.UniqueIdentifier).Value=id;cmd.Parameters.Add("@IngredientId",SqlDbType.UniqueIdentifier).Value=ingredientId;cmd.Parameters.Add("@Title",SqlDbType.NVarChar,300).Value=title;cmd.Parameters.Add("@Publisher",SqlDbType.NVarChar,200).Value=publisher.Length==0?(object)DBNull.Value:publisher;cmd.Parameters.Add("@Url",SqlDbType.NVarChar,1000).Value=url.Length==0?(object)DBNull.Value:url;cmd.Parameters.Add("@RetrievedOn",SqlDbType.Date).Value=retrieved.HasValue?(object)retrieved.Value.Date:DBNull.Value;cmd.Parameters.Add("@Fingerprint",SqlDbType.Char,64).Value=Fingerprint(title,publisher,url,retrieved);cmd.Parameters.Add("@CreatedBy",SqlDbType.NVarChar,200).Value=owner;cmd.ExecuteNonQuery();}return id;}
  /// <summary>
  /// The count must be exactly 1; an unknown id throws, which rolls back the caller's transaction.
  /// </summary>
  private static void EnsureIngredientExists(SqlConnection connection,SqlTransaction transaction,Guid ingredientId){using(var cmd=new SqlCommand(@"SELECT COUNT(1) FROM dbo.ActiveIngredientsTb WITH(UPDLOCK,HOLDLOCK)
WHERE ActiveIngredientId=@Id;",connection,transaction)){cmd.Parameters.Add("@Id",SqlDbType.UniqueIdentifier).Value=ingredientId;if(Convert.ToInt32(cmd.ExecuteScalar())!=1)throw new InvalidOperationException("المادة الفعالة المحددة لم تعد موجودة.");}}
  /// <summary>
  /// Builds the case-insensitive key stored as SourceFingerprint for an evidence source.
  /// </summary>
  private static string Fingerprint(string title,string publisher,string url,DateTime? retrievedOn){
   // Fields are upper-cased with the invariant culture and joined with pipes, and the date is
   // written as yyyy-MM-dd or left empty. For example, title "who list" with no publisher, URL or
   // date gives "WHO LIST|||".
   var raw=title.ToUpperInvariant()+"|"+publisher.ToUpperInvariant()+"|"+url.ToUpperInvariant()+"|"+(retrievedOn.HasValue?retrievedOn.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture):string.Empty);
   // SHA-256 yields 32 bytes. BitConverter writes them as dash-separated hex pairs, and removing
   // the dashes leaves 64 uppercase hex characters, matching the Char(64) parameter.
   using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-",string.Empty);
  }
  /// <summary>
  /// The audit row uses the caller's transaction, so it is committed or rolled back together with
  /// the change it describes.
  /// </summary>
  private static void InsertAudit(SqlConnection connection,SqlTransaction transaction,OperationActor actor,string action,string entity,string details){using(var cmd=new SqlCommand(@"INSERT INTO dbo.AuditLogTb
(UserName,UserRole,ActionName,EntityName,Details)
VALUES(@UserName,@UserRole,@ActionName,@EntityName,@Details);",connection,transaction)){cmd.Parameters.Add("@UserName",SqlDbType.NVarChar,200).Value=actor.UserName;cmd.Parameters.Add("@UserRole",SqlDbType.NVarChar,50).Value=actor.UserRole;cmd.Parameters.Add("@ActionName",SqlDbType.NVarChar,100).Value=action;cmd.Parameters.Add("@EntityName",SqlDbType.NVarChar,100).Value=entity;cmd.Parameters.Add("@Details",SqlDbType.NVarChar,1000).Value=details;cmd.ExecuteNonQuery();}}
 }
}
