/*
 * Tracks remaining quantity and cost per inventory lot in UnitLotCostTb within the caller's
 * transaction. Register creates a row from a purchase detail, GetRemainingCost locks and reads it,
 * and Consume and Restore shift both values.
 */
using System;
using System.Data;
using System.Data.SqlClient;
namespace telvitia{internal static class UnitLotCostBridge{
/// <summary>
/// Null means the lot has no cost tracking. A stored quantity that differs from the caller's
/// balance throws.
/// </summary>
internal static decimal? GetRemainingCost(SqlConnection c,SqlTransaction t,Guid id,int remainingQuantity){if(!MedicineUnitInvoiceBridge.Exists(c,t,"UnitLotCostTb"))return null;
using(var cmd=new SqlCommand("SELECT RemainingQuantity,RemainingCost FROM dbo.UnitLotCostTb WITH(UPDLOCK,HOLDLOCK) WHERE LotId=@id",c,t)){cmd.Parameters.Add("@id",SqlDbType.UniqueIdentifier).Value=id;using(var r=cmd.ExecuteReader()){if(!r.Read())return null;if(r.GetInt32(0)!=remainingQuantity) throw new InvalidOperationException("كمية تكلفة الدفعة لا تطابق رصيدها؛ أوقفت العملية.");return r.GetDecimal(1);}}}
internal static void Consume(SqlConnection c,SqlTransaction t,Guid id,int quantity,decimal cost){Move(c,t,id,-quantity,-cost);}
internal static void Restore(SqlConnection c,SqlTransaction t,Guid id,int quantity,decimal cost){Move(c,t,id,quantity,cost);}
/// <summary>
/// Example: a lot at 10 units and 25.00 that is consumed by 3 units and 7.50 becomes 7 units and
/// 17.50. Exactly one row must change.
/// </summary>
private static void Move(SqlConnection c,SqlTransaction t,Guid id,int quantity,decimal cost){if(!MedicineUnitInvoiceBridge.Exists(c,t,"UnitLotCostTb"))return;
using(var cmd=new SqlCommand("UPDATE dbo.UnitLotCostTb SET RemainingQuantity=RemainingQuantity+@q,RemainingCost=RemainingCost+@c WHERE LotId=@id;",c,t)){cmd.Parameters.Add("@id",SqlDbType.UniqueIdentifier).Value=id;cmd.Parameters.Add("@q",SqlDbType.Int).Value=quantity;MedicineUnitInvoiceBridge.Money(cmd,"@c",cost);if(cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("سجل تكلفة الدفعة غير موجود؛ أوقفت العملية دون حركة.");}}
/// <summary>
/// Exactly one lot must match the purchase detail, and the initial and remaining values start
/// equal.
/// </summary>
internal static void Register(SqlConnection c,SqlTransaction t,string detail,int quantity,decimal cost){
using(var cmd=new SqlCommand("INSERT INTO dbo.UnitLotCostTb(LotId,InitialQuantity,InitialCost,RemainingQuantity,RemainingCost)\r\nSELECT LotId,@q,@c,@q,@c FROM dbo.InventoryLotsTb WHERE PurchaseDetailId=@d;",c,t)){cmd.Parameters.Add("@d",SqlDbType.NVarChar,50).Value=detail;cmd.Parameters.Add("@q",SqlDbType.Int).Value=quantity;MedicineUnitInvoiceBridge.Money(cmd,"@c",cost);if(cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("تعذر ربط تكلفة العبوة بدفعتها.");}}
}}
