/*
 * Defines the read models for the purchase screen and a service that passes its queries to a
 * repository. Text arguments are trimmed and length-checked first. List results go through
 * Complete, so a null list from the repository becomes an error instead of reaching the caller.
 */
using System; using System.Collections.Generic;
namespace PharmacyManagement.Application
{
 public sealed class PurchaseHistoryRecord { public string PurchaseId{get;set;} public string SupplierName{get;set;} public DateTime PurchaseDate{get;set;} public decimal TotalAmount{get;set;} public string EmployeeName{get;set;} public string Notes{get;set;} public bool IsCancelled{get;set;} public string SystemCurrencyCode{get;set;} }
 public sealed class PurchaseHistoryLine { public string MedicineName{get;set;} public decimal BuyingPrice{get;set;} public decimal Quantity{get;set;} public int BaseQuantity{get;set;} public string Unit{get;set;} public decimal TotalAmount{get;set;} public DateTime? ProductionDate{get;set;} public DateTime? ExpiryDate{get;set;} }
 public sealed class PurchaseMedicineSnapshot { public string MedicineName{get;set;} public int StockQuantity{get;set;} public int BuyingPrice{get;set;} public string SupplierName{get;set;} }
 public sealed class PurchaseEmployeeChoice { public string EmployeeId{get;set;} public string EmployeeName{get;set;} }
 /// <summary>
 /// GetMedicineNames passes an empty string to the repository, not null, when no supplier is given.
 /// FindMedicine returns the repository's result without a null check.
 /// </summary>
 public sealed class PurchaseWorkspaceService : IPurchaseWorkspaceService { private readonly IPurchaseWorkspaceRepository repository; public PurchaseWorkspaceService(IPurchaseWorkspaceRepository repository){this.repository=repository??throw new ArgumentNullException("repository");} public IReadOnlyList<PurchaseHistoryRecord> GetHistory()=>Complete(repository.GetHistory(),"سجل المشتريات"); public IReadOnlyList<PurchaseHistoryLine> GetHistoryLines(string purchaseId)=>Complete(repository.GetHistoryLines(Required(purchaseId,50,"رقم فاتورة المشتريات")),"بنود فاتورة المشتريات"); public IReadOnlyList<string> GetSupplierNames()=>Complete(repository.GetSupplierNames(),"قائمة الموردين"); public IReadOnlyList<string> GetMedicineNames(string supplierName=null)=>Complete(repository.GetMedicineNames(Optional(supplierName,200,"اسم المورد")),"قائمة الأدوية"); public IReadOnlyList<PurchaseEmployeeChoice> GetEmployees()=>Complete(repository.GetEmployees(),"قائمة الموظفين"); public PurchaseMedicineSnapshot FindMedicine(string medicineName)=>repository.FindMedicine(Required(medicineName,200,"اسم الدواء"));
 /// <summary>
 /// An empty list passes, and only a null list is rejected. The description is inserted into the
 /// error message.
 /// </summary>
 private static IReadOnlyList<T> Complete<T>(IReadOnlyList<T> value,string description){if(value==null)throw new InvalidOperationException("تعذر تحميل "+description+" بصورة مكتملة.");return value;}
 /// <summary>
 /// Rejects text that is empty after trimming. The 50- and 200-character limits are applied before
 /// the repository is called.
 /// </summary>
 private static string Required(string value,int maximumLength,string fieldName){string text=Optional(value,maximumLength,fieldName);if(text.Length==0)throw new InvalidOperationException(fieldName+" مطلوب.");return text;}
 /// <summary>
 /// Null becomes empty, and the length limit is checked after trimming.
 /// </summary>
 private static string Optional(string value,int maximumLength,string fieldName){string text=(value??string.Empty).Trim();if(text.Length>maximumLength)throw new InvalidOperationException(fieldName+" يتجاوز الحد المسموح ("+maximumLength.ToString()+").");return text;}
 }
}
