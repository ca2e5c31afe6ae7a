/*
 * Turns a validated import candidate into a sales or purchase posting request and posts it through
 * the injected invoice operations. InvoiceImportApprovalService first checks the actor's
 * permission. It then returns early when the optional lookup already holds a posted reference for
 * the same kind, source system and invoice ID. Otherwise it hands the candidate to
 * InvoiceImportApprovalMapping, which applies the stricter approval rules and builds the request.
 * Direct approval needs a candidate already in ImportAndApprove mode, while draft approval reloads
 * the stored candidate and re-validates its lines in that mode before posting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PharmacyManagement.Application
{
    /// <summary>
    /// Carries the Arabic text as the exception's Message and keeps the English text alongside in
    /// EnglishMessage, so a caller can pick either language from one throw.
    /// </summary>
    public sealed class InvoiceImportMappingException : InvalidOperationException { public InvoiceImportMappingException(string arabicMessage, string englishMessage) : base(arabicMessage) { EnglishMessage = englishMessage; } public string EnglishMessage { get; private set; } }
    /// <summary>
    /// Stateless rules that decide whether a candidate may be posted and, if so, build the request;
    /// every rejection here is an InvoiceImportMappingException, except a bad actor, which is an
    /// UnauthorizedAccessException.
    /// </summary>
    public static class InvoiceImportApprovalMapping
    {
        /// <summary>
        /// Builds a sales issue request only for a reviewed Sale candidate that has a registered
        /// customer, explicit Cash payment, explicit discount and tax rates, and tax-inclusive
        /// prices. The Length checks assume the non-null, trimmed strings that
        /// InvoiceImportValidation produces.
        /// </summary>
        public static SalesInvoiceIssueRequest Sale(InvoiceImportCandidate candidate, OperationActor actor, Guid? draftId = null)
        {
            Require(candidate, actor, ImportedInvoiceKind.Sale);
            if (candidate.PartyReference.Length == 0 || candidate.PartyPhone.Length == 0) throw new InvoiceImportMappingException("اعتماد البيع المستورد يتطلب معرف عميل مسجلًا وهاتفه من شاشة العملاء.", "The imported sale needs a registered customer ID and phone from the Customers screen.");
            if (candidate.PaymentMethod != "Cash") throw new InvoiceImportMappingException("مسار البيع المستورد الحالي يدعم السداد النقدي الصريح فقط؛ لا تُحوّل فواتير الآجل تلقائيًا.", "Imported sales currently require an explicit Cash payment; credit sales are not converted automatically.");
            // Null discount or tax is rejected here even though validation lets nulls through, and
            // Exclusive or blank price modes are refused for sales.
            if (!candidate.InvoiceDiscountPercent.HasValue || !candidate.TaxRatePercent.HasValue || candidate.PriceTaxMode != "Inclusive") throw new InvoiceImportMappingException("اعتماد البيع يتطلب نسبة خصم وضريبة صريحتين وسعرًا شاملًا للضريبة.", "The imported sale needs explicit discount and tax rates with tax-inclusive prices.");
            decimal gross = 0m; var lines = new List<SalesInvoiceLineRequest>();
            foreach (var row in candidate.Lines)
            {
                // Quantity and price must both be positive whole numbers that fit in an int, so
                // 2.5 units or a zero price stops the whole sale.
                int quantity = Whole(row.Quantity, "كمية البيع", "Sale quantity"); int price = Whole(row.UnitPrice, "سعر البيع", "Sale price");
                // The product is computed in int under checked, so it throws rather than wrapping
                // when it exceeds int range. For example, price 12 × quantity 3 adds 36 to the
                // decimal gross.
                try { gross += checked(price * quantity); } catch (OverflowException) { throw new InvoiceImportMappingException("إجمالي البيع المستورد يتجاوز نطاق الحساب الحالي؛ راجع السعر والكمية.", "The imported sale total exceeds the current calculation range; review price and quantity."); }
                lines.Add(new SalesInvoiceLineRequest { MedicineName = row.MedicineName, Quantity = quantity, DisplayedSellingPrice = price });
            }
            // The discount amount is rounded first, and then the net. For example, gross 1001 at
            // 12.5% gives 125.125, which rounds to 125.13, so net is 875.87. The tax rate is not
            // applied to the total; it travels on the request as ImportTaxRatePercent because
            // prices already include tax.
            decimal discount = candidate.InvoiceDiscountPercent.Value; decimal net = Round(gross - Round(gross * discount / 100m));
            // Validation keeps the discount below 100%, but rounding can still zero the net. For
            // example, gross 1 at 99.999% gives a discount of 1.00 and a net of 0.
            if (net <= 0m) throw new InvoiceImportMappingException("صافي البيع المستورد يجب أن يكون أكبر من صفر.", "The imported sale net total must be greater than zero.");
            return new SalesInvoiceIssueRequest { ImportSourceSystem = candidate.SourceSystem, ImportSourceInvoiceId = candidate.SourceInvoiceId, ImportDraftId = draftId, ImportCurrencyCode = candidate.CurrencyCode, ImportTaxRatePercent = candidate.TaxRatePercent, ImportPriceTaxMode = candidate.PriceTaxMode, CustomerId = candidate.PartyReference, CustomerName = candidate.PartyName, PhoneNumber = candidate.PartyPhone, EmployeeName = actor.UserName.Trim(), Notes = candidate.Notes, InvoiceDate = candidate.InvoiceDate, DiscountPercent = discount, DisplayedGrossTotal = gross, DisplayedNetTotal = net, Lines = lines.AsReadOnly() };
        }
        /// <summary>
        /// Builds a purchase request for a reviewed Purchase candidate. commercialInventory decides
        /// whether each line must carry a batch number.
        /// </summary>
        public static PurchaseInvoiceRequest Purchase(InvoiceImportCandidate candidate, OperationActor actor, bool commercialInventory, Guid? draftId = null)
        {
            Require(candidate, actor, ImportedInvoiceKind.Purchase);
            // A blank payment method passes validation but is refused here; purchases must state
            // Cash or Payable.
            if (candidate.PaymentMethod != "Payable" && candidate.PaymentMethod != "Cash") throw new InvoiceImportMappingException("اعتماد المشتريات يتطلب طريقة سداد صريحة: Cash أو Payable.", "The imported purchase needs an explicit Cash or Payable payment method.");
            // Because the comparisons are lifted over decimal?, a missing discount or tax rate is
            // unequal to 0m and is rejected just like a non-zero one. Only Inclusive or an empty
            // price mode is accepted.
            if (candidate.InvoiceDiscountPercent != 0m || candidate.TaxRatePercent != 0m || (candidate.PriceTaxMode != "Inclusive" && candidate.PriceTaxMode != "")) throw new InvoiceImportMappingException("المشتريات المستوردة ذات الخصم أو الضريبة تحتاج مسارًا محاسبيًا موسعًا قبل الاعتماد.", "Imported purchases with a discount or tax need an expanded accounting path before approval.");
            var lines = new List<PurchaseInvoiceLineRequest>();
            foreach (var row in candidate.Lines)
            {
                // Validation already forces the two dates to appear together, but approval
                // requires them to be present at all.
                if (!row.ProductionDate.HasValue || !row.ExpiryDate.HasValue || (commercialInventory && row.BatchNumber.Length == 0)) throw new InvoiceImportMappingException("بند المشتريات المستورد يحتاج تاريخ إنتاج وانتهاء، ورقم تشغيلة عند تفعيل الدفعات.", "The imported purchase line needs production and expiry dates, and a batch number when lot tracking is enabled.");
                // Dates are cut to midnight with .Date, so any time part from the source is
                // dropped.
                lines.Add(new PurchaseInvoiceLineRequest { LineNumber = row.LineNumber, MedicineName = row.MedicineName, Quantity = Whole(row.Quantity, "كمية المشتريات", "Purchase quantity"), BuyingPrice = Whole(row.UnitPrice, "سعر الشراء", "Purchase price"), ProductionDate = row.ProductionDate.Value.Date, ExpiryDate = row.ExpiryDate.Value.Date, BatchNumber = row.BatchNumber, Gtin = row.Gtin, SerialNumber = row.SerialNumber });
            }
            return new PurchaseInvoiceRequest { ImportSourceSystem = candidate.SourceSystem, ImportSourceInvoiceId = candidate.SourceInvoiceId, ImportDraftId = draftId, ImportCurrencyCode = candidate.CurrencyCode, ImportTaxRatePercent = candidate.TaxRatePercent, ImportPaymentMethod = candidate.PaymentMethod, SupplierName = candidate.PartyName, EmployeeName = actor.UserName.Trim(), ActorRole = actor.UserRole.Trim(), Notes = candidate.Notes, PurchaseDate = candidate.InvoiceDate, CommercialInventoryExpected = commercialInventory, Lines = lines.AsReadOnly() };
        }
        /// <summary>
        /// Mode and kind are checked together, so a Draft candidate, or a Purchase sent to Sale, is
        /// refused before any field is read.
        /// </summary>
        private static void Require(InvoiceImportCandidate candidate, OperationActor actor, ImportedInvoiceKind kind)
        { if (candidate == null || candidate.Mode != InvoiceImportMode.ImportAndApprove || candidate.Kind != kind) throw new InvoiceImportMappingException("اعتماد الفاتورة يتطلب مرشحًا من النوع الصحيح بعد مراجعة صريحة.", "Approval requires an explicitly reviewed invoice candidate of the correct kind."); if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) || String.IsNullOrWhiteSpace(actor.UserRole)) throw new UnauthorizedAccessException("هوية المستخدم الذي يعتمد الاستيراد غير صالحة."); }
        /// <summary>
        /// Rejects zero, negatives, values above int.MaxValue and any fractional part, so
        /// decimal.ToInt32 never rounds or overflows. For example, 3.0 becomes 3, while 3.01
        /// throws.
        /// </summary>
        private static int Whole(decimal value, string field, string englishField) { if (value <= 0m || value > int.MaxValue || decimal.Truncate(value) != value) throw new InvoiceImportMappingException(field + " لا تمثلها قاعدة الفواتير الحالية دون تقريب؛ راجع السطر قبل الاعتماد.", englishField + " cannot be represented by the current invoice database without rounding; review the line before approval."); return decimal.ToInt32(value); }
        /// <summary>
        /// Two decimal places with midpoints pushed away from zero, so 0.125 becomes 0.13 and
        /// -0.125 becomes -0.13.
        /// </summary>
        private static decimal Round(decimal value) { return decimal.Round(value, 2, MidpointRounding.AwayFromZero); }
    }
    /// <summary>
    /// Outcome of one approval. TotalAmount is 0 when an earlier posting was found and nothing new
    /// was issued.
    /// </summary>
    public sealed class InvoiceImportApprovalResult { public ImportedInvoiceKind Kind { get; set; } public string SourceInvoiceId { get; set; } public string PostedReference { get; set; } public decimal TotalAmount { get; set; } public Guid? DraftId { get; set; } }
    public sealed class InvoiceImportApprovalService : IInvoiceImportApprovalService
    {
        /// <summary>
        /// lookup may be null, and then no duplicate check runs before posting; all other
        /// dependencies are required by the constructor.
        /// </summary>
        private readonly ISalesInvoiceOperation sales; private readonly IPurchaseInvoiceOperation purchases; private readonly IPurchaseInventoryModeProvider inventoryMode; private readonly IInvoiceImportDraftService drafts; private readonly Func<OperationActor, bool> canManageImports; private readonly IImportedInvoiceLookup lookup;
        public InvoiceImportApprovalService(ISalesInvoiceOperation sales, IPurchaseInvoiceOperation purchases, IPurchaseInventoryModeProvider inventoryMode, IInvoiceImportDraftService drafts, Func<OperationActor, bool> canManageImports, IImportedInvoiceLookup lookup = null) { this.sales = sales ?? throw new ArgumentNullException("sales"); this.purchases = purchases ?? throw new ArgumentNullException("purchases"); this.inventoryMode = inventoryMode ?? throw new ArgumentNullException("inventoryMode"); this.drafts = drafts ?? throw new ArgumentNullException("drafts"); this.canManageImports = canManageImports ?? throw new ArgumentNullException("canManageImports"); this.lookup = lookup; }
        /// <summary>
        /// Kind is not checked here; the mapping step rejects a candidate whose kind does not match
        /// the branch Post picks.
        /// </summary>
        public InvoiceImportApprovalResult Approve(InvoiceImportCandidate candidate, OperationActor actor) { RequireActor(actor); if (candidate == null || candidate.Mode != InvoiceImportMode.ImportAndApprove) throw new InvalidOperationException("الاعتماد المباشر يتطلب فاتورة معاينة بنمط ImportAndApprove."); return Post(candidate, actor, null); }
        /// <summary>
        /// drafts.Get repeats the actor check. Re-validating the stored lines in ImportAndApprove
        /// mode both re-applies the row rules and gives the candidate the mode that the mapping
        /// requires. Single holds because a stored candidate's rows share one kind and invoice ID,
        /// so they form one group.
        /// </summary>
        public InvoiceImportApprovalResult ApproveDraft(Guid draftId, OperationActor actor) { RequireActor(actor); if (draftId == Guid.Empty) throw new ArgumentException("رقم المسودة غير صالح.", "draftId"); var draft = drafts.Get(draftId, actor); if (draft == null || draft.Status != "Draft") throw new InvalidOperationException("المسودة غير موجودة أو معتمدة سابقًا."); var candidate = InvoiceImportValidation.Validate(InvoiceImportMode.ImportAndApprove, draft.Candidate.SourceSystem, draft.Candidate.Lines).Single(); return Post(candidate, actor, draftId); }
        private InvoiceImportApprovalResult Post(InvoiceImportCandidate candidate, OperationActor actor, Guid? draftId)
        {
            // If this kind, source system and invoice ID already has a non-blank posted reference,
            // that reference is returned and nothing is issued again. A found record with a blank
            // reference falls through to a normal posting.
            if (lookup != null) { var existing = lookup.Find(candidate.Kind == ImportedInvoiceKind.Sale ? "Sale" : "Purchase", candidate.SourceSystem, candidate.SourceInvoiceId); if (existing != null && !String.IsNullOrWhiteSpace(existing.PostedReference)) return new InvoiceImportApprovalResult { Kind = candidate.Kind, SourceInvoiceId = candidate.SourceInvoiceId, PostedReference = existing.PostedReference, TotalAmount = 0m, DraftId = draftId }; }
            if (candidate.Kind == ImportedInvoiceKind.Sale)
            {
                // The sale's reference is the accounting source ID from the issue result, and the
                // reported total is the net after discount.
                var request = InvoiceImportApprovalMapping.Sale(candidate, actor, draftId); var result = sales.Issue(request);
                return new InvoiceImportApprovalResult { Kind = candidate.Kind, SourceInvoiceId = candidate.SourceInvoiceId, PostedReference = result.AccountingSourceId, TotalAmount = result.NetTotal, DraftId = draftId };
            }
            // The inventory mode is read at posting time, so a setting change between drafting and
            // approval changes which purchase lines pass.
            var purchase = InvoiceImportApprovalMapping.Purchase(candidate, actor, inventoryMode.IsCommercialInventoryEnabled(), draftId); var issued = purchases.Issue(purchase);
            return new InvoiceImportApprovalResult { Kind = candidate.Kind, SourceInvoiceId = candidate.SourceInvoiceId, PostedReference = issued.PurchaseId, TotalAmount = issued.TotalAmount, DraftId = draftId };
        }
        /// <summary>
        /// The user name must be 1–200 characters and the role 1–50 characters after trimming. The
        /// permission delegate sees a trimmed copy, so "  admin " is checked as "admin".
        /// </summary>
        private void RequireActor(OperationActor actor) { if (actor == null || actor.UserName == null || actor.UserRole == null || actor.UserName.Trim().Length == 0 || actor.UserName.Trim().Length > 200 || actor.UserRole.Trim().Length == 0 || actor.UserRole.Trim().Length > 50 || !canManageImports(new OperationActor { UserName = actor.UserName.Trim(), UserRole = actor.UserRole.Trim() })) throw new UnauthorizedAccessException("اعتماد فواتير Excel متاح للمستخدم المخول فقط."); }
    }
}
