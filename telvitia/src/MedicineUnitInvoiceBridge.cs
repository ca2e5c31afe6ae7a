/*
 * Connects pharmacy invoices to a per-medicine unit catalog in SQL Server. It lists a medicine's
 * priced units for entry, rechecks a chosen unit against the locked catalog before saving, stores
 * a unit snapshot per line, and reads snapshots back with checks against the invoice line. Writes
 * and checks run on the caller's connection and transaction, and RequireSchema gates them on a
 * migration-readiness query. Source maps each document kind to its line table and key column for
 * both SaveSnapshot and ReadSnapshot. MedicineUnitPresentationContext records the session and
 * connection a saved invoice was opened under.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Domain;
namespace telvitia{internal static class MedicineUnitInvoiceBridge{private const string UnitInvoiceSchemaSql="SELECT CASE WHEN OBJECT_ID(N'dbo.InvoiceUnitSnapshotsTb',N'U') IS NOT NULL\r\nAND COL_LENGTH(N'dbo.BillsTb1',N'UnitSnapshotRequired') IS NOT NULL AND COL_LENGTH(N'dbo.PurchaseDetailsTb',N'UnitSnapshotRequired') IS NOT NULL AND COL_LENGTH(N'dbo.SalesInvoiceLinesTb',N'UnitSnapshotRequired') IS NOT NULL\r\nAND EXISTS(SELECT 1 FROM sys.extended_properties WHERE class=0 AND name=N'PharmacyManagement.UnitInvoiceVersion' AND CONVERT(nvarchar(20),value)=N'1')\r\nAND (SELECT COUNT(*) FROM sys.columns WHERE object_id IN(OBJECT_ID(N'dbo.BillsTb1'),OBJECT_ID(N'dbo.PurchaseDetailsTb')) AND name IN(N'Sprice',N'BuyingPrice',N'TotalAmount') AND TYPE_NAME(system_type_id)=N'decimal' AND precision=18 AND scale=2)=4\r\nTHEN 1 ELSE 0 END;";
/// <summary>
/// The connection string of a fresh, unopened connection serves as the database identity that
/// MedicineUnitPresentationContext captures and later compares.
/// </summary>
internal static string ConnectionIdentity(){using(SqlConnection c=Database.CreateConnection()){return c.ConnectionString;}}
/// <summary>
/// Loads the snapshot for each line key of a saved invoice on the connection string captured in
/// origin, with no transaction. Session and connection are checked before and after the reads, so a
/// logout, role change or database switch during loading fails instead of returning data. Lines
/// without a snapshot map to null, and a repeated key makes Dictionary.Add throw.
/// </summary>
internal static Dictionary<string,MedicineUnitSelection> ReadSavedPresentation(string kind,string[] keys,MedicineUnitPresentationContext origin){if(!origin.IsCurrent) throw new InvalidOperationException("تغير أصل الفاتورة المحفوظة؛ أعد فتحها من السجل.");
var result=new Dictionary<string,MedicineUnitSelection>(StringComparer.Ordinal);
using(var c=new SqlConnection(origin.ConnectionString)){c.Open();foreach(var key in keys) result.Add(key,ReadSnapshot(c,null,kind,key));}
if(!origin.IsCurrent) throw new InvalidOperationException("تغير أصل الفاتورة أثناء تحميل لقطتها؛ الطباعة محظورة.");return result;}
/// <summary>
/// Requires an authenticated session with Sales or Purchases access. Each returned unit is a
/// selection of one entered unit priced at its catalog price, base unit first, then by
/// DisplayOrder.
/// </summary>
internal static IReadOnlyList<MedicineUnitSelection> ReadUnits(string medicine,bool selling){if(!SessionContext.IsAuthenticated || (!PermissionService.CanOpen(AppPermission.Sales) && !PermissionService.CanOpen(AppPermission.Purchases))) throw new UnauthorizedAccessException("صلاحية قراءة وحدات الصنف مطلوبة.");
var items=new List<MedicineUnitSelection>();
// Repeatable read keeps the rows read here stable until commit, so the definition check and the
// unit list see the same catalog.
using(var c=Database.CreateConnection()){c.Open();using(var t=c.BeginTransaction(IsolationLevel.RepeatableRead)){
// Without the catalog table no medicine has units, and an empty list is returned.
if(!Exists(c,t,"MedicineUnitCatalogTb")){t.Commit();return items.AsReadOnly();}
bool isDefined;
// The medicine counts as defined only when exactly one catalog row matches; with any other count
// the schema check and the empty-result check below are skipped.
using(var exists=new SqlCommand("SELECT COUNT(*) FROM dbo.MedicineUnitCatalogTb WHERE MedName=@m",c,t)){exists.Parameters.Add("@m",SqlDbType.NVarChar,200).Value=medicine;isDefined=Convert.ToInt32(exists.ExecuteScalar())==1;}
if(isDefined) RequireSchema(c,t);
// Column 4 or 5 gives the selling or buying price. Units whose chosen price is zero or less are
// left out, so a unit priced only for buying is hidden from sales.
using(var cmd=new SqlCommand("SELECT U.UnitId,C.Revision,U.UnitName,U.BaseUnitsPerUnit,U.SellingPrice,U.BuyingPrice,C.CurrencyCode\r\nFROM dbo.MedicineUnitCatalogTb C JOIN dbo.MedicineUnitsTb U ON U.CatalogId=C.CatalogId\r\nWHERE C.MedName=@m AND U.IsActive=1 ORDER BY CASE WHEN U.UnitId=C.BaseUnitId THEN 0 ELSE 1 END,U.DisplayOrder;",c,t)){cmd.Parameters.Add("@m",SqlDbType.NVarChar,200).Value=medicine;using(var r=cmd.ExecuteReader()){while(r.Read()){var price=r.GetDecimal(selling?4:5);if(price>0m) items.Add(new MedicineUnitSelection(r.GetGuid(0),r.GetInt64(1),r.GetString(2),r.GetInt32(3),1m,price,price,r.GetString(6)));}}}
// A defined medicine left with no priced unit is treated as a catalog setup error.
if(isDefined && items.Count==0) throw new InvalidOperationException("لا توجد وحدة بسعر صالح لهذا الصنف؛ راجع إعداد وحداته.");
t.Commit();
}}return items.AsReadOnly();}
/// <summary>
/// Tells whether a dbo user table exists, passing the name to OBJECT_ID as a parameter.
/// </summary>
internal static bool Exists(SqlConnection c,SqlTransaction t,string table){using(var cmd=new SqlCommand("SELECT CASE WHEN OBJECT_ID(@n,N'U') IS NULL THEN 0 ELSE 1 END",c,t)){cmd.Parameters.Add("@n",SqlDbType.NVarChar,256).Value="dbo."+table;return Convert.ToInt32(cmd.ExecuteScalar())==1;}}
/// <summary>
/// Throws unless UnitInvoiceSchemaSql returns 1. That requires the snapshot table,
/// UnitSnapshotRequired on all three line tables, a database-level property marking unit invoice
/// version 1, and exactly four of the listed price columns in BillsTb1 and PurchaseDetailsTb typed
/// decimal(18,2).
/// </summary>
internal static void RequireSchema(SqlConnection c,SqlTransaction t){using(var cmd=new SqlCommand(UnitInvoiceSchemaSql,c,t)){if(Convert.ToInt32(cmd.ExecuteScalar())!=1) throw new InvalidOperationException("مخطط فواتير الوحدات غير جاهز؛ لم تحفظ أي حركة. يلزم تطبيق ترحيل الوحدات المعتمد أولًا.");}}
/// <summary>
/// Same gate as RequireSchema for async callers; the token can cancel the query.
/// </summary>
internal static async Task RequireSchemaAsync(SqlConnection c,SqlTransaction t,CancellationToken token){using(var cmd=new SqlCommand(UnitInvoiceSchemaSql,c,t)){if(Convert.ToInt32(await cmd.ExecuteScalarAsync(token).ConfigureAwait(false))!=1) throw new InvalidOperationException("مخطط فواتير الوحدات غير جاهز؛ لم تحفظ أي حركة. يلزم تطبيق ترحيل الوحدات المعتمد أولًا.");}}
/// <summary>
/// Rechecks a previously chosen unit against the catalog inside the saving transaction. A null unit
/// means a line without units and passes. The caller's base quantity and currency must match the
/// selection.
/// </summary>
internal static void ValidateQuote(SqlConnection c,SqlTransaction t,string medicine,MedicineUnitSelection unit,bool selling,int baseQuantity,string currency){if(unit==null)return;RequireSchema(c,t);
if(unit.BaseQuantity!=baseQuantity || !string.Equals(unit.CurrencyCode,currency,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("كمية أو عملة وحدة الفاتورة غير مطابقة؛ راجع البند.");
// UPDLOCK with HOLDLOCK keeps the catalog and unit rows locked until the transaction ends, so the
// price confirmed here cannot change before the invoice commits.
using(var cmd=new SqlCommand("SELECT C.Revision,U.UnitName,U.BaseUnitsPerUnit,U.SellingPrice,U.BuyingPrice,C.CurrencyCode\r\nFROM dbo.MedicineUnitCatalogTb C WITH(UPDLOCK,HOLDLOCK) JOIN dbo.MedicineUnitsTb U WITH(UPDLOCK,HOLDLOCK) ON U.CatalogId=C.CatalogId\r\nWHERE C.MedName=@m AND U.UnitId=@id AND U.IsActive=1;",c,t)){cmd.Parameters.Add("@m",SqlDbType.NVarChar,200).Value=medicine;cmd.Parameters.Add("@id",SqlDbType.UniqueIdentifier).Value=unit.UnitId;
// A missing or inactive unit, or any difference in revision, name, factor, chosen price or
// currency, rejects the line.
using(var r=cmd.ExecuteReader()){if(!r.Read()||r.GetInt64(0)!=unit.CatalogRevision||r.GetString(1)!=unit.Name||r.GetInt32(2)!=unit.BaseUnitsPerUnit||r.GetDecimal(selling?3:4)!=unit.CatalogPrice||!string.Equals(r.GetString(5),unit.CurrencyCode,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("تغيرت وحدة الصنف أو سعرها منذ إضافته؛ حدّث البند قبل الاعتماد. لم تحفظ الفاتورة.");}}}
/// <summary>
/// Writes one line's snapshot and then flags its source row, both in the caller's transaction, so a
/// throw after the insert lets the caller roll it back.
/// </summary>
internal static void SaveSnapshot(SqlConnection c,SqlTransaction t,string kind,string key,string medicine,MedicineUnitSelection unit){if(unit==null)return;RequireSchema(c,t);
using(var cmd=new SqlCommand("INSERT INTO dbo.InvoiceUnitSnapshotsTb\r\n(DocumentKind,LineKey,MedName,UnitId,CatalogRevision,UnitName,BaseUnitsPerUnit,EnteredQuantity,UnitPrice,CatalogPrice,CurrencyCode,BaseQuantity,GrossTotal)\r\nVALUES(@k,@key,@m,@id,@rev,@n,@f,@q,@p,@cp,@c,@b,@g);",c,t)){
// EnteredQuantity is sent with three decimals and the money values with two.
cmd.Parameters.Add("@k",SqlDbType.NVarChar,30).Value=kind;cmd.Parameters.Add("@key",SqlDbType.NVarChar,50).Value=key;cmd.Parameters.Add("@m",SqlDbType.NVarChar,200).Value=medicine;cmd.Parameters.Add("@id",SqlDbType.UniqueIdentifier).Value=unit.UnitId;cmd.Parameters.Add("@rev",SqlDbType.BigInt).Value=unit.CatalogRevision;cmd.Parameters.Add("@n",SqlDbType.NVarChar,50).Value=unit.Name;cmd.Parameters.Add("@f",SqlDbType.Int).Value=unit.BaseUnitsPerUnit;Money(cmd,"@q",unit.EnteredQuantity,3);Money(cmd,"@p",unit.UnitPrice);Money(cmd,"@cp",unit.CatalogPrice);cmd.Parameters.Add("@c",SqlDbType.NVarChar,10).Value=unit.CurrencyCode;cmd.Parameters.Add("@b",SqlDbType.Int).Value=unit.BaseQuantity;Money(cmd,"@g",unit.GrossTotal);cmd.ExecuteNonQuery();
// Table and column come only from Source's fixed names. Exactly one row must be flagged; otherwise
// the line key does not exist.
string table,column;Source(kind,out table,out column);using(var mark=new SqlCommand("UPDATE dbo."+table+" SET UnitSnapshotRequired=1 WHERE "+column+"=@key",c,t)){mark.Parameters.Add("@key",SqlDbType.NVarChar,50).Value=key;if(mark.ExecuteNonQuery()!=1) throw new InvalidOperationException("بند الفاتورة غير موجود لربط الوحدة.");}}}
/// <summary>
/// Both commercial kinds share SalesInvoiceLinesTb, and any unlisted kind throws.
/// </summary>
private static void Source(string kind,out string table,out string column){switch(kind){case "Sale":table="BillsTb1";column="BillId";break;case "Purchase":table="PurchaseDetailsTb";column="DetailId";break;case "CommercialSale":case "CommercialReturn":table="SalesInvoiceLinesTb";column="LineId";break;default:throw new InvalidOperationException("نوع لقطة الوحدة غير صالح.");}}
/// <summary>
/// Returns null when a line has no snapshot and is not flagged as needing one. t may be null for
/// reads outside a transaction.
/// </summary>
internal static MedicineUnitSelection ReadSnapshot(SqlConnection c,SqlTransaction t,string kind,string key){MedicineUnitSelection unit=null;
// The selection rebuilt from the stored fields must reproduce the stored BaseQuantity and
// GrossTotal, so a snapshot whose totals disagree with its own quantity and price is rejected.
string snapshotMedicine=null;if(Exists(c,t,"InvoiceUnitSnapshotsTb")){using(var snapshot=new SqlCommand("SELECT UnitId,CatalogRevision,UnitName,BaseUnitsPerUnit,EnteredQuantity,UnitPrice,CatalogPrice,CurrencyCode,BaseQuantity,GrossTotal,MedName\r\nFROM dbo.InvoiceUnitSnapshotsTb WHERE DocumentKind=@k AND LineKey=@key;",c,t)){snapshot.Parameters.Add("@k",SqlDbType.NVarChar,30).Value=kind;snapshot.Parameters.Add("@key",SqlDbType.NVarChar,50).Value=key;using(var r=snapshot.ExecuteReader()){if(r.Read()){snapshotMedicine=r.GetString(10);unit=new MedicineUnitSelection(r.GetGuid(0),r.GetInt64(1),r.GetString(2),r.GetInt32(3),r.GetDecimal(4),r.GetDecimal(5),r.GetDecimal(6),r.GetString(7));if(unit.BaseQuantity!=r.GetInt32(8)||unit.GrossTotal!=r.GetDecimal(9)) throw new InvalidOperationException("لقطة وحدة الفاتورة لا تطابق كميتها أو قيمتها المحفوظة.");}}}
}
string table,column;Source(kind,out table,out column);bool aware;
using(var exists=new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,N'UnitSnapshotRequired') IS NULL THEN 0 ELSE 1 END",c,t)){exists.Parameters.Add("@t",SqlDbType.NVarChar,256).Value="dbo."+table;aware=Convert.ToInt32(exists.ExecuteScalar())==1;}
// A line table without the flag column, and with no snapshot, is read as a line without units.
if(!aware&&unit==null) return null;
var priceColumn=kind=="Sale"?"Sprice":kind=="Purchase"?"BuyingPrice":"UnitPrice";
// When the flag column is absent, a constant false takes its place so the reader layout stays the
// same. A missing source row is an error only if a snapshot refers to it.
using(var cmd=new SqlCommand("SELECT MedName,"+priceColumn+",Quantity,"+(aware?"UnitSnapshotRequired":"CAST(0 AS bit)")+" FROM dbo."+table+" WHERE "+column+"=@key",c,t)){cmd.Parameters.Add("@key",SqlDbType.NVarChar,50).Value=key;using(var r=cmd.ExecuteReader()){if(!r.Read()){if(unit!=null)throw new InvalidOperationException("بند مصدر لقطة الوحدة غير موجود.");return null;}
// A flagged line without its snapshot throws rather than being read as a plain base-unit line.
if(r.GetBoolean(3)&&unit==null)throw new InvalidOperationException("لقطة وحدة الفاتورة مفقودة؛ أوقفت القراءة لمنع تفسيرها كوحدة قديمة.");
// Sale and purchase lines store quantity in base units, while commercial lines store the entered
// quantity.
if(unit!=null&&(!string.Equals(r.GetString(0),snapshotMedicine,StringComparison.Ordinal)||Convert.ToDecimal(r[1])!=unit.UnitPrice||Convert.ToDecimal(r[2])!=(kind=="Sale"||kind=="Purchase"?unit.BaseQuantity:unit.EnteredQuantity)))throw new InvalidOperationException("لقطة الوحدة لا تطابق كمية أو سعر بند الفاتورة المحفوظ.");}}
return unit;}
/// <summary>
/// Adds a decimal(18, scale) parameter; scale defaults to 2 for money.
/// </summary>
internal static void Money(SqlCommand cmd,string name,decimal value,byte scale=2){var p=cmd.Parameters.Add(name,SqlDbType.Decimal);p.Precision=18;p.Scale=scale;p.Value=value;}
}
/// <summary>
/// Records the user, role, session revision and database under which a saved invoice was opened.
/// </summary>
internal sealed class MedicineUnitPresentationContext{
internal readonly string ConnectionString;internal readonly string Reference;internal readonly string Rows;private readonly long revision;private readonly string user;private readonly string role;
internal MedicineUnitPresentationContext(string reference,string rows){Reference=reference;Rows=rows;revision=SessionContext.CurrentSessionRevision;user=SessionContext.CurrentUser;role=SessionContext.CurrentRole;ConnectionString=MedicineUnitInvoiceBridge.ConnectionIdentity();}
private MedicineUnitPresentationContext(MedicineUnitPresentationContext origin,string reference,string rows){Reference=reference;Rows=rows;revision=origin.revision;user=origin.user;role=origin.role;ConnectionString=origin.ConnectionString;}
/// <summary>
/// The new context keeps this one's captured session, user, role and connection rather than reading
/// them again.
/// </summary>
internal MedicineUnitPresentationContext WithDocument(string reference,string rows){return new MedicineUnitPresentationContext(this,reference,rows);}
/// <summary>
/// True only while signed in with the same session revision, user, role and connection string.
/// </summary>
internal bool IsCurrent{get{return SessionContext.IsAuthenticated&&revision==SessionContext.CurrentSessionRevision&&user==SessionContext.CurrentUser&&role==SessionContext.CurrentRole&&string.Equals(ConnectionString,MedicineUnitInvoiceBridge.ConnectionIdentity(),StringComparison.Ordinal);}}
internal bool Matches(string reference,string rows){return IsCurrent&&string.Equals(Reference,reference,StringComparison.Ordinal)&&string.Equals(Rows,rows,StringComparison.Ordinal);}}}
