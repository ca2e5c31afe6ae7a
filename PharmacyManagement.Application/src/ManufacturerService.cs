/*
 * Guards manufacturer reads and writes behind role predicates and normalizes every written record
 * before it reaches the repository. Each public call first builds a trimmed copy of the actor
 * through RequireActor, then passes that copy, not the caller's object, to the predicate and the
 * repository. Reads use canRead and check it again after the repository returns; writes use
 * canManage once. Field values are trimmed and length-checked by Required, which throws
 * InvalidOperationException for empty or overlong values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application;

public sealed class ManufacturerRecord
{
    public string? CompId { get; set; }
    public string? CompName { get; set; }
    public string? CompPhone { get; set; }
    public string? CompAddress { get; set; }
}

/// <summary>
/// A mutable user name and role passed to services for authorization and audit entries; the
/// services in this document work from copies of it.
/// </summary>
public sealed class OperationActor
{
    public string? UserName { get; set; }
    public string? UserRole { get; set; }
}

public sealed class ManufacturerService : IManufacturerService
{
    private readonly IManufacturerRepository repository;
    private readonly Func<OperationActor, bool> canManage;
    private readonly Func<OperationActor, bool> canRead;

    /// <summary>
    /// canRead defaults to canManage, so without a separate read predicate only actors allowed to
    /// manage can list manufacturers.
    /// </summary>
    public ManufacturerService(IManufacturerRepository repository, Func<OperationActor, bool> canManage,
        Func<OperationActor, bool>? canRead = null)
    { this.repository = repository ?? throw new ArgumentNullException(nameof(repository)); this.canManage = canManage ?? throw new ArgumentNullException(nameof(canManage)); this.canRead = canRead ?? canManage; }

    public Task<IReadOnlyList<ManufacturerRecord>> GetAllAsync(OperationActor actor,
        CancellationToken cancellationToken)
    {
        // Authorization and cancellation are checked synchronously, so a denied or cancelled call
        // throws before any Task is returned.
        var capturedActor = RequireActor(actor, canRead);
        cancellationToken.ThrowIfCancellationRequested();
        return ReadAuthorizedManufacturersAsync(capturedActor, cancellationToken);
    }

    private async Task<IReadOnlyList<ManufacturerRecord>> ReadAuthorizedManufacturersAsync(
        OperationActor actor,
        CancellationToken cancellationToken)
    {
        var rows = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The same captured actor is checked again after the await, so a permission withdrawn
        // during the read denies the result.
        if (!canRead(actor))
            throw new UnauthorizedAccessException("تغيرت صلاحية قراءة الموردين أثناء الطلب.");
        if (rows is null) throw new InvalidOperationException("لم يرجع مصدر الموردين نتيجة.");
        // The rows are copied into a new read-only list, so the result does not expose the
        // repository's collection.
        return new List<ManufacturerRecord>(rows).AsReadOnly();
    }

    public void Create(ManufacturerRecord manufacturer, OperationActor actor)
    {
        // Authorization runs before Normalize, so an unauthorized call fails with
        // UnauthorizedAccessException even when the record is invalid.
        var checkedActor = RequireActor(actor);
        repository.Create(Normalize(manufacturer), checkedActor);
    }

    public bool Update(ManufacturerRecord manufacturer, OperationActor actor)
    {
        var checkedActor = RequireActor(actor);
        return repository.Update(Normalize(manufacturer), checkedActor);
    }

    public bool Delete(string? companyId, OperationActor actor)
    {
        var checkedActor = RequireActor(actor);
        // The id gets the same 50-character limit as CompId in Normalize.
        var id = Required(companyId, 50, "رقم الشركة");
        return repository.Delete(id, checkedActor);
    }

    /// <summary>
    /// Returns a new record rather than changing the caller's. All four fields are required, with
    /// limits of 50, 200, 50 and 300 characters after trimming.
    /// </summary>
    private static ManufacturerRecord Normalize(ManufacturerRecord? value)
    {
        if (value is null) throw new ArgumentNullException(nameof(value));
        return new ManufacturerRecord
        {
            CompId = Required(value.CompId, 50, "رقم الشركة"),
            CompName = Required(value.CompName, 200, "اسم الشركة"),
            CompPhone = Required(value.CompPhone, 50, "رقم الهاتف"),
            CompAddress = Required(value.CompAddress, 300, "العنوان")
        };
    }

    private OperationActor RequireActor(OperationActor? actor, Func<OperationActor, bool>? authorize = null)
    {
        // Work only with a snapshot so caller mutation cannot alter authorization and audit data.
        var capturedActor = new OperationActor
        {
            UserName = (actor?.UserName ?? string.Empty).Trim(),
            UserRole = (actor?.UserRole ?? string.Empty).Trim()
        };
        // An empty name or role fails before any predicate runs; when no predicate is passed,
        // canManage decides.
        if (capturedActor.UserName.Length == 0 || capturedActor.UserRole.Length == 0 || !(authorize ?? canManage)(capturedActor))
            throw new UnauthorizedAccessException("لا تملك صلاحية إدارة بيانات الموردين.");
        return capturedActor;
    }

    /// <summary>
    /// Trims first and then checks, so "  abc  " counts as 3 characters and is returned as "abc".
    /// Null and whitespace-only values fail as empty.
    /// </summary>
    private static string Required(string? value, int maximumLength, string fieldName)
    {
        var result = (value ?? string.Empty).Trim();
        if (result.Length == 0) throw new InvalidOperationException(fieldName + " مطلوب.");
        if (result.Length > maximumLength) throw new InvalidOperationException(fieldName + " يتجاوز الحد المسموح (" + maximumLength + ").");
        return result;
    }
}
