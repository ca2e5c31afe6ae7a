/*
 * Defines the row and request shapes for three inventory reports (low stock, near expiry and
 * branch valuation) and a service that puts an access policy around each provider read. Each
 * public method validates its input, checks cancellation, copies the actor's name and role, and
 * checks that copy against a predicate. It then awaits the provider, checks cancellation again and
 * asks the same predicate again about the same copy before returning. List results pass through
 * Snapshot, which rejects a null list or any null row and returns a new list. The valuation read
 * uses its own predicate, must return a summary and must report the requested branch.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application;

/// <summary>
/// One low-stock row as the provider supplies it. Shortage is stored as passed and is not computed
/// here from Quantity and Limit.
/// </summary>
public sealed class LowStockItem
{
    public LowStockItem(
        long id,
        int branch,
        string? symbol,
        string? nameEn,
        string? barcode,
        long? groupId,
        long? unitId,
        double quantity,
        double limit,
        double shortage,
        double? purchasePrice,
        double? salePrice)
    {
        // Only the identity is checked: 0 or a negative id throws. Every other field accepts any
        // value, including null prices or a negative quantity.
        if (id <= 0L) throw new ArgumentOutOfRangeException(nameof(id));
        Id = id; Branch = branch; Symbol = symbol; NameEn = nameEn;
        Barcode = barcode; GroupId = groupId; UnitId = unitId;
        Quantity = quantity; Limit = limit; Shortage = shortage;
        PurchasePrice = purchasePrice; SalePrice = salePrice;
    }

    public long Id { get; private set; }
    public int Branch { get; private set; }
    public string? Symbol { get; private set; }
    public string? NameEn { get; private set; }
    public string? Barcode { get; private set; }
    public long? GroupId { get; private set; }
    public long? UnitId { get; private set; }
    public double Quantity { get; private set; }
    public double Limit { get; private set; }
    public double Shortage { get; private set; }
    public double? PurchasePrice { get; private set; }
    public double? SalePrice { get; private set; }
}

/// <summary>
/// One row inside an expiry window. ExpiryDate and DaysRemaining are stored as passed, so nothing
/// here keeps them consistent with each other.
/// </summary>
public sealed class NearExpiryItem
{
    public NearExpiryItem(
        long id,
        int branch,
        string? symbol,
        string? nameEn,
        string? barcode,
        double quantity,
        DateTime? expiryDate,
        int? daysRemaining,
        double? purchasePrice)
    {
        if (id <= 0L) throw new ArgumentOutOfRangeException(nameof(id));
        Id = id; Branch = branch; Symbol = symbol; NameEn = nameEn;
        Barcode = barcode; Quantity = quantity; ExpiryDate = expiryDate;
        DaysRemaining = daysRemaining; PurchasePrice = purchasePrice;
    }

    public long Id { get; private set; }
    public int Branch { get; private set; }
    public string? Symbol { get; private set; }
    public string? NameEn { get; private set; }
    public string? Barcode { get; private set; }
    public double Quantity { get; private set; }
    public DateTime? ExpiryDate { get; private set; }
    public int? DaysRemaining { get; private set; }
    public double? PurchasePrice { get; private set; }
}

public sealed class InventoryValueSummary
{
    public InventoryValueSummary(
        int branch,
        int items,
        int itemsWithStock,
        int zeroStock,
        int negativeStock,
        double quantity,
        double costValue,
        double saleValue)
    {
        // All four counts must be zero or more, and any negative one throws under the name items.
        // Quantity and the two values are not checked, so negative totals are accepted.
        if (items < 0 || itemsWithStock < 0 || zeroStock < 0
            || negativeStock < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(items), "Inventory counts cannot be negative.");
        }
        Branch = branch; Items = items; ItemsWithStock = itemsWithStock;
        ZeroStock = zeroStock; NegativeStock = negativeStock;
        Quantity = quantity; CostValue = costValue; SaleValue = saleValue;
    }

    public int Branch { get; private set; }
    public int Items { get; private set; }
    public int ItemsWithStock { get; private set; }
    public int ZeroStock { get; private set; }
    public int NegativeStock { get; private set; }
    public double Quantity { get; private set; }
    public double CostValue { get; private set; }
    public double SaleValue { get; private set; }
}

/// <summary>
/// Branch 0 is allowed. Take defaults to 200 and must lie in 1 to 500, so 0 or 501 throws.
/// </summary>
public sealed class LowStockRequest
{
    public LowStockRequest(int branch, int take = 200)
    {
        if (branch < 0) throw new ArgumentOutOfRangeException(
            nameof(branch), "Branch cannot be negative.");
        if (take < 1 || take > 500) throw new ArgumentOutOfRangeException(
            nameof(take), "Row limit must be between 1 and 500.");
        Branch = branch; Take = take;
    }
    public int Branch { get; private set; }
    public int Take { get; private set; }
}

public sealed class NearExpiryRequest
{
    public NearExpiryRequest(
        int branch,
        DateTime from,
        DateTime to,
        int take = 200)
    {
        if (branch < 0) throw new ArgumentOutOfRangeException(
            nameof(branch), "Branch cannot be negative.");
        // Only the dates are compared, so a from later in the day than to on the same date still
        // passes.
        if (from.Date > to.Date) throw new ArgumentOutOfRangeException(
            nameof(from), "The expiry window starts after it ends.");
        // The span counts whole days: a window of 3650 days passes and 3651 throws.
        if ((to.Date - from.Date).TotalDays > 3650)
        {
            throw new ArgumentOutOfRangeException(
                nameof(to), "The expiry window cannot exceed ten years.");
        }
        if (take < 1 || take > 500) throw new ArgumentOutOfRangeException(
            nameof(take), "Row limit must be between 1 and 500.");
        // The time of day is stripped from both ends, so the provider always receives midnight
        // boundaries.
        Branch = branch; From = from.Date; To = to.Date; Take = take;
    }
    public int Branch { get; private set; }
    public DateTime From { get; private set; }
    public DateTime To { get; private set; }
    public int Take { get; private set; }
}

// Every member is read-only. Rows are copied into a fresh List<T>, the
// policy is checked before the read and again after it, and an empty
// provider list is a complete answer.
public sealed class InventoryInsightReadService : IInventoryInsightReadService
{
    /// <summary>
    /// Source of every row and summary this service returns.
    /// </summary>
    private readonly IInventoryInsightReadProvider provider;
    /// <summary>
    /// Predicate for both listings, and the fallback for valuation when no valuation predicate is
    /// given.
    /// </summary>
    private readonly Func<OperationActor, bool> canRead;
    /// <summary>
    /// Used only by ReadValueAsync, once before the provider call and once after it.
    /// </summary>
    private readonly Func<OperationActor, bool> canReadValue;

    public InventoryInsightReadService(
        IInventoryInsightReadProvider provider,
        Func<OperationActor, bool> canRead,
        Func<OperationActor, bool>? canReadValue = null)
    {
        this.provider = provider
            ?? throw new ArgumentNullException(nameof(provider));
        this.canRead = canRead
            ?? throw new ArgumentNullException(nameof(canRead));
        // The cost/sale valuation has its own predicate and falls back to
        // the read predicate.
        this.canReadValue = canReadValue ?? canRead;
    }

    /// <summary>
    /// Validates the request and authorizes before the provider call, so a denied caller causes no
    /// read. The provider's list is copied only after the second cancellation and policy checks
    /// pass.
    /// </summary>
    public async Task<IReadOnlyList<LowStockItem>>
        ListLowStockAsync(LowStockRequest request, OperationActor actor,
            CancellationToken cancellationToken)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor, null, "تقارير المخزون");
        var rows = await provider.ListLowStockAsync(request, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The predicate is asked again about the same captured copy. If its answer turns false
        // while the read runs, the rows are discarded and the call throws.
        Recheck(captured, null, "تقارير المخزون");
        return Snapshot(rows, "low stock row");
    }

    public async Task<IReadOnlyList<NearExpiryItem>>
        ListNearExpiryAsync(NearExpiryRequest request, OperationActor actor,
            CancellationToken cancellationToken)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor, null, "تقارير المخزون");
        var rows = await provider.ListNearExpiryAsync(
            request, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured, null, "تقارير المخزون");
        return Snapshot(rows, "near expiry row");
    }

    /// <summary>
    /// Branch must be non-negative before anything else runs. The summary is returned as the
    /// provider built it, not copied.
    /// </summary>
    public async Task<InventoryValueSummary> ReadValueAsync(
        int branch, OperationActor actor,
        CancellationToken cancellationToken)
    {
        if (branch < 0) throw new ArgumentOutOfRangeException(
            nameof(branch), "Branch cannot be negative.");
        cancellationToken.ThrowIfCancellationRequested();
        // The valuation predicate is passed explicitly. Without it Authorize would fall back to
        // canRead, and valuation would need only report access.
        var captured = Authorize(actor, canReadValue, "قيمة المخزون");
        var summary = await provider.ReadValueAsync(branch, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured, canReadValue, "قيمة المخزون");
        if (summary == null)
        {
            throw new InvalidOperationException(
                "لم يرجع مزوّد المخزون ملخص القيمة.");
        }
        // For example, a request for branch 3 that gets back a summary for branch 5 throws instead
        // of returning that branch's figures.
        if (summary.Branch != branch)
        {
            throw new InvalidOperationException(
                "أعاد مزوّد المخزون ملخص قيمة لفرع آخر.");
        }
        return summary;
    }

    /// <summary>
    /// A null policy means canRead. An actor that is null, has a blank name or role, a name over
    /// 200 characters or a role over 50 gets the same exception as one the policy denies, so the
    /// caller cannot tell the two apart.
    /// </summary>
    private OperationActor Authorize(
        OperationActor actor,
        Func<OperationActor, bool>? policy = null,
        string subject = "تقارير المخزون")
    {
        var required = policy ?? canRead;
        if (actor == null || string.IsNullOrWhiteSpace(actor.UserName)
            || string.IsNullOrWhiteSpace(actor.UserRole)
            || actor.UserName.Length > 200 || actor.UserRole.Length > 50)
        {
            throw new UnauthorizedAccessException(
                "لا تملك صلاحية قراءة " + subject + ".");
        }
        // The predicate and the later recheck see this new object with only UserName and UserRole
        // copied. Changes the caller makes to its own actor during the await therefore cannot
        // alter the second check.
        var captured = new OperationActor
        {
            UserName = actor.UserName,
            UserRole = actor.UserRole
        };
        if (!required(captured))
        {
            throw new UnauthorizedAccessException(
                "لا تملك صلاحية قراءة " + subject + ".");
        }
        return captured;
    }

    private void Recheck(
        OperationActor captured,
        Func<OperationActor, bool>? policy = null,
        string subject = "تقارير المخزون")
    {
        // Uses the same fallback as Authorize, so the caller must pass the same policy to both for
        // the two checks to match.
        if (!(policy ?? canRead)(captured))
        {
            throw new UnauthorizedAccessException(
                "تغيرت صلاحية قراءة " + subject + " أثناء الطلب.");
        }
    }

    /// <summary>
    /// Returns a new list so later changes to the provider's list do not reach the caller. An empty
    /// list yields an empty copy.
    /// </summary>
    private static IReadOnlyList<T> Snapshot<T>(
        IReadOnlyList<T> rows, string kind)
    {
        if (rows == null)
        {
            throw new InvalidOperationException(
                "لم يرجع مزوّد المخزون نتيجة " + kind + ".");
        }
        var copy = new List<T>(rows.Count);
        // A single null row fails the whole call, and no partial list is returned.
        foreach (var row in rows)
        {
            if (row == null)
            {
                throw new InvalidOperationException(
                    "أعاد مزوّد المخزون صف " + kind + " فارغًا.");
            }
            copy.Add(row);
        }
        return copy;
    }
}
