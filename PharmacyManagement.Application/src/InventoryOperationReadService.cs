/*
 * Defines the read models for an inventory movement screen and a service that loads the medicine
 * list and a movement snapshot for one medicine through a repository. The request types trim and
 * bound their input when they are constructed, so an invalid query fails before it reaches the
 * service. The service takes a validated copy of the actor, authorizes it before and after each
 * repository await, and checks each result. A null list is rejected, and a snapshot must carry
 * exactly the medicine name that was requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    /// <summary>
    /// Holds one entry for the medicine picker: the lookup name, the text to display and the
    /// current quantity.
    /// </summary>
    public sealed class InventoryMedicineLookupRow
    {
        public InventoryMedicineLookupRow(string name, string displayName, int quantity)
        { Name = name; DisplayName = displayName; Quantity = quantity; }
        public string Name { get; }
        public string DisplayName { get; }
        public int Quantity { get; }
    }

    /// <summary>
    /// One movement line; Before, After, UnitCost and UnitPrice are nullable and may be absent on a
    /// row.
    /// </summary>
    public sealed class InventoryMovementReadRow
    {
        public InventoryMovementReadRow(DateTime createdAt, string medicineName, string sourceType, string sourceId,
            decimal delta, decimal? before, decimal? after, decimal? unitCost, decimal? unitPrice,
            string userName, string notes)
        { CreatedAt = createdAt; MedicineName = medicineName; SourceType = sourceType; SourceId = sourceId; Delta = delta; Before = before; After = after; UnitCost = unitCost; UnitPrice = unitPrice; UserName = userName; Notes = notes; }
        public DateTime CreatedAt { get; }
        public string MedicineName { get; }
        public string SourceType { get; }
        public string SourceId { get; }
        public decimal Delta { get; }
        public decimal? Before { get; }
        public decimal? After { get; }
        public decimal? UnitCost { get; }
        public decimal? UnitPrice { get; }
        public string UserName { get; }
        public string Notes { get; }
    }

    public sealed class InventoryOperationReadRequest
    {
        public InventoryOperationReadRequest(string medicineName, DateTime from, DateTime to)
        {
            // A null or whitespace-only name becomes empty here, so the length check that follows
            // rejects it.
            MedicineName = String.IsNullOrWhiteSpace(medicineName) ? String.Empty : medicineName.Trim();
            if (MedicineName.Length == 0 || MedicineName.Length > 200) throw new InvalidOperationException("اسم الصنف مطلوب ولا يتجاوز 200 حرف.");
            // Time parts are dropped, so the range covers whole days. A same-day range whose start
            // time is later than its end time still passes, because both become midnight.
            From = from.Date; To = to.Date;
            // From must not be before 1753, and To must fall before the last day of 9999.
            if (From > To || From < new DateTime(1753, 1, 1) || To >= new DateTime(9999, 12, 31)) throw new InvalidOperationException("نطاق تاريخ حركات المخزون غير صالح.");
        }
        public string MedicineName { get; }
        public DateTime From { get; }
        public DateTime To { get; }
    }

    public sealed class InventoryOperationReadSnapshot
    {
        public InventoryOperationReadSnapshot(string medicineName, int currentQuantity, IReadOnlyList<InventoryMovementReadRow> movements)
        {
            MedicineName = medicineName; CurrentQuantity = currentQuantity;
            if (movements == null) throw new ArgumentNullException(nameof(movements));
            // The list is copied into a new read-only list, so later changes to the caller's list
            // do not reach the snapshot. The medicine name and quantity are stored without checks.
            Movements = new List<InventoryMovementReadRow>(movements).AsReadOnly();
        }
        public string MedicineName { get; }
        public int CurrentQuantity { get; }
        public IReadOnlyList<InventoryMovementReadRow> Movements { get; }
    }

    public sealed class InventoryOperationReadService : IInventoryOperationReadService
    {
        private readonly IInventoryOperationReadRepository repository;
        private readonly Func<OperationActor, bool> canRead;
        public InventoryOperationReadService(IInventoryOperationReadRepository repository, Func<OperationActor, bool> canRead)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.canRead = canRead ?? throw new ArgumentNullException(nameof(canRead));
        }
        /// <summary>
        /// This checks identity fields and their lengths (name up to 200, role up to 50) but not
        /// permission. It returns a fresh copy that every later Authorize call uses.
        /// </summary>
        private OperationActor Capture(OperationActor actor)
        {
            if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) || String.IsNullOrWhiteSpace(actor.UserRole)
                || actor.UserName.Length > 200 || actor.UserRole.Length > 50)
                throw new UnauthorizedAccessException("لا تملك صلاحية قراءة حركة المخزون.");
            return new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
        }
        private void Authorize(OperationActor actor) { if (!canRead(actor)) throw new UnauthorizedAccessException("لا تملك صلاحية قراءة حركة المخزون."); }
        public async Task<IReadOnlyList<InventoryMedicineLookupRow>> LoadMedicinesAsync(OperationActor actor, CancellationToken cancellation)
        {
            // Order on entry: cancellation first, then the identity checks, then permission, all
            // before the repository is touched.
            cancellation.ThrowIfCancellationRequested(); var captured = Capture(actor); Authorize(captured);
            var rows = await repository.LoadMedicinesAsync(cancellation).ConfigureAwait(false);
            // Permission is checked again after the await, so access revoked while the query ran
            // stops the result.
            cancellation.ThrowIfCancellationRequested(); Authorize(captured);
            if (rows == null) throw new InvalidOperationException("لم يرجع مصدر أصناف المخزون نتيجة.");
            // The rows are copied into a new read-only list; an empty list is returned as empty.
            return new List<InventoryMedicineLookupRow>(rows).AsReadOnly();
        }
        public async Task<InventoryOperationReadSnapshot> LoadSnapshotAsync(InventoryOperationReadRequest request,
            OperationActor actor, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested(); var captured = Capture(actor); Authorize(captured);
            // Authorization runs before the null-request check, so an unauthorized caller with a
            // null request gets the access error.
            if (request == null) throw new ArgumentNullException(nameof(request));
            var result = await repository.LoadSnapshotAsync(request, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested(); Authorize(captured);
            // The name is compared ordinally against the request's trimmed name, so a result that
            // differs only in case or spacing is rejected.
            if (result == null || !String.Equals(result.MedicineName, request.MedicineName, StringComparison.Ordinal)) throw new InvalidOperationException("نتيجة قراءة حركة المخزون لا تطابق الصنف المطلوب.");
            return result;
        }
    }

    public sealed class InventoryStockReadRequest
    {
        public InventoryStockReadRequest(InventoryStockReadMode mode, string searchText, bool includeZero)
        {
            // Enum.IsDefined rejects integers cast to the enum type that match no named value.
            if (!Enum.IsDefined(typeof(InventoryStockReadMode), mode)) throw new InvalidOperationException("نوع كشف المخزون غير صالح.");
            // The text is trimmed, and unlike the medicine name an empty search text is allowed.
            SearchText = String.IsNullOrWhiteSpace(searchText) ? String.Empty : searchText.Trim();
            if (SearchText.Length > 200) throw new InvalidOperationException("نص البحث لا يتجاوز 200 حرف.");
            Mode = mode; IncludeZero = includeZero;
        }
        public InventoryStockReadMode Mode { get; }
        public string SearchText { get; }
        public bool IncludeZero { get; }
    }
}
