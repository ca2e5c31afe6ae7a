/*
 * Defines the catalog row types, a composite item key, a validated search request, and a read
 * service for branches, groups, units and items. Every read follows one order: cancellation check,
 * Authorize on a name-and-role copy, provider call, cancellation check, and Recheck on the same
 * copy. List reads are copied through Snapshot, which rejects null lists and null rows.
 * Single-item lookups return the provider's item unchanged, null included, and CountAsync rejects
 * a negative count. Search and count take the same request type, so a caller can page through
 * items and get a total with matching filters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application;

/// <summary>
/// Identifies one catalog item by serial, id, branch and replication code. The code must be
/// non-null and at most 200 characters, but may be empty. The numeric parts are not checked.
/// </summary>
public sealed class ItemCatalogKey
{
    public ItemCatalogKey(
        long serial,
        long id,
        int branch,
        string replicationCode)
    {
        if (replicationCode == null)
        {
            throw new ArgumentNullException(nameof(replicationCode));
        }

        if (replicationCode.Length > 200)
        {
            throw new ArgumentOutOfRangeException(nameof(replicationCode));
        }

        Serial = serial;
        Id = id;
        Branch = branch;
        ReplicationCode = replicationCode;
    }

    public long Serial { get; private set; }

    public long Id { get; private set; }

    public int Branch { get; private set; }

    public string ReplicationCode { get; private set; }
}

/// <summary>
/// Unlike the key, the replication code here must contain a non-whitespace character. An empty or
/// blank code throws ArgumentException.
/// </summary>
public sealed class ItemCatalogBranch
{
    public ItemCatalogBranch(
        long id,
        string? name,
        string? replicationCode,
        int branch,
        bool isDefault,
        bool isActive)
    {
        if (string.IsNullOrWhiteSpace(replicationCode))
        {
            throw new ArgumentException(
                "Replication metadata is required.",
                nameof(replicationCode));
        }

        Id = id;
        Name = name;
        ReplicationCode = replicationCode;
        Branch = branch;
        IsDefault = isDefault;
        IsActive = isActive;
    }

    public long Id { get; private set; }

    public string? Name { get; private set; }

    public string ReplicationCode { get; private set; }

    public int Branch { get; private set; }

    public bool IsDefault { get; private set; }

    public bool IsActive { get; private set; }
}

/// <summary>
/// No checks. ParentId is an int while Id is a long, and both are stored as passed.
/// </summary>
public sealed class ItemCatalogGroup
{
    public ItemCatalogGroup(
        long id,
        string? name,
        string? nameEn,
        int? parentId)
    {
        Id = id;
        Name = name;
        NameEn = nameEn;
        ParentId = parentId;
    }

    public long Id { get; private set; }

    public string? Name { get; private set; }

    public string? NameEn { get; private set; }

    public int? ParentId { get; private set; }
}

public sealed class ItemCatalogUnit
{
    public ItemCatalogUnit(
        long id,
        string? name,
        bool isDefault,
        bool isActive)
    {
        Id = id;
        Name = name;
        IsDefault = isDefault;
        IsActive = isActive;
    }

    public long Id { get; private set; }

    public string? Name { get; private set; }

    public bool IsDefault { get; private set; }

    public bool IsActive { get; private set; }
}

/// <summary>
/// The key is required, and every other field is stored as passed. IsDeleted is a nullable flag.
/// </summary>
public sealed class ItemCatalogItem
{
    public ItemCatalogItem(
        ItemCatalogKey key,
        string? symbol,
        string? nameEn,
        string? barcode,
        long? groupId,
        long? unitId,
        bool? isDeleted,
        double? purchasePrice,
        double? salePrice,
        double? tax,
        double? discount,
        double? stockQuantity)
    {
        Key = key ?? throw new ArgumentNullException(nameof(key));
        Symbol = symbol;
        NameEn = nameEn;
        Barcode = barcode;
        GroupId = groupId;
        UnitId = unitId;
        IsDeleted = isDeleted;
        PurchasePrice = purchasePrice;
        SalePrice = salePrice;
        Tax = tax;
        Discount = discount;
        StockQuantity = stockQuantity;
    }

    public ItemCatalogKey Key { get; private set; }

    public string? Symbol { get; private set; }

    public string? NameEn { get; private set; }

    public string? Barcode { get; private set; }

    public long? GroupId { get; private set; }

    public long? UnitId { get; private set; }

    public bool? IsDeleted { get; private set; }

    public double? PurchasePrice { get; private set; }

    public double? SalePrice { get; private set; }

    public double? Tax { get; private set; }

    public double? Discount { get; private set; }

    public double? StockQuantity { get; private set; }
}

public sealed class ItemCatalogSearchRequest
{
    public ItemCatalogSearchRequest(
        int branch,
        string? searchText,
        long? groupId,
        long? unitId,
        int take = 50,
        int skip = 0)
    {
        // Null becomes empty, and the text is trimmed before the length check. For example, two
        // spaces, then abc, then two spaces stores abc and counts 3 characters.
        SearchText = (searchText ?? string.Empty).Trim();
        if (SearchText.Length > 100)
        {
            // Too-long text throws InvalidOperationException, while every other check in this
            // constructor throws ArgumentOutOfRangeException.
            throw new InvalidOperationException(
                "نص البحث لا يتجاوز 100 حرف.");
        }

        // A group id present must fit in 0 to int.MaxValue. For example, 2147483648 or -1 throws.
        // Null skips the check.
        if (groupId.HasValue
            && (groupId.Value < 0L || groupId.Value > int.MaxValue))
        {
            throw new ArgumentOutOfRangeException(
                nameof(groupId),
                "Group identifier does not fit the item column.");
        }

        if (unitId.HasValue
            && (unitId.Value < 0L || unitId.Value > int.MaxValue))
        {
            throw new ArgumentOutOfRangeException(
                nameof(unitId),
                "Unit identifier does not fit the item column.");
        }

        // Take defaults to 50 with range 1 to 200. Skip defaults to 0 and must not be negative.
        if (take < 1 || take > 200)
        {
            throw new ArgumentOutOfRangeException(
                nameof(take),
                "Page size must be between 1 and 200.");
        }

        if (skip < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(skip),
                "Page offset cannot be negative.");
        }

        // Branch is stored without a range check.
        Branch = branch;
        GroupId = groupId;
        UnitId = unitId;
        Take = take;
        Skip = skip;
    }

    public int Branch { get; private set; }

    public string SearchText { get; private set; }

    public long? GroupId { get; private set; }

    public long? UnitId { get; private set; }

    public int Take { get; private set; }

    public int Skip { get; private set; }
}

public sealed class ItemCatalogReadService : IItemCatalogReadService
{
    /// <summary>
    /// Source of all catalog rows, lookups and counts.
    /// </summary>
    private readonly IItemCatalogReadProvider provider;
    /// <summary>
    /// The single predicate for every read, asked before and after each provider call.
    /// </summary>
    private readonly Func<OperationActor, bool> canRead;

    public ItemCatalogReadService(
        IItemCatalogReadProvider provider,
        Func<OperationActor, bool> canRead)
    {
        this.provider = provider
            ?? throw new ArgumentNullException(nameof(provider));
        this.canRead = canRead
            ?? throw new ArgumentNullException(nameof(canRead));
    }

    /// <summary>
    /// Takes no branch, so the provider decides which branches to list.
    /// </summary>
    public async Task<IReadOnlyList<ItemCatalogBranch>> ListBranchesAsync(
        OperationActor actor, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor);
        var rows = await provider.ListBranchesAsync(cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured);
        return Snapshot(rows, "branch");
    }

    /// <summary>
    /// Branch is passed to the provider as given, with no range check here.
    /// </summary>
    public async Task<IReadOnlyList<ItemCatalogGroup>> ListGroupsAsync(
        int branch, OperationActor actor,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor);
        var rows = await provider.ListGroupsAsync(branch, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured);
        return Snapshot(rows, "group");
    }

    public async Task<IReadOnlyList<ItemCatalogUnit>> ListUnitsAsync(
        int branch, OperationActor actor,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor);
        var rows = await provider.ListUnitsAsync(branch, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured);
        return Snapshot(rows, "unit");
    }

    /// <summary>
    /// Only the key is required. The provider's item, or null, is returned without copying, so null
    /// passes through unchanged.
    /// </summary>
    public async Task<ItemCatalogItem?> FindByKeyAsync(
        ItemCatalogKey key, OperationActor actor,
        CancellationToken cancellationToken)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor);
        var item = await provider.FindByKeyAsync(key, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured);
        return item;
    }

    /// <summary>
    /// Branch and barcode are passed to the provider as given; the barcode is not trimmed or
    /// checked here.
    /// </summary>
    public async Task<ItemCatalogItem?> FindByBarcodeAsync(
        int branch, string barcode, OperationActor actor,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor);
        var item = await provider.FindByBarcodeAsync(
            branch, barcode, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured);
        return item;
    }

    public async Task<IReadOnlyList<ItemCatalogItem>> SearchAsync(
        ItemCatalogSearchRequest request, OperationActor actor,
        CancellationToken cancellationToken)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor);
        var rows = await provider.SearchAsync(request, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured);
        return Snapshot(rows, "item");
    }

    /// <summary>
    /// The count is checked only after the recheck passes. Zero is a valid total, and any negative
    /// value throws.
    /// </summary>
    public async Task<int> CountAsync(
        ItemCatalogSearchRequest request, OperationActor actor,
        CancellationToken cancellationToken)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor);
        var count = await provider.CountAsync(request, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured);
        if (count < 0)
        {
            throw new InvalidOperationException(
                "أعاد مزوّد الكتالوج عددًا سالبًا.");
        }
        return count;
    }

    /// <summary>
    /// Rejects a null actor, a blank name or role, a name over 200 characters or a role over 50
    /// with the same exception as a policy denial. It returns the name-and-role copy that the
    /// predicate approved.
    /// </summary>
    private OperationActor Authorize(OperationActor actor)
    {
        if (actor == null || string.IsNullOrWhiteSpace(actor.UserName)
            || string.IsNullOrWhiteSpace(actor.UserRole)
            || actor.UserName.Length > 200 || actor.UserRole.Length > 50)
        {
            throw new UnauthorizedAccessException(
                "لا تملك صلاحية قراءة كتالوج الأصناف.");
        }
        var captured = new OperationActor
        {
            UserName = actor.UserName,
            UserRole = actor.UserRole
        };
        if (!canRead(captured))
        {
            throw new UnauthorizedAccessException(
                "لا تملك صلاحية قراءة كتالوج الأصناف.");
        }
        return captured;
    }

    /// <summary>
    /// Re-asks the predicate about the copy Authorize returned, so access withdrawn during the
    /// provider call throws and the result is dropped.
    /// </summary>
    private void Recheck(OperationActor captured)
    {
        if (!canRead(captured))
        {
            throw new UnauthorizedAccessException(
                "تغيرت صلاحية قراءة كتالوج الأصناف أثناء الطلب.");
        }
    }

    /// <summary>
    /// Copies into a list sized to rows.Count. A null list or the first null row throws, and an
    /// empty list yields an empty copy.
    /// </summary>
    private static IReadOnlyList<T> Snapshot<T>(
        IReadOnlyList<T> rows, string kind)
    {
        if (rows == null)
        {
            throw new InvalidOperationException(
                "لم يرجع مزوّد الكتالوج نتيجة " + kind + ".");
        }
        var copy = new List<T>(rows.Count);
        foreach (var row in rows)
        {
            if (row == null)
            {
                throw new InvalidOperationException(
                    "أعاد مزوّد الكتالوج صف " + kind + " فارغًا.");
            }
            copy.Add(row);
        }
        return copy;
    }
}
