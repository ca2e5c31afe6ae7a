/*
 * Looks up medicines by barcode or by free-text query on behalf of an actor. Each kind of lookup
 * has its own predicate, checked before the repository call and again on a copy of the actor
 * afterwards. Both predicates default to denying everyone, so a service built without them rejects
 * every request. Barcodes are trimmed: blank ones return null without a read, and ones over 100
 * characters throw MedicineBarcodeLengthException. Queries over 200 characters throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application;

/// <summary>
/// The 100-character limit in this message matches the check in both barcode lookups.
/// </summary>
public sealed class MedicineBarcodeLengthException : InvalidOperationException
{
    public MedicineBarcodeLengthException()
        : base("الباركود أطول من الحد المدعوم (100 حرف). راجع الباركود المدخل.") { }
}

public sealed class MedicineBarcodeAmbiguityException : InvalidOperationException
{
    /// <summary>
    /// The message is a public constant, so it is available without creating an instance.
    /// </summary>
    public const string UserMessage = "هذا الباركود مرتبط بأكثر من صنف. صحح الباركود من إدارة الأدوية أو اختر الصنف بالاسم؛ لم يتم اختيار أي صنف تلقائياً.";

    public MedicineBarcodeAmbiguityException()
        : base(UserMessage) { }
}

public sealed class MedicineMatch
{
    public string MedicineName { get; }
    public string CompanyName { get; }

    public MedicineMatch(string medicineName, string companyName)
    {
        MedicineName = medicineName;
        CompanyName = companyName;
    }
}

public sealed class MedicineSearchItem
{
    public string? MedName { get; set; }
    public string? Barcode { get; set; }
    public string? CompName { get; set; }
    public decimal? MedQty { get; set; }
    public decimal? Sprice { get; set; }
    public DateTime? ExpDate { get; set; }
    public decimal? NetSold { get; set; }
}

public sealed class MedicineSearchService : IMedicineSearchService
{
    private readonly IMedicineSearchRepository repository;
    private readonly Func<OperationActor, bool> canReadBarcode;
    private readonly Func<OperationActor, bool> canSearch;

    public MedicineSearchService(IMedicineSearchRepository repository,
        Func<OperationActor, bool>? canReadBarcode = null,
        Func<OperationActor, bool>? canSearch = null)
    {
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        // Missing predicates become deny-all rather than allow-all.
        this.canReadBarcode = canReadBarcode ?? (_ => false);
        this.canSearch = canSearch ?? (_ => false);
    }

    public async Task<MedicineMatch?> FindByBarcodeAsync(string? barcode, OperationActor actor,
        CancellationToken cancellationToken)
    {
        // The first check uses the caller's object. The copy taken next is what the post-read
        // check uses, so later edits to the caller's actor do not reach it.
        RequireBarcodeActor(actor);
        var capturedActor = new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
        cancellationToken.ThrowIfCancellationRequested();
        var value = (barcode ?? string.Empty).Trim();
        // Whitespace-only barcodes end here with null and no repository read.
        if (value.Length == 0) return null;
        if (value.Length > 100) throw new MedicineBarcodeLengthException();
        MedicineMatch? match;
        try
        {
            match = await repository.FindByBarcodeAsync(value, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // If the read fails after cancellation was requested, an OperationCanceledException
            // replaces the repository's exception; otherwise the original exception is rethrown.
            cancellationToken.ThrowIfCancellationRequested();
            throw;
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Re-evaluate the nonblocking predicate after the await, not only before the read starts.
        RequireBarcodeActor(capturedActor);
        return match;
    }

    private void RequireBarcodeActor(OperationActor? actor)
    {
        if (actor is null || string.IsNullOrWhiteSpace(actor.UserName) || string.IsNullOrWhiteSpace(actor.UserRole)
            || !canReadBarcode(actor))
            throw new UnauthorizedAccessException("لا تملك صلاحية الوصول إلى بيانات الأدوية.");
    }

    public async Task<IReadOnlyList<MedicineSearchItem>> SearchAsync(
        string? query,
        OperationActor actor,
        CancellationToken cancellationToken)
    {
        RequireSearchActor(actor);
        var capturedActor = new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
        cancellationToken.ThrowIfCancellationRequested();
        // Unlike barcode lookup, an empty query is not cut short; the trimmed empty string is
        // passed to the repository.
        var value = (query ?? string.Empty).Trim();
        if (value.Length > 200)
            throw new InvalidOperationException("عبارة البحث أطول من 200 حرف.");

        var items = await repository.SearchAsync(value, cancellationToken).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        // A permission withdrawn during the search denies the result here.
        RequireSearchActor(capturedActor);
        // The repository's list is returned as is, without copying.
        return items;
    }

    private void RequireSearchActor(OperationActor? actor)
    {
        if (actor is null
            || string.IsNullOrWhiteSpace(actor.UserName)
            || string.IsNullOrWhiteSpace(actor.UserRole)
            || !canSearch(actor))
        {
            throw new UnauthorizedAccessException("لا تملك صلاحية الوصول إلى بيانات الأدوية.");
        }
    }

    /// <summary>
    /// Blank input is tested before trimming here, with the same outcome as the async path: a
    /// whitespace-only barcode returns null.
    /// </summary>
    public MedicineMatch? FindByBarcode(string? barcode, OperationActor actor)
    {
        RequireBarcodeActor(actor);
        var capturedActor = new OperationActor
        {
            UserName = actor.UserName,
            UserRole = actor.UserRole
        };
        if (string.IsNullOrWhiteSpace(barcode)) return null;
        var value = barcode.Trim();
        if (value.Length > 100) throw new MedicineBarcodeLengthException();
        var match = repository.FindByBarcode(value);
        // This synchronous compatibility path has no cancellation token, but it still re-checks authority
        // immediately before releasing stock-derived data to the caller.
        RequireBarcodeActor(capturedActor);
        return match;
    }
}
