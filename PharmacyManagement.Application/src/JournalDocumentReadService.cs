/*
 * Loads a saved journal entry for printing and returns it only if the caller is authorized and the
 * stored lines pass the domain's journal preparation unchanged. JournalDocumentReadService
 * authorizes a copy of the actor, reads through the repository, and authorizes that copy again
 * after the await. It then checks the document's identity, that its lines are complete, and that
 * JournalEntryPreparation.Prepare reproduces each line's debit and credit. JournalDocumentSnapshot
 * and JournalDocumentLine are immutable carriers that the repository fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application;

public sealed class JournalDocumentReadRequest
{
    /// <summary>
    /// Ids of zero or below are rejected at construction, so a request object always holds a
    /// positive id.
    /// </summary>
    public JournalDocumentReadRequest(int id)
    {
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        Id = id;
    }

    public int Id { get; }
}

public sealed class JournalDocumentLine
{
    public JournalDocumentLine(int id, string code, string name, decimal debit, decimal credit,
        string? description, int? center = null, string? centerName = null)
    {
        Id = id; AccountCode = code; AccountName = name; Debit = debit; Credit = credit;
        Description = description; CostCenterId = center; CostCenterName = centerName;
    }

    public int Id { get; }
    public string AccountCode { get; }
    public string AccountName { get; }
    public decimal Debit { get; }
    public decimal Credit { get; }
    public string? Description { get; }
    public int? CostCenterId { get; }
    public string? CostCenterName { get; }
}

public sealed class JournalDocumentSnapshot
{
    /// <summary>
    /// Builds a snapshot with no system currency code.
    /// </summary>
    public JournalDocumentSnapshot(int id, DateTime date, string sourceType, string? sourceId,
        string description, string? createdBy, IEnumerable<JournalDocumentLine> lines)
        : this(id, date, sourceType, sourceId, description, createdBy, lines, null)
    {
    }

    /// <summary>
    /// The currency code is optional. When present it must be non-blank and at most 10 characters
    /// after trimming, and it is stored trimmed and upper-cased, so " usd " becomes "USD".
    /// </summary>
    public JournalDocumentSnapshot(int id, DateTime date, string sourceType, string? sourceId,
        string description, string? createdBy, IEnumerable<JournalDocumentLine> lines,
        string? systemCurrencyCode)
    {
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        if (lines is null) throw new ArgumentNullException(nameof(lines));
        if (systemCurrencyCode is not null && (string.IsNullOrWhiteSpace(systemCurrencyCode)
            || systemCurrencyCode.Trim().Length > 10))
            throw new ArgumentException("عملة القيد المحفوظ غير صالحة.", nameof(systemCurrencyCode));
        SystemCurrencyCode = systemCurrencyCode?.Trim().ToUpperInvariant();
        Id = id; Date = date; SourceType = sourceType; SourceId = sourceId; Description = description;
        CreatedBy = createdBy;
        // The lines are copied into a new read-only list, so later changes to the caller's
        // sequence do not reach the snapshot.
        Lines = new List<JournalDocumentLine>(lines).AsReadOnly();
    }

    public int Id { get; }
    public DateTime Date { get; }
    public string SourceType { get; }
    public string? SourceId { get; }
    public string Description { get; }
    public string? CreatedBy { get; }
    public string? SystemCurrencyCode { get; }
    public IReadOnlyList<JournalDocumentLine> Lines { get; }
}

public sealed class JournalDocumentReadService : IJournalDocumentReadService
{
    private readonly IJournalDocumentReadRepository repository;
    private readonly Func<OperationActor, bool> canRead;

    public JournalDocumentReadService(IJournalDocumentReadRepository repository, Func<OperationActor, bool> canRead)
    {
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        this.canRead = canRead ?? throw new ArgumentNullException(nameof(canRead));
    }

    /// <summary>
    /// A non-blank user name and role are required before the predicate is consulted, so canRead
    /// never sees an actor missing either.
    /// </summary>
    private void Authorize(OperationActor? actor)
    {
        if (actor is null || string.IsNullOrWhiteSpace(actor.UserName) || string.IsNullOrWhiteSpace(actor.UserRole) || !canRead(actor))
            throw new UnauthorizedAccessException("لا تملك صلاحية قراءة القيد المحفوظ.");
    }

    public Task<JournalDocumentSnapshot> LoadAsync(JournalDocumentReadRequest request, OperationActor? actor)
        => LoadAsync(request, actor, CancellationToken.None);

    public async Task<JournalDocumentSnapshot> LoadAsync(JournalDocumentReadRequest request,
        OperationActor? actor, CancellationToken cancellationToken)
    {
        // The actor is copied before the first check, and the same copy is checked again after the
        // load. Edits the caller makes to its own object during the await therefore affect neither
        // check.
        var captured = actor is null ? null : new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
        Authorize(captured);
        // Authorization runs before the null check on request, so an unauthorized caller gets
        // UnauthorizedAccessException even when the request is null.
        if (request is null) throw new ArgumentNullException(nameof(request));
        cancellationToken.ThrowIfCancellationRequested();
        var document = await repository.LoadAsync(request, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // If permission was withdrawn while the repository ran, the loaded document is discarded
        // here.
        Authorize(captured);
        // A document whose Id differs from the requested Id is treated the same as a missing one.
        if (document is null || document.Id != request.Id)
            throw new InvalidOperationException("القيد المحفوظ غير موجود أو لا يطابق طلب الطباعة.");
        // Rejects an empty line list, null lines, non-positive line ids and duplicate ids. For
        // example, ids 3, 5, 5 give two distinct values for three lines and fail.
        if (document.Lines.Count == 0 || document.Lines.Any(line => line is null || line.Id <= 0)
            || document.Lines.Select(line => line.Id).Distinct().Count() != document.Lines.Count)
            throw new InvalidOperationException("سطور القيد المحفوظ غير مكتملة؛ لم تُنشأ معاينة طباعة.");
        // Read through the same domain preparation used by submission and require every saved line to qualify.
        var prepared = JournalEntryPreparation.Prepare(document.Lines.Select(line => new JournalLineValues(
            line.AccountCode, line.Debit, line.Credit, line.Description, line.CostCenterId)));
        // Prepare must return exactly one entry per saved line; any difference in count rejects
        // the document.
        if (prepared.Count != document.Lines.Count)
            throw new InvalidOperationException("القيد المحفوظ يحتوي سطورًا غير صالحة للطباعة.");
        // Lines are compared by index. If Prepare returned 10.00 for a saved debit of 10.005, the
        // values differ and loading fails instead of printing a recalculated amount.
        for (var i = 0; i < prepared.Count; i++)
            if (prepared[i].Debit != document.Lines[i].Debit || prepared[i].Credit != document.Lines[i].Credit)
                throw new InvalidOperationException("دقة القيد المحفوظ غير متوافقة؛ لم يُعد حسابه للطباعة.");
        return document;
    }
}
