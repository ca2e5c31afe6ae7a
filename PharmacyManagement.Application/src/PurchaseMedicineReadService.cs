/*
 * Reads the purchase medicine names for a supplier, or one medicine by name, with an authorization
 * delegate guarding each call. Each method first validates the actor and trims and length-checks
 * its input, then awaits the repository. Afterwards it checks cancellation and authorization again
 * on the copied actor. The list is returned as a new read-only copy, and a found medicine as a new
 * snapshot.
 */
using System;

namespace PharmacyManagement.Application
{
    public sealed class PurchaseMedicineReadService
    {
        private readonly IPurchaseMedicineReadRepository repository;
        private readonly Func<OperationActor, bool> authorized;
        public PurchaseMedicineReadService(IPurchaseMedicineReadRepository repository, Func<OperationActor, bool> authorized)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.authorized = authorized ?? throw new ArgumentNullException(nameof(authorized));
        }
        /// <summary>
        /// Rejects a null actor, a blank name or role, or a false authorized result. It then
        /// returns a new actor with the same name and role, which the methods keep for the checks
        /// after the await.
        /// </summary>
        private OperationActor Require(OperationActor actor)
        {
            if (actor == null || string.IsNullOrWhiteSpace(actor.UserName)
                || string.IsNullOrWhiteSpace(actor.UserRole) || !authorized(actor))
                throw new UnauthorizedAccessException("لا تملك صلاحية قراءة أصناف المشتريات.");
            return new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
        }
        public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>>
            GetNamesAsync(string supplier, OperationActor actor, System.Threading.CancellationToken token)
        {
            var captured = Require(actor);
            token.ThrowIfCancellationRequested();
            // Null becomes empty, so a missing supplier is passed on as an empty string; only the
            // 200-character limit applies after trimming.
            string value = (supplier ?? "").Trim();
            if (value.Length > 200)
                throw new ArgumentException("اسم المورد أطول من الحد.");
            System.Collections.Generic.IReadOnlyList<string> rows;
            // If the repository fails while the token is canceled, the catch raises
            // OperationCanceledException instead. Otherwise the original exception is rethrown
            // unchanged.
            try { rows = await repository.GetNamesAsync(value, token).ConfigureAwait(false); }
            catch { token.ThrowIfCancellationRequested(); throw; }
            token.ThrowIfCancellationRequested();
            Require(captured);
            if (rows == null) throw new InvalidOperationException("لم يرجع مصدر الأصناف نتيجة.");
            var copy = new System.Collections.Generic.List<string>(rows);
            // Authorization is checked once more after the copy is built, so a permission revoked
            // by then still throws before returning.
            Require(captured);
            return copy.AsReadOnly();
        }
        public async System.Threading.Tasks.Task<PurchaseMedicineSnapshot>
            FindAsync(string name, OperationActor actor, System.Threading.CancellationToken token)
        {
            var captured = Require(actor);
            token.ThrowIfCancellationRequested();
            string value = (name ?? "").Trim();
            if (value.Length == 0 || value.Length > 200)
                throw new ArgumentException("اسم الصنف مطلوب ضمن الحد.");
            PurchaseMedicineSnapshot row;
            try { row = await repository.FindAsync(value, token).ConfigureAwait(false); }
            catch { token.ThrowIfCancellationRequested(); throw; }
            token.ThrowIfCancellationRequested();
            Require(captured);
            // No match yields null. A match is returned as a new snapshot with all four fields
            // copied from the repository row.
            if (row == null) return null;
            return new PurchaseMedicineSnapshot
            {
                MedicineName = row.MedicineName,
                StockQuantity = row.StockQuantity,
                BuyingPrice = row.BuyingPrice,
                SupplierName = row.SupplierName
            };
        }
    }
}
