/*
 * Validates and posts one manual stock movement of four kinds (opening stock, adjustment, receipt
 * or issue) through a repository. PrepareRequest is static and builds a new trimmed request after
 * checking kind, quantity sign, unit amount, text lengths and the reference format. Post checks
 * access, takes a trimmed copy of the actor, prepares the request, checks access again with the
 * copy, then requires the repository result to carry the same reference. The request maps its kind
 * to source-type, caption and audit-action strings. The result reports the before, after and delta
 * quantities and whether the movement was already posted.
 */
using System;
using System.Text.RegularExpressions;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application
{
    /// <summary>
    /// Construction does no validation; only the copy returned by PrepareRequest is normalized.
    /// </summary>
    public sealed class InventoryPostRequest
    {
        public InventoryPostRequest(InventoryPostKind kind, string sourceId, string medicineName, int quantity, decimal? unitAmount, string notes)
        {
            Kind = kind; SourceId = sourceId; MedicineName = medicineName; Quantity = quantity; UnitAmount = unitAmount; Notes = notes;
        }
        // Each request is one persistence attempt, so a restored request carries a new identity.
        private readonly string attemptIdentity = Guid.NewGuid().ToString("N");
        public InventoryPostKind Kind { get; }
        public string SourceId { get; }
        public string MedicineName { get; }
        public int Quantity { get; }
        public decimal? UnitAmount { get; }
        public string Notes { get; }
        /// <summary>
        /// Kind, quantity, unit amount, trimmed name and trimmed notes are compared ordinally,
        /// while SourceId and the attempt identity are ignored. Two requests that differ only in
        /// reference therefore match, a null other gives false, and two null names are equal.
        /// </summary>
        public bool HasSameContent(InventoryPostRequest other)
        { return other != null && Kind == other.Kind && Quantity == other.Quantity && UnitAmount == other.UnitAmount && string.Equals(MedicineName?.Trim(), other.MedicineName?.Trim(), StringComparison.Ordinal) && string.Equals(Notes?.Trim(), other.Notes?.Trim(), StringComparison.Ordinal); }
        /// <summary>
        /// Any kind not matched by the first three tests falls through to the opening-stock value;
        /// Caption and AuditAction follow the same order.
        /// </summary>
        public string SourceType { get { return Kind == InventoryPostKind.Adjustment ? "StockAdjustment" : Kind == InventoryPostKind.Receipt ? "StockReceipt" : Kind == InventoryPostKind.Issue ? "StockIssue" : "OpeningStock"; } }
        public string Caption { get { return Kind == InventoryPostKind.Adjustment ? "تسوية مخزون" : Kind == InventoryPostKind.Receipt ? "توريد مخزني يدوي" : Kind == InventoryPostKind.Issue ? "صرف مخزني يدوي" : "رصيد افتتاحي للمخزون"; } }
        public string AuditAction { get { return Kind == InventoryPostKind.Adjustment ? "StockAdjustmentSaved" : Kind == InventoryPostKind.Receipt ? "StockReceiptSaved" : Kind == InventoryPostKind.Issue ? "StockIssueSaved" : "OpeningStockSaved"; } }
    }

    public sealed class InventoryPostResult
    {
        /// <summary>
        /// This overload always reports AlreadyPosted as false.
        /// </summary>
        public InventoryPostResult(string sourceId, int before, int after, int delta) : this(sourceId, before, after, delta, false) { }

        public InventoryPostResult(string sourceId, int before, int after, int delta, bool alreadyPosted)
        {
            SourceId = sourceId; Before = before; After = after; Delta = delta; AlreadyPosted = alreadyPosted;
        }

        public bool AlreadyPosted { get; }
        public string SourceId { get; }
        public int Before { get; }
        public int After { get; }
        public int Delta { get; }
    }

    /// <summary>
    /// Carries the movement reference along with the message and inner exception, so a handler can
    /// tell which movement the error concerns.
    /// </summary>
    public sealed class InventoryPostNotCommittedException : InvalidOperationException
    {
        public InventoryPostNotCommittedException(string sourceId, string message, Exception innerException)
            : base(message, innerException)
        {
            SourceId = sourceId;
        }

        public string SourceId { get; }
    }

    public sealed class InventoryPostService : IInventoryPostService
    {
        private readonly IInventoryPostRepository repository;
        private readonly Func<OperationActor, bool> canPost;
        public InventoryPostService(IInventoryPostRepository repository, Func<OperationActor, bool> canPost)
        { this.repository = repository ?? throw new ArgumentNullException(nameof(repository)); this.canPost = canPost ?? throw new ArgumentNullException(nameof(canPost)); }
        /// <summary>
        /// Whitespace-only names or roles fail here, so Post can call Required on them without
        /// meeting null.
        /// </summary>
        private void Authorize(OperationActor actor)
        { if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) || String.IsNullOrWhiteSpace(actor.UserRole) || !canPost(actor)) throw new UnauthorizedAccessException("لا تملك صلاحية تنفيذ حركة المخزون."); }
        /// <summary>
        /// The value is trimmed before its length is checked. Example: "  AB  " with a maximum of 1
        /// becomes "AB" (length 2) and raises the too-long message.
        /// </summary>
        private static string Required(string value, int maximum, string empty, string tooLong)
        { var t = String.IsNullOrWhiteSpace(value) ? String.Empty : value.Trim(); if (t.Length == 0) throw new InvalidOperationException(empty); if (t.Length > maximum) throw new InvalidOperationException(tooLong); return t; }
        public static InventoryPostRequest PrepareRequest(InventoryPostRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (!Enum.IsDefined(typeof(InventoryPostKind), request.Kind)) throw new InvalidOperationException("نوع حركة المخزون غير صالح.");
            // Opening stock and adjustment accept zero; receipt and issue need a quantity of at
            // least one. Example: a receipt of 0 fails, while an adjustment to 0 passes.
            bool isAbsoluteLevel = request.Kind == InventoryPostKind.OpeningStock || request.Kind == InventoryPostKind.Adjustment;
            if (isAbsoluteLevel ? request.Quantity < 0 : request.Quantity <= 0)
                throw new InvalidOperationException(request.Kind == InventoryPostKind.OpeningStock ? "مخزون أول المدة لا يمكن أن يكون أقل من صفر." : request.Kind == InventoryPostKind.Adjustment ? "الكمية الفعلية لا يمكن أن تكون أقل من صفر." : request.Kind == InventoryPostKind.Receipt ? "كمية التوريد يجب أن تكون أكبر من صفر." : "كمية الصرف يجب أن تكون أكبر من صفر.");
            // Opening stock and adjustment may not carry a unit amount at all. Receipt and issue
            // may omit it or give a value from 0 up to the stated maximum.
            if (request.UnitAmount.HasValue && (isAbsoluteLevel || request.UnitAmount.Value < 0 || request.UnitAmount.Value > 9999999999999999.99m)) throw new InvalidOperationException("مبلغ الوحدة غير صالح أو يتجاوز حد التخزين.");
            // Kind, quantity and unit amount are passed through unchanged, and every text field is
            // trimmed and required. A fresh attempt identity is also generated.
            var prepared = new InventoryPostRequest(
                request.Kind,
                Required(request.SourceId, 50, "مرجع الحركة مطلوب.", "مرجع الحركة يتجاوز حد التخزين."),
                Required(request.MedicineName, 200, "اختر الصنف أولاً.", "اسم الصنف يتجاوز حد التخزين."),
                request.Quantity,
                request.UnitAmount,
                Required(request.Notes, 500, "أدخل سبب الحركة أو مرجعها قبل الاعتماد.", "سبب الحركة يجب ألا يتجاوز 500 حرف."));
            // The format is checked after trimming. Example: "PO-12_a" passes, but "PO 12" fails
            // because of the space.
            if (!Regex.IsMatch(prepared.SourceId, "^[A-Za-z0-9_-]{1,50}$")) throw new InvalidOperationException("مرجع حركة المخزون غير صالح.");
            return prepared;
        }
        /// <summary>
        /// The raw actor is authorized first, then a trimmed copy is authorized after preparation,
        /// so both forms must pass. The result must echo the prepared reference by ordinal
        /// equality, or the call throws even though the repository has already returned.
        /// </summary>
        public InventoryPostResult Post(InventoryPostRequest request, OperationActor actor)
        { Authorize(actor); var capturedActor = new OperationActor { UserName = Required(actor.UserName, 200, "المستخدم مطلوب.", "اسم المستخدم يتجاوز حد التخزين."), UserRole = Required(actor.UserRole, 50, "الدور مطلوب.", "دور المستخدم يتجاوز حد التخزين.") }; var prepared = PrepareRequest(request); Authorize(capturedActor); var result = repository.Post(prepared, capturedActor); if (result == null || result.SourceId != prepared.SourceId) throw new InvalidOperationException("لم تُعد حركة المخزون مرجعًا صالحًا."); return result; }
    }
}
