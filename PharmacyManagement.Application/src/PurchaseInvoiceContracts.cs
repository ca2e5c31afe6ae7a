/*
 * Defines the data shapes for purchase invoices and their cancellation, together with the
 * validation that prepares a request before it is saved. Normalize checks each line and the
 * invoice header, then returns a new request with trimmed, length-limited text and dates without a
 * time part. CalculateTotal sums a normalized set of lines, using either the integer price times
 * quantity or the unit's gross total.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace PharmacyManagement.Application
{
 public sealed class PurchaseInvoiceLineRequest { public int LineNumber{get;set;} public string DesiredDetailId{get;set;} public string MedicineName{get;set;} public PharmacyManagement.Domain.MedicineUnitSelection Unit{get;set;} public int BuyingPrice{get;set;} public int Quantity{get;set;} public DateTime ProductionDate{get;set;} public DateTime ExpiryDate{get;set;} public string Gtin{get;set;} public string BatchNumber{get;set;} public string SerialNumber{get;set;} }
 public sealed class PurchaseInvoiceRequest { public string ImportSourceSystem { get; set; } public string ImportSourceInvoiceId { get; set; } public Guid? ImportDraftId { get; set; } public string ImportCurrencyCode { get; set; } public string ExpectedSystemCurrencyCode { get; set; } public decimal? ImportTaxRatePercent { get; set; } public string ImportPaymentMethod { get; set; } public string DesiredPurchaseId{get;set;} public string SupplierName{get;set;} public string EmployeeName{get;set;} public string ActorRole{get;set;} public string Notes{get;set;} public DateTime PurchaseDate{get;set;} public bool CommercialInventoryExpected{get;set;} public IReadOnlyList<PurchaseInvoiceLineRequest> Lines{get;set;} }
 public sealed class PurchaseInvoiceLineResult { public int LineNumber{get;set;} public string DetailId{get;set;} }
 public sealed class PurchaseInvoiceResult { public string PurchaseId{get;set;} public decimal TotalAmount{get;set;} public IReadOnlyList<PurchaseInvoiceLineResult> Lines{get;set;} }
 public sealed class PurchaseInvoiceCancellationRequest { public string PurchaseId{get;set;} public string ActorName{get;set;} public string ActorRole{get;set;} public string Reason{get;set;} }
 public sealed class PurchaseInvoiceCancellationOutcome { public string PurchaseId{get;set;} public decimal TotalAmount{get;set;} public int RemovedQuantity{get;set;} }
 public static class PurchaseInvoiceValidation
 {
  public static PurchaseInvoiceRequest Normalize(PurchaseInvoiceRequest request, DateTime today)
  {
   // A null request, or one with no lines, is rejected before any line is read.
   if(request==null)throw new ArgumentNullException("request"); if(request.Lines==null||request.Lines.Count==0)throw new InvalidOperationException("يجب إضافة صنف واحد على الأقل قبل حفظ المشتريات.");
   var lines=new List<PurchaseInvoiceLineRequest>(request.Lines.Count);var numbers=new HashSet<int>();
   foreach(var line in request.Lines){
    if(line==null)throw new InvalidOperationException("يوجد بند مشتريات غير مكتمل.");
    // Line numbers must be positive and unique within the invoice. HashSet.Add returns false when
    // a number repeats.
    if(line.LineNumber<=0||!numbers.Add(line.LineNumber))throw new InvalidOperationException("ترتيب بنود المشتريات غير صالح أو مكرر.");
    // A line without a unit needs a positive buying price. A line with a unit skips the price
    // check, but its BaseQuantity must equal Quantity. Every line needs a positive quantity.
    if((line.Unit==null&&line.BuyingPrice<=0)||line.Quantity<=0||(line.Unit!=null&&line.Unit.BaseQuantity!=line.Quantity))throw new InvalidOperationException("يوجد بند مشتريات بسعر أو كمية غير صحيحة.");
    // The product is discarded. The checked block only makes an int overflow throw here, before
    // CalculateTotal repeats the same multiplication. For example, 100000 × 30000 exceeds
    // int.MaxValue.
    if(line.Unit==null)checked{_=line.BuyingPrice*line.Quantity;}
    // Only calendar dates are compared, and "today" is supplied by the caller.
    if(line.ProductionDate.Date>today.Date)throw new InvalidOperationException("تاريخ الإنتاج لا يمكن أن يكون في المستقبل.");
    // An expiry on the same day as production is rejected.
    if(line.ExpiryDate.Date<=line.ProductionDate.Date)throw new InvalidOperationException("تاريخ الانتهاء يجب أن يكون بعد تاريخ الإنتاج.");
    var batch=Optional(line.BatchNumber,100,"رقم التشغيلة");
    // With batch inventory expected, every line needs a non-empty batch number after trimming.
    if(request.CommercialInventoryExpected&&batch.Length==0)throw new InvalidOperationException("رقم التشغيلة مطلوب لكل بند عند تفعيل مخزون الدفعات.");
    // Builds a new line object, so the caller's lines are left unchanged. Both dates lose their
    // time part here.
    lines.Add(new PurchaseInvoiceLineRequest{LineNumber=line.LineNumber,DesiredDetailId=Optional(line.DesiredDetailId,50,"رقم بند المشتريات"),MedicineName=Required(line.MedicineName,200,"اسم الدواء"),BuyingPrice=line.BuyingPrice,Unit=line.Unit,Quantity=line.Quantity,ProductionDate=line.ProductionDate.Date,ExpiryDate=line.ExpiryDate.Date,Gtin=Optional(line.Gtin,20,"GTIN"),BatchNumber=batch,SerialNumber=Optional(line.SerialNumber,100,"الرقم التسلسلي")});
   }
   // The currency is trimmed and upper-cased, so " usd " becomes "USD".
   var normalizedCurrency = (request.ExpectedSystemCurrencyCode ?? string.Empty).Trim().ToUpperInvariant();
   // Only the letters A to Z are allowed, up to 10 of them. An empty value passes and is later
   // stored as null.
   if (normalizedCurrency.Length > 10 || normalizedCurrency.Any(c => c < 'A' || c > 'Z')) throw new InvalidOperationException("عملة مسودة المشتريات غير صالحة.");
   var normalizedPayment = (request.ImportPaymentMethod ?? string.Empty).Trim();
   // An empty payment method is allowed. Otherwise it must be exactly "Cash" or "Payable",
   // including case.
   if (normalizedPayment.Length > 0 && normalizedPayment != "Cash" && normalizedPayment != "Payable") throw new InvalidOperationException("طريقة سداد المشتريات المستوردة غير مدعومة.");
   // The tax rate may be from 0 to 100 inclusive, or absent.
   if (request.ImportTaxRatePercent.HasValue && (request.ImportTaxRatePercent.Value < 0m || request.ImportTaxRatePercent.Value > 100m)) throw new InvalidOperationException("نسبة ضريبة المشتريات المستوردة غير صالحة.");
   // The import source fields and PurchaseDate are copied without any check, and PurchaseDate
   // keeps its time part.
   return new PurchaseInvoiceRequest{ImportSourceSystem = request.ImportSourceSystem, ImportSourceInvoiceId = request.ImportSourceInvoiceId, ImportDraftId = request.ImportDraftId, ImportCurrencyCode = request.ImportCurrencyCode, ExpectedSystemCurrencyCode = normalizedCurrency.Length == 0 ? null : normalizedCurrency, ImportTaxRatePercent = request.ImportTaxRatePercent, ImportPaymentMethod = normalizedPayment, DesiredPurchaseId=Optional(request.DesiredPurchaseId,50,"رقم فاتورة المشتريات"),SupplierName=Required(request.SupplierName,200,"المورد"),EmployeeName=Required(request.EmployeeName,200,"الموظف"),ActorRole=Optional(request.ActorRole,50,"الدور"),Notes=Optional(request.Notes,1000,"الملاحظات"),PurchaseDate=request.PurchaseDate,CommercialInventoryExpected=request.CommercialInventoryExpected,Lines=lines.AsReadOnly()};
  }
  /// <summary>
  /// Each line without a unit adds its int product, computed with overflow checking. Each line with
  /// a unit adds Unit.GrossTotal. For example, 25 × 4 plus a unit gross of 50 gives 150. A total of
  /// zero or less throws.
  /// </summary>
  public static decimal CalculateTotal(IReadOnlyList<PurchaseInvoiceLineRequest> lines){decimal total=0m;foreach(var line in lines)total+=line.Unit==null?checked(line.BuyingPrice*line.Quantity):line.Unit.GrossTotal;if(total<=0m)throw new InvalidOperationException("إجمالي المشتريات يجب أن يكون أكبر من صفر.");return total;}
  /// <summary>
  /// Trims and length-checks the value the same way as Optional, then rejects a result that is
  /// empty.
  /// </summary>
  private static string Required(string value,int maximumLength,string fieldName){string text=Optional(value,maximumLength,fieldName);if(text.Length==0)throw new InvalidOperationException(fieldName+" مطلوب.");return text;}
  /// <summary>
  /// The length limit applies after trimming, and null becomes an empty string.
  /// </summary>
  private static string Optional(string value,int maximumLength,string fieldName){string text=(value??string.Empty).Trim();if(text.Length>maximumLength)throw new InvalidOperationException(fieldName+" يتجاوز الحد المسموح ("+maximumLength.ToString()+").");return text;}
 }
}
