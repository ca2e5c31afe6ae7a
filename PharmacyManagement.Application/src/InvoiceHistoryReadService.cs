/*
 * Defines the query, header row and line row for invoice history, and a service that serves two
 * reads: a header search and the lines of one invoice. Both reads authorize a copied name-and-role
 * actor before calling the provider, then check cancellation and ask the same predicate again
 * about that copy afterwards. Results pass through Snapshot, which rejects a null list or null row
 * and returns a fresh list. Validation sits in the constructors of the row and query types and at
 * the top of ListLinesAsync, so invalid identities throw before any provider call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application;

public sealed class InvoiceHistoryQuery
{
    public InvoiceHistoryQuery(
        int branch,
        DateTime? from,
        DateTime? to,
        bool? isPurchase,
        int take = 100)
    {
        if (branch < 0) throw new ArgumentOutOfRangeException(
            nameof(branch), "Branch cannot be negative.");
        // The order check runs only when both ends are given, so an open start or end is allowed.
        if (from.HasValue && to.HasValue && from.Value.Date > to.Value.Date)
        {
            throw new ArgumentOutOfRangeException(
                nameof(from), "The invoice window starts after it ends.");
        }
        // Take defaults to 100 and must lie in 1 to 200, which is tighter than the inventory
        // requests' 500.
        if (take < 1 || take > 200) throw new ArgumentOutOfRangeException(
            nameof(take), "Row limit must be between 1 and 200.");
        Branch = branch;
        // Each end that is present has its time of day dropped, so the provider sees midnight
        // boundaries or null.
        From = from.HasValue ? from.Value.Date : (DateTime?)null;
        To = to.HasValue ? to.Value.Date : (DateTime?)null;
        IsPurchase = isPurchase; Take = take;
    }

    public int Branch { get; private set; }
    public DateTime? From { get; private set; }
    public DateTime? To { get; private set; }
    public bool? IsPurchase { get; private set; }
    public int Take { get; private set; }
}

public sealed class InvoiceHistoryEntry
{
    public InvoiceHistoryEntry(
        long serial,
        long procId,
        int branch,
        DateTime date,
        bool isPurchase,
        double netAmount,
        double paid,
        double remain,
        long? customerId,
        string? customerName,
        int lineCount,
        string? documentTypeCode)
    {
        // ProcId must be positive and LineCount non-negative. Serial is not checked, and nothing
        // ties NetAmount, Paid and Remain to each other.
        if (procId <= 0L) throw new ArgumentOutOfRangeException(
            nameof(procId));
        if (lineCount < 0) throw new ArgumentOutOfRangeException(
            nameof(lineCount));
        Serial = serial; ProcId = procId; Branch = branch; Date = date;
        IsPurchase = isPurchase; NetAmount = netAmount; Paid = paid;
        Remain = remain; CustomerId = customerId;
        CustomerName = customerName; LineCount = lineCount;
        DocumentTypeCode = documentTypeCode;
    }

    public long Serial { get; private set; }
    public long ProcId { get; private set; }
    public int Branch { get; private set; }
    public DateTime Date { get; private set; }
    public bool IsPurchase { get; private set; }
    public double NetAmount { get; private set; }
    public double Paid { get; private set; }
    public double Remain { get; private set; }
    public long? CustomerId { get; private set; }
    public string? CustomerName { get; private set; }
    public int LineCount { get; private set; }
    public string? DocumentTypeCode { get; private set; }
}

public sealed class InvoiceHistoryLine
{
    public InvoiceHistoryLine(
        long itemId,
        string? symbol,
        string? nameEn,
        string? barcode,
        double quantity,
        double? salePrice,
        double? purchasePrice,
        DateTime? expiryDate,
        string? batchNumber)
    {
        // Only the item identity is checked. Quantity, prices, expiry and batch are stored as
        // passed, including negative or null values.
        if (itemId <= 0L) throw new ArgumentOutOfRangeException(
            nameof(itemId));
        ItemId = itemId; Symbol = symbol; NameEn = nameEn; Barcode = barcode;
        Quantity = quantity; SalePrice = salePrice;
        PurchasePrice = purchasePrice; ExpiryDate = expiryDate;
        BatchNumber = batchNumber;
    }

    public long ItemId { get; private set; }
    public string? Symbol { get; private set; }
    public string? NameEn { get; private set; }
    public string? Barcode { get; private set; }
    public double Quantity { get; private set; }
    public double? SalePrice { get; private set; }
    public double? PurchasePrice { get; private set; }
    public DateTime? ExpiryDate { get; private set; }
    public string? BatchNumber { get; private set; }
}

// Every member is read-only. Rows are copied into a fresh List<T>, the
// policy is checked before the read and again after it, and an empty
// provider list is a complete answer.
public sealed class InvoiceHistoryReadService : IInvoiceHistoryReadService
{
    /// <summary>
    /// Source of invoice headers and lines.
    /// </summary>
    private readonly IInvoiceHistoryReadProvider provider;
    /// <summary>
    /// The single predicate used for both reads, before and after each provider call.
    /// </summary>
    private readonly Func<OperationActor, bool> canRead;

    public InvoiceHistoryReadService(
        IInvoiceHistoryReadProvider provider,
        Func<OperationActor, bool> canRead)
    {
        this.provider = provider
            ?? throw new ArgumentNullException(nameof(provider));
        this.canRead = canRead
            ?? throw new ArgumentNullException(nameof(canRead));
    }

    /// <summary>
    /// An empty provider list comes back as an empty copy. A null list or null entry throws.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceHistoryEntry>> SearchAsync(
        InvoiceHistoryQuery query, OperationActor actor,
        CancellationToken cancellationToken)
    {
        if (query == null) throw new ArgumentNullException(nameof(query));
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor);
        var rows = await provider.SearchAsync(query, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured);
        return Snapshot(rows, "invoice row");
    }

    /// <summary>
    /// The invoice id must be positive and the branch non-negative. Both checks run before
    /// cancellation and authorization, so bad arguments fail even for a denied caller.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceHistoryLine>> ListLinesAsync(
        long procId, int branch, OperationActor actor,
        CancellationToken cancellationToken)
    {
        if (procId <= 0L) throw new ArgumentOutOfRangeException(
            nameof(procId), "Invoice identity must be positive.");
        if (branch < 0) throw new ArgumentOutOfRangeException(
            nameof(branch), "Branch cannot be negative.");
        cancellationToken.ThrowIfCancellationRequested();
        var captured = Authorize(actor);
        var rows = await provider.ListLinesAsync(
            procId, branch, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Recheck(captured);
        return Snapshot(rows, "invoice line");
    }

    /// <summary>
    /// Rejects a null actor, a blank name or role, a name over 200 characters or a role over 50
    /// with the same exception as a policy denial. The predicate then sees a new object holding
    /// only the copied name and role.
    /// </summary>
    private OperationActor Authorize(OperationActor actor)
    {
        if (actor == null || string.IsNullOrWhiteSpace(actor.UserName)
            || string.IsNullOrWhiteSpace(actor.UserRole)
            || actor.UserName.Length > 200 || actor.UserRole.Length > 50)
        {
            throw new UnauthorizedAccessException(
                "لا تملك صلاحية قراءة سجل الفواتير.");
        }
        var captured = new OperationActor
        {
            UserName = actor.UserName,
            UserRole = actor.UserRole
        };
        if (!canRead(captured))
        {
            throw new UnauthorizedAccessException(
                "لا تملك صلاحية قراءة سجل الفواتير.");
        }
        return captured;
    }

    /// <summary>
    /// Runs after the provider call on the same copy Authorize returned, so withdrawn access throws
    /// and the rows are dropped.
    /// </summary>
    private void Recheck(OperationActor captured)
    {
        if (!canRead(captured))
        {
            throw new UnauthorizedAccessException(
                "تغيرت صلاحية قراءة سجل الفواتير أثناء الطلب.");
        }
    }

    /// <summary>
    /// Copies the rows into a list sized to rows.Count. The first null row throws, and no partial
    /// result is returned.
    /// </summary>
    private static IReadOnlyList<T> Snapshot<T>(
        IReadOnlyList<T> rows, string kind)
    {
        if (rows == null)
        {
            throw new InvalidOperationException(
                "لم يرجع مزوّد الفواتير نتيجة " + kind + ".");
        }
        var copy = new List<T>(rows.Count);
        foreach (var row in rows)
        {
            if (row == null)
            {
                throw new InvalidOperationException(
                    "أعاد مزوّد الفواتير صف " + kind + " فارغًا.");
            }
            copy.Add(row);
        }
        return copy;
    }
}
