/*
 * Stores and retrieves batches of import candidates as drafts before any posting, behind the same
 * permission delegate used for approval. SaveBatch re-validates each Draft-mode candidate, rejects
 * repeated source invoices and caps the combined line count. Only then does it hand the whole
 * normalized batch to the repository. Approval later reads drafts back through Get and uses their
 * Status and stored Candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PharmacyManagement.Application
{
    /// <summary>
    /// Answer from the imported-invoice lookup; a non-blank PostedReference marks the source
    /// invoice as already posted.
    /// </summary>
    public sealed class ImportedInvoiceLookupResult
    {
        public string PostedReference { get; set; }
    }
    /// <summary>
    /// Stored draft. The approval service treats only Status "Draft" as still approvable.
    /// </summary>
    public sealed class InvoiceImportDraftRecord { public Guid DraftId { get; set; } public InvoiceImportCandidate Candidate { get; set; } public string CreatedBy { get; set; } public DateTime CreatedAtUtc { get; set; } public string Status { get; set; } public string ApprovedReference { get; set; } }
    public sealed class InvoiceImportDraftSummary { public Guid DraftId { get; set; } public string SourceSystem { get; set; } public string SourceInvoiceId { get; set; } public ImportedInvoiceKind Kind { get; set; } public DateTime InvoiceDate { get; set; } public string PartyName { get; set; } public string Status { get; set; } public DateTime CreatedAtUtc { get; set; } }
    public sealed class InvoiceImportDraftService : IInvoiceImportDraftService
    {
        private readonly IInvoiceImportDraftRepository repository; private readonly Func<OperationActor, bool> canManageImports;
        public InvoiceImportDraftService(IInvoiceImportDraftRepository repository, Func<OperationActor, bool> canManageImports) { this.repository = repository ?? throw new ArgumentNullException("repository"); this.canManageImports = canManageImports ?? throw new ArgumentNullException("canManageImports"); }
        /// <summary>
        /// Every candidate is checked before the repository is called, so a single bad or duplicate
        /// invoice throws before anything in the batch reaches the repository.
        /// </summary>
        public IReadOnlyList<Guid> SaveBatch(IReadOnlyList<InvoiceImportCandidate> candidates, OperationActor actor)
        {
            string userName = RequireActor(actor);
            if (candidates == null || candidates.Count == 0) throw new InvalidOperationException("لا توجد فواتير لحفظها كمسودات.");
            var validated = new List<InvoiceImportCandidate>(candidates.Count); var invoices = new HashSet<string>(StringComparer.OrdinalIgnoreCase); int lineCount = 0;
            foreach (var candidate in candidates)
            {
                if (candidate == null || candidate.Mode != InvoiceImportMode.Draft) throw new InvalidOperationException("الحفظ كمسودة لا يعتمد فاتورة الاستيراد المباشر.");
                var normalized = InvoiceImportValidation.Validate(InvoiceImportMode.Draft, candidate.SourceSystem, candidate.Lines).Single();
                string key = normalized.SourceSystem + "\u001F" + normalized.Kind.ToString() + "\u001F" + normalized.SourceInvoiceId;
                if (!invoices.Add(key)) throw new InvalidOperationException("فاتورة مصدر مكررة في دفعة المسودات.");
                // Lines are summed across the whole batch, not per invoice. The checked sum throws
                // on int overflow, and the total shares the 5,000-row cap used for a single
                // import.
                lineCount = checked(lineCount + normalized.Lines.Count);
                if (lineCount > InvoiceImportValidation.MaximumRows) throw new InvalidOperationException("الحد الأقصى 5,000 سطر في دفعة مسودات واحدة.");
                validated.Add(normalized);
            }
            return repository.SaveBatch(validated.AsReadOnly(), userName);
        }
        public IReadOnlyList<InvoiceImportDraftSummary> ListRecent(OperationActor actor) { RequireActor(actor); return repository.ListRecent(); }
        public InvoiceImportDraftRecord Get(Guid draftId, OperationActor actor) { RequireActor(actor); if (draftId == Guid.Empty) throw new ArgumentException("رقم المسودة غير صالح.", "draftId"); return repository.Get(draftId); }
        /// <summary>
        /// Same trimmed-length and permission rule as the approval service. Returns the trimmed
        /// user name that SaveBatch passes to the repository.
        /// </summary>
        private string RequireActor(OperationActor actor) { if (actor == null || actor.UserName == null || actor.UserRole == null || actor.UserName.Trim().Length == 0 || actor.UserName.Trim().Length > 200 || actor.UserRole.Trim().Length == 0 || actor.UserRole.Trim().Length > 50 || !canManageImports(new OperationActor { UserName = actor.UserName.Trim(), UserRole = actor.UserRole.Trim() })) throw new UnauthorizedAccessException("حفظ ومراجعة مسودات الفواتير متاح للمستخدم المخول فقط."); return actor.UserName.Trim(); }
    }
}
