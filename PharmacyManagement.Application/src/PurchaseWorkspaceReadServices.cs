/*
 * Three small services support a purchase screen: reserving draft numbers, reading whether
 * commercial inventory mode is on, and reading the supplier and employee lists. They share one
 * pattern. Require checks the actor and its permission and returns a copy, the token is checked
 * before and after the repository await, and access is checked again with the copy afterwards. If
 * the repository throws, a cancelled token is reported in place of the repository's exception. The
 * list readers copy the rows and check access one last time before returning.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public sealed class PurchaseDraftNumberService
    {
        private readonly IPurchaseDraftNumberRepository repository;
        private readonly Func<OperationActor, bool> authorized;
        public PurchaseDraftNumberService(IPurchaseDraftNumberRepository repository, Func<OperationActor, bool> authorized)
        { this.repository = repository ?? throw new ArgumentNullException(nameof(repository)); this.authorized = authorized ?? throw new ArgumentNullException(nameof(authorized)); }
        /// <summary>
        /// The returned copy is what the later check uses, so the caller cannot change it while the
        /// reservation is in flight.
        /// </summary>
        private OperationActor Require(OperationActor actor)
        {
            if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) || String.IsNullOrWhiteSpace(actor.UserRole) || !authorized(actor)) throw new UnauthorizedAccessException("لا تملك صلاحية حجز أرقام المشتريات.");
            return new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
        }
        public async Task<long> ReserveAsync(PurchaseDraftNumberKind kind, OperationActor actor, System.Threading.CancellationToken token)
        {
            // The kind is checked before access, so an undefined kind raises
            // ArgumentOutOfRangeException even for an actor without permission.
            if (kind != PurchaseDraftNumberKind.Purchase && kind != PurchaseDraftNumberKind.Detail) throw new ArgumentOutOfRangeException(nameof(kind));
            var captured = Require(actor); token.ThrowIfCancellationRequested();
            long value;
            try { value = await repository.ReserveAsync(kind, token).ConfigureAwait(false); }
            catch { token.ThrowIfCancellationRequested(); throw; }
            // A reserved number must be positive; zero or a negative value is rejected after the
            // access check.
            token.ThrowIfCancellationRequested(); Require(captured); if (value <= 0) throw new InvalidOperationException("رقم المشتريات المحجوز غير صالح."); return value;
        }
    }

    public sealed class PurchaseInventoryModeReadService
    {
        private readonly IPurchaseInventoryModeReadRepository repository;
        private readonly Func<OperationActor, bool> authorized;
        public PurchaseInventoryModeReadService(IPurchaseInventoryModeReadRepository repository, Func<OperationActor, bool> authorized)
        { this.repository = repository ?? throw new ArgumentNullException(nameof(repository)); this.authorized = authorized ?? throw new ArgumentNullException(nameof(authorized)); }
        private OperationActor Require(OperationActor actor)
        { if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) || String.IsNullOrWhiteSpace(actor.UserRole) || !authorized(actor)) throw new UnauthorizedAccessException("لا تملك صلاحية قراءة بيانات المشتريات."); return new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole }; }
        public async Task<bool> IsCommercialInventoryEnabledAsync(OperationActor actor, System.Threading.CancellationToken token)
        {
            var captured = Require(actor); token.ThrowIfCancellationRequested();
            bool result;
            try { result = await repository.IsCommercialInventoryEnabledAsync(token).ConfigureAwait(false); }
            catch { token.ThrowIfCancellationRequested(); throw; }
            // The flag from the repository is returned as it is once the token and access checks
            // pass.
            token.ThrowIfCancellationRequested(); Require(captured); return result;
        }
    }

    public sealed class PurchaseLookupReadService
    {
        private readonly IPurchaseLookupReadRepository repository;
        private readonly Func<OperationActor, bool> authorized;
        public PurchaseLookupReadService(IPurchaseLookupReadRepository repository, Func<OperationActor, bool> authorized)
        { this.repository = repository ?? throw new ArgumentNullException(nameof(repository)); this.authorized = authorized ?? throw new ArgumentNullException(nameof(authorized)); }
        private OperationActor Require(OperationActor actor)
        { if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) || String.IsNullOrWhiteSpace(actor.UserRole) || !authorized(actor)) throw new UnauthorizedAccessException("لا تملك صلاحية قراءة بيانات المشتريات."); return new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole }; }
        public async Task<IReadOnlyList<string>> GetSuppliersAsync(OperationActor actor, System.Threading.CancellationToken token)
        {
            var captured = Require(actor); token.ThrowIfCancellationRequested();
            IReadOnlyList<string> rows;
            try { rows = await repository.GetSuppliersAsync(token).ConfigureAwait(false); }
            catch { token.ThrowIfCancellationRequested(); throw; }
            token.ThrowIfCancellationRequested(); Require(captured);
            // A null list is rejected, while an empty list is returned as empty.
            if (rows == null) throw new InvalidOperationException("قائمة الموردين غير مكتملة.");
            // Materialize before the last access check so a late sign-out cannot return rows.
            var copy = new List<string>(rows);
            Require(captured);
            return copy.AsReadOnly();
        }
        public async Task<IReadOnlyList<PurchaseEmployeeChoice>> GetEmployeesAsync(OperationActor actor, System.Threading.CancellationToken token)
        {
            var captured = Require(actor); token.ThrowIfCancellationRequested();
            IReadOnlyList<PurchaseEmployeeChoice> rows;
            try { rows = await repository.GetEmployeesAsync(token).ConfigureAwait(false); }
            catch { token.ThrowIfCancellationRequested(); throw; }
            token.ThrowIfCancellationRequested(); Require(captured);
            if (rows == null) throw new InvalidOperationException("قائمة الموظفين غير مكتملة.");
            var copy = new List<PurchaseEmployeeChoice>();
            foreach (var row in rows)
            {
                // A single null row rejects the whole list.
                if (row == null) throw new InvalidOperationException("بيانات موظف غير مكتملة.");
                // Each choice is rebuilt with only its id and name, so the caller never holds the
                // repository's objects.
                copy.Add(new PurchaseEmployeeChoice { EmployeeId = row.EmployeeId, EmployeeName = row.EmployeeName });
            }
            // As with suppliers, access is checked again after copying, before the list is
            // returned.
            Require(captured);
            return copy.AsReadOnly();
        }
    }
}
